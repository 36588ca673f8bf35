/*
 * Covers the prophecy rules: whether a lucky reroll strictly improves a set of stat values, when
 * rift quality applies and how much it multiplies a tier, how favor rate codes map to factors and
 * journal eras, and where a favor total lands on the lens track. All of these are static rules, so
 * each test checks inputs against outputs with no setup or shared state.
 */
using System;
using Beyond.Core;
using Xunit;

namespace Beyond.Tests.Core;

public class ProphecyTests
{
    /// <summary>
    /// Turns (stat, value) pairs into lucky values, keeping the order given.
    /// </summary>
    private static ProphecyLuckyValue[] Roll(params (string Stat, double Value)[] values)
        => Array.ConvertAll(values, v => new ProphecyLuckyValue(v.Stat, v.Value));

    [Fact]
    public void LuckyRollDominatesOnlyWithAGainAndNoLoss()
    {
        // ArmorFlat counts as higher-is-better and CostPct as lower-is-better. Raising armour or
        // lowering cost alone dominates, raising both trades a gain for a loss and fails, and an
        // identical roll fails because nothing improves.
        var original = Roll(("ArmorFlat", 10), ("CostPct", 5));
        Assert.True(ProphecyLuckyRules.Dominates(original, Roll(("ArmorFlat", 12), ("CostPct", 5))));
        Assert.True(ProphecyLuckyRules.Dominates(original, Roll(("ArmorFlat", 10), ("CostPct", 4))));
        Assert.False(ProphecyLuckyRules.Dominates(original, Roll(("ArmorFlat", 12), ("CostPct", 6))));
        Assert.False(ProphecyLuckyRules.Dominates(original, Roll(("ArmorFlat", 10), ("CostPct", 5))));
        // The same values in another order fail, so the candidate must list the same stats in the
        // same order as the original.
        Assert.False(ProphecyLuckyRules.Dominates(original, Roll(("CostPct", 4), ("ArmorFlat", 12))));
        // An unknown stat and a NaN original value both give false.
        Assert.False(ProphecyLuckyRules.Dominates(Roll(("Unknown", 1)), Roll(("Unknown", 2))));
        Assert.False(ProphecyLuckyRules.Dominates(Roll(("ArmorFlat", double.NaN)), Roll(("ArmorFlat", 2))));
        var nine = new ProphecyLuckyValue[9];
        var better = new ProphecyLuckyValue[9];
        for (int i = 0; i < 9; i++) { nine[i] = new ProphecyLuckyValue("ArmorFlat", 1); better[i] = new ProphecyLuckyValue("ArmorFlat", 2); }
        // Nine ArmorFlat values, each doubled, still give false, so this many entries falls
        // outside what the rule accepts.
        Assert.False(ProphecyLuckyRules.Dominates(nine, better));
    }

    [Fact]
    public void RiftQualityNeedsAMiddleRankAndAPositiveBias()
    {
        // Enabled accepts deep at 4 but not at 3 or 11. Passing early: true turns 10 off, swift is
        // refused at 5, and an unknown name throws rather than returning false.
        Assert.True(ProphecyRiftQualityRules.Enabled(4, "deep"));
        Assert.False(ProphecyRiftQualityRules.Enabled(3, "deep"));
        Assert.False(ProphecyRiftQualityRules.Enabled(11, "deep"));
        Assert.False(ProphecyRiftQualityRules.Enabled(10, "deep", early: true));
        Assert.False(ProphecyRiftQualityRules.Enabled(5, "swift"));
        // Focused ascends from 9 but not at 8, and deep does not ascend even at 10.
        Assert.True(ProphecyRiftQualityRules.ShouldAscend(9, "focused"));
        Assert.False(ProphecyRiftQualityRules.ShouldAscend(8, "focused"));
        Assert.False(ProphecyRiftQualityRules.ShouldAscend(10, "deep"));
        // When active, deep multiplies a tier by 2.0 and focused by 1 + 4/3 ≈ 2.333. When
        // inactive, the multiplier stays 1.0.
        Assert.Equal(2.0, ProphecyRiftQualityRules.TierMultiplier("deep", true), 9);
        Assert.Equal(1.0 + 4.0 / 3.0, ProphecyRiftQualityRules.TierMultiplier("focused", true), 9);
        Assert.Equal(1.0, ProphecyRiftQualityRules.TierMultiplier("deep", false));
        Assert.Throws<ArgumentException>(() => ProphecyRiftQualityRules.Enabled(5, "missing"));
    }

