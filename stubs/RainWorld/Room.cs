// Stand-in for Rain World's Room (tiles, update list, placed objects, sounds), RoomSettings,
// PlacedObject and ShortcutHandler. Room.Update and Room.Loaded carry the IL shapes that the mod's
// IL hooks match, so this file is built optimized and those methods are not inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RWCustom;
using UnityEngine;

/// <summary>
/// Room maps positions to tiles 20 units square: GetTilePosition floors a position to a tile index,
/// MiddleOfTile gives a tile's centre, and GetTile clamps an out-of-range index to the nearest edge
/// tile. An object passed to AddObject joins the update list, the physical-object list of its
/// collision layer and, if drawable, every camera whose room is this one. While Update walks the
/// update list, it hands any object that is slated for deletion or now belongs to another room to
/// CleanOutObjectNotInThisRoom instead of updating it.
/// </summary>
public class Room
{
    public class Tile
    {
        public enum TerrainType { Air, Solid, Slope, Floor, ShortcutEntrance }
        public int X, Y;
        public TerrainType Terrain;
        public Tile(int x, int y, TerrainType tType, bool vBeam, bool hBeam, bool wbehind, int smoke, int waterInt)
        {
            X = x; Y = y; Terrain = tType;
        }
    }

    public RainWorldGame game;
    public World world;
    public AbstractRoom abstractRoom;
    public RoomSettings roomSettings = new RoomSettings();
    public AImap aimap;
    public Tile[,] Tiles;
    public Vector2[] cameraPositions = { Vector2.zero };
    public List<UpdatableAndDeletable> updateList { get; private set; } = new List<UpdatableAndDeletable>();
    public int updateIndex;
    public List<PhysicalObject>[] physicalObjects = { new List<PhysicalObject>(), new List<PhysicalObject>(), new List<PhysicalObject>() };
    public List<IDrawable> drawableObjects { get; private set; } = new List<IDrawable>();
    public List<ChunkSoundEmitter> soundsPlayed = new List<ChunkSoundEmitter>();
    bool inUpdateOrig;

    public Room(RainWorldGame game, World world, AbstractRoom abstractRoom)
    {
        this.game = game;
        this.world = world;
        this.abstractRoom = abstractRoom;
    }

    public int TileWidth => Tiles.GetLength(0);
    public int TileHeight => Tiles.GetLength(1);
    public Tile GetTile(int x, int y) => Tiles[Custom.IntClamp(x, 0, TileWidth - 1), Custom.IntClamp(y, 0, TileHeight - 1)];
    public Tile GetTile(IntVector2 pos) => GetTile(pos.x, pos.y);
    public IntVector2 GetTilePosition(Vector2 pos) => new IntVector2(Mathf.FloorToInt(pos.x / 20f), Mathf.FloorToInt(pos.y / 20f));
    public Vector2 MiddleOfTile(int x, int y) => new Vector2(x * 20f + 10f, y * 20f + 10f);
    public Vector2 MiddleOfTile(IntVector2 pos) => MiddleOfTile(pos.x, pos.y);
    public Vector2 MiddleOfTile(WorldCoordinate coord) => MiddleOfTile(coord.x, coord.y);
    public int CameraViewingPoint(Vector2 pos) => 0;
    /// <summary>The stand-in room has one shortcut node, at its middle.</summary>
    public WorldCoordinate LocalCoordinateOfNode(int node) => new WorldCoordinate(abstractRoom.index, TileWidth / 2, TileHeight / 2, node);

    public ChunkSoundEmitter PlaySound(SoundID soundId, BodyChunk chunk)
    {
        ChunkSoundEmitter emitter = new ChunkSoundEmitter(chunk, soundId);
        soundsPlayed.Add(emitter);
        return emitter;
    }

    public void AddObject(UpdatableAndDeletable obj) => On.Room.AddObject_((self, o) => self.AddObjectBody(o), this, obj);

    void AddObjectBody(UpdatableAndDeletable obj)
    {
        updateList.Add(obj);
        obj.room = this;
        if (obj is PhysicalObject physicalObject) physicalObjects[physicalObject.collisionLayer].Add(physicalObject);
        if (obj is IDrawable drawable)
        {
            drawableObjects.Add(drawable);
            foreach (RoomCamera camera in game.cameras)
                if (camera.room == this) camera.NewObjectInRoom(drawable);
        }
    }

