/*
 * Marker placed in pairs that turns into a linked pair of dev portals. Both markers point to each
 * other as sisters. Once the room has an AI map, one Update builds an AbstractPortal at each
 * marker's tile, adds and realizes both, then links them. Both markers are destroyed after both
 * portals realize or after either fails placement.
 */
using System;
using UnityEngine;
using RWCustom;

namespace PortalGun
{
    internal class DeleteIntoPortal : UpdatableAndDeletable
    {
        public Vector2 pos;
        /// <summary>
        /// Numeric mode, converted to a mode string by PortalRepresentation.IntToPerpMode.
        /// </summary>
        public int perpMode;
        /// <summary>
        /// Hue in degrees; divided by 360 for HSVToRGB at full saturation and value.
        /// </summary>
        public float hue;
        public int size = 2;

        public DeleteIntoPortal sister = null;
        /// <summary>
        /// Passing a sister sets the link both ways, so the first marker of a pair can pass null
        /// and be linked by the second. Update requires sister to be set.
        /// </summary>
        public DeleteIntoPortal(Vector2 pos, DeleteIntoPortal sister, int size, int perpMode, float hue)
        {
            this.pos = pos;
            if (sister != null)
            {
                sister.sister = this;
                this.sister = sister;
            }
            this.size = size;
            this.perpMode = perpMode;
            this.hue = hue;
        }

        public override void Update(bool eu)
        {
            base.Update(eu);

            // Nothing happens until the AI map exists, and the step repeats on later updates until
            // a destroy branch runs.
            if (room.aimap != null)
            {
                string perpMode = PortalRepresentation.IntToPerpMode(this.perpMode);

                IntVector2 pointsTilePosition = room.GetTilePosition(this.pos);
                // fromDev raises the placement search to 20 passes. facing and planeVec stay zero
                // until placement sets them.
                AbstractPortal portalA = new AbstractPortal(room.abstractRoom.world, PortalFisob.Portal, null, new WorldCoordinate(room.abstractRoom.index, pointsTilePosition.x, pointsTilePosition.y, -1), room.abstractRoom.world.game.GetNewID(), Color.HSVToRGB(this.hue / 360, 1f, 1f), Vector2.zero, Vector2.zero, false)
                {
                   perpMode = perpMode,
                   size = this.size,
                   fromDev = true
                };

                IntVector2 sistersTilePosition = room.GetTilePosition(this.sister.pos);
                AbstractPortal portalB = new AbstractPortal(this.sister.room.abstractRoom.world, PortalFisob.Portal, null, new WorldCoordinate(room.abstractRoom.index, sistersTilePosition.x, sistersTilePosition.y, -1), this.sister.room.abstractRoom.world.game.GetNewID(), Color.HSVToRGB(this.sister.hue / 360, 1f, 1f), Vector2.zero, Vector2.zero, false)
                {
                    perpMode = PortalRepresentation.IntToPerpMode(this.sister.perpMode),
                    size = this.sister.size,
                    fromDev = true
                };

                room.abstractRoom.AddEntity(portalA);
                this.sister.room.abstractRoom.AddEntity(portalB);
                // Realizing runs the wall search, which either creates the Portal or flags the
                // entity.
                portalA.RealizeInRoom();
                portalB.RealizeInRoom();

                // Both placed, so the two portals are linked and both markers removed.
                if (portalA.realizedObject != null && portalB.realizedObject != null)
                {
                    PortalGun.LinkSister(portalA.realizedObject as Portal, portalB.realizedObject as Portal);

                    Destroy();
                    this.sister.Destroy();
                }
                // A failed placement also removes both markers. If neither branch runs, new
                // portals are built on the next update.
                if (portalA.flaggedToDelete || portalB.flaggedToDelete)
                {
                    Destroy();
                    this.sister.Destroy();
                }
            }  
        }
    }
}
