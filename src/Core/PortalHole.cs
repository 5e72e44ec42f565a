// The hole as geometry: which points of a plane fall inside the portal hole. No Unity.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalHole
{
    // Inside iff within planeTol of the plane and strictly inside the rectangle shrunk by `inset` on every side.
    public static bool Contains(PortalFrame f, PortalSize size, Vector3 point, float inset, float planeTol)
    {
        // Both bounds are strict, so an inset of at least half a side leaves nothing inside. The
        // plane tolerance applies on both sides.
        var rel = point - f.Position;
        return MathF.Abs(Vector3.Dot(rel, f.Forward)) <= planeTol
            && MathF.Abs(Vector3.Dot(rel, f.Right)) < size.Width / 2 - inset
            && MathF.Abs(Vector3.Dot(rel, f.Up)) < size.Height / 2 - inset;
    }
}
