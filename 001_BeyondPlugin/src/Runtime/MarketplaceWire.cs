/*
 * Turns marketplace and sign-in response bodies into small validated records, and builds the
 * request bodies and browse paths sent back. Each method that takes response bytes first passes
 * them through Read, which caps size and tokens and rejects comments, fractions, oversized
 * integers, odd characters, duplicate names and trailing content. Shape then fixes the exact
 * property set, and Text, Integer, Boolean and ArrayField check each value. Failed checks throw,
 * mostly as InvalidDataException from Invalid. Item summaries pass through ListingRows and Summary
 * into DisplayRow rows, which Overview filters with Matches, sorts with OrderRows and pages by
 * offset. Two sign-in flows share the Code and Secret format checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime
{
    // Pure marketplace wire validation and allow-listed summary mapping.
    internal static class MarketplaceWire
    {
        /// <summary>
        /// Strict decoder with no byte-order mark. Invalid UTF-8 makes GetString in Read throw a
        /// DecoderFallbackException, which is an ArgumentException, instead of substituting
        /// replacement characters, so a malformed body fails before any JSON parsing.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// MaximumBytes (64 KiB) is the default body cap in Read and also serves as the token cap
        /// for 200-entry overviews. TicketMaximumBytes is the raw ticket size the servers must
        /// echo, so a hex ticket has at most 5120 characters.
        /// </summary>
        internal const int MaximumBytes = 65536, TicketMaximumBytes = 2560;
        /// <summary>
        /// A version 1 ticket audience must equal this prefix followed by the full dashed pairing
        /// code.
        /// </summary>
        internal const string TicketAudiencePrefix = "beyond.market.v1:";
        /// <summary>
        /// A version 2 audience is this prefix plus the pairing code with its three dashes removed:
        /// 8 + 16 = 24 characters, which is why TicketStartV2 reads the audience with a
        /// 24-character limit.
        /// </summary>
        internal const string TicketAudiencePrefixV2 = "beyondm2";
        /// <summary>
        /// Result of Capabilities. CatalogueReady is true only when itemAdapterStatus was "ready",
        /// and StoreGeneration may be empty only when authentication is not configured.
        /// </summary>
        internal sealed class CapabilityState
        {
            internal bool AuthenticationConfigured, CatalogueReady, NativeTransfersEnabled;
            internal string StoreGeneration = "";
            internal int MaximumPageSize;
        }

        /// <summary>
        /// Device pairing returned by Start. Code and Secret are passed unchanged to PollRequest,
        /// which checks both formats again.
        /// </summary>
        internal sealed class Pairing
        {
            internal string Code = "", Secret = "";
            internal DateTimeOffset ExpiresAt;
        }

        /// <summary>
        /// Shared by both poll parsers. The pairing poll fills State, plus Token and ExpiresAt on
        /// approval. The ticket poll fills Status, and sets State, Token, Account, AuthVersion and
        /// CreatedAt only when approved.
        /// </summary>
        internal sealed class PollState
        {
            internal string State = "", Token = "";
            internal DateTimeOffset ExpiresAt;
            internal string Status = "", Account = "";
            internal int AuthVersion;
            internal DateTimeOffset CreatedAt;
        }

        /// <summary>
        /// Result of Account. MatchesAccount compares a live session against SteamId and ExpiresAt
        /// exactly.
        /// </summary>
        internal sealed class AccountState { internal string SteamId = ""; internal DateTimeOffset ExpiresAt; }

        /// <summary>
        /// One display row for a listing, reservation or claim. Stack defaults to 1, so short-form
        /// summaries and coin claims show a single unit. CoinsOnly rows carry only Price, Id, State
        /// and a fixed name, with no item fields.
        /// </summary>
        internal sealed class DisplayRow
        {
            internal string Id = "", Prefab = "", State = "", DisplayName = "", Rarity = "", ItemType = "", Family = "";
            internal long Price;
            internal int Quality, ItemLevel, AffixCount, Stack = 1;
            internal bool CoinsOnly, Reservation;
        }

        /// <summary>
        /// Cursor holds either an opaque server id from Page or a decimal offset from Overview;
        /// empty means there is no further page.
        /// </summary>
        internal sealed class DisplayPage
        {
            /// <summary>
            /// For Page this is the row count of the page itself; for Overview it is the filtered
            /// count before paging.
            /// </summary>
            internal int Total;
            internal DisplayRow[] Rows = Array.Empty<DisplayRow>();
            internal string Cursor = "";
            internal readonly System.Collections.Generic.Dictionary<string, MarketplaceItemsItem> Previews = new System.Collections.Generic.Dictionary<string, MarketplaceItemsItem>(StringComparer.Ordinal);
        }
        /// <summary>
        /// Accepts only an absolute https URI of at most 255 characters, on the default port, with
        /// a DNS host name, no user info, no query or fragment, and a bare "/" path; IP-address
        /// hosts fail the HostNameType check. Anything else throws ArgumentException.
        /// GetLeftPart(Authority) drops the trailing slash, which Start relies on when it appends
        /// "/auth/steam".
        /// </summary>
        internal static string TrustedOrigin(string origin)
        {
            Uri uri;
            if (origin == null || origin.Length > 255 || !Uri.TryCreate(origin, UriKind.Absolute, out uri) ||
                uri.Scheme != "https" || uri.UserInfo.Length != 0 || !uri.IsDefaultPort || uri.AbsolutePath != "/" ||
                uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns)
                throw new ArgumentException("A fixed trusted HTTPS marketplace origin is required.");
            return uri.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Parses the service capability document. All eight properties must be present, protocol
        /// must match exactly, and maximumPrice must be exactly 100000000, so a server with a
        /// different price ceiling is rejected rather than partly understood.
        /// </summary>
        internal static CapabilityState Capabilities(byte[] bytes)
        {
            JObject v = Read(bytes);
            Shape(v, "protocol", "version", "authenticationConfigured", "nativeTransfersEnabled", "maximumPageSize",
                "itemAdapterStatus", "storeGeneration", "maximumPrice");
            if (Text(v, "protocol", 32) != "beyond-market/1") throw Invalid();
            string version = Text(v, "version", 32);
            // A version is one or more ASCII digits and dots, such as "1.2.10". Letters or a
            // suffix like "-beta" fail.
            if (version.Length == 0 || !System.Linq.Enumerable.All(version, character => character >= '0' && character <= '9' || character == '.')) throw Invalid();
            bool authentication = Boolean(v, "authenticationConfigured");
            bool transfers = Boolean(v, "nativeTransfersEnabled");
            string generation = Text(v, "storeGeneration", 32);
            // With authentication on, the generation must satisfy MarketplaceLedgerCodec.Id. With
            // it off, an empty string is also accepted.
            if (authentication ? !MarketplaceLedgerCodec.Id(generation) : generation.Length != 0 && !MarketplaceLedgerCodec.Id(generation)) throw Invalid();
            if (Integer(v, "maximumPrice", 1, 100000000) != 100000000) throw Invalid();
            string itemStatus = Text(v, "itemAdapterStatus", 32);
            if (itemStatus != "review-required" && itemStatus != "ready") throw Invalid();
            // maximumPageSize is limited to 1 through 20, the same range that Page and BrowsePath
            // accept.
            return new CapabilityState
            {
                AuthenticationConfigured = authentication,
                CatalogueReady = itemStatus == "ready",
                NativeTransfersEnabled = transfers,
                StoreGeneration = generation,
                MaximumPageSize = (int)Integer(v, "maximumPageSize", 1, 20)
            };
        }
        /// <summary>
        /// Validates the pairing start response against the caller's origin, which should be the
        /// string TrustedOrigin returned so that the expected verificationUri is rebuilt exactly.
        /// EscapeDataString leaves a valid code unchanged, because it holds only uppercase letters,
        /// digits and dashes. The expiry must fall after now and no more than 16 minutes later.
        /// </summary>
        internal static Pairing Start(byte[] bytes, string origin, DateTimeOffset now)
        {
            JObject v = Read(bytes);
            Shape(v, "userCode", "deviceSecret", "verificationUri", "expiresAt");
            string code = Text(v, "userCode", 19), secret = Text(v, "deviceSecret", 43);
            // Text has already capped the lengths; Code and Secret now demand the exact
            // 19-character and 43-character formats.
            if (!Code(code) || !Secret(secret)) throw Invalid();
            string expected = origin + "/auth/steam?code=" + Uri.EscapeDataString(code);
            if (Text(v, "verificationUri", 512) != expected) throw Invalid();
            return new Pairing { Code = code, Secret = secret, ExpiresAt = Expiry(v, "expiresAt", now, TimeSpan.FromMinutes(16)) };
        }
        /// <summary>
        /// Parses a pairing poll. Shape requires all three properties to be present even when the
        /// state leaves them null.
        /// </summary>
        internal static PollState Poll(byte[] bytes, DateTimeOffset now)
        {
            JObject v = Read(bytes);
            Shape(v, "state", "accessToken", "expiresAt");
            string state = Text(v, "state", 32);
            if (state != "pending" && state != "approved" && state != "invalid" && state != "denied" && state != "expired" && state != "unavailable") throw Invalid();
            if (state == "approved")
            {
                string token = Text(v, "accessToken", 47);
                // The token is "bm1." plus a 43-character Secret, which is exactly the 47
                // characters allowed by Text above. An approved token may expire up to 2 hours 1
                // minute after now.
                if (!token.StartsWith("bm1.", StringComparison.Ordinal) || !Secret(token.Substring(4))) throw Invalid();
                return new PollState { State = state, Token = token, ExpiresAt = Expiry(v, "expiresAt", now, TimeSpan.FromHours(2).Add(TimeSpan.FromMinutes(1))) };
            }
            // A state that is not approved must send a null token. The indexer cannot return null
            // here, because Shape proved the property exists.
            if (v["accessToken"].Type != JTokenType.Null) throw Invalid();
            // An expiry sent with a state that is not approved is still checked for format and
            // range, then discarded.
            if (v["expiresAt"].Type != JTokenType.Null) Expiry(v, "expiresAt", now, TimeSpan.FromMinutes(16));
            return new PollState { State = state };
        }
        /// <summary>
        /// Serialises the pairing poll body with JsonTextWriter, which applies JSON escaping.
        /// Validation runs first, so only well-formed codes and secrets are written.
        /// </summary>
        internal static string PollRequest(string code, string secret)
        {
            if (!Code(code) || !Secret(secret)) throw Invalid();
            using (StringWriter text = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (JsonTextWriter v = new JsonTextWriter(text))
                {
                    v.WriteStartObject();
                    v.WritePropertyName("userCode");
                    v.WriteValue(code);
                    v.WritePropertyName("deviceSecret");
                    v.WriteValue(secret);
                    v.WriteEndObject();
                }
                return text.ToString();
            }
        }
        /// <summary>
        /// Parses the account response. steamId must be exactly 17 ASCII digits and parse to a
        /// non-zero ulong. Explicit character ranges are used because char.IsDigit would also
        /// accept digits from other scripts. Seventeen digits always fit, since a ulong holds 20.
        /// </summary>
        internal static AccountState Account(byte[] bytes, DateTimeOffset now)
        {
            JObject v = Read(bytes);
            Shape(v, "steamId", "expiresAt");
            string steam = Text(v, "steamId", 17);
            ulong actual;
            if (steam.Length != 17 || !System.Linq.Enumerable.All(steam, character => character >= '0' && character <= '9') || !ulong.TryParse(steam, NumberStyles.None, CultureInfo.InvariantCulture, out actual) || actual == 0) throw Invalid();
            return new AccountState { SteamId = steam, ExpiresAt = Expiry(v, "expiresAt", now, TimeSpan.FromHours(2).Add(TimeSpan.FromMinutes(1))) };
        }
        /// <summary>
        /// Compares by the ulong's invariant decimal form, which has no leading zeros, so only
        /// 17-digit values can match the stored id. The expiry must be the same instant, because
        /// DateTimeOffset equality compares UTC times.
        /// </summary>
        internal static bool MatchesAccount(AccountState account, ulong steam, DateTimeOffset expiresAt) { return steam != 0 && account.SteamId == steam.ToString(CultureInfo.InvariantCulture) && account.ExpiresAt == expiresAt; }

        /// <summary>
        /// Parses a public browse page of at most maximum listings, which carry no state field.
        /// Every row must be an affix-capable item type. A non-null nextListingId must pass Cursor;
        /// null ends paging with an empty Cursor.
        /// </summary>
        internal static DisplayPage Page(byte[] bytes, int maximum)
        {
            if (maximum < 1 || maximum > 20) throw Invalid();
            JObject v = Read(bytes);
            Shape(v, "listings", "nextListingId");
            DisplayRow[] rows = ListingRows(ArrayField(v, "listings"), false, maximum);
            if (System.Linq.Enumerable.Any(rows, row => !MarketplaceEquipmentTypes.AffixCapable(row.ItemType))) throw Invalid();
            string next = "";
            if (v["nextListingId"].Type != JTokenType.Null) { next = Text(v, "nextListingId", 128); Cursor(next); }
            return new DisplayPage { Rows = rows, Cursor = next, Total = rows.Length };
        }

        /// <summary>
        /// Builds one page from a full snapshot, either listings and reservations or claims, and
        /// does the filtering, sorting and paging locally. maximumEntries picks the snapshot size:
        /// 20 entries within 64 KiB and 8192 tokens, or 200 entries within 512 KiB and 65536
        /// tokens.
        /// </summary>
        internal static DisplayPage Overview(byte[] bytes, MarketplaceTab tab, string cursor = "", MarketplaceQuery query = null, int limit = 20, int maximumEntries = 20)
        {
            if ((tab != MarketplaceTab.Listings && tab != MarketplaceTab.Deliveries) || limit < 1 || limit > 20 || (maximumEntries != 20 && maximumEntries != 200)) throw Invalid();
            var v = Read(bytes, maximumEntries == 20 ? MaximumBytes : 512 * 1024, maximumEntries == 20 ? 8192 : MaximumBytes);
            Shape(v, "lastSequence", "listings", "reservations", "claims");
            // lastSequence is only range-checked; its value is not returned.
            Integer(v, "lastSequence", 0, long.MaxValue - 1);
            DisplayRow[] listings = ListingRows(ArrayField(v, "listings"), true, maximumEntries);
            DisplayRow[] reservations = ListingRows(ArrayField(v, "reservations"), true, maximumEntries);
            foreach (DisplayRow row in reservations) row.Reservation = true;
            JArray claimValues = ArrayField(v, "claims");
            // ListingRows caps each list on its own. This line also caps claims, and the sum of
            // all three lists, at maximumEntries.
            if (claimValues.Count > maximumEntries || listings.Length + reservations.Length + claimValues.Count > maximumEntries) throw Invalid();
            var claims = new System.Collections.Generic.List<DisplayRow>();
            var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (JToken token in claimValues)
            {
                JObject claim = token as JObject;
                if (claim == null) throw Invalid();
                Shape(claim, "id", "listingId", "revision", "kind", "coins", "item");
                string id = Text(claim, "id", 32), kind = Text(claim, "kind", 32);
                GuidId(id); if (!ids.Add(id)) throw Invalid();
                GuidId(Text(claim, "listingId", 32));
                Integer(claim, "revision", 1, long.MaxValue - 1);
                long coins = Integer(claim, "coins", 0, 100000000);
                // A SellerCoins claim carries positive coins and a null item, and becomes a
                // coin-only row. BuyerItem and SellerReturn claims must carry zero coins and an
                // item summary. Any other kind or combination throws.
                if (kind == "SellerCoins")
                {
                    if (coins == 0 || claim["item"].Type != JTokenType.Null) throw Invalid();
                    claims.Add(new DisplayRow { Id = id, CoinsOnly = true, Price = coins, State = kind, DisplayName = "Coin proceeds" });
                    continue;
                }
                if ((kind == "BuyerItem" || kind == "SellerReturn") && coins == 0 && claim["item"] is JObject row)
                {
                    DisplayRow display = Summary(row);
                    display.Id = id; display.State = kind; claims.Add(display); continue;
                }
                throw Invalid();
            }
            // The Listings tab merges listings and reservations, so an id that appears in both is
            // rejected by the distinct check below. The Deliveries tab uses claims, whose ids were
            // already checked for uniqueness above.
            DisplayRow[] source = tab == MarketplaceTab.Listings ? listings.Concat(reservations).ToArray() : claims.ToArray();
            if (source.Select(row => row.Id).Distinct(StringComparer.Ordinal).Count() != source.Length) throw Invalid();
            if (query == null) query = MarketplaceQuery.All;
            // A null query means MarketplaceQuery.All. Filtering happens before sorting and
            // paging, so Total and the cursor count filtered rows.
            source = OrderRows(source.Where(row => Matches(row.DisplayName, row.Rarity, row.ItemType, query)), query.Sort).ToArray();
            int skip = 0;
            // The cursor is the canonical decimal offset from a previous call: "0", leading zeros
            // and values above maximumEntries throw. With 45 matching rows and a limit of 20, an
            // empty cursor returns rows 0 to 19 with cursor "20". Cursor "20" returns rows 20 to
            // 39 with "40", and "40" returns the last 5 rows with an empty cursor. An offset past
            // the end yields an empty page.
            if (cursor.Length > 0 && (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out skip) || skip <= 0 || skip > maximumEntries || cursor != skip.ToString(CultureInfo.InvariantCulture))) throw Invalid();
            return new DisplayPage { Rows = source.Skip(skip).Take(limit).ToArray(), Cursor = skip + limit < source.Length ? (skip + limit).ToString(CultureInfo.InvariantCulture) : "", Total = source.Length };
        }

        /// <summary>
        /// Validates a listings array of at most maximum entries. Each entry must be an object with
        /// a unique 32-hex id, a revision of at least 1 and a price from 1 to 100000000.
        /// stateRequired switches between the overview shape, which has a state, and the browse
        /// shape, which does not.
        /// </summary>
        private static DisplayRow[] ListingRows(JArray values, bool stateRequired, int maximum)
        {
            if (values.Count > maximum) throw Invalid();
            var result = new System.Collections.Generic.List<DisplayRow>();
            var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (JToken token in values)
            {
                JObject listing = token as JObject;
                if (listing == null) throw Invalid();
                if (stateRequired) Shape(listing, "id", "revision", "state", "item", "price"); else Shape(listing, "id", "revision", "item", "price");
                string id = Text(listing, "id", 32);
                GuidId(id);
                if (!ids.Add(id)) throw Invalid();
                Integer(listing, "revision", 1, long.MaxValue - 1);
                if (!(listing["item"] is JObject item)) throw Invalid();
                DisplayRow row = Summary(item);
                row.Id = id;
                row.Price = Integer(listing, "price", 1, 100000000);
                // Only these five listing states are accepted; any other state name makes the
                // whole response invalid.
                if (stateRequired) { row.State = Text(listing, "state", 32); if (row.State != "DepositPending" && row.State != "Active" && row.State != "Reserved" && row.State != "Sold" && row.State != "Cancelled") throw Invalid(); }
                result.Add(row);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads an item summary in one of two shapes, chosen by property count. Exactly 5
        /// properties means the short form, whose name, type, family and stack are derived locally.
        /// Any other count must be the full nine-property form. Shape rejects names or counts that
        /// match neither.
        /// </summary>
        private static DisplayRow Summary(JObject summary)
        {
            bool v2 = summary.Count == 5;
            if (v2) Shape(summary, "prefab", "rarity", "quality", "itemLevel", "affixCount");
            else Shape(summary, "prefab", "rarity", "quality", "itemLevel", "affixCount", "displayName", "itemType", "family", "stack");
            string prefab = Text(summary, "prefab", 96), rarity = Text(summary, "rarity", 16);
            // Short form: the prefab must be non-empty, use only letters, digits, '-', '.' and
            // '_', and contain at least one letter or digit, so "-._" is rejected. Full form: the
            // prefab must satisfy MarketplacePrefabNames.Current and the rarity must be a known
            // id.
            if (v2 ? (prefab.Length == 0 || !prefab.Any(character => (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9')) || !prefab.All(character => (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9') || character == '-' || character == '.' || character == '_')) : !MarketplacePrefabNames.Current(prefab) ||
                !MarketplaceQuery.RarityIds.Contains(rarity)) throw Invalid();
            string name = v2 ? Humanize(prefab) : Text(summary, "displayName", 96);
            // In the short form, the type is "arming_swords" only for the prefab "SwordIron" and
            // "other" for every other prefab. Both values must still pass KnownType below.
            string type = v2 ? (prefab == "SwordIron" ? "arming_swords" : "other") : Text(summary, "itemType", 48);
            string family = v2 ? "gear" : Text(summary, "family", 32);
            // The name must be non-empty and contain no newline. The family may contain only
            // lowercase ASCII letters, '-' and '_'.
            if (name.Length == 0 || name.Contains('\n') || !MarketplaceQuery.KnownType(type) || family.Length == 0 || family.Any(character => !((character >= 'a' && character <= 'z') || character == '-' || character == '_')))
                throw Invalid();
            MarketplacePresentation.Plain(name, 96);
            // Quality runs 1 to 1000, item level 0 to 100000, affixes 0 to 128 and stack 1 to
            // 1000000. The short-form stack is fixed at 1.
            return new DisplayRow { Prefab = prefab, DisplayName = name, Rarity = rarity, ItemType = type, Family = family,
                Quality = (int)Integer(summary, "quality", 1, 1000), ItemLevel = (int)Integer(summary, "itemLevel", 0, 100000),
                AffixCount = (int)Integer(summary, "affixCount", 0, 128), Stack = v2 ? 1 : (int)Integer(summary, "stack", 1, 1000000) };
        }

        /// <summary>
        /// Builds the relative browse URL for a listings request. Any sort other than the two price
        /// orders maps to "newest". Each search, rarity and type value is percent-escaped, and
        /// several rarity or type filters become repeated parameters. Example: limit 20,
        /// PriceAscending, search "iron sword" and no filters give
        /// "/v1/listings?limit=20&amp;sort=priceAsc&amp;search=iron%20sword".
        /// </summary>
        internal static string BrowsePath(MarketplaceQuery query, string cursor, int limit)
        {
            if (query == null || limit < 1 || limit > 20) throw Invalid();
            string sort = query.Sort == MarketplaceSort.PriceAscending ? "priceAsc" : query.Sort == MarketplaceSort.PriceDescending ? "priceDesc" : "newest";
            var path = new StringBuilder("/v1/listings?limit=").Append(limit.ToString(CultureInfo.InvariantCulture)).Append("&sort=").Append(sort);
            if (query.Search.Length > 0) path.Append("&search=").Append(Uri.EscapeDataString(query.Search));
            foreach (string rarity in query.Rarities) path.Append("&rarity=").Append(Uri.EscapeDataString(rarity));
            foreach (string type in query.ItemTypes) path.Append("&type=").Append(Uri.EscapeDataString(type));
            // The cursor is validated before use, so EscapeDataString leaves it unchanged.
            if (cursor.Length > 0) { Cursor(cursor); path.Append("&after=").Append(Uri.EscapeDataString(cursor)); }
            return path.ToString();
        }

        /// <summary>
        /// Local filter used by Overview. An empty rarity or type set matches everything, and
        /// search is a word-prefix test on normalized text. If the normalized name is "iron sword",
        /// a search for "sword" matches through " sword" and "iron" matches as a prefix, but "word"
        /// does not. An empty normalized search matches every row.
        /// </summary>
        internal static bool Matches(string displayName, string rarity, string type, MarketplaceQuery query)
        {
            if ((query.Rarities.Count > 0 && !query.Rarities.Contains(rarity)) || (query.ItemTypes.Count > 0 && !query.ItemTypes.Contains(type))) return false;
            string search = MarketplaceSearchText.Normalize(query.Search, 64);
            if (search.Length == 0) return true;
            string normalized = MarketplaceSearchText.Normalize(displayName, 96), words = " " + search;
            return normalized.StartsWith(search, StringComparison.Ordinal) || normalized.IndexOf(words, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Price sorts break ties by ordinal id, so the offset paging in Overview stays stable. Any
        /// other sort keeps the incoming order.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<DisplayRow> OrderRows(System.Collections.Generic.IEnumerable<DisplayRow> rows, MarketplaceSort sort)
        {
            switch (sort)
            {
                case MarketplaceSort.PriceAscending: return rows.OrderBy(row => row.Price).ThenBy(row => row.Id, StringComparer.Ordinal);
                case MarketplaceSort.PriceDescending: return rows.OrderByDescending(row => row.Price).ThenBy(row => row.Id, StringComparer.Ordinal);
                default: return rows;
            }
        }

        /// <summary>
        /// Accepts 1 to 128 ASCII letters, digits, '-' or '_'. Page and BrowsePath both use this
        /// check, so a cursor never needs escaping.
        /// </summary>
        private static void Cursor(string cursor)
        {
            if (cursor.Length < 1 || cursor.Length > 128 || cursor.Any(character => (character < 'a' || character > 'z') && (character < 'A' || character > 'Z') && (character < '0' || character > '9') && character != '-' && character != '_')) throw Invalid();
        }

        /// <summary>
        /// Turns a prefab name into display text. '-', '.' and '_' become spaces, and a space is
        /// inserted where a lowercase letter is followed by an uppercase one, with the result
        /// capped at 96 characters and trimmed. "SwordIron" becomes "Sword Iron", and "iron_sword"
        /// becomes "iron sword".
        /// </summary>
        internal static string Humanize(string prefab)
        {
            var result = new StringBuilder();
            for (int i = 0; i < prefab.Length && result.Length < 96; i++)
            {
                char next = prefab[i];
                if (next == '-' || next == '.' || next == '_') next = ' ';
                // The test reads the previous input character, not the output. The 95 limit leaves
                // room for the letter that follows the inserted space.
                if (i > 0 && char.IsUpper(next) && char.IsLower(prefab[i - 1]) && result.Length < 95) result.Append(' ');
                result.Append(next);
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Accepts exactly 32 lowercase hex digits that parse in the Guid "N" format and are not
        /// Guid.Empty. Uppercase or dashed forms throw.
        /// </summary>
        internal static void GuidId(string value)
        {
            Guid id;
            if (value.Length != 32 || !value.All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f')) || !Guid.TryParseExact(value, "N", out id) || id == Guid.Empty) throw Invalid();
        }

        /// <summary>
        /// A pairing code is four groups of four characters with dashes at indexes 4, 9 and 14. The
        /// other 16 characters must come from the 32-character uppercase set shown, so lowercase
        /// letters fail.
        /// </summary>
        private static bool Code(string code)
        {
            if (code.Length != 19 || code[4] != '-' || code[9] != '-' || code[14] != '-') return false;
            return code.Where((value, index) => index != 4 && index != 9 && index != 14).All("0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains);
        }
        /// <summary>
        /// A secret is 43 base64url characters without padding, which encode 32 bytes (43 × 6 = 258
        /// bits, of which 256 are used). Decoding with one "=" appended and then re-encoding must
        /// reproduce the input. This rejects values whose 2 spare bits are not zero, so each
        /// 32-byte value has exactly one accepted spelling.
        /// </summary>
        private static bool Secret(string value)
        {
            if (value.Length != 43 || !value.All(character => (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9') || character == '-' || character == '_')) return false;
            try
            {
                string decoded = Convert.ToBase64String(Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return decoded == value;
            }
            catch (FormatException) { return false; }
        }
        /// <summary>
        /// Parses a timestamp with a zero offset that must be strictly after now and no later than
        /// now plus maximum. With a 16-minute maximum, an expiry of exactly now plus 16 minutes
        /// passes, while one second later, or any non-zero offset, throws.
        /// </summary>
        private static DateTimeOffset Expiry(JObject root, string name, DateTimeOffset now, TimeSpan maximum)
        {
            DateTimeOffset value;
            if (!DateTimeOffset.TryParse(Text(root, name, 64), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) || value.Offset != TimeSpan.Zero || value <= now || value > now + maximum) throw Invalid();
            return value;
        }
        /// <summary>
        /// Loads a response as one JSON object in two passes over the decoded text. A body under 2
        /// bytes cannot even hold "{}", so it is rejected before decoding.
        /// </summary>
        private static JObject Read(byte[] bytes, int maximumBytes = MaximumBytes, int maximumTokens = 8192)
        {
            if (bytes == null || bytes.Length < 2 || bytes.Length > maximumBytes) throw Invalid();
            string json = Utf8.GetString(bytes);
            MarketplaceItemsJsonSyntax.Check(json, 12, maximumTokens);
            using (StringReader stream = new StringReader(json))
            using (JsonTextReader preflight = Reader(stream))
            {
                int tokens = 0;
                // Preflight pass: counts every token against the cap. It rejects comments,
                // undefined, raw and constructor tokens, any number with a fraction or exponent,
                // and integers too large for a long.
                while (preflight.Read())
                {
                    if (++tokens > maximumTokens || preflight.TokenType == JsonToken.Comment || preflight.TokenType == JsonToken.Undefined || preflight.TokenType == JsonToken.Raw || preflight.TokenType == JsonToken.StartConstructor) throw Invalid();
                    if (preflight.TokenType == JsonToken.String || preflight.TokenType == JsonToken.PropertyName)
                    {
                        string value = preflight.Value as string;
                        // String values over 2048 characters and property names over 64 fail, as
                        // do control, format and surrogate characters, so text outside the Basic
                        // Multilingual Plane is refused. Names that start with "$" are refused
                        // too.
                        if (value == null || value.Length > 2048 || value.Any(character => char.IsControl(character) || char.IsSurrogate(character) || char.GetUnicodeCategory(character) == UnicodeCategory.Format) ||
                            (preflight.TokenType == JsonToken.PropertyName && (value.Length > 64 || value.StartsWith("$", StringComparison.Ordinal))))
                            throw Invalid();
                    }
                    if (preflight.TokenType == JsonToken.Integer && !long.TryParse(Convert.ToString(preflight.Value, CultureInfo.InvariantCulture), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)) throw Invalid();
                    if (preflight.TokenType == JsonToken.Float) throw Invalid();
                }
            }
            // The second pass builds the object. A root that is not an object, or a duplicate
            // property name, makes Json.NET throw its own exception. SupportMultipleContent lets
            // the reader continue past the object, so any trailing value is detected and rejected.
            using (StringReader stream = new StringReader(json))
            using (JsonTextReader reader = Reader(stream))
            {
                JObject result = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error, LineInfoHandling = LineInfoHandling.Ignore });
                if (reader.Read()) throw Invalid();
                return result;
            }
        }
        /// <summary>
        /// Shared reader settings. DateParseHandling.None keeps timestamps as strings, which Text
        /// and Expiry require, and MaxDepth limits nesting to 12 levels.
        /// </summary>
        private static JsonTextReader Reader(System.IO.TextReader text)
        {
            return new JsonTextReader(text) { MaxDepth = 12, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal, SupportMultipleContent = true };
        }
        /// <summary>
        /// Requires exactly the listed property names: the count must match and every name must be
        /// in the list. Since Read already fails on duplicates, each listed name is then present
        /// exactly once.
        /// </summary>
        private static void Shape(JObject value, params string[] names) { if (value.Count != names.Length || value.Properties().Any(property => !names.Contains(property.Name, StringComparer.Ordinal))) throw Invalid(); }
        /// <summary>
        /// Returns a string property of at most maximum characters. Empty strings pass, so callers
        /// check the content themselves.
        /// </summary>
        private static string Text(JObject value, string name, int maximum) { JToken token = value[name]; string result; if (token == null || token.Type != JTokenType.String || (result = value[name].Value<string>()) == null || result.Length > maximum) throw Invalid(); return result; }
        private static bool Boolean(JObject value, string name) { JToken token = value[name]; if (token == null || token.Type != JTokenType.Boolean) throw Invalid(); return value[name].Value<bool>(); }
        /// <summary>
        /// The range is inclusive. Equal bounds, as in Integer(v, "protocol", 1, 1), pin an exact
        /// value.
        /// </summary>
        private static long Integer(JObject value, string name, long minimum, long maximum) { JToken token = value[name]; if (token == null || token.Type != JTokenType.Integer) throw Invalid(); long result = value[name].Value<long>(); if (result < minimum || result > maximum) throw Invalid(); return result; }
        /// <summary>
        /// A null property and a value that is not an array both throw.
        /// </summary>
        private static JArray ArrayField(JObject value, string name) { return value[name] as JArray ?? throw Invalid(); }
        /// <summary>
        /// One exception type for every check in this class, so a caller can treat
        /// InvalidDataException as a refusal to act.
        /// </summary>
        private static System.IO.InvalidDataException Invalid() { return new System.IO.InvalidDataException("Unsupported marketplace response; no native action is authorized."); }

        /// <summary>
        /// Version 1 ticket configuration. protocol, appId, audiencePrefix and maxTicketBytes must
        /// equal fixed values, and only configured may vary.
        /// </summary>
        internal static bool TicketConfigured(byte[] bytes)
        {
            JObject v = Read(bytes, MaximumBytes, 8192);
            Shape(v, "protocol", "appId", "audiencePrefix", "configured", "maxTicketBytes");
            if (Integer(v, "protocol", 1, 1) != 1 || Integer(v, "appId", 892970, 892970) != 892970 || Text(v, "audiencePrefix", 64) != TicketAudiencePrefix || Integer(v, "maxTicketBytes", TicketMaximumBytes, TicketMaximumBytes) != TicketMaximumBytes) throw Invalid();
            return Boolean(v, "configured");
        }
        internal sealed class TicketPairing { internal string Code = "", Secret = "", Audience = ""; internal DateTimeOffset ExpiresAt; }
        /// <summary>
        /// Version 1 ticket pairing start. The audience must be the version 1 prefix plus the
        /// dashed code, and the expiry may be at most 10 minutes 5 seconds away.
        /// </summary>
        internal static TicketPairing TicketStart(byte[] bytes, DateTimeOffset now)
        {
            JObject v = Read(bytes, MaximumBytes, 8192);
            Shape(v, "code", "deviceSecret", "audience", "expiresAt");
            string code = Text(v, "code", 19), secret = Text(v, "deviceSecret", 43), audience = Text(v, "audience", 64);
            if (!Code(code) || !Secret(secret) || audience != TicketAudiencePrefix + code) throw Invalid();
            return new TicketPairing { Code = code, Secret = secret, Audience = audience, ExpiresAt = Expiry(v, "expiresAt", now, TimeSpan.FromMinutes(10).Add(TimeSpan.FromSeconds(5))) };
        }
        /// <summary>
        /// Applies the same checks as TicketConfigured, but for protocol 2 and the short version 2
        /// audience prefix.
        /// </summary>
        internal static bool TicketConfiguredV2(byte[] bytes)
        {
            JObject v = Read(bytes, MaximumBytes, 8192);
            Shape(v, "protocol", "appId", "audiencePrefix", "configured", "maxTicketBytes");
            if (Integer(v, "protocol", 2, 2) != 2 || Integer(v, "appId", 892970, 892970) != 892970 || Text(v, "audiencePrefix", 8) != TicketAudiencePrefixV2 || Integer(v, "maxTicketBytes", TicketMaximumBytes, TicketMaximumBytes) != TicketMaximumBytes) throw Invalid();
            return Boolean(v, "configured");
        }
        internal static TicketPairing TicketStartV2(byte[] bytes, DateTimeOffset now)
        {
            JObject v = Read(bytes, MaximumBytes, 8192);
            Shape(v, "code", "deviceSecret", "audience", "expiresAt");
            string code = Text(v, "code", 19), secret = Text(v, "deviceSecret", 43), audience = Text(v, "audience", 24);
            if (!Code(code) || !Secret(secret) || audience != TicketAudiencePrefixV2 + code.Replace("-", "")) throw Invalid();
            return new TicketPairing { Code = code, Secret = secret, Audience = audience, ExpiresAt = Expiry(v, "expiresAt", now, TimeSpan.FromMinutes(10).Add(TimeSpan.FromSeconds(5))) };
        }
        /// <summary>
        /// Builds the version 1 ticket body. The ticket must be 2 to 5120 uppercase hex characters
        /// of even length, which is 1 to 2560 bytes.
        /// </summary>
        internal static string TicketRequest(string code, string secret, string ticket)
        {
            if (!Code(code) || !Secret(secret) || ticket == null || ticket.Length < 2 || ticket.Length > 5120 || ticket.Length % 2 != 0 || !ticket.All(character => (character >= '0' && character <= '9') || (character >= 'A' && character <= 'F')))
                throw Invalid();
            using (StringWriter text = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (JsonTextWriter v = new JsonTextWriter(text)) { v.WriteStartObject(); v.WritePropertyName("code"); v.WriteValue(code); v.WritePropertyName("deviceSecret"); v.WriteValue(secret); v.WritePropertyName("ticket"); v.WriteValue(ticket); v.WriteEndObject(); }
                return text.ToString();
            }
        }

        // Steam ticket sign-in, version 2: capabilities, a challenge, then one poll that carries
        // the ticket. The ticket limit is TicketMaximumBytes written as hex.
        internal const int ExactTicketVersion = 2, RecoveryAuthVersion = 2;
        internal const int SteamTicketMaximumHexLength = TicketMaximumBytes * 2;
        /// <summary>
        /// A recovery session lasts at most two hours, the same bound as an approved poll token.
        /// </summary>
        internal const double RecoverySessionSeconds = 7200;
        /// <summary>
        /// TicketCapabilities range-checks Version against 1 to 1000 only, not against
        /// ExactTicketVersion.
        /// </summary>
        internal sealed class TicketCapabilityState { internal int Version; }
        internal sealed class TicketChallenge { internal string RequestId = "", PollToken = "", Audience = "", ChallengeNonce = "", Account = ""; }
        /// <summary>
        /// appId and maxTicketBytes must match fixed values; only the version is returned.
        /// </summary>
        internal static TicketCapabilityState TicketCapabilities(byte[] bytes)
        {
            JObject v = Read(bytes, MaximumBytes, 8192);
            Shape(v, "version", "appId", "maxTicketBytes");
            if (Integer(v, "appId", 892970, 892970) != 892970 || Integer(v, "maxTicketBytes", TicketMaximumBytes, TicketMaximumBytes) != TicketMaximumBytes) throw Invalid();
            return new TicketCapabilityState { Version = (int)Integer(v, "version", 1, 1000) };
        }
        /// <summary>
        /// Parses a version 2 challenge. requestId must be a 32-hex GUID, and pollToken and
        /// challengeNonce must be 43-character secrets, the same formats that WritePollRequest
        /// requires.
        /// </summary>
        internal static TicketChallenge Challenge(byte[] bytes)
        {
            JObject v = Read(bytes, MaximumBytes, 8192);
            Shape(v, "requestId", "pollToken", "audience", "challengeNonce", "account");
            string request = Text(v, "requestId", 32), poll = Text(v, "pollToken", 43), audience = Text(v, "audience", 64),
                nonce = Text(v, "challengeNonce", 43), account = Text(v, "account", 64);
            GuidId(request);
            // The audience must carry the version 2 prefix; the account is the opaque binding the
            // poll must repeat.
            if (!Secret(poll) || !Secret(nonce) || audience.Length <= TicketAudiencePrefixV2.Length ||
                !audience.StartsWith(TicketAudiencePrefixV2, StringComparison.Ordinal) || account.Length == 0) throw Invalid();
            return new TicketChallenge { RequestId = request, PollToken = poll, Audience = audience, ChallengeNonce = nonce, Account = account };
        }
        /// <summary>
        /// Serialises the answer to a challenge. The longest ticket allowed is 5120 hex characters,
        /// twice TicketMaximumBytes.
        /// </summary>
        internal static string WritePollRequest(string requestId, string pollToken, string ticket, string challengeNonce)
        {
            GuidId(requestId);
            // An empty ticket is allowed, so an oversized one reaches the server as a rejection;
            // any other ticket must be upper-case hex of even length.
            if (!Secret(pollToken) || !Secret(challengeNonce) || ticket == null || ticket.Length > SteamTicketMaximumHexLength || ticket.Length % 2 != 0 ||
                !ticket.All(character => (character >= '0' && character <= '9') || (character >= 'A' && character <= 'F')))
                throw Invalid();
            using (StringWriter text = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (JsonTextWriter v = new JsonTextWriter(text)) { v.WriteStartObject(); v.WritePropertyName("requestId"); v.WriteValue(requestId); v.WritePropertyName("pollToken"); v.WriteValue(pollToken); v.WritePropertyName("ticket"); v.WriteValue(ticket); v.WritePropertyName("challengeNonce"); v.WriteValue(challengeNonce); v.WriteEndObject(); }
                return text.ToString();
            }
        }
        /// <summary>
        /// Parses a ticket poll. All six properties must be present whatever the status, but only
        /// an approved response has its token, account, createdAt, authVersion and expiresAt read.
        /// </summary>
        internal static PollState Poll(byte[] bytes)
        {
            JObject v = Read(bytes);
            Shape(v, "status", "accessToken", "account", "authVersion", "createdAt", "expiresAt");
            string status = Text(v, "status", 32);
            if (status != "pending" && status != "approved" && status != "denied" && status != "expired" && status != "unavailable") throw Invalid();
            if (status != "approved") return new PollState { Status = status };
            string token = Text(v, "accessToken", 47), account = Text(v, "account", 64);
            if (!token.StartsWith("bm1.", StringComparison.Ordinal) || !Secret(token.Substring(4)) || account.Length == 0) throw Invalid();
            DateTimeOffset created;
            // createdAt must have a zero offset. It is never compared with the local clock.
            if (!DateTimeOffset.TryParse(Text(v, "createdAt", 64), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created) || created.Offset != TimeSpan.Zero) throw Invalid();
            // The expiry is checked against the issue time, with the same bound as a pairing poll.
            return new PollState
            {
                Status = status, State = status, Token = token, Account = account,
                AuthVersion = (int)Integer(v, "authVersion", 1, 1000), CreatedAt = created,
                ExpiresAt = Expiry(v, "expiresAt", created, TimeSpan.FromHours(2).Add(TimeSpan.FromMinutes(1)))
            };
        }
        /// <summary>
        /// The poll must name the same account binding as the challenge it answers.
        /// </summary>
        internal static bool MatchesAccount(string challenge, string approved) { return challenge.Length != 0 && string.Equals(challenge, approved, StringComparison.Ordinal); }
    }
}
