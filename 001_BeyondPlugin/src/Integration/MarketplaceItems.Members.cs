using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Small shared readers of MarketplaceItems: native metadata values, exact metadata and transfer
/// comparisons, and the altar-restoration listing rule.
/// </summary>
internal static partial class MarketplaceItems
{
    /// <summary>The one implicit of the legacy SwordIron bridge: armour-break build-up, 8 to 12.</summary>
    private const string ImplicitId = "base-break-buildup";

    /// <summary>Marker QuestForgingPotential writes on an item restored at the altar.</summary>
    private const string AltarRestoredKey = "beyond.restored";
    private static string AltarRestoredListingReason => L.Text("Items restored at the altar cannot be traded on the marketplace.");

    private static bool AltarRestoredSource(ItemDrop.ItemData item)
        => item?.m_customData != null && item.m_customData.ContainsKey(AltarRestoredKey);

    /// <summary>
    /// An ascension reference or row that cannot be offered: version 1, not ready, with a short
    /// reason such as "unavailable" or "donor-incompatible".
    /// </summary>
    private static JObject AscensionUnavailable(string reason)
        => new JObject { ["version"] = 1, ["ready"] = false, ["reason"] = reason };

    /// <summary>Starts the stepwise capture of the current ascension reference table.</summary>
    private static AscensionReferenceCapture CreateCurrentAscensionCapture() => new AscensionReferenceCapture();

    /// <summary>
    /// The native recipe still reads exactly as the captured row: same item, enabled state,
    /// station and resources (name, amount, upgrader flag) in order.
    /// </summary>
    private static bool AscensionRecipeMatches(Recipe native, Beyond.Core.MarketplaceAscension616Recipes.Recipe row)
    {
        if (native == null || row == null || native.m_item == null || native.m_resources == null) return false;
        string station = native.m_craftingStation == null ? null : native.m_craftingStation.m_name;
        if (native.m_item.gameObject.name != row.Prefab || native.m_enabled != row.Enabled || station != row.Station)
            return false;
        int index = 0;
        foreach (Piece.Requirement requirement in native.m_resources)
        {
            if (requirement?.m_resItem == null) continue;
            if (index >= row.Resources.Count) return false;
            var resource = row.Resources[index++];
            if (requirement.m_resItem.gameObject.name != resource.Prefab || requirement.m_amount != resource.Amount
                || requirement.m_upgraderResource != resource.Upgrader)
                return false;
        }
        return index == row.Resources.Count;
    }

    /// <summary>
    /// Equipment-specific Unity objects with a reviewed projection. None is reviewed yet, so such
    /// objects fall through to the summon and scoped checks and are otherwise marked incomplete.
    /// </summary>
    private static bool KnownEquipmentUnity(UnityEngine.Object value, JObject node, KnownProjectionContext context, int depth) => false;

    /// <summary>
    /// Checks a catalogue's ascension reference table as AscensionReferenceCapture writes it:
    /// version 1; when ready, the policy biomes, eight biome levels, essence targets, rows and a
    /// fingerprint equal to the hash of the table without it; otherwise a short reason.
    /// </summary>
    private static void ReadCurrentAscensionTable(JObject table)
    {
        if ((int?)table["version"] != 1 || table["ready"]?.Type != JTokenType.Boolean) throw MarketplaceItemsCodec.Bad();
        if (!(bool)table["ready"])
        {
            MarketplaceItemsCodec.Text(table["reason"], 32, false);
            return;
        }
        if (table["biomes"] is not JArray biomes || !biomes.Select(value => (int)value).SequenceEqual(Beyond.Core.MarketplaceAscension616Policy.Biomes)
            || table["levels"] is not JArray levels || levels.Count != 8 || levels.Any(value => value.Type != JTokenType.Integer)
            || table["targets"] is not JArray targets || targets.Any(value => value is not JObject)
            || table["rows"] is not JArray)
            throw MarketplaceItemsCodec.Bad();
        string fingerprint = MarketplaceItemsCodec.Text(table["fingerprint"], 64, false);
        var body = (JObject)table.DeepClone();
        body.Remove("fingerprint");
        if (!MarketplaceItemsCodec.Digest(fingerprint) || MarketplaceItemsCodec.Hash(body.ToString(Formatting.None)) != fingerprint)
            throw MarketplaceItemsCodec.Bad();
    }

