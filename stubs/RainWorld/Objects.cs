// Stand-in for Rain World's room objects: UpdatableAndDeletable, PhysicalObject, BodyChunk,
// Creature, Player, PlayerCarryableItem, Weapon, CosmeticSprite, GreenSparks, JokeRifle, Explosion,
// IDrawable, SharedPhysics, GraphicsModule and PlayerGraphics. Explosion.Update carries the IL shape
// that the mod's IL hook matches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RWCustom;
using UnityEngine;

public abstract class UpdatableAndDeletable
{
    public Room room;
    public bool evenUpdate;
    bool slatedForDeletion;
    /// <summary>
    /// In the game, slatedForDeletetion is a public field that any code may assign. Here it is
    /// read-only, and only Destroy sets it.
    /// </summary>
    public bool slatedForDeletetion => slatedForDeletion;
    public virtual void Update(bool eu) { evenUpdate = eu; }
    public virtual void Destroy() { slatedForDeletion = true; }
}

public interface IDrawable
{
    void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam);
    void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos);
    void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette);
    void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner);
}

public static class SharedPhysics
{
    public interface IProjectileTracer
    {
        bool HitThisObject(PhysicalObject obj);
        bool HitThisChunk(BodyChunk chunk);
    }
}

public class BodyChunk
{
    public PhysicalObject owner;
    public Vector2 pos, lastPos, lastLastPos, vel;
    public float rad;
    public bool collideWithObjects = true;
    /// <summary>
    /// The index and mass arguments are dropped here, whereas the game's BodyChunk keeps both as
    /// fields.
    /// </summary>
    public BodyChunk(PhysicalObject owner, int index, Vector2 pos, float rad, float mass)
    {
        this.owner = owner; this.pos = pos; lastPos = pos; lastLastPos = pos; this.rad = rad;
    }
    /// <summary>Moves by the velocity; the game's terrain and gravity physics are not stood in.</summary>
    public void Update()
    {
        lastLastPos = lastPos;
        lastPos = pos;
        pos += vel;
    }
}

public abstract class PhysicalObject : UpdatableAndDeletable
{
    public class BodyChunkConnection { public BodyChunk chunk1, chunk2; }

    public AbstractPhysicalObject abstractPhysicalObject;
    public BodyChunk[] bodyChunks { get; set; }
    public BodyChunkConnection[] bodyChunkConnections { get; set; }
    public List<Creature.Grasp> grabbedBy = new List<Creature.Grasp>();
    public GraphicsModule graphicsModule { get; protected set; }
    public float airFriction { get; set; }
    public float gravity { get; set; }
    public float waterFriction { get; set; }
    public float buoyancy { get; set; }
    public float bounce, surfaceFriction;
    public int collisionLayer;

    protected PhysicalObject(AbstractPhysicalObject abstractPhysicalObject) { this.abstractPhysicalObject = abstractPhysicalObject; }
    public BodyChunk firstChunk => bodyChunks[0];

    public virtual void PlaceInRoom(Room placeRoom) => placeRoom.AddObject(this);

    public override void Update(bool eu)
    {
        base.Update(eu);
        // A held object moves with the hand that holds it.
        if (grabbedBy.Count > 0) firstChunk.pos = grabbedBy[0].grabber.firstChunk.pos;
        else foreach (BodyChunk chunk in bodyChunks) chunk.Update();
        graphicsModule?.Update();
    }

    public virtual void Grabbed(Creature.Grasp grasp) => grabbedBy.Add(grasp);
    public virtual void HitByExplosion(float hitFac, Explosion explosion, int hitChunk) { }
    public void GraphicsModuleUpdated(bool actuallyViewed, bool eu) { }

    public override void Destroy()
    {
        base.Destroy();
        abstractPhysicalObject?.Destroy();
    }
}

public abstract class Creature : PhysicalObject
{
    public class Grasp
    {
        public Creature grabber;
        public PhysicalObject grabbed;
        public Grasp(Creature grabber, PhysicalObject grabbed, int graspUsed) { this.grabber = grabber; this.grabbed = grabbed; }
    }

    public Grasp[] grasps { get; protected set; }
    protected Creature(AbstractCreature abstractCreature, World world) : base(abstractCreature) { grasps = new Grasp[2]; }
    public AbstractCreature abstractCreature => abstractPhysicalObject as AbstractCreature;

