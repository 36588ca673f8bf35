using System;

namespace Beyond.Core;

/// <summary>Dated combat-rules bound into Rift run and gateway replay identity.</summary>
public static class RiftCombatRules
{
    /// <summary>Tier 6+ pacing and Dexterity/Intelligence/void progression affecting the generated run shape.</summary>
    public const int Revision = 7;
    /// <summary>
    /// The uint cast turns negative revisions into huge values, so one comparison covers both ends.
    /// </summary>
    public static bool ValidRevision(int revision) => (uint)revision <= Revision;
    public static bool SupportsActorTier(int tier, int combatRule) =>
        ValidRevision(combatRule) && combatRule != 0 && tier >= 1 &&
        (combatRule < 6 ? RiftTierProfile.IsValidTier(tier) : RiftTierProfile.IsSupportedTier(tier));

    public static double TierDamageMultiplier(int tier, int combatRule = Revision)
    {
        if (!RiftTierProfile.IsSupportedTier(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
        if (!ValidRevision(combatRule)) throw new ArgumentOutOfRangeException(nameof(combatRule));
        // Rule 6 and later compound 10 percent per tier above 1; tier 6 gives 1.1^5 ≈ 1.61, and
        // earlier rules stay flat.
        return combatRule < 6 || tier <= 1 ? 1 : Math.Pow(1.1, tier - 1);
    }
    /// <summary>Scales all eight skill channels plus physical; false means retain the unscaled snapshot.</summary>
    public static bool TryScaleTierDamage(Span<float> channels, int tier, int combatRule)
    {
        // The multiplier is computed first, so a bad tier or rule throws even when the span is
        // rejected.
        double multiplier = TierDamageMultiplier(tier, combatRule);
        if (channels.Length != 9) return false;
        double raw = 0;
        foreach (float value in channels)
        {
            if (!float.IsFinite(value) || value < 0) return false;
            raw += value;
        }
        // Summing in double guards overflow of the scaled total; an all-zero snapshot is left
        // unscaled.
        if (raw <= 0 || raw * multiplier > float.MaxValue) return false;
        if (multiplier != 1)
            for (int i = 0; i < channels.Length; i++) channels[i] = (float)(channels[i] * multiplier);
        return true;
    }
    public static bool IncludesAtlasEffect(AtlasStat stat, int combatRule = Revision)
    {
        if (!ValidRevision(combatRule)) throw new ArgumentOutOfRangeException(nameof(combatRule));
        // Reinforcements count only before rule 5; every other stat always applies.
        return stat != AtlasStat.Reinforcements || combatRule < 5;
    }

    /// <summary>Version-aware snapshot of the inert Atlas reinforcement scalar used by gateway-rule-5 replay.</summary>
    public static int Reinforcements(AtlasSnapshot atlas, int combatRule)
    {
        if (atlas == null) throw new ArgumentNullException(nameof(atlas));
        return IncludesAtlasEffect(AtlasStat.Reinforcements, combatRule)
            ? atlas.Effects[AtlasStat.Reinforcements] : 0;
    }

    /// <summary>Non-cyclic star share: one guaranteed star plus the fractional part at deterministic ordinal scope.</summary>
    public static int ExtraStarCount(int basisPoints, uint seed, long ordinal, int actorIndex)
    {
        if (basisPoints < 0) throw new ArgumentOutOfRangeException(nameof(basisPoints));
        if (ordinal < 0) throw new ArgumentOutOfRangeException(nameof(ordinal));
        if (actorIndex < 0) throw new ArgumentOutOfRangeException(nameof(actorIndex));
        // Each input is folded in its turn, with the ordinal's high and low halves separately, so
        // large ordinals still change the result.
        var value = Mix(seed ^ 0x53544131);
        value = Mix(value ^ (uint)ordinal);
        value = Mix(value ^ (uint)(ordinal >> 32));
        value = Mix(value ^ (uint)actorIndex);
        // Whole hundreds of percent are guaranteed and the remainder is rolled. 12500 gives one
        // star plus a 25 percent chance of a second.
        return basisPoints / 10000 + (Next(ref value, 10000) <
            basisPoints % 10000 ? 1 : 0);
    }
    /// <summary>
    /// Damage theme shared by every encounter of one ten-encounter section: encounters 0 to 9 of a
    /// seed share one theme, 10 to 19 the next roll, and so on.
    /// </summary>
    public static RiftDamageTheme Theme(uint seed, long encounterOrdinal)
    {
        if (encounterOrdinal < 0) throw new ArgumentOutOfRangeException(nameof(encounterOrdinal));
        long section = encounterOrdinal / 10;
        var value = Mix(seed ^ 0x54484D31);
        value = Mix(value ^ (uint)section);
        value = Mix(value ^ (uint)(section >> 32));
        return (RiftDamageTheme)Next(ref value, Enum.GetValues(typeof(RiftDamageTheme)).Length);
    }
    public static float ResistancePenetration(int tier)
    {
        if (!RiftTierProfile.IsSupportedTier(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
        return tier * .05f;
    }
    private static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x7feb352d;
        value ^= value >> 15;
        value *= 0x846ca68b;
        value ^= value >> 16;
        // Zero is remapped because the xorshift in Next would stay at zero forever.
        return value == 0 ? 0x9e3779b9 : value;
    }
    private static int Next(ref uint state, int exclusiveMaximum)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        // Multiply-and-shift maps the 32-bit state onto [0, exclusiveMaximum) without a modulo.
        return (int)((ulong)state * (uint)exclusiveMaximum >> 32);
    }
}
