/*
 * Carries physical objects between two linked portals, each a row of size body chunks spaced along
 * planeVec. A linked portal's Update scans its room and claims unheld objects that come near by
 * taking them off room.updateList. It then updates those objects itself, while its front tiles
 * borrow the sister's terrain and any chunks inside those tiles sit on the sister side. An object
 * whose first chunk crosses a front tile goes through TeleportHandler, RoomWarp and Teleport,
 * using the rotation and flips that UpdateTransformationLogic stores. storedTiles, filled by
 * TerrainHandle, drives the scan and the AI map edits, and Destroy removes the connections and
 * cells those edits recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour;
using UnityEngine;
using RWCustom;
using Menu;
using IL.MoreSlugcats;
using Mono.Cecil.Cil;
using On;
using HUD;
using Fisobs.Core;
using Fisobs.Sandbox;
using Fisobs.Properties;
using Fisobs.Items;
using Smoke;
using UnityEngine.Experimental.Rendering;
using On.MoreSlugcats;
using static PortalGun.BodyChunkHandler;

namespace PortalGun
{
    /// <summary>
    /// Object made up of points in space used for teleporting
    /// </summary>
    class Portal : PhysicalObject, IDrawable
    {
        /// <summary>
        /// struct used to hold values relating to how to transform positional data from one portal to another if they are at an non-standard angle relative to each other.
        /// </summary>
        public struct TransformationInfo
        {
            /// <summary>
            /// Angle in degrees that rotateVector applies when offsets, velocities and sprites are
            /// carried from this portal to its sister.
            /// </summary>
            public float rotate;
            /// <summary>
            /// Multiplier of 1 or -1 applied to the X component after rotation; flipY does the same
            /// for Y.
            /// </summary>
            public int flipX;
            public int flipY;
            /// <summary>
            /// The parameterless constructor gives the identity transform;
            /// default(TransformationInfo) would leave both flips at 0 and collapse every
            /// transformed offset to zero, which is why Portal's constructor uses new
            /// TransformationInfo().
            /// </summary>
            public TransformationInfo()
            {
                rotate= 0;
                flipX= 1;
                flipY= 1;
            }
        }
        /// <summary>
        /// Front tiles (one facing step ahead of each chunk) fill indices 0 to size-1, and back
        /// tiles (one step behind) fill size to 2*size-1; loops here read the first half as this
        /// portal's tiles and the sister's second half as their partners.
        /// </summary>
        public Room.Tile[] storedTiles;
        /// <summary>
        /// Accessibility each front tile had before RedoAccessibility overwrote it, one entry per
        /// chunk.
        /// </summary>
        public AItile.Accessibility[] storedAcc;
        /// <summary>
        /// Stays null until Update links the pair once the abstract sister is realized; most
        /// methods below dereference it, so they need a linked pair.
        /// </summary>
        public Portal sisterPortal = null;
        /// <summary>
        /// objects copied into this portal from the sister portal.
        /// </summary>
        public List<PhysicalObject> objectsHad = new List<PhysicalObject>();
        /// <summary>
        /// objects teleported since the last player hand.update() this should be instantly cleared at the start of this portals update.
        /// </summary>
        public List<PhysicalObject> objectsTeleported = new List<PhysicalObject>();
        /// <summary>
        /// body chunks moved instantly via update (the update 35 bodychunks ahead of time amount the body chunks)
        /// </summary>
        public List<BodyChunk> chunksMoved = new List<BodyChunk>();
        /// <summary>
        /// List to store the graphics copies for object sprites.
        /// </summary>
        public List<PortalGraphics> graphicsDupe;
        public List<GraphicsModule> graphicsHad = new List<GraphicsModule>();
        public List<BodyChunk> flaggedChunks = new List<BodyChunk>();
        /// <summary>
        /// Direction the portal opens toward; front tiles are found at +facing from a chunk and
        /// back tiles at -facing.
        /// </summary>
        public Vector2 facing;
        /// <summary>
        /// Direction along which the chunks are laid out, 20 units apart.
        /// </summary>
        public Vector2 planeVec;
        public PortalSparkHandler sparkHandle;
        public Color color;
        /// <summary>
        /// Rotation and flips used to send positions to the sister, refreshed by
        /// UpdateTransformationLogic and read through TransformationLogic.
        /// </summary>
        public TransformationInfo transformationInfo;
        public bool updateStolen = false;

        public bool isFirst;
        /// <summary>
        /// Number of body chunks, taken from the AbstractPortal; it is also the length of each half
        /// of storedTiles.
        /// </summary>
        public int size;
        public ShortcutHandler shortcutHandler;
		/// <summary>
		/// AI path lists this portal added to or matched in, each mapped to the connections Destroy
		/// strips from it; List does not override equality, so the keys compare by reference and
		/// each AI tile list gets one entry.
		/// </summary>
		public Dictionary<List<MovementConnection>, MovementConnection[]> connectionsToRemove = new Dictionary<List<MovementConnection>, MovementConnection[]>();
        /// <summary>
        /// Pathing cells altered by CurrentPathfinderUpdate, which Destroy takes back out of
        /// Mod.cells.
        /// </summary>
        public List<PathFinder.PathingCell> cellsToRemove = new List<PathFinder.PathingCell>();
        /// <summary>
        /// Constructor for Portal
        /// </summary>
        /// <param name="abstr"></param>
        /// <param name="col"></param>
        public Portal(AbstractPhysicalObject abstr, Color col) : base(abstr)
        {
            // size is read first because every array below is sized from it; the cast expects
            // abstr to be an AbstractPortal.
            size = (abstr as AbstractPortal).size;
            bodyChunks = new BodyChunk[size];
            for(int i = 0; i< bodyChunks.Length; i++)
            {
                // Chunks start at the abstract position and step 20 units along planeVec, with
                // radius 5 and mass 0.07; PlaceInRoom later moves them onto the middle of the
                // placement tile.
                bodyChunks[i] = new BodyChunk(this, i, new Vector2(abstr.pos.x, abstr.pos.y) + (abstr as AbstractPortal).planeVec * 20 * i, 5f, 0.07f);
                // With object collision off, other objects pass into the portal's area instead of
                // being pushed by its chunks.
                bodyChunks[i].collideWithObjects = false;
            }
            bodyChunkConnections = new BodyChunkConnection[0];
            airFriction = 0f;
            // With no gravity, no air, water or surface friction and no buoyancy, the physics step
            // gives the chunks nothing that would pull them from where they were placed.
            gravity = 0f;
            bounce = 0.4f;
            surfaceFriction = 0f;
            collisionLayer = 2;
            waterFriction = 0;
            buoyancy = 0;
            abstractPhysicalObject = abstr;
            facing = (this.abstractPhysicalObject as AbstractPortal).facing;
            planeVec = (this.abstractPhysicalObject as AbstractPortal).planeVec;
            isFirst = (this.abstractPhysicalObject as AbstractPortal).isFirst;
            graphicsDupe = new List<PortalGraphics>();
            color = col;
            sparkHandle = new PortalSparkHandler(this, this.color);
            transformationInfo = new TransformationInfo();
            // Two tiles per chunk, a front row and a back row, laid out as described on
            // storedTiles.
            storedTiles = new Room.Tile[size * 2];
            storedAcc = new AItile.Accessibility[size];
        }

        /// <summary>
        /// update logic, teleportation is triggered from the second portal.
        /// </summary>
        /// <param name="eu"></param>
        public override void Update(bool eu)
        {
            //object teleporter from the object that isn't this portal
            if (sisterPortal != null)
            {
                //dictioanry to manage objects and portals that can reach the object to ensure all portals get a chance to teleport the object.
                Dictionary<PhysicalObject, List<Portal>> readyToTeleport = new Dictionary<PhysicalObject, List<Portal>>();
                // Walks every entity in the room once: other portals feed readyToTeleport, and
                // every other realized object in this room gets a range check.
                for (int entityCounter = 0; entityCounter < room.abstractRoom.entities.Count; entityCounter++)
                {
                    //add to list of objects in range when the abstractEntity is a portal and the realizedObject is not null (ensures there is a valid element to be read)
                    //The abstract object check should ensure no cross room processing occurs as each room has a different abstractroom and the portals allocated to a room will not be in entities if they are not in the same room.
                    if (room.abstractRoom.entities[entityCounter] is AbstractPortal && (room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject != null && (((room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject)) != (this))
                    {
                        //for each portal check the objects it wants to teleport
                        foreach (PhysicalObject obj in ((room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject as Portal).objectsHad)
                        {
                            //if the object is already in the dictionary just add the relevent portal to the memo list
                            if (readyToTeleport.Keys.Contains(obj))
                            {
                                readyToTeleport[obj].Add((room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject as Portal);
                            }
                            //if not, make a new entry for it
                            else
                            {
                                readyToTeleport.Add(obj, new List<Portal> { (room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject as Portal });
                            }
                        }
                    }
                    //object detection
                    else if (room.abstractRoom.entities[entityCounter] is AbstractPhysicalObject && (room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject != null && (room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject.room == room && !((room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject is Portal))
                    {
                        //variable to detect if the object is ready to teleport.
                        PhysicalObject roomObj = (room.abstractRoom.entities[entityCounter] as AbstractPhysicalObject).realizedObject;
                        // Starts false. The range sampling below can set it to true, and
                        // TeleportHandler's result then overrides it: false after a teleport, so
                        // the object is released below, and true while the object is held or was
                        // just sent here by the sister.
                        bool preTeleport = false;
                        if (!(roomObj is Portal))
                        {
                            //loop that checks for play range.
                            for (int i = 0; i < roomObj.bodyChunks.Length; i++)
                            {
                                //checks to see if a bodyChunk hasn't moved, only needs calculation ones for a body chunk
                                if (!sisterPortal.chunksMoved.Contains(roomObj.bodyChunks[i]))
                                {
                                    // Samples the chunk's path for this frame in pieces of at most
                                    // 20 units; a speed of 45 gives steps 3 and samples at pos,
                                    // pos+vel/3, pos+2vel/3 and pos+vel.
                                    int steps = Mathf.CeilToInt(roomObj.bodyChunks[i].vel.magnitude / 20f);
                                    // A still chunk would give steps 0 and a division by zero
                                    // below, so one step is used and pos is sampled twice.
                                    if (steps == 0)
                                    {
                                        steps = 1;
                                    }
                                    for (int j = 0; j <= steps; j++)
                                    {
                                        //calculate movement of the vel do not use lastPos as some bodychunks can pop up to keep out of the collision tile (such as lizards)
                                        Vector2 calcPos = roomObj.bodyChunks[i].pos + roomObj.bodyChunks[i].vel / steps * j;
                                        for (int k = 0; k < bodyChunks.Length; k++)
                                        {
                                            // Any sample within twice the chunk radius plus 200
                                            // units of any portal chunk marks the object as in
                                            // range; a chunk of radius 10 counts from 220 units
                                            // away.
                                            if (Custom.DistLess(calcPos, bodyChunks[k].pos, roomObj.bodyChunks[i].rad * 2 + 200))
                                            {
                                                preTeleport = true;
                                            }
                                        }
                                    }
                                    // Only the first chunk decides a crossing: its path from pos
                                    // back to lastPos is sampled and checked against the front
                                    // tiles.
                                    if(i == 0)
                                    {
                                        // Same minimum of one step as above, here measured over
                                        // the distance moved since lastPos.
                                        int backSteps = Mathf.CeilToInt((roomObj.firstChunk.lastPos - roomObj.firstChunk.pos).magnitude / 20f);
                                        if (backSteps == 0)
                                        {
                                            backSteps = 1;
                                        }
                                        for (int j = 0; j <= backSteps; j++)
                                        {
                                            Vector2 calcPos = roomObj.bodyChunks[0].pos + (roomObj.bodyChunks[0].lastPos - roomObj.bodyChunks[0].pos) / backSteps * j;
                                            // Only the first half of storedTiles, the front row,
                                            // can trigger a teleport.
                                            for(int k = 0; k< storedTiles.Length/2; k++)
                                            {
                                                if (room.GetTile(room.GetTilePosition(calcPos)) == storedTiles[k])
                                                {
                                                    preTeleport = TeleportHandler(roomObj);
                                                    break;
                                                }
                                            }
                                            // Once TeleportHandler has sent the object, sampling
                                            // stops, so the object is not tested again from its
                                            // new position and sent a second time.
                                            if (objectsTeleported.Contains(roomObj))
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            //remove the portal is objectsHad object is not ready to teleport nor within range. this should be how sprites are removed when they are done moving.
                            if (!preTeleport)
                            {
                                // Releasing the object: its sprite copy is dropped, a claimed
                                // object gets its shifted chunks back, and the room's update list
                                // takes it again unless Mod.objectsHad still lists it or it has
                                // left this room.
                                if (roomObj != null)
                                {
                                    RemoveTeleportSprite(roomObj);
                                }
                                if (objectsHad.Contains(roomObj))
                                {
                                    objectsHad.Remove(roomObj);
                                    MoveChunksBack(roomObj);
                                }
                                if (!room.updateList.Contains(roomObj) && !(Mod.objectsHad.Contains(roomObj)) && roomObj.room == room)
                                {
                                    room.updateList.Add(roomObj);
                                }
                            }
                            else
                            {
                                // Held objects are never claimed, so whatever holds them keeps
                                // updating them, but they still get a sprite copy.
                                bool notHeld = roomObj.grabbedBy.Count == 0;
                                if (notHeld)
                                {
                                    if (!objectsHad.Contains(roomObj))
                                    {
                                        // Claiming the object: from now on this portal updates it,
                                        // and chunks inside the front tiles are shifted to the
                                        // sister side.
                                        objectsHad.Add(roomObj);
                                        MoveChunks(roomObj);
                                    }
                                    if (!(Mod.objectsHad.Contains(roomObj)))
                                    {
                                        // Mod.objectsHad is shared by every portal and is checked
                                        // before a released object is put back on room.updateList,
                                        // so while it lists an object that path does not re-add
                                        // it.
                                        Mod.objectsHad.Add(roomObj);
                                    }
                                    if (room.updateList.Contains(roomObj))
                                    {
                                        // Once it is off the room's update list, the object is
                                        // updated only through the claimed-object loop below.
                                        room.updateList.Remove(roomObj);
                                    }
                                }
                                TeleportSprites(roomObj);
                            }
                        }

                        // Marks each chunk in chunksMoved with a short black spark, once for every
                        // object scanned.
                        foreach (BodyChunk b in chunksMoved)
                        {
                            room.AddObject(new DebugSpark(b.pos, Color.black, 3));
                        }
                    }
                }
				// Every claimed object updates inside this portal's terrain swap: its shifted
				// chunks are brought back first so its own physics runs from its real positions
				// against the borrowed terrain, and they are shifted again afterwards.
				if (objectsHad.Count > 0)
				{
                    //update objectsHad objects within range
                    Dictionary<IntVector2, Room.Tile.TerrainType> originalTerrain;
                    // The original terrain is returned in originalTerrain and restored by
                    // ReplaceTerrain after every claimed object has updated.
                    CopyTerrain(out originalTerrain);
                    foreach (PhysicalObject obj in objectsHad)
                    {
                        MoveChunksBack(obj);
                        //if the object is already supposed to be updated don't update it once more.
                        if (obj.evenUpdate != eu)
                        {
                            // Other portals that also list this object in their objectsHad swap in
                            // their terrain too, so a single update sees every portal the object
                            // overlaps.
                            Dictionary<Portal, Dictionary<IntVector2, Room.Tile.TerrainType>> otherPortalsTerrain = new Dictionary<Portal, Dictionary<IntVector2, Room.Tile.TerrainType>>();
                            if (readyToTeleport.Keys.Contains(obj))
                            {
                                foreach (Portal p in readyToTeleport[obj])
                                {
                                    Dictionary<IntVector2, Room.Tile.TerrainType> savedTerrain;
                                    p.CopyTerrain(out savedTerrain);
                                    otherPortalsTerrain.Add(p, savedTerrain);
                                }
                            }
                            obj.Update(eu);
                            // For players, GrabUpdate runs inside the same terrain swaps as their
                            // Update.
                            if (obj is Player ply)
                            {
                                ply.GrabUpdate(eu);
                            }
                            // The other portals' terrain is put back in the reverse order it was
                            // swapped in, before this portal's own swap is undone.
                            foreach (Portal p in otherPortalsTerrain.Keys.Reverse())
                            {
                                p.ReplaceTerrain(otherPortalsTerrain[p]);
                            }
                        }
                        // Graphics modules are updated every frame, even when the physics update
                        // was skipped by the evenUpdate check.
                        if (obj.graphicsModule != null)
                        {
                            obj.graphicsModule.Update();
                            obj.GraphicsModuleUpdated(true, eu);
                        }
                        if (!(Mod.objectsHad.Contains(obj)))
                        {
                            Mod.objectsHad.Add(obj);
                        }
                        // Chunks go back over to the sister side before the terrain is restored,
                        // and stay there until the next MoveChunksBack.
                        MoveChunks(obj);
                    }
                    // Has to follow every object update: it writes back the front tiles' real
                    // terrain, which CopyTerrain recorded by tile coordinates.
                    ReplaceTerrain(originalTerrain);
                }
                //Restore the position data for objects that need an instant update
                foreach (PhysicalObject obj in objectsTeleported)
                {
                    // Objects this portal sent during this frame lose their sprite copy and any
                    // claim, and go back on the room's update list.
                    if (obj != null)
                    {
                        RemoveTeleportSprite(obj);
                    }
                    if (objectsHad.Contains(obj))
                    {
                        objectsHad.Remove(obj);
                        MoveChunksBack(obj);
                    }
                    if (!room.updateList.Contains(obj))
                    {
                        room.updateList.Add(obj);
                    }
                }
                // Clears the sister's list, not this one. This portal's list survives until the
                // sister's own Update, so the sister's TeleportHandler sees what just arrived from
                // here and does not send it straight back.
                sisterPortal.objectsTeleported.Clear();

                //Spark Update
                sparkHandle.Update();
            }
            //sister portal detection
            else if ((abstractPhysicalObject as AbstractPortal).sisterPortal != null && (abstractPhysicalObject as AbstractPortal).sisterPortal.realizedObject != null)
            {
                // The abstract side already names a realized sister, so the pair is linked through
                // PortalGun.LinkSister; when the sister exists only in abstract form, the next
                // branch activates its room instead.
                PortalGun.LinkSister((abstractPhysicalObject as AbstractPortal).sisterPortal.realizedObject as Portal, this);
            }
            else if((abstractPhysicalObject as AbstractPortal).sisterPortal != null)
            {
                (abstractPhysicalObject as AbstractPortal).sisterPortal.Room.world.ActivateRoom((abstractPhysicalObject as AbstractPortal).sisterPortal.Room);
            }
            else
            {
                // A portal with no sister and flaggedToDelete set removes itself from its abstract
                // room, from its room and from the world.
                if ((abstractPhysicalObject as AbstractPortal).flaggedToDelete)
                {
					//removal from entities should no long be needed here.
					if (abstractPhysicalObject.Room != null && abstractPhysicalObject.Room.entities.Contains(abstractPhysicalObject))
					{
						abstractPhysicalObject.Room.entities.Remove(abstractPhysicalObject); 
					}
					room.RemoveObject(this);
                    abstractPhysicalObject.Destroy();
                    Destroy();
                }
            }
            // Runs on every branch, including right after Destroy in the delete case.
            base.Update(eu);
        }

        /// <summary>
        /// Moves all body chunks of an object that are standing in a tile stored by the portal.
        /// </summary>
        /// <param name="obj"></param>
        public void MoveChunks(PhysicalObject obj)
        {
            //go from one as the first one is always in the first portals tiles
            for (int i = 1; i < obj.bodyChunks.Length; i++)
            {
                // Each chunk whose current tile is a front tile is moved through to the sister and
                // listed in chunksMoved, which both MoveChunksBack and the range check in Update
                // read.
                BodyChunk bodyChunk = obj.bodyChunks[i];
                Room.Tile bodyTile = room.GetTile(room.GetTilePosition(bodyChunk.pos));
                for (int j = 0; j < storedTiles.Length / 2; j++)
                {
                    if (bodyTile == storedTiles[j])
                    {
                        TeleportChunk(bodyChunk);
                        chunksMoved.Add(bodyChunk);
                    }
                }
            }
        }

        /// <summary>
        /// Undoes body chunks flagged by MoveChunks and TeleportBodyChunk
        /// </summary>
        /// <param name="obj"></param>
        public void MoveChunksBack(PhysicalObject obj)
        {
            foreach (BodyChunk bodyChunk in obj.bodyChunks)
            {
                // Only chunks recorded by MoveChunks return, through the sister's TeleportChunk
                // with the sister's own transform; they are dropped from chunksMoved, so a second
                // call does nothing.
                if (chunksMoved.Contains(bodyChunk))
                {
                    sisterPortal.TeleportChunk(bodyChunk);
                    chunksMoved.Remove(bodyChunk);
                }
            }
        }


        /// <summary>
        /// Stores terrain to potentially put back down if it is modified via Update. Un-modifies terrain so the properties of the terrain are unchanged.
        /// </summary>
        /// <param name="grid"></param>
        public void CopyTerrain(out Dictionary<IntVector2, Room.Tile.TerrainType> grid)
        {
            // Keys are tile coordinates, and the first terrain recorded for a tile wins, so a tile
            // reached twice still keeps its true original.
            grid = new Dictionary<IntVector2, Room.Tile.TerrainType>();
            //loop that stores tiles to later be put back down if the parameter objects are accidentally deleted, and undoes any removal after the storage.
            // objects being ran on this loop must be not in range of another object (such as the player accidentally entering a room w/ a portal on a wall behind the solid ground)
            int axis = -1;
            int fixedValue = -1000;
            for (int i = 0; i < size; i++)
            {
                // tile1 walks the front row, while tile2 is always the sister's back tile at its
                // first chunk because its planeVec term is multiplied by 0, so the whole front row
                // takes that one tile's terrain.
                Room.Tile tile1 = room.GetTile(room.GetTilePosition(firstChunk.pos + facing + planeVec * 20 * i));
                Room.Tile tile2 = sisterPortal.room.GetTile(sisterPortal.room.GetTilePosition(sisterPortal.firstChunk.pos - sisterPortal.facing + sisterPortal.planeVec * 20 * 0));
                IntVector2 index = new IntVector2(tile1.X, tile1.Y);
                if (!grid.Keys.Contains(index))
                {
                    grid.Add(index, tile1.Terrain);
                    tile1.Terrain = tile2.Terrain;
                }

                // Remembers the line the front row lies on: X for a portal whose planeVec has no X
                // part, Y otherwise. The wider pass below leaves that line alone.
                if (planeVec.x == 0)
                {
                    axis = 0;
                    fixedValue = tile1.X;
                }
                else
                {
                    axis = 1;
                    fixedValue = tile1.Y;
                }
            }
            //copy the terrain 3 tiles wide to prevent body chunks from phasing out of proper around solid tiles.
            for (int i = 1; i <= 3; i++)
            {
                // Three rows out from the front row along facing, each reaching one chunk past
                // both ends; with size 3, j runs from -1 to 3, giving up to 15 tiles, each copied
                // from the tile stepping the opposite way from the sister's back row.
                for (int j = -1; j <= size; j++)
                {
                    Room.Tile tile1 = room.GetTile(room.GetTilePosition(firstChunk.pos + facing + facing * 2 * i + planeVec * 20 * j));
                    Room.Tile tile2 = sisterPortal.room.GetTile(sisterPortal.room.GetTilePosition(sisterPortal.firstChunk.pos - sisterPortal.facing - sisterPortal.facing * 2 * i + sisterPortal.planeVec * 20 * j));
                    IntVector2 index = new IntVector2(tile1.X, tile1.Y);
                    if (!grid.Keys.Contains(index))
                    {
                        // Tiles on the stored line are skipped, because the first loop already set
                        // their terrain.
                        if (!((axis == 1 && tile1.Y == fixedValue) || (axis == 0 && tile1.X == fixedValue)))
                        {
                            grid.Add(index, tile1.Terrain);
                            tile1.Terrain = tile2.Terrain;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Restores terrain logged by CopyTerrain. slight caveat where if a tile with its properties transformed by CopyTerrain is transformed into another tile that is the same terrain from its starting state, it wont be modified on restoration (such as a slope with slopeside properties flipped, then restored to normal terrain)
        /// </summary>
        /// <param name="grid"></param>
        public void ReplaceTerrain(Dictionary<IntVector2, Room.Tile.TerrainType> grid)
        {
            foreach (IntVector2 tileVec in grid.Keys)
            {
                // Writes back into this portal's room only, so a grid must be replaced by the same
                // portal whose CopyTerrain produced it.
                Room.Tile tile1 = room.GetTile(tileVec);
                tile1.Terrain = grid[tileVec];
            }
        }
        /// <summary>
        /// Collects everything a creature holds, and recursively what held creatures hold, so a
        /// carrier and its load teleport together; an object held twice is listed once.
        /// </summary>
        public static List<PhysicalObject> GetAllGripObjects(Creature creature)
        {
            List<PhysicalObject> output = new List<PhysicalObject>();
            if (creature != null && creature.grasps != null)
            {
                for (int i = 0; i < creature.grasps.Length; i++)
                {
                    if (creature.grasps[i] != null)
                    {
                        // The grabbed object is listed before its own load, and Distinct keeps
                        // first occurrences, so the order runs from the carrier outward.
                        output.Add(creature.grasps[i].grabbed);
                        if (creature.grasps[i].grabbed is Creature)
                        {
                            List<PhysicalObject> found = GetAllGripObjects(creature.grasps[i].grabbed as Creature);
                            foreach (PhysicalObject obj in found)
                            {
                                output.Add(obj);
                            }
                        }
                    }
                }
            }
            return output.Distinct().ToList();
        }
        /// <summary>
        /// Intakes a BodyChunkConnection, and BodyChunk and outputs the adjascent BodyChunk to the parameter BodyChunk
        /// </summary>
        /// <param name="bCC"></param>
        /// <param name="bC"></param>
        /// <returns></returns>
        public BodyChunk GetOtherChunk(BodyChunkConnection bCC, BodyChunk bC)
        {
            if (bCC.chunk1 == bC)
            {
                return bCC.chunk2;
            }
            else if (bCC.chunk2 == bC)
            {
                return bCC.chunk1;
            }
            else
            {
                // A chunk that is not part of the connection is logged and yields null, so callers
                // must handle null.
                Mod.Logger.LogDebug("BodyChunk is not part of the connection!");
                return null;
            }
        }
        /// <summary>
        /// Performs a crossing for an object whose first chunk entered the front tiles. Returns
        /// true to keep the object in range when it is held or was just sent here by the sister,
        /// and false once it and everything it carries have been sent.
        /// </summary>
        public bool TeleportHandler(PhysicalObject obj)
        {
            if (obj is Portal)
            {
                Mod.Logger.LogDebug("no flipping way");
            }
            // The sister's objectsTeleported lists what it sent here this frame; returning true
            // leaves such an object alone instead of bouncing it back.
            if (sisterPortal.objectsTeleported.Contains(obj))
            {
                return true;
            }
            else if (obj.grabbedBy.Count == 0)
            {
                // An unheld object travels with everything it grips; it is added last to the list,
                // and the exit sound plays on its own turn.
                List<PhysicalObject> toTeleport = new List<PhysicalObject>();
                //if the gripped by cunter is 0, teleport it, if not also extract objects gripping the creature and teloeort them
                if (obj is Creature crit)
                {
                    toTeleport = GetAllGripObjects(crit);
                }
                else
                {
                    toTeleport = new List<PhysicalObject>();
                }
                toTeleport.Add(obj);
                foreach (PhysicalObject eachObject in toTeleport)
                {
                    if (!sisterPortal.objectsTeleported.Contains(eachObject))
                    {
                        // The sprite copy is made at the sister portal, using the sister's
                        // transformation values.
                        sisterPortal.TeleportSprites(eachObject);
                        // Listed here so the sister's TeleportHandler refuses to return it; the
                        // sister's Update clears the list.
                        this.objectsTeleported.Add(eachObject);
                        if (objectsHad.Contains(eachObject))
                        {
                            objectsHad.Remove(eachObject);
                            MoveChunksBack(eachObject);
                        }
                        if (!room.updateList.Contains(eachObject))
                        {
                            room.updateList.Add(eachObject);
                        }
                        // RoomWarp runs before Teleport and leaves positions unchanged, so
                        // Teleport still measures offsets from this portal's first chunk after the
                        // object has changed rooms.
                        if (room != sisterPortal.room)
                        {
                            RoomWarp(eachObject, this.room, sisterPortal.room.abstractRoom);
                            Mod.Logger.LogDebug("teleported to another room.");
                        }

                        if (eachObject== obj)
                        {
                            room.PlaySound(Sounds.portal_exit(this), obj.firstChunk);
                        }
                        Teleport(eachObject);
                    }
                }
                if (objectsHad.Contains(obj))
                {
                    objectsHad.Remove(obj);
                    MoveChunksBack(obj);
                }
                if (!room.updateList.Contains(obj))
                {
                    room.updateList.Add(obj);
                }
                return false;
            }
            else
            {
                // Held objects are left to their holder; they cross as part of the holder's load
                // when it is teleported.
                return true;
            }
        }

        /// <summary>
        /// modified logic from PlaceInRoom to move this PhysicalObject's chunks to the last asigned tile, rather than the last grid.
        /// </summary>
        /// <param name="placeRoom"></param>
        public override void PlaceInRoom(Room placeRoom)
        {
            // Base placement runs first; then every chunk is set along planeVec from the middle of
            // the abstract tile, offset by facing.
            base.PlaceInRoom(placeRoom);
            for (int i = 0; i < bodyChunks.Length; i++)
            {
                bodyChunks[i].pos = placeRoom.MiddleOfTile(abstractPhysicalObject.pos) + facing + planeVec * 20 * i;
                // lastPos and lastLastPos match pos, so the first frames show no motion from the
                // old spot.
                bodyChunks[i].lastPos = bodyChunks[i].pos;
                bodyChunks[i].lastLastPos = bodyChunks[i].pos;
            }
        }

        /// <summary>
        /// Converts a tile coordinate to an AITile
        /// </summary>
        /// <param name="r"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static AItile TileToAITile(Room r, Room.Tile t)
        {
            // Indexes the AI map directly by tile coordinates, so the tile must lie inside r's map
            // or the array access throws.
            return r.aimap.map[t.X, t.Y];
        }

        /// <summary>
        /// Changes the accessibility field of all AITiles occupied by this portal to the sister portal's accessibility, and all AITiles occupied by the sister portal to the accessibility of this portal.
        /// </summary>
        public void RedoAccessibility()
        {
            // halfSize equals size, the split between the front and back rows.
            int halfSize = storedTiles.Length / 2;
            // tile copy to ensure the portal doesnt overlap a wall and open a pocket when the room isnt loaded
            Dictionary<IntVector2, Room.Tile.TerrainType> originalTerrain;
            CopyTerrain(out originalTerrain);
            for (int i = 0; i < halfSize; i++)
            {
                // Each front tile keeps its old accessibility in storedAcc and takes the
                // accessibility of the sister's back tile at the same index.
                storedAcc[i] = Portal.TileToAITile(room, storedTiles[i]).acc;
                Portal.TileToAITile(room, storedTiles[i]).acc = Portal.TileToAITile(sisterPortal.room, sisterPortal.storedTiles[i + halfSize]).acc;
            }
            ReplaceTerrain(originalTerrain);
        }

        /// <summary>
        /// Updates every pathfinding creature in the room so that the cells under this portal's
        /// front tiles mirror the cells under the sister's back tiles.
        /// </summary>
        public void CurrentPathfinderUpdate()
        {
            //current pathfinder cpu
            foreach (AbstractCreature abstractCreature in room.abstractRoom.creatures)
            {
                if (abstractCreature.abstractAI != null && abstractCreature.abstractAI.RealAI != null && abstractCreature.abstractAI.RealAI.pathFinder != null)
                {
                    // The accessibility mapping is restarted from the creature's current position
                    // first, and the cell edits below are made after that restart.
                    abstractCreature.abstractAI.RealAI.pathFinder.InitiAccessibilityMapping(abstractCreature.pos, null);
                    for (int i = 0; i < size; i++)
                    {
                        PathFinder.PathingCell pc1 = null;
                        // Tile coordinates become CurrentRoomCells indices by subtracting
                        // coveredArea's left and bottom; with left 10 and bottom 5, tile (14, 7)
                        // is cell (4, 2), and anything outside the array leaves the cell null.
                        int x1 = sisterPortal.storedTiles[i + size].X - abstractCreature.abstractAI.RealAI.pathFinder.coveredArea.left;
                        int y1 = sisterPortal.storedTiles[i + size].Y - abstractCreature.abstractAI.RealAI.pathFinder.coveredArea.bottom;
                        if (x1 >= 0 && x1 < abstractCreature.abstractAI.RealAI.pathFinder.CurrentRoomCells.GetLength(0) && y1 >= 0 && y1 < abstractCreature.abstractAI.RealAI.pathFinder.CurrentRoomCells.GetLength(1))
                        {
                            pc1 = abstractCreature.abstractAI.RealAI.pathFinder.CurrentRoomCells[x1, y1];
                        }

                        PathFinder.PathingCell pc2 = null;
                        int x2 = storedTiles[i].X - abstractCreature.abstractAI.RealAI.pathFinder.coveredArea.left;
                        int y2 = storedTiles[i].Y - abstractCreature.abstractAI.RealAI.pathFinder.coveredArea.bottom;
                        if (x2 >= 0 && x2 < abstractCreature.abstractAI.RealAI.pathFinder.CurrentRoomCells.GetLength(0) && y2 >= 0 && y2 < abstractCreature.abstractAI.RealAI.pathFinder.CurrentRoomCells.GetLength(1))
                        {
                            pc2 = abstractCreature.abstractAI.RealAI.pathFinder.CurrentRoomCells[x2, y2];
                        }
                        // Both cells must exist; if either lies outside the covered area, this
                        // index is skipped.
                        bool run = true;
                        if (pc2 == null && pc1 == null)
                        {
                            run = false;
                        }
                        else if (pc2 == null || pc1 == null)
                        {
                            run = false;
                        }
                        if (run)
                        {
                            // The front cell copies reachability and generation from the sister's
                            // cell and gets a zero, allowed cost to goal and heuristic.
                            pc2.reachable = pc1.reachable;
                            pc2.possibleToGetBackFrom = pc1.possibleToGetBackFrom;
                            pc2.costToGoal = new PathCost(0, PathCost.Legality.Allowed);
                            pc2.heuristicValue = new PathCost(0, PathCost.Legality.Allowed);
                            pc2.generation = pc1.generation;
                            // Recorded both in the shared Mod.cells and in cellsToRemove, which
                            // Destroy uses to take the cell back out of Mod.cells.
                            Mod.cells.Add(pc2);
                            cellsToRemove.Add(pc2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds AI movement links between this portal's front and back tiles and the sister's
        /// back tiles, recording each added or matched connection in connectionsToRemove for
        /// Destroy.
        /// </summary>
        public void TileMapHandler(int roomIndex,PortalMapper pm)
        {
            int halfSize = storedTiles.Length / 2;
            //tile map processing.
            for (int j = 0; j < halfSize; j++)
            {
                // pm is pointed at each front tile and then at its back partner, running its
                // passage and fall-risk passes on each.
                pm.x = storedTiles[j].X;
                pm.y = storedTiles[j].Y;
                pm.FindPassages();
                pm.FindFallRisk();
                pm.x = storedTiles[j + halfSize].X;
                pm.y = storedTiles[j + halfSize].Y;
                pm.FindPassages();
                pm.FindFallRisk();
            }
            // For each back tile, looks for an outgoing connection that lands on the front tile at
            // the same index.
            for (int j = 0; j < storedTiles.Length / 2; j++)
            {
                pm.x = storedTiles[j + halfSize].X;
                pm.y = storedTiles[j + halfSize].Y;
                foreach (MovementConnection mC in pm.map.map[pm.x, pm.y].outgoingPaths)
                {
                    MovementConnection outDir = mC;
                    if (pm.map.map[outDir.destinationCoord.x, outDir.destinationCoord.y] == pm.map.map[storedTiles[j].X, storedTiles[j].Y])
                    {
                        //removing explicit incoming paths
                        if (!(connectionsToRemove.Keys.Contains(pm.map.map[pm.x, pm.y].outgoingPaths)))
                        {
                            // The matched connection is recorded under the back tile's
                            // outgoingPaths, so Destroy removes that link as well.
                            connectionsToRemove.Add(pm.map.map[pm.x, pm.y].outgoingPaths, new MovementConnection[] { outDir });
                        }
                        else
                        {
                            // The array grows through LINQ Append and ToArray, keeping the
                            // connections already recorded for the same list.
                            connectionsToRemove[pm.map.map[pm.x, pm.y].outgoingPaths] = connectionsToRemove[pm.map.map[pm.x, pm.y].outgoingPaths].Append(outDir).ToArray();
                        }
                        MovementConnection.MovementType tempType = outDir.type;
                        //create new outgoing path from the sister tile to this portal.
                        MovementConnection inDir = new MovementConnection(outDir.type, outDir.destinationCoord, new WorldCoordinate(roomIndex, storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y, -1), outDir.distance);
                        room.aimap.getAItile(storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y).incomingPaths.Add(inDir);
                        //in dir to this portals new dir respectively
                        MovementConnection outDir3 = new MovementConnection(tempType, new WorldCoordinate(sisterPortal.room.abstractRoom.index, sisterPortal.storedTiles[j + halfSize].X, sisterPortal.storedTiles[j + halfSize].Y, -1), outDir.destinationCoord, 0);
                        // The same inDir is also added to the front tile's incomingPaths and
                        // outgoingPaths, and is recorded under each of those lists and under the
                        // back tile's incomingPaths.
                        room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).incomingPaths.Add(inDir);
                        if (!(connectionsToRemove.Keys.Contains(room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).incomingPaths)))
                        {
                            connectionsToRemove.Add(room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).incomingPaths, new MovementConnection[] { inDir });
                        }
                        else
                        {
                            connectionsToRemove[room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).incomingPaths] = connectionsToRemove[room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).incomingPaths].Append(inDir).ToArray();
                        }
                        //in dir to sisters incoming route that has been temped
                        MovementConnection outDir2 = new MovementConnection(tempType, outDir.destinationCoord, new WorldCoordinate(roomIndex, storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y, -1), outDir.distance);
                        room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).outgoingPaths.Add(inDir);
                        //manage removal
                        if (!(connectionsToRemove.Keys.Contains(room.aimap.getAItile(storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y).incomingPaths)))
                        {
                            connectionsToRemove.Add(room.aimap.getAItile(storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y).incomingPaths, new MovementConnection[] { inDir });
                        }
                        else
                        {
                            connectionsToRemove[room.aimap.getAItile(storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y).incomingPaths] = connectionsToRemove[room.aimap.getAItile(storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y).incomingPaths].Append(inDir).ToArray();
                        }
                        if (!(connectionsToRemove.Keys.Contains(room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).outgoingPaths)))
                        {
                            connectionsToRemove.Add(room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).outgoingPaths, new MovementConnection[] { inDir });
                        }
                        else
                        {
                            connectionsToRemove[room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).outgoingPaths] = connectionsToRemove[room.aimap.getAItile(storedTiles[j].X, storedTiles[j].Y).outgoingPaths].Append(inDir).ToArray();
                        }
                        //outdir to sisters outdir
                        inDir = new MovementConnection(mC.type, new WorldCoordinate(roomIndex, storedTiles[j + halfSize].X, storedTiles[j + halfSize].Y, -1), outDir.destinationCoord, 0);
                        // inDir is replaced by a zero-distance link from this portal's back tile
                        // to the front tile, added to the sister's back tile outgoingPaths and
                        // recorded there for removal.
                        sisterPortal.room.aimap.getAItile(sisterPortal.storedTiles[j + halfSize].X, sisterPortal.storedTiles[j + halfSize].Y).outgoingPaths.Add(inDir);
                        //manage removal
                        if (!(connectionsToRemove.Keys.Contains(sisterPortal.room.aimap.getAItile(sisterPortal.storedTiles[j + halfSize].X, sisterPortal.storedTiles[j + halfSize].Y).outgoingPaths)))
                        {
                            connectionsToRemove.Add(sisterPortal.room.aimap.getAItile(sisterPortal.storedTiles[j + halfSize].X, sisterPortal.storedTiles[j + halfSize].Y).outgoingPaths, new MovementConnection[] { inDir });
                        }
                        else
                        {
                            connectionsToRemove[sisterPortal.room.aimap.getAItile(sisterPortal.storedTiles[j + halfSize].X, sisterPortal.storedTiles[j + halfSize].Y).outgoingPaths] = connectionsToRemove[sisterPortal.room.aimap.getAItile(sisterPortal.storedTiles[j + halfSize].X, sisterPortal.storedTiles[j + halfSize].Y).outgoingPaths].Append(inDir).ToArray();
                        }
                        // Only the first matching connection for each back tile is handled.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// All funcitons necessary to turn this object into a IDrawable
        /// </summary>
        /// <param name="sLeaser"></param>
        /// <param name="rCam"></param>
        /// <param name="newContatiner"></param>
        public void AddToContainer(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, FContainer newContatiner)
        {
            // Without a given container the sprite goes to the camera's Items layer; removing it
            // first keeps it in a single container.
            if (newContatiner == null)
            {
                newContatiner = rCam.ReturnFContainer("Items");
            }
            sLeaser.sprites[0].RemoveFromContainer();
            newContatiner.AddChild(sLeaser.sprites[0]);
        }
        public void ApplyPalette(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, RoomPalette palette)
        {
            // The portal keeps its own color whatever the palette is.
            sLeaser.sprites[0].color = color;
        }

        /// <summary>
        /// Draws the actual sprite information for this portal.
        /// </summary>
        /// <param name="sLeaser"></param>
        /// <param name="rCam"></param>
        /// <param name="timeStacker"></param>
        /// <param name="camPos"></param>
        public void DrawSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam, float timeStacker, Vector2 camPos)
        {
            // The sprite follows the first chunk in camera space.
            sLeaser.sprites[0].x = bodyChunks[0].pos.x - camPos.x;
            sLeaser.sprites[0].y = bodyChunks[0].pos.y - camPos.y;
            sLeaser.sprites[0].color = color;
            // Sprites are dropped once the portal is slated for deletion or the camera shows
            // another room.
            if (slatedForDeletetion || !(room == rCam.room))
            {
                sLeaser.CleanSpritesAndRemove();
            }
        }

        /// <summary>
        /// Internal logic for initializing a portal as an IDrawable. parts of the scale and rotation logic are redundant but left in for visualization of the sprite and the limbs of the sprite.
        /// </summary>
        /// <param name="sLeaser"></param>
        /// <param name="rCam"></param>
        public void InitiateSprites(RoomCamera.SpriteLeaser sLeaser, RoomCamera rCam)
        {
            sLeaser.sprites = new FSprite[1];
            sLeaser.sprites[0] = new FSprite("assets\\portal", true);
            // scale sets both axes to 0.025 per chunk, then X is narrowed to 0.1; size 4 gives
            // scaleY 0.1, and the anchor's y of 0.5/size, here 0.125, sits in the middle of the
            // first of size equal segments, where chunk 0 is.
            sLeaser.sprites[0].scale = 0.025f * size;
            sLeaser.sprites[0].scaleX = 0.1f;
            sLeaser.sprites[0].SetAnchor(0.05f, 0.5f / size);
            AddToContainer(sLeaser, rCam, null);
            // Side-facing portals scale X by facing.x/10, so a portal facing left is mirrored.
            if (facing.x != 0)
            {
                sLeaser.sprites[0].scaleX *= (facing.x / 10);
            }
            // Floor and ceiling portals turn 270 or 90 degrees depending on whether facing.y and
            // planeVec.x share a sign.
            if ((facing.y > 0 && planeVec.x > 0) || (facing.y < 0 && planeVec.x < 0))
            {
                sLeaser.sprites[0].RotateAroundPointRelative(Vector2.zero, 270);
            }
            else if ((facing.y < 0 && planeVec.x > 0) || (facing.y > 0 && planeVec.x < 0))
            {
                sLeaser.sprites[0].RotateAroundPointRelative(Vector2.zero, 90);
            }
            // A portal with no X facing is also scaled on X by planeVec.x, with an extra half turn
            // when it faces up.
            if (facing.x == 0)
            {
                if (facing.y > 0)
                {
                    sLeaser.sprites[0].ScaleAroundPointRelative(Vector2.zero, -planeVec.x, 1);
                    sLeaser.sprites[0].RotateAroundPointRelative(Vector2.zero, 180);
                }
                else
                {
                    sLeaser.sprites[0].ScaleAroundPointRelative(Vector2.zero, +planeVec.x, 1);
                }
            }
        }

        /// <summary>
        /// stores tiles as thier first and last tiles, if there is no tile at the given position the tiles are stored to be solid.
        /// </summary>
        public void TerrainHandle()
        {
            // For each chunk, the tile one facing step ahead and the tile one step behind are
            // stored at i and i+size; a null tile is replaced by a new Solid tile at the same
            // coordinates, so storedTiles holds no nulls afterwards.
            for (int i = 0; i < bodyChunks.Length; i++)
            {
                storedTiles[i] = room.GetTile(room.GetTilePosition(firstChunk.pos + facing + planeVec * 20 * i));
                storedTiles[i + bodyChunks.Length] = room.GetTile(room.GetTilePosition(firstChunk.pos - facing + planeVec * 20 * i));
                if (storedTiles[i] == null)
                {
                    IntVector2 tilePos1 = room.GetTilePosition(firstChunk.pos + facing + planeVec * 20 * i);
                    storedTiles[i] = new Room.Tile(tilePos1.x, tilePos1.y, Room.Tile.TerrainType.Solid, false, false, false, -1, 0);
                }
                if (storedTiles[i + bodyChunks.Length] == null)
                {
                    IntVector2 tilePos2 = room.GetTilePosition(firstChunk.pos - facing + planeVec * 20 * i);
                    storedTiles[i + bodyChunks.Length] = new Room.Tile(tilePos2.x, tilePos2.y, Room.Tile.TerrainType.Solid, false, false, false, -1, 0);
                }
            }
        }

        /// <summary>
        /// Stores body chunk data to be stored and later applied.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Dictionary<PhysicalObject, List<Vector2>> StorePoss(PhysicalObject obj)
        {
            // Saves the object and everything it grips, four vectors per chunk in the order pos,
            // lastPos, lastLastPos, vel; for example, chunk 2's velocity sits at index 11.
            Dictionary<PhysicalObject, List<Vector2>> output = new Dictionary<PhysicalObject, List<Vector2>>();
            List<PhysicalObject> objects;
            if (obj is Creature)
            {
                objects = GetAllGripObjects(obj as Creature);
            }
            else
            {
                objects = new List<PhysicalObject>();
            }
            objects.Add(obj);
            foreach (PhysicalObject physicalObject in objects)
            {
                List<Vector2> vectors = new List<Vector2>();
                for (int i = 0; i < physicalObject.bodyChunks.Length; i++)
                {
                    vectors.Add(physicalObject.bodyChunks[i].pos);
                    vectors.Add(physicalObject.bodyChunks[i].lastPos);
                    vectors.Add(physicalObject.bodyChunks[i].lastLastPos);
                    vectors.Add(physicalObject.bodyChunks[i].vel);
                }
                output.Add(physicalObject, vectors);
            }
            return output;
        }

        /// <summary>
        /// Restores stored body chunk data.
        /// </summary>
        /// <param name="input"></param>
        public static void UnstorePoss(Dictionary<PhysicalObject, List<Vector2>> input)
        {
            foreach (PhysicalObject physicalObject in input.Keys)
            {
                // Reads back the same layout, i*4 plus 0 to 3, so each object must still have the
                // chunk count it had when stored.
                for (int i = 0; i < physicalObject.bodyChunks.Length; i++)
                {
                    physicalObject.bodyChunks[i].pos = input[physicalObject][i * 4];
                    physicalObject.bodyChunks[i].lastPos = input[physicalObject][i * 4 + 1];
                    physicalObject.bodyChunks[i].lastLastPos = input[physicalObject][i * 4 + 2];
                    physicalObject.bodyChunks[i].vel = input[physicalObject][i * 4 + 3];
                }
            }
        }

        /// <summary>
        /// Moves an object into another abstract room, realizing that room if needed, and leaves
        /// every chunk position, and for players the graphics positions, as they were before, so
        /// coordinates from the old room carry over.
        /// </summary>
        public static void RoomWarp(PhysicalObject obj, Room currentRoom, AbstractRoom newRoom, WorldCoordinate coord = default)
        {
            bool isPlayer = obj is Player;
            Vector2[,] tempDrawPos = null;
            Vector2[] tempBodyPartPos = new Vector2[0];
            if (isPlayer)
            {
                // Keeps a reference to the drawPositions array and copies each body part position;
                // both are put back after placement.
                tempDrawPos = (obj.graphicsModule as PlayerGraphics).drawPositions;
                tempBodyPartPos = new Vector2[(obj.graphicsModule as PlayerGraphics).bodyParts.Length];
                for (int i = 0; i < (obj.graphicsModule as PlayerGraphics).bodyParts.Length; i++)
                {
                    tempBodyPartPos[i] = (obj.graphicsModule as PlayerGraphics).bodyParts[i].pos;
                }
            }
            // Positions are saved before removal and placement and written back once the object is
            // in the new room.
            var savedPositions = StorePoss(obj);
            currentRoom.RemoveObject(obj);
            if (newRoom.realizedRoom == null)
            {
                currentRoom.game.world.ActivateRoom(newRoom);
            }
            WorldCoordinate worldCoord = coord;
            // Without a coordinate the object is moved to tile (0, 0) of the new room with node
            // -1; its chunks are restored right after, so only the abstract coordinate keeps that
            // value.
            if (worldCoord == default)
            {
                worldCoord = new WorldCoordinate(newRoom.index, 0, 0, -1);
            }
            obj.abstractPhysicalObject.Move(worldCoord);
            obj.PlaceInRoom(newRoom.realizedRoom);
            // When camera 0 follows the creature, sound is silenced and the camera moves to the
            // new room with it.
            if (obj.abstractPhysicalObject is AbstractCreature && (obj.abstractPhysicalObject as AbstractCreature).FollowedByCamera(0))
            {
                currentRoom.game.cameras[0].virtualMicrophone.AllQuiet();
                currentRoom.game.cameras[0].MoveCamera(newRoom.realizedRoom, 0);
            }
            // Puts back the positions saved before placement, now in the new room.
            UnstorePoss(savedPositions);
            if(isPlayer)
            {
                (obj.graphicsModule as PlayerGraphics).drawPositions = tempDrawPos;
                for (int j = 0; j < (obj.graphicsModule as PlayerGraphics).bodyParts.Length; j++)
                {
                    (obj.graphicsModule as PlayerGraphics).bodyParts[j].pos = tempBodyPartPos[j];
                }
            }
        }

        /// <summary>
        /// Function to teleport an object from one portal to another
        /// </summary>
        /// <param name="obj"></param>
        public void Teleport(PhysicalObject obj)
        {
            if (obj is Portal)
            {
                Mod.Logger.LogDebug(("are you serious"));
            }
            if (sisterPortal != null)
            {
                List<Vector2> chunkOffsets = new List<Vector2>();
                //transformation data of the two portals
                TransformationLogic(out float rotate, out int flipX, out int flipY);
                //use an array of relative teleported positions in respect to this portal
                for (int i = 0; i < obj.bodyChunks.Count(); i++)
                {
                    // Each chunk's offset from this portal's first chunk is rotated, flipped and
                    // added to the sister's first chunk; with rotate 0 and flipX -1, a chunk at
                    // (5, 12) from here moving (3, 0) arrives at (-5, 12) from the sister moving
                    // (-3, 0).
                    Vector2 posOffset = new Vector2(obj.bodyChunks[i].pos.x - (firstChunk.pos.x), obj.bodyChunks[i].pos.y - (firstChunk.pos.y));
                    posOffset = rotateVector(posOffset, rotate);
                    posOffset.x *= flipX;
                    posOffset.y *= flipY;
                    chunkOffsets.Add(posOffset);
                }

                //body chunk teleportation loop
                for (int i = 0; i < chunkOffsets.Count; i++)
                {
                    // lastPos is carried as a delta from pos and lastLastPos as a delta from
                    // lastPos, so the chunk's recent motion keeps its shape after the turn.
                    Vector2 lastPosOffset = obj.bodyChunks[i].lastPos - obj.bodyChunks[i].pos;
                    lastPosOffset = rotateVector(lastPosOffset, rotate);
                    lastPosOffset.x *= flipX;
                    lastPosOffset.y *= flipY;

                    Vector2 lastLastPosOffset = obj.bodyChunks[i].lastLastPos - obj.bodyChunks[i].lastPos;
                    lastLastPosOffset = rotateVector(lastLastPosOffset, rotate);
                    lastLastPosOffset.x *= flipX;
                    lastLastPosOffset.y *= flipY;

                    //setting body chunk position logic
                    obj.bodyChunks[i].pos = sisterPortal.firstChunk.pos + chunkOffsets[i];
                    obj.bodyChunks[i].lastPos = obj.bodyChunks[i].pos + lastPosOffset;
                    obj.bodyChunks[i].lastLastPos = obj.bodyChunks[i].lastPos + lastLastPosOffset;
                    obj.bodyChunks[i].vel = rotateVector(obj.bodyChunks[i].vel, rotate);
                    obj.bodyChunks[i].vel.x *= flipX;
                    obj.bodyChunks[i].vel.y *= flipY;
                }

                // Weapon orientation and throw direction get the same rotation and flip.
                if (obj is Weapon wep)
                {
                    // Unity multiplies two Vector2 values component by component, so flip applies
                    // flipX to X and flipY to Y.
                    Vector2 flip = new Vector2(flipX, flipY);
                    wep.rotation = rotateVector(wep.rotation, rotate) * flip;
                    wep.lastRotation = rotateVector(wep.lastRotation, rotate) * flip;
                    Vector2 rotatedThrowDir = rotateVector(wep.throwDir.ToVector2(), rotate) * flip;
                    // The turned throw direction is cast back to integers, which truncates toward
                    // zero.
                    wep.throwDir = new IntVector2((int)rotatedThrowDir.x, (int)rotatedThrowDir.y);
                    if (wep.setRotation != null)
                    {
                        wep.setRotation = rotateVector((Vector2)wep.setRotation, rotate) * flip;
                    }
                }
                if (obj is Player)
                {
                    // Player body parts and draw positions move with the chunks, so drawing starts
                    // at the new place rather than interpolating from the old one.
                    PlayerGraphics pGraphics = obj.graphicsModule as PlayerGraphics;
                    List<Vector2> bodyPartOffsets = new List<Vector2>();
                    for (int i = 0; i < pGraphics.bodyParts.Length; i++)
                    {
                        Vector2 partOffset = new Vector2(pGraphics.bodyParts[i].pos.x - firstChunk.pos.x, pGraphics.bodyParts[i].pos.y - firstChunk.pos.y);
                        partOffset = rotateVector(partOffset, rotate);
                        partOffset.x *= flipX;
                        partOffset.y *= flipY;
                        bodyPartOffsets.Add(partOffset);
                    }
                    for (int i = 0; i < bodyPartOffsets.Count; i++)
                    {
                        Vector2 partLastPosOffset = pGraphics.bodyParts[i].lastPos - pGraphics.bodyParts[i].pos;
                        partLastPosOffset = rotateVector(partLastPosOffset, rotate);
                        partLastPosOffset.x *= flipX;
                        partLastPosOffset.y *= flipY;

                        pGraphics.bodyParts[i].pos = sisterPortal.firstChunk.pos + bodyPartOffsets[i];
                        pGraphics.bodyParts[i].lastPos = pGraphics.bodyParts[i].pos + partLastPosOffset;
                    }
                    for (int chunkIndex = 0; chunkIndex < pGraphics.owner.bodyChunks.Length; chunkIndex++)
                    {
                        pGraphics.drawPositions[chunkIndex, 0] = pGraphics.owner.bodyChunks[chunkIndex].pos;
                        pGraphics.drawPositions[chunkIndex, 1] = pGraphics.owner.bodyChunks[chunkIndex].lastPos;
                    }
                    // A stuck-feet point is reflected through the sister's first chunk, and it is
                    // kept only when the pair needs no X flip and no rotation.
                    if((obj as Player).feetStuckPos !=null)
                    {
                        (obj as Player).feetStuckPos = sisterPortal.firstChunk.pos + (firstChunk.pos - (Vector2)(obj as Player).feetStuckPos);
                        if(flipX != 1)
                        {
                            (obj as Player).feetStuckPos = null;
                        }
                        if(rotate != 0)
                        {
                            (obj as Player).feetStuckPos = null;
                        }
                    }
                }

                // Drops this portal's sprite copy of the object now that the object is at the
                // sister.
                RemoveTeleportSprite(obj);
            }
            else
            {
                Mod.Logger.LogDebug("Link is null");
            }
        }

        /// <summary>
        /// Teleports a body chunk from one portal to another.
        /// </summary>
        /// <param name="bodyChunk"></param>
        public void TeleportChunk(BodyChunk bodyChunk)
        {
            // Unlike Teleport, all three positions are offsets taken directly from this portal's
            // first chunk rather than chained from one another.
            Vector2 posOffset = bodyChunk.pos - firstChunk.pos;
            Vector2 lastPosOffset = bodyChunk.lastPos - firstChunk.pos;
            Vector2 lastLastPosOffset = bodyChunk.lastLastPos - firstChunk.pos;
            TransformationLogic(out float rotate, out int flipX, out int flipY);


            posOffset = rotateVector(posOffset, rotate);
            posOffset.x *= flipX;
            posOffset.y *= flipY;
            lastPosOffset = rotateVector(lastPosOffset, rotate);
            lastPosOffset.x *= flipX;
            lastPosOffset.y *= flipY;
            lastLastPosOffset = rotateVector(lastLastPosOffset, rotate);
            lastLastPosOffset.x *= flipX;
            lastLastPosOffset.y *= flipY;

            bodyChunk.pos = sisterPortal.firstChunk.pos + posOffset;
            bodyChunk.lastPos = sisterPortal.firstChunk.pos + lastPosOffset;
            bodyChunk.lastLastPos = sisterPortal.firstChunk.pos + lastLastPosOffset;
            bodyChunk.vel = rotateVector(bodyChunk.vel, rotate);
            bodyChunk.vel.x *= flipX;
            bodyChunk.vel.y *= flipY;
        }

        /// <summary>
        /// adds sprites to sister portal
        /// </summary>
        /// <param name="obj"></param>
        public void TeleportSprites(PhysicalObject obj)
        {
            // Creates at most one PortalGraphics copy per graphics module, or per drawable object
            // that has no module.
            PortalGraphics newCopy = null;
            if (obj.graphicsModule != null)
            {
                bool alreadyCopied = false;
                for (int i = 0; i < graphicsDupe.Count; i++)
                {
                    if (graphicsDupe[i].GraphicsModules.Contains(obj.graphicsModule))
                    {
                        alreadyCopied = true;
                    }
                }

                //ensure graphicsHad doesnt have duplicate elements
                if (!alreadyCopied)
                {
                    PortalGraphics pGraphics = new PortalGraphics(this, false);
                    pGraphics.AddItemToList(obj.graphicsModule);
                    graphicsDupe.Add(pGraphics);
                    newCopy = pGraphics;
                }
            }
            //only taken if there is no graphics module
            else if (obj is IDrawable)
            {
                bool alreadyCopied = false;
                for (int i = 0; i < graphicsDupe.Count; i++)
                {
                    if (graphicsDupe[i].alternate != null)
                    {
                        if (graphicsDupe[i].alternate == obj)
                        {
                            alreadyCopied = true;
                        }
                    }
                }
                if (!alreadyCopied)
                {
                    PortalGraphics pGraphics = new PortalGraphics(this, false);
                    pGraphics.alternate = obj as IDrawable;
                    graphicsDupe.Add(pGraphics);
                    // A drawable without a module is loaded at once; a module copy takes the
                    // module through AddItemToList instead.
                    pGraphics.Load();
                    newCopy = pGraphics;
                }
            }


            // Only a copy made in this call gets this portal's rotation and flips; an object
            // already copied keeps the values its copy was given then.
            if (newCopy != null)
            {
                TransformationLogic(out float rotate, out int flipX, out int flipY);
                newCopy.xMult = flipX;
                newCopy.yMult = flipY;
                newCopy.rotate = rotate;
            }
        }

        /// <summary>
        /// Removes a sprite from another portal.
        /// </summary>
        /// <param name="obj">object in question</param>
        public void RemoveTeleportSprite(PhysicalObject obj)
        {
            // A null object is only logged. Otherwise each copy that holds the object's module, or
            // the object itself when it has none, is told to disappear; the copies remain in
            // graphicsDupe.
            if (obj == null)
            {
                Mod.Logger.LogDebug("RemoveTeleportSprite object was null");
            }
            else
            {
                if (obj.graphicsModule != null)
                {
                    for (int i = 0; i < graphicsDupe.Count; i++)
                    {
                        if (graphicsDupe[i].GraphicsModules.Contains(obj.graphicsModule))
                        {
                            graphicsDupe[i].Disappear(obj.graphicsModule);
                        }
                    }
                }
                else if (obj is IDrawable)
                {
                    for (int i = 0; i < graphicsDupe.Count; i++)
                    {
                        if (graphicsDupe[i].alternate != null)
                        {
                            if (graphicsDupe[i].alternate == obj)
                            {
                                graphicsDupe[i].Disappear();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Innate PhysicalObject.Destroy function to be modified for usage with this object.
        /// </summary>
        public override void Destroy()
        {
            // Teardown: sprite copies vanish, recorded AI connections are removed from their
            // lists, front tiles are set Solid, pathing cells leave Mod.cells, and claimed objects
            // rejoin the room's update list before the base Destroy.
            foreach (PortalGraphics p in graphicsDupe)
            {
                p.Disappear();
            }
			if(connectionsToRemove != null)
			{
				foreach (List<MovementConnection> list in connectionsToRemove.Keys)
				{
					foreach (MovementConnection connection in connectionsToRemove[list])
					{
						list.Remove(connection);
					}
				}
			}
            // storedTiles[0] stays null until TerrainHandle runs, so a portal whose tiles were
            // never stored skips the accessibility reset.
            if(storedTiles[0] != null)
            {
                for (int j = 0; j < storedTiles.Length / 2; j++)
                {
                    Portal.TileToAITile(room, storedTiles[j]).acc = AItile.Accessibility.Solid;
                }
            }
            if(cellsToRemove != null)
            {
                for (int i = 0; i < cellsToRemove.Count; i++)
                {
                    Mod.cells.Remove(cellsToRemove[i]);
                }
            }
            foreach (PhysicalObject obj in objectsHad)
            {
                if (!room.updateList.Contains(obj))
                {
                    room.updateList.Add(obj);
                }
            }
            base.Destroy();
        }

        /// <summary>
        /// Behemoth of transformationinfo logic to be used to transform body chunk data between sets of portals.
        /// </summary>
        public void UpdateTransformationLogic()
        {
            // Starts from the identity; a planeVec with no positive Y and no X part matches none
            // of the branches and keeps it.
            int flipX = 1;
            int flipY = 1;
            float rotate = 0;
            if (planeVec.y > 0)
            {
                // Wall portals: with this facing (1, 0) and a wall sister facing (-1, 0), flipX
                // stays 1 and rotate drops to 0, giving the identity, while a sister facing the
                // same way gives flipX -1, a mirror.
                if (facing.x - sisterPortal.planeVec.x * 10 == 0 || facing.x == sisterPortal.facing.x)
                {
                    flipX = -1;
                }

                if (facing.x > 0)
                {
                    rotate = 270;
                }
                else if (facing.x < 0)
                {
                    rotate = 90;
                }

                // A sister on a floor facing up reverses the angle and inverts flipX.
                if (sisterPortal.facing.y > 0)
                {
                    flipX *= -1;
                    rotate = 360 - rotate;
                }
                if (sisterPortal.facing.y == 0)
                {
                    rotate = 0;
                }
            }
            else if (planeVec.x > 0)
            {
                // Horizontal portals with a positive planeVec.x start at 270 degrees; the negative
                // case below mirrors this starting at 90. When the sister is horizontal too,
                // rotate returns to 0.
                rotate = 270;
                if (planeVec.x * facing.y - sisterPortal.facing.x == 0)
                {
                    flipX = 1;
                }
                else if (planeVec.x * facing.y + sisterPortal.facing.x == 0)
                {
                    flipX = -1;
                }

                // With both planeVecs (1, 0) and facings (0, f) and (0, -f) for a nonzero f, no
                // flip branch fires, this check leaves rotate 0 and flipX 1, and the differing
                // facings keep flipY 1, the identity; equal facings would set flipY to -1.
                if (planeVec.x + sisterPortal.planeVec.x == 0)
                {
                    rotate = 0;
                    flipX *= -1;
                }
                else if (planeVec.x - sisterPortal.planeVec.x == 0)
                {
                    rotate = 0;
                    flipX = 1;
                }
                if (facing.y == sisterPortal.facing.y)
                {
                    flipY = -1;
                }
            }
            else if (planeVec.x < 0)
            {
                rotate = 90;
                if (planeVec.x * facing.y - sisterPortal.facing.x == 0)
                {
                    flipX = 1;
                }
                else if (planeVec.x * facing.y + sisterPortal.facing.x == 0)
                {
                    flipX = -1;
                }

                if (planeVec.x + sisterPortal.planeVec.x == 0)
                {
                    rotate = 0;
                    flipX *= -1;
                }
                else if (planeVec.x - sisterPortal.planeVec.x == 0)
                {
                    rotate = 0;
                    flipX = 1;
                }
                if (facing.y == sisterPortal.facing.y)
                {
                    flipY = -1;
                }
            }

            // Stored only here, and it reads sisterPortal, so it has to run after linking and
            // before Teleport, TeleportChunk or TeleportSprites read the values through
            // TransformationLogic.
            transformationInfo.rotate = rotate;
            transformationInfo.flipX = flipX;
            transformationInfo.flipY = flipY;
        }

        /// <summary>
        /// Method to extract values from the transformationInfo struct.
        /// </summary>
        /// <param name="rotate"></param>
        /// <param name="flipX"></param>
        /// <param name="flipY"></param>
        public void TransformationLogic(out float rotate, out int flipX, out int flipY)
        {
            // The out parameters are value copies, so changing them leaves transformationInfo
            // untouched.
            rotate = transformationInfo.rotate;
            flipX = transformationInfo.flipX;
            flipY = transformationInfo.flipY;
        }

        /// <summary>
        /// effect that adds sparks to notify the player the portal was shot.
        /// </summary>
        public void Sizzle()
        {
            // Adds twelve sparks in all at random whole-degree angles from 0 to 359; the ten made
            // in the loop get a lifeTime from 5 to 14.
            room.AddObject(new PortalSpark(new Vector2(this.firstChunk.pos.x * 20, this.firstChunk.pos.y * 20), UnityEngine.Random.Range(0, 360), color));
            for (int i = 10; i > 0; i--)
            {
                Vector2 tempPos = new Vector2(this.firstChunk.pos.x * 20, this.firstChunk.pos.y * 20);
                room.AddObject(new PortalSpark(tempPos, UnityEngine.Random.Range(0, 360), color) { lifeTime = UnityEngine.Random.Range(5, 15) });
            }
            room.AddObject(new PortalSpark(new Vector2(this.firstChunk.pos.x * 20, this.firstChunk.pos.y * 20), UnityEngine.Random.Range(0, 360), color));
        }

        /// <summary>
        /// helper function to rotate vectors.
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="deg"></param>
        /// <returns></returns>
        public static Vector2 rotateVector(Vector2 vec, float deg)
        {
            // Adds deg, converted to radians, to the vector's angle from RXUtils.GetRadians and
            // rebuilds the vector at the same length from cosine and negative sine, so the turning
            // direction follows GetRadians's angle convention; a zero vector stays zero.
            float rads = RXUtils.GetRadians(vec) + (deg * Mathf.PI / 180);
            return new Vector2(Mathf.Cos(rads), -Mathf.Sin(rads)) * vec.magnitude;
        }

        /// <summary>
        /// helper function to rotate vectors against a pivot point
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="vec"></param>
        /// <param name="deg"></param>
        /// <returns></returns>
        public static Vector2 rotateVector(Vector2 pos, Vector2 vec, float deg)
        {
            // Applies the same turn to vec measured from the pivot pos, then adds the pivot back.
            Vector2 realPos = vec - pos;
            float rads = RXUtils.GetRadians(realPos) + (deg * Mathf.PI / 180);
            return new Vector2(Mathf.Cos(rads), -Mathf.Sin(rads)) * realPos.magnitude + pos;
        }
    }
}
