/*
 * Holds the fixed data and rules for the trader's prophecy rewards. ProphecyCatalogue lists
 * rewards, slot thresholds and limits, and sends lens questions to ProphecyLensRules.
 * ProphecyFavorConversion picks the XP-per-Favor rate code for a kill and checks stored codes,
 * using the catalogue's legacy rate tables. The immutable record classes carry definitions,
 * recipes, events, reservations and packets. ProphecyDisplayRules turns a ProphecyProgress
 * snapshot into tooltip and trigger text. ProphecyChargePulse is the only type with mutable state,
 * which it changes only when Observe or Reset is called.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>Immutable, ahead-of-time catalogue of every reward and lens offered by the trader.</summary>
    public static class ProphecyCatalogue
    {
        /// <summary>
        /// Favor is stored as integer units at 10000 per Favor, so a CostUnits of 10000000 is 1000
        /// Favor.
        /// </summary>
        public const int UnitsPerFavor = 10000;
        /// <summary>
        /// Serves as the top XP-per-Favor rate and as the numerator that FactorForRateCode divides
        /// by a legacy rate, so a rate of 1000 gives a factor of 1.
        /// </summary>
        public const int XpNormalization = 1000;
        public const int XpPerFavor = 100;
        public const int SlotCount = 4;
        public const int ChargeLimit = 99;
        public const int BurstLimit = 5;
        public const int PendingItemLimit = 32;
        public const int PendingPayloadCharacters = 160000;
        /// <summary>
        /// Same as CurrentRate with the paid-Rift and half-Favor flags off, so it can return a
        /// negative normalized code as well as a positive divisor.
        /// </summary>
        public static int FavorXpRate(int floor, int rewardTier, bool earlyRift = false) =>
            ProphecyFavorConversion.CurrentRate(floor, rewardTier, earlyRift);
        /// <summary>
        /// Reward tier 0 below floor 14 gets the tenfold rate; every other valid input gets 1000.
        /// The tenfold rate is computed first, so an out-of-range floor or tier throws even where
        /// the result would have been 1000.
        /// </summary>
        public static int EndgameFavorXpRate(int floor, int rewardTier)
        {
            // Floor 5 at tier 0 gives 100 from the previous table, then 10 here.
            int tenfold = TenfoldFavorXpRate(floor, rewardTier);
            return floor < 14 && rewardTier <= 0 ? tenfold : XpNormalization;
        }
        /// <summary>
        /// Every tier-0 value in the previous table is a multiple of 10, so this division is exact:
        /// 250 becomes 25 and 20 becomes 2, and both are still legacy rates.
        /// </summary>
        public static int TenfoldFavorXpRate(int floor, int rewardTier) =>
            PreviousFavorXpRate(floor, rewardTier) / 10;

        /// <summary>Ascending historical exact map conversion before the ten-fold Rift correction.</summary>
        public static int PreviousFavorXpRate(int floor, int rewardTier)
        {
            // Accepts only floors 1 to 20 and tiers 0 to 10; anything else throws.
            if (floor < 1 || floor > 20 || rewardTier < 0 || rewardTier > 10)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Any nonzero tier gives 1000. At tier 0 the rate climbs in pairs of floors: 1–2 give
            // 20, 3–4 give 50, 5–6 give 100, 7–8 give 200, 9–10 give 250, 11–12 give 500, and 13
            // to 20 give 1000.
            return rewardTier != 0 ? XpNormalization
                : floor <= 2 ? 20 : floor <= 4 ? 50 : floor <= 6 ? XpPerFavor
                : floor <= 8 ? 200 : floor <= 10 ? 250 : floor <= 12 ? 500 : XpNormalization;
        }

        /// <summary>
        /// Policy 4 in ValidJournalRate passes true here; policy 3 passes false and gets the
        /// previous table.
        /// </summary>
        public static int FavorXpRateForPolicy(int floor, int rewardTier, bool tenfold) =>
            tenfold ? TenfoldFavorXpRate(floor, rewardTier)
                : PreviousFavorXpRate(floor, rewardTier);

        /// <summary>Exact historical integer divisors that map one kill reward to one Favor.</summary>
        public static bool IsLegacyFavorXpRate(int rate) => rate is 2 or 5 or 10 or 20
            or 25 or 50 or 100 or 200 or 250 or 500 or 1000;

        /// <summary>Legacy positive divisors plus normalized negative factor codes.</summary>
        public static bool IsFavorXpRate(int rate) => IsLegacyFavorXpRate(rate)
            || ProphecyFavorConversion.IsNormalizedRate(rate);
        /// <summary>
        /// The limit constants from here down are not read anywhere in this file.
        /// </summary>
        public const int PayloadCharacterLimit = 8192;
        public const int StreamLimit = 128;
        public const long MaximumFavorUnits = 9000000000000000L;
        public const long MaximumXpMilli = 1000000000000L;

        /// <summary>
        /// Thresholds are whole lifetime Favor, not units; Tooltip prints them as they are. Slot 0
        /// is always unlocked, and any slot outside 0–3 throws.
        /// </summary>
        public static long SlotUnlockFavor(int slot) => slot switch
        {
            0 => 0,
            1 => 5000,
            2 => 20000,
            3 => 100000,
            _ => throw new ArgumentOutOfRangeException(nameof(slot))
        };
        /// <summary>
        /// This is computed on each access from the current list sizes. Every lens adds
        /// Rewards.Count × 4 possible recipes, and checked arithmetic throws rather than wrapping.
        /// </summary>
        public static int RecipeLimit => checked(Rewards.Count * SlotCount * Lenses.Count);

        /// <summary>
        /// Lens definitions belong to ProphecyLensRules; this only exposes them next to the
        /// rewards.
        /// </summary>
        public static IReadOnlyList<ProphecyDefinition> Lenses => ProphecyLensRules.Definitions;

        /// <summary>
        /// Reward and Lens throw ArgumentException for an unknown id, while IsReward and IsLens
        /// return false instead.
        /// </summary>
        public static ProphecyDefinition Reward(string id) => Find(Rewards, id);
        public static ProphecyDefinition Lens(string id) => Find(Lenses, id);
        public static bool IsReward(string id) => Contains(Rewards, id);

        /// <summary>
        /// Gives false both for an unknown id and for a known reward marked not selectable.
        /// </summary>
        public static bool IsSelectableReward(string id)
        {
            foreach (var reward in Rewards)
            {
                if (reward.Id == id) { return reward.Selectable; }
            }

            return false;
        }
        /// <summary>
        /// These are checks on the id strings alone; they do not look at the catalogue.
        /// </summary>
        public static bool IsLegacyReward(string id) => id is "runes" or "staves" or "blades"
            or "bows" or "armour" or "jewels";
        /// <summary>
        /// Version two is version one plus eleven more ids.
        /// </summary>
        public static bool IsVersionTwoReward(string id) => IsVersionOneReward(id)
            || id is "arming_swords" or "sledgehammers" or "greatswords" or "dual_knives" or "dual_swords"
                or "daggers" or "hand_axes" or "dual_axes" or "battleaxes" or "hand_clubs" or "sigils";
        /// <summary>
        /// Several catalogue ids, such as maps, unique_gear and alloys, are in neither version set.
        /// </summary>
        public static bool IsVersionOneReward(string id) => id is
            "runes" or "clubs" or "bombs" or "tools" or "traps" or "capes" or "rings" or "belts" or "staves"
            or "blades" or "armour" or "jewels" or "paired" or "swords" or "knives" or "spears" or "bows"
            or "axes" or "weapons" or "torches" or "shields" or "helmets" or "quivers" or "utility"
            or "one_handed" or "two_handed" or "leg_armour" or "polearms" or "sceptres" or "pickaxes"
            or "bucklers" or "trinkets" or "fist_weapons" or "blood_staves" or "chest_armour"
            or "bows_only" or "crossbows" or "elemental_staves" or "round_shields" or "tower_shields";
        public static bool IsLens(string id) => Contains(Lenses, id);
        /// <summary>
        /// Which lens may go in which slot is decided entirely by ProphecyLensRules.
        /// </summary>
        public static bool LensAllowed(int slot, string lens) =>
            ProphecyLensRules.Allowed(slot, lens);

        /// <summary>
        /// There is no range check, so every slot other than 1, including invalid ones, gives 1.
        /// </summary>
        public static int ObjectiveCount(int slot) => slot == 1 ? 3 : 1;

        public static int ObjectiveCount(int slot, string lens) =>
            ProphecyLensRules.RequiredCount(slot, lens);

        /// <summary>
        /// The reward's unit cost is multiplied by the lens fraction inside checked arithmetic, and
        /// then integer division truncates. With a 3/2 fraction, runes at 2000000 units cost
        /// 3000000. An unknown reward id throws through Reward.
        /// </summary>
        public static long ChargeCost(string reward, string lens)
        {
            var (numerator, denominator) =
                ProphecyLensRules.ChargeCostMultiplierFraction(lens);
            return checked(Reward(reward).CostUnits * numerator) / denominator;
        }
        /// <summary>
        /// Slot 2, reward runes and lens id L give "2:runes:L"; ProphecyRecipe.Id uses the same
        /// format.
        /// </summary>
        public static string RecipeId(int slot, string reward, string lens) =>
            slot + ":" + reward + ":" + lens;

        /// <summary>
        /// Rejects null, empty, whitespace-only, longer than the maximum (192 UTF-16 code units by
        /// default), and any string with a control character anywhere in it.
        /// </summary>
        public static bool ValidIdentity(string value, int maximum = 192)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) { return false; }
            foreach (char character in value) { if (char.IsControl(character)) { return false; } }
            return true;
        }

        /// <summary>
        /// A linear scan with ordinal string equality; a null id matches nothing.
        /// </summary>
        private static bool Contains(IReadOnlyList<ProphecyDefinition> definitions, string id)
        {
            foreach (var definition in definitions) { if (definition.Id == id) { return true; } }
            return false;
        }

        /// <summary>
        /// Returns the first definition whose id matches, so list order decides duplicates.
        /// </summary>
        private static ProphecyDefinition Find(IReadOnlyList<ProphecyDefinition> definitions, string id)
        {
            foreach (var definition in definitions) { if (definition.Id == id) { return definition; } }
            throw new ArgumentException("Unknown prophecy catalogue identity: " + id);
        }

        /// <summary>
        /// Costs are in Favor units. The last six supply-backed entries take their whole-Favor
        /// price from Pov6SupplyDefinitions and scale it by UnitsPerFavor. Entries that pass no
        /// icon id reuse their own id, and bows_only passes "bows" as its icon id.
        /// </summary>
        public static IReadOnlyList<ProphecyDefinition> Rewards { get; } = Array.AsReadOnly(new[]
        {
            new ProphecyDefinition("runes", "Runes", 2000000L, "Crafting", selectable: true),
            new ProphecyDefinition("staves", "Staves & sceptres", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("blades", "Blades", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("bows", "Bows & crossbows", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("armour", "All armour", 10000000L, "Armour", selectable: false),
            new ProphecyDefinition("jewels", "Jewels", 15000000L, "Crafting", selectable: true),
            new ProphecyDefinition("weapons", "All weapons", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("one_handed", "One-handed weapons", 10000000L,
                "Weapons", selectable: false),
            new ProphecyDefinition("two_handed", "Two-handed weapons", 10000000L,
                "Weapons", selectable: false),
            new ProphecyDefinition("paired", "Paired / dual-wield weapons", 10000000L,
                "Weapons", selectable: false),
            new ProphecyDefinition("swords", "Swords", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("knives", "Knives", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("clubs", "Clubs & hammers", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("polearms", "Polearms", 10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("spears", "Spears", 10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("axes", "Axes", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("fist_weapons", "Fist weapons", 10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("bows_only", "Bows", 10000000L, "Weapons", "bows", true),
            new ProphecyDefinition("crossbows", "Crossbows", 10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("elemental_staves", "Elemental staves", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("blood_staves", "Blood & summoning staves",
                10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("sceptres", "Sceptres", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("pickaxes", "Pickaxes", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("bombs", "Bombs", 10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("traps", "Traps", 10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("torches", "Torches", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("shields", "All shields", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("bucklers", "Bucklers", 10000000L, "Weapons", "bucklers", true),
            new ProphecyDefinition("round_shields", "Round shields", 10000000L,
                "Weapons", "round_shields", true),
            new ProphecyDefinition("tower_shields", "Tower shields", 10000000L,
                "Weapons", "tower_shields", true),
            new ProphecyDefinition("tools", "Tools", 10000000L, "Weapons", selectable: false),
            new ProphecyDefinition("helmets", "Helmets", 10000000L, "Armour", selectable: true),
            new ProphecyDefinition("chest_armour", "Chest armour", 10000000L,
                "Armour", selectable: true),
            new ProphecyDefinition("leg_armour", "Leg armour", 10000000L,
                "Armour", selectable: true),
            new ProphecyDefinition("capes", "Capes", 10000000L, "Armour", selectable: true),
            new ProphecyDefinition("trinkets", "Trinkets", 10000000L,
                "Accessories", selectable: true),
            new ProphecyDefinition("rings", "Rings", 10000000L,
                "Accessories", selectable: true),
            new ProphecyDefinition("belts", "Belts", 10000000L,
                "Accessories", selectable: true),
            new ProphecyDefinition("quivers", "Quivers", 10000000L, "Accessories",
                selectable: true),
            new ProphecyDefinition("utility", "Utility equipment", 10000000L,
                "Accessories", selectable: true),
            new ProphecyDefinition("arming_swords", "Arming swords", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("greatswords", "Greatswords", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("daggers", "Daggers", 10000000L, "Weapons", selectable: true),
            new ProphecyDefinition("dual_knives", "Paired knives", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("hand_axes", "One-handed axes", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("battleaxes", "Battleaxes", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("dual_axes", "Paired axes", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("dual_swords", "Paired swords", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("hand_clubs", "One-handed clubs & maces", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("sledgehammers", "Sledgehammers", 10000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("sigils", "Sigils", 5000000L, "Crafting", selectable: true),
            new ProphecyDefinition("unique_gear", "Unique Gear", 100000000L, "Weapons", selectable: false),
            new ProphecyDefinition("unique_jewels", "Unique Jewels", 150000000L,
                "Crafting", selectable: true),
            new ProphecyDefinition("alloys", "Runic alloys",
                Pov6SupplyDefinitions.FavorCost("alloys") * UnitsPerFavor, "Crafting", selectable: true),
            new ProphecyDefinition("glyphs", "Runic glyphs",
                Pov6SupplyDefinitions.FavorCost("glyphs") * UnitsPerFavor, "Crafting", selectable: true),
            new ProphecyDefinition("uncut_gems", "Uncut skill gems",
                Pov6SupplyDefinitions.FavorCost("uncut_gems") * UnitsPerFavor, "Crafting", selectable: true),
            new ProphecyDefinition("awakening_chisels", "Awakening Chisels",
                Pov6SupplyDefinitions.FavorCost("awakening_chisels") * UnitsPerFavor, "Crafting", selectable: true),
            new ProphecyDefinition("enchantment_scrolls", "Enchantment scrolls",
                Pov6SupplyDefinitions.FavorCost("enchantment_scrolls") * UnitsPerFavor, "Crafting", selectable: true),
            new ProphecyDefinition("unique_weapons", "Unique Weapons", 100000000L,
                "Weapons", selectable: true),
            new ProphecyDefinition("unique_armour", "Unique Armour", 100000000L,
                "Armour", selectable: true),
            new ProphecyDefinition("unique_accessories", "Unique Accessories", 100000000L,
                "Accessories", selectable: true),
            new ProphecyDefinition("maps", "Maps", 10000000L, "Crafting", selectable: true)
        });
        /// <summary>
        /// Indexed by slot number 0 to 3, the same range as SlotCount.
        /// </summary>
        public static IReadOnlyList<string> SlotNames { get; } = Array.AsReadOnly(new[]
            { "The Hunt", "The Chosen", "The Omen", "The Journey" });
        /// <summary>
        /// Matches the strings Trigger builds, except that Trigger puts the lens-specific count
        /// into the slot 1 text.
        /// </summary>
        public static IReadOnlyList<string> TriggerTexts { get; } = Array.AsReadOnly(new[]
        {
            "Personally activate a Rift shrine", "Defeat 3 named targets or elites",
            "Defeat a boss or Rift guardian", "Clear a numbered floor or Rift checkpoint"
        });
    }

    /// <summary>
    /// Immutable reward or lens entry. Its constructor is internal, so only this assembly can add
    /// definitions.
    /// </summary>
    public sealed class ProphecyDefinition
    {
        internal ProphecyDefinition(string id, string name, long costUnits, string group = "",
            string? iconId = null, bool selectable = true)
        {
            Id = id;
            Name = name;
            CostUnits = costUnits;
            Group = group;
            // A null icon id falls back to the definition id.
            IconId = iconId ?? id;
            Selectable = selectable;
        }
        public string Id { get; }
        public string Name { get; }
        public long CostUnits { get; }
        public string Group { get; }
        public string IconId { get; }
        public bool Selectable { get; }
    }

    /// <summary>
    /// Pairs a reward id with a lens id without checking either against the catalogue.
    /// </summary>
    public sealed class ProphecySelection
    {
        public ProphecySelection(string rewardId, string lensId)
        {
            RewardId = rewardId;
            LensId = lensId;
        }
        public string RewardId { get; }
        public string LensId { get; }
    }

    /// <summary>
    /// Read-only snapshot of one slot's recipe progress. Tooltip reads ProgressUnits plus
    /// Remainder/10000 as progress toward ChargeCost, and shows Counter against the lens's required
    /// count.
    /// </summary>
    public sealed class ProphecyRecipe
    {
        public ProphecyRecipe(int slot, string rewardId, string lensId, long progressUnits,
            int remainder, int charges, int counter)
        {
            Slot = slot;
            RewardId = rewardId;
            LensId = lensId;
            ProgressUnits = progressUnits;
            Remainder = remainder;
            Charges = charges;
            Counter = counter;
        }

        public int Slot { get; }
        public string RewardId { get; }
        public string LensId { get; }
        /// <summary>
        /// Built again on every access from Slot, RewardId and LensId, so it always agrees with
        /// them.
        /// </summary>
        public string Id => ProphecyCatalogue.RecipeId(Slot, RewardId, LensId);
        public long ProgressUnits { get; }
        public int Remainder { get; }
        public int Charges { get; }
        public int Counter { get; }
    }

    /// <summary>
    /// Stores an id and a sequence number with no validation.
    /// </summary>
    public sealed class ProphecyStream
    {
        public ProphecyStream(string id, long sequence) { Id = id; Sequence = sequence; }
        public string Id { get; }
        public long Sequence { get; }
    }
    /// <summary>
    /// Immutable record of one kill or progress event. XpPerFavor defaults to the catalogue's 100
    /// when the caller passes none.
    /// </summary>
    public sealed class ProphecyEvent
    {
        public ProphecyEvent(string eventId, string stream, long sequence, long xpMilli,
            int floor, int rewardTier, bool named, bool boss, bool clear,
            int xpPerFavor = ProphecyCatalogue.XpPerFavor, bool shrine = false,
            bool earlyRift = false, bool halfFavor = false)
        {
            EventId = eventId;
            Stream = stream;
            Sequence = sequence;
            XpMilli = xpMilli;
            Floor = floor;
            RewardTier = rewardTier;
            Named = named;
            Boss = boss;
            Clear = clear;
            XpPerFavor = xpPerFavor;
            Shrine = shrine;
            EarlyRift = earlyRift;
            HalfFavor = halfFavor;
        }
        public string EventId { get; }
        public string Stream { get; }
        public long Sequence { get; }
        public long XpMilli { get; }
        public int XpPerFavor { get; }
        public int Floor { get; }
        public int RewardTier { get; }
        public bool Named { get; }
        public bool Boss { get; }
        public bool Clear { get; }
        public bool Shrine { get; }
        public bool EarlyRift { get; }
        public bool HalfFavor { get; }
    }
    /// <summary>
    /// Its constructor is internal, so a reservation can only be created inside this assembly. It
    /// links one source event to the slot, reward, lens and charge count chosen for it.
    /// </summary>
    public sealed class ProphecyReservation
    {
        internal ProphecyReservation(string packetId, ProphecyEvent source,
            int slot, string rewardId, string lensId, int charges, int payloadBudget)
        {
            PacketId = packetId;
            Source = source;
            Slot = slot;
            RewardId = rewardId;
            LensId = lensId;
            Charges = charges;
            PayloadBudget = payloadBudget;
        }
        public string PacketId { get; }
        public ProphecyEvent Source { get; }
        /// <summary>
        /// EventId, Floor and RewardTier are read through Source rather than stored, so they always
        /// match the event.
        /// </summary>
        public string EventId => Source.EventId;
        public int Floor => Source.Floor;
        public int RewardTier => Source.RewardTier;
        public int Slot { get; }
        public string RewardId { get; }
        public string LensId { get; }
        public int Charges { get; }
        /// <summary>
        /// Items per charge come from the lens. Checked multiplication throws on overflow instead
        /// of returning a wrapped count.
        /// </summary>
        public int ItemCount => checked(Charges * ProphecyLensRules.ItemsPerCharge(LensId));
        public int PayloadBudget { get; }
    }
    /// <summary>
    /// Immutable delivered-reward record built from a list of payload strings.
    /// </summary>
    public sealed class ProphecyPacket
    {
        public ProphecyPacket(string packetId, string eventId, int slot, string rewardId,
            string lensId, int floor, int rewardTier, int charges,
            IEnumerable<string> payloads)
        {
            PacketId = packetId;
            EventId = eventId;
            Slot = slot;
            RewardId = rewardId;
            LensId = lensId;
            Floor = floor;
            RewardTier = rewardTier;
            Charges = charges;
            // The payloads are copied into a new list when the packet is built, so later changes
            // to the caller's sequence are not seen. A null sequence throws from the List
            // constructor.
            Payloads = new List<string>(payloads).AsReadOnly();
        }
        public string PacketId { get; }
        public string EventId { get; }
        public int Slot { get; }
        public string RewardId { get; }
        public string LensId { get; }
        public int Floor { get; }
        public int RewardTier { get; }
        public int Charges { get; }
        public IReadOnlyList<string> Payloads { get; }
    }

    /// <summary>Pure client-facing copy.</summary>
    public static class ProphecyDisplayRules
    {
        /// <summary>
        /// Slot is checked first and then the lens, so either an invalid slot or an unknown lens
        /// throws before any text is made.
        /// </summary>
        public static string Trigger(int slot, string lens)
        {
            if (slot < 0 || slot >= ProphecyCatalogue.SlotCount)
            {
                throw new ArgumentOutOfRangeException(nameof(slot));
            }
            // Called only for its exception on an unknown lens id; the returned definition is not
            // used.
            ProphecyCatalogue.Lens(lens);
            // The count is used only in the slot 1 text.
            int count = ProphecyLensRules.RequiredCount(slot, lens);
            return slot switch
            {
                0 => "Personally activate a Rift shrine",
                1 => "Defeat " + count + " named targets or elites",
                2 => "Defeat a boss or Rift guardian",
                3 => "Clear a numbered floor or Rift checkpoint",
                _ => throw new ArgumentOutOfRangeException(nameof(slot))
            };
        }
        /// <summary>
        /// The checks run in order: null state, slot range, locked slot, no recipe, and only then
        /// the progress text.
        /// </summary>
        public static string Tooltip(ProphecyProgress state, int slot)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }
            if (slot < 0 || slot >= ProphecyCatalogue.SlotCount)
            {
                throw new ArgumentOutOfRangeException(nameof(slot));
            }
            if (!state.IsSlotUnlocked(slot))
            {
                // Slot 2 gives "Unlocks at 20,000 lifetime Favor."; N0 with the invariant culture
                // always groups digits with commas.
                long unlockFavor = ProphecyCatalogue.SlotUnlockFavor(slot);
                return "Unlocks at " + unlockFavor.ToString("N0",
                    System.Globalization.CultureInfo.InvariantCulture) + " lifetime Favor.";
            }
            ProphecyRecipe recipe = state.SelectedRecipe(slot);
            if (recipe == null)
            {
                return "No prophecy equipped. Visit Völva on the trader island to choose a reward and lens.";
            }

            int required = ProphecyLensRules.RequiredCount(slot, recipe.LensId);
            long cost = ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId);
            // The remainder is divided as a decimal so its fraction of a unit is kept rather than
            // truncated.
            decimal exact = recipe.ProgressUnits + (decimal)recipe.Remainder
                / ProphecyCatalogue.UnitsPerFavor;
            // With 500000 units of progress toward a 2000000-unit cost, this gives 25.
            decimal percentage = exact / cost * 100;
            // Progress past the cost, such as a charge that is ready but not yet counted, still
            // shows as 100%.
            decimal visiblePercentage = Math.Min(100, percentage);
            // Truncates to two decimals rather than rounding, so 33.339 shows as 33.33. The format
            // drops trailing zeros, so 25.00 shows as 25.
            string displayed = (Math.Floor(visiblePercentage * 100) / 100)
                .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // Slot 0 has no counted objective, so its tooltip leaves out the Objective line.
            return Trigger(slot, recipe.LensId)
                + (slot == 0 ? "" : "\nObjective: " + recipe.Counter + "/" + required)
                + "\nReady charges: " + recipe.Charges
                + "\nNext charge: " + displayed + "%";
        }
        /// <summary>
        /// Accepts 1 to 32 items; other counts throw, and an unknown reward id throws through
        /// Reward.
        /// </summary>
        public static string Fulfilment(string rewardId, int itemCount)
        {
            if (itemCount < 1 || itemCount > 32)
            {
                throw new ArgumentOutOfRangeException(nameof(itemCount));
            }
            // For example, runes with 3 items gives "Prophecy fulfilled — Runes ×3".
            return "Prophecy fulfilled — " + ProphecyCatalogue.Reward(rewardId).Name +
                " ×" + itemCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Ephemeral cosine easing for readying exactly one recipe charge.</summary>
    public sealed class ProphecyChargePulse
    {
        /// <summary>
        /// Pulse length in the same time unit as the now values passed to Observe and Strength.
        /// </summary>
        public const double Duration = 1.2;
        private string _recipe = "";
        /// <summary>
        /// A charge count of -1 means nothing has been observed yet, which makes the next Observe
        /// only record a baseline.
        /// </summary>
        private int _charges = -1;
        /// <summary>
        /// Negative infinity marks that no pulse is running; Strength then sees a non-finite
        /// elapsed time and returns 0.
        /// </summary>
        private double _started = double.NegativeInfinity;

        /// <summary>
        /// Records each observed charge count. Only a rise for the same recipe starts a pulse at
        /// now, and a fall cancels any running pulse.
        /// </summary>
        public void Observe(string recipe, int charges, double now)
        {
            // Every argument error, including a bad recipe or time, is reported under the charges
            // parameter name.
            if (string.IsNullOrEmpty(recipe) || charges < 0 || charges > ProphecyCatalogue.ChargeLimit
                || !double.IsFinite(now))
            {
                throw new ArgumentOutOfRangeException(nameof(charges));
            }
            // The first observation, or a switch to a different recipe, records the count without
            // pulsing, so a recipe already holding charges does not flash.
            if (_recipe != recipe || _charges < 0)
            {
                _recipe = recipe;
                _charges = charges;
                _started = double.NegativeInfinity;
                return;
            }
            // An unchanged count leaves a running pulse alone, so repeated observations each frame
            // do not restart it.
            if (charges > _charges)
            {
                _started = now;
            }
            else if (charges < _charges)
            {
                _started = double.NegativeInfinity;
            }
            _charges = charges;
        }

        /// <summary>
        /// Rises from 0 at the start, peaks at 1 halfway (0.6), and returns to 0 at 1.2. At elapsed
        /// 0.3 the cosine is 0, giving 0.5. A time before the start gives 0.
        /// </summary>
        public float Strength(double now)
        {
            double elapsed = now - _started;
            if (!double.IsFinite(elapsed) || elapsed < 0d || elapsed >= Duration)
            {
                return 0f;
            }
            return (float)((1d - Math.Cos(2d * Math.PI * elapsed / Duration)) * 0.5);
        }

        /// <summary>
        /// Returns to the never-observed state, so the next Observe only records a baseline.
        /// </summary>
        public void Reset()
        {
            _recipe = "";
            _charges = -1;
            _started = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Versioned Favor conversion policies with frozen normalized Prophecy factors.
    /// </summary>
    public static class ProphecyFavorConversion
    {
        public const int PolicySchema = 7;
        public const string Policy = "numbered-2500-v1";
        public const int PaidRiftPolicySchema = 8;
        public const string PaidRiftPolicy = "positive-rift-50-v1";
        public const int PaidRiftXpPerFavor = 50;
        public const int HalfFavorPolicySchema = 9;
        public const string HalfFavorPolicy = "numbered-1250-early-half-v1";
        public const int HalfTargetFavor = 1250;
        /// <summary>
        /// Works out to 40. That value is not a legacy rate, so FactorForRateCode handles it in its
        /// own branch.
        /// </summary>
        public const int HalfEarlyRiftXpPerFavor = PaidRiftXpPerFavor * 40 / 50;
        public const int TargetFavor = 2500;

        /// <summary>
        /// Floors 1 to 20 index the table from zero, and anything else throws.
        /// </summary>
        public static int BaselineKillXp(int floor)
        {
            if (floor < 1 || floor > 20)
            {
                throw new ArgumentOutOfRangeException(nameof(floor));
            }
            return Baselines[floor - 1];
        }

        /// <summary>
        /// Positive results are XP-per-Favor divisors and negative results are codes for normalized
        /// factors. The endgame rate is computed first, so an out-of-range floor or tier throws
        /// ArgumentOutOfRangeException before any context check runs.
        /// </summary>
        public static int CurrentRate(int floor, int rewardTier, bool earlyRift = false,
            bool paidRift = false, bool halfFavor = false)
        {
            int endgame = ProphecyCatalogue.EndgameFavorXpRate(floor, rewardTier);
            if (paidRift)
            {
                // Paid rates apply only at tier 1 or above and cannot be combined with the
                // early-Rift or half-Favor flags.
                if (earlyRift || rewardTier <= 0 || halfFavor)
                {
                    throw new ArgumentException("Invalid paid Rift conversion context.");
                }
                return PaidRiftXpPerFavor;
            }
            if (halfFavor)
            {
                // Half-Favor needs tier 0; early Rift additionally needs the tier-0 loot floor.
                if (rewardTier != 0
                    || earlyRift && floor != RiftTierProfile.LootFloor(0))
                {
                    throw new ArgumentException("Invalid halved Favor conversion context.");
                }
                // Early Rift gives 40; otherwise floor 1 gives -258 from the half table.
                return earlyRift ? HalfEarlyRiftXpPerFavor : -HalfFactors[floor - 1];
            }
            if (earlyRift)
            {
                if (floor != RiftTierProfile.LootFloor(0) || rewardTier != 0)
                {
                    throw new ArgumentException("Invalid early Rift conversion context.");
                }
                // At tier 0 below floor 14 the endgame rate is the tenfold rate, so this is
                // positive.
                return endgame;
            }
            // Floor 10 at tier 0 gives -110. Any positive tier gives the endgame rate, which is
            // 1000 there.
            return rewardTier <= 0 ? -Factors[floor - 1] : endgame;
        }
        /// <summary>
        /// The paid rate applies only to tiers 1–10 under a valid combat revision of 7 or higher.
        /// </summary>
        public static bool UsesPaidRiftRate(int rewardTier, int combatRule) =>
            rewardTier is >= 1 and <= 10
            && RiftCombatRules.ValidRevision(combatRule)
            && combatRule >= 7;
        /// <summary>
        /// Accepts -1 to -1000 only when the magnitude appears in either factor table: -110 passes
        /// and -111 fails.
        /// </summary>
        public static bool IsNormalizedRate(int code) => code < 0 && code >= -1000
            && (Array.IndexOf(Factors, -code) >= 0 || Array.IndexOf(HalfFactors, -code) >= 0);
        /// <summary>
        /// The non-throwing check used for stored codes. Paid and half-Favor contexts each accept
        /// exactly one code. Otherwise any legacy divisor passes whatever the floor, while a
        /// normalized code must equal that floor's main factor at tier 0 outside early Rift.
        /// </summary>
        public static bool ValidForSource(int code, int floor, int rewardTier,
            bool earlyRift, bool paidRift = false, bool halfFavor = false)
        {
            if (paidRift)
            {
                return floor is >= 1 and <= 20
                    && rewardTier is >= 1 and <= 10
                    && !earlyRift && !halfFavor && code == PaidRiftXpPerFavor;
            }
            if (halfFavor)
            {
                if (floor < 1 || floor > 20 || rewardTier != 0)
                {
                    return false;
                }
                return earlyRift
                    ? floor == RiftTierProfile.LootFloor(0) && code == HalfEarlyRiftXpPerFavor
                    : code == -HalfFactors[floor - 1];
            }
            // At floor 10, -110 passes, but -55 from the half table fails because this path
            // compares only against Factors.
            return ProphecyCatalogue.IsLegacyFavorXpRate(code) || (IsNormalizedRate(code)
                && floor is >= 1 and <= 20 && rewardTier == 0 && !earlyRift
                && code == -Factors[floor - 1]);
        }
        /// <summary>
        /// Turns a rate code into a multiplier. Normalized codes give their magnitude, and 40 gives
        /// 25. Legacy divisors all divide 1000 exactly, so 250 gives 4 and 2 gives 500. Any other
        /// code throws.
        /// </summary>
        public static int FactorForRateCode(int code)
        {
            if (IsNormalizedRate(code))
            {
                return -code;
            }
            if (code == HalfEarlyRiftXpPerFavor)
            {
                return ProphecyCatalogue.XpNormalization / code;
            }
            if (ProphecyCatalogue.IsLegacyFavorXpRate(code))
            {
                return ProphecyCatalogue.XpNormalization / code;
            }
            throw new ArgumentException("Unsupported frozen Prophecy conversion.", nameof(code));
        }
        /// <summary>
        /// Code 0 skips the source check. The policy must be 0 or 2 to 8, and early Rift is allowed
        /// only on the tier-0 loot floor.
        /// </summary>
        public static bool ValidJournalRate(int code, int floor, int rewardTier, bool earlyRift,
            int policy, bool checkpoint, bool paidRift = false, bool halfFavor = false)
        {
            if ((policy != 0 && (policy < 2 || policy > 8))
                || floor < 1 || floor > 20 || rewardTier < 0 || rewardTier > 10
                || earlyRift && (floor != RiftTierProfile.LootFloor(0) || rewardTier != 0)
                || (code != 0 && !ValidForSource(code, floor, rewardTier, earlyRift, paidRift, halfFavor)))
            {
                return false;
            }
            if (paidRift)
            {
                // Paid codes need policy 7 or later.
                return policy >= 7 && code == PaidRiftXpPerFavor;
            }
            if (halfFavor)
            {
                // Half-Favor codes need policy 8 exactly and must equal the current half-Favor
                // rate.
                return policy == 8
                    && code == CurrentRate(floor, rewardTier, earlyRift, false, true);
            }
            if (IsNormalizedRate(code))
            {
                // Normalized codes need policy 6 or later and must equal the current rate for the
                // same context.
                return policy >= 6 && code == CurrentRate(floor, rewardTier, earlyRift);
            }
            // Together these let policy 0 accept only codes 0 and 100, and policy 2 accept 0, 100
            // and 1000.
            if (code == ProphecyCatalogue.XpNormalization && policy < 2
                || !(code == 0 || code == ProphecyCatalogue.XpPerFavor
                    || code == ProphecyCatalogue.XpNormalization) && policy < 3)
            {
                return false;
            }
            // Checkpoint entries, and the oldest policies, pass once the earlier checks succeed,
            // without needing an exact match.
            if (checkpoint || policy < 3)
            {
                return true;
            }
            // At floor 5 and tier 0 the expected code is 100 under policy 3, 10 under policy 4 or
            // 5, and -165 under policy 6 or later.
            int expected = policy >= 6 ? CurrentRate(floor, rewardTier, earlyRift)
                : policy == 5 ? ProphecyCatalogue.EndgameFavorXpRate(floor, rewardTier)
                : ProphecyCatalogue.FavorXpRateForPolicy(floor, rewardTier, policy == 4);
            return code == expected;
        }
        /// <summary>
        /// Baseline kill XP per floor, read only through BaselineKillXp at index floor − 1.
        /// </summary>
        private static readonly int[] Baselines =
        {
            4840, 8748, 6440, 5640, 15120, 7240, 9150, 3320, 10060, 22650,
            13280, 13600, 28580, 23340, 17760, 17680, 22050, 25420, 22840, 59320
        };
        /// <summary>
        /// Per-floor magnitudes of the normalized codes, indexed by floor − 1; CurrentRate returns
        /// them negated.
        /// </summary>
        private static readonly int[] Factors =
        {
            517, 286, 388, 443, 165, 345, 273, 753, 249, 110,
            188, 184, 87, 107, 141, 141, 113, 98, 109, 42
        };
        /// <summary>
        /// Per-floor magnitudes used only on the half-Favor path, also indexed by floor − 1 and
        /// returned negated.
        /// </summary>
        private static readonly int[] HalfFactors =
        {
            258, 143, 194, 222, 83, 173, 137, 377, 124, 55,
            94, 92, 44, 54, 70, 71, 57, 49, 55, 21
        };
    }
}
