/*
 * Provides timing and facing checks for Cage combat, keyed by creature kind and attack.
 */
namespace Beyond.Core;

using System;

/// <summary>Creature-agnostic Cage timing predicates from the approved revision.</summary>
public static class VoidCombatRevision
{
    public const float CantorRecovered = 1.65f;
    public const double BroodRespite = 5, ClawInterval = 1.9;

    public static bool FacingAllows(VoidAttack attack, double planarDot)
    {
        bool exemptive = attack is VoidAttack.None or VoidAttack.Pulse or VoidAttack.Summon;
        if (exemptive) return true;
        if (double.IsNaN(planarDot) || double.IsInfinity(planarDot)) return false;
        // Bolt and Claw allow a 25° cone and the other attacks a 15° cone. The test compares the
        // planar dot with the cosine of that angle.
        double threshold = attack == VoidAttack.Pulse || attack == VoidAttack.Bolt || attack == VoidAttack.Claw ? 25 : 15;
        return planarDot >= Math.Cos(threshold * Math.PI / 180);
    }
    /// <summary>
    /// Example: a Stalker claw lasting 1.5 gives a cooldown of 0.4. The 0.2 floor applies once the
    /// duration reaches 1.7.
    /// </summary>
    public static double Cooldown(VoidKind kind, VoidAttack attack, int phase) =>
        kind == VoidKind.Cantor ? phase == 2 ? .35 : .5 :
        kind == VoidKind.Stalker && attack == VoidAttack.Claw ? Math.Max(.2, ClawInterval - VoidCreatureRules.Duration(attack)) : .2;

    /// <summary>A ready brood can presently extend the suppression, never retract it.</summary>
    public static double ClearedBroodDeadline(double prior, double now) =>
        Math.Max(prior, now + BroodRespite);
    /// <summary>
    /// The slot is clamped to the range 0–6. Example: slot 3 gives 1.35.
    /// </summary>
    public static double InitialBlobOffset(int siblingSlot) =>
        Math.Max(0, Math.Min(6, siblingSlot)) * .45;
}
