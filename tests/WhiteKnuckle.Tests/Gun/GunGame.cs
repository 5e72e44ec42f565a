using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using PortalGun.Game.Portals;
using UnityEngine;

namespace PortalGun.Tests.Gun
{
    // Drives the game stand-in as the game would, with the plug-in started once per test process as the host
    // starts it (Harmony patches persist in a process): each test gets the smallest level back (without what
    // earlier tests built into it) with no portals, the settings at their defaults, the player at its start looking
    // at the wall, empty hands and an empty inventory.
    internal static class GunGame
    {
        static Plugin _plugin;

        internal static ENT_Player Player => ENT_Player.playerObject;
        internal static Plugin Plugin => _plugin;
        // What the plug-in logged while it started.
        internal static readonly List<string> StartLog = new List<string>();
        internal static Vector3 WallPoint => new Vector3(0f, 1.5f, 5.5f);       // the level's wall, facing the player
        internal static Vector3 BackPoint => new Vector3(0f, 1.5f, -5.5f);      // the back wall this class adds

        internal static ENT_Player Start()
        {
            if (_plugin == null)
            {
                EngineLoop.Reset();
                ManualLogSource.Captured.Clear();
                // The config stays in memory until a test writes this file.
                BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
                StartLog.AddRange(ManualLogSource.Captured);
                EngineLoop.Frames(5);               // the game's items load after the plug-ins: registration waits
                WhiteKnuckleLevel.SetUp();
                WhiteKnuckleLevel.Box("BackWall", new Vector3(0f, 4f, -6f), new Vector3(20f, 8f, 1f));
                // The game's lamp/FX manager and audio manager.
                var managers = GameObject.Find("GameManager");
                managers.AddComponent<FXManager>();
                managers.AddComponent<AudioManager>();
                EngineLoop.Frames(60);              // and is retried once a second
                Level.UnionWith(Roots());
            }
            // What earlier tests built into the level goes.
            foreach (GameObject root in Roots()) if (!Level.Contains(root) && !root.name.StartsWith("PortalGun")) Object.Destroy(root);
            PortalManager.Clear();
            EngineLoop.Frames(20);                  // shots in flight land or fade; close effects end
            PortalManager.Clear();
            foreach (ConfigEntryBase entry in _plugin.Config.Values) entry.BoxedValue = entry.DefaultValue;
            Player.Teleport(new Vector3(0f, 1f, 0f), Quaternion.identity, false);
            Player.SetPlayerRotation(Vector3.zero);
            foreach (var hand in Player.hands) Inventory.instance.TakeIntoHand(null, hand);
            Inventory.instance.items.Clear();
            EngineLoop.Frames(2);
            ManualLogSource.Captured.Clear();
            return Player;
        }

        static readonly HashSet<GameObject> Level = new HashSet<GameObject>();

        static IEnumerable<GameObject> Roots() => Object.FindObjectsByType<Collider>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(c => c.transform.root.gameObject).Distinct().ToList();

        internal static bool Logged(string part) => ManualLogSource.Captured.Any(l => l.Contains(part));

        internal static ConfigEntry<T> Setting<T>(string section, string key)
            => (ConfigEntry<T>)_plugin.Config[new ConfigDefinition(section, key)];

        // A portal gun given by the give key and taken into the left hand from the inventory.
        internal static HandItem HoldGun()
        {
            EngineLoop.Press("F9");
            EngineLoop.Frame();
            Inventory.instance.TakeIntoHand(Inventory.instance.items.Last(), Player.hands[0]);
            EngineLoop.Frames(2);
            return Player.hands[0].handItem;
        }

        // Turns the player's view to look at a point.
        internal static void LookAt(Vector3 at)
        {
            Vector3 d = (at - Player.cam.transform.position).normalized;
            Player.SetPlayerRotation(new Vector3(-Mathf.Asin(d.y) * Mathf.Rad2Deg, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f));
        }

        // The game's use input on the held gun, with time for the shot to land.
        internal static void FireAt(Vector3 at)
        {
            LookAt(at);
            EngineLoop.Press("Mouse0");
            EngineLoop.Frames(10);
        }

        internal static void PlaceBAt(Vector3 at)
        {
            LookAt(at);
            EngineLoop.Press("R");
            EngineLoop.Frames(10);
        }

        internal static PortalView View(PortalId id)
        {
            PortalManager.TryGet(id, out _, out _, out PortalView view);
            return view;
        }
    }
}
