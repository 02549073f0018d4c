// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// The frame loop (StubEngine), coroutines and yield instructions, Time, Application, Debug, Resources,
// attributes and the IMGUI Event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Drives the stand-in engine: the host program calls RunFrame/RunFrames instead of Unity's player loop.</summary>
    public static class StubEngine
    {
        /// <summary>Seconds each frame advances Time by (default 1/60 s).</summary>
        public static float FrameStep { get; set; } = 1f / 60f;
        /// <summary>Raised after Time advanced, before any Start/Update of the frame.</summary>
        public static event Action FrameStarted;
        /// <summary>Raised after end-of-frame coroutines and pending destroys.</summary>
        public static event Action FrameEnded;

        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> s_PendingDestroy = new List<(Object, double)>();

        internal static void ScheduleDestroy(Object obj, double at) => s_PendingDestroy.Add((obj, at));

        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static int ExecutionOrder(Type t)
        {
            lock (s_Order)
            {
                if (!s_Order.TryGetValue(t, out int o))
                    s_Order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                return o;
            }
        }
        static MonoBehaviour[] Ordered() => MonoBehaviour.s_Behaviours.ToArray().OrderBy(b => ExecutionOrder(b.GetType())).ToArray();

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, OnGUI (ScrollWheel when the wheel turned, Layout, Repaint), end-of-frame coroutines, destroys.</summary>
        public static void RunFrame()
        {
            Time.Advance(FrameStep);
            FrameStarted?.Invoke();
            MonoBehaviour[] all = Ordered();
            foreach (MonoBehaviour b in all)
                if (b.m_Live && !b.m_Started) { b.m_Started = true; b.SendStubMessage("Start"); }
            foreach (MonoBehaviour b in all)
                if (b.m_Live && b.m_Started) b.SendStubMessage("Update");
            RunCoroutines(false);
            foreach (MonoBehaviour b in all)
                if (b.m_Live && b.m_Started) b.SendStubMessage("LateUpdate");
            MonoBehaviour[] gui = all.Where(b => b.HasMessage("OnGUI")).ToArray();
            // A wheel turn this frame is a ScrollWheel event first; 120 units (one notch) are 3 lines, positive delta.y is down.
            Vector2 wheel = StubInput.frameScroll;
            var wheelEvent = new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -wheel.y / 40f) };
            EventType[] passes = wheel.y != 0f ? new[] { EventType.ScrollWheel, EventType.Layout, EventType.Repaint }
                                               : new[] { EventType.Layout, EventType.Repaint };
            foreach (EventType type in passes)
                foreach (MonoBehaviour b in gui)
                    if (b.m_Live && b.m_Started)
                    {
                        Event.current = type == EventType.ScrollWheel ? wheelEvent : new Event { type = type };
                        b.SendStubMessage("OnGUI");
                    }
            Event.current = null;
            RunCoroutines(true);
            foreach (var p in s_PendingDestroy.ToArray())
            {
                if (p.at > Time.s_Time + 1e-6) continue;
                s_PendingDestroy.Remove(p);
                if (p.obj) p.obj.DestroyNow();
            }
            FrameEnded?.Invoke();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) RunFrame();
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (c.Ready(endOfFrame)) c.Step();
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        /// <summary>Sends OnApplicationQuit to every live behaviour.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Ordered()) if (b.m_Awoken && !b.m_Destroyed) b.SendStubMessage("OnApplicationQuit");
        }

        /// <summary>Destroys every object (with OnDisable/OnDestroy), resets Time, coroutines and scenes.</summary>
        public static void Reset()
        {
            foreach (GameObject g in Object.s_All.OfType<GameObject>().Where(g => g.m_Transform.m_Parent == null).ToArray())
                if (!g.m_Destroyed) g.DestroyNow();
            foreach (Object o in Object.s_All.ToArray()) o.MarkDestroyed();
            Object.s_All.Clear();
            MonoBehaviour.s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_PendingDestroy.Clear();
            Event.current = null;
            Time.Reset();
            SceneManager.Reset();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
    }

    /// <summary>A running coroutine: a stack of iterators (nested IEnumerators run inline) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        double m_ResumeAt;
        int m_LastStepFrame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }

        internal void Stop()
        {
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (m_Done) return false;
            if (!m_Owner || !m_Owner.gameObject.activeInHierarchy) { Stop(); return false; }
            if (m_Wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || m_LastStepFrame == Time.frameCount) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _: return Time.s_Time + 1e-6 >= m_ResumeAt;
                case WaitUntil w: return w.m_Predicate();
                case Coroutine c: return c.m_Done;
                default: return true;
            }
        }

        internal void Step()
        {
            m_LastStepFrame = Time.frameCount;
            while (!m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { m_Stack.Push(nested); continue; }
                if (cur is Coroutine c && c.m_Done) continue;
                m_Wait = cur;
                if (cur is WaitForSeconds ws) m_ResumeAt = Time.s_Time + ws.m_Seconds;
                return;
            }
        }
    }

    public static class Time
    {
        internal static double s_Time;
        public static int frameCount { get; private set; }
        public static float time => (float)s_Time;
        public static float unscaledTime => (float)s_Time;
        /// <summary>Follows the frame clock (not the wall clock), so waits measured with it end after the matching number of frames.</summary>
        public static float realtimeSinceStartup => (float)s_Time;
        public static float deltaTime => StubEngine.FrameStep;
        internal static void Advance(float step) { frameCount++; s_Time += step; }
        internal static void Reset() { frameCount = 0; s_Time = 0; }
    }

    public static class Application
    {
        static string s_PersistentDataPath;
        /// <summary>Settable by the host program; defaults to a folder under the temp directory. Created on first read.</summary>
        public static string persistentDataPath
        {
            get
            {
                s_PersistentDataPath ??= Path.Combine(Path.GetTempPath(), "UnityStub", "persistent");
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            set => s_PersistentDataPath = value;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }

    public static class Resources
    {
        /// <summary>Every live object of type T, including inactive GameObjects' components, assets and ScriptableObjects.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum EventType { ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        /// <summary>The event being processed by OnGUI (set by the frame loop; null outside OnGUI).</summary>
        public static Event current { get; set; }
        public EventType type { get; set; }
        /// <summary>For ScrollWheel: the wheel turn in lines (positive y = down).</summary>
        public Vector2 delta { get; set; }
        /// <summary>Marks the event taken, so nothing else acts on it.</summary>
        public void Use() => type = EventType.Used;
    }
}
