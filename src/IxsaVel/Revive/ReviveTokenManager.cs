/*
 * Keeps a revive-token count per group name as an integer room custom property, so every client in
 * the room reads the same value. Reads can run on any client and fall back to 0. Writes go through
 * SetTokens or the create and delete helpers, and each of them does nothing unless the local
 * client is master. AddToken, RemoveToken and TrySpendToken each read the current count and then
 * write the result, clamped to the configured maximum.
 */
using UnityEngine;
using Photon.Pun;
using ExitGames.Client.Photon;

namespace IxsaVel.Revive
{
    /// <summary>
    /// Token storage per-group lives in room custom properties.
    /// Only masterclient writes to them.
    /// </summary>
    public static class ReviveTokenManager
    {
        private static string Key(string groupName)
        {
            // Each group gets its own property key, so a group named "Red" is stored under
            // "reviveTokens_Red".
            return "reviveTokens_" + groupName;
        }

        public static int GetTokens(string groupName)
        {
            // A null, empty or whitespace group name counts as having no tokens and never touches
            // the room properties.
            if (string.IsNullOrWhiteSpace(groupName))
                return 0;

            // Outside a room, with no entry for the group, or with a value that is not an int, the
            // count reads as 0.
            if (PhotonNetwork.CurrentRoom != null &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Key(groupName), out object value) &&
                value is int tokens)
            {
                return tokens;
            }

            return 0;
        }

        private static void SetTokens(string groupName, int tokens)
        {
            // Non-master callers return silently, so AddToken, RemoveToken and TrySpendToken
            // change nothing on other clients.
            if (!PhotonNetwork.IsMasterClient)
                return;

            // Example with MaxTokens 3: a count of 3 plus 1 is stored as 3, and a negative result
            // is stored as 0.
            tokens = Mathf.Clamp(tokens, 0, ReviveConfig.MaxTokens);

            Hashtable props = new Hashtable();
            props[Key(groupName)] = tokens;

            // No expected-value check is passed, so the write replaces whatever value the room
            // currently holds for this key.
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                props,
                null,
                null
            );
        }

        public static void AddToken(string groupName, int amount = 1)
        {
            SetTokens(groupName, GetTokens(groupName) + amount);
        }

        public static void RemoveToken(string groupName, int amount = 1)
        {
            SetTokens(groupName, Mathf.Max(0, GetTokens(groupName) - amount));
        }

        /// <summary>
        /// The true or false result depends only on the locally read count; the decrement itself is
        /// written only on the master client.
        /// </summary>
        public static bool TrySpendToken(string groupName)
        {
            int current = GetTokens(groupName);

            if (current <= 0)
                return false;

            SetTokens(groupName, current - 1);
            return true;
        }

        /// <summary>
        /// Ensures this group has a token entry with the starting value.
        /// </summary>
        public static void EnsureGroupTokenExists(string groupName)
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
                return;

            string tokenKey = Key(groupName);

            // If token does not exist → create it
            if (!PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(tokenKey))
            {
                Hashtable tokenProps = new Hashtable
                {
                    [tokenKey] = ReviveConfig.StartTokens
                };

                PhotonNetwork.CurrentRoom.SetCustomProperties(
                    tokenProps,
                    null,
                    null
                );
            }
        }

        /// <summary>
        /// Removes a group's token entry from the room properties (masterclient-only).
        /// </summary>
        public static void DeleteGroupToken(string groupName)
        {
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
                return;

            string tokenKey = Key(groupName);
            if (!PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(tokenKey))
                return; // already gone — nothing to clean up

            Hashtable tokenProps = new Hashtable
            {
                [tokenKey] = null // null value removes the key from room props
            };

            PhotonNetwork.CurrentRoom.SetCustomProperties(
                tokenProps,
                null,
                null
            );
        }
    }
}
