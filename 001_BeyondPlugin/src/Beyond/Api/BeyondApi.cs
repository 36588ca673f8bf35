/*
 * Publishes the local player's Beyond state to other code on one owning thread. Initialize records
 * the calling thread and the readers, and every getter and Refresh compare the current thread with
 * it, returning nothing on any other thread. Refresh reads one BeyondLocalState, compares each of
 * its four parts with the stored previous state and raises the matching events, and it derives
 * ClearCompleted from two consecutive visits. Dispatch rechecks the generation and the character
 * identity before each callback, so Shutdown or a new Initialize stops a delivery that is under
 * way. The readonly snapshot structs force fixed values for unavailable parts in their
 * constructors, which keeps the change comparisons stable.
 */
using System;
using System.Threading;

namespace Beyond.Api;
/// <summary>
/// Version 2 snapshot API for local UI/addon consumers. Reads and notifications only
/// work on the thread that initialized the API. Each callback rechecks ownership and
/// a failing subscriber is removed; a failed snapshot read is reported once until a
/// read succeeds again.
/// </summary>
public static class BeyondApi
{
    /// <summary>
    /// A compile-time constant, so consumers get the value they were built against.
    /// </summary>
    public const int ApiVersion = 2;

    /// <summary>
    /// Source for TryGetBankBalance. It is used separately from the state reader, so a balance can
    /// be queried even when Initialize got no state reader.
    /// </summary>
    private static BankBalanceReader _bankBalanceReader;
    /// <summary>
    /// Holds the managed id of the thread that called Initialize. Shutdown sets it to 0, a value
    /// ManagedThreadId never takes, so every thread check then fails.
    /// </summary>
    private static int _mainThreadId;
    private static Func<BeyondLocalState> _stateReader;
    private static Action<string> _warning;
    /// <summary>
    /// Holds the last state published by Refresh. When _havePrevious is false, the next Refresh is
    /// an initial pass that raises all four change events.
    /// </summary>
    private static BeyondLocalState _previous;
    private static bool _havePrevious;
    /// <summary>
    /// Set while Refresh dispatches, so a subscriber that calls Refresh from its callback returns
    /// at once instead of publishing nested changes.
    /// </summary>
    private static bool _publishing;
    /// <summary>
    /// Keeps TryRead from warning on every call while the state reader keeps throwing. A successful
    /// read clears it.
    /// </summary>
    private static bool _readFailed;
    /// <summary>
    /// Incremented by Initialize and Shutdown. Dispatch captures the value and stops delivering
    /// once it changes.
    /// </summary>
    private static int _generation;

    /// <summary>
    /// Returns false when no balance exists. TryGetBankBalance then reports 0 and ignores the out
    /// value.
    /// </summary>
    internal delegate bool BankBalanceReader(out int balance);

    public static event Action<BeyondStatusSnapshot> StatusChanged;
    public static event Action<BeyondBankSnapshot> BankBalanceChanged;
    public static event Action<BeyondProgressSnapshot> ProgressChanged;
    public static event Action<BeyondVisitSnapshot> VisitChanged;
    public static event Action<BeyondVisitSnapshot> ClearCompleted;

    /// <summary>
    /// The status is handed out even when the read fails. It is then the default snapshot with ids
    /// 0, so check the return value.
    /// </summary>
    public static bool TryGetStatus(out BeyondStatusSnapshot status)
    {
        var ok = TryRead(out var state);
        status = state.Status;
        return ok;
    }

    /// <summary>
    /// Uses the bank reader directly, not the state snapshot. Off the owning thread, with no
    /// reader, or on a failed read, it returns false with balance 0.
    /// </summary>
    public static bool TryGetBankBalance(out int balance)
    {
        balance = 0;
        if (Thread.CurrentThread.ManagedThreadId != Volatile.Read(ref _mainThreadId)) return false;
        var reader = _bankBalanceReader;
        if (reader == null || !reader(out var value)) return false;
        balance = value;
        return true;
    }

    /// <summary>
    /// Succeeds only when the read worked and the snapshot is marked available. An unavailable
    /// snapshot still comes back in progress.
    /// </summary>
    public static bool TryGetProgress(out BeyondProgressSnapshot progress)
    {
        var ok = TryRead(out var state);
        progress = state.Progress;
        return ok && progress.IsAvailable;
    }

