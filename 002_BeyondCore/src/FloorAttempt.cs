/*
 * Tracks one attempt at a floor through its phases: Admission while the portal is open, Arriving
 * while reserved players are still on the way, Active combat, then Shop after completion, or
 * Failed, and finally Closed. The caller supplies monotonic host time, and time-based calls run
 * Advance first, so phase changes happen when time is observed. A player first reserves an entry,
 * which makes them pending, then confirms arrival to become a living participant; removal marks
 * them dead. Completion splits the coin pool among living participants, and each can claim their
 * share once in the shop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

public sealed class FloorAttempt
{
    public Guid RunId { get; }
    public FloorRules Rules { get; }
    public FloorPhase Phase { get; private set; } = FloorPhase.Admission;
    public bool EntrancePortalOpen => Phase == FloorPhase.Admission;
    public bool ShopExitOpen => Phase == FloorPhase.Shop;
    public string ObjectiveLabel => Phase != FloorPhase.Active ? string.Empty :
        Rules.Objective == FloorObjective.BossKill ? "Kill the Undead King" : "Survive";
    public double EntrySecondsRemaining => Phase == FloorPhase.Admission ? Math.Max(0, _entryClosesAt - _lastObservedTime) : 0;
    public double ArrivalSecondsRemaining => Phase == FloorPhase.Arriving ? Math.Max(0, _entryClosesAt + Rules.ArrivalGraceSeconds - _lastObservedTime) : 0;
    /// <summary>
    /// Before combat this shows the full duration. For example, with 300 seconds, combat starting
    /// at 40 and time now 100, it shows 240.
    /// </summary>
    public double SurvivalSecondsRemaining => Rules.Objective != FloorObjective.Survive ? 0 :
        Phase is FloorPhase.Admission or FloorPhase.Arriving ? Rules.SurvivalSeconds :
        Phase != FloorPhase.Active ? 0 : Math.Max(0, Rules.SurvivalSeconds -
            (_lastObservedTime - _combatStartsAt));
    /// <summary>
    /// Adds one stage per elapsed quarter of SurvivalSeconds, capped at 4. For example, 160 of 300
    /// seconds gives 1 + 2 = 3.
    /// </summary>
    public int EnemyPressureStage => Phase != FloorPhase.Active ? 0 :
        Math.Min(4, 1 + (int)((_lastObservedTime - _combatStartsAt) / Rules.SurvivalSeconds * 4));
    public int LivingInside => _participants.Count(p => p.Value);
    public int PendingArrivals => _pending.Count;
    public bool EverEntered { get; private set; }

    private IReadOnlyDictionary<string, int>? _allocations;
    private readonly Dictionary<string, bool> _participants = new(StringComparer.Ordinal);
    private readonly HashSet<string> _claimed = new(StringComparer.Ordinal), _reservations = new(StringComparer.Ordinal), _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// _combatStartsAt begins at the close of the entry window and is reset by StartCombat.
    /// </summary>
    private double _entryClosesAt, _openedAt, _combatStartsAt, _lastObservedTime;

    public FloorAttempt(FloorRules rules, double openedAt = 0)
    {
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        if (double.IsNaN(openedAt) || double.IsInfinity(openedAt) || openedAt < 0) throw new ArgumentOutOfRangeException(nameof(openedAt));
        _lastObservedTime = openedAt;
        _openedAt = openedAt;
        _entryClosesAt = openedAt + rules.EntryWindowSeconds;
        _combatStartsAt = _entryClosesAt;
        RunId = Guid.NewGuid();
    }

    public bool ReserveEntry(string playerId, double now) => ReserveEntry(playerId, now, now);

    /// <summary>
    /// The press must fall in [opened, entry close) and not after now. After the window closes, an
    /// earlier press still counts while Arriving if now is within RequestGraceSeconds of the close
    /// and the press is no older than that. For example, with the close at 60 and a grace of 5, a
    /// press at 59 accepted at 63 passes. Reservations are never released, so each player can
    /// reserve once per attempt, up to ParticipantLimit.
    /// </summary>
    public bool ReserveEntry(string playerId, double now, double pressedAt)
    {
        ValidateId(playerId);
        Advance(now);
        if (double.IsNaN(pressedAt) || double.IsInfinity(pressedAt) || pressedAt < _openedAt ||
            pressedAt >= _entryClosesAt || pressedAt > now) return false;
        bool grace = Phase == FloorPhase.Arriving && now < _entryClosesAt + Rules.RequestGraceSeconds &&
            now - pressedAt <= Rules.RequestGraceSeconds;
        if (!EntrancePortalOpen && !grace) return false;
        if (_reservations.Count >= Rules.ParticipantLimit || !_reservations.Add(playerId)) return false;
        _pending.Add(playerId);
        return true;
    }

    /// <summary>
    /// If this late arrival was the last pending one and the request grace is over, combat starts
    /// now.
    /// </summary>
    public bool ConfirmArrival(string playerId, double now)
    {
        ValidateId(playerId);
        Advance(now);
        if (Phase != FloorPhase.Admission && Phase != FloorPhase.Arriving) return false;
        if (!_pending.Remove(playerId)) return false;
        EverEntered = true;
        _participants.Add(playerId, true);
        if (Phase == FloorPhase.Arriving && _pending.Count == 0 && now >= _entryClosesAt + Rules.RequestGraceSeconds)
            StartCombat(now);
        return true;
    }

    public bool IsAlive(string playerId) => _participants.TryGetValue(playerId, out bool alive) && alive;
    /// <summary>
    /// Reserves with the press time equal to now, then confirms at once.
    /// </summary>
    public bool TryEnter(string playerId, double now) => ReserveEntry(playerId, now) && ConfirmArrival(playerId, now);

    public bool TryRemove(string playerId)
    {
        ValidateId(playerId);
        if (Phase is not FloorPhase.Admission and not FloorPhase.Arriving and not FloorPhase.Active) return false;
        // A pending player is also recorded as a dead participant. Removing the last pending
        // player after the request grace starts combat, which fails if no one is alive; losing the
        // last living player in combat fails the attempt.
        if (!_pending.Remove(playerId) && (!_participants.TryGetValue(playerId, out bool alive) || !alive)) return false;
        _participants[playerId] = false;
        if (Phase == FloorPhase.Arriving && _pending.Count == 0 && _lastObservedTime >=
            _entryClosesAt + Rules.RequestGraceSeconds) StartCombat(_lastObservedTime);
        if (Phase == FloorPhase.Active && LivingInside == 0) Phase = FloorPhase.Failed;
        return true;
    }

    /// <summary>
    /// Works from any phase except Closed. Dropping the allocations makes the shop unusable.
    /// </summary>
    public void Abort()
    {
        if (Phase == FloorPhase.Closed) return;
        _pending.Clear();
        foreach (string player in _participants.Keys.ToArray()) _participants[player] = false;
        _allocations = null;
        Phase = FloorPhase.Failed;
    }

    /// <summary>
    /// Combat is timestamped at the scheduled grace end, not at now, so a late call can start and
    /// finish at once. For example, with the close at 60, a request grace of 5 and survival of 120:
    /// Advance(200) with nobody pending starts combat at 65, and since 200 − 65 = 135 ≥ 120, a
    /// survival floor completes immediately if someone is alive.
    /// </summary>
    public void Advance(double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || now < _lastObservedTime) throw new ArgumentOutOfRangeException(nameof(now), "Use nonnegative monotonic host time.");
        _lastObservedTime = now;
        if (Phase == FloorPhase.Admission && now >= _entryClosesAt)
        {
            if (_pending.Count > 0 || now < _entryClosesAt + Rules.RequestGraceSeconds) Phase = FloorPhase.Arriving;
            else StartCombat(_entryClosesAt + Rules.RequestGraceSeconds);
        }
        if (Phase == FloorPhase.Arriving && _pending.Count == 0 && now >= _entryClosesAt + Rules.RequestGraceSeconds)
            StartCombat(_entryClosesAt + Rules.RequestGraceSeconds);
        if (Phase == FloorPhase.Arriving && now >= _entryClosesAt + Rules.ArrivalGraceSeconds)
        {
            // Players still pending when the arrival grace ends are dropped before combat starts.
            _pending.Clear();
            StartCombat(_entryClosesAt + Rules.ArrivalGraceSeconds);
        }
        if (Rules.Objective != FloorObjective.Survive || Phase != FloorPhase.Active || now - _combatStartsAt < Rules.SurvivalSeconds) return;
        Complete();
    }

    public bool CompleteBoss()
    {
        if (Rules.Objective != FloorObjective.BossKill || Phase != FloorPhase.Active || LivingInside == 0) return false;
        Complete();
        return true;
    }

    private void Complete()
    {
        // alive[0] depends on at least one living participant. The Active phase ensures this:
        // StartCombat enters Active only with someone alive, and TryRemove switches to Failed when
        // the last one dies.
        string[] alive = _participants.Where(p => p.Value).Select(p => p.Key).ToArray();
        // A nonzero SharedRewardRule uses SharedClearRewards shares keyed by character; otherwise
        // CoinSplit divides the pool among the living.
        _allocations = Rules.SharedRewardRule != 0
            ? SharedClearRewards.Create(Rules.CoinPool, 0, alive[0], alive, Rules.SharedRewardRule).Shares
                .ToDictionary(s => s.Character, s => s.Coins, StringComparer.Ordinal)
            : CoinSplit.Divide(Rules.CoinPool, alive);
        Phase = FloorPhase.Shop;
    }

    private void StartCombat(double now)
    {
        _combatStartsAt = now;
        // If nobody arrived, the attempt fails as soon as combat would begin.
        Phase = LivingInside > 0 ? FloorPhase.Active : FloorPhase.Failed;
    }

    public bool CanUseShop(string playerId)
    {
        ValidateId(playerId);
        // Only players with an allocation entry may use the shop, and only in the Shop phase.
        return Phase == FloorPhase.Shop && _allocations != null && _allocations.ContainsKey(playerId);
    }

    public IReadOnlyList<int> VisibleShopTabs(string playerId, int highestCompletedFloor) =>
        CanUseShop(playerId) ? ShopAccess.TabsFor(ShopAccess.StockFloor(highestCompletedFloor)) : Array.Empty<int>();

    public bool TryClaimCoins(string playerId, out int coins)
    {
        coins = 0;
        // _claimed limits each player to one successful claim.
        if (!CanUseShop(playerId) || !_claimed.Add(playerId)) return false;
        coins = _allocations![playerId];
        return true;
    }

    public bool TryClose(bool protectedBelongingsResolved)
    {
        // Closing needs a finished or failed attempt and the caller's confirmation that protected
        // belongings are resolved.
        if ((Phase != FloorPhase.Shop && Phase != FloorPhase.Failed) || !protectedBelongingsResolved) return false;
        Phase = FloorPhase.Closed;
        return true;
    }

    private static void ValidateId(string playerId)
    {
        // A blank or null ID throws instead of returning false.
        if (string.IsNullOrWhiteSpace(playerId)) throw new ArgumentException("Player ID is required.", nameof(playerId));
    }
}
