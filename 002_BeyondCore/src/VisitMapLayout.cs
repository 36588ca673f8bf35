/*
 * Maps each valid area number to fixed world bounds and a raster size. It projects world points
 * into a letterboxed rectangle and rasterizes an RGBA terrain image. Ground height, walkways,
 * water, caves and an outer void are sampled from the per-area layout classes. Raster output
 * depends only on the area and on those samplers.
 */
namespace Beyond.Core;

using System;
using System.Threading;

/// <summary>Render-domain bounds and deterministic terrain samples for an exact Visit map.</summary>
public sealed class VisitMapLayout
{
    public readonly int Area;
    public readonly int Width;
    public readonly int Height;
    public readonly float MinX;
    public readonly float MaxX;
    public readonly float MinZ;
    public readonly float MaxZ;

    private VisitMapLayout(int area, float minX, float maxX, float minZ, float maxZ, int width, int height)
    {
        Area = area; MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ; Width = width; Height = height;
    }

    /// <summary>
    /// The valid areas are 1–20, 100, 101 and 111–116. For throws on any other value.
    /// </summary>
    public static bool ValidArea(int area) => area is >= 1 and <= 20 or 100 or 101 or >= 111 and <= 116;
    public static VisitMapLayout For(int area)
    {
        if (!ValidArea(area)) throw new ArgumentOutOfRangeException(nameof(area));
        // Example: each area from 1 to 20 maps 96 × 204 world units onto 128 × 272 pixels.
        if (area <= 20) return new(area, -48, 48, -102, 102, 128, 272);
        if (area == 100) return new(area, -500, 500, -500, 500, 256, 256);
        if (area == 101) return new(area, -70, 70, -70, 710, 128, 512);
        // Area 116 is wider to the west. It spans x from −528 to 224, where the other 11x areas
        // span −224 to 224.
        return area == 116 ? new(area, -528, 224, -224, 224, 384, 228) : new(area, -224, 224, -224, 224, 256, 256);
    }

    /// <summary>
    /// The envelope allows a 16-unit horizontal margin past the bounds and a fixed height band from
    /// −128 to 256.
    /// </summary>
    public bool InEnvelope(float x, float y, float z) => Finite(x) && Finite(y) && Finite(z) &&
        x >= MinX - 16 && x <= MaxX + 16 && z >= MinZ - 16 && z <= MaxZ + 16 && y >= -128 && y <= 256;
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>Projects one enclosed visible rectangle; the caller owns centring and compact geometry.</summary>
    public (float X, float Y) Project(float x, float z, float width, float height)
    {
        // One uniform scale fits both axes. The leftover space on the shorter axis is split
        // evenly, and z is flipped so MaxZ lands at Y = 0. Example: area 100 at 256 × 128 gives
        // scale 0.128 and a 64-pixel left offset.
        float scale = Math.Min(width / (MaxX - MinX), height / (MaxZ - MinZ));
        return ((width - ((MaxX - MinX) * scale)) * 0.5f + (x - MinX) * scale,
            (height - ((MaxZ - MinZ) * scale)) * 0.5f + (MaxZ - z) * scale);
    }

    /// <summary>
    /// Area 116 takes heights from one layout west of x = −224 and from another layout elsewhere.
    /// </summary>
    private float Ground(float x, float z) => Area switch
    {
        <= 20 => (float)FloorTerrain.Height(Area, x, z), 100 => SharedRealmLayout.Height(x, z),
        101 => LandscapePreviewLayout.CollisionHeight(x, z, 16, 16), 111 => LegacyBasinLayout.CollisionHeight(x, z),
        112 => BasinRevision2Layout.CollisionHeight(x, z), 113 => BasinRevision3Layout.CollisionHeight(x, z),
        114 => BasinRevision4Layout.CollisionHeight(x, z), 115 => BasinRevision5Layout.CollisionHeight(x, z),
        _ => x < -224 ? AuricEnclaveLayout.Height(x, z) : FracturedBasinLayout.CollisionHeight(x, z)
    };

