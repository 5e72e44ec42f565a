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

        // Near portal A, the player takes a ledge beside it in the left hand and, in the right, a hold seen through it
        // (beyond B); hanging, the game's movement draws the body toward both grips. True if that takes it through.
        static bool ClimbThroughHanging(ENT_Player player, out ENT_Player.Hand hand, bool keepGrip = true)
        {
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));
            Hold("Ledge", new Vector3(0.75f, 1.9f, 5.35f));
            Hold("NearHold", new Vector3(4.5f, 1.7f, 0f));
            player.Teleport(new Vector3(0f, 1f, 4.6f), Quaternion.identity, false);
            EngineLoop.Frame();
            hand = GrabAt(new Vector3(0.75f, 1.9f, 5.25f));
            EngineLoop.Frame();
            Assert.True(GrabAt(new Vector3(0f, 1.7f, 5.5f)).IsHanging() && hand.IsHanging());
            TransitGame.Setting<bool>("Transit", "KeepGrip").Value = keepGrip;
            for (int i = 0; i < 60 && TransitGame.Transits == 0; i++) EngineLoop.Frame();
            return TransitGame.Transits == 1;
        }

        [Fact]
        public void TheHangPullStaysThisSideOfAPortalUnlessUnclampedAndGripsAreKeptThroughIt()
        {
            // The pull toward the hold seen through A is aimed at a point in front of A: the body stays this side.
            ENT_Player player = TransitGame.Start();
            Assert.False(ClimbThroughHanging(player, out ENT_Player.Hand hand));
            Assert.True(TransitGame.Logged("PortalGrip: pull target clamped in front of A"));
            Assert.True(player.transform.position.z < 5.5f);

            // With the pull clamp off it draws the body through; both grips are kept, the ledge now seen behind B.
            player = TransitGame.Start();
            TransitGame.Setting<bool>("Transit", "GripPullClamp").Value = false;
            Assert.True(ClimbThroughHanging(player, out hand));
            EngineLoop.Frame();
            Assert.True(hand.IsHanging() && player.hands[1].IsHanging());
            Assert.Equal("Ledge", hand.handhold.name);
            Assert.True(Vector3.Distance(hand.handPosition, new Vector3(5.75f, 1.9f, 0.75f)) < 0.1f, hand.handPosition.ToString());
            Assert.True(Vector3.Distance(player.hands[1].handPosition, new Vector3(4.6f, 1.7f, 0f)) < 0.1f, player.hands[1].handPosition.ToString());

            // With KeepGrip turned off once hanging the transit lets go of both holds, as the game's teleport does.
            player = TransitGame.Start();
            TransitGame.Setting<bool>("Transit", "GripPullClamp").Value = false;
            Assert.True(ClimbThroughHanging(player, out hand, false));
            Assert.False(player.IsHanging());
        }

        // The grapple gun in the left hand, its hook a prefab as the game keeps it, fired at portal A with portal B
        // on the side wall and a far wall across the room beyond B.
        static Projectile_Grapple FireGrappleIntoA(ENT_Player player)
        {
            TransitGame.Box("FarWall", new Vector3(-6f, 4f, 0f), new Vector3(1f, 8f, 20f));
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));
            GameObject prefab = TransitGame.Track(new GameObject("Projectile_Grapple"));
            prefab.SetActive(false);
            prefab.AddComponent<Projectile_Grapple>();
            var go = TransitGame.Track(new GameObject("Item_GrapplingHook"));
            go.transform.SetParent(player.camTransform, false);
            var gun = go.AddComponent<HandItem_Shoot_Grapple>();
            gun.item = new Item { prefabName = "Item_GrapplingHook" };
            gun.projectilePrefab = prefab;
            gun.tetherPosition = go.transform;
            player.hands[0].handItem = gun;
            player.SetPlayerRotation(Vector3.zero);
            EngineLoop.Press("Mouse0");
            EngineLoop.Frame();
            Projectile_Grapple hook = Object.FindObjectsByType<Projectile_Grapple>(FindObjectsSortMode.None).Single();
            TransitGame.Track(hook.gameObject);
            return hook;
        }

        [Fact]
        public void AGrappleHookFliesThroughLatchesBeyondIsHeldThroughThePortalsAndLetsGoOffTheOpening()
        {
            // Through A and out of B, across the room to the far wall: the hand holds the hook where it is seen
            // through the portals, 11 m behind A, so the hang pulls toward portal A.
            ENT_Player player = TransitGame.Start();
            Projectile_Grapple hook = FireGrappleIntoA(player);
            EngineLoop.Frames(25);
            Assert.True(hook.Latched);
            Assert.Equal(-5.5f, hook.transform.position.x, 1);
            ENT_Player.Hand hand = player.hands[0];
            Assert.True(hand.IsHanging());
            EngineLoop.Frame();
            Assert.True(Vector3.Distance(hand.handPosition, new Vector3(0f, 1.7f, 16.35f)) < 0.05f, hand.handPosition.ToString());

            // In flight, the player steps aside so the rope from the gun to the hook's image misses portal A: the
            // hook lets go.
            player = TransitGame.Start();
            hook = FireGrappleIntoA(player);
            EngineLoop.Frames(7);
            Assert.True(hook.transform.position.x > 4f);                   // out of B
            player.Teleport(new Vector3(-4f, 1f, 4.5f), Quaternion.identity, false);
            EngineLoop.Frames(2);
            Assert.True(hook == null);
            Assert.True(TransitGame.Logged("hook released (rope left the portal opening)"));

            // Unless cutting at the edge is off: then it flies on and latches.
            player = TransitGame.Start();
            TransitGame.Setting<bool>("Weapons", "GrappleCutAtPortalEdge").Value = false;
            hook = FireGrappleIntoA(player);
            EngineLoop.Frames(7);
            player.Teleport(new Vector3(-4f, 1f, 4.5f), Quaternion.identity, false);
            EngineLoop.Frames(20);
            Assert.True(hook != null && hook.Latched);

            // With grapples through portals off the hook stops at the wall behind portal A.
            player = TransitGame.Start();
            TransitGame.Setting<bool>("Weapons", "GrapplesThrough").Value = false;
            hook = FireGrappleIntoA(player);
            EngineLoop.Frames(15);
            Assert.True(hook.Latched);
            Assert.Equal(5.5f, hook.transform.position.z, 1);
        }
    }
}
