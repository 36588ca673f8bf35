/*
 * Keeps a fixed table of unique boss rewards for each floor and the rules for granting them. Build
 * expands each boss entry into one record per item and is run once to fill All, which ForFloor and
 * ForTarget filter. EffectiveChance and OwnedKill decide the odds and whether a kill counts.
 * Normalize and TrimDuplicates then adjust a caller's drop list so that each promised item appears
 * at most once.
 */
namespace Beyond.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class FloorUniqueRewards
    {
        /// <summary>
        /// Base drop chance for one unit of quantity, before any basis-point bonus is applied.
        /// </summary>
        public const double Chance = .25;
        private const string Jewel = "PT_Jewel_";
        private static IReadOnlyList<FloorUniqueReward> Build()
        {
            List<FloorUniqueReward> rewards = [];
            // Adds one record per item, so a boss with four items gets four records that share its
            // floor, target and name; every target gets the "mellarel.beyond." prefix.
            void Add(int floor, string target, string name, params string[] items)
            {
                foreach (string item in items) rewards.Add(new(floor, "mellarel.beyond." + target, name, item));
            }
            Add(1, "canyon_king", "Undead King", Jewel + "TrailOfTheFirstAntler");
            Add(4, "vigil_shade", "The Mourning Shade", Jewel + "AmberOfTheFirstRoot");
            Add(6, "sanctum_emberfang", "Emberfang", "PT_BeltHelsTribute", Jewel + "ChoirOfTheUnburied");
            Add(9, "f9_cragwarden", "Crag Warden", Jewel + "HuginsMemory");
            Add(9, "f9_nestkeeper", "Nest Keeper", "PT_BeltKvasirsBlood");
            Add(8, "f8_oracle", "Cinder Oracle", Jewel + "HeartOfTheMountainMother");
            Add(9, "f9_hunter", "Sky Hunter", Jewel + "ThreeFacesOfDelusion");
            Add(10, "f10_mother", "Vault Mother", Jewel + "DeadCrownBreath", Jewel + "DeadCrownFlesh", Jewel + "DeadCrownSpirit", Jewel + "DeadCrownVeil");
            Add(12, "f12_commander", "The Ash Commander", Jewel + "WhisperOfNiflheim");
            Add(14, "f14_herald", "Aurora Herald", Jewel + "CircletOfEmeraldFlame", Jewel + "EyeBetweenWorlds");
            Add(15, "f15_rungard", "Echo of Rungard", Jewel + "HeartOfElderRunes");
            Add(16, "f16_morgrim", "Echo of Morgrim", Jewel + "HeartOfFallenRunes");
            Add(17, "f17_mother", "Echo of the Mist Mother", Jewel + "TearOfTheMistMother");
            Add(19, "f19_moder", "Echo of the Mountain", Jewel + "HeartOfTheMountainMother");
            Add(19, "f19_yagluth", "Echo of the Plains", Jewel + "DeadCrownBreath", Jewel + "DeadCrownFlesh", Jewel + "DeadCrownSpirit", Jewel + "DeadCrownVeil");
            Add(19, "f19_fader", "Echo of the Last Flame", Jewel + "CircletOfEmeraldFlame");
            Add(20, "f20_rungard", "Echo of Rungard", Jewel + "HeartOfElderRunes");
            Add(20, "f20_mother", "Echo of the Mist Mother", Jewel + "TearOfTheMistMother", Jewel + "WhisperOfNiflheim");
            Add(20, "f20_morgrim", "Echo of Morgrim", Jewel + "HeartOfFallenRunes");
            return rewards.AsReadOnly();
        }
        /// <summary>
        /// The table is built once when the type initializes, and ForFloor and ForTarget return new
        /// arrays on each call.
        /// </summary>
        public static readonly IReadOnlyList<FloorUniqueReward> All = Build();
        public static IReadOnlyList<FloorUniqueReward> ForFloor(int floor) => All.Where(r => r.Floor == floor).ToArray();
        public static IReadOnlyList<FloorUniqueReward> ForTarget(string target) => All.Where(r => r.Target == target).ToArray();
        /// <summary>
        /// NaN, infinite or non-positive quantity gives 0, and negative basis points count as 0.
        /// For example, quantity 2 with 2000 basis points gives 0.25 × 2 × 1.2 = 0.6, while
        /// quantity 5 gives 1.25, which is capped to 1.
        /// </summary>
        public static double EffectiveChance(double quantity, int uniqueChanceBasisPoints = 0) =>
            double.IsNaN(quantity) || double.IsInfinity(quantity) || quantity <= 0 ? 0
            : Math.Min(1, Chance * quantity * (1 + Math.Max(0, uniqueChanceBasisPoints) / 10000.0));
        /// <summary>
        /// A null eventId makes the "is true" test fail, and run must be a 32-digit GUID with no
        /// hyphens ("N" format).
        /// </summary>
        public static bool OwnedKill(bool managedNamed, bool cheated, string run, string eventId) =>
            managedNamed && !cheated && Guid.TryParseExact(run, "N", out _) && eventId?.StartsWith("kill:", StringComparison.Ordinal) is true;
        public static void Normalize<T>(IList<T> items, IReadOnlyList<FloorUniqueReward> promised, Func<T, string> id, Func<string, T> create, Func<double> roll, double chance = Chance)
        {
            if (promised.Count == 0) return;
            HashSet<string> wanted = new(promised.Select(r => r.Item), StringComparer.Ordinal);
            // Walks backward so that RemoveAt does not shift items that have not been checked yet.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                string value = id(items[i]);
                if (value is not null && wanted.Contains(value)) items.RemoveAt(i);
            }
            double probability = double.IsNaN(chance) ? 0 : Math.Max(0, Math.Min(1, chance));
            // The HashSet removes repeated items, so each distinct item gets exactly one roll, and
            // roll() must return a value below the clamped chance for the item to be added.
            foreach (string value in wanted) if (roll() < probability) items.Add(create(value));
        }
        public static void TrimDuplicates<T>(IList<T> items, IReadOnlyList<FloorUniqueReward> promised, Func<T, string> id)
        {
            HashSet<string> wanted = new(promised.Select(r => r.Item), StringComparer.Ordinal), seen = new(StringComparer.Ordinal);
            for (int i = 0; i < items.Count; i++)
            {
                string value = id(items[i]);
                // Keeps the first copy of each promised item and removes later copies; i-- makes
                // the loop look again at the item that moved into the freed slot.
                if (value is not null && wanted.Contains(value) && !seen.Add(value)) items.RemoveAt(i--);
            }
        }
    }
}
