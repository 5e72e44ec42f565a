/*
 * Makes patched creature AI methods aim at a player image seen through a portal rather than at the
 * real player. Install attaches three Harmony pieces to each listed method: a prefix that pushes
 * the acting entity onto a static stack, a transpiler that swaps selected Transform.get_position
 * calls for Position, and a finalizer that pops the stack. Position asks PortalSightPatch for an
 * image using the top entity's sight, and otherwise returns the real position. The stack and depth
 * are static and shared by every patched method, so prefix and finalizer must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using DarkMachine.AI;
using HarmonyLib;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// While a creature is updating, reading its target's transform position yields the position of the
    /// player image that creature's sight currently sees, or the real position when there is none.
    /// Methods are patched at their declared point.
    /// </summary>
    internal static class PlayerImage {
        /// <summary>
        /// Holds at most 16 entities; deeper pushes are only counted in _depth, so Exit still pops
        /// evenly.
        /// </summary>
        private static readonly GameEntity[] Stack = new GameEntity[16];
        /// <summary>
        /// Maps an iterator type to the field that holds its owning entity; Install fills it and
        /// EnterMachine reads it.
        /// </summary>
        private static Dictionary<Type, FieldInfo> _machineOwner
            = new Dictionary<Type, FieldInfo>();
        private static    ManualLogSource _log;
        /// <summary>
        /// Nesting count of patched frames currently running; a zero value means no patched method
        /// is active.
        /// </summary>
        private static    int _depth;
        private static    Func<DenizenAttackModule, GameEntity> _moduleOwner;

        public static GameEntity CurrentEntity =>
            _depth <= 0 ? null : Stack[_depth - 1];

        public static AISightComponent CurrentSight =>
            (CurrentEntity as AIGameEntity)?.sight;

        // Called instead of the target's transform.position read.
        public static Vector3 Position(Transform t) {
            // When no patched frame is active or PortalSightPatch reports no entries, the image
            // lookup is skipped entirely.
            if (_depth > 0 && PortalSightPatch.Count > 0) {
                AISightComponent s = CurrentSight;
                // A null entity, an entity that is not an AIGameEntity, a missing sight or a
                // failed lookup all fall through to the real position.
                if (s != null && PortalSightPatch.TryGetImage(s, t, out Vector3 p))
                    return p;
            }
            return t.position;
        }

        private static void Push(GameEntity e) {
            if (_depth < Stack.Length)
                Stack[_depth] = e;
            _depth++;
        }

        /// <summary>
        /// A non-GameEntity instance pushes null, so a nested frame reads real positions instead of
        /// inheriting the outer entity's sight.
        /// </summary>
        public static void Enter(object __instance) => Push(__instance as GameEntity);

        /// <summary>
        /// Pushes null when Install could not resolve the module's owner, which keeps Exit
        /// balanced.
        /// </summary>
        public static void EnterModule(DenizenAttackModule __instance) =>
            Push(__instance != null ? _moduleOwner?.Invoke(__instance) : null);

        // Iterator machines hold their owner in a field; __instance is the machine there.
        public static void EnterMachine(object __instance) =>
            Push(_machineOwner != null && _machineOwner.TryGetValue(__instance.GetType(), out var f) ?
                f.GetValue(__instance) as GameEntity : null);

        /// <summary>
        /// Runs as a finalizer, so the pop also happens when the patched method throws; the
        /// underflow guard ignores an unmatched Exit.
        /// </summary>
        public static void Exit() {
            if (_depth > 0) {
                _depth--;
                if (_depth < Stack.Length)
                    Stack[_depth] = null;
            }
        }

        /// <summary>
        /// Accepts a read only if the instruction just before get_position is an ldfld of a
        /// Transform field in one of three shapes. For example, ldfld AIGameEntity.target followed
        /// by callvirt get_position matches.
        /// </summary>
        private static bool IsTargetLoad(CodeInstruction prev) {
            if (prev == null || prev.opcode != OpCodes.Ldfld ||
                !(prev.operand is FieldInfo f))
                return false;
            if (f.FieldType != typeof(Transform))
                return false;
            // AITargetComponent.AITarget.targetTransform, AIGameEntity.target,
            // a nested Target type's transform.
            if (f.Name == "targetTransform" && f.DeclaringType == typeof(AITargetComponent.AITarget))
                return true;
            // IsAssignableFrom also accepts a field named target declared on any subclass of
            // AIGameEntity.
            if (f.Name == "target" && typeof(AIGameEntity).IsAssignableFrom(f.DeclaringType))
                return true;
            if (f.Name == "transform" && f.DeclaringType != null &&
                f.DeclaringType.Name == "Target" && f.DeclaringType.DeclaringType != null)
                return true;
            return false;
        }

        /// <summary>
        /// Matches the sequence ldfld cam, call get_transform, get_position, which is a read of the
        /// cam's transform position.
        /// </summary>
        private static bool IsCamLoad(CodeInstruction prev, CodeInstruction prev2) {
            if (prev == null || prev2 == null)
                return false;
            return (prev.opcode == OpCodes.Callvirt || prev.opcode == OpCodes.Call) &&
                prev.operand is MethodInfo m && m.Name == "get_transform" &&
                prev2.opcode == OpCodes.Ldfld && prev2.operand is FieldInfo f && f.Name == "cam";
        }

        /// <summary>
        /// The Transform that is already on the evaluation stack becomes Position's argument, so
        /// only the call instruction itself has to change.
        /// </summary>
        private static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions, MethodBase original, bool allowCam) {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo helper = AccessTools.Method(typeof(PlayerImage), nameof(Position));
            int replaced = 0;
            for (int i = 0; i < list.Count; i++) {
                CodeInstruction inst = list[i];
                if (inst.opcode != OpCodes.Callvirt && inst.opcode != OpCodes.Call)
                    continue;
                if (!(inst.operand is MethodInfo m) || m.DeclaringType != typeof(Transform) ||
                    m.Name != "get_position")
                    continue;
                CodeInstruction prev = i > 0 ? list[i - 1] : null;
                CodeInstruction prev2 = i > 1 ? list[i - 2] : null;
                if (!IsTargetLoad(prev) && !(allowCam && IsCamLoad(prev, prev2)))
                    continue;
                // Mutating the instruction in place keeps its labels and exception blocks; the
                // opcode becomes Call because Position is static.
                inst.opcode = OpCodes.Call;
                inst.operand = helper;
                replaced++;
            }
            string key = original.DeclaringType?.Name + "." + original.Name;
            // With zero replacements the patch still pushes and pops the entity, but nothing in
            // that method is redirected.
            if (replaced == 0) {
                _log?.LogWarning($"PlayerImage: replaced 0 target position reads in " +
                    $"{key}; creatures will steer at the real player position there");
            } else {
                _log?.LogInfo($"PlayerImage: {key}: replaced {replaced} target position read(s)");
            }
            return list;
        }

        /// <summary>
        /// Patch picks this transpiler or RewriteTargetAndCam by name, depending on allowCam.
        /// </summary>
        public static IEnumerable<CodeInstruction> RewriteTarget(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            => Rewrite(instructions, __originalMethod, allowCam: false);

        public static IEnumerable<CodeInstruction> RewriteTargetAndCam(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            => Rewrite(instructions, __originalMethod, allowCam: true);

        /// <summary>
        /// Must set _log first, because Patch logs through it without a null check.
        /// </summary>
        public static void Install(Harmony harmony, ManualLogSource log) {
            _log = log;
            // The owner of an attack module is resolved from the module.
            try {
                // Throws when the field is missing; the catch leaves _moduleOwner null, which
                // skips the module patch below.
                AccessTools.FieldRef<DenizenAttackModule, Denizen> denizen =
                    AccessTools.FieldRefAccess<DenizenAttackModule, Denizen>("denizen");
                _moduleOwner = m => denizen(m);
            } catch (Exception e) {
                log.LogWarning($"PlayerImage: DenizenAttackModule.denizen not found " +
                    $"({e.GetType().Name}); attack module aim is not redirected");
            }

            // Plain Update/FixedUpdate bodies. Not virtual overrides: base class bodies are
            // not inherited, so each creature type is patched where it declares its own.
            Patch(harmony, typeof(DEN_BasicDenizen), "Update", nameof(Enter), false);
            Patch(harmony, typeof(DEN_BasicFlier), "Update", nameof(Enter), false);
            Patch(harmony, typeof(DEN_BasicNavigator), "UpdateTarget", nameof(Enter), false);
            Patch(harmony, typeof(DEN_BasicNavigator), "GetLookDirection", nameof(Enter), false);
            // Reads of the cam's position are redirected here as well.
            Patch(harmony, typeof(DEN_BasicDenizen_Flier_Swarm), "FixedUpdate", nameof(Enter), true);
            Patch(harmony, typeof(DEN_GantryTurret), "Update", nameof(Enter), false);
            Patch(harmony, typeof(DEN_Turret), "FixedUpdate", nameof(Enter), false);
            Patch(harmony, typeof(DEN_Bloodbug), "AI", nameof(Enter), false);
            Patch(harmony, typeof(DEN_Bloodbug), "Fly", nameof(Enter), false);
            Patch(harmony, typeof(DEN_Drone), "AI", nameof(Enter), false);
            Patch(harmony, typeof(DEN_Drone), "Fly", nameof(Enter), false);
            if (_moduleOwner != null) {
                Patch(harmony, typeof(DenizenAttackModule_Basic), "GetCurrentTargetPosition",
                    nameof(EnterModule), false);
            }

            // The flier fires in iterator methods, where the creature is not __instance.
            MethodInfo moveNext = null;
            // Takes the first nested type whose name contains both fragments and that declares
            // MoveNext and has an owner field.
            foreach (Type nested in typeof(DEN_BasicFlier).GetNestedTypes(
                BindingFlags.NonPublic | BindingFlags.Public)) {
                if (!nested.Name.Contains("ShootProjectile") || !nested.Name.Contains("Shoot|"))
                    continue;
                MethodInfo mn = AccessTools.DeclaredMethod(nested, "MoveNext");
                if (mn == null)
                    continue;
                // Falls back to the first instance field whose type is a GameEntity when no field
                // named <>4__this exists.
                FieldInfo owner = AccessTools.Field(nested, "<>4__this");
                if (owner == null) {
                    foreach (FieldInfo f in nested.GetFields(
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
                        if (typeof(GameEntity).IsAssignableFrom(f.FieldType)) {
                            owner = f;
                            break;
                        }
                    }
                }
                if (owner == null)
                    continue;
                // Registered before patching so that EnterMachine can find the owner on the first
                // MoveNext call.
                _machineOwner[nested] = owner;
                moveNext = mn;
                break;
            }
            if (moveNext == null) {
                log.LogWarning("PlayerImage: DEN_BasicFlier.ShootProjectile iterator MoveNext " +
                    "not found; flier projectile aim is not redirected");
            } else {
                Patch(harmony, moveNext, nameof(EnterMachine), false,
                    "DEN_BasicFlier.ShootProjectile.Shoot.MoveNext");
            }
        }

        /// <summary>
        /// DeclaredMethod finds only methods declared on that exact type, so an inherited or
        /// missing method yields null and gets logged as skipped.
        /// </summary>
        private static void Patch(
            Harmony harmony, Type type, string method, string enter, bool allowCam)
            => Patch(harmony, AccessTools.DeclaredMethod(type, method), enter, allowCam,
                $"{type.Name}.{method}");

        /// <summary>
        /// A failed patch is logged and skipped, and the remaining methods are still patched.
        /// </summary>
        private static void Patch(
            Harmony harmony, MethodBase target, string enter, bool allowCam, string name) {
            if (target == null) {
                _log.LogWarning($"PlayerImage: {name} not found; skipped");
                return;
            }
            try {
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(PlayerImage), enter),
                    transpiler: new HarmonyMethod(typeof(PlayerImage),
                        allowCam ? nameof(RewriteTargetAndCam) : nameof(RewriteTarget)),
                    finalizer: new HarmonyMethod(typeof(PlayerImage), nameof(Exit)));
            } catch (Exception e) {
                _log.LogWarning($"PlayerImage: patching {name} failed: {e.Message}");
            }
        }
    }
}
