/*
 * Produces the RGBA ground texture for a numbered floor in three parts. Tint is a per-floor base
 * colour with noise added. Paving is a weight taken from the floor route and from each scenery
 * site's approach path. Shade blends the tint toward cobbled stone by that weight. Build evaluates
 * tint and paving once per whole metre, bilinearly interpolates them up to eight pixels per metre,
 * and applies Shade at every pixel. U and V map world metres onto the same texel grid.
 */
using System;

namespace Beyond.Core;

/// <summary>
/// The 96m x 204m floor texture is visual-only, eight pixels per metre.
/// Sampling is bilinear; collision and movement use the FloorTerrain
/// heightfield only.
/// </summary>
public static class NumberedGroundArt
{
    public const int PixelsPerMetre = 8;
    /// <summary>
    /// The extra pixel covers both edges: 769 x 1633 texels span x -48..48 and z -102..102.
    /// </summary>
    public const int Width = 96 * PixelsPerMetre + 1, Height = 204 * PixelsPerMetre + 1;
    /// <summary>
    /// Aims at texel centres, so x = -48 gives 0.5/769 and x = 48 gives 768.5/769.
    /// </summary>
    public static float U(float x) => (.5f + (x + 48) * 8) / Width;
    public static float V(float z) => (.5f + (z + 102) * 8) / Height;
    public static bool Snow(int floor) =>
        floor is 5 or 13 or 14;

    /// <summary>Base ground tint for each floor.</summary>
    public static (float R, float G, float B) Palette(int floor) => floor switch
    {
        1 => (.53f, .43f, .28f),
        2 => (.22f, .28f, .17f),
        3 => (.25f, .27f, .18f),
        4 => (.21f, .25f, .20f),
        5 => (.81f, .85f, .88f),     // grey snow
        6 => (.25f, .28f, .33f),
        7 => (.43f, .40f, .23f),
        8 => (.28f, .23f, .18f),
        9 => (.32f, .38f, .39f),
        10 => (.44f, .36f, .24f),
        11 => (.32f, .27f, .23f),
        12 => (.25f, .23f, .24f),
        13 => (.82f, .86f, .89f),    // grey snow
        14 => (.76f, .83f, .88f),    // white snow
        15 => (.32f, .36f, .42f),
        16 => (.37f, .28f, .31f),
        17 => (.23f, .29f, .19f),
        18 => (.36f, .28f, .23f),
        19 => (.43f, .43f, .40f),
        20 => (.30f, .29f, .38f),
        _ => throw new ArgumentOutOfRangeException(nameof(floor))
    };

    /// <summary>
    /// Floor palette with fine noise and brush variation added.
    /// </summary>
    public static (float R, float G, float B) Tint(int floor, float x, float z)
    {
        var p = Palette(floor);
        var fine = LandscapePreviewLayout.Noise(x * .045f, z * .045f, 71 + floor) * .025f +
            LandscapePreviewLayout.Noise(x * .15f, z * .15f, 119 + floor) * .009f;
        var brush = LandscapePreviewLayout.Smooth((LandscapePreviewLayout.Noise(x * .065f, z * .065f, floor * 37) - .12f) / .7f);
        // Snow floors are cooled by the brush term, while other floors are warmed in red and green
        // and slightly reduced in blue.
        if (Snow(floor)) return (p.R + fine - brush * .035f, p.G + fine - brush * .026f, p.B + fine - brush * .016f);
        return (p.R + fine + brush * .025f, p.G + fine + brush * .008f, p.B - brush * .006f);
    }

    public static float Paving(int floor, float x, float z)
    {
        var ridge = LandscapePreviewLayout.Noise(x * .23f, z * .23f, floor * 71) * .4f;
        var route = FloorRoute.For(floor);
        var distance = (float)route.TrailDistance(x, z);
        // The Smooth argument is 0 where trail distance plus ridge noise equals 1.25. The result
        // is scaled by a per-floor strength: .48 on snow floors, .67 on floor 1, .86 elsewhere.
        return (1 - LandscapePreviewLayout.Smooth((distance + ridge - 1.25f) / 2.25f)) *
            (Snow(floor) ? .48f : floor == 1 ? .67f : .86f);
    }

    /// <summary>Paving along the floor route and each site's approach path.</summary>
    public static float Paving(int floor, NumberedSceneryPlan plan, float x, float z)
    {
        var value = Paving(floor, x, z);
        foreach (var blueprint in plan.Blueprints)
        {
            var angle = blueprint.Site.Yaw * Math.PI / 180;
            // The path starts 2.2 m past half the blueprint depth behind the site centre, rotated
            // by the site's yaw, and runs to the blueprint's Approach point.
            var depthZ = -blueprint.Depth / 2.0 - 2.2;
            var dx = blueprint.Site.X + Math.Sin(angle) * depthZ;
            var dz = blueprint.Site.Z + Math.Cos(angle) * depthZ;
            var distance = (float)NumberedSceneryPlan.SegmentDistance(x, z, dx, dz, blueprint.Approach.X, blueprint.Approach.Z);
            var ridge = LandscapePreviewLayout.Noise(x * .30f, z * .30f, floor * 53) * .18f;
            // Taking the maximum keeps overlapping paths, and paths crossing the route, from
            // adding up above either weight.
            value = Math.Max(value,
                (1 - LandscapePreviewLayout.Smooth((distance + ridge - .6f) / 1.05f)) *
                (Snow(floor) ? .3f : .65f));
        }
        return value;
    }

