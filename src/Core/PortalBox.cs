// The doorway's solid walls: back, left, right, bottom and top, five faces in all.
// The front is left open: it is the face the player walks through.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalBox
{
    // Every face gets a vertex grid: the back is cells x cells, the four sides have cells along their edge and
    // depthCells along the depth.
    public static (Vector3[] vertices, int[] triangles) Build(float width, float height, float depth, int cells, int depthCells)
    {
        // Thrown for either count below 1. The reported parameter name is cells even when
        // depthCells is at fault.
        if (cells < 1 || depthCells < 1) throw new ArgumentOutOfRangeException(nameof(cells));
        var v = new List<Vector3>();
        var t = new List<int>();
        float hw = width * 0.5f, hh = height * 0.5f;
        // Depth runs along -z, so the four sides span from the open front at z = 0 to the back at
        // z = -depth.
        var back = new Vector3(0, 0, -depth);
        // Each face gets its own vertices; shared edges are duplicated. Example: cells 4,
        // depthCells 2 gives 25 + 4·15 = 85 vertices.
        Patch(v, t, new Vector3(-hw, -hh, -depth), new Vector3(width, 0, 0), new Vector3(0, height, 0), cells, cells);       // back
        Patch(v, t, new Vector3(-hw, -hh, 0), new Vector3(0, height, 0), back, cells, depthCells);                           // left
        Patch(v, t, new Vector3(hw, -hh, 0), new Vector3(0, height, 0), back, cells, depthCells);                            // right
        Patch(v, t, new Vector3(-hw, -hh, 0), new Vector3(width, 0, 0), back, cells, depthCells);                            // bottom
        Patch(v, t, new Vector3(-hw, hh, 0), new Vector3(width, 0, 0), back, cells, depthCells);                             // top
        return (v.ToArray(), t.ToArray());
    }

    // A quad grid at origin + a * (s/na) + b * (t/nb); each cell is emitted in both windings, so the face
    // shows from either side.
    private static void Patch(List<Vector3> v, List<int> t, Vector3 origin, Vector3 a, Vector3 b, int na, int nb)
    {
        int start = v.Count, cols = na + 1;
        for (int j = 0; j <= nb; j++)
            for (int s = 0; s <= na; s++)
                v.Add(origin + a * (s / (float)na) + b * (j / (float)nb));
        for (int j = 0; j < nb; j++)
            for (int s = 0; s < na; s++)
            {
                // Row-major index within this patch, offset by the vertices of earlier patches.
                int i = start + j * cols + s;
                int right = i + 1, up = i + cols, upRight = up + 1;
                t.Add(i); t.Add(right); t.Add(up);
                t.Add(right); t.Add(upRight); t.Add(up);
                // Same two triangles with reversed winding, so every cell emits 4 triangles (12
                // indices).
                t.Add(i); t.Add(up); t.Add(right);
                t.Add(right); t.Add(up); t.Add(upRight);
            }
    }
}
