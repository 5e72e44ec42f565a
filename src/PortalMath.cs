using UnityEngine;

namespace PortalGun
{
    // The maths of pass-through: a point entering one portal leaves the partner, turned by the rotation between them.
    internal static class PortalMath
    {
        // Rotation carried when a body passes from one portal to the other: into the first, half a turn, out of the second.
        internal static Quaternion Turn(Portal from, Portal to) =>
            to.transform.rotation * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Inverse(from.transform.rotation);

        /// <summary>
        /// The offset from the entry's centre is turned and laid off from the exit's centre, so the
        /// entry's centre lands on the exit's centre.
        /// </summary>
        internal static Vector3 Through(Portal from, Portal to, Vector3 point) =>
            to.transform.position + Turn(from, to) * (point - from.transform.position);

        /// <summary>
        /// Applies the same pair n times; with n of zero the point comes back unchanged.
        /// </summary>
        internal static Vector3 Through(Portal from, Portal to, Vector3 point, int n)
        {
            for (int i = 0; i < n; i++) point = Through(from, to, point);
            return point;
        }

        // Direction likewise, over n passes: the same turn carries a velocity, a throw, anything aimed across.
        internal static Quaternion Turn(Portal from, Portal to, int n)
        {
            var turn = Quaternion.identity;
            Quaternion one = Turn(from, to);
            for (int i = 0; i < n; i++) turn = one * turn;
            return turn;
        }
    }
}
