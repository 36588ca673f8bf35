/*
 * Gives the Allfather a shield that takes damage before its health does, a once-per-second heal,
 * and a forced yield near low health. The shield is stored in its ZDO as a fraction. DamageScope
 * remembers which character and hit are inside ApplyDamage on the current thread. FinalDebit
 * catches the SetHealth call that follows, lets Absorb take damage out of the shield, and may
 * start the yield and set health to 10% of max. Update on the owning peer initializes the ZDO
 * values, restarts the heal schedule when ownership is gained, and heals through OdinDefenseRules.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class OdinDefenses : MonoBehaviour
{
    private const string PrefixKey = "mellarel.beyond.odin.defenses.";
    /// <summary>
    /// Set on each hit the shield absorbs: the tick of the hit and its world point.
    /// </summary>
    internal const string HitTime = PrefixKey + "hit", HitPoint = PrefixKey + "point";
    private Character _body; private ZNetView _view; private bool _wasOwner;

    private void Awake() { _body = GetComponent<Character>(); _view = GetComponent<ZNetView>(); }
    private ZDO Data => _view.GetZDO();
    private bool Valid => _view && _view.IsValid();
    internal float Maximum => _body ? Core.OdinDefenseRules.Capacity(_body.GetMaxHealth()) : 0f;
    /// <summary>
    /// Reports 0, not full capacity, until the owner has initialized the ZDO.
    /// </summary>
    internal float Current => Valid && Data.GetBool(PrefixKey + "initialized")
        ? Core.OdinDefenseRules.Remaining(_body.GetMaxHealth(), Data.GetFloat(PrefixKey + "fraction")) : 0f;

    internal void Initialize()
    {
        // Runs once per ZDO, on the owner, while the body is alive. A fraction of 1 is a full
        // shield, and the first heal comes one second later.
        if (!Valid || !_view.IsOwner() || _body.IsDead() || _body.GetHealth() <= 0f ||
            Data.GetBool(PrefixKey + "initialized")) return;
        Data.Set(PrefixKey + "fraction", 1f);
        Data.Set(PrefixKey + "initialized", true);
        Data.Set(PrefixKey + "regenAt", OdinAgent.Ticks(OdinAgent.Now + 1d));
    }

    private void Update()
    {
        if (!Valid) return;
        if (!_view.IsOwner()) { _wasOwner = false; return; }
        var agent = GetComponent<OdinAgent>();
        // Clearing _wasOwner here means the heal schedule restarts cleanly once yielding or
        // untouchability ends.
        if (agent.Yielding || agent.Untouchable) { _wasOwner = false; return; }
        Initialize();
        var now = OdinAgent.Now;
        if (!_wasOwner)
        {
            // Restart the schedule, but carry no hidden progress from its owner's previous life.
            _wasOwner = true;
            Data.Set(PrefixKey + "regenAt", OdinAgent.Ticks(now + 1d));
        }
        if (_body.IsDead() || _body.GetHealth() <= 0f) return;
        // Resume at the same cadence without making every missed boundary a catch-up tick.
        var dueSeconds = OdinAgent.Seconds(Data.GetLong(PrefixKey + "regenAt"));
        if (now < dueSeconds) return;
        Data.Set(PrefixKey + "regenAt", OdinAgent.Ticks(now + 1d));
        // A stale tick, such as one after a long pause, still moves the schedule on but heals
        // nothing.
        if (!Core.OdinDefenseRules.FreshTick(now, dueSeconds)) return;
        float heal = Core.OdinDefenseRules.HealTick(_body.GetMaxHealth(), _body.GetHealth());
        if (heal > 0f) _body.Heal(heal, false);
    }

    private float Absorb(float requestedHealth, HitData hit)
    {
        if (!Valid || !_view.IsOwner() || _body.IsDead() || _body.GetHealth() <= 0f) return requestedHealth;
        Initialize();
        // requestedHealth is the health after the hit. With health 1000 and requested 900 the
        // damage is 100, and if 40 is absorbed this returns 940.
        var originalDamage = _body.GetHealth() - requestedHealth;
        var absorbed = Core.OdinDefenseRules.Absorb(
            _body.GetMaxHealth(), Data.GetFloat(PrefixKey + "fraction"), originalDamage, out var remaining);
        if (absorbed <= 0f) return requestedHealth;
        Data.Set(PrefixKey + "fraction", remaining);
        Data.Set(HitTime, OdinAgent.Ticks(OdinAgent.Now));
        Data.Set(HitPoint, hit.m_point);
        return requestedHealth + absorbed;
    }

    /// <summary>
    /// Thread-static, so damage handled on another thread cannot see or overwrite this scope.
    /// </summary>
    [ThreadStatic] private static Character _damaged;
    [ThreadStatic] private static HitData _hit;

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class DamageScope
    {
        private static void Prefix(Character __instance, HitData hit,
            out (Character, HitData) __state)
        {
            // Saves the outer scope and restores it in the Finalizer, which runs even when
            // ApplyDamage throws, so nested damage calls unwind correctly.
            __state = (_damaged, _hit);
            _damaged = __instance; _hit = hit;
        }

        private static Exception Finalizer(Exception __exception, (Character, HitData) __state)
        {
            (_damaged, _hit) = __state; return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
    private static class FinalDebit
    {
        /// <summary>
        /// Runs last, so it sees the health value after any other prefixes have changed it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Character __instance, ref float health)
        {
            if (!ReferenceEquals(_damaged, __instance) || _hit == null) return true;
            var defenses = __instance.GetComponent<OdinDefenses>(); if (defenses == null) return true;
            var agent = __instance.GetComponent<OdinAgent>();
            // While the creature is yielding or untouchable, damage never reaches SetHealth, so
            // its health stays fixed.
            if (agent.Yielding || agent.Untouchable) return false;
            var originalHealth = health;
            health = defenses.Absorb(health, _hit);
            if (agent.Valid && Core.OdinEndingRules.ShouldYield(
                __instance.GetMaxHealth(), __instance.GetHealth(), health)) { agent.BeginYield(); health = __instance.GetMaxHealth() * 0.1f; }
            // The original SetHealth runs only if nothing changed or health still falls. With
            // health 1000, requested 900 and all 100 absorbed, the value 1000 matches neither
            // case, so SetHealth is skipped.
            return health == originalHealth || health < __instance.GetHealth();
        }
    }
}
