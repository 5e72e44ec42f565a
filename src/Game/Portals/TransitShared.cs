using System;
using System.Collections.Generic;
using PortalGun.Core;
using PortalGun.Game.Audio;
using UnityEngine;

namespace PortalGun.Game.Portals;

/// <summary>A surface struck by a ray — the raw material for placing a portal on it.</summary>
public readonly struct SurfaceHit
{
    public readonly Vector3 Point;
    public readonly Vector3 Normal;
    public readonly float Distance;
    public readonly Collider Collider;

    public SurfaceHit(Vector3 point, Vector3 normal, float distance, Collider collider)
    {
        Point = point;
        Normal = normal;
        Distance = distance;
        Collider = collider;
    }

    public static SurfaceHit From(RaycastHit h) => new(h.point, h.normal, h.distance, h.collider);
}

/// <summary>Code shared by the rigidbody transit (PropTransit) and the player-entity transit
/// (PortalTransit): the same wanted-set collider ignores and the same cross-level reparenting.</summary>
internal static class TransitShared
{
    /// <summary>Makes the colliders ignore exactly the desired hosts, waking the body whenever
    /// a new ignore starts, and restores ignores that are no longer wanted.</summary>
    public static void ApplyIgnores(Collider[] cols, HashSet<Collider> ignored, HashSet<Collider> desired, Rigidbody wake)
    {
        // Wanted-set driven: never bulk-restored, otherwise switching zones leaves a solid
        // collider for one frame.
        foreach (var col in desired)
            if (ignored.Add(col))
            {
                // New ignores are applied before stale ones are restored, so the body never gets a
                // frame with neither set active.
                SetIgnore(cols, col, true);
                // Woken so a body at rest on the host picks up the new ignore.
                if (wake != null) wake.WakeUp();
            }
        // Stale hosts are collected first because the set cannot change while it is enumerated;
        // destroyed hosts count as stale and are only dropped.
        List<Collider> stale = null;
        foreach (var col in ignored)
            if (col == null || !desired.Contains(col)) (stale ??= new List<Collider>()).Add(col);
        if (stale == null) return;
        foreach (var col in stale)
        {
            ignored.Remove(col);
            if (col != null) SetIgnore(cols, col, false);
        }
    }

    public static void SetIgnore(Collider[] cols, Collider host, bool ignore)
    {
        foreach (var c in cols) if (c != null) Physics.IgnoreCollision(c, host, ignore);
    }

    public static void RestoreAll(Collider[] cols, HashSet<Collider> ignored)
    {
        foreach (var host in ignored) if (host != null) SetIgnore(cols, host, false);
        ignored.Clear();
    }

    /// <summary>Cross-level transit moves the body under the exit level's parent root.
    /// Returns a description for the log.</summary>
    public static string ReparentToExitLevel(Transform tf, PortalView exitView)
    {
        var src = tf.GetComponentInParent<M_Level>();
        var dst = exitView != null ? exitView.GetComponentInParent<M_Level>() : null;
        // No reparenting when either level is not found or both are the same.
        if (src == null || dst == null || src == dst) return "unchanged";
        tf.SetParent(dst.GetParentRoot(), worldPositionStays: true);
        return $"{src.name} -> {dst.name}";
    }
}
