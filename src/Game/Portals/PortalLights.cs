#nullable disable
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Renders the game's dynamic lamps through the portal pair. Before FXManager.FXForwardPlus(camera)
    /// runs for the main camera or a portal view, lamps near a portal are cloned into persistent proxy
    /// lamps placed at the mirrored pose behind the other portal, and spliced into the game's lamp list
    /// at index InsertAfter so the lamp cap does not drop them. A finalizer deactivates the proxies
    /// again once the forward+ pass is done.
    ///
    /// FXManager.FXLights(camera) is patched as well: in portal views its near and far frustum planes
    /// are widened, and with DebugLog on the submitted lamps are checked for proxies.
    ///
    /// MaxProxies = 0 leaves the renderer untouched.
    /// </summary>
    internal static class PortalLights
    {
        public static bool Enabled = true;
        public static float Reach = 20f;
        public static int MaxProxies = 6;
        public static float IntensityScale = 1f;
        public static int InsertAfter = 24;
        public static bool DebugLog;
        public static bool RelaxFrustum = true;

        private static ManualLogSource _log;
        private static Harmony _harmony;
        private static bool _installed;

        // Field refs into FXManager and CL_Lamp, bound in Install.
        private static AccessTools.FieldRef<FXManager, List<CL_Lamp>> _lightsRef;
        private static AccessTools.FieldRef<CL_Lamp, float> _multRef;
        private static AccessTools.FieldRef<FXManager, Plane[]> _planesRef;
        private static AccessTools.FieldRef<FXManager, CL_Lamp[]> _activeRef;
        private static AccessTools.FieldRef<FXManager, int> _activeCountRef;

        // Proxy lamps: persistent, inactive CL_Lamp objects under _root, activated per pass and
        // destroyed in Shutdown.
        private static GameObject _root;
        private static readonly List<CL_Lamp> Pool = new List<CL_Lamp>();
        private static int _active;
        // Per-pass state: the entry index containing the camera (-1 = real pass, both maps) and
        // which call of the pass this is (only k == 1 is mirrored in portal passes).
        private static int _passEntry = -1;
        private static int _passK;

        /// <summary>
        /// Map 0 mirrors through A to B, map 1 through B to A. Dist is the distance to the entry
        /// rectangle and is the sort key.
        /// </summary>
        private struct Cand { public CL_Lamp Lamp; public int Map; public float Dist; }
        private static readonly List<Cand> Cands = new List<Cand>(32);
        private static readonly Comparison<Cand> ByDist = (a, b) => a.Dist.CompareTo(b.Dist);

        // Pair cache (both portals), refreshed once per frame.
        private static int _pairFrame = -1;
        private static bool _both;
        private static PortalFrame _fa, _fb;
        private static PortalSize _sa, _sb;
        private static PortalTransform _ab, _ba;

        private static readonly HashSet<string> SeenTypes = new HashSet<string>();
        private static float _nextLog;
        private static int _dbgPasses, _dbgProxies, _dbgMax;
        // kind: 0 main pass, 1 entry A pass, 2 entry B pass.
        private static int _kind;
        private static readonly int[] DbgCalls = new int[3];      // forward+ calls seen
        private static readonly int[] DbgCands = new int[3];      // lamps passing the reach and view tests
        private static readonly int[] DbgProxies = new int[3];    // proxies spliced
        private static readonly int[] DbgSubmitted = new int[3];  // proxies present in the submitted lamps
        private static readonly string[] KindName = { "main", "A", "B" };
        private static readonly string[] DbgSnap = new string[3];
        // 0 unusable, 1 behind, 2 far, 3 exitCloser, 4 coneMiss, 5 ok
        private static readonly int[] DbgRej = new int[6];
        private static readonly string[] RejName = { "unusable", "behind", "far", "exitCloser", "coneMiss", "ok" };
        // Name of the first mirrored source lamp, for the diagnostics snapshot.
        private static string _dbgSrcName = "";

        public static void Install(ConfigFile cfg, Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _harmony = harmony;
            Enabled = cfg.Bind("Lights", "Enabled", true,
                "Dynamic lights (flashlight, flares, lanterns) near a portal also light the far side as seen through it "
                + "(and the player's side as seen from the other portal).").Value;
            Reach = cfg.Bind("Lights", "Reach", 20f,
                "A lamp is mirrored through a portal only when it is within this distance (m) of the portal rectangle.").Value;
            MaxProxies = cfg.Bind("Lights", "MaxProxies", 6,
                "Most mirrored lamps per rendered view (the game submits at most 31 lamps per camera).").Value;
            IntensityScale = cfg.Bind("Lights", "IntensityScale", 1f,
                "Multiplier on the mirrored lamps' intensity.").Value;
            InsertAfter = cfg.Bind("Lights", "InsertAfter", 24,
                "Mirrored lamps are inserted at this index of the game's distance-sorted lamp list so the 31 lamp cap "
                + "does not drop them. Keep InsertAfter + MaxProxies at or below 31.").Value;
            DebugLog = cfg.Bind("Lights", "DebugLog", false,
                "Log mirrored lamp counts once per second and the first time each lamp type is mirrored.").Value;
            RelaxFrustum = cfg.Bind("Lights", "RelaxFrustum", true,
                "In portal views, widen the lamp frustum's near and far planes so lamp images just behind the "
                + "exit portal are not culled.").Value;
            // Clamped to 0..16. 0 turns mirroring off in the prefix.
            MaxProxies = Mathf.Clamp(MaxProxies, 0, 16);

            try
            {
                _lightsRef = AccessTools.FieldRefAccess<FXManager, List<CL_Lamp>>("lights");
                _multRef = AccessTools.FieldRefAccess<CL_Lamp, float>("intensityMultiplier");
                _planesRef = AccessTools.FieldRefAccess<FXManager, Plane[]>("frustrumPlanesCachedArray");
                _activeRef = AccessTools.FieldRefAccess<FXManager, CL_Lamp[]>("lightsActive");
                _activeCountRef = AccessTools.FieldRefAccess<FXManager, int>("lightsActiveCount");
                var lights = AccessTools.DeclaredMethod(typeof(FXManager), "FXLights", new[] { typeof(Camera) });
                // The patch methods take __instance, so only an instance method is patched.
                if (lights != null && !lights.IsStatic)
                {
                    harmony.Patch(original: lights,
                        prefix: new HarmonyMethod(typeof(PortalLights), nameof(LightsPrefix)),
                        postfix: new HarmonyMethod(typeof(PortalLights), nameof(LightsPostfix)));
                }
                else
                {
                    log.LogWarning("PortalLights: FXManager.FXLights(Camera) not found; frustum relax and diagnostics off");
                }
                var fp = AccessTools.DeclaredMethod(typeof(FXManager), "FXForwardPlus", new[] { typeof(Camera) });
                if (fp == null || fp.IsStatic)
                {
                    log.LogWarning("PortalLights: FXManager.FXForwardPlus(Camera) not found; lights through portals disabled");
                    return;
                }
                harmony.Patch(original: fp,
                    prefix: new HarmonyMethod(typeof(PortalLights), nameof(ForwardPlusPrefix)),
                    finalizer: new HarmonyMethod(typeof(PortalLights), nameof(ForwardPlusFinalizer)));
                // Set only after both patches succeed. Until then the prefix does nothing.
                _installed = true;
                log.LogInfo($"PortalLights: patched FXManager.FXForwardPlus (enabled={Enabled}, reach={Reach:F0} m, max proxies={MaxProxies})");
            }
            catch (Exception e)
            {
                log.LogWarning($"PortalLights: setup failed ({e.GetType().Name}: {e.Message}); lights through portals disabled");
            }
        }

        public static void Shutdown()
        {
            // Proxies are deactivated before being destroyed, and the pass marker is cleared so no
            // pass state outlives the pool.
            try { EndPassLamps(); } catch { }
            _passEntry = -1;
            for (int i = 0; i < Pool.Count; i++)
            {
                if (Pool[i] != null)
                {
                    UnityEngine.Object.Destroy(Pool[i].gameObject);
                }
            }
            Pool.Clear();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
        }

        // Called every frame: logs and resets the counters once per second.
        public static void LateTick()
        {
            // Without DebugLog nothing is logged or reset here.
            if (!DebugLog || Time.unscaledTime < _nextLog)
            {
                return;
            }
            _nextLog = Time.unscaledTime + 1f;
            // A second with no passes and no calls writes no log line, but the counters are still
            // reset.
            if (_dbgPasses > 0 || DbgCalls[0] + DbgCalls[1] + DbgCalls[2] > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"PortalLights/s: passes={_dbgPasses} proxies={_dbgProxies} maxPerPass={_dbgMax} pool={Pool.Count} both={_both}");
                for (int k = 0; k < 3; k++)
                {
                    sb.Append($" | {KindName[k]}: calls={DbgCalls[k]} cands={DbgCands[k]} proxies={DbgProxies[k]} submittedProxies={DbgSubmitted[k]}");
                }
                sb.Append(" | rej:");
                for (int k = 0; k < DbgRej.Length; k++)
                {
                    sb.Append($" {RejName[k]}={DbgRej[k]}");
                }
                _log?.LogInfo(sb.ToString());
                for (int k = 0; k < 3; k++)
                {
                    if (DbgSnap[k] != null)
                    {
                        _log?.LogInfo("PortalLights/first[" + KindName[k] + "]: " + DbgSnap[k]);
                    }
                }
            }
            _dbgPasses = 0;
            _dbgProxies = 0;
            _dbgMax = 0;
            Array.Clear(DbgCalls, 0, 3);
            Array.Clear(DbgCands, 0, 3);
            Array.Clear(DbgProxies, 0, 3);
            Array.Clear(DbgSubmitted, 0, 3);
            Array.Clear(DbgRej, 0, DbgRej.Length);
            for (int k = 0; k < 3; k++)
            {
                DbgSnap[k] = null;
            }
        }

        // Pass markers, set around each portal pass.
        public static void BeginPass(int entry, int k) { _passEntry = entry; _passK = k; }
        public static void EndPass() { _passEntry = -1; }

        // Runs before FXManager.FXForwardPlus(camera): splices proxy lamps into the lamp list for this
        // pass; the finalizer deactivates them afterwards.
        private static void ForwardPlusPrefix(FXManager __instance, Camera camera)
        {
            // Skips the call while proxies from an earlier call are still active, so one pool slot
            // is never handed to two passes at once.
            if (!Enabled || !_installed || MaxProxies <= 0 || _active != 0)
            {
                return;
            }
            // Maps the pass to a diagnostics slot: -1 (real pass) to 0, entry 0 to 1, entry 1 to
            // 2.
            _kind = _passEntry >= 0 ? 1 + _passEntry : 0;
            if (DebugLog) DbgCalls[_kind]++;
            long pt = EntityPerf.Begin();
            try
            {
                // Pass classification: entry-i pass maps entry i, main camera pass maps both, other cameras never.
                int maps;
                if (_passEntry >= 0)
                {
                    // Other calls within a portal pass get no proxies.
                    if (_passK != 1)
                    {
                        return;
                    }
                    // Entry 0 sets bit 0 (mirror through A), entry 1 sets bit 1 (mirror through
                    // B).
                    maps = 1 << _passEntry;
                }
                else
                {
                    // Cameras other than the main camera outside a portal pass get no proxies.
                    if (camera == null || camera != Camera.main)
                    {
                        return;
                    }
                    // Both bits: the main camera sees light from both directions.
                    maps = 3;
                }
                if (!Pair())
                {
                    return;
                }
                Gather(__instance, maps);
                if (DebugLog) DbgCands[_kind] += Cands.Count;
                if (Cands.Count == 0)
                {
                    return;
                }
                Cands.Sort(ByDist);
                // Per-pass cap: the nearest MaxProxies candidates are mirrored.
                int capped = Math.Min(Cands.Count, MaxProxies);
                // Proxies are taken nearest first, so when more candidates pass than MaxProxies,
                // the farthest are dropped.
                Activate(__instance, capped);
            }
            catch (Exception e)
            {
                _log?.LogError($"PortalLights prefix failed: {e}");
                // Deactivates any proxies activated before the throw, so they do not stay in the
                // list for the game's pass.
                try { EndPassLamps(); } catch { }
            }
            finally
            {
                EntityPerf.End(EntityPerf.Sys.Lights, pt);
            }
        }

        // Runs after FXManager.FXForwardPlus(camera), also when it threw: deactivates this pass's proxies.
        private static Exception ForwardPlusFinalizer(Exception __exception)
        {
            if (_active != 0)
            {
                try
                {
                    EndPassLamps();
                }
                catch (Exception e)
                {
                    _log?.LogError($"PortalLights cleanup failed: {e}");
                }
            }
            // Returning the caught exception rethrows it unchanged. Cleanup runs either way.
            return __exception;
        }

        // For a portal camera, widen the near and far frustum planes that gate the lamps, so lamps
        // just behind the exit portal are not culled. Planes: 0 left,1 right,2 bottom,3 top,4 near,5 far.
        // Main camera untouched.
        private static void LightsPrefix(FXManager __instance, Camera camera)
        {
            // Only portal cameras inside a portal pass are widened. The main camera's frustum is
            // never touched.
            if (!RelaxFrustum || _passEntry < 0 || camera == null || camera == Camera.main)
            {
                return;
            }
            try
            {
                var planes = _planesRef.Invoke(__instance);
                // Indices 4 and 5 are written below, so shorter arrays are left alone.
                if (planes == null || planes.Length < 6)
                {
                    return;
                }
                var tr = camera.transform;
                var fwd = tr.forward;
                var pos = tr.position;
                // The near plane's normal is the camera forward and it sits max(Reach, 1) behind
                // the camera. With Reach 20, lamps up to 20 m behind a portal camera stay in.
                planes[4] = new Plane(fwd, pos - fwd * Math.Max(Reach, 1f));
                // The far plane is pushed to four times max(farClipPlane, 100) ahead. A 50 m far
                // clip gives 400 m.
                planes[5] = new Plane(-fwd, pos + fwd * (Math.Max(camera.farClipPlane, 100f) * 4f));
            }
            catch (Exception e)
            {
                _log?.LogError($"PortalLights frustum relax failed: {e.Message}");
            }
        }

        // Diagnostics: check whether the proxies ended up in the submitted arrays.
        private static void LightsPostfix(FXManager __instance)
        {
            // Without active proxies there is nothing to look for in the submitted arrays.
            if (!DebugLog || _active == 0)
            {
                return;
            }
            try
            {
                var active = _activeRef.Invoke(__instance);
                int n = _activeCountRef.Invoke(__instance);
                int submitted = 0;
                // Counts pool proxies found among the first n submitted lamps. Each proxy is
                // counted at most once.
                for (int i = 0; i < _active && i < Pool.Count; i++)
                {
                    for (int k = 0; k < n && k < active.Length; k++)
                    {
                        if (active[k] == Pool[i])
                        {
                            submitted++;
                            break;
                        }
                    }
                }
                DbgSubmitted[_kind] += submitted;
                // Only one snapshot per kind each second, taken from the first pool proxy.
                if (DbgSnap[_kind] == null && Pool.Count > 0 && Pool[0] != null)
                {
                    var p = Pool[0];
                    var lights = _lightsRef.Invoke(__instance);
                    // -2 marks a null lamp list, so it is not confused with -1 (proxy not in the
                    // list).
                    int idx = lights != null ? lights.IndexOf(p) : -2;
                    int slot = -1;
                    for (int k = 0; k < n && k < active.Length; k++)
                    {
                        if (active[k] == p)
                        {
                            slot = k;
                            break;
                        }
                    }
                    DbgSnap[_kind] =
                        $"pos={p.transform.position} curRange={p.curRange:F1} intensity={p.GetCurrentIntensity():F2} fade={p.GetFade():F2} " +
                        $"color={p.color} lampActive={p.lampActive} enabled={p.enabled} activeInHierarchy={p.gameObject.activeInHierarchy} " +
                        $"realRadius={p.RealRadius():F1} listIndex={idx}/{lights?.Count ?? -1} submittedCount={n} gridSlot={slot} " +
                        $"submittedProxies={submitted}/{_active} src='{_dbgSrcName}'";
                }
            }
            catch (Exception e)
            {
                _log?.LogError($"PortalLights postfix failed: {e.Message}");
            }
        }

        private static bool Pair()
        {
            int f = Time.frameCount;
            // Several passes run per frame, so the pair and both transforms are computed once per
            // frame and then reused.
            if (f == _pairFrame)
            {
                return _both;
            }
            PortalPairCache.Refresh();
            _pairFrame = f;
            _both = PortalPairCache.Both;
            if (_both)
            {
                _fa = PortalPairCache.FrameA;
                _fb = PortalPairCache.FrameB;
                _sa = PortalPairCache.SizeA;
                _sb = PortalPairCache.SizeB;
                // _ab carries a pose from A's side to B's side and serves map 0. _ba serves map 1.
                _ab = new PortalTransform(_fa, _fb);
                _ba = new PortalTransform(_fb, _fa);
            }
            return _both;
        }

        // Collects the lamps to mirror for the given maps (bit 0: through portal A, bit 1: through
        // portal B). Inactive, bounded and zero-radius lamps are skipped.
        private static void Gather(FXManager fx, int maps)
        {
            Cands.Clear();
            var lights = _lightsRef.Invoke(fx);
            if (lights == null)
            {
                return;
            }
            for (int i = 0; i < lights.Count; i++)
            {
                var l = lights[i];
                // Pool proxies fail the activeInHierarchy test here because the prefix only
                // gathers with _active == 0. So a proxy is never mirrored again.
                if (l == null || !l.lampActive || !l.enabled || l.useBounds || !l.gameObject.activeInHierarchy)
                {
                    DbgRej[0]++;
                    continue;
                }
                var p = NumericsConvert.ToN(l.transform.position);
                float r = l.RealRadius();
                // A lamp whose radius is 0.01 or less lights nothing and is rejected as unusable.
                if (r <= 0.01f)
                {
                    DbgRej[0]++;
                    continue;
                }
                if ((maps & 1) != 0) Consider(l, p, r, 0);
                if ((maps & 2) != 0) Consider(l, p, r, 1);
            }
        }

        // Map 0: lamp in front of portal A, mirrored out of portal B; map 1 the reverse.
        private static void Consider(CL_Lamp l, System.Numerics.Vector3 p, float radius, int map)
        {
            var entry = map == 0 ? _fa : _fb;
            var exit = map == 0 ? _fb : _fa;
            var entrySize = map == 0 ? _sa : _sb;
            var exitSize = map == 0 ? _sb : _sa;
            // The 0.05 passed with the position is handed to PortalAudio.InFront along with portal
            // entry.
            if (!PortalAudio.InFront(entry, p, PortalAudio.FrontSlack))
            {
                DbgRej[1]++;
                return;
            }
            float d = PortalAudio.DistanceToRect(entry, entrySize, p);
            // The lamp must be within both Reach and its own radius of the entry rectangle. With
            // Reach 20 and radius 8, the limit is 8 m.
            if (d > Math.Min(Reach, radius))
            {
                DbgRej[2]++;
                return;
            }
            // A point lamp closer to the exit portal is not mirrored.
            if (l.angle <= 0f && PortalAudio.DistanceToRect(exit, exitSize, p) < d)
            {
                DbgRej[3]++;
                return;
            }
            // A spot's cone must reach the portal rectangle.
            if (l.angle > 0f && !ConeReaches(l, entry, entrySize, p))
            {
                DbgRej[4]++;
                return;
            }
            DbgRej[5]++;
            Cands.Add(new Cand { Lamp = l, Map = map, Dist = d });
        }

        private static bool ConeReaches(CL_Lamp l, PortalFrame entry, PortalSize entrySize, System.Numerics.Vector3 p)
        {
            // Compare the angle to the portal centre with the cone plus the rectangle's angular half-extent
            // and a small margin.
            var to = entry.Position - p;
            float d = to.Length();
            // A lamp at the portal centre has no direction to test and always counts as reaching.
            if (d < 0.001f)
            {
                return true;
            }
            // Half the rectangle's diagonal. A 2 x 3 portal gives sqrt(13) / 2, about 1.80.
            float half = Mathf.Sqrt(entrySize.Width * entrySize.Width + entrySize.Height * entrySize.Height) * 0.5f;
            // At d = 10 that is asin(0.18), about 10.4°. When the lamp is within the
            // half-diagonal, the whole hemisphere (90°) counts.
            float halfAngle = d > half ? Mathf.Asin(half / d) * Mathf.Rad2Deg : 90f;
            // For angle 60 and a 10.4° half-angle, the limit is 39 + 10.4 + 5 = 54.4°.
            return Vector3.Angle(l.transform.forward, NumericsConvert.ToU(to / d)) <= l.angle * 0.65f + halfAngle + 5f;
        }

        private static CL_Lamp GetProxy(int i)
        {
            // The pool only grows, one proxy per index asked for. Objects are created inactive so
            // the lamp component is not enabled before Activate sets its fields.
            while (Pool.Count <= i)
            {
                if (_root == null)
                {
                    _root = new GameObject("PortalGun_LightProxies");
                    // Proxies survive scene loads. Only Shutdown destroys them.
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                var go = new GameObject("PortalGun_LightProxy");
                go.SetActive(false);
                go.transform.SetParent(_root.transform, false); // live under _root, not the camera
                Pool.Add(go.AddComponent<CL_Lamp>());
            }
            var pr = Pool[i];
            if (pr == null)
            {
                // A destroyed proxy is dropped and the slot refilled. The recursion ends because
                // each step shortens the pool or the while loop grows it back.
                Pool.RemoveAt(i);
                return GetProxy(i);
            }
            return pr;
        }

        // Copies the first n candidates into proxy lamps at their mirrored pose and moves each proxy
        // to InsertAfter in the lamp list.
        private static void Activate(FXManager fx, int n)
        {
            var lights = _lightsRef.Invoke(fx);
            for (int i = 0; i < n; i++)
            {
                var c = Cands[i];
                var l = c.Lamp;
                if (l == null)
                {
                    // The candidate is skipped without using a pool slot.
                    continue; // destroyed between gather and splice
                }
                // Indexed by _active, not i, so a skipped destroyed candidate does not use up a
                // pool slot.
                var pr = GetProxy(_active);
                var x = c.Map == 0 ? _ab : _ba;
                var srcT = l.transform;
                var pos = x.TransformPoint(NumericsConvert.ToN(srcT.position));
                var rot = x.TransformRotation(NumericsConvert.ToN(srcT.rotation));
                pr.transform.SetPositionAndRotation(NumericsConvert.ToU(pos), NumericsConvert.ToU(rot));
                // All fields are copied while the proxy is still inactive, so it is enabled with
                // the source lamp's values already in place.
                pr.lampActive = true;
                pr.range = l.range;
                pr.curRange = l.curRange;
                pr.attentuation = l.attentuation;
                pr.startColor = l.startColor;
                pr.color = l.color;
                pr.angle = l.angle;
                // IntensityScale applies only to the copy. The source lamp keeps its intensity.
                pr.intensity = l.intensity * IntensityScale;
                pr.bypassLightmap = l.bypassLightmap;
                pr.emissiveMult = l.emissiveMult;
                pr.forwardPlusHiddenMult = l.forwardPlusHiddenMult;
                pr.corruptionIntensity = l.corruptionIntensity;
                pr.useBounds = false;
                pr.anim = default(CL_Lamp.Animations);
                pr.prioritizeOnEnable = false;
                pr.isEffector = false;
                // fadeStart and InstantFade both take the source lamp's current fade, so the copy
                // starts at the same brightness.
                pr.fadeStart = l.GetFade();
                pr.gameObject.SetActive(true);
                // Counted right after activation, so cleanup also deactivates this proxy if a
                // later line throws.
                _active++;
                pr.InstantFade(l.GetFade());
                // Intensity multiplier after the fade, so the fade does not overwrite it.
                _multRef.Invoke(pr) = _multRef.Invoke(l);
                // Placed at InsertAfter so the 31 lamp cap keeps it. A negative setting is treated
                // as 0.
                MoveTo(lights, pr, Mathf.Max(0, InsertAfter));
                if (DebugLog)
                {
                    if (i == 0)
                    {
                        _dbgSrcName = l.gameObject.name;
                    }
                    LogFirst(l, c.Map);
                }
            }
            _dbgPasses++;
            _dbgProxies += _active;
            if (DebugLog) DbgProxies[_kind] += _active;
            if (_active > _dbgMax)
            {
                _dbgMax = _active;
            }
        }

        // Move the proxy to `index` in the lamp list (or to the end when the list is shorter).
        private static void MoveTo(List<CL_Lamp> lights, CL_Lamp pr, int index)
        {
            if (lights == null)
            {
                return;
            }
            // A proxy not in the list is left alone.
            int cur = lights.LastIndexOf(pr);
            if (cur < 0)
            {
                return;
            }
            lights.RemoveAt(cur);
            // Clamped to the shortened list. With 10 lamps and InsertAfter 24, the proxy goes back
            // to the end (index 9).
            lights.Insert(Math.Min(index, lights.Count), pr);
        }

        // Deactivates this pass's proxies and resets the active count.
        private static void EndPassLamps()
        {
            int n = _active;
            // Zeroed before the loop, so the prefix and finalizer see no active proxies even if a
            // SetActive call throws.
            _active = 0;
            for (int k = 0; k < n && k < Pool.Count; k++)
            {
                if (Pool[k] != null)
                {
                    Pool[k].gameObject.SetActive(false);
                }
            }
        }

        private static void LogFirst(CL_Lamp src, int map)
        {
            string name = src.gameObject.name;
            string type = name + (src.angle > 0f ? "/spot" : "/point");
            // Logs once per lamp name and spot/point kind. HashSet.Add is false for a repeat.
            if (!SeenTypes.Add(type))
            {
                return;
            }
            _log?.LogInfo("PortalLights: first mirror of lamp '" + name + "' (" + (src.angle > 0f ? "spot " + src.angle.ToString("F0") : "point")
                + ", " + $"range {src.range:F1}, intensity {src.intensity:F2}, anim {src.anim}) via {(map == 0 ? "A->B" : "B->A")}");
        }
    }
}
