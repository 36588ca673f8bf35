/*
 * Encodes and strictly decodes the JSON bodies exchanged with an account marketplace service:
 * capability and limit probes, begin, advance, retire and abandon requests, transfer tickets,
 * account state, claims, overview pages and preparation fences. Every reader passes through Parse,
 * which caps size, depth and token count and rejects comments, floats and duplicate keys. It then
 * passes through Fields, which demands exactly the listed property names, before typed helpers
 * such as Text, Id, Digest, Number and EnumValue check each value. Any mismatch raises the
 * InvalidDataException built by Invalid, so a caller gets an object only when the whole body
 * conforms. Writers validate their request first and emit compact JSON, and ExactBegin,
 * ValidateTicket and ValidatePreparationFence tie server data back to the request and the loaded
 * account scope by recomputing hashes and ids.
 */
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Beyond.Plugin.Runtime
{
    internal static class MarketplaceAccountWire
    {
        /// <summary>
        /// Caps outgoing begin bodies in BoundBeginBody and incoming capability and transfer bodies
        /// in Parse.
        /// </summary>
        internal const int MaximumBeginBytes = 65536;
        /// <summary>
        /// Bounds listings, reservations and claims combined, each array on its own, and the
        /// largest overview offset a cursor may carry.
        /// </summary>
        internal const int MaximumEntries = 200;
        /// <summary>
        /// Bounds the transfers array; Actor also reuses it as the character id length cap.
        /// </summary>
        internal const int MaximumTransfers = 20;
        internal const int MaximumStateBytes = 262144;
        internal const int MaximumOverviewBytes = 524288;
        /// <summary>
        /// Token budget for the large state and overview bodies; the other readers pass 16384.
        /// </summary>
        internal const int MaximumAccountTokens = 65536;

        /// <summary>
        /// Number first bounds capacity to 20..200, then only the two exact limits pass, so 100 is
        /// in range but still rejected.
        /// </summary>
        internal static int ReadCapacity(byte[] bytes)
        {
            var root = Fields(Parse(bytes, 1024, 16384), "protocol", "capacity");
            if (Text(root, "protocol", 40) != "beyond-account-limits/1") throw Invalid();
            int capacity = (int)Number(root, "capacity", 20, MaximumEntries);
            if (capacity != MaximumTransfers && capacity != MaximumEntries) throw Invalid();
            return capacity;
        }

        /// <summary>
        /// Returns true or throws, never false, so a call acts as an assertion that the body is the
        /// capacity-reached error. Outstanding must equal capacity, so capacity 20 with outstanding
        /// 19 throws.
        /// </summary>
        internal static bool CapacityRejected(byte[] bytes)
        {
            var root = Fields(Parse(bytes, 1024, 16384), "code", "capacity", "outstanding");
            if (Text(root, "code", 40) != "account_capacity_reached") throw Invalid();
            long capacity = Number(root, "capacity", 20, 200);
            long outstanding = Number(root, "outstanding", 20, 200);
            if ((capacity != 20 && capacity != 200) || outstanding != capacity) throw Invalid();
            return true;
        }

        /// <summary>
        /// Reuses the query string that MarketplaceWire.BrowsePath builds for an empty cursor,
        /// swaps in the account overview route, and appends tab and offset; the Claims tab is sent
        /// as "deliveries".
        /// </summary>
        internal static string OverviewPath(MarketplaceTab tab, string cursor,
            MarketplaceQuery query, int limit)
        {
            if (tab != MarketplaceTab.Listings && tab != MarketplaceTab.Claims) throw Invalid();
            int offset = 0;
            // An empty cursor means offset 0. Otherwise it must be a canonical decimal in
            // 0..MaximumEntries: "-1" fails NumberStyles.None, and "007" parses to 7 but fails the
            // round-trip comparison.
            if (cursor.Length > 0)
            {
                if (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out offset) ||
                    offset < 0 || offset > MaximumEntries ||
                    cursor != offset.ToString(CultureInfo.InvariantCulture)) throw Invalid();
            }
            // Only the part from the first '?' onward is kept, so the browse route itself is
            // dropped.
            string browse = MarketplaceWire.BrowsePath(query, "", limit);
            return "/v2/account/overview" + browse.Substring(browse.IndexOf('?')) +
                "&tab=" + (tab == MarketplaceTab.Listings ? "listings" : "deliveries") +
                "&offset=" + offset.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the generation and three flags come back; everything else in the capability
        /// document must equal a fixed value or the call throws.
        /// </summary>
        internal static Capabilities ReadCapabilities(byte[] bytes)
        {
            var keys = Fields(Parse(bytes, MaximumBeginBytes, 16384),
                "protocol", "domain", "ownership", "ticketVersion", "generation",
                "authenticationConfigured", "nativeTransfersEnabled", "catalogueReady",
                "maximumPageSize", "maximumPrice");
            // Each Number call here uses an equal minimum and maximum, so any other page size,
            // price cap or ticket version already throws inside Number.
            if (Text(keys, "protocol", 32) != "beyond-market/2" ||
                Text(keys, "domain", 40) != "beyond-account-transfer/1" ||
                Text(keys, "ownership", 24) != "steam-account" ||
                Number(keys, "ticketVersion", 1, 1) != 1 ||
                Number(keys, "maximumPageSize", 20, 20) != 20 ||
                Number(keys, "maximumPrice", 100000000, 100000000) != 100000000)
                throw Invalid();
            return new Capabilities(Id(keys, "generation"), Bool(keys, "authenticationConfigured"),
                Bool(keys, "nativeTransfersEnabled"), Bool(keys, "catalogueReady"));
        }

        /// <summary>
        /// Null ids become explicit JSON nulls. The item is rewritten through the items codec so
        /// the same item always yields the same text, which ExactBegin depends on.
        /// </summary>
        internal static string WriteBegin(MarketplaceAccountBegin request)
        {
            ValidateBegin(request);
            return BoundBeginBody(new JObject
            {
                ["kind"] = request.Kind.ToString(),
                ["operationId"] = request.OperationId,
                ["expectedAccountRevision"] = request.ExpectedAccountRevision,
                ["actor"] = ActorJson(request.Actor),
                ["listingId"] = Nullable(request.ListingId),
                ["expectedRevision"] = request.ExpectedRevision,
                ["claimId"] = Nullable(request.ClaimId),
                ["price"] = request.Price,
                ["item"] = request.ItemJson == null ? JValue.CreateNull() : ParseItem(request.ItemJson)
            }.ToString(Formatting.None));
        }

        /// <summary>
        /// Strict UTF-8 encoding throws on lone surrogates in raw. The 81920-byte read limit is
        /// looser than MaximumBeginBytes; ExactBegin applies the tighter bound separately through
        /// BoundBeginBody.
        /// </summary>
        internal static MarketplaceAccountBegin ReadBegin(string raw)
        {
            var keys = Fields(Parse(new UTF8Encoding(false, true).GetBytes(raw), 81920, 16384),
                "kind", "operationId", "expectedAccountRevision", "actor", "listingId",
                "expectedRevision", "claimId", "price", "item");
            var begin = new MarketplaceAccountBegin(
                EnumValue<MarketplaceAccountKind>(keys, "kind"),
                Id(keys, "operationId"), Number(keys, "expectedAccountRevision", 0, long.MaxValue - 5),
                Actor(Object(keys, "actor")), OptionalId(keys, "listingId"),
                Number(keys, "expectedRevision", 0, long.MaxValue - 5),
                OptionalId(keys, "claimId"), (int)Number(keys, "price", 0, 100000000),
                keys["item"]?.Type == JTokenType.Null ? null : Item(Object(keys, "item")));
            // Field parsing checks only shapes and ranges; ValidateBegin adds the rules that
            // depend on the kind.
            ValidateBegin(begin); return begin;
        }

        /// <summary>
        /// A caller-supplied body is accepted only if it is within size and, once decoded and
        /// re-encoded, gives exactly the canonical JSON of the request. This tolerates differences
        /// in whitespace, property order or item formatting. The original text is returned
        /// unchanged so those exact bytes are sent.
        /// </summary>
        internal static string ExactBegin(MarketplaceAccountBegin request, string exactBody)
        {
            BoundBeginBody(exactBody);
            if (WriteBegin(ReadBegin(exactBody)) != WriteBegin(request)) throw Invalid();
            return exactBody;
        }

        /// <summary>
        /// The message here is written for the user, unlike the generic one from Invalid.
        /// </summary>
        private static string BoundBeginBody(string body)
        {
            if (body == null || new UTF8Encoding(false, true).GetByteCount(body) > MaximumBeginBytes)
                throw new InvalidDataException("This item's complete listing request exceeds the supported marketplace size. No trade was prepared.");
            return body;
        }

        /// <summary>
        /// ExpectedRevision must be 1 or 2. A native checkpoint hash is required exactly when the
        /// step is NativeDispositionCheckpointed and must be null for every other step.
        /// </summary>
        internal static string WriteAdvance(MarketplaceAccountAdvance request)
        {
            if (request == null || !Enum.IsDefined(typeof(MarketplaceAccountStep), request.Step) ||
                request.ExpectedRevision < 1 || request.ExpectedRevision > 2 ||
                !MarketplaceLedgerCodec.Digest(request.DescriptorHash) ||
                (request.Step == MarketplaceAccountStep.NativeDispositionCheckpointed
                    ? !MarketplaceLedgerCodec.Digest(request.NativeCheckpointHash)
                    : request.NativeCheckpointHash != null)) throw Invalid();
            ValidateActor(request.Actor);
            return new JObject
            {
                ["step"] = request.Step.ToString(),
                ["expectedRevision"] = request.ExpectedRevision,
                ["actor"] = ActorJson(request.Actor),
                ["descriptorHash"] = request.DescriptorHash,
                ["nativeCheckpointHash"] = Nullable(request.NativeCheckpointHash)
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Revision may be 1 to 3, one more than advance allows. The checkpoint hash is optional
        /// but must be a valid digest when present.
        /// </summary>
        internal static string WriteRetire(MarketplaceAccountRetire request)
        {
            if (request == null || request.ExpectedRevision < 1 || request.ExpectedRevision > 3 ||
                !MarketplaceLedgerCodec.Digest(request.DescriptorHash) ||
                (request.NativeCheckpointHash != null && !MarketplaceLedgerCodec.Digest(request.NativeCheckpointHash))) throw Invalid();
            ValidateActor(request.Actor);
            return new JObject
            {
                ["expectedRevision"] = request.ExpectedRevision,
                ["actor"] = ActorJson(request.Actor),
                ["descriptorHash"] = request.DescriptorHash,
                ["nativeCheckpointHash"] = Nullable(request.NativeCheckpointHash)
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// The whole body is one ticket object, read with the same checks used for tickets inside
        /// account state.
        /// </summary>
        internal static MarketplaceAccountTransfer ReadTransfer(byte[] bytes)
        {
            return Transfer(Parse(bytes, MaximumBeginBytes, 16384));
        }

        internal static MarketplaceAccountState ReadState(byte[] bytes)
        {
            // The nested Listings function reads listings and reservations, which share one row
            // shape. Per-row checks run first, and the cross-collection rules below run on the
            // finished arrays.
            var row = Fields(Parse(bytes, MaximumStateBytes, MaximumAccountTokens), "generation", "revision",
                "listings", "reservations", "claims", "transfers");
            MarketplaceOwnedListing[] Listings(string name)
            {
                return Array(row, name, MaximumEntries).Select(token =>
                {
                    var item = Fields((token as JObject) ?? throw Invalid(), "id", "revision", "state", "price");
                    return new MarketplaceOwnedListing(Id(item, "id"), Number(item, "revision", 1,
                        long.MaxValue - 5), EnumValue<MarketplaceTradeState>(item, "state"),
                        (int)Number(item, "price", 1, 100000000));
                }).ToArray();
            }
            var listings = Listings("listings");
            var reservations = Listings("reservations");
            var claims = Array(row, "claims", MaximumEntries).Select(token => ClaimSummary((token as JObject) ?? throw Invalid(), false)).ToArray();
            var transfers = Array(row, "transfers", MaximumTransfers).Select(token => Transfer((token as JObject) ?? throw Invalid())).ToArray();
            // Rules across collections. The combined count is at most 200. Listings may not be
            // Withdrawn or Sold, and reservations must all be Reserved. Ids must be unique across
            // listings and reservations together, so a listing and a reservation sharing an id
            // make the distinct count one short and the state is rejected. Claim ids and transfer
            // ids must each be unique, and no two transfers may share a character id.
            if (listings.Length + reservations.Length + claims.Length > MaximumEntries ||
                listings.Any(value => value.State == MarketplaceTradeState.Withdrawn ||
                    value.State == MarketplaceTradeState.Sold) ||
                reservations.Any(value => value.State != MarketplaceTradeState.Reserved) ||
                listings.Select(value => value.Id).Concat(reservations.Select(value => value.Id)).Distinct(StringComparer.Ordinal).Count() != listings.Length + reservations.Length ||
                claims.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() != claims.Length ||
                transfers.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() != transfers.Length ||
                transfers.Select(value => value.Actor.CharacterId).Distinct(StringComparer.Ordinal).Count() != transfers.Length) throw Invalid();
            return new MarketplaceAccountState(Id(row, "generation"), Number(row, "revision", 0,
                long.MaxValue - 5), listings, reservations, claims, transfers);
        }

        internal static MarketplaceAccountClaim ReadClaim(byte[] bytes)
        {
            // A single claim uses the detail shape, which adds an item field to the summary
            // fields.
            var row = Parse(bytes, 81920, 16384);
            var claim = ClaimSummary(row, true);
            string item = row["item"]?.Type == JTokenType.Null ? null : Item(Object(row, "item"));
            // SellerCoins claims must have no item and every other kind must have one. The check
            // throws when both sides agree; for example, SellerCoins with an item gives true ==
            // true.
            if ((claim.Kind == MarketplaceTradeClaimKind.SellerCoins) == (item != null)) throw Invalid();
            return new MarketplaceAccountClaim(claim, item);
        }

        /// <summary>
        /// Validates the server overview, then rebuilds a reduced document and hands it to
        /// MarketplaceWire.Overview. Paging, filtering and the display page are produced there,
        /// with MaximumEntries as the bound.
        /// </summary>
        internal static MarketplaceWire.DisplayPage ReadOverview(byte[] bytes,
            MarketplaceTab tab, string cursor, MarketplaceQuery query, int limit)
        {
            var row = Fields(Parse(bytes, MaximumOverviewBytes, MaximumAccountTokens), "revision", "listings", "reservations", "claims", "transfers");
            long revision = Number(row, "revision", 0, long.MaxValue - 5);
            // Listings and reservations are only count-checked here and are copied as they are;
            // claims and transfers get full checks below.
            var listings = Array(row, "listings");
            var reservations = Array(row, "reservations");
            var claims = Array(row, "claims");
            if (listings.Count + reservations.Count + claims.Count > MaximumEntries) throw Invalid();
            // Transfers are fully validated and checked for unique ids, but they are not copied
            // into the rebuilt document.
            var transfers = Array(row, "transfers", MaximumTransfers).Select(token =>
                Transfer((token as JObject) ?? throw Invalid())).ToArray();
            if (transfers.Select(ticket => ticket.Id).Distinct(StringComparer.Ordinal).Count() != transfers.Length) throw Invalid();
            var displayClaims = new JArray();
            foreach (var token in claims)
            {
                // Each claim must pass the detail checks. Its display copy then drops
                // listingRevision and collectorTicketId.
                var claim = (token as JObject) ?? throw Invalid();
                ClaimSummary(claim, true);
                var display = (JObject)claim.DeepClone();
                display.Remove("listingRevision");
                display.Remove("collectorTicketId");
                displayClaims.Add(display);
            }
            // The account revision is carried into the rebuilt document under the name
            // lastSequence.
            var clean = new JObject
            {
                ["lastSequence"] = revision,
                ["listings"] = listings.DeepClone(),
                ["reservations"] = reservations.DeepClone(),
                ["claims"] = displayClaims
            };
            // The shared reader takes bytes, so the rebuilt object is serialised compactly and
            // strictly encoded.
            return MarketplaceWire.Overview(new UTF8Encoding(false, true).GetBytes(clean.ToString(Formatting.None)),
                tab, cursor, query, limit, MaximumEntries);
        }

        /// <summary>
        /// The character number is formatted with the invariant culture, which is the canonical
        /// form that ValidateActor requires.
        /// </summary>
        internal static MarketplaceAccountActor ActorFor(MarketplaceAccountScope scope)
        {
            return new MarketplaceAccountActor(scope.Character.ToString(CultureInfo.InvariantCulture),
                scope.Authority, scope.Epoch);
        }

        /// <summary>
        /// Hashes NUL-joined fields in a fixed order, with numbers formatted by Decimal and a null
        /// claim written as "". The account appears only as a hash of "account\0" plus SteamId. Any
        /// change in order or formatting changes every descriptor, and ValidateTicket would then
        /// reject every server ticket.
        /// </summary>
        internal static string Descriptor(MarketplaceAccountScope scope, MarketplaceAccountTransfer ticket)
        {
            return MarketplaceAccountCanonical.Hash(string.Join("\0",
                "beyond-account-transfer/1", scope.Generation,
                MarketplaceAccountCanonical.Hash("account\0" + scope.SteamId), ticket.Id, Decimal(ticket.Sequence),
                ticket.Kind.ToString(), ticket.Actor.CharacterId, ticket.Actor.Authority,
                ticket.Actor.CharacterEpoch, ticket.ListingId, Decimal(ticket.ListingRevision),
                ticket.ClaimId ?? "", Decimal(ticket.Coins), Decimal(ticket.Price), ticket.PayloadDigest));
        }

        /// <summary>
        /// Colon-joined preimage; for example, listing "L", claim "C", 5 coins and revision 2 hash
        /// the string "coins:L:C:5:2".
        /// </summary>
        internal static string CoinsDigest(string listing, string claim, int coins, long revision)
        {
            return MarketplaceAccountCanonical.Hash("coins:" + listing + ":" + claim + ":" + Decimal(coins) + ":" + Decimal(revision));
        }

        /// <summary>
        /// Checks a server ticket against the begin request, the scope and the values the caller
        /// computed. The ticket must have the same operation id and kind, and its sequence must be
        /// one past the expected account revision (expected 7 needs 8). The request actor must
        /// match the scope, and the ticket actor must match the request. The descriptor is
        /// recomputed, and the payload digest and coin amount must equal the caller's.
        /// </summary>
        internal static void ValidateTicket(MarketplaceAccountScope scope,
            MarketplaceAccountBegin request, MarketplaceAccountTransfer ticket,
            string payload, int amount)
        {
            ValidateBegin(request);
            if (ticket == null || ticket.Id != request.OperationId || ticket.Kind != request.Kind ||
                ticket.Sequence != request.ExpectedAccountRevision + 1 || !request.Actor.Matches(ActorFor(scope)) ||
                !ticket.Actor.Matches(request.Actor) || ticket.DescriptorHash != Descriptor(scope, ticket) ||
                ticket.PayloadDigest != payload || ticket.Coins != amount) throw Invalid();
            if (request.Kind == MarketplaceAccountKind.DepositItem)
            {
                // A deposit creates the listing, so its id is derived rather than requested. The
                // id is the first 32 characters of a hash over the account hash, the ticket
                // sequence and the operation id, which ties it to this one operation.
                string listing = MarketplaceAccountCanonical.Hash(
                    MarketplaceAccountCanonical.Hash("account\0" + scope.SteamId) + ":" +
                    Decimal(ticket.Sequence) + ":" + request.OperationId).Substring(0, 32);
                if (ticket.ListingId != listing || ticket.ListingRevision != 1 ||
                    ticket.ClaimId != null || ticket.Price != request.Price ||
                    request.ItemJson == null || MarketplaceAccountCanonical.ItemDigest(request.ItemJson) != payload) throw Invalid();
            }
            else if (request.Kind == MarketplaceAccountKind.CollectClaim)
            {
                // A claim collection must name the requested claim and carry no price.
                if (ticket.ClaimId != request.ClaimId || ticket.Price != 0) throw Invalid();
            }
            else if (ticket.ListingId != request.ListingId || ticket.ListingRevision != request.ExpectedRevision + 1 ||
                ticket.ClaimId != null || ticket.Price != 0) throw Invalid();
        }

        /// <summary>
        /// Reads a ticket and enforces which phase, revision, checkpoint and result combinations
        /// are allowed, followed by field rules that depend on the kind.
        /// </summary>
        private static MarketplaceAccountTransfer Transfer(JObject row)
        {
            Fields(row, "id", "sequence", "revision", "kind", "phase", "actor", "listingId",
                "listingRevision", "claimId", "coins", "price", "payloadDigest", "descriptorHash",
                "nativeCheckpointHash", "result");
            var kind = EnumValue<MarketplaceAccountKind>(row, "kind");
            var phase = EnumValue<MarketplaceAccountPhase>(row, "phase");
            long revision = Number(row, "revision", 1, 3);
            string checkpoint = OptionalDigest(row, "nativeCheckpointHash");
            var result = row["result"]?.Type == JTokenType.Null ? null : Result(Object(row, "result"));
            // CancelListing must be Committed at revision 1 with a result and no checkpoint. For
            // other kinds, Committed needs revision 3; Released accepts 2 or 3, because its first
            // comparison is always false and the Number range tops out at 3. Both need a
            // checkpoint and a result. Prepared must be at revision 1, other phases at revision 2,
            // and neither may carry a checkpoint or a result.
            bool release = phase == MarketplaceAccountPhase.Committed || phase == MarketplaceAccountPhase.Released;
            if (kind == MarketplaceAccountKind.CancelListing
                    ? phase != MarketplaceAccountPhase.Committed || revision != 1 || checkpoint != null || result == null
                    : release
                    ? revision != (phase == MarketplaceAccountPhase.Committed ? 3 : revision) || revision < 2 || checkpoint == null || result == null
                    : (phase == MarketplaceAccountPhase.Prepared ? revision != 1 : revision != 2) || checkpoint != null || result != null) throw Invalid();
            string claim = OptionalId(row, "claimId");
            int coins = (int)Number(row, "coins", 0, 100000000);
            int price = (int)Number(row, "price", 0, 100000000);
            // Only CollectClaim carries a claim id. Only DepositItem has a price, at least 1;
            // every other kind has price 0. DebitCoins needs at least 1 coin, other kinds except
            // CollectClaim need 0, and CollectClaim accepts any value in range.
            if ((kind == MarketplaceAccountKind.CollectClaim ? claim == null : claim != null) ||
                (kind == MarketplaceAccountKind.DepositItem ? price < 1 : price != 0) ||
                (kind != MarketplaceAccountKind.CollectClaim && (kind == MarketplaceAccountKind.DebitCoins ? coins < 1 : coins != 0))) throw Invalid();
            var ticket = new MarketplaceAccountTransfer(Id(row, "id"), Number(row, "sequence", 1,
                long.MaxValue - 5), revision, kind, phase,
                Actor(Object(row, "actor")), Id(row, "listingId"), Number(row, "listingRevision", 1,
                long.MaxValue - 5), claim, coins, price, Digest(row, "payloadDigest"),
                Digest(row, "descriptorHash"), checkpoint, result);
            // A present result must also agree with the ticket's kind and phase.
            if (result != null) ValidateTerminal(ticket, result);
            return ticket;
        }

        /// <summary>
        /// The expected code depends on phase and kind; a committed DebitCoins, for example,
        /// expects "sale_committed". It also expects the BuyerItem claim id of the listing and the
        /// listing revision plus one. CancelListing expects the SellerReturn claim and an unchanged
        /// revision, and a released CollectClaim keeps the revision too. The result must always
        /// report success.
        /// </summary>
        private static void ValidateTerminal(MarketplaceAccountTransfer ticket,
            MarketplaceTradeResult result)
        {
            bool released = ticket.Phase == MarketplaceAccountPhase.Released;
            string code = released
                ? (ticket.Kind == MarketplaceAccountKind.DepositItem ? "deposit_abandoned" :
                    ticket.Kind == MarketplaceAccountKind.DebitCoins ? "reservation_released" : "claim_released")
                : (ticket.Kind == MarketplaceAccountKind.DepositItem ? "listing_active" :
                    ticket.Kind == MarketplaceAccountKind.DebitCoins ? "sale_committed" :
                    ticket.Kind == MarketplaceAccountKind.CollectClaim ? "claim_acknowledged" : "return_required");
            string expectedClaim = ticket.Kind == MarketplaceAccountKind.CollectClaim ? ticket.ClaimId :
                ticket.Kind == MarketplaceAccountKind.CancelListing ? ClaimId(ticket.ListingId, MarketplaceTradeClaimKind.SellerReturn) :
                ticket.Kind == MarketplaceAccountKind.DebitCoins && !released ? ClaimId(ticket.ListingId, MarketplaceTradeClaimKind.BuyerItem) : null;
            long expectedRevision = ticket.ListingRevision + (ticket.Kind == MarketplaceAccountKind.CancelListing ||
                (released && ticket.Kind == MarketplaceAccountKind.CollectClaim) ? 0 : 1);
            if (!result.Success || result.Code != code || result.ListingId != ticket.ListingId ||
                result.Revision != expectedRevision || result.ClaimId != expectedClaim) throw Invalid();
        }

        /// <summary>
        /// The detail form adds the item field. A claim id must equal the id derived from its
        /// listing and kind, so ids cannot be chosen freely. SellerCoins claims need at least 1
        /// coin and other kinds need 0.
        /// </summary>
        private static MarketplaceAccountOwnedClaim ClaimSummary(JObject row, bool detail)
        {
            if (detail) Fields(row, "id", "listingId", "revision", "listingRevision", "kind", "coins", "collectorTicketId", "item");
            else Fields(row, "id", "listingId", "revision", "listingRevision", "kind", "coins", "collectorTicketId");
            string id = Id(row, "id"), listing = Id(row, "listingId");
            var kind = EnumValue<MarketplaceTradeClaimKind>(row, "kind");
            int coins = (int)Number(row, "coins", 0, 100000000);
            if (id != ClaimId(listing, kind) || (kind == MarketplaceTradeClaimKind.SellerCoins ? coins < 1 : coins != 0)) throw Invalid();
            return new MarketplaceAccountOwnedClaim(id, listing, Number(row, "revision", 1,
                long.MaxValue - 5), Number(row, "listingRevision", 1, long.MaxValue - 5),
                kind, coins, OptionalId(row, "collectorTicketId"));
        }

        private static MarketplaceTradeResult Result(JObject row)
        {
            // The message is checked for length and characters but is not kept.
            Fields(row, "success", "code", "message", "listingId", "revision", "claimId");
            string code = Text(row, "code", 64);
            Text(row, "message", 512);
            // A code must be non-empty and use only lowercase ASCII letters and underscores, so
            // "Sale" and "sale-1" are rejected.
            if (code.Length == 0 || code.Any(c => !((c >= 'a' && c <= 'z') || c == '_'))) throw Invalid();
            return new MarketplaceTradeResult(Bool(row, "success"), code, OptionalId(row, "listingId"),
                Number(row, "revision", 1, long.MaxValue - 4), OptionalId(row, "claimId"));
        }

        /// <summary>
        /// The account revision must lie in 0..long.MaxValue - 5, leaving headroom for the +1 that
        /// ValidateTicket applies to the sequence.
        /// </summary>
        private static void ValidateBegin(MarketplaceAccountBegin request)
        {
            if (request == null || !Enum.IsDefined(typeof(MarketplaceAccountKind), request.Kind) ||
                !MarketplaceLedgerCodec.Id(request.OperationId) || request.ExpectedAccountRevision < 0 ||
                request.ExpectedAccountRevision >= long.MaxValue - 4) throw Invalid();
            ValidateActor(request.Actor);
            // DepositItem needs no listing, claim or expected revision, a price of 1..100000000
            // and an item. CollectClaim needs a valid claim id, a revision of at least 1, and no
            // listing, price or item. Every other kind needs a valid listing id and a revision of
            // at least 1, with no claim, price or item.
            bool ok = request.Kind == MarketplaceAccountKind.DepositItem
                ? request.ListingId == null && request.ExpectedRevision == 0 && request.ClaimId == null &&
                    request.Price >= 1 && request.Price <= 100000000 && request.ItemJson != null
                : request.Kind == MarketplaceAccountKind.CollectClaim
                    ? request.ListingId == null && request.ExpectedRevision >= 1 && request.ExpectedRevision < long.MaxValue - 4 &&
                        MarketplaceLedgerCodec.Id(request.ClaimId) && request.Price == 0 && request.ItemJson == null
                    : MarketplaceLedgerCodec.Id(request.ListingId) && request.ExpectedRevision >= 1 &&
                        request.ExpectedRevision < long.MaxValue - 4 && request.ClaimId == null &&
                        request.Price == 0 && request.ItemJson == null;
            if (!ok) throw Invalid();
            // The item is parsed by the items codec only so that a malformed item throws here; the
            // parsed value is discarded.
            if (request.ItemJson != null) MarketplaceItemsCodec.Read(request.ItemJson);
        }

        private static MarketplaceAccountActor Actor(JObject row)
        {
            Fields(row, "characterId", "authority", "characterEpoch");
            // The 20-character cap fits the longest long text, "-9223372036854775808", which has
            // exactly 20 characters.
            var actor = new MarketplaceAccountActor(Text(row, "characterId", MaximumTransfers),
                Text(row, "authority", 64), Id(row, "characterEpoch"));
            ValidateActor(actor); return actor;
        }

        /// <summary>
        /// CharacterId must be a non-zero long in canonical decimal form: "+5" and "05" parse but
        /// fail the round-trip comparison. Authority is either empty or a digest, and the epoch
        /// must pass the ledger id check.
        /// </summary>
        private static void ValidateActor(MarketplaceAccountActor actor)
        {
            if (actor == null || !long.TryParse(actor.CharacterId, NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out long value) || value == 0 ||
                value.ToString(CultureInfo.InvariantCulture) != actor.CharacterId ||
                ((actor.Authority != "" && !MarketplaceLedgerCodec.Digest(actor.Authority)) ||
                    !MarketplaceLedgerCodec.Id(actor.CharacterEpoch))) throw Invalid();
        }

        /// <summary>
        /// The property names match Actor's Fields list, so a written actor reads back unchanged.
        /// </summary>
        private static JObject ActorJson(MarketplaceAccountActor actor)
        {
            return new JObject { ["characterId"] = actor.CharacterId, ["authority"] = actor.Authority,
                ["characterEpoch"] = actor.CharacterEpoch };
        }

        internal static string BuyerItemClaimId(string listing)
        {
            // The listing is checked with MarketplaceWire.GuidId before the claim id is derived
            // from it.
            MarketplaceWire.GuidId(listing);
            return ClaimId(listing, MarketplaceTradeClaimKind.BuyerItem);
        }

        /// <summary>
        /// Hashes "listing:Kind" and keeps 32 characters. ClaimSummary, ValidateTerminal and
        /// BuyerItemClaimId all use this function, so claim ids received from the server are
        /// checked by recomputing them.
        /// </summary>
        private static string ClaimId(string listing, MarketplaceTradeClaimKind kind)
        {
            return MarketplaceAccountCanonical.Hash(listing + ":" + kind.ToString()).Substring(0, 32);
        }

        /// <summary>
        /// Uses the invariant culture so hash preimages do not depend on the current culture; int
        /// arguments widen to long.
        /// </summary>
        private static string Decimal(long value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// A round trip through the items codec gives the canonical item form as an object for
        /// embedding in a request.
        /// </summary>
        private static JObject ParseItem(string raw)
        {
            return JObject.Parse(MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(raw)));
        }

        /// <summary>
        /// Gives the same canonical form as ParseItem, but from a parsed object and returned as
        /// text.
        /// </summary>
        private static string Item(JObject row)
        {
            return MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(row.ToString(Formatting.None)));
        }

        private static JToken Nullable(string value) { return value == null ? JValue.CreateNull() : new JValue(value); }

        /// <summary>
        /// Bodies under 2 bytes are rejected, since "{}" is the smallest object. Strict UTF-8
        /// decoding throws on invalid bytes. A syntax check and a counting pass reject comments,
        /// floats, undefined tokens and excess tokens before any tree is built. The real load then
        /// treats duplicate keys as errors, and JObject.Load requires the root to be an object.
        /// </summary>
        private static JObject Parse(byte[] bytes, int maximum, int maximumTokens = 16384)
        {
            if (bytes == null || bytes.Length < 2 || bytes.Length > maximum) throw Invalid();
            string raw = new UTF8Encoding(false, true).GetString(bytes);
            MarketplaceItemsJsonSyntax.Check(raw, 16, maximumTokens);
            using (var counted = new JsonTextReader(new StringReader(raw)) { MaxDepth = 16,
                DateParseHandling = DateParseHandling.None })
            {
                int tokens = 0;
                while (counted.Read())
                    if (++tokens > maximumTokens || counted.TokenType == JsonToken.Comment ||
                        counted.TokenType == JsonToken.Float || counted.TokenType == JsonToken.Undefined) throw Invalid();
            }
            using (var reader = new JsonTextReader(new StringReader(raw)) { MaxDepth = 16, DateParseHandling = DateParseHandling.None })
            {
                var result = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // Any token after the root object, as in "{}{}", rejects the whole body.
                if (reader.Read()) throw Invalid(); return result;
            }
        }

        /// <summary>
        /// Requires the exact key set: the counts must match and every property must be listed.
        /// Since duplicates are already rejected, a missing key or an extra key both fail; for
        /// example, {"a":1} fails against ("a","b") on the count.
        /// </summary>
        private static JObject Fields(JObject row, params string[] names)
        {
            if (row.Count != names.Length || row.Properties().Any(property => !names.Contains(property.Name, StringComparer.Ordinal))) throw Invalid();
            return row;
        }

        private static JObject Object(JObject row, string name)
        {
            // A missing property, null or a non-object value all throw.
            return row[name] as JObject ?? throw Invalid();
        }

        /// <summary>
        /// Only the element count is checked here; callers validate the elements.
        /// </summary>
        private static JArray Array(JObject row, string name, int maximum = MaximumEntries)
        {
            var value = row[name] as JArray;
            if (value == null || value.Count > maximum) throw Invalid(); return value;
        }

        /// <summary>
        /// Requires a JSON string token, so numbers and nulls throw. Length is counted in UTF-16
        /// units. Control, format and surrogate characters are rejected, so any character outside
        /// the Basic Multilingual Plane fails.
        /// </summary>
        private static string Text(JObject row, string name, int maximum)
        {
            if (row[name]?.Type != JTokenType.String) throw Invalid();
            string value = row.Value<string>(name);
            if (value.Length > maximum || value.Any(c => char.IsControl(c) || char.IsSurrogate(c) ||
                char.GetUnicodeCategory(c) == UnicodeCategory.Format)) throw Invalid(); return value;
        }

        private static bool Bool(JObject row, string name)
        {
            // Only a JSON boolean is accepted; "true" as a string throws.
            if (row[name]?.Type != JTokenType.Boolean) throw Invalid(); return row.Value<bool>(name);
        }

        /// <summary>
        /// Ids are at most 32 characters and must also pass the ledger codec's id check.
        /// </summary>
        private static string Id(JObject row, string name)
        {
            string value = Text(row, name, 32); if (!MarketplaceLedgerCodec.Id(value)) throw Invalid(); return value;
        }

        /// <summary>
        /// Digests are at most 64 characters and must also pass the ledger codec's digest check.
        /// </summary>
        private static string Digest(JObject row, string name)
        {
            string value = Text(row, name, 64); if (!MarketplaceLedgerCodec.Digest(value)) throw Invalid(); return value;
        }

        /// <summary>
        /// Null is returned only for an explicit JSON null. An absent property falls through to Id,
        /// which throws, so optional fields must still be present.
        /// </summary>
        private static string OptionalId(JObject row, string name)
        {
            return row[name]?.Type == JTokenType.Null ? null : Id(row, name);
        }

        private static string OptionalDigest(JObject row, string name)
        {
            return row[name]?.Type == JTokenType.Null ? null : Digest(row, name);
        }

        /// <summary>
        /// Requires an integer token. Its text must parse as a long within the range, so values
        /// beyond long fail TryParse and throw instead of wrapping.
        /// </summary>
        private static long Number(JObject row, string name, long minimum, long maximum)
        {
            if (row[name]?.Type != JTokenType.Integer || !long.TryParse(row[name].ToString(),
                    NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value) ||
                value < minimum || value > maximum) throw Invalid();
            return value;
        }

        /// <summary>
        /// Matching is case-sensitive, and the value's name must equal the raw text. This rejects
        /// numeric strings such as "1" and comma-joined flag names that Enum.TryParse would accept.
        /// </summary>
        private static T EnumValue<T>(JObject row, string name) where T : struct
        {
            string raw = Text(row, name, 32);
            if (!Enum.TryParse(raw, false, out T value) || !Enum.IsDefined(typeof(T), value) || value.ToString() != raw) throw Invalid();
            return value;
        }

        /// <summary>
        /// Every decoding and validation failure shares this one message.
        /// </summary>
        private static InvalidDataException Invalid()
        {
            return new InvalidDataException("Unsupported account marketplace response; no native effect authorized.");
        }

        /// <summary>
        /// Checks only the operation id, the account revision and the actor. The body carries the
        /// revision and the actor but not the operation id.
        /// </summary>
        internal static string WriteAbandonPreparation(MarketplaceAccountBegin request)
        {
            if (request == null || !MarketplaceLedgerCodec.Id(request.OperationId) ||
                request.ExpectedAccountRevision < 0 || request.ExpectedAccountRevision >= long.MaxValue - 4) throw Invalid();
            ValidateActor(request.Actor);
            return new JObject { ["expectedAccountRevision"] = request.ExpectedAccountRevision, ["actor"] = ActorJson(request.Actor) }.ToString(Formatting.None);
        }

        internal static MarketplaceAccountPreparationFence ReadPreparationFence(byte[] bytes)
        {
            // Fence bodies are capped at 4096 bytes.
            var fields = Fields(Parse(bytes, 4096, 16384), "protocol", "generation", "accountKey", "operationId", "expectedAccountRevision", "accountRevision", "actor");
            if (Text(fields, "protocol", 48) != "beyond-account-preparation-fence/1") throw Invalid();
            long expected = Number(fields, "expectedAccountRevision", 0, long.MaxValue - 5);
            long accountRevision = Number(fields, "accountRevision", 1, long.MaxValue - 5);
            // The fence must record a revision strictly after the expected one; expected 5 with
            // accountRevision 5 throws.
            if (accountRevision <= expected) throw Invalid();
            return new MarketplaceAccountPreparationFence(Id(fields, "generation"), Digest(fields, "accountKey"), Id(fields, "operationId"), expected, accountRevision, Actor(Object(fields, "actor")));
        }

        /// <summary>
        /// Binds a fence to the scope's generation and account key and to the exact begin request:
        /// same operation id and expected revision, an account revision past it, and matching
        /// actors. A mismatch raises its own message, distinct from Invalid.
        /// </summary>
        internal static void ValidatePreparationFence(MarketplaceAccountScope scope, MarketplaceAccountBegin begin, MarketplaceAccountPreparationFence fence)
        {
            if (scope == null || begin == null || fence == null || fence.Generation != scope.Generation ||
                fence.AccountKey != scope.AccountKey || fence.OperationId != begin.OperationId ||
                fence.ExpectedAccountRevision != begin.ExpectedAccountRevision ||
                fence.AccountRevision <= begin.ExpectedAccountRevision || fence.AccountRevision >= long.MaxValue - 4 ||
                !fence.Actor.Matches(begin.Actor) || !begin.Actor.Matches(ActorFor(scope)))
                throw new InvalidDataException("The account preparation fence does not match this exact loaded operation.");
        }

        /// <summary>
        /// Immutable result of ReadCapabilities, holding the generation id and the three service
        /// flags.
        /// </summary>
        internal sealed class Capabilities
        {
            internal string Generation { get; }
            internal bool AuthenticationConfigured { get; }
            internal bool NativeTransfersEnabled { get; }
            internal bool CatalogueReady { get; }
            internal Capabilities(string generation, bool authentication, bool native,
                bool catalogue)
            {
                Generation = generation;
                AuthenticationConfigured = authentication;
                NativeTransfersEnabled = native;
                CatalogueReady = catalogue;
            }
        }
    }
}
