// Procedural portal overlay mesh. Vertex lattice on the frame plane, z = 0.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalGrid
{
    // (cells+1)^2 vertices on the plane z = 0, x across width, y across height, centred on origin, row-major.
    public static Vector2[] Vertices(float width, float height, int cells)
    {
        if (cells < 1) throw new ArgumentOutOfRangeException(nameof(cells));
        int n = cells + 1;
        var v = new Vector2[n * n];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                v[j * n + i] = new Vector2(((float)i / cells - 0.5f) * width, ((float)j / cells - 0.5f) * height);
        return v;
    }

    // cells*cells quads as 2 triangles (6 indices) each, indexing the Vertices layout.
    public static int[] Triangles(int cells)
    {
        if (cells < 1) throw new ArgumentOutOfRangeException(nameof(cells));
        int n = cells + 1;
        var t = new int[cells * cells * 6];
        int k = 0;
        for (int j = 0; j < cells; j++)
            for (int i = 0; i < cells; i++)
            {
                // a is a cell's lower-left vertex, b its right neighbour, c the one above, d
                // above-right.
                int a = j * n + i, b = a + 1, c = a + n, d = c + 1;
                // One winding only, unlike PortalBox's double-sided patches.
                t[k++] = a; t[k++] = b; t[k++] = c;
                t[k++] = b; t[k++] = d; t[k++] = c;
            }
        return t;
    }

    // A rim: four vertices at the outer rectangle, four at the inner hole.
    public static Vector2[] RingVertices(float outerW, float outerH, float innerW, float innerH)
    {
        static Vector2[] Rect(float w, float h) => new[]
        {
            new Vector2(-w / 2, -h / 2), new Vector2(w / 2, -h / 2), new Vector2(w / 2, h / 2), new Vector2(-w / 2, h / 2)
        };
        var o = Rect(outerW, outerH);
        var i = Rect(innerW, innerH);
        // Outer corners are 0-3 and inner corners 4-7, in the same corner order. RingTriangles
        // indexes them by that layout.
        return new[] { o[0], o[1], o[2], o[3], i[0], i[1], i[2], i[3] };
    }

    public static int[] RingTriangles()
    {
        var t = new int[24];
        int k = 0;
        for (int s = 0; s < 4; s++)
        {
            // Side s joins outer edge s→s+1 to the matching inner edge. 4 quads × 6 indices = 24.
            int a = s, b = (s + 1) % 4, c = 4 + s, d = 4 + (s + 1) % 4;
            t[k++] = a; t[k++] = b; t[k++] = d;
            t[k++] = a; t[k++] = d; t[k++] = c;
        }
        return t;
    }
}
