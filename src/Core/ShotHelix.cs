// The two strands wound round a portal shot's path. No Unity.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class ShotHelix
{
    // The strand offset at `distance` along dir: length `radius`, perpendicular to dir, turning turnsPerMeter times
    // a metre. The basis depends on dir alone, so every caller sampling the same path gets the same helix.
    public static Vector3 Offset(Vector3 dir, float distance, float turnsPerMeter, float radius)
    {
        var d = Vector3.Normalize(dir);
        // World up seeds the basis; a near-vertical shot uses X instead.
        var seed = MathF.Abs(d.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX;
        var u = Vector3.Normalize(Vector3.Cross(d, seed));
        var v = Vector3.Cross(d, u);
        float phase = 2f * MathF.PI * turnsPerMeter * distance;
        return (u * MathF.Cos(phase) + v * MathF.Sin(phase)) * radius;
    }
}
