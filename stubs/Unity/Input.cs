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
        static readonly List<string> drawn = new List<string>();
        static List<string> lastButtons = new List<string>();
        static string queuedClick, click;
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
        /// </summary>
        public static void Click(string label) => queuedClick = label;

        /// <summary>Texts of the GUI buttons drawn in the previous frame, in drawing order.</summary>
        public static IReadOnlyList<string> LastButtons => lastButtons;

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

        internal static bool Button(string text)
        {
            // Buttons count in the Repaint pass only, so each is listed and can fire once per frame.
            if (Event.current != null && Event.current.type != EventType.Repaint) return false;
            drawn.Add(text ?? "");
            if (click == null || !GUI.enabled || text == null || text.IndexOf(click, StringComparison.OrdinalIgnoreCase) < 0) return false;
            click = null;
            return true;
        }

        static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(queued);
            queued.Clear();
            click = queuedClick;
            queuedClick = null;
            frameDelta = MouseDelta;
            frameScroll = Scroll;
            MouseDelta = Vector2.zero;
            Scroll = Vector2.zero;
            drawn.Clear();
        }

        static void EndFrame()
        {
            down.Clear();
            click = null;
            frameDelta = Vector2.zero;
            frameScroll = Vector2.zero;
            lastButtons = new List<string>(drawn);
            drawn.Clear();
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
