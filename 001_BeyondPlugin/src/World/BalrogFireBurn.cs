/*
 * Keeps a separate copy of the Burning status effect for Balrog-owned victims, with a fire budget
 * of its own. Prepare builds the copy when first needed by cloning the public fields of the native
 * Burning definition, and builds it again after ObjectDB.instance changes. TryAdd adds the effect
 * to a victim or refreshes it, then rewrites the damage budget through field accessors. Each
 * update caps the tick and clears spirit damage before the base tick runs. ClearWorld removes the
 * effect from the last SEMan it touched and destroys the copy, and Current, HasBudget and
 * HasRecoveryPenalty answer queries about the local player's burn.
 */
using System;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

// Added beside, never inside, vanilla Burning. Its fire budget is its own;
// native fire state is untouched.
internal sealed class BalrogFireBurn : SE_Burning
{
    internal const string DefinitionName = "Beyond_BalrogFireBurn";
    internal static readonly int Hash = DefinitionName.GetStableHashCode();
    private static BalrogFireBurn _definition;
    private static ObjectDB _database;
    /// <summary>
    /// The last SEMan that TryAdd worked on; ClearWorld removes the effect from this one alone.
    /// </summary>
    private static SEMan _liveOwner;
    /// <summary>
    /// Once set, Warn stays silent, so at most one warning is logged while the type is loaded.
    /// </summary>
    private static bool _warned;
    /// <summary>
    /// Accessors for SE_Burning's fire and spirit budget fields, bound by name in Prepare; they
    /// stay null until a Prepare call gets that far.
    /// </summary>
    private static AccessTools.FieldRef<SE_Burning, float> _left, _perTick, _spiritLeft, _spiritTick;

    private static bool Prepare()
    {
        if (!BalrogBurnCompatibility.Ready) return false;
        try
        {
            // The existing copy is reused only while the same ObjectDB is live; a different
            // instance means the copy is stale and must be cleared first.
            if (_definition && _database == ObjectDB.instance) return true;
            if (_definition) ClearWorld();
            // If ClearWorld could not destroy the old copy because the effect is still on its
            // owner, this call gives up rather than build a second definition.
            if (_definition || !ObjectDB.instance) return false;
            var native = ObjectDB.instance.GetStatusEffect(BalrogBreathBurn.NativeHash);
            // Cloning needs the native definition to be exactly SE_Burning and unattached, with a
            // finite ttl in (0, 600] and a finite positive damage interval; otherwise the throw is
            // caught below and logged once.
            if (!native || native.GetType() != typeof(SE_Burning) || native.m_character != null ||
                !Finite(native.m_ttl) || native.m_ttl <= 0 || native.m_ttl > 600 ||
                !Finite(((SE_Burning)native).m_damageInterval) ||
                ((SE_Burning)native).m_damageInterval <= 0)
                throw new NotSupportedException("The pristine native Burning definition is unavailable or unsupported.");
            _left = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
            _perTick = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamagePerHit");
            _spiritLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
            _spiritTick = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamagePerHit");
            var burn = CreateInstance<BalrogFireBurn>();
            try
            {
                // Copies public instance fields declared on both levels so the clone ticks like
                // Burning; m_character is skipped so the definition stays unattached.
                foreach (var type in new[] { typeof(StatusEffect), typeof(SE_Burning) })
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (field.Name != "m_character") field.SetValue(burn, field.GetValue(native));
                burn.name = DefinitionName; burn.m_character = null;
                burn.m_tooltip = L.Text("Health recovery reduced by 50% while burning from the Balrog.");
                // Later lookups go through the precomputed Hash, so a name hash that differs would
                // make the clone unreachable.
                if (burn.NameHash() != Hash) throw new InvalidOperationException("Burn definition identity was not fresh.");
                _database = ObjectDB.instance; _definition = burn; return true;
            }
            catch { Destroy(burn); throw; }
        }
        catch (Exception error) { Warn(error); return false; }
    }

