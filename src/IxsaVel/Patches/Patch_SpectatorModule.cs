/*
 * Gives group spectators stamina and death immunity, but only when the master client carries the
 * SP_Modded flag; otherwise every patch falls through to the game's own code. After each
 * UpdateVariablesFixed, spectators have their immunity kept up through SpectatorImmunityManager
 * and everyone else has it removed. The two stamina checks are forced to report "not out" for
 * spectators. The pass-out and death handlers apply death immunity and then skip the game's method
 * for spectators.
 */
using Photon.Pun;
using Zorro.Core;
using Zorro.Core.Serizalization;
using UnityEngine;
using HarmonyLib;
using IxsaVel.Groups;
using IxsaVel.Combat;
using IxsaVel.Constants;
using IxsaVel.Helpers;

namespace IxsaVel.Patches
{
    public static class Patch_SpectatorModule
    {
        private static bool IsSpectator(Character c)
        {
            if (c?.photonView == null) return false;
            return GroupManager.IsSpectator(c.photonView.OwnerActorNr);
        }

        /// <summary>
        /// The master is checked again on every call, so a change of master or of its flag takes
        /// effect immediately.
        /// </summary>
        private static bool HostIsModded()
        {
            var master = PhotonNetwork.MasterClient;
            if (master == null) return false;
            return ModdedClientRegistry.IsModded(master.ActorNumber);
        }


        // =========================
        // STAMINA INFINIE
        // =========================


        [HarmonyPatch(typeof(Character), nameof(Character.UpdateVariablesFixed))]
        public static class Patch_InfiniteStamina
        {
            static void Postfix(Character __instance)
            {
                if (!HostIsModded()) return;

                if (IsSpectator(__instance))
                {
                    SpectatorImmunityManager.MaintainImmunity(__instance);
                    return;
                }

                // Non-spectators have immunity removed on every fixed update, so a player who
                // stops being a spectator loses it on the next tick.
                SpectatorImmunityManager.RemoveImmunity(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OutOfStamina))]
        public static class Patch_AlwaysHasStamina
        {
            static bool Prefix(Character __instance, ref bool __result)
            {
                if (!HostIsModded()) return true;

                if (IsSpectator(__instance))
                {
                    // Setting __result and returning false skips the original method, so the
                    // caller sees a spectator who still has stamina.
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "OutOfRegularStamina")]
        static class Patch_SprintExhaustion
        {
            static bool Prefix(Character __instance, ref bool __result)
            {
                if (!HostIsModded()) return true; 
                if (!IsSpectator(__instance)) return true;

                __result = false;
                return false;
            }
        }


        // =========================
        // DEAD
        // =========================

        [HarmonyPatch(typeof(Character), nameof(Character.HandlePassedOut))]
        public static class Patch_NoPassOut
        {
            static bool Prefix(Character __instance)
            {
                if (!HostIsModded()) return true;

                if (IsSpectator(__instance))
                {
                    // Immunity is applied first; returning false then skips the game's pass-out
                    // handling for this call.
                    SpectatorImmunityManager.ApplyDeathImmunity(__instance);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.HandleDeath))]
        public static class Patch_NoDeathTimer
        {
            static bool Prefix(Character __instance)
            {
                if (!HostIsModded()) return true;

                if (IsSpectator(__instance))
                {
                    SpectatorImmunityManager.ApplyDeathImmunity(__instance);
                    return false;
                }
                return true;
            }
        }
    }
}
