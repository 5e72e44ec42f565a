namespace PortalGun.Core;

/// <summary>
/// Alpha for experience-model textures — flat RGB exports with no usable alpha.
/// </summary>
public static class BackgroundKey
{
    /// <summary>
    /// Clears every pixel reachable from the border through pixels whose RGB are all at or above
    /// <paramref name="threshold"/>. An interior pixel that happens to be white survives as long as
    /// its neighbourhood is not — which is why this is a flood fill and not a per-pixel test.
    /// Preserves RGB; touches nothing already carrying alpha, so a texture with real transparency is
    /// returned unchanged. Returns the number of pixels cleared.
    /// </summary>
    public static int KeyOutWhite(byte[] rgba, int width, int height, int threshold = 250)
    {
        // Null, non-positive sizes or a buffer shorter than width·height·4 bytes return 0 without
        // touching anything.
        if (rgba == null || width <= 0 || height <= 0 || rgba.Length < width * height * 4) return 0;

        int total = width * height;
        // An asset with any transparency at all is authored with alpha; leave it alone.
        for (int i = 0; i < total; i++) if (rgba[i * 4 + 3] < 255) return 0;

        bool[] seen = new bool[total];
        // Each pixel is pushed at most once because seen is set on push, so total slots always
        // suffice.
        int[] stack = new int[total];
        int sp = 0;
        void Push(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int idx = y * width + x;
            if (seen[idx]) return;
            int o = idx * 4;
            if (rgba[o] < threshold || rgba[o + 1] < threshold || rgba[o + 2] < threshold) return;
            seen[idx] = true;
            stack[sp++] = idx;
        }

        int cleared = 0;
        // Corner pixels are offered twice; the seen check drops the repeat.
        for (int x = 0; x < width; x++) { Push(x, 0); Push(x, height - 1); }
        for (int y = 0; y < height; y++) { Push(0, y); Push(width - 1, y); }
        while (sp > 0)
        {
            int idx = stack[--sp];
            // Only alpha is zeroed; RGB stays as it was.
            rgba[idx * 4 + 3] = 0;
            cleared++;
            int x = idx % width, y = idx / width;
            Push(x - 1, y); Push(x + 1, y); Push(x, y - 1); Push(x, y + 1);
        }
        return cleared;
    }

    /// <summary>Mirrors a texture left-right in place.</summary>
    public static void FlipX(byte[] rgba, int width, int height)
    {
        if (rgba == null || width <= 1 || height <= 0 || rgba.Length < width * height * 4) return;
        for (int y = 0; y < height; y++)
        {
            int rowStart = y * width * 4;
            // Stops when l meets r, so the middle column of an odd width stays in place.
            for (int l = 0, r = width - 1; l < r; l++, r--)
            {
                int a = rowStart + l * 4, b = rowStart + r * 4;
                for (int k = 0; k < 4; k++) { (rgba[a + k], rgba[b + k]) = (rgba[b + k], rgba[a + k]); }
            }
        }
    }
}
