/*
 * Generates the procedural look of empowered rift portals. ForSnapshot picks a portal kind, and
 * that kind sets the crack count (Fractures), the tint and the brightness pulse. Flow builds an
 * alpha texture and Cracks builds the crack mesh arrays. Each crack starts at an edge point from
 * Lip and is made of tapered quads gathered by Geometry. Hash gives fixed per-index noise, so the
 * same kind and halo flag always yield identical geometry.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;

public static class EmpoweredPortalArt
{
    public const float HalfHeight = 1.64F;
    public const float MaximumHalfWidth = 1.54F;
    public const int FlowWidth = 128;
    public const int FlowHeight = 32;

    /// <summary>
    /// Returns null for a missing snapshot, a failed decode, or no affixes without corruption.
    /// Otherwise tier 10 or below gives Empowered and higher tiers give Corrupted, so Uber never
    /// comes from here.
    /// </summary>
    public static EmpoweredPortalKind? ForSnapshot(EmpoweredRiftSnapshot snapshot)
    {
        if (snapshot == null) return null;
        if (!EmpoweredTabletRules.TryDecode(snapshot, out var modifiers, out _)) return null;
        if (modifiers.AffixCount == 0 && !modifiers.IsCorrupted) return null;
        return modifiers.RiftTier <= 10 ? EmpoweredPortalKind.Empowered : EmpoweredPortalKind.Corrupted;
    }

    public static int Fractures(EmpoweredPortalKind kind) => kind switch
    {
        EmpoweredPortalKind.Empowered => 9,
        EmpoweredPortalKind.Corrupted => 12,
        EmpoweredPortalKind.Uber => 15,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    public static (float R, float G, float B) Tint(EmpoweredPortalKind kind) => kind switch
    {
        EmpoweredPortalKind.Empowered => (.50F, .30F, 1F),
        EmpoweredPortalKind.Corrupted => (1F, .13F, .16F),
        EmpoweredPortalKind.Uber => (1F, .21F, .085F),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    public static float Pulse(EmpoweredPortalKind kind, double seconds)
    {
        // This call runs only for its check: an undefined kind throws here, so the switch's
        // default arm serves Uber alone.
        _ = Fractures(kind);
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return 1F;
        double phase = seconds % (200 * Math.PI); // deliberately avoids float loss after long sessions.
        // Empowered swings about 0.785..1.215, Corrupted 0.58..1.42 and Uber 0.59..1.69. Each
        // frequency times 200π is a whole number of turns (for example 2.3 × 200π = 460π), so the
        // wrap does not shift the wave.
        return kind switch
        {
            EmpoweredPortalKind.Empowered => 1F + 0.14F * (float)Math.Sin(phase * 2.3) + 0.075F * (float)Math.Sin(phase * 7.1),
            EmpoweredPortalKind.Corrupted => 1F + 0.32F * (float)Math.Sin(phase * 2.6) + 0.10F * (float)Math.Sin(phase * 5.9),
            _ => 1.14F + 0.43F * (float)Math.Sin(phase * 2.9) + 0.12F * (float)Math.Sin(phase * 6.7),
        };
    }

    public static byte[] Flow()
    {
        var pixels = new byte[FlowWidth * FlowHeight * 4];
        for (int y = 0; y < FlowHeight; y++)
        for (int x = 0; x < FlowWidth; x++)
        {
            // The whole-number multipliers over one turn of seam make the pattern tile
            // horizontally. travel runs from 0 to 1 down the rows, so sin(travel·π) zeroes alpha
            // on the first and last rows. energy stays in 0.28..1.0.
            double seam = x / (double)FlowWidth * Math.PI * 2;
            double travel = y / (double)(FlowHeight - 1);
            double energy = .64 + .22 * Math.Sin(seam * 7 + travel * 13) + .14 * Math.Sin(seam * 17 - travel * 9);
            int i = (y * FlowWidth + x) * 4;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
            pixels[i + 3] = (byte)Math.Round(Math.Max(0, Math.Min(1, Math.Sin(travel * Math.PI) * energy)) * 255);
        }
        return pixels;
    }

    private readonly struct Point
    {
        internal readonly float X, Y, Z;
        internal Point(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    private sealed class Geometry
    {
        private readonly List<float> _vertices = new();
        private readonly List<float> _uv = new();
        private readonly List<float> _colors = new();
        private readonly List<int> _triangles = new();

        /// <summary>
        /// Adds a quad from a to b with half-width first at a and last at b, offset along the XY
        /// normal. Segments shorter than 0.00001 in XY are skipped to avoid dividing by a near-zero
        /// length. U runs from flow to flow + 0.4 along the stroke, and V from 0.15 to 0.85 across
        /// it.
        /// </summary>
        internal void Stroke(Point a, Point b, float first, float last, float opacity, float flow)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 0.00001F) return;
            float nx = -dy / length, ny = dx / length;
            int start = _vertices.Count / 3;
            Add(a, -nx * first, -ny * first, flow, .15F, opacity);
            Add(a,  nx * first,  ny * first, flow, .85F, opacity);
            Add(b, -nx * last, -ny * last, flow + .4F, .15F, opacity);
            Add(b,  nx * last,  ny * last, flow + .4F, .85F, opacity);
            // These are four triangles: the quad in both windings, so either face is visible.
            foreach (int t in new[] { start, start + 2, start + 1, start + 1, start + 2, start + 3, start + 1, start + 2, start, start + 3, start + 2, start + 1 })
                _triangles.Add(t);
        }

        private void Add(Point p, float x, float y, float u, float v, float opacity)
        {
            _vertices.Add(p.X + x); _vertices.Add(p.Y + y); _vertices.Add(p.Z);
            _uv.Add(u); _uv.Add(v);
            _colors.Add(1F); _colors.Add(1F); _colors.Add(1F); _colors.Add(opacity);
        }
        internal (float[] Vertices, int[] Triangles, float[] Uv, float[] Colors) Capture()
            => (_vertices.ToArray(), _triangles.ToArray(), _uv.ToArray(), _colors.ToArray());
    }

    /// <summary>
    /// Each fracture grows a six-segment crack outward from an edge point. The crack is built
    /// twice, with Z mirrored by side. halo gives wider, fainter strokes along the same paths.
    /// </summary>
    public static (float[] Vertices, int[] Triangles, float[] Uv, float[] Colors) Cracks(
        EmpoweredPortalKind kind, bool halo)
    {
        int n = Fractures(kind);
        var g = new Geometry();
        for (int j = 0; j < n; j++)
        {
            // Rows spread over 2..30, inside Lip's accepted range; 9 fractures give rows 2, 5, 8,
            // 11, 14, 18, 21, 24 and 27. Even j grows left and odd j grows right.
            int row = 2 + j * 29 / n;
            float sign = (j & 1) == 0 ? -1 : 1;
            var lip = Lip(row, sign > 0);
            float length = .48F + .50F * Hash(j * 19 + 31);
            if (j % 5 == 2) length += .20F;
            float width = (halo ? .041F : .009F) * (1 + .45F * Hash(j + 91));
            float bias = (Hash(j * 17 + 51) - .5F) * .73F;
            for (int side = -1; side <= 1; side += 2)
            {
                var previous = new Point(lip.X, lip.Y, side * .073F);
                for (int k = 1; k <= 6; k++)
                {
                    float t = k / 6F;
                    float sway = .06F * (float)Math.Sin(k * 2.3F + j * 1.7F) * (float)Math.Sin(t * Math.PI);
                    var point = new Point(
                        Clamp(lip.X + sign * length * t, -1.54F, MaximumHalfWidth),
                        Clamp(lip.Y + bias * t + sway, -1.7F, 1.7F),
                        side * (.073F + .15F * t + .018F * (float)Math.Sin(k + j)));
                    // Each segment tapers from width·(1−(k−1)/6) to width·(1−k/6), so the crack
                    // reaches zero width at the tip.
                    float remaining = 1 - t;
                    g.Stroke(previous, point, width * (1 - (k - 1) / 6F), width * remaining, halo ? .5F : .9F, j * .27F + k / 5F);
                    // At the second and fourth points a side branch forks off. It bends up or down
                    // by the parity of j + k and tapers to zero.
                    if (k == 2 || k == 4)
                    {
                        float branchSign = (j + k & 1) == 0 ? 1 : -1;
                        var fork = new Point(Clamp(point.X + sign * .10F, -1.54F, MaximumHalfWidth), Clamp(point.Y + branchSign * .12F, -1.73F, 1.73F), point.Z + side * .025F);
                        var end = new Point(Clamp(fork.X + sign * (.12F + .10F * Hash(j + k)), -1.54F, MaximumHalfWidth), Clamp(fork.Y + branchSign * .13F, -1.73F, 1.73F), fork.Z + side * .03F);
                        g.Stroke(point, fork, width * remaining * .63F, width * remaining * .4F, halo ? .39F : .75F, j * .31F);
                        g.Stroke(fork, end, width * remaining * .4F, 0, halo ? .3F : .62F, j * .31F + .4F);
                    }
                    previous = point;
                }
            }
        }
        return g.Capture();
    }

    /// <summary>
    /// Y runs linearly from −1.64 at row 0 to +1.64 at row 32. The half-width term sin(t·π)^1.06 is
    /// 0 at both ends and 1 at row 16 (Y = 0), and it scales the per-side jag.
    /// </summary>
    public static (float X, float Y) Lip(int row, bool right)
    {
        if (row < 0 || row > FlowHeight) throw new ArgumentOutOfRangeException(nameof(row));
        float t = row / (float)FlowHeight;
        float width = (float)Math.Pow(Math.Max(0, Math.Sin(t * MathF.PI)), 1.06F);
        float wave = .095F * (float)Math.Sin(t * 11) + .036F * (float)Math.Sin(t * 29);
        float jag = right ? width * (.24F + .08F * Hash(row * 13 + 9) + .04F * (float)Math.Cos(t * 23))
            : width * (.25F + .075F * Hash(row * 7 + 3) + .045F * (float)Math.Sin(t * 19));
        return (wave + (right ? jag : -jag), -HalfHeight + 2 * HalfHeight * t);
    }

    private static float Clamp(float value, float minimum, float maximum) => Math.Max(minimum, Math.Min(maximum, value));

    /// <summary>
    /// Deterministically mixes an int into the range 0..1 inclusive. Wrapping arithmetic scrambles
    /// the bits, and the low 24 bits are divided by 16777215.
    /// </summary>
    private static float Hash(int value)
    {
        unchecked
        {
            uint x = (uint)(value * 747796405 + 2891336453);
            x = ((x >> (int)((x >> 28) + 4)) ^ x) * 277803737U;
            x = (x >> 22) ^ x;
            return (x & 0x00FFFFFF) / 16777215F;
        }
    }
}
