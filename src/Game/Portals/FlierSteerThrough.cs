using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Lets a player steer a flier carried on a handhold through portals. The flier's handhold steering
    /// (HandholdModule_FlierSteering.LateUpdate) reads forward, right and position from the player's
    /// camera and player transforms. Through a portal that basis no longer matches the exit side.
    ///
    /// While PortalGrip maps the flier's handhold through a portal, this transpiler maps those reads
    /// with the inverse grip mapping. Without such a mapping the reads are left unchanged.
    /// </summary>
    internal static class FlierSteerThrough
    {
        private static ManualLogSource _log;
        private static AccessTools.FieldRef<HandholdModule, CL_Handhold> _handholdRef;
        private static bool _active;               // per-frame: steering a portal-ridden flier
        private static PortalGun.Core.GripMapping _inv;
        private static Transform _camT;            // ENT_Player.playerObject.cam
        private static Transform _playerT;         // ENT_Player.playerObject

        // Counts of each read rewritten; a warning is logged when none matched.
        private static int _forward, _right, _position;

        public static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            var target = AccessTools.DeclaredMethod(typeof(HandholdModule_FlierSteering), "LateUpdate", Type.EmptyTypes);

            try { _handholdRef = AccessTools.FieldRefAccess<HandholdModule, CL_Handhold>("handhold"); }
            catch (Exception ex)
            {
                log.LogWarning("FlierSteerThrough: HandholdModule.handhold not found (" + ex.GetType().Name + "); steering through portals disabled");
                return;
            }
            if (target == null)
            {
                log.LogWarning("FlierSteerThrough: HandholdModule_FlierSteering.LateUpdate() not found; steering through portals disabled");
                return;
            }
            try
            {
                // Harmony runs the transpiler inside Patch, so the counters below are already
                // filled when they are logged.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(FlierSteerThrough), "Prefix"),
                    postfix: new HarmonyMethod(typeof(FlierSteerThrough), "Postfix"),
                    transpiler: new HarmonyMethod(typeof(FlierSteerThrough), "Transpiler"));
                log.LogInfo("FlierSteerThrough: patched LateUpdate: " + _forward + " forward, " + _right + " right, " + _position + " position read(s) mapped");
                // Zero means the method no longer reads these getters, so the patch is installed
                // but maps nothing.
                if (_forward + _right + _position == 0)
                    log.LogWarning("FlierSteerThrough: no camera read matched; riding through portals will steer wrongly");
            }
            catch (Exception ex) { log.LogWarning("FlierSteerThrough: patching failed (" + ex.Message + ")"); }
        }

        public static void Prefix(HandholdModule_FlierSteering __instance)
        {
            // Cleared first so an early return or an exception leaves every read unmapped, and a
            // previous frame's state never carries over.
            _active = false;
            try
            {
                if (!EntityTransit.Enabled || !PortalGrip.Active || !PortalGrip.HasMaps || _handholdRef == null)
                    return;
                CL_Handhold hh = _handholdRef(__instance);
                ENT_Player pl = ENT_Player.playerObject;
                if (hh == null || pl == null || pl.cam == null) return;

                if (!PortalGrip.TryGetMap(hh.transform, out var map)) return;

                // Inverted once per call so every rewritten read in this frame reuses it.
                _inv = map.Inverse();
                _camT = pl.cam.transform;
                _playerT = pl.transform;
                _active = true;
            }
            catch (Exception ex) { _log?.LogWarning("FlierSteerThrough: prefix failed (" + ex.Message + ")"); }
        }

        /// <summary>
        /// The prefix also clears the flag on the next call, so a skipped postfix cannot leave
        /// mapping on.
        /// </summary>
        public static void Postfix() => _active = false;

        // ---- value rewrites the transpiler calls in place of transform.forward / .right / .position ----

        private static bool IsPlayerSide(Transform t)
            => _active && t != null && (ReferenceEquals(t, _camT) || ReferenceEquals(t, _playerT));

        /// <summary>
        /// Directions use TransformDirection, so they are rotated without translation. Positions
        /// use TransformPoint, so they are moved as well.
        /// </summary>
        public static Vector3 Forward(Transform t)
            => IsPlayerSide(t) ? _inv.TransformDirection(t.forward.ToN()).ToU() : t.forward;

        public static Vector3 Right(Transform t)
            => IsPlayerSide(t) ? _inv.TransformDirection(t.right.ToN()).ToU() : t.right;

        public static Vector3 Position(Transform t)
            => IsPlayerSide(t) ? _inv.TransformPoint(t.position.ToN()).ToU() : t.position;

        // Rewrite each transform .forward/.right/.position read to FlierSteerThrough.Forward/Right/Position(that transform).
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Reset so the counts reflect only the latest rewrite pass.
            _forward = _right = _position = 0;
            foreach (CodeInstruction ins in instructions)
            {
                string getter = null;
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand is MethodInfo m && m.DeclaringType == typeof(Transform))
                {
                    getter = m.Name; // get_forward / get_right / get_position
                }
                // Every forward, right or position read on any Transform is rewritten, and
                // IsPlayerSide decides at run time whether to map it. Other Transform getters pass
                // through untouched.
                string mapped = getter == "get_forward" ? "Forward" : getter == "get_right" ? "Right" : getter == "get_position" ? "Position" : null;
                if (mapped == null) { yield return ins; continue; }

                if (getter == "get_forward") _forward++; else if (getter == "get_right") _right++; else _position++;
                // The Transform is already on the stack as the getter's receiver, so the static
                // call takes it as its argument and leaves the stack shape unchanged.
                var repl = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FlierSteerThrough), mapped));
                // Branches that jumped to the original getter must land on its replacement.
                ins.MoveLabelsTo(repl);
                yield return repl;
            }
        }
    }
}
