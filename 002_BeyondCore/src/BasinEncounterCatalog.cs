/*
 * Maps a flat range of 124 spawn slots onto 32 boss encounters, their helpers and a block of
 * skeleton wave slots. It also turns health readings into bit masks that say which helpers are
 * due. Parent, ForSlot and HelperIndex depend on a fixed layout. Primaries 0–15 each own two
 * helpers in slots 16–39. Slots 40–87 form groups of three with the primary first, and slots
 * 88–123 are nine waves of four skeletons that belong to slot 9. ReinforcementMask and
 * SkeletonWaveMask set bits that line up with HelperCallBit, and ValidSlots checks a saved slot
 * list of an earlier length before AppendSlots pads it to the full count.
 */
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>Basin bosses, their helper slots and reinforcement thresholds.</summary>
/// <remarks>
/// The numeric ids remain stable for saves.
/// </remarks>
public static class BasinEncounterCatalog
{
    /// <summary>
    /// All lists 16 primaries at slots 0–15 and 16 more at slots 40, 43, … 85, which gives 32;
    /// dropping the ten parents that IsActive rejects leaves the 22 counted by ActivePrimaryCount.
    /// </summary>
    public const int PrimaryCount = 32;
    public const int ActivePrimaryCount = 22;
    public const int SiteCount = 28;
    /// <summary>
    /// These are the slot-list lengths that ValidSlots accepts: 40 is 16 primaries plus 24 helpers,
    /// 64 adds eight groups of three from slot 40, 88 adds eight more groups, and 124 adds 36
    /// skeleton slots.
    /// </summary>
    public const int LegacySlotCount = 40;
    public const int PreviousSlotCount = 64;
    public const int PreSkeletonSlotCount = 88;
    public const int SlotCount = 124;
    public const int RespawnSeconds = 600;
    public const int EndgameFloor = 15;
    public const int CrimsonCrownSlot = 40;
    public const int SootScribeSlot = 9;
    public const int SkeletonWaveStart = 88;
    /// <summary>
    /// Nine waves of four fill slots 88–123, and HelperCallBit divides a skeleton's index by this
    /// width to find its wave rung.
    /// </summary>
    public const int SkeletonsPerWave = 4;

