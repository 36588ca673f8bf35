/*
 * Tracks, per thread, the hit currently being resolved against a victim, so later steps can ask
 * whether that exact hit is pure Balrog breath fire or ordinary fire. Enter classifies the hit and
 * returns a snapshot of the previous state, and Exit restores it, so nested hits unwind correctly.
 * Accept only flags a hit that matches the one in scope by reference and is direct or
 * armour-eligible. Complete then runs health reduction and armour break once for that flagged hit,
 * so callers use the order Enter, Accept, Complete, Exit.
 */
using System;

namespace Beyond.Plugin.World;

/// <summary>How exact breath damage evades only Beyond-owned armour.</summary>
internal static class BalrogBreathArmour
{
    /// <summary>
    /// Matched by reference, so a different HitData object with equal values never counts as the
    /// hit in scope.
    /// </summary>
    [ThreadStatic] private static HitData _hit;
    [ThreadStatic] private static bool _pureBreath;
    [ThreadStatic] private static bool _ordinaryFire;
    [ThreadStatic] private static bool _direct;
    [ThreadStatic] private static bool _armour;
    [ThreadStatic] private static bool _accepted;

    [ThreadStatic] private static Character _victim;

    internal readonly struct Scope
    {
        internal readonly HitData Previous;
        internal readonly bool PreviousBreath;
        internal readonly bool PreviousFire;
        internal readonly bool PreviousDirect;
        internal readonly bool PreviousArmour;
        internal readonly bool PreviousAccepted;
        /// <summary>
        /// A default(Scope) has Entered false, so Exit ignores it; only the constructor sets it
        /// true.
        /// </summary>
        internal readonly bool Entered;
        internal readonly Character PreviousVictim;

        internal Scope(
            HitData previous, bool previousBreath, bool previousFire,
            bool previousDirect, bool previousArmour, bool previousAccepted,
            Character previousVictim)
        {
            Previous = previous;
            PreviousBreath = previousBreath;
            PreviousFire = previousFire;
            PreviousDirect = previousDirect;
            PreviousArmour = previousArmour;
            PreviousAccepted = previousAccepted;
            PreviousVictim = previousVictim;
            Entered = true;
        }
    }

    internal static Scope Enter(Character victim, HitData hit)
    {
        // The snapshot is taken before any field is overwritten, which is what lets Exit restore
        // an outer hit.
        Scope scope = new(
            _hit, _pureBreath, _ordinaryFire, _direct, _armour, _accepted,
            _victim);
        bool pure = Qualifies(hit);
        bool player = victim is Player;
        // Direct, nova and armour are false for any non-Player victim, so Accept can never flag a
        // hit on a creature.
        bool direct = player && BalrogHealthReduction.Direct(hit);
        bool nova = player && BalrogNovaAttack.Is(hit);
        bool armour = player && Beyond.Core.BalrogArmourBreakRules.EligiblePacket(
            direct, nova);
        // For example, a direct player hit with m_fire 0 gives ordinary false, so OrdinaryBurns
        // reports false for it.
        bool ordinary = (direct || nova) && hit.m_damage.m_fire > 0f;
        _hit = hit;
        _pureBreath = pure;
        _ordinaryFire = ordinary;
        _direct = direct;
        _armour = armour;
        // Reset so an acceptance from an enclosing hit never carries over to this one.
        _accepted = false;
        _victim = victim;
        return scope;
    }

    internal static void Exit(Scope scope)
    {
        if (!scope.Entered) return;
        _hit = scope.Previous;
        _pureBreath = scope.PreviousBreath;
        _ordinaryFire = scope.PreviousFire;
        _direct = scope.PreviousDirect;
        _armour = scope.PreviousArmour;
        _accepted = scope.PreviousAccepted;
        _victim = scope.PreviousVictim;
    }

    internal static void Accept(Character victim, HitData hit)
    {
        if (ReferenceEquals(hit, _hit) && ReferenceEquals(victim, _victim) &&
            (_direct || _armour))
            _accepted = true;
    }

    internal static void Complete(
        Character victim, HitData hit, ref HitData lastHit)
    {
        if (!_accepted || !ReferenceEquals(hit, _hit) ||
            !ReferenceEquals(victim, _victim)) return;
        // Cleared before applying, so a repeated Complete for the same hit, even from inside
        // Apply, returns early.
        _accepted = false;
        if (_direct)
            BalrogHealthReduction.Apply(victim, hit, ref lastHit);
        if (_armour)
            BalrogArmourBreak.Apply(victim);
    }

    internal static bool Bypasses(HitData hit)
    {
        // Qualifies is checked again here, so a hit whose damage changed after Enter stops
        // bypassing.
        return ReferenceEquals(hit, _hit) && _pureBreath && Qualifies(hit);
    }
    internal static bool Burns(Character victim, HitData hit)
    {
        return _pureBreath && ReferenceEquals(hit, _hit) &&
            ReferenceEquals(victim, _victim);
    }
    internal static bool OrdinaryBurns(Character victim, HitData hit)
    {
        return _ordinaryFire && ReferenceEquals(hit, _hit) &&
            ReferenceEquals(victim, _victim);
    }
    private static bool Qualifies(HitData hit)
    {
        // Null hits, hits other than EnemyHit, and nova hits are never pure breath.
        if (hit is null || hit.m_hitType != HitData.HitType.EnemyHit ||
            BalrogNovaAttack.Is(hit)) return false;
        HitData.DamageTypes d = hit.m_damage;
        return Beyond.Core.BalrogBreathArmourRules.PureFire(
            d.m_fire, d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop,
            d.m_pickaxe, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit,
            d.m_nonPlayer) && BalrogCreatures.Is(hit.GetAttacker());
    }
}
