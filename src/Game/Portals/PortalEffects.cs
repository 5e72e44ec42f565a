/*
 * Builds short-lived portal-shot effects from code-made materials, and keeps a per-colour flash
 * state that the crosshair bracket reads back. OnPlaced and OnFail are the entry points: each
 * records a flash through Flash, then spawns PlaceSplash and/or FailSpark inside try/catch, using
 * additive materials cached per colour by Mat. Both effect kinds get their particle setup from
 * NewSystem and register through Track in a shared list, which OnWorldOffset shifts. IndicatorTint
 * recomputes the tint from the flash arrays on every call. Until BindConfig runs, the toggles read
 * as on, DebugLog as off and ShotDelay as zero.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DarkMachine.Collections;
using PortalGun.Core;
using PortalGun.Game.Art;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Procedural look for the portal game layer, all built from primitives at runtime
    /// so the game layer needs no extra asset: a one-shot placement splash (spark burst
    /// plus an expanding ring in the portal colour) and a small spark burst where
    /// a rejected shot lands. Effects decay fast and destroy themselves. Everything is
    /// individually toggleable and wrapped so a vanilla API change can only remove the
    /// effect, never wound the host.
    /// </summary>
    public static class PortalEffects
    {
        private static ConfigEntry<bool> _splash;
        private static ConfigEntry<bool> _fail;
        private static ConfigEntry<bool> _flash;
        private static ConfigEntry<bool> _debug;
        private static ConfigEntry<float> _delay;

        public static bool SplashOn => _splash == null || _splash.Value;
        public static bool FailSparkOn => _fail == null || _fail.Value;
        public static bool DebugLog => _debug != null && _debug.Value;

        // Indicator flash: up to 80% toward white (success) or a red pulse (rejected),
        // both decaying within ~300 ms.
        public static bool IndicatorFlashOn => _flash == null || _flash.Value;
        private const float FailFlashTime = 0.30f;
        private const float OkFlashTime = 0.25f;
        /// <summary>
        /// Indexed by (int)PortalId, so ids must cast to 0 or 1. The -10 start puts both colours
        /// far outside either flash window at startup, so no flash shows before the first shot.
        /// </summary>
        private static readonly float[] FlashStart = { -10f, -10f }; // unscaledTime of last shot
        private static readonly bool[] FlashOk = new bool[2];
        private static readonly Color FailTint = new Color(1f, 0.20f, 0.15f, 1f);

        /// <summary>
        /// Negative config values clamp to zero, so -0.5 reads as no delay.
        /// </summary>
        public static float ShotDelay => _delay == null ? 0f : Mathf.Max(0f, _delay.Value);

        /// <summary>
        /// One material per colour, indexed by (int)PortalId. Each is built lazily by Mat on first
        /// use and then reused for every later effect of that colour.
        /// </summary>
        private static readonly Material[] SplashMat = new Material[2];
        private static readonly Material[] FailMat = new Material[2];

        /// <summary>
        /// Binds all five entries under the "Effects" section. The properties above read these
        /// entries live, so later edits to the values take effect on the next read.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _splash = cfg.Bind("Effects", "PlaceSplash", true,
                "Spark burst and expanding ring in the portal colour when a portal is placed.");
            _fail = cfg.Bind("Effects", "FailSpark", true,
                "Small white-tinted spark burst where a shot is rejected (invalid surface or the other portal).");
            _flash = cfg.Bind("Effects", "IndicatorFlash", true,
                "Flash the crosshair bracket of a colour on success (brighten) and failure (red pulse).");
            _debug = cfg.Bind("Effects", "DebugLog", false,
                "Log host and effect scales once (diagnoses oversized effects).");
            _delay = cfg.Bind("Effects", "ShotDelay", 0f,
                "Seconds between pulling the trigger and the projectile leaving the gun "
                + "(Portal 2 default 0.1). Sound, recoil and flash stay at the trigger. 0 = off.");
        }

        /// <summary>
        /// Transparent additive material usable by any effect. Falls back to
        /// "Sprites/Default" when the particle shader is not available.
        /// </summary>
        public static Material MakeAdditive(Color hdr, string name = "PortalGun_ShotFx")
        {
            // The unlit particle shader needs its fade-mode render state set by hand. Depth writes
            // are off so overlapping effects do not hide each other, culling 0 shows both faces,
            // and queue 3000 draws with transparent geometry.
            Shader shader = Shader.Find("Particles/Standard Unlit");
            Material m;
            if (shader != null)
            {
                m = new Material(shader) { name = name };
                m.SetFloat("_Mode", 4f);                    // Fade
                m.SetInt("_SrcBlend", 5);                   // SrcAlpha
                m.SetInt("_DstBlend", 1);                   // One: additive HDR
                m.SetInt("_ZWrite", 0);
                m.SetInt("_Cull", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.renderQueue = 3000;
            }
            else
            {
                shader = Shader.Find("Sprites/Default");
                // If "Sprites/Default" is also missing, "Hidden/BlitCopy" is used. In that case
                // the tint is applied only when that shader exposes _Color.
                m = new Material(shader ?? Shader.Find("Hidden/BlitCopy")) { name = name };
            }
            // Only set the tint where the shader has the property.
            if (m.HasProperty("_Color")) { m.SetColor("_Color", hdr); }
            return m;
        }

        private static Color Base(PortalId id) => id == PortalId.Primary ? PortalGunArt.ColorA : PortalGunArt.ColorB;

        /// <summary>
        /// whiten pulls the portal colour toward white and gain scales it into HDR. For the splash
        /// (0.15, 2), a channel of 0 becomes 0.15 × 2 = 0.3 and a channel of 1 becomes 2. The first
        /// call for a given cache and id fixes the material, and later whiten, gain and name
        /// arguments are ignored.
        /// </summary>
        private static Material Mat(Material[] cache, PortalId id, float whiten, float gain, string name)
        {
            int i = (int)id;
            if (cache[i] == null)
            {
                cache[i] = MakeAdditive(Color.Lerp(Base(id), Color.white, whiten) * gain, name);
            }
            return cache[i];
        }

        // Indicator flash state: records when and how the last shot of a colour ended.
        private static void Flash(PortalId id, bool ok)
        {
            // While disabled no new timestamp is stored, and IndicatorTint also returns the colour
            // unchanged, so nothing flashes.
            if (!IndicatorFlashOn) { return; }
            FlashStart[(int)id] = Time.unscaledTime;
            FlashOk[(int)id] = ok;
        }

        /// <summary>
        /// Returns the bracket colour with the current flash applied. Anything past the
        /// flash window reads as unflashed.
        /// </summary>
        public static Color IndicatorTint(PortalId id, Color c)
        {
            float elapsed = Time.unscaledTime - FlashStart[(int)id];
            if (!IndicatorFlashOn || elapsed < 0f) { return c; }
            if (FlashOk[(int)id])
            {
                if (elapsed >= OkFlashTime) { return c; }
                // The white weight starts at 0.8 and falls linearly to 0 over 0.25 s, so at 0.125
                // s it is 0.4. The bracket's own alpha is kept.
                Color w = Color.Lerp(c, Color.white, 0.8f * (1f - elapsed / OkFlashTime));
                w.a = c.a;
                return w;
            }
            if (elapsed >= FailFlashTime) { return c; }
            // One full sine period spans 0.30 s, and squaring turns it into two red humps. They
            // peak at 0.075 s and 0.225 s, with the colour back to c at 0.15 s.
            float pulse = Mathf.Sin(elapsed / FailFlashTime * Mathf.PI * 2f);
            Color r = Color.Lerp(c, FailTint, pulse * pulse); // squared: fast onset, eased tail
            // Alpha is raised to at least the pulse, so a translucent bracket turns opaque at each
            // peak.
            r.a = Mathf.Max(c.a, pulse * pulse);
            return r;
        }

        // Live effects slide with the world whenever the world offset moves, so they
        // stay on their surface for their whole life.
        private static readonly List<Transform> Live = new List<Transform>();
        /// <summary>
        /// Set on the first tracked effect, so OnWorldOffset is subscribed only once for the whole
        /// static lifetime.
        /// </summary>
        private static bool _hooked;
        private static bool _loggedScale;

        private static void Track(GameObject go, Transform host)
        {
            if (!_hooked) { _hooked = true; DarkMachineFunctions.offsetAction += OnWorldOffset; }
            // Unity reports destroyed objects as null, so pruning on each Track keeps expired
            // effects from piling up in the list.
            Live.RemoveAll(t => t == null);
            Live.Add(go.transform);
            // Logs only the first tracked effect while DebugLog is on. Later effects are not
            // logged even if their scale differs.
            if (DebugLog && !_loggedScale)
            {
                _loggedScale = true;
                Plugin.Log?.LogInfo("Effects: host=" + (host != null ? host.name : "none")
                    + " hostLossy=" + (host != null ? host.lossyScale.ToString("F3") : "-")
                    + " fxLossy=" + go.transform.lossyScale.ToString("F3"));
            }
        }

        /// <summary>
        /// Moves every still-alive effect along world up by the offset amount. Destroyed entries
        /// are skipped here and only removed on the next Track.
        /// </summary>
        private static void OnWorldOffset(float amount)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                if (Live[i] != null) { Live[i].position += Vector3.up * amount; }
            }
        }

        // =====================================================================
        // Placement splash
        // =====================================================================
        public static void OnPlaced(PortalId id, PortalFrame frame, PortalSize size, Transform host)
        {
            // The flash is recorded before the SplashOn check, so the indicator flash does not
            // depend on the splash toggle.
            Flash(id, true);
            if (!SplashOn) { return; }
            try
            {
                PlaceSplash.Spawn(frame, size, host, Mat(SplashMat, id, 0.15f, 2f, "PortalGun_Splash"));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("PlaceSplash failed: " + e.Message);
            }
        }

        // =====================================================================
        // Rejected shot
        // =====================================================================
        public static void OnFail(PortalId id, Vector3 point, Vector3 normal, Transform host)
        {
            Flash(id, false);
            // A zero-length normal would leave nothing to orient the frame or spark, so it is
            // replaced by world up before normalising.
            if (normal.sqrMagnitude < 1e-6f) { normal = Vector3.up; }
            normal.Normalize();
            // A rejected shot also plays the placement splash at the hit point, at the default
            // portal size and in the same material. This step is gated by SplashOn, not
            // FailSparkOn. The player's forward direction is used as the look vector, and world
            // forward when there is no player.
            if (SplashOn)
            {
                try
                {
                    ENT_Player player = ENT_Player.playerObject;
                    Vector3 look = player != null ? player.transform.forward : Vector3.forward;
                    PortalFrame frame = PortalFrame.FromSurface(NumericsConvert.ToN(point), NumericsConvert.ToN(normal),
                        NumericsConvert.ToN(look), System.Numerics.Vector3.UnitY);
                    PlaceSplash.Spawn(frame, PortalSize.Default(Plugin.PortalScale), host,
                        Mat(SplashMat, id, 0.15f, 2f, "PortalGun_Splash"));
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("Fail splash failed: " + e.Message);
                }
            }
            if (!FailSparkOn) { return; }
            try
            {
                // The spark material is paler than the splash (0.6 toward white) with a slightly
                // lower gain, so it reads as a whitish burst.
                FailSpark.Spawn(point, normal, host, Mat(FailMat, id, 0.6f, 1.8f, "PortalGun_FailSpark"));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("FailSpark failed: " + e.Message);
            }
        }

        /// <summary>
        /// The ring lasts 0.4 s. Particles emit for 0.35 s and each lives up to 0.35 s, and the
        /// object is destroyed after 1 s, which leaves time for the last particles to fade.
        /// </summary>
        private sealed class PlaceSplash : MonoBehaviour
        {
            private const float Life = 0.4f;
            private const float RingSegs = 40f;
            private LineRenderer _ring;
            private float _t;

            public static void Spawn(PortalFrame frame, PortalSize size, Transform host, Material mat)
            {
                var go = new GameObject("PortalGun_PlaceSplash");
                // The position is pushed 0.04 units along the frame's forward direction, so the
                // effect sits just in front of the surface.
                Vector3 pos = NumericsConvert.ToU(frame.Position + frame.Forward * 0.04f);
                Quaternion rot = Quaternion.LookRotation(NumericsConvert.ToU(frame.Forward), NumericsConvert.ToU(frame.Up));
                go.transform.SetPositionAndRotation(pos, rot);
                Track(go, host);

                var ps = NewSystem(go, mat, duration: 0.35f, lifeMin: 0.20f, lifeMax: 0.35f,
                    speedMin: 1.6f, speedMax: 3.4f, sizeMin: 0.03f, sizeMax: 0.06f, count: 26,
                    local: true);
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                // Emission comes from a band at 35% of the smaller side. A 1 × 2 portal gives a
                // radius of 0.35.
                shape.radius = Mathf.Min(size.Width, size.Height) * 0.35f;
                shape.radiusThickness = 0.25f; // emit off the rim, not the centre
                // Push the burst forward, off the surface.
                var vol = ps.velocityOverLifetime;
                vol.enabled = true;
                vol.space = ParticleSystemSimulationSpace.Local;
                // Local z is the surface normal, so each particle gains 0.4 to 1 unit/s away from
                // the wall on top of its start speed.
                vol.z = new ParticleSystem.MinMaxCurve(0.4f, 1f);
                ps.Play();

                var splash = go.AddComponent<PlaceSplash>();
                splash.Build(mat, size);
                Destroy(go, 1f);
            }

            private void Build(Material mat, PortalSize size)
            {
                // Ring in the portal plane (local XY; the LookRotation makes local Z
                // equal the surface normal).
                _ring = gameObject.AddComponent<LineRenderer>();
                _ring.sharedMaterial = mat;
                _ring.useWorldSpace = false;
                _ring.loop = true;
                _ring.alignment = LineAlignment.TransformZ;
                _ring.widthMultiplier = 0.035f;
                _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _ring.receiveShadows = false;
                // RingSegs is a float, so it also serves as the divisor in the angle step without
                // integer division. The 40 points are closed by loop = true.
                int segs = (int)RingSegs;
                _ring.positionCount = segs;
                float rx = size.Width * 0.5f;
                float ry = size.Height * 0.5f;
                for (int i = 0; i < segs; i++)
                {
                    // The points trace an ellipse whose semi-axes are half the portal width and
                    // half the portal height.
                    float a = i / RingSegs * Mathf.PI * 2f;
                    _ring.SetPosition(i, new Vector3(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry, 0));
                }
                Apply(0f);
            }

            // Eases the ring outward while it fades out linearly.
            private void Apply(float k)
            {
                // This is a quadratic ease-out. At k = 0.5, grow is 0.75 and s is 0.7 + 0.6 × 0.75
                // = 1.15. The scale sits on the shared GameObject and NewSystem uses Local scaling
                // mode, so the particle burst scales along with the ring.
                float grow = 1f - (1f - k) * (1f - k);
                float s = Mathf.Lerp(0.7f, 1.3f, grow);
                transform.localScale = Vector3.one * s;
                // The width is divided by the scale and clamped. At s = 1.15 it becomes about
                // 0.030, and the clamp keeps it within 0.01 to 0.06.
                _ring.widthMultiplier = Mathf.Clamp(0.035f / s, 0.01f, 0.06f);
                // The vertex colour is white with fading alpha. The hue comes from the material
                // tint.
                Color c = new Color(1f, 1f, 1f, 1f - k);
                _ring.startColor = c;
                _ring.endColor = c;
            }

            private void Update()
            {
                // Uses scaled deltaTime, unlike the flash's unscaledTime, so the ring freezes
                // while timeScale is 0.
                _t += Time.deltaTime;
                float k = Mathf.Clamp01(_t / Life);
                if (_ring == null) { return; }
                // After 0.4 s the ring is only hidden. The object itself lives until the 1 s
                // Destroy in Spawn.
                if (k >= 1f) { _ring.enabled = false; return; }
                Apply(k);
            }
        }

        // =====================================================================
        // Fail spark
        // =====================================================================
        private static class FailSpark
        {
            public static void Spawn(Vector3 point, Vector3 normal, Transform host, Material mat)
            {
                if (normal.sqrMagnitude < 1e-6f) { normal = Vector3.up; }
                var go = new GameObject("PortalGun_FailSpark");
                // LookRotation aligns the cone's axis (local z) with the normal. The 0.03 lift
                // places the spark just off the hit surface.
                go.transform.SetPositionAndRotation(point + normal.normalized * 0.03f,
                    Quaternion.LookRotation(normal.normalized));
                Track(go, host);
                var ps = NewSystem(go, mat, duration: 0.2f, lifeMin: 0.12f, lifeMax: 0.25f,
                    speedMin: 1.2f, speedMax: 3f, sizeMin: 0.015f, sizeMax: 0.035f, count: 12,
                    local: true);
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 28f;
                shape.radius = 0.02f;
                ps.Play();
                Destroy(go, 0.8f);
            }

            /// <summary>
            /// FailSpark is a plain static class rather than a MonoBehaviour, so it forwards to
            /// UnityEngine.Object.Destroy itself.
            /// </summary>
            private static void Destroy(GameObject go, float t)
            {
                UnityEngine.Object.Destroy(go, t);
            }
        }

        // =====================================================================
        // Shared system builder
        // =====================================================================
        private static ParticleSystem NewSystem(GameObject go, Material mat, float duration,
            float lifeMin, float lifeMax, float speedMin, float speedMax, float sizeMin, float sizeMax,
            int count, bool local)
        {
            // Adding a ParticleSystem also adds the ParticleSystemRenderer that GetComponent
            // fetches below. Unity rejects changing main.duration on a playing system, so it is
            // stopped and cleared first. playOnAwake = false then keeps it idle until the caller's
            // Play.
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = duration;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = Color.white;
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // The cap leaves 8 spare slots above the single burst.
            main.maxParticles = count + 8;
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // All particles come from one burst at time 0, because the continuous rate is zero.
            // count is narrowed to short for the Burst constructor.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            // Linear fade out over life.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Each particle's size multiplier shrinks from 1 to 0.2 over its life, alongside the
            // alpha fade above.
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)));

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return ps;
        }
    }
}
