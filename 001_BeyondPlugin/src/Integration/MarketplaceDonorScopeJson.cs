using Beyond.Core;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Shape check of a current catalogue row's donor projection: the grouped projection encoding,
/// the game build it was captured from, a boolean completeness flag and the four projection
/// sections. A section the capture could not project is written as {"unsupported": reason}, and
/// then the projection cannot claim to be complete.
/// </summary>
internal static class MarketplaceDonorScopeJson
{
    internal static void Validate(JObject donor, string assemblyMvid)
    {
        if (donor == null || (string)donor["projectionEncoding"] != MarketplaceCatalogueProfiles.ProjectionEncoding
            || (string)donor["nativeAssemblyMvid"] != assemblyMvid
            || donor["projectionComplete"]?.Type != JTokenType.Boolean || donor["sharedData"] is not JObject)
            throw MarketplaceItemsCodec.Bad();
        bool complete = (bool)donor["projectionComplete"];
        foreach (string section in new[] { "runtimeDefinitions", "summonDefinition", "equipmentDefinitions" })
        {
            JToken value = donor[section];
            if (value == null || value.Type is not (JTokenType.Object or JTokenType.Array or JTokenType.Null))
                throw MarketplaceItemsCodec.Bad();
            if (value is JObject marked && marked.Property("unsupported") != null)
            {
                MarketplaceItemsCodec.Text(marked["unsupported"], 512, false);
                if (complete || marked.Count != 1) throw MarketplaceItemsCodec.Bad();
            }
        }
    }
}
