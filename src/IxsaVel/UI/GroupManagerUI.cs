/*
 * Draws an in-game management window with three tabs for groups, host tools and per-player status,
 * using Unity's immediate-mode GUI and Photon room state. A configured key shows or hides it. It
 * is only drawn inside a room whose master client is registered as modded, and only for the host
 * or a member of the spectator group. Most group changes are sent as NetworkGroupSync requests
 * rather than written into GroupManager directly. The player list and group-name array are cached,
 * and the tabs read them through stored selection indices, so those indices are re-clamped
 * whenever the cached arrays may have shrunk. A second window for giving items shares the target
 * actor chosen on the Players tab, and the give only runs on the master client.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using IxsaVel.Groups;
using IxsaVel.Helpers;
using IxsaVel.Networking;
using IxsaVel.Revive;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;
using UnityEngine.EventSystems;
using Zorro.UI;
using System;
using IxsaVel.Core;
using IxsaVel.Patches;

namespace IxsaVel.UI
{
    /// <summary>
    /// Derives from MonoBehaviourPunCallbacks so Photon delivers the room join/leave callbacks that
    /// force the player cache to rebuild.
    /// </summary>
    public class GroupManagerUI : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// GUI.Window returns the rect after any drag, and it is stored back here each frame, so
        /// the window stays where the user left it.
        /// </summary>
        private Rect windowRect = new Rect(200, 200, 560, 720);
        /// <summary>
        /// Flipped by Update; while false, OnGUI returns before any style or network work.
        /// </summary>
        private bool open = false;

        private string newGroupName = "";

        /// <summary>
        /// Built lazily in DrawGroupsTab from GUI.skin, like the other styles, because GUI.skin is
        /// only usable during OnGUI.
        /// </summary>
        private GUIStyle richToggle;
        private Vector2 scrollGroups;
        private Vector2 scrollPlayers;
        private Vector2 giveItemScroll;
        /// <summary>
        /// Index into the Customization skins array for the group that is about to be created; its
        /// color is looked up only when Create Group is pressed.
        /// </summary>
        private int newGroupSkinIndex = 0;
        private bool dropdownOpen = false;
        /// <summary>
        /// Index into cachedGroupNames used by the Groups tab's Add buttons; DrawGroupDropdown
        /// resets it to 0 when the array has become shorter.
        /// </summary>
        private int selectedGroupIndex = 0;
        /// <summary>
        /// -1 means no scroll is pending; a dropdown pick sets it and HandleAutoScroll consumes it
        /// once.
        /// </summary>
        private int autoScrollTargetIndex = -1;
        private GUIStyle skinButtonStyle;
        private GUIStyle skinButtonSelectedStyle;
        private GUIStyle richLabel;
        private GUIStyle headerLabel;

        /// <summary>
        /// Tab positions fix the meaning of tabIndex: 0 draws groups, 1 draws host tools, and any
        /// other value draws players.
        /// </summary>
        private readonly string[] tabs = { "Groups", "Host Tools", "Players" };
        private int tabIndex = 0;
        /// <summary>
        /// Indexes both cachedPlayerNames and cachedCharacters, which are built together with equal
        /// lengths.
        /// </summary>
        private int selectedHostPlayerIndex = 0;
        private int selectedHostGroupIndex = 0;

        /// <summary>
        /// Time.time before which EnsurePlayerCache keeps the existing lists; set 3 seconds ahead
        /// after each rebuild.
        /// </summary>
        private float nextPlayerCacheTime;
        /// <summary>
        /// Parallel to cachedPlayerNames: entry i of each refers to the same character, including
        /// null entries labelled "Unknown".
        /// </summary>
        private List<Character> cachedCharacters = new List<Character>();
        private string[] cachedPlayerNames = Array.Empty<string>();
        /// <summary>
        /// -1 cannot equal any real group count, so the first EnsureGroupCache call always
        /// rebuilds.
        /// </summary>
        private int lastGroupCount = -1;
        private string[] cachedGroupNames = Array.Empty<string>();
        private bool hostPlayerDropdownOpen = false;
        private bool groupCacheInitialized = false;
        private bool hostGroupDropdownOpen = false;


        /// <summary>
        /// Popup state shared between the Players tab, which opens it for an empty slot, and
        /// DrawGiveItemPopup, which closes it.
        /// </summary>
        private bool giveItemPopupOpen = false;
        private int giveItemTargetActor = -1;
        private string giveItemSlotLabel = "";
        /// <summary>
        /// Once set, EnsureGiveItemList never rebuilds, so the item list reflects the database at
        /// first use.
        /// </summary>
        private bool giveItemListInitialized = false;
        private Rect giveItemPopupRect = new Rect(300, 300, 300, 400);

        /// <summary>
        /// Pairs of display name and item ID, sorted by name, shown as buttons in the give-item
        /// popup.
        /// </summary>
        private List<(string name, ushort id)> dynamicGiveItemList = new();

        private void Update()
        {
            // Polled every frame; each press of the configured key flips visibility.
            if (Plugin.ToggleGroupManagerKey.Value.IsDown())
                open = !open;
        }

        private void OnGUI()
        {
            // Closed window: nothing is built, drawn or queried.
            if (!open)
                return;

            EnsureStyles();

            // Outside a room, a placeholder is drawn with the same window ID and rect, so the real
            // window later opens at the same place.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                windowRect = GUI.Window(99123, windowRect, DrawLoadingWindow, "Group Manager");
                return;
            }

            var localPlayer = PhotonNetwork.LocalPlayer;
            int caller = localPlayer.ActorNumber;

            // Determine caller permissions
            string callerGroup = GroupManager.GetGroupOfPlayer(caller);
            bool isHost = PhotonNetwork.IsMasterClient;
            bool isInSpectatorGroup = GroupManager.IsSpectatorGroup(callerGroup);

            // Determine if host is modded
            var hostActor = PhotonNetwork.MasterClient.ActorNumber;
            // Gate on the master client's actor, not the local one: nothing is drawn when the host
            // is not registered as modded, whatever the local player's role.
            bool hostIsModded = ModdedClientRegistry.IsModded(hostActor);

            if (!hostIsModded)
                return;

            // Only the host or spectator-group members may see the UI
            if (!isHost && !isInSpectatorGroup)
                return;

            // Separate window IDs (99123 and 99124) keep the main window and the popup as
            // independent draggable windows.
            windowRect = GUI.Window(99123, windowRect, DrawWindow, "Group Manager");
            // The popup is drawn only after the same permission checks as the main window.
            if (giveItemPopupOpen)
            {
                giveItemPopupRect = GUI.Window(99124, giveItemPopupRect, DrawGiveItemPopup, "Give Item");
            }
        }

        private void DrawLoadingWindow(int id)
        {
            GUILayout.BeginVertical();

            GUILayout.Space(20);
            GUILayout.Label("<b>Loading…</b>", headerLabel);
            GUILayout.Space(20);

            GUILayout.EndVertical();

            // Called after the label so the whole window area can be used to drag it.
            GUI.DragWindow();
        }

        private void EnsureStyles()
        {
            // Each style is created only once and then reused on later frames.
            if (richLabel == null)
                richLabel = new GUIStyle(GUI.skin.label)
                {
                    richText = true
                };

            if (headerLabel == null)
                headerLabel = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    fontSize = 14
                };
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < tabs.Length; i++)
            {
                // The selected tab is drawn with the button style and the others with the box
                // style, which is the only selection highlight.
                GUIStyle s = (i == tabIndex) ? GUI.skin.button : GUI.skin.box;
                if (GUILayout.Button(tabs[i], s, GUILayout.Height(28)))
                    tabIndex = i;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(10);

            if (tabIndex == 0)
            {
                DrawGroupsTab();
            }
            else if (tabIndex == 1)
            {
                DrawHostToolsTab();
            }
            else
            {
                DrawModdedPlayersTab();
            }

            GUILayout.EndVertical();

            // Placed after all contents so the tab and tool controls receive their clicks before
            // the drag handler.
            GUI.DragWindow();
        }

        /// <summary>
        /// Rebuilds the player cache at most once every 3 seconds. For example, a rebuild at
        /// Time.time 10 sets the next one for 13, and calls at 11 and 12 return at once. Outside a
        /// room, both arrays are emptied and the timer is pushed forward.
        /// </summary>
        private void EnsurePlayerCache()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                cachedCharacters.Clear();
                cachedPlayerNames = Array.Empty<string>();
                nextPlayerCacheTime = Time.time + 3f;
                return;
            }

            if (Time.time < nextPlayerCacheTime)
                return;

            // A null result becomes an empty list, so the count and loops below never see null.
            cachedCharacters = PlayerHandler.GetAllPlayerCharacters() ?? new List<Character>();

            int count = cachedCharacters.Count;
            cachedPlayerNames = new string[count];

            for (int i = 0; i < count; i++)
            {
                Character ch = cachedCharacters[i];

                // Incomplete entries still get a placeholder name so that names and characters
                // keep the same indices.
                if (ch == null || ch.photonView == null || ch.photonView.Owner == null)
                {
                    cachedPlayerNames[i] = "Unknown";
                    continue;
                }

                var owner = ch.photonView.Owner;
                cachedPlayerNames[i] = $"{owner.NickName} ({owner.ActorNumber})";
            }

            nextPlayerCacheTime = Time.time + 3f;
        }

        /// <summary>
        /// Rebuilds cachedGroupNames from the GroupManager.Groups keys when the cache is new, the
        /// count changed, or any cached name is no longer a key. For example, deleting B and adding
        /// C to {A, B} keeps the count at 2, but "B" fails ContainsKey, so the array is rebuilt.
        /// Name order follows the dictionary's enumeration.
        /// </summary>
        private void EnsureGroupCache()
        {
            int currentCount = GroupManager.Groups.Count;

            // Only rebuild if group count changed, a cached name is gone, or cache empty
            if (!groupCacheInitialized || currentCount != lastGroupCount
                || !Array.TrueForAll(cachedGroupNames, GroupManager.Groups.ContainsKey))
            {
                var keys = GroupManager.Groups.Keys;
                cachedGroupNames = new string[keys.Count];

                int i = 0;
                foreach (var name in keys)
                    cachedGroupNames[i++] = name;

                lastGroupCount = currentCount;
                groupCacheInitialized = true;
            }
        }

        /// <summary>
        /// Returns the first character owned by the actor that is not marked dead; characters with
        /// null data count as alive. Returns null when the actor has only dead characters or none.
        /// </summary>
        private static Character GetRealCharacter(int actor)
        {
            Character result = null;

            foreach (var ch in PlayerHandler.GetAllPlayerCharacters())
            {
                if (ch == null) continue;
                if (ch.photonView == null) continue;
                if (ch.photonView.OwnerActorNr != actor) continue;

                if (ch.data != null && ch.data.dead)
                    continue;

                result = ch;
                break;
            }

            return result;
        }

        private void DrawGroupsTab()
        {
            GUILayout.BeginVertical();

            Color old = GUI.color;
            // The toggle is tinted green while the group leaderboard is on; the previous GUI color
            // is restored right after.
            GUI.color = Plugin.UseGroupLeaderboard.Value ? Color.green : Color.white;

            if (richToggle == null)
                richToggle = new GUIStyle(GUI.skin.toggle)
                {
                    richText = true,
                    fontSize = 14
                };

            bool newVal = GUILayout.Toggle(Plugin.UseGroupLeaderboard.Value, "<b>Enable Group-Based Leaderboard</b>", richToggle);
            GUI.color = old;

            // Only a real change writes the config value and sends the request, so redrawing does
            // not resend it each frame.
            if (newVal != Plugin.UseGroupLeaderboard.Value)
            {
                Plugin.UseGroupLeaderboard.Value = newVal;
                NetworkGroupSync.RequestSetGroupLeaderboard(newVal);
            }

            GUILayout.Space(12);

            GUILayout.Label("<b>Create Group</b>", headerLabel);
            GUILayout.Space(10);

            newGroupName = GUILayout.TextField(newGroupName, GUILayout.Width(220));
            GUILayout.Label("Color (Skin):", richLabel);
            newGroupSkinIndex = SkinSelector(newGroupSkinIndex);

            if (GUILayout.Button("Create Group", GUILayout.Height(25)))
            {
                // Blank or whitespace-only names are ignored and kept in the field; the field
                // clears only after a request is sent.
                if (!string.IsNullOrWhiteSpace(newGroupName))
                {
                    Color chosenColor = GetSkinColor(newGroupSkinIndex);
                    NetworkGroupSync.RequestCreateGroup(newGroupName, chosenColor, newGroupSkinIndex);
                    newGroupName = "";
                }
            }

            GUILayout.Space(15);

            GUILayout.BeginHorizontal();
            // Two 270-pixel columns side by side: groups with their members on the left, and the
            // assignable player list on the right.
            GUILayout.BeginVertical("box", GUILayout.Width(270), GUILayout.ExpandHeight(true));
            GUILayout.Label("<b>Groups</b>", headerLabel);
            scrollGroups = GUILayout.BeginScrollView(scrollGroups, GUILayout.ExpandHeight(true));
            DrawGroupList();
            GUILayout.EndScrollView();
            GUILayout.Space(12);
            GUILayout.EndVertical();

            GUILayout.BeginVertical("box", GUILayout.Width(270), GUILayout.ExpandHeight(true));
            GUILayout.Label("<b>Players</b>", headerLabel);

            DrawGroupDropdown();

            scrollPlayers = GUILayout.BeginScrollView(scrollPlayers, GUILayout.ExpandHeight(true));
            EnsurePlayerCache();
            for (int i = 0; i < cachedCharacters.Count; i++)
            {
                Character ch = cachedCharacters[i];
                if (ch == null || ch.photonView == null || ch.photonView.Owner == null)
                    continue;
                Photon.Realtime.Player p = ch.photonView.Owner;
                int actor = p.ActorNumber;

                GUILayout.BeginHorizontal();
                GUILayout.Label($"{p.NickName} ({actor})");

                // Assigns to the group chosen in the dropdown; an index outside the cached names
                // resolves to "Ungrouped".
                if (GUILayout.Button("Add", GUILayout.Width(50)))
                {
                    string groupName = GetGroupNameByIndex(selectedGroupIndex);
                    NetworkGroupSync.RequestAssignPlayer(actor, groupName);

                }

                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.Space(12);
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // Runs after the scroll view is laid out; the new scroll position takes effect on the
            // next GUI pass.
            HandleAutoScroll();
        }

        /// <summary>
        /// Estimates the target group's position assuming each group box is 110 pixels tall with 5
        /// pixels between boxes. Example: index 3 gives 3 × 115 = 345. The target resets to -1, so
        /// the jump happens once per pick.
        /// </summary>
        private void HandleAutoScroll()
        {
            if (autoScrollTargetIndex < 0)
                return;

            float normalGroupHeight = 110f;
            float targetScrollY = autoScrollTargetIndex * (normalGroupHeight + 5f);

            scrollGroups = new Vector2(0, targetScrollY);
            autoScrollTargetIndex = -1;
        }
        /// <summary>
        /// Remove and delete clicks are only recorded inside the loop and handled after it, so this
        /// method does not change the Groups dictionary while enumerating it. Only the last
        /// recorded click of each kind in a pass is acted on.
        /// </summary>
        private void DrawGroupList()
        {
            string groupToDelete = null;
            int? removeActor = null;

            foreach (var kvp in GroupManager.Groups)
            {
                Group g = kvp.Value;
                GUILayout.BeginVertical("box");

                GUILayout.Label($"<b>{g.Name}</b>", headerLabel);

                GUILayout.Label("Color (Skin):", richLabel);
                int newIdx = SkinSelector(g.SkinIndex);
                // The new skin index is written to the local group at once, so the selector shows
                // it before the network request comes back.
                if (newIdx != g.SkinIndex)
                {
                    g.SkinIndex = newIdx;
                    Color chosenColor = GetSkinColor(newIdx);
                    NetworkGroupSync.RequestSetGroupColor(g.Name, chosenColor, newIdx);
                }

                GUILayout.Space(5);
                GUILayout.Label("Members:", richLabel);

                // Member lists are looked up by the group's Name for each group drawn.
                var memberLists = GroupManager.BuildMemberLists();

                foreach (var member in memberLists[g.Name])
                {
                    // Actors no longer found in the room are shown as "Player N" but can still be
                    // removed.
                    Photon.Realtime.Player player = PhotonNetwork.CurrentRoom?.GetPlayer(member, false);
                    string playerName = player != null ? player.NickName : $"Player {member}";

                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"{playerName} ({member})");

                    if (GUILayout.Button("Remove", GUILayout.Width(70)))
                        removeActor = member;

                    GUILayout.EndHorizontal();
                }


                GUILayout.Space(5);
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();

                // The spectator group never gets a Delete button.
                if (!GroupManager.IsSpectatorGroup(g.Name))
                {
                    if (GUILayout.Button("Delete Group", GUILayout.Height(22)))
                        groupToDelete = g.Name;
                }

                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
                GUILayout.Space(5);
            }

            if (removeActor.HasValue)
                NetworkGroupSync.RequestAssignPlayer(removeActor.Value, "Ungrouped");
            

            if (groupToDelete != null)
            {
                // Members are copied before being reassigned, then moved to "Ungrouped". After
                // that the group's revive tokens are dropped and the group delete is requested.
                var memberLists = GroupManager.BuildMemberLists();

                // Move players safely to Ungrouped
                var membersCopy = new List<int>(memberLists[groupToDelete]);
                foreach (int actor in membersCopy)
                {
                    NetworkGroupSync.RequestAssignPlayer(actor, "Ungrouped");
                }
                
                ReviveTokenManager.DeleteGroupToken(groupToDelete);

                NetworkGroupSync.RequestDeleteGroup(groupToDelete);
            }
        }

        public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            // Joins and leaves rebuild the player cache at once instead of waiting up to 3
            // seconds, then the host selection is brought back into range.
            ForceRefreshPlayerCache();

            ClampHostPlayerIndex();
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            ForceRefreshPlayerCache();

            ClampHostPlayerIndex();
        }

        /// <summary>
        /// Uses the shorter of the two cached arrays as the bound. Any out-of-range selection, or
        /// an empty cache, resets it to the first player.
        /// </summary>
        private void ClampHostPlayerIndex()
        {
            int safeCount = Mathf.Min(cachedCharacters.Count, cachedPlayerNames.Length);

            if (safeCount == 0)
            {
                selectedHostPlayerIndex = 0;
                return;
            }

            if (selectedHostPlayerIndex < 0 || selectedHostPlayerIndex >= safeCount)
                selectedHostPlayerIndex = 0;
        }

        /// <summary>
        /// Every early return below calls EndScrollView first, because each IMGUI layout group must
        /// be closed in the same pass in which it was opened.
        /// </summary>
        private void DrawHostToolsTab()
        {
            GUILayout.Label("<b>Host Tools</b>", headerLabel);
            GUILayout.Space(10);

            scrollPlayers = GUILayout.BeginScrollView(scrollPlayers, GUILayout.ExpandHeight(true));

            EnsurePlayerCache();

            var characters = cachedCharacters;
            var names = cachedPlayerNames;

            GUILayout.Label("<b>Select Player</b>", headerLabel);
            if (names.Length == 0)
            {
                GUILayout.Label("No players found.", richLabel);
                GUILayout.EndScrollView();
                return;
            }

            // Checked against both arrays because the index is used on each of them.
            if (selectedHostPlayerIndex < 0 || selectedHostPlayerIndex >= names.Length)
                selectedHostPlayerIndex = 0;

            if (selectedHostPlayerIndex >= characters.Count)
                selectedHostPlayerIndex = 0;

            // The button shows the current selection and opens or closes the inline list of
            // players.
            if (GUILayout.Button("Player: " + names[selectedHostPlayerIndex], GUILayout.Height(25)))
                hostPlayerDropdownOpen = !hostPlayerDropdownOpen;

            if (hostPlayerDropdownOpen)
            {
                GUILayout.BeginVertical("box");

                for (int i = 0; i < names.Length; i++)
                {
                    if (GUILayout.Button(names[i]))
                    {
                        selectedHostPlayerIndex = i;
                        hostPlayerDropdownOpen = false;
                    }
                }

                GUILayout.EndVertical();
            }

            GUILayout.Space(10);

            if (selectedHostPlayerIndex < 0 || selectedHostPlayerIndex >= characters.Count)
                selectedHostPlayerIndex = 0;

            // The owner actor is taken from the cached character (-1 for a null entry, shown as not
            // ready below). A live character for that actor is preferred, with the cached entry,
            // which may be dead, as the fallback.
            Character cached = characters[selectedHostPlayerIndex];
            // A null cached entry yields actor -1, which GetRealCharacter cannot match, so the
            // cached entry itself is used and then reported as not ready.
            int ownerActor = cached != null && cached.photonView != null ? cached.photonView.OwnerActorNr : -1;

            Character realChar = GetRealCharacter(ownerActor);
            if (realChar == null)
                realChar = cached;

            if (realChar == null || realChar.photonView == null || realChar.photonView.Owner == null)
            {
                GUILayout.Label("Player not ready.", richLabel);
                GUILayout.EndScrollView();
                return;
            }

            // Characters whose data is null are treated as alive and get the teleport buttons.
            bool dead = realChar.data != null && realChar.data.dead;

            GUILayout.Space(20);
            GUILayout.Label("<b>Player Management</b>", headerLabel);
            GUILayout.Space(5);

            if (dead)
            {
                if (GUILayout.Button("Revive", GUILayout.Height(30)))
                    RevivePlayer(realChar);
            }
            else
            {
                GUILayout.BeginHorizontal();

                if (GUILayout.Button("To Player", GUILayout.Height(30)))
                    TeleportToPlayer(realChar);

                if (GUILayout.Button("Player To Me", GUILayout.Height(30)))
                    TeleportPlayerToMe(realChar);

                GUILayout.EndHorizontal();

                if (GUILayout.Button("To Biome End", GUILayout.Height(30)))
                    TeleportPlayerToBiomeEnd(realChar);

                // RevivePlayer returns without acting when the target's data says it is alive, so
                // this button only takes effect once the character is dead.
                if (Singleton<MapHandler>.Instance != null && GUILayout.Button("Revive", GUILayout.Height(30)))
                    RevivePlayer(realChar);
            }

            GUILayout.Space(20);
            GUILayout.Label("<b>Leaderboard Flags</b>", headerLabel);
            GUILayout.Space(5);

            // Only players with a leaderboard stats entry for this actor get the DNF buttons; each
            // click looks up the character again through the Leaderboard.
            if (!Leaderboard.TryGetStats(ownerActor, out PlayerStats stats))
            {
                GUILayout.Label("No stats found for this player.", richLabel);
            }
            else
            {
                GUILayout.BeginHorizontal();

                if (GUILayout.Button("Add DNF", GUILayout.Height(28)))
                {
                    var ch = Leaderboard.GetCharacterByActor(ownerActor);
                    if (ch != null)
                        Leaderboard.MarkDNF(ch);
                }

                if (GUILayout.Button("Remove DNF", GUILayout.Height(28)))
                {
                    var ch = Leaderboard.GetCharacterByActor(ownerActor);
                    if (ch != null)
                        Leaderboard.ClearDNF(ch);
                }

                GUILayout.EndHorizontal();

            }

            GUILayout.Space(20);
            GUILayout.Label("<b>Global Revive</b>", headerLabel);
            GUILayout.Space(5);

            if (GUILayout.Button("Revive All Players", GUILayout.Height(30)))
                ReviveAllPlayers();

            #region GroupManagement
            GUILayout.Space(20);
            GUILayout.Label("<b>Group Management</b>", headerLabel);
            GUILayout.Space(5);

            // Ensure the dropdown always has up-to-date group names
            EnsureGroupCache();
            var groupNames = cachedGroupNames;

            // Validate selection
            if (selectedHostGroupIndex < 0 || selectedHostGroupIndex >= groupNames.Length)
            {
                selectedHostGroupIndex = 0;
                hostGroupDropdownOpen = false;
            }

            // Handle no groups case
            if (groupNames.Length == 0)
            {
                GUILayout.Label("No groups created.", richLabel);
                GUILayout.EndScrollView();
                return;
            }

            // Dropdown button
            if (GUILayout.Button("Group: " + groupNames[selectedHostGroupIndex], GUILayout.Height(25)))
                hostGroupDropdownOpen = !hostGroupDropdownOpen;

            // Dropdown list
            if (hostGroupDropdownOpen)
            {
                GUILayout.BeginVertical("box");
                for (int i = 0; i < groupNames.Length; i++)
                {
                    if (GUILayout.Button(groupNames[i]))
                    {
                        selectedHostGroupIndex = i;
                        hostGroupDropdownOpen = false;
                    }
                }
                GUILayout.EndVertical();
            }

            GUILayout.Space(10);

            // Buttons that use the dropdown selection
            GUILayout.BeginHorizontal();

            // Tokens are changed one at a time for the selected group name.
            if (GUILayout.Button("Give Token", GUILayout.Height(30)))
                ReviveTokenManager.AddToken(groupNames[selectedHostGroupIndex], 1);

            if (GUILayout.Button("Remove Token", GUILayout.Height(30)))
                ReviveTokenManager.RemoveToken(groupNames[selectedHostGroupIndex], 1);

            GUILayout.EndHorizontal();

            GUILayout.EndScrollView();
            #endregion
        }
        /// <summary>
        /// Moves the local character 2 units along world X from the target's center. The RPC goes
        /// through the local character's own view to all clients.
        /// </summary>
        private void TeleportToPlayer(Character target)
        {
            Character me = GetLocalCharacter();
            if (me == null || target == null) return;
            Vector3 pos = target.Center + Vector3.right * 2f;
            me.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, pos, true);
        }

        /// <summary>
        /// Same offset, but the RPC is sent on the target's view, so the target is the one moved
        /// next to the local character.
        /// </summary>
        private void TeleportPlayerToMe(Character target)
        {
            Character me = GetLocalCharacter();

            if (me == null || target == null) return;
            Vector3 pos = me.Center + Vector3.right * 2f;
            target.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, pos, true);
        }

        private void TeleportPlayerToBiomeEnd(Character target)
        {
            var endPos = Patch_Biome.CurrentBiomeEndPosition;

            // A zero end position is treated as "unknown", and nothing is sent.
            if (target == null || endPos == Vector3.zero)
                return;

            target.refs.view.RPC("WarpPlayerRPC", RpcTarget.All, endPos + Vector3.right * 1.5f, true);
        }

        /// <summary>
        /// Picks a revive position by falling back in order: 1 unit above the target's tracked
        /// skeleton; above the first living character in the target's group; above the caller; and,
        /// if the caller is dead, above the first living character at all. If none is found, the
        /// caller's position is kept. It then sends the revive with the current map segment, and
        /// asks all clients to destroy the target's skeleton.
        /// </summary>
        private void RevivePlayer(Character target)
        {
            Character caller = GetLocalCharacter();
            if (caller == null || target == null) return;

            // Only revive if they are actually dead
            if (target.data != null && !target.data.dead)
                return;

            Vector3 revivePosition = Vector3.zero;
            int targetActor = target.photonView.OwnerActorNr;
            if (SkeletonTracker.TryGetSkeleton(targetActor, out GameObject skeleton))
            {
                revivePosition = SkeletonTracker.GetSkeletonPosition(skeleton) + Vector3.up * 1f;
            }
            else
            {
                // Fallback: Same group
                string targetGroup = GroupManager.GetGroupOfPlayer(targetActor);

                Character groupMate = null;
                foreach (var ch in PlayerHandler.GetAllPlayerCharacters())
                {
                    if (ch == null) continue;
                    // The dead target is skipped here, so a groupmate found is never the target
                    // itself.
                    if (ch.data == null || ch.data.dead) continue;

                    string g = GroupManager.GetGroupOfPlayer(ch.photonView.OwnerActorNr);
                    if (g != targetGroup) continue;

                    groupMate = ch;
                    break;
                }

                if (groupMate != null)
                {
                    revivePosition = groupMate.refs.movement.transform.position + Vector3.up * 1f;
                }
                else
                {
                    // Fallback: Caller
                    revivePosition = caller.Center + Vector3.up * 1f;
                    if (caller.data == null || caller.data.dead)
                    {
                        // Fallback: First alive player
                        Character firstAlive = null;
                        foreach (Character ch in PlayerHandler.GetAllPlayerCharacters())
                        {
                            if (ch != null && ch.data != null && !ch.data.dead)
                            {
                                firstAlive = ch;
                                break;
                            }
                        }
                        if (firstAlive != null)
                        {
                            revivePosition = firstAlive.refs.movement.transform.position + Vector3.up * 1f;
                        }
                    }
                }
            }

            // RPC for revive
            target.photonView.RPC(
                "RPCA_ReviveAtPosition",
                RpcTarget.All,
                revivePosition,
                true,
                (int)MapHandler.CurrentSegmentNumber
            );

            // RPC for destroying skeleton
            ReviveNetwork.InstanceView.RPC(
                "RPC_IxsaVel_DestroySkeleton",
                    RpcTarget.All,
                targetActor
            );
        }

        /// <summary>
        /// Revives every character that is dead or fully passed out at the first RespawnChest
        /// found, 6 units along the chest's up axis. It uses the chest's segment number, so the
        /// whole group lands in the chest's segment.
        /// </summary>
        private void ReviveAllPlayers()
        {
            // Find a respawn chest in the scene
            var chest = UnityEngine.Object.FindAnyObjectByType<RespawnChest>();
            if (chest == null)
            {
                Plugin.Log.LogWarning("[IxsaVel] No RespawnChest found in scene.");
                return;
            }

            Vector3 revivePosition = chest.transform.position + chest.transform.up * 6f;
            int reviveSegment = (int)chest.SegmentNumber;

            Plugin.Log.LogInfo("[IxsaVel] Global Revive triggered.");

            foreach (Character player in Character.AllCharacters)
            {
                if (player == null || player.data == null)
                    continue;

                // Only revive those that are down/dead
                if (!player.data.dead && !player.data.fullyPassedOut)
                    continue;

                // A random offset of unit length keeps revived players from spawning at the same
                // point.
                Vector3 randomDropOffset = UnityEngine.Random.onUnitSphere;
                Vector3 dropPos = revivePosition + randomDropOffset;

                player.photonView.RPC(
                    "RPCA_ReviveAtPosition",
                    RpcTarget.All,
                    dropPos,
                    true,
                    reviveSegment
                );
            }
        }
        private void DrawModdedPlayersTab()
        {
            GUILayout.Label("<b>Players</b>", headerLabel);
            GUILayout.Space(10);

            // These early returns come before any layout group opens, so none needs closing.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                GUILayout.Label("Not in a room.", richLabel);
                return;
            }

            EnsurePlayerCache();
            var characters = cachedCharacters;
            if (characters == null || characters.Count == 0)
            {
                GUILayout.Label("No players found.", richLabel);
                return;
            }

            GUILayout.BeginVertical("box");

            scrollPlayers = GUILayout.BeginScrollView(scrollPlayers, GUILayout.ExpandHeight(true));

            foreach (var ch in cachedCharacters)
            {
                if (ch == null || ch.photonView == null || ch.photonView.Owner == null)
                    continue;

                var p = ch.photonView.Owner;
                int actorNumber = p.ActorNumber;
                string name = $"{p.NickName} ({actorNumber})";

                bool isModded = ModdedClientRegistry.IsModded(actorNumber);
                string tag = isModded ? "<color=green><b>MODDED</b></color>" : "<color=yellow><b>VANILLA</b></color>";

                GUILayout.BeginVertical("box");

                GUILayout.BeginHorizontal();
                GUILayout.Label(name, GUILayout.Width(240));
                GUILayout.Label(tag, richLabel, GUILayout.Width(100));
                GUILayout.EndHorizontal();

                // Stamina bar - always shown
                CharacterData data = ch.data;
                // The row's box is closed before continuing so vertical groups stay balanced.
                if (data == null)
                {
                    GUILayout.Label("Stamina: <i>loading...</i>", richLabel);
                    GUILayout.EndVertical();
                    continue;
                }

                // Clamped so the bar's fill width stays between 0 and the bar width.
                float stamina = Mathf.Clamp01(data.currentStamina);

                GUILayout.Label("Stamina:", GUILayout.Width(80));
                DrawStaminaBar(stamina, 120, 14);


                // Item icons — always shown
                var player = PlayerHandler.GetPlayer(actorNumber);
                if (player != null)
                {
                    GUILayout.Space(5);
                    GUILayout.Label("Items:", richLabel);

                    var flatSlots = GetPlayerItemsFlat(player);

                    GUILayout.BeginHorizontal();

                    // Empty slots, meaning no database item matched, become gray buttons that open
                    // the give-item popup for this actor.
                    foreach (var (label, item) in flatSlots)
                    {
                        if (item == null)
                        {
                            if (GUILayout.Button(Texture2D.grayTexture, GUILayout.Width(48), GUILayout.Height(48)))
                            {
                                giveItemPopupOpen = true;
                                giveItemTargetActor = actorNumber;
                                giveItemSlotLabel = label;
                            }

                            // Tooltip
                            if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
                            {
                                GUI.Label(new Rect(
                                    Event.current.mousePosition.x + 15,
                                    Event.current.mousePosition.y + 15,
                                    200, 40),
                                    label + ": Click to give item",
                                    richLabel);
                            }
                        }
                        else
                        {
                            var uiData = item.UIData;
                            // Falls back to the Unity object name when the item has no UI data.
                            string itemName = uiData != null ? uiData.itemName : item.name;

                            DrawItemIconWithTooltip(
                                GetItemIcon(item),
                                $"{label}: {itemName}\nID: {item.itemID}",
                                48
                            );
                        }
                    }

                    GUILayout.EndHorizontal();
                }


                GUILayout.EndVertical();
            }

            GUILayout.Space(20);

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        private void DrawGiveItemPopup(int id)
        {
            GUILayout.BeginVertical();

            GUILayout.Label("<b>Select an item to give</b>", richLabel);
            GUILayout.Space(10);

            giveItemScroll = GUILayout.BeginScrollView(
                giveItemScroll,
                GUILayout.Width(280),
                GUILayout.Height(300)
            );

            EnsureGiveItemList();

            foreach (var entry in dynamicGiveItemList)
            {
                if (GUILayout.Button(entry.name, GUILayout.Height(28)))
                {
                    // The popup closes after any pick, even when NetworkGiveItem returns early
                    // because this client is not the master.
                    NetworkGiveItem(giveItemTargetActor, entry.id);
                    giveItemPopupOpen = false;
                }
            }


            GUILayout.EndScrollView();

            GUILayout.Space(10);

            if (GUILayout.Button("Cancel", GUILayout.Height(25)))
                giveItemPopupOpen = false;

            GUILayout.EndVertical();

            GUI.DragWindow();
        }

        /// <summary>
        /// Returns null outside a room or when PlayerHandler has no character for the local actor.
        /// </summary>
        private Character GetLocalCharacter()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                return null;

            int actor = PhotonNetwork.LocalPlayer.ActorNumber;

            if (PlayerHandler.TryGetCharacter(actor, out var ch))
                return ch;

            return null;
        }
        /// <summary>
        /// Both skin styles are created together, so checking only the first is enough. The
        /// selected style uses the button's hover background for every state, so the chosen swatch
        /// always looks highlighted.
        /// </summary>
        private void EnsureSkinStyles()
        {
            if (skinButtonStyle != null)
                return;

            skinButtonStyle = new GUIStyle(GUI.skin.button);

            skinButtonSelectedStyle = new GUIStyle(GUI.skin.button);

            // Reuse GUI.skin.button.hover.background as the outline texture
            Texture2D borderTex = GUI.skin.button.hover.background;

            skinButtonSelectedStyle.normal.background = borderTex;
            skinButtonSelectedStyle.hover.background = borderTex;
            skinButtonSelectedStyle.active.background = borderTex;
            skinButtonSelectedStyle.focused.background = borderTex;
        }

        /// <summary>
        /// Draws the skins as a grid of 25-pixel swatches, 6 per row, each tinted with its skin
        /// color. It returns the clicked index, or the passed index when nothing was clicked or
        /// skins are not loaded. Example: 14 skins gives CeilToInt(14 / 6) = 3 rows, and the last
        /// row has 2 swatches.
        /// </summary>
        private int SkinSelector(int currentIndex)
        {
            EnsureSkinStyles();

            if (Singleton<Customization>.Instance == null ||
                Singleton<Customization>.Instance.skins == null ||
                Singleton<Customization>.Instance.skins.Length == 0)
            {
                GUILayout.Label("Skins not loaded yet.", richLabel);
                return currentIndex;
            }

            CustomizationOption[] skins = Singleton<Customization>.Instance.skins;
            int count = skins.Length;

            int columnsPerRow = 6;
            int rows = Mathf.CeilToInt((float)count / columnsPerRow);

            int result = currentIndex;

            GUILayout.BeginVertical("box");

            for (int row = 0; row < rows; row++)
            {
                GUILayout.BeginHorizontal();

                for (int col = 0; col < columnsPerRow; col++)
                {
                    int i = row * columnsPerRow + col;
                    if (i >= count) break;

                    Color c = skins[i].color;
                    GUI.color = c;

                    var style = (i == result)
                        ? skinButtonSelectedStyle
                        : skinButtonStyle;

                    if (GUILayout.Button("", style, GUILayout.Width(25), GUILayout.Height(25)))
                        result = i;

                    // Reset after each swatch so the tint does not spread to later controls.
                    GUI.color = Color.white;
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.EndVertical();

            return result;
        }


        /// <summary>
        /// The index must lie within the loaded skins array; callers pass values produced by
        /// SkinSelector.
        /// </summary>
        private Color GetSkinColor(int index)
        {
            return Singleton<Customization>.Instance.skins[index].color;
        }

        private void DrawGroupDropdown()
        {
            EnsureGroupCache();
            string[] names = cachedGroupNames;

            if (names.Length == 0)
            {
                GUILayout.Label("No groups created.", richLabel);
                return;
            }

            // Ensure index is valid
            if (selectedGroupIndex >= names.Length)
                selectedGroupIndex = 0;

            if (GUILayout.Button("Assign to: " + names[selectedGroupIndex], GUILayout.Height(25)))
            {
                dropdownOpen = !dropdownOpen;
            }

            if (dropdownOpen)
            {
                GUILayout.BeginVertical("box");

                for (int i = 0; i < names.Length; i++)
                {
                    if (GUILayout.Button(names[i]))
                    {
                        selectedGroupIndex = i;

                        dropdownOpen = false;
                        // Picking a group also queues a scroll of the Groups column to that
                        // group's box.
                        autoScrollTargetIndex = i;
                    }
                }

                GUILayout.EndVertical();
            }
        }

        private string[] GetGroupNames()
        {
            EnsureGroupCache();
            return cachedGroupNames;
        }

        /// <summary>
        /// Any out-of-range index, including on an empty cache, maps to "Ungrouped".
        /// </summary>
        private string GetGroupNameByIndex(int index)
        {
            EnsureGroupCache();

            if (index < 0 || index >= cachedGroupNames.Length)
                return "Ungrouped";

            return cachedGroupNames[index];
        }

        /// <summary>
        /// Same rebuild as EnsurePlayerCache without the time check. It still pushes the timer 3
        /// seconds ahead, so the throttled path does not rebuild again at once.
        /// </summary>
        private void ForceRefreshPlayerCache()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                cachedCharacters.Clear();
                cachedPlayerNames = Array.Empty<string>();
                nextPlayerCacheTime = Time.time + 3f;
                return;
            }

            // Rebuild cache immediately
            cachedCharacters = PlayerHandler.GetAllPlayerCharacters() ?? new List<Character>();

            int count = cachedCharacters.Count;
            cachedPlayerNames = new string[count];

            for (int i = 0; i < count; i++)
            {
                Character ch = cachedCharacters[i];

                if (ch == null || ch.photonView == null || ch.photonView.Owner == null)
                {
                    cachedPlayerNames[i] = "Unknown";
                    continue;
                }

                var owner = ch.photonView.Owner;
                cachedPlayerNames[i] = $"{owner.NickName} ({owner.ActorNumber})";
            }

            nextPlayerCacheTime = Time.time + 3f;
        }

        /// <summary>
        /// Rebuilds regardless of the count or name checks and records the new count, so
        /// EnsureGroupCache sees the cache as current.
        /// </summary>
        private void ForceRefreshGroupCache()
        {
            // force rebuild regardless of count
            var keys = GroupManager.Groups.Keys;
            cachedGroupNames = new string[keys.Count];

            int i = 0;
            foreach (var name in keys)
                cachedGroupNames[i++] = name;

            lastGroupCount = cachedGroupNames.Length;
            groupCacheInitialized = true;
        }


        /// <summary>
        /// Draws a black background and then a fill sized to the stamina fraction. Colors blend red
        /// to yellow below half and yellow to green above. Example: 0.75 gives Lerp(yellow, green,
        /// 0.5) with a fill of 90 of 120 pixels; 0.25 gives Lerp(red, yellow, 0.5).
        /// </summary>
        private void DrawStaminaBar(float stamina, float width = 120, float height = 14)
        {
            Rect rect = GUILayoutUtility.GetRect(width, height);

            // Background
            GUI.color = Color.black;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);

            // Foreground (stamina fill)
            Color c;

            if (stamina > 0.5f)
                c = Color.Lerp(Color.yellow, Color.green, (stamina - 0.5f) * 2f);
            else
                c = Color.Lerp(Color.red, Color.yellow, stamina * 2f);

            GUI.color = c;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * stamina, rect.height),
                            Texture2D.whiteTexture);

            // Restores white so the tint does not carry over to later controls.
            GUI.color = Color.white;
        }

        private void DrawItemIconWithTooltip(Texture2D icon, string tooltip, float size = 48f)
        {
            GUILayout.BeginVertical(GUILayout.Width(size));

            // The click result is ignored; the button only serves as an icon frame with hover
            // detection.
            GUILayout.Button(icon, GUILayout.Width(size), GUILayout.Height(size));

            if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
            {
                GUI.Label(
                    new Rect(
                        Event.current.mousePosition.x + 15,
                        Event.current.mousePosition.y + 15,
                        250, 60
                    ),
                    tooltip,
                    richLabel
                );
            }

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Each missing piece (item, UI data or icon) falls back to Unity's built-in gray texture.
        /// </summary>
        private Texture2D GetItemIcon(Item item)
        {
            if (item == null)
                return Texture2D.grayTexture;

            var uiData = item.UIData;
            if (uiData == null)
                return Texture2D.grayTexture;

            Texture2D icon = uiData.GetIcon();

            if (icon != null)
                return icon;

            return Texture2D.grayTexture;
        }

        /// <summary>
        /// Returns one entry per item slot, labelled S0, S1 and so on. Each slot's item is found by
        /// matching its prefab name against the item database with a linear search every pass, and
        /// the item is null when no object has that name. The backpack is not added to the list;
        /// its icon is drawn directly at the point where this method is called.
        /// </summary>
        private List<(string label, Item item)> GetPlayerItemsFlat(Player p)
        {
            var list = new List<(string, Item)>();

            // Item slots (0–2)
            for (int i = 0; i < p.itemSlots.Length; i++)
            {
                var slot = p.itemSlots[i];
                string prefabName = slot.GetPrefabName();

                var item = ItemDatabase.Instance.Objects.Find(obj => obj.name == prefabName);
                list.Add(($"S{i}", item));
            }

            // Backpack
            if (p.backpackSlot.backpackType != BackpackSlot.BackpackType.NoBackpack)
            {
                string prefabName = p.backpackSlot.GetPrefabName();
                var item = ItemDatabase.Instance.Objects.Find(i => i.name == prefabName);

                Texture2D icon = (item != null && item.UIData != null)
                    ? item.UIData.GetIcon()
                    : Texture2D.grayTexture;

                DrawItemIconWithTooltip(icon, $"B: {prefabName}");
            }
            else
            {
                DrawItemIconWithTooltip(Texture2D.grayTexture, $"B: Empty");
            }

            return list;
        }


        /// <summary>
        /// Only runs on the master client and only for a living character of the actor. A fresh
        /// instance data with a new Guid is registered before AddItem, and a failed add is only
        /// logged.
        /// </summary>
        private void NetworkGiveItem(int actor, ushort itemID)
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            // Find the character
            Character ch = GetRealCharacter(actor);
            if (ch == null)
                return;

            Player p = ch.player;
            if (p == null)
                return;

            // Create a valid ItemInstanceData
            ItemInstanceData instanceData = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(instanceData);

            // Add item using the game's built-in logic
            bool success = p.AddItem(itemID, instanceData, out _);
            if (!success)
            {
                UnityEngine.Debug.LogWarning(
                    $"[IxsaVel] Failed to give item {itemID} to player {actor}"
                );
            }
        }

        /// <summary>
        /// Builds the list once. It skips null entries and item ID 0, uses the UI name when present
        /// and otherwise the object name. Sorting is ordinal and case-insensitive, so "apple" comes
        /// before "Banana".
        /// </summary>
        private void EnsureGiveItemList()
        {
            if (giveItemListInitialized)
                return;

            dynamicGiveItemList.Clear();

            foreach (var item in ItemDatabase.Instance.Objects)
            {
                if (item == null)
                    continue;

                if (item.itemID == 0)
                    continue;

                string name = (item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName))
                    ? item.UIData.itemName
                    : item.name;

                dynamicGiveItemList.Add((name, item.itemID));
            }

            dynamicGiveItemList.Sort((a, b) =>
                string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase)
            );

            giveItemListInitialized = true;
        }

    }
}
