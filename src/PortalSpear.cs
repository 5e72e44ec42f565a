/*
 * Harmony patches around Projectile_ReturnRebar.ReturnUpdate, active only while both portals are
 * open. Before the update, a spear that is not yet returning may be moved to its image seen
 * through a portal, and the State returned from the prefix lets the postfix move it back while
 * keeping whatever motion the update applied. After the update, a returning spear has its velocity
 * turned towards the player's image through a portal when that image is closer than the player
 */
using HarmonyLib;
using UnityEngine;

namespace PortalGun {

    // a returning spear is steered towards the player through a portal when that way is shorter
    internal static class PortalSpear {
        /// <summary>
        /// faked is set only when the prefix moved the spear; real and shown are the true and image
        /// positions; vel is the velocity before the update
        /// </summary>
        private struct State { public bool faked; public Vector3 real, shown, vel; }
        private static readonly AccessTools.FieldRef<Projectile, Vector3> Vel = AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");

        internal static void Patch(Harmony h) {
            h.Patch(AccessTools.Method(typeof(Projectile_ReturnRebar), "ReturnUpdate"),
                prefix: new HarmonyMethod(typeof(PortalSpear), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(PortalSpear), nameof(Postfix)));
        }

        // while it is not yet returning and the camera looks at its image through a portal, it is moved
        // there for the update and put back afterwards
        private static void Prefix(Projectile_ReturnRebar __instance, out State __state) {
            // the velocity is saved on every call, even when nothing is moved, because the postfix
            // uses it as the starting heading
            __state = new State { vel = Vel(__instance) };
            ENT_Player p = ENT_Player.playerObject;
            if (p == null || __instance.returning || Portal.Open[0] == null || Portal.Open[1] == null) return;
            Transform cam = p.camTransform;
            Vector3 me = __instance.transform.position;
            // the camera already looks at the real spear (within about 18 degrees), so no image is
            // needed
            if (Vector3.Dot(cam.forward, (me - cam.position).normalized) > 0.95f) return;
            for (int i = 0; i < 2; i++) {
                Portal a = Portal.Open[i], b = a.Other;
                // only a spear on the front side of b is seen through a
                if (Vector3.Dot(me - b.transform.position, b.Normal) <= 0f) continue;
                Vector3 e = PortalMath.Through(b, a, me);
                if (Vector3.Dot(cam.forward, (e - cam.position).normalized) <= 0.95f) continue;
                // the image counts only if the line from the camera to it passes through a's mouth
                if (!PortalPass.Crosses(a, cam.position, e, out _)) continue;
                __state.faked = true; __state.real = me; __state.shown = e;
                __instance.transform.position = e;
                return;
            }
        }

        private static void Postfix(Projectile_ReturnRebar __instance, State __state) {
            // keeps the update's movement but moves it back onto the real position, e.g. real
            // (0,0,0), shown (10,0,0), after (10,1,0) gives (0,1,0)
            if (__state.faked) __instance.transform.position = __state.real + (__instance.transform.position - __state.shown);
            if (!__instance.returning) return;
            ENT_Player p = ENT_Player.playerObject;
            if (p == null || Portal.Open[0] == null || Portal.Open[1] == null) return;
            Vector3 me = __instance.transform.position, targ = p.transform.position;
            // the straight distance is the baseline that a portal route has to beat
            float bestD = Vector3.Distance(me, targ);
            Vector3 best = default;
            bool moved = false;
            for (int i = 0; i < 2; i++) {
                Portal a = Portal.Open[i], b = a.Other;
                if (Vector3.Dot(targ - b.transform.position, b.Normal) <= 0f) continue;
                Vector3 e = PortalMath.Through(b, a, targ);
                float d = Vector3.Distance(me, e);
                if (d >= bestD) continue;
                if (!PortalPass.Crosses(a, me, e, out _)) continue;
                bestD = d; best = e; moved = true;
            }
            if (!moved) return;
            Vector3 vel = Vel(__instance);
            float sp = vel.magnitude;
            // when the old velocity is almost zero, the heading starts as the direction to the
            // image
            Vector3 fwd = __state.vel.sqrMagnitude > 0.0001f ? __state.vel.normalized : (best - me).normalized;
            // turn speed grows with frame time and returnRotate; the speed comes from the velocity
            // after the update
            fwd = Vector3.Lerp(fwd, (best - me).normalized, Time.deltaTime * __instance.returnRotate);
            Vel(__instance) = fwd.normalized * sp;
        }
    }
}
