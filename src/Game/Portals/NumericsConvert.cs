/*
 * Extension methods copy vectors and quaternions field by field between UnityEngine and
 * System.Numerics types, so Core maths can take engine poses and hand its results back.
 */
namespace PortalGun.Game.Portals
{
    /// <summary>Component copies between the engine's vectors and the System.Numerics ones Core works in.</summary>
    public static class NumericsConvert
    {
        public static System.Numerics.Vector3 ToN(this UnityEngine.Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);
        public static UnityEngine.Vector3 ToU(this System.Numerics.Vector3 v) => new UnityEngine.Vector3(v.X, v.Y, v.Z);
        /// <summary>
        /// Both libraries store a quaternion as x, y, z, w, so the components map across in order,
        /// with no normalising or reordering.
        /// </summary>
        public static System.Numerics.Quaternion ToN(this UnityEngine.Quaternion q) => new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);
        public static UnityEngine.Quaternion ToU(this System.Numerics.Quaternion q) => new UnityEngine.Quaternion(q.X, q.Y, q.Z, q.W);
    }
}
