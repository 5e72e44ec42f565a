using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun.Game.Portals;

/// <summary>
/// Lets the hand reach through a portal. The interact ray is cut at the entry
/// plane and continued from the exit. The last queued hit is rewritten with what
/// the continued ray finds. Bodies reached this way are recorded per hand, with
/// the map from the exit side back to the entry side, so later reads can put
/// their points into the body's frame.
/// </summary>
public static class PortalGrabThrough
{
    /// <summary>Reach-through and crossed hold/pull.</summary>
    public static bool Enabled = true;

    /// <summary>
    /// How long a body stays addressable after its exit hit. Generous because the
    /// reads that need it (clamp, throw) land frames later. A direct cast drops
    /// the record of whatever it hits.
    /// </summary>
    public const float RecordWindow = 0.4f;

    /// <summary>A direct hit must lie at least this far in front of the entry plane to take precedence.</summary>
    private const float PlaneTolerance = 0.05f;

    /// <summary>
    /// One record table per hand. The hand id is clamped to 0..1, so any other id shares a slot.
    /// </summary>
    private static readonly Dictionary<Transform, Rec>[] _rec =
        { new Dictionary<Transform, Rec>(), new Dictionary<Transform, Rec>() };

    /// <summary>
    /// Shared by every cast below, so each hit count must be read before the next cast refills it.
    /// Hits past the 24th are dropped.
    /// </summary>
    private static readonly RaycastHit[] _buf = new RaycastHit[24];
    private static readonly List<Transform> _prune = new();

    private struct Rec
    {
        public float Time;
        public PortalTransform ExitToEntry;
        /// <summary>
        /// Which portal the body reached the far plane through. A point in front of the
        /// other plane translates through exactly as well as one behind it - it is the
        /// same affine map - but then it refers to the other image of the body, the one
        /// locked to that portal.
        /// </summary>
        public PortalId Entry;
    }

    private static ManualLogSource _log;
    private static float _lastLog;

    public static void Install(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        // Type.EmptyTypes selects the parameterless overload only.
        var m = AccessTools.DeclaredMethod(typeof(ENT_Player.Hand), nameof(ENT_Player.Hand.EnqueueInteractCast), Type.EmptyTypes);
        if (m == null || AccessTools.Field(typeof(ENT_Player.Hand), nameof(ENT_Player.Hand.queuedHits)) == null)
        {
            log.LogWarning("PortalGrabThrough: Hand.EnqueueInteractCast() or Hand.queuedHits not found; reach-through disabled");
            return;
        }

        try
        {
            harmony.Patch(m,
                postfix: new HarmonyMethod(typeof(PortalGrabThrough), nameof(EnqueuePostfix)));
            log.LogInfo("PortalGrabThrough: patched Hand.EnqueueInteractCast()");
        }
        catch (Exception e) { log.LogWarning("PortalGrabThrough: patching failed (" + e.Message + ")"); }
    }

    public static void EnqueuePostfix(ENT_Player.Hand __instance, List<ENT_Player.Hand.HandPhysicsHits> ___queuedHits)
    {
        // Skips entirely when nothing was queued. NoteDirect then does not run either, so no
        // record is cleared.
        if (!Enabled || !PortalGrip.Active || ___queuedHits == null || ___queuedHits.Count == 0) return;
        try { Process(__instance, ___queuedHits); }
        catch (Exception e)
        {
            // At most one warning per 5 s. Unscaled time keeps the limit running while the game is
            // paused.
            if (Time.unscaledTime - _lastLog > 5f)
            {
                _lastLog = Time.unscaledTime;
                _log?.LogWarning("PortalGrabThrough: cast rewrite failed (" + e.Message + ")");
            }
        }
    }

