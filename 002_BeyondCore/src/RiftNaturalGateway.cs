/*
 * Chooses one of five arch meshes for each natural room and derives where the arch stands and how
 * much flat ground it needs. Each gateway is built once in the static arrays. Its constructor
 * reads the mesh bounds to push the arch outward, measures the inner edge of the floor pad, and
 * snaps the pad extents to the 2 m grid. Point rotates local (across, outward) coordinates onto a
 * side, and Placement, Transform and GroundReserveDistance all work in that frame.
 */
using System;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>
    /// One chosen arch per natural room. Deterministic, observer-independent.
    /// </summary>
    public sealed class RiftNaturalGateway
    {
        public const string Revision = "natural-gateway-1-arch-measured-ground";
        /// <summary>Outward coordinate of every socket plane.</summary>
        public const float SocketPlane = 28f;
        /// <summary>The socket's own floor lane is 15 m wide.</summary>
        public const float SocketFloorHalfWidth = 7.5f;
        /// <summary>Measured arch-foot to ground-cut distance at the opening flanks.</summary>
        public const float GroundMargin = .35f;
        /// <summary>Vertical offset of every placed arch.</summary>
        public const float VerticalOffset = -.06f;

        private RiftNaturalGateway(string meshId)
        {
            Mesh = RiftStoneKit.ById[meshId];
            MeshId = meshId;
            // Pushes the arch out until its farthest point sits at 31, but never more than 28.25
            // out: Max.Z 4 gives 27, and Max.Z 2 is capped at 28.25.
            CentreOutward = System.Math.Min(28.25f, 31 - Mesh.Bounds.Max.Z);
            FloorInnerEdge = CentreOutward + Mesh.Bounds.Min.Z - GroundMargin;
            // Half width 7.5 rounds up to the even value 8, and the inner edge rounds down, for
            // example 24.7 to 24, so the snapped pad always covers the measured one.
            FlatGridHalfWidth = (float)System.Math.Ceiling(FloorHalfWidth / 2) * 2;
            FlatGridInnerEdge = (float)System.Math.Floor(FloorInnerEdge / 2) * 2;
        }

        public string MeshId { get; }
        public RiftStoneMesh Mesh { get; }
        public float CentreOutward { get; }
        public float Y => VerticalOffset;
        public float FloorHalfWidth => SocketFloorHalfWidth;
        public float FloorInnerEdge { get; }
        public float FloorOuterEdge => SocketPlane;
        public float FlatGridHalfWidth { get; }
        public float FlatGridInnerEdge { get; }

        /// <summary>
        /// Array order decides which arch each index receives, and both arrays sit above
        /// ContentHash so they are filled when its initializer runs.
        /// </summary>
        static readonly RiftNaturalGateway[] Ordinary = { new RiftNaturalGateway("arch_weathered_gate"),
            new RiftNaturalGateway("arch_high_fracture"), new RiftNaturalGateway("arch_low_bridge") };
        static readonly RiftNaturalGateway[] Heavy = { new RiftNaturalGateway("arch_broad_span"),
            new RiftNaturalGateway("arch_split_crown") };

        /// <summary>Guardian rooms take the heavy arches.</summary>
        public static RiftNaturalGateway For(int naturalIndex, bool guardian = false)
        {
            if (naturalIndex is < 0 or >= 31)
            {
                throw new ArgumentOutOfRangeException(nameof(naturalIndex));
            }
            // Index 7 takes Ordinary[7 % 3], arch_high_fracture, or Heavy[7 % 2],
            // arch_split_crown, in a guardian room.
            return guardian ? Heavy[naturalIndex % Heavy.Length] : Ordinary[naturalIndex % Ordinary.Length];
        }

        public static RiftNaturalGateway For(RiftRoomBlueprint room)
        {
            if (room.Natural == null) throw new ArgumentException("A natural room is required.", nameof(room));
            return For(room.Template.NaturalIndex, room.Template.Category == RiftRoomCategory.Guardian);
        }

        /// <summary>Rotates (across, outward) onto one socket side: 0 north, 1 east, 2 south, 3 west.</summary>
        public static (float x, float z) Point(int side, float across, float outward)
        {
            // Each side turns the frame a further 90°; on side 1, outward becomes +x and across
            // becomes −z.
            switch (side)
            {
                case 0: return (across, outward);
                case 1: return (outward, -across);
                case 2: return (-across, -outward);
                case 3: return (-outward, across);
                default: throw new ArgumentOutOfRangeException(nameof(side));
            }
        }

        /// <summary>Where this piece stands on one socket side, for the scene and the navmesh alike.</summary>
        public RiftStoneRoomPlacement Placement(int side)
        {
            var (x, z) = Point(side, 0, CentreOutward);
            // The rotation in degrees follows the side: 0, 90, 180 or 270.
            return new RiftStoneRoomPlacement(MeshId, x, Y, z, side * 90, 1f);
        }

        /// <summary>A standing mesh vertex carried onto that side.</summary>
        public (float x, float y, float z) Transform(int side, (float across, float height, float outward) vertex)
        {
            var (x, z) = Point(side, vertex.across, vertex.outward + CentreOutward);
            return (x, vertex.height + Y, z);
        }

        /// <summary>How much grid is needed to keep this natural floor complete at (x, z).</summary>
        public float GroundReserveDistance(float x, float z)
        {
            // Gives the distance to the nearer of two crossing flat strips: |x| ≤
            // FlatGridHalfWidth with |z| ≥ FlatGridInnerEdge, and the same with the axes swapped,
            // or zero inside either. With 8 and 24, the point (10, 20) is 2 and 4 away from the
            // first strip, giving √20 ≈ 4.47. All four sides count, whichever sockets a room has.
            float istx = System.Math.Abs(x), istz = System.Math.Abs(z);
            float dx1 = System.Math.Max(0, istx - FlatGridHalfWidth),
                dz2 = System.Math.Max(0, FlatGridInnerEdge - istz),
                dz1 = System.Math.Max(0, istz - FlatGridHalfWidth),
                dx2 = System.Math.Max(0, FlatGridInnerEdge - istx);
            return (float)System.Math.Sqrt(System.Math.Min(dx1 * dx1 + dz2 * dz2, dz1 * dz1 + dx2 * dx2));
        }

        public static string ContentHash { get; } = RiftDigest.Compute(writer =>
        {
            writer.Write(Revision);
            writer.Write(SocketPlane);
            writer.Write(SocketFloorHalfWidth);
            writer.Write(GroundMargin);
            writer.Write(VerticalOffset);
            // Derived values are written for each gateway, so a changed mesh bound also changes
            // the digest.
            foreach (var gateway in Ordinary.Concat(Heavy))
            {
                writer.Write(gateway.MeshId);
                writer.Write(gateway.CentreOutward);
                writer.Write(gateway.FloorInnerEdge);
                writer.Write(gateway.FlatGridHalfWidth);
                writer.Write(gateway.FlatGridInnerEdge);
            }
        });
    }
}
