/*
 * Builds the list of unique items a Rift drop may offer. Each candidate from
 * GenericUniquePool.Discover is checked against its item prefab and its unique definition, and is
 * kept only if every line it would roll can resolve; duplicates are merged by id. Reference pools
 * from the non-public UniqueItems.RefPool are cached in a dictionary that All creates and passes
 * down through Eligible, Ready and ReadyLeaf, so each Ref string is fetched at most once per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class RiftUniquePools
    {
        /// <summary>
        /// Resolved when the class is first used. If the method is absent, the throw surfaces as a
        /// type-initialization failure on first access, before All can run.
        /// </summary>
        private static readonly MethodInfo RefPool = typeof(UniqueItems)
            .GetMethod("RefPool", BindingFlags.NonPublic | BindingFlags.Static, null,
                new Type[]{typeof(string)}, null)
            ?? throw new MissingMethodException("PoV UniqueItems.RefPool(string)");

        internal static List<LootCatalog.EntryDef> All(LootDrops.Context context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // CheckApi runs before the loot gates, so a changed RefPool signature fails even when
            // loot is disabled.
            CheckApi();
            LootCatalog.Ensure();
            // A disabled loot system, a no-gear context or a source that may not drop the unique
            // group yields an empty list, not null.
            if (LootSystem.Disabled || context.NoGear
                || !LootSystem.Allows(LootSystem.Group.Unique, context.Source))
                return new List<LootCatalog.EntryDef>();
            var selected = new Dictionary<string, LootCatalog.EntryDef>(StringComparer.Ordinal);
            var refs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            Action<LootCatalog.EntryDef> add = entry =>
            {
                // When an id repeats, the entry with the higher weight wins; on equal weight the
                // first one seen stays. Stacks are forced to 1..1.
                if (entry == null || string.IsNullOrEmpty(entry.Id) || !Positive(entry.Weight)
                    || !Eligible(entry.Id, refs)) return;
                LootCatalog.EntryDef old;
                if (!selected.TryGetValue(entry.Id, out old) || entry.Weight > old.Weight)
                    selected[entry.Id] = new LootCatalog.EntryDef
                    { Id = entry.Id, Weight = entry.Weight, StackMin = 1, StackMax = 1 };
            };
            foreach (GenericUniqueCandidate candidate in GenericUniquePool.Discover())
                add(new LootCatalog.EntryDef
                {
                    Id = candidate.Id,
                    Weight = candidate.Weight,
                    StackMin = 1,
                    StackMax = 1
                });
            // The ordinal sort by id makes the result independent of dictionary and discovery
            // order.
            return selected.Values.OrderBy(entry => entry.Id, StringComparer.Ordinal).ToList();
        }

        private static void CheckApi()
        {
            // Guards the cast and the null-target Invoke in ReadyLeaf, which need a static,
            // non-generic method returning List<string>.
            if (RefPool.ReturnType != typeof(List<string>) || !RefPool.IsStatic || RefPool.ContainsGenericParameters)
                throw new InvalidOperationException("Unsupported PoV unique passive-target API.");
        }

        private static bool Eligible(string id, Dictionary<string, List<string>> refs)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(id);
            ItemDrop item = prefab?.GetComponent<ItemDrop>();
            // An id with no ItemDrop prefab or shared data, with no unique affix, or for which
            // LootAffixes.Rolled_ is true is never offered.
            if (item?.m_itemData?.m_shared == null || !LootAffixes.HasUnique(id)
                || LootAffixes.Rolled_(item.m_itemData)) return false;
            // Three definition sources are tried in order, and the first that knows the id
            // decides. An id found in none of them falls to the native custom format check.
            if (UniqueGear.Find(id) != null) return NativeUniqueRewards.GearReady(id);
            UniqueItems.Def d = UniqueItems.Find(id);
            if (d != null)
            {
                if (d.Lines.Count == 0) return false;
                foreach (UniqueItems.Line line in d.Lines)
                    if (!Ready(line, refs)) return false;
                return true;
            }
            return NativeCustomUniqueFormat.Ready(id);
        }

        private static bool Ready(UniqueItems.Line line, Dictionary<string, List<string>> refs)
        {
            if (line == null) return false;
            // A OneOf line is ready only when it has at least one positively weighted option and
            // every such option is a plain leaf that passes ReadyLeaf. Deeper nesting fails, while
            // null and zero-weight options are ignored.
            if (line.OneOf.Count == 0) return ReadyLeaf(line, refs);
            IEnumerable<UniqueItems.Line> options = line.OneOf.Where(
                option => option != null && Positive(option.Weight));
            UniqueItems.Line[] selected = options.ToArray();
            if (selected.Length == 0) return false;
            foreach (UniqueItems.Line option in selected)
                if (option.OneOf.Count != 0 || !ReadyLeaf(option, refs)) return false;
            return true;
        }

        private static bool ReadyLeaf(UniqueItems.Line line, Dictionary<string, List<string>> refs)
        {
            // Count must be 1 to 10 and the affix must exist. A declared range must be finite with
            // Max not below Min; Min equal to Max passes.
            if (line.Count < 1 || line.Count > 10
                || LootAffixes.Find(line.Affix) == null
                || (line.HasRange && (!Finite(line.Min) || !Finite(line.Max) || line.Max < line.Min)))
                return false;
            List<string> pool = null;
            if (!string.IsNullOrEmpty(line.Ref))
            {
                if (!refs.TryGetValue(line.Ref, out pool))
                {
                    // A null result aborts the whole All call, not just this candidate.
                    pool = (List<string>)RefPool.Invoke(null, new object[]{line.Ref});
                    if (pool == null) throw new InvalidOperationException("PoV unique passive-target lookup returned no result.");
                    refs[line.Ref] = pool;
                }
                // Without an explicit Pool, a Distinct line draws its Count targets from the ref
                // pool, so Count 3 with only 2 targets fails.
                if (pool.Count == 0 || (line.Pool.Count == 0 && line.Distinct && pool.Count < line.Count))
                    return false;
            }
            if (line.Pool.Count > 0)
            {
                // Every pool entry must be well formed, even zero-weight ones. Only positive
                // weights count toward the Distinct minimum, so Count 2 with weights 0 and 1
                // fails.
                if (line.Pool.Any(p => p == null || !Finite(p.Weight) || p.Weight < 0
                    || !Finite(p.Min) || !Finite(p.Max) || p.Max < p.Min)) return false;
                UniqueItems.PoolEntry[] positive = line.Pool.Where(p => Positive(p.Weight)).ToArray();
                if (positive.Length == 0 || (line.Distinct && positive.Length < line.Count)) return false;
            }
            return true;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Positive(float value) { return Finite(value) && value > 0f; }
    }
}
