/*
 * Install runs once and does three things: it binds two config toggles, then patches
 * HandItem_Melee_Rapier.PogoCheck and HandItem_Shoot.CreateAttack. Each patch has a prefix and
 * postfix that raise and clear a static flag, plus a transpiler that points the matching Physics
 * calls at same-signature wrappers here. Each wrapper first runs the plain physics query. It
 * changes the result only while its flag is raised and its toggle is on, so the same calls made
 * from anywhere else behave as usual. If anything fails in the area wrapper, the plain result is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Weapons also reach through portals:
    ///
    /// Rapier lunge.  HandItem_Melee_Rapier.PogoCheck casts a SphereCast and a Raycast to find
    /// something to bounce off. Both calls are swapped (IL transpiler) for wrappers that, while
    /// PogoCheck runs and the option is on, drop a hit that ProjectileTransit.Skippable says lies
    /// at a portal, so the lunge carries on through it.
    ///
    /// Area attacks.  HandItem_Shoot.CreateAttack finds victims with Physics.OverlapSphere. That
    /// call is swapped for a wrapper that, when a portal mouth lies within the attack sphere,
    /// also sweeps the matching sphere beyond the other portal and adds the colliders found
    /// there, dropping those behind the far portal and the portals' own host or PortalGun_*
    /// colliders.
    /// </summary>
    internal static class WeaponsThrough
    {
        /// <summary>
        /// Set before patching because the transpilers run inside harmony.Patch and log through it.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Set before any work, so a second call returns at once even if this install failed
        /// partway.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Raised by PogoPrefix and cleared by PogoPostfix; the pogo wrappers reject hits only
        /// while it is set.
        /// </summary>
        private static bool _pogoActive;
        /// <summary>
        /// Raised by AttackPrefix and cleared by AttackPostfix; OverlapSphere adds far-side
        /// colliders only while it is set.
        /// </summary>
        private static bool _areaActive;

        /// <summary>
        /// Overwritten from config in Install and on every SettingChanged, and read on each call,
        /// so a change applies to the next cast.
        /// </summary>
        public static bool RapierEnabled = true;
        public static bool AreaEnabled = true;

        public static void Install(ConfigFile cfg, Harmony harmony, ManualLogSource log)
        {
            if (_installed) return;
            _installed = true;
            _log = log;
            try
            {
                // With no config passed in, falls back to the Config of the Plugin component on
                // the BepInEx manager object. Any failure there leaves cfg null and keeps the
                // defaults.
                if (cfg == null)
                {
                    try { cfg = BepInEx.Bootstrap.Chainloader.ManagerObject?.GetComponent<Plugin>()?.Config; }
                    catch (Exception) { cfg = null; }
                }
                if (cfg != null)
                {
                    ConfigEntry<bool> rapierEntry = cfg.Bind("Weapons", "RapierThrough", true, "Rapier lunge: dashing into a portal carries you through instead of bouncing off the wall around it.");
                    // The handler rereads the entry's Value instead of using the event args.
                    RapierEnabled = rapierEntry.Value; rapierEntry.SettingChanged += new EventHandler((_, e) => RapierEnabled = rapierEntry.Value);
                    ConfigEntry<bool> areaEntry = cfg.Bind("Weapons", "AreaThrough", true, "Area attacks (e.g. flash gun) also hit things on the other side of a nearby portal.");
                    AreaEnabled = areaEntry.Value; areaEntry.SettingChanged += new EventHandler((_, e) => AreaEnabled = areaEntry.Value);
                }
                else log.LogWarning("WeaponsThrough: no config file available; Weapons/RapierThrough and Weapons/AreaThrough use their defaults (true)");
            }
            catch (Exception e) { log.LogWarning("WeaponsThrough: config binding failed (" + e.Message + "); defaults (true) used"); }

            try
            {
                // The lookup needs the exact single-Vector3 overload declared on
                // HandItem_Melee_Rapier itself.
                MethodInfo pogo = AccessTools.DeclaredMethod(typeof(HandItem_Melee_Rapier), "PogoCheck", new[] { typeof(Vector3) });
                if (pogo == null)
                    log.LogWarning("WeaponsThrough: HandItem_Melee_Rapier.PogoCheck(Vector3) not found; the rapier lunge will bounce off portals");
                else harmony.Patch(pogo,
                    prefix: new HarmonyMethod(typeof(WeaponsThrough), nameof(PogoPrefix)),
                    postfix: new HarmonyMethod(typeof(WeaponsThrough), nameof(PogoPostfix)),
                    transpiler: new HarmonyMethod(typeof(WeaponsThrough), nameof(PogoTranspiler)));
            }
            catch (Exception e) { log.LogWarning("WeaponsThrough: rapier install failed (" + e.Message + ")"); }

            try
            {
                MethodInfo attack = AccessTools.DeclaredMethod(typeof(HandItem_Shoot), "CreateAttack");
                if (attack == null)
                    log.LogWarning("WeaponsThrough: HandItem_Shoot.CreateAttack not found; area attacks will not reach through portals");
                else harmony.Patch(attack,
                    prefix: new HarmonyMethod(typeof(WeaponsThrough), nameof(AttackPrefix)),
                    postfix: new HarmonyMethod(typeof(WeaponsThrough), nameof(AttackPostfix)),
                    transpiler: new HarmonyMethod(typeof(WeaponsThrough), nameof(AttackTranspiler)));
            }
            catch (Exception e) { log.LogWarning("WeaponsThrough: area attack install failed (" + e.Message + ")"); }
        }

        // ---------------- rapier lunge ----------------

        public static void PogoPrefix() { _pogoActive = true; }
        public static void PogoPostfix() { _pogoActive = false; }

        /// <summary> SphereCast wrapper for the vanilla PogoCheck: a hit is rejected while ProjectileTransit.Skippable() says it lies at a portal. </summary>
        public static bool PogoSphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            // On a plain miss the result passes through untouched.
            if (!Physics.SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask)) return false;
            // A rejected hit is reset to default and reported as a miss, so PogoCheck cannot tell
            // it apart from empty space. The sphere radius goes to Skippable here; the raycast
            // below passes 0.
            if (_pogoActive && RapierEnabled && ProjectileTransit.Skippable(hitInfo, radius)) { hitInfo = default; return false; }
            return true;
        }

        /// <summary> Raycast wrapper for the vanilla PogoCheck, with the same rejection. </summary>
        public static bool PogoRaycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (!Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask)) return false;
            if (_pogoActive && RapierEnabled && ProjectileTransit.Skippable(hitInfo, 0f)) { hitInfo = default; return false; }
            return true;
        }

        /// <summary>
        /// Only Physics.SphereCast and Physics.Raycast overloads whose parameter types exactly
        /// match a wrapper are swapped. Any other overload is logged and left calling Physics.
        /// </summary>
        public static IEnumerable<CodeInstruction> PogoTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> c = new List<CodeInstruction>(instructions);
            int sphereCasts = 0, raycasts = 0;
            foreach (CodeInstruction ci in c)
            {
                MethodInfo m = ci.operand as MethodInfo;
                if (m == null || m.DeclaringType != typeof(Physics)) continue;
                // Includes by-ref types such as RaycastHit&, so the out parameter must match the
                // wrapper's too.
                Type[] sig = Array.ConvertAll(m.GetParameters(), p => p.ParameterType);
                string wrapperName;
                if (m.Name == "SphereCast")
                    wrapperName = nameof(PogoSphereCast);
                else if (m.Name == "Raycast")
                    wrapperName = nameof(PogoRaycast);
                else
                    continue;
                MethodInfo rep = typeof(WeaponsThrough).GetMethod(wrapperName, BindingFlags.Public | BindingFlags.Static, null, sig, null);
                if (rep == null) { _log?.LogWarning("WeaponsThrough: no wrapper for " + m); continue; }
                // Both the Physics methods and the wrappers are static with identical parameters,
                // so the stack the original call used fits the wrapper unchanged.
                ci.opcode = OpCodes.Call;
                ci.operand = rep;
                if (m.Name == "SphereCast") sphereCasts++; else raycasts++;
            }
            if (sphereCasts + raycasts == 0) _log?.LogWarning("WeaponsThrough: HandItem_Melee_Rapier.PogoCheck: swapped 0 casts; the lunge will bounce off portals");
            else _log?.LogInfo("WeaponsThrough: HandItem_Melee_Rapier.PogoCheck: swapped " + sphereCasts + " SphereCast and " + raycasts + " Raycast call(s) (expected 1 and 1)");
            return c;
        }

        // ---------------- area attacks (flash gun etc.) ----------------

        private static readonly HashSet<string> LoggedItems = new HashSet<string>();
        /// <summary>
        /// Besides raising the flag, logs each distinct item name and gameObject name pair once.
        /// LoggedItems is never cleared.
        /// </summary>
        public static void AttackPrefix(HandItem_Shoot __instance)
        {
            _areaActive = true;
            try
            {
                // The object cast makes this a plain reference check that bypasses Unity's
                // overloaded null test.
                string itemName = (object)__instance.item != null ? __instance.item.itemName : "?";
                string goName = __instance.gameObject.name;
                if (LoggedItems.Add(itemName + "|" + goName))
                    _log?.LogInfo("HandItem_Shoot attack: item '" + itemName + "' (gameObject '" + goName + "') type=" + __instance.attackType + " radius=" + __instance.attackAreaRadius);
            }
            catch (Exception) { }
        }

        public static void AttackPostfix() { _areaActive = false; }

        /// <summary> OverlapSphere wrapper for CreateAttack (3- and 4-arg forms): returns the colliders found at `position` as usual, plus whatever lies beyond the far portal when a portal is close to the attack. </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
            => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// Also serves the 3-argument form, which forwards QueryTriggerInteraction.UseGlobal.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            // The plain sweep runs first. It is returned unchanged when the flag or toggle is off,
            // when no pair exists, when nothing is added, or on an exception.
            Collider[] orig = Physics.OverlapSphere(position, radius, layerMask, qti);
            if (!_areaActive || !AreaEnabled) return orig;
            try
            {
                PortalPairCache.Refresh();
                if (!PortalPairCache.Both) return orig;
                List<Collider> extra = null;
                // Each portal is tried as the entry in turn, so an attack near both mouths can
                // collect colliders beyond each.
                for (int side = 0; side < 2; side++)
                {
                    var f = side == 0 ? PortalPairCache.FrameA : PortalPairCache.FrameB;
                    var other = side == 0 ? PortalPairCache.FrameB : PortalPairCache.FrameA;
                    var sz = side == 0 ? PortalPairCache.SizeA : PortalPairCache.SizeB;
                    var exitView = side == 0 ? PortalPairCache.ViewB : PortalPairCache.ViewA;
                    var entryView = side == 0 ? PortalPairCache.ViewA : PortalPairCache.ViewB;

                    Vector3 rel = position - NumericsConvert.ToU(f.Position);
                    Vector3 nrm = NumericsConvert.ToU(f.Forward), right = NumericsConvert.ToU(f.Right), up = NumericsConvert.ToU(f.Up);
                    // The small tolerance still counts attack centres lying just behind the portal
                    // plane.
                    if (Vector3.Dot(rel, nrm) < -0.05f) continue; // attack is behind this portal
                    float u = Mathf.Clamp(Vector3.Dot(rel, right), -sz.Width * 0.5f, sz.Width * 0.5f);
                    float v = Mathf.Clamp(Vector3.Dot(rel, up), -sz.Height * 0.5f, sz.Height * 0.5f);
                    float dist = (rel - right * u - up * v).magnitude;
                    // The reach left after the mouth. With radius 4 and dist 2.24 it is about
                    // 1.76.
                    float reduced = radius - dist;
                    // This is only a go/no-go test. The far-side sweep below still uses the full
                    // radius, not the reduced reach.
                    if (reduced <= 0f) continue; // the mouth lies outside the attack sphere

                    // Maps the attack centre from this portal's side to the matching spot beyond
                    // the other portal.
                    var tr = new PortalGun.Core.PortalTransform(f, other);
                    Collider[] otherSide = Physics.OverlapSphere(NumericsConvert.ToU(tr.TransformPoint(NumericsConvert.ToN(position))), radius, layerMask, qti);
                    Vector3 fp = NumericsConvert.ToU(other.Position), fn = NumericsConvert.ToU(other.Forward);
                    for (int j = 0; j < otherSide.Length; j++)
                    {
                        Collider c = otherSide[j];
                        // Skipped: null entries, colliders lying wholly behind the far portal's
                        // plane, and host or PortalGun_ colliders of either view.
                        if (c == null || !InFront(c, fp, fn) || IsHostOrTunnel(c, exitView) || IsHostOrTunnel(c, entryView)) continue;
                        // Colliders already in the plain result are skipped, and the Contains
                        // check stops a collider found from both sides being added twice.
                        if (Array.IndexOf(orig, c) >= 0) continue;
                        if (extra == null) extra = new List<Collider>();
                        if (!extra.Contains(c)) extra.Add(c);
                    }
                }
                if (extra == null) return orig;
                // The plain results come first and the far-side extras follow, so the caller sees
                // the vanilla order with additions at the end.
                Collider[] res = new Collider[orig.Length + extra.Count];
                orig.CopyTo(res, 0);
                extra.CopyTo(res, orig.Length);
                return res;
            }
            catch (Exception e) { _log?.LogWarning("WeaponsThrough: area attack through portals failed (" + e.Message + ")"); return orig; }
        }

        /// <summary> The collider's box bounds reach past the portal plane to its front side. </summary>
        private static bool InFront(Collider c, Vector3 planePos, Vector3 normal)
        {
            Bounds b = c.bounds;
            // halfProj is the half-thickness of the axis-aligned box along the normal. For a
            // normal of (0,0,1) and extents (1,2,0.5) it is 0.5. A box centre 0.3 behind the plane
            // then gives -0.3 + 0.5 = 0.2 > 0, which counts as in front.
            float halfProj = Mathf.Abs(normal.x) * b.extents.x + Mathf.Abs(normal.y) * b.extents.y + Mathf.Abs(normal.z) * b.extents.z;
            return Vector3.Dot(b.center - planePos, normal) + halfProj > 0f;
        }

        /// <summary> A host collider of the portal view, or a collider on (or just under) a PortalGun_* object. </summary>
        private static bool IsHostOrTunnel(Collider c, PortalView view)
        {
            // With a null view only the name check below runs.
            if (view != null)
            {
                if (c == view.Host) return true;
                var hosts = view.ExtraHosts;
                for (int i = 0; i < hosts.Count; i++) if (hosts[i] == c) return true;
            }
            Transform t = c.transform;
            // Only the collider's own object and its direct parent are checked for the PortalGun_
            // prefix.
            for (int i = 0; i < 2 && t != null; i++, t = t.parent)
                if (t.name.StartsWith("PortalGun_", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Each Physics.OverlapSphere call is swapped only when a wrapper with the same parameter
        /// list exists. The 3- and 4-argument forms have wrappers; other overloads are logged and
        /// left in place.
        /// </summary>
        public static IEnumerable<CodeInstruction> AttackTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> c = new List<CodeInstruction>(instructions);
            int n = 0;
            foreach (CodeInstruction ci in c)
            {
                MethodInfo m = ci.operand as MethodInfo;
                if (m == null || m.DeclaringType != typeof(Physics) || m.Name != "OverlapSphere") continue;
                Type[] sig = Array.ConvertAll(m.GetParameters(), p => p.ParameterType);
                MethodInfo rep = typeof(WeaponsThrough).GetMethod(nameof(OverlapSphere), BindingFlags.Public | BindingFlags.Static, null, sig, null);
                if (rep == null) { _log?.LogWarning("WeaponsThrough: no OverlapSphere wrapper for " + m); continue; }
                ci.opcode = OpCodes.Call;
                ci.operand = rep;
                n++;
            }
            if (n == 0) _log?.LogWarning("WeaponsThrough: HandItem_Shoot.CreateAttack: swapped 0 OverlapSphere calls; area attacks will not reach through portals");
            else _log?.LogInfo("WeaponsThrough: HandItem_Shoot.CreateAttack: swapped " + n + " OverlapSphere call(s) (expected 1)");
            return c;
        }
    }
}
