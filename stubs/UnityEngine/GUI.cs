// Stand-in for Unity's immediate-mode GUI: skins and styles are plain values, layout groups draw
// nothing, and every frame records the controls that OnGUI drew. A button returns true when the
// host clicked it; a text field returns what the host typed into it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            // Padding and margin are shared with the source style, so changing one style's offsets
            // changes both; Unity's copy gets offsets of its own.
            padding = other.padding;
            margin = other.margin;
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    public class GUISkin : Object
    {
        public GUIStyle window = new GUIStyle { name = "window" }, box = new GUIStyle { name = "box" }, label = new GUIStyle { name = "label" },
            button = new GUIStyle { name = "button" }, scrollView = new GUIStyle { name = "scrollview" },
            verticalScrollbar = new GUIStyle { name = "verticalscrollbar" }, verticalScrollbarThumb = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle[] customStyles = new GUIStyle[0];

        /// <summary>
        /// A missing name throws here, while Unity logs a warning and returns the skin's error
        /// style. Unity also finds built-in styles such as "window" or "box" by name, which this
        /// lookup skips.
        /// </summary>
        public GUIStyle GetStyle(string styleName) =>
            customStyles.FirstOrDefault(s => s.name == styleName) ?? throw new ArgumentException($"Unable to find style '{styleName}' in skin '{name}'");

        internal override Object Clone() => new GUISkin
        {
            name = name, hideFlags = hideFlags,
            window = new GUIStyle(window), box = new GUIStyle(box), label = new GUIStyle(label), button = new GUIStyle(button),
            scrollView = new GUIStyle(scrollView), verticalScrollbar = new GUIStyle(verticalScrollbar),
            verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb), customStyles = customStyles.Select(s => new GUIStyle(s)).ToArray(),
        };
    }

    public static class GUI
    {
        private static readonly GUISkin builtinSkin = new GUISkin { name = "GameSkin" };
        private static GUISkin _skin;
        private static bool inOnGUI;
        private static List<string> drawing = new List<string>();
        private static (string text, int n)? click, typed;
        private static readonly Dictionary<string, int> buttonsSeen = new Dictionary<string, int>();
        private static int fieldsSeen;

        // The controls drawn in the last frame, one "kind: text" each.
        public static IReadOnlyList<string> Drawn { get; private set; } = new List<string>();

        public static GUISkin skin
        {
            get => inOnGUI ? _skin ?? builtinSkin : throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            set => _skin = value;
        }

        // Set by the host: the n-th button with this text is clicked, or the n-th text field gets
        // this text, in the next frame.
        public static void Click(string text, int n) => click = (text, n);
        public static void Type(string text, int n) => typed = (text, n);

        internal static void BeginFrame()
        {
            inOnGUI = true;
            drawing = new List<string>();
            buttonsSeen.Clear();
            fieldsSeen = 0;
        }

        internal static void EndFrame()
        {
            inOnGUI = false;
            Drawn = drawing;
            click = typed = null;
        }

        internal static void Record(string kind, string text) => drawing.Add($"{kind}: {text}");

        internal static bool Button(string text)
        {
            Record("button", text);
            buttonsSeen[text] = buttonsSeen.TryGetValue(text, out var seen) ? seen + 1 : 1;
            return click is { } c && c.text == text && c.n == buttonsSeen[text];
        }

        internal static string TextField(string text)
        {
            fieldsSeen++;
            if (typed is { } t && t.n == fieldsSeen) text = t.text;
            Record("field", text);
            return text;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => GUI.Record("window", text);
        public static void EndArea() { }
        public static void BeginHorizontal(GUIStyle style = null) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style = null) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, GUIStyle style = null) => GUI.Record("label", text);
        public static bool Button(string text) => GUI.Button(text);
        public static string TextField(string text) => GUI.TextField(text);
    }
}
