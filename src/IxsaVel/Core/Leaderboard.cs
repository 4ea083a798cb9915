/*
 * Keeps per-actor climbing stats and the finish order of the biome under way, and turns finishes
 * into points, group placings and revive tokens. GetStats creates an actor's stats the first time
 * the actor is seen, and UpdatePlayer refreshes them. MarkBiomeFinished records each finish, adds
 * points from the plugin settings for places one to three and updates the placings.
 * AwardReviveTokensToNonPlacedGroups then gives every other real group one token. DNF flags live
 * in room properties that only the master writes and IsDNF reads. ResetBiomeFinishFlags starts a
 * biome, and FullReset drops all stats and leaves no biome under way.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using IxsaVel.Groups;
using IxsaVel.Helpers;
using IxsaVel.Revive;
using Photon.Pun;
using UnityEngine;

namespace IxsaVel.Core
{
    public static class Leaderboard
    {
        /// <summary>
        /// The key is the prefix plus the actor number, for example "DNF_3".
        /// </summary>
        private const string DNF_PREFIX = "DNF_";

        /// <summary>
        /// Keyed by owner actor number. Entries are only ever removed by FullReset.
        /// </summary>
        private static readonly Dictionary<int, PlayerStats> _stats = new Dictionary<int, PlayerStats>();

        // Actors in the order they finished the biome under way, and the groups that placed in it.
        private static readonly List<int> _finishOrder = new List<int>();
        private static readonly List<string> _placedGroups = new List<string>();
        /// <summary>
        /// -1 means nobody has finished since the last reset, and UpdatePlacings does nothing while
        /// it holds.
        /// </summary>
        private static int _finishBiome = -1;

        // False until ResetBiomeFinishFlags has run once since FullReset.
        private static bool _biomeUnderway;

        // ---------------------------------------------------------
        // STATS
        // ---------------------------------------------------------
        public static PlayerStats GetStats(Character character)
        {
            int actor = character.photonView.OwnerActorNr;
            if (!_stats.TryGetValue(actor, out PlayerStats stats))
            {
                // A new entry starts at the character's current center height, even when the first
                // call comes from UpdatePlayer.
                stats = new PlayerStats { ActorNumber = actor, Height = character.Center.y };
                Refresh(stats, character);
                _stats[actor] = stats;
            }
            return stats;
        }

        public static bool TryGetStats(int actor, out PlayerStats stats)
        {
            return _stats.TryGetValue(actor, out stats);
        }

        public static void UpdatePlayer(Character character, float y)
        {
            PlayerStats stats = GetStats(character);
            Refresh(stats, character);
            // Once a player is DNF, their height stops changing, while their name and color still
            // refresh.
            if (!stats.DNF)
                stats.Height = y;
        }

        private static void Refresh(PlayerStats stats, Character character)
        {
            // The name is null when the character has no owner.
            stats.Name = character.photonView.Owner?.NickName;
            stats.Color = character.refs.customization.PlayerColor;
        }

        public static Character GetCharacterByActor(int actor)
        {
            return PlayerHandler.TryGetCharacter(actor, out Character character) ? character : null;
        }

        // ---------------------------------------------------------
        // DNF (room property DNF_<actor>, written by the master)
        // ---------------------------------------------------------
        public static void MarkDNF(Character character)
        {
            SetDNF(character, true);
        }

        public static void ClearDNF(Character character)
        {
            SetDNF(character, false);
        }

        private static void SetDNF(Character character, bool dnf)
        {
            // On a client that is not the master, or with no room, this returns silently, so only
            // the master's calls change the flag.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
                return;

            int actor = character.photonView.OwnerActorNr;
            // Clearing writes false instead of removing the key, and IsDNF treats false the same
            // as a missing key.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [DNF_PREFIX + actor] = dnf });
            Plugin.Log.LogInfo($"[IxsaVel] DNF actor={actor} -> {dnf}");
        }

        internal static bool IsDNF(int actor)
        {
            var room = PhotonNetwork.CurrentRoom;
            // Only a stored bool true counts. A missing key, false or a value of any other type
            // means not DNF.
            return room != null
                && room.CustomProperties.TryGetValue(DNF_PREFIX + actor, out object value)
                && value is bool dnf && dnf;
        }

        // ---------------------------------------------------------
        // BIOME FINISH
        // ---------------------------------------------------------
        public static void MarkBiomeFinished(Character character, int biome)
        {
            PlayerStats stats = GetStats(character);
            // A second finish of the same biome is ignored, so each player takes at most one place
            // per biome.
            if (stats.LastFinishedBiome == biome)
                return;

            stats.LastFinishedBiome = biome;
            _finishBiome = biome;
            _finishOrder.Add(stats.ActorNumber);
            // Places are 1-based: the third finisher gets PointsThird, and the fourth and later
            // get 0 and no points entry.
            int place = _finishOrder.Count;

            int points = place == 1 ? Plugin.PointsFirst.Value
                : place == 2 ? Plugin.PointsSecond.Value
                : place == 3 ? Plugin.PointsThird.Value
                : 0;
            if (points > 0)
            {
                // An actor with no entry yet starts from a total of 0.
                Plugin.TotalPoints.TryGetValue(stats.ActorNumber, out int total);
                Plugin.TotalPoints[stats.ActorNumber] = total + points;
            }

            UpdatePlacings();

            Plugin.Log.LogInfo($"[IxsaVel] {stats.Name} finished biome {biome} (#{place})");

            // Only the master posts to the webhook. Every client still records the finish and
            // awards the points locally.
            if (PhotonNetwork.IsMasterClient)
                Webhook.Send($"{stats.Name} finished {Plugin.CurrentBiomeName} (#{place})");
        }

        /// <summary>
        /// Every non-spectator, non-DNF member finished the biome, and at least one did.
        /// </summary>
        public static bool HasGroupFinished(string groupName, int biome)
        {
            if (GroupManager.IsSpectatorGroup(groupName))
                return false;

            bool anyFinished = false;
            foreach (PlayerStats stats in MembersOf(groupName))
            {
                // DNF members are skipped. With members A finished and B DNF, the group has
                // finished, but a group whose members are all DNF has not, because anyFinished
                // stays false.
                if (stats.DNF)
                    continue;
                if (stats.LastFinishedBiome != biome)
                    return false;
                anyFinished = true;
            }
            return anyFinished;
        }

        /// <summary>
        /// Every non-spectator member is DNF, and there is at least one.
        /// </summary>
        public static bool HasGroupDNF(string groupName)
        {
            if (GroupManager.IsSpectatorGroup(groupName))
                return false;

            bool any = false;
            foreach (PlayerStats stats in MembersOf(groupName))
            {
                if (!stats.DNF)
                    return false;
                any = true;
            }
            return any;
        }

        private static IEnumerable<PlayerStats> MembersOf(string groupName)
        {
            // Membership is read from the room properties on every call. Only actors who have
            // stats appear.
            return _stats.Values.Where(s => GroupManager.GetGroupOfPlayer(s.ActorNumber) == groupName);
        }

        /// <summary>
        /// The first three groups to finish the biome under way have placed.
        /// </summary>
        private static void UpdatePlacings()
        {
            if (_finishBiome < 0)
                return;

            // Groups are checked in dictionary order and at most three are placed. A single finish
            // can place several groups at once, up to that cap.
            foreach (string groupName in GroupManager.Groups.Keys)
            {
                if (_placedGroups.Count >= 3)
                    return;
                if (!_placedGroups.Contains(groupName) && HasGroupFinished(groupName, _finishBiome))
                    _placedGroups.Add(groupName);
            }
        }

        public static void AwardReviveTokensToNonPlacedGroups()
        {
            // Before the first ResetBiomeFinishFlags after FullReset, no tokens are given.
            if (!_biomeUnderway)
                return;

            // A group can also have finished through a member's DNF since the last finish.
            UpdatePlacings();

            foreach (string groupName in GroupManager.Groups.Keys)
            {
                if (GroupManager.IsSpectatorGroup(groupName) || _placedGroups.Contains(groupName))
                    continue;

                // Each real group that did not place gets one token. Players without a group get
                // nothing, because "Ungrouped" is not a key of Groups unless a group was created
                // with that name.
                ReviveTokenManager.AddToken(groupName, 1);
            }
        }

        /// <summary>
        /// Players' LastFinishedBiome is left as it is, so a player who finishes the same biome
        /// number again after this reset is still ignored.
        /// </summary>
        public static void ResetBiomeFinishFlags()
        {
            _finishOrder.Clear();
            _placedGroups.Clear();
            _finishBiome = -1;
            _biomeUnderway = true;
        }

        // ---------------------------------------------------------
        // VIEWS
        // ---------------------------------------------------------
        public static List<PlayerStats> GetSortedPlayers()
        {
            return _stats.Values.OrderByDescending(s => s.Height).ToList();
        }

        public static List<PlayerStats> GetSortedPlayersByPoints()
        {
            // Actors with no points entry sort as 0.
            return _stats.Values
                .OrderByDescending(s => Plugin.TotalPoints.TryGetValue(s.ActorNumber, out int pts) ? pts : 0)
                .ToList();
        }

        /// <summary>
        /// One entry per group with members (players without a group under "Ungrouped"), sorted by
        /// average height.
        /// </summary>
        public static List<GroupLeaderboardEntry> GetGroupedLeaderboard()
        {
            var entries = new Dictionary<string, GroupLeaderboardEntry>();

            // Players are visited highest first, so the members inside each entry are also ordered
            // by height.
            foreach (PlayerStats stats in GetSortedPlayers())
            {
                string groupName = GroupManager.GetGroupOfPlayer(stats.ActorNumber);
                if (!entries.TryGetValue(groupName, out GroupLeaderboardEntry entry))
                {
                    entry = new GroupLeaderboardEntry
                    {
                        GroupName = groupName,
                        Color = GroupManager.Groups.TryGetValue(groupName, out Group group) ? group.Color : Color.white
                    };
                    entries[groupName] = entry;
                }
                entry.Members.Add(stats);
            }

            return entries.Values.OrderByDescending(e => e.AverageHeight).ToList();
        }

        public static void FullReset()
        {
            _stats.Clear();
            // The order matters: ResetBiomeFinishFlags sets _biomeUnderway to true, and the next
            // line sets it back to false.
            ResetBiomeFinishFlags();
            _biomeUnderway = false;
        }
    }
}
