/*
 * Starts the mod when the plugin loads: Awake binds every config entry into public static fields,
 * then builds the persistent scene objects the mod runs on. These are the UI components, a runtime
 * object that ticks the campfire check and revive logic, and a network object whose PhotonView has
 * a fixed ID. Awake also applies all Harmony patches in the assembly and tags the local Photon
 * player as modded. The static fields (Log, config entries, TotalPoints, CurrentBiomeName) are
 * shared state for the rest of the mod, and OnDestroy removes this plugin's patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using IxsaVel.Helpers;
using IxsaVel.Networking;
using IxsaVel.Patches;
using IxsaVel.Revive;
using IxsaVel.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using ExitGames.Client.Photon;
using Photon.Realtime;
public class IxsaVelRuntime : MonoBehaviour
{
    /// <summary>
    /// Counts Update calls and is reset on reaching 10, so it stays within 0 to 10.
    /// </summary>
    private int frame = 0;

    void Update()
    {
        frame++;

        // Frames 1 to 9 only count, and the 10th call runs the check and resets. The check
        // therefore runs once every ten rendered frames, so its real-time rate depends on the
        // frame rate.
        if (frame == 10)
        {
            frame = 0;
            Patch_Biome.UpdateCampfireCheck();
        }
    }
}
namespace IxsaVel
{    
    [BepInPlugin("garrivio.ixsavel", "IxsaVel", "1.0.7")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake; code that logs through it before the plugin has woken would
        /// dereference null.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches this instance applied.
        /// </summary>
        private Harmony _harmony;
        public static bool ShowPointsMode = false;

        public static Dictionary<int, int> TotalPoints = new Dictionary<int, int>();
        /// <summary>
        /// Starts as "UNKNOWN"; nothing in this class assigns it afterwards.
        /// </summary>
        public static string CurrentBiomeName = "UNKNOWN";
        // ---------------------------------------------------------
        // CONFIG ENTRIES
        // ---------------------------------------------------------
        public static ConfigEntry<bool> ShowLeaderboard;
        public static ConfigEntry<bool> UseGroupLeaderboard;
        public static ConfigEntry<bool> UseTMPLeaderboard;

        public static ConfigEntry<KeyboardShortcut> ToggleLeaderboardKey;
        public static ConfigEntry<KeyboardShortcut> TogglePointsKey;
        public static ConfigEntry<KeyboardShortcut> ToggleGroupManagerKey;

        public static ConfigEntry<int> PointsFirst;
        public static ConfigEntry<int> PointsSecond;
        public static ConfigEntry<int> PointsThird;

        public static ConfigEntry<string> FinishWebhook;

        public static ConfigEntry<float> ReviveRadius;
        public static ConfigEntry<int> MaxTokens;
        public static ConfigEntry<int> StartTokens;
        public static ConfigEntry<KeyboardShortcut> ReviveKey;

        public void Awake()
        {
            // Assigned first so the log line below and every later step in Awake can write through
            // Log.
            Log = Logger;
            Log.LogInfo("IxsaVel loading…");

            // ----------------------------------------------------
            // CONFIG BINDINGS
            // ----------------------------------------------------
            ShowLeaderboard = Config.Bind("UI", "Show Leaderboard", true,
                "Whether the leaderboard is visible.");

            UseGroupLeaderboard = Config.Bind("UI", "Use Group Leaderboard", false,
                "Enable group-based leaderboard mode.");

            UseTMPLeaderboard = Config.Bind("UI", "Use Stylized Leaderboard", true,
                "Use the TextMeshPro leaderboard instead of IMGUI.");

            ToggleLeaderboardKey = Config.Bind("Keys", "ToggleLeaderboard",
                new KeyboardShortcut(KeyCode.F6),
                "Toggle leaderboard window.");

            TogglePointsKey = Config.Bind("Keys", "TogglePoints",
                new KeyboardShortcut(KeyCode.F7),
                "Toggle between normal and points leaderboard");

            ToggleGroupManagerKey = Config.Bind("Keys", "ToggleGroupManager",
                new KeyboardShortcut(KeyCode.F8),
                "Toggle group manager UI (host only)");

            PointsFirst = Config.Bind("Points", "FirstPlace", 5,
                "Points for finishing 1st");

            PointsSecond = Config.Bind("Points", "SecondPlace", 3,
                "Points for finishing 2nd");

            PointsThird = Config.Bind("Points", "ThirdPlace", 1,
                "Points for finishing 3rd");

            FinishWebhook = Config.Bind(
                "Webhook",
                "FinishWebhook",
                "",
                "Webhook URL for biome finish notifications. Leave empty to disable."
            );

            ReviveRadius = Config.Bind(
                "Revive",
                "ReviveRadius",
                50f,
                "Maximum distance (in meters) to revive a teammate. (HOST ONLY)"
            );

            MaxTokens = Config.Bind(
                "Revive",
                "MaxTokens",
                3,
                "Maximum revive tokens a group can hold. (HOST ONLY)"
            );

            StartTokens = Config.Bind("Revive", "StartTokens", 1, 
                "Number of revive tokens each group starts with. (HOST ONLY)"
            );

            ReviveKey = Config.Bind("Revive", "ReviveKey",
                new KeyboardShortcut(KeyCode.F),
                "Key used for modded revive (F-hold revive)."
            );

            // The UI components live on their own object flagged DontDestroyOnLoad, so they
            // survive scene changes instead of being torn down with a scene.
            var uiGo = new GameObject("IxsaVel_UI");
            uiGo.AddComponent<LeaderboardUI>();
            uiGo.AddComponent<GroupManagerUI>();
            UnityEngine.Object.DontDestroyOnLoad(uiGo);

            // ----------------------------------------------------
            // HARMONY
            // ----------------------------------------------------
            _harmony = new Harmony("garrivio.ixsavel");
            // PatchAll applies every [HarmonyPatch] class in this assembly, including
            // Patch_LobbyLoadingFinished, under this Harmony ID.
            _harmony.PatchAll();

            // ----------------------------------------------------
            // CAMPFIRE UPDATE RUNTIME
            // ----------------------------------------------------
            var runtimeGo = new GameObject("IxsaVel_Runtime");
            // Hosts the frame-counting campfire check and the revive runtime, also kept alive
            // across scenes.
            runtimeGo.AddComponent<IxsaVelRuntime>();
            runtimeGo.AddComponent<ReviveRuntime>();
            UnityEngine.Object.DontDestroyOnLoad(runtimeGo);

            // ----------------------------------------------------
            // NETWORK SYNC OBJECT
            // ----------------------------------------------------
            var syncGo = new GameObject("NetworkGroupSync");

            // The PhotonView is added before NetworkGroupSync so the view is already present on
            // the object that component sits on.
            var view = syncGo.AddComponent<PhotonView>();
            // A hard-coded ViewID instead of an allocated one gives the same ID on every client
            // running the mod, so each client addresses the same view; any other view using this
            // number would clash with it.
            view.ViewID = 999999900; // STATIC ID
            

            syncGo.AddComponent<NetworkGroupSync>();

            UnityEngine.Object.DontDestroyOnLoad(syncGo);

            // ----------------------------------------------------
            // IDENTIFY MODDED CLIENTS FOR NETWORK SYNC
            // ----------------------------------------------------
            Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;

            // This is the Photon Hashtable from ExitGames.Client.Photon, which SetCustomProperties
            // takes, not System.Collections.Hashtable.
            var props = new Hashtable();
            props.Add("SP_Modded", true);

            // Player custom properties are synchronised to the room, so other clients can check
            // "SP_Modded" to tell which players run the mod.
            me.SetCustomProperties(props);

            // Unlike the persistent objects above, ReviveBootstrap goes on the plugin's own
            // GameObject.
            gameObject.AddComponent<ReviveBootstrap>();

            Log.LogInfo("IxsaVel initialized successfully.");
        }

        private void OnDestroy()
        {
            // The null-conditional guards against Awake having failed before _harmony was
            // assigned; UnpatchSelf removes only patches registered under this Harmony ID.
            _harmony?.UnpatchSelf();
            Log.LogInfo("IxsaVel unloaded.");
        }
    }
}
