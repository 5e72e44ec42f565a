using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Game.Portals;
using PortalGun.Input;
using UnityEngine;

namespace PortalGun.Game.Art
{
    // Swaps the held gun's look to the portal gun art. Only the in-hand pose changes: the weapon's
    // pickup/inventory sprite inside the item prefab is neither read nor written, and the model
    // prefabs are never modified.
    //
    // The hand item's material is copied instead of driving its shared material. Every property
    // of the copy whose name marks it as emission or glow is overwritten with black or zero, so
    // the copy does not light up on its own. The dot glow, gun light and recoil settle are
    // layered on top of that base.
    //
    // Everything is written from LateUpdate so the game's own hand-item animation has already
    // picked its pose; the settle offsets from there.
    public sealed class PortalGunHandArt : MonoBehaviour
    {
        public static Sprite[] BlueFrames;
        public static Sprite[] OrangeFrames;
        public static Sprite[] BlueGlow;
        public static Sprite[] OrangeGlow;

        public static bool FlippedX;

        // Enabled hand arts. Several can be alive at once, so the key reader and the light's
        // owner are chosen across all of them rather than per instance.
        static readonly List<PortalGunHandArt> Active = new List<PortalGunHandArt>();

        static readonly string[] HiddenNames =
        {
            "ItemDrill_Sprite", "Rope", "Cover", "Grapple_Tether", "FX_Spark",
            "Item_Hands_AutoPiton", "ItemFingers Sprite",
        };

        const float FlashSeconds = 0.09f;
        const float PushFraction = 0.12f;
        const float FallbackDuration = 0.55f;

        // Glow anchors on the hand artwork, in sprite pixels: near the tip the dot quad stands
        // on, and the barrel's mouth at the front. Converted to sprite-local space in
        // SetupAnchors using the first blue hand frame's rect.
        static readonly Vector2 DotPx = new Vector2(101.5f, 64.5f);
        static readonly Vector2 MuzzlePx = new Vector2(57.5f, 66.5f);

        // The kick travels back along the barrel: the axis runs from the muzzle anchor to this
        // rear point.
        static readonly Vector2 RearPx = new Vector2(150f, 150f);

        static int _reloadFrame = -1;

        public Vector2 _offset;
        SpriteRenderer _item;
        Transform _tr;
        public float _scale = 1f;
        Renderer[] _hidden = new Renderer[0];
        bool _resolved;
        float _kickT = -1f;
        Vector3 _baseScale = Vector3.one;
        Vector3 _axis = Vector3.right;

        static bool _matLogged;
        static Texture2D _glowTex, _flashTex;

        // Positions and rotations are written every frame and must only be written while the
        // game's value is current: reading our own output back as the game's would ratchet up.
        // `posW`/`rotW` record what we wrote; any other value on entry is taken as the game's
        // new base.
        bool _posApplied, _rotApplied;
        Vector3 _posBase, _posW;
        Quaternion _rotBase, _rotW;
        float _tiltSign;
        bool _signDone;

        float _flashT = -1f;

        sealed class Fx
        {
            public Transform T;
            public SpriteRenderer R;
            public Material M;
            public bool Hdr;
        }

        Fx _dot, _halo, _flash;
        Material _own;
        Vector3 _dotLocal, _muzzleLocal;

        // The gun's light: one CL_Lamp shared by all hand arts, copied from the game's headlamp
        // when one is found and tinted with the last fired portal's colour.
        static CL_Lamp _lamp;
        static FXManager _lampFx;
        static CL_Lamp _template;
        static bool _tmplSearched;
        static System.Reflection.FieldInfo[] _lampFields;
        static float _tmplRotate = 5f;
        static float _baseIntensity = 1f;
        static float _baseRange = 4f;
        static Color _baseColor = Color.white;

        // GunLamp diagnostics: one-shot after a revived lamp, re-check 90 frames on.
        static int _lampLogFrames = -1;

        public void Configure(float scale, Vector2 offset)
        {
            _scale = scale;
            _offset = offset;
        }

