/*
 * Checks the pure asset code in PortalGun.Core on small hand-built inputs whose results can be
 * worked out by hand. It covers geometry that is cut and parsed, pixel layouts and masks, and
 * decoded sound. Each test compares exact numbers, or numbers within a small tolerance.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using PortalGun.Core;
using Xunit;

namespace WhiteKnuckle.Tests.Core;

public class AssetTests
{
    [Fact]
    public void SlicerSplitsATriangleAcrossThePlaneAndLerpsItsAttributes()
    {
        var src = new SliceSource
        {
            Positions = new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(2, 0, 0) },
            Uv0 = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 0) },
            Submeshes = new[] { new[] { 0, 1, 2 }, new[] { 1, 3, 2 } },
        };
        var front = new SliceOutput();
        var back = new SliceOutput();
        // The plane is x = 0 with normal +X. In submesh 0, vertex 0 at x -1 is behind and vertices
        // 1 and 2 at x 1 are in front; all of submesh 1 is in front.
        new MeshSlicer().Split(src, Vector3.UnitX, 0f, front, back);
        // Submesh 0 is cut: a quad in front, the lone corner behind; submesh 1 lies wholly in front.
        Assert.Equal(2, front.Submeshes[0].Count / 3);
        Assert.Equal(3, front.Submeshes[1].Count);
        Assert.Equal(1, back.TriangleCount);
        Assert.Empty(back.Submeshes[1]);
        // The small tolerance lets the cut vertices at exactly x 0 count on both sides.
        Assert.All(front.Positions, p => Assert.True(p.X >= -1e-6f));
        Assert.All(back.Positions, p => Assert.True(p.X <= 1e-6f));
        Assert.Equal(back.Positions.Count, back.Uv0.Count);
        // The cut on edge 0–1 sits at its middle, with the middle UV.
        int cut = back.Positions.FindIndex(p => p == Vector3.Zero);
        // FindIndex uses exact equality, which holds because the point halfway between x -1 and 1
        // is exactly 0.
        Assert.Equal(new Vector2(0.5f, 0), back.Uv0[cut]);
    }

    [Fact]
    public void ObjAndMtlParseFacesMaterialsAndTextures()
    {
        var mesh = ObjMesh.Parse("# gun\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\n" +
                                 "o Grabber\nusemtl Shell Mat\nf 1/1 2/2 3/3 4\ng glow\nf -1 -2 -3\n");
        // The quad splits into two triangles and the negative-index face adds one, three in all.
        // Positions and Uvs hold one entry per triangle corner, so entry 2 is the first triangle's
        // third corner, vertex 3.
        Assert.Equal(3, mesh.TriangleCount);
        Assert.Equal(new Vector3(1, 1, 0), mesh.Positions[2]);
        Assert.Equal(new Vector2(1, 1), mesh.Uvs[2]);
        Assert.Equal(Vector2.Zero, mesh.Uvs[5]);                 // corner 4 has no UV
        Assert.Equal(new Vector3(0, 1, 0), mesh.Positions[6]);   // -1 is the last vertex
        // Material and object names keep their spaces, and the g line changes neither.
        Assert.All(mesh.Materials, m => Assert.Equal("Shell Mat", m));
        Assert.All(mesh.Objects, o => Assert.Equal("Grabber", o));
        // A face that names vertices 2 and 3 when only one vertex exists is rejected.
        Assert.Throws<FormatException>(() => ObjMesh.Parse("v 0 0 0\nf 1 2 3\n"));

        // A Kd line before any newmtl belongs to no material and is dropped. map_Kd options are
        // skipped so the file name remains. A material with no Kd gets (1, 1, 1) and no texture.
        var mtl = ObjMesh.ParseMtl("Kd 9 9 9\nnewmtl Shell Mat\nKd 0.5 0.25 1\nmap_Kd -s 1 1 1 gun.png\nnewmtl glow\n");
        Assert.Equal(new Vector3(0.5f, 0.25f, 1f), mtl["Shell Mat"].Kd);
        Assert.Equal("gun.png", mtl["Shell Mat"].MapKd);
        Assert.Equal(Vector3.One, mtl["glow"].Kd);
        Assert.Null(mtl["glow"].MapKd);
    }

    [Fact]
    public void AtlasLaysOutPaletteBlocksAboveTheGradient()
    {
        // A 64-pixel atlas with 20 palette colours in 8-pixel blocks fits 8 blocks per row, so it
        // needs 3 rows. Colour 10 is row 1, column 2, at (16, 8). UVs point at block centres: 4
        // over 64 for colour 0.
        var a = new ModelAtlas(64, 20, 8);
        Assert.Equal(3, a.PaletteRows);
        Assert.Equal((16, 8), a.PaletteOrigin(10));
        Assert.Equal(new Vector2(0.0625f, 0.0625f), a.PaletteUv(0));
        // The gradient takes the rows after the 24 palette pixel rows: from y 24, 40 high. Its UVs
        // are clamped to texel centres, so x 2 gives 63.5 over 64 and y -1 gives 24.5 over 64.
        Assert.Equal((0, 24, 64, 40), a.GradientRect);
        Assert.Equal(new Vector2(63.5f / 64f, 24.5f / 64f), a.GradientUv(new Vector2(2f, -1f)));
        // 57 colours would need 8 rows, all 64 pixels, and 60 is not a multiple of the 8-pixel
        // block; both are rejected.
        Assert.Throws<ArgumentException>(() => new ModelAtlas(64, 57, 8));
        Assert.Throws<ArgumentException>(() => new ModelAtlas(60, 4, 8));
    }

    [Fact]
    public void IndicatorRasterCoversTheArcOrItsOutline()
    {
        // SideAngles gives one side's sector as start and end angles. The same sector is
        // rasterized filled and as an outline, into 128 × 128 maps of coverage values.
        IndicatorRaster.SideAngles(false, out float s, out float e);
        var filled = IndicatorRaster.Compose(true, 128, s, e);
        var outline = IndicatorRaster.Compose(false, 128, s, e);
        // Maps are row-major: pixel (x, y) is at y × 128 + x.
        float At(float[] m, int x, int y) => m[y * 128 + x];
        // Right side, mid-ring (r ≈ 56.5) and near the outer rim (r ≈ 60.5); nothing at the centre or on the left.
        Assert.Equal(1f, At(filled, 120, 64));
        Assert.Equal(0f, At(outline, 120, 64));
        // At the rim the outline is partly covered, 0.75 to two decimals, while mid-ring it is
        // empty.
        Assert.Equal(0.75f, At(outline, 124, 64), 2);
        Assert.Equal(0f, At(filled, 64, 64));
        Assert.Equal(0f, At(filled, 7, 64));
        // Past the sector's edge (straight down) the arc is empty.
        Assert.Equal(0f, At(filled, 64, 120));
    }

    [Fact]
    public void BackgroundKeyClearsWhiteReachableFromTheBorderOnly()
    {
        // 5×5 white with a dark ring round a white centre.
        var rgba = Enumerable.Repeat((byte)255, 5 * 5 * 4).ToArray();
        // Only the red channel of the eight ring pixels is set to 10; every other byte stays 255.
        for (int y = 1; y <= 3; y++)
            for (int x = 1; x <= 3; x++)
                if (x != 2 || y != 2) rgba[(y * 5 + x) * 4] = 10;
        // Of 25 pixels, 8 are ring and 1 is enclosed, so 16 white pixels connect to the border.
        // Each gets alpha 0, and the count is returned.
        Assert.Equal(16, BackgroundKey.KeyOutWhite(rgba, 5, 5));
        Assert.Equal(0, rgba[3]);
        Assert.Equal(255, rgba[0]);                       // RGB kept
        Assert.Equal(255, rgba[(2 * 5 + 2) * 4 + 3]);     // enclosed white survives
        Assert.Equal(255, rgba[(1 * 5 + 1) * 4 + 3]);
        // Already transparent somewhere: authored alpha, left alone.
        Assert.Equal(0, BackgroundKey.KeyOutWhite(rgba, 5, 5));
    }

    [Fact]
    public void WavReaderDecodesPcmPastOtherChunks()
    {
        // The u8 literals write the chunk tags as raw bytes.
        var w = new BinaryWriter(new MemoryStream());
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        // PCM format 1, 2 channels, 22050 Hz, 88200 bytes a second (22050 × 4), 4-byte frames, 16
        // bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(22050); w.Write(88200);
        w.Write((short)4); w.Write((short)16);
        w.Write("LIST"u8); w.Write(3); w.Write(new byte[4]);   // odd length plus its pad byte
        // The data chunk holds 8 bytes: four 16-bit samples, so two frames of two channels.
        w.Write("data"u8); w.Write(8); w.Write((short)16384); w.Write((short)-32768); w.Write((short)0); w.Write((short)32767);
        var bytes = ((MemoryStream)w.BaseStream).ToArray();
        Assert.True(WavReader.TryParse(bytes, out var wav, out _));
        Assert.Equal((2, 2, 22050), (wav.FrameCount, wav.Channels, wav.SampleRate));
        // Samples are divided by 32768: 16384 gives 0.5, -32768 gives -1, and 32767 stays just
        // under 1.
        Assert.Equal(new[] { 0.5f, -1f, 0f, 32767 / 32768f }, wav.Samples);
        // A buffer without the RIFF and WAVE tags fails, and the reason comes back in why.
        Assert.False(WavReader.TryParse(new byte[16], out _, out string why));
        Assert.NotNull(why);
    }
}
