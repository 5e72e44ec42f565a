// Sound pretends the doorways are holes in the wall: the source is answered from the image full size and full
// volume, or not heard at all. Nothing in here knows a portal pair.
//
// The distance is taken to X's rectangle (the frame), not to X's hole.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalAudio
{
    /// <summary>
    /// Example: a source at dot -0.04 still counts as on X's side, one at -0.06 does not.
    /// </summary>
    public const float FrontSlack = 0.05f;   // on X's side iff dot(source - X.pos, X.fwd) >= -0.05
    public const float ListenerSlack = 0.3f;   // wider slack for the listener's side test

    // Distance to X's rectangle: per-axis gap outside the x-y half-extents combined with the signed fwd depth.
    public static float DistanceToRect(PortalFrame f, PortalSize size, Vector3 p)
    {
        var d = p - f.Position;
        // Zero while the point is within the half-width, so straight in front of the rectangle the
        // distance is just the depth. Example: 3 across on a 2-wide frame at depth 4 gives
        // sqrt(2²+4²) ≈ 4.47.
        float ax = MathF.Max(0f, MathF.Abs(Vector3.Dot(d, f.Right)) - size.Width * 0.5f);
        float ay = MathF.Max(0f, MathF.Abs(Vector3.Dot(d, f.Up)) - size.Height * 0.5f);
        float az = Vector3.Dot(d, f.Forward);
        return MathF.Sqrt(ax * ax + ay * ay + az * az);
    }

    // Depth along the frame's forward, with slack.
    public static bool InFront(PortalFrame f, Vector3 p, float slack = FrontSlack) =>
        Vector3.Dot(p - f.Position, f.Forward) >= -slack;

    // The image: the source's position carried through the pair and nothing else. Full volume, full size, no occlusion.
    // Only a source on X's side whose distance to X's rectangle is within the smaller of reach and maxDistance is mapped.
    public static bool TryMapSource(PortalTransform xToY, PortalFrame x, PortalSize sizeX, Vector3 source,
        float reach, float maxDistance, out Vector3 image, out float distToX)
    {
        image = default;
        distToX = 0f;
        if (!InFront(x, source, FrontSlack)) return false;
        distToX = DistanceToRect(x, sizeX, source);
        // The effective radius is the smaller of reach and maxDistance.
        if (distToX > MathF.Min(reach, maxDistance)) return false;
        image = xToY.TransformPoint(source);
        return true;
    }

    // The listener hears the image when she is on Y's side (with ListenerSlack), the image is within maxDistance
    // and the image is nearer to her than the source itself.
    public static bool ListenerHearsImage(PortalFrame y, Vector3 listener, Vector3 source, Vector3 image, float maxDistance)
    {
        // The wider slack still lets a listener up to 0.3 behind Y's plane hear the image.
        if (!InFront(y, listener, ListenerSlack)) return false;
        float dImage = Vector3.Distance(listener, image);
        // Strict comparisons: an image exactly at maxDistance, or exactly as far as the source, is
        // not heard.
        return dImage < maxDistance && dImage < Vector3.Distance(listener, source);
    }
}
