/*
 * Drives props and a creature through a pair of portals and checks the results. A crate sliding
 * into a wall portal gets a temporary tunnel of colliders, leaves the other portal with its
 * velocity turned, and the tunnel is removed once it is clear. Anything straddling a portal is
 * hidden and drawn as two clipped halves. A crate grabbed through a portal is held across it. A
 * Harmony patch on Graphics.RenderMesh fills the static Drawn list, which Slices clears and
 * refills for one frame, so Halves reads only the halves drawn in that last frame.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Through
{
    public class PropTests : ThroughTest
    {
        // A 0.4 m crate sliding.
        Rigidbody Crate(Vector3 at, Vector3 velocity)
        {
            GameObject go = Made(GameObject.CreatePrimitive(PrimitiveType.Cube));
            go.name = "Crate";
            go.transform.position = at;
            go.transform.localScale = Vector3.one * 0.4f;
            var rb = go.AddComponent<Rigidbody>();
            // Gravity is off so the crate keeps only the velocity it is given and stays at its set
            // height.
            rb.useGravity = false;
            go.AddComponent<CL_Prop>();
            rb.linearVelocity = velocity;
            return rb;
        }

        /// <summary>
        /// Finds the tunnel by the name suffix for the given portal id, and returns null once it is
        /// destroyed.
        /// </summary>
        static GameObject Tunnel(string id) =>
            Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == "PortalGun_PropTunnel_" + id);

        [Fact]
        public void CrateSlidesIntoTheWallPortalAndOutOfTheOtherInsideTunnelColliders()
        {
            Box("LeftWall", new Vector3(-6f, 4f, 0f), new Vector3(1f, 8f, 20f));
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, Player.cam.transform.position, new Vector3(-5.5f, 1f, 0f));
            Rigidbody rb = Crate(new Vector3(0f, 0.5f, 3f), new Vector3(0f, 0f, 5f));
            Assert.True(Until(() => Tunnel("A") != null, 30));
            GameObject tunnel = Tunnel("A");
            Assert.NotEmpty(tunnel.GetComponentsInChildren<BoxCollider>());
            // On a free layer of its own that the player passes through.
            Assert.Equal("", LayerMask.LayerToName(tunnel.layer));
            Assert.True(Physics.GetIgnoreLayerCollision(tunnel.layer, Player.gameObject.layer));

            // Portal B faces out of the left wall, so a crate past x = -4 has come out of B.
            Assert.True(Until(() => rb.position.x < -4f, 30));
            Assert.True(Logged("Prop transit: Crate A->B"));
            // The entry velocity (0, 0, 5) into A must leave B as (5, 0, 0), heading back along
            // +x.
            Assert.True(Vector3.Distance(new Vector3(5f, 0f, 0f), rb.linearVelocity) < 0.01f, "v " + rb.linearVelocity);
            EngineLoop.Frames(15);
            // The crate, now moving along +x, must have slid back past x = -4 and out of the wall.
            Assert.True(rb.position.x > -4f);
            Assert.Null(Tunnel("A"));
        }

        // One frame; the clipped halves drawn in it.
        static int Slices()
        {
            Graphics.Calls.Clear();
            Drawn.Clear();
            EngineLoop.Frame();
            // Counts this frame's RenderMesh calls on the slice mesh, which are the same calls
            // that Draw records into Drawn.
            return Graphics.Calls.Count(c => c == "RenderMesh PropCloneSlice");
        }

        // The vertices of each half drawn, where it is drawn.
        static readonly List<Vector3[]> Drawn = new List<Vector3[]>();
        static void Draw(Mesh mesh, Matrix4x4 objectToWorld)
        {
            // Records only slice meshes, with each vertex moved into world space by the matrix
            // passed to RenderMesh.
            if (mesh.name == "PropCloneSlice") Drawn.Add(mesh.vertices.Select(objectToWorld.MultiplyPoint3x4).ToArray());
        }
        /// <summary>
        /// Applies the patch once, when the type is first used and before any test draws. Draw
        /// returns void, so the real RenderMesh still runs.
        /// </summary>
        static PropTests() => new Harmony("PropTests").Patch(AccessTools.Method(typeof(Graphics), "RenderMesh"), new HarmonyMethod(typeof(PropTests), nameof(Draw)));

        // A frame with two halves, one just in front of each portal (the part through A comes out of B).
        static void Halves()
        {
            // Retries for up to 10 tries until one frame draws exactly two halves.
            Assert.True(Until(() => Slices() == 2, 10));
            foreach (PortalId id in new[] { PortalId.A, PortalId.B })
            {
                PortalManager.TryGet(id, out var frame, out _, out _);
                // Exactly one half must lie within -0.02 to 0.5 m in front of this portal's plane,
                // so each portal shows one half.
                Assert.Single(Drawn, h => h.All(v => Vector3.Dot(v - NumericsConvert.ToU(frame.Position), NumericsConvert.ToU(frame.Forward)) is > -0.02f and < 0.5f));
            }
        }

        [Fact]
        public void PropAndCreatureStraddlingAPortalAreDrawnClippedOnBothSides()
        {
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, Player.cam.transform.position, new Vector3(0f, 1f, -5.5f));
            // The crate is 0.4 m wide and centred 1 m short of A, so it reaches A's plane after
            // moving about 0.8 m at 2 m/s.
            Rigidbody crate = Crate(new Vector3(0.3f, 0.5f, 4.5f), new Vector3(0f, 0f, 2f));
            var crateLook = crate.GetComponent<MeshRenderer>();
            Assert.True(Until(() => crateLook.forceRenderingOff, 30));       // the whole crate is hidden...
            Halves();   // ...and drawn as its two halves
            // With StraddleCopy off for props, the next frame draws no halves and the whole crate
            // is shown again.
            Set("Props", "StraddleCopy", false);
            Assert.Equal(0, Slices());
            Assert.False(crateLook.forceRenderingOff);

            GameObject roach = Make("Roach", new Vector3(-0.3f, 0.05f, 4.5f));
            GameObject shell = Made(GameObject.CreatePrimitive(PrimitiveType.Cube));
            Object.DestroyImmediate(shell.GetComponent<BoxCollider>());
            shell.transform.SetParent(roach.transform, false);
            shell.transform.localScale = new Vector3(0.2f, 0.1f, 0.3f);
            // The bait lies beyond A, so the roach walks into the portal and straddles it.
            roach.AddComponent<DEN_Roach>().target = Make("Bait", new Vector3(-0.3f, 0.3f, 9f)).transform;
            var roachLook = shell.GetComponent<MeshRenderer>();
            Assert.True(Until(() => roachLook.forceRenderingOff, 40));
            Halves();
            Set("Entities", "StraddleCopy", false);
            Assert.Equal(0, Slices());
            Assert.False(roachLook.forceRenderingOff);
        }
        [Fact]
        public void CrateGrabbedThroughAPortalIsHeldAcrossItUntilTurnedOff()
        {
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, new Vector3(0f, 1f, -9f), new Vector3(0f, 1f, -6.5f));    // the back wall's far side
            Player.Teleport(new Vector3(0.3f, 1f, 4f), Quaternion.identity, false);
            // The player looks into A (+z) and out of B (-z) at a crate 1 m beyond it, 11.5 m away by straight line.
            Rigidbody crate = Crate(new Vector3(-0.3f, 1.7f, -7.5f), Vector3.zero);
            EngineLoop.Frame();
            EngineLoop.Press("E");
            EngineLoop.Frames(20);
            // The player's ray reached the crate only through A and out of B.
            Assert.Same(crate.GetComponent<CL_Prop>(), Player.hands[0].grabTarget);
            Assert.True(Logged("PropHold: Crate mapping set (grabbed through a portal)"));
            // Pulled toward where the view through the portals holds it, at B.
            Assert.True(crate.position.z > -6.7f && Mathf.Abs(crate.position.x + 0.3f) < 0.01f, "at " + crate.position);

            // Turning HoldThrough off releases the held prop at once, without another frame.
            Set("Props", "HoldThrough", false);
            Assert.Null(Player.hands[0].grabTarget);
            Assert.True(Logged("PropHold: released mapped props (HoldThrough turned off)"));
        }
    }
}
