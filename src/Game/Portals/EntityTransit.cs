using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PortalGun.Core;
using PortalGun.Game.Audio;

namespace PortalGun.Game.Portals;

// What moves through a portal, and how.
//
// Entities near the portals are tracked and polled every tick.  The player
// and props are not handled here.
//
//   • Crossing.  When a tracked entity has crossed a portal plane since the
//     last tick, its body, transform and rotation are moved through the
//     portal transform to the other side.  It is then reparented into the
//     exit portal's level.
//
//   • Colliders.  While an entity is in a portal's tunnel zone, collisions
//     between its colliders and the wall hosting the portal are ignored, as
//     are those with the player's tunnel colliders.  Dynamic bodies in a
//     tunnel zone also get the tunnel content built.
//
//   • Behind the wall.  An entity that ends up behind a portal plane without
//     a crossing is put back where it was.  Its velocity into the wall is
//     removed.
//
//   • Behaviour fix-ups.  AI code keeps positions and directions in its own
//     fields.  On a crossing those are moved through the portal as well:
//     points are transformed, directions rotated, and error sums zeroed.
//
//   • The roach's fall.  A roach that is off the floor has its speed capped
//     at the roach's movement rate.  While a roach that went through a
//     portal is airborne, its start position follows it until it lands.
internal static class EntityTransit
{
    public static bool Enabled = true;
    public static bool DebugLog = false;
    public static bool RoachFallFix = true;

    // Live tracked entity states
    public static Dictionary<GameEntity, State>.ValueCollection TrackedStates => Tracked.Values;

    public static void Install(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        var playerFixed = AccessTools.DeclaredMethod(typeof(ENT_Player), "FixedUpdate", Type.EmptyTypes);
        if (playerFixed is null)
            log.LogWarning("EntityTransit: ENT_Player.FixedUpdate() not found; physics entities through portals disabled");
        else
        {
            harmony.Patch(playerFixed,
                postfix: new HarmonyMethod(typeof(EntityTransit), nameof(FixedUpdatePostfix)));
            log.LogInfo("EntityTransit: patched ENT_Player.FixedUpdate");
        }
        var roachAI = AccessTools.DeclaredMethod(typeof(DEN_Roach), "AI");
        if (roachAI is null)
            log.LogWarning("EntityTransit: DEN_Roach.AI(Span<Collider>) not found; roach fall fix disabled");
        else
        {
            try
            {
                harmony.Patch(roachAI, prefix: new HarmonyMethod(typeof(EntityTransit), nameof(RoachAiPrefix)));
                log.LogInfo("EntityTransit: patched DEN_Roach.AI");
            }
            catch (Exception e) { log.LogWarning("EntityTransit: patching DEN_Roach.AI failed: " + e.Message); }
        }
        PortalHoleCast.Install(harmony, log);
        FlierSteerThrough.Install(harmony, log);
        WalkerProbe.Install(harmony, log);
        PortalSightPatch.Install(harmony, log);
    }

    // Runs before DEN_Roach.AI.  Off the floor, the roach's speed is capped.
    // A roach that went through a portal is watched until it lands; while it
    // is airborne its start position follows it.
    public static void RoachAiPrefix(DEN_Roach __instance)
    {
        if (!RoachFallFix) return;
        try
        {
            ResolveFields();
            var e = __instance;
            if (_rVel is not null && _rMoveVel is not null && _rOnFloor is not null && !_rOnFloor(e))
            {
                var feet = _rMoveVel(e) + _rVel(e);
                if (feet.sqrMagnitude > RoachMaxSpeed * RoachMaxSpeed)
                {
                    // Velocity is set so that moveVel plus velocity keeps its direction but has
                    // length RoachMaxSpeed; moveVel is left alone. Example: moveVel (2,0,0),
                    // velocity (0,-10,0) give a sum of about 10.2 m/s. The new velocity is about
                    // (-0.53,-7.35,0), so the sum is about (1.47,-7.35,0), which is 7.5 m/s.
                    _rVel(e) = feet.normalized * RoachMaxSpeed - _rMoveVel(e);
                    // HashSet.Add is true only the first time, so each roach logs the clamp once.
                    if (RoachClamped.Add(e) && DebugLog) _log?.LogInfo($"Roach fall clamp applied: {e.name} (cap {RoachMaxSpeed} m/s)");
                }
            }
            // Only roaches put in RoachAirborne by FixRoach reach this block. The entry is removed
            // only after at least one airborne tick followed by a tick on the floor. A roach that
            // crossed while on the floor stays listed until it next leaves the floor and lands.
            if (_rOnFloor is not null && _rStart is not null
                && RoachAirborne.TryGetValue(e, out var wasAirborne))
            {
                if (!_rOnFloor(e))
                {
                    RoachAirborne[e] = true;
                    _rStart(e) = e.transform.position;
                }
                else if (wasAirborne)
                {
                    RoachAirborne.Remove(e);
                    if (DebugLog) _log?.LogInfo("Roach despawn guard cleared: " + e.name);
                }
            }

            // Keep tracking tables bounded
            if (RoachClamped.Count > 256) RoachClamped.RemoveWhere(x => x == null);
            // Keys are gathered first because a Dictionary cannot be changed while it is
            // enumerated.
            if (RoachAirborne.Count > 256)
            {
                var dead = new List<DEN_Roach>();
                foreach (var k in RoachAirborne.Keys)
                    if (k == null || !k.gameObject.activeInHierarchy) dead.Add(k);
                foreach (var k in dead) RoachAirborne.Remove(k);
            }
        }
        catch (Exception e) { _log?.LogError($"Roach AI prefix failed: {e}"); }
    }

