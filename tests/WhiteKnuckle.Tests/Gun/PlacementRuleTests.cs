using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Gun
{
    // Where a fired portal lands: flat surfaces only, its size, sliding to fit, the floor snap, the other portal
    // and the range.
    public class PlacementRuleTests
    {
        [Fact]
        public void APortalSnapsToTheFloorSlidesToFitAndTakesItsScaledSize()
        {
            GunGame.Start();
            GunGame.HoldGun();
            // Aimed low on the wall: the bottom edge is within Placement/FloorSnap of the floor.
            GunGame.FireAt(new Vector3(0f, 1.3f, 5.5f));
            PortalManager.TryGet(PortalId.A, out var frame, out var size, out _);
            Assert.Equal(size.Height * 0.5f, frame.Position.Y, 2);
            Assert.NotNull(GameObject.Find("PortalGun_PlaceSplash"));

            // Aimed at the wall's end: the portal slides back onto the wall, whole.
            GunGame.FireAt(new Vector3(9.9f, 2.5f, 5.5f));
            PortalManager.TryGet(PortalId.A, out frame, out size, out _);
            Assert.InRange(frame.Position.X, 9.9f - size.Width * 0.5f - 0.1f, 10f - size.Width * 0.5f);

            GunGame.Setting<float>("Portal", "SizeScale").Value = 0.5f;
            try
            {
                GunGame.FireAt(GunGame.WallPoint + Vector3.up);
                PortalManager.TryGet(PortalId.A, out _, out var small, out _);
                Assert.Equal(size.Width * 0.5f, small.Width, 3);
                Assert.Equal(size.Height * 0.5f, small.Height, 3);
            }
            finally { GunGame.Setting<float>("Portal", "SizeScale").Value = 1f; }
        }

        [Fact]
        public void RefusedPlacementsPlaceNothingAndSayWhy()
        {
            GunGame.Start();
            GunGame.HoldGun();
            var nudge = GunGame.Setting<float>("Portal", "NudgeFraction");
            var pillar = WhiteKnuckleLevel.Box("Pillar", new Vector3(-3f, 4f, 2f), new Vector3(0.4f, 8f, 0.4f));
            var stepL = WhiteKnuckleLevel.Box("StepL", new Vector3(4f, 4f, 2f), new Vector3(2f, 8f, 0.4f));
            var stepR = WhiteKnuckleLevel.Box("StepR", new Vector3(6f, 4f, 2.05f), new Vector3(2f, 8f, 0.4f));
            nudge.Value = 0f;
            try
            {
                // Too narrow: the portal's edges would hang in the air.
                GunGame.FireAt(new Vector3(-3f, 2f, 1.8f));
                Assert.False(PortalManager.IsActive(PortalId.A));
                Assert.True(GunGame.Logged("Portal A: TooSmall"));
                Assert.NotNull(GameObject.Find("PortalGun_FailSpark"));

                // A 5 cm step is not flat within Portal/FlatDepthTolerance, unless the tolerance allows it.
                GunGame.FireAt(new Vector3(5f, 2f, 1.8f));
                Assert.False(PortalManager.IsActive(PortalId.A));
                Assert.True(GunGame.Logged("Portal A: NotFlat"));
                GunGame.Setting<float>("Portal", "FlatDepthTolerance").Value = 0.1f;
                GunGame.FireAt(new Vector3(5f, 2f, 1.8f));
                Assert.True(PortalManager.IsActive(PortalId.A));
                GunGame.Setting<float>("Portal", "FlatDepthTolerance").Value = 0.02f;

                // Portal B may not overlap portal A.
                GunGame.PlaceBAt(new Vector3(5.8f, 2f, 1.8f));
                Assert.False(PortalManager.IsActive(PortalId.B));
                Assert.True(GunGame.Logged("Portal B: Overlap"));

                // Beyond Item/Range the shot fades and nothing is placed.
                GunGame.Setting<float>("Item", "Range").Value = 3f;
                GunGame.PlaceBAt(GunGame.WallPoint);
                Assert.False(PortalManager.IsActive(PortalId.B));
            }
            finally
            {
                nudge.Value = 1f;
                GunGame.Setting<float>("Portal", "FlatDepthTolerance").Value = 0.02f;
                GunGame.Setting<float>("Item", "Range").Value = 100f;
                Object.Destroy(pillar);
                Object.Destroy(stepL);
                Object.Destroy(stepR);
                EngineLoop.Frame();
            }
        }
    }
}
