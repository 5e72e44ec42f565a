/*
 * Builds and caches the four indicator sprites, one for each side and filled-or-outline state,
 * from alpha masks computed by IndicatorRaster. PortalIndicator picks one of these per frame and
 * tints it.
 */
using System.Collections.Generic;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.UI
{
    /// <summary>
    /// White 128x128 sprites rasterised once per side/state combination
    /// and cached.
    /// </summary>
    public static class PortalIndicatorSprites
    {
        static readonly Dictionary<int, Sprite> Cache = new Dictionary<int, Sprite>();

        public static Sprite Get(bool left, bool filled)
        {
            // Bit 0 encodes the side and bit 1 the state: left and filled gives 3, right and
            // outline gives 0.
            int key = (left ? 1 : 0) | (filled ? 2 : 0);
            // The null check also catches sprites Unity has destroyed, which are then rebuilt.
            if (Cache.TryGetValue(key, out Sprite s) && s != null) return s;

            IndicatorRaster.SideAngles(left, out float lo, out float hi);
            const int size = IndicatorRaster.DefaultSize;
            float[] alpha = IndicatorRaster.Compose(filled, size, lo, hi);

            Color32[] pixels = new Color32[size * size];
            // RGB stays white so that Image.color supplies the hue. A coverage of 0.25 becomes
            // alpha 64, and 1 becomes 255.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha[i] * 255f));

            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "PortalGun_Indicator",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(pixels);
            // Builds no mipmaps and releases the CPU-side copy after upload, since the pixels are
            // not read back.
            tex.Apply(false, true);

            // A centre pivot keeps the sprite centred on the crosshair.
            s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            s.name = tex.name;
            s.hideFlags = HideFlags.HideAndDontSave;
            Cache[key] = s;
            return s;
        }
    }
}
