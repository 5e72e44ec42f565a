/*
 * Harmony patches that let hand tools reach through portals. The melee hit, rapier pogo and
 * crafter pickup checks each get a prefix that uses CamThrough to move the camera past the far
 * portal and swaps the tool's reach field for the reach left there, and a matching postfix that
 * puts the camera and the reach back. The Swap returned by the prefix carries the old pose and
 * reach across to the postfix. The spawner is handled in LateUpdate instead, by working out its
 * placement spot through the portals after the game has set it
 */
using HarmonyLib;
using UnityEngine;

namespace PortalGun {
    // tool checks that cast from the camera are let through a portal: the camera is moved to the far
    // side only for the length of the test and put back afterwards
    internal static class PortalTools {
        /// <summary>
        /// access to private fields of the game's tool classes, read and written by reference
        /// </summary>
        private static readonly AccessTools.FieldRef<HandItem_Crafter, bool> PickingUp = AccessTools.FieldRefAccess<HandItem_Crafter, bool>("isPickingUp");
        private static readonly AccessTools.FieldRef<HandItem_Spawner, Vector3> SpawnSpot = AccessTools.FieldRefAccess<HandItem_Spawner, Vector3>("holdTargetPosition");

        /// <summary>
        /// t is the moved transform and pos and rot its old pose; reach holds the value handed
        /// between prefix and postfix; on is true only when the camera was actually moved
        /// </summary>
        internal struct Swap {
            public Transform t; public Vector3 pos; public Quaternion rot; public float reach; public bool on;
        }

        // reports the tool's own reach left after the mouth
        internal static Swap CamThrough(Transform cam, float reach, LayerMask mask, float radius, string what) {
            // the default has on false, so Back and every postfix do nothing with it
            Swap s = default;
            if (cam == null || Portal.Open[0] == null || Portal.Open[1] == null) return s;
            if (!PortalPass.AimChain(cam.position, cam.forward, reach, mask, what, out var r)) return s;
            // under 5 cm left past the mouth, the tool is left to test from where it is
            if (r.left < 0.05f) return s;
            s = new Swap { t = cam, pos = cam.position, rot = cam.rotation, reach = r.left, on = true };
            // placed at the exit point, held away from its wall by radius, and turned by r.turn so
            // the camera's forward follows the bent ray
            cam.SetPositionAndRotation(PortalHold.ClearOfWall(r.point, r.dir, r.to.Normal, radius),
                r.turn * cam.rotation);
            return s;
        }

        internal static void Back(Swap s) {
            if (s.on) s.t.SetPositionAndRotation(s.pos, s.rot);
        }

        internal static void Patch(Harmony h) {
            h.Patch(AccessTools.Method(typeof(HandItem_Melee), "HitCast"),
                prefix: new HarmonyMethod(typeof(PortalTools), nameof(MeleePrefix)),
                postfix: new HarmonyMethod(typeof(PortalTools), nameof(MeleePostfix)));
            h.Patch(AccessTools.Method(typeof(HandItem_Melee_Rapier), "PogoCheck"),
                prefix: new HarmonyMethod(typeof(PortalTools), nameof(PogoPrefix)),
                postfix: new HarmonyMethod(typeof(PortalTools), nameof(PogoPostfix)));
            h.Patch(AccessTools.Method(typeof(HandItem_Crafter), "Update"),
                prefix: new HarmonyMethod(typeof(PortalTools), nameof(CrafterPrefix)),
                postfix: new HarmonyMethod(typeof(PortalTools), nameof(CrafterPostfix)));
            h.Patch(AccessTools.Method(typeof(HandItem_Spawner), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(PortalTools), nameof(SpawnerPostfix)));
        }

        private static void MeleePrefix(HandItem_Melee __instance, out Swap __state) {
            __state = Camera.main == null ? default
                : CamThrough(Camera.main.transform, __instance.range, __instance.hitMask, __instance.sphereCastSize * 2f, "melee");
            // during HitCast the range is the reach left past the mouth, and the old range waits
            // in __state.reach for the postfix
            if (__state.on) { float r = __instance.range; __instance.range = __state.reach; __state.reach = r; }
        }

        private static void MeleePostfix(HandItem_Melee __instance, Swap __state) {
            if (!__state.on) return;
            Back(__state);
            __instance.range = __state.reach;
        }

        private static void PogoPrefix(HandItem_Melee_Rapier __instance, out Swap __state) {
            ENT_Player p = ENT_Player.GetPlayer();
            __state = p == null ? default
                : CamThrough(p.cam.transform, __instance.pogoDistance, __instance.pogoMask, 0.2f, "pogo");
            if (__state.on) { float r = __instance.pogoDistance; __instance.pogoDistance = __state.reach; __state.reach = r; }
        }

        private static void PogoPostfix(HandItem_Melee_Rapier __instance, Swap __state) {
            if (!__state.on) return;
            Back(__state);
            __instance.pogoDistance = __state.reach;
        }

        private static void CrafterPrefix(HandItem_Crafter __instance, out Swap __state) {
            ENT_Player p = ENT_Player.GetPlayer();
            // only redirected while a pickup is under way
            __state = p == null || !PickingUp(__instance) ? default
                : CamThrough(p.cam.transform, __instance.pickupDistance, __instance.pickupMask, __instance.pickupRadius, "crafter");
            if (__state.on) { float r = __instance.pickupDistance; __instance.pickupDistance = __state.reach; __state.reach = r; }
        }

        private static void CrafterPostfix(HandItem_Crafter __instance, Swap __state) {
            if (!__state.on) return;
            Back(__state);
            __instance.pickupDistance = __state.reach;
        }

        // the spot is recomputed each frame from the camera
        private static void SpawnerPostfix(HandItem_Spawner __instance) {
            // only while the spawner is in use
            if (!__instance.used) return;
            ENT_Player p = ENT_Player.playerObject;
            if (p == null || Portal.Open[0] == null || Portal.Open[1] == null) return;
            Vector3 from = p.cam.transform.position;
            Vector3 dir = __instance.transform.forward;
            if (!PortalPass.AimChain(from, dir, __instance.targetDistance, __instance.targetMask, "remote", out PortalPass.Aim r)) return;
            float rad = p.cCon.radius;
            // the start is kept clear of the exit wall by the player's radius plus 2 cm
            Vector3 start = PortalHold.ClearOfWall(r.point, r.dir, r.to.Normal, rad + 0.02f);
            Vector3 spot = start;
            // with no reach left, the spot is the clear point itself
            if (r.left > 0f) {
                // back faces are hit for this one cast only, and the old setting is put back so
                // other queries are unaffected
                bool keep = Physics.queriesHitBackfaces;
                Physics.queriesHitBackfaces = true;
                // on a hit the spot is the sphere's centre where it touches; otherwise it is the
                // full remaining reach along the ray
                spot = Physics.SphereCast(start, rad, r.dir, out RaycastHit w, r.left, __instance.targetMask) ? start + r.dir * w.distance : start + r.dir * r.left;
                Physics.queriesHitBackfaces = keep;
            }
            SpawnSpot(__instance) = spot;
            // the marker is moved to match the changed spot
            if (__instance.targetEffect != null) __instance.targetEffect.transform.position = spot;
        }
    }
}
