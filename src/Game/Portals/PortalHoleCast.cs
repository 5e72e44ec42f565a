/*
 * Lets physics casts in some creature AI methods pass through open portals instead of stopping at
 * the wall that hosts them. The transpiler redirects Physics.Raycast and Linecast calls to the
 * wrappers here, which have identical signatures. A wrapper does the real cast, and if the hit
 * lands on a portal's host collider inside the portal hole, it re-casts from just beyond that
 * point. Portal state comes from PortalPairCache, which is refreshed on each hole test.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    internal static class PortalHoleCast
    {
        const float Inset = 0.1f;
        const float PlaneTol = 0.1f;
        const float Skip = 0.02f;   // nudge past a skipped hit onto whatever lies behind it
        const int MaxSkips = 3;     // maximum hops

        public static bool Enabled = true;

        static ManualLogSource _log;

        // ── wrappers ──
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            // Misses return immediately, so the hole test and its timing only run for actual hits.
            if (!Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, qti))
                return false;

            if (!Enabled)
                return true;

            long t0 = EntityPerf.Begin();
            bool hole = IsHole(hitInfo);
            EntityPerf.End(EntityPerf.Sys.HoleCast, t0);
            if (!hole)
                return true;

            // Normalized so that origin + dir * travelled advances by world distance along the
            // ray.
            var dir = direction.normalized;
            float travelled = 0f;

            // Example: maxDistance 10 with a hole hit at 3 gives travelled 3.02 and remaining
            // 6.98. A hit at 1.5 on the re-cast is then reported at 4.52, because each re-cast
            // measures from its own origin. If the ray hits a hole three times in a row, the cast
            // returns false as if nothing was hit.
            for (int k = 0; k < MaxSkips; k++)
            {
                travelled += hitInfo.distance + Skip;
                float remaining = maxDistance - travelled;
                if (remaining <= 0f)
                {
                    // Cleared so callers never receive the hole hit when the cast reports a miss.
                    hitInfo = default;
                    return false;
                }
                if (!Physics.Raycast(origin + dir * travelled, dir, out hitInfo, remaining, layerMask, qti))
                    return false;
                if (!IsHole(hitInfo))
                {
                    hitInfo.distance += travelled;
                    return true;
                }
            }

            hitInfo = default;
            return false;
        }

        // overloads without a QueryTriggerInteraction need wrappers too
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction qti)
        {
            var d = end - start;
            float len = d.magnitude;
            // A near-zero segment cannot be normalized, so it falls back to the real Linecast
            // without any hole skipping.
            if (len < 1e-6f)
                return Physics.Linecast(start, end, layerMask, qti);
            return Raycast(start, d / len, out _, len, layerMask, qti);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
            => Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        // ── hole test ──
        static bool IsHole(RaycastHit hit)
        {
            PortalPairCache.Refresh();
            if (!PortalPairCache.HasA && !PortalPairCache.HasB)
                return false;

            var c = hit.collider;
            if (c == null)
                return false;

            // A hit counts as a hole only if its collider is that portal's host or one of its
            // extra hosts and the point lies inside that portal's hole.
            return IsHoleOf(c, hit.point, PortalPairCache.HasA, PortalPairCache.ViewA, PortalPairCache.FrameA, PortalPairCache.SizeA)
                || IsHoleOf(c, hit.point, PortalPairCache.HasB, PortalPairCache.ViewB, PortalPairCache.FrameB, PortalPairCache.SizeB);
        }

        static bool IsHoleOf(Collider c, Vector3 point, bool has, PortalView view, PortalFrame frame, PortalSize size)
        {
            if (!has || view == null)
                return false;
            if (c != view.Host && !view.ExtraHosts.Contains(c))
                return false;
            return PortalHole.Contains(frame, size, NumericsConvert.ToN(point), Inset, PlaneTol);
        }

        // ── installation ──
        public static void Install(Harmony harmony, ManualLogSource log)
        {
            // Patches a fixed list of methods. Missing or failing targets are logged and skipped,
            // and callers get no result back.
            _log = log;
            Patch(harmony, typeof(DEN_Roach), "AI");
            foreach (string m in new[] { "AI", "Crawl", "FindRestSpot", "FindWanderSpot" })
                Patch(harmony, typeof(DEN_Bloodbug), m);
        }

        static void Patch(Harmony harmony, System.Type type, string method)
        {
            var target = AccessTools.DeclaredMethod(type, method);
            if (target == null)
            {
                _log.LogWarning($"PortalHoleCast: {type.Name}.{method} not found; hole raycasts skipped for it");
                return;
            }
            try
            {
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(PortalHoleCast), nameof(Transpile)));
            }
            catch (System.Exception e)
            {
                _log.LogWarning($"PortalHoleCast: patching {type.Name}.{method} failed: {e.Message}");
            }
        }

        // ── transpiler ──
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var list = new List<CodeInstruction>(instructions);
            int replaced = 0, skipped = 0;

            foreach (var ins in list)
            {
                // Matches any Physics method by name only; the overload is decided below by
                // parameter types.
                if (!(ins.operand is MethodInfo m) || m.DeclaringType != typeof(Physics))
                    continue;
                if (m.Name != nameof(Physics.Raycast) && m.Name != nameof(Physics.Linecast))
                    continue;

                var sig = System.Array.ConvertAll(m.GetParameters(), p => p.ParameterType);
                // Looks for a public static wrapper with exactly the same parameter types. Any
                // Physics overload without a matching wrapper keeps calling Physics and is counted
                // as skipped.
                var repl = typeof(PortalHoleCast).GetMethod(m.Name, BindingFlags.Public | BindingFlags.Static, null, sig, null);
                if (repl == null)
                {
                    skipped++;
                    _log?.LogWarning($"PortalHoleCast: no wrapper for {m} in {__originalMethod.DeclaringType.Name}.{__originalMethod.Name}");
                    continue;
                }

                // The instruction is edited in place so its labels survive. The opcode becomes
                // Call because the wrappers are static.
                ins.opcode = OpCodes.Call;
                ins.operand = repl;
                replaced++;
            }

            var where = $"{__originalMethod.DeclaringType.Name}.{__originalMethod.Name}";
            if (replaced == 0)
                _log?.LogWarning($"PortalHoleCast: replaced 0 casts in {where} (skipped {skipped}); entities will treat portal holes as wall there");
            else
                _log?.LogInfo($"PortalHoleCast: {where}: replaced {replaced} cast call(s)" + (skipped > 0 ? $", skipped {skipped}" : ""));

            return list;
        }
    }
}
