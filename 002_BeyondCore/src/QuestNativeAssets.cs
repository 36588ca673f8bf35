/*
 * Keeps a fixed table from native prefab names to asset IDs and an upper triangle count for each
 * prefab. ContentHash digests the revision and ID table, and PrefabFor resolves a scenery piece to
 * a prefab name. Prefab names throughout are compared ordinally and case-sensitively.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;
using System.Linq;

// Stable IDs from the native asset audit.
public static class QuestNativeAssets
{
    public const string Revision = "last-ember-native-art-2-foreman";
    public const int MaximumSourceTriangles = 500_000;

    /// <summary>
    /// Keys are prefab names; lookups are case-sensitive, so "cart" does not find "Cart". The
    /// values are opaque ID strings that this class only stores and hashes.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Ids { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["forge"] = "5983ba8568237480f9c931dac464dc0e", ["Cart"] = "bd7ced1e1b7b94e7f8c59a0d7008a1d4",
        ["caverock_curvedwallbig"] = "425d10da7d40cc4498fa695eb3e9e429",
        ["caverock_curvedrock"] = "af884e287e72932408253b6e0d145917",
        ["Morkhalla_StonePillar"] = "2fc16b297a13e4c878e4817b93798e2b",
        ["MountainKit_brazier"] = "f2527ee7bf37763469fbe2a988ef4b72",
        ["forge_ext5"] = "0d6f7df90e3df481abea89f337113de9",
        ["stone_floor_2x2"] = "1064a57c1d3ae4c90a65adc981ea3b2a",
        ["wood_beam"] = "113cd5ffbf7cdaf42be33bfc1e0845e4", ["Rock_4"] = "1f4f8415c2ce74b109fd444ce9bc571b",
        ["Morkhalla_Statue_base"] = "2586c2e32bce363e9a48da184558aac0",
        ["Morkhalla_Rubble_mix"] = "27b06c09e85db478faa314dc43e5c50a",
        ["stone_wall_2x1"] = "30d8ded92eca649c4b4428f26371a4f2",
        ["forge_ext1"] = "35648e76441d44d9fa3219d1783cdc27", ["forge_ext2"] = "3a599566e5b9b4a529c5afddbdaac6db",
        ["Hammer"] = "461103794f2a242d2bbc1802f8deae58",
        ["caverock_floorbig"] = "4e7e148c113af754d995ff7f3a36df04",
        ["Morkhalla_Rubble2"] = "50b82d9bd1f75384197915520e418b2a",
        ["Morkhalla_StatuePieceFace"] = "5152882fb3f38b943854849ab7a08eed",
        ["stone_arch"] = "525ee4d5e79044161bfa09463eb9e008",
        ["caverock_pillar"] = "747736bf0bf282b42b433d50804a12d1", ["wood_pole"] = "7637dd4b012264b1bb317770a07f8692",
        ["Morkhalla_Wall_broken_center"] = "87ef072b5c69178fdb07b558c0b973cc",
        ["piece_workbench"] = "8aa8f18747bb24033bac6d43da077cc7",
        ["forge_ext3"] = "9aeb8a925b5644b3292e362f73eab508", ["forge_ext4"] = "9b504c4f3e5b54e70ab355fe864ef492",
        ["PickaxeIron"] = "9dc3d90da8961493395db064a71c27ab",
        ["Morkhalla_StonePillarSupport"] = "9e104357843f98044a010cbf67cdc677",
        ["wood_beam_45"] = "aa897656e8ed44ccb8ed1198ec9b321b", ["wood_beam_26"] = "b0a95388438d84e56b54d6e4e3761e60",
        ["caverock_rockbun"] = "bef271839ce739f4dbbefb8281a0fc1d",
        ["barrell_static"] = "c054ab3f7d34ace46b3af6b52d7f319c",
        ["wood_pole_log_4"] = "c4c24451e194e4834b7a2604b52704da", ["stonewall"] = "c6c7f21cb32fc40f1bf0a3abe137ab5f",
        ["piece_chest_wood"] = "c98a482d15e7f4fada0909282da3747a",
        ["caverock_floorsmall"] = "dab67317e44e1c246b0bfc9f51582d77",
        ["forge_ext6"] = "dc7235b5d46ac40bb8230472b6257e2e",
        ["wood_roof"] = "43698603b9a234f5987f762e1d1039b1", ["wood_roof_top"] = "78f639c5704e94d598947881e1248499",
        ["blackforge"] = "b54ead43818db1b4ba019f9ad1211e90",
        ["crypt_skeleton_laying"] = "0f23c459f3365624cb1138b89b8d4caf",
    };

    // Upper triangle counts per prefab from the native prop audit.
    static readonly IReadOnlyDictionary<string, int> TriangleBounds = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["forge"] = 7_879, ["Cart"] = 5_228, ["caverock_curvedwallbig"] = 292,
        ["caverock_curvedrock"] = 224, ["Morkhalla_StonePillar"] = 28,
        ["MountainKit_brazier"] = 548, ["forge_ext5"] = 440,
        ["stone_floor_2x2"] = 350, ["wood_beam"] = 228, ["Rock_4"] = 196,
        ["Morkhalla_Statue_base"] = 252, ["Morkhalla_Rubble_mix"] = 1_984,
        ["stone_wall_2x1"] = 1_404, ["forge_ext1"] = 2_988, ["forge_ext2"] = 648,
        ["Hammer"] = 362, ["caverock_floorbig"] = 160, ["Morkhalla_Rubble2"] = 584,
        ["Morkhalla_StatuePieceFace"] = 1_374, ["stone_arch"] = 1_708,
        ["caverock_pillar"] = 180, ["wood_pole"] = 196, ["Morkhalla_Wall_broken_center"] = 156,
        ["piece_workbench"] = 5_789, ["forge_ext3"] = 384, ["forge_ext4"] = 404,
        ["PickaxeIron"] = 296, ["Morkhalla_StonePillarSupport"] = 108,
        ["wood_beam_45"] = 228, ["wood_beam_26"] = 228, ["caverock_rockbun"] = 224,
        ["barrell_static"] = 552, ["wood_pole_log_4"] = 232, ["stonewall"] = 290,
        ["piece_chest_wood"] = 634, ["caverock_floorsmall"] = 160, ["forge_ext6"] = 1_150,
        ["wood_roof"] = 1_462, ["wood_roof_top"] = 2_716, ["blackforge"] = 10_234,
        ["crypt_skeleton_laying"] = 2_911,
    };

    /// <summary>
    /// This is computed once when the type initialises. It writes the revision and then each key
    /// and value in ordinal key order, so the digest does not depend on the dictionary's
    /// enumeration order. Triangle bounds are not part of it.
    /// </summary>
    public static string ContentHash { get; } = RiftDigest.Compute(writer =>
    {
        writer.Write(Revision);
        foreach (var pair in Ids.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            writer.Write(pair.Key);
            writer.Write(pair.Value);
        }
    });

    /// <summary>
    /// An unknown prefab throws ArgumentException rather than returning a default bound. A null
    /// prefab fails inside the dictionary lookup.
    /// </summary>
    public static int TriangleUpperBound(string prefab) =>
        TriangleBounds.TryGetValue(prefab, out int bound) ? bound
            : throw new ArgumentException("Unknown quest native asset: " + prefab);

    /// <summary>
    /// Resolution order is an explicit native: prefix, then the brazier kind, then boulder and
    /// ledge shapes, then a fixed name table. An asset name matching none of these returns null, so
    /// callers must check the result.
    /// </summary>
    public static string PrefabFor(QuestSceneryPiece piece)
    {
        string kind = piece.Asset;
        if (kind.StartsWith("native:", StringComparison.Ordinal))
        {
            // The slice drops the seven-character prefix: "native:forge_ext5" becomes
            // "forge_ext5", which must be an Ids key or the call throws.
            string id = kind[7..];
            if (!Ids.ContainsKey(id)) throw new ArgumentException("Unknown quest native asset: " + id);
            return id;
        }
        // Any brazier without a native: prefix maps here, whatever its asset name is.
        if (piece.Kind == QuestSceneryKind.Brazier) return "MountainKit_brazier";
        // Height must be strictly greater than both width and depth. With width 2 and depth 3,
        // height 4 picks curvedrock, while height 3 picks rockbun.
        if (kind.StartsWith("boulder_", StringComparison.Ordinal) || kind.StartsWith("ledge_", StringComparison.Ordinal))
            return piece.Height > Math.Max(piece.Width, piece.Depth)
                ? "caverock_curvedrock" : "caverock_rockbun";
        return kind switch
        {
            "timber_barrel" => "barrell_static",
            "timber_ore_cart" => "Cart",
            "timber_box" => "piece_chest_wood",
            "timber_workbench" => "piece_workbench",
            "timber_tool_rack" => "forge_ext6",
            "iron_pickaxe" => "PickaxeIron",
            "iron_anvil" => "forge_ext2",
            "masonry_hearth" => "forge",
            "carved_wall_relief" => "Morkhalla_StatuePieceFace",
            _ => null!,
        };
    }
}
