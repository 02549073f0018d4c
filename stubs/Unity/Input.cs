// Stand-in for the Unity engine (UnityEngine, UnityEngine.InputSystem): plain working replacement for running the plug-in outside the game.
// Keys, clicks and mouse motion come from the host program through UnityEngine.StubInput.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Escape = 27, B = 98, R = 114, X = 120 }

    /// <summary>Legacy input manager, answered from StubInput.</summary>
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StubInput.IsDown(key.ToString());
        public static bool GetMouseButtonDown(int button) => StubInput.IsDown("mouse" + button);
    }

    /// <summary>
    /// The host's input for the stand-in engine. What is given between frames applies to the next frame only.
    /// Key names are case-insensitive and a trailing "Key" is dropped, so "e", "E" and "eKey" are the same key;
    /// "space", "escape", "mouse0" (left button) and input action names (e.g. "BuildMode") work the same way.
    /// </summary>
    public static class StubInput
    {
        static readonly HashSet<string> queued = new HashSet<string>();
        static readonly HashSet<string> down = new HashSet<string>();
        static readonly List<(string text, Rect rect)> drawn = new List<(string, Rect)>(), texts = new List<(string, Rect)>();
        static List<(string text, Rect rect)> lastDrawn = new List<(string, Rect)>(), lastTexts = new List<(string, Rect)>();
        static List<string> lastButtons = new List<string>();
        static string queuedClick, click;
        static Vector2? queuedPoint, point;
        static float? queuedSlide, slide;
        internal static Vector2 frameDelta, frameScroll;

        static StubInput()
        {
            StubEngine.FrameStarted += BeginFrame;
            StubEngine.FrameEnded += EndFrame;
        }

        /// <summary>The key (or action) counts as pressed this frame during the next frame only.</summary>
        public static void Press(string key) => queued.Add(Name(key));

        /// <summary>
        /// The first GUI.Button of the next frame whose text contains label (case-insensitive) returns true, once.
        /// When no button of the previous frame has that text, the click lands where a label or box with that text
        /// (exact first, else containing it) was drawn over a button, and the first enabled button there returns true.
        /// </summary>
        public static void Click(string label)
        {
            queuedClick = label;
            queuedPoint = null;
            // "#N" clicks the N-th button of the previous frame (as LastButtons lists a button with no text at all).
            if (label != null && label.StartsWith("#", StringComparison.Ordinal) && int.TryParse(label.Substring(1), out int n)
                && n >= 1 && n <= lastDrawn.Count)
            {
                queuedClick = null;
                queuedPoint = lastDrawn[n - 1].rect.center;
                return;
            }
            if (label == null || lastDrawn.Exists(b => Has(b.text, label))) return;
            foreach (bool exact in new[] { true, false })
                foreach (var t in lastTexts)
                    if ((exact ? string.Equals(t.text.Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase) : Has(t.text, label))
                        && lastDrawn.Exists(b => b.rect.Contains(t.rect.center)))
                    {
                        queuedPoint = t.rect.center;
                        return;
                    }
        }

        /// <summary>The first enabled GUI.HorizontalSlider of the next frame is dragged to value.</summary>
        public static void Slide(float value) => queuedSlide = value;

        /// <summary>
        /// Texts of the GUI buttons drawn in the previous frame, in drawing order; a button without text is shown by the
        /// labels drawn over it, or as "#N" (its place in the list) when there are none.
        /// </summary>
        public static IReadOnlyList<string> LastButtons => lastButtons;

        /// <summary>Texts of the GUI labels drawn in the previous frame (what is on screen), in drawing order.</summary>
        public static IReadOnlyList<string> LastLabels => lastTexts.ConvertAll(t => t.text);

        /// <summary>Mouse.current.delta during the next frame (then zero again).</summary>
        public static Vector2 MouseDelta { get; set; }

        /// <summary>Mouse.current.scroll during the next frame (then zero again).</summary>
        public static Vector2 Scroll { get; set; }

        internal static bool IsDown(string key) => down.Contains(Name(key));

        static string Name(string key)
        {
            string k = (key ?? "").Trim().ToLowerInvariant();
            return k.Length > 3 && k.EndsWith("key", StringComparison.Ordinal) ? k.Substring(0, k.Length - 3) : k;
        }

        static bool Has(string text, string part) => text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        internal static bool Button(string text, Rect screen)
        {
            // Buttons count in the Repaint pass only, so each is listed and can fire once per frame.
            if (Event.current != null && Event.current.type != EventType.Repaint) return false;
            drawn.Add((text ?? "", screen));
            if (!GUI.enabled || !(point.HasValue ? screen.Contains(point.Value) : click != null && Has(text, click))) return false;
            click = null;
            point = null;
            return true;
        }

        internal static void Text(string text, Rect screen)
        {
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            if (!string.IsNullOrEmpty(text) && screen.width > 0f && screen.height > 0f) texts.Add((text, screen));
        }

        internal static float Slider(float value)
        {
            if (Event.current != null && Event.current.type != EventType.Repaint || !GUI.enabled || !slide.HasValue) return value;
            value = slide.Value;
            slide = null;
            return value;
        }

        static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(queued);
            queued.Clear();
            click = queuedClick;
            queuedClick = null;
            point = queuedPoint;
            queuedPoint = null;
            slide = queuedSlide;
            queuedSlide = null;
            GUI.ResetAreas();
            frameDelta = MouseDelta;
            frameScroll = Scroll;
            MouseDelta = Vector2.zero;
            Scroll = Vector2.zero;
            drawn.Clear();
            texts.Clear();
        }

        static void EndFrame()
        {
            down.Clear();
            click = null;
            point = null;
            slide = null;
            frameDelta = Vector2.zero;
            frameScroll = Vector2.zero;
            lastButtons = new List<string>();
            foreach (var b in drawn)
            {
                string shown = b.text.Length > 0 ? b.text
                    : string.Join(" ", texts.FindAll(t => b.rect.Contains(t.rect.center)).ConvertAll(t => t.text));
                lastButtons.Add(shown.Length > 0 ? shown : "#" + (lastButtons.Count + 1));
            }
            lastDrawn = new List<(string, Rect)>(drawn);
            lastTexts = new List<(string, Rect)>(texts);
            drawn.Clear();
            texts.Clear();
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        readonly string key;
        internal ButtonControl(string key) { this.key = key; }
        public bool wasPressedThisFrame => StubInput.IsDown(key);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string key) : base(key) { }
    }

    public class Vector2Control
    {
        readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read) { this.read = read; }
        public Vector2 ReadValue() => read();
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl bKey { get; } = new KeyControl("b");
        public KeyControl cKey { get; } = new KeyControl("c");
        public KeyControl eKey { get; } = new KeyControl("e");
        public KeyControl rKey { get; } = new KeyControl("r");
        public KeyControl vKey { get; } = new KeyControl("v");
        public KeyControl wKey { get; } = new KeyControl("w");
        public KeyControl xKey { get; } = new KeyControl("x");
        public KeyControl spaceKey { get; } = new KeyControl("space");
        public KeyControl escapeKey { get; } = new KeyControl("escape");
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control delta { get; } = new Vector2Control(() => StubInput.frameDelta);
        public Vector2Control scroll { get; } = new Vector2Control(() => StubInput.frameScroll);
    }

    public class InputAction
    {
        public string name { get; }
        public InputAction(string name) { this.name = name; }
        /// <summary>True in the frame after StubInput.Press(name).</summary>
        public bool triggered => StubInput.IsDown(name);

        public struct CallbackContext
        {
            public bool performed { get; set; }
        }
    }

    /// <summary>The game's action set; an action is made the first time it is looked up by name.</summary>
    public class InputActionAsset
    {
        readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>(StringComparer.OrdinalIgnoreCase);

        public InputAction FindAction(string actionNameOrId)
        {
            if (!actions.TryGetValue(actionNameOrId, out InputAction a)) actions[actionNameOrId] = a = new InputAction(actionNameOrId);
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Present because the plug-in imports the namespace; no type of it is used.
    internal static class NamespaceAnchor { }
}
