/*
 * Logs what lies at a portal's rectangle when Enabled is set and a log is given: each active,
 * enabled renderer whose world bounds reach the rectangle (widened by Margin) within the band from
 * Behind to InFront along the surface normal, with its materials, components and depth. It then
 * casts five rays back at the wall through RunRays. For the logged renderers whose materials are
 * named as decals or graffiti, it dumps each such material once (DumpMat) and logs vertex depths
 * (LogMesh). The whole run, the ray stage and each renderer in the decal stage sit in their own
 * try/catch, so a failure becomes a warning and later stages still run. Output is capped at 40
 * renderer lines, 40 ray hits, 20 materials and 15 meshes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals;

internal static class DecalProbe
{
    /// <summary>
    /// Static field, so false until set; Run returns at once while it is false.
    /// </summary>
    public static bool Enabled;

    /// <summary>
    /// Caps both the renderer lines in Run and the hit lines across all rays in RunRays.
    /// </summary>
    private const int MaxLines = 40;
    /// <summary>
    /// World units added on each side of the half-width and half-height when deciding what counts
    /// as near the rectangle.
    /// </summary>
    private const float Margin = 0.5f;
    /// <summary>
    /// The band along the normal runs from Behind units behind the surface to InFront units in
    /// front of it.
    /// </summary>
    private const float Behind = 0.05f;
    private const float InFront = 0.3f;

    // Logs renderers overlapping the surface rectangle within the lift band — the geometry the portal renders
    // over. Includes layers the portal camera masks out (a decal layer you pass through renders nothing anyway),
    // so this also shows what the portal CAN see.
    public static void Run(PortalId id, PortalFrame frame, PortalSize size, PortalView view, float liftChosen, ManualLogSource log)
    {
        if (!Enabled || log == null)
        {
            return;
        }
        try
        {
            var position = NumericsConvert.ToU(frame.Position);
            var fwd = NumericsConvert.ToU(frame.Forward);
            var up = NumericsConvert.ToU(frame.Up);
            var right = NumericsConvert.ToU(frame.Right);
            var hw = size.Width * 0.5f;
            var hh = size.Height * 0.5f;
            // Midpoint of that band, (0.3 - 0.05) * 0.5 = 0.125 along fwd, used only as the seed
            // point. It lies inside the band, so the zero-size start adds nothing to the box.
            var center = position + fwd * ((InFront - Behind) * 0.5f);

            // Scan region: a box covering the quad extruded forward by the full lift band. Enormous renderers
            // (ground planes) fail the rect test on X/Y so this stays small.
            var box = new Bounds(center, Vector3.zero);
            // Bits of c pick a corner: bit 0 picks the side along right, bit 1 along up, and bit 2
            // Behind or InFront. For example, c = 5 gives x = +1, y = -1, z = InFront. The result
            // is world axis-aligned, so on a tilted wall it is looser than the extruded rectangle.
            for (var c = 0; c < 8; c++)
            {
                var x = (c & 1) == 0 ? -1f : 1f;
                var y = (c & 2) == 0 ? -1f : 1f;
                var z = (c & 4) == 0 ? -Behind : InFront;
                box.Encapsulate(position + right * (x * (hw + Margin)) + up * (y * (hh + Margin)) + fwd * z);
            }

            // Inactive objects are left out and no sort is asked for, so log order follows
            // whatever order Unity returns. Every call scans all renderers in the scene.
            var renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            var total = 0;
            var printed = 0;
            var list = new List<Renderer>();
            var sb = new StringBuilder();
            foreach (var r in renderers)
            {
                // The null test also catches destroyed Unity objects.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Don't log our own clones, our shot or the player.
                if (r.GetComponentInParent<PortalView>() != null || r.GetComponentInParent<PortalShot>() != null || r.GetComponentInParent<ENT_Player>() != null || r.gameObject.name.StartsWith("PortalGun"))
                {
                    continue;
                }

                var rb = r.bounds;
                // Cheap world-space rejection before the per-corner projection below.
                if (!rb.Intersects(box))
                {
                    continue;
                }

                // Extents in surface frame across all 8 corners: distances along normal, and in-rect coverage.
                var minD = float.MaxValue;
                var maxD = float.MinValue;
                var minX = float.MaxValue;
                var maxX = float.MinValue;
                var minY = float.MaxValue;
                var maxY = float.MinValue;
                var lo = rb.min;
                var hi = rb.max;
                // Projects the 8 corners of the renderer's world bounds onto the portal axes,
                // measured from position. This gives min and max depth along fwd and spans along
                // right and up.
                for (var c = 0; c < 8; c++)
                {
                    var corner = new Vector3((c & 1) == 0 ? lo.x : hi.x, (c & 2) == 0 ? lo.y : hi.y, (c & 4) == 0 ? lo.z : hi.z);
                    var d = corner - position;
                    var dd = Vector3.Dot(d, fwd);
                    var ddx = Vector3.Dot(d, right);
                    var ddy = Vector3.Dot(d, up);
                    if (dd < minD) minD = dd;
                    if (dd > maxD) maxD = dd;
                    if (ddx < minX) minX = ddx;
                    if (ddx > maxX) maxX = ddx;
                    if (ddy < minY) minY = ddy;
                    if (ddy > maxY) maxY = ddy;
                }

                // Finer test in the portal frame: drop the renderer if its projected span misses
                // the depth band or the margin-widened rectangle on any axis.
                if (maxD < -Behind || minD > InFront || maxX < -hw - Margin || minX > hw + Margin || maxY < -hh - Margin || minY > hh + Margin)
                {
                    continue;
                }

                // total counts every match, including those past the line cap; printed counts only
                // the logged ones.
                total++;
                if (printed >= MaxLines)
                {
                    continue;
                }
                printed++;

                // Overlap with the exact rectangle, without Margin. For example, hw = 1, minX =
                // 0.5 and maxX = 3 give min(3, 1) - max(0.5, -1) = 0.5.
                var overlapX = Mathf.Max(0f, Mathf.Min(maxX, hw) - Mathf.Max(minX, -hw));
                var overlapY = Mathf.Max(0f, Mathf.Min(maxY, hh) - Mathf.Max(minY, -hh));
                // Fraction of the portal area covered by the projected bounds, printed as a
                // percent. A zero-area portal gives 0 instead of dividing by zero.
                var rectCover = size.Width * size.Height > 0f ? (overlapX * overlapY) / (size.Width * size.Height) : 0f;

                var mats = r.sharedMaterials;
                sb.Clear();
                for (var m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    if (m > 0) sb.Append(" | ");
                    // Each material is written as name [shader] q=renderQueue, separated by " | ".
                    // A null slot is written as <null>, and a missing shader as ?.
                    sb.Append(mat == null ? "<null>" : $"{mat.name} [{(mat.shader != null ? mat.shader.name : "?")}] q={mat.renderQueue}");
                }

                // Everything else attached to the object — collider type and shader/URP components are the usual
                // tells for where a decal comes from (DecalProjector vs baked quad vs custom URP renderer feature).
                var comps = new List<string>();
                foreach (var c in r.GetComponents<Component>())
                {
                    if (c != null)
                    {
                        comps.Add(c.GetType().Name);
                    }
                }

                log.LogInfo(
                    $"decalprobe: {id} {GameDebug.Path(r.transform)} type={r.GetType().Name} layer={LayerMask.LayerToName(r.gameObject.layer)} " +
                    $"mats={sb} comps=[{string.Join(",", comps)}] collider={r.GetComponent<Collider>() != null} " +
                    $"dist=[{minD:F3},{maxD:F3}] rectCover={rectCover:P0}");
                // Only renderers that were actually logged go on to the decal stage.
                list.Add(r);
            }

            log.LogInfo($"decalprobe: {id} total={total} logged={printed} renderersScanned={renderers.Length} liftChosen={liftChosen:F3}");

            // Runs in its own try/catch, so a ray failure still lets the material and mesh dumps
            // below run.
            try
            {
                RunRays(id, position, fwd, right, up, hw, hh, view, log);
            }
            catch (Exception ex)
            {
                log.LogWarning("decalprobe: ray failed: " + ex.Message);
            }

            // One dump per distinct decal/graffiti material, plus vertex depths for the meshes that carry them.
            var dumped = new HashSet<int>();
            var matCount = 0;
            var meshCount = 0;
            foreach (var r in list)
            {
                try
                {
                    var mats = r.sharedMaterials;
                    var hasDecal = false;
                    for (var i = 0; i < mats.Length; i++)
                    {
                        var mat = mats[i];
                        if (mat == null || !IsDecalName(mat.name))
                        {
                            continue;
                        }
                        hasDecal = true;
                        // hasDecal was already set, so a renderer whose decal material is a
                        // repeat, or past the cap of 20, still gets its mesh logged.
                        if (matCount >= 20 || !dumped.Add(mat.GetInstanceID()))
                        {
                            continue;
                        }
                        matCount++;
                        DumpMat(mat, log);
                    }

                    if (hasDecal && meshCount < 15)
                    {
                        meshCount++;
                        LogMesh(r, position, fwd, right, up, hw, hh, log);
                    }
                }
                catch (Exception ex)
                {
                    log.LogWarning("decalprobe: decal part failed: " + ex.Message);
                }
            }
        }
        catch (Exception e)
        {
            log.LogWarning($"decalprobe: {id} failed: {e.Message}");
        }
    }

    /// <summary>
    /// Case-insensitive substring match; null or empty names are false.
    /// </summary>
    private static bool IsDecalName(string n)
    {
        return !string.IsNullOrEmpty(n) && (n.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("graffiti", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // Center + 4 inset rays starting in front of the portal, cast back along -fwd at the wall, against all
    // layers and triggers. Backfaces ON during the cast so colliders are hit from either side.
    private static void RunRays(PortalId id, Vector3 origin, Vector3 fwd, Vector3 right, Vector3 up, float hw, float hh, PortalView view, ManualLogSource log)
    {
        // Logs the view's host collider and path, or <null> when the view or its host is missing,
        // so hit lines can be matched against it.
        log.LogInfo($"decalprobe: ray host={(view != null && view.Host != null ? view.Host.name + " " + GameDebug.Path(view.Host.transform) : "<null>")} pos={origin:F3} fwd={fwd:F3}");
        // Centre ray plus four rays offset to 70% of the half-size along each axis. For example,
        // hw = 1 puts the ±R rays 0.7 units from the centre.
        var offsets = new (string Name, Vector3 O)[]
        {
            ("C", Vector3.zero),
            ("+R", right * (hw * 0.7f)),
            ("-R", -right * (hw * 0.7f)),
            ("+U", up * (hh * 0.7f)),
            ("-U", -up * (hh * 0.7f)),
        };
        // queriesHitBackfaces is global physics state, so its old value is kept and restored in
        // finally.
        var prevBackfaces = Physics.queriesHitBackfaces;
        var count = 0;
        try
        {
            Physics.queriesHitBackfaces = true;
            foreach (var o in offsets)
            {
                // Each ray starts 0.5 units in front and runs 1 unit back along -fwd, covering
                // from +0.5 to -0.5 about the surface. The mask ~0 is every layer, and triggers
                // are included.
                var hits = Physics.RaycastAll(origin + o.O + fwd * 0.5f, -fwd, 1f, ~0, QueryTriggerInteraction.Collide);
                // RaycastAll does not promise an order, so hits are sorted nearest first.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                if (hits.Length == 0)
                {
                    log.LogInfo($"decalprobe: ray {o.Name} no hits");
                    continue;
                }

                foreach (var h in hits)
                {
                    // count is shared across all five rays and counts null-collider hits too. Once
                    // it reaches 40, the method returns and the finally block still restores the
                    // flag.
                    if (count++ >= MaxLines)
                    {
                        return;
                    }
                    var c = h.collider;
                    if (c == null)
                    {
                        continue;
                    }
                    var hasRenderer = false;
                    // Checks the collider's object and its children for any enabled renderer.
                    foreach (var r in c.GetComponentsInChildren<Renderer>())
                    {
                        if (r != null && r.enabled)
                        {
                            hasRenderer = true;
                            break;
                        }
                    }
                    var hostFlag = view != null && c == view.Host;
                    var extraFlag = view != null && view.ExtraHosts.Contains(c);
                    // Signed depth of the hit along fwd from the surface point: positive is in
                    // front. n.fwd near 1 means the hit face points out of the wall.
                    var front = Vector3.Dot(h.point - origin, fwd);
                    log.LogInfo($"decalprobe: ray {o.Name} {c.name} {GameDebug.Path(c.transform)} type={c.GetType().Name} trig={c.isTrigger} " +
                        $"layer={LayerMask.LayerToName(c.gameObject.layer)} front={front:F4} n.fwd={Vector3.Dot(h.normal, fwd):F2} renderer={hasRenderer} host={hostFlag} extra={extraFlag}");
                }
            }
        }
        finally
        {
            Physics.queriesHitBackfaces = prevBackfaces;
        }
    }

    /// <summary>
    /// Logs queue, shader, pass count, RenderType and Queue tags, keywords, and the values of
    /// Float, Range and Int properties only. Colour, vector and texture properties are not written.
    /// </summary>
    private static void DumpMat(Material mat, ManualLogSource log)
    {
        var sb = new StringBuilder();
        var sh = mat.shader;
        sb.Append($"decalprobe: mat {mat.name} q={mat.renderQueue} shader={(sh != null ? sh.name : "?")} passes={mat.passCount} ");
        sb.Append($"RenderType={mat.GetTag("RenderType", false)} Queue={mat.GetTag("Queue", false)} kw=[{string.Join(",", mat.shaderKeywords)}] props:");
        if (sh != null)
        {
            var n = sh.GetPropertyCount();
            for (var i = 0; i < n; i++)
            {
                try
                {
                    var t = sh.GetPropertyType(i);
                    var pn = sh.GetPropertyName(i);
                    if (t == UnityEngine.Rendering.ShaderPropertyType.Float || t == UnityEngine.Rendering.ShaderPropertyType.Range)
                    {
                        sb.Append($" {pn}={mat.GetFloat(pn):G4}");
                    }
                    else if (t == UnityEngine.Rendering.ShaderPropertyType.Int)
                    {
                        sb.Append($" {pn}={mat.GetInteger(pn)}");
                    }
                }
                catch
                {
                    // Skip property types that don't support this getter.
                }
            }
        }

        log.LogInfo(sb.ToString());
    }

    /// <summary>
    /// Needs a MeshFilter with a CPU-readable mesh; otherwise it logs the reason and returns.
    /// Depths come from vertices moved to world space with the renderer's transform.
    /// </summary>
    private static void LogMesh(Renderer r, Vector3 origin, Vector3 fwd, Vector3 right, Vector3 up, float hw, float hh, ManualLogSource log)
    {
        var mf = r.GetComponent<MeshFilter>();
        var mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null)
        {
            log.LogInfo($"decalprobe: mesh {r.name} no MeshFilter/mesh");
            return;
        }
        if (!mesh.isReadable)
        {
            log.LogInfo($"decalprobe: mesh {r.name} mesh not readable");
            return;
        }
        var v = mesh.vertices;
        var t = r.transform;
        var fmin = float.MaxValue;
        var fmax = float.MinValue;
        var inRect = 0;
        foreach (var lp in v)
        {
            var d = t.TransformPoint(lp) - origin;
            // Uses the exact rectangle without Margin. Vertices outside it are skipped and do not
            // count in inRect.
            if (Mathf.Abs(Vector3.Dot(d, right)) > hw || Mathf.Abs(Vector3.Dot(d, up)) > hh)
            {
                continue;
            }
            var f = Vector3.Dot(d, fwd);
            if (f < fmin) fmin = f;
            if (f > fmax) fmax = f;
            inRect++;
        }
        // The front range is printed only when a vertex fell inside, since fmin and fmax stay at
        // their sentinels otherwise.
        log.LogInfo($"decalprobe: mesh {r.name} verts={v.Length} inRect={inRect}" +
                    (inRect > 0 ? $" front=[{fmin:F4},{fmax:F4}]" : ""));
    }
}