    /// <summary>
    /// ForSlot indexes this list directly, so order matters: the first 16 entries must stay in slot
    /// order 0–15, and the rest must follow slots 40, 43, … 85 in steps of three.
    /// </summary>
    public static readonly IReadOnlyList<BasinEncounter> All =
    [
        new(0, "Mirrorcoil, Keeper of the Tarn", "Serpent", -1, 7f, 4, 3,
            "Serpent", true, "Fader", new(-10, -5.3f, -29),
            false, true, 48, null, .7f, .35f, 15, 2, false, false),
        new(1, "The Drowned Bellkeeper", "Draugr_Elite", 8, 6f, 6, 3,
            "Draugr_Ranged", false, "PT_Morgrim", default,
            false, false, 25, null, -1, -1, 15, 2, false, false),
        new(2, "Mosswake, the Last Tender", "Greydwarf_Shaman", 15, 9f, 7, 4,
            "Greydwarf_Elite", false, "gd_king", default,
            false, false, 25, null, .7f, .35f, 15, 5, false, false),
        new(3, "The Arrow Widow", "Draugr_Ranged", 21, 7f, 6, 3, "Skeleton",
            false, "PT_Morgrim", default,
            false, false, 25, null, -1, -1, 15, 2, false, false),
        new(4, "Hearthless, the Frostgate Exile", "Fenring_Cultist", 0, 6f, 5,
            3, "Ulv", true, "Dragon", default,
            false, false, 25, null, -1, -1, 15, 2, false, false),
        new(5, "The Cairn That Walks", "StoneGolem", 2, 4f, 3, 2, "Wolf",
            true, "FrozenKing_p3", default,
            false, false, 25, null, .7f, .35f, 15, 2, false, false),
        new(6, "Vesper of the Empty Cistern", "Wraith", 6, 7f, 3, 3, "Blob",
            false, "PT_Morgrim", default,
            false, false, 25, null, -1, -1, 15, 2, false, false),
        new(7, "The Fallen Signal Captain", "GoblinBrute", 11, 5f, 4, 3,
            "Goblin", false, "PT_Rungard", default,
            false, false, 25, null, .7f, .35f, 15, 2, false, false),
        new(8, "Ravenroot, the Oathbreaker", "Abomination", 20, 3.5f, 5, 3,
            "Greydwarf", true, "gd_king", default,
            false, false, 25, null, .7f, .35f, 15, 2, false, false),
        new(9, "Soot-Scribe of the Drying Yard", "Charred_Mage", 13, 5f, 3, 3,
            "Charred_Archer", true, "Fader", default,
            false, false, 25, null, .7f, .35f, 15, 2, false, false),
        new(10, "The Gorge Ferryman", "Asksvin", 24, 5f, 3, 2, "Neck", true,
            "Fader", default,
            false, false, 25, null, .7f, .35f, 15, 2, false, false),
        new(11, "Slatefist, the Quarry Debtor", "Troll", 16, 3.5f, 5, 3, "",
            false, "PT_Rungard", default,
            false, false, 25, null, -1, -1, 15, 2, false, false),
        new(12, "Rimepaw the Wanderer", "Wolf", -1, 5f, 6, 3, "",
            false, "Dragon", new(83, 0, 91),
            true, false, 22, null, -1, -1, 15, 2, false, false),
        new(13, "Briarback, the Red Hunger", "Bjorn", -1, 4f, 6, 4, "",
            false, "FrozenKing_p3", new(137, 0, 18),
            true, false, 24, null, -1, -1, 15, 3, false, false),
        new(14, "Cinderhoof the Ash-Drinker", "Asksvin", -1, 4f, 3, 3, "",
            false, "Fader", new(68, 0, -148),
            true, false, 22, null, -1, -1, 15, 2, false, false),
        new(15, "Dustmane the Stone-Grazer", "Lox", -1, 3f, 3, 2, "",
            false, "PT_Rungard", new(-144, 0, -52),
            true, false, 20, null, -1, -1, 15, 2, false, false),
        new(40, "Morgrim, the Crimson Crown", "StoneGolem", -1, 7f, 5, 5,
            "Fenring_Cultist", true, "PT_Morgrim",
            FracturedBasinLayout.Districts[7].Center,
            false, false, 32, "StoneGolem", .75f, .4f, 18, 2.5f, true, false),
        new(43, "The Starved Astronomer", "GoblinShaman", 1, 7f, 4, 3,
            "GoblinArcher", true, "PT_Rungard", default,
            false, false, 25, "Goblin", .7f, .35f, 15, 3, false, false),
        new(46, "The Wolfpass Huntmaster", "Fenring", 3, 7f, 4, 3, "Wolf",
            true, "Dragon", default,
            false, false, 25, "Ulv", .7f, .35f, 15, 2, false, false),
        new(49, "The Coalwaker", "Charred_Melee", 12, 5f, 4, 3,
            "Charred_Archer", true, "Fader", default,
            false, false, 25, "Charred_Melee", .7f, .35f, 15, 2, false, false),
        new(52, "The Ashen Votary", "Fenring_Cultist", 14, 6f, 4, 3,
            "Surtling", true, "Fader", default,
            false, false, 25, "Asksvin", .7f, .35f, 15, 2, false, false),
        new(55, "The Gatebound Executioner", "Draugr_Elite", 17, 7f, 6, 3,
            "Draugr_Ranged", true, "PT_Morgrim", default,
            false, false, 25, "Wraith", .7f, .35f, 15, 3, false, false),
        new(58, "The Three-Pines Reclaimer", "SeekerBrute", 23, 4f, 4, 3,
            "Seeker", true, "gd_king", default,
            false, false, 25, "Greydwarf_Shaman", .7f, .35f, 15, 2, false, false),
        new(61, "The Undervein Matriarch", "SeekerBrute", -1, 5f, 4, 3,
            "Seeker", true, "PT_Morgrim",
            FracturedBasinLayout.Districts[5].Center,
            false, false, 22, "Tick", .7f, .35f, 15, 2, false, true),
        new(64, "Shiverstone, Debt of Winter", "StoneGolem", 4, 5f, 4, 3,
            "Wolf", true, "FrozenKing_p3", default,
            false, false, 25, "StoneGolem", .7f, .3f, 15, 2, false, false),
        new(67, "The Procession Marshal", "Draugr", 5, 6f, 6, 3,
            "Draugr_Ranged", true, "PT_Morgrim", default,
            false, false, 25, "Wraith", .8f, .35f, 15, 3, false, false),
        new(70, "Gulp, the Ferryman's Hunger", "Neck", 7, 10f, 8, 4,
            "Blob", true, "Fader", default,
            false, false, 25, "Neck", .75f, .3f, 15, 8, false, false),
        new(73, "The Lantern Thief", "Wraith", 9, 7f, 5, 3, "Skeleton",
            true, "PT_Morgrim", default,
            false, false, 25, "Draugr_Ranged", .65f, .3f, 15, 3, false, false),
        new(76, "The Last Hearth", "Surtling", 10, 9f, 7, 4,
            "Charred_Melee", true, "Fader", default,
            false, false, 25, "Surtling", .8f, .35f, 15, 5, false, false),
        new(79, "The Shelterbreaker", "Fenring", 18, 6f, 5, 3, "Wolf",
            true, "Dragon", default,
            false, false, 25, "Ulv", .7f, .3f, 15, 3, false, false),
        new(82, "Gravemoss, the Second Burial", "Abomination", 19, 4f, 5, 3,
            "Skeleton", true, "gd_king", default,
            false, false, 25, "Greydwarf_Elite", .75f, .35f, 15, 3, false, false),
        new(85, "The Toll Collector", "Goblin", 22, 8f, 6, 4,
            "GoblinArcher", true, "PT_Rungard", default,
            false, false, 25, "GoblinBrute", .8f, .3f, 15, 3, false, false)
    ];

