/*
 * Fires one visible projectile per portal id and places that portal where it lands. Fire works out
 * a start point and aim, cancels any earlier shot for the same id, and either places the portal at
 * once or spawns a shot object. Update then drives it through Waiting, Flying, Puff and Fading.
 * The static Active array is the shared state: it holds at most one live shot per id, and each
 * exit path clears a slot only while it still points at the calling instance. Trails get their
 * points through EmitLeg, which samples each frame's leg. Nothing is drawn until the shot leaves a
 * sphere of radius VisibleDistance around the camera.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using PortalGun.Core;
using PortalGun.Game.Art;
using PortalGun.Game.Audio;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    // A portal shot as a visible projectile: a core flying from the portal gun to the
    // target with a double helix around it, trailing lines. On a successful hit the core
    // swells into a puff at the impact point; if it hits the other portal, the shot fizzles
    // there. The portal is placed when the shot arrives.
    public sealed class PortalShot : MonoBehaviour
    {
        /// <summary>
        /// Waiting is the enum's default, so a shot that never gets StartDelay still starts in
        /// Waiting with _delay 0. Its first Update subtracts deltaTime, drives _delay below zero
        /// and launches, so flight begins on that frame.
        /// </summary>
        private enum State { Waiting, Flying, Puff, Fading }

        /// <summary>
        /// Indexed by (int)PortalId. Fire calls Cancel before Init registers the new shot, so
        /// firing again replaces the previous shot for that id.
        /// </summary>
        private static readonly PortalShot[] Active = new PortalShot[2];

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _speed;
        private static ConfigEntry<float> _helixRadius;
        private static ConfigEntry<float> _trailAlpha;
        private static ConfigEntry<float> _visDist;

        /// <summary>
        /// Each property falls back to a built-in default when BindConfig has not run. Speed is
        /// floored at 1 m/s so Fly always advances. VisibleDistance is floored at 0, and 0 makes
        /// RevealOffset reveal at once.
        /// </summary>
        public static bool Enabled { get { return _enabled == null || _enabled.Value; } }
        private static float Speed { get { return _speed != null ? Mathf.Max(1f, _speed.Value) : 60f; } }
        private static float HelixRadius { get { return _helixRadius != null ? _helixRadius.Value : 0.05f; } }
        private static float TrailAlpha { get { return _trailAlpha != null ? _trailAlpha.Value : 0.35f; } }
        private static float VisibleDistance { get { return _visDist != null ? Mathf.Max(0f, _visDist.Value) : 1.5f; } }

        // Projectile look: small core, helix and trail lines in the portal's color.
        private const float CoreSize = 0.06f;
        private const float HelixSize = 0.025f;
        private const float TurnsPerMeter = 3.5f;
        /// <summary>
        /// Spacing of trail samples. At 400 m/s and 60 fps a frame covers about 6.7 m, which is
        /// about 167 samples.
        /// </summary>
        private const float StepLen = 0.04f;
        private const float TrailTime = 0.2f;
        private const float PuffTime = 0.18f;
        private const float MaxLife = 12f;
        private const float TrailWidth = 0.02f;
        /// <summary>
        /// Caps samples per leg at 250, which is 10 m of trail. The rest of a longer leg gets no
        /// sampled points.
        /// </summary>
        private const int MaxStepsPerFrame = 250;
        /// <summary>
        /// Brightness cap for Hdr, applied to the largest colour channel.
        /// </summary>
        private const float MaxHdr = 2.5f;

        /// <summary>
        /// One material per portal id, shared by every shot of that id and created lazily in
        /// EnsureShared.
        /// </summary>
        private static readonly Material[] CoreMat = new Material[2];
        private static readonly Material[] TrailMat = new Material[2];
        /// <summary>
        /// Only the Puff branch of Update uses it, and it is applied right after it is set, so one
        /// static block is enough.
        /// </summary>
        private static readonly MaterialPropertyBlock Mpb = new MaterialPropertyBlock();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Keeps the offsetAction subscription to a single one however many shots are fired.
        /// </summary>
        private static bool _hooked;
        private static Mesh _sphere;

        public static void BindConfig(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Gameplay", "ProjectileShots", true,
                "Portal shots are projectiles that fly to the target. false = instant placement at the aimed point.");
            _speed = cfg.Bind("Gameplay", "ShotSpeed", 400f, "Portal shot speed in m/s.");
            _helixRadius = cfg.Bind("Visual", "ShotHelixRadius", 0.1f,
                "Radius (m) of the helical trail around the portal shot.");
            _trailAlpha = cfg.Bind("Visual", "ShotTrailAlpha", 0.6f,
                "Peak alpha of the portal shot's line trail (helix trails use 60% of it).");
            _visDist = cfg.Bind("Visual", "ShotVisibleDistance", 1.5f,
                "The shot (core, helix, trails) stays invisible until it is this far (m) from "
                + "the camera, so nothing bright sits at the near plane and blooms the screen.");
        }

        // Fires a shot: from just in front of the item toward the aimed point.
        public static void Fire(PortalId id, Transform handT)
        {
            try
            {
                var cam = Camera.main;
                if (cam == null || ENT_Player.playerObject == null) return;
                Hook();
                var camT = cam.transform;
                float range = Plugin.ItemRange;
                // With no hit, the target is the point at full item range along the camera's
                // forward axis.
                bool aimHit = PortalManager.AimCast(new Ray(camT.position, camT.forward),
                    range, out var aim);
                Vector3 target = aimHit ? aim.point : camT.position + camT.forward * range;

                // The start lies 80% of the way from the hand to the camera, then 0.3 m forward.
                // Example: a hand 0.5 m below the camera gives a start 0.1 m below and 0.3 m ahead
                // of it.
                Vector3 start = Vector3.Lerp(handT != null ? handT.position : camT.position,
                    camT.position, 0.8f) + camT.forward * 0.3f;
                if (PortalEffects.DebugLog)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "PortalShot.Fire {0}: start={1} cam={2} dist={3:F2} handItem={4} aimHit={5} visDist={6:F2}",
                        id, start, camT.position, Vector3.Distance(start, camT.position),
                        handT != null ? handT.position.ToString() : "null", aimHit, VisibleDistance));
                }
                Cancel(id);
                // Depth of the start along the view axis. An aim hit no deeper than this plus 0.1
                // m lies at or behind the muzzle, so a flying shot could never reach it.
                float startDist = Vector3.Dot(start - camT.position, camT.forward);
                float delay = PortalEffects.ShotDelay;

                // With a shot delay, even an instant placement still spawns a shot object. The
                // placement then waits, and Launch performs it with the stored hit.
                bool instant = aimHit && aim.distance <= startDist + 0.1f;
                if (instant && delay <= 0f)
                {
                    // aim point at or behind the gun: just place it there
                    PortalManager.PlaceAtHit(id, aim, Plugin.Log);
                    return;
                }
                var shot = new GameObject("PortalGun_Shot_" + id).AddComponent<PortalShot>();
                // The direction points from the start to the aimed point, not along camera
                // forward, so the shot converges on the crosshair target. This vector is
                // normalized, which RevealOffset's maths needs.
                shot.Init(id, start, (target - start).normalized, range);
                if (instant)
                {
                    shot._instant = true;
                    shot._instantHit = aim;
                }
                if (delay > 0f) shot.StartDelay(delay);
            }
            catch (Exception e) { Plugin.Log.LogWarning("PortalShot.Fire failed: " + e.Message); }
        }

        private static void Cancel(PortalId id)
        {
            // The old shot fades rather than vanishing, so its trail dies out naturally.
            var existing = Active[(int)id];
            if (existing != null) existing.BeginFade();
            Active[(int)id] = null;
        }

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            DarkMachineFunctions.offsetAction += OnWorldOffset;
        }

        /// <summary>
        /// The world has been shifted vertically by amount. Live shots move by the same amount so
        /// flight continues in the new coordinates. Their trails are cleared because the stored
        /// points are in the old coordinates. Shots already removed from Active, such as puffing or
        /// fading ones, are not moved.
        /// </summary>
        private static void OnWorldOffset(float amount)
        {
            for (int i = 0; i < 2; i++)
            {
                var s = Active[i];
                if (s == null) continue;
                s._pos += Vector3.up * amount;
                s.PlaceVisuals(s._pos, s._travelled);
                s.ClearTrails();
            }
        }

        private PortalId _id;
        private State _state;
        private Vector3 _pos, _dir;
        private float _travelled, _range, _age, _stateT, _carry, _fadeUntil;
        private Transform _coreT, _h1T, _h2T;
        private MeshRenderer _coreR, _h1R, _h2R;
        private TrailRenderer _mainTrail, _h1Trail, _h2Trail;
        private Color _color;
        private bool _visible;
        private float _delay;
        private bool _instant;
        private RaycastHit _instantHit;

        private void Init(PortalId id, Vector3 start, Vector3 dir, float range)
        {
            _id = id;
            _pos = start;
            _dir = dir;
            _range = range;
            _color = id == PortalId.A ? PortalGunArt.ColorA : PortalGunArt.ColorB;
            // Registration happens here, so Active always points at the newest shot for the id.
            Active[(int)id] = this;
            EnsureShared();
            var coreMat = CoreMat[(int)id];
            var trailMat = TrailMat[(int)id];
            transform.position = start;
            // Core and helix spheres are children of this object. The main trail sits on the root,
            // and each helix trail sits on its helix sphere.
            _coreT = Part("core", CoreSize, coreMat, out _coreR);
            _h1T = Part("helix1", HelixSize, trailMat, out _h1R);
            _h2T = Part("helix2", HelixSize, trailMat, out _h2R);
            _mainTrail = AddTrail(gameObject, trailMat, TrailWidth, TrailAlpha);
            _h1Trail = AddTrail(_h1T.gameObject, trailMat, 0.012f, TrailAlpha * 0.6f);
            _h2Trail = AddTrail(_h2T.gameObject, trailMat, 0.012f, TrailAlpha * 0.6f);
            PlaceVisuals(start, 0f);
            _coreR.enabled = false;
            _h1R.enabled = false;
            _h2R.enabled = false;
            // Everything starts hidden and empty until Reveal. ClearTrails also resets _carry.
            StopTrails();
            ClearTrails();
        }

        // The shot lights up (and starts leaving a trail) once it is VisibleDistance (m)
        // from the camera.
        private void Reveal()
        {
            _visible = true;
            // Clearing here resets _carry to 0. EmitLeg then starts sampling exactly at the reveal
            // offset.
            ClearTrails();
            _coreR.enabled = true;
            _h1R.enabled = true;
            _h2R.enabled = true;
            // Once emitting, the trails also record their own transform motion alongside the
            // points EmitLeg adds.
            _mainTrail.emitting = true;
            _h1Trail.emitting = true;
            _h2Trail.emitting = true;
        }

        // Distance along dir (this frame's direction, so a mid-leg bounce reveals at the
        // right point) at which the shot leaves the VisibleDistance sphere around the
        // camera; 0 if already outside it. Beyond len = "not reached yet".
        private float RevealOffset(Vector3 dir, float len)
        {
            if (_visible) return 0f;
            var cam = Camera.main;
            float vis = VisibleDistance;
            if (cam == null || vis <= 0f) { Reveal(); return 0f; }
            Vector3 oc = _pos - cam.transform.position;
            float b = Vector3.Dot(oc, dir);
            float c = oc.sqrMagnitude - vis * vis;
            float t = c <= 0f ? -b + Mathf.Sqrt(Mathf.Max(0f, b * b - c)) : 0f;
            // Returning len + 1 leaves _visible false, so EmitLeg skips the whole leg.
            if (t > len) return len + 1f;
            Reveal();
            return Mathf.Max(0f, t);
        }

        /// <summary>
        /// Puts the shot in Waiting; Update counts _delay down before calling Launch.
        /// </summary>
        private void StartDelay(float seconds)
        {
            _delay = seconds;
            _state = State.Waiting;
            _coreR.enabled = false;
            _h1R.enabled = false;
            _h2R.enabled = false;
            StopTrails();
        }

        private void Launch()
        {
            _state = State.Flying;
            if (_instant)
            {
                // aim point within ~10 cm of the gun: place at the aimed hit
                PortalManager.PlaceAtHit(_id, _instantHit, Plugin.Log);
                BeginFade();
                return;
            }
            // Clearing also resets _carry, so sampling begins fresh at launch.
            ClearTrails();
        }

        private Transform Part(string name, float size, Material mat, out MeshRenderer r)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // The built-in sphere has a diameter of 1, so size is the rendered diameter. For
            // example, CoreSize gives a 6 cm core.
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = _sphere;
            r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        private static TrailRenderer AddTrail(GameObject go, Material mat, float width, float alpha)
        {
            var tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = mat;
            // Points live for TrailTime. BeginFade keeps the object alive 0.1 s longer than this
            // so the last points can fade out.
            tr.time = TrailTime;
            // far below StepLen, so even the first couple of metres hug the shot
            // instead of cutting corners with long segments
            tr.minVertexDistance = 0.005f;
            tr.widthMultiplier = width;
            // Width tapers from full at the newest point to zero at the oldest.
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(Mathf.Clamp01(alpha), 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = gradient;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            tr.alignment = LineAlignment.View;
            // With autodestruct off, the trail survives after emitting stops. The object is
            // destroyed by Update in the Fading state.
            tr.autodestruct = false;
            tr.emitting = false;
            return tr;
        }

        private static Color Hdr(Color c, float k)
        {
            var r = c * k;
            // Scales the colour by k, then rescales all three channels so the largest is at most
            // MaxHdr, which keeps the hue. Example: (1.5, 0.6, 0.1) × 2 = (3, 1.2, 0.2), which is
            // scaled by 2.5/3 to (2.5, 1.0, 0.17). Alpha keeps the input value.
            float m = Mathf.Max(r.r, Mathf.Max(r.g, r.b));
            if (m > MaxHdr)
            {
                float s = MaxHdr / m;
                r.r *= s; r.g *= s; r.b *= s;
            }
            r.a = c.a;
            return r;
        }

        private void EnsureShared()
        {
            if (_sphere == null)
            {
                // Creates a temporary primitive only to borrow its sphere mesh. The mesh reference
                // is kept and the temporary object is destroyed.
                var proto = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _sphere = proto.GetComponent<MeshFilter>().sharedMesh;
                Destroy(proto);
            }
            for (int i = 0; i < 2; i++)
            {
                if (CoreMat[i] != null) continue;
                var c = i == 0 ? PortalGunArt.ColorA : PortalGunArt.ColorB;
                // The core is brighter (×2) than the helix and trail material (×1.2).
                CoreMat[i] = PortalEffects.MakeAdditive(Hdr(c, 2f), "PortalGun_ShotFx");
                TrailMat[i] = PortalEffects.MakeAdditive(Hdr(c, 1.2f), "PortalGun_ShotFx");
            }
        }

        private void Update()
        {
            if (_state == State.Waiting)
            {
                // Fires once the remaining delay reaches zero or below.
                _delay -= Time.deltaTime;
                if (_delay > 0f) return;
                // A failure here fades the shot instead of throwing again on every frame.
                try { Launch(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("PortalShot launch failed: " + e.Message);
                    BeginFade();
                }
                return;
            }
            // _age only counts after launch, so MaxLife is measured from the start of flight.
            _age += Time.deltaTime;
            if (_state == State.Flying)
            {
                if (_age > MaxLife) { BeginFade(); return; }
                try { Fly(Speed * Time.deltaTime); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("PortalShot flight failed: " + e.Message);
                    BeginFade();
                }
                return;
            }
            if (_state == State.Puff)
            {
                _stateT += Time.deltaTime;
                float prog = Mathf.Clamp01(_stateT / PuffTime);
                // Over PuffTime the core grows from CoreSize to 4 × CoreSize. Its colour dims from
                // double brightness to black, with alpha held at 1.
                _coreT.localScale = Vector3.one * Mathf.Lerp(CoreSize, CoreSize * 4f, prog);
                var c = Hdr(_color, 2f * (1f - prog));
                c.a = 1f;
                Mpb.SetColor(ColorId, c);
                _coreR.SetPropertyBlock(Mpb);
                if (prog >= 1f) BeginFade();
                return;
            }
            // Fading state: the object is destroyed once the trail window set in BeginFade has
            // passed.
            if (_age > MaxLife || Time.time > _fadeUntil)
            {
                Destroy(gameObject);
            }
        }

        // Flies dist metres along the current direction, hit-testing each leg.
        private void Fly(float dist)
        {
            // A zero step, such as a frame with zero deltaTime, does nothing.
            if (dist <= 0f) return;
            // Refreshes the cached pair so the other portal's frame and size are current for this
            // leg.
            PortalPairCache.Refresh();
            // The leg is clipped to the range that is left.
            float seg = Mathf.Min(dist, _range - _travelled);
            Vector3 dir = _dir;
            bool surfaceHit = PortalManager.AimCast(new Ray(_pos, dir), seg, out var surface);
            float surfaceDist = surfaceHit ? surface.distance : float.MaxValue;

            // the OTHER portal counts as a target too - split at whichever comes first
            bool portalHit = false;
            float portalT = 0f;
            if (_id == PortalId.A ? PortalPairCache.HasB : PortalPairCache.HasA)
            {
                var other = _id == PortalId.A ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                var os = _id == PortalId.A ? PortalPairCache.SizeB : PortalPairCache.SizeA;
                // The portal test reaches 5 cm past the surface hit, so a portal lying on that
                // surface still counts. A portal behind the surface is ignored.
                float lim = Mathf.Min(seg, surfaceDist + 0.05f);
                portalHit = PortalRay.TryHitFront(_pos.ToN(), dir.ToN(), lim, other, os,
                    out portalT);
            }

            // The portal branch is checked first, so it wins whenever both a portal and a surface
            // are hit within lim.
            if (portalHit)
            {
                EmitLeg(dir, portalT);
                _pos += dir * portalT;
                PlaceVisuals(_pos, _travelled + portalT);
                Plugin.Log.LogInfo(string.Format("Portal {0}: shot hit the other portal, invalid", _id));
                PortalSfx.PlayInvalid();
                var other = _id == PortalId.A ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                PortalEffects.OnFail(_id, _pos,
                    new Vector3(other.Forward.X, other.Forward.Y, other.Forward.Z),
                    (_id == PortalId.A ? PortalPairCache.ViewB : PortalPairCache.ViewA).transform.parent);
                EndImpact(false);
            }
            else if (surfaceHit)
            {
                EmitLeg(dir, surfaceDist);
                // Uses the exact hit point rather than the sum of start and distance.
                _pos = surface.point;
                PlaceVisuals(_pos, _travelled + surfaceDist);
                // A rejected placement passes false to EndImpact, so the shot fades with no puff.
                bool ok = PortalManager.PlaceAtHit(_id, surface, Plugin.Log);
                EndImpact(ok);
            }
            else
            {
                EmitLeg(dir, seg);
                _pos += dir * seg;
                _travelled += seg;
                PlaceVisuals(_pos, _travelled);
                // The 1 mm tolerance stops float rounding from leaving a tiny extra leg.
                if (_travelled >= _range - 0.001f) BeginFade();
            }
        }

        // Samples this leg into the trails: invisible (no trails at all) until the shot
        // is VisibleDistance (m) from the camera. carry is the distance of the next
        // unsampled point ahead of the leg start.
        private void EmitLeg(Vector3 dir, float len)
        {
            float reveal = RevealOffset(dir, len);
            if (!_visible) { _carry = 0f; return; }
            var d = dir.ToN();
            // Sampling starts at the later of two points: the leftover from the previous leg or
            // the reveal point. Example: a 0.10 m leg starting at 0 samples at 0, 0.04 and 0.08,
            // and leaves _carry at 0.02. The next leg therefore starts 0.02 m in, which keeps the
            // 0.04 m spacing across frames.
            float j = Mathf.Max(_carry, reveal);
            int guard = 0;
            while (j < len && guard++ < MaxStepsPerFrame)
            {
                var p = _pos + dir * j;
                // The helix phase is taken from total distance travelled, so it runs on smoothly
                // from leg to leg. The second strand uses the negated offset, which places it on
                // the opposite side of the axis.
                var off = ShotHelix.Offset(d, _travelled + j, TurnsPerMeter, HelixRadius).ToU();
                _mainTrail.AddPosition(p);
                _h1Trail.AddPosition(p + off);
                _h2Trail.AddPosition(p - off);
                j += StepLen;
            }
            _carry = j - len;
        }

        private void PlaceVisuals(Vector3 p, float travelled)
        {
            transform.position = p;
            // Uses the same distance-based phase as EmitLeg, so the helix spheres sit at the heads
            // of their trails.
            var off = ShotHelix.Offset(_dir.ToN(), travelled, TurnsPerMeter, HelixRadius).ToU();
            _h1T.position = p + off;
            _h2T.position = p - off;
        }

        private void ClearTrails()
        {
            _mainTrail.Clear();
            _h1Trail.Clear();
            _h2Trail.Clear();
            _carry = 0f;
        }

        private void EndImpact(bool success)
        {
            // A shot that hits before it has been revealed only fades, so no puff appears close to
            // the camera.
            if (!success || !_visible) { BeginFade(); return; }
            // Freeing the slot means a new shot of the same id will not cancel this puff.
            if (Active[(int)_id] == this) Active[(int)_id] = null;
            _state = State.Puff;
            _stateT = 0f;
            _h1R.enabled = false;
            _h2R.enabled = false;
            StopTrails();
        }

        private void StopTrails()
        {
            _mainTrail.emitting = false;
            _h1Trail.emitting = false;
            _h2Trail.emitting = false;
        }

        private void BeginFade()
        {
            // The slot is cleared even when the shot is already fading. Calling this twice leaves
            // the first fade timer unchanged.
            if (Active[(int)_id] == this) Active[(int)_id] = null;
            if (_state == State.Fading) return;
            _state = State.Fading;
            _coreR.enabled = false;
            _h1R.enabled = false;
            _h2R.enabled = false;
            StopTrails();
            // The shot is kept for TrailTime plus 0.1 s, which is 0.3 s, so the trail fades before
            // Update destroys it.
            _fadeUntil = Time.time + TrailTime + 0.1f;
        }

        private void OnDestroy()
        {
            // Frees the slot if the object is destroyed while still registered.
            if (Active[(int)_id] == this) Active[(int)_id] = null;
        }
    }
}
