/*
 * Serializes marketplace account ledger records (intents, bindings, receipts, fences and rejected
 * fences) to compact JSON and reads them back under a strict schema. Each encoder builds a JObject
 * and passes it through Checked, which caps the output size. Each reader goes through Parse, which
 * caps size, depth and token count and rejects comments, duplicate keys and trailing content.
 * Readers then use Fields to demand an exact key set and the Text, Integer and Bool helpers to
 * demand exact token types. Intent, binding and receipt records share the Domain tag, while fences
 * and rejected fences carry their own tags so their readers can tell record kinds apart; hashes
 * stored in records are recomputed on read and must match.
 */
namespace Beyond.Plugin.Integration;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

internal static class MarketplaceAccountLedgerCodec
{
    /// <summary>
    /// Cap on the compact JSON of each encoded record and the default cap on raw input to Parse,
    /// checked both in chars and in UTF-8 bytes.
    /// </summary>
    internal const int MaximumBytes = 196_608;
    /// <summary>
    /// Lower cap used only by ValidateBegin; an intent stores the begin document as its "begin"
    /// string, and the whole intent is still held to MaximumBytes when encoded.
    /// </summary>
    internal const int MaximumBeginBytes = 98_304;
    /// <summary>
    /// Tag written into intents, bindings and receipts and demanded by Header; fence and rejected
    /// records carry the other two tags instead.
    /// </summary>
    internal const string Domain = "beyond-account-native/1";
    private const string FenceDomain = "beyond-account-native-fence/1";
    private const string RejectedDomain = "beyond-account-native-rejected/1";
    /// <summary>
    /// These depth and token limits apply both in MarketplaceItemsJsonSyntax.Check and in the
    /// readers Parse builds itself.
    /// </summary>
    private const int MaximumDepth = 16;
    private const int MaximumTokens = 32_768;
    /// <summary>
    /// Exclusive upper bound for revisions in ValidateBegin, so adding one to an accepted revision
    /// stays within long and the checked addition cannot overflow.
    /// </summary>
    private const long MaximumSequence = long.MaxValue - 1;
    internal static InvalidDataException Bad() => new InvalidDataException("Unsupported account marketplace evidence; current property and originals are retained.");

    /// <summary>
    /// These key names must match the list in Snapshot, which rejects any record with a missing or
    /// extra key.
    /// </summary>
    internal static JObject SnapshotJson(MarketplaceNativeSnapshot value) => new JObject
    {
        ["inventory"] = value.InventoryHash, ["balance"] = value.Balance, ["revision"] = value.Revision, ["epoch"] = value.Epoch
    };

    internal static JObject ScopeJson(MarketplaceAccountScope value) => new JObject
    {
        ["origin"] = value.Origin,
        ["generation"] = value.Generation,
        ["steamId"] = value.SteamId,
        ["character"] = value.Character,
        ["authority"] = value.Authority,
        ["epoch"] = value.Epoch
    };

    /// <summary>
    /// Schema is written as a long so it serializes as a JSON integer, which Integer requires on
    /// read; beginHash is stored so Intent can compare it with the hash recomputed from the begin
    /// text.
    /// </summary>
    internal static JObject IntentJson(MarketplaceAccountIntent value) => new JObject
    {
        ["schema"] = 2L,
        ["domain"] = Domain,
        ["scope"] = ScopeJson(value.Scope),
        ["operation"] = value.OperationId,
        ["begin"] = value.BeginJson,
        ["beginHash"] = value.BeginHash,
        ["effect"] = value.Effect.ToString(),
        ["before"] = SnapshotJson(value.Before),
        ["payload"] = value.PayloadDigest,
        ["amount"] = value.Amount,
        ["price"] = value.Price
    };

    internal static JObject BindingJson(MarketplaceAccountBinding value) => new JObject
    {
        ["schema"] = 2L, ["domain"] = Domain, ["operation"] = value.OperationId, ["descriptor"] = value.DescriptorHash, ["sequence"] = value.Sequence
    };

    internal static string Encode(MarketplaceAccountIntent value) => Checked(IntentJson(value));
    internal static string Encode(MarketplaceAccountBinding value) => Checked(BindingJson(value));

