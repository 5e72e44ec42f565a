// Stand-in for Rain World's world model: the game and its mods-init (RainWorld, RainWorldGame,
// ArenaGameSession, SandboxGameSession, SandboxEditor, ModManager), the abstract layer (World, AbstractRoom, AbstractWorldEntity,
// AbstractPhysicalObject, AbstractCreature, WorldCoordinate, EntityID), saving (SaveState, SaveUtils,
// PlayerProgression) and the game's asset lookup (AssetManager).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RWCustom;
using UnityEngine;

public class RainWorld : MonoBehaviour
{
    /// <summary>The game's mods-init: the mods' OnModsInit hooks run here.</summary>
    public void OnModsInit() => On.RainWorld.OnModsInit_((self) => { }, this);
    public void PostModsInit() => On.RainWorld.PostModsInit_((self) => { }, this);
}

public class RainWorldGame
{
    public World world;
    public RoomCamera[] cameras;
    public bool evenUpdate;
    int nextIssuedId = 1000;

    public RainWorldGame(RainWorld rainWorld) { cameras = new[] { new RoomCamera(this, 0) }; }
    public EntityID GetNewID() => new EntityID(-1, nextIssuedId++);

    /// <summary>One game tick: every realized room updates.</summary>
    public void Update()
    {
        evenUpdate = !evenUpdate;
        foreach (AbstractRoom abstractRoom in world.abstractRooms)
            abstractRoom.realizedRoom?.Update();
    }

    public void ExitGame(bool asDeath, bool asQuit) => On.RainWorldGame.ExitGame_((self, d, q) => { }, this, asDeath, asQuit);
    public void RestartGame() => On.RainWorldGame.RestartGame_((self) => { }, this);
}

public class ArenaGameSession
{
    public RainWorldGame game;
    public ArenaGameSession(RainWorldGame game) { this.game = game; }
    public void EndSession() => On.ArenaGameSession.EndSession_((self) => { }, this);
}

/// <summary>An arena sandbox: the editor's placed icons are spawned as objects (the game's own item types only).</summary>
public class SandboxGameSession : ArenaGameSession
{
    public SandboxGameSession(RainWorldGame game) : base(game) { }
    public void SpawnEntity(SandboxEditor.PlacedIconData placedObj) => On.SandboxGameSession.SpawnEntity_((self, p) => { }, this, placedObj);
}

public class SandboxEditor
{
    /// <summary>An icon placed in the sandbox editor: the item type, the unlock's data, where and its ID.</summary>
    public class PlacedIconData
    {
        public AbstractPhysicalObject.AbstractObjectType itemType;
        public int intData;
        public Vector2 pos;
        public EntityID ID;
        public PlacedIconData(AbstractPhysicalObject.AbstractObjectType itemType, int intData, Vector2 pos, EntityID ID) { this.itemType = itemType; this.intData = intData; this.pos = pos; this.ID = ID; }
    }
}

/// <summary>The active mods, found as the game finds them: a folder holding a modinfo.json.</summary>
public static class ModManager
{
    public class Mod { public string id, name, path; }
    public static List<Mod> ActiveMods = new List<Mod>();

