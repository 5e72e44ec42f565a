// Stand-in for Rain World's AI data: AImap, AItile, AImapper, MovementConnection, PathCost,
// PathFinder, ArtificialIntelligence, PathfindingVisualizer and RoomRealizer. The data is real, the
// algorithms are not stood in beyond the mapper's one-tile passages. The AImapper constructor carries
// the IL shape the mod's IL hook matches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RWCustom;

public class AItile
{
    public enum Accessibility { Floor, Corridor, Climb, Wall, Ceiling, Air, Solid }
    public Accessibility acc;
    public List<MovementConnection> incomingPaths = new List<MovementConnection>();
    public List<MovementConnection> outgoingPaths = new List<MovementConnection>();
    public AItile(Accessibility acc) { this.acc = acc; }
}

public class AImap
{
    public Room room;
    public AItile[,] map;
    /// <summary>Solid tiles are solid, the rest air: the game's finer accessibility is not stood in.</summary>
    public AImap(Room room, int width, int height)
    {
        this.room = room;
        map = new AItile[width, height];
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                map[x, y] = new AItile(room.GetTile(x, y).Terrain == Room.Tile.TerrainType.Solid ? AItile.Accessibility.Solid : AItile.Accessibility.Air);
    }
    public AItile getAItile(int x, int y) => map[x, y];
}

public class AImapper
{
    public Room room;
    public AImap map;
    public int x, y, pass;
    public bool done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AImapper(Room room)
    {
        this.room = room;
        map = new AImap(room, room.TileWidth, room.TileHeight);
    }

    protected void FindAccessibilityOfCurrentTile() => map.map[x, y].acc = room.GetTile(x, y).Terrain == Room.Tile.TerrainType.Solid ? AItile.Accessibility.Solid : AItile.Accessibility.Air;
    /// <summary>A standard one-tile connection from the current tile to each accessible neighbour, in its outgoing and the neighbour's incoming paths; the game's other passages are not stood in.</summary>
    protected void FindPassagesOfCurrentTile()
    {
        if (map.map[x, y].acc == AItile.Accessibility.Solid) return;
        foreach (IntVector2 d in new[] { new IntVector2(1, 0), new IntVector2(-1, 0), new IntVector2(0, 1), new IntVector2(0, -1) })
        {
            int nx = x + d.x, ny = y + d.y;
            if (nx < 0 || ny < 0 || nx >= room.TileWidth || ny >= room.TileHeight || map.map[nx, ny].acc == AItile.Accessibility.Solid) continue;
            var passage = new MovementConnection(MovementConnection.MovementType.Standard, new WorldCoordinate(room.abstractRoom.index, x, y, -1), new WorldCoordinate(room.abstractRoom.index, nx, ny, -1), 1);
            map.map[x, y].outgoingPaths.Add(passage);
            map.map[nx, ny].incomingPaths.Add(passage);
        }
    }
    /// <summary>The game's fall-risk search is not stood in.</summary>
    protected void FindFallRiskOfCurrentTile() { }
}

public class MovementConnection
{
    public enum MovementType { Standard, ReachOverGap, ReachUp, DoubleReachUp, ReachDown, SemiDiagonalReach, DropToFloor, DropToClimb, DropToWater, ShortCut, NPCTransportation, RegionTransportation, BetweenRooms, OffScreenMovement, OffScreenUnallowed }
    public MovementType type;
    public WorldCoordinate startCoord, destinationCoord;
    public int distance;
    public MovementConnection(MovementType type, WorldCoordinate startCoord, WorldCoordinate destinationCoord, int distance)
    {
        this.type = type; this.startCoord = startCoord; this.destinationCoord = destinationCoord; this.distance = distance;
    }
}

public struct PathCost
{
    public enum Legality { Allowed, Unwanted, IllegalConnection, IllegalTile, SolidTile, Unallowed }
    public float resistance;
    public PathCost(float resistance, Legality legality) { this.resistance = resistance; }
}

public class ArtificialIntelligence
{
    public PathFinder pathFinder;
}

public class PathFinder
{
    public class PathingCell
    {
        public WorldCoordinate worldCoordinate;
        public bool reachable, possibleToGetBackFrom;
        public PathCost costToGoal;
        public PathCost heuristicValue;
        public int generation;
        public PathingCell(WorldCoordinate coord) { worldCoordinate = coord; }
    }

    public ArtificialIntelligence AI;
    public World world;
    public AbstractCreature creature;
    public Room realizedRoom;
    public PathingCell[,] CurrentRoomCells;
    public IntRect coveredArea;
    public bool visualize;

    public PathFinder(ArtificialIntelligence AI, World world, AbstractCreature creature) { this.AI = AI; this.world = world; this.creature = creature; }
    /// <summary>Maps the creature's room anew: one cell a tile (kept while the room is the same), reachable where the AI map is not solid.</summary>
    public void InitiAccessibilityMapping(WorldCoordinate origin, IntVector2[] accessibleTiles)
    {
        Room room = world.GetAbstractRoom(origin).realizedRoom;
        if (room != realizedRoom) CurrentRoomCells = new PathingCell[room.TileWidth, room.TileHeight];
        realizedRoom = room;
        coveredArea = new IntRect(0, 0, room.TileWidth - 1, room.TileHeight - 1);
        for (int x = 0; x < room.TileWidth; x++)
            for (int y = 0; y < room.TileHeight; y++)
            {
                if (CurrentRoomCells[x, y] == null) CurrentRoomCells[x, y] = new PathingCell(new WorldCoordinate(origin.room, x, y, -1));
                CurrentRoomCells[x, y].reachable = room.aimap.getAItile(x, y).acc != AItile.Accessibility.Solid;
            }
    }

    /// <summary>Costs a connection by its length.</summary>
    public PathCost CheckConnectionCost(PathingCell start, PathingCell goal, MovementConnection connection, bool followingPath) => On.PathFinder.CheckConnectionCost_((self, s, g, c, f) => new PathCost(c.distance, PathCost.Legality.Allowed), this, start, goal, connection, followingPath);
}

public class PathfindingVisualizer
{
    public Room room;
}

public class RoomRealizer
{
    public class RealizedRoomTracker
    {
        public AbstractRoom room;
        public RealizedRoomTracker(AbstractRoom room) { this.room = room; }
        /// <summary>How readily the realizer unloads this room (the highest goes first); the game's weighing is not stood in.</summary>
        public float DeletionFactor() => On.RoomRealizer.RealizedRoomTracker.DeletionFactor_((self) => 1f, this);
    }
}
