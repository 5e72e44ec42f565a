// Stand-in for Unity's player loop (not an engine API: EngineLoop is this stand-in's driver for the host and
// tests), plus Time, coroutines and yield instructions, Debug, Application, Random and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>Seconds per frame (and per fixed step): 1/50 s, one FixedUpdate per frame.</summary>
        public static float FrameDelta = 0.02f;
        /// <summary>Exceptions thrown by engine messages (they are logged and the frame goes on, as in the engine).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool InFrame { get; private set; }

        internal static readonly List<Object> s_Objects = new List<Object>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static float s_FixedAccum;

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void Frame()
        {
            InFrame = true;
            try
            {
                float dt = FrameDelta;
                Time.unscaledDeltaTime = dt; Time.deltaTime = dt * Time.timeScale;
                Time.unscaledTime += dt; Time.realtimeSinceStartup += dt; Time.time += Time.deltaTime; Time.frameCount++;
                Input.BeginFrame();
                Compact();
                RunStarts();
                s_FixedAccum += Time.deltaTime;
                int steps = 0;
                // Catch-up is capped at eight fixed steps per frame, with the leftover time kept
                // in the accumulator; Unity instead limits catch-up through Time.maximumDeltaTime.
                while (s_FixedAccum >= Time.fixedDeltaTime - 1e-6f && steps < 8 && Time.fixedDeltaTime > 0f)
                {
                    s_FixedAccum -= Time.fixedDeltaTime; steps++;
                    Time.inFixedTimeStep = true; Time.fixedTime += Time.fixedDeltaTime; Time.fixedUnscaledTime += Time.fixedDeltaTime;
                    float keep = Time.deltaTime; Time.deltaTime = Time.fixedDeltaTime;
                    Broadcast("FixedUpdate");
                    Physics.Step(Time.fixedDeltaTime);
                    Resume(Coroutine.Wait.FixedUpdate);
                    Time.deltaTime = keep; Time.inFixedTimeStep = false;
                }
                Broadcast("Update");
                Resume(Coroutine.Wait.Update);
                Broadcast("LateUpdate");
                Camera.RenderAll();
                Canvas.RaiseWillRender();
                Resume(Coroutine.Wait.EndOfFrame);
                // Due Destroy calls are carried out here, after cameras have rendered and
                // end-of-frame coroutines have run, whereas Unity completes pending destruction
                // after the update loop and before rendering.
                EndOfFrame();
                Input.EndFrame();
            }
            finally { InFrame = false; }
        }

        public static void Press(string keyName) => Input.Press(keyName);
        public static void Hold(string keyName, bool down) => Input.Hold(keyName, down);

        public static void Reset()
        {
            foreach (var o in s_Objects.ToArray()) if (o is GameObject g && !g.m_Destroyed && g.transform.m_Parent == null) DestroyNow(g);
            foreach (var o in s_Objects.ToArray()) o.m_Destroyed = true;
            s_Objects.Clear(); s_Behaviours.Clear(); s_PendingDestroy.Clear(); s_Coroutines.Clear(); Errors.Clear(); s_FixedAccum = 0f;
            Time.ResetAll(); Input.ResetAll(); Physics.ResetAll(); Camera.ResetAll(); Canvas.ResetAll(); Shader.ResetAll();
            SceneManagement.SceneManager.ResetAll(); Random.InitState(12345); RenderTexture.active = null; Graphics.Calls.Clear();
            Application.ResetAll();
        }

        static void Compact()
        {
            s_Objects.RemoveAll(o => o.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        static void RunStarts()
        {
            foreach (var b in s_Behaviours.ToArray()) if (!b.m_Started && b.m_Awoken && b.isActiveAndEnabled) { b.m_Started = true; Send(b, "Start", null); }
        }

        static void Broadcast(string message)
        {
            foreach (var b in s_Behaviours.ToArray())
            {
                if (b.m_Destroyed || !b.isActiveAndEnabled) continue;
                if (!b.m_Started) { b.m_Started = true; Send(b, "Start", null); if (b.m_Destroyed || !b.isActiveAndEnabled) continue; }
                Send(b, message, null);
            }
        }

        static void EndOfFrame()
        {
            for (int pass = 0; pass < 4 && s_PendingDestroy.Count > 0; pass++)
            {
                var due = s_PendingDestroy.FindAll(p => p.Value <= Time.time + 1e-6f);
                s_PendingDestroy.RemoveAll(p => p.Value <= Time.time + 1e-6f);
                foreach (var p in due) DestroyNow(p.Key);
            }
            SceneManagement.SceneManager.RunPendingLoad();
        }

        // ---- messages by name ----
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();
        internal static MethodInfo FindMessage(Type type, string name, int argc)
        {
            var key = (type, name, argc);
            if (s_Methods.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == argc && !mi.IsAbstract && !mi.ContainsGenericParameters) { m = mi; break; }
                if (m != null) break;
            }
            return s_Methods[key] = m;
        }
        internal static bool Send(object target, string message, object arg)
        {
            var m = FindMessage(target.GetType(), message, arg == null ? 0 : 1);
            if (m == null && arg != null) m = FindMessage(target.GetType(), message, 0);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Only an enumerator returned by Start is run as a coroutine; an enumerator
                // returned by any other message, such as OnCollisionEnter, which Unity also runs
                // as a coroutine, is dropped here.
                if (r is IEnumerator e && target is MonoBehaviour mb && message == "Start") StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException ?? ex); }
            return true;
        }
        internal static void SendAll(GameObject go, string message)
        {
            if (go == null) return;
            foreach (var c in go.m_Components.ToArray()) if (c is MonoBehaviour mb && mb.isActiveAndEnabled) Send(mb, message, null);
        }
        internal static void Report(Exception ex) { Errors.Add(ex); Debug.LogException(ex); }

        // ---- lifecycle ----
        internal static void AfterAdd(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            s_Behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) { mb.m_Awoken = true; Send(mb, "Awake", null); }
            UpdateEnabled(mb);
        }
        internal static void UpdateEnabled(MonoBehaviour mb)
        {
            bool want = mb.m_Awoken && !mb.m_Destroying && !mb.m_Destroyed && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
            if (want && !mb.m_OnEnableCalled) { mb.m_OnEnableCalled = true; Send(mb, "OnEnable", null); }
            else if (!want && mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Send(mb, "OnDisable", null); }
            if (!mb.m_Destroyed && mb.gameObject != null && !mb.gameObject.activeInHierarchy) StopCoroutines(mb, c => true);
        }
        internal static void RefreshSubtree(GameObject go)
        {
            if (go.m_Destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (active && !mb.m_Awoken) { mb.m_Awoken = true; Send(mb, "Awake", null); }
                UpdateEnabled(mb);
            }
            foreach (var ch in go.transform.m_Children.ToArray()) RefreshSubtree(ch.gameObject);
        }
        internal static void DestroyNow(Object o)
        {
            if ((object)o == null || o.m_Destroyed) return;
            if (o is GameObject go)
            {
                foreach (var ch in go.transform.m_Children.ToArray()) DestroyNow(ch.gameObject);
                for (int i = go.m_Components.Count - 1; i >= 1; i--) DestroyComponent(go.m_Components[i]);
                go.transform.m_Parent?.m_Children.Remove(go.transform);
                go.transform.m_Parent = null;
                go.transform.m_Destroyed = true; go.m_Destroyed = true;
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c) { DestroyComponent(c); c.gameObject?.m_Components.Remove(c); }
            else { if (o is ScriptableObject) Send(o, "OnDestroy", null); o.m_Destroyed = true; }
        }
        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.m_Destroying = true; UpdateEnabled(mb);
                if (mb.m_Awoken) Send(mb, "OnDestroy", null);
                StopCoroutines(mb, x => true);
            }
            c.m_Destroyed = true;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, Coroutine root = null)
        {
            if (routine == null) return null;
            if (owner.gameObject == null || !owner.gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return null; }
            var co = new Coroutine { m_Owner = owner, m_Routine = routine, m_Root = root };
            co.m_Method = routine.GetType().Name;
            if (routine.GetType().Name.StartsWith("<")) { int e = co.m_Method.IndexOf('>'); co.m_Method = e > 1 ? co.m_Method.Substring(1, e - 1) : co.m_Method; }
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static IEnumerator InvokeLater(MonoBehaviour mb, string method, float delay, float repeat)
        {
            yield return new WaitForSeconds(delay);
            do { Send(mb, method, null); if (repeat < 0f) yield break; yield return new WaitForSeconds(repeat); } while (true);
        }
        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> which)
        {
            foreach (var c in s_Coroutines) if (c.m_Owner == (object)owner && !c.m_Done && which(c)) c.m_Done = true;
        }
        static void Step(Coroutine co)
        {
            if (co.m_Done) return;
            bool more;
            try { more = co.m_Routine.MoveNext(); }
            catch (Exception ex) { Report(ex); more = false; }
            if (!more) { co.m_Done = true; return; }
            co.m_Frame = Time.frameCount; co.m_FixedSeen = Time.fixedTime; co.m_WaitOn = null;
            switch (co.m_Routine.Current)
            {
                case WaitForFixedUpdate _: co.m_Wait = Coroutine.Wait.FixedUpdate; break;
                case WaitForEndOfFrame _: co.m_Wait = Coroutine.Wait.EndOfFrame; break;
                case WaitForSeconds w: co.m_Wait = Coroutine.Wait.Update; co.m_Until = Time.time + w.m_Seconds; break;
                case CustomYieldInstruction cy: co.m_Wait = Coroutine.Wait.Update; co.m_Custom = cy; break;
                case Coroutine other: co.m_Wait = Coroutine.Wait.Update; co.m_WaitOn = other; break;
                case IEnumerator nested: co.m_Wait = Coroutine.Wait.Update; co.m_WaitOn = StartCoroutine(co.m_Owner, nested, co.m_Root ?? co); break;
                default: co.m_Wait = Coroutine.Wait.Update; break;
            }
            if (co.m_Wait == Coroutine.Wait.Update) co.m_Until = co.m_Routine.Current is WaitForSeconds ? co.m_Until : float.NegativeInfinity;
        }
        static void Resume(Coroutine.Wait phase)
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_Wait != phase) continue;
                if (co.m_Owner == null || co.m_Owner.m_Destroyed) { co.m_Done = true; continue; }
                if (phase == Coroutine.Wait.Update)
                {
                    if (co.m_Frame >= Time.frameCount) continue;
                    if (Time.time < co.m_Until) continue;
                    if (co.m_WaitOn != null && !co.m_WaitOn.m_Done) continue;
                    if (co.m_Custom != null) { if (co.m_Custom.keepWaiting) continue; co.m_Custom = null; }
                }
                else if (phase == Coroutine.Wait.FixedUpdate && Time.fixedTime <= co.m_FixedSeen) continue;
                Step(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Update, FixedUpdate, EndOfFrame }
        internal MonoBehaviour m_Owner; internal IEnumerator m_Routine; internal Coroutine m_Root, m_WaitOn; internal string m_Method;
        internal bool m_Done; internal Wait m_Wait; internal float m_Until, m_FixedSeen = -1f; internal int m_Frame; internal CustomYieldInstruction m_Custom;
        internal Coroutine() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil - 1e-5f; if (!wait) m_WaitUntil = -1f; return wait;
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every clock here has a public setter so the host and tests can drive it; in Unity, time,
        /// deltaTime, frameCount, realtimeSinceStartup and the other counters are read-only.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float fixedTime { get; set; }
        public static float fixedUnscaledTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Advances only by FrameDelta in each simulated Frame, not with the wall clock as in
        /// Unity, so WaitForSecondsRealtime ends after a fixed number of frames.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
        public static bool inFixedTimeStep { get; set; }
        internal static void ResetAll() { time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = fixedUnscaledTime = realtimeSinceStartup = 0f; fixedDeltaTime = 0.02f; timeScale = 1f; frameCount = 0; inFixedTimeStep = false; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string s = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.WriteLine(s); else Console.WriteLine(type + ": " + s);
            Application.RaiseLog(s, type);
        }
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }


    public static class Application
    {
        /// <summary>
        /// Does nothing here, so no log handlers are ever called, unlike Unity, which passes every
        /// logged message to Application.logMessageReceived.
        /// </summary>
        internal static void RaiseLog(string s, LogType t) { }
        /// <summary>
        /// Settable here and defaulting to a fixed string; Unity's Application.version is read-only
        /// and comes from the player settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
        /// <summary>
        /// A fixed string here, not the version of the engine that is actually running.
        /// </summary>
        public static string unityVersion => "6000.0.0f1";
        static string s_Persistent;
        /// <summary>
        /// Here this is a folder under the system temp path named by process id, created on first
        /// read and settable; Unity's persistentDataPath is read-only and depends on the platform
        /// and the product.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_Persistent == null) { s_Persistent = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin-" + System.Diagnostics.Process.GetCurrentProcess().Id); System.IO.Directory.CreateDirectory(s_Persistent); }
                return s_Persistent;
            }
            set => s_Persistent = value;
        }
        internal static void ResetAll() { }
    }

    public static class Random
    {
        static System.Random s_Rng = new System.Random(12345);
        public static void InitState(int seed) { s_Rng = new System.Random(seed); }
        /// <summary>
        /// NextDouble never returns 1, so neither this nor float Range ever reaches its upper
        /// bound, while Unity's Random.value and float Range include both ends; the sequence for a
        /// given seed also differs from Unity's.
        /// </summary>
        public static float value => (float)s_Rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new List<T>(Object.Live<T>(true)).ToArray();
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : Json.Write(obj, prettyPrint);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = type.IsValueType ? Activator.CreateInstance(type) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null && !type.IsValueType) target = ctor.Invoke(null);
            return Json.Read(json, target);
        }
    }
}
