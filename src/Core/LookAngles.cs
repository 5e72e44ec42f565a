using System;
using System.Numerics;

namespace PortalGun.Core;

/// <summary>
/// Pure (pitch, yaw) readings of a forward direction.
/// </summary>
public static class LookAngles
{
    /// <summary>
    /// Standard pair: pitch = -asin(fwd.y) in degrees (positive when looking down),
    /// yaw = atan2(fwd.x, fwd.z) in degrees.
    /// </summary>
    public static (float pitch, float yaw) FromForward(Vector3 fwd)
    {
        // The clamp keeps Asin from returning NaN when rounding pushes |Y| just over 1.
        float pitch = MathF.Asin(Math.Clamp(fwd.Y, -1f, 1f)) * (180f / MathF.PI);
        float yaw = MathF.Atan2(fwd.X, fwd.Z) * (180f / MathF.PI);
        // Negated so a downward look (negative Y) reads as positive pitch.
        return (-pitch, yaw);
    }

    /// <summary>
    /// Pitch + a yaw read from fwd with <paramref name="up"/> scaled by fwd.y removed; when that
    /// leaves almost no horizontal part, the yaw is read from fwd itself.
    /// </summary>
    public static (float pitch, float yaw) FromBasis(Vector3 fwd, Vector3 up)
    {
        float pitch = -MathF.Asin(Math.Clamp(fwd.Y, -1f, 1f)) * (180f / MathF.PI);
        Vector3 u = fwd - up * fwd.Y;
        // A bound of 1e-8 on the squared length means a horizontal part under 1e-4, i.e. looking
        // nearly straight up or down.
        float yaw = u.X * u.X + u.Z * u.Z <= 1e-8f
            ? MathF.Atan2(fwd.X, fwd.Z) * (180f / MathF.PI)
            : MathF.Atan2(u.X, u.Z) * (180f / MathF.PI);
        return (pitch, yaw);
    }
}
