/*
 * Bundles one parsed typed catalogue into an object whose fields are all set once by the
 * constructor: the root JSON, row and definition lookups, a digest, a profile and a game
 * identifier. It also gives the legacy projection context two string-keyed lookups of JSON
 * objects.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;
using Beyond.Core;

internal static partial class MarketplaceItems
{
    private sealed class ParsedTypedCatalogue
    {
        internal readonly JObject Root;
        internal readonly Dictionary<string, JObject> Rows;
        internal readonly Dictionary<string, JObject> Definitions;
        internal readonly string Digest;
        internal readonly string GameMvid;
        internal readonly MarketplaceCatalogueProfile Profile;
        /// <summary>
        /// The dictionaries are stored as passed, so later changes to them stay visible here.
        /// </summary>
        internal ParsedTypedCatalogue(JObject root, Dictionary<string, JObject> rows,
            Dictionary<string, JObject> definitions, string digest,
            MarketplaceCatalogueProfile profile, string gameMvid)
        {
            Root = root;
            Rows = rows;
            Definitions = definitions;
            Digest = digest;
            Profile = profile;
            GameMvid = gameMvid;
        }
    }
    private sealed partial class LegacyProjectionContext
    {
        /// <summary>
        /// Ordinal keys match by exact characters, so names differing only in case stay separate.
        /// </summary>
        private readonly Dictionary<string, JObject> _definitions =
            new Dictionary<string, JObject>(StringComparer.Ordinal);
        private readonly Dictionary<string, JObject> _references =
            new Dictionary<string, JObject>(StringComparer.Ordinal);
    }
}
