using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Transit
{
    // The player walks into a placed portal pair, as the game moves them, and comes out of the other portal.
    public class TransitTests : System.IDisposable
    {
        public void Dispose() => TransitGame.End();

        [Fact]
        public void WalkingIntoAPortalCarriesPositionFacingAndVelocityOutOfTheOther()
        {
            ENT_Player player = TransitGame.Start();
            TransitGame.Setting<bool>("Transit", "CameraCrossing").Value = false;   // the body centre decides
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));

            Assert.True(TransitGame.WalkUntilTransit(80));

            Assert.True(TransitGame.Logged("Transit A->B"));
            // Out of the side wall's portal, just in front of it, turned to face out of it (-x) ...
            Vector3 at = player.transform.position;
            Assert.InRange(at.x, 4.8f, 5.5f);
            Assert.InRange(at.z, -0.2f, 0.2f);
            Assert.True(Vector3.Dot(player.transform.forward, Vector3.left) > 0.99f);
            // ... still walking at the speed it went in with, now along -x, and it keeps going with no key held.
            Assert.True(Vector3.Dot(TransitGame.Velocity, Vector3.left) > 5f);
            EngineLoop.Frame();
            Assert.True(player.transform.position.x < at.x - 0.05f);
            // Backing straight into the exit portal at once takes the player back through it.
            Assert.True(TransitGame.WalkUntilTransit(40, "S"));
            Assert.True(TransitGame.Logged("Transit B->A"));
        }

        [Fact]
        public void WithWalkThroughOffTouchingAPortalTeleportsAndTheCooldownHoldsTheReturn()
        {
            ENT_Player player = TransitGame.Start();
            TransitGame.Setting<bool>("Transit", "WalkThrough").Value = false;
            TransitGame.Setting<float>("Transit", "Cooldown").Value = 0.5f;
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));

            Assert.True(TransitGame.WalkUntilTransit(80));

            // Moved on contact, before the body could enter the wall: no tunnel is opened.
            Assert.True(TransitGame.Logged("Transit A->B"));
            Assert.False(TransitGame.Logged("Tunnel A enter"));
            Vector3 at = player.transform.position;
            Assert.InRange(at.x, 4.9f, 5.1f);                      // the capsule's radius plus the exit clearance
            Assert.True(Vector3.Dot(player.transform.forward, Vector3.left) > 0.99f);
            // Backing straight into the exit portal: held off for the cooldown, then moved back through.
            EngineLoop.Hold("S", true);
            EngineLoop.Frames(20);
            Assert.Equal(1, TransitGame.Transits);
            Assert.True(player.transform.position.x > 5f);
            EngineLoop.Frames(10);
            EngineLoop.Hold("S", false);
            Assert.True(TransitGame.Logged("Transit B->A"));
            Assert.True(player.transform.position.z < 5.2f);
        }

        // A floor portal placed while facing +x, the partner on the wall ahead: falling in while looking ahead (+z)
        // comes out of the wall looking along it with the view rolled a quarter turn.
        static ENT_Player FallThroughATiltedPair(out float centreBefore, out float eyeBefore)
        {
            ENT_Player player = TransitGame.Player;
            player.SetPlayerRotation(new Vector3(0f, 90f, 0f));
            Assert.True(TransitGame.Place(PortalId.A, new Vector3(0f, 0f, -3f)));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.WallPoint));
            player.Teleport(new Vector3(0f, 3f, -3f), Quaternion.identity, false);
            player.SetPlayerRotation(Vector3.zero);
            centreBefore = eyeBefore = 0f;
            for (int i = 0; i < 80 && player.transform.position.z < 0f; i++)
            {
                centreBefore = player.transform.position.y;
                eyeBefore = player.camTransform.position.y;
                EngineLoop.Frame();
            }
            return player;
        }

        [Fact]
        public void TheCameraCrossingMovesThePlayerAndATiltedViewIsEasedUprightOrSnapped()
        {
            TransitGame.Start();
            ENT_Player player = FallThroughATiltedPair(out float centreBefore, out float eyeBefore);

            // Moved on the frame the eye went below the floor portal, not when the body's centre did.
            Assert.True(TransitGame.Logged("Camera transit (camera)"));
            Assert.True(centreBefore < -0.3f && eyeBefore > 0f);
            Assert.True(player.transform.position.z > 4f);
            // Looking along the wall (+x) as through the portals, the view rolled, then eased upright.
            Transform cam = player.camTransform;
            Assert.True(Vector3.Dot(cam.forward, Vector3.right) > 0.99f);
            Assert.True(cam.up.y < 0.1f);
            EngineLoop.Frames(5);
            Assert.InRange(cam.up.y, 0.2f, 0.95f);
            EngineLoop.Frames(40);
            Assert.True(cam.up.y > 0.999f);

            TransitGame.Start();
            TransitGame.Setting<bool>("Transit", "EaseView").Value = false;
            player = FallThroughATiltedPair(out _, out _);
            Assert.True(TransitGame.Logged("Camera transit (camera)"));
            Assert.True(Vector3.Dot(player.camTransform.forward, Vector3.right) > 0.99f);
            Assert.True(player.camTransform.up.y > 0.999f);
        }
    }
}
