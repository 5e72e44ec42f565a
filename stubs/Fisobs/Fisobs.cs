// Stand-in for the Fisobs library (custom items for Rain World): Content.Register, Fisob, Icon,
// SandboxUnlock, SandboxPerformanceCost and EntitySaveData. A registered fisob's object type parses
// through the game's SaveState.AbstractPhysicalObjectFromString, a sandbox icon of it spawns through
// SandboxGameSession.SpawnEntity with its unlock, and its resources load at mods-init.
using System;
using System.Collections.Generic;
using System.Linq;
using Fisobs.Sandbox;
using UnityEngine;

namespace Fisobs.Core
{
    public interface IContent { }

    public abstract class Icon
    {
        public abstract int Data(AbstractPhysicalObject apo);
        public abstract Color SpriteColor(int data);
        public abstract string SpriteName(int data);
    }

    /// <summary>A saved object: ID&lt;oA&gt;type&lt;oA&gt;room.x.y.node, then its own data.</summary>
    public readonly struct EntitySaveData
    {
        public readonly string Type;
        public readonly EntityID ID;
        public readonly WorldCoordinate Pos;
        /// <summary>
        /// The customData argument is dropped here; Fisobs keeps it in the struct as CustomData.
        /// </summary>
        public EntitySaveData(string type, EntityID id, WorldCoordinate pos, string customData) { Type = type; ID = id; Pos = pos; }

        public static EntitySaveData? FromString(string objString)
        {
            string[] parts = objString.Split(new[] { "<oA>" }, StringSplitOptions.None);
            if (parts.Length < 3) return null;
            int[] id = parts[0].Split('.').Skip(1).Select(int.Parse).ToArray();
            int[] pos = parts[2].Split('.').Select(int.Parse).ToArray();
            return new EntitySaveData(parts[1], new EntityID(id[0], id[1]), new WorldCoordinate(pos[0], pos[1], pos[2], pos[3]), parts.Length > 3 ? parts[3] : "");
        }
    }

    public static class Content
    {
        static readonly List<IContent> registered = new List<IContent>();
        public static IReadOnlyList<IContent> Registered => registered;

        public static void Register(params IContent[] content)
        {
            foreach (IContent c in content)
            {
                registered.Add(c);
                if (c is Items.Fisob fisob)
                {
                    On.SaveState.AbstractPhysicalObjectFromString += (orig, world, objString) =>
                    {
                        EntitySaveData? data = EntitySaveData.FromString(objString);
                        return data?.Type == fisob.Type.value ? fisob.Parse(world, data.Value, null) : orig(world, objString);
                    };
                    On.RainWorld.OnModsInit += (orig, self) => { orig(self); fisob.LoadResources(self); };
                    // A sandbox icon of the fisob's type is parsed with its unlock and realized in the arena's room.
                    On.SandboxGameSession.SpawnEntity += (orig, self, placed) =>
                    {
                        if (placed.itemType != fisob.Type) { orig(self, placed); return; }
                        AbstractRoom room = self.game.world.abstractRooms[0];
                        Room realized = room.realizedRoom;
                        var tile = realized.GetTilePosition(placed.pos);
                        AbstractPhysicalObject apo = fisob.Parse(self.game.world, new EntitySaveData(fisob.Type.value, placed.ID, new WorldCoordinate(room.index, tile.x, tile.y, -1), ""), fisob.SandboxUnlocks.FirstOrDefault(u => u.Data == placed.intData));
                        room.AddEntity(apo);
                        apo.RealizeInRoom();
                    };
                }
            }
        }
    }
}

namespace Fisobs.Sandbox
{
    public sealed class SandboxUnlock
    {
        public MultiplayerUnlocks.SandboxUnlockID Type;
        public int Data;
        /// <summary>
        /// The parent unlock is ignored here, unlike Fisobs, which keeps it as Parent.
        /// </summary>
        public SandboxUnlock(MultiplayerUnlocks.SandboxUnlockID type, MultiplayerUnlocks.SandboxUnlockID parent, int data) { Type = type; Data = data; }
    }

    public readonly struct SandboxPerformanceCost
    {
        /// <summary>
        /// Both costs are discarded here, where Fisobs stores them as Linear and Exponential.
        /// </summary>
        public SandboxPerformanceCost(float linear, float exponential) { }
    }
}

namespace Fisobs.Items
{
    using Fisobs.Core;

    public abstract class Fisob : IContent
    {
        readonly List<SandboxUnlock> sandboxUnlocks = new List<SandboxUnlock>();
        protected Fisob(AbstractPhysicalObject.AbstractObjectType type) { Type = type; }
        public AbstractPhysicalObject.AbstractObjectType Type { get; }
        public Icon Icon { get; set; }
        public SandboxPerformanceCost SandboxPerformanceCost { get; set; }
        public IReadOnlyList<SandboxUnlock> SandboxUnlocks => sandboxUnlocks;
        public abstract AbstractPhysicalObject Parse(World world, EntitySaveData saveData, SandboxUnlock unlock);
        public virtual void LoadResources(RainWorld rainWorld) { }
        public void RegisterUnlock(MultiplayerUnlocks.SandboxUnlockID type, MultiplayerUnlocks.SandboxUnlockID parent = null, int data = 0) => sandboxUnlocks.Add(new SandboxUnlock(type, parent, data));
    }
}

namespace Fisobs.Properties { internal static class PropertiesNamespace { } }
namespace Fisobs.Json { internal static class JsonNamespace { } }
