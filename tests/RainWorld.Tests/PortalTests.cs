using System.Linq;
using PortalGun;
using UnityEngine;
using Xunit;

// What passes through a linked pair, how the pair draws, and creatures pathing through it.
public class PortalTests
{
    /// <summary>
    /// Builds a portal gun from its saved-string form at tile (x, y) and realizes it with
    /// Game.Place. It then launches the gun with the given velocity, pointing along it; a zero
    /// velocity leaves the rotation at zero.
    /// </summary>
    static PortalGun.PortalGun Thrown(int x, int y, Vector2 vel)
    {
        var thrown = Game.Place<PortalGun.PortalGun>(SaveState.AbstractPhysicalObjectFromString(Game.Current.world, "ID.-1.9<oA>PortalGun<oA>0." + x + "." + y + ".-1"));
        thrown.firstChunk.vel = vel;
        thrown.rotation = vel.normalized;
        return thrown;
    }

    /// <summary>
    /// Vectors count as equal when they differ by less than 0.01 in length, so the small float
    /// error left after a transform through a portal doesn't fail the test.
    /// </summary>
    static void Near(Vector2 expected, Vector2 actual) => Assert.True((expected - actual).magnitude < 0.01f, expected + " != " + actual);

    [Fact]
    public void ObjectEnteringTheWallPortalComesOutOfTheFloorPortalTurnedWithItsMotion()
    {
        var gun = GunTests.OpenPair();
        var wall = gun.portals[1];
        // Two tiles left of the wall portal, moving right at 10 per frame.
        var thrown = Thrown(15, 3, new Vector2(10f, 0f));
        EngineLoop.Frame();
        // After one frame the wall portal holds the object and has taken it out of the room's
        // update list.
        Assert.Contains(thrown, wall.objectsHad);
        Assert.DoesNotContain(thrown, Game.Room.updateList);

        EngineLoop.Frames(20);
        // After 20 frames it has come out near x 230 and above y 100, moving straight up at the
        // same speed of 10.
        Assert.True(Mathf.Abs(thrown.firstChunk.pos.x - 230f) < 1f && thrown.firstChunk.pos.y > 100f);
        Near(new Vector2(0f, 10f), thrown.firstChunk.vel);
        // The last position is carried through too, so the per-frame step matches the new
        // velocity.
        Near(new Vector2(0f, 10f), thrown.firstChunk.pos - thrown.firstChunk.lastPos);
        Near(new Vector2(0f, 1f), thrown.rotation);
        // Adding the gun a second time must still leave exactly one entry for it in the update
        // list.
        Game.Room.AddObject(gun);
        Assert.Single(Game.Room.updateList, o => o == gun);
        Assert.True(Game.Room.soundsPlayed.Any(s => s.soundId.value.StartsWith("portal_exit")));
    }

    [Fact]
    public void WeaponThroughAFlippedPairComesOutTurnedAndFlippedWithItsMotion()
    {
        Game.Start();
        // The first down shot places a portal, the player walks left for 10 frames, and a second
        // down shot places the other, so both portals face down.
        Game.Fire("DownArrow");
        Game.Hold(10, "LeftArrow");
        Game.Hold(1, "z");
        Game.Fire("DownArrow");
        var gun = Game.Gun;
        Assert.Equal(new Vector2(0f, -10f), gun.portals[0].facing);
        Assert.Equal(new Vector2(0f, -10f), gun.portals[1].facing);
        var entry = gun.portals[1].firstChunk.pos;
        // Dividing by 20 turns the entry portal's pixel x into its tile column, so the object
        // falls straight into it at 7 per frame.
        var thrown = Thrown((int)(entry.x / 20f), 4, new Vector2(0f, -7f));
        thrown.rotation = thrown.lastRotation = new Vector2(0.6f, -0.8f);
        thrown.throwDir = new RWCustom.IntVector2(0, -1);

        // The loop stops once the vertical velocity is no longer negative, which happens on exit,
        // and gives up after 20 frames.
        for (int i = 0; i < 20 && thrown.firstChunk.vel.y < 0f; i++) EngineLoop.Frame();
        Near(new Vector2(0f, 7f), thrown.firstChunk.vel);
        // Since both portals face the same way, the motion is mirrored rather than turned. The
        // velocity goes from (0, -7) to (0, 7) and the rotation from (0.6, -0.8) to (0.6, 0.8),
        // keeping x and flipping y, and the throw direction flips the same way.
        Near(new Vector2(0.6f, 0.8f), thrown.rotation);
        Assert.Equal(new RWCustom.IntVector2(0, 1), thrown.throwDir);
    }