    /// <summary>
    /// Checks a donor's ascension row: version 1; a ready row must name the catalogue's ready
    /// reference table and carry eleven damage and growth words and six metrics.
    /// </summary>
    private static void ReadCurrentAscensionDonor(JObject ascension, JObject references)
    {
        if ((int?)ascension["version"] != 1 || ascension["ready"]?.Type != JTokenType.Boolean) throw MarketplaceItemsCodec.Bad();
        if (!(bool)ascension["ready"])
        {
            MarketplaceItemsCodec.Text(ascension["reason"], 32, false);
            return;
        }
        if ((bool?)references["ready"] != true || (string)ascension["referenceTableSha256"] != (string)references["fingerprint"]
            || ascension["damageBits"] is not JArray damage || damage.Count != 11
            || ascension["growthBits"] is not JArray growth || growth.Count != 11
            || ascension["metrics"] is not JArray metrics || metrics.Count != 6)
            throw MarketplaceItemsCodec.Bad();
    }

    /// <summary>
    /// An item's ascension state fits its reviewed row: the row's ascension is ready under the
    /// manifest's reference table, the item's vectors have the row's length and the biome is a
    /// policy position.
    /// </summary>
    private static bool AllowsCurrentAscension(MarketplaceItemsItem item, JObject row, JObject manifest)
    {
        MarketplaceItemsAscensionState state = item?.State?.Ascension;
        if (state == null || row?["semantic"]?["ascension"] is not JObject ascension
            || manifest?["ascensionReferences"] is not JObject references)
            return false;
        try { ReadCurrentAscensionDonor(ascension, references); }
        catch (InvalidDataException) { return false; }
        return (bool)ascension["ready"] && state.Kind is 1 or 2
            && state.DamageBits?.Length == 11 && state.DamagePerLevelBits?.Length == 11
            && state.Biome >= 0 && state.Biome < Beyond.Core.MarketplaceAscension616Policy.Biomes.Count;
    }

    private static void GuardCurrentAscension(MarketplaceItemsItem item, JObject row, JObject manifest)
    {
        if (!AllowsCurrentAscension(item, row, manifest))
            throw new InvalidOperationException("This item's ascension inputs do not match the reviewed current policy.");
    }

    /// <summary>
    /// The donor's equipment definitions: the status effects it grants while equipped and as part
    /// of an item set, with the set's name and size, each effect projected like any other known
    /// Unity object. Read failures become an incomplete marker, as for summon definitions.
    /// </summary>
    private static JToken TypedEquipmentDefinitions(ItemDrop.ItemData donor, out bool complete, bool scoped = false,
        bool residentReferences = false)
    {
        var context = new KnownProjectionContext { Scoped = scoped, ResidentReferences = residentReferences };
        JToken result;
        try
        {
            var shared = donor?.m_shared ?? throw new InvalidOperationException("The equipment donor has no shared data.");
            result = KnownFinish(new JObject
            {
                ["equipStatusEffect"] = shared.m_equipStatusEffect == null ? JValue.CreateNull() : KnownUnity(shared.m_equipStatusEffect, context, 1),
                ["setName"] = shared.m_setName ?? "",
                ["setSize"] = shared.m_setSize,
                ["setStatusEffect"] = shared.m_setStatusEffect == null ? JValue.CreateNull() : KnownUnity(shared.m_setStatusEffect, context, 1)
            }, context);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException
            or TargetInvocationException or NotSupportedException or OverflowException)
        {
            result = KnownIncomplete(context, "equipment_definition_read_failed");
        }
        complete = context.Complete;
        return result;
    }

    /// <summary>
    /// Enhancement rules of a captured row. No enhancement policy has been reviewed for capture
    /// yet, so rows carry none: items without persistent enhancements trade normally and items
    /// with them are refused until a reviewed policy exists (see TypedEnhancements).
    /// </summary>
    private static JObject TypedEnhancementRules(ItemDrop.ItemData donor, string family) => null;

