// Which copy of a returning projectile the player looks at, and holding that choice steady. No Unity.
using System.Numerics;

namespace PortalGun.Core;

public static class ReturnView
{
    // m maps the player's side to the projectile's side, so the copy the player sees is the projectile carried back
    // through m's inverse. Returns the cosine between camFwd and the direction to that copy.
    public static float LookDot(GripMapping m, Vector3 camPos, Vector3 camFwd, Vector3 projPos)
    {
        var to = m.Inverse().TransformPoint(projPos) - camPos;
        float len = to.Length();
        // A copy at the camera counts as looked straight at.
        return len < 1e-5f ? 1f : Vector3.Dot(camFwd, to / len);
    }

    // The copy of projPos seen through entry, its image via PortalTransform(exit, entry), is visible from camPos
    // through entry's rectangle grown by `margin`.
    public static bool ThroughVisible(PortalFrame entry, PortalFrame exit, PortalSize entrySize, Vector3 camPos,
        Vector3 projPos, float margin) =>
        PortalSight.TryPath(entry, exit, entrySize, camPos, projPos, -margin, out _);
}

/// <summary>
/// The held copy choice with hysteresis: a well looked-at copy takes over, else the stored one, but only once the
/// new choice has stood for <see cref="Dwell"/> seconds and the held copy is looked at clearly less.
/// </summary>
public sealed class ViewHold
{
    // As for the rebar: a copy looked at this directly takes over from the stored one.
    public const float Aligned = 0.95f;
    public const float Dwell = 0.25f;
    // The held copy stays while its look dot is within this of the best.
    public const float Margin = 0.02f;

    public GripMapping Cur { get; private set; }
    public bool HasCur { get; private set; }
    GripMapping _next;
    float _waited;

    public void Reset() { HasCur = false; _waited = 0f; }

    public void Set(GripMapping m) { Cur = m; HasCur = true; _waited = 0f; }

    public GripMapping Step(GripMapping stored, GripMapping best, float bestDot, float curDot, float dt)
    {
        var want = bestDot > Aligned ? best : stored;
        // Nothing held yet: the first choice is taken at once.
        if (!HasCur) { Set(want); return Cur; }
        if (want.Matches(Cur) || curDot >= bestDot - Margin) { _waited = 0f; return Cur; }
        // A different challenger restarts the wait.
        if (_waited > 0f && !want.Matches(_next)) _waited = 0f;
        _next = want;
        _waited += dt;
        if (_waited >= Dwell) Set(want);
        return Cur;
    }
}
