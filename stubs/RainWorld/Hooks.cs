// Stand-in for the HookGen hook classes (namespaces On and IL) of the game methods the mod names.
// An On. event's hooks run around the stand-in method, the last added outermost, the innermost orig
// being the method's own body. An IL. event applies its manipulator to the stand-in method's IL
// through MonoMod's ILHook.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace On
{
    internal static class Chain
    {
        /// <summary>Wraps the body in the hooks in the order they were added.</summary>
        internal static TOrig Build<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> bind) where THook : Delegate
        {
            if (hooks == null) return body;
            foreach (Delegate hook in hooks.GetInvocationList()) body = bind((THook)hook, body);
            return body;
        }
    }

    public static class Room
    {
        public delegate void orig_AddObject(global::Room self, UpdatableAndDeletable obj);
        public delegate void hook_AddObject(orig_AddObject orig, global::Room self, UpdatableAndDeletable obj);
        public static event hook_AddObject AddObject;
        internal static void AddObject_(orig_AddObject body, global::Room self, UpdatableAndDeletable obj) => Chain.Build(AddObject, body, (h, o) => (s, a) => h(o, s, a))(self, obj);

        public delegate void orig_Update(global::Room self);
        public delegate void hook_Update(orig_Update orig, global::Room self);
        public static event hook_Update Update;
        /// <summary>Runs the hooks around the body; false when there are none.</summary>
        internal static bool Update_(orig_Update body, global::Room self)
        {
            // With no hook added, the body is not run and false comes back, so the caller must run
            // the body itself. HookGen's hooked Room.Update has no such return value.
            if (Update == null) return false;
            Chain.Build(Update, body, (h, o) => s => h(o, s))(self);
            return true;
        }

        public delegate void orig_CleanOutObjectNotInThisRoom(global::Room self, UpdatableAndDeletable obj);
        public delegate void hook_CleanOutObjectNotInThisRoom(orig_CleanOutObjectNotInThisRoom orig, global::Room self, UpdatableAndDeletable obj);
        public static event hook_CleanOutObjectNotInThisRoom CleanOutObjectNotInThisRoom;
        internal static void CleanOutObjectNotInThisRoom_(orig_CleanOutObjectNotInThisRoom body, global::Room self, UpdatableAndDeletable obj) => Chain.Build(CleanOutObjectNotInThisRoom, body, (h, o) => (s, a) => h(o, s, a))(self, obj);
    }

    public static class RainWorldGame
    {
        public delegate void orig_ExitGame(global::RainWorldGame self, bool asDeath, bool asQuit);
        public delegate void hook_ExitGame(orig_ExitGame orig, global::RainWorldGame self, bool asDeath, bool asQuit);
        public static event hook_ExitGame ExitGame;
        internal static void ExitGame_(orig_ExitGame body, global::RainWorldGame self, bool asDeath, bool asQuit) => Chain.Build(ExitGame, body, (h, o) => (s, a, b) => h(o, s, a, b))(self, asDeath, asQuit);

        public delegate void orig_RestartGame(global::RainWorldGame self);
        public delegate void hook_RestartGame(orig_RestartGame orig, global::RainWorldGame self);
        public static event hook_RestartGame RestartGame;
        internal static void RestartGame_(orig_RestartGame body, global::RainWorldGame self) => Chain.Build(RestartGame, body, (h, o) => s => h(o, s))(self);
    }

    public static class ShortcutHandler
    {
        public delegate void orig_TeleportingCreatureArrivedInRealizedRoom(global::ShortcutHandler self, global::ShortcutHandler.TeleportationVessel tVessel);
        public delegate void hook_TeleportingCreatureArrivedInRealizedRoom(orig_TeleportingCreatureArrivedInRealizedRoom orig, global::ShortcutHandler self, global::ShortcutHandler.TeleportationVessel tVessel);
        public static event hook_TeleportingCreatureArrivedInRealizedRoom TeleportingCreatureArrivedInRealizedRoom;
        internal static void TeleportingCreatureArrivedInRealizedRoom_(orig_TeleportingCreatureArrivedInRealizedRoom body, global::ShortcutHandler self, global::ShortcutHandler.TeleportationVessel tVessel) => Chain.Build(TeleportingCreatureArrivedInRealizedRoom, body, (h, o) => (s, v) => h(o, s, v))(self, tVessel);
    }

    public static class PlacedObject
    {
        public delegate void orig_GenerateEmptyData(global::PlacedObject self);
        public delegate void hook_GenerateEmptyData(orig_GenerateEmptyData orig, global::PlacedObject self);
        public static event hook_GenerateEmptyData GenerateEmptyData;
        internal static void GenerateEmptyData_(orig_GenerateEmptyData body, global::PlacedObject self) => Chain.Build(GenerateEmptyData, body, (h, o) => s => h(o, s))(self);
    }

    public static class Player
    {
        public delegate global::Player.ObjectGrabability orig_Grabability(global::Player self, PhysicalObject obj);
        public delegate global::Player.ObjectGrabability hook_Grabability(orig_Grabability orig, global::Player self, PhysicalObject obj);
        public static event hook_Grabability Grabability;
        internal static global::Player.ObjectGrabability Grabability_(orig_Grabability body, global::Player self, PhysicalObject obj) => Chain.Build(Grabability, body, (h, o) => (s, a) => h(o, s, a))(self, obj);

        public delegate void orig_ThrowObject(global::Player self, int grasp, bool eu);
        public delegate void hook_ThrowObject(orig_ThrowObject orig, global::Player self, int grasp, bool eu);
        public static event hook_ThrowObject ThrowObject;
        internal static void ThrowObject_(orig_ThrowObject body, global::Player self, int grasp, bool eu) => Chain.Build(ThrowObject, body, (h, o) => (s, g, e) => h(o, s, g, e))(self, grasp, eu);

        /// <summary>
        /// Only the orig delegate stands in for Player.Update here. HookGen also generates a hook_
        /// delegate and an event for every method, so subscribing On.Player.Update does not compile
        /// against this stub. The same holds for the other orig-only delegates below.
        /// </summary>
        public delegate void orig_Update(global::Player self, bool eu);
    }

    public static class RainWorld
    {
        public delegate void orig_OnModsInit(global::RainWorld self);
        public delegate void hook_OnModsInit(orig_OnModsInit orig, global::RainWorld self);
        public static event hook_OnModsInit OnModsInit;
        internal static void OnModsInit_(orig_OnModsInit body, global::RainWorld self) => Chain.Build(OnModsInit, body, (h, o) => s => h(o, s))(self);

        public delegate void orig_PostModsInit(global::RainWorld self);
        public delegate void hook_PostModsInit(orig_PostModsInit orig, global::RainWorld self);
        public static event hook_PostModsInit PostModsInit;
        internal static void PostModsInit_(orig_PostModsInit body, global::RainWorld self) => Chain.Build(PostModsInit, body, (h, o) => s => h(o, s))(self);
    }

    public static class PlayerProgression
    {
        public static class MiscProgressionData
        {
            public delegate bool orig_GetTokenCollected_SandboxUnlockID(global::PlayerProgression.MiscProgressionData self, MultiplayerUnlocks.SandboxUnlockID sandboxUnlockID);
            public delegate bool hook_GetTokenCollected_SandboxUnlockID(orig_GetTokenCollected_SandboxUnlockID orig, global::PlayerProgression.MiscProgressionData self, MultiplayerUnlocks.SandboxUnlockID sandboxUnlockID);
            public static event hook_GetTokenCollected_SandboxUnlockID GetTokenCollected_SandboxUnlockID;
            internal static bool GetTokenCollected_SandboxUnlockID_(orig_GetTokenCollected_SandboxUnlockID body, global::PlayerProgression.MiscProgressionData self, MultiplayerUnlocks.SandboxUnlockID id) => Chain.Build(GetTokenCollected_SandboxUnlockID, body, (h, o) => (s, i) => h(o, s, i))(self, id);
        }
    }

    public static class ArenaGameSession
    {
        public delegate void orig_EndSession(global::ArenaGameSession self);
        public delegate void hook_EndSession(orig_EndSession orig, global::ArenaGameSession self);
        public static event hook_EndSession EndSession;
        internal static void EndSession_(orig_EndSession body, global::ArenaGameSession self) => Chain.Build(EndSession, body, (h, o) => s => h(o, s))(self);
    }

    public static class SandboxGameSession
    {
        public delegate void orig_SpawnEntity(global::SandboxGameSession self, global::SandboxEditor.PlacedIconData placedObj);
        public delegate void hook_SpawnEntity(orig_SpawnEntity orig, global::SandboxGameSession self, global::SandboxEditor.PlacedIconData placedObj);
        public static event hook_SpawnEntity SpawnEntity;
        internal static void SpawnEntity_(orig_SpawnEntity body, global::SandboxGameSession self, global::SandboxEditor.PlacedIconData placedObj) => Chain.Build(SpawnEntity, body, (h, o) => (s, p) => h(o, s, p))(self, placedObj);
    }

    public static class PathFinder
    {
        public delegate PathCost orig_CheckConnectionCost(global::PathFinder self, global::PathFinder.PathingCell start, global::PathFinder.PathingCell goal, MovementConnection connection, bool followingPath);
        public delegate PathCost hook_CheckConnectionCost(orig_CheckConnectionCost orig, global::PathFinder self, global::PathFinder.PathingCell start, global::PathFinder.PathingCell goal, MovementConnection connection, bool followingPath);
        public static event hook_CheckConnectionCost CheckConnectionCost;
        internal static PathCost CheckConnectionCost_(orig_CheckConnectionCost body, global::PathFinder self, global::PathFinder.PathingCell start, global::PathFinder.PathingCell goal, MovementConnection connection, bool followingPath) => Chain.Build(CheckConnectionCost, body, (h, o) => (s, a, b, c, f) => h(o, s, a, b, c, f))(self, start, goal, connection, followingPath);

        public delegate void orig_CheckNeighbours(global::PathFinder self, global::PathFinder.PathingCell cell);
        public delegate void orig_AddToCheckNextList(global::PathFinder self, global::PathFinder.PathingCell cell);
        public delegate void orig_AssignNewDestination(global::PathFinder self, WorldCoordinate dest);
        public delegate void orig_ctor(global::PathFinder self, ArtificialIntelligence AI, World world, AbstractCreature creature);
        public delegate void orig_Update(global::PathFinder self);
    }

    public static class SaveState
    {
        public delegate AbstractPhysicalObject orig_AbstractPhysicalObjectFromString(World world, string objString);
        public delegate AbstractPhysicalObject hook_AbstractPhysicalObjectFromString(orig_AbstractPhysicalObjectFromString orig, World world, string objString);
        public static event hook_AbstractPhysicalObjectFromString AbstractPhysicalObjectFromString;
        internal static AbstractPhysicalObject AbstractPhysicalObjectFromString_(orig_AbstractPhysicalObjectFromString body, World world, string objString) => Chain.Build(AbstractPhysicalObjectFromString, body, (h, o) => (w, s) => h(o, w, s))(world, objString);
    }

    public static class PathfindingVisualizer
    {
        public delegate void orig_CellAddedToCheckNext(global::PathfindingVisualizer self, WorldCoordinate c);
    }

    public static class RoomCamera
    {
        public delegate void orig_NewObjectInRoom(global::RoomCamera self, IDrawable obj);

        public static class SpriteLeaser
        {
            public delegate void orig_ctor(global::RoomCamera.SpriteLeaser self, IDrawable obj, global::RoomCamera rCam);
        }
    }

    public static class RoomRealizer
    {
        public static class RealizedRoomTracker
        {
            public delegate float orig_DeletionFactor(global::RoomRealizer.RealizedRoomTracker self);
            public delegate float hook_DeletionFactor(orig_DeletionFactor orig, global::RoomRealizer.RealizedRoomTracker self);
            public static event hook_DeletionFactor DeletionFactor;
            internal static float DeletionFactor_(orig_DeletionFactor body, global::RoomRealizer.RealizedRoomTracker self) => Chain.Build(DeletionFactor, body, (h, o) => s => h(o, s))(self);
        }
    }

    public static class PlayerGraphics
    {
        public delegate void orig_DrawSprites(global::PlayerGraphics self, global::RoomCamera.SpriteLeaser sLeaser, global::RoomCamera rCam, float timeStacker, Vector2 camPos);
        /// <summary>
        /// HookGen pairs this hook delegate with an On.PlayerGraphics.DrawSprites event. This stub
        /// declares no event, so a hook of this type has nowhere to be added.
        /// </summary>
        public delegate void hook_DrawSprites(orig_DrawSprites orig, global::PlayerGraphics self, global::RoomCamera.SpriteLeaser sLeaser, global::RoomCamera rCam, float timeStacker, Vector2 camPos);
    }
}

