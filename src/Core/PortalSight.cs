// Seeing through a portal: the folded sight line and the chase point through the opening. No Unity.
using System;
using System.Numerics;

namespace PortalGun.Core;

// A sight line folded through a pair: observer → Cross on the entry plane, CrossExit on the exit plane → target.
public readonly struct SightPath
{
    // Length: the folded length, equal to the straight distance from the observer to Image.
    // Image: the target's image behind the entry.
    public readonly float Length;
    public readonly Vector3 Image, Cross, CrossExit;
    public SightPath(float length, Vector3 image, Vector3 cross, Vector3 crossExit)
    {
        Length = length; Image = image; Cross = cross; CrossExit = crossExit;
    }
}

public static class PortalSight
{
    // An observer in front of x sees a target in front of y through the pair when the line from the observer to
    // the target's image behind x crosses x's rectangle shrunk by `inset` (a negative inset grows it).
    public static bool TryPath(PortalFrame x, PortalFrame y, PortalSize size, Vector3 observer, Vector3 target,
        float inset, out SightPath path)
    {
        path = default;
        if (Vector3.Dot(target - y.Position, y.Forward) < -0.0001f) return false;      // target behind the exit plane
        float obsSide = Vector3.Dot(observer - x.Position, x.Forward);
        if (obsSide < 0f) return false;                                                   // observer behind the entry
        var image = new PortalTransform(y, x).TransformPoint(target);
        if (Vector3.Dot(image - x.Position, x.Forward) > 0.0001f) return false;         // image in front of the entry
        var ray = image - observer;
        float along = Vector3.Dot(ray, x.Forward);
        if (along > -1e-6f) return false;                                                 // parallel to the plane
        var cross = observer + ray * (-obsSide / along);
        var local = cross - x.Position;
        if (MathF.Abs(Vector3.Dot(local, x.Right)) > size.Width * 0.5f - inset ||
            MathF.Abs(Vector3.Dot(local, x.Up)) > size.Height * 0.5f - inset) return false;
        path = new SightPath(ray.Length(), image, cross, new PortalTransform(x, y).TransformPoint(cross));
        return true;
    }

    // A creature in front of the entry whose remembered (image) position lies behind it chases into the opening:
    // the point where its line to the memory crosses the entry, kept `inset` inside the rectangle and pushed `push`
    // through. Otherwise false, and the vanilla chase point stands.
    public static bool TryChaseThrough(PortalFrame entry, PortalSize size, Vector3 self, Vector3 lastSeenImage,
        Vector3 vanillaChase, float inset, float push, out Vector3 chase)
    {
        chase = vanillaChase;
        float ds = Vector3.Dot(self - entry.Position, entry.Forward);
        float dm = Vector3.Dot(lastSeenImage - entry.Position, entry.Forward);
        if (ds < 0f || dm >= 0f) return false;
        var local = Vector3.Lerp(self, lastSeenImage, ds / (ds - dm)) - entry.Position;
        float hw = MathF.Max(0f, size.Width * 0.5f - inset), hh = MathF.Max(0f, size.Height * 0.5f - inset);
        float lx = Math.Clamp(Vector3.Dot(local, entry.Right), -hw, hw);
        float ly = Math.Clamp(Vector3.Dot(local, entry.Up), -hh, hh);
        chase = entry.Position + entry.Right * lx + entry.Up * ly - entry.Forward * push;
        return true;
    }
}