    public static bool TryGetVisit(out BeyondVisitSnapshot visit)
    {
        var ok = TryRead(out var state);
        visit = state.Visit;
        return ok && visit.IsAvailable;
    }

    /// <summary>
    /// Returns false when no available visit could be read. inside is true only for an available
    /// visit whose Area counts as inside.
    /// </summary>
    public static bool TryIsInBeyond(out bool inside)
    {
        var ok = TryGetVisit(out var visit);
        inside = ok && visit.IsInsideBeyond;
        return ok;
    }

    /// <summary>
    /// Folds both a failure and being outside into false. TryIsInBeyond tells the two apart.
    /// </summary>
    public static bool IsInBeyond => TryIsInBeyond(out var inside) && inside;

    /// <summary>
    /// Must run on the thread that will call the getters and Refresh. The thread id is written
    /// last, with Volatile.Write, after the readers are set. Existing subscribers are kept, and
    /// resetting _havePrevious makes the next Refresh republish everything to them.
    /// </summary>
    internal static void Initialize(BankBalanceReader reader, Func<BeyondLocalState> stateReader = null, Action<string> warning = null)
    {
        _generation++;
        _bankBalanceReader = reader ?? throw new ArgumentNullException(nameof(reader));
        _stateReader = stateReader;
        _warning = warning;
        _havePrevious = false;
        _readFailed = false;
        Volatile.Write(ref _mainThreadId, Thread.CurrentThread.ManagedThreadId);
    }

    /// <summary>
    /// Clears the thread id first, so getters and Refresh stop at once. It then bumps the
    /// generation to end any running Dispatch loop, and drops every reader and subscriber.
    /// </summary>
    internal static void Shutdown()
    {
        Volatile.Write(ref _mainThreadId, 0);
        _generation++;
        _bankBalanceReader = null;
        _stateReader = null;
        _warning = null;
        _previous = default;
        _havePrevious = false;
        StatusChanged = null;
        BankBalanceChanged = null;
        ProgressChanged = null;
        VisitChanged = null;
        ClearCompleted = null;
    }

    /// <summary>
    /// On success, state is whatever the reader returned. On any failure, state stays default and
    /// the method returns false. The first exception after a success is reported through Warn with
    /// its base exception message; later ones stay silent until a read succeeds.
    /// </summary>
    private static bool TryRead(out BeyondLocalState state)
    {
        state = default;
        if (Thread.CurrentThread.ManagedThreadId != Volatile.Read(ref _mainThreadId) || _stateReader == null) return false;
        try
        {
            state = _stateReader();
            _readFailed = false;
            return true;
        }
        catch (Exception ex)
        {
            if (!_readFailed) Warn("Beyond API snapshot unavailable: " + ex.GetBaseException().Message);
            _readFailed = true;
            return false;
        }
    }

    internal static void Refresh()
    {
        if (_publishing || Thread.CurrentThread.ManagedThreadId != Volatile.Read(ref _mainThreadId) || _stateReader == null) return;
        // With no subscribers nothing is tracked. Forgetting the previous state makes the first
        // Refresh after someone subscribes an initial pass.
        if (StatusChanged == null && BankBalanceChanged == null && ProgressChanged == null && VisitChanged == null && ClearCompleted == null) { _havePrevious = false; _previous = default; return; }
        // A failed read is published as the default state, so subscribers see a change to empty
        // snapshots rather than keeping stale data.
        if (!TryRead(out var current)) current = default;
        var previous = _previous;
        var initial = !_havePrevious;
        // The new state becomes the comparison base before any callback runs, even if Dispatch
        // later stops early on a generation or identity change.
        _previous = current;
        _havePrevious = true;
        var generation = _generation;
        _publishing = true;
        try
        {
            // Every event passes current.Status as the owner identity. Dispatch checks that
            // identity against a fresh read before each callback.
            if (initial || !previous.Status.Equals(current.Status)) Dispatch(ref StatusChanged, current.Status, current.Status, generation);
            if (initial || !previous.Bank.Equals(current.Bank)) Dispatch(ref BankBalanceChanged, current.Bank, current.Status, generation);
            if (initial || !previous.Progress.Equals(current.Progress)) Dispatch(ref ProgressChanged, current.Progress, current.Status, generation);
            if (initial || !previous.Visit.Equals(current.Visit)) Dispatch(ref VisitChanged, current.Visit, current.Status, generation);
            // ClearCompleted needs two consecutive confirmed snapshots of the same visit (same
            // character, world and VisitKey). It fires when IsCleared turns from false to true or
            // BossesDefeated rises, for example from 1 to 2. It never fires on the initial pass or
            // for a visit first seen already cleared.
            if (!initial && current.Visit.IsConfirmed && previous.Visit.IsConfirmed && previous.Visit.CharacterId == current.Visit.CharacterId && previous.Visit.WorldId == current.Visit.WorldId && previous.Visit.VisitKey == current.Visit.VisitKey
                && ((!previous.Visit.IsCleared && current.Visit.IsCleared) || current.Visit.BossesDefeated > previous.Visit.BossesDefeated)) Dispatch(ref ClearCompleted, current.Visit, current.Status, generation);
        }
        finally { _publishing = false; }
    }

