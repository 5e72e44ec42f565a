using System.Collections.Generic;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals;

/// <summary>
/// Passage through a portal's host surface: while the player is in it, the host (and any
/// extra hosts of the portal) is excluded from collision with the player's
/// CharacterController.
///
/// Geometry, sealed:
/// - a frame of solid boxes goes up around the portal's opening;
/// - slabs plug the gap to the host surface, sampled by rays along the portal's up, down,
///   right, left and forward. The portal's own surface gets no slab; a surface that belongs
///   to the other portal gets that portal's frame instead;
/// - lips (walls on, default): thin box colliders along the portal's sides and top. The
///   floor lip is skipped if a surface continues under it.
///
/// Torn down by Deactivate or ReleaseAll — until then you can stand in it.
/// </summary>
internal sealed class PortalTunnel
{
    /// <summary>
    /// One tunnel per portal. Of indexes this array by (int)id, so the entry order must match the
    /// PortalId values.
    /// </summary>
    static readonly PortalTunnel[] Tunnels = { new(PortalId.A), new(PortalId.B) };

    /// <summary>Tunnel-collider layer (from config): a dedicated layer both tunnels sit on,
    /// collision-ignored with everything except the player.
    /// -1 = pick the first unnamed layer from 8 up.</summary>
    public static int ConfiguredLayer = -1;
    /// <summary>
    /// The result is cached after the first call, including a failure (-1). Later changes to
    /// ConfiguredLayer take effect only if this is reset to -2.
    /// </summary>
    static int _tunnelLayer = -2; // -2 uncomputed, -1 disabled/unavailable, else the layer
    /// <summary>
    /// Shared scratch list. CollectColliders clears it after each use, so calls must not nest.
    /// </summary>
    static readonly List<Collider> Scratch = new List<Collider>();

    public static bool WallLips = true;
    public static float WallLipDepth = 0.4f;

    public PortalView View { get; private set; } // the portal you stepped into, if any
    public bool Active => _active;
    public static bool IsIgnored(Collider c)
    {
        foreach (var t in Tunnels) if (t._active && t._ignored.Contains(c)) return true;
        return false;
    }
    const float SlabRayFront = 0.1f; // ray start: pulled back from the plane so a hit right
                                     // at the portal still registers

    const float FrameReach = 3f; // frame boxes reach FrameReach out from the portal edge
    const float FrameDepth = 2f;
    const float SlabSize = 4f;   // slab box cross-section
    const float SlabThickness = 0.5f;
    const float RayRange = 3f;   // per axis

    readonly PortalId _id;
    GameObject _root;
    CharacterController _cc;
    Collider _host;
    ENT_Player _player;
    bool _active;
    readonly List<Collider> _ignored = new List<Collider>();

    PortalTunnel(PortalId id) => _id = id;
    public static PortalTunnel Of(PortalId id) => Tunnels[(int)id];

