/*
 * Registers two Fisobs item types, the placeable portal and the portal gun, each with its own
 * sandbox icon and unlocks. PortalGun reads the holding player's input each update to aim, fire a
 * PortalProjectile and switch colour. AddPortal fills one of two colour slots with a new realized
 * portal and replaces any older one. Once both slots are filled, LinkSister pairs the portals and
 * rebuilds terrain, AI tile maps and pathfinding for their rooms. PortalGraphics redraws an
 * object's sprites in the sister portal's room, offset by the distance between the portals and
 * then rotated and mirrored about the sister portal. The code shares state through Mod.ColorArray,
 * Mod.stayRealized and the ModOptions pair lists.
 */
using Fisobs.Core;
using Fisobs.Items;
using Fisobs.Sandbox;
using Fisobs.Properties;
using Menu.Remix.MixedUI;
using MoreSlugcats;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RWCustom;
using static Mono.Cecil.Cil.OpCodes;
using MonoMod.Utils;

namespace PortalGun;

/// <summary>
/// Sandbox portal type: each pair index i gets two unlocks with data 2i and 2i+1, and Parse decodes
/// that number into the pair's size and its primary or secondary colour.
/// </summary>
internal class PortalFisob : Fisob
{
    // create AbstractObjectType for Portal and assign to fisob
    public static readonly AbstractPhysicalObject.AbstractObjectType Portal = new("Portal", true);
    /// <summary>
    /// Holds unlock IDs in registration order (SandboxPortal0, SandboxPortalPair0, SandboxPortal1,
    /// ...); it is static, so every PortalFisob constructed appends another full set.
    /// </summary>
    public static readonly List<MultiplayerUnlocks.SandboxUnlockID> SandboxPortalsList = new List<MultiplayerUnlocks.SandboxUnlockID>();


    public PortalFisob() : base(Portal)
    {
        Icon = new PortalIcon();
        SandboxPerformanceCost = new(0.35f, 0f);
        
        // Register unlocks

        for(int i = 0; i < ModOptions.sandboxPortalPairsCount; i++)
        {
            // Example: with i = 1 this registers SandboxPortal1 with data 2, then
            // SandboxPortalPair1 with data 3.
            MultiplayerUnlocks.SandboxUnlockID portalUnlock = new("SandboxPortal" + i, true);
            SandboxPortalsList.Add(portalUnlock);
            RegisterUnlock(portalUnlock, null, i * 2);
            portalUnlock = new("SandboxPortalPair" + i, true);
            SandboxPortalsList.Add(portalUnlock);
            RegisterUnlock(portalUnlock, null, i * 2 + 1);
        }
    }
    public static PlacedObject.Type AbstractPortal = new("AbstractPortal", true);

    
    public override AbstractPhysicalObject Parse(World world, EntitySaveData entitySaveData, SandboxUnlock unlock)
    {
        // These defaults (green, zero vectors, false) are what Parse returns when no sandbox
        // unlock is given.
        AbstractPortal portal = new(world, Portal, null, entitySaveData.Pos, entitySaveData.ID, Color.green, Vector2.zero, Vector2.zero, false);

        // search unlocks, setting size, color, facing, and linking!
        if (unlock is SandboxUnlock singleUnlock && unlock != null)
        {
            // data / 2 selects the pair and data % 2 selects which side. Example: data 5 gives
            // pair 2 and, because it is odd, that pair's secondary colour.
            portal.data = singleUnlock.Data;
            portal.size = ModOptions.portalPairSizes[portal.data / 2].Value;
            portal.color = Color.blue;
            if (portal.data % 2 == 0)
            {
                portal.color = ModOptions.portalPairColor[portal.data / 2].Value;
            }
            else
            {
                portal.color = ModOptions.portalPairColorSecondary[portal.data / 2].Value;
            }
            // Linking runs only after size and colour are set, and only for unlock-created
            // portals.
            portal.FindLinkSandbox();
        }

        return portal;
    }

    public override void LoadResources(RainWorld rainWorld)
    {
        // Each image is loaded in its own try, so a failure on the first still lets the second
        // load; failures are only logged.
        try { Futile.atlasManager.LoadImage("assets\\portal"); }
        catch { Mod.Logger.LogDebug("failed to load image portal"); }
        try { Futile.atlasManager.LoadImage("assets\\Symbol_Singularity2"); }
        catch { Mod.Logger.LogDebug("failed to load alternate symbol"); }
    }
}
/// <summary>
/// Drawable placed in the sister portal's room that redraws either the first entry of
/// GraphicsModules or, when that list is empty, the alternate drawable. It shifts the drawing by
/// the portals' separation and then rotates and mirrors it about the sister portal.
/// </summary>
internal class PortalGraphics : GraphicsModule
{
    public IDrawable alternate { get; set; }
    public bool deleting = false;
    public List<GraphicsModule> GraphicsModules = new List<GraphicsModule>();
    /// <summary>
    /// xMult and yMult are +1 or -1 mirror factors about the sister portal's x and y; rotate is an
    /// angle in degrees added to every sprite.
    /// </summary>
    public int xMult = 1;
    public int yMult = 1;
    public float rotate = 0;
    /// <summary>
    /// Sprites listed here skip the generic x or y scaling in DrawSprites, either because they are
    /// set directly or because a sign flip was detected.
    /// </summary>
    public List<FSprite> noScaleX = new();
    public List<FSprite> noScaleY = new();
    /// <summary>
    /// Each sprite's scale from the previous frame, compared on the next frame to catch scales that
    /// have gone non-positive.
    /// </summary>
    public Dictionary<FSprite, float> prevScaleX = new();
    public Dictionary<FSprite, float> prevScaleY = new();

