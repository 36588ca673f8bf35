/*
 * Gathers weighted unique-item candidates from four sources and passes the whole list to
 * GenericUniquePoolRules.Select, which produces the result. The sources are the catalog's Uniques
 * list, entries of loot tables that can drop, jewel kinds, and unique belt kinds.
 * LootCatalog.Ensure runs before any catalog list is read. Each candidate goes through Add, which
 * drops bad ids and weights and records whether NativeUniqueRewards.ReadyForGeneric accepts the
 * id. Ids can repeat across Uniques and tables; this method does not merge them.
 */
namespace Beyond.Plugin.Integration
{
    using System.Collections.Generic;
    using Beyond.Core;
    using PassiveTree;
    using PassiveTree.Loot;

    internal static class GenericUniquePool
    {
        internal static IReadOnlyList<GenericUniqueCandidate> Discover()
        {
            LootCatalog.Ensure();
            var candidates = new List<GenericUniqueCandidate>();
            foreach (LootCatalog.EntryDef unique in LootCatalog.Uniques)
            {
                if (unique != null)
                {
                    Add(unique.Id, unique.Weight, candidates);
                }
            }

            foreach (LootCatalog.TableDef table in LootCatalog.Tables)
            {
                // A table whose Chance or Attempts is NaN, infinite, or at most zero contributes
                // none of its entries; for example, Chance 0 skips the whole table.
                if (table == null ||
                    !float.IsFinite(table.Chance) || table.Chance <= 0f ||
                    !float.IsFinite(table.Attempts) || table.Attempts <= 0f)
                {
                    continue;
                }

                foreach (LootCatalog.EntryDef entry in table.Entries)
                {
                    if (entry != null)
                    {
                        Add(entry.Id, entry.Weight, candidates);
                    }
                }
            }

            foreach (Jewels.Kind jewel in Jewels.All)
            {
                // Only the Uniques list is checked for a matching id, so a jewel that also appears
                // in a table entry is added again.
                if (!LootCatalog.Uniques.Exists(entry => entry != null && entry.Id == jewel.Id))
                {
                    Add(jewel.Id, jewel.GlobalWeight, candidates);
                }
            }

            foreach (Belts.Kind belt in Belts.All)
            {
                // Belts also need the Unique flag.
                if (belt.Unique && !LootCatalog.Uniques.Exists(entry => entry != null && entry.Id == belt.Id))
                {
                    Add(belt.Id, belt.GlobalWeight, candidates);
                }
            }

            return GenericUniquePoolRules.Select(candidates);
        }

        private static void Add(string id, float weight, List<GenericUniqueCandidate> candidates)
        {
            // Drops null or empty ids and weights that are NaN, infinite, zero or negative.
            if (string.IsNullOrEmpty(id) || !float.IsFinite(weight) || weight <= 0f)
            {
                return;
            }

            candidates.Add(new GenericUniqueCandidate(id, weight, NativeUniqueRewards.ReadyForGeneric(id)));
        }
    }
}
