/*
 * Builds a checked snapshot of upgradable vanilla gear and its recipes from the live ObjectDB,
 * loads a bundled catalogue in the background, and confirms the running game and plugin match a
 * capture profile. Capture is an iterator that yields 0 between units of work, so a caller can
 * spread it over several frames. It reads static dictionaries by reflection, builds recipe and
 * reference tables, then checks that the database and item stats have not changed before it hashes
 * the result into a fingerprint. BundledCatalogueLoad parses on the thread pool and publishes at
 * most once on the native thread. CaptureRuntime picks the donor strategy for its profile, and
 * CaptureSession holds the progress counters for a capture run.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration {
    internal static partial class MarketplaceItems {
        private sealed partial class AscensionReferenceCapture : IDisposable {
            /// <summary>
            /// Work happens only while the caller enumerates. The fields and Root are set only when
            /// enumeration reaches the end, and any AscensionBad thrown on the way aborts the whole
            /// capture.
            /// </summary>
            internal IEnumerable<int> Capture() {
                RequireCurrentAscensionRuntime();
                ObjectDB database = ObjectDB.instance;
                // Rejects a missing or empty item list, or one with more than 4096 items. It also
                // rejects a missing recipe list or one with more than 8192 recipes.
                if (database?.m_items == null || database.m_items.Count < 1 || database.m_items.Count > 4096
                    || database.m_recipes == null || database.m_recipes.Count > 8192) {
                    throw AscensionBad();
                }
                // These arrays are copies taken up front. The loops near the end compare them
                // element by element, by reference, against the live lists to detect any change
                // made while the iterator was paused.
                GameObject[] items = database.m_items.ToArray();
                Recipe[] recipes = database.m_recipes.ToArray();
                var nativeLevels = AscensionStatic<Dictionary<Heightmap.Biome, int>>(typeof(BiomeLevels), "levels");
                // Requires exactly nine biome keys, each of which is either Ocean or listed in the
                // policy biomes.
                if (nativeLevels.Count != 9 || nativeLevels.Keys.Any(key =>
                        key != Heightmap.Biome.Ocean && !MarketplaceAscension616Policy.Biomes.Contains((int)key))) {
                    throw AscensionBad();
                }
                // The levels array follows the order of the policy biome list. A policy biome
                // missing from nativeLevels makes the indexer throw KeyNotFoundException.
                int[] levels = MarketplaceAscension616Policy.Biomes
                    .Select(biome => nativeLevels[(Heightmap.Biome)biome]).ToArray();
                var materials = AscensionStatic<Dictionary<string, Heightmap.Biome>>(typeof(CraftLevel), "materials");
                var stations = AscensionStatic<Dictionary<string, Heightmap.Biome>>(typeof(CraftLevel), "stations");
                if (materials.Count > 512 || stations.Count > 128) throw AscensionBad();
                // Maps each material and station name to a numeric level through its biome. For
                // example, a material whose biome has level 3 in nativeLevels gets 3.
                Dictionary<string, int> materialLevels = materials.ToDictionary(pair => pair.Key,
                    pair => nativeLevels[pair.Value], StringComparer.Ordinal);
                Dictionary<string, int> stationLevels = stations.ToDictionary(pair => pair.Key,
                    pair => nativeLevels[pair.Value], StringComparer.Ordinal);
                var references = new Dictionary<string, Recipe>(StringComparer.Ordinal);
                var recipeRows = new List<MarketplaceAscension616Recipes.Recipe>();
                var recipeBindings = new List<Recipe>();
                // Running ingredient total across all recipes. The capture aborts once the total
                // passes 65536, and separately if any one recipe has more than 128 resources.
                int ingredients = 0;
                foreach (Recipe recipe in recipes) {
                    // One pause per recipe, taken before any checks on that recipe.
                    yield return 0;
                    if (recipe == null || recipe.m_item == null) continue;
                    string item = recipe.m_item.gameObject.name;
                    // Short-circuiting means the total is only added to after the name check and
                    // null check pass. A failure in either throws anyway.
                    if (!MarketplaceItemsCodec.Id(item, 96) || recipe.m_resources == null
                        || recipe.m_resources.Length > 128
                        || (ingredients += recipe.m_resources.Length) > 65536) {
                        throw AscensionBad();
                    }
                    // A recipe without a crafting station is kept, with a null station name.
                    string? station = recipe.m_craftingStation == null ? null : recipe.m_craftingStation.m_name;
                    var resources = new List<MarketplaceAscension616Recipes.Resource>();
                    foreach (Piece.Requirement requirement in recipe.m_resources) {
                        // Null requirements are skipped here, but they were already counted in the
                        // ingredient total above.
                        if (requirement?.m_resItem == null) continue;
                        resources.Add(new MarketplaceAscension616Recipes.Resource(
                            requirement.m_resItem.gameObject.name, requirement.m_amount,
                            requirement.m_upgraderResource));
                    }
                    // recipeRows and recipeBindings grow in step, so the same index refers to the
                    // same recipe. The verification loop after the item pass relies on this.
                    recipeRows.Add(new MarketplaceAscension616Recipes.Recipe(item, recipe.m_enabled, station, resources));
                    recipeBindings.Add(recipe);
                    // The first recipe for an item name is kept unless it is disabled and a later
                    // one is enabled, since && binds tighter than ||. For example, disabled A then
                    // enabled B keeps B, while enabled A then enabled B keeps A.
                    if (!references.TryGetValue(item, out Recipe? existing) || !existing.m_enabled && recipe.m_enabled) {
                        references[item] = recipe;
                    }
                }
                _database = database;
                _recipes = new MarketplaceAscension616Recipes(recipeRows, materialLevels, stationLevels, levels);
                // The live cache dictionary is kept so CheckCraftCache can inspect it later. The
                // biome cache is only copied, with its values as ints.
                _craftCache = AscensionStatic<Dictionary<string, int>>(typeof(CraftLevel), "cache");
                var biomeCache = AscensionStatic<Dictionary<string, Heightmap.Biome>>(typeof(ItemAscension), "biomeCache");
                if (_craftCache.Count > 16384 || biomeCache.Count > 16384) throw AscensionBad();
                _biomes = biomeCache.ToDictionary(pair => pair.Key, pair => (int)pair.Value, StringComparer.Ordinal);
                var referenceRows = new List<MarketplaceAscension616Policy.Reference>();
                var rows = new JArray();
                var bound = new List<(ItemDrop.ItemData.SharedData, Recipe)>();
                foreach (GameObject prefab in items) {
                    yield return 0;
                    // Prefabs that AscensionInvoke "Vanilla" rejects are skipped silently.
                    if (prefab == null || !AscensionInvoke<bool>("Vanilla", typeof(GameObject), prefab)) continue;
                    ItemDrop.ItemData.SharedData? shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (shared == null) continue;
                    string name = prefab.name;
                    string? cls = ItemAscension.ClassOf(shared, name);
                    // An item is only a reference if it has a class and can be upgraded (max
                    // quality above 1). Its chosen recipe must also be enabled and tied to a
                    // station.
                    if (cls == null || shared.m_maxQuality <= 1 || !references.TryGetValue(name, out Recipe? recipe)
                        || !recipe.m_enabled || recipe.m_craftingStation == null) {
                        continue;
                    }
                    // An eligible item with no hands value aborts the capture rather than being
                    // skipped.
                    string hands = AscensionHands(shared) ?? throw AscensionBad();
                    bool armour = cls.StartsWith("armour:", StringComparison.Ordinal);
                    bool shield = cls.StartsWith("shield:", StringComparison.Ordinal);
                    float combat = AscensionCombat(shared.m_damages);
                    // Armour needs positive armour and shields need positive block power. Other
                    // items are dropped when combat is above 600. For example, a weapon with
                    // combat 700 is skipped, and one with 600 is kept.
                    if (armour ? shared.m_armor <= 0f : shield ? shared.m_blockPower <= 0f : combat > 600f) continue;
                    int biome = BaseBiome(name, cls);
                    // The order of these eight metrics defines what Metric(index) returns. It must
                    // match the values array rebuilt in the final verification loop.
                    uint[] metrics = {
                        F(armour | shield ? 0f : combat),
                        F(armour | shield ? 0f : AscensionCombat(shared.m_damagesPerLevel)),
                        F(shared.m_maxDurability),
                        F(shared.m_durabilityPerLevel),
                        F(armour ? shared.m_armor : shared.m_blockPower),
                        F(armour ? shared.m_armorPerLevel : shared.m_blockPowerPerLevel),
                        F(armour ? 0f : shared.m_deflectionForce),
                        F(armour ? 0f : shared.m_deflectionForcePerLevel)
                    };
                    string stationName = recipe.m_craftingStation.m_name;
                    referenceRows.Add(new MarketplaceAscension616Policy.Reference(name, cls, hands, biome, stationName, metrics));
                    rows.Add(new JObject {
                        ["prefab"] = name,
                        ["cls"] = cls,
                        ["hands"] = hands,
                        ["biome"] = biome,
                        ["station"] = stationName,
                        ["metrics"] = new JArray(metrics)
                    });
                    // bound stays index-aligned with referenceRows and rows, so the later checks
                    // can pair each row with its live shared data.
                    bound.Add((shared, recipe));
                }
                Dictionary<string, int> targets = ItemAscension.Targets.ToDictionary(pair => pair.Key,
                    pair => (int)pair.Value, StringComparer.Ordinal);
                _table = new MarketplaceAscension616Policy.Table(referenceRows, levels, targets);
                // Rechecks every recipe against the row built from it, in case a pause let
                // something change it.
                for (int index = 0; index < recipeBindings.Count; index++) {
                    yield return 0;
                    if (!AscensionRecipeMatches(recipeBindings[index], recipeRows[index])) throw AscensionBad();
                }
                for (int index = 0; index < recipes.Length; index++) {
                    yield return 0;
                    // Aborts if ObjectDB.instance was replaced or the recipe list changed length
                    // or order while the iterator was paused.
                    if (database != ObjectDB.instance || database.m_recipes.Count != recipes.Length
                        || !ReferenceEquals(database.m_recipes[index], recipes[index])) {
                        throw AscensionBad();
                    }
                }
                for (int index = 0; index < items.Length; index++) {
                    yield return 0;
                    // Does the same identity and order check for the item list.
                    if (database.m_items.Count != items.Length || !ReferenceEquals(database.m_items[index], items[index])) {
                        throw AscensionBad();
                    }
                }
                for (int index = 0; index < referenceRows.Count; index++) {
                    yield return 0;
                    ItemDrop.ItemData.SharedData shared = bound[index].Item1;
                    // Here armour and shield are decided from the stored hands value, not from the
                    // class prefix used when the row was built.
                    bool armour = referenceRows[index].Hands == "armour";
                    bool shield = referenceRows[index].Hands == "shield";
                    float[] values = {
                        armour | shield ? 0f : AscensionCombat(shared.m_damages),
                        armour | shield ? 0f : AscensionCombat(shared.m_damagesPerLevel),
                        shared.m_maxDurability,
                        shared.m_durabilityPerLevel,
                        armour ? shared.m_armor : shared.m_blockPower,
                        armour ? shared.m_armorPerLevel : shared.m_blockPowerPerLevel,
                        armour ? 0f : shared.m_deflectionForce,
                        armour ? 0f : shared.m_deflectionForcePerLevel
                    };
                    for (int metric = 0; metric < 8; metric++) {
                        // Both sides pass through F, so the comparison runs on F's output rather
                        // than on raw floats.
                        if (F(values[metric]) != F(referenceRows[index].Metric(metric))) throw AscensionBad();
                    }
                    // The class and hands must also still match, so a changed item definition
                    // aborts the capture.
                    if (ItemAscension.ClassOf(shared, referenceRows[index].Prefab) != referenceRows[index].Class
                        || AscensionHands(shared) != referenceRows[index].Hands) {
                        throw AscensionBad();
                    }
                }
                CheckCraftCache();
                CheckResidentReferences(referenceRows, bound);
                // Targets are sorted by ordinal key, so the same data always serializes to the
                // same text and therefore the same hash.
                var root = new JObject {
                    ["version"] = 1,
                    ["ready"] = true,
                    ["biomes"] = new JArray(MarketplaceAscension616Policy.Biomes),
                    ["levels"] = new JArray(levels),
                    ["targets"] = new JArray(targets.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => new JObject { ["essence"] = pair.Key, ["biome"] = pair.Value })),
                    ["rows"] = rows
                };
                // The hash covers the compact text before the fingerprint property exists.
                // AddFirst then places the fingerprint at the front of the object.
                _fingerprint = MarketplaceItemsCodec.Hash(root.ToString(Formatting.None));
                root.AddFirst(new JProperty("fingerprint", _fingerprint));
                Root = root;
            }
        }

        /// <summary>
        /// Parsing starts on the thread pool as soon as the object is constructed. TryPublish and
        /// Dispose must run on the native thread.
        /// </summary>
        internal sealed class BundledCatalogueLoad : IDisposable {
            private readonly Task<ParsedTypedCatalogue> _parsed;
            private readonly MarketplaceCatalogueProfile _profile;
            private readonly CancellationTokenSource _cancellation = new();
            private bool _disposed;
            private bool _consumed;

            internal bool IsCompleted => _parsed.IsCompleted;

            internal BundledCatalogueLoad(MarketplaceCatalogueProfile profile, string gameMvid) {
                _profile = profile;
                var cancellation = _cancellation.Token;
                var assembly = typeof(MarketplaceItems).Assembly;
                // Listed exception types and cancellation resolve the task to null. Any other
                // exception faults the task and is rethrown later by GetResult in TryPublish.
                _parsed = Task.Run(async () => {
                    try {
                        // Release runs only after WaitAsync succeeds. A cancellation during the
                        // wait goes straight to the outer catch without releasing.
                        await BundledCatalogueParser.WaitAsync(cancellation).ConfigureAwait(false);
                        try {
                            cancellation.ThrowIfCancellationRequested();
                            string? text = MarketplaceReviewedCatalogueSource.ReadBundled(assembly, profile);
                            // A missing bundled text yields null, the same as a failed parse.
                            return text == null ? null : ParseTypedCatalogue(text, gameMvid, cancellation);
                        } finally {
                            BundledCatalogueParser.Release();
                        }
                    } catch (Exception exception) when (exception is InvalidDataException or IOException
                        or ArgumentException or InvalidOperationException or JsonException
                        or NotSupportedException or OverflowException or OperationCanceledException) {
                        return null;
                    }
                });
            }

            /// <summary>
            /// Returns false until the task finishes. After that, it makes exactly one attempt,
            /// because _consumed is set before the result is read, so even a failed publish cannot
            /// be retried.
            /// </summary>
            internal bool TryPublish() {
                NativeThread();
                if (_disposed || _consumed || !IsCompleted) return false;
                _consumed = true;
                ParsedTypedCatalogue? parsed = _parsed.GetAwaiter().GetResult();
                // A result parsed for a different profile object is discarded.
                if (parsed == null || !ReferenceEquals(parsed.Profile, _profile)) return false;
                try {
                    PublishTypedCatalogue(parsed);
                    return true;
                } catch (Exception exception) when (exception is InvalidOperationException or
                    ArgumentException or IOException) {
                    return false;
                }
            }

            /// <summary>
            /// Safe to call more than once. Cancelling the token lets a parse that is still waiting
            /// or running stop and resolve to null.
            /// </summary>
            public void Dispose() {
                NativeThread();
                if (_disposed) return;
                _disposed = true;
                _cancellation.Cancel();
                _cancellation.Dispose();
            }
        }

        private sealed class CaptureRuntime {
            private readonly Assembly _povAssembly;
            private readonly Assembly _gameAssembly;

            internal MarketplaceItemsCaptureProfile Profile { get; }
            /// <summary>
            /// ReviewOnly and CompactDonorFields are both true for Review616 only.
            /// </summary>
            internal bool ReviewOnly => Profile == MarketplaceItemsCaptureProfile.Review616;
            internal bool CompactDonorFields => Profile == MarketplaceItemsCaptureProfile.Review616;
            /// <summary>
            /// Reading this property under any other profile throws.
            /// </summary>
            internal MarketplaceCatalogueNativeIdentity NativeIdentity =>
                Profile == MarketplaceItemsCaptureProfile.Review616
                ? RequireCaptureGame(_gameAssembly)
                : throw CaptureRuntimeUnavailable();

            internal CaptureRuntime(MarketplaceItemsCaptureProfile profile, Assembly povAssembly,
                Assembly gameAssembly) {
                Profile = profile;
                _povAssembly = povAssembly;
                _gameAssembly = gameAssembly;
            }

            /// <summary>
            /// Confirms that the plugin registered under this id, the assembly defining
            /// GearEnvelope, and the game assembly are the ones given to this runtime. It also
            /// confirms that the version and module ids select this same profile.
            /// </summary>
            internal void Guard() {
                NativeThread();
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman",
                        out BepInEx.PluginInfo? owner)
                    || owner.Instance.GetType().Assembly != _povAssembly
                    || typeof(GearEnvelope).Assembly != _povAssembly
                    || typeof(ItemDrop).Assembly != _gameAssembly
                    || MarketplaceItemsCaptureIdentity.Select(
                        owner.Metadata.Version.ToString(),
                        _povAssembly.ManifestModule.ModuleVersionId,
                        _gameAssembly.ManifestModule.ModuleVersionId) != Profile) {
                    throw CaptureRuntimeUnavailable();
                }
                // Historical615 stops after Pinned. Only Review616 continues to the presentation
                // binding and game checks.
                if (Profile == MarketplaceItemsCaptureProfile.Historical615) {
                    Pinned();
                    return;
                }
                if (Profile != MarketplaceItemsCaptureProfile.Review616) {
                    throw CaptureRuntimeUnavailable();
                }
                MarketplacePovPresentationBinding.Require(
                    "Marketplace review-only capture",
                    "items.details", "affixes.catalog");
                RequireCaptureGame(_gameAssembly);
            }

            /// <summary>
            /// Each profile has its own donor builder, and any other profile throws.
            /// </summary>
            internal ItemDrop.ItemData Donor(GameObject prefab, ItemDrop.ItemData? registry) => Profile switch {
                MarketplaceItemsCaptureProfile.Historical615 =>
                    CanonicalRegistryDonor(prefab, registry),
                MarketplaceItemsCaptureProfile.Review616 =>
                    CanonicalCaptureDonor(prefab, registry),
                _ => throw CaptureRuntimeUnavailable()
            };
        }

        internal sealed partial class CaptureSession : IDisposable {
            private readonly int _thread;
            private readonly CaptureRuntime _runtime;
            private AscensionReferenceCapture? _ascension;
            private readonly ObjectDB _database;
            private readonly ZNetScene _scene;
            private GameObject[] _registry;
            private GameObject[] _prefabs;
            private PassiveTree.Loot.LootCatalog.AffixDef[] _definitions;
            private readonly MarketplaceItemsCaptureBudget _budget;
            private int _unknownRootEntries;
            private readonly int _total;
            private readonly int _registryCount;
            private readonly int _definitionCount;
            private PassiveTree.Loot.LootCatalog.AffixDef[]? _capturedDefinitions;
            private int _skippedDonors;
            private int _skippedAffixes;
            private int _unsupportedDonors;
            private int _excludedDonors;
            private int _diagnosticEvents;
            private int _unboundRegistryDonors;
            private int _boundRegistryDonors;
            private int _canonicalRegistryDonors;
            private int _conflictingRegistryDonors;
            private int _affixIndex;
            private int _prefabIndex;
            private long _projectionBeforeBytes;
            private long _projectionAfterBytes;
            private long _familyDefinitionBytes;
            private long _affixReferenceBytes;
            private int _projectionMaps;
            private int _projectionFields;
            private int _lastProjectionBefore;
            private int _lastProjectionAfter;
            private int _lastProjectionMaps;
            private int _lastProjectionFields;
            private bool _nativeComplete;
            private bool _disposed;
            private bool _handedOff;
            private string? _header;
            private string? _environment;

            internal bool NativeComplete => _nativeComplete;
            /// <summary>
            /// Progress counts affix and prefab indices, plus one more once the native pass is
            /// complete.
            /// </summary>
            internal int CompletedRows => _affixIndex + _prefabIndex + (_nativeComplete ? 1 : 0);
            internal int TotalRows => _total;
        }
    }
}
