using System.Collections.Generic;
using BepInEx.Logging;
using PortalGun.Core;
using UnityEngine;
using Net = System.Numerics;
using Rendering = UnityEngine.Rendering;

namespace PortalGun.Game.Art;

/// <summary>
/// Builds the held-gun world model from gun_model.obj and installs it on the item prefab's mesh
/// renderer. Appearance comes from a single atlas: one palette block per material, the model
/// texture's gradient strip, and a tintable glow block. The item's collider is refit to the model.
/// </summary>
internal static class GunWorldModel
{
    private const int AtlasSize = 64;
    // The model's claw axis is steered onto a direction this many degrees from +X toward +Y.
    private const float BagAngleDeg = 40f;

    private static Texture2D _atlas;
    private static ModelAtlas _layout;
    private static Color32[] _glowBlock;

    /// <summary>
    /// Builds and installs the mesh. Returns a summary for the plugin's one-line log, or null
    /// when the model files or the donor renderer are missing (donor model stays in place).
    /// </summary>
    public static string Build(
        GameObject itemTemplate,
        float length,
        Vector3 euler,
        Vector3 upDirection,
        Color glow,
        ManualLogSource log)
    {
        var objText = PortalArt.LoadText("gun_model.obj");
        var mtlText = PortalArt.LoadText("gun_model.mtl");
        if (objText is null || mtlText is null) return null;

        var renderer = itemTemplate.GetComponent<MeshRenderer>();
        if (renderer == null)
        {
            // Item prefab renders its mesh on a child object.
            foreach (var mr in itemTemplate.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Searches inactive children too. The first renderer whose name lacks "Drill" is
                // used.
                if (!mr.name.Contains("Drill"))
                {
                    renderer = mr;
                    break;
                }
            }
        }
        var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
        if (renderer == null || filter == null || filter.sharedMesh == null)
        {
            log.LogWarning("PortalGun art: donor mesh renderer not found; keeping donor model");
            return null;
        }

        // --- Parse OBJ into per-corner flat vertices ---
        var obj = ObjMesh.Parse(objText);
        var mtl = ObjMesh.ParseMtl(mtlText);
        if (obj.CornerCount < 3)
        {
            log.LogWarning("PortalGun art: gun_model.obj has no faces; keeping donor model");
            return null;
        }

        var matIndex = new Dictionary<string, int>();
        var mats = new List<string>();
        for (var c = 0; c < obj.CornerCount; c++)
        {
            var m = obj.Materials[c] ?? "";
            if (!matIndex.ContainsKey(m))
            {
                matIndex[m] = mats.Count;
                mats.Add(m);
            }
        }
        // Glow faces are detected by object name. If their material is also used outside glow
        // objects, the glow tint is disabled so it doesn't recolour other geometry.
        string glowMatKey = null;
        // The first corner whose object name contains "glow" decides the glow material. A null
        // material compares as "".
        for (var c = 0; c < obj.CornerCount && glowMatKey == null; c++)
        {
            if (obj.Objects[c] != null && obj.Objects[c].IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0)
                glowMatKey = obj.Materials[c] ?? "";
        }
        if (glowMatKey != null)
        {
            for (var c = 0; c < obj.CornerCount; c++)
            {
                if ((obj.Materials[c] ?? "") != glowMatKey) continue;
                // A corner with no object name counts as non-glow geometry.
                if (obj.Objects[c] == null
                    || obj.Objects[c].IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Shared material on non-glow geometry.
                    glowMatKey = null;
                    log.LogWarning("PortalGun art: glow material is shared with other objects; glow tint disabled");
                    break;
                }
            }
        }

        // --- Baked wear texture, sampled from the first mapped material ---
        string mapKd = null;
        // Only the first mapped material found in first-use order is baked. Every material with a
        // map_Kd samples this same gradient strip, and falls back to its palette block when no
        // texture loaded.
        foreach (var id in mats)
            if (mtl.TryGetValue(id, out var m) && m.MapKd != null) { mapKd = m.MapKd; break; }
        var srcTex = mapKd != null ? PortalArt.LoadTexture(mapKd) : null;

        // --- Atlas: palette blocks + texture gradient ---
        var layout = new ModelAtlas(AtlasSize, mats.Count, 8);
        var pixels = new Color32[AtlasSize * AtlasSize];
        for (var m = 0; m < mats.Count; m++)
        {
            // A material missing from the .mtl gets a white block.
            var kd = mtl.TryGetValue(mats[m], out var mat) ? mat.Kd : Net.Vector3.One;
            var px = new Color32(ToByte(kd.X), ToByte(kd.Y), ToByte(kd.Z), 255);
            var (ox, oy) = layout.PaletteOrigin(m);
            for (var y = 0; y < layout.Block; y++)
                for (var x = 0; x < layout.Block; x++)
                    pixels[(oy + y) * AtlasSize + ox + x] = px;
        }
        var (gx, gy, gw, gh) = layout.GradientRect;
        for (var y = 0; y < gh; y++)
        {
            for (var x = 0; x < gw; x++)
            {
                // Samples are taken at texel centres, (x + 0.5) / gw. Without a texture the strip
                // is plain grey.
                var col = srcTex != null
                    ? srcTex.GetPixelBilinear((x + 0.5f) / gw, (y + 0.5f) / gh)
                    : Color.gray;
                pixels[(gy + y) * AtlasSize + gx + x] = col;
            }
        }

        // --- Build corners in the renderer's local frame ---
        // OBJ millimetres to metres with X mirrored, oriented, scaled to 'length', recentered,
        // then brought into the renderer's frame relative to the item root.
        var positions = new Vector3[obj.CornerCount];
        for (var c = 0; c < obj.CornerCount; c++)
        {
            var p = obj.Positions[c];
            // Mirroring X flips handedness, so the triangle winding is reversed when the index
            // list is built. Example: a corner at (10, 20, 30) mm becomes (-0.01, 0.02, 0.03) m.
            positions[c] = new Vector3(-p.X, p.Y, p.Z) * 0.001f;
        }
        var pre = BoundsOf(positions);

        // Auto-orientation: the claw axis from the grabber and shell centroids, the glow side from
        // the glow objects' centroid relative to the whole model.
        var all = Vector3.zero;
        var grabSum = Vector3.zero;
        var shellSum = Vector3.zero;
        var glowSum = Vector3.zero;
        var grabCount = 0;
        var shellCount = 0;
        var glowCount = 0;
        for (var c = 0; c < obj.CornerCount; c++)
        {
            all += positions[c];
            var name = obj.Objects[c] ?? "";
            if (name.IndexOf("Grabber", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                grabSum += positions[c];
                grabCount++;
            }
            else if (name.IndexOf("Shell", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                shellSum += positions[c];
                shellCount++;
            }
            if (name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                glowSum += positions[c];
                glowCount++;
            }
        }
        // CornerCount is at least 3 here because of the earlier face check, so the division is
        // defined.
        all /= obj.CornerCount;
        Vector3 gripAxis;
        string clawAxisSource;
        if (grabCount > 0 && shellCount > 0)
        {
            gripAxis = grabSum / grabCount - shellSum / shellCount;
            clawAxisSource = "claw-shell centroids";
        }
        else
        {
            gripAxis = LongestAxisVector(pre.size);
            clawAxisSource = "longest axis (grabber/shell objects not found)";
        }
        // The grabber and shell centroids can coincide. Normalizing a zero vector would leave the
        // steer rotation undefined.
        if (gripAxis.sqrMagnitude < 1e-12f)
            gripAxis = Vector3.up;
        gripAxis.Normalize();
        var glowUp = glowCount > 0 ? glowSum / glowCount - all : Vector3.zero;
        // Removes the claw-axis component so glowUp is perpendicular to gripAxis. LookRotation
        // needs an up vector that is not parallel to its forward.
        glowUp -= gripAxis * Vector3.Dot(glowUp, gripAxis);
        var glowSideSource = "glow centroid";
        // The threshold is 5% of the largest pre-rotation extent. For a 0.2 m model, a glow offset
        // under 0.01 m from the claw axis counts as unusable.
        if (glowUp.magnitude < 0.05f * Mathf.Max(pre.size.x, Mathf.Max(pre.size.y, pre.size.z)))
        {
            // Glow centroid too close to the claw axis (or no glow objects): use the model's
            // thinnest axis, made perpendicular to the claw axis.
            var s = pre.size;
            var thin = s.x <= s.y && s.x <= s.z ? Vector3.right : s.y <= s.z ? Vector3.up : Vector3.forward;
            glowUp = thin - gripAxis * Vector3.Dot(thin, gripAxis);
            // The thinnest axis can be parallel to the claw axis, leaving nothing after the
            // projection. A cross product with up, or with right when up is parallel, then gives a
            // perpendicular.
            if (glowUp.sqrMagnitude < 1e-8f)
                glowUp = Vector3.Cross(gripAxis, Vector3.up).sqrMagnitude > 1e-8f
                    ? Vector3.Cross(gripAxis, Vector3.up)
                    : Vector3.Cross(gripAxis, Vector3.right);
            glowSideSource = "thinnest axis (glow centroid on the long axis)";
        }
        glowUp.Normalize();
        var bagDir = new Vector3(Mathf.Cos(BagAngleDeg * Mathf.Deg2Rad), Mathf.Sin(BagAngleDeg * Mathf.Deg2Rad), 0f);
        // Steer = rotation T with T*gripAxis = bagDir and the glow side mapped onto -Z's up frame;
        // then the item's up direction and authored euler are applied.
        var steer = Quaternion.LookRotation(bagDir, new Vector3(0f, 0f, -1f)) * Quaternion.Inverse(Quaternion.LookRotation(gripAxis, glowUp));
        var rot = Quaternion.Inverse(Quaternion.LookRotation(upDirection.sqrMagnitude > 1e-6f ? upDirection : Vector3.up))
            * Quaternion.Euler(euler) * steer;
        for (var c = 0; c < obj.CornerCount; c++)
            positions[c] = rot * positions[c];

        var post = BoundsOf(positions);
        var longest = Mathf.Max(post.size.x, Mathf.Max(post.size.y, post.size.z));
        // Only reached when all corners coincide after rotation.
        if (longest <= 1e-6f) throw new System.InvalidOperationException("degenerate gun model");
        // Example: longest rotated extent 0.25 m with length 0.5 gives scale 2.
        var scale = length / longest;
        var center = post.center;
        // The renderer's transform may carry its own scale and rotation; undo them so the model
        // ends up with the requested size relative to the item root.
        var rt = renderer.transform;
        var unityScale = rt.lossyScale;
        var parentSpaceRotation = Quaternion.Inverse(Quaternion.Inverse(itemTemplate.transform.rotation) * rt.rotation);
        // SafeScale drops the sign and treats axes under 1e-4 as 1. A mirrored renderer scale is
        // therefore not undone here.
        var invScale = new Vector3(1f / SafeScale(unityScale.x), 1f / SafeScale(unityScale.y), 1f / SafeScale(unityScale.z));
        for (var c = 0; c < obj.CornerCount; c++)
            positions[c] = Vector3.Scale(parentSpaceRotation * ((positions[c] - center) * scale), invScale);

        log.LogInfo(
            $"PortalGun art: orientation: axis from {clawAxisSource}, glow side from {glowSideSource}; " +
            $"model claw dir {gripAxis:0.##} glow dir {glowUp:0.##}; item upDirection {upDirection:0.##}; " +
            $"baked rotation euler {rot.eulerAngles:0.#}; renderer-vs-root euler {Quaternion.Inverse(parentSpaceRotation).eulerAngles:0.#}; " +
            $"length {length:0.###} m; bag angle {BagAngleDeg}");

        // --- UVs into the atlas ---
        var uvs = new UnityEngine.Vector2[obj.CornerCount];
        for (var c = 0; c < obj.CornerCount; c++)
        {
            var m = obj.Materials[c] ?? "";
            var u = mtl.TryGetValue(m, out var mat) && mat.MapKd != null && srcTex != null
                ? layout.GradientUv(obj.Uvs[c])
                : layout.PaletteUv(matIndex[m]);
            uvs[c] = new UnityEngine.Vector2(u.X, u.Y);
        }

        // --- Mesh (unindexed, winding flipped for the mirror) ---
        var tris = new int[obj.CornerCount];
        for (var t = 0; t < obj.CornerCount; t += 3)
        {
            // Corners 1 and 2 are swapped to undo the X mirror's winding flip. Without this, faces
            // point inward after RecalculateNormals and get culled.
            tris[t] = t;
            tris[t + 1] = t + 2;
            tris[t + 2] = t + 1;
        }
        var newMesh = new Mesh { name = "PortalGun_WorldModel" };
        // Every corner is its own vertex, so the vertex count equals CornerCount. Above 65000 the
        // 16-bit index limit of 65535 is near, so 32-bit indices are used.
        if (obj.CornerCount > 65000) newMesh.indexFormat = Rendering.IndexFormat.UInt32;
        newMesh.vertices = positions;
        newMesh.uv = uvs;
        newMesh.SetTriangles(tris, 0);
        // Corners are not shared, so every face gets its own flat normal.
        newMesh.RecalculateNormals();
        newMesh.RecalculateBounds();

        // --- Atlas alpha, resolved against the donor's MAT_GrapplePiton material and the config ---
        Material grappleMat = null;
        foreach (var m in renderer.sharedMaterials)
            if (m != null && m.name.StartsWith("MAT_GrapplePiton")) { grappleMat = m; break; }
        int alpha = ArtDiagnostics.ResolveAtlasAlpha(log, grappleMat, PortalGunArt.AtlasAlphaConfig);
        _atlasAlpha = (byte)alpha;
        // Every atlas pixel gets the resolved alpha. SetGlow reuses _atlasAlpha so the repainted
        // glow block matches.
        if (alpha != 255)
            for (var i = 0; i < pixels.Length; i++) pixels[i].a = _atlasAlpha;
        log.LogInfo($"art: atlas alpha {alpha} (config {PortalGunArt.AtlasAlphaConfig})");

        // --- Atlas texture ---
        var atlas = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, mipChain: false)
        {
            name = "PortalGun_Atlas",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        atlas.SetPixels32(pixels);
        atlas.Apply(updateMipmaps: false);

        _atlas = atlas;
        _layout = layout;
        _glowIndex = glowMatKey != null ? matIndex[glowMatKey] : -1;
        _glowBlock = new Color32[layout.Block * layout.Block];
        // Resetting the cached colour makes the following SetGlow repaint unless it is passed this
        // same value.
        _glowColor = new Color(-1, -1, -1);
        if (_glowIndex >= 0) SetGlow(glow);

        var oldMesh = filter.sharedMesh;
        // The donor arrays are captured before the swap for the diagnostics below.
        var oldMaterials = renderer.sharedMaterials;
        filter.sharedMesh = newMesh;
        // New material instance copied from the donor's grapple material, with the atlas as its
        // texture, so the shared donor material is left untouched.
        var current = renderer.sharedMaterials;
        if (current != null && current.Length > 0)
        {
            // When no grapple material is present, slot 0 is replaced.
            var grappleSlot = 0;
            for (var i = 0; i < current.Length; i++)
                if (current[i] != null && current[i].name.StartsWith("MAT_GrapplePiton")) { grappleSlot = i; break; }
            // A null slot leaves the renderer's materials unchanged.
            if (current[grappleSlot] != null)
            {
                // A new instance, so the donor's shared material keeps its texture.
                var mat = new Material(current[grappleSlot]) { name = "MAT_PortalGun" };
                mat.SetTexture("_MainTex", atlas);
                mat.mainTexture = atlas;
                current[grappleSlot] = mat;
                renderer.sharedMaterials = current;
            }
        }

        // Best-effort diagnostics of the donor and replacement meshes and materials.
        try
        {
            ArtDiagnostics.LogMesh(log, $"donor world mesh ({(oldMesh != null ? oldMesh.name : "null")})", oldMesh);
            ArtDiagnostics.LogHammerMesh(log);
            ArtDiagnostics.LogMesh(log, "ours", newMesh);
            var newMaterials = renderer.sharedMaterials;
            for (var i = 0; i < oldMaterials.Length; i++)
            {
                var m = oldMaterials[i];
                if (m == null) continue;
                if (m.name.StartsWith("MAT_GrapplePiton"))
                {
                    ArtDiagnostics.LogMaterial(log, $"donor base {m.name}", m, "_Shimmer");
                    if (i < newMaterials.Length && newMaterials[i] != null)
                        ArtDiagnostics.LogMaterial(log, $"ours base {newMaterials[i].name}", newMaterials[i], "_Shimmer");
                }
                else
                {
                    ArtDiagnostics.LogMaterial(log, $"slot{i}", m, null);
                }
            }
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"art: outline diagnostics failed: {ex.Message}");
        }

        // Hide the donor's drill parts.
        foreach (var mr in itemTemplate.GetComponentsInChildren<MeshRenderer>(true))
        {
            // The chosen renderer stays visible even if its name contains "Drill".
            if (mr == renderer) continue;
            if (mr.name.Contains("Drill")) mr.enabled = false;
        }

        // Collider: a compound of convex slabs along the model's long axis, or the box collider
        // refit to the model's bounds when that isn't possible.
        var box = itemTemplate.GetComponent<BoxCollider>()
            ?? itemTemplate.GetComponentInChildren<BoxCollider>(true);
        var compound = false;
        if (box != null)
        {
            try
            {
                compound = BuildCompoundCollider(
                    box, newMesh, rt, PortalGunArt.ColliderPieces, log);
            }
            catch (System.Exception ex)
            {
                log.LogWarning($"PortalGun art: compound collider failed, using box: {ex.Message}");
            }
        }
        if (box != null && !compound)
        {
            var b = newMesh.bounds;
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // hi starts at -MaxValue, so the first corner replaces both lo and hi.
            var hi = -lo;
            // All eight corners are transformed because the renderer and the box object may be
            // rotated relative to each other. The box is their axis-aligned hull in the box's
            // local space.
            for (var sx = -1; sx <= 1; sx += 2)
                for (var sy = -1; sy <= 1; sy += 2)
                    for (var sz = -1; sz <= 1; sz += 2)
                    {
                        var world = rt.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz)));
                        var local = box.transform.InverseTransformPoint(world);
                        lo = Vector3.Min(lo, local);
                        hi = Vector3.Max(hi, local);
                    }
            box.center = (lo + hi) * 0.5f;
            box.size = hi - lo;
        }

        var modelSize = newMesh.bounds.size;
        return $"{obj.CornerCount / 3} tris, size {modelSize.x * unityScale.x:0.###}x{modelSize.y * unityScale.y:0.###}x{modelSize.z * unityScale.z:0.###} m, "
            + $"glow={(_glowIndex >= 0 ? "yes" : "no")}, gradient={(srcTex != null ? "yes" : "no")}";
    }

    // Convex slabs along the longest axis: each window of the mesh is cut out with the mesh
    // slicer and becomes a convex MeshCollider on the box collider's object; the box is then removed.
    private static bool BuildCompoundCollider(
        BoxCollider box, Mesh mesh, Transform rt, int pieces, ManualLogSource log)
    {
        if (pieces <= 0)
        {
            log.LogInfo("PortalGun art: collider: ColliderPieces=0, keeping single box");
            return false;
        }
        var go = box.gameObject;
        // Slabs from an earlier build are removed first so a rebuild does not stack colliders.
        foreach (var old in go.GetComponents<MeshCollider>())
            if (old.sharedMesh != null && old.sharedMesh.name.StartsWith("PortalGun_ColliderSlab"))
                Object.DestroyImmediate(old);

        var verts = mesh.vertices;
        var tris = mesh.triangles;
        var extent = mesh.bounds.size;
        // On ties, X is preferred over Y, and Y over Z.
        var axis = extent.x >= extent.y && extent.x >= extent.z
            ? 0 : extent.y >= extent.z ? 1 : 2;
        var bounds = mesh.bounds;
        float min = bounds.min[axis],
              length = extent[axis];
        if (length <= 1e-6f) return false;

        var source = new SliceSource
        {
            Positions = System.Array.ConvertAll(verts, v => new Net.Vector3(v.x, v.y, v.z)),
            Submeshes = new[] { tris },
        };
        var normal = axis == 0 ? Net.Vector3.UnitX : axis == 1 ? Net.Vector3.UnitY : Net.Vector3.UnitZ;
        var slicer = new MeshSlicer();
        var above = new SliceOutput();
        var below = new SliceOutput();
        var slab = new SliceOutput();
        var chop = new SliceOutput();
        // Example: length 0.5 with 4 pieces gives 0.125-long windows, each widened by 0.01 at both
        // ends.
        var epsilon = 0.02f * length;   // 2% overlap between neighbouring slabs
        var report = new System.Text.StringBuilder();
        var made = 0;
        var seen = new HashSet<Vector3>();
        for (var p = 0; p < pieces; p++)
        {
            // Each window is cut out in two splits: at 'from', keeping 'above', then at 'to',
            // keeping 'slab'.
            var from = min + length * p / pieces - epsilon;
            var to = min + length * (p + 1) / pieces + epsilon;
            slicer.Split(source, normal, -from, above, below);
            // Fewer than 4 vertices cannot enclose a volume for a convex collider.
            if (above.Positions.Count < 4) continue;
            var window = new SliceSource
            {
                Positions = above.Positions.ToArray(),
                Submeshes = new[] { above.Submeshes[0].ToArray() },
            };
            slicer.Split(window, normal, -to, chop, slab);
            if (slab.Positions.Count < 4) continue;
            // Count distinct (rounded) vertices so degenerate slabs are skipped.
            seen.Clear();
            var local = new Vector3[slab.Positions.Count];
            var bb = default(Bounds);
            for (var i = 0; i < local.Length; i++)
            {
                var v = slab.Positions[i];
                // Renderer-local to the collider object's local space.
                var p2 = go.transform.InverseTransformPoint(rt.TransformPoint(new Vector3(v.X, v.Y, v.Z)));
                local[i] = p2;
                if (i == 0) bb = new Bounds(p2, Vector3.zero);
                else bb.Encapsulate(p2);
                // Rounding to 1e-5 merges the duplicated corners of the unindexed mesh before
                // counting distinct points.
                seen.Add(new Vector3(
                    Mathf.Round(p2.x * 100000), Mathf.Round(p2.y * 100000), Mathf.Round(p2.z * 100000)));
            }
            var s = bb.size;
            // Slabs that are flat or too few in distinct points are skipped. For scale, 1e-9 m³ is
            // a 1 mm cube.
            if (seen.Count < 4 || s.x * s.y * s.z < 1e-9f) continue;
            var slabMesh = new Mesh { name = "PortalGun_ColliderSlab" + p };
            if (local.Length > 65000) slabMesh.indexFormat = Rendering.IndexFormat.UInt32;
            slabMesh.vertices = local;
            slabMesh.SetTriangles(slab.Submeshes[0].ToArray(), 0);
            var col = go.AddComponent<MeshCollider>();
            col.convex = true;
            col.sharedMesh = slabMesh;
            // Physics material and trigger flag are copied so the slabs behave like the box they
            // replace.
            col.sharedMaterial = box.sharedMaterial;
            col.isTrigger = box.isTrigger;
            made++;
            report.Append($" [{p}: {local.Length}v {s.x:0.###}x{s.y:0.###}x{s.z:0.###}]");
        }
        if (made == 0)
        {
            log.LogWarning("PortalGun art: collider: no usable slabs, keeping box");
            return false;
        }
        // The box is removed only once at least one slab exists.
        Object.DestroyImmediate(box);
        log.LogInfo($"PortalGun art: collider: {made} convex pieces along axis {"XYZ"[axis]} ({length:0.###} m long), box removed;{report}");
        return true;
    }

    /// <summary>Repaints the glow material's palette block. Cheap no-op when unchanged.</summary>
    public static void SetGlow(Color c)
    {
        // This is a no-op before Build, when no glow material was found, or when the colour is
        // unchanged.
        if (_atlas == null || _glowIndex < 0 || c == _glowColor) return;
        _glowColor = c;
        var px = (Color32)c;
        px.a = _atlasAlpha;
        for (var i = 0; i < _glowBlock.Length; i++) _glowBlock[i] = px;
        var (ox, oy) = _layout.PaletteOrigin(_glowIndex);
        // Only the glow material's block is rewritten. Apply uploads the change without mipmaps.
        _atlas.SetPixels32(ox, oy, _layout.Block, _layout.Block, _glowBlock);
        _atlas.Apply(updateMipmaps: false);
    }

    /// <summary>
    /// Maps 0..1 to 0..255 with clamping, so 1.2 becomes 255 and -0.1 becomes 0.
    /// </summary>
    private static byte ToByte(float f) => (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255);
    // Absolute scale, with near-zero axes treated as 1.
    private static float SafeScale(float s) => Mathf.Abs(s) < 1e-4f ? 1f : Mathf.Abs(s);

    private static Vector3 LongestAxis(Vector3 s)
    {
        if (s.x >= s.y && s.x >= s.z) return Vector3.right;
        return s.y >= s.z ? Vector3.up : Vector3.forward;
    }
    private static Vector3 LongestAxisVector(Vector3 s) => LongestAxis(s);
    private static Bounds BoundsOf(Vector3[] p)
    {
        var b = new Bounds(p[0], Vector3.zero);
        for (var i = 1; i < p.Length; i++) b.Encapsulate(p[i]);
        return b;
    }

    private static int _glowIndex = -1;
    private static byte _atlasAlpha = 255;
    private static Color _glowColor = new(-1, -1, -1);
}
