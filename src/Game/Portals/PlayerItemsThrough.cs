/*
 * Makes the timepiece rewind and the blink items work through the portal pair by Harmony-patching
 * their methods and keeping shared static state between the patches. For rewind, a FixedExecute
 * prefix registers each item and a transpiler swaps the wall-check sphere cast for RewindCast. A
 * postfix turns a body-centre crossing during a rewind into a walk transit, and OnPlayerTransit
 * remaps every recorded sample once a transit has landed. For blink, a TeleportCast prefix clears
 * the _win fields, the transpiled cast fills them, and the postfix turns them into a through
 * target stored in Targets. The transpiled StopUse and ReleaseDrop then route their Teleport call
 * to TeleportThrough, which looks that target up. The LateUpdate and HoldDrop postfixes read the
 * cast position recorded in the same frame and clear the target particles when it hops through a
 * portal.
 */
using System;
using System.Collections;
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
    // Two timepiece throughs:
    //   rewind: the wall check's sphere cast passes through portal faces, and on
    //      every player transit the recorded samples are remapped into the exit
    //      portal's space (a MoveTo in flight is cancelled while rewinding),
    //   blink follows the crosshair ray through the pair to a target in the right
    //      room, and the teleport to that target arrives through the portal.
    internal static class PlayerItemsThrough
    {
        /// <summary>
        /// Defaults that Install overwrites from the Items config section when it gets a
        /// ConfigFile; every patched method reads these flags on each call, so changing them needs
        /// no re-patch.
        /// </summary>
        public static bool RewindEnabled = true;
        public static bool BlinkEnabled = true;
        public static bool DebugLog;

        private static ManualLogSource _log;
        /// <summary>
        /// Each rewind item whose FixedExecute has run; the HashSet keeps one entry per instance,
        /// and destroyed items are pruned only inside OnPlayerTransit.
        /// </summary>
        private static readonly HashSet<Item_Object_Rewind> Items = new HashSet<Item_Object_Rewind>();
        /// <summary>
        /// Lazily created scratch list: destroyed items are collected during the foreach over Items
        /// and removed afterwards, because removing from a HashSet while enumerating it throws.
        /// </summary>
        private static List<Item_Object_Rewind> _dead;

        /// <summary>
        /// The timestream is read as object because its element type is only known through
        /// reflection; OnPlayerTransit treats it as an IList.
        /// </summary>
        private static AccessTools.FieldRef<Item_Object_Rewind, object> _stream;
        private static AccessTools.FieldRef<Item_Object_Rewind, bool> _rewinding;
        /// <summary>
        /// These two stay null when the ENT_Player fields were not found; OnPlayerTransit then
        /// skips cancelling the MoveTo.
        /// </summary>
        private static AccessTools.FieldRef<ENT_Player, Coroutine> _moveCoroutine;
        private static AccessTools.FieldRef<ENT_Player, bool> _moveToLocked;
        /// <summary>
        /// Reflection handles for one timestream sample; OnPlayerTransit uses _fPos being null to
        /// skip remapping when the sample type was not resolved.
        /// </summary>
        private static FieldInfo _fPos, _fLastPos, _fRot;

        /// <summary>
        /// Skip is how far past each portal face RewindCast restarts its cast, and MaxSkips bounds
        /// how many faces it passes before giving up.
        /// </summary>
        private const float Skip = 0.02f;
        private const int MaxSkips = 4;
        // A body-centre step longer than this between two fixed updates is not
        // treated as a walk crossing.
        private const float MaxCrossStep = 3f;
        /// <summary>
        /// Body centre from the previous rewinding fixed step; _hasPrev is false whenever there is
        /// no usable previous sample.
        /// </summary>
        private static Vector3 _prevCentre;
        private static bool _hasPrev;
        /// <summary>
        /// Fixed time of the last crossing handled by RewindPostfix; starting at -1 means the first
        /// step can never match it.
        /// </summary>
        private static float _lastCrossFixed = -1f;

        // ===== blink =====

        // Blink targets recorded per teleport target position; the next Teleport
        // matches them by exact position.
        private const int MaxTargets = 8;
        /// <summary>
        /// Oldest first; AddTarget appends new ones and drops index 0 past MaxTargets.
        /// </summary>
        private static readonly List<Target> Targets = new List<Target>();
        /// <summary>
        /// _win, _winCentre, _winMap and _winHops are written by BlinkSphereCast between CastPrefix
        /// and CastPostfix of one TeleportCast call; _winHops of 0 means the hit did not pass any
        /// portal.
        /// </summary>
        private static bool _win;                 // the cast's through result decides the target
        private static Vector3 _winCentre;
        private static GripMapping _winMap;
        private static int _winHops;

        // Blink target particle trail: when the cast position jumps through a portal
        // the target effect's particles and trails are cleared.
        private static Vector3 _castPos;
        /// <summary>
        /// TrackEffect only trusts _castPos and _castEntry when _castFrame equals the current frame
        /// count.
        /// </summary>
        private static int _castFrame = -1;
        private static int _castEntry = -1;          // 0 entered A, 1 entered B, -1 direct
        /// <summary>
        /// One track per effect owner (blink eye and perk), each holding the cast state seen the
        /// previous frame.
        /// </summary>
        private static EffectTrack _eyeTrack, _perkTrack;
        /// <summary>
        /// Private field on the perk module, read in PerkHoldPostfix; the perk patch is only
        /// applied when this ref was created.
        /// </summary>
        private static AccessTools.FieldRef<PerkModule_HoldDrop_Teleport, ParticleSystem> _perkEffect;
        private const float EffectJump = 1.5f;       // mapped-position jump treated as a portal skip (frame slack)
        /// <summary>
        /// Caches each root effect's child particle systems and trails so ClearEffect does not
        /// search the hierarchy every time.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, EffectParts> Parts =
            new Dictionary<ParticleSystem, EffectParts>();

        /// <summary>
        /// Either this class's own flag or PortalTransit's debug flag turns on the extra logging.
        /// </summary>
        private static bool Dbg => DebugLog || PortalTransit.DebugLog;

        /// <summary>
        /// Each half is installed in its own try, so a failure in rewind does not stop blink from
        /// being patched; a null cfg keeps the field defaults.
        /// </summary>
        public static void Install(ConfigFile cfg, Harmony harmony, ManualLogSource log)
        {
            _log = log;
            if (cfg != null)
            {
                RewindEnabled = cfg.Bind("Items", "RewindThrough", true,
                    "The timepiece rewinds through portals the player walked through (goes back through the portal instead of hitting the wall).").Value;
                BlinkEnabled = cfg.Bind("Items", "BlinkThrough", true,
                    "The blink eye and the partial awakening perk blink through portals.").Value;
                DebugLog = cfg.Bind("Items", "DebugLog", false,
                    "Log rewind buffer remaps/crossings and blink through-targets.").Value;
            }
            try { InstallRewind(harmony, log); }
            catch (Exception e) { log.LogWarning("PlayerItemsThrough: rewind install failed (" + e.Message + ")"); }
            try { InstallBlink(harmony, log); }
            catch (Exception e) { log.LogWarning("PlayerItemsThrough: blink install failed (" + e.Message + ")"); }
        }

        // ===== rewind =====

        private static void InstallRewind(Harmony harmony, ManualLogSource log)
        {
            // Every member is looked up by name; if any is missing, FixedExecute is left
            // completely unpatched.
            MethodInfo fe = AccessTools.DeclaredMethod(typeof(Item_Object_Rewind), "FixedExecute", new[] { typeof(Inventory) });
            FieldInfo stream = AccessTools.Field(typeof(Item_Object_Rewind), "timestream");
            FieldInfo rewinding = AccessTools.Field(typeof(Item_Object_Rewind), "rewinding");
            Type snapType = AccessTools.Inner(typeof(Item_Object_Rewind), "PlayerTimestream");
            if (fe == null || stream == null || rewinding == null || snapType == null)
            {
                log.LogWarning("PlayerItemsThrough: Item_Object_Rewind.FixedExecute/timestream/rewinding/PlayerTimestream not found; rewind will not go through portals");
                return;
            }

            _fPos = AccessTools.Field(snapType, "pos");
            _fLastPos = AccessTools.Field(snapType, "lastPos");
            _fRot = AccessTools.Field(snapType, "rotation");
            if (_fPos == null || _fLastPos == null || _fRot == null)
            {
                log.LogWarning("PlayerItemsThrough: PlayerTimestream.pos/lastPos/rotation not found; rewind will not go through portals");
                return;
            }
            // Field refs read and write the private fields directly on each item instance.
            _stream = AccessTools.FieldRefAccess<Item_Object_Rewind, object>(stream);
            _rewinding = AccessTools.FieldRefAccess<Item_Object_Rewind, bool>(rewinding);
            // Optional: without these refs the samples are still remapped, but a running MoveTo
            // keeps going after a transit.
            try
            {
                _moveCoroutine = AccessTools.FieldRefAccess<ENT_Player, Coroutine>("currentMoveCoroutine");
                _moveToLocked = AccessTools.FieldRefAccess<ENT_Player, bool>("moveToLocked");
            }
            catch (Exception e)
            {
                log.LogWarning("PlayerItemsThrough: ENT_Player.currentMoveCoroutine/moveToLocked not found (" + e.Message + "); a MoveTo in flight is not cancelled on a transit");
                _moveCoroutine = null;
                _moveToLocked = null;
            }

            // Order within one FixedExecute: the prefix registers the item, the transpiled body
            // uses RewindCast, and the postfix checks for a crossing.
            harmony.Patch(fe,
                prefix: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(RewindPrefix)),
                postfix: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(RewindPostfix)),
                transpiler: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(RewindTranspiler)));
            log.LogInfo("PlayerItemsThrough: Item_Object_Rewind.FixedExecute patched");
        }

        // The rewind's wall check cast: hits on a portal face are skipped so the
        // cast continues behind it.
        public static bool RewindCast(Vector3 origin, float radius, Vector3 direction,
            out RaycastHit hit, float maxDistance, int layerMask)
        {
            // The first cast is the game's own; a miss, a non-portal hit or a disabled feature
            // returns exactly what the plain SphereCast returned.
            if (!Physics.SphereCast(origin, radius, direction, out hit, maxDistance, layerMask))
            {
                return false;
            }
            if (!RewindEnabled || !ProjectileTransit.Skippable(hit, radius))
            {
                return true;
            }
            Vector3 dir = direction.normalized;
            float skipped = 0f;
            // Worked example: maxDistance 5 and a portal face hit at 1.5 gives skipped 1.52 and
            // left 3.48, so the next cast starts 1.52 along the ray. A solid hit 2.0 into that
            // cast is reported at distance 3.52 from the original origin, while point, normal and
            // collider come from the later cast unchanged.
            for (int i = 0; i < MaxSkips; i++)
            {
                skipped += hit.distance + Skip;
                float left = maxDistance - skipped;
                // Running out of length after a skip counts as a clear path, so the wall check
                // reports no hit.
                if (left <= 0f)
                {
                    hit = default;
                    return false;
                }
                if (!Physics.SphereCast(origin + dir * skipped, radius, dir, out hit, left, layerMask))
                {
                    return false;
                }
                if (!ProjectileTransit.Skippable(hit, radius))
                {
                    hit.distance += skipped;
                    return true;
                }
            }
            // All MaxSkips recasts hit portal faces; this is also reported as no hit.
            hit = default;
            return false;
        }

        // Swaps the SphereCast(Vector3, float, Vector3, out RaycastHit, float, int)
        // call in FixedExecute for RewindCast.
        public static IEnumerable<CodeInstruction> RewindTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Any Physics.SphereCast overload with six parameters ending in int is replaced.
            // RewindCast has the same parameter list, so the stack layout stays valid, and the
            // opcode is set to Call because the replacement is static.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int casts = 0;
            foreach (CodeInstruction ins in code)
            {
                MethodInfo cm = ins.operand as MethodInfo;
                if (cm != null && cm.DeclaringType == typeof(Physics) && cm.Name == "SphereCast")
                {
                    ParameterInfo[] ip = cm.GetParameters();
                    if (ip.Length == 6 && ip[5].ParameterType == typeof(int))
                    {
                        ins.opcode = OpCodes.Call;
                        ins.operand = AccessTools.Method(typeof(PlayerItemsThrough), nameof(RewindCast));
                        casts++;
                    }
                }
            }
            // The count is only logged; every matching call has already been replaced, whether
            // there were zero, one or several.
            if (casts != 1)
            {
                _log?.LogWarning(string.Format("PlayerItemsThrough: Item_Object_Rewind.FixedExecute: replaced {0} SphereCast call(s) (expected 1); the rewind wall check may still hit the portal wall", casts));
            }
            else
            {
                _log?.LogInfo("PlayerItemsThrough: Item_Object_Rewind.FixedExecute: replaced 1 SphereCast call");
            }
            return code;
        }

        /// <summary>
        /// Runs every fixed step for every rewind item, which is how OnPlayerTransit learns which
        /// items have timestreams to remap.
        /// </summary>
        public static void RewindPrefix(Item_Object_Rewind __instance)
        {
            Items.Add(__instance);
        }

        // While rewinding, a body-centre crossing of a portal between two fixed
        // updates is carried out as a walk transit.
        public static void RewindPostfix(Item_Object_Rewind __instance)
        {
            try
            {
                // Outside a rewind the previous centre is dropped, so the first step of the next
                // rewind cannot compare against a stale position.
                if (!RewindEnabled || !_rewinding(__instance))
                {
                    _hasPrev = false;
                    return;
                }
                ENT_Player p = ENT_Player.playerObject;
                if (p == null || p.cCon == null)
                {
                    _hasPrev = false;
                    return;
                }
                // World-space centre of the CharacterController, the point tested against the
                // portal planes.
                Vector3 centre = p.transform.TransformPoint(p.cCon.center);
                // The new centre is stored before the early returns, so the next step always
                // compares against this one.
                bool hadPrev = _hasPrev;
                Vector3 prev = _prevCentre;
                _prevCentre = centre;
                _hasPrev = true;
                // No crossing is tested on the first sample, twice in the same fixed step, or for
                // a jump longer than MaxCrossStep. For example, a 4 m step gives sqrMagnitude 16,
                // which is more than 9.
                if (!hadPrev ||
                    Mathf.Approximately(_lastCrossFixed, Time.fixedTime) ||
                    (centre - prev).sqrMagnitude > MaxCrossStep * MaxCrossStep)
                {
                    return;
                }
                // Portal frames are refreshed only once the cheaper checks have passed.
                PortalPairCache.Refresh();
                if (!PortalPairCache.Both)
                {
                    return;
                }
                // Portal A is tested first and B only when A was not crossed, so aToB false here
                // means B was crossed.
                bool aToB = PortalGun.Core.TransitDetector.Crossed(
                    PortalPairCache.FrameA, PortalPairCache.SizeA, NumericsConvert.ToN(prev), NumericsConvert.ToN(centre));
                if (!aToB && !PortalGun.Core.TransitDetector.Crossed(
                        PortalPairCache.FrameB, PortalPairCache.SizeB, NumericsConvert.ToN(prev), NumericsConvert.ToN(centre)))
                {
                    return;
                }
                // The time is stamped before WalkTransit runs, so a later postfix in the same
                // fixed step is skipped even if the transit fails.
                _lastCrossFixed = Time.fixedTime;
                if (PortalTransit.WalkTransit(p, aToB) != null && Dbg)
                {
                    _log?.LogInfo("Rewind: crossing detected during rewind (body centre, " + (aToB ? "A->B" : "B->A") + ")");
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("PlayerItemsThrough: rewind postfix failed (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        // A player transit landed: remap every recorded sample of every known
        // rewind item into the exit portal's space, drop destroyed items, and
        // cancel a MoveTo in flight while rewinding.
        public static void OnPlayerTransit(bool aToB, PortalTransform xf)
        {
            // The player has just jumped to the exit side, so the stored centre is dropped to keep
            // the next step from seeing a long step or a reverse crossing.
            _hasPrev = false;
            if (!RewindEnabled || Items.Count == 0 || _fPos == null)
            {
                return;
            }
            try
            {
                ENT_Player p = ENT_Player.playerObject;
                bool anyRewinding = false;
                foreach (Item_Object_Rewind item in Items)
                {
                    // Unity's overloaded null check is true for destroyed objects; they are only
                    // collected here and removed after the loop.
                    if (item == null)
                    {
                        (_dead ?? (_dead = new List<Item_Object_Rewind>())).Add(item);
                        continue;
                    }
                    IList list = _stream(item) as IList;
                    if (list == null || list.Count == 0)
                    {
                        continue;
                    }
                    // The MoveTo is only cancelled when at least one item with samples is
                    // rewinding at the moment of transit.
                    if (_rewinding(item))
                    {
                        anyRewinding = true;
                    }
                    int count = Remap(list, xf, p);
                    if (Dbg)
                    {
                        _log?.LogInfo(string.Format("Rewind: remapped {0} samples for transit {1}", count, aToB ? "A->B" : "B->A"));
                    }
                }
                if (_dead != null)
                {
                    foreach (Item_Object_Rewind item in _dead)
                    {
                        Items.Remove(item);
                    }
                    _dead.Clear();
                }
                // Stops the running MoveTo coroutine, clears the stored handle, and releases the
                // lock flag so player movement is not left locked.
                if (anyRewinding && p != null && _moveCoroutine != null)
                {
                    Coroutine move = _moveCoroutine(p);
                    if (move != null)
                    {
                        p.StopCoroutine(move);
                        _moveCoroutine(p) = null;
                    }
                    _moveToLocked(p) = false;
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("PlayerItemsThrough: rewind remap failed (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        private static int Remap(IList list, PortalTransform xf, ENT_Player player)
        {
            // Pitch limits come from the player's camera; ±90 is used when there is no player.
            float minY = player != null ? player.camMinY : -90f;
            float maxY = player != null ? player.camMaxY : 90f;
            // The pos, lastPos and rotation of every sample go through the same transform; the
            // count returned is only used for logging.
            for (int i = 0; i < list.Count; i++)
            {
                object sample = list[i];
                _fPos.SetValue(sample, MapSample((Vector3)_fPos.GetValue(sample), xf));
                _fLastPos.SetValue(sample, MapSample((Vector3)_fLastPos.GetValue(sample), xf));
                _fRot.SetValue(sample, MapView((Vector3)_fRot.GetValue(sample), xf, minY, maxY));
            }
            return list.Count;
        }

        private static Vector3 MapSample(Vector3 pos, PortalTransform xf)
        {
            // The point one unit below the sample is what passes through the transform, and the
            // result is placed one world-up unit above its image, so that offset is never rotated
            // by the portal.
            return NumericsConvert.ToU(xf.TransformPoint(NumericsConvert.ToN(pos - Vector3.up))) + Vector3.up;
        }

        private static Vector3 MapView(Vector3 rot, PortalTransform xf, float minY, float maxY)
        {
            // Roll is ignored when building the view. Forward and up are both mapped so
            // LookAngles.FromBasis can recover pitch and yaw even when the portal turns the view.
            Quaternion q = Quaternion.Euler(rot.x, rot.y, 0f);
            Vector3 forward = NumericsConvert.ToU(xf.TransformDirection(NumericsConvert.ToN(q * Vector3.forward)));
            Vector3 up = NumericsConvert.ToU(xf.TransformDirection(NumericsConvert.ToN(q * Vector3.up)));
            (float pitch, float yaw) = LookAngles.FromBasis(NumericsConvert.ToN(forward), NumericsConvert.ToN(up));
            // Pitch is clamped to the camera limits and yaw wrapped into [0, 360): a yaw of -30
            // becomes 330, and 370 becomes 10. The original z component is kept.
            return new Vector3(Mathf.Clamp(pitch, minY, maxY), Mathf.Repeat(yaw, 360f), rot.z);
        }

        // ===== blink =====

        private static void InstallBlink(Harmony harmony, ManualLogSource log)
        {
            // A missing TeleportCast only disables the through preview; the teleport and effect
            // patches below are still attempted.
            MethodInfo cast = AccessTools.DeclaredMethod(typeof(HandItem_BlinkEye), "TeleportCast", new[] { typeof(float), typeof(LayerMask) });
            if (cast == null)
            {
                log.LogWarning("PlayerItemsThrough: HandItem_BlinkEye.TeleportCast not found; blink will not go through portals");
            }
            else
            {
                harmony.Patch(cast,
                    prefix: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(CastPrefix)),
                    postfix: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(CastPostfix)),
                    transpiler: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(CastTranspiler)));
            }
            MethodInfo stopUse = AccessTools.DeclaredMethod(typeof(HandItem_BlinkEye), "StopUse", Type.EmptyTypes);
            MethodInfo releaseDrop = AccessTools.DeclaredMethod(typeof(PerkModule_HoldDrop_Teleport), "ReleaseDrop", new[] { typeof(ENT_Player.Hand) });
            // StopUse and ReleaseDrop are transpiled independently, so a missing one does not
            // affect the other.
            foreach (MethodInfo m in new[] { stopUse, releaseDrop })
            {
                if (m == null)
                {
                    log.LogWarning("PlayerItemsThrough: HandItem_BlinkEye.StopUse or PerkModule_HoldDrop_Teleport.ReleaseDrop not found; that blink will not arrive through portals");
                    continue;
                }
                harmony.Patch(m,
                    transpiler: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(TeleportTranspiler)));
            }
            // FieldRefAccess throws when the field is missing, hence the try. The perk postfix
            // needs both HoldDrop and the field ref.
            try
            {
                MethodInfo eyeLate = AccessTools.DeclaredMethod(typeof(HandItem_BlinkEye), "LateUpdate", Type.EmptyTypes);
                MethodInfo holdDrop = AccessTools.DeclaredMethod(typeof(PerkModule_HoldDrop_Teleport), "HoldDrop", new[] { typeof(ENT_Player.Hand) });
                _perkEffect = AccessTools.FieldRefAccess<PerkModule_HoldDrop_Teleport, ParticleSystem>("blinkTargetEffect");
                if (eyeLate != null)
                {
                    harmony.Patch(eyeLate,
                        postfix: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(EyeLatePostfix)));
                }
                else
                {
                    log.LogWarning("PlayerItemsThrough: HandItem_BlinkEye.LateUpdate not found; the blink target particles keep their trail through portals");
                }
                if (holdDrop != null && _perkEffect != null)
                {
                    harmony.Patch(holdDrop,
                        postfix: new HarmonyMethod(typeof(PlayerItemsThrough), nameof(PerkHoldPostfix)));
                }
                else
                {
                    log.LogWarning("PlayerItemsThrough: PerkModule_HoldDrop_Teleport.HoldDrop/blinkTargetEffect not found; its target particles keep their trail through portals");
                }
            }
            catch (Exception e)
            {
                log.LogWarning("PlayerItemsThrough: blink target effect patches failed (" + e.Message + ")");
            }
            log.LogInfo("PlayerItemsThrough: blink patched");
        }

        // The blink preview cast, through the portal pair; a hit records the
        // mapping and the sphere centre at the hit for the postfix.
        public static bool BlinkSphereCast(Vector3 origin, float radius, Vector3 direction,
            out RaycastHit hit, float maxDistance, int layerMask)
        {
            // With blink disabled the call behaves exactly like the plain SphereCast and leaves
            // _win untouched.
            if (!BlinkEnabled)
            {
                return Physics.SphereCast(origin, radius, direction, out hit, maxDistance, layerMask);
            }
            // On a hit, the hop count and mapping are read from PortalThroughCast right after this
            // cast, before any other cast can overwrite them.
            bool result = PortalThroughCast.SphereCast(origin, radius, direction, out hit, maxDistance, layerMask,
                QueryTriggerInteraction.UseGlobal, false);
            if (result)
            {
                _win = true;
                _winHops = PortalThroughCast.LastHops;
                _winMap = PortalThroughCast.LastMapping;
                // Sphere centre at contact: hit point (0,1,5), normal (0,0,-1) and radius 0.3 give
                // (0,1,4.7). A miss leaves _win false, and CastPostfixCore then follows the camera
                // ray itself.
                _winCentre = hit.point + hit.normal * radius;
            }
            return result;
        }

        public static IEnumerable<CodeInstruction> CastTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Matches Physics.SphereCast with the same six-parameter test as RewindTranspiler, but
            // substitutes BlinkSphereCast.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int casts = 0;
            foreach (CodeInstruction ins in code)
            {
                MethodInfo cm = ins.operand as MethodInfo;
                if (cm != null && cm.DeclaringType == typeof(Physics) && cm.Name == "SphereCast")
                {
                    ParameterInfo[] ip = cm.GetParameters();
                    if (ip.Length == 6 && ip[5].ParameterType == typeof(int))
                    {
                        ins.opcode = OpCodes.Call;
                        ins.operand = AccessTools.Method(typeof(PlayerItemsThrough), nameof(BlinkSphereCast));
                        casts++;
                    }
                }
            }
            if (casts != 1)
            {
                _log?.LogWarning(string.Format("PlayerItemsThrough: HandItem_BlinkEye.TeleportCast: replaced {0} SphereCast call(s) (expected 1); the blink preview may not reach through portals", casts));
            }
            else
            {
                _log?.LogInfo("PlayerItemsThrough: HandItem_BlinkEye.TeleportCast: replaced 1 SphereCast call");
            }
            return code;
        }

        // Swaps the player's Teleport(Vector3) call for TeleportThrough.
        public static IEnumerable<CodeInstruction> TeleportTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int calls = 0;
            foreach (CodeInstruction ins in code)
            {
                MethodInfo cm = ins.operand as MethodInfo;
                // A call is matched by name, by a declaring type related to ENT_Player in either
                // direction, and by a single Vector3 parameter. The instance call's stack of
                // receiver then position fits the static TeleportThrough(ENT_Player, Vector3), so
                // callvirt can become call.
                if (cm == null || cm.Name != "Teleport")
                {
                    continue;
                }
                if (!typeof(ENT_Player).IsAssignableFrom(cm.DeclaringType) && !cm.DeclaringType.IsAssignableFrom(typeof(ENT_Player)))
                {
                    continue;
                }
                ParameterInfo[] ip = cm.GetParameters();
                if (ip.Length == 1 && ip[0].ParameterType == typeof(Vector3))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(PlayerItemsThrough), nameof(TeleportThrough));
                    calls++;
                }
            }
            // The patched method's name is used only to make the log line identify which method
            // was transpiled.
            string name = original.DeclaringType.Name + "." + original.Name;
            if (calls != 1)
            {
                _log?.LogWarning(string.Format("PlayerItemsThrough: {0}: replaced {1} Teleport(Vector3) call(s) (expected 1); it will not arrive through portals", name, calls));
            }
            else
            {
                _log?.LogInfo("PlayerItemsThrough: " + name + ": replaced 1 Teleport(Vector3) call");
            }
            return code;
        }

        /// <summary>
        /// Runs before each TeleportCast so a hit from an earlier cast cannot leak into this one.
        /// </summary>
        public static void CastPrefix()
        {
            _win = false;
            _winHops = 0;
        }

        public static void CastPostfix(ref (Vector3, Collider) __result)
        {
            // _castEntry is reset before the core runs, and the finally block records the frame
            // and the final result even when the core returns early or throws. This way
            // TrackEffect sees every cast, including direct ones.
            _castEntry = -1;
            try
            {
                CastPostfixCore(ref __result);
            }
            finally
            {
                _castFrame = Time.frameCount;
                _castPos = __result.Item1;
            }
        }

        private static void CastPostfixCore(ref (Vector3, Collider) __result)
        {
            if (!BlinkEnabled)
            {
                return;
            }
            try
            {
                PortalPairCache.Refresh();
                if (!PortalPairCache.Both)
                {
                    return;
                }
                ENT_Player p = ENT_Player.playerObject;
                if (p == null)
                {
                    return;
                }
                Vector3 eye = p.cam.transform.position;
                GripMapping map;
                Vector3 target;
                // A hit that crossed no portal, or whose result lies within 1 mm of the eye, keeps
                // the game's own result.
                if (_win)
                {
                    if (_winHops == 0)
                    {
                        return;
                    }
                    if ((__result.Item1 - eye).sqrMagnitude < 1e-6f)
                    {
                        return;
                    }
                    // The result is replaced with the sphere centre recorded on the far side of
                    // the portal.
                    target = _winCentre;
                    map = _winMap;
                }
                else
                {
                    // On a miss the game's result point sets the ray length, and the camera
                    // forward ray is followed through the portal faces for that length.
                    float distance = (__result.Item1 - eye).magnitude;
                    Vector3 forward = p.cam.transform.forward;
                    if (!FollowRay(eye, forward, distance, out target, out map))
                    {
                        return;
                    }
                }
                // Only a mapping equal to one A→B or B→A transform records a target. A mapping
                // matching neither records nothing, yet the result is still replaced below, and
                // TeleportThrough will not find a stored target for it.
                if (TryEntry(map, out bool aToB))
                {
                    AddTarget(target, aToB);
                    _castEntry = aToB ? 0 : 1;
                    if (Dbg)
                    {
                        _log?.LogInfo(string.Format("Blink: through target ({0:F2},{1:F2},{2:F2}) via portal {3} ({4})",
                            target.x, target.y, target.z, aToB ? "A" : "B", _win ? "hit" : "default"));
                    }
                }
                // Writing through the ref changes the tuple TeleportCast returns to its caller.
                __result.Item1 = target;
            }
            catch (Exception e)
            {
                _log?.LogWarning("PlayerItemsThrough: blink postfix failed (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        /// <summary>
        /// Called every LateUpdate; the eye and the perk keep separate tracks so their effects
        /// never clear each other.
        /// </summary>
        public static void EyeLatePostfix(HandItem_BlinkEye __instance)
        {
            TrackEffect(ref _eyeTrack, __instance.blinkTargetEffect);
        }

        public static void PerkHoldPostfix(PerkModule_HoldDrop_Teleport __instance)
        {
            TrackEffect(ref _perkTrack, _perkEffect(__instance));
        }

        private static void TrackEffect(ref EffectTrack t, ParticleSystem effect)
        {
            try
            {
                // When no cast happened this frame the track is reset, so the next cast starts a
                // fresh track without clearing anything.
                if (!BlinkEnabled || effect == null || _castFrame != Time.frameCount)
                {
                    t.Has = false;
                    return;
                }
                // A jump is either a change of entry portal, such as -1 to 0 when the target first
                // passes through A, or the same portal with a move longer than EffectJump. For
                // example, 2 m gives 4, which is more than 2.25. Direct targets (entry -1) never
                // clear on distance alone.
                bool jumped = t.Has &&
                    (t.Entry != _castEntry ||
                     (_castEntry >= 0 && (t.Pos - _castPos).sqrMagnitude > EffectJump * EffectJump));
                t.Has = true;
                t.Entry = _castEntry;
                t.Pos = _castPos;
                if (jumped)
                {
                    ClearEffect(effect);
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("PlayerItemsThrough: blink effect clear failed (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        private static void ClearEffect(ParticleSystem effect)
        {
            // The cache is emptied wholesale past 16 entries so effects that were destroyed do not
            // pile up.
            if (!Parts.TryGetValue(effect, out EffectParts parts))
            {
                if (Parts.Count > 16)
                {
                    Parts.Clear();
                }
                // The true argument includes inactive children, and the root system is part of its
                // own result.
                parts = new EffectParts
                {
                    Systems = effect.GetComponentsInChildren<ParticleSystem>(true),
                    Trails = effect.GetComponentsInChildren<TrailRenderer>(true)
                };
                Parts[effect] = parts;
            }
            for (int i = 0; i < parts.Systems.Length; i++)
            {
                if (parts.Systems[i] != null)
                {
                    // Clear(false) clears only that one system, because its children are already
                    // separate entries in the array.
                    parts.Systems[i].Clear(false);
                }
            }
            for (int i = 0; i < parts.Trails.Length; i++)
            {
                if (parts.Trails[i] != null)
                {
                    parts.Trails[i].Clear();
                }
            }
            if (Dbg)
            {
                _log?.LogInfo("Blink: target indicator particles cleared (target hopped through a portal)");
            }
        }

        // Follows a ray through up to three portal front faces; returns whether
        // it passed through any.
        private static bool FollowRay(Vector3 origin, Vector3 dir, float distance, out Vector3 pos, out GripMapping acc)
        {
            // Until a portal is hit, pos is simply the straight end of the ray and the mapping
            // stays identity.
            acc = GripMapping.Identity;
            pos = origin + dir * distance;
            Vector3 o = origin;
            Vector3 d = dir.normalized;
            float left = distance;
            bool hopped = false;
            for (int hop = 0; hop < 3; hop++)
            {
                int best = -1;
                float bestT = 0f;
                // Both portal front faces are tested within the remaining length, and the nearer
                // hit wins.
                for (int k = 0; k < 2; k++)
                {
                    PortalFrame frame = k == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                    PortalSize size = k == 0 ? PortalPairCache.SizeA : PortalPairCache.SizeB;
                    if (PortalRay.TryHitFront(NumericsConvert.ToN(o), NumericsConvert.ToN(d), left, frame, size, out float t, 0f) &&
                        (best < 0 || t < bestT))
                    {
                        best = k;
                        bestT = t;
                    }
                }
                if (best < 0)
                {
                    pos = o + d * left;
                    return hopped;
                }
                // Worked example: distance 10 and A's face at t 4 move the ray to the mapped point
                // on B, with its direction mapped and 6 units left. The hop's transform is
                // composed into acc.
                PortalFrame entry = best == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                PortalFrame exit = best == 0 ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                PortalTransform xf = new PortalTransform(entry, exit);
                Vector3 hitPoint = o + d * bestT;
                d = NumericsConvert.ToU(xf.TransformDirection(NumericsConvert.ToN(d))).normalized;
                o = NumericsConvert.ToU(xf.TransformPoint(NumericsConvert.ToN(hitPoint)));
                left -= bestT;
                acc = acc.Then(xf);
                hopped = true;
            }
            // After three hops the remaining length is spent straight from the last exit point
            // without testing further faces.
            pos = o + d * left;
            return hopped;
        }

        private static bool TryEntry(GripMapping map, out bool aToB)
        {
            aToB = false;
            // An identity mapping within 0.001 means the target ended up with no net portal
            // change.
            if (map.IsIdentity(0.001f))
            {
                return false;
            }
            // The mapping is compared with the single-hop A→B transform first and then with B→A,
            // using a tolerance of 0.01.
            GripMapping viaA = new GripMapping(new PortalTransform(PortalPairCache.FrameA, PortalPairCache.FrameB).Relative);
            if (map.Matches(viaA, 0.01f))
            {
                aToB = true;
                return true;
            }
            GripMapping viaB = new GripMapping(new PortalTransform(PortalPairCache.FrameB, PortalPairCache.FrameA).Relative);
            return map.Matches(viaB, 0.01f);
        }

        private static void AddTarget(Vector3 pos, bool aToB)
        {
            // Any earlier entry within 1 mm of the same position is removed, so each position
            // appears once and is moved to the newest slot.
            for (int i = Targets.Count - 1; i >= 0; i--)
            {
                if ((Targets[i].Pos - pos).sqrMagnitude < 1e-6f)
                {
                    Targets.RemoveAt(i);
                }
            }
            Targets.Add(new Target { Pos = pos, AToB = aToB });
            if (Targets.Count > MaxTargets)
            {
                Targets.RemoveAt(0);
            }
        }

        // Replaces the player's Teleport(pos): a recorded through target is reached
        // by teleporting to its entry-side position and walking through the portal.
        public static void TeleportThrough(ENT_Player player, Vector3 pos)
        {
            if (BlinkEnabled)
            {
                try
                {
                    int found = -1;
                    // The search runs newest first and accepts a match within 1 cm (squared
                    // 0.0001). The entry is not removed, so a repeated teleport to the same point
                    // reuses it.
                    for (int i = Targets.Count - 1; i >= 0; i--)
                    {
                        if ((Targets[i].Pos - pos).sqrMagnitude < 0.0001f)
                        {
                            found = i;
                            break;
                        }
                    }
                    PortalPairCache.Refresh();
                    if (found >= 0 && PortalPairCache.Both)
                    {
                        bool aToB = Targets[found].AToB;
                        PortalFrame entry = aToB ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                        PortalFrame exit = aToB ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                        // The target is mapped backwards through the exit-to-entry transform,
                        // which gives the matching point on the entry side of the portal.
                        Vector3 entrySide = NumericsConvert.ToU(new PortalTransform(exit, entry).TransformPoint(NumericsConvert.ToN(pos)));
                        player.Teleport(entrySide);
                        // WalkTransit then carries the player through the portal. If the player
                        // does not end up within 2 cm of the target (squared 0.0004), they are
                        // snapped onto it.
                        PortalTransform? xf = PortalTransit.WalkTransit(player, aToB);
                        if (xf.HasValue)
                        {
                            if ((player.transform.position - pos).sqrMagnitude > 0.0004f)
                            {
                                player.Teleport(pos);
                            }
                            if (Dbg)
                            {
                                _log?.LogInfo(string.Format("Blink: arrived through portal {0} at ({1:F2},{2:F2},{3:F2})",
                                    aToB ? "A" : "B", pos.x, pos.y, pos.z));
                            }
                        }
                        else
                        {
                            // When the transit fails the player still gets to the target, just
                            // without passing through the portal.
                            player.Teleport(pos);
                        }
                        return;
                    }
                }
                catch (Exception e)
                {
                    _log?.LogWarning("PlayerItemsThrough: blink teleport failed (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            // Also reached when blink is off, no target matched, a portal is missing, or an
            // exception was caught.
            player.Teleport(pos);
        }

        /// <summary>
        /// Child particle systems and trails cached for one blink target effect.
        /// </summary>
        private sealed class EffectParts
        {
            public ParticleSystem[] Systems;
            public TrailRenderer[] Trails;
        }

        /// <summary>
        /// Cast state seen the last time one effect was tracked; Entry uses the same codes as
        /// _castEntry.
        /// </summary>
        private struct EffectTrack
        {
            public bool Has;
            public int Entry;
            public Vector3 Pos;
        }

        /// <summary>
        /// A blink through target and the portal it entered by; AToB true means it entered through
        /// A.
        /// </summary>
        private struct Target
        {
            public Vector3 Pos;
            public bool AToB;
        }
    }
}
