using UnityEngine;

namespace IxsaVel.Revive
{
    /// <summary>
    /// Config-backed values are read from Plugin on each access, so a changed setting applies on
    /// the next read. ReviveRadiusSqr is compared against squared distances, so a radius of 2.5
    /// gives 6.25. ReviveKey uses only the shortcut's main key.
    /// </summary>
    public static class ReviveConfig
    {
        /// <summary>
        /// How close a player must be to revive a fallen crewmate.
        /// </summary>
        public static float ReviveRadius => Plugin.ReviveRadius.Value;

        /// <summary>
        /// Precomputed squared distance for fast checks.
        /// </summary>
        public static float ReviveRadiusSqr => ReviveRadius * ReviveRadius;

        /// <summary>
        /// Stand-hold revive time (E key).
        /// </summary>
        public const float ReviveHoldSeconds = 3.0f;

        /// <summary>
        /// Crouch-hold revive time (C key).
        /// </summary>
        public const float CrouchReviveSeconds = 3.0f;

        /// <summary>
        /// Maximum tokens a group can ever hold.
        /// </summary>
        public static int MaxTokens => Plugin.MaxTokens.Value;

        /// <summary>
        /// Tokens every group starts the run with.
        /// </summary>
        public static int StartTokens => Plugin.StartTokens.Value;

        /// <summary>
        /// Read from the plugin config.
        /// </summary>
        public static KeyCode ReviveKey => Plugin.ReviveKey.Value.MainKey;
    }
}