    /// <summary>
    /// handlers is passed by ref so that a failing callback is removed from the event's backing
    /// field itself. The loop still walks the invocation list taken at the start.
    /// </summary>
    private static void Dispatch<T>(ref Action<T> handlers, T value, BeyondStatusSnapshot owner, int generation)
    {
        var invocation = handlers;
        if (invocation == null) return;
        foreach (var callback in invocation.GetInvocationList())
        {
            // An Initialize or Shutdown called from a callback changes the generation and ends
            // delivery to the remaining subscribers.
            if (generation != _generation) return;
            // A fresh read is taken before each callback. If it fails, delivery stops unless the
            // owner is the empty identity 0/0, which then matches the default state.
            if (!TryRead(out var currentState) && (owner.CharacterId != 0 || owner.WorldId != 0)) return;
            // Delivery also stops when the character or world changed since the snapshot was
            // taken, so later subscribers never receive data for an earlier session.
            if (currentState.Status.CharacterId != owner.CharacterId || currentState.Status.WorldId != owner.WorldId) return;
            try { ((Action<T>)callback)(value); }
            catch (Exception ex)
            {
                // Only the throwing subscriber is removed, and the loop goes on to the next one.
                handlers = (Action<T>)Delegate.Remove(handlers, callback);
                Warn("Beyond API removed a failing subscriber: " + ex.GetBaseException().Message);
            }
        }
    }

    private static void Warn(string message)
    {
        // Exceptions from the warning sink are swallowed, so reporting cannot break a read or a
        // dispatch.
        try { _warning?.Invoke(message); } catch { }
    }
}

/// <summary>
/// Identity and readiness of the local client session.
/// </summary>
public readonly struct BeyondStatusSnapshot : IEquatable<BeyondStatusSnapshot>
{
    public long CharacterId { get; }
    public long WorldId { get; }
    public BeyondReadiness Readiness { get; }
    public bool IsReady => Readiness == BeyondReadiness.Ready;

    internal BeyondStatusSnapshot(long character, long world, BeyondReadiness readiness) { CharacterId = character; WorldId = world; Readiness = readiness; }
    /// <summary>
    /// Value equality over all three fields. Refresh uses it to decide whether StatusChanged fires.
    /// </summary>
    public bool Equals(BeyondStatusSnapshot other) => CharacterId == other.CharacterId && WorldId == other.WorldId && Readiness == other.Readiness;
    public override bool Equals(object obj) => obj is BeyondStatusSnapshot other && Equals(other);
    public override int GetHashCode() => (CharacterId, WorldId, Readiness).GetHashCode();
}

/// <summary>
/// Read-only bank snapshot. The balance is always zero while <see cref="IsAvailable"/> is false.
/// </summary>
public readonly struct BeyondBankSnapshot : IEquatable<BeyondBankSnapshot>
{
    public long CharacterId { get; }
    public long WorldId { get; }
    public bool IsAvailable { get; }
    public int Balance { get; }

    /// <summary>
    /// Forces Balance to 0 when unavailable, so unavailable snapshots with the same ids compare
    /// equal whatever balance was passed.
    /// </summary>
    internal BeyondBankSnapshot(long character, long world, bool available, int balance) { CharacterId = character; WorldId = world; IsAvailable = available; Balance = available ? balance : 0; }
    public bool Equals(BeyondBankSnapshot other) => CharacterId == other.CharacterId && WorldId == other.WorldId && IsAvailable == other.IsAvailable && Balance == other.Balance;
    public override bool Equals(object obj) => obj is BeyondBankSnapshot other && Equals(other);
    public override int GetHashCode() => (CharacterId, WorldId, IsAvailable, Balance).GetHashCode();
}

