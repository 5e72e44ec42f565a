using System;

namespace PortalGun.Core;

/// <summary>
/// The floor pull-down: how far to drop a mark straddling a floor edge — downward only, no
/// hovering. A floor no higher than the bottom edge is the check; a higher one is a rim wall.
/// </summary>
public static class FloorSnap
{
    /// <summary>Drop to apply so the highest floor is exactly under the mark, or null when there is
    /// nothing to fix: no floor under it, a rim wall rising above the bottom edge, a floor sitting
    /// level with it, or a gap beyond <paramref name="maxDrop"/>.</summary>
    public static float? Drop(float bottomY, float[] floorYs, float maxDrop)
    {
        if (floorYs == null || floorYs.Length == 0 || maxDrop <= 0f) return null;
        float floor = float.NegativeInfinity;
        foreach (float y in floorYs)
        {
            // One floor more than 0.005 above the bottom edge, or a NaN height, cancels the whole
            // snap.
            if (float.IsNaN(y) || y > bottomY + 0.005f) return null;
            floor = MathF.Max(floor, y);
        }
        float drop = bottomY - floor;
        // Example: bottomY 1.0, floors {0.8, 0.9} and maxDrop 0.5 give 0.1. A drop under 0.005
        // counts as level.
        return drop < 0.005f || drop > maxDrop ? null : drop;
    }
}
