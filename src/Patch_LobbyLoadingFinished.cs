/*
 * Hooks the end of the loading screen so the host can post a join link once. TargetMethod uses
 * reflection to find the nested state-machine type whose name contains "LoadingRoutine" and
 * patches its MoveNext. The postfix then runs after every coroutine step, reads the state
 * machine's state field, and acts only when that field is -1, the finished state. On the master
 * client, the first completion fetches the join URI, logs it and, if it is not blank, sends it
 * through Webhook. A static flag blocks any later completion from sending again.
 */
using HarmonyLib;
using Photon.Pun;
using IxsaVel;
using IxsaVel.Helpers;
using System;
using System.Linq;
using UnityEngine;

[HarmonyPatch]
public static class Patch_LobbyLoadingFinished
{
    /// <summary>
    /// Static and never reset here, so the link goes out at most once per game process, even across
    /// later loading screens.
    /// </summary>
    private static bool joinLinkSent = false;

    /// <summary>
    /// Dynamically locate the LoadingRoutine state machine's MoveNext
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod()
    {
        Type loadingType = typeof(LoadingScreen);
        // NonPublic is included because coroutine state machines are private nested types.
        Type[] nestedTypes = loadingType.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Type result = null;
        foreach (Type t in nestedTypes)
        {
            // Matches by substring and keeps the first hit, so any other nested type whose name
            // contains this text and comes earlier would be chosen instead.
            if (t.Name.Contains("LoadingRoutine"))
            {
                result = t;
                break;
            }
        }

        if (result == null)
        {
            Plugin.Log.LogError("[IxsaVel] ERROR: Could not find LoadingRoutine state machine!");
            return null;
        }

        // MoveNext is looked up as a non-public instance method, which is how the coroutine's step
        // method is declared.
        return result.GetMethod("MoveNext", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    }

    /// <summary>
    /// Postfix executed after each coroutine step; acts only once the coroutine has completed.
    /// </summary>
    [HarmonyPostfix]
    private static void AfterLoadingFinished(object __instance)
    {
        // Only run once when coroutine finishes
        System.Reflection.FieldInfo stateField = __instance.GetType().GetField("<>1__state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        if (stateField == null)
            return;

        // While the coroutine is suspended this holds the resume point (0, 1, 2 …), and after its
        // last step it holds -1.
        int state = (int)stateField.GetValue(__instance);

        // -1 is the final completed state
        if (state != -1)
            return;

        // Send join link via webhook
        if (PhotonNetwork.IsMasterClient && !joinLinkSent)
        {
            // Set before the URI is fetched, so a blank or failed link is not retried on later
            // completions.
            joinLinkSent = true;

            string joinURI = SteamJoinLink.GetJoinURI();
            Plugin.Log.LogInfo("[IxsaVel] Steam Join Link: " + joinURI);

            // A null, empty or whitespace-only URI is only logged and never posted.
            if (!string.IsNullOrWhiteSpace(joinURI))
            {
                string message = "**Join the game:**\t" + joinURI + "\n";
                Webhook.Send(message);
            }
        }
    }
}
