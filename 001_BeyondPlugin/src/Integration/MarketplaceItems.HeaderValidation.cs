/*
 * Validates and projects marketplace catalogue data and builds weapon damage previews. For a
 * catalogue header, root selection or typed donor row it checks the JSON against fixed field sets,
 * value ranges and cross-counts, and throws MarketplaceItemsCodec.Bad() on any mismatch. Affix
 * definitions and a single base roll are projected into deterministic JSON, with floats stored as
 * bit patterns and string lists sorted ordinally. Transfer records are round-tripped through the
 * codec and admitted by schema before use. Damage previews, whether from a transfer record or a
 * local inventory item, fall back to DamageUnavailable() on any failure, so callers never see an
 * exception.
 */
using System;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Valheiman.Api;

namespace Beyond.Plugin.Integration;

    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Builds a canonical JSON view of one affix definition, using only its first mod. Every
        /// float goes through MarketplaceItemsCodec.Bits, so equal values give identical output.
        /// Tiers are ordered by Id and string lists are sorted, so the output does not depend on
        /// source order. A null Group becomes "" and null Overs becomes an empty array.
        /// </summary>
        private static JObject AffixProjection(string id)
        {
            var definition = Definition(id);
            var mod = definition.Mods[0];
            return new JObject
            {
                ["id"] = definition.Id,
                ["revision"] = definition.Rev,
                ["place"] = (int)definition.Place,
                ["target"] = (int)definition.Target,
                ["group"] = definition.Group ?? "",
                ["minLevel"] = definition.MinLevel,
                ["maxLevel"] = definition.MaxLevel,
                ["weightBits"] = MarketplaceItemsCodec.Bits(definition.Weight),
                ["generation"] = definition.Generation,
                ["enchant"] = definition.Enchant,
                ["scaled"] = definition.Scaled,
                ["families"] = Strings(definition.Families),
                ["allowAll"] = Strings(definition.AllowAll),
                ["allowAny"] = Strings(definition.AllowAny),
                ["denyAny"] = Strings(definition.DenyAny),
                ["stat"] = (int)mod.Stat,
                ["form"] = (int)mod.Form,
                ["subjects"] = new JArray(
                    (mod.Overs ?? Array.Empty<Subject>()).Select(subject => (int)subject)),
                ["scaleBits"] = MarketplaceItemsCodec.Bits(mod.Scale),
                ["tiers"] = new JArray(definition.Tiers
                    .OrderBy(tier => tier.Id, StringComparer.Ordinal)
                    .Select(tier =>
                    {
                        Steps(tier);
                        // The tier is judged at whichever minimum is higher. A definition minimum
                        // of 10 and a tier minimum of 15 gives level 15; a tier minimum of 5 gives
                        // level 10.
                        var level = Math.Max(definition.MinLevel, tier.MinLevel);
                        return new JObject
                        {
                            ["id"] = tier.Id,
                            ["minBits"] = MarketplaceItemsCodec.Bits(tier.Min),
                            ["maxBits"] = MarketplaceItemsCodec.Bits(tier.Max),
                            ["stepBits"] = MarketplaceItemsCodec.Bits(tier.Step),
                            ["rolls"] = new JArray(Enumerable.Range(0, Steps(tier) + 1).Select(step =>
                            {
                                // Lists every reachable roll from Min in Step increments,
                                // Steps(tier)+1 entries in all. Min 2, Step 0.5 and Steps 4 give
                                // 2, 2.5, 3, 3.5 and 4, and each valueBits is that roll times
                                // mod.Scale.
                                var rolled = tier.Min + tier.Step * step;
                                return new JObject
                                {
                                    ["rolledBits"] = MarketplaceItemsCodec.Bits(rolled),
                                    ["valueBits"] = MarketplaceItemsCodec.Bits(rolled * mod.Scale)
                                };
                            })),
                            ["eligible"] = tier.Allows(level)
                                && AffixCatalog.CanRollOn(definition.Id, Donor(), level),
                            ["steps"] = Steps(tier),
                            ["minLevel"] = tier.MinLevel,
                            ["maxLevel"] = tier.MaxLevel,
                            ["weightBits"] = MarketplaceItemsCodec.Bits(tier.Weight),
                            ["special"] = tier.Special
                        };
                    }))
            };
        }
        /// <summary>
        /// Rejects a null array, more than 64 entries, or any entry that Plain refuses at a length
        /// of 128. Accepted entries come back sorted with ordinal comparison, so the same set
        /// always serializes the same way.
        /// </summary>
        private static JArray Strings(string[] values)
        {
            if (values == null
                || values.Length > 64
                || values.Any(value => !MarketplaceItemsCodec.Plain(value, 128)))
            {
                throw MarketplaceItemsCodec.Bad();
            }
            return new JArray(values.OrderBy(value => value, StringComparer.Ordinal));
        }
        /// <summary>
        /// Projects only the "SwordIron" base roll. If the catalogue lacks that entry, the result
        /// is a JSON null rather than an exception.
        /// </summary>
        private static JToken BaseProjection()
        {
            if (!LootCatalog.ItemBaseRolls.TryGetValue("SwordIron", out var baseRoll))
            {
                return JValue.CreateNull();
            }
            return new JObject
            {
                ["damageBits"] = MarketplaceItemsCodec.Bits(baseRoll.Damage),
                ["damagePerLevelBits"] = MarketplaceItemsCodec.Bits(baseRoll.DamagePerLevel),
                ["ascensionDamageBits"] = MarketplaceItemsCodec.Bits(baseRoll.AscensionDamage),
                ["oneHandedAscension"] = baseRoll.OneHandedAscension,
                ["critChanceBits"] = MarketplaceItemsCodec.Bits(baseRoll.CritChance),
                ["breakCoefficientBits"] = MarketplaceItemsCodec.Bits(baseRoll.BreakCoefficient),
                ["bleedSecondsBits"] = MarketplaceItemsCodec.Bits(baseRoll.BleedSeconds)
            };
        }
        /// <summary>
        /// Holds only for the Current616 profile with the resident-dependencies donor policy and a
        /// capture provenance version of exactly 3.
        /// </summary>
        internal static bool CurrentFullTradableCoverage =>
            ReferenceEquals(_typedProfile, MarketplaceCatalogueProfiles.Current616)
            && (string)_typedManifest?["donorProjectionPolicy"] == "pov616-resident-dependencies-v1"
            && (int?)_typedManifest?["captureProvenance"]?["version"] == 3;
        /// <summary>
        /// Same profile and policy test as the full-coverage check, but it also accepts capture
        /// version 4, the reviewed-sellable capture.
        /// </summary>
        internal static bool CurrentReviewedSellableCoverageReady =>
            ReferenceEquals(_typedProfile, MarketplaceCatalogueProfiles.Current616)
            && (string)_typedManifest?["donorProjectionPolicy"] == "pov616-resident-dependencies-v1"
            && (int?)_typedManifest?["captureProvenance"]?["version"] is 3 or 4;
        /// <summary>
        /// Writes the item and reads it back, so admission sees the form it would have after
        /// transfer rather than the live object. Schema 2 goes through typed transfer admission and
        /// any other schema through Admission. The admitted data is discarded and only the checks
        /// inside admission matter here.
        /// </summary>
        internal static void RequireTransferCompatibility(MarketplaceItemsItem item)
        {
            var copy = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item));
            if (copy.Schema == 2)
            {
                _ = TransferAdmission(copy);
            }
            else
            {
                _ = Admission(copy);
            }
        }
        /// <summary>
        /// Runs typed admission first. For the Current616 profile and an item that carries
        /// ascension state, it also checks that state against the typed row for the item's prefab
        /// and the typed manifest.
        /// </summary>
        private static ItemDrop.ItemData TransferAdmission(MarketplaceItemsItem item)
        {
            var authority = TypedAdmission(item);
            if (ReferenceEquals(_typedProfile, MarketplaceCatalogueProfiles.Current616)
                && item.State?.Ascension is not null)
            {
                GuardCurrentAscension(
                    item,
                    _typedRows[item.Prefab],
                    _typedManifest);
            }
            return authority;
        }
        /// <summary>
        /// The thread check runs before anything else. Historical615 takes the pinned path and
        /// returns early. Any profile other than Current616 throws. Current616 also needs the
        /// selected capture runtime to be the Review616 capture, whose Guard() then runs.
        /// </summary>
        private static void RequireTypedProfile(MarketplaceCatalogueProfile profile)
        {
            NativeThread();
            if (ReferenceEquals(profile, MarketplaceCatalogueProfiles.Historical615))
            {
                Pinned();
                return;
            }
            if (!ReferenceEquals(profile, MarketplaceCatalogueProfiles.Current616))
            {
                throw MarketplaceItemsCodec.Bad();
            }
            var capture = SelectCaptureRuntime();
            if (capture.Profile != MarketplaceItemsCaptureProfile.Review616)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            capture.Guard();
        }
        /// <summary>
        /// Checks the catalogue header against the row and definition arrays it belongs to. The
        /// game assembly MVID and SHA-256 must resolve to a current native build, and the encoding
        /// and donor policy must be recognised. Capture provenance version 1 to 4 then decides
        /// which fields are expected and which coverage rules apply.
        /// </summary>
        private static void ValidateCurrentTypedHeader(
            JObject root,
            JArray rows,
            JArray definitions)
        {
            if (MarketplaceCatalogueProfiles.CurrentNative(
                    (string)root["gameAssemblyMvid"],
                    (string)root["gameAssemblySha256"]) is null
                || (string)root["projectionEncoding"] != "known-fields-grouped-v1"
                || !MarketplaceCatalogueProfiles.SupportedDonorProjection(
                    (string)root["donorProjectionPolicy"])
                || root["captureProvenance"] is not JObject coveragePayload)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            var captureVersion = MarketplaceItemsCodec.Int(
                coveragePayload["version"],
                1,
                4);
            // Version 4 adds quarantinedRoots to the version 2 and 3 set, and version 1 has no
            // scope field.
            MarketplaceItemsCodec.Fields(
                coveragePayload,
                captureVersion == 4
                    ? new[]
                    {
                        "version",
                        "scope",
                        "captureDigest",
                        "environmentDigest",
                        "coverage",
                        "quarantinedRoots"
                    }
                    : captureVersion == 1
                        ? new[]
                        {
                            "version",
                            "captureDigest",
                            "environmentDigest",
                            "coverage"
                        }
                        : new[]
                        {
                            "version",
                            "scope",
                            "captureDigest",
                            "environmentDigest",
                            "coverage"
                        });

            if (!MarketplaceItemsCodec.Digest((string)coveragePayload["captureDigest"])
                || !MarketplaceItemsCodec.Digest((string)coveragePayload["environmentDigest"])
                || coveragePayload["coverage"] is not JObject coverage)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            // Resident-dependencies policy, capture version 3 or 4, and a rootSelection key must
            // all be present together or all absent. For example, version 2 with that policy
            // throws, and so does version 3 without rootSelection.
            var fullSurface =
                (string)root["donorProjectionPolicy"]
                    == "pov616-resident-dependencies-v1";
            var fullCapture = captureVersion is 3 or 4;
            if (fullSurface != fullCapture
                || fullSurface != root.ContainsKey("rootSelection"))
            {
                throw MarketplaceItemsCodec.Bad();
            }

            // Versions 2 to 4 use the named counter set. Version 1 falls through to the fixed
            // five-counter check further down.
            if (captureVersion is >= 2 and <= 4)
            {
                // Each version has its own scope string: 4 is reviewed-sellable-roots, 3 is
                // full-sellable-roots and 2 is reviewed-whitelist.
                if ((string)coveragePayload["scope"]
                    != (captureVersion == 4
                        ? "reviewed-sellable-roots"
                        : captureVersion == 3
                            ? "full-sellable-roots"
                            : "reviewed-whitelist"))
                {
                    throw MarketplaceItemsCodec.Bad();
                }
                MarketplaceItemsCodec.Fields(
                    coverage,
                    MarketplaceCatalogueCoverage.Counters
                        .Concat(new[] { "diagnosticsTruncated" }).ToArray());
                var counters = MarketplaceCatalogueCoverage.Counters.ToDictionary(
                    name => name,
                    name => MarketplaceItemsCodec.Long(coverage[name]),
                    StringComparer.Ordinal);
                // The truncation flag must be a real boolean that equals whether unsupported
                // donors, skipped donors and skipped affixes add up to more than 64. For example,
                // 40+20+5=65 needs true, and 40+20+4=64 needs false.
                if (!MarketplaceCatalogueCoverage.ValidWhitelist(
                        counters,
                        rows.Count,
                        definitions.Count)
                    || coverage["diagnosticsTruncated"] is not JValue diagnosticsFlag
                    || diagnosticsFlag.Type != JTokenType.Boolean
                    || (bool)diagnosticsFlag.Value
                        != (counters["unsupportedDonors"] + counters["skippedDonors"]
                            + counters["skippedAffixes"]
                            > 64L))
                {
                    throw MarketplaceItemsCodec.Bad();
                }
                // Root selection is checked only on the full surface. Quarantine entries are
                // passed only for version 4, which switches the selection check to its reviewed
                // variant.
                if (fullSurface)
                {
                    ValidateCurrentRootSelection(
                        root,
                        rows,
                        MarketplaceItemsCodec.Int(
                            coverage["registryDonors"],
                            1,
                            4096),
                        captureVersion == 4
                            ? ReadCurrentQuarantines(coveragePayload["quarantinedRoots"])
                            : null);
                }
                ValidateCurrentAscensionHeader(root);
                return;
            }

            MarketplaceItemsCodec.Fields(
                coverage,
                "registryDonors",
                "registryAffixes",
                "capturedDonors",
                "capturedAffixes",
                "excludedNonMarketDonors");
            // Affix counts have a floor of 2336, so a version-1 capture with fewer affixes is
            // rejected.
            var registryDonors = MarketplaceItemsCodec.Int(coverage["registryDonors"], 1, 4096);
            var registryAffixes = MarketplaceItemsCodec.Int(coverage["registryAffixes"], 2336, 4096);
            var capturedDonors = MarketplaceItemsCodec.Int(coverage["capturedDonors"], 1, 4096);
            var capturedAffixes = MarketplaceItemsCodec.Int(coverage["capturedAffixes"], 2336, 4096);
            var excluded = MarketplaceItemsCodec.Int(coverage["excludedNonMarketDonors"], 0, 4096);
            // The counts must reconcile exactly: the captured totals match the arrays, and every
            // registry donor was either captured or excluded. For example, registry 120 with 100
            // captured needs excluded to be 20.
            if (capturedDonors != rows.Count
                || capturedAffixes != definitions.Count
                || registryAffixes != capturedAffixes
                || registryDonors != capturedDonors + excluded)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            ValidateCurrentAscensionHeader(root);
        }
        /// <summary>
        /// Requires an ascensionReferences object and lets the table reader validate it. The table
        /// it reads is not kept here.
        /// </summary>
        private static void ValidateCurrentAscensionHeader(JObject root)
        {
            if (root["ascensionReferences"] as JObject is not { } references)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            ReadCurrentAscensionTable(references);
        }

        /// <summary>
        /// Needs between 1 and 4096 entries, each an object holding a prefab text of at most 96
        /// characters and a reason text of at most 32.
        /// </summary>
        private static MarketplaceCatalogueQuarantineEntry[] ReadCurrentQuarantines(JToken values)
        {
            if (values is not JArray quarantines
                || quarantines.Count is < 1 or > 4096)
            {
                throw MarketplaceItemsCodec.Bad();
            }

            return quarantines.Select(value =>
            {
                if (value is not JObject item)
                {
                    throw MarketplaceItemsCodec.Bad();
                }
                MarketplaceItemsCodec.Fields(item, "prefab", "reason");
                return new MarketplaceCatalogueQuarantineEntry(
                    MarketplaceItemsCodec.Text(item["prefab"], 96, false),
                    MarketplaceItemsCodec.Text(item["reason"], 32, false));
            }).ToArray();
        }
        /// <summary>
        /// Checks the declared root selection against the catalogue rows. The version must be
        /// exactly 2, there may be at most 4096 selected rows, and each one needs a prefab and a
        /// kind.
        /// </summary>
        private static void ValidateCurrentRootSelection(
            JObject root,
            JArray rows,
            int registry,
            MarketplaceCatalogueQuarantineEntry[] quarantined = null)
        {
            if (root["rootSelection"] is not JObject selection)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            MarketplaceItemsCodec.Fields(
                selection,
                "version",
                "unknownEntries",
                "rows");
            if (MarketplaceItemsCodec.Int(
                    selection["version"],
                    2,
                    2)
                    != 2
                || selection["rows"] is not JArray selected
                || selected.Count > 4096)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            var roots = selected.Select(token =>
            {
                if (token is not JObject row)
                {
                    throw MarketplaceItemsCodec.Bad();
                }
                MarketplaceItemsCodec.Fields(row, "prefab", "kind");
                return new MarketplaceCatalogueRootEntry(
                    MarketplaceItemsCodec.Text(row["prefab"], 96, false),
                    MarketplaceItemsCodec.Text(row["kind"], 32, false));
            }).ToArray();
            // Marks each row's prefab as tradable only if it is gear or jewel, has eligibility
            // version 1 as an integer, is affix-capable, is not shop stock, has an affix-capable
            // item type and passes the fresh-prefab policy. ToDictionary throws on a duplicate
            // prefab.
            var classifications = rows.OfType<JObject>().ToDictionary(
                row => MarketplaceItemsCodec.Text(row["prefab"], 96, false),
                row => (string)row["family"] is "gear" or "jewel"
                    && row["marketEligibility"]?["version"]?.Type == JTokenType.Integer
                    && (long?)row["marketEligibility"]?["version"] == 1
                    && (bool?)row["marketEligibility"]?["affixCapable"] == true
                    && (bool?)row["marketEligibility"]?["shopStock"] == false
                    && MarketplaceEquipmentTypes.AffixCapable((string)row["itemType"])
                    && MarketplaceTradableRootPolicy.FreshPrefab((string)row["prefab"]),
                StringComparer.Ordinal);
            var unknown = MarketplaceItemsCodec.Int(
                selection["unknownEntries"],
                0,
                4096);
            // A null quarantine list means capture version 3 and uses the plain validity rule. A
            // version 4 list uses the reviewed rule, which also takes the quarantined roots.
            var valid = quarantined is null
                ? MarketplaceCatalogueRootSelection.Valid(
                    roots,
                    unknown,
                    registry,
                    classifications)
                : MarketplaceCatalogueRootSelection.ValidReviewed(
                    roots,
                    unknown,
                    registry,
                    classifications,
                    quarantined);
            // OfType skips rows that are not objects. When that happens the dictionary comes out
            // smaller than the rows array and the selection is rejected.
            if (classifications.Count != rows.Count || !valid)
            {
                throw MarketplaceItemsCodec.Bad();
            }
        }

        /// <summary>
        /// Checks one typed donor row against the header. The family, state policy, market
        /// eligibility, donor projection flags and policy must all agree with the root. The donor's
        /// native MVID must equal the header's game assembly MVID.
        /// </summary>
        private static void ValidateCurrentTypedDonor(JObject row, JObject root)
        {
            if ((string)row["family"] is not ("gear" or "jewel" or "sigil")
                || (string)row["statePolicy"] == "unsupported"
                || !MarketplaceItemsTypedFreshPolicy.ValidProjection(row["marketEligibility"])
                || row["semantic"]?["donor"] is not JObject donor
                || (bool?)donor["projectionComplete"] != true
                || (string)donor["projectionEncoding"] != "known-fields-grouped-v1"
                || !MarketplaceCatalogueProfiles.SupportedDonorProjection(
                    (string)donor["donorProjectionPolicy"])
                || (string)donor["donorProjectionPolicy"] != (string)root["donorProjectionPolicy"])
            {
                throw MarketplaceItemsCodec.Bad();
            }
            MarketplaceItemsCodec.Fields(
                donor,
                "donorProjectionPolicy",
                "projectionEncoding",
                "nativeAssemblyMvid",
                "projectionComplete",
                "sharedData",
                "runtimeDefinitions",
                "summonDefinition",
                "equipmentDefinitions");
            var assemblyMvid = MarketplaceItemsCodec.Text(
                root["gameAssemblyMvid"],
                32,
                false);
            if ((string)donor["nativeAssemblyMvid"] != assemblyMvid)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            MarketplaceDonorScopeJson.Validate(donor, assemblyMvid);
            // On the resident-dependencies surface, the row's eligibility version must also be
            // exactly 1.
            if ((string)root["donorProjectionPolicy"]
                == "pov616-resident-dependencies-v1")
            {
                if ((long?)row["marketEligibility"]?["version"] != 1)
                {
                    throw MarketplaceItemsCodec.Bad();
                }
            }
            // Expanding the donor and compacting it again must give back byte-identical compact
            // JSON. This means the stored donor is already in canonical compact form, so any
            // reordering or redundant field makes it fail.
            var compact = MarketplaceProjectionFields.Expand(donor);
            var normalized = MarketplaceProjectionFields.Compact(
                compact,
                out var projectionStatistics);
            if (normalized.ToString(Formatting.None) != donor.ToString(Formatting.None))
            {
                throw MarketplaceItemsCodec.Bad();
            }
            // Every typed donor needs an ascension object that reads correctly against the
            // header's ascension references, and an evasionWear value that is a boolean.
            if (row["semantic"]?["ascension"] is not JObject ascension
                || root["ascensionReferences"] is not JObject ascensionReferences)
            {
                throw MarketplaceItemsCodec.Bad();
            }
            ReadCurrentAscensionDonor(ascension, ascensionReferences);
            if (row["semantic"]?["evasionWear"]?.Type != JTokenType.Boolean)
            {
                throw MarketplaceItemsCodec.Bad();
            }
        }

