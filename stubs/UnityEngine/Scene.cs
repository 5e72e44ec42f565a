// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) and UnityEngine.Events
// (UnityEvent, UnityAction). A scene load destroys every object not marked DontDestroyOnLoad, then raises sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroyHandle = -1;
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => SceneManager.NameOf(m_Handle);
        public string path => m_Handle == DontDestroyHandle || name == null ? "" : "Assets/Scenes/" + name + ".unity";
        public bool isLoaded => IsValid();
        public bool IsValid() => m_Handle != 0 && SceneManager.NameOf(m_Handle) != null;
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>(); int h = m_Handle;
            foreach (var g in Object.Live<GameObject>(true)) if (g.transform.parent == null && g.scene.m_Handle == h) l.Add(g);
            return l.ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal static int s_ActiveHandle = 1, s_NextHandle = 2;
        internal static float s_LoadTime;
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { 1, "Main" }, { Scene.DontDestroyHandle, "DontDestroyOnLoad" } };
        internal static readonly Dictionary<string, int> s_BuildIndex = new Dictionary<string, int>();
        static readonly List<KeyValuePair<string, LoadSceneMode>> s_Pending = new List<KeyValuePair<string, LoadSceneMode>>();
        internal static string NameOf(int h) => s_Names.TryGetValue(h, out var n) ? n : null;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(s_ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) { foreach (var kv in s_BuildIndex) if (kv.Value == sceneBuildIndex) { LoadScene(kv.Key); return; } LoadScene("Scene" + sceneBuildIndex); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Inside a frame the load completes at the end of that frame, as in the engine; outside a frame, at once.
            if (EngineLoop.InFrame) s_Pending.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode)); else DoLoad(sceneName, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { var op = new AsyncOperation(); LoadScene(sceneName, mode); return op; }

        internal static void RunPendingLoad()
        {
            while (s_Pending.Count > 0) { var p = s_Pending[0]; s_Pending.RemoveAt(0); DoLoad(p.Key, p.Value); }
        }
        static void DoLoad(string sceneName, LoadSceneMode mode)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Object.Live<GameObject>(true))
                    if (g.transform.parent == null && !g.m_DontDestroy && !g.m_Destroyed) EngineLoop.DestroyNow(g);
                s_Names.Remove(old.handle);
                sceneUnloaded?.Invoke(old);
            }
            int h = s_NextHandle++; s_Names[h] = sceneName;
            if (!s_BuildIndex.ContainsKey(sceneName)) s_BuildIndex[sceneName] = s_BuildIndex.Count;
            var scene = new Scene(h);
            if (mode == LoadSceneMode.Single) { s_ActiveHandle = h; s_LoadTime = Time.time; }
            sceneLoaded?.Invoke(scene, mode);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, scene);
        }
        internal static void ResetAll()
        {
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; s_Pending.Clear();
            s_Names.Clear(); s_Names[1] = "Main"; s_Names[Scene.DontDestroyHandle] = "DontDestroyOnLoad"; s_ActiveHandle = 1; s_NextHandle = 2; s_LoadTime = 0f; s_BuildIndex.Clear();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => "";
        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public UnityEvent() { }
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in m_Calls.ToArray()) c(arg0); }
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> m_Calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 arg0, T1 arg1) { foreach (var c in m_Calls.ToArray()) c(arg0, arg1); }
    }
}