    // The gun's wall portal linked to a portal in another room of the world: the far one.
    static Portal LinkedAcrossRooms(bool farMapped = true)
    {
        // Restarts the game, so a second call within one test replaces everything the first call
        // built.
        Game.Start();
        Game.Fire("RightArrow");
        var other = Game.AddRoom("OTHER");
        // A null map on the new room covers the case where the far room has no AI map.
        if (!farMapped) other.aimap = null;
        var far = new AbstractPortal(Game.Current.world, PortalFisob.Portal, null, new WorldCoordinate(other.abstractRoom.index, 10, 2, -1), Game.Current.GetNewID(), Color.green, Vector2.zero, Vector2.zero, false) { perpMode = "left" };
        other.abstractRoom.AddEntity(far);
        far.RealizeInRoom();
        PortalGun.PortalGun.LinkSister((Portal)far.realizedObject, Game.Gun.portals[1]);
        return (Portal)far.realizedObject;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PlayerWalkingIntoAPortalWhoseSisterIsInAnotherRoomTakesWhatItCarriesThere(bool bothHands)
    {
        var other = LinkedAcrossRooms().room;
        var gun = Game.Gun;
        var player = Game.Player;
        // With bothHands the second grasp also holds the gun, so both grasps must be carried over.
        if (bothHands) gun.Grabbed(player.grasps[1] = new Creature.Grasp(player, gun, 1));

        EngineLoop.Hold("RightArrow", true);
        // Walks right into the wall portal for up to 80 frames, stopping as soon as the player is
        // in the other room.
        for (int i = 0; i < 80 && player.room != other; i++) EngineLoop.Frame();
        EngineLoop.Hold("RightArrow", false);
        EngineLoop.Frames(2);

        Assert.Same(other, player.room);
        Assert.Same(other, gun.room);
        Assert.Same(gun, player.grasps[0].grabbed);
        Assert.Same(other, Game.Current.cameras[0].room);
        Assert.Equal(other.abstractRoom.index, player.abstractCreature.pos.room);
        Assert.Equal(other.abstractRoom.index, gun.abstractPhysicalObject.pos.room);
        // Neither the player nor the gun may stay in the old room's update list, and the gun
        // appears only once in the new one.
        Assert.DoesNotContain(Game.Room.updateList, o => o == player || o == gun);
        Assert.Single(other.updateList, o => o == gun);
    }

    [Fact]
    public void PortalsDrawAndAnObjectNearOneIsDrawnAtItsSister()
    {
        var gun = GunTests.OpenPair();
        // Placed with no velocity at tile 19, near enough to both portals to be handled by each.
        var thrown = Thrown(19, 3, Vector2.zero);
        EngineLoop.Frame();
        // Near both portals, the object updated inside both terrain swaps; each was undone after.
        Assert.All(gun.portals, p => Assert.Contains(thrown, p.objectsHad));
        // Only the first size stored tiles are checked, and they must be solid again once the
        // swaps are undone.
        Assert.All(gun.portals.SelectMany(p => p.storedTiles.Take(p.size)), t => Assert.Equal(Room.Tile.TerrainType.Solid, t.Terrain));
        var camera = Game.Current.cameras[0];
        camera.DrawUpdate(1f);

        foreach (var portal in gun.portals)
        {
            var sprite = camera.spriteLeasers.Single(s => s.drawableObject == portal).sprites[0];
            Assert.Equal("assets\\portal", sprite.elementName);
            Assert.Equal(portal.firstChunk.pos, new Vector2(sprite.x, sprite.y));
            Assert.Equal(portal.color, sprite.color);
        }
        var copies = camera.spriteLeasers.Where(s => s.drawableObject is PortalGraphics g && g.alternate == thrown).ToList();
        // One alternate drawing of the object per portal, and each must sit away from the object's
        // own sprite.
        Assert.Equal(2, copies.Count);
        var own = camera.spriteLeasers.Single(s => s.drawableObject == thrown).sprites[0];
        Assert.All(copies, c => Assert.NotEqual(new Vector2(own.x, own.y), new Vector2(c.sprites[0].x, c.sprites[0].y)));
    }

    // A creature of the room with a real AI and its own pathfinder.
    static ArtificialIntelligence Creature(int x)
    {
        // The creature is added to the abstract room only and is never realized; its pathfinder
        // alone is what the test uses.
        var creature = new AbstractCreature(Game.Current.world, Game.Tile(x, 3), Game.Current.GetNewID());
        var ai = new ArtificialIntelligence();
        ai.pathFinder = new PathFinder(ai, Game.Current.world, creature);
        creature.abstractAI = new AbstractCreatureAI { RealAI = ai };
        Game.Room.abstractRoom.AddEntity(creature);
        return ai;
    }

    // Every AI tile of the room that holds a connection lies at or beside the tiles of the room's own portals.
    static void ConnectedOnlyAround(Room room, params Portal[] portals)
    {
        // Scans every tile of the room. A tile with any path in or out must lie within one step,
        // by row plus column distance, of one of the given portals' stored tiles.
        for (int x = 0; x < room.TileWidth; x++)
            for (int y = 0; y < room.TileHeight; y++)
                if (room.aimap.getAItile(x, y).outgoingPaths.Count + room.aimap.getAItile(x, y).incomingPaths.Count > 0)
                    Assert.Contains(portals.SelectMany(p => p.storedTiles), t => Mathf.Abs(t.X - x) + Mathf.Abs(t.Y - y) <= 1);
    }

    [Fact]
    public void CreaturesPathThroughALinkedPairAtNoCostUntilItsPortalIsReplaced()
    {
        Game.Start();
        // The creatures are made before the shots, so their pathfinders already exist when the
        // pair opens.
        var ais = new[] { Creature(5), Creature(7) };
        Game.Fire("RightArrow");
        Game.Hold(1, "z");
        Game.Fire("DownArrow");

        var wallTile = Game.Gun.portals[1].storedTiles[0];
        Assert.Equal(22, wallTile.X);   // in the wall, whose AI tiles are solid as the room loads
        Assert.Equal(AItile.Accessibility.Air, Game.Room.aimap.getAItile(wallTile.X, wallTile.Y).acc);
        var cells = ais[0].pathFinder.CurrentRoomCells;
        var into = cells[wallTile.X, wallTile.Y];
        Assert.True(into.reachable);
        var step = new MovementConnection(MovementConnection.MovementType.Standard, Game.Tile(wallTile.X - 1, wallTile.Y), into.worldCoordinate, 1);
        // Stepping into the portal tile has no resistance, while an ordinary step one tile further
        // out costs 1.
        Assert.Equal(0f, ais[0].pathFinder.CheckConnectionCost(cells[wallTile.X - 1, wallTile.Y], into, step, false).resistance);
        Assert.Equal(1f, ais[0].pathFinder.CheckConnectionCost(cells[wallTile.X - 2, wallTile.Y], cells[wallTile.X - 1, wallTile.Y], step, false).resistance);
        Assert.Contains(Game.Room.aimap.getAItile(wallTile.X - 1, wallTile.Y).outgoingPaths, c => c.destinationCoord.x == wallTile.X);

        // The floor portal is shot again further left: none of its old cells or connections stay.
        var floor = Game.Gun.portals[0];
        // Collects the old floor tiles' cells from both creatures' pathfinders so it can later be
        // checked that none of them remain in Mod.cells.
        var oldCells = ais.SelectMany(ai => floor.storedTiles.Take(floor.size).Select(t => ai.pathFinder.CurrentRoomCells[t.X, t.Y])).ToList();
        Assert.All(oldCells, c => Assert.Contains(c, Mod.cells));
        Game.Hold(10, "LeftArrow");
        Game.Fire("DownArrow");
        Assert.True(floor.slatedForDeletetion);
        Assert.DoesNotContain(Mod.cells, c => oldCells.Contains(c));
        // Its old wall tiles keep only what the mapper found there, each connection ending at the tile it came into.
        foreach (var t in floor.storedTiles.Take(floor.size))
            Assert.All(Game.Room.aimap.getAItile(t.X, t.Y).incomingPaths, c => Assert.True(c.destinationCoord.x == t.X && c.destinationCoord.y == t.Y));
    }

    [Fact]
    public void APairAcrossTwoRoomsEditsOnlyEachRoomsOwnMap()
    {
        var farPortal = LinkedAcrossRooms();
        var other = farPortal.room;
        var near = Game.Gun.portals[1];

        ConnectedOnlyAround(Game.Room, near);
        ConnectedOnlyAround(other, farPortal);
        // The near portal's way in reaches on from the far portal's air tile, in the far room's map.
        var farAir = farPortal.storedTiles[farPortal.size];
        // The far room's map must hold a connection out of the far air tile that starts at the
        // column of the near portal's air tile.
        Assert.Contains(other.aimap.getAItile(farAir.X, farAir.Y).outgoingPaths, c => c.startCoord.x == near.storedTiles[near.size].X);

        // A far room with no AI map: the pair links, and neither map is edited.
        farPortal = LinkedAcrossRooms(farMapped: false);
        Assert.Same(farPortal, Game.Gun.portals[1].sisterPortal);
        Assert.True(Game.Logged("one of the AITiles doesn't exist"));
    }
}
