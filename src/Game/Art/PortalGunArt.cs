/*
 * Drives the portal gun's custom visuals. BindConfig reads the "Art" config entries, and the
 * getters return hard-coded fallbacks until it has run. At startup, Apply turns two hand sprite
 * sheets into sprite and glow frames, bakes recoil from the donor hand, adds the hand behaviour
 * and builds the world model sized from the hammer prefab. OnFire records the fired portal and
 * plays its sound, and only when art is enabled updates the glow, kicks the hands and applies
 * recoil. Apply reads several entries through .Value directly, so BindConfig has to run first or
 * those steps land in their catch blocks and report "fallback".
 */
using System;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;
using PortalGun.Core;
using PortalGun.Game.Portals;

namespace PortalGun.Game.Art
{
    /// <summary>
    /// Custom portal gun art: a hand-held sprite sheet shown over the donor's
    /// held visuals and a rebuilt world model for the dropped/pickup item.
    /// Toggle Art.Enabled=false for donor visuals.
    ///
    /// Visual flow:
    ///   - Apply loads the blue/orange hand sheets, derives their glow maps,
    ///     bakes the donor handgun's recoil and builds the world model.
    ///   - OnFire tints the glow by the fired portal and kicks every held hand.
    ///   - The reload key while holding the gun re-reads the config file
    ///     (BepInEx only reads it at launch); a restart is still needed for
    ///     the world model rebuild and WorldModelEuler*.
    /// </summary>
    internal static class PortalGunArt
    {
        /// <summary>
        /// Blue tint for PortalId.A and orange tint for PortalId.B, chosen by LastFiredColor.
        /// </summary>
        public static readonly Color ColorA = new Color(0.1f, 0.5f, 1f);
        public static readonly Color ColorB = new Color(1f, 0.5f, 0.1f);
        /// <summary>
        /// Starts at A, so until a shot is fired the glow, and the colour that Apply passes to the
        /// world model, is blue.
        /// </summary>
        public static PortalId LastFired = PortalId.A;
        // Colour of the last fired portal; persists between shots.
        public static Color LastFiredColor =>
            LastFired == PortalId.A ? ColorA : ColorB;

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// This and the other getters read .Value on every access, so a value changed by
        /// ReloadConfig shows at the next read. An unbound entry falls back to a constant, which
        /// here is true.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;

        private static ConfigEntry<float> _handScale;
        public static float HandSpriteScale => _handScale != null ? _handScale.Value : 1.4f;

        /// <summary>
        /// Read only inside Apply and exposed by no getter, so changing them after startup, even
        /// with a reload, has no effect on the model already built.
        /// </summary>
        private static ConfigEntry<float> _modelLength, _modelEx, _modelEy, _modelEz;

        // Pose lives in config, so a config reload picks up every Art value
        // from disk (see ReloadConfig).
        private static ConfigEntry<float> _handOx, _handOy, _recoilDist, _recoilDur,
            _tiltDown, _dotGlow, _shiftBack;
        // How far back the static sprite position is shifted along the
        // muzzle-to-rear axis, in sprite pixels. Live; applies to either hand.
        public static float HandShiftBackPx =>
            _shiftBack != null ? _shiftBack.Value : 40f;

        // The held offset as currently configured.
        public static Vector2 HandOffsetLive => HandSpriteOffset;

        private static ConfigEntry<string> _reloadKey;
        public static string ReloadKey
        {
            get
            {
                // Unbound fallback, equal to the bound default.
                if (_reloadKey == null)
                {
                    return "F11";
                }
                return _reloadKey.Value;
            }
        }

        // Re-reads the config file from disk so tweaks made while play is running
        // apply immediately.
        public static void ReloadConfig()
        {
            try
            {
                // Without a prior BindConfig, _cfg is null and nothing is re-read, but the success
                // line below is still logged.
                _cfg?.Reload();
                Plugin.Log.LogInfo("config reloaded");
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack. Values already read keep their
                // previous state.
                Plugin.Log.LogWarning("config reload failed: " + e.Message);
            }
        }

        private static ConfigEntry<bool> _flipX;
        /// <summary>
        /// Only this getter treats an unbound entry as true. Apply reads _flipX.Value directly.
        /// </summary>
        public static bool FlipXEnabled => _flipX == null || _flipX.Value;
        /// <summary>
        /// Unbound fallbacks here (20 and 2) differ from the bound defaults (5 and 2.1).
        /// </summary>
        public static float HandTiltDown => _tiltDown != null ? _tiltDown.Value : 20f;
        public static float DotGlow => _dotGlow != null ? _dotGlow.Value : 2f;

