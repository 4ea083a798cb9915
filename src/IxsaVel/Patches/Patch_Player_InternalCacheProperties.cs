/*
 * Before Photon caches an incoming player property update, copies the SP_Skin value into
 * SkinSync.SkinCache on non-master clients. The master skips this step because SetSkin has already
 * written its own cache.
 */
using HarmonyLib;
using Photon.Realtime;
using IxsaVel.Networking;
using ExitGames.Client.Photon;

namespace IxsaVel.Patches
{

    [HarmonyPatch(typeof(Photon.Realtime.Player), "InternalCacheProperties")]
    public static class Patch_Player_InternalCacheProperties
    {
        static void Prefix(Photon.Realtime.Player __instance, Hashtable properties)
        {
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
                return; 

            if (properties == null || properties.Count == 0)
                return;

            if (!properties.ContainsKey("SP_Skin"))
                return;

            int actor = __instance.ActorNumber;
            // The value must be an int for this cast to succeed.
            int skin = (int)properties["SP_Skin"];

            SkinSync.SkinCache.ForcedSkin[actor] = skin;

        }
    }
}
