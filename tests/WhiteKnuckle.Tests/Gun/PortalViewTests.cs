using System.Linq;
using PortalGun.Core;
using PortalGun.Game.Portals;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests.Gun
{
    // Seeing through a placed pair: the portal cameras, their textures and clip planes, the flat fallback and the
    // portal's shape, and what the portal cameras see of lamps, level looks and trails.
    public class PortalViewTests
    {
        static (PortalView a, PortalView b) PlacePair(System.Action setUp = null)
        {
            GunGame.Start();
            setUp?.Invoke();
            GunGame.HoldGun();
            GunGame.FireAt(GunGame.WallPoint);
            GunGame.PlaceBAt(GunGame.BackPoint);
            GunGame.LookAt(GunGame.WallPoint);
            EngineLoop.Frame();
            return (GunGame.View(PortalId.A), GunGame.View(PortalId.B));
        }

        static MeshRenderer Surface(PortalView v) => v.GetComponent<MeshRenderer>();

        [Fact]
        public void EachPortalShowsThePartnersSideThroughItsOwnCamera()
        {
            var (a, _) = PlacePair();
            Camera cam = GameObject.Find("PortalGun_Cam_A").GetComponent<Camera>();
            int renders = cam.renderCount;
            EngineLoop.Frame();

            Assert.True(cam.renderCount > renders);
            Assert.Equal("PortalGun_RT_A_0", cam.lastRenderTarget.name);
            Assert.Same(cam.lastRenderTarget, Surface(a).sharedMaterial.mainTexture);
            // The eye 5.5 m in front of A looks out of B from 5.5 m behind it.
            Vector3 eye = GunGame.Player.cam.transform.position;
            Assert.True(Vector3.Distance(new Vector3(eye.x, eye.y, -5.5f - (5.5f - eye.z)), cam.transform.position) < 0.01f);
            Assert.True(Vector3.Dot(cam.transform.forward, Vector3.forward) > 0.99f);
            // Recursion needs the screen-space shader, which is not embedded: one ring is rendered.
            Assert.True(GunGame.Logged("Portal A recursion: configured depth 2, effective depth 1, no recursion"));
            // Oblique near clip on the exit plane (far plane widened); off, the near plane moves to the exit instead.
            Assert.Equal(GunGame.Player.cam.farClipPlane * 10f, cam.farClipPlane, 2);
            GunGame.Setting<bool>("Render", "ObliqueNearClip").Value = false;
            try
            {
                EngineLoop.Frame();
                Assert.True(cam.nearClipPlane > 5f);
                Assert.Equal(GunGame.Player.cam.farClipPlane, cam.farClipPlane, 2);
            }
            finally { GunGame.Setting<bool>("Render", "ObliqueNearClip").Value = true; }

            // Close to the portal the near box keeps the view filled.
            GunGame.Player.Teleport(new Vector3(0f, 1f, 4.7f), Quaternion.identity, false);
            EngineLoop.Frames(2);
            Assert.True(a.transform.Find("NearBox").GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void WithRenderingOffThePortalsAreFlatColouredOpenAndCloseAnimated()
        {
            try
            {
                var (a, b) = PlacePair(() => GunGame.Setting<bool>("Render", "Enabled").Value = false);
                Assert.Equal("Unlit/Color", Surface(a).sharedMaterial.shader.name);
                Assert.Null(Surface(a).sharedMaterial.mainTexture);
                Assert.Equal("Unlit/Color", Surface(b).sharedMaterial.shader.name);
            }
            finally { GunGame.Setting<bool>("Render", "Enabled").Value = true; }

            // An oval portal opens from small to full size over Visual/OpenTime.
            GunGame.FireAt(GunGame.WallPoint + new Vector3(3f, 0f, 0f));
            PortalView view = GunGame.View(PortalId.A);
            Mesh mesh = Surface(view).GetComponent<MeshFilter>().sharedMesh;
            float opening = mesh.bounds.size.x;
            EngineLoop.Frames(20);
            Assert.True(opening < mesh.bounds.size.x);
            Assert.Equal(view.Size.Width, mesh.bounds.size.x, 2);
            Assert.NotNull(view.transform.Find("Rim"));

            GunGame.Setting<PortalShape>("Visual", "Shape").Value = PortalShape.Rectangle;
            try
            {
                GunGame.FireAt(GunGame.WallPoint - new Vector3(3f, 0f, 0f));
                // Rectangles open at full size and close with no iris.
                PortalView rect = GunGame.View(PortalId.A);
                Assert.Equal(rect.Size.Width, Surface(rect).GetComponent<MeshFilter>().sharedMesh.bounds.size.x, 2);
                Vector3 at = rect.transform.position;
                EngineLoop.Frames(20);
                EngineLoop.Press("F10");
                EngineLoop.Frame();
                Assert.DoesNotContain(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None),
                    t => t.name == "PortalGun_CloseFx" && Vector3.Distance(t.position, at) < 0.5f);
            }
            finally { GunGame.Setting<PortalShape>("Visual", "Shape").Value = PortalShape.Oval; }
        }

        [Fact]
        public void PortalViewsGetTheExitLevelsLookAndTheLampsBeyondThePortal()
        {
            GunGame.Start();
            var farLook = new FXSettings();
            var zoneLook = new FXSettings();
            var level = new GameObject("M_Level_Far").AddComponent<M_Level>();
            level.region = new M_Level.Region { useCustomFXSettings = true, fxData = farLook };
            GameObject side = WhiteKnuckleLevel.Box("FarWall", new Vector3(-6f, 4f, 0f), new Vector3(1f, 8f, 20f));
            side.transform.SetParent(level.transform, true);
            var lamp = new GameObject("Lamp").AddComponent<CL_Lamp>();
            lamp.transform.position = new Vector3(0f, 2f, 3f);
            lamp.color = Color.red;
            FXManager.fxZones.Add(new FXZone { look = zoneLook });
            FXSettings seenByA = null;
            Camera.CameraCallback seen = c => { if (c.name == "PortalGun_Cam_A") seenByA = FXManager.appliedLook; };
            Camera.onPostRender += seen;
            try
            {
                GunGame.HoldGun();
                GunGame.FireAt(GunGame.WallPoint);
                GunGame.PlaceBAt(new Vector3(-5.5f, 1.5f, 0f));
                GunGame.LookAt(GunGame.WallPoint);
                EngineLoop.Frame();

                // A's view looks out of B's level, in that level's look and not in the zone around the player.
                Assert.Same(farLook, seenByA);
                Assert.Equal(1, FXManager.fxZones.Count);
                // The lamp in front of A lights A's view from its image beyond B.
                var x = new PortalTransform(GunGame.View(PortalId.A).LiveFrame(), GunGame.View(PortalId.B).LiveFrame());
                var image = x.TransformPoint(new System.Numerics.Vector3(0f, 2f, 3f));
                CL_Lamp proxy = Object.FindObjectsByType<CL_Lamp>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Single(l => l.name == "PortalGun_LightProxy" && l.color == Color.red);
                Assert.True(Vector3.Distance(new Vector3(image.X, image.Y, image.Z), proxy.transform.position) < 0.01f);
            }
            finally
            {
                Camera.onPostRender -= seen;
                FXManager.fxZones = new DarkMachine.Collections.BinaryHeap<FXZone>();
                Object.Destroy(lamp.gameObject);
                Object.Destroy(level.gameObject);
                EngineLoop.Frame();
            }
        }

        // A game projectile with a trail drawn by an effects camera on a layer the main camera leaves out.
        class TracerProjectile : Projectile { }

        [Fact]
        public void ProjectileTrailsShowInThePortalViews()
        {
            PlacePair();
            Camera main = GunGame.Player.cam;
            var fxCam = new GameObject("FxCam").AddComponent<Camera>();
            fxCam.cullingMask = 1 << 9;
            main.cullingMask &= ~(1 << 9);
            var shot = new GameObject("Tracer");
            try
            {
                shot.transform.position = new Vector3(2f, 1.5f, 1f);
                new GameObject("Trail") { layer = 9 }.AddComponent<TrailRenderer>().transform.SetParent(shot.transform, false);
                shot.AddComponent<TracerProjectile>().Launch(Vector3.forward * 20f);
                EngineLoop.Frames(3);

                Camera portalCam = GameObject.Find("PortalGun_Cam_A").GetComponent<Camera>();
                Assert.NotEqual(0, portalCam.cullingMask & (1 << 9));
                Assert.True(GunGame.Logged("TrailProbe: added layer 9"));
            }
            finally
            {
                main.cullingMask |= 1 << 9;
                Object.Destroy(fxCam.gameObject);
                Object.Destroy(shot);
            }
        }
    }
}