    /// <summary>
    /// Adds one legacy-loot profile for a unique revision (null for items saved without one): the
    /// approved bindings built from the definition's lines, or from the built-in unique rows of
    /// item builtinId when there is no authored definition, and its semantic entry with the
    /// source, the line projection and the definitions and references the bindings use.
    /// </summary>
    private static void LegacyProfile(int? revision, PassiveTree.Loot.UniqueItems.Def definition,
        PassiveTree.LootAffixes.UniqueDef builtin, LegacyProjectionContext context, JArray profiles, JArray semantics,
        string builtinId = null)
    {
        var bindings = new JArray();
        var lines = new JArray();
        var duplicate = new HashSet<string>(StringComparer.Ordinal);
        if (definition != null)
        {
            int budget = 0;
            foreach (PassiveTree.Loot.UniqueItems.Line line in definition.Lines)
                LegacyLine(line, 0, ref budget, bindings, lines, duplicate, context);
        }
        else if (builtin != null && builtinId != null) LegacyBuiltinRows(builtinId, bindings, duplicate, context);
        else throw MarketplaceItemsCodec.Bad();
        var definitions = new JArray();
        var references = new JArray();
        var usedDefinitions = new HashSet<string>(StringComparer.Ordinal);
        var usedReferences = new HashSet<string>(StringComparer.Ordinal);
        foreach (JObject binding in bindings.OfType<JObject>())
        {
            string id = (string)binding["definition"];
            if (id == null) continue;
            if (usedDefinitions.Add(id)) definitions.Add(context.Definition(id));
            string reference = (string)binding["reference"];
            if (reference != null && usedReferences.Add(id + "\0" + reference))
                references.Add(context.Reference(PassiveTree.LootAffixes.Find(id) ?? throw MarketplaceItemsCodec.Bad(), reference));
        }
        JToken revisionToken = revision.HasValue ? new JValue(revision.Value) : JValue.CreateNull();
        profiles.Add(new JObject { ["revision"] = revisionToken, ["bindings"] = bindings });
        semantics.Add(new JObject
        {
            ["revision"] = revisionToken.DeepClone(),
            ["source"] = LegacyDefinitionSource(definition, builtin),
            ["lines"] = lines,
            ["definitions"] = definitions,
            ["references"] = references
        });
    }

    /// <summary>A text field that is JSON null when absent.</summary>
    private static JToken AscensionNull(string value) => value == null ? JValue.CreateNull() : new JValue(value);

