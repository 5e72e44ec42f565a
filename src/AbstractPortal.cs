/*
 * Abstract portal that, on Realize, searches outward from its tile for a wall long enough to hold
 * it. On success it realizes as a Portal lying along that wall; on failure it deletes itself with
 * a burst of sparks. Realize runs InitiateSandbox with a pass cap, and the search sets pos, facing
 * and planeVec, or sets flaggedToDelete. Tiles behind other realized portals are excluded from the
 * wall scan, except the portal in this one's own gun slot. ModeAppliedPerp decides which way along
 * the wall the portal extends. FindLinkSandbox pairs numbered portals by data / 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PortalGun
{
    internal class AbstractPortal : AbstractPhysicalObject
    {
        public Color color;
        /// <summary>
        /// Zero until placement sets it to dir / 2: a 10-unit vector pointing from the portal into
        /// its wall.
        /// </summary>
        public Vector2 facing = Vector2.zero;
        /// <summary>
        /// Set by placement to the wall-direction perpendicular divided by 20, giving a unit vector
        /// along the wall.
        /// </summary>
        public Vector2 planeVec;
        /// <summary>
        /// -1 marks a portal outside a numbered pair. Otherwise data / 2 selects the pair, so data
        /// 0 and 1 share pair 0, and 2 and 3 share pair 1.
        /// </summary>
        public int data = -1;
        public bool isFirst;
        /// <summary>
        /// Set when the search fails. Realize then sparks instead of creating a Portal, and
        /// FindLinkSandbox does nothing.
        /// </summary>
        public bool flaggedToDelete = false;
        public AbstractPortal sisterPortal;
        /// <summary>
        /// Portal length in wall tiles.
        /// </summary>
        public int size;
        /// <summary>
        /// Passed as the mode override by InitiateSandbox(int); null falls back to the pair option
        /// in ModeAppliedPerp.
        /// </summary>
        public string perpMode;
        /// <summary>
        /// Together with isFirst this identifies a gun slot. A portal with the same non-null gun
        /// and the same isFirst is not treated as an obstacle.
        /// </summary>
        public PortalGun ownerGun = null;
        /// <summary>
        /// Raises the search cap in Realize from 2 passes to 20.
        /// </summary>
        public bool fromDev = false;
        public AbstractPortal(World world, AbstractObjectType type, PhysicalObject realizedObject, WorldCoordinate pos, EntityID ID, Color color, Vector2 facing, Vector2 planeVec, bool isFirst) : base(world, type, realizedObject, pos, ID)
        {
            this.world = world;
            this.type = type;
            this.realizedObject = realizedObject;
            this.pos = pos;
            this.ID = ID;
            this.color = color;
            this.facing = facing;
            this.planeVec = planeVec;
            this.isFirst = isFirst;
            // Read once at construction; callers such as DeleteIntoPortal overwrite it before
            // realizing.
            this.size = ModOptions.portalSize.Value;
        }

        public void InitiateSandbox(int maxPasses)
        {
            // Converts the abstract room to its position in the world's room list; InitiateSandbox
            // adds firstRoomIndex back later.
            int index = Room.world.abstractRooms.IndexOf(Room);
            
            if (index == -1)
            {
                Mod.Logger.LogDebug("room was not in world's room list");
                index = 0;
            }

            // One tile (20 units) along each axis. Within a pass the first direction that fits
            // wins, so list order breaks ties.
            List<Vector2> directions = new List<Vector2>()
            {
                new Vector2(-20, 0),
                new Vector2(0, 20),
                new Vector2(20, 0),
                new Vector2(0, -20),
            };
            InitiateSandbox(maxPasses, directions, perpMode, index);
        }
        /// <summary>
        /// Each pass moves every remaining direction one more tile out; a direction is dropped when
        /// it hits another portal's tiles or a wall too narrow. Stops with flaggedToDelete set
        /// after maxPasses passes or when no direction is left.
        /// </summary>
        public void InitiateSandbox(int maxPasses, List<Vector2> directions, string perpOverride, int roomIndex)
        {
            // roomIndex is a list position, so firstRoomIndex is added to get the room number that
            // GetAbstractRoom expects.
            Room targetRoom = world.GetAbstractRoom(roomIndex + world.firstRoomIndex).realizedRoom;

            int iteration = 0;

            bool cont = true;

            // Collects the wall tiles behind other realized portals, so that no two portals share
            // wall tiles.
            List<Room.Tile> ignoreTiles = new List<Room.Tile>();

            foreach (AbstractWorldEntity item in Room.entities)
            {
                if (item is AbstractPortal abs && abs.realizedObject != null)
                {

                    // Skips the portal occupying this one's own gun slot, so a replacement may
                    // reuse that portal's wall.
                    if (abs is null || (ownerGun == abs.ownerGun && ownerGun != null && isFirst == abs.isFirst)) continue;

                    for (int i = 0; i < abs.realizedObject.bodyChunks.Length; i++)
                    {
                        // Chunk position plus that portal's facing lands on the wall tile behind
                        // it.
                        Room.Tile tile = abs.realizedObject.room.GetTile(abs.realizedObject.room.GetTilePosition(abs.realizedObject.bodyChunks[i].pos + (abs.realizedObject as Portal).facing));
                        ignoreTiles.Add(tile);
                    }
                }
            }

            while (cont)
            {

                // The check runs before each pass, so a cap of 2 examines only passes 0 and 1.
                if (iteration >= maxPasses || directions.Count == 0)
                {
                    Mod.Logger.LogWarning("AbstractPortal in arena could not find a surface, deleting...");
                    flaggedToDelete = true;
                    return;
                }
                List<Vector2> remove = new List<Vector2>();
                foreach (Vector2 dir in directions)
                {
                    // A direction whose next tile is already claimed is dropped after this pass,
                    // but it is still tested now.
                    if (ignoreTiles.Contains(targetRoom.GetTile(targetRoom.GetTilePosition(new Vector2(pos.x, pos.y) * 20 + dir * (iteration + 1)))))
                    {
                        remove.Add(dir);
                    }
                    Vector2 perp = ModeAppliedPerp(dir, data, perpOverride);
                    // Reaching a solid tile ends this direction whatever the fit result. At pass 0
                    // this tests the starting tile itself.
                    if (targetRoom.GetTile(targetRoom.GetTilePosition(new Vector2(pos.x, pos.y) * 20 + dir * iteration)).Terrain == global::Room.Tile.TerrainType.Solid)
                    {
                        remove.Add(dir);
                        int offSideA = 0;
                        int offSideB;
                        // Walks along -perp, counting consecutive offsets where the tile one step
                        // back is Air and the wall tile is Solid and unclaimed. It stops at the
                        // first failure, and the count never exceeds size - 1.
                        for (int i = 1; i <= size - 1; i++)
                        {
                            Room.Tile tileA = targetRoom.GetTile(targetRoom.GetTilePosition(new Vector2(pos.x, pos.y) * 20 + dir * (iteration - 1) - perp * i));
                            Room.Tile tileB = targetRoom.GetTile(targetRoom.GetTilePosition(new Vector2(pos.x, pos.y) * 20 + dir * (iteration) - perp * i));
                            if (!(tileA.Terrain == global::Room.Tile.TerrainType.Air && tileB.Terrain == global::Room.Tile.TerrainType.Solid) || ignoreTiles.Contains(tileB))
                            {
                                offSideA = i - 1;
                                break;
                            }
                            if (i == size - 1)
                            {
                                offSideA = i;
                            }
                        }

                        // The +perp side only needs whatever length remains, but it is scanned at
                        // least size / 2 deep so that a centred fit can still be recognised.
                        offSideB = size - 1 - offSideA;
                        if (offSideB < size / 2)
                        {
                            offSideB = size / 2;
                        }

                        int offSideA2 = 0;

                        // Same scan mirrored onto the +perp side.
                        for (int i = 1; i <= offSideB; i++)
                        {
                            Room.Tile tileA = targetRoom.GetTile(targetRoom.GetTilePosition(new Vector2(pos.x, pos.y) * 20 + dir * (iteration - 1) + perp * i));
                            Room.Tile tileB = targetRoom.GetTile(targetRoom.GetTilePosition(new Vector2(pos.x, pos.y) * 20 + dir * (iteration) + perp * i));
                            if (!(tileA.Terrain == global::Room.Tile.TerrainType.Air && tileB.Terrain == global::Room.Tile.TerrainType.Solid) || ignoreTiles.Contains(tileB))
                            {
                                offSideA2 = i - 1;
                                break;
                            }
                            if (i == offSideB)
                            {
                                offSideA2 = i;
                            }
                        }
                        // Both halves reach size / 2, so the portal is centred. Its origin is the
                        // air tile in front of the wall, shifted size / 2 along -perp.
                        if (offSideA >= size / 2 && offSideA2 >= size / 2)
                        {
                            cont = false;
                            planeVec = ModeAppliedPerp(dir, data, perpOverride) / 20;
                            facing = dir / 2;
                            Vector2 origin = new Vector2(pos.x, pos.y) * 20;
                            pos.x = targetRoom.GetTilePosition(origin + dir * (iteration - 1) - perp * (size / 2)).x;
                            pos.y = targetRoom.GetTilePosition(origin + dir * (iteration - 1) - perp * (size / 2)).y;
                            // Leaves the direction loop. Cleanup and the increment still run, then
                            // cont = false ends the while loop.
                            break;
                        }
                        else if (offSideA + offSideA2 + 1 < size)
                        {
                            remove.Add(dir);
                        }
                        else if (offSideA < size / 2)
                        {
                            cont = false;
                            planeVec = ModeAppliedPerp(dir, data, perpOverride) / 20;
                            facing = dir / 2;
                            Vector2 origin = new Vector2(pos.x, pos.y) * 20;
                            pos.x = targetRoom.GetTilePosition(origin + dir * (iteration - 1) - perp * offSideA).x;
                            pos.y = targetRoom.GetTilePosition(origin + dir * (iteration - 1) - perp * offSideA).y;
                            break;
                        }
                        else if (offSideA2 < size / 2)
                        {
                            cont = false;
                            planeVec = ModeAppliedPerp(dir, data, perpOverride) / 20;
                            facing = dir / 2;
                            Vector2 origin = new Vector2(pos.x, pos.y) * 20;
                            pos.x = targetRoom.GetTilePosition(origin + dir * (iteration - 1) - perp * (size - offSideA2 - 1)).x;
                            pos.y = targetRoom.GetTilePosition(origin + dir * (iteration - 1) - perp * (size - offSideA2 - 1)).y;
                            break;
                        }
                        else
                        {
                            Mod.Logger.LogDebug("How did I get here?");
                        }
                    }
                }
                // Removal is deferred because the list cannot change while foreach enumerates it.
                foreach (Vector2 vec in remove)
                {
                    directions.Remove(vec);
                }
                remove.Clear();

                iteration += 1;
            }

        }

        /// <summary>
        /// Gives the wall-direction vector used to lay a portal along a wall, choosing its sign
        /// from a mode string.
        /// </summary>
        public static Vector2 ModeAppliedPerp(Vector2 og, int data, string modeOverride = null)
        {
            // With data -1 the default is "left"; a non-null override replaces either choice.
            string perpMode = data != -1 ? ModOptions.portalPairPerpMode[data / 2].Value : "left";
            if (modeOverride != null)
            {
                perpMode = modeOverride;
            }
            // Unity's Perpendicular rotates 90 degrees counter-clockwise: (x, y) becomes (-y, x).
            Vector2 ogPerp = Vector2.Perpendicular(og);
            // A horizontal search direction yields a vertical perpendicular, which is always
            // forced to +y whatever the mode.
            if (ogPerp.y != 0)
            {
                if (ogPerp.y < 0) ogPerp *= -1;

                return ogPerp;
            }
            else
            {
                // For a vertical direction, "left" forces +x, "right" forces -x,
                // "counter-clockwise" negates, and any other string keeps (-og.y, 0). Example: og
                // (0, 20) gives (-20, 0); left gives (20, 0). A zero input returns zero.
                if (perpMode == "left")
                {
                    if (ogPerp.x < 0) ogPerp *= -1;
                }
                else if (perpMode == "right")
                {
                    if (ogPerp.x > 0) ogPerp *= -1;
                }
                else if (perpMode == "counter-clockwise")
                {
                    ogPerp *= -1;
                }

                return ogPerp;
            }
        }
        /// <summary>
        /// Links both ways with the first AbstractPortal in Room.entities, in list order, that has
        /// data &gt;= 0 and the same data / 2. In C#, -1 / 2 is 0, so data -1 matches data 0 or 1.
        /// </summary>
        public void FindLinkSandbox()
        {
            if (!flaggedToDelete)
            {

                foreach (AbstractWorldEntity item in Room.entities)
                {
                    if (item is AbstractPortal abs && abs.data >= 0 && abs.data / 2 == data / 2)
                    {
                        abs.sisterPortal = this;
                        sisterPortal = abs;
                        return;
                    }
                }
            }
        }

        public override void Realize()
        {
            int cap = 2;
            if (data != -1 || fromDev)
            {
                cap = 20;
            }
            // Placement runs even when a realized object already exists, and it may move pos.
            InitiateSandbox(cap);
            if (!flaggedToDelete)
            {
                if (realizedObject == null) realizedObject = new Portal(this, color);
                (realizedObject as Portal).size = size;
            }
            else
            {
                Sizzle();
            }
            
        }

        /// <summary>
        /// Requires realizedObject to be a Portal; the cast and member access assume it.
        /// </summary>
        public void ChangeColor(Color color)
        {
            this.color = color;
            (realizedObject as Portal).color = color;
            (realizedObject as Portal).sparkHandle.color = color;
        }

        /// <summary>
        /// Adds 12 sparks at the portal's tile in pixels: one at the start, 10 with short lives,
        /// and one at the end. It needs a realized room.
        /// </summary>
        public void Sizzle()
        {
            Room.realizedRoom.AddObject(new PortalSpark(new Vector2(pos.x * 20, pos.y * 20), UnityEngine.Random.Range(0, 360), color));
            for (int i = 10; i > 0; i--)
            {
                Vector2 vector2 = new Vector2(pos.x * 20, pos.y * 20);
                // The integer Random.Range excludes its maximum, so lifetimes run from 5 to 14.
                Room.realizedRoom.AddObject(new PortalSpark(vector2, UnityEngine.Random.Range(0, 360), color) { lifeTime = UnityEngine.Random.Range(5, 15) });
            }
            Room.realizedRoom.AddObject(new PortalSpark(new Vector2(pos.x * 20, pos.y * 20), UnityEngine.Random.Range(0, 360), color));
        }
    }
}
