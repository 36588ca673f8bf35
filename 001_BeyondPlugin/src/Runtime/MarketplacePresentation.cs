/*
 * Checks marketplace data before it is shown or acted on, and holds the small state machines
 * behind the marketplace screen. Backpack cards and server snapshots are checked field by field
 * and copied into fresh cards; bad input throws instead of being trimmed. A checked card, the
 * current session flags and a typed price then become an action request through TryAction.
 * SellPrice is the one price rule, shared by TryAction and the sale draft. The sale stamp and
 * confirmation pair one acknowledgement with one exact submission, and the recovery schedule and
 * read diagnostic track retry timing and where a read failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Beyond.Plugin.Runtime;
internal static class MarketplacePresentation {
    internal const int PageSize = 20;
    /// <summary>
    /// Only a zero-priced card with no action or a List action passes. A List candidate must also
    /// have an affix-capable type, a non-empty rarity and a quality of at least 1. Empty rarity and
    /// type strings are allowed for cards that are not listed.
    /// </summary>
    internal static MarketplaceCard CopyBackpackCard(MarketplaceCard card) {
        if (card == null || !Identifier(card.Id) || card.Price != 0 || (card.Action != MarketplaceCardAction.None && card.Action != MarketplaceCardAction.List) ||
            card.Name == null || card.Name.Length == 0 || card.Name.Contains('\n') || card.Rarity == null || card.ItemType == null ||
            (card.Rarity.Length != 0 && !MarketplaceQuery.RarityIds.Contains(card.Rarity)) ||
            (card.ItemType.Length != 0 && !MarketplaceQuery.KnownType(card.ItemType)) ||
            card.Quality < 0 || card.Quality > 1000 || card.ItemLevel < 0 || card.ItemLevel > 100000 || card.Stack < 1 || card.Stack > 1000000)
            throw new ArgumentException("Unsupported local backpack item.");
        if (card.Action == MarketplaceCardAction.List &&
            (!Beyond.Core.MarketplaceEquipmentTypes.AffixCapable(card.ItemType) || card.Rarity.Length == 0 || card.Quality < 1))
            throw new ArgumentException("Unsupported local backpack listing candidate.");
        // Plain throws on null, so a card with a null description is rejected here as well.
        Plain(card.Name, 96);
        Plain(card.Description, 600);
        return new MarketplaceCard(card.Id, card.Name, card.Description, 0, card.Action, card.Rarity, card.ItemType, card.Quality, card.ItemLevel, card.Stack);
    }
    internal static MarketplaceCard[] CopyCards(MarketplaceSnapshot snapshot, MarketplaceTab tab) {
        Plain(snapshot.Status, 240);
        // Cards are allowed only while connected with the catalogue ready, and only when signed in
        // unless the tab is Buy. An empty card list passes in any state, so status-only snapshots
        // still show. The cursor may be empty but not null, and is limited to 128 ASCII letters,
        // digits, '-' or '_'.
        if (!Enum.IsDefined(typeof(MarketplaceTab), tab) || snapshot.Cards == null || snapshot.Cards.Count > PageSize || snapshot.BankCoins is < 0 or > 1000000000 || snapshot.CarriedCoins is < 0 or > int.MaxValue || snapshot.NextCursor == null || snapshot.NextCursor.Length > 128 || !snapshot.NextCursor.All(c => 'a' <= c && c <= 'z' || 'A' <= c && c <= 'Z' || '0' <= c && c <= '9' || c == '-' || c == '_') || (snapshot.Cards.Count > 0 && (!snapshot.Connected || !snapshot.CatalogueReady || (tab != MarketplaceTab.Buy && !snapshot.SignedIn))))
            throw new ArgumentException("Unsupported marketplace presentation snapshot.");
        // Ids are compared ordinally, so two cards with the same id make the whole snapshot fail.
        HashSet<string> ids = new(StringComparer.Ordinal); MarketplaceCard[] result = new MarketplaceCard[snapshot.Cards.Count];
        for (int i = 0; i < result.Length; i++) {
            MarketplaceCard card = snapshot.Cards[i];
            // Buy and PayReservation cards must have a price above zero. Other actions may carry a
            // price of 0.
            if (card == null || !Identifier(card.Id) || !ids.Add(card.Id) || card.Price is < 0 or > 100000000 || !ActionMatches(tab, card.Action) || (card.Action is MarketplaceCardAction.Buy or MarketplaceCardAction.PayReservation && card.Price == 0) || card.Name == null || card.Name.Length == 0 || card.Name.Contains('\n'))
                throw new ArgumentException("Unsupported marketplace presentation card.");
            Plain(card.Name, 96);
            Plain(card.Description, 600);
            if (card.Rarity == null || card.ItemType == null || (card.Rarity.Length != 0 && !MarketplaceQuery.RarityIds.Contains(card.Rarity)) || (card.ItemType.Length != 0 && !MarketplaceQuery.KnownType(card.ItemType)) || card.Quality is < 0 or > 1000 || card.ItemLevel is < 0 or > 100000 || card.Stack is < 1 or > 1000000)
                throw new ArgumentException("Unsupported marketplace presentation classification.");
            // Each card is rebuilt, so the returned array shares no card objects with the
            // snapshot.
            result[i] = new MarketplaceCard(card.Id, card.Name, card.Description, card.Price, card.Action, card.Rarity, card.ItemType, card.Quality, card.ItemLevel, card.Stack);
        }
        return result;
    }
    /// <summary>
    /// None is accepted on any defined tab. Each other action fits exactly one tab, except that
    /// Listings takes both PayReservation and CancelListing.
    /// </summary>
    internal static bool ActionMatches(MarketplaceTab tab, MarketplaceCardAction action) => action switch {
        MarketplaceCardAction.None => Enum.IsDefined(typeof(MarketplaceTab), tab),
        MarketplaceCardAction.Buy => tab == MarketplaceTab.Buy,
        MarketplaceCardAction.PayReservation => tab == MarketplaceTab.Listings,
        MarketplaceCardAction.List => tab == MarketplaceTab.Sell,
        MarketplaceCardAction.CancelListing => tab == MarketplaceTab.Listings,
        MarketplaceCardAction.Collect => tab == MarketplaceTab.Deliveries,
        _ => false,
    };
    internal static bool SellPrice(string text, out int price) {
        // Only 1 to 9 ASCII digits pass, so int parsing cannot overflow and no sign or space gets
        // through. Leading zeroes are allowed: "000000050" gives 50, while "0" fails the range of
        // 1 to 100000000.
        price = 0; return text != null && text.Length is > 0 and <= 9 && text.All(c => '0' <= c && c <= '9') && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out price) && price is >= 1 and <= 100000000;
    }
    internal static bool TryAction(long generation, MarketplaceTab tab, MarketplaceCard card, string sellPrice, bool connected, bool signedIn, bool catalogueReady, bool canTrade, bool busy, out MarketplaceActionRequest request) {
        request = default;
        // Every session flag must allow trading and nothing may be busy. A non-positive generation
        // means no request is built.
        if (generation <= 0 || card == null || !Identifier(card.Id) || !card.CanAct || !ActionMatches(tab, card.Action) || busy || !connected || !signedIn || !catalogueReady || !canTrade || card.Price is < 0 or > 100000000) return false;
        long price = card.Price;
        if (card.Action == MarketplaceCardAction.List) {
            // For a listing, the typed sell price replaces the card's own price, which is 0 for
            // backpack cards.
            if (!SellPrice(sellPrice, out int typed)) return false; price = typed;
        } else if ((card.Action is MarketplaceCardAction.Buy or MarketplaceCardAction.PayReservation) && price < 1) return false;
        request = new(generation, tab, card.Id, card.Action, price);
        return true;
    }
    /// <summary>
    /// Takes exactly 32 lowercase hexadecimal characters in the GUID "N" layout, and rejects
    /// Guid.Empty.
    /// </summary>
    private static bool Identifier(string value) => value != null && value.Length == 32 && value.All(c => '0' <= c && c <= '9' || 'a' <= c && c <= 'f') && Guid.TryParseExact(value, "N", out Guid guid) && guid != Guid.Empty;
    internal static void Plain(string text, int limit) {
        // A newline is the only control character let through. Surrogates are refused, so no
        // character outside the Basic Multilingual Plane passes. Angle brackets and Unicode format
        // characters are refused too.
        if (text == null || text.Length > limit || text.Any(c => (char.IsControl(c) && c != '\n') || char.IsSurrogate(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format || c == '<' || c == '>'))
            throw new ArgumentException("Unsupported marketplace display text.");
    }
}

internal static class MarketplacePurchaseDelivery {
    internal static bool TryCollect(Beyond.Plugin.Integration.MarketplaceAccountProof proof, Beyond.Plugin.Integration.MarketplaceAccountScope current, Func<bool> ready, Func<bool> hasRoom, Action<string> collect, Action<string> pending) {
        // A false result means this proof needs no delivery handling: it is not a coin debit, or
        // it is still unused.
        if (proof.Intent.Effect != Beyond.Plugin.Integration.MarketplaceAccountEffect.DebitCoins || proof.Unused) return false;
        MarketplaceAccountBegin begin = MarketplaceAccountWire.ReadBegin(proof.Intent.BeginJson);
        if (begin.Kind != MarketplaceAccountKind.DebitCoins || begin.ListingId == null) throw new InvalidOperationException("A paid purchase requires its exact listing.");
        // The checks run in order and stop at the first one that fails, so ready is called only
        // when the scope matches, and hasRoom only when ready is true. Each handled case returns
        // true, whether the item is collected or left pending.
        if (!proof.Intent.Scope.Matches(current) || !ready()) pending(L.Text("Purchase saved. Your item is waiting in Deliveries."));
        else if (!hasRoom()) pending(L.Text("Purchase saved. Your backpack is full. Collect your item from Deliveries when you have space."));
        else collect(MarketplaceAccountWire.BuyerItemClaimId(begin.ListingId));
        return true;
    }
}

internal sealed class MarketplaceQuery {
    internal static readonly IReadOnlyList<string> RarityIds = Array.AsReadOnly(new[] { "common", "magic", "rare", "unique", "legendary" });
    internal static readonly MarketplaceQuery All = new(string.Empty, Array.Empty<string>(), Array.Empty<string>(), MarketplaceSort.Newest);
    internal string Search { get; }
    internal IReadOnlyList<string> Rarities { get; }
    internal IReadOnlyList<string> ItemTypes { get; }
    internal MarketplaceSort Sort { get; }
    /// <summary>
    /// Rarities and types are sorted in Copy, so the same selection in any order gives the same
    /// key. For example, search "iron sword", rarities {rare, magic}, no types and sort Newest give
    /// "iron sword\0magic,rare\0\0" followed by the sort's number.
    /// </summary>
    internal string Key => Search + "\0" + string.Join(",", Rarities) + "\0" + string.Join(",", ItemTypes) + "\0" + ((int)Sort).ToString();
    internal MarketplaceQuery(string search, IEnumerable<string> rarities, IEnumerable<string> itemTypes, MarketplaceSort sort) {
        // The 64-character limit applies to the raw input, before spaces are collapsed.
        if (search == null || search.Length > 64 || search.Any(c => char.IsControl(c) || char.IsSurrogate(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format || c == '<' || c == '>') || !Enum.IsDefined(typeof(MarketplaceSort), sort)) throw new ArgumentException("Unsupported marketplace search.");
        // Runs of spaces collapse to one and the ends are trimmed: "  iron   sword " becomes "iron
        // sword".
        Search = string.Join(" ", search.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        string normalized = Beyond.Core.MarketplaceSearchText.Normalize(Search, 64);
        if (normalized.Length > 64) throw new ArgumentException("Unsupported normalized marketplace search.");
        ReadOnlyCollection<string> safeRarities = Copy(rarities, 5, value => RarityIds.Contains(value));
        ReadOnlyCollection<string> safeTypes = Copy(itemTypes, 64, Beyond.Core.MarketplaceEquipmentTypes.AffixCapable);
        // Selecting every rarity is stored as no rarity filter, so its Key matches the All query.
        // Type filters on the next line are treated the same way.
        Rarities = safeRarities.Count == RarityIds.Count ? Array.AsReadOnly(Array.Empty<string>()) : safeRarities;
        ItemTypes = safeTypes.Count == Beyond.Core.MarketplaceEquipmentTypes.AffixCapableDefinitions.Count && safeTypes.All(Beyond.Core.MarketplaceEquipmentTypes.AffixCapable) ? Array.AsReadOnly(Array.Empty<string>()) : safeTypes;
        Sort = sort;
    }
    internal static bool KnownType(string id) => Beyond.Core.MarketplaceEquipmentTypes.Known(id);
    private static ReadOnlyCollection<string> Copy(IEnumerable<string> source, int maximum, Func<string, bool> known) {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // Taking one element past the maximum finds oversized or endless sequences without reading
        // them to the end.
        string[] copy = source.Take(maximum + 1).ToArray();
        if (copy.Length > maximum || copy.Any(value => value == null || !known(value)) || copy.Distinct(StringComparer.Ordinal).Count() != copy.Length) throw new ArgumentException("Unsupported marketplace filter selection.");
        Array.Sort(copy, StringComparer.Ordinal);
        return Array.AsReadOnly(copy);
    }
}

internal sealed class MarketplaceReadDiagnostic {
    private int? _status;
    private string _route = "unknown";
    private string _stage = "request";
    /// <summary>
    /// Unlisted routes are recorded as "other", and character overview paths collapse to one
    /// template, so character ids stay out of the message. Each read must start here. It clears the
    /// status left by the previous read and sets the stage to transport, and Headers, Body and
    /// Validate then move the stage forward.
    /// </summary>
    internal void Begin(string path) { int query = path.IndexOf('?'); string route = query < 0 ? path : path.Substring(0, query); _route = route is "/v1/capabilities" or "/v1/listings" or "/v2/account/capabilities" or "/v2/account/limits" or "/v2/account/overview" ? route : "other"; if (route.StartsWith("/v1/characters/", StringComparison.Ordinal) && route.EndsWith("/overview", StringComparison.Ordinal)) _route = "/v1/characters/{character}/overview"; _status = null; _stage = "transport"; }
    internal void Headers(int status) { _status = status; _stage = "response-headers"; }
    internal void Body() => _stage = "response-body";
    internal void Validate() => _stage = "payload-validation";
    /// <summary>
    /// The status carried by a MarketplaceHttpFailure wins over the one seen in Headers. The stage
    /// shows how far the read got before it failed.
    /// </summary>
    internal string Failure(Exception error) { int? status = (error as MarketplaceHttpFailure)?.Status ?? _status; return "Marketplace read failed: route=" + _route + "; stage=" + _stage + "; exception=" + error.GetType().Name + "; httpStatus=" + (status?.ToString(CultureInfo.InvariantCulture) ?? "none") + "."; }
}

/// <summary>Bounded recovery polling.</summary>
internal sealed class MarketplaceRecoverySchedule {
    internal bool Pending { get; private set; }
    internal bool Blocked { get; private set; }
    private DateTimeOffset _discoverAfter;
    private DateTimeOffset _attemptAfter;
    private int _attempt;
    /// <summary>
    /// Returns true at most once per 30-second window. The window moves forward only when discovery
    /// is due, because &amp;&amp; skips the assignment otherwise, and the comparison after it is
    /// always true.
    /// </summary>
    internal bool Discover(DateTimeOffset now) => now >= _discoverAfter && (_discoverAfter = now.AddSeconds(30)) == now.AddSeconds(30);
    internal void Observe(bool pending, bool blocked) {
        Pending = pending;
        Blocked = blocked;
        // Clearing the pending state resets the backoff, so the next recovery starts again from
        // the shortest delay.
        if (!pending) { _attempt = 0; _attemptAfter = default; }
    }

    /// <summary>Observes one target discovery, reporting unsupported pending targets as blocked.</summary>
    internal void Observe(Beyond.Plugin.Integration.MarketplaceRecoveryDiscovery evidence, bool legacySupported, bool accountSupported) {
        // A pending target counts only if its kind is supported. A pending target that is not
        // supported is reported as blocked.
        bool pending = evidence.Legacy == Beyond.Plugin.Integration.MarketplaceRecoveryEvidence.Pending && legacySupported || evidence.Account == Beyond.Plugin.Integration.MarketplaceRecoveryEvidence.Pending && accountSupported;
        bool unsupported = evidence.Legacy == Beyond.Plugin.Integration.MarketplaceRecoveryEvidence.Pending && !legacySupported ||
            evidence.Account == Beyond.Plugin.Integration.MarketplaceRecoveryEvidence.Pending && !accountSupported;
        Observe(pending, evidence.Blocked | unsupported);
    }
    internal bool Attempt(DateTimeOffset now, bool busy) {
        // A refused call, because nothing is pending, work is busy or it is too early, leaves the
        // backoff step unchanged.
        if (!Pending || busy || now < _attemptAfter) return false;
        // The delays grow 15, 30, 60 and 120 seconds, then stay at 300. Attempts at t, t+15 and
        // t+45 set the next allowed times to t+15, t+45 and t+105.
        int delay = _attempt switch { 0 => 15, 1 => 30, 2 => 60, 3 => 120, _ => 300 };
        if (_attempt < 4) _attempt++;
        _attemptAfter = now.AddSeconds(delay);
        return true;
    }
    internal void Reset() {
        Pending = Blocked = false;
        _attempt = 0;
        _discoverAfter = _attemptAfter = default;
    }
}

/// <summary>One editable decimal coin amount.</summary>
internal sealed class MarketplaceSaleDraft {
    internal const int MaximumInputCharacters = 16;
    internal string Digits { get; private set; } = string.Empty;
    internal long Revision { get; private set; }
    internal bool Editing { get; private set; }
    internal MarketplacePriceProblem Problem { get; private set; }

    /// <summary>
    /// Leading zeroes are dropped only when the text is a valid price. Otherwise the raw digits
    /// come back unchanged.
    /// </summary>
    internal string CanonicalPriceText => TryPrice(out int price) ? price.ToString(CultureInfo.InvariantCulture) : Digits;
    /// <summary>
    /// Grouping uses the invariant culture, so 1234567 shows as "1,234,567" once editing has ended.
    /// Raw digits show while editing.
    /// </summary>
    internal string DisplayText => !Editing && TryPrice(out int price) ? price.ToString("N0", CultureInfo.InvariantCulture) : Digits;

    internal static char AcceptCharacter(char value) => value is >= '0' and <= '9' ? value : '\0';

    internal bool Change(string text) {
        // Non-digit text is stored as typed here. Finish reports it later as a Digits problem.
        if (text == null || text.Length > MaximumInputCharacters) throw new ArgumentException("Unsupported coin-price draft.");
        if (text == Digits) return false;
        Digits = text;
        // Each stored change bumps the revision. A sale stamp holds the revision, so an earlier
        // stamp stops matching after any edit.
        Revision = checked(Revision + 1);
        Editing = true;
        Problem = MarketplacePriceProblem.None;
        return true;
    }
    internal void BeginEdit() {
        Editing = true;
        Problem = MarketplacePriceProblem.None;
    }
    internal bool TryPrice(out int price) => MarketplacePresentation.SellPrice(Digits, out price);

    /// <summary>Finishes editing, removing leading zeroes from a valid price.</summary>
    internal bool Finish(int? minimum, out int price) {
        Editing = false; Problem = MarketplacePriceProblem.None;
        // Problems are checked in a fixed order: Missing, then Digits, then Bounds, then Minimum,
        // and only the first one found is reported.
        if (Digits.Length == 0) { price = 0; Problem = MarketplacePriceProblem.Missing; return false; }
        if (Digits.Any(value => AcceptCharacter(value) == '\0')) { price = 0; Problem = MarketplacePriceProblem.Digits; return false; }
        if (!TryPrice(out price)) { Problem = MarketplacePriceProblem.Bounds; return false; }
        string canonical = price.ToString(CultureInfo.InvariantCulture);
        // A valid price with leading zeroes is rewritten, so "007" becomes "7" with a new
        // revision, even if the minimum check below then fails.
        if (Digits != canonical) { Digits = canonical; Revision = checked(Revision + 1); }
        if (minimum.HasValue && price < minimum.Value) { Problem = MarketplacePriceProblem.Minimum; return false; }
        return true;
    }
    /// <summary>
    /// The revision is bumped even when the draft is already empty, so any stamp taken earlier is
    /// outdated.
    /// </summary>
    internal void Clear() { Digits = string.Empty; Revision = checked(Revision + 1); Editing = false; Problem = MarketplacePriceProblem.None; }
}

/// <summary>Identity stamp of one sale submission.</summary>
internal readonly struct MarketplaceSaleStamp {
    private readonly object _owner;
    private readonly object _session;
    private readonly object _card;
    private readonly long _character;
    private readonly long _world;
    private readonly long _generation;
    private readonly long _backpackRevision;
    private readonly long _draftRevision;
    private readonly string _cardId;
    private readonly int _price;
    private readonly int _minimum;
    private readonly int _requiredRift;

    internal MarketplaceSaleStamp(object owner, object session, object card, long character, long world, long generation,
        long backpackRevision, long draftRevision, string cardId, int price, int minimum, int requiredRift) {
        _owner = owner;
        _session = session;
        _card = card;
        _character = character;
        _world = world;
        _generation = generation;
        _backpackRevision = backpackRevision;
        _draftRevision = draftRevision;
        _cardId = cardId;
        _price = price;
        _minimum = minimum;
        _requiredRift = requiredRift;
    }
    /// <summary>
    /// A default stamp is never valid. The required rift must be 1, 4, 7 or 9. The price must be at
    /// least the minimum, and the minimum at least 1.
    /// </summary>
    internal bool Valid => _owner != null && _session != null && _card != null && _character != 0 && _world != 0 &&
        _generation > 0 && _backpackRevision > 0 && _draftRevision >= 0 && _cardId?.Length == 32 && _minimum >= 1 &&
        _price >= _minimum && _price <= 100000000 && _requiredRift is 1 or 4 or 7 or 9;
    /// <summary>
    /// Owner, session and card are compared by reference and the other fields by value. An invalid
    /// stamp never matches, not even itself.
    /// </summary>
    internal bool Same(MarketplaceSaleStamp other) => Valid && other.Valid && ReferenceEquals(_owner, other._owner) &&
        ReferenceEquals(_session, other._session) && ReferenceEquals(_card, other._card) && _character == other._character &&
        _world == other._world && _generation == other._generation && _backpackRevision == other._backpackRevision &&
        _draftRevision == other._draftRevision && _cardId == other._cardId && _price == other._price &&
        _minimum == other._minimum && _requiredRift == other._requiredRift;
}

/// <summary>One pending acknowledgement over the exact submission identity.</summary>
internal sealed class MarketplaceSaleConfirmation {
    private MarketplaceSaleStamp _stamp;
    internal bool Pending { get; private set; }
    internal bool Begin(MarketplaceSaleStamp stamp) {
        // A prior confirmation is dropped first, so beginning with an invalid stamp leaves nothing
        // pending.
        Cancel();
        if (!stamp.Valid) return false;
        _stamp = stamp;
        Pending = true;
        return true;
    }
    internal bool Matches(MarketplaceSaleStamp stamp) => Pending && _stamp.Same(stamp);
    internal bool Consume(MarketplaceSaleStamp stamp) {
        bool matches = Matches(stamp);
        // Consuming clears the confirmation whether or not the stamp matched, so one
        // acknowledgement can be used only once.
        Cancel();
        return matches;
    }
    internal void Cancel() {
        Pending = false;
        _stamp = default;
    }
}

internal static class MarketplaceSelectedCardFit {
    /// <summary>
    /// A false result covers invalid height, text that fails the literal check or is empty, more
    /// than 128 lines, and any exception thrown by measure or Fits.
    /// </summary>
    internal static bool TryWhole(string? text, float availableHeight, Func<float> measure) {
        if (measure == null || !float.IsFinite(availableHeight) || availableHeight is < 1f or > 4096f ||
            !Beyond.Plugin.Integration.MarketplacePovHoverText.Literal(text, 6000, true, out string? result) || text!.Length == 0)
            return false;
        int lines = 1;
        // The count starts at one line and each newline adds one, so a 129th line rejects the text
        // before measure is ever called.
        for (int i = 0; i < text.Length; i++) if (text[i] == '\n' && ++lines > 128) return false;
        try { return Beyond.Plugin.Integration.MarketplacePovHoverText.Fits(measure(), availableHeight); }
        catch { return false; }
    }
}
