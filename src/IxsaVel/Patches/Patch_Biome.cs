/*
 * Tracks the point that ends the current biome, a campfire or the summit, and records which
 * players reach it. Registering a campfire or the summit sets the target and segment, awards
 * revive tokens, and resets per-biome finish state, including DNF_ room flags on the master.
 * UpdateCampfireCheck then tests every active player's position against the target each time it is
 * called and marks each player finished at most once per biome. A Harmony postfix stores the hero
 * title text as the current biome name.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using ExitGames.Client.Photon;
using Zorro.Core;
using Photon.Realtime;
using System.Collections.Generic;
using IxsaVel.Groups;
using IxsaVel.Core;
using IxsaVel.Revive;

namespace IxsaVel.Patches
{
    public static class Patch_Biome
    {
        /// <summary>
        /// -1 means no target is registered, and UpdateCampfireCheck returns at once until one is.
        /// </summary>
        internal static int currentSegment = -1;
        internal static Transform nextEndPoint;

        // Per-player biome completion
        internal static readonly HashSet<int> playersCompletedBiome = new HashSet<int>();

        // Tunings
        private const float CAMPFIRE_H = 9f;
        /// <summary>
        /// The finish zone is a cylinder around the campfire: within 9 units horizontally and under
        /// 6 vertically. A player 8 away horizontally and 5 above counts; 8 away and 7 above does
        /// not.
        /// </summary>
        private const float CAMPFIRE_V = 6f;
        /// <summary>
        /// The summit zone is wider and taller: a radius of 15 and a height of 10.
        /// </summary>
        private const float SUMMIT_H = 15f;
        private const float SUMMIT_V = 10f;

        private static Vector3 cachedCampfirePos;
        private static Vector3 cachedSummitPos;

        /// <summary>
        /// On segment 4 this returns the last progress point, because RegisterSummitAsCampfire
        /// stores that point as the campfire position.
        /// </summary>
        public static Vector3 CurrentBiomeEndPosition => cachedCampfirePos;

        /// <summary>
        /// Tente d'enregistrer le campfire du segment donné de la map.
        /// </summary>
        public static void TryRegisterCampfireForSegment(int seg)
        {
            var mh = Singleton<MapHandler>.Instance;
            if (mh == null) return;

            // Segment 4 = map finale : le summit n'a pas de campfire classique
            if (seg == 4)
            {
                RegisterSummitAsCampfire();
                return;
            }

            // Segment 5 reuses campfire root 4, and RegisterCampfire then gets index 4, so
            // currentSegment becomes 4 and the summit test in UpdateCampfireCheck also turns on.
            int campfireIdx = (seg == 5) ? (seg - 1) : seg;
            var root = MapHandler.GetCampfireRoot(campfireIdx);
            if (root == null) return;
            var campfire = root.GetComponentInChildren<Campfire>(true);
            if (campfire == null) return;
            RegisterCampfire(campfireIdx, campfire);
        }

        public static void RegisterCampfire(int segmentIndex, Campfire campfire)
        {
            // The segment stored is the campfire index, not the segment that was asked for.
            currentSegment = segmentIndex;
            nextEndPoint = campfire.transform;
            cachedCampfirePos = campfire.Center();

            // Award revive tokens to non-placed groups
            Leaderboard.AwardReviveTokensToNonPlacedGroups();
            Leaderboard.ResetBiomeFinishFlags();

            // Reset per-player completion tracking
            playersCompletedBiome.Clear();

            // Reset group finish flags via RoomProperties
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            {
                // DNF_ room flags are set to false rather than removed, and only the master writes
                // them.
                var keysToReset = new List<string>();
                foreach (System.Collections.DictionaryEntry entry in PhotonNetwork.CurrentRoom.CustomProperties)
                {
                    if (entry.Key is string key && key.StartsWith("DNF_"))
                        keysToReset.Add(key);
                }
                foreach (var key in keysToReset)
                {
                    var tableToSet = new Hashtable { [key] = false };
                    PhotonNetwork.CurrentRoom.SetCustomProperties(tableToSet, null, null);
                }
            }
        }

        private static void RegisterSummitAsCampfire()
        {
            var mph = Singleton<MountainProgressHandler>.Instance;
            if (mph == null || mph.progressPoints == null || mph.progressPoints.Length == 0) return;

            var lastPoint = mph.progressPoints[mph.progressPoints.Length - 1];
            if (lastPoint?.transform == null) return;

            // The segment comes from MapHandler here, not from the seg argument.
            currentSegment = (int)MapHandler.CurrentSegmentNumber;
            nextEndPoint = lastPoint.transform;
            cachedCampfirePos = lastPoint.transform.position;

            Leaderboard.AwardReviveTokensToNonPlacedGroups();
            Leaderboard.ResetBiomeFinishFlags();
            playersCompletedBiome.Clear();

            // Reset group finish flags via RoomProperties
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            {
                var keysToReset = new List<string>();
                foreach (System.Collections.DictionaryEntry entry in PhotonNetwork.CurrentRoom.CustomProperties)
                {
                    if (entry.Key is string key && key.StartsWith("DNF_"))
                        keysToReset.Add(key);
                }
                foreach (var key in keysToReset)
                {
                    var tableToSet = new Hashtable { [key] = false };
                    PhotonNetwork.CurrentRoom.SetCustomProperties(tableToSet, null, null);
                }
            }
        }

        /// <summary>
        /// Each call skips characters that are DNF, spectators or already finished;
        /// playersCompletedBiome then keeps MarkBiomeFinished to one call per player per biome.
        /// </summary>
        public static void UpdateCampfireCheck()
        {
            if (nextEndPoint == null || currentSegment < 0) return;

            var mph = Singleton<MountainProgressHandler>.Instance;
            if (mph?.progressPoints != null && mph.progressPoints.Length > 0)
            {
                var last = mph.progressPoints[mph.progressPoints.Length - 1];
                // The summit position is read again on every call, not only when the target is
                // registered.
                cachedSummitPos = last.transform.position;
            }

            var allChars = PlayerHandler.GetAllPlayerCharacters();
            foreach (var character in allChars)
            {
                if (character == null) continue;
                var stats = Leaderboard.GetStats(character);
                if (stats.DNF) continue;

                int actor = character.photonView.OwnerActorNr;
                if (GroupManager.IsSpectator(actor)) continue;
                if (playersCompletedBiome.Contains(actor)) continue;

                var pos = character.Center;

                float dx = pos.x - cachedCampfirePos.x;
                float dz = pos.z - cachedCampfirePos.z;
                // Squared distances are compared with the squared radius, so no square root is
                // needed: dx 6 and dz 6 give 72, which is under 81 and inside the 9-unit radius.
                float hDist2 = dx * dx + dz * dz;
                bool reachedCampfire = hDist2 < CAMPFIRE_H * CAMPFIRE_H
                                    && Mathf.Abs(pos.y - cachedCampfirePos.y) < CAMPFIRE_V;

                dx = pos.x - cachedSummitPos.x;
                dz = pos.z - cachedSummitPos.z;
                hDist2 = dx * dx + dz * dz;
                // Reaching the summit only counts while currentSegment is 4.
                bool reachedSummit = currentSegment == 4
                                     && hDist2 < SUMMIT_H * SUMMIT_H
                                     && Mathf.Abs(pos.y - cachedSummitPos.y) < SUMMIT_V;

                if (reachedCampfire || reachedSummit)
                {
                    // The actor is added to the set before the leaderboard call, so later calls
                    // skip them for the rest of this biome.
                    playersCompletedBiome.Add(actor);
                    Leaderboard.MarkBiomeFinished(character, currentSegment);
                }
            }
        }

        [HarmonyPatch(typeof(GUIManager), "SetHeroTitle")]
        public static class Patch_SetHeroTitle
        {
            [HarmonyPostfix]
            public static void AfterSetHeroTitle(string text)
            {
                // Stores whatever title text the game shows, after the original method has run.
                Plugin.CurrentBiomeName = text;
            }
        }
    }
}
