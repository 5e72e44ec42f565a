// Guards at the portal plane: the pure maths the Unity layer relays.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalGuard
{
    // Approach speed into the portal plane. Forward is the outward normal, so the approach is the dot product negated.
    // Positive = moving INTO the plane.
    public static float SpeedInto(PortalFrame f, Vector3 velocity) => -Vector3.Dot(velocity, f.Forward);

    // Intentional: moving into the plane faster than minSpeed.
    public static bool IntentionalReturn(PortalFrame f, Vector3 velocity, float minSpeed) => SpeedInto(f, velocity) > minSpeed;

    // A return is ignored while gripped, or when it is not intentional.
    public static bool IgnoreReturn(bool gripped, PortalFrame f, Vector3 velocity, float minSpeed) => gripped || !IntentionalReturn(f, velocity, minSpeed);

    // Keep a point from sailing past the plane into the hole. Acts only when the point's depth is below `margin`
    // but not further behind than maxBehind, and it lies inside the rectangle; returns the push back out to
    // `margin`, or zero.
    public static System.Numerics.Vector3 KeepInFront(PortalFrame f, PortalSize size, System.Numerics.Vector3 point,
                                                      float margin, float maxBehind)
    {
        var rel = point - f.Position;
        float depth = System.Numerics.Vector3.Dot(rel, f.Forward);
        // Acts only for -maxBehind <= depth < margin. Anything deeper is left alone.
        if (depth >= margin || depth < -maxBehind) return System.Numerics.Vector3.Zero;
        // The exact rectangle, with no slack, unlike PullTarget.
        if (MathF.Abs(System.Numerics.Vector3.Dot(rel, f.Right)) > size.Width * 0.5f ||
            MathF.Abs(System.Numerics.Vector3.Dot(rel, f.Up)) > size.Height * 0.5f) return System.Numerics.Vector3.Zero;
        // Example: margin 0.1, depth -0.05 gives a push of 0.15 along Forward.
        return f.Forward * (margin - depth);    // along +Forward, up to the margin
    }

    // True when the point is already in front by `margin`, or KeepInFront would move it.
    public static bool CanHold(PortalFrame f, PortalSize size, System.Numerics.Vector3 point,
                               float margin, float maxBehind)
    {
        var rel = point - f.Position;
        float depth = System.Numerics.Vector3.Dot(rel, f.Forward);
        // Inside KeepInFront's window the push is always non-zero. This is false only for points
        // below margin that are deeper than maxBehind or outside the rectangle.
        return depth >= margin || KeepInFront(f, size, point, margin, maxBehind) != System.Numerics.Vector3.Zero;
    }

    // Where the grip wants the body, kept on the legal side of the portal plane. While the body is in front of the
    // plane, a target that is less than `margin` in front and within the rectangle (plus rectSlack) is pushed out
    // to `margin`. Returns the corrected target.
    public static Vector3 PullTarget(PortalFrame f, PortalSize size, Vector3 anchor, Vector3 body, float margin, float rectSlack = 0.25f)
    {
        // A body exactly on the plane counts as in front.
        if (Vector3.Dot(body - f.Position, f.Forward) < 0f) return anchor;          // behind the plane: nothing to hold back
        var rel = anchor - f.Position;
        float depth = Vector3.Dot(rel, f.Forward);
        if (depth >= margin) return anchor;                                         // on the legal side: no intervention
        // rectSlack widens each side, by 0.25 by default. There is no maxBehind limit here.
        if (MathF.Abs(Vector3.Dot(rel, f.Right)) > size.Width / 2 + rectSlack ||
            MathF.Abs(Vector3.Dot(rel, f.Up)) > size.Height / 2 + rectSlack) return anchor;
        return anchor + f.Forward * (margin - depth);
    }

    /// <summary>
    /// |Y| &lt; 0.7 is about 44° from horizontal. Normals with Y between 0.7 and 0.866 are neither
    /// a wall here nor a floor in PortalFunnel.
    /// </summary>
    public static bool IsWall(PortalFrame f) => MathF.Abs(f.Forward.Y) < 0.7f;

    // Exit correction: the larger of the eye's push and, on a wall exit, the centre's push.
    public static Vector3 ExitCorrection(PortalFrame exit, PortalSize size, Vector3 centre, Vector3 eye, float margin, float maxBehind)
    {
        var eyePush = KeepInFront(exit, size, eye, margin, maxBehind);
        var centrePush = IsWall(exit) ? KeepInFront(exit, size, centre, margin, maxBehind) : Vector3.Zero;
        // The longer push wins; on a tie the eye's.
        return eyePush.LengthSquared() >= centrePush.LengthSquared() ? eyePush : centrePush;
    }
}