        private static ConfigEntry<bool> _muzzleFlash;
        public static bool MuzzleFlash => _muzzleFlash == null || _muzzleFlash.Value;
        private static ConfigEntry<float> _flashScale, _flashInt;
        // Clamped so a bad edit can't hide the flash or blow it out.
        public static float MuzzleFlashScale => _flashScale != null ? Mathf.Clamp(_flashScale.Value, 0.02f, 2f) : 1.3f;
        /// <summary>
        /// Out-of-range edits are clamped. For example, a scale of 5 gives 2 and an intensity of -1
        /// gives 0.
        /// </summary>
        public static float MuzzleFlashIntensity => _flashInt != null ? Mathf.Clamp(_flashInt.Value, 0f, 4f) : 3.15f;

        private static ConfigEntry<bool> _gunLight;
        public static bool GunLight => _gunLight == null || _gunLight.Value;
        private static ConfigEntry<float> _gunLightInt;
        // Multiplier on the headlamp trinket's light intensity.
        public static float GunLightIntensity => _gunLightInt != null ? Mathf.Max(0f, _gunLightInt.Value) : 0.5f;
        private static ConfigEntry<float> _gunLightRange;
        // Multiplier on that same light's range.
        public static float GunLightRange => _gunLightRange != null ? Mathf.Max(0.1f, _gunLightRange.Value) : 0.25f;

        private static ConfigEntry<bool> _neutralize;
        public static bool NeutralizeDonorMaterial => _neutralize == null || _neutralize.Value;

        public static float RecoilDistancePx => _recoilDist != null ? _recoilDist.Value : 10f;
        /// <summary>
        /// -1 is passed through unchanged; this getter does not resolve it to a duration.
        /// </summary>
        public static float RecoilDurationConfig => _recoilDur != null ? _recoilDur.Value : -1f;
        /// <summary>
        /// Unbound gives zero offset rather than the bound default (0.15, -0.12). _handOy is
        /// assumed bound whenever _handOx is, since BindConfig sets both.
        /// </summary>
        public static Vector2 HandSpriteOffset =>
            _handOx != null ? new Vector2(_handOx.Value, _handOy.Value) : Vector2.zero;

        /// <summary>
        /// Read only in OnFire. When unbound, camera shake counts as on and pushback counts as off.
        /// </summary>
        private static ConfigEntry<bool> _camShake;
        private static ConfigEntry<bool> _pushback;

        // -1 = auto (median alpha of the donor material's main texture).
        private static ConfigEntry<int> _atlasAlpha;
        /// <summary>
        /// -1 and 0-255 are passed through as read. The range check is the AcceptableValueRange
        /// given in BindConfig.
        /// </summary>
        public static int AtlasAlphaConfig => _atlasAlpha != null ? _atlasAlpha.Value : -1;

        // 0 = the old single-box collider.
        private static ConfigEntry<int> _colliderPieces;
        /// <summary>
        /// Clamped again here, so an edited 20 gives 16. 6 is used when unbound.
        /// </summary>
        public static int ColliderPieces => _colliderPieces != null ? Mathf.Clamp(_colliderPieces.Value, 0, 16) : 6;
        private static ConfigEntry<bool> _debugLog;
        /// <summary>
        /// Unlike the other boolean getters, an unbound entry means off.
        /// </summary>
        public static bool DebugLog => _debugLog != null && _debugLog.Value;

