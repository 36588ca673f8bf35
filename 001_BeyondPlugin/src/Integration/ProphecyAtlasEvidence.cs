/*
 * Builds a JSON evidence token for an atlas allocation, recording its revision, catalogue identity
 * and hashes, focus, nodes and a value for every AtlasStat, then seals it with a SHA-256 digest of
 * the compact JSON. Validate checks the same shape and limits and the per-stat caps. It then
 * recomputes the digest with the digest field removed, and any failure throws
 * InvalidDataException. Both sides use Digest, so a token only passes if its other fields
 * serialize to the same compact text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Creates and validates personal-tree allocation evidence.
    /// The complete snapshot is bound to the catalogue by hashes and sealed with a digest.
    /// </summary>
    internal static class ProphecyAtlasEvidence
    {
        internal static JObject Create(AtlasSnapshot allocation, long revision)
        {
            var effects = new JObject();
            // Every enum member is written, so the stats that Validate checks are present in
            // tokens this method creates.
            foreach (AtlasStat stat in Enum.GetValues(typeof(AtlasStat))) effects[stat.ToString()] = allocation.Effects[stat];
            var token = new JObject
            {
                ["schema"] = 1,
                ["revision"] = revision,
                ["catalogue"] = allocation.CatalogueRevision,
                ["catalogueHash"] = AtlasCatalogue.ContentHash,
                ["snapshot"] = allocation.ContentHash,
                ["focus"] = allocation.Focus.ToString(),
                ["nodes"] = new JArray(allocation.Nodes),
                ["effects"] = effects
            };
            // The digest is computed before it is added, so it covers every other field, and
            // Validate removes it again before rehashing.
            token["digest"] = Digest(token.ToString(Formatting.None));
            return token;
        }

        internal static void Validate(JToken token)
        {
            var allocation = token as JObject;
            // Focus must parse to a defined member and equal that member's exact name, so a
            // numeric string such as "2" fails even if it parses. Node names must be unique under
            // ordinal comparison.
            if (allocation == null || allocation.Value<int>("schema") != 1 || allocation["revision"]?.Type != JTokenType.Integer ||
                allocation.Value<long>("revision") < 0 || !Text(allocation["catalogue"], 100) ||
                !Hash(allocation.Value<string>("catalogueHash")) || !Hash(allocation.Value<string>("snapshot")) ||
                !Enum.TryParse(allocation.Value<string>("focus"), out AtlasAffixFocus focus) || !Enum.IsDefined(typeof(AtlasAffixFocus), focus) || allocation.Value<string>("focus") != focus.ToString() ||
                !(allocation["nodes"] is JArray nodes) || nodes.Count > 100 || nodes.Any(node => !Text(node, 100)) ||
                nodes.Values<string>().Distinct(StringComparer.Ordinal).Count() != nodes.Count || !(allocation["effects"] is JObject effects) || effects.Count > 128 ||
                effects.Properties().Any(property => property.Value.Type != JTokenType.Integer || property.Value.Value<long>() < 0 || property.Value.Value<long>() > int.MaxValue))
                throw new InvalidDataException("Prophecy personal tree evidence is unsupported; exact rewards retained without regeneration.");
            // Only these seven stats are checked against caps, and each must be present as an
            // integer.
            foreach (AtlasStat stat in new[] { AtlasStat.GlobalExperience, AtlasStat.SkillExperience, AtlasStat.HealthRegeneration, AtlasStat.StaminaRegeneration, AtlasStat.PartyRange, AtlasStat.PartyShare, AtlasStat.PartyCapacity })
            {
                // PartyCapacity must lie between 1 and 4, so a value of 0 is rejected.
                if (effects[stat.ToString()]?.Type != JTokenType.Integer || effects.Value<int>(stat.ToString()) > FrozenCap(stat) || stat == AtlasStat.PartyCapacity && effects.Value<int>(stat.ToString()) < 1)
                    throw new InvalidDataException("Prophecy tree quality evidence differs; exact originals retained.");
            }
            string digest = allocation.Value<string>("digest");
            // The cloned copy is changed, so the caller's token keeps its digest.
            var unsigned = (JObject)allocation.DeepClone();
            unsigned.Remove("digest");
            // Hash accepts uppercase hex, but Digest emits lowercase, so an uppercase digest still
            // fails the comparison.
            if (!Hash(digest) || digest != Digest(unsigned.ToString(Formatting.None))) throw new InvalidDataException("Prophecy tree snapshot digest differs; exact originals retained.");
        }

        internal static string Digest(string value)
        {
            using var sha = SHA256.Create();
            // The 32 hash bytes become 64 hex characters, which matches the length that Hash
            // requires.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        private static int FrozenCap(AtlasStat stat)
        {
            // For example, PartyShare is capped at 10000, and any stat not named here is capped at
            // 50000.
            return stat switch { AtlasStat.PartyShare => 10000, AtlasStat.PartyCapacity => 4, AtlasStat.GlobalExperience or AtlasStat.SkillExperience => int.MaxValue, _ => 50000 };
        }
        /// <summary>
        /// Only non-empty strings pass, so a numeric node is rejected.
        /// </summary>
        private static bool Text(JToken value, int maximum) { string text = value?.Type == JTokenType.String ? value.Value<string>() : null; return text != null && text.Length > 0 && text.Length <= maximum; }
        private static bool Hash(string value) => value != null && value.Length == 64 && value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F');
    }
}