    public void RemoveObject(UpdatableAndDeletable obj)
    {
        updateList.Remove(obj);
        if (obj is PhysicalObject physicalObject) physicalObjects[physicalObject.collisionLayer].Remove(physicalObject);
        if (obj is IDrawable drawable) drawableObjects.Remove(drawable);
    }

    public void CleanOutObjectNotInThisRoom(UpdatableAndDeletable obj) => On.Room.CleanOutObjectNotInThisRoom_((self, o) => self.RemoveObject(o), this, obj);

    /// <summary>Updates the objects from the last to the first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!inUpdateOrig && On.Room.Update_((self) => { self.inUpdateOrig = true; self.Update(); }, this)) return;
        inUpdateOrig = false;
        updateIndex = updateList.Count - 1;
        while (updateIndex >= 0)
        {
            UpdatableAndDeletable obj = updateList[updateIndex];
            if (obj.slatedForDeletetion || obj.room != this)
                CleanOutObjectNotInThisRoom(obj);
            else
                obj.Update(game.evenUpdate);
            updateIndex--;
        }
    }

    /// <summary>Builds the AI map from the tiles and loads the placed objects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Loaded()
    {
        // The game's Loaded holds 23 locals before its placed-object loop counter, which is local
        // 23; l0 to l22 stand in for them.
        int l0 = 0, l1 = 0, l2 = 0, l3 = 0, l4 = 0, l5 = 0, l6 = 0, l7 = 0, l8 = 0, l9 = 0, l10 = 0, l11 = 0;
        int l12 = 0, l13 = 0, l14 = 0, l15 = 0, l16 = 0, l17 = 0, l18 = 0, l19 = 0, l20 = 0, l21 = 0, l22 = 0;
        aimap = new AImap(this, TileWidth, TileHeight);
        for (int i = 0; i < roomSettings.placedObjects.Count; i++)
        {
            if (roomSettings.placedObjects[i].active)
            {
                // The game builds its own object for each vanilla placed-object type; the stand-in
                // knows none, and only logs them.
                Custom.Log("placed object " + roomSettings.placedObjects[i].type + " not stood in");
            }
        }
    }
}

public class RoomSettings
{
    public List<PlacedObject> placedObjects = new List<PlacedObject>();
}

public class PlacedObject
{
    public class Type : ExtEnum<Type>
    {
        public Type(string value, bool register = false) : base(value, register) { }
        public static readonly Type None = new Type("None", true);
        public static readonly Type LightSource = new Type("LightSource", true);
    }

    public class Data
    {
        public PlacedObject owner;
        public string[] unrecognizedAttributes;
        public Data(PlacedObject owner) { this.owner = owner; }
        public virtual void FromString(string s) { }
    }

    public Type type;
    public Data data;
    public Vector2 pos;
    public bool active = true;

    public PlacedObject(Type type, Data data)
    {
        this.type = type;
        this.data = data;
        if (data == null) GenerateEmptyData();
    }

    /// <summary>The game gives each vanilla type its data here; the stand-in has none with data.</summary>
    public void GenerateEmptyData() => On.PlacedObject.GenerateEmptyData_((self) => { }, this);
}

public class ShortcutHandler
{
    public class Vessel
    {
        public Creature creature;
        public AbstractRoom room;
        public int entranceNode;
        public Vessel(Creature creature, AbstractRoom room, int entranceNode) { this.creature = creature; this.room = room; this.entranceNode = entranceNode; }
    }

    public class TeleportationVessel : Vessel
    {
        public TeleportationVessel(Creature creature, AbstractRoom room, int entranceNode) : base(creature, room, entranceNode) { }
    }

    /// <summary>The game places an arriving creature at its destination.</summary>
    public void TeleportingCreatureArrivedInRealizedRoom(TeleportationVessel tVessel) => On.ShortcutHandler.TeleportingCreatureArrivedInRealizedRoom_((self, v) => v.creature.SpitOutOfShortCut(v.creature.abstractCreature.pos.Tile, v.room.realizedRoom, true), this, tVessel);
}

public interface ITeleportingCreature { }
