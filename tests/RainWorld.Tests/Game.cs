using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using PortalGun;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Drives the game stand-in as the game would, with the plug-in started as the host starts it.
internal static class Game
{
    internal static RainWorldGame Current;
    internal static Room Room => Current.world.abstractRooms[0].realizedRoom;
    internal static Player Player => (Player)Room.abstractRoom.creatures[0].realizedCreature;
    internal static PortalGun.PortalGun Gun => (PortalGun.PortalGun)Player.grasps[0].grabbed;

    // A fresh engine with no hook left from an earlier start, the saved options (so many sandbox
    // pairs), the plug-in's Awake and OnEnable, then the host's level: mods-init and the room.
    internal static RainWorldGame Start(int sandboxPairs = 1, string savedOptions = "")
    {
        EngineLoop.Reset();
        foreach (var type in typeof(Room).Assembly.GetTypes().Where(t => t.Namespace != null && t.Namespace.StartsWith("On")))
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                field.SetValue(null, null);
        foreach (var applied in IL.ILHooks.Applied.ToArray().Reverse()) applied.hook.Dispose();
        IL.ILHooks.Applied.Clear();
        ManualLogSource.Captured.Clear();
        Mod.ColorArray.Clear(); Mod.cells.Clear(); Mod.stayRealized.Clear(); Mod.objectsHad.Clear();
        PortalFisob.SandboxPortalsList.Clear();
        string configs = Path.Combine(Application.persistentDataPath, "ModConfigs");
        Directory.CreateDirectory(configs);
        File.WriteAllText(Path.Combine(configs, "gg.pgun.txt"), "sandboxPortalPairs = " + sandboxPairs + "\n" + savedOptions);
        new GameObject("BepInEx_Manager").AddComponent(typeof(Mod));
        return Current = RainWorldLevel.SetUp();
    }

    internal static bool Logged(string part) => ManualLogSource.Captured.Any(l => l.Contains(part));

    // Keys held for some frames (the game reads them each tick), then released.
    internal static void Hold(int frames, params string[] keys)
    {
        foreach (string key in keys) EngineLoop.Hold(key, true);
        EngineLoop.Frames(frames);
        foreach (string key in keys) EngineLoop.Hold(key, false);
    }

    // Aims along the arrows and fires one shot: the gun reads the player's input of the tick before.
    internal static void Fire(params string[] arrows)
    {
        Hold(2, arrows);
        Hold(2, arrows.Append("x").ToArray());
        EngineLoop.Frames(2);
    }

    // An object of the game placed at a tile of the room, realized as the game realizes it.
    internal static T Place<T>(AbstractPhysicalObject apo) where T : PhysicalObject
    {
        apo.Room.AddEntity(apo);
        apo.RealizeInRoom();
        return (T)apo.realizedObject;
    }

    // Another room of the world, realized as the host's, with its placed objects.
    internal static Room AddRoom(string name, params PlacedObject[] placedObjects) => AddRoom(Current.world, name, placedObjects);

    internal static Room AddRoom(World world, string name, params PlacedObject[] placedObjects)
    {
        var abstractRoom = new AbstractRoom(name, world, world.firstRoomIndex + world.abstractRooms.Length);
        world.abstractRooms = world.abstractRooms.Append(abstractRoom).ToArray();
        return RainWorldLevel.Realize(abstractRoom, placedObjects);
    }

    internal static WorldCoordinate Tile(int x, int y) => new WorldCoordinate(0, x, y, -1);
}
