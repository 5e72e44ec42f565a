/*
 * Split classifies each triangle of a SliceSource by the signed distances of its corners, copies
 * whole triangles into the front or back SliceOutput, and cuts straddling ones into a triangle on
 * the lone vertex's side and a two-triangle quad on the other. The per-vertex maps _mapFront and
 * _mapBack make each uncut source vertex appear once per output. Cut vertices are never shared and
 * are appended fresh each time. Split resets both outputs first, so the same outputs can be reused
 * across calls; the maps live on the slicer instance and are reused too.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PortalGun.Core;

/// <summary>
/// Plain dense-array mesh the slicer consumes. Normals/tangents/uv0/uv1/colors may be
/// null when the source has none; <see cref="Submeshes"/> holds one triangle index array per
/// submesh.
/// </summary>
public sealed class SliceSource
{
    /// <summary>
    /// Positions sets the vertex count; every non-null attribute array is read at the same vertex
    /// indices, so it must be at least as long.
    /// </summary>
    public Vector3[] Positions;
    public Vector3[] Normals;
    public Vector4[] Tangents;
    public Vector2[] Uv0, Uv1;
    public Vector4[] Colors;
    /// <summary>
    /// Split reads whole triples only; trailing indices past a multiple of three are ignored.
    /// </summary>
    public int[][] Submeshes;
}

/// <summary>
/// Each attribute list grows in step with Positions, or stays empty when the source lacks that
/// attribute.
/// </summary>
public sealed class SliceOutput
{
    public readonly List<Vector3> Positions = new List<Vector3>();
    public readonly List<Vector3> Normals = new List<Vector3>();
    public readonly List<Vector4> Tangents = new List<Vector4>();
    public readonly List<Vector2> Uv0 = new List<Vector2>(), Uv1 = new List<Vector2>();
    public readonly List<Vector4> Colors = new List<Vector4>();
    public readonly List<List<int>> Submeshes = new List<List<int>>();

    public int TriangleCount
    {
        get { int n = 0; foreach (var s in Submeshes) n += s.Count / 3; return n; }
    }

    /// <summary>
    /// Grows Submeshes to submeshCount but never shrinks it, so lists left from a larger earlier
    /// source stay present, emptied.
    /// </summary>
    internal void Reset(int submeshCount)
    {
        Positions.Clear(); Normals.Clear(); Tangents.Clear(); Uv0.Clear(); Uv1.Clear(); Colors.Clear();
        while (Submeshes.Count < submeshCount) Submeshes.Add(new List<int>());
        for (int i = 0; i < Submeshes.Count; i++) Submeshes[i].Clear();
    }
}

/// <summary>
/// Splits one triangle mesh across a plane into two meshes, clipping by signed distance
/// <c>dot(n, p) + d</c> and lerping every vertex attribute the source carries. Pure geometry over
/// dense arrays.
/// </summary>
public sealed class MeshSlicer
{
    /// <summary>
    /// Source vertex index to index in the front output, or -1 before it is emitted; grown on
    /// demand and never shrunk.
    /// </summary>
    private int[] _mapFront = new int[0];
    private int[] _mapBack = new int[0];

    /// <summary>
    /// Split <paramref name="src"/> by the plane <c>dot(<paramref name="n"/>, p) + d = 0</c>;
    /// <paramref name="front"/> receives the positive side. Vertices on the plane land in front.
    /// </summary>
    public void Split(SliceSource src, Vector3 n, float d, SliceOutput front, SliceOutput back)
    {
        int subs = src.Submeshes.Length;
        front.Reset(subs); back.Reset(subs);
        int vc = src.Positions.Length;
        // Only the first vc entries are reset below; longer arrays from earlier calls keep stale
        // tail values that this call never reads.
        if (_mapFront.Length < vc) { _mapFront = new int[vc]; _mapBack = new int[vc]; }
        for (int i = 0; i < vc; i++) { _mapFront[i] = -1; _mapBack[i] = -1; }

        for (int s = 0; s < subs; s++)
        {
            var tris = src.Submeshes[s];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                float d0 = Vector3.Dot(n, src.Positions[i0]) + d;
                float d1 = Vector3.Dot(n, src.Positions[i1]) + d;
                float d2 = Vector3.Dot(n, src.Positions[i2]) + d;
                // Corners with a distance of exactly zero count as positive, which puts on-plane
                // vertices in front.
                int pos = (d0 >= 0 ? 1 : 0) + (d1 >= 0 ? 1 : 0) + (d2 >= 0 ? 1 : 0);
                if (pos == 3) { Copy(src, front, _mapFront, front.Submeshes[s], i0, i1, i2); continue; }
                if (pos == 0) { Copy(src, back, _mapBack, back.Submeshes[s], i0, i1, i2); continue; }

                // The lone vertex on the minority side is rotated to the lead slot, keeping winding.
                bool lonePositive = pos == 1;
                // pos 1 means one corner in front and two behind; pos 2 means the lone corner is
                // the single one behind. Example: d = (0.5, -0.2, -0.3) gives pos 1 with i0 as the
                // lone corner.
                bool lMatch = lonePositive ? d0 >= 0 : d0 < 0;
                bool mMatch = lonePositive ? d1 >= 0 : d1 < 0;
                int li, mi, xi; float lv, mv, xv;
                // Each choice is a cyclic rotation of (i0, i1, i2), which keeps the triangle's
                // winding.
                if (lMatch) { li = i0; mi = i1; xi = i2; lv = d0; mv = d1; xv = d2; }
                else if (mMatch) { li = i1; mi = i2; xi = i0; lv = d1; mv = d2; xv = d0; }
                else { li = i2; mi = i0; xi = i1; lv = d2; mv = d0; xv = d1; }

                var L = lonePositive ? front : back; int[] lMap = lonePositive ? _mapFront : _mapBack;
                var O = lonePositive ? back : front; int[] oMap = lonePositive ? _mapBack : _mapFront;
                // lv and the other value have opposite signs, so neither denominator is zero and t
                // stays in [0,1). Example: lv 0.5, mv -0.2 gives tL = 0.5 / 0.7 ≈ 0.714.
                float tL = lv / (lv - mv), tR = lv / (lv - xv);

                int l0 = Vert(src, L, lMap, li);
                int l1 = Cut(src, L, li, mi, tL);
                int l2 = Cut(src, L, li, xi, tR);
                var land = L.Submeshes[s]; land.Add(l0); land.Add(l1); land.Add(l2);

                int o0 = Vert(src, O, oMap, mi), o1 = Vert(src, O, oMap, xi);
                // The same t values are used again, so both outputs get identical seam positions,
                // though as separate vertices.
                int m0 = Cut(src, O, li, mi, tL), m1 = Cut(src, O, li, xi, tR);
                var other = O.Submeshes[s];
                other.Add(m0); other.Add(o0); other.Add(o1); // quad m0 o0 o1 m1
                // Second half of the quad, split along the m0 to o1 diagonal.
                other.Add(m0); other.Add(o1); other.Add(m1);
            }
        }
    }

    private static void Copy(SliceSource src, SliceOutput o, int[] map, List<int> sub, int i0, int i1, int i2)
    {
        sub.Add(Vert(src, o, map, i0));
        sub.Add(Vert(src, o, map, i1));
        sub.Add(Vert(src, o, map, i2));
    }

    /// <summary>
    /// Returns the output index already mapped for source vertex i, or appends that vertex with
    /// every attribute the source carries.
    /// </summary>
    private static int Vert(SliceSource src, SliceOutput o, int[] map, int i)
    {
        int j = map[i];
        if (j >= 0) return j;
        j = o.Positions.Count;
        map[i] = j;
        o.Positions.Add(src.Positions[i]);
        if (src.Normals != null) o.Normals.Add(src.Normals[i]);
        if (src.Tangents != null) o.Tangents.Add(src.Tangents[i]);
        if (src.Uv0 != null) o.Uv0.Add(src.Uv0[i]);
        if (src.Uv1 != null) o.Uv1.Add(src.Uv1[i]);
        if (src.Colors != null) o.Colors.Add(src.Colors[i]);
        return j;
    }

    /// <summary>
    /// Always appends; an edge shared by two straddling triangles therefore yields duplicate seam
    /// vertices.
    /// </summary>
    private static int Cut(SliceSource src, SliceOutput o, int a, int b, float t)
    {
        int j = o.Positions.Count;
        o.Positions.Add(Vector3.Lerp(src.Positions[a], src.Positions[b], t));
        // Renormalized after lerping; falls back to a's normal when the blend nearly cancels, as
        // with opposite normals at t 0.5.
        if (src.Normals != null) o.Normals.Add(SafeNormalize(Vector3.Lerp(src.Normals[a], src.Normals[b], t), src.Normals[a]));
        if (src.Tangents != null)
        {
            Vector4 ta = src.Tangents[a], tb = src.Tangents[b];
            var dir = SafeNormalize(Vector3.Lerp(new Vector3(ta.X, ta.Y, ta.Z), new Vector3(tb.X, tb.Y, tb.Z), t), new Vector3(ta.X, ta.Y, ta.Z));
            // The W component (handedness) is taken from endpoint a and not interpolated.
            o.Tangents.Add(new Vector4(dir, ta.W));
        }
        if (src.Uv0 != null) o.Uv0.Add(Vector2.Lerp(src.Uv0[a], src.Uv0[b], t));
        if (src.Uv1 != null) o.Uv1.Add(Vector2.Lerp(src.Uv1[a], src.Uv1[b], t));
        if (src.Colors != null) o.Colors.Add(Vector4.Lerp(src.Colors[a], src.Colors[b], t));
        return j;
    }

    private static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
    {
        float l = v.Length();
        return l > 1e-6f ? v / l : fallback;
    }
}
