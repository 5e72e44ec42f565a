using System;
using System.Diagnostics;
using BepInEx.Logging;
using PortalGun.Core;
using UnityEngine;
using NV = System.Numerics.Vector3;
using NQ = System.Numerics.Quaternion;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Offscreen rendering with Source-style recursion (port of Portal_CP Render()):
    /// for each recursion level, deepest first, render the portal's camera
    /// view into an offscreen RenderTexture that is shown on the other portal
    /// and lit for that pass. Targets are cached by portal and resolution;
    /// renderers are switched off while a pass runs and restored after.
    /// </summary>
    public sealed class PortalRenderer : IPortalRenderer
    {
        /// <summary>Slots: 0 = final, 1/2 = recursion ping-pong scratch.</summary>
        private sealed class Target
        {
            /// <summary>
            /// Created lazily by GetTarget and kept disabled, so it renders only through the
            /// explicit Render calls in RenderPortal.
            /// </summary>
            public Camera Cam;
            public readonly RenderTexture[] Rts = new RenderTexture[3];
            /// <summary>
            /// Cleared whenever slot 0 is recreated or released. The previous-frame fallback
            /// samples slot 0 only while this is set.
            /// </summary>
            public bool FinalValid;            // slot 0 completed this frame?
        }

        /// <summary>
        /// Indexed by (int)PortalId, as are the logging arrays below, so A and B must map to 0 and
        /// 1.
        /// </summary>
        private readonly Target[] _targets = { new Target(), new Target() };
        /// <summary>
        /// Shared scratch buffer that every frustum test overwrites.
        /// </summary>
        private readonly Plane[] _planes = new Plane[6];
        private ManualLogSource _log;
        private bool _installed;
        /// <summary>
        /// Set only around each pc.Render() call. It keeps OnPreCull from starting a nested frame
        /// and limits OnPreRender to portal passes.
        /// </summary>
        private bool _rendering;               // re-entrancy guard
        private bool _loggedFormat;
        private bool _loggedNoRecursion;
        private GameObject _root;

        // Per-portal recursion logging: a line is emitted immediately when the
        // portal view changes (e.g. after placing a new portal); depth changes
        // are throttled to one line per 2 seconds per portal
        private readonly int[] _lastLogKey = { -1, -1 };
        private readonly PortalView[] _lastLogView = new PortalView[2];
        private readonly float[] _nextDepthLog = new float[2];

        public static readonly PortalRenderer Instance = new PortalRenderer();

        public void Install(ManualLogSource log)
        {
            // Repeated Install calls are ignored, so the camera callbacks are never added twice.
            if (_installed) return;
            _installed = true;
            _log = log;
            Camera.onPreCull += OnPreCull;
            Camera.onPreRender += OnPreRender;
        }

        public void Uninstall()
        {
            if (!_installed) return;
            _installed = false;
            Camera.onPreCull -= OnPreCull;
            Camera.onPreRender -= OnPreRender;
            ReleaseTarget(PortalId.A);
            ReleaseTarget(PortalId.B);
            // Destroying the root also destroys the portal cameras parented under it. The
            // Target.Cam references then compare equal to null, and GetTarget builds new cameras.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        private static Camera MainCamera()
        {
            // The player's own camera is preferred; Camera.main is used only when there is none.
            var player = ENT_Player.playerObject;
            if (player != null && player.cam != null) return player.cam;
            return Camera.main;
        }

        // ---------------- render pass ----------------

        /// <summary>
        /// Runs once per frame, at the end of the main camera's culling
        /// (onPreCull): the complete list is known by now, so both portal
        /// textures can be rendered before the main camera draws any of
        /// its renderers.
        /// </summary>
        private void OnPreCull(Camera cam)
        {
            // pc.Render() raises onPreCull for the portal cameras too. Without this check, a
            // portal pass would start another frame.
            if (_rendering) return;
            var main = MainCamera();
            // Every other camera, including the portal cameras, is ignored.
            if (main == null || cam != main) return;

            long t0 = Stopwatch.GetTimestamp();
            long e0 = EntityPerf.Begin();
            try
            {
                Run(main);
                // Only runs that complete are timed; after an exception these ticks are dropped,
                // while EntityPerf.End below still runs.
                MeasurementProbe.RunTicks += Stopwatch.GetTimestamp() - t0;
            }
            catch (Exception e)
            {
                // Never let a rendering error mute the main camera forever
                _rendering = false;
                _log?.LogError($"PortalRenderer failed: {e}");
            }
            EntityPerf.End(EntityPerf.Sys.PortalRender, e0);
        }

        /// <summary>Per recursion pass, right after that camera's list is
        /// built and before its culling+command generation: add the
        /// transformed portal lights.</summary>
        private void OnPreRender(Camera cam)
        {
            // Acts only during a portal pass and only for the two portal cameras, so the main
            // camera never gets the transformed lights.
            if (!_rendering) return;
            if (cam != _targets[0].Cam && cam != _targets[1].Cam) return;
            if (!Plugin.PortalFxEnabled) return;
            long t0 = Stopwatch.GetTimestamp();
            PortalFx.Apply(cam, _log, _renderExitLevel);
            MeasurementProbe.FxTicks += Stopwatch.GetTimestamp() - t0;
        }

        /// <summary>
        /// Orchestrates one frame: resolve both portals' world poses, then
        /// hand rendering to <see cref="RenderPortal"/> once per portal.
        /// </summary>
        private void Run(Camera main)
        {
            bool enabled = Plugin.RenderEnabled;

            bool a = PortalManager.TryGet(PortalId.A, out var frameA, out var sizeA, out var viewA)
                     && viewA != null;
            bool b = PortalManager.TryGet(PortalId.B, out var frameB, out var sizeB, out var viewB)
                     && viewB != null;

            // A missing portal frees its textures right away; the SetTextured calls below only
            // touch views that exist.
            if (!a) ReleaseTarget(PortalId.A);
            if (!b) ReleaseTarget(PortalId.B);


            // Both portals are required, because each one shows the view out of the other.
            bool active = enabled && a && b;

            // Always reset texture display each frame before maybe re-enabling
            if (a && !active) viewA.SetTextured(false, null);
            if (b && !active) viewB.SetTextured(false, null);

            if (!active)
            {
                ReleaseTarget(PortalId.A);
                ReleaseTarget(PortalId.B);
                return;
            }

            // Each call sets _renderExitLevel for its own passes, so OnPreRender always sees the
            // exit that is in use.
            RenderPortal(main, PortalId.A, frameA, sizeA, viewA, frameB, viewB);
            RenderPortal(main, PortalId.B, frameB, sizeB, viewB, frameA, viewA);
        }

        /// <summary>
        /// Level of the exit portal during one portal's recursion pass;
        /// handed to <see cref="PortalFx"/>.
        /// </summary>
        private M_Level _renderExitLevel;

        /// <summary>
        /// Is the entry portal's bounds visible from a virtual camera at
        /// pos/rot with the given projection? Poses behind the entry plane
        /// are never counted as seeing it.
        /// </summary>
        private bool PortalSeenFrom(Matrix4x4 proj, Vector3 pos, Quaternion rot,
                                    PortalFrame entry, Bounds bounds)
        {
            // The mirror matrix below flips Z and turns the frustum inside out:
            // behind the plane the frustum is infinite and everything would
            // test visible, so refuse anything on the back side.
            if (Vector3.Dot(pos - entry.Position.ToU(), entry.Forward.ToU()) <= 0f)
                return false;

            // Scale(1,1,-1) times the inverse pose matches Unity's view matrix, where the camera
            // looks down -Z.
            var mirror = Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
                         * Matrix4x4.TRS(pos, rot, Vector3.one).inverse;
            GeometryUtility.CalculateFrustumPlanes(proj * mirror, _planes);
            return GeometryUtility.TestPlanesAABB(_planes, bounds);
        }

        /// <summary>
        /// Ring 1 always goes to the final slot 0. Deeper rings alternate between slots 1 and 2, so
        /// a ring never writes into the texture it samples. Example with depth 4: k=4→1, k=3→2,
        /// k=2→1, k=1→0.
        /// </summary>
        private static int Slot(int k, int depth)
            => k == 1 ? 0 : ((depth - k) % 2 == 0 ? 1 : 2);

        private void RenderPortal(Camera main, PortalId id,
                                  PortalFrame entry, PortalSize size, PortalView view,
                                  PortalFrame exit, PortalView exitView)
        {
            if (!view.CanShowTexture) return;
            if (!view.gameObject.activeInHierarchy) return;
            if (!exitView.gameObject.activeInHierarchy)
            {
                view.SetTextured(false, null);
                return;
            }

            NV mainPos = main.transform.position.ToN();

            // Camera behind the entry plane: nothing useful to render
            if (NV.Dot(mainPos - entry.Position, entry.Forward) <= 0f) return;

            // These are the planes of the real main camera, used for the cheap cull below.
            GeometryUtility.CalculateFrustumPlanes(main, _planes);

            // Conservative world bounds around portal center (cheap view check)
            float r = 0.5f * Mathf.Sqrt(size.Width * size.Width + size.Height * size.Height) + 0.05f;
            // The radius is half the portal diagonal plus 0.05, so a cube of side 2r holds the
            // rectangle in any orientation. Example: a 1 by 2 portal gives r = 0.5·√5 + 0.05 ≈
            // 1.17, a cube of side ≈ 2.34.
            var bounds = new Bounds(entry.Position.ToU(), new Vector3(2f * r, 2f * r, 2f * r));

            // An off-screen portal is skipped, and its texture state stays as earlier frames left
            // it.
            if (!GeometryUtility.TestPlanesAABB(_planes, bounds)) return;

            // Effective recursion depth. Recursive portals only work with the
            // screen-space shader; without it everything stays at depth 1.
            int configured = Plugin.RecursionDepth;
            // A configured value of 1 or less means a single ring with no recursion.
            bool wantRecursion = configured > 1;
            if (wantRecursion && !view.UsesScreenShader)
            {
                wantRecursion = false;
                if (!_loggedNoRecursion)
                {
                    _loggedNoRecursion = true;
                    _log?.LogInfo("Render/RecursionDepth > 1 needs the screen-space shader (not in use); recursion off.");
                }
            }

            NQ mainRotN = main.transform.rotation.ToN();
            Matrix4x4 projection = main.projectionMatrix;

            // Source model: a portal-inside-portal only exists if reflecting the
            // camera through the entry plane crosses the exit plane going forward.
            // Deeper levels require the previous ones, so it stops at the first
            // level where the portal is not seen. Then the rings are rendered
            // deepest first, where each level is textured only if the next one
            // was actually rendered.
            int depth = 1;
            bool visAtD = false;
            if (wantRecursion)
            {
                for (int k = 1; k <= configured; k++)
                {
                    var (pos, rot) = PortalCamera.VirtualPoseN(entry, exit, mainPos, mainRotN, k);
                    // A failed check still sets depth = k, so the unseen level is rendered once,
                    // with this portal's own renderers hidden.
                    if (!PortalSeenFrom(projection, pos.ToU(), rot.ToU(), entry, bounds))
                    { depth = k; visAtD = false; break; }

                    depth = k;
                    // visAtD ends up true only when every configured level was seen, and the loop
                    // then ends with depth = configured.
                    visAtD = (k == configured);
                }
            }

            LogDepth(id, view, configured, depth, visAtD);

            // Scratch slots 1 and 2 are needed only from depth 2. At depth 1 only slot 0 is
            // ensured, and existing scratch textures are kept.
            var target = GetTarget(id, main, needScratch: depth >= 2);
            // A failed RenderTexture.Create leaves the portal untextured for this frame; the next
            // frame tries again.
            if (target == null)
            {
                view.SetTextured(false, null);
                return;
            }

            MeasurementProbe.OnFirstRender(main, _log);
            var fallback = Plugin.RecursionFallbackMode;

            var pc = target.Cam;
            _renderExitLevel = exitView.GetComponentInParent<M_Level>();
            // The exit portal stays hidden through all of this portal's passes and is restored in
            // the finally below, even when a render throws.
            exitView.SetRenderersEnabled(false, includeNearBox: true);
            try
            {
                // Deepest first, so each ring's texture is finished before the shallower ring that
                // samples it renders.
                for (int k = depth; k >= 1; k--)        // deepest first
                {
                    var (pos, rot) = PortalCamera.VirtualPoseN(entry, exit, mainPos, mainRotN, k);

                    SetupCamera(pc, main, pos, rot, exit, id);
                    // For k < depth, this slot differs from the one bound on the view just below.
                    pc.targetTexture = target.Rts[Slot(k, depth)];

                    bool showOnPortal = true;
                    if (k < depth)
                    {
                        // Ring seen through a copy of itself: show the deeper ring
                        view.SetTextured(true, target.Rts[Slot(k + 1, depth)]);
                    }
                    else if (visAtD)
                    {
                        // The deepest ring: fallback in mirror view
                        if (fallback == RecursionFallback.Black)
                            view.SetTextured(true, Texture2D.blackTexture);
                        else if (fallback == RecursionFallback.PreviousFrame && target.FinalValid)
                            view.SetTextured(true, target.Rts[0]);  // this frame's slot still holds last frame's ring 0
                        else
                            view.SetTextured(false, null);
                    }
                    else
                    {
                        // Not seen at the deepest ring: hide this portal entirely
                        showOnPortal = false;
                    }

                    view.SetRenderersEnabled(showOnPortal, includeNearBox: false);

                    _rendering = true;
                    PortalLights.BeginPass((int)id, k);
                    long rt0 = Stopwatch.GetTimestamp();
                    try { pc.Render(); }
                    finally
                    {
                        PortalLights.EndPass();
                        MeasurementProbe.RenderTicks += Stopwatch.GetTimestamp() - rt0;
                        MeasurementProbe.PortalRenders++;
                        _rendering = false;
                    }
                }
            }
            finally
            {
                _rendering = false;
                view.SetRenderersEnabled(true, includeNearBox: true);
                exitView.SetRenderersEnabled(true, includeNearBox: true);
            }

            // Set only after the loop completes, so a pass that throws leaves the previous value.
            target.FinalValid = true;

            // This frame's main camera: ring 0 in the exit portal's mesh
            view.SetTextured(true, target.Rts[0]);
            view.UpdateScreenUVs(main);          // no parallax problem across far portals
        }

        /// <summary>
        /// Logs what recursion depth is actually being used for this portal,
        /// so the Render/RecursionDepth config value can be verified in the
        /// game's log. Triggers: a newly seen portal view (placing a new
        /// portal) or a change in configured/effective depth. Depth changes
        /// are throttled per portal so they cannot flood the log.
        /// </summary>
        private void LogDepth(PortalId id, PortalView view, int cfgDepth, int depth, bool visAtD)
        {
            int idx = (int)id;
            // Packs configured depth, effective depth and the fallback flag into one number.
            // Example: configured 3, depth 2, not seen gives 3·100 + 2·4 + 0 = 308.
            int key = cfgDepth * 100 + depth * 4 + (visAtD ? 1 : 0);
            bool viewChanged = _lastLogView[idx] != view;
            // The starting values of -1 and a null view make the first call for each portal always
            // log.
            if (!viewChanged && key == _lastLogKey[idx]) return;
            // A change that is throttled here is not stored, so it is logged once the 2 second
            // window ends if it still holds.
            if (!viewChanged && Time.unscaledTime < _nextDepthLog[idx]) return;

            _lastLogView[idx] = view;
            _lastLogKey[idx] = key;
            _nextDepthLog[idx] = Time.unscaledTime + 2f;

            string mode = depth <= 1
                ? "no recursion"
                : (visAtD ? "fallback shown at the deepest level"
                          : "portal not seen at the deepest level");
            _log?.LogInfo($"Portal {id} recursion: configured depth {cfgDepth}, effective depth {depth}, " +
                          mode);
        }

        private void SetupCamera(Camera pc, Camera main, NV pos, NQ rot,
                                 PortalFrame exit, PortalId id)
        {
            // All settings are copied on every pass, because the branches below overwrite the
            // projection, far plane and near plane.
            pc.transform.SetPositionAndRotation(pos.ToU(), rot.ToU());

            pc.fieldOfView = main.fieldOfView;
            pc.aspect = main.aspect;
            pc.nearClipPlane = main.nearClipPlane;
            pc.farClipPlane = main.farClipPlane;

            // Portal trails additionally see their own sight layer
            // (PortalTrails), so they appear in the portal view as well.
            pc.cullingMask = main.cullingMask
                | (PortalTrails.Enabled ? PortalTrails.ExtraMask : 0);

            pc.clearFlags = main.clearFlags;        // a Skybox camera draws its own skybox
            pc.backgroundColor = main.backgroundColor;
            pc.allowHDR = main.allowHDR;
            // No MSAA in the portal camera: the portal is a texture, sampled
            // once per pixel by the main camera.
            pc.allowMSAA = false;
            pc.depthTextureMode = main.depthTextureMode;
            // Copied as a baseline; both branches below may reset and rebuild it.
            pc.projectionMatrix = main.projectionMatrix;

            var (normal, distance, planePoint) =
                PortalCamera.ClipPlane(exit, Plugin.ClipOffset);

            if (Plugin.ObliqueClip)
            {
                // Oblique near plane: widen the far plane first (Source's
                // m_bObliqueFrustum), otherwise geometry that is geometrically
                // in front of the exit plane gets clipped. CalculateObliqueMatrix
                // then replaces the near plane with the exit plane.
                if (PortalCamera.SignedDistance(normal, distance, pos) < -0.005f)
                {
                    // Reached only when SignedDistance is below -0.005; otherwise the copied main
                    // projection stays. ResetProjectionMatrix makes fov, aspect and the far plane
                    // drive the matrix again.
                    pc.ResetProjectionMatrix();
                    pc.fieldOfView = main.fieldOfView;
                    pc.aspect = main.aspect;
                    pc.farClipPlane = main.farClipPlane * Plugin.ObliqueFarScale;

                    Matrix4x4 worldToCam = pc.worldToCameraMatrix;
                    Vector3 n = worldToCam.MultiplyVector(normal.ToU());
                    Vector3 p = worldToCam.MultiplyPoint(planePoint.ToU());
                    // Builds the camera-space plane (n, -p·n). Example: a plane through p =
                    // (0,0,-2) with n = (0,0,-1) gives (0,0,-1,-2).
                    var clipPlane = new Vector4(n.x, n.y, n.z, -Vector3.Dot(p, n));
                    pc.projectionMatrix = pc.CalculateObliqueMatrix(clipPlane);
                }
            }
            else
            {
                // Classic planar frustum: keep the full perspective projection and
                // move the near plane onto the exit plane (distance to the plane
                // along the view axis). Trades a touch of depth precision for
                // keeping the whole mirror world visible instead of the
                // sheared-pyramid "window" look of the oblique method.
                var onPortal = id == PortalId.A ? PortalId.B : PortalId.A;
                // The result is not checked; if the other portal is missing, onSize keeps its
                // default value.
                PortalManager.TryGet(onPortal, out _, out var onSize, out _);
                float nd = PortalCamera.NearestDepth(exit, onSize, pos, PortalCamera.Forward(rot));
                pc.ResetProjectionMatrix();
                pc.fieldOfView = main.fieldOfView;
                pc.aspect = main.aspect;
                // The near plane sits ClipOffset in front of the nearest portal depth, but never
                // closer than the main camera's. Example: main near 0.3, nd 5 and offset 0.1 give
                // 4.9.
                pc.nearClipPlane = Mathf.Max(main.nearClipPlane, nd - Plugin.ClipOffset);
            }
        }

        // ---------------- targets ----------------

        private Target GetTarget(PortalId id, Camera main, bool needScratch)
        {
            var t = _targets[(int)id];

            // The scale is clamped to 0.1–2 and each side to at least 16 px. Example: a 1920x1080
            // view at 0.5 gives 960x540.
            float scale = Mathf.Clamp(Plugin.ResolutionScale, 0.1f, 2f);
            int w = Mathf.Max(16, Mathf.RoundToInt(main.pixelWidth * scale));
            int h = Mathf.Max(16, Mathf.RoundToInt(main.pixelHeight * scale));

            if (t.Cam == null)
            {
                if (_root == null)
                {
                    _root = new GameObject("PortalGun_Cameras");
                    // The root survives scene loads, so the cameras are built once per install.
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }

                var go = new GameObject("PortalGun_Cam_" + id.ToString());
                go.transform.SetParent(_root.transform, false);
                t.Cam = go.AddComponent<Camera>();
                t.Cam.enabled = false;                 // renders manually, copies main settings
                t.Cam.useOcclusionCulling = false;     // occlusion query ran against the main camera
            }

            if (!EnsureRt(t, 0, id, w, h, main)) return null;
            if (needScratch &&
                (!EnsureRt(t, 1, id, w, h, main) || !EnsureRt(t, 2, id, w, h, main)))
                return null;

            return t;
        }

        private bool EnsureRt(Target t, int i, PortalId id, int w, int h, Camera main)
        {
            var rt = t.Rts[i];
            // Textures are rebuilt only on a size change; a change in the HDR setting alone does
            // not trigger one.
            if (rt != null && rt.width == w && rt.height == h) return true;

            if (rt != null)
            {
                // The camera is detached before the texture is released.
                t.Cam.targetTexture = null;
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                t.Rts[i] = null;
            }

            var format = RenderTextureFormat.Default;
            if (main.allowHDR && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.DefaultHDR))
                format = RenderTextureFormat.DefaultHDR;

            // Uses a 24-bit depth buffer, because the portal camera renders full scene geometry.
            rt = new RenderTexture(w, h, 24, format);
            rt.name = "PortalGun_RT_" + id.ToString() + "_" + i;
            // No MSAA on the target (see SetupCamera).
            rt.antiAliasing = 1;

            // Clamp: the screen-space shader expects no repeat across the portal.
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;

            if (!rt.Create())
            {
                _log?.LogError($"Portal RT {id}[{i}]: Create() failed ({w}x{h} {format})");
                UnityEngine.Object.Destroy(rt);
                return false;
            }

            t.Rts[i] = rt;
            // A fresh slot 0 holds no ring yet, so the previous-frame fallback must not sample it.
            if (i == 0) t.FinalValid = false;

            // Logged only for the first texture created.
            if (!_loggedFormat)
            {
                _loggedFormat = true;
                _log?.LogInfo($"Portal RT {w}x{h} {format}; main camera: {main.pixelWidth}x{main.pixelHeight} " +
                              $"hdr={main.allowHDR} msaa={main.allowMSAA} path={main.actualRenderingPath} " +
                              $"targetTexture={(main.targetTexture != null ? main.targetTexture.name : "none")}");
            }
            return true;
        }

        private void ReleaseTarget(PortalId id)
        {
            var t = _targets[(int)id];
            // The camera is detached before any texture is destroyed. Repeated calls just find
            // empty slots.
            if (t.Cam != null) t.Cam.targetTexture = null;

            for (int i = 0; i < t.Rts.Length; i++)
            {
                var rt = t.Rts[i];
                if (rt == null) continue;
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                t.Rts[i] = null;
            }
            t.FinalValid = false;
        }
    }
}
