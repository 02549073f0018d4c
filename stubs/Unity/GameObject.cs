// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// GameObject: components, activation (Awake/OnEnable/OnDisable), hierarchy search, tags, layers, scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_SceneHandle = SceneManager.ActiveHandle;
            m_Transform = new Transform();
            Attach(m_Transform);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.s_Behaviours.Add(mb);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer in this stub, unlike Unity, which takes only layers 0 to
        /// 31 and reports an error otherwise.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public Scene scene => new Scene(m_Transform.root.gameObject.m_SceneHandle);

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshActiveTree();
        }
        // Brings every component of this subtree in line with its active state (Awake, OnEnable, OnDisable).
        internal void RefreshActiveTree()
        {
            if (m_Destroyed) return;
            foreach (Component c in m_Components.ToArray()) c.RefreshLife();
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.m_GameObject.RefreshActiveTree();
        }

        // ---------- components ----------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Components named by RequireComponent on the new type are not added in this stub, unlike
        /// Unity, which adds them along with it.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_Transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            c.RefreshLife();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                    if (t.Name == type || t.FullName == type) return c;
            return null;
        }
        public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(type, includeInactive, list, true);
            return list.Count > 0 ? list[0] : null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(typeof(T), includeInactive, list, false);
            return list.Cast<T>().ToArray();
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(type, includeInactive, list, false);
            return list.ToArray();
        }
        void Collect(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) { into.Add(c); if (firstOnly) return; }
            foreach (Transform child in m_Transform.m_Children)
            {
                child.m_GameObject.Collect(type, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                Component c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        // ---------- find ----------
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject g in Live().OfType<GameObject>())
                {
                    if (g.m_Transform.m_Parent != null || g.name != rootName) continue;
                    Transform t = slash < 0 ? g.m_Transform : g.m_Transform.Find(path.Substring(slash + 1));
                    if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (GameObject g in Live().OfType<GameObject>())
                if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        // ---------- destroy ----------
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Transform parent = m_Transform.m_Parent;
            DestroyTree();
            parent?.m_Children.Remove(m_Transform);
        }
        void DestroyTree()
        {
            foreach (Component c in m_Components.ToArray()) c.DestroyComponentNow();
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyTree();
            MarkDestroyed();
        }
    }
}
