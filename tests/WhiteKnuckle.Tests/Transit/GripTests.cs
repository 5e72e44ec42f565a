using System.Linq;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Transit
{
    // Holding on around portals: grabbable edges, grips kept through a transit, grabs and grapples through.
    public class GripTests : System.IDisposable
    {
        public void Dispose() => TransitGame.End();

        static string[] Edges(PortalId id) => TransitGame.View(id).GetComponentsInChildren<CL_Handhold>()
            .Select(h => h.name).OrderBy(n => n).ToArray();

        // The interact key while looking at a point: the left hand takes what the game's grab finds.
        static ENT_Player.Hand GrabAt(Vector3 at)
        {
            ENT_Player player = TransitGame.Player;
            Vector3 d = (at - player.cam.transform.position).normalized;
            player.SetPlayerRotation(new Vector3(-Mathf.Asin(d.y) * Mathf.Rad2Deg, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f));
            EngineLoop.Press("E");
            EngineLoop.Frame();
            return player.hands[0];
        }

        [Fact]
        public void AWallPortalsBottomEdgeAndEveryEdgeOfAFloorPortalCanBeGrabbed()
        {
            ENT_Player player = TransitGame.Start();
            // A wall portal well above the floor: its bottom edge alone is a handhold, and the player takes it.
            Assert.True(TransitGame.Place(PortalId.A, new Vector3(0f, 2.6f, 5.5f)));
            Assert.Equal(new[] { "PortalGun_Handhold_Bottom" }, Edges(PortalId.A));
            player.Teleport(new Vector3(0f, 1f, 4.6f), Quaternion.identity, false);
            EngineLoop.Frame();
            ENT_Player.Hand hand = GrabAt(new Vector3(0f, 1.52f, 5.47f));
            Assert.True(hand.IsHanging());
            Assert.Equal("PortalGun_Handhold_Bottom", hand.handhold.name);

            // A floor portal: the chamfered ring of straight edges around the oval, or the rectangle's four.
            player = TransitGame.Start();
            Assert.True(TransitGame.Place(PortalId.B, new Vector3(0f, 0f, 2.5f)));
            Assert.Equal(8, Edges(PortalId.B).Length);
            TransitGame.Setting<PortalShape>("Visual", "Shape").Value = PortalShape.Rectangle;
            Assert.True(TransitGame.Place(PortalId.B, new Vector3(0f, 0f, 2.5f)));
            Assert.Equal(new[] { "PortalGun_Handhold_Bottom", "PortalGun_Handhold_Left", "PortalGun_Handhold_Right", "PortalGun_Handhold_Top" },
                Edges(PortalId.B));

            TransitGame.Setting<bool>("Portals", "GrabbableEdges").Value = false;
            Assert.True(TransitGame.Place(PortalId.B, new Vector3(0f, 0f, 2.5f)));
            Assert.Empty(Edges(PortalId.B));
        }

        // A small handhold floating in the room.
        static CL_Handhold Hold(string name, Vector3 at)
        {
            GameObject go = TransitGame.Box(name, at, new Vector3(0.2f, 0.2f, 0.2f));
            go.AddComponent<ObjectTagger>().AddTag("Handhold");
            return go.AddComponent<CL_Handhold>();
        }

        [Fact]
        public void AHandholdSeenThroughAPortalIsGrabbedWithinReachAlongThePathThroughIt()
        {
            ENT_Player player = TransitGame.Start();
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));
            // 0.9 m to portal A, then 0.9 m out of B to the hold: 1.8 m of the 3 m reach.
            CL_Handhold near = Hold("NearHold", new Vector3(4.5f, 1.7f, 0f));
            player.Teleport(new Vector3(0f, 1f, 4.6f), Quaternion.identity, false);
            EngineLoop.Frame();

            ENT_Player.Hand hand = GrabAt(new Vector3(0f, 1.7f, 5.5f));
            Assert.True(hand.IsHanging());
            Assert.Same(near, hand.handhold);
            // The hand holds on where the hold is seen: behind portal A, not across the room at B.
            EngineLoop.Frame();
            Assert.True(Vector3.Distance(hand.handPosition, new Vector3(0f, 1.7f, 6.4f)) < 0.05f, hand.handPosition.ToString());

            // Beyond reach along the path (0.9 + 2.4 m), or with GrabThrough off, the wall is all the hand meets.
            TransitGame.Start();
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));
            Hold("FarHold", new Vector3(3f, 1.7f, 0f));
            player.Teleport(new Vector3(0f, 1f, 4.6f), Quaternion.identity, false);
            EngineLoop.Frame();
            Assert.False(GrabAt(new Vector3(0f, 1.7f, 5.5f)).IsHanging());

            TransitGame.Start();
            TransitGame.Setting<bool>("Transit", "GrabThrough").Value = false;
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));
            Hold("NearHold", new Vector3(4.5f, 1.7f, 0f));
            player.Teleport(new Vector3(0f, 1f, 4.6f), Quaternion.identity, false);
            EngineLoop.Frame();
            Assert.False(GrabAt(new Vector3(0f, 1.7f, 5.5f)).IsHanging());
        }
    }
}
