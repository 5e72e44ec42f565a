using System.Collections.Generic;
using PortalGun.Core;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace PortalGun.Game.Portals;

/// <summary>Temporary box colliders around a portal that keep carried props from slipping
/// past the portal window. A frame of four boxes surrounds the portal opening; host surfaces
/// found by short rays from the portal centre get a slab each, unless the surface is the very
/// backing of the portal. Where the hit lies at the other portal's plane, that portal gets a
/// frame instead. The boxes live under the portal view and are destroyed with the tunnel.</summary>
internal sealed class PropTunnel
{
    // Ray origin offset in front of the plane; also the base of the "at the plane" tolerance.
    private const float SlabRayFront = 0.1f;
    private const float FrameReach = 3f;
    private const float FrameDepth = 2f;
    private const float SlabSize = 4f;
    private const float SlabThickness = 0.5f;
    private const float RayRange = 3f;

    // Configured tunnel layer: -1 = use a free layer.
    public static int ConfiguredLayer = -1;
    // Layer of the tunnel boxes; it ignores the player, the player tunnel layer and itself.
    public static int Layer => _layer;
    /// <summary>
    /// -2 means not yet resolved; -1, no usable layer, is cached too and not retried.
    /// </summary>
    private static int _layer = -2;                // -2 = unresolved

    private static readonly PropTunnel[] Tunnels = { new(PortalId.A), new(PortalId.B) };

    // Per portal: keeps the tunnel built for entities even when no prop needs it.
    public static readonly bool[] EntityNeeded = new bool[2];

    private static readonly RaycastHit[] _rayHits = new RaycastHit[16];

    private readonly PortalId _id;
    private GameObject _root;
    private PropTunnel(PortalId id) { _id = id; }

    public static PropTunnel Of(PortalId id) => Tunnels[(int)id];

    public bool Built => _root != null;

    private static int ResolveLayer(ENT_Player player)
    {
        if (_layer != -2) return _layer;
        int playerLayer = player.cCon.gameObject.layer;
        int tunnelLayer = PortalTunnel.TunnelLayer(player);
        int chosen = -1;
        // A configured layer outside 0-31 is ignored and a free layer is searched instead.
        if (ConfiguredLayer is >= 0 and <= 31) chosen = ConfiguredLayer;
        else for (int i = 8; i <= 31; i++)   // 0-7 are engine layers
        {
            if (i == tunnelLayer) continue;
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { chosen = i; break; }
        }
        // The tunnel layer must differ from the player's, or the boxes would block the player.
        if (chosen < 0 || chosen == playerLayer || chosen == tunnelLayer)
        {
            Plugin.Log.LogWarning($"Prop tunnel layer unavailable (chosen {chosen}, player layer {playerLayer}, player tunnel layer {tunnelLayer}); prop tunnel colliders stay on the host layer.");
            return _layer = -1;
        }
        // Starts from a layer colliding with everything, then removes player, self and player
        // tunnel contacts.
        for (int i = 0; i < 32; i++) Physics.IgnoreLayerCollision(chosen, i, false);
        Physics.IgnoreLayerCollision(chosen, playerLayer, true);
        Physics.IgnoreLayerCollision(chosen, chosen, true);
        if (tunnelLayer >= 0) Physics.IgnoreLayerCollision(chosen, tunnelLayer, true);
        Plugin.Log.LogInfo($"Prop tunnel colliders on layer {chosen} (player layer {playerLayer}, player tunnel layer {tunnelLayer})");
        return _layer = chosen;
    }

    /// <summary>Destroys the tunnels of both portals.</summary>
    public static void DestroyAll()
    {
        foreach (var t in Tunnels) t.Destroy();
    }

    public void Destroy()
    {
        if (_root == null) return;
        // Object.Destroy is deferred to the end of the frame; deactivating drops the boxes from
        // physics at once.
        _root.SetActive(false); // leaves the physics scene the same frame
        Object.Destroy(_root);
        _root = null;
    }

