// Stand-in for the Unity engine (no rendering): scenes; loading one destroys the roots not kept by DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    static class Scenes
    {
        internal const int AssetHandle = 0, DontDestroyHandle = 1;
        internal static int ActiveHandle = 2;
        internal static double s_loadTime;
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string> { { 1, "DontDestroyOnLoad" }, { 2, "" } };
        static string s_pending;

        internal static void Queue(string name) { s_pending = name; }
        internal static void RunPendingLoad() { if (s_pending != null) { string n = s_pending; s_pending = null; Load(n); } }

        internal static void Load(string name)
        {
            Scene old = new Scene(ActiveHandle);
            foreach (Object o in new List<Object>(Object.Live))
                if (o is GameObject g && !g.m_destroyed && g.m_transform.m_parent == null && g.m_scene >= 2) g.DestroyNow();
            Names.Remove(ActiveHandle);
            ActiveHandle++;
            Names[ActiveHandle] = name;
            s_loadTime = Time.s_time;
            SceneManager.RaiseUnloaded(old);
            if (EngineLoop.SceneBuilders.TryGetValue(name, out Action build)) build();
            SceneManager.RaiseLoaded(new Scene(ActiveHandle));
        }
        internal static void ResetScenes() { s_pending = null; Names.Remove(ActiveHandle); ActiveHandle = 2; Names[2] = ""; s_loadTime = 0; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => Scenes.Names.TryGetValue(m_Handle, out string n) ? n : null;
        public bool isLoaded => m_Handle >= 1 && Scenes.Names.ContainsKey(m_Handle);
        public bool IsValid() { return isLoaded; }
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (GameObject g in Object.Find(typeof(GameObject), true)) if (g.m_scene == m_Handle && g.m_transform.m_parent == null) l.Add(g);
            return l.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public override bool Equals(object o) { return o is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static Scene GetActiveScene() { return new Scene(Scenes.ActiveHandle); }
        public static void LoadScene(string sceneName) { Scenes.Queue(sceneName); }
        /// <summary>
        /// The mode argument is ignored, so an Additive load still destroys the current scene's
        /// roots as a Single load does, unlike Unity, which keeps the loaded scenes on an Additive
        /// load.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Scenes.Queue(sceneName); }
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            Scenes.Queue(sceneName);
            AsyncOperation.s_pending.Add(op);
            return op;
        }
        /// <summary>
        /// sceneLoaded always reports LoadSceneMode.Single, whatever mode the caller asked for,
        /// unlike Unity, which passes the mode the scene was loaded with.
        /// </summary>
        internal static void RaiseLoaded(Scene s) { sceneLoaded?.Invoke(s, LoadSceneMode.Single); }
        internal static void RaiseUnloaded(Scene s) { sceneUnloaded?.Invoke(s); }
    }
}
