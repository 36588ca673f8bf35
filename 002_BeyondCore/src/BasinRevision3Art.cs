/*
 * Precomputes and samples terrain data for a bounded basin, turns it into colour textures, and
 * answers line-of-sight queries over a coarser height field. BasinRevision3SurfaceGrid.Build
 * samples BasinRevision3Layout once per integer point and then derives per-cell cave openings from
 * those heights. BasinRevision3TerrainArt reads the finished grid (family, route distance) to
 * blend atlas colours, and builds tileable single-family textures from the same periodic noise.
 * BasinRevision3VistaField stores a separate, wider height lattice plus eye points, and tests
 * whether a point is seen from any eye.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>Bounded grid of heights, route and cave distances, water and families for the basin.</summary>
public sealed class BasinRevision3SurfaceGrid
{
    /// <summary>
    /// Samples sit at every integer coordinate from -Half to +Half on both axes.
    /// </summary>
    public const int Half = 224;
    /// <summary>
    /// Equals 2 * Half + 1, so the centre sample (0, 0) has a grid row and column of its own.
    /// </summary>
    public const int Size = 449;
    /// <summary>
    /// Each array is row-major with index (z + Half) * Size + (x + Half); for example, (-224, -224)
    /// is index 0 and (0, 0) is index 224 * 449 + 224.
    /// </summary>
    private readonly float[] _heights = new float[Size * Size];
    private readonly float[] _routes = new float[Size * Size];
    private readonly float[] _caves = new float[Size * Size];
    private readonly float[] _water = new float[Size * Size];
    private readonly byte[] _families = new byte[Size * Size];
    /// <summary>
    /// One flag per cell, indexed by the cell's lower corner; Build fills only corners below Half,
    /// so the last row and column stay false.
    /// </summary>
    private readonly bool[] _openings = new bool[Size * Size];

    private BasinRevision3SurfaceGrid()
    {
    }

    public static BasinRevision3SurfaceGrid Build(CancellationToken cancellation = default)
    {
        var grid = new BasinRevision3SurfaceGrid();
        // First pass: this pass must finish before the openings pass, which reads _heights back
        // through Height.
        for (var z = -Half; z <= Half; z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = -Half; x <= Half; x++)
            {
                var index = (z + Half) * Size + x + Half;
                var visualHeight = BasinRevision3Layout.Height(x, z);
                // On the east and west edges, the height is replaced by a straight line between
                // layout samples taken every 8 units along z. For example, z = -3 gives lower =
                // -8, so the weight is 0.625 between z = -8 and z = 0. Since Half is a multiple of
                // 8, the corners land on exact samples.
                if (Math.Abs(x) == Half)
                {
                    var lower = (int)Math.Floor(z / 8f) * 8;
                    visualHeight = Lerp(BasinRevision3Layout.Height(x, lower), BasinRevision3Layout.Height(x, lower + 8), (z - lower) / 8f);
                }
                // This runs after the x-edge case, so at the four corners the interpolation along
                // x is the value that is kept.
                if (Math.Abs(z) == Half)
                {
                    var left = (int)Math.Floor(x / 8f) * 8;
                    visualHeight = Lerp(BasinRevision3Layout.Height(left, z), BasinRevision3Layout.Height(left + 8, z), (x - left) / 8f);
                }
                grid._heights[index] = visualHeight;
                grid._routes[index] = BasinRevision3Layout.RouteDistance(x, z);
                grid._caves[index] = BasinRevision3Layout.CaveDistance(x, z, out _);
                // Water and family are derived from the edge-adjusted height, while route and cave
                // distances use only the raw coordinates.
                grid._water[index] = BasinRevision3Layout.WaterAt(x, z, visualHeight);
                grid._families[index] = (byte)BasinRevision3Layout.FamilyAtHeight(x, z, visualHeight);
            }
        }
        // Second pass: each cell is tested at its centre, using the interpolated grid height. It
        // is open only if the layout reports an opening there and all four of its corner samples
        // have a cave floor.
        for (var z = -Half; z < Half; z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = -Half; x < Half; x++)
            {
                var caveDistance = BasinRevision3Layout.CaveDistance(x + 0.5f, z + 0.5f, out var t);
                grid._openings[(z + Half) * Size + x + Half] = BasinRevision3Layout.CaveOpening(caveDistance, t, grid.Height(x + 0.5f, z + 0.5f))
                    && BasinRevision3Layout.CaveHasFloor(x, z) && BasinRevision3Layout.CaveHasFloor(x + 1, z)
                    && BasinRevision3Layout.CaveHasFloor(x, z + 1) && BasinRevision3Layout.CaveHasFloor(x + 1, z + 1);
            }
        }
        return grid;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Rounds to the nearest sample and clamps into the grid, so a query outside the bounds reads
    /// the nearest edge sample.
    /// </summary>
    private static int Index(float x, float z)
    {
        var sx = Math.Max(0, Math.Min(Size - 1, (int)Math.Round(x) + Half));
        var sz = Math.Max(0, Math.Min(Size - 1, (int)Math.Round(z) + Half));
        return sz * Size + sx;
    }

    public float Height(float x, float z)
    {
        // Outside the grid, the layout's collision height is used instead of stored data.
        if (x < -Half || x > Half || z < -Half || z > Half)
        {
            return BasinRevision3Layout.CollisionHeight(x, z);
        }
        // Clamping to Half - 1 keeps index + Size + 1 inside the array when x or z equals Half; u
        // or v then becomes 1.
        var cellX = Math.Min(Half - 1, (int)Math.Floor(x));
        var cellZ = Math.Min(Half - 1, (int)Math.Floor(z));
        var u = x - cellX;
        var v = z - cellZ;
        var index = (cellZ + Half) * Size + cellX + Half;
        var a = _heights[index];
        var b = _heights[index + 1];
        var c = _heights[index + Size];
        var d = _heights[index + Size + 1];
        // Each cell is split along its diagonal into two triangles. For u = v = 0.25 the result is
        // a + 0.25(b - a) + 0.25(c - a); past the diagonal, the plane through d, c and b is used.
        return u + v <= 1
            ? a + (b - a) * u + (c - a) * v
            : d + (c - d) * (1 - u) + (b - d) * (1 - v);
    }

    public int Family(float x, float z) => _families[Index(x, z)];
    public float Water(float x, float z) => _water[Index(x, z)];
    public float RouteDistance(float x, float z) => _routes[Index(x, z)];

    /// <summary>
    /// Uses the nearest-sample route and cave distances, each padded by 0.72. With margin 0, a
    /// point counts as reserved within 3.92 of a route or 6.72 of a cave, within 1 of any building,
    /// or within 10 of district 7's centre.
    /// </summary>
    public bool Reserved(float x, float z, float margin)
    {
        var index = Index(x, z);
        if (_routes[index] < 3.2f + margin + 0.72f || _caves[index] < 6f + margin + 0.72f)
        {
            return true;
        }
        foreach (var b in BasinRevision3Layout.Buildings)
        {
            if (b.Distance(x, z) < 1f + margin)
            {
                return true;
            }
        }
        var tower = BasinRevision3Layout.Districts[7].Center;
        var dx = x - tower.X;
        var dz = z - tower.Z;
        return dx * dx + dz * dz < (10f + margin) * (10f + margin);
    }

    /// <summary>
    /// Flooring first makes every point inside a cell read that cell's flag, rather than the flag
    /// of the nearest corner.
    /// </summary>
    public bool Opening(float x, float z) =>
        _openings[Index(MathF.Floor(x), MathF.Floor(z))];
}

/// <summary>Authored terrain tile and atlas colors.</summary>
public static class BasinRevision3TerrainArt
{
    public const int Size = 256;
    /// <summary>
    /// One colour per family index 0–5. Color and Create clamp the index into this range.
    /// </summary>
    private static readonly (float R, float G, float B)[] Palette =
    {
        (0.39f, 0.45f, 0.32f), (0.38f, 0.40f, 0.31f), (0.64f, 0.55f, 0.40f),
        (0.43f, 0.44f, 0.43f), (0.88f, 0.91f, 0.94f), (0.35f, 0.33f, 0.31f)
    };

    public static (float R, float G, float B) Color(int family) =>
        Palette[Math.Max(0, Math.Min(5, family))];

    public static byte[] Atlas(BasinRevision3SurfaceGrid grid, bool distant, CancellationToken cancellation = default)
    {
        // The near atlas covers ±224 at 2048 pixels (about 0.22 units per pixel). The distant
        // atlas covers ±768 at 1024 pixels (1.5 units per pixel).
        var resolution = distant ? 1024 : 2048;
        var half = distant ? 768f : 224f;
        // A 16-unit lattice across ±768 gives 1536 / 16 + 1 = 97 points per side.
        const int historyGridSize = 768 * 2 / 16 + 1;
        var history = new (float Red, float Green, float Blue)[distant ? historyGridSize * historyGridSize : 0];
        if (distant)
        {
            for (var gz = 0; gz < historyGridSize; gz++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (var gx = 0; gx < historyGridSize; gx++)
                {
                    var x = gx * 16f - half;
                    var z = gz * 16f - half;
                    // Lattice points inside the surface grid use the grid's blended tint; points
                    // beyond it fall back to the layout's visual family colour, without route
                    // warming.
                    history[gz * historyGridSize + gx] = Math.Abs(x) <= 224f && Math.Abs(z) <= 224f
                        ? Tint(grid, x, z)
                        : Color(BasinRevision3Layout.VisualFamily(x, z));
                }
            }
        }

        var pixels = new byte[resolution * resolution * 4];
        for (var y = 0; y < resolution; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < resolution; x++)
            {
                var lx = (x + 0.5f) / resolution * (half * 2) - half;
                var lz = (y + 0.5f) / resolution * (half * 2) - half;
                (float Red, float Green, float Blue) tint;
                if (!distant)
                {
                    tint = Tint(grid, lx, lz);
                }
                else
                {
                    // Example: the first pixel gives lx = -767.25, so fx = 0.75 / 16 ≈ 0.047.
                    // Clamping ix to 95 keeps ix + 1 within the 97-point lattice at the far edge,
                    // where fx ends near 0.95.
                    var fx = (lx + half) / 16f;
                    var fz = (lz + half) / 16f;
                    // Quad is a local function that captures fx and fz. It therefore reads their
                    // values after the subtraction below, which makes them fractions within the
                    // cell.
                    float Quad(float p0, float p1, float p2, float p3)
                    {
                        return (p0 * (1 - fx) + p1 * fx) * (1 - fz) + (p2 * (1 - fx) + p3 * fx) * fz;
                    }
                    var ix = Math.Min(historyGridSize - 2, (int)fx);
                    var iz = Math.Min(historyGridSize - 2, (int)fz);
                    fx -= ix;
                    fz -= iz;
                    var (ar, ag, ab) = history[iz * historyGridSize + ix];
                    var (br, bg, bb) = history[iz * historyGridSize + ix + 1];
                    var (cr, cg, cb) = history[(iz + 1) * historyGridSize + ix];
                    var (dr, dg, db) = history[(iz + 1) * historyGridSize + ix + 1];
                    tint = (Quad(ar, br, cr, dr), Quad(ag, bg, cg, dg), Quad(ab, bb, cb, db));
                }
                // Dividing by 32 makes the noise repeat every 32 world units, since Periodic tiles
                // with period 1.
                var grain = Periodic(lx / 32, lz / 32, 11, 293) * 0.012f + Periodic(lx / 32, lz / 32, 43, 837) * 0.007f;
                // Only the brightest tints are affected; palette entry 4 is the sole colour with
                // red above 0.78. Their grain is cut to 35%.
                if (tint.Red > 0.78f)
                {
                    grain *= 0.35f;
                }
                var offset = (y * resolution + x) * 4;
                pixels[offset] = Byte(tint.Red + grain);
                pixels[offset + 1] = Byte(tint.Green + grain);
                pixels[offset + 2] = Byte(tint.Blue + grain);
                pixels[offset + 3] = 255;
            }
        }
        return pixels;
    }

    /// <summary>Averaged family color around a point, warmed slightly near routes.</summary>
    public static (float Red, float Green, float Blue) Tint(
        BasinRevision3SurfaceGrid grid,
        float x,
        float z)
    {
        (float Red, float Green, float Blue) Sample(float sx, float sz)
        {
            // Family lookups round to the nearest sample; because cellX and cellZ are whole
            // numbers, they read exact grid corners.
            var cellX = MathF.Floor(sx);
            var cellZ = MathF.Floor(sz);
            var u = sx - cellX;
            var v = sz - cellZ;
            float Blend(float p0, float p1, float p2, float p3)
            {
                return (p0 * (1 - u) + p1 * u) * (1 - v) + (p2 * (1 - u) + p3 * u) * v;
            }
            var c0 = Color(grid.Family(cellX, cellZ));
            var c1 = Color(grid.Family(cellX + 1, cellZ));
            var c2 = Color(grid.Family(cellX, cellZ + 1));
            var c3 = Color(grid.Family(cellX + 1, cellZ + 1));
            return (Blend(c0.R, c1.R, c2.R, c3.R), Blend(c0.G, c1.G, c2.G, c3.G), Blend(c0.B, c1.B, c2.B, c3.B));
        }
        var red = 0f;
        var green = 0f;
        var blue = 0f;
        // Averages nine blended samples on a 3×3 pattern 4 units apart, so colours are smoothed
        // over an 8-unit span.
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dz = -1; dz <= 1; dz++)
            {
                var sample = Sample(x + dx * 4, z + dz * 4);
                red += sample.Red;
                green += sample.Green;
                blue += sample.Blue;
            }
        }
        var floorX = MathF.Floor(x);
        var floorZ = MathF.Floor(z);
        var fx = x - floorX;
        var fz = z - floorZ;
        // The route distance is interpolated bilinearly from the four surrounding samples, so the
        // warm shift varies smoothly instead of stepping per sample.
        var distance = (grid.RouteDistance(floorX, floorZ) * (1 - fx) + grid.RouteDistance(floorX + 1, floorZ) * fx) * (1 - fz)
            + (grid.RouteDistance(floorX, floorZ + 1) * (1 - fx) + grid.RouteDistance(floorX + 1, floorZ + 1) * fx) * fz;
        // The route weight goes into the result: red rises by 0.024 times the weight, green by
        // 0.011, and blue is unchanged.
        var route = 1f - LandscapePreviewLayout.Smooth((distance - 1.2f) / 2f);
        return (red / 9f + route * 0.024f, green / 9f + route * 0.011f, blue / 9f);
    }

    /// <summary>
    /// Builds a 256×256 RGBA tile for one family. Noise is sampled over u, v in [0, 1), so opposite
    /// edges match and the tile repeats seamlessly.
    /// </summary>
    public static byte[] Create(int family, bool path, CancellationToken cancellation = default)
    {
        var pixels = new byte[Size * Size * 4];
        var tile = Palette[Math.Max(0, Math.Min(5, family))];
        for (var y = 0; y < Size; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < Size; x++)
            {
                var u = x / 256f;
                var v = y / 256f;
                var grain = Periodic(u, v, 3, 713) * 0.03f
                    + Periodic(u, v, 11, 293) * 0.015f
                    + Periodic(u, v, 43, 837) * 0.007f
                    + Periodic(u, v, 113, 192) * 0.003f;
                // Family 4 keeps only 45% of the grain, and it also never receives the path tint.
                if (family == 4)
                {
                    grain *= 0.45f;
                }
                var caravan = path && family != 4 ? 0.045f : 0f;
                var offset = (y * Size + x) * 4;
                // Family 3 gets an extra noise term, clamped at zero so it is only ever added. It
                // lowers red and blue and raises green.
                var phosphor = family == 3
                    ? Math.Max(0f, Periodic(u, v, 3, 563)) * 0.035f
                    : 0f;
                pixels[offset] = Byte(tile.R + grain + caravan - phosphor * 0.4f);
                pixels[offset + 1] = Byte(tile.G + grain - caravan * 0.2f + phosphor * 0.5f);
                pixels[offset + 2] = Byte(tile.B + grain - caravan * 0.5f - phosphor * 0.3f);
                pixels[offset + 3] = 255;
            }
        }
        return pixels;
    }

    /// <summary>
    /// Scales a 0–1 channel to 0–255, rounds it, and clamps it, so out-of-range tints saturate
    /// rather than wrap.
    /// </summary>
    private static byte Byte(float value) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value * 255)));

    /// <summary>
    /// Returns value noise in [-1, 1] over a lattice with frequency cells per unit. Lattice indices
    /// wrap modulo frequency, so the pattern repeats every 1 unit in u and v, and seed selects an
    /// independent pattern.
    /// </summary>
    private static float Periodic(float u, float v, int frequency, int seed)
    {
        float Hash(int x, int y)
        {
            // The double modulo keeps wrapped indices non-negative for negative coordinates; for
            // example, -1 with frequency 11 becomes 10.
            var wx = ((x % frequency) + frequency) % frequency;
            var wy = ((y % frequency) + frequency) % frequency;
            var value = unchecked((uint)(wx * 374761393 + wy * 668265263 + seed * 1442695041));
            value = (value ^ (value >> 13)) * 1274126177;
            value ^= value >> 16;
            return (float)value / uint.MaxValue * 2 - 1;
        }
        var px = u * frequency;
        var pz = v * frequency;
        var x0 = (int)Math.Floor(px);
        var z0 = (int)Math.Floor(pz);
        var sx = LandscapePreviewLayout.Smooth(px - x0);
        var sz = LandscapePreviewLayout.Smooth(pz - z0);
        // Corner values are blended with weights eased by LandscapePreviewLayout.Smooth: first
        // along x on two rows, then between those rows along z.
        var a = Hash(x0, z0) + (Hash(x0 + 1, z0) - Hash(x0, z0)) * sx;
        var b = Hash(x0, z0 + 1) + (Hash(x0 + 1, z0 + 1) - Hash(x0, z0 + 1)) * sx;
        return a + (b - a) * sz;
    }
}

/// <summary>Sampled terrain heights and eye points for line-of-sight checks.</summary>
public sealed class BasinRevision3VistaField
{
    private readonly int _half;
    private readonly int _spacing;
    private readonly int _size;
    private readonly float[] _heights;
    private readonly RealmPoint[] _eyes;

    private BasinRevision3VistaField(int half, int spacing, RealmPoint[] eyes)
    {
        _half = half;
        _spacing = spacing;
        // Example: Build's half 768 with spacing 8 gives 1536 / 8 + 1 = 193 samples per side.
        _size = half * 2 / spacing + 1;
        _heights = new float[_size * _size];
        _eyes = eyes;
    }

    public static BasinRevision3VistaField Build(CancellationToken cancellation = default)
    {
        var eyes = new List<RealmPoint>();
        // Candidate eyes lie on a 32-unit lattice from -192 to 192 (13×13 points). Each kept eye
        // and each district centre is raised 3 units above the layout height.
        for (var x = -192; x <= 192; x += 32)
        {
            for (var z = -192; z <= 192; z += 32)
            {
                if (BasinRevision3Layout.InsideTravelBounds(x, 0, z)
                    && !BasinRevision3Layout.CaveOpening(x, z))
                {
                    eyes.Add(new RealmPoint(x, BasinRevision3Layout.Height(x, z) + 3f, z));
                }
            }
        }
        foreach (var district in BasinRevision3Layout.Districts)
        {
            eyes.Add(new RealmPoint(
                district.Center.X,
                BasinRevision3Layout.Height(district.Center.X, district.Center.Z) + 3f,
                district.Center.Z));
        }
        return Survey(
            768,
            8,
            BasinRevision3Layout.VisualHeight,
            eyes.ToArray(),
            cancellation);
    }

    public static BasinRevision3VistaField Survey(
        int half,
        int spacing,
        Func<float, float, float> height,
        RealmPoint[] eyes,
        CancellationToken cancellation = default)
    {
        // Requires the span 2 * half to be an exact multiple of spacing, so the last sample falls
        // on +half. Without at least one eye, Visible would have nothing to test.
        if (half < 1 || spacing < 1 || half * 2 % spacing != 0 || eyes.Length == 0)
        {
            throw new ArgumentException("Invalid vista survey.");
        }
        // The eye array is copied, so later changes to the caller's array do not alter the field.
        var field = new BasinRevision3VistaField(half, spacing, (RealmPoint[])eyes.Clone());
        for (var row = 0; row < field._size; row++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var column = 0; column < field._size; column++)
            {
                field._heights[row * field._size + column] =
                    height(column * spacing - half, row * spacing - half);
            }
        }
        return field;
    }

    public float Height(float x, float z)
    {
        // Positions clamp to the lattice, with the upper bound held just below _size - 1 so that
        // cellX + 1 stays in range. For example, x = 768 gives 191.999, so cellX = 191 and u =
        // 0.999.
        var ix = Math.Max(0f, Math.Min(_size - 1.001f, (x + _half) / _spacing));
        var iz = Math.Max(0f, Math.Min(_size - 1.001f, (z + _half) / _spacing));
        var cellX = (int)ix;
        var cellZ = (int)iz;
        var u = ix - cellX;
        var v = iz - cellZ;
        var i = cellZ * _size + cellX;
        return (_heights[i] * (1 - u) + _heights[i + 1] * u) * (1 - v)
            + (_heights[i + _size] * (1 - u) + _heights[i + _size + 1] * u) * v;
    }

    /// <summary>
    /// Returns true as soon as any eye has a clear line to the point at ground + crownHeight.
    /// </summary>
    public bool Visible(float x, float ground, float z, float crownHeight)
    {
        foreach (var eye in _eyes)
        {
            var dx = x - eye.X;
            var dz = z - eye.Z;
            var distance = (float)Math.Sqrt(dx * dx + dz * dz);
            var visible = true;
            // Marches in steps of at most one lattice spacing, testing only interior points. For
            // example, distance 20 with spacing 8 gives 3 steps, sampled at t = 1/3 and 2/3; at
            // least one point is always tested.
            var steps = Math.Max(2, (int)Math.Ceiling(distance / _spacing));
            for (var step = 1; step < steps; step++)
            {
                var t = step / (float)steps;
                // Terrain blocks the view only if it rises more than 3 units above the straight
                // sight line from the eye.
                if (Height(eye.X + dx * t, eye.Z + dz * t)
                    > eye.Y + (ground + crownHeight - eye.Y) * t + 3f)
                {
                    visible = false;
                    break;
                }
            }
            if (visible)
            {
                return true;
            }
        }
        return false;
    }
}
