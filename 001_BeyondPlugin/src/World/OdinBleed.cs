/*
 * Adds a damage-over-time bleed that a creature whose OdinAgent actor is the Valkyrie inflicts
 * when its slash damage actually lowers a target's health. A Harmony patch on
 * Character.ApplyDamage records the target's health and a damage budget before the call. After the
 * call, on the peer that owns the target, it finds or adds the effect and calls Wound. Wound
 * refreshes the damage still owed and spreads it over six ticks, one per second.
 * UpdateStatusEffect pays each tick as an unblockable slash hit, and ends the bleed early once the
 * attacker's parent record reports a yield. Register must run before the game receives the effect,
 * and Dispose clears the shared template so a later Register rebuilds it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>A retained gash: it keeps the exact stable name, icon, and slash-only rule.</summary>
internal sealed class OdinBleed : StatusEffect
{
    /// <summary>
    /// The Postfix finds an existing bleed by this name's stable hash, so it has to match the
    /// template name set in Template.
    /// </summary>
    private const string EffectName = "Beyond_SigrunBleed";
    /// <summary>
    /// Built lazily by Template and shared between registration and every AddStatusEffect call.
    /// </summary>
    private static OdinBleed _template;
    private static bool _registered;
    /// <summary>
    /// _remaining is the damage still owed, _tick is each tick's share, _left is the ticks still to
    /// run, and _due is the Time.timeAsDouble of the next tick.
    /// </summary>
    private float _remaining;
    private float _tick;
    private int _left;
    private double _due;
    private ZDOID _attacker;
    private ZDOID _parent;

    internal static void Dispose()
    {
        if (_template != null) UnityEngine.Object.Destroy(_template);
        _template = null;
        _registered = false;
    }

    /// <summary>Idempotent fresh-process registration before the host receives this effect.</summary>
    internal static void Register()
    {
        // Calls after a success do nothing. A failed AddStatusEffect throws and leaves _registered
        // false, so a later call tries again.
        if (_registered) return;
        if (!Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(Template(), false)))
            throw new InvalidOperationException("Sigrún's bleed could not be registered.");
        _registered = true;
    }

    private static OdinBleed Template()
    {
        if (_template != null) return _template;
        var template = ScriptableObject.CreateInstance<OdinBleed>();
        template.name = EffectName;
        template.m_name = "Sigrún's Bleed";
        template.m_ttl = 6.25f;
        template.m_tooltip = "Bleeding from Sigrún's talons. Slash damage over six seconds.";
        // If neither lookup gives an item with icons, m_icon stays unset.
        var cap = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Bloodbag")
            : Jotunn.Managers.PrefabManager.Instance.GetPrefab("Bloodbag");
        var drop = cap == null ? null : cap.GetComponent<ItemDrop>();
        if (drop != null && drop.m_itemData.m_shared.m_icons.Length != 0)
            template.m_icon = drop.m_itemData.m_shared.m_icons[0];
        _template = template;
        return template;
    }

    private void Wound(float budget, Character attacker)
    {
        // Merges the unpaid remainder with the new budget through the rule helper, then restarts
        // six ticks. For example, a refreshed total of 12 gives _tick 2.
        _remaining = Core.OdinBleedRules.Refresh(_remaining, budget);
        _left = 6;
        _tick = _remaining / _left;
        _due = Time.timeAsDouble + 1d;
        _attacker = attacker.GetZDOID();
        // The attacker must carry an OdinAgent. The parent id read here is what UpdateStatusEffect
        // polls for a yield.
        _parent = attacker.GetComponent<OdinAgent>().Data.GetZDOID("mellarel.beyond.odin.parent");
        // Restarting the timer gives each refresh a fresh 6.25 s lifetime, just over six
        // one-second ticks.
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (_parent != ZDOID.None &&
            ZDOMan.instance.GetZDO(_parent)?.GetLong("mellarel.beyond.odin.yield", 0L) > 0L)
        {
            // Pushing m_time past m_ttl makes the base effect treat the bleed as expired.
            m_time = m_ttl + 1f;
            return;
        }
        if (_left <= 0 || m_character.IsDead() || m_character.GetHealth() <= 0f) return;
        var now = Time.timeAsDouble;
        if (now < _due) return;
        // A tick that comes more than 0.25 s late still uses up a tick and its share of damage but
        // deals nothing. With _due 10.0, a tick at 10.2 deals damage and one at 10.4 does not.
        var owner = now - _due <= 0.25;
        // A suspended owner must never be charged one old schedule per missed second.
        _due = now + 1d;
        --_left;
        // Min stops the last tick from drawing more than what remains.
        var amount = Math.Min(_remaining, _tick);
        _remaining -= amount;
        if (!owner || amount <= 0f) return;
        // The hit is marked not dodgeable, so the Prefix below returns early on it and bleed ticks
        // never start another bleed.
        var hit = new HitData
        {
            m_point = m_character.GetCenterPoint(), m_attacker = _attacker,
            m_hitType = HitData.HitType.EnemyHit, m_blockable = false, m_dodgeable = false,
            m_staggerMultiplier = 0f
        };
        hit.m_damage.m_slash = amount;
        m_character.ApplyDamage(hit, true, false);
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class SuccessfulSlash
    {
        /// <summary>
        /// __state stays at budget 0 unless the hit is dodgeable, deals slash damage and comes from
        /// a valid Valkyrie agent.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit,
            out (float health, float budget) __state)
        {
            __state = default;
            if (!hit.m_dodgeable || hit.m_damage.m_slash <= 0f) return;
            var attacker = hit.GetAttacker()?.GetComponent<OdinAgent>();
            __state = (__instance.GetHealth(),
                attacker != null && attacker.Valid && attacker.Actor == Core.OdinActor.Valkyrie &&
                hit.m_dodgeable && hit.m_damage.m_slash > 0f
                    ? Core.OdinBleedRules.Budget(hit.m_damage.m_slash) : 0f);
        }

        private static void Postfix(Character __instance, HitData hit,
            (float health, float budget) __state)
        {
            // Wounds only when the hit actually lowered health and the target is still alive.
            if (__state.budget <= 0f || __instance.GetHealth() >= __state.health ||
                __instance.GetHealth() <= 0f || __instance.IsDead()) return;
            var view = __instance.GetComponent<ZNetView>();
            var attacker = hit.GetAttacker();
            if (view == null || !view.IsValid() || !view.IsOwner() || attacker == null) return;
            var manager = __instance.GetSEMan();
            // Reuses a bleed that is already running, so a new slash refreshes it rather than
            // adding a second one.
            var effect = manager.GetStatusEffect(EffectName.GetStableHashCode()) as OdinBleed
                ?? manager.AddStatusEffect(Template(), false) as OdinBleed;
            effect?.Wound(__state.budget, attacker);
        }
    }
}
