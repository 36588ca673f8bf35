using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Reads the stored sockets of a listed item for its damage preview. An item without sockets
/// reads as no cells; stored sockets are accepted only when the reviewed row says the item can
/// carry sockets, or when its corruption implicit granted a socket. The visible count is the
/// stored layout's own length, because a listed item has no live socket API to ask.
/// </summary>
internal static class MarketplaceDamageSocketPolicy
{
    internal static bool TryRead(string storedKinds, IReadOnlyList<string> sigils, bool canSocket, bool socketCorruption,
        out MarketplaceItemsSocketPreview.Row[] cells)
    {
        cells = Array.Empty<MarketplaceItemsSocketPreview.Row>();
        bool stored = !string.IsNullOrEmpty(storedKinds) && storedKinds != "0" || sigils is { Count: > 0 };
        if (!stored) return true;
        if (!canSocket && !socketCorruption) return false;
        return MarketplaceItemsSocketPreview.TryRead(storedKinds, sigils, null, out cells);
    }
}
