using System.Linq;
using HarmonyLib;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Through
{
    public class WeaponTests : ThroughTest
    {
        // An item of that kind in the left hand, as the game equips it.
        T Hold<T>(string id) where T : HandItem
        {
            GameObject go = Make(id, Vector3.zero);
            go.transform.SetParent(Player.camTransform, false);
            var item = go.AddComponent<T>();
            item.item = new Item { prefabName = id };
            Player.hands[0].handItem = item;
            return item;
        }

        // Portal A on the wall ahead, B on a wall to the left (facing +x).
        void OpenPair()
        {
            Box("LeftWall", new Vector3(-6f, 4f, 0f), new Vector3(1f, 8f, 20f));
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, Player.cam.transform.position, new Vector3(-5.5f, 1f, 0f));
            EngineLoop.Frame();
        }

        [Theory]
        [InlineData(typeof(Projectile_ReturnRebar))]
        [InlineData(typeof(Projectile_Boomerang))]
        public void RebarAndBoomerangFlyThroughAndWhenRecalledComeBackThroughThePortals(System.Type type)
        {
            Set("Weapons", "DebugLog", true);
            OpenPair();
            GameObject rebar = Make("Rebar", Vector3.zero);
            rebar.SetActive(false);
            if (rebar.AddComponent(type) is Projectile_ReturnRebar r) r.returnRotate = 50f;
            var gun = Hold<HandItem_Shoot>("Item_Rebar");
            gun.projectilePrefab = rebar;
            gun.projectileSpeed = 10f;

            EngineLoop.Press("Mouse0");                                          // shot straight at A
            EngineLoop.Frame();
            Projectile shot = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single(p => p.GetType() == type);
            Made(shot.gameObject);
            Assert.True(Until(() => shot.transform.position.x > 1f, 80));       // out of B, across the room
            Assert.True(Logged($"Projectile transit {type.Name} A->B"));
            Assert.True(shot.transform.forward.x > 0.99f);

            AccessTools.Method(type, "StartReturn").Invoke(shot, null);
            // Back into B and out of A to the player, not straight at the player.
            Assert.True(Until(() => Logged($"Projectile transit {type.Name} B->A"), 80));
            Assert.True(shot.transform.forward.z < -0.99f, "heading " + shot.transform.forward);
            Assert.True(Until(() => Vector3.Distance(shot.transform.position, Player.transform.position) < 0.5f, 80));
        }

        // A creature standing beyond B, in line with the view out of it.
        GameEntity Target(float z)
        {
            GameObject go = Make("Target", new Vector3(0f, 1.7f, z));
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            go.AddComponent<Rigidbody>();
            return go.AddComponent<DEN_Roach>();
        }

        [Fact]
        public void HitscanGunAndTurretShootThroughThePortals()
        {
            OpenFarPair();
            GameEntity target = Target(-8f);
            Hold<HandItem_Shoot>("Item_Rifle").attackType = HandItem_Shoot.AttackType.Hitscan;
            // A turret further beyond B sees the player's image through B and aims there.
            GameObject t = Make("Turret", new Vector3(0f, 1f, -9.5f));
            var sight = t.AddComponent<DarkMachine.AI.AISightComponent>();
            sight.eyeObject = t.transform;
            var turret = t.AddComponent<DEN_Turret>();
            turret.sight = sight;
            turret.target = Player.transform;

            float health = Player.health;
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(2);
            Assert.Equal(90f, target.health);
            Assert.Equal(health - 10f, Player.health);
        }
        [Fact]
        public void MeleeSwingReachesThroughAndKnocksAlongTheViewOutOfB()
        {
            OpenFarPair(4.5f);
            GameEntity target = Target(-7.2f);                                   // 1 m to A, then 0.45 m beyond B
            Hold<HandItem_Melee>("Item_Hammer");

            EngineLoop.Press("Mouse0");
            EngineLoop.Frame();
            Assert.Equal(90f, target.health);
            Assert.True(target.GetComponent<Rigidbody>().linearVelocity.z < -0.9f, "v " + target.GetComponent<Rigidbody>().linearVelocity);
        }

        [Fact]
        public void PitonGoesInAndItsAimIconShowsThroughThePortal()
        {
            OpenFarPair();
            Box("Cliff", new Vector3(0f, 4f, -8f), new Vector3(4f, 8f, 1f));  // its face 1 m beyond B
            GameObject circle = Make("AimCircle", Vector3.zero);
            circle.SetActive(false);
            Player.aimCircle = circle;
            Hold<HandItem_Piton>("Item_Piton");

            EngineLoop.Press("E");                                               // the interact key shows the aim
            EngineLoop.Frame();
            Assert.True(circle.activeSelf);
            Assert.True(Vector3.Distance(new Vector3(0f, 1.7f, -7.49f), circle.transform.position) < 0.02f, "at " + circle.transform.position);
            circle.SetActive(false);
            Set("Debug", "PitonAimImage", true);                                 // drawn where it appears: behind A
            EngineLoop.Frame();
            EngineLoop.Press("E");
            EngineLoop.Frame();
            Assert.True(circle.transform.position.z > 6f, "at " + circle.transform.position);

            EngineLoop.Press("Mouse0");
            EngineLoop.Frame();
            Transform piton = GameObject.Find("Cliff").transform.Find("Piton");
            Assert.NotNull(piton);
            Made(piton.gameObject);
            Assert.True(Vector3.Distance(new Vector3(0f, 1.7f, -7.45f), piton.position) < 0.02f, "at " + piton.position);
        }
        [Fact]
        public void RapierLungeDoesNotBounceOffAPortalAndAreaAttacksReachBeyondIt()
        {
            OpenFarPair(4.8f);                                                       // A is 0.7 m ahead
            GameEntity target = Target(-7.2f);                                       // 0.45 m beyond B
            GameEntity farther = Target(-7.8f);                                      // its face 1.05 m beyond B, in the 1.3 m left of the flash's 2 m
            var rapier = Hold<HandItem_Melee_Rapier>("Item_Rapier");
            rapier.range = 0.5f;                                                     // its stab ends short of A
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(2);
            Assert.False(rapier.pogoed);                                             // the opening is no surface
            Set("Weapons", "RapierThrough", false);
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(2);
            Assert.True(rapier.pogoed);

            var flash = Hold<HandItem_Shoot>("Item_Flashgun");
            flash.attackType = HandItem_Shoot.AttackType.Area;
            EngineLoop.Press("Mouse0");
            EngineLoop.Frame();
            Assert.Equal(90f, target.health);
            Assert.Equal(90f, farther.health);
        }
    }
}
