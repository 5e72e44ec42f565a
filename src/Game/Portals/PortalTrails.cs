using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    // Probes the trail, line and particle renderers under an object the first time a key is seen. For each
    // one it can log its layer, whether the main camera draws that layer, which cameras do draw it, whether
    // the renderer is enabled, and its material / shader / render queue. If the layer is outside the main
    // camera's mask but is drawn by another ordinary camera, it is added to ExtraMask so the portal cameras
    // draw it too. The Player layer and UI-like layers are never added.
    internal static class PortalTrails
    {
        public static bool DebugLog;
        // Layers the portal cameras draw on top of the main camera's cullingMask (bit i = layer i).
        public static int ExtraMask;
        private static ManualLogSource _log;
        /// <summary>
        /// Keys live for the whole session; nothing shown removes them.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static readonly List<Renderer> RScratch = new List<Renderer>();
        private static readonly HashSet<Type> SeenTypes = new HashSet<Type>();
        private static bool _camsLogged;

        // Turn off to stop layers being added to ExtraMask; probing and logging still run.
        public static bool Enabled = true;

        // Probes a spawned component once per component type.
        public static void ProbeSpawn(Component c)
        {
            if (c == null || SeenTypes.Contains(c.GetType()))
            {
                return;
            }

            SeenTypes.Add(c.GetType());
            // Types with the same short name share one key, so only the first of them is actually
            // probed.
            Probe("spawn:" + c.GetType().Name, c.transform);
        }

        public static void Init(ManualLogSource log)
        {
            _log = log;
        }

        private static bool IsExcluded(int layer)
        {
            if (layer == LayerMask.NameToLayer("Player"))
            {
                return true;
            }

            var name = LayerMask.LayerToName(layer);
            // The match is a case-insensitive substring, so a layer named "Build" is excluded as
            // well as "WorldUI".
            return !string.IsNullOrEmpty(name) && name.IndexOf("UI", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void Probe(string key, Transform root)
        {
            // The key is recorded before the try block, so a key whose probe throws is never
            // probed again.
            if (root == null || !Seen.Add(key))
            {
                return;
            }

            try
            {
                var main = Camera.main;
                if (DebugLog && !_camsLogged)
                {
                    LogCameras();
                }

                // With no main camera every layer counts as drawn by it, so nothing is added to
                // ExtraMask on that pass.
                var mainMask = main != null ? main.cullingMask : -1;
                RScratch.Clear();
                // Passing true includes inactive children, so disabled trails are probed too.
                root.GetComponentsInChildren<Renderer>(true, RScratch);
                var hits = 0;
                for (int i = 0; i < RScratch.Count; i++)
                {
                    var r = RScratch[i];
                    if (r == null)
                    {
                        continue;
                    }

                    bool isTrail = r is TrailRenderer || r is LineRenderer ||
                                   r is ParticleSystemRenderer;
                    if (!isTrail)
                    {
                        continue;
                    }

                    // Particle renderers count only with the trails module on or world-space
                    // simulation; local-space particles without trails are skipped.
                    if (r is ParticleSystemRenderer)
                    {
                        var ps = r.GetComponent<ParticleSystem>();
                        var trailModule = ps != null && ps.trails.enabled;
                        var worldSim = ps != null && ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
                        if (ps == null || (!trailModule && !worldSim))
                        {
                            continue;
                        }
                    }

                    hits++;
                    var layer = r.gameObject.layer;
                    // Layer 9 tests bit 1 << 9 = 512; layers run 0 to 31.
                    var inMain = (mainMask & (1 << layer)) != 0;
                    var drawnBy = DrawnBy(layer, out var otherNonHandsCam);
                    if (DebugLog)
                    {
                        var mat = r.sharedMaterial;
                        _log?.LogInfo(
                            $"TrailProbe [{key}] {r.GetType().Name} '{GameDebug.Path(r.transform)}' layer={layer}({LayerMask.LayerToName(layer)}) " +
                            $"enabled={r.enabled} mat={(mat != null ? mat.name : "null")} " +
                            $"shader={(mat != null && mat.shader != null ? mat.shader.name : "null")} queue={(mat != null ? mat.renderQueue : -1)} " +
                            $"inMainMask={inMain} drawnBy=[{drawnBy}] inPortalMask={(((main != null ? main.cullingMask : 0) | ExtraMask) & (1 << layer)) != 0}");
                    }

                    // The bit check keeps each layer from being added and logged twice. ExtraMask
                    // only ever grows here; no shown code clears bits.
                    if (Enabled && !inMain && otherNonHandsCam && (ExtraMask & (1 << layer)) == 0 && !IsExcluded(layer))
                    {
                        ExtraMask |= 1 << layer;
                        _log?.LogInfo(
                            $"TrailProbe: added layer {layer} ({LayerMask.LayerToName(layer)}) to the portal cameras' culling mask ({key}); ExtraMask now [{GameDebug.MaskNames(ExtraMask)}]");
                    }
                }

                // Clearing again drops the renderer references until the next probe.
                RScratch.Clear();
                if (DebugLog)
                {
                    _log?.LogInfo($"TrailProbe [{key}] done: {hits} trail renderer(s)");
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning($"PortalTrails: probe failed ({e.Message})");
            }
        }

        // Names of the cameras whose culling mask contains this layer. Also reports whether one of them is
        // none of: a portal camera, a first-person camera (draws the Player layer but is not the main
        // camera), the main camera, or a camera rendering to a texture.
        private static string DrawnBy(int layer, out bool otherNonHandsCam)
        {
            otherNonHandsCam = false;
            var sb = new StringBuilder();
            var cams = Camera.allCameras;
            var playerLayer = LayerMask.NameToLayer("Player");
            var main = Camera.main;
            for (int i = 0; i < cams.Length; i++)
            {
                var cam = cams[i];
                if (cam == null || (cam.cullingMask & (1 << layer)) == 0)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(',');
                }

                sb.Append(cam.name);

                var isPortal = cam.name.StartsWith("PortalGun_Cam_", StringComparison.Ordinal);
                // If there is no Player layer, no camera counts as first-person.
                var isFpr = playerLayer >= 0 && (cam.cullingMask & (1 << playerLayer)) != 0 && cam != main;
                bool isMainWorld = cam == main;
                // A null targetTexture means the camera draws to the screen.
                if (!isPortal && !isFpr && !isMainWorld && cam.targetTexture == null)
                {
                    otherNonHandsCam = true;
                }
            }

            return sb.ToString();
        }

        private static void LogCameras()
        {
            // The flag is set before the loop, so the camera list is logged at most once, even if
            // logging throws.
            _camsLogged = true;
            var cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                var c = cams[i];
                if (c == null)
                {
                    continue;
                }

                _log?.LogInfo(
                    $"TrailProbe camera '{c.name}' depth={c.depth} cull={c.cullingMask} [{GameDebug.MaskNames(c.cullingMask)}] " +
                    $"clear={c.clearFlags} target={(c.targetTexture != null ? c.targetTexture.name : "none")} enabled={c.enabled} main={c == Camera.main}");
            }

            _log?.LogInfo(
                $"TrailProbe portal cameras: mask = main mask | ExtraMask; ExtraMask=[{GameDebug.MaskNames(ExtraMask)}]");
        }
    }
}
