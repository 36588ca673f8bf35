/*
 * Places a building footprint relative to a district centre and measures the signed horizontal
 * distance from a point to it, negative inside and positive outside.
 */
using System;

namespace Beyond.Core;

public readonly struct BasinRevision3Building
{
    public readonly int District;
    public readonly BasinBuildingKind Kind;
    public readonly RealmPoint Floor;
    public readonly int Width, Depth;
    public readonly float Yaw;
    private readonly float _cos, _sin;

    public BasinRevision3Building(int district, BasinBuildingKind kind, float dx, float dz,
        int width, int depth, float yaw = 0f)
    {
        // district must be a valid index into Districts.
        var center = BasinRevision3Layout.Districts[district].Center;
        District = district; Kind = kind;
        Floor = new RealmPoint(center.X + dx, center.Y + .16f, center.Z + dz);
        Width = width; Depth = depth; Yaw = yaw;
        // Cosine and sine of the negated yaw are cached so Distance can rotate world offsets into
        // the building's local frame.
        _cos = (float)Math.Cos(-yaw * Math.PI / 180d);
        _sin = (float)Math.Sin(-yaw * Math.PI / 180d);
    }

    public float Distance(float x, float z)
    {
        var rx = x - Floor.X; var rz = z - Floor.Z;
        var lx = rx * _cos - rz * _sin;
        var lz = rx * _sin + rz * _cos;
        // Broken towers are circles of radius Width/2, and Depth is ignored.
        if (Kind == BasinBuildingKind.BrokenTower)
            return (float)Math.Sqrt(lx * lx + lz * lz) - Width * .5f;
        var dx = Math.Abs(lx) - Width * .5f;
        var dz = Math.Abs(lz) - Depth * .5f;
        // Inside the box, the nearest wall gives the negative distance; outside, only the axes
        // that overshoot count. Example: Width 4, Depth 2 and local point (3,0) give dx 1 and dz
        // -1, so the distance is 1.
        if (dx <= 0 && dz <= 0) return Math.Max(dx, dz);
        return (float)Math.Sqrt(Math.Max(0, dx) * Math.Max(0, dx)
                              + Math.Max(0, dz) * Math.Max(0, dz));
    }
}
