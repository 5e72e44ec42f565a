using System.Numerics;
using PortalGun.Core;
using Xunit;

namespace WhiteKnuckle.Tests.Core;

public class PortalMathTests
{
    static readonly PortalSize Size = new(1.2f, 2f);
    // Entry on a wall at the origin facing +Z; exit on a wall at (10,0,0) facing +X (its Right is -Z).
    static readonly PortalFrame Entry = PortalFrame.FromSurface(Vector3.Zero, Vector3.UnitZ, -Vector3.UnitZ, Vector3.UnitY);
    static readonly PortalFrame Exit = PortalFrame.FromSurface(new Vector3(10, 0, 0), Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY);
    // A floor at the origin, seen looking along +Z.
    static readonly PortalFrame Floor = PortalFrame.FromSurface(Vector3.Zero, Vector3.UnitY, Vector3.UnitZ, Vector3.UnitY);

    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");

    [Fact]
    public void TransformCarriesPointDirectionAndRotationThroughThePair()
    {
        var t = new PortalTransform(Entry, Exit);
        // In front of the entry → behind the exit; entry's right → exit's left.
        Near(new Vector3(8, 0, 0), t.TransformPoint(new Vector3(0, 0, 2)));
        Near(new Vector3(9, 0.5f, 0.5f), t.TransformPoint(new Vector3(0.5f, 0.5f, 1)));
        Near(Vector3.Transform(new Vector3(0, 0, 2), t.Relative), t.TransformPoint(new Vector3(0, 0, 2)));
        // Into the entry → out along the exit's forward; up stays up.
        Near(Vector3.UnitX, t.TransformDirection(-Vector3.UnitZ));
        Near(Vector3.UnitY, t.TransformDirection(Vector3.UnitY));
        // A body turned any way leaves turned like its directions.
        var q = Quaternion.CreateFromYawPitchRoll(0.3f, -0.2f, 0.1f);
        var r = t.TransformRotation(q);
        Near(t.TransformDirection(Vector3.Transform(Vector3.UnitZ, q)), Vector3.Transform(Vector3.UnitZ, r));
        Near(t.TransformDirection(Vector3.Transform(Vector3.UnitY, q)), Vector3.Transform(Vector3.UnitY, r));
        // Back through the other way is the identity.
        var p = new Vector3(0.3f, -0.7f, 1.5f);
        Near(p, new PortalTransform(Exit, Entry).TransformPoint(t.TransformPoint(p)));
    }

    [Fact]
    public void HoleContainsPointsOnThePlaneInsideTheInsetRectangle()
    {
        Assert.True(PortalHole.Contains(Entry, Size, new Vector3(0, 0, 0.01f), 0f, 0.05f));
        Assert.True(PortalHole.Contains(Entry, Size, new Vector3(0.59f, 0, 0), 0f, 0.05f));
        Assert.False(PortalHole.Contains(Entry, Size, new Vector3(0.59f, 0, 0), 0.02f, 0.05f));
        Assert.False(PortalHole.Contains(Entry, Size, new Vector3(0, 0, 0.1f), 0f, 0.05f));
        Assert.False(PortalHole.Contains(Entry, Size, new Vector3(0, 1.1f, 0), 0f, 0.05f));
    }

    [Fact]
    public void DetectorSeesOnlyFrontToBackCrossingsThroughTheHole()
    {
        Assert.True(TransitDetector.Crossed(Entry, Size, new Vector3(0, 0, 0.1f), new Vector3(0, 0, -0.1f)));
        Assert.False(TransitDetector.Crossed(Entry, Size, new Vector3(0, 0, -0.1f), new Vector3(0, 0, 0.1f)));
        Assert.False(TransitDetector.Crossed(Entry, Size, new Vector3(0, 0, 0.3f), new Vector3(0, 0, 0.1f)));
        // Through the wall beside the hole, unless the margin takes the corner in.
        var a = new Vector3(0.7f, 0, 0.1f);
        var b = new Vector3(0.7f, 0, -0.1f);
        Assert.False(TransitDetector.Crossed(Entry, Size, a, b));
        Assert.True(TransitDetector.Crossed(Entry, Size, a, b, 0.15f));
    }

    [Fact]
    public void FunnelSteersAndSnapsAFallingBodyIntoAFloorPortal()
    {
        // 1 m up, 0.5 m off centre, falling at 5 m/s: bent toward the centre by at most 15 m/s² · 0.02 s.
        var v = PortalFunnel.Steer(Floor, Size, new Vector3(0.5f, 1f, 0), new Vector3(0, -5f, 0), 2.44f, 0.9f, 0.6f, 15f, 0.02f);
        Near(new Vector3(-0.3f, -5f, 0), v);
        var down = new Vector3(0, -5f, 0);
        Assert.Equal(down, PortalFunnel.Steer(Entry, Size, new Vector3(0.5f, 0, 1f), down, 2.44f, 0.9f, 0.6f, 15f, 0.02f));
        Assert.Equal(down, PortalFunnel.Steer(Floor, Size, new Vector3(0.5f, 3f, 0), down, 2.44f, 0.9f, 0.6f, 15f, 0.02f));
        // Close to the centre line the body is snapped onto it, only while moving down.
        Near(new Vector3(-0.1f, 0, 0), PortalFunnel.Snap(Floor, new Vector3(0.1f, 0.5f, 0), down, 0.19f, 1f));
        Assert.Equal(Vector3.Zero, PortalFunnel.Snap(Floor, new Vector3(0.1f, 0.5f, 0), -down, 0.19f, 1f));
        Assert.Equal(Vector3.Zero, PortalFunnel.Snap(Floor, new Vector3(0.3f, 0.5f, 0), down, 0.19f, 1f));
    }

    [Fact]
    public void GuardPushesABodyInTheHoleBackInFront()
    {
        Near(new Vector3(0, 0, 0.15f), PortalGuard.KeepInFront(Entry, Size, new Vector3(0, 0, -0.05f), 0.1f, 1f));
        Assert.Equal(Vector3.Zero, PortalGuard.KeepInFront(Entry, Size, new Vector3(0, 0, 0.2f), 0.1f, 1f));
        Assert.Equal(Vector3.Zero, PortalGuard.KeepInFront(Entry, Size, new Vector3(0, 0, -2f), 0.1f, 1f));
        Assert.Equal(Vector3.Zero, PortalGuard.KeepInFront(Entry, Size, new Vector3(1f, 0, -0.05f), 0.1f, 1f));
        Assert.False(PortalGuard.CanHold(Entry, Size, new Vector3(0, 0, -2f), 0.1f, 1f));
        // Only a deliberate move into the plane, while not gripping, counts as a return.
        Assert.False(PortalGuard.IgnoreReturn(false, Entry, new Vector3(0, 0, -3f), 1f));
        Assert.True(PortalGuard.IgnoreReturn(false, Entry, new Vector3(0, 0, -0.5f), 1f));
        Assert.True(PortalGuard.IgnoreReturn(true, Entry, new Vector3(0, 0, -3f), 1f));
    }
}
