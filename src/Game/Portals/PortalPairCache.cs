using PortalGun.Core;
using UnityEngine;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Per-frame snapshot of both portals. Systems that react to a portal being crossed
    /// should read this instead of calling <see cref="PortalManager.TryGet"/> themselves.
    /// </summary>
    internal static class PortalPairCache
    {
        /// <summary>
        /// -1 never matches a real frameCount, so the first call always refreshes.
        /// </summary>
        private static int _frame = -1;
        private static bool _fixed;

        public static bool HasA;
        public static bool HasB;
        public static PortalView ViewA;
        public static PortalView ViewB;
        public static PortalFrame FrameA;
        public static PortalFrame FrameB;

        public static PortalSize SizeA;
        public static PortalSize SizeB;

        public static bool Both => HasA && HasB;

        public static void Refresh()
        {
            int f = UnityEngine.Time.frameCount;
            // Invalidate on the fixed/update boundary, not just once per rendered frame.
            bool fixedNow = UnityEngine.Time.inFixedTimeStep;
            // FixedUpdate and Update can share a frameCount, so a switch between them forces a
            // re-read even within one frame.
            if (f == _frame && fixedNow == _fixed) return;
            _frame = f;
            _fixed = fixedNow;

            // Frames come from the live views rather than the stored slots.
            HasA = PortalManager.TryGet(PortalId.A, out _, out SizeA, out ViewA) && ViewA != null;
            HasB = PortalManager.TryGet(PortalId.B, out _, out SizeB, out ViewB) && ViewB != null;
            // The frame of an absent portal is default and must not be read unless HasA or HasB is
            // set.
            FrameA = HasA ? ViewA.LiveFrame() : default;
            FrameB = HasB ? ViewB.LiveFrame() : default;
        }
    }
}
