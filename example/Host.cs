/*
 * Runs scripted host actions against the mod without a live game. Load builds the fixed content,
 * loads the plugin and steps one frame. RunAll then passes each scenario line to Run, which splits
 * it with Split, echoes it and dispatches it through Do. Each case in Do parses its arguments with
 * Int, Float, Vec, Key or Text and calls into the engine, Photon, Steam, input or GUI hosts. Run
 * turns any exception into one "error:" line, so a bad line never ends the scenario. State shared
 * across lines is the campfire root list, the room last left and the webhook listener, which the
 * campfire, segment, props and webhook actions reuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using Photon.Pun;
using Steamworks;
using TMPro;
using UnityEngine;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace IxsaVel.Example
{
    /// <summary>
    /// Does the host's part around the mod: sets up the game content every run has, loads the plugin
    /// through the BepInEx stand-in, and runs host actions, one a line, stepping the engine loop.
    /// Actions: join A NAME · player A NAME [vanilla] · leave · master A · spawn A X Y Z · move A X Y Z ·
    /// stamina A V · passout A · die A · campfire SEG X Y Z · segment N · title TEXT · loaded · chest X Y Z ·
    /// usechest · playerdata A · prop A|room KEY VALUE · lobby ID OWNER · webhook (a local listener becomes
    /// FinishWebhook; each post prints as "webhook BODY") · key K · hold K · release K · click TEXT [N] ·
    /// type TEXT · frames N · sleep MS · show · props · status. '#' starts a comment; TEXT may be quoted.
    /// A player added before any join creates the room and is its master.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Skin palette. ApplyPlayerData picks an index into it by actor number modulo its length,
        /// so with six entries actor 7 gets index 1 ("Blue"), and Status prints that index.
        /// </summary>
        private static readonly (string Name, Color Color)[] SkinColors =
        {
            ("Red", new Color(0.9f, 0.2f, 0.2f)),
            ("Blue", new Color(0.2f, 0.4f, 0.9f)),
            ("Green", new Color(0.2f, 0.8f, 0.3f)),
            ("Yellow", new Color(0.95f, 0.85f, 0.2f)),
            ("Purple", new Color(0.6f, 0.3f, 0.8f)),
            ("Orange", new Color(1f, 0.55f, 0.1f)),
        };

        /// <summary>
        /// Each item's ID is its index plus one, so Rope is 1 and Flare is 4, and no item has ID 0.
        /// </summary>
        private static readonly string[] ItemNames = { "Rope", "Bandage", "Lantern", "Flare" };

        // Campfire i sits 100 m above campfire i-1; the last root is the summit.
        private const int SegmentCount = 5;
        private const float SegmentHeight = 100f;

        /// <summary>
        /// Every echo, result, error and received webhook body is written here, in the order the
        /// actions produce them.
        /// </summary>
        private readonly TextWriter _out;
        /// <summary>
        /// Filled once by Load in segment order. "campfire SEG" indexes it directly, and Segment
        /// hands it to the map in this order.
        /// </summary>
        private readonly List<Transform> _campfireRoots = new List<Transform>();
        // The room last left, so that props can show what leaving left in it.
        private Photon.Realtime.Room _leftRoom;
        /// <summary>
        /// Created by the first webhook action and kept, so only one Received handler prints each
        /// post.
        /// </summary>
        private Stubs.WebhookServer _webhook;

        public Host(TextWriter output)
        {
            _out = output;
        }

        /// <summary>
        /// The game's content (skins, items, the map's campfire roots), then the plugin, then one frame.
        /// </summary>
        public void Load()
        {
            // Each skin option carries only its color, so skin index i of the game's Customization
            // matches SkinColors[i].
            var customization = new GameObject("Customization").AddComponent<Customization>();
            customization.skins = SkinColors.Select(s => new CustomizationOption { color = s.Color }).ToArray();
            // Kept across scene unloads, so the skins survive the "leave" action's
            // Engine.UnloadScene.
            UnityEngine.Object.DontDestroyOnLoad(customization.gameObject);

            // A new database replaces any earlier instance before the items are added.
            ItemDatabase.Instance = new ItemDatabase();
            for (int i = 0; i < ItemNames.Length; i++)
            {
                ItemDatabase.Instance.Objects.Add(new Item
                {
                    name = ItemNames[i],
                    itemID = (ushort)(i + 1),
                    UIData = new ItemUIData { itemName = ItemNames[i], icon = new Texture2D { name = ItemNames[i] } }
                });
            }

            for (int seg = 0; seg < SegmentCount; seg++)
            {
                var root = new GameObject("CampfireRoot " + seg);
                // Root seg sits at y = 100 × (seg + 1): segment 0's root is at 100 and segment 4,
                // the summit, is at 500.
                root.transform.position = new Vector3(0f, SegmentHeight * (seg + 1), 0f);
                root.AddComponent<ProgressPoint>();
                var fire = new GameObject("Campfire");
                fire.AddComponent<Campfire>();
                // Parenting with worldPositionStays false keeps the fire's zero local position, so
                // the fire sits exactly on its root and follows it when "campfire" moves the root.
                fire.transform.SetParent(root.transform, false);
                _campfireRoots.Add(root.transform);
            }

            // The plugin is loaded only after the skins, items and roots above exist, and the
            // single step that follows runs its first frame.
            Chainloader.LoadPlugin(typeof(Plugin));
            Engine.Step();
        }

        public void RunAll(IEnumerable<string> lines)
        {
            foreach (string line in lines)
                Run(line);
        }

        /// <summary>
        /// One action line; a comment line is echoed, a blank one skipped.
        /// </summary>
        public void Run(string line)
        {
            // Split already stops at an unquoted '#', so an empty result means the line is blank
            // or holds only a comment.
            List<string> args = Split(line);
            if (args.Count == 0)
            {
                // Only a comment that starts the line is echoed. A comment after words is dropped
                // by Split and never printed.
                if (line.Trim().StartsWith("#"))
                    _out.WriteLine(line.Trim());
                return;
            }

            // The line is echoed before it runs, so any output or error it causes appears under
            // it.
            _out.WriteLine("> " + line.Trim());
            try
            {
                Do(args);
            }
            catch (Exception e)
            {
                // Every failure in Do lands here, whether a missing word (index out of range), a
                // parse error or a "no character" or "no player" exception. The next line still
                // runs.
                _out.WriteLine("error: " + e.Message);
            }
        }

        private void Do(List<string> a)
        {
            // a[0] always exists, because Run returns before calling Do when Split finds no words.
            switch (a[0])
            {
                case "join":
                    // The actor number comes first and every remaining word forms the name, so
                    // "join 2 Big Al" joins actor 2 as "Big Al".
                    PhotonNetwork.HostJoin(Int(a[1]), Text(a, 2));
                    break;
                case "player":
                    // "vanilla" counts only as the fourth or later word. "player 3 Ann vanilla"
                    // passes false as the last argument, while in "player 3 vanilla" the name is
                    // "vanilla". The name is always the single word a[2], so a name with a space
                    // needs quotes.
                    bool vanilla = a.Count > 3 && a[a.Count - 1] == "vanilla";
                    PhotonNetwork.HostAddPlayer(Int(a[1]), a[2], !vanilla);
                    break;
                case "leave":
                    // The room is saved before LeaveRoom so that Props can still print it once
                    // CurrentRoom is null. The scene is unloaded only after the room is left.
                    _leftRoom = PhotonNetwork.CurrentRoom;
                    PhotonNetwork.LeaveRoom();
                    Engine.UnloadScene();
                    break;
                case "master":
                    PhotonNetwork.SetMasterClient(RoomPlayer(Int(a[1])));
                    break;
                case "spawn":
                    Spawn(Int(a[1]), Vec(a, 2));
                    break;
                case "move":
                    // Find takes the newest character for the actor, so after a respawn it is the
                    // new body that moves.
                    Find(Int(a[1])).transform.position = Vec(a, 2);
                    break;
                case "stamina":
                    Find(Int(a[1])).data.currentStamina = Float(a[2]);
                    break;
                case "passout":
                    Find(Int(a[1])).PassOut();
                    break;
                case "die":
                    Find(Int(a[1])).Die();
                    break;
                case "campfire":
                    // The segment is a raw index into the roots, so a number outside 0–4 throws
                    // and is reported as an error.
                    _campfireRoots[Int(a[1])].position = Vec(a, 2);
                    break;
                case "segment":
                    Segment(Int(a[1]));
                    break;
                case "title":
                    // An existing GUIManager is reused and one is created only when none is found,
                    // so repeated titles go to the same manager.
                    var gui = UnityEngine.Object.FindAnyObjectByType<GUIManager>() ?? new GameObject("GUIManager").AddComponent<GUIManager>();
                    gui.SetHeroTitle(Text(a, 1));
                    break;
                case "loaded":
                    Loaded();
                    break;
                case "chest":
                    var chest = new GameObject("RespawnChest").AddComponent<RespawnChest>();
                    // The chest records the segment that is current when the line runs. A later
                    // "segment" action does not change it.
                    chest.SegmentNumber = MapHandler.CurrentSegmentNumber;
                    chest.transform.position = Vec(a, 1);
                    break;
                case "usechest":
                    // The first chest found is used. With several chests, Unity decides which one
                    // that is.
                    var found = UnityEngine.Object.FindAnyObjectByType<RespawnChest>();
                    if (found == null)
                        throw new InvalidOperationException("no respawn chest");
                    found.RespawnAllPlayersHere();
                    break;
                case "playerdata":
                    ApplyPlayerData(Find(Int(a[1])));
                    break;
                case "prop":
                    // A value that parses as an int is stored as an int and anything else as a
                    // string. "prop 2 score 5" stores the number 5, and "prop 2 flag true" stores
                    // the text "true".
                    object value = int.TryParse(a[3], out int number) ? number : a[3];
                    // "room" selects the room's properties through a null target. Otherwise the
                    // actor must be in the current room, or RoomPlayer throws.
                    Photon.Realtime.Player target = a[1] == "room" ? null : RoomPlayer(Int(a[1]));
                    PhotonNetwork.HostReceiveProperties(target, new Hashtable { [a[2]] = value });
                    break;
                case "lobby":
                    // Both numbers must parse as unsigned 64-bit values: the lobby ID first, then
                    // the owner.
                    SteamMatchmaking.HostEnterLobby(ulong.Parse(a[1]), ulong.Parse(a[2]));
                    break;
                case "webhook":
                    if (_webhook == null)
                    {
                        _webhook = new Stubs.WebhookServer();
                        _webhook.Received += body => _out.WriteLine("webhook " + body);
                    }
                    // The URL setting is rewritten on every webhook action, including the repeats
                    // that reuse the listener.
                    Plugin.FinishWebhook.Value = _webhook.Url;
                    break;
                case "key":
                    Input.Press(Key(a[1]));
                    break;
                case "hold":
                    Input.Hold(Key(a[1]));
                    break;
                case "release":
                    Input.Release(Key(a[1]));
                    break;
                case "click":
                    // The last word counts as a number only when there are at least three words.
                    // "click Start Game 2" clicks "Start Game" with 2, while "click 5" clicks the
                    // text "5".
                    if (a.Count > 2 && int.TryParse(a[a.Count - 1], out int n))
                        GUI.Click(string.Join(" ", a.Skip(1).Take(a.Count - 2)), n);
                    else
                        GUI.Click(Text(a, 1));
                    break;
                case "type":
                    GUI.Type(Text(a, 1));
                    break;
                case "frames":
                    // Counting down from N, a zero or negative count steps nothing.
                    for (int i = Int(a[1]); i > 0; i--)
                        Engine.Step();
                    break;
                case "sleep":
                    // Waits in real time without stepping the engine, so no frames run during the
                    // sleep.
                    Thread.Sleep(Int(a[1]));
                    break;
                case "show":
                    Show();
                    break;
                case "props":
                    Props();
                    break;
                case "status":
                    Status();
                    break;
                default:
                    // An unknown action prints an error itself instead of throwing, so it looks
                    // the same as a failed one.
                    _out.WriteLine("error: unknown action '" + a[0] + "'");
                    break;
            }
        }

        // ---------------------------------------------------------
        // ACTIONS
        // ---------------------------------------------------------
        private void Spawn(int actor, Vector3 position)
        {
            // An existing spawner is reused, and every spawned character immediately gets its
            // owner's skin through ApplyPlayerData.
            var spawner = UnityEngine.Object.FindAnyObjectByType<CharacterSpawner>()
                ?? new GameObject("CharacterSpawner").AddComponent<CharacterSpawner>();
            ApplyPlayerData(spawner.Spawn(actor, position));
        }

        /// <summary>
        /// The game applies the player's own data: each player chose skin (actor mod skin count).
        /// </summary>
        private static void ApplyPlayerData(Character character)
        {
            int actor = character.photonView.OwnerActorNr;
            var data = new PersistentPlayerData();
            // Actor 8 gets 8 % 6 = 2, the green skin. Two actors whose numbers differ by six share
            // a skin.
            data.customizationData.currentSkin = actor % SkinColors.Length;
            character.refs.customization.OnPlayerDataChange(data);
        }

        /// <summary>
        /// The first segment creates the map (its Start runs in the next frame); later ones change segment.
        /// </summary>
        private void Segment(int segment)
        {
            // With no MapHandler yet, this call builds the map. Otherwise it moves the existing
            // map.
            if (Singleton<MapHandler>.Instance == null)
            {
                var map = new GameObject("Map");
                var progress = map.AddComponent<MountainProgressHandler>();
                // The progress points follow root order, so point i belongs to campfire root i.
                progress.progressPoints = _campfireRoots.Select(r => r.GetComponent<ProgressPoint>()).ToArray();
                progress.maxProgressPointReached = segment;
                var mapHandler = map.AddComponent<MapHandler>();
                mapHandler.campfireRoots = _campfireRoots.ToArray();
                mapHandler.currentSegment = segment;
                // The return skips GoToSegment here: the new map starts from currentSegment and
                // maxProgressPointReached, both set above.
                return;
            }

            // The highest point reached is set to the requested segment even when that is lower
            // than before, and it is set before the map changes segment.
            Singleton<MountainProgressHandler>.Instance.maxProgressPointReached = segment;
            Singleton<MapHandler>.Instance.GoToSegment(segment);
        }

        private void Loaded()
        {
            var screen = new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
            screen.StartCoroutine(screen.LoadingRoutine());
            int frames = 0;
            // A destroyed LoadingScreen compares equal to null in Unity, so the loop ends as soon
            // as the routine destroys it, or after 100 steps. A count of 100 can therefore mean
            // the screen never finished.
            while (screen != null && frames < 100)
            {
                Engine.Step();
                frames++;
            }
            _out.WriteLine($"loading screen finished after {frames} frames");
        }

        private void Show()
        {
            // "(no controls)" does not end the listing: visible TextMeshPro texts are still
            // printed after it.
            if (GUI.Drawn.Count == 0)
                _out.WriteLine("(no controls)");
            foreach (var (kind, text) in GUI.Drawn)
                _out.WriteLine(kind + " " + text);

            foreach (var tmp in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
            {
                if (Visible(tmp.transform))
                    _out.WriteLine("tmp " + tmp.text);
            }
        }

        /// <summary>
        /// A text under a disabled canvas is not shown.
        /// </summary>
        private static bool Visible(Transform t)
        {
            // Walks from the text up to the root. A disabled Canvas anywhere on the way hides it,
            // even when a closer canvas is enabled.
            for (; t != null; t = t.parent)
            {
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled)
                    return false;
            }
            return true;
        }

        private void Props()
        {
            var room = PhotonNetwork.CurrentRoom;
            // After "leave", the saved room is printed instead, with a header saying so. Before
            // any leave, there is nothing to print.
            if (room == null)
            {
                if (_leftRoom == null)
                {
                    _out.WriteLine("not in a room");
                    return;
                }
                _out.WriteLine("not in a room; the room left holds:");
                room = _leftRoom;
            }

            _out.WriteLine("room:");
            PrintProps(room.CustomProperties);
            // Players are listed by actor number so that the output order is stable.
            foreach (var p in room.Players.Values.OrderBy(p => p.ActorNumber))
            {
                _out.WriteLine($"player {p.ActorNumber} {p.NickName}:");
                PrintProps(p.CustomProperties);
            }
        }

        private void PrintProps(Hashtable props)
        {
            // Keys are sorted ordinally and values are formatted with the invariant culture, so
            // the same properties always print the same way. For example, 1.5 prints as "1.5" and
            // never as "1,5".
            foreach (var key in props.Keys.Select(k => k.ToString()).OrderBy(k => k, StringComparer.Ordinal))
                _out.WriteLine($"  {key} = {Convert.ToString(props[key], CultureInfo.InvariantCulture)}");
        }

        private void Status()
        {
            // With no characters, only this line is printed, because the loop below has nothing to
            // visit.
            if (Character.AllCharacters.Count == 0)
                _out.WriteLine("no characters");
            foreach (var c in Character.AllCharacters)
            {
                Vector3 p = c.Center;
                // A character with no owner prints "?" as its name.
                string name = c.photonView.Owner?.NickName ?? "?";
                // Positions are printed to one decimal and stamina to two, so a stamina of 0.5
                // prints as 0.50.
                _out.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "{0} {1} pos=({2:F1}, {3:F1}, {4:F1}) dead={5} passedOut={6} stamina={7:F2} skin={8}",
                    c.photonView.OwnerActorNr, name, p.x, p.y, p.z,
                    c.data.dead ? "yes" : "no", c.data.passedOut ? "yes" : "no", c.data.currentStamina,
                    c.refs.customization.currentSkin));
            }
        }

        // ---------------------------------------------------------
        // PARSING
        // ---------------------------------------------------------
        /// <summary>
        /// Words split on blanks; "..." is one word (maybe empty); '#' outside quotes ends the line.
        /// </summary>
        private static List<string> Split(string line)
        {
            // Tracing 'say "hi there" # note' gives ["say", "hi there"]: the quoted part becomes
            // one word and the '#' ends the line.
            var words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                char c = line[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '#')
                {
                    break;
                }
                else if (c == '"')
                {
                    // An unclosed quote runs to the end of the line. With end set to the length, i
                    // ends past the end and the loop stops.
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0)
                        end = line.Length;
                    words.Add(line.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else
                {
                    var word = new StringBuilder();
                    // A bare word runs to the next blank, so a '#' or '"' inside it stays part of
                    // it: "a#b" is one word.
                    while (i < line.Length && !char.IsWhiteSpace(line[i]))
                        word.Append(line[i++]);
                    words.Add(word.ToString());
                }
            }
            return words;
        }

        /// <summary>
        /// Joining with single spaces collapses runs of blanks between words. A quoted word keeps
        /// its own spacing, and a start index past the last word gives an empty result.
        /// </summary>
        private static string Text(List<string> a, int from) => string.Join(" ", a.Skip(from));

        /// <summary>
        /// A non-number throws here, and Run prints the exception as an error.
        /// </summary>
        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static Vector3 Vec(List<string> a, int from) => new Vector3(Float(a[from]), Float(a[from + 1]), Float(a[from + 2]));

        /// <summary>
        /// Matching ignores case, so "space" and "Space" name the same key.
        /// </summary>
        private static KeyCode Key(string s) => Enum.Parse<KeyCode>(s, true);

        private static Character Find(int actor)
        {
            // FindLast returns the most recently added character for the actor, which is the one
            // that matters after a respawn.
            return Character.AllCharacters.FindLast(c => c.photonView.OwnerActorNr == actor)
                ?? throw new InvalidOperationException("no character for actor " + actor);
        }

        private static Photon.Realtime.Player RoomPlayer(int actor)
        {
            // No room and an unknown actor both throw, each with the "no player" message.
            return PhotonNetwork.CurrentRoom?.GetPlayer(actor)
                ?? throw new InvalidOperationException("no player " + actor + " in the room");
        }
    }
}
