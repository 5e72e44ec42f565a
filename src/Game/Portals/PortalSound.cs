/*
 * Mirrors positional sounds that play near one portal to their image behind the other portal, and
 * repeats creature-audible noises at that image. Install hooks the game's and Unity's sound calls,
 * so new sounds start a proxy right away, and LateTick, called once per frame, moves, syncs or
 * releases every active proxy and feeds a periodic scan of all AudioSources through Consider. Pair
 * and RefreshListener cache the portal frames, their mapping transforms and the listener position
 * once per frame, and every path reads those caches. Proxies come from a capped pool under one
 * persistent root object, and Shutdown releases them and destroys that root.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;
using UnityEngine.Audio;

namespace PortalGun.Game.Portals
{
    // Hearing and creatures through the portals.
    //
    // A source within Reach of one portal, whose image the listener can hear,
    // gets a proxy AudioSource at its image behind the other portal. A proxy
    // copies the source's settings and curves and follows its position, volume,
    // pitch and play time for as long as the source plays.
    //
    // Patches:
    //   - AudioManager.PlaySound (Vector3 and Transform overloads) together with
    //     GetPooledAudioSource, so pooled one-shots are picked up as they start.
    //   - AudioSource.PlayClipAtPoint: one-shots at a fixed position; the proxy
    //     frees itself once the clip has ended.
    //   - AudioManager.PlayListenedSound: for a portal in front of the point the
    //     noise is repeated at its image with the radius left after reaching the
    //     portal, so creatures hear noises through the portals.
    //
    // LateTick also takes a list of all AudioSources every FullScanInterval and
    // filters it in slices of FilterBatch sources.
    internal static class PortalSound
    {
        /// <summary>
        /// When false, every hook returns at once and the next LateTick releases all active
        /// proxies.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Distance limit passed to TryMapSource for new proxies; UpdateProxy allows Reach + 1
        /// before it drops a proxy that is already playing.
        /// </summary>
        public static float Reach = 25f;
        /// <summary>
        /// Cap on proxies counted by _total, whether active or free; once it is reached, Acquire
        /// returns null and the sound gets no proxy.
        /// </summary>
        public static int MaxProxies = 24;
        /// <summary>
        /// Multiplies the source volume before clamping to 0..1, so a 0.8 source with a scale of
        /// 1.5 plays its proxy at 1, not 1.2.
        /// </summary>
        public static float VolumeScale = 1f;

        // How often a filtering pass over the cached source list starts.
        public static float ScanInterval = 0.25f;

        // How often the cached list of all AudioSources is taken anew.
        public static float FullScanInterval = 2f;

        /// <summary>
        /// Turns on start, stop and cap logging and makes each proxy carry an Info string for the
        /// stop message.
        /// </summary>
        public static bool DebugLog;

        // PlayListenedSound goes through the portals at all.
        public static bool HearingThrough = true;

        /// <summary>
        /// Unity names the temporary object that PlayClipAtPoint creates this way. Eligible skips
        /// such objects because ClipAtPointPostfix already gives those sounds a fixed proxy.
        /// </summary>
        private const string OneShotName = "One shot audio";
        private static ManualLogSource _log;
        /// <summary>
        /// Proxies now playing, in no set order: ReleaseAt swaps the last entry into the freed
        /// slot.
        /// </summary>
        private static readonly List<Proxy> Active = new List<Proxy>();
        /// <summary>
        /// Stopped, inactive proxies kept for reuse; Acquire pops from here before it creates a new
        /// one.
        /// </summary>
        private static readonly Stack<Proxy> Free = new Stack<Proxy>();
        /// <summary>
        /// Keyed by KeyOf(source, portal), so a source gets at most one proxy per portal. Fixed
        /// one-shot proxies use Key -1 and never enter this map.
        /// </summary>
        private static readonly Dictionary<long, Proxy> ByKey = new Dictionary<long, Proxy>();
        /// <summary>
        /// Parent of all proxy objects. It is kept across scene loads, and if it is ever found
        /// destroyed, LateTick drops every pooled reference.
        /// </summary>
        private static Transform _root;
        /// <summary>
        /// Instance ids of the proxies' own AudioSources, so the scan never mirrors a mirror.
        /// </summary>
        private static readonly HashSet<int> ProxySourceIds = new HashSet<int>();
        /// <summary>
        /// Number of pooled proxies counting toward MaxProxies. A dirty proxy that is rebuilt keeps
        /// its slot and does not add to it.
        /// </summary>
        private static int _total;
        /// <summary>
        /// Frame number for which _both and the portal fields below were last filled in by Pair.
        /// </summary>
        private static int _pairFrame = -1;
        private static bool _both;
        /// <summary>
        /// _ab maps from frame A to frame B and serves sources near portal A (index 0); _ba is the
        /// reverse.
        /// </summary>
        private static PortalTransform _ab, _ba;
        private static PortalFrame _fa, _fb;
        private static PortalSize _sa, _sb;
        /// <summary>
        /// Frame for which RefreshListener last ran; the listener fields below hold that frame's
        /// result.
        /// </summary>
        private static int _listenerFrame = -1;
        private static AudioListener _listener;
        /// <summary>
        /// Earliest unscaled time for the next FindFirstObjectByType search, so a missing listener
        /// is looked for at most once a second.
        /// </summary>
        private static float _nextListenerFind;
        private static bool _listenerLogged;
        private static bool _haveListener;
        private static Vector3 _listenerPos;
        /// <summary>
        /// Unscaled time at which the next filtering pass may start.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Unscaled time at which the source list is fetched again.
        /// </summary>
        private static float _nextFull;
        /// <summary>
        /// Snapshot of all active AudioSources. Entries may be destroyed by the time they are read,
        /// so each one is null-checked before use.
        /// </summary>
        private static AudioSource[] _cache;
        private const int FilterBatch = 256; // per call, so Consider's patch time per LateTick is bounded
        /// <summary>
        /// Index of the next source to filter, or -1 while no pass is in progress.
        /// </summary>
        private static int _filterPos = -1;
        /// <summary>
        /// Handoff slot: GetPooledPostfix fills it during a PlaySound call and PlayPostfix reads
        /// and clears it.
        /// </summary>
        private static AudioSource _lastPooled;
        /// <summary>
        /// Set while ListenedPostfix replays a noise, so the replay's own postfix returns at once.
        /// </summary>
        private static bool _inHear;

        public static int ActiveCount => Active.Count;

        /// <summary>
        /// Resolves each target by its exact parameter list and patches it only if found. The three
        /// groups are independent, so a missing method disables only its own path and logs a
        /// warning.
        /// </summary>
        public static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            Type audioManager = typeof(AudioManager);

            // Type.EmptyTypes selects the parameterless overload.
            MethodInfo getPooled = AccessTools.DeclaredMethod(audioManager, "GetPooledAudioSource", Type.EmptyTypes);
            MethodInfo playVec = AccessTools.DeclaredMethod(audioManager, "PlaySound", new Type[]
            {
                typeof(AudioClip),
                typeof(Vector3),
                typeof(float),
                typeof(float),
                typeof(float),
                typeof(bool),
                typeof(float),
                typeof(AudioMixerGroup),
                typeof(string)
            });
            MethodInfo playTransform = AccessTools.DeclaredMethod(audioManager, "PlaySound", new Type[]
            {
                typeof(AudioClip),
                typeof(Transform),
                typeof(float),
                typeof(float),
                typeof(float),
                typeof(bool),
                typeof(float),
                typeof(AudioMixerGroup),
                typeof(string)
            });

            // All three are needed together: PlayPostfix only learns which source played from the
            // pooled source captured during the same PlaySound call.
            if (getPooled != null && playVec != null && playTransform != null)
            {
                harmony.Patch(getPooled,
                    postfix: new HarmonyMethod(typeof(PortalSound), nameof(GetPooledPostfix)));

                // Both overloads share one prefix and postfix. Harmony passes the clip to
                // PlayPostfix by matching the parameter name.
                HarmonyMethod prefix = new HarmonyMethod(typeof(PortalSound), nameof(PlayPrefix));
                HarmonyMethod postfix = new HarmonyMethod(typeof(PortalSound), nameof(PlayPostfix));
                harmony.Patch(playVec, prefix: prefix, postfix: postfix);
                harmony.Patch(playTransform, prefix: prefix, postfix: postfix);
                log.LogInfo("PortalSound: patched AudioManager.PlaySound (Vector3 and Transform overloads) and GetPooledAudioSource");
            }
            else
            {
                log.LogWarning("PortalSound: AudioManager.GetPooledAudioSource/PlaySound(Vector3)/PlaySound(Transform) not found; one-shot sounds will only be picked up by the periodic scan");
            }

            // Only the three-argument overload is patched.
            MethodInfo clipAtPoint = AccessTools.DeclaredMethod(typeof(AudioSource), "PlayClipAtPoint",
                new Type[] { typeof(AudioClip), typeof(Vector3), typeof(float) });
            if (clipAtPoint != null)
            {
                harmony.Patch(clipAtPoint,
                    postfix: new HarmonyMethod(typeof(PortalSound), nameof(ClipAtPointPostfix)));
                log.LogInfo("PortalSound: patched AudioSource.PlayClipAtPoint");
            }
            else
            {
                log.LogWarning("PortalSound: AudioSource.PlayClipAtPoint(AudioClip, Vector3, float) not found; projectile reflect sounds will not go through portals");
            }

            MethodInfo listened = AccessTools.DeclaredMethod(audioManager, "PlayListenedSound",
                new Type[] { typeof(string), typeof(Vector3), typeof(float) });
            if (listened != null)
            {
                harmony.Patch(listened,
                    postfix: new HarmonyMethod(typeof(PortalSound), nameof(ListenedPostfix)));
                log.LogInfo("PortalSound: patched AudioManager.PlayListenedSound");
            }
            else
            {
                log.LogWarning("PortalSound: AudioManager.PlayListenedSound not found; creatures will not hear noises through portals");
            }
        }

        /// <summary>
        /// Releases active proxies into Free first, then destroys the root, which takes every proxy
        /// object with it, so Free is cleared after.
        /// </summary>
        public static void Shutdown()
        {
            ReleaseAll();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root.gameObject);
            }
            _root = null;
            Free.Clear();
            _total = 0;
        }

        /// <summary>
        /// Runs on every pool request, but the value only matters if a PlaySound prefix and postfix
        /// pair surrounds it.
        /// </summary>
        private static void GetPooledPostfix(AudioSource __result)
        {
            _lastPooled = __result;
        }

        /// <summary>
        /// Clears the slot so a source pooled outside this PlaySound call is not taken for its
        /// sound.
        /// </summary>
        private static void PlayPrefix()
        {
            _lastPooled = null;
        }

        /// <summary>
        /// Accepts the pooled source only when it now holds the very clip passed in, which confirms
        /// it is the one playing this sound. fresh: true makes Eligible skip its isPlaying check.
        /// Exceptions are logged rather than let out into the game's PlaySound caller.
        /// </summary>
        private static void PlayPostfix(AudioClip clip)
        {
            AudioSource src = _lastPooled;
            _lastPooled = null;
            if (!Enabled || src == null || clip == null || src.clip != clip)
            {
                return;
            }
            long perfT = EntityPerf.Begin();
            try
            {
                Consider(src, fresh: true);
            }
            catch (Exception ex)
            {
                _log?.LogError("PortalSound PlaySound hook failed: " + ex.Message);
            }
            finally
            {
                EntityPerf.End(EntityPerf.Sys.Sound, perfT);
            }
        }

        /// <summary>
        /// Starts fixed-position proxies for a PlayClipAtPoint one-shot. Failures are logged, not
        /// raised into the caller.
        /// </summary>
        private static void ClipAtPointPostfix(AudioClip clip, Vector3 position, float volume)
        {
            if (!Enabled || clip == null)
            {
                return;
            }
            long perfT = EntityPerf.Begin();
            try
            {
                StartFixed(clip, position, volume);
            }
            catch (Exception ex)
            {
                _log?.LogError("PortalSound PlayClipAtPoint hook failed: " + ex.Message);
            }
            finally
            {
                EntityPerf.End(EntityPerf.Sys.Sound, perfT);
            }
        }

        /// <summary>
        /// For each portal the noise is in front of and within range of, replays the noise at its
        /// image with the radius that remains after reaching the portal rectangle. For example,
        /// radius 10 with the portal 3 away gives the image radius 7; at a distance of 10 or more
        /// nothing is left and that portal is skipped.
        /// </summary>
        private static void ListenedPostfix(string tag, Vector3 position, float radius)
        {
            if (!Enabled || !HearingThrough || _inHear || !Pair())
            {
                return;
            }

            // The mirrored PlayListenedSound call below runs this postfix again;
            // the guard stops that re-entry.
            long perfT = EntityPerf.Begin();
            _inHear = true;
            try
            {
                System.Numerics.Vector3 target = NumericsConvert.ToN(position);
                // Index 0 is portal A and 1 is portal B; a noise may pass through both, giving two
                // replays.
                for (int i = 0; i < 2; i++)
                {
                    GetEntry(i, out PortalFrame entry, out PortalSize size);
                    // Noises more than 0.05 behind the portal's plane do not carry through.
                    if (!PortalAudio.InFront(entry, target, PortalAudio.FrontSlack))
                    {
                        continue;
                    }
                    float surface = PortalAudio.DistanceToRect(entry, size, target);
                    if (surface >= radius)
                    {
                        continue;
                    }
                    // The point is mapped through the transform whose source side is the entry
                    // portal.
                    Vector3 image = NumericsConvert.ToU((i == 0 ? _ab : _ba).TransformPoint(target));
                    AudioManager.PlayListenedSound(tag, image, radius - surface);
                }
            }
            catch (Exception ex)
            {
                _log?.LogError("PortalSound PlayListenedSound hook failed: " + ex.Message);
            }
            finally
            {
                _inHear = false;
                EntityPerf.End(EntityPerf.Sys.SoundHear, perfT);
            }
        }

        /// <summary>
        /// Order per frame: stop everything if disabled; forget pools if the root was destroyed;
        /// stop everything if the pair is incomplete; update proxies; then refetch and filter
        /// sources on their timers.
        /// </summary>
        public static void LateTick()
        {
            if (!Enabled)
            {
                if (Active.Count > 0)
                {
                    ReleaseAll();
                }
                return;
            }

            // Once the root container is gone, Active and Free hold dead proxies.
            // Forget them.
            if (_root == null && (Free.Count > 0 || Active.Count > 0))
            {
                // ResetPools only drops references, because the proxy objects went with the root.
                ResetPools();
            }

            if (!Pair())
            {
                if (Active.Count > 0)
                {
                    ReleaseAll();
                }
                return;
            }

            long perfT = EntityPerf.Begin();
            try
            {
                RefreshListener();
                // Walks backwards because ReleaseAt moves the last entry into slot i, and that
                // entry has already been updated by this walk.
                for (int i = Active.Count - 1; i >= 0; i--)
                {
                    if (!UpdateProxy(Active[i]))
                    {
                        ReleaseAt(i);
                    }
                }
            }
            finally
            {
                EntityPerf.End(EntityPerf.Sys.Sound, perfT);
            }

            // FindObjectsByType walks every live AudioSource in one go. So the list is
            // taken whole at the slow interval, and the per-source filtering runs in
            // amortised slices afterwards.
            float now = Time.unscaledTime;
            if (now >= _nextFull)
            {
                // The interval never drops below 0.5 s; a FullScanInterval of 0.1 still refetches
                // every 0.5 s.
                _nextFull = now + Mathf.Max(0.5f, FullScanInterval);
                long fetchT = EntityPerf.Begin();
                try
                {
                    _cache = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                }
                catch (Exception ex)
                {
                    _log?.LogError("PortalSound scan failed: " + ex.Message);
                    _cache = null;
                }
                finally
                {
                    EntityPerf.End(EntityPerf.Sys.SoundScan, fetchT);
                }
                // A refetched array may be shorter than the position reached, so the pass
                // restarts. A pass still in progress otherwise carries on at the same index in the
                // new array.
                if (_filterPos > (_cache?.Length ?? 0))
                {
                    _filterPos = -1;
                }
            }

            // A new pass starts only once the scan timer has elapsed and a list exists. The
            // interval never drops below 0.05 s.
            if (_filterPos < 0)
            {
                if (now < _nextScan || _cache == null)
                {
                    return;
                }
                _nextScan = now + Mathf.Max(0.05f, ScanInterval);
                _filterPos = 0;
            }

            // Consider works through the cache in slices of FilterBatch sources, one slice per
            // LateTick, so its cost is spread instead of stacked.
            long filterT = EntityPerf.Begin();
            try
            {
                AudioSource[] cache = _cache;
                // With 600 sources, the slices are 0–256, 256–512 and 512–600 over three
                // LateTicks, after which _filterPos returns to -1.
                int end = Math.Min(cache.Length, _filterPos + FilterBatch);
                for (int i = _filterPos; i < end; i++)
                {
                    AudioSource src = cache[i];
                    if (src != null)
                    {
                        Consider(src, fresh: false);
                    }
                }
                _filterPos = end >= cache.Length ? -1 : end;
            }
            catch (Exception ex)
            {
                _log?.LogError("PortalSound filter failed: " + ex.Message);
                // A failing slice abandons the pass; the next one waits for the scan timer.
                _filterPos = -1;
            }
            finally
            {
                EntityPerf.End(EntityPerf.Sys.SoundFilter, filterT);
            }
        }

        /// <summary>
        /// Refreshes PortalPairCache at most once per frame and rebuilds both mapping transforms
        /// only while both portals exist. When the pair is incomplete, the old frame fields remain,
        /// and callers read them only after a true result.
        /// </summary>
        private static bool Pair()
        {
            int frame = Time.frameCount;
            if (frame == _pairFrame)
            {
                return _both;
            }
            PortalPairCache.Refresh();
            _pairFrame = frame;
            _both = PortalPairCache.Both;
            if (_both)
            {
                _fa = PortalPairCache.FrameA;
                _fb = PortalPairCache.FrameB;
                _sa = PortalPairCache.SizeA;
                _sb = PortalPairCache.SizeB;
                _ab = new PortalTransform(_fa, _fb);
                _ba = new PortalTransform(_fb, _fa);
            }
            return _both;
        }

        /// <summary>
        /// 0 gives portal A and any other value gives portal B; callers pass 1 - i to get the exit
        /// portal.
        /// </summary>
        private static void GetEntry(int i, out PortalFrame entry, out PortalSize size)
        {
            if (i == 0)
            {
                entry = _fa;
                size = _sa;
            }
            else
            {
                entry = _fb;
                size = _sb;
            }
        }

        /// <summary>
        /// Runs at most once per frame. It prefers an AudioListener found by search, falls back to
        /// the main camera's position, and leaves _haveListener false when neither exists, which
        /// stops all proxy starts.
        /// </summary>
        private static void RefreshListener()
        {
            int frame = Time.frameCount;
            if (frame == _listenerFrame)
            {
                return;
            }
            _listenerFrame = frame;

            if (_listener == null && Time.unscaledTime >= _nextListenerFind)
            {
                _nextListenerFind = Time.unscaledTime + 1f;
                _listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
                if (_listener != null && !_listenerLogged)
                {
                    _listenerLogged = true;
                    _log?.LogInfo("PortalSound: audio listener on '" + Path(_listener.transform)
                        + "' (main camera: " + (Camera.main != null && Camera.main.transform == _listener.transform) + ")");
                }
            }

            if (_listener != null)
            {
                _listenerPos = _listener.transform.position;
                _haveListener = true;
                return;
            }
            Camera main = Camera.main;
            _haveListener = main != null;
            if (_haveListener)
            {
                _listenerPos = main.transform.position;
            }
        }

        /// <summary>
        /// Shifts the instance id left by two bits and puts the portal index in the low bits. Id 5
        /// via portal 1 gives 21, and id -3 via portal 1 gives -11. With portal 0 or 1 the low bits
        /// are never both set, so a key never equals -1, the marker for a fixed proxy.
        /// </summary>
        private static long KeyOf(AudioSource s, int portal)
        {
            return ((long)s.GetInstanceID() << 2) | (uint)portal;
        }

        /// <summary>
        /// Checks each portal not already mirrored for this source: maps the source to its image,
        /// then asks whether the listener, from the exit portal's side, hears that image. Eligible
        /// runs once, lazily, only after some portal passes the geometry checks; an ineligible
        /// source is dropped for both portals. A source can start up to two proxies.
        /// </summary>
        private static void Consider(AudioSource s, bool fresh)
        {
            if (s == null || !Pair())
            {
                return;
            }
            RefreshListener();
            if (!_haveListener)
            {
                return;
            }

            System.Numerics.Vector3 src = NumericsConvert.ToN(s.transform.position);
            float maxDistance = s.maxDistance;
            bool filtered = false;
            bool eligible = false;

            for (int i = 0; i < 2; i++)
            {
                // A source that already has a proxy through this portal is left to UpdateProxy.
                if (ByKey.ContainsKey(KeyOf(s, i)))
                {
                    continue;
                }
                GetEntry(i, out PortalFrame entry, out PortalSize size);
                if (!PortalAudio.TryMapSource(i == 0 ? _ab : _ba, entry, size, src, Reach, maxDistance,
                        out System.Numerics.Vector3 image, out float dist))
                {
                    continue;
                }
                GetEntry(1 - i, out PortalFrame other, out PortalSize otherSize);
                if (!PortalAudio.ListenerHearsImage(other, NumericsConvert.ToN(_listenerPos), src, image, maxDistance))
                {
                    continue;
                }

                if (!filtered)
                {
                    filtered = true;
                    eligible = Eligible(s, fresh);
                }
                if (!eligible)
                {
                    return;
                }

                StartMirror(s, i, image, dist);
            }
        }

        /// <summary>
        /// Scanned sources must be playing; hooked starts skip that check. Also rejected: sources
        /// with no clip, muted sources, sources with near-zero spatial blend or ignoreListenerPause
        /// set, proxies, soundtrack and UI mixer output, anything under the proxy root, the player
        /// or the main camera, held items, transit objects and PlayClipAtPoint objects.
        /// </summary>
        private static bool Eligible(AudioSource s, bool fresh)
        {
            if (!fresh && !s.isPlaying)
            {
                return false;
            }
            if (s.clip == null || s.mute || s.spatialBlend < 0.01f || s.ignoreListenerPause)
            {
                return false;
            }
            if (ProxySourceIds.Contains(s.GetInstanceID()))
            {
                return false;
            }

            AudioManager am = AudioManager.instance;
            AudioMixerGroup group = s.outputAudioMixerGroup;
            if (am != null && group != null)
            {
                if (group == am.soundtrackMixer || group == am.UIMixer)
                {
                    return false;
                }
            }

            Transform t = s.transform;
            if (_root != null && t.IsChildOf(_root))
            {
                return false;
            }
            ENT_Player player = ENT_Player.playerObject;
            if (player != null && t.IsChildOf(player.transform))
            {
                return false;
            }
            if (Camera.main != null && t.IsChildOf(Camera.main.transform))
            {
                return false;
            }
            // Held items are left out, so they are not duplicated at a portal.
            if (s.GetComponentInParent<HandItem>() != null)
            {
                return false;
            }
            if (s.gameObject.name.StartsWith("PortalGun_Transit_"))
            {
                return false;
            }
            if (s.gameObject.name == OneShotName)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the source's settings, places the proxy at the image with the rotation mapped
        /// through the same transform, and starts it at the source's current time so both play in
        /// step. Registering it in ByKey keeps later scans from adding a second proxy for the same
        /// source and portal.
        /// </summary>
        private static void StartMirror(AudioSource s, int portal, System.Numerics.Vector3 image, float dist)
        {
            Proxy p = Acquire();
            if (p == null)
            {
                return;
            }
            p.Src = s;
            p.Portal = portal;
            p.Key = KeyOf(s, portal);
            p.EndTime = 0f;
            Init(p, s);
            p.Tf.SetPositionAndRotation(NumericsConvert.ToU(image),
                NumericsConvert.ToU((portal == 0 ? _ab : _ba).TransformRotation(NumericsConvert.ToN(s.transform.rotation))));
            Begin(p, s.time);
            ByKey[p.Key] = p;
            Active.Add(p);
            if (DebugLog)
            {
                p.Info = s.clip.name + " src=" + Path(s.transform) + " via=" + (portal == 0 ? "A" : "B");
                _log?.LogInfo("PortalSound: start " + p.Info + $" dist={dist:F1} proxies={Active.Count}");
            }
        }

        /// <summary>
        /// A one-shot has no source to follow, so the proxy gets fixed settings, a 500 m range for
        /// both the mapping and playback, and an end time. Src null together with Key -1 marks it
        /// as fixed for UpdateProxy. Every setting is written explicitly because a pooled proxy
        /// still holds its last source's values.
        /// </summary>
        private static void StartFixed(AudioClip clip, Vector3 position, float volume)
        {
            if (!Pair())
            {
                return;
            }
            RefreshListener();
            if (!_haveListener)
            {
                return;
            }
            System.Numerics.Vector3 src = NumericsConvert.ToN(position);
            for (int i = 0; i < 2; i++)
            {
                GetEntry(i, out PortalFrame entry, out PortalSize size);
                if (!PortalAudio.TryMapSource(i == 0 ? _ab : _ba, entry, size, src, Reach, 500f,
                        out System.Numerics.Vector3 image, out float dist))
                {
                    continue;
                }
                GetEntry(1 - i, out PortalFrame other, out PortalSize otherSize);
                if (!PortalAudio.ListenerHearsImage(other, NumericsConvert.ToN(_listenerPos), src, image, 500f))
                {
                    continue;
                }

                // At the cap the remaining portal is skipped as well.
                Proxy p = Acquire();
                if (p == null)
                {
                    return;
                }
                p.Src = null;
                p.Portal = i;
                p.Key = -1;
                AudioSource a = p.Aud;
                a.clip = clip;
                a.loop = false;
                a.volume = Mathf.Clamp01(volume * VolumeScale);
                a.pitch = 1f;
                a.spatialBlend = 1f;
                a.rolloffMode = AudioRolloffMode.Logarithmic;
                a.minDistance = 1f;
                a.maxDistance = 500f;
                a.dopplerLevel = 1f;
                a.spread = 0f;
                a.panStereo = 0f;
                a.priority = 128;
                a.reverbZoneMix = 1f;
                a.bypassEffects = a.bypassListenerEffects = a.bypassReverbZones = false;
                a.outputAudioMixerGroup = null;
                a.ignoreListenerPause = false;
                a.mute = false;
                p.Tf.position = NumericsConvert.ToU(image);
                // A 2 s clip started at unscaled time 10 is released at 12.1 at the latest.
                p.EndTime = Time.unscaledTime + clip.length + 0.1f;
                Begin(p, 0f);
                Active.Add(p);
                if (DebugLog)
                {
                    p.Info = clip.name + " fixed via=" + (i == 0 ? "A" : "B");
                    _log?.LogInfo("PortalSound: start " + p.Info + $" dist={dist:F1} proxies={Active.Count}");
                }
            }
        }

        /// <summary>
        /// One pooled proxy. Src is null for fixed one-shots, Portal is the entry portal index, and
        /// Key is -1 whenever the proxy is not in ByKey. Dirty marks a proxy that received custom
        /// curves, so it is rebuilt rather than reused, and EndTime applies only to fixed proxies.
        /// </summary>
        private sealed class Proxy
        {
            public GameObject Go;
            public Transform Tf;
            public AudioSource Aud;
            public AudioSource Src;
            public int Portal;
            public long Key;
            public bool Dirty;
            public float EndTime;
            public string Info;
        }

        /// <summary>
        /// Reuses a free proxy first and creates one only below the cap. A dirty proxy is destroyed
        /// and replaced by a new object that is not counted again, since it takes the old one's
        /// slot; its old id leaves ProxySourceIds.
        /// </summary>
        private static Proxy Acquire()
        {
            EnsureRoot();
            Proxy p;
            if (Free.Count > 0)
            {
                p = Free.Pop();
            }
            else if (_total < MaxProxies)
            {
                p = Create();
            }
            else
            {
                if (DebugLog)
                {
                    _log?.LogInfo($"PortalSound: proxy cap {MaxProxies} reached, sound skipped");
                }
                return null;
            }

            if (p.Dirty)
            {
                ProxySourceIds.Remove(p.Aud.GetInstanceID());
                UnityEngine.Object.Destroy(p.Go);
                p = Create(count: false);
            }
            return p;
        }

        /// <summary>
        /// The object starts inactive with playOnAwake off, so nothing sounds until Begin. The id
        /// is registered at once so the scan never mirrors it.
        /// </summary>
        private static Proxy Create(bool count = true)
        {
            GameObject go = new GameObject("PortalSoundProxy");
            go.transform.SetParent(_root, false);
            AudioSource aud = go.AddComponent<AudioSource>();
            aud.playOnAwake = false;
            go.SetActive(false);
            Proxy p = new Proxy
            {
                Go = go,
                Tf = go.transform,
                Aud = aud
            };
            ProxySourceIds.Add(aud.GetInstanceID());
            if (count)
            {
                _total++;
            }
            return p;
        }

        /// <summary>
        /// The root is created on first need and kept across scene loads.
        /// </summary>
        private static void EnsureRoot()
        {
            if (_root != null)
            {
                return;
            }
            GameObject root = new GameObject("PortalSoundRoot");
            UnityEngine.Object.DontDestroyOnLoad(root);
            _root = root.transform;
        }

        // Called from LateTick when the root container has been destroyed between frames; everyone in
        // these tracking lists is already dead, so just let go of the references.
        private static void ResetPools()
        {
            Active.Clear();
            Free.Clear();
            ByKey.Clear();
            ProxySourceIds.Clear();
            _total = 0;
        }

        /// <summary>
        /// The object is activated before Play because Unity does not play a source on an inactive
        /// object. The start time is applied only when it lies inside the clip: 1.5 into a 3 s clip
        /// seeks, while 0 or 4 starts from the beginning.
        /// </summary>
        private static void Begin(Proxy p, float startTime)
        {
            p.Go.SetActive(true);
            AudioSource a = p.Aud;
            if (a.clip != null && startTime > 0f && startTime < a.clip.length)
            {
                a.time = startTime;
            }
            a.Play();
        }

        /// <summary>
        /// Swap-remove in constant time; the order of Active is not kept.
        /// </summary>
        private static void ReleaseAt(int index)
        {
            Proxy p = Active[index];
            Active[index] = Active[Active.Count - 1];
            Active.RemoveAt(Active.Count - 1);
            Release(p);
        }

        /// <summary>
        /// Clears the key, source and Info so no stale link survives reuse. A proxy whose object
        /// was destroyed is not pooled, and _total drops so a replacement can be created.
        /// </summary>
        private static void Release(Proxy p)
        {
            if (DebugLog && p.Info != null)
            {
                _log?.LogInfo("PortalSound: stop " + p.Info);
            }
            if (p.Key != -1)
            {
                ByKey.Remove(p.Key);
            }
            p.Key = -1;
            p.Src = null;
            p.Info = null;
            if (p.Go == null)
            {
                _total = Math.Max(0, _total - 1);
                return;
            }
            p.Aud.Stop();
            p.Aud.clip = null;
            p.Go.SetActive(false);
            Free.Push(p);
        }

        /// <summary>
        /// Release has already removed each key from ByKey; clearing the map also drops any key
        /// left without a proxy.
        /// </summary>
        private static void ReleaseAll()
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Release(Active[i]);
            }
            Active.Clear();
            ByKey.Clear();
        }

        /// <summary>
        /// Copies the source's playback settings, applying VolumeScale and forcing mute off.
        /// Spread, spatial blend and reverb curves are copied only when they hold keys, and doing
        /// so marks the proxy Dirty. A failed curve copy is only logged, so the proxy still plays
        /// with the scalar settings.
        /// </summary>
        private static void Init(Proxy p, AudioSource s)
        {
            AudioSource a = p.Aud;
            a.clip = s.clip;
            a.loop = s.loop;
            a.volume = Mathf.Clamp01(s.volume * VolumeScale);
            a.pitch = s.pitch;
            a.spatialBlend = s.spatialBlend;
            a.minDistance = s.minDistance;
            a.maxDistance = s.maxDistance;
            a.dopplerLevel = s.dopplerLevel;
            a.spread = s.spread;
            a.panStereo = s.panStereo;
            a.priority = s.priority;
            a.reverbZoneMix = s.reverbZoneMix;
            a.bypassEffects = s.bypassEffects;
            a.bypassListenerEffects = s.bypassListenerEffects;
            a.bypassReverbZones = s.bypassReverbZones;
            a.outputAudioMixerGroup = s.outputAudioMixerGroup;
            a.ignoreListenerPause = s.ignoreListenerPause;
            a.mute = false;
            a.rolloffMode = s.rolloffMode;
            try
            {
                if (s.rolloffMode == AudioRolloffMode.Custom)
                {
                    AnimationCurve rolloff = s.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                    if (rolloff != null)
                    {
                        a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rolloff);
                    }
                }
                AnimationCurve spread = s.GetCustomCurve(AudioSourceCurveType.Spread);
                if (spread != null && spread.length > 0)
                {
                    a.SetCustomCurve(AudioSourceCurveType.Spread, spread);
                    p.Dirty = true;
                }
                AnimationCurve spatial = s.GetCustomCurve(AudioSourceCurveType.SpatialBlend);
                if (spatial != null && spatial.length > 0)
                {
                    a.SetCustomCurve(AudioSourceCurveType.SpatialBlend, spatial);
                    p.Dirty = true;
                }
                AnimationCurve reverbMix = s.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix);
                if (reverbMix != null && reverbMix.length > 0)
                {
                    a.SetCustomCurve(AudioSourceCurveType.ReverbZoneMix, reverbMix);
                    p.Dirty = true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog)
                {
                    _log?.LogWarning("PortalSound: copying curves failed (" + ex.Message + ")");
                }
            }
        }

        /// <summary>
        /// Returns false when the proxy should be released. A fixed proxy lives while it plays and
        /// before EndTime. A mirror ends when its source stops, loses its clip, is muted or moves
        /// out of range, or when the listener can no longer hear the image. A changed clip restarts
        /// the proxy at the source's time. Otherwise position, volume, pitch, doppler, loop and
        /// play time follow the source.
        /// </summary>
        private static bool UpdateProxy(Proxy p)
        {
            if (p.Go == null)
            {
                return false;
            }

            if (p.Src == null && p.Key == -1)
            {
                return p.Aud.isPlaying && Time.unscaledTime < p.EndTime;
            }

            AudioSource src = p.Src;
            if (src == null || !src.isPlaying)
            {
                return false;
            }
            if (src.clip == null || src.mute)
            {
                return false;
            }
            AudioSource a = p.Aud;
            if (src.clip != a.clip)
            {
                Init(p, src);
                Begin(p, src.time);
            }
            else if (!a.isPlaying)
            {
                return false;
            }

            System.Numerics.Vector3 srcPos = NumericsConvert.ToN(src.transform.position);
            GetEntry(p.Portal, out PortalFrame entry, out PortalSize size);
            // 1 m of slack on both limits for a proxy that is already playing.
            if (!PortalAudio.TryMapSource(p.Portal == 0 ? _ab : _ba, entry, size, srcPos,
                    Reach + 1f, src.maxDistance + 1f, out System.Numerics.Vector3 image, out float dist))
            {
                return false;
            }
            // Stop once the listener can no longer hear the image.
            GetEntry(1 - p.Portal, out PortalFrame other, out PortalSize otherSize);
            if (!_haveListener || !PortalAudio.ListenerHearsImage(other, NumericsConvert.ToN(_listenerPos), srcPos, image, src.maxDistance + 1f))
            {
                return false;
            }

            p.Tf.SetPositionAndRotation(NumericsConvert.ToU(image),
                NumericsConvert.ToU((p.Portal == 0 ? _ab : _ba).TransformRotation(NumericsConvert.ToN(src.transform.rotation))));
            a.volume = Mathf.Clamp01(src.volume * VolumeScale);
            a.pitch = src.pitch;
            a.dopplerLevel = src.dopplerLevel;
            if (a.loop != src.loop)
            {
                a.loop = src.loop;
            }
            float t = src.time;
            float drift = Mathf.Abs(a.time - t);
            // The proxy is re-seeked only when it is more than 0.05 s off and the source time lies
            // inside the clip.
            if (drift > 0.05f && a.clip != null && t < a.clip.length)
            {
                float len = a.clip.length;
                float loopError = Mathf.Abs(a.time - t);
                // A looping clip whose cursor is only off by the wrap point is left alone.
                if (!src.loop || Mathf.Min(loopError, len - loopError) > 0.05f)
                {
                    a.time = t;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the full hierarchy path by prepending each parent, for example Root/Arm/Gun, for
        /// log messages.
        /// </summary>
        private static string Path(Transform t)
        {
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                sb.Insert(0, p.name + "/");
            }
            return sb.ToString();
        }
    }
}
