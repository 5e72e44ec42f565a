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
        public bool IsValid() => m_Handle != 0 && SceneManager.NameOf(m_Handle) != null;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal static int s_ActiveHandle = 1, s_NextHandle = 2;
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { 1, "Main" }, { Scene.DontDestroyHandle, "DontDestroyOnLoad" } };
        internal static readonly Dictionary<string, int> s_BuildIndex = new Dictionary<string, int>();
        static readonly List<KeyValuePair<string, LoadSceneMode>> s_Pending = new List<KeyValuePair<string, LoadSceneMode>>();
        internal static string NameOf(int h) => s_Names.TryGetValue(h, out var n) ? n : null;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(s_ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Inside a frame the load completes at the end of that frame, as in the engine; outside a frame, at once.
            if (EngineLoop.InFrame) s_Pending.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode)); else DoLoad(sceneName, mode);
        }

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
            }
            int h = s_NextHandle++; s_Names[h] = sceneName;
            // Any scene name loads here and gets the next free build index the first time it
            // loads, unlike Unity, which loads only scenes listed in the build settings, takes
            // their indices from that list, and logs an error for any other name.
            if (!s_BuildIndex.ContainsKey(sceneName)) s_BuildIndex[sceneName] = s_BuildIndex.Count;
            var scene = new Scene(h);
            if (mode == LoadSceneMode.Single) { s_ActiveHandle = h; }
            sceneLoaded?.Invoke(scene, mode);
        }
        internal static void ResetAll()
        {
            sceneLoaded = null; s_Pending.Clear();
            s_Names.Clear(); s_Names[1] = "Main"; s_Names[Scene.DontDestroyHandle] = "DontDestroyOnLoad"; s_ActiveHandle = 1; s_NextHandle = 2; s_BuildIndex.Clear();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => "";
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public UnityEvent() { }
        /// <summary>
        /// Invoke never calls anything in this stub, because no listener can be added to m_Calls,
        /// unlike Unity's UnityEvent, which runs the listeners added with AddListener.
        /// </summary>
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
    }
}
