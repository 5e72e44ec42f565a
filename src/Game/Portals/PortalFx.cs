/*
 * Wraps the game's FXManager calls for a portal camera render, so the portal view gets the exit
 * side's look without leaving changes in the main view's shared state. Apply is the per-render
 * entry: it resolves reflection handles once, runs ApplyCameraFx, then calls the FXForwardPlus
 * delegate between Snapshot and Restore. All game members are looked up by name through
 * AccessTools and cached in static fields; a missing member logs a warning and turns that step
 * into a no-op. The static snapshot buffers are reused on every call, so calls must not overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using DarkMachine.Collections;
using HarmonyLib;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Renders a portal's exit view with the game's own lamp lighting and camera FX.
    /// Lighting goes through <see cref="FXManager"/>'s FXForwardPlus for the portal
    /// camera. Because that call also advances the decal generators' timing state,
    /// each render snapshots that state first and writes it back in a finally block,
    /// so portal renders do not speed up decal animation.
    /// </summary>
    internal static class PortalFx
    {
        /// <summary>
        /// Set before any lookup runs, so a failed resolution is never retried.
        /// </summary>
        private static bool _resolved;
        private static Action<FXManager, Camera> _forwardPlus;
        private static IList _decals;
        private static FieldInfo _fTimeout, _fScaleTime, _fGradientPos, _fGeneration;

        private static int _snapCount;
        private static ManualLogSource _log;

        private static FieldInfo _regionField;
        private static FieldInfo _regionData;
        private static bool _regionResolved;
        private static FieldInfo _heapField;
        private static bool _heapResolved;
        /// <summary>
        /// Reused buffer for the zone heap's contents while CameraFX runs. It grows on demand and
        /// is never shrunk.
        /// </summary>
        private static object[] _zoneSnap = new object[32];

        /// <summary>Call while <paramref name="portalCam"/> renders this frame.
        /// <paramref name="exitLevel"/> is the level this exit camera sits in (null when unknown);
        /// it drives <see cref="ApplyCameraFx"/>.</summary>
        public static void Apply(Camera portalCam, ManualLogSource log, M_Level exitLevel)
        {
            // The log is stored before Resolve, so warnings from the first resolution reach it. It
            // is replaced on every call.
            _log = log;
            Resolve();
            ApplyCameraFx(portalCam, exitLevel);
            var fxMan = FXManager.fxMan;
            // Camera FX has already been applied at this point, so a missing delegate or manager
            // skips only the lamp lighting.
            if (_forwardPlus == null || fxMan == null) { return; }
            // Restore sits in finally, so decal timing reverts even when the delegate throws.
            Snapshot();
            try { _forwardPlus(fxMan, portalCam); }
            catch (Exception e) { LogOnce("FXForwardPlus", e); }
            finally { Restore(); }
        }

        // ---------------------------------------------------------------
        // Camera-only FX. Two changes around FXManager.CameraFX:
        //   1. fxZones is cleared and restored so the portal view is not tinted by
        //      zones around the player.
        //   2. FXManager.regionFX.data is swapped to the exit level's region FX data
        //      (or the default look) for the call and restored afterwards.
        // ---------------------------------------------------------------
        private static void ApplyCameraFx(Camera portalCam, M_Level exitLevel)
        {
            var zones = ZoneHeap();
            int zoneCount = zones != null ? zones.Count : 0;
            if (zones != null)
            {
                // Grows to twice the needed size, so 40 zones give an 80-slot buffer.
                if (_zoneSnap.Length < zoneCount) { _zoneSnap = new object[zoneCount * 2]; }
                zones.CopyTo(_zoneSnap, 0);
                // Emptying the heap's backing list means CameraFX sees no zones during the portal
                // render.
                zones.Clear();
            }
            var store = RegionStore();
            object saved = null;
            if (store != null && _regionData != null)
            {
                saved = _regionData.GetValue(store);
                var exitRegion = exitLevel != null ? exitLevel.region : null;
                // The exit region's FX data is used only when that region opts into custom
                // settings; otherwise the manager's default look is used. If both are null, data
                // is left as it was.
                var look = exitRegion != null && exitRegion.useCustomFXSettings
                    ? exitRegion.fxData : FXManager.fxMan?.defaultLook;
                if (look != null) { _regionData.SetValue(store, look); }
            }
            try { FXManager.CameraFX(portalCam); }
            catch (Exception e) { LogOnce("CameraFX", e); }
            finally
            {
                // The saved value is written back even when it was null, so the store ends exactly
                // as it began.
                if (store != null && _regionData != null) { _regionData.SetValue(store, saved); }
                if (zones != null)
                {
                    // Zones are re-added in their copied order, so the heap layout is unchanged.
                    // Each slot is nulled so the buffer holds no references between renders.
                    zones.Clear();
                    for (int i = 0; i < zoneCount; i++) { zones.Add(_zoneSnap[i]); _zoneSnap[i] = null; }
                }
            }
        }

        // ---------------------------------------------------------------
        // Lookups
        // ---------------------------------------------------------------
        private static object RegionStore()
        {
            if (!_regionResolved)
            {
                _regionResolved = true;
                _regionField = AccessTools.Field(typeof(FXManager), "regionFX");
                // data is looked up on the declared type of regionFX. GetValue(null) below reads
                // regionFX as a static field.
                _regionData = _regionField != null ? AccessTools.Field(_regionField.FieldType, "data") : null;
                if (_regionField == null || _regionData == null)
                {
                    _log?.LogWarning("PortalFx: FXManager.regionFX not found; portal views use the "
                        + "player's region fog");
                }
            }
            return _regionField?.GetValue(null);
        }

        private static IList ZoneHeap()
        {
            var queue = FXManager.fxZones;
            if (queue == null) { return null; }
            if (!_heapResolved)
            {
                _heapResolved = true;
                // Resolved against the runtime type of the first non-null queue. A null result
                // makes ZoneHeap return null, which leaves the zones untouched.
                _heapField = AccessTools.Field(queue.GetType(), "_heap");
                if (_heapField == null)
                {
                    _log?.LogWarning("PortalFx: fxZones heap not found; main-view FX zones may flicker "
                        + "while portals render");
                }
            }
            return _heapField?.GetValue(queue) as IList;
        }

        // ---------------------------------------------------------------
        // Decal snapshot
        // ---------------------------------------------------------------
        // Per-decal timing state, saved before and restored after a portal render.
        // A decal is only restored if it is still in the same slot with the same generation.
        private static object[] _snapObj = new object[64];
        private static int[] _snapGen = new int[64];
        private static float[] _snapTimeout = new float[64];
        private static float[] _snapScale = new float[64];
        private static float[] _snapGrad = new float[64];

        private static void Snapshot()
        {
            // Resetting the count first means Restore does nothing if the snapshot aborts or is
            // skipped.
            _snapCount = 0;
            if (_decals == null) { return; }
            try
            {
                // decalGenArray is re-read on every render and stored in _decals, so Restore
                // compares against the current list object.
                var arr = (System.Collections.IList)AccessTools.Field(typeof(FXManager), "decalGenArray").GetValue(null);
                _decals = arr;
                int n = arr.Count;
                if (n > _snapObj.Length) { GrowSnapshot(n); }
                for (int i = 0; i < n; i++)
                {
                    var d = arr[i];
                    _snapObj[i] = d;
                    if (d == null) { continue; }
                    // The generation is saved so Restore can tell when a slot was reused during
                    // the render.
                    _snapGen[i] = (int)_fGeneration.GetValue(d);
                    _snapTimeout[i] = (float)_fTimeout.GetValue(d);
                    _snapScale[i] = (float)_fScaleTime.GetValue(d);
                    _snapGrad[i] = (float)_fGradientPos.GetValue(d);
                }
                _snapCount = n;
            }
            catch (Exception e)
            {
                _snapCount = 0;
                LogOnce("decal snapshot", e);
            }
        }

        private static void Restore()
        {
            if (_snapCount == 0 || _decals == null) { return; }
            try
            {
                // The minimum covers a list that shrank during the render; those removed slots are
                // simply not restored.
                int n = Math.Min(_snapCount, _decals.Count);
                for (int i = 0; i < n; i++)
                {
                    var d = _snapObj[i];
                    // A decal that was replaced or regenerated during the render keeps its new
                    // state instead of getting stale timing.
                    if (d == null || !ReferenceEquals(_decals[i], d) || (int)_fGeneration.GetValue(d) != _snapGen[i])
                    {
                        continue;
                    }
                    _fTimeout.SetValue(d, _snapTimeout[i]);
                    _fScaleTime.SetValue(d, _snapScale[i]);
                    _fGradientPos.SetValue(d, _snapGrad[i]);
                }
            }
            catch (Exception e)
            {
                LogOnce("decal restore", e);
            }
            finally
            {
                // Clearing the saved references keeps the buffer from holding decals alive between
                // renders.
                Array.Clear(_snapObj, 0, _snapCount);
                _snapCount = 0;
            }
        }

        private static void GrowSnapshot(int n)
        {
            // Doubling avoids a resize on every small increase: with length 64, n = 70 gives 128,
            // while n = 200 gives 200.
            int size = Math.Max(n, _snapObj.Length * 2);
            Array.Resize(ref _snapObj, size);
            Array.Resize(ref _snapGen, size);
            Array.Resize(ref _snapTimeout, size);
            Array.Resize(ref _snapScale, size);
            Array.Resize(ref _snapGrad, size);
        }

        private static readonly HashSet<string> _logged = new HashSet<string>();

        private static void LogOnce(string what, Exception e)
        {
            // The key combines the step, the exception type and the message, so each distinct
            // failure is logged once.
            string key = what + ":" + e.GetType().Name + ":" + e.Message;
            if (_logged.Add(key))
            {
                _log?.LogError(string.Format("PortalFx {0} failed (logged once): {1}", what, e));
            }
        }

        private static void Resolve()
        {
            if (_resolved) { return; }
            _resolved = true;
            try
            {
                var m = AccessTools.DeclaredMethod(typeof(FXManager), "FXForwardPlus", new[] { typeof(Camera) });
                // Only an instance method fits the open-instance Action<FXManager, Camera>
                // delegate, so a static match is treated as missing.
                if (m == null || m.IsStatic)
                {
                    _log?.LogWarning("PortalFx: FXManager.FXForwardPlus(Camera) not found; portal lamp lighting disabled");
                }
                else
                {
                    _forwardPlus = (Action<FXManager, Camera>)Delegate.CreateDelegate(
                        typeof(Action<FXManager, Camera>), m);
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("PortalFx: FXForwardPlus lookup failed (" + e.GetType().Name + ": " + e.Message + ")");
            }

            try
            {
                var g = AccessTools.Field(typeof(FXManager), "decalGenArray");
                if (g != null && typeof(IList).IsAssignableFrom(g.FieldType))
                {
                    // Takes the element type from the list's first generic argument. A non-generic
                    // list type throws here, and the catch below logs it.
                    var dt = g.FieldType.GetGenericArguments()[0];
                    _fTimeout = AccessTools.Field(dt, "timeout");
                    _fScaleTime = AccessTools.Field(dt, "scalePathTime");
                    _fGradientPos = AccessTools.Field(dt, "gradientPos");
                    _fGeneration = AccessTools.Field(dt, "generation");
                    if (_fTimeout != null && _fScaleTime != null && _fGradientPos != null && _fGeneration != null)
                    {
                        // _decals is set only when all four timing fields exist. Snapshot and
                        // Restore otherwise return immediately.
                        _decals = g.GetValue(null) as IList;
                    }
                }
                if (_decals == null)
                {
                    // Without the list and fields, portal renders advance decal animation.
                    _log?.LogWarning("PortalFx: decal list/fields not found; decal animation will run "
                        + "extra steps while portals render");
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("PortalFx: decal lookup failed (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }
    }
}