    public void SpitOutOfShortCut(IntVector2 pos, Room newRoom, bool spitOutAllSticks)
    {
        foreach (BodyChunk chunk in bodyChunks) { chunk.pos = newRoom.MiddleOfTile(pos); chunk.lastPos = chunk.pos; chunk.vel = Vector2.zero; }
        newRoom.AddObject(this);
    }
}

public class Player : Creature
{
    public enum ObjectGrabability { CantGrab, OneHand, BigOneHand, TwoHands, Drag }

    public struct InputPackage
    {
        public int x, y;
        public bool thrw, pckp;
    }

    public InputPackage[] input = new InputPackage[10];
    public Vector2? feetStuckPos;

    public Player(AbstractCreature abstractCreature, World world) : base(abstractCreature, world)
    {
        bodyChunks = new[] { new BodyChunk(this, 0, Vector2.zero, 9f, 0.35f), new BodyChunk(this, 1, Vector2.zero, 8f, 0.35f) };
        bodyChunkConnections = new[] { new BodyChunkConnection { chunk1 = bodyChunks[0], chunk2 = bodyChunks[1] } };
        collisionLayer = 1;
        graphicsModule = new PlayerGraphics(this);
    }

    public override void PlaceInRoom(Room placeRoom)
    {
        base.PlaceInRoom(placeRoom);
        bodyChunks[0].pos = placeRoom.MiddleOfTile(abstractPhysicalObject.pos);
        bodyChunks[1].pos = bodyChunks[0].pos - new Vector2(0f, 17f);
    }

    /// <summary>Reads the keyboard: arrows walk and aim, z picks up, x throws.</summary>
    public override void Update(bool eu)
    {
        for (int i = input.Length - 1; i > 0; i--) input[i] = input[i - 1];
        input[0] = new InputPackage
        {
            x = (Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0),
            y = (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0),
            pckp = Input.GetKey(KeyCode.Z),
            thrw = Input.GetKey(KeyCode.X)
        };
        // Walking only: the arrows set the horizontal speed; the game's movement is not stood in.
        foreach (BodyChunk chunk in bodyChunks) chunk.vel.x = input[0].x * 4f;
        base.Update(eu);
        GrabUpdate(eu);
        if (input[0].thrw && !input[1].thrw) ThrowObject(0, eu);
    }

    /// <summary>Pickup takes the nearest object within reach into the first hand.</summary>
    public void GrabUpdate(bool eu)
    {
        if (!input[0].pckp || input[1].pckp || grasps[0] != null) return;
        foreach (PhysicalObject obj in room.physicalObjects[2])
        {
            if (obj.grabbedBy.Count == 0 && Custom.DistLess(obj.firstChunk.pos, firstChunk.pos, 40f) && Grabability(obj) != ObjectGrabability.CantGrab)
            {
                grasps[0] = new Grasp(this, obj, 0);
                obj.Grabbed(grasps[0]);
                return;
            }
        }
    }

    /// <summary>
    /// Every PlayerCarryableItem counts as one-handed and everything else as ungrabbable. This is a
    /// far narrower rule than the game's, where the player can also grab or drag creatures.
    /// </summary>
    public ObjectGrabability Grabability(PhysicalObject obj) => On.Player.Grabability_((self, o) => o is PlayerCarryableItem ? ObjectGrabability.OneHand : ObjectGrabability.CantGrab, this, obj);

    /// <summary>Lets go of the held object and sends it the way the player faces.</summary>
    public void ThrowObject(int grasp, bool eu) => On.Player.ThrowObject_((self, g, e) => self.ThrowObjectBody(g), this, grasp, eu);

    void ThrowObjectBody(int grasp)
    {
        PhysicalObject thrown = grasps[grasp].grabbed;
        thrown.grabbedBy.Remove(grasps[grasp]);
        grasps[grasp] = null;
        // With no horizontal input the throw always goes right, whichever way the player last
        // moved. It is a flat push of 20 along x, not the game's weapon throw.
        thrown.firstChunk.vel = new Vector2(input[0].x == 0 ? 1f : input[0].x, 0f) * 20f;
    }
}

public abstract class PlayerCarryableItem : PhysicalObject
{
    protected PlayerCarryableItem(AbstractPhysicalObject abstractPhysicalObject) : base(abstractPhysicalObject) { collisionLayer = 2; }
}

public class JokeRifle : PlayerCarryableItem
{
    public JokeRifle(AbstractPhysicalObject abstractPhysicalObject) : base(abstractPhysicalObject) { }
}