        private static ConfigFile _cfg;
        /// <summary>
        /// Keeps the ConfigFile so ReloadConfig can re-read it later. Each Bind returns the entry
        /// with any value already saved in the file, so the defaults below apply only to keys the
        /// file lacks.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            _cfg = cfg;
            _enabled = cfg.Bind("Art", "Enabled", true,
                "Use the custom gun art (hand sprite, world model). false = donor visuals exactly as before. Needs a game restart.");
            _modelLength = cfg.Bind("Art", "WorldModelLength", 0f,
                "Longest dimension of the dropped/pickup gun model, in meters. 0 = auto: the same as the game's hammer item. Needs a game restart.");
            _modelEx = cfg.Bind("Art", "WorldModelEulerX", 0f,
                "Extra rotation (degrees, X) in the inventory view frame (X right, Y up, Z away from the viewer), on top of the default bag pose. Needs a game restart.");
            _modelEy = cfg.Bind("Art", "WorldModelEulerY", 0f,
                "Extra rotation (degrees, Y) in the inventory view frame, on top of the default bag pose. Needs a game restart.");
            _modelEz = cfg.Bind("Art", "WorldModelEulerZ", 0f,
                "Extra rotation (degrees, Z; positive = counter-clockwise as seen) in the inventory view frame, on top of the default bag pose. Needs a game restart.");
            _handScale = cfg.Bind("Art", "HandSpriteScale", 1.4f,
                "Scale of the held gun sprite. Live.");
            _handOx = cfg.Bind("Art", "HandSpriteOffsetX", 0.15f,
                "Local X offset of the held gun sprite (added to the donor position). Live.");
            _handOy = cfg.Bind("Art", "HandSpriteOffsetY", -0.12f,
                "Local Y offset of the held gun sprite (added to the donor position). Live.");
            _tiltDown = cfg.Bind("Art", "HandSpriteTiltDown", 5f,
                "Rotate the held gun sprite in its own plane by this many degrees so the barrel points lower on screen. Live.");
            _shiftBack = cfg.Bind("Art", "HandSpriteShiftBack", 33f,
                "Static offset of the held gun sprite in sprite pixels along the muzzle-to-rear axis (moves it down and outward in either hand). Live.");
            _reloadKey = cfg.Bind("Art", "ReloadConfigKey", "F11",
                "Key (while holding the gun) that re-reads the config file so Art pose/recoil/glow values can be tuned live. Live.");
            _dotGlow = cfg.Bind("Art", "DotGlow", 2.1f,
                "Intensity of the emissive glow on the colour-coded dot (and barrel) of the held gun; blue or orange by last fired portal. 0 = off. Live.");
            _muzzleFlash = cfg.Bind("Art", "MuzzleFlash", true,
                "Flash at the held gun's barrel when firing, tinted by the fired portal. Live.");
            _flashScale = cfg.Bind("Art", "MuzzleFlashScale", 1.3f,
                "Peak sprite scale of the muzzle flash (it grows from 0.55x to 1x of this). Live.");
            _flashInt = cfg.Bind("Art", "MuzzleFlashIntensity", 3.15f,
                "HDR intensity of the muzzle flash (clamped to 4). Live.");
            _gunLight = cfg.Bind("Art", "GunLight", true,
                "Weak point light at the held gun, tinted by the last fired portal colour. Live.");
            _gunLightInt = cfg.Bind("Art", "GunLightIntensity", 0.5f,
                "Multiplier on the headlamp trinket light intensity (1 = same as the headlamp). Live.");
            _gunLightRange = cfg.Bind("Art", "GunLightRange", 0.25f,
                "Multiplier on the headlamp trinket light range (1 = same as the headlamp). Live.");
            _recoilDist = cfg.Bind("Art", "RecoilDistance", 10f,
                "Held gun recoil: linear kick distance in sprite pixels, back along the gun (muzzle toward rear). Live.");
            _recoilDur = cfg.Bind("Art", "RecoilDuration", -1f,
                "Held gun recoil and sprite-frame cycle length in seconds. -1 = the handgun's baked use-animation length (fallback 0.55). Live.");
            _neutralize = cfg.Bind("Art", "NeutralizeDonorMaterial", true,
                "Give the held gun sprite its own material copy with the donor's emission/glow textures cleared (removes a stray glowing speck). Needs a game restart.");
            _camShake = cfg.Bind("Art", "RecoilCameraShake", true,
                "Fire the handgun's camera shake and camera recoil kick (the exact calls HandItem_Shoot makes) when the portal gun fires. Live.");
            _pushback = cfg.Bind("Art", "RecoilPushback", false,
                "Gameplay: push the player back like the handgun's recoil (same formula; airborne shots can drop your grip). Live.");
            // The range travels with the description, so BepInEx itself keeps stored values within
            // -1..255.
            _atlasAlpha = cfg.Bind("Art", "AtlasAlpha", -1,
                new ConfigDescription(
                    "Alpha written to every pixel of the world model's atlas. -1 = median alpha of the donor material's texture, 0-255 = fixed. Needs a game restart.",
                    new AcceptableValueRange<int>(-1, 255)));
            _colliderPieces = cfg.Bind("Art", "ColliderPieces", 6,
                new ConfigDescription(
                    "Convex collider pieces along the gun's length (0 = single box like before). Needs restart.",
                    new AcceptableValueRange<int>(0, 16)));
            _flipX = cfg.Bind("Art", "HandSpriteFlipX", true,
                "Mirror the held gun sprite horizontally (pixels flipped at load). Needs a game restart.");
            _keyOut = cfg.Bind("Art", "KeyOutBackground", true,
                "Make a near-white background connected to the hand sprite's border transparent (only when the image has no transparency). Needs a game restart.");
            _debugLog = cfg.Bind("Art", "DebugLog", false,
                "Log one line per shot with how many held gun hands were kicked. Live.");
        }

