using UnityEngine;

namespace IxsaVel.Core
{
    public class PlayerStats
    {
        public int ActorNumber;
        public string Name;
        public Color Color;
        /// <summary>
        /// Current height; frozen while the player is DNF.
        /// </summary>
        public float Height;
        /// <summary>
        /// -1 until the player finishes a biome.
        /// </summary>
        public int LastFinishedBiome = -1;

        /// <summary>
        /// Read from the room property DNF_&lt;actor&gt;, which only the master writes.
        /// </summary>
        public bool DNF => Leaderboard.IsDNF(ActorNumber);
    }
}
