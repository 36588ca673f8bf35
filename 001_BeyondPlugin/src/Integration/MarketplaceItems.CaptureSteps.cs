/*
 * Drives a resumable capture of the native affix and item registries into JSON row text, then
 * freezes that text so it can be assembled away from the native objects. Each Step call spends one
 * unit of work: the ascension sub-capture first, then one affix definition, then one prefab, and
 * finally a closing pass. Step returns false until the closing pass checks that both registries
 * are unchanged, writes the header and environment text, and releases the native references.
 * TakeTextSnapshot then moves the finished strings into an immutable CaptureTextSnapshot. Its
 * Build joins them into one JSON document and checks the budget, synchronously through Complete or
 * on a worker thread through CompleteAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PassiveTree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Beyond.Core;
using Valheiman.Api;
using Rarity = Valheiman.Api.Rarity;
using MarketplaceCodec = Beyond.Plugin.Integration.MarketplaceItemsCodec;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Captures catalogue state as native Unity/PoV values complete before entering the pure serializer.
    /// </summary>
    internal static partial class MarketplaceItems
    {
        internal sealed partial class CaptureSession : IDisposable
        {
            /// <summary>
            /// Callers repeat Step until it returns true. A row that fails is counted and reported,
            /// and the loop goes on. A duplicate prefab name or a registry changed mid-capture
            /// throws and ends the capture.
            /// </summary>
            internal bool Step()
            {
                Guard();
                // After a successful closing pass, later calls return here before touching the
                // arrays that ReleaseNativeRows emptied.
                if (_nativeComplete) return true;
                // The ascension sub-capture must finish before any affix row, so while it still
                // has work this call spends its step there.
                if (_ascension != null && !_ascension.Step()) return false;
                if (_affixIndex < _definitions.Length)
                {
                    // The cursor advances before projection, so a definition that throws is
                    // skipped and not retried on the next call.
                    var def = _definitions[_affixIndex++];
                    JObject projection;
                    try { projection = MarketplaceItems.TypedDefinition(def); }
                    catch (Exception exception) when (RowFailure(exception))
                    {
                        // Only exceptions accepted by RowFailure reach this point, and any other
                        // exception leaves Step. A skipped definition never enters
                        // _usableDefinitions, so donor eligibility later never sees it.
                        _skippedAffixes++;
                        Failure("skipped-affix", def.Id, "AffixProjection", exception);
                        return false;
                    }
                    _affixes.Add(Row(projection, true));
                    _usableDefinitions.Add(def);
                    return false;
                }
                if (_prefabIndex < _prefabs.Length)
                {
                    // As with affixes, the cursor moves on even when this prefab is then rejected.
                    var prefab = _prefabs[_prefabIndex++];
                    var uncaptured = prefab?.GetComponent<ItemDrop>();
                    var data = uncaptured?.m_itemData;
                    // A prefab is kept only if it has an ItemDrop with shared and custom item
                    // data. Its name must also pass the donor scope policy in review-only mode, or
                    // the codec id check with limit 96 otherwise.
                    if (prefab == null || ReferenceEquals(data?.m_shared, null) || data.m_customData == null
                        || !(_runtime.ReviewOnly
                            ? MarketplaceDonorScopePolicy.Prefab(prefab.name)
                            : MarketplaceCodec.Id(prefab.name, 96)))
                    {
                        // Only a present ItemDrop that lacks shared or custom data is counted as
                        // an unknown root entry. A missing component or a refused name is not.
                        if (_runtime.ReviewOnly && uncaptured != null)
                        {
                            // An equipment prefab without usable item data is an
                            // unknown-root entry.
                            if (data?.m_shared == null || data.m_customData == null)
                            {
                                _unknownRootEntries++;
                            }
                        }
                        // Missing prefab or donor failure: omit the affected row and
                        // report precise JSON-neutral evidence.
                        string stage = prefab == null ? "MissingPrefab"
                            : data == null ? "MissingItemData"
                            : data.m_shared == null ? "MissingSharedData"
                            : data.m_customData == null ? "MissingCustomData"
                            : "UnsupportedPrefabIdentity";
                        // The stage names the first missing piece in order. For example, a prefab
                        // with item data and shared data but null custom data reports
                        // "RegistryEntry/MissingCustomData". A complete prefab whose name was
                        // refused reports "RegistryEntry/UnsupportedPrefabIdentity".
                        _skippedDonors++;
                        Failure("skipped-donor", prefab == null ? null : prefab.name, "RegistryEntry/" + stage,
                            new MarketplaceRegistryDonorException(MarketplaceRegistryDonorFailure.RegistryUnavailable));
                        return false;
                    }
                    // A name seen twice aborts the whole capture instead of skipping the row,
                    // which keeps prefab names unique across _items and _rootSelection.
                    if (!_ids.Add(prefab.name)) throw MarketplaceCodec.Bad();
                    JObject row;
                    // stage2 always holds the last stage reached, so a throw inside the try block
                    // is reported against it. CapturedRow moves it further through the callback it
                    // is given.
                    string stage2 = "RegistryBinding"; bool beyondNativeProjection = !_runtime.ReviewOnly;
                    try
                    {
                        // The unbound test reads the original item data before Donor replaces it.
                        // The canonical counter counts every donor that Donor returned, and the
                        // bound counter counts only those that were unbound beforehand.
                        bool unbound = ReferenceEquals(data.m_dropPrefab, null);
                        if (unbound) { _unboundRegistryDonors++; }
                        data = _runtime.Donor(prefab, data);
                        _canonicalRegistryDonors++;
                        if (unbound) { _boundRegistryDonors++; }
                        stage2 = "FamilyClassification";
                        var family = TypedFamily(prefab.name, data);
                        // Root selection is decided before projection filtering, so a
                        // family excluded from projection still receives its explicit
                        // selection.
                        JObject eligibility = null;
                        // In review-only mode, eligibility and root selection are decided here,
                        // before the family filter below can drop the row.
                        if (_runtime.ReviewOnly)
                        {
                            // The ??= takes one array of usable definitions on first use. Every
                            // affix step finishes before any prefab step, so that array is already
                            // complete when it is taken.
                            stage2 = "FreshEligibility";
                            // A throw aborts this donor row only and is counted with its stage.
                            eligibility = PreprojectionMarketEligibility(
                                prefab.name,
                                data,
                                family ?? "other",
                                _capturedDefinitions ??= _usableDefinitions.ToArray());
                            bool familyReview = family == "gear" || family == "jewel";
                            // A prefab is Sellable only when all of these hold: its family is gear
                            // or jewel, it is affix-capable with no shop stock, its typed class is
                            // affix-capable, and the fresh-prefab policy accepts its name.
                            // Anything else is recorded as Dependency.
                            bool sellable = familyReview
                                && (bool)eligibility["affixCapable"]
                                && !(bool)eligibility["shopStock"]
                                && MarketplaceEquipmentTypes.AffixCapable(TypedClass(data, family))
                                && MarketplaceTradableRootPolicy.FreshPrefab(prefab.name);
                            _rootSelection[prefab.name] = sellable
                                ? "Sellable"
                                : "Dependency";
                            // Fresh root evidence is projection-independent: the
                            // projection scope cut below must not orphan the row.
                            beyondNativeProjection = true;
                        }
                        // A family outside the projection policy is counted as excluded, not
                        // failed. In review-only mode its root selection has already been
                        // recorded.
                        if (!MarketplaceItemsCapturePolicy.ProjectsFamily(family))
                        {
                            _excludedDonors++;
                            return false;
                        }
                        stage2 = "DonorProjection"; row = CapturedRow(prefab, data, family, stage => stage2 = stage, eligibility);
                    }
                    catch (Exception exception) when (RowFailure(exception))
                    {
                        // beyondNativeProjection is false only in review-only mode before
                        // eligibility succeeds. So a throw from Donor, TypedFamily or the
                        // eligibility check there also counts as an unknown root entry.
                        if (!beyondNativeProjection) { _unknownRootEntries++; }
                        _skippedDonors++;
                        Failure("skipped-donor", prefab.name, stage2, exception);
                        return false;
                    }
                    // A null row from CapturedRow is dropped without any counter.
                    if (row != null)
                    {
                        if (!MarketplaceItemsCapturePolicy.RetainsRow((string)row["family"], (string)row["statePolicy"]))
                        {
                            // Typed policy refusal is distinct from an extraction failure:
                            // the row is omitted from the normative donor manifest and
                            // counted rather than reported as a skipped donor.
                            _unsupportedDonors++;
                            // TryGetValue leaves the count at 0 for a new key, so the first
                            // increment stores 1.
                            _failureCounts.TryGetValue("DonorProjection/UnsupportedPolicy", out var donorCount);
                            _failureCounts["DonorProjection/UnsupportedPolicy"] = donorCount + 1;
                            // Tally the refusing causes so sessions can compare which
                            // stage dominates; causes beyond the key cap share one bucket.
                            var causes = MarketplaceProjectionDiagnostics.Read(row["semantic"]?["donor"]);
                            foreach (var cause in causes)
                            {
                                var causeKey = cause.Key;
                                // Once 64 keys exist, a cause not already present goes to the
                                // shared bucket, while existing keys keep counting. For example,
                                // with 64 keys a new cause creates "Cause/additional_cause_kinds"
                                // at 1, making 65 keys, and later new causes add to it.
                                if (!_failureCounts.ContainsKey(causeKey)
                                    && _failureCounts.Count >= 64)
                                { causeKey = "Cause/additional_cause_kinds"; }
                                _failureCounts.TryGetValue(causeKey, out var causeCount);
                                _failureCounts[causeKey] = causeCount + 1;
                            }
                            var why = (string)row["capturePolicyFailure"];
                            // The first cause's description wins. Failing that, the refusal code
                            // is quoted only if it is 1 to 32 characters, all lowercase letters or
                            // underscores. For example, "no_state" gives "Typed donor policy
                            // refused: no_state; …". A null or other code gets the generic text.
                            var description = causes.FirstOrDefault()?.Description
                                ?? (why != null && why.Length > 0 && why.Length <= 32
                                    && why.All(c => (c >= 'a' && c <= 'z') || c == '_')
                                    ? "Typed donor policy refused: " + why + "; donor omitted from the normative manifest."
                                    : "Typed family or dependency policy unavailable; donor omitted from the normative manifest.");
                            Diagnostic("unsupported-donor", prefab.name, description);
                            return false;
                        }
                        _items.Add(Row(row, false));
                    }
                    return false;
                }
                // The native item and affix tables must be unchanged once every row
                // has been captured.
                if (_database.m_items.Where((p, i) => !ReferenceEquals(p, _registry[i])).Any())
                    throw new InvalidOperationException(
                        "The native item registry changed during catalogue capture; discard this candidate.");
                // The affix registry is read again, sorted by ordinal id, and compared position by
                // position. _definitions is still intact here because the release comes later in
                // this pass.
                var definitions = PassiveTree.Loot.LootCatalog.Affixes.OrderBy(d => d.Id, StringComparer.Ordinal).ToArray();
                if (definitions.Length != _definitions.Length || definitions.Where((d, i) => d != _definitions[i]).Any())
                    throw new InvalidOperationException(
                        "The native affix registry changed during catalogue capture; discard this candidate.");
                // The fields for format, adapter and assembly identity depend on review-only mode.
                // The slot capacities come from Items.AffixLimit for magic and rare prefixes and
                // suffixes.
                var header = new JObject
                {
                    ["format"] = _runtime.ReviewOnly ? "beyond.marketplace.pov616.capture-only-v2" : TypedFormat,
                    ["adapter"] = _runtime.ReviewOnly ? "pov616-capture-only-v2" : "pov615-typed-items-v2",
                    ["povVersion"] = _runtime.ReviewOnly ? "6.0.16" : "6.0.15",
                    ["povAssemblySha256"] = _runtime.ReviewOnly ? "ee9454b56868fcc17fcc12b667c739ab33a35d364b40b4aaf551d76ef5fc27ed" : PovSha256,
                    ["nativeVersion"] = 110,
                    ["gameAssemblyMvid"] = typeof(ItemDrop).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
                    ["potentialBaseMaximum"] = 65,
                    // Affix slot ceilings per rarity and place.
                    ["capacities"] = new JObject
                    {
                        ["magicPrefix"] = Items.AffixLimit(Rarity.Magic, AffixPlace.Prefix),
                        ["magicSuffix"] = Items.AffixLimit(Rarity.Magic, AffixPlace.Suffix),
                        ["rarePrefix"] = Items.AffixLimit(Rarity.Rare, AffixPlace.Prefix),
                        ["rareSuffix"] = Items.AffixLimit(Rarity.Rare, AffixPlace.Suffix),
                    },
                };
                // Review-only headers require the ascension capture to exist, otherwise Bad
                // throws. It is cloned here before ReleaseNativeRows disposes it.
                if (_runtime.ReviewOnly)
                {
                    header["captureOnly"] = true;
                    header["gameAssemblySha256"] = _runtime.NativeIdentity.Sha256;
                    header["projectionEncoding"] = "known-fields-grouped-v1";
                    header["donorProjectionPolicy"] = "pov616-resident-dependencies-v1";
                    header["ascensionReferences"] = _ascension?.Root.DeepClone()
                        ?? throw MarketplaceCodec.Bad();
                    // Root selection decided per prefab during capture, in capture order.
                    header["rootSelection"] = new JObject
                    {
                        ["version"] = 2,
                        ["unknownEntries"] = _unknownRootEntries,
                        ["rows"] = new JArray(_rootSelection.Select(pair => new JObject
                        {
                            ["prefab"] = pair.Key,
                            ["kind"] = pair.Value,
                        })),
                    };
                }
                // Compact serialization makes the last character the closing brace, which Build
                // strips to splice in the row arrays.
                _header = ((JToken)header).ToString(Formatting.None);
                // EnvironmentContext must return JSON object text, or JObject.Parse throws.
                var environment = JObject.Parse(EnvironmentContext());
                // diagnosticsTruncated is true when more diagnostic events occurred than were
                // kept.
                environment["captureCoverage"] = new JObject
                {
                    ["registryDonors"] = _registryCount,
                    ["registryAffixes"] = _definitionCount,
                    ["capturedDonors"] = _items.Count,
                    ["capturedAffixes"] = _affixes.Count,
                    ["unsupportedDonors"] = _unsupportedDonors,
                    ["skippedDonors"] = _skippedDonors,
                    ["skippedAffixes"] = _skippedAffixes,
                    ["excludedNonMarketDonors"] = _excludedDonors,
                    ["affixBytes"] = _budget.AffixBytes,
                    ["donorBytes"] = _budget.DonorBytes,
                    ["rowBytes"] = _budget.RowBytes,
                    ["largestRowBytes"] = _budget.LargestRowBytes,
                    ["unboundRegistryDonors"] = _unboundRegistryDonors,
                    ["boundRegistryDonors"] = _boundRegistryDonors,
                    ["canonicalRegistryDonors"] = _canonicalRegistryDonors,
                    ["conflictingRegistryDonors"] = _conflictingRegistryDonors,
                    ["diagnosticsTruncated"] = _diagnosticEvents > _diagnostics.Count,
                };
                // Failure counts by stage, in ordinal key order.
                environment["captureFailureStages"] = new JObject(_failureCounts
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => new JProperty(pair.Key, pair.Value)));
                // The detailed byte breakdown is written only when compact donor fields are
                // enabled.
                if (_runtime.CompactDonorFields)
                {
                    environment["captureByteBreakdown"] = new JObject
                    {
                        ["affixes"] = _budget.AffixBytes,
                        ["donorRows"] = _budget.DonorBytes,
                        ["donorProjectionBeforeGrouping"] = _projectionBeforeBytes,
                        ["donorProjectionAfterGrouping"] = _projectionAfterBytes,
                        ["groupedMaps"] = _projectionMaps,
                        ["groupedFields"] = _projectionFields,
                        ["familyDefinitions"] = _familyDefinitionBytes,
                        ["affixIdReferences"] = _affixReferenceBytes,
                    };
                }
                environment["captureDiagnostics"] = _diagnostics;
                _environment = ((JToken)environment).ToString(Formatting.None);
                // The 64 KiB limit applies to the UTF-8 bytes of the final environment text. A
                // throw here leaves _nativeComplete false, so the native rows are not released.
                if (MarketplaceCodec.Utf8.GetByteCount(_environment) > 65536)
                    throw new InvalidOperationException("The plugin review context exceeds 64 KiB.");
                // The flag is set before the release, so later Step calls return at the top
                // instead of reading the emptied arrays.
                _nativeComplete = true;
                // Native rows are no longer needed once the header and environment
                // text are fixed; release them before serialization runs.
                ReleaseNativeRows();
                return true;
            }

            /// <summary>
            /// This is a one-shot call. It requires a completed native pass, and because it nulls
            /// _header, a second call throws.
            /// </summary>
            private CaptureTextSnapshot TakeTextSnapshot()
            {
                Guard();
                if (!_nativeComplete || _header == null || _environment == null)
                    throw new InvalidOperationException("Finish native catalogue capture before serializing its candidate.");
                // ToArray copies the lists, so clearing them afterwards does not touch the
                // snapshot's arrays.
                var snapshot = new CaptureTextSnapshot(
                    _header,
                    _environment,
                    _items.ToArray(),
                    _affixes.ToArray(),
                    _budget.AffixRows,
                    _budget.DonorRows,
                    _budget.LargestRowBytes,
                    _runtime.ReviewOnly
                );
                // Ownership of the row arrays transfers once to the serializer.
                // Clear only this session's otherwise retained references; the
                // immutable snapshot remains independent.
                _handedOff = true;
                _items.Clear();
                _affixes.Clear();
                _ids.Clear();
                _header = null;
                _environment = null;
                return snapshot;
            }

            /// <summary>
            /// Takes the text snapshot and builds the capture on a worker thread.
            /// </summary>
            internal Task<MarketplaceItemsCapture> CompleteAsync()
            {
                // The snapshot is taken on the calling thread. Only Build, which reads nothing but
                // the snapshot's strings and counts, runs on the worker.
                var snapshot = TakeTextSnapshot();
                return Task.Run(snapshot.Build);
            }

            /// <summary>Takes the text snapshot and builds the capture synchronously.</summary>
            internal MarketplaceItemsCapture Complete() => TakeTextSnapshot().Build();

            /// <summary>
            /// The arrays are replaced with empty ones rather than set to null, so any cursor
            /// comparison against Length stays valid after the release.
            /// </summary>
            private void ReleaseNativeRows()
            {
                _ascension?.Dispose();
                _ascension = null;

                _registry = Array.Empty<GameObject>();
                _prefabs = Array.Empty<GameObject>();
                _definitions = Array.Empty<PassiveTree.Loot.LootCatalog.AffixDef>();
                _capturedDefinitions = null;
                _usableDefinitions.Clear();
            }

            /// <summary>
            /// Dispose may run at any phase, and running it again only repeats the clearing. It
            /// does not change _nativeComplete.
            /// </summary>
            public void Dispose()
            {
                _disposed = true;
                ReleaseNativeRows();
                _items.Clear();
                _affixes.Clear();
                _ids.Clear();
                _header = null;
                _environment = null;
            }
        }

        /// <summary>
        /// This holds the frozen capture text and row counts, so assembly needs no session or
        /// native state.
        /// </summary>
        private sealed class CaptureTextSnapshot
        {
            private readonly string _header;
            private readonly string _environment;
            private readonly string[] _items;
            private readonly string[] _affixes;
            private readonly int _affixRows;
            private readonly int _donorRows;
            private readonly int _largestRow;
            /// <summary>
            /// TakeTextSnapshot sets this from _runtime.ReviewOnly, and Build passes it on to the
            /// budget check and to the capture.
            /// </summary>
            private readonly bool _current;

            internal CaptureTextSnapshot(string header, string environment, string[] items,
                string[] affixes, int affixRows, int donorRows, int largestRow, bool current)
            {
                _header = header;
                _environment = environment;
                _items = items;
                _affixes = affixes;
                _affixRows = affixRows;
                _donorRows = donorRows;
                _largestRow = largestRow;
                _current = current;
            }

            internal MarketplaceItemsCapture Build()
            {
                // The header's final brace is dropped and the two row arrays are appended. For
                // example, {"format":"x"} with items r1 and r2 and affix a1 becomes
                // {"format":"x","items":[r1,r2],"affixes":[a1]}. Empty lists give [].
                var text = _header[..^1] + ",\"items\":[" + string.Join(",", _items)
                    + "],\"affixes\":[" + string.Join(",", _affixes) + "]}";
                // The budget check receives the total UTF-8 size of the assembled text together
                // with the row counts and the largest row size.
                MarketplaceItemsCaptureBudget.RequireComplete(
                    MarketplaceItemsCodec.Utf8.GetByteCount(text), _affixRows, _donorRows, _largestRow, _current);
                return new MarketplaceItemsCapture(text, _environment, _current);
            }
        }
    }
}
