/*
 * Copies the embedded resource into a byte array, loads it as an AssetBundle and keeps the shader
 * whose name equals ScreenShaderName in a static field. After the first call, every call returns
 * that cached value unchanged, null included, so a failed load is never retried.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Small AssetBundle embedded in the plugin, holding the portal's custom
    /// screen-space shader. It is loaded once at runtime; when it is missing,
    /// unsupported or fails to load, portals use per-vertex screen UVs.
    /// </summary>
    public static class PortalShaders
    {
        public const string ResourceName = "PortalGun.portalgun.bundle";
        public const string ScreenShaderName = "PortalGun/ScreenSpace";

        private static bool _loaded;
        private static Shader _screen;

        public static Shader Screen(ManualLogSource log)
        {
            if (_loaded) return _screen;
            // Set before any loading, so an early return or an exception still counts as the one
            // attempt.
            _loaded = true;

            try
            {
                using (var stream = Assembly.GetExecutingAssembly()
                                            .GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        log?.LogInfo("Portal screen shader not embedded, using per-vertex UVs");
                        return null;
                    }
                    // AssetBundle.LoadFromMemory takes the whole bundle as a byte array, so the
                    // resource stream is buffered first.
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    var bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                    if (bundle == null)
                    {
                        log?.LogWarning("Portal shader bundle failed to load, using per-vertex UVs");
                        return null;
                    }
                    // The first asset with a matching name wins; any other shaders in the bundle
                    // are ignored.
                    foreach (var sh in bundle.LoadAllAssets<Shader>())
                        if (sh != null && sh.name == ScreenShaderName) { _screen = sh; break; }

                    if (_screen == null)
                    {
                        log?.LogWarning($"Shader {ScreenShaderName} not found in bundle, using per-vertex UVs");
                        return null;
                    }

                    log?.LogInfo($"Portal screen shader loaded, isSupported={_screen.isSupported}");
                    // Clearing the field here makes callers see null and fall back, even though
                    // the load itself succeeded.
                    if (!_screen.isSupported) _screen = null;   // material swap would break everything
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; _screen stays null for every later call.
                log?.LogWarning($"Portal screen shader load failed: {e.Message}");
                _screen = null;
            }

            return _screen;
        }
    }
}
