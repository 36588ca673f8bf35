namespace Beyond.Plugin.World;

/// <summary>
/// Bounds the discovery part of one recovery tick: at most 1024 records read and 4096 sector
/// steps. A sector that queued orphans ends the tick, so their removal runs before the next
/// sector is read.
/// </summary>
internal sealed class RecoveryDiscoveryBudget
{
    private const int RecordLimit = 1024;
    private const int SectorLimit = 4096;
    private int _records;
    private int _sectors;
    private bool _queued;

    public bool Available => _records < RecordLimit && _sectors < SectorLimit;

    public void BeginTick()
    {
        _records = 0;
        _sectors = 0;
        _queued = false;
    }

    public void ReadRecord(bool orphaned)
    {
        _records++;
        _queued |= orphaned;
    }

    /// <summary>Counts one finished sector; true when it queued orphans and the tick should yield.</summary>
    public bool FinishSector()
    {
        _sectors++;
        bool queued = _queued;
        _queued = false;
        return queued;
    }
}