    internal static string Encode(MarketplaceAccountReceipt value)
    {
        // A missing binding or proof is written as an explicit JSON null rather than omitted,
        // because ReadReceipt's Fields call requires all seven keys to be present.
        JObject result = new JObject
        {
            ["schema"] = 2L,
            ["domain"] = Domain,
            ["intent"] = IntentJson(value.Intent),
            ["binding"] = value.Binding is null ? JValue.CreateNull() : BindingJson(value.Binding),
            ["proof"] = value.Proof is null ? JValue.CreateNull() : new JObject
            {
                ["nativeBefore"] = SnapshotJson(value.Proof.NativeBefore),
                ["after"] = SnapshotJson(value.Proof.After),
                ["unused"] = value.Proof.Unused,
                ["checkpoint"] = value.Proof.CheckpointHash
            },
            ["serviceAcknowledged"] = value.ServiceAcknowledged,
            ["retired"] = value.Retired
        };
        return Checked(result);
    }

    private static string Checked(JObject value)
    {
        string result = value.ToString(Formatting.None);
        // Length is tested first as a cheap bound: every char encodes to at least one UTF-8 byte,
        // so a string longer than the limit is already too large. The strict encoder throws on
        // unpaired surrogates instead of replacing them.
        if (result.Length > MaximumBytes || Utf8.GetByteCount(result) > MaximumBytes) throw Bad();
        return result;
    }

    internal static string Encode(MarketplaceAccountFence value) => Checked(new JObject
    {
        ["schema"] = 2L,
        ["domain"] = FenceDomain,
        ["scope"] = ScopeJson(value.Scope),
        ["operation"] = value.OperationId,
        ["descriptor"] = value.DescriptorHash,
        ["sequence"] = value.Sequence,
        ["checkpoint"] = value.CheckpointHash,
        ["intentHash"] = value.IntentHash,
        ["unused"] = value.Unused
    });

    /// <summary>
    /// Returns false when the domain is missing, not a string, or another tag, so callers can try a
    /// different record kind; malformed JSON still throws from Parse, and a fence-tagged record
    /// with a wrong shape throws Bad.
    /// </summary>
    internal static bool TryReadFence(string raw, out MarketplaceAccountFence? fence)
    {
        JObject value = Parse(raw);
        fence = null;
        if (value["domain"]?.Type != JTokenType.String || value.Value<string>("domain") != FenceDomain) return false;
        Fields(value, "schema", "domain", "scope", "operation", "descriptor", "sequence", "checkpoint", "intentHash", "unused");
        if (Integer(value["schema"]) != 2) throw Bad();
        fence = new MarketplaceAccountFence(Scope(Obj(value["scope"])), Text(value["operation"]), Text(value["descriptor"]),
            Integer(value["sequence"]), Text(value["checkpoint"]), Text(value["intentHash"]), Bool(value["unused"]));
        return true;
    }

    internal static string Encode(MarketplaceAccountRejectedFence value)
    {
        JObject result = new JObject
        {
            ["schema"] = 2L,
            ["domain"] = RejectedDomain,
            ["scope"] = ScopeJson(value.Scope),
            ["operation"] = value.OperationId,
            ["intentHash"] = value.IntentHash,
            ["floor"] = value.Floor is null ? JValue.CreateNull() : FloorJson(value.Floor)
        };
        return Checked(result);
    }

    /// <summary>
    /// Same contract as TryReadFence for the rejected tag; a JSON null floor reads back as a null
    /// Floor.
    /// </summary>
    internal static bool TryReadRejected(string raw, out MarketplaceAccountRejectedFence? fence)
    {
        JObject value = Parse(raw);
        fence = null;
        if (value["domain"]?.Type != JTokenType.String || value.Value<string>("domain") != RejectedDomain) return false;
        Fields(value, "schema", "domain", "scope", "operation", "intentHash", "floor");
        if (Integer(value["schema"]) != 2) throw Bad();
        fence = new MarketplaceAccountRejectedFence(Scope(Obj(value["scope"])), Text(value["operation"]), Text(value["intentHash"]),
            IsNull(value["floor"]) ? null : ReadFloor(Obj(value["floor"])));
        return true;
    }

    /// <summary>
    /// Floors sit nested inside a rejected fence and carry no schema or domain of their own, so
    /// ReadFloor checks only these four keys.
    /// </summary>
    private static JObject FloorJson(MarketplaceAccountFloor value) => new JObject
    {
        ["scope"] = ScopeJson(value.Scope), ["operation"] = value.OperationId, ["descriptor"] = value.DescriptorHash, ["sequence"] = value.Sequence
    };

    private static MarketplaceAccountFloor ReadFloor(JObject value)
    {
        Fields(value, "scope", "operation", "descriptor", "sequence");
        return new MarketplaceAccountFloor(Scope(Obj(value["scope"])), Text(value["operation"]), Text(value["descriptor"]), Integer(value["sequence"]));
    }

    internal static MarketplaceAccountIntent ReadIntent(string raw) => Intent(Parse(raw));
    internal static MarketplaceAccountBinding ReadBinding(string raw) => Binding(Parse(raw));

