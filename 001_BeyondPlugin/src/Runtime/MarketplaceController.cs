/*
 * Holds the state behind a marketplace screen. It covers a validated browse query with a stable
 * key, a coin-price draft that turns typed text into a canonical price, and a
 * stamp-and-confirmation pair that lets a sale proceed only when every captured value still
 * matches. It also holds a backoff schedule for recovery attempts and a check that selected-card
 * text fits its height. The draft bumps Revision on every change to its text, and the stamp
 * compares a draft revision among its fields. A stamp captured before an edit therefore stops
 * matching one built from the same draft afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Beyond.Plugin.Runtime
{
    internal sealed class MarketplaceQuery
    {
        /// <summary>
        /// The allowed rarity ids; the constructor also uses their count to detect a full
        /// selection.
        /// </summary>
        internal static readonly IReadOnlyList<string> RarityIds = Array.AsReadOnly(
            new[] { "common", "magic", "rare", "unique", "legendary" });
        /// <summary>
        /// Empty search and empty lists, where an empty list means no filter on that field.
        /// </summary>
        internal static readonly MarketplaceQuery All = new MarketplaceQuery("", Array.Empty<string>(), Array.Empty<string>(), MarketplaceSort.Newest);
        internal string Search { get; }
        internal IReadOnlyList<string> Rarities { get; }
        internal IReadOnlyList<string> ItemTypes { get; }
        internal MarketplaceSort Sort { get; }

        // Deterministic browse identity.
        internal string Key => Search + "\0" + string.Join(",", Rarities) + "\0" + string.Join(",", ItemTypes) + "\0" + ((int)Sort).ToString();

        /// <summary>
        /// Validates, then normalizes, so that equal selections give equal Key values; for example
        /// "  red   sword " is stored as "red sword".
        /// </summary>
        internal MarketplaceQuery(string search, IEnumerable<string> rarities, IEnumerable<string> itemTypes, MarketplaceSort sort)
        {
            // Invalid input throws rather than being clamped: null, over 64 characters, control,
            // surrogate or format characters, angle brackets, or a sort value outside the enum.
            if (search == null || search.Length > 64 || search.Any(c => char.IsControl(c) || char.IsSurrogate(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format || c is '<' or '>') || !Enum.IsDefined(typeof(MarketplaceSort), sort))
                throw new ArgumentException("Unsupported marketplace search.");
            Search = string.Join(" ", search.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // The whitespace-collapsed text is checked a second time, after Core normalization,
            // against the same 64-character limit.
            if (Core.MarketplaceSearchText.Normalize(Search, 64).Length > 64)
                throw new ArgumentException("Unsupported normalized marketplace search.");
            // At most five rarities are allowed, and each must appear in RarityIds.
            var r = Copy(rarities, RarityIds.Count, RarityIds.Contains);
            var p = Copy(itemTypes, 64, Core.MarketplaceEquipmentTypes.AffixCapable);
            // Copy has already rejected duplicates and unknown ids, so a count of five means every
            // rarity was chosen; that is stored as the empty list, the same as no filter.
            Rarities = r.Count == RarityIds.Count ? Array.AsReadOnly(Array.Empty<string>()) : r;
            // Item types are collapsed the same way when the selection covers every affix-capable
            // definition.
            ItemTypes = p.Count == Core.MarketplaceEquipmentTypes.AffixCapableDefinitions.Count &&
                        p.All(Core.MarketplaceEquipmentTypes.AffixCapable)
                ? Array.AsReadOnly(Array.Empty<string>())
                : p;
            Sort = sort;
        }

        internal static bool KnownType(string id)
        {
            return Core.MarketplaceEquipmentTypes.Known(id);
        }

        /// <summary>
        /// Takes only maximum + 1 items, so an oversized or endless sequence is detected without
        /// being fully enumerated. It then rejects null or unknown entries and ordinal duplicates,
        /// and sorts ordinally so selection order cannot change Key: {"rare","common"} becomes
        /// {"common","rare"}.
        /// </summary>
        private static ReadOnlyCollection<string> Copy(IEnumerable<string> source, int maximum, Func<string, bool> known)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var values = source.Take(maximum + 1).ToArray();
            if (values.Length > maximum || values.Any(value => value == null || !known(value)) || values.Distinct(StringComparer.Ordinal).Count() != values.Length)
                throw new ArgumentException("Unsupported marketplace filter selection.");
            Array.Sort(values, StringComparer.Ordinal);
            return Array.AsReadOnly(values);
        }
    }

    // One player-entered coin amount. Display text never becomes a price.
    internal sealed class MarketplaceSaleDraft
    {
        /// <summary>
        /// Caps the raw text accepted by Change.
        /// </summary>
        internal const int MaximumInputCharacters = 16;
        /// <summary>
        /// Raw text as typed, which may hold non-digits until Finish rejects them.
        /// </summary>
        internal string Digits { get; private set; } = "";
        /// <summary>
        /// Incremented on every change to Digits, in Change, a canonicalizing Finish, and Clear;
        /// checked arithmetic throws on overflow.
        /// </summary>
        internal long Revision { get; private set; }
        internal bool Editing { get; private set; }
        internal MarketplacePriceProblem Problem { get; private set; }

        internal string CanonicalPriceText => TryPrice(out var price)
            ? price.ToString(CultureInfo.InvariantCulture)
            : Digits;

        /// <summary>
        /// While editing, or when the text does not parse, the raw Digits are shown; otherwise an
        /// invariant grouped number is shown, such as 1500000 shown as "1,500,000".
        /// </summary>
        internal string DisplayText => !Editing && TryPrice(out var price)
            ? price.ToString("N0", CultureInfo.InvariantCulture)
            : Digits;

        /// <summary>
        /// Anything outside ASCII 0-9 maps to '\0', which Finish treats as a rejected character.
        /// </summary>
        internal static char AcceptCharacter(char value)
        {
            return value >= '0' && value <= '9' ? value : '\0';
        }

        /// <summary>
        /// Null or over-long text throws. Identical text returns false and leaves Revision
        /// unchanged, so a redundant change event does not invalidate stamps.
        /// </summary>
        internal bool Change(string text)
        {
            if (text == null || text.Length > MaximumInputCharacters)
                throw new ArgumentException("Unsupported coin-price draft.");
            if (text == Digits) return false;
            Digits = text;
            Revision = checked(Revision + 1);
            Editing = true;
            Problem = MarketplacePriceProblem.None;
            return true;
        }

        /// <summary>
        /// Unlike Change, this leaves Digits and Revision untouched.
        /// </summary>
        internal void BeginEdit()
        {
            Editing = true;
            Problem = MarketplacePriceProblem.None;
        }

        internal bool TryPrice(out int price)
        {
            return MarketplacePresentation.SellPrice(Digits, out price);
        }

        /// <summary>
        /// The order of checks decides Problem: Missing for empty text, Digits for any non-digit,
        /// Bounds when SellPrice rejects the value, then Minimum. Canonicalizing runs before the
        /// minimum check, so a price below the minimum is still rewritten: if SellPrice reads "007"
        /// as 7, Digits becomes "7", Revision rises, and a minimum of 10 then yields Minimum.
        /// </summary>
        internal bool Finish(int? minimum, out int price)
        {
            Editing = false;
            Problem = MarketplacePriceProblem.None;
            if (Digits.Length == 0)
            {
                price = 0;
                Problem = MarketplacePriceProblem.Missing;
                return false;
            }
            if (Digits.Any(value => AcceptCharacter(value) == '\0'))
            {
                price = 0;
                Problem = MarketplacePriceProblem.Digits;
                return false;
            }
            if (!TryPrice(out price))
            {
                Problem = MarketplacePriceProblem.Bounds;
                return false;
            }
            var canonical = price.ToString(CultureInfo.InvariantCulture);
            if (Digits != canonical)
            {
                Digits = canonical;
                Revision = checked(Revision + 1);
            }
            // A null minimum skips this check.
            if (minimum.HasValue && price < minimum.Value)
            {
                Problem = MarketplacePriceProblem.Minimum;
                return false;
            }
            return true;
        }

        internal void Clear()
        {
            Digits = "";
            // Revision rises even when Digits was already empty.
            Revision = checked(Revision + 1);
            Editing = false;
            Problem = MarketplacePriceProblem.None;
        }
    }

    /// <summary>
    /// Snapshot of everything a sale depends on; object fields are compared by identity, not by
    /// value.
    /// </summary>
    internal readonly struct MarketplaceSaleStamp
    {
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

        internal MarketplaceSaleStamp(
            object owner, object session, object card,
            long character, long world, long generation, long backpackRevision,
            long draftRevision, string cardId, int price, int minimum, int requiredRift)
        {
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

        internal bool Valid
        {
            get
            {
                // Rules: a 32-character card id, price from the minimum (at least 1) up to
                // 100000000, a required rift of 1, 4, 7 or 9, positive generation and backpack
                // revision, and non-zero character and world.
                return _owner != null && _session != null && _card != null &&
                    _character != 0 && _world != 0 && _generation > 0 && _backpackRevision > 0 &&
                    _draftRevision >= 0 && _cardId != null && _cardId.Length == 32 &&
                    _minimum >= 1 && _price >= _minimum && _price <= 100000000 &&
                    _requiredRift is 1 or 4 or 7 or 9;
            }
        }

        /// <summary>
        /// Both stamps must be valid, so two default stamps never match each other.
        /// </summary>
        internal bool Same(MarketplaceSaleStamp other)
        {
            return Valid && other.Valid &&
                ReferenceEquals(_owner, other._owner) && ReferenceEquals(_session, other._session) &&
                ReferenceEquals(_card, other._card) && _character == other._character &&
                _world == other._world && _generation == other._generation &&
                _backpackRevision == other._backpackRevision && _draftRevision == other._draftRevision &&
                _cardId == other._cardId && _price == other._price && _minimum == other._minimum &&
                _requiredRift == other._requiredRift;
        }
    }

    internal sealed class MarketplaceSaleConfirmation
    {
        private MarketplaceSaleStamp _stamp;

        internal bool Pending { get; private set; }

        internal bool Begin(MarketplaceSaleStamp stamp)
        {
            // Cancelling first means an invalid stamp also drops any earlier pending confirmation.
            Cancel();
            if (!stamp.Valid) return false;
            _stamp = stamp;
            Pending = true;
            return true;
        }

        internal bool Matches(MarketplaceSaleStamp stamp)
        {
            return Pending && _stamp.Same(stamp);
        }

        /// <summary>
        /// Clears the pending state whether or not the stamp matched, so a match is usable once and
        /// a mismatch needs a new Begin.
        /// </summary>
        internal bool Consume(MarketplaceSaleStamp stamp)
        {
            var consumes = Matches(stamp);
            Cancel();
            return consumes;
        }

        internal void Cancel()
        {
            Pending = false;
            _stamp = default;
        }
    }

    // Recovery belongs to UI state until one observed snapshot finishes any pending pair.
    internal sealed class MarketplaceRecoverySchedule
    {
        /// <summary>
        /// Default times are DateTimeOffset.MinValue, so the first Discover and the first Attempt
        /// pass at once.
        /// </summary>
        private DateTimeOffset _discoverAfter;
        private DateTimeOffset _attemptAfter;
        private int _attempt;
        internal bool Pending { get; private set; }
        internal bool Blocked { get; private set; }

        /// <summary>
        /// Allows discovery at most once per 30 seconds, returning true and moving the window
        /// forward.
        /// </summary>
        internal bool Discover(DateTimeOffset now)
        {
            if (now < _discoverAfter) return false;
            _discoverAfter = now.AddSeconds(30);
            return true;
        }

        /// <summary>
        /// A non-pending observation resets the backoff, so the next pending pair starts from the
        /// shortest delay.
        /// </summary>
        internal void Observe(bool pending, bool blocked)
        {
            Pending = pending;
            Blocked = blocked;
            if (!pending)
            {
                _attempt = 0;
                _attemptAfter = default;
            }
        }
        internal void Observe(Integration.MarketplaceRecoveryDiscovery evidence,
            bool legacySupported, bool accountSupported)
        {
            // Unsupported pending evidence is an unknown server, not proof that a pair exists.
            var pending = evidence.Legacy == Integration.MarketplaceRecoveryEvidence.Pending && legacySupported ||
                          evidence.Account == Integration.MarketplaceRecoveryEvidence.Pending && accountSupported;
            // Example: legacy pending while legacy is unsupported, with no account evidence, gives
            // Pending false and Blocked true.
            var unknown = evidence.Legacy == Integration.MarketplaceRecoveryEvidence.Pending && !legacySupported ||
                          evidence.Account == Integration.MarketplaceRecoveryEvidence.Pending && !accountSupported;
            Observe(pending, evidence.Blocked || unknown);
        }

        /// <summary>
        /// Fires at once on the first pending call, then waits 15, 30, 60 and 120 seconds, then 300
        /// seconds for every later attempt, because _attempt stops at 4. A false return does not
        /// advance the backoff.
        /// </summary>
        internal bool Attempt(DateTimeOffset now, bool busy)
        {
            if (!Pending || busy || now < _attemptAfter) return false;
            var delay = _attempt switch {
                0 => 15,
                1 => 30,
                2 => 60,
                3 => 120,
                _ => 300
            };
            if (_attempt < 4) _attempt++;
            _attemptAfter = now.AddSeconds(delay);
            return true;
        }

        /// <summary>
        /// Unlike Observe, this also clears the discovery throttle.
        /// </summary>
        internal void Reset()
        {
            Pending = Blocked = false;
            _attempt = 0;
            _discoverAfter = _attemptAfter = default;
        }
    }

    internal static class MarketplaceSelectedCardFit
    {
        /// <summary>
        /// Returns false instead of throwing for any bad input: a null measure, a height that is
        /// not finite or lies outside 1..4096, text failing the literal check with its 6000 limit,
        /// or empty text.
        /// </summary>
        internal static bool TryWhole(string text, float availableHeight, Func<float> measure)
        {
            if (measure == null || !float.IsFinite(availableHeight) || availableHeight < 1 ||
                availableHeight > 4096 || !Integration.MarketplacePovHoverText.Literal(
                    text, 6000, true, out _) ||
                text.Length == 0)
                return false;
            var lines = 1;
            // Counting stops early: 128 newlines make 129 lines, and the method returns false.
            for (var index = 0; index < text.Length; index++)
                if (text[index] == '\n' && ++lines > 128) return false;
            // An exception from measure or Fits is reported as not fitting.
            try
            {
                return Integration.MarketplacePovHoverText.Fits(measure(), availableHeight);
            }
            catch
            {
                return false;
            }
        }
    }
}
