/*
 * Turns marketplace trade commands into JSON for sending, and reads JSON replies (an owned-state
 * snapshot, a listing, a claim, a result) back into immutable records. Outgoing commands go
 * through ValidateCommand and then Json. Incoming bytes go through Parse, which checks size,
 * UTF-8, syntax, token count and duplicate keys. Fields then requires an exact key set, and the
 * typed readers Text, Id, Number and EnumValue check each value. Any rule that fails throws the
 * InvalidDataException built by Invalid(). FollowUp builds the next command from a native proof,
 * so that command passes the same checks as any other.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Holds one trade command. The constructor accepts any mix of values, and unused fields
    /// default to null or 0. Which fields must be set, and which must stay empty, depends on Kind
    /// and is enforced only by ValidateCommand.
    /// </summary>
    internal sealed class MarketplaceTradeCommand
    {
        internal MarketplaceTradeKind Kind { get; }
        internal string OperationId { get; }
        internal long Sequence { get; }
        internal string ListingId { get; }
        internal long ExpectedRevision { get; }
        internal string ItemJson { get; }
        internal int Price { get; }
        internal string NativeCheckpointHash { get; }
        internal string ClaimId { get; }

        internal MarketplaceTradeCommand(
            MarketplaceTradeKind kind,
            string operationId,
            long sequence,
            string listingId = null,
            long expectedRevision = 0,
            string itemJson = null,
            int price = 0,
            string nativeCheckpointHash = null,
            string claimId = null)
        {
            Kind = kind;
            OperationId = operationId;
            Sequence = sequence;
            ListingId = listingId;
            ExpectedRevision = expectedRevision;
            ItemJson = itemJson;
            Price = price;
            NativeCheckpointHash = nativeCheckpointHash;
            ClaimId = claimId;
        }
    }

    /// <summary>
    /// Holds the outcome of one command. The Result parser accepts Success only when ListingId is
    /// present and Revision is non-zero.
    /// </summary>
    internal sealed class MarketplaceTradeResult
    {
        internal bool Success { get; }
        internal string Code { get; }
        internal string ListingId { get; }
        internal long Revision { get; }
        internal string ClaimId { get; }

        internal MarketplaceTradeResult(bool success, string code, string listingId, long revision, string claimId)
        {
            Success = success;
            Code = code;
            ListingId = listingId;
            Revision = revision;
            ClaimId = claimId;
        }
    }

    /// <summary>
    /// Pairs a sent command with the result that answered it.
    /// </summary>
    internal sealed class MarketplaceCommandReply
    {
        internal MarketplaceTradeCommand Request { get; }
        internal MarketplaceTradeResult Result { get; }

        internal MarketplaceCommandReply(MarketplaceTradeCommand request, MarketplaceTradeResult result)
        {
            Request = request;
            Result = result;
        }
    }

    /// <summary>
    /// Summarises a listing without its item payload. ReadState uses this one type for both active
    /// listings and reservations.
    /// </summary>
    internal sealed class MarketplaceOwnedListing
    {
        internal string Id { get; }
        internal long Revision { get; }
        internal MarketplaceTradeState State { get; }
        internal int Price { get; }

        internal MarketplaceOwnedListing(string id, long revision, MarketplaceTradeState state, int price)
        {
            Id = id;
            Revision = revision;
            State = state;
            Price = price;
        }
    }

    /// <summary>
    /// Summarises a claim without its item payload. ReadState has already checked that Id is
    /// derived from ListingId and Kind.
    /// </summary>
    internal sealed class MarketplaceOwnedClaim
    {
        internal string Id { get; }
        internal string ListingId { get; }
        internal long Revision { get; }
        internal MarketplaceTradeClaimKind Kind { get; }
        internal int Coins { get; }

        internal MarketplaceOwnedClaim(string id, string listingId, long revision, MarketplaceTradeClaimKind kind, int coins)
        {
            Id = id;
            ListingId = listingId;
            Revision = revision;
            Kind = kind;
            Coins = coins;
        }
    }

    /// <summary>
    /// Holds a snapshot of the caller's marketplace state. LastSequence 0 means no command has been
    /// recorded, and in that case the three Last* fields are all empty or null together.
    /// </summary>
    internal sealed class MarketplaceOwnedState
    {
        internal string Generation { get; }
        internal long LastSequence { get; }
        internal string LastOperationId { get; }
        internal string LastPayloadHash { get; }
        internal MarketplaceTradeResult LastResult { get; }
        internal MarketplaceOwnedListing[] Listings { get; }
        internal MarketplaceOwnedListing[] Reservations { get; }
        internal MarketplaceOwnedClaim[] Claims { get; }

        internal MarketplaceOwnedState(
            string generation,
            long lastSequence,
            string lastOperationId,
            string lastPayloadHash,
            MarketplaceTradeResult lastResult,
            MarketplaceOwnedListing[] listings,
            MarketplaceOwnedListing[] reservations,
            MarketplaceOwnedClaim[] claims)
        {
            Generation = generation;
            LastSequence = lastSequence;
            LastOperationId = lastOperationId;
            LastPayloadHash = lastPayloadHash;
            LastResult = lastResult;
            // The arrays are copied (a shallow copy), so later writes to the caller's arrays do
            // not change this snapshot. The element objects are shared, but they are immutable.
            Listings = (MarketplaceOwnedListing[])listings.Clone();
            Reservations = (MarketplaceOwnedListing[])reservations.Clone();
            Claims = (MarketplaceOwnedClaim[])claims.Clone();
        }
    }

    /// <summary>
    /// Holds a full listing. ItemJson is the item after the codec has read it and written it back
    /// out.
    /// </summary>
    internal sealed class MarketplaceTradeListing
    {
        internal string Id { get; }
        internal long Revision { get; }
        internal MarketplaceTradeState State { get; }
        internal int Price { get; }
        internal string ItemJson { get; }

        internal MarketplaceTradeListing(string id, long revision, MarketplaceTradeState state, int price, string itemJson)
        {
            Id = id;
            Revision = revision;
            State = state;
            Price = price;
            ItemJson = itemJson;
        }
    }

    /// <summary>
    /// Holds a full claim. SellerCoins claims carry coins and no item. All other kinds carry an
    /// item and zero coins.
    /// </summary>
    internal sealed class MarketplaceTradeClaim
    {
        internal string Id { get; }
        internal string ListingId { get; }
        internal long Revision { get; }
        internal MarketplaceTradeClaimKind Kind { get; }
        internal int Coins { get; }
        internal string ItemJson { get; }

        internal MarketplaceTradeClaim(string id, string listingId, long revision, MarketplaceTradeClaimKind kind, int coins, string itemJson)
        {
            Id = id;
            ListingId = listingId;
            Revision = revision;
            Kind = kind;
            Coins = coins;
            ItemJson = itemJson;
        }
    }

    internal static class MarketplaceTradingWire
    {
        /// <summary>
        /// Produces compact JSON with camelCase keys. An invalid command throws before anything is
        /// serialized.
        /// </summary>
        internal static string WriteCommand(MarketplaceTradeCommand command)
        {
            ValidateCommand(command);
            return Json(command, false).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Hashes the same fields as WriteCommand, but with PascalCase keys. ValidateCommand
        /// requires ItemJson for List and forbids it for every other kind, so the ItemJson check
        /// here rejects exactly the List commands.
        /// </summary>
        internal static string ReplayHash(MarketplaceTradeCommand command)
        {
            ValidateCommand(command);
            if (command.ItemJson != null)
            {
                throw new InvalidOperationException("Item command replay requires its exact service witness.");
            }

            return MarketplaceLedgerCodec.Hash(Json(command, true).ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Maps the proof's effect to the next command: ReleaseReservation becomes
        /// ReleaseReservation, DebitCoins becomes CompleteDebit, and any other effect becomes
        /// CompleteAdmission. Price and ItemJson keep their defaults of 0 and null, which
        /// ValidateCommand requires for every kind except List.
        /// </summary>
        internal static MarketplaceTradeCommand FollowUp(MarketplaceNativeProof proof)
        {
            MarketplaceLedgerIntent intent = proof.Intent;
            MarketplaceTradeKind kind = intent.Effect == MarketplaceNativeEffect.ReleaseReservation
                ? MarketplaceTradeKind.ReleaseReservation
                : intent.Effect == MarketplaceNativeEffect.DebitCoins
                    ? MarketplaceTradeKind.CompleteDebit
                    : MarketplaceTradeKind.CompleteAdmission;
            return new MarketplaceTradeCommand(
                kind,
                intent.OperationId,
                intent.Sequence,
                intent.ListingId,
                intent.ExpectedRevision,
                nativeCheckpointHash: proof.CheckpointHash,
                claimId: intent.ClaimId.Length == 0 ? null : intent.ClaimId);
        }

        /// <summary>
        /// Reads a state document of at most 65536 bytes. All eight top-level keys must be present,
        /// and no other key is allowed.
        /// </summary>
        internal static MarketplaceOwnedState ReadState(byte[] bytes)
        {
            JObject root = Fields(Parse(bytes, 65536), "generation", "lastSequence", "lastOperationId", "lastPayloadHash",
                "lastResult", "listings", "reservations", "claims");

            string generation = Id(root, "generation");
            // The upper bound is long.MaxValue minus 2.
            long lastSequence = Number(root, "lastSequence", 0, 9223372036854775805);
            string lastOperation = Text(root, "lastOperationId", 32);
            string lastPayload = Text(root, "lastPayloadHash", 64);
            // Fields has already required the key, so this check separates an explicit JSON null
            // (no result) from an object, which must parse as a full result.
            MarketplaceTradeResult lastResult =
                root["lastResult"] == null || root["lastResult"].Type == JTokenType.Null ? null : Result(Object(root, "lastResult"));
            // The recorded history must be all-or-nothing. With sequence 0, the operation id and
            // payload hash must be empty and the result must be null. With a non-zero sequence,
            // all three must be present, the operation must be a valid id and the payload a
            // digest. For example, lastSequence 5 with an empty lastOperationId throws.
            if ((lastSequence == 0) != (lastOperation.Length == 0) ||
                (lastSequence == 0) != (lastPayload.Length == 0) ||
                (lastSequence == 0) != (lastResult == null) ||
                (lastSequence != 0 && !MarketplaceLedgerCodec.Id(lastOperation)) ||
                (lastSequence != 0 && !MarketplaceLedgerCodec.Digest(lastPayload)))
            {
                throw Invalid();
            }

            MarketplaceOwnedListing[] listings = ReadListings("listings");
            MarketplaceOwnedListing[] reservations = ReadListings("reservations");
            // This local function is declared after its two calls, which C# allows. Listings and
            // reservations share one schema, and each price must fall between 1 and 100,000,000,
            // so the int cast cannot overflow.
            MarketplaceOwnedListing[] ReadListings(string key) => Array(root, key).Select(t =>
            {
                JObject item = t as JObject ?? throw Invalid();
                JObject value = Fields(item, "id", "revision", "state", "price");
                return new MarketplaceOwnedListing(
                    Id(value, "id"),
                    Number(value, "revision", 1, 9223372036854775805),
                    EnumValue<MarketplaceTradeState>(value, "state"),
                    (int)Number(value, "price", 1, 100000000));
            }).ToArray();
            MarketplaceOwnedClaim[] claims = Array(root, "claims").Select(t =>
            {
                JObject value = Fields(t as JObject ?? throw Invalid(), "id", "listingId", "revision", "kind", "coins");
                MarketplaceOwnedClaim claim = new MarketplaceOwnedClaim(
                    Id(value, "id"),
                    Id(value, "listingId"),
                    Number(value, "revision", 1, 9223372036854775805),
                    EnumValue<MarketplaceTradeClaimKind>(value, "kind"),
                    (int)Number(value, "coins", 0, 100000000));
                // Rejects a claim whose id does not match its listing and kind, or whose coins do
                // not fit its kind.
                ValidateClaim(claim.Id, claim.ListingId, claim.Kind, claim.Coins);
                return claim;
            }).ToArray();

            // Array already limits each collection to 20 entries, and this check also limits their
            // combined total to 20. Listings may only be Listed, SaleFailed or CancellationFailed.
            // Reservations may only be Reserved. Ids must be distinct across all three collections
            // under ordinal comparison, so a claim that reuses a listing's id fails.
            if (listings.Length + reservations.Length + claims.Length > 20 ||
                listings.Any(x => x.State != MarketplaceTradeState.Listed && x.State != MarketplaceTradeState.SaleFailed &&
                    x.State != MarketplaceTradeState.CancellationFailed) ||
                reservations.Any(x => x.State != MarketplaceTradeState.Reserved) ||
                listings.Select(x => x.Id).Concat(reservations.Select(x => x.Id)).Concat(claims.Select(x => x.Id))
                    .Distinct(StringComparer.Ordinal).Count() != listings.Length + reservations.Length + claims.Length)
            {
                throw Invalid();
            }

            return new MarketplaceOwnedState(generation, lastSequence, lastOperation, lastPayload, lastResult,
                listings, reservations, claims);
        }

        /// <summary>
        /// Reads one listing of at most 81920 bytes. The summary is checked and then thrown away.
        /// The item is passed through the codec, so the returned ItemJson is in the codec's own
        /// form rather than the raw input.
        /// </summary>
        internal static MarketplaceTradeListing ReadListing(byte[] bytes)
        {
            JObject value = Fields(Parse(bytes, 81920), "id", "revision", "state", "item", "summary", "price");
            Summary(Object(value, "summary"));
            string item = Item(Object(value, "item"));
            return new MarketplaceTradeListing(
                Id(value, "id"),
                Number(value, "revision", 1, 9223372036854775805),
                EnumValue<MarketplaceTradeState>(value, "state"),
                (int)Number(value, "price", 1, 100000000),
                item);
        }

        /// <summary>
        /// Reads one claim of at most 81920 bytes. The id, kind and coins are checked together
        /// before the optional item is parsed.
        /// </summary>
        internal static MarketplaceTradeClaim ReadClaim(byte[] bytes)
        {
            JObject value = Fields(
                Parse(bytes, 81920),
                "id",
                "listingId",
                "revision",
                "kind",
                "coins",
                "item");
            string id = Id(value, "id");
            string listing = Id(value, "listingId");
            MarketplaceTradeClaimKind kind = EnumValue<MarketplaceTradeClaimKind>(value, "kind");
            int coins = (int)Number(value, "coins", 0, 100000000);
            ValidateClaim(id, listing, kind, coins);
            string itemJson = value["item"] == null || value["item"].Type == JTokenType.Null ? null : Item(Object(value, "item"));
            // SellerCoins claims must have a null item, and every other kind must have one.
            // Together with ValidateClaim, this ties each kind to exactly one of coins or item.
            if (kind == MarketplaceTradeClaimKind.SellerCoins ? itemJson != null : itemJson == null)
            {
                throw Invalid();
            }

            return new MarketplaceTradeClaim(
                id,
                listing,
                Number(value, "revision", 1, 9223372036854775805),
                kind,
                coins,
                itemJson);
        }

        /// <summary>
        /// Reads a stand-alone result document of at most 65536 bytes.
        /// </summary>
        internal static MarketplaceTradeResult ReadResult(byte[] bytes)
        {
            return Result(Parse(bytes, 65536));
        }

        /// <summary>
        /// Requires all six keys. The message is checked for length and characters but is not kept.
        /// </summary>
        private static MarketplaceTradeResult Result(JObject value)
        {
            Fields(value, "success", "code", "message", "listingId", "revision", "claimId");
            if (value["success"] == null || value["success"].Type != JTokenType.Boolean)
            {
                throw Invalid();
            }
            string code = Text(value, "code", 64);
            // The code must be non-empty and contain only lowercase ASCII letters and underscores.
            // So "ok" passes, while "OK" and "ok-1" both throw.
            if (code.Length == 0 || code.Any(c => (c < 'a' || c > 'z') && c != '_'))
            {
                throw Invalid();
            }
            Text(value, "message", 512);
            string listing = OptionalId(value, "listingId");
            string claim = OptionalId(value, "claimId");
            // This bound is long.MaxValue minus 1, one higher than the bound used for revisions
            // elsewhere in this class.
            long revision = Number(value, "revision", 0, 9223372036854775806);
            bool success = value.Value<bool>("success");
            // A failed result may leave the listing and revision empty, but a successful one must
            // name both.
            if (success && (listing == null || revision == 0))
            {
                throw Invalid();
            }

            return new MarketplaceTradeResult(success, code, listing, revision, claim);
        }

        /// <summary>
        /// Writes all nine keys on every call, using explicit JSON null for missing values, so the
        /// key set never varies. With pascal true, Key raises the first letter, so "operationId"
        /// becomes "OperationId". Kind is written as its enum name, and the item is embedded as a
        /// parsed object rather than a string.
        /// </summary>
        private static JObject Json(MarketplaceTradeCommand command, bool pascal)
        {
            string Key(string value) => pascal ? char.ToUpperInvariant(value[0]) + value.Substring(1) : value;
            JObject result = new JObject
            {
                [Key("kind")] = command.Kind.ToString(),
                [Key("operationId")] = command.OperationId,
                [Key("sequence")] = command.Sequence,
                [Key("listingId")] = command.ListingId == null ? JValue.CreateNull() : new JValue(command.ListingId),
                [Key("expectedRevision")] = command.ExpectedRevision,
                [Key("item")] = command.ItemJson == null ? JValue.CreateNull() : JObject.Parse(command.ItemJson),
                [Key("price")] = command.Price,
                [Key("nativeCheckpointHash")] = command.NativeCheckpointHash == null ? JValue.CreateNull() : new JValue(command.NativeCheckpointHash),
                [Key("claimId")] = command.ClaimId == null ? JValue.CreateNull() : new JValue(command.ClaimId)
            };
            return result;
        }

        /// <summary>
        /// Sequence must lie between 1 and long.MaxValue minus 2. A List command has no listing id,
        /// revision, checkpoint or claim, and it needs an item the codec can read and a price
        /// between 1 and 100,000,000.
        /// </summary>
        private static void ValidateCommand(MarketplaceTradeCommand command)
        {
            if (command == null || !Enum.IsDefined(typeof(MarketplaceTradeKind), command.Kind) ||
                !MarketplaceLedgerCodec.Id(command.OperationId) || command.Sequence < 1 || command.Sequence >= 9223372036854775806)
            {
                throw Invalid();
            }
            if (command.Kind == MarketplaceTradeKind.List)
            {
                if (command.ListingId != null || command.ExpectedRevision != 0 || command.ItemJson == null ||
                    command.Price < 1 || command.Price > 100000000 || command.NativeCheckpointHash != null ||
                    command.ClaimId != null)
                {
                    throw Invalid();
                }
                MarketplaceItemsCodec.Read(command.ItemJson);
                return;
            }

            // Every kind other than List needs a valid listing id and a revision of at least 1,
            // and must have no item and a price of 0. Only AcknowledgeClaim carries a claim id,
            // and it must be a valid one.
            bool invalid = !MarketplaceLedgerCodec.Id(command.ListingId) ||
                command.ExpectedRevision < 1 || command.ExpectedRevision >= 9223372036854775806 ||
                command.ItemJson != null || command.Price != 0 ||
                (command.Kind == MarketplaceTradeKind.AcknowledgeClaim
                    ? !MarketplaceLedgerCodec.Id(command.ClaimId)
                    : command.ClaimId != null);
            if (!invalid)
            {
                // Reserve and CancelListing must not carry a checkpoint hash. Every other kind
                // except List must carry a valid digest.
                invalid = (command.Kind == MarketplaceTradeKind.Reserve || command.Kind == MarketplaceTradeKind.CancelListing)
                    ? command.NativeCheckpointHash != null
                    : !MarketplaceLedgerCodec.Digest(command.NativeCheckpointHash);
            }

            if (invalid)
            {
                throw Invalid();
            }
        }

        /// <summary>
        /// Reads the item and writes it back out, so both the item's checks and its output form
        /// come from MarketplaceItemsCodec.
        /// </summary>
        private static string Item(JObject value)
        {
            return MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(value.ToString(Newtonsoft.Json.Formatting.None)));
        }

        /// <summary>
        /// A claim id must equal the first 32 characters of the hash of the listing id, a colon and
        /// the kind name. For listing "abc" and SellerCoins, the hashed text is "abc:SellerCoins".
        /// SellerCoins needs at least 1 coin, and every other kind needs exactly 0.
        /// </summary>
        private static void ValidateClaim(string id, string listing, MarketplaceTradeClaimKind kind, int coins)
        {
            if (id != MarketplaceLedgerCodec.Hash(listing + ":" + kind).Substring(0, 32) ||
                (kind == MarketplaceTradeClaimKind.SellerCoins ? coins < 1 : coins != 0))
            {
                throw Invalid();
            }
        }

        private static void Summary(JObject value)
        {
            // The property count picks the schema. Exactly 5 properties means the legacy shape,
            // and any other count must match the 9-field shape or Fields throws.
            bool legacy = value.Count == 5;
            if (legacy)
            {
                Fields(value, "prefab", "rarity", "quality", "itemLevel", "affixCount");
            }
            else
            {
                Fields(value, "prefab", "rarity", "quality", "itemLevel", "affixCount",
                    "displayName", "itemType", "family", "stack");
            }
            string prefab = Text(value, "prefab", 96);
            string rarity = Text(value, "rarity", 16);
            // A legacy prefab only has to be non-empty and use letters, digits, '-', '.' or '_'.
            // The newer shape must instead pass MarketplacePrefabNames.Current.
            bool legacyPrefab = prefab.Length == 0 || prefab.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '.' && c != '_');
            if ((legacy ? legacyPrefab : !MarketplacePrefabNames.Current(prefab)) ||
                !MarketplaceQuery.RarityIds.Contains(rarity))
            {
                throw Invalid();
            }
            Number(value, "quality", 1, 1000);
            Number(value, "itemLevel", 0, 100000);
            Number(value, "affixCount", 0, 128);
            if (!legacy)
            {
                string displayName = Text(value, "displayName", 96);
                string itemType = Text(value, "itemType", 48);
                string family = Text(value, "family", 32);
                MarketplacePresentation.Plain(displayName, 96);
                // The family must be non-empty and use only lowercase ASCII letters, '-' or '_'.
                // The item type must be one MarketplaceEquipmentTypes recognises.
                if (displayName.Length == 0 || displayName.Contains('\n') ||
                    !MarketplaceEquipmentTypes.Known(itemType) ||
                    family.Length == 0 || family.Any(c => (c < 'a' || c > 'z') && c != '-' && c != '_'))
                {
                    throw Invalid();
                }
                Number(value, "stack", 1, 1000000);
            }
        }

        /// <summary>
        /// Accepts between 2 and maximum bytes. The strict UTF-8 decoder throws on malformed bytes
        /// with its own exception, not Invalid().
        /// </summary>
        private static JObject Parse(byte[] bytes, int maximum)
        {
            if (bytes == null || bytes.Length < 2 || bytes.Length > maximum)
            {
                throw Invalid();
            }

            string text = new UTF8Encoding(false, true).GetString(bytes);
            MarketplaceItemsJsonSyntax.Check(text, 12, 8192);
            // The first pass only counts tokens. It rejects more than 16384 tokens and any
            // comment, and depth beyond 16 makes the reader throw. DateParseHandling.None keeps
            // strings that look like dates as String tokens, so Text still accepts them.
            using (JsonTextReader scan = new JsonTextReader(new StringReader(text))
            {
                MaxDepth = 16,
                DateParseHandling = DateParseHandling.None
            })
            {
                int tokens = 0;
                while (scan.Read())
                {
                    if (++tokens > 16384 || scan.TokenType == JsonToken.Comment)
                    {
                        throw Invalid();
                    }
                }
            }

            using (JsonTextReader reader = new JsonTextReader(new StringReader(text))
            {
                MaxDepth = 16,
                DateParseHandling = DateParseHandling.None
            })
            {
                // Loading fails if the root is not an object or if a property name repeats.
                JObject result = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                // Any token after the root object, such as a second object, makes the document
                // invalid.
                if (reader.Read())
                {
                    throw Invalid();
                }
                return result;
            }
        }

        /// <summary>
        /// A JObject cannot hold a name twice, so matching the count and requiring every name to be
        /// in the list together force the exact key set, in any order. For example, an object with
        /// only "id" and "revision" fails a four-key check on the count alone.
        /// </summary>
        private static JObject Fields(JObject value, params string[] fields)
        {
            if (value.Count != fields.Length || value.Properties().Any(p => !fields.Contains(p.Name, StringComparer.Ordinal)))
            {
                throw Invalid();
            }
            return value;
        }

        /// <summary>
        /// A missing key, a JSON null or any value that is not an object throws.
        /// </summary>
        private static JObject Object(JObject value, string key) =>
            value[key] as JObject ?? throw Invalid();

        private static JArray Array(JObject value, string key)
        {
            if (!(value[key] is JArray items) || items.Count > 20)
            {
                throw Invalid();
            }
            return items;
        }

        /// <summary>
        /// The value must be a JSON string, and the empty string is allowed. Length is counted in
        /// UTF-16 code units. Control characters, format characters and any surrogate are rejected,
        /// so a character outside the Basic Multilingual Plane fails.
        /// </summary>
        private static string Text(JObject value, string key, int maximum)
        {
            if (value[key] == null || value[key].Type != JTokenType.String)
            {
                throw Invalid();
            }

            string text = value.Value<string>(key);
            if (text.Length > maximum || text.Any(c => char.IsControl(c) || char.IsSurrogate(c) ||
                System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) ==
                    System.Globalization.UnicodeCategory.Format))
            {
                throw Invalid();
            }
            return text;
        }

        /// <summary>
        /// Limits the text to 32 characters before applying the codec's own id check.
        /// </summary>
        private static string Id(JObject value, string key)
        {
            string result = Text(value, key, 32);
            if (!MarketplaceLedgerCodec.Id(result))
            {
                throw Invalid();
            }
            return result;
        }

        /// <summary>
        /// A missing key or a JSON null both give null. Any other value must be a valid id.
        /// </summary>
        private static string OptionalId(JObject value, string key) =>
            value[key] == null || value[key].Type == JTokenType.Null ? null : Id(value, key);

        /// <summary>
        /// Only Integer tokens pass, so 1.0 or "1" are rejected. An integer too large for long
        /// fails TryParse and is rejected instead of being truncated.
        /// </summary>
        private static long Number(JObject value, string key, long minimum, long maximum)
        {
            if (value[key] == null || value[key].Type != JTokenType.Integer ||
                !long.TryParse(value[key].ToString(), System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out long result) ||
                result < minimum || result > maximum)
            {
                throw Invalid();
            }
            return result;
        }

        /// <summary>
        /// Parsing is case-sensitive. IsDefined rejects numbers that match no member. Comparing
        /// ToString with the input rejects numeric text such as "1", which parses but prints as a
        /// member name, and it also rejects combined names.
        /// </summary>
        private static T EnumValue<T>(JObject value, string key) where T : struct
        {
            string text = Text(value, key, 32);
            if (!Enum.TryParse(text, false, out T result) || !Enum.IsDefined(typeof(T), result) || result.ToString() != text)
            {
                throw Invalid();
            }
            return result;
        }

        /// <summary>
        /// Builds a new exception on each call. Callers throw it, and it is the single failure type
        /// for the parse and validation rules in this class.
        /// </summary>
        private static InvalidDataException Invalid() =>
            new InvalidDataException("Unsupported marketplace response; no native movement authorized.");
    }
}
