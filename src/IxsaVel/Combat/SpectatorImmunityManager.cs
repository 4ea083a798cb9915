using System.Collections.Generic;

namespace IxsaVel.Combat
{
    /// <summary>
    /// Spectators keep full stamina and never pass out or die. Immunity is applied every fixed
    /// frame while the player is a spectator, and ends once the player is no longer one.
    /// </summary>
    public static class SpectatorImmunityManager
    {
        private static readonly HashSet<int> _immuneActors = new HashSet<int>();

        public static void MaintainImmunity(Character character)
        {
            character.data.currentStamina = 1f;
            ApplyDeathImmunity(character);
        }

        public static void ApplyDeathImmunity(Character character)
        {
            character.data.passedOut = false;
            character.data.fullyPassedOut = false;
            character.data.deathTimer = 0f;

            if (_immuneActors.Add(character.photonView.OwnerActorNr))
                Plugin.Log.LogInfo($"[IxsaVel] Spectator immunity on for actor {character.photonView.OwnerActorNr}");
        }

        /// <summary>
        /// From here on the game's stamina, pass-out and death handling applies again.
        /// </summary>
        public static void RemoveImmunity(Character character)
        {
            if (_immuneActors.Remove(character.photonView.OwnerActorNr))
                Plugin.Log.LogInfo($"[IxsaVel] Spectator immunity off for actor {character.photonView.OwnerActorNr}");
        }
    }
}
