/*
 * Provides a stacking armour-reduction status effect for the local player. Apply checks
 * eligibility, lazily builds a single definition bound to the current ObjectDB, adds or reuses the
 * effect in the player's SEMan, refreshes its stacks through BalrogArmourBreakRules and restarts
 * its timer. EffectiveArmour is the read path that turns a raw armour value into the reduced one.
 * _liveOwner remembers the last SEMan touched, so that ClearWorld can remove the effect before
 * destroying the definition. Failures are logged once.
 */
namespace Beyond.Plugin.World;
using Beyond.Core;

using System;
using UnityEngine;

/// <summary>Native Armour-break stack on the local player, applied by Balrog
/// attacks. It only affects the local player while that player owns its
/// network view and is alive and in normal play.</summary>
internal sealed class BalrogArmourBreak : StatusEffect
{
    internal const string DefinitionName = "Beyond_BalrogArmourBreak";
    /// <summary>
    /// Lookups in SEMan use this hash, and Prepare rejects a definition whose NameHash differs from
    /// it.
    /// </summary>
    internal static readonly int Hash = DefinitionName.GetStableHashCode();
    static BalrogArmourBreak _definition;
    static ObjectDB _database;
    static SEMan _liveOwner;
    static bool _warned;
    int _stacks;

    internal static void Apply(Character victim)
    {
        if (!Eligible(victim)) return;
        try
        {
            if (!Prepare()) return;
            var seMan = victim.GetSEMan();
            var existing = seMan.GetStatusEffect(Hash);
            // A different effect under the same hash is treated as an error rather than replaced.
            if (existing != null && existing is not BalrogArmourBreak)
                throw new InvalidOperationException("Conflicting Balrog armour-break status identity.");
            _liveOwner = seMan;
            var effect = (existing as BalrogArmourBreak) ??
                         seMan.AddStatusEffect(_definition) as BalrogArmourBreak;
            if (effect == null) return;
            // The new count is derived from the current stacks and the time elapsed on the effect.
            effect._stacks = BalrogArmourBreakRules.RefreshStacks(effect._stacks, effect.m_time);
            effect.m_name = L.Format("Armour break ×{0}", effect._stacks);
            effect.m_tooltip = L.Format(
                "Armour reduced by {0}%. New Balrog attacks, except breath, refresh all stacks for ten seconds.",
                effect._stacks * 10);
            // Restarts the effect's timer after every refresh.
            effect.ResetTime();
        }
        catch (Exception error) { Warn(error); }
    }
    internal static float EffectiveArmour(Character victim, float armour)
    {
        if (!Eligible(victim)) return armour;
        var effect = victim.GetSEMan().GetStatusEffect(Hash) as BalrogArmourBreak;
        // Foreign or absent effects leave the armour unchanged. Otherwise the rules apply the
        // stack count together with the elapsed time.
        return effect == null || !IsOurs(effect) ? armour
            : BalrogArmourBreakRules.Apply(armour, effect._stacks, effect.m_time);
    }
    public override bool CanAdd(Character character) => Eligible(character);
    public override bool IsDone() => !Eligible(m_character) || base.IsDone();
    public override void UpdateStatusEffect(float dt)
    {
        if (!Eligible(m_character) || !float.IsFinite(dt) || dt < 0f)
        {
            // Pushing the elapsed time past the ten-second lifetime makes the base class report
            // the effect as expired.
            m_time = m_ttl + 1f;
            return;
        }
        base.UpdateStatusEffect(dt);
    }
    static bool Eligible(Character character)
    {
        var player = character as Player;
        // Only the live local player in normal play qualifies, excluding god, ghost, debug-fly,
        // teleport and cutscene states.
        if (player == null || player != Player.m_localPlayer || player.IsDead() ||
            player.GetHealth() <= 0f || player.InGodMode() || player.InGhostMode() ||
            player.IsDebugFlying() || player.IsTeleporting() || player.InCutscene() ||
            CinematicsManager.IsPlaying()) return false;
        var view = player.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.IsOwner();
    }
    static bool Prepare()
    {
        // A definition is reused only while the ObjectDB it was built against is still current. A
        // replaced database triggers ClearWorld first.
        if (_definition && _database == ObjectDB.instance) return true;
        if (_definition) ClearWorld();
        // If ClearWorld kept the definition because removal failed, or no ObjectDB exists, nothing
        // is applied.
        if (_definition || ObjectDB.instance == null) return false;
        var definition = ScriptableObject.CreateInstance<BalrogArmourBreak>();
        try
        {
            definition.name = DefinitionName;
            definition.m_name = L.Text("Armour break");
            definition.m_ttl = 10f;
            definition.m_tooltip = L.Text(
                "Balrog attacks, except breath, reduce armour by 10% per stack, up to 100%, for ten seconds.");
            var armour = ObjectDB.instance.GetItemPrefab("ArmorIronChest")?
                .GetComponent<ItemDrop>();
            // The icon comes from the iron chest item's first icon, then falls back to the Burning
            // effect's icon.
            if (armour != null && armour.m_itemData.m_shared.m_icons.Length != 0)
                definition.m_icon = armour.m_itemData.m_shared.m_icons[0];
            if (!definition.m_icon)
                definition.m_icon = ObjectDB.instance.GetStatusEffect("Burning".GetStableHashCode())?.m_icon;
            if (!definition.m_icon || definition.NameHash() != Hash)
                throw new InvalidOperationException("The native Balrog armour-break HUD icon or identity is unavailable.");
            _database = ObjectDB.instance;
            _definition = definition;
            return true;
        }
        catch
        {
            // The half-built definition is destroyed before the error reaches Apply's catch, which
            // logs it.
            UnityEngine.Object.Destroy(definition);
            throw;
        }
    }
    static bool IsOurs(StatusEffect effect)
    {
        return effect is BalrogArmourBreak && effect.name == DefinitionName && effect.NameHash() == Hash;
    }
    internal static void ClearWorld()
    {
        try
        {
            if (_liveOwner != null)
            {
                var effect = _liveOwner.GetStatusEffect(Hash) as BalrogArmourBreak;
                if (effect != null && IsOurs(effect))
                {
                    _liveOwner.RemoveStatusEffect(Hash, true);
                    // If the effect is still present after removal, the method returns early and
                    // keeps the definition, so a later call can retry.
                    if (_liveOwner.GetStatusEffect(Hash) != null) return;
                }
            }
            _liveOwner = null;
            if (_definition) UnityEngine.Object.Destroy(_definition);
            _definition = null;
            _database = null;
        }
        catch (Exception error) { Warn(error); }
    }
    static void Warn(Exception error)
    {
        // The flag is static and never reset, so at most one warning is logged per session.
        if (_warned) return;
        _warned = true;
        UnityEngine.Debug.LogWarning("Beyond Balrog armour break unavailable: " +
                                     error.GetBaseException().Message);
    }
}
