/*
 * Value types for portal placement: ProbeResult reports one probe's hit, distance and surface
 * normal, PlacementSettings holds tunable defaults, and PlacementResult bundles a status, frame,
 * probe count and nudge distance.
 */
using System.Numerics;

namespace PortalGun.Core;

public readonly struct ProbeResult
{
    /// <summary>
    /// Zero distance and normal, so callers should test Hit first.
    /// </summary>
    public static ProbeResult Miss => new ProbeResult(false, 0f, Vector3.Zero);
    public readonly bool Hit;
    public readonly float Distance;
    public readonly Vector3 Normal;
    public ProbeResult(bool hit, float distance, Vector3 normal)
    {
        Hit = hit; Distance = distance; Normal = normal;
    }
}

/// <summary>
/// Tuning for portal placement: edge inset, probe layout, tolerances and nudging.
/// </summary>
public sealed class PlacementSettings
{
    /// <summary>
    /// Public mutable fields on a class, so one settings instance changed anywhere is seen by every
    /// holder.
    /// </summary>
    public float EdgeInset = 0.01f;
    public float ProbeSpacing = 0.3f;
    public float ProbeHeight = 0.5f;
    public float DepthTolerance = 0.02f;
    public float MaxAngleDeg = 2f;
    public float NudgeStep = 0.1f;
    public float NudgeFraction = 1f;
}

public readonly struct PlacementResult
{
    public readonly PlacementStatus Status;
    public readonly PortalFrame Frame;
    public readonly int ProbeCount;
    public readonly float NudgeDistance;

    public PlacementResult(PlacementStatus status, PortalFrame frame, int probeCount, float nudgeDistance)
    {
        Status = status; Frame = frame; ProbeCount = probeCount; NudgeDistance = nudgeDistance;
    }
    /// <summary>
    /// Copies every other field and changes only the status.
    /// </summary>
    public PlacementResult WithStatus(PlacementStatus status) => new PlacementResult(status, Frame, ProbeCount, NudgeDistance);
}
