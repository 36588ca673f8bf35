/*
 * Builds and caches the stone surfaces that frame indoor connector doorways. Closed and
 * outdoor-outdoor layouts get an empty list. Indoor layouts look up precomputed shoulder and
 * header boxes keyed by layout and door size. The cache is filled once from the warm layouts when
 * the type initializes, so Build serves only those combinations and throws for any other.
 * ContentHash folds the constants and the layout hash into one digest.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>Explicit intended closed 4.0m side-channel mouths between 8/12m indoor connectors, free at X=0 but shut against other pocket space.</summary>
public static class RiftConnectorJunction
{
    public const string Revision = "rift-indoor-junction-1-closed-side-channels";
    public const float Depth = 1.25f;
    public const float OuterMargin = 1f;
    public const float TopMargin = 1.25f;
    /// <summary>Immutable critical path: 1.25m threshold into connector, ordered connected edge, floor/ceiling/two walls, then 1.25m beyond outside or ordered sealed endcap.</summary>
    public static string ContentHash { get; } = RiftDigest.Compute(writer =>
    {
        // Changing any of these constants or the layout hash changes the digest.
        writer.Write(Revision); writer.Write(Depth); writer.Write(OuterMargin); writer.Write(TopMargin); writer.Write(RiftConnectorLayout.ContentHash);
    });
    static readonly IReadOnlyList<RiftStoneRoomSurface> Empty = Array.Empty<RiftStoneRoomSurface>();
    static readonly Dictionary<(RiftConnectorLayout Layout, int WorldWidth, int WorldHeight),
        IReadOnlyList<RiftStoneRoomSurface>> Cache = CreateCache();

    public static IReadOnlyList<RiftStoneRoomSurface> Build(RiftConnectorLayout layout, int indoorDoorWidth, int indoorDoorHeight)
    {
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        // Outdoor↔outdoor has one intended world contact; no mesh/collider/opening copy.
        if (layout.Style == RiftConnectorStyle.Closed || layout.Style == RiftConnectorStyle.OutdoorOutdoor) return Empty;
        // Only pairs cached at startup hit: width and height must be equal and be 8 or 12, such as
        // (8, 8) or (12, 12). Any other size throws below.
        if (Cache.TryGetValue((layout, indoorDoorWidth, indoorDoorHeight), out var surfaces)) return surfaces;
        throw new ArgumentException("Indoor junction must retain an actual8m/12m doorway within the mixed passage headroom.");
    }

    static Dictionary<(RiftConnectorLayout Layout, int WorldWidth, int WorldHeight), IReadOnlyList<RiftStoneRoomSurface>> CreateCache()
    {
        var cache = new Dictionary<(RiftConnectorLayout, int, int), IReadOnlyList<RiftStoneRoomSurface>>();
        foreach (var layout in RiftConnectorLayout.WarmLayouts)
        {
            if (layout.Style != RiftConnectorStyle.IndoorIndoor && layout.Style != RiftConnectorStyle.LargeIndoor) continue;
            foreach (int width in new[] { 8, 12 })
            {
                // Reject-not-clamp unrepresentable large proofs without affecting the warm 8/12 entries.
                if (width > layout.Height) continue;
                (float left, float right) connected = layout.StartOutdoor
                    ? (layout.End - 1.25f, layout.End)
                    : (layout.Start, layout.Start + 1.25f);
                float half = width * .5f;
                // The shoulders run from the outer mouth edge to the door edge on each side. For
                // example, width 8 gives half 4, so with a FloorHalfWidth of 5 they span -6 to -4
                // and 4 to 6.
                float mouthWidth = layout.FloorHalfWidth + OuterMargin;
                float mouthHeight = layout.Height + TopMargin;
                var surfaces = new[]
                {
                    RiftConnectorLayout.Box("Indoor junction left stone shoulder", -mouthWidth, -half,
                        connected.left, connected.right, -.8f, mouthHeight, true, false),
                    RiftConnectorLayout.Box("Indoor junction right stone shoulder", half, mouthWidth,
                        connected.left, connected.right, -.8f, mouthHeight, true, false),
                    RiftConnectorLayout.Box("Indoor junction stone header", -half, half, connected.left, connected.right,
                        width, mouthHeight, true, true)
                };
                // The read-only wrapper lets Build hand the same cached list to every caller.
                cache.Add((layout, width, width), Array.AsReadOnly(surfaces));
            }
        }
        return cache;
    }
}
