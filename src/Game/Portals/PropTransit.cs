using System.Collections.Generic;
using HarmonyLib;
using PortalGun.Core;
using PortalGun.Game.Audio;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace PortalGun.Game.Portals;

/// <summary>Carries loose props through the portal pair.
/// Solid, non-kinematic rigidbodies inside either portal's window are tracked. When a prop's
/// centre of mass crosses a portal plane its pose and velocities are rebased through the
/// portal transform and it is reparented to the exit level. While a prop is inside a portal's
/// tunnel zone its colliders ignore that portal's host colliders, and the portal's PropTunnel
/// is kept built.</summary>
internal static class PropTransit
{
    /// <summary>Turns carrying props through portals on or off.</summary>
    public static bool Enabled = true;

    public static bool DebugLog = true;

    // Margin around the portal window in the discovery overlap.
    private const float ScanReach = 0.75f;
    private const float ScanBehind = 1f;     // behind the plane
    private const float ScanFront = 2f;      // in front of the plane

    // Slack around the portal window used for the tunnel zone test.
    private static readonly Vector2 ZoneExpand = new(0.3f, 0.3f);

    private static readonly Dictionary<Rigidbody, State> Tracked = new();
    // CL_Prop lookup cached per rigidbody; cleared when it grows large.
    private static readonly Dictionary<Rigidbody, CL_Prop> PropCache = new();
    private static readonly HashSet<Rigidbody> Seen = new();
    private static readonly List<Rigidbody> Scratch = new();
    private static readonly Collider[] Buffer = new Collider[128];

    // CL_Prop fields reset after a transit (private, resolved by reflection).
    private static bool _fieldsResolved;
    private static AccessTools.FieldRef<CL_Prop, Vector3> _lastPos;
    private static AccessTools.FieldRef<CL_Prop, Vector3> _currentPos;

    internal sealed class State
    {
        public CL_Prop Prop;
        public Rigidbody Rb;
        public Collider[] Cols;
        /// <summary>
        /// Previous centre of mass in portal A's local space; it is converted back through A's
        /// current transform each tick.
        /// </summary>
        public Vector3 PrevLocal;
        public readonly HashSet<Collider> Ignored = new();
        /// <summary>
        /// Per plane, index 0 for A and 1 for B: whether the body was in that portal's tunnel zone
        /// last tick.
        /// </summary>
        public readonly bool[] InZone = new bool[2];
    }

    // Per plane: is any tracked prop inside its tunnel zone (=> build/keep the tunnel).
    private static readonly bool[] Needed = new bool[2];
    private static readonly bool[] WasNeeded = new bool[2];

    // Read-only view used by PropHold to find which prop is heading into a plane.
    public static Dictionary<Rigidbody, State>.ValueCollection TrackedStates => Tracked.Values;

    public static void Install(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource log)
    {
        _log = log;
        // Empty type list selects the parameterless overload only.
        var target = AccessTools.DeclaredMethod(typeof(ENT_Player), "FixedUpdate", System.Type.EmptyTypes);
        if (target == null)
        {
            log.LogWarning("PropTransit: ENT_Player.FixedUpdate() not found; props through portals disabled");
            return;
        }
        harmony.Patch(target, postfix: new HarmonyMethod(typeof(PropTransit), nameof(FixedUpdatePostfix)));
        log.LogInfo("PropTransit: patched ENT_Player.FixedUpdate");
    }

    /// <summary>
    /// Catches everything so a failing tick is logged instead of escaping into the player's
    /// FixedUpdate.
    /// </summary>
    public static void FixedUpdatePostfix(ENT_Player __instance)
    {
        try { Tick(__instance); }
        catch (System.Exception ex) { _log?.LogError($"PropTransit tick failed: {ex}"); }
    }

    // A portal went away; drop everything tracked.
    public static void ReleasePortal(PortalId id)
    {
        ReleaseAll();
    }

    public static void ReleaseAll()
    {
        foreach (var s in Tracked.Values) RestoreAll(s);
        Tracked.Clear();
        PropTunnel.DestroyAll();
        WasNeeded[0] = WasNeeded[1] = false;
    }

