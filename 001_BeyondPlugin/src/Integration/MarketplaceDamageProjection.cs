using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Projects a listed weapon's damage per damage word (the DamageVector order: damage, blunt,
/// slash, pierce, chop, pickaxe, fire, frost, lightning, poison, spirit) before character
/// effects. The base is the native damage plus the per-level growth for each quality step above
/// the first; unless the vectors are frozen by an ascension, the item's rolled base multipliers
/// scale them. Modifiers, whose forms are PoV's modifier forms, then apply to the words in their
/// mask: Added adds flat damage, Inc adds an increase fraction and More multiplies by one plus its
/// value. Any other form, or a result that is not finite, leaves the projection unavailable
/// rather than guessing.
/// </summary>
internal static class MarketplaceDamageProjection
{
    internal const int Words = 11;

    internal readonly struct Modifier
    {
        internal readonly int Form;
        internal readonly int Mask;
        internal readonly float Value;

        internal Modifier(int form, int mask, float value)
        {
            Form = form; Mask = mask; Value = value;
        }
    }

    internal sealed class Result
    {
        private readonly float[] _values;

        internal Result(float[] values)
        {
            _values = values;
            float total = 0;
            foreach (float value in values) total += value;
            Total = total;
        }

        internal float Total { get; }

        internal float this[int word] => word >= 0 && word < _values.Length ? _values[word] : 0f;
    }

    internal static bool TryCalculate(float[] damage, float[] growth, int quality, float baseDamage, float baseGrowth,
        bool frozen, IReadOnlyList<Modifier> modifiers, out Result result)
    {
        result = null;
        if (damage == null || growth == null || damage.Length != Words || growth.Length != Words || modifiers == null
            || !float.IsFinite(baseDamage) || !float.IsFinite(baseGrowth) || baseDamage < 0 || baseGrowth < 0)
            return false;
        int steps = Math.Max(0, quality - 1);
        var values = new float[Words];
        var increased = new float[Words];
        var added = new float[Words];
        var more = new float[Words];
        for (int word = 0; word < Words; word++)
        {
            if (!float.IsFinite(damage[word]) || !float.IsFinite(growth[word])) return false;
            values[word] = frozen
                ? damage[word] + growth[word] * steps
                : damage[word] * baseDamage + growth[word] * baseGrowth * steps;
            more[word] = 1f;
        }
        foreach (Modifier modifier in modifiers)
        {
            if (!float.IsFinite(modifier.Value) || modifier.Mask < 0 || modifier.Mask >= 1 << Words) return false;
            for (int word = 0; word < Words; word++)
            {
                if ((modifier.Mask & (1 << word)) == 0) continue;
                if (modifier.Form == (int)PassiveTree.Form.Added) added[word] += modifier.Value;
                else if (modifier.Form == (int)PassiveTree.Form.Inc) increased[word] += modifier.Value;
                else if (modifier.Form == (int)PassiveTree.Form.More) more[word] *= 1f + modifier.Value;
                else return false;
            }
        }
        for (int word = 0; word < Words; word++)
        {
            float value = (values[word] + added[word]) * Math.Max(0f, 1f + increased[word]) * Math.Max(0f, more[word]);
            if (!float.IsFinite(value)) return false;
            values[word] = Math.Max(0f, value);
        }
        result = new Result(values);
        return true;
    }
}
