/*
 * Runs the portal gun plugin inside a simulated game loop: each test starts a fresh game with
 * Game.Start, opens doors by shooting or with Game.OpenPair, then steps frames with EngineLoop and
 * checks positions, speeds, logs and sounds. Portal.Open keeps blue in slot 0 and yellow in slot
 * 1, and each gun alternates between them shot by shot. In the pair most tests use, blue sits on
 * the wall ahead near z 5.5 and yellow on a wall near z -5.5. So most of the numbers below are
 * checked against those two planes.
 */
using System.Linq;
using HarmonyLib;
using PortalGun;
using UnityEngine;
using Xunit;

namespace Guns.Tests
{
    public class JobTests
    {
        [Fact]
        public void PluginStartsWithEveryPatchAndComponent()
        {
            Game.Start();
            // Only patches registered under the plugin's own Harmony id are counted, so patches
            // from other owners in the same process leave the total alone.
            var ours = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("zendelin.portalgun")).ToList();
            Assert.Equal(29, ours.Count);
            // This counts every postfix on CreateProjectile, whatever its owner.
            Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(HandItem_Shoot), "CreateProjectile")).Postfixes.Count);
            var holder = GameObject.Find("PortalGun_Travel");
            Assert.NotNull(holder.GetComponent<PortalTravel>());
            Assert.NotNull(holder.GetComponent<PortalSight>());
            Assert.True(Game.Logged("Portal travel running"));
            // PortalView hooks in through the camera's pre-cull callback, not as a component, so
            // the check walks that delegate's invocation list.
            Assert.Contains(Camera.onPreCull.GetInvocationList(), d => d.Method.DeclaringType == typeof(PortalView));
            // Any error the loop caught during startup fails the test.
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ShotsAlternatePerGunAndAChargedShotOpensALargerPortal()
        {
            Game.Start();
            // The first shot of a fresh game opens blue in slot 0 at the default size of 1.
            Game.ShootAt(new Vector3(-3f, 1.6f, 5.5f));
            Assert.Equal(1f, Portal.Open[0].size);
            // The next shot from the same gun alternates to yellow in slot 1.
            Game.ShootAt(new Vector3(3f, 1.6f, 5.5f));
            Assert.NotNull(Portal.Open[1]);
            var hand = Game.Hold("Item_Handgun");
            hand.useChargeShot = true;
            hand.chargeShots.Add(new HandItem_Shoot.ChargeShot { chargeShotName = "full", chargeShotTime = 0.3f });
            var blue = Portal.Open[0];
            // The 0.4-second hold is longer than the 0.3-second charge time, so this shot is
            // charged and its blue replaces the old one at ChargedSize.
            Game.ShootAt(new Vector3(0f, 4f, 5.5f), hold: 0.4f);
            Assert.NotEqual(blue, Portal.Open[0]);         // the handgun starts on blue
            Assert.Equal(PortalGunPlugin.ChargedSize, Portal.Open[0].size);
        }

        [Fact]
        public void AShotOpensItsColoursPortalWhereItLandsAndLeavesNoHitEffect()
        {
            Game.Start();
            // The gun in the first hand at start is a HandItem_Shoot. Its prefab is swapped for
            // one whose surface hit carries a hit effect, so the test can see whether that effect
            // is spawned.
            var gun = (HandItem_Shoot)Game.Player.hands[0].handItem;
            var spark = new GameObject("Spark");
            var prefab = new GameObject("Flare");
            // The prefab object stays inactive, so only clones made from it ever run.
            prefab.SetActive(false);
            prefab.AddComponent<Projectile>().surfaceHit.hitEffect = spark;
            gun.projectilePrefab = prefab;
            var creature = WhiteKnuckleLevel.Box("Creature", new Vector3(3f, 1f, 3f), Vector3.one);
            // The Creature tag is what sets this box apart from a wall for the shot that follows.
            creature.AddComponent<ObjectTagger>().tags.Add("Creature");

            Game.ShootAt(new Vector3(-5f, 1.6f, 5.5f));
            Portal first = Portal.Open[0];
            Assert.Equal(-5f, first.transform.position.x, 1);
            // A door on the wall ahead faces back toward the shooter.
            Assert.Equal(Vector3.back, first.Normal);
            // A shot that opens a door leaves no clone of the hit effect.
            Assert.Null(GameObject.Find("Spark(Clone)"));

            Game.ShootAt(creature.transform.position);            // yellow's shot: a creature takes none
            Assert.Null(Portal.Open[1]);
            // A shot that opens nothing still spawns the hit effect.
            Assert.NotNull(GameObject.Find("Spark(Clone)"));

            // A charged blue on the floor replaces the old blue; a charged yellow on a pillar too narrow
            // for it opens at normal size.
            WhiteKnuckleLevel.Box("Pillar", new Vector3(5f, 1.7f, 3f), new Vector3(2.2f, 3.4f, 1f));
            // With a 0.3-second charge shot added, each 0.4-second hold below is charged. The
            // first lands blue on the floor, the second aims yellow at the pillar's face.
            gun.useChargeShot = true;
            gun.chargeShots.Add(new HandItem_Shoot.ChargeShot { chargeShotTime = 0.3f });
            Game.ShootAt(new Vector3(0f, 0f, 3f), hold: 0.4f);
            Game.ShootAt(new Vector3(5f, 1.7f, 2.5f), hold: 0.4f);
            // Unity's overloaded == makes a destroyed object compare equal to null, which
            // Assert.Null on the plain reference would not see.
            Assert.True(first == null);
            Assert.Equal(PortalGunPlugin.ChargedSize, Portal.Open[0].size);
            Assert.True(Game.Logged("yellow fizzled"));
            // The fizzled yellow still opens at the pillar's x of 5, only at size 1.
            Assert.Equal(5f, Portal.Open[1].transform.position.x, 0);
            Assert.Equal(1f, Portal.Open[1].size);
        }

        [Fact]
        public void GunsShowTheirColourHeldAndDropped()
        {
            Game.Start();
            var gun = Game.Hold("Item_Cryogun");
            // The drop object is the held gun's dropped form. A renderer with its own material is
            // added so its colour can be read.
            var drop = gun.item.GetDropObject(true);
            drop.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // A second handgun lying in the world that is never fired, to show that turns are kept
            // per gun.
            var lying = new GameObject("Item_Handgun");
            lying.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            lying.AddComponent<Item_Object>().itemData = new Item { prefabName = "Item_Handgun" };
            // One frame lets the plugin tint every gun it finds.
            EngineLoop.Frame();
            Color Shown(Component c) => c.GetComponent<MeshRenderer>().sharedMaterial.color;
            // A fresh gun shows blue, the colour its first shot will open.
            Assert.Equal(PortalGunPlugin.Blue, Shown(gun));

            Game.LookAt(new Vector3(0f, 1.6f, 5.5f));
            EngineLoop.Press("Mouse0");
            // Five frames after the click, the held gun still shows the colour of the shot just
            // fired, while its drop form already shows the next one.
            EngineLoop.Frames(5);
            drop.gameObject.SetActive(true);
            Assert.Equal(PortalGunPlugin.Blue, Shown(gun));       // the shot's own colour for a moment
            Assert.Equal(PortalGunPlugin.Yellow, Shown(drop));    // the next shot's
            // Thirty frames later the held gun has caught up with yellow.
            EngineLoop.Frames(30);
            Assert.Equal(PortalGunPlugin.Yellow, Shown(gun));
            Assert.Equal(PortalGunPlugin.Blue, Shown(lying.transform));     // another gun keeps its own turn
        }

        [Fact]
        public void ThePaneIsAWindowOntoThePartnerDoor()
        {
            Game.Start();
            // OpenPair gives both doors. One frame lets each door's camera follow the player's
            // eye.
            var (blue, yellow) = Game.OpenPair();
            EngineLoop.Frame();
            Camera view = blue.GetComponentInChildren<Camera>();
            Transform eye = Camera.main.transform;
            // Blue's camera sits at the eye's position carried through blue and out of yellow,
            // within 1 mm. It is turned by the same rotation between the doors, within 0.1
            // degrees.
            Assert.True((view.transform.position - PortalMath.Through(blue, yellow, eye.position)).magnitude < 1e-3f);
            Assert.True(Quaternion.Angle(view.transform.rotation, PortalMath.Turn(blue, yellow) * eye.rotation) < 0.1f);
            // The second MeshRenderer under the door, index 1, is the pane that shows the view
            // camera's render texture.
            MeshRenderer pane = blue.GetComponentsInChildren<MeshRenderer>()[1];
            Assert.Same(view.targetTexture, pane.sharedMaterial.mainTexture);
            Assert.True(view.renderCount > 0);

            Object.Destroy(yellow.gameObject);
            // Unity defers Destroy to the end of the frame, so two frames run before the pane's
            // texture is checked as cleared.
            EngineLoop.Frames(2);
            Assert.Null(pane.sharedMaterial.mainTexture);
        }

        [Fact]
        public void WalkingThroughKeepsSpeedWithTheWallOffInTheDoorway()
        {
            // Game.Start returns the player, used below for its controller and position.
            var p = Game.Start();
            Game.OpenPair();
            Collider wall = GameObject.Find("Wall").GetComponent<Collider>();
            bool wallOff = false;
            // The predicate runs once per frame of the walk toward z 10. Its |= latches wallOff,
            // so a single frame in which the controller ignores the wall's collider is enough. The
            // walk stops once the player is out past z -1.
            Game.WalkInto(new Vector3(0f, 1.7f, 10f), () => (wallOff |= Physics.GetIgnoreCollision(p.cCon, wall)) && p.transform.position.z < -1f);
            Assert.True(wallOff);
            // Coming out of yellow leaves the player between z -5.5 and -3.
            Assert.InRange(p.transform.position.z, -5.5f, -3f);
            // PlayerMotion.Vel's z, times the test's factor of 175, must stay above 4, so the
            // walk's speed survived the crossing.
            Assert.True(PlayerMotion.Vel(p).z * 175f > 4f);
            Assert.Contains(AudioManager.played, s => s.clip.name == "portal_through");

            // A jump goes through as well.
            Game.Put(new Vector3(0f, 1f, 2.5f));
            // top keeps the highest y reached. The Max makes the first half of the predicate true
            // for any positive height, so the walk ends on z alone.
            float top = 0f;
            EngineLoop.Hold("Space", true);
            Game.WalkInto(new Vector3(0f, 1.7f, 10f), () => (top = Mathf.Max(top, p.transform.position.y)) > 0f && p.transform.position.z < -1f);
            EngineLoop.Hold("Space", false);
            // A peak above 1.5 together with a landing past z -3 shows the jump carried through
            // the doors.
            Assert.True(top > 1.5f && p.transform.position.z < -3f);

            // A body poking through that steps aside is held out of the wall by the ring.
            Game.Put(new Vector3(0f, 1f, 5.4f));
            // Facing the door and strafing right with D for 40 frames moves the body out of the
            // doorway sideways.
            Game.LookAt(new Vector3(0f, 1.7f, 10f));
            EngineLoop.Hold("D", true);
            EngineLoop.Frames(40);
            EngineLoop.Hold("D", false);
            // Past x 2 the body must be no deeper than the wall's face at z 5.5 less the
            // controller's radius, with 0.03 to spare.
            Assert.True(p.transform.position.x > 2f && p.transform.position.z < 5.5f - p.cCon.radius + 0.03f);

            // A door on a level mesh whose wall and floor are one concave collider lays patches on that floor, and they
            // hold up a body standing in the doorway while the mesh is off for it.
            var level = new GameObject("LevelMesh").AddComponent<MeshCollider>();
            // One concave collider: triangles 0-3-2 and 0-2-1 make a floor at y 0 from x 10 to 16,
            // and 1-5-4 and 1-2-5 make a wall at x 16 up to y 8.
            level.sharedMesh = new Mesh
            {
                vertices = new[] { new Vector3(10f, 0f, -4f), new Vector3(16f, 0f, -4f), new Vector3(16f, 0f, 4f), new Vector3(10f, 0f, 4f),
                                   new Vector3(16f, 8f, -4f), new Vector3(16f, 8f, 4f) },
                triangles = new[] { 0, 3, 2, 0, 2, 1, 1, 5, 4, 1, 2, 5 },
            };
            // After OpenPair the next shot is blue, so this shot from x 6 reopens blue on the
            // mesh's wall.
            Game.Put(new Vector3(6f, 1f, 0f));
            Game.ShootAt(new Vector3(16f, 1.6f, 0f));
            // The ?. turns a missing FloorPatches child into null, and null > 0 is false in C#, so
            // the assert fails rather than throwing.
            Assert.True(Portal.Open[0].transform.Find("FloorPatches")?.childCount > 0);
            Game.Put(new Vector3(15.5f, 1f, 0f));
            EngineLoop.Frames(30);
            // Thirty frames in the doorway at x 15.5: the level mesh is ignored for the
            // controller, yet the body stays above y 0.9 on the patches.
            Assert.True(Physics.GetIgnoreCollision(p.cCon, level) && p.transform.position.y > 0.9f);
        }

        [Fact]
        public void ABodyThrownInComesOutOfThePartner()
        {
            Game.Start();
            Game.OpenPair();
            var crate = WhiteKnuckleLevel.Box("Crate", new Vector3(0f, 1.6f, 3f), Vector3.one * 0.4f);
            var rb = crate.AddComponent<Rigidbody>();
            // With gravity off, the crate flies straight along z at 8 into blue at door height
            // 1.6.
            rb.useGravity = false;
            rb.linearVelocity = new Vector3(0f, 0f, 8f);
            EngineLoop.Frames(30);
            // Thirty frames later it is beyond z -2 on yellow's side, still moving above 7 along
            // z.
            Assert.True(rb.position.z < -2f);
            Assert.True(rb.linearVelocity.z > 7f);
        }

        [Fact]
        public void StandingBehindADoorGoesToTheCheatRoomsAndBack()
        {
            var p = Game.Start();
            // An odd health value that must survive both scene trips.
            p.health = 42f;
            // Standing behind blue switches the game mode to GM_Cheatrooms, and SetUp then builds
            // the level that mode loads.
            Game.Noclip(Game.OpenPair().blue);
            Assert.Equal("GM_Cheatrooms", CL_GameManager.gamemode.name);
            WhiteKnuckleLevel.SetUp();                              // the cheat rooms load
            EngineLoop.Frames(80);
            Assert.Equal(42f, Game.Player.health);
            Assert.True(Game.Logged("came with you to the cheat rooms"));

            // The same move from inside the cheat rooms switches back to GM_Campaign. After SetUp,
            // the kept session places the player at Vector3.up with the health it had.
            Game.Noclip(Game.OpenPair().blue);
            Assert.Equal("GM_Campaign", CL_GameManager.gamemode.name);
            WhiteKnuckleLevel.SetUp();                              // the run loads its kept session
            EngineLoop.Frames(2);
            Assert.Equal(Vector3.up, Game.Player.transform.position);
            Assert.Equal(42f, Game.Player.health);
        }

        [Fact]
        public void ATiltedExitEasesBackToLevel()
        {
            var p = Game.Start();
            // Blue on the wall ahead, yellow on the floor at z -4.
            Game.ShootAt(new Vector3(0f, 1.6f, 5.5f));
            Game.ShootAt(new Vector3(0f, 0f, -4f));                // yellow on the floor
            Game.Put(new Vector3(-2.5f, 1f, 0f));
            // Starting from x -2.5 and aiming at x 0.5 meets blue at a slant, so the exit out of
            // the floor door leaves the camera turned.
            Game.WalkInto(new Vector3(0.5f, 1.7f, 5.5f), () => p.transform.position.z < 0f);   // at a slant
            Game.Put(new Vector3(3f, 1f, -2f));
            // Tilt is the angle between the camera's local rotation and a pure pitch built from
            // GetCurrentPlayerRotation().x, so any yaw or roll left on the camera counts.
            float Tilt() => Quaternion.Angle(p.camTransform.localRotation, Quaternion.Euler(p.GetCurrentPlayerRotation().x, 0f, 0f));
            EngineLoop.Frame();
            // The tilt is still above 5 degrees one frame after the exit and below 0.1 after 30
            // more, so it eases off over time instead of snapping.
            Assert.True(Tilt() > 5f);
            EngineLoop.Frames(30);
            Assert.True(Tilt() < 0.1f);
        }

        [Fact]
        public void AFallOutOfAnUpFacingDoorRisesBackUp()
        {
            var p = Game.Start();
            // Both doors on the floor: blue at x 5, yellow at x -5.
            Game.ShootAt(new Vector3(5f, 0f, 3f));                 // both doors on the floor
            Game.ShootAt(new Vector3(-5f, 0f, -3f));
            Game.Put(new Vector3(5f, 6f, 3f));
            float before = 6f;
            // The loop stops when x flips to yellow's side, keeping the height of the last frame
            // before the crossing. drop is then how far the body fell before entering blue.
            for (int i = 0; i < 100 && p.transform.position.x > 0f; i++) { before = p.transform.position.y; EngineLoop.Frame(); }
            float exit = p.transform.position.y, top = exit, drop = 6f - before;
            for (int i = 0; i < 60; i++) { EngineLoop.Frame(); top = Mathf.Max(top, p.transform.position.y); }
            // The rise out of yellow is checked against 0.9 × (drop + 0.45), allowing 0.1 below
            // and 0.5 above. For example, a drop of 4.55 expects 4.5, so any rise from 4.4 to 5.0
            // passes.
            Assert.InRange(top - exit, 0.9f * (drop + 0.45f) - 0.1f, 0.9f * (drop + 0.45f) + 0.5f);

            // A fast walk into a wall door flings out of the floor door with its speed across kept.
            Game.ShootAt(new Vector3(0f, 1.6f, 5.5f));
            Game.Put(new Vector3(-1f, 1f, 0f));
            Game.WalkInto(new Vector3(0.5f, 1.7f, 5.5f), () => p.transform.position.z < -2f);
            // Across is the horizontal speed, scaled by the same 175 as in the walking test.
            float Across() => new Vector2(PlayerMotion.Vel(p).x, PlayerMotion.Vel(p).z).magnitude * 175f;
            EngineLoop.Frame();
            float first = Across();
            EngineLoop.Frames(12);
            // After twelve more frames the horizontal speed keeps at least 95% of its first-frame
            // value.
            Assert.True(first > 1f && Across() > 0.95f * first);
        }

        [Fact]
        public void ACreatureSeesThePlayerThroughTheDoorsAndChasesThrough()
        {
            var p = Game.Start();
            Game.OpenPair();
            // A divider 20 wide and 8 tall at z 0 blocks every straight line between the halves.
            // The creature can see and reach the player only through the doors.
            WhiteKnuckleLevel.Box("Divider", new Vector3(0f, 4f, 0f), new Vector3(20f, 8f, 0.5f));
            Game.Put(new Vector3(0f, 1f, 3f));
            var body = WhiteKnuckleLevel.Box("Creature", new Vector3(0f, 1f, -3f), Vector3.one);
            // The creature faces -z, away from the player and toward yellow, with its eye 0.6
            // ahead and 0.5 up.
            body.transform.rotation = Quaternion.LookRotation(Vector3.back);
            var eye = new GameObject("Eye");
            eye.transform.SetParent(body.transform, false);
            eye.transform.localPosition = new Vector3(0f, 0.5f, 0.6f);
            var ai = body.AddComponent<AIGameEntity>();
            ai.moveSpeed = 3f;
            ai.sight = body.AddComponent<DarkMachine.AI.AISightComponent>();
            ai.sight.eyeObject = eye.transform;
            ai.targetComponent = body.AddComponent<DarkMachine.AI.AITargetComponent>();
            ai.targetComponent.targetScanTags.Add("Player");
            // The log names the door it entered, then the one it left. Ending past z 2 puts it on
            // the player's side, still targeting the player.
            EngineLoop.Frames(150);
            Assert.True(Game.Logged("Creature went yellow>blue"));
            Assert.True(body.transform.position.z > 2f);
            Assert.Equal(p.transform, ai.target);

            // A still creature seen in front of blue earlier, and put back nearer, is not sent through.
            Portal blue = Portal.Open[0];
            // The still body is first seen 1.45 in front of blue for two frames, then held 6 to
            // the right for ten. Finally it is set 1 in front, a jump nearer rather than a walk
            // in.
            var still = WhiteKnuckleLevel.Box("Still", blue.transform.position + blue.Normal * 1.45f, Vector3.one);
            still.AddComponent<AIGameEntity>();
            EngineLoop.Frames(2);
            still.transform.position += Vector3.right * 6f;
            EngineLoop.Frames(10);
            still.transform.position = blue.transform.position + blue.Normal;
            EngineLoop.Frames(5);
            Assert.False(Game.Logged("Still went"));
        }

        [Fact]
        public void AnotherGunsShotFliesThroughAndHitsWhatLiesBeyond()
        {
            Game.Start();
            var blue = Game.OpenPair().blue;
            WhiteKnuckleLevel.Box("Target", new Vector3(0f, 1.6f, -3f), Vector3.one);
            // The rifle is another gun, so its shot is an ordinary projectile that can fly through
            // the pair.
            Game.Hold("Item_Rifle");
            Game.ShootAt(blue.transform.position);
            var shot = GameObject.Find("Item_Rifle_Projectile");
            // The target box at z -3 is one unit deep, so its face toward yellow is at -3.5, where
            // the shot ends.
            Assert.Equal(-3.5f, shot.transform.position.z, 1);

            // A thrown thing falls through; a shot at a rim ledge passes it to the wall behind.
            var thrown = new GameObject("Flask").AddComponent<Projectile>();
            // A thrown Projectile under gravity 9.8, launched from z 2 at 10 along z, arcs through
            // blue and lands between z -5.5 and -2 within 40 frames.
            thrown.gravity = 9.8f;
            thrown.transform.position = new Vector3(0f, 2f, 2f);
            thrown.Launch(new Vector3(0f, 0f, 10f));
            EngineLoop.Frames(40);
            Assert.InRange(thrown.transform.position.z, -5.5f, -2f);
            // The first shot is removed so that Find returns the new one.
            Object.Destroy(shot);
            // Index 1 among blue's handholds is one of its rim ledges. The player is lined up in
            // front of it at z 3.
            Vector3 ledge = blue.GetComponentsInChildren<CL_Handhold>()[1].transform.position;
            Game.Put(new Vector3(ledge.x, 1f, 3f));
            Game.ShootAt(ledge);
            Assert.Equal(5.5f, GameObject.Find("Item_Rifle_Projectile").transform.position.z, 2);
        }

        [Fact]
        public void APitonAimedAtADoorGoesInBeyondThePartner()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            // The unit box at z -4.3 has its face toward yellow at z -4.8.
            WhiteKnuckleLevel.Box("Target", new Vector3(0f, 1.6f, -4.3f), Vector3.one);
            Game.Put(new Vector3(0f, 1f, 4f));
            var go = new GameObject("Item_Piton");
            // The piton goes straight into the first hand's slot. One click and one frame place
            // it.
            p.hands[0].handItem = go.AddComponent<HandItem_Piton>();
            Game.LookAt(blue.transform.position);
            EngineLoop.Press("Mouse0");
            EngineLoop.Frame();
            Assert.Equal(-4.85f, GameObject.Find("Piton").transform.position.z, 2);   // on the face beyond yellow
        }

        [Fact]
        public void AHoldSeenThroughADoorIsHeldOnThisSide()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            // A small hold at z -4.6, just beyond yellow.
            var hold = WhiteKnuckleLevel.Box("Hold", new Vector3(0f, 1.6f, -4.6f), Vector3.one * 0.3f);
            hold.AddComponent<CL_Handhold>();
            Game.Put(new Vector3(0f, 1f, 4f));
            p.hands[0].handItem = null;
            // Aiming at the hold's image carried from yellow to blue looks at where it shows in
            // blue's pane.
            Game.LookAt(PortalMath.Through(yellow, blue, hold.transform.position));
            EngineLoop.Press("E");
            EngineLoop.Frame();
            // The hand grips a PortalHold on this side. Its real field points back to the real
            // CL_Handhold, and it sits at the hold's image within 1 mm.
            var grip = p.hands[0].handhold.GetComponent<PortalHold>();
            Assert.Same(hold.GetComponent<CL_Handhold>(), grip.real);
            Assert.True((grip.transform.position - PortalMath.Through(yellow, blue, hold.transform.position)).magnitude < 1e-3f);

            // The hang pulls the player through: beyond yellow they stay, holding the real hold.
            bool through = false;
            // Once the player has been past z -4, any later frame back above z 0 fails the assert
            // at once, so a single bounce back out is caught.
            for (int i = 0; i < 90; i++)
            {
                EngineLoop.Frame();
                Assert.False(through && p.transform.position.z > 0f, "pulled back out of blue");
                through = p.transform.position.z < -4f;
            }
            Assert.True(through);
            Assert.Same(hold.GetComponent<CL_Handhold>(), p.hands[0].handhold);

            // The rim ledges are holds too.
            p.hands[0].DropHand(false);
            Game.Put(new Vector3(0.3f, 1f, 4.2f));
            // Index 2 among blue's handholds is another rim ledge, named PortalLedge. Gripping it
            // leaves the player hanging.
            Game.LookAt(blue.GetComponentsInChildren<CL_Handhold>()[2].transform.position);
            EngineLoop.Press("E");
            EngineLoop.Frame();
            Assert.Equal("PortalLedge", p.hands[0].handhold.name);
            Assert.True(p.IsHanging());
        }

        [Fact]
        public void ABlinkAimedAtADoorLandsBeyondThePartner()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            Game.Put(new Vector3(0f, 1f, 3f));
            var go = new GameObject("Item_BlinkEye");
            // Parenting the item to the camera makes its aim follow the look.
            go.transform.SetParent(p.camTransform, false);
            var eye = go.AddComponent<HandItem_BlinkEye>();
            eye.blinkDistance = 5f;
            eye.blinkTargetEffect = new GameObject("BlinkTarget").AddComponent<ParticleSystem>();
            p.hands[0].handItem = eye;
            Game.LookAt(blue.transform.position);
            // Holding Mouse0 for two frames and releasing it blinks 5 from z 3 toward blue,
            // landing between z -5 and -2 beyond yellow.
            EngineLoop.Hold("Mouse0", true);
            EngineLoop.Frames(2);
            EngineLoop.Hold("Mouse0", false);
            EngineLoop.Frame();
            Assert.InRange(p.transform.position.z, -5f, -2f);
            Assert.True(Game.Logged("blinked through blue>yellow"));
        }

        [Fact]
        public void AGrapplingHookLatchesBeyondADoorAndTheRopeFollowsACrossing()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            WhiteKnuckleLevel.Box("Target", new Vector3(0f, 1.6f, -3f), Vector3.one);
            var go = new GameObject("Item_GrapplingHook");
            go.transform.SetParent(p.camTransform, false);
            var hook = go.AddComponent<HandItem_GrapplingHook>();
            p.hands[0].handItem = hook;
            Game.LookAt(blue.transform.position);
            EngineLoop.Hold("Mouse0", true);
            EngineLoop.Frame();
            // The real latch is on the target's face at z -3.5 at the hook's own height. While the
            // player is on this side, grapplePoint is that point's image through yellow to blue,
            // within 1 cm.
            Vector3 real = new Vector3(0f, hook.grapplePoint.y, -3.5f);
            Assert.True((hook.grapplePoint - PortalMath.Through(yellow, blue, real)).magnitude < 0.01f);
            // After the player walks through blue, grapplePoint is the real point again.
            Game.WalkInto(blue.transform.position, () => p.transform.position.z < -1f);
            Assert.True((hook.grapplePoint - real).magnitude < 0.01f);
        }

        [Fact]
        public void AGrappleGunsHookLatchedBeyondADoorIsHeldOnThisSide()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            WhiteKnuckleLevel.Box("Target", new Vector3(0f, 1.6f, -3f), Vector3.one);
            var go = new GameObject("Item_GrappleGun");
            go.transform.SetParent(p.camTransform, false);
            var gun = go.AddComponent<HandItem_Shoot_Grapple>();
            gun.item = new Item { prefabName = "Item_GrappleGun" };
            gun.tetherPosition = go.transform;
            gun.projectileSpeed = 10f;
            var prefab = new GameObject("Hook");
            // The hook prefab stays inactive, with a Cable child as its hook mesh.
            prefab.SetActive(false);
            var cable = new GameObject("Cable");
            cable.transform.SetParent(prefab.transform, false);
            prefab.AddComponent<Projectile_Grapple>().hookMesh = cable;
            gun.projectilePrefab = prefab;
            p.hands[0].handItem = gun;
            Game.LookAt(blue.transform.position);
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(30);

            // In flight beyond yellow: the hook's cable runs back to yellow, a copy from blue to the hand.
            Transform hookCable = GameObject.Find("Hook(Clone)").GetComponent<Projectile_Grapple>().hookMesh.transform;
            Transform rope = GameObject.Find("PortalRope").transform;
            // End takes a rope's far end as its position plus its forward times its z scale.
            Vector3 End(Transform t) => t.position + t.forward * t.localScale.z;
            // In flight the hook's cable reaches back to yellow's plane at z -5.5. PortalRope
            // starts at that end's image at blue and ends at the gun.
            Assert.Equal(-5.5f, End(hookCable).z, 2);
            Assert.True((rope.position - PortalMath.Through(yellow, blue, End(hookCable))).magnitude < 0.01f);
            Assert.True((End(rope) - go.transform.position).magnitude < 0.01f);
            // Fifteen more frames let the hook latch. The hand then holds a PortalHold whose real
            // is the hook on the target, and the proxy sits at the hook's image within 1 mm.
            EngineLoop.Frames(15);
            var grip = p.hands[0].handhold.GetComponent<PortalHold>();
            Assert.Equal(-3.5f, grip.real.transform.position.z, 1);      // the hook, on the target beyond yellow
            Assert.True((grip.transform.position - PortalMath.Through(yellow, blue, grip.real.transform.position)).magnitude < 1e-3f);
        }

        [Fact]
        public void ABarnacleGrabsAndReelsThePlayerThroughTheDoors()
        {
            var p = Game.Start();
            Game.OpenPair();
            WhiteKnuckleLevel.Box("Divider", new Vector3(0f, 4f, 0f), new Vector3(20f, 8f, 0.5f));
            Game.Put(new Vector3(0f, 1f, 3f));
            var go = new GameObject("Barnacle");
            var tongue = new GameObject("Tongue").transform;
            tongue.SetParent(go.transform, false);
            // The tongue sits at z -3 behind the divider, facing -z toward yellow, so the player
            // is in its sight only through the doors.
            tongue.SetPositionAndRotation(new Vector3(0f, 1.6f, -3f), Quaternion.LookRotation(Vector3.back));
            var barnacle = go.AddComponent<DEN_Barnacle>();
            barnacle.sight = go.AddComponent<DarkMachine.AI.AISightComponent>();
            barnacle.sight.eyeObject = tongue;
            go.AddComponent<Barnacle_Tongue_Interface_Module_Basic>().tongueReelIncreaseRate = 100f;
            go.AddComponent<Barnacle_Tongue_Basic>().tongue = tongue;
            EngineLoop.Frames(10);
            Assert.True(Game.Logged("barnacle grabbed you through a portal"));
            // The barnacle's clip handler records each clip by name, so the grab sound can be
            // checked.
            Assert.Contains("barnacle:grabbed-object", barnacle.clipHandler.played);
            // Reeling runs for up to 100 frames, stopping as soon as the player crosses z 0.
            for (int i = 0; i < 100 && p.transform.position.z > 0f; i++) EngineLoop.Frame();
            Assert.True(p.transform.position.z < -3f);            // reeled in through blue, out of yellow
        }

        [Fact]
        public void ReturningRebarTakesTheShorterWayThroughTheDoors()
        {
            var p = Game.Start();
            Game.OpenPair();
            WhiteKnuckleLevel.Box("Divider", new Vector3(0f, 4f, 0f), new Vector3(20f, 8f, 0.5f));
            Game.Put(new Vector3(0f, 1f, 3f));
            var go = new GameObject("Rebar");
            go.transform.position = new Vector3(0f, 1.6f, -3f);
            var rebar = go.AddComponent<Projectile_ReturnRebar>();
            // Returning is set before the launch, which throws the rebar along (3, 0, -3), away
            // from the player.
            rebar.returning = true;
            rebar.Launch(new Vector3(3f, 0f, -3f));
            bool came = false;
            // Passing z 4 counts as back, beyond the player at z 3 on blue's side of the divider.
            for (int i = 0; i < 100 && !came; i++) { EngineLoop.Frame(); came = go.transform.position.z > 4f; }
            Assert.True(came);                                       // back in through yellow, out of blue
        }

        [Fact]
        public void EachColourChimesOnOpeningAndPassingWhooshes()
        {
            Game.Start();
            Game.OpenPair();
            // AudioManager.played keeps every sound in order, so opening the pair gives exactly
            // the two chimes, blue then yellow.
            Assert.Equal(new[] { "portal_open_blue", "portal_open_yellow" }, AudioManager.played.Select(s => s.clip.name));
            var crate = WhiteKnuckleLevel.Box("Crate", new Vector3(0f, 1.6f, 4f), Vector3.one * 0.4f);
            // This crate keeps its gravity, flying at 8 along z from z 4 into blue. Within 20
            // frames the last sound is the crossing whoosh.
            crate.AddComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 8f);
            EngineLoop.Frames(20);
            Assert.Equal("portal_through", AudioManager.played.Last().clip.name);
        }

        [Fact]
        public void ASceneChangeClosesTheDoorsAndStartsTheColoursOver()
        {
            Game.Start();
            Game.ShootAt(new Vector3(0f, 1.6f, 5.5f));
            // Loading Game-Main empties Portal.Open. After SetUp rebuilds the level, the gun's
            // first shot fills slot 0 again.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Game-Main");
            EngineLoop.Frame();
            Assert.Null(Portal.Open[0]);
            WhiteKnuckleLevel.SetUp();
            EngineLoop.Frame();
            Game.ShootAt(new Vector3(0f, 1.6f, 5.5f));
            Assert.NotNull(Portal.Open[0]);                          // blue first again
        }

        [Fact]
        public void ADoorRidesItsAnchorAndGoesWithIt()
        {
            Game.Start();
            var panel = WhiteKnuckleLevel.Box("Panel", new Vector3(0f, 2f, 4f), new Vector3(4f, 4f, 0.2f));
            // The panel is 0.2 thick at z 4, so its front face is at z 3.9, where blue opens on
            // it.
            Game.ShootAt(new Vector3(0f, 1.6f, 3.9f));
            Portal blue = Portal.Open[0];
            Vector3 was = blue.transform.position;
            // Moving the panel one unit right moves the door by the same amount, within 1e-4,
            // after one frame.
            panel.transform.position += Vector3.right;
            EngineLoop.Frame();
            Assert.True((blue.transform.position - (was + Vector3.right)).magnitude < 1e-4f);
            // Destroying the anchor destroys the door and empties slot 0. Two frames allow for
            // Unity's deferred Destroy.
            Object.Destroy(panel);
            EngineLoop.Frames(2);
            Assert.True(blue == null);
            Assert.Null(Portal.Open[0]);
        }

        [Fact]
        public void RewindPlaysBackThroughAPortalTrip()
        {
            var p = Game.Start();
            Game.OpenPair();
            var device = new GameObject("Item_Rewind").AddComponent<Item_Object_Rewind>();
            // The walk through blue and out of yellow to past z -3 is what the rewind device
            // records.
            Game.WalkInto(new Vector3(0f, 1.7f, 10f), () => p.transform.position.z < -3f);
            // The divider at z -2 shuts the straight way back, so playback has to run through the
            // doors.
            WhiteKnuckleLevel.Box("Divider", new Vector3(0f, 4f, -2f), new Vector3(20f, 8f, 0.5f));   // no way back but through
            device.StartRewind();
            EngineLoop.Frames(120);
            Assert.True(Game.Logged("rewound back through a portal"));
            Assert.True((p.transform.position - new Vector3(0f, 1f, 0f)).magnitude < 0.2f);

            // Spots in blue's doorway, behind its wall's surface, play back through the hole, at the height they were taken.
            foreach (float z in new[] { 2f, 4.5f, 5f, 5.4f, 3.5f }) Game.Put(new Vector3(0f, 1f, z));
            device.StartRewind();
            float top = 0f;
            // top keeps the highest y during playback. Staying under 1.02 shows every spot
            // replayed at the height it was taken.
            for (int i = 0; i < 60; i++) { EngineLoop.Frame(); top = Mathf.Max(top, p.transform.position.y); }
            Assert.True((p.transform.position - new Vector3(0f, 1f, 0f)).magnitude < 0.2f);
            Assert.True(top < 1.02f);
        }

        [Fact]
        public void AMeleeSwingAndASpawnerReachThroughADoor()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            // A 0.6 creature at z -4 beyond yellow. The player at z 4.2 swings at blue just above
            // its middle with a range of 3.
            var body = WhiteKnuckleLevel.Box("Creature", new Vector3(0f, 1.6f, -4f), Vector3.one * 0.6f);
            var creature = body.AddComponent<GameEntity>();
            Game.Put(new Vector3(0f, 1f, 4.2f));
            var melee = new GameObject("Item_Hammer").AddComponent<HandItem_Melee>();
            melee.range = 3f;
            p.hands[0].handItem = melee;
            Game.LookAt(blue.transform.position + Vector3.up * 0.1f);
            EngineLoop.Press("Mouse0");
            EngineLoop.Frame();
            Assert.Same(creature, melee.lastHit);

            // The pogo reaches what lies beyond (and not the wall the door is on); the crafter picks it up.
            var rapier = new GameObject("Item_Rapier").AddComponent<HandItem_Melee_Rapier>();
            p.hands[0].handItem = rapier;
            // A pogo distance of 2 falls short and 3 reaches, so the rapier counts the distance
            // through the door to the creature, not to the wall around it.
            rapier.pogoDistance = 2f;
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(2);
            Assert.False(rapier.pogoed);
            rapier.pogoDistance = 3f;
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(2);
            Assert.True(rapier.pogoed);
            // Giving the body an Item_Object makes it something the crafter can pick up through
            // the door.
            body.AddComponent<Item_Object>().itemData = new Item { prefabName = "Item_Flask" };
            var crafter = new GameObject("Item_Crafter").AddComponent<HandItem_Crafter>();
            p.hands[0].handItem = crafter;
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(2);
            Assert.Same(body, crafter.pickedUp.gameObject);

            var go = new GameObject("Item_Remote");
            go.transform.SetParent(p.camTransform, false);
            var spawner = go.AddComponent<HandItem_Spawner>();
            p.hands[0].handItem = spawner;
            EngineLoop.Hold("Mouse0", true);
            EngineLoop.Frame();
            // AccessTools.FieldRefAccess reads the private holdTargetPosition. It must lie more
            // than 0.3 in front of yellow along its normal, so the hold target was carried out
            // through the pair.
            Assert.True(Vector3.Dot(AccessTools.FieldRefAccess<HandItem_Spawner, Vector3>("holdTargetPosition")(spawner) - yellow.transform.position, yellow.Normal) > 0.3f);
        }
    }
}
