/*
 * Tests how the game's creatures deal with a portal pair. A roach walks through and keeps its
 * turned heading, and a roach dropped through a floor portal has its fall speed capped and
 * survives. A denizen sees and chases the player's image through B, a walker's ground probe is
 * mapped through A, and a ridden flier steers by a look through the portals. Creature floor and
 * line casts pass through the openings. Each test builds its scene with ThroughTest helpers and
 * then toggles an Entities setting to show the behaviour switching off.
 */
using DarkMachine.AI;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Through
{
    /// <summary>
    /// Each test builds its own walls, portals and creatures with the ThroughTest helpers and needs
    /// nothing from the others.
    /// </summary>
    public class CreatureTests : ThroughTest
    {
        [Fact]
        public void RoachWalksThroughWithItsHeadingTurnedAndIsReleasedWhenTurnedOff()
        {
            Set("Entities", "DebugLog", true);
            Collider side = Box("LeftWall", new Vector3(-6f, 4f, 0f), new Vector3(1f, 8f, 20f)).GetComponent<Collider>();
            // A goes on the far wall's face at z 5.5 and B on the left wall's face at x -5.5, so
            // walking into A along +z comes out of B along +x.
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, Player.cam.transform.position, new Vector3(-5.5f, 1f, 0f));
            // A roach on the floor runs at bait behind the wall with portal A.
            Transform bait = Make("Bait", new Vector3(0f, 0.3f, 9f)).transform;
            GameObject go = Make("Roach", new Vector3(0f, 0.05f, 3f));
            // The body is kinematic, so the roach's own movement moves it rather than physics
            // forces.
            go.AddComponent<Rigidbody>().isKinematic = true;
            var body = go.AddComponent<BoxCollider>();
            body.size = new Vector3(0.2f, 0.1f, 0.3f);
            go.AddComponent<DEN_Roach>().target = bait;

            // Going below x -5 is only possible through B's opening in the left wall. The wait is
            // capped at 100 frames.
            Assert.True(Until(() => go.transform.position.x < -5f, 100));
            Assert.True(Logged("Entity transit: Roach (DEN_Roach) A->B"));
            // Collision with the left wall is ignored while the roach is in the opening, and
            // turning Entities off restores it at once.
            Assert.True(Physics.GetIgnoreCollision(body, side));        // in B's opening it passes the left wall
            Set("Entities", "Enabled", false);
            Assert.False(Physics.GetIgnoreCollision(body, side));
            // It runs on out of B (along +x), not along the left wall as it ran into A (+z).
            Vector3 at = go.transform.position;
            EngineLoop.Frames(10);
            Vector3 moved = go.transform.position - at;
            // The roach entered moving +z. Moving more than 0.2 m in x with almost no change in z
            // in 10 frames shows its heading was turned to B's forward.
            Assert.True(moved.x > 0.2f && Mathf.Abs(moved.z) < 0.05f, "moved " + moved);
        }

        [Fact]
        public void RoachFallingOutOfAPortalIsSlowedAndNotDespawned()
        {
            Set("Entities", "DebugLog", true);
            Box("Tower", new Vector3(-8f, 10f, 0f), new Vector3(1f, 20f, 20f));
            Place(PortalId.A, new Vector3(3f, 3f, 0f), new Vector3(3f, 0f, 0f));         // in the floor
            Place(PortalId.B, new Vector3(-3f, 15f, 0f), new Vector3(-7.5f, 15f, 0f));   // high on the tower
            GameObject go = Make("Roach", new Vector3(3f, 0.05f, 0f));
            go.AddComponent<DEN_Roach>();

            // Heights above 10 m can only be reached through B, which sits 15 m up on the tower.
            // Twenty frames are allowed.
            Assert.True(Until(() => go.transform.position.y > 10f, 20));        // dropped into A, out of B
            float fastest = 0f, y = go.transform.position.y;
            for (int i = 0; i < 150 && go != null; i++)
            {
                EngineLoop.Frame();
                if (go == null) break;
                // This is the downward speed in m/s for this frame, and the largest value seen is
                // kept.
                fastest = Mathf.Max(fastest, (y - go.transform.position.y) / Time.deltaTime);
                y = go.transform.position.y;
            }
            Assert.True(go != null, "despawned by the fall rule");
            Assert.InRange(go.transform.position.y, 0f, 0.3f);                     // landed on the floor
            // With the default gravity of 9.81 m/s², an unchecked 15 m fall would reach about √(2
            // × 9.81 × 15) ≈ 17 m/s. A peak between 7 and 8 shows the fall was clamped.
            Assert.InRange(fastest, 7f, 8f);
            Assert.True(Logged("Roach fall clamp applied: Roach"));
        }

        [Fact]
        public void CreatureSeesAcquiresChasesAndAimsAtThePlayersImageUntilTurnedOff()
        {
            Set("Entities", "DebugLog", true);
            // Tagging the player lets the target scan find it by the "Player" tag.
            Made(Player.gameObject.AddComponent<ObjectTagger>()).tags.Add("Player");
            Player.transform.position = new Vector3(1f, 1f, 0f);
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            // B faces the creature from z -6.5, so the player's image appears just behind it.
            Place(PortalId.B, new Vector3(0f, 1f, -9f), new Vector3(0f, 1f, -6.5f));    // the back wall's far side
            // A creature beyond the back wall, looking at it.
            GameObject go = Make("Denizen", new Vector3(0f, 1f, -9f));
            var sight = go.AddComponent<AISightComponent>();
            // With memory off, sight depends only on what the creature sees in the current frame.
            sight.useMemory = false;
            sight.eyeObject = go.transform;
            var scan = go.AddComponent<AITargetComponent>();
            scan.targetScanTags.Add("Player");
            var hunt = go.AddComponent<AIC_SimpleCreature_Hunt>();
            var den = go.AddComponent<DEN_BasicDenizen>();
            den.sight = sight;
            den.targetComponent = scan;
            EngineLoop.Frame();

            // The player is at z 0 and the creature at z -9, beyond the back wall. The 30 m scan
            // succeeds only by looking through B and A.
            Assert.True(scan.CheckForTarget(go.transform.position, 30f, sight, null));
            Assert.Same(Player, scan.target.targetEntity);
            den.target = scan.target.targetTransform;
            Assert.True(sight.CanSeeTarget(Player.transform, false));
            EngineLoop.Frame();
            // Through B, the player's image stands at x = -1 behind B: the creature looks and runs there.
            Assert.True(den.lookVector.x < -0.05f, "look " + den.lookVector);
            Vector3 chase = hunt.GetHuntChasePosition(den);
            // The chase point must be within 1 m of B's centre, where the image is reached, and
            // not at the player's real position.
            Assert.True(Vector3.Distance(chase, new Vector3(0f, 1f, -6.5f)) < 1f, "chase " + chase);
            Assert.True(Logged("Denizen (DEN_BasicDenizen) sees player through portal B"));

            Set("Entities", "SeeThroughPortals", false);
            EngineLoop.Frame();
            Assert.False(sight.CanSeeTarget(Player.transform, false));
            // With seeing through portals off, sight fails and the look swings to +x, toward the
            // player's real side of the room.
            Assert.True(den.lookVector.x > 0.05f, "look " + den.lookVector);
            // With no target, the chase position is the creature's own position, so it no longer
            // moves toward the player.
            Assert.Equal(go.transform.position, hunt.GetHuntChasePosition(den));
        }
        [Fact]
        public void WalkerStopsAtAPortalThatOpensOverADrop()
        {
            Set("Entities", "DebugLog", true);
            Set("Portals", "GrabbableEdges", false);
            Box("Tower", new Vector3(-8f, 10f, 0f), new Vector3(1f, 20f, 20f));
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, new Vector3(-3f, 15f, 0f), new Vector3(-7.5f, 15f, 0f));
            // Its ground probe ahead goes into A: there is floor under the wall, but none 15 m up beyond B.
            Transform bait = Make("Bait", new Vector3(0f, 0f, 9f)).transform;
            GameObject go = Make("Walker", new Vector3(0f, 0f, 4f));
            go.AddComponent<DEN_BasicDenizen>().target = bait;
            go.AddComponent<DenizenMovement_SimpleWalker>();

            EngineLoop.Frames(60);
            // The walker starts at z 4 heading for bait at z 9 and must stop just short of A at z
            // 5.5, between 4.9 and 5.1.
            Assert.InRange(go.transform.position.z, 4.9f, 5.1f);
            Assert.True(Logged("WalkerProbe: Walker preventFalling probe mapped through portal A"));
        }

        [Fact]
        public void RiddenFlierSteersWhereThePlayerLooksThroughThePortal()
        {
            OpenFarPair();
            // A flier beyond the back wall; the player looks into A (+z) and out of B (-z) at its saddle.
            GameObject flier = Make("Flier", new Vector3(0f, 1.7f, -8f));
            var saddle = new GameObject("Saddle");
            saddle.transform.SetParent(flier.transform, false);
            saddle.AddComponent<BoxCollider>().size = Vector3.one;
            saddle.AddComponent<CL_Handhold>();
            saddle.AddComponent<HandholdModule_FlierSteering>().flier = flier.transform;
            EngineLoop.Frame();

            EngineLoop.Press("E");
            // Pressing E grabs the saddle's handhold, checked next, and five frames of riding
            // follow.
            EngineLoop.Frames(5);
            Assert.Same(saddle.GetComponent<CL_Handhold>(), Player.hands[0].handhold);
            // The flier heads along -z, the way the player's look leaves B, not +z as the player
            // faces into A.
            Assert.True(flier.transform.forward.z < -0.99f, "heading " + flier.transform.forward);
            // It also moved beyond its starting z of -8 in that heading.
            Assert.True(flier.transform.position.z < -8.1f);
        }
        [Fact]
        public void CreatureFloorAndLineCastsPassThroughTheOpenings()
        {
            // Hole raycasts start off, so the first frames show the plain floor and wall stopping
            // both roaches.
            Set("Entities", "HoleRaycasts", false);
            Place(PortalId.A, new Vector3(3f, 3f, 0f), new Vector3(3f, 0f, 0f));         // in the floor
            Place(PortalId.B, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            GameObject onHole = Make("RoachOnHole", new Vector3(3f, 0.05f, 0f));
            onHole.AddComponent<DEN_Roach>();
            GameObject facing = Make("RoachFacingHole", new Vector3(0f, 0.05f, 3f));
            facing.AddComponent<DEN_Roach>().target = Make("Bait", new Vector3(0f, 0.3f, 9f)).transform;

            // Off, the floor holds the one and the wall hides the bait from the other.
            EngineLoop.Frames(10);
            // Exact equality shows neither roach moved at all while the setting was off.
            Assert.Equal(new Vector3(3f, 0.05f, 0f), onHole.transform.position);
            Assert.Equal(new Vector3(0f, 0.05f, 3f), facing.transform.position);
            Set("Entities", "HoleRaycasts", true);
            EngineLoop.Frames(3);
            // Dropping below y 0.04 means the roach sank into A in the floor.
            Assert.True(onHole.transform.position.y < 0.04f, "on the hole " + onHole.transform.position);
            // Going past z 3.01 means the roach now sees the bait through the openings and moves
            // toward it.
            Assert.True(facing.transform.position.z > 3.01f, "facing the hole " + facing.transform.position);
        }
    }
}
