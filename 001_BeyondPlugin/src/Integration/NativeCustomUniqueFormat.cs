/*
 * Decides whether a registered unique loot definition, and an item rolled from it, have a shape
 * this code can validate. Ready checks the registration, read by reflection from LootAffixes'
 * private dictionaries, together with the item prefab. Initialized checks a concrete item whose
 * "pt.loot" rows must each pass Mechanic and Reference and re-encode to the exact stored string.
 * Every path returns false instead of throwing, and nothing is accepted if Schema finds the
 * reflected fields in a different shape.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Beyond.Plugin.Integration;

internal static class NativeCustomUniqueFormat
{
    private const int MaximumRows = 64;
    private const int MaximumPool = 256;
    private const int MaximumRaw = 65536;
    private static readonly FieldInfo Registrations = typeof(PassiveTree.LootAffixes).GetField(
        "uniques", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
    private static readonly FieldInfo Mechanics = typeof(PassiveTree.LootAffixes).GetField(
        "defs", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
    private static readonly FieldInfo Groups = typeof(PassiveTree.LootAffixes.UniqueDef).GetField(
        "Groups", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
    private static readonly FieldInfo Custom = typeof(PassiveTree.LootAffixes.UniqueDef).GetField(
        "Custom", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
    /// <summary>
    /// Evaluated once when the class initializes; if it is false, Registered, and therefore Ready
    /// and Initialized, always return false.
    /// </summary>
    private static readonly bool SupportedSchema = Schema();

    /// <summary>
    /// True when id is a valid registration outside UniqueGear and UniqueItems, and its prefab item
    /// is unstackable, not a quest item, not already rolled and has no gear envelope.
    /// </summary>
    internal static bool Ready(string id)
    {
        try
        {
            if (!Registered(id, out _))
                return false;
            ItemDrop.ItemData probe = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData;
            return probe?.m_shared != null && probe.m_shared.m_maxStackSize == 1 &&
                !probe.m_shared.m_questItem && !PassiveTree.LootAffixes.Rolled_(probe) &&
                !PassiveTree.Loot.GearEnvelope.Has(probe);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Accepts only a live single item, not the prefab's own item data, of unique rarity whose
    /// stored rows number from 1 to 64.
    /// </summary>
    internal static bool Initialized(ItemDrop.ItemData item)
    {
        try
        {
            if (item?.m_dropPrefab == null || item.m_stack != 1 ||
                PassiveTree.Rarity.Of(item) != PassiveTree.ItemRarity.Unique ||
                PassiveTree.Loot.GearEnvelope.Has(item) || !Ready(item.m_dropPrefab.name) ||
                item == item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData ||
                item.m_customData == null || !item.m_customData.TryGetValue("pt.loot", out string raw) ||
                string.IsNullOrEmpty(raw) || raw.Length > MaximumRaw || !PassiveTree.LootAffixes.Rolled_(item))
                return false;
            List<PassiveTree.LootAffixes.Rolled> rows = PassiveTree.LootAffixes.Of(item);
            if (rows.Count == 0 || rows.Count > MaximumRows)
                return false;
            foreach (PassiveTree.LootAffixes.Rolled row in rows)
            {
                if (row == null || !float.IsFinite(row.Value) || !Mechanic(row.Def) ||
                    !Reference(row.Def, row.Ref))
                    return false;
            }
            // A Custom override supplies an arbitrary body. The canonical
            // codec still proves that every stored row sequence is exact.
            return string.Equals(PassiveTree.LootAffixes.Encode(rows), raw, StringComparison.Ordinal);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Checks the unique's registration and the size limits on both dictionaries. If a Custom
    /// delegate is set, it must be a single non-generic, parameterless method declared in
    /// LootAffixes' assembly; without Custom, at least one group is required.
    /// </summary>
    private static bool Registered(string id, out PassiveTree.LootAffixes.UniqueDef registration)
    {
        registration = null;
        if (!SupportedSchema || string.IsNullOrEmpty(id) || id.Length > MaximumPool ||
            PassiveTree.Loot.UniqueGear.Find(id) != null || PassiveTree.Loot.UniqueItems.Find(id) != null ||
            !PassiveTree.LootAffixes.HasUnique(id) ||
            Registrations.GetValue(null) is not Dictionary<string, PassiveTree.LootAffixes.UniqueDef> uniques ||
            uniques.Count > 4096 ||
            Mechanics.GetValue(null) is not Dictionary<string, PassiveTree.LootAffixes.Def> mechanisms ||
            mechanisms.Count == 0 || mechanisms.Count > 4096 ||
            !uniques.TryGetValue(id, out registration) || registration == null ||
            Groups.GetValue(registration) is not List<(PassiveTree.LootAffixes.Def[] Pool, int Unique)> groups ||
            groups.Count > MaximumRows ||
            (Custom.GetValue(registration) is Func<List<PassiveTree.LootAffixes.Rolled>> custom &&
             (custom.GetInvocationList().Length != 1 || custom.Method.ContainsGenericParameters ||
              custom.Method.ReturnType != typeof(List<PassiveTree.LootAffixes.Rolled>) ||
              custom.Method.GetParameters().Length != 0 ||
              custom.Method.DeclaringType?.Assembly != typeof(PassiveTree.LootAffixes).Assembly)))
            return false;
        if (Custom.GetValue(registration) is not Func<List<PassiveTree.LootAffixes.Rolled>> &&
            groups.Count == 0)
            return false;
        int declared = 0;
        foreach ((PassiveTree.LootAffixes.Def[] pool, int unique) in groups)
        {
            // unique is how many rows a group contributes, and declared sums these across groups;
            // for example, groups of 40 and 30 reach 70 and fail the 64-row limit.
            if (pool == null || pool.Length == 0 || pool.Length > MaximumPool || unique < 1 || unique > MaximumRows ||
                        (declared += unique) > MaximumRows)
                return false;
            int reachable = 0;
            foreach (PassiveTree.LootAffixes.Def mechanic in pool)
            {
                // Pool mechanics must be the same objects that Find returns for their ids, and
                // they may not take a reference.
                if (!Mechanic(mechanic) || PassiveTree.LootAffixes.Find(mechanic.Id) != mechanic ||
                    mechanic.NodeRef || mechanic.ThemeRef || mechanic.ModRef || mechanic.PathRef)
                    return false;
                // Only positive-weight mechanics can be drawn, so a group needs at least unique of
                // them; weights 2, 0 and 1 give reachable 2, which is enough for unique 2 but not
                // for 3.
                if (mechanic.Weight > 0)
                    reachable++;
            }
            if (reachable < unique)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A mechanic is well formed when its id and tier count are within limits, its Place is a
    /// defined Slot, at most one reference flag is set, and every tier has finite bounds with Max
    /// not below Min.
    /// </summary>
    private static bool Mechanic(PassiveTree.LootAffixes.Def mechanic)
    {
        if (mechanic == null || string.IsNullOrEmpty(mechanic.Id) || mechanic.Id.Length > MaximumPool ||
            !Enum.IsDefined(typeof(PassiveTree.LootAffixes.Slot), mechanic.Place) ||
            mechanic.Tiers == null || mechanic.Tiers.Length == 0 || mechanic.Tiers.Length > MaximumPool)
            return false;
        int references = (mechanic.NodeRef ? 1 : 0) + (mechanic.ThemeRef ? 1 : 0) +
                (mechanic.ModRef ? 1 : 0) + (mechanic.PathRef ? 1 : 0);
        if (references > 1)
            return false;
        foreach (PassiveTree.LootAffixes.Tier tier in mechanic.Tiers)
            if (tier == null || !float.IsFinite(tier.Min) || !float.IsFinite(tier.Max) || tier.Max < tier.Min)
                return false;
        return true;
    }

    /// <summary>
    /// An empty reference is valid only for a mechanic without a reference flag. Otherwise the flag
    /// picks the check: a node key, a path, or a node category. The remaining flag needs a Stat
    /// name, an optional Form and optional comma-separated Subject names, separated by '|'.
    /// </summary>
    private static bool Reference(PassiveTree.LootAffixes.Def mechanic, string reference)
    {
        bool referenced = mechanic.NodeRef || mechanic.ThemeRef || mechanic.ModRef || mechanic.PathRef;
        if (string.IsNullOrEmpty(reference))
            return !referenced;
        if (!referenced || reference.Length > 2048 ||
            reference.IndexOf(';') >= 0 || reference.IndexOf('@') >= 0)
            return false;
        if (mechanic.NodeRef)
            return PassiveTree.Tree.Nodes.TryGetValue(reference, out PassiveTree.Node node) && node != null;
        if (mechanic.PathRef)
            return PassiveTree.LootAffixes.PathOf(reference) != null;
        if (mechanic.ThemeRef)
        {
            foreach (PassiveTree.Node node in PassiveTree.Tree.Nodes.Values)
                if (node != null && node.Category == reference)
                    return true;
            return false;
        }
        string[] parts = reference.Split('|');
        // Enum.TryParse also accepts numeric text, so IsDefined is what rejects numbers that have
        // no named member.
        if (parts.Length > 3 || !Enum.TryParse(parts[0], out PassiveTree.Stat stat) ||
            !Enum.IsDefined(typeof(PassiveTree.Stat), stat))
            return false;
        if (parts.Length > 1 && (!Enum.TryParse(parts[1], out PassiveTree.Form form) ||
            !Enum.IsDefined(typeof(PassiveTree.Form), form)))
            return false;
        // An empty third part, as after a trailing '|', is allowed and means no subjects.
        if (parts.Length > 2 && parts[2].Length > 0)
        {
            string[] names = parts[2].Split(',');
            if (names.Length > 32)
                return false;
            foreach (string name in names)
                if (!Enum.TryParse(name, out PassiveTree.Subject subject) ||
                    !Enum.IsDefined(typeof(PassiveTree.Subject), subject))
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Requires exact field types, readonly dictionaries and Groups, a writable Custom, and exactly
    /// two declared instance fields on UniqueDef, so an added field also disables the format.
    /// </summary>
    private static bool Schema()
    {
        if (Registrations?.FieldType != typeof(Dictionary<string, PassiveTree.LootAffixes.UniqueDef>) ||
            !Registrations.IsInitOnly || Mechanics?.FieldType != typeof(Dictionary<string, PassiveTree.LootAffixes.Def>) ||
            !Mechanics.IsInitOnly || Groups?.FieldType != typeof(List<(PassiveTree.LootAffixes.Def[] Pool, int Unique)>) ||
            !Groups.IsInitOnly || Custom?.FieldType != typeof(Func<List<PassiveTree.LootAffixes.Rolled>>) ||
            Custom.IsInitOnly)
            return false;
        return typeof(PassiveTree.LootAffixes.UniqueDef).GetFields(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Length == 2;
    }
}