    internal static MarketplaceAccountReceipt ReadReceipt(string raw)
    {
        // Header checks the receipt's outer schema and domain; the nested intent and binding each
        // pass their own Header check.
        JObject value = Fields(Parse(raw), "schema", "domain", "intent", "binding", "proof", "serviceAcknowledged", "retired");
        Header(value);
        MarketplaceAccountIntent intent = Intent(Obj(value["intent"]));
        MarketplaceAccountBinding? binding = IsNull(value["binding"]) ? null : Binding(Obj(value["binding"]));
        MarketplaceAccountProof? proof = null;
        if (!IsNull(value["proof"]))
        {
            JObject p = Fields(Obj(value["proof"]), "nativeBefore", "after", "unused", "checkpoint");
            // A proof is accepted only alongside a binding, so a receipt with a proof but a null
            // binding is rejected. The proof derives its checkpoint from its inputs, and the
            // stored checkpoint must equal it.
            proof = new MarketplaceAccountProof(intent, binding ?? throw Bad(), Snapshot(Obj(p["nativeBefore"])), Snapshot(Obj(p["after"])), Bool(p["unused"]));
            if (Text(p["checkpoint"]) != proof.CheckpointHash) throw Bad();
        }
        return new MarketplaceAccountReceipt(intent, binding, proof, Bool(value["serviceAcknowledged"]), Bool(value["retired"]));
    }

    private static MarketplaceAccountIntent Intent(JObject value)
    {
        Fields(value, "schema", "domain", "scope", "operation", "begin", "beginHash", "effect", "before", "payload", "amount", "price");
        Header(value);
        MarketplaceAccountScope scope = Scope(Obj(value["scope"]));
        string effectText = Text(value["effect"]);
        // A case-sensitive parse plus a round-trip check admits only exact member names:
        // "DebitCoins" passes, while "debitcoins", " DebitCoins" or a numeric string such as "1"
        // are rejected.
        if (!Enum.TryParse(effectText, false, out MarketplaceAccountEffect effect) || effect.ToString() != effectText) throw Bad();
        // The checked context makes an amount or price outside the int range throw
        // OverflowException rather than wrap.
        MarketplaceAccountIntent result = checked(new MarketplaceAccountIntent(scope, Text(value["operation"]), Text(value["begin"]),
            effect, Snapshot(Obj(value["before"])), Text(value["payload"]), (int)Integer(value["amount"]), (int)Integer(value["price"])));
        // The stored beginHash must equal the hash the intent computes from its begin text, so an
        // altered begin or hash is rejected.
        if (Text(value["beginHash"]) != result.BeginHash) throw Bad();
        return result;
    }

    private static MarketplaceAccountScope Scope(JObject value)
    {
        JObject f = Fields(value, "origin", "generation", "steamId", "character", "authority", "epoch");
        string authority = Text(f["authority"]);
        // An empty authority is allowed; any other value must pass MarketplaceLedgerCodec.Digest.
        if (authority != "" && !MarketplaceLedgerCodec.Digest(authority)) throw Bad();
        return new MarketplaceAccountScope(Text(f["origin"]), Text(f["generation"]), Text(f["steamId"]), Integer(f["character"]),
            authority, Text(f["epoch"]));
    }

    private static MarketplaceAccountBinding Binding(JObject value)
    {
        Fields(value, "schema", "domain", "operation", "descriptor", "sequence");
        Header(value);
        return new MarketplaceAccountBinding(Text(value["operation"]), Text(value["descriptor"]), Integer(value["sequence"]));
    }

    private static MarketplaceNativeSnapshot Snapshot(JObject value)
    {
        Fields(value, "inventory", "balance", "revision", "epoch");
        // Balance must fit an int; a larger value throws OverflowException from the checked cast.
        return new MarketplaceNativeSnapshot(Text(value["inventory"]), checked((int)Integer(value["balance"])), Integer(value["revision"]), Text(value["epoch"]));
    }

