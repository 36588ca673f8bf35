/*
 * Scores Rift encounter packs by experience and derives one factor that scales a pack's total XP
 * to a fixed budget. The per-member value comes from TryNeutralMemberXp, TryFormationXp sums those
 * values, and TryNormalizationFactor divides BudgetTarget by that sum. Each Try method zeroes its
 * output (or sets the factor to 1) before checking, so a false result never leaves a partial
 * value. Applies and Normalizes decide whether a request uses these rules at all.
 */
using System;

namespace Beyond.Core;

/// <summary>Host-owned ordinary-wide XP semantics consumed by the supplied Rift encounter pipeline.</summary>
public static class RiftPackXpRules
{
    public const int FirstCombatRule = 7;
    public const double OrdinaryBudget = 6250d;
    public const double GuardianBudget = 12500d;

    public static double BudgetTarget(bool guardian) => guardian ? GuardianBudget : OrdinaryBudget;

    /// <summary>
    /// Tier 1 gives 1.0 and each further tier multiplies by 1.1, so tier 3 gives 1.1 squared, 1.21;
    /// tier 0 or an unsupported tier throws instead of returning a value.
    /// </summary>
    public static double TierMultiplier(int tier) => tier > 0 && RiftTierProfile.IsSupportedTier(tier)
        ? Math.Pow(1.1d, tier - 1)
        : throw new ArgumentOutOfRangeException(nameof(tier));

    /// <summary>
    /// Only combat rule revisions from FirstCombatRule (7) upward opt in, and only for positive
    /// supported tiers.
    /// </summary>
    public static bool Applies(int tier, int combatRule) =>
        RiftCombatRules.ValidRevision(combatRule) && combatRule >= FirstCombatRule &&
        tier > 0 && RiftTierProfile.IsSupportedTier(tier);

    /// <summary>
    /// Quest previews and packs with an empty formation are never normalized.
    /// </summary>
    public static bool Normalizes(RiftRequest request, RiftEncounterPackTemplate pack, bool guardianRoom) =>
        request is not null && pack is not null && Applies(request.Rank, request.CombatRule) &&
        request.QuestPreview == 0 && pack.Formation.Count > 0;

    /// <summary>Computes one native member value.</summary>
    public static bool TryNeutralMemberXp(float nativePrefabHealth, int stars, int modifiers, out double xp)
    {
        xp = 0d;
        // Modifiers must lie in 0..5 and health must be finite and positive.
        if (!float.IsFinite(nativePrefabHealth) || nativePrefabHealth <= 0 || stars < 0 || modifiers is < 0 or > 5) return false;
        // Each star and each modifier adds half the base value: health 100 with 2 stars and 1
        // modifier gives 0.4 × 100 × 2.5 = 100.
        var raw = 0.4d * nativePrefabHealth * (1d + (0.5d * stars) + (0.5d * modifiers));
        if (!Positive(raw) || raw > float.MaxValue) return false;
        xp = raw;
        return true;
    }

    /// <summary>Rejects malformed or pathologically large packs without changing any component or member counts.</summary>
    public static bool TryFormationXp(ReadOnlySpan<double> members, out double xp)
    {
        xp = 0d;
        // Accepts 1 to 2000 members.
        if (members.Length == 0 || members.Length > 2000) return false;
        var total = 0d;
        foreach (var member in members)
        {
            if (!Positive(member) || member > float.MaxValue) return false;
            total += member;
            // Checking the running total after every addition rejects a sum that has overflowed to
            // infinity.
            if (!Positive(total)) return false;
        }
        xp = total;
        return true;
    }

    /// <summary>Computes the single factor that scales a formation's XP to the target.</summary>
    public static bool TryNormalizationFactor(double targetXp, double formationXp, out float factor)
    {
        factor = 1f;
        if (!Positive(targetXp) || !Positive(formationXp)) return false;
        // For example, the ordinary target 6250 over a formation worth 2500 gives a factor of 2.5.
        var raw = targetXp / formationXp;
        if (!Positive(raw) || raw > float.MaxValue) return false;
        var float32 = (float)raw;
        // The cast to float can round a tiny positive double down to 0, so the result is checked
        // again after the cast.
        if (!float.IsFinite(float32) || float32 <= 0) return false;
        factor = float32;
        return true;
    }

    /// <summary>
    /// Zero, negative values, NaN and both infinities all count as not positive.
    /// </summary>
    private static bool Positive(double value) => value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
}
