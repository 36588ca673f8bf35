/*
 * Derives gravel and cobble weights for any ground point from the grid's route distance and
 * terrain family. At interpolates both inputs over the four surrounding whole-metre corners and
 * turns distance into two noisy bands, a narrow cobble band inside a wider gravel band. Mask
 * samples At across a square, and QuietLayer separately flattens an RGBA layer toward its average
 * colour.
 */
using System;

namespace Beyond.Core;

public static class BasinGroundPaint
{
    public const int MaximumTileSize = 64;

    /// <summary>
    /// One sample per half metre plus a closing edge, so size 64 gives 129.
    /// </summary>
    public static int MaskSize(int size) => size * 2 + 1;

    /// <returns>Gravel outside the cobble, cobble, and raw gravel weights.</returns>
    public static (float GravelVeil, float Cobble, float Gravel) At(
        BasinSurfaceGrid grid,
        float x,
        float z)
    {
        // Corners of family 4 count as 0, so paint fades out over family 4 ground.
        float Safe(float xx, float zz) =>
            grid.Family(xx, zz) != 4 ? 1 : 0;
        float floorX = (float)Math.Floor(x);
        float floorZ = (float)Math.Floor(z);
        float fx = x - floorX, fz = z - floorZ;
        float Distance(float xx, float zz) => (float)grid.RouteDistance(xx, zz);
        // Bilinear blend of route distance at the four corners; for example, x 10.25 weights
        // corners 10 and 11 by .75 and .25.
        float d =
            (Distance(floorX, floorZ) * (1 - fx) + Distance(floorX + 1, floorZ) * fx) * (1 - fz) +
            (Distance(floorX, floorZ + 1) * (1 - fx) +
                Distance(floorX + 1, floorZ + 1) * fx) * fz;
        float noise = LandscapePreviewLayout.Noise(x * .21f, z * .21f, 961) * .25f +
            LandscapePreviewLayout.Noise(x * .57f, z * .57f, 1281) * .08f;
        float safeLocal =
            (Safe(floorX, floorZ) * (1 - fx) + Safe(floorX + 1, floorZ) * fx) * (1 - fz) +
            (Safe(floorX, floorZ + 1) * (1 - fx) +
                Safe(floorX + 1, floorZ + 1) * fx) * fz;
        // The cobble band is centred on distance .85 plus noise with a width of .95. The gravel
        // band uses 1.5 and 1.35, so it reaches further out, and both edges wander with the noise.
        float cobble =
            (1 - LandscapePreviewLayout.Smooth((d - (.85f + noise)) / .95f)) * safeLocal;
        float gravel =
            (1 - LandscapePreviewLayout.Smooth((d - (1.5f + noise)) / 1.35f)) * safeLocal;
        // The first value takes the cobble share out of gravel, leaving a veil that shows only
        // around the stones.
        return (gravel * (1 - cobble), cobble, gravel);
    }

    /// <summary>Linear RGBA layer; opaque black means no cobble or gravel.</summary>
    public static byte[] Mask(
        BasinSurfaceGrid grid,
        int x,
        int z,
        int size)
    {
        int side = MaskSize(size);
        var rgba = new byte[side * side * 4];
        for (int sz = 0; sz < side; sz++)
            for (int sx = 0; sx < side; sx++)
            {
                // The step is size / (side - 1), which is half a metre, and the last sample lands
                // on x + size, z + size.
                var paint = At(
                    grid,
                    x + sx * size / (float)(side - 1),
                    z + sz * size / (float)(side - 1));
                int i = (sz * side + sx) * 4;
                // Red holds the veil and blue the cobble; green is left zero, and raw gravel is
                // not stored.
                rgba[i] = Byte(paint.GravelVeil);
                rgba[i + 1] = 0;
                rgba[i + 2] = Byte(paint.Cobble);
                rgba[i + 3] = 255;
            }
        return rgba;
    }

    /// <summary>
    /// Pulls each colour channel toward the layer's mean by the given contrast.
    /// </summary>
    public static void QuietLayer(byte[] rgba, float contrast = .65f)
    {
        if (rgba == null || rgba.Length == 0 || rgba.Length % 4 != 0 ||
            !float.IsFinite(contrast) || contrast < 0 || contrast > 1)
            throw new ArgumentException("Invalid ground albedo layer.");
        // The sums are long so that large layers do not overflow an int.
        long sr = 0, sg = 0, sb = 0;
        for (int i = 0; i < rgba.Length; i += 4)
        {
            sr += rgba[i];
            sg += rgba[i + 1];
            sb += rgba[i + 2];
        }
        float mr = sr / (float)(rgba.Length / 4);
        float mg = sg / (float)(rgba.Length / 4);
        float mb = sb / (float)(rgba.Length / 4);
        for (int i = 0; i < rgba.Length; i += 4)
        {
            // Each channel moves toward its mean: with mean 100, value 200 and contrast .65, the
            // result is 165. With contrast in 0–1 the result stays between the value and the mean,
            // so the byte cast cannot wrap. Alpha is not touched.
            rgba[i] = (byte)Math.Round(mr + (rgba[i] - mr) * contrast);
            rgba[i + 1] = (byte)Math.Round(mg + (rgba[i + 1] - mg) * contrast);
            rgba[i + 2] = (byte)Math.Round(mb + (rgba[i + 2] - mb) * contrast);
        }
    }

    private static byte Byte(float value) =>
        (byte)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
}
