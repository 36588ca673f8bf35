/*
 * Builds a 256 by 256 RGBA texture as a flat byte array. Each pixel takes one base colour from a
 * six-entry palette, adds four octaves of tileable value noise as grain, and can add a red-shifted
 * wear tint for paths. Create runs the per-pixel loop, Periodic supplies the noise, and Byte turns
 * each channel into a byte.
 */
using System;
using System.Threading;

namespace Beyond.Core;

public static class BasinRevision2TerrainArt
{
    public const int Size = 256;

    public static byte[] Create(int family, bool path, CancellationToken cancellation = default)
    {
        var pixels = new byte[Size * Size * 4];
        // Out-of-range family values clamp to the nearest palette entry, so -3 uses entry 0 and 9
        // uses entry 5.
        var color = Palette[Math.Max(0, Math.Min(5, family))];
        for (var y = 0; y < Size; y++)
        {
            // Checked once per row, so a cancelled token throws OperationCanceledException after
            // at most one more row of 256 pixels.
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < Size; x++)
            {
                var u = x / (float)Size;
                var v = y / (float)Size;
                // The octave amplitudes sum to 0.055, so grain moves each channel by at most about
                // 0.055 from the base colour.
                var grain = Periodic(u, v, 3, 713) * 0.030f
                          + Periodic(u, v, 11, 293) * 0.015f
                          + Periodic(u, v, 43, 837) * 0.007f
                          + Periodic(u, v, 113, 192) * 0.003f;
                if (family == 4) grain *= 0.45f;
                // Family 4 gets no path wear, and its grain is cut to 45 percent strength.
                var wear = path && family != 4 ? 0.045f : 0f;
                var index = (y * Size + x) * 4;
                pixels[index] = Byte(color.R + grain + wear);
                pixels[index + 1] = Byte(color.G + grain - wear * 0.2f);
                pixels[index + 2] = Byte(color.B + grain - wear * 0.5f);
                pixels[index + 3] = 255;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Maps 0..1 to 0..255 with rounding and clamps anything outside that range; for example 0.39
    /// gives 99.45, which rounds to 99.
    /// </summary>
    private static byte Byte(float value) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value * 255f)));

    private static float Periodic(float u, float v, int frequency, int seed)
    {
        float Hash(int xx, int yy)
        {
            // Lattice coordinates wrap modulo frequency, negatives included, so cell frequency
            // hashes like cell 0 and the noise tiles seamlessly across the texture edge.
            var h = unchecked((((xx % frequency) + frequency) % frequency) * 374761393
                                + (((yy % frequency) + frequency) % frequency) * 668265263
                                + seed * 1442695041);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1274126177);
            // Scales the unsigned hash into the range -1 to 1.
            return unchecked((uint)(h ^ (int)((uint)h >> 16))) / 4294967295f * 2f - 1f;
        }
        var fx = u * frequency;
        var fy = v * frequency;
        var x = (int)Math.Floor(fx);
        var y = (int)Math.Floor(fy);
        var tx = LandscapePreviewLayout.Smooth(fx - x);
        var ty = LandscapePreviewLayout.Smooth(fy - y);
        // Bilinear blend of the four corner hashes of the cell, weighted by the smoothed
        // fractions.
        var top = Hash(x, y) + (Hash(x + 1, y) - Hash(x, y)) * tx;
        var bottom = Hash(x, y + 1) + (Hash(x + 1, y + 1) - Hash(x, y + 1)) * tx;
        return top + (bottom - top) * ty;
    }

    private static readonly (float R, float G, float B)[] Palette =
    {
        (.39f,.45f,.32f), (.38f,.40f,.31f), (.64f,.55f,.40f),
        (.43f,.44f,.43f), (.88f,.91f,.94f), (.35f,.33f,.31f)
    };
}
