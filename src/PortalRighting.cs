using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    // After a travel this eases the camera's extra tilt back to level. MouseLook rebuilds the camera's rotation from its own pitch and yaw every frame, so the tilt gets added on afterwards.
    internal static class PortalRighting
    {
        /// <summary>
        /// The tilt eases out over 0.6 s along a smoothstep curve.
        /// </summary>
        private const float Duration = 0.6f;
        private static Quaternion start = Quaternion.identity;
        /// <summary>
        /// Starting far in the past puts u above 1 before any travel, so no tilt is added.
        /// </summary>
        private static float startTime = -10f;
        private static Quaternion lastSet = Quaternion.identity;
        private static Quaternion lastExtra = Quaternion.identity;

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ENT_Player), "MouseLook"), postfix: new HarmonyMethod(typeof(PortalRighting), nameof(MouseLookPostfix)));
        }

        internal static void Begin(Quaternion tilt)
        {
            start = tilt;
            startTime = Time.time;
        }

        internal static void ApplyNow(ENT_Player p)
        {
            // This forgets the last added tilt, so a rotation just set directly is taken as the
            // plain view rather than taken apart.
            lastSet = Quaternion.identity;
            lastExtra = Quaternion.identity;
            MouseLookPostfix(p);
        }

        private static void MouseLookPostfix(ENT_Player __instance)
        {
            Transform cam = __instance.camTransform;
            if (cam == null)
            {
                return;
            }
            float u = (Time.time - startTime) / Duration;
            Quaternion extra = u >= 1f ? Quaternion.identity : Quaternion.Slerp(start, Quaternion.identity, Mathf.SmoothStep(0f, 1f, u));
            // This runs one more frame after the tilt reaches level, to take off the last tilt
            // that was added.
            if (extra == Quaternion.identity && lastExtra == Quaternion.identity)
            {
                return;
            }
            // MouseLook's own pitch and yaw survive because it builds the rotation anew each frame; if it did not run this frame, the view and the add are taken apart the way they were put together.
            Quaternion view = cam.localRotation == lastSet ? lastSet * Quaternion.Inverse(lastExtra) : cam.localRotation;
            cam.localRotation = view * extra;
            lastSet = cam.localRotation;
            lastExtra = extra;
        }
    }
}
