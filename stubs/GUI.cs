// Stand-in for Unity's immediate-mode GUI (IMGUI): every control of a frame is recorded with its
// text or texture and its rect on the screen (GUI.Drawn), a button is hit when the frame's click
// lies in its rect, and a clicked text field returns the text the host typed.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>One control drawn in the last frame, in screen coordinates.</summary>
    public sealed record Drawn(string Kind, string Text, Rect Rect, Texture Texture);

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;

        /// <summary>What the last frame drew, for the host to read.</summary>
        public static readonly List<Drawn> Drawn = new();
        internal static Vector2? PendingClick;
        internal static string PendingText;
        private static Vector2 _origin;
        private static readonly Stack<Vector2> Origins = new();

        internal static void BeginFrame() { Drawn.Clear(); Origins.Clear(); _origin = Vector2.zero; }

        // records the control; for a button or a text field, true when the frame's click lies in it
        private static bool Record(string kind, string text, Rect r, Texture texture = null)
        {
            var screen = new Rect(r.x + _origin.x, r.y + _origin.y, r.width, r.height);
            Drawn.Add(new Drawn(kind, text, screen, texture));
            if (kind != "Button" && kind != "TextField") return false;
            if (PendingClick is not Vector2 click || !screen.Contains(click)) return false;
            PendingClick = null;
            return true;
        }

        private static void Push(float x, float y) { Origins.Push(_origin); _origin = new Vector2(_origin.x + x, _origin.y + y); }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Push(clientRect.x, clientRect.y);
            try { func(id); }
            finally { _origin = Origins.Pop(); }
            return clientRect;
        }

        public static void DragWindow(Rect position) { }

        public static bool Button(Rect position, string text, GUIStyle style) { return Record("Button", text, position); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", text, position); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("Box", content?.text, position); }
        public static void DrawTexture(Rect position, Texture image) { Record("Texture", null, position, image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { Record("Texture", null, position, image); }

        public static string TextField(Rect position, string text, GUIStyle style) { return TextField(position, text, int.MaxValue, style); }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            if (!Record("TextField", text, position) || PendingText == null) return text;
            string typed = PendingText;
            PendingText = null;
            return typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Push(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView() { _origin = Origins.Pop(); }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new(), onNormal = new(), hover = new(), active = new(), focused = new();
        public RectOffset border = new(0, 0, 0, 0), padding = new(0, 0, 0, 0), margin = new(0, 0, 0, 0);
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public Font font;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); onNormal = Copy(other.onNormal); hover = Copy(other.hover);
            active = Copy(other.active); focused = Copy(other.focused);
            border = other.border; padding = other.padding; margin = other.margin;
            fontStyle = other.fontStyle; fontSize = other.fontSize; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap; font = other.font;
        }

        private static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }

        /// <summary>A plain 7 px per character and one 22 px line.</summary>
        public Vector2 CalcSize(GUIContent content) { return new Vector2(7f * (content?.text?.Length ?? 0), 22f); }
    }

    public class GUISkin
    {
        public GUIStyle window = new(), label = new(), button = new(), textField = new(), box = new();
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard; the host reads and sets it.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
