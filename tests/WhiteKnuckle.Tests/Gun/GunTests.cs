/*
 * Tests the portal gun as an item and the keys that drive it. Registration is checked against the
 * donor piton prefab, which must stay unchanged. The give key is checked for cloning and for its
 * setting, and firing is checked for portal A's frame, log line, sound and camera shake. The
 * place-B key, the clear key, replacement of a portal and unloading of its level are checked for
 * opening and closing portals. Every test starts with GunGame.Start, and settings it changes are
 * restored in finally.
 */
using System.Linq;
using PortalGun.Game.Art;
using PortalGun.Game.Items;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Gun
{
    // The portal gun as an item: registered from the donor, given, held, fired, and its keys.
    public class GunTests
    {
        [Fact]
        public void TheGunIsRegisteredFromTheDonorAndTheLookupFindsIt()
        {
            // The donor's database came after the plug-in started (GunGame): registration was retried until it was there.
            GunGame.Start();
            Item_Object gun = CL_AssetManager.GetItemObjectPrefab("Item_PortalGun");
            Item_Object donor = CL_AssetManager.GetItemObjectPrefab("Item_GrapplePiton");

            Assert.NotNull(gun);
            Assert.Equal("Item_PortalGun", gun.itemData.prefabName);
            // The item data points back at the gun's own prefab, so anything reached through
            // itemData is the gun and not the donor.
            Assert.Same(gun, gun.itemData.itemAsset);
            Assert.IsType<HandItem_PortalGun>(gun.itemData.handItemAsset);
            Assert.Equal("HandItem_PortalGun", gun.itemData.handItemAsset.name);
            // The donor's hand, with its sprite, is cloned; the donor's own item is left as it was.
            Assert.NotNull(gun.itemData.handItemAsset.transform.Find("ItemItems Sprite"));
            // The cloned hand loses the donor's piton behaviour and carries the gun's art
            // component instead.
            Assert.Null(gun.itemData.handItemAsset.GetComponent<HandItem_Piton>());
            Assert.NotNull(gun.itemData.handItemAsset.GetComponent<PortalGunHandArt>());
            // Subset requires every tag on the gun to be one of these three, so any extra tag
            // fails the test. An empty tag list would pass.
            Assert.Subset(gun.itemData.itemTags.ToHashSet(), new[] { "artifact", "Artifact", "savewithdisk" }.ToHashSet());
            Assert.Equal("Item_GrapplePiton", donor.itemData.prefabName);
            Assert.IsType<HandItem_Piton>(donor.itemData.handItemAsset);
        }

        [Fact]
        public void TheGiveKeyPutsAPortalGunIntoTheInventory()
        {
            GunGame.Start();
            EngineLoop.Press("F9");
            EngineLoop.Frame();

            // Single also fails if one press added more than one gun.
            Item given = Assert.Single(Inventory.instance.items);
            Assert.Equal("Item_PortalGun", given.prefabName);
            // A clone each time: the registered template's data is not handed out.
            Assert.NotSame(CL_AssetManager.GetItemObjectPrefab("Item_PortalGun").itemData, given);

            GunGame.Setting<bool>("Debug", "EnableGiveKey").Value = false;
            try
            {
                // A frame without F9 releases it, so the next press is a new one.
                EngineLoop.Frame();
                EngineLoop.Press("F9");
                EngineLoop.Frame();
                // With the give key turned off, a fresh press adds nothing and the one gun stays.
                Assert.Single(Inventory.instance.items);
            }
            finally { GunGame.Setting<bool>("Debug", "EnableGiveKey").Value = true; }
        }

        [Fact]
        public void FiringTheHeldGunPlacesPortalAWithTheFireArtSoundAndRecoil()
        {
            GunGame.Start();
            HandItem gun = GunGame.HoldGun();
            float shake = 0f;
            // Replacing the shake hook adds up every shake strength, so recoil shows as a positive
            // sum.
            CL_CameraControl.Shake = s => shake += s;
            var player2D = GameObject.Find("PortalGun_Audio2D").GetComponent<AudioSource>();
            // The count is taken before the shot because earlier shots may already have left the
            // same clip in the list.
            int shots = player2D.oneShots.Count(c => c.name == "portalgun_shoot_blue");

            GunGame.FireAt(GunGame.WallPoint);

            Assert.IsType<HandItem_PortalGun>(gun);
            Assert.True(PortalManager.IsActive(PortalId.A));
            Assert.False(PortalManager.IsActive(PortalId.B));
            PortalManager.TryGet(PortalId.A, out var frame, out _, out PortalView view);
            // A sits on the wall face at z 5.5, and its forward points back toward the player
            // along -z.
            Assert.Equal(5.5f, frame.Position.Z, 2);
            Assert.Equal(-1f, frame.Forward.Z, 3);
            Assert.Equal("Wall", view.Host.name);
            Assert.True(GunGame.Logged("Portal A: Ok"));
            Assert.Equal(shots + 1, player2D.oneShots.Count(c => c.name == "portalgun_shoot_blue"));
            Assert.True(shake > 0f);
        }

        [Fact]
        public void ThePlaceBKeyPlacesPortalBOnlyWhileTheGunIsHeld()
        {
            GunGame.Start();
            GunGame.PlaceBAt(GunGame.WallPoint);
            Assert.False(PortalManager.IsActive(PortalId.B));
            // Without the gun in hand, the key makes no shot object either, not just no portal.
            Assert.Null(GameObject.Find("PortalGun_Shot_B"));

            GunGame.HoldGun();
            GunGame.PlaceBAt(GunGame.WallPoint);
            Assert.True(PortalManager.IsActive(PortalId.B));
        }

        [Fact]
        public void TheClearKeyClosesBothPortals()
        {
            GunGame.Start();
            GunGame.HoldGun();
            GunGame.FireAt(GunGame.WallPoint);
            GunGame.PlaceBAt(GunGame.BackPoint);
            PortalView a = GunGame.View(PortalId.A), b = GunGame.View(PortalId.B);
            Assert.True(PortalManager.IsActive(PortalId.A) && PortalManager.IsActive(PortalId.B));

            EngineLoop.Press("F10");
            EngineLoop.Frame();

            Assert.False(PortalManager.IsActive(PortalId.A));
            Assert.False(PortalManager.IsActive(PortalId.B));
            // Unity's overloaded == reports destroyed objects as null, so this shows both views
            // were destroyed and not only unregistered.
            Assert.True(a == null && b == null);
            Assert.True(GunGame.Logged("Portals cleared"));
        }

        [Fact]
        public void ReplacingAPortalClosesTheOldOneAndALevelGoingAwayClosesItsPortal()
        {
            GunGame.Start();
            GunGame.HoldGun();
            GunGame.FireAt(GunGame.WallPoint);
            PortalView first = GunGame.View(PortalId.A);
            GunGame.FireAt(GunGame.WallPoint + new Vector3(3f, 0f, 0f));

            // The first view of A is destroyed when A is fired elsewhere, and a close effect and
            // one of two close sounds are spawned.
            Assert.True(first == null);
            Assert.NotNull(GameObject.Find("PortalGun_CloseFx"));
            Assert.NotNull(GameObject.Find("PortalGun_OneShot_portal_close1") ?? GameObject.Find("PortalGun_OneShot_portal_close2"));
            Assert.True(PortalManager.IsActive(PortalId.A));

            // A portal on a level that is unloaded closes with it.
            var level = new GameObject("M_Level_Test").AddComponent<M_Level>();
            GameObject side = WhiteKnuckleLevel.Box("SideWall", new Vector3(-6f, 4f, 0f), new Vector3(1f, 8f, 20f));
            side.transform.SetParent(level.transform, true);
            try
            {
                GunGame.PlaceBAt(new Vector3(-5.5f, 1.5f, 0f));
                Assert.True(PortalManager.IsActive(PortalId.B));
                // B's view sits under the level that owns the hit wall, so the portal belongs to
                // that level.
                Assert.Same(level, GunGame.View(PortalId.B).GetComponentInParent<M_Level>());

                // Deactivating the level counts as unloading it, and one frame later portal B must
                // be closed and logged.
                level.gameObject.SetActive(false);
                EngineLoop.Frame();
                Assert.False(PortalManager.IsActive(PortalId.B));
                Assert.True(GunGame.Logged("portal B closed (host level unloaded)"));
            }
            finally { Object.Destroy(level.gameObject); }
        }
    }
}
