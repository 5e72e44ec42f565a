using System;
using BepInEx.Logging;
using HarmonyLib;
using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// The grapple gun through portals. ProjectileTransit carries the hook through an opening and
    /// keeps its mapping; for the gun's own update the hook is put at its image on the shooter's side,
    /// so the rope and the pull run toward the portal the hook went into, and it is put back after.
    /// With CutAtEdge the hook lets go once the rope from the tether to that image no longer passes
    /// through an opening.
    /// </summary>
    public static class GrappleThrough
    {
        public static bool Enabled = true;
        public static bool CutAtEdge = true;

        private static ManualLogSource _log;
        private static AccessTools.FieldRef<HandItem_Shoot_Grapple, Projectile_Grapple> _hook;
        private static Projectile_Grapple _lastHook;

        private struct State
        {
            public Projectile_Grapple Hook;
            public Vector3 Pos;
            public Quaternion Rot;
            public GripMapping Back;
        }

        public static void Install(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _hook = AccessTools.FieldRefAccess<HandItem_Shoot_Grapple, Projectile_Grapple>("grappleProjectile");
            var update = AccessTools.DeclaredMethod(typeof(HandItem_Shoot_Grapple), "Update", Type.EmptyTypes);
            if (update == null)
            {
                log.LogWarning("GrappleThrough: HandItem_Shoot_Grapple.Update() not found; grapples do not work through portals");
                return;
            }
            harmony.Patch(update,
                prefix: new HarmonyMethod(typeof(GrappleThrough), nameof(UpdatePrefix)),
                postfix: new HarmonyMethod(typeof(GrappleThrough), nameof(UpdatePostfix)));
            log.LogInfo("GrappleThrough: patched HandItem_Shoot_Grapple.Update");
        }

        private static void UpdatePrefix(HandItem_Shoot_Grapple __instance, out State __state)
        {
            __state = default;
            if (!Enabled) return;
            long t0 = EntityPerf.Begin();
            try
            {
                Projectile_Grapple hook = _hook(__instance);
                if (hook == null) return;
                // A new throw starts from the shooter's view.
                if (hook != _lastHook)
                {
                    _lastHook = hook;
                    ProjectileTransit.ResetGrappleMaps();
                    ProjectileTransit.Track(hook);
                }
                if (!ProjectileTransit.TryGetMap(hook, out GripMapping m) || m.IsIdentity()) return;
                GripMapping back = m.Inverse();
                Transform t = hook.transform;
                Vector3 image = back.TransformPoint(t.position.ToN()).ToU();
                if (CutAtEdge && __instance.tetherPosition != null && !ThroughOpening(__instance.tetherPosition.position, image))
                {
                    Cut(__instance, hook, "rope left the portal opening");
                    return;
                }
                __state = new State { Hook = hook, Pos = t.position, Rot = t.rotation, Back = back };
                t.SetPositionAndRotation(image, back.TransformRotation(t.rotation.ToN()).ToU());
            }
            finally { EntityPerf.End(EntityPerf.Sys.Grapple, t0); }
        }

        private static void UpdatePostfix(HandItem_Shoot_Grapple __instance, State __state)
        {
            if (__state.Hook == null) return;
            __state.Hook.transform.SetPositionAndRotation(__state.Pos, __state.Rot);
            // Latched in this update: the gun handed the hook to the hand as a hold, which is held where it is seen.
            if (_hook(__instance) == null && __state.Hook.Latched)
                PortalGrip.RegisterMapping(__state.Hook.transform, __state.Back);
        }

        // The rope's straight run from the tether to the hook's image crosses an opening's front.
        private static bool ThroughOpening(Vector3 from, Vector3 to)
        {
            PortalPairCache.Refresh();
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 1e-4f) return false;
            var dir = (d / len).ToN();
            return PortalPairCache.HasA && PortalRay.TryHitFront(from.ToN(), dir, len, PortalPairCache.FrameA, PortalPairCache.SizeA, out _)
                || PortalPairCache.HasB && PortalRay.TryHitFront(from.ToN(), dir, len, PortalPairCache.FrameB, PortalPairCache.SizeB, out _);
        }

        private static void Cut(HandItem_Shoot_Grapple gun, Projectile_Grapple hook, string why)
        {
            _hook(gun) = null;
            UnityEngine.Object.Destroy(hook.gameObject);
            _log?.LogInfo("GrappleThrough: hook released (" + why + ")");
        }

        /// <summary>The player crossed: the rope now starts on the other side, so the cut is judged afresh.</summary>
        public static void OnPlayerTransit(PortalTransform xf)
        {
            // ProjectileTransit has already moved the stored mappings into the player's new space;
            // the next gun update re-places the hook's image from them.
            if (Enabled && _lastHook != null && ProjectileTransit.TryGetMap(_lastHook, out GripMapping m))
                _log?.LogInfo($"GrappleThrough: player transit, hook {(m.IsIdentity() ? "now on the player's side" : "still through a portal")}");
        }

        /// <summary>A portal closed: a hook latched through it loses its rope.</summary>
        public static void ReleaseAll(string reason)
        {
            Projectile_Grapple hook = _lastHook;
            _lastHook = null;
            if (hook == null || !ProjectileTransit.TryGetMap(hook, out GripMapping m) || m.IsIdentity())
            {
                ProjectileTransit.ResetGrappleMaps();
                return;
            }
            foreach (HandItem_Shoot_Grapple gun in UnityEngine.Object.FindObjectsByType<HandItem_Shoot_Grapple>(FindObjectsSortMode.None))
                if (_hook(gun) == hook) _hook(gun) = null;
            UnityEngine.Object.Destroy(hook.gameObject);
            ProjectileTransit.ResetGrappleMaps();
            _log?.LogInfo("GrappleThrough: hook released (" + reason + ")");
        }
    }
}
