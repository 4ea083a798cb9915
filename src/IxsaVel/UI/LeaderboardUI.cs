/*
 * Shows a leaderboard overlay through one of two renderers picked by config each frame: an IMGUI
 * window drawn in OnGUI, or a TextMesh Pro canvas built once and refilled in Update. Both
 * renderers read the same data: sorted players or groups from Leaderboard, spectator checks from
 * GroupManager, group token counts from ReviveTokenManager and per-actor points from
 * Plugin.TotalPoints. Each renderer has three views: points, individual, and group. Update also
 * handles the hotkeys that show or hide the board and switch to the points view, which both
 * renderers obey.
 */
using UnityEngine;
using Zorro.Core;
using System.Collections.Generic;
using System.Linq;
using IxsaVel.Core;
using IxsaVel.Groups;

namespace IxsaVel.UI
{
    public class LeaderboardUI : MonoBehaviour
    {
        // ---------------------------------------------------------
        // TOGGLE
        // ---------------------------------------------------------
        public static bool UseTMPUI => Plugin.UseTMPLeaderboard.Value;

        // ---------------------------------------------------------
        // SIZE CONSTRAINTS
        // ---------------------------------------------------------
        private const float MIN_WIDTH = 300f;
        /// <summary>
        /// The IMGUI window width is kept between 300 and 600 pixels, whatever its longest line
        /// needs.
        /// </summary>
        private const float MAX_WIDTH = 600f;

        // ---------------------------------------------------------
        // IMGUI
        // ---------------------------------------------------------
        private Rect windowRect = new Rect(50, 50, 450, 600);
        /// <summary>
        /// Styles are created lazily from inside OnGUI, because GUI.skin can only be read during
        /// OnGUI.
        /// </summary>
        private GUIStyle windowStyle;
        private GUIStyle labelStyle;
        private GUIStyle titleStyle;
        private bool stylesReady = false;

        /// <summary>
        /// The measured width is applied to the window only every 2 seconds, so the window does not
        /// resize on every small change in text length.
        /// </summary>
        private float cachedContentWidth = MIN_WIDTH;
        private float nextWidthRecalcTime;

        // ---------------------------------------------------------
        // TMP UI
        // ---------------------------------------------------------
        private Canvas tmpCanvas;
        private RectTransform tmpPanel;
        private TMPro.TextMeshProUGUI tmpTitle;
        private UnityEngine.UI.ScrollRect tmpScrollRect;
        private RectTransform tmpViewport;
        private RectTransform tmpContent;

        /// <summary>
        /// Holds every row text created by AddTMPEntry so that ClearTMPEntries can destroy them
        /// before the next refill.
        /// </summary>
        private readonly List<TMPro.TextMeshProUGUI> tmpEntries = new();
        /// <summary>
        /// Looked up by name in BuildTMPUI; stays null if no loaded font asset has that name.
        /// </summary>
        private TMPro.TMP_FontAsset darumaFont;
        /// <summary>
        /// False for the frame after the canvas is built, so filling starts one frame later.
        /// </summary>
        private bool tmpInitialized = false;

        /// <summary>
        /// Vertical offset for the next TMP row; it starts at 0 and drops by lineHeight for each
        /// row added.
        /// </summary>
        private float nextY = 0;
        private const float lineHeight = 26f;

        private void Update()
        {
            // Toggle visibility
            if (Plugin.ToggleLeaderboardKey.Value.IsDown())
                Plugin.ShowLeaderboard.Value = !Plugin.ShowLeaderboard.Value;

            if (Plugin.TogglePointsKey.Value.IsDown())
                Plugin.ShowPointsMode = !Plugin.ShowPointsMode;

            // TMP mode selected
            if (UseTMPUI)
            {
                // Build UI once
                if (tmpCanvas == null)
                {
                    // Trace: frame 1 builds the canvas and returns, frame 2 sets tmpInitialized
                    // and returns, frame 3 applies visibility and fills the rows. If the canvas is
                    // later destroyed, Unity's null check makes this branch rebuild it.
                    BuildTMPUI();
                    tmpInitialized = false;
                    return;
                }

                // 1-frame suppression to prevent "DontDestroyOnLoad" label flash
                if (!tmpInitialized)
                {
                    tmpInitialized = true;
                    return;
                }

                // Enable/disable canvas
                tmpCanvas.enabled = Plugin.ShowLeaderboard.Value;

                // Update TMP UI
                UpdateTMPLeaderboard();
                // Returning here keeps the IMGUI branch below from hiding the canvas that was just
                // updated.
                return;
            }

            // IMGUI mode — ensure TMP UI is hidden
            if (tmpCanvas != null)
                tmpCanvas.enabled = false;
        }

