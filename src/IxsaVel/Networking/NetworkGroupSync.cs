/*
 * Keeps the group list and the group-leaderboard toggle the same on every client of a Photon room.
 * Clients call the static Request methods, which send RPCs to the master client; the master
 * applies the change through GroupManager and republishes the whole group list as one string in
 * the SP_Groups room property. Every client rebuilds its local groups from that property in
 * OnRoomPropertiesUpdate, and a joining client reads the current values in OnJoinedRoom. Request
 * calls need Instance, which Awake sets. Leaving the room or disconnecting runs a wide reset of
 * static mod state held by several other classes.
 */
using System.Collections.Generic;
using IxsaVel.Groups;
using IxsaVel.Core;
using IxsaVel.Helpers;
using IxsaVel.Revive;
using Photon.Pun;
using UnityEngine;
using ExitGames.Client.Photon;
using Photon.Realtime;
using System.Reflection;
using Zorro.Core;
using System.Linq;
using System;

namespace IxsaVel.Networking
{
    public class NetworkGroupSync : MonoBehaviourPunCallbacks
    {
        private const string GROUPS_KEY = "SP_Groups";
        private const string GROUP_LEADERBOARD_KEY = "SP_GroupLeaderboard";

        /// <summary>
        /// Set by Awake, so the last component to wake wins; every Request method dereferences it
        /// and throws NullReferenceException if it is called before any Awake.
        /// </summary>
        public static NetworkGroupSync Instance;

        void Awake()
        {
            Instance = this;
        }

        // -----------------------------
        // CLIENT → MASTER RPCs
        // -----------------------------

        public static void RequestCreateGroup(string name, Color color, int skinIndex)
        {
            // The colour travels as three floats; alpha is not sent, and new Color(r, g, b) on the
            // master rebuilds it as 1.
            Instance.photonView.RPC(
                "RPC_RequestCreateGroup",
                RpcTarget.MasterClient,
                name, color.r, color.g, color.b, skinIndex
            );
        }

        [PunRPC]
        private void RPC_RequestCreateGroup(string name, float r, float g, float b, int skinIndex)
        {
            // The RPC targets the master, but mastership can move while it is in flight, so a
            // receiver that is no longer master drops the request.
            if (!PhotonNetwork.IsMasterClient) return;

            Color color = new Color(r, g, b);
            // The name goes into SP_Groups, so it must not hold that format's separators.
            name = name.Replace("|", "").Replace(";", "");
            GroupManager.CreateGroup(name, color, skinIndex);
            // The whole list is republished, not just the new group, and receivers replace their
            // groups from it.
            BroadcastGroups();
        }

        public static void RequestSetGroupColor(string name, Color color, int skinIndex)
        {
            Instance.photonView.RPC(
                "RPC_RequestSetGroupColor",
                RpcTarget.MasterClient,
                name, color.r, color.g, color.b, skinIndex
            );
        }

        [PunRPC]
        private void RPC_RequestSetGroupColor(string name, float r, float g, float b, int skinIndex)
        {
            if (!PhotonNetwork.IsMasterClient) return;

            Color color = new Color(r, g, b);
            GroupManager.SetGroupColor(name, color, skinIndex);
            BroadcastGroups();
        }

        public static void RequestAssignPlayer(int actor, string groupName)
        {
            Instance.photonView.RPC(
                "RPC_RequestAssignPlayer",
                RpcTarget.MasterClient,
                actor,
                groupName
            );
        }

        [PunRPC]
        private void RPC_RequestAssignPlayer(int actor, string groupName)
        {
            if (!PhotonNetwork.IsMasterClient) return;

            GroupManager.AssignPlayerToGroup(actor, groupName);
            BroadcastGroups();
        }

        public static void RequestDeleteGroup(string name)
        {
            Instance.photonView.RPC(
                "RPC_RequestDeleteGroup",
                RpcTarget.MasterClient,
                name
            );
        }

        [PunRPC]
        private void RPC_RequestDeleteGroup(string name)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            // An unknown group name ends the request before any member is moved or any token is
            // deleted.
            if (!GroupManager.Groups.ContainsKey(name)) return;

            // On récupère la liste des membres avant la suppression
            var lookup = GroupManager.BuildMemberLists();
            List<int> members = lookup[name];

            // Reset chaque membre → Ungrouped
            foreach (int actor in members)
            {
                // Members are moved to Ungrouped before the group is removed, so no actor is left
                // assigned to a group that no longer exists.
                GroupManager.AssignPlayerToGroup(actor, "Ungrouped");
            }

            // Supprime le token du groupe
            ReviveTokenManager.DeleteGroupToken(name);

            // Supprime le groupe
            GroupManager.Groups.Remove(name);

            // Broadcast
            BroadcastGroups();
        }

        // -----------------------------
        // MASTER → ALL
        // -----------------------------

