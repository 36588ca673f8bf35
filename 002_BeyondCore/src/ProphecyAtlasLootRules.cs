/*
 * Tunes reward rolls by combining a lens's values with atlas bonuses given in basis points, where
 * 10000 means 100%. QualityCategory excludes runes, sigils, maps and every Pov6 supply category
 * from quality rolls. Candidates, UniqueChance and TierWeight throw on any input outside their
 * accepted ranges. MatchesFocus tests whether an affix's families, stat names or subjects belong
 * to a chosen atlas focus.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public static class ProphecyAtlasLootRules
{
    public const int MaximumCandidates = 4;

    public static bool QualityCategory(string category) =>
        ProphecyCatalogue.IsReward(category)
        && category != "runes" && category != "sigils" && category != "maps"
        && !Pov6SupplyDefinitions.IsCategory(category);
    public static int Candidates(int lensCandidates, int atlasMinimum, int extraBasisPoints, int roll, bool unique)
    {
        if (lensCandidates < 1 || lensCandidates > MaximumCandidates || atlasMinimum < 1 || atlasMinimum > MaximumCandidates || extraBasisPoints < 0 || extraBasisPoints > 10000 || roll < 0 || roll >= 10000) throw new ArgumentOutOfRangeException(nameof(lensCandidates));
        // Non-unique items get one atlas candidate. Unique items get the atlas minimum, plus one
        // when the roll falls under the extra chance, capped at four: minimum 2, extra 2500 and
        // roll 1000 give 3. A larger lens count still wins.
        var atlas = unique ? Math.Min(MaximumCandidates, atlasMinimum + (roll < extraBasisPoints ? 1 : 0)) : 1;
        return Math.Max(lensCandidates, atlas);
    }

    public static double UniqueChance(double nativeChance, double lensBias, int lensMultiplier, int atlasBasisPoints, bool guaranteed)
    {
        if (!double.IsFinite(nativeChance) || nativeChance < 0d || !double.IsFinite(lensBias) || lensBias < 0d || lensMultiplier < 0 || atlasBasisPoints < 0 || atlasBasisPoints > AtlasCatalogue.Cap(AtlasStat.UniqueChance)) throw new ArgumentOutOfRangeException(nameof(nativeChance));
        // A guaranteed unique or a zero multiplier gives a chance of zero rather than a roll.
        if (guaranteed || lensMultiplier == 0) return 0d;
        // The lens bias enters as bias/(1+bias), so its boost approaches doubling but never
        // reaches it, and the result is capped at 0.01. For example, native 0.002, bias 1,
        // multiplier 2 and atlas 5000 give 0.002 × 1.5 × 2 × 1.5 = 0.009.
        return Math.Min(0.01, nativeChance * (1d + lensBias / (1d + lensBias)) * lensMultiplier * (1d + atlasBasisPoints / 10000d));
    }

    public static double TierWeight(double nativeWeight, int ascendingIndex, int count, double curve, double nativeBestMultiplier, int atlasBasisPoints)
    {
        if (!double.IsFinite(nativeWeight) || nativeWeight <= 0d || ascendingIndex < 0 || ascendingIndex >= count || count < 1 || !double.IsFinite(curve) || curve < 0d || curve > 1d || !double.IsFinite(nativeBestMultiplier) || atlasBasisPoints < 0 || atlasBasisPoints > AtlasCatalogue.Cap(AtlasStat.AffixTierWeight)) throw new ArgumentOutOfRangeException(nameof(nativeWeight));
        // The weight rises linearly with tier position, up to a factor of 1+2×curve at the top:
        // with count 5, index 4 and curve 0.5, the factor is 2. A single tier keeps the native
        // weight.
        var result = nativeWeight * (1d + 2d * curve * (count > 1 ? ascendingIndex / (double)(count - 1) : 0d));
        // Only the best tier gets the native multiplier, and it is clamped at zero so a negative
        // value removes the weight rather than flipping its sign.
        if (ascendingIndex == count - 1) result *= Math.Max(0d, nativeBestMultiplier);
        // The atlas bonus applies only to the top two tiers.
        return result * (ascendingIndex >= count - 2 ? 1d + atlasBasisPoints / 10000d : 1d);
    }

    public static bool MatchesFocus(AtlasAffixFocus focus, IEnumerable<string> families, IEnumerable<string> stats, IEnumerable<string> subjects)
    {
        if (!Enum.IsDefined(typeof(AtlasAffixFocus), focus)) throw new ArgumentOutOfRangeException(nameof(focus));
        // Any focus other than the five named here maps to the defence family.
        var family = focus == AtlasAffixFocus.Lightning ? "lightning" : focus == AtlasAffixFocus.Physical ? "physical" : focus == AtlasAffixFocus.Fire ? "fire" : focus == AtlasAffixFocus.Cold ? "cold" : focus == AtlasAffixFocus.Life ? "life" : "defence";
        // Families must match exactly, except that defence also accepts defense, armour and armor,
        // and life also accepts health.
        foreach (var value in families) if (value == family || (family == "defence" && (value == "defense" || value == "armour" || value == "armor")) || (family == "life" && value == "health")) return true;
        foreach (var stat in stats)
        {
            // Stat names match by prefix for Life and by substring for Defence and Lightning;
            // Fire, Cold and Physical rely on families and subjects only.
            if (focus == AtlasAffixFocus.Life && (stat.StartsWith("MaxHealth", StringComparison.Ordinal) || stat.StartsWith("HealthRegen", StringComparison.Ordinal) || stat.StartsWith("Life", StringComparison.Ordinal))) return true;
            if (focus == AtlasAffixFocus.Defence && (stat.IndexOf("Armor", StringComparison.Ordinal) >= 0 || stat.IndexOf("Armour", StringComparison.Ordinal) >= 0 || stat.IndexOf("Block", StringComparison.Ordinal) >= 0 || stat.IndexOf("Resistance", StringComparison.Ordinal) >= 0)) return true;
            if (focus == AtlasAffixFocus.Lightning && (stat.IndexOf("Lightning", StringComparison.Ordinal) >= 0 || stat.IndexOf("Shock", StringComparison.Ordinal) >= 0)) return true;
        }
        foreach (var subject in subjects)
        {
            // Subjects are compared as exact, case-sensitive strings.
            if ((focus == AtlasAffixFocus.Lightning && subject == "Lightning") || (focus == AtlasAffixFocus.Fire && subject == "Fire")
                || (focus == AtlasAffixFocus.Cold && (subject == "Frost" || subject == "Cold"))
                || (focus == AtlasAffixFocus.Physical && (subject == "Physical" || subject == "Slashing" || subject == "Piercing" || subject == "Blunt"))) return true;
        }
        return false;
    }
}
