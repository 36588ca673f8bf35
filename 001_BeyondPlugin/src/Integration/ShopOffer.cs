namespace Beyond.Plugin.Integration;

internal sealed class ShopOffer
{
    private readonly string? _displayName;

    public ShopOffer(ShopProduct product, string request, string prefab, int tab,
                     int quantity = 1, string? displayName = null)
    {
        Product = product;
        Request = request;
        Prefab = prefab;
        Tab = tab;
        Quantity = quantity;
        _displayName = displayName;
    }

    /// <summary>
    /// A value of -1 means no index has been assigned.
    /// </summary>
    public int PriceIndex { get; internal set; } = -1;
    public int BossPriceIndex { get; internal set; } = -1;
    public int TrophyPriceIndex { get; internal set; } = -1;
    public int TabletPriceIndex { get; internal set; } = -1;
    public int DefaultPrice { get; internal set; } = 100;
    public int ConfigTab { get; internal set; } = -1;
    public int UnitPriceDivisor { get; internal set; } = 1;

    public ShopProduct Product { get; }
    public string Request { get; }
    public string Prefab { get; }

    // item stock names each finish's unique requirement even when every finish shares
    // one prefab
    public string StockId => StockIdentity ?? Prefab;
    internal string? StockIdentity { get; set; }

    /// <summary>
    /// An explicit display name wins; otherwise four products get fixed names and the rest show the
    /// prefab name.
    /// </summary>
    public string DisplayName => _displayName ?? Product switch
    {
        ShopProduct.SurtlingCore => "Surtling core",
        ShopProduct.CoreWood => "Core wood",
        ShopProduct.FineWood => "Fine wood",
        ShopProduct.AncientBark => "Ancient bark",
        _ => Prefab
    };

    public int Tab { get; }

    // boss items, tablets and runes keep their own tab; other offers are shifted
    internal int BalancedTab
    {
        get
        {
            // This check runs first, so a boss, event, tablet or rune offer keeps its tab even if
            // a later rule would match its prefab or price.
            if (Product == ShopProduct.NativeBoss || Product == ShopProduct.Tablet ||
                Category is ShopCategory.Boss or ShopCategory.Event ||
                Product == ShopProduct.SimpleRune ||
                Prefab.StartsWith("PT_GreatRune", System.StringComparison.Ordinal) ||
                Prefab.StartsWith("PT_Rune", System.StringComparison.Ordinal))
                return Tab;

            // pickup seeds go with the resources, bones with the creature items
            if (Prefab is "FineWood" or "BeechSeeds" or "BirchSeeds" or "Acorn" or "QueenBee")
                return 2;
            // Prefab names are matched with exact, case-sensitive patterns, so a differently
            // spelled prefab falls through to the tab shift below.
            if (Prefab is "BoneFragments" or "BoltBone")
                return 3;

            // Tabs 2 through 14 move up by two, so 2 becomes 4 and 14 becomes 16; tabs outside
            // that range stay unless the kit rule below applies.
            if (Tab >= 2 && Tab <= 14)
                return Tab + 2;
            // higher-priced Tab 1 kits move to Tab 3
            if (PriceIndex >= 177 && Tab == 1)
                return 3;
            return Tab;
        }
    }

    // the catalog's screen category
    public ShopCategory Category { get; internal set; }

    public ShopCategory? CraftingCategory { get; internal set; }
    /// <summary>
    /// A crafting category, when set, overrides the screen category for display.
    /// </summary>
    public ShopCategory DisplayCategory => CraftingCategory ?? Category;

    public bool AlsoOnFloor { get; internal set; }

    // optional vanilla bolts, each with its own bit
    public bool OptionalPrefab => Prefab is "VABoltWood" or "VAbolt_bronze";
    /// <summary>
    /// Each optional prefab has a distinct power-of-two value, so the bits can be combined into one
    /// mask; any other prefab gives 0.
    /// </summary>
    public int OptionalBit => Prefab switch
    {
        "VABoltWood" => 1,
        "VAbolt_bronze" => 2,
        _ => 0
    };

    public int Quantity { get; }

    internal string? ConfigPriceKey { get; set; }
    /// <summary>
    /// Without an explicit key, the setting name comes from the request, so "Wood" becomes
    /// "WoodPrice".
    /// </summary>
    internal string PriceSetting => ConfigPriceKey ?? $"{Request}Price";

    public int TabletTier { get; internal set; }

    public int TrophyBossTier { get; internal set; }

    // last release's default, when this release raised it
    public int? PreviousDefaultPrice { get; internal set; }

    public int RuneColumn { get; internal set; }
}