    /// <summary>Encounters whose slots are active.</summary>
    public static readonly IReadOnlyList<BasinEncounter> Active = ActiveEncounters();

    /// <summary>
    /// Filters All by calling IsActive on each entry's Id; every Id is a primary slot, so the
    /// result holds the 22 active primaries in All's order.
    /// </summary>
    private static IReadOnlyList<BasinEncounter> ActiveEncounters()
    {
        var encounters = new List<BasinEncounter>();
        foreach (var encounter in All)
            if (IsActive(encounter.Id)) encounters.Add(encounter);
        return encounters.AsReadOnly();
    }

    /// <summary>
    /// A slot is inactive when its parent is one of the ten listed primaries or when it is one of
    /// the two retired helpers. Skeleton slots map to parent 9 and stay active. Parent throws for
    /// slots outside 0–123, so this method throws for them too.
    /// </summary>
    public static bool IsActive(int slot) =>
        Parent(slot) is not (5 or 10 or 52 or 55 or 58 or 64 or 73 or 79 or 82 or 85) &&
        !RetiredHelper(slot);

    /// <summary>
    /// Primaries are 0–15 and every third slot from 40 to 85: 43 is primary, 44 and 45 are not.
    /// Values out of range return false instead of throwing.
    /// </summary>
    public static bool IsPrimary(int slot) =>
        slot >= 0 &&
        (slot < 16 ||
         (slot >= 40 && slot < 88 && (slot - 40) % 3 == 0));
    /// <summary>
    /// Returns the primary slot a slot belongs to. Skeleton wave slots belong
    /// to the Soot-Scribe.
    /// </summary>
    public static int Parent(int slot)
    {
        // ForSlot, IsActive, HelperSource and ValidSlots all inherit this range check.
        if (slot < 0 || slot >= SlotCount)
            throw new System.ArgumentOutOfRangeException(nameof(slot));
        // Skeleton slots 88–123 return 9 here, before the group arithmetic below, which would give
        // them parents of 88 or more.
        if (slot >= PreSkeletonSlotCount) return 9;
        // Worked examples: 7 gives 7; 35 gives (35 - 16) / 2 = 9; 71 gives 40 + (31 / 3) * 3 = 70.
        return slot < 16 ? slot :
            slot < 40 ? (slot - 16) / 2 :
            40 + ((slot - 40) / 3 * 3);
    }

    /// <summary>
    /// Turns the parent slot into a list index. Parents below 16 index All directly, and parent 70
    /// gives 16 + (70 - 40) / 3 = 26, the Gulp entry.
    /// </summary>
    public static BasinEncounter ForSlot(int slot) =>
        All[Parent(slot) is < 16 and var x ? x : 16 + ((Parent(slot) - 40) / 3)];

    /// <summary>
    /// Every slot that is not primary counts as a helper, skeleton wave slots included.
    /// </summary>
    public static bool Helper(int slot) => !IsPrimary(slot);
    public static int HelperIndex(int slot)
    {
        if (!Helper(slot)) throw new System.ArgumentOutOfRangeException(nameof(slot));
        // Returns 0 or 1 for the two helpers of a primary, so 17 gives 1 and 41 gives 0. Skeleton
        // slots return their offset 0–35 from slot 88.
        return slot < 40 ? (slot - 16) % 2 :
            slot < 88 ? (slot - 40) % 3 - 1 : slot - 88;
    }
    /// <summary>
    /// Slots 34 and 35 are the two helpers of primary 9, and IsActive excludes them.
    /// </summary>
    public static bool RetiredHelper(int slot) => slot is 34 or 35;