/// <summary>Progression facts for current floor/tier and Atlas sections.</summary>
public readonly struct BeyondProgressSnapshot : IEquatable<BeyondProgressSnapshot>
{
    private readonly int _highestCompletedFloor;
    private readonly int _highestRiftTierDefeated;
    private readonly bool _floorUnlocksAvailable;
    private readonly uint _unlockedFloors;
    private readonly bool _atlasAvailable;
    private readonly int _atlasEarnedPoints;
    private readonly int _atlasDeveloperGrantedPoints;
    private readonly int _atlasSkillPoints;
    private readonly bool _atlasNeedsRefund;

    public long CharacterId { get; }
    public long WorldId { get; }
    public bool IsAvailable { get; }
    public int HighestCompletedFloor => _highestCompletedFloor;
    public int HighestRiftTier => _highestRiftTierDefeated;
    public bool FloorUnlocksAvailable => _floorUnlocksAvailable;
    /// <summary>
    /// Bit n of _unlockedFloors marks floor n for floors 0 to 20, so floor 3 tests mask 8. Any
    /// floor outside that range, or any floor while unlocks are unavailable, reads as locked.
    /// </summary>
    public bool IsFloorUnlocked(int floor) => IsAvailable && FloorUnlocksAvailable && floor >= 0 && floor <= 20 && (_unlockedFloors & (1 << floor)) != 0;
    public bool AtlasAvailable => _atlasAvailable;
    public int AtlasTotalPoints => _atlasEarnedPoints;
    public int AtlasDeveloperGrantedPoints => _atlasDeveloperGrantedPoints;
    /// <summary>
    /// The total comes from the constructor's earned argument, minus the developer-granted share:
    /// 12 total with 2 granted gives 10.
    /// </summary>
    public int AtlasEarnedPoints => AtlasTotalPoints - AtlasDeveloperGrantedPoints;
    public int AtlasAvailablePoints => _atlasSkillPoints;
    public bool AtlasNeedsTopologyRefund => _atlasNeedsRefund;

    internal BeyondProgressSnapshot(long character, long world, bool available, int highest, int riftTier, bool unlocksAvailable, uint unlockedFloors, bool atlasAvailable, int earned, int points, bool refund, int developerGranted = 0)
    {
        CharacterId = character; WorldId = world; IsAvailable = available;
        // Availability cascades. Unavailable progress gives -1 for floor and rift tier and turns
        // off floor unlocks and the Atlas, whose values then become 0 or false.
        _highestCompletedFloor = available ? highest : -1; _highestRiftTierDefeated = available ? riftTier : -1;
        _floorUnlocksAvailable = available && unlocksAvailable; _unlockedFloors = FloorUnlocksAvailable ? unlockedFloors : 0;
        _atlasAvailable = available && atlasAvailable;
        _atlasEarnedPoints = AtlasAvailable ? earned : 0; _atlasDeveloperGrantedPoints = AtlasAvailable ? developerGranted : 0;
        _atlasSkillPoints = AtlasAvailable ? points : 0; _atlasNeedsRefund = AtlasAvailable && refund;
    }
    public bool Equals(BeyondProgressSnapshot other) => CharacterId == other.CharacterId && WorldId == other.WorldId && IsAvailable == other.IsAvailable && HighestCompletedFloor == other.HighestCompletedFloor && HighestRiftTier == other.HighestRiftTier && FloorUnlocksAvailable == other.FloorUnlocksAvailable && _unlockedFloors == other._unlockedFloors && AtlasAvailable == other.AtlasAvailable && AtlasTotalPoints == other.AtlasTotalPoints && AtlasDeveloperGrantedPoints == other.AtlasDeveloperGrantedPoints && AtlasAvailablePoints == other.AtlasAvailablePoints && AtlasNeedsTopologyRefund == other.AtlasNeedsTopologyRefund;
    public override bool Equals(object obj) => obj is BeyondProgressSnapshot other && Equals(other);
    public override int GetHashCode() => (CharacterId, WorldId, IsAvailable, HighestCompletedFloor, HighestRiftTier, _unlockedFloors, AtlasAvailable, AtlasTotalPoints, AtlasDeveloperGrantedPoints, AtlasAvailablePoints).GetHashCode();
}

