/*
 * Builds a fixed table of floor-boss unique rewards, one record per promised item, and offers
 * lookups and loot-list edits over it. Callers can filter the table by floor or by target, check
 * with OwnedKill whether a kill qualifies, then pass the matching records to Normalize to reroll
 * those items or to TrimDuplicates to drop repeats. The edit methods change the caller's list in
 * place and read item ids only through the supplied id delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

/// <summary>The deliberate uniques named kings, queens, guardians and bosses may guarantee.</summary>
public readonly record struct FloorUniqueReward(int Floor, string Target, string Name, string Item);

/// <summary>Pure, side-effect-free rules for floor-boss unique rewards.</summary>
public static class FloorUniqueRewards
{
    /// <summary>
    /// Each distinct promised item is kept only when roll() returns a value strictly below this.
    /// For example, 0.24 keeps the item and 0.25 drops it.
    /// </summary>
    public const double Chance = .25;
    private const string Jewel = "PT_Jewel_";
    /// <summary>
    /// Filled once, when the type is first used, so every lookup reads the same shared read-only
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<FloorUniqueReward> All = Build();

    private static IReadOnlyList<FloorUniqueReward> Build()
    {
        var rewards = new List<FloorUniqueReward>();
        // Adds one record per item, so a boss with four items takes four entries, and each entry
        // gets the same "mellarel.beyond." prefixed target.
        void add(int floor, string target, string name, params string[] items)
        {
            foreach (var item in items) rewards.Add(new FloorUniqueReward(
                floor, "mellarel.beyond." + target, name, item));
        }
        add(1, "canyon_king", "Undead King", Jewel + "TrailOfTheFirstAntler");
        add(4, "vigil_shade", "The Mourning Shade", Jewel + "AmberOfTheFirstRoot");
        add(6, "sanctum_emberfang", "Emberfang",
            "PT_BeltHelsTribute", Jewel + "ChoirOfTheUnburied");
        add(9, "f9_cragwarden", "Crag Warden", Jewel + "HuginsMemory");
        add(9, "f9_nestkeeper", "Nest Keeper", "PT_BeltKvasirsBlood");
        add(8, "f8_oracle", "Cinder Oracle", Jewel + "HeartOfTheMountainMother");
        add(9, "f9_hunter", "Sky Hunter", Jewel + "ThreeFacesOfDelusion");
        add(10, "f10_mother", "Vault Mother",
            Jewel + "DeadCrownBreath", Jewel + "DeadCrownFlesh", Jewel + "DeadCrownSpirit", Jewel + "DeadCrownVeil");
        add(12, "f12_commander", "The Ash Commander", Jewel + "WhisperOfNiflheim");
        add(14, "f14_herald", "Aurora Herald",
            Jewel + "CircletOfEmeraldFlame", Jewel + "EyeBetweenWorlds");
        add(15, "f15_rungard", "Echo of Rungard", Jewel + "HeartOfElderRunes");
        add(16, "f16_morgrim", "Echo of Morgrim", Jewel + "HeartOfFallenRunes");
        add(17, "f17_mother", "Echo of the Mist Mother", Jewel + "TearOfTheMistMother");
        add(19, "f19_moder", "Echo of the Mountain", Jewel + "HeartOfTheMountainMother");
        add(19, "f19_yagluth", "Echo of the Plains",
            Jewel + "DeadCrownBreath", Jewel + "DeadCrownFlesh", Jewel + "DeadCrownSpirit", Jewel + "DeadCrownVeil");
        add(19, "f19_fader", "Echo of the Last Flame", Jewel + "CircletOfEmeraldFlame");
        add(20, "f20_rungard", "Echo of Rungard", Jewel + "HeartOfElderRunes");
        add(20, "f20_mother", "Echo of the Mist Mother",
            Jewel + "TearOfTheMistMother", Jewel + "WhisperOfNiflheim");
        add(20, "f20_morgrim", "Echo of Morgrim", Jewel + "HeartOfFallenRunes");
        return rewards.AsReadOnly();
    }

    /// <summary>
    /// Returns a new array on each call, so changes to the result never reach All.
    /// </summary>
    public static IReadOnlyList<FloorUniqueReward> ForFloor(int floor) =>
        All.Where(r => r.Floor == floor).ToArray();

    public static IReadOnlyList<FloorUniqueReward> ForTarget(string target) =>
        All.Where(r => r.Target == target).ToArray();

    /// <summary>
    /// Only a managed named monster killed without cheats, in a run with a valid
    /// id and with a kill event, may own a floor unique.
    /// </summary>
    public static bool OwnedKill(bool managedNamed, bool cheated, string run, string eventId) =>
        managedNamed && !cheated && Guid.TryParseExact(run, "N", out _) &&
        (eventId?.StartsWith("kill:", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Removes every promised item from the list, then adds each distinct
    /// promised item back when its roll falls below <see cref="Chance"/>.
    /// </summary>
    public static void Normalize<T>(IList<T> items, IReadOnlyList<FloorUniqueReward> promised,
        Func<T, string> id, Func<string, T> create, Func<double> roll)
    {
        // With nothing promised, the list is left untouched and roll is never called.
        if (promised.Count == 0) return;
        // The set merges items promised more than once, so each distinct item is rolled only once.
        var world = new HashSet<string>(promised.Select(r => r.Item), StringComparer.Ordinal);
        // Walks backwards so that RemoveAt does not shift the indices still to be visited.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var current = id(items[i]);
            if (current is not null && world.Contains(current)) items.RemoveAt(i);
        }
        // Every matching copy has already been removed, so each item ends up with at most one
        // copy, and only when its roll succeeds.
        foreach (var item in world)
            if (roll() < Chance) items.Add(create(item));
    }

    /// <summary>Removes repeated promised items, keeping the first of each.</summary>
    public static void TrimDuplicates<T>(IList<T> items, IReadOnlyList<FloorUniqueReward> promised,
        Func<T, string> id)
    {
        var world = new HashSet<string>(promised.Select(r => r.Item), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < items.Count; i++)
        {
            var current = id(items[i]);
            // seen.Add returns true the first time an id appears, which keeps that copy. Null ids
            // and items that were not promised are always kept.
            if (current is null || !world.Contains(current) || seen.Add(current)) continue;
            // Stepping i back makes the loop check the element that moved into the removed slot.
            items.RemoveAt(i--);
        }
    }
}
