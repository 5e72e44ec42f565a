/*
 * Drives the mod's gun through a game set up by Game and run by EngineLoop. Each test checks what
 * a shot, a switch or a hooked method leaves behind: in the room, in the list of sounds played,
 * and in Mod's shared colour and cell stores. Every test begins with Game.Start, because the room,
 * player and gun it reads all come from that start. OpenPair's fixed order of keys decides which
 * slot holds which portal, and PortalTests builds on it too.
 */
using System.Linq;
using Fisobs.Core;
using PortalGun;
using UnityEngine;
using Xunit;

// The gun, its shots, the portals they open and link, and the hooks around them.
public class GunTests
{
    /// <summary>
    /// A sound counts as played only when its id matches and a file was found for it, so a sound
    /// whose file is missing fails the check.
    /// </summary>
    static bool Played(string sound) => Game.Room.soundsPlayed.Any(s => s.soundId.value == sound && s.file != null);

    // Both portals of the host's gun: the first shot right onto the wall, the second, after a switch, down onto the floor.
    internal static PortalGun.PortalGun OpenPair()
    {
        Game.Start();
        // The first shot fills slot 1, and holding z for a frame makes the next shot fill slot 0.
        // So after this, portals[1] is the wall portal and portals[0] the floor portal.
        Game.Fire("RightArrow");
        Game.Hold(1, "z");
        Game.Fire("DownArrow");
        return Game.Gun;
    }

    [Fact]
    public void GunIsAFisobAlwaysUnlockedAndRealizedFromASavedEntity()
    {
        Game.Start();

        var fisob = Content.Registered.OfType<PortalGunFisob>().Last();
        Assert.Equal(PortalGunFisob.PortalGunSandbox, fisob.SandboxUnlocks.Single().Type);
        var progression = new PlayerProgression.MiscProgressionData();
        // The gun brings exactly one sandbox unlock. On fresh progression data the hooked token
        // check reports that unlock as collected, while any other unlock id still reads false.
        Assert.True(progression.GetTokenCollected(PortalGunFisob.PortalGunSandbox));
        Assert.False(progression.GetTokenCollected(new MultiplayerUnlocks.SandboxUnlockID("Other")));
        Assert.IsType<AbstractPortalGun>(Game.Gun.abstractPhysicalObject);
        Assert.Same(Game.Room, Game.Gun.room);
    }

    [Fact]
    public void GunTakesBothHandsFiresAlongTheAimSwitchesOnPickupAndHasItsOwnColours()
    {
        Game.Start();
        var gun = Game.Gun;
        // The hooked Grabability makes the player carry the gun in both hands.
        Assert.Equal(Player.ObjectGrabability.TwoHands, Game.Player.Grabability(gun));

        // Firing puts the gun into grasp 0 and shoots along (1, 0). The portal lands at x 440 or
        // beyond, on the wall's side, and the second shoot sound plays.
        Game.Fire("RightArrow");
        Assert.Same(gun, Game.Player.grasps[0].grabbed);
        Assert.Equal(new Vector2(1f, 0f), gun.aimDir);
        Assert.True(gun.portals[1].firstChunk.pos.x >= 440f);
        Assert.True(Played("portalgun_shoot_2"));

        // Holding z for one frame flips alternator, the flag that picks which slot the next shot
        // fills, and plays the switch sound.
        Game.Hold(1, "z");
        EngineLoop.Frame();
        Assert.True(gun.alternator);
        Assert.True(Played("portalgun_switch_1"));

        // With mouse aim on, a cursor 50 pixels straight below the gun turns the aim to exactly
        // (0, -1).
        ModOptions.mouseAim.Value = true;
        Input.mousePosition = gun.firstChunk.pos + new Vector2(0f, -50f);
        EngineLoop.Frames(2);
        Assert.Equal(new Vector2(0f, -1f), gun.aimDir);

        // A second gun loaded from a saved entity gets colours of its own, so ColorArray then
        // holds one entry per gun: two.
        var other = Game.Place<PortalGun.PortalGun>(SaveState.AbstractPhysicalObjectFromString(Game.Current.world, "ID.-1.9<oA>PortalGun<oA>0.5.3.-1"));
        Assert.NotEqual(gun.colorArray, other.colorArray);
        Assert.Equal(2, Mod.ColorArray.Count);
    }

    [Fact]
    public void EveryGunsColoursStayInRangeAndDiffer()
    {
        Game.Start();
        // Five more guns, with IDs 20 to 24, join the host's gun. Every channel of every colour
        // must lie in 0..1, and no colour may repeat between guns.
        for (int i = 0; i < 5; i++)
            Game.Place<PortalGun.PortalGun>(SaveState.AbstractPhysicalObjectFromString(Game.Current.world, "ID.-1." + (20 + i) + "<oA>PortalGun<oA>0.5.3.-1"));

        var colours = Mod.ColorArray.Values.SelectMany(c => c).ToList();
        Assert.All(colours, c => Assert.True(c.r >= 0f && c.r <= 1f && c.g >= 0f && c.g <= 1f && c.b >= 0f && c.b <= 1f, c.ToString()));
        Assert.Equal(colours.Count, colours.Distinct().Count());
    }