internal static string[] DamageDescriptions(MarketplaceItemsItem item)
    {
        return DamageDescriptions(item, out _);
    }
    /// <summary>
    /// Reports success when the preview produced a damage result. Any failure path leaves the
    /// result null.
    /// </summary>
    internal static bool TryDamage(
        MarketplaceItemsItem item,
        out MarketplaceDamageProjection.Result result)
    {
        _ = DamageDescriptions(item, out result);
        return result is not null;
    }
    /// <summary>
    /// Previews damage from the same codec round-tripped copy that transfer admission would see.
    /// Schema 2 uses typed admission with its typed row, and other schemas use Admission with no
    /// row. Any exception clears the result and returns the unavailable text instead.
    /// </summary>
    internal static string[] DamageDescriptions(
        MarketplaceItemsItem item,
        out MarketplaceDamageProjection.Result result)
    {
        result = null;
        try
        {
            DamageThread();
            // Preview the exact validated transfer record.
            var copy = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item));
            var weapon = copy.Schema == 2
                ? TypedAdmission(copy)
                : Admission(copy);
            var row = copy.Schema == 2
                ? _typedRows[copy.Prefab]
                : null;
            return DamageLines(copy, weapon, row, out result, false, null);
        }
        catch (Exception)
        {
            result = null;
            return DamageUnavailable();
        }
    }
    internal static string[] LocalDamageDescriptions(Player owner, ItemDrop.ItemData item)
    {
        return LocalDamageDescriptions(owner, item, out _);
    }

    /// <summary>
    /// Reports success when the local preview produced a damage result, and failure for
    /// unavailable, non-weapon or unidentified items.
    /// </summary>
    internal static bool TryLocalDamage(
        Player owner,
        ItemDrop.ItemData item,
        out MarketplaceDamageProjection.Result result)
    {
        _ = LocalDamageDescriptions(owner, item, out result);
        return result is not null;
    }
    /// <summary>
    /// Previews damage for an item in the local player's own inventory. It rebuilds a
    /// transfer-style snapshot from the item's custom data and passes the live item to DamageLines
    /// in local mode. The lines are returned only if the item's fingerprint is the same before and
    /// after the computation.
    /// </summary>
    internal static string[] LocalDamageDescriptions(
        Player owner,
        ItemDrop.ItemData item,
        out MarketplaceDamageProjection.Result result)
    {
        result = null;
        try
        {
            DamageThread();
            // Only the local player's own item, sitting in the cell at its recorded grid position,
            // is previewed.
            if (owner == null
                || owner != Player.m_localPlayer
                || item == null
                || !MarketplaceItemsLocalPreview.OwnedCell(
                    owner,
                    item,
                    item.m_gridPos.x,
                    item.m_gridPos.y))
            {
                return DamageUnavailable();
            }

            var before = MarketplaceItemsLocalPreview.Fingerprint(item);
            if (before == null)
            {
                return DamageUnavailable();
            }
            // A non-weapon gets an empty list rather than the unavailable text, so callers see no
            // damage lines at all.
            if (!ItemTags.Of(item).Has("weapon"))
            {
                return Array.Empty<string>();
            }
            if (!Items.IsIdentified(item))
            {
                return new[] { L.Text("Unidentified. Weapon damage remains hidden.") };
            }
            var custom = item.m_customData;
            // Any custom-data key that none of the three key sets recognise makes the preview
            // unavailable, rather than giving a result that ignores that data.
            if (custom.Keys.Any(key => !SupportedKeys.Contains(key)
                && !MarketplaceItemsMetadata.Recognizes(key)
                && !MarketplaceItemsEnhancementMetadata.Recognizes(key)))
            {
                return DamageUnavailable();
            }
            // Base damage values are read as floats and stored as nullable bits. A missing key
            // leaves that value null.
            var snapshot = new MarketplaceItemsItem
            {
                Quality = item.m_quality,
                WorldLevel = item.m_worldLevel,
                Gear = custom.TryGetValue(
                        "pt.gear",
                        out var value)
                    ? MarketplaceItemsNativeFormat.ReadLocal(value)
                    : null,
                BaseValues = new MarketplaceItemsBase
                {
                    DamageBits = custom.TryGetValue(
                            "pt.base.damage",
                            out var damage)
                        ? (uint?)ReadFloat(damage)
                        : null,
                    DamagePerLevelBits = custom.TryGetValue(
                            "pt.base.damage-level",
                            out var perLevel)
                        ? (uint?)ReadFloat(perLevel)
                        : null
                },
                State = MarketplaceItemsMetadata.Read(custom, "gear")
            };
            snapshot.State.Enhancements = MarketplaceItemsEnhancementMetadata.ReadKnown(custom);
            MarketplaceItems.LocalAscensionDamage ascensionDamage = null;
            // Ascension kind 2 needs local ascension damage figures. If they cannot be produced,
            // the whole preview is unavailable.
            if (snapshot.State.Ascension?.Kind == 2
                && !TryLocalAscensionDamage(owner, item, before, out ascensionDamage))
            {
                return DamageUnavailable();
            }
            var descriptions = DamageLines(
                snapshot,
                item,
                null,
                out result,
                true,
                ascensionDamage);
            // If the item changed while the lines were being computed, the result is dropped and
            // the unavailable text is returned.
            if (before == MarketplaceItemsLocalPreview.Fingerprint(item))
            {
                return descriptions;
            }
            result = null;
            return DamageUnavailable();
        }
        catch (Exception)
        {
            result = null;
            return DamageUnavailable();
        }
    }
    }
