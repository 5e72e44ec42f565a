/*
 * A portal shot that flies its whole path within one update: it steps by its velocity, shedding
 * sparks, until it enters a solid tile, then has the owning gun open a portal on the tile it was
 * in just before. Its one sprite stays transparent and it hits no bodies.
 */
using Menu;
using RWCustom;
using System;
using UnityEngine;

namespace PortalGun
{
    internal class PortalProjectile : CosmeticSprite, SharedPhysics.IProjectileTracer
    {
        /// <summary>
        /// PortalHandle casts this object's realized object to PortalGun, so the gun must be
        /// realized when the shot lands.
        /// </summary>
        public AbstractPortalGun portalGun;
        public Color color;
        public string overridePerpMode = null;
        public Vector2 planeVec;

        public PortalProjectile(AbstractPortalGun portalGun, Vector2 pos, Vector2 vel, Color color)
        {
            this.portalGun = portalGun;
            this.pos = pos;
            this.vel = vel;
            this.color = color;
        }

        public override void Update(bool eu)
        {
            bool done = false;
            int tries = 0;
            // A shot starting inside a wall is first nudged one step forward, or else back, if
            // that reaches air, so the loop does not stop at once on its starting wall.
            if (room.GetTile(room.GetTilePosition(pos)).Terrain == Room.Tile.TerrainType.Solid && room.GetTile(room.GetTilePosition(pos + vel)).Terrain == Room.Tile.TerrainType.Air)
            {
                pos += vel;
            } else if (room.GetTile(room.GetTilePosition(pos)).Terrain == Room.Tile.TerrainType.Solid && room.GetTile(room.GetTilePosition(pos - vel)).Terrain == Room.Tile.TerrainType.Air)
            {
                pos -= vel;
            }
            while (!done)
            {
                for (int i = 0; i < UnityEngine.Random.Range(2, 5); i++)
                {
                    PortalSpark newSpark = new PortalSpark(lastPos+(vel*UnityEngine.Random.value), UnityEngine.Random.Range(0, 360), color);
                    // tries / 5 is integer division, so tries 0 to 4 give 1 - 0.9^0 = 0 (sparks
                    // stand still) and tries 5 to 9 give 0.1 of full speed.
                    newSpark.vel *= (1f - UnityEngine.Mathf.Pow(0.9f, tries / 5));
                    room.AddObject(newSpark);
                }
                if (room.GetTile(room.GetTilePosition(pos)).Terrain == Room.Tile.TerrainType.Solid)
                {
                    PortalHandle();
                    Destroy();
                    done = true;
                }
                // lastPos is updated only after the solid check, so on a hit it still holds the
                // last position before the wall, which is where the portal goes.
                lastPos = pos;
                pos += vel;
                // Stops after about a hundred steps without meeting a solid tile, destroying the
                // shot without opening a portal.
                if (tries > 100)
                {
                    Mod.Logger.LogDebug("emergency breakout");
                    Destroy();
                    break;
                }
                tries++;
            }
        }

        public void PortalHandle()
        {
            ((PortalGun)portalGun.realizedObject).AddPortal(room.GetTilePosition(lastPos), overridePerpMode);
        }

        public override void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner)
        {
            newContatiner ??= rCam.ReturnFContainer("Items");
        }

        public override void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette)
        {
            sLeaser.sprites[0].color = palette.blackColor;
        }

        public override void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos)
        {
            if (slatedForDeletetion || room != rCam.room)
            {
                sLeaser.CleanSpritesAndRemove();
            }
        }

        public bool HitThisChunk(BodyChunk chunk)
        {
            return false;
        }

        public bool HitThisObject(PhysicalObject obj)
        {
            return false;
        }

        public override void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam)
        {
            sLeaser.sprites = new FSprite[1];
            sLeaser.sprites[0] = new FSprite("assets\\portal", true);
            sLeaser.sprites[0].color = new Color(0, 0, 0, 0f);
            AddToContainer(sLeaser, rCam, null);
        }

        public void Sizzle()
        {
            room.AddObject(new PortalSpark(new Vector2(pos.x * 20f, pos.y * 20f), UnityEngine.Random.Range(0, 360), color));

            // pos is scaled by 20 as if it held tile coordinates; twelve sparks are added, ten of
            // them living 5 to 14 frames.
            for (int i = 10; i > 0; i--)
            {
                Vector2 position = new Vector2(pos.x * 20f, pos.y * 20f);
                room.AddObject(new PortalSpark(position, UnityEngine.Random.Range(0, 360), color)
                {
                    lifeTime = UnityEngine.Random.Range(5, 15)
                });
            }

            room.AddObject(new PortalSpark(new Vector2(pos.x * 20f, pos.y * 20f), UnityEngine.Random.Range(0, 360), color));
            
        }

    }

}
