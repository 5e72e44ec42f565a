using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PortalGun.Game.Art {
    // Loader for the art embedded in this assembly as resources.
    // Missing or unreadable data returns null, so callers can fall back to donor art.
    internal static class PortalArt {
        /// <summary>
        /// Manifest resource names join the folder path with dots, so "x.png" in the art folder
        /// becomes "PortalGun.Art.x.png".
        /// </summary>
        private const string Prefix = "PortalGun.Art."; // manifest resource name prefix

        /// <summary>
        /// Reads the embedded resource <paramref name="file"/> under <paramref name="prefix"/>.
        /// Returns its bytes, or null if anything fails.
        /// </summary>
        public static byte[] GetBytes(string file, string prefix = Prefix) {
            try {
                using (var s = typeof(PortalArt).Assembly.GetManifestResourceStream(prefix + file)) {
                    if (s == null) { WarnOnce(file, "embedded resource not found"); return null; }
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
                }
            }
            catch (Exception e) { WarnOnce(file, e.Message); return null; }
        }

        /// <summary>
        /// Reads the embedded text asset <paramref name="file"/> as UTF-8.
        ///
        /// Returns null if anything fails, so the caller can keep its baked-in fallback instead of going dark on a bad asset.
        /// </summary>
        public static string LoadText(string file) {
            byte[] bytes = GetBytes(file);
            if (bytes == null) return null;
            try { return new UTF8Encoding(false).GetString(bytes); }
            catch (Exception e) { WarnOnce(file, e.Message); return null; }
        }

        /// <summary>
        /// Reads the embedded image <paramref name="file"/> and creates a texture from it, passes back null if anything fails.
        /// </summary>
        public static Texture2D LoadTexture(string file) {
            byte[] bytes = GetBytes(file);
            if (bytes == null) return null;
            try {
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes, false)) {
                    // A failed decode leaves a native texture behind, which is destroyed here.
                    UnityEngine.Object.Destroy(tex);
                    WarnOnce(file, "image decode failed");
                    return null;
                }
                tex.name = file;
                // Point filtering keeps pixel-art edges sharp when scaled, and Clamp stops edge
                // pixels from bleeding across the texture.
                tex.filterMode = FilterMode.Point;  // PIXEL ART, NOT BLURRY
                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
            catch (Exception e) { WarnOnce(file, e.Message); return null; }
        }

        /// <summary>
        /// Warnings are keyed by file name alone, so each file warns at most once, whatever the
        /// reason or prefix.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static void WarnOnce(string file, string why) {
            if (!Warned.Add(file)) return;
            Plugin.Log?.LogWarning("PortalArt: could not load '" + file + "': " + why + ". Falling back to donor art.");
        }
    }
}
