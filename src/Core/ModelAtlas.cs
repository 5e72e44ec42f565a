using System;
using System.Numerics;

namespace PortalGun.Core;

/// <summary>
/// Pixel layout of a capture's colour atlas: one square texture holding packed palette blocks at
/// the top, one colour per block, and a gradient area filling the rest below them. Pure layout —
/// the Unity layer decides format, alpha and mipmaps.
/// </summary>
public sealed class ModelAtlas
{
    /// <summary>Edge length of the atlas texture, in pixels.</summary>
    public readonly int Size;
    /// <summary>Edge length of one palette block — one colour.</summary>
    public readonly int Block;
    /// <summary>Distinct palette colours the atlas holds.</summary>
    public readonly int PaletteCount;
    /// <summary>Block rows the palette occupies.</summary>
    public readonly int PaletteRows;

    /// <summary>Size must be a positive multiple of the block size, and the palette must leave at
    /// least one block row for the gradient area.</summary>
    public ModelAtlas(int size, int paletteCount, int block = 8)
    {
        // Blocks must tile the edge exactly.
        if (size <= 0 || block <= 0 || size % block != 0) throw new ArgumentException("bad atlas size");
        Size = size;
        Block = block;
        PaletteCount = paletteCount;
        int perRow = size / block;
        // Ceiling division, with at least one row reserved even when there are no colours.
        // Example: size 64 and block 8 give 8 per row, so 20 colours take 3 rows.
        PaletteRows = Math.Max(1, (paletteCount + perRow - 1) / perRow);
        // At least one block row must remain for the gradient. A 64 atlas with block 8 allows 7
        // palette rows, i.e. 56 colours.
        if (PaletteRows >= size / block) throw new ArgumentException("palette too large for atlas");
    }

    /// <summary>The top-left pixel of palette block <paramref name="i"/>. Blocks flow left to right,
    /// then down.</summary>
    public (int x, int y) PaletteOrigin(int i)
    {
        int perRow = Size / Block;
        // Example: i 10 with 8 per row gives (16, 8).
        return (i % perRow * Block, i / perRow * Block);
    }

    /// <summary>Normalized UV sample centre of palette block <paramref name="i"/>.</summary>
    public Vector2 PaletteUv(int i)
    {
        var (x, y) = PaletteOrigin(i);
        // Samples the block's centre, half a block from any neighbour. Example: block 0 of a 64
        // atlas with block 8 gives (0.0625, 0.0625).
        return new Vector2((x + Block * 0.5f) / Size, (y + Block * 0.5f) / Size);
    }

    /// <summary>The gradient area: full width, from directly under the palette rows to the bottom
    /// edge of the atlas.</summary>
    public (int x, int y, int w, int h) GradientRect => (0, PaletteRows * Block, Size, Size - PaletteRows * Block);

    /// <summary>Map a normalized gradient position <paramref name="uv"/> (each component clamped to
    /// 0..1) to the UV of the pixel centre it lands on inside the gradient rect.</summary>
    public Vector2 GradientUv(Vector2 uv)
    {
        var (x, y, w, h) = GradientRect;
        float u = Math.Min(1f, Math.Max(0f, uv.X));
        float v = Math.Min(1f, Math.Max(0f, uv.Y));
        // u 0 lands on the first pixel centre and u 1 on the last. Example: with width 64, u 1
        // gives 63.5, i.e. UV 63.5/64.
        float px = x + 0.5f + u * (w - 1);
        float py = y + 0.5f + v * (h - 1);
        return new Vector2(px / Size, py / Size);
    }
}