    public static void FixedUpdatePostfix(ENT_Player __instance)
    {
        var t = EntityPerf.Begin();
        try { Tick(fixedPass: true); PortalSightPatch.DiagTick(); }
        catch (Exception e) { _log?.LogError($"EntityTransit fixed tick failed: {e}"); }
        finally { EntityPerf.End(EntityPerf.Sys.TransitFixed, t); }
    }

    public static void LateTick()
    {
        var t = EntityPerf.Begin();
        try { Tick(fixedPass: false); }
        catch (Exception e) { _log?.LogError($"EntityTransit late tick failed: {e}"); }
        finally { EntityPerf.End(EntityPerf.Sys.TransitLate, t); }
    }

    public static void ReleasePortal(PortalId id)
    {
        PortalSightPatch.ClearAll($"portal {id} closed");
        ReleaseAll();
    }

    // World may be destroyed first - don't touch what's gone
    public static void ReleaseAll()
    {
        PropTunnel.EntityNeeded[0] = PropTunnel.EntityNeeded[1] = false;
        // Destroyed keys compare equal to null under Unity's operator, so their colliders are not
        // touched. Clear still removes them.
        foreach (var kv in Tracked)
            if (kv.Key != null) Restore(kv.Value);
        Tracked.Clear();
    }

    // ── reflection plumbing ───────────────────────────────────────────────