    internal static long ValidateBegin(string raw, MarketplaceAccountScope scope, string operation, MarketplaceAccountEffect effect)
    {
        // All nine keys must be present; the optional ids and item appear as JSON null rather than
        // being left out.
        JObject v = Fields(Parse(raw, MaximumBeginBytes), "kind", "operationId", "expectedAccountRevision", "actor", "listingId",
            "expectedRevision", "claimId", "price", "item");
        // Any effect other than the three named ones, including a value outside the enum, maps to
        // "CollectClaim".
        string expected = effect switch
        {
            MarketplaceAccountEffect.None => "CancelListing",
            MarketplaceAccountEffect.DebitCoins => "DebitCoins",
            MarketplaceAccountEffect.DepositItem => "DepositItem",
            _ => "CollectClaim"
        };
        JObject actor = Fields(Obj(v["actor"]), "characterId", "authority", "characterEpoch");
        // Revisions must lie in [0, MaximumSequence) and price in [0, 100000000]. The actor must
        // match the scope exactly: for Character 42, characterId must be the string "42", and
        // authority and characterEpoch must equal the scope's strings.
        if (Text(v["kind"]) != expected || Text(v["operationId"]) != operation
            || Integer(v["expectedAccountRevision"]) < 0 || Integer(v["expectedAccountRevision"]) >= MaximumSequence
            || Integer(v["expectedRevision"]) < 0 || Integer(v["expectedRevision"]) >= MaximumSequence
            || Integer(v["price"]) < 0 || Integer(v["price"]) > 100_000_000
            || Text(actor["characterId"]) != scope.Character.ToString(CultureInfo.InvariantCulture)
            || Text(actor["authority"]) != scope.Authority || Text(actor["characterEpoch"]) != scope.Epoch) throw Bad();
        OptionalId(v["listingId"]);
        OptionalId(v["claimId"]);
        // Item may be null or any object; its contents are not checked here.
        if (!IsNull(v["item"]) && v["item"] is not JObject) throw Bad();
        // Returns the account revision expected after the operation, so an expectedAccountRevision
        // of 7 yields 8.
        return checked(Integer(v["expectedAccountRevision"]) + 1L);
    }

    private static void OptionalId(JToken? value) { if (!IsNull(value) && !MarketplaceLedgerCodec.Id(Text(value))) throw Bad(); }
    private static void Header(JObject value) { if (Integer(value["schema"]) != 2 || Text(value["domain"]) != Domain) throw Bad(); }
    private static bool IsNull(JToken? value) => value?.Type == JTokenType.Null;
    private static JObject Obj(JToken? value) => value as JObject ?? throw Bad();
    /// <summary>
    /// Only JSON strings are accepted; numbers and booleans are not converted to text.
    /// </summary>
    private static string Text(JToken? value) => value?.Type == JTokenType.String ? (string)value! : throw Bad();
    private static bool Bool(JToken? value) => value?.Type == JTokenType.Boolean ? (bool)value! : throw Bad();
    /// <summary>
    /// Only integer tokens pass; a float such as 1.0 is rejected, and an integer beyond the long
    /// range, still typed Integer by Json.NET, fails TryParse on its raw text and is rejected.
    /// </summary>
    private static long Integer(JToken? value) => value?.Type == JTokenType.Integer && long.TryParse(value.ToString(Formatting.None), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long result) ? result : throw Bad();
    private static JObject Fields(JObject value, params string[] fields)
    {
        // Rejects missing keys, extra keys and keys that differ only in case, since names are
        // compared ordinally. Returns the same object so callers can chain the check with reads.
        if (value.Count != fields.Length || fields.Any(name => value.Property(name, StringComparison.Ordinal) is null)
            || value.Properties().Any(property => !fields.Contains(property.Name, StringComparer.Ordinal))) throw Bad();
        return value;
    }

    /// <summary>
    /// No byte order mark; the second argument makes byte counting throw on invalid surrogates
    /// instead of substituting them.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    private static JObject Parse(string raw, int maximum = MaximumBytes)
    {
        // Input shorter than two characters cannot hold even the smallest object "{}".
        if (raw is null || raw.Length < 2 || raw.Length > maximum || Utf8.GetByteCount(raw) > maximum) throw Bad();
        MarketplaceItemsJsonSyntax.Check(raw, MaximumDepth, MaximumTokens);
        // The first pass only counts tokens and rejects comments, which JObject.Load would
        // otherwise skip silently. DateParseHandling.None keeps date-like strings as String tokens
        // so Text accepts them unchanged.
        JsonTextReader counter = new(new StringReader(raw)) { MaxDepth = MaximumDepth, DateParseHandling = DateParseHandling.None };
        using (counter)
        {
            int count = 0;
            while (counter.Read())
                if (++count > MaximumTokens || counter.TokenType == JsonToken.Comment) throw Bad();
        }
        // The second pass builds the object, failing on duplicate property names; JObject.Load
        // also requires the root to be an object.
        JsonTextReader reader = new(new StringReader(raw)) { MaxDepth = MaximumDepth, DateParseHandling = DateParseHandling.None };
        using (reader)
        {
            JObject result = JObject.Load(reader, new JsonLoadSettings
            { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Any token after the root object is trailing content and is rejected.
            if (reader.Read()) throw Bad();
            return result;
        }
    }
}
