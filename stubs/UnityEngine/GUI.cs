// Stand-in of the Unity engine (not Unity itself): the immediate-mode GUI. It records what is drawn
// for the player to print and hands the frame's click to the first control under it.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine {
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIContent {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUIStyleState {
        public Texture2D background;
    }

    public class GUIStyle {
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public RectOffset border = new RectOffset(0, 0, 0, 0);
        public float fixedHeight;
        public float fixedWidth;
        /// <summary>
        /// The name is ignored and a new default style is returned, while Unity looks the name up
        /// in the current GUI skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) { return new GUIStyle(); }
    }

    public class GUISkin {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle();
        public GUIStyle horizontalScrollbar = new GUIStyle(), horizontalScrollbarThumb = new GUIStyle();
    }

    public static class GUI {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        static Vector2 offset;
        static Rect clip;
        static readonly Stack<Vector2> scrolls = new Stack<Vector2>();

        internal static void BeginFrame() {
            offset = new Vector2(0, 0);
            clip = new Rect(0, 0, Screen.width, Screen.height);
            scrolls.Clear();
        }

        static Rect OnScreen(Rect r) { return new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height); }

        // True when the frame's click lies in the rect; the click is then taken.
        static bool Hit(Rect r) {
            return Host.Click != null && clip.Contains(Host.Click.Value) && OnScreen(r).Contains(Host.Click.Value);
        }

        static string Name(Texture t, string text) { return t != null ? t.name : "\"" + text + "\""; }

        /// <summary>
        /// The style is ignored here; in Unity it decides how the button is drawn.
        /// </summary>
        public static bool Button(Rect r, Texture image, GUIStyle style) { return DoButton(r, Name(image, null)); }
        public static bool Button(Rect r, string text) { return DoButton(r, Name(null, text)); }

        static bool DoButton(Rect r, string what) {
            Host.Drawn.Add("button " + what + " " + OnScreen(r));
            if (!Hit(r)) return false;
            Host.Click = null;
            return true;
        }

        public static void Box(Rect r, GUIContent content) { Host.Drawn.Add("box " + OnScreen(r)); }
        public static void Box(Rect r, string text) { Host.Drawn.Add("box " + Name(null, text) + " " + OnScreen(r)); }
        public static void Box(Rect r, Texture image, GUIStyle style) { Host.Drawn.Add("box " + Name(image, null) + " " + OnScreen(r)); }
        public static void Label(Rect r, string text) { Host.Drawn.Add("label " + Name(null, text) + " " + OnScreen(r)); }

        // A click sets the value by its place along the bar; the value stays in [left, right - size].
        public static float HorizontalScrollbar(Rect r, float value, float size, float left, float right) {
            if (Hit(r)) {
                value = left + (Host.Click.Value.x - OnScreen(r).x) / r.width * (right - left);
                Host.Click = null;
            }
            value = Mathf.Max(left, Mathf.Min(value, right - size));
            Host.Drawn.Add("scrollbar " + value.ToString(CultureInfo.InvariantCulture) + " " + OnScreen(r));
            return value;
        }

        /// <summary>
        /// The view rect is not used, and the scroll position comes back as it was passed in; Unity
        /// draws scrollbars and returns the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) {
            scrolls.Push(offset);
            clip = OnScreen(position);
            offset = new Vector2(clip.x - scroll.x, clip.y - scroll.y);
            return scroll;
        }

        public static void EndScrollView() {
            offset = scrolls.Pop();
            clip = new Rect(0, 0, Screen.width, Screen.height);
        }
    }
}
