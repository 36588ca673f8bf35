/*
 * Defines a Tablet modifier's descriptor, its single stepped value tier, and the decoded totals a
 * Tablet reports. A descriptor fixes one tier numbered 1 and derives paired values by an integer
 * ratio from EmpoweredTabletRules.Pair. It also computes the corrupted bands: from half the raw
 * value rounded up to the step, up to 95 percent of raw, or any step from raw to one and a half
 * times the tier maximum. EmpoweredTabletModifiers holds what TryDecodeRows produced and answers
 * per-stat and per-descriptor queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core;

/// <summary>
/// A tier of a Tablet modifier's stepped value range.
/// </summary>
public sealed class EmpoweredTabletTier
{
    internal EmpoweredTabletTier(int number, int minimum, int maximum, int step)
    {
        Number = number; Minimum = minimum; Maximum = maximum; Step = step;
    }

    public int Number { get; }
    public int Minimum { get; }
    public int Maximum { get; }
    public int Step { get; }
    /// <summary>
    /// A value must also sit a whole number of steps above Minimum: with 1000 to 5000 at step 100,
    /// 1050 fails.
    /// </summary>
    public bool Contains(int value) =>
        value >= Minimum && value <= Maximum && (value - Minimum) % Step == 0;
}

/// <summary>
/// Immutable identity of one Empowered Rift difficulty Tablet modifier.
/// The pair numerator and denominator derive the paired value without
/// decimal rounding.
/// </summary>
public sealed class EmpoweredTabletDescriptor
{
    private readonly int _pairNumerator;
    private readonly int _pairDenominator;

    internal EmpoweredTabletDescriptor(string id, string name, string group,
        EmpoweredTabletAffixSide side, EmpoweredTabletStat stat, bool count,
        int step, params int[] ranges)
    {
        // Exactly one range of two bounds is accepted; the tuple assignment below takes the paired
        // stat and ratio from EmpoweredTabletRules.Pair, which throws for an unmapped stat.
        if (ranges.Length != 2 || step <= 0)
            throw new ArgumentException("A Tablet descriptor needs one stepped range.");
        Id = "tablet." + id;
        Name = name;
        Group = "tablet." + group;
        Side = side;
        Stat = stat;
        IsCount = count;
        Step = step;
        (PairedStat, _pairNumerator, _pairDenominator) =
            EmpoweredTabletRules.Pair(stat);
        int minimum = ranges[0];
        int maximum = ranges[1];
        // Bounds must be non-negative and the span a whole number of steps, so the maximum is
        // always on the ladder.
        if (minimum < 0 || maximum < minimum || (maximum - minimum) % step != 0)
            throw new ArgumentException("Tablet ranges must be bounded and aligned.");
        Tiers = Array.AsReadOnly(new[]
            { new EmpoweredTabletTier(1, minimum, maximum, step) });
    }

    public string Id { get; }
    public string Name { get; }
    public string Group { get; }
    public EmpoweredTabletAffixSide Side { get; }
    public EmpoweredTabletStat Stat { get; }
    public bool IsCount { get; }

    /// <summary>The stat derived from this descriptor's primary value.</summary>
    public EmpoweredTabletStat PairedStat { get; }
    public bool PairedIsCount => EmpoweredTabletRules.IsCount(PairedStat);
    public int Step { get; }
    public ReadOnlyCollection<EmpoweredTabletTier> Tiers { get; }

    public int TierMinimum(int tier) => Tier(tier).Minimum;
    public int TierMaximum(int tier) => Tier(tier).Maximum;

    public bool OwnsValue(int tier, int value)
    {
        // Only tier 1 exists, so every other tier owns nothing.
        return tier == 1 && Tiers[0].Contains(value);
    }

    /// <summary>
    /// Clamps a value into the first tier's range and rounds it to the
    /// nearest step, ties to even.
    /// </summary>
    public int ClampValue(double value)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        int minimum = TierMinimum(1);
        int maximum = TierMaximum(1);
        // Clamps, divides by Step, rounds ties to even and clamps again: with step 100 and range
        // 1000 to 5000, 1250 becomes 1200 and 1350 becomes 1400.
        double bounded = Math.Max(minimum, Math.Min(maximum, value));
        int stepped = checked((int)Math.Round(bounded / Step,
            MidpointRounding.ToEven) * Step);
        int result = Math.Max(minimum, Math.Min(maximum, stepped));
        // A minimum that is not a step multiple could leave the rounded value off the ladder,
        // which throws.
        if (!OwnsValue(1, result))
            throw new InvalidOperationException(
                "The authored Tablet range is not aligned to its native numeric ladder.");
        return result;
    }

    /// <summary>
    /// Derives the paired value from a primary value within the first tier.
    /// </summary>
    public int PairValue(int primary)
    {
        if (!OwnsValue(1, primary)) throw new ArgumentOutOfRangeException(nameof(primary));
        // Takes only raw tier-1 values; the long product avoids overflow before the flooring
        // division, and checked throws if the pair exceeds int.
        return checked((int)((long)primary * _pairNumerator / _pairDenominator));
    }

    public int PairEffectiveValue(int primary)
    {
        // Accepts any step multiple from Step to CorruptedMaximum, so it also serves corrupted
        // rolls and budget computation beyond the tier range.
        if (primary < Step || primary > CorruptedMaximum ||
            primary % Step != 0) throw new ArgumentOutOfRangeException(nameof(primary));
        return checked((int)((long)primary * _pairNumerator / _pairDenominator));
    }

    /// <summary>One and a half times the first tier's maximum, floored to the step.</summary>
    public int CorruptedMaximum =>
        checked((int)(TierMaximum(1) * 3L / (2L * Step)) * Step);

    /// <summary>
    /// CorruptedMaximum floors 1.5 times the tier maximum to the step: rarity 5000 gives 7500,
    /// chests 4 gives 6, and tablets 1000 gives 1500. CorruptedMinimum rounds half of raw up to the
    /// step, so raw 1100 at step 100 gives 600.
    /// </summary>
    public int CorruptedMinimum(int raw)
    {
        if (!OwnsValue(1, raw)) throw new ArgumentOutOfRangeException(nameof(raw));
        return checked((int)(((long)raw + (2L * Step) - 1) / (2L * Step)) * Step);
    }

    public int CorruptedLowerMaximum(int raw)
    {
        if (!OwnsValue(1, raw)) throw new ArgumentOutOfRangeException(nameof(raw));
        // 95 percent of raw floored to the step: raw 1100 at step 100 gives 1000, and raw 2000
        // gives 1900.
        return checked((int)(raw * 95L / (100L * Step)) * Step);
    }

    public bool OwnsCorruptedValue(int raw, int effective)
    {
        if (!OwnsValue(1, raw) || effective < Step || effective > CorruptedMaximum ||
            effective % Step != 0) return false;
        // Any stepped value at or above raw is valid, but below raw only the lower band counts, so
        // for tablets at raw 1000 the value 975 is rejected while 950 passes.
        if (effective >= raw) return true;
        return effective >= CorruptedMinimum(raw) &&
            effective <= CorruptedLowerMaximum(raw);
    }

    private EmpoweredTabletTier Tier(int tier)
    {
        if (tier != 1) throw new ArgumentOutOfRangeException(nameof(tier));
        return Tiers[0];
    }
}

/// <summary>
/// Frozen modifier state decoded from a Tablet's stored values. The
/// dictionary keys are descriptor ids.
/// </summary>
public sealed class EmpoweredTabletModifiers
{
    private readonly int[] _values;
    private readonly IReadOnlyDictionary<string, int> _rolls;
    private readonly IReadOnlyDictionary<string, int> _pairs;

    internal EmpoweredTabletModifiers(int[] values, bool uber, int count,
        int prefixes, int suffixes, int uberBalrogChanceBasisPoints,
        int uberBalrogPhases, bool corruptedRolls,
        IDictionary<string, int> rolls, IDictionary<string, int> pairs,
        int riftTier, bool corrupted, bool explicitTier)
    {
        // _values is indexed by stat number; the two dictionaries are copied into read-only maps
        // with ordinal keys.
        _values = values;
        IsUber = uber;
        AffixCount = count;
        Prefixes = prefixes;
        Suffixes = suffixes;
        UberBalrogChanceBasisPoints = uberBalrogChanceBasisPoints;
        UberBalrogPhases = uberBalrogPhases;
        HasCorruptedRolls = corruptedRolls;
        _rolls = new ReadOnlyDictionary<string, int>(new Dictionary<string, int>(
            rolls, StringComparer.Ordinal));
        _pairs = new ReadOnlyDictionary<string, int>(new Dictionary<string, int>(
            pairs, StringComparer.Ordinal));
        RiftTier = riftTier;
        IsCorrupted = corrupted;
        HasExplicitTier = explicitTier;
    }

    public bool IsUber { get; }
    public int RiftTier { get; }
    public bool IsCorrupted { get; }
    public bool HasExplicitTier { get; }
    public bool HasCorruptedRolls { get; }
    public int UberBalrogChanceBasisPoints { get; }
    public int UberBalrogPhases { get; }
    public int AffixCount { get; }
    public int Prefixes { get; }
    public int Suffixes { get; }

    public int EffectiveRoll(string descriptorId)
    {
        // Keys are full descriptor ids such as tablet.rarity; an id not on this Tablet throws
        // rather than returning 0.
        if (descriptorId is null || !_rolls.TryGetValue(descriptorId, out int value))
            throw new ArgumentException(
                "The descriptor is absent from this frozen Tablet.", nameof(descriptorId));
        return value;
    }

    public int EffectivePair(string descriptorId)
    {
        if (descriptorId is null || !_pairs.TryGetValue(descriptorId, out int value))
            throw new ArgumentException(
                "The descriptor is absent from this frozen Tablet.", nameof(descriptorId));
        return value;
    }

    public int this[EmpoweredTabletStat stat]
    {
        get
        {
            // Totals are already capped by the decoder; an undefined stat throws.
            if (!Enum.IsDefined(typeof(EmpoweredTabletStat), stat))
                throw new ArgumentOutOfRangeException(nameof(stat));
            return _values[(int)stat];
        }
    }
}
