/*
 * Describes authored basin structures and cave rock placement in plain geometry.
 * BasinRevision4Building stores an oriented footprint and measures a signed distance from a point
 * to it, using a circle for broken towers and a rotated rectangle otherwise.
 * BasinRevision4CaveRockPlan walks a cave path polyline and drops rock sections at jittered
 * intervals along its length, producing BasinRevision4RockSection records with heading, side
 * direction, extents and a style.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Oriented footprint of an authored basin building.</summary>
public readonly struct BasinRevision4Building
{
    public readonly int District;
    public readonly BasinBuildingKind Kind;
    public readonly RealmPoint Floor;
    public readonly int Width;
    public readonly int Depth;
    public readonly float Yaw;
    private readonly float _cos;
    private readonly float _sin;

    public BasinRevision4Building(
        int district,
        BasinBuildingKind kind,
        float dx,
        float dz,
        int width,
        int depth,
        float yaw = 0)
    {
        // The floor is placed relative to the district centre and lifted 0.16 above it.
        var center = BasinRevision4Layout.Districts[district].Center;
        District = district;
        Kind = kind;
        Floor = new RealmPoint(center.X + dx, center.Y + 0.16f, center.Z + dz);
        Width = width;
        Depth = depth;
        Yaw = yaw;
        // The cosine and sine of -yaw are cached once, so Distance can rotate query points into
        // the footprint's local axes without trigonometry.
        _cos = (float)Math.Cos(-yaw * Math.PI / 180);
        _sin = (float)Math.Sin(-yaw * Math.PI / 180);
    }

    public BasinRevision4Building(
        int district,
        BasinBuildingKind kind,
        RealmPoint floor,
        int width,
        int depth,
        float yaw = 0)
    {
        District = district;
        Kind = kind;
        Floor = floor;
        Width = width;
        Depth = depth;
        Yaw = yaw;
        _cos = (float)Math.Cos(-yaw * Math.PI / 180);
        _sin = (float)Math.Sin(-yaw * Math.PI / 180);
    }

    /// <summary>
    /// Signed distance: negative inside, positive outside. For example, with Width 4, Depth 2 and
    /// yaw 0, a point 3 units along x gives qx = 1, qz = -1, so 1; a point 0.5 along x gives
    /// max(-1.5, -1) = -1.
    /// </summary>
    public float Distance(float x, float z)
    {
        var dx = x - Floor.X;
        var dz = z - Floor.Z;
        var rx = dx * _cos - dz * _sin;
        var rz = dx * _sin + dz * _cos;
        if (Kind == BasinBuildingKind.BrokenTower)
        {
            // Broken towers use a circle of radius Width / 2, and Depth is ignored.
            return (float)Math.Sqrt(rx * rx + rz * rz) - Width * 0.5f;
        }
        var qx = Math.Abs(rx) - Width * 0.5f;
        var qz = Math.Abs(rz) - Depth * 0.5f;
        return qx <= 0 && qz <= 0
            ? Math.Max(qx, qz)
            : (float)Math.Sqrt(Math.Max(qx, 0) * Math.Max(qx, 0) + Math.Max(qz, 0) * Math.Max(qz, 0));
    }
}

/// <summary>Chord-local rock surface around the walkable cave conduit.</summary>
public readonly struct BasinRevision4RockSection
{
    public readonly RealmPoint Center;
    public readonly float SideX;
    public readonly float SideZ;
    public readonly float Yaw;
    public readonly float Span;
    public readonly float LeftOffset;
    public readonly float RightOffset;
    public readonly int Style;

    public BasinRevision4RockSection(
        RealmPoint center,
        float sx,
        float sz,
        float yaw,
        float span,
        float left,
        float right,
        int style)
    {
        Center = center;
        SideX = sx;
        SideZ = sz;
        Yaw = yaw;
        Span = span;
        LeftOffset = left;
        RightOffset = right;
        Style = style;
    }
}

public static class BasinRevision4CaveRockPlan
{
    /// <summary>
    /// Reads path[0] for the seed, so it needs a non-empty path. The same first point always yields
    /// the same jitter. At most 28 sections are produced.
    /// </summary>
    public static IReadOnlyList<BasinRevision4RockSection> Create(RealmPoint[] path)
    {
        var result = new List<BasinRevision4RockSection>();
        var random = new Random(unchecked((int)path[0].X * 137 + (int)path[0].Z * 317 + 91271));
        var accumulated = 0f;
        var nominal = 0f;
        for (var i = 1; i < path.Length && result.Count < 28; i++)
        {
            var a = path[i - 1];
            var b = path[i];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var dz = b.Z - a.Z;
            var length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
            // nominal is the arc length of the next section and accumulated is the length of the
            // segments already passed. The first section sits at path[0], and each later one is
            // 5.4 to 8.6 units further along the path.
            while (nominal <= accumulated + length && result.Count < 28)
            {
                // A zero-length segment would give NaN here, so t is taken as 0 instead, placing
                // the section at a.
                var t = length > 0f ? Math.Max(0f, Math.Min(1f, (nominal - accumulated) / length)) : 0f;
                var center = new RealmPoint(a.X + dx * t, a.Y + dy * t, a.Z + dz * t);
                // The source extent ranges over 9.8 to 12.4 and is stored as the section's Span.
                // The left and right offsets start from half of it plus 3.8 (8.7 to 10.0), then
                // gain up to 1.2 and 1.6 extra respectively.
                var source = 9.8f + (float)random.NextDouble() * 2.6f;
                var span = source * 0.5f + 3.8f;
                var left = span + (float)random.NextDouble() * 1.2f;
                var right = span + (float)random.NextDouble() * 1.6f;
                // The heading follows the segment direction in degrees, measured from +z toward
                // +x, with ±27 degrees of random jitter.
                var yaw = (float)(Math.Atan2(dx, dz) * 180 / Math.PI)
                    + (float)random.NextDouble() * 54f - 27f;
                // The side vector (dz, -dx) / horizontal is the unit perpendicular to the segment
                // in the ground plane. Style is a random value from 0 to 3.
                result.Add(new BasinRevision4RockSection(
                    center, dz / horizontal, -dx / horizontal, yaw, source, left, right,
                    random.Next(4)));
                nominal += 5.4f + (float)random.NextDouble() * 3.2f;
            }
            accumulated += length;
        }
        return result.AsReadOnly();
    }
}
