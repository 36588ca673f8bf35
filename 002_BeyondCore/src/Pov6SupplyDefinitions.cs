/*
 * Maps supply prefab ids to five shop categories with fixed favor prices, and gates alloy rewards
 * by floor and boss progress. CategoryForPrefab sorts a prefab by checking the alloy, glyph and
 * uncut-gem lists, then the single chisel and scroll ids. SupplyBossUnlocked turns a prefab's
 * progression floor into a required boss tier through ServerBossProgression and checks that tier
 * against the player's boss mask through TrophyShopRules.HasBoss. AlloyRewardUnlocked adds list
 * membership and a level check from FloorCatalog.LootLevel on top of that.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public static class Pov6SupplyDefinitions
{
    public const string Alloys = "alloys";
    public const string Glyphs = "glyphs";
    public const string UncutGems = "uncut_gems";
    public const string AwakeningChisels = "awakening_chisels";
    public const string EnchantmentScrolls = "enchantment_scrolls";
    /// <summary>
    /// Single prefab ids for the two categories that hold one item each, so CategoryForPrefab
    /// compares against them directly instead of searching a list.
    /// </summary>
    public const string AwakeningChisel = "PT_GemPatternChisel";
    public const string EnchantmentScroll = "PT_EnchantScroll";
    /// <summary>
    /// The id arrays are wrapped read-only, so callers cannot change the lists that
    /// CategoryForPrefab and AlloyRewardUnlocked search.
    /// </summary>
    public static IReadOnlyList<string> AlloyIds { get; } = Array.AsReadOnly(new[] { "PT_AlloyEmberSteel", "PT_AlloyRimeSteel", "PT_AlloyThunderCopper", "PT_AlloyBogBronze", "PT_AlloyBarrowSilver", "PT_AlloyWarSteel", "PT_AlloyFlyingRune", "PT_AlloyWhisperSilver", "PT_AlloyBastion", "PT_AlloyAncestral", "PT_AlloyWayfarer" });
    public static IReadOnlyList<string> GlyphIds { get; } = Array.AsReadOnly(new[] { "PT_GlyphBrokkr", "PT_GlyphThreeKnots", "PT_GlyphNorns", "PT_GlyphDepths", "PT_GlyphEcho", "PT_GlyphVoid", "PT_GlyphMemory", "PT_GlyphUnbindPrefix", "PT_GlyphUnbindSuffix", "PT_GlyphCleansing", "PT_GlyphSifting", "PT_GlyphTempering", "PT_GlyphLastHeat", "PT_GlyphDelay", "PT_GlyphAscension", "PT_GlyphReinforcement" });
    public static IReadOnlyList<string> UncutGemIds { get; } = Array.AsReadOnly(new[] { "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport" });
    /// <summary>
    /// This is an exact, case-sensitive match against the five category keys, so null or any other
    /// spelling yields false.
    /// </summary>
    public static bool IsCategory(string category) => category == Alloys || category == Glyphs || category == UncutGems || category == AwakeningChisels || category == EnchantmentScrolls;
    /// <summary>
    /// Unknown categories throw rather than costing zero, so callers should check IsCategory first;
    /// for example, FavorCost("glyphs") is 750.
    /// </summary>
    public static int FavorCost(string category) => category switch
    {
        Alloys => 300,
        Glyphs => 750,
        UncutGems => 1000,
        AwakeningChisels => 1500,
        EnchantmentScrolls => 2000,
        _ => throw new ArgumentException("Unknown PoV supply category.", nameof(category)),
    };
    /// <summary>
    /// The first matching list wins, and an unknown or null prefab falls through to an empty string
    /// instead of throwing.
    /// </summary>
    public static string CategoryForPrefab(string prefab) => Contains(AlloyIds, prefab) ? Alloys : Contains(GlyphIds, prefab) ? Glyphs : Contains(UncutGemIds, prefab) ? UncutGems : prefab == AwakeningChisel ? AwakeningChisels : prefab == EnchantmentScroll ? EnchantmentScrolls : "";
    /// <summary>
    /// This minimum is separate from SupplyProgressionFloor: PT_AlloyWarSteel has a minimum of 7
    /// here but a progression floor of 3. Ids that are not alloys throw.
    /// </summary>
    public static int AlloyMinimumFloor(string prefab) => prefab switch
    {
        "PT_AlloyThunderCopper" or "PT_AlloyBastion" or "PT_AlloyAncestral" => 1,
        "PT_AlloyBogBronze" => 3,
        "PT_AlloyRimeSteel" or "PT_AlloyBarrowSilver" or "PT_AlloyFlyingRune" => 5,
        "PT_AlloyEmberSteel" or "PT_AlloyWarSteel" or "PT_AlloyWayfarer" => 7,
        "PT_AlloyWhisperSilver" => 9,
        _ => throw new ArgumentException("Unknown PoV alloy.", nameof(prefab)),
    };
    // Supplies follow the existing tier ladder and their boss attunement.
    public static int SupplyProgressionFloor(string prefab) => prefab switch
    {
        "PT_AlloyThunderCopper" or "PT_OreThunderCopper" or "PT_AlloyBastion" or "PT_OreHeavyTin" or "PT_AlloyAncestral" or "PT_OreRunebearingCopper" or "PT_AlloyWarSteel" or "PT_OreScarletTin" => 3,
        "PT_OreBogScrap" or "PT_AlloyBogBronze" => 5,
        "PT_OreFrostIron" or "PT_AlloyRimeSteel" or "PT_OreArrowCopper" or "PT_AlloyBarrowSilver" or "PT_OreBarrowSilver" or "PT_AlloyFlyingRune" => 7,
        "PT_AlloyWayfarer" or "PT_OreWindTin" => 9,
        "PT_AlloyWhisperSilver" or "PT_OreWhisperSilver" => 11,
        "PT_AlloyEmberSteel" or "PT_OreHotIron" => 13,
        _ => 0,
    };
    /// <summary>
    /// Prefabs missing from the progression table get floor 0 and are never unlocked; otherwise,
    /// for example, PT_OreBogScrap maps to floor 5, and the tier required for floor 5 must be in
    /// the mask.
    /// </summary>
    public static bool SupplyBossUnlocked(string prefab, int personalBossMask)
    {
        var floor = SupplyProgressionFloor(prefab);
        return floor > 0 && TrophyShopRules.HasBoss(personalBossMask, ServerBossProgression.RequiredTier(floor));
    }
    /// <summary>
    /// All three checks must pass: the prefab is a listed alloy, the level reaches the loot level
    /// of its progression floor, and its boss tier is unlocked. Ores can pass the boss check but
    /// always fail the alloy-list check here.
    /// </summary>
    public static bool AlloyRewardUnlocked(string prefab, int level, int personalBossMask) => Contains(AlloyIds, prefab) && level >= FloorCatalog.LootLevel(SupplyProgressionFloor(prefab)) && SupplyBossUnlocked(prefab, personalBossMask);
    static bool Contains(IReadOnlyList<string> list, string value)
    {
        // Ordinal comparison keeps matching exact and independent of culture.
        foreach (var candidate in list) if (string.Equals(candidate, value, StringComparison.Ordinal)) return true;
        return false;
    }
}
