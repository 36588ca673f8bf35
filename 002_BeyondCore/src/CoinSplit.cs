/*
 * Game rules for a floor-based dungeon. FloorCatalog maps floors 0–20 to names, biomes, loot
 * levels and layout offsets, and the loot policies and FloorProgression build on those tables.
 * FloorAttempt is a time-driven state machine for one run of a floor. Players reserve and then
 * confirm entry, Advance moves the phase as host time passes, and the objective completes into a
 * shop phase that holds per-player coin allocations. TryClose ends the run. Every FloorAttempt
 * method that takes a now value passes it through Advance, so callers must supply nondecreasing
 * host time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

public static class EpicLootPolicy
{
    public const int RewardLevel = 1;

    // Trial is an intentional non-trigger; every enumerated finale and tier
    // boss/elite row is admitted, and non-binary string switches fail closed.

    public static string? Table(int floor, bool boss) => floor is < 1 or > 20 ? null : FloorCatalog.Biome(floor) switch
    {
        "Meadows" => boss ? "Eikthyr" : "Skeleton",
        "BlackForest" => boss ? "gd_king" : "Greydwarf_Elite",
        "Swamp" => boss ? "Bonemass" : "Draugr_Elite",
        "Mountain" => boss ? "Dragon" : "Fenring",
        "Plains" => boss ? "GoblinKing" : "GoblinBrute",
        "Mistlands" => boss ? "SeekerQueen" : "SeekerBrute",
        "AshLands" => boss ? "Fader" : "Morgen",
        "DeepNorth" => boss ? "FrozenKing_p3" : "JotunWarrior",
        _ => null,
    };
    /// <summary>
    /// Ensures an immediate death path runs at most once. It is refused entirely once a ragdoll has
    /// been reported, so RagdollCreated must be called before BeginImmediate to suppress it.
    /// </summary>
    public sealed class DeathRoute
    {
        private bool _ragdoll, _attempted;
        public void RagdollCreated() => _ragdoll = true;
        /// <summary>
        /// Returns true only on the first call, and only if no ragdoll was recorded; every later
        /// call returns false.
        /// </summary>
        public bool BeginImmediate()
        {
            if (_ragdoll || _attempted) return false;
            _attempted = true;
            return true;
        }
    }
}

public static class EquipmentLootPolicy
{
    /// <summary>
    /// Floors above 14 accept any base biome. Floors 1–14 require an ordinal match with the floor's
    /// biome, so floor 3 admits only "BlackForest".
    /// </summary>
    public static bool AllowsBiome(int floor, string baseBiome) => floor is >= 1 and <= 20 &&
        (floor > 14 || string.Equals(baseBiome, FloorCatalog.Biome(floor), StringComparison.Ordinal));
}
public sealed class FloorAttempt
{
    /// <summary>
    /// Stays null until Complete runs and is cleared again by Abort; the shop methods use it as
    /// their gate.
    /// </summary>
    private IReadOnlyDictionary<string, int>? _allocations;
    /// <summary>
    /// Reservations must be pressed before this instant, and the arrival deadlines are offset from
    /// it.
    /// </summary>
    private readonly double _entryClosesAt;
    private readonly double _openedAt;
    /// <summary>
    /// Starts equal to the entry close and is reset by StartCombat; survival time and pressure
    /// stage are measured from it.
    /// </summary>
    private double _combatStartsAt;
    /// <summary>
    /// Latest time seen by Advance. TryRemove, which takes no clock, uses it as its current time.
    /// </summary>
    private double _lastObservedTime;
    /// <summary>
    /// Maps player to alive. Removed players stay in the map as false rather than being deleted.
    /// </summary>
    private readonly Dictionary<string, bool> _participants = new(StringComparer.Ordinal);
    private readonly HashSet<string> _claimed = new(StringComparer.Ordinal);
    /// <summary>
    /// Never shrinks, so ParticipantLimit counts every reservation ever made, and a removed player
    /// cannot reserve again.
    /// </summary>
    private readonly HashSet<string> _reservations = new(StringComparer.Ordinal);
    /// <summary>
    /// Players who reserved but have not confirmed arrival.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);

    public FloorAttempt(FloorRules rules, double openedAt = 0)
    {
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        // NaN, infinite or negative open times throw before any state is set.
        if (double.IsNaN(openedAt) || double.IsInfinity(openedAt) || openedAt < 0)
            throw new ArgumentOutOfRangeException(nameof(openedAt));
        _lastObservedTime = openedAt;
        _openedAt = openedAt;
        _entryClosesAt = openedAt + rules.EntryWindowSeconds;
        _combatStartsAt = _entryClosesAt;
        // Each attempt gets a fresh identifier.
        RunId = Guid.NewGuid();
    }

    public Guid RunId { get; }
    public FloorRules Rules { get; }
    public FloorPhase Phase { get; private set; }
    public bool EntrancePortalOpen => Phase == FloorPhase.Admission;
    public bool ShopExitOpen => Phase == FloorPhase.Shop;
    public string ObjectiveLabel => Phase != FloorPhase.Active ? string.Empty
        : Rules.Objective == FloorObjective.BossKill ? "Kill the Undead King"
        : "Survive";
    public double EntrySecondsRemaining => Phase == FloorPhase.Admission
        ? Math.Max(0, _entryClosesAt - _lastObservedTime) : 0;
    public double ArrivalSecondsRemaining => Phase == FloorPhase.Arriving
        ? Math.Max(0, _entryClosesAt + Rules.ArrivalGraceSeconds - _lastObservedTime) : 0;
    /// <summary>
    /// Before combat this shows the full duration, during Active it counts down, and afterwards, or
    /// for non-survival floors, it is 0.
    /// </summary>
    public double SurvivalSecondsRemaining => Rules.Objective != FloorObjective.Survive ? 0
        : Phase is FloorPhase.Admission or FloorPhase.Arriving ? Rules.SurvivalSeconds
        : Phase == FloorPhase.Active ? Math.Max(0, Rules.SurvivalSeconds - (_lastObservedTime - _combatStartsAt)) : 0;
    /// <summary>
    /// Scales elapsed combat time into stages 1–4. With SurvivalSeconds 300 and 150 s elapsed,
    /// 150/300*4 = 2, giving stage 3. The result is capped at 4.
    /// </summary>
    public int EnemyPressureStage => Phase != FloorPhase.Active ? 0
        : Math.Min(4, 1 + (int)((_lastObservedTime - _combatStartsAt) / Rules.SurvivalSeconds * 4));
    public int LivingInside => _participants.Count(p => p.Value);
    public int PendingArrivals => _pending.Count;
    public bool EverEntered { get; private set; }

    public bool ReserveEntry(string playerId, double now) => ReserveEntry(playerId, now, now);
    /// <summary>
    /// pressedAt lets a late request count if the press happened before entry closed. With entry
    /// closing at 60 and RequestGraceSeconds 5, a press at 59 is accepted at now 63 during
    /// Arriving, but rejected at now 65. Advance runs first, so the phase is current and a backward
    /// now throws.
    /// </summary>
    public bool ReserveEntry(string playerId, double now, double pressedAt)
    {
        ValidateId(playerId);
        Advance(now);
        if (double.IsNaN(pressedAt) || double.IsInfinity(pressedAt) || pressedAt < _openedAt
            || pressedAt >= _entryClosesAt || pressedAt > now) return false;
        bool bounded = Phase == FloorPhase.Arriving
            && now < _entryClosesAt + Rules.RequestGraceSeconds
            && now - pressedAt <= Rules.RequestGraceSeconds;
        // A duplicate reservation fails at the Add without consuming a slot, because the limit
        // check runs first.
        if ((!EntrancePortalOpen && !bounded)
            || _reservations.Count >= Rules.ParticipantLimit
            || !_reservations.Add(playerId))
            return false;
        _pending.Add(playerId);
        return true;
    }

    /// <summary>
    /// Only a pending reservation can arrive. If the last pending player arrives after the request
    /// grace, combat starts at this arrival time rather than at the deadline.
    /// </summary>
    public bool ConfirmArrival(string playerId, double now)
    {
        ValidateId(playerId);
        Advance(now);
        if ((Phase != FloorPhase.Admission && Phase != FloorPhase.Arriving)
            || !_pending.Remove(playerId)) return false;
        EverEntered = true;
        _participants.Add(playerId, true);
        if (Phase == FloorPhase.Arriving && _pending.Count == 0
            && now >= _entryClosesAt + Rules.RequestGraceSeconds) StartCombat(now);
        return true;
    }

    public bool IsAlive(string playerId) => _participants.TryGetValue(playerId, out bool alive) && alive;
    public bool TryEnter(string playerId, double now)
        => ReserveEntry(playerId, now) && ConfirmArrival(playerId, now);

    /// <summary>
    /// No time is passed in, so phase changes here use the last observed time. Removing a pending
    /// player records them as not alive but does not free their reservation slot.
    /// </summary>
    public bool TryRemove(string playerId)
    {
        ValidateId(playerId);
        if (Phase != FloorPhase.Admission && Phase != FloorPhase.Arriving
            && Phase != FloorPhase.Active) return false;
        if (!_pending.Remove(playerId) && (!_participants.TryGetValue(playerId, out bool alive) || !alive))
            return false;
        _participants[playerId] = false;
        if (Phase == FloorPhase.Arriving && _pending.Count == 0
            && _lastObservedTime >= _entryClosesAt + Rules.RequestGraceSeconds) StartCombat(_lastObservedTime);
        // Losing the last living participant during combat fails the run.
        if (Phase == FloorPhase.Active && LivingInside == 0)
            Phase = FloorPhase.Failed;
        return true;
    }

    /// <summary>
    /// Forces any unclosed attempt to Failed. It marks everyone dead and drops allocations, so no
    /// shop access or coin claim survives; TryClose can still close it.
    /// </summary>
    public void Abort()
    {
        if (Phase == FloorPhase.Closed) return;
        _pending.Clear();
        foreach (string id in _participants.Keys.ToArray()) _participants[id] = false;
        _allocations = null;
        Phase = FloorPhase.Failed;
    }

    /// <summary>
    /// The checks run in order, so one large time jump can pass through several phases in a single
    /// call. With entry closing at 60, RequestGraceSeconds 5 and ArrivalGraceSeconds 30,
    /// Advance(70) from Admission with nobody pending starts combat at 65. Stragglers still pending
    /// at 95 are dropped and combat starts at 90.
    /// </summary>
    public void Advance(double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || now < _lastObservedTime)
            throw new ArgumentOutOfRangeException(nameof(now), "Use nonnegative monotonic host time.");
        _lastObservedTime = now;
        if (Phase == FloorPhase.Admission && now >= _entryClosesAt)
        {
            if (_pending.Count > 0 || now < _entryClosesAt + Rules.RequestGraceSeconds)
                Phase = FloorPhase.Arriving;
            else StartCombat(_entryClosesAt + Rules.RequestGraceSeconds);
        }
        if (Phase == FloorPhase.Arriving && _pending.Count == 0
            && now >= _entryClosesAt + Rules.RequestGraceSeconds)
            StartCombat(_entryClosesAt + Rules.RequestGraceSeconds);
        if (Phase == FloorPhase.Arriving
            && now >= _entryClosesAt + Rules.ArrivalGraceSeconds)
        {
            _pending.Clear();
            StartCombat(_entryClosesAt + Rules.ArrivalGraceSeconds);
        }
        // Survival completion is checked after any combat start in this same call.
        if (Rules.Objective != FloorObjective.Survive || Phase != FloorPhase.Active
            || now - _combatStartsAt < Rules.SurvivalSeconds) return;
        Complete();
    }

    public bool CompleteBoss()
    {
        // Boss completion is refused unless someone is alive, so Complete always sees at least one
        // living participant here.
        if (Rules.Objective != FloorObjective.BossKill || Phase != FloorPhase.Active
            || LivingInside == 0) return false;
        Complete();
        return true;
    }

    private void Complete()
    {
        // Only players still alive at completion receive an allocation, which is what later admits
        // them to the shop.
        string[] living = _participants.Where(p => p.Value).Select(p => p.Key).ToArray();
        // A default SharedRewardRule uses CoinSplit.Divide. Otherwise the shares come from
        // SharedClearRewards, keyed ordinally by character, with the first living player passed as
        // the extra argument.
        _allocations = Rules.SharedRewardRule == default(ClearRewardRule)
            ? CoinSplit.Divide(Rules.CoinPool, living)
            : SharedClearRewards.Create(Rules.CoinPool, 0, living[0], living, Rules.SharedRewardRule)
                .Shares.ToDictionary(s => s.Character, s => s.Coins, StringComparer.Ordinal);
        Phase = FloorPhase.Shop;
    }

    private void StartCombat(double now)
    {
        _combatStartsAt = now;
        // Starting with nobody inside fails the run immediately.
        Phase = LivingInside > 0 ? FloorPhase.Active : FloorPhase.Failed;
    }

    public bool CanUseShop(string playerId)
    {
        ValidateId(playerId);
        return Phase == FloorPhase.Shop && _allocations != null && _allocations.ContainsKey(playerId);
    }

    public IReadOnlyList<int> VisibleShopTabs(string playerId, int highestCompletedFloor)
    {
        if (!CanUseShop(playerId)) return Array.Empty<int>();
        // Tabs depend on the player's highest completed floor, not on this attempt's floor.
        return ShopAccess.TabsFor(ShopAccess.StockFloor(highestCompletedFloor));
    }

    public bool TryClaimCoins(string playerId, out int coins)
    {
        coins = 0;
        // _claimed makes each player's payout claimable once; coins stay 0 on any refusal.
        if (!CanUseShop(playerId) || !_claimed.Add(playerId)) return false;
        coins = _allocations![playerId];
        return true;
    }

    public bool TryClose(bool protectedBelongingsResolved)
    {
        // Closed is terminal. Only Shop or Failed can close, and only after protected belongings
        // are reported resolved.
        if ((Phase != FloorPhase.Shop && Phase != FloorPhase.Failed)
            || !protectedBelongingsResolved) return false;
        Phase = FloorPhase.Closed;
        return true;
    }

    private static void ValidateId(string playerId)
    {
        // Null, empty and whitespace IDs throw rather than return false.
        if (string.IsNullOrWhiteSpace(playerId))
            throw new ArgumentException("Player ID is required.", nameof(playerId));
    }
}

public static class FinancialCompletionSlots
{
    // A completed operation owns only its protected belonging.
    public static string? ProtectedSlot(CommerceOperation? operation)
    {
        // Maps a finished operation to the protected slot it owns. A purchase whose source is
        // "anvil:" plus its own id, such as "anvil:42" for id "42", owns "private", and a matching
        // "runechest:" source owns "runicchest". Every other case returns null.
        if (operation == null || !operation.Valid) return null;
        if (operation.kind == "entry") return "entry";
        if (operation.kind != "purchase") return null;
        if (operation.source == "anvil:" + operation.id) return "private";
        return operation.source == "runechest:" + operation.id ? "runicchest" : null;
    }
}

public static class FloorCatalog
{
    public const int HighestImplemented = 20;
    public static string Name(int floor) => floor switch
    {
        0 => "Trial",
        1 => "The Hollow Crown",
        2 => "The Rootbound Hollow",
        3 => "The Drowned Court",
        4 => "The Sunken Vigil",
        5 => "The Shattered Cirque",
        6 => "The Emberfang Sanctum",
        7 => "The Thresher's Run",
        8 => "Crown of Cinders",
        9 => "The Skybreak Crag",
        10 => "The Amber Vault",
        11 => "The Cinder Delta",
        12 => "The Last Ember",
        13 => "The White Maw",
        14 => "The Silent Aurora",
        15 => "The Runebound Conclave",
        16 => "The Shattered Oath",
        17 => "The Blight Orchard",
        18 => "The Crimson Harvest",
        19 => "The Forsaken Procession",
        20 => "The Last Convergence",
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };
    /// <summary>
    /// Floors 15–20 share level 246, and lower floors step up in pairs; any floor outside 0–20
    /// throws.
    /// </summary>
    public static int LootLevel(int floor) => floor is >= 15 and <= HighestImplemented ? 246 : floor switch
    {
        0 => 1, 1 or 2 => 1, 3 or 4 => 19, 5 or 6 => 43, 7 or 8 => 77,
        9 or 10 => 97, 11 or 12 => 130, 13 or 14 => 181,
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };
    public static string Biome(int floor) => floor is >= 15 and <= HighestImplemented ? "DeepNorth" : floor switch
    {
        0 => "Meadows", 1 or 2 => "Meadows", 3 or 4 => "BlackForest",
        5 or 6 => "Swamp", 7 or 8 => "Mountain", 9 or 10 => "Plains",
        11 or 12 => "Mistlands", 13 or 14 => "AshLands",
        _ => throw new ArgumentOutOfRangeException(nameof(floor))
    };
    /// <summary>
    /// The legacy tables shift every pair one step earlier, with 246 starting at floor 13.
    /// </summary>
    public static int LegacyLootLevel(int floor) => floor is >= 13 and <= HighestImplemented ? 246 : floor switch
    {
        0 => 1, 1 or 2 => 19, 3 or 4 => 43, 5 or 6 => 77,
        7 or 8 => 97, 9 or 10 => 130, 11 or 12 => 181,
        _ => throw new ArgumentOutOfRangeException(nameof(floor)),
    };
    public static string LegacyBiome(int floor) => floor is >= 13 and <= HighestImplemented ? "DeepNorth" : floor switch
    {
        0 => "Meadows", 1 or 2 => "BlackForest", 3 or 4 => "Swamp",
        5 or 6 => "Mountain", 7 or 8 => "Plains", 9 or 10 => "Mistlands",
        11 or 12 => "AshLands",
        _ => throw new ArgumentOutOfRangeException(nameof(floor))
    };

    /// <summary>
    /// Floors 0–6 form a column at X 0, 512 apart in Z. Floors 7–13 sit at X -2560 and floors 14–20
    /// at X 2560. For example, floor 10 gives (-2560, 1536) and floor 16 gives (2560, 1024).
    /// </summary>
    public static (int X, int Z) LayoutOffset(int floor)
    {
        if (floor is < 0 or > HighestImplemented) throw new ArgumentOutOfRangeException(nameof(floor));
        if (floor <= 6) return (0, floor * 512);
        int column = floor - 7;
        return (column < 7 ? -2560 : 2560, column % 7 * 512);
    }
}

public static class FloorProgression
{
    public const int KeyPrice = 100;
    public const int KeyStackSize = 999;

    /// <summary>
    /// Floor 0 is always openable. Any other floor must be unlocked and at most one past the
    /// highest completed, so with highestCompleted 3 and highestAvailable 10, floor 4 opens and
    /// floor 5 does not. A highestCompleted of -1 allows only floor 1. Any out-of-range argument
    /// throws under the floor parameter name.
    /// </summary>
    public static bool CanOpen(int floor, int highestCompleted, int highestAvailable)
    {
        if (floor is < 0 or > 1000 || highestCompleted is < -1 or > 1000
            || highestAvailable is < 0 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(floor));
        return floor == 0 || (floor <= highestAvailable && floor <= highestCompleted + 1);
    }

    public static int RecordCompletion(int highestCompleted, int completedFloor)
    {
        if (highestCompleted is < -1 or > 1000 || completedFloor is < 0 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(completedFloor));
        // Taking the maximum means replaying a lower floor never lowers the record.
        return Math.Max(highestCompleted, completedFloor);
    }
}

/// <summary>
/// Immutable room description. A default-constructed instance has Radius 0, not the constructor's
/// default of 11.
/// </summary>
public readonly struct RouteRoom
{
    public RouteRoom(double x, double z, double height, double radius = 11)
    {
        X = x;
        Z = z;
        Height = height;
        Radius = radius;
    }

    public double X { get; }
    public double Z { get; }
    public double Height { get; }
    public double Radius { get; }
}
