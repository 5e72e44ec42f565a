// The oval look: the rectangle grid pulled onto its ellipse, the rim ring, the grab chamfer and the open ease.
// Portal-local 2D (x across, y up), no Unity.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalShapes
{
    // Radially maps a point of the width × height rectangle onto the inscribed ellipse: the centre stays put,
    // each concentric rectangle lands on a concentric ellipse, the border on the ellipse itself.
    public static Vector2 ToEllipse(Vector2 p, float width, float height)
    {
        if (width <= 0f || height <= 0f) return p;
        float qx = p.X * 2f / width, qy = p.Y * 2f / height;
        float len = MathF.Sqrt(qx * qx + qy * qy);
        if (len < 1e-6f) return p;
        // Square radius over round radius: 1 on the axes, 1/√2 on the diagonals.
        float k = MathF.Max(MathF.Abs(qx), MathF.Abs(qy)) / len;
        return new Vector2(p.X * k, p.Y * k);
    }

    // 2n vertices at angles 2πi/n: the outer edge (the ellipse grown by `border`) for i < n, the ellipse for n + i.
    public static Vector2[] EllipseRing(float width, float height, float border, int n)
    {
        var v = new Vector2[2 * n];
        float hw = width * 0.5f, hh = height * 0.5f;
        for (int i = 0; i < n; i++)
        {
            float a = 2f * MathF.PI * i / n, c = MathF.Cos(a), s = MathF.Sin(a);
            v[i] = new Vector2((hw + border) * c, (hh + border) * s);
            v[n + i] = new Vector2(hw * c, hh * s);
        }
        return v;
    }

    // 6n indices joining each outer edge to its inner edge, wound like PortalGrid.RingTriangles.
    public static int[] EllipseRingTriangles(int n)
    {
        var t = new int[6 * n];
        int k = 0;
        for (int i = 0; i < n; i++)
        {
            int a = i, b = (i + 1) % n, c = n + i, d = n + (i + 1) % n;
            t[k++] = a; t[k++] = b; t[k++] = d;
            t[k++] = a; t[k++] = d; t[k++] = c;
        }
        return t;
    }

    // `segments` straight edges (start, end) of a polygon round the oval grown by `outset`, each edge tangent to
    // that ellipse. Vertices sit half a step off the axes, so with a multiple of four there is a flat bottom edge.
    public static (Vector2, Vector2)[] ChamferRing(float hw, float hh, float outset, int segments)
    {
        // Circumscribing: a circle's tangent polygon has its corners at 1/cos(π/n); the ellipse is its stretch.
        float grow = 1f / MathF.Cos(MathF.PI / segments);
        float rx = (hw + outset) * grow, ry = (hh + outset) * grow;
        var corners = new Vector2[segments];
        for (int i = 0; i < segments; i++)
        {
            float a = 2f * MathF.PI * (i + 0.5f) / segments;
            corners[i] = new Vector2(rx * MathF.Cos(a), ry * MathF.Sin(a));
        }
        var edges = new (Vector2, Vector2)[segments];
        for (int i = 0; i < segments; i++) edges[i] = (corners[i], corners[(i + 1) % segments]);
        return edges;
    }

    // The opening ease: 0 at elapsed 0, rising fast and settling on 1 at openTime (cubic ease-out).
    public static float OpenScale(float elapsed, float openTime)
    {
        if (openTime <= 0f) return 1f;
        float u = 1f - Math.Clamp(elapsed / openTime, 0f, 1f);
        return 1f - u * u * u;
    }

    // The rim's radial wobble at an angle round the ring: two travelling waves, whole numbers of them round the
    // ring so it closes, never beyond ±amp.
    public static float Wobble(float angle, float time, float amp) =>
        amp * (0.6f * MathF.Sin(3f * angle + 2.3f * time) + 0.4f * MathF.Sin(5f * angle - 3.1f * time));
}