    private static void ResolveFields()
    {
        if (_fieldsResolved) return;
        // Set before the lookups so a missing field is tried and warned about only once per
        // session.
        _fieldsResolved = true;
        try { _lastPos = AccessTools.FieldRefAccess<CL_Prop, Vector3>("lastPos"); }
        catch (System.Exception ex) { _log?.LogWarning($"PropTransit: CL_Prop.lastPos not found ({ex.GetType().Name}); hit audio may spike after a transit"); }
        try { _currentPos = AccessTools.FieldRefAccess<CL_Prop, Vector3>("currentPosition"); }
        catch (System.Exception ex) { _log?.LogWarning($"PropTransit: CL_Prop.currentPosition not found ({ex.GetType().Name}); hit audio may spike after a transit"); }
    }

    private static void Tick(ENT_Player player)
    {
        // Runs before the enabled and portal checks, so held props are cleaned up even while
        // transit is off or a portal is missing.
        if (player != null) PropHold.Cleanup(player);

        if (!Enabled || player == null || player.cCon == null
            || !PortalManager.TryGet(PortalId.A, out _, out var sizeA, out var va)
            || !PortalManager.TryGet(PortalId.B, out _, out var sizeB, out var vb)
            || va == null || vb == null || !va.gameObject.activeInHierarchy || !vb.gameObject.activeInHierarchy)
        {
            // && binds tighter than ||: release when anything is tracked, or when a prop tunnel is
            // still built and no entity needs either tunnel.
            if (Tracked.Count > 0 || (PropTunnel.Of(PortalId.A).Built || PropTunnel.Of(PortalId.B).Built)
                && !PropTunnel.EntityNeeded[0] && !PropTunnel.EntityNeeded[1]) ReleaseAll();
            return;
        }
        ResolveFields();

        var views = new[] { va, vb };
        var sizes = new[] { sizeA, sizeB };
        var frames = new[] { va.LiveFrame(), vb.LiveFrame() };

        // ---- discover solids inside each plane's window -----------------------------------
        Seen.Clear();
        int layerMask = ~0;
        // Tunnel boxes are excluded so they do not take slots in the 128-entry buffer.
        if (PropTunnel.Layer >= 0) layerMask &= ~(1 << PropTunnel.Layer);
        int entityLayer = PortalTunnel.TunnelLayer(player);
        // Clearing a bit on ~0 leaves every other layer in the mask.
        if (entityLayer >= 0) layerMask &= ~(1 << entityLayer);   // never adopt rigidbodies riding an entity tunnel

        for (int i = 0; i < 2; i++)
        {
            var f = frames[i];
            var n = f.Forward.ToU();
            // Centre 0.5 m in front of the plane with a 1.5 m half depth spans -1 m to +2 m along
            // the normal.
            var center = f.Position.ToU() + n * 0.5f;
            var size = sizes[i];
            // The box reaches 1 m behind the plane and 2 m in front of it.
            var half = new Vector3(size.Width * 0.5f + ScanReach, size.Height * 0.5f + ScanReach, 1.5f);
            // Hits beyond the buffer's 128 entries are dropped, not reported.
            int hitCount = Physics.OverlapBoxNonAlloc(center, half, Buffer, Quaternion.LookRotation(n, f.Up.ToU()),
                                                layerMask, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < hitCount; j++)
            {
                var col = Buffer[j];
                if (col == null) continue;
                var rb = col.attachedRigidbody;
                // Seen dedupes bodies that have several colliders or sit in both windows in the
                // same tick.
                if (rb == null || rb.isKinematic || Seen.Contains(rb)) continue;
                var prop = GetProp(rb);
                if (prop == null || !prop.gameObject.activeInHierarchy) continue;
                if (SkipHeld(player, prop)) continue;

                Seen.Add(rb);
                // PrevLocal is seeded in portal A's space, whichever window found the body.
                if (!Tracked.ContainsKey(rb)) Track(rb, prop, va);
            }
        }

        // ---- centre crossing + zone test per tracked body --------------------------------
        Needed[0] = Needed[1] = false;
        Scratch.Clear();
        // Iterates a snapshot because the loop removes entries from Tracked.
        foreach (var kv in Tracked) Scratch.Add(kv.Key);

        foreach (var rb in Scratch)
        {
            var s = Tracked[rb];
            // Unity's == treats destroyed objects as null; the key still removes the entry.
            if (rb == null || s.Prop == null) { Tracked.Remove(rb); continue; }
            if (rb.isKinematic || SkipHeld(player, s.Prop)) { RestoreAll(s); Tracked.Remove(rb); continue; }

            var com = rb.worldCenterOfMass;
            var prevWorld = va.transform.TransformPoint(s.PrevLocal);

            for (int i = 0; i < 2; i++)
            {
                if (!TransitDetector.Crossed(frames[i], sizes[i], prevWorld.ToN(), com.ToN())) continue;
                Transit(s, i == 0 ? PortalId.A : PortalId.B, frames[i], frames[1 - i], views[1 - i]);
                // Re-read after the teleport so the zone test and PrevLocal start from the exit
                // side instead of seeing a crossing back.
                com = rb.worldCenterOfMass; // centre OF MASS, not transform.position
                // At most one transit per body per tick.
                break;
            }

            float radius = BoundRadius(s);
            float speed = rb.linearVelocity.magnitude;
            // Lookahead grows with speed: at 10 m/s and a 0.02 s step, 0.5 + 10 × 0.02 × 2 = 0.9
            // m.
            float reach = 0.5f + speed * Time.fixedDeltaTime * 2f;
            var desired = new HashSet<Collider>();
            for (int i = 0; i < 2; i++)
            {
                bool seesWindow = TransitDetector.InTunnelZone(frames[i], sizes[i], com.ToN(), radius, reach, new System.Numerics.Vector2(ZoneExpand.x, ZoneExpand.y));
                if (seesWindow != s.InZone[i] && DebugLog) _log?.LogInfo($"Prop tunnel {(i == 0 ? "A" : "B")} {(seesWindow ? "enter" : "exit")}: {s.Prop.name}");
                s.InZone[i] = seesWindow;
                if (seesWindow)
                {
                    Needed[i] = true;
                    if (views[i].Host != null) desired.Add(views[i].Host);
                    foreach (var extra in views[i].ExtraHosts)
                        if (extra != null) desired.Add(extra);
                }
            }
            // Runs even with an empty set, which is how ignores end once the body leaves both
            // zones.
            ApplyIgnores(s, desired);

            s.PrevLocal = va.transform.InverseTransformPoint(com);

            // A body that left the scan box but is still in a zone stays tracked so its ignores
            // hold.
            if (!Seen.Contains(rb) && !s.InZone[0] && !s.InZone[1])
            {
                RestoreAll(s);
                Tracked.Remove(rb);
            }
        }

        for (int i = 0; i < 2; i++)
        {
            var id = i == 0 ? PortalId.A : PortalId.B;
            // Entity need alone also keeps the tunnel built; the Built check destroys one left
            // over once neither needs it.
            if (Needed[i] || PropTunnel.EntityNeeded[i])
                PropTunnel.Of(id).EnsureBuilt(views[i], frames[i], sizes[i], player);
            else if (WasNeeded[i] || PropTunnel.Of(id).Built)
                PropTunnel.Of(id).Destroy();
            WasNeeded[i] = Needed[i];
        }
    }

