using System;
using System.Numerics;
using PortalGun.Core;
using Xunit;

namespace WhiteKnuckle.Tests.Core;

public class PlacementTests
{
    // A wall in the plane z = 0 facing +Z, aimed at the origin.
    static readonly PortalFrame Wall = PortalFrame.FromSurface(Vector3.Zero, Vector3.UnitZ, -Vector3.UnitZ, Vector3.UnitY);
    static readonly PortalSize Size = new(1.2f, 2f);

    // Probes cast along -Z onto the wall wherever `solid` holds, reporting `normal`.
    static PlacementResult Solve(Func<Vector3, bool> solid, Vector3 normal, Func<PortalFrame, bool> accept = null) =>
        PlacementSolver.Solve(Wall, Size, new PlacementSettings(),
            (o, dir) => solid(o) ? new ProbeResult(true, o.Z, normal) : ProbeResult.Miss, null, accept);

    [Fact]
    public void FlatWallTakesThePortalWhereAimed()
    {
        var r = Solve(_ => true, Vector3.UnitZ);
        Assert.Equal(PlacementStatus.Ok, r.Status);
        Assert.Equal(Vector3.Zero, r.Frame.Position);
        Assert.Equal(0f, r.NudgeDistance);
    }

    [Fact]
    public void RefusesTiltedTooSmallAndOverlappingSpots()
    {
        var tilted = Vector3.Normalize(new Vector3(0.2f, 0f, 1f));
        Assert.Equal(PlacementStatus.NotFlat, Solve(_ => true, tilted).Status);
        // A pillar narrower than the portal: no nudge can fit it.
        Assert.Equal(PlacementStatus.TooSmall, Solve(o => MathF.Abs(o.X) < 0.4f, Vector3.UnitZ).Status);
        // The other portal sits half a metre to the right, beyond the nudge budget's reach.
        var other = Wall.WithPosition(new Vector3(0.5f, 0f, 0f));
        var r = Solve(_ => true, Vector3.UnitZ, f => !PortalOverlap.Overlaps(f, Size, other, Size));
        Assert.Equal(PlacementStatus.Overlap, r.Status);
    }

    [Fact]
    public void NudgesAwayFromAnEdgeToFit()
    {
        // The wall ends 0.3 m left of the aim point; the portal slides right by three 0.1 m steps.
        var r = Solve(o => o.X > -0.3f, Vector3.UnitZ);
        Assert.Equal(PlacementStatus.Ok, r.Status);
        Assert.Equal(0.3f, r.Frame.Position.X, 3);
        Assert.Equal(0f, r.Frame.Position.Y, 3);
        Assert.Equal(0.3f, r.NudgeDistance, 3);
    }

    [Fact]
    public void FloorSnapDropsOnlyOntoALowerFloorWithinReach()
    {
        Assert.Equal(0.1f, FloorSnap.Drop(1f, new[] { 0.8f, 0.9f }, 0.5f).Value, 4);
        Assert.Null(FloorSnap.Drop(1f, new[] { 1.1f, 0.8f }, 0.5f));   // rim wall above the bottom edge
        Assert.Null(FloorSnap.Drop(1f, new[] { 0.998f }, 0.5f));       // already level
        Assert.Null(FloorSnap.Drop(1f, new[] { 0.2f }, 0.5f));         // gap too deep
        Assert.Null(FloorSnap.Drop(1f, new float[0], 0.5f));
    }
}
