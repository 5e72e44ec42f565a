/*
 * Extends an enemy's sight test so the player also counts as seen through the linked portal pair,
 * and feeds that result into chasing, turret aiming and target acquisition. A postfix on the sight
 * test tries each aim point through each portal, confirms the fold with two raycasts, then stores
 * a per-sight record and writes lastSeenPosition and memory time through field references. The
 * record holds the portal, the time, the exit-to-entry transform and the aim label. The hunt,
 * turret and acquisition postfixes read that record, which expires after a per-sight window.
 * Player and enemy transits clear the records or hand them over. Install must run first, because
 * the field references it binds gate most entry points.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using DarkMachine.AI;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;
namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Seeing the player through a portal.
    ///
    /// The sight test is one line cast: origin → target → hit. A postfix on
    /// <c>AISightComponent.CanSeeTarget</c> asks the same question through
    /// either portal of the pair: the path engine computes the fold
    /// (<see cref="PortalSight.TryPath"/>), two cast legs verify it, and the
    /// portal the player was seen through is recorded together with
    /// lastSeenPosition and memory.
    ///
    /// The record is what the rest reads: the hunt chase position
    /// (<c>AIC_SimpleCreature_Hunt.GetHuntChasePosition</c>) is pushed through
    /// the recorded portal, the turret's lead is re-seeded with the player's
    /// image, and acquisition (target component, bloodbug, drone) takes the
    /// player as target when it is seen through a portal.
    /// </summary>
    internal static class PortalSightPatch
    {
        /// <summary>
        /// Bound by Install; every use outside Install and Patch is null-conditional, so calls made
        /// before Install log nothing.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Per-sight portal record. Its presence is what TryGetImage, HuntChasePostfix, ReadMode
        /// and acquisition treat as "seen through a portal". Only TryGetImage removes an entry
        /// because it has aged out; the other readers compare the age against Window themselves.
        /// </summary>
        private static readonly Dictionary<AISightComponent, Rec> ViaPortal = new Dictionary<AISightComponent, Rec>();
        /// <summary>
        /// Per-sight start and end time of the current unbroken run of portal sightings, used for
        /// the spot delay in CanSee.
        /// </summary>
        private static readonly Dictionary<AISightComponent, Spot> Spots = new Dictionary<AISightComponent, Spot>();
        /// <summary>
        /// X is the portal on the observer's side that the player was seen through. YToX maps
        /// points from the exit side to that side. Time is the last refresh, and Aim labels the aim
        /// point that succeeded.
        /// </summary>
        internal sealed class Rec { public PortalId X; public float Time; public PortalTransform YToX; public string Aim = "target"; }
        /// <summary>
        /// Both times start at negative infinity, so the first sighting can never count as
        /// continuous: now minus negative infinity is larger than SpotGap.
        /// </summary>
        private sealed class Spot { public float First = float.NegativeInfinity, Last = float.NegativeInfinity; }
        /// <summary>
        /// Time at which the vanilla test last returned true while the sight had no portal record.
        /// OnPlayerTransit reads it to decide which enemies get a handover.
        /// </summary>
        private static readonly Dictionary<AISightComponent, float> LastDirect = new Dictionary<AISightComponent, float>();
        /// <summary>
        /// Cache from sight to owning entity. It is also the set OnPlayerTransit walks, so only
        /// sights that have already passed through OwnerOf can be handed over.
        /// </summary>
        private static readonly Dictionary<AISightComponent, GameEntity> Owners = new Dictionary<AISightComponent, GameEntity>();
        public static bool Enabled = true;
        /// <summary>
        /// Scope answer per concrete type, filled lazily by TypeInScope.
        /// </summary>
        private static readonly Dictionary<Type, bool> ScopeCache = new Dictionary<Type, bool>();
        /// <summary>
        /// Shared scratch list for CanSee's aim points, reused on every call to avoid allocation;
        /// it holds at most three entries.
        /// </summary>
        private static readonly List<(Vector3 Point, string Label)> AimBuf = new List<(Vector3 Point, string Label)>(3);
        /// <summary>
        /// Per key, the unscaled time before which further diagnostic lines are suppressed. Diag
        /// writes it and DiagKey only reads it.
        /// </summary>
        private static readonly Dictionary<object, float> NextDiag = new Dictionary<object, float>();
        /// <summary>
        /// Acquisitions waiting for DiagTick's check a quarter second later; CheckForTargetInner
        /// caps it at 16 entries.
        /// </summary>
        private static readonly List<(AITargetComponent Target, string Owner, float At)> Pending = new List<(AITargetComponent Target, string Owner, float At)>();
        /// <summary>
        /// Last read mode seen per turret; TurretLeadPrefix re-seeds the lead whenever the mode
        /// changes.
        /// </summary>
        private static readonly Dictionary<DEN_Turret, int> TurretMode = new Dictionary<DEN_Turret, int>();
        private static readonly Dictionary<DEN_Turret, float> NextLeadLog = new Dictionary<DEN_Turret, float>();
        /// <summary>
        /// Field references into the sight's private state. _lastSeen stays null when Install could
        /// not bind it, and HuntChasePostfix, OnPlayerTransit, OnEntityTransit and DescribeSight
        /// check that before use.
        /// </summary>
        private static AccessTools.FieldRef<AISightComponent, Vector3> _lastSeen;
        private static AccessTools.FieldRef<AISightComponent, float> _memoryTime;
        public static int Count => ViaPortal.Count;
        /// <summary>
        /// Optional: when unbound, CheckForTargetInner skips the defend-target check instead of
        /// failing.
        /// </summary>
        private static AccessTools.FieldRef<AITargetComponent, GameEntity> _defend;
        private static AccessTools.FieldRef<DEN_Bloodbug, DEN_Bloodbug.Target> _bugTarget;
        private static AccessTools.FieldRef<DEN_Bloodbug, string[]> _bugTags;
        private static AccessTools.FieldRef<DEN_Bloodbug, float> _bugSight;
        private static AccessTools.FieldRef<DEN_Drone, DEN_Drone.Target> _droneTarget;
        private static AccessTools.FieldRef<DEN_Drone, string[]> _droneTags;
        /// <summary>
        /// Reflected enum fields. The acquisition postfixes assign them the member named "hunting",
        /// parsed from the field's own enum type.
        /// </summary>
        private static FieldInfo _bugState;
        private static FieldInfo _droneState;
        private static FieldInfo _turretLastPos;
        /// <summary>
        /// One flag shared by every postfix, so only the first exception from any of them is
        /// logged.
        /// </summary>
        private static bool _failedOnce;
        /// <summary>
        /// Incremented by ClearAll and OnPlayerTransit. ReadMode folds it in so a turret registers
        /// a change even when the portal it reads through stays the same.
        /// </summary>
        private static int _epoch;

        /// <summary>
        /// Passed unchanged to every PortalSight.TryPath call in this class.
        /// </summary>
        private const float Inset = 0.12f;
        // Plane stop: the first leg stops this far short of the entry plane.
        private const float PlaneStop = 0.05f;
        // The exit ray starts on the target's side of the plane: above it by
        // ExitLift so a target in contact with, or fractionally behind, the
        // plane does not start the leg inside the collider it is standing in.
        private const float ExitLift = 0.03f;
        // Sightings further apart than this restart the spot delay.
        private const float SpotGap = 0.5f;

        /// <summary>
        /// Results are cached per concrete type, so the assignability checks run once per type. The
        /// barnacle tests come first, so a type derived from DEN_Barnacle stays out even if it also
        /// derives from one of the listed bases.
        /// </summary>
        public static bool TypeInScope(Type t)
        {
            if (ScopeCache.TryGetValue(t, out bool known)) return known;
            // Barnacles are kept out.
            bool r = !typeof(DEN_Barnacle).IsAssignableFrom(t) &&
                     !typeof(DEN_Barnacle_Zombie).IsAssignableFrom(t) &&
                     (typeof(DEN_BasicDenizen).IsAssignableFrom(t) ||
                      typeof(DEN_BasicFlier).IsAssignableFrom(t) ||
                      typeof(DEN_BasicNavigator).IsAssignableFrom(t) ||
                      typeof(DEN_Bloodbug).IsAssignableFrom(t) ||
                      typeof(DEN_Drone).IsAssignableFrom(t) ||
                      typeof(DEN_Turret).IsAssignableFrom(t));
            ScopeCache[t] = r;
            return r;
        }

        /// <summary>
        /// A cached owner that has since been destroyed compares equal to null and is looked up
        /// again. Without an eyeObject the owner falls back to PlayerImage.CurrentEntity. A null
        /// result is not cached, so the lookup is retried on the next call.
        /// </summary>
        private static GameEntity OwnerOf(AISightComponent sight)
        {
            if (Owners.TryGetValue(sight, out GameEntity g) && g != null) return g;
            g = sight.eyeObject != null ? sight.eyeObject.GetComponentInParent<GameEntity>() : PlayerImage.CurrentEntity;
            if (g == null) return null;
            // The cache is pruned only when it grows past 256 entries and a new owner is about to
            // be added.
            if (Owners.Count > 256) Prune();
            Owners[sight] = g;
            return g;
        }

        /// <summary>
        /// Drops every sight whose cached owner has been destroyed from Owners and from the three
        /// other per-sight tables. The keys are collected first because a dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private static void Prune()
        {
            var dead = new List<AISightComponent>();
            foreach (var kv in Owners)
                if (kv.Value == null) dead.Add(kv.Key);
            foreach (var d in dead)
            {
                Owners.Remove(d);
                ViaPortal.Remove(d);
                Spots.Remove(d);
                LastDirect.Remove(d);
            }
        }

        private static bool InScope(GameEntity e) => e != null && TypeInScope(e.GetType());

        // ── sight inside a portal ───────────────────────────────────────────

        private static bool TryPair(out PortalFrame a, out PortalFrame b, out PortalSize size)
        {
            // Refreshed on every call, so frames read right after a portal moves are current. When
            // Both is false the frames returned are not meant to be used.
            PortalPairCache.Refresh();
            a = PortalPairCache.FrameA;
            b = PortalPairCache.FrameB;
            size = PortalPairCache.SizeA;
            return PortalPairCache.Both;
        }

        /// <summary>
        /// queriesHitBackfaces is global physics state. It is switched on only for sights that see
        /// back faces and switched off again right after the single raycast.
        /// </summary>
        private static bool Cast(AISightComponent s, Vector3 o, Vector3 dir, float max, out RaycastHit hit)
        {
            if (s.seeBackface) Physics.queriesHitBackfaces = true; // reverted per call
            bool hitSomething = Physics.Raycast(o, dir, out hit, max, s.sightMask);
            if (s.seeBackface) Physics.queriesHitBackfaces = false;
            return hitSomething;
        }

        /// <summary>
        /// "Sees the target" = the hit belongs to the player: the target itself,
        /// a hitbox of its entity, or any part of the player when the target is
        /// the player.
        /// </summary>
        private static bool HitsTarget(RaycastHit hit, Transform target)
        {
            // A hit on a hitbox is resolved to its entity's transform, so hitting a limb collider
            // counts as hitting that entity.
            Transform t = hit.collider.transform;
            if (t != target && hit.collider.TryGetComponent(out Hitbox hx))
            {
                GameEntity ge = hx.GetGameEntity();
                if (ge != null) t = ge.transform;
            }
            if (t == target) return true;
            // When the target is the player, any part of the player counts; for example, a hit on
            // a child under the player root satisfies a target that is the root itself.
            if (t != null && IsPlayerTarget(t) && IsPlayerTarget(target)) return true;
            return false;
        }

        /// <summary>
        /// True for the player root, any of its descendants, or a collider whose hitbox belongs to
        /// the player entity. Always false while no player exists.
        /// </summary>
        public static bool IsPlayerTarget(Transform t)
        {
            if (t == null) return false;
            ENT_Player p = ENT_Player.playerObject;
            if (p == null) return false;
            Transform pr = p.transform;
            if (t == pr || t.IsChildOf(pr)) return true;
            if (t.TryGetComponent(out Hitbox hb))
            {
                GameEntity ge = hb.GetGameEntity();
                if (ge != null && ge.transform == pr) return true;
            }
            return false;
        }

        /// <summary>
        /// Any exception from CanSee is caught, so __result keeps whatever value it held at that
        /// point. The finally block records the elapsed time even when CanSee returns early or
        /// throws.
        /// </summary>
        public static void CanSeePostfix(AISightComponent __instance, Vector3 origin, Transform target,
                                         float dist, Transform customAimTarget, bool checkMemory, ref bool __result)
        {
            if (!Enabled) return;
            long tp = EntityPerf.Begin();
            try { CanSee(__instance, origin, target, dist, customAimTarget, ref __result); }
            catch (Exception e)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    _log?.LogWarning($"PortalSightPatch: CanSeeTarget postfix failed: {e}");
                }
            }
            finally { EntityPerf.End(EntityPerf.Sys.Sight, tp); }
        }

        /// <summary>
        /// The portal check behind the vanilla verdict. For each aim point (target,
        /// camera, body centre) both portals are tried: observer near the entry,
        /// a geometric path within range and vision cone, then the two cast legs.
        /// A clear direct line on the first aim point clears the record instead.
        /// </summary>
        private static void CanSee(AISightComponent sight, Vector3 origin, Transform target, float dist, Transform customAimTarget, ref bool __result)
        {
            if (!EntityTransit.Enabled || target == null) return;
            // The vanilla verdict is captured before this postfix can raise it. It is used for the
            // LastDirect stamp and for the log line.
            bool vanilla = __result;
            if (!sight.active || CL_GameManager.noTarget) return;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || !IsPlayerTarget(target)) return;
            if (!TryPair(out PortalFrame a, out PortalFrame b, out PortalSize size))
            {
                if (DiagWanted(sight)) Diag(sight, "sight " + NameOf(sight) + ": no portal pair (both portals needed)");
                return;
            }
            // A coarse pre-filter before any per-portal work: 1.5 times the sight distance plus
            // the portal's larger side. For example, dist 20 with a 2 by 3 portal gives a reach of
            // 33.
            float reach = dist * 1.5f + Mathf.Max(size.Width, size.Height);
            System.Numerics.Vector3 observer = NumericsConvert.ToN(origin);
            bool nearA = System.Numerics.Vector3.DistanceSquared(observer, a.Position) <= reach * reach;
            bool nearB = System.Numerics.Vector3.DistanceSquared(observer, b.Position) <= reach * reach;
            if (!nearA && !nearB)
            {
                if (DiagWanted(sight))
                    Diag(sight, $"sight {NameOf(sight)}: origin too far from both portals (dA={System.Numerics.Vector3.Distance(observer, a.Position):F1}, dB={System.Numerics.Vector3.Distance(observer, b.Position):F1}, reach={reach:F1})");
                return;
            }
            GameEntity owner = OwnerOf(sight);
            if (!InScope(owner))
            {
                if (DiagWanted(sight))
                    Diag(sight, "sight " + (owner == null
                        ? "(owner null: eyeObject=" + (sight.eyeObject != null ? sight.eyeObject.name : "null") + ")"
                        : Name(owner) + ": not in scope"));
                return;
            }
            // Stamped only when vanilla is true and no portal record exists, so a vanilla true
            // that coexists with a portal record is not taken as direct sight.
            if (vanilla && !ViaPortal.ContainsKey(sight)) LastDirect[sight] = Time.time;

            // Range shrinks with the player's visibility. With dist 20, visibility 0.5 and a blend
            // of 1 the range is 10; with a blend of 0 it stays 20. The remember multiplier scales
            // the blend only while the sight can remember.
            float range = dist * Mathf.Lerp(1f, player.GetVisibility(), sight.visibilityBlend * (sight.CanRemember() ? sight.rememberVisibilityBlendMult : 1f));
            Vector3 targetAim = customAimTarget != null ? customAimTarget.position : target.position;
            Vector3 aim = targetAim;
            string aimName = "target";
            // Aim points in order: the custom aim or target position, then the camera if it is
            // more than 5 cm away (0.0025 is 0.05 squared), then the collider centre unless it
            // lies within 5 cm of a point already listed. Only the first point can clear the
            // record.
            AimBuf.Clear();
            AimBuf.Add((targetAim, "target"));
            if (IsPlayerTarget(target))
            {
                if (player.cam != null && (player.cam.transform.position - targetAim).sqrMagnitude > 0.0025f)
                    AimBuf.Add((player.cam.transform.position, "cam"));
                if (player.cCon != null)
                {
                    Vector3 centre = player.cCon.bounds.center;
                    bool duplicate = false;
                    foreach (var pt in AimBuf)
                        if ((pt.Point - centre).sqrMagnitude <= 0.0025f) duplicate = true;
                    if (!duplicate) AimBuf.Add((centre, "centre"));
                }
            }

            bool diag = DiagWanted(sight);
            string why = null;
            PortalId via = PortalId.A;
            SightPath path = default;
            PortalFrame entry = default, exit = default;
            Vector3 hitPoint = default;
            bool found = false;
            // The loop stops at the first aim point whose portal path is verified; later points
            // are then never tried.
            for (int k = 0; k < AimBuf.Count && !found; k++)
            {
                aim = AimBuf[k].Point;
                aimName = AimBuf[k].Label;
                System.Numerics.Vector3 aimN = NumericsConvert.ToN(aim);
                bool haveFirst = false, haveSecond = false;
                PortalId firstId = PortalId.A, secondId = PortalId.A;
                SightPath firstPath = default, secondPath = default;
                string legs = null;
                // Side 0 uses A as entry and B as exit, and side 1 uses the reverse. The filters
                // run in order: origin near the entry, distance to the entry within range, a
                // geometric path, path length within range, then the vision cone tested on the
                // image.
                for (int side = 0; side < 2; side++)
                {
                    string label = side == 0 ? "A" : "B";
                    if (side == 0 ? !nearA : !nearB)
                    {
                        if (diag) legs = Join(legs, label + ": origin not near");
                        continue;
                    }
                    PortalFrame x = side == 0 ? a : b;
                    PortalFrame y = side == 0 ? b : a;
                    string numbers = diag ? Numbers(sight, x, y, size, observer, aimN) : null;
                    float toEntry = System.Numerics.Vector3.Distance(observer, x.Position);
                    if (toEntry > range)
                    {
                        if (diag) legs = Join(legs, $"{label}: origin too far (d={toEntry:F1}, range={range:F1}) | {numbers}");
                        continue;
                    }
                    if (!PortalSight.TryPath(x, y, size, observer, aimN, Inset, out SightPath candidate))
                    {
                        if (diag) legs = Join(legs, label + ": no geometric path (" + TryPathWhy(x, y, observer, aimN) + ") | " + numbers);
                        continue;
                    }
                    if (candidate.Length > range)
                    {
                        if (diag) legs = Join(legs, $"{label}: path too long ({candidate.Length:F1} > range {range:F1}) | {numbers}");
                        continue;
                    }
                    if (sight.useVisionCone && !sight.IsPositionInVisionCone(NumericsConvert.ToU(candidate.Image)))
                    {
                        if (diag) legs = Join(legs, $"{label}: vision cone (angle {Vector3.Angle(sight.eyeObject.forward, NumericsConvert.ToU(candidate.Image) - sight.eyeObject.position):F0} > {sight.visionConeAngle:F0}) | {numbers}");
                        continue;
                    }
                    PortalId id = side == 0 ? PortalId.A : PortalId.B;
                    // Up to two candidates are kept in side order and then swapped so the shorter
                    // path is verified first. For example, A at 12 m and B at 8 m are tried as B,
                    // then A.
                    if (!haveFirst) { haveFirst = true; firstId = id; firstPath = candidate; }
                    else { haveSecond = true; secondId = id; secondPath = candidate; }
                }
                if (!haveFirst)
                {
                    if (diag) why = Join(why, "[" + aimName + "] " + legs);
                    continue;
                }
                if (haveSecond && secondPath.Length < firstPath.Length)
                {
                    PortalId swapId = firstId; firstId = secondId; secondId = swapId;
                    SightPath swapPath = firstPath; firstPath = secondPath; secondPath = swapPath;
                }
                // The direct test runs only when the result is already true and a portal candidate
                // exists. A ray from the origin toward the aim must hit the target within 2 m of
                // the aim point (4 is 2 squared).
                if (__result && Cast(sight, origin, aim - origin, range, out RaycastHit dh) && HitsTarget(dh, target)
                    && (dh.point - aim).sqrMagnitude < 4f)
                {
                    // On the camera or centre point a direct hit only skips that point. On the
                    // first point it clears any record and returns, leaving the vanilla result in
                    // place.
                    if (k > 0)
                    {
                        if (diag) why = Join(why, "[" + aimName + "] seen directly");
                        continue;
                    }
                    if (ViaPortal.Remove(sight))
                        Dbg($"{Name(owner)}: direct sight again, portal sight record cleared (hit {dh.collider.name} at {dh.distance:F1} m, {(dh.point - aim).magnitude:F1} m from aim)");
                    return;
                }
                string verify = null;
                // Candidates are verified in order of path length; the first to pass fixes the
                // portal, path, entry, exit and hit point used below.
                for (int n = 0; n < (haveSecond ? 2 : 1) && !found; n++)
                {
                    PortalId id = n == 0 ? firstId : secondId;
                    SightPath candidate = n == 0 ? firstPath : secondPath;
                    PortalFrame x = id == PortalId.A ? a : b;
                    PortalFrame y = id == PortalId.A ? b : a;
                    if (TryVerify(sight, target, origin, aim, range, y, candidate, out hitPoint, out string fail))
                    {
                        via = id;
                        path = candidate;
                        entry = x;
                        exit = y;
                        found = true;
                    }
                    else if (fail != null)
                        verify = Join(verify, "via " + id + ": " + fail);
                }
                if (!found && verify != null) why = Join(why, "[" + aimName + "] " + verify);
            }
            if (!found)
            {
                if (diag && why != null) Diag(sight, "sight " + Name(owner) + ": " + why + " || " + Header(sight, origin, target));
                return;
            }

            // Built from exit to entry, so points on the player's side of the pair map onto the
            // observer's side.
            PortalTransform yToX = new PortalTransform(exit, entry);
            float now = Time.time;
            if (!Spots.TryGetValue(sight, out Spot spot)) Spots[sight] = spot = new Spot();
            // A sighting within SpotGap (0.5 s) of the previous one continues the run; a longer
            // gap restarts the run at now.
            bool continuous = now - spot.Last <= SpotGap;
            if (!continuous) spot.First = now;
            // Spot time scales with how long the folded path is compared with the sight distance.
            // For example, spotTime 1, path 10 and dist 20 need 0.5 s. The Max guards against a
            // zero distance.
            float needed = sight.spotTime * (path.Length / Mathf.Max(0.01f, dist));
            // A spotTime of zero spots at once. Otherwise the run must have lasted at least
            // `needed`, and the previous sighting must be less than twice spotTime old. Example:
            // with needed 0.5 and sightings every 0.1 s from t=0, spotting happens at t=0.5.
            bool spotted = sight.spotTime == 0f || continuous && now - spot.First >= needed && now - spot.Last < sight.spotTime * 2f;
            spot.Last = now;
            // lastSeenPosition is written on every verified sighting, even during the spot delay,
            // by mapping the exit-side hit point onto the observer's side. Memory time is extended
            // only once the player is spotted.
            _lastSeen(sight) = NumericsConvert.ToU(yToX.TransformPoint(NumericsConvert.ToN(hitPoint)));
            if (spotted) _memoryTime(sight) = now + sight.memoryLength;
            bool known = ViaPortal.TryGetValue(sight, out Rec rec);
            // Fresh means the record is new or older than its window; it only decides whether the
            // sighting is logged.
            bool fresh = !known || now - rec.Time > Window(sight);
            if (!known) ViaPortal[sight] = rec = new Rec();
            rec.X = via;
            rec.Time = now;
            rec.YToX = yToX;
            rec.Aim = aimName;
            if (fresh)
                Dbg($"{Name(owner)} sees player through portal {via} (path {path.Length:F1} m){(vanilla ? " [after vanilla true: memory only, no direct sight]" : "")}");
            if (DiagWanted(sight))
            {
                if (!spotted)
                    Diag(sight, $"sight {Name(owner)}: spot delay via {via} (aim {aimName}, elapsed {(continuous ? now - spot.First : 0f):F2}/needed {needed:F2})");
                else
                    Diag(sight, $"sight {Name(owner)}: seen via {via} (aim {aimName}{(aimName != "target" ? ", SECONDARY aim point succeeded" : "")}, path {path.Length:F1} m, memory {(sight.CanRemember() ? "set" : "NOT set, useMemory=" + sight.useMemory)})");
            }
            // OR-ed in, so the portal check can raise a false vanilla verdict but never lowers a
            // true one.
            __result |= spotted;
        }

        /// <summary>
        /// The two cast legs of a folded path: observer → entry crossing (stopping
        /// <see cref="PlaneStop"/> short of the plane), then from the exit crossing,
        /// lifted by <see cref="ExitLift"/>, to the aim point, which must hit the player.
        /// </summary>
        private static bool TryVerify(AISightComponent s, Transform target, Vector3 origin, Vector3 aim, float range, PortalFrame y, SightPath path, out Vector3 hitPoint, out string why)
        {
            hitPoint = default;
            why = null;
            Vector3 cross = NumericsConvert.ToU(path.Cross);
            float firstLeg = (cross - origin).magnitude;
            // Legs of 6 cm or less are not cast. The cast stops PlaneStop short of the crossing,
            // so nothing within 5 cm of the entry plane can block the first leg.
            if (firstLeg > 0.060000002f && Cast(s, origin, cross - origin, firstLeg - PlaneStop, out RaycastHit blocked))
            {
                if (DiagWanted(s)) why = $"first leg blocked by {ColliderDesc(blocked.collider)} at {blocked.distance:F1} of {firstLeg:F1} m";
                return false;
            }
            // The second leg starts at the exit crossing, moved ExitLift along the exit portal's
            // forward axis.
            Vector3 start = NumericsConvert.ToU(path.CrossExit) + NumericsConvert.ToU(y.Forward) * ExitLift;
            Vector3 dir = aim - start;
            // Range left after the first leg; for example, range 10 with a 4 m first leg leaves 6
            // m for the second cast. The leg also fails when the aim point coincides with the
            // start.
            float rest = range - firstLeg;
            if (rest <= PlaneStop || dir.sqrMagnitude < 1e-06f)
            {
                if (DiagWanted(s)) why = $"no range left for the second leg (range {range:F1}, first leg {firstLeg:F1})";
                return false;
            }
            // The second leg must both hit something within the remaining range and have that hit
            // resolve to the target; a clear miss fails as well.
            if (!Cast(s, start, dir, rest, out RaycastHit hit))
            {
                if (DiagWanted(s)) why = $"second leg: no hit within range ({rest:F1} m)";
                return false;
            }
            if (!HitsTarget(hit, target))
            {
                if (DiagWanted(s)) why = $"second leg hit {ColliderDesc(hit.collider)} at {hit.distance:F1} m instead of the player";
                return false;
            }
            // The hit point is in exit-side world space; CanSee maps it through the exit-to-entry
            // transform before storing it.
            hitPoint = hit.point;
            return true;
        }

        /// <summary>
        /// Diagnostic lines are produced only for turret owners.
        /// </summary>
        private static bool IsDiagType(GameEntity e) => e is DEN_Turret || e is DEN_GantryTurret;

        private static bool DiagWanted(AISightComponent s) => s != null && EntityTransit.DebugLog && DiagKey(s, OwnerOf(s));

        /// <summary>
        /// Only checks the one-second throttle; Diag is what arms it. Once more than 64 keys are
        /// stored, the table is emptied on the next check, which resets every throttle.
        /// </summary>
        private static bool DiagKey(object key, GameEntity owner)
        {
            if (!EntityTransit.DebugLog || !IsDiagType(owner)) return false;
            if (NextDiag.Count > 64) NextDiag.Clear();
            float now = Time.unscaledTime;
            if (NextDiag.TryGetValue(key, out float next) && now < next) return false;
            return true;
        }

        /// <summary>
        /// Arms the throttle for one second of unscaled time, so the interval is counted in real
        /// seconds rather than scaled game time.
        /// </summary>
        private static void Diag(object key, string msg)
        {
            NextDiag[key] = Time.unscaledTime + 1f;
            _log?.LogInfo("PortalSightDiag: " + msg);
        }

        /// <summary>Name plus local class (<c>DEN_Zombie (DEN_Zombie)</c>) for log lines.</summary>
        static string NameOf(AISightComponent s)
        {
            return Name(OwnerOf(s));
        }

        private static string Join(string a, string b) => a != null ? a + "; " + b : b;

        /// <summary>
        /// Prefixes up to three ancestor names. For example, collider "Box" under "Door" under
        /// "Room" becomes "Room/Door/Box (layer Default)".
        /// </summary>
        private static string ColliderDesc(Collider c)
        {
            if (c == null) return "null";
            StringBuilder path = new StringBuilder(c.name);
            Transform parent = c.transform.parent;
            for (int i = 0; i < 3 && parent != null; i++, parent = parent.parent)
                path.Insert(0, parent.name + "/");
            return $"{path} (layer {LayerMask.LayerToName(c.gameObject.layer)})";
        }

        /// <summary>
        /// Diagnostic numbers for one portal: the aim point mapped through exit to entry gives the
        /// image. The observer-to-image line is intersected with the entry plane and reported in
        /// the entry's right and up axes, next to the half size. obsSide is the observer's signed
        /// distance from the entry plane.
        /// </summary>
        private static string Numbers(AISightComponent s, PortalFrame x, PortalFrame y, PortalSize size, System.Numerics.Vector3 o, System.Numerics.Vector3 p)
        {
            System.Numerics.Vector3 image = new PortalTransform(y, x).TransformPoint(p);
            System.Numerics.Vector3 ray = image - o;
            float along = System.Numerics.Vector3.Dot(ray, x.Forward);
            float obsSide = System.Numerics.Vector3.Dot(o - x.Position, x.Forward);
            string crossLocal = "parallel";
            if (Math.Abs(along) > 1e-06f)
            {
                // t is the fraction of the way along the observer-to-image ray where it meets the
                // plane; for example, obsSide 2 with along -4 gives t 0.5, halfway.
                float t = -obsSide / along;
                System.Numerics.Vector3 local = o + ray * t - x.Position;
                crossLocal = $"({System.Numerics.Vector3.Dot(local, x.Right):F2},{System.Numerics.Vector3.Dot(local, x.Up):F2}) t={t:F2}";
            }
            string cone = "n/a";
            if (s.eyeObject != null)
                cone = $"{Vector3.Angle(s.eyeObject.forward, NumericsConvert.ToU(image) - s.eyeObject.position):F0}/{s.visionConeAngle:F0}";
            return $"I={F(image)} crossLocal={crossLocal} half=({size.Width * 0.5f:F2},{size.Height * 0.5f:F2}) obsSide={obsSide:F2} cone={cone}";
        }

        private static string F(Vector3 v) => $"({v.x:F1},{v.y:F1},{v.z:F1})";
        private static string F(System.Numerics.Vector3 v) => $"({v.X:F1},{v.Y:F1},{v.Z:F1})";

        private static string Header(AISightComponent s, Vector3 origin, Transform target)
        {
            ENT_Player p = ENT_Player.playerObject;
            string eye = s.eyeObject != null
                ? "eye=" + s.eyeObject.name + " pos=" + F(s.eyeObject.position) + " fwd=" + F(s.eyeObject.forward)
                : "eye=null";
            string player = p != null
                ? " root=" + F(p.transform.position) + " cam=" + (p.cam != null ? F(p.cam.transform.position) : "n/a")
                : "";
            return "origin=" + F(origin) + " " + eye + " target=" + (target != null ? F(target.position) : "null") + player;
        }

        /// <summary>
        /// Returns the first of its tests that fails, so the order decides which reason is
        /// reported. The last string is the fallback when all three tests pass.
        /// </summary>
        private static string TryPathWhy(PortalFrame x, PortalFrame y, System.Numerics.Vector3 observer, System.Numerics.Vector3 target)
        {
            float behind = System.Numerics.Vector3.Dot(target - y.Position, y.Forward);
            if (behind < -0.0001f) return $"player behind the exit portal plane ({behind:F2} m)";
            System.Numerics.Vector3 image = new PortalTransform(y, x).TransformPoint(target);
            if (System.Numerics.Vector3.Dot(observer - x.Position, x.Forward) < 0f) return "observer behind the entry plane";
            if (System.Numerics.Vector3.Dot(image - x.Position, x.Forward) > 0.0001f) return "image in front of the entry plane";
            return "line to the image misses the entry rect";
        }

        /// <summary>Reports, a quarter second later, whether a target set through a portal is still held.</summary>
        public static void DiagTick()
        {
            if (Pending.Count == 0) return;
            float now = Time.time;
            // Walked backwards so RemoveAt does not shift entries that are still unvisited.
            // Entries younger than 0.25 s stay for a later tick.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var p = Pending[i];
                if (now - p.At < 0.25f) continue;
                Pending.RemoveAt(i);
                if (p.Target != null)
                    Diag(p.Target, $"acquire {p.Owner}: target {(p.Target.HasTarget() ? "still set" : "CLEARED (HasTarget false)")} {now - p.At:F2} s after SetTarget");
            }
        }

        /// <summary>
        /// With useMemory on, the window is memoryLength clamped into 0.5 to 30 seconds: 10 stays
        /// 10, and 60 becomes 30. With useMemory off it is 0.5 s.
        /// </summary>
        private static float Window(AISightComponent s) => Mathf.Min(30f, s.useMemory ? Mathf.Max(0.5f, s.memoryLength) : 0.5f);

        /// <summary>The player's image on the observer's side of the recorded portal, while the record is alive.</summary>
        public static bool TryGetImage(AISightComponent sight, Transform t, out Vector3 image)
        {
            // The age check runs before the player check, so even a call for a non-player
            // transform removes an expired record. The image is the player's current position
            // mapped through YToX, not the last seen position.
            image = default;
            if (sight == null || !ViaPortal.TryGetValue(sight, out Rec rec)) return false;
            if (Time.time - rec.Time > Window(sight))
            {
                ViaPortal.Remove(sight);
                Dbg((Owners.TryGetValue(sight, out GameEntity owner) && owner != null ? Name(owner) : "?") + ": portal sight record expired");
                return false;
            }
            if (!IsPlayerTarget(t)) return false;
            EntityPerf.Count(EntityPerf.Sys.ImageRead);
            image = NumericsConvert.ToU(rec.YToX.TransformPoint(NumericsConvert.ToN(t.position)));
            return true;
        }

        /// <summary>State, portal record and lastSeenPosition (in the frame <paramref name="f"/>) for diagnostics.</summary>
        public static string DescribeSight(AIGameEntity ai, PortalFrame f)
        {
            string state = "?";
            // State lookup failures are swallowed, so a diagnostic line can never throw from here.
            try { state = ai.GetCurrentState()?.name ?? "none"; } catch { }
            string holder = "none";
            AISightComponent s = ai.sight;
            if (s != null && ViaPortal.TryGetValue(s, out Rec v))
                holder = $"{v.X} aim={v.Aim} age={Time.time - v.Time:F2}s window={Window(s):F1}s";
            string seen = "n/a";
            if (s != null && _lastSeen != null)
            {
                var d = NumericsConvert.ToN(_lastSeen(s)) - f.Position;
                seen = $"({System.Numerics.Vector3.Dot(d, f.Right):F2},{System.Numerics.Vector3.Dot(d, f.Up):F2},{System.Numerics.Vector3.Dot(d, f.Forward):F2})";
            }
            // A chase redirect applied within the last second still counts as active.
            bool chase = ChaseApplied.TryGetValue(ai, out float at) && Time.time - at <= 1f; // a redirect carries over
            return $" state={state} viaPortal={holder} lastSeenLocal={seen} chaseOverride={chase}";
        }

        /// <summary>
        /// Written by HuntChasePostfix and read only by DescribeSight; it is emptied wholesale once
        /// it grows past 256 entries.
        /// </summary>
        private static readonly Dictionary<AIGameEntity, float> ChaseApplied = new Dictionary<AIGameEntity, float>();
        private static readonly Dictionary<object, float> NextChaseLog = new Dictionary<object, float>();

        /// <summary>
        /// Postfix on <c>AIC_SimpleCreature_Hunt.GetHuntChasePosition</c>: while the
        /// sight holds a live portal record, the chase point is pushed through the
        /// recorded portal toward the last seen position.
        /// </summary>
        public static void HuntChasePostfix(AIGameEntity e, ref Vector3 __result)
        {
            // The cheap checks come first, so with no records at all this returns before touching
            // the sight's state.
            if (!Enabled || ViaPortal.Count == 0 || e == null || e.sight == null || _lastSeen == null) return;
            try
            {
                AISightComponent sight = e.sight;
                if (!ViaPortal.TryGetValue(sight, out Rec rec) || Time.time - rec.Time > Window(sight)) return;
                if (!TryPair(out PortalFrame a, out PortalFrame b, out PortalSize size)) return;
                // The recorded portal is passed as the entry together with the enemy's position,
                // lastSeenPosition and the vanilla chase point. When TryChaseThrough declines, the
                // vanilla chase point stands.
                if (!PortalSight.TryChaseThrough(rec.X == PortalId.A ? a : b, size,
                        NumericsConvert.ToN(e.transform.position), NumericsConvert.ToN(_lastSeen(sight)),
                        NumericsConvert.ToN(__result), 0.15f, 0.75f, out System.Numerics.Vector3 chase))
                    return;
                __result = NumericsConvert.ToU(chase);
                if (ChaseApplied.Count > 256) ChaseApplied.Clear();
                ChaseApplied[e] = Time.time;
                if (EntityTransit.DebugLog)
                {
                    float now = Time.unscaledTime;
                    if (!NextChaseLog.TryGetValue(e, out float next) || now >= next)
                    {
                        if (NextChaseLog.Count > 64) NextChaseLog.Clear();
                        NextChaseLog[e] = now + 1f;
                        Dbg($"{Name(e)}: chase point pushed through portal {rec.X} to {__result}");
                    }
                }
            }
            catch (Exception err)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    _log?.LogWarning("PortalSightPatch: chase fix failed: " + err.Message);
                }
            }
        }

        /// <summary>
        /// Mode 0 means no record, 1 means through A and 2 means through B, offset by epoch times 4
        /// so every epoch yields distinct values. For example, epoch 3 reading through B gives 14.
        /// </summary>
        private static int ReadMode(AISightComponent s)
        {
            int mode = 0;
            if (s != null && ViaPortal.TryGetValue(s, out Rec rec)) mode = rec.X == PortalId.A ? 1 : 2;
            return _epoch * 4 + mode;
        }

        /// <summary>Turret lead reset: DEN_Turret.targetLastPos does not model portal
        /// travel, so when the way the turret sees its target changes, the lead is
        /// re-seeded with the player's image on THIS side (or the target position).</summary>
        public static void TurretLeadPrefix(DEN_Turret __instance)
        {
            if (!Enabled || _turretLastPos == null) return;
            try
            {
                AITargetComponent tc = __instance.targetComponent;
                if (tc == null || !tc.HasTarget()) return;
                Transform t = tc.target.targetTransform;
                if (t == null) return;
                // Runs before every FixedUpdate, so the mode is sampled once per physics step for
                // each turret that has a target.
                int mode = ReadMode(__instance.sight);
                bool had = TurretMode.TryGetValue(__instance, out int previous);
                TurretMode[__instance] = mode;
                // A turret seen for the first time is re-seeded unless its mode is 0, which
                // happens only in epoch 0 with no record. A known turret is re-seeded only when
                // its mode differs from the stored one.
                if (had ? previous == mode : mode == 0) return;
                // The lead is the player's image when a live record exists, and the target's real
                // position otherwise.
                Vector3 lead = TryGetImage(__instance.sight, t, out Vector3 image) ? image : t.position;
                _turretLastPos.SetValue(__instance, lead);
                if (EntityTransit.DebugLog)
                {
                    float now = Time.unscaledTime;
                    if (!NextLeadLog.TryGetValue(__instance, out float next) || now >= next)
                    {
                        if (NextLeadLog.Count > 64) NextLeadLog.Clear();
                        if (TurretMode.Count > 64) TurretMode.Clear();
                        NextLeadLog[__instance] = now + 1f;
                        Dbg($"{Name(__instance)}: lead reset (read mode {(had ? previous : -1)} -> {mode})");
                    }
                }
            }
            catch (Exception err)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    _log?.LogWarning("PortalSightPatch: turret lead reset failed: " + err.Message);
                }
            }
        }

        public static void ClearAll(string why)
        {
            // The epoch is bumped even when nothing is stored, so turrets still see a changed mode
            // after every clear.
            _epoch++;
            if (ViaPortal.Count == 0 && Spots.Count == 0) return;
            Dbg($"portal sight records cleared ({ViaPortal.Count}): {why}");
            ViaPortal.Clear();
            Spots.Clear();
            LastDirect.Clear();
        }

        // ── the changeover edge: handover after the player's transit ──

        /// <summary>
        /// The player's world position just crossed a portal. All records are
        /// cleared; enemies that saw the player directly within their window, or
        /// that target the player, get a fresh record through the entered portal,
        /// with lastSeenPosition mapped through the pair's transform relation and
        /// the spot delay already served. Without a geometric path from the
        /// enemy's eye the record's remaining lifetime is capped at 0.5 s.
        /// </summary>
        public static void OnPlayerTransit(PortalId entered)
        {
            // Bumped before the early exit, so every path through this method changes the turret
            // read mode.
            _epoch++; // a handover changes the turret read mode
            ENT_Player player = ENT_Player.playerObject;
            // Without a player, the lastSeenPosition field or a full pair, everything is cleared
            // and no enemy is handed over.
            if (!Enabled || player == null || _lastSeen == null || !TryPair(out PortalFrame a, out PortalFrame b, out PortalSize size))
            { ViaPortal.Clear(); Spots.Clear(); LastDirect.Clear(); return; }
            PortalFrame x = entered == PortalId.A ? a : b;
            PortalFrame y = entered == PortalId.A ? b : a;
            PortalTransform yToX = new PortalTransform(y, x);
            float now = Time.time;
            // The collider centre is used as the player's position when it exists, and the
            // transform position otherwise.
            System.Numerics.Vector3 tpos = NumericsConvert.ToN(player.cCon != null ? player.cCon.bounds.center : player.transform.position);
            var migrate = new List<(AISightComponent s, GameEntity owner, string reason)>();
            foreach (var kv in Owners)
            {
                var s = kv.Key;
                GameEntity owner = kv.Value;
                if (s == null || owner == null || !InScope(owner)) continue;
                // Sights that see the player through the other portal get no handover; the Clear
                // below drops their records.
                if (ViaPortal.TryGetValue(s, out Rec rec) && rec.X != entered) continue; // sees through the other portal
                bool direct = LastDirect.TryGetValue(s, out float ld) && now - ld <= Window(s);
                bool targeted = false;
                // Only enemies whose sight can remember may qualify through targeting. The target
                // read sits in a try block, so any exception there just leaves targeted false.
                if (owner is AIGameEntity tai && tai.targetComponent != null && s.CanRemember())
                {
                    try
                    {
                        Transform tt = tai.targetComponent.target.targetTransform;
                        targeted = tt != null && tai.targetComponent.HasTarget() && IsPlayerTarget(tt);
                    }
                    catch { }
                }
                if (direct || targeted) migrate.Add((s, owner, direct ? "saw directly" : "targeted"));
            }
            // Counted before the clear, for the summary log line.
            int dropped = ViaPortal.Count;
            ViaPortal.Clear();
            Spots.Clear();
            LastDirect.Clear();
            foreach (var handover in migrate)
            {
                AISightComponent s = handover.s;
                GameEntity owner = handover.owner;
                string reason = handover.reason;
                Vector3 from = s.eyeObject != null ? s.eyeObject.position : owner.transform.position;
                // A path from the eye to the player's new position through the entered portal
                // decides whether the record gets its full window or at most 0.5 s.
                bool ok = PortalSight.TryPath(x, y, size, NumericsConvert.ToN(from), tpos, Inset, out SightPath p);
                float window = ok ? Window(s) : Mathf.Min(0.5f, Window(s));
                // The record expires once its age exceeds Window, so moving Time back by Window
                // minus window leaves exactly `window` seconds. For example, a Window of 10
                // without a path gives Time = now - 9.5, which expires in 0.5 s.
                ViaPortal[s] = new Rec { X = entered, Time = now - (Window(s) - window), YToX = yToX, Aim = "target" };
                _lastSeen(s) = NumericsConvert.ToU(yToX.TransformPoint(tpos));
                // First is set spotTime in the past, so a sighting within SpotGap continues a run
                // that has already lasted at least spotTime.
                Spots[s] = new Spot { First = now - s.spotTime, Last = now }; // no fresh spot delay: that applies once, at acquisition
                Dbg($"handover: {Name(owner)} now via {entered} after player transit {entered}->{(entered == PortalId.A ? PortalId.B : PortalId.A)} ({reason}, path {(ok ? p.Length.ToString("F1") : "none, short lifetime")})");
            }
            if (EntityTransit.DebugLog && dropped > 0) _log?.LogInfo($"PortalSight: player transit dropped {dropped} old record(s), handed over {migrate.Count}");
        }

        /// <summary>
        /// An enemy went through a portal: its portal sight record no longer holds,
        /// so it is cleared, and its lastSeenPosition is carried through the same transform.
        /// </summary>
        public static void OnEntityTransit(GameEntity e, PortalTransform xf)
        {
            // Only AI entities with a sight are affected. lastSeenPosition is mapped through the
            // same transform the entity travelled through, so it stays on the entity's side.
            if (_lastSeen == null || !(e is AIGameEntity ai) || ai.sight == null) return;
            try
            {
                if (ViaPortal.Remove(ai.sight)) Dbg(Name(e) + ": transited, portal sight record cleared");
                Spots.Remove(ai.sight);
                _lastSeen(ai.sight) = NumericsConvert.ToU(xf.TransformPoint(NumericsConvert.ToN(_lastSeen(ai.sight))));
            }
            catch (Exception err) { _log?.LogWarning("PortalSightPatch: transit fix-up failed: " + err.Message); }
        }

        /// <summary>Name plus local class (<c>DEN_Zombie (DEN_Zombie)</c>) for log lines.</summary>
        private static string Name(GameEntity e)
        {
            return e != null ? $"{e.name} ({e.GetType().Name})" : "?";
        }

        private static void Dbg(string s) { if (EntityTransit.DebugLog) _log?.LogInfo("PortalSight: " + s); }

        /// <summary>Is the player's image position within radius of pos in either portal?</summary>
        private static bool PlayerImageWithin(Vector3 pos, float radius, Transform playerT)
        {
            // A cheap pre-filter first: pos must lie within radius plus the portal's larger side
            // of either portal. Then the player's position is mapped through the pair in both
            // directions and tested against radius.
            if (!TryPair(out PortalFrame a, out PortalFrame b, out PortalSize size)) return false;
            System.Numerics.Vector3 p = NumericsConvert.ToN(pos);
            float reach = radius + Mathf.Max(size.Width, size.Height);
            if (System.Numerics.Vector3.DistanceSquared(p, a.Position) > reach * reach
                && System.Numerics.Vector3.DistanceSquared(p, b.Position) > reach * reach)
                return false;
            System.Numerics.Vector3 player = NumericsConvert.ToN(playerT.position);
            return System.Numerics.Vector3.Distance(p, new PortalTransform(b, a).TransformPoint(player)) <= radius
                || System.Numerics.Vector3.Distance(p, new PortalTransform(a, b).TransformPoint(player)) <= radius;
        }

        /// <summary>Distance from <paramref name="pos"/> to the nearest portal's image of the player, -1 without a pair.</summary>
        private static float ImageDistance(Vector3 pos, Transform playerT)
        {
            // Both mapping directions are measured and the smaller distance is returned.
            if (!TryPair(out PortalFrame a, out PortalFrame b, out PortalSize _)) return -1f;
            System.Numerics.Vector3 p = NumericsConvert.ToN(pos);
            System.Numerics.Vector3 player = NumericsConvert.ToN(playerT.position);
            return Mathf.Min(System.Numerics.Vector3.Distance(p, new PortalTransform(b, a).TransformPoint(player)),
                             System.Numerics.Vector3.Distance(p, new PortalTransform(a, b).TransformPoint(player)));
        }

        /// <summary>One acquisition attempt per <paramref name="key"/> per <see cref="AcquireInterval"/>.</summary>
        private static bool AcquireDue(object key)
        {
            // Allows one attempt per key every 0.1 s. Past 256 entries, keys whose time has
            // already passed are pruned before the new time is stored.
            float now = Time.time;
            if (NextAcquire.TryGetValue(key, out float next) && now < next) return false;
            if (NextAcquire.Count > 256)
            {
                var stale = new List<object>();
                foreach (var kv in NextAcquire)
                    if (kv.Value < now) stale.Add(kv.Key);
                foreach (object k in stale) NextAcquire.Remove(k);
            }
            NextAcquire[key] = now + AcquireInterval;
            return true;
        }

        private static ENT_Player AcquirablePlayer()
        {
            ENT_Player p = ENT_Player.playerObject;
            // Returns null whenever acquisition must not happen: either switch off, no player,
            // targeting disabled or the player dead.
            return Enabled && EntityTransit.Enabled && p != null && !CL_GameManager.noTarget && !p.IsDead() ? p : null;
        }

        // ── acquisition: the player is detected through a portal ────────────
        // CheckForTarget runs in the target component, which belongs to the
        // vanilla scan loop. A position check is cheap (no cast); when the
        // player is within scan range in some portal, the same CanSeeTarget
        // path as the sight test answers, and a positive result with a portal
        // record becomes the target. Negative or out of range is left to vanilla.

        public static void CheckForTargetPostfix(AITargetComponent __instance, Vector3 pos, float scanRadius, AISightComponent sightComponent)
        {
            if (!Enabled) return;
            // Nothing is done when the vanilla scan has already set a target transform.
            if (__instance.target.targetTransform != null) return; // vanilla already locked on
            long tp = EntityPerf.Begin();
            try { CheckForTargetInner(__instance, pos, scanRadius, sightComponent); }
            finally { EntityPerf.End(EntityPerf.Sys.Acquire, tp); }
        }

        private static void CheckForTargetInner(AITargetComponent __instance, Vector3 pos, float scanRadius, AISightComponent sightComponent)
        {
            try
            {
                if (__instance.target.targetTransform != null) return;
                // Without a sight argument, the sight from PlayerImage.CurrentSight is used.
                AISightComponent sight = sightComponent ?? PlayerImage.CurrentSight;
                // The owner is resolved here only for diagnostics; the scope check below resolves
                // it again regardless of logging.
                GameEntity owner = EntityTransit.DebugLog && sight != null ? OwnerOf(sight) : null;
                bool diag = owner != null && IsDiagType(owner) && DiagKey(__instance, owner);
                ENT_Player player = AcquirablePlayer();
                if (player == null)
                {
                    if (diag) Diag(__instance, "acquire " + Name(owner) + ": no acquirable player (dead, noTarget or disabled)");
                    return;
                }
                // The checks that need no raycast run before AcquireDue, so the rate limit is
                // spent only on attempts that can reach the costly sight test.
                if (!PlayerImageWithin(pos, scanRadius, player.transform))
                {
                    if (diag) Diag(__instance, $"acquire {Name(owner)}: no candidate (image distance {ImageDistance(pos, player.transform):F1} m vs scanRadius {scanRadius:F1} m)");
                    return;
                }
                if (sight == null || !InScope(OwnerOf(sight)))
                {
                    if (diag) Diag(__instance, "acquire: sight null or not in scope");
                    return;
                }
                // Tests the bit for the player's layer in the scan mask; for example, layer 9 is
                // bit 1 << 9.
                if ((__instance.targetScanMask.value & 1 << player.gameObject.layer) == 0)
                {
                    if (diag) Diag(__instance, "acquire " + Name(owner) + ": targetScanMask excludes the player layer");
                    return;
                }
                if (_defend != null && _defend(__instance) != null)
                {
                    if (diag) Diag(__instance, "acquire " + Name(owner) + ": defendTarget set");
                    return;
                }
                if (!ObjectTagger.TagCheck(player.gameObject, __instance.targetScanTags, out ObjectTagger tagger)
                    || tagger.HasTagInList(__instance.targetIgnoreTags) || tagger.HasTag("Dead"))
                {
                    if (diag) Diag(__instance, "acquire " + Name(owner) + ": player tags rejected (scan/ignore/Dead)");
                    return;
                }
                if (!AcquireDue(__instance))
                {
                    if (diag) Diag(__instance, "acquire " + Name(owner) + ": rate-limited");
                    return;
                }
                // This calls the patched sight test, so CanSee may create a record here. Only a
                // true result backed by a record proceeds; direct or memory sightings are left to
                // the vanilla scan.
                if (!sight.CanSeeTarget(player.transform, true))
                {
                    if (diag) Diag(__instance, "acquire " + Name(owner) + ": sight failed (see the sight line)");
                    return;
                }
                if (!ViaPortal.ContainsKey(sight))
                {
                    if (diag) Diag(__instance, "acquire " + Name(owner) + ": seen directly or by memory, no portal record (vanilla scan handles it)");
                    return;
                }
                // The found callback fires only when no target was held before, and before the
                // target fields are filled in.
                if (!__instance.HasTarget()) __instance._OnTargetFound?.Invoke();
                __instance.target.targetEntity = player;
                __instance.target.targetTagger = tagger;
                __instance.target.targetTransform = player.transform;
                Dbg(Name(OwnerOf(sight)) + " acquired player through a portal");
                if (EntityTransit.DebugLog && IsDiagType(owner))
                {
                    Diag(__instance, $"acquire {Name(owner)}: SetTarget done (HasTarget={__instance.HasTarget()}, memory {(sight.CanRemember() ? "set" : "NOT set")})");
                    // Queued for DiagTick to report whether the target is still held a quarter
                    // second later.
                    if (Pending.Count < 16) Pending.Add((__instance, Name(owner), Time.time));
                }
            }
            catch (Exception e)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    _log?.LogWarning($"PortalSightPatch: CheckForTarget postfix failed: {e}");
                }
            }
        }

        /// <summary>DEN_Bloodbug.FindTarget postfix: the player seen through a portal becomes the target.</summary>
        public static void BloodbugFindPostfix(DEN_Bloodbug __instance)
        {
            if (!Enabled) return;
            long tp = EntityPerf.Begin();
            try { BloodbugFindInner(__instance); }
            finally { EntityPerf.End(EntityPerf.Sys.Acquire, tp); }
        }

        private static void BloodbugFindInner(DEN_Bloodbug __instance)
        {
            try
            {
                ENT_Player player = AcquirablePlayer();
                if (player == null || !TypeInScope(__instance.GetType())) return;
                // Proceeds only when the target holder exists and holds no transform, so an
                // existing lock is never replaced.
                DEN_Bloodbug.Target target = _bugTarget(__instance);
                if (target == null || target.transform != null) return;
                float sightDistance = _bugSight(__instance);
                if (!ObjectTagger.TagCheck(player.gameObject, _bugTags(__instance), out ObjectTagger tagger)) return;
                if (!PlayerImageWithin(__instance.transform.position, sightDistance, player.transform)) return;
                if (!AcquireDue(__instance)) return;
                // The sight must pass the test and also leave a live portal record; the record's
                // image becomes lastSighted on the observer's side.
                if (!__instance.CanSeeTarget(player.transform, sightDistance)
                    || !TryGetImage(__instance.sight, player.transform, out Vector3 image))
                    return;
                target.transform = player.transform;
                target.tagger = tagger;
                target.entity = player;
                target.isVisible = true;
                target.lastSighted = image;
                // When aiState was not found, the bug's state is left unchanged.
                _bugState?.SetValue(__instance, Enum.Parse(_bugState.FieldType, "hunting"));
                Dbg(Name(__instance) + " acquired player through a portal");
            }
            catch (Exception e)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    _log?.LogWarning($"PortalSightPatch: bloodbug FindTarget postfix failed: {e}");
                }
            }
        }

        /// <summary>DEN_Drone.FindTarget postfix, same rule.</summary>
        public static void DroneFindPostfix(DEN_Drone __instance)
        {
            if (!Enabled) return;
            long tp = EntityPerf.Begin();
            try { DroneFindInner(__instance); }
            finally { EntityPerf.End(EntityPerf.Sys.Acquire, tp); }
        }

        private static void DroneFindInner(DEN_Drone __instance)
        {
            try
            {
                ENT_Player player = AcquirablePlayer();
                if (player == null || !TypeInScope(__instance.GetType())) return;
                DEN_Drone.Target target = _droneTarget(__instance);
                if (target == null || target.transform != null) return;
                // Uses the drone's own sight distance for both the image range check and the sight
                // test.
                float sightDistance = __instance.sight.sightDistance;
                if (!ObjectTagger.TagCheck(player.gameObject, _droneTags(__instance), out ObjectTagger tagger)) return;
                if (!PlayerImageWithin(__instance.transform.position, sightDistance, player.transform)) return;
                if (!AcquireDue(__instance)) return;
                // Calls the full overload with the drone's position as the origin, which is the
                // same overload CanSeePostfix is attached to.
                if (!__instance.sight.CanSeeTarget(__instance.transform.position, player.transform, sightDistance, null, false, true)
                    || !TryGetImage(__instance.sight, player.transform, out Vector3 image))
                    return;
                target.transform = player.transform;
                target.tagger = tagger;
                target.entity = player;
                target.isVisible = true;
                target.lastSighted = image;
                _droneState?.SetValue(__instance, Enum.Parse(_droneState.FieldType, "hunting"));
                Dbg(Name(__instance) + " acquired player through a portal");
            }
            catch (Exception e)
            {
                if (!_failedOnce)
                {
                    _failedOnce = true;
                    _log?.LogWarning($"PortalSightPatch: drone FindTarget postfix failed: {e}");
                }
            }
        }

        public static void Install(Harmony harmony, ManualLogSource log)
        {
            // Sets the log first, because Patch reads _log without a null check.
            _log = log;
            MethodInfo canSee = AccessTools.Method(typeof(AISightComponent), "CanSeeTarget",
                new[] { typeof(Vector3), typeof(Transform), typeof(float), typeof(Transform), typeof(bool), typeof(bool) });
            try
            {
                // If either field cannot be bound, the method returns before any patch is applied,
                // so no part of portal sight is active.
                _lastSeen = AccessTools.FieldRefAccess<AISightComponent, Vector3>("lastSeenPosition");
                _memoryTime = AccessTools.FieldRefAccess<AISightComponent, float>("memoryTime");
            }
            catch (Exception e)
            {
                log.LogWarning("PortalSightPatch: AISightComponent fields not found (" + e.GetType().Name + "); seeing through portals disabled");
                // Reset explicitly, since the first binding may have succeeded before the second
                // one threw.
                _lastSeen = null;
                return;
            }
            if (canSee == null)
            {
                log.LogWarning("PortalSightPatch: AISightComponent.CanSeeTarget(Vector3, Transform, float, Transform, bool, bool) not found; seeing through portals disabled");
                return;
            }
            Patch(harmony, canSee, "CanSeePostfix", "AISightComponent.CanSeeTarget(Vector3, Transform, float, Transform, bool, bool)");
            Patch(harmony, AccessTools.Method(typeof(AITargetComponent), "CheckForTarget",
                    new[] { typeof(Vector3), typeof(float), typeof(AISightComponent), typeof(Transform) }),
                "CheckForTargetPostfix", "AITargetComponent.CheckForTarget(Vector3, float, AISightComponent, Transform)");
            // Each later feature binds and patches inside its own try block, so one missing member
            // disables only that feature.
            try
            {
                _defend = AccessTools.FieldRefAccess<AITargetComponent, GameEntity>("defendTarget");
            }
            catch (Exception)
            {
                log.LogWarning("PortalSightPatch: AITargetComponent.defendTarget not found; defend targets are not checked");
            }
            try
            {
                _bugTarget = AccessTools.FieldRefAccess<DEN_Bloodbug, DEN_Bloodbug.Target>("bloodbugTarget");
                _bugTags = AccessTools.FieldRefAccess<DEN_Bloodbug, string[]>("targetTags");
                _bugSight = AccessTools.FieldRefAccess<DEN_Bloodbug, float>("sightDistance");
                _bugState = AccessTools.Field(typeof(DEN_Bloodbug), "aiState");
                Patch(harmony, AccessTools.DeclaredMethod(typeof(DEN_Bloodbug), "FindTarget"), "BloodbugFindPostfix", "DEN_Bloodbug.FindTarget()");
            }
            catch (Exception e)
            {
                log.LogWarning("PortalSightPatch: bloodbug acquisition unavailable (" + e.GetType().Name + ")");
            }
            try
            {
                _droneTarget = AccessTools.FieldRefAccess<DEN_Drone, DEN_Drone.Target>("droneTarget");
                _droneTags = AccessTools.FieldRefAccess<DEN_Drone, string[]>("targetTags");
                _droneState = AccessTools.Field(typeof(DEN_Drone), "aiState");
                Patch(harmony, AccessTools.DeclaredMethod(typeof(DEN_Drone), "FindTarget"), "DroneFindPostfix", "DEN_Drone.FindTarget()");
            }
            catch (Exception e)
            {
                log.LogWarning("PortalSightPatch: drone acquisition unavailable (" + e.GetType().Name + ")");
            }
            Patch(harmony, AccessTools.DeclaredMethod(typeof(AIC_SimpleCreature_Hunt), "GetHuntChasePosition", new[] { typeof(AIGameEntity) }),
                "HuntChasePostfix", "AIC_SimpleCreature_Hunt.GetHuntChasePosition(AIGameEntity)");
            try
            {
                _turretLastPos = AccessTools.Field(typeof(DEN_Turret), "targetLastPos");
                if (_turretLastPos == null)
                    log.LogWarning("PortalSightPatch: DEN_Turret.targetLastPos not found; turret lead is not re-seeded");
                else
                {
                    // Attached as a prefix, so the lead is re-seeded before the turret's own
                    // FixedUpdate reads it.
                    MethodInfo fixedUpdate = AccessTools.DeclaredMethod(typeof(DEN_Turret), "FixedUpdate");
                    if (fixedUpdate == null)
                        log.LogWarning("PortalSightPatch: DEN_Turret.FixedUpdate not found; turret lead is not re-seeded");
                    else
                        harmony.Patch(fixedUpdate, prefix: new HarmonyMethod(typeof(PortalSightPatch), "TurretLeadPrefix"));
                }
            }
            catch (Exception e)
            {
                log.LogWarning("PortalSightPatch: turret lead patch failed: " + e.Message);
            }
            // PlayerImage is installed last, after all sight patches.
            PlayerImage.Install(harmony, log);
        }

        /// <summary>
        /// A missing target is logged and skipped, and patch exceptions are logged instead of
        /// thrown, so Install continues with the remaining patches.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase target, string postfix, string name)
        {
            if (target == null)
            {
                _log.LogWarning("PortalSightPatch: " + name + " not found; skipped");
                return;
            }
            try
            {
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(PortalSightPatch), postfix));
                _log.LogInfo("PortalSightPatch: patched " + name);
            }
            catch (Exception e)
            {
                _log.LogWarning("PortalSightPatch: patching " + name + " failed: " + e.Message);
            }
        }

        private static readonly Dictionary<object, float> NextAcquire = new Dictionary<object, float>();
        private const float AcquireInterval = 0.1f;
    }
}
