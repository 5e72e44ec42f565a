// The aperture lip: a thin sloped barrier around the rim of the hole.
//
// Geometry only, no Unity. Each lip is one box given by its centre, face normal and edge direction, in the portal's
// local space (x across, y up, z out of the plane).
using System;
using System.Numerics;

namespace PortalGun.Core;

public readonly struct LipBox
{
    // Pose, extents and the face normal; SlopeDir follows from the edge and the normal.
    public readonly Vector3 Centre, Normal, EdgeDir;
    public readonly float EdgeLength, SlopeLength, Thickness;
    public LipBox(Vector3 centre, Vector3 normal, Vector3 edgeDir, float edgeLength, float slopeLength, float thickness)
    {
        Centre = centre; Normal = normal; EdgeDir = edgeDir;
        EdgeLength = edgeLength; SlopeLength = slopeLength; Thickness = thickness;
    }

    /// <summary>
    /// The in-face direction perpendicular to the edge, pointing along the slope.
    /// </summary>
    public Vector3 SlopeDir => Vector3.Normalize(Vector3.Cross(EdgeDir, Normal));
}

public static class PortalLips
{
    // One lip per side of the hole.
    public static LipBox Side(int sign, float hw, float hh, float depth, float thickness) =>
        Build(new Vector3(sign, 0, 0), Vector3.UnitY, 2f * hh, hw, depth, thickness);           // runs along the side rim; edge = y
    public static LipBox Top(float hw, float hh, float depth, float thickness) =>
        Build(Vector3.UnitY, Vector3.UnitX, 2f * (hw + depth), hh, depth, thickness);           // edge = x, spanning past the side lips
    public static LipBox Bottom(float hw, float hh, float depth, float thickness) =>
        Build(-Vector3.UnitY, Vector3.UnitX, 2f * (hw + depth), hh, depth, thickness);

    // Normal = normalize(-outward + z): a 45-degree slope. Centre = outward*(h + depth/2) + z*(depth/2), pulled back
    // by half the thickness along the normal; slopeLength = depth*sqrt2.
    static LipBox Build(Vector3 outward, Vector3 edge, float edgeLength, float h, float depth, float thickness)
    {
        // Example: outward +X gives (-1, 0, 1)/√2.
        var slope = Vector3.Normalize(-outward + Vector3.UnitZ);
        return new LipBox(
            outward * (h + depth * 0.5f) + Vector3.UnitZ * (depth * 0.5f) - slope * (thickness * 0.5f),
            slope, edge, edgeLength, depth * MathF.Sqrt(2f), thickness);
    }
}
