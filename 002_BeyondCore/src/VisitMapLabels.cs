/*
 * Provides geometric tests used to place map labels so they stay clear of markers and on reachable
 * floor.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;

/// <summary>Pure clearance and containment predicates for pin-safe, clipped Visit labels.</summary>
public static class VisitMapLabels
{
    public static bool OverlapsMarker(float x, float y, float halfWidth, float halfHeight,
        float markerX, float markerY, float radius)
    {
        // dx and dy are the gaps from the marker to the nearest point of the rectangle. Both are
        // zero when the marker is inside it, and the radius test is strict.
        float dx = Math.Max(0, Math.Abs(markerX - x) - halfWidth), dy = Math.Max(0, Math.Abs(markerY - y) - halfHeight);
        return dx * dx + dy * dy < radius * radius;
    }

    /// <summary>Placement-cell footprint: every overlapped baked 2 cm floor cell must be reachable.</summary>
    public static bool FitsFloor(ISet<(int X, int Z)> cells, float x, float z,
        float halfWidth, float halfHeight)
    {
        // Cells are keyed by odd centre coordinates on a 2-unit grid. Example: x = 3 with half
        // width 1.5 checks cells 1, 3 and 5. The .0001 keeps an edge lying exactly on a cell
        // boundary from pulling in the next cell.
        int minX = (int)Math.Floor((x - halfWidth) / 2) * 2 + 1,
            maxX = (int)Math.Floor((x + halfWidth - .0001f) / 2) * 2 + 1;
        int minZ = (int)Math.Floor((z - halfHeight) / 2) * 2 + 1,
            maxZ = (int)Math.Floor((z + halfHeight - .0001f) / 2) * 2 + 1;
        for (int cz = minZ; cz <= maxZ; cz += 2)
            for (int cx = minX; cx <= maxX; cx += 2)
                if (!cells.Contains((cx, cz))) return false;
        return true;
    }
}
