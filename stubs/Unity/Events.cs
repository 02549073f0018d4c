// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// UnityEngine.Events: runtime listeners only (no persistent, inspector-set calls).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] List<UnityAction> m_Calls;
        public void AddListener(UnityAction call) => (m_Calls ??= new List<UnityAction>()).Add(call);
        /// <summary>
        /// Removes only the first matching entry of a listener added more than once, unlike Unity,
        /// which removes every matching one.
        /// </summary>
        public void RemoveListener(UnityAction call) => m_Calls?.Remove(call);
        public void RemoveAllListeners() => m_Calls?.Clear();
        public void Invoke()
        {
            if (m_Calls == null) return;
            foreach (UnityAction a in m_Calls.ToArray()) a();
        }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] List<UnityAction<T0>> m_Calls;
        public void AddListener(UnityAction<T0> call) => (m_Calls ??= new List<UnityAction<T0>>()).Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls?.Remove(call);
        public void RemoveAllListeners() => m_Calls?.Clear();
        public void Invoke(T0 arg0)
        {
            if (m_Calls == null) return;
            foreach (UnityAction<T0> a in m_Calls.ToArray()) a(arg0);
        }
    }
}
