// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent): calls record what would be shown
// in GUI.Shown (cleared by GUI.NextFrame and by each Loop.Step, which calls the behaviours' OnGUI after LateUpdate);
// GUI.Button is true when a click queued with GUI.Click lies in its rect. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        // What the GUI code asked to show this frame: the text of labels, boxes and buttons, and "texture" for textures.
        public static readonly List<string> Shown = new List<string>();
        static readonly List<Vector2> clicks = new List<Vector2>();
        static readonly Stack<Vector2> offsets = new Stack<Vector2>();
        public static void Click(Vector2 screenPoint) => clicks.Add(screenPoint);
        public static void NextFrame() { Shown.Clear(); clicks.Clear(); offsets.Clear(); Event.current = new Event(EventType.Repaint); }
        // The frame's GUI pass as Loop.Step runs it: what was shown before is cleared, the OnGUI calls see the clicks and the
        // event queued before the step, and then those are used up.
        internal static void BeginPass() { Shown.Clear(); offsets.Clear(); }
        internal static void EndPass() { clicks.Clear(); Event.current = new Event(EventType.Repaint); }

        static Vector2 Offset() { var o = Vector2.zero; foreach (var v in offsets) o += v; return o; }
        public static void Label(Rect r, string text, GUIStyle style) => Shown.Add(text);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Shown.Add(content.text);
        public static void DrawTexture(Rect r, Texture t) => Shown.Add("texture");
        public static bool Button(Rect r, string text, GUIStyle style) { Shown.Add(text); return Hit(r); }
        public static bool Button(Rect r, GUIContent content, GUIStyle style) { Shown.Add(content.text); return Hit(r); }
        static bool Hit(Rect r)
        {
            var o = Offset();
            var shifted = new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
            int i = clicks.FindIndex(p => shifted.Contains(p));
            if (i < 0) return false;
            clicks.RemoveAt(i);
            return true;
        }
        // Items inside a scroll view sit at the view's position less the scroll amount.
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
        {
            offsets.Push(new Vector2(position.x - scroll.x, position.y - scroll.y));
            return scroll;
        }
        public static void EndScrollView() { if (offsets.Count > 0) offsets.Pop(); }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect r) { }
        public static void EndArea() { }
        public static void Label(string text, GUIStyle style) => GUI.Shown.Add(text);
        public static void Space(float pixels) { }
    }
}
