using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;
namespace PortalGun.Game.Portals;
/// <summary>
/// Projectiles through the portals. At Projectile.CollisionCheck, before its sphere casts:
/// a hit on a portal's own host collider within the opening (or on a registered tunnel) is
/// skipped, and a segment crossing an opening has its pose, velocity and start point remapped
/// through the portal.
/// </summary>
internal static class ProjectileTransit
{
    public static bool Enabled = true;
    public static bool DebugLog;
    /// <summary>Recalled rebar and boomerangs come back through the copy the player looks at.</summary>
    public static bool ChooseView = true;

    private static readonly Dictionary<Projectile, GripMapping> Maps = new Dictionary<Projectile, GripMapping>();
    private static readonly List<Projectile> Scratch = new List<Projectile>();

    private static readonly Dictionary<Projectile, ViewHold> Views = new Dictionary<Projectile, ViewHold>();

    private static ManualLogSource _log;
    private static AccessTools.FieldRef<Projectile, Vector3> _velRef;
    private static AccessTools.FieldRef<Projectile, Vector3> _startPosRef;
    private static AccessTools.FieldRef<Projectile, Item> _hitItemRef;
    private const int MaxSkips = 4;
    private const float Skip = 0.02f;
    private const float PlaneSlack = 0.05f;
    private const float MaxCrossMargin = 0.25f;
    private const int PruneAbove = 64;
    private static bool _holesActive;
    /// <summary>Tunnel root transforms (instance ids); hits on their colliders are always skipped.</summary>
    private static readonly HashSet<int> TunnelRoots = new HashSet<int>();

    public static void Install(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        PortalTrails.Init(log);
        try
        {
            _velRef = AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");
            _startPosRef = AccessTools.FieldRefAccess<Projectile, Vector3>("startPos");
            // Without hitItem, trails on a carried item's drop object are not cleared on transit.
            try { _hitItemRef = AccessTools.FieldRefAccess<Projectile, Item>("hitItem"); }
            catch { _hitItemRef = null; } // read-only
        }
        catch (Exception e)
        {
            log.LogWarning($"ProjectileTransit: Projectile.velocity/startPos not found ({e.GetType().Name}); projectiles through portals disabled");
            // Nothing is patched when these fields are absent, since Apply writes both.
            return;
        }
        MethodInfo check = AccessTools.DeclaredMethod(typeof(Projectile), "CollisionCheck", Type.EmptyTypes);
        if (check == null)
        {
            log.LogWarning("ProjectileTransit: Projectile.CollisionCheck() not found; projectiles through portals disabled");
            return;
        }
        try
        {
            harmony.Patch(check,
                prefix: new HarmonyMethod(typeof(ProjectileTransit), nameof(CheckPrefix)),
                postfix: new HarmonyMethod(typeof(ProjectileTransit), nameof(CheckPostfix)),
                transpiler: new HarmonyMethod(typeof(ProjectileTransit), nameof(CheckTranspiler)));
            log.LogInfo("ProjectileTransit: patched Projectile.CollisionCheck");
        }
        catch (Exception e)
        {
            log.LogWarning($"ProjectileTransit: patching CollisionCheck failed ({e.Message}); projectiles through portals disabled");
            return;
        }
        try
        {
            // If either field is missing, copy choice is turned off through _rebarReturning while
            // the return-flight patches still apply.
            _rebarReturning = AccessTools.FieldRefAccess<Projectile_ReturnRebar, bool>("returning");
            _boomReturning = AccessTools.FieldRefAccess<Projectile_Boomerang, bool>("returning");
        }
        catch (Exception e)
        {
            log.LogWarning($"ProjectileTransit: 'returning' field not found ({e.Message}); recall via images disabled");
            _rebarReturning = null;
        }
        foreach (Type rt in new[] { typeof(Projectile_ReturnRebar), typeof(Projectile_Boomerang) })
        {
            MethodInfo ret = AccessTools.DeclaredMethod(rt, "ReturnUpdate", Type.EmptyTypes);
            if (ret == null)
            {
                log.LogWarning($"ProjectileTransit: {rt.Name}.ReturnUpdate() not found; its return flight is not mapped through portals");
                continue;
            }
            try
            {
                MethodInfo start = AccessTools.DeclaredMethod(rt, "StartReturn", Type.EmptyTypes);
                if (start != null)
                {
                    harmony.Patch(start,
                        prefix: new HarmonyMethod(typeof(ProjectileTransit), nameof(StartReturnPrefix)));
                }
                else
                {
                    log.LogWarning($"ProjectileTransit: {rt.Name}.StartReturn() not found; the recalled copy is not locked as the return path");
                }
                harmony.Patch(ret,
                    prefix: new HarmonyMethod(typeof(ProjectileTransit), nameof(ReturnPrefix)),
                    postfix: new HarmonyMethod(typeof(ProjectileTransit), nameof(ReturnPostfix)),
                    transpiler: new HarmonyMethod(typeof(ProjectileTransit), nameof(ReturnTranspiler)));
            }
            catch (Exception e)
            {
                log.LogWarning($"ProjectileTransit: patching {rt.Name}.ReturnUpdate failed ({e.Message})");
            }
        }
    }

