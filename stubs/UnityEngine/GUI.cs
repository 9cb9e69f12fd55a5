// Stand-in for Unity's IMGUI (GUI, GUIStyle, Event): records what is drawn and delivers queued clicks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public static Event current;
        public EventType type;
        public int button;
        internal Vector2 screen; // GUI-space screen position, top-left origin

        // The position in the current GUI space: through the inverse GUI.matrix, then the scroll views.
        public Vector2 mousePosition { get { return GUI.ToLocal(screen); } }

        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
        }

        // One line of text: about 0.55 em per character, 1.3 em high; font size 0 is the default 13.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            int n = content.text == null ? 0 : content.text.Length;
            return new Vector2(Mathf.CeilToInt(n * size * 0.55f), Mathf.CeilToInt(size * 1.3f));
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public struct Drawn
    {
        public string Text;
        public Rect Rect;
        public bool Button;
    }

    public static class GUI
    {
        struct Clip
        {
            public Vector2 Off; // added to local coordinates to reach the unscaled GUI space
            public Rect Area;   // visible area in the unscaled GUI space
        }

        static readonly List<Clip> clips = new List<Clip>();
        static GUISkin defaultSkin;

        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white, backgroundColor = Color.white;
        public static int depth;

        public static GUISkin skin
        {
            get { if (defaultSkin == null) defaultSkin = new GUISkin(); return defaultSkin; }
            set { defaultSkin = value; }
        }

        internal static void Begin()
        {
            matrix = Matrix4x4.identity;
            color = backgroundColor = Color.white;
            depth = 0;
            clips.Clear();
        }

        static Vector2 Off { get { return clips.Count > 0 ? clips[clips.Count - 1].Off : new Vector2(0, 0); } }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0));
            Vector2 o = Off;
            return new Vector2(p.x - o.x, p.y - o.y);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.x, b.x), y0 = Mathf.Max(a.y, b.y);
            float x1 = Mathf.Min(a.x + a.width, b.x + b.width), y1 = Mathf.Min(a.y + a.height, b.y + b.height);
            return new Rect(x0, y0, Mathf.Max(0, x1 - x0), Mathf.Max(0, y1 - y0));
        }

        // The local rect as seen: moved by the scroll views, cut to the innermost one.
        static Rect Unscaled(Rect r)
        {
            Vector2 o = Off;
            r = new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
            return clips.Count > 0 ? Intersect(r, clips[clips.Count - 1].Area) : r;
        }

        static void Record(Rect r, string text, bool button)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            r = Unscaled(r);
            if (r.width <= 0 || r.height <= 0) return;
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0));
            var s = new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            Engine.drawn.Add(new Drawn { Text = text, Rect = s, Button = button });
        }

        // An unused mouse-down of this button inside the rect and the visible part of the scroll view.
        static bool Hit(Rect r, int button)
        {
            var e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != button) return false;
            Vector2 m = e.mousePosition;
            if (!r.Contains(m)) return false;
            if (clips.Count == 0) return true;
            Vector2 o = Off;
            return clips[clips.Count - 1].Area.Contains(new Vector2(m.x + o.x, m.y + o.y));
        }

        /// <summary>
        /// Draws nothing and ignores the style; it only records the text and rect during Repaint.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record(position, text, false);
        }

        /// <summary>
        /// Returns true on the mouse-down itself, unlike Unity, whose button reports a click on the
        /// mouse-up that follows a press inside it.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(position, text, true);
            if (!Hit(position, 0)) return false;
            Event.current.Use();
            return true;
        }

        // Textures are not rasterised here.
        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        /// <summary>
        /// No dragging and no recording. A mouse-down inside the rect sets the value from the
        /// click's x position: a click at 25% of the width, between 0 and 2, gives 0.5.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (!Hit(position, 0)) return value;
            float t = Mathf.Clamp01((Event.current.mousePosition.x - position.x) / position.width);
            Event.current.Use();
            return leftValue + (rightValue - leftValue) * t;
        }

        /// <summary>
        /// Only clamps the scroll position and clips; unlike Unity it draws no scroll bars and
        /// ignores the scroll wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0, Mathf.Max(0, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0, Mathf.Max(0, viewRect.height - position.height)));
            Rect area = Unscaled(position);
            Vector2 o = Off;
            clips.Add(new Clip { Off = new Vector2(o.x + position.x - scrollPosition.x, o.y + position.y - scrollPosition.y), Area = area });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (clips.Count > 0) clips.RemoveAt(clips.Count - 1);
        }
    }

    public static partial class Engine
    {
        internal static readonly List<Drawn> drawn = new List<Drawn>();
        static Event queued;

        // What GUI.Label and GUI.Button drew in the last frame's Repaint pass, in screen GUI coordinates.
        public static IReadOnlyList<Drawn> Drawn { get { return drawn; } }

        // One mouse-down at a screen position (top-left origin), delivered in the next frame's OnGUI.
        public static void Click(Vector2 position, int button)
        {
            queued = new Event { type = EventType.MouseDown, button = button, screen = position };
        }

        /// <summary>
        /// Calls each OnGUI once for Repaint, then once more for a queued click; Unity also sends a
        /// Layout event before each one, which this stub never does.
        /// </summary>
        internal static void GuiFrame(List<Action> calls)
        {
            drawn.Clear();
            GuiPass(calls, new Event { type = EventType.Repaint });
            var e = queued;
            queued = null;
            if (e != null) GuiPass(calls, e);
        }

        static void GuiPass(List<Action> calls, Event e)
        {
            foreach (var call in calls)
            {
                GUI.Begin();
                Event.current = e;
                call();
            }
            Event.current = null;
        }

        internal static void ResetMedia()
        {
            drawn.Clear();
            queued = null;
            AudioListener.pause = false;
        }
    }
}
