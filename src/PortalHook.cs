using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // The grappling hook. A grapple is a raycast from the camera; the raycast cannot see a portal. So the check first
    // runs along the camera's own ray and then, if a portal is in it, the camera is swung onto the leg out of the exit
    // while the game's raycast executes, and back afterwards: every condition inside it stays the game's, only the
    // ray changes.
    internal static class PortalHook
    {
        private static readonly AccessTools.FieldRef<HandItem_GrapplingHook, bool> Latched = AccessTools.FieldRefAccess<HandItem_GrapplingHook, bool>("hasGrappledPoint");

        /// <summary>
        /// Enough to undo the camera swing and the reach afterwards. A default state, with no
        /// camera, tells the postfix that nothing was changed.
        /// </summary>
        private struct State
        {
            public Transform cam;
            public Vector3 pos;
            public Quaternion rot;
            public float reach;
            public Portal from;
            public Portal to;
            public int hops;
        }

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(HandItem_GrapplingHook), "Grapple"),
                new HarmonyMethod(typeof(PortalHook), nameof(GrapplePrefix)),
                new HarmonyMethod(typeof(PortalHook), nameof(GrapplePostfix)));
        }

        private static void GrapplePrefix(HandItem_GrapplingHook __instance, out State __state)
        {
            __state = default;
            if (Latched(__instance) || Camera.main == null || Portal.Open[0] == null || Portal.Open[1] == null) return;

            Transform cam = Camera.main.transform;
            float reach = __instance.grappleDistance;
            PortalPass.Aim aim;
            if (!PortalPass.AimChain(cam.position, cam.forward, reach, __instance.grappleMask, "hook", out aim)) return;
            if (aim.left < 0.1f) return; // a portal at the end of the reach: nothing left to throw beyond it

            __state = new State { cam = cam, pos = cam.position, rot = cam.rotation, reach = reach, from = aim.from, to = aim.to, hops = aim.hops };
            // The camera starts clear of the exit's wall and is turned by every hop, so the game's
            // raycast runs along the far leg.
            cam.SetPositionAndRotation(PortalHold.ClearOfWall(aim.point, aim.dir, aim.to.Normal, 0.1f), aim.turn * cam.rotation);
            // Reach shrinks by the distance already covered: 20 m aimed at a portal 8 m away
            // leaves 12 m beyond it.
            __instance.grappleDistance = aim.left;
        }

        private static void GrapplePostfix(HandItem_GrapplingHook __instance, State __state)
        {
            if (__state.cam == null) return;
            // Camera and reach go back before the latch is checked, so a throw that misses
            // restores them too.
            __state.cam.SetPositionAndRotation(__state.pos, __state.rot);
            __instance.grappleDistance = __state.reach;
            if (!Latched(__instance)) return;

            // Every hop used the same pair, so mapping back hops times puts the latched point
            // beyond the entry, along the camera's own ray.
            __instance.grapplePoint = PortalMath.Through(__state.to, __state.from, __instance.grapplePoint, __state.hops);
            __instance.ScaleHookToPosition(__instance.grapplePoint);
            PortalGunPlugin.Log.LogDebug("Portal: hook latched through a portal");
        }

        // The player went through: a latched rope comes across too.
        internal static void Crossed(ENT_Player p, Portal from, Portal to)
        {
            for (int i = 0; i < p.hands.Length; i++)
            {
                var hook = p.hands[i].GetHandItem() as HandItem_GrapplingHook;
                if (hook != null && Latched(hook)) hook.grapplePoint = PortalMath.Through(from, to, hook.grapplePoint);
            }
        }
    }
}
