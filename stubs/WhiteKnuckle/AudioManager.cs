// Stand-in for the White Knuckle game's AudioManager: keeps what it was asked to play.
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public static readonly List<(AudioClip clip, Vector3 at, float volume, float pitch)> played = new List<(AudioClip, Vector3, float, float)>();

    public static readonly List<(string tag, Vector3 position, float radius)> listened = new List<(string, Vector3, float)>();
    public UnityEngine.Audio.AudioMixerGroup gameMixer, soundtrackMixer, UIMixer;
    private readonly List<AudioSource> pool = new List<AudioSource>();

    private void Awake() => instance = this;

    // A pooled source that is not playing, made when all are busy.
    public AudioSource GetPooledAudioSource()
    {
        foreach (AudioSource s in pool) if (s != null && !s.isPlaying) return s;
        AudioSource n = new GameObject("Pooled Audio").AddComponent<AudioSource>();
        n.transform.SetParent(transform, false);
        pool.Add(n);
        return n;
    }

    public static AudioSource PlaySound(AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f, float spatialBlend = 1f,
        bool loop = false, float minDistance = 1f, UnityEngine.Audio.AudioMixerGroup group = null, string tag = "")
    {
        played.Add((clip, position, volume, pitch));
        if (instance == null) return null;
        AudioSource s = instance.GetPooledAudioSource();
        s.transform.position = position;
        s.clip = clip; s.volume = volume; s.pitch = pitch; s.spatialBlend = spatialBlend; s.loop = loop; s.minDistance = minDistance;
        s.outputAudioMixerGroup = group ?? instance.gameMixer;
        s.Play();
        return s;
    }

    public static AudioSource PlaySound(AudioClip clip, Transform parent, float volume = 1f, float pitch = 1f, float spatialBlend = 1f,
        bool loop = false, float minDistance = 1f, UnityEngine.Audio.AudioMixerGroup group = null, string tag = "")
    {
        AudioSource s = PlaySound(clip, parent.position, volume, pitch, spatialBlend, loop, minDistance, group, tag);
        if (s != null) s.transform.SetParent(parent, true);
        return s;
    }

    // A noise the creatures can hear within the radius.
    public static void PlayListenedSound(string tag, Vector3 position, float radius) => listened.Add((tag, position, radius));
}