        /// <summary>
        /// Bound in BindConfig and read only in Apply.
        /// </summary>
        private static ConfigEntry<bool> _keyOut;

        /// <summary>
        /// Called per shot with the portal that was fired.
        /// </summary>
        public static void OnFire(PortalId id)
        {
            // Recorded and voiced before the Enabled check, so LastFired and the shoot sound
            // follow shots even with donor visuals.
            LastFired = id;
            Audio.PortalSfx.PlayShoot(id);
            if (!Enabled)
            {
                return;
            }
            try
            {
                // The glow is set before the kick so the tint matches the portal just fired.
                GunWorldModel.SetGlow(LastFiredColor);
                // Sprite kick + camera kick + pushback: all gated behind
                // Enabled above, like the rest of gun art visuals.
                int active = PortalGunHandArt.KickAll();
                // First argument is camera shake (on unless the entry is false), second is
                // pushback (off unless the entry is true).
                HandgunRecoil.ApplyFire(_camShake == null || _camShake.Value,
                    _pushback != null && _pushback.Value);
                if (DebugLog)
                {
                    Plugin.Log.LogInfo(
                        $"PortalGun art: recoil kicked {active} active hand(s)");
                }
            }
            catch (Exception e)
            {
                // Any throw here skips the remaining steps for this shot. LastFired is already
                // updated.
                Plugin.Log.LogWarning("PortalGunArt.OnFire failed: " + e.Message);
            }
        }

