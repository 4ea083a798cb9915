namespace IxsaVel.Constants
{
    public static class GroupConstants
    {
        /// <summary>
        /// Name of the built-in group whose members are spectators.
        /// </summary>
        public const string SpectatorGroup = "Spectators";
    }
}