    public PortalGraphics(PhysicalObject ow, bool internalContainers) : base(ow, internalContainers)
    {
    }

    public override void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette)
    {
        if (GraphicsModules.Count != 0)
        {
            GraphicsModules[0].ApplyPalette(sLeaser, rCam, palette);
        }
        else if (alternate != null)
        {
            alternate.ApplyPalette(sLeaser, rCam, palette);
        }
    }

    public override void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner)
    {
        if (GraphicsModules.Count != 0)
        {
            GraphicsModules[0].AddToContainer(sLeaser, rCam, newContatiner);
        }
        else if (alternate != null)
        {
            alternate.AddToContainer(sLeaser, rCam, newContatiner);
        }
    }

    /// <summary>
    /// The player's sprites 5 and 6 are kept out of x scaling, and sprite 4 out of y scaling,
    /// because DrawSprites assigns those scales directly. Sprite 0 of a JokeRifle or PortalGun is
    /// kept out of x scaling.
    /// </summary>
    public override void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam)
    {
        if (GraphicsModules.Count != 0)
        {
            GraphicsModules[0].InitiateSprites(sLeaser, rCam);
            if (GraphicsModules[0] is PlayerGraphics)
            {
                noScaleX.Add(sLeaser.sprites[5]);
                noScaleX.Add(sLeaser.sprites[6]);
                noScaleY.Add(sLeaser.sprites[4]);
            }
        }
        else if (alternate != null)
        {
            alternate.InitiateSprites(sLeaser, rCam);
            if((alternate is JokeRifle || alternate is PortalGun))
            {
                noScaleX.Add(sLeaser.sprites[0]);
            }
        }
    }

    public override void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos)
    {
        // Requires the owner to be a Portal that has a sisterPortal. Only cameras viewing the
        // sister's room draw anything here.
        if(rCam.room != (owner as Portal).sisterPortal.room)
        {
            Mod.Logger.LogDebug("you flippin messed it up");
            return;
        }
        if (GraphicsModules.Count != 0)
        {
            // Shifting camPos by (owner pos - sister pos) moves the drawing across. Example: owner
            // portal at x 100 and sister at x 400 gives an offset of -300, so a sprite at world x
            // 110 lands at screen position 410 - camPos.x, ten pixels past the sister.
            GraphicsModules[0].owner.graphicsModule.DrawSprites(sLeaser, rCam, timeStacker, camPos + (owner.firstChunk.pos - (owner as Portal).sisterPortal.firstChunk.pos));
        }
        // This is a separate if, not else-if, so both a module and an alternate are drawn when
        // both exist.
        if (alternate != null)
        {
            // The extra (10, 0) taken off camPos moves the alternate's sprites a further 10 pixels
            // right.
            alternate.DrawSprites(sLeaser, rCam, timeStacker, camPos + (owner.firstChunk.pos - (owner as Portal).sisterPortal.firstChunk.pos - new Vector2(10f, 0f)));
        }

        // The transform runs unless xMult is 1, rotate is 0 and yMult is 1 at the same time.
        if (!(xMult == 1 && rotate == 0) || yMult != 1)
        {
            if(GraphicsModules.Count != 0 && GraphicsModules[0] is PlayerGraphics)
            {

                // i couldn't come up with an elegant way to scale the player so we hackily do it like this
                sLeaser.sprites[5].scaleX = xMult;
                // These are the sprites excluded in InitiateSprites. Sprite 4 gets the opposite
                // sign of yMult.
                sLeaser.sprites[6].scaleX = xMult;
                sLeaser.sprites[4].scaleY = -yMult;

                foreach (FSprite sprite in sLeaser.sprites)
                {
                    if (sprite is not TriangleMesh)
                    {
                        // World position is captured before scaling so that rotation and mirroring
                        // start from the untouched placement.
                        Vector2 pos = new Vector2(sprite.x + camPos.x, sprite.y + camPos.y);
                        if (!noScaleX.Contains(sprite))
                        {
                            // In the player branch scaling pivots on Vector2.zero, while the other
                            // branch pivots on the owner portal's position.
                            sprite.ScaleAroundPointRelative(Vector2.zero, xMult, 1);
                        }
                        if (!noScaleY.Contains(sprite))
                        {
                            sprite.ScaleAroundPointRelative(Vector2.zero, 1, yMult);
                        }

                        // The sister portal's position is the pivot and rotate is the angle, both
                        // passed to Portal.rotateVector.
                        pos = Portal.rotateVector((owner as Portal).sisterPortal.firstChunk.pos, pos, rotate);

                        sprite.x = pos.x - camPos.x;
                        sprite.y = pos.y - camPos.y;
                        sprite.rotation += rotate;

                        // mirror horizontally when reflecting horizontally, vertically, or both
                        pos = new Vector2(sprite.x + camPos.x, sprite.y + camPos.y);
                        // Mirror formula: axis - (axis - x) * xMult. Example: axis 400, x 410,
                        // xMult -1 gives 390, while xMult 1 leaves 410. Rotation mirrors the same
                        // way about 180 degrees: 30 becomes 330 when xMult is -1.
                        sprite.x = (owner as Portal).sisterPortal.firstChunk.pos.x - ((owner as Portal).sisterPortal.firstChunk.pos.x - pos.x) * xMult - camPos.x;
                        sprite.rotation = 180f - (180f - sprite.rotation) * xMult;
                        sprite.y = (owner as Portal).sisterPortal.firstChunk.pos.y - ((owner as Portal).sisterPortal.firstChunk.pos.y - pos.y) * yMult - camPos.y;
                        // Rotation about 90 degrees for the vertical mirror. Example: 30 becomes
                        // 150 when yMult is -1.
                        sprite.rotation = 90f - (90f - sprite.rotation) * yMult;
                    }
                    else
                    {
                        TriangleMesh mesh = sprite as TriangleMesh;
                        // Mesh vertices are in screen space, so camPos is added to get world
                        // coordinates, the same rotate and mirror steps are applied, and camPos is
                        // taken off again.
                        for (int j = 0; j < mesh.vertices.Length; j++)
                        {
                            mesh.vertices[j] = Portal.rotateVector((owner as Portal).sisterPortal.firstChunk.pos, mesh.vertices[j] + camPos, rotate) - camPos;
                            mesh.vertices[j].x = (owner as Portal).sisterPortal.firstChunk.pos.x - ((owner as Portal).sisterPortal.firstChunk.pos.x - (mesh.vertices[j].x + camPos.x)) * xMult - camPos.x;
                            mesh.vertices[j].y = (owner as Portal).sisterPortal.firstChunk.pos.y - ((owner as Portal).sisterPortal.firstChunk.pos.y - (mesh.vertices[j].y + camPos.y)) * yMult - camPos.y;
                        }
                    }
                    
                }
            }
            else
            {
                foreach (FSprite sprite in sLeaser.sprites)
                {
                    if (sprite is not TriangleMesh)
                    {
                        Vector2 pos = new Vector2(sprite.x + camPos.x, sprite.y + camPos.y);
                        if (!noScaleX.Contains(sprite))
                        {
                            // Outside the player branch, sprites scale about the owner portal's
                            // position.
                            sprite.ScaleAroundPointRelative(owner.firstChunk.pos, xMult, 1);
                        }
                        // If a sprite's scale is non-positive now or was last frame, the same
                        // scaling is applied again and the sprite joins noScaleX, so it is never
                        // x-scaled here afterwards.
                        if(prevScaleX.Keys.Contains(sprite) && !noScaleX.Contains(sprite) && (sprite.scaleX <= 0 || prevScaleX[sprite] <= 0))
                        {
                            sprite.ScaleAroundPointRelative(owner.firstChunk.pos, xMult, 1);
                            noScaleX.Add(sprite);
                        }
                        if (!noScaleY.Contains(sprite))
                        {
                            sprite.ScaleAroundPointRelative(owner.firstChunk.pos, 1, yMult);
                        }
                        // Same check for the y axis, adding the sprite to noScaleY.
                        if (prevScaleY.Keys.Contains(sprite) && !noScaleY.Contains(sprite) && (sprite.scaleY <= 0 || prevScaleY[sprite] <= 0))
                        {
                            sprite.ScaleAroundPointRelative(owner.firstChunk.pos, 1, yMult);
                            noScaleY.Add(sprite);
                        }
                        

                        pos = Portal.rotateVector((owner as Portal).sisterPortal.firstChunk.pos, pos, rotate);

                        sprite.x = pos.x - camPos.x;
                        sprite.y = pos.y - camPos.y;
                        sprite.rotation += rotate;

                        // mirror horizontally when reflecting horizontally, vertically, or both
                        pos = new Vector2(sprite.x + camPos.x, sprite.y + camPos.y);
                        sprite.x = (owner as Portal).sisterPortal.firstChunk.pos.x - ((owner as Portal).sisterPortal.firstChunk.pos.x - pos.x) * xMult - camPos.x;
                        sprite.rotation = 180f - (180f - sprite.rotation) * xMult;
                        sprite.y = (owner as Portal).sisterPortal.firstChunk.pos.y - ((owner as Portal).sisterPortal.firstChunk.pos.y - pos.y) * yMult - camPos.y;
                        sprite.rotation = 90f - (90f - sprite.rotation) * yMult;

                        // scales stop sometimes without this here
                        if (!prevScaleX.Keys.Contains(sprite))
                        {
                            prevScaleX.Add(sprite, sprite.scaleX);
                        }
                        else
                        {
                            prevScaleX[sprite] = sprite.scaleX;
                        }
                        if (!prevScaleY.Keys.Contains(sprite))
                        {
                            prevScaleY.Add(sprite, sprite.scaleY);
                        }
                        else
                        {
                            prevScaleY[sprite] = sprite.scaleY;
                        }
                    }
                    else
                    {
                        TriangleMesh mesh = sprite as TriangleMesh;
                        for (int j = 0; j < mesh.vertices.Length; j++)
                        {
                            mesh.vertices[j] = Portal.rotateVector((owner as Portal).sisterPortal.firstChunk.pos, mesh.vertices[j] + camPos, rotate) - camPos;
                            mesh.vertices[j].x = (owner as Portal).sisterPortal.firstChunk.pos.x - ((owner as Portal).sisterPortal.firstChunk.pos.x - (mesh.vertices[j].x + camPos.x)) * xMult - camPos.x;
                            mesh.vertices[j].y = (owner as Portal).sisterPortal.firstChunk.pos.y - ((owner as Portal).sisterPortal.firstChunk.pos.y - (mesh.vertices[j].y + camPos.y)) * yMult - camPos.y;
                        }
                    }
                }
            }
        }
        // deleting is set by Disappear, so sprites are cleaned up on the first draw after it.
        if (deleting)
        {
            sLeaser.CleanSpritesAndRemove();
        }
    }

    /// <summary>
    /// Gives the alternate cast to PhysicalObject when alternate is set, otherwise the first
    /// module's owner, otherwise null. The cast yields null if the alternate is not a
    /// PhysicalObject.
    /// </summary>
    public PhysicalObject thing => alternate != null ? alternate as PhysicalObject : GraphicsModules.Count > 0 ? GraphicsModules[0].owner : null;

    /// <summary>
    /// Each call also runs Load, which registers this drawable in the sister's room and with its
    /// cameras again.
    /// </summary>
    public void AddItemToList(GraphicsModule gMod)
    {
        GraphicsModules.Add(gMod);
        Load();
    }

    public void Load()
    {
        (owner as Portal).sisterPortal.room.drawableObjects.Add(this);
        // Only cameras currently showing the sister's room are asked to create sprites for this
        // drawable.
        for (int i = 0; i < owner.room.game.cameras.Length; i++)
        {
            if (owner.room.game.cameras[i].room == (owner as Portal).sisterPortal.room)
            {
                owner.room.game.cameras[i].NewObjectInRoom(this);
            }
        }

        // Standard
        if ((owner as Portal).facing.x - (owner as Portal).facing.x == 0)
        {
            // normal. it bugs out if it isnt for some reason
            xMult = 1;
        }
        else
        {
            // mirror horizontally
            xMult = -1;
        }
    }

    /// <summary>
    /// Removing one module still runs the full Disappear, even if other modules remain in the list.
    /// </summary>
    public void Disappear(GraphicsModule gMod)
    {
        GraphicsModules.Remove(gMod);
        Disappear();
    }

    /// <summary>
    /// This unregisters from the sister room's drawables and clears alternate. The sprites
    /// themselves are removed by the next DrawSprites call.
    /// </summary>
    public void Disappear()
    {
        (owner as Portal).sisterPortal.room.drawableObjects.Remove(this);
        deleting = true;
        alternate = null;
    }

    /// <summary>
    /// Reflects x across the vertical line at axisX. Example: x 3 with axis 5 gives 7.
    /// </summary>
    public static float FlipPoint(float x, float axisX)
    {
        return axisX + (axisX - x);
    }
}
/// <summary>
/// Hand-held weapon with two portal slots. The alternator flag picks the slot and colour: true
/// means index 0 and colorArray[0], false means index 1 and colorArray[1].
/// </summary>
internal class PortalGun : Weapon
{
    /// <summary>
    /// Set by AimHandle each update. The length is at most 1 while a player holds the gun;
    /// otherwise it is (1, 1).
    /// </summary>
    public Vector2 aimDir;
    public bool alternator { get; private set; }
    public Portal[] portals = new Portal[2];
    /// <summary>
    /// These flags are set after a shot or a switch and cleared when the button is released. This
    /// makes each press act only once.
    /// </summary>
    private bool beenUsed;
    private bool beenSwapped;
    public Color[] colorArray;

