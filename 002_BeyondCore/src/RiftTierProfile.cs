/*
 * Per-tier rules for Rift runs: which tiers exist, the coin, loot, atlas and population figures
 * for each, and the filters that hold tier 0 to a fixed early roster. The numeric lookups other
 * than EntryCoins call Validate, so a tier outside 0..12 throws there. Tier 0 mostly takes its own
 * fixed value.
 */
using System;

namespace Beyond.Core;

public static class RiftTierProfile
{
    public const string EarlyRevision = "early-rift-plains-1";
    public const int MaximumOrdinaryTier = 10;
    private static readonly string[] EarlyCreatures =
    {
        "skeleton", "skeleton_archer", "draugr", "draugr_archer", "wolf", "cultist",
        "fuling", "shaman", "troll", "native_greyling", "native_greydwarf",
        "native_grey_brute", "native_grey_shaman", "native_draugr_elite",
        "native_blob", "native_oozer", "native_tar_growth", "native_poison_skeleton",
        "native_abomination", "native_wraith", "native_surtling", "native_fenring",
        "native_ulv", "native_stone_golem", "native_drake", "native_bat",
        "native_fuling_brute", "native_lox", "native_deathsquito", "leech"
    };

    /// <summary>
    /// Ordinary tiers are 0..10. IsSupportedTier also admits 11 and 12, which several lookups cap
    /// back to 10.
    /// </summary>
    public static bool IsValidTier(int tier) => tier >= 0 && tier <= MaximumOrdinaryTier;

    public static bool IsSupportedTier(int tier) => tier >= 0 && tier <= 12;

    /// <summary>
    /// Accepts only a request whose QuestPreview is 0 and whose rank is either an ordinary tier or,
    /// when an empowered snapshot is present, matched by EmpoweredTabletTierRules. The rank is then
    /// capped at 10, so a matched rank 12 yields 10.
    /// </summary>
    public static int NativeRewardTier(RiftRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (request.QuestPreview != 0
            || (request.Empowered == null ? !IsValidTier(request.Rank)
                : !EmpoweredTabletTierRules.MatchesTier(request.Empowered,
                    request.Rank)))
            throw new ArgumentException("A validated Rift combat request is required.",
                nameof(request));
        return Math.Min(MaximumOrdinaryTier, request.Rank);
    }
    public static bool IsEarly(int tier) => tier == 0;

    private static void Validate(int tier)
    {
        if (!IsSupportedTier(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
    }

    /// <summary>
    /// Skips Validate, leaving range handling to BalanceEconomyRules.
    /// </summary>
    public static int EntryCoins(int tier, int balanceRule = 1)
    {
        return BalanceEconomyRules.EntryCoins(tier, balanceRule);
    }

    public static int BaseClearCoins(int tier)
    {
        Validate(tier);
        return tier == 0 ? 1500 : 6000;
    }

    public static double BountyMultiplier(int tier)
    {
        Validate(tier);
        return tier == 0 ? 0.25 : 1;
    }

    public static int LootFloor(int tier)
    {
        Validate(tier);
        // Tier 1 gives 15, and tiers from 6 upward reach the cap of 20.
        return tier == 0 ? 8 : RiftTierProgression.LootFloor(tier);
    }

    public static int AtlasPointLimit(int tier)
    {
        Validate(tier);
        // Uncapped, so tier 12 allows 120, whereas the legacy limit caps the tier at 10 and tops
        // out at 100.
        return tier * MaximumOrdinaryTier;
    }

    public static int LegacyAtlasPointLimit(int tier)
    {
        Validate(tier);
        return Math.Min(MaximumOrdinaryTier, tier) * MaximumOrdinaryTier;
    }

    public static int LivingLimit(int tier, bool endless)
    {
        Validate(tier);
        return tier == 0 ? 50 : endless ? 200 : 100;
    }

    public static AtlasSnapshot ApplyAtlas(int tier, AtlasSnapshot allocation)
    {
        Validate(tier);
        if (allocation == null) throw new ArgumentNullException(nameof(allocation));
        // Tier 0 discards the allocation and returns an empty snapshot with fixed focus and
        // revision. The null check above still applies to tier 0.
        return tier == 0
            ? new AtlasSnapshot(Array.Empty<string>(), AtlasAffixFocus.Lightning,
                "beyond-atlas-7")
            : allocation;
    }

    public static bool EarlyBoss(string id)
    {
        return id == "troll" || id == "native_abomination"
            || id == "native_stone_golem" || id == "native_fuling_brute";
    }

    public static bool AllowsEarlyMember(RiftEncounterPackMember member)
    {
        // A Boss-role member must also be one of the four EarlyBoss ids.
        return Array.IndexOf(EarlyCreatures, member.CreatureId) >= 0
            && (member.Role != RiftEncounterMemberRole.Boss
                || EarlyBoss(member.CreatureId));
    }

    public static bool AllowsEarlyPack(RiftEncounterPackTemplate pack)
    {
        // An empty formation passes All, so only Conclave rules it out.
        return !pack.Conclave && System.Linq.Enumerable.All(
            pack.Formation, AllowsEarlyMember);
    }

    public static bool EarlyHabitat(RiftRoomBlueprint room,
        RiftEncounterPackTemplate pack)
    {
        // Dry rooms (Aquatic null) need every member to be non-aquatic, while aquatic rooms need
        // at least one aquatic member.
        return room.Aquatic == null
            ? System.Linq.Enumerable.All(pack.Formation,
                m => !RiftEncounterCatalogue.ById[m.CreatureId].Aquatic)
            : System.Linq.Enumerable.Any(pack.Formation,
                m => RiftEncounterCatalogue.ById[m.CreatureId].Aquatic);
    }

    public static RiftEncounterPackMember EarlyMember(RiftEncounterPackMember member)
    {
        if (!AllowsEarlyMember(member)) throw new InvalidOperationException(
            "Unsupported early Rift actor.");
        // Keeps creature and role but sets the remaining arguments to 1, 0, and 1.35 for elites or
        // 1 otherwise.
        return new RiftEncounterPackMember(member.CreatureId, member.Role, 1, 0,
            member.Role == RiftEncounterMemberRole.Elite ? 1.35f : 1f);
    }
}
