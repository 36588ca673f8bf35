/*
 * Serializes marketplace ledger intents and receipts to compact JSON and reads them back under
 * strict rules. The Json overloads build nested objects whose key names must match the field lists
 * checked by Intent, Snapshot and ReadReceipt. Reading runs Parse, then Fields to require an exact
 * key set, then Text and Integer for typed values. Any deviation throws InvalidDataException,
 * except out-of-range int casts, which throw OverflowException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    // Exact native-truth evidence. Unknown or malformed state is rejected; absence is
    // represented by null named fields, never by a default or zero object.
    internal static class MarketplaceLedgerCodec
    {
        internal const int MaximumBytes = 16384;
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, the shape Hash produces; uppercase or null
        /// input fails.
        /// </summary>
        internal static bool Digest(string value) => value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        /// <summary>
        /// Requires 32 lowercase hex characters that also parse as an N-format GUID and are not
        /// Guid.Empty.
        /// </summary>
        internal static bool Id(string value) => value != null && value.Length == 32 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) && Guid.TryParseExact(value, "N", out var parsed) && parsed != Guid.Empty;
        /// <summary>
        /// The strict encoder throws on unpaired surrogates instead of substituting them, so the
        /// digest never covers altered text.
        /// </summary>
        internal static string Hash(string value) { return Hash(new UTF8Encoding(false, true).GetBytes(value)); }
        /// <summary>
        /// Strips BitConverter's dashes and lowercases, giving the 64-character form that Digest
        /// accepts.
        /// </summary>
        internal static string Hash(byte[] value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }

        internal static JObject Json(MarketplaceLedgerScope scope) => new JObject { ["origin"] = scope.Origin, ["generation"] = scope.Generation, ["steamId"] = scope.SteamId, ["character"] = scope.Character, ["authority"] = scope.Authority };
        internal static JObject Json(MarketplaceNativeSnapshot snapshot) => new JObject { ["inventory"] = snapshot.InventoryHash, ["balance"] = snapshot.Balance, ["revision"] = snapshot.Revision, ["epoch"] = snapshot.Epoch };
        internal static JObject Json(MarketplaceLedgerIntent intent) => new JObject { ["scope"] = Json(intent.Scope), ["operation"] = intent.OperationId, ["sequence"] = intent.Sequence, ["effect"] = intent.Effect.ToString(), ["listing"] = intent.ListingId, ["revision"] = intent.ExpectedRevision, ["claim"] = intent.ClaimId, ["amount"] = intent.Amount, ["price"] = intent.Price, ["payload"] = intent.PayloadDigest, ["before"] = Json(intent.Before) };
        internal static string Encode(MarketplaceLedgerIntent intent) => Json(intent).ToString(Formatting.None);
        /// <summary>
        /// With no proof, after is written as JSON null and checkpoint as an empty string;
        /// ReadReceipt expects exactly that pairing.
        /// </summary>
        internal static string Encode(MarketplaceLedgerReceipt receipt) => new JObject { ["schema"] = 1, ["frontier"] = receipt.Frontier, ["intent"] = Json(receipt.Intent), ["after"] = receipt.Proof == null ? JValue.CreateNull() : Json(receipt.Proof.After), ["checkpoint"] = receipt.Proof?.CheckpointHash ?? "", ["acknowledged"] = receipt.Acknowledged }.ToString(Formatting.None);

        internal static MarketplaceLedgerIntent ReadIntent(string raw) => Intent(Parse(raw));
        internal static MarketplaceLedgerReceipt ReadReceipt(string raw) {
            var value = Fields(Parse(raw), "schema", "frontier", "intent", "after", "checkpoint", "acknowledged");
            if (Integer(value, "schema") != 1 || value["acknowledged"]?.Type != JTokenType.Boolean) throw Invalid();
            var intent = Intent(Object(value, "intent"));
            // An after value that is present but is neither null nor an object fails in Object.
            var after = value["after"]?.Type == JTokenType.Null ? null : Snapshot(Object(value, "after"));
            var proof = after == null ? null : new MarketplaceNativeProof(intent, after);
            // The stored checkpoint must equal the hash recomputed from the decoded intent and
            // after snapshot, so an edit to either is rejected.
            if (Text(value, "checkpoint") != (proof?.CheckpointHash ?? "")) throw Invalid();
            return new MarketplaceLedgerReceipt(intent, proof, value.Value<bool>("acknowledged"), Integer(value, "frontier"));
        }
        private static MarketplaceLedgerIntent Intent(JObject value) {
            Fields(value, "scope", "operation", "sequence", "effect", "listing", "revision", "claim", "amount", "price", "payload", "before");
            var scope = Fields(Object(value, "scope"), "origin", "generation", "steamId", "character", "authority");
            // The parse is case-sensitive, and the name must then round-trip through ToString
            // exactly, so lowercase or space-padded variants of a name fail.
            if (!Enum.TryParse(Text(value, "effect"), false, out MarketplaceNativeEffect effect) || effect.ToString() != Text(value, "effect")) throw Invalid();
            // The checked casts make amount and price throw OverflowException beyond int range;
            // price is the last constructor argument, after the before snapshot.
            return checked(new MarketplaceLedgerIntent(new MarketplaceLedgerScope(Text(scope, "origin"), Text(scope, "generation"), Text(scope, "steamId"), Integer(scope, "character"), Text(scope, "authority")), Text(value, "operation"), Integer(value, "sequence"), effect, Text(value, "listing"), Integer(value, "revision"), Text(value, "claim"), (int)Integer(value, "amount"), Text(value, "payload"), Snapshot(Object(value, "before")), (int)Integer(value, "price")));
        }
        private static MarketplaceNativeSnapshot Snapshot(JObject value) { Fields(value, "inventory", "balance", "revision", "epoch"); return new MarketplaceNativeSnapshot(Text(value, "inventory"), checked((int)Integer(value, "balance")), Integer(value, "revision"), Text(value, "epoch")); }
        private static JObject Parse(string raw) {
            // Both the character count and the strict UTF-8 byte count are capped at MaximumBytes;
            // the byte count also throws on invalid surrogates.
            if (raw == null || raw.Length == 0 || raw.Length > MaximumBytes || new UTF8Encoding(false, true).GetByteCount(raw) > MaximumBytes) throw Invalid();
            MarketplaceItemsJsonSyntax.Check(raw, 12, 8192);
            // A first pass reads every token, so a comment anywhere is rejected before the tree is
            // built.
            using (var reader = new JsonTextReader(new StringReader(raw)) { MaxDepth = 8, DateParseHandling = DateParseHandling.None }) while (reader.Read()) if (reader.TokenType == JsonToken.Comment) throw Invalid();
            using (var text = new StringReader(raw))
            using (var reader = new JsonTextReader(text) { MaxDepth = 8, DateParseHandling = DateParseHandling.None })
            {
                var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error, CommentHandling = CommentHandling.Load });
                // Any further token after the root object means trailing content; the descendant
                // check is a second guard against loaded comments.
                if (reader.Read() || value.Descendants().Any(t => t.Type == JTokenType.Comment)) throw Invalid();
                return value;
            }
        }
        /// <summary>
        /// Equal counts plus membership give an exact key set, because Parse already rejects
        /// duplicate property names.
        /// </summary>
        private static JObject Fields(JObject value, params string[] fields) { if (value.Count != fields.Length || value.Properties().Any(p => !fields.Contains(p.Name, StringComparer.Ordinal))) throw Invalid(); return value; }
        private static JObject Object(JObject value, string key) => value[key] as JObject ?? throw Invalid();
        /// <summary>
        /// Only JSON strings pass; numbers and null are not coerced to text.
        /// </summary>
        private static string Text(JObject value, string key) => value[key]?.Type == JTokenType.String ? value.Value<string>(key) : throw Invalid();
        /// <summary>
        /// Only integer tokens that fit in a long pass; larger integers fail TryParse and are
        /// rejected.
        /// </summary>
        private static long Integer(JObject value, string key) { if (value[key]?.Type != JTokenType.Integer || !long.TryParse(value[key].ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed)) throw Invalid(); return parsed; }
        private static InvalidDataException Invalid() => new InvalidDataException("Unsupported marketplace evidence; original retained.");
    }
}
