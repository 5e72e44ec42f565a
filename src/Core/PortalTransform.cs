// The pair transform: what enters one portal leaves the other. No Unity.
//
// Entry space is turned half a turn about Up onto exit space: entry.Right → -exit.Right, entry.Up → exit.Up,
// entry.Forward → -exit.Forward, entry.Position → exit.Position. A point in front of the entry lands behind the
// exit; a direction into the entry comes out along exit.Forward.
using System.Numerics;

namespace PortalGun.Core;

public readonly struct PortalTransform
{
    // Row-vector convention, like the rest of System.Numerics: Vector3.Transform(p, Relative) == TransformPoint(p).
    public readonly Matrix4x4 Relative;
    // The rotation part of Relative.
    public readonly Quaternion Rotation;

    // The half turn about local Y, exact (no sine of π rounding).
    static readonly Matrix4x4 HalfTurn = Matrix4x4.CreateScale(-1f, 1f, -1f);

    public PortalTransform(PortalFrame entry, PortalFrame exit)
    {
        // World → entry local, turn, exit local → world.
        Matrix4x4.Invert(Basis(entry), out Matrix4x4 toEntry);
        Relative = toEntry * HalfTurn * Basis(exit);
        Rotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(Relative));
    }

    // Rows Right, Up, Forward, Position: local (x, y, z) → world.
    static Matrix4x4 Basis(PortalFrame f) => new(
        f.Right.X, f.Right.Y, f.Right.Z, 0f,
        f.Up.X, f.Up.Y, f.Up.Z, 0f,
        f.Forward.X, f.Forward.Y, f.Forward.Z, 0f,
        f.Position.X, f.Position.Y, f.Position.Z, 1f);

    public Vector3 TransformPoint(Vector3 p) => Vector3.Transform(p, Relative);
    // No translation: velocities, normals and look directions.
    public Vector3 TransformDirection(Vector3 d) => Vector3.TransformNormal(d, Relative);
    // The orientation applied first, then the pair's rotation.
    public Quaternion TransformRotation(Quaternion q) => Quaternion.Normalize(Rotation * q);
}
