// Stand-in for Unity's UnityEngine.AudioModule (AudioSource, AudioClip, AudioListener, UnityEngine.Audio mixer
// types): sources record Play/PlayOneShot/Stop and report isPlaying for the clip's length; clips hold samples.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels; if (data == null || start < 0) return false;
            for (int i = 0; i < data.Length && start + i < m_Data.Length; i++) m_Data[start + i] = data[i];
            return true;
        }
        internal override Object CloneAsset() { var c = (AudioClip)base.CloneAsset(); c.m_Data = (float[])m_Data.Clone(); return c; }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : AudioBehaviour
    {
        float m_StartTime = -1f; bool m_Paused;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        /// <summary>Stand-in only: counts of Play and PlayOneShot calls, and the clips given to PlayOneShot.</summary>
        public int playCount { get; private set; }
        public int playOneShotCount { get; private set; }
        public readonly List<AudioClip> oneShots = new List<AudioClip>();
        float Now => Time.unscaledTime;
        public float time { get => m_StartTime < 0f ? 0f : (Now - m_StartTime) * Mathf.Abs(pitch) % Mathf.Max(1e-6f, clip != null ? clip.length : 1f); set => m_StartTime = Now - value / Mathf.Max(1e-6f, Mathf.Abs(pitch)); }
        public bool isPlaying
        {
            get
            {
                if (m_StartTime < 0f || m_Paused || !isActiveAndEnabled) return false;
                if (loop) return true;
                // Playback is only simulated. isPlaying stays true from Play until the clip's
                // length has passed in unscaled time, scaled by pitch, or forever with loop. Unity
                // reports whether the source is actually playing.
                float len = clip != null ? clip.length : 0f; return (Now - m_StartTime) * Mathf.Abs(pitch) < len;
            }
        }
        public void Play() { playCount++; m_StartTime = Now; m_Paused = false; }
        public void Stop() { m_StartTime = -1f; m_Paused = false; }
        /// <summary>
        /// The call is only recorded: volumeScale is ignored and isPlaying is not changed. Unity
        /// plays the clip once at that scale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { playOneShotCount++; oneShots.Add(clip); }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_Curves.TryGetValue(type, out var c) ? c : new AnimationCurve(new Keyframe(0f, type == AudioSourceCurveType.CustomRolloff ? 1f : type == AudioSourceCurveType.ReverbZoneMix ? 1f : 0f));
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[type] = curve;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio"); go.transform.position = position;
            var src = go.AddComponent<AudioSource>(); src.clip = clip; src.spatialBlend = 1f; src.volume = volume; src.Play();
            Destroy(go, clip != null ? clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale) : 0f);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
