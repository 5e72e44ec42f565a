using System.Linq;
using HarmonyLib;
using PortalGun;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Guns.Tests
{
    public class Scratch
    {
        readonly ITestOutputHelper o;
        public Scratch(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Shots()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            var target = WhiteKnuckleLevel.Box("Target", new Vector3(0f, 1.6f, -3f), Vector3.one);
            var thrown = new GameObject("Flask").AddComponent<Projectile>();
            thrown.gravity = 9.8f;
            thrown.transform.position = new Vector3(0f, 2f, 2f);
            thrown.Launch(new Vector3(0f, 0f, 10f));
            EngineLoop.Frames(40);
            o.WriteLine($"thrown {thrown.transform.position}");
            new Harmony("zendelin.portalgun").Unpatch(AccessTools.Method(typeof(Projectile), "CollisionCheck"), HarmonyPatchType.All, "zendelin.portalgun");
            Game.Hold("Item_Rifle");
            var ledge = blue.GetComponentsInChildren<CL_Handhold>()[1].transform.position;
            Game.Put(new Vector3(0.43f, 1f, 3f));
            Game.ShootAt(ledge);
            var shot = GameObject.Find("Item_Rifle_Projectile");
            o.WriteLine($"ledge {ledge} shot {shot.transform.position}");
        }
        [Fact]
        public void Tools()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            var body = WhiteKnuckleLevel.Box("Creature", new Vector3(0f, 1.6f, -4f), Vector3.one * 0.6f);
            body.AddComponent<Item_Object>().itemData = new Item { prefabName = "Item_Flask" };
            Game.Put(new Vector3(0f, 1f, 4.2f));
            var rapier = new GameObject("Item_Rapier").AddComponent<HandItem_Melee_Rapier>();
            rapier.pogoDistance = 2f;
            p.hands[0].handItem = rapier;
            Game.LookAt(blue.transform.position + Vector3.up * 0.1f);
            EngineLoop.Press("Mouse0"); EngineLoop.Frames(2);
            o.WriteLine($"pogo short {rapier.pogoed}");
            var sw = PortalTools.CamThrough(p.cam.transform, 3f, rapier.pogoMask, 0.2f, "pogo");
            o.WriteLine($"swap on {sw.on} reach {sw.reach} cam {p.cam.transform.position} fwd {p.cam.transform.forward} hit {Physics.SphereCast(p.cam.transform.position, 0.1f, p.cam.transform.forward, out RaycastHit hh, sw.reach, rapier.pogoMask)} {hh.collider?.name}");
            PortalTools.Back(sw);
            rapier.pogoDistance = 3f;
            EngineLoop.Press("Mouse0"); EngineLoop.Frames(2);
            o.WriteLine($"pogo long {rapier.pogoed} used {rapier.used} last {rapier.lastHit} {string.Join("|", BepInEx.Logging.ManualLogSource.Captured.Where(l => l.Contains("pogo")))} patched {Harmony.GetPatchInfo(AccessTools.Method(typeof(HandItem_Melee_Rapier), "PogoCheck"))?.Prefixes.Count}");
            rapier.Use(); o.WriteLine($"direct use {rapier.pogoed}");
            var crafter = new GameObject("Item_Crafter").AddComponent<HandItem_Crafter>();
            p.hands[0].handItem = crafter;
            EngineLoop.Press("Mouse0"); EngineLoop.Frames(2);
            o.WriteLine($"crafter {crafter.pickedUp} picking {AccessTools.FieldRefAccess<HandItem_Crafter,bool>("isPickingUp")(crafter)} {string.Join("|", BepInEx.Logging.ManualLogSource.Captured.Where(l => l.Contains("crafter")))}");
            EngineLoop.Frame();
            o.WriteLine($"crafter {crafter.pickedUp}");
            Game.Put(new Vector3(0f, 1f, -3f)); Game.LookAt(body.transform.position);
            EngineLoop.Press("Mouse0"); EngineLoop.Frames(2);
            o.WriteLine($"crafter direct {crafter.pickedUp}");
        }
        [Fact]
        public void Ledge()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            var ledge = blue.GetComponentsInChildren<CL_Handhold>()[2].transform.position;
            Game.Put(new Vector3(0.3f, 1f, 4.2f));
            p.hands[0].handItem = null;
            Game.LookAt(ledge);
            EngineLoop.Press("E");
            EngineLoop.Frame();
            o.WriteLine($"hold {p.hands[0].handhold?.name} {p.hands[0].handhold?.transform.position} hanging {p.IsHanging()}");
            EngineLoop.Frames(20);
            o.WriteLine($"pos {p.transform.position} hanging {p.IsHanging()}");
        }
        [Fact]
        public void Jump()
        {
            var p = Game.Start();
            var (blue, yellow) = Game.OpenPair();
            Game.Put(new Vector3(0f, 1f, 2.5f));
            float top = 0f;
            EngineLoop.Hold("Space", true);
            Game.WalkInto(new Vector3(0f, 1.7f, 10f), () => { top = Mathf.Max(top, p.transform.position.y); return p.transform.position.z < -1f; });
            EngineLoop.Hold("Space", false);
            o.WriteLine($"jump top {top} pos {p.transform.position} {string.Join("|", BepInEx.Logging.ManualLogSource.Captured.Where(l => l.Contains("player")))}");
            Game.Put(new Vector3(0f, 1f, 5.4f));
            Game.LookAt(new Vector3(0f, 1.7f, 10f));
            EngineLoop.Frames(2);
            o.WriteLine($"in door {p.transform.position} W {blue.W} H {blue.H} ignore {Physics.GetIgnoreCollision(p.cCon, GameObject.Find("Wall").GetComponent<Collider>())}");
            if (System.Environment.GetEnvironmentVariable("NORING") != null) foreach (var c in blue.ring.GetComponentsInChildren<BoxCollider>()) c.enabled = false;
            EngineLoop.Hold("D", true); for (int i = 0; i < 40; i++) { EngineLoop.Frame(); o.WriteLine($"{p.transform.position} ign {Physics.GetIgnoreCollision(p.cCon, GameObject.Find("Wall").GetComponent<Collider>())} ring {blue.ring.activeSelf} hit {p.lastHit?.collider?.name} {p.lastHit?.normal}"); } EngineLoop.Hold("D", false);
            foreach (var c in blue.ring.GetComponentsInChildren<BoxCollider>()) if (c.transform.position.x > 0.8f && Mathf.Abs(c.transform.position.y - 1.57f) < 0.5f) o.WriteLine($"piece {c.transform.position} {c.bounds.min} {c.bounds.max}");
            o.WriteLine($"strafed {p.transform.position} ignore {Physics.GetIgnoreCollision(p.cCon, GameObject.Find("Wall").GetComponent<Collider>())}");
        }
    }
}
namespace Guns.Tests
{
    public class Scratch2
    {
        readonly Xunit.Abstractions.ITestOutputHelper o;
        public Scratch2(Xunit.Abstractions.ITestOutputHelper o) { this.o = o; }
        [Xunit.Fact]
        public void Holes()
        {
            var p = Game.Start();
            Game.OpenPair();
            var device = new GameObject("Item_Rewind").AddComponent<Item_Object_Rewind>();
            if (System.Environment.GetEnvironmentVariable("NOHOLE") != null) new HarmonyLib.Harmony("zendelin.portalgun").UnpatchAll("zendelin.portalgun");
            EngineLoop.Frames(3);
            foreach (float z in new[] { 2f, 4.5f, 5f, 5.4f, 3.5f }) Game.Put(new Vector3(0f, 1f, z));
            EngineLoop.Frames(3);
            device.StartRewind();
            float maxY = 0f, maxZ = 0f; for (int i = 0; i < 60; i++) { EngineLoop.Frame(); maxY = Mathf.Max(maxY, p.transform.position.y); maxZ = Mathf.Max(maxZ, p.transform.position.z); } o.WriteLine($"maxY {maxY} maxZ {maxZ} end {p.transform.position}");
            foreach (var l in BepInEx.Logging.ManualLogSource.Captured) if (l.Contains("rewind")) o.WriteLine(l);
        }
    }
}
