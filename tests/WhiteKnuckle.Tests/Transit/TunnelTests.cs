using System.Linq;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Transit
{
    // The wall behind an open portal gives way to a tunnel, and the funnels that lead the player into the hole.
    public class TunnelTests : System.IDisposable
    {
        public void Dispose() => TransitGame.End();

        static void PlacePair(PortalId floorOrWall, Vector3 at)
        {
            Assert.True(TransitGame.Place(floorOrWall, at));
            Assert.True(TransitGame.Place(PortalId.B, TransitGame.SidePoint));
        }

        // Walks into portal A until the front of the body is past the wall's face, short of the transit.
        static GameObject StepIntoTheWall(ENT_Player player)
        {
            EngineLoop.Hold("W", true);
            for (int i = 0; i < 60 && player.transform.position.z < 5.2f; i++) EngineLoop.Frame();
            EngineLoop.Hold("W", false);
            return GameObject.Find("PortalGun_Tunnel_A");
        }

        [Fact]
        public void TheWallBehindAnOpenPortalLetsThePlayerInBetweenAngledLips()
        {
            ENT_Player player = TransitGame.Start();
            PlacePair(PortalId.A, TransitGame.WallPoint);
            GameObject tunnel = StepIntoTheWall(player);

            // The body stands in the wall's hole: the wall no longer blocks it, the tunnel's own colliders sit on the
            // first free layer, which meets the player's layer alone.
            Assert.True(player.transform.position.z + player.cCon.radius > 5.6f);
            Assert.False(TransitGame.Logged("Transit A->B"));
            Collider wall = GameObject.Find("Wall").GetComponent<Collider>();
            Assert.True(Physics.GetIgnoreCollision(player.cCon, wall));
            Assert.Equal(8, tunnel.layer);
            Assert.False(Physics.GetIgnoreLayerCollision(8, player.gameObject.layer));
            Assert.True(Physics.GetIgnoreLayerCollision(8, 2));
            // Lips on both sides and the top (the floor goes on under the bottom edge), 45 degree ramps of the
            // configured depth.
            BoxCollider[] lips = tunnel.GetComponentsInChildren<BoxCollider>().Where(c => c.name == "lip").ToArray();
            Assert.Equal(3, lips.Length);
            Assert.All(lips, l => Assert.Equal(0.4f * Mathf.Sqrt(2f), l.size.z, 3));
            Assert.All(lips, l => Assert.Equal(0.7071f, Mathf.Abs(Vector3.Dot(l.transform.up, Vector3.forward)), 3));

            // Stepping back out gives the wall back.
            EngineLoop.Hold("S", true);
            EngineLoop.Frames(15);
            EngineLoop.Hold("S", false);
            EngineLoop.Frame();
            Assert.False(Physics.GetIgnoreCollision(player.cCon, wall));

            player = TransitGame.Start();
            TransitGame.Setting<float>("Funnel", "WallLipDepth").Value = 0.6f;
            PlacePair(PortalId.A, TransitGame.WallPoint);
            tunnel = StepIntoTheWall(player);
            Assert.All(tunnel.GetComponentsInChildren<BoxCollider>().Where(c => c.name == "lip"),
                l => Assert.Equal(0.6f * Mathf.Sqrt(2f), l.size.z, 3));

            player = TransitGame.Start();
            TransitGame.Setting<bool>("Funnel", "WallLips").Value = false;
            PlacePair(PortalId.A, TransitGame.WallPoint);
            tunnel = StepIntoTheWall(player);
            Assert.DoesNotContain(tunnel.GetComponentsInChildren<BoxCollider>(), c => c.name == "lip");
        }

        [Fact]
        public void TheWallSlideKeepsAnOffCentreWalkerWithinThePortalsWidth()
        {
            // How far off A's centre the body is on the step it passes through.
            float OffsetGoingIn(bool slide)
            {
                ENT_Player player = TransitGame.Start();
                TransitGame.Setting<bool>("Funnel", "WallLips").Value = false;
                TransitGame.Setting<bool>("Funnel", "WallSlide").Value = slide;
                PlacePair(PortalId.A, TransitGame.WallPoint);
                player.Teleport(new Vector3(0.5f, 1f, 3f), Quaternion.identity, false);
                EngineLoop.Frame();
                float x = 0.5f;
                EngineLoop.Hold("W", true);
                for (int i = 0; i < 60 && TransitGame.Transits == 0; i++)
                {
                    x = player.transform.position.x;
                    EngineLoop.Frame();
                }
                EngineLoop.Hold("W", false);
                Assert.Equal(1, TransitGame.Transits);
                return x;
            }

            // Slid in to half the width less the body's radius and a 2 cm margin: 0.61 - 0.4 - 0.02.
            Assert.Equal(0.19f, OffsetGoingIn(true), 2);
            Assert.True(OffsetGoingIn(false) > 0.21f);
        }

        [Fact]
        public void TheFloorFunnelSteersAFallingPlayerToTheFloorPortalsCentreAndSnapsThere()
        {
            Vector3 Fall(bool funnel)
            {
                ENT_Player player = TransitGame.Start();
                TransitGame.Setting<bool>("Funnel", "FloorFunnel").Value = funnel;
                PlacePair(PortalId.A, new Vector3(0f, 0f, -3f));
                player.Teleport(new Vector3(0.5f, 3f, -3f), Quaternion.identity, false);
                float lastX = 0.5f, jump = 0f;
                for (int i = 0; i < 50 && player.transform.position.x < 3f; i++)
                {
                    EngineLoop.Frame();
                    float x = player.transform.position.x;
                    if (x < 3f) { jump = Mathf.Max(jump, lastX - x); lastX = x; }
                }
                return new Vector3(lastX, jump, player.transform.position.x);
            }

            // Drawn in from 0.5 m off the centre, then put on the centre line once within 0.19 m (a step larger
            // than any of the steering's), and through.
            Vector3 on = Fall(true);
            Assert.Equal(0f, on.x, 2);
            Assert.InRange(on.y, 0.06f, 0.19f);
            Assert.True(on.z > 3f);
            // Without it the body falls straight and rests on the hole's edge.
            Vector3 off = Fall(false);
            Assert.True(off.x > 0.4f);
            Assert.True(off.z < 3f);
        }

        [Fact]
        public void PlacingAPortalAroundThePlayerInTheWallOrClosingItPushesThemOutOfTheWall()
        {
            // The player stands in portal A's hole; A is placed again around them (their own capsule and the
            // tunnel's lips are no obstacle): the old one closes and the body is put in front of the wall.
            ENT_Player player = TransitGame.Start();
            PlacePair(PortalId.A, TransitGame.WallPoint);
            StepIntoTheWall(player);
            Assert.True(player.transform.position.z + player.cCon.radius > 5.5f);
            Assert.True(TransitGame.Place(PortalId.A, TransitGame.WallPoint));
            Assert.True(player.transform.position.z + player.cCon.radius <= 5.5f);
            Assert.False(Physics.GetIgnoreCollision(player.cCon, GameObject.Find("Wall").GetComponent<Collider>()));

            // The clear-portals key does the same.
            player = TransitGame.Start();
            PlacePair(PortalId.A, TransitGame.WallPoint);
            StepIntoTheWall(player);
            EngineLoop.Press("F10");
            EngineLoop.Frame();
            Assert.True(player.transform.position.z + player.cCon.radius <= 5.5f);
            Assert.False(Physics.GetIgnoreCollision(player.cCon, GameObject.Find("Wall").GetComponent<Collider>()));
        }
    }
}