public abstract class Weapon : PlayerCarryableItem, IDrawable, SharedPhysics.IProjectileTracer
{
    public Vector2 rotation, lastRotation;
    public Vector2? setRotation;
    public IntVector2 throwDir;

    protected Weapon(AbstractPhysicalObject abstractPhysicalObject, World world) : base(abstractPhysicalObject) { }

    public override void Update(bool eu)
    {
        lastRotation = rotation;
        if (setRotation.HasValue) { rotation = setRotation.Value; setRotation = null; }
        base.Update(eu);
    }
    public override void PlaceInRoom(Room placeRoom) => base.PlaceInRoom(placeRoom);
    public override void Grabbed(Creature.Grasp grasp) => base.Grabbed(grasp);
    public virtual bool HitThisObject(PhysicalObject obj) => false;
    public virtual bool HitThisChunk(BodyChunk chunk) => false;
    public virtual void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam) { }
    public virtual void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos) { }
    public virtual void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette) { }
    public virtual void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner) { }
}

public abstract class CosmeticSprite : UpdatableAndDeletable, IDrawable
{
    public Vector2 pos, lastPos, vel;
    public override void Update(bool eu)
    {
        lastPos = pos;
        pos += vel;
        base.Update(eu);
    }
    public virtual void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam) { }
    public virtual void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos) { }
    public virtual void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette) { }
    public virtual void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner) { }
}

public class GreenSparks
{
    public class GreenSpark : CosmeticSprite
    {
        public Color col;
        public Vector2 dir, lastLastPos;
        public float lifeTime = 20f, depth;
        public GreenSpark(Vector2 pos) { this.pos = pos; lastPos = pos; lastLastPos = pos; }
        /// <summary>A spark is one sprite at its position, in its colour.</summary>
        public override void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam) => sLeaser.sprites = new[] { new FSprite("pixel") };
        public override void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos)
        {
            sLeaser.sprites[0].x = pos.x - camPos.x;
            sLeaser.sprites[0].y = pos.y - camPos.y;
            sLeaser.sprites[0].color = col;
            if (slatedForDeletetion) sLeaser.CleanSpritesAndRemove();
        }
        public override void Update(bool eu)
        {
            lastLastPos = lastPos;
            base.Update(eu);
        }
    }
}

/// <summary>An explosion pushes and hits every object in its room within its radius, once.</summary>
public class Explosion : UpdatableAndDeletable
{
    public Vector2 pos;
    public float rad, force;
    /// <summary>
    /// The game's Explosion constructor takes many more arguments, such as the source object,
    /// lifetime, damage and stun. This stub keeps only room, position, radius and force.
    /// </summary>
    public Explosion(Room room, Vector2 pos, float rad, float force) { this.room = room; this.pos = pos; this.rad = rad; this.force = force; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update(bool eu)
    {
        base.Update(eu);
        Vector2 center = pos;
        float radius = rad;
        for (int j = 0; j < room.physicalObjects.Length; j++)
        {
            for (int k = 0; k < room.physicalObjects[j].Count; k++)
            {
                if (room.physicalObjects[j][k].slatedForDeletetion)
                    continue;
                PhysicalObject obj = room.physicalObjects[j][k];
                if (Custom.DistLess(obj.firstChunk.pos, center, radius))
                {
                    obj.firstChunk.vel += (obj.firstChunk.pos - center).normalized * force;
                    obj.HitByExplosion(force, this, 0);
                }
            }
        }
        // The explosion is destroyed after its first update. The game's explosions last for the
        // number of frames given by their lifetime.
        Destroy();
    }
}

public class GraphicsModule : IDrawable
{
    public class BodyPart { public Vector2 pos, lastPos, vel; }

    public PhysicalObject owner;
    public BodyPart[] bodyParts;
    public GraphicsModule(PhysicalObject ow, bool internalContainers) { owner = ow; }
    public virtual void Update() { }
    public virtual void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam) { }
    public virtual void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos) { }
    public virtual void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette) { }
    public virtual void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner) { }
}

public class PlayerGraphics : GraphicsModule
{
    public Vector2[,] drawPositions = new Vector2[2, 2];
    public PlayerGraphics(PhysicalObject ow) : base(ow, false) { bodyParts = new BodyPart[0]; }
    /// <summary>The game draws the player with a dozen sprites; the stand-in's are plain pixels.</summary>
    public override void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam)
    {
        sLeaser.sprites = new FSprite[12];
        for (int i = 0; i < sLeaser.sprites.Length; i++) sLeaser.sprites[i] = new FSprite("pixel");
    }
}
