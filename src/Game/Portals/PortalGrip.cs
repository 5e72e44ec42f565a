/*
 * Installs Harmony patches on the game's hand, hang and interaction methods so that an object held
 * across a portal is pulled toward where the player sees it, not toward its real position. Each
 * held Transform can have a GripMapping, stored only when it is not identity. GrabHoldPostfix
 * creates the mapping, OnTransit and OnHoldTransit compose a portal transform onto it, and
 * Cleanup, ReleaseAll or an identity result remove it. MapAnchor applies the mapping wherever the
 * patched code computes an anchor, GetVelocityPostfix rotates hand velocity with it, and
 * MapAnchorForPull also keeps the hang pull target in front of the portals. Install must run
 * first, because Active stays false unless every patch succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    // Keeps the player's handholds consistent across a portal transit.
    //
    // ENT_Player.Hand stores the held point as a LOCAL offset (holdPosition) and re-derives the
    // anchor as holdTarget.TransformPoint(holdPosition). PortalGrip replaces those calls so that an
    // anchor on an object held through a portal is mapped through that portal.
    public static class PortalGrip
    {
        /// <summary>
        /// Combined with _ready in Active, so clearing it turns off the transit and registration
        /// entry points without unpatching anything.
        /// </summary>
        public static bool Enabled = true;

        // while set, DropHang is skipped
        public static bool SuppressDropHang;

        /// <summary>
        /// Speed threshold passed to PortalGuard.IgnoreReturn when deciding whether a return
        /// crossing is ignored.
        /// </summary>
        public static float ReturnSpeed = 1f;
        public static float GuardMargin = 0.05f;
        /// <summary>
        /// When true, MapAnchorForPull clamps mapped anchors and IgnoreReturn always answers false,
        /// so the two mechanisms never act together.
        /// </summary>
        public static bool PullClamp = true;
        /// <summary>
        /// Distance handed to PortalGuard.PullTarget for keeping the pull target in front of a
        /// portal.
        /// </summary>
        public static float PullMargin = 0.1f;

        /// <summary>
        /// Used both to test whether a mapping is identity in SetMap and to compare two mappings in
        /// GrabHoldPostfix.
        /// </summary>
        const float Tolerance = 0.001f;
        /// <summary>
        /// The interact state that HeldTransform treats as holding an object; hands in any other
        /// state count as holding nothing.
        /// </summary>
        const ENT_Player.InteractType HoldState = (ENT_Player.InteractType)4;

        /// <summary>
        /// Keyed by held Transform. SetMap stores only non-identity mappings, so a non-empty
        /// dictionary means at least one grip is mapped, and the Count checks elsewhere work as
        /// cheap fast paths.
        /// </summary>
        static readonly Dictionary<Transform, Core.GripMapping> _maps = new Dictionary<Transform, Core.GripMapping>();
        /// <summary>
        /// Limits the clamp log to one line per object; the entry is removed whenever that object's
        /// mapping changes, so a new mapping can log again.
        /// </summary>
        static readonly HashSet<Transform> _clampLogged = new HashSet<Transform>();
        /// <summary>
        /// Remembers which mapped objects existed at a portal exit, so IgnoreReturn can tell
        /// whether that exit is still guarded.
        /// </summary>
        static readonly Core.GuardTracker<Transform> _guard = new Core.GuardTracker<Transform>();

        static ManualLogSource _log;
        static bool _ready;
        /// <summary>
        /// Harmony runs the transpiler inside Patch, and ReplaceTransformPoint reports its match
        /// count back through this field.
        /// </summary>
        static int _lastMatches;

        /// <summary>
        /// Resolved lazily on the first OnHoldTransit and stays null if the field cannot be found.
        /// </summary>
        static AccessTools.FieldRef<ENT_Player.Hand, Vector3> _lastHoldPos;
        static bool _lastHoldResolved;
        /// <summary>
        /// Time and counter that throttle LogIgnored to one line per half second while still
        /// counting every ignored crossing.
        /// </summary>
        static float _lastIgnoreLog;
        static int _ignoredSinceLog;

        public static bool Active => Enabled && _ready;
        public static bool HasMaps => _maps.Count > 0;

        public static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            // Uses the non-short-circuit & so every patch is attempted and logged even after an
            // earlier one fails. _ready is true only if all seven succeed. The expected counts are
            // only logged: a transpiler patch passes as long as it matched at least one call.
            _ready = true
                & PatchTranspiler(harmony,
                    AccessTools.DeclaredMethod(typeof(ENT_Player.Hand), "UpdateHandPosition", new[] { typeof(bool) }),
                    "Hand.UpdateHandPosition(bool)", 1)
                & PatchTranspiler(harmony,
                    AccessTools.DeclaredMethod(typeof(ENT_Player), "HandAnimation",
                        new[] { typeof(ENT_Player.Hand), typeof(bool), typeof(bool) }),
                    "ENT_Player.HandAnimation(Hand,bool,bool)", 4)
                & PatchTranspiler(harmony,
                    AccessTools.DeclaredMethod(typeof(ENT_Player), "Hang",
                        new[] { typeof(Vector3).MakeByRefType(), typeof(float).MakeByRefType(), typeof(float).MakeByRefType() }),
                    "ENT_Player.Hang(ref Vector3,ref float,ref float)", 1, "HangTranspiler")
                & PatchOther(harmony,
                    AccessTools.DeclaredMethod(typeof(ENT_Player.Hand), "GetVelocity", Type.EmptyTypes),
                    "Hand.GetVelocity()", postfix: "GetVelocityPostfix")
                & PatchOther(harmony,
                    AccessTools.DeclaredMethod(typeof(ENT_Player.Hand), "GrabHold",
                        new[] { typeof(Transform), typeof(Vector3), typeof(Clickable.InteractionInfo) }),
                    "Hand.GrabHold(Transform,Vector3,InteractionInfo)", postfix: "GrabHoldPostfix")
                & PatchOther(harmony,
                    AccessTools.DeclaredMethod(typeof(ENT_Player), "DropHang",
                        new[] { typeof(float), typeof(float), typeof(bool), typeof(string), typeof(bool) }),
                    "ENT_Player.DropHang(float,float,bool,string,bool)", prefix: "DropHangPrefix")
                & PatchOther(harmony,
                    AccessTools.DeclaredMethod(typeof(ENT_Player), "StopInteraction",
                        new[] { typeof(int), typeof(string), typeof(bool) }),
                    "ENT_Player.StopInteraction(int,string,bool)", postfix: "StopInteractionPostfix");

            if (!_ready)
                log.LogWarning("PortalGrip: a patch failed or matched nothing; grips are released on transit as before");
        }

        static bool PatchTranspiler(Harmony h, System.Reflection.MethodBase target, string name, int expected, string transpiler = "AnchorTranspiler")
        {
            if (target == null)
            {
                _log.LogWarning("PortalGrip: " + name + " not found");
                return false;
            }
            try
            {
                // Reset to -1 first, so a transpiler that never ran reads as a failure instead of
                // showing the count left by the previous patch.
                _lastMatches = -1;
                h.Patch(target, transpiler: new HarmonyMethod(typeof(PortalGrip), transpiler));
                _log.LogInfo($"PortalGrip: patched {name}: {_lastMatches} TransformPoint call(s) mapped (expected {expected})");
                if (_lastMatches <= 0)
                {
                    _log.LogWarning("PortalGrip: no TransformPoint matched in " + name);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                _log.LogWarning("PortalGrip: patching " + name + " failed (" + e.Message + ")");
                return false;
            }
        }

        static bool PatchOther(Harmony h, System.Reflection.MethodBase target, string name, string prefix = null, string postfix = null)
        {
            if (target == null)
            {
                _log.LogWarning("PortalGrip: " + name + " not found");
                return false;
            }
            try
            {
                h.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(PortalGrip), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(PortalGrip), postfix));
                _log.LogInfo("PortalGrip: patched " + name);
                return true;
            }
            catch (Exception e)
            {
                _log.LogWarning("PortalGrip: patching " + name + " failed (" + e.Message + ")");
                return false;
            }
        }

        // ── transpiler ──
        public static IEnumerable<CodeInstruction> AnchorTranspiler(IEnumerable<CodeInstruction> instructions) =>
            ReplaceTransformPoint(instructions, nameof(MapAnchor));

        // Same, but the pull target is kept a margin in front of the portals
        public static IEnumerable<CodeInstruction> HangTranspiler(IEnumerable<CodeInstruction> instructions) =>
            ReplaceTransformPoint(instructions, nameof(MapAnchorForPull));

        /// <summary>
        /// Swaps every call or callvirt to Transform.TransformPoint(Vector3) for a static call to
        /// the named map method. This works without other IL changes because the map methods take
        /// (Transform, Vector3) and return Vector3, the same stack layout as the instance call:
        /// receiver first, then the argument.
        /// </summary>
        static IEnumerable<CodeInstruction> ReplaceTransformPoint(IEnumerable<CodeInstruction> instructions, string mapName)
        {
            var transformPoint = AccessTools.Method(typeof(Transform), "TransformPoint", new[] { typeof(Vector3) });
            var map = AccessTools.Method(typeof(PortalGrip), mapName);
            int matches = 0;
            var result = new List<CodeInstruction>();

            foreach (var ins in instructions)
            {
                if (transformPoint != null
                    && (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand is MethodInfo m && m == transformPoint)
                {
                    matches++;
                    var call = new CodeInstruction(OpCodes.Call, map);
                    // Carries branch labels over so jumps that targeted the original call still
                    // land on the replacement.
                    ins.MoveLabelsTo(call);
                    result.Add(call);
                    continue;
                }
                result.Add(ins);
            }

            _lastMatches = matches;
            return result;
        }

        // ── anchor mapping ──
        public static Vector3 MapAnchor(Transform tr, Vector3 local)
        {
            // Always computes the ordinary world point first. A mapping for this exact Transform
            // takes priority, and only unmapped transforms are passed on to PropHold.
            var world = tr.TransformPoint(local);
            if (_maps.Count > 0 && _maps.TryGetValue(tr, out var map))
                return NumericsConvert.ToU(map.TransformPoint(NumericsConvert.ToN(world)));
            return PropHold.HasMaps ? PropHold.MapAnchor(tr, world) : world;
        }

        public static Vector3 MapAnchorForPull(Transform tr, Vector3 local)
        {
            // Only transforms with their own mapping are clamped. Portals A and B are processed in
            // turn, so B's clamp starts from A's result, and a missing portal or view is skipped.
            var anchor = MapAnchor(tr, local);
            if (!PullClamp || _maps.Count == 0 || !_maps.ContainsKey(tr))
                return anchor;

            var player = ENT_Player.playerObject;
            if (player == null)
                return anchor;

            var playerPos = player.transform.position;
            for (int i = 0; i < 2; i++)
            {
                if (!PortalManager.TryGet(i == 0 ? PortalId.A : PortalId.B, out _, out var size, out var view) || view == null)
                    continue;

                var target = NumericsConvert.ToU(Core.PortalGuard.PullTarget(view.LiveFrame(), size,
                    NumericsConvert.ToN(anchor), NumericsConvert.ToN(playerPos), PullMargin, 0.25f));
                // An exactly equal result means PullTarget left the anchor where it was, so
                // nothing is logged or changed.
                if (target == anchor)
                    continue;

                if (_clampLogged.Add(tr))
                    _log?.LogInfo($"PortalGrip: pull target clamped in front of {(i == 0 ? "A" : "B")} by {Vector3.Distance(anchor, target):F3} m");
                anchor = target;
            }
            return anchor;
        }

        // ── hand patches ──
        public static bool DropHangPrefix() => !SuppressDropHang;

        /// <summary>
        /// Velocity is a direction, so it goes through TransformDirection and only the mapping's
        /// rotation affects it, not its translation.
        /// </summary>
        public static void GetVelocityPostfix(ENT_Player.Hand __instance, ref Vector3 __result)
        {
            if (_maps.Count == 0)
                return;
            var held = HeldTransform(__instance);
            if (held != null && _maps.TryGetValue(held, out var map))
                __result = NumericsConvert.ToU(map.TransformDirection(NumericsConvert.ToN(__result)));
        }

        public static void GrabHoldPostfix(ENT_Player.Hand __instance, Transform target)
        {
            if (target == null)
                return;

            // through is true only if a fresh through-portal grab is recorded for this hand and
            // target.
            bool through = PortalGrabThrough.TryGetRecord(__instance, target, out Core.PortalTransform t);
            // A plain grab on an object with no mapping changes nothing. A plain regrab of a
            // mapped object reaches SetMap with Identity, which removes its mapping.
            if (!through && !_maps.ContainsKey(target))
                return;

            var map = through ? Core.GripMapping.Identity.Then(t) : Core.GripMapping.Identity;
            var previous = _maps.TryGetValue(target, out var old) ? old : Core.GripMapping.Identity;

            // another hand on the same object under a different mapping would pull against this one
            if (!previous.Matches(map, Tolerance))
            {
                var player = ENT_Player.playerObject;
                if (player != null)
                {
                    foreach (var other in player.hands)
                    {
                        // Other hands holding the same object are released, so only the newly
                        // grabbing hand keeps its grip under the new mapping.
                        if (!ReferenceEquals(other, __instance) && HeldTransform(other) == target)
                            other.DropHand(false);
                    }
                }
            }

            _clampLogged.Remove(target);
            SetMap(target, map);

            if (through && PortalTransit.DebugLog)
                _log?.LogInfo("PortalGrip: grabbed " + target.name + " through a portal");
        }

        /// <summary>
        /// Returns null for a null hand, a hand not in the hold state, or a destroyed interactable.
        /// </summary>
        static Transform HeldTransform(ENT_Player.Hand h)
        {
            if (h == null || h.interactState != HoldState || ENT_Player.IsNullOrDestroyed(h.currentInteract))
                return null;
            var go = h.currentInteract.GetGameObject();
            return go != null ? go.transform : null;
        }

        static void SetMap(Transform target, Core.GripMapping map)
        {
            // Removing instead of storing identity keeps HasMaps and the Count fast paths
            // accurate.
            if (map.IsIdentity(Tolerance))
                _maps.Remove(target);
            else
                _maps[target] = map;
        }

        // ── transits ──
        public static void OnTransit(ENT_Player player, Core.PortalTransform t)
        {
            if (!Active || player == null)
                return;

            var seen = new HashSet<Transform>();
            foreach (var hand in player.hands)
            {
                var held = HeldTransform(hand);
                if (held == null)
                    continue;
                hand.holdMemory = null;
                if (!seen.Add(held))
                    continue;
                _clampLogged.Remove(held);
                SetMap(held, (_maps.TryGetValue(held, out var old) ? old : Core.GripMapping.Identity).Then(t));
            }

            if (PortalTransit.DebugLog)
                _log?.LogInfo($"PortalGrip: {_maps.Count} mapped handhold(s) after transit");
        }

        /// <summary>
        /// Replaces any existing mapping outright instead of composing onto it.
        /// </summary>
        internal static void RegisterMapping(Transform target, Core.GripMapping realToSeen)
        {
            if (!Active || target == null)
                return;
            _clampLogged.Remove(target);
            SetMap(target, realToSeen);
        }

        internal static bool TryGetMap(Transform held, out Core.GripMapping m)
        {
            m = Core.GripMapping.Identity;
            // Short-circuits before the lookup when held is null or nothing is mapped; callers
            // should trust the return value.
            return held != null && _maps.Count > 0 && _maps.TryGetValue(held, out m);
        }

        /// <summary>
        /// Handles the opposite case, where the held object moves through a portal from entry to
        /// exit and the player does not. Here the reverse transform exit→entry is composed with
        /// After, whereas OnTransit uses Then. Hands holding movedRoot itself or any of its
        /// descendants are affected.
        /// </summary>
        public static void OnHoldTransit(Transform movedRoot, Core.PortalFrame entry, Core.PortalFrame exit)
        {
            if (!Active || movedRoot == null)
                return;

            var player = ENT_Player.playerObject;
            if (player == null || player.hands == null)
                return;

            // Resolved only once; a failure logs a single warning and leaves _lastHoldPos null, so
            // the reset below is skipped.
            if (!_lastHoldResolved)
            {
                _lastHoldResolved = true;
                try
                {
                    _lastHoldPos = AccessTools.FieldRefAccess<ENT_Player.Hand, Vector3>("lastHoldPosition");
                }
                catch (Exception e)
                {
                    _log?.LogWarning("PortalGrip: Hand.lastHoldPosition not found (" + e.GetType().Name + "); hand velocity may spike after a creature transit");
                }
            }

            var back = new Core.PortalTransform(exit, entry);
            var seen = new HashSet<Transform>();
            for (int i = 0; i < player.hands.Length; i++)
            {
                var hand = player.hands[i];
                var held = HeldTransform(hand);
                if (held == null)
                    continue;
                if (held != movedRoot && !held.IsChildOf(movedRoot))
                    continue;

                hand.holdMemory = null;
                // Calls TransformPoint directly, so it gets the unmapped post-move point. Writing
                // it into lastHoldPosition keeps the hand's velocity from jumping after the move,
                // which the warning above says can happen.
                if (_lastHoldPos != null && hand.holdTarget != null)
                    _lastHoldPos(hand) = hand.holdTarget.TransformPoint(hand.holdPosition);

                if (seen.Add(held))
                {
                    _clampLogged.Remove(held);
                    SetMap(held, (_maps.TryGetValue(held, out var old) ? old : Core.GripMapping.Identity).After(back));
                }

                if (PortalTransit.DebugLog || EntityTransit.DebugLog)
                    _log?.LogInfo($"Entity transit kept grip: hand {i} on {held.name}");
            }
        }

        // ── return guard ──
        internal static void NoteExit(int exitIndex)
        {
            // Records the currently mapped objects against the exit portal index for later
            // IgnoreReturn checks.
            _guard.Note(exitIndex, _maps.Keys);
        }

        internal static bool IgnoreReturn(int i, Core.PortalFrame entry, Vector3 velMps)
        {
            // The exit must still be guarded by at least one noted object that still has a
            // mapping; destroyed keys compare equal to null and are ignored.
            if (!Active || PullClamp || !_guard.IsGuarded(i, k => k != null && _maps.ContainsKey(k)))
                return false;
            return Core.PortalGuard.IgnoreReturn(true, entry, NumericsConvert.ToN(velMps), ReturnSpeed);
        }

        internal static void LogIgnored(string which, string path, float pushed)
        {
            // Counts every call even when nothing is logged, so the next line reports all
            // crossings suppressed since the last one.
            _ignoredSinceLog++;
            if (!PortalTransit.DebugLog || Time.unscaledTime - _lastIgnoreLog < 0.5f)
                return;
            _lastIgnoreLog = Time.unscaledTime;
            _log?.LogInfo($"PortalGrip: ignored return crossing of {which} ({path}), pushed {pushed:F3} m, {_ignoredSinceLog} since last log");
            _ignoredSinceLog = 0;
        }

        // ── release ──
        public static void StopInteractionPostfix(ENT_Player __instance)
        {
            try
            {
                Cleanup(__instance);
            }
            catch (Exception e)
            {
                _log?.LogWarning("PortalGrip: release cleanup failed (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Drops the mapping of every object no hand still holds. A null player counts as holding
        /// nothing, so all mappings go. Stale keys are collected first, because removing entries
        /// while enumerating Keys would throw.
        /// </summary>
        public static void Cleanup(ENT_Player player)
        {
            if (_maps.Count == 0)
                return;

            var held = new HashSet<Transform>();
            if (player != null)
            {
                foreach (var hand in player.hands)
                {
                    var t = HeldTransform(hand);
                    if (t != null)
                        held.Add(t);
                }
            }

            List<Transform> stale = null;
            foreach (var key in _maps.Keys)
            {
                // Destroyed Unity objects compare equal to null, so their entries are purged here
                // too.
                if (key == null || !held.Contains(key))
                {
                    if (stale == null)
                        stale = new List<Transform>();
                    stale.Add(key);
                }
            }

            if (stale != null)
            {
                foreach (var key in stale)
                {
                    _maps.Remove(key);
                    _clampLogged.Remove(key);
                }
            }
        }

        public static void ReleaseAll(string why)
        {
            if (_maps.Count == 0)
                return;

            var player = ENT_Player.playerObject;
            // Keys are copied before clearing, so hands can still be matched against the objects
            // that were mapped.
            var mapped = new HashSet<Transform>(_maps.Keys);
            _maps.Clear();
            _clampLogged.Clear();
            if (player == null)
                return;

            foreach (var hand in player.hands)
            {
                var held = HeldTransform(hand);
                if (held == null || !mapped.Contains(held))
                    continue;
                // Each DropHand is guarded separately, so one failure does not stop the remaining
                // hands from being released.
                try
                {
                    hand.DropHand(false);
                }
                catch (Exception e)
                {
                    _log?.LogWarning("PortalGrip: DropHand failed (" + e.Message + ")");
                }
            }

            _log?.LogInfo("PortalGrip: released mapped grips (" + why + ")");
        }
    }
}
