/*
 * Turns off the chest revive: the prefix on RespawnAllPlayersHere returns false, so the game's
 * method never runs. Four death paths each mark the character DNF on the leaderboard.
 */
using HarmonyLib;
using IxsaVel.Core;
using IxsaVel.Helpers;
using IxsaVel.Revive;
using UnityEngine;

namespace IxsaVel.Patches
{
    [HarmonyPatch]
    public static class Patch_DeathRevive
    {
        [HarmonyPatch(typeof(RespawnChest), nameof(RespawnChest.RespawnAllPlayersHere))]
        [HarmonyPrefix]
        private static bool BlockChestRevive() => false;

        /// <summary>
        /// Several of these hooks can fire for the same death, so MarkDNF may be called more than
        /// once for one character.
        /// </summary>
        private static void Mark(Character c)
        {
            if (c != null) Leaderboard.MarkDNF(c);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Die))]
        [HarmonyPostfix]
        static void OnDie(Character __instance) => Mark(__instance);

        [HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die))]
        [HarmonyPostfix]
        static void OnDieRPC(Character __instance) => Mark(__instance);

        [HarmonyPatch(typeof(Character), nameof(Character.DieInstantly))]
        [HarmonyPostfix]
        static void OnDieInstant(Character __instance) => Mark(__instance);

        [HarmonyPatch(typeof(Character), nameof(Character.RPCA_SetDead))]
        [HarmonyPostfix]
        static void OnSetDead(Character __instance) => Mark(__instance);
    }
}