    public static void RefreshModsLists(params string[] modFolders)
    {
        ActiveMods.Clear();
        foreach (string folder in modFolders)
        {
            string info = Path.Combine(folder, "modinfo.json");
            if (!File.Exists(info)) continue;
            string text = File.ReadAllText(info);
            string Read(string key) => Regex.Match(text, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            ActiveMods.Add(new Mod { id = Read("id"), name = Read("name"), path = folder });
        }
    }
}

public static class AssetManager
{
    /// <summary>The path of a mod's file, searched in the active mods; null when none has it.</summary>
    public static string ResolveFilePath(string path)
    {
        path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        return ModManager.ActiveMods.Select(m => Path.Combine(m.path, path)).FirstOrDefault(File.Exists);
    }
}

public struct EntityID
{
    public int spawner, number;
    public EntityID(int spawner, int number) { this.spawner = spawner; this.number = number; }
    public override string ToString() => "ID." + spawner + "." + number;
}

public struct WorldCoordinate
{
    public int room, x, y, abstractNode;
    public WorldCoordinate(int room, int x, int y, int abstractNode) { this.room = room; this.x = x; this.y = y; this.abstractNode = abstractNode; }
    public IntVector2 Tile => new IntVector2(x, y);
    public bool TileDefined => x > -1 && y > -1;
    public static bool operator ==(WorldCoordinate a, WorldCoordinate b) => a.room == b.room && a.x == b.x && a.y == b.y && a.abstractNode == b.abstractNode;
    public static bool operator !=(WorldCoordinate a, WorldCoordinate b) => !(a == b);
    public override bool Equals(object obj) => obj is WorldCoordinate c && c == this;
    public override int GetHashCode() => (room, x, y, abstractNode).GetHashCode();
    public override string ToString() => room + "." + x + "." + y + "." + abstractNode;
}

public class World
{
    public RainWorldGame game;
    public AbstractRoom[] abstractRooms;
    public int firstRoomIndex;
    public World(RainWorldGame game, int firstRoomIndex) { this.game = game; this.firstRoomIndex = firstRoomIndex; abstractRooms = new AbstractRoom[0]; }
    public int NumberOfRooms => abstractRooms.Length;
    public AbstractRoom GetAbstractRoom(int room) => room - firstRoomIndex >= 0 && room - firstRoomIndex < abstractRooms.Length ? abstractRooms[room - firstRoomIndex] : null;
    public AbstractRoom GetAbstractRoom(WorldCoordinate coord) => GetAbstractRoom(coord.room);
    /// <summary>Realizing a room needs its level file, which the stand-in has none of: rooms are realized by whoever builds them.</summary>
    public void ActivateRoom(AbstractRoom room) { }
}

public class AbstractRoom
{
    public string name;
    public int index;
    public World world;
    public Room realizedRoom;
    public List<AbstractWorldEntity> entities = new List<AbstractWorldEntity>();
    public List<AbstractCreature> creatures = new List<AbstractCreature>();
    public AbstractRoom(string name, World world, int index) { this.name = name; this.world = world; this.index = index; }
    public void AddEntity(AbstractWorldEntity ent)
    {
        entities.Add(ent);
        if (ent is AbstractCreature c) creatures.Add(c);
    }
    public void RemoveEntity(AbstractWorldEntity ent)
    {
        entities.Remove(ent);
        if (ent is AbstractCreature c) creatures.Remove(c);
    }
}

public abstract class AbstractWorldEntity
{
    public World world;
    public WorldCoordinate pos;
    public EntityID ID;
    protected AbstractWorldEntity(World world, WorldCoordinate pos, EntityID ID) { this.world = world; this.pos = pos; this.ID = ID; }
    public AbstractRoom Room => world.GetAbstractRoom(pos);
    public virtual void Destroy() { Room?.RemoveEntity(this); }
}

public class AbstractPhysicalObject : AbstractWorldEntity
{
    public class AbstractObjectType : ExtEnum<AbstractObjectType>
    {
        public AbstractObjectType(string value, bool register = false) : base(value, register) { }
        public static readonly AbstractObjectType Creature = new AbstractObjectType("Creature", true);
    }

    public AbstractObjectType type;
    public PhysicalObject realizedObject;

    public AbstractPhysicalObject(World world, AbstractObjectType type, PhysicalObject realizedObject, WorldCoordinate pos, EntityID ID) : base(world, pos, ID)
    {
        this.type = type;
        this.realizedObject = realizedObject;
    }

    /// <summary>The game realizes its own types here; the mod's types override it.</summary>
    public virtual void Realize() { }

    public void RealizeInRoom()
    {
        Realize();
        realizedObject?.PlaceInRoom(Room.realizedRoom);
    }

    public void Move(WorldCoordinate newCoord)
    {
        Room?.RemoveEntity(this);
        pos = newCoord;
        Room?.AddEntity(this);
    }

    public override string ToString() => ID + "<oA>" + type + "<oA>" + pos;
}

public class AbstractCreature : AbstractPhysicalObject
{
    public AbstractCreatureAI abstractAI;
    public AbstractCreature(World world, WorldCoordinate pos, EntityID ID) : base(world, AbstractObjectType.Creature, null, pos, ID) { }
    public Creature realizedCreature => realizedObject as Creature;
    /// <summary>The one creature the stand-in realizes is the player.</summary>
    public override void Realize() { if (realizedObject == null) realizedObject = new Player(this, world); }
    public bool FollowedByCamera(int cameraIndex) => world.game.cameras[cameraIndex].followAbstractCreature == this;
}

public class AbstractCreatureAI
{
    public ArtificialIntelligence RealAI;
}

public class SaveState
{
    /// <summary>Reads a saved object (ID&lt;oA&gt;type&lt;oA&gt;room.x.y.node); the game knows none of the mod's types.</summary>
    public static AbstractPhysicalObject AbstractPhysicalObjectFromString(World world, string objString) => On.SaveState.AbstractPhysicalObjectFromString_((w, s) => null, world, objString);
    public static string SetCustomData(PlacedObject.Data data, string text) => text;
}

public static class SaveUtils
{
    public static string[] PopulateUnrecognizedStringAttrs(string[] array, int startIndex) => array.Skip(startIndex).ToArray();
    public static string AppendUnrecognizedStringAttrs(string text, string separator, string[] attrs) => attrs == null || attrs.Length == 0 ? text : text + separator + string.Join(separator, attrs);
}

public class PlayerProgression
{
    public class MiscProgressionData
    {
        public List<MultiplayerUnlocks.SandboxUnlockID> sandboxTokens = new List<MultiplayerUnlocks.SandboxUnlockID>();
        public bool GetTokenCollected(MultiplayerUnlocks.SandboxUnlockID sandboxUnlockID) => On.PlayerProgression.MiscProgressionData.GetTokenCollected_SandboxUnlockID_((self, id) => self.sandboxTokens.Contains(id), this, sandboxUnlockID);
    }
}
