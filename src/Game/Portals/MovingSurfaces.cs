using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Portals and surfaces that move. A portal is refused on a surface that moves (a physics body or
    /// an animated part), and a placed portal closes when its host moves relative to the level it
    /// is parented to.
    /// </summary>
    public static class MovingSurfaces
    {
        public static bool RejectMoving = true;
        public static bool CloseOnMove = true;

        // Host moves below these are settling noise, not a move.
        private const float MoveTolerance = 0.01f;
        private const float TurnTolerance = 1f;

        public static void Install(ConfigFile config, Harmony harmony, ManualLogSource log)
        {
            var reject = config.Bind("Placement", "RejectMovingSurfaces", true,
                "Refuse portals on surfaces that move (physics bodies, animated parts).");
            RejectMoving = reject.Value;
            reject.SettingChanged += (_, __) => RejectMoving = reject.Value;
            var close = config.Bind("Placement", "CloseOnMove", true,
                "Close a portal when the surface it sits on moves (more than 1 cm or 1 degree).");
            CloseOnMove = close.Value;
            close.SettingChanged += (_, __) => CloseOnMove = close.Value;
            log.LogInfo($"MovingSurfaces: reject moving={RejectMoving}, close on move={CloseOnMove}");
        }

        /// <summary>True for a collider on a physics body or under an animated part.</summary>
        public static bool IsMoving(Collider c, out string why)
        {
            why = null;
            if (c == null) return false;
            Rigidbody rb = c.attachedRigidbody;
            if (rb != null)
            {
                why = (rb.isKinematic ? "kinematic body " : "physics body ") + rb.name;
                return true;
            }
            Animator animator = c.GetComponentInParent<Animator>();
            if (animator != null && animator.enabled)
            {
                why = "animated by " + animator.name;
                return true;
            }
            return false;
        }

        /// <summary>The host's pose in the parent's space.</summary>
        public static void RelativePose(Transform host, Transform parent, out Vector3 pos, out Quaternion rot)
        {
            pos = parent.InverseTransformPoint(host.position);
            rot = Quaternion.Inverse(parent.rotation) * host.rotation;
        }

        public static bool Moved(Vector3 p0, Quaternion r0, Vector3 p1, Quaternion r1)
        {
            return (p1 - p0).sqrMagnitude > MoveTolerance * MoveTolerance || Quaternion.Angle(r0, r1) > TurnTolerance;
        }
    }
}
