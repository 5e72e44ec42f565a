/*
 * Tests what the player sees of the gun in the running game. The held-gun test fires A and then B,
 * and follows the hand sprite sheet, the dot glow, the muzzle flash, the lamp colour and the
 * recoil offset. It then edits the saved config file and applies a new sprite scale with the
 * reload key. The dropped-gun test parses the embedded OBJ and compares every pairwise vertex
 * distance with the registered world mesh, and it checks the colliders. The crosshair test follows
 * the indicator's Left and Right images through an open portal, a refused shot and the
 * Indicator/Enabled setting.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using PortalGun.Game.Portals;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PortalGun.Tests.Gun
{
    // What the player sees of the gun: the held sprite art and its effects, the dropped gun's model, and the
    // crosshair indicator.
    public class GunArtTests
    {
        [Fact]
        public void TheHeldGunShowsItsArtInTheLastPortalsColourWithGlowFlashLightAndRecoil()
        {
            GunGame.Start();
            EngineLoop.Press("F11");
            EngineLoop.Frame();
            // Pressing reload before any file change must not log a reload, so the later "config
            // reloaded" line can only come from the edited file.
            Assert.False(GunGame.Logged("config reloaded"));

            HandItem gun = GunGame.HoldGun();
            SpriteRenderer sprite = gun.transform.Find("ItemItems Sprite").GetComponent<SpriteRenderer>();
            GunGame.FireAt(GunGame.WallPoint);
            EngineLoop.Frames(40);
            // This is read after 40 frames, once the first shot's recoil has settled, and becomes
            // the rest position the second shot is measured against.
            Vector3 rest = sprite.transform.localPosition;
            Assert.Equal("gun_hand_blue_sheet.png", sprite.sprite.texture.name);
            Assert.NotNull(sprite.transform.Find("PortalGun_DotGlow"));
            CL_Lamp light = Object.FindObjectsByType<CL_Lamp>(FindObjectsSortMode.None).Single(l => l.name == "PortalGun_GunLamp");
            // Portal A was the last one fired, so the lamp must be more blue than red. After B is
            // fired the check is reversed.
            Assert.True(light.color.b > light.color.r);

            GunGame.LookAt(GunGame.BackPoint);
            EngineLoop.Press("R");
            EngineLoop.Frame();
            Assert.Equal("gun_hand_orange_sheet.png", sprite.sprite.texture.name);
            Assert.True(sprite.transform.Find("PortalGun_MuzzleFlash").GetComponent<SpriteRenderer>().enabled);
            EngineLoop.Frames(3);
            // Three frames after the shot the sprite is moved by recoil. After 60 more frames it
            // must be back at rest, compared to three decimals.
            Assert.NotEqual(rest, sprite.transform.localPosition);
            Assert.True(light.color.r > light.color.b);
            EngineLoop.Frames(60);
            Assert.Equal(rest.ToString("F3"), sprite.transform.localPosition.ToString("F3"));

            // A value changed in the config file applies on the reload key.
            GunGame.Plugin.Config.Save();
            string path = GunGame.Plugin.Config.ConfigFilePath;
            // The replace changes something only if the saved file holds exactly "HandSpriteScale
            // = 1.4". Going from 1.4 to 2.8 doubles the factor, so the sprite's local scale must
            // double.
            File.WriteAllText(path, File.ReadAllText(path).Replace("HandSpriteScale = 1.4", "HandSpriteScale = 2.8"));
            Vector3 scale = sprite.transform.localScale;
            try
            {
                EngineLoop.Press("F11");
                EngineLoop.Frame();
                Assert.True(GunGame.Logged("config reloaded"));
                Assert.Equal((scale * 2f).ToString("F3"), sprite.transform.localScale.ToString("F3"));
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }

        [Fact]
        public void TheDroppedGunIsTheEmbeddedModel()
        {
            GunGame.Start();
            GameObject gun = CL_AssetManager.GetItemObjectPrefab("Item_PortalGun").gameObject;

            // Single fails if the named mesh is missing or appears twice. Filters with no shared
            // mesh are skipped by the null check.
            Mesh mesh = gun.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh).Single(m => m != null && m.name == "PortalGun_WorldModel");
            // The embedded OBJ's corners, turned and scaled as one so the longest side is the length the code
            // sets (0.35 m: the stand-in has no hammer to measure).
            string[] obj = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("PortalGun.Art.gun_model.obj")).ReadToEnd().Split('\n');
            // Each "v x y z" line is parsed with the invariant culture, so a locale that writes
            // decimal commas cannot change the numbers.
            Vector3[] v = obj.Where(l => l.StartsWith("v ")).Select(l => l.Split(' ').Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray()).Select(p => new Vector3(p[0], p[1], p[2])).ToArray();
            // Face lines hold 1-based vertex indices. Each face corner becomes its own entry, so
            // the count must equal the mesh's vertex count, one vertex per corner.
            Vector3[] corners = obj.Where(l => l.StartsWith("f ")).SelectMany(l => l.Split(' ').Skip(1)).Select(i => v[int.Parse(i) - 1]).ToArray();
            Vector3[] mv = mesh.vertices;
            Assert.Equal(corners.Length, mv.Length);
            // The scale k comes from the first edge alone. For example, if that OBJ edge is 2
            // units and the mesh edge is 0.1 m, then k is 0.05. Every other vertex pair must then
            // measure 0.05 times its OBJ distance to four decimals. This allows a turn and a
            // uniform scale but no stretching.
            float k = (mv[1] - mv[0]).magnitude / (corners[1] - corners[0]).magnitude;
            for (int i = 0; i < mv.Length; i++)
                for (int j = 0; j < i; j++) Assert.Equal(k * (corners[i] - corners[j]).magnitude, (mv[i] - mv[j]).magnitude, 4);
            // The longest side of the mesh bounds must be 0.35 m to three decimals, whichever axis
            // it lies on.
            Assert.Equal(0.35f, Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z)), 3);
            // The donor's box collider gives way to convex pieces along the gun.
            Assert.Empty(gun.GetComponentsInChildren<BoxCollider>(true));
            // The gun must have at least one mesh collider, and every one must be convex.
            Assert.NotEmpty(gun.GetComponentsInChildren<MeshCollider>(true));
            Assert.All(gun.GetComponentsInChildren<MeshCollider>(true), c => Assert.True(c.convex));
            // The donor's own world model is untouched.
            Assert.NotNull(CL_AssetManager.GetItemObjectPrefab("Item_GrapplePiton").GetComponent<BoxCollider>());
        }

        [Fact]
        public void TheCrosshairIndicatorShowsWhichPortalsAreOpenWhileTheGunIsHeld()
        {
            GunGame.Start();
            Transform root = CL_UIManager.instance.crosshairController.crosshairRoot;
            EngineLoop.Frame();
            Transform indicator = root.Find("PortalGun_Indicator");
            // Before the gun is held, the indicator either does not exist yet or is inactive.
            Assert.True(indicator == null || !indicator.gameObject.activeSelf);

            GunGame.HoldGun();
            indicator = root.Find("PortalGun_Indicator");
            Assert.True(indicator.gameObject.activeSelf);
            Image left = indicator.Find("Left").GetComponent<Image>(), right = indicator.Find("Right").GetComponent<Image>();
            // With no portal open, both halves are partly transparent.
            Assert.True(left.color.a < 1f && right.color.a < 1f);

            GunGame.FireAt(GunGame.WallPoint);
            EngineLoop.Frames(30);
            // Once A is placed, the left half is fully opaque and bluish, while the right half
            // stays dim because B is still closed.
            Assert.Equal(1f, left.color.a);
            Assert.True(right.color.a < 1f);
            Assert.True(left.color.b > left.color.r);
            // A refused shot flashes its side red.
            GunGame.Setting<float>("Portal", "SizeScale").Value = 20f;
            try
            {
                GunGame.LookAt(GunGame.WallPoint);
                EngineLoop.Press("Mouse0");
                bool red = false;
                // The red flash may last only some frames, so the loop ORs over 15 frames instead
                // of sampling a single one.
                for (int i = 0; i < 15; i++) { EngineLoop.Frame(); red |= left.color.r > left.color.b; }
                Assert.True(red);
            }
            finally { GunGame.Setting<float>("Portal", "SizeScale").Value = 1f; }

            GunGame.Setting<bool>("Indicator", "Enabled").Value = false;
            try
            {
                EngineLoop.Frame();
                // Turning the setting off hides the indicator within one frame, even while the gun
                // is still held.
                Assert.False(indicator.gameObject.activeSelf);
            }
            finally { GunGame.Setting<bool>("Indicator", "Enabled").Value = true; }
        }
    }
}
