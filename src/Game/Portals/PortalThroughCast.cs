using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;
using NVector3 = System.Numerics.Vector3;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// The aim rays (CreateProjectile), hitscan, melee, pitons and turrets,
    /// running on the portal-aware cast: a hit past a facing portal is found
    /// through it, and with the image option the hit point and surface normal
    /// come back through the inverse of the accumulated portal mapping.
    /// </summary>
    internal static class PortalThroughCast
    {
        /// <summary>
        /// Most portal crossings one cast may take; the leg after the last one ignores portals.
        /// </summary>
        public const int MaxHops = 3;

        /// <summary>
        /// Nudge distance in metres along the ray after passing through a portal.
        /// </summary>
        private const float Offset = 0.001f;

        /// <summary>
        /// Skip distance in metres past a hit on a portal opening collider.
        /// </summary>
        private const float Skip = 0.02f;

        /// <summary>
        /// Most re-casts past portal opening colliders within one leg before the leg counts as a
        /// miss.
        /// </summary>
        private const int MaxSkips = 4;

        private static ManualLogSource _log;

        /// <summary>Prefix flag gating the CreateProjectile-scoped Physics.Raycast -> RaycastImage swap.</summary>
        private static bool _imageActive;

        /// <summary>
        /// Portal hops used by the last cast (0 = no hit went through a portal).
        /// </summary>
        public static int LastHops;

        /// <summary>
        /// When true, casts that hit something through a portal are logged.
        /// </summary>
        public static bool DebugLog;

        /// <summary>Prefix flag gating the Physics.Raycast -> RaycastHitscan swap.</summary>
        private static bool _hitscanActive;

        /// <summary>
        /// The accumulated portal mapping of the last cast; identity when
        /// nothing travelled through a portal.
        /// </summary>
        public static GripMapping LastMapping = GripMapping.Identity;

        /// <summary>
        /// Hitscan and turret wrappers cast plainly when false.
        /// </summary>
        public static bool HitscanEnabled = true;

        /// <summary>
        /// Melee wrappers cast plainly when false.
        /// </summary>
        public static bool MeleeEnabled = true;

        /// <summary>
        /// Whether the piton aim surface test may use the portal image cast.
        /// </summary>
        public static bool PitonAimImage;
        private static bool _pitonAim;

        /// <summary>
        /// DEN_Turret.PlayTracer, called by TracerWrap.
        /// </summary>
        private static Action<DEN_Turret, Vector3, Vector3, float, bool> _tracer;

        /// <summary>
        /// DEN_Turret.hitParticles, used by TracerWrap.
        /// </summary>
        private static AccessTools.FieldRef<DEN_Turret, ParticleSystem> _hitParticles;

        /// <summary>
        /// HandItem_Melee.hit and hasHit, read after HitCast and in ApplyHit.
        /// </summary>
        private static AccessTools.FieldRef<HandItem_Melee, RaycastHit> _meleeHit;
        private static AccessTools.FieldRef<HandItem_Melee, bool> _meleeHasHit;
        /// <summary>
        /// True only between ApplyHitPrefix and its postfix, and only when a non-identity mapping
        /// applies.
        /// </summary>
        private static bool _applyActive;

        /// <summary>
        /// The mapping of the HitCast run in progress; reset by HitCastPrefix.
        /// </summary>
        private static GripMapping _meleePending = GripMapping.Identity;
        /// <summary>
        /// One mapping per melee item, written by every HitCast run; destroyed items are pruned in
        /// HitCastPostfix.
        /// </summary>
        private static readonly Dictionary<HandItem_Melee, GripMapping> MeleeMaps = new Dictionary<HandItem_Melee, GripMapping>();
        /// <summary>
        /// Scratch list reused across prunes.
        /// </summary>
        private static readonly List<HandItem_Melee> Dead = new List<HandItem_Melee>();
        private static GripMapping _applyMap = GripMapping.Identity;

        /// <summary>
        /// Raycast through the portal pair: a ray that meets a portal's front
        /// is carried through to the other portal and cast on from there, with
        /// the hit distance measured along the whole path. Hits on a portal's
        /// own opening collider are skipped.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction qti, bool image)
        {
            return Cast(origin, 0f, direction, out hit, maxDistance, layerMask, qti, image);
        }

        /// <summary>
        /// SphereCast twin of Raycast (radius &gt; 0).
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit,
            float maxDistance, int layerMask, QueryTriggerInteraction qti, bool image)
        {
            return Cast(origin, radius, direction, out hit, maxDistance, layerMask, qti, image);
        }

        /// <summary>
        /// The one cast both wrappers share, radius 0 behind Raycast and above
        /// behind SphereCast. Without both portals placed it is a plain cast.
        /// </summary>
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit,
            float maxDistance, int layerMask, QueryTriggerInteraction qti, bool image)
        {
            // Reset first so every return, plain ones included, leaves the last cast's mapping and
            // hop count consistent.
            LastMapping = GripMapping.Identity;
            LastHops = 0;
            float dirMagnitude = direction.magnitude;
            PortalPairCache.Refresh();
            // A near-zero direction cannot be normalized without dividing by almost nothing, so it
            // goes to the plain cast unchanged.
            if (dirMagnitude < 1e-6f || !PortalPairCache.Both)
            {
                return Plain(origin, radius, direction, out hit, maxDistance, layerMask, qti);
            }

            Vector3 o = origin;
            Vector3 d = direction / dirMagnitude;
            float remaining = maxDistance;
            float travelled = 0f;
            GripMapping total = GripMapping.Identity;

            for (int hopIdx = 0; ; hopIdx++)
            {
                // Which pair opening the ray meets first.
                int entry = -1;
                float portalDist = 0f;
                // From the MaxHops-th leg on, openings are no longer tested, so entry stays -1 and
                // the loop ends after this cast either way: at most MaxHops + 1 segment casts.
                if (hopIdx < MaxHops)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        PortalFrame fr = (i == 0) ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                        PortalSize sz = (i == 0) ? PortalPairCache.SizeA : PortalPairCache.SizeB;
                        if (PortalRay.TryHitFront(NumericsConvert.ToN(o), NumericsConvert.ToN(d), remaining, fr, sz, out float f))
                        {
                            if (entry < 0 || f < portalDist) { entry = i; portalDist = f; }
                        }
                    }
                }

                // The leg's cast is capped at the portal's distance, so a wall behind the portal
                // is never hit from the near side; with no portal ahead it runs the whole
                // remaining range.
                float capVal = (entry >= 0) ? portalDist : remaining;
                RaycastHit seg;
                // Geometry in front of the nearest opening wins over travelling through it.
                if (HoleCast(o, radius, d, out seg, capVal, layerMask, qti))
                {
                    seg.distance += travelled;
                    // On the first leg total is still identity, so mapping back only matters after
                    // a hop.
                    if (image && hopIdx > 0)
                    {
                        NVector3 p, n;
                        PortalImage.MapBack(total,
                            NumericsConvert.ToN(seg.point), NumericsConvert.ToN(seg.normal), out p, out n);
                        seg.point = NumericsConvert.ToU(p);
                        seg.normal = NumericsConvert.ToU(n);
                    }
                    hit = seg;
                    return true;
                }

                if (entry < 0)
                {
                    hit = default(RaycastHit);
                    return false;
                }

                PortalFrame from = (entry == 0) ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                PortalFrame to = (entry == 0) ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                PortalTransform hop = new PortalTransform(from, to);
                Vector3 impact = o + d * portalDist;
                // The direction is normalized again after mapping, so the distance bookkeeping
                // stays in metres even if the mapping scales.
                Vector3 nd = NumericsConvert.ToU(hop.TransformDirection(NumericsConvert.ToN(d))).normalized;
                // The exit origin is nudged Offset along the new direction so the next leg does
                // not start on the exit opening and meet it again at distance zero.
                o = NumericsConvert.ToU(hop.TransformPoint(NumericsConvert.ToN(impact))) + nd * Offset;
                d = nd;
                // travelled sums the path already travelled, so a later hit's distance is measured from
                // the first origin. Example: range 10, portal at 4: travelled becomes 4.001 and
                // remaining 5.999, and a hit 2 past the exit reports 6.001.
                travelled += portalDist + Offset;
                remaining -= portalDist + Offset;
                total = total.Then(hop);
                // LastHops counts the hops taken so far, so a miss after a hop still reports them.
                LastMapping = total; LastHops = hopIdx + 1;
            }
        }

        /// <summary>
        /// Physics.Raycast (radius 0) or Physics.SphereCast.
        /// </summary>
        private static bool Plain(Vector3 o, float radius, Vector3 d, out RaycastHit hit, float max,
            int mask, QueryTriggerInteraction qti)
        {
            return radius > 0f
                ? Physics.SphereCast(o, radius, d, out hit, max, mask, qti)
                : Physics.Raycast(o, d, out hit, max, mask, qti);
        }

        /// <summary>
        /// Plain casts, stepping past hits on a portal opening
        /// (<see cref="ProjectileTransit.Skippable"/>) a bounded number of
        /// times. Reports the distance from the original origin.
        /// </summary>
        private static bool HoleCast(Vector3 o, float radius, Vector3 d, out RaycastHit hit,
            float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            // A leg that ends right at a portal, or a used-up range, has nothing left to cast.
            if (maxDistance <= 0f)
            {
                hit = default(RaycastHit);
                return false;
            }
            if (!Plain(o, radius, d, out hit, maxDistance, layerMask, qti))
            {
                return false;
            }
            if (!ProjectileTransit.Skippable(hit, radius))
            {
                return true;
            }

            float skipped = 0f;
            for (int skip = 0; skip < MaxSkips; skip++)
            {
                // skipped is measured from o, and each re-cast starts Skip past the last opening
                // hit. Example: openings hit at 1.0 and then 0.5 give skipped 1.02 and then 1.54.
                skipped += hit.distance + Skip;
                float leftover = maxDistance - skipped;
                if (leftover <= 0f)
                {
                    hit = default(RaycastHit);
                    return false;
                }
                if (!Plain(o + d * skipped, radius, d, out hit, leftover, layerMask, qti))
                {
                    return false;
                }
                if (!ProjectileTransit.Skippable(hit, radius))
                {
                    // The re-cast measured from its own start, so skipped is added back to report
                    // the distance from o.
                    hit.distance += skipped;
                    return true;
                }
            }
            // A run of opening hits with nothing real behind them within MaxSkips re-casts counts
            // as a miss.
            hit = default(RaycastHit);
            return false;
        }

        /// <summary>
        /// The image cast while CreateProjectile runs with aiming through
        /// portals active, a plain Raycast otherwise.
        /// </summary>
        public static bool RaycastImage(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            // Outside CreateProjectile, or with aiming through portals off, the call behaves
            // exactly as the swapped Physics.Raycast.
            if (!_imageActive) return Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, qti);
            long pt = EntityPerf.Begin();
            // The finally ends the timing even if the cast throws.
            try { return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, qti, true); }
            finally { EntityPerf.End(EntityPerf.Sys.Aim, pt); }
        }

        /// <summary>
        /// Overload without QueryTriggerInteraction.
        /// </summary>
        public static bool RaycastImage(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask)
        {
            return RaycastImage(origin, direction, out hitInfo, maxDistance, layerMask,
                QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>
        /// The shared dispatcher: portal cast timed under the caller's profile
        /// system when enabled, else a plain physics cast.
        /// </summary>
        private static bool Through(string caller, EntityPerf.Sys sys, bool enabled, Vector3 origin, float radius,
            Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            if (!enabled)
            {
                // Reset so TracerWrap and the melee hooks never read a mapping left by an earlier
                // cast.
                LastMapping = GripMapping.Identity;
                LastHops = 0;
                return Plain(origin, radius, direction, out hit, maxDistance, layerMask, qti);
            }
            long pt = EntityPerf.Begin();
            bool ok = Cast(origin, radius, direction, out hit, maxDistance, layerMask, qti, false);
            EntityPerf.End(sys, pt);
            // Only hits that went through a portal are logged.
            if (ok && DebugLog && LastHops > 0 && _log != null)
            {
                _log.LogInfo(caller + " through-hit " + (hit.collider != null ? hit.collider.name : "?")
                    + " path=" + hit.distance.ToString("F2") + " hops=" + LastHops);
            }
            return ok;
        }

        /// <summary>
        /// HandItem_Shoot.Shoot routes here; it travels through portals only
        /// for hitscan shots.
        /// </summary>
        public static bool RaycastHitscan(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask)
        {
            return Through("HandItem_Shoot.Shoot", EntityPerf.Sys.Hitscan, _hitscanActive && HitscanEnabled,
                origin, 0f, direction, out hitInfo, maxDistance, layerMask,
                QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>
        /// Overload matching Physics.Raycast with QueryTriggerInteraction; SwapPhysics needs one
        /// wrapper per Physics overload it may find.
        /// </summary>
        public static bool RaycastHitscan(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            return Through("HandItem_Shoot.Shoot", EntityPerf.Sys.Hitscan, _hitscanActive && HitscanEnabled,
                origin, 0f, direction, out hitInfo, maxDistance, layerMask, qti);
        }

        /// <summary>
        /// Piton casts travel through portals when true; off, they are the
        /// plain ones.
        /// </summary>
        public static bool PitonEnabled = true;

        /// <summary>
        /// Around HandItem_Piton.ShowAimCircle: the piton cast uses the image
        /// cast only while this runs and PitonAimImage is set.
        /// </summary>
        public static void PitonAimPrefix()
        {
            // Set only for the duration of ShowAimCircle.
            _pitonAim = PitonAimImage;
        }

        public static void PitonAimPostfix()
        {
            _pitonAim = false;
        }

        /// <summary>
        /// After ENT_Player.StartInteraction: when the aim circle is hidden but
        /// the held piton's aim hit went through a portal, the circle is shown
        /// on the hit surface, facing along its normal.
        /// </summary>
        public static void StartInteractionPostfix(ENT_Player __instance, int hand)
        {
            try
            {
                // An active circle means the game already placed it, so nothing is changed.
                if (!PitonEnabled || __instance.aimCircle == null || __instance.aimCircle.gameObject.activeSelf) return;
                ENT_Player.Hand h = __instance.hands[hand];
                if (h == null || h.lockHand) return;
                HandItem_Piton piton = h.GetHandItem() as HandItem_Piton;
                if (piton == null || !piton.ShowAimCircle()) return;
                RaycastHit hit = piton.GetAimCircleHit();
                // LastHops is whatever the most recent wrapped cast left; zero means the aim hit
                // did not go through a portal.
                if (LastHops == 0) return;
                __instance.aimCircle.gameObject.SetActive(true);
                // Lifted a centimetre along the normal so the circle sits just off the surface.
                __instance.aimCircle.transform.position = hit.point + hit.normal * 0.01f;
                __instance.aimCircle.transform.rotation = Quaternion.LookRotation(hit.normal);
                if (DebugLog) _log?.LogInfo("Piton aim icon placed by the mod (the vanilla interact-cast gate was off)");
            }
            catch (Exception e)
            {
                // Logged and swallowed so a failure here never breaks the player's interaction.
                _log?.LogWarning("PortalThroughCast: piton aim icon failed (" + e.Message + ")");
            }
        }

        /// <summary>
        /// HandItem_Piton.PitonHit/PitonRaycast: the image cast while the aim
        /// surface test runs, the through-portal cast otherwise.
        /// </summary>
        public static bool RaycastPiton(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask)
        {
            // The aim surface test uses the image cast so the circle lands on the near-side image
            // of the hit; actual piton casts use the through-portal cast.
            if (_pitonAim && PitonEnabled)
            {
                long pt = EntityPerf.Begin();
                try
                {
                    return Raycast(origin, direction, out hitInfo, maxDistance, layerMask,
                        QueryTriggerInteraction.UseGlobal, true);
                }
                finally { EntityPerf.End(EntityPerf.Sys.Piton, pt); }
            }
            return RaycastPitonThrough(origin, direction, out hitInfo, maxDistance, layerMask);
        }

        private static bool RaycastPitonThrough(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask)
        {
            return Through("HandItem_Piton", EntityPerf.Sys.Piton, PitonEnabled, origin, 0f, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>
        /// DEN_Turret.Shoot's casts, through portals while hitscan is enabled.
        /// </summary>
        public static bool RaycastTurret(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask)
        {
            return Through("DEN_Turret.Shoot", EntityPerf.Sys.Turret, HitscanEnabled, origin, 0f, direction, out hitInfo,
                maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>
        /// Overload for Physics.Raycast with QueryTriggerInteraction, needed by the exact-type
        /// match in SwapPhysics.
        /// </summary>
        public static bool RaycastTurret(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            return Through("DEN_Turret.Shoot", EntityPerf.Sys.Turret, HitscanEnabled, origin, 0f, direction, out hitInfo,
                maxDistance, layerMask, qti);
        }

        /// <summary>
        /// HandItem_Melee.HitCast's sphere cast; a hit keeps this run's portal
        /// mapping for ApplyHit.
        /// </summary>
        public static bool SphereCastMelee(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask)
        {
            return SphereCastMelee(origin, radius, direction, out hitInfo, maxDistance, layerMask,
                QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>
        /// Overload for SphereCast with QueryTriggerInteraction, needed by the exact-type match in
        /// SwapPhysics.
        /// </summary>
        public static bool SphereCastMelee(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            bool ok = Through("HandItem_Melee.HitCast", EntityPerf.Sys.Melee, MeleeEnabled, origin, radius, direction,
                out hitInfo, maxDistance, layerMask, qti);
            if (ok)
            {
                // Kept only until HitCastPostfix copies it into MeleeMaps for this item.
                _meleePending = LastMapping;
            }
            return ok;
        }

        /// <summary>
        /// Installs every patch of this class; each group fails on its own
        /// with a warning.
        /// </summary>
        public static void Install(Harmony harmony, ManualLogSource log)
        {
            // Set before any patching, because the transpilers log while Harmony runs them.
            _log = log;
            InstallAim(harmony, log);
            try
            {
                InstallHitscan(harmony, log);
            }
            catch (Exception e)
            {
                log.LogWarning("PortalThroughCast: hitscan install failed (" + e.Message + ")");
            }
            try
            {
                InstallTurret(harmony, log);
            }
            catch (Exception e)
            {
                log.LogWarning("PortalThroughCast: turret install failed (" + e.Message + ")");
            }
            try
            {
                InstallMelee(harmony, log);
            }
            catch (Exception e)
            {
                log.LogWarning("PortalThroughCast: melee install failed (" + e.Message + ")");
            }
            try
            {
                InstallPiton(harmony, log);
            }
            catch (Exception e)
            {
                log.LogWarning("PortalThroughCast: piton install failed (" + e.Message + ")");
            }
            try
            {
                WeaponsThrough.Install(null, harmony, log);
            }
            catch (Exception e)
            {
                log.LogWarning("PortalThroughCast: weapons install failed (" + e.Message + ")");
            }
        }

        private static void InstallPiton(Harmony harmony, ManualLogSource log)
        {
            foreach (string name in new string[] { "PitonHit", "PitonRaycast" })
            {
                // Only the parameterless overloads are patched.
                MethodInfo target = AccessTools.DeclaredMethod(typeof(HandItem_Piton), name, Type.EmptyTypes);
                if (target == null)
                {
                    log.LogWarning("PortalThroughCast: HandItem_Piton." + name + "() not found; pitons will not reach through portals");
                }
                else
                {
                    harmony.Patch(target, transpiler: new HarmonyMethod(typeof(PortalThroughCast), "TranspilePiton"));
                }
            }
            MethodInfo showAim = AccessTools.DeclaredMethod(typeof(HandItem_Piton), "ShowAimCircle", Type.EmptyTypes);
            if (showAim == null)
            {
                log.LogWarning("PortalThroughCast: HandItem_Piton.ShowAimCircle() not found; the piton aim icon will sit at the real hit");
            }
            else
            {
                harmony.Patch(showAim,
                    prefix: new HarmonyMethod(typeof(PortalThroughCast), "PitonAimPrefix"),
                    postfix: new HarmonyMethod(typeof(PortalThroughCast), "PitonAimPostfix"));
            }
            MethodInfo startInteraction = AccessTools.DeclaredMethod(typeof(ENT_Player), "StartInteraction", new Type[] { typeof(int) });
            if (startInteraction == null)
            {
                log.LogWarning("PortalThroughCast: ENT_Player.StartInteraction(int) not found; the piton aim icon may not show through portals");
                return;
            }
            harmony.Patch(startInteraction, postfix: new HarmonyMethod(typeof(PortalThroughCast), "StartInteractionPostfix"));
        }

        private static void InstallAim(Harmony harmony, ManualLogSource log)
        {
            MethodInfo target = AccessTools.DeclaredMethod(typeof(HandItem_Shoot), "CreateProjectile");
            if (target == null)
            {
                log.LogWarning("PortalThroughCast: HandItem_Shoot.CreateProjectile not found; thrown/shot items will not aim through portals");
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(PortalThroughCast), "AimPrefix"),
                    postfix: new HarmonyMethod(typeof(PortalThroughCast), "AimFinalizer"),
                    transpiler: new HarmonyMethod(typeof(PortalThroughCast), "TranspileImage"));
            }
            catch (Exception e)
            {
                log.LogWarning("PortalThroughCast: patching CreateProjectile failed (" + e.Message + ")");
            }
        }

        private static void InstallHitscan(Harmony harmony, ManualLogSource log)
        {
            MethodInfo target = AccessTools.DeclaredMethod(typeof(HandItem_Shoot), "Shoot", Type.EmptyTypes);
            if (target == null)
            {
                log.LogWarning("PortalThroughCast: HandItem_Shoot.Shoot() not found; hitscan guns will not shoot through portals");
                return;
            }
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(PortalThroughCast), "ShootPrefix"),
                postfix: new HarmonyMethod(typeof(PortalThroughCast), "ShootFinalizer"),
                transpiler: new HarmonyMethod(typeof(PortalThroughCast), "TranspileHitscan"));
        }

        private static void InstallTurret(Harmony harmony, ManualLogSource log)
        {
            MethodInfo shoot = AccessTools.DeclaredMethod(typeof(DEN_Turret), "Shoot", Type.EmptyTypes);
            if (shoot == null)
            {
                log.LogWarning("PortalThroughCast: DEN_Turret.Shoot() not found; turrets will not shoot through portals");
                return;
            }
            MethodInfo playTracer = AccessTools.DeclaredMethod(typeof(DEN_Turret), "PlayTracer",
                new Type[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(bool) });
            if (playTracer == null)
            {
                log.LogWarning("PortalThroughCast: DEN_Turret.PlayTracer(Vector3, Vector3, float, bool) not found; turret tracers will end at the real hit");
            }
            else
            {
                // An open-instance delegate: the turret is passed as the first argument.
                _tracer = (Action<DEN_Turret, Vector3, Vector3, float, bool>)Delegate.CreateDelegate(
                    typeof(Action<DEN_Turret, Vector3, Vector3, float, bool>), playTracer);
                try
                {
                    // On failure _hitParticles stays null and TracerWrap emits no particles for
                    // through-portal shots.
                    _hitParticles = AccessTools.FieldRefAccess<DEN_Turret, ParticleSystem>("hitParticles");
                }
                catch (Exception)
                {
                    log.LogWarning("PortalThroughCast: DEN_Turret.hitParticles not found; no impact particles for through-portal turret shots");
                }
            }
            // Patched only after _tracer is set, because TranspileTurret reads it while Harmony
            // patches.
            harmony.Patch(shoot, transpiler: new HarmonyMethod(typeof(PortalThroughCast), "TranspileTurret"));
        }

        private static void InstallMelee(Harmony harmony, ManualLogSource log)
        {
            // HitCast and ApplyHit are patched together or not at all, since the mapping stored by
            // one is read by the other.
            MethodInfo hitCast = AccessTools.DeclaredMethod(typeof(HandItem_Melee), "HitCast", Type.EmptyTypes);
            MethodInfo applyHit = AccessTools.DeclaredMethod(typeof(HandItem_Melee), "ApplyHit");
            if (hitCast == null || applyHit == null)
            {
                log.LogWarning("PortalThroughCast: HandItem_Melee.HitCast/ApplyHit not found; melee will not reach through portals");
                return;
            }
            // The field accessors are required before patching, because HitCastPostfix and
            // ApplyHitPrefix call them without a null check.
            try
            {
                _meleeHit = AccessTools.FieldRefAccess<HandItem_Melee, RaycastHit>("hit");
                _meleeHasHit = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasHit");
            }
            catch (Exception)
            {
                log.LogWarning("PortalThroughCast: HandItem_Melee.hit/hasHit not found; melee will not reach through portals");
                return;
            }
            harmony.Patch(hitCast,
                prefix: new HarmonyMethod(typeof(PortalThroughCast), "HitCastPrefix"),
                postfix: new HarmonyMethod(typeof(PortalThroughCast), "HitCastPostfix"),
                transpiler: new HarmonyMethod(typeof(PortalThroughCast), "TranspileMelee"));
            harmony.Patch(applyHit,
                prefix: new HarmonyMethod(typeof(PortalThroughCast), "ApplyHitPrefix"),
                postfix: new HarmonyMethod(typeof(PortalThroughCast), "ApplyHitFinalizer"),
                transpiler: new HarmonyMethod(typeof(PortalThroughCast), "TranspileApplyHit"));
        }

        /// <summary>
        /// CreateProjectile aims through portals while projectile transit is
        /// on; grapple items only while grappling through portals is on too.
        /// </summary>
        public static void AimPrefix(object __instance)
        {
            // Grapple items aim through portals only while grappling through portals is also
            // enabled.
            _imageActive = ProjectileTransit.Enabled && (GrappleThrough.Enabled || !(__instance is HandItem_Shoot_Grapple));
        }

        public static void AimFinalizer()
        {
            // Clears the flag after CreateProjectile, so RaycastImage outside it is a plain
            // Raycast.
            _imageActive = false;
        }

        public static void ShootPrefix(HandItem_Shoot __instance)
        {
            // Only hitscan shots travel through portals; other attack types keep the plain cast.
            _hitscanActive = __instance.attackType == HandItem_Shoot.AttackType.Hitscan;
        }

        public static void ShootFinalizer()
        {
            // Clears the flag after Shoot so hitscan casts elsewhere stay plain.
            _hitscanActive = false;
        }

        /// <summary>
        /// The PlayTracer replacement in DEN_Turret.Shoot: when the shot went
        /// through a portal, the tracer ends at the inverse-mapped point on the
        /// near side and the hit particles are emitted at the real hit.
        /// </summary>
        public static void TracerWrap(DEN_Turret self, Vector3 start, Vector3 end, float speed, bool hitParticle)
        {
            // The tracer would otherwise run from the muzzle to the real hit on the far side.
            // Mapping the end back through the inverse puts it at the image of the hit beyond the
            // near portal, on the line the shot left along.
            if (HitscanEnabled && LastHops > 0 && !LastMapping.IsIdentity(Offset))
            {
                Vector3 tail = NumericsConvert.ToU(LastMapping.Inverse().TransformPoint(NumericsConvert.ToN(end)));
                // hitParticle is passed as false so PlayTracer emits none at the mapped tail; they
                // are emitted at the real hit below.
                _tracer(self, start, tail, speed, false);
                if (hitParticle && _hitParticles != null)
                {
                    ParticleSystem hitParticles = _hitParticles(self);
                    if (hitParticles != null)
                    {
                        hitParticles.Emit(new ParticleSystem.EmitParams
                        {
                            position = end,
                            applyShapeToPosition = true
                        }, 20);
                    }
                }
                return;
            }
            _tracer(self, start, end, speed, hitParticle);
        }

        /// <summary>
        /// HandItem_Melee.HitCast/ApplyHit: HitCast's portal mapping is stored
        /// per melee item, and ApplyHit, for the same collider, reads
        /// Transform.forward through that mapping.
        /// </summary>
        public static void HitCastPrefix()
        {
            _meleePending = GripMapping.Identity;
        }

        public static void HitCastPostfix(HandItem_Melee __instance)
        {
            // Only a run that hit keeps its mapping; destroyed items are pruned
            // once the table grows.
            if (MeleeMaps.Count > 32)
            {
                Dead.Clear();
                foreach (KeyValuePair<HandItem_Melee, GripMapping> e in MeleeMaps)
                {
                    if (e.Key == null) Dead.Add(e.Key);
                }
                for (int i = 0; i < Dead.Count; i++) MeleeMaps.Remove(Dead[i]);
            }
            // A swing that missed stores identity, so a mapping from an earlier swing is never
            // applied to a later hit.
            MeleeMaps[__instance] = _meleeHasHit(__instance) ? _meleePending : GripMapping.Identity;
        }

        public static void ApplyHitPrefix(HandItem_Melee __instance, RaycastHit curHit)
        {
            // Cleared first so a return below leaves ForwardRead on the plain read.
            _applyActive = false;
            GripMapping map;
            if (!MeleeEnabled || !MeleeMaps.TryGetValue(__instance, out map) || map.IsIdentity(Offset)) return;
            // The mapping applies only when ApplyHit handles the collider HitCast found; any other
            // hit keeps the plain forward.
            if (curHit.collider == null || curHit.collider != _meleeHit(__instance).collider) return;
            _applyMap = map;
            _applyActive = true;
        }

        public static void ApplyHitFinalizer()
        {
            _applyActive = false;
        }

        /// <summary>
        /// The Transform.forward replacement in ApplyHit: mapped through the
        /// portal while a melee mapping is active, the plain read otherwise.
        /// </summary>
        public static Vector3 ForwardRead(Transform t)
        {
            if (!_applyActive) return t.forward;
            return NumericsConvert.ToU(_applyMap.TransformDirection(NumericsConvert.ToN(t.forward)));
        }

        /// <summary>
        /// Transpilers swapping Physics calls for the wrappers above.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspileImage(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return SwapPhysics(instructions, __originalMethod, "Raycast", "RaycastImage");
        }

        public static IEnumerable<CodeInstruction> TranspileHitscan(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return SwapPhysics(instructions, __originalMethod, "Raycast", "RaycastHitscan");
        }

        public static IEnumerable<CodeInstruction> TranspileMelee(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return SwapPhysics(instructions, __originalMethod, "SphereCast", "SphereCastMelee");
        }

        /// <summary>
        /// The transpile HandItem_Piton.PitonHit and PitonRaycast share: every
        /// Physics.Raycast call becomes RaycastPiton.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspilePiton(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return SwapPhysics(instructions, __originalMethod, "Raycast", "RaycastPiton");
        }

        /// <summary>
        /// The turret transpile: the Raycast call sites swap to RaycastTurret,
        /// and a PlayTracer call shortly after a RaycastHit.point read to
        /// TracerWrap. A swap count other than one is logged as a warning.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspileTurret(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(SwapPhysics(instructions, __originalMethod, "Raycast", "RaycastTurret"));
            // TracerWrap calls _tracer, so it is swapped in only when the delegate exists; this is
            // why InstallTurret builds _tracer before patching.
            if (_tracer == null)
            {
                // PlayTracer not found: only the Raycast swaps apply.
                return list;
            }
            int swapped = 0;
            for (int i = 0; i < list.Count; i++)
            {
                System.Reflection.MethodInfo mi = list[i].operand as System.Reflection.MethodInfo;
                if (mi == null || mi.DeclaringType != typeof(DEN_Turret) || mi.Name != "PlayTracer")
                {
                    continue;
                }
                // Only the call fed by a get_point read within the previous six
                // instructions is the shot's tracer.
                bool sawPointRead = false;
                // Only a PlayTracer call with a get_point read within the six instructions before
                // it is swapped; other PlayTracer calls stay vanilla.
                for (int j = Math.Max(0, i - 6); j < i; j++)
                {
                    System.Reflection.MethodInfo prev = list[j].operand as System.Reflection.MethodInfo;
                    if (prev != null && prev.Name == "get_point")
                    {
                        sawPointRead = true;
                    }
                }
                if (!sawPointRead)
                {
                    continue;
                }
                // TracerWrap is static and takes the turret as its first argument, so the instance
                // and four arguments already on the stack match it unchanged; the opcode must be
                // Call, not Callvirt.
                list[i].opcode = System.Reflection.Emit.OpCodes.Call;
                list[i].operand = AccessTools.Method(typeof(PortalThroughCast), "TracerWrap");
                swapped++;
            }
            if (swapped != 1)
            {
                _log?.LogWarning("PortalThroughCast: DEN_Turret.Shoot: swapped " + swapped + " PlayTracer call(s) (expected 1); tracer may end at the real hit");
            }
            else
            {
                _log?.LogInfo("PortalThroughCast: DEN_Turret.Shoot: swapped 1 PlayTracer call");
            }
            return list;
        }

        /// <summary>
        /// HandItem_Melee.ApplyHit's transpile: every Transform.forward read
        /// becomes ForwardRead.
        /// </summary>
        public static IEnumerable<CodeInstruction> TranspileApplyHit(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int swapped = 0;
            foreach (CodeInstruction ins in list)
            {
                System.Reflection.MethodInfo mi = ins.operand as System.Reflection.MethodInfo;
                if (mi != null && mi.DeclaringType == typeof(UnityEngine.Transform) && mi.Name == "get_forward")
                {
                    // The Transform on the stack becomes ForwardRead's argument, so only the
                    // opcode and operand change.
                    ins.opcode = System.Reflection.Emit.OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(PortalThroughCast), "ForwardRead");
                    swapped++;
                }
            }
            if (swapped == 0)
            {
                _log?.LogWarning("PortalThroughCast: HandItem_Melee.ApplyHit: replaced 0 Transform.forward reads; melee force and decals will not follow portals");
            }
            else
            {
                _log?.LogInfo("PortalThroughCast: HandItem_Melee.ApplyHit: replaced " + swapped + " Transform.forward read(s)");
            }
            return list;
        }

        /// <summary>
        /// Shared call-site swap: every Physics.[physName] call in the
        /// original method becomes the [wrapperName] overload with the same
        /// parameter types; calls without a matching wrapper are skipped.
        /// </summary>
        private static IEnumerable<CodeInstruction> SwapPhysics(IEnumerable<CodeInstruction> instructions, MethodBase original, string physName, string wrapperName)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int swapped = 0;
            int skipped = 0;
            foreach (CodeInstruction ins in list)
            {
                System.Reflection.MethodInfo mi = ins.operand as System.Reflection.MethodInfo;
                // Only calls to the named Physics method are touched; every other call, including
                // other Physics casts, stays as it was.
                if (mi == null || mi.DeclaringType != typeof(Physics) || mi.Name != physName)
                {
                    continue;
                }
                // Physics.Raycast and SphereCast are static, so a static wrapper with exactly the
                // same parameter types takes the same stack and the call needs no other change.
                // This is why each Physics overload used needs its own wrapper overload.
                System.Reflection.MethodInfo wrapper = typeof(PortalThroughCast).GetMethod(
                    wrapperName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null,
                    Array.ConvertAll(mi.GetParameters(), delegate(System.Reflection.ParameterInfo p) { return p.ParameterType; }),
                    null);
                if (wrapper == null)
                {
                    skipped++;
                    _log?.LogWarning("PortalThroughCast: no " + wrapperName + " wrapper for " + mi);
                    continue;
                }
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
                ins.operand = wrapper;
                swapped++;
            }
            string name = original.DeclaringType.Name + "." + original.Name;
            if (swapped == 0)
            {
                _log?.LogWarning("PortalThroughCast: replaced 0 Physics." + physName + " calls in " + name + " (skipped " + skipped + "); it will not reach through portals");
            }
            else
            {
                _log?.LogInfo("PortalThroughCast: " + name + ": replaced " + swapped + " Physics." + physName + " call(s) with " + wrapperName + (skipped > 0 ? ", skipped " + skipped : "") + "");
            }
            return list;
        }
    }
}
