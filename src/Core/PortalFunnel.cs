// Floor portal edge-fire guard, measured in the floor plane.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalFunnel
{
    // Floor test from frame.Forward alone.
    public static bool IsFloor(PortalFrame f) => f.Forward.Y > PortalFrame.FloorThreshold;

    // Steering a falling player into a floor portal. Only when she is above the plane within maxHeight, falling
    // steeply enough (gimmeDot) and her predicted impact lies within the hole plus captureMargin. The velocity is
    // bent so the impact moves toward the hole's centre, by at most maxLateralAccel * dt.
    // Floor only: anything else returns velocity unchanged.
    public static Vector3 Steer(PortalFrame floor, PortalSize size, Vector3 centre, Vector3 velocity,
        float maxHeight, float gimmeDot, float captureMargin, float maxLateralAccel, float dt)
    {
        if (!IsFloor(floor)) return velocity;

        var w = centre - floor.Position;
        float depth = Vector3.Dot(w, floor.Forward);
        // The body must be above the plane and within maxHeight.
        if (depth <= 0f || depth > maxHeight) return velocity;

        float speed = velocity.Length();
        float vDown = Vector3.Dot(velocity, floor.Forward);
        // gimmeDot is compared with the cosine of the angle from straight down. For example, 0.7
        // allows about 45°.
        if (speed < 1e-4f || vDown >= 0f || -vDown / speed < gimmeDot) return velocity;

        // Time to reach the plane at the current downward speed. Example: depth 2, vDown -4 gives
        // t = 0.5.
        float t = depth / -vDown;
        var pNorm = w - floor.Forward * depth;
        var vT = velocity - floor.Forward * vDown;
        // In-plane offset of the predicted impact from the hole's centre.
        var impact = pNorm + vT * t;
        if (MathF.Abs(Vector3.Dot(impact, floor.Right)) > size.Width * 0.5f + captureMargin ||
            MathF.Abs(Vector3.Dot(impact, floor.Up)) > size.Height * 0.5f + captureMargin) return velocity;

        // The in-plane change that lands the centre on the hole's centre, limited to the step.
        var delta = -pNorm / t - vT;
        float step = maxLateralAccel * dt, dl = delta.Length();
        // The change is clamped to length maxLateralAccel·dt.
        return velocity + (dl > step ? delta * (step / dl) : delta);
    }

    // Snap: when the player is above a floor portal within `band` and moving down, and her in-plane offset from the
    // hole's centre is within snapThreshold, return the world delta that moves her onto the centre line.
    // Zero off a floor or outside those limits.
    public static Vector3 Snap(PortalFrame floor, Vector3 centre, Vector3 velocity,
        float snapThreshold, float band)
    {
        if (!IsFloor(floor)) return Vector3.Zero;
        var w = centre - floor.Position;
        float depth = Vector3.Dot(w, floor.Forward);
        // Strict bounds: depth 0 and depth equal to band both return zero.
        if (depth <= 0f || depth >= band) return Vector3.Zero;
        if (Vector3.Dot(velocity, floor.Forward) >= 0f) return Vector3.Zero;

        var drift = w - floor.Forward * depth;     // in-plane offset from the hole's centre
        // Written as !(<=) so that a NaN length also returns zero.
        if (!(drift.Length() <= snapThreshold)) return Vector3.Zero;
        // An in-plane shift only; nothing along the normal.
        return -drift;
    }
}