    private static void Process(ENT_Player.Hand hand, List<ENT_Player.Hand.HandPhysicsHits> queued)
    {
        var player = ENT_Player.playerObject;
        if (player == null) return;

        // The interact cast is the last one queued.
        int last = queued.Count - 1;
        var hits = queued[last];

        // Ids outside 0..1 land in the nearest slot.
        int hi = Mathf.Clamp(hand.id, 0, 1);

        if (!PortalManager.TryGet(PortalId.A, out var frameA, out var sizeA, out var viewA) ||
            !PortalManager.TryGet(PortalId.B, out var frameB, out var sizeB, out var viewB))
        {
            NoteDirect(hi, hits);
            return;
        }

        float range = player.GetInteractDistance(hand.id);
        var eye = NumericsConvert.ToN(hits.position);
        var dir = NumericsConvert.ToN(hits.direction);

        // Either plane counts: a ray can meet both. The nearer front-side hit is the entry.
        int entry = -1;
        float tIn = float.MaxValue;
        // Strict comparison: on an exact tie between the planes, A stays the entry.
        if (PortalRay.TryHitFront(eye, dir, range, frameA, sizeA, out float tA) && tA < tIn) { entry = 0; tIn = tA; }
        if (PortalRay.TryHitFront(eye, dir, range, frameB, sizeB, out float tB) && tB < tIn) { entry = 1; tIn = tB; }

        // Anything found straight ahead, in front of the entry plane, wins.
        bool direct = hits.directHit.collider != null
            && hits.directHit.distance < tIn - PlaneTolerance;

        // Less than 2 cm of reach left past the plane is not worth continuing through the exit.
        if (entry < 0 || direct || range - tIn < 0.02f) { NoteDirect(hi, hits); return; }

        var source = entry == 0 ? frameA : frameB;
        var dest = entry == 0 ? frameB : frameA;
        var exitView = entry == 0 ? viewB : viewA;

        var map = new PortalTransform(source, dest);
        PortalRay.Continue(map, eye + dir * tIn, dir, out var rayO, out var rayD);
        var o = NumericsConvert.ToU(rayO);
        var d = NumericsConvert.ToU(rayD);
        float remain = range - tIn;

        float radius = player.InteractSphereRadius();
        var mask = player.interactMask;

        // The casts through the exit run with backface hits on; the previous
        // setting is restored afterwards.
        bool backfaces = Physics.queriesHitBackfaces;
        // Restored in the finally block even when a cast throws.
        Physics.queriesHitBackfaces = true;
        try
        {
            // Cleared so a miss beyond the exit leaves no stale near-side hit behind.
            hits.directHit = default;
            hits.sphereCastHit = default;

            bool hitDirect = Nearest(Physics.RaycastNonAlloc(o, d, _buf, remain, mask), exitView,
                out hits.directHit);
            bool hitSphere = Nearest(Physics.SphereCastNonAlloc(o, radius, d, _buf, remain, mask), exitView,
                out hits.sphereCastHit);
            // Distances beyond the exit are offset by the eye-to-plane length, so they read as the
            // full reach, like unrewritten hits. Example: plane at 1.5, hit 0.3 past the exit,
            // stored as 1.8.
            if (hitDirect) hits.directHit.distance += tIn;
            if (hitSphere) hits.sphereCastHit.distance += tIn;

            // Dynamic props between the eye's image on the exit side and the exit
            // plane take precedence over the scene hits.
            var eyeImage = map.TransformPoint(eye);
            // Cast from the eye's image on the exit side, for the eye-to-plane length, so it ends
            // at the exit plane. Its hits are measured from that image and get no offset.
            int propHits = Physics.RaycastNonAlloc(
                NumericsConvert.ToU(eyeImage), d, _buf, tIn, mask);
            if (PropNearest(propHits, out var bestProp)) { hits.directHit = bestProp; hitDirect = true; }
            int propSphere = Physics.SphereCastNonAlloc(
                NumericsConvert.ToU(eyeImage), radius, d, _buf, tIn, mask);
            // A prop here replaces only the sphere hit. It does not set hitDirect, so it does not
            // trigger the overlap below.
            if (PropNearest(propSphere, out var bestBody)) hits.sphereCastHit = bestBody;

            // The line hits and overlap of the original cast do not apply on the
            // far side; the overlap is redone around the new direct hit.
            hits.lineHitCount = 0;
            hits.sphereCheckCount = 0;
            // Overlap results are capped at the length of the existing sphereCheck array.
            if (hitDirect && hits.sphereCheck != null)
                hits.sphereCheckCount = Physics.OverlapSphereNonAlloc(hits.directHit.point, 0.1f, hits.sphereCheck, mask);
        }
        finally { Physics.queriesHitBackfaces = backfaces; }
        queued[last] = hits;

        // The inverse of the entry-to-exit map. Later reads use it to carry exit-side points back
        // to the entry side.
        var rec = new Rec { Time = Time.time, ExitToEntry = new PortalTransform(dest, source), Entry = entry == 0 ? PortalId.A : PortalId.B };
        // Drops expired and destroyed keys before the new ones are written.
        Prune(hi);
        // Both hit bodies and the overlapped colliders are recorded with the map
        // back to the entry side.
        if (hits.directHit.collider != null) _rec[hi][hits.directHit.collider.transform] = rec;
        if (hits.sphereCastHit.collider != null) _rec[hi][hits.sphereCastHit.collider.transform] = rec;

        for (int i = 0; i < hits.sphereCheckCount; i++)
        {
            var col = hits.sphereCheck[i];
            if (col != null) _rec[hi][col.transform] = rec;
        }
    }

