namespace PortalGun.Game;

using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

// GameDebug.Path turns a transform into its scene path, and MaskNames turns a LayerMask into "Default,ENV,...",
// so every log names the objects it is about.
internal static class GameDebug
{
    public static string Path(Transform t)
    {
        if (t == null)
        {
            return "<null>";
        }

        StringBuilder sb = new StringBuilder(t.name);

        Transform p = t.parent;
        while (p != null)
        {
            // Each ancestor is prepended, so the path reads root first, e.g. "Level/Wall/Panel".
            sb.Insert(0, p.name + "/");
            p = p.parent;
        }

        return sb.ToString();
    }

    public static string MaskNames(int mask)
    {
        List<string> names = new List<string>();

        // All 32 bits are tested. Layer 31 makes the int mask negative, but 1 << 31 still isolates
        // that bit.
        for (int i = 0; i < 32; i++)
        {
            if ((mask & (1 << i)) == 0)
            {
                continue;
            }

            string n = LayerMask.LayerToName(i);
            // Unnamed layers print as their index. For example, mask 0b1001 with layer 3 unnamed
            // gives "Default,3".
            names.Add(string.IsNullOrEmpty(n) ? i.ToString() : n);
        }

        // A zero mask yields "(none)" rather than an empty string.
        return names.Count == 0 ? "(none)" : string.Join(",", names);
    }
}

// Leaderboard score submission is switched off for the run. WK_Leaderboard_Core exposes the switch as a
// public static, so no Harmony patch is needed.
internal static class LeaderboardGuard
{
    public static void Apply(ManualLogSource log)
    {
        try
        {
            // When leaderboards are already off, nothing is written or logged, so repeated calls
            // stay quiet.
            if (CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards)
            {
                return;
            }

            // A failure here is logged and never thrown to the caller.
            CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            (log ?? Plugin.Log)?.LogInfo("Leaderboards disabled (disableLeaderboards = true).");
        }
        catch (System.Exception e)
        {
            (log ?? Plugin.Log)?.LogError("LeaderboardGuard failed: " + e);
        }
    }
}
