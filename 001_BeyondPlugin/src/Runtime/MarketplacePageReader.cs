/*
 * Fetches a marketplace page, first asking for the combined page-with-items format, and falls back
 * to a legacy request for routes that turn out not to support it. A route is marked legacy on HTTP
 * 400 or 404, or when a combined-format read fails but the body parses as a plain page. That mark
 * lasts for the reader's lifetime. The availability snapshot caches capability data for one token.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime;

internal sealed class MarketplaceAvailabilitySnapshot
{
    internal readonly MarketplaceWire.CapabilityState Capabilities;
    internal readonly MarketplaceAccountWire.Capabilities Account;
    internal readonly int Capacity;
    private readonly string _token;
    private readonly DateTimeOffset _created;

    internal MarketplaceAvailabilitySnapshot(
        string token,
        MarketplaceWire.CapabilityState capabilities,
        MarketplaceAccountWire.Capabilities account,
        DateTimeOffset now,
        int capacity = 20)
    {
        _token = token;
        Capabilities = capabilities;
        Account = account;
        _created = now;
        Capacity = capacity;
    }

    /// <summary>
    /// Reuse needs the same token and a time within 30 seconds after creation; a clock earlier than
    /// creation also fails.
    /// </summary>
    internal bool CanReuse(string token, DateTimeOffset now) =>
        token == _token && now >= _created && now < _created.AddSeconds(30d);
}

internal sealed class MarketplacePageReader
{
    private readonly ConcurrentDictionary<string, byte> _legacyRoutes =
        new(StringComparer.Ordinal);

    internal async Task<MarketplaceWire.DisplayPage> ReadAsync(
        string path,
        string route,
        Func<string, int, Task<byte[]>> send,
        Func<byte[], MarketplaceWire.DisplayPage> parse,
        string legacyPath = null,
        bool account = false,
        MarketplacePageRarities rarities = null)
    {
        if (!_legacyRoutes.ContainsKey(route))
        {
            try
            {
                // include=items is joined with & when the path already has a query.
                var bytes = await send(path + (path.Contains("?") ? "&" : "?") + "include=items",
                    account ? MarketplacePageData.MaximumAccountBytes :
                        MarketplacePageData.MaximumBytes).ConfigureAwait(false);
                try
                {
                    return MarketplacePageData.Read(bytes, parse, rarities);
                }
                catch (System.IO.InvalidDataException ex)
                {
                    try
                    {
                        var fallback = parse(bytes);
                        _legacyRoutes.TryAdd(route, 0);
                        return fallback;
                    }
                    catch (Exception recognition)
                        when (recognition is System.IO.IOException or Newtonsoft.Json.JsonException or ArgumentException or InvalidOperationException or OverflowException)
                    {
                        // When the fallback parse also fails, the first InvalidDataException is
                        // rethrown with its original stack trace.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                        throw;
                    }
                }
            }
            catch (MarketplaceHttpFailure failure) when (failure.Status is 400 or 404)
            {
                _legacyRoutes.TryAdd(route, 0);
            }
        }

        // Legacy caps are smaller: 512 KiB for account pages, otherwise 1,572,864 / 24 = 64 KiB.
        var body = await send(legacyPath ?? path,
            account ? MarketplacePageData.MaximumAccountBytes / 4 :
                MarketplacePageData.MaximumBytes / 24).ConfigureAwait(false);
        return parse(body);
    }
}