    /// <summary>
    /// Nearest hit in the buffer, skipping the exit portal's own colliders and
    /// the portal tunnel pieces.
    /// </summary>
    private static bool Nearest(int n, PortalView exit, out RaycastHit best)
    {
        best = default;
        float bestD = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = _buf[i];
            var col = h.collider;
            // A cast that starts inside a collider reports distance 0. Such overlaps are skipped
            // rather than taken as the nearest hit.
            if (col == null || h.distance <= 0f || h.distance >= bestD) continue;

            // The exit portal's own colliders.
            if (exit != null && (col == exit.Host || exit.ExtraHosts.Contains(col))) continue;

            // The portal tunnel pieces.
            var p = col.transform.parent;
            // Ordinal prefix match on the parent's name. A collider named like this but with no
            // parent is not skipped.
            if (p != null && p.name.StartsWith("PortalGun_Tunnel_", StringComparison.Ordinal)) continue;

            best = h;
            bestD = h.distance;
        }
        return bestD < float.MaxValue;
    }

    /// <summary>
    /// Nearest hit on a non-kinematic rigidbody that belongs to a CL_Prop.
    /// </summary>
    private static bool PropNearest(int n, out RaycastHit best)
    {
        best = default;
        float bestD = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = _buf[i];
            var col = h.collider;
            if (col == null || h.distance <= 0f || h.distance >= bestD) continue;
            var rb = col.attachedRigidbody;
            if (rb == null || rb.isKinematic) continue;
            if (col.GetComponentInParent<CL_Prop>() == null) continue;
            best = h;
            bestD = h.distance;
        }
        return bestD < float.MaxValue;
    }

    /// <summary>A direct forward hit cancels an earlier reach-through record for that body.</summary>
    private static void NoteDirect(int hi, ENT_Player.Hand.HandPhysicsHits item)
    {
        var d = _rec[hi];
        if (d.Count == 0) return;
        if (item.directHit.collider != null) d.Remove(item.directHit.collider.transform);
        if (item.sphereCastHit.collider != null) d.Remove(item.sphereCastHit.collider.transform);
    }

    private static void Prune(int hi)
    {
        var d = _rec[hi];
        if (d.Count == 0) return;
        _prune.Clear();
        foreach (var kv in d)
        {
            // A destroyed transform compares equal to null. Keys are gathered first because the
            // dictionary can't be changed while it is enumerated.
            if (kv.Key == null || Time.time - kv.Value.Time > RecordWindow) _prune.Add(kv.Key);
        }
        foreach (var t in _prune) d.Remove(t);
    }

    /// <summary>Remote-frame map for a body reached through a portal, while its record is fresh.</summary>
    internal static bool TryGetRecord(ENT_Player.Hand hand, Transform target,
        out PortalTransform exitToEntry)
    {
        exitToEntry = default;
        if (!Enabled || hand == null || target == null) return false;
        var d = _rec[Mathf.Clamp(hand.id, 0, 1)];
        // An expired record reads as absent here, even before Prune removes it.
        if (!d.TryGetValue(target, out var r) || Time.time - r.Time > RecordWindow) return false;
        // Not consumed: several reads land in the same frame (clamp, throw),
        // and the window keeps them coherent. A fresh cast replaces the record.
        exitToEntry = r.ExitToEntry;
        return true;
    }

    /// <summary>Remote-frame map for any recorded part under the given body root.</summary>
    internal static bool TryGetRecordUnder(ENT_Player.Hand hand, Transform root,
        out PortalTransform exitToEntry)
    {
        exitToEntry = default;
        if (!Enabled || hand == null || root == null) return false;
        var d = _rec[Mathf.Clamp(hand.id, 0, 1)];
        // When several fresh records lie under the root, dictionary order decides which map is
        // returned.
        foreach (var kv in d)
        {
            var t = kv.Key;
            if (t == null || Time.time - kv.Value.Time > RecordWindow) continue;
            if (t.IsChildOf(root)) { exitToEntry = kv.Value.ExitToEntry; return true; }
        }
        return false;
    }

    /// <summary>
    /// Remote-frame map and entry portal for a recorded transform related to the
    /// given root in either direction: the recorded transform lies under the root,
    /// or the root lies under the recorded transform.
    /// </summary>
    internal static bool TryGetRecordRelated(ENT_Player.Hand hand, Transform root,
        out PortalTransform exitToEntry, out PortalId entry)
    {
        exitToEntry = default;
        // Meaningful only when the method returns true.
        entry = PortalId.A;
        if (!Enabled || hand == null || root == null) return false;
        var d = _rec[Mathf.Clamp(hand.id, 0, 1)];
        foreach (var kv in d)
        {
            var t = kv.Key;
            if (t == null || Time.time - kv.Value.Time > RecordWindow) continue;
            if (t.IsChildOf(root) || root.IsChildOf(t))
            {
                exitToEntry = kv.Value.ExitToEntry;
                entry = kv.Value.Entry;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Empties both hands' tables.
    /// </summary>
    public static void Clear()
    {
        _rec[0].Clear();
        _rec[1].Clear();
    }
}
