/*
 * Immutable placement values for a floor: FloorDressing stores its own size and radius, while
 * FloorSite stores an integer variation and takes its radius from its kind. Both hold an X and Z
 * position and a yaw.
 */
namespace Beyond.Core
{
    public readonly struct FloorDressing
    {
        public FloorDressing(FloorDressingKind kind, double x, double z,
            double size, double yaw, double radius)
        {
            Kind = kind;
            X = x;
            Z = z;
            Size = size;
            Yaw = yaw;
            Radius = radius;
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
        public FloorSite(FloorSiteKind kind, double x, double z, double yaw,
            int variation = 0)
        {
            Kind = kind;
            X = x;
            Z = z;
            Yaw = yaw;
            Variation = variation;
        }

        public FloorSiteKind Kind { get; }
        public double X { get; }
        public double Z { get; }
        public double Yaw { get; }
        public int Variation { get; }
        /// <summary>
        /// Not stored: each read asks NumberedSiteBlueprint for the radius of Kind, so X, Z, Yaw
        /// and Variation play no part in it.
        /// </summary>
        public double Radius => NumberedSiteBlueprint.Radius(Kind);
    }
}
