using System.Linq;
using HarmonyLib;
using PortalGun;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Guns.Tests
{
    // Drives the game stand-in as the game would, with the plug-in started as the host starts it.
    internal static class Game
    {
        internal static ENT_Player Player => ENT_Player.playerObject;

        // A fresh engine, the plug-in started, a scene load (as the game makes after the plug-ins
        // load) and the smallest level.
        internal static ENT_Player Start()
        {
            float now = Time.time;
            EngineLoop.Reset();
            Time.time = now + 10f;           // the mod's timers are in game time, which never runs back
            new Harmony("zendelin.portalgun").UnpatchAll("zendelin.portalgun");
            BepInEx.Logging.ManualLogSource.Captured.Clear();
            AudioManager.played.Clear();
            new GameObject("BepInEx_Manager").AddComponent<PortalGunPlugin>();
            SceneManager.LoadScene("Game-Main");
            EngineLoop.Frame();
            WhiteKnuckleLevel.SetUp();
            EngineLoop.Frames(40);           // past the first shot's flash time
            return Player;
        }

        internal static bool Logged(string part) => BepInEx.Logging.ManualLogSource.Captured.Any(l => l.Contains(part));

        // The player moved there, the camera with it, and a frame run.
        internal static void Put(Vector3 at)
        {
            Player.Teleport(at, Player.transform.rotation, false);
            EngineLoop.Frame();
        }

        // Turns the player's view to look at a point.
        internal static void LookAt(Vector3 at)
        {
            Vector3 d = (at - Player.cam.transform.position).normalized;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Asin(d.y) * Mathf.Rad2Deg;
            Player.SetPlayerRotation(new Vector3(pitch, yaw, 0f));
        }

        // The left hand's item fires at a point, and the shot is given time to land.
        internal static void ShootAt(Vector3 at, float hold = 0f)
        {
            LookAt(at);
            EngineLoop.Hold("Mouse0", true);
            EngineLoop.Frames(1 + (int)(hold / EngineLoop.FrameDelta));
            EngineLoop.Hold("Mouse0", false);
            EngineLoop.Frames(15);
        }

        // A gun of that id in the left hand, as the game equips it.
        internal static HandItem_Shoot Hold(string id)
        {
            var go = new GameObject(id);
            go.transform.SetParent(Player.camTransform, false);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var gun = go.AddComponent<HandItem_Shoot>();
            gun.item = new Item { prefabName = id };
            Player.hands[0].handItem = gun;
            gun.Initialize();
            return gun;
        }

        // The two doors: blue on the wall ahead, yellow on a wall behind the player.
        internal static (Portal blue, Portal yellow) OpenPair()
        {
            WhiteKnuckleLevel.Box("BackWall", new Vector3(0f, 4f, -6f), new Vector3(20f, 8f, 1f));
            ShootAt(new Vector3(0f, 1.6f, 5.5f));
            ShootAt(new Vector3(0f, 1.6f, -5.5f));
            return (Portal.Open[0], Portal.Open[1]);
        }
    
        // Into a door's doorway from the front, then (as a noclip would) to 2 m behind its surface, to
        // one side of the opening, for a while.
        internal static void Noclip(Portal door)
        {
            Vector3 floor = door.transform.position + Vector3.down * 0.57f;
            Player.Teleport(floor + door.Normal * 0.7f, Player.transform.rotation, false);
            EngineLoop.Frames(2);
            Player.Teleport(floor - door.Normal * 2.1f + door.transform.right * 1.9f, Player.transform.rotation, false);
            EngineLoop.Frames(20);
        }
    
        // Walks towards a point until the test holds (or three seconds pass).
        internal static void WalkInto(Vector3 at, System.Func<bool> until)
        {
            LookAt(at);
            EngineLoop.Hold("W", true);
            for (int i = 0; i < 150 && !until(); i++) EngineLoop.Frame();
            EngineLoop.Hold("W", false);
        }
    }
}
