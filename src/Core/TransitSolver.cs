// Where a body comes out: its centre, velocity and look direction carried through the pair. No Unity.
using System;
using System.Numerics;

namespace PortalGun.Core;

public readonly struct TransitResult
{
    public readonly Vector3 Centre, Velocity, CameraForward;
    public TransitResult(Vector3 centre, Vector3 velocity, Vector3 cameraForward)
    {
        Centre = centre; Velocity = velocity; CameraForward = cameraForward;
    }
}

public static class TransitSolver
{
    // Walk-through: the state mapped as it is. Velocity is only rotated, so it keeps the caller's units.
    public static TransitResult Through(PortalFrame entry, PortalFrame exit, Vector3 centre, Vector3 velocity,
        Vector3 cameraForward)
    {
        var t = new PortalTransform(entry, exit);
        return new TransitResult(t.TransformPoint(centre), t.TransformDirection(velocity), t.TransformDirection(cameraForward));
    }

    // Legacy teleport: mapped as in Through, then the capsule is set down at the exit base, `clearance` beyond its
    // support in front of the exit plane, with its centre kept inside the exit rectangle.
    public static TransitResult Exit(PortalFrame entry, PortalFrame exit, PortalSize exitSize, Vector3 centre,
        Vector3 velocity, Vector3 cameraForward, float halfHeight, float radius, float clearance)
    {
        var r = Through(entry, exit, centre, velocity, cameraForward);
        var rel = r.Centre - exit.Position;
        float x = Math.Clamp(Vector3.Dot(rel, exit.Right), -exitSize.Width * 0.5f, exitSize.Width * 0.5f);
        float y = Math.Clamp(Vector3.Dot(rel, exit.Up), -exitSize.Height * 0.5f, exitSize.Height * 0.5f);
        float z = TransitDetector.Support(exit.Forward, halfHeight, radius) + clearance;
        return new TransitResult(exit.Position + exit.Right * x + exit.Up * y + exit.Forward * z, r.Velocity, r.CameraForward);
    }
}
