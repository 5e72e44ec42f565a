using System;
using System.Collections.Generic;

namespace PortalGun.Core;

/// <summary>
/// Bookkeeping for the experience-portal's own guard surface: one slot holding the surface keys an
/// exit placement added its guard over, recorded against that exit's index. The guard only holds
/// for THAT exit; the predicate just asks whether a key is still mapped.
/// </summary>
public sealed class GuardTracker<TKey>
{
    private readonly List<TKey> _keys = new List<TKey>();
    private int _portal = -1;

    public int Portal => _portal;
    public void Clear() { _portal = -1; _keys.Clear(); }

    /// <summary>Note an exit's placement: <paramref name="keys"/> are the surface keys this
    /// placement added its guard over.</summary>
    public void Note(int exitIndex, IEnumerable<TKey> keys)
    {
        // Each call replaces the previous set, so only the latest exit is tracked.
        _keys.Clear();
        _keys.AddRange(keys);
        // An empty key set leaves no exit guarded.
        _portal = _keys.Count == 0 ? -1 : exitIndex;
    }

    /// <summary>True exactly when the guard still holds for exit <paramref name="i"/>: the tracker
    /// was last noted for that same exit AND one of its keys is still mapped. When no key is mapped
    /// any more it clears itself and returns false.</summary>
    public bool IsGuarded(int i, Func<TKey, bool> stillMapped)
    {
        if (_portal < 0 || i != _portal) return false;
        foreach (TKey key in _keys) if (stillMapped(key)) return true;
        // Once cleared, the same exit reads false on every later call until Note runs again.
        Clear();
        return false;
    }
}