    // While the portals are active, a hit on a skippable collider is stepped past and the cast
    // continues (up to MaxSkips times); the returned distance counts from the original origin.
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance, int layerMask)
        => SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance, int layerMask, QueryTriggerInteraction qti)
    {
        long t0 = EntityPerf.Begin();
        try { return SphereCastCore(origin, radius, direction, out hitInfo, maxDistance, layerMask, qti); }
        finally { EntityPerf.End(EntityPerf.Sys.ProjSphere, t0); }
    }

    private static bool SphereCastCore(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance, int layerMask, QueryTriggerInteraction qti)
    {
        // The plain cast runs first; skipping only applies while a CheckPrefix has the portals
        // active, so casts outside CollisionCheck behave as the engine's.
        if (!Physics.SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, qti))
            return false;
        if (!_holesActive || !Skippable(hitInfo, radius))
            return true;

        Vector3 dir = direction.normalized;
        float passed = 0f;
        // At most MaxSkips skippable hits are stepped past, five casts in all; if every one lands
        // on a skippable collider the cast reports no hit.
        for (int i = 0; i < MaxSkips; i++)
        {
            // Each step advances past the hit by Skip so the next cast does not start touching the
            // same face. Example: a host face at 1.0 gives passed 1.02; a wall 0.5 further reports
            // 1.52.
            passed += hitInfo.distance + Skip;
            float remaining = maxDistance - passed;
            // A skippable hit at or beyond maxDistance ends the cast as a miss.
            if (remaining <= 0)
            {
                hitInfo = default;
                return false;
            }
            if (!Physics.SphereCast(origin + dir * passed, radius, dir, out hitInfo, remaining, layerMask, qti))
                return false;
            if (!Skippable(hitInfo, radius))
            {
                // Re-based on the original origin so callers see the same distance meaning as an
                // unpatched cast.
                hitInfo.distance += passed;
                return true;
            }
        }

        hitInfo = default;
        return false;
    }

    // A hit is skippable on a registered tunnel collider, or on a portal's host collider within
    // that portal's opening (its plane widened by the projectile radius).
    internal static bool Skippable(RaycastHit hit, float radius)
    {
        Collider c = hit.collider;
        if (c == null)
            return false;
        if (IsTunnel(c))
            return true;
        PortalPairCache.Refresh();
        if (!PortalPairCache.Both)
            return false;
        // The opening's plane is widened by the radius plus 0.05; a radius of 0.1 accepts hits up
        // to 0.15 from the plane. inset 0 keeps the in-plane extent exact.
        float planeTol = radius + PlaneSlack;
        return InHost(c, hit.point, PortalPairCache.ViewA, PortalPairCache.FrameA, PortalPairCache.SizeA, planeTol)
            || InHost(c, hit.point, PortalPairCache.ViewB, PortalPairCache.FrameB, PortalPairCache.SizeB, planeTol);
    }

    // The collider hosts this portal and the hit point lies within its opening.
    private static bool InHost(Collider c, Vector3 point, PortalView view, PortalGun.Core.PortalFrame frame,
        PortalGun.Core.PortalSize size, float planeTol)
    {
        if (view == null || !IsHost(view, c))
            return false;
        System.Numerics.Vector3 p = NumericsConvert.ToN(point);
        return PortalGun.Core.PortalHole.Contains(frame, size, p, inset: 0f, planeTol: planeTol);
    }

    private static bool IsHost(PortalView view, Collider c)
    {
        if (ReferenceEquals(c, view.Host))
            return true;
        List<Collider> extras = view.ExtraHosts;
        for (int i = 0; i < extras.Count; i++)
            if (ReferenceEquals(extras[i], c))
                return true;
        return false;
    }

    /// <summary>Registers a tunnel root (by the instance id of its transform); colliders on it or
    /// directly under it are always skipped. The set is cleared once it grows past 256.</summary>
    public static void RegisterTunnelRoot(GameObject root)
    {
        if (root == null)
            return;
        // Clearing drops every tunnel at once; their colliders are hit again until re-registered.
        if (TunnelRoots.Count > 256)
            TunnelRoots.Clear();
        TunnelRoots.Add(root.transform.GetInstanceID());
    }

    // The collider's own transform or its parent.
    private static bool IsTunnel(Collider c)
    {
        if (TunnelRoots.Count == 0)
            return false;
        Transform t = c.transform;
        // Only the collider's own transform and its direct parent are checked, not deeper
        // ancestors.
        for (int up = 0; up < 2 && t != null; up++, t = t.parent)
            if (TunnelRoots.Contains(t.GetInstanceID()))
                return true;
        return false;
    }

    /// <summary>
    /// Replaces every Physics.SphereCast call in Projectile.CollisionCheck with the matching
    /// <see cref="SphereCast(Vector3, float, Vector3, out RaycastHit, float, int, QueryTriggerInteraction)"/>
    /// overload, which skips the portals' own host faces.
    /// </summary>
    public static IEnumerable<CodeInstruction> CheckTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        int replaced = 0;
        foreach (CodeInstruction ci in code)
        {
            if (!(ci.operand is MethodInfo m) || m.DeclaringType != typeof(Physics) || m.Name != "SphereCast")
                continue;
            // The replacement is looked up by exact parameter types, including the by-ref
            // RaycastHit, so each engine overload maps to the wrapper with the same stack shape;
            // overloads without one are left as they are.
            Type[] parms = Array.ConvertAll(m.GetParameters(), p => p.ParameterType);
            MethodInfo repl = typeof(ProjectileTransit).GetMethod(
                "SphereCast", BindingFlags.Public | BindingFlags.Static, null, parms, null);
            if (repl == null)
            {
                _log?.LogWarning($"ProjectileTransit: no SphereCast wrapper for {m}");
                continue;
            }
            // Patched in place, so labels and exception blocks on the instruction stay put.
            ci.opcode = OpCodes.Call;
            ci.operand = repl;
            replaced++;
        }
        if (replaced == 0)
            _log?.LogWarning("ProjectileTransit: replaced 0 SphereCast calls in Projectile.CollisionCheck; projectiles will hit portal walls");
        else
            _log?.LogInfo($"ProjectileTransit: Projectile.CollisionCheck: replaced {replaced} SphereCast call(s)");
        return code;
    }

    public static void CheckPrefix(Projectile __instance)
    {
        // Cleared before any early return, so a skipped or failed check never leaves skipping on
        // for later casts.
        _holesActive = false;
        // Grapple pieces pass only while the grapple option is on.
        if (!Enabled || (__instance is Projectile_Grapple && !Portals.GrappleThrough.Enabled))
            return;
        long t0 = EntityPerf.Begin();
        if (EntityPerf.Enabled) EntityPerf.ProjectileSeen(__instance);
        try { CheckPrefixCore(__instance); }
        finally { EntityPerf.End(EntityPerf.Sys.ProjCheck, t0); }
    }

    private static void CheckPrefixCore(Projectile __instance)
    {
        try
        {
            PortalTrails.ProbeSpawn(__instance);
            PortalPairCache.Refresh();
            if (!PortalPairCache.Both)
                return;
            _holesActive = true; // CollisionCheck runs synchronously inside Update: scoped to this call.

            Transform t = __instance.transform;
            // Two passes let a segment that exits one portal and reaches the other within the same
            // frame transit twice; Apply moves lastPos to the exit so the second pass sweeps only
            // the remainder.
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3 from = __instance.lastPos;
                Vector3 move = t.position - from;
                float span = move.magnitude;
                // A projectile that did not move this frame has nothing to cross.
                if (span < 1e-5f)
                    return;

                UnityEngine.Vector3 dirU = move / span;
                // The crossing test extends by the projectile radius, capped at 0.25 m.
                float margin = Mathf.Min(__instance.hitRadius, MaxCrossMargin);
                // The nearer of the two faces this frame's segment crosses.
                int source = -1;
                float nearest = float.MaxValue;
                float d;
                for (int e = 0; e < 2; e++)
                {
                    PortalGun.Core.PortalFrame fr = e == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                    PortalGun.Core.PortalSize sz = e == 0 ? PortalPairCache.SizeA : PortalPairCache.SizeB;
                    // d is the distance along the segment to the face; the nearer face wins when
                    // both are crossed.
                    if (PortalGun.Core.PortalRay.TryHitFront(NumericsConvert.ToN(from), NumericsConvert.ToN(dirU), span, fr, sz, out d, margin: margin) && d < nearest)
                    {
                        source = e;
                        nearest = d;
                    }
                }
                if (source < 0)
                    return;

                // A world hit before the opening takes precedence.
                RaycastHit blocker;
                // This runs with _holesActive already set, so the portal's own host wall in the
                // opening is skipped here too and only a real obstacle before the opening stops
                // the transit.
                if (SphereCast(from, __instance.hitRadius, dirU, out blocker, nearest, (int)__instance.hitMask))
                    return;

                PortalGun.Core.PortalFrame src = source == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                PortalGun.Core.PortalFrame dst = source == 0 ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                PortalView exitView = source == 0 ? PortalPairCache.ViewB : PortalPairCache.ViewA;
                Apply(__instance, new PortalGun.Core.PortalTransform(src, dst), from + dirU * nearest, exitView, source == 0);
            }
        }
        catch (Exception e)
        {
            _log?.LogWarning($"ProjectileTransit: transit check failed ({e.Message})");
        }
    }

    public static void CheckPostfix()
    {
        _holesActive = false;
    }

    // The state an in-air transit changes, beyond pose and velocity: the recorded start point
    // and the trails, which would otherwise streak the old path at the exit.
    private static void Apply(Projectile p, PortalTransform t, Vector3 crossing, PortalView exitView, bool aToB)
    {
        // Maps a world point from the entry side to the exit side.
        Vector3 M(Vector3 v) => NumericsConvert.ToU(t.TransformPoint(NumericsConvert.ToN(v)));

        Transform tr = p.transform;
        tr.SetPositionAndRotation(M(tr.position), NumericsConvert.ToU(t.TransformRotation(NumericsConvert.ToN(tr.rotation))));
        _velRef(p) = NumericsConvert.ToU(t.TransformDirection(NumericsConvert.ToN(_velRef(p))));
        // startPos is mapped too, so distances measured from it stay continuous across the portal.
        _startPosRef(p) = M(_startPosRef(p));

        // The last position moves to the mapped crossing point, so the next sweep starts at the exit.
        p.lastPos = M(crossing);
        // Done after the move, so trails emitted during the old path are removed at their new
        // location.
        ClearTrails(p);

        PortalTrails.Probe("transit:" + p.GetType().Name, p.transform);
        // Reparented only when the projectile sits under the active level; otherwise its parent is
        // kept.
        string parent = p.parentUnderActiveLevel ? TransitShared.ReparentToExitLevel(tr, exitView) : "kept";

        if (p is Projectile_ReturnRebar || p is Projectile_Boomerang || p is Projectile_Grapple && GrappleThrough.Enabled)
        {
            // The stored return mapping composes with this transit, so the return flight
            // retraces the path through the portals.
            GripMapping pm, cur;
            pm = Maps.TryGetValue(p, out cur) ? cur : GripMapping.Identity;
            // Then composes this transit after what is already stored; a projectile with no entry
            // starts from identity.
            Maps[p] = pm.Then(t);
            // The recall view is chosen afresh after the transit.
            ViewHold locked;
            if (Views.TryGetValue(p, out locked))
                locked.Reset();
        }
        if (DebugLog)
            _log?.LogInfo($"Projectile transit {p.GetType().Name} {(aToB ? "A->B" : "B->A")} v={_velRef(p).magnitude:F1} parent={parent}");
    }

    private static void ClearTrails(Projectile p)
    {
        try
        {
            ClearTrailsUnder(p.transform);
            Item item = _hitItemRef != null ? _hitItemRef(p) : null;
            if (item != null)
            {
                Item_Object obj = item.GetDropObject(true);
                if (obj != null)
                {
                    ClearTrailsUnder(obj.transform);
                    PortalTrails.Probe("transit-drop:" + obj.name, obj.transform);
                }
            }
        }
        catch (Exception e)
        {
            _log?.LogWarning($"ProjectileTransit: clearing trails failed ({e.Message})");
        }
    }

    private static void ClearTrailsUnder(Transform root)
    {
        // The scratch lists are shared and emptied again afterwards so they hold no component
        // references between calls.
        TrailScratch.Clear();
        // Inactive children are included, so disabled emitters carry no stale trail when
        // re-enabled.
        root.GetComponentsInChildren(true, TrailScratch);
        for (int i = 0; i < TrailScratch.Count; i++)
            if (TrailScratch[i] != null)
                TrailScratch[i].Clear();

        PsScratch.Clear();
        root.GetComponentsInChildren(true, PsScratch);
        for (int i = 0; i < PsScratch.Count; i++)
        {
            ParticleSystem ps = PsScratch[i];
            if (ps == null)
                continue;
            // Local-space emitters without trails move with the body; world-space ones and trails are cleared.
            if (ps.main.simulationSpace != ParticleSystemSimulationSpace.World && !ps.trails.enabled)
                continue;
            // Children are already in the list, so each system clears only itself.
            ps.Clear(withChildren: false);
        }
        TrailScratch.Clear();
        PsScratch.Clear();
    }

    private static readonly List<TrailRenderer> TrailScratch = new List<TrailRenderer>();
    private static readonly List<ParticleSystem> PsScratch = new List<ParticleSystem>();

    /// <summary>The player crossed a portal: every stored return mapping is updated with the
    /// inverse of the transit, and the recall views are reset.</summary>
    public static void OnPlayerTransit(PortalTransform t)
    {
        if (!Enabled || Maps.Count == 0)
            return;
        try
        {
            Prune();
            Scratch.Clear();
            // Keys are copied first because assigning through the indexer while enumerating Keys
            // can invalidate the enumerator.
            foreach (Projectile proj in Maps.Keys)
                Scratch.Add(proj);
            foreach (Projectile proj in Scratch)
                Maps[proj] = Maps[proj].AfterInverse(t);
            // The recall views re-evaluate next frame in the new space.
            foreach (ViewHold hold in Views.Values)
                hold.Reset();
            if (DebugLog)
                _log?.LogInfo($"ProjectileTransit: {Scratch.Count} returning projectile mapping(s) updated for the player transit");
        }
        catch (Exception e) { _log?.LogWarning($"ProjectileTransit: player transit update failed ({e.Message})"); }
    }

    internal static bool TryGetMap(Projectile p, out GripMapping m) => Maps.TryGetValue(p, out m);

    /// <summary>Starts tracking a projectile's mapping at identity.</summary>
    internal static void Track(Projectile p)
    {
        if (p == null)
            return;
        // Pruning only removes destroyed projectiles; with 64 or more live ones the map keeps
        // growing.
        if (Maps.Count >= PruneAbove)
            Prune();
        Maps[p] = GripMapping.Identity;
    }

    /// <summary>A new throw restarts every live grapple piece at the shooter's view.</summary>
    internal static void ResetGrappleMaps()
    {
        if (Maps.Count == 0)
            return;
        Scratch.Clear();
        foreach (Projectile p in Maps.Keys)
            if (p is Projectile_Grapple)
                Scratch.Add(p);
        foreach (Projectile p in Scratch)
            Maps[p] = GripMapping.Identity;
    }

    private static void Prune()
    {
        Scratch.Clear();
        foreach (Projectile p in Maps.Keys)
            if (p == null)
                Scratch.Add(p);
        foreach (Projectile p in Scratch)
            Maps.Remove(p);
        Scratch.Clear();
        foreach (Projectile p in Views.Keys)
            if (p == null)
                Scratch.Add(p);
        foreach (Projectile p in Scratch)
            Views.Remove(p);
    }

    // --- rebar / boomerang return (Projectile_ReturnRebar, Projectile_Boomerang) ---

    private static AccessTools.FieldRef<Projectile_ReturnRebar, bool> _rebarReturning;
    private static AccessTools.FieldRef<Projectile_Boomerang, bool> _boomReturning;
    /// <summary>Set by ReturnPrefix, cleared by ReturnPostfix; scoped to one call.</summary>
    private static bool _mapActive;
    private static GripMapping _map;
    private static Transform _camT, _camComponentT;
    private static Transform _playerT;

    /// <summary>
    /// Before ReturnUpdate: loads (or starts) the projectile's return mapping, lets the recall
    /// choose the copy the player looks at, and, for a non-identity mapping, activates the
    /// routing of the player's and camera's position and forward reads through it.
    /// </summary>
    public static void ReturnPrefix(Projectile __instance)
    {
        long t0 = EntityPerf.Begin();
        try { ReturnPrefixCore(__instance); }
        finally { EntityPerf.End(EntityPerf.Sys.ProjReturn, t0); }
    }

    private static void ReturnPrefixCore(Projectile __instance)
    {
        // Cleared first, so an early return or exception leaves the transform reads untouched.
        _mapActive = false;
        try
        {
            if (!Enabled)
                return;
            if (!Maps.TryGetValue(__instance, out _map))
            {
                if (Maps.Count >= PruneAbove)
                    Prune();
                // A projectile never tracked gets an identity entry here, so later transits
                // compose onto it.
                Maps[__instance] = _map = GripMapping.Identity;
            }
            ENT_Player player = ENT_Player.playerObject;
            if (player == null)
                return;
            // Gated on _rebarReturning because Install nulls it whenever either returning field is
            // missing; IsReturning reads both.
            if (ChooseView && _rebarReturning != null)
                ChooseCopy(__instance, player);
            // Checked after ChooseCopy, which can swap _map for the copy looked at; an identity
            // copy needs no remapping.
            if (_map.IsIdentity(0.001f))
                return;
            _playerT = player.transform;
            _camT = player.camTransform;
            // The camera component's transform is matched as well, since it can differ from
            // camTransform.
            _camComponentT = player.cam != null ? player.cam.transform : null;
            _mapActive = true;
        }
        catch (Exception e) { _log?.LogWarning($"ProjectileTransit: return prefix failed ({e.Message})"); }
    }

    private static bool IsReturning(Projectile p)
    {
        if (p is Projectile_ReturnRebar rebar)
            return _rebarReturning(rebar);
        // Types other than rebar and boomerang count as returning, so no copy is chosen for them.
        return !(p is Projectile_Boomerang boom) || _boomReturning(boom);
    }

    /// <summary>Takes the candidate copy if the player looks more directly at it.</summary>
    private static void Consider(ref GripMapping best, ref float bestDot, GripMapping cand, System.Numerics.Vector3 camPos, System.Numerics.Vector3 camFwd, System.Numerics.Vector3 projPos)
    {
        float d = ReturnView.LookDot(cand, camPos, camFwd, projPos);
        if (d > bestDot)
        {
            best = cand;
            bestDot = d;
        }
    }

    private static string Label(GripMapping m, GripMapping stored, GripMapping ab, GripMapping ba)
    {
        if (m.IsIdentity())
            return "direct";
        if (m.Matches(ab))
            return "via A";
        if (m.Matches(ba))
            return "via B";
        return m.Matches(stored) ? "stored" : "other";
    }

    private static void ChooseCopy(Projectile p, ENT_Player player)
    {
        // Copies are chosen only before the recall starts; during the return the stored mapping
        // set by StartReturnPrefix is used.
        if (IsReturning(p))
            return;
        Transform cam = player.camTransform;
        if (cam == null)
            return;
        // The copy is picked by how directly the player looks at it: the stored one, the
        // direct one, and the one through each portal while that portal is visible.
        PortalPairCache.Refresh();
        if (!Views.TryGetValue(p, out ViewHold hold))
        {
            if (Views.Count >= PruneAbove)
                Prune();
            Views[p] = hold = new ViewHold();
        }
        System.Numerics.Vector3 camPos = NumericsConvert.ToN(cam.position);
        System.Numerics.Vector3 camFwd = NumericsConvert.ToN(cam.forward);
        System.Numerics.Vector3 projPos = NumericsConvert.ToN(p.transform.position);
        // Maps is not changed here; only StartReturnPrefix writes the chosen copy back.
        GripMapping stored = _map;

        GripMapping viaA = default, viaB = default;
        bool viaAVisible = false, viaBVisible = false;
        if (PortalPairCache.Both)
        {
            // Both directions, every frame, regardless of the stored copy.
            viaA = new GripMapping(new PortalTransform(PortalPairCache.FrameA, PortalPairCache.FrameB).Relative);
            viaB = new GripMapping(new PortalTransform(PortalPairCache.FrameB, PortalPairCache.FrameA).Relative);
            viaAVisible = ReturnView.ThroughVisible(PortalPairCache.FrameA, PortalPairCache.FrameB, PortalPairCache.SizeA, camPos, projPos, 0f);
            viaBVisible = ReturnView.ThroughVisible(PortalPairCache.FrameB, PortalPairCache.FrameA, PortalPairCache.SizeB, camPos, projPos, 0f);
        }

        GripMapping bestM = stored;
        // The stored copy is the baseline; the others replace it only with a strictly larger
        // LookDot.
        float best = ReturnView.LookDot(stored, camPos, camFwd, projPos);
        Consider(ref bestM, ref best, GripMapping.Identity, camPos, camFwd, projPos);
        if (viaAVisible)
            Consider(ref bestM, ref best, viaA, camPos, camFwd, projPos);
        if (viaBVisible)
            Consider(ref bestM, ref best, viaB, camPos, camFwd, projPos);

        GripMapping chosen;
        if (p is Projectile_Boomerang)
        {
            // A held copy that is neither stored, direct nor visible through a portal is
            // stale: re-evaluate.
            if (hold.HasCur && !hold.Cur.Matches(stored) && !hold.Cur.IsIdentity()
                && !(viaAVisible && hold.Cur.Matches(viaA)) && !(viaBVisible && hold.Cur.Matches(viaB)))
                hold.Reset();
            float curDot = hold.HasCur ? ReturnView.LookDot(hold.Cur, camPos, camFwd, projPos) : best;
            chosen = hold.Step(stored, bestM, best, curDot, UnityEngine.Time.deltaTime);
        }
        else
        {
            // A rebar reconsiders every frame: a well-aligned copy takes over, else the stored one.
            chosen = best > ViewHold.Aligned ? bestM : stored;
            if (DebugLog && (!hold.HasCur || !hold.Cur.Matches(chosen)))
                _log?.LogInfo($"ProjectileTransit: rebar recall copy = {Label(chosen, stored, viaA, viaB)} (look {best:F2})");
            hold.Set(chosen);
        }
        _map = chosen;
    }

    /// <summary>
    /// At the start of the return the copy last chosen becomes the stored return mapping.
    /// </summary>
    public static void StartReturnPrefix(Projectile __instance)
    {
        try
        {
            if (!Enabled || !ChooseView || !Views.TryGetValue(__instance, out ViewHold hold) || !hold.HasCur)
                return;
            if (DebugLog && Maps.TryGetValue(__instance, out GripMapping was) && !was.Matches(hold.Cur))
                _log?.LogInfo($"ProjectileTransit: {__instance.GetType().Name} return path locked to the copy looked at");
            // The chosen copy replaces the stored return mapping for the rest of the flight.
            Maps[__instance] = hold.Cur;
        }
        catch (Exception e) { _log?.LogWarning($"ProjectileTransit: StartReturn lock failed ({e.Message})"); }
    }

    public static void ReturnPostfix() => _mapActive = false;

    /// <summary>
    /// Only the player and camera transforms are remapped; every other transform read in
    /// ReturnUpdate passes through unchanged.
    /// </summary>
    private static bool IsPlayerSide(Transform t)
        => _mapActive && t != null && (ReferenceEquals(t, _playerT) || ReferenceEquals(t, _camT) || ReferenceEquals(t, _camComponentT));

    /// <summary>Player/camera reads go through the return mapping while it is active.</summary>
    public static Vector3 ReadForward(Transform t)
    {
        long t0 = EntityPerf.Begin();
        // Forward is a direction, so only rotation applies; position uses TransformPoint.
        Vector3 result = IsPlayerSide(t) ? NumericsConvert.ToU(_map.TransformDirection(NumericsConvert.ToN(t.forward))) : t.forward;
        EntityPerf.End(EntityPerf.Sys.ProjRead, t0);
        return result;
    }
    public static Vector3 ReadPosition(Transform t)
    {
        long t0 = EntityPerf.Begin();
        Vector3 result = IsPlayerSide(t) ? NumericsConvert.ToU(_map.TransformPoint(NumericsConvert.ToN(t.position))) : t.position;
        EntityPerf.End(EntityPerf.Sys.ProjRead, t0);
        return result;
    }

    public static IEnumerable<CodeInstruction> ReturnTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        int fwd = 0, pos = 0;
        List<CodeInstruction> code = new List<CodeInstruction>();
        foreach (CodeInstruction ci in instructions)
        {
            string target = null;
            // Both call and callvirt forms are matched, since a getter can be emitted either way.
            bool isCall = ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call;
            if (isCall && ci.operand is MethodInfo m && m.DeclaringType == typeof(Transform))
            {
                if (m.Name == "get_forward") { target = nameof(ReadForward); fwd++; }
                else if (m.Name == "get_position") { target = nameof(ReadPosition); pos++; }
            }
            if (target == null)
            {
                code.Add(ci);
                continue;
            }
            // The static method takes the Transform already on the stack as its argument, so the
            // stack shape is unchanged and the original getter call is dropped.
            CodeInstruction call = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProjectileTransit), target));
            ci.MoveLabelsTo(call); // a loop can arrive at this read as a jump target
            code.Add(call);
        }
        string type = __originalMethod.DeclaringType.Name;
        _log?.LogInfo($"ProjectileTransit: {type}.ReturnUpdate: {fwd} forward, {pos} position read(s) routed through the return mapping");
        if (fwd + pos == 0)
            _log?.LogWarning($"ProjectileTransit: no reads matched in {type}.ReturnUpdate; its return flight will ignore portals");
        return code;
    }
}
