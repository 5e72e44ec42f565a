using System.Linq;
using PortalGun;
using UnityEngine;
using Xunit;

// Jobs 5, 6 and 8: what passes through a linked pair, how the pair draws, and creatures pathing through it.
public class PortalTests
{
    static PortalGun.PortalGun Thrown(int x, int y, Vector2 vel)
    {
        var thrown = Game.Place<PortalGun.PortalGun>(SaveState.AbstractPhysicalObjectFromString(Game.Current.world, "ID.-1.9<oA>PortalGun<oA>0." + x + "." + y + ".-1"));
        thrown.firstChunk.vel = vel;
        thrown.rotation = vel.normalized;
        return thrown;
    }

    static void Near(Vector2 expected, Vector2 actual) => Assert.True((expected - actual).magnitude < 0.01f, expected + " != " + actual);

    [Fact]
    public void ObjectEnteringTheWallPortalComesOutOfTheFloorPortalTurnedWithItsMotion()
    {
        var gun = GunTests.OpenPair();
        var wall = gun.portals[1];
        var thrown = Thrown(15, 3, new Vector2(10f, 0f));
        EngineLoop.Frame();
        Assert.Contains(thrown, wall.objectsHad);
        Assert.DoesNotContain(thrown, Game.Room.updateList);

        EngineLoop.Frames(20);
        Assert.True(Mathf.Abs(thrown.firstChunk.pos.x - 230f) < 1f && thrown.firstChunk.pos.y > 100f);
        Near(new Vector2(0f, 10f), thrown.firstChunk.vel);
        Near(new Vector2(0f, 10f), thrown.firstChunk.pos - thrown.firstChunk.lastPos);
        Near(new Vector2(0f, 1f), thrown.rotation);
        Game.Room.AddObject(gun);
        Assert.Single(Game.Room.updateList, o => o == gun);
        Assert.True(Game.Room.soundsPlayed.Any(s => s.soundId.value.StartsWith("portal_exit")));
    }

    [Fact]
    public void PlayerWalkingIntoAPortalWhoseSisterIsInAnotherRoomTakesWhatItCarriesThere()
    {
        Game.Start();
        Game.Fire("RightArrow");
        var other = Game.AddRoom("OTHER");
        var far = new AbstractPortal(Game.Current.world, PortalFisob.Portal, null, new WorldCoordinate(other.abstractRoom.index, 10, 2, -1), Game.Current.GetNewID(), Color.green, Vector2.zero, Vector2.zero, false) { perpMode = "left" };
        other.abstractRoom.AddEntity(far);
        far.RealizeInRoom();
        PortalGun.PortalGun.LinkSister((Portal)far.realizedObject, Game.Gun.portals[1]);
        var gun = Game.Gun;
        var player = Game.Player;

        EngineLoop.Hold("RightArrow", true);
        for (int i = 0; i < 80 && player.room != other; i++) EngineLoop.Frame();
        EngineLoop.Hold("RightArrow", false);
        EngineLoop.Frames(2);

        Assert.Same(other, player.room);
        Assert.Same(other, gun.room);
        Assert.Same(gun, player.grasps[0].grabbed);
        Assert.Same(other, Game.Current.cameras[0].room);
        Assert.Equal(other.abstractRoom.index, player.abstractCreature.pos.room);
        Assert.Equal(other.abstractRoom.index, gun.abstractPhysicalObject.pos.room);
        Assert.DoesNotContain(Game.Room.updateList, o => o == player || o == gun);
        Assert.Single(other.updateList, o => o == gun);
    }

    [Fact]
    public void PortalsDrawAndAnObjectNearOneIsDrawnAtItsSister()
    {
        var gun = GunTests.OpenPair();
        var thrown = Thrown(19, 3, Vector2.zero);
        EngineLoop.Frame();
        // Near both portals, the object updated inside both terrain swaps; each was undone after.
        Assert.All(gun.portals, p => Assert.Contains(thrown, p.objectsHad));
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
        Assert.Equal(2, copies.Count);
        var own = camera.spriteLeasers.Single(s => s.drawableObject == thrown).sprites[0];
        Assert.All(copies, c => Assert.NotEqual(new Vector2(own.x, own.y), new Vector2(c.sprites[0].x, c.sprites[0].y)));
    }

    [Fact]
    public void CreaturesPathThroughALinkedPairAtNoCost()
    {
        Game.Start();
        var world = Game.Current.world;
        var creature = new AbstractCreature(world, Game.Tile(5, 3), Game.Current.GetNewID());
        var ai = new ArtificialIntelligence();
        ai.pathFinder = new PathFinder(ai, world, creature);
        creature.abstractAI = new AbstractCreatureAI { RealAI = ai };
        Game.Room.abstractRoom.AddEntity(creature);
        Game.Fire("RightArrow");
        Game.Hold(1, "z");
        Game.Fire("DownArrow");

        var wallTile = Game.Gun.portals[1].storedTiles[0];
        Assert.Equal(22, wallTile.X);   // in the wall, whose AI tiles are solid as the room loads
        Assert.Equal(AItile.Accessibility.Air, Game.Room.aimap.getAItile(wallTile.X, wallTile.Y).acc);
        var cells = ai.pathFinder.CurrentRoomCells;
        var into = cells[wallTile.X, wallTile.Y];
        Assert.True(into.reachable);
        var step = new MovementConnection(MovementConnection.MovementType.Standard, Game.Tile(wallTile.X - 1, wallTile.Y), into.worldCoordinate, 1);
        Assert.Equal(0f, ai.pathFinder.CheckConnectionCost(cells[wallTile.X - 1, wallTile.Y], into, step, false).resistance);
        Assert.Equal(1f, ai.pathFinder.CheckConnectionCost(cells[wallTile.X - 2, wallTile.Y], cells[wallTile.X - 1, wallTile.Y], step, false).resistance);
    }
}
