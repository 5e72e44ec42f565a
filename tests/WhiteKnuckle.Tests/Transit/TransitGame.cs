using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Game.Portals;
using PortalGun.Tests.Gun;
using UnityEngine;

namespace PortalGun.Tests.Transit
{
    // The player and a portal pair, on the plug-in the host started (started once per process by GunGame): each
    // test gets the level back with the settings at their defaults and the walls it added taken away.
    internal static class TransitGame
    {
        static readonly List<GameObject> Added = new List<GameObject>();
        static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

        internal static ENT_Player Player => ENT_Player.playerObject;
        internal static Vector3 WallPoint => new Vector3(0f, 1.2f, 5.5f);      // the level's wall ahead of the player
        internal static Vector3 SidePoint => new Vector3(5.5f, 1.2f, 0f);      // the side wall this class adds (facing -x)

        internal static ENT_Player Start()
        {
            End();
            GunGame.Start();
            foreach (ConfigEntryBase entry in GunGame.Plugin.Config.Values) entry.BoxedValue = entry.DefaultValue;
            Added.Add(WhiteKnuckleLevel.Box("SideWall", new Vector3(6f, 4f, 0f), new Vector3(1f, 8f, 20f)));
            EngineLoop.Frames(2);
            ManualLogSource.Captured.Clear();
            return Player;
        }

        // Takes away the walls a test added and lets go of the keys, so the next test finds the level as it was.
        internal static void End()
        {
            foreach (GameObject go in Added) if (go != null) Object.DestroyImmediate(go);
            Added.Clear();
            foreach (string key in new[] { "W", "A", "S", "D", "Space", "Mouse0", "Mouse1" }) EngineLoop.Hold(key, false);
        }

        internal static GameObject Box(string name, Vector3 at, Vector3 size) => Track(WhiteKnuckleLevel.Box(name, at, size));

        internal static GameObject Track(GameObject go)
        {
            Added.Add(go);
            return go;
        }

        internal static ConfigEntry<T> Setting<T>(string section, string key) => GunGame.Setting<T>(section, key);
        internal static bool Logged(string part) => ManualLogSource.Captured.Any(l => l.Contains(part));
        internal static int Count(string part) => ManualLogSource.Captured.Count(l => l.Contains(part));
        internal static int Transits => Count("Transit A->B") + Count("Transit B->A");

        // The player's velocity in metres a second (the game keeps it in 1/175 units).
        internal static Vector3 Velocity => Vel(Player) * 175f;

        // As the place-B key does: a ray from the camera at a point of the level.
        internal static bool Place(PortalId id, Vector3 at)
        {
            Vector3 eye = Player.cam.transform.position;
            return PortalManager.TryPlace(id, new Ray(eye, (at - eye).normalized), Plugin.Log);
        }

        internal static PortalView View(PortalId id) => GunGame.View(id);

        // Walks forward (W held) until the player is moved through a portal or the frames run out; true on a transit.
        internal static bool WalkUntilTransit(int frames, string key = "W")
        {
            EngineLoop.Hold(key, true);
            try
            {
                int before = Transits;
                for (int i = 0; i < frames; i++)
                {
                    EngineLoop.Frame();
                    if (Transits > before) return true;
                }
                return false;
            }
            finally { EngineLoop.Hold(key, false); }
        }
    }
}
