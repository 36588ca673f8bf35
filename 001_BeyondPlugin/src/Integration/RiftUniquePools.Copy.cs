/*
 * Builds the sorted, deduplicated list of unique-item loot entries for one drop context, returning
 * an empty list when loot is disabled, gear is suppressed or the source may not drop uniques.
 * Candidates from GenericUniquePool.Discover go through a local Add filter that drops bad weights
 * and ineligible ids, keeps the heaviest weight per id and fixes the stack size to one. Eligible
 * picks one of three readiness checks, depending on which catalog knows the id. Legendary lines
 * are checked leaf by leaf, and each passive-target reference is resolved through the reflected
 * RefPool method at most once per call, then cached in a dictionary shared by all lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree;
using PassiveTree.Loot;
using U = PassiveTree.Loot.UniqueItems;

namespace Beyond.Plugin.Integration
{
    /// <summary>Builds the Rift unique loot pool from PoV's unique items. The reflected
    /// passive-target API must still match; otherwise building the pool fails.</summary>
    internal static class RiftUniquePools
    {
        /// <summary>
        /// Resolved during static initialization, so a missing method surfaces as a
        /// TypeInitializationException on first use of this class, not as a false result.
        /// </summary>
        private static readonly MethodInfo RefPool =
            typeof(U).GetMethod("RefPool", BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(string) }, null) ?? throw new MissingMethodException("PoV UniqueItems.RefPool(string)");

        internal static List<LootCatalog.EntryDef> All(LootDrops.Context context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Runs before the disabled and source checks, so an API mismatch throws even when the
            // result would have been empty.
            CheckApi();
            LootCatalog.Ensure();
            if (LootSystem.Disabled || context.NoGear
                || !LootSystem.Allows(LootSystem.Group.UNIQUE, context.Source))
                return new List<LootCatalog.EntryDef>();

            var selected = new Dictionary<string, LootCatalog.EntryDef>(StringComparer.Ordinal);
            // Per-call cache of Ref name to passive-target list, filled lazily by ReadyLeaf.
            var refs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            void Add(LootCatalog.EntryDef entry)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Id) || !Positive(entry.Weight)
                    || !Eligible(entry.Id, refs)) return;
                // Keeps the heaviest weight seen for an id: weights 2 then 5 keep 5, weights 5
                // then 2 keep 5, and equal weights keep the first entry.
                if (!selected.TryGetValue(entry.Id, out var held) || entry.Weight > held.Weight)
                    selected[entry.Id] = new LootCatalog.EntryDef {
                        Id = entry.Id, Weight = entry.Weight, StackMin = 1, StackMax = 1
                    };
            }

            foreach (var candidate in GenericUniquePool.Discover())
                Add(new LootCatalog.EntryDef
                {
                    Id = candidate.Id,
                    Weight = candidate.Weight,
                    StackMin = 1,
                    StackMax = 1
                });

            // Ordinal sorting makes the result order independent of discovery order and dictionary
            // order.
            return selected.Values.OrderBy(entry => entry.Id, StringComparer.Ordinal).ToList();
        }

        private static void CheckApi()
        {
            // ReadyLeaf casts the invoke result straight to List<string>, so the return type must
            // match exactly.
            if (RefPool.ReturnType != typeof(List<string>) || !RefPool.IsStatic || RefPool.ContainsGenericParameters)
                throw new InvalidOperationException("Unsupported PoV unique passive-target API.");
        }

        private static bool Eligible(string id, Dictionary<string, List<string>> refs)
        {
            // Fails when ObjectDB is not loaded, the prefab is missing or it lacks an ItemDrop
            // with shared data; the item must also have unique affixes and must not already be
            // rolled.
            var item = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            if (item?.m_itemData?.m_shared == null || !PassiveTree.LootAffixes.HasUnique(id)
                || PassiveTree.LootAffixes.Rolled_(item.m_itemData))
                return false;

            // UniqueGear is checked first, so an id known to both catalogs uses the gear readiness
            // rule.
            if (UniqueGear.Find(id) != null)
                return NativeUniqueRewards.GearReady(id);
            var legendary = U.Find(id);
            if (legendary != null)
            {
                // A legendary with no lines is rejected, and every line must pass.
                if (legendary.Lines.Count == 0) return false;
                foreach (var line in legendary.Lines)
                    if (!Ready(line, refs)) return false;
                return true;
            }
            return NativeCustomUniqueFormat.Ready(id);
        }

        private static bool Ready(U.Line line, Dictionary<string, List<string>> refs)
        {
            if (line == null) return false;
            if (line.OneOf.Count == 0) return ReadyLeaf(line, refs);
            // Options with non-positive or non-finite weight are ignored, but at least one must
            // remain. For [weight 0 nested, weight 1 leaf] the nested option is dropped and only
            // the leaf is checked.
            var options = line.OneOf.Where(option => option != null && Positive(option.Weight)).ToArray();
            if (options.Length == 0) return false;
            // Only one level of OneOf is accepted: any surviving option that has its own OneOf
            // rejects the whole line.
            foreach (var option in options)
                if (option.OneOf.Count != 0 || !ReadyLeaf(option, refs)) return false;
            return true;
        }

        private static bool ReadyLeaf(U.Line line, Dictionary<string, List<string>> refs)
        {
            // Count must be within 1 to 10, the affix must exist, and a declared range must be
            // finite with Max not below Min.
            if (line.Count < 1 || line.Count > 10 || PassiveTree.LootAffixes.Find(line.Affix) == null
                || (line.HasRange && (!Finite(line.Min) || !Finite(line.Max) || line.Max < line.Min)))
                return false;
            List<string> source = null;
            if (!string.IsNullOrEmpty(line.Ref))
            {
                if (!refs.TryGetValue(line.Ref, out source))
                {
                    // A null lookup result throws rather than returning false, which aborts the
                    // whole All call.
                    source = (List<string>)RefPool.Invoke(null, new object[] { line.Ref })
                        ?? throw new InvalidOperationException("PoV unique passive-target lookup returned no result.");
                    refs[line.Ref] = source;
                }
                // && binds tighter than ||, so this rejects an empty source, or a distinct draw
                // with no explicit pool when the source is too small: Count 3 from 2 targets
                // fails.
                if (source.Count == 0 || line.Pool.Count == 0 && line.Distinct && source.Count < line.Count)
                    return false;
            }
            if (line.Pool.Count > 0)
            {
                // One malformed pool entry rejects the line; zero weight is allowed here but is
                // not counted as eligible below.
                if (line.Pool.Any(p => p == null || !Finite(p.Weight) || p.Weight < 0 || !Finite(p.Min)
                        || !Finite(p.Max) || p.Max < p.Min))
                    return false;
                var eligible = line.Pool.Where(p => Positive(p.Weight)).ToArray();
                // A distinct draw needs at least Count positive-weight entries.
                if (eligible.Length == 0 || (line.Distinct && eligible.Length < line.Count)) return false;
            }
            return true;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// NaN fails Finite, so it is never positive.
        /// </summary>
        private static bool Positive(float value) => Finite(value) && value > 0;
    }
}
