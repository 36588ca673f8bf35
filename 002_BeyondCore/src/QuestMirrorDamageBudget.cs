/*
 * Splits a damage request between a total burst budget measured against health plus shield and a
 * bypass budget measured against maximum health alone.
 */
namespace Beyond.Core;

using System;

// Ordinary and phased damage share one budget against effective health;
// phased damage is additionally capped by its own budget against maximum health.
public sealed class QuestMirrorDamageBudget
{
    readonly QuestMirrorBurstBudget _total = new(), _bypass = new();

    public (float Normal, float Bypass) Accept(float normal, float bypass,
        float maximumHealth, float shield, double now)
    {
        float effective = QuestMirrorBurstBudget.EffectiveHealth(maximumHealth, shield);
        if (!float.IsFinite(normal) || normal < 0 || !float.IsFinite(bypass) || bypass < 0 ||
            effective <= 0 || !double.IsFinite(now)) return (0, 0);
        // Bypass damage is trimmed to its own window first. The total budget then scales both
        // parts by one fraction.
        double phase = Math.Min(bypass, _bypass.Available(maximumHealth, now));
        double requested = normal + phase;
        if (requested <= 0) return (0, 0);
        float totalAvailable = _total.Available(effective, now);
        // For max 100 and shield 20, the total window holds 30 and the bypass window holds 25.
        // Requesting 20 normal and 40 bypass gives phase 25 and fraction 30/45, accepting about
        // 13.3 normal and 16.7 bypass.
        double fraction = Math.Min(1, totalAvailable / requested);
        float acceptedNormal = (float)(normal * fraction), acceptedPhase = (float)(phase * fraction);
        // This absorbs float rounding so that normal plus phase never exceeds what the total
        // window has left.
        acceptedNormal = Math.Min(acceptedNormal, Math.Max(0, totalAvailable - acceptedPhase));
        // Both budgets were already opened for this instant by Available above, so these charges
        // land in the same windows.
        _total.Accept(acceptedNormal + acceptedPhase, effective, now);
        _bypass.Accept(acceptedPhase, maximumHealth, now);
        return (acceptedNormal, acceptedPhase);
    }
}
