using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Lets the player use a terminal (perk machine) seen through a portal. The vanilla pull toward the
    /// terminal's player pose is redirected through the portal pair. Detection runs when the terminal's
    /// interface activates: a hand grabbing through a portal, or the camera's forward ray hitting a portal
    /// front whose mapped eye lands within reach of the terminal. While the computer runs, the pull
    /// iterator's playerPosition position/rotation reads are mapped through the portal. Once the player
    /// crosses the entry plane, PortalTransit.WalkTransit() runs, the takeover camera moves with the player,
    /// and the pull ends. Timeout, a missing player, a closed portal or a path behind the entry plane falls
    /// back to the vanilla pull.
    /// </summary>
    public static class PortalTerminalThrough
    {
        /// <summary>
        /// Measured against Time.time, so pauses or time scaling change how long 15 seconds lasts.
        /// </summary>
        private const float MaxPending = 15f;  // seconds a pull may run before the fallback
        private const float CrossMargin = 0.15f; // crossing slack for the player position sample plane

        private static ManualLogSource? _log;
        private static ConfigEntry<bool>? _cfg;
        private static bool _hasCand;
        private static PortalId _candEntry;
        private static bool _active;               // pull running, transpiler reads redirected
        private static PortalId _entry;            // portal the pull enters through
        private static Transform? _target;         // terminal's player pose transform the pull targets
        private static float _since;               // Time.time the pull started (timeout)
        private static bool _hasPrev;              // Prev holds the last sampled player position
        private static Vector3 _prev;
        private static AccessTools.FieldRef<OS_Computer_Interface, OS_Manager>? _osRef;

        public static bool Enabled = true;

        public static void Install(ConfigFile cfg, Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _cfg = cfg.Bind("Interact", "TerminalThrough", true,
                "Using a terminal (perk machine) seen through a portal pulls you through the portal toward it instead of through the wall to its real location.");
            Enabled = _cfg.Value;
            if (!Enabled)
            {
                log.LogInfo("PortalTerminalThrough: disabled by config");
                return;
            }
            try
            {
                var startMi = AccessTools.DeclaredMethod(typeof(OS_Computer_Interface), nameof(OS_Computer_Interface.ActivateComputer), Type.EmptyTypes);
                var stopMi = AccessTools.DeclaredMethod(typeof(OS_Computer_Interface), nameof(OS_Computer_Interface.DeactivateComputer), Type.EmptyTypes);
                var pullMi = AccessTools.DeclaredMethod(typeof(OS_Manager), nameof(OS_Manager.ActivateComputer), Type.EmptyTypes);
                if (startMi == null || pullMi == null
                    || AccessTools.Field(typeof(OS_Computer_Interface), "os") == null
                    || AccessTools.Field(typeof(OS_Computer_Interface), "playerPosition") == null)
                {
                    log.LogWarning("PortalTerminalThrough: OS_Computer_Interface/OS_Manager.ActivateComputer or fields not found; disabled");
                    return;
                }
                _osRef = AccessTools.FieldRefAccess<OS_Computer_Interface, OS_Manager>("os");
                // The pull is a coroutine, and the playerPosition reads live in its MoveNext, not
                // in ActivateComputer itself.
                var pullIter = AccessTools.EnumeratorMoveNext(pullMi);
                if (pullIter == null)
                {
                    log.LogWarning("PortalTerminalThrough: ActivateComputer iterator not found; disabled");
                    return;
                }
                harmony.Patch(startMi,
                    prefix: new HarmonyMethod(typeof(PortalTerminalThrough), nameof(ActivatePrefix)),
                    postfix: new HarmonyMethod(typeof(PortalTerminalThrough), nameof(ActivatePostfix)));
                // DeactivateComputer is optional. Without it, a pull ends only by crossing,
                // transit or Abort.
                if (stopMi != null)
                {
                    harmony.Patch(stopMi, postfix: new HarmonyMethod(typeof(PortalTerminalThrough), nameof(DeactivatePostfix)));
                }
                harmony.Patch(pullIter, transpiler: new HarmonyMethod(typeof(PortalTerminalThrough), nameof(PullTranspiler)));
                log.LogInfo("PortalTerminalThrough: patched OS_Computer_Interface.ActivateComputer/DeactivateComputer and the OS_Manager.ActivateComputer pull");
            }
            catch (Exception e)
            {
                log.LogWarning("PortalTerminalThrough: patching failed (" + e.Message + ")");
            }
        }

        public static void ActivatePrefix(OS_Computer_Interface __instance)
        {
            // Cleared first so that a throw in detection, or an early return, never leaves a stale
            // candidate for the postfix.
            _hasCand = false;
            try
            {
                // Crossing relies on PortalTransit.WalkTransit, so walking transit must be enabled
                // too.
                if (!Enabled || !PortalTransit.Enabled || !PortalTransit.WalkThrough
                    || __instance == null || __instance.playerPosition == null)
                {
                    return;
                }
                _hasCand = DetectThroughPortal(__instance, out var entry);
                _candEntry = entry;
            }
            catch (Exception e)
            {
                _log?.LogWarning("PortalTerminalThrough: detection failed (" + e.Message + ")");
            }
        }

        public static void ActivatePostfix(OS_Computer_Interface __instance)
        {
            // The candidate is consumed once, so a later activation without a new prefix falls
            // back to the vanilla pull.
            bool cand = _hasCand;
            _hasCand = false;
            if (!cand)
            {
                return; // no portal in between: vanilla pull
            }
            try
            {
                // The redirect is armed only if this terminal's own OS_Manager became the active
                // computer.
                if (OS_Manager.activeComputer == null || _osRef == null
                    || OS_Manager.activeComputer != _osRef(__instance))
                {
                    return; // the computer did not start for this terminal
                }
                _active = true;
                _entry = _candEntry;
                _target = __instance.playerPosition;
                _since = Time.time;
                _hasPrev = false;
                if (PortalTransit.DebugLog)
                {
                    _log?.LogInfo("PortalTerminalThrough: terminal '" + __instance.name + "' activated through portal "
                        + (_entry == PortalId.A ? "A" : "B") + "; pulling toward its image");
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("PortalTerminalThrough: activation failed (" + e.Message + ")");
            }
        }

        internal static bool Pending => _active;

        public static void DeactivatePostfix()
        {
            _active = false;
            _hasPrev = false;
        }

        // The player walked through a portal mid-pull: the pull abandons silently. No-op outside a terminal pull.
        internal static void OnPlayerTransit()
        {
            if (_active)
            {
                _active = false;
                _hasPrev = false;
            }
        }

        // The terminal is seen through a portal when a hand grabs through a portal at it, or when the camera's
        // forward ray (up to interaction reach) hits a portal's front, the closer one if both, and the eye
        // mapped through that portal stands within reach of the terminal.
        private static bool DetectThroughPortal(OS_Computer_Interface iface, out PortalId entry)
        {
            entry = PortalId.A;
            ENT_Player p = ENT_Player.playerObject;
            if (p == null || p.hands == null)
            {
                return false;
            }
            if (!PortalManager.TryGet(PortalId.A, out var pa, out var sa, out var va)
                || !PortalManager.TryGet(PortalId.B, out var pb, out var sb, out var vb)
                || va == null || vb == null)
            {
                return false;
            }
            // At most two hands are checked. A grab through a portal wins over the camera ray.
            for (int h = 0; h < p.hands.Length && h < 2; h++)
            {
                if (PortalGrabThrough.TryGetRecordRelated(p.hands[h], iface.transform, out var hmap, out entry))
                {
                    return true;
                }
            }
            if (p.camTransform == null)
            {
                return false;
            }
            // The reach is the larger of the two hands' interact distances.
            float reach = Mathf.Max(p.GetInteractDistance(0), p.GetInteractDistance(1));
            var from = NumericsConvert.ToN(p.camTransform.position);
            var dirN = NumericsConvert.ToN(p.camTransform.forward);
            int pick = -1;
            float pickT = float.MaxValue;
            if (PortalRay.TryHitFront(from, dirN, reach, pa, sa, out float tA))
            {
                pick = 0;
                pickT = tA;
            }
            // The closer hit wins. On an exact tie portal A is kept, because the comparison is
            // strict.
            if (PortalRay.TryHitFront(from, dirN, reach, pb, sb, out float tB) && tB < pickT)
            {
                pick = 1;
                pickT = tB;
            }
            if (pick < 0)
            {
                return false;
            }
            // The eye mapped through the hit portal must land within reach of the terminal.
            var eyeMap = pick == 0 ? new PortalTransform(pa, pb) : new PortalTransform(pb, pa);
            // One unit of slack beyond reach is allowed between the mapped eye and the terminal.
            if (Vector3.Distance(NumericsConvert.ToU(eyeMap.TransformPoint(from)), iface.transform.position) > reach + 1.0f)
            {
                return false;
            }
            entry = pick == 0 ? PortalId.A : PortalId.B;
            return true;
        }

        // Replaces the pull iterator's playerPosition position reads: while a pull runs it is ticked here and
        // the target position is mapped through the portal.
        public static Vector3 PullPosition(Transform t)
        {
            if (_active && t != null && t == _target)
            {
                try
                {
                    // Only position reads tick, so the timeout, crossing and abort checks run
                    // here. Rotation reads only map.
                    if (TickAndGetMap(out var map)) { return NumericsConvert.ToU(map.TransformPoint(NumericsConvert.ToN(t.position))); }
                }
                catch (Exception e)
                {
                    Abort("pull tick failed (" + e.Message + ")");
                }
            }
            return t.position;
        }

        // Replaces the pull iterator's playerPosition rotation read: the target facing is mapped through the
        // portal and kept level.
        public static Quaternion PullRotation(Transform t)
        {
            if (_active && t != null && t == _target)
            {
                try
                {
                    // MapAvailable neither ticks nor checks activeInHierarchy. A rotation read
                    // between position reads sees the portals as they were last found by TryGet.
                    if (MapAvailable(out var map))
                    {
                        var dir = NumericsConvert.ToU(map.TransformDirection(NumericsConvert.ToN(t.rotation * Vector3.forward)));
                        // The pose is kept level. If the mapped facing is near vertical
                        // (horizontal length under 0.01), the real rotation is returned instead.
                        dir.y = 0.0f;
                        if (dir.sqrMagnitude > 0.0001f)
                        {
                            return Quaternion.LookRotation(dir.normalized, Vector3.up);
                        }
                    }
                }
                catch (Exception e)
                {
                    Abort("pull rotation failed (" + e.Message + ")");
                }
            }
            return t.rotation;
        }

        private static bool MapAvailable(out PortalTransform toEntry)
        {
            toEntry = default;
            var exit = _entry == PortalId.A ? PortalId.B : PortalId.A;
            if (!PortalManager.TryGet(_entry, out var fe, out var se, out var ve)
                || !PortalManager.TryGet(exit, out var fx, out _, out var vx)
                || ve == null || vx == null)
            {
                return false;
            }
            toEntry = new PortalTransform(fx, fe);
            return true;
        }

        private static bool TickAndGetMap(out PortalTransform toEntry)
        {
            toEntry = default;
            var p = ENT_Player.playerObject;
            if (p == null || p.cCon == null)
            {
                Abort("player missing");
                return false;
            }
            if (Time.time - _since > MaxPending)
            {
                Abort("timed out");
                return false;
            }
            var exit = _entry == PortalId.A ? PortalId.B : PortalId.A;
            if (!PortalManager.TryGet(_entry, out var fe, out var se, out var ve)
                || !PortalManager.TryGet(exit, out var fx, out var sx, out var vx)
                || ve == null || vx == null || !ve.gameObject.activeInHierarchy || !vx.gameObject.activeInHierarchy)
            {
                Abort("portal closed mid-pull");
                return false;
            }
            var cur = p.transform.TransformPoint(p.cCon.center);
            // The previous sample is copied before it is overwritten. The first tick of a pull
            // only records a sample, so a crossing needs at least two position reads.
            bool hadPrev = _hasPrev;
            var prev = _prev;
            _prev = cur;
            _hasPrev = true;
            if (hadPrev && TransitDetector.Crossed(fe, se, NumericsConvert.ToN(prev), NumericsConvert.ToN(cur), CrossMargin))
            {
                // The player crossed the entry plane: the shared walking transit teleports them, the takeover
                // camera is carried along, and the pull ends.
                _active = false;
                // The camera pose is captured before WalkTransit teleports the player, so it can
                // be mapped by the same transform afterwards. This happens only while a computer
                // is active.
                Transform? cam = p.cam != null ? p.cam.transform : null;
                bool inPull = cam != null && OS_Manager.activeComputer != null;
                var camPos = inPull ? cam!.position : default;
                var camRot = inPull ? cam!.rotation : default;
                var map = PortalTransit.WalkTransit(p, _entry == PortalId.A);
                if (map.HasValue && inPull)
                {
                    var m = map.Value;
                    // Forward and up are both mapped, so any roll the portal pair introduces
                    // carries over to the takeover camera.
                    cam!.position = NumericsConvert.ToU(m.TransformPoint(NumericsConvert.ToN(camPos)));
                    var dir = NumericsConvert.ToU(m.TransformDirection(NumericsConvert.ToN(camRot * Vector3.forward)));
                    var up = NumericsConvert.ToU(m.TransformDirection(NumericsConvert.ToN(camRot * Vector3.up)));
                    cam!.rotation = Quaternion.LookRotation(dir, up);
                    if (PortalTransit.DebugLog)
                    {
                        _log?.LogInfo("PortalTerminalThrough: takeover camera moved through the portal with the player");
                    }
                }
                // _active was already cleared above, so a failed transit leaves the iterator
                // reading the real playerPosition pose.
                if (!map.HasValue)
                {
                    _log?.LogWarning("PortalTerminalThrough: transit failed; pull continues to the real pose");
                    return false;
                }
                if (PortalTransit.DebugLog)
                {
                    _log?.LogInfo("PortalTerminalThrough: player transited through portal " + (_entry == PortalId.A ? "A" : "B")
                        + " during the terminal pull");
                }
                return false;
            }
            // A player more than 0.05 behind the entry plane with no crossing detected went around
            // the hole. Mapped targets from here on would lead through the wall.
            if (System.Numerics.Vector3.Dot(NumericsConvert.ToN(cur) - fe.Position, fe.Forward) < -0.05f) // behind the entry plane without crossing the hole
            {
                Abort("pull path missed the portal hole");
                return false;
            }
            // This maps from the exit frame to the entry frame. The terminal's real pose near the
            // exit becomes its image in front of the entry portal.
            toEntry = new PortalTransform(fx, fe);
            return true;
        }

        private static void Abort(string why)
        {
            // Only the first abort of a pull logs, since _active is cleared here.
            if (_active)
            {
                _log?.LogWarning("PortalTerminalThrough: " + why + "; falling back to the vanilla pull");
            }
            _active = false;
            _hasPrev = false;
        }

        public static IEnumerable<CodeInstruction> PullTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var playerPositionField = AccessTools.Field(typeof(OS_Computer_Interface), "playerPosition");
            var positionGet = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            var rotationGet = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.rotation));
            var pullPos = AccessTools.Method(typeof(PortalTerminalThrough), nameof(PullPosition));
            var pullRot = AccessTools.Method(typeof(PortalTerminalThrough), nameof(PullRotation));
            int posHits = 0;
            int rotHits = 0;
            var afterLdfld = false;
            var result = new List<CodeInstruction>();
            foreach (var ci in instructions)
            {
                // Only the instruction right after an ldfld of playerPosition is examined, so the
                // getter must be called directly on the loaded field. Swapping callvirt for a
                // static call works because the Transform already on the stack becomes
                // PullPosition's or PullRotation's argument.
                if (afterLdfld
                    && (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
                    && ci.operand is MethodInfo mi)
                {
                    if (mi == positionGet)
                    {
                        ci.opcode = OpCodes.Call;
                        ci.operand = pullPos;
                        posHits++;
                    }
                    else if (mi == rotationGet)
                    {
                        ci.opcode = OpCodes.Call;
                        ci.operand = pullRot;
                        rotHits++;
                    }
                }
                // This flag is set after the check above, so it marks only the next instruction.
                // Any read of playerPosition through a local or another path is left unpatched.
                afterLdfld = ci.opcode == OpCodes.Ldfld && ci.operand is FieldInfo fi && fi == playerPositionField;
                result.Add(ci);
            }
            // Zero hits means the coroutine shape differs. Patching still succeeds, but every pull
            // stays vanilla.
            if (posHits == 0 && rotHits == 0)
            {
                _log?.LogWarning("PortalTerminalThrough: no playerPosition reads found in the pull iterator; terminals will pull through the wall");
            }
            else
            {
                _log?.LogInfo("PortalTerminalThrough: pull transpiler replaced " + posHits + " position read(s) (expected 2) and "
                    + rotHits + " rotation read(s) (expected 1)");
            }
            return result;
        }
    }
}
