/*
 * Sets up a BepInEx plugin that registers the portal gun and portal items with Fisobs and changes
 * Rain World through On hooks (wrappers around the original method) and IL hooks (edits to method
 * bodies). Several static lists and dictionaries are shared between hooks and other classes:
 * stayRealized keeps rooms loaded, cells makes pathing into chosen cells cost nothing, and
 * ColorArray and cells are emptied whenever a game exits, restarts or an arena session ends.
 * OnEnable installs the hooks. Options are registered only after the game's own OnModsInit has
 * run. Sounds are initialised both in Awake and again in that OnModsInit hook.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Fisobs.Core;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RWCustom;
using UnityEngine;

namespace PortalGun;

[BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
class Mod : BaseUnityPlugin
{
    /// <summary>
    /// Identity passed to BepInPlugin; PLUGIN_GUID is also the key the options interface is
    /// registered under in oninit.
    /// </summary>
    public const string PLUGIN_GUID = "gg.pgun";
    public const string PLUGIN_VERSION = "0.0";
    public const string PLUGIN_NAME = "PortalGun";
    /// <summary>
    /// Pathing cells whose incoming connections get zero resistance in portalpathhook; cleared on
    /// exit, restart and arena end.
    /// </summary>
    public static List<PathFinder.PathingCell> cells = new List<PathFinder.PathingCell>();

    /// <summary>
    /// Realized rooms listed here report a deletion factor of 0 in DeletionFactorHook.
    /// </summary>
    public static List<Room> stayRealized = new List<Room>();
    /// <summary>
    /// Starts as a standalone source and is replaced by the plugin's own BepInEx logger in
    /// OnEnable, so static lambdas log through whichever one is current.
    /// </summary>
    public static ManualLogSource Logger = new("Portal Gun");

    /// <summary>
    /// Colours kept per gun instance; cleared with cells so references do not carry over into the
    /// next game or session.
    /// </summary>
    public static Dictionary<PortalGun, Color[]> ColorArray = new();

    private ModOptions Options;

    

    /// <summary>
    /// Emptied after every Room.Update by RoomHook, so anything added to it lasts at most one room
    /// update.
    /// </summary>
    public static List<PhysicalObject> objectsHad = new();


    #region setup
    /// <summary>
    /// IL hooks edit the target method's body when they are installed, and MonoMod's GotoNext
    /// throws if its pattern is not found, so a changed game method makes that hook fail here.
    /// </summary>
    public void OnEnable()
    {
        // Replaces the placeholder source so later log calls go through the plugin's BepInEx
        // logger.
        Logger = base.Logger;
        Options = new ModOptions(this);
        Content.Register(new PortalGunFisob());
        Content.Register(new PortalFisob());
        IL.Room.Loaded += roomloadedil;
        On.Room.AddObject += addobjroom;
        On.RainWorldGame.ExitGame += exitgamehook;
        On.RainWorldGame.RestartGame += restartgamehook;
        On.ShortcutHandler.TeleportingCreatureArrivedInRealizedRoom += teleportinroomhook;
        On.PlacedObject.GenerateEmptyData += gendatahook;
        On.DevInterface.ObjectsPage.CreateObjRep += reponhook;
        On.Player.Grabability += GrababilityHook;
        On.Player.ThrowObject += ThrowObjHook;
        On.RainWorld.PostModsInit += PostInitHook;
        On.PlayerProgression.MiscProgressionData.GetTokenCollected_SandboxUnlockID += UnlockPlease;
        IL.Explosion.Update += ExplosionHook;
        // Room.Update gets both an On wrapper (RoomHook) and an IL edit (roomilhook), so the IL
        // changes run inside orig when RoomHook calls it.
        On.Room.Update += RoomHook;
        IL.Room.Update += roomilhook;
        On.RainWorld.OnModsInit += oninit;
        IL.AImapper.ctor += mapperIL;
        On.ArenaGameSession.EndSession += endsessionhook;
        On.PathFinder.CheckConnectionCost += portalpathhook;
        On.RoomRealizer.RealizedRoomTracker.DeletionFactor += DeletionFactorHook;
    }



    /// <summary>
    /// A room that is not realized always falls through to orig, because the list check needs
    /// realizedRoom.
    /// </summary>
    private float DeletionFactorHook(On.RoomRealizer.RealizedRoomTracker.orig_DeletionFactor orig, RoomRealizer.RealizedRoomTracker self)
    {
        if (self.room.realizedRoom != null && stayRealized.Contains(self.room.realizedRoom))
        {
            return 0;
        }
        else        {
            return orig(self);
        }
    }

    /// <summary>
    /// Starts at the first ldarg.0 plus get_bodyChunks pair, then jumps to a fixed instruction
    /// index and walks backwards through each earlier matching pair, inserting a call that logs the
    /// object and a counter before each one.
    /// </summary>
    void scavcheck(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        c.Index = 0;
        c.GotoNext(x => x.MatchLdarg(0), x => x.MatchCallOrCallvirt<BodyChunk>("get_bodyChunks"));
        int firstIndex = c.Index;
        Logger.LogDebug("first index: " + c.Index);
        c.Index = 616;
        int j = 0;
        while (c.Index > firstIndex)
        {
            c.GotoPrev(x => x.MatchLdarg(0), x => x.MatchCallOrCallvirt<BodyChunk>("get_bodyChunks"));
            c.Emit(OpCodes.Ldarg, 0);
            c.EmitDelegate<Action<PhysicalObject>>((PhysicalObject p) => { Logger.LogDebug("scav update: " + p + " " + j); });
            j++;
            
        }
    }

    /// <summary>
    /// Inserts a log call at a fixed instruction index, then steps back five instructions 42 times
    /// and inserts another log call at each stop; those calls print the cursor as it stands when
    /// they run.
    /// </summary>
    void debugilnewtile(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        c.Index = 225;
        c.EmitDelegate(() => { Logger.LogDebug("flag-1"); });
        for (int i = 0; i < 42; i++)
        {
            c.Index -= 5;
            c.EmitDelegate(() => { Logger.LogDebug("flag" + c); });
        }
        Logger.LogDebug("working");
    }

    /// <summary>
    /// Null drawables are logged and dropped instead of being passed to the camera.
    /// </summary>
    void newobjinroomhook(On.RoomCamera.orig_NewObjectInRoom orig, RoomCamera self, IDrawable obj)
    {
        if (obj == null)
        {
            Logger.LogDebug("null object added to camera drawables");
        }
        else
        {
            orig(self, obj);
        }
    }   

    /// <summary>
    /// A leaser for a null drawable is logged and never built by orig.
    /// </summary>
    void leaserctordebug(On.RoomCamera.SpriteLeaser.orig_ctor orig, RoomCamera.SpriteLeaser self, IDrawable obj, RoomCamera rCam)
    {
        if (obj == null)
        {
            Logger.LogDebug("leaser ctor: obj: " + obj);
        }
        else
        {
            orig(self, obj, rCam);
        }
    }

    void addobjdebug(On.Room.orig_AddObject orig, Room self, UpdatableAndDeletable obj)
    {
        orig(self, obj);
        if (obj is Player)
        {
            Logger.LogInfo("Player added to room");
        }
    }


    /// <summary>
    /// For every PortalGun added to a room, builds an AbstractDebugStick in the same world at the
    /// gun's abstract position with a fresh ID and the gun attached, then realizes it, places it
    /// and adds it to the same room.
    /// </summary>
    void debugstick(On.Room.orig_AddObject orig, Room self, UpdatableAndDeletable obj)
    {
        orig(self, obj);
        if (obj is PortalGun)
        {
            AbstractDebugStick debugStick = new AbstractDebugStick((obj as PhysicalObject).abstractPhysicalObject.world, AbstractDebugStick.debugstick, null, (obj as PhysicalObject).abstractPhysicalObject.pos, (obj as PhysicalObject).abstractPhysicalObject.world.game.GetNewID(), (obj as PortalGun));
            debugStick.Realize();
            debugStick.realizedObject.PlaceInRoom(self);
            self.AddObject(debugStick.realizedObject);
        }
    }

    /// <summary>
    /// The game's own cost is computed first, and then only its resistance is set to 0 when the
    /// goal cell is in cells. Contains scans the whole list on every connection check.
    /// </summary>
    private PathCost portalpathhook(On.PathFinder.orig_CheckConnectionCost orig, PathFinder self, PathFinder.PathingCell start, PathFinder.PathingCell goal, MovementConnection mc, bool followingPath)
    {
        PathCost ans = orig(self, start, goal, mc, followingPath);
        if (cells.Contains(goal))
        {
            ans.resistance = 0;
        }
        return ans;
    }

    private void checkneighbourshook(On.PathFinder.orig_CheckNeighbours orig, PathFinder self, PathFinder.PathingCell cell)
    {
        orig(self, cell);
    }


    /// <summary>
    /// Marks each queued cell with a white spark at x*20+10, y*20+10; for example, cell (3, 4)
    /// gives (70, 90).
    /// </summary>
    private void checkdebug(On.PathFinder.orig_AddToCheckNextList orig, PathFinder self, PathFinder.PathingCell cell)
    {
        orig(self, cell);
        if (cell != null)
        {
            self.realizedRoom?.AddObject(new DebugSpark(new Vector2(cell.worldCoordinate.x * 20 + 10, cell.worldCoordinate.y * 20 + 10), Color.white, 50f));
        }
    }

    /// <summary>
    /// Same position rule as checkdebug, but red and with 100 as the last argument.
    /// </summary>
    private void nextdebug(On.PathfindingVisualizer.orig_CellAddedToCheckNext orig, PathfindingVisualizer self, WorldCoordinate c)
    {
        orig(self, c);
        self.room?.AddObject(new DebugSpark(new Vector2(c.x * 20 + 10, c.y * 20 + 10), Color.red, 100f));
    }


    /// <summary>
    /// Drawn only while the creature is realized and the pathfinder has a room; the +12 offset
    /// moves it 2 units away from the other sparks.
    /// </summary>
    private void destdebug(On.PathFinder.orig_AssignNewDestination orig, PathFinder self, WorldCoordinate dest)
    {
        orig(self, dest);
        if (self.creature.realizedCreature != null && self.realizedRoom != null)
        {
            self.realizedRoom.AddObject(new DebugSpark(new Vector2(dest.x * 20 + 12, dest.y * 20 + 12), Color.black, 100f));
        }
    }

    /// <summary>
    /// Turns visualize on after orig so the constructor's own default cannot overwrite it.
    /// </summary>
    private void debugpathctor(On.PathFinder.orig_ctor orig, PathFinder self, ArtificialIntelligence AI, World world, AbstractCreature creature)
    {
        orig(self, AI, world, creature);
        self.visualize = true;
    }

    /// <summary>
    /// On every update, logs and places a green spark for each non-null cell in the current room
    /// grid, so the cost grows with room size.
    /// </summary>
    private void debugpath(On.PathFinder.orig_Update orig, PathFinder self)
    {
        orig(self);
        for (int i = 0; i < self.CurrentRoomCells.GetLength(0); i++)
        {
            for (int j = 0; j < self.CurrentRoomCells.GetLength(1); j++)
            {
                if (self.CurrentRoomCells[i, j] != null)
                {
                    Logger.LogDebug("it gets here");
                    self.realizedRoom.AddObject(new DebugSpark(new Vector2(self.CurrentRoomCells[i, j].worldCoordinate.x * 20 + 10, self.CurrentRoomCells[i, j].worldCoordinate.y * 20 + 10), Color.green, 3f));
                }
            }
        }
    }


    private void Awake()
    {
        Sounds.Initialize();
    }

    /// <summary>
    /// Inside AImapper's constructor, finds the store of argument 1 into room and, just before it,
    /// adds a null test on that argument. A null room branches to the next ret found after it, so
    /// new AImapper(null) returns before room and everything after that store is assigned.
    /// </summary>
    private void mapperIL(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        c.GotoNext(x => x.MatchLdarg(0), x => x.MatchLdarg(1), x => x.MatchStfld<AImapper>("room"));
        c.Emit(OpCodes.Ldarg_1);
        c.EmitDelegate<Func<Room, bool>>((r) => { if (r == null) { return true; } else { return false; } });
        // Keeps the position right after the test so the branch can go there once the ret label
        // exists further down.
        int index = c.Index;
        c.GotoNext(x => x.MatchRet());
        ILLabel label = c.MarkLabel();
        c.Index = index;
        c.Emit(OpCodes.Brtrue, label);
    }

    /// <summary>
    /// State is cleared before orig here and in restartgamehook, but after orig in endsessionhook.
    /// </summary>
    private void exitgamehook(On.RainWorldGame.orig_ExitGame orig, RainWorldGame self, bool asDeath, bool asQuit)
    {
        ColorArray.Clear();
        cells.Clear();
        orig(self, asDeath, asQuit);
    }

    private void restartgamehook(On.RainWorldGame.orig_RestartGame orig, RainWorldGame self)
    {
        ColorArray.Clear();
        cells.Clear();
        orig(self);
    }

    private void endsessionhook(On.ArenaGameSession.orig_EndSession orig, ArenaGameSession self)
    {
        orig(self);
        ColorArray.Clear();
        cells.Clear();
    }

    /// <summary>
    /// The options interface is registered only after the game's own mod init has run.
    /// </summary>
    private void oninit(On.RainWorld.orig_OnModsInit orig, RainWorld self)
    {
        orig(self);
        Sounds.Initialize();
        MachineConnector.SetRegisteredOI(PLUGIN_GUID, Options);
    }

    /// <summary>
    /// The cleanup runs after orig, so objectsHad stays filled through the whole original update.
    /// </summary>
    private void RoomHook(On.Room.orig_Update orig, Room self)
    {
        orig(self);
        objectsHad.Clear();
    }

    /// <summary>
    /// Reports the portal gun unlock and every unlock in SandboxPortalsList as collected, whatever
    /// the saved progress says; other IDs go to orig.
    /// </summary>
    private bool UnlockPlease(On.PlayerProgression.MiscProgressionData.orig_GetTokenCollected_SandboxUnlockID orig, PlayerProgression.MiscProgressionData self, MultiplayerUnlocks.SandboxUnlockID unlockID)
    {
        if (unlockID == PortalGunFisob.PortalGunSandbox || PortalFisob.SandboxPortalsList.Contains(unlockID))
        {
            return true;
        }
        return orig(self, unlockID);
    }
    #endregion

    /// <summary>
    /// Pressing G spawns an AbstractPortalGun at the player's tile, using abstract node -1, adds it
    /// to the abstract room, realizes it and places it.
    /// </summary>
    void playerDebug(On.Player.orig_Update orig, Player self, bool eu)
    {
        orig(self, eu);
        if (UnityEngine.Input.GetKeyDown("g"))
        {
            AbstractPortalGun g = new AbstractPortalGun(self.room.game.world, PortalGunFisob.PortalGun, null, new WorldCoordinate(self.abstractPhysicalObject.pos.room, self.room.GetTilePosition(self.firstChunk.pos).x, self.room.GetTilePosition(self.firstChunk.pos).y, -1), self.room.game.GetNewID());
            self.room.abstractRoom.AddEntity(g);
            g.Realize();
            g.realizedObject.PlaceInRoom(self.room);
        }
    }

    /// <summary>
    /// If the object was already in updateList before orig, every copy is removed and one is
    /// appended. For example, [A, B, C] plus AddObject(A) becomes [B, C, A]. Objects that were new
    /// are left as orig added them.
    /// </summary>
    void addobjroom(On.Room.orig_AddObject orig, Room self, UpdatableAndDeletable obj)
    {
        bool alreadyListed = self.updateList.Contains(obj);
        orig(self, obj);
        if (alreadyListed)
        {
            while (self.updateList.Contains(obj))
            {
                self.updateList.Remove(obj);
            }
            self.updateList.Add(obj);
        }
    }

    /// <summary>
    /// Two passes are injected into Room.Update. The first goes in right after updateIndex is set
    /// to updateList.Count - 1 and calls MoveChunks for each object in each Portal's objectsHad.
    /// The second goes after the step that decrements updateIndex and compares it with 0, and calls
    /// MoveChunksBack in the same way.
    /// </summary>
    void roomilhook(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        c.GotoNext(MoveType.After, x => x.MatchLdarg(0), x => x.MatchLdarg(0), x => x.MatchCall(typeof(Room).GetMethod("get_updateList")), x => x.MatchCallvirt(typeof(List<UpdatableAndDeletable>).GetMethod("get_Count")), x => x.MatchLdcI4(1), x => x.MatchSub(), x => x.MatchStfld<Room>("updateIndex"));
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Action<Room>>((r) => {
            foreach (var obj in r.updateList)
            {
                if (obj is Portal)
                {
                    (obj as Portal).objectsHad.ForEach((PhysicalObject p) => (obj as Portal).MoveChunks(p));
                }
            }
        });

        c.GotoNext(x => x.MatchLdarg(0), x => x.MatchLdarg(0), x => x.MatchLdfld<Room>("updateIndex"), x => x.MatchLdcI4(1), x => x.MatchSub(), x => x.MatchStfld<Room>("updateIndex"), x => x.MatchLdarg(0), x => x.MatchLdfld<Room>("updateIndex"), x => x.MatchLdcI4(0));
        // The match is nine instructions long, so +10 puts the cursor one instruction past its
        // end.
        c.Index += 10;
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Action<Room>>((r) => {
            foreach (var obj in r.updateList)
            {
                if (obj is Portal)
                {
                    (obj as Portal).objectsHad.ForEach((PhysicalObject p) => (obj as Portal).MoveChunksBack(p));
                }
            }
        });
    }


    /// <summary>
    /// Debug edit of Room.AddObject. It logs before the first ret, then, just before
    /// updateList.Add(obj), inserts a Contains check that branches past the Add when the object is
    /// already listed, with log calls along each path.
    /// </summary>
    void addobjil(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        c.GotoNext(x => x.MatchRet());
        Logger.LogDebug(c.Index);
        c.EmitDelegate(() => { Logger.LogDebug("object adding????? "); });
        c.GotoNext(MoveType.After, x => x.MatchLdarg(0), x => x.MatchCall<Room>("get_updateList"), x => x.MatchLdarg(1), x => x.MatchCallOrCallvirt(typeof(List<UpdatableAndDeletable>).GetMethod("Add")));
        Logger.LogDebug(c.Index);
        Logger.LogDebug(c);
        ILLabel label = c.MarkLabel();
        c.MoveBeforeLabels();
        // After MoveType.After the cursor sits past the four matched instructions, so stepping
        // back four lands on their first ldarg.0, and the check is inserted ahead of the whole Add
        // sequence.
        c.Index -= 4;
        Logger.LogDebug(c);
        c.EmitDelegate(() => { Logger.LogDebug("object adding..."); });
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Call, typeof(Room).GetMethod("get_updateList"));
        c.Emit(OpCodes.Ldarg_1);
        c.EmitDelegate<Func<List<UpdatableAndDeletable>, UpdatableAndDeletable, bool>>((List<UpdatableAndDeletable> list, UpdatableAndDeletable uad) => {
            bool y = list.Contains(uad);
            Logger.LogDebug(y);
            return y;
        });
        c.Emit(OpCodes.Brtrue, label);
        Logger.LogDebug(c);
        c.Emit(OpCodes.Ldarg_1);
        c.EmitDelegate<Action<UpdatableAndDeletable>>((UpdatableAndDeletable uad) => { Logger.LogDebug("object added: " + uad); });
        c.Index += 1;
        c.EmitDelegate(() => { Logger.LogDebug("flag1"); });
        
        Logger.LogDebug("working");
    }

    /// <summary>
    /// In Room.Loaded, the loop over placedObjects uses local 23 as its index. This edit hooks into
    /// that loop right after its active check.
    /// </summary>
    void roomloadedil(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        c.GotoNext(x => x.MatchLdloc(23), x => x.MatchLdcI4(1), x => x.MatchAdd(), x => x.MatchStloc(23), x => x.MatchLdloc(23),x => x.MatchLdarg(0), x => x.MatchLdfld<Room>("roomSettings"), x => x.MatchLdfld<RoomSettings>("placedObjects"), x => x.MatchCallOrCallvirt(typeof(List<PlacedObject>).GetMethod("get_Count")));
        ILLabel? branchTo = null;
        // branchTo receives the target of the active check's brfalse, the place inactive objects
        // jump to; portal objects later jump there too, skipping the game's own handling.
        c.GotoPrev(x => x.MatchLdarg(0), x => x.MatchLdfld<Room>("roomSettings"), x => x.MatchLdfld<RoomSettings>("placedObjects"), x => x.MatchLdloc(23), x => x.MatchCallOrCallvirt(typeof(List<PlacedObject>).GetMethod("get_Item")), x => x.MatchLdfld<PlacedObject>("active"), x => x.MatchBrfalse(out branchTo));
        c.Index += 7;
        ILLabel label = c.MarkLabel();
        c.Index -= 1;
        c.Index += 1;
        // Compares the current placed object's type with PortalFisob.AbstractPortal; other types
        // take the brfalse to the marked label.
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldfld, typeof(Room).GetField("roomSettings"));
        c.Emit(OpCodes.Ldfld, typeof(RoomSettings).GetField("placedObjects"));
        c.Emit(OpCodes.Ldloc, 23);
        c.Emit(OpCodes.Callvirt, typeof(List<PlacedObject>).GetMethod("get_Item"));
        c.Emit(OpCodes.Ldfld, typeof(PlacedObject).GetField("type"));
        c.Emit(OpCodes.Ldsfld, typeof(PortalFisob).GetField("AbstractPortal"));
        c.Emit(OpCodes.Call, typeof(ExtEnum<PlacedObject.Type>).GetMethod("op_Equality"));
        c.Emit(OpCodes.Brfalse_S, label);
        // Stack trace: three this loads, with the last one used to reach placedObjects[i]. That
        // leaves this, this, pObj. The first delegate takes this and pObj and returns the pair,
        // leaving this, array, which the second delegate takes.
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldfld, typeof(Room).GetField("roomSettings"));
        c.Emit(OpCodes.Ldfld, typeof(RoomSettings).GetField("placedObjects"));
        c.Emit(OpCodes.Ldloc, 23);
        c.Emit(OpCodes.Callvirt, typeof(List<PlacedObject>).GetMethod("get_Item"));
        c.EmitDelegate<Func<Room, PlacedObject, UpdatableAndDeletable[]>>((Room r, PlacedObject pObj) =>
        {
            var data = pObj.data as PortalRepresentation.AbstractPortalData;
            // The first portal sits at pObj.pos and the second, linked to the first, at pObj.pos +
            // otherPos; for example, (100, 200) plus (300, 0) gives (400, 200). Each gets its own
            // colour from the data.
            DeleteIntoPortal portal = new DeleteIntoPortal(pObj.pos, null, data.portalSize, data.portalPerpMode, data.portalColor1);
            DeleteIntoPortal portal2 = new DeleteIntoPortal(data.otherPos + pObj.pos, portal, data.portalSize, data.portalPerpMode, data.portalColor2);
            return new UpdatableAndDeletable[2] { portal, portal2 };
        });
        c.EmitDelegate<Action<Room, UpdatableAndDeletable[]>>((Room r, UpdatableAndDeletable[] pArray) => {r.AddObject(pArray[0]); r.AddObject(pArray[1]);});
        c.Emit(OpCodes.Br_S, branchTo);
        c.Index += 1;
        c.GotoNext(x => x.MatchLdloc(23), x => x.MatchLdcI4(1), x => x.MatchAdd(), x => x.MatchStloc(23), x => x.MatchLdloc(23), x => x.MatchLdarg(0), x => x.MatchLdfld<Room>("roomSettings"), x => x.MatchLdfld<RoomSettings>("placedObjects"), x => x.MatchCallOrCallvirt(typeof(List<PlacedObject>).GetMethod("get_Count")));
        c.Index += 9;
    }
    /// <summary>
    /// Creatures that implement ITeleportingCreature keep the game's arrival code. All others skip
    /// orig and are spat out directly into the realized room.
    /// </summary>
    private void teleportinroomhook(On.ShortcutHandler.orig_TeleportingCreatureArrivedInRealizedRoom orig, ShortcutHandler self, ShortcutHandler.TeleportationVessel tVessel)
    {
        if (tVessel.creature is ITeleportingCreature)
        {
            orig(self, tVessel);
        }
        else
        {
            // Without a defined tile, the position is taken from the entrance node's local
            // coordinate, and that node is recorded, so SpitOutOfShortCut gets a real tile.
            if (!tVessel.creature.abstractCreature.pos.TileDefined)
            {
                tVessel.creature.abstractCreature.pos = tVessel.room.realizedRoom.LocalCoordinateOfNode(tVessel.entranceNode);
                tVessel.creature.abstractCreature.pos.abstractNode = tVessel.entranceNode;
            }
            tVessel.creature.SpitOutOfShortCut(tVessel.creature.abstractCreature.pos.Tile, tVessel.room.realizedRoom, true);
        }
    }

    void gendatahook(On.PlacedObject.orig_GenerateEmptyData orig, PlacedObject self)
    {
        // roomloadedil casts pObj.data to AbstractPortalData, so portal placed objects need this
        // data type instead of orig's.
        if (self.type == PortalFisob.AbstractPortal) { self.data = new PortalRepresentation.AbstractPortalData(self); }
        else orig(self);
    }

    /// <summary>
    /// When no object is given, a new one of that type is placed near the mouse, a quarter of the
    /// way toward a fixed screen point, plus a random offset of length 0.2, and added to the room
    /// settings. The non-portal path then passes this new object to orig, so orig does not create a
    /// second one.
    /// </summary>
    void reponhook(On.DevInterface.ObjectsPage.orig_CreateObjRep orig, DevInterface.ObjectsPage self, PlacedObject.Type tp, PlacedObject pObj)
    {
        if (pObj == null)
        {
            pObj = new PlacedObject(tp, null);
            pObj.pos = self.owner.room.game.cameras[0].pos + Vector2.Lerp(self.owner.mousePos, new Vector2(-683f, 384f), 0.25f) + Custom.DegToVec(UnityEngine.Random.value * 360f) * 0.2f;
            self.RoomSettings.placedObjects.Add(pObj);
        }
        DevInterface.PlacedObjectRepresentation placedObjectRepresentation = null;
        if (tp == PortalFisob.AbstractPortal)
        {
            // Portal types get a PortalRepresentation added as both a temporary node and a
            // subnode, and return without calling orig.
            placedObjectRepresentation = new PortalRepresentation(self.owner, "" + tp + "_Rep", self, pObj, string.Concat(tp));
        }
        if (placedObjectRepresentation != null)
        {
            self.tempNodes.Add(placedObjectRepresentation);
            self.subNodes.Add(placedObjectRepresentation);
            return;
        }
        orig(self, tp, pObj);
        return;
    }

    /// <summary>
    /// An IL version of reponhook's portal branch. Right after the representation local is set to
    /// null, it inserts a type test; a false result branches to the label marked there.
    /// </summary>
    void repilhook(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        c.GotoNext(w => w.MatchLdnull(), w => w.MatchStloc(0), w => w.MatchLdarg(1), w => w.MatchLdsfld<PlacedObject.Type>("LightSource"), w => w.MatchCallOrCallvirt(typeof(ExtEnum<PlacedObject.Type>).GetMethod("op_Equality")));
        c.Index += 2;
        int index = c.Index;
        ILLabel label = c.MarkLabel();
        c.GotoNext(w => w.MatchLdarg(0), w => w.MatchLdfld<DevInterface.DevUINode>("owner"), w => w.MatchLdarg(1), w => w.MatchCallvirt<object>("ToString"), w => w.MatchLdstr("_Rep"), w => w.MatchCall<string>("Concat"), w => w.MatchLdarg(0), w => w.MatchLdarg(2), w => w.MatchLdarg(1), w => w.MatchCallvirt<object>("ToString"), w => w.MatchNewobj<DevInterface.PlacedObjectRepresentation>(), w => w.MatchStloc(0));
        c.Index += 1;
        c.GotoNext(w => w.MatchLdarg(0), w => w.MatchLdfld<DevInterface.DevUINode>("owner"), w => w.MatchLdarg(1), w => w.MatchCallvirt<object>("ToString"), w => w.MatchLdstr("_Rep"), w => w.MatchCall<string>("Concat"), w => w.MatchLdarg(0), w => w.MatchLdarg(2), w => w.MatchLdarg(1), w => w.MatchCallvirt<object>("ToString"), w => w.MatchNewobj<DevInterface.PlacedObjectRepresentation>(), w => w.MatchStloc(0));
        int index2 = c.Index;
        // The representation pattern is twelve instructions, so +12 marks the spot just after the
        // generic representation is stored; the portal branch jumps there with its own
        // representation in local 0.
        c.Index += 12;
        ILLabel label2 = c.MarkLabel();
        // do work
        c.Index = index;
        c.Emit(OpCodes.Ldarg_1);
        c.Emit<PortalFisob>(OpCodes.Ldsfld, nameof(PortalFisob.AbstractPortal));
        c.EmitDelegate<Func<PlacedObject.Type, PlacedObject.Type, bool>>((a, b) => { if (a == b) { return true; } else return false; });
        c.Emit(OpCodes.Brfalse_S, label);
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldfld, typeof(DevInterface.DevUINode).GetField("owner"));
        c.Emit(OpCodes.Ldarg_1);
        c.Emit(OpCodes.Callvirt, typeof(object).GetMethod("ToString"));
        c.Emit(OpCodes.Ldstr, "_Rep");
        c.Emit(OpCodes.Call, typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) }));
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldarg_2);
        c.Emit(OpCodes.Ldarg_1);
        c.Emit(OpCodes.Callvirt, typeof(object).GetMethod("ToString"));
        // Takes the same five arguments the generic constructor gets (owner, type name plus
        // "_Rep", this node, the placed object, type name) and builds a PortalRepresentation from
        // them instead.
        c.EmitDelegate<Func<DevInterface.DevUI, string, DevInterface.DevUINode, PlacedObject, string, DevInterface.PlacedObjectRepresentation>>((ui, str, node, pobj, str2) => {
            return new PortalRepresentation(ui, str, node, pobj, str2);
        });
        c.Emit(OpCodes.Stloc_0);
        c.Emit(OpCodes.Br_S, label2);
    }

    /// <summary>
    /// The label sits right after the HitByExplosion call. After the slatedForDeletetion check on
    /// room.physicalObjects[loc2][loc3], which the cursor passes by moving eight past the start of
    /// the seven-instruction match, the same object is loaded again. A Portal jumps to the label,
    /// skipping everything from there through HitByExplosion.
    /// </summary>
    void ExplosionHook(ILContext il)
    {
        var getItem = typeof(List<PhysicalObject>).GetMethod("get_Item");
        ILCursor c = new ILCursor(il);
        c.GotoNext(x => x.MatchCallvirt<PhysicalObject>("HitByExplosion"));
        c.Index += 1;
        ILLabel label = c.DefineLabel();
        c.MarkLabel(label);
        c.Index = 0;
        c.GotoNext(x => x.MatchLdfld<UpdatableAndDeletable>("room"), x => x.MatchLdfld<Room>("physicalObjects"), x => x.MatchLdloc(2), x => x.MatchLdelemRef(), x => x.MatchLdloc(3), x => x.MatchCallOrCallvirt(getItem), x => x.MatchCallOrCallvirt(typeof(UpdatableAndDeletable).GetMethod("get_slatedForDeletetion")));
        c.Index += 8;
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldfld, typeof(UpdatableAndDeletable).GetField("room"));
        c.Emit(OpCodes.Ldfld, typeof(Room).GetField("physicalObjects"));
        c.Emit(OpCodes.Ldloc_2);
        c.Emit(OpCodes.Ldelem_Ref);
        c.Emit(OpCodes.Ldloc_3);
        c.Emit(OpCodes.Callvirt, typeof(List<PhysicalObject>).GetMethod("get_Item"));
        c.EmitDelegate<Func<PhysicalObject, bool>>((b) => { if (b is Portal) { return true; } else { return false; } });
        c.Emit(OpCodes.Brtrue, label);
    }

    void debug(On.Room.orig_CleanOutObjectNotInThisRoom orig, Room self, UpdatableAndDeletable obj)
    {
        orig(self, obj);
        if (obj is Player)
        {
            Logger.LogDebug("CleanOutObjectNotInThisRoom: " + obj);
        }
    }

    private void PostInitHook(On.RainWorld.orig_PostModsInit orig, RainWorld self)
    {
        orig(self);
    }

    /// <summary>
    /// An empty grasp or a held PortalGun skips orig, so nothing is thrown.
    /// </summary>
    private void ThrowObjHook(On.Player.orig_ThrowObject orig, Player self, int grasp, bool eu)
    {
        if (self.grasps[grasp] == null || self.grasps[grasp].grabbed is PortalGun) { }
        else orig(self, grasp, eu);
    }

    /// <summary>
    /// PortalGun always needs both hands; every other object keeps the game's rule.
    /// </summary>
    private Player.ObjectGrabability GrababilityHook(On.Player.orig_Grabability orig, Player self, PhysicalObject obj)
    {
        if (obj is PortalGun)
        {
            return Player.ObjectGrabability.TwoHands;
        }
        return orig(self, obj);
    }


    /// <summary>
    /// After the normal draw, sprites 5 and 6 are set back to scale 1 whenever they exist.
    /// </summary>
    readonly On.PlayerGraphics.hook_DrawSprites resetScale = (orig, self, sLeaser, rCam, timeStacker, camPos) =>
    {
        orig(self, sLeaser, rCam, timeStacker, camPos);
        if (sLeaser.sprites[5] != null)
        {
            sLeaser.sprites[5].scale = 1;
        }
        if (sLeaser.sprites[6] != null)
        {
            sLeaser.sprites[6].scale = 1;
        }
    };

}