namespace On.DevInterface
{
    public static class ObjectsPage
    {
        public delegate void orig_CreateObjRep(global::DevInterface.ObjectsPage self, global::PlacedObject.Type tp, global::PlacedObject pObj);
        public delegate void hook_CreateObjRep(orig_CreateObjRep orig, global::DevInterface.ObjectsPage self, global::PlacedObject.Type tp, global::PlacedObject pObj);
        public static event hook_CreateObjRep CreateObjRep;
        internal static void CreateObjRep_(orig_CreateObjRep body, global::DevInterface.ObjectsPage self, global::PlacedObject.Type tp, global::PlacedObject pObj) => On.Chain.Build(CreateObjRep, body, (h, o) => (s, t, p) => h(o, s, t, p))(self, tp, pObj);
    }
}

namespace On.MoreSlugcats { internal static class OnMoreSlugcatsNamespace { } }
namespace IL.MoreSlugcats { internal static class ILMoreSlugcatsNamespace { } }

namespace IL
{
    /// <summary>The manipulators applied to the game's methods (a stand-in record, not part of HookGen).</summary>
    public static class ILHooks
    {
        public static readonly List<(MethodBase method, ILContext.Manipulator manipulator, ILHook hook)> Applied = new List<(MethodBase, ILContext.Manipulator, ILHook)>();
        internal static void Add(MethodBase method, ILContext.Manipulator manipulator) => Applied.Add((method, manipulator, new ILHook(method, manipulator)));
        internal static void Remove(MethodBase method, ILContext.Manipulator manipulator)
        {
            int i = Applied.FindIndex(a => a.method == method && a.manipulator == manipulator);
            if (i < 0) return;
            Applied[i].hook.Dispose();
            Applied.RemoveAt(i);
        }
        internal const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    }

    public static class Room
    {
        static MethodBase UpdateMethod => typeof(global::Room).GetMethod("Update", ILHooks.Declared);
        static MethodBase LoadedMethod => typeof(global::Room).GetMethod("Loaded", ILHooks.Declared);
        public static event ILContext.Manipulator Update { add => ILHooks.Add(UpdateMethod, value); remove => ILHooks.Remove(UpdateMethod, value); }
        public static event ILContext.Manipulator Loaded { add => ILHooks.Add(LoadedMethod, value); remove => ILHooks.Remove(LoadedMethod, value); }
    }

    public static class Explosion
    {
        static MethodBase UpdateMethod => typeof(global::Explosion).GetMethod("Update", ILHooks.Declared);
        public static event ILContext.Manipulator Update { add => ILHooks.Add(UpdateMethod, value); remove => ILHooks.Remove(UpdateMethod, value); }
    }

    public static class AImapper
    {
        static MethodBase CtorMethod => typeof(global::AImapper).GetConstructor(new[] { typeof(global::Room) });
        public static event ILContext.Manipulator ctor { add => ILHooks.Add(CtorMethod, value); remove => ILHooks.Remove(CtorMethod, value); }
    }
}
