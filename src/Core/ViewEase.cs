using System;
using System.Numerics;

namespace PortalGun.Core;

/// <summary>
/// The render offset's pull toward identity — the "return to portal alignment" after a transient
/// look-around. The offset is eased on the positive-scalar branch, so it always takes the
/// shortest arc.
/// </summary>
public static class ViewEase
{
    /// <summary>A rotation's turn angle in degrees, 0..180.</summary>
    public static float AngleDeg(Quaternion q)
    {
        q = Quaternion.Normalize(q); // non-unit input would otherwise read as a spurious turn
        // Abs(W) gives q and −q the same angle, keeping the result in 0..180.
        return 2f * MathF.Acos(Math.Clamp(MathF.Abs(q.W), 0f, 1f)) * (180f / MathF.PI);
    }

    /// <summary>One ease step: the remaining offset shrinks by max(rate·angle, minDegPerSec) degrees
    /// per second along the shortest arc; identity once within one frame's step.</summary>
    public static Quaternion Step(Quaternion offset, float dt, float rate, float minDegPerSec)
    {
        offset = Quaternion.Normalize(offset);
        if (offset.W < 0f) offset = Quaternion.Negate(offset); // shortest arc; the move below must land on it
        float angle = AngleDeg(offset);
        // Snapping tiny angles also keeps the division below off a near-zero angle.
        if (angle < 0.001f) return Quaternion.Identity;
        float step = MathF.Max(minDegPerSec, angle * rate) * dt;
        if (step >= angle) return Quaternion.Identity;
        // Example: angle 30, rate 2, minDegPerSec 10 and dt 0.1 give step max(10, 60)·0.1 = 6 and
        // keep 0.8, leaving 24°.
        float keep = (angle - step) / angle;
        return Quaternion.Slerp(Quaternion.Identity, offset, keep);
    }
}