        public static void BroadcastGroups()
        {
            // Only the master writes SP_Groups; on other clients this call does nothing.
            if (!PhotonNetwork.IsMasterClient)
                return;

            // With one group named Red, colour (1,0,0,1) and skin 2, data is "Red|FF0000FF|2"; a
            // second group adds ";Name|Hex|Skin".
            string data = SerializeGroups();

            Hashtable table = new Hashtable();
            table[GROUPS_KEY] = data;

            // Every client, the writer included, gets OnRoomPropertiesUpdate for this key and
            // rebuilds its groups from the string.
            PhotonNetwork.CurrentRoom.SetCustomProperties(table);
        }

        // =========================
        // GROUP LEADERBOARD TOGGLE
        // =========================

        public static void RequestSetGroupLeaderboard(bool enabled)
        {
            Instance.photonView.RPC(
                "RPC_RequestSetGroupLeaderboard",
                RpcTarget.MasterClient,
                enabled
            );
        }

        [PunRPC]
        private void RPC_RequestSetGroupLeaderboard(bool enabled)
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            var ht = new ExitGames.Client.Photon.Hashtable();
            // Stored as the int 1 or 0, not a bool, and both readers below cast to int and compare
            // against 1.
            ht[GROUP_LEADERBOARD_KEY] = enabled ? 1 : 0;

