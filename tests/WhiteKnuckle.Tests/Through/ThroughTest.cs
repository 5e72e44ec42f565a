using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PortalGun.Game.Portals;
using PortalGun.Tests.Gun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortalGun.Tests.Through
{
    // A test here starts where every White Knuckle game test starts (GunGame: the plug-in started once per test
    // process as the host starts it, the level with no portals) and takes away, when it ends, what it added: its
    // objects, its portals and its settings.
    public abstract class ThroughTest : IDisposable
    {
        readonly List<Object> _made = new List<Object>();
        readonly List<Action> _undo = new List<Action>();

        protected ThroughTest() => GunGame.Start();

        protected static ENT_Player Player => GunGame.Player;

        protected T Made<T>(T o) where T : Object { _made.Add(o); return o; }

        protected GameObject Make(string name, Vector3 at)
        {
            var go = Made(new GameObject(name));
            go.transform.position = at;
            return go;
        }

        protected GameObject Box(string name, Vector3 at, Vector3 size) => Made(WhiteKnuckleLevel.Box(name, at, size));

        protected void Set<T>(string section, string key, T value)
        {
            ConfigEntry<T> e = GunGame.Setting<T>(section, key);
            T old = e.Value;
            _undo.Add(() => e.Value = old);
            e.Value = value;
        }

        // A portal placed as the place-B key places one: a ray at a wall or floor.
        protected static void Place(PortalId id, Vector3 from, Vector3 at) =>
            Xunit.Assert.True(PortalManager.TryPlace(id, new Ray(from, (at - from).normalized), Plugin.Log), "portal " + id + " placed");

        // Portal A on the wall ahead, B on the far side of the wall behind (facing -z); the player (1.5 m from A by
        // default) looking into A: the view comes out of B along -z.
        protected static void OpenFarPair(float playerZ = 4f)
        {
            Place(PortalId.A, Player.cam.transform.position, new Vector3(0f, 1f, 5.5f));
            Place(PortalId.B, new Vector3(0f, 1f, -9f), new Vector3(0f, 1f, -6.5f));
            Player.Teleport(new Vector3(0f, 1f, playerZ), Quaternion.identity, false);
            EngineLoop.Frame();
        }

        protected static bool Logged(string part) => GunGame.Logged(part);

        // Runs frames until the condition holds (at most n); true if it did.
        protected static bool Until(Func<bool> done, int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (done()) return true;
                EngineLoop.Frame();
            }
            return done();
        }

        public void Dispose()
        {
            PortalManager.Clear();
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            foreach (Object o in _made) if (o != null) Object.DestroyImmediate(o);
            EngineLoop.Frame();
        }
    }
}
