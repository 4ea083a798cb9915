/*
 * One group's row on the grouped leaderboard, with its members' mean height.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IxsaVel.Core
{
    public class GroupLeaderboardEntry
    {
        public string GroupName;
        public Color Color;
        public List<PlayerStats> Members = new List<PlayerStats>();

        public float AverageHeight => Members.Average(m => m.Height);
    }
}
