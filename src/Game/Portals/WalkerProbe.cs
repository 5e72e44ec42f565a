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
    /// SimpleWalker "go to target" probes. DenizenMovement_SimpleWalker.MoveToTargetPosition runs
    /// Physics.Raycast probes to decide how the walker moves. Every such raycast with the
    /// (Vector3, Vector3, out RaycastHit, float, int) signature is swapped for our wrapper.
    /// For a walker near a portal pair the wrapper maps the probe through the portals with
    /// PortalPairCache and brings the hit back to the walker's side; otherwise the plain
    /// world raycast runs exactly as it would without the patch.
    /// </summary>
    internal static class WalkerProbe
    {
        private const float Margin = 0.1f;

        private static AccessTools.FieldRef<DenizenMovementModule, GameEntity> _ent;

        private static ManualLogSource _log;

        /// <summary>
        /// Enter sets this and Exit clears it around each MoveToTargetPosition call. It is one
        /// static slot, so nested or concurrent calls would share it.
        /// </summary>
        private static GameEntity _walker; // walker whose method is running

        public static bool Enabled = true;

        public static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            MethodInfo target = AccessTools.DeclaredMethod(typeof(DenizenMovement_SimpleWalker),
                                                           "MoveToTargetPosition", Type.EmptyTypes);
            if (target == null) { log.LogWarning("WalkerProbe: DenizenMovement_SimpleWalker.MoveToTargetPosition() not found; walkers treat portal walls as cliffs"); return; }
            // Without the ent field no walker can be identified, so the method is left unpatched
            // rather than patched with probes that never map.
            try { _ent = AccessTools.FieldRefAccess<DenizenMovementModule, GameEntity>("ent"); }
            catch (Exception e) { log.LogWarning("WalkerProbe: DenizenMovementModule.ent not found (" + e.GetType().Name + "); walker probe through portals disabled"); return; }
            try
            {
                harmony.Patch(target,
                              prefix: new HarmonyMethod(typeof(WalkerProbe), nameof(Enter)),
                              transpiler: new HarmonyMethod(typeof(WalkerProbe), nameof(Transpile)),
                              finalizer: new HarmonyMethod(typeof(WalkerProbe), nameof(Exit)));
                log.LogInfo("WalkerProbe: patched DenizenMovement_SimpleWalker.MoveToTargetPosition()");
            }
            catch (Exception e) { log.LogWarning("WalkerProbe: patching failed (" + e.Message + ")"); }
        }

        public static void Enter(DenizenMovement_SimpleWalker __instance)
        {
            // Any failure leaves _walker null, which makes every wrapped raycast in this call run
            // unmapped.
            try { _walker = _ent != null ? _ent(__instance) : null; }
            catch (Exception) { _walker = null; }
        }

        /// <summary>
        /// This runs as a finalizer, so the slot is cleared even when MoveToTargetPosition throws.
        /// A void finalizer leaves the exception as it was.
        /// </summary>
        public static void Exit() { _walker = null; }

        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> c = new List<CodeInstruction>(instructions);
            MethodInfo replacement = AccessTools.Method(typeof(WalkerProbe), nameof(Raycast));
            int n = 0;
            foreach (CodeInstruction ci in c)
            {
                MethodInfo m = ci.operand as MethodInfo;
                if (m == null || m.DeclaringType != typeof(Physics) || m.Name != "Raycast") continue;
                ParameterInfo[] p = m.GetParameters();
                // Only the (Vector3, Vector3, out RaycastHit, float, int) overload is replaced,
                // because the wrapper takes the same arguments in the same order and uses the
                // stack unchanged. The Ray overloads fail the first check.
                if (p.Length != 5 || p[0].ParameterType != typeof(Vector3) || p[2].ParameterType != typeof(RaycastHit).MakeByRefType() ||
                    p[3].ParameterType != typeof(float) || p[4].ParameterType != typeof(int)) continue;
                ci.opcode = OpCodes.Call;
                ci.operand = replacement;
                n++;
            }
            if (n == 0) _log?.LogWarning("WalkerProbe: replaced 0 raycasts in MoveToTargetPosition; walkers will treat portal walls as cliffs");
            else _log?.LogInfo("WalkerProbe: MoveToTargetPosition: replaced " + n + " raycast(s)");
            return c;
        }

        /// <summary> Physics.Raycast wrapper for the vanilla method: a probe from a walker near a portal pair
        /// that PortalRay.TryMapProbe can map is traced on the far side, and a hit is transformed back to the
        /// walker's side - otherwise (or for walkers far from the portals, or with EntityTransit off) the plain
        /// world raycast runs as it would without the patch. </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (Enabled && _walker != null && EntityTransit.Enabled) try
            {
                PortalPairCache.Refresh();
                if (PortalPairCache.Both)
                {
                    System.Numerics.Vector3 ep = NumericsConvert.ToN(_walker.transform.position);
                    System.Numerics.Vector3 o = NumericsConvert.ToN(origin);
                    System.Numerics.Vector3 d = NumericsConvert.ToN(direction);
                    // Portal A is tried as entry first, and the first pair TryMapProbe accepts
                    // decides the result.
                    for (int e = 0; e < 2; e++)
                    {
                        PortalGun.Core.PortalFrame a = e == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                        PortalGun.Core.PortalFrame b = e == 0 ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                        PortalGun.Core.PortalSize sz = e == 0 ? PortalPairCache.SizeA : PortalPairCache.SizeB;
                        if (!PortalGun.Core.PortalRay.TryMapProbe(a, b, sz, ep, o, d, Margin,
                                                                 out System.Numerics.Vector3 mo, out System.Numerics.Vector3 md)) continue;
                        Vector3 mapped = NumericsConvert.ToU(mo);
                        bool hit = Physics.Raycast(NumericsConvert.ToU(mo), NumericsConvert.ToU(md), out hitInfo, maxDistance, layerMask);
                        if (hit)
                        {
                            // Bring what the probe saw back to the walker's side of the portals.
                            var tr = new PortalGun.Core.PortalTransform(b, a);
                            hitInfo.point = NumericsConvert.ToU(tr.TransformPoint(NumericsConvert.ToN(hitInfo.point)));
                            hitInfo.normal = NumericsConvert.ToU(tr.TransformDirection(NumericsConvert.ToN(hitInfo.normal)));
                        }
                        Log(e == 0 ? "A" : "B", mapped, hit, hit ? hitInfo.collider : null, hit ? hitInfo.distance : 0f);
                        // A mapped probe's answer is final: a miss there is reported as no ground
                        // and the world raycast is not tried.
                        return hit;
                    }
                }
            }
            catch (Exception e) { _log?.LogWarning("WalkerProbe: mapped probe failed (" + e.Message + "); using the plain raycast"); }
            // This is also reached after an exception, so hitInfo is always assigned by a real
            // raycast.
            return Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask);
        }

        /// <summary>
        /// Holds the next time each walker may log, so a walker logs at most once a second.
        /// </summary>
        private static readonly Dictionary<GameEntity, float> NextLog = new Dictionary<GameEntity, float>();

        private static void Log(string entry, Vector3 mapped, bool hit, Collider c, float dist)
        {
            if (!EntityTransit.DebugLog || _walker == null) return;
            float now = Time.unscaledTime;
            if (NextLog.TryGetValue(_walker, out float next) && now < next) return;
            // Entries are never removed one by one, so the whole table is dropped past 256 walkers
            // to bound its size.
            if (NextLog.Count > 256) NextLog.Clear();
            NextLog[_walker] = now + 1.0f;
            _log?.LogInfo("WalkerProbe: " + _walker.name + " preventFalling probe mapped through portal " + entry + " to " + mapped + ": " +
                  (hit ? "hit " + (c != null ? c.name : "?") + " at " + dist.ToString("F2") + " m" : "no ground"));
        }
    }
}
