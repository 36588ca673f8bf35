/*
 * Immutable room position in X and Z, with height and radius; the radius defaults to 11.
 */
namespace Beyond.Core;

public readonly struct RouteRoom
{
    public RouteRoom(double x, double z, double height, double radius = 11) { X = x; Z = z; Height = height; Radius = radius; }
    public double X { get; }
    public double Z { get; }
    public double Height { get; }
    public double Radius { get; }
}
