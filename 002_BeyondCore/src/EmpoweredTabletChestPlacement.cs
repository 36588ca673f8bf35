/*
 * Holds a chest placement's room id, index and probe offset, built through an internal constructor
 * and read-only afterwards.
 */
namespace Beyond.Core;

public readonly struct EmpoweredTabletChestPlacement
{
    internal EmpoweredTabletChestPlacement(long room, int index, int probeOffset)
    {
        RoomId = room; Index = index; ProbeOffset = probeOffset;
    }

    public long RoomId { get; }
    public int Index { get; }
    public int ProbeOffset { get; }
}