    public DynamicSoundLoop soundLoop;

    public PortalGun(AbstractPhysicalObject abstractPhysicalObject) : base(abstractPhysicalObject, abstractPhysicalObject.world)
    {
        bodyChunks = new BodyChunk[]
        {
            new BodyChunk(this, 0, new Vector2(0f, 0f), 5f, 0.07f),
        };
        aimDir = new Vector2(1f, 1f);

        bodyChunkConnections = new PhysicalObject.BodyChunkConnection[0];
        airFriction = 0.999f;
        gravity = 0.9f;
        bounce = 0.4f;
        surfaceFriction = 0.4f;
        collisionLayer = 2;
        waterFriction = 0.98f;
        buoyancy = 0.4f;

        // assigning variables idc what this is
        this.abstractPhysicalObject = abstractPhysicalObject;
        beenUsed = false;
        alternator = false;

        // making sound loop
        soundLoop = new ChunkDynamicSoundLoop(base.firstChunk);
        soundLoop.sound = Sounds.portalgun_loop;

        // decide gun's colors
        Color[] colorM = { Color.red, Color.blue };
        // Each gun already alive shifts both colours, so guns placed at the same time differ. A
        // channel that passes 1 has 1 taken off, wrapping it into range.
        for (int i = Mod.ColorArray.Keys.Count; i > 0; i--)
        {
            // Example: with one gun already registered, red becomes (1, 0.2, 0.7) and blue becomes
            // (0.2, 0.7, 1). With two guns, red becomes (1, 0.4, 0.4) after wrapping.
            colorM[0].b += 0.7f; colorM[0].g += 0.2f;
            colorM[1].r += 0.2f; colorM[1].g += 0.7f;
            if (colorM[0].b > 1) colorM[0].b--;
            if (colorM[0].g > 1) colorM[0].g--;
            if (colorM[1].r > 1) colorM[1].r--;
            if (colorM[1].g > 1) colorM[1].g--;
        }

        colorArray = new Color[] { colorM[0], colorM[1] };
        // The number of entries in Mod.ColorArray sets the next gun's shift, and Destroy removes
        // this entry.
        Mod.ColorArray.Add(this, colorArray);
    }

