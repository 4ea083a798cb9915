// Stand-in for Unity's IMGUI (not the real one): records each control drawn in a frame; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public bool richText;
        public int fontSize;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal.background = other.normal.background;
            hover.background = other.hover.background;
            active.background = other.active.background;
            focused.background = other.focused.background;
            richText = other.richText;
            fontSize = other.fontSize;
            alignment = other.alignment;
        }

        /// <summary>
        /// Every style name gives the box style, whereas Unity looks the name up in the current
        /// skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => GUI.skin.box;

        /// <summary>A rough measure: half the font size a character, one and a half for the line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 12;
            return new Vector2((content.text ?? "").Length * size * 0.5f, size * 1.5f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { hover = { background = Texture2D.whiteTexture } };
        public GUIStyle box = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle window = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public string text;

        public GUIContent() { }

        public GUIContent(string text) { this.text = text; }
    }

    public class GUILayoutOption
    {
    }

    public class Event
    {
        /// <summary>The mouse rests outside every window, so no tooltip shows.</summary>
        public static Event current { get; } = new Event { mousePosition = new Vector2(-1f, -1f) };

        public Vector2 mousePosition;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static List<(string Kind, string Text)> _current = new List<(string Kind, string Text)>();
        private static readonly Dictionary<string, int> _seen = new Dictionary<string, int>();
        private static readonly List<(string Text, int N)> _clicks = new List<(string Text, int N)>();
        private static List<(string Text, int N)> _nextClicks = new List<(string Text, int N)>();
        private static string _typed;
        private static string _nextTyped;

        public static GUISkin skin { get; } = new GUISkin();

        public static Color color { get; set; } = Color.white;

        /// <summary>Host side: the controls of the last frame, in the order drawn.</summary>
        public static IReadOnlyList<(string Kind, string Text)> Drawn { get; private set; } = new List<(string Kind, string Text)>();

        /// <summary>Host side: the n-th control with this text is clicked in the next frame.</summary>
        public static void Click(string text, int n = 1) => _nextClicks.Add((text, n));

        /// <summary>Host side: the first text field of the next frame returns this text.</summary>
        public static void Type(string text) => _nextTyped = text;

        internal static void BeginFrame()
        {
            _current = new List<(string Kind, string Text)>();
            _seen.Clear();
            _clicks.Clear();
            _clicks.AddRange(_nextClicks);
            _nextClicks.Clear();
            _typed = _nextTyped;
            _nextTyped = null;
        }

        internal static void EndFrame() => Drawn = _current;

        internal static void Reset()
        {
            BeginFrame();
            _clicks.Clear();
            _typed = null;
            EndFrame();
        }

        internal static void Record(string kind, string text) => _current.Add((kind, text ?? ""));

        /// <summary>Records a clickable control and tells whether the host clicked it this frame.</summary>
        internal static bool Clickable(string kind, string text)
        {
            text = text ?? "";
            Record(kind, text);
            _seen[text] = _seen.TryGetValue(text, out int n) ? n + 1 : 1;
            return _clicks.RemoveAll(c => c.Text == text && c.N == _seen[text]) > 0;
        }

        internal static string TextField(string text)
        {
            if (_typed != null)
            {
                text = _typed;
                _typed = null;
            }
            Record("textfield", text);
            return text;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);

        /// <summary>
        /// Calls the window function at once and returns the rect unchanged, so a window never
        /// moves. Unity runs window functions in a later pass and returns the dragged rect.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Record("window", content.text);
            func(id);
            return clientRect;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clickable("button", text);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clickable("button", text);

        public static bool Button(Texture image, params GUILayoutOption[] options) => GUI.Clickable("button", image?.name);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clickable("toggle", text) ? !value : value;

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(text);

        public static void Space(float pixels) { }

        public static void FlexibleSpace() { }

        public static void BeginVertical(params GUILayoutOption[] options) { }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }

        public static void EndVertical() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }

        public static void EndHorizontal() { }

        /// <summary>
        /// Returns the position it was given, so content never scrolls as Unity's would on user
        /// input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);

        /// <summary>
        /// Always a zero rect, unlike Unity, which returns the rect of the last layout control.
        /// </summary>
        public static Rect GetLastRect() => new Rect(0f, 0f, 0f, 0f);
    }
}