    public void EnsureBuilt(PortalView view, PortalFrame f, PortalSize size, ENT_Player player)
    {
        // Built once; a built tunnel is not refreshed when its portal moves, only destroyed and
        // rebuilt.
        if (_root != null || view == null || view.Host == null) return;
        int layer = ResolveLayer(player);
        // With no tunnel layer the boxes take the host's layer.
        _root = new GameObject("PortalGun_PropTunnel_" + _id)
        {
            layer = layer >= 0 ? layer : view.Host.gameObject.layer,
        };
        ProjectileTransit.RegisterTunnelRoot(_root);
        _root.transform.SetParent(view.transform, worldPositionStays: true);

        var hosts = new List<Collider> { view.Host };
        foreach (var extra in view.ExtraHosts)
            if (extra != null && !hosts.Contains(extra)) hosts.Add(extra);

        AddFrame(f, size);

        // The other portal may stand on the same host surface.
        PortalId other = _id == PortalId.A ? PortalId.B : PortalId.A;
        bool hasOther = PortalManager.TryGet(other, out _, out var otherSize, out var otherView)
                        && otherView != null;
        var otherFrame = hasOther ? otherView.LiveFrame() : default;
        bool otherBlock = false;
        var center = f.Position.ToU();
        var right = f.Right.ToU(); var up = f.Up.ToU(); var fwd = f.Forward.ToU();
        float halfW = size.Width * 0.5f, halfH = size.Height * 0.5f;
        var origin = center + fwd * SlabRayFront;
        int built = 0;
        foreach (var scan in new[] { up, -up, right, -right, fwd })
        {
            // Nearest hit first: the closer surface is the one next to the portal.
            if (!NearestSolid(origin, scan, (int)player.jumpMask, out var hit)) continue;
            // Only surfaces of this portal's own hosts receive a slab.
            if (!hosts.Contains(hit.collider)) continue;
            bool facingPlane = Vector3.Dot(hit.normal, fwd) > 0.9f;
            // Within 0.25 m (0.1 × 2.5) of the plane counts as on it.
            bool atPlane = Mathf.Abs(Vector3.Dot(hit.point - center, fwd)) < SlabRayFront * 2.5f;
            bool spans = Mathf.Abs(Vector3.Dot(hit.point - center, right)) <= halfW
                      && Mathf.Abs(Vector3.Dot(hit.point - center, up)) <= halfH;
            if (facingPlane && atPlane && spans) continue; // surface backing the very plane: leave free

            // Hit at the other portal's plane, near its window: frame that portal once
            // instead of placing a slab.
            if (hasOther)
            {
                var rel = hit.point - otherFrame.Position.ToU();
                bool relAtPlane = Mathf.Abs(Vector3.Dot(rel, otherFrame.Forward.ToU())) < SlabRayFront * 2.5f;
                bool relFacing = Vector3.Dot(hit.normal, otherFrame.Forward.ToU()) > 0.9f;
                // The other portal's window is widened by 2 m on each side for this test.
                bool relSpans = Mathf.Abs(Vector3.Dot(rel, otherFrame.Right.ToU())) < otherSize.Width * 0.5f + 2f
                             && Mathf.Abs(Vector3.Dot(rel, otherFrame.Up.ToU())) < otherSize.Height * 0.5f + 2f;
                if (relAtPlane && relFacing && relSpans)
                {
                    // The other portal gets at most one frame, however many rays land on it.
                    if (otherBlock) continue;
                    AddFrame(otherFrame, otherSize);
                    otherBlock = true;
                    built++;
                    continue;
                }
            }
            // Slab flush with the surface, behind it.
            AddBox(hit.point - hit.normal * (SlabThickness * 0.5f),
                   Quaternion.FromToRotation(Vector3.up, hit.normal), new Vector3(SlabSize, SlabThickness, SlabSize));
            built++;
        }

        if (PropTransit.DebugLog)
            Plugin.Log.LogInfo($"Prop tunnel {_id} built: {built} slab(s)");
    }

    private void AddFrame(PortalFrame f, PortalSize size)
    {
        float halfW = size.Width * 0.5f, halfH = size.Height * 0.5f;
        var pos = f.Position.ToU();
        var right = f.Right.ToU(); var up = f.Up.ToU(); var fwd = f.Forward.ToU();
        // Boxes are centred half their depth behind the plane, so each spans 0 to -2 m along the
        // normal.
        Vector3 Place(float x, float y) => pos + right * x + up * y - fwd * FrameDepth * 0.5f;
        var rot = Quaternion.LookRotation(fwd, up);
        // For a 1 × 2 m window the top and bottom boxes are 7 × 3 m and cover the corners; the
        // sides are 3 × 2 m.
        Vector3 span = new(size.Width + FrameReach * 2f, FrameReach, FrameDepth);
        Vector3 wall = new(FrameReach, size.Height, FrameDepth);
        AddBox(Place(0f, halfH + FrameReach * 0.5f), rot, span);
        AddBox(Place(0f, -halfH - FrameReach * 0.5f), rot, span);
        AddBox(Place(halfW + FrameReach * 0.5f, 0f), rot, wall);
        AddBox(Place(-halfW - FrameReach * 0.5f, 0f), rot, wall);
    }

    private static bool NearestSolid(Vector3 origin, Vector3 dir, int mask, out RaycastHit best)
    {
        best = default;
        // At most 16 hits per ray are considered.
        int n = Physics.RaycastNonAlloc(origin, dir, _rayHits, RayRange, mask, QueryTriggerInteraction.Ignore);
        float bestDist = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = _rayHits[i];
            if (h.collider == null || h.distance >= bestDist) continue;
            // Also skips the tunnel's own boxes, which are parented under the portal view.
            if (h.collider.GetComponentInParent<PortalView>() != null) continue;
            // Dynamic bodies are passed over; kinematic ones count as solid surfaces.
            if (h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;
            bestDist = h.distance; best = h;
        }
        return bestDist < float.MaxValue;
    }

    private void AddBox(Vector3 worldPos, Quaternion worldRot, Vector3 size)
    {
        var go = new GameObject("box") { layer = _root.layer };
        // Parented first, then given the world pose, so the passed world values hold.
        go.transform.SetParent(_root.transform, worldPositionStays: false);
        go.transform.SetPositionAndRotation(worldPos, worldRot);
        var bc = go.AddComponent<BoxCollider>();
        bc.size = size;
    }
}
