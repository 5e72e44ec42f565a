/*
 * Tests that items which aim, pull or grab work through a portal pair. A terminal seen through the
 * portals pulls the player through A to its stand point beyond B, and the rewind timepiece takes
 * the player back through the portals they walked. The blink eye and its hold-drop perk land
 * beyond B, and the craft cube pulls a crate toward B. Each test builds its scene with ThroughTest
 * helpers, mostly around the far pair with A ahead at z 5.5 and B beyond the back wall.
 */
using BepInEx.Logging;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Through
{
    /// <summary>
    /// Each test sets its own logging and scene and expects the helpers to restore the rest.
    /// </summary>
    public class ItemTests : ThroughTest
    {
        [Fact]
        public void TerminalSeenThroughAPortalPullsThePlayerThroughIt()
        {
            Set("Transit", "DebugLog", true);
            OpenFarPair();
            // A terminal 1.3 m beyond B, its stand point 0.4 m beyond B, facing back at it.
            GameObject term = Make("Terminal", new Vector3(0f, 1.7f, -7.8f));
            term.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.4f);
            var stand = new GameObject("StandPoint").transform;
            stand.SetParent(term.transform, false);
            // With the terminal unrotated at z -7.8, the stand point lands at y 1.0 and z -7.8 +
            // 0.9 = -6.9, which is 0.4 m beyond B at z -6.5.
            stand.localPosition = new Vector3(0f, -0.7f, 0.9f);
            // The stand point faces -z, and the assertion below expects the player to end up
            // facing that way.
            stand.rotation = Quaternion.LookRotation(Vector3.back);
            new GameObject("OS").transform.SetParent(term.transform, false);
            term.transform.Find("OS").gameObject.AddComponent<OS_Manager>();
            var iface = term.AddComponent<OS_Computer_Interface>();
            iface.playerPosition = stand;
            try
            {
                iface.ActivateComputer();                                        // used, as the game does on interact
                EngineLoop.Frames(3);
                // Within three frames the player moves past z 4.1, toward A, instead of straight
                // at the terminal through the back wall.
                Assert.True(Player.transform.position.z > 4.1f, "pulled toward A, not through the wall behind");
                EngineLoop.Frames(20);
                Assert.True(Logged("Transit A->B"));
                // The player finishes within 1 cm of the stand point, on B's side.
                Assert.True(Vector3.Distance(stand.position, Player.transform.position) < 0.01f);
                Assert.True(Player.transform.forward.z < -0.99f);
            }
            finally { iface.DeactivateComputer(); }
        }
        [Fact]
        public void RewindTakesThePlayerBackThroughThePortalsWalked()
        {
            Set("Transit", "DebugLog", true);
            Box("LeftWall", new Vector3(-6f, 4f, 0f), new Vector3(1f, 8f, 20f));
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, Player.cam.transform.position, new Vector3(-5.5f, 1f, 0f));
            // The player starts at z 3 facing +z, so holding W walks into A.
            Player.Teleport(new Vector3(0f, 1f, 3f), Quaternion.identity, false);
            EngineLoop.Frame();
            var timepiece = Make("Timepiece", Vector3.zero).AddComponent<Item_Object_Rewind>();
            Vector3 start = Player.transform.position;
            try
            {
                EngineLoop.Hold("W", true);                                      // into A, out of B, on across the room
                EngineLoop.Frames(60);
            }
            finally { EngineLoop.Hold("W", false); }
            // Ending with x above -3 and z below 1 means the player came out of B along +x into
            // the room.
            Assert.True(Player.transform.position.x > -3f && Player.transform.position.z < 1f, "walked " + Player.transform.position);

            timepiece.StartRewind();
            EngineLoop.Frames(120);
            // The rewind must log a B-to-A crossing by the body centre, the reverse of the walk.
            Assert.True(Logged("Rewind: crossing detected during rewind (body centre, B->A)"));
            // The rewind ends within 0.2 m of where the walk began.
            Assert.True(Vector3.Distance(start, Player.transform.position) < 0.2f, "back at " + Player.transform.position);
        }

        [Fact]
        public void TheBlinkEyeAndItsPerkAimedThroughAPortalLandBeyondIt()
        {
            Set("Transit", "DebugLog", true);
            OpenFarPair();
            // The cliff's near face is at z -8.5, so a blink through A should stop between that
            // face and about a metre past B.
            Box("Cliff", new Vector3(0f, 4f, -9f), new Vector3(4f, 8f, 1f));    // its face 2 m beyond B
            GameObject go = Make("Item_BlinkEye", Vector3.zero);
            go.transform.SetParent(Player.camTransform, false);
            var eye = go.AddComponent<HandItem_BlinkEye>();
            Player.hands[0].handItem = eye;
            try
            {
                EngineLoop.Hold("Mouse0", true);                                 // aimed while held...
                EngineLoop.Frames(2);
            }
            finally { EngineLoop.Hold("Mouse0", false); }
            EngineLoop.Frame();                                                  // ...and blinked on release
            Assert.True(Logged("Blink: arrived through portal A"));
            // The range -8.5 to -7.5 places the player beyond B and short of the cliff face.
            Assert.InRange(Player.transform.position.z, -8.5f, -7.5f);              // short of the cliff, beyond B

            // The partial awakening perk: aimed while the drop key is held, blinked on its release (as the game's
            // hand calls its module).
            Player.hands[0].handItem = null;
            Player.Teleport(new Vector3(0f, 1f, 4f), Quaternion.identity, false);
            EngineLoop.Frame();
            // Clearing the capture means the next "arrived" line must come from the perk, not the
            // earlier blink.
            ManualLogSource.Captured.Clear();
            var perk = Made(ScriptableObject.CreateInstance<PerkModule_HoldDrop_Teleport>());
            for (int i = 0; i < 2; i++)
            {
                // Two held frames aim the perk before the release triggers the blink.
                perk.HoldDrop(Player.hands[0]);
                EngineLoop.Frame();
            }
            perk.ReleaseDrop(Player.hands[0]);
            Assert.True(Logged("Blink: arrived through portal A"));
            Assert.InRange(Player.transform.position.z, -8.5f, -7.5f);
        }
        [Fact]
        public void CraftCubeGrabsACrateThroughAPortalAndHoldsItThere()
        {
            OpenFarPair();
            GameObject crate = Made(GameObject.CreatePrimitive(PrimitiveType.Cube));
            crate.transform.position = new Vector3(0f, 1.7f, -7.5f);            // 1 m beyond B
            crate.transform.localScale = Vector3.one * 0.4f;
            var rb = crate.AddComponent<Rigidbody>();
            rb.useGravity = false;
            crate.AddComponent<CL_Prop>();
            GameObject go = Make("Item_Crafter", Vector3.zero);
            go.transform.SetParent(Player.camTransform, false);
            Player.hands[0].handItem = go.AddComponent<HandItem_Crafter>();

            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(2);
            // Held 1.5 m ahead of the camera, which through the portals is at B: pulled toward B (+z), not at the
            // camera 11.5 m away through the wall.
            Assert.True(rb.linearVelocity.z > 1f && Mathf.Abs(rb.linearVelocity.x) < 0.01f, "v " + rb.linearVelocity);
            // The speed is bounded between 1 and 11 m/s.
            Assert.InRange(rb.linearVelocity.magnitude, 1f, 11f);
        }
    }
}
