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
            var ours = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("zendelin.portalgun")).ToList();
            Assert.Equal(29, ours.Count);
            Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(HandItem_Shoot), "CreateProjectile")).Postfixes.Count);
            var holder = GameObject.Find("PortalGun_Travel");
            Assert.NotNull(holder.GetComponent<PortalTravel>());
            Assert.NotNull(holder.GetComponent<PortalSight>());
            Assert.True(Game.Logged("Portal travel running"));
            Assert.Contains(Camera.onPreCull.GetInvocationList(), d => d.Method.DeclaringType == typeof(PortalView));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ShotsAlternatePerGunAndAChargedShotOpensALargerPortal()
        {
            Game.Start();
            Game.ShootAt(new Vector3(-3f, 1.6f, 5.5f));
            Assert.Equal(1f, Portal.Open[0].size);
            Game.ShootAt(new Vector3(3f, 1.6f, 5.5f));
            Assert.NotNull(Portal.Open[1]);
            var hand = Game.Hold("Item_Handgun");
            hand.useChargeShot = true;
            hand.chargeShots.Add(new HandItem_Shoot.ChargeShot { chargeShotName = "full", chargeShotTime = 0.3f });
            var blue = Portal.Open[0];
            Game.ShootAt(new Vector3(0f, 4f, 5.5f), hold: 0.4f);
            Assert.NotEqual(blue, Portal.Open[0]);         // the handgun starts on blue
            Assert.Equal(PortalGunPlugin.ChargedSize, Portal.Open[0].size);
        }
    
        [Fact]
        public void AShotOpensItsColoursPortalWhereItLandsAndLeavesNoHitEffect()
        {
            Game.Start();
            var gun = (HandItem_Shoot)Game.Player.hands[0].handItem;
            var spark = new GameObject("Spark");
            var prefab = new GameObject("Flare");
            prefab.SetActive(false);
            prefab.AddComponent<Projectile>().surfaceHit.hitEffect = spark;
            gun.projectilePrefab = prefab;
            var creature = WhiteKnuckleLevel.Box("Creature", new Vector3(3f, 1f, 3f), Vector3.one);
            creature.AddComponent<ObjectTagger>().tags.Add("Creature");

            Game.ShootAt(new Vector3(-5f, 1.6f, 5.5f));
            Portal first = Portal.Open[0];
            Assert.Equal(-5f, first.transform.position.x, 1);
            Assert.Equal(Vector3.back, first.Normal);
            Assert.Null(GameObject.Find("Spark(Clone)"));

            Game.ShootAt(creature.transform.position);            // yellow's shot: a creature takes none
            Assert.Null(Portal.Open[1]);
            Assert.NotNull(GameObject.Find("Spark(Clone)"));

            // A charged blue on a pillar too narrow for it opens at normal size, replacing the old blue.
            WhiteKnuckleLevel.Box("Pillar", new Vector3(5f, 1.7f, 3f), new Vector3(2.2f, 3.4f, 1f));
            gun.useChargeShot = true;
            gun.chargeShots.Add(new HandItem_Shoot.ChargeShot { chargeShotTime = 0.3f });
            Game.ShootAt(new Vector3(5f, 1.7f, 2.5f));            // yellow, charged
            Game.ShootAt(new Vector3(5f, 1.7f, 2.5f), hold: 0.4f);
            Assert.Null(Portal.Open[1]);
            Assert.True(first == null);
            Assert.Equal(1f, Portal.Open[0].size);
            Assert.True(Game.Logged("fizzled"));
        }

        [Fact]
        public void GunsShowTheirColourHeldAndDropped()
        {
            Game.Start();
            var gun = Game.Hold("Item_Cryogun");
            var drop = gun.item.GetDropObject(true);
            drop.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var lying = new GameObject("Item_Handgun");
            lying.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            lying.AddComponent<Item_Object>().itemData = new Item { prefabName = "Item_Handgun" };
            EngineLoop.Frame();
            Color Shown(Component c) => c.GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.Equal(PortalGunPlugin.Blue, Shown(gun));

            Game.LookAt(new Vector3(0f, 1.6f, 5.5f));
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(5);
            drop.gameObject.SetActive(true);
            Assert.Equal(PortalGunPlugin.Blue, Shown(gun));       // the shot's own colour for a moment
            Assert.Equal(PortalGunPlugin.Yellow, Shown(drop));    // the next shot's
            EngineLoop.Frames(30);
            Assert.Equal(PortalGunPlugin.Yellow, Shown(gun));
            Assert.Equal(PortalGunPlugin.Blue, Shown(lying.transform));     // another gun keeps its own turn
        }
    
        [Fact]
        public void ThePaneIsAWindowOntoThePartnerDoor()
        {
            Game.Start();
            var (blue, yellow) = Game.OpenPair();
            EngineLoop.Frame();
            Camera view = blue.GetComponentInChildren<Camera>();
            Transform eye = Camera.main.transform;
            Assert.True((view.transform.position - PortalMath.Through(blue, yellow, eye.position)).magnitude < 1e-3f);
            Assert.True(Quaternion.Angle(view.transform.rotation, PortalMath.Turn(blue, yellow) * eye.rotation) < 0.1f);
            MeshRenderer pane = blue.GetComponentsInChildren<MeshRenderer>()[1];
            Assert.Same(view.targetTexture, pane.sharedMaterial.mainTexture);
            Assert.True(view.renderCount > 0);

            Object.Destroy(yellow.gameObject);
            EngineLoop.Frames(2);
            Assert.Null(pane.sharedMaterial.mainTexture);
        }
    
        [Fact]
        public void WalkingThroughKeepsSpeedWithTheWallOffInTheDoorway()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            Game.LookAt(new Vector3(0f, 1.7f, 10f));
            Collider wall = GameObject.Find("Wall").GetComponent<Collider>();
            EngineLoop.Hold("W", true);
            bool wallOff = false;
            for (int i = 0; i < 150 && p.transform.position.z > -1f; i++)
            {
                EngineLoop.Frame();
                wallOff |= Physics.GetIgnoreCollision(p.cCon, wall);
            }
            EngineLoop.Hold("W", false);
            Assert.True(wallOff);
            Assert.InRange(p.transform.position.z, -5.5f, -3f);
            Assert.True(PlayerMotion.Vel(p).z * 175f > 4f);
            Assert.Contains(AudioManager.played, s => s.clip.name == "portal_through");
        }
    
        [Fact]
        public void ABodyThrownInComesOutOfThePartner()
        {
            Game.Start();
            var (blue, yellow) = Game.OpenPair();
            var crate = WhiteKnuckleLevel.Box("Crate", new Vector3(0f, 1.6f, 3f), Vector3.one * 0.4f);
            var rb = crate.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.linearVelocity = new Vector3(0f, 0f, 8f);
            Physics.autoSimulation = true;
            EngineLoop.Frames(30);
            Assert.True(rb.position.z < -2f);
            Assert.True(rb.linearVelocity.z > 7f);
        }
    }
}
