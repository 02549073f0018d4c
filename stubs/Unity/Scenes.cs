// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// Scenes: a GameObject belongs to the scene that was active when it was created (or DontDestroyOnLoad).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal int handle => m_Handle;
        public string name => SceneManager.s_Scenes.TryGetValue(m_Handle, out var s) ? s.name : null;
        public bool isLoaded => SceneManager.s_Scenes.TryGetValue(m_Handle, out var s) && s.loaded;
        public bool IsValid() => SceneManager.s_Scenes.ContainsKey(m_Handle);
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class Info { public string name; public bool loaded; public bool announced; }
        internal static readonly Dictionary<int, Info> s_Scenes = new Dictionary<int, Info>();
        internal const int DontDestroyHandle = 1;
        internal static int ActiveHandle = 2;
        static int s_NextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() { Reset(); }

        internal static void Reset()
        {
            s_Scenes.Clear();
            s_Scenes[DontDestroyHandle] = new Info { name = "DontDestroyOnLoad", loaded = true };
            s_Scenes[2] = new Info { name = "SampleScene", loaded = true };
            ActiveHandle = 2;
            s_NextHandle = 3;
        }

        /// <summary>
        /// Host hook: announces that scene <paramref name="name"/> finished loading, then raises sceneLoaded. Single: the first call adopts the objects the host built beforehand into the
        /// scene; a later Single call unloads the previous active scene and destroys its objects (not DontDestroyOnLoad ones).
        /// Additive: the scene is added as loaded, the active scene stays.
        /// </summary>
        public static Scene RaiseSceneLoaded(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Scene old = new Scene(ActiveHandle);
            Info oldInfo = s_Scenes[ActiveHandle];
            Scene scene;
            if (mode == LoadSceneMode.Single && !oldInfo.announced)
            {
                oldInfo.name = name;
                oldInfo.announced = true;
                scene = old;
            }
            else
            {
                int h = s_NextHandle++;
                s_Scenes[h] = new Info { name = name, loaded = true, announced = true };
                scene = new Scene(h);
                if (mode == LoadSceneMode.Single)
                {
                    foreach (GameObject g in Object.Live().OfType<GameObject>().Where(g => g.m_Transform.m_Parent == null && g.m_SceneHandle == old.handle).ToArray())
                        g.DestroyNow();
                    oldInfo.loaded = false;
                    s_Scenes.Remove(old.handle);
                    ActiveHandle = h;
                }
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }
    }
}