    // Resolved against the installed game assembly; a missing field is
    // logged and its fix-up skipped
    private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
    {
        // FieldRefAccess throws on a missing field. The null return here is the "absent" signal
        // all callers test.
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e) { _log?.LogWarning($"EntityTransit: {typeof(T).Name}.{name} not found ({e.GetType().Name}); that fix-up is skipped"); return null; }
    }

    private static void ResolveFields()
    {
        // The flag is set before resolving, so this runs once. Fields that failed stay null, and
        // every use checks for that.
        if (_fieldsResolved) return;
        _fieldsResolved = true;
        _lastUpdatePos = Ref<GameEntity, UnityEngine.Vector3>("lastUpdatePosition");
        _targetPos = Ref<AIGameEntity, UnityEngine.Vector3>("targetPosition");
        _rMoveVel = Ref<DEN_Roach, UnityEngine.Vector3>("moveVel");
        _rVel = Ref<DEN_Roach, UnityEngine.Vector3>("velocity");
        _rTargetMoveVel = Ref<DEN_Roach, UnityEngine.Vector3>("targetMoveVelocity");
        _rStart = Ref<DEN_Roach, UnityEngine.Vector3>("startPos");
        _rFlock = Ref<DEN_Roach, List<UnityEngine.Vector3>>("flockPositions");
        _rOnFloor = Ref<DEN_Roach, bool>("onFloor");
        _bErrSum = Ref<DEN_Bloodbug, UnityEngine.Vector3>("positionErrorSum");
        _bLastErr = Ref<DEN_Bloodbug, UnityEngine.Vector3>("lastPositionError");
        _bHome = Ref<DEN_Bloodbug, UnityEngine.Vector3>("home");
        _bLandDir = Ref<DEN_Bloodbug, UnityEngine.Vector3>("landDir");
        _bFacing = Ref<DEN_Bloodbug, UnityEngine.Vector3>("facingDir");
        _bWallNormal = Ref<DEN_Bloodbug, UnityEngine.Vector3>("wallNormal");
        _bTarget = Ref<DEN_Bloodbug, DEN_Bloodbug.Target>("bloodbugTarget");
        _dTarget = Ref<DEN_Drone, DEN_Drone.Target>("droneTarget");
    }

    private static Info GetInfo(GameEntity e)
    {
        if (InfoCache.TryGetValue(e, out var info)) return info;
        // The whole cache is dropped, not trimmed, and each entity is looked up again when next
        // seen. Rb is captured on first sight and is not refreshed until then.
        if (InfoCache.Count > 512) InfoCache.Clear(); // entities leave; don't grow unboundedly
        info.IsProp = e is CL_Prop;
        e.TryGetComponent(out info.Rb);
        return InfoCache[e] = info;
    }

    // ── the source step ───────────────────────────────────────────────────

    // Fixed pass: dynamic bodies, then the tunnel content they need.
    // Late pass: everything else.
    private static void Tick(bool fixedPass)
    {
        var player = ENT_Player.playerObject;
        // Both portals must exist and have active views. Otherwise nothing is tracked and no
        // tunnel content is requested.
        if (!Enabled || player == null || !PortalManager.TryGet(PortalId.A, out _, out var sa, out var va) || !PortalManager.TryGet(PortalId.B, out _, out var sb, out var vb) || va == null || vb == null
            || !va.gameObject.activeInHierarchy || !vb.gameObject.activeInHierarchy)
        {
            if (Tracked.Count > 0) ReleaseAll();
            PropTunnel.EntityNeeded[0] = PropTunnel.EntityNeeded[1] = false;
            return;
        }
        ResolveFields();
        var views = SViews;
        var sizes = SSizes;
        var frames = SFrames;
        var reach = SReach;
        views[0] = va;
        views[1] = vb;
        sizes[0] = sa;
        sizes[1] = sb;
        frames[0] = va.LiveFrame();
        frames[1] = vb.LiveFrame();
        // Reach is the larger side of the portal plus NearMargin. Example: 2 by 3 m gives 4.5 m.
        reach[0] = Mathf.Max(sa.Width, sa.Height) + NearMargin;
        reach[1] = Mathf.Max(sb.Width, sb.Height) + NearMargin;
        var posA = frames[0].Position.ToU();
        var posB = frames[1].Position.ToU();
        // Squared distance with 2 m extra over reach, so no square root is taken. Example: reach
        // 4.5 gives (4.5+2)^2 = 42.25.
        var nearA = (reach[0] + PrefilterSlack) * (reach[0] + PrefilterSlack);
        var nearB = (reach[1] + PrefilterSlack) * (reach[1] + PrefilterSlack);

        for (int i = 0; i < 2; i++) NeedTunnel[i] = false;
        Seen.Clear();
        // iterate a snapshot - touching an entity can fire its OnDestroy, which
        // mutates GameEntity.entities mid-loop
        Scratch.Clear();
        Scratch.AddRange(GameEntity.entities);
        foreach (var e in Scratch)
        {
            if (e == null) continue;
            var pos = e.transform.position;
            // The cheap prefilter applies only to untracked entities. Tracked ones must reach the
            // near check below so they are restored when they leave.
            if (!Tracked.ContainsKey(e))
            {
                var dA = pos - posA;
                var dB = pos - posB;
                // This uses the transform position, while the near check below uses the centre of
                // mass for dynamic bodies. The extra 2 m covers the difference.
                if (dA.sqrMagnitude > nearA && dB.sqrMagnitude > nearB) continue;
            }
            if (e is ENT_Player || !e.gameObject.activeInHierarchy) continue;
            var info = GetInfo(e);
            if (info.IsProp) continue;
            var rb = info.Rb;
            var dyn = rb != null && !rb.isKinematic;
            // Dynamic bodies are handled in the fixed pass, everything else
            // in the late pass.
            if (dyn != fixedPass) continue;
            var point = dyn ? rb.worldCenterOfMass : e.transform.position;
            // near gate with this tick's poses
            var near = (point - frames[0].Position.ToU()).sqrMagnitude < reach[0] * reach[0] || (point - frames[1].Position.ToU()).sqrMagnitude < reach[1] * reach[1];
            var tracked = Tracked.TryGetValue(e, out var state);
            if (!near)
            {
                if (tracked)
                {
                    Restore(state);
                    Tracked.Remove(e);
                }
                continue;
            }
            Seen.Add(e);
            if (!tracked)
            {
                // A new entity gets no crossing check this tick. PrevLocal starts at the current
                // point, so a crossing needs two ticks of tracking.
                state = Track(e, rb, point, va);
                state.Dyn = dyn;
            }
            else
            {
                state.Dyn = dyn;
                // Restore drops all ignores, and the new collider set is ignored again by
                // UpdateIgnores later this tick.
                if (state.Rb != rb)
                {
                    // identity changed under us (rigidbody added/removed):
                    // restore and rebuild
                    Restore(state);
                    state.Rb = rb;
                    state.Cols = Colliders(e, rb);
                }

                // ── crossing check (each plane independently) ─────────────
                var prev = va.transform.TransformPoint(state.PrevLocal);
                bool crossed = false;
                for (int j = 0; j < 2; j++)
                {
                    if (TransitDetector.Crossed(frames[j], sizes[j], prev.ToN(), point.ToN(), CrossMargin))
                    { Transit(state, j == 0 ? PortalId.A : PortalId.B, frames[j], frames[1 - j], views[1 - j]); point = dyn ? rb.worldCenterOfMass : e.transform.position; crossed = true; break; }
                }

                // ── pushed behind a wall ──────────────────────────────────
                if (!crossed) point = CatchBehindWall(e, rb, prev, point, frames, sizes);

                if (rb != null)
                    UpdateIgnores(state, rb, point, frames, sizes, views);

                if (DebugLog && e is DEN_BasicDenizen) DiagWalker(state, point, frames, sizes);
                state.PrevLocal = va.transform.InverseTransformPoint(point);
            }
        }

        // Entities that are gone, inactive or no longer seen in their pass
        // get restored here, not just when the game eventually destroys them
        Dead.Clear();
        foreach (var kv in Tracked)
            if (kv.Key == null || !kv.Key.gameObject.activeInHierarchy || !Seen.Contains(kv.Key) && kv.Value.Dyn == fixedPass)
                Dead.Add(kv.Key);
        foreach (var e in Dead)
        {
            if (Tracked.TryGetValue(e, out var st))
            {
                if (e != null) Restore(st); // destroyed objects are not touched
                Tracked.Remove(e);
            }
        }

        if (fixedPass)
        {
            // ── tunnel content for dynamic entities in a tunnel zone ──────
            for (int j = 0; j < 2; j++)
            {
                PropTunnel.EntityNeeded[j] = NeedTunnel[j];
                if (NeedTunnel[j]) PropTunnel.Of(j == 0 ? PortalId.A : PortalId.B).EnsureBuilt(views[j], frames[j], sizes[j], player);
            }
        }
    }

    // ── colliders, behind the wall ────────────────────────────────────────

    // The entity got behind a portal plane without a crossing: put it back
    // where it was and remove its velocity into the wall.  It never stands
    // behind the wall.
    private static Vector3 CatchBehindWall(GameEntity e, Rigidbody rb, Vector3 prev, Vector3 point,
                                           PortalFrame[] frames, PortalSize[] sizes)
    {
        for (int j = 0; j < 2; j++)
        {
            // The wider CatchMargin is used here, and this runs only when the CrossMargin test
            // found no crossing. So a segment that passed the plane just beyond the opening's edge
            // is handled as a slip behind the wall.
            if (!TransitDetector.Crossed(frames[j], sizes[j], prev.ToN(), point.ToN(), CatchMargin)) continue;
            var n = frames[j].Forward.ToU();
            // The transform and the body get the same offset, so both end at the previous point.
            // Example: prev (0,1,0.1) and point (0,1,-0.2) give back (0,0,0.3).
            var back = prev - point;
            e.transform.position += back;
            if (rb != null) { rb.position += back; if (!rb.isKinematic) rb.linearVelocity = RemoveInto(rb.linearVelocity, n); }
            if (e is DEN_Roach r)
            {
                // The roach keeps velocities in its own fields, so clearing the body's velocity
                // alone would leave that motion in place.
                if (_rVel != null) _rVel(r) = RemoveInto(_rVel(r), n);
                if (_rMoveVel != null) _rMoveVel(r) = RemoveInto(_rMoveVel(r), n);
                if (_rTargetMoveVel != null) _rTargetMoveVel(r) = RemoveInto(_rTargetMoveVel(r), n);
            }
            if (_lastUpdatePos != null) _lastUpdatePos(e) = e.transform.position;
            if (DebugLog) _log?.LogInfo($"Entity caught behind portal {(j == 0 ? "A" : "B")} wall, put back: {e.name} ({e.GetType().Name})");
            // The previous point is returned so that the ignores and PrevLocal start from the
            // put-back position.
            return prev;
        }
        return point;
    }

    private static Vector3 RemoveInto(Vector3 v, Vector3 n)
    {
        // Only the component against n is removed. Example, n (0,0,1): v (1,0,-3) becomes (1,0,0),
        // and v (1,0,2) is returned unchanged.
        var d = Vector3.Dot(v, n);
        return d < 0f ? v - n * d : v;
    }

    private static Collider[] Colliders(GameEntity e, Rigidbody rb)
    {
        var list = new List<Collider>();
        if (rb == null) return list.ToArray(); // no rigidbody, no collider ignores
        foreach (var c in e.GetComponentsInChildren<Collider>())
            if (c != null && !c.isTrigger) list.Add(c);
        return list.ToArray();
    }

    private static State Track(GameEntity e, Rigidbody rb, Vector3 point, PortalView va)
    {
        var s = new State { Ent = e, Rb = rb, Cols = Colliders(e, rb), PrevLocal = va.transform.InverseTransformPoint(point) };
        Tracked[e] = s;
        if (DebugLog) _log?.LogInfo($"Entity tracked: {e.name} ({e.GetType().Name}) rb={(rb != null ? (rb.isKinematic ? "kinematic" : "dynamic") : "none")} colliders={s.Cols.Length}");
        return s;
    }

    private static void UpdateIgnores(State s, Rigidbody rb, Vector3 point, PortalFrame[] frames, PortalSize[] sizes, PortalView[] views)
    {
        float radius = 0.3f;
        bool any = false;
        Bounds bounds = default;
        foreach (var c in s.Cols) { if (c == null) continue; if (!any) { bounds = c.bounds; any = true; } else bounds.Encapsulate(c.bounds); }
        // Radius is the half-diagonal of all colliders' combined bounds, with 0.3 m when none are
        // left.
        if (any) radius = bounds.extents.magnitude;
        var speed = rb.isKinematic ? 0f : rb.linearVelocity.magnitude;
        // Slack grows with two fixed steps of travel. Example: 10 m/s at a 0.02 s step gives 0.5 +
        // 0.4 = 0.9 m.
        var slack = 0.5f + speed * Time.fixedDeltaTime * 2f;

        Desired.Clear();
        for (int j = 0; j < 2; j++)
        {
            var inTunnel = TransitDetector.InTunnelZone(frames[j], sizes[j], point.ToN(), radius, slack);
            var wasInTunnel = s.InZone[j];
            if (inTunnel != wasInTunnel && DebugLog) _log?.LogInfo($"Entity tunnel {(j == 0 ? "A" : "B")} {(inTunnel ? "enter" : "exit")}: {s.Ent.name}");
            s.InZone[j] = inTunnel;
            if (inTunnel)
            {
                // dynamic bodies need the tunnel content built
                if (!rb.isKinematic) NeedTunnel[j] = true;
                if (views[j].Host != null) Desired.Add(views[j].Host);
                foreach (var x in views[j].ExtraHosts)
                    if (x != null) Desired.Add(x);
            }
        }
        TransitShared.ApplyIgnores(s.Cols, s.Ignored, Desired, rb);
        IgnorePlayerTunnel(s);
    }

    // Collisions with the player's tunnel colliders are ignored the same way
    // as those with the host wall (TransitShared).
    private static void IgnorePlayerTunnel(State s)
    {
        TunnelCols.Clear();
        PortalTunnel.Of(PortalId.A).CollectColliders(TunnelCols);
        PortalTunnel.Of(PortalId.B).CollectColliders(TunnelCols);
        if (TunnelCols.Count == 0 && s.TunnelIgnored.Count == 0) return;
        foreach (var c in TunnelCols)
            if (c != null && s.TunnelIgnored.Add(c)) TransitShared.SetIgnore(s.Cols, c, true);
        s.TunnelIgnored.RemoveWhere(c => c == null);
    }

    private static void DiagWalker(State s, Vector3 point, PortalFrame[] frames, PortalSize[] sizes)
    {
        var e = s.Ent;
        var now = Time.unscaledTime;
        // Unscaled time keeps the once-a-second throttle independent of time scale.
        if (NextDiag.TryGetValue(e, out var t) && now < t) return;
        if (NextDiag.Count > 256) NextDiag.Clear();
        NextDiag[e] = now + 1f;

        // which portal is nearest decides which plane's tunnel dims are shown
        int j = (point - frames[0].Position.ToU()).sqrMagnitude <= (point - frames[1].Position.ToU()).sqrMagnitude ? 0 : 1;
        var f = frames[j];
        var local = point.ToN() - f.Position;

        string target = "n/a";
        if (_targetPos != null && e is AIGameEntity ag)
        {
            var tl = _targetPos(ag).ToN() - f.Position;
            target = $"({System.Numerics.Vector3.Dot(tl, f.Right):F2},{System.Numerics.Vector3.Dot(tl, f.Up):F2},{System.Numerics.Vector3.Dot(tl, f.Forward):F2})";
        }
        var sight = e is AIGameEntity ag2 ? PortalSightPatch.DescribeSight(ag2, f) : "";
        var module = "none";
        var preventFalling = "";
        try
        {
            var m = (e as Denizen)?.GetMovementModule();
            if (m != null)
            {
                module = m.GetType().Name;
                var pf = m.GetType().GetField("preventFalling");
                if (pf is not null) preventFalling = $" preventFalling={pf.GetValue(m)}";
            }
        }
        catch { }
        var vel = s.Rb != null && !s.Rb.isKinematic ? s.Rb.linearVelocity : Vector3.zero;
        _log?.LogInfo($"EntityDiag {e.name} ({e.GetType().Name}) module={module}{preventFalling} nearest={(j == 0 ? "A" : "B")} local(right,up,fwd)=({System.Numerics.Vector3.Dot(local, f.Right):F2},{System.Numerics.Vector3.Dot(local, f.Up):F2},{System.Numerics.Vector3.Dot(local, f.Forward):F2}) half=({sizes[j].Width * 0.5f:F2},{sizes[j].Height * 0.5f:F2}) hostIgnored={s.Ignored.Count > 0} inZone={s.InZone[j]} tunnelBuilt={PropTunnel.Of(j == 0 ? PortalId.A : PortalId.B).Built} vel=({vel.x:F1},{vel.y:F1},{vel.z:F1}) targetLocal={target}{sight}");
    }

    private static void Restore(State s)
    {
        TransitShared.RestoreAll(s.Cols, s.Ignored);
        s.TunnelIgnored.Clear();
        // InZone is reset so the next zone check logs a fresh enter.
        s.InZone[0] = s.InZone[1] = false;
    }

    // entry/exit: the plane it passed and the paired plane it comes out of;
    // exitView is the exit portal's view
    private static void Transit(State s, PortalId entryId, PortalFrame entry, PortalFrame exit, PortalView exitView)
    {
        var xf = new PortalTransform(entry, exit);
        var e = s.Ent;
        var rb = s.Rb;
        var t = e.transform;
        // body first, then the transform to the same pose
        float v = 0f;
        if (rb != null)
        {
            // Speed is read before the body is moved through the portal; kinematic bodies count as
            // 0.
            v = rb.isKinematic ? 0f : rb.linearVelocity.magnitude;
            var p = new PortalPose(rb.position.ToN(), rb.rotation.ToN(),
                                   rb.linearVelocity.ToN(), rb.angularVelocity.ToN()).Through(xf);
            rb.position = p.Position.ToU();
            rb.rotation = p.Rotation.ToU();
            // The body and the transform get the same pose, so they agree before the next physics
            // step.
            t.SetPositionAndRotation(p.Position.ToU(), p.Rotation.ToU());
            // only dynamic bodies carry their velocity through
            if (!rb.isKinematic) { rb.linearVelocity = p.LinearVelocity.ToU(); rb.angularVelocity = p.AngularVelocity.ToU(); }
        }
        else
        {
            // no rigidbody - transform only
            var p = new PortalPose(t.position.ToN(), t.rotation.ToN(), System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero)
                .Through(xf);
            t.SetPositionAndRotation(p.Position.ToU(), p.Rotation.ToU());
        }

        // Denizen movement-module and AI vectors
        if (_lastUpdatePos != null) _lastUpdatePos(e) = t.position;
        if (_targetPos != null && e is AIGameEntity ai)
            _targetPos(ai) = xf.TransformPoint(_targetPos(ai).ToN()).ToU();

        if (e is DEN_Roach r) FixRoach(r, p => xf.TransformPoint(p.ToN()).ToU(), dir => xf.TransformDirection(dir.ToN()).ToU());
        else if (e is DEN_Bloodbug b) FixBloodbug(b, p => xf.TransformPoint(p.ToN()).ToU(), dir => xf.TransformDirection(dir.ToN()).ToU());
        else if (e is DEN_Drone d) FixDrone(d, p => xf.TransformPoint(p.ToN()).ToU(), d2 => xf.TransformDirection(d2.ToN()).ToU());
        // This is not part of the else chain. Every Denizen also gets the generic module fix after
        // its own.
        if (e is Denizen denizen) FixMovementModule(denizen, p => xf.TransformPoint(p.ToN()).ToU(), dir => xf.TransformDirection(dir.ToN()).ToU());

        // Crossing sound between the two mouths
        PortalSfx.PlayTransitObject(entry.Position.ToU(), exit.Position.ToU(), entryId, e.GetInstanceID(), v > 0f ? v : float.MaxValue);

        // sight state follows the entity through (PortalSightPatch)
        PortalSightPatch.OnEntityTransit(e, xf);

        // a held entity is carried through as well
        PortalGrip.OnHoldTransit(t, entry, exit);

        // Move into the exit portal's level
        var transitLevel = TransitShared.ReparentToExitLevel(t, exitView);

        if (DebugLog) _log?.LogInfo($"Entity transit: {e.name} ({e.GetType().Name}) {entryId}->{((int)entryId == 0 ? "B" : "A")} v={v:F1} parent={transitLevel}");
    }

    // Every Vector3 instance field of a type and its base types.  Cached per
    // System.Type so Transit's hot path doesn't re-walk the inheritance chain
    // with reflection every crossing
    private static List<FieldInfo> Vec3Fields(Type t)
    {
        if (FieldCache.TryGetValue(t, out var f)) return f;
        f = new List<FieldInfo>();
        // Each level is read with DeclaredOnly while walking BaseType. GetFields on the derived
        // type alone would omit private fields of base types.
        for (var x = t; x != null && x != typeof(object); x = x.BaseType)
            foreach (var fi in x.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (fi.FieldType == typeof(Vector3)) f.Add(fi);
        return FieldCache[t] = f;
    }

    // Points go through P, directions through D, and listed fields are zeroed
    private static void Remap(object o, HashSet<string> points, HashSet<string> dirs, HashSet<string> zero,
                              Func<Vector3, Vector3> P, Func<Vector3, Vector3> D)
    {
        foreach (var f in Vec3Fields(o.GetType()))
        {
            try
            {
                // A name in points wins over dirs, and dirs over zero. Each field has its own try,
                // so one failure leaves the rest remapped.
                if (points != null && points.Contains(f.Name)) f.SetValue(o, P((Vector3)f.GetValue(o)));
                else if (dirs != null && dirs.Contains(f.Name)) f.SetValue(o, D((Vector3)f.GetValue(o)));
                else if (zero != null && zero.Contains(f.Name)) f.SetValue(o, Vector3.zero);
            }
            catch (Exception ex) { _log?.LogWarning($"EntityTransit: remapping {f.DeclaringType?.Name}.{f.Name} failed ({ex.Message})"); }
        }
    }

    private static void FixMovementModule(Denizen d, Func<Vector3, Vector3> P, Func<Vector3, Vector3> D)
    {
        try
        {
            var m = d.GetMovementModule();
            if (m != null) Remap(m, ModPoints, ModDirs, ModZero, P, D);
            // Only DEN_BasicDenizen has its override targets and look vectors remapped on the
            // entity itself.
            if (d is DEN_BasicDenizen) Remap(d, EntPoints, EntDirs, null, P, D);
        }
        catch (Exception ex) { _log?.LogWarning($"EntityTransit: movement module fix-up failed ({ex.Message})"); }
    }

    private static void FixRoach(DEN_Roach r, Func<Vector3, Vector3> P, Func<Vector3, Vector3> D)
    {
        if (_rMoveVel != null) _rMoveVel(r) = D(_rMoveVel(r));
        if (_rVel != null) _rVel(r) = D(_rVel(r));
        if (_rTargetMoveVel != null) _rTargetMoveVel(r) = D(_rTargetMoveVel(r));
        // The start position is moved to the new position rather than through the portal.
        // RoachAiPrefix keeps it following while the roach is airborne.
        if (_rStart != null) _rStart(r) = r.transform.position;
        if (RoachFallFix && _rOnFloor != null) RoachAirborne[r] = false; // start watching for the landing
        if (_rFlock is not null)
        {
            var f = _rFlock(r);
            if (f != null)
                for (int i = 0; i < f.Count; i++) f[i] = P(f[i]);
        }
    }

    private static void FixDrone(DEN_Drone d, Func<Vector3, Vector3> P, Func<Vector3, Vector3> D)
    {
        // the drone's own direction fields, including targetMoveVector
        Remap(d, null, DroneDirs, ModZero, P, D);
        if (_dTarget != null)
        {
            var tg = _dTarget(d);
            if (tg != null) tg.lastSighted = P(tg.lastSighted);
        }
    }

    private static void FixBloodbug(DEN_Bloodbug b, Func<Vector3, Vector3> P, Func<Vector3, Vector3> D)
    {
        // Error terms measured on the entry side are zeroed rather than rotated.
        if (_bErrSum != null) _bErrSum(b) = Vector3.zero;
        if (_bLastErr != null) _bLastErr(b) = Vector3.zero;
        if (_bHome != null) _bHome(b) = P(_bHome(b));
        if (_bLandDir != null) _bLandDir(b) = D(_bLandDir(b));
        if (_bFacing != null) _bFacing(b) = D(_bFacing(b));
        if (_bWallNormal != null) _bWallNormal(b) = D(_bWallNormal(b));
        if (_bTarget != null)
        {
            var tg = _bTarget(b);
            if (tg != null) tg.lastSighted = P(tg.lastSighted);
        }
    }

    private static ManualLogSource _log;
    private static bool _fieldsResolved;

    private static readonly PortalView[] SViews = new PortalView[2];
    private static readonly PortalSize[] SSizes = new PortalSize[2];
    private static readonly PortalFrame[] SFrames = new PortalFrame[2];
    private static readonly float[] SReach = new float[2];
    private static readonly bool[] NeedTunnel = new bool[2];
    private static readonly Dictionary<GameEntity, State> Tracked = new();
    private static readonly Dictionary<GameEntity, Info> InfoCache = new();
    private static readonly HashSet<GameEntity> Seen = new();
    private static readonly List<GameEntity> Scratch = new();
    private static readonly List<GameEntity> Dead = new();
    private static readonly HashSet<Collider> Desired = new();
    // roach fall tracking - see RoachAiPrefix
    private static readonly Dictionary<DEN_Roach, bool> RoachAirborne = new();
    private static readonly HashSet<DEN_Roach> RoachClamped = new();
    private static readonly List<Collider> TunnelCols = new();

    // Diagnostics - per tracked walker, at most once a second
    private static readonly Dictionary<GameEntity, float> NextDiag = new();

    // behaviour field fix-ups per transit. Position-bearing fields (points)
    // are translated through the portal transform, directions rotated, and
    // error/history fields zeroed.
    private static readonly HashSet<string> ModPoints = new() { "targetPosition", "currentPosition", "lastPosition", "lastPos", "lastStuckPosition" };
    private static readonly HashSet<string> ModDirs = new() { "velocity", "smoothedVelocity", "currentVelocity", "lookVector", "lookDirection", "lastLookVector", "smoothedLookVector", "landDir", "wallNormal", "facingDir", "lastPIDOutput", "groundedNormal", "surfaceNormal", "desiredMoveVector", "lastForward", "heading", "side" };
    private static readonly HashSet<string> ModZero = new() { "positionErrorSum", "lastPositionError", "rotationVelocity" };
    private static readonly HashSet<string> EntPoints = new() { "overrideTargetPosition", "overrideOverrideTargetPosition" };
    private static readonly HashSet<string> EntDirs = new() { "lookVector", "overrideLookVector" };
    private static readonly Dictionary<Type, List<FieldInfo>> FieldCache = new();
    private static readonly HashSet<string> DroneDirs = new() { "lookVector", "landDir", "facingDir", "wallNormal", "targetMoveVector" };

    // game-type field access, resolved on first use against the installed
    // assembly (see ResolveFields)
    private static AccessTools.FieldRef<GameEntity, UnityEngine.Vector3> _lastUpdatePos;
    private static AccessTools.FieldRef<AIGameEntity, UnityEngine.Vector3> _targetPos;
    private static AccessTools.FieldRef<DEN_Roach, UnityEngine.Vector3> _rMoveVel, _rVel, _rTargetMoveVel, _rStart;
    private static AccessTools.FieldRef<DEN_Roach, List<UnityEngine.Vector3>> _rFlock;
    private static AccessTools.FieldRef<DEN_Roach, bool> _rOnFloor;
    private static AccessTools.FieldRef<DEN_Bloodbug, UnityEngine.Vector3> _bErrSum, _bLastErr, _bHome, _bLandDir, _bFacing, _bWallNormal;
    private static AccessTools.FieldRef<DEN_Bloodbug, DEN_Bloodbug.Target> _bTarget;
    private static AccessTools.FieldRef<DEN_Drone, DEN_Drone.Target> _dTarget;

    internal sealed class State
    {
        public GameEntity Ent;
        public Rigidbody Rb;
        public Collider[] Cols;
        public readonly HashSet<Collider> Ignored = new();
        public readonly HashSet<Collider> TunnelIgnored = new();
        public readonly bool[] InZone = new bool[2];
        public bool Dyn;
        /// <summary>
        /// Also holds this tick's final point after crossing or put-back, and is the start of next
        /// tick's segment.
        /// </summary>
        public Vector3 PrevLocal; // local to portal A's view
    }

    private struct Info { public Rigidbody Rb; public bool IsProp; }

    // Tunable
    private const float NearMargin = 1.5f;
    private const float CrossMargin = 0.15f;   // tangential slack past the rect edge, so clipping the corner counts
    private const float CatchMargin = 0.5f;    // slack for the behind-the-wall check
    private const float RoachMaxSpeed = 7.5f;  // m/s cap on a roach's speed while off the floor
    private const float PrefilterSlack = 2f;   // extra margin on the cheap distance prefilter
}