        // ---------------------------------------------------------
        // IMGUI
        // ---------------------------------------------------------
        private void OnGUI()
        {
            // Both flags are checked again here because OnGUI runs independently of Update and can
            // run several times per frame.
            if (!Plugin.ShowLeaderboard.Value)
                return;

            if (UseTMPUI)
                return;

            if (!stylesReady)
                InitStyles();

            // GUI.Window returns the dragged rectangle, and assigning it back keeps the window
            // where the user moved it. The fixed id keeps the window's identity the same from
            // frame to frame.
            windowRect = GUI.Window(
                69420,
                windowRect,
                Plugin.ShowPointsMode ? DrawPointsWindow : DrawMainWindow,
                GUIContent.none,
                windowStyle
            );
        }

        private void InitStyles()
        {
            windowStyle = new GUIStyle(GUI.skin.window);
            windowStyle.normal.background = Texture2D.blackTexture;

            labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                richText = true
            };

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                richText = true,
                alignment = TextAnchor.MiddleCenter
            };

            stylesReady = true;
        }

        /// <summary>
        /// Builds the height view, then measures the widest header or solo row to size the window.
        /// </summary>
        private void DrawMainWindow(int id)
        {
            float contentMaxWidth = 0f;

            GUILayout.Label("<b>IxsaVel Leaderboard</b>", titleStyle);
            GUILayout.Space(20f);

            // While the game is not ready, the window shows a waiting line and can still be
            // dragged, and the width recalculation is skipped.
            if (!GameIsReady())
            {
                GUILayout.Label("<i>Waiting for game...</i>", labelStyle);
                GUI.DragWindow();
                return;
            }

            var biomeHandler = Singleton<MountainProgressHandler>.Instance;
            // A player counts as FINISHED when their LastFinishedBiome equals this highest
            // progress point reached.
            int currentBiomeIndex = biomeHandler.maxProgressPointReached;

            // INDIVIDUAL MODE (Solo only)
            if (!Plugin.UseGroupLeaderboard.Value)
            {
                var sorted = Leaderboard.GetSortedPlayers();
                foreach (var p in sorted)
                {
                    if (p == null) continue;
                    if (GroupManager.IsSpectator(p.ActorNumber)) continue;

                    string color = ColorUtility.ToHtmlStringRGB(p.Color);

                    string text;
                    if (p.DNF)
                    {
                        // DNF rows are greyed out and never get the FINISHED tag, so DNF takes
                        // precedence.
                        text = $"<color=#888888>{p.Name}</color> — {p.Height:F1}m <color=#FF2222><b>DNF</b></color>";
                    }
                    else
                    {
                        string coloredName = "<color=#" + color + ">" + p.Name + "</color>";
                        text = $"{coloredName} — {p.Height:F1}m";

                        if (p.LastFinishedBiome == currentBiomeIndex)
                            text += " <color=#00FF00><b>FINISHED</b></color>";
                    }

                    GUILayout.Label(text, labelStyle);

                    tempContent.text = text;
                    // The shared tempContent is reused to measure the rendered label, plus 40 px
                    // of padding; a label 350 px wide asks for 390.
                    float neededWidth = labelStyle.CalcSize(tempContent).x + 40f;
                    if (neededWidth > contentMaxWidth) contentMaxWidth = neededWidth;
                }
            }
            else
            {
                // GROUP MODE (always if Group Lobby)
                var groups = Leaderboard.GetGroupedLeaderboard();
                // Each group header shows the group's revive-token count in parentheses next to
                // its name.
                foreach (var g in groups)
                {
                    if (GroupManager.IsSpectatorGroup(g.GroupName)) continue;

                    string color = ColorUtility.ToHtmlStringRGB(g.Color);
                    bool groupFinished = Leaderboard.HasGroupFinished(g.GroupName, currentBiomeIndex);
                    bool groupDNF = Leaderboard.HasGroupDNF(g.GroupName);
                    int tokens = IxsaVel.Revive.ReviveTokenManager.GetTokens(g.GroupName);

                    string groupHeader = $"<b><color=#{color}>{g.GroupName} ({tokens})</color></b> — Avg: {g.AverageHeight:F1}m";

                    // FINISHED takes precedence over DNF, so a group matching both shows only
                    // FINISHED.
                    if (groupFinished)
                        groupHeader += " <color=#00FF00><b>FINISHED</b></color>";
                    else if (groupDNF)
                        groupHeader += " <color=#FF2222><b>DNF</b></color>";

                    GUILayout.Label(groupHeader, labelStyle);

                    tempContent.text = groupHeader;
                    // Only the group header adds to contentMaxWidth in this view; the member rows
                    // below, indented 20 px, are not measured.
                    float neededWidth = labelStyle.CalcSize(tempContent).x + 40f;
                    if (neededWidth > contentMaxWidth) contentMaxWidth = neededWidth;

                    GUILayout.BeginHorizontal();
                    GUILayout.Space(20f);

                    GUILayout.BeginVertical();

                    foreach (var p in g.Members)
                    {
                        if (GroupManager.IsSpectator(p.ActorNumber)) continue;

                        string pcolor = ColorUtility.ToHtmlStringRGB(p.Color);

                        string text;
                        if (p.DNF)
                        {
                            text = $"<color=#888888>{p.Name}</color> — {p.Height:F1}m <color=#FF2222><b>DNF</b></color>";
                        }
                        else
                        {
                            string coloredName = "<color=#" + pcolor + ">" + p.Name + "</color>";
                            text = $"{coloredName} — {p.Height:F1}m";

                            if (p.LastFinishedBiome == currentBiomeIndex)
                                text += " <color=#00FF00><b>FINISHED</b></color>";
                        }

                        GUILayout.Label(text, labelStyle);
                    }

                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                    GUILayout.Space(8f);
                }
            }

            // Example: a measured width of 250 becomes 300, and 700 becomes 600; between
            // recalculations the window keeps the old cached width.
            if (Time.time >= nextWidthRecalcTime)
            {
                cachedContentWidth = Mathf.Clamp(
                    contentMaxWidth,
                    MIN_WIDTH,
                    MAX_WIDTH
                );
                nextWidthRecalcTime = Time.time + 2.0f;
            }

            windowRect.width = cachedContentWidth;
            GUI.DragWindow();
        }
        /// <summary>
        /// Lists every non-spectator player with their total points, sorted by Leaderboard, and
        /// shows 0 for an actor with no entry in TotalPoints. Unlike the height view, it does not
        /// wait for the game and does not change the window width, so the width last set by the
        /// height view stays in place.
        /// </summary>
        private void DrawPointsWindow(int id)
        {
            GUILayout.Label("<b>Total Points</b>", titleStyle);
            GUILayout.Space(20f);

            var sorted = Leaderboard.GetSortedPlayersByPoints();

            foreach (var p in sorted)
            {
                if (GroupManager.IsSpectator(p.ActorNumber))
                    continue;

                int actor = p.ActorNumber;

                int pts = Plugin.TotalPoints.TryGetValue(actor, out var r) ? r : 0;

                string color = ColorUtility.ToHtmlStringRGB(p.Color);

                string text = $"<color=#{color}>{p.Name}</color> — <color=#FFD700>{pts} pts</color>";

                GUILayout.Label(text, labelStyle);
            }

            GUI.DragWindow();
        }

        // ---------------------------------------------------------
        // TMP UI
        // ---------------------------------------------------------
        private void BuildTMPUI()
        {
            // Scans all loaded font assets for one with this exact name; FirstOrDefault gives null
            // if none matches.
            darumaFont = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>()
                .FirstOrDefault(x => x.name == "DarumaDropOne-Regular SDF");

            GameObject canvasObj = new GameObject("TMP_LeaderboardCanvas");
            tmpCanvas = canvasObj.AddComponent<Canvas>();
            tmpCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvasObj.AddComponent<UnityEngine.UI.CanvasScaler>();
            canvasObj.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            // The canvas persists across scene loads, so the rows do not need to be rebuilt from
            // scratch after a level change.
            Object.DontDestroyOnLoad(canvasObj);

            GameObject panelObj = new GameObject("TMP_Panel");
            tmpPanel = panelObj.AddComponent<RectTransform>();
            tmpPanel.SetParent(tmpCanvas.transform, false);

            // The panel is pinned by its top-left corner to the screen's top-left, then offset by
            // 120 px right and 5 px up, with a fixed size of 500 by 400.
            tmpPanel.anchorMin = new Vector2(0f, 1f);
            tmpPanel.anchorMax = new Vector2(0f, 1f);
            tmpPanel.pivot = new Vector2(0f, 1f);

            tmpPanel.anchoredPosition = new Vector2(120f, 5f);
            tmpPanel.sizeDelta = new Vector2(500f, 400f);

            var panelImage = panelObj.AddComponent<UnityEngine.UI.Image>();
            // The image is fully transparent, so the panel draws no background.
            panelImage.color = new Color(0f, 0f, 0f, 0f);

            GameObject titleObj = new GameObject("TMP_Title");
            tmpTitle = titleObj.AddComponent<TMPro.TextMeshProUGUI>();
            tmpTitle.font = darumaFont;
            tmpTitle.fontSize = 28;
            tmpTitle.alignment = TMPro.TextAlignmentOptions.Center;
            tmpTitle.text = "IxsaVel";

            // Setting values through fontMaterial gives this text its own material instance, so
            // the outline does not change the shared font material.
            tmpTitle.fontMaterial.SetFloat("_FaceDilate", 0.15f);
            tmpTitle.fontMaterial.SetFloat("_OutlineWidth", 0.12f);
            tmpTitle.fontMaterial.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 0.55f));

            tmpTitle.rectTransform.SetParent(tmpPanel, false);
            tmpTitle.rectTransform.anchorMin = new Vector2(0f, 1f);
            tmpTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            tmpTitle.rectTransform.pivot = new Vector2(0f, 1f);
            // The title stretches across the panel's full width and is 40 px tall at the top.
            tmpTitle.rectTransform.sizeDelta = new Vector2(0f, 40f);

            GameObject scrollObj = new GameObject("TMP_ScrollRect", typeof(RectTransform));
            tmpScrollRect = scrollObj.AddComponent<UnityEngine.UI.ScrollRect>();
            RectTransform scrollRT = scrollObj.GetComponent<RectTransform>();
            scrollRT.SetParent(tmpPanel, false);
            scrollRT.anchorMin = new Vector2(0f, 0f);
            scrollRT.anchorMax = new Vector2(1f, 1f);
            scrollRT.pivot = new Vector2(0f, 1f);
            scrollRT.offsetMin = new Vector2(0f, 0f);
            // The scroll area fills the panel except for the 40 px band at the top used by the
            // title.
            scrollRT.offsetMax = new Vector2(0f, -40f); // leave space for title
            tmpScrollRect.horizontal = false;
            tmpScrollRect.vertical = true;
            tmpScrollRect.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped; // strict, no rubber band
            tmpScrollRect.scrollSensitivity = 20f;

            // ===== Viewport with Mask =====
            GameObject viewportObj = new GameObject("Viewport");
            // The viewport fills the scroll area; the mask on it clips rows that fall outside.
            tmpViewport = viewportObj.AddComponent<RectTransform>();
            tmpViewport.SetParent(scrollRT, false);
            tmpViewport.anchorMin = new Vector2(0f, 0f);
            tmpViewport.anchorMax = new Vector2(1f, 1f);
            tmpViewport.pivot = new Vector2(0f, 1f);
            tmpViewport.sizeDelta = Vector2.zero;

            // Add Image to allow Raycast interactions for scrolling
            UnityEngine.UI.Image viewportImg = viewportObj.AddComponent<UnityEngine.UI.Image>();
            viewportImg.color = new Color(0f, 0f, 0f, 0f); // invisible

            // Add Mask to clip content precisely
            UnityEngine.UI.Mask viewportMask = viewportObj.AddComponent<UnityEngine.UI.Mask>();
            viewportMask.showMaskGraphic = false; // <-- CRITICAL: do NOT show the square

            // Assign Viewport to ScrollRect
            tmpScrollRect.viewport = tmpViewport;

            // ===== Content Object =====
            GameObject contentObj = new GameObject("TMP_Content", typeof(RectTransform));
            tmpContent = contentObj.GetComponent<RectTransform>();
            tmpContent.SetParent(tmpViewport, false);
            tmpContent.anchorMin = new Vector2(0f, 1f);
            tmpContent.anchorMax = new Vector2(0f, 1f);
            tmpContent.pivot = new Vector2(0f, 1f);
            // Content is pinned to the viewport's top-left and starts 0 px tall; AddTMPEntry grows
            // its height so the scroll rect knows how far it can scroll.
            tmpContent.sizeDelta = new Vector2(500f, 0f);
            // Rows start at the viewport's top, under the 40 px title.
            tmpContent.anchoredPosition = Vector2.zero;
            tmpScrollRect.content = tmpContent;

            // Forces canvas layout now, so the new rect sizes are in place before the first fill.
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// All of these must hold: the map is initialized, the progress handler and player handler
        /// exist, at least one player character is registered, and the local character is spawned.
        /// </summary>
        private bool GameIsReady()
        {
            return MapHandler.ExistsAndInitialized
                && Singleton<MountainProgressHandler>.Instance != null
                && PlayerHandler.Exists
                && PlayerHandler.GetAllPlayerCharacters().Count > 0
                && Character.localCharacter != null;
        }

        /// <summary>
        /// Rebuilds every row on each call: old rows are cleared and nextY reset before any new row
        /// is added, so rows from the previous frame never stack under the new ones.
        /// </summary>
        private void UpdateTMPLeaderboard()
        {
            ClearTMPEntries();

            nextY = 0;

            if (!GameIsReady())
            {
                AddTMPEntry("Waiting for game...");
                return;
            }

            var biomeHandler = Singleton<MountainProgressHandler>.Instance;
            int currentBiomeIndex = biomeHandler.maxProgressPointReached;

            // The points view is checked only after the game is ready; the IMGUI points window has
            // no such check.
            if (Plugin.ShowPointsMode)
            {
                UpdateTMPPoints();
                return;
            }

            if (!Plugin.UseGroupLeaderboard.Value)
            {
                UpdateTMPIndividual(currentBiomeIndex);
                return;
            }

            UpdateTMPGroup(currentBiomeIndex);
        }

        /// <summary>
        /// Example: the first row sits at y 0 and leaves nextY at -26 and the content 26 tall; the
        /// second sits at -26 and makes the content 52 tall.
        /// </summary>
        private void AddTMPEntry(string text, int indent = 0)
        {
            GameObject entry = new GameObject("TMP_Entry", typeof(RectTransform));
            var tmp = entry.AddComponent<TMPro.TextMeshProUGUI>();

            tmp.font = darumaFont;
            tmp.fontSize = 24;
            tmp.alignment = TMPro.TextAlignmentOptions.Left;
            tmp.richText = true;
            tmp.text = text;

            // No wrapping keeps each entry on a single 26 px line, so row spacing stays fixed.
            tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

            tmp.fontMaterial.SetFloat("_FaceDilate", 0.15f);
            tmp.fontMaterial.SetFloat("_OutlineWidth", 0.12f);
            tmp.fontMaterial.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 0.55f));

            RectTransform rt = tmp.rectTransform;
            rt.SetParent(tmpContent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(500f, lineHeight);
            // The indent shifts the row right in pixels; member rows under a group header use 20.
            rt.anchoredPosition = new Vector2(indent, nextY);

            nextY -= lineHeight;
            tmpContent.sizeDelta = new Vector2(500f, -nextY);
            tmpEntries.Add(tmp);
        }

        private void UpdateTMPIndividual(int currentBiomeIndex)
        {
            var sorted = Leaderboard.GetSortedPlayers();

            foreach (var p in sorted)
            {
                if (p == null) continue;
                if (GroupManager.IsSpectator(p.ActorNumber)) continue;

                string color = ColorUtility.ToHtmlStringRGB(p.Color);

                string text;
                string coloredName;

                // As in the IMGUI view, a DNF player gets no FINISHED tag.
                if (p.DNF)
                {
                    coloredName = "<color=#888888>" + p.Name + "</color>";
                    text = $"{coloredName} — {p.Height:F1}m <color=#FF2222>DNF</color>";
                }
                else
                {
                    coloredName =
                        "<color=#" + color + ">" + p.Name + "</color>";

                    text = $"{coloredName} — {p.Height:F1}m";

                    if (p.LastFinishedBiome == currentBiomeIndex)
                        text += " <color=#00FF00>FINISHED</color>";
                }

                AddTMPEntry(text);
            }
        }

        private void UpdateTMPGroup(int currentBiomeIndex)
        {
            var groups = Leaderboard.GetGroupedLeaderboard();

            foreach (var g in groups)
            {
                // Hide spectator groups from rankings
                if (GroupManager.IsSpectatorGroup(g.GroupName))
                    continue;

                string color = ColorUtility.ToHtmlStringRGB(g.Color);
                // The token count is read from room properties, so every client sees the value the
                // master client last wrote.
                int tokens = IxsaVel.Revive.ReviveTokenManager.GetTokens(g.GroupName);

                string header =
                    $"<color=#{color}>{g.GroupName} ({tokens})</color> — Avg: {g.AverageHeight:F1}m";
                bool groupFinished = Leaderboard.HasGroupFinished(g.GroupName, currentBiomeIndex);
                bool groupDNF = Leaderboard.HasGroupDNF(g.GroupName);
                // FINISHED is checked first and hides DNF when a group matches both.
                if (groupFinished)
                    header += " <color=#00FF00>FINISHED</color>";
                else if (groupDNF)
                    header += " <color=#FF2222>DNF</color>";

                AddTMPEntry(header);

                foreach (var p in g.Members)
                {
                    // Hide spectator players from individual entries as well
                    if (GroupManager.IsSpectator(p.ActorNumber))
                        continue;

                    string pColor = ColorUtility.ToHtmlStringRGB(p.Color);

                    string text;
                    string coloredName;

                    if (p.DNF)
                    {
                        coloredName = "<color=#888888>" + p.Name + "</color>";
                        text = $"{coloredName} — {p.Height:F1}m <color=#FF2222>DNF</color>";
                    }
                    else
                    {
                        coloredName =
                            "<color=#" + pColor + ">" + p.Name + "</color>";

                        text = $"{coloredName} — {p.Height:F1}m";

                        if (p.LastFinishedBiome == currentBiomeIndex)
                            text += " <color=#00FF00>FINISHED</color>";
                    }

                    AddTMPEntry(text, indent: 20);
                }
            }
        }

        private void UpdateTMPPoints()
        {
            var sorted = Leaderboard.GetSortedPlayersByPoints();

            foreach (var p in sorted)
            {
                if (GroupManager.IsSpectator(p.ActorNumber))
                    continue;

                int actor = p.ActorNumber;

                // An actor with no entry in TotalPoints is shown with 0 points.
                int points =
                    Plugin.TotalPoints.TryGetValue(actor, out int pts)
                    ? pts
                    : 0;

                string color = ColorUtility.ToHtmlStringRGB(p.Color);

                string coloredName =
                    "<color=#" + color + ">" + p.Name + "</color>";

                string text =
                    $"{coloredName} — <color=#FFD700>{points} pts</color>";

                AddTMPEntry(text, indent: 0);
            }
        }

        private void ClearTMPEntries()
        {
            // Rows already destroyed elsewhere compare equal to null and are skipped.
            foreach (var e in tmpEntries)
                if (e != null) Destroy(e.gameObject);

            tmpEntries.Clear();
        }
        /// <summary>
        /// One GUIContent is shared by every width measurement, which avoids creating a new object
        /// for each row on every OnGUI call.
        /// </summary>
        private static readonly GUIContent tempContent = new GUIContent();
    }
}
