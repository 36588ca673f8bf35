/*
 * Lists the native prefabs and materials Rift places, each keyed by name to a fixed identifier
 * string, and classifies which prefabs are lamps and how each mounts. All of it, together with the
 * content hashes of the related layout and dressing types, folds into one ContentHash. A change to
 * any listed name, identifier, revision label or nested hash yields a different ContentHash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core
{
    /// <summary>Native prefab and material identities Rift uses.</summary>
    public static class RiftNativeAssets
    {
        /// <summary>
        /// Written first into ContentHash; editing this text changes the digest even when nothing
        /// else changes.
        /// </summary>
        public const string Revision = "cave-crypt-native-11-closed-mixed-indoor-junctions";
        public const string NaturalStoneAlbedoSha256 =
            "CE112D9DC587C9BE201F792AF5325EE315485DBA26CF71F4B7847A8F36EC06CF";
        public const string NaturalGroundAlbedoSha256 =
            "59B3ACEF93E8984925693DCD2168E200F75EC7B1A98E4E2EEC4F8EF3BD037BC0";

        /// <summary>
        /// Six prefab names count as lamps, and each also appears as a key in Ids.
        /// </summary>
        public static bool IsLamp(string prefab) => prefab is "MountainKit_brazier" or "CastleKit_brazier" or "piece_walltorch"
            or "piece_brazierceiling01" or "fire_pit_iron" or "piece_groundtorch_blue";

        /// <summary>
        /// Only the wall torch and the ceiling brazier get their own mounts; every other name, lamp
        /// or not, reports Ground.
        /// </summary>
        public static RiftLampMount LampMount(string prefab) => prefab switch
        {
            "piece_walltorch" => RiftLampMount.Wall,
            "piece_brazierceiling01" => RiftLampMount.Ceiling,
            _ => RiftLampMount.Ground
        };

        /// <summary>
        /// Keys are compared ordinally, so lookups are case-sensitive and culture-independent.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Ids { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MountainKit_int_floor_2x2"] = "947ed4e5788c48d489cd85a2ab2ec3f5",
            ["MountainKit_int_wall_4x4"] = "743ef4c4e31e8de4098c5295aea7ac6f",
            ["stone_wall_2x1"] = "30d8ded92eca649c4b4428f26371a4f2",
            ["Rock_4"] = "1f4f8415c2ce74b109fd444ce9bc571b",
            ["Bush01"] = "dbaa58657db866140b989ca4a0fc01c2",
            ["FirTree"] = "2df9e7c6781b0445d80ec9b77abcaac7",
            ["SwampTree2"] = "493d9250796534ef1bde7b83c5b89645",
            ["instanced_swamp_grass"] = "9ae8c2c3c3aea40da805a1789d66705b",
            ["instanced_swamp_ormbunke"] = "c4e4bc20650af483c8466f36ef6b1ddd",
            ["instanced_meadows_grass"] = "bbfe65a2578914f908dbcf4cabe8f40f",
            ["instanced_meadows_grass_short"] = "add19f016d42f432b947dc85bced4290",
            ["instanced_forest_groundcover_snow"] = "bafb8632bb40e214a8ea8ddd2816e882",
            ["SnowFirTree_small"] = "448832aecb830884c977d2295beee5f1",
            ["caverock_curvedrock"] = "af884e287e72932408253b6e0d145917",
            ["caverock_curvedwallbig"] = "425d10da7d40cc4498fa695eb3e9e429",
            ["caverock_floorbig"] = "4e7e148c113af754d995ff7f3a36df04",
            ["caverock_floorsmall"] = "dab67317e44e1c246b0bfc9f51582d77",
            ["caverock_pillar"] = "747736bf0bf282b42b433d50804a12d1",
            ["caverock_stalagmite"] = "562542d4063fbdf459f2ff515fec3798",
            ["caverock_stalagtite"] = "b8f71307c76921d47820d3b06dafcd1d",
            ["caverock_rockbun"] = "bef271839ce739f4dbbefb8281a0fc1d",
            ["HoleRock_small1"] = "2a03fc3cfbef8b2ccbb62a5c06b95ac9",
            ["crypt_skeleton_laying"] = "0f23c459f3365624cb1138b89b8d4caf",
            ["crypt_hangingchain"] = "51285f66a4a7cc2468da281ec10bbc98",
            ["crypt_hangingskeleton"] = "b3a8cef269fba498ca8198a89d268e86",
            ["Morkhalla_Statue_base"] = "2586c2e32bce363e9a48da184558aac0",
            ["Morkhalla_StatuePieceFace"] = "5152882fb3f38b943854849ab7a08eed",
            ["Morkhalla_StonePillar"] = "2fc16b297a13e4c878e4817b93798e2b",
            ["Morkhalla_Rubble_mix"] = "27b06c09e85db478faa314dc43e5c50a",
            ["Morkhalla_Rubble2"] = "50b82d9bd1f75384197915520e418b2a",
            ["Morkhalla_Wall_broken_center"] = "87ef072b5c69178fdb07b558c0b973cc",
            ["Morkhalla_StonePillarSupport"] = "9e104357843f98044a010cbf67cdc677",
            ["Morkhalla_StonePillar_broken_bottom"] = "a5ccf0f04114e0bd5ad2c6045d275342",
            ["stone_stair"] = "5f9dc6ce6dfb04c40914c6c85fd75c8a",
            ["MountainKit_brazier"] = "f2527ee7bf37763469fbe2a988ef4b72",
            ["CastleKit_brazier"] = "d080655966ef74c46a452e1c697784ad",
            ["piece_walltorch"] = "778da688a38474f53ac49b87e1169858",
            ["piece_brazierceiling01"] = "9868abb743f0ae142b322b302b3dfd4c",
            ["fire_pit_iron"] = "ba64841fbb6c42f19ab51d0c862a1afa",
            ["piece_groundtorch_blue"] = "4a7b8bb81be70f076b226ffa8672d5ab"
        };

        /// <summary>
        /// Uses the same ordinal key rule as Ids.
        /// </summary>
        public static IReadOnlyDictionary<string, string> MaterialIds { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Curvedrock_mat"] = "c97d02abb40f3f647b375d30047487ae",
            ["Pillar_mat"] = "9cf94977b7a8cd74d918cd3003484e6e",
            ["water_surface"] = "0dc2c0d4d016f4335a32e1b95288bf27"
        };

        /// <summary>
        /// This initializer follows Ids and MaterialIds, and static initializers run in textual
        /// order. Both dictionaries are therefore already filled if the callback runs while the
        /// type initializes, so keep them declared above it.
        /// </summary>
        public static string ContentHash { get; } = RiftDigest.Compute(writer =>
        {
            writer.Write(Revision);
            // Reading each nested ContentHash initializes that type too, so a change in any of
            // them flows into this digest.
            writer.Write(RiftConnectorLayout.ContentHash);
            writer.Write(RiftOutdoorDressing.ContentHash);
            writer.Write(RiftNaturalGateway.ContentHash);
            writer.Write(RiftSnowCover.ContentHash);
            writer.Write(RiftStoneKit.ContentHash);
            // A fixed label written between the stone kit and outline hashes; its position in the
            // sequence matters as much as its text.
            writer.Write("joined-natural-stone-9-recessed-gateway-returns");
            writer.Write(RiftNaturalOutline.ContentHash);
            writer.Write(NaturalStoneAlbedoSha256);
            writer.Write(NaturalGroundAlbedoSha256);
            writer.Write(RiftAquaticLayout.ContentHash);
            writer.Write(RiftGatewayTransition.ContentHash);
            writer.Write(RiftOutdoorScreening.ContentHash);
            writer.Write(RiftConnectorJunction.ContentHash);
            // Pairs are written in ordinal key order so the digest does not depend on dictionary
            // enumeration order.
            foreach (var pair in Ids.OrderBy(p => p.Key, StringComparer.Ordinal)) { writer.Write(pair.Key); writer.Write(pair.Value); }
            foreach (var pair in MaterialIds.OrderBy(p => p.Key, StringComparer.Ordinal)) { writer.Write(pair.Key); writer.Write(pair.Value); }
        });
    }
}
