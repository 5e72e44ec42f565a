/*
 * Gathers diagnostic log lines about portal placement, rendering cost, shader and stencil
 * availability, and controller contact near portals. The public tick and render counters are only
 * read and reset here: Update sums frame times over windows of about five seconds of unscaled
 * time, logs per-frame averages of those counters, then zeroes them for the next window.
 * OnFirstRender dumps shader and camera/stencil details once per process, OnPlaced logs mesh
 * statistics for each placement host and records which levels each mesh was seen in, and
 * OnControllerHit logs a bounded number of contacts near an active portal. The shared _log field
 * is set by OnFirstRender, Update and SetLog, and OnControllerHit, which takes no log parameter,
 * writes only through it, so its lines are dropped until one of those has run.
 */
namespace PortalGun.Game;

using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using PortalGun.Core;
using PortalGun.Game.Portals;
using UnityEngine;
using BepInEx.Logging;
using NVector3 = global::System.Numerics.Vector3;

// Measurement: cost of the two-camera path, the meshes portals are placed on, shaders reachable
// at runtime, stencil support at first render, and controller contact against the portal plane.
// Enabled switches every probe off when false.
public static class MeasurementProbe
{
    /// <summary>
    /// Checked at the start of every public entry point except SetLog.
    /// </summary>
    public static bool Enabled = true;

    private const string Prefix = "P6 probe: ";

    /// <summary>
    /// These accumulate Stopwatch ticks across the current window; the window log reports
    /// RenderTicks minus FxTicks as render time excluding fx, so the output treats FxTicks as a
    /// part of RenderTicks.
    /// </summary>
    public static long RunTicks;
    public static long FxTicks;
    public static long RenderTicks;
    /// <summary>
    /// Number of portal camera renders in the current window, divided by the window's frame count
    /// to give cameras per frame.
    /// </summary>
    public static int PortalRenders;

    private static ManualLogSource _log;
    /// <summary>
    /// Latches after the first call even if a probe throws, so the one-time dumps never repeat.
    /// </summary>
    private static bool _firstRenderDone;

    private static int _frames;
    /// <summary>
    /// A value of -1 means no window has started; the first Update only records the start time, so
    /// that frame's delta is not counted.
    /// </summary>
    private static float _windowStart = -1f;
    private static float _sumDt;
    private static float _maxDt;

    // Every mesh a portal is placed on goes in here by instance id, with the levels it was seen in, so a mesh
    // shared across levels shows up in the log.
    private static readonly Dictionary<int, List<string>> MeshLevels = new Dictionary<int, List<string>>();

    // Contact logging stops after this many lines.
    private const int MaxContactLines = 10;
    /// <summary>
    /// Shared by both portals and never reset, except that a failure sets it straight to the limit.
    /// </summary>
    private static int _contactLines;

    // --- Placement ------------------------------------------------------------

