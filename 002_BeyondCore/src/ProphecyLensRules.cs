/*
 * Defines the thirteen lenses and answers per-lens rules: charge speed, shared bonus, items per
 * charge, cost multiplier, objective count, quality effects, description text and the
 * lifetime-Favor progress track. The rule methods first call Known, so an unknown id throws
 * ArgumentException. Allowed, IsLegacyLens and LegacyPaidCost instead return false or 0. Lens
 * thresholds are stored as CostUnits in Favor units, and TrackPosition reads them back in list
 * order.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

/// <summary>Pure, deterministic rules for prophecy lenses. Configured lens IDs,
/// names and ordinal choices are not semantics; these authorities are.</summary>
public static class ProphecyLensRules
{
    public const long TrackMaximumFavor = 1000000L;
    public const long MaximumLifetimeUnits = 9000000006000000L;
    /// <summary>
    /// Thresholds are given in whole Favor and scaled by UnitsPerFavor in checked arithmetic, so
    /// destiny's 1000000 becomes 10000000000 units. Lenses get an empty group and an icon id
    /// prefixed with lens_.
    /// </summary>
    private static ProphecyDefinition Definition(string id, string name, long threshold) =>
        new ProphecyDefinition(id, name, checked(threshold * (long)ProphecyCatalogue.UnitsPerFavor), iconId: "lens_" + id);
    public static IReadOnlyList<ProphecyDefinition> Definitions { get; } = Array.AsReadOnly(new[] {
        Definition("clear", "Clear Glass", 0), Definition("swift", "Swift Thread", 1000),
        Definition("deep", "Deep Sight", 2000), Definition("kindred", "Kindred Light", 5000),
        Definition("keen", "Keen Omen", 10000), Definition("echo", "Echo", 20000),
        Definition("ardent", "Ardent", 50000), Definition("focused", "Focused", 100000),
        Definition("prismatic", "Prismatic", 200000), Definition("abundance", "Abundance", 300000),
        Definition("radiance", "Radiance", 500000), Definition("convergence", "Convergence", 750000), Definition("destiny", "Destiny", 1000000), });
    public static bool IsLegacyLens(string id) => id == "clear" || id == "swift" || id == "deep" ||
        id == "kindred" || id == "keen";
    public static int LegacyPaidCost(string id) => id switch {
        "swift" => 100, "deep" => 150, "kindred" => 150, "keen" => 200, _ => 0 };
    /// <summary>
    /// Percent of base charge speed; swift is the only lens above 100, and Description prints this
    /// value first.
    /// </summary>
    public static int RatePercent(string id)
    {
        Known(id);
        return id == "swift" ? 175 : id == "kindred" || id == "echo" || id == "focused" || id == "destiny" ? 75 :
            id == "radiance" ? 50 : 100;
    }
    /// <summary>
    /// Bonus that Description words as extra speed for the other selected slots; only kindred and
    /// radiance have one.
    /// </summary>
    public static int SharedBonusPercent(string id)
    {
        Known(id);
        return id == "kindred" ? 35 : id == "radiance" ? 75 : 0;
    }
    /// <summary>
    /// ProphecyReservation.ItemCount multiplies charges by this value.
    /// </summary>
    public static int ItemsPerCharge(string id)
    {
        Known(id);
        return id == "echo" || id == "abundance" || id == "destiny" ? 2 : 1;
    }
    /// <summary>
    /// Every known lens returns 1/1, so ProphecyCatalogue.ChargeCost equals the reward's own cost.
    /// </summary>
    public static (int Numerator, int Denominator) ChargeCostMultiplierFraction(string id)
    {
        Known(id);
        return (1, 1);
    }
    /// <summary>
    /// Any known lens is allowed in any valid slot; bad input returns false instead of throwing.
    /// </summary>
    public static bool Allowed(int slot, string id)
    {
        if (slot < 0 || slot >= ProphecyCatalogue.SlotCount || !Exists(id)) return false;
        return true;
    }
    /// <summary>Required-objective progress;
    /// The Chosen needs three, every other slot one.</summary>
    public static int RequiredCount(int slot, string id)
    {
        if (slot < 0 || slot >= ProphecyCatalogue.SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
        Known(id);
        return slot == 1 ? 3 : 1;
    }
    public static double TierBias(string id)
    {
        Known(id);
        return id switch { "deep" or "convergence" or "destiny" => 1, "focused" => 2, _ => 0 };
    }
    public static int UniqueMultiplier(string id)
    {
        Known(id);
        return id switch { "keen" or "convergence" => 4, "prismatic" => 8, _ => 0 };
    }
    public static int LuckyChancePercent(string id)
    {
        Known(id);
        return id switch { "prismatic" => 50, "ardent" or "focused" or "convergence" or "destiny" => 100, _ => 0 };
    }
    /// <summary>Two or three distinct numeric stats on an eligible item.</summary>
    public static int LuckyCandidates(string id)
    {
        Known(id);
        return id == "ardent" ? 3 : 2;
    }
    /// <summary>
    /// Builds the text from the other rules in a fixed order. For example, kindred gives "75% own
    /// charge speed. +35% speed to other selected slots.". The closing quality note is added once
    /// if tier bias, unique multiplier or lucky chance is set.
    /// </summary>
    public static string Description(string id)
    {
        Known(id);
        string result = RatePercent(id).ToString() + "% own charge speed.";
        int bonus = SharedBonusPercent(id);
        int gain = ItemsPerCharge(id);
        if (bonus > 0) result += " +" + bonus + "% speed to other selected slots.";
        if (gain > 1) result += " Two separately rolled items per charge.";
        if (TierBias(id) > 0) result += " Higher eligible affix-tier chances.";
        int unique = UniqueMultiplier(id);
        int lucky = LuckyChancePercent(id);
        if (unique > 0) result += " Native eligible unique multiplier x" + unique + ".";
        if (lucky > 0) result += " " + lucky + "% lucky numeric rolls (" + LuckyCandidates(id) + " candidates).";
        if (TierBias(id) > 0 || unique > 0 || lucky > 0)
            result += " Quality applies only to eligible equipment.";
        return result;
    }
    /// <summary>Maps lifetime Favor onto a cumulative, log-scaled visual track
    /// across the lens thresholds; values at or above the last threshold fill
    /// the whole track.</summary>
    public static double TrackPosition(long lifetimeFavorUnits)
    {
        if (lifetimeFavorUnits < 0) throw new ArgumentOutOfRangeException(nameof(lifetimeFavorUnits));
        // 10000000000 units is the threshold of destiny, the last lens, so any value at or beyond
        // it fills the track.
        if (lifetimeFavorUnits >= 10000000000L) return 1;
        // Each gap between consecutive thresholds takes an equal 1/12 of the track, and within a
        // gap the position follows ln(1 + Favor). For example, 500 Favor lies between clear (0)
        // and swift (1000): ln 501 / ln 1001 ≈ 0.90, giving 0.90 / 12 ≈ 0.075.
        for (int i = 1; i < Definitions.Count; i++)
        {
            long higher = Definitions[i].CostUnits;
            if (lifetimeFavorUnits <= higher)
            {
                long lower = Definitions[i - 1].CostUnits;
                // An exact threshold maps straight to 1, so the result lands on the segment
                // boundary with no logarithm rounding.
                double inside = lifetimeFavorUnits == higher ? 1d :
                    (Math.Log(1d + lifetimeFavorUnits / (double)ProphecyCatalogue.UnitsPerFavor) -
                     Math.Log(1d + lower / (double)ProphecyCatalogue.UnitsPerFavor)) /
                    (Math.Log(1d + higher / (double)ProphecyCatalogue.UnitsPerFavor) -
                     Math.Log(1d + lower / (double)ProphecyCatalogue.UnitsPerFavor));
                return ((i - 1) + inside) / (Definitions.Count - 1);
            }
        }
        return 1;
    }
    private static bool Exists(string id)
    {
        foreach (ProphecyDefinition lens in Definitions) if (lens.Id == id) return true;
        return false;
    }
    /// <summary>
    /// Guard shared by the rule methods, rejecting an unknown id before any answer is given.
    /// </summary>
    private static void Known(string id) { if (!Exists(id)) throw new ArgumentException("Unknown prophecy lens: " + id); }
}
