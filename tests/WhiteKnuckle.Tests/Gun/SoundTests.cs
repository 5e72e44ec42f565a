/*
 * Tests the mod's audio. It checks the activation sound that plays once per gun, the open, hum,
 * fire and close sounds, and that turning Audio/Enabled off silences firing and adds no sources to
 * a new portal. It also checks that a playing source and a creature-heard noise near B are
 * mirrored to their images behind A, and that sources beyond Sound/Reach are not. Both helpers
 * search the scene again on every call, because the set of sources changes as sounds play.
 */
using System.Linq;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Gun
{
    // The gun's and the portals' own sounds, and sounds heard through a pair of portals.
    public class SoundTests
    {
        /// <summary>
        /// The 2D player is looked up by name on every call, and the lookup fails if it does not
        /// exist.
        /// </summary>
        static AudioSource Player2D => GameObject.Find("PortalGun_Audio2D").GetComponent<AudioSource>();

        /// <summary>
        /// Matching by name prefix catches every variant of a sound, for example either numbered
        /// portal_close source.
        /// </summary>
        static AudioSource[] Sources(string prefix) => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .Where(s => s.name.StartsWith(prefix)).ToArray();

        [Fact]
        public void TheGunAndItsPortalsPlayTheirEmbeddedSounds()
        {
            GunGame.Start();
            EngineLoop.Press("F9");
            EngineLoop.Frames(2);
            GunGame.HoldGun();
            // The baseline count is taken after the first hold, so the next assertions measure
            // only the two later takes into the hand.
            int activations = Player2D.oneShots.Count(c => c.name == "portalgun_activation");
            // The activation plays once per gun: taking the first gun back into the hand is silent.
            Inventory.instance.TakeIntoHand(Inventory.instance.items[0], GunGame.Player.hands[0]);
            EngineLoop.Frames(2);
            Assert.Equal(activations + 1, Player2D.oneShots.Count(c => c.name == "portalgun_activation"));
            Inventory.instance.TakeIntoHand(Inventory.instance.items[0], GunGame.Player.hands[0]);
            EngineLoop.Frames(2);
            Assert.Equal(activations + 1, Player2D.oneShots.Count(c => c.name == "portalgun_activation"));

            GunGame.FireAt(GunGame.WallPoint);
            AudioSource open = Assert.Single(Sources("PortalGun_OneShot_portal_open"));
            // A spatial blend of 1 means the open sound is fully 3D and heard from the portal's
            // position.
            Assert.True(open.playCount == 1 && open.clip.name.StartsWith("portal_open") && open.spatialBlend == 1f);
            AudioSource hum = GunGame.View(PortalId.A).GetComponentsInChildren<AudioSource>().Single(s => s.name == "PortalGun_Ambient");
            Assert.True(hum.isPlaying && hum.loop);
            Assert.Contains(Player2D.oneShots, c => c.name == "portalgun_shoot_blue");

            EngineLoop.Frames(60);
            EngineLoop.Press("F10");
            EngineLoop.Frame();
            Assert.Single(Sources("PortalGun_OneShot_portal_close"));

            GunGame.Setting<bool>("Audio", "Enabled").Value = false;
            try
            {
                int shots = Player2D.oneShots.Count;
                GunGame.FireAt(GunGame.WallPoint);
                // With audio off, firing adds no one-shot to the 2D player, and the new view gets
                // no audio source at all, not even the hum.
                Assert.Equal(shots, Player2D.oneShots.Count);
                Assert.Empty(GunGame.View(PortalId.A).GetComponentsInChildren<AudioSource>());
            }
            finally { GunGame.Setting<bool>("Audio", "Enabled").Value = true; }
        }

        [Fact]
        public void SoundsAndNoisesCarryThroughAPairOfPortals()
        {
            GunGame.Start();
            // A listener is added only if the camera has none, and it is destroyed in finally.
            AudioListener ear = GunGame.Player.cam.gameObject.GetComponent<AudioListener>() ?? GunGame.Player.cam.gameObject.AddComponent<AudioListener>();
            GunGame.HoldGun();
            GunGame.FireAt(GunGame.WallPoint);
            GunGame.PlaceBAt(GunGame.BackPoint);
            GunGame.Player.Teleport(new Vector3(0f, 1f, 4f), Quaternion.identity, false);
            GunGame.LookAt(GunGame.WallPoint);
            // The transform maps B's frame onto A's, so a point in front of B goes to where it
            // appears behind A. The expected positions below are computed with it.
            var x = new Core.PortalTransform(GunGame.View(PortalId.B).LiveFrame(), GunGame.View(PortalId.A).LiveFrame());
            AudioSource hum = new GameObject("Machine").AddComponent<AudioSource>();
            try
            {
                // A machine humming 1.5 m in front of B, far behind the player, is heard from its image behind A.
                hum.transform.position = new Vector3(0f, 1.5f, -4f);
                // A one-second mono clip at 44100 Hz is enough for a looping source that counts as
                // playing.
                hum.clip = AudioClip.Create("hum", 44100, 1, 44100, false);
                hum.loop = true;
                hum.spatialBlend = 1f;
                hum.Play();
                EngineLoop.Frames(150);
                var image = x.TransformPoint(new System.Numerics.Vector3(0f, 1.5f, -4f));
                // The proxy for this machine is identified by sharing its clip and being enabled.
                // Single fails if it is missing or mirrored twice.
                AudioSource proxy = Sources("PortalSoundProxy").Single(s => s.isActiveAndEnabled && s.clip == hum.clip);
                Assert.True(Vector3.Distance(new Vector3(image.X, image.Y, image.Z), proxy.transform.position) < 0.05f);
                Assert.True(proxy.isPlaying);

                // A noise the creatures hear 2 m in front of B reaches past A with what is left of its radius.
                AudioManager.listened.Clear();
                AudioManager.PlayListenedSound("footstep", new Vector3(0f, 1.5f, -3.5f), 5f);
                // The list holds the original noise and one mirrored copy.
                Assert.Equal(2, AudioManager.listened.Count);
                var heard = x.TransformPoint(new System.Numerics.Vector3(0f, 1.5f, -3.5f));
                Assert.True(Vector3.Distance(new Vector3(heard.X, heard.Y, heard.Z), AudioManager.listened[1].position) < 0.01f);
                // The noise has radius 5 and is 2 m from B, so the copy keeps 5 − 2 = 3.
                Assert.Equal(3f, AudioManager.listened[1].radius, 1);

                // Beyond Sound/Reach nothing is mirrored.
                GunGame.Setting<float>("Sound", "Reach").Value = 0.2f;
                EngineLoop.Frames(150);
                // After the setting is lowered, the machine's proxy must be gone within the frames
                // given.
                Assert.DoesNotContain(Sources("PortalSoundProxy"), s => s.isActiveAndEnabled && s.clip == hum.clip);
            }
            finally
            {
                // The reach goes back to 25, the value the other tests run with.
                GunGame.Setting<float>("Sound", "Reach").Value = 25f;
                Object.Destroy(hum.gameObject);
                Object.Destroy(ear);
            }
        }
    }
}
