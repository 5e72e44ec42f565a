// The static half-extent overlap test between two portals.
// Pose only: two poses and two rectangle sizes. No Unity types.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalOverlap
{
    // True iff the destination rectangle overlaps the exit rectangle. Both planes face the same way (dot > 0.99),
    // the destination centre lies within 0.1 m of the exit plane, and the projected rectangles overlap on every axis.
    public static bool Overlaps(PortalFrame a, PortalSize sa, PortalFrame b, PortalSize sb)
    {
        // 0.99 is about 8°; facing opposite or at an angle never overlaps.
        if (Vector3.Dot(a.Forward, b.Forward) <= 0.99f) return false;
        var rel = b.Position - a.Position;
        // Only b's centre is tested against a's plane, not b's corners.
        if (MathF.Abs(Vector3.Dot(rel, a.Forward)) >= 0.1f) return false;

        var point2 = new Vector2(Vector3.Dot(rel, a.Right), Vector3.Dot(rel, a.Up));          // dest centre in exit local 2D
        var right2 = new Vector2(Vector3.Dot(b.Right, a.Right), Vector3.Dot(b.Right, a.Up)); // dest axes in exit local 2D
        var top2 = new Vector2(Vector3.Dot(b.Up, a.Right), Vector3.Dot(b.Up, a.Up));

        float hw = sa.Width * 0.5f, hh = sa.Height * 0.5f;         // exit half-extents
        float hw2 = sb.Width * 0.5f, hh2 = sb.Height * 0.5f;       // dest half-extents
        // Separating-axis test in a's plane, over the axes of both rectangles.
        var axes = new[] { new Vector2(1, 0), new Vector2(0, 1), right2, top2 };
        foreach (var n in axes)
        {
            float r1 = hw * MathF.Abs(n.X) + hh * MathF.Abs(n.Y);
            // right2 and top2 need not be unit. Both sides of the test scale by |n|, so the
            // comparison holds.
            float r2 = hw2 * MathF.Abs(Vector2.Dot(n, right2)) + hh2 * MathF.Abs(Vector2.Dot(n, top2));
            // >= means rectangles that only touch do not overlap.
            if (MathF.Abs(Vector2.Dot(n, point2)) >= r1 + r2) return false;
        }
        return true;
    }
}