        // Loads the hand sprite sheets (optionally keyed out and flipped),
        // derives their glow maps and builds the world model.
        public static void Apply(GameObject handTemplate, GameObject itemTemplate, ManualLogSource log)
        {
            // Returns before touching either template, so donor visuals stay as they are.
            if (!Enabled)
            {
                log.LogInfo("PortalGun art: disabled by config (donor visuals)");
                return;
            }
            // Both statuses stay "fallback" unless their step finishes. This includes a missing
            // sheet, which adds no hand behaviour and throws nothing.
            string handStatus = "fallback";
            string modelStatus = "fallback";
            try
            {
                Texture2D blue = PortalArt.LoadTexture("gun_hand_blue_sheet.png");
                Texture2D orange = PortalArt.LoadTexture("gun_hand_orange_sheet.png");
                // Both sheets are required. If either fails to load, the whole hand step is
                // skipped silently.
                if (blue != null && orange != null)
                {
                    // Key-out and flip change the textures in place and run before slicing and
                    // before emission. That way the frames and glow maps both see the processed
                    // pixels.
                    if (_keyOut.Value) { KeyOut(blue, "blue", log); KeyOut(orange, "orange", log); }
                    if (_flipX.Value) { FlipX(blue); FlipX(orange); }
                    // Sprite.Create refers to the texture rather than copying it, so the blue and
                    // orange frames share their sheets.
                    PortalGunHandArt.BlueFrames = MakeFrames(blue);
                    PortalGunHandArt.OrangeFrames = MakeFrames(orange);
                    PortalGunHandArt.FlippedX = _flipX.Value;
                    // Emission maps have the source's size, so MakeFrames cuts them into the same
                    // frame count and rects as the sprites.
                    PortalGunHandArt.BlueGlow = MakeFrames(MakeEmission(blue, true));
                    PortalGunHandArt.OrangeGlow = MakeFrames(MakeEmission(orange, false));
                    // Bake the recoil from the donor handgun before the
                    // behaviour is attached and configured.
                    HandgunRecoil.Bake(log, handTemplate);
                    // Scale and offset are handed over once, at their values at this moment.
                    handTemplate.AddComponent<PortalGunHandArt>().Configure(HandSpriteScale, HandSpriteOffset);

                    // Reports the sheet size, frame count and whether recoil was baked. Only
                    // blue's frame count is shown.
                    handStatus = $"sprites ok ({blue.width}x{blue.height}, {PortalGunHandArt.BlueFrames.Length} frames); recoil {(HandgunRecoil.Baked ? $"baked {HandgunRecoil.Duration:0.###}s" : "screen-space fallback")}";
                }
            }
            catch (Exception e) { log.LogWarning($"PortalGun art: hand sprites failed: {e}"); }
            try
            {
                // Example: a config of 0 with a hammer length of 0.42 gives 0.42, and if the
                // hammer is not found it gives 0.35. A positive config such as 0.5 is used
                // whatever the hammer measures.
                float len = _modelLength.Value;
                float hammer = HammerLength(log);
                if (len <= 0f) len = hammer > 0f ? hammer : 0.35f;
                Item_Object io = itemTemplate.GetComponent<Item_Object>();
                // The item's upDirection is used when the template has an Item_Object, otherwise
                // world up.
                Vector3 upDir = io != null ? io.itemData.upDirection : Vector3.up;
                log.LogInfo($"PortalGun art: world model length {len:0.###} m (hammer {(hammer > 0f ? hammer.ToString("0.###") : "not found")}, config {_modelLength.Value:0.###}); item upDirection {upDir:0.##}");
                // Extra inventory-view rotation; never applied to the hand sprite.
                string modelResult = GunWorldModel.Build(
                    itemTemplate, len,
                    new Vector3(_modelEx.Value, _modelEy.Value, _modelEz.Value),
                    upDir, LastFiredColor, log);
                // A null result leaves the status "fallback" without being treated as an error.
                if (modelResult != null)
                {
                    modelStatus = modelResult;
                }
            }
            catch (Exception e) { log.LogWarning($"PortalGun art: world model failed: {e}"); }
            // Donor materials diagnostic.
            ArtDiagnostics.LogHandgun(log, "Item_PortalGun");
            log.LogInfo("PortalGun art: hand " + handStatus + "; world model " + modelStatus);
        }

        // Keeps only pixels clearly tinted toward the portal colour: blue over
        // red for the blue sheet, red over blue and green for the orange one.
        private static Texture2D MakeEmission(Texture2D src, bool blue)
        {
            // Pixels that fail the test stay default Color32, which is fully transparent black in
            // the emission map.
            Color32[] pixels = src.GetPixels32();
            Color32[] emission = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                // Near-transparent pixels (alpha below 16) never glow, including ones that key-out
                // made transparent.
                if (c.a < 16) continue;
                // Example: (40,120,220) passes the blue test since 220-40=180>60 and 220>=120.
                // (240,140,40) passes the orange test since 240-40=200>80 and 240>160. White fails
                // both tests.
                bool hot = blue
                    ? (c.b - c.r > 60 && c.b >= c.g)
                    : (c.r - c.b > 80 && c.r > c.g + 20);
                if (hot) emission[i] = c;
            }
            Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            t.name = src.name + "_emission";
            // Point filtering and clamping keep the glow on the same hard texel edges as the pixel
            // sprite.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(emission);
            // No mipmaps are generated. The default argument leaves the texture readable.
            t.Apply(false);
            return t;
        }

        // Mirrors the texture horizontally through BackgroundKey's byte-level flip.
        private static void FlipX(Texture2D t)
        {
            // Packs each pixel as r,g,b,a bytes in GetPixels32 order, with rows from the bottom.
            Color32[] pixels = t.GetPixels32();
            byte[] raw = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                raw[i * 4 + 0] = pixels[i].r;
                raw[i * 4 + 1] = pixels[i].g;
                raw[i * 4 + 2] = pixels[i].b;
                raw[i * 4 + 3] = pixels[i].a;
            }
            // The flipped result is read back from the same buffer, so the texture keeps its size
            // and format.
            BackgroundKey.FlipX(raw, t.width, t.height);
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(raw[i * 4 + 0], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
            }
            t.SetPixels32(pixels);
            t.Apply(false);
        }

