using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PortalGun.Tests.Gun;
using Xunit;

namespace PortalGun.Tests.Mod
{
    public class PluginStartTests
    {
        // Each subsystem whose Install patches the game, by the class that holds its patch methods.
        private static readonly string[] Patchers =
        {
            "PortalTransit", "PortalGrip", "PortalGrabThrough", "PropTransit", "PropHold", "EntityTransit",
            "PortalHoleCast", "FlierSteerThrough", "WalkerProbe", "PortalSightPatch", "PlayerImage",
            "ProjectileTransit", "WeaponsThrough", "PortalThroughCast", "GrappleThrough", "PortalCameraTransit",
            "PortalSound", "PortalTerminalThrough", "PlayerItemsThrough", "CraftCubeThrough", "PortalLights",
        };

        [Fact]
        public void Awake_InstallsEverySubsystemOnTheGame()
        {
            // As the host does: the plug-in class added to a new GameObject runs Awake (once per test process).
            GunGame.Start();
            var plugin = GunGame.Plugin;

            Assert.DoesNotContain(GunGame.StartLog, l => l.Contains("install failed"));
            // Each transpiler found what it looks for: no warning (one that finds nothing warns), and every logged
            // match count equals its "(expected N)".
            Assert.DoesNotContain(GunGame.StartLog, l => l.StartsWith("[Warning"));
            foreach (string line in GunGame.StartLog.Where(l => l.Contains("(expected ")))
            {
                string[] parts = Regex.Split(line, @"\(expected ([^)]*)\)");
                for (int i = 1; i < parts.Length; i += 2)
                    Assert.True(Numbers(parts[i]).SequenceEqual(Numbers(parts[i - 1])), line);
            }
            var owners = new HashSet<string>();
            foreach (var m in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(m);
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (p.owner == "com.modder.whiteknuckle.portalgun") owners.Add(p.PatchMethod.DeclaringType.Name);
            }
            Assert.Empty(Patchers.Except(owners));
            // MovingSurfaces patches nothing; its Install binds its settings.
            Assert.True(plugin.Config.ContainsKey(new BepInEx.Configuration.ConfigDefinition("Placement", "RejectMovingSurfaces")));
        }

        private static IEnumerable<string> Numbers(string text) => Regex.Matches(text, @"\b\d+\b").Select(m => m.Value);
    }
}
