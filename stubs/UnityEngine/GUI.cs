// Stand-in of the Unity engine: IMGUI drawn as text. Each BeginArea starts a block, a label is a
// line, items between BeginHorizontal and EndHorizontal share a line; a button is [text] or
// (text) while GUI.enabled is false; a toggle is [x] text or [ ] text; text fields and sliders are
// numbered from 1 in drawing order as {N:value}. Rich-text tags are dropped.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public bool richText, wordWrap;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
            fontStyle = other.fontStyle; alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Draws nothing here, unlike Unity's GUI.DrawTexture, which draws the texture in the
        /// rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// The rectangle and style are ignored and the text goes into the layout as a line or row
        /// item, whereas Unity draws it at the given rectangle.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GUILayout.Label(text);
    }

    public static class GUILayout
    {
        internal static readonly List<string> Lines = new List<string>();
        internal static string Click;
        // The enabled buttons and toggles of this frame. A click presses the first whose text is the
        // clicked text when the last frame had one, else the first that holds it.
        static List<string> _drawn = new List<string>();
        static bool _exact;
        internal static readonly Dictionary<int, string> Sets = new Dictionary<int, string>();
        static List<string> _row;
        static int _field;

        internal static void BeginFrame() { Lines.Clear(); _row = null; _field = 0; _drawn = new List<string>(); }

        internal static void Clear()
        {
            Click = null;
            Sets.Clear();
            _drawn.Clear();
        }

        internal static void Press(string text)
        {
            Click = text;
            _exact = _drawn.Contains(text);
        }

        static void Put(string item)
        {
            item = Regex.Replace(item, "</?(b|i|size|color)(=[^>]*)?>", "");
            if (_row != null) _row.Add(item); else Lines.Add(item);
        }

        static bool Pressed(string text)
        {
            if (!GUI.enabled) return false;
            _drawn.Add(text);
            if (Click == null || (_exact ? text != Click : !text.Contains(Click))) return false;
            Click = null;
            return true;
        }

        /// <summary>
        /// These options carry no size, so every width and height is ignored, unlike in Unity,
        /// where they constrain the layout.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void BeginArea(Rect screenRect) => Lines.Add("");
        public static void BeginArea(Rect screenRect, GUIStyle style) => Lines.Add("");
        public static void EndArea() { }
        public static void BeginHorizontal() => _row = new List<string>();

        public static void EndHorizontal()
        {
            var row = _row;
            _row = null;
            if (row != null) Lines.Add(string.Join(" ", row));
        }

        /// <summary>
        /// Returns the position unchanged because nothing scrolls here, whereas Unity returns the
        /// position after the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Put(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Put(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Put(GUI.enabled ? $"[{text}]" : $"({text})");
            return Pressed(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Put((value ? "[x] " : "[ ] ") + text.Trim());
            return Pressed(text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, int.MaxValue, options);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            if (Sets.Remove(++_field, out var typed)) text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            Put($"{{{_field}:{text}}}");
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            if (Sets.Remove(++_field, out var typed) && float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                value = Mathf.Clamp(v, leftValue, rightValue);
            Put($"{{{_field}:{value.ToString("0.##", CultureInfo.InvariantCulture)}}}");
            return value;
        }
    }
}