        // Makes a near-white background connected to the border transparent;
        // art with its own transparency is left alone.
        private static void KeyOut(Texture2D t, string name, ManualLogSource log)
        {
            // Uses the same r,g,b,a packing as FlipX.
            Color32[] pixels = t.GetPixels32();
            byte[] raw = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                raw[i * 4 + 0] = pixels[i].r;
                raw[i * 4 + 1] = pixels[i].g;
                raw[i * 4 + 2] = pixels[i].b;
                raw[i * 4 + 3] = pixels[i].a;
            }
            // 250 is the threshold passed for "near-white". The returned count is the number of
            // background pixels changed.
            int converted = BackgroundKey.KeyOutWhite(raw, t.width, t.height, 250);
            if (converted > 0)
            {
                // Only alpha is copied back, so the RGB of keyed pixels is kept. The texture is
                // re-uploaded only when something changed.
                for (int i = 0; i < pixels.Length; i++) pixels[i].a = raw[i * 4 + 3];
                t.SetPixels32(pixels);
                t.Apply(false);
            }
            log.LogInfo($"PortalGun art: hand sprite {name}: keyed out {converted} background pixels"
                + (converted == 0 ? " (image already has transparency or no white border)" : ""));
        }

        /// <summary>
        /// Returns the hammer prefab's longest extent in metres, or 0 when it can't be measured,
        /// which Apply treats as "use 0.35".
        /// </summary>
        private static float HammerLength(ManualLogSource log)
        {
            try
            {
                // Looks in the item-prefab table first, then falls back to the plain asset by the
                // same name.
                Item_Object prefab = CL_AssetManager.GetItemObjectPrefab("Item_Hammer");
                if (prefab == null)
                {
                    GameObject go = CL_AssetManager.GetAssetGameObject("Item_Hammer");
                    if (go != null) prefab = go.GetComponent<Item_Object>();
                }
                if (prefab == null)
                {
                    log.LogWarning("PortalGun art: hammer prefab 'Item_Hammer' not found");
                    return 0f;
                }
                Transform hammer = prefab.transform;
                Vector3 scale = hammer.lossyScale;
                Vector3 localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                // Starts with an inverted box (min at +MaxValue, max at -MaxValue) so the first
                // corner sets both bounds.
                Vector3 localMax = -localMin;
                int meshes = 0;
                // The true argument includes inactive children, so hidden parts of the hammer
                // count toward its size.
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    meshes++;
                    Bounds b = mf.sharedMesh.bounds;
                    // Visits all eight corners of each mesh's local bounds. They go to world space
                    // and then into the hammer root's local frame, which gives a box aligned with
                    // the hammer rather than with the world.
                    for (int sx = -1; sx <= 1; sx += 2)
                        for (int sy = -1; sy <= 1; sy += 2)
                            for (int sz = -1; sz <= 1; sz += 2)
                            {
                                Vector3 world = mr.transform.TransformPoint(
                                    b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz)));
                                // Scaling by the hammer's scale yields its world size.
                                Vector3 v = Vector3.Scale(hammer.InverseTransformPoint(world), scale);
                                localMin = Vector3.Min(localMin, v);
                                localMax = Vector3.Max(localMax, v);
                            }
                }
                // Renderers without a mesh filter or mesh are not counted. If none remain, the
                // min/max box was never set.
                if (meshes == 0)
                {
                    log.LogWarning("PortalGun art: hammer prefab has no mesh renderers");
                    return 0f;
                }
                Vector3 s = localMax - localMin;
                // The largest of the three extents is taken without regard to which axis the
                // handle runs along.
                float longest = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                log.LogInfo($"PortalGun art: hammer prefab '{prefab.itemData.prefabName}' found: {meshes} meshes, " +
                    $"size {s.x:0.###}x{s.y:0.###}x{s.z:0.###} m, longest {longest:0.###} m, " +
                    $"upDirection {prefab.itemData.upDirection:0.##}, inventoryScale {prefab.itemData.inventoryScale:0.###}, root scale {scale:0.##}");
                return longest;
            }
            catch (Exception e) { log.LogWarning("PortalGun art: hammer size lookup failed: " + e.Message); return 0f; }
        }

        // Splits a vertical sheet into frames: square frames when the height is
        // a multiple of the width, otherwise four.
        private static Sprite[] MakeFrames(Texture2D t)
        {
            // Example: 64x256 gives 256%64=0, so frames are 64 high and there are 4 of them.
            // 64x200 gives frames 50 high, 4 of them. 100x50 gives frames 12 high, 4 of them, and
            // the 2 leftover rows are unused.
            int fh = t.height % t.width == 0 ? t.width : t.height / 4;
            int count = Mathf.Max(1, t.height / fh);
            Sprite[] frames = new Sprite[count];
            for (int i = 0; i < count; i++)
            {
                // Rect y counts from the bottom, so frame 0 is the top slice. For 64x256, frame 0
                // starts at y=192. Pivot is the centre at 100 pixels per unit.
                frames[i] = Sprite.Create(t, new Rect(0, t.height - (i + 1) * fh, t.width, fh), new Vector2(0.5f, 0.5f), 100f);
            }
            Plugin.Log.LogInfo($"PortalGun art: hand sheet {t.name}: {t.width}x{t.height}, frame {t.width}x{fh}, {count} frames");
            return frames;
        }
    }
}
