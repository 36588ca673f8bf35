/*
 * Samples the basin terrain into fixed 449 by 449 cell grids, turns those samples into colour
 * textures, and tests whether points can be seen from a set of viewpoints. BasinSurfaceGrid.Build
 * evaluates the layout once per integer coordinate and then derives cave openings and shore
 * distances from the stored heights and water. After that, its queries read the arrays instead of
 * the layout. BasinTerrainArt reads a built grid's families and route distances to paint RGBA
 * atlases and tileable family textures. BasinVistaField keeps a coarser height survey over a wider
 * area and casts sight lines across it. PrepareCombat must run before Reserved can take combat
 * reservations into account.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Beyond.Core;

/// <summary>
/// Holds one value per integer coordinate from -224 to 224 on both axes, stored row by row along z,
/// so (x, z) lives at index (z + 224) * 449 + x + 224.
/// </summary>
public sealed class BasinSurfaceGrid
{
    public const int Half = 224;
    public const int Size = Half * 2 + 1;

    private readonly float[] _heights = new float[Size * Size];
    private readonly float[] _routes = new float[Size * Size];
    private readonly float[] _caves = new float[Size * Size];
    private readonly float[] _water = new float[Size * Size];
    private readonly byte[] _families = new byte[Size * Size];
    /// <summary>
    /// Set only for cells -224..223 on each axis, one per unit square whose lower corner is that
    /// cell's coordinate.
    /// </summary>
    private readonly bool[] _openings = new bool[Size * Size];
    /// <summary>
    /// Approximate distance in world units to the nearest cell whose water sample is not negative
    /// infinity.
    /// </summary>
    private readonly float[] _shore = new float[Size * Size];
    /// <summary>
    /// Null until PrepareCombat runs, and Reserved skips the combat check while it is null.
    /// </summary>
    public BasinCombatGround? Combat { get; private set; }

    public void PrepareCombat(CancellationToken cancellation = default)
    {
        // The combat ground is built from this grid, so this belongs after Build has filled the
        // arrays.
        Combat = BasinCombatGround.Build(this, cancellation);
    }

    private BasinSurfaceGrid() { }

    public static BasinSurfaceGrid Build(CancellationToken cancellation = default)
        => Build(cancellation, false);

    public static BasinSurfaceGrid BuildAuric(CancellationToken cancellation = default)
        => Build(cancellation, true);

    private static BasinSurfaceGrid Build(CancellationToken cancellation, bool auric)
    {
        // In auric mode the approach height receives the basin height as input, so both layouts
        // are evaluated for every sample.
        float H(float xx, float zz) => !auric
            ? FracturedBasinLayout.Height(xx, zz)
            : AuricEnclaveLayout.ApproachHeight(xx, zz, FracturedBasinLayout.Height(xx, zz));

        var grid = new BasinSurfaceGrid();
        for (var z = -Half; z <= Half; z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = -Half; x <= Half; x++)
            {
                var index = (z + Half) * Size + x + Half;
                var height = H(x, z);
                // Edge rows and columns take heights interpolated linearly between samples 8 units
                // apart instead of the raw layout value. For example, z = 13 gives left = 8 and t
                // = 5/8, blending H(x, 8) and H(x, 16), while z = -3 floors to left = -8 with t =
                // 5/8. At a corner where both tests hold, the z-edge result is the one kept.
                if (Math.Abs(x) == Half)
                {
                    var left = (int)Math.Floor(z / 8f) * 8;
                    height = Lerp(H(x, left), H(x, left + 8), (z - left) / 8f);
                }
                if (Math.Abs(z) == Half)
                {
                    var left = (int)Math.Floor(x / 8f) * 8;
                    height = Lerp(H(left, z), H(left + 8, z), (x - left) / 8f);
                }
                grid._heights[index] = height;
                grid._routes[index] = FracturedBasinLayout.RouteDistance(x, z);
                // Here the route distance is the nearer of the basin and enclave routes, so either
                // network counts for Reserved and for the art shading.
                if (auric) grid._routes[index] = Math.Min(grid._routes[index], AuricEnclaveLayout.RouteDistance(x, z, out _));
                grid._caves[index] = FracturedBasinLayout.CaveDistance(x, z, out _);
                grid._water[index] = FracturedBasinLayout.WaterAt(x, z, height);
                grid._families[index] = (byte)FracturedBasinLayout.FamilyAtHeight(x, z, height);
            }
        }
        // Openings are tested at cell centres through the grid's own interpolated Height, so this
        // pass must follow the height pass. A square counts only if all four of its corners have
        // cave floor.
        for (var z = -Half; z < Half; z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = -Half; x < Half; x++)
            {
                var cave = FracturedBasinLayout.CaveDistance(x + .5f, z + .5f, out var tangent);
                grid._openings[(z + Half) * Size + x + Half] = (FracturedBasinLayout.OnCaveApron(x + .5f, z + .5f) || FracturedBasinLayout.CaveOpening(cave, tangent, grid.Height(x + .5f, z + .5f)))
                    && FracturedBasinLayout.CaveHasFloor(x, z) && FracturedBasinLayout.CaveHasFloor(x + 1, z) && FracturedBasinLayout.CaveHasFloor(x, z + 1) && FracturedBasinLayout.CaveHasFloor(x + 1, z + 1);
            }
        }
        // Seeds the distance transform: cells with water start at 0 and dry ones at 10000.
        for (var i = 0; i < grid._shore.Length; i++)
            grid._shore[i] = float.IsNegativeInfinity(grid._water[i]) ? 10000f : 0f;
        // Forward chamfer pass. Each interior cell takes the minimum of its own value, its left
        // and upper neighbours plus 1, and its upper diagonals plus 1.414214 (about √2). Together
        // with the reverse pass this spreads distance from water in every direction.
        for (var z = 1; z < Size; z++)
        {
            for (var x = 1; x < Size - 1; x++)
            {
                var index = z * Size + x;
                grid._shore[index] = Math.Min(grid._shore[index], Math.Min(grid._shore[index - 1] + 1f,
                    Math.Min(grid._shore[index - Size] + 1f, Math.Min(grid._shore[index - Size - 1], grid._shore[index - Size + 1]) + 1.414214f)));
            }
        }
        cancellation.ThrowIfCancellationRequested();
        // Reverse pass over the right, lower and lower-diagonal neighbours, so distances also
        // travel back toward lower indices.
        for (var z = Size - 2; z >= 0; z--)
        {
            for (var x = Size - 2; x > 0; x--)
            {
                var index = z * Size + x;
                grid._shore[index] = Math.Min(grid._shore[index], Math.Min(grid._shore[index + 1] + 1f,
                    Math.Min(grid._shore[index + Size] + 1f, Math.Min(grid._shore[index + Size - 1], grid._shore[index + Size + 1]) + 1.414214f)));
            }
        }
        return grid;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    /// <summary>
    /// Rounds to the nearest cell with .NET's default round-half-to-even, so 3.5 becomes 4 but 2.5
    /// becomes 2. It then clamps to the grid, so points beyond ±224 read the nearest edge sample.
    /// </summary>
    private static int Index(float x, float z) => Math.Max(0, Math.Min(Size - 1, (int)Math.Round(z) + Half)) * Size + Math.Max(0, Math.Min(Size - 1, (int)Math.Round(x) + Half));

    /// <summary>
    /// Outside the grid it falls back to the layout's collision height. Inside, it splits each unit
    /// cell along the diagonal from (1,0) to (0,1) and interpolates on the triangle holding the
    /// point. For x = 3.25 and z = 7.5, tx = .25 and tz = .5 sum to .75, so the result is h00 +
    /// (h10 - h00) * .25 + (h01 - h00) * .5.
    /// </summary>
    public float Height(float x, float z)
    {
        if (x < -Half || x > Half || z < -Half || z > Half) return FracturedBasinLayout.CollisionHeight(x, z);
        // Clamping to Half - 1 keeps i + Size + 1 in range at x or z = 224, where tx or tz becomes
        // 1 and the last cell's far edge is read.
        var left = Math.Min(Half - 1, (int)Math.Floor((double)x));
        var front = Math.Min(Half - 1, (int)Math.Floor((double)z));
        var tx = x - left;
        var tz = z - front;
        var i = (front + Half) * Size + left + Half;
        var h00 = _heights[i];
        var h10 = _heights[i + 1];
        var h01 = _heights[i + Size];
        var h11 = _heights[i + Size + 1];
        return tx + tz <= 1 ? h00 + (h10 - h00) * tx + (h01 - h00) * tz
            : h11 + (h01 - h11) * (1 - tx) + (h10 - h11) * (1 - tz);
    }

    public int Family(float x, float z) => _families[Index(x, z)];
    public float Water(float x, float z) => _water[Index(x, z)];
    public float ShoreDistance(float x, float z) => _shore[Index(x, z)];
    public float RouteDistance(float x, float z) => _routes[Index(x, z)];

    /// <summary>
    /// A point is reserved when it lies within the margin of a combat reservation, a route (3.2
    /// plus .72), a cave (6 plus .72), any building, any place's floor circle, or a 10-unit circle
    /// around the eighth district's centre. Route and cave tests read the nearest cell's stored
    /// distance.
    /// </summary>
    public bool Reserved(float x, float z, float margin)
    {
        if (Combat?.Reserved(x, z, margin) == true) return true;
        var i = Index(x, z);
        if (_routes[i] < 3.2f + margin + .72f || _caves[i] < 6 + margin + .72f) return true;
        foreach (var b in FracturedBasinLayout.Buildings)
            if (b.Distance(x, z) < 1 + margin) return true;
        foreach (var place in BasinPlace.All)
        {
            var dx = x - place.Floor.X;
            var dz = z - place.Floor.Z;
            if (dx * dx + dz * dz < (place.Radius + margin) * (place.Radius + margin)) return true;
        }
        // Reads Districts[7], so the district list must hold at least eight entries.
        var c = FracturedBasinLayout.Districts[7].Center;
        var hx = x - c.X; var hz = z - c.Z;
        return hx * hx + hz * hz < (10 + margin) * (10 + margin);
    }

    /// <summary>
    /// Flooring picks the unit square whose lower corner is at or below the point; squares whose
    /// lower corner sits at 224 were never set and read false.
    /// </summary>
    public bool Opening(float x, float z)
    {
        var cellX = (float)Math.Floor(x);
        var cellZ = (float)Math.Floor(z);
        return _openings[Index(cellX, cellZ)];
    }
}

/// <summary>
/// Palette indices run 0..5, and any family outside that range is clamped to the nearest end.
/// </summary>
public static class BasinTerrainArt
{
    public const int Size = 256;
    private static readonly (float R, float G, float B)[] Palette =
    [
        (.39f, .45f, .32f), (.38f, .40f, .31f), (.64f, .55f, .40f),
        (.43f, .44f, .43f), (.88f, .91f, .94f), (.35f, .33f, .31f)
    ];

    public static (float R, float G, float B) Color(int family) => Palette[Math.Max(0, Math.Min(5, family))];

    /// <summary>
    /// Returns size * size RGBA bytes in rows along z. The near atlas is 2048 pixels over
    /// -224..224, about .22 units per pixel, and tints every pixel from the grid. The distant atlas
    /// is 1024 pixels over -768..768, 1.5 units per pixel, and samples a precomputed 97 by 97
    /// colour lattice instead.
    /// </summary>
    public static byte[] Atlas(BasinSurfaceGrid grid, bool distant,
        CancellationToken cancellation = default, Func<float, float, int>? horizonFamily = null)
    {
        var size = distant ? 1024 : 2048;
        var scale = distant ? 768f : 224;
        (float R, float G, float B)[]? distant_colors = null;
        // 97 lattice points at 16-unit spacing span exactly 1536 units, from -768 to 768.
        var distant_size = 97;
        var origin = -scale;
        if (distant)
        {
            distant_colors = new (float R, float G, float B)[distant_size * distant_size];
            for (var v = 0; v < distant_size; v++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (var u = 0; u < distant_size; u++)
                {
                    var x = u * 16 + origin;
                    var z = v * 16 + origin;
                    // Lattice points inside the grid use the full Tint. Beyond it, the colour
                    // comes from horizonFamily when one is supplied, otherwise from the layout's
                    // visual family, with no blur.
                    distant_colors[v * distant_size + u] = Math.Abs(x) <= 224 && Math.Abs(z) <= 224
                        ? Tint(grid, x, z)
                        : Color(horizonFamily?.Invoke(x, z) ?? FracturedBasinLayout.VisualFamily(x, z));
                }
            }
        }
        var pixels = new byte[size * size * 4];
        for (var z = 0; z < size; z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < size; x++)
            {
                var wx = (x + .5f) / size * (scale * 2) - scale;
                var wz = (z + .5f) / size * (scale * 2) - scale;
                (float R, float G, float B) color;
                if (!distant) color = Tint(grid, wx, wz);
                else
                {
                    (float R, float G, float B) Distant(float x, float y)
                    {
                        var u = (x - origin) / 16;
                        var v = (y - origin) / 16;
                        // Clamping to 95 keeps left + 1 inside the lattice. At the last distant
                        // pixel, wx ≈ 767.25 gives u ≈ 95.95, so left = 95 and the blend weight is
                        // .95.
                        var left = Math.Min(distant_size - 2, (int)u);
                        var front = Math.Min(distant_size - 2, (int)v);
                        u -= left;
                        v -= front;
                        return (((distant_colors![front * distant_size + left].R * (1 - u) + distant_colors[front * distant_size + left + 1].R * u) * (1 - v) + (distant_colors[(front + 1) * distant_size + left].R * (1 - u) + distant_colors[(front + 1) * distant_size + left + 1].R * u) * v),
                            ((distant_colors[front * distant_size + left].G * (1 - u) + distant_colors[front * distant_size + left + 1].G * u) * (1 - v) + (distant_colors[(front + 1) * distant_size + left].G * (1 - u) + distant_colors[(front + 1) * distant_size + left + 1].G * u) * v),
                            ((distant_colors[front * distant_size + left].B * (1 - u) + distant_colors[front * distant_size + left + 1].B * u) * (1 - v) + (distant_colors[(front + 1) * distant_size + left].B * (1 - u) + distant_colors[(front + 1) * distant_size + left + 1].B * u) * v));
                    }
                    color = Distant(wx, wz);
                }
                // Both noise layers take world units divided by 32, so the grain repeats every 32
                // units, and the same offset is added to all three channels.
                var texture = Periodic(wx / 32, wz / 32, 11, 293) * .012f + Periodic(wx / 32, wz / 32, 43, 837) * .007f;
                // Damps the grain on pale colours such as the brightest palette entry.
                if (color.R > .78f) texture *= .35f;
                var i = (z * size + x) * 4;
                pixels[i] = Byte(color.R + texture);
                pixels[i + 1] = Byte(color.G + texture);
                pixels[i + 2] = Byte(color.B + texture);
                pixels[i + 3] = 255;
            }
        }
        return pixels;
    }

    /// <summary>
    /// Averages nine bilinear family colours sampled on a 3 by 3 pattern 4 units apart, which blurs
    /// family borders over about 8 units. It then adds a red and green lift scaled by a shade
    /// derived from the bilinearly interpolated route distance.
    /// </summary>
    public static (float R, float G, float B) Tint(BasinSurfaceGrid grid, float x, float z)
    {
        static (float R, float G, float B) Interpolated(BasinSurfaceGrid grid, float x, float z)
        {
            var left = (float)Math.Floor(x);
            var front = (float)Math.Floor(z);
            var u = x - left;
            var v = z - front;
            float Blend(float p0, float p1, float p2, float p3) => (p0 * (1 - u) + p1 * u) * (1 - v) + (p2 * (1 - u) + p3 * u) * v;
            // Family rounds to the nearest stored cell, so these four reads land on the integer
            // corners around the point.
            var c00 = Color(grid.Family(left, front));
            var c10 = Color(grid.Family(left + 1, front));
            var c01 = Color(grid.Family(left, front + 1));
            var c11 = Color(grid.Family(left + 1, front + 1));
            return (Blend(c00.R, c10.R, c01.R, c11.R), Blend(c00.G, c10.G, c01.G, c11.G), Blend(c00.B, c10.B, c01.B, c11.B));
        }

        var red = 0f; var green = 0f; var blue = 0f;
        for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
            {
                var c = Interpolated(grid, x + dx * 4, z + dz * 4);
                red += c.R; green += c.G; blue += c.B;
            }
        var cellX = (float)Math.Floor(x);
        var cellZ = (float)Math.Floor(z);
        var tx = x - cellX;
        var tz = z - cellZ;
        var route = (grid.RouteDistance(cellX, cellZ) * (1 - tx) + grid.RouteDistance(cellX + 1, cellZ) * tx) * (1 - tz)
            + (grid.RouteDistance(cellX, cellZ + 1) * (1 - tx) + grid.RouteDistance(cellX + 1, cellZ + 1) * tx) * tz;
        var shade = 1 - LandscapePreviewLayout.Smooth((route - 1.2f) / 2);
        return (red / 9 + shade * .024f, green / 9 + shade * .011f, blue / 9);
    }

    /// <summary>
    /// Builds a 256 by 256 RGBA tile for one family. Each noise layer has an integer frequency and
    /// wraps its lattice, so the tile repeats seamlessly across its edges.
    /// </summary>
    public static byte[] Create(int family, bool path,
        CancellationToken cancellation = default)
    {
        var pixels = new byte[256 * 256 * 4];
        var color = Palette[Math.Max(0, Math.Min(5, family))];
        for (var z = 0; z < Size; z++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < Size; x++)
            {
                var u = x / (float)256;
                var v = z / (float)256;
                var texture = Periodic(u, v, 3, 713) * .030f
                    + Periodic(u, v, 11, 293) * .015f
                    + Periodic(u, v, 43, 837) * .007f
                    + Periodic(u, v, 113, 192) * .003f;
                // Family 4 gets weaker grain and no path wear.
                if (family == 4) texture *= .45f;
                // Path tiles raise red by .045 and lower green by .009 and blue by .0225.
                var worn = path && family != 4 ? .045f : 0;
                var i = (z * Size + x) * 4;
                // Family 3 gets streaks from only the positive half of a low-frequency layer,
                // which raises green and lowers red and blue.
                var stone = family == 3 ? Math.Max(0f, Periodic(u, v, 3, 563)) * .035f : 0;
                pixels[i] = Byte(color.R + texture + worn - stone * .4f);
                pixels[i + 1] = Byte(color.G + texture - worn * .2f + stone * .5f);
                pixels[i + 2] = Byte(color.B + texture - worn * .5f - stone * .3f);
                pixels[i + 3] = 255;
            }
        }
        return pixels;
    }

    /// <summary>
    /// Scales a 0..1 channel to 0..255 with rounding and clamps anything outside that range.
    /// </summary>
    private static byte Byte(float value) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value * 255)));

    /// <summary>
    /// Value noise in -1..1. It scales u and v by frequency, hashes the four surrounding integer
    /// corners and blends them with Smooth-weighted fractions. Because Hash wraps the corners
    /// modulo frequency, the result repeats whenever u or v grows by 1.
    /// </summary>
    private static float Periodic(float u, float v, int frequency, int seed)
    {
        static float Hash(int x, int y, int frequency, int seed)
        {
            // Positive modulo, so negative corners wrap too: x = -1 with frequency 11 becomes 10.
            x = (x % frequency + frequency) % frequency;
            y = (y % frequency + frequency) % frequency;
            unchecked
            {
                // unchecked lets the integer products wrap rather than throw under checked
                // arithmetic; the mixed bits are then scaled from the full unsigned range to
                // -1..1.
                var h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177;
                return (h ^ (h >> 16)) / (float)uint.MaxValue * 2 - 1;
            }
        }

        var sx = u * frequency;
        var sz = v * frequency;
        var left = (int)Math.Floor(sx);
        var front = (int)Math.Floor(sz);
        var tx = LandscapePreviewLayout.Smooth(sx - left);
        var tz = LandscapePreviewLayout.Smooth(sz - front);
        var top = Hash(left, front, frequency, seed) + (Hash(left + 1, front, frequency, seed) - Hash(left, front, frequency, seed)) * tx;
        var bottom = Hash(left, front + 1, frequency, seed) + (Hash(left + 1, front + 1, frequency, seed) - Hash(left, front + 1, frequency, seed)) * tx;
        return top + (bottom - top) * tz;
    }
}

/// <summary>
/// Stores a coarse height survey and a set of eye points, and answers whether a point's crown can
/// be seen from any eye.
/// </summary>
public sealed class BasinVistaField
{
    public static BasinVistaField Build(CancellationToken cancellation = default) => Build(null, cancellation);
    public static BasinVistaField BuildAuric(AuricSurfaceGrid surface, CancellationToken cancellation = default)
        => Build(surface, cancellation);
    private static BasinVistaField Build(AuricSurfaceGrid? surface, CancellationToken cancellation)
    {
        // Eyes sit 3 units above ground. They are placed on a 32-unit lattice within ±192 that
        // lies inside travel bounds and outside cave openings, and at every district centre. For
        // an auric surface they are also placed over x -496..-240, z -128..128 wherever the
        // enclave contains the point.
        var eyes = new List<RealmPoint>();
        for (var x = -192; x <= 192; x += 32)
            for (var z = -192; z <= 192; z += 32)
                if (FracturedBasinLayout.InsideTravelBounds(x, 0, z) && !FracturedBasinLayout.CaveOpening(x, z))
                    eyes.Add(new RealmPoint(x, (surface?.Height(x, z) ?? FracturedBasinLayout.Height(x, z)) + 3, z));
        foreach (var d in FracturedBasinLayout.Districts)
            eyes.Add(new RealmPoint(d.Center.X, (surface?.Height(d.Center.X, d.Center.Z)
                ?? FracturedBasinLayout.Height(d.Center.X, d.Center.Z)) + 3, d.Center.Z));
        if (surface is not null)
            for (var x = -496; x <= -240; x += 32)
                for (var z = -128; z <= 128; z += 32)
                    if (AuricEnclaveLayout.Contains(x, surface.Height(x, z), z))
                        eyes.Add(new RealmPoint(x, surface.Height(x, z) + 3, z));
        // The survey spans ±768 at 8-unit spacing and uses the visual height of whichever surface
        // was chosen.
        return Survey(768, 8, surface is null ? FracturedBasinLayout.VisualHeight : surface.VisualHeight, eyes.ToArray(), cancellation);
    }

    private readonly int _half, _spacing, _size;
    private readonly float[] _heights;
    private readonly RealmPoint[] _eyes;
    private BasinVistaField(int half, int spacing, RealmPoint[] eyes)
    {
        // _size counts lattice points including both ends, so half 768 and spacing 8 give 1536 / 8
        // + 1 = 193.
        _half = half; _spacing = spacing; _size = half * 2 / spacing + 1;
        _heights = new float[_size * _size]; _eyes = eyes;
    }

    public static BasinVistaField Survey(int half, int spacing, Func<float, float, float> height, RealmPoint[] eyes, CancellationToken cancellation = default)
    {
        // The divisibility test makes the last lattice point land exactly on +half.
        if (half < 1 || spacing < 1 || half * 2 % spacing != 0 || eyes.Length == 0) throw new ArgumentException("Invalid vista survey.");
        // The eye array is cloned, so later changes to the caller's array do not move the
        // viewpoints.
        var field = new BasinVistaField(half, spacing, (RealmPoint[])eyes.Clone());
        for (var iz = 0; iz < field._size; iz++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var ix = 0; ix < field._size; ix++)
                field._heights[iz * field._size + ix] = height(ix * spacing - half, iz * spacing - half);
        }
        return field;
    }

    public float Height(float x, float z)
    {
        // Clamping to _size - 1.001 keeps ix + 1 and iz + 1 inside the array, and points beyond
        // ±half read edge values.
        var gx = Math.Max(0f, Math.Min(_size - 1.001f, (x + _half) / _spacing));
        var gz = Math.Max(0f, Math.Min(_size - 1.001f, (z + _half) / _spacing));
        var ix = (int)gx; var iz = (int)gz; var tx = gx - ix; var tz = gz - iz;
        var i = iz * _size + ix;
        return (_heights[i] * (1 - tx) + _heights[i + 1] * tx) * (1 - tz) + (_heights[i + _size] * (1 - tx) + _heights[i + _size + 1] * tx) * tz;
    }

    /// <summary>
    /// Casts a line from each eye to crownHeight above the ground at the point, raised by a 3-unit
    /// clearance. It returns true as soon as one eye's line stays above the surveyed terrain at
    /// every interior sample.
    /// </summary>
    public bool Visible(float x, float ground, float z, float crownHeight)
    {
        const float clearance = 3;
        foreach (var eye in _eyes)
        {
            var dx = x - eye.X;
            var dz = z - eye.Z;
            var distance = MathF.Sqrt(dx * dx + dz * dz);
            // Takes about one sample per survey spacing and never fewer than 2. For example, 100
            // units at spacing 8 gives 13 samples testing t = 1/13 through 12/13, and both
            // endpoints are skipped.
            var samples = Math.Max(2, (int)MathF.Ceiling(distance / _spacing));
            var visible = true;
            for (var i = 1; i < samples; i++)
            {
                var t = i / (float)samples;
                var sightLine = eye.Y + (ground + crownHeight - eye.Y) * t + clearance;
                if (Height(eye.X + dx * t, eye.Z + dz * t) > sightLine) { visible = false; break; }
            }
            if (visible) return true;
        }
        return false;
    }
}
