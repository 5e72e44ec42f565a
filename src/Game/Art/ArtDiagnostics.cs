/*
 * Writes diagnostic lines, each prefixed "art:", to a caller-supplied BepInEx ManualLogSource. The
 * mesh and material dumps print vertex layout, vertex color and UV ranges, shader state and scalar
 * properties. TextureAlphaStats renders a texture into a temporary render target to build an alpha
 * histogram, and ResolveAtlasAlpha uses it to pick an alpha cutoff from config or from the donor
 * texture's median. LogHandgun finds item databases by reflection, picks the best-matching
 * handgun-like item, and clones its hand prefab under an inactive probe object. It then passes
 * each firing clip to SampleClip, which measures how far each transform moves from its first-frame
 * pose. Every public method except TextureAlphaStats turns exceptions into a warning line, and no
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ShaderPropertyType = UnityEngine.Rendering.ShaderPropertyType;
using VertexAttribute = UnityEngine.Rendering.VertexAttribute;

namespace PortalGun.Game.Art
{
    // Diagnostics for the outline and texture-alpha art work. Everything logs one greppable
    // "art: ..." line per object/property.
    internal static class ArtDiagnostics
    {
        // --- Mesh ---

        public static void LogMesh(ManualLogSource log, string label, Mesh m)
        {
            // Logs the vertex layout first, then, for readable meshes only, the per-channel range
            // of vertex colors and of each UV channel present. An exception ends the dump with one
            // warning, and lines already written stay in the log.
            try
            {
                // A null mesh, for example when LogHammerMesh finds no MeshFilter, gives one info
                // line instead of an exception.
                if (m == null) { log.LogInfo("art: outline mesh[" + label + "] null"); return; }
                var attrs = new System.Text.StringBuilder();
                // Each descriptor prints as attribute/format x dimension @ stream, e.g.
                // "Position/Float32x3@s0 ", so attributes split across vertex streams can be told
                // apart.
                foreach (var d in m.GetVertexAttributes())
                    attrs.Append($"{d.attribute}/{d.format}x{d.dimension}@s{d.stream} ");
                log.LogInfo($"art: outline mesh[{label}] '{m.name}' vertexCount={m.vertexCount} subMeshCount={m.subMeshCount} readable={m.isReadable} attributes: {attrs}");
                if (!m.isReadable) return; // colors/uvs can only be read from readable meshes
                if (m.HasVertexAttribute(VertexAttribute.Color))
                {
                    var cols = m.colors;
                    // A mesh that declares a Color attribute but returns no entries logs nothing
                    // for colors.
                    if (cols.Length > 0)
                    {
                        // Min and max are tracked per channel independently, so the reported
                        // colors need not belong to any one vertex. For example, vertices
                        // (1,0,0,1) and (0,1,0,1) give min (0,0,0,1) and max (1,1,1,1).
                        Color min = cols[0], max = cols[0];
                        for (int i = 1; i < cols.Length; i++)
                        {
                            min = new Color(Mathf.Min(min.r, cols[i].r), Mathf.Min(min.g, cols[i].g), Mathf.Min(min.b, cols[i].b), Mathf.Min(min.a, cols[i].a));
                            max = new Color(Mathf.Max(max.r, cols[i].r), Mathf.Max(max.g, cols[i].g), Mathf.Max(max.b, cols[i].b), Mathf.Max(max.a, cols[i].a));
                        }
                        log.LogInfo($"art: outline mesh[{label}] colors min=({min.r:0.###},{min.g:0.###},{min.b:0.###},{min.a:0.###}) max=({max.r:0.###},{max.g:0.###},{max.b:0.###},{max.a:0.###})");
                    }
                }
                // One list is reused for all channels. Clearing it before each read keeps an
                // earlier channel's values out of the next range.
                var uvs = new List<Vector4>();
                // A mesh has at most eight UV channels, TexCoord0 to TexCoord7. Their enum values
                // are consecutive, so TexCoord0 + ch selects channel ch.
                for (int ch = 0; ch < 8; ch++)
                {
                    if (!m.HasVertexAttribute(VertexAttribute.TexCoord0 + ch)) continue;
                    uvs.Clear();
                    // Reading into Vector4 lets 2-, 3- and 4-component channels share one path.
                    // Vector4.Min and Vector4.Max compare component by component, like the color
                    // loop above.
                    m.GetUVs(ch, uvs);
                    if (uvs.Count == 0) continue;
                    Vector4 lo = uvs[0], hi = uvs[0];
                    for (int i = 1; i < uvs.Count; i++) { lo = Vector4.Min(lo, uvs[i]); hi = Vector4.Max(hi, uvs[i]); }
                    log.LogInfo($"art: outline mesh[{label}] uv{ch} min=({lo.x:0.###},{lo.y:0.###},{lo.z:0.###},{lo.w:0.###}) max=({hi.x:0.###},{hi.y:0.###},{hi.z:0.###},{hi.w:0.###})");
                }
            }
            catch (Exception e) { log.LogWarning($"art: outline mesh[{label}] failed: {e.Message}"); }
        }

        /// <summary>
        /// Uses the first MeshFilter and MeshRenderer found under the "Item_Hammer" prefab,
        /// inactive children included. A missing prefab or filter falls through to LogMesh's null
        /// line.
        /// </summary>
        public static void LogHammerMesh(ManualLogSource log)
        {
            try
            {
                var prefab = CL_AssetManager.GetItemObjectPrefab("Item_Hammer", "");
                var mf = prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
                LogMesh(log, "hammer", mf != null ? mf.sharedMesh : null);
                // Also: materials/shaders of the hammer's first mesh renderer.
                var mr = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (mr != null)
                {
                    // Null material slots print as 'null' with shader '-' rather than throwing.
                    foreach (var mat in mr.sharedMaterials)
                        log.LogInfo($"art: outline hammer material '{(mat != null ? mat.name : "null")}' shader '{(mat != null ? mat.shader.name : "-")}'");
                }
            }
            catch (Exception e) { log.LogWarning($"art: outline hammer failed: {e.Message}"); }
        }

        // --- Material ---

        public static void LogMaterial(ManualLogSource log, string label, Material m, string prefix = null)
        {
            // With no prefix, logs a header (shader, queue, pass count, keywords, four tags),
            // every pass with its enabled state, then every numeric, color and vector property.
            // With a prefix, the header is skipped and only properties whose names start with the
            // prefix are logged, compared ordinally and case-sensitively.
            try
            {
                if (m == null) { log.LogInfo("art: outline material[" + label + "] null"); return; }
                var sh = m.shader;

                if (prefix == null)
                {
                    // Tags are read without searching fallback shaders, and a tag that is absent
                    // prints as ''.
                    log.LogInfo($"art: outline material[{label}] '{m.name}' shader='{sh.name}' renderQueue={m.renderQueue} passCount={m.passCount} keywords=[{string.Join(" ", m.shaderKeywords)}] RenderType='{m.GetTag("RenderType", false, "")}' Queue-tag='{m.GetTag("Queue", false, "")}' IgnoreProjector='{m.GetTag("IgnoreProjector", false, "")}' DisableBatching='{m.GetTag("DisableBatching", false, "")}'");
                    var passes = new System.Text.StringBuilder();
                    // Each pass prints as name(on) or name(off), space-separated.
                    for (int p = 0; p < m.passCount; p++)
                        passes.Append($"{m.GetPassName(p)}({(m.GetShaderPassEnabled(m.GetPassName(p)) ? "on" : "off")}) ");
                    log.LogInfo($"art: outline material[{label}] passes: {passes}");
                }

                // Properties are enumerated from the shader, not the material, so values the
                // material holds for names its shader lacks are not shown.
                int n = sh.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string name = sh.GetPropertyName(i);
                    if (prefix != null && !name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    string val;
                    // Float and Range share GetFloat. Textures and any other type reach default,
                    // whose continue skips the log line for that property.
                    switch (sh.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            val = m.GetFloat(name).ToString("0.#####"); break;
                        case ShaderPropertyType.Int:
                            val = m.GetInt(name).ToString(); break;
                        case ShaderPropertyType.Color:
                            { var c = m.GetColor(name); val = $"({c.r:0.###},{c.g:0.###},{c.b:0.###},{c.a:0.###})"; break; }
                        case ShaderPropertyType.Vector:
                            { var v = m.GetVector(name); val = $"({v.x:0.###},{v.y:0.###},{v.z:0.###},{v.w:0.###})"; break; }
                        default:
                            continue; // textures are not logged
                    }
                    // The property type prints as its enum name, so a line reads like "Range
                    // <name> = 0.5".
                    log.LogInfo($"art: outline material[{label}] {sh.GetPropertyType(i)} {name} = {val}");
                }
            }
            catch (Exception e) { log.LogWarning($"art: outline material[" + label + "] failed: " + e.Message); }
        }

        // Compute the {min, median, max} of a texture's alpha channel. GPU textures are not CPU
        // readable, so the texture is blitted to a temp render target and read back there. Returns
        // null when there is no texture.
        public static int[] TextureAlphaStats(Texture tex, out double mean)
        {
            // mean is set first so the out parameter has a value on the null-texture return.
            mean = 0;
            if (tex == null) return null;
            RenderTexture temp = null;
            Texture2D readback = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                // An 8-bit ARGB32 target matches the 256-bin histogram below. Linear read/write
                // avoids an sRGB conversion of the color channels during the copy.
                temp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(tex, temp);
                // ReadPixels reads from the active render target, so temp must be made active
                // before the read. The caller's target is restored in finally.
                RenderTexture.active = temp;
                // The readback texture matches the source size with no mipmaps, so ReadPixels
                // copies one pixel per source texel.
                readback = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false, true);
                readback.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                Color32[] px = readback.GetPixels32();

                var hist = new int[256];
                long sum = 0;
                // Color32 alpha is a byte, so it indexes the histogram directly. sum is a long
                // because a 4096x4096 texture at alpha 255 totals about 4.28 billion, which is
                // past int range.
                for (int i = 0; i < px.Length; i++) { hist[px[i].a]++; sum += px[i].a; }

                // min moves up to the first non-empty bin and max moves down to the last. For
                // alphas {10, 10, 200}, min is 10 and max is 200.
                int min = 0; while (min < 255 && hist[min] == 0) min++;
                int max = 255; while (max > 0 && hist[max] == 0) max--;
                long acc = 0; int median = 0;
                // The median is the first bin where the running count reaches half the pixels. For
                // four pixels with alphas 0, 0, 200, 255, acc is 2 at bin 0 and 2*2 >= 4, so the
                // median is 0. If the loop never breaks, the median ends at 255.
                for (; median < 255; median++) { acc += hist[median]; if (acc * 2 >= px.Length) break; }
                // The mean is an exact average over all pixels, while min, median and max are
                // whole bin indices.
                mean = (double)sum / px.Length;
                return new[] { min, median, max };
            }
            finally
            {
                // Restoring the previous active target here leaves later rendering unaffected even
                // if the blit or readback throws. The temporary target and readback texture are
                // released on every path.
                RenderTexture.active = previous;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
                if (readback != null) UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Covers a null material, one without _MainTex, and an empty _MainTex slot: all three give
        /// the "no _MainTex" line. Readback exceptions become a warning.
        /// </summary>
        private static void LogAlpha(ManualLogSource log, string label, Material m)
        {
            try
            {
                var tex = (m != null && m.HasProperty("_MainTex")) ? m.GetTexture("_MainTex") : null;
                int[] stats = TextureAlphaStats(tex, out var mean);
                if (stats == null)
                    log.LogInfo($"art: donor texture alpha [{label}] material '{(m != null ? m.name : "null")}' no _MainTex");
                else
                    log.LogInfo($"art: donor texture alpha [{label}] material '{m.name}' texture '{tex.name}' {tex.width}x{tex.height} {tex.graphicsFormat}: min {stats[0]} median {stats[1]} mean {mean:0.#} max {stats[2]}");
            }
            catch (Exception e) { log.LogWarning($"art: donor texture alpha [{label}] failed: {e.Message}"); }
        }

        // Resolve the effective alpha cutoff for the donor atlas. The alpha stats of the donor's
        // and the hammer's _MainTex are logged first. A non-negative config wins (clamped to 255);
        // otherwise the median alpha of the donor's _MainTex is used, and 255 when it cannot be read.
        public static int ResolveAtlasAlpha(ManualLogSource log, Material donorBase, int config)
        {
            // The donor's stats are logged whatever config says, so the log can be compared with
            // the hammer's even when config decides the result.
            LogAlpha(log, "donor", donorBase);

            // The hammer's textured, non-outline material, for comparison.
            try
            {
                var hp = CL_AssetManager.GetItemObjectPrefab("Item_Hammer", "");
                var hmr = hp != null ? hp.GetComponentInChildren<MeshRenderer>(true) : null;
                // hmat stays null when there is no renderer or no qualifying material, and
                // LogAlpha then logs the "no _MainTex" line.
                Material hmat = null;
                if (hmr != null)
                    foreach (var m in hmr.sharedMaterials)
                        // Skip outline materials; take the first one with a _MainTex texture.
                        if (m != null && !m.name.Contains("utline")
                            && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null) { hmat = m; break; }
                LogAlpha(log, "hammer", hmat);
            }
            catch (Exception e) { log.LogWarning($"art: hammer texture alpha failed: {e.Message}"); }

            // For example, config 300 returns 255 and config 128 returns 128. Any negative config
            // falls through to the measured median.
            if (config >= 0) return Mathf.Min(255, config);
            try
            {
                // The donor texture is read back again here rather than reusing LogAlpha's result.
                // A readback failure is swallowed, and the fallback below applies.
                var stats = TextureAlphaStats(donorBase != null && donorBase.HasProperty("_MainTex") ? donorBase.GetTexture("_MainTex") : null, out var _);
                if (stats != null) return stats[1];
            }
            catch (Exception) { }
            // Reached when the donor has no _MainTex texture or the readback throws.
            return 255;
        }

        // --- Handgun animation/asset diagnostic ---
        //
        // Inventories a handgun-like item from the game's databases: hand transforms and their
        // components, clip names/lengths/events, event bindings, particles, lights and which
        // transforms the firing clips animate.
        public static void LogHandgun(ManualLogSource log, string ourPrefab)
        {
            // probe is declared outside the try so finally can destroy it on every exit, including
            // the early returns.
            GameObject probe = null;
            try
            {
                // databases is a static field read through Harmony's AccessTools reflection. A
                // missing field, or a value of another type, gives null and ends the diagnostic
                // with one info line.
                var databases = AccessTools.Field(typeof(CL_AssetManager), "databases")?.GetValue(null) as List<CL_AssetManager.WKDatabaseHolder>;
                if (databases == null) { log.LogInfo("art: handgun databases not accessible"); return; }

                Item_Object best = null;
                int bestPri = int.MaxValue;
                var names = new[] { "handgun", "pistol", "revolver", "gun" }; // priority order
                foreach (var holder in databases)
                {
                    if (holder?.database?.itemPrefabs == null) continue;
                    foreach (var prefab in holder.database.itemPrefabs)
                    {
                        var io = prefab != null ? prefab.GetComponent<Item_Object>() : null;
                        var it = io?.itemData;
                        // Prefabs without an Item_Object or itemData are skipped, as is the item
                        // whose prefabName equals ourPrefab, so the caller's own item is never
                        // chosen.
                        if (it == null || it.prefabName == ourPrefab) continue;

                        // The three names are joined and lower-cased, so a term in any of them
                        // counts. For example, itemName "Old Pistol" matches term index 1.
                        string fields = (prefab.name + " " + it.prefabName + " " + it.itemName).ToLowerInvariant();
                        int p = -1;
                        for (int i = 0; i < names.Length; i++)
                            if (fields.Contains(names[i])) { p = i; break; }
                        if (p < 0) continue;

                        // Every matching candidate is logged, including those without a hand
                        // asset, which can never become best.
                        log.LogInfo($"art: handgun candidate name='{prefab.name}' itemName='{it.itemName}' prefabName='{it.prefabName}' tags=[{(it.itemTags != null ? string.Join(", ", it.itemTags) : "")}] handItemAsset={(it.handItemAsset != null ? it.handItemAsset.GetType().Name : "null")}");
                        int pri = p <= 1 ? 0 : p; // handgun and pistol equal; revolver/gun after
                        // Only a strictly lower priority replaces best, so ties keep the first
                        // candidate seen. A pistol found after a handgun does not replace it.
                        if (pri < bestPri && it.handItemAsset != null) { best = io; bestPri = pri; }
                    }
                }
                if (best == null) { log.LogInfo("art: handgun no candidate with a hand prefab"); return; }

                var item = best.itemData;
                log.LogInfo($"art: handgun best candidate prefabName='{item.prefabName}'");

                // Clone the hand prefab under an inactive probe so the Animator has a hierarchy to
                // sample; `probe` is destroyed in finally.
                probe = new GameObject("PortalGun_HandgunProbe");
                // Deactivating probe before Instantiate places the clone under an inactive parent,
                // so it is not active in the scene and its components do not wake up.
                probe.SetActive(false);
                var hand = UnityEngine.Object.Instantiate(item.handItemAsset.gameObject, probe.transform);
                Transform root = hand.transform;

                // The hand pose: every transform of the clone with its components.
                foreach (var tr in hand.GetComponentsInChildren<Transform>(true))
                {
                    var comps = new List<string>();
                    foreach (var c in tr.GetComponents<Component>())
                        comps.Add(c != null ? c.GetType().Name : "<missing>");
                    // Rel prints each path relative to the clone's root. Positions and scales use
                    // three decimals and Euler angles one.
                    log.LogInfo($"art: handgun hand {Rel(root, tr)}: {string.Join(", ", comps)} localPos={tr.localPosition:0.###} localEuler={tr.localEulerAngles:0.#} localScale={tr.localScale:0.###}");
                }

                var animator = hand.GetComponentInChildren<Animator>(true);
                // Without a controller there are no clips to list or sample, so only the hand pose
                // has been logged.
                if (animator == null || animator.runtimeAnimatorController == null)
                {
                    log.LogInfo("art: handgun no Animator/controller");
                    return;
                }

                var clips = animator.runtimeAnimatorController.animationClips;
                log.LogInfo($"art: handgun animator on '{Rel(root, animator.transform)}' controller='{animator.runtimeAnimatorController.name}' clips={clips.Length}");

                foreach (var clip in clips)
                {
                    log.LogInfo($"art: handgun clip '{clip.name}' length={clip.length:0.###}s frameRate={clip.frameRate} events={clip.events.Length} loop={clip.isLooping}");
                    foreach (var ev in clip.events)
                    {
                        log.LogInfo($"art: handgun clip '{clip.name}' event t={ev.time:0.###} fn='{ev.functionName}' str='{ev.stringParameter}' float={ev.floatParameter} int={ev.intParameter} obj={(ev.objectReferenceParameter != null ? ev.objectReferenceParameter.name : "null")}");
                    }
                }

                // Persistent listeners of the shoot component's events.
                var handShoot = hand.GetComponent<HandItem_Shoot>();
                if (handShoot != null)
                {
                    // The persistent-listener API sees only listeners stored on the event, not
                    // ones added at runtime with AddListener.
                    LogEvent(log, "useEvent", handShoot.useEvent);
                    LogEvent(log, "shootEvent", handShoot.shootEvent);
                    // The tracer effect and the transform it sits on.
                    log.LogInfo($"art: handgun tracerParticle={(handShoot.tracerParticle != null ? Rel(root, handShoot.tracerParticle.transform) : "null")}");
                }

                foreach (var ps in hand.GetComponentsInChildren<ParticleSystem>(true))
                    log.LogInfo($"art: handgun particle {Rel(root, ps.transform)} duration={ps.main.duration:0.###} startLifetime={ps.main.startLifetime.constantMax:0.###} startSize={ps.main.startSize.constantMax:0.###} playOnAwake={ps.main.playOnAwake}");
                foreach (var l in hand.GetComponentsInChildren<Light>(true))
                    log.LogInfo($"art: handgun light {Rel(root, l.transform)} type={l.type} intensity={l.intensity} range={l.range}");

                // Sample each firing clip at 60 Hz; report the max deviation of every transform
                // under the animator from its pose at t=0, and any sprite changes.
                var animRoot = animator.gameObject;
                // Transforms and sprite renderers are gathered once and shared by every sampled
                // clip, so SampleClip's arrays index the same objects for each clip.
                var trs = new List<Transform>(animRoot.GetComponentsInChildren<Transform>(true));
                var srs = new List<SpriteRenderer>(animRoot.GetComponentsInChildren<SpriteRenderer>(true));
                foreach (var clip in clips)
                {
                    // Only clips whose name contains use/shoot/fire/shot are sampled.
                    string cn = clip.name;
                    // The comparison ignores case, so "Shoot" and "FIRE" both qualify.
                    if (cn.IndexOf("use", StringComparison.OrdinalIgnoreCase) < 0
                        && cn.IndexOf("shoot", StringComparison.OrdinalIgnoreCase) < 0
                        && cn.IndexOf("fire", StringComparison.OrdinalIgnoreCase) < 0
                        && cn.IndexOf("shot", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // A clip that fails to sample logs its own warning, and the loop continues
                    // with the next clip.
                    try { SampleClip(log, clip, animRoot, root, trs, srs); }
                    catch (Exception e) { log.LogWarning($"art: handgun clip '{cn}' sampling failed: {e.Message}"); }
                }
            }
            catch (Exception e) { log.LogWarning($"art: handgun diagnostic failed: {e}"); }
            finally { if (probe != null) UnityEngine.Object.Destroy(probe); }
        }

        /// <summary>
        /// Logs each persistent listener as target name/type plus method name. A null event gives
        /// one "null" line.
        /// </summary>
        private static void LogEvent(ManualLogSource log, string name, UnityEngine.Events.UnityEvent ev)
        {
            if (ev == null) { log.LogInfo($"art: handgun {name} null"); return; }
            int n = ev.GetPersistentEventCount();
            log.LogInfo($"art: handgun {name}: {n} persistent listener(s)");
            for (int i = 0; i < n; i++)
                log.LogInfo($"art: handgun {name}[{i}] target='{(ev.GetPersistentTarget(i) != null ? ev.GetPersistentTarget(i).name + "/" + ev.GetPersistentTarget(i).GetType().Name : "null")}' method='{ev.GetPersistentMethodName(i)}'");
        }

        private static void SampleClip(ManualLogSource log, AnimationClip clip, GameObject sampleGo, Transform root, List<Transform> trs, List<SpriteRenderer> srs)
        {
            // All per-transform arrays are indexed like trs, and the sprite arrays like srs.
            int n = trs.Count;
            // Sampling writes straight into the clone's transforms, so each clip would otherwise
            // start from the pose the previous clip left. Sampling t=0 first gives each clip its
            // own baseline.
            clip.SampleAnimation(sampleGo, 0f);
            var basePos = new Vector3[n]; var baseRot = new Quaternion[n]; var baseScale = new Vector3[n];
            for (int i = 0; i < n; i++) { basePos[i] = trs[i].localPosition; baseRot[i] = trs[i].localRotation; baseScale[i] = trs[i].localScale; }
            var baseSprite = new string[srs.Count];
            for (int i = 0; i < srs.Count; i++) baseSprite[i] = srs[i].sprite != null ? srs[i].sprite.name : "null";
            var maxPos = new float[n]; var maxAng = new float[n]; var maxScale = new float[n];
            var tPos = new float[n]; var tAng = new float[n]; var tScale = new float[n];
            var changedSprites = new List<string>[srs.Count];
            for (int i = 0; i < srs.Count; i++) changedSprites[i] = new List<string>();

            // For example, a 0.26 s clip gives ceil(15.6) = 16 steps, and the last one is clamped
            // to 0.26 s by the Min below. A zero-length clip gives no steps and only the summary
            // line.
            int steps = Mathf.CeilToInt(clip.length * 60f);
            for (int s = 1; s <= steps; s++)
            {
                float time = Mathf.Min(s / 60f, clip.length);
                clip.SampleAnimation(sampleGo, time);
                for (int i = 0; i < n; i++)
                {
                    // Position and scale changes are Euclidean distances. The angle is
                    // Quaternion.Angle in degrees, so a 90° turn about any axis scores 90.
                    float dp = (trs[i].localPosition - basePos[i]).magnitude;
                    float da = Quaternion.Angle(trs[i].localRotation, baseRot[i]);
                    float ds = (trs[i].localScale - baseScale[i]).magnitude;
                    // Strict > keeps the earliest time at which each maximum is reached.
                    if (dp > maxPos[i]) { maxPos[i] = dp; tPos[i] = time; }
                    if (da > maxAng[i]) { maxAng[i] = da; tAng[i] = time; }
                    if (ds > maxScale[i]) { maxScale[i] = ds; tScale[i] = time; }
                }
                for (int i = 0; i < srs.Count; i++)
                {
                    string sp = srs[i].sprite != null ? srs[i].sprite.name : "null";
                    // Names that differ from the base are kept once each, in order of first
                    // appearance. A return to the base sprite is not recorded.
                    if (sp != baseSprite[i] && !changedSprites[i].Contains(sp)) changedSprites[i].Add(sp);
                }
            }

            int animated = 0;
            for (int i = 0; i < n; i++)
            {
                // Skip transforms the clip never moves, to keep the log readable.
                if (maxPos[i] < 0.00001f && maxAng[i] < 0.001f && maxScale[i] < 0.00001f) continue;
                animated++;
                log.LogInfo($"art: handgun clip '{clip.name}' {Rel(root, trs[i])}: max|dPos|={maxPos[i]:0.#####} @{tPos[i]:0.###}s (base {basePos[i]:0.###}), max|dAngle|={maxAng[i]:0.###} deg @{tAng[i]:0.###}s, max|dScale|={maxScale[i]:0.#####} @{tScale[i]:0.###}s");
            }
            for (int i = 0; i < srs.Count; i++)
            {
                if (changedSprites[i].Count > 0)
                    log.LogInfo($"art: handgun clip '{clip.name}' sprite changes on {Rel(root, srs[i].transform)}: {baseSprite[i]} -> {string.Join(", ", changedSprites[i])}");
            }
            // steps counts only the samples after t=0, and animated counts the transforms that
            // passed the threshold check.
            log.LogInfo($"art: handgun clip '{clip.name}' sampled {steps} steps at 60 Hz over {clip.length:0.###}s; {animated} of {n} transforms change");
        }

        /// <summary>
        /// Builds a slash-separated path below root; for root/A/B/C, t=C gives "A/B/C". A t outside
        /// root's hierarchy gives its full path up to the scene root.
        /// </summary>
        private static string Rel(Transform root, Transform t)
        {
            if (t == root) return "<root>";
            string r = t.name;
            for (var p = t.parent; p != null && p != root; p = p.parent) r = p.name + "/" + r;
            return r;
        }
    }
}
