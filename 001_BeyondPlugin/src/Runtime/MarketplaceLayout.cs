/*
 * Computes the pixel geometry of the marketplace window and tracks paging for its list requests.
 * MarketplaceBackpackLayout sizes a grid of square backpack slots to fit a panel height.
 * MarketplaceContentLayout derives the vertical bands of the detail panel from the tab and from
 * which optional footer parts are shown. MarketplaceNavigation combines a MarketplacePageHistory
 * of cursors with a MarketplaceResponseFence: Open starts a session, Next or Previous move the
 * cursor, TryIssue turns the current cursor into a request stamped with a fresh generation, and
 * Accept lets through only open-window responses carrying that latest generation.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;

namespace Beyond.Plugin.Runtime
{
    internal readonly struct MarketplaceBackpackLayout
    {
        internal const float Top = 78F;
        internal int Columns { get; }
        internal int Rows { get; }
        internal float Gap { get; }
        internal float Side { get; }
        internal float Left { get; }
        /// <summary>
        /// Bottom edge of the last row: with 4 rows, Side 88 and Gap 6 it is 78 + 352 + 18 = 448.
        /// </summary>
        internal float Bottom => Top + (Rows * Side) + ((Rows - 1) * Gap);

        internal MarketplaceBackpackLayout(int columns, int rows, float height)
        {
            // Rejects grids wider than 16 columns, taller than 64 rows or larger than 512 slots,
            // and heights outside 588..662. These two bounds equal the content Height for the Sell
            // tab and for the other tabs (828 minus 240 or 166).
            if (columns < 1 || columns > 16 || rows < 1 || rows > 64 || columns * rows > 512 ||
                float.IsNaN(height) || float.IsInfinity(height) || height < 588F || height > 662F)
                throw new ArgumentOutOfRangeException(nameof(columns));
            Columns = columns;
            Rows = rows;
            // Tall grids get a smaller gap: the usable height (height minus Top minus a 20 margin)
            // is split over rows * 8 and capped at 6. For height 600 and 4 rows that is 502 / 32 ≈
            // 15.7, so the gap stays 6.
            Gap = Math.Min(6F, (height - Top - 20F) / (rows * 8F));
            // Slots are square, so Side is the smaller of the width share of 808 and the height
            // share of the usable height, capped at 88. With 8 columns, 4 rows, gap 6 and height
            // 600 the shares are (808 - 42) / 8 = 95.75 and (502 - 18) / 4 = 121, so Side is 88.
            Side = Math.Min(88F, Math.Min((808F - ((columns - 1) * Gap)) / columns,
                (height - Top - 20F - ((rows - 1) * Gap)) / rows));
            Left = 24F;
        }

        internal float X(int column)
        {
            // Columns step by Side plus Gap from Left, so with Side 88 and Gap 6 column 2 starts
            // at 24 + 2 * 94 = 212.
            return Left + column * (Side + Gap);
        }

        internal float Y(int row)
        {
            return Top + row * (Side + Gap);
        }
    }

    internal readonly struct MarketplaceContentLayout
    {
        internal float Top { get; }
        /// <summary>
        /// The Sell tab gives 828 - 240 = 588, and the other tabs give 828 - 166 = 662.
        /// </summary>
        internal float Height => 828F - Top;
        internal float SelectedTop { get; }
        internal float SelectedHeight => (HasDetailPager ? DetailPagerTop : FooterTop) - SelectedTop - 10F;
        internal float TextTop => SelectedTop + 90F;
        internal float TextHeight => SelectedHeight - 98F;
        internal bool HasQuote { get; }
        internal bool HasBlocker { get; }
        internal bool HasDetailPager { get; }
        /// <summary>
        /// The footer starts at the highest optional band present: blocker, then quote, then price.
        /// On the Sell tab with everything shown that is 386; with neither quote nor blocker it is
        /// 480.
        /// </summary>
        internal float FooterTop => HasBlocker ? BlockerTop : HasQuote ? QuoteTop : PriceTop;
        internal float DetailPagerTop => FooterTop - 36F;
        /// <summary>
        /// On the Sell tab with all parts shown: FooterTop is 386, the pager sits at 350, and
        /// SelectedHeight is 350 - 12 - 10 = 328. That gives a TextHeight of 230 and 230 / 22 = 10
        /// lines. At least 8 lines are returned.
        /// </summary>
        internal int DetailLines => Math.Max(8, (int)(TextHeight / 22F));
        internal float PriceLabelTop => PriceTop;
        internal float PriceTop => Height - 108F;
        internal float QuoteTop => PriceTop - 44F;
        internal float BlockerTop => (HasQuote ? QuoteTop : PriceTop) - 50F;
        internal float ActionTop => Height - 62F;

        internal MarketplaceContentLayout(
            MarketplaceTab tab, bool quote = true, bool blocker = true, bool detailPager = true)
        {
            // The range check relies on Sell and Deliveries being the lowest and highest tabs in
            // enum order. The Sell tab reserves a taller header, 240 against 166.
            if (tab < MarketplaceTab.Sell || tab > MarketplaceTab.Deliveries) throw new ArgumentOutOfRangeException(nameof(tab));
            Top = tab == MarketplaceTab.Sell ? 240 : 166;
            SelectedTop = 12F;
            // Quote and blocker bands exist only on the Sell tab, whatever the flags say; the
            // detail pager follows its flag on every tab.
            HasQuote = tab == MarketplaceTab.Sell && quote;
            HasBlocker = tab == MarketplaceTab.Sell && blocker;
            HasDetailPager = detailPager;
        }
    }

    internal sealed class MarketplacePageHistory
    {
        internal const int MaximumPages = 32;
        /// <summary>
        /// Holds one cursor per visited page. Index 0 holds the empty cursor for the first page,
        /// and _index marks the current page.
        /// </summary>
        private readonly List<string> _cursors = new List<string> { "" };
        private int _index;
        internal string Cursor => _cursors[_index];
        internal int Page => _index + 1;
        internal bool CanPrevious => _index > 0;
        /// <summary>
        /// Forward paging stops at 32 pages, so the list never holds more than 32 cursors.
        /// </summary>
        internal bool CanNext => _index + 1 < MaximumPages;
        internal void Reset()
        {
            _cursors.Clear();
            _cursors.Add("");
            _index = 0;
        }
        internal bool Next(string cursor)
        {
            // Refuses an empty cursor, one over 128 characters, or one equal to the current
            // cursor, which would only repeat this page.
            if (!CanNext || string.IsNullOrEmpty(cursor) || cursor.Length > 128 ||
                cursor == Cursor) return false;
            // After stepping back, the cursors beyond the current page are dropped before the new
            // one is appended, so the history stays a single line.
            if (_index + 1 < _cursors.Count)
                _cursors.RemoveRange(_index + 1, _cursors.Count - _index - 1);
            _cursors.Add(cursor);
            _index++;
            return true;
        }
        internal bool Previous()
        {
            // Only the index moves; the later cursors stay until the next Next call replaces them.
            if (!CanPrevious) return false;
            _index--;
            return true;
        }
    }

    internal readonly struct MarketplaceNavigationRequest
    {
        internal long Generation { get; }
        internal string Cursor { get; }
        internal int Limit { get; }
        internal MarketplaceNavigationRequest(long generation, string cursor, int limit)
        {
            Generation = generation;
            Cursor = cursor;
            Limit = limit;
        }
    }

    internal sealed class MarketplaceNavigation
    {
        private readonly MarketplaceResponseFence _responses = new MarketplaceResponseFence();
        private readonly MarketplacePageHistory _pages = new MarketplacePageHistory();
        private bool _open;
        private bool _issued;
        /// <summary>
        /// Set by QueueFirstPage. While it is true paging is disabled, until TryIssue sends the
        /// first-page request.
        /// </summary>
        internal bool ReloadPending { get; private set; }
        internal long Generation => _responses.Generation;
        internal int Limit { get; private set; } = 20;
        internal int Page => _pages.Page;
        internal string Cursor => _pages.Cursor;
        internal bool CanPrevious => _open && !ReloadPending && _pages.CanPrevious;
        internal bool CanNext => _open && !ReloadPending && _pages.CanNext;

        internal void Open(int limit)
        {
            CheckLimit(limit);
            Limit = limit;
            _open = true;
            _issued = ReloadPending = false;
            _pages.Reset();
            _responses.Begin();
        }

        internal void Close()
        {
            _open = _issued = ReloadPending = false;
            _pages.Reset();
            _responses.Close();
        }

        /// <summary>
        /// Responses pass only while the window is open and only if they carry the generation of
        /// the latest issued request. Anything from before a Renew, Close or reopen is dropped.
        /// </summary>
        internal bool Accept(long generation) => _open && _responses.Accept(generation);

        internal bool Resize(int limit)
        {
            CheckLimit(limit);
            // Returns true only when the limit changed after a request has gone out, in which case
            // the list restarts from page one with the new size. Before the first request the new
            // limit is just stored.
            if (Limit == limit) return false;
            Limit = limit;
            if (!_open || !_issued) return false;
            QueueFirstPage();
            return true;
        }

        internal void QueueFirstPage()
        {
            if (!_open) return;
            _pages.Reset();
            // Renewing the generation here makes any response still in flight stale before the
            // reload is sent.
            _responses.Renew();
            ReloadPending = true;
        }

        /// <summary>
        /// Next and Previous only move the cursor; the caller still has to call TryIssue to fetch
        /// that page.
        /// </summary>
        internal bool Next(string cursor) => CanNext && _pages.Next(cursor);
        internal bool Previous() => CanPrevious && _pages.Previous();

        internal bool TryIssue(
            bool ready, bool signIn, out MarketplaceNavigationRequest request)
        {
            request = default(MarketplaceNavigationRequest);
            if (!_open || !ready) return false;
            // A sign-in or a queued reload restarts from the first page; otherwise the request
            // carries the cursor of the current page.
            if (signIn || ReloadPending) _pages.Reset();
            // Each issued request gets a new generation, so only the answer to the most recent
            // request is accepted. The fence is open whenever _open is, so Renew does not throw
            // here.
            _responses.Renew();
            _issued = true;
            ReloadPending = false;
            request = new MarketplaceNavigationRequest(Generation, Cursor, Limit);
            return true;
        }

        private static void CheckLimit(int limit)
        {
            if (limit < 1 || limit > 20) throw new ArgumentOutOfRangeException(nameof(limit));
        }
    }
}
