// Pure maths for portal placement. Takes a probe delegate; Unity types live only in the delegate.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PortalGun.Core;

public static class PlacementSolver
{
    private enum Fail
    {
        None, NoSurface, NotFlat, Obstructed, TooSmall, Overlap
    }

    // probe: cast from a point outside the surface in direction dir, return what is found and at what distance.
    //   Every sample is probed from probeHeight above the frame, straight back along -Forward.
    public static PlacementResult Solve(PortalFrame frame, PortalSize size, PlacementSettings s,
        Func<Vector3, Vector3, ProbeResult> probe,
        Func<PortalFrame, Vector2, float, bool>? isClear = null, Func<PortalFrame, bool>? accept = null)
    {
        // Half-extents of the probed area: the hole shrunk by EdgeInset on every side. Clamped at
        // zero, so a portal no wider than twice the inset is probed along its centre line only.
        float hw = MathF.Max(0f, size.Width * 0.5f - s.EdgeInset);
        float hh = MathF.Max(0f, size.Height * 0.5f - s.EdgeInset);

        // grid centred on the hole so it is symmetric in x and y; an odd count puts a sample at local (0,0)
        int nx = OddCount(2f * hw, s.ProbeSpacing), ny = OddCount(2f * hh, s.ProbeSpacing);
        var samples = new List<Vector2>(nx * ny);
        for (int iy = 0; iy < ny; iy++)
            for (int ix = 0; ix < nx; ix++)
                samples.Add(new Vector2(nx == 1 ? 0f : -hw + 2f * hw * ix / (nx - 1),
                                        ny == 1 ? 0f : -hh + 2f * hh * iy / (ny - 1)));
        // After this sort the samples run from the outside in. List.Sort is unstable, so samples
        // at equal distance have no fixed order.
        samples.Sort((a, b) => b.LengthSquared().CompareTo(a.LengthSquared()));
        // Odd counts on both axes always produce a sample at (0,0). The 1e-10 tolerance absorbs
        // the rounding in the grid formula.
        int centre = samples.FindIndex(v => v.LengthSquared() < 1e-10f);
        Vector2 c = samples[centre];
        samples.RemoveAt(centre);
        samples.Insert(0, c);                           // centre first: cheapest early-out on "no surface"

        // A hit normal is too steep when its dot with Forward falls below this. For example,
        // MaxAngleDeg 10 gives cosMax ≈ 0.985.
        float cosMax = MathF.Cos(s.MaxAngleDeg * MathF.PI / 180f);
        int probes = 0;

        // Tests one candidate frame, checking every sample, then isClear, then accept. probes
        // keeps counting across all candidates.
        Fail Check(PortalFrame candidate)               // forward is the surface's outward normal
        {
            for (int i = 0; i < samples.Count; i++)     // stops at the first failing sample
            {
                Vector3 o = candidate.ToWorld(samples[i]) + candidate.Forward * s.ProbeHeight;
                var r = probe(o, -candidate.Forward);
                probes++;
                // A miss on the centre sample means there is no surface at all. A miss on any
                // later sample means the surface ends inside the portal.
                if (!r.Hit) return i == 0 ? Fail.NoSurface : Fail.TooSmall;
                // The hit is nearer than the surface should be, so something stands in front of
                // it.
                if (r.Distance < s.ProbeHeight - s.DepthTolerance) return Fail.Obstructed;
                // The hit is farther than expected (a step or recess), or the hit normal tilts
                // past MaxAngleDeg.
                if (r.Distance > s.ProbeHeight + s.DepthTolerance ||
                    Vector3.Dot(r.Normal, candidate.Forward) < cosMax)
                    return Fail.NotFlat;
            }
            if (isClear != null && !isClear(candidate, new Vector2(hw, hh), s.ProbeHeight)) return Fail.Obstructed;
            if (accept != null && !accept(candidate)) return Fail.Overlap;   // physics overlap: past the casts, rare, so last
            return Fail.None;
        }

        // nudge budget is a fraction of the portal's half-size, walked in NudgeStep steps
        int mx = (int)MathF.Floor(size.Width * 0.5f * s.NudgeFraction / s.NudgeStep + 1e-4f);
        int my = (int)MathF.Floor(size.Height * 0.5f * s.NudgeFraction / s.NudgeStep + 1e-4f);
        var offsets = new List<(int x, int y)>((2 * mx + 1) * (2 * my + 1));
        for (int j = -my; j <= my; j++)
            for (int i = -mx; i <= mx; i++) offsets.Add((i, j));
        // (0,0) has the only zero length, so offsets[0] is always the unshifted frame. The loop
        // below relies on that.
        offsets.Sort((a, b) => {                        // shortest shift first, horizontal before vertical
            int d = (a.x * a.x + a.y * a.y).CompareTo(b.x * b.x + b.y * b.y);
            if (d != 0) return d;
            d = Math.Abs(a.y).CompareTo(Math.Abs(b.y));
            return d != 0 ? d : a.y == b.y ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y);
        });

        // The reported failure is the unshifted frame's. Failures at shifted positions only decide
        // whether a nudge succeeds.
        Fail unshiftedFailure = Fail.None;
        for (int k = 0; k < offsets.Count; k++)
        {
            float dx = offsets[k].x * s.NudgeStep, dy = offsets[k].y * s.NudgeStep;
            var candidate = k == 0 ? frame : frame.WithPosition(frame.Position + frame.Right * dx + frame.Up * dy);
            var fail = Check(candidate);
            if (k == 0)
            {
                unshiftedFailure = fail;
                if (fail == Fail.NoSurface) break;      // no surface at the centre: a shift cannot help
            }
            // The last value is the nudge distance in world units, for example (3,4) steps of 0.1
            // gives 0.5.
            if (fail == Fail.None) return new PlacementResult(PlacementStatus.Ok, candidate, probes, MathF.Sqrt(dx * dx + dy * dy));
        }
        // Fail.None cannot reach here. TooSmall is also the fallback for any value not listed.
        var status = unshiftedFailure switch
        {
            Fail.NoSurface => PlacementStatus.NoSurface,
            Fail.NotFlat => PlacementStatus.NotFlat,
            Fail.Obstructed => PlacementStatus.Obstructed,
            Fail.Overlap => PlacementStatus.Overlap,
            _ => PlacementStatus.TooSmall
        };
        // On failure the original frame comes back with zero shift, and probes counts the casts of
        // every candidate tried.
        return new PlacementResult(status, frame, probes, 0f);
    }

    private static int OddCount(float extent, float spacing)
    {
        // Example: extent 1.0 at spacing 0.3 gives ceil(3.33)+1 = 5. The -1e-4 stops an exact
        // multiple from gaining a sample. The spacing floor avoids division by zero, and extent 0
        // yields 1.
        int n = (int)MathF.Ceiling(extent / MathF.Max(spacing, 0.001f) - 1e-4f) + 1;
        n = Math.Max(n, 1);
        return n % 2 == 0 ? n + 1 : n;
    }
}
