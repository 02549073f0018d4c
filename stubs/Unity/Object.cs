// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// UnityEngine.Object: identity, fake-null after destruction, Instantiate (deep clone), Destroy, Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Every object gets a rising ID and joins one shared list when constructed, and the Find
    /// queries read a snapshot of that list that skips destroyed entries. Instantiate first copies
    /// a GameObject tree while filling a map from each original to its clone, and then rewrites the
    /// copied component fields through that map. HideFlags holds only None and HideAndDontSave,
    /// where Unity also defines HideInHierarchy, HideInInspector, DontSave and other flags.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        static int s_NextId, s_DeadCount;
        // Every live object, in creation order.
        internal static readonly List<Object> s_All = new List<Object>();
        internal int m_InstanceId;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object() { Register(); }
        void Register() { m_InstanceId = ++s_NextId; s_All.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) { m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceId;

        // ---------- Destroy ----------
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            StubEngine.ScheduleDestroy(obj, Time.s_Time + t);
        }
        /// <summary>
        /// allowDestroyingAssets is ignored, so any live object is destroyed at once. Unity instead
        /// refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { MarkDestroyed(); }
        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            // Dead entries are dropped in batches; every reader skips destroyed objects.
            if (++s_DeadCount > 256 && s_DeadCount > s_All.Count / 4) { s_All.RemoveAll(o => o.m_Destroyed); s_DeadCount = 0; }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_SceneHandle = SceneManager.DontDestroyHandle;
        }

        // ---------- Find ----------
        internal static IEnumerable<Object> Live() => s_All.ToArray().Where(o => !o.m_Destroyed);
        static bool ActiveForFind(Object o)
        {
            if (o is Component c) return c.gameObject.activeInHierarchy;
            if (o is GameObject g) return g.activeInHierarchy;
            return true;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => Live().OfType<T>().Where(o => includeInactive || ActiveForFind(o)).ToArray();
        public static Object[] FindObjectsOfType(Type type)
            => Live().Where(o => type.IsInstanceOfType(o) && ActiveForFind(o)).ToArray();

        // ---------- Instantiate ----------
        public static T Instantiate<T>(T original) where T : Object => (T)CloneRoot(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneRoot(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneRoot(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneRoot(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneRoot(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => CloneRoot(original, null, false, null, null);

        // Plain copy of a non-GameObject object (assets, ScriptableObjects). Rendering stand-ins may override
        // to copy their own collections.
        internal virtual Object StubClone()
        {
            Object c = (Object)MemberwiseClone();
            c.m_Destroyed = false;
            c.Register();
            return c;
        }

        static Object CloneRoot(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.StubClone();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Value is Component c && !(c is Transform)) Remap(c, pair.Key, map);
            Transform t = clone.transform;
            Transform st = srcGo.transform;
            if (parent != null) t.SetParentCore(parent, worldStays);
            else if (!pos.HasValue && st.m_Parent != null) { pos = st.position; rot = st.rotation; t.m_LocalScale = st.lossyScale; }
            if (pos.HasValue) t.SetPositionAndRotation(pos.Value, rot.Value);
            clone.RefreshActiveTree();
            return original is Component oc ? (Object)map[oc] : clone;
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition; t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
            map[st] = t;
            foreach (Component sc in src.m_Components.ToArray())
            {
                if (sc is Transform || sc.m_Destroyed) continue;
                Component c = CloneComponent(sc);
                go.Attach(c);
                map[sc] = c;
            }
            foreach (Transform child in st.m_Children.ToArray())
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.m_Parent = t;
                t.m_Children.Add(cc.transform);
            }
            return go;
        }

        static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        // Engine components copy all their state; plug-in and game components get a fresh instance and
        // copies of their serialized fields, as Unity does.
        static Component CloneComponent(Component src)
        {
            Type type = src.GetType();
            Component c;
            if (type.Assembly == s_EngineAssembly)
            {
                c = (Component)src.MemberwiseClone();
                c.Register();
                c.m_Destroyed = false;
            }
            else
            {
                c = (Component)Activator.CreateInstance(type, true);
                foreach (FieldInfo f in SerializedFields(type)) f.SetValue(c, f.GetValue(src));
            }
            c.ResetForClone();
            return c;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Serialized = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Serialized)
            {
                if (s_Serialized.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t.Assembly != s_EngineAssembly && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (JsonUtility.IsSerializedField(f) && JsonUtility.Supported(f.FieldType, true)) list.Add(f);
                return s_Serialized[type] = list.ToArray();
            }
        }

        static void Remap(Component c, object src, Dictionary<object, object> map)
        {
            bool engine = c.GetType().Assembly == s_EngineAssembly;
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && t.Assembly == s_EngineAssembly) return;
                    object v = f.GetValue(c);
                    if (v == null || v is string || v.GetType().IsPrimitive) continue;
                    if (!engine && !(JsonUtility.IsSerializedField(f) && JsonUtility.Supported(f.FieldType, true))) continue;
                    object nv = CopyValue(v, map, engine, 0);
                    if (!ReferenceEquals(nv, v)) f.SetValue(c, nv);
                }
        }

        // Remaps references into the cloned hierarchy and copies lists and arrays so the clone does not share
        // them with the original; for plug-in components also copies serializable plain objects.
        static object CopyValue(object v, Dictionary<object, object> map, bool refsOnly, int depth)
        {
            if (v == null || v is string || depth > 8) return v;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            if (v is Array arr)
            {
                var na = (Array)arr.Clone();
                for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(na.GetValue(i), map, refsOnly, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, refsOnly, depth + 1));
                return nl;
            }
            if (refsOnly || t.IsValueType || !JsonUtility.SerializableType(t)) return v;
            object copy = RuntimeHelpers.GetUninitializedObject(t);
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!JsonUtility.NotSerialized(f)) f.SetValue(copy, CopyValue(f.GetValue(v), map, false, depth + 1));
            return copy;
        }
    }
}
