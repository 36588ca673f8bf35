/*
 * Immutable value records for generated floor content. Dressing items carry a kind, position,
 * size, yaw and radius. Sites carry a kind, position, yaw and a variation number.
 */
namespace Beyond.Core;

public readonly struct FloorDressing
{
    public FloorDressing(FloorDressingKind kind, double x, double z,
        double size, double yaw, double radius)
    {
        Kind = kind; X = x; Z = z; Size = size; Yaw = yaw; Radius = radius;
    }
    public FloorDressingKind Kind { get; }
    public double X { get; }
    public double Z { get; }
    public double Size { get; }
    public double Yaw { get; }
    public double Radius { get; }
}

public readonly struct FloorSite
{
    public FloorSite(FloorSiteKind kind, double x, double z, double yaw, int variation = 0)
    {
        Kind = kind; X = x; Z = z; Yaw = yaw; Variation = variation;
    }
    public FloorSiteKind Kind { get; }
    public double X { get; }
    public double Z { get; }
    public double Yaw { get; }
    /// <summary>
    /// Deterministic form selector for the site.
    /// </summary>
    public int Variation { get; }
    /// <summary>
    /// The radius is not stored; it is looked up from NumberedSiteBlueprint by site kind on each
    /// read.
    /// </summary>
    public double Radius => NumberedSiteBlueprint.Radius(Kind);
}