            PhotonNetwork.CurrentRoom.SetCustomProperties(ht);
        }

        public override void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable props)
        {
            // props holds only the keys that changed in this update, so a change to one key leaves
            // the other untouched.
            if (props.ContainsKey(GROUPS_KEY))
            {
                // When the master wipes SP_Groups the value arrives as null; the cast gives a null
                // string and DeserializeGroups then clears every local group.
                string data = (string)props[GROUPS_KEY];
                DeserializeGroups(data);
            }

            // A removed key (the master's wipe on leaving) arrives as null and changes nothing.
            if (props[GROUP_LEADERBOARD_KEY] != null)
            {
                // The cast expects the int written by RPC_RequestSetGroupLeaderboard.
                bool enabled = (int)props[GROUP_LEADERBOARD_KEY] == 1;
                // Writes the local setting, so every client follows whatever toggle the master
                // last stored.
                Plugin.UseGroupLeaderboard.Value = enabled;
            }
        }


        public override void OnJoinedRoom()
        {
            // A joining client reads the current room properties here, so it starts with the
            // master's groups and toggle already in place.
            var props = PhotonNetwork.CurrentRoom.CustomProperties;

            if (props.ContainsKey(GROUPS_KEY))
            {
                string data = (string)props[GROUPS_KEY];
                DeserializeGroups(data);
            }

            if (props.ContainsKey(GROUP_LEADERBOARD_KEY))
            {
                bool enabled = (int)props[GROUP_LEADERBOARD_KEY] == 1;
                Plugin.UseGroupLeaderboard.Value = enabled;
            }
        }

        // ─────────────────────────────────────────────────────────────────
        // Clean up ALL modded state when leaving the room.
        // ─────────────────────────────────────────────────────────────────
        public override void OnLeftRoom()
        {
            // Leaving and disconnecting both run the same reset, so the next room starts without
            // state carried over from this one.
            ClearAllModdedState();
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            ClearAllModdedState();
        }

        /// <summary>
        /// Steps are ordered: the skeletons are destroyed while AllSkeletons still lists them, and
        /// only then is the map replaced. Private static and instance fields are reached by
        /// reflection, and each GetField is followed by ?., so a field that cannot be found is
        /// skipped with no error. Reflected fields get a new empty collection rather than a Clear,
        /// so code that kept a reference to an old collection keeps its old contents.
        /// </summary>
        private static void ClearAllModdedState()
        {
            // 1. Clear leaderboard and point data
            Leaderboard.FullReset();
            Plugin.TotalPoints.Clear();

            // 2. Clear all group assignments
            GroupManager.ClearAllGroups();

            // 3. Clear skin cache
            SkinSync.SkinCache.ForcedSkin.Clear();

            // 4. Destroy all tracked skeleton ghosts
            foreach (var kvp in SkeletonTracker.AllSkeletons)
            {
                // Unity's overloaded null check also skips objects that have already been
                // destroyed.
                if (kvp.Value != null)
                    UnityEngine.Object.Destroy(kvp.Value);
            }
            typeof(SkeletonTracker)
                .GetField("_skeletonByActor", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new Dictionary<int, GameObject>());

            // 5. Clear crouch timers
            typeof(ReviveManager)
                .GetField("_crouchTimers", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new Dictionary<int, float>());

            // 6. Clear revive cooldowns so the new map starts fresh
            if (ReviveHostRuntime.Instance != null)
                ReviveHostRuntime.Instance.ClearGroupCache();

            // 7. Clear PlayerHandler static lists that still hold references to
            //    destroyed character/player objects from the previous map.
            typeof(PlayerHandler)
                .GetField("_characters", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new System.Collections.Generic.List<Character>());
            typeof(PlayerHandler)
                .GetField("_players", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new System.Collections.Generic.Dictionary<int, Player>());

            // 8. Clear GroupManager caches so stale member lists don't bias
            //    revive placement candidate selection on the next map.
            typeof(IxsaVel.Groups.GroupManager)
                .GetField("_groupCache", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new System.Collections.Generic.Dictionary<string, IxsaVel.Groups.Group>());
            typeof(IxsaVel.Groups.GroupManager)
                .GetField("_memberCache", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>>());

            // 9. Clear SkinCache reverse lookup
            typeof(IxsaVel.Networking.SkinSync.SkinCache)
                .GetField("_reverseLookup", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new System.Collections.Generic.Dictionary<int, int>());

            // 10. Clear ReviveManager in-progress flags
            typeof(IxsaVel.Revive.ReviveManager)
                .GetField("_reviveInProgress", BindingFlags.NonPublic | BindingFlags.Static)
                ?.SetValue(null, new System.Collections.Generic.HashSet<int>());

            // 11. Wipe ALL SP_ custom properties from the room
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            {
                // Keys are collected first so the property table is not changed while it is being
                // enumerated.
                var spKeysToRemove = new System.Collections.Generic.List<string>();
                foreach (System.Collections.DictionaryEntry entry in PhotonNetwork.CurrentRoom.CustomProperties)
                {
                    if (entry.Key is string key && key.StartsWith("SP_"))
                        spKeysToRemove.Add(key);
                }
                foreach (var key in spKeysToRemove)
                {
                    // Setting a Photon custom property to null deletes it; each removal is sent as
                    // its own request.
                    var tableToSet = new ExitGames.Client.Photon.Hashtable { [key] = null };
                    PhotonNetwork.CurrentRoom.SetCustomProperties(tableToSet, null, null);
                }
            }

            // 12. Reset CharacterSpawner so the new map's spawner works fresh
            var spawner = UnityEngine.Object.FindAnyObjectByType<CharacterSpawner>();
            if (spawner != null)
            {
                typeof(CharacterSpawner)
                    .GetField("hasSpawnedPlayer", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(spawner, false);
                typeof(CharacterSpawner)
                    .GetField("_frameMapHandlerStarted", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(spawner, -1);
                typeof(CharacterSpawner)
                    .GetField("attemptedSpawns", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(spawner, new System.Collections.Generic.Dictionary<int, float>());
            }

            // 13. Wipe per-player SkinIndex and SP_Skin* custom properties
            if (PhotonNetwork.CurrentRoom != null)
            {
                foreach (var p in PhotonNetwork.PlayerList)
                {
                    var tableToSet = new ExitGames.Client.Photon.Hashtable();
                    // SkinIndex has no SP_ prefix, so the StartsWith test below would miss it and
                    // it is checked by name.
                    if (p.CustomProperties.ContainsKey("SkinIndex"))
                        tableToSet["SkinIndex"] = null;
                    foreach (System.Collections.DictionaryEntry entry in p.CustomProperties)
                    {
                        if (entry.Key is string key && key.StartsWith("SP_Skin"))
                            tableToSet[key] = null;
                    }
                    // A player is only sent an update when at least one of their keys needs
                    // removing.
                    if (tableToSet.Count > 0)
                        p.SetCustomProperties(tableToSet);
                }
            }
        }

        // -------------------------------------------------------------
        // SERIALIZE / DESERIALIZE
        // Format: Name|ColorHex|SkinIndex;Name|ColorHex|SkinIndex
        // -------------------------------------------------------------

        private static string SerializeGroups()
        {
            // Colours are written with ColorUtility.ToHtmlStringRGBA as eight hex digits with no
            // '#', and group names have '|' and ';' stripped on the create path, so neither
            // character ends up inside a field.
            List<string> entries = new List<string>();

            foreach (var kvp in GroupManager.Groups)
            {
                var g = kvp.Value;
                string colorHex = ColorUtility.ToHtmlStringRGBA(g.Color); // renvoie "RRGGBBAA"
                string entry = $"{g.Name}|{colorHex}|{g.SkinIndex}";
                entries.Add(entry);
            }

            return string.Join(";", entries);
        }

        private static void DeserializeGroups(string data)
        {
            // The groups are cleared first, so each string fully replaces the local state; a null,
            // empty or blank string leaves no groups at all.
            GroupManager.ClearAllGroups();

            if (string.IsNullOrWhiteSpace(data))
                return;

            string[] entries = data.Split(';');

            foreach (var entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry))
                    continue;

                var parts = entry.Split('|');
                // Entries with fewer than three fields are skipped, and any fields after the third
                // are ignored.
                if (parts.Length < 3)
                    continue;

                string name = parts[0];
                // The '#' is added back because the serialized hex omits it; the bool result of
                // the parse is not checked.
                ColorUtility.TryParseHtmlString("#" + parts[1], out Color color);
                // A skin field that is not a number makes int.Parse throw, and the loop ends with
                // only the earlier groups created.
                int skinIndex = int.Parse(parts[2]);

                GroupManager.CreateGroupLocal(name, color, skinIndex);
            }
        }
    }
}
