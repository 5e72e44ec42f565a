/*
 * Parse splits text into lines and whitespace tokens, gathers v and vt entries, tracks the current
 * material, object and group names, and turns each f line into fan triangles stored as flat
 * per-corner entries in four parallel lists. ParseMtl builds a name-keyed dictionary and fills Kd
 * and map_Kd on the most recent newmtl. Numbers parse with the invariant culture, so malformed
 * ones throw. A corner whose vertex is out of range throws FormatException, while a missing UV
 * becomes zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace PortalGun.Core;

/// <summary>One material from a .mtl: base colour and, when present, the diffuse texture's file
/// name.</summary>
public sealed class MtlMaterial
{
    public string Name;
    /// <summary>
    /// White unless a Kd line follows.
    /// </summary>
    public Vector3 Kd = Vector3.One;
    public string MapKd;
}

/// <summary>
/// A Wavefront OBJ + MTL reader scoped to what the viewmodel renderer needs: triangulated corners
/// in mesh-local space, UVs, and the material and object each corner belongs to. Indexed faces do
/// not survive the trip — there is one entry per corner.
///
/// Quads and n-gons are fanned, which is wrong for a concave polygon.
/// </summary>
public sealed class ObjMesh
{
    /// <summary>One corner per vertex the renderer will submit.</summary>
    public int CornerCount => Positions.Count;

    /// <summary>
    /// Every face adds whole triangles, so Positions.Count is always a multiple of three.
    /// </summary>
    public int TriangleCount => Positions.Count / 3;

    /// <summary>
    /// The four lists are parallel: entry k in each describes the same corner.
    /// </summary>
    public readonly List<Vector3> Positions = new List<Vector3>();
    public readonly List<Vector2> Uvs = new List<Vector2>();
    public readonly List<string> Materials = new List<string>();
    public readonly List<string> Objects = new List<string>();

    public static ObjMesh Parse(string text)
    {
        var mesh = new ObjMesh();
        var vs = new List<Vector3>();
        var vts = new List<Vector2>();
        // These names carry across lines until reassigned; the object name wins over the group
        // name.
        string mat = null, obj = null, grp = null;
        var fan = new List<(int v, int vt)>();

        foreach (string raw in Lines(text))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // An empty separator array splits on whitespace; the trimmed line is non-empty, so
            // t[0] exists.
            string[] t = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                // Lines with too few components are skipped, and any extra component is ignored.
                case "v": if (t.Length >= 4) vs.Add(new Vector3(F(t[1]), F(t[2]), F(t[3]))); break;
                case "vt":
                    if (t.Length >= 3) vts.Add(new Vector2(F(t[1]), F(t[2])));
                    else if (t.Length == 2) vts.Add(new Vector2(F(t[1]), 0f));
                    break;
                // Rest keeps the whole remainder of the line, inner spaces included.
                case "usemtl": mat = Rest(line, "usemtl"); break;
                case "o": obj = Rest(line, "o"); break;
                case "g": grp = Rest(line, "g"); break;
                case "f":
                    fan.Clear();
                    // Indices resolve against the counts read so far, so a negative index counts
                    // back from the latest entry.
                    for (int i = 1; i < t.Length; i++) fan.Add(ParseCorner(t[i], vs.Count, vts.Count));
                    // n corners give n - 2 triangles (0, i, i + 1); a pentagon gives three, and
                    // fewer than three corners give none.
                    for (int i = 1; i + 1 < fan.Count; i++)
                    {
                        mesh.AddCorner(vs, vts, fan[0], mat, obj ?? grp);
                        mesh.AddCorner(vs, vts, fan[i], mat, obj ?? grp);
                        mesh.AddCorner(vs, vts, fan[i + 1], mat, obj ?? grp);
                    }
                    break;
            }
        }
        return mesh;
    }

    public static Dictionary<string, MtlMaterial> ParseMtl(string text)
    {
        var m = new Dictionary<string, MtlMaterial>(StringComparer.Ordinal);
        MtlMaterial cur = null;
        foreach (string raw in Lines(text))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] t = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                // A repeated name replaces the earlier entry; names compare case-sensitively.
                case "newmtl": cur = new MtlMaterial { Name = Rest(line, "newmtl") }; m[cur.Name] = cur; break;
                case "Kd": if (cur != null && t.Length >= 4) cur.Kd = new Vector3(F(t[1]), F(t[2]), F(t[3])); break;
                case "map_Kd":
                    // Options may precede the name (-s 1 1 1); the name is last.
                    if (cur != null) cur.MapKd = t[t.Length - 1];
                    break;
            }
        }
        return m;
    }

    private void AddCorner(List<Vector3> v, List<Vector2> vt, (int v, int vt) c, string mat, string obj)
    {
        if (c.v < 0 || c.v >= v.Count) throw new FormatException("OBJ face references a missing vertex");
        Positions.Add(v[c.v]);
        Uvs.Add(c.vt >= 0 && c.vt < vt.Count ? vt[c.vt] : Vector2.Zero);
        Materials.Add(mat);
        Objects.Add(obj);
    }

    private static (int v, int vt) ParseCorner(string s, int vCount, int vtCount)
    {
        string[] p = s.Split('/');
        int v = Resolve(p[0], vCount);
        // For v//vn the texture part is empty and becomes -1; any normal part is ignored.
        int vt = p.Length > 1 && p[1].Length > 0 ? Resolve(p[1], vtCount) : -1;
        return (v, vt);
    }

    private static int Resolve(string s, int count)
    {
        int i = int.Parse(s, CultureInfo.InvariantCulture);
        // Positive indices are 1-based; negative ones are relative, so with count 10, "-2" gives
        // 8. Zero gives -1, which AddCorner rejects for a vertex.
        return i >= 0 ? i - 1 : count + i;
    }

    private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    private static string Rest(string line, string key) => line.Substring(key.Length).Trim();

    /// <summary>
    /// Splits on '\n' only and skips empty segments; a trailing '\r' is removed later by Trim.
    /// </summary>
    private static IEnumerable<string> Lines(string text)
    {
        int start = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == '\n')
            {
                if (i > start) yield return text.Substring(start, i - start);
                start = i + 1;
            }
        }
    }
}
