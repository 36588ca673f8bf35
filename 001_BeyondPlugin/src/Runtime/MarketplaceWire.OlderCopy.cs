/*
 * Validates marketplace server JSON replies and builds the request bodies and paths sent back to
 * the server, covering capabilities, two device-pairing flows, the account, listing pages and the
 * personal overview. Each parser first passes raw bytes through Read, a strict two-pass JSON
 * loader, then uses Shape to require an exact property set and the Text, Integer, Boolean and
 * ArrayField helpers to pull typed, range-checked values. Any deviation throws the single
 * InvalidDataException from Invalid rather than returning partial data. Expiry ties every returned
 * expiry to a caller-supplied current time. Pairing codes and secrets checked on the way in are
 * checked again by PollRequest and TicketRequest before being echoed back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime {
    /// <summary>
    /// Stateless static helpers: every method works only on its arguments and the constants below,
    /// so calls can happen in any order.
    /// </summary>
    internal static class MarketplaceWire {
        /// <summary>
        /// Upper bound on any response body Read accepts, 64 KiB; bodies shorter than 2 bytes are
        /// also refused.
        /// </summary>
        internal const int MaximumBytes = 64 * 1024;
        internal const string TicketAudiencePrefix = "beyond.market.v1:";
        internal const string TicketAudiencePrefixV2 = "beyondm2";
        internal const int TicketMaximumBytes = 2560;
        /// <summary>
        /// Strict UTF-8 decoder that emits no byte-order mark and throws on invalid byte sequences
        /// instead of substituting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Accepts only a bare absolute HTTPS origin of at most 255 characters with a DNS host
        /// name, so IP literals and loopback are refused, with no user info, non-default port, path
        /// beyond "/", query or fragment. It returns scheme plus authority with no trailing slash,
        /// which Start depends on when it appends "/auth/steam?code=".
        /// </summary>
        internal static string TrustedOrigin(string origin) {
            Uri? uri;
            if (origin == null || origin.Length > 255 || !Uri.TryCreate(origin, UriKind.Absolute, out uri) ||
                uri.Scheme != "https" || uri.UserInfo.Length != 0 || !uri.IsDefaultPort || uri.AbsolutePath != "/" ||
                uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns) {
                throw new ArgumentException("A fixed trusted HTTPS marketplace origin is required.");
            }
            return uri.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Result of Capabilities; CatalogueReady is true only when itemAdapterStatus was "ready",
        /// and StoreGeneration may be empty when authentication is not configured.
        /// </summary>
        internal sealed class CapabilityState {
            internal bool AuthenticationConfigured;
            internal bool CatalogueReady;
            internal bool NativeTransfersEnabled;
            internal int MaximumPageSize;
            internal string StoreGeneration = "";
        }

        /// <summary>
        /// Requires exactly eight properties, the fixed protocol name, and a non-empty version made
        /// only of digits and dots. maximumPageSize is limited to 1..20, which matches the limits
        /// Page, Overview and BrowsePath enforce.
        /// </summary>
        internal static CapabilityState Capabilities(byte[] bytes) {
            var root = Read(bytes);
            Shape(root, "protocol", "version", "authenticationConfigured", "nativeTransfersEnabled", "maximumPageSize",
                "itemAdapterStatus", "storeGeneration", "maximumPrice");
            if (Text(root, "protocol", 32) != "beyond-market/1") {
                throw Invalid();
            }
            var version = Text(root, "version", 32);
            if (version.Length == 0 || !version.All(character => character >= '0' && character <= '9' || character == '.')) {
                throw Invalid();
            }
            var configured = Boolean(root, "authenticationConfigured");
            var transfers = Boolean(root, "nativeTransfersEnabled");
            var generation = Text(root, "storeGeneration", 32);
            // When authentication is configured the generation must pass
            // MarketplaceLedgerCodec.Id; otherwise it may be empty or must pass the same check.
            // maximumPrice must be exactly 100000000, the same ceiling ListingRows applies to
            // prices.
            if ((configured ? !MarketplaceLedgerCodec.Id(generation) : generation.Length != 0 && !MarketplaceLedgerCodec.Id(generation))
                || Integer(root, "maximumPrice", 1, 100000000) != 100000000) {
                throw Invalid();
            }
            var status = Text(root, "itemAdapterStatus", 32);
            if (status != "review-required" && status != "ready") {
                throw Invalid();
            }
            return new CapabilityState {
                AuthenticationConfigured = configured,
                CatalogueReady = status == "ready",
                NativeTransfersEnabled = transfers,
                StoreGeneration = generation,
                MaximumPageSize = (int)Integer(root, "maximumPageSize", 1, 20)
            };
        }

        /// <summary>
        /// Device-pairing data from Start; Code and Secret are later handed back unchanged to
        /// PollRequest.
        /// </summary>
        internal sealed class Pairing {
            internal string Code = "";
            internal string Secret = "";
            internal DateTimeOffset ExpiresAt;
        }

        /// <summary>
        /// Parses the pairing start reply. The code must be 19 characters in the Code format and
        /// the secret a 43-character base64url value. The expiry must fall after now and no more
        /// than 16 minutes later.
        /// </summary>
        internal static Pairing Start(byte[] bytes, string origin, DateTimeOffset now) {
            var root = Read(bytes);
            Shape(root, "userCode", "deviceSecret", "verificationUri", "expiresAt");
            var code = Text(root, "userCode", 19);
            var secret = Text(root, "deviceSecret", 43);
            if (!Code(code) || !Secret(secret)) {
                throw Invalid();
            }
            // The verification link must equal the validated origin plus the fixed path and
            // escaped code exactly; because Code allows only letters, digits and dashes, escaping
            // leaves the code unchanged.
            if (Text(root, "verificationUri", 512) != origin + "/auth/steam?code=" + Uri.EscapeDataString(code)) {
                throw Invalid();
            }
            return new Pairing { Code = code, Secret = secret, ExpiresAt = Expiry(root, "expiresAt", now, TimeSpan.FromMinutes(16)) };
        }

        internal sealed class PollState {
            internal string State = "";
            internal string Token = "";
            internal DateTimeOffset ExpiresAt;
        }

        /// <summary>
        /// Accepts exactly six state words. Only "approved" carries a token and a returned expiry;
        /// every other state must have a null accessToken.
        /// </summary>
        internal static PollState Poll(byte[] bytes, DateTimeOffset now) {
            var root = Read(bytes);
            Shape(root, "state", "accessToken", "expiresAt");
            var state = Text(root, "state", 32);
            if (state != "pending" && state != "approved" && state != "invalid" && state != "denied" && state != "expired" && state != "unavailable") {
                throw Invalid();
            }
            if (state == "approved") {
                // The token is "bm1." followed by a 43-character secret, so its length is capped
                // at 47 and the part after the four-character prefix is re-checked with Secret.
                var token = Text(root, "accessToken", "bm1.".Length + 43);
                if (!token.StartsWith("bm1.", StringComparison.Ordinal) || !Secret(token.Substring(4))) {
                    throw Invalid();
                }
                return new PollState {
                    State = state,
                    Token = token,
                    ExpiresAt = Expiry(root, "expiresAt", now, TimeSpan.FromHours(2) + TimeSpan.FromMinutes(1))
                };
            }
            if (root["accessToken"]!.Type != JTokenType.Null) {
                throw Invalid();
            }
            // A non-null expiry on a non-approved state is still validated against a 16-minute
            // window, but the result is discarded and ExpiresAt stays at its default.
            if (root["expiresAt"]!.Type != JTokenType.Null) {
                Expiry(root, "expiresAt", now, TimeSpan.FromMinutes(16));
            }
            return new PollState { State = state };
        }

        /// <summary>
        /// Re-validates the code and secret before serializing them, so PollRequest can only emit a
        /// body whose values already match the pairing formats. JsonTextWriter escapes the values,
        /// and the output is a single object with userCode and deviceSecret.
        /// </summary>
        internal static string PollRequest(string code, string secret) {
            if (!Code(code) || !Secret(secret)) {
                throw Invalid();
            }
            using var text = new StringWriter(CultureInfo.InvariantCulture);
            using var writer = new JsonTextWriter(text);
            writer.WriteStartObject();
            writer.WritePropertyName("userCode");
            writer.WriteValue(code);
            writer.WritePropertyName("deviceSecret");
            writer.WriteValue(secret);
            writer.WriteEndObject();
            return text.ToString();
        }

        internal sealed class AccountState {
            internal string SteamId = "";
            internal DateTimeOffset ExpiresAt;
        }

        /// <summary>
        /// The steamId must be exactly 17 decimal digits that parse as a non-zero ulong. The expiry
        /// must fall within 2 hours 1 minute after now.
        /// </summary>
        internal static AccountState Account(byte[] bytes, DateTimeOffset now) {
            var root = Read(bytes);
            Shape(root, "steamId", "expiresAt");
            var steam = Text(root, "steamId", 17);
            ulong parsed;
            if (steam.Length != 17 || !steam.All(character => character >= '0' && character <= '9') ||
                !ulong.TryParse(steam, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed == 0) {
                throw Invalid();
            }
            return new AccountState {
                SteamId = steam,
                ExpiresAt = Expiry(root, "expiresAt", now, TimeSpan.FromHours(2) + TimeSpan.FromMinutes(1))
            };
        }

        /// <summary>
        /// Compares the decimal string of the number, so a value with fewer than 17 digits can
        /// never match, since Account only stores 17-digit IDs. The expiry must also be identical,
        /// not merely close.
        /// </summary>
        internal static bool MatchesAccount(AccountState account, ulong steam, DateTimeOffset expiresAt) {
            return steam != 0 && account.SteamId == steam.ToString(CultureInfo.InvariantCulture) && account.ExpiresAt == expiresAt;
        }

        /// <summary>
        /// Parses with RoundtripKind and then requires a zero offset, so only UTC timestamps pass.
        /// The value must be strictly after now and at most now plus maximum; for example, with a
        /// 16-minute maximum and now at 12:00Z, 12:16Z passes and 12:16:01Z fails.
        /// </summary>
        private static DateTimeOffset Expiry(JObject root, string name, DateTimeOffset now, TimeSpan maximum) {
            DateTimeOffset value;
            if (!DateTimeOffset.TryParse(Text(root, name, 64), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)
                || value.Offset != TimeSpan.Zero || value <= now || value > now + maximum) {
                throw Invalid();
            }
            return value;
        }

        /// <summary>
        /// One displayable row. Listings fill item fields and Price, coin claims set CoinsOnly and
        /// Price only, and Reservation marks rows that came from the reservations array.
        /// </summary>
        internal sealed class DisplayRow {
            internal string Id = "";
            internal string Prefab = "";
            internal string State = "";
            internal string DisplayName = "";
            internal string Rarity = "";
            internal string ItemType = "";
            internal string Family = "";
            internal long Price;
            internal int Quality;
            internal int ItemLevel;
            internal int AffixCount;
            internal int Stack = 1;
            internal bool CoinsOnly;
            internal bool Reservation;
        }
        internal sealed class DisplayPage {
            internal DisplayRow[] Rows = Array.Empty<DisplayRow>();
            internal string Cursor = "";
            internal int Total;
        }

        /// <summary>
        /// Parses a public listings page, rejecting more rows than the caller's maximum (1..20).
        /// Total here is only the count of rows on this page.
        /// </summary>
        internal static DisplayPage Page(byte[] bytes, int maximum) {
            if (maximum < 1 || maximum > 20) {
                throw Invalid();
            }
            var root = Read(bytes);
            Shape(root, "listings", "nextListingId");
            var rows = ListingRows(ArrayField(root, "listings"), false, maximum);
            // Every browsed row must have an item type that MarketplaceEquipmentTypes.AffixCapable
            // accepts; one other row rejects the whole page.
            if (rows.Any(row => !MarketplaceEquipmentTypes.AffixCapable(row.ItemType))) {
                throw Invalid();
            }
            var cursor = "";
            // A null nextListingId means no further page and leaves the cursor empty; otherwise it
            // must pass Cursor before BrowsePath can send it back.
            if (root["nextListingId"]!.Type != JTokenType.Null) {
                cursor = Text(root, "nextListingId", 128);
                Cursor(cursor);
            }
            return new DisplayPage { Rows = rows, Cursor = cursor, Total = rows.Length };
        }

        /// <summary>
        /// Parses the personal overview and pages through it locally. The Listings tab shows active
        /// listings plus reservations, and the Deliveries tab shows claims. Filtering, ordering and
        /// paging are then done in memory, using a numeric offset cursor.
        /// </summary>
        internal static DisplayPage Overview(
            byte[] bytes, MarketplaceTab tab, string cursor = "", MarketplaceQuery? query = null, int limit = 20) {
            if ((tab != MarketplaceTab.Listings && tab != MarketplaceTab.Deliveries) || limit < 1 || limit > 20) {
                throw Invalid();
            }
            var root = Read(bytes);
            Shape(root, "lastSequence", "listings", "reservations", "claims");
            // lastSequence is range-checked but not returned; a missing or non-integer value still
            // rejects the reply.
            Integer(root, "lastSequence", 0, long.MaxValue - 1);
            // Passing true requires a state on each row, and each array is limited to 20 rows, so
            // the Listings tab holds at most 40 rows; this is why the cursor below is capped at
            // 40.
            var activeRows = ListingRows(ArrayField(root, "listings"), true, 20);
            var buyerRows = ListingRows(ArrayField(root, "reservations"), true, 20);
            foreach (var row in buyerRows) {
                row.Reservation = true;
            }
            // Claims are limited to 20 entries and parsed by hand because their shape differs from
            // listings.
            var claimsArray = ArrayField(root, "claims");
            if (claimsArray.Count > 20) {
                throw Invalid();
            }
            var claimRows = new List<DisplayRow>();
            var claimIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rowToken in claimsArray) {
                var row = rowToken as JObject ?? throw Invalid();
                Shape(row, "id", "listingId", "revision", "kind", "coins", "item");
                var id = Text(row, "id", 32);
                GuidId(id);
                if (!claimIds.Add(id)) { throw Invalid(); } // no exact repeated claim transition
                GuidId(Text(row, "listingId", 32));
                Integer(row, "revision", 1, long.MaxValue - 1);
                var kind = Text(row, "kind", 32);
                var coins = Integer(row, "coins", 0, 100000000);
                // A SellerCoins claim must carry a positive coin amount and a null item, and it is
                // shown as a coin-only row priced at that amount.
                if (kind == "SellerCoins") {
                    if (coins == 0 || row["item"]!.Type != JTokenType.Null) {
                        throw Invalid();
                    }
                    claimRows.Add(new DisplayRow {
                        Id = id,
                        CoinsOnly = true,
                        Price = coins,
                        State = kind,
                        DisplayName = "Coin proceeds"
                    });
                } else {
                    // Any kind other than the three accepted ones throws here. Item claims must
                    // carry zero coins and an item object, which is parsed like a listing summary.
                    if (kind != "BuyerItem" && kind != "SellerReturn" || coins != 0 || row["item"] as JObject is not JObject summary) {
                        throw Invalid();
                    }
                    var display = Summary(summary);
                    display.Id = id;
                    display.State = kind;
                    claimRows.Add(display);
                }
            }
            // Rows from both listing arrays are checked together for duplicate ids, so one id
            // cannot appear as both an active listing and a reservation.
            var allRows = tab == MarketplaceTab.Listings
                ? activeRows.Concat(buyerRows).ToArray()
                : claimRows.ToArray();
            if (allRows.Select(row => row.Id).Distinct(StringComparer.Ordinal).Count() != allRows.Length) {
                throw Invalid();
            }
            query ??= MarketplaceQuery.All;
            // Filtering happens before ordering and paging, so Total and the cursor count only
            // matching rows.
            allRows = OrderRows(allRows.Where(row => Matches(row.DisplayName, row.Rarity, row.ItemType, query)), query.Sort).ToArray();
            var start = 0;
            // The cursor must be the canonical decimal form of 1..40; "05", "+5" or " 5" fail,
            // because NumberStyles.None rejects sign and whitespace and the round-trip comparison
            // rejects leading zeros.
            if (cursor.Length > 0) {
                if (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out start) || start <= 0 ||
                    start > 40 || cursor != start.ToString(CultureInfo.InvariantCulture)) {
                    throw Invalid();
                }
            }
            // With 25 matching rows and limit 20, an empty cursor returns rows 0-19 and cursor
            // "20". Cursor "20" returns rows 20-24 and an empty cursor, since 40 is at least 25.
            return new DisplayPage {
                Rows = allRows.Skip(start).Take(limit).ToArray(),
                Total = allRows.Length,
                Cursor = start + limit >= allRows.Length ? "" : (start + limit).ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// The count is checked before any row is parsed, and ids must be unique within the array.
        /// Price must be between 1 and 100000000.
        /// </summary>
        private static DisplayRow[] ListingRows(JArray values, bool stateRequired, int maximum) {
            if (values.Count > maximum) {
                throw Invalid();
            }
            var rows = new List<DisplayRow>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var value in values) {
                var row = value as JObject ?? throw Invalid();
                // Public pages omit state, while the overview requires it, so the exact property
                // set differs by caller.
                if (stateRequired) {
                    Shape(row, "id", "revision", "state", "item", "price");
                } else {
                    Shape(row, "id", "revision", "item", "price");
                }
                var id = Text(row, "id", 32);
                GuidId(id);
                if (!ids.Add(id)) {
                    throw Invalid(); // one business id cannot authorize two rows
                }
                Integer(row, "revision", 1, long.MaxValue - 1);
                var summary = row["item"] as JObject ?? throw Invalid();
                var result = Summary(summary);
                result.Id = id;
                result.Price = Integer(row, "price", 1, 100000000);
                if (stateRequired) {
                    result.State = Text(row, "state", 32);
                    if (result.State != "DepositPending" && result.State != "Active" &&
                        result.State != "Reserved" && result.State != "Sold" && result.State != "Cancelled") {
                        throw Invalid();
                    }
                }
                rows.Add(result);
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Accepts either a five-property generic summary or the full nine-property form and builds
        /// a DisplayRow; quality, item level, affix count and stack are range-checked as they are
        /// read.
        /// </summary>
        private static DisplayRow Summary(JObject summary) {
            // Generic rows preserve every unknown publicly-deployed prefab,
            // and unresolved equipment can still be searched, filtered and
            // browsed without mutating the exact stored identity. Older
            // servers can still omit the display text until their adapter is
            // deployed; the UI falls back to the generic prefab label.
            var generic = summary.Count == 5;
            // The branch is chosen only by property count; Shape then confirms the five names, so
            // five properties with different names still fail.
            if (generic) {
                Shape(summary, "prefab", "rarity", "quality", "itemLevel", "affixCount");
            } else {
                Shape(summary, "prefab", "rarity", "quality", "itemLevel", "affixCount", "displayName", "itemType", "family", "stack");
            }
            var prefab = Text(summary, "prefab", 96);
            var rarity = Text(summary, "rarity", 16);
            // A generic prefab must contain at least one ASCII letter or digit and otherwise only
            // letters, digits, '-', '.' and '_'. A full summary's prefab must instead pass
            // MarketplacePrefabNames.Current.
            var invalidPrefab = generic
                ? prefab.Length == 0
                  || !prefab.Any(character => character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z' || character >= '0' && character <= '9')
                  || !prefab.All(character => character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z' || character >= '0' && character <= '9'
                      || character == '-' || character == '.' || character == '_')
                : !MarketplacePrefabNames.Current(prefab);
            if (invalidPrefab || !MarketplaceQuery.RarityIds.Contains(rarity)) {
                throw Invalid();
            }
            var displayName = generic ? Humanize(prefab) : Text(summary, "displayName", 96);
            // Generic rows derive their type from the prefab: exactly "SwordIron" maps to
            // "arming_swords", and anything else maps to "other" with family "gear" and stack 1.
            var itemType = generic ? prefab == "SwordIron" ? "arming_swords" : "other" : Text(summary, "itemType", 48);
            var family = generic ? "gear" : Text(summary, "family", 32);
            // The display name must be non-empty and single-line, the type must be known to
            // MarketplaceQuery, and the family must be non-empty lowercase ASCII letters, '-' or
            // '_'.
            if (displayName.Length == 0 || displayName.Contains('\n') || !MarketplaceQuery.KnownType(itemType)
                || family.Length == 0 || family.Any(character => !(character >= 'a' && character <= 'z')
                    && character != '-' && character != '_')) {
                throw Invalid(); // reject ambiguous display text
            }
            MarketplacePresentation.Plain(displayName, 96);
            return new DisplayRow {
                Prefab = prefab,
                DisplayName = displayName,
                Rarity = rarity,
                ItemType = itemType,
                Family = family,
                Quality = (int)Integer(summary, "quality", 1, 1000),
                ItemLevel = (int)Integer(summary, "itemLevel", 0, 100000),
                AffixCount = (int)Integer(summary, "affixCount", 0, 128),
                Stack = generic ? 1 : (int)Integer(summary, "stack", 1, 1000000)
            };
        }

        /// <summary>
        /// Builds the relative query path for public browsing. For example, limit 10,
        /// PriceAscending and search "iron sword" give
        /// "/v1/listings?limit=10&amp;sort=priceAsc&amp;search=iron%20sword". Any sort other than
        /// the two price orders is sent as "newest".
        /// </summary>
        internal static string BrowsePath(MarketplaceQuery? query, string cursor, int limit) {
            if (query == null || limit < 1 || limit > 20) {
                throw Invalid();
            }
            var sortText = query.Sort == MarketplaceSort.PriceAscending ? "priceAsc"
                : query.Sort == MarketplaceSort.PriceDescending ? "priceDesc" : "newest";
            var path = new StringBuilder("/v1/listings?limit=").Append(limit.ToString(CultureInfo.InvariantCulture))
                .Append("&sort=").Append(sortText);
            if (query.Search.Length > 0) {
                path.Append("&search=").Append(Uri.EscapeDataString(query.Search));
            }
            // Each selected rarity and type becomes its own repeated, escaped parameter; empty
            // sets add nothing.
            foreach (var rarity in query.Rarities) {
                path.Append("&rarity=").Append(Uri.EscapeDataString(rarity));
            }
            foreach (var type in query.ItemTypes) {
                path.Append("&type=").Append(Uri.EscapeDataString(type));
            }
            // A non-empty cursor is validated before it is appended, so an invalid cursor throws
            // instead of being sent.
            if (cursor.Length > 0) { Cursor(cursor); path.Append("&after=").Append(Uri.EscapeDataString(cursor)); }
            return path.ToString();
        }

        /// <summary>
        /// An empty rarity or type set means no filter on that field. The search matches only when
        /// the normalized needle starts the normalized name or follows a space in it.
        /// </summary>
        internal static bool Matches(string displayName, string rarity, string type, MarketplaceQuery query) {
            if (query.Rarities.Count > 0 && !query.Rarities.Contains(rarity) ||
                query.ItemTypes.Count > 0 && !query.ItemTypes.Contains(type)) {
                return false;
            }
            var needle = MarketplaceSearchText.Normalize(query.Search, 64);
            if (needle.Length == 0) {
                return true;
            }
            // For example, needle "sword" matches "iron sword" through " sword", but "word"
            // matches neither the start nor a word boundary.
            var haystack = MarketplaceSearchText.Normalize(displayName, 96);
            return haystack.StartsWith(needle, StringComparison.Ordinal) ||
                haystack.IndexOf(" " + needle, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Price sorts break ties by ordinal Id, so equal prices have a fixed order. Any other sort
        /// keeps the input order unchanged.
        /// </summary>
        internal static IEnumerable<DisplayRow> OrderRows(IEnumerable<DisplayRow> rows, MarketplaceSort sort) {
            return sort switch {
                MarketplaceSort.PriceAscending => rows.OrderBy(row => row.Price).ThenBy(row => row.Id, StringComparer.Ordinal),
                MarketplaceSort.PriceDescending => rows.OrderByDescending(row => row.Price).ThenBy(row => row.Id, StringComparer.Ordinal),
                _ => rows
            };
        }

        /// <summary>
        /// A cursor must be 1 to 128 characters of ASCII letters, digits, '-' or '_', which keeps
        /// it unchanged by the escaping in BrowsePath.
        /// </summary>
        private static void Cursor(string cursor) {
            if (cursor.Length < 1 || cursor.Length > 128 ||
                cursor.Any(character => !(character >= 'A' && character <= 'Z') &&
                    !(character >= 'a' && character <= 'z') && !(character >= '0' && character <= '9') && character != '-' && character != '_')) {
                throw Invalid();
            }
        }

        /// <summary>
        /// Turns a prefab name into a label. Separators become spaces, a space is added before an
        /// uppercase letter that follows a lowercase one, and the result is capped at 96 characters
        /// and trimmed. For example, "SwordIron" gives "Sword Iron" and "iron_sword.v2" gives "iron
        /// sword v2".
        /// </summary>
        internal static string Humanize(string prefab) {
            const int maximum = 96;
            var text = new StringBuilder();
            for (var index = 0; index < prefab.Length && text.Length < maximum; index++) {
                var character = prefab[index];
                if (character == '-' || character == '.' || character == '_') {
                    character = ' ';
                }
                // The extra space is added only while at least two characters of room remain, so
                // the uppercase letter that follows it still fits under the cap.
                if (index > 0 && char.IsUpper(character) && char.IsLower(prefab[index - 1]) && text.Length < maximum - 1) {
                    text.Append(' ');
                }
                text.Append(character);
            }
            return text.ToString().Trim();
        }

        /// <summary>
        /// Requires exactly 32 lowercase hex characters in "N" GUID format and rejects the empty
        /// GUID; uppercase hex is refused even though Guid.TryParseExact would accept it.
        /// </summary>
        internal static void GuidId(string value) {
            if (value.Length != 32 || !value.All(character => character >= '0' && character <= '9' || character >= 'a' && character <= 'f') ||
                !Guid.TryParseExact(value, "N", out var guid) || guid == Guid.Empty) {
                throw Invalid();
            }
        }

        /// <summary>
        /// A code is 19 characters: four groups of four symbols from the listed 32-character
        /// alphabet, separated by dashes at indexes 4, 9 and 14.
        /// </summary>
        private static bool Code(string code) {
            return code.Length == 19 && code[4] == '-' && code[9] == '-' && code[14] == '-' &&
                code.Where((_, index) => index != 4 && index != 9 && index != 14).All(character =>
                    "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(character));
        }

        /// <summary>
        /// Checks for unpadded base64url of exactly 43 characters. Adding one '=' makes 44 base64
        /// characters, which decode to 32 bytes.
        /// </summary>
        private static bool Secret(string value) {
            if (value.Length != 43 || !value.All(character => character >= 'a' && character <= 'z' ||
                    character >= 'A' && character <= 'Z' || character >= '0' && character <= '9' || character == '-' || character == '_')) {
                return false;
            }
            try {
                // Re-encoding and comparing rejects strings whose final character carries non-zero
                // unused bits, so each 32-byte value has only one accepted spelling.
                return Convert.ToBase64String(Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "="))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_') == value;
            } catch (FormatException) {
                return false;
            }
        }

        /// <summary>
        /// Parses a body into exactly one JSON object. The first pass scans tokens to enforce
        /// limits, and the second pass loads the object only after the whole text has passed.
        /// </summary>
        private static JObject Read(byte[] bytes) {
            if (bytes == null || bytes.Length < 2 || bytes.Length > MaximumBytes) {
                throw Invalid();
            }
            // Invalid UTF-8 throws from the strict decoder here, before any JSON parsing.
            var text = Utf8.GetString(bytes);
            MarketplaceItemsJsonSyntax.Check(text, 12, 8192);
            using (var source = new StringReader(text)) {
                using (var scan = Reader(source)) {
                    var tokens = 0;
                    while (scan.Read()) {
                        // This preflight enforces the documented public JSON
                        // subset without trusting platform duplicate-property,
                        // integer-precision or string-size defaults.
                        if (++tokens > 8192 || scan.TokenType == JsonToken.Comment ||
                            scan.TokenType == JsonToken.Undefined || scan.TokenType == JsonToken.Raw ||
                            scan.TokenType == JsonToken.StartConstructor) {
                            throw Invalid();
                        }
                        // Strings and property names are limited to 2048 characters and may not
                        // contain control, surrogate or format characters. Property names are
                        // further limited to 64 characters and may not start with '$'.
                        if (scan.TokenType == JsonToken.String || scan.TokenType == JsonToken.PropertyName) {
                            var value = scan.Value as string;
                            if (value == null || value.Length > 2048 ||
                                value.Any(character => char.IsControl(character) || char.IsSurrogate(character) ||
                                    char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.Format) ||
                                scan.TokenType == JsonToken.PropertyName && (value.Length > 64 || value.StartsWith("$", StringComparison.Ordinal))) {
                                throw Invalid();
                            }
                        }
                        // The reader produces a non-long value for integers too large for long, so
                        // round-tripping through long.TryParse rejects those values before Integer
                        // reads them.
                        if (scan.TokenType == JsonToken.Integer &&
                            !long.TryParse(Convert.ToString(scan.Value, CultureInfo.InvariantCulture), NumberStyles.AllowLeadingSign,
                                CultureInfo.InvariantCulture, out _)) {
                            throw Invalid();
                        }
                        if (scan.TokenType == JsonToken.Float) {
                            throw Invalid(); // fractional/decimal values are never inferred
                        }
                    }
                }
            }
            // The second pass loads with duplicate property names treated as an error.
            using (var source = new StringReader(text))
            using (var reader = Reader(source)) {
                var value = JObject.Load(reader, new JsonLoadSettings {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    LineInfoHandling = LineInfoHandling.Ignore
                });
                // SupportMultipleContent lets the reader continue past the first object, so any
                // further token means trailing content and the reply is rejected.
                if (reader.Read()) {
                    throw Invalid();
                }
                return value;
            }
        }

        /// <summary>
        /// The shared reader settings for both passes. Depth is limited to 12, and date-like
        /// strings stay strings so Expiry parses them itself.
        /// </summary>
        private static JsonTextReader Reader(TextReader text) {
            return new JsonTextReader(text) {
                MaxDepth = 12,
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal,
                SupportMultipleContent = true
            };
        }

        /// <summary>
        /// Requires exactly the listed property names. Because JObject holds no duplicates, a
        /// matching count plus every name being listed means the sets are equal.
        /// </summary>
        private static void Shape(JObject value, params string[] names) {
            if (value.Count != names.Length || value.Properties().Any(property => !names.Contains(property.Name, StringComparer.Ordinal))) {
                throw Invalid();
            }
        }

        /// <summary>
        /// Requires a JSON string no longer than maximum; there is no minimum, so an empty string
        /// passes and callers check for it where needed.
        /// </summary>
        private static string Text(JObject value, string name, int maximum) {
            if (value[name] is not { Type: JTokenType.String } || value[name]!.Value<string>() is not string text || text.Length > maximum) {
                throw Invalid();
            }
            return text;
        }

        private static bool Boolean(JObject value, string name) {
            if (value[name] is not { Type: JTokenType.Boolean }) {
                throw Invalid();
            }
            return value[name]!.Value<bool>();
        }

        /// <summary>
        /// Requires a JSON integer within the inclusive range; a missing property, a string number
        /// or a null all throw.
        /// </summary>
        private static long Integer(JObject value, string name, long minimum, long maximum) {
            if (value[name] is not { Type: JTokenType.Integer }) {
                throw Invalid();
            }
            var number = value[name]!.Value<long>();
            if (number < minimum || number > maximum) {
                throw Invalid();
            }
            return number;
        }

        /// <summary>
        /// A missing property or any non-array value throws.
        /// </summary>
        private static JArray ArrayField(JObject value, string name) {
            return value[name] as JArray ?? throw Invalid();
        }

        /// <summary>
        /// Returns rather than throws, so callers write "throw Invalid()"; every rejection in this
        /// class uses the same exception type and message.
        /// </summary>
        private static InvalidDataException Invalid() {
            return new InvalidDataException("Unsupported marketplace response; no native action is authorized.");
        }

        /// <summary>
        /// Parses the protocol 1 ticket configuration. Each fixed field must equal its expected
        /// constant, so the method returns only the configured flag and throws on any other
        /// protocol, app id, prefix or size.
        /// </summary>
        internal static bool TicketConfigured(byte[] bytes) {
            var root = Read(bytes);
            Shape(root, "protocol", "appId", "audiencePrefix", "configured", "maxTicketBytes");
            // Integer already limits each field to a single allowed value, so the following
            // inequality comparisons repeat that check.
            if (Integer(root, "protocol", 1, 1) != 1 || Integer(root, "appId", 892970, 892970)
                != 892970 || Text(root, "audiencePrefix", 64) != TicketAudiencePrefix ||
                Integer(root, "maxTicketBytes", TicketMaximumBytes, TicketMaximumBytes) != TicketMaximumBytes) {
                throw Invalid();
            }
            return Boolean(root, "configured");
        }

        internal sealed class TicketPairing {
            internal string Code = "";
            internal string Secret = "";
            internal string Audience = "";
            internal DateTimeOffset ExpiresAt;
        }

        /// <summary>
        /// Protocol 1 ticket pairing: the audience must be the 17-character prefix followed by the
        /// full dashed code, 36 characters in total. The expiry must fall within 10 minutes 5
        /// seconds after now.
        /// </summary>
        internal static TicketPairing TicketStart(byte[] bytes, DateTimeOffset now) {
            var root = Read(bytes);
            Shape(root, "code", "deviceSecret", "audience", "expiresAt");
            var code = Text(root, "code", 19);
            var secret = Text(root, "deviceSecret", 43);
            var audience = Text(root, "audience", 64);
            if (!Code(code) || !Secret(secret) || audience != TicketAudiencePrefix + code) {
                throw Invalid();
            }
            return new TicketPairing {
                Code = code,
                Secret = secret,
                Audience = audience,
                ExpiresAt = Expiry(root, "expiresAt", now, TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(5))
            };
        }

        /// <summary>
        /// Same as TicketConfigured, but requires protocol 2 and the shorter eight-character
        /// audience prefix.
        /// </summary>
        internal static bool TicketConfiguredV2(byte[] bytes) {
            var root = Read(bytes);
            Shape(root, "protocol", "appId", "audiencePrefix", "configured", "maxTicketBytes");
            if (Integer(root, "protocol", 2, 2) != 2 || Integer(root, "appId", 892970, 892970)
                != 892970 || Text(root, "audiencePrefix", 8) != TicketAudiencePrefixV2 ||
                Integer(root, "maxTicketBytes", TicketMaximumBytes, TicketMaximumBytes) != TicketMaximumBytes) {
                throw Invalid();
            }
            return Boolean(root, "configured");
        }

        /// <summary>
        /// Protocol 2 ticket pairing: the audience is the eight-character prefix followed by the 16
        /// code symbols without dashes, 24 characters exactly, matching the length limit used for
        /// it.
        /// </summary>
        internal static TicketPairing TicketStartV2(byte[] bytes, DateTimeOffset now) {
            var root = Read(bytes);
            Shape(root, "code", "deviceSecret", "audience", "expiresAt");
            var code = Text(root, "code", 19);
            var secret = Text(root, "deviceSecret", 43);
            var audience = Text(root, "audience", 24);
            if (!Code(code) || !Secret(secret) || audience != TicketAudiencePrefixV2 + code.Replace("-", "")) {
                throw Invalid();
            }
            return new TicketPairing {
                Code = code,
                Secret = secret,
                Audience = audience,
                ExpiresAt = Expiry(root, "expiresAt", now, TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(5))
            };
        }

        /// <summary>
        /// Builds the ticket submission body after re-checking the code and secret. The ticket must
        /// be uppercase hex with an even length from 2 to 5120 characters, that is 1 to 2560 bytes,
        /// or TicketMaximumBytes.
        /// </summary>
        internal static string TicketRequest(string code, string secret, string ticket) {
            if (!Code(code) || !Secret(secret) || ticket == null || ticket.Length < 2 || ticket.Length > TicketMaximumBytes * 2 ||
                ticket.Length % 2 != 0 || !ticket.All(character => character >= '0' && character <= '9' || character >= 'A' && character <= 'F')) {
                throw Invalid();
            }
            using var text = new StringWriter(CultureInfo.InvariantCulture);
            using var writer = new JsonTextWriter(text);
            writer.WriteStartObject();
            writer.WritePropertyName("code");
            writer.WriteValue(code);
            writer.WritePropertyName("deviceSecret");
            writer.WriteValue(secret);
            writer.WritePropertyName("ticket");
            writer.WriteValue(ticket);
            writer.WriteEndObject();
            return text.ToString();
        }
    }
}
