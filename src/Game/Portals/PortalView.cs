/*
 * Builds and runs the visible side of one portal: its surface grid, rim, optional black backing,
 * near box and grabbable trigger strips along the edge. Create places the object a small offset in
 * front of the wall plane and runs Build to make the meshes and materials. It then parents the
 * object to the level or the host collider and records the host's pose. Each frame, Update pulses
 * colours, plays the oval opening, and closes the portal if its host moves. External code calls
 * MeasureDecalLift once after spawn and UpdateScreenUVs with the main camera to set surface depth
 * and screen UVs. Every close path sets DestroyedByManager first, so PortalManager is notified
 * only once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PortalGun.Core;
using PortalGun.Game.Audio;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    public class PortalView : MonoBehaviour
    {
        /// <summary>
        /// Set by FindShader to the name of the texture shader it found. Build uses it to decide
        /// whether a black backing is needed, and MakeTextureMaterial uses it to decide whether to
        /// force the particle shader to opaque.
        /// </summary>
        static string _textureShaderName;
        /// <summary>
        /// Static, so the full list of loaded shaders is logged by the first portal ever built and
        /// by no later one.
        /// </summary>
        static bool _shadersLogged;

        // Stock shaders, tried in order; the first one found is used.
        static readonly string[] ColorShaderNames = { "Unlit/Color", "Sprites/Default", "Hidden/Internal-Colored" };
        static readonly string[] TextureShaderNames = { "Unlit/Texture", "Particles/Standard Unlit", "Mobile/Unlit (Supports Lightmap)", "Sprites/Default" };
        /// <summary>
        /// Static shader caches with their searched flags. Each kind is looked up once per process,
        /// including a failed lookup, which then stays null.
        /// </summary>
        static Shader _colorShader;
        static Shader _textureShader;
        static bool _colorSearched;
        static bool _textureSearched;

        /// <summary>
        /// Tuning switches read at different times. Oval, NearBoxDepth and UseScreenShader are read
        /// only when a portal is built, so changing them affects only new portals. BorderGlow,
        /// BorderWobble and OpenTime are read every frame.
        /// </summary>
        public static bool NearBox = true;
        public static float NearBoxDepth = 0.3f;
        public static float NearBoxRange = 1f;
        public static bool Oval = true;
        /// <summary>
        /// Used as the segment count for floor and ceiling oval handholds, with a floor of 4.
        /// </summary>
        public static int EdgeSegments = 8;
        public static float BorderWidth = 0.06f;
        public static float BorderGlow = 2f;
        public static float BorderWobble = 0.012f;
        public static float OpenTime = 0.215f;
        public static float CloseTime = 0.15f;

        /// <summary>
        /// Identity, size and host are set only by Create. A view added any other way keeps their
        /// defaults.
        /// </summary>
        public PortalId Id { get; private set; }
        public PortalSize Size { get; private set; }
        public Collider Host { get; private set; }
        /// <summary>Plane (position, normal) from the view's LIVE transform, free of frame recomputation.</summary>
        public PortalFrame LiveFrame()
        {
            // Create put the transform SurfaceOffset in front of the frame position, so
            // subtracting it here lands back on the wall plane. ApplyOffset moves only vertices
            // and child transforms, never this transform, so the result does not change when the
            // surface is lifted.
            var t = transform;
            var nrm = t.forward;
            return new PortalFrame(NumericsConvert.ToN(t.position - nrm * SurfaceOffset), NumericsConvert.ToN(nrm),
                                   NumericsConvert.ToN(t.up), NumericsConvert.ToN(t.right));
        }

        /// <summary>
        /// Grid resolution after Build clamped it to at least 1.
        /// </summary>
        public int GridCells => _cells;

        /// <summary>
        /// Returns a zero-size bounds at the world origin when Build has not created a surface
        /// renderer.
        /// </summary>
        public Bounds WorldBounds => _surfaceRenderer == null ? default : _surfaceRenderer.bounds;

        public static PortalView Create(PortalId id, PortalFrame frame, PortalSize size, Collider host, ManualLogSource log)
        {
            // Layer 0 keeps the portal visuals off the Interactable layer, which only the handhold
            // strips use.
            var go = new GameObject("PortalGun_Portal_" + id) { layer = 0 };
            var view = go.AddComponent<PortalView>();
            view.Id = id;
            view.Size = size;
            view.Host = host;
            var fwd = NumericsConvert.ToU(frame.Forward);
            var up = NumericsConvert.ToU(frame.Up);
            // The surface is pushed SurfaceOffset along the wall normal so it does not z-fight
            // with the wall.
            go.transform.position = NumericsConvert.ToU(frame.Position) + fwd * SurfaceOffset;
            go.transform.rotation = Quaternion.LookRotation(fwd, up);
            // Build must run before AddHandholds, because AddHandholds reads _oval, which Build
            // sets.
            view.Build(size, Plugin.GridResolution, log);
            // Parenting to the level lets the portal follow the level and be disabled with it (see
            // OnDisable). Without a level, it falls back to the host collider, and with no host it
            // stays at the scene root.
            var level = host != null ? host.GetComponentInParent<M_Level>() : null;
            if (level != null)
            {
                go.transform.SetParent(level.transform, true);
            }
            else if (host != null)
            {
                log?.LogWarning($"Portal {id}: host collider {host.name} has no M_Level; parenting to the collider.");
                go.transform.SetParent(host.transform, true);
            }
            if (Plugin.GrabbableEdges) view.AddHandholds(frame, size, log);
            // Runs after parenting, because the host pose is stored relative to the new parent.
            view.CaptureHostPose();
            PortalSfx.AttachAmbient(go);
            return view;
        }

        /// <summary>
        /// When true, OnDisable and OnDestroy neither notify PortalManager nor destroy again. Set
        /// it before destroying the view from any path that has already reported the close.
        /// </summary>
        internal bool DestroyedByManager;

        MeshRenderer _surfaceRenderer;
        MeshRenderer _rimRenderer;
        MeshRenderer _backRenderer;
        Mesh _surfaceMesh, _rimMesh, _backMesh;
        /// <summary>
        /// Distance of the transform in front of the wall plane. Every other depth in this class is
        /// measured from this placement.
        /// </summary>
        const float SurfaceOffset = 0.01f;
        /// <summary>
        /// Extra surfaces this portal sits on. A raycast hit on one of them is kept even when it
        /// belongs to a moving body, a portal, the player or a prop, while the mesh scan skips them
        /// entirely.
        /// </summary>
        public readonly List<Collider> ExtraHosts = new List<Collider>();
        /// <summary>
        /// The rectangle rim's outer edge is 6% larger than the opening, e.g. a 1 × 2 m portal gets
        /// a 1.06 × 2.12 m outer edge.
        /// </summary>
        const float RimScale = 1.06f;
        const float RimDepth = 0.002f;
        const float BackingDepth = 0.001f;

        // Near box under the portal surface, used only for textured portals.
        const int NearBoxDepthCells = 6;
        /// <summary>
        /// Near-box state. _boxShown follows camera proximity, and _renderersOn remembers the last
        /// SetRenderersEnabled request. The box renders only when both are true and the portal is
        /// textured.
        /// </summary>
        MeshRenderer _boxRenderer;
        Mesh _boxMesh;
        Vector3[] _boxPos;
        Vector2[] _boxUv;
        bool _boxShown;
        bool _renderersOn = true;
        static bool _nearLogged;

        // Oval look: grid vertices scaled radially as mesh data, rim as a disc ring with per-vertex sine
        // wobble and a short opening scale animation. Off = original rectangle.
        const int RingSegments = 64;
        /// <summary>
        /// Copied from the static Oval at build time, so a portal keeps its shape for its whole
        /// life.
        /// </summary>
        bool _oval;
        Color _baseColor;
        Material _rimMat;
        /// <summary>
        /// Unscaled vertex copies. ApplyScale multiplies their x and y by the opening scale, so
        /// repeated scaling never compounds.
        /// </summary>
        Vector3[] _basePos, _boxBase;
        System.Numerics.Vector2[] _ringBase;
        /// <summary>
        /// Cosine and sine of each ring segment angle, precomputed so UpdateRim can push the wobble
        /// outward along each segment's radial direction.
        /// </summary>
        float[] _ringCos, _ringSin;
        /// <summary>
        /// Holds RingSegments × 2 points. UpdateRim wobbles the first RingSegments of them and
        /// scales the rest without wobble.
        /// </summary>
        Vector3[] _ringVerts;
        bool _opening;
        float _openElapsed;
        float _scale = 1f;

        /// <summary>
        /// Written into the screen shader's _FlipY property on each SetTextured call.
        /// </summary>
        public static bool ScreenShaderFlipY;
        /// <summary>
        /// True when the surface uses the custom screen shader. In that case the CPU-side UV
        /// projection is skipped.
        /// </summary>
        bool _screenShader;

        public static bool UseScreenShader = true;
        Material _colorMat, _textureMat, _backMat;
        Transform _boxTf, _rimTf, _backTf;
        /// <summary>
        /// Host pose relative to the view's parent, captured at spawn. It is compared each frame
        /// when close-on-move is enabled.
        /// </summary>
        Vector3 _hostPos;
        Quaternion _hostRot = Quaternion.identity;
        bool _hostPoseSet;
        /// <summary>
        /// Working vertex array shared by ApplyOffset (writes z), ApplyScale (writes x and y) and
        /// UpdateSurfaceUVs (reads all three), so each pass keeps the other's components.
        /// </summary>
        Vector3[] _localPos;
        Vector2[] _uv;
        int _cells;
        bool _textured;
        const float MeshDepth = 0.12f;

        // Decal lift: some detail mods place decals a few millimetres proud of the wall, which can put them in
        // front of the portal surface. At spawn the surface is measured with a grid of rays into the wall behind
        // it and, for readable meshes, with the proud triangles of nearby renderers; the surface is then pushed
        // in front of the deepest hit, up to a cap. Measured once, not live.
        public void MeasureDecalLift(PortalFrame frame, PortalSize size, ManualLogSource log)
        {
            try
            {
                // Samples a 7 × 11 grid over the opening, shrunk 2 cm from each edge. Here i / 3 −
                // 1 runs −1, −⅔ … 1 for i = 0…6, and j / 5 − 1 runs −1 … 1 in fifths for j = 0…10.
                // For a 1 m wide portal, hw = 0.48, so the columns sit at −0.48, −0.32 … 0.48 m.
                var o = NumericsConvert.ToU(frame.Position);
                var fwd = NumericsConvert.ToU(frame.Forward);
                var up = NumericsConvert.ToU(frame.Up);
                var right = NumericsConvert.ToU(frame.Right);
                float hw = Mathf.Max(0f, size.Width * 0.5f - 0.02f);
                float hh = Mathf.Max(0f, size.Height * 0.5f - 0.02f);
                float lift = 0f;
                var names = new List<string>();
                for (int i = 0; i < 7; i++)
                for (int j = 0; j < 11; j++)
                {
                    var p = o + right * (hw * (i / 3f - 1f)) + up * (hh * (j / 5f - 1f));
                    // Each ray starts 0.12 m in front of the plane and travels 0.2 m back, so it
                    // reaches 0.08 m behind the wall. The fixed buffer holds 16 hits; any extra
                    // hits along a ray are dropped.
                    int hits = Physics.RaycastNonAlloc(p + fwd * 0.12f, -fwd, _liftHits, 0.2f, -1, QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < hits; h++)
                    {
                        var col = _liftHits[h].collider;
                        // The host wall itself is never counted as a decal.
                        if (col == null || col == Host || col is CharacterController) continue;
                        if (!col.TryGetComponent(out Renderer rr) || !rr.enabled) continue;
                        // Moving bodies, other portals, the player and props are ignored unless
                        // the collider is one of the extra hosts.
                        if (!ExtraHosts.Contains(col)
                            && ((col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic)
                                || col.GetComponentInParent<PortalView>() != null
                                || col.GetComponentInParent<ENT_Player>() != null
                                || col.GetComponentInParent<CL_Prop>() != null))
                            continue;
                        // keep only hits just proud of the opening plane, up to the handhold thickness
                        float depth = Vector3.Dot(_liftHits[h].point - o, fwd);
                        // Hits at or behind the backing depth (0.001 m) are the wall itself, and
                        // hits more than 0.08 m proud are treated as real geometry rather than a
                        // decal. A hit 5 mm proud therefore counts, and one 10 cm proud does not.
                        if (depth <= BackingDepth || depth > HoldThickness) continue;
                        if (depth > lift) lift = depth;
                        if (!names.Contains(col.name)) names.Add(col.name);
                    }
                }
                // The mesh scan adds triangles that the rays may miss, and the larger of the two
                // measurements wins.
                float meshLift = MeasureMeshLift(o, right, up, fwd, size, names, out int meshChecked, out int meshUnreadable);
                bool fromMesh = meshLift > 0f;
                if (meshLift > lift) lift = meshLift;
                // Caps the lift at 0.12 m, so a large nearby mesh cannot push the portal far off
                // the wall.
                if (lift > DecalMaxLift)
                {
                    log?.LogInfo($"Portal {Id}: decal lift {lift:F3} m capped to {DecalMaxLift:F2} m");
                    lift = DecalMaxLift;
                }
                if (lift > 0f)
                {
                    _decalLift = lift;
                    log?.LogInfo($"Portal {Id}: surface lifted {lift:F3} m above {string.Join(", ", names)} (mesh-checked {meshChecked} renderers, {meshUnreadable} unreadable)");
                    // Clearance is 6 mm whenever the mesh scan found anything, otherwise 4 mm, and
                    // the offset never drops below SurfaceOffset. Example: a 5 mm raycast lift
                    // gives 0.009, so the offset stays at 0.01. A 3 cm mesh lift gives 0.036.
                    ApplyOffset(Mathf.Max(SurfaceOffset, lift + (fromMesh ? DecalMeshClearance : DecalClearance)));
                }
            }
            catch (Exception ex)
            {
                // On any exception the surface keeps its previous offset and _decalLift stays
                // unset.
                log?.LogWarning($"Portal {Id}: decal lift measure failed: {ex.Message}");
            }
        }

        /// <summary>Deepest proud mesh surface in front of the opening plane, from readable meshes near it.</summary>
        float MeasureMeshLift(Vector3 origin, Vector3 right, Vector3 up, Vector3 fwd,
                              PortalSize size, List<string> names,
                              out int checkedCount, out int unreadable)
        {
            checkedCount = 0;
            unreadable = 0;
            // Same 2 cm edge inset as the ray grid, so both measurements cover the same area.
            float hw = Mathf.Max(0f, size.Width * 0.5f - 0.02f);
            float hh = Mathf.Max(0f, size.Height * 0.5f - 0.02f);
            // The search box spans the opening plus 5 cm on each side, from 5 cm behind the plane
            // to 17 cm in front. Only renderers whose world bounds touch it are examined.
            var band = new Bounds(origin, Vector3.zero);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = 0; sz <= 1; sz++)
                        band.Encapsulate(origin + right * (sx * (hw + 0.05f)) + up * (sy * (hh + 0.05f))
                            + fwd * (sz == 0 ? -0.05f : 0.17f));
            float best = 0f;
            // Scans every MeshRenderer in the scene, and the bounds test right below rejects most
            // of them cheaply.
            var renderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            var o = NumericsConvert.ToN(origin);
            var r = NumericsConvert.ToN(right);
            var u = NumericsConvert.ToN(up);
            var f = NumericsConvert.ToN(fwd);
            foreach (var mr in renderers)
            {
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                // Skip only explicitly tagged dynamic and player-support geometry. Many map hulls are plain
                // unnamed static meshes and must remain valid portal surfaces.
                if (!mr.bounds.Intersects(band)) continue;
                if (mr.GetComponentInParent<PortalView>() != null
                    || mr.GetComponentInParent<ENT_Player>() != null
                    || mr.GetComponentInParent<CL_Prop>() != null
                    || mr.GetComponentInParent<PortalShot>() != null)
                    continue;
                // A non-kinematic body anywhere above the renderer marks it as moving, so it is
                // skipped.
                var rb = mr.GetComponentInParent<Rigidbody>();
                if (rb != null && !rb.isKinematic) continue;
                if (Host != null && mr.gameObject == Host.gameObject) continue;
                bool extra = false;
                foreach (var hx in ExtraHosts)
                    if (hx != null && hx.gameObject == mr.gameObject) { extra = true; break; }
                if (extra) continue;
                if (!mr.TryGetComponent(out MeshFilter mf) || mf.sharedMesh == null) continue;
                var mesh = mf.sharedMesh;
                // Meshes without CPU-readable data cannot be inspected. They are only counted for
                // the log line.
                if (!mesh.isReadable) { unreadable++; continue; }
                checkedCount++;
                var l2w = mr.localToWorldMatrix;
                // _meshVerts and _meshTris are static scratch lists that each renderer's pass
                // overwrites.
                mesh.GetVertices(_meshVerts);
                var wv = new System.Numerics.Vector3[_meshVerts.Count];
                // Vertices are moved to world space so that DecalLift.MaxFront can measure them
                // against the opening frame in the same units as the rays.
                for (int i = 0; i < wv.Length; i++) wv[i] = NumericsConvert.ToN(l2w.MultiplyPoint3x4(_meshVerts[i]));
                float rendererBest = 0f;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    mesh.GetTriangles(_meshTris, s);
                    // Each submesh is measured separately against the inset half-extents, between
                    // BackingDepth and DecalMaxLift, and the deepest proud value for this renderer
                    // is kept.
                    float lifted = global::PortalGun.Core.DecalLift.MaxFront(wv, _meshTris.ToArray(), o, r, u, f,
                        hw, hh, BackingDepth, DecalMaxLift, 0.9f, out int frontTris);
                    if (frontTris > 0 && lifted > rendererBest) rendererBest = lifted;
                }
                if (rendererBest > 0f)
                {
                    if (rendererBest > best) best = rendererBest;
                    // The renderer's name joins the collider names for the lift log line.
                    if (!names.Contains(mr.name)) names.Add(mr.name);
                }
            }
            return best;
        }

        float _decalLift;
        const float DecalMaxLift = 0.12f;
        const float DecalMeshClearance = 0.006f;
        /// <summary>
        /// Lift measured at spawn, or 0 if none. UpdateScreenUVsInner uses it as a floor for the
        /// camera-driven offset.
        /// </summary>
        public float DecalLift => _decalLift;
        const float DecalClearance = 0.004f;
        const float HoldThickness = 0.08f;
        /// <summary>
        /// Total distance of the surface from the wall plane, starting at SurfaceOffset to match
        /// the transform's placement.
        /// </summary>
        float _appliedOffset = SurfaceOffset;

        void ApplyOffset(float dyn)
        {
            _appliedOffset = dyn;
            // The transform already sits SurfaceOffset out, so only the extra distance goes into
            // the vertices' local z. For example, dyn 0.036 gives zd 0.026, and dyn 0.0002 gives
            // zd −0.0098, pulling the surface back almost onto the wall.
            float zd = dyn - SurfaceOffset;
            if (_localPos != null && _surfaceMesh != null)
            {
                for (int i = 0; i < _localPos.Length; i++) _localPos[i].z = zd;
                _surfaceMesh.vertices = _localPos;
                _surfaceMesh.RecalculateBounds();
            }
            // When the surface sinks below SurfaceOffset, the rim and backing gaps shrink in
            // proportion, so they stay behind the surface without poking through the wall. For dyn
            // 0.0002, k is 0.02 and the rim sits 0.00004 m behind the surface. Above
            // SurfaceOffset, k stays at 1.
            float k = Mathf.Min(1f, dyn / SurfaceOffset);
            if (_boxTf != null) _boxTf.localPosition = new Vector3(0f, 0f, zd);
            if (_rimTf != null) _rimTf.localPosition = new Vector3(0f, 0f, zd - RimDepth * k);
            if (_backTf != null) _backTf.localPosition = new Vector3(0f, 0f, zd - BackingDepth * k);
        }
        // ---- Grabbable portal perimeter: thin trigger strips just ahead of the surface.

        static readonly RaycastHit[] _liftHits = new RaycastHit[16];
        static readonly List<Vector3> _meshVerts = new List<Vector3>();
        static readonly List<int> _meshTris = new List<int>();

        void CaptureHostPose()
        {
            // Without a parent there is nothing to measure against. _hostPoseSet stays false, and
            // close-on-move never fires for this view.
            if (Host == null || transform.parent == null) return;
            MovingSurfaces.RelativePose(Host.transform, transform.parent, out _hostPos, out _hostRot);
            _hostPoseSet = true;
        }

        void Update()
        {
            // Untextured portals show only the colour material. Its colour pulses between 0.85 and
            // 1.0 times BorderGlow with a period of about 2.1 s, e.g. 1.7 to 2.0 times the base
            // colour at the default glow of 2.
            if (_oval) AnimateShape();
            if (!_textured && _colorMat != null)
            {
                var bc = _baseColor * (BorderGlow * (0.85f + 0.15f * Mathf.Sin(Time.time * 3f)));
                // Alpha is forced back to 1 after the multiply, so the scaled colour stays fully
                // opaque.
                bc.a = 1f;
                _colorMat.color = bc;
            }
            if (!_hostPoseSet || !MovingSurfaces.CloseOnMove || DestroyedByManager) return;
            if (Host == null || transform.parent == null) return;
            MovingSurfaces.RelativePose(Host.transform, transform.parent, out var pos, out var rot);
            if (!MovingSurfaces.Moved(_hostPos, _hostRot, pos, rot)) return;
            // The flag is set before Destroy, so the OnDisable and OnDestroy calls it triggers do
            // not report the close a second time.
            DestroyedByManager = true;
            // The close effect is spawned before the destroy, while the view's transform, colour
            // and applied offset can still be read.
            SpawnCloseFx(this);
            PortalSfx.PlayClose(transform.position);
            PortalManager.NotifyViewDestroyed(this, "host moved");
            Destroy(gameObject);
        }

        void AddHandholds(PortalFrame frame, PortalSize size, ManualLogSource log)
        {
            int layer = LayerMask.NameToLayer("Interactable");
            // Without the Interactable layer no strip is built, and the portal simply has no
            // grabbable edge.
            if (layer < 0)
            {
                log?.LogWarning("Interactable layer not found; portal edges not grabbable");
                return;
            }
            float hw = size.Width * 0.5f, hh = size.Height * 0.5f;
            // The strips are T = 0.08 m thick. Local z s = 0.03 plus the transform's 0.01 offset
            // puts each strip's centre 0.04 m out, so it spans from the wall to 0.08 m in front.
            float T = HoldThickness, s = T * 0.5f - SurfaceOffset;
            // A wall portal gets only a bottom bar, shortened to 60% of the width when oval, so
            // the bar stays under the curve.
            bool onWall = Mathf.Abs(frame.Forward.Y) < PortalFrame.FloorThreshold;
            float bottomBarLength = _oval ? 0.6f * size.Width : size.Width;
            if (onWall)
            {
                AddHandhold("Bottom", new Vector3(0f, -hh - T * 0.5f, s), new Vector3(bottomBarLength, T, T), layer);
            }
            else if (_oval)
            {
                // On floors and ceilings an oval gets one strip per chamfer segment. Each strip is
                // centred on its segment's midpoint, turned to its angle about the normal, and
                // lengthened by T so neighbouring strips overlap at the joints.
                var segs = PortalShapes.ChamferRing(hw, hh, T * 0.5f, Mathf.Max(4, EdgeSegments));
                for (int i = 0; i < segs.Length; i++)
                {
                    var a0 = segs[i].Item1;
                    var a1 = segs[i].Item2;
                    float dx = a1.X - a0.X, dy = a1.Y - a0.Y;
                    float len = Mathf.Sqrt(dx * dx + dy * dy);
                    var rot = Quaternion.Euler(0f, 0f, Mathf.Atan2(dy, dx) * Mathf.Rad2Deg);
                    AddHandhold("Edge" + i, new Vector3((a0.X + a1.X) * 0.5f, (a0.Y + a1.Y) * 0.5f, s),
                                new Vector3(len + T, T, T), layer, rot);
                }
            }
            else
            {
                // Rectangle strips sit just outside the opening, and the top and bottom bars run
                // 2T longer so they cover the corners.
                AddHandhold("Bottom", new Vector3(0f, -hh - T * 0.5f, s), new Vector3(size.Width + 2f * T, T, T), layer);
                AddHandhold("Top", new Vector3(0f, hh + T * 0.5f, s), new Vector3(size.Width + 2f * T, T, T), layer);
                AddHandhold("Left", new Vector3(-hw - T * 0.5f, 0f, s), new Vector3(T, size.Height, T), layer);
                AddHandhold("Right", new Vector3(hw + T * 0.5f, 0f, s), new Vector3(T, size.Height, T), layer);
            }
        }

        void AddHandhold(string name, Vector3 localCentre, Vector3 boxSize, int layer, Quaternion? localRotation = null)
        {
            var edge = new GameObject("PortalGun_Handhold_" + name) { layer = layer };
            edge.transform.SetParent(transform, false);
            edge.transform.localPosition = localCentre;
            if (localRotation.HasValue) edge.transform.localRotation = localRotation.Value;

            var col = edge.AddComponent<BoxCollider>();
            col.size = boxSize;
            // Triggers let the player reach into the strip without being blocked by it.
            col.isTrigger = true;

            // Tagged so the stock grab path treats the strip as a handhold.
            edge.AddComponent<ObjectTagger>().AddTag("Handhold");

            var h = edge.AddComponent<CL_Handhold>();
            // Any null event or module list on the new handhold is replaced with an empty one.
            h.activeEvent = h.activeEvent ?? new UnityEngine.Events.UnityEvent();
            h.stopEvent = h.stopEvent ?? new UnityEngine.Events.UnityEvent();
            h.hammerEvent = h.hammerEvent ?? new UnityEngine.Events.UnityEvent();
            h.modules = h.modules ?? new List<HandholdModule>();
        }

        void Build(PortalSize size, int cells, ManualLogSource log)
        {
            // A resolution below 1 is clamped, so the surface always has at least one cell.
            _cells = Mathf.Max(1, cells);
            // Portal A is blue; any other id is orange.
            var color = Id == PortalId.A ? new Color(0.10f, 0.50f, 1.00f) : new Color(1.00f, 0.50f, 0.10f);
            _baseColor = color;
            _oval = Oval;
            var colorShader = FindShader(ColorShaderNames, ref _colorShader, ref _colorSearched, "color", log);
            // If no colour shader is found, _colorMat stays null, and the surface, rim and pulse
            // all fall back to the texture material or do nothing.
            if (colorShader != null) _colorMat = new Material(colorShader) { color = color };

            if (!_shadersLogged)
            {
                _shadersLogged = true;
                try
                {
                    var names = new SortedSet<string>();
                    foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                        if (s != null)
                            names.Add(s.name);
                    log?.LogInfo($"Loaded shaders ({names.Count}): " + string.Join(" | ", names));
                }
                catch (Exception e) { log?.LogWarning("Shader listing failed: " + e.Message); }
            }

            var textureShader = FindShader(TextureShaderNames, ref _textureShader, ref _textureSearched, "texture", log);
            var screenShader = UseScreenShader ? PortalShaders.Screen(log) : null;
            if (screenShader != null)
            {
                // The screen shader takes priority over the stock texture shaders and is drawn in
                // the opaque queue.
                _textureMat = new Material(screenShader) { renderQueue = 2000 };
                _screenShader = true;
            }
            else if (textureShader != null)
            {
                _textureMat = MakeTextureMaterial(textureShader, log);
            }

            var localSrc = PortalGrid.Vertices(size.Width, size.Height, _cells);
            _localPos = new Vector3[localSrc.Length];
            for (int i = 0; i < localSrc.Length; i++)
            {
                // Grid points are mapped onto the ellipse before being stored, so every later pass
                // works with the oval shape.
                if (_oval) localSrc[i] = PortalShapes.ToEllipse(localSrc[i], size.Width, size.Height);
                _localPos[i] = new Vector3(localSrc[i].X, localSrc[i].Y, 0f);
            }
            if (_oval) _basePos = (Vector3[])_localPos.Clone();
            // UVs start at zero and are filled by UpdateSurfaceUVs once the camera drives them.
            _uv = new Vector2[localSrc.Length];
            _surfaceMesh = new Mesh { name = "PortalGun_Surface" };
            // Marked dynamic because the vertices and UVs are rewritten at runtime by the offset,
            // scale and projection passes.
            _surfaceMesh.MarkDynamic();
            _surfaceMesh.vertices = _localPos;
            _surfaceMesh.triangles = PortalGrid.Triangles(_cells);
            _surfaceMesh.uv = _uv;
            _surfaceMesh.RecalculateBounds();

            _surfaceRenderer = AddRenderer(gameObject, _surfaceMesh, _colorMat ?? _textureMat);

            // With Sprites/Default as the texture shader, a black opaque backing is drawn at queue
            // 2000 and the texture at queue 3000, so the texture always draws after the backing.
            if (_textureMat != null && !_screenShader && _textureShaderName == "Sprites/Default" && colorShader != null)
            {
                _backMat = new Material(colorShader) { color = Color.black, renderQueue = 2000 };
                _textureMat.renderQueue = 3000;
                var bgo = new GameObject("Backing") { layer = 0 };
                bgo.transform.SetParent(transform, false);
                _backTf = bgo.transform;
                bgo.transform.localPosition = new Vector3(0f, 0f, -BackingDepth);
                if (_oval)
                {
                    var cb = PortalGrid.Vertices(size.Width, size.Height, _cells);
                    for (int i = 0; i < cb.Length; i++) cb[i] = PortalShapes.ToEllipse(cb[i], size.Width, size.Height);
                    _backMesh = MakeMesh("PortalGun_Backing", cb, PortalGrid.Triangles(_cells));
                }
                else _backMesh = MakeMesh("PortalGun_Backing", PortalGrid.Vertices(size.Width, size.Height, 1), PortalGrid.Triangles(1));
                _backRenderer = AddRenderer(bgo, _backMesh, _backMat);
                // The backing starts hidden. SetTextured shows it only while the portal is
                // textured.
                _backRenderer.enabled = false;
            }

            var rimGo = new GameObject("Rim") { layer = 0 };
            rimGo.transform.SetParent(transform, false);
            _rimTf = rimGo.transform;
            rimGo.transform.localPosition = new Vector3(0f, 0f, -RimDepth);
            Material rimMat = _colorMat;
            if (_oval)
            {
                _ringBase = PortalShapes.EllipseRing(size.Width, size.Height, BorderWidth, RingSegments);
                _ringCos = new float[RingSegments];
                _ringSin = new float[RingSegments];
                for (int i = 0; i < RingSegments; i++)
                {
                    // Segment i sits at angle 2π·i/64, e.g. segment 16 is at 90°, where cos is 0
                    // and sin is 1, so its wobble pushes straight along local y.
                    float an = 2 * Mathf.PI * i / RingSegments;
                    _ringCos[i] = Mathf.Cos(an);
                    _ringSin[i] = Mathf.Sin(an);
                }
                _ringVerts = new Vector3[RingSegments * 2];
                _rimMesh = MakeMesh("PortalGun_Rim", _ringBase, PortalShapes.EllipseRingTriangles(RingSegments));
                _rimMesh.MarkDynamic();
                // The rim gets its own copy of the colour material, so UpdateRim can pulse it
                // without touching the surface material.
                if (_colorMat != null) rimMat = _rimMat = new Material(_colorMat);
            }
            else
                _rimMesh = MakeMesh("PortalGun_Rim",
                    PortalGrid.RingVertices(size.Width * RimScale, size.Height * RimScale, size.Width, size.Height),
                    PortalGrid.RingTriangles());
            _rimRenderer = AddRenderer(rimGo, _rimMesh, rimMat);
            // The rim is hidden until SetTextured turns it on together with the texture.
            _rimRenderer.enabled = false;

            // Near box below the surface, shown only while the camera is close in front of the opening.
            if (_textureMat != null)
            {
                // The near box uses the opening's cell count across its face and NearBoxDepthCells
                // steps in depth, NearBoxDepth deep.
                var (boxVerts, boxTris) = PortalBox.Build(size.Width, size.Height, NearBoxDepth, _cells, NearBoxDepthCells);
                _boxPos = new Vector3[boxVerts.Length];
                for (int bi = 0; bi < boxVerts.Length; bi++)
                {
                    float bx = boxVerts[bi].X, by = boxVerts[bi].Y;
                    // Only x and y are mapped onto the ellipse, so the depth along z stays the
                    // same.
                    if (_oval) { var e = PortalShapes.ToEllipse(new System.Numerics.Vector2(bx, by), size.Width, size.Height); bx = e.X; by = e.Y; }
                    _boxPos[bi] = new Vector3(bx, by, boxVerts[bi].Z);
                }
                if (_oval) _boxBase = (Vector3[])_boxPos.Clone();
                _boxUv = new Vector2[boxVerts.Length];
                _boxMesh = new Mesh { name = "PortalGun_NearBox" };
                _boxMesh.MarkDynamic();
                _boxMesh.vertices = _boxPos;
                _boxMesh.triangles = boxTris;
                _boxMesh.uv = _boxUv;
                _boxMesh.RecalculateBounds();
                var boxGo = new GameObject("NearBox") { layer = 0 };
                boxGo.transform.SetParent(transform, false);
                _boxTf = boxGo.transform;
                _boxRenderer = AddRenderer(boxGo, _boxMesh, _textureMat);
                _boxRenderer.enabled = false;
            }
            // The opening starts at the animation's time-zero scale, so the first rendered frame
            // is not full size.
            if (_oval && OpenTime > 0f) { _opening = true; _scale = PortalShapes.OpenScale(0f, OpenTime); ApplyScale(_scale); }
            // The oval rim is shaped once here. Later it only updates while the portal is
            // textured.
            if (_oval) UpdateRim(_scale);
        }

        void AnimateShape()
        {
            if (_opening)
            {
                _openElapsed += Time.deltaTime;
                // At the end of OpenTime the scale snaps to exactly 1, so the last animation step
                // cannot leave the portal slightly under or over size.
                if (_openElapsed >= OpenTime) { _opening = false; _scale = 1f; }
                else _scale = PortalShapes.OpenScale(_openElapsed, OpenTime);
                ApplyScale(_scale);
            }
            // The untextured rim stays hidden, so its wobble is updated only when textured.
            if (_textured && _rimMat != null) UpdateRim(_scale);
        }

        void ApplyScale(float k)
        {
            if (_basePos != null && _surfaceMesh != null)
            {
                // Only x and y are scaled, so the z depth set by ApplyOffset survives the opening
                // animation.
                for (int i = 0; i < _localPos.Length; i++) { _localPos[i].x = _basePos[i].x * k; _localPos[i].y = _basePos[i].y * k; }
                _surfaceMesh.vertices = _localPos;
                _surfaceMesh.RecalculateBounds();
            }
            if (_boxBase != null && _boxMesh != null)
            {
                for (int i = 0; i < _boxPos.Length; i++) { _boxPos[i].x = _boxBase[i].x * k; _boxPos[i].y = _boxBase[i].y * k; }
                _boxMesh.vertices = _boxPos;
                _boxMesh.RecalculateBounds();
            }
            // The backing has no base copy, so it is scaled through its transform instead.
            if (_backTf != null) _backTf.localScale = new Vector3(k, k, 1f);
        }

        void UpdateRim(float k)
        {
            if (_ringBase == null || _rimMesh == null) return;
            float t = Time.time, amp = BorderWobble;
            for (int i = 0; i < RingSegments; i++)
            {
                var o = _ringBase[i];
                float w = PortalShapes.Wobble(2 * Mathf.PI * i / RingSegments, t, amp);
                // Each wobbled point is pushed along the segment's direction (cos, sin) by the
                // wobble amount, then the whole point is scaled by k.
                _ringVerts[i] = new Vector3((o.X + _ringCos[i] * w) * k, (o.Y + _ringSin[i] * w) * k, 0f);
                var om = _ringBase[RingSegments + i];
                _ringVerts[RingSegments + i] = new Vector3(om.X * k, om.Y * k, 0f);
            }
            _rimMesh.vertices = _ringVerts;
            _rimMesh.RecalculateBounds();
            if (_rimMat != null)
            {
                // Uses the same pulse formula as Update, so the rim and the untextured surface
                // glow in step.
                var c = _baseColor * (BorderGlow * (0.85f + 0.15f * Mathf.Sin(t * 3f)));
                c.a = 1f;
                _rimMat.color = c;
            }
        }

        // Fire-and-forget iris close: a flat oval fill plus border in the portal colour, left in place of the
        // closed portal and animated shut by PortalCloseFx.
        internal static void SpawnCloseFx(PortalView v)
        {
            // Only oval portals get the effect, and only when CloseTime is positive and a colour
            // shader has been found.
            if (v == null || CloseTime <= 0f || _colorShader == null || !v._oval) return;
            try
            {
                var go = new GameObject("PortalGun_CloseFx") { layer = 0 };
                var t = go.transform;
                t.SetPositionAndRotation(v.transform.position, v.transform.rotation);
                // The effect is attached to the view's parent rather than the view, so it survives
                // the view's destroy.
                if (v.transform.parent != null) t.SetParent(v.transform.parent, true);
                float width = v.Size.Width, height = v.Size.Height;
                // Uses the surface's last applied depth, so the effect appears where the surface
                // was drawn.
                float zd = v._appliedOffset - SurfaceOffset;
                var bc = v._baseColor * BorderGlow;
                bc.a = 1f;
                var mat = new Material(_colorShader) { color = bc };
                var fillVerts = PortalGrid.Vertices(width, height, 8);
                for (int i = 0; i < fillVerts.Length; i++) fillVerts[i] = PortalShapes.ToEllipse(fillVerts[i], width, height);
                var fillMesh = MakeMesh("PortalGun_CloseFill", fillVerts, PortalGrid.Triangles(8));
                var ringMesh = MakeMesh("PortalGun_CloseRing",
                    PortalShapes.EllipseRing(width, height, BorderWidth, RingSegments),
                    PortalShapes.EllipseRingTriangles(RingSegments));
                var fillGo = new GameObject("Fill") { layer = 0 };
                fillGo.transform.SetParent(t, false);
                fillGo.transform.localPosition = new Vector3(0f, 0f, zd);
                AddRenderer(fillGo, fillMesh, mat);
                var ringGo = new GameObject("Ring") { layer = 0 };
                ringGo.transform.SetParent(t, false);
                ringGo.transform.localPosition = new Vector3(0f, 0f, zd - RimDepth);
                AddRenderer(ringGo, ringMesh, mat);
                // The meshes and material are handed to PortalCloseFx, and this class keeps no
                // reference to them.
                go.AddComponent<PortalCloseFx>().Init(CloseTime, fillMesh, ringMesh, mat);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Portal close effect failed: " + ex.Message);
            }
        }

        static Mesh MakeMesh(string name, System.Numerics.Vector2[] verts, int[] tris)
        {
            var v = new Vector3[verts.Length];
            // Every vertex lies on z = 0. Depth comes from each child transform's local position.
            for (int i = 0; i < verts.Length; i++) v[i] = new Vector3(verts[i].X, verts[i].Y, 0f);
            var m = new Mesh { name = name };
            m.vertices = v;
            m.triangles = tris;
            m.RecalculateBounds();
            return m;
        }

        static Material MakeTextureMaterial(Shader shader, ManualLogSource log)
        {
            var m = new Material(shader);
            // Particles/Standard Unlit is switched to opaque: One/Zero blend, depth write on, and every blend
            // keyword off.
            if (_textureShaderName == "Particles/Standard Unlit")
            {
                // Logs each expected property the shader lacks, then sets only those that exist.
                foreach (var prop in new[] { "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Color", "_MainTex" })
                    if (!m.HasProperty(prop)) log?.LogWarning($"Particles/Standard Unlit has no property {prop}");
                if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 1f);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 0f);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
                foreach (var kw in new[] { "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_ALPHATEST_ON",
                                           "_ALPHAMODULATE_ON", "_FADING_ON", "_COLOROVERLAY_ON",
                                           "_COLORCOLOR_ON", "_COLORADDSUBDIFF_ON" })
                    m.DisableKeyword(kw);
                m.SetOverrideTag("RenderType", "Opaque");
                m.renderQueue = 2000;
            }
            // Sets the tint to white so the texture keeps its own colours.
            if (m.HasProperty("_Color")) m.color = Color.white;
            return m;
        }

        static MeshRenderer AddRenderer(GameObject go, Mesh mesh, Material mat)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // With a null material the renderer keeps whatever material it already has.
            if (mat != null) r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // First shader that Shader.Find resolves wins and is cached; the search runs once per kind, and the
        // texture shader's name is remembered for material setup.
        static Shader FindShader(string[] names, ref Shader cache, ref bool searched, string kind,
                                 ManualLogSource log)
        {
            // Repeat calls return the cached result, including null after a failed search, without
            // calling Shader.Find again.
            if (searched) return cache;
            searched = true;
            foreach (var name in names)
            {
                var s = Shader.Find(name);
                if (s != null)
                {
                    cache = s;
                    if (kind == "texture") _textureShaderName = name;
                    log?.LogInfo($"Portal {kind} shader: {name}");
                    return s;
                }
            }
            log?.LogError($"Portal {kind} shader: none of {string.Join(", ", names)} found.");
            return null;
        }

        public bool CanShowTexture => _textureMat != null;

        public void SetTextured(bool textured, Texture texture = null)
        {
            // Textured mode is impossible without a texture material, so the request quietly
            // becomes untextured.
            textured &= _textureMat != null;
            // The texture and the flip flag are refreshed on every call, even when the mode does
            // not change.
            if (textured && texture != null) _textureMat.mainTexture = texture;
            if (_screenShader && _textureMat != null)
                _textureMat.SetFloat("_FlipY", ScreenShaderFlipY ? 1f : 0f);
            // When the mode is unchanged and the renderer exists, nothing else needs to change.
            if (textured == _textured && _surfaceRenderer != null) return;
            _textured = textured;
            if (_surfaceRenderer == null) return;
            // Untextured falls back to the texture material only when no colour material exists.
            var mat = !textured ? (_colorMat ?? _textureMat) : _textureMat;
            _surfaceRenderer.sharedMaterial = mat;
            if (_rimRenderer != null) _rimRenderer.enabled = textured && _colorMat != null;
            if (_backRenderer != null) _backRenderer.enabled = textured;
            // The near box also needs the last proximity result and the renderers-on request.
            if (_boxRenderer != null) _boxRenderer.enabled = _renderersOn && _boxShown && textured;
        }

        public void SetRenderersEnabled(bool enabled, bool includeNearBox = true)
        {
            if (_surfaceRenderer != null) _surfaceRenderer.enabled = enabled;
            if (_rimRenderer != null) _rimRenderer.enabled = enabled && _textured && _colorMat != null;
            if (_backRenderer != null) _backRenderer.enabled = enabled && _textured;
            // Passing includeNearBox false hides the box while the other parts stay visible, and
            // later proximity changes respect this.
            _renderersOn = enabled && includeNearBox;
            if (_boxRenderer != null) _boxRenderer.enabled = _renderersOn && _boxShown && _textured;
        }

        public bool UsesScreenShader => _screenShader;

        public void UpdateScreenUVs(Camera main)
        {
            long t0 = EntityPerf.Begin();
            // The finally block closes the perf sample even if the inner update throws.
            try { UpdateScreenUVsInner(main); }
            finally { EntityPerf.End(EntityPerf.Sys.ScreenUV, t0); }
        }

        void UpdateScreenUVsInner(Camera main)
        {
            if (_surfaceMesh == null) return;
            // The camera's local z plus SurfaceOffset is its distance from the wall plane along
            // the normal.
            float camDist = transform.InverseTransformPoint(main.transform.position).z + SurfaceOffset;
            // The surface sits 1% of the camera distance in front of the wall, clamped to
            // 0.0002–0.01 m. For example, 0.5 m gives 0.005, 2 m gives 0.01, and a camera behind
            // the plane gives 0.0002.
            float newOffset = camDist <= 0f ? 0.0002f
                            : Mathf.Clamp(camDist * SurfaceOffset, 0.0002f, SurfaceOffset);
            // A measured decal lift sets a floor of the lift plus 4 mm.
            if (_decalLift > 0f) newOffset = Mathf.Max(newOffset, _decalLift + DecalClearance);
            // Mesh vertices are rewritten only when the offset moves by more than 1e-5 m.
            if (Mathf.Abs(newOffset - _appliedOffset) > 1e-5f) ApplyOffset(newOffset);
            if (!_screenShader) UpdateSurfaceUVs(main);
            if (_boxRenderer == null) return;

            if (!_nearLogged)
            {
                _nearLogged = true;
                Plugin.Log.LogInfo($"Main camera near clip {main.nearClipPlane:F3} m, fov {main.fieldOfView:F0}; near box depth {NearBoxDepth:F2} m");
            }

            Vector3 cam = transform.InverseTransformPoint(main.transform.position);
            float ww = Size.Width * 0.5f, wh = Size.Height * 0.5f;
            // Shown while the camera is close in front of the opening (within NearBoxRange); the box UVs are
            // projected here only when the screen shader is not in use.
            bool show = NearBox && _textured && cam.z > -0.05f && cam.z < NearBoxRange
                     && Mathf.Abs(cam.x) < ww + NearBoxRange && Mathf.Abs(cam.y) < wh + NearBoxRange;
            // The renderer is toggled only when proximity changes, and _renderersOn can still keep
            // it hidden.
            if (show != _boxShown) { _boxShown = show; _boxRenderer.enabled = show && _renderersOn; }
            if (!show || _screenShader) return;
            UpdateBoxUVs(main);
        }

        void UpdateSurfaceUVs(Camera main)
        {
            // Project the local grid vertices with the combined matrix P.C.L (clip space).
            // Screen UV = ndc*0.5+0.5.
            var m = main.projectionMatrix * main.worldToCameraMatrix * transform.localToWorldMatrix;
            float near = Mathf.Max(main.nearClipPlane, 0.0001f);
            for (int i = 0; i < _localPos.Length; i++)
            {
                var p = _localPos[i];
                float clipX = m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03;
                float clipY = m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13;
                float clipW = m.m30 * p.x + m.m31 * p.y + m.m32 * p.z + m.m33;
                // Clamping w to the near plane keeps vertices at or behind the camera from
                // dividing by zero or flipping sign.
                if (clipW < near) clipW = near;
                // Clip coordinates divided by w give NDC in −1…1, which maps to 0…1. For example,
                // NDC x = 0 gives u = 0.5, the screen centre.
                _uv[i] = new Vector2(clipX / clipW * 0.5f + 0.5f, clipY / clipW * 0.5f + 0.5f);
            }
            _surfaceMesh.SetUVs(0, _uv);
        }

        // Project the near-box vertices through the main camera and write the screen UV into texcoord0.
        void UpdateBoxUVs(Camera main)
        {
            float near = Mathf.Max(main.nearClipPlane, 0.0001f);
            // Uses the box child's matrix, because ApplyOffset moves the box transform by zd.
            var m = main.projectionMatrix * main.worldToCameraMatrix * _boxTf.localToWorldMatrix;
            for (int i = 0; i < _boxPos.Length; i++)
            {
                var p = _boxPos[i];
                float cx = m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03;
                float cy = m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13;
                float cw = m.m30 * p.x + m.m31 * p.y + m.m32 * p.z + m.m33;
                // Applies the same near-plane clamp as the surface pass, for the same reason.
                if (cw < near) cw = near;
                _boxUv[i] = new Vector2(cx / cw * 0.5f + 0.5f, cy / cw * 0.5f + 0.5f);
            }
            _boxMesh.SetUVs(0, _boxUv);
        }

        // Disabled along with its level: report the close and destroy the view.
        void OnDisable()
        {
            // Runs when the level or any parent is disabled, as well as during the view's own
            // destroy. The flag keeps a close from being reported twice.
            if (DestroyedByManager) return;
            DestroyedByManager = true;
            PortalManager.NotifyViewDestroyed(this, "host level unloaded");
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Frees the meshes and materials this view created. The close effect's mesh and
            // material belong to PortalCloseFx and are not touched here.
            if (_surfaceMesh != null) Destroy(_surfaceMesh);
            if (_rimMesh != null) Destroy(_rimMesh);
            if (_backMesh != null) Destroy(_backMesh);
            if (_boxMesh != null) Destroy(_boxMesh);
            if (_backMat != null) Destroy(_backMat);
            if (_rimMat != null) Destroy(_rimMat);
            if (_colorMat != null) Destroy(_colorMat);
            if (_textureMat != null) Destroy(_textureMat);
            // Views closed through the other paths have already reported, so only a destroy from
            // outside those paths reaches the notification below.
            if (DestroyedByManager) return;
            // Only a genuine host-side destroy (level unload, entity delete) counts. A manager-destroyed
            // view already counted its close in PortalManager.
            PortalManager.NotifyViewDestroyed(this, "host destroyed");
        }
    }
}
