// Stand-in for Unity's immediate-mode GUI. It draws nothing: GUILayout records each control of
// the current pass (Controls), and answers the input that the host hands it for the next pass:
// a click on the control with a given label (Click), text typed into the text field (Typed) and
// a key (Event.current).
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f);
        public static Color blue => new Color(0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum EventType { Repaint, KeyDown }
    public enum KeyCode { None, Return, Escape }

    public class Event
    {
        public static Event current = new Event();
        public EventType type;
        public KeyCode keyCode;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public bool wordWrap;
        public int fontSize;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            normal.background = other.normal.background;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
        }
    }

    public class GUISkin
    {
        /// <summary>
        /// Any name gives a fresh default style here, where Unity returns the skin's style of that
        /// name.
        /// </summary>
        public GUIStyle GetStyle(string styleName) => new GUIStyle();
    }

    public class GUILayoutOption { }

    // One control of a pass, as the host shows it.
    public class GUIControl
    {
        public string Kind;
        public string Text;
        public Color TextColor;
        public float Alpha;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        internal static string nextName = string.Empty;
        static string focused = string.Empty;

        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => focused = name;
        public static string GetNameOfFocusedControl() => focused;
    }

    public static class GUILayout
    {
        public static List<GUIControl> Controls = new List<GUIControl>();
        public static string Click;
        public static string Typed;

        static bool Add(string kind, string text, GUIStyle style)
        {
            Controls.Add(new GUIControl { Kind = kind, Text = text, TextColor = (style ?? new GUIStyle()).normal.textColor, Alpha = GUI.color.a });
            GUI.nextName = string.Empty;
            if (Click != null && Click == text && kind != "label")
            {
                Click = null;
                return true;
            }
            return false;
        }

        public static bool Button(string text, GUIStyle style = null, params GUILayoutOption[] options) => Add("button", text, style);

        public static void Label(string text, GUIStyle style = null, params GUILayoutOption[] options) => Add("label", text, style);

        public static bool Toggle(bool value, string text) => Add("toggle", text, null) ? !value : value;

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, int.MaxValue);

        // Typed text goes into the first text field of the pass, which takes the focus.
        public static string TextField(string text, int maxLength)
        {
            string name = GUI.nextName;
            Add("field", text, null);
            if (Typed == null)
                return text;
            GUI.FocusControl(name);
            Controls[Controls.Count - 1].Text = text = Typed.Length > maxLength ? Typed.Substring(0, maxLength) : Typed;
            Typed = null;
            return text;
        }

        /// <summary>
        /// The options made here are ignored by every control of this stub; Unity sizes controls by
        /// them.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Returns the given position unchanged, since nothing scrolls here; Unity returns the
        /// position after the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
