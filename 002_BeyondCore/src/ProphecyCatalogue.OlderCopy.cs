/*
 * Holds the fixed prophecy data and arithmetic: Favor-to-XP rates by floor and reward tier, slot
 * unlock thresholds and limits, the reward table with costs in units of one ten-thousandth Favor,
 * and the lookup, validation and pricing helpers over it, plus the immutable value types passed
 * between them. Rewards come from a static table here and lenses from
 * ProphecyLensRules.Definitions. Both are searched linearly by id: Find-based lookups throw for an
 * unknown id, while Contains-based checks return false. ChargeCost combines a reward's cost with
 * the lens multiplier fraction, and RecipeId joins slot, reward and lens into the key that
 * ProphecyRecipe exposes as Id.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>Völva prophecy rewards, lenses, slot rules and costs.</summary>
public static class ProphecyCatalogue
{
    /// <summary>
    /// Favor amounts are held as integer units at this scale, so a reward cost of 10000000 units is
    /// 1000 Favor; the supply entries in Rewards scale Pov6SupplyDefinitions.FavorCost by the same
    /// factor.
    /// </summary>
    public const int UnitsPerFavor = 10000;
    public const int XpNormalization = 1000;
    public const int XpPerFavor = 100;
    /// <summary>
    /// Returns the tenfold-policy rate only for tier-0 rewards on floors 1 to 13, and
    /// XpNormalization otherwise. For example, floor 5 at tier 0 gives 100 / 10 = 10 and floor 13
    /// gives 1000 / 10 = 100, but floor 14 or any tier above 0 gives 1000. The tenfold rate is
    /// computed first, so an out-of-range floor or tier throws even where that rate would be
    /// discarded.
    /// </summary>
    public static int FavorXpRate(int floor, int rewardTier)
    {
        int rate = TenfoldFavorXpRate(floor, rewardTier);
        return floor >= 14 || rewardTier > 0 ? XpNormalization : rate;
    }
    /// <summary>
    /// Integer division of the previous rate by 10; every previous value is a multiple of 10, so
    /// nothing is truncated, e.g. 250 becomes 25.
    /// </summary>
    public static int TenfoldFavorXpRate(int floor, int rewardTier) => PreviousFavorXpRate(floor, rewardTier) / 10;
    /// <summary>
    /// This is the only range check for all the rate functions: floor must be 1 to 20 and
    /// rewardTier 0 to 10, otherwise ArgumentOutOfRangeException.
    /// </summary>
    public static int PreviousFavorXpRate(int floor, int rewardTier)
    {
        if (floor < 1 || floor > 20 || rewardTier < 0 || rewardTier > 10) throw new ArgumentOutOfRangeException();
        // Any non-zero tier yields 1000. Tier 0 climbs in two-floor bands: floors 1–2 give 20, 3–4
        // give 50, 5–6 give 100, 7–8 give 200, 9–10 give 250, 11–12 give 500 and 13–20 give 1000.
        return rewardTier != 0 ? XpNormalization : floor <= 2 ? 20 : floor <= 4 ? 50 : floor <= 6 ? XpPerFavor : floor <= 8 ? 200 : floor <= 10 ? 250 : floor <= 12 ? 500 : XpNormalization;
    }
    /// <summary>
    /// Picks a table by flag only; unlike FavorXpRate it does not force 1000 on high floors or
    /// non-zero tiers, so floor 14 with tenfold set gives 100.
    /// </summary>
    public static int FavorXpRateForPolicy(int floor, int rewardTier, bool tenfold)
        => tenfold ? TenfoldFavorXpRate(floor, rewardTier) : PreviousFavorXpRate(floor, rewardTier);
    /// <summary>
    /// Accepts exactly the eleven values that PreviousFavorXpRate or TenfoldFavorXpRate can return
    /// (the previous rates and their tenths), so a stored rate is recognised under either policy.
    /// </summary>
    public static bool IsFavorXpRate(int rate)
    {
        switch (rate)
        {
            case 2:
            case 5:
            case 10:
            case 20:
            case 25:
            case 50:
            case 100:
            case 200:
            case 250:
            case 500:
            case XpNormalization: return true;
            default: return false;
        }
    }
    /// <summary>
    /// Slot indices run 0 to SlotCount − 1; SlotUnlockFavor, SlotNames, TriggerTexts and the
    /// display and lens rules are all written for four slots.
    /// </summary>
    public const int SlotCount = 4;
    /// <summary>
    /// ProphecyChargePulse.Observe rejects charge counts above this.
    /// </summary>
    public const int ChargeLimit = 99;
    public const int BurstLimit = 5;
    public const int PendingItemLimit = 32;
    public const int PendingPayloadCharacters = 160000;
    public const int PayloadCharacterLimit = 8192;
    public const int StreamLimit = 128;
    public const long MaximumFavorUnits = 9000000000000000L;
    public const long MaximumXpMilli = 1000000000000L;
    /// <summary>
    /// Slot 0 needs nothing and higher slots need rising thresholds; any index outside 0 to 3
    /// throws. ProphecyDisplayRules.Tooltip prints this value as lifetime Favor while a slot is
    /// locked.
    /// </summary>
    public static long SlotUnlockFavor(int slot)
    {
        switch (slot)
        {
            case 0: return 0;
            case 1: return 5000;
            case 2: return 20000;
            case 3: return 100000;
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    /// <summary>
    /// Lookups scan this list in order and take the first match, and RecipeLimit scales with its
    /// length. Entries given false as the last argument are not selectable, though Reward and
    /// IsReward still find them. The five supply entries read their price from
    /// Pov6SupplyDefinitions while the type initialises, so an exception there surfaces as a
    /// type-initialisation failure of ProphecyCatalogue.
    /// </summary>
    public static IReadOnlyList<ProphecyDefinition> Rewards { get; } = Array.AsReadOnly(new[] {
        new ProphecyDefinition("runes", "Runes", 2000000, "Crafting"),
        new ProphecyDefinition("staves", "Staves & sceptres", 10000000, "Weapons", null, false),
        new ProphecyDefinition("blades", "Blades", 10000000, "Weapons", null, false),
        new ProphecyDefinition("bows", "Bows & crossbows", 10000000, "Weapons", null, false),
        new ProphecyDefinition("armour", "All armour", 10000000, "Armour", null, false),
        new ProphecyDefinition("jewels", "Jewels", 15000000, "Crafting"),
        new ProphecyDefinition("weapons", "All weapons", 10000000, "Weapons", null, false),
        new ProphecyDefinition("one_handed", "One-handed weapons", 10000000, "Weapons", null, false),
        new ProphecyDefinition("two_handed", "Two-handed weapons", 10000000, "Weapons", null, false),
        new ProphecyDefinition("paired", "Paired / dual-wield weapons", 10000000, "Weapons", null, false),
        new ProphecyDefinition("swords", "Swords", 10000000, "Weapons", null, false),
        new ProphecyDefinition("knives", "Knives", 10000000, "Weapons", null, false),
        new ProphecyDefinition("clubs", "Clubs & hammers", 10000000, "Weapons", null, false),
        new ProphecyDefinition("polearms", "Polearms", 10000000, "Weapons"),
        new ProphecyDefinition("spears", "Spears", 10000000, "Weapons"),
        new ProphecyDefinition("axes", "Axes", 10000000, "Weapons", null, false),
        new ProphecyDefinition("fist_weapons", "Fist weapons", 10000000, "Weapons"),
        new ProphecyDefinition("bows_only", "Bows", 10000000, "Weapons", "bows"),
        new ProphecyDefinition("crossbows", "Crossbows", 10000000, "Weapons"),
        new ProphecyDefinition("elemental_staves", "Elemental staves", 10000000, "Weapons"),
        new ProphecyDefinition("blood_staves", "Blood & summoning staves", 10000000, "Weapons"),
        new ProphecyDefinition("sceptres", "Sceptres", 10000000, "Weapons"),
        new ProphecyDefinition("pickaxes", "Pickaxes", 10000000, "Weapons"),
        new ProphecyDefinition("bombs", "Bombs", 10000000, "Weapons"),
        new ProphecyDefinition("traps", "Traps", 10000000, "Weapons"),
        new ProphecyDefinition("torches", "Torches", 10000000, "Weapons", null, false),
        new ProphecyDefinition("shields", "All shields", 10000000, "Weapons", null, false),
        new ProphecyDefinition("bucklers", "Bucklers", 10000000, "Weapons", "bucklers"),
        new ProphecyDefinition("round_shields", "Round shields", 10000000, "Weapons", "round_shields"),
        new ProphecyDefinition("tower_shields", "Tower shields", 10000000, "Weapons", "tower_shields"),
        new ProphecyDefinition("tools", "Tools", 10000000, "Weapons", null, false),
        new ProphecyDefinition("helmets", "Helmets", 10000000, "Armour"),
        new ProphecyDefinition("chest_armour", "Chest armour", 10000000, "Armour"),
        new ProphecyDefinition("leg_armour", "Leg armour", 10000000, "Armour"),
        new ProphecyDefinition("capes", "Capes", 10000000, "Armour"),
        new ProphecyDefinition("trinkets", "Trinkets", 10000000, "Accessories"),
        new ProphecyDefinition("rings", "Rings", 10000000, "Accessories"),
        new ProphecyDefinition("belts", "Belts", 10000000, "Accessories"),
        new ProphecyDefinition("quivers", "Quivers", 10000000, "Accessories"),
        new ProphecyDefinition("utility", "Utility equipment", 10000000, "Accessories"),
        new ProphecyDefinition("arming_swords", "Arming swords", 10000000, "Weapons"),
        new ProphecyDefinition("greatswords", "Greatswords", 10000000, "Weapons"),
        new ProphecyDefinition("daggers", "Daggers", 10000000, "Weapons"),
        new ProphecyDefinition("dual_knives", "Paired knives", 10000000, "Weapons"),
        new ProphecyDefinition("hand_axes", "One-handed axes", 10000000, "Weapons"),
        new ProphecyDefinition("battleaxes", "Battleaxes", 10000000, "Weapons"),
        new ProphecyDefinition("dual_axes", "Paired axes", 10000000, "Weapons"),
        new ProphecyDefinition("dual_swords", "Paired swords", 10000000, "Weapons"),
        new ProphecyDefinition("hand_clubs", "One-handed clubs & maces", 10000000, "Weapons"),
        new ProphecyDefinition("sledgehammers", "Sledgehammers", 10000000, "Weapons"),
        new ProphecyDefinition("sigils", "Sigils", 5000000, "Crafting"),
        new ProphecyDefinition("unique_gear", "Unique Gear", 100000000, "Weapons", null, false),
        new ProphecyDefinition("unique_jewels", "Unique Jewels", 150000000, "Crafting", null, false),
        new ProphecyDefinition("alloys", "Runic alloys", Pov6SupplyDefinitions.FavorCost("alloys") * 10000, "Crafting"),
        new ProphecyDefinition("glyphs", "Runic glyphs", Pov6SupplyDefinitions.FavorCost("glyphs") * 10000, "Crafting"),
        new ProphecyDefinition("uncut_gems", "Uncut skill gems", Pov6SupplyDefinitions.FavorCost("uncut_gems") * 10000, "Crafting"),
        new ProphecyDefinition("awakening_chisels", "Awakening Chisels", Pov6SupplyDefinitions.FavorCost("awakening_chisels") * 10000, "Crafting"),
        new ProphecyDefinition("enchantment_scrolls", "Enchantment scrolls", Pov6SupplyDefinitions.FavorCost("enchantment_scrolls") * 10000, "Crafting"),
        new ProphecyDefinition("unique_weapons", "Unique Weapons", 100000000, "Weapons"),
        new ProphecyDefinition("unique_armour", "Unique Armour", 100000000, "Armour"),
        new ProphecyDefinition("unique_accessories", "Unique Accessories", 100000000, "Accessories"),
        new ProphecyDefinition("maps", "Maps", 10000000, "Crafting"),
    });

    /// <summary>
    /// Exposes the lens list from ProphecyLensRules so lookups and RecipeLimit treat rewards and
    /// lenses alike.
    /// </summary>
    public static IReadOnlyList<ProphecyDefinition> Lenses => ProphecyLensRules.Definitions;
    /// <summary>
    /// Indexed by slot number; the four names line up with TriggerTexts and SlotUnlockFavor.
    /// </summary>
    public static IReadOnlyList<string> SlotNames { get; } = Array.AsReadOnly(new[] {
        "The Hunt", "The Chosen", "The Omen", "The Journey" });
    /// <summary>
    /// Fixed texts in slot order; ProphecyDisplayRules.Trigger instead builds slot 1's count from
    /// the lens rules.
    /// </summary>
    public static IReadOnlyList<string> TriggerTexts { get; } = Array.AsReadOnly(new[] {
        "Personally activate a Rift shrine", "Defeat 3 named targets or elites",
        "Defeat a boss or Rift guardian", "Clear a numbered floor or Rift checkpoint" });

    /// <summary>
    /// Counts one recipe per reward, slot and lens: with 62 rewards and 13 lenses that is 62 × 4 ×
    /// 13 = 3224, and checked arithmetic throws rather than wraps if the lists become too large.
    /// </summary>
    public static int RecipeLimit => checked(Rewards.Count * SlotCount * Lenses.Count);
    /// <summary>
    /// Throws ArgumentException for an unknown id, whereas IsReward and IsLens return false.
    /// </summary>
    public static ProphecyDefinition Reward(string id) => Find(Rewards, id);
    public static ProphecyDefinition Lens(string id) => Find(Lenses, id);
    public static bool IsReward(string id) => Contains(Rewards, id);
    /// <summary>
    /// False both for unknown ids and for listed rewards built as not selectable, such as armour or
    /// unique_gear.
    /// </summary>
    public static bool IsSelectableReward(string id)
    {
        foreach (ProphecyDefinition reward in Rewards)
            if (reward.Id == id) return reward.Selectable;
        return false;
    }
    /// <summary>
    /// These six ids are the first six entries of Rewards.
    /// </summary>
    public static bool IsLegacyReward(string id) => id == "runes" || id == "staves" || id == "blades" ||
        id == "bows" || id == "armour" || id == "jewels";
    /// <summary>
    /// Cumulative: everything version one accepts plus eleven more ids; maps, the unique entries
    /// and the supply entries are in neither set.
    /// </summary>
    public static bool IsVersionTwoReward(string id) => IsVersionOneReward(id) || id switch {
        "arming_swords" or "sledgehammers" or "greatswords" or "dual_knives" or "dual_swords" or "daggers" or
        "hand_axes" or "dual_axes" or "battleaxes" or "hand_clubs" or "sigils" => true, _ => false };
    /// <summary>
    /// A fixed id list kept apart from Rewards, so adding a table entry does not add it here.
    /// </summary>
    public static bool IsVersionOneReward(string id) => id switch {
        "runes" or "clubs" or "bombs" or "tools" or "traps" or "capes" or "rings" or "belts" or "staves" or
        "blades" or "armour" or "jewels" or "paired" or "swords" or "knives" or "spears" or "bows" or "axes" or
        "weapons" or "torches" or "shields" or "helmets" or "quivers" or "utility" or "one_handed" or
        "two_handed" or "leg_armour" or "polearms" or "sceptres" or "pickaxes" or "bucklers" or "trinkets" or
        "fist_weapons" or "blood_staves" or "chest_armour" or "bows_only" or "crossbows" or "elemental_staves" or
        "round_shields" or "tower_shields" => true, _ => false };
    public static bool IsLens(string id) => Contains(Lenses, id);
    /// <summary>
    /// Returns false rather than throwing for a bad slot or an unknown lens.
    /// </summary>
    public static bool LensAllowed(int slot, string lens) => ProphecyLensRules.Allowed(slot, lens);
    /// <summary>
    /// This overload validates nothing and returns 3 for slot 1 and 1 for any other int, including
    /// out-of-range slots; the lens overload checks both arguments.
    /// </summary>
    public static int ObjectiveCount(int slot) => slot == 1 ? 3 : 1;
    // Lenses alter their own charge speed and objective size; they do not raise
    // direct Favor prices or add shared-slot surcharges. A neutral lens preserves
    // its reward's legacy nominal price.
    public static int ObjectiveCount(int slot, string lens) => ProphecyLensRules.RequiredCount(slot, lens);
    /// <summary>
    /// Multiplies the reward's cost in units by the lens fraction in checked arithmetic, then
    /// divides with truncation. ChargeCostMultiplierFraction returns (1, 1) for every lens, so
    /// blades with any lens costs 10000000 units, or 1000 Favor. Unknown reward or lens ids throw
    /// ArgumentException.
    /// </summary>
    public static long ChargeCost(string reward, string lens)
    {
        var (numerator, denominator) = ProphecyLensRules.ChargeCostMultiplierFraction(lens);
        return checked(Reward(reward).CostUnits * numerator) / denominator;
    }
    /// <summary>
    /// Example: slot 1, runes and swift give "1:runes:swift".
    /// </summary>
    public static string RecipeId(int slot, string reward, string lens) => slot + ":" + reward + ":" + lens;
    /// <summary>
    /// Rejects null, empty or whitespace-only values, values longer than maximum (192 by default)
    /// and any value containing a control character such as a newline; it does not check the value
    /// against the catalogue.
    /// </summary>
    public static bool ValidIdentity(string value, int maximum = 192)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) return false;
        foreach (char c in value) if (char.IsControl(c)) return false;
        return true;
    }
    /// <summary>
    /// Ordinal comparison by id; a null or unknown id gives false.
    /// </summary>
    private static bool Contains(IReadOnlyList<ProphecyDefinition> definitions, string id)
    {
        foreach (ProphecyDefinition definition in definitions) if (definition.Id == id) return true;
        return false;
    }
    /// <summary>
    /// Returns the first matching definition, so with duplicate ids only the earlier entry can be
    /// found.
    /// </summary>
    private static ProphecyDefinition Find(IReadOnlyList<ProphecyDefinition> definitions, string id)
    {
        foreach (ProphecyDefinition definition in definitions) if (definition.Id == id) return definition;
        throw new ArgumentException("Unknown prophecy catalogue identity: " + id);
    }
}

/// <summary>
/// Immutable entry shared by rewards and lenses: CostUnits is a reward's price or a lens's
/// threshold, in Favor units. The constructor is internal, so entries are built only inside this
/// assembly.
/// </summary>
public sealed class ProphecyDefinition
{
    /// <summary>
    /// IconId falls back to the id, which makes bows_only the only reward whose icon id differs
    /// from its own.
    /// </summary>
    internal ProphecyDefinition(string id, string name, long costUnits, string group = "", string? iconId = null, bool selectable = true)
    { Id = id; Name = name; CostUnits = costUnits; Group = group; IconId = iconId ?? id; Selectable = selectable; }
    public string Id { get; }
    public string Name { get; }
    public long CostUnits { get; }
    public string Group { get; }
    public string IconId { get; }
    public bool Selectable { get; }
}

/// <summary>A prospective reward and its own lens, without requiring a slot yet.</summary>
public sealed class ProphecySelection
{
    public ProphecySelection(string rewardId, string lensId) { RewardId = rewardId; LensId = lensId; }
    public string RewardId { get; }
    public string LensId { get; }
}

public sealed class ProphecyRecipe
{
    /// <summary>
    /// Snapshot of one slot: ProgressUnits toward the next charge, plus a Remainder that Tooltip
    /// adds as Remainder / UnitsPerFavor of one unit, ready Charges and the Counter of objectives
    /// met.
    /// </summary>
    public ProphecyRecipe(int slot, string rewardId, string lensId, long progressUnits, int remainder, int charges, int counter)
    { Slot = slot; RewardId = rewardId; LensId = lensId; ProgressUnits = progressUnits; Remainder = remainder; Charges = charges; Counter = counter; }
    public int Slot { get; }
    public string RewardId { get; }
    public string LensId { get; }
    /// <summary>
    /// Rebuilt on each read from the slot, reward and lens fields.
    /// </summary>
    public string Id => ProphecyCatalogue.RecipeId(Slot, RewardId, LensId);
    public long ProgressUnits { get; }
    public int Remainder { get; }
    public int Charges { get; }
    public int Counter { get; }
}

public sealed class ProphecyStream
{
    public ProphecyStream(string id, long sequence) { Id = id; Sequence = sequence; }
    public string Id { get; }
    public long Sequence { get; }
}

public sealed class ProphecyEvent
{
    /// <summary>
    /// xpPerFavor defaults to 100, the value of ProphecyCatalogue.XpPerFavor; no argument is
    /// validated here.
    /// </summary>
    public ProphecyEvent(string eventId, string stream, long sequence, long xpMilli, int floor, int rewardTier, bool named, bool boss, bool clear, int xpPerFavor = 100, bool shrine = false, bool earlyRift = false)
    { EventId = eventId; Stream = stream; Sequence = sequence; XpMilli = xpMilli; Floor = floor; RewardTier = rewardTier; Named = named; Boss = boss; Clear = clear; XpPerFavor = xpPerFavor; Shrine = shrine; EarlyRift = earlyRift; }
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
}

/// <summary>Progress preview only; it owns no mutable savefile-profile state.
/// The reward package ID is deterministic from the source fields. Callers which
/// already have an ID may assert it, but it is never the reward-generation authority.</summary>
public sealed class ProphecyReservation
{
    /// <summary>
    /// Internal, so reservations are built only inside this assembly; EventId, Floor and RewardTier
    /// are read through Source rather than copied.
    /// </summary>
    internal ProphecyReservation(string packetId, ProphecyEvent source, int slot, string rewardId,
        string lensId, int charges, int payloadBudget)
    {
        PacketId = packetId; Source = source; Slot = slot; RewardId = rewardId;
        LensId = lensId; Charges = charges; PayloadBudget = payloadBudget;
    }
    public string PacketId { get; }
    public ProphecyEvent Source { get; }
    public string EventId => Source.EventId;
    public int Floor => Source.Floor;
    public int RewardTier => Source.RewardTier;
    public int Slot { get; }
    public string RewardId { get; }
    public string LensId { get; }
    public int Charges { get; }
    /// <summary>
    /// Computed on each read as Charges times the lens's items per charge, e.g. 3 charges with echo
    /// give 6; it throws for an unknown lens or on overflow.
    /// </summary>
    public int ItemCount => checked(Charges * ProphecyLensRules.ItemsPerCharge(LensId));
    public int PayloadBudget { get; }
}

public sealed class ProphecyPacket
{
    public ProphecyPacket(string packetId, string eventId, int slot, string rewardId, string lensId,
        int floor, int rewardTier, int charges, IEnumerable<string> payloads)
    {
        PacketId = packetId; EventId = eventId; Slot = slot; RewardId = rewardId; LensId = lensId;
        Floor = floor; RewardTier = rewardTier; Charges = charges;
        // Payloads are copied into a new list, so later changes to the caller's collection do not
        // show through; a null payloads argument throws.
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