        void Resolve()
        {
            _resolved = true;
            var hide = new List<Renderer>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "ItemItems Sprite")
                    _item = t.GetComponent<SpriteRenderer>();
                if (System.Array.IndexOf(HiddenNames, t.name) >= 0)
                    foreach (var r in t.GetComponents<Renderer>())
                        hide.Add(r);
            }
            _hidden = hide.ToArray();
            // Without the "ItemItems Sprite" child nothing is set up and LateUpdate exits early,
            // so the renderers listed for hiding stay visible.
            if (!_item) return;
            _tr = _item.transform;
            _baseScale = _tr.localScale;
            try
            {
                SetupMaterial();
                SetupAnchors();
                SetupFx();
            }
            catch (System.Exception e)
            {
                // A failure here keeps whatever steps completed. Effects left null are skipped
                // later, and unset anchors stay at zero.
                Plugin.Log.LogWarning("PortalGun hand art setup failed: " + e);
            }
        }

        void SetupMaterial()
        {
            var src = _item.sharedMaterial;
            if (!src) return;
            if (PortalGunArt.DebugLog && !_matLogged)
            {
                _matLogged = true;
                ArtDiagnostics.LogMaterial(Plugin.Log, "hand-item", src, null);
                var sh = src.shader;
                var tex = new System.Text.StringBuilder();
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                    string n = sh.GetPropertyName(i);
                    var t = src.GetTexture(n);
                    tex.Append(' ' + n + '=' + (t ? t.name + ' ' + t.width + 'x' + t.height : "null"));
                }
                Plugin.Log.LogInfo("art: hand-item material textures:" + tex);
            }
            // The copy with the emission mask blacked out.
            if (!PortalGunArt.NeutralizeDonorMaterial) return;
            _own = new Material(src) { name = src.name + " (PortalGun)" };
            var sh2 = _own.shader;
            var cleared = new System.Text.StringBuilder();
            for (int i = 0; i < sh2.GetPropertyCount(); i++)
            {
                string n = sh2.GetPropertyName(i);
                // Names are matched case-insensitively by substring, and the main texture is
                // spared even when it matches.
                if (n == "_MainTex" || !IsGlowName(n)) continue;
                switch (sh2.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        _own.SetTexture(n, Texture2D.blackTexture);
                        cleared.Append(' ').Append(n);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        _own.SetColor(n, Color.black);
                        cleared.Append(' ').Append(n);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        _own.SetFloat(n, 0f);
                        cleared.Append(' ').Append(n);
                        break;
                }
            }
            // The keyword is turned off as well as the properties being zeroed.
            if (_own.IsKeywordEnabled("_EMISSION")) _own.DisableKeyword("_EMISSION");
            _item.sharedMaterial = _own;
            if (PortalGunArt.DebugLog)
                Plugin.Log.LogInfo("art: hand-item material copy; cleared:" +
                    (cleared.Length == 0 ? " nothing matched (see the property list above)" : cleared.ToString()));
        }

        static bool IsGlowName(string n)
        {
            n = n.ToLowerInvariant();
            return n.Contains("emis") || n.Contains("glow") || n.Contains("illum");
        }

        static Vector3 PxToLocal(Vector2 px, Rect r)
        {
            // This mirrors the anchor horizontally so it stays on the artwork when the frames are
            // flipped.
            float x = FlippedX ? r.width - px.x : px.x;
            // The origin is the rect's centre at 100 px per unit, and y is negated because pixel
            // rows count downward here. This holds only for a centre pivot at 100 pixels per unit.
            // With a 200 x 200 rect, DotPx gives (0.015, 0.355); with FlippedX the x becomes
            // -0.015.
            return new Vector3((x - r.width * 0.5f) / 100f, (r.height * 0.5f - px.y) / 100f, 0f);
        }

        void SetupAnchors()
        {
            if (BlueFrames == null || BlueFrames.Length == 0) return;
            var r = BlueFrames[0].rect;
            _dotLocal = PxToLocal(DotPx, r);
            _muzzleLocal = PxToLocal(MuzzlePx, r);
            var rear = PxToLocal(RearPx, r) - _muzzleLocal;
            // If the rear point coincides with the muzzle, the default axis is kept.
            if (rear.sqrMagnitude > 1e-8f) _axis = rear.normalized;
            if (PortalGunArt.DebugLog)
                Plugin.Log.LogInfo("art: hand anchors (sprite-local, 100 px = 1): " +
                    "dot " + _dotLocal.ToString("0.###") +
                    " muzzle " + _muzzleLocal.ToString("0.###") +
                    " recoil axis (muzzle->rear) " + _axis.ToString("0.####"));
        }

        static Material MakeAdditive(out bool hdr)
        {
            hdr = false;
            var sh = Shader.Find("Particles/Standard Unlit");
            if (sh)
            {
                var m = new Material(sh) { name = "PortalGun_AdditiveFx" };
                m.SetFloat("_Mode", 4);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                // SrcAlpha and One give additive blending, so the effects only brighten what is
                // behind them.
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                m.SetInt("_ZWrite", 0);
                m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                // Only this path can take an HDR tint. The Sprites/Default fallback reports false,
                // so Tint uses the renderer colour.
                hdr = m.HasProperty("_Color");
                return m;
            }
            sh = Shader.Find("Sprites/Default");
            // This returns null when neither shader exists. MakeFx then returns null, and every
            // user checks for that.
            return sh ? new Material(sh) { name = "PortalGun_AdditiveFx" } : null;
        }

        static Texture2D MakeTex(bool cross)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = cross ? "PortalGun_FlashTex" : "PortalGun_GlowTex",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f - 32f) / 32f;
                    float dy = (y + 0.5f - 32f) / 32f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // r is 0 at the texture centre and 1 at the edge midpoints, and squaring gives
                    // a soft core. The centre pixel gets alpha 244, r = 0.5 gets 64, and the
                    // corners get 0.
                    float g = Mathf.Clamp01(1f - r);
                    g *= g; // soft radial falloff
                    if (cross)
                    {
                        // muzzle flash: radial core plus horizontal and vertical streaks
                        float streak = Mathf.Max(
                            Mathf.Clamp01(1f - Mathf.Abs(dx) * 7f) * Mathf.Clamp01(1f - Mathf.Abs(dy)),
                            Mathf.Clamp01(1f - Mathf.Abs(dy) * 7f) * Mathf.Clamp01(1f - Mathf.Abs(dx)));
                        // The streaks are bands about 9 px wide (|dx| or |dy| below 1/7) that fade
                        // towards the edge. At 0.9 they stay just under the core's peak.
                        g = Mathf.Max(g, streak * 0.9f);
                    }
                    byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(g) * 255f);
                    // The colour is white and the shape lives only in alpha, so the tint alone
                    // sets the hue.
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            t.SetPixels32(px);
            t.Apply(false);
            return t;
        }

        Fx MakeFx(string name, Sprite sp, Vector3 local, float scale, int order)
        {
            var m = MakeAdditive(out bool hdr);
            if (!m) return null;
            var go = new GameObject(name) { layer = _item.gameObject.layer };
            var t = go.transform;
            t.SetParent(_tr, false);
            // The effect is set 0.01 off the sprite plane along local z. Draw order comes from the
            // sorting order.
            t.localPosition = new Vector3(local.x, local.y, -0.01f);
            t.localScale = new Vector3(scale, scale, 1f);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sp;
            r.sharedMaterial = m;
            r.sortingLayerID = _item.sortingLayerID;
            // Dot and halo get +1 and the flash gets +2, so the flash draws over both.
            r.sortingOrder = _item.sortingOrder + order;
            r.enabled = false;
            return new Fx { T = t, R = r, M = m, Hdr = hdr };
        }

        /// <summary>
        /// The dot glow sits at the hand sprite's origin, so its frames line up only if they share
        /// the hand frames' size and pivot.
        /// </summary>
        void SetupFx()
        {
            // The dot glow starts on the first blue glow frame; UpdateFx keeps it on the frame
            // matching the hand frame and the last fired colour.
            if (BlueGlow != null && BlueGlow.Length > 0)
                _dot = MakeFx("PortalGun_DotGlow", BlueGlow[0], Vector3.zero, 1f, 1);
            // A procedural halo at the dot and a short starburst at the barrel mouth. The
            // textures are generated once and cached so later reloads do not leak a fresh
            // texture each time.
            if (!_glowTex) _glowTex = MakeTex(false);
            if (!_flashTex) _flashTex = MakeTex(true);
            var glow = Sprite.Create(_glowTex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            var flash = Sprite.Create(_flashTex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            // The 64 px texture at 100 px per unit is 0.64 units across, so at 0.4 scale the halo
            // is 0.256 units before the sprite's own scale.
            _halo = MakeFx("PortalGun_DotHalo", glow, _dotLocal, 0.4f, 1);
            _flash = MakeFx("PortalGun_MuzzleFlash", flash, _muzzleLocal, 1f, 2);
        }

        static void Tint(Fx f, Color c, float intensity, float alpha)
        {
            if (f == null) return;
            // With an HDR-capable material the intensity goes into the material colour and may
            // exceed 1, while alpha stays in the renderer colour. Each Fx owns its material, so
            // this affects only that effect. Otherwise intensity is folded into alpha and clipped
            // to 1.
            if (f.Hdr)
            {
                f.M.SetColor("_Color", new Color(c.r * intensity, c.g * intensity, c.b * intensity, 1f));
                f.R.color = new Color(1f, 1f, 1f, alpha);
            }
            else f.R.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha * intensity));
        }

        void Awake() { Resolve(); }

        void OnEnable()
        {
            if (!_resolved) Resolve();
            Active.Add(this);
            // The written pose and the tilt sign are forgotten, so the first frame after enabling
            // takes the game's current values as the base.
            _posApplied = _rotApplied = false;
            _signDone = false;
            _kickT = -1f;
            _flashT = -1f;
        }

        void OnDisable()
        {
            Active.Remove(this);
            _posApplied = _rotApplied = false;
            _kickT = -1f;
            _flashT = -1f;
            // The shared lamp is hidden only when the last hand art is disabled.
            if (Active.Count == 0 && _lamp) _lamp.gameObject.SetActive(false);
        }

        static void DropLamp()
        {
            if (_lamp) Object.Destroy(_lamp.gameObject);
            _lamp = null;
            _lampFx = null;
        }

        // Find the game's own headlamp in the loaded item databases. Lamp items are ranked by
        // name: headlamp spellings first, then anything with "head", then items with a lamp
        // module whose name contains "lamp" (but not "flash" or "flare").
        static void FindHeadlamp()
        {
            // This is set before searching, so the search runs only once even if it throws or
            // finds nothing.
            _tmplSearched = true;
            var log = Plugin.Log;
            try
            {
                var f = HarmonyLib.AccessTools.Field(typeof(CL_AssetManager), "databases");
                var dbs = f?.GetValue(null) as System.Collections.Generic.List<CL_AssetManager.WKDatabaseHolder>;
                if (dbs == null) { log.LogInfo("art: headlamp databases not accessible"); return; }
                GameObject best = null;
                CL_Lamp bestLamp = null;
                ItemExecutionModule_Lamp bestModule = null;
                int bestRank = int.MaxValue;
                foreach (var h in dbs)
                {
                    if (h?.database?.itemPrefabs == null) continue;
                    foreach (var g in h.database.itemPrefabs)
                    {
                        if (!g) continue;
                        var d = g.GetComponent<Item_Object>()?.itemData;
                        ItemExecutionModule_Lamp mod = null;
                        if (d?.executionModules != null)
                            foreach (var em in d.executionModules)
                                if (em is ItemExecutionModule_Lamp l) { mod = l; break; }
                        // The lamp module's own lamp object is preferred; otherwise any CL_Lamp
                        // under the prefab is used, inactive ones included.
                        var lamp = mod != null && mod.lampObject ? mod.lampObject : g.GetComponentInChildren<CL_Lamp>(true);
                        if (!lamp) continue;
                        string nm = (g.name + " " + d?.prefabName + " " + d?.itemName).ToLowerInvariant();
                        log.LogInfo("art: lamp item name='" + g.name + "' itemName='" + d?.itemName +
                            "' prefabName='" + d?.prefabName + "' tag='" + d?.itemTag +
                            "' lampModule=" + (mod != null) + " lamp='" + lamp.name + "'");
                        // The lower rank wins. Ties keep the first prefab met, since the
                        // comparison is strict. int.MaxValue marks an item that is not a candidate
                        // at all.
                        int rank = (nm.Contains("headlamp") || nm.Contains("head lamp") ||
                                    nm.Contains("head_lamp") || nm.Contains("headlight")) ? 0
                            : nm.Contains("head") ? 1
                            : (mod != null && nm.Contains("lamp") && !nm.Contains("flash") && !nm.Contains("flare")) ? 2
                            : int.MaxValue;
                        if (rank < bestRank) { best = g; bestLamp = lamp; bestModule = mod; bestRank = rank; }
                    }
                }
                if (!best || bestRank == int.MaxValue)
                {
                    log.LogInfo("art: headlamp not found among lamp items; gun light uses the fallback lamp");
                    return;
                }
                _template = bestLamp;
                if (bestModule != null) _tmplRotate = bestModule.rotateRate;
                log.LogInfo("art: headlamp = '" + best.name + "' (rank " + bestRank +
                    "); module rotateRate=" + _tmplRotate +
                    " showInHand=" + bestModule?.showWhenInHand +
                    " showInBag=" + bestModule?.showWhenInBag +
                    " showOutside=" + bestModule?.showWhenOutsideInventory);
                var root = best.transform;
                foreach (var t in best.GetComponentsInChildren<Transform>(true))
                {
                    var names = new System.Collections.Generic.List<string>();
                    foreach (var c in t.GetComponents<Component>())
                        names.Add(c ? c.GetType().Name : "<missing>");
                    log.LogInfo("art: headlamp " + RelPath(root, t) + ": " +
                        string.Join(", ", names) + " localPos=" + t.localPosition.ToString("0.###") +
                        " localEuler=" + t.localEulerAngles.ToString("0.#") +
                        " localScale=" + t.localScale.ToString("0.###") + " active=" + t.gameObject.activeSelf);
                }
                var sb = new System.Text.StringBuilder();
                foreach (var fi in typeof(CL_Lamp).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    sb.Append(fi.Name + '=' + fi.GetValue(bestLamp) + "; ");
                log.LogInfo("art: headlamp CL_Lamp '" + bestLamp.name + "' (path " + RelPath(root, bestLamp.transform) + ") fields: " + sb);
                foreach (var lt in best.GetComponentsInChildren<Light>(true))
                    log.LogInfo("art: headlamp Light " + RelPath(root, lt.transform) + " type=" + lt.type +
                        " intensity=" + lt.intensity + " range=" + lt.range + " spot=" + lt.spotAngle +
                        " color=" + lt.color + " cookie=" + (lt.cookie != null ? lt.cookie.name : "null"));
            }
            catch (System.Exception e) { log.LogWarning("art: headlamp search failed: " + e.Message); }
        }

        static string RelPath(Transform root, Transform t)
        {
            if (t == root) return "(root)";
            var sb = new System.Text.StringBuilder(t.name);
            var p = t.parent;
            while (p != null && p != root) { sb.Insert(0, p.name + "/"); p = p.parent; }
            return sb.ToString();
        }

        // Copy every public field of the headlamp's CL_Lamp onto the local one. Then
        // isEffector is turned off, and lampActive and prioritizeOnEnable are forced on.
        static void CopyTemplate(CL_Lamp dst)
        {
            if (_template == null) return;
            if (_lampFields == null)
                _lampFields = typeof(CL_Lamp).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (var fi in _lampFields)
                try { fi.SetValue(dst, fi.GetValue(_template)); } catch (System.Exception) { }
            // These overrides come after the copy, so they hold whatever state the headlamp's own
            // lamp was in.
            dst.isEffector = false;
            dst.lampActive = true;
            dst.prioritizeOnEnable = true;
        }

        void UpdateLight()
        {
            // Only the first enabled hand art drives the shared lamp, so it is moved and tinted
            // once per frame however many instances exist.
            if (Active.Count == 0 || Active[0] != this) return;
            var fxm = FXManager.fxMan;
            if (!PortalGunArt.GunLight || fxm == null)
            {
                if (_lamp) _lamp.gameObject.SetActive(false);
                return;
            }
            var cam = Camera.main;
            var player = ENT_Player.GetPlayer();
            if (cam == null || _tr == null) return;
            if (!_tmplSearched) FindHeadlamp();
            if (_lamp == null)
            {
                var go = new GameObject("PortalGun_GunLamp");
                // The lamp is created inactive so its fields are set before it is first enabled;
                // the revival step below activates it.
                go.SetActive(false); // built disabled
                _lamp = go.AddComponent<CL_Lamp>();
                if (_template != null)
                {
                    CopyTemplate(_lamp); // the game's own headlamp
                    _baseIntensity = _template.intensity;
                    _baseRange = _template.range;
                    _baseColor = _template.startColor;
                    // The lamp starts aligned with the camera so the first eased frames do not
                    // swing in from the identity rotation.
                    _lamp.transform.rotation = cam.transform.rotation; // first frame before the smooth takes over
                }
                else
                {
                    _lamp.anim = CL_Lamp.Animations.None;
                    _lamp.attentuation = 1;
                    _lamp.prioritizeOnEnable = true;
                    _lamp.lampActive = true;
                    _baseIntensity = 1f;
                    _baseRange = 4f;
                    _baseColor = Color.white;
                }
                _lampFx = null;
            }
            var cameraTransform = cam.transform;
            if (_template != null && player != null && player.camRoot != null)
            {
                // Headlamp-style transform: position at the player's camera root, rotation
                // eased toward the camera's.
                _lamp.transform.position = player.camRoot.transform.position;
                // The easing factor is deltaTime * rotateRate * 5. At 60 fps and a rate of 5 that
                // closes about 0.42 of the remaining angle per frame.
                _lamp.transform.rotation = Quaternion.Lerp(_lamp.transform.rotation,
                    cameraTransform.rotation, Time.deltaTime * _tmplRotate * 5f);
            }
            else
            {
                // Fallback offset below and ahead of the camera, on the side of the camera
                // the gun sprite is on.
                float side = Vector3.Dot(_tr.position - cameraTransform.position, cameraTransform.right) >= 0f ? 1f : -1f;
                // The fallback position is 0.3 ahead, 0.25 below and 0.2 towards the gun's side of
                // the camera, in world units.
                _lamp.transform.position = cameraTransform.position
                    + cameraTransform.forward * 0.3f
                    - cameraTransform.up * 0.25f
                    + cameraTransform.right * (side * 0.2f);
                _lamp.transform.rotation = cameraTransform.rotation;
            }
            var lightColor = PortalGunArt.LastFiredColor;
            // The light keeps the portal colour's hue but the headlamp's brightness: the brightest
            // channel is rescaled to the base colour's brightest. Portal (0, 0.25, 0.5) under a
            // white base becomes (0, 0.5, 1).
            float mx = Mathf.Max(lightColor.r, Mathf.Max(lightColor.g, lightColor.b));
            float baseMx = Mathf.Max(_baseColor.r, Mathf.Max(_baseColor.g, _baseColor.b));
            // A black base colour would zero the light, so it counts as full brightness.
            if (baseMx < 0.001f) baseMx = 1f;
            // A black portal colour cannot be normalised and is passed through unscaled.
            if (mx > 0.001f)
                lightColor = new Color(
                    lightColor.r / mx * baseMx,
                    lightColor.g / mx * baseMx,
                    lightColor.b / mx * baseMx, 1f);
            lightColor.a = 1f;
            _lamp.startColor = lightColor;
            _lamp.color = lightColor;
            float range = _baseRange * PortalGunArt.GunLightRange;
            _lamp.range = range;
            _lamp.curRange = range;
            _lamp.intensity = _baseIntensity * PortalGunArt.GunLightIntensity;
            if (_lampFx != fxm)
            {
                // Revival (the first time, and whenever the manager changed): disable/enable
                // re-registers the lamp with the current manager.
                _lamp.gameObject.SetActive(false);
                _lamp.gameObject.SetActive(true);
                _lampFx = fxm;
                // 0 arms the follow-up log 90 frames later; -1 means none is pending.
                _lampLogFrames = 0;
                if (PortalEffects.DebugLog) LogLamps(fxm, false);
            }
            else if (_lampLogFrames >= 0 && ++_lampLogFrames >= 90)
            {
                _lampLogFrames = -1;
                if (PortalEffects.DebugLog) LogLamps(fxm, true);
            }
            if (!_lamp.gameObject.activeSelf)
                _lamp.gameObject.SetActive(true);
        }

        static void LogLamps(FXManager fx, bool afterwards)
        {
            try
            {
                var all = AccessTools.Field(typeof(FXManager), "lights")?.GetValue(fx) as System.Collections.Generic.List<CL_Lamp>;
                var active = AccessTools.Field(typeof(FXManager), "lightsActive")?.GetValue(fx) as CL_Lamp[];
                // -1 means the list field could not be read and -2 the array, so the log tells
                // them apart.
                int count = all != null ? all.Count : -1;
                int idx = all != null ? all.IndexOf(_lamp) : -1;
                int slot = active != null ? System.Array.IndexOf(active, _lamp) : -2;
                Plugin.Log.LogInfo("GunLamp" + (afterwards ? " (+90 frames)" : "") +
                    ": registered=" + (idx >= 0 ? "yes" : "no") + " listIndex=" + idx +
                    " lamps=" + count + " activeSlot=" + slot +
                    " intensity=" + _lamp.intensity.ToString("F2") +
                    " range=" + _lamp.range.ToString("F1") +
                    " color=" + _lamp.color +
                    " lampActive=" + _lamp.lampActive +
                    " activeInHierarchy=" + _lamp.gameObject.activeInHierarchy);
                // First pass only (revival): who else is in the list and how strong.
                if (!afterwards && all != null)
                {
                    int shown = 0;
                    foreach (var l in all)
                    {
                        // At most ten other lamps are listed.
                        if (!l || l == _lamp || shown >= 10) continue;
                        shown++;
                        Plugin.Log.LogInfo("SceneLamp '" + l.name + "': intensity=" + l.intensity.ToString("F2") +
                            " range=" + l.range.ToString("F1") + " curRange=" + l.curRange.ToString("F1") +
                            " color=" + l.color + " anim=" + l.anim + " angle=" + l.angle.ToString("F0") +
                            " attenuation=" + l.attentuation);
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("GunLamp log failed: " + e.Message); }
        }

        void OnDestroy()
        {
            Active.Remove(this);
            // The lamp is shared, so it is destroyed only with the last hand art. The cached glow
            // and flash textures are static and outlive every instance.
            if (Active.Count == 0) DropLamp();
            if (_own) Object.Destroy(_own);
            if (_dot != null && _dot.M) Object.Destroy(_dot.M);
            if (_halo != null && _halo.M) Object.Destroy(_halo.M);
            if (_flash != null && _flash.M) Object.Destroy(_flash.M);
        }

        // Length of the recoil settle in seconds: the configured value, else the baked handgun
        // recoil clip's length, else a fallback estimate.
        static float Duration
        {
            get
            {
                float cfg = PortalGunArt.RecoilDurationConfig;
                // Values of 0.01 s or less count as unset.
                if (cfg > 0.01f) return cfg;
                return HandgunRecoil.Baked && HandgunRecoil.Duration > 0.01f
                    ? HandgunRecoil.Duration
                    : FallbackDuration;
            }
        }

        /// <summary>
        /// This compares components exactly rather than using Quaternion ==, which Unity treats as
        /// equal within a tolerance. A small rotation set by the game must not be mistaken for our
        /// own write.
        /// </summary>
        static bool SameRot(Quaternion a, Quaternion b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        void LateUpdate()
        {
            // Reload the config on the reload key. Once per frame no matter how many hand
            // components are alive.
            if (_reloadFrame != Time.frameCount)
            {
                // Whichever hand art runs first in a frame checks the reload key; the others see
                // the same frame stamp and skip it.
                _reloadFrame = Time.frameCount;
                if (KeyReader.WasPressedThisFrame(PortalGunArt.ReloadKey))
                    PortalGunArt.ReloadConfig();
            }
            if (_item == null || _tr == null) return;
            UpdateLight();

            float dur = Duration;
            float t = -1f; // seconds into the settle, or -1 when none is running
            if (_kickT >= 0f)
            {
                t = _kickT + Time.deltaTime;
                // The settle ends once elapsed time reaches the duration. -1 marks idle for both
                // the frame swap and ApplyPose.
                if (t >= dur)
                {
                    t = -1f;
                    _kickT = -1f;
                }
                else _kickT = t;
            }

            // Frame swap: the recoil animation while a settle runs, the held frame at rest.
            // Colour from the last fired portal; see UpdateFx.
            bool blue = PortalGunArt.LastFired == PortalId.A;
            var frames = blue ? BlueFrames : OrangeFrames;
            int fi = 0;
            if (frames != null && frames.Length > 0)
            {
                if (t >= 0f && frames.Length > 1)
                    fi = 1 + Mathf.Min(frames.Length - 2, (int)(t / dur * (frames.Length - 1)));
                var sp = frames[fi];
                if (sp != null && _item.sprite != sp) _item.sprite = sp;
            }

            ApplyPose(t, dur);

            UpdateFx(blue, fi);

            // Hidden renderers are disabled again every frame, so one the game re-enables is
            // hidden by this LateUpdate.
            for (int i = 0; i < _hidden.Length; i++)
                if (_hidden[i] != null && _hidden[i].enabled) _hidden[i].enabled = false;
        }

        // Transform-level recoil settle: the kick ramps up along the barrel axis over the first
        // part of the settle and eases back over the remainder. `t` is the time into the settle
        // or -1 for none. Writes are a single relative offset each way; see the note above
        // _posApplied for the ratchet this avoids.
        void ApplyPose(float t, float dur)
        {
            var ls = _baseScale * PortalGunArt.HandSpriteScale;
            // The scale derives from the size captured in Resolve, so the config multiplier does
            // not compound across frames.
            if (_tr.localScale != ls) _tr.localScale = ls;

            // Rotation: the tilt goes about the sprite's own viewing axis, with the sign from
            // ComputeTiltSign.
            var baseRot = _tr.localRotation;
            // The transform still holds exactly what was written last frame, so the game set no
            // new pose and the saved base is reused. Any other value is the game's fresh pose and
            // becomes the base, so the tilt is never applied on top of itself.
            if (_rotApplied && SameRot(baseRot, _rotW)) baseRot = _rotBase; // game kept ours
            float tilt = PortalGunArt.HandTiltDown;
            // The sign is found once per enable, on the first frame that has a tilt.
            if (tilt != 0f && !_signDone) { _tiltSign = ComputeTiltSign(); _signDone = true; }
            _rotBase = baseRot;
            _rotW = tilt != 0f ? baseRot * Quaternion.AngleAxis(_tiltSign * tilt, Vector3.forward) : baseRot;
            _tr.localRotation = _rotW;
            _rotApplied = true;

            // Position: the configured shift back and offset at rest, plus the kick back.
            var basePos = _tr.localPosition;
            // The same rule holds for position. The stored base is reused only while the game
            // leaves our written value in place; otherwise the kick and offset would stack frame
            // after frame.
            if (_posApplied && basePos == _posW) basePos = _posBase; // game kept ours

            float add = 0f;
            if (t >= 0f)
            {
                float f = t / dur;
                // This ramps linearly from 0 to 1 over the first PushFraction of the settle, then
                // linearly back to 0 at the end. With a 0.55 s settle the peak is at 0.066 s. At f
                // = 0.56, cur = 1 - 0.44 / 0.88 = 0.5.
                float cur = f < PushFraction ? f / PushFraction : 1f - (f - PushFraction) / (1f - PushFraction);
                add = Mathf.Clamp01(cur) * PortalGunArt.RecoilDistancePx;
            }
            float back = PortalGunArt.HandShiftBackPx + add;
            var so = PortalGunArt.HandSpriteOffset;
            // `back` px along the axis towards the rear, converted to local units and scaled
            // like the sprite.
            var kickLocal = _rotW * Vector3.Scale(ls, _axis * (back * 0.01f));
            _posBase = basePos;
            _posW = basePos + kickLocal + new Vector3(so.x, so.y, 0f);
            _tr.localPosition = _posW;
            _posApplied = true;
        }

        // The sign of the tilt: the muzzle anchor is turned by +10 and -10 degrees about the
        // viewing axis and compared along the camera's up. The flip setting gives the fallback.
        float ComputeTiltSign()
        {
            float fallback = PortalGunArt.FlipXEnabled ? -1f : 1f;
            try
            {
                var cam = Camera.main;
                if (cam == null) return fallback;
                var up = cam.transform.up;
                var probe = Quaternion.Euler(0f, 0f, 10f) * _muzzleLocal;
                float sp = Vector3.Dot(_tr.TransformVector(probe), up);
                float sn = Vector3.Dot(_tr.TransformVector(Quaternion.Euler(0f, 0f, -10f) * _muzzleLocal), up);
                // no probe effect (degenerate transform): keep the fallback
                const float eps = 1e-6f;
                if (Mathf.Abs(sp - sn) < eps) return fallback;
                // The sign is chosen whose +10 degree turn puts the muzzle lower along camera up,
                // so a positive HandTiltDown tips the muzzle down.
                float sign = sp < sn ? 1f : -1f;
                if (PortalGunArt.DebugLog)
                    Plugin.Log.LogInfo("art: tilt sign " + sign.ToString("+0;-0") +
                        " (muzzle up-dot +10deg " + sp.ToString("0.####") +
                        ", -10deg " + sn.ToString("0.####") +
                        "; default would be " + fallback.ToString("+0;-0") + ")");
                return sign;
            }
            catch (System.Exception)
            {
                return fallback;
            }
        }

        // Glow stack: the dot glow following the hand frame in the last fired colour, the halo
        // around it, and the muzzle flash for a short time after a kick.
        void UpdateFx(bool blue, int fi)
        {
            var lightColor = PortalGunArt.LastFiredColor;
            float glow = PortalGunArt.DotGlow;
            bool glowOn = glow > 0f;
            if (_dot != null)
            {
                var gs = blue ? BlueGlow : OrangeGlow;
                if (gs != null && gs.Length > 0)
                {
                    // A glow set may be shorter than the hand frames; past its end the last glow
                    // frame is reused.
                    var sp = gs[Mathf.Min(fi, gs.Length - 1)];
                    if (_dot.R.sprite != sp) _dot.R.sprite = sp;
                }
                _dot.R.enabled = glowOn;
                if (glowOn) Tint(_dot, lightColor, glow, 1f);
            }
            if (_halo != null)
            {
                _halo.R.enabled = glowOn;
                // The halo gets half the dot's intensity, capped at 1.5, at 0.6 alpha.
                if (glowOn) Tint(_halo, lightColor, Mathf.Min(glow * 0.5f, 1.5f), 0.6f);
            }
            if (_flash != null)
            {
                bool fOn = false;
                if (_flashT >= 0f && PortalGunArt.MuzzleFlash)
                {
                    _flashT += Time.deltaTime;
                    if (_flashT < FlashSeconds)
                    {
                        // Over FlashSeconds the flash grows from 0.55 to 1 times its configured
                        // scale while its alpha fades from 1 to 0. At 0.045 s it is at 0.775 scale
                        // and half alpha.
                        float f = _flashT / FlashSeconds;
                        fOn = true;
                        float s = Mathf.Lerp(0.55f, 1f, f) * PortalGunArt.MuzzleFlashScale;
                        _flash.T.localScale = new Vector3(s, s, 1f);
                        Tint(_flash, lightColor, PortalGunArt.MuzzleFlashIntensity, 1f - f);
                    }
                    else _flashT = -1f;
                }
                _flash.R.enabled = fOn;
            }
        }

        bool Kick()
        {
            // Before Resolve finds the sprite there is nothing to move, so this hand art is not
            // counted.
            if (_tr == null) return false;
            _kickT = 0f;
            _flashT = 0f;
            return true;
        }

        public static int KickAll()
        {
            // This returns how many hand arts started a kick, zero when none is enabled and
            // resolved.
            int n = 0;
            for (int i = 0; i < Active.Count; i++)
                if (Active[i].Kick()) n++;
            return n;
        }
    }
}
