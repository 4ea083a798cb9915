/*
 * Runs before CharacterCustomization.OnPlayerDataChange and replaces the incoming skin with the
 * actor's entry in SkinSync.SkinCache, so the forced skin wins each time player data changes.
 * Actors with no cached entry keep their own skin. An index past the end of the skin list falls
 * back to 0: with 10 skins, 12 becomes 0. Exceptions are logged rather than rethrown, so the
 * original method still runs.
 */
using HarmonyLib;
using Zorro.Core;
using static IxsaVel.Networking.SkinSync;
using IxsaVel.Networking;
using IxsaVel.Helpers;
using System;

namespace IxsaVel.Patches
{
    [HarmonyPatch(typeof(CharacterCustomization), "OnPlayerDataChange")]
    public static class Patch_CharacterCustomization_ApplyGroupSkin
    {
        static void Prefix(CharacterCustomization __instance, PersistentPlayerData playerData)
        {
            try
            {
                if (__instance == null || playerData == null)
                    return;

                // Verify the MonoBehaviour is alive — Unity overrides == null so this
                // correctly distinguishes destroyed objects from missing references.
                if (!__instance)
                    return;

                // Safe: Unity overloads == so this catches destroyed MonoBehaviours.
                if (__instance.gameObject == null)
                    return;

                var pv = __instance.GetComponent<Photon.Pun.PhotonView>();
                if (pv == null)
                    return;

                int actor = pv.OwnerActorNr;

                if (!SkinCache.ForcedSkin.TryGetValue(actor, out int skinIndex))
                    return;

                var skins = Singleton<Customization>.Instance.skins;
                if (skinIndex >= skins.Length)
                    skinIndex = 0;

                playerData.customizationData.currentSkin = skinIndex;
                Plugin.Log?.LogInfo(
                    $"[Patch] Forcing skin {skinIndex} for actor {actor}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError(
                    $"[Patch] ApplyGroupSkin failed: {ex}");
            }
        }
    }
}
