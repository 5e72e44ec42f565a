using System;

namespace PortalGun.Core;

/// <summary>
/// Coverage of the aim indicator's ring arcs rasterised to a small alpha mask: a filled arc or an
/// outline arc, each from exact polar geometry with sub-pixel coverage.
/// </summary>
public static class IndicatorRaster
{
    public const int DefaultSize = 128;

    /// <summary>Inner radius of the arcs, in mask pixels.</summary>
    public const float InnerRadius = 50f;
    /// <summary>Outer radius of the arcs, in mask pixels.</summary>
    public const float OuterRadius = 62f;
    public const float OutlineThickness = 1.75f;

    /// <summary>Signed distance that is positive inside the annulus ∩ half-plane and negative
    /// outside, with |value| the perpendicular distance to the nearest boundary curve/segment.</summary>
    private static float SignedDistance(float px, float py, float inner, float outer,
        float sx, float sy, float ex, float ey)
    {
        float r = MathF.Sqrt(px * px + py * py);
        // Positive between the radii, measured to the nearer circle. Example: inner 50, outer 62
        // and r 56 give 6.
        float radial = Math.Min(r - inner, outer - r);
        // Half-plane through the centre bounding the arc sector, inward side signed positive.
        float dStart = sx * py - sy * px;
        float dEnd = px * ey - py * ex;
        return Math.Min(radial, Math.Min(dStart, dEnd));
    }

    private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

    /// <summary>Coverage in [0,1] over a square pixel grid.</summary>
    private static float[] Build(int size, float inner, float outer,
        float startDeg, float endDeg, float outlineThickness)
    {
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
        double a0 = startDeg * Math.PI / 180.0;
        double a1 = endDeg * Math.PI / 180.0;
        float sx = (float)Math.Cos(a0), sy = (float)Math.Sin(a0);
        float ex = (float)Math.Cos(a1), ey = (float)Math.Sin(a1);

        var mask = new float[size * size];
        // With DefaultSize 128, half is 64, so the outer radius 62 plus the half-pixel ramp fits
        // inside the mask. A smaller size clips the arc.
        float half = size / 2f;
        for (int py = 0; py < size; py++)
        for (int px = 0; px < size; px++)
        {
            // Pixel centre in indicator-centred coordinates (y down).
            float cx = (px + 0.5f) - half, cy = (py + 0.5f) - half;
            float dist = SignedDistance(cx, cy, inner, outer, sx, sy, ex, ey);
            // A pixel centre on the boundary gets 0.5, and coverage ramps over one pixel. Example:
            // dist 0.25 gives 0.75.
            float coverage = Clamp01(0.5f + dist);
            // With thickness 1.75, dist 1 keeps full coverage, dist 1.75 gives 0.5 and dist 2.25
            // or more gives 0, so the ring sits just inside the boundary.
            if (outlineThickness > 0f)
            {
                // Ring: band of width outlineThickness just inside the boundary.
                coverage *= Clamp01(0.5f + outlineThickness - dist);
            }
            mask[py * size + px] = coverage;
        }
        return mask;
    }

    /// <summary>The crisp filled arc: annular sector between two fixed radii, no outline ring.</summary>
    public static float[] Arc(int size, float innerRadius, float outerRadius,
        float startDeg, float endDeg) =>
        Build(size, innerRadius, outerRadius, startDeg, endDeg, 0f);

    /// <summary>The outline arc: a thin ring along the sector's boundary.</summary>
    public static float[] ArcOutline(int size, float innerRadius, float outerRadius,
        float startDeg, float endDeg, float thickness) =>
        Build(size, innerRadius, outerRadius, startDeg, endDeg, thickness);

    /// <summary>One mark → its mask (filled arc, or outline arc).</summary>
    public static float[] Compose(bool filled, int size, float startDeg, float endDeg) =>
        filled
            ? Arc(size, InnerRadius, OuterRadius, startDeg, endDeg)
            : ArcOutline(size, InnerRadius, OuterRadius, startDeg, endDeg, OutlineThickness);

    /// <summary>Start/end degrees for the given side (using math layout: 0 deg right, 90 deg down).</summary>
    public static void SideAngles(bool left, out float startDeg, out float endDeg)
    {
        // Left side: normal extends left (180°) ± 60° → (180 − 60) .. (180 + 60).
        // Right side: normal extends right (0°) ± 60° → (0 − 60) .. (0 + 60).
        if (left)
        {
            startDeg = 180f - 60f;
            endDeg = 180f + 60f;
        }
        else
        {
            // A negative start is fine, because only its cosine and sine are used.
            startDeg = -60f;
            endDeg = 60f;
        }
    }
}
