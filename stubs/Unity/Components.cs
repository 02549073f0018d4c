// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// Component, Behaviour, MonoBehaviour (messages found by reflection, coroutines) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

        // Called after AddComponent, Instantiate, SetActive and reparenting; MonoBehaviour runs its messages here.
        internal virtual void RefreshLife() { }
        // Clears per-instance runtime state on a fresh clone made by Instantiate.
        internal virtual void ResetForClone() { }
        // Destruction of one component (OnDisable/OnDestroy for behaviours); the caller unlinks it.
        internal virtual void DestroyComponentNow() { MarkDestroyed(); }
        internal override void DestroyNow()
        {
            if (this is Transform) { Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead."); return; }
            DestroyComponentNow();
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; RefreshLife(); }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Every live MonoBehaviour, in creation order.
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal bool m_Awoken, m_Live, m_Started;
        internal List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal override void ResetForClone()
        {
            m_Awoken = m_Live = m_Started = false;
            m_Coroutines = new List<Coroutine>();
        }

        internal override void RefreshLife()
        {
            if (m_Destroyed || m_GameObject == null) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                SendStubMessage("Awake");
                if (m_Destroyed) return;
                active = m_GameObject.activeInHierarchy;
            }
            bool live = active && m_Enabled && m_Awoken;
            if (live && !m_Live) { m_Live = true; SendStubMessage("OnEnable"); }
            else if (!live && m_Live)
            {
                m_Live = false;
                if (!active) StopAllCoroutines();
                SendStubMessage("OnDisable");
            }
        }

        internal override void DestroyComponentNow()
        {
            if (m_Destroyed) return;
            if (m_Live) { m_Live = false; SendStubMessage("OnDisable"); }
            StopAllCoroutines();
            if (m_Awoken) SendStubMessage("OnDestroy");
            s_Behaviours.Remove(this);
            MarkDestroyed();
        }

        // ---------- messages ----------
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMessage(Type type, string name, Type[] args = null)
        {
            args ??= Type.EmptyTypes;
            var key = (type, name + "/" + string.Join(",", Array.ConvertAll(args, a => a.FullName)));
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue(key, out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                s_Messages[key] = m;
                return m;
            }
        }
        internal bool HasMessage(string name) => FindMessage(GetType(), name) != null;

        // Calls a Unity message on this behaviour if it defines one; exceptions are logged, as Unity does.
        // Other engine stand-ins (physics triggers) can call this with arguments, e.g. ("OnTriggerEnter", collider).
        internal void SendStubMessage(string name, params object[] args)
        {
            Type[] types = args.Length == 0 ? Type.EmptyTypes : Array.ConvertAll(args, a => a?.GetType() ?? typeof(object));
            MethodInfo m = FindMessage(GetType(), name, types);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, args);
                if (r is IEnumerator e && name == "Start") StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        // ---------- coroutines ----------
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            StubEngine.s_Coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (string msg in new[] { "Awake", "OnEnable" })
            {
                MethodInfo m = null;
                for (Type t = type; t != null && t != typeof(ScriptableObject) && m == null; t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                try { m?.Invoke(so, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
            return so;
        }
    }
}
