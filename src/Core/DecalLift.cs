using System;
using System.Numerics;

namespace PortalGun.Core;

/// <summary>
/// Pure geometry for lifting a placed mark out of the surface it was placed on, so the renderer
/// composites it over that surface.
/// </summary>
public static class DecalLift
{
    /// <summary>
    /// Farthest front distance from <paramref name="origin"/> among the triangles whose parallel
    /// projection onto the front plane overlaps <paramref name="halfW"/> by
    /// <paramref name="halfH"/> around the centre — the surface patch a decal of that size covers.
    /// Triangles whose normal is less than <paramref name="minParallel"/> aligned with the front
    /// direction are side walls and skipped. 0 when nothing is kept.
    /// </summary>
    public static float MaxFront(Vector3[] worldVerts, int[] indices, Vector3 origin,
        Vector3 right, Vector3 up, Vector3 fwd, float halfW, float halfH,
        float minFront, float maxFront, float minParallel, out int kept)
    {
        kept = 0;
        // Starting at 0 means the result never drops below 0, even if every kept depth is
        // negative.
        float best = 0f;
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            Vector3 p0 = worldVerts[indices[i]], p1 = worldVerts[indices[i + 1]], p2 = worldVerts[indices[i + 2]];
            float d0 = Vector3.Dot(p0 - origin, fwd);
            float d1 = Vector3.Dot(p1 - origin, fwd);
            float d2 = Vector3.Dot(p2 - origin, fwd);
            // One corner outside (minFront, maxFront] drops the whole triangle.
            if (d0 <= minFront || d0 > maxFront || d1 <= minFront || d1 > maxFront || d2 <= minFront || d2 > maxFront) continue;

            Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
            float nl = n.Length();
            // The ratio is the cosine between the face normal and fwd, and Abs accepts either
            // winding. Example: minParallel 0.5 keeps faces within 60° of facing fwd.
            // Near-zero-area triangles are skipped.
            if (nl < 1e-9f || Math.Abs(Vector3.Dot(n, fwd)) / nl < minParallel) continue;

            Vector3 q0 = p0 - origin, q1 = p1 - origin, q2 = p2 - origin;
            float r0 = Vector3.Dot(q0, right), r1 = Vector3.Dot(q1, right), r2 = Vector3.Dot(q2, right);
            float u0 = Vector3.Dot(q0, up), u1 = Vector3.Dot(q1, up), u2 = Vector3.Dot(q2, up);
            // Bounding-box test in the right/up plane: a triangle whose box touches the rectangle
            // is kept even if the triangle itself misses it.
            if (Math.Max(r0, Math.Max(r1, r2)) < -halfW || Math.Min(r0, Math.Min(r1, r2)) > halfW
                || Math.Max(u0, Math.Max(u1, u2)) < -halfH || Math.Min(u0, Math.Min(u1, u2)) > halfH) continue;

            kept++;
            if (d0 > best) best = d0;
            if (d1 > best) best = d1;
            if (d2 > best) best = d2;
        }
        return best;
    }
}
