// A portal pose: centre, outward normal and world space axes. Pure data, no Unity.
//
// An orthonormal basis with the normal along Forward.
using System;
using System.Numerics;

namespace PortalGun.Core;

public readonly struct PortalFrame
{
    /// <summary>
    /// The constructor checks nothing; callers must pass an orthonormal basis with Forward as the
    /// normal.
    /// </summary>
    public readonly Vector3 Position, Forward, Up, Right;
    public PortalFrame(Vector3 position, Vector3 forward, Vector3 up, Vector3 right)
    {
        Position = position; Forward = forward; Up = up; Right = right;
    }

    public Vector3 ToWorld(Vector2 local) => Position + Right * local.X + Up * local.Y;

    // Return a copy with a different position; Forward/Up/Right unchanged.
    public PortalFrame WithPosition(Vector3 position) => new(position, Forward, Up, Right);

    // Above this the plane is a floor (or ceiling): its normal is near world up.
    public const float FloorThreshold = 0.866f;

    // Build a frame whose Forward is the given normal. viewForward and worldUp hint the in-plane axes.
    // On a floor or ceiling (normal near world up) Up is viewForward projected off the normal, so the portal
    // faces the way the player looks; otherwise Up is worldUp projected off the normal.
    public static PortalFrame FromSurface(Vector3 point, Vector3 normal, Vector3 viewForward, Vector3 worldUp)
    {
        var n = Vector3.Normalize(normal);
        // The absolute value makes ceilings take the floor branch too.
        var seed = MathF.Abs(Vector3.Dot(n, worldUp)) > FloorThreshold ? viewForward : worldUp;
        // Removes the seed's component along the normal, leaving an in-plane direction.
        var up = seed - n * Vector3.Dot(seed, n);
        if (up.LengthSquared() < 1e-6f) // seed parallel to the normal; fall back to an arbitrary in-plane axis
        {
            // Uses an axis that is not near-parallel to n: X unless n is mostly along X, then Z.
            var alt = MathF.Abs(n.X) < 0.9f ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1);
            up = alt - n * Vector3.Dot(alt, n);
        }
        up = Vector3.Normalize(up);
        // Example: up +Y and n +Z give right +X.
        var right = Vector3.Normalize(Vector3.Cross(up, n));
        return new PortalFrame(point, n, up, right);
    }
}
