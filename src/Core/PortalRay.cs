// Ray maths through a portal: hitting the front face and carrying a ray through the pair. No Unity.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalRay
{
    // Ray against the portal's front face: the ray must start in front of the plane and travel into it; hit iff
    // 0 <= t <= maxDist and the hit point lies within the rectangle grown by `margin`.
    // Distance along the normalised dir to the hit, if any.
    public static bool TryHitFront(Vector3 origin, Vector3 dir, float maxDist, PortalFrame frame, PortalSize size,
                                   out float distance, float margin = 0f)
    {
        distance = 0f;
        // dir should be unit length for distance to be in world units; TryMapProbe normalises it.
        float nd = Vector3.Dot(dir, frame.Forward);
        if (nd >= -1e-6f) return false;                               // moving away from or parallel to the plane
        float depth = Vector3.Dot(origin - frame.Position, frame.Forward);
        // An origin exactly on the plane is accepted.
        if (depth < 0f) return false;                                 // starting behind the plane
        float t = -depth / nd;
        if (t < 0f || t > maxDist) return false;
        var p = origin + dir * t - frame.Position;
        // margin grows the rectangle; a negative margin shrinks it.
        if (MathF.Abs(Vector3.Dot(p, frame.Right)) > size.Width / 2 + margin ||
            MathF.Abs(Vector3.Dot(p, frame.Up)) > size.Height / 2 + margin) return false;
        distance = t;
        return true;
    }

    // A probe passing through entry: if the segment from..probeOrigin hits entry's front face, the probe is mapped
    // through the pair. Returns false, leaving the probe unchanged, otherwise.
    public static bool TryMapProbe(PortalFrame entry, PortalFrame exit, PortalSize size, Vector3 from,
                                   Vector3 probeOrigin, Vector3 probeDir, float margin,
                                   out Vector3 mappedOrigin, out Vector3 mappedDir)
    {
        mappedOrigin = probeOrigin;
        mappedDir = probeDir;
        var trajectory = probeOrigin - from;
        // Hits are limited to the segment from..probeOrigin.
        float maxDist = trajectory.Length();
        // A zero-length segment has no direction to test.
        if (maxDist < 1e-5f) return false;
        if (!TryHitFront(from, trajectory / maxDist, maxDist, entry, size, out _, margin)) return false;
        var transform = new PortalTransform(entry, exit);
        // The probe origin itself is mapped, not the hit point on entry.
        mappedOrigin = transform.TransformPoint(probeOrigin);
        mappedDir = Vector3.Normalize(transform.TransformDirection(probeDir));
        return true;
    }

    // Carries a point and direction through the transform.
    public static void Continue(PortalTransform t, Vector3 point, Vector3 dir, out Vector3 exitPoint, out Vector3 exitDir)
    {
        exitPoint = t.TransformPoint(point);
        // A zero dir gives NaN after normalising.
        exitDir = Vector3.Normalize(t.TransformDirection(dir));
    }
}
