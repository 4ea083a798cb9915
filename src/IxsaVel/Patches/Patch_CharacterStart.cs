/*
 * After a player-controlled character starts, calls Leaderboard.GetStats once and discards the
 * result, so that character's stats entry exists early.
 */
using HarmonyLib;
using UnityEngine;
using IxsaVel.Core;

namespace IxsaVel.Patches
{
    [HarmonyPatch(typeof(Character), "Start")]
    public static class Patch_CharacterStart
    {
        static void Postfix(Character __instance)
        {
            if (!__instance.IsPlayerControlled)
                return;

            Leaderboard.GetStats(__instance);
        }
    }
}