    /// <summary>
    /// A value outside 0..31 in ConfiguredLayer falls back to searching for a free layer. The
    /// player's own layer is refused, because the loop below would then cut the player off from
    /// every other layer.
    /// </summary>
    internal static int TunnelLayer(ENT_Player player)
    {
        if (_tunnelLayer != -2) return _tunnelLayer;
        int playerLayer = player.cCon.gameObject.layer;
        int layer = -1;
        if (ConfiguredLayer >= 0 && ConfiguredLayer <= 31) layer = ConfiguredLayer;
        else for (int l = 8; l <= 31; l++) if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) { layer = l; break; }
        if (layer < 0 || layer == playerLayer)
        {
            Plugin.Log.LogWarning($"Tunnel layer unavailable (chosen {layer}, player layer {playerLayer}); tunnel colliders stay on the host layer.");
            return _tunnelLayer = -1;
        }
        // Collision between the tunnel layer and itself is left as it was. Only the player's layer
        // keeps colliding with the tunnel layer.
        for (int l = 0; l < 32; l++)
            if (l != playerLayer && l != layer) Physics.IgnoreLayerCollision(layer, l, true);
        Physics.IgnoreLayerCollision(layer, playerLayer, false);
        Plugin.Log.LogInfo($"Tunnel colliders on layer {layer} (player layer {playerLayer})");
        return _tunnelLayer = layer;
    }

    /// <summary>World colliders of this tunnel (frame, slabs and lips); nothing is added
    /// when the tunnel is off.</summary>
    public void CollectColliders(List<Collider> into)
    {
        if (!_active || _root == null) return;
        _root.GetComponentsInChildren(true, Scratch);
        into.AddRange(Scratch);
        Scratch.Clear();
    }

    public static void ReleaseAll() { foreach (var t in Tunnels) t.Deactivate(); }

    public void Activate(PortalFrame f, PortalSize size, PortalView view, ENT_Player player, Vector3 centre)
    {
        // Calling this while already active does nothing, so re-entering never stacks a second set
        // of geometry.
        if (Active || view == null || view.Host == null) return;
        _cc = player.cCon;
        _player = player;
        _host = view.Host;
        View = view;
        _root = new GameObject($"PortalGun_Tunnel_{_id}");
        ProjectileTransit.RegisterTunnelRoot(_root);
        int layer = TunnelLayer(player);
        _root.layer = layer >= 0 ? layer : _host.gameObject.layer;
        // Parenting to the portal view means the tunnel is destroyed along with the view's object.
        _root.transform.SetParent(view.transform, true);

        float hw = size.Width * 0.5f, hh = size.Height * 0.5f;
        var pos = f.Position.ToU();
        var right = f.Right.ToU(); var up = f.Up.ToU(); var fwd = f.Forward.ToU();
        var rot = Quaternion.LookRotation(fwd, up);

        // This list must be filled before the slab loop. Only hits on these ignored surfaces get a
        // slab; every other surface still blocks on its own.
        _ignored.Clear();
        _ignored.Add(_host);
        foreach (var e in view.ExtraHosts) if (e != null && !_ignored.Contains(e)) _ignored.Add(e);

        // Frame: four thick boxes, inner faces on the portal edge.
        AddFrame(f, size);

        // The other portal, if placed: a host surface that belongs to it gets its frame
        // (once) instead of a slab.
        bool otherFramed = false;
        var otherId = _id == PortalId.A ? PortalId.B : PortalId.A;
        bool hasOther = PortalManager.TryGet(otherId, out var nf, out var ns, out var nv) && nv != null;

        // Plug the gap from the portal to the host surface, sampled with rays from the
        // player's centre along the portal's up and down, its right and -right, and fwd.
        // The ray start sits at least SlabRayFront in front of the plane so a hit right at
        // the portal registers.
        float centreDepth = Vector3.Dot(centre - pos, fwd);
        // Example: a centre 0.04 in front of the plane moves 0.06 along fwd, to 0.1. A centre 0.5
        // behind the plane moves 0.6.
        var rayStart = centreDepth < SlabRayFront ? centre + fwd * (SlabRayFront - centreDepth) : centre;
        int mask = player.jumpMask; // wall-jump surfaces
        int slabs = 0;
        foreach (var dir in new[] { up, -up, right, -right, fwd })
        {
            if (!NearestSolid(rayStart, dir, mask, out var hit) || !_ignored.Contains(hit.collider)) continue;
            // The portal's own surface, within its opening: leave it open.
            var d = hit.point - pos;
            // 0.9 accepts normals within about 26° of fwd. The hit must also lie within 0.25 of
            // the plane and inside the opening's half-extents.
            bool selfSurface =
                Vector3.Dot(hit.normal, fwd) > 0.9f &&
                Mathf.Abs(Vector3.Dot(d, fwd)) < 0.25f &&
                Mathf.Abs(Vector3.Dot(d, right)) <= hw && Mathf.Abs(Vector3.Dot(d, up)) <= hh;
            if (selfSurface) continue;
            if (hasOther)
            {
                var od = hit.point - nf.Position.ToU();
                var ofwd = nf.Forward.ToU();
                // The other portal's surface is matched with a 2 m margin beyond its half-size on
                // each side.
                bool otherSurface =
                    Mathf.Abs(Vector3.Dot(od, ofwd)) < 0.25f &&
                    Vector3.Dot(hit.normal, ofwd) > 0.9f &&
                    Mathf.Abs(Vector3.Dot(od, nf.Right.ToU())) < ns.Width * 0.5f + 2f &&
                    Mathf.Abs(Vector3.Dot(od, nf.Up.ToU())) < ns.Height * 0.5f + 2f;
                if (otherSurface)
                {
                    // Several rays can hit the other portal's surface, but its frame is built only
                    // once. The frame counts as one slab in the log.
                    if (otherFramed) continue;
                    AddFrame(nf, ns);
                    otherFramed = true;
                    slabs++;
                    continue;
                }
            }
            // The box is centred 0.25 behind the hit along its normal. With thickness 0.5 it spans
            // from 0.5 behind the surface up to the surface, so its front face is flush with it.
            AddBox(hit.point - hit.normal * 0.25f, Quaternion.FromToRotation(Vector3.up, hit.normal),
                new Vector3(SlabSize, SlabThickness, SlabSize));
            slabs++;
        }
        // Lips: a threshold of thin boxes along the portal's edges, each placed from a
        // PortalLips box given in portal coordinates (right, up, fwd). Side and top lips are
        // skipped where the player already stands in their place or where a coplanar other
        // portal sits right beside that edge; the floor lip is skipped where the surface
        // continues under it.
        int lips = 0;
        Vector3 W(System.Numerics.Vector3 v) => right * v.X + up * v.Y + fwd * v.Z;
        void Lip(LipBox at)
        {
            var n = W(at.Normal);
            var go = new GameObject("lip") { layer = _root.layer };
            go.transform.SetParent(_root.transform, false);
            // Local z follows the slope, y the lip normal and x the edge, matching the size set
            // below.
            go.transform.SetPositionAndRotation(pos + W(at.Centre), Quaternion.LookRotation(W(at.SlopeDir), n));
            var bc = go.AddComponent<BoxCollider>();
            bc.size = new Vector3(at.EdgeLength, at.Thickness, at.SlopeLength);
            lips++;
        }
        // Walls only: |fwd.y| < 0.7 means fwd lies within about 44° of horizontal. Floor and
        // ceiling portals get no lips.
        if (WallLips && WallLipDepth > 0.01f && Mathf.Abs(fwd.y) < 0.7f)
        {
            float L = WallLipDepth;
            // Player bounds from the CharacterController capsule, scaled.
            var ls = player.transform.lossyScale;
            // The capsule radius is scaled by the larger horizontal scale, and skinWidth is added,
            // so the bounds cover the whole capsule.
            float cr = _cc.radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.z)) + _cc.skinWidth;
            float ch = _cc.height * Mathf.Abs(ls.y) * 0.5f + _cc.skinWidth;
            var rel = centre - pos;
            float lx = Vector3.Dot(rel, right), ly = Vector3.Dot(rel, up), depth = Vector3.Dot(rel, fwd);
            bool inFront = depth < L + cr;
            bool inTop = inFront && ly + ch > hh && ly - ch < hh + L && Mathf.Abs(lx) < hw + L + cr;
            // The other portal on the same plane: no lip on the edge facing it when the gap
            // between them is small.
            bool coplanar = hasOther &&
                Vector3.Dot(nf.Forward.ToU(), fwd) > 0.99f &&
                Mathf.Abs(Vector3.Dot(nf.Position.ToU() - pos, fwd)) < LipThickness;
            float ox = 0f, oy = 0f;
            if (coplanar) { var no = nf.Position.ToU() - pos; ox = Vector3.Dot(no, right); oy = Vector3.Dot(no, up); }
            float ohw = hasOther ? ns.Width * 0.5f : 0f, ohh = hasOther ? ns.Height * 0.5f : 0f;
            // Example: with L = 0.4, a neighbour closer than 0.9 counts as adjacent.
            float nearGap = 2 * L + SlabRayFront;
            bool InSide(int s) => inFront &&
                s * lx > hw - cr && s * lx < hw + L + cr && Mathf.Abs(ly) < hh + ch;
            bool NeighbourSide(int s) => coplanar &&
                s * ox > 0f && s * ox - hw - ohw < nearGap && Mathf.Abs(oy) < hh + ohh;
            // Same test as NeighbourSide, applied to a portal directly above the top edge.
            bool neighbourAbove = coplanar && oy > 0 && oy - hh - ohh < nearGap && Mathf.Abs(ox) < hw + ohw;
            if (!InSide(1) && !NeighbourSide(1)) Lip(PortalLips.Side(1, hw, hh, L, LipThickness));
            if (!InSide(-1) && !NeighbourSide(-1)) Lip(PortalLips.Side(-1, hw, hh, L, LipThickness));
            if (!inTop && !neighbourAbove) Lip(PortalLips.Top(hw, hh, L, LipThickness));
            // Floor lip only if the floor ends there — a short ray straight down from just
            // above the bottom edge: a surface continuing under it means skip.
            if (!Physics.Raycast(pos - up * (hh - 0.02f) + fwd * LipThickness, -up, 0.07f, player.jumpMask, QueryTriggerInteraction.Ignore))
                Lip(PortalLips.Bottom(hw, hh, L, LipThickness));
        }

        // Collision is switched off only after all geometry exists. _active is set last, so
        // IsIgnored and CollectColliders never see a half-built tunnel.
        foreach (var c in _ignored) Physics.IgnoreCollision(_cc, c, true);
        _active = true;
        Plugin.Log.LogInfo($"Tunnel {_id} enter: ignoring {_host.name}{(_ignored.Count > 1 ? $" +{_ignored.Count - 1}" : "")}, {slabs} slab(s), {lips} lip(s)");
    }

    public void Deactivate(string reason = "")
    {
        if (!Active) return;
        if (_cc != null)
            foreach (var c in _ignored)
            {
                if (c == null) continue;
                // Another active tunnel may still need this same exception.
                bool needed = false;
                // Collision is restored only if no other active tunnel with the same controller
                // still ignores this collider.
                foreach (var t in Tunnels)
                    if (t != this && t.Active && t._cc == _cc && t._ignored.Contains(c)) needed = true;
                if (!needed) Physics.IgnoreCollision(_cc, c, false);
            }
        _ignored.Clear();
        // Destroy is deferred to the end of the frame. Deactivating first takes the colliders out
        // of physics at once.
        if (_root != null) { _root.SetActive(false); Object.Destroy(_root); }
        _root = null;
        _active = false;
        View = null;
        Plugin.Log.LogInfo($"Tunnel {_id} exit{reason}");
        // Runs after collision with the hosts is restored, since the player may now overlap them.
        if (_player != null) PlayerDepenetrate.Resolve(_player, 4);
    }

    void AddFrame(PortalFrame f, PortalSize size)
    {
        float hw = size.Width * 0.5f, hh = size.Height * 0.5f;
        var pos = f.Position.ToU();
        var right = f.Right.ToU(); var up = f.Up.ToU(); var fwd = f.Forward.ToU();
        var rot = Quaternion.LookRotation(fwd, up);
        // Frame boxes sit 1m off the plane, against the portal's forward.
        const float standoff = 1f;
        // Each box is centred 1 m behind the plane. With depth 2 it spans from the plane to 2 m
        // behind it.
        Vector3 Place(float x, float y) => pos + right * x + up * y - fwd * standoff;
        // Top and bottom boxes are width + 6 wide, so they also cover the corners beside the side
        // boxes.
        AddBox(Place(0, hh + FrameReach * 0.5f), rot, new Vector3(size.Width + 2 * FrameReach, FrameReach, FrameDepth));
        AddBox(Place(0, -hh - FrameReach * 0.5f), rot, new Vector3(size.Width + 2 * FrameReach, FrameReach, FrameDepth));
        AddBox(Place(hw + FrameReach * 0.5f, 0), rot, new Vector3(FrameReach, size.Height, FrameDepth));
        AddBox(Place(-hw - FrameReach * 0.5f, 0), rot, new Vector3(FrameReach, size.Height, FrameDepth));
    }

    static readonly RaycastHit[] _rayHits = new RaycastHit[16];
    static bool NearestSolid(Vector3 origin, Vector3 dir, int mask, out RaycastHit best)
    {
        best = default;
        // Allocation-free: uses a shared hit buffer.
        int n = Physics.RaycastNonAlloc(origin, dir, _rayHits, RayRange, mask, QueryTriggerInteraction.Ignore);
        float bestDist = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = _rayHits[i];
            // RaycastNonAlloc returns hits unordered, so the nearest is found by scanning. Hits
            // beyond the 16 buffer slots are dropped.
            if (h.collider == null || h.distance >= bestDist) continue;
            if (h.collider.GetComponentInParent<PortalView>() != null) continue;
            // Portal views and moving (non-kinematic) bodies never count as the solid surface.
            if (h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;
            bestDist = h.distance;
            best = h;
        }
        return bestDist < float.MaxValue;
    }

    // 5cm lip thickness; also the tolerance for the other portal counting as coplanar.
    const float LipThickness = 0.05f;

    void AddBox(Vector3 worldPos, Quaternion worldRot, Vector3 size)
    {
        var go = new GameObject("box") { layer = _root.layer };
        go.transform.SetParent(_root.transform, false);
        go.transform.SetPositionAndRotation(worldPos, worldRot);
        var bc = go.AddComponent<BoxCollider>();
        bc.size = size;
    }
}
