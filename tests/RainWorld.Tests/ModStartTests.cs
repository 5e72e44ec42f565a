/*
 * Starts the mod as the host would, then checks four things: every On hook is subscribed, exactly
 * four IL hooks are applied, both saved item types parse back to the mod's abstract classes, and
 * the options are registered under the mod's ID.
 */
using System;
using System.Linq;
using System.Reflection;
using PortalGun;
using Xunit;

public class ModStartTests
{
    /// <summary>
    /// An On hook class keeps each hook as a private static event, so a non-null backing field
    /// means a handler is attached.
    /// </summary>
    static bool Hooked(Type hookClass, string hookEvent) => hookClass.GetField(hookEvent, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) != null;

    [Fact]
    public void StartsAsTheHostStartsItWithEveryHookAndBothItems()
    {
        Game.Start();

        Assert.All(new[]
        {
            (typeof(On.Room), "AddObject"), (typeof(On.Room), "Update"), (typeof(On.RainWorldGame), "ExitGame"),
            (typeof(On.RainWorldGame), "RestartGame"), (typeof(On.ShortcutHandler), "TeleportingCreatureArrivedInRealizedRoom"),
            (typeof(On.PlacedObject), "GenerateEmptyData"), (typeof(On.DevInterface.ObjectsPage), "CreateObjRep"),
            (typeof(On.Player), "Grabability"), (typeof(On.Player), "ThrowObject"), (typeof(On.RainWorld), "PostModsInit"),
            (typeof(On.RainWorld), "OnModsInit"), (typeof(On.PlayerProgression.MiscProgressionData), "GetTokenCollected_SandboxUnlockID"),
            (typeof(On.ArenaGameSession), "EndSession"), (typeof(On.PathFinder), "CheckConnectionCost"),
            (typeof(On.RoomRealizer.RealizedRoomTracker), "DeletionFactor"),
        }, h => Assert.True(Hooked(h.Item1, h.Item2), h.Item2));
        // The names are sorted ordinally, so the check passes whatever order the hooks were
        // applied in.
        Assert.Equal(new[] { "AImapper..ctor", "Explosion.Update", "Room.Loaded", "Room.Update" },
            IL.ILHooks.Applied.Select(a => a.method.DeclaringType.Name + "." + a.method.Name).OrderBy(n => n, StringComparer.Ordinal));

        // A bare world with one room and no game is enough for the save-string parser, which must
        // return the mod's abstract types.
        World world = new World(null, 0) { abstractRooms = new[] { new AbstractRoom("ROOM", null, 0) } };
        Assert.IsType<AbstractPortalGun>(SaveState.AbstractPhysicalObjectFromString(world, "ID.-1.1<oA>PortalGun<oA>0.2.2.-1"));
        Assert.IsType<AbstractPortal>(SaveState.AbstractPhysicalObjectFromString(world, "ID.-1.2<oA>Portal<oA>0.2.2.-1"));
        Assert.IsType<ModOptions>(MachineConnector.GetRegisteredOI("gg.pgun"));
    }
}
