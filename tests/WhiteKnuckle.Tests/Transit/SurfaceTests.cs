using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Transit
{
    // Portals and the surfaces they sit on: moving surfaces.
    public class SurfaceTests : System.IDisposable
    {
        public void Dispose() => TransitGame.End();

        [Fact]
        public void APortalIsRefusedOnAMovingSurfaceAndClosesWhenItsHostMoves()
        {
            TransitGame.Start();
            // A lift in a level of its own, carried by a kinematic body.
            GameObject level = TransitGame.Track(new GameObject("Level_Lift"));
            level.AddComponent<M_Level>();
            GameObject lift = WhiteKnuckleLevel.Box("Lift", new Vector3(-3f, 2f, 4f), new Vector3(3f, 4f, 1f));
            lift.transform.SetParent(level.transform, true);
            lift.AddComponent<Rigidbody>().isKinematic = true;
            Vector3 face = new Vector3(-3f, 1.2f, 3.5f);

            Assert.False(TransitGame.Place(PortalId.A, face));
            Assert.True(TransitGame.Logged("Lift is a moving surface (kinematic body Lift)"));
            Assert.False(PortalManager.IsActive(PortalId.A));

            TransitGame.Setting<bool>("Placement", "RejectMovingSurfaces").Value = false;
            Assert.True(TransitGame.Place(PortalId.A, face));
            EngineLoop.Frame();
            // The lift moves 5 cm: the portal closes.
            lift.transform.position += new Vector3(0.05f, 0f, 0f);
            EngineLoop.Frame();
            Assert.False(PortalManager.IsActive(PortalId.A));
            Assert.True(TransitGame.Logged("portal A closed (host moved)"));

            // Unless closing on a move is turned off.
            TransitGame.Setting<bool>("Placement", "CloseOnMove").Value = false;
            Assert.True(TransitGame.Place(PortalId.A, face + new Vector3(0.05f, 0f, 0f)));
            lift.transform.position += new Vector3(0.05f, 0f, 0f);
            EngineLoop.Frames(2);
            Assert.True(PortalManager.IsActive(PortalId.A));
        }
    }
}
