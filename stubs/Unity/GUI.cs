// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// Immediate-mode GUI: nothing is drawn; buttons answer StubInput.Click and are listed in StubInput.LastButtons.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum CursorLockMode { None, Locked }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent("");
        public string text { get; set; }
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        /// <summary>0 means the font's default size.</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = Copy(other.padding); border = Copy(other.border); margin = Copy(other.margin);
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // Glyph metrics: Latin about half an em wide, Hangul/CJK a full em; lines 1.2 em apart.
        float Size => fontSize > 0 ? fontSize : 13f;
        float LineHeight => MathF.Ceiling(Size * 1.2f);
        float TextWidth(string s)
        {
            float w = 0f;
            foreach (char ch in s) w += ch >= 0x1100 ? Size : Size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f);
            return w;
        }

        /// <summary>Size of the content on one line per '\n', padding included.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            float w = 0f;
            foreach (string line in lines) w = MathF.Max(w, TextWidth(line));
            return new Vector2(MathF.Ceiling(w) + padding.left + padding.right, lines.Length * LineHeight + padding.top + padding.bottom);
        }

        /// <summary>Height of the content at the given width, wrapping lines when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float avail = width - padding.left - padding.right;
            int count = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
                count += wordWrap && avail > 0f ? Math.Max(1, (int)MathF.Ceiling(TextWidth(line) / avail)) : 1;
            return count * LineHeight + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, padding = new RectOffset(4, 4, 4, 4), normal = { textColor = Color.white } };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 2, 2), normal = { textColor = Color.white } };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => StubInput.Text(text, ScreenRect(position));
        public static void Box(Rect position, string text, GUIStyle style) => StubInput.Text(text, ScreenRect(position));
        public static void Box(Rect position, GUIContent content) => StubInput.Text(content?.text, ScreenRect(position));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => StubInput.Text(content?.text, ScreenRect(position));
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        /// <summary>True once, in the Repaint pass, when StubInput.Click named this button.</summary>
        public static bool Button(Rect position, string text, GUIStyle style) => StubInput.Button(text, ScreenRect(position));

        /// <summary>The value, or the one StubInput.Slide gave for the next frame's first enabled slider, kept in range.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => Math.Clamp(StubInput.Slider(value), MathF.Min(leftValue, rightValue), MathF.Max(leftValue, rightValue));

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => HorizontalSlider(position, value, leftValue, rightValue);

        // Groups and scroll views move the origin of what is drawn inside them and clip it to their visible screen area.
        static readonly Stack<(Vector2 origin, Rect clip)> areas = new Stack<(Vector2, Rect)>();
        static Vector2 origin;
        static Rect clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);

        public static void BeginGroup(Rect position) => Enter(position, Vector2.zero);
        public static void EndGroup() => Leave();

        /// <summary>Returns the scroll position, moved by a ScrollWheel event (20 px a line), kept inside the scrollable range of viewRect.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            float room = MathF.Max(0f, viewRect.height - position.height);
            // The stand-in has no pointer: it is taken to rest over the first scroll view drawn that has room to scroll.
            bool wheel = Event.current != null && Event.current.type == EventType.ScrollWheel && room > 0f;
            if (wheel) scrollPosition.y += Event.current.delta.y * 20f;
            var scroll = new Vector2(Math.Clamp(scrollPosition.x, 0f, MathF.Max(0f, viewRect.width - position.width)),
                                     Math.Clamp(scrollPosition.y, 0f, room));
            if (wheel) Event.current.Use();
            Enter(position, scroll);
            return scroll;
        }

        public static void EndScrollView() => Leave();

        static void Enter(Rect position, Vector2 scroll)
        {
            areas.Push((origin, clip));
            Rect r = ScreenRect(position);
            clip = new Rect(r.x, r.y, r.width, r.height);
            origin = new Vector2(origin.x + position.x - scroll.x, origin.y + position.y - scroll.y);
        }

        static void Leave() { if (areas.Count > 0) (origin, clip) = areas.Pop(); }

        /// <summary>Forgets unbalanced groups at the start of a frame.</summary>
        internal static void ResetAreas() { areas.Clear(); origin = Vector2.zero; clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f); }

        /// <summary>Where a rect of the current group lands on screen (through GUI.matrix), cut to the visible area.</summary>
        internal static Rect ScreenRect(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + origin.x, r.y + origin.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + origin.x, r.yMax + origin.y, 0f));
            float x0 = MathF.Max(MathF.Min(a.x, b.x), clip.xMin), y0 = MathF.Max(MathF.Min(a.y, b.y), clip.yMin);
            float x1 = MathF.Min(MathF.Max(a.x, b.x), clip.xMax), y1 = MathF.Min(MathF.Max(a.y, b.y), clip.yMax);
            return new Rect(x0, y0, MathF.Max(0f, x1 - x0), MathF.Max(0f, y1 - y0));
        }
    }

    public static class GUIUtility
    {
        /// <summary>Turns GUI.matrix by angle degrees around the screen point pivotPoint.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