    /// <summary>
    /// Returns false only when the burn path did not take the hit: the victim is not owned, fire is
    /// negative or not finite, no definition is available, or a foreign effect holds the hash. Zero
    /// fire counts as handled with no change.
    /// </summary>
    internal static bool TryAdd(Character victim, float fire, short variant)
    {
        var applied = false;
        try
        {
            if (!BalrogBreathBurn.Owned(victim) || !Finite(fire) || fire < 0 || !Prepare()) return false;
            if (fire == 0f) return true;
            var sem = victim.GetSEMan(); var existing = sem.GetStatusEffect(Hash);
            if (existing && !IsOurs(existing)) return false;
            // applied is set before AddStatusEffect, so an exception from here on still reports
            // the hit as taken and the caller does not fall back.
            var burn = existing as BalrogFireBurn; applied = true; _liveOwner = sem;
            if (burn == null) burn = sem.AddStatusEffect(_definition, false, 0, 0f, variant) as BalrogFireBurn;
            // AddStatusEffect can refuse, for example when CanAdd fails; the hit still counts as
            // handled.
            if (burn == null) return true;
            if (!BalrogBurnRules.TryOrdinaryDose(_left(burn), fire, burn.m_ttl,
                burn.m_damageInterval, out var newLeft, out var newTick))
                throw new InvalidOperationException("The ordinary Balrog fire budget is invalid.");
            // With no budget left and a new tick below 0.2, the effect is removed instead of
            // ticking negligible damage.
            if (_left(burn) == 0f && newTick < .2f) { sem.RemoveStatusEffect(Hash); return true; }
            _left(burn) = newLeft; _perTick(burn) = newTick; _spiritLeft(burn) = 0f; _spiritTick(burn) = 0f;
            // ResetTime restarts the elapsed time after the budget is rewritten.
            burn.ResetTime();
            return true;
        }
        catch (Exception error) { Warn(error); return applied; }
    }

    public override bool CanAdd(Character character) => BalrogBreathBurn.Owned(character);
    public override bool IsDone() => !BalrogBreathBurn.Owned(m_character) || base.IsDone();

    public override void UpdateStatusEffect(float dt)
    {
        // Pushing m_time past m_ttl makes the effect expire without a tick when the owner is lost,
        // dt is invalid or the accessors were never bound.
        if (!BalrogBreathBurn.Owned(m_character) || !Finite(dt) || dt < 0 ||
            _left == null || _perTick == null)
        { m_time = m_ttl + 1f; return; }
        // CappedTick bounds the per-tick damage by the remaining budget before the base tick
        // spends it.
        _perTick(this) = BalrogBurnRules.CappedTick(_left(this), _perTick(this));
        // Spirit fields are zeroed on every update so spirit values copied from the native
        // definition never deal damage.
        _spiritLeft(this) = 0f; _spiritTick(this) = 0f;
        base.UpdateStatusEffect(dt);
    }

    internal static bool IsOurs(StatusEffect effect) =>
        effect is BalrogFireBurn && effect.name == DefinitionName && effect.NameHash() == Hash;
    /// <summary>
    /// Returns the burn only when sem belongs to the local player and that player is owned; any
    /// other SEMan yields null.
    /// </summary>
    internal static BalrogFireBurn Current(SEMan sem)
    {
        var player = Player.m_localPlayer;
        return BalrogBreathBurn.Owned(player) && player.GetSEMan() == sem
            && sem.GetStatusEffect(Hash) is BalrogFireBurn burn && IsOurs(burn) ? burn : null;
    }
    internal static bool HasBudget(BalrogFireBurn burn) =>
        _left != null && _left(burn) > 0f && Finite(_left(burn));
    internal static bool HasRecoveryPenalty(SEMan sem)
    {
        var burn = Current(sem);
        return burn != null && _left != null &&
            BalrogBurnRules.RecoveryActive(_left(burn), burn.m_ttl, burn.GetDuration());
    }
    internal static void ClearWorld()
    {
        try
        {
            if (_liveOwner != null)
            {
                if (_liveOwner.GetStatusEffect(Hash) is BalrogFireBurn burn && IsOurs(burn))
                {
                    _liveOwner.RemoveStatusEffect(Hash);
                    // If the effect is still present after removal, the definition is kept because
                    // the effect still refers to it.
                    if (_liveOwner.GetStatusEffect(Hash)) return;
                }
            }
            _liveOwner = null;
            if (_definition) Destroy(_definition);
            _definition = null; _database = null;
        }
        catch (Exception error) { Warn(error); }
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static void Warn(Exception error)
    {
        if (_warned) return; _warned = true;
        Debug.LogWarning("Beyond isolated ordinary Balrog fire unavailable: " +
            error.GetBaseException().Message + " Native fire remains the fallback before attachment.");
    }
}
