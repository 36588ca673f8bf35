/*
 * Rolls the supply bundle handed out at Rift terminal rooms. Roll checks the revision, tier, room
 * identity and player count, then fills a flat array with a fixed number of prefab names per
 * player. Food and mead come from tier-weighted pools drawn from one SupplyRandom stream, and oils
 * come from a second stream seeded with a different domain string. The same seed, room, tier,
 * player count and revision therefore give the same list. TierIndex maps tiers onto the ten weight
 * rows, while SupportsIdentity and IsTerminal decide whether a stored record or a room qualifies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Beyond.Core
{
    public static class RiftSupplyRules
    {
        /// <summary>
        /// Legacy bundles hold two entries per player (food, mead). The current revision holds
        /// UnitsPerPlayer, which adds an oil and a whetstone.
        /// </summary>
        public const string LegacyRevision = "rift-terminal-supplies-1";
        public const string Revision = "rift-terminal-supplies-2";
        public const int InventoryWidth = 8;
        public const int InventoryHeight = 8;
        public const int UnitsPerPlayer = 4;

        public static IReadOnlyList<string> Oils { get; } =
            Array.AsReadOnly(new[] { "PT_OilFire", "PT_OilFrost", "PT_OilLightning", "PT_OilPoison" });

        public static IReadOnlyList<string> Whetstones { get; } =
            Array.AsReadOnly(new[]
                { "PT_WhetstoneBlackMetal", "PT_WhetstoneFlametal" });

        public static IReadOnlyList<string> EnhancementPrefabs { get; } =
            Array.AsReadOnly(Oils.Concat(Whetstones).ToArray());

        public static IReadOnlyList<string> EarlyFoods { get; } =
            Array.AsReadOnly(new[] { "LoxPie", "BloodPudding", "FishWraps" });

        public static IReadOnlyList<string> EarlyMeads { get; } =
            Array.AsReadOnly(new[] { "MeadHealthMedium", "MeadStaminaMedium" });

        public static IReadOnlyList<string> EarlyRequiredPrefabs { get; } =
            Array.AsReadOnly(EarlyFoods.Concat(EarlyMeads).ToArray());

        /// <summary>
        /// The requested size is kept only when both sides lie in 1..8. If either side is out of
        /// range, both fall back to 8: (6, 4) stays (6, 4), but (9, 3) becomes (8, 8).
        /// </summary>
        public static (int Width, int Height) NativeInventorySize(int width, int height)
        {
            return width <= 0 || width > 8 || height <= 0 || height > 8
                ? (8, 8) : (width, height);
        }

        public static IReadOnlyList<string> MistlandsFoods { get; } = Array.AsReadOnly(new[]
        {
            "HoneyGlazedChicken", "MisthareSupreme", "MeatPlatter", "FishAndBread",
            "MushroomOmelette", "Salad", "SeekerAspic", "YggdrasilPorridge",
            "MagicallyStuffedShroom"
        });

        public static IReadOnlyList<string> AshlandsFoods { get; } =
            Array.AsReadOnly(new[] { "PiquantPie", "RoastedCrustPie", "MarinatedGreens" });

        public static IReadOnlyList<string> DeepNorthFoods { get; } = Array.AsReadOnly(new[]
        {
            "SealSoup", "MooseKebab", "Pancakes", "OatmealLingonberryJam",
            "FishSoup", "OvenPancake"
        });

        public static IReadOnlyList<string> RecoveryMeads { get; } =
            Array.AsReadOnly(new[] { "MeadHealthMajor", "MeadStaminaMedium", "MeadEitrMinor" });

        public static IReadOnlyList<string> LingeringMeads { get; } =
            Array.AsReadOnly(new[] { "MeadHealthLingering", "MeadStaminaLingering", "MeadEitrLingering" });

        /// <summary>
        /// Distinct drops any repeated name and keeps the first-seen order of the concatenated
        /// pools, so each prefab appears once.
        /// </summary>
        public static IReadOnlyList<string> RequiredPrefabs { get; } = Array.AsReadOnly(
            MistlandsFoods.Concat(AshlandsFoods).Concat(DeepNorthFoods)
                .Concat(RecoveryMeads).Concat(LingeringMeads)
                .Distinct(StringComparer.Ordinal).ToArray());

        /// <summary>
        /// Percent chances for the Mistlands, Ashlands and deep-north food pools, in that order,
        /// one row per tier index 0..9. Tiers 11 and 12 reuse the last row. Every row sums to 100,
        /// so Roll's cumulative test against a 0..99 draw covers every outcome.
        /// </summary>
        private static readonly IReadOnlyList<int>[] FoodWeights =
        {
            Array.AsReadOnly(new[] { 100, 0, 0 }), Array.AsReadOnly(new[] { 75, 25, 0 }),
            Array.AsReadOnly(new[] { 50, 50, 0 }), Array.AsReadOnly(new[] { 25, 65, 10 }),
            Array.AsReadOnly(new[] { 10, 65, 25 }), Array.AsReadOnly(new[] { 0, 60, 40 }),
            Array.AsReadOnly(new[] { 0, 40, 60 }), Array.AsReadOnly(new[] { 0, 25, 75 }),
            Array.AsReadOnly(new[] { 0, 10, 90 }), Array.AsReadOnly(new[] { 0, 0, 100 })
        };
        /// <summary>
        /// Percent chance, per tier index, that a player's mead comes from RecoveryMeads rather
        /// than LingeringMeads.
        /// </summary>
        private static readonly int[] RecoveryWeights = { 80, 75, 70, 65, 60, 55, 50, 50, 50, 50 };

        public static bool SupportsRevision(string revision)
        {
            return revision == LegacyRevision || revision == Revision;
        }

        /// <summary>
        /// A null expectedRun skips the run match. Otherwise the owner must equal it exactly and
        /// must also parse as a non-empty 32-digit "N" GUID. The seed must fit in an unsigned
        /// 32-bit value, and slot, players and tier must lie in the ranges Roll accepts.
        /// </summary>
        public static bool SupportsIdentity(
            string owner, string expectedRun, long world, long expectedWorld, int state,
            string revision, int slot, long seed, int players, int tier)
        {
            return Guid.TryParseExact(owner, "N", out var parsedOwner)
                && parsedOwner != Guid.Empty
                && (expectedRun is null || owner == expectedRun)
                && world == expectedWorld
                && state == 2
                && SupportsRevision(revision)
                && slot >= 0 && slot < 4
                && seed >= 0 && seed <= 4294967295L
                && players >= 0 && players <= 16
                && RiftTierProfile.IsSupportedTier(tier);
        }

        /// <summary>
        /// Tiers 0 and 1 get the first whetstone, and every higher supported tier gets the second.
        /// Unsupported tiers throw before indexing.
        /// </summary>
        public static string Whetstone(int tier)
        {
            if (!RiftTierProfile.IsSupportedTier(tier))
                throw new ArgumentOutOfRangeException(nameof(tier));
            return Whetstones[tier <= 1 ? 0 : 1];
        }

        /// <summary>
        /// Tier 0 rolls from the early pools, so it reports all-zero weights instead of calling
        /// TierIndex, which throws for tier 0.
        /// </summary>
        public static IReadOnlyList<int> FoodPoolWeights(int tier)
        {
            return tier == 0 ? Array.AsReadOnly(new[] { 0, 0, 0 }) : FoodWeights[TierIndex(tier)];
        }

        /// <summary>
        /// Tier 0 reports 100 because its meads always come from EarlyMeads.
        /// </summary>
        public static int RecoveryWeight(int tier)
        {
            return tier == 0 ? 100 : RecoveryWeights[TierIndex(tier)];
        }

        /// <summary>
        /// A terminal is a dead end at branch depth 2. The decoded id must be branch 2 with a spine
        /// equal to the room's ordinal, the room must be neither a side route nor a boss candidate,
        /// and it must have exactly one neighbour. A null room or an undecodable id returns false.
        /// </summary>
        public static bool IsTerminal(EndlessRiftStreamRoom room)
        {
            return room != null
                && EndlessRiftStreamPlanner.TryDecode(room.Id, out var spine, out var branch)
                && branch == 2
                && room.SpineOrdinal == spine
                && room.BranchDepth == 2
                && !room.IsSideRoute && !room.IsBossCandidate
                && EndlessRiftStreamPlanner.Neighbours(room.Id).Count == 1;
        }

        public static IReadOnlyList<string> Roll(
            uint seed, long roomId, int tier, int players,
            string revision = Revision)
        {
            if (!SupportsRevision(revision)) throw new ArgumentOutOfRangeException(nameof(revision));
            if (!RiftTierProfile.IsSupportedTier(tier))
                throw new ArgumentOutOfRangeException(nameof(tier));
            // Tier 0 skips TierIndex, which throws for it. The early branch below returns before
            // index is read.
            var index = tier == 0 ? 0 : TierIndex(tier);
            // Only the decoded branch is checked here, not the full IsTerminal test.
            if (!EndlessRiftStreamPlanner.TryDecode(roomId, out _, out var roomBranch)
                || roomBranch != 2)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(roomId), "Supply rolls require a true terminal room identity.");
            }
            if (players < 0 || players > 16) throw new ArgumentOutOfRangeException(nameof(players));
            // Zero players yields an empty list, but only after every argument check has passed.
            if (players == 0) return Array.Empty<string>();
            // Food and mead use a stream keyed by revision, room and tier, so two rooms under one
            // seed roll differently. Oils use a second stream with its own domain, so oil draws
            // never shift the food and mead sequence.
            var random = new SupplyRandom(seed,
                revision + "/room/" + roomId.ToString(CultureInfo.InvariantCulture)
                          + "/tier/" + tier.ToString(CultureInfo.InvariantCulture));
            var units = revision == LegacyRevision ? 2 : UnitsPerPlayer;
            // Player p owns slots p*units through p*units+units-1: food, mead, then oil and
            // whetstone. For example, three players give 12 entries, and player 1 fills indices
            // 4..7.
            var result = new string[players * units];
            var enhancement = new SupplyRandom(seed,
                revision + "/enhancements/" + roomId.ToString(CultureInfo.InvariantCulture)
                          + "/tier/" + tier.ToString(CultureInfo.InvariantCulture));
            // The local function shares the enclosing enhancement variable, so each call advances
            // the same stream for the next player. Legacy bundles have no extra slots.
            void Extras(int player)
            {
                if (units == 2) return;
                result[player * units + 2] = Oils[enhancement.Next(Oils.Count)];
                result[player * units + 3] = Whetstone(tier);
            }
            // The early tier picks uniformly from the early pools with two draws per player and
            // ignores the weight tables.
            if (tier == 0)
            {
                for (var player = 0; player < players; player++)
                {
                    result[player * units] = EarlyFoods[random.Next(EarlyFoods.Count)];
                    result[player * units + 1] = EarlyMeads[random.Next(EarlyMeads.Count)];
                    Extras(player);
                }
                return Array.AsReadOnly(result);
            }
            var weights = FoodWeights[index];
            for (var player = 0; player < players; player++)
            {
                // Each player takes four draws in fixed order: pool roll, food pick, mead roll,
                // mead pick. Reordering them changes every bundle for a seed. With tier 4's row
                // {25, 65, 10}, rolls 0..24 pick Mistlands, 25..89 Ashlands and 90..99 deep north.
                var roll = random.Next(100);
                var foods = roll < weights[0]
                    ? MistlandsFoods : roll < weights[0] + weights[1]
                    ? AshlandsFoods : DeepNorthFoods;
                result[player * units] = foods[random.Next(foods.Count)];
                // At tier 1 the weight is 80, so a draw of 0..79 picks RecoveryMeads and 80..99
                // picks LingeringMeads.
                var meads = random.Next(100) < RecoveryWeights[index]
                    ? RecoveryMeads : LingeringMeads;
                result[player * units + 1] = meads[random.Next(meads.Count)];
                Extras(player);
            }
            return Array.AsReadOnly(result);
        }

        /// <summary>
        /// Maps tiers 1..12 onto rows 0..9 by capping at MaximumOrdinaryTier. Tier 3 gives 2, and
        /// tiers 10, 11 and 12 all give 9. Tier 0 and unsupported tiers throw.
        /// </summary>
        private static int TierIndex(int tier)
        {
            if (tier < 1 || !RiftTierProfile.IsSupportedTier(tier))
                throw new ArgumentOutOfRangeException(nameof(tier));
            return Math.Min(RiftTierProfile.MaximumOrdinaryTier, tier) - 1;
        }

        /// <summary>
        /// This is a mutable struct, so it only advances when called through a variable, as Roll
        /// does.
        /// </summary>
        private struct SupplyRandom
        {
            private uint _state;

            public SupplyRandom(uint seed, string domain)
            {
                // FNV-1a over the domain's UTF-16 chars, with unchecked wraparound, yields 32 bits
                // that are then XORed with the seed.
                uint hash = 2166136261;
                foreach (var c in domain)
                    unchecked { hash = (hash ^ c) * 16777619; }
                _state = hash ^ seed;
                // Xorshift keeps a zero state at zero forever, so a zero mix is replaced by a
                // fixed nonzero value. The two discarded outputs stir the state before any real
                // draw.
                if (_state == 0) _state = 0x9e3779b9;
                Next(1); Next(1);
            }

            /// <summary>
            /// Advances a 32-bit xorshift (shifts 13, 17, 5) and scales the new state into
            /// 0..maximum-1 by taking the high 32 bits of state*maximum. For example, state
            /// 0x80000000 with maximum 100 gives 50, and Next(1) always returns 0.
            /// </summary>
            public int Next(int maximum)
            {
                unchecked
                {
                    _state ^= _state << 13;
                    _state ^= _state >> 17;
                    _state ^= _state << 5;
                    return (int)(((ulong)_state * (uint)maximum) >> 32);
                }
            }
        }
    }
}
