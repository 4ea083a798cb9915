/*
 * Keeps group definitions in a local dictionary and reads and writes membership through one room
 * property per actor. The static constructor seeds the Spectators group, and ClearAllGroups
 * returns to that state. Assigning a player or recoloring a group pushes the group's skin index to
 * the players through SkinSync. GetGroupOfPlayer and BuildMemberLists both ignore stored names
 * that are not defined groups, treating such players as Ungrouped.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using IxsaVel.Constants;
using IxsaVel.Networking;
using Photon.Pun;
using UnityEngine;

namespace IxsaVel.Groups
{
    /// <summary>
    /// Group definitions are kept locally (rebuilt from SP_Groups by NetworkGroupSync). Membership
    /// lives only in the room properties SP_Group_&lt;actor&gt;, which the master writes.
    /// </summary>
    public static class GroupManager
    {
        private const string UNGROUPED = "Ungrouped";
        /// <summary>
        /// Actor 4's membership key is "SP_Group_4".
        /// </summary>
        private const string MEMBER_KEY_PREFIX = "SP_Group_";

        /// <summary>
        /// Maps group name to definition. After ClearAllGroups it always contains the Spectators
        /// group.
        /// </summary>
        public static readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>();

        static GroupManager()
        {
            ClearAllGroups();
        }

        /// <summary>
        /// Leaves only the built-in Spectators group.
        /// </summary>
        public static void ClearAllGroups()
        {
            Groups.Clear();
            // Spectators always get gray and skin 0.
            CreateGroupLocal(GroupConstants.SpectatorGroup, Color.gray, 0);
        }

        public static void CreateGroupLocal(string name, Color color, int skinIndex)
        {
            // Creating a group with an existing name replaces its definition entirely.
            Groups[name] = new Group(name, color, skinIndex);
        }

        public static void CreateGroup(string name, Color color, int skinIndex)
        {
            CreateGroupLocal(name, color, skinIndex);
            Plugin.Log.LogInfo($"[IxsaVel] Group created: {name}");
        }

        public static void SetGroupColor(string name, Color color, int skinIndex)
        {
            if (!Groups.TryGetValue(name, out Group group))
                return;

            group.Color = color;
            group.SkinIndex = skinIndex;

            // The lookup cannot fail: the name passed the check above, and BuildMemberLists makes
            // an entry for every defined group.
            foreach (int actor in BuildMemberLists()[name])
                SkinSync.SetSkin(actor, skinIndex);
        }

        /// <summary>
        /// "Ungrouped" removes the player's membership key.
        /// </summary>
        public static void AssignPlayerToGroup(int actor, string groupName)
        {
            var props = new Hashtable
            {
                [MEMBER_KEY_PREFIX + actor] = groupName == UNGROUPED ? null : groupName
            };
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);

            // The skin changes only for a defined group, so moving a player to Ungrouped leaves
            // their skin as it was.
            if (Groups.TryGetValue(groupName, out Group group))
                SkinSync.SetSkin(actor, group.SkinIndex);

            Plugin.Log.LogInfo($"[IxsaVel] Actor {actor} assigned to {groupName}");
        }

        public static string GetGroupOfPlayer(int actor)
        {
            var room = PhotonNetwork.CurrentRoom;
            // The stored value must be a string that names a currently defined group. Anything
            // else falls through to Ungrouped.
            if (room != null
                && room.CustomProperties.TryGetValue(MEMBER_KEY_PREFIX + actor, out object value)
                && value is string name
                && Groups.ContainsKey(name))
                return name;

            return UNGROUPED;
        }

        /// <summary>
        /// Group name -> member actors (sorted), with an entry, maybe empty, for every group.
        /// </summary>
        public static Dictionary<string, List<int>> BuildMemberLists()
        {
            var lists = new Dictionary<string, List<int>>();
            foreach (var name in Groups.Keys)
                lists[name] = new List<int>();

            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
                return lists;

            foreach (System.Collections.DictionaryEntry entry in room.CustomProperties)
            {
                // A key whose suffix is not a number, or whose value names no defined group, is
                // skipped. "SP_Group_7" = "Red" adds actor 7 to Red's list.
                if (entry.Key is string key && key.StartsWith(MEMBER_KEY_PREFIX)
                    && int.TryParse(key.Substring(MEMBER_KEY_PREFIX.Length), out int actor)
                    && entry.Value is string name
                    && lists.TryGetValue(name, out List<int> members))
                    members.Add(actor);
            }

            foreach (var members in lists.Values)
                members.Sort();

            return lists;
        }

        public static bool IsSpectator(int actor)
        {
            return IsSpectatorGroup(GetGroupOfPlayer(actor));
        }

        public static bool IsSpectatorGroup(string groupName)
        {
            return groupName == GroupConstants.SpectatorGroup;
        }
    }
}