    private static CL_Prop GetProp(Rigidbody rb)
    {
        if (PropCache.TryGetValue(rb, out var p)) return p;
        // Cleared wholesale past 512 entries; null results are cached too, so bodies without
        // CL_Prop are not looked up again.
        if (PropCache.Count > 512) PropCache.Clear();
        rb.TryGetComponent<CL_Prop>(out p);
        return PropCache[rb] = p;
    }

    // With the hold mechanic off, a held prop is left to the player's own grab code.
    private static bool SkipHeld(ENT_Player player, CL_Prop prop)
    {
        return !PropHold.Enabled && IsHeld(player, prop);
    }

    private static bool IsHeld(ENT_Player player, CL_Prop prop)
    {
        if (player.hands == null) return false;
        foreach (var h in player.hands)
            if (h != null && h.grabTarget == prop) return true;
        return false;
    }

    private static void Track(Rigidbody rb, CL_Prop prop, PortalView va)
    {
        var colliders = prop.GetColliders();
        var cols = new List<Collider>();
        // Falls back to every child collider when the prop has no collider list.
        if (colliders == null) colliders = new List<Collider>(prop.GetComponentsInChildren<Collider>());
        // Triggers are skipped; only solid colliders get host ignores.
        foreach (var c in colliders)
            if (c != null && !c.isTrigger) cols.Add(c);

        var s = new State
        {
            Prop = prop,
            Rb = rb,
            Cols = cols.ToArray(),
            PrevLocal = va.transform.InverseTransformPoint(rb.worldCenterOfMass),
        };
        Tracked[rb] = s;
        if (DebugLog) _log?.LogInfo($"Prop tracked: {prop.name} layer={LayerMask.LayerToName(prop.gameObject.layer)} interpolation={rb.interpolation} colliders={s.Cols.Length}");
    }