    [Fact]
    public void ShotOpensAPortalOnTheWallReplacesTheSlotsOldOneAndFizzlesWhereNoneFits()
    {
        Game.Start();
        Game.Fire("RightArrow");
        var first = Game.Gun.portals[1];
        // The portal has one body chunk per unit of portal size, two here. Both chunks sit on the
        // wall line at x 440, and the portal faces (10, 0).
        Assert.Equal(2, first.bodyChunks.Length);
        Assert.All(first.bodyChunks, c => Assert.Equal(440f, c.pos.x));
        Assert.Equal(new Vector2(10f, 0f), first.facing);

        // A second shot into the same slot replaces its portal: the old one is slated for deletion
        // and the close sound plays.
        Game.Fire("RightArrow");
        Assert.NotSame(first, Game.Gun.portals[1]);
        Assert.True(first.slatedForDeletetion);
        Assert.True(Played("portal_close_1"));

        Game.Room.Tiles[16, 3].Terrain = Room.Tile.TerrainType.Solid;   // a block one tile high, too small for a portal
        var second = Game.Gun.portals[1];
        // The shot now meets the one-tile block first. The slot keeps its old portal, the failure
        // is logged, and a spark marks the hit.
        Game.Fire("RightArrow");
        Assert.Same(second, Game.Gun.portals[1]);
        Assert.True(Game.Logged("could not find a surface"));
        Assert.Contains(Game.Room.updateList, o => o is PortalSpark);
    }

    [Fact]
    public void PairLinksAndKeepsItsRoomRealized()
    {
        var gun = OpenPair();

        // The two slots link each other as sisters, and the floor portal faces down, (0, -10).
        Assert.Same(gun.portals[1], gun.portals[0].sisterPortal);
        Assert.Same(gun.portals[0], gun.portals[1].sisterPortal);
        Assert.Equal(new Vector2(0f, -10f), gun.portals[0].facing);
        Assert.True(Played("portal_open_1") && Played("portal_open_2"));
        // The hooked DeletionFactor scores a room holding portals at 0, keeping it realized, while
        // an empty room keeps the normal score of 1.
        Assert.Equal(0f, new RoomRealizer.RealizedRoomTracker(Game.Room.abstractRoom).DeletionFactor());
        Assert.Equal(1f, new RoomRealizer.RealizedRoomTracker(new AbstractRoom("EMPTY", Game.Current.world, 1)).DeletionFactor());
    }

    [Fact]
    public void ExplosionsPushEverythingButPortals()
    {
        var gun = OpenPair();
        var portal = gun.portals[0];
        // An explosion 10 pixels above the floor portal pushes the gun nearby after one frame, but
        // leaves the portal's velocity at zero.
        Game.Room.AddObject(new Explosion(Game.Room, portal.firstChunk.pos + new Vector2(0f, 10f), 300f, 5f));
        EngineLoop.Frame();

        Assert.Equal(Vector2.zero, portal.firstChunk.vel);
        Assert.NotEqual(Vector2.zero, gun.firstChunk.vel);
    }

    [Theory]
    [InlineData("exit")]
    [InlineData("restart")]
    [InlineData("arena end")]
    public void EndingRestartingOrLeavingClearsColoursAndCells(string how)
    {
        var game = Game.Start();
        // One cell is added by hand so the check on cells has something to clear; Game.Start has
        // already filled the colours.
        Mod.cells.Add(new PathFinder.PathingCell(Game.Tile(1, 1)));
        Assert.NotEmpty(Mod.ColorArray);

        // Each of the three ways out runs through a hooked method, and each must empty both of
        // Mod's stores.
        if (how == "exit") game.ExitGame(false, true);
        else if (how == "restart") game.RestartGame();
        else new ArenaGameSession(game).EndSession();

        Assert.Empty(Mod.ColorArray);
        Assert.Empty(Mod.cells);
    }

    [Fact]
    public void CreatureTeleportedByAShortcutIsSpatOutAtItsTileOrTheEntrance()
    {
        Game.Start();
        var player = Game.Player;
        // The coordinate names no tile and node -1. On arrival the creature is placed at the
        // middle of tile (12, 8), and its node becomes 0.
        player.abstractCreature.pos = new WorldCoordinate(0, -1, -1, -1);
        new ShortcutHandler().TeleportingCreatureArrivedInRealizedRoom(new ShortcutHandler.TeleportationVessel(player, Game.Room.abstractRoom, 0));

        Assert.Equal(Game.Room.MiddleOfTile(12, 8), player.firstChunk.pos);
        Assert.Equal(0, player.abstractCreature.pos.abstractNode);
    }

    [Fact]
    public void PortalsRingThemselvesWithSparks()
    {
        var gun = OpenPair();
        // Sixty frames let each portal build its ring: five sparks per unit of portal size, all
        // within 80 pixels of the portal's centre, none slated for deletion.
        EngineLoop.Frames(60);

        foreach (var portal in gun.portals)
        {
            Assert.Equal(ModOptions.portalSize.Value * 5, portal.sparkHandle.sparks.Count);
            Assert.All(portal.sparkHandle.sparks, s => Assert.True((s.pos - portal.firstChunk.pos).magnitude < 80f && !s.slatedForDeletetion));
        }
    }
}