    [Fact]
    public void FavorRateCodesMapBackToTheirFactors()
    {
        // CurrentRate(1, 0) returns code -517, which maps back to factor 517. Code 20 maps to 50
        // and 1000 to 1, while 41 is not a known code and throws.
        Assert.Equal(-517, ProphecyFavorConversion.CurrentRate(1, 0));
        Assert.Equal(517, ProphecyFavorConversion.FactorForRateCode(-517));
        Assert.Equal(25, ProphecyFavorConversion.FactorForRateCode(ProphecyFavorConversion.HalfEarlyRiftXpPerFavor));
        Assert.Equal(50, ProphecyFavorConversion.FactorForRateCode(20));
        Assert.Equal(1, ProphecyFavorConversion.FactorForRateCode(1000));
        Assert.Throws<ArgumentException>(() => ProphecyFavorConversion.FactorForRateCode(41));
        // A paid rift gives 50, combining early and paid throws, and 21 as the first argument is
        // out of range.
        Assert.Equal(50, ProphecyFavorConversion.CurrentRate(1, 1, paidRift: true));
        Assert.Throws<ArgumentException>(() => ProphecyFavorConversion.CurrentRate(1, 1, earlyRift: true, paidRift: true));
        Assert.Throws<ArgumentOutOfRangeException>(() => ProphecyFavorConversion.CurrentRate(21, 1, paidRift: true));
    }

    [Fact]
    public void JournalRatesFollowTheirPolicyEra()
    {
        // The fifth argument selects the era. -517 is valid in era 6 but not 5, paid-rift 50 needs
        // era 7, and 100 holds in era 0 but not 1. In era 4, 2 is valid, while 20 needs the last
        // flag set.
        Assert.True(ProphecyFavorConversion.ValidJournalRate(-517, 1, 0, false, 6, false));
        Assert.False(ProphecyFavorConversion.ValidJournalRate(-517, 1, 0, false, 5, false));
        Assert.False(ProphecyFavorConversion.ValidJournalRate(-286, 1, 0, false, 6, false));
        Assert.True(ProphecyFavorConversion.ValidJournalRate(50, 1, 1, false, 7, false, paidRift: true));
        Assert.False(ProphecyFavorConversion.ValidJournalRate(50, 1, 1, false, 6, false, paidRift: true));
        Assert.False(ProphecyFavorConversion.ValidJournalRate(1000, 1, 1, false, 0, false));
        Assert.True(ProphecyFavorConversion.ValidJournalRate(100, 1, 1, false, 0, false));
        Assert.False(ProphecyFavorConversion.ValidJournalRate(100, 1, 1, false, 1, false));
        Assert.True(ProphecyFavorConversion.ValidJournalRate(2, 1, 0, false, 4, false));
        Assert.False(ProphecyFavorConversion.ValidJournalRate(20, 1, 0, false, 4, false));
        Assert.True(ProphecyFavorConversion.ValidJournalRate(20, 1, 0, false, 4, true));
    }

    [Fact]
    public void LensTrackFillsEqualLogSegmentsUpToDestiny()
    {
        // The track has Definitions.Count - 1 equal segments, each filled on a log scale. 1000
        // favor fills one segment exactly, and 500 fills ln(501)/ln(1001) ≈ 0.90 of it rather than
        // half. A huge total clamps at 1 and a negative one throws.
        int segments = ProphecyLensRules.Definitions.Count - 1;
        Assert.Equal(0, ProphecyLensRules.TrackPosition(0));
        Assert.Equal(1.0 / segments, ProphecyLensRules.TrackPosition(1000L * ProphecyCatalogue.UnitsPerFavor), 12);
        double inside = Math.Log(1 + 500) / Math.Log(1 + 1000);
        Assert.Equal(inside / segments, ProphecyLensRules.TrackPosition(500L * ProphecyCatalogue.UnitsPerFavor), 12);
        Assert.Equal(1, ProphecyLensRules.TrackPosition(10000000000L));
        Assert.Throws<ArgumentOutOfRangeException>(() => ProphecyLensRules.TrackPosition(-1));
    }
}
