/*
 * Picks an entry index by weighted chance in two draws from the same Random: first a family, with
 * chance proportional to the summed weights of its entries, then one entry within that family,
 * with higher tiers boosted by rarityCurve. Returns -1 when there are no entries.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public static class RiftCurrencySelection
    {
        public readonly struct Entry
        {
            public readonly string Family;
            public readonly int Tier;
            public readonly float Weight;

            public Entry(string family, int tier, float weight)
            {
                Family = family;
                Tier = tier;
                Weight = weight;
            }
        }

        public static int Select(IReadOnlyList<Entry> entries, float rarityCurve, Random rng)
        {
            var totals = new Dictionary<string, float>();
            foreach (var entry in entries)
            {
                // The negated comparison also rejects NaN, so zero, negative, NaN and infinite
                // weights throw before any roll.
                if (!(entry.Weight > 0f) || float.IsInfinity(entry.Weight) || entry.Family == null)
                    throw new ArgumentException("Currency selection requires finite positive native weights and families.");
                totals.TryGetValue(entry.Family, out float total);
                totals[entry.Family] = total + entry.Weight;
            }
            // An empty list returns -1 before rarityCurve is validated.
            if (totals.Count == 0) return -1;
            float totalWeight = 0f;
            foreach (float total in totals.Values) totalWeight += total;
            if (float.IsInfinity(totalWeight) || float.IsNaN(rarityCurve) || float.IsInfinity(rarityCurve) || rarityCurve < 0f)
                throw new ArgumentException("Currency selection exceeded its finite native range.");
            double roll = rng.NextDouble() * totalWeight;
            string? family = null;
            // Subtracts family totals until the roll turns negative; if rounding leaves it
            // non-negative, the last family enumerated is kept.
            foreach (var entry in totals)
            {
                family = entry.Key;
                roll -= entry.Value;
                if (roll < 0d) break;
            }

            int minimum = int.MaxValue, maximum = int.MinValue;
            foreach (var entry in entries)
            {
                if (entry.Family != family) continue;
                minimum = Math.Min(minimum, entry.Tier);
                maximum = Math.Max(maximum, entry.Tier);
            }

            Func<Entry, float> weight = entry =>
            {
                // Tiers are normalised to 0..1 within the family and scale weights linearly: tiers
                // 1, 2 and 3 with rarityCurve 0.5 get factors 1, 1.5 and 2. A family with a single
                // tier keeps its raw weights.
                return entry.Weight * (1f + 2f * rarityCurve * (maximum > minimum
                    ? (float)(entry.Tier - minimum) / (maximum - minimum) : 0f));
            };

            totalWeight = 0f;
            foreach (var entry in entries) if (entry.Family == family) totalWeight += weight(entry);
            if (float.IsInfinity(totalWeight)) throw new ArgumentException("Currency tier weights exceeded their finite native range.");
            roll = rng.NextDouble() * totalWeight;
            int selected = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Family != family) continue;
                selected = i;
                roll -= weight(entries[i]);
                if (roll < 0d) return i;
            }
            // Reached only through rounding; falls back to the family's last entry.
            return selected;
        }
    }
}
