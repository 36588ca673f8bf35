/*
 * Lays out the content panel vertically from its tab: Browse starts lower than the other tabs, the
 * footer stack is measured up from Height, and quote and blocker rows exist only on the Sell tab.
 */
using System;

namespace Beyond.Plugin.Runtime;

internal readonly struct MarketplaceContentLayout
{
    internal float Top { get; }
    internal float Height => 828f - Top;
    internal float SelectedTop { get; }
    /// <summary>
    /// Sell with all rows: Top 190, Height 638, PriceTop 530, QuoteTop 486, BlockerTop 436, pager
    /// at 400, SelectedHeight 378, TextHeight 280, DetailLines 12.
    /// </summary>
    internal float SelectedHeight => (HasDetailPager ? DetailPagerTop : FooterTop) - SelectedTop - 10f;
    internal float TextTop => SelectedTop + 90f;
    internal float TextHeight => SelectedHeight - 98f;
    internal bool HasQuote { get; }
    internal bool HasBlocker { get; }
    internal bool HasDetailPager { get; }
    internal float FooterTop => HasBlocker ? BlockerTop : HasQuote ? QuoteTop : PriceTop;
    internal float DetailPagerTop => FooterTop - 36f;
    internal int DetailLines => Math.Max(8, (int)(TextHeight / 22f));
    internal float PriceLabelTop => PriceTop;
    internal float PriceTop => Height - 108f;
    internal float QuoteTop => PriceTop - 44f;
    internal float BlockerTop => (HasQuote ? QuoteTop : PriceTop) - 50f;
    internal float ActionTop => Height - 62f;

    internal MarketplaceContentLayout(
        MarketplaceTab tab,
        bool quote = true,
        bool blocker = true,
        bool detailPager = true)
    {
        // The uint cast rejects negative values too.
        if ((uint)tab > 3u) throw new ArgumentOutOfRangeException(nameof(tab));
        Top = (tab == MarketplaceTab.Browse ? 240 : 166) + 24f;
        SelectedTop = 12f;
        HasQuote = tab == MarketplaceTab.Sell & quote;
        HasBlocker = tab == MarketplaceTab.Sell & blocker;
        HasDetailPager = detailPager;
    }
}
