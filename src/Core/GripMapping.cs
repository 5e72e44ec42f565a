/*
 * Wraps a single Matrix4x4 and builds new mappings by multiplying it with the Relative matrix of a
 * PortalTransform, on either side or inverted, then reads points, directions and rotation through
 * it. System.Numerics uses row vectors (a point becomes p * M), so in any product the left matrix
 * is applied first.
 */
using System;
using System.Numerics;

namespace PortalGun.Core;

/// <summary>
/// A rigid transform between shooter space and holder space — the "conversion rate" that
/// keeps a portal record working when someone else is holding the gun.
/// </summary>
public readonly struct GripMapping
{
    /// <summary>
    /// Points map as p * Matrix; row four (M41..M43) carries the translation.
    /// </summary>
    public readonly Matrix4x4 Matrix;

    public GripMapping(Matrix4x4 m) => Matrix = m;
    public static GripMapping Identity => new(Matrix4x4.Identity);

    /// <summary>
    /// This mapping is applied first, then t's relative matrix.
    /// </summary>
    public GripMapping Then(PortalTransform t) => new(Matrix4x4.Multiply(Matrix, t.Relative));
    /// <summary>
    /// first's relative matrix is applied before this mapping.
    /// </summary>
    public GripMapping After(PortalTransform first) => new(Matrix4x4.Multiply(first.Relative, Matrix));
    /// <summary>
    /// Undoes first before this mapping; when first.Relative cannot be inverted it returns this
    /// mapping unchanged, not identity as Inverse does.
    /// </summary>
    public GripMapping AfterInverse(PortalTransform first)
        => Matrix4x4.Invert(first.Relative, out Matrix4x4 inv) ? new GripMapping(Matrix4x4.Multiply(inv, Matrix)) : this;

    /// <summary>The inverse mapping; identity when the matrix cannot be inverted.</summary>
    public GripMapping Inverse() => Matrix4x4.Invert(Matrix, out Matrix4x4 m) ? new GripMapping(m) : Identity;

    /// <summary>
    /// Read from the upper-left 3x3 and normalized.
    /// </summary>
    public Quaternion Rotation => Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(Matrix));
    /// <summary>
    /// The product applies q first and then this mapping's rotation.
    /// </summary>
    public Quaternion TransformRotation(Quaternion q) => Quaternion.Normalize(Rotation * q);

    /// <summary>
    /// Checks all sixteen elements, including the fourth column, each within tolerance.
    /// </summary>
    public bool IsIdentity(float tolerance = 1e-3f)
    {
        Matrix4x4 i = Matrix4x4.Identity;
        return Math.Abs(Matrix.M11 - i.M11) <= tolerance && Math.Abs(Matrix.M12 - i.M12) <= tolerance && Math.Abs(Matrix.M13 - i.M13) <= tolerance && Math.Abs(Matrix.M14 - i.M14) <= tolerance
            && Math.Abs(Matrix.M21 - i.M21) <= tolerance && Math.Abs(Matrix.M22 - i.M22) <= tolerance && Math.Abs(Matrix.M23 - i.M23) <= tolerance && Math.Abs(Matrix.M24 - i.M24) <= tolerance
            && Math.Abs(Matrix.M31 - i.M31) <= tolerance && Math.Abs(Matrix.M32 - i.M32) <= tolerance && Math.Abs(Matrix.M33 - i.M33) <= tolerance && Math.Abs(Matrix.M34 - i.M34) <= tolerance
            && Math.Abs(Matrix.M41 - i.M41) <= tolerance && Math.Abs(Matrix.M42 - i.M42) <= tolerance && Math.Abs(Matrix.M43 - i.M43) <= tolerance && Math.Abs(Matrix.M44 - i.M44) <= tolerance;
    }

    /// <summary>Same placement: rotation and translation elements within tolerance.</summary>
    public bool Matches(GripMapping other, float tolerance = 1e-3f)
    {
        Matrix4x4 a = Matrix, b = other.Matrix;
        // Skips the fourth column (M14, M24, M34, M44), so two matrices that differ only there
        // still match.
        return Math.Abs(a.M11 - b.M11) <= tolerance && Math.Abs(a.M12 - b.M12) <= tolerance && Math.Abs(a.M13 - b.M13) <= tolerance
            && Math.Abs(a.M21 - b.M21) <= tolerance && Math.Abs(a.M22 - b.M22) <= tolerance && Math.Abs(a.M23 - b.M23) <= tolerance
            && Math.Abs(a.M31 - b.M31) <= tolerance && Math.Abs(a.M32 - b.M32) <= tolerance && Math.Abs(a.M33 - b.M33) <= tolerance
            && Math.Abs(a.M41 - b.M41) <= tolerance && Math.Abs(a.M42 - b.M42) <= tolerance && Math.Abs(a.M43 - b.M43) <= tolerance;
    }

    public Vector3 TransformPoint(Vector3 p) => Vector3.Transform(p, Matrix);
    /// <summary>
    /// TransformNormal ignores the translation row, so a direction is only rotated (and scaled by
    /// any scale in the matrix).
    /// </summary>
    public Vector3 TransformDirection(Vector3 d) => Vector3.TransformNormal(d, Matrix);
}
