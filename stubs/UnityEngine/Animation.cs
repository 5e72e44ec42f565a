// Stand-in for Unity's UnityEngine.AnimationModule (Animator, RuntimeAnimatorController, AnimationClip,
// AnimationEvent): parameters are stored and read back; nothing is animated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public class Motion : Object { }

    public sealed class AnimationClip : Motion
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
        public bool legacy { get; set; }
        public Bounds localBounds { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }


    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public int layerCount { get; set; } = 1;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        /// <summary>Stand-in only: the last state given to Play/CrossFade, and the triggers set.</summary>
        public string lastPlayed { get; private set; }
        public readonly List<string> triggers = new List<string>();
        public void SetBool(string name, bool value) => m_Values[name] = value;
        public void SetBool(int id, bool value) => m_Values["#" + id] = value;
        public bool GetBool(string name) => m_Values.TryGetValue(name, out var v) && v is bool b && b;
        public bool GetBool(int id) => GetBool("#" + id);
        public void SetInteger(string name, int value) => m_Values[name] = value;
        public void SetInteger(int id, int value) => m_Values["#" + id] = value;
        public int GetInteger(string name) => m_Values.TryGetValue(name, out var v) && v is int i ? i : 0;
        public int GetInteger(int id) => GetInteger("#" + id);
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int id, float value) => m_Values["#" + id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => m_Values[name] = value;
        public float GetFloat(string name) => m_Values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat("#" + id);
        public void SetTrigger(string name) { m_Values[name] = true; triggers.Add(name); }
        public void SetTrigger(int id) => SetTrigger("#" + id);
        public void ResetTrigger(string name) => m_Values.Remove(name);
        public void ResetTrigger(int id) => ResetTrigger("#" + id);
        public void Play(string stateName) => lastPlayed = stateName;
        public void Play(string stateName, int layer) => lastPlayed = stateName;
        public void Play(string stateName, int layer, float normalizedTime) => lastPlayed = stateName;
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => lastPlayed = "#" + stateNameHash;
        public void CrossFade(string stateName, float normalizedTransitionDuration) => lastPlayed = stateName;
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => lastPlayed = stateName;
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