    /// <summary>Public instance field of a reflected native object, or null when it is absent.</summary>
    private static object Value(string name, object target, Type type)
        => type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)?.GetValue(target);

    /// <summary>
    /// A float stored as invariant "R" text, returned as its bits; anything that does not parse
    /// back to a finite value is refused.
    /// </summary>
    private static uint ReadFloat(string value)
    {
        if (value == null || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
            || !float.IsFinite(parsed))
            throw MarketplaceItemsCodec.Bad();
        return MarketplaceItemsCodec.Bits(parsed);
    }

    /// <summary>Native forging potential stored as "2:spent:baseMaximum", for example "2:3:10".</summary>
    private static MarketplaceItemsPotential ReadPotential(string value)
    {
        string[] parts = value?.Split(':');
        if (parts == null || parts.Length != 3 || parts[0] != "2"
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int spent)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int baseMaximum)
            || spent.ToString(CultureInfo.InvariantCulture) != parts[1]
            || baseMaximum.ToString(CultureInfo.InvariantCulture) != parts[2])
            throw MarketplaceItemsCodec.Bad();
        return new MarketplaceItemsPotential { Spent = spent, BaseMaximum = baseMaximum };
    }

    /// <summary>Same keys with ordinally equal values; a null map equals only a null map.</summary>
    private static bool SameData(IDictionary<string, string> left, IDictionary<string, string> right)
    {
        if (left == null || right == null) return ReferenceEquals(left, right);
        if (left.Count != right.Count) return false;
        foreach (KeyValuePair<string, string> pair in left)
            if (!right.TryGetValue(pair.Key, out string other) || !string.Equals(pair.Value, other, StringComparison.Ordinal))
                return false;
        return true;
    }

    /// <summary>
    /// Two item instances that would trade as the same item: same prefab, stack, quality, variant,
    /// world level, exact durability, crafter and metadata.
    /// </summary>
    internal static bool SameTransferProperties(ItemDrop.ItemData left, ItemDrop.ItemData right)
    {
        if (left == null || right == null || left.m_shared == null || right.m_shared == null) return false;
        return left.m_dropPrefab == right.m_dropPrefab && left.m_stack == right.m_stack
            && left.m_quality == right.m_quality && left.m_variant == right.m_variant
            && left.m_worldLevel == right.m_worldLevel
            && MarketplaceItemsCodec.Bits(left.m_durability) == MarketplaceItemsCodec.Bits(right.m_durability)
            && left.m_crafterID == right.m_crafterID
            && string.Equals(left.m_crafterName, right.m_crafterName, StringComparison.Ordinal)
            && SameData(left.m_customData, right.m_customData);
    }
    /// <summary>
    /// Exports a live inventory item as a typed marketplace record; false with the reason when the
    /// item, its state or the published catalogue does not allow it.
    /// </summary>
    internal static bool TryExport(ItemDrop.ItemData source, out MarketplaceItemsItem item, out string reason)
        => TryExportTyped(source, out item, out reason, true);

    /// <summary>
    /// Rebuilds a detached native item from a typed record. Legacy (schema 1) records belong to
    /// the 6.0.15 bridge and are never rebuilt here.
    /// </summary>
    internal static ItemDrop.ItemData Reconstruct(MarketplaceItemsItem item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (item.Schema != 2)
            throw new InvalidOperationException("Legacy marketplace items need their reviewed catalogue; the record was kept.");
        return ReconstructTyped(item);
    }

    /// <summary>True when the record passes admission against the current catalogue.</summary>
    internal static bool TryValidate(MarketplaceItemsItem item, out string reason)
    {
        try
        {
            if (item == null) throw MarketplaceItemsCodec.Bad();
            Admission(MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item)));
            reason = "";
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException
            or JsonException or NotSupportedException or ArgumentException or OverflowException or KeyNotFoundException)
        {
            reason = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Rarity rows of the published typed catalogue, or null while none is published (the session
    /// then reads the bundled catalogue instead).
    /// </summary>
    internal static MarketplacePageRarities CapturePageRarities()
        => TypedReady ? PageRarities(_typedProfile, _typedApproved, _typedRows) : null;

    /// <summary>
    /// Reads and parses the bundled reviewed catalogue of the current profile off the game thread,
    /// without publishing it; null when it is missing or does not parse.
    /// </summary>
    internal static async Task<MarketplacePageRarities> ReadBundledPageRaritiesAsync()
    {
        MarketplaceCatalogueProfile profile = MarketplaceCatalogueProfiles.Current616;
        string gameMvid = typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        await BundledCatalogueParser.WaitAsync().ConfigureAwait(false);
        try
        {
            string text = MarketplaceReviewedCatalogueSource.ReadBundled(typeof(MarketplaceItems).Assembly, profile);
            if (text == null) return null;
            ParsedTypedCatalogue parsed = ParseTypedCatalogue(text, gameMvid, CancellationToken.None);
            return PageRarities(parsed.Profile, parsed.Digest, parsed.Rows);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or ArgumentException
            or InvalidOperationException or JsonException or NotSupportedException or OverflowException)
        {
            return null;
        }
        finally
        {
            BundledCatalogueParser.Release();
        }
    }

    private static MarketplacePageRarities PageRarities(MarketplaceCatalogueProfile profile, string digest,
        Dictionary<string, JObject> rows)
        => new MarketplacePageRarities(profile.Adapter, profile.PovVersion, 110, digest,
            rows.Select(pair => (pair.Key, (string)pair.Value["fingerprint"], (string)pair.Value["family"],
                (string)pair.Value["fixedRarity"])));
    /// <summary>
    /// Working state of one typed row while TypedRow builds it: the capture options, the donor's
    /// tags and the state policy with the first reason the row was marked unsupported.
    /// </summary>
    private sealed class TypedRowState
    {
        internal bool compactDonorFields;
        internal PassiveTree.Loot.ItemTags tags;
        internal string policy;
        internal string policyFailure;

        /// <summary>Marks the row unsupported; the first recorded failure names why.</summary>
        internal void MarkUnsupported(string failure)
        {
            policy = "unsupported";
            policyFailure ??= failure;
        }

        /// <summary>An affix definition that can roll on this donor's tags.</summary>
        internal bool CanRollOn(PassiveTree.Loot.LootCatalog.AffixDef definition) => definition != null && definition.UsableOn(tags);

        /// <summary>A native metadata key the typed record cannot carry.</summary>
        internal bool IsUnsupportedKey(string key) => !SupportedKeys.Contains(key) && key != "pt.base.evasion-coefficient";
    }

    /// <summary>A reflected native table: its runtime type and the instance holding its fields.</summary>
    private struct ReflectedTable
    {
        internal Type type;
        internal object refs;
    }
}
