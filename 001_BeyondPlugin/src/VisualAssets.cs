/*
 * Lists native prefabs by presentation role, and Probe reports whether Jotunn's PrefabManager can
 * find each one.
 */
using Jotunn.Managers;

namespace Beyond.Plugin;

/// <summary>Read-only probe of the native art stock used by the first
/// playable presentation.</summary>
internal static class VisualAssets
{
    internal static readonly (string Role, string Prefab)[] Candidates =
    {
        ("entrance totem", "StatueEvil"),
        ("portal", "portal_wood"),
        ("arena floor", "stone_floor_2x2"),
        ("ruin boundary", "stone_wall_4x2"),
        ("blue accent light", "piece_groundtorch_blue"),
        ("Trial enemy", "Troll"),
        ("bear option", "Bjorn"),
        ("goblin", "Goblin"),
        ("trader", "Haldor"),
        ("currency", "Coins"),
        ("first shop resource", "Iron"),
    };

    /// <summary>
    /// One line per candidate in table order, such as "portal: portal_wood = available", joined
    /// with newlines.
    /// </summary>
    internal static string Probe() => string.Join("\n", System.Linq.Enumerable.Select(Candidates,
        x => x.Role + ": " + x.Prefab + " = " + (PrefabManager.Instance.GetPrefab(x.Prefab) != null ? "available" : "missing")));
}