/// <summary>Beyond presence of the local player. VisitKey is never exposed publicly.</summary>
public readonly struct BeyondVisitSnapshot : IEquatable<BeyondVisitSnapshot>
{
    public long CharacterId { get; }
    public long WorldId { get; }
    public bool IsAvailable { get; }
    public BeyondArea Area { get; }
    public BeyondVisitPhase Phase { get; }
    /// <summary>
    /// ValleyTrail counts as inside, but IsConfirmed can never be true for it.
    /// </summary>
    public bool IsInsideBeyond => IsAvailable && Area is BeyondArea.ValleyTrail or BeyondArea.Trial or BeyondArea.AstralRift or BeyondArea.Conclave or BeyondArea.SideRun;
    public bool IsConfirmed { get; }
    public int Floor { get; }
    public int RiftTier { get; }
    public bool IsCleared { get; }
    public int BossesDefeated { get; }
    internal string VisitKey { get; }

    /// <summary>
    /// Each field is gated in turn. An unavailable visit gets Area None and Phase Absent, and
    /// IsConfirmed needs one of four areas. Floor is kept only for Trial, AstralRift or Conclave
    /// within 0..20, so floor 25 or a SideRun gives -1. RiftTier is kept only for a confirmed
    /// AstralRift within 0..10, negative boss counts become 0, and VisitKey is empty unless the
    /// visit is confirmed.
    /// </summary>
    internal BeyondVisitSnapshot(long character, long world, bool available, BeyondArea area, BeyondVisitPhase phase, bool confirmed = false, int floor = -1, int tier = -1, bool cleared = false, int bosses = 0, string key = "")
    {
        CharacterId = character; WorldId = world; IsAvailable = available;
        Area = available ? area : BeyondArea.None; Phase = available ? phase : BeyondVisitPhase.Absent;
        IsConfirmed = available && confirmed && area is BeyondArea.Trial or BeyondArea.AstralRift or BeyondArea.Conclave or BeyondArea.SideRun;
        Floor = available && area is BeyondArea.Trial or BeyondArea.AstralRift or BeyondArea.Conclave && floor >= 0 && floor <= 20 ? floor : -1;
        RiftTier = IsConfirmed && area == BeyondArea.AstralRift && tier >= 0 && tier <= 10 ? tier : -1;
        IsCleared = IsConfirmed && cleared; BossesDefeated = IsConfirmed ? Math.Max(0, bosses) : 0;
        VisitKey = IsConfirmed ? key : string.Empty;
    }
    /// <summary>
    /// VisitKey takes part in equality, so a change of the key alone still counts as a change for
    /// VisitChanged.
    /// </summary>
    public bool Equals(BeyondVisitSnapshot other) => CharacterId == other.CharacterId && WorldId == other.WorldId && IsAvailable == other.IsAvailable && Area == other.Area && Phase == other.Phase && IsConfirmed == other.IsConfirmed && Floor == other.Floor && RiftTier == other.RiftTier && IsCleared == other.IsCleared && BossesDefeated == other.BossesDefeated && VisitKey == other.VisitKey;
    public override bool Equals(object obj) => obj is BeyondVisitSnapshot other && Equals(other);
    public override int GetHashCode() => (CharacterId, WorldId, IsAvailable, Area, Phase, IsConfirmed, Floor, RiftTier, IsCleared, BossesDefeated, VisitKey).GetHashCode();
}

/// <summary>
/// Bundles the four snapshots that one state read returns. Any part left out of the constructor
/// stays default.
/// </summary>
internal readonly struct BeyondLocalState
{
    internal BeyondStatusSnapshot Status { get; }
    internal BeyondBankSnapshot Bank { get; }
    internal BeyondProgressSnapshot Progress { get; }
    internal BeyondVisitSnapshot Visit { get; }

    internal BeyondLocalState(BeyondStatusSnapshot status, BeyondBankSnapshot bank = default, BeyondProgressSnapshot progress = default, BeyondVisitSnapshot visit = default)
    { Status = status; Bank = bank; Progress = progress; Visit = visit; }
}
