/*
 * Loads, validates and publishes a typed item catalogue from JSON, and checks implicit-affix
 * bindings and the delegates behind them against that catalogue. TryLoadTyped clears the shared
 * _typed fields and then calls ParseTypedCatalogue, which checks size, approval digest, profile
 * header and per-row fingerprints without touching shared state. PublishTypedCatalogue then stores
 * the parsed result into those static fields. TypedReady reports whether that published state is
 * complete and still approved. TypedImplicitDelegate turns a delegate into a JSON signature of its
 * method and captured scalar fields; TypedImplicitSignatureValid checks such signatures, and
 * TypedImplicitAllowed relies on it while matching rolled values to approved rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Beyond.Core;
using PassiveTree.Loot;
using SoftReferenceableAssets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using PassiveTree;
using PassiveTree.Gems;
using Subject = PassiveTree.Subject;
using TreeStat = PassiveTree.Stat;

namespace Beyond.Plugin.Integration;
internal static partial class MarketplaceItems
{
    /// <summary>
    /// True only in play mode on Unity's synchronization context, with a readable crafting flag
    /// that is false, nothing lifted by GemHand or Jewels, no inventory drag, and no pending
    /// "pt.gb.queue" or "pt.jewel.cursor" entry on the local player. Any of the listed reflection
    /// exceptions yields false.
    /// </summary>
    internal static bool TransferContextReady {
        get {
            bool crafting = false;
            try {
                bool craftingVisible = false;
                // The crafting flag only counts as visible when CraftingNow is a static bool field
                // whose value reads back as a bool; otherwise craftingVisible stays false and the
                // next check returns false.
                if (Application.isPlaying &&
                    SynchronizationContext.Current?.GetType().FullName == "UnityEngine.UnitySynchronizationContext" &&
                    Available && CraftingNow?.FieldType == typeof(bool) && CraftingNow.IsStatic &&
                    CraftingNow.GetValue(null) is bool value) {
                    crafting = value;
                    craftingVisible = true;
                }
                // The drag check fails closed: if InventoryDrag is missing, has another field type
                // or is static, the property returns false even with no drag in progress. When
                // InventoryGui.instance is null, a well-formed instance field passes this part.
                if (!craftingVisible || crafting || GemHand.Lifted != null || Jewels.HasHand || Jewels.Lifted != null ||
                    (InventoryDrag?.FieldType != typeof(ItemDrop.ItemData) || InventoryDrag.IsStatic ||
                        (InventoryGui.instance != null && InventoryDrag.GetValue(InventoryGui.instance) != null))) return false;
                Player player = Player.m_localPlayer;
                // A key that is absent and a key holding an empty string both count as idle; no
                // local player or a null customData dictionary returns false.
                return player != null && player.m_customData != null &&
                    ((!player.m_customData.TryGetValue("pt.gb.queue", out string queue) || string.IsNullOrEmpty(queue)) &&
                        (!player.m_customData.TryGetValue("pt.jewel.cursor", out string cursor) || string.IsNullOrEmpty(cursor)));
            } catch (Exception ex) when (ex is ArgumentException || ex is TargetException || ex is FieldAccessException || ex is TypeLoadException) {
                return false;
            }
        }
    }
    /// <summary>
    /// All four published pieces must be set and the stored digest must still be approved for the
    /// stored profile, so a change in the approved set turns this false without reloading.
    /// </summary>
    private static bool TypedReady => _typedApproved != null && _typedRows != null &&
        _typedDefinitions != null && _typedManifest != null &&
        Beyond.Core.MarketplaceReviewedCatalogueSource.IsApproved(_typedProfile, _typedApproved);

    /// <summary>
    /// Checks that rolled implicit values match the approved rows exactly; either array holding
    /// more than 16 entries, or being null, returns false at once.
    /// </summary>
    private static bool TypedImplicitAllowed(JArray approved, MarketplaceItemsImplicit[] values, bool overwrites,
                                             bool enumBindings = false)
    {
        if (approved == null || approved.Count > 16 || values == null || values.Length > 16) return false;
        try {
            // Round-trips the rows by wrapping them in an object, serializing compactly and
            // re-parsing through the codec, so validation runs on a fresh copy rather than the
            // caller's JArray.
            JArray binding = (JArray)MarketplaceItemsCodec.Object(new JObject { ["rows"] = approved.DeepClone() }
                .ToString(Formatting.None))["rows"];
            Dictionary<string, (int Minimum, int Maximum)> allowed = new(StringComparer.Ordinal);
            HashSet<string> ids = new(StringComparer.Ordinal);
            foreach (JToken value in binding) {
                if (value is not JObject row) throw MarketplaceItemsCodec.Bad();
                // Each row is passed to Fields with its twelve expected keys before any value is
                // read.
                MarketplaceItemsCodec.Fields(row, "id", "text", "definitionMinimum", "definitionMaximum", "registeredMinimum",
                                             "registeredMaximum", "minimum", "maximum", "shown", "grants", "grantsMany",
                                             "scalarFingerprint");
                string id = MarketplaceItemsCodec.Text(row["id"], 64, true);
                // A repeated id throws MarketplaceItemsCodec.Bad() instead of letting a later row
                // shadow an earlier one.
                if (!ids.Add(id)) throw MarketplaceItemsCodec.Bad();
                string text = MarketplaceItemsCodec.Text(row["text"], 2048, false);
                int definitionMinimum = MarketplaceItemsCodec.Int(row["definitionMinimum"], -1000000, 1000000);
                int definitionMaximum = MarketplaceItemsCodec.Int(row["definitionMaximum"], -1000000, 1000000);
                int registeredMinimum = MarketplaceItemsCodec.Int(row["registeredMinimum"], -1000000, 1000000);
                // The parsed minimum is passed as the lower bound for the maximum, so for example
                // registeredMinimum 5 with registeredMaximum 3 is handed to Int with bounds that
                // exclude 3.
                int registeredMaximum = MarketplaceItemsCodec.Int(row["registeredMaximum"], registeredMinimum, 1000000);
                int minimum = MarketplaceItemsCodec.Int(row["minimum"], -1000000, 1000000);
                int maximum = MarketplaceItemsCodec.Int(row["maximum"], minimum, 1000000);
                // Exposed gameplay copies must stay inside the donor's actual numeric envelope.
                if (minimum < registeredMinimum || maximum > registeredMaximum) throw MarketplaceItemsCodec.Bad();
                // The fingerprint covers only id, text and the two definition bounds, serialized
                // compactly in this key order; registered and exposed bounds are outside it and
                // can change without altering scalarFingerprint.
                JObject scalarCore = new() { ["id"] = id, ["text"] = text, ["definitionMinimum"] = definitionMinimum,
                    ["definitionMaximum"] = definitionMaximum };
                if (MarketplaceItemsCodec.Text(row["scalarFingerprint"], 64, false) !=
                    MarketplaceItemsCodec.Hash(scalarCore.ToString(Formatting.None))) throw MarketplaceItemsCodec.Bad();
                // Only "shown" decides whether a row takes a rolled value: JSON null returns
                // false, so the id joins allowed with its range; a real signature returns true and
                // the row is left to its delegate. grants and grantsMany are shape-checked and
                // their results discarded.
                bool hasDelegate = TypedImplicitSignatureValid(row["shown"], enumBindings);
                TypedImplicitSignatureValid(row["grants"], enumBindings);
                TypedImplicitSignatureValid(row["grantsMany"], enumBindings);
                if (!hasDelegate) allowed.Add(id, (minimum, maximum));
            }
            // With overwrites set, an empty values array is accepted however many rows are
            // allowed.
            if (overwrites && values.Length == 0) return true;
            // Equal counts plus per-definition uniqueness below mean every allowed id appears
            // exactly once. Example: allowed {a:(1,5)}; values [{a,3}] passes, while [{a,6}] or
            // [{a,3},{a,3}] returns false.
            if (values.Length != allowed.Count) return false;
            HashSet<string> definitions = new(StringComparer.Ordinal);
            foreach (MarketplaceItemsImplicit value in values) {
                if (value == null || !definitions.Add(value.Definition) || !allowed.TryGetValue(value.Definition, out var range) ||
                    value.Value < range.Minimum || value.Value > range.Maximum) return false;
            }
            return true;
        } catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException || ex is JsonException ||
            ex is FormatException || ex is OverflowException || ex is ArgumentException) { return false; }
    }

    /// <summary>
    /// Builds a signature for a single-target delegate: declaring assembly name, module version id,
    /// declaring type identity, method metadata token and, when there is a target, its captured
    /// fields. A null delegate gives JSON null, which TypedImplicitSignatureValid treats as having
    /// no delegate.
    /// </summary>
    private static JToken TypedImplicitDelegate(Delegate function, bool enumBindings = false)
    {
        if (function == null) return JValue.CreateNull();
        Delegate[] invocations = function.GetInvocationList();
        // Multicast delegates are refused so the signature describes exactly one method.
        if (invocations.Length != 1) throw new InvalidOperationException("An implicit delegate invocation list requires review.");
        Delegate invocation = invocations[0];
        MethodInfo method = invocation.Method;
        // Generic methods and methods outside the assembly of Implicits are refused, since the
        // signature records only a module and a token.
        if (method.DeclaringType == null || method.IsGenericMethod || method.ContainsGenericParameters ||
            method.DeclaringType.Assembly != typeof(Implicits).Assembly)
            throw new InvalidOperationException("An implicit delegate outside the pinned module requires review.");
        JArray fields = [];
        string targetType = null;
        if (invocation.Target != null) {
            object target = invocation.Target;
            Type type = target.GetType();
            // The target must come from the same assembly and derive directly from object, so
            // DeclaredOnly below sees every instance field it holds.
            if (type.Assembly != typeof(Implicits).Assembly || type.BaseType != typeof(object))
                throw new InvalidOperationException("An implicit delegate target requires review.");
            targetType = TypedImplicitTypeIdentity(type);
            if (!MarketplaceItemsCodec.Plain(targetType, 512)) throw MarketplaceItemsCodec.Bad();
            FieldInfo[] captured = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly);
            if (captured.Length > 32) throw MarketplaceItemsCodec.Bad();
            // Fields are ordered by metadata token and named "f" plus the eight-digit lowercase
            // hex token; fixed-width hex sorts ordinally in numeric order, matching the strictly
            // increasing names the validator requires.
            foreach (FieldInfo field in captured.OrderBy(field => field.MetadataToken)) {
                string name = "f" + field.MetadataToken.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
                // With enumBindings, TreeStat[] and Subject[] fields get fixed enum-array type
                // strings instead of their runtime identity, the same strings TypedImplicitScalar
                // uses for their values.
                string captureType = enumBindings && field.FieldType == typeof(TreeStat[])
                    ? "enum-array:1bfce03db55c4ffbab6d81261eefeaa7:020002cb"
                    : enumBindings && field.FieldType == typeof(Subject[])
                        ? "enum-array:1bfce03db55c4ffbab6d81261eefeaa7:020002d9"
                        : TypedImplicitTypeIdentity(field.FieldType);
                fields.Add(new JObject { ["name"] = name, ["type"] = captureType,
                    ["value"] = TypedImplicitScalar(field.FieldType, field.GetValue(target), enumBindings) });
            }
        }
        // targetFingerprint hashes the compact fields array, the same computation the validator
        // repeats; with no target an empty array is hashed.
        JObject signature = new() { ["assembly"] = method.DeclaringType.Assembly.GetName().Name,
            ["module"] = method.Module.ModuleVersionId.ToString("N"),
            ["type"] = TypedImplicitTypeIdentity(method.DeclaringType),
            ["methodToken"] = method.MetadataToken,
            ["targetType"] = targetType == null ? JValue.CreateNull() : targetType,
            ["targetFields"] = fields,
            ["targetFingerprint"] = MarketplaceItemsCodec.Hash(fields.ToString(Formatting.None)) };
        // Validating its own output means a signature that would be rejected later fails here,
        // when it is built.
        TypedImplicitSignatureValid(signature, enumBindings);
        return signature;
    }

    /// <summary>
    /// The module version id as 32 hex digits, a colon, and the type's metadata token as eight hex
    /// digits, so the identity does not depend on type names.
    /// </summary>
    private static string TypedImplicitTypeIdentity(Type type) =>
        type.Module.ModuleVersionId.ToString("N") + ":" + type.MetadataToken.ToString("x8",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Encodes one captured value as a string JValue; a null string or null enum array becomes JSON
    /// null, while other nulls and unsupported types throw.
    /// </summary>
    private static JToken TypedImplicitScalar(Type type, object value, bool enumBindings = false)
    {
        if (enumBindings && (type == typeof(TreeStat[]) || type == typeof(Subject[]))) {
            if (value == null) return JValue.CreateNull();
            Array values = value as Array ?? throw MarketplaceItemsCodec.Bad();
            if (values.Length > 32) throw MarketplaceItemsCodec.Bad();
            Type elementType = type.GetElementType();
            List<string> encoded = [];
            foreach (object item in values) {
                // Undefined enum values are rejected; each element is written as its Int32 number,
                // so elements valued 3 and 7 become "[3,7]".
                if (!Enum.IsDefined(elementType, item)) throw MarketplaceItemsCodec.Bad();
                encoded.Add(Convert.ToInt32(item, System.Globalization.CultureInfo.InvariantCulture)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            string payload = "[" + string.Join(",", encoded) + "]";
            string identity = type == typeof(TreeStat[]) ? "enum-array:1bfce03db55c4ffbab6d81261eefeaa7:020002cb"
                : "enum-array:1bfce03db55c4ffbab6d81261eefeaa7:020002d9";
            // The payload is checked by the same ArrayValue call the validator applies to
            // enum-array fields, so a value encoded here is accepted on load.
            if (!MarketplaceImplicitBindings616.ArrayValue(identity, payload)) throw MarketplaceItemsCodec.Bad();
            return new JValue(payload);
        }
        if (type == typeof(string)) {
            if (value == null) return JValue.CreateNull();
            string text = value as string ?? throw MarketplaceItemsCodec.Bad();
            if (!MarketplaceItemsCodec.Plain(text, 2048)) throw MarketplaceItemsCodec.Bad();
            return new JValue(text);
        }
        if (value == null) throw MarketplaceItemsCodec.Bad();
        // Enums are stored as the decimal text of their Int64 value, independent of member names.
        if (type.IsEnum)
            return new JValue(Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture)
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (type == typeof(bool)) return new JValue((bool)value ? "1" : "0");
        if (type == typeof(float)) {
            // Floats are stored as their raw bit pattern in decimal so the exact value
            // round-trips; Finite screens the bits before they are written.
            uint bits = MarketplaceItemsCodec.Bits((float)value);
            if (!MarketplaceItemsCodec.Finite(bits, false)) throw MarketplaceItemsCodec.Bad();
            return new JValue(bits.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (type == typeof(double)) {
            double number = (double)value;
            // Doubles must be finite with magnitude at most 1e9, then are stored as their 64-bit
            // pattern read as unsigned, so negative values produce no minus sign.
            if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1000000000)
                throw MarketplaceItemsCodec.Bad();
            return new JValue(((ulong)BitConverter.DoubleToInt64Bits(number))
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // The eight integer types are written as invariant-culture decimal text.
        if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) ||
            type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong))
            return new JValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        throw new InvalidOperationException("An implicit delegate captures non-scalar state and requires review.");
    }

    /// <summary>
    /// Returns false for a JSON null token (no delegate), true for a well-formed signature object,
    /// and throws for anything else, including a C# null.
    /// </summary>
    private static bool TypedImplicitSignatureValid(JToken token, bool enumBindings = false)
    {
        if (token != null && token.Type == JTokenType.Null) return false;
        if (token is not JObject signature) throw MarketplaceItemsCodec.Bad();
        MarketplaceItemsCodec.Fields(signature, "assembly", "module", "type", "methodToken", "targetType",
                                     "targetFields", "targetFingerprint");
        MarketplaceItemsCodec.Text(signature["assembly"], 128, false);
        string module = MarketplaceItemsCodec.Text(signature["module"], 32, false);
        // module must be exactly 32 lowercase hex digits, the "N" Guid format, and the method
        // token's top byte must be 0x06, the metadata table for method definitions.
        if (module.Length != 32 || module.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')) ||
            MarketplaceItemsCodec.Int(signature["methodToken"], 1, int.MaxValue) >> 24 != 0x06)
            throw MarketplaceItemsCodec.Bad();
        MarketplaceItemsCodec.Text(signature["type"], 512, false);
        // A null targetType marks a delegate without a target; the check below then requires
        // targetFields to be empty.
        bool hasTarget = signature["targetType"].Type != JTokenType.Null;
        if (hasTarget) MarketplaceItemsCodec.Text(signature["targetType"], 512, false);
        // With enumBindings the module must equal one fixed module id, and the declaring and
        // target type identities must pass Identity.
        if (enumBindings && (module != "1bfce03db55c4ffbab6d81261eefeaa7" ||
            !MarketplaceImplicitBindings616.Identity((string)signature["type"]) ||
            (hasTarget && !MarketplaceImplicitBindings616.Identity((string)signature["targetType"]))))
            throw MarketplaceItemsCodec.Bad();
        if (signature["targetFields"] is not JArray fields || fields.Count > 32 || (!hasTarget && fields.Count != 0))
            throw MarketplaceItemsCodec.Bad();
        // Names must rise strictly in ordinal order, which rejects duplicates and any reordering.
        string previous = "";
        foreach (JToken value in fields) {
            if (value is not JObject field) throw MarketplaceItemsCodec.Bad();
            MarketplaceItemsCodec.Fields(field, "name", "type", "value");
            string name = MarketplaceItemsCodec.Text(field["name"], 128, false);
            if (string.CompareOrdinal(name, previous) <= 0) throw MarketplaceItemsCodec.Bad();
            previous = name;
            string type = MarketplaceItemsCodec.Text(field["type"], 512, false);
            string captured = field["value"].Type == JTokenType.Null
                ? null
                : MarketplaceItemsCodec.Text(field["value"], 2048, false);
            // enum-array types are accepted only under enumBindings, and their value must pass
            // ArrayValue for that exact type string.
            if (type.StartsWith("enum-array:", StringComparison.Ordinal) &&
                (!enumBindings || !MarketplaceImplicitBindings616.ArrayValue(type, captured)))
                throw MarketplaceItemsCodec.Bad();
            if (enumBindings && !MarketplaceImplicitBindings616.ArrayType(type) &&
                !MarketplaceImplicitBindings616.Identity(type))
                throw MarketplaceItemsCodec.Bad();
        }
        // The hash is recomputed over the fields as stored, so editing any name, type or value
        // without updating targetFingerprint is rejected.
        if (MarketplaceItemsCodec.Text(signature["targetFingerprint"], 64, false) !=
            MarketplaceItemsCodec.Hash(fields.ToString(Formatting.None))) throw MarketplaceItemsCodec.Bad();
        return true;
    }

    /// <summary>
    /// Clears every published field first, so a failed load leaves no catalogue rather than the
    /// previous one; the listed exception types become a false result with their message as reason,
    /// and others propagate.
    /// </summary>
    private static bool TryLoadTyped(string json, out string reason)
    {
        NativeThread();
        _typedApproved = null; _typedRows = null; _typedDefinitions = null; _typedManifest = null;
        _typedAssembly = null; _typedGameMvid = null; _typedProfile = null;
        _typedPreviews.Clear();
        try {
            string captured = json;
            // The expected game module id is taken from the assembly of ItemDrop, and this path
            // never cancels.
            PublishTypedCatalogue(ParseTypedCatalogue(
                captured, typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
                CancellationToken.None));
            reason = "";
            return true;
        } catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException || ex is IOException ||
            ex is JsonException || ex is NotSupportedException || ex is ArgumentException ||
            ex is OverflowException) {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns a ParsedTypedCatalogue without touching shared state, with cancellation checkpoints
    /// before and during the row loops.
    /// </summary>
    private static ParsedTypedCatalogue ParseTypedCatalogue(string json, string gameMvid,
                                                            CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The character count is checked before the UTF-8 byte count, so oversized text is
        // rejected before any encoding work.
        if (json == null || json.Length > MaximumTypedCaptureBytes ||
            MarketplaceItemsCodec.Utf8.GetByteCount(json) > MaximumTypedCaptureBytes)
            throw MarketplaceItemsCodec.Bad();
        // The digest covers the text as received, before any pool expansion, so approval is tied
        // to the compact form.
        string digest = MarketplaceItemsCodec.Hash(json);
        bool encodedPools = MarketplaceCataloguePools.IsEncoded(json);
        // Encoded pools are accepted only when the digest is approved for Current616, and this is
        // checked before expanding.
        if (encodedPools) {
            if (!MarketplaceReviewedCatalogueSource.IsApproved(
                    MarketplaceCatalogueProfiles.Current616, digest))
                throw new InvalidOperationException(
                    "This native catalogue has not been source-reviewed and approved.");
            json = MarketplaceCataloguePools.Expand(json);
        }
        // Expanded text gets a larger limit, 8000000 against 2000000, with nesting capped at 64 in
        // both cases.
        MarketplaceItemsJsonSyntax.Check(json, 64, encodedPools ? 8000000 : 2000000);
        using JsonTextReader reader = new(new StringReader(json)) {
            MaxDepth = 64,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };
        // Duplicate property names are errors, and reader.Read() returning true means content
        // after the root object, which is rejected. Decimal parsing keeps numbers exact and
        // date-like strings stay strings.
        if (JToken.ReadFrom(reader, new JsonLoadSettings {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        }) is not JObject root || reader.Read())
            throw MarketplaceItemsCodec.Bad();
        MarketplaceCatalogueProfile profile = MarketplaceCatalogueProfiles.ForFormat((string)root["format"]) ??
            throw MarketplaceItemsCodec.Bad();
        // Current616 catalogues must arrive in encoded pool form.
        if (profile == MarketplaceCatalogueProfiles.Current616 && !encodedPools)
            throw MarketplaceItemsCodec.Bad();
        // Approval is checked again for the resolved profile, since the earlier check ran only for
        // encoded input.
        if (!MarketplaceReviewedCatalogueSource.IsApproved(profile, digest))
            throw new InvalidOperationException(
                "This native catalogue has not been source-reviewed and approved.");
        string[] rootFields = new[] { "format", "adapter", "povVersion", "povAssemblySha256", "nativeVersion",
            "gameAssemblyMvid", "potentialBaseMaximum", "capacities", "items", "affixes" };
        // Grouped profiles add five more fields, plus rootSelection only when the root already has
        // it.
        MarketplaceItemsCodec.Fields(root, profile.GroupedFields
            ? [.. rootFields, "gameAssemblySha256", "projectionEncoding", "donorProjectionPolicy",
               "captureProvenance", "ascensionReferences", .. root.Property("rootSelection",
                   StringComparison.Ordinal) == null ? [] : new[] { "rootSelection" }] : rootFields);
        // Header values must equal the profile's constants, native version 110, potential base
        // maximum 65 and the running game module id; a missing field casts to null and fails.
        if ((string)root["adapter"] != profile.Adapter ||
            (string)root["povVersion"] != profile.PovVersion || (string)root["povAssemblySha256"] != profile.PovSha256 ||
            (int?)root["nativeVersion"] != 110 || (int?)root["potentialBaseMaximum"] != 65 ||
            (string)root["gameAssemblyMvid"] != gameMvid)
            throw MarketplaceItemsCodec.Bad();
        // Both arrays are capped at 4096 entries.
        if (root["items"] is not JArray rows || rows.Count > 4096 || root["affixes"] is not JArray affixes || affixes.Count > 4096)
            throw MarketplaceItemsCodec.Bad();
        if (profile.GroupedFields) {
            // Validate the large header once, then bind each row to its stable projection.
            ValidateCurrentTypedHeader(root, rows, affixes);
        }
        Dictionary<string, JObject> parsedRows = new(StringComparer.Ordinal);
        foreach (JToken value in rows) {
            cancellation.ThrowIfCancellationRequested();
            if (value is not JObject row) throw MarketplaceItemsCodec.Bad();
            string prefab = MarketplaceItemsCodec.Text(row["prefab"], 128,
                profile != MarketplaceCatalogueProfiles.Current616);
            string fingerprint = MarketplaceItemsCodec.Text(row["fingerprint"], 64, false);
            if (profile == MarketplaceCatalogueProfiles.Current616 &&
                !MarketplaceDonorScopePolicy.Prefab(prefab)) throw MarketplaceItemsCodec.Bad();
            if (row.Property("marketEligibility", StringComparison.Ordinal) != null &&
                !MarketplaceItemsTypedFreshPolicy.ValidProjection(row["marketEligibility"])) throw MarketplaceItemsCodec.Bad();
            // The stored fingerprint must be a well-formed digest equal to the one recomputed from
            // the row, and a repeated prefab fails TryAdd.
            if (!MarketplaceItemsCodec.Digest(fingerprint) ||
                MarketplaceItemsTypedFreshPolicy.Fingerprint(row) != fingerprint ||
                !parsedRows.TryAdd(prefab, row)) throw MarketplaceItemsCodec.Bad();
            if (profile.GroupedFields) {
                ValidateCurrentTypedDonor(row, root);
            }
        }
        Dictionary<string, JObject> parsedDefinitions = new(StringComparer.Ordinal);
        foreach (JToken value in affixes) {
            cancellation.ThrowIfCancellationRequested();
            if (value is not JObject definition) throw MarketplaceItemsCodec.Bad();
            string id = MarketplaceItemsCodec.Text(definition["id"], 128, true);
            string fingerprint = MarketplaceItemsCodec.Text(definition["fingerprint"], 64, false);
            // The affix fingerprint is the hash of the definition without its fingerprint key,
            // computed on a clone so the stored definition keeps the key.
            JObject core = (JObject)definition.DeepClone();
            core.Remove("fingerprint");
            if (!MarketplaceItemsCodec.Digest(fingerprint) ||
                MarketplaceItemsCodec.Hash(core.ToString(Formatting.None)) != fingerprint ||
                !parsedDefinitions.TryAdd(id, definition)) throw MarketplaceItemsCodec.Bad();
        }
        cancellation.ThrowIfCancellationRequested();
        return new ParsedTypedCatalogue(root, parsedRows, parsedDefinitions, digest, profile,
            gameMvid);
    }

    /// <summary>
    /// Rechecks the game module id and approval at publish time, then clears previews before
    /// swapping in the new catalogue so none computed against earlier state survive.
    /// </summary>
    private static void PublishTypedCatalogue(ParsedTypedCatalogue parsed)
    {
        NativeThread();
        RequireTypedProfile(parsed.Profile);
        if (parsed.GameMvid != typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N") ||
            !MarketplaceReviewedCatalogueSource.IsApproved(parsed.Profile, parsed.Digest))
            throw MarketplaceItemsCodec.Bad();
        _typedPreviews.Clear();
        _typedManifest = parsed.Root; _typedRows = parsed.Rows; _typedDefinitions = parsed.Definitions;
        _typedApproved = parsed.Digest; _typedProfile = parsed.Profile;
        _typedAssembly = typeof(GearEnvelope).Assembly; _typedGameMvid = parsed.GameMvid;
        // Records which thread published the catalogue.
        _approvedThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    }

    /// <summary>
    /// Looks up the prefab by id and requires an exact ordinal name match, shared and custom data,
    /// and a non-quest item, then canonicalises the donor by profile.
    /// </summary>
    private static ItemDrop.ItemData TypedDonor(string id)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(id);
        ItemDrop.ItemData registry = prefab?.GetComponent<ItemDrop>()?.m_itemData;
        if (prefab == null || !string.Equals(prefab.name, id, StringComparison.Ordinal) || registry?.m_shared == null ||
            registry.m_customData == null || registry.m_shared.m_questItem)
            throw new InvalidOperationException("The reviewed native donor is unavailable.");
        // A null profile falls through to CanonicalRegistryDonor.
        return _typedProfile?.GroupedFields == true
            ? CanonicalCaptureDonor(prefab, registry)
            : CanonicalRegistryDonor(prefab, registry);
    }

    /// <summary>
    /// Clones the registered donor item after confirming it is the registry's own entry for its prefab.
    /// </summary>
    private static ItemDrop.ItemData CanonicalRegistryDonor(GameObject prefab, ItemDrop.ItemData registry)
    {
        NativeThread();
        // Only the pinned game module is accepted. Other module revisions must fail the roll closed.
        if (typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N") != "7ac23c58e8344776b9c1ae8a703440f1")
            throw new MarketplaceRegistryDonorException(MarketplaceRegistryDonorFailure.GameContract);
        // ReferenceEquals confirms the prefab is the one the registry returns for its name and
        // that the item data is that prefab's own, not an equal-looking copy; a different module
        // id instead throws with GameContract, so the two failures stay distinguishable.
        if (prefab == null || registry is not { m_shared: not null, m_customData: not null } || ObjectDB.instance == null ||
            !ReferenceEquals(ObjectDB.instance.GetItemPrefab(prefab.name), prefab) || !ReferenceEquals(prefab.GetComponent<ItemDrop>()?.m_itemData, registry))
            throw new MarketplaceRegistryDonorException(MarketplaceRegistryDonorFailure.RegistryUnavailable);
        // The clone, drop-prefab read and write, custom data and shared accessors are passed as
        // static lambdas, so Clone reaches these members only through them.
        return MarketplaceRegistryDonor.Clone(
            registry,
            prefab,
            static value => value.Clone(),
            static value => value.m_dropPrefab,
            static (value, owned) => value.m_dropPrefab = owned,
            static value => value.m_customData,
            static value => value.m_shared);
    }
}