    /// <summary>
    /// Ordinary helpers get bit 1 or bit 2, which match the two thresholds of ReinforcementMask.
    /// Skeletons in a group of four share one bit, so slot 97 (index 9) gets 1 &lt;&lt; 2, which
    /// SkeletonWaveMask sets once health is at or below 70 percent.
    /// </summary>
    public static int HelperCallBit(int slot) =>
        1 << (slot >= PreSkeletonSlotCount ? HelperIndex(slot) / 4 : HelperIndex(slot));

    public static string HelperSource(int slot)
    {
        // Skeleton slots return before ForSlot and HelperIndex run; for these slots those calls
        // would give the Soot-Scribe entry and an index above 1.
        if (slot >= PreSkeletonSlotCount) return "Skeleton";
        var encounter = ForSlot(slot);
        // Index 0 takes the encounter's Helper and index 1 its SecondHelper; a primary slot throws
        // from HelperIndex.
        return HelperIndex(slot) == 0 ? encounter.Helper : encounter.SecondHelper;
    }

    /// <summary>
    /// Any source not listed here, the empty string included, gets level 3.
    /// </summary>
    public static int HelperLevel(string source) => source is "Neck" or "Greydwarf" or "Greydwarf_Elite" or "Skeleton" or "Draugr_Ranged"
        ? 5
        : source is "Wolf" or "Blob" or "Greydwarf_Shaman"
            ? 4
            : 3;

    /// <summary>
    /// Bit 0 once health is at or below the first call threshold, bit 1 at or
    /// below the second. Invalid samples contribute no bits.
    /// </summary>
    public static int ReinforcementMask(BasinEncounter e, float health, float maximum) =>
            !float.IsFinite(health) || !float.IsFinite(maximum) || health <= 0f || maximum <= 0f || e.Helper.Length == 0
            ? 0 : (health <= maximum * e.FirstCall ? 1 : 0) | (health <= maximum * e.SecondCall ? 2 : 0);

    /// <summary>One bit for each tenth of health lost, from 90 percent down to 10 percent.</summary>
    public static int SkeletonWaveMask(float health, float maximum)
    {
        // Readings that are not finite, and health or maximum at or below zero, set no bits.
        if (!float.IsFinite(health) || !float.IsFinite(maximum) || health <= 0f || maximum <= 0f) return 0;
        int mask = 0;
        // Rung r is set when health is at or below (9 - r) tenths of the maximum. With maximum
        // 1000 and health 650, rungs 0–2 (90, 80 and 70 percent) are set, so the mask is 7.
        for (int rung = 0; rung < 9; rung++)
            if (health <= maximum * ((9 - rung) / 10f)) mask |= 1 << rung;
        return mask;
    }

    public static bool ValidSlots(IReadOnlyList<RealmSpawnSlot> slots)
    {
        // Only the five known lengths pass, the empty list among them; a list of any other length
        // is rejected at once.
        if (slots.Count is not (0 or LegacySlotCount or PreviousSlotCount or PreSkeletonSlotCount or SlotCount))
            return false;
        for (int slot = 0; slot < slots.Count; slot++)
        {
            var item = slots[slot];
            // Each entry must be non-null and must record its own position. The item's own Valid
            // check also receives the list length and whether this is slot 9.
            if (item?.slot != slot || !item.Valid(slots.Count, slot == 9))
                return false;
            // Primaries have no parent, so a nonzero parent generation is invalid.
            if (IsPrimary(slot) && item.parentGeneration != 0) return false;
            // A helper may not claim a parent generation newer than the generation stored on its
            // parent's slot. The parent always sits earlier in the list; for example, helper 41's
            // parent is 40.
            if (Helper(slot) && item.parentGeneration > slots[Parent(slot)].generation)
                return false;
        }
        return true;
    }

    public static void AppendSlots(List<RealmSpawnSlot> slots)
    {
        // Validation runs before anything is added, so a rejected list is left exactly as it was
        // passed in.
        if (!ValidSlots(slots))
            throw new System.ArgumentException("Unsupported basin slot evidence; original retained.", nameof(slots));
        // Pads from the current length up to 124 with new slots numbered by position, so an empty
        // list gets 124 new slots and a full list gets none.
        for (int slot = slots.Count; slot < SlotCount; slot++)
            slots.Add(new RealmSpawnSlot { slot = slot });
    }

    /// <summary>
    /// True only when health is strictly between zero and half the maximum: with maximum 1000, 499
    /// triggers and 500 does not.
    /// </summary>
    public static bool Trigger(float health, float maximum) =>
        float.IsFinite(health) && float.IsFinite(maximum) && maximum > 0 &&
        health > 0 && health < maximum * .5f;
}
