/*
 * Bakes the ground colour of a 448-metre square as 49 tiles, each 513 by 513 RGBA bytes, at eight
 * texels per metre plus a shared edge row. Each tile first samples BasinTerrainArt.Tint at its 65
 * by 65 whole-metre corners. It then blends those corners bilinearly per texel and passes the
 * result to Shade. Shade adds layered noise, pulls the colour toward gravel where BasinGroundPaint
 * reports gravel, and mixes in stones from the Cobble cell pattern. The cancellation token is
 * checked per tile, per anchor row and per pixel row.
 */
using System;
using System.Threading;

namespace Beyond.Core;

/// <summary>Baked deterministic receiver albedo for the changed Basin ground.</summary>
public static class BasinGroundAlbedo
{
    public const int TileSize = 64;
    public const int PixelsPerMetre = 8;
    /// <summary>
    /// 513 is 64 metres times 8 texels plus one, so a tile's last texel column lies on the next
    /// tile's first edge.
    /// </summary>
    public const int TextureSize = 513;

    /// <summary>
    /// Maps a fraction from 0 to 1 onto texel centres: 0 gives .5 / 513 and 1 gives 512.5 / 513, so
    /// lookups land on the first and last texels rather than their outer edges.
    /// </summary>
    public static float UV(float fraction) =>
        (.5f + fraction * (TextureSize - 1)) / TextureSize;

    public static byte[][] Build(
        BasinSurfaceGrid grid,
        CancellationToken cancellation = default)
    {
        const int half = 224;
        // The square runs from -224 to 224 on both axes, and 448 / 64 gives 7 tiles per side, 49
        // in all.
        const int tilesPerSide = half * 2 / TileSize;
        var tiles = new byte[tilesPerSide * tilesPerSide][];
        for (int tx = 0; tx < tilesPerSide; tx++)
            for (int tz = 0; tz < tilesPerSide; tz++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Tiles are stored x-major at index tx * 7 + tz, and tile (0, 0) starts at (-224,
                // -224).
                tiles[tx * tilesPerSide + tz] = Tile(
                    grid, tx * TileSize - half, tz * TileSize - half, cancellation);
            }
        return tiles;
    }

    public static byte[] Tile(
        BasinSurfaceGrid grid,
        int x,
        int z,
        CancellationToken cancellation = default)
    {
        var rgba = new byte[TextureSize * TextureSize * 4];
        var anchors = new (float R, float G, float B)[(TileSize + 1) * (TileSize + 1)];
        for (int az = 0; az <= TileSize; az++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int ax = 0; ax <= TileSize; ax++)
                anchors[az * (TileSize + 1) + ax] = BasinTerrainArt.Tint(grid, x + ax, z + az);
        }
        for (int pz = 0; pz < TextureSize; pz++)
        {
            cancellation.ThrowIfCancellationRequested();
            float sampleZ = pz / (float)PixelsPerMetre;
            // Clamping to 63 keeps the last texel row inside the anchor grid: at pz 512, sampleZ
            // is 64, so the row uses cell 63 with v = 1 and lands exactly on the far-edge anchors.
            int az0 = Math.Min(TileSize - 1, (int)sampleZ);
            float v = sampleZ - az0;
            for (int px = 0; px < TextureSize; px++)
            {
                float sampleX = px / (float)PixelsPerMetre;
                int ax0 = Math.Min(TileSize - 1, (int)sampleX);
                float u = sampleX - ax0;
                float Blend(
                    float c00,
                    float c10,
                    float c01,
                    float c11) =>
                    (c00 * (1 - u) + c10 * u) * (1 - v) +
                    (c01 * (1 - u) + c11 * u) * v;
                // 65 is TileSize + 1, the stride of one anchor row.
                var c00 = anchors[az0 * 65 + ax0];
                var c10 = anchors[az0 * 65 + ax0 + 1];
                var c01 = anchors[(az0 + 1) * 65 + ax0];
                var c11 = anchors[(az0 + 1) * 65 + ax0 + 1];
                var tint = (
                    Blend(c00.R, c10.R, c01.R, c11.R),
                    Blend(c00.G, c10.G, c01.G, c11.G),
                    Blend(c00.B, c10.B, c01.B, c11.B));
                // Shade gets world coordinates, so noise and stones line up across tile borders.
                var color = Shade(grid, x + sampleX, z + sampleZ, tint);
                int i = (pz * TextureSize + px) * 4;
                rgba[i] = Byte(color.R);
                rgba[i + 1] = Byte(color.G);
                rgba[i + 2] = Byte(color.B);
                rgba[i + 3] = 255;
            }
        }
        return rgba;
    }

