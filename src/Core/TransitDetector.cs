// When a body passes through a portal: swept crossings, the tunnel zone and the legacy contact/gap trigger.
// Pure geometry on System.Numerics; the Unity layer passes positions in.
using System;
using System.Numerics;

namespace PortalGun.Core;

// The legacy trigger's reading of a body against one portal.
public readonly struct TransitMeasure
{
    // Gap: capsule surface to the plane (negative once it pokes through). X, Y: the centre in the plane.
    // HalfX, HalfY: the window's half-extents. Into: velocity component into the plane.
    public readonly float Gap, X, Y, HalfX, HalfY, Into;
    public TransitMeasure(float gap, float x, float y, float halfX, float halfY, float into)
    {
        Gap = gap; X = x; Y = y; HalfX = halfX; HalfY = halfY; Into = into;
    }

    public override string ToString() =>
        $"gap={Gap:F3} x={X:F2}/{HalfX:F2} y={Y:F2}/{HalfY:F2} into={Into:F3}";
}

public static class TransitDetector
{
    // The segment from → to starts in front of the plane (or on it), ends behind it, and crosses the plane inside
    // the rectangle grown by `margin`.
    public static bool Crossed(PortalFrame f, PortalSize s, Vector3 from, Vector3 to, float margin = 0f)
    {
        float d0 = Vector3.Dot(from - f.Position, f.Forward);
        float d1 = Vector3.Dot(to - f.Position, f.Forward);
        if (d0 < 0f || d1 >= 0f) return false;
        // d0 - d1 > 0 here, so the crossing parameter stays in 0..1.
        var rel = Vector3.Lerp(from, to, d0 / (d0 - d1)) - f.Position;
        return MathF.Abs(Vector3.Dot(rel, f.Right)) <= s.Width * 0.5f + margin
            && MathF.Abs(Vector3.Dot(rel, f.Up)) <= s.Height * 0.5f + margin;
    }

    // A body resting against a surface stops up to a controller's skin width (0.08 m by default) short of it.
    public const float Touch = 0.1f;

    // The hole zone: the body reaches the plane (depth below `support`, or touches it) but is not more than
    // `depth` behind it, and its centre lies within the rectangle grown by `pad`.
    public static bool InTunnelZone(PortalFrame f, PortalSize s, Vector3 centre, float support, float depth,
        Vector2 pad = default)
    {
        var rel = centre - f.Position;
        float d = Vector3.Dot(rel, f.Forward);
        return d < support + Touch && d > -depth
            && MathF.Abs(Vector3.Dot(rel, f.Right)) <= s.Width * 0.5f + pad.X
            && MathF.Abs(Vector3.Dot(rel, f.Up)) <= s.Height * 0.5f + pad.Y;
    }

    // How far an upright capsule reaches along the portal normal: the radius on a wall, the half height on a floor.
    public static float Support(Vector3 forward, float halfHeight, float radius) =>
        radius + (halfHeight - radius) * MathF.Abs(forward.Y);

    public static TransitMeasure Evaluate(PortalFrame f, PortalSize s, Vector3 centre, Vector3 velocity,
        float halfHeight, float radius)
    {
        var rel = centre - f.Position;
        return new TransitMeasure(
            Vector3.Dot(rel, f.Forward) - Support(f.Forward, halfHeight, radius),
            Vector3.Dot(rel, f.Right), Vector3.Dot(rel, f.Up),
            s.Width * 0.5f, s.Height * 0.5f,
            -Vector3.Dot(velocity, f.Forward));
    }

    // The centre is inside the window and the body moves into the plane.
    public static bool CentreAndVelocityOk(TransitMeasure m) =>
        MathF.Abs(m.X) <= m.HalfX && MathF.Abs(m.Y) <= m.HalfY && m.Into > 0f;

    // Gap trigger: CentreAndVelocityOk and the capsule within eps of the plane.
    public static bool ShouldTransit(TransitMeasure m, float eps) => CentreAndVelocityOk(m) && m.Gap <= eps;

    // Contact trigger: a controller hit within planeTol of the plane, inside the rectangle, with its normal within
    // the tilt whose cosine is cosMaxNormal of the portal's forward.
    public static bool ContactOnPortal(PortalFrame f, PortalSize s, Vector3 point, Vector3 normal,
        float planeTol, float cosMaxNormal)
    {
        var rel = point - f.Position;
        return MathF.Abs(Vector3.Dot(rel, f.Forward)) <= planeTol
            && MathF.Abs(Vector3.Dot(rel, f.Right)) <= s.Width * 0.5f
            && MathF.Abs(Vector3.Dot(rel, f.Up)) <= s.Height * 0.5f
            && Vector3.Dot(normal, f.Forward) >= cosMaxNormal;
    }

    // A contact in the portal's own terms, for the log.
    public static string MeasureContact(PortalFrame f, Vector3 point, Vector3 normal)
    {
        var rel = point - f.Position;
        return $"d={Vector3.Dot(rel, f.Forward):F3} x={Vector3.Dot(rel, f.Right):F2} y={Vector3.Dot(rel, f.Up):F2} " +
               $"ndot={Vector3.Dot(normal, f.Forward):F2}";
    }
}