    public override void PlaceInRoom(Room placeRoom)
    {
        base.PlaceInRoom(placeRoom);
        // The gun is centred on its abstract tile. lastPos is set equal to pos so the first drawn
        // frame does not interpolate from an old position.
        base.firstChunk.pos = placeRoom.MiddleOfTile(abstractPhysicalObject.pos);
        base.firstChunk.lastPos = base.firstChunk.pos;
    }

    /// <summary>
    /// Order matters here: aiming runs before firing, so a shot uses this frame's aim, and
    /// base.Update runs last.
    /// </summary>
    public override void Update(bool eu)
    {
        // always update sound loop
        soundLoop.Update();

        // aiming m8
        AimHandle();

        // if used (or if it should), shoot
        if (ShouldUse(eu))
        {
            Use(eu);
            // shoot sound
            room.PlaySound(Sounds.portalgun_shoot(this), firstChunk);
        }

        // if should be swapped (or if it should) change alternator
        if (ShouldSwap(eu))
        {
            // Switching flips both the slot that AddPortal will fill and the colour used for shots
            // and sprite 1.
            alternator = !alternator;

            // play sound
            room.PlaySound(Sounds.portalgun_switch(alternator), firstChunk);

            // mark as swapped
            beenSwapped = true;
        }

        // do other graphics updates n such
        base.Update(eu);
    }

