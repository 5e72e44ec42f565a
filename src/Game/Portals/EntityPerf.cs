/*
 * Gathers debug timing while Enabled is set. Callers bracket work with Begin and End for one Sys
 * slot, or call Count to tally calls without timing. ProjectileSeen counts distinct projectile
 * objects by type. Flush records one frame's delta time and GC counts on every call, so calling it
 * more than once a frame would count frames twice. Once per real-time second it logs a frame
 * summary, per-system totals and projectile counts, then resets them. All state is static and is
 * not synchronised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortalGun.Game.Portals;

// Debug-only per-system timing, logged once a second. Near-free when off.
internal static class EntityPerf
{
    /// <summary>
    /// Entries from ProjCheck onward go on the ProjPerf line and earlier ones on the EntityPerf
    /// line, so order matters. Count sizes the arrays and is not a system.
    /// </summary>
    public enum Sys
    {
        TransitFixed, TransitLate, Sight, Acquire, HoleCast,
        ImageRead, PluginUpdate, PluginLate, PropDraw, PortalRender, ScreenUV,
        ProjCheck, ProjSphere, ProjReturn, ProjRead,
        Aim, Hitscan, Turret, Melee, Piton, Grapple, Sound, SoundScan, SoundFilter, SoundHear, Lights,
        Count
    }

    private const int FirstProj = (int)Sys.ProjCheck;

    public static bool Enabled;
    /// <summary>
    /// Real time of the last per-second summary.
    /// </summary>
    private static float _last;

    private static readonly long[] Ticks = new long[(int)Sys.Count];
    private static readonly int[] Calls = new int[(int)Sys.Count];

    // Per-frame cost: frame times, GC counters and per-system worst single measurement, summarised once a second.
    private const int MaxFrames = 1024;
    private static readonly float[] FrameDt = new float[MaxFrames];
    private static readonly float[] FrameSorted = new float[MaxFrames];
    private static int _frameN, _frameTotal;
    private static double _frameSum;
    private static float _frameMax;
    private static readonly long[] MaxTicks = new long[(int)Sys.Count];
    private static float _ema;
    private static long _modFrameTicks;
    private static int _g0, _g1, _g2, _fg0, _fg1;
    private static bool _gcInit;
    private static int _spikeLines;

    private static readonly HashSet<int> SeenIds = new();
    private static readonly Dictionary<Type, int> TypeCounts = new();

    /// <summary>
    /// Returns 0 while disabled, so the timestamp call is skipped.
    /// </summary>
    public static long Begin() => Enabled ? Stopwatch.GetTimestamp() : 0;

    public static void End(Sys s, long t0)
    {
        if (!Enabled)
        {
            return;
        }

        // Each measurement adds to the per-second total, the call count, the per-second worst
        // single value, and the mod time for the current frame that SampleFrame reports and
        // clears.
        var dt = Stopwatch.GetTimestamp() - t0;
        Ticks[(int)s] += dt;
        Calls[(int)s]++;
        if (dt > MaxTicks[(int)s])
        {
            MaxTicks[(int)s] = dt;
        }
        _modFrameTicks += dt;
    }

    /// <summary>
    /// Counts a call with no time, so its slot shows 0.00ms/N.
    /// </summary>
    public static void Count(Sys s)
    {
        if (Enabled)
        {
            Calls[(int)s]++;
        }
    }

    public static void ProjectileSeen(UnityEngine.Object p)
    {
        if (!Enabled || p == null)
        {
            return;
        }

        // Instance IDs reset each second in Flush, so a projectile counts once per second however
        // often it is reported.
        if (!SeenIds.Add(p.GetInstanceID()))
        {
            return;
        }

        var type = p.GetType();
        TypeCounts.TryGetValue(type, out var n);
        TypeCounts[type] = n + 1;
    }

    public static void Flush(ManualLogSource log)
    {
        if (!Enabled)
        {
            return;
        }

        var toMs = 1000.0 / Stopwatch.Frequency;
        SampleFrame(log, toMs);
        var now = Time.realtimeSinceStartup;
        // Frame sampling above runs on every call; everything below runs at most once per second.
        if (now - _last < 1f)
        {
            return;
        }

        _last = now;

        LogFramePerf(log, toMs);

        var entity = new StringBuilder("EntityPerf/s:");
        var proj = new StringBuilder("ProjPerf/s:");
        for (var i = 0; i < (int)Sys.Count; i++)
        {
            (i < FirstProj ? entity : proj).Append($" {(Sys)i}={Ticks[i] * toMs:F2}ms/{Calls[i]}");
            Ticks[i] = 0;
            Calls[i] = 0;
        }

        log.LogInfo(entity.ToString());

        var sorted = new List<KeyValuePair<Type, int>>(TypeCounts);
        // Sorted by count, descending; only the top five types are named.
        sorted.Sort((x, y) => y.Value.CompareTo(x.Value));
        proj.Append($" projectiles={SeenIds.Count} [");
        for (var i = 0; i < sorted.Count && i < 5; i++)
        {
            proj.Append(i > 0 ? ", " : "").Append(sorted[i].Key.Name).Append('=').Append(sorted[i].Value);
        }

        proj.Append(']');

        SeenIds.Clear();
        TypeCounts.Clear();
        log.LogInfo(proj.ToString());
    }

    private const int SpikeCap = 5;

    // Per-frame sampling: keeps an EMA of frame time, logs a few frames per second that take over twice the EMA
    // (with GC collections and time measured in the mod), and records frame times for the summary.
    private static void SampleFrame(ManualLogSource log, double toMs)
    {
        var dt = Time.unscaledDeltaTime;
        var g0 = GC.CollectionCount(0);
        var g1 = GC.CollectionCount(1);
        // The first call only sets baselines and seeds the EMA with this frame, because there is
        // nothing earlier to compare against.
        if (!_gcInit)
        {
            _gcInit = true;
            _g0 = g0;
            _g1 = g1;
            _g2 = GC.CollectionCount(2);
            _fg0 = g0;
            _fg1 = g1;
            _ema = dt;
            _modFrameTicks = 0;
            return;
        }

        var ms = dt * 1000f;
        var emaMs = _ema * 1000f;
        // A spike is over twice the EMA and over 20 ms, with at most 5 lines per second. For
        // example, with an EMA of 10 ms, a 25 ms frame logs but an 18 ms one does not.
        if (ms > 2f * emaMs && ms > 20f && _spikeLines < SpikeCap)
        {
            _spikeLines++;
            log.LogInfo($"FrameSpike: {ms:F2}ms (avg {emaMs:F2}ms) gc0=+{g0 - _fg0} gc1=+{g1 - _fg1} modFrame={_modFrameTicks * toMs:F2}ms");
        }
        // Per-frame GC baselines, so the next spike line shows collections from that frame alone.
        _fg0 = g0;
        _fg1 = g1;
        _modFrameTicks = 0;

        // EMA with weight 0.05, so one frame moves it 5% of the way toward the new value.
        _ema += (dt - _ema) * 0.05f;
        if (_frameN < MaxFrames)
        {
            FrameDt[_frameN++] = dt;
        }
        _frameTotal++;
        _frameSum += dt;
        if (dt > _frameMax)
        {
            _frameMax = dt;
        }
    }

    // Per-second frame summary: p99, count of frames above 2x the mean, worst frame, GC collections, heap size,
    // and the system with the largest single measurement this second.
    private static void LogFramePerf(ManualLogSource log, double toMs)
    {
        var n = _frameN;
        var p99 = 0f;
        if (n > 0)
        {
            Array.Copy(FrameDt, FrameSorted, n);
            Array.Sort(FrameSorted, 0, n);
            // For example, n = 100 gives index min(99, 99) = 99, the slowest frame, and n = 1000
            // gives index 990.
            p99 = FrameSorted[Math.Min(n - 1, (int)(n * 0.99))];
        }
        var avg = _frameTotal > 0 ? (float)(_frameSum / _frameTotal) : 0f;
        var spikes = 0;
        for (var i = 0; i < n; i++)
        {
            // Spikes here are judged against the second's mean rather than the EMA used for spike
            // lines.
            if (FrameDt[i] > 2f * avg)
            {
                spikes++;
            }
        }

        long worstTicks = 0;
        var worstSys = -1;
        for (var i = 0; i < MaxTicks.Length; i++)
        {
            if (MaxTicks[i] > worstTicks)
            {
                worstTicks = MaxTicks[i];
                worstSys = i;
            }
            // Clears each worst value while scanning, ready for the next second.
            MaxTicks[i] = 0;
        }

        var g0 = GC.CollectionCount(0);
        var g1 = GC.CollectionCount(1);
        var g2 = GC.CollectionCount(2);
        var heapMb = GC.GetTotalMemory(false) / (1024.0 * 1024.0);
        log.LogInfo($"FramePerf/s: frames={_frameTotal} avg={avg * 1000f:F2}ms p99={p99 * 1000f:F2}ms max={_frameMax * 1000f:F2}ms spikes(>2x avg)={spikes} gc0=+{g0 - _g0} gc1=+{g1 - _g1} gc2=+{g2 - _g2} heap={heapMb:F1}MB modMax={worstTicks * toMs:F2}ms@{(worstSys >= 0 ? ((Sys)worstSys).ToString() : "none")}");

        // GC counts become the baselines for the next second's deltas.
        _g0 = g0;
        _g1 = g1;
        _g2 = g2;
        _frameN = 0;
        _frameTotal = 0;
        _frameSum = 0;
        _frameMax = 0;
        _spikeLines = 0;
    }
}
