/*
 * Defines the values passed between the marketplace window and its request logic: requests tagged
 * with a generation, the fence that decides which generation is current, and the cards and
 * snapshots built from responses. The fence advances its generation on Begin, Renew and Close.
 * Accept passes only when the fence is open and the generation matches, so responses to earlier
 * requests are dropped.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Runtime;

internal readonly struct MarketplaceActionRequest
{
    internal long Generation { get; }
    internal MarketplaceTab Tab { get; }
    internal string CardId { get; }
    internal MarketplaceCardAction Action { get; }
    internal long Price { get; }

    internal MarketplaceActionRequest(
        long generation, MarketplaceTab tab, string cardId, MarketplaceCardAction action,
        long price)
    {
        Generation = generation;
        Tab = tab;
        CardId = cardId;
        Action = action;
        Price = price;
    }
}

internal sealed class MarketplaceResponseFence
{
    private bool _open;
    internal long Generation { get; private set; }

    internal void Begin()
    {
        // Checked arithmetic throws on overflow rather than wrapping to a value that could match
        // an old generation.
        Generation = checked(Generation + 1);
        _open = true;
    }

    internal void Renew()
    {
        // Renew needs the fence open, and only Begin opens it.
        if (!_open) throw new InvalidOperationException("Marketplace window is closed.");
        Generation = checked(Generation + 1);
    }

    internal void Close()
    {
        // Close also advances, so from 7, Close then Begin reach 9, and a response tagged 7 is
        // refused.
        Generation = checked(Generation + 1);
        _open = false;
    }

    /// <summary>
    /// A closed fence refuses every generation.
    /// </summary>
    internal bool Accept(long generation) => _open && generation == Generation;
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
    /// This form does no checks; it fixes Query to All and Limit to 20.
    /// </summary>
    internal MarketplaceRequest(
        long generation,
        MarketplaceTab tab,
        MarketplaceFilter filter,
        string cursor)
    {
        Generation = generation;
        Tab = tab;
        Filter = filter;
        Query = MarketplaceQuery.All;
        Cursor = cursor;
        Limit = 20;
    }

    /// <summary>
    /// This form checks the query and a limit of 1 to 20, fixes Filter to All, and keeps the query
    /// only on the Browse tab.
    /// </summary>
    internal MarketplaceRequest(
        long generation,
        MarketplaceTab tab,
        MarketplaceQuery query,
        string cursor,
        int limit = 20)
    {
        if (query == null || limit < 1 || limit > 20)
            throw new ArgumentException("Unsupported marketplace request.");
        Generation = generation;
        Tab = tab;
        Filter = MarketplaceFilter.All;
        Query = tab == MarketplaceTab.Browse ? query : MarketplaceQuery.All;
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
    /// Any action other than None counts as actionable.
    /// </summary>
    internal bool CanAct => Action != MarketplaceCardAction.None;

    internal MarketplaceCard(
        string id,
        string name,
        string description,
        long price,
        MarketplaceCardAction action = MarketplaceCardAction.None,
        string rarity = "",
        string itemType = "",
        int quality = 0,
        int itemLevel = 0,
        int stack = 1)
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

/// <summary>
/// Status and the coin fields are stored as given; only Cards gets a default.
/// </summary>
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
        long generation,
        bool connected,
        bool signedIn,
        bool catalogueReady,
        string status,
        IReadOnlyList<MarketplaceCard> cards = null,
        string nextCursor = "",
        long? bankCoins = null,
        long? carriedCoins = null)
    {
        Generation = generation;
        Connected = connected;
        SignedIn = signedIn;
        CatalogueReady = catalogueReady;
        Status = status;
        // Null cards become an empty array, so Cards is never null.
        Cards = cards ?? Array.Empty<MarketplaceCard>();
        NextCursor = nextCursor;
        BankCoins = bankCoins;
        CarriedCoins = carriedCoins;
    }
}