    public override void Grabbed(Creature.Grasp grasp)
    {
        base.Grabbed(grasp);
    }

    public override void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner)
    {
        // With no container given, both sprites go to the "Items" layer.
        if (newContatiner == null)
        {
            newContatiner = rCam.ReturnFContainer("Items");
        }

        sLeaser.sprites[0].RemoveFromContainer();
        newContatiner.AddChild(sLeaser.sprites[0]);

        sLeaser.sprites[1].RemoveFromContainer();
        newContatiner.AddChild(sLeaser.sprites[1]);
    }

    /// <summary>
    /// Colours are set in DrawSprites instead, so the palette is ignored.
    /// </summary>
    public override void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette)
    {
        // nothin'
    }

    public override void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos)
    {
        sLeaser.sprites[0].x = Mathf.Lerp(firstChunk.lastPos.x, firstChunk.pos.x, timeStacker) - camPos.x;
        sLeaser.sprites[0].y = Mathf.Lerp(firstChunk.lastPos.y, firstChunk.pos.y, timeStacker) - camPos.y;
        // Sprite rotation follows aimDir, less 90 degrees.
        sLeaser.sprites[0].rotation = Custom.AimFromOneVectorToAnother(new Vector2(0f, 0f), aimDir) - 90f;

         // (If gun is facing left) negative y scale, else positive
        if (aimDir.x < 0)
        {
            // A negative y scale when aiming left keeps the art upright. Sprite 1 copies its size
            // from sprite 0, and both start at 0.15.
            sLeaser.sprites[0].scaleY = -Math.Abs(sLeaser.sprites[0].scaleY);
            sLeaser.sprites[1].scaleY = -Math.Abs(sLeaser.sprites[0].scaleY);
        }
        else
        {
            sLeaser.sprites[0].scaleY = Math.Abs(sLeaser.sprites[0].scaleY);
            sLeaser.sprites[1].scaleY = Math.Abs(sLeaser.sprites[0].scaleY);
        }

        sLeaser.sprites[1].x = sLeaser.sprites[0].x;
        sLeaser.sprites[1].y = sLeaser.sprites[0].y;
        sLeaser.sprites[1].rotation = sLeaser.sprites[0].rotation;

        // color flip flop
        if (alternator)
        {
            // This uses the same alternator-to-colour mapping as Use and AddPortal, so the overlay
            // shows the colour of the next shot.
            sLeaser.sprites[1].color = colorArray[0];
        }
        else
        {
            sLeaser.sprites[1].color = colorArray[1];
        }

        // if bye byes or can't be seen, it cant be seen
        if(slatedForDeletetion || rCam.room != room)
        {
            // Sprites are removed when the gun is slated for deletion or the camera is in another
            // room.
            sLeaser.CleanSpritesAndRemove();
        }

    }

    public override void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam)
    {
        // Sprite 0 is the blank body and sprite 1 is the coloured overlay. Both are anchored at
        // 0.4 horizontally and scaled to 0.15.
        sLeaser.sprites = new FSprite[2];
        sLeaser.sprites[0] = new FSprite("assets\\PortalGunBlank", true) { anchorX = 0.4f };
        sLeaser.sprites[0].scale = 0.15f;
        sLeaser.sprites[1] = new FSprite("assets\\PortalGunColor", true) { anchorX = 0.4f };
        sLeaser.sprites[1].scale = 0.15f;

        AddToContainer(sLeaser, rCam, null);
    }

    /// <summary>
    /// Rising-edge check on the pickup button of a player holding the gun. It is true once per
    /// press because Update sets beenSwapped, and letting go (or not being held by a player) clears
    /// the latch.
    /// </summary>
    private bool ShouldSwap(bool eu)
    {
        // updates on frame but doesnt trigger while button is still held down
        if (grabbedBy.Count > 0 && grabbedBy[0].grabber is Player && (grabbedBy[0].grabber as Player).input[0].pckp)
        {
            // check if it should should if not already shot
            if (!beenSwapped)
            {
                return true;
            }
            // if should be shot it can't be
            else
            {
                return false;
            }
        }
        else
        {
            beenSwapped = false;
            return false;
        }
    }

    /// <summary>
    /// Same edge check on the throw button. Here Use, not Update, sets beenUsed.
    /// </summary>
    private bool ShouldUse(bool eu)
    {
        // updates on frame but doesnt trigger while button is still held down
        if (grabbedBy.Count > 0 && grabbedBy[0].grabber is Player && (grabbedBy[0].grabber as Player).input[0].thrw)
        {
            // check if it should should if not already shot
            if (!beenUsed)
            {
                return true;
            }
            // if should be shot it can't be
            else
            {
                return false;
            }
        }
        else
        {
            beenUsed = false;
            return false;
        }
    }

    /// <summary>
    /// Expects grabbedBy[0] to be a Player, as it is whenever ShouldUse returned true. Projectile
    /// velocity is aimDir * 20, so aim (0.6, 0.8) gives (12, 16).
    /// </summary>
    public void Use(bool eu)
    {
        beenUsed = true;
        Color ourColor;
        // set color based on alternator boolean
        if (alternator)
        {
            ourColor = colorArray[0];
        }
        else
        {
            ourColor = colorArray[1];
        }

        // make and add projectile
        PortalProjectile projectile = new PortalProjectile(
            abstractPhysicalObject as AbstractPortalGun,
            firstChunk.pos,
            aimDir * 20,
            ourColor);
        
        // other stuffs to help it along
        // farty mcfarted if velocity is 0
        string perpMod;
        // Positive x velocity gives "left" and negative gives "right". At zero x velocity the
        // holder's own x velocity decides, with zero counting as "right".
        if(projectile.vel.x > 0)
        {
            perpMod = "left";
        }
        else if(projectile.vel.x < 0) 
        {
            perpMod = "right";
        }
        else
        {
            perpMod = (grabbedBy[0].grabber as Player).firstChunk.vel.x > 0 ? "left" : "right";
        }
        projectile.overridePerpMode = perpMod;
        
        // add projectile!
        room.AddObject(projectile);
    }

    /// <summary>
    /// Creates a portal at the given tile in the gun's room and stores it in slot 0 when alternator
    /// is true, or slot 1 otherwise. The final constructor argument is !alternator.
    /// </summary>
    public void AddPortal(IntVector2 tile, string perpMode)
    {
        // set color based on alternator boolean
        Color ourColor;
        int index = alternator ? 0 : 1;
        if (alternator)
        {
            ourColor = colorArray[0];
        }
        else
        {
            ourColor = colorArray[1];
        }

        // create portal
        AbstractPortal newPortal = new AbstractPortal(
            abstractPhysicalObject.world,
            PortalFisob.Portal,
            null,
            new WorldCoordinate(abstractPhysicalObject.pos.room, tile.x, tile.y, abstractPhysicalObject.pos.abstractNode),
            abstractPhysicalObject.world.game.GetNewID(),
            ourColor,
            Vector2.zero,
            Vector2.zero,
            !alternator)
        {
            ownerGun = this,
            perpMode = perpMode
        };

        // add to room if not already present and nothin' else is a weenis
        if (portals[index] == null)
        {
            abstractPhysicalObject.Room.AddEntity(newPortal);

            newPortal.Realize();
            if (!newPortal.flaggedToDelete)
            {
                newPortal.realizedObject.PlaceInRoom(room);
                portals[index] = newPortal.realizedObject as Portal;
            }
        }
        else
        {
            abstractPhysicalObject.Room.AddEntity(newPortal);
            // placing in room sets the pos variable for the portal object, and realizing it makes the object, yea i know
            newPortal.Realize();
            if (!newPortal.flaggedToDelete)
            {
                newPortal.realizedObject.PlaceInRoom(room);
                // The old portal in the slot plays the close sound and is destroyed before the new
                // one takes its place.
                room.PlaySound(Sounds.portal_close(this), portals[index].firstChunk);
                portals[index].Destroy();
                portals[index] = newPortal.realizedObject as Portal;
            }
        }

        // link if is a pair
        if(portals[0] != null && portals[1] != null && !newPortal.flaggedToDelete)
        {
            // link!
            LinkSister(portals[1], portals[0]);
            portals[0].sisterPortal = portals[1];
            portals[1].sisterPortal = portals[0];

            // hee haw portal go wee opening sound!
            room.PlaySound(Sounds.portal_open(portals[0]), portals[0].firstChunk);
            room.PlaySound(Sounds.portal_open(portals[1]), portals[1].firstChunk);
        }
    }

    /// <summary>
    /// While the throw button is held, or when mouse aim is off and no direction is held, the
    /// previous aim is kept.
    /// </summary>
    public void AimHandle()
    {
        if (grabbedBy.Count > 0 && grabbedBy[0].grabber is Player)
        {
            Vector2 newAimDir = Vector2.zero;
            Player.InputPackage playerInput = (grabbedBy[0].grabber as Player).input[0];

            // if hold down throw or not aiming. aim with other mode
            if (playerInput.thrw || (playerInput.x == 0 && playerInput.y == 0 && !ModOptions.mouseAim.Value))
            {
                newAimDir = aimDir;
            }
            else
            {
                // if mouse aiming is on and not holding a direction
                if (ModOptions.mouseAim.Value && playerInput.x == 0 && playerInput.y == 0)
                {
                    // The gun's screen position is its world position minus the position of the
                    // camera view that covers it. The vector from there to the mouse is clamped to
                    // length 1.
                    Vector2 panning = room.cameraPositions[room.CameraViewingPoint(firstChunk.pos)];
                    newAimDir = Vector2.ClampMagnitude((Vector2)Futile.mousePosition - (firstChunk.pos - panning), 1);
                }
                else if (playerInput.x != 0 || playerInput.y != 0)
                {
                    // Directional input is clamped to length 1, so a diagonal (1, 1) becomes about
                    // (0.707, 0.707).
                    newAimDir = Vector2.ClampMagnitude(new Vector2(playerInput.x, playerInput.y), 1);
                }
                else
                {
                    newAimDir = aimDir;
                }
            }

            // finally make aim official
            aimDir = newAimDir;
        }
        else
        {
            // If no player is holding the gun, the aim resets to (1, 1).
            aimDir = Vector2.one;
        }
    }

    /// <summary>
    /// Links the two portals and rebuilds their terrain and transforms. If every stored tile has AI
    /// map entries in both rooms, it also rebuilds accessibility, pathfinding and both rooms' AI
    /// maps. Otherwise it only logs.
    /// </summary>
    public static void LinkSister(Portal sister, Portal og)
    {
        sister.sisterPortal = og;
        og.sisterPortal = sister;

        sister.TerrainHandle();
        og.TerrainHandle();
        sister.UpdateTransformationLogic();
        og.UpdateTransformationLogic();


        // man
        bool tilesMapped = true;
        // og's size is used for both portals, so each must have at least size * 2 entries in
        // storedTiles. Example: size 3 checks tiles 0 to 5 in both rooms.
        int size = (og.abstractPhysicalObject as AbstractPortal).size;
        for (int i = 0; i < size*2; i++)
        {
            // will null ref if someone is in a shelter already...
            if (og.room.aimap != null && sister.room.aimap != null)
            {
                if (og.room.aimap.map[og.storedTiles[i].X, og.storedTiles[i].Y] == null
                    || sister.room.aimap.map[sister.storedTiles[i].X, sister.storedTiles[i].Y] == null)
                {
                    tilesMapped = false;
                }
            }
            else
            {
                tilesMapped = false;
            }
        }

        if (tilesMapped)
        {
            // initialize lists n stuffs
            PortalMapper ogPathing = new PortalMapper(og.room);
            PortalMapper sisterPathing;

            // For two portals in the same room, one mapper is shared, so both TileMapHandler calls
            // write into one map.
            if (og.room != sister.room)
            {
                sisterPathing = new PortalMapper(sister.room);
            }
            else
            {
                // make sure theyre actually the same object, cause theyre the same room
                sisterPathing = ogPathing;
            }

            sister.RedoAccessibility();
            og.RedoAccessibility();

            // update the current pathfinding of both rooms
            sister.CurrentPathfinderUpdate();
            og.CurrentPathfinderUpdate();

            // find index of og room
            int ogRoomIndex = -1;
            // Scans the world's abstract rooms for og's room. The index stays -1 if none matches.
            for (int i = og.room.world.firstRoomIndex; i < og.room.world.firstRoomIndex + og.room.world.NumberOfRooms; i++)
            {
                if (og.room.world.GetAbstractRoom(i) == og.room.abstractRoom)
                {
                    ogRoomIndex = i;
                }
            }
            int sisterRoomIndex = -1;
            // find index of sister room
            for (int i = sister.room.world.firstRoomIndex; i < sister.room.world.firstRoomIndex + sister.room.world.NumberOfRooms; i++)
            {
                if (sister.room.world.GetAbstractRoom(i) == sister.room.abstractRoom)
                {
                    
                    sisterRoomIndex = i;
                }
            }
            


            // actually do mapping!!
            sister.TileMapHandler(sisterRoomIndex, sisterPathing);
            og.TileMapHandler(ogRoomIndex, ogPathing);



            // keep room awake and sleeping curer will not ruin my existence
            if (!Mod.stayRealized.Contains(og.room))
            {
                // Each room is added only if it is not already present, so it appears once in
                // Mod.stayRealized.
                Mod.stayRealized.Add(og.room);
            }
            if (!Mod.stayRealized.Contains(sister.room))
            {
                Mod.stayRealized.Add(sister.room);
            }

            // map updating stuffs
            ogPathing.room.aimap.map = ogPathing.map.map;
            sisterPathing.room.aimap.map = sisterPathing.map.map;
            
        }
        else
        {
            Mod.Logger.LogDebug("one of the AITiles doesn't exist");
        }
        
    }

    public override void Destroy()
    {
        base.Destroy();
        // Removing the entry lowers the count that shifts the colours of guns created later.
        if (Mod.ColorArray.ContainsKey(this))
        {
            Mod.ColorArray.Remove(this);
        }
    }
}
/// <summary>
/// The gun has one sandbox unlock with data 0. Parse ignores the unlock and always builds a plain
/// AbstractPortalGun.
/// </summary>
internal class PortalGunFisob : Fisob
{
    // create AbstractObjectType for PortalGun and assign to fisob
    public static readonly AbstractPhysicalObject.AbstractObjectType PortalGun = new("PortalGun", true);
    public static readonly MultiplayerUnlocks.SandboxUnlockID PortalGunSandbox = new MultiplayerUnlocks.SandboxUnlockID("PortalGunSandbox", true);
    public PortalGunFisob() : base(PortalGun)
    {
        Icon = new PortalGunIcon();
        SandboxPerformanceCost = new(0.35f, 0f);

        // Register unlocks
        RegisterUnlock(PortalGunSandbox, null, 0);
    }

