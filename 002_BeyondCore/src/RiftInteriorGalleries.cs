/*
 * Adds raised gallery tiles to a floor list in bands of two or three columns beside the room
 * centre. Tiles go on the positive-x side only, or on both sides when pattern is a multiple of 3.
 * A side without its East or West opening gets one gallery along the full depth that ramps up,
 * holds a plateau and ramps down. An opened side gets two ramps that start at z = ±7 and climb
 * outward. The footprint callback decides which (x, z) cells may hold a tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    internal static class RiftInteriorGalleries
    {
        internal static void Add(List<RiftFloorTile> floor, RiftSocket openings, int width, int depth,
            int pattern, float bossRadius, Func<int, int, bool> footprint)
        {
            int primary = pattern % 3 == 0 ? -1 : 1;
            foreach (int side in pattern % 3 == 0 ? new[] { primary, -primary } : new[] { primary })
            {
                // Columns start clear of any boss radius and step by 2. Width 20 with no boss
                // gives 11, 13 and 15: at most three, and never past width − 3.
                int first = bossRadius > 0 ? (int)bossRadius + 7 : width < 16 ? 9 : 11;
                var columns = new List<int>();
                for (int n = first; n <= width - 3 && columns.Count < 3; n += 2) columns.Add(n * side);
                if (columns.Count < 2) continue;

                if (!openings.HasFlag(side > 0 ? RiftSocket.East : RiftSocket.West))
                {
                    int end = depth - 3;
                    bool Fits(int z) => columns.All(x => footprint(x, z));
                    while (end >= 7 && (!Fits(end) || !Fits(-end))) end -= 2;
                    int stations = (end - (-end)) / 2 + 1;
                    int compression = Math.Min(8, (stations - 2) / 2);
                    // Stations equal end + 1, so compression reaches 3 only when end ≥ 7; an end
                    // that the search pushed below 7 is always skipped here.
                    if (compression < 3) continue;
                    for (int step = 0; step < stations; step++)
                    {
                        int z = -end + step * 2;
                        // With end 17 there are 18 stations and compression 8: raise goes 0.25,
                        // 0.75, up to 4 in the middle, then back down symmetrically.
                        float raise = .5f * Math.Min(compression, Math.Min(step + .5f, stations - step - .5f));
                        float slope = step < compression ? .25f : step >= stations - compression ? -.25f : 0;
                        foreach (int x in columns) floor.Add(new RiftFloorTile(x, z, raise, slope, true));
                    }
                    continue;
                }

                foreach (int depthSide in new[] { -1, 1 })
                {
                    var stations = new List<int>();
                    for (int n = 7; n <= depth - 3 && columns.All(x => footprint(x, n * depthSide)); n += 2)
                        stations.Add(n * depthSide);
                    int compression = Math.Min(depthSide < 0 ? 5 : 6, stations.Count - 2);
                    if (compression < 2) continue;
                    for (int step = 0; step < stations.Count; step++)
                    {
                        // Raise climbs 0.6 per station and stops at compression. On the positive
                        // side with eight stations it goes 0.3, 0.9 up to 3.3, then stays at 3.6.
                        float ordinal = Math.Min(step + .5f, compression);
                        float raise = ordinal * .6f;
                        float slope = step < compression ? depthSide * .3f : 0;
                        foreach (int x in columns) floor.Add(new RiftFloorTile(x, stations[step], raise, slope, true));
                    }
                }
            }
        }
    }
}
