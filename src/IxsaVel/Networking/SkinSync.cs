/*
 * Holds each actor's forced skin index and spreads it to clients. On the master, SetSkin writes
 * ForcedSkin first and then publishes the index as the SP_Skin player property; other clients copy
 * that property into ForcedSkin as it arrives, and the customization patch reads ForcedSkin to
 * override the skin. GetSkin reads the property directly and returns -1 when it is absent.
 */
using System.Collections.Generic;
using IxsaVel.Revive;
using Photon.Pun;
using UnityEngine;
using ExitGames.Client.Photon;

namespace IxsaVel.Networking
{
    public static class SkinSync
    {
        private const string SKIN_KEY = "SP_Skin";

        // -------------------------------------------------------------
        // APPLY SKIN (MASTER ONLY)
        // -------------------------------------------------------------
        // On master, this method sets the canonical skin for an actor and
        // immediately updates the SkinCache so downstream responders see the fresh value.
        public static void SetSkin(int actorNumber, int skinIndex)
        {
            // Immediate update in cache (on master) so UI and RPC sends can read fresh value
            IxsaVel.Networking.SkinSync.SkinCache.ForcedSkin[actorNumber] = skinIndex;

            // The cache was already written above, so outside a room, or for an unknown actor, the
            // local override still applies but nothing is published.
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return;

            var player = room.GetPlayer(actorNumber, false);
            if (player == null) return;

            var hash = new ExitGames.Client.Photon.Hashtable { { SKIN_KEY, skinIndex } };
            player.SetCustomProperties(hash);
            Plugin.Log?.LogInfo($"[SkinSync] Forced skin actor={actorNumber} skinIndex={skinIndex}");
        }

        // -------------------------------------------------------------
        // GET SKIN (ALL CLIENTS)
        // -------------------------------------------------------------
        public static int GetSkin(Photon.Realtime.Player p)
        {
            if (p == null || p.CustomProperties == null)
                return -1;

            if (p.CustomProperties.TryGetValue(SKIN_KEY, out object value))
                return (int)value;

            return -1;
        }

        // -------------------------------------------------------------
        // SKIN CACHE (actor → forced skin index)
        // -------------------------------------------------------------
        public static class SkinCache
        {
            /// <summary>
            /// A single map shared by SetSkin, the property-cache patch and the customization
            /// patch; the reset run on leaving the room clears it.
            /// </summary>
            public static readonly Dictionary<int, int> ForcedSkin = new Dictionary<int, int>();
        }
    }
}
