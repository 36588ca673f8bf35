using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Beyond.Plugin.Integration;

/// <summary>
/// The native status-effect calls survivor restoration relies on: reading a character's active
/// effects and removing chosen ones quietly.
/// </summary>
internal static class SurvivorStatusAccess
{
    private static bool _ready;

    internal static void Validate()
    {
        if (_ready) return;
        if (AccessTools.Method(typeof(SEMan), "GetStatusEffects", Type.EmptyTypes) == null
            || AccessTools.Method(typeof(SEMan), "RemoveStatusEffect", new[] { typeof(StatusEffect), typeof(bool) }) == null)
            throw new MissingMethodException("Unsupported native status-effect manager.");
        _ready = true;
    }

    /// <summary>Removes, without messages, every active effect the filter selects.</summary>
    internal static void Clear(SEMan effects, Func<StatusEffect, bool> remove)
    {
        Validate();
        if (effects == null) return;
        // A copy is walked, because removing changes the native list.
        foreach (StatusEffect effect in new List<StatusEffect>(effects.GetStatusEffects()))
            if (effect != null && remove(effect)) effects.RemoveStatusEffect(effect, true);
    }
}
