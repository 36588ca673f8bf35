/*
 * Defines the data passed between the marketplace UI and its data source, and validates that data
 * before display. Incoming MarketplaceSnapshot and MarketplaceBackpackSnapshot data are checked by
 * MarketplacePresentation and copied into fresh MarketplaceCard objects; anything out of range
 * throws ArgumentException instead of being shown. MarketplaceResponseFence, together with the
 * generation and revision numbers on requests, snapshots and the backpack selection, lets stale
 * data be ignored. TryAction turns a selected card and the UI state into a
 * MarketplaceActionRequest only when every precondition holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// TryAction fills this after validation. Price is the typed sale price for List and the card's
    /// own price for every other action.
    /// </summary>
    internal readonly struct MarketplaceActionRequest
    {
        internal long Generation { get; }
        internal MarketplaceTab Tab { get; }
        internal string CardId { get; }
        internal MarketplaceCardAction Action { get; }
        internal long Price { get; }
        internal MarketplaceActionRequest(
            long generation, MarketplaceTab tab, string cardId,
            MarketplaceCardAction action, long price)
        {
            Generation = generation;
            Tab = tab;
            CardId = cardId;
            Action = action;
            Price = price;
        }
    }

    /// <summary>
    /// Generation counter that tags requests. Each Begin, Renew and Close increments it, so a
    /// response tagged before the latest call never matches. For example, Begin gives 1, a Renew
    /// gives 2, and a late response tagged 1 is refused by Accept.
    /// </summary>
    internal sealed class MarketplaceResponseFence
    {
        private bool _open;
        internal long Generation { get; private set; }

        internal void Begin()
        {
            // checked makes an overflow throw instead of wrapping to a value an old response might
            // still carry.
            Generation = checked(Generation + 1L);
            _open = true;
        }

        internal void Renew()
        {
            // Renew is valid only between Begin and Close; a closed fence throws instead of
            // reopening.
            if (!_open) throw new InvalidOperationException(
                "Marketplace window is closed.");
            Generation = checked(Generation + 1L);
        }

        internal void Close()
        {
            Generation = checked(Generation + 1L);
            _open = false;
        }

        internal bool Accept(long generation)
        {
            return _open && generation == Generation;
        }
    }

    internal readonly struct MarketplaceRequest
    {
        internal long Generation { get; }
        internal MarketplaceTab Tab { get; }
        internal MarketplaceFilter Filter { get; }
        internal MarketplaceQuery Query { get; }
        internal string Cursor { get; }
        internal int Limit { get; }

        /// <summary>
        /// Filter-based form: keeps the filter, uses MarketplaceQuery.All and the full page of 20,
        /// and validates nothing.
        /// </summary>
        internal MarketplaceRequest(
            long generation, MarketplaceTab tab,
            MarketplaceFilter filter, string cursor)
        {
            Generation = generation;
            Tab = tab;
            Filter = filter;
            Query = MarketplaceQuery.All;
            Cursor = cursor;
            Limit = 20;
        }

        internal MarketplaceRequest(
            long generation, MarketplaceTab tab,
            MarketplaceQuery query, string cursor, int limit = 20)
        {
            // Query-based form: requires a query and a limit of 1..20. The query is kept only for
            // the Sell tab; every other tab is sent with MarketplaceQuery.All, and the filter is
            // always All.
            if (query == null || limit < 1 || limit > 20)
                throw new ArgumentException("Unsupported marketplace request.");
            Generation = generation;
            Tab = tab;
            Filter = MarketplaceFilter.All;
            Query = tab == MarketplaceTab.Sell ? query : MarketplaceQuery.All;
            Cursor = cursor;
            Limit = limit;
        }
    }

    internal sealed class MarketplaceCard
    {
        internal string Id { get; }
        internal string Name { get; }
        internal string Description { get; }
        internal long Price { get; }
        internal MarketplaceCardAction Action { get; }
        internal string Rarity { get; }
        internal string ItemType { get; }
        internal int Quality { get; }
        internal int ItemLevel { get; }
        internal int Stack { get; }
        /// <summary>
        /// Cards with action None are display-only.
        /// </summary>
        internal bool CanAct => Action != MarketplaceCardAction.None;

        internal MarketplaceCard(
            string id, string name, string description, long price,
            MarketplaceCardAction action = MarketplaceCardAction.None,
            string rarity = "", string itemType = "", int quality = 0,
            int itemLevel = 0, int stack = 1)
        {
            Id = id;
            Name = name;
            Description = description;
            Price = price;
            Action = action;
            Rarity = rarity;
            ItemType = itemType;
            Quality = quality;
            ItemLevel = itemLevel;
            Stack = stack;
        }
    }

    internal sealed class MarketplaceSnapshot
    {
        internal long Generation { get; }
        internal bool Connected { get; }
        internal bool SignedIn { get; }
        internal bool CatalogueReady { get; }
        internal string Status { get; }
        internal IReadOnlyList<MarketplaceCard> Cards { get; }
        internal string NextCursor { get; }
        internal long? BankCoins { get; }
        internal long? CarriedCoins { get; }

        internal MarketplaceSnapshot(
            long generation, bool connected, bool signedIn,
            bool catalogueReady, string status,
            IReadOnlyList<MarketplaceCard> cards = null, string nextCursor = "",
            long? bankCoins = null, long? carriedCoins = null)
        {
            Generation = generation;
            Connected = connected;
            SignedIn = signedIn;
            CatalogueReady = catalogueReady;
            Status = status;
            // A null card list becomes an empty array, so Cards is never null.
            Cards = cards ?? Array.Empty<MarketplaceCard>();
            NextCursor = nextCursor;
            BankCoins = bankCoins;
            CarriedCoins = carriedCoins;
        }
    }

    internal sealed class MarketplaceBackpackCell
    {
        /// <summary>
        /// X is the column and Y the row in the backpack grid; Apply requires 0 &lt;= X &lt; Width
        /// and 0 &lt;= Y &lt; Rows.
        /// </summary>
        internal int X { get; }
        internal int Y { get; }
        internal MarketplaceCard Card { get; }
        internal string BlockedReason { get; }
        internal bool Dimmed { get; }
        internal MarketplaceBackpackCell(
            int x, int y, MarketplaceCard card, string blockedReason, bool dimmed = false)
        {
            X = x;
            Y = y;
            Card = card;
            BlockedReason = blockedReason;
            Dimmed = dimmed;
        }
    }

    internal sealed class MarketplaceBackpackSnapshot
    {
        internal long Generation { get; }
        internal long Revision { get; }
        internal int Width { get; }
        internal int Rows { get; }
        internal IReadOnlyList<MarketplaceBackpackCell> Cells { get; }
        internal string Status { get; }

        internal MarketplaceBackpackSnapshot(
            long generation, long revision, int width, int rows,
            IReadOnlyList<MarketplaceBackpackCell> cells, string status = "")
        {
            Generation = generation;
            Revision = revision;
            Width = width;
            Rows = rows;
            Cells = cells;
            Status = status;
        }
    }

    /// <summary>
    /// Keeps the last accepted backpack snapshot indexed both by card id and by grid position, plus
    /// the selected and dragged item ids. Apply replaces the contents, and Clear resets selection
    /// and drag along with them.
    /// </summary>
    internal sealed class MarketplaceBackpackSelection
    {
        private readonly Dictionary<string, MarketplaceBackpackCell> _items =
            new Dictionary<string, MarketplaceBackpackCell>(StringComparer.Ordinal);
        private readonly Dictionary<int, MarketplaceBackpackCell> _positions =
            new Dictionary<int, MarketplaceBackpackCell>();
        internal string Status { get; private set; } = "";
        internal long Generation { get; private set; }
        internal long Revision { get; private set; }
        internal int Width { get; private set; }
        internal int Rows { get; private set; }
        internal string SelectedId { get; private set; } = "";
        internal string DragId { get; private set; } = "";
        internal MarketplaceBackpackCell Selected => Find(SelectedId);
        internal bool Dragging => DragId.Length > 0;

        internal MarketplaceBackpackCell Find(string id)
        {
            MarketplaceBackpackCell cell;
            return _items.TryGetValue(id, out cell) ? cell : null;
        }

        internal MarketplaceBackpackCell At(int x, int y)
        {
            MarketplaceBackpackCell cell;
            // Positions are keyed row by row as y * Width + x; in an 8-wide grid, cell (3, 2) has
            // key 19.
            return _positions.TryGetValue(y * Width + x, out cell) ? cell : null;
        }

        internal bool Apply(MarketplaceBackpackSnapshot snapshot, out bool changed)
        {
            changed = false;
            // The header limits match MarketplaceBackpackLayout: at most 16 columns, 64 rows and
            // 512 cells. Bad input throws rather than being ignored.
            if (snapshot == null || snapshot.Generation <= 0L || snapshot.Revision <= 0L ||
                snapshot.Width < 1 || snapshot.Width > 16 || snapshot.Rows < 1 ||
                snapshot.Rows > 64 || snapshot.Width * snapshot.Rows > 512 ||
                snapshot.Cells == null || snapshot.Cells.Count > 512)
                throw new ArgumentException("Unsupported local marketplace backpack.");
            // Plain throws on bad status text even when the snapshot turns out to be stale below.
            MarketplacePresentation.Plain(snapshot.Status, 240);
            // Older snapshots are ignored with false: a lower generation, or the same generation
            // with a lower revision.
            if (snapshot.Generation < Generation || (snapshot.Generation == Generation &&
                snapshot.Revision < Revision)) return false;
            // The new maps are built completely before any field changes, so a bad or duplicate
            // cell throws and leaves the current contents untouched.
            var replacement = new Dictionary<string, MarketplaceBackpackCell>(
                StringComparer.Ordinal);
            var positions = new Dictionary<int, MarketplaceBackpackCell>();
            foreach (MarketplaceBackpackCell wire in snapshot.Cells)
            {
                if (wire == null || wire.X < 0 || wire.X >= snapshot.Width ||
                    wire.Y < 0 || wire.Y >= snapshot.Rows)
                    throw new ArgumentException("Unsupported local backpack cell.");
                MarketplaceCard card = MarketplacePresentation.CopyBackpackCard(wire.Card);
                MarketplacePresentation.Plain(wire.BlockedReason, 240);
                var cell = new MarketplaceBackpackCell(
                    wire.X, wire.Y, card, wire.BlockedReason, wire.Dimmed);
                // A card id or grid position used twice throws, keeping both maps one-to-one.
                if (!replacement.TryAdd(card.Id, cell) || !positions.TryAdd(
                    wire.Y * snapshot.Width + wire.X, cell))
                    throw new ArgumentException("Duplicate local backpack cell.");
            }
            // A repeat of the same generation and revision must carry identical contents. Only
            // Status may change, and changed stays false.
            if (Generation == snapshot.Generation && Revision == snapshot.Revision)
            {
                if (Width != snapshot.Width || Rows != snapshot.Rows ||
                    replacement.Count != _items.Count || replacement.Any(
                    entry => !_items.TryGetValue(entry.Key, out MarketplaceBackpackCell previous) ||
                    !Same(previous, entry.Value)))
                    throw new ArgumentException("Local backpack changed without a new revision.");
                Status = snapshot.Status;
                return true;
            }
            // Clear also empties SelectedId and DragId, so accepting a newer revision drops the
            // current selection and any drag.
            Clear();
            Generation = snapshot.Generation;
            Revision = snapshot.Revision;
            Width = snapshot.Width;
            Rows = snapshot.Rows;
            Status = snapshot.Status;
            foreach (KeyValuePair<string, MarketplaceBackpackCell> entry in replacement)
                _items.Add(entry.Key, entry.Value);
            foreach (KeyValuePair<int, MarketplaceBackpackCell> entry in positions)
                _positions.Add(entry.Key, entry.Value);
            changed = true;
            return true;
        }

        /// <summary>
        /// Compares field by field because Apply builds new cell and card objects every time, so
        /// old and new entries are never the same references.
        /// </summary>
        private static bool Same(
            MarketplaceBackpackCell left, MarketplaceBackpackCell right)
        {
            MarketplaceCard a = left.Card;
            MarketplaceCard b = right.Card;
            return left.X == right.X && left.Y == right.Y &&
                left.BlockedReason == right.BlockedReason &&
                left.Dimmed == right.Dimmed && a.Id == b.Id && a.Name == b.Name &&
                a.Description == b.Description && a.Action == b.Action &&
                a.Price == b.Price && a.Rarity == b.Rarity &&
                a.ItemType == b.ItemType && a.Quality == b.Quality &&
                a.ItemLevel == b.ItemLevel && a.Stack == b.Stack;
        }

        internal bool Select(string id)
        {
            // Selecting an unknown id leaves the previous selection in place; a successful
            // selection ends any drag.
            if (Find(id) == null) return false;
            SelectedId = id;
            CancelDrag();
            return true;
        }

        internal bool BeginDrag(long generation, long revision, string id)
        {
            // A drag may only start against the generation and revision the caller is showing; a
            // stale view is refused.
            if (generation != Generation || revision != Revision || Find(id) == null)
                return false;
            DragId = id;
            return true;
        }

        internal bool Drop(long generation, long revision)
        {
            // The drag ends whether or not the drop succeeds. The dragged item becomes the
            // selection only if the backpack has not changed since and still holds it.
            string id = DragId;
            CancelDrag();
            return generation == Generation && revision == Revision &&
                id.Length > 0 && Select(id);
        }

        internal void CancelDrag() { DragId = ""; }
        internal void ClearSelection() { SelectedId = ""; CancelDrag(); }
        internal void Clear()
        {
            _items.Clear();
            _positions.Clear();
            Generation = Revision = 0L;
            Width = Rows = 0;
            Status = "";
            ClearSelection();
        }
    }

    internal static class MarketplacePresentation
    {
        /// <summary>
        /// Matches the limit of 20 used by requests and by navigation.
        /// </summary>
        internal const int PageSize = 20;
        internal static MarketplaceCard CopyBackpackCard(MarketplaceCard card)
        {
            // Backpack items are never priced: price must be 0 and action only None or List. The
            // name must be one non-empty line, rarity and type must be empty or known, and quality
            // must be 0..1000, item level 0..100000 and stack 1..1000000.
            if (card == null || !Identifier(card.Id) || card.Price != 0L ||
                (card.Action != MarketplaceCardAction.None &&
                card.Action != MarketplaceCardAction.List) ||
                card.Name == null || card.Name.Length == 0 || card.Name.Contains('\n') ||
                card.Rarity == null || card.ItemType == null ||
                (card.Rarity.Length > 0 && !MarketplaceQuery.RarityIds.Contains(card.Rarity)) ||
                (card.ItemType.Length > 0 && !MarketplaceQuery.KnownType(card.ItemType)) ||
                card.Quality < 0 || card.Quality > 1000 || card.ItemLevel < 0 ||
                card.ItemLevel > 100000 || card.Stack < 1 || card.Stack > 1000000)
                throw new ArgumentException("Unsupported local backpack item.");
            // A listing candidate also needs an affix-capable type, a rarity, and a quality of at
            // least 1.
            if (card.Action == MarketplaceCardAction.List &&
                (!MarketplaceEquipmentTypes.AffixCapable(card.ItemType) ||
                card.Rarity.Length == 0 || card.Quality < 1))
                throw new ArgumentException("Unsupported local backpack listing candidate.");
            Plain(card.Name, 96);
            Plain(card.Description, 600);
            // Rebuilds the card from the checked values with Price fixed at 0.
            return new MarketplaceCard(
                card.Id, card.Name, card.Description, 0L, card.Action, card.Rarity,
                card.ItemType, card.Quality, card.ItemLevel, card.Stack);
        }

        internal static MarketplaceCard[] CopyCards(
            MarketplaceSnapshot snapshot, MarketplaceTab tab)
        {
            // Status must be non-null plain text of at most 240 characters.
            Plain(snapshot.Status, 240);
            // A snapshot needs a defined tab, at most 20 cards, bank coins of 0..1,000,000,000 and
            // carried coins of 0..2,147,483,647. Its next cursor may hold up to 128 letters,
            // digits, '-' or '_'; an empty cursor passes here, though MarketplacePageHistory.Next
            // refuses it. Cards are allowed only when connected with the catalogue ready, and on
            // tabs other than Sell only when also signed in.
            if (!Enum.IsDefined(typeof(MarketplaceTab), tab) ||
                snapshot.Cards == null || snapshot.Cards.Count > PageSize ||
                (snapshot.BankCoins.HasValue &&
                (snapshot.BankCoins.Value < 0L || snapshot.BankCoins.Value > 1000000000L)) ||
                (snapshot.CarriedCoins.HasValue && (snapshot.CarriedCoins.Value < 0L ||
                snapshot.CarriedCoins.Value > 2147483647L)) ||
                snapshot.NextCursor == null || snapshot.NextCursor.Length > 128 ||
                !snapshot.NextCursor.All(c => c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' ||
                c >= '0' && c <= '9' || c == '-' || c == '_') ||
                snapshot.Cards.Count > 0 && (!snapshot.Connected || !snapshot.CatalogueReady ||
                (tab != MarketplaceTab.Sell && !snapshot.SignedIn)))
                throw new ArgumentException("Unsupported marketplace presentation snapshot.");
            // Card ids must be unique within one page, compared ordinally.
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            var cards = new MarketplaceCard[snapshot.Cards.Count];
            for (int i = 0; i < cards.Length; i++)
            {
                MarketplaceCard card = snapshot.Cards[i];
                // Each card needs a valid id, a price of 0..100,000,000, an action that fits the
                // tab and a non-empty single-line name. Buy and PayReservation cards must cost at
                // least 1.
                if (card == null || !Identifier(card.Id) || !identifiers.Add(card.Id) ||
                    card.Price < 0L || card.Price > 100000000L ||
                    !ActionMatches(tab, card.Action) ||
                    ((card.Action == MarketplaceCardAction.Buy ||
                    card.Action == MarketplaceCardAction.PayReservation) && card.Price == 0L) ||
                    card.Name == null || card.Name.Length == 0 || card.Name.Contains('\n'))
                    throw new ArgumentException("Unsupported marketplace presentation card.");
                Plain(card.Name, 96);
                Plain(card.Description, 600);
                if (card.Rarity == null || card.ItemType == null ||
                    (card.Rarity.Length > 0 && !MarketplaceQuery.RarityIds.Contains(card.Rarity)) ||
                    (card.ItemType.Length > 0 && !MarketplaceQuery.KnownType(card.ItemType)) ||
                    card.Quality < 0 || card.Quality > 1000 || card.ItemLevel < 0 ||
                    card.ItemLevel > 100000 || card.Stack < 1 || card.Stack > 1000000)
                    throw new ArgumentException("Unsupported marketplace presentation classification.");
                // The whole array is built before returning, so one bad card throws and no partial
                // page comes back.
                cards[i] = new MarketplaceCard(
                    card.Id, card.Name, card.Description, card.Price,
                    card.Action, card.Rarity, card.ItemType, card.Quality,
                    card.ItemLevel, card.Stack);
            }
            return cards;
        }

        /// <summary>
        /// Maps each card action to the one tab where it may appear. None is accepted on any
        /// defined tab, unknown actions on none, and PayReservation and CancelListing both belong
        /// to Listings.
        /// </summary>
        internal static bool ActionMatches(MarketplaceTab tab, MarketplaceCardAction action)
        {
            switch (action)
            {
            case MarketplaceCardAction.None:
                return Enum.IsDefined(typeof(MarketplaceTab), tab);
            case MarketplaceCardAction.Buy:
                return tab == MarketplaceTab.Buy;
            case MarketplaceCardAction.PayReservation:
                return tab == MarketplaceTab.Listings;
            case MarketplaceCardAction.List:
                return tab == MarketplaceTab.Sell;
            case MarketplaceCardAction.CancelListing:
                return tab == MarketplaceTab.Listings;
            case MarketplaceCardAction.Collect:
                return tab == MarketplaceTab.Deliveries;
            default: return false;
            }
        }

        internal static bool SellPrice(string text, out int price)
        {
            price = 0;
            // At most 9 digits keeps the value below int.MaxValue, so parsing cannot overflow;
            // NumberStyles.None rejects signs and spaces. For example, "0500" yields 500, "0"
            // fails the >= 1 check, and "123456789" parses but exceeds 100,000,000.
            if (text != null && text.Length > 0 && text.Length <= 9 &&
                text.All(c => c >= '0' && c <= '9') &&
                int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture,
                out price) && price >= 1)
                return price <= 100000000;
            return false;
        }

        internal static bool TryAction(
            long generation, MarketplaceTab tab, MarketplaceCard card, string sellPrice,
            bool connected, bool signedIn, bool catalogueReady, bool canTrade, bool busy,
            out MarketplaceActionRequest request)
        {
            request = default(MarketplaceActionRequest);
            // Refuses with false rather than throwing. It needs a positive generation, a valid
            // actionable card that fits this tab, connected, signedIn, catalogueReady and canTrade
            // all true, busy false, and a card price of 0..100,000,000.
            if (generation <= 0L || card == null || !Identifier(card.Id) || !card.CanAct ||
                !ActionMatches(tab, card.Action) || busy || !connected || !signedIn ||
                !catalogueReady || !canTrade || card.Price < 0L ||
                card.Price > 100000000L) return false;
            long price = card.Price;
            // For List the card price is replaced by the typed price, which must pass SellPrice.
            // CancelListing and Collect may go out with a price of 0.
            if (card.Action == MarketplaceCardAction.List)
            {
                if (!SellPrice(sellPrice, out int validated)) return false;
                price = validated;
            }
            else if ((card.Action == MarketplaceCardAction.Buy ||
                card.Action == MarketplaceCardAction.PayReservation) && price < 1L)
                return false;
            request = new MarketplaceActionRequest(generation, tab, card.Id, card.Action, price);
            return true;
        }

        private static bool Identifier(string value)
        {
            // Accepts only 32 lowercase hex digits that also parse as a GUID in N format and are
            // not Guid.Empty. Uppercase or hyphenated forms fail.
            return value != null && value.Length == 32 &&
                value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f') &&
                System.Guid.TryParseExact(value, "N", out Guid g) && g != Guid.Empty;
        }

        internal static void Plain(string text, int limit)
        {
            // Validator only. It throws for null, text over the limit, control characters other
            // than newline, surrogate halves (so any character outside the Basic Multilingual
            // Plane), Unicode format characters, and '<' or '>'.
            if (text == null || text.Length > limit || text.Any(c =>
                char.IsControl(c) && c != '\n' || char.IsSurrogate(c) ||
                char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format ||
                c == '<' || c == '>'))
                throw new ArgumentException("Unsupported marketplace display text.");
        }
    }
}
