/*
 * Adds a separate Burning-type status effect to the local player, cloned from the game's native
 * Burning definition, so Balrog breath fire keeps its own damage budget apart from the player's
 * own Burning. Prepare checks the native definition, copies its public fields into a clone with
 * doubled duration, and caches it per ObjectDB instance. ClearWorld removes the live instance and
 * destroys the clone. TryAdd creates or refreshes the effect and writes its fire budget and
 * per-tick damage through field references. UpdateStatusEffect caps each tick and zeroes spirit
 * damage before the base Burning logic runs. Errors are logged once and turn into false results.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>
/// A detached burn lifecycle. Exact breath fire writes direct health damage; retaining the
/// victim's own Burning instance would compromise unrelated fire.
/// </summary>
internal sealed class BalrogBreathBurn : SE_Burning
{
    internal const string DefinitionName = "Beyond_BalrogBreathBurn";
    internal static readonly int Hash = DefinitionName.GetStableHashCode();
    internal static readonly int NativeHash = "Burning".GetStableHashCode();
    private static BalrogBreathBurn _definition;
    private static ObjectDB _database;
    private static SEMan _liveOwner;
    private static bool _warned;
    private static AccessTools.FieldRef<SE_Burning, float> _left;
    private static AccessTools.FieldRef<SE_Burning, float> _perTick;
    private static AccessTools.FieldRef<SE_Burning, float> _spiritLeft;
    private static AccessTools.FieldRef<SE_Burning, float> _spiritTick;

    /// <summary>
    /// Captures native Burning fields before any Beyond exact fire instance can use
    /// them. A native requirement change is a one-way feature refusal.
    /// </summary>
    internal static bool Prepare()
    {
        if (!Beyond.Plugin.Integration.BalrogBurnCompatibility.Ready) return false;
        try
        {
            // The cached clone is reused only while the same ObjectDB instance is alive.
            if (_definition && _database == ObjectDB.instance) return true;
            if (_definition) ClearWorld();
            // If ClearWorld could not remove a live instance, it leaves _definition set, and
            // preparation is refused.
            if (_definition || !ObjectDB.instance) return false;
            StatusEffect source = ObjectDB.instance.GetStatusEffect(NativeHash);
            // The source must be an exact, unattached SE_Burning with a finite ttl in (0, 600] and
            // a finite positive damage interval. Otherwise the throw is caught below, logged, and
            // Prepare returns false.
            if (!source || source.GetType() != typeof(SE_Burning) ||
                source.m_character || !Finite(source.m_ttl) ||
                source.m_ttl <= 0f || source.m_ttl > 600f ||
                !Finite(((SE_Burning)source).m_damageInterval) ||
                ((SE_Burning)source).m_damageInterval <= 0f)
                throw new NotSupportedException(
                    "The pristine native Burning definition is unavailable or unsupported.");
            // These resolve non-public fields by name, and a missing field throws into the same
            // catch.
            _left = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
            _perTick = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamagePerHit");
            _spiritLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
            _spiritTick = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamagePerHit");
            BalrogBreathBurn clone = ScriptableObject.CreateInstance<BalrogBreathBurn>();
            try
            {
                Type[] types = { typeof(StatusEffect), typeof(SE_Burning) };
                // DeclaredOnly copies only the public instance fields declared on these two
                // classes. The victim reference is skipped so the clone stays unattached.
                foreach (Type type in types)
                    foreach (FieldInfo field in type.GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (field.Name != "m_character")
                            field.SetValue(clone, field.GetValue(source));
                clone.name = DefinitionName;
                clone.m_character = null;
                // For example, a native ttl of 5 gives the clone a ttl of 10.
                clone.m_ttl = source.m_ttl * 2f;
                clone.m_tooltip = L.Text(
                    "Health recovery reduced by 50% while burning from the Balrog.");
                // Confirms that the clone's name hashes to Hash, which every lookup of this effect
                // depends on.
                if (clone.NameHash() != Hash)
                    throw new InvalidOperationException(
                        "Burn definition identity was not fresh.");
                _database = ObjectDB.instance;
                _definition = clone;
                return true;
            }
            catch
            {
                // Destroys the half-built clone so no partial definition stays cached.
                UnityEngine.Object.Destroy(clone);
                throw;
            }
        }
        catch (Exception error)
        {
            Warn(error);
            return false;
        }
    }

    /// <summary>
    /// Detaches one exact hit from the victim's own fire. Native timing
    /// remains inside vanilla Burning.
    /// </summary>
    internal static bool TryAdd(Character victim, float fire, short variant)
    {
        bool started = false;
        try
        {
            // Rejects a non-owned victim, NaN, infinite or negative fire, or a failed Prepare.
            // Zero fire then succeeds without adding anything.
            if (!Owned(victim) || !Finite(fire) || fire < 0f || !Prepare()) return false;
            if (fire == 0f) return true;
            SEMan sem = victim.GetSEMan();
            StatusEffect current = sem.GetStatusEffect(Hash);
            // An effect that shares this hash but is not this clone is left alone, and the call
            // refuses.
            if (current && !IsOurs(current)) return false;
            BalrogBreathBurn burn = current as BalrogBreathBurn;
            // From here on, an exception still returns true through the catch, because the effect
            // may already be attached.
            started = true;
            _liveOwner = sem;
            if (!burn)
                burn = sem.AddStatusEffect(_definition, false, 0, 0f, variant) as BalrogBreathBurn;
            // Native authority may veto. Never convert that into exact-hit failure.
            if (!burn) return true;
            // TryDose combines the existing budget with the new fire over ttl and damage interval
            // to give the new budget and per-tick damage. A rejected dose throws.
            if (!Beyond.Core.BalrogBurnRules.TryDose(
                _left(burn), fire, burn.m_ttl, burn.m_damageInterval,
                out float left, out float tick))
                throw new InvalidOperationException("The isolated burn budget is invalid.");
            // An instance with no existing budget whose tick would be below 0.2 is removed instead
            // of kept.
            if (_left(burn) == 0f && tick < .2f)
            {
                sem.RemoveStatusEffect(Hash);
                return true;
            }
            _left(burn) = left;
            _perTick(burn) = tick;
            // Spirit damage is zeroed so this effect only deals fire.
            _spiritLeft(burn) = 0f;
            _spiritTick(burn) = 0f;
            // Restarts the duration, so each accepted dose refreshes the full ttl.
            burn.ResetTime();
            return true;
        }
        catch (Exception error)
        {
            Warn(error);
            return started;
        }
    }

    public override bool CanAdd(Character character)
    {
        return Owned(character);
    }
    public override bool IsDone()
    {
        return !Owned(m_character) || base.IsDone();
    }
    public override void UpdateStatusEffect(float dt)
    {
        if (!Owned(m_character) || !Finite(dt) || dt < 0f ||
            _left is null || _perTick is null)
        {
            // Terminal decay is the only safety authority for corrupt timing.
            // Never clear residual budget: that would let an exact cast add more.
            m_time = m_ttl + 1;
            return;
        }
        // The tick is capped against the remaining budget before base Burning deals damage.
        _perTick(this) = Beyond.Core.BalrogBurnRules.CappedTick(_left(this), _perTick(this));
        _spiritLeft(this) = 0f; _spiritTick(this) = 0f;
        base.UpdateStatusEffect(dt);
    }
    internal static bool IsOurs(StatusEffect effect)
    {
        // Type, name and name hash must all match, so a foreign effect with the same hash is never
        // treated as this one.
        return effect is BalrogBreathBurn && effect.name == DefinitionName &&
            effect.NameHash() == Hash;
    }
    internal static bool Owned(Character character)
    {
        // Only the local player counts, and only while alive with positive health and owning a
        // valid ZNetView.
        if (character is not Player player || player != Player.m_localPlayer ||
            player.IsDead() || player.GetHealth() <= 0f)
            return false;
        ZNetView view = player.GetComponent<ZNetView>();
        return view && view.IsValid() && view.IsOwner();
    }
    internal static BalrogBreathBurn Current(SEMan sem)
    {
        // Returns null unless sem belongs to the owned local player and holds this clone.
        return Player.m_localPlayer is { } player && Owned(player) &&
            ReferenceEquals(player.GetSEMan(), sem) &&
            sem.GetStatusEffect(Hash) is BalrogBreathBurn burn && IsOurs(burn)
                ? burn : null;
    }
    internal static bool HasBudget(BalrogBreathBurn burn)
    {
        // False before a successful Prepare, since the field reference is still null.
        return _left is not null && _left(burn) > 0f && Finite(_left(burn));
    }
    internal static bool HasRecoveryPenalty(Character victim)
    {
        if (!Owned(victim)) return false;
        SEMan sem = victim.GetSEMan();
        BalrogBreathBurn burn = Current(sem);
        // The penalty applies while this burn's RecoveryActive holds for its budget, ttl and
        // elapsed duration, or when BalrogFireBurn reports one for the same SEMan.
        return (burn != null && _left is not null &&
            Beyond.Core.BalrogBurnRules.RecoveryActive(_left(burn), burn.m_ttl, burn.GetDuration())) ||
            BalrogFireBurn.HasRecoveryPenalty(sem);
    }
    internal static float Budget(BalrogBreathBurn burn)
    {
        // Requires a prior successful Prepare, since _left is otherwise null.
        return _left(burn);
    }
    internal static void Rebudget(BalrogBreathBurn burn)
    {
        // Spreads the current budget over the remaining schedule, and a failed spread sets the
        // tick to 0.
        _perTick(burn) = Beyond.Core.BalrogBurnRules.TrySpread(
            _left(burn), burn.m_ttl, burn.m_damageInterval, out float tick)
            ? tick
            : 0f;
    }
    internal static void ClearWorld()
    {
        try
        {
            // Only the SEMan last written by TryAdd is checked, and only this clone is removed
            // from it.
            if (_liveOwner is { } owner && owner.GetStatusEffect(Hash) is BalrogBreathBurn current &&
                IsOurs(current))
            {
                owner.RemoveStatusEffect(Hash);
                // Never abandon the only detached handler to a failing engine RPC.
                // Ownership and cached state remain until the capture is proven gone.
                if (owner.GetStatusEffect(Hash))
                    return;
            }
            _liveOwner = null;
            if (_definition) UnityEngine.Object.Destroy(_definition);
            _definition = null;
            _database = null;
        }
        catch (Exception error) { Warn(error); }
    }
    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
    private static void Warn(Exception error)
    {
        // Only the first failure is logged, and later ones are silent.
        if (_warned) return;
        _warned = true;
        Debug.LogWarning("Beyond isolated Balrog breath burn unavailable: " +
            error.GetBaseException().Message + " Native fire remains the fallback before attachment.");
    }
}
