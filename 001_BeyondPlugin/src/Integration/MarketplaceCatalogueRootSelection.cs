using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Checks a current catalogue's root selection against its rows, as the capture writes it: one
/// root per in-scope registry prefab in ordinal order, each "Sellable" or "Dependency"; prefabs
/// out of scope are only counted as unknown entries. A root is Sellable exactly when its row
/// classifies as sellable; every row has a root, and roots without a row are dependencies.
/// </summary>
internal static class MarketplaceCatalogueRootSelection
{
    internal static bool Valid(IReadOnlyList<MarketplaceCatalogueRootEntry> roots, int unknown, int registry,
        IReadOnlyDictionary<string, bool> classifications)
        => Check(roots, unknown, registry, classifications, new HashSet<string>(StringComparer.Ordinal));

    /// <summary>
    /// As Valid, but a reviewed quarantine may hold back a row that would classify as sellable:
    /// each quarantined prefab must be a root and is then listed as a dependency.
    /// </summary>
    internal static bool ValidReviewed(IReadOnlyList<MarketplaceCatalogueRootEntry> roots, int unknown, int registry,
        IReadOnlyDictionary<string, bool> classifications, IReadOnlyList<MarketplaceCatalogueQuarantineEntry> quarantined)
    {
        if (quarantined == null) return false;
        var held = new HashSet<string>(StringComparer.Ordinal);
        foreach (MarketplaceCatalogueQuarantineEntry entry in quarantined)
            if (entry?.Prefab == null || !held.Add(entry.Prefab)) return false;
        return Check(roots, unknown, registry, classifications, held)
            && held.All(prefab => roots.Any(root => root.Prefab == prefab));
    }

    private static bool Check(IReadOnlyList<MarketplaceCatalogueRootEntry> roots, int unknown, int registry,
        IReadOnlyDictionary<string, bool> classifications, HashSet<string> held)
    {
        if (roots == null || classifications == null || unknown < 0 || registry < 0 || roots.Count + unknown > registry)
            return false;
        string previous = null;
        var listed = new HashSet<string>(StringComparer.Ordinal);
        foreach (MarketplaceCatalogueRootEntry root in roots)
        {
            if (root?.Prefab == null || (previous != null && string.CompareOrdinal(previous, root.Prefab) >= 0)) return false;
            previous = root.Prefab;
            listed.Add(root.Prefab);
            bool sellable = classifications.TryGetValue(root.Prefab, out bool classified) && classified && !held.Contains(root.Prefab);
            if (root.Kind != (sellable ? "Sellable" : "Dependency")) return false;
        }
        return classifications.Keys.All(listed.Contains);
    }
}