    public static (float R, float G, float B) Shade(
        BasinSurfaceGrid grid,
        float x,
        float z,
        (float R, float G, float B) tint)
    {
        // Three noise octaves add a faint mottle, with frequency rising and amplitude falling
        // (.012, .008, .003).
        float stone = LandscapePreviewLayout.Noise(x * .43f, z * .43f, 411) * .012f +
            LandscapePreviewLayout.Noise(x * 1.9f, z * 1.9f, 877) * .008f +
            LandscapePreviewLayout.Noise(x * 5.1f, z * 5.1f, 191) * .003f;
        // A tint whose red is above .78 keeps only 30 percent of that mottle.
        if (tint.R > .78f) stone *= .3f;
        var surface = BasinGroundPaint.At(grid, x, z);
        // Uses the raw gravel weight, not the veil, scaled by .58 as the pull toward the fixed
        // gravel colour (.43, .385, .31).
        float gravel = surface.Gravel * .58f;
        var washed = (
            tint.R + (.43f - tint.R) * gravel + stone,
            tint.G + (.385f - tint.G) * gravel + stone,
            tint.B + (.31f - tint.B) * gravel + stone);
        // When there is no cobble, the washed colour is returned without the cell search.
        if (surface.Cobble <= .0001f) return washed;
        var cobble = Cobble(x, z);
        float luminance = .405f + cobble.Shade * .075f + cobble.Seed * .024f + stone * .5f;
        // Warmth rises as shade falls, and it lowers G and B more than it raises R, which makes
        // low-shade parts of a stone warmer and darker.
        float warmth = 1 - cobble.Shade;
        var stones = (
            luminance + warmth * .005f,
            luminance - warmth * .025f,
            luminance - .017f - warmth * .047f);
        float strength = surface.Cobble * .94f;
        return (
            washed.Item1 + (stones.Item1 - washed.Item1) * strength,
            washed.Item2 + (stones.Item2 - washed.Item2) * strength,
            washed.Item3 + (stones.Item3 - washed.Item3) * strength);
    }

    /// <returns>Second-nearest minus nearest squared distance, and cell seed.</returns>
    public static (float Shade, float Seed) Cobble(float x, float z)
    {
        // Dividing by the .56 by .47 metre cell size turns each cell into a unit square.
        const float width = .56f, depth = .47f;
        float scaledX = x / width, scaledZ = z / depth;
        int cellX = (int)Math.Floor(scaledX), cellZ = (int)Math.Floor(scaledZ);
        float nearest = float.MaxValue;
        float second = float.MaxValue;
        float seed = 0;
        for (int ox = -1; ox <= 1; ox++)
            for (int oz = -1; oz <= 1; oz++)
            {
                int cx = cellX + ox, cz = cellZ + oz;
                // A little jitter not only makes the stones irregular, but
                // prevents every nearest point from sitting exactly on a
                // lattice seam, which would otherwise create a visible grid.
                float px = cx + .5f + Hash(cx, cz, 31) * .32f;
                float pz = cz + .5f + Hash(cx, cz, 87) * .32f;
                float dx = scaledX - px;
                float dz = scaledZ - pz;
                float distance = dx * dx + dz * dz;
                // A new nearest point pushes the old one down to second place and takes its own
                // cell's seed.
                if (distance < nearest)
                {
                    second = nearest;
                    nearest = distance;
                    seed = Hash(cx, cz, 121);
                }
                else if (distance < second)
                {
                    second = distance;
                }
            }
        // Shade comes from the gap between the second-nearest and nearest squared distances, less
        // .018 and divided by .13, passed through Smooth; the seed lies in -1 to 1.
        return (LandscapePreviewLayout.Smooth((second - nearest - .018f) / .13f), seed);
    }

    private static float Hash(int x, int z, int seed)
    {
        unchecked
        {
            // Unchecked so that the multiplications wrap instead of throwing; the same cell and
            // seed always give the same value.
            int hash = x * 374761393 + z * 668265263 + seed * 1442695041;
            hash = (hash ^ (int)((uint)hash >> 13)) * 1274126177;
            uint bits = (uint)(hash ^ (int)((uint)hash >> 16));
            return bits / (float)uint.MaxValue * 2 - 1;
        }
    }

    /// <summary>
    /// Clamps to 0–1 before scaling, so colours out of range saturate instead of wrapping in the
    /// byte cast.
    /// </summary>
    private static byte Byte(float value) =>
        (byte)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
}
