// The portal view camera. Pose maths and the oblique clip plane. No Unity here.
using System;
using System.Numerics;

namespace PortalGun.Core;

public static class PortalCamera
{
    // One bounce: the pose a camera at (camPos, camRot) would have as seen through entry.
    // Apply the entry to exit transform to both position and orientation.
    public static (Vector3 pos, Quaternion rot) VirtualPose(PortalFrame entry, PortalFrame exit, Vector3 camPos, Quaternion camRot)
    {
        var t = new PortalTransform(entry, exit);
        // Re-normalised so the rounding drift from repeated products in VirtualPoseN does not
        // accumulate.
        return (t.TransformPoint(camPos), Quaternion.Normalize(t.Rotation * camRot));
    }

    // Chained bounce: n passes through the transform, one VirtualPose per pass.
    public static (Vector3 pos, Quaternion rot) VirtualPoseN(PortalFrame entry, PortalFrame exit, Vector3 camPos, Quaternion camRot, int n)
    {
        // n <= 0 returns the input pose unchanged.
        for (int i = 0; i < n; i++)
        {
            var r = VirtualPose(entry, exit, camPos, camRot);
            camPos = r.pos; camRot = r.rot;
        }
        return (camPos, camRot);
    }

    // Oblique clip plane. Normal is exit.Forward, point is exit.Position offset along the normal.
    public static (Vector3 normal, float d, Vector3 point) ClipPlane(PortalFrame exit, float offset)
    {
        var n = exit.Forward;
        var p = exit.Position + n * offset;
        // The plane is dot(n, x) + d = 0. Example: exit at the origin facing +z with offset 0.01
        // gives d = -0.01, so the point (0,0,1) is at 0.99.
        return (n, -Vector3.Dot(p, n), p);
    }

    // Signed distance of a point from the clip plane. Positive is the side the camera renders.
    public static float SignedDistance(Vector3 normal, float d, Vector3 point) => Vector3.Dot(normal, point) + d;

    // Camera forward: the local +Z of its rotation.
    public static Vector3 Forward(Quaternion rot) => Vector3.Transform(Vector3.UnitZ, rot);

    // Depth from the camera to the nearest corner of exit in the camera's forward direction.
    public static float NearestDepth(PortalFrame exit, PortalSize size, Vector3 camPos, Vector3 camForward)
    {
        float hw = size.Width * 0.5f, hh = size.Height * 0.5f;
        float nearest = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            // Bit 0 of i picks the x side and bit 1 picks the y side, covering all four corners.
            var corner = exit.ToWorld(new Vector2((i & 1) == 0 ? -hw : hw, (i & 2) == 0 ? -hh : hh)) - camPos;
            var depth = Vector3.Dot(corner, camForward);
            if (depth < nearest) nearest = depth;
        }
        // Can be negative when a corner lies behind the camera.
        return nearest;
    }
}