    public override AbstractPhysicalObject Parse(World world, EntitySaveData entitySaveData, SandboxUnlock unlock)
    {
        return new AbstractPortalGun(world, PortalGun, null, entitySaveData.Pos, entitySaveData.ID);
    }

    public override void LoadResources(RainWorld rainWorld)
    {
        // Each gun image loads in its own try, so one failure does not skip the other.
        try { Futile.atlasManager.LoadImage("assets\\PortalGunBlank"); }
        catch { Mod.Logger.LogDebug("failed to load image portal gun"); }
        try { Futile.atlasManager.LoadImage("assets\\PortalGunColor"); }
        catch { Mod.Logger.LogDebug("failed to load image color parts"); }
    }
}
/// <summary>
/// The icon is identical for every gun: data 0, white, and the default singularity symbol.
/// </summary>
internal class PortalGunIcon : Icon
{
    public override int Data(AbstractPhysicalObject apo)
    {
        return 0;
    }

    public override Color SpriteColor(int data)
    {
        return Color.white;
    }

    public override string SpriteName(int data)
    {
        return "Symbol_Singularity";
    }
}
internal class PortalIcon : Icon
{
    public override int Data(AbstractPhysicalObject apo)
    {
        // Objects that are not AbstractPortal get data -1.
        return (apo as AbstractPortal)?.data ?? -1;
    }

    public override Color SpriteColor(int data)
    {
        // Both unlocks of a pair show the pair's primary colour. Example: data 3 gives pair 1, as
        // long as at least two pairs exist. Out-of-range or negative data falls back to white.
        return data >= 0 && data / 2 < ModOptions.portalPairColor.Count ? ModOptions.portalPairColor[data/2].Value : Color.white;
    }

    //The sprite that will be used for a given item.
    public override string SpriteName(int data)
    {
        //something to differentiate between pairs
        if (data % 2 == 1)
        {
            // Odd data, meaning the second unlock of a pair, uses the alternate symbol loaded by
            // PortalFisob. In C#, -1 % 2 is -1, so the -1 fallback gets the default symbol.
            return "assets\\Symbol_Singularity2";
        }
        return "Symbol_Singularity";
    }
}
