/*
 * Plays the portal gun's sounds from WAV files bundled with the plugin. BindConfig wires the
 * settings, though every setting getter falls back to a default while its entry is null. Load
 * decodes the clips into a name-keyed cache, and every play path reads that cache through Clip.
 * Gun sounds share one 2D source, while open, close and transit sounds each spawn a short-lived
 * object at a position. The looping hum is parented to a portal and tracked so that volume changes
 * reach it. Randomized variants, a fizzle throttle and a per-object transit cooldown stop repeated
 * events from stacking up.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PortalGun.Core;
using PortalGun.Game.Art;
using PortalGun.Game.Portals;
using UnityEngine;

namespace PortalGun.Game.Audio;

/// <summary>
/// Portal gun and portal sounds: shoot, activation, open/close/enter/exit/fizzle/ambient, bundled
/// with the plugin. Playback is plain Unity: load WAVs as AudioClips once, then spawn small
/// AudioSource GameObjects (2D one-shots under DontDestroyOnLoad; 3D at portal positions). Every
/// play path swallows its own exceptions - audio must never take the mod down.
/// </summary>
internal static class PortalSfx
{
    /// <summary>
    /// Object name for each hum child created by AttachAmbient.
    /// </summary>
    public const string AmbientName = "PortalGun_Ambient";
    /// <summary>
    /// Item data key whose value "1" marks a gun whose activation sound has already played; see
    /// OnHeld.
    /// </summary>
    private const string ActivatedKey = "pgact";
    /// <summary>
    /// Name prefix for the objects spawned by transit sounds, used in place of Play3D's default
    /// one-shot prefix.
    /// </summary>
    public const string TransitPrefix = "PortalGun_Transit_";

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _volume;
    private static ConfigEntry<float> _ambientVolume;
    private static ConfigEntry<float> _maxDistance;
    private static ConfigEntry<bool> _transitSounds;
    private static ConfigEntry<float> _transitCooldown;
    private static ConfigEntry<float> _transitMinSpeed;

    /// <summary>
    /// Decoded clips keyed by resource base name. A name that failed to load has no entry, so Clip
    /// warns once and returns null for it.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Clips = new();
    /// <summary>
    /// Clip names already warned about, so WarnOnce logs each name at most once.
    /// </summary>
    private static readonly HashSet<string> Warned = new();
    /// <summary>
    /// Hum sources created by AttachAmbient. An entry becomes null once its portal is destroyed
    /// along with the child, and RefreshAmbients drops those entries.
    /// </summary>
    private static readonly List<AudioSource> Ambients = new();
    /// <summary>
    /// Last variant index chosen for each base name; PickVariant uses it to avoid playing the same
    /// variant twice in a row.
    /// </summary>
    private static readonly Dictionary<string, int> LastVariant = new();
    private static readonly float[] LastTransit = { -10f, -10f };
    /// <summary>
    /// Unscaled time of the last fizzle. Starting at -10 lets the first call pass the 0.15 s
    /// throttle.
    /// </summary>
    private static float _lastFizzle = -10f;
    /// <summary>
    /// Shared 2D source, created on first use by Play2D.
    /// </summary>
    private static AudioSource _player2D;
    private static readonly System.Random Rng = new();

    private static readonly string[] Names =
    {
        "portalgun_shoot_blue", "portalgun_shoot_orange", "portalgun_activation",
        "portal_open1", "portal_open2", "portal_open3", "portal_close1", "portal_close2",
        "portal_enter1", "portal_enter2", "portal_exit1", "portal_exit2",
        "portal_fizzle2", "portal_invalid_surface3", "portal_ambient_lp",
    };

    /// <summary>
    /// Before BindConfig runs, these getters return defaults: enabled, full volume, ambient 0.35
    /// and distance 30. They also clamp the stored values, so a config edited past its range still
    /// yields volumes in 0..1 and a distance of at least 2.
    /// </summary>
    public static bool Enabled => _enabled == null || _enabled.Value;
    private static float Volume => _volume == null ? 1f : Mathf.Clamp01(_volume.Value);
    private static float AmbientVolume => _ambientVolume == null ? 0.35f : Mathf.Clamp01(_ambientVolume.Value);
    private static float MaxDistance => _maxDistance == null ? 30f : Mathf.Max(2f, _maxDistance.Value);

    public static void BindConfig(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Audio", "Enabled", true, "Play the portal gun and portal sounds. Live.");
        _volume = cfg.Bind("Audio", "Volume", 1f, new ConfigDescription(
            "Volume of the portal gun and portal sounds (on top of the game's SFX slider). Live for new sounds.",
            new AcceptableValueRange<float>(0f, 1f)));
        _ambientVolume = cfg.Bind("Audio", "AmbientVolume", 0.35f, new ConfigDescription(
            "Volume of the looping hum of an open portal (multiplied by Volume). Live.",
            new AcceptableValueRange<float>(0f, 1f)));
        _maxDistance = cfg.Bind("Audio", "MaxDistance", 30f,
            "Distance in meters at which 3D portal sounds (open, close) become inaudible; the hum carries half as far. Applies to new sounds.");
        _transitSounds = cfg.Bind("Audio", "TransitSounds", true, "Play an enter and an exit sound when the player, a prop or an entity goes through a portal. Live.");
        _transitCooldown = cfg.Bind("Audio", "TransitObjectCooldown", 1f, new ConfigDescription(
            "Minimum seconds between transit sounds for the same prop or entity (stops a trampoline from spamming). Live.",
            new AcceptableValueRange<float>(0f, 10f)));
        _transitMinSpeed = cfg.Bind("Audio", "TransitMinSpeed", 3f, new ConfigDescription(
            "Props and entities slower than this (m/s) make no transit sound; the player always does. Live.",
            new AcceptableValueRange<float>(0f, 50f)));
        // Volume changes are pushed to hums that are already playing; one-shots only use the new
        // volume when they next start.
        _ambientVolume.SettingChanged += (_, _) => RefreshAmbients();
        _volume.SettingChanged += (_, _) => RefreshAmbients();
    }

    /// <summary>Decodes the bundled WAVs into AudioClips. Missing/corrupt clips just stay silent.</summary>
    public static void Load()
    {
        var loaded = 0;
        // Each clip passes through resource lookup, WAV parsing, AudioClip creation and SetData. A
        // failure at any stage warns once and moves on, so one bad file silences only that sound.
        foreach (var name in Names)
        {
            try
            {
                var bytes = PortalArt.GetBytes(name + ".wav", "PortalGun.Audio.");
                if (bytes == null)
                {
                    WarnOnce(name, "embedded resource not found");
                    continue;
                }
                if (!WavReader.TryParse(bytes, out var wav, out var why))
                {
                    WarnOnce(name, why);
                    continue;
                }
                // Creates a non-streamed clip sized from the parsed header; SetData then fills it
                // with the decoded samples starting at offset 0.
                var clip = AudioClip.Create(name, wav.FrameCount, wav.Channels, wav.SampleRate, false);
                if (clip == null || !clip.SetData(wav.Samples, 0))
                {
                    WarnOnce(name, "AudioClip.SetData failed");
                    continue;
                }
                Clips[name] = clip;
                loaded++;
            }
            catch (Exception ex)
            {
                WarnOnce(name, ex.Message);
            }
        }
        Plugin.Log.LogInfo($"PortalSfx: loaded {loaded}/{Names.Length} clips");
    }

    private static void WarnOnce(string clip, string why)
    {
        // HashSet.Add returns false for a name that is already present, which limits each warning
        // to one.
        if (Warned.Add(clip))
            Plugin.Log?.LogWarning($"PortalSfx: clip '{clip}' unavailable: {why}. It will be silent.");
    }

    private static AudioClip Clip(string n)
    {
        // The null check also covers a cached clip that Unity has since destroyed.
        if (Clips.TryGetValue(n, out var c) && c != null)
            return c;
        WarnOnce(n, "not loaded");
        return null;
    }

    /// <summary>The game's mixer group, so our sounds follow its volume settings.</summary>
    private static UnityEngine.Audio.AudioMixerGroup Mixer()
    {
        // Returns null when no AudioManager exists, which leaves sources on Unity's default
        // output.
        var am = AudioManager.instance;
        return am != null ? am.gameMixer : null;
    }

    private static string PickVariant(string baseName, int count)
    {
        // TryGetValue leaves last at 0 when the key is absent, so the ContainsKey check resets it
        // to -1, meaning no previous pick.
        LastVariant.TryGetValue(baseName, out var last);
        if (!LastVariant.ContainsKey(baseName)) last = -1;
        var v = Rng.Next(count);
        // A repeated pick is shifted forward by 1 to count-1 steps, which always lands on a
        // different index. Example: with count 3, last 1 and v 1, the result is (1 + 1 + 0 or 1) %
        // 3, so 2 or 0. The returned name is one-based, such as portal_open3 for v 2.
        if (count > 1 && v == last) v = (v + 1 + Rng.Next(count - 1)) % count;
        LastVariant[baseName] = v;
        return baseName + (v + 1);
    }

    // ------------------------------------------------------------------------- 2D one-shots

    private static void Play2D(string name, float volume = 1f)
    {
        if (!Enabled) return;
        try
        {
            var clip = Clip(name);
            if (clip == null) return;
            // The source is created once and survives scene loads; PlayOneShot lets several sounds
            // overlap on it.
            if (_player2D == null)
            {
                var go = new GameObject("PortalGun_Audio2D");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _player2D = go.AddComponent<AudioSource>();
                _player2D.playOnAwake = false;
                // spatialBlend 0 makes the source non-positional, and reverb zones are bypassed
                // for it.
                _player2D.spatialBlend = 0f;
                _player2D.reverbZoneMix = 0f;
                _player2D.bypassReverbZones = true;
            }
            // The mixer is read again on every call, so a source created while no AudioManager
            // existed joins the game's mixer once one does.
            _player2D.outputAudioMixerGroup = Mixer();
            // The per-call volume scales the configured volume; every caller in this class passes
            // the default of 1.
            _player2D.PlayOneShot(clip, Volume * volume);
        }
        catch (Exception e) { Plugin.Log?.LogWarning($"PortalSfx {name} failed: {e.Message}"); }
    }

    public static void PlayShoot(PortalId id) => Play2D(id == PortalId.A ? "portalgun_shoot_blue" : "portalgun_shoot_orange");
    public static void PlayInvalid() => Play2D("portal_invalid_surface3");
    public static void PlayFizzle()
    {
        var now = Time.unscaledTime;
        // Fizzles less than 0.15 s apart are dropped. The gap is measured in unscaled time, so a
        // changed time scale does not affect it.
        if (now - _lastFizzle < 0.15f) return;
        _lastFizzle = now;
        Play2D("portal_fizzle2");
    }
    public static void PlayActivation() => Play2D("portalgun_activation");

    // ------------------------------------------------------------------------- 3D one-shots

    public static void PlayOpen(Vector3 pos) => Play3D(PickVariant("portal_open", 3), pos);
    public static void PlayClose(Vector3 pos) => Play3D(PickVariant("portal_close", 2), pos);

    public static void PlayTransit(Vector3 entryPos, Vector3 exitPos, PortalId entry, bool throttled)
    {
        // The player's transit has no speed gate or cooldown; only the master switch and the
        // transit switch can silence it.
        if (!Enabled || (_transitSounds != null && !_transitSounds.Value)) return;
        Play3D(PickVariant("portal_enter", 2), entryPos, TransitPrefix);
        Play3D(PickVariant("portal_exit", 2), exitPos, TransitPrefix);
    }

    /// <summary>Per-object enter+exit sound for props/entities, at both portal faces, throttled.</summary>
    public static void PlayTransitObject(Vector3 entryPos, Vector3 exitPos, PortalId entry, int objectId, float speed)
    {
        if (!Enabled || (_transitSounds != null && !_transitSounds.Value)) return;
        // Props and entities must reach the minimum speed and wait out their own cooldown; the
        // player path has neither check.
        var minSpeed = _transitMinSpeed != null ? _transitMinSpeed.Value : 3f;
        if (speed < minSpeed) return;
        var cooldown = _transitCooldown != null ? _transitCooldown.Value : 1f;
        var now = Time.unscaledTime;
        // Example with cooldown 1: an object recorded at 10.0 is silent at 10.6 and plays again at
        // 11.0.
        if (ObjectLast.TryGetValue(objectId, out var last) && now - last < cooldown) return;
        ObjectLast[objectId] = now;
        // The timestamp map is pruned only when it holds more than 32 ids, and at most once every
        // 5 s; ids idle for over 5 s are dropped. They are gathered into PruneScratch first
        // because a dictionary cannot be changed while it is being enumerated. The id stamped just
        // above is never removed.
        if (ObjectLast.Count > 32 && now - _lastPrune > 5f)
        {
            _lastPrune = now;
            PruneScratch.Clear();
            foreach (var kv in ObjectLast)
                if (now - kv.Value > 5f) PruneScratch.Add(kv.Key);
            foreach (var id in PruneScratch) ObjectLast.Remove(id);
        }
        Play3D(PickVariant("portal_enter", 2), entryPos, TransitPrefix);
        Play3D(PickVariant("portal_exit", 2), exitPos, TransitPrefix);
    }

    private static readonly Dictionary<int, float> ObjectLast = new();
    private static readonly List<int> PruneScratch = new();
    private static float _lastPrune;

    private static void Play3D(string name, Vector3 pos, string objPrefix = "PortalGun_OneShot_")
    {
        if (!Enabled) return;
        try
        {
            var clip = Clip(name);
            if (clip == null) return;
            // Each sound gets its own positioned object, named from the prefix plus the clip name.
            var go = new GameObject(objPrefix + name) { transform = { position = pos } };
            var src = go.AddComponent<AudioSource>();
            Setup3D(src, MaxDistance, 2f);
            src.clip = clip;
            src.volume = Volume;
            src.Play();
            // The object is destroyed 0.25 s after the clip's length, so playback ends before the
            // object goes.
            UnityEngine.Object.Destroy(go, clip.length + 0.25f);
        }
        catch (Exception e) { Plugin.Log?.LogWarning($"PortalSfx {name} failed: {e.Message}"); }
    }

    /// <summary>
    /// Fully 3D with logarithmic rolloff between the min and max distance. Doppler is zeroed so
    /// moving listeners or sources do not shift pitch, and spread 0 keeps the sound at a single
    /// point.
    /// </summary>
    private static void Setup3D(AudioSource a, float max, float min)
    {
        a.playOnAwake = false;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Logarithmic;
        a.minDistance = min;
        a.maxDistance = max;
        a.dopplerLevel = 0f;
        a.spread = 0f;
        a.outputAudioMixerGroup = Mixer();
    }

    // ------------------------------------------------------------------------- ambient hum

    /// <summary>
    /// Puts a looping 3D hum on an open portal's own visual object (its AudioSource is destroyed
    /// with it). Safe to call when sounds are disabled.
    /// </summary>
    public static void AttachAmbient(GameObject portal)
    {
        if (!Enabled || portal == null) return;
        try
        {
            var clip = Clip("portal_ambient_lp");
            if (clip == null) return;
            var go = new GameObject(AmbientName);
            // Parented with worldPositionStays false, so the hum sits at the portal's origin and
            // is destroyed along with it.
            go.transform.SetParent(portal.transform, false);
            var src = go.AddComponent<AudioSource>();
            // The hum carries at most 15 m whatever the setting says, and plays at full volume
            // within 1 m. Example: MaxDistance 30 gives 15, and MaxDistance 8 gives 8.
            Setup3D(src, Mathf.Min(MaxDistance, 15f), 1f);
            src.clip = clip;
            src.loop = true;
            // Hum volume is the product of both settings; the defaults give 1 × 0.35 = 0.35.
            src.volume = Volume * AmbientVolume;
            src.Play();
            Ambients.Add(src);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"PortalSfx ambient failed: {e.Message}");
        }
    }

    private static void RefreshAmbients()
    {
        // Removes entries whose portal was destroyed before the remaining ones are updated.
        Ambients.RemoveAll(a => a == null);
        foreach (var a in Ambients)
            a.volume = Volume * AmbientVolume;
    }

    // ------------------------------------------------------------------------- first pickup

    /// <summary>Plays the gun activation once per item (remembered in the item's data).</summary>
    public static void OnHeld(Item item)
    {
        try
        {
            if (item == null) return;
            // The flag lives in the item's own data, so a gun already marked plays nothing on
            // later holds. It is set before playing, so a repeated call cannot play the sound
            // twice.
            if (item.GetFirstDataStringByType(ActivatedKey) == "1") return;
            item.SetFirstDataStringsofType(ActivatedKey, "1");
            PlayActivation();
        }
        catch (Exception e) { Plugin.Log?.LogWarning($"PortalSfx activation failed: {e.Message}"); }
    }
}
