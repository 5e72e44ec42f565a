/*
 * Tests two debug behaviours of the started mod. First, while General/DisableLeaderboards is on,
 * the mod keeps the game's leaderboard flag set, and when that setting is off it leaves the flag
 * alone. Second, the probe key and the three Debug probe settings write their reports to the
 * captured log. Every setting a test changes is put back in a finally block, so later tests in the
 * run start from the defaults.
 */
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Gun
{
    // The leaderboard guard and the debug probes.
    public class DebugTests
    {
        [Fact]
        public void TheLeaderboardsStayOffWhileTheModRuns()
        {
            GunGame.Start();
            Assert.True(CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards);
            // The game switching them back on is undone within a second.
            CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = false;
            // The 55 frames give the mod's recurring check time to run. The assertion after them
            // holds only if the guard sets the flag again within that window.
            EngineLoop.Frames(55);
            Assert.True(CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards);

            GunGame.Setting<bool>("General", "DisableLeaderboards").Value = false;
            try
            {
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = false;
                EngineLoop.Frames(55);
                Assert.False(CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards);
            }
            finally
            {
                // Restoring the setting and then running frames lets the guard switch the
                // leaderboards off again before any other test reads the flag.
                GunGame.Setting<bool>("General", "DisableLeaderboards").Value = true;
                EngineLoop.Frames(55);
            }
        }

        [Fact]
        public void TheProbesLogTheirReportsWhenOn()
        {
            GunGame.Start();
            EngineLoop.Press("F8");
            EngineLoop.Frame();
            Assert.True(GunGame.Logged("=== PortalGun probe ==="));
            Assert.True(GunGame.Logged("aim hit: Wall"));
            Assert.True(GunGame.Logged("=== end probe ==="));

            // These three probes are silent by default, which the assertion below checks. Listing
            // them once lets the try and the finally switch exactly the same set on and back off.
            var settings = new[] { ("Debug", "Phase6Probe"), ("Debug", "DecalProbe"), ("Debug", "EntityPerf") };
            GunGame.HoldGun();
            GunGame.FireAt(GunGame.WallPoint);
            EngineLoop.Frames(60);
            Assert.False(GunGame.Logged("P6 probe:") || GunGame.Logged("decalprobe:") || GunGame.Logged("FramePerf/s:"));

            GunGame.Setting<bool>("Debug", "EnableProbe").Value = false;
            foreach (var (section, key) in settings) GunGame.Setting<bool>(section, key).Value = true;
            try
            {
                // Clearing the capture means the next assertions see only lines logged after the
                // overview probe was turned off.
                BepInEx.Logging.ManualLogSource.Captured.Clear();
                EngineLoop.Press("F8");
                GunGame.FireAt(GunGame.WallPoint + Vector3.right * 3f);
                // The long run gives the frame-window report and the per-second perf line time to
                // reach the log after the shot.
                EngineLoop.Frames(260);
                Assert.False(GunGame.Logged("=== PortalGun probe ==="));
                Assert.True(GunGame.Logged("P6 probe: placement A: host collider Wall is BoxCollider"));
                Assert.True(GunGame.Logged("P6 probe: frame window"));
                Assert.True(GunGame.Logged("decalprobe: A total="));
                Assert.True(GunGame.Logged("FramePerf/s:"));
            }
            finally
            {
                GunGame.Setting<bool>("Debug", "EnableProbe").Value = true;
                foreach (var (section, key) in settings) GunGame.Setting<bool>(section, key).Value = false;
            }
        }
    }
}
