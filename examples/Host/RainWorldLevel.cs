// The Rain World game stand-in's part after the plug-in's Awake and OnEnable: the mods-init (which registers
// the options), then the smallest level: the player holding the portal gun in a room with a floor and a wall.
// Each frame the game ticks once (the rooms update). Keys: arrows aim, x (throw) fires, z (pickup) switches.
extern alias RW;
using System;
using UnityEngine;

public static class RainWorldLevel
{
    public static RW::RainWorldGame SetUp()
    {
        RW::ModManager.RefreshModsLists(AppContext.BaseDirectory);
        var rainWorld = new GameObject("RainWorld").AddComponent<RW::RainWorld>();
        rainWorld.OnModsInit();
        rainWorld.PostModsInit();

        var game = new RW::RainWorldGame(rainWorld);
        game.world = new RW::World(game, 0);
        var abstractRoom = new RW::AbstractRoom("ROOM", game.world, 0);
        game.world.abstractRooms = new[] { abstractRoom };
        var room = Realize(abstractRoom);
        game.cameras[0].MoveCamera(room, 0);

        var player = new RW::AbstractCreature(game.world, new RW::WorldCoordinate(0, 10, 3, -1), game.GetNewID());
        abstractRoom.AddEntity(player);
        player.RealizeInRoom();
        game.cameras[0].followAbstractCreature = player;

        // The gun comes as the game reads a saved object: through Fisobs.
        var gun = RW::SaveState.AbstractPhysicalObjectFromString(game.world, game.GetNewID() + "<oA>PortalGun<oA>0.10.3.-1");
        abstractRoom.AddEntity(gun);
        gun.RealizeInRoom();
        var grasp = new RW::Creature.Grasp(player.realizedCreature, gun.realizedObject, 0);
        player.realizedCreature.grasps[0] = grasp;
        gun.realizedObject.Grabbed(grasp);

        new GameObject("RainWorldGame").AddComponent<GameLoop>().game = game;
        return game;
    }

    /// <summary>Realizes a room as the game loads one: 24 by 16 tiles, a floor 2 tiles deep, a wall at the right, and its placed objects.</summary>
    public static RW::Room Realize(RW::AbstractRoom abstractRoom, params RW::PlacedObject[] placedObjects)
    {
        var room = new RW::Room(abstractRoom.world.game, abstractRoom.world, abstractRoom) { Tiles = new RW::Room.Tile[24, 16] };
        room.roomSettings.placedObjects.AddRange(placedObjects);
        for (int x = 0; x < 24; x++)
            for (int y = 0; y < 16; y++)
                room.Tiles[x, y] = new RW::Room.Tile(x, y, y < 2 || x >= 22 ? RW::Room.Tile.TerrainType.Solid : RW::Room.Tile.TerrainType.Air, false, false, false, 0, 0);
        abstractRoom.realizedRoom = room;
        room.Loaded();
        return room;
    }

    class GameLoop : MonoBehaviour
    {
        public RW::RainWorldGame game;
        void Update() => game.Update();
    }
}
