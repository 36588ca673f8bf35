/*
 * Turns marketplace ledger intents and receipts into compact JSON text and reads them back under
 * strict rules. Encoding builds JObjects from scope, snapshot and intent fields and writes them
 * without indentation. Reading caps the size, rejects comments and duplicate keys, requires exact
 * key sets and checks each value's JSON type before rebuilding the objects. A broken rule throws
 * the exception from Invalid, and lowercase SHA-256 hex hashing and format checks for digests and
 * ids are also provided.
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
    internal static class MarketplaceLedgerCodec
    {
        /// <summary>
        /// Parse applies this limit to both the character count and the UTF-8 byte count.
        /// </summary>
        internal const int MaximumBytes = 16 * 1024;
        /// <summary>
        /// Accepts only 64 lowercase hex characters, the shape Hash returns, so uppercase digits
        /// fail.
        /// </summary>
        internal static bool Digest(string value) { return value != null && value.Length == 64 && value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f'); }
        /// <summary>
        /// Requires 32 lowercase hex characters that parse as a non-empty Guid in "N" form, so
        /// dashed or braced forms and an all-zero id are rejected.
        /// </summary>
        internal static bool Id(string value) { Guid g; return value != null && value.Length == 32 && value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f') && Guid.TryParseExact(value, "N", out g) && g != Guid.Empty; }
        /// <summary>
        /// The encoder is set to throw on invalid UTF-16, such as a lone surrogate, instead of
        /// substituting a replacement character.
        /// </summary>
        internal static string Hash(string value) { return Hash(new UTF8Encoding(false, true).GetBytes(value)); }
        /// <summary>
        /// BitConverter yields pairs joined by dashes, such as "AB-CD". Removing the dashes and
        /// lowercasing gives 64 characters that Digest accepts.
        /// </summary>
        internal static string Hash(byte[] value) { using (SHA256 hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); } }
        internal static JObject Json(MarketplaceLedgerScope scope) { return new JObject { ["origin"]=scope.Origin, ["generation"]=scope.Generation, ["steamId"]=scope.SteamId, ["character"]=scope.Character, ["authority"]=scope.Authority }; }
        internal static JObject Json(MarketplaceNativeSnapshot snapshot) { return new JObject { ["inventory"]=snapshot.InventoryHash, ["balance"]=snapshot.Balance, ["revision"]=snapshot.Revision, ["epoch"]=snapshot.Epoch }; }
        /// <summary>
        /// These key names must match the lists passed to Fields in Intent and Snapshot, or the
        /// encoded text will not read back. The effect is written by enum name.
        /// </summary>
        internal static JObject Json(MarketplaceLedgerIntent intent) { return new JObject { ["scope"]=Json(intent.Scope), ["operation"]=intent.OperationId, ["sequence"]=intent.Sequence, ["effect"]=intent.Effect.ToString(), ["listing"]=intent.ListingId, ["revision"]=intent.ExpectedRevision, ["claim"]=intent.ClaimId, ["amount"]=intent.Amount, ["price"]=intent.Price, ["payload"]=intent.PayloadDigest, ["before"]=Json(intent.Before) }; }
        internal static string Encode(MarketplaceLedgerIntent intent) { return Json(intent).ToString(Formatting.None); }
        /// <summary>
        /// Without a proof, after is null and checkpoint is an empty string, and ReadReceipt checks
        /// that pairing.
        /// </summary>
        internal static string Encode(MarketplaceLedgerReceipt receipt) { var value=new JObject { ["schema"]=1, ["frontier"]=receipt.Frontier, ["intent"]=Json(receipt.Intent), ["after"]=receipt.Proof==null?JValue.CreateNull():Json(receipt.Proof.After), ["checkpoint"]=receipt.Proof?.CheckpointHash??"", ["acknowledged"]=receipt.Acknowledged }; return value.ToString(Formatting.None); }
        internal static MarketplaceLedgerIntent ReadIntent(string raw) { return Intent(Parse(raw)); }
        /// <summary>
        /// Schema must be 1 and acknowledged must be a real boolean. The stored checkpoint is
        /// compared with the CheckpointHash of the proof rebuilt from the intent and the after
        /// snapshot, or with an empty string when after is null.
        /// </summary>
        internal static MarketplaceLedgerReceipt ReadReceipt(string raw) { var root=Fields(Parse(raw),"schema","frontier","intent","after","checkpoint","acknowledged"); if(Integer(root,"schema")!=1||root["acknowledged"]==null||root["acknowledged"].Type!=JTokenType.Boolean) throw Invalid(); var intent=Intent(Object(root,"intent")); var after=root["after"].Type==JTokenType.Null?null:new MarketplaceNativeProof(intent,Snapshot(Object(root,"after"))); if(Text(root,"checkpoint")!=(after?.CheckpointHash??"")) throw Invalid(); return new MarketplaceLedgerReceipt(intent,after,root.Value<bool>("acknowledged"),Integer(root,"frontier")); }
        private static MarketplaceLedgerIntent Intent(JObject value) {
            Fields(value,"scope","operation","sequence","effect","listing","revision","claim","amount","price","payload","before");
            var scope=Fields(Object(value,"scope"),"origin","generation","steamId","character","authority");
            // The text must equal ToString of the parsed value, so "1" fails when member 1 has a
            // name, because ToString returns that name.
            MarketplaceNativeEffect effect; if(!Enum.TryParse(Text(value,"effect"),false,out effect)||effect.ToString()!=Text(value,"effect")) throw Invalid();
            // The checked block makes the long-to-int casts of amount and price throw
            // OverflowException rather than InvalidDataException for values such as 3000000000.
            return checked(new MarketplaceLedgerIntent(new MarketplaceLedgerScope(Text(scope,"origin"),Text(scope,"generation"),Text(scope,"steamId"),Integer(scope,"character"),Text(scope,"authority")),Text(value,"operation"),Integer(value,"sequence"),effect,Text(value,"listing"),Integer(value,"revision"),Text(value,"claim"),(int)Integer(value,"amount"),Text(value,"payload"),Snapshot(Object(value,"before")),(int)Integer(value,"price")));
        }
        /// <summary>
        /// The checked cast of balance throws OverflowException when the value is outside int
        /// range.
        /// </summary>
        private static MarketplaceNativeSnapshot Snapshot(JObject value) { Fields(value,"inventory","balance","revision","epoch"); return new MarketplaceNativeSnapshot(Text(value,"inventory"),checked((int)Integer(value,"balance")),Integer(value,"revision"),Text(value,"epoch")); }
        private static JObject Parse(string raw) {
            // The character length is tested first, which avoids counting bytes for oversized
            // text. The throwing encoder also makes the byte count fail on a lone surrogate.
            if (raw==null || raw.Length==0 || raw.Length>MaximumBytes || new UTF8Encoding(false,true).GetByteCount(raw)>MaximumBytes) throw Invalid();
            MarketplaceItemsJsonSyntax.Check(raw,12,8192);
            // This first pass reads every token only to reject comments. A MaxDepth of 8 makes
            // deeper nesting throw, and turning off date parsing keeps date-like strings as String
            // tokens that Text accepts.
            using(var depth=new JsonTextReader(new StringReader(raw)){ MaxDepth=8, DateParseHandling=DateParseHandling.None }) while(depth.Read()) if(depth.TokenType==JsonToken.Comment) throw Invalid();
            using(var source=new StringReader(raw)) using(var reader=new JsonTextReader(source){ MaxDepth=8, DateParseHandling=DateParseHandling.None }) {
                // Loading comments keeps them as tokens so the descendant check can see them. Any
                // token after the root object also fails.
                var value=JObject.Load(reader,new JsonLoadSettings{ DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error, CommentHandling=CommentHandling.Load }); if(reader.Read()||value.Descendants().Any(t=>t.Type==JTokenType.Comment)) throw Invalid(); return value;
            }
        }
        /// <summary>
        /// The key count must equal the list and every key must appear in it by ordinal comparison.
        /// Together with the duplicate-key error, this means exactly these keys, in any order.
        /// </summary>
        private static JObject Fields(JObject value,params string[] fields) { if(value.Count!=fields.Length||value.Properties().Any(p=>!fields.Contains(p.Name,StringComparer.Ordinal))) throw Invalid(); return value; }
        private static JObject Object(JObject value,string key) { return value[key] as JObject ?? throw Invalid(); }
        /// <summary>
        /// Only a JSON string qualifies, so numbers and null are not converted.
        /// </summary>
        private static string Text(JObject value,string key) { if(value[key]==null||value[key].Type!=JTokenType.String) throw Invalid(); return value.Value<string>(key); }
        /// <summary>
        /// Reparsing the token text as a long rejects integers beyond long range, such as
        /// 9223372036854775808.
        /// </summary>
        private static long Integer(JObject value,string key) { long number; if(value[key]==null||value[key].Type!=JTokenType.Integer||!long.TryParse(value[key].ToString(),System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out number)) throw Invalid(); return number; }
        private static InvalidDataException Invalid() { return new InvalidDataException("Unsupported marketplace evidence; original retained."); }
    }
}