    /// <summary>
    /// Returns the shortest distance from the point to any segment of the polylines. The projection
    /// parameter u is clamped to 0–1, and the .001 floor keeps a zero-length segment from dividing
    /// by zero. With no segments the result is the square root of float.MaxValue.
    /// </summary>
    private static float Distance(RealmPoint[][] paths, float x, float z)
    {
        float best = float.MaxValue;
        foreach (RealmPoint[] path in paths) for (int i = 1; i < path.Length; i++)
        {
            RealmPoint a = path[i - 1], b = path[i];
            float dx = b.X - a.X, dz = b.Z - a.Z, u = Math.Max(0, Math.Min(1, ((x - a.X) * dx + (z - a.Z) * dz) / Math.Max(.001f, dx * dx + dz * dz)));
            float px = x - a.X - dx * u, pz = z - a.Z - dz * u; best = Math.Min(best, px * px + pz * pz);
        }
        return (float)Math.Sqrt(best);
    }

    private static byte Byte(float value) => (byte)Math.Max(0, Math.Min(255, value));

    /// <summary>Returns opaque RGBA8 rows, top north, left west; terminal-only contours are never pixels.</summary>
    public byte[] Raster(CancellationToken cancellation)
    {
        // Pixels are row-major with 4 bytes each. Row y samples z linearly from MinZ at row 0 to
        // MaxZ at the last row.
        byte[] pixels = new byte[Width * Height * 4];
        FloorRoute route = Area <= 20 ? FloorRoute.For(Area) : null;
        for (int y = 0; y < Height; y++)
        {
            // Cancellation is checked once per row, not per pixel.
            cancellation.ThrowIfCancellationRequested(); float z = MinZ + (MaxZ - MinZ) * y / (Height - 1);
            for (int x = 0; x < Width; x++)
            {
                float wx = MinX + (MaxX - MinX) * x / (Width - 1), ground = Ground(wx, z);
                // The height shade t is ground clamped over −20 to 120. Example: ground 50 gives t
                // = 0.5 and the colour (62, 74.5, 83).
                float t = Math.Max(0, Math.Min(1, (ground + 20) / 140f)); float r = 32 + t * 60, g = 42 + t * 65, b = 48 + t * 70;
                bool walkway = route != null ? NumberedSceneryPlan.Clearance(Area, wx, z) < 0 : Area == 116 ?
                    AuricEnclaveLayout.RouteDistance(wx, z, out _) < 6 || FracturedBasinLayout.RouteDistance(wx, z) < 3 :
                    Area == 100 ? Distance(SharedRealmLayout.Paths, wx, z) < 7 : Area == 101 && Math.Abs(wx - LandscapePreviewLayout.PathX(z)) < 7;
                // Overrides are applied in order, so later ones win: water, then walkway, then
                // cave stripes, then the void outside radius 500.
                if (Area == 116 && FracturedBasinLayout.WaterAt(wx, z, ground) > ground + .05f) { r = 30; g = 66; b = 99; }
                if (walkway) { r = 139 + t * 25; g = 141 + t * 25; b = 131 + t * 25; }
                // (x + y) % 6 < 3 draws diagonal stripes three pixels wide.
                if ((Area == 116 ? FracturedBasinLayout.CaveDistance(wx, z, out _) < 2 : Area == 100 && Distance(SharedRealmLayout.Caves, wx, z) < 4) && (x + y) % 6 < 3)
                { r = 155; g = 116; b = 193; }
                // 250000 is 500², so this darkens everything outside a circle of radius 500 around
                // the origin.
                if (Area == 100 && wx * wx + z * z > 250000) { r = 14; g = 18; b = 29; }
                int i = (y * Width + x) * 4; pixels[i] = Byte(r); pixels[i + 1] = Byte(g); pixels[i + 2] = Byte(b); pixels[i + 3] = 255;
            }
        }
        return pixels;
    }
}
