// Carrying a point and a direction back through the pair. No Unity.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalImage
{
    // Applies the inverse of the accumulated mapping; the normal is re-normalised after the mapping.
    public static void MapBack(GripMapping accumulated, Vector3 point, Vector3 normal,
        out Vector3 imagePoint, out Vector3 imageNormal)
    {
        // The inverse is rebuilt on every call.
        var inverse = accumulated.Inverse();
        imagePoint = inverse.TransformPoint(point);
        // Normalised so the result has unit length; a zero normal gives NaN.
        imageNormal = Vector3.Normalize(inverse.TransformDirection(normal));
    }
}
