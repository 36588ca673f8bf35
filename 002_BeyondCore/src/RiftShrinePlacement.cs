/*
 * Tests whether a shrine at (x, z), and the customer area in front of it toward +Z, stay off every
 * timber floor tile. Non-finite coordinates fail and a null floor throws.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;

public static class RiftShrinePlacement {
    public const float Clearance = .35f;
    public const float CustomerDistance = 1.1f;
    public const float CustomerRadius = .4f;
    public static bool ClearsRaisedFloors(IReadOnlyList<RiftFloorTile> floor, float x, float z) {
        if (floor is null) throw new ArgumentNullException(nameof(floor));
        if (!float.IsFinite(x) || !float.IsFinite(z)) return false;
        var half = 0.67499995f;
        var depth = 0.775f;
        var customerHalf = 0.75f;
        // Each timber tile is a 2 by 2 square, and boxes that merely touch it also fail. The
        // customer box runs from z + 0.075 to z + 1.85.
        var customerNear = z + 0.425f - Clearance;
        var customerFar = z + CustomerDistance + CustomerRadius + Clearance;
        for (int index = 0; index < floor.Count; index++) {
            var tile = floor[index];
            if (!tile.Timber) continue;
            if (x + half >= tile.X - 1
                && x - half <= tile.X + 1
                && z + depth >= tile.Z - 1
                && z - depth <= tile.Z + 1) return false;
            if (x + customerHalf >= tile.X - 1
                && x - customerHalf <= tile.X + 1
                && customerFar >= tile.Z - 1
                && customerNear <= tile.Z + 1) return false;
        }
        return true;
    }
}
