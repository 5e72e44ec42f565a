/*
 * Held weapon drawn as a black fixed-angle sprite. Each throw press by a holding Player triggers
 * Use once. Use teleports every realized creature in the room through one portal of the linked
 * PortalGun.
 */
using UnityEngine;
using RWCustom;

namespace PortalGun
{
    internal class DebugStick : Weapon
    {
        /// <summary>
        /// Use reads portals from this gun, so it must have portals at indices 0 and 1.
        /// </summary>
        public PortalGun portalGun;
        /// <summary>
        /// Latch for edge detection in ShouldUse.
        /// </summary>
        public bool beenUsed = false;
        /// <summary>
        /// True selects portals[1]; false selects portals[0].
        /// </summary>
        public bool alternator = false;
        public DebugStick(AbstractPhysicalObject abstractPhysicalObject, PortalGun pg) : base(abstractPhysicalObject, abstractPhysicalObject.world)
        {
            // One chunk of radius 10 and mass 1, with no connections.
            base.bodyChunks = new BodyChunk[]
            {
                new BodyChunk(this, 0, new UnityEngine.Vector2(0f, 0f), 10f, 1f)
            };
            this.bodyChunkConnections = new PhysicalObject.BodyChunkConnection[0];

            this.portalGun = pg;
        }
        public override void Update(bool eu)
        {
            base.Update(eu);

            // Base physics runs first; Use fires at most once per press.
            if (ShouldUse(eu)) Use();
        }

        public void Use()
        {
            int portalIndex;
            if (alternator)
            {
                portalIndex = 1;
            }
            else
            {
                portalIndex = 0;
            }
            // Creatures without a realized body are skipped.
            foreach (AbstractCreature abstractEnt in room.abstractRoom.creatures)
            {
                if (abstractEnt.realizedCreature != null)
                {
                    portalGun.portals[portalIndex].Teleport(abstractEnt.realizedCreature);
                }
            }
        }

        /// <summary>
        /// Returns true only on the first update of a throw press by the Player in grab slot 0.
        /// Holding the button keeps returning false.
        /// </summary>
        private bool ShouldUse(bool eu)
        {
            if (grabbedBy.Count > 0 && grabbedBy[0].grabber is Player && (grabbedBy[0].grabber as Player).input[0].thrw)
            {
                if (!beenUsed)
                {
                    beenUsed = true;
                    return true;
                }
            }
            else
            {
                // Any update where the stick is unheld, held by a non-Player, or not thrown
                // re-arms the latch.
                beenUsed = false;
            }
            return false;
        }
        public override void PlaceInRoom(Room r)
        {
            base.PlaceInRoom(r);
            // Centres the chunk on the abstract tile after base placement.
            base.firstChunk.pos = r.MiddleOfTile(this.abstractPhysicalObject.pos);
        }
        public override void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam)
        {
            sLeaser.sprites = new FSprite[1];
            sLeaser.sprites[0] = new FSprite("JokeRifle");
            // Anchor 0.8 sets the pivot high on the sprite.
            sLeaser.sprites[0].anchorY = 0.8f;
            this.AddToContainer(sLeaser, rCam, null);
        }
        public override void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette)
        {
            base.ApplyPalette(sLeaser, rCam, palette);
            sLeaser.sprites[0].color = palette.blackColor;
        }
        public override void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, UnityEngine.Vector2 camPos)
        {
            sLeaser.sprites[0].x = Mathf.Lerp(base.firstChunk.lastPos.x, base.firstChunk.pos.x, timeStacker) - camPos.x;
            sLeaser.sprites[0].y = Mathf.Lerp(base.firstChunk.lastPos.y, base.firstChunk.pos.y, timeStacker) - camPos.y;
            // Rotation is the same every frame and does not follow motion.
            sLeaser.sprites[0].rotation = Custom.AimFromOneVectorToAnother(new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(1f, 1f)) - 90f;
            // Sprites go when the stick is deleted or the camera shows another room.
            if (base.slatedForDeletetion || !(this.room == rCam.room))
            {
                sLeaser.CleanSpritesAndRemove();
            }
        }

    }
}
