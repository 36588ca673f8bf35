/*
 * Reads a page response that carries item previews next to the page. The bytes are decoded as
 * strict UTF-8, scanned once to count tokens and reject banned token kinds, then loaded as an
 * object with exactly page and previews. The page goes to the caller's parser, and every row is
 * matched to its preview item. Any mismatch throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime;

internal static class MarketplacePageData
{
    /// <summary>
    /// MaximumBytes is 1.5 MiB (1,572,864) and MaximumTokens is 360,448; Read itself only enforces
    /// the 2 MiB account cap.
    /// </summary>
    internal const int MaximumBytes = 512 * 3 * 1024;
    internal const int MaximumAccountBytes = 2 * 1024 * 1024;
    internal const int MaximumTokens = 352 * 1024;

    internal static MarketplaceWire.DisplayPage Read(
        byte[] bytes,
        Func<byte[], MarketplaceWire.DisplayPage> parsePage,
        MarketplacePageRarities rarities = null)
    {
        if (bytes == null || bytes.Length < 2 || bytes.Length > MaximumAccountBytes)
            throw Invalid();

        // The throwing encoder rejects invalid byte sequences instead of replacing them.
        var text = new UTF8Encoding(false, true).GetString(bytes);
        MarketplaceItemsJsonSyntax.Check(text, 18, MaximumTokens);
        var syntax = new JsonTextReader(new StringReader(text))
        {
            MaxDepth = 18,
            DateParseHandling = DateParseHandling.None
        };
        using (syntax)
        {
            var tokens = 0;
            while (syntax.Read())
                if (++tokens > MaximumTokens || syntax.TokenType is
                    JsonToken.StartConstructor or JsonToken.Comment or JsonToken.Raw or
                    JsonToken.Undefined)
                    throw Invalid();
        }

        var reader = new JsonTextReader(new StringReader(text))
        {
            MaxDepth = 18, DateParseHandling = DateParseHandling.None
        };
        try
        {
            // Duplicate property names throw rather than letting the last one win.
            var wrapper = JObject.Load(reader, new JsonLoadSettings
                { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // A further successful Read means trailing content after the object.
            if (reader.Read() || wrapper.Count != 2 ||
                wrapper["page"] is not JObject page || wrapper["previews"] is not JArray previews ||
                previews.Count > 20)
                throw Invalid();
            // The page is re-serialized compactly and handed to parsePage as UTF-8 bytes.
            var display = parsePage(Encoding.UTF8.GetBytes(page.ToString(Newtonsoft.Json.Formatting.None)));
            var itemsById = new Dictionary<string, MarketplaceItemsItem>(StringComparer.Ordinal);
            foreach (var token in previews)
            {
                // Each preview has exactly id and item, and item may be JSON null.
                if (token is not JObject envelope || envelope.Count != 2 ||
                    envelope["id"] is not { Type: JTokenType.String } ||
                    envelope["item"] == null) throw Invalid();
                var id = envelope.Value<string>("id");
                MarketplaceWire.GuidId(id);
                var item = envelope["item"].Type == JTokenType.Null ? null :
                    envelope["item"] is JObject itemObject
                        ? MarketplaceItemsCodec.Read(itemObject.ToString(Newtonsoft.Json.Formatting.None))
                        : throw Invalid();
                if (!itemsById.TryAdd(id, item)) throw Invalid();
            }
            foreach (var row in display.Rows)
            {
                // Each row needs a preview. A null item must go with a coins-only row, and a real
                // one must agree on prefab, quality, stack and rarity; rarity falls back to common
                // when no rarities are given. Previews with no row are ignored.
                if (!itemsById.TryGetValue(row.Id, out var item) ||
                    row.CoinsOnly != (item == null)) throw Invalid();
                if (item != null && (
                        item.Prefab != row.Prefab || item.Quality != row.Quality ||
                        item.Stack != row.Stack ||
                        !(rarities?.Matches(item, row.Rarity) ??
                            (item.Rarity ?? "common") == row.Rarity)))
                    throw Invalid();
                display.Previews.Add(row.Id, item);
            }
            return display;
        }
        finally { (reader as IDisposable)?.Dispose(); }
    }

    private static InvalidDataException Invalid() =>
        new("Unsupported marketplace page data.");
}