    public static void OnPlaced(PortalId id, Collider host, string levelName, ManualLogSource log)
    {
        if (!Enabled || host == null)
        {
            return;
        }

        try
        {
            // Hosts that are not MeshColliders are only named with their type and layer, since
            // there is no mesh to inspect.
            if (!(host is MeshCollider mc))
            {
                log?.LogInfo(Prefix + "placement " + id + ": host collider " + host.name + " is " + host.GetType().Name +
                             " (not a MeshCollider), layer " + LayerMask.LayerToName(host.gameObject.layer) +
                             ", level=" + levelName);
                return;
            }

            Mesh mesh = mc.sharedMesh;
            if (mesh == null)
            {
                log?.LogInfo(Prefix + "placement " + id + ": MeshCollider " + host.name + " has no sharedMesh, level=" + levelName);
                return;
            }

            // Triangle count per submesh, not vertexCount / 3: a shared-vertex mesh makes the latter wrong.
            long totalIndices = 0;
            int totalTris = 0;
            bool allTriangles = true;
            int sub = mesh.subMeshCount;
            // Example: a Triangles submesh with 36 indices adds 36 to totalIndices and 12 to
            // totalTris, while a Lines submesh adds its indices but no triangles and clears
            // allTriangles.
            for (int i = 0; i < sub; i++)
            {
                long ic = mesh.GetIndexCount(i);
                totalIndices += ic;
                if (mesh.GetTopology(i) == MeshTopology.Triangles)
                {
                    totalTris += (int)(ic / 3);
                }
                else
                {
                    allTriangles = false;
                }
            }

            // The instance id identifies the Mesh object within this session, so the same asset
            // placed on in two levels lands on one entry.
            int key = mesh.GetInstanceID();
            if (!MeshLevels.TryGetValue(key, out List<string> levels))
            {
                MeshLevels[key] = levels = new List<string>();
            }

            // Repeated placements in the same level do not grow the list.
            if (!levels.Contains(levelName))
            {
                levels.Add(levelName);
            }

            // Example: a mesh placed on in level A and later in level B has levels [A, B] and logs
            // "SHARED across 2 levels [A, B]".
            string sharedness = levels.Count > 1
                ? "SHARED across " + levels.Count + " levels [" + string.Join(", ", levels) + "]"
                : "seen in one level so far";

            log?.LogInfo(Prefix + "placement " + id + ": mesh '" + mesh.name + "' id=" + key +
                         " isReadable=" + mesh.isReadable + " verts=" + mesh.vertexCount + " " +
                         "tris=" + totalTris + (allTriangles ? "" : " (+non-triangle submeshes)") +
                         " indices=" + totalIndices + " submeshes=" + sub + " " +
                         "boundsSize=" + mesh.bounds.size + " convex=" + mc.convex +
                         " collider='" + host.name + "' level=" + levelName + "; " + sharedness);
        }
        catch (System.Exception e)
        {
            // Only the exception type and message are logged, not the stack trace.
            log?.LogWarning(Prefix + "OnPlaced failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    // --- One-time render probes ------------------------------------------------

    public static void OnFirstRender(Camera main, ManualLogSource log)
    {
        if (!Enabled || _firstRenderDone)
        {
            return;
        }

        // Set before the probes run so a probe that throws is not retried every frame.
        _firstRenderDone = true;
        _log = log;

        try
        {
            // Each probe has its own try block, so a shader dump failure does not stop the stencil
            // probe.
            LogShaders(log);
        }
        catch (System.Exception e)
        {
            log?.LogWarning(Prefix + "shader dump failed: " + e.Message);
        }

        try
        {
            LogStencil(main, log);
        }
        catch (System.Exception e)
        {
            log?.LogWarning(Prefix + "stencil probe failed: " + e.Message);
        }
    }
    private static void LogShaders(ManualLogSource log)
    {
        // A fixed list of shader names looked up with Shader.Find; a name that is not loaded is
        // logged as not found rather than skipped silently.
        string[] names =
        {
            "UI/Default",
            "Particles/Standard Unlit",
            "Dark Machine/Effect/Projection",
            "Unlit/SHDR_OverlayFull",
            "Hidden/BlitCopy"
        };

        foreach (string name in names)
        {
            Shader shader = Shader.Find(name);
            if (shader == null)
            {
                log?.LogInfo(Prefix + "shader '" + name + "': not found");
                continue;
            }

            StringBuilder props = new StringBuilder();
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    props.Append(", ");
                }
                // Each property is written as name:type, separated by ", ".
                props.Append(shader.GetPropertyName(i)).Append(':').Append(shader.GetPropertyType(i));
            }

            log?.LogInfo(Prefix + "shader '" + name + "': supported=" + shader.isSupported +
                         " queue=" + shader.renderQueue + " props(" + count + ")=[" + props + "]");
        }
    }

    private static void LogStencil(Camera main, ManualLogSource log)
    {
        StringBuilder line = new StringBuilder();
        // The camera is dereferenced without a check, so a null camera throws here and
        // OnFirstRender logs it as a stencil probe failure.
        line.Append("main camera: path=" + main.actualRenderingPath +
                    " allowHDR=" + main.allowHDR +
                    " allowMSAA=" + main.allowMSAA + " ");
        line.Append("targetTexture=" + (main.targetTexture != null ? main.targetTexture.name : "none") + " ");
        line.Append("depthTextureMode=" + main.depthTextureMode +
                    " clearFlags=" + main.clearFlags +
                    " qualityAA=" + QualitySettings.antiAliasing);

        // The depth/stencil request lives on the RenderTexture, not the camera.
        try
        {
            // Each optional section has its own try block, so an API error appends an err marker
            // with the exception type instead of losing the whole line.
            RenderTexture target = main.targetTexture;
            if (target != null)
            {
                line.Append(" targetRT[depthStencilFormat=" + target.depthStencilFormat +
                            " graphicsFormat=" + target.graphicsFormat +
                            " depthBits=" + target.depth + "]");
            }
        }
        catch (System.Exception e)
        {
            line.Append(" targetRT[err " + e.GetType().Name + "]");
        }

        try
        {
            RenderTexture active = RenderTexture.active;
            if (active != null)
            {
                line.Append(" RenderTexture.active='" + active.name + "'[depthStencilFormat=" +
                            active.depthStencilFormat + " graphicsFormat=" + active.graphicsFormat + "]");
            }
            else
            {
                line.Append(" RenderTexture.active=null (back buffer; its stencil cannot be read from script)");
            }
        }
        catch (System.Exception e)
        {
            line.Append(" RenderTexture.active[err " + e.GetType().Name + "]");
        }

        // The depth/stencil format the default back buffer allocates.
        try
        {
            line.Append(" defaultDepthStencilFormat=" +
                        SystemInfo.GetGraphicsFormat(UnityEngine.Experimental.Rendering.DefaultFormat.DepthStencil) +
                        " gfxApi=" + SystemInfo.graphicsDeviceType);
        }
        catch (System.Exception e)
        {
            line.Append(" defaultDepthStencil[err " + e.GetType().Name + "]");
        }

        // The camera's components, and whether a PostProcessLayer is among them.
        Component[] comps = main.GetComponents<Component>();
        List<string> names = new List<string>();
        bool hasPostProcess = false;
        foreach (Component c in comps)
        {
            // Null entries in the component array are skipped so GetType is never called on them.
            if (c == null)
            {
                continue;
            }
            string t = c.GetType().Name;
            names.Add(t);
            // Matching on the type name string detects the component without needing a reference
            // to its type.
            if (t == "PostProcessLayer")
            {
                hasPostProcess = true;
            }
        }
        line.Append(" PostProcessLayer=" + (hasPostProcess ? "present" : "absent") +
                    " components=[" + string.Join(", ", names) + "]");

        log?.LogInfo(Prefix + line);
    }

    // --- Per-window averages ----------------------------------------------------

    private static double Ms(long ticks)
    {
        // Example: with a Stopwatch frequency of 10,000,000, 25,000 ticks give 2.5 ms.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    public static void Update(ManualLogSource log)
    {
        if (!Enabled)
        {
            return;
        }
        // Refreshing _log every frame gives OnControllerHit a log to write to.
        _log = log;

        float now = Time.unscaledTime;
        float dt = Time.unscaledDeltaTime;

        if (_windowStart < 0f)
        {
            _windowStart = now;
            return;
        }

        _frames++;
        _sumDt += dt;
        if (dt > _maxDt)
        {
            _maxDt = dt;
        }

        // Unscaled time keeps windows closing on schedule even when the game's time scale is zero.
        if (now - _windowStart < 5f)
        {
            return;
        }

        // Example: 300 frames with RunTicks worth 600 ms gives portalPathPerFrame=2.000ms; the Max
        // guards the divisions against a zero count.
        int frames = System.Math.Max(1, _frames);
        double runMs = Ms(RunTicks) / frames;
        double fxMs = Ms(FxTicks) / frames;
        double renderMs = Ms(RenderTicks) / frames;
        // A snapshot of 0 to 2 active portals at the moment of logging, not an average over the
        // window.
        int portalsActive = (PortalManager.IsActive(PortalId.A) ? 1 : 0) + (PortalManager.IsActive(PortalId.B) ? 1 : 0);

        log?.LogInfo(Prefix + "frame window " + (now - _windowStart).ToString("F1") + "s frames=" + _frames +
                     " avg=" + (_sumDt / frames * 1000f).ToString("F2") + "ms max=" + (_maxDt * 1000f).ToString("F2") + "ms " +
                     "portalsActive=" + portalsActive +
                     " portalCamsPerFrame=" + ((double)PortalRenders / frames).ToString("F2") + " " +
                     "portalPathPerFrame=" + runMs.ToString("F3") + "ms " +
                     "(fxSetup=" + fxMs.ToString("F3") + "ms, " +
                     "Render()excludingFx=" + (renderMs - fxMs).ToString("F3") + "ms, " +
                     "Render()total=" + renderMs.ToString("F3") + "ms)");

        // Every accumulator, including the public counters, is zeroed so the next window starts
        // from the current time.
        _windowStart = now;
        _frames = 0;
        _sumDt = 0f;
        _maxDt = 0f;
        RunTicks = 0;
        FxTicks = 0;
        RenderTicks = 0;
        PortalRenders = 0;
    }

    // --- Contact probe ----------------------------------------------------------

    // Logs how a controller hit near a portal sits against that portal's plane, first few contacts only.
    public static void OnControllerHit(ControllerColliderHit hit)
    {
        // Once ten contact lines have been written, every later hit returns here.
        if (!Enabled || hit == null || _contactLines >= MaxContactLines)
        {
            return;
        }

        try
        {
            ENT_Player p = ENT_Player.playerObject;

            // Portal A is checked before B, and at most one line is logged per hit.
            for (int i = 0; i < 2; i++)
            {
                PortalId id = i == 0 ? PortalId.A : PortalId.B;
                if (!PortalManager.TryGet(id, out PortalFrame f, out PortalSize size, out PortalView _))
                {
                    continue;
                }

                // The offset from the portal centre is projected onto the portal's axes: nd along
                // Forward (positive in front), ld along Right, vd along Up.
                NVector3 rel = NumericsConvert.ToN(hit.point) - f.Position;
                float nd = NVector3.Dot(rel, f.Forward);
                float ld = NVector3.Dot(rel, f.Right);
                float vd = NVector3.Dot(rel, f.Up);

                // Example: for a portal 1.0 wide and 2.0 high, a hit is logged only if |nd| <=
                // 0.6, |ld| <= 1.1 and |vd| <= 1.6.
                if (Mathf.Abs(nd) > 0.6f || Mathf.Abs(ld) > size.Width * 0.5f + 0.6f || Mathf.Abs(vd) > size.Height * 0.5f + 0.6f)
                {
                    continue;
                }

                Collider col = hit.collider;
                string colName = col == null ? "null" : col.name + "(" + col.GetType().Name + ", layer " + LayerMask.LayerToName(col.gameObject.layer) + ")";

                string dims = "";
                // Controller dimensions are appended only when the player object and its
                // controller are present; otherwise the line omits them.
                if (p != null && p.cCon != null)
                {
                    CharacterController cc = p.cCon;
                    dims = " skinWidth=" + cc.skinWidth.ToString("F3") +
                           " radius=" + cc.radius.ToString("F3") +
                           " height=" + cc.height.ToString("F3") +
                           " center=" + cc.center +
                           " lossyScale=" + p.transform.lossyScale;
                }

                // Incremented before logging, so lines are numbered 1 to 10.
                _contactLines++;
                _log?.LogInfo(Prefix + "contact " + _contactLines + "/" + MaxContactLines + " portal " + id + ": collider=" + colName +
                              " planeDist=" + nd.ToString("F3") + " (hit.point to portal plane, + = in front) " +
                              "lateral=(" + ld.ToString("F2") + "," + vd.ToString("F2") + ") " +
                              "normal=" + hit.normal + dims);
                return;
            }
        }
        catch (System.Exception e)
        {
            _log?.LogWarning(Prefix + "contact probe failed: " + e.GetType().Name + ": " + e.Message);
            // A failure disables further contact probing by setting the counter to the limit.
            _contactLines = MaxContactLines;
        }
    }

    public static void SetLog(ManualLogSource log)
    {
        // Lets a caller supply the log before Update or OnFirstRender has run, so early contact
        // lines are not dropped.
        _log = log;
    }
}