    private static float BoundRadius(State s)
    {
        bool any = false; Bounds b = default;
        foreach (var c in s.Cols)
        {
            if (c == null) continue;
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        // 0.3 m stands in when no collider of the prop is left.
        return any ? b.extents.magnitude : 0.3f;
    }

    // Wanted-set driven ignores. Never bulk-restored: restoring old ones before applying new
    // ones would leave a solid collider for a frame while the new set is already active.
    private static void ApplyIgnores(State s, HashSet<Collider> desired)
    {
        TransitShared.ApplyIgnores(s.Cols, s.Ignored, desired, s.Rb);
    }

    private static void RestoreAll(State s)
    {
        TransitShared.RestoreAll(s.Cols, s.Ignored);
        s.InZone[0] = s.InZone[1] = false;
    }

    private static void Transit(State s, PortalId entryId, PortalFrame entry, PortalFrame exit, PortalView exitView)
    {
        var rb = s.Rb;
        var tf = rb.transform;
        var pt = new PortalTransform(entry, exit);

        float speed = rb.linearVelocity.magnitude;

        // Rebase the rigidbody pose and velocities through the portal and apply them to the
        // rigidbody and its transform together.
        var pose = new PortalPose(rb.position.ToN(), rb.rotation.ToN(), rb.linearVelocity.ToN(), rb.angularVelocity.ToN()).Through(pt);
        var p = pose.Position.ToU();
        var q = pose.Rotation.ToU();
        // Rigidbody and transform are both set so the transform reads below see the new pose this
        // tick.
        rb.position = p;
        rb.rotation = q;
        tf.SetPositionAndRotation(p, q);

        rb.linearVelocity = pose.LinearVelocity.ToU();
        rb.angularVelocity = pose.AngularVelocity.ToU();

        // Reset CL_Prop's sampled positions so the next frame does not read the jump as a
        // large movement and play a hit sound.
        var pos = tf.position;
        // Either accessor stays null when its field was not found; that reset is then skipped.
        if (_lastPos != null) _lastPos(s.Prop) = pos;
        if (_currentPos != null) _currentPos(s.Prop) = pos;

        PortalSfx.PlayTransitObject(entry.Position.ToU(), exit.Position.ToU(), entryId, s.Prop.GetInstanceID(), speed);
        PropHold.OnPropTransit(ENT_Player.playerObject, s.Prop, entry, exit);

        // Reparenting comes last and keeps the world pose already set.
        string parent = TransitShared.ReparentToExitLevel(tf, exitView);
        if (DebugLog) _log?.LogInfo($"Prop transit: {s.Prop.name} {entryId}->{(entryId == PortalId.A ? 'B' : 'A')} v={speed:F1} parent={parent}");
    }

    private static BepInEx.Logging.ManualLogSource _log;
}
