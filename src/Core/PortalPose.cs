// A body's state: position, rotation and its linear and angular velocities.
// Pose only; no rigidbodies here, the Unity layer passes values in.
using System.Numerics;

namespace PortalGun.Core;

public readonly struct PortalPose
{
    public readonly Vector3 Position, LinearVelocity, AngularVelocity;
    public readonly Quaternion Rotation;
    /// <summary>
    /// Argument order (position, rotation, velocities) differs from the field order.
    /// </summary>
    public PortalPose(Vector3 position, Quaternion rotation, Vector3 linearVelocity, Vector3 angularVelocity)
    {
        Position = position; Rotation = rotation; LinearVelocity = linearVelocity; AngularVelocity = angularVelocity;
    }

    // The whole state carried through the pair transform.
    public PortalPose Through(PortalTransform t) => new(
        t.TransformPoint(Position), t.TransformRotation(Rotation),
        t.TransformDirection(LinearVelocity), t.TransformDirection(AngularVelocity));
}
