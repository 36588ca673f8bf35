/*
 * Holds a per-thread reward floor (0 to 20) and an equipment-pool flag for loot code to read.
 * Context and Pool return leases that restore the previous values on Dispose, so scopes nest.
 * PoolFloor and Bypass report the floor only inside a Pool scope entered with a nonzero floor.
 */
using System;
using System.Runtime.CompilerServices;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using HarmonyLib;

namespace Beyond.Plugin.Integration;

internal static class EquipmentLootScope
{
    [ThreadStatic] private static int _floor;
    [ThreadStatic] private static bool _equipmentPool;
    internal static int RewardFloor => _floor;
    internal static int PoolFloor => _equipmentPool ? _floor : 0;
    internal static bool Bypass(bool equipmentGroup) => equipmentGroup && PoolFloor > 0;

    internal static Lease Context(int floor)
    {
        if (floor is < 0 or > 20) throw new ArgumentOutOfRangeException(nameof(floor));
        var lease = new Lease(_floor, _equipmentPool);
        _floor = floor; _equipmentPool = false;
        return lease;
    }

    /// <summary>
    /// Sets the floor without a lease, so it stays until an enclosing lease's Dispose restores the
    /// earlier value; zero is rejected here.
    /// </summary>
    internal static void AuthorizeContext(int floor)
    {
        if (floor is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(floor));
        _floor = floor;
    }

    internal static Lease Pool()
    {
        var lease = new Lease(_floor, _equipmentPool);
        _equipmentPool = _floor > 0;
        return lease;
    }

    internal readonly struct Lease : IDisposable
    {
        private readonly int _previousFloor;
        private readonly bool _pool;
        internal Lease(int floor, bool pool)
        { _previousFloor = floor; _pool = pool; }

        public void Dispose()
        { _floor = _previousFloor; _equipmentPool = _pool; }
    }
}
