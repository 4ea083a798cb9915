/*
 * After each Character.Update, passes a player-controlled character's current height to the
 * leaderboard, skipping characters whose refs, photon view or owner is not yet set.
 */
using HarmonyLib;
using UnityEngine;
using Zorro.Core;
using Photon.Pun;
using IxsaVel.Core;
using IxsaVel.Groups;
using IxsaVel.Networking;

namespace IxsaVel.Patches
{
    [HarmonyPatch(typeof(Character), "Update")]
    public static class Patch_CharacterUpdate
    {
        static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            if (__instance.refs == null) return;
            if (__instance.photonView == null) return;
            if (__instance.photonView.Owner == null) return;

            if (!__instance.IsPlayerControlled)
                return;

            float currentY = __instance.Center.y;
            Leaderboard.UpdatePlayer(__instance, currentY);
        }
    }
}