    /// <summary>Mottled ground blended toward cobbled paving stone.</summary>
    public static (float R, float G, float B) Shade(
        int floor, float x, float z, (float R, float G, float B) tint, float paving)
    {
        var mottle = LandscapePreviewLayout.Noise(x * .53f, z * .53f, floor + 411) * .011f +
            LandscapePreviewLayout.Noise(x * 2.2f, z * 2.2f, 877) * .006f +
            LandscapePreviewLayout.Noise(x * 5.2f, z * 5.2f, 191) * .0025f;
        if (Snow(floor)) mottle *= .35f;
        var cobble = BasinGroundAlbedo.Cobble(x, z);
        var stone = .37f + cobble.Item1 * .064f + cobble.Item2 * .023f + mottle * .6f;
        // Cobble noise varies the stone grey around .37. Snow floors use a brighter, bluer stone
        // instead.
        var pale = new[]
        {
            stone + .025f, stone + .014f, stone - .006f
        };
        if (Snow(floor)) pale = new[] { stone + .15f, stone + .20f, stone + .23f };
        // This is a linear blend: a paving weight of 0 gives tint plus mottle, and 1 gives the
        // stone colour plus mottle.
        return (tint.R + mottle + ((float)pale[0] - tint.R) * paving,
            tint.G + mottle + ((float)pale[1] - tint.G) * paving,
            tint.B + mottle + ((float)pale[2] - tint.B) * paving);
    }

    /// <summary>Plaza-aware RGBA8 ground, 5,023,108 bytes, bilinear sampled.</summary>
    public static byte[] Build(int floor, System.Threading.CancellationToken cancellation = default) =>
        Build(floor, NumberedSceneryPlan.Build(floor, cancellation), cancellation);
    public static byte[] Build(int floor, NumberedSceneryPlan plan,
        System.Threading.CancellationToken cancellation = default)
    {
        // There are 97 x 205 samples, one per whole metre from -48..48 and -102..102, stored
        // row-major by z.
        var metreTint = new (float R, float G, float B)[97 * 205];
        var pavingValue = new float[metreTint.Length];
        for (var z = 0; z < 205; z++)
        {
            // Cancellation is checked once per row, so a cancelled build throws
            // OperationCanceledException.
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < 97; x++)
            {
                metreTint[z * 97 + x] = Tint(floor, x - 48, z - 102);
                pavingValue[z * 97 + x] = Paving(floor, plan, x - 48, z - 102);
            }
        }
        var pixels = new byte[Width * Height * 4];
        for (var y = 0; y < Height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            var sz = y / 8f;
            // The clamp keeps the last texel row inside the grid: y = 1632 gives sz = 204, z0 =
            // 203, fz = 1, so the code reads metre row 204.
            var z0 = Math.Min(203, (int)sz);
            var fz = sz - z0;
            for (var x = 0; x < Width; x++)
            {
                var sx = x / 8f;
                // For example, x = 13 gives sx = 1.625, x0 = 1 and fx = .625, so the pixel blends
                // metre columns 1 and 2.
                var x0 = Math.Min(95, (int)sx);
                var fx = sx - x0;
                (float R, float G, float B) L((float R, float G, float B) a, (float R, float G, float B) b,
                    (float R, float G, float B) c, (float R, float G, float B) d) =>
                    (((a.R * (1 - fx) + b.R * fx) * (1 - fz) + (c.R * (1 - fx) + d.R * fx) * fz),
                     ((a.G * (1 - fx) + b.G * fx) * (1 - fz) + (c.G * (1 - fx) + d.G * fx) * fz),
                     ((a.B * (1 - fx) + b.B * fx) * (1 - fz) + (c.B * (1 - fx) + d.B * fx) * fz));
                var t00 = metreTint[z0 * 97 + x0]; var t10 = metreTint[z0 * 97 + x0 + 1];
                var t01 = metreTint[(z0 + 1) * 97 + x0]; var t11 = metreTint[(z0 + 1) * 97 + x0 + 1];
                var colour = L(t00, t10, t01, t11);
                var p00 = pavingValue[z0 * 97 + x0]; var p10 = pavingValue[z0 * 97 + x0 + 1];
                var p01 = pavingValue[(z0 + 1) * 97 + x0]; var p11 = pavingValue[(z0 + 1) * 97 + x0 + 1];
                var paving = (p00 * (1 - fx) + p10 * fx) * (1 - fz) + (p01 * (1 - fx) + p11 * fx) * fz;
                // Shade runs at full pixel resolution with the interpolated inputs, so its fine
                // noise is not smoothed away.
                var s = Shade(floor, sx - 48, sz - 102, colour, paving);
                var index = (y * Width + x) * 4;
                pixels[index] = Byte(s.R);
                pixels[index + 1] = Byte(s.G);
                pixels[index + 2] = Byte(s.B);
                // Alpha is always opaque.
                pixels[index + 3] = 255;
            }
        }
        return pixels;
    }
    private static byte Byte(float v) =>
        (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255);
}
