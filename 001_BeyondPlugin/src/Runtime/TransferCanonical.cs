/*
 * Produces a deterministic text form of a restricted kind of JSON object and a lowercase SHA-256
 * hex digest of that text, and declares the immutable records used for marketplace account
 * transfers. ItemDigest passes item JSON through MarketplaceItemsCodec's Read and Write, then
 * through CanonicalJson, then through Hash. CanonicalJson first checks size and syntax and scans
 * every token, then loads the object and writes it back with sorted keys, fixed string escaping
 * and normalized integers. The writer state is threaded through the recursive Write by reference,
 * so node counts and output length accumulate over the whole tree. The remaining classes only
 * carry values set in their constructors, apart from actor matching, the transfer's Terminal flag
 * and the state's array copies.
 */
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Plugin.Runtime
{
    internal static class MarketplaceAccountCanonical
    {
        /// <summary>
        /// The encoder writes no byte order mark and throws on invalid input such as an unpaired
        /// surrogate, so both GetByteCount and Hash fail on such text instead of replacing it.
        /// </summary>
        private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        /// <summary>
        /// Two item texts give the same digest whenever the codec's written forms canonicalize to
        /// the same text.
        /// </summary>
        internal static string ItemDigest(string itemJson)
        {
            return Hash(CanonicalJson(
                MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(itemJson))));
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two per byte of the 32-byte hash: a byte of 10
        /// becomes "0a". Invariant culture keeps the formatting independent of the thread culture.
        /// </summary>
        internal static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Strict.GetBytes(text))
                    .Select(value => value.ToString("x2",
                        CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// The root must be a JSON object, because JObject.Load throws on any other first token.
        /// Two characters is the shortest possible input, "{}", and the byte limit is measured in
        /// UTF-8.
        /// </summary>
        internal static string CanonicalJson(string raw)
        {
            if (raw == null || raw.Length < 2 ||
                Strict.GetByteCount(raw) > 65536)
                throw Invalid();
            // The 16 and 16384 passed here are the same numbers used below as the reader depth and
            // the token limit.
            MarketplaceItemsJsonSyntax.Check(raw, 16, 16384);
            // First pass counts tokens and rejects comments, floats and undefined. Any number with
            // a fraction or an exponent, such as 1.0 or 1e3, reads as Float, so only integers get
            // through. Without this pass, comments would be skipped silently by the load below.
            using (var scan = Reader(raw))
            {
                int tokens = 0;
                while (scan.Read())
                    if (++tokens > 16384 || scan.TokenType == JsonToken.Comment ||
                        scan.TokenType == JsonToken.Float ||
                        scan.TokenType == JsonToken.Undefined) throw Invalid();
            }
            using (var parsed = Reader(raw))
            {
                // Duplicate keys throw here, so an object such as {"a":1,"a":2} cannot hash the
                // same as one of its variants.
                var root = JObject.Load(parsed, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling =
                        DuplicatePropertyNameHandling.Error
                });
                // Anything other than whitespace after the root object is rejected instead of
                // being ignored.
                if (parsed.Read()) throw Invalid();
                var writer = new CanonicalWriter
                {
                    text = new StringBuilder()
                };
                Write(root, 0, ref writer);
                return writer.text.ToString();
            }
        }

        /// <summary>
        /// Dates are left unparsed so that date-like strings stay String tokens; parsed dates would
        /// reach the default case in Write and be rejected.
        /// </summary>
        private static JsonTextReader Reader(string raw)
        {
            return new JsonTextReader(new StringReader(raw))
            {
                MaxDepth = 16,
                DateParseHandling = DateParseHandling.None
            };
        }

        private static InvalidDataException Invalid()
        {
            return new InvalidDataException(
                "Unsupported account-transfer canonical data.");
        }

        /// <summary>
        /// Passed by ref through every recursive call, so nodes counts the whole tree; a copy
        /// passed by value would restart the count in each branch.
        /// </summary>
        private struct CanonicalWriter
        {
            public StringBuilder text;
            public int nodes;
        }

        private static void Text(string value, ref CanonicalWriter writer)
        {
            writer.text.Append('"');
            foreach (char character in value)
            {
                if (character == '"') writer.text.Append("\\\"");
                else if (character == '\\') writer.text.Append("\\\\");
                else if (character >= 32 && character <= 126)
                    writer.text.Append(character);
                else writer.text.Append("\\u" + ((int)character).ToString("x4",
                    CultureInfo.InvariantCulture));
            }
            writer.text.Append('"');
        }

        /// <summary>
        /// Every token written adds one to nodes, including property values and array items. The
        /// root starts at depth 0 and each object or array level adds one.
        /// </summary>
        private static void Write(
            JToken value, int depth, ref CanonicalWriter writer)
        {
            writer.nodes++;
            if (writer.nodes > 16384 || depth > 16) throw Invalid();
            switch (value.Type)
            {
                case JTokenType.Object:
                    writer.text.Append('{');
                    bool first = true;
                    // Ordinal ordering compares UTF-16 code units and ignores culture, so "B"
                    // (0x42) sorts before "a" (0x61).
                    foreach (JProperty property in
                        ((JObject)value).Properties().OrderBy(
                            entry => entry.Name, StringComparer.Ordinal))
                    {
                        if (!first) writer.text.Append(',');
                        first = false;
                        Text(property.Name, ref writer);
                        writer.text.Append(':');
                        Write(property.Value, depth + 1, ref writer);
                    }
                    writer.text.Append('}');
                    break;
                case JTokenType.Array:
                    writer.text.Append('[');
                    bool element = true;
                    // Array items keep their input order; only object keys are reordered.
                    foreach (JToken item in (JArray)value)
                    {
                        if (!element) writer.text.Append(',');
                        element = false;
                        Write(item, depth + 1, ref writer);
                    }
                    writer.text.Append(']');
                    break;
                case JTokenType.String:
                    // A string token with a null value is rejected rather than written as null.
                    Text(value.Value<string>() ?? throw Invalid(), ref writer);
                    break;
                case JTokenType.Integer:
                    // Integers that fit in long are reparsed and reprinted in invariant culture.
                    // Values above long.MaxValue go through ulong with no sign allowed, so
                    // 18446744073709551615 is accepted but 18446744073709551616 and anything below
                    // long.MinValue throw.
                    string integer = value.ToString(Formatting.None);
                    if (long.TryParse(integer, NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out long signed))
                        writer.text.Append(signed.ToString(
                            CultureInfo.InvariantCulture));
                    else if (ulong.TryParse(integer, NumberStyles.None,
                        CultureInfo.InvariantCulture, out ulong unsigned))
                        writer.text.Append(unsigned.ToString(
                            CultureInfo.InvariantCulture));
                    else throw Invalid();
                    break;
                case JTokenType.Boolean:
                    writer.text.Append(value.Value<bool>() ? "true" : "false");
                    break;
                case JTokenType.Null:
                    writer.text.Append("null");
                    break;
                default:
                    throw Invalid();
            }
            // The output limit is checked after each node is finished, so an oversized tree fails
            // partway through writing.
            if (writer.text.Length > 393216) throw Invalid();
        }
    }

    /// <summary>
    /// Holds the generation, account key, operation, expected and current account revisions and the
    /// actor as readonly fields set once by the constructor.
    /// </summary>
    internal sealed class MarketplaceAccountPreparationFence
    {
        internal readonly string Generation;
        internal readonly string AccountKey;
        internal readonly string OperationId;
        internal readonly long ExpectedAccountRevision;
        internal readonly long AccountRevision;
        internal readonly MarketplaceAccountActor Actor;

        internal MarketplaceAccountPreparationFence(
            string generation, string accountKey, string operation,
            long expected, long revision, MarketplaceAccountActor actor)
        {
            Generation = generation;
            AccountKey = accountKey;
            OperationId = operation;
            ExpectedAccountRevision = expected;
            AccountRevision = revision;
            Actor = actor;
        }
    }

    internal sealed class MarketplaceAccountActor
    {
        internal string CharacterId { get; }
        internal string Authority { get; }
        internal string CharacterEpoch { get; }
        internal MarketplaceAccountActor(
            string characterId, string authority, string characterEpoch)
        {
            CharacterId = characterId;
            Authority = authority;
            CharacterEpoch = characterEpoch;
        }

        /// <summary>
        /// All three strings must match under ordinal string equality. A null other gives false,
        /// and two actors with the same null field count as matching on that field.
        /// </summary>
        internal bool Matches(MarketplaceAccountActor other)
        {
            return other != null && CharacterId == other.CharacterId &&
                Authority == other.Authority &&
                CharacterEpoch == other.CharacterEpoch;
        }
    }

    internal sealed class MarketplaceAccountBegin
    {
        internal MarketplaceAccountKind Kind { get; }
        internal string OperationId { get; }
        internal long ExpectedAccountRevision { get; }
        internal MarketplaceAccountActor Actor { get; }
        internal string ListingId { get; }
        internal long ExpectedRevision { get; }
        internal string ClaimId { get; }
        internal int Price { get; }
        internal string ItemJson { get; }
        /// <summary>
        /// Only kind, operation, expected account revision and actor are required. The listing,
        /// revision, claim, price and item arguments default to null or zero when a caller leaves
        /// them out.
        /// </summary>
        internal MarketplaceAccountBegin(
            MarketplaceAccountKind kind, string operationId,
            long expectedAccountRevision, MarketplaceAccountActor actor,
            string listingId = null, long expectedRevision = 0,
            string claimId = null, int price = 0, string itemJson = null)
        {
            Kind = kind;
            OperationId = operationId;
            ExpectedAccountRevision = expectedAccountRevision;
            Actor = actor;
            ListingId = listingId;
            ExpectedRevision = expectedRevision;
            ClaimId = claimId;
            Price = price;
            ItemJson = itemJson;
        }
    }

    /// <summary>
    /// Carries a step together with the revision the caller expects, the acting actor and two hash
    /// strings.
    /// </summary>
    internal sealed class MarketplaceAccountAdvance
    {
        internal MarketplaceAccountStep Step { get; }
        internal long ExpectedRevision { get; }
        internal MarketplaceAccountActor Actor { get; }
        internal string DescriptorHash { get; }
        internal string NativeCheckpointHash { get; }
        internal MarketplaceAccountAdvance(
            MarketplaceAccountStep step, long expectedRevision,
            MarketplaceAccountActor actor, string descriptorHash,
            string nativeCheckpointHash)
        {
            Step = step;
            ExpectedRevision = expectedRevision;
            Actor = actor;
            DescriptorHash = descriptorHash;
            NativeCheckpointHash = nativeCheckpointHash;
        }
    }

    /// <summary>
    /// Same values as an advance apart from the step.
    /// </summary>
    internal sealed class MarketplaceAccountRetire
    {
        internal long ExpectedRevision { get; }
        internal MarketplaceAccountActor Actor { get; }
        internal string DescriptorHash { get; }
        internal string NativeCheckpointHash { get; }
        internal MarketplaceAccountRetire(
            long expectedRevision, MarketplaceAccountActor actor,
            string descriptorHash, string nativeCheckpointHash)
        {
            ExpectedRevision = expectedRevision;
            Actor = actor;
            DescriptorHash = descriptorHash;
            NativeCheckpointHash = nativeCheckpointHash;
        }
    }

    internal sealed class MarketplaceAccountTransfer
    {
        internal string Id { get; }
        internal long Sequence { get; }
        internal long Revision { get; }
        internal MarketplaceAccountKind Kind { get; }
        internal MarketplaceAccountPhase Phase { get; }
        internal MarketplaceAccountActor Actor { get; }
        internal string ListingId { get; }
        internal long ListingRevision { get; }
        internal string ClaimId { get; }
        internal int Coins { get; }
        internal int Price { get; }
        internal string PayloadDigest { get; }
        internal string DescriptorHash { get; }
        internal string NativeCheckpointHash { get; }
        internal MarketplaceTradeResult Result { get; }
        /// <summary>
        /// Committed and Rejected are the only terminal phases; every other phase reports false.
        /// </summary>
        internal bool Terminal => Phase == MarketplaceAccountPhase.Committed ||
            Phase == MarketplaceAccountPhase.Rejected;

        internal MarketplaceAccountTransfer(
            string id, long sequence, long revision,
            MarketplaceAccountKind kind, MarketplaceAccountPhase phase,
            MarketplaceAccountActor actor, string listingId,
            long listingRevision, string claimId, int coins, int price,
            string payloadDigest, string descriptorHash,
            string nativeCheckpointHash, MarketplaceTradeResult result)
        {
            Id = id;
            Sequence = sequence;
            Revision = revision;
            Kind = kind;
            Phase = phase;
            Actor = actor;
            ListingId = listingId;
            ListingRevision = listingRevision;
            ClaimId = claimId;
            Coins = coins;
            Price = price;
            PayloadDigest = payloadDigest;
            DescriptorHash = descriptorHash;
            NativeCheckpointHash = nativeCheckpointHash;
            Result = result;
        }
    }

    /// <summary>
    /// Summary of a claim without its item JSON; MarketplaceAccountClaim pairs a summary with the
    /// item text.
    /// </summary>
    internal sealed class MarketplaceAccountOwnedClaim
    {
        internal string Id { get; }
        internal string ListingId { get; }
        internal long Revision { get; }
        internal long ListingRevision { get; }
        internal MarketplaceTradeClaimKind Kind { get; }
        internal int Coins { get; }
        internal string CollectorTicketId { get; }

        internal MarketplaceAccountOwnedClaim(
            string id, string listingId, long revision,
            long listingRevision, MarketplaceTradeClaimKind kind,
            int coins, string collectorTicketId)
        {
            Id = id;
            ListingId = listingId;
            Revision = revision;
            ListingRevision = listingRevision;
            Kind = kind;
            Coins = coins;
            CollectorTicketId = collectorTicketId;
        }
    }

    internal sealed class MarketplaceAccountClaim
    {
        internal MarketplaceAccountOwnedClaim Summary { get; }
        internal string ItemJson { get; }

        internal MarketplaceAccountClaim(
            MarketplaceAccountOwnedClaim summary, string itemJson)
        {
            Summary = summary;
            ItemJson = itemJson;
        }
    }

    internal sealed class MarketplaceAccountState
    {
        internal string Generation { get; }
        internal long Revision { get; }
        internal MarketplaceOwnedListing[] Listings { get; }
        internal MarketplaceOwnedListing[] Reservations { get; }
        internal MarketplaceAccountOwnedClaim[] Claims { get; }
        internal MarketplaceAccountTransfer[] Transfers { get; }

        internal MarketplaceAccountState(
            string generation, long revision,
            MarketplaceOwnedListing[] listings,
            MarketplaceOwnedListing[] reservations,
            MarketplaceAccountOwnedClaim[] claims,
            MarketplaceAccountTransfer[] transfers)
        {
            Generation = generation;
            Revision = revision;
            // Each array is shallow-copied, so later changes to the caller's arrays do not show
            // here, but the element objects are shared. A null array argument throws when Clone is
            // called on it.
            Listings = (MarketplaceOwnedListing[])listings.Clone();
            Reservations = (MarketplaceOwnedListing[])reservations.Clone();
            Claims = (MarketplaceAccountOwnedClaim[])claims.Clone();
            Transfers = (MarketplaceAccountTransfer[])transfers.Clone();
        }
    }
}
