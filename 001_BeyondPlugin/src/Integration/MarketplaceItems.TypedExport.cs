/*
 * Turns a player's native item into a typed marketplace record and rebuilds a native item from
 * such a record, refusing anything that cannot be carried over exactly. Export checks the transfer
 * context, the custom-data keys, the prefab identity and the shared definition against a donor
 * row. It then builds a candidate from native fields and metadata, normalises it through the
 * portable codec, and requires its metadata to re-render identically. Reconstruction clones the
 * donor, writes the record onto the clone and re-exports it with the source guard off. Summaries
 * are cached under the encoded hash, and refusals are logged once per stage and error type.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Gems;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace Beyond.Plugin.Integration
{
    internal static partial class MarketplaceItems
    {
        /// <summary>
        /// Custom-data keys accepted as they are during export; any other key passes only if the
        /// metadata or enhancement readers recognise it, or if it is the evasion-coefficient key
        /// under the Current616 profile.
        /// </summary>
        private static readonly HashSet<string> SupportedKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "pt.gear", "pt.rarity", "pt.potential", "pt.born", "pt.base.damage", "pt.base.damage-level", "pt.implicit",
            "mellarel.beyond.origin.v1"
        };

        /// <summary>
        /// Initial and maximum count are both 1, so at most one holder can enter at a time.
        /// </summary>
        private static readonly SemaphoreSlim BundledCatalogueParser = new SemaphoreSlim(1, 1);
        private static readonly string[] ApprovedCatalogueDigests = Array.Empty<string>();
        private static readonly string[] AffixIds = { "weapon.added-lightning", "weapon.local-damage", "weapon.shock-build", "weapon.local-crit", "weapon.local-crit-flat", "weapon.local-attack-speed" };
        private static readonly Subject[] DamageSubjects = { Subject.Weapon, Subject.WeaponLightning, Subject.WeaponPhysical, Subject.WeaponShock, Subject.Weapon, Subject.Weapon, Subject.WeaponCrit, Subject.WeaponCritFlat, Subject.WeaponCritMultiplier, Subject.WeaponCritMultiplierFlat, Subject.WeaponAttackSpeed };
        /// <summary>
        /// Entries live only as long as their JObject key is reachable elsewhere; the table itself
        /// does not keep keys alive.
        /// </summary>
        private static readonly ConditionalWeakTable<JObject, JObject[]> LegacySemanticProfiles = new ConditionalWeakTable<JObject, JObject[]>();
        /// <summary>
        /// Summary cache keyed by the hash of an encoded item, filled by TryExportTyped and read by
        /// Summary; it is not locked and is emptied wholesale once it reaches 512 entries.
        /// </summary>
        private static readonly Dictionary<string, MarketplaceItemsSummary> _typedPreviews = new Dictionary<string, MarketplaceItemsSummary>(StringComparer.Ordinal);
        private static readonly string[] EnchantThemes = { "fire", "frost", "lightning", "poison", "spirit", "war", "archery", "sorcery", "warding", "vitality", "travel", "gathering", "craft" };
        private static readonly string[] EnchantBosses = { "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader" };
        private static readonly FieldInfo CraftingNow = typeof(Crafting).GetField("crafting", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
        /// <summary>
        /// The flags include both Public and NonPublic, so the field is found whatever its access;
        /// GetField yields null if it does not exist.
        /// </summary>
        private static readonly FieldInfo InventoryDrag = typeof(InventoryGui).GetField("m_dragItem", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        private static readonly string[] LegacyCompensatingSigils = new[] { "PT_SigilFirstStorm", "PT_SigilAshenCrown", "PT_SigilMistHive", "PT_SigilLastFlame", "PT_SigilCrimsonBrood", "PT_SigilOathDevourer", "PT_SigilFrostWing" };
        /// <summary>
        /// Holds each "stage:errorType" pair already logged, so each combination warns once and
        /// warnings stop after 64 distinct pairs; guarded by locking the set itself.
        /// </summary>
        private static readonly HashSet<string> TypedExportFailures = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Both gem fields are read as statics via GetValue(null); callers first compare their
        /// FieldType with BoardState and Player, so a missing or retyped field makes the gem checks
        /// refuse instead of throwing on null.
        /// </summary>
        private static readonly FieldInfo GemCurrentState = typeof(GemPlayer).GetField("state", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo GemCurrentOwner = typeof(GemPlayer).GetField("owner", BindingFlags.NonPublic | BindingFlags.Static);

        private static bool TryExportTyped(ItemDrop.ItemData source, out MarketplaceItemsItem item, out string reason, bool sourceGuard = true)
        {
            item = null;
            // Updated before each step so the catch block can log which step threw and pick the
            // user-facing reason from it.
            var stage = "runtime";
            try
            {
                if (AltarRestoredSource(source)) throw new System.InvalidOperationException(AltarRestoredListingReason);
                TypedPinned(); stage = "inventory-context";
                // Checked before any metadata is read, so an item cannot be exported while
                // crafting, dragging or gem delivery is in progress.
                if (!TransferContextReady) throw new System.InvalidOperationException("Finish crafting, inventory dragging or gem delivery before transferring an item.");
                stage = "source-metadata";
                // Rejects a null prefab, shared data or metadata, equipped items, more than 128
                // entries, null or over-32768-character values, and any key outside the accepted
                // sets.
                if (source?.m_dropPrefab == null || source.m_shared == null || source.m_customData == null || source.m_equipped
                    || source.m_customData.Count > 128 || source.m_customData.Any(p => p.Value == null || p.Value.Length > 32768
                    || (!SupportedKeys.Contains(p.Key) && !(_typedProfile == Beyond.Core.MarketplaceCatalogueProfiles.Current616 && p.Key == "pt.base.evasion-coefficient")
                    && !MarketplaceItemsMetadata.Recognizes(p.Key) && !MarketplaceItemsEnhancementMetadata.Recognizes(p.Key))))
                    throw new System.InvalidOperationException("Select an unequipped native item with only explicitly supported PoV metadata.");
                stage = "donor-lookup";
                var id = source.m_dropPrefab.name;
                var donor = TypedDonor(id);
                stage = "donor-projection";
                var row = TypedLiveRow(id, donor);
                stage = "source-identity";
                var prefab = ObjectDB.instance.GetItemPrefab(id);
                // The prefab must exist, the source must not be the prefab's own template
                // ItemData, and the source's drop prefab must be that same prefab object.
                if (prefab == null || ReferenceEquals(source, prefab.GetComponent<ItemDrop>()?.m_itemData) || source.m_dropPrefab != prefab) throw MarketplaceItemsCodec.Bad();
                stage = "source-definition";
                // The delegates let the validator clone items, read and rebind the drop prefab and
                // shared definition, and project a row; failures here and in donor-projection are
                // reported as a catalogue mismatch.
                MarketplaceRegistryDonor.ValidateSharedDefinition(donor, source, prefab, _typedProfile == Beyond.Core.MarketplaceCatalogueProfiles.Current616, value => value.Clone(),
                    value => value.m_dropPrefab, (value, binding) => value.m_dropPrefab = binding, value => value.m_customData, value => value.m_shared, (value, definition) => value.m_shared = definition, value => TypedLiveRow(id, value));
                var data = source.m_customData; stage = "scalars";
                // Durability is stored as its raw float bits so the exact value survives encoding.
                var candidate = new MarketplaceItemsItem { Schema = 2, Adapter = _typedProfile.Adapter, PovVersion = _typedProfile.PovVersion, Catalogue = _typedApproved, Fingerprint = (string)row["fingerprint"],
                    Prefab = id, Stack = source.m_stack, Quality = source.m_quality, Variant = source.m_variant, WorldLevel = source.m_worldLevel, DurabilityBits = MarketplaceItemsCodec.Bits(source.m_durability),
                    PickedUp = source.m_pickedUp, Cheated = source.m_cheated, CrafterId = source.m_crafterID, CrafterName = source.m_crafterName };
                // Marker returns false when the key is absent and true only for the value "1"; any
                // other value throws.
                stage = "pickup-marker"; candidate.Born = Marker(data, "pt.born"); candidate.Rarity = data.TryGetValue("pt.rarity", out var rarity) ? rarity : null; candidate.Origin = data.TryGetValue("mellarel.beyond.origin.v1", out var origin) ? origin : null;
                stage = "native-gear"; candidate.Gear = data.TryGetValue("pt.gear", out var gear) ? MarketplaceItemsNativeFormat.ReadLocal(gear) : null;
                stage = "potential"; candidate.Potential = data.TryGetValue("pt.potential", out var potential) ? ReadPotential(potential) : null;
                // Base values are also kept as raw bits; a missing key leaves the field null, so
                // TypedMetadata later omits it.
                stage = "base-damage"; candidate.BaseValues.DamageBits = data.TryGetValue("pt.base.damage", out var damage) ? (uint?)ReadFloat(damage) : null;
                stage = "base-per-level"; candidate.BaseValues.DamagePerLevelBits = data.TryGetValue("pt.base.damage-level", out var damagePerLevel) ? (uint?)ReadFloat(damagePerLevel) : null;
                stage = "evasion-coefficient"; candidate.BaseValues.EvasionCoefficientBits = data.TryGetValue("pt.base.evasion-coefficient", out var evasionCoefficient) ? (uint?)ReadFloat(evasionCoefficient) : null;
                stage = "implicits"; candidate.Implicits = ReadTypedImplicits(data.TryGetValue("pt.implicit", out var implicitRaw) ? implicitRaw : null);
                // The item family from the donor row selects how the remaining state metadata is
                // interpreted.
                stage = "state"; candidate.State = MarketplaceItemsMetadata.Read(data, (string)row["family"]);
                stage = "enhancements"; candidate.State.Enhancements = MarketplaceItemsEnhancementMetadata.ReadKnown(data);
                // Writing and reading back reduces the candidate to exactly what the wire format
                // carries; every later check runs on this normalised copy.
                stage = "portable-codec"; candidate = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(candidate));
                stage = "admission"; TypedAdmission(candidate);
                // Regenerates metadata from the normalised candidate and compares it with the
                // source; for example, a stored damage value is re-rendered with "R" formatting,
                // and any difference in key set or text aborts the export.
                stage = "metadata-roundtrip"; if (!SameData(data, TypedMetadata(candidate))) throw new System.InvalidOperationException("Native metadata cannot be preserved exactly.");
                stage = "source-guard";
                // ReconstructTyped passes false because its rebuilt item is detached and not in
                // any inventory.
                if (sourceGuard) TypedSourceGuard(source, candidate);
                stage = "wire-codec"; var encoded = MarketplaceItemsCodec.Write(candidate);
                // Clearing before insertion keeps the cache at no more than 512 entries.
                stage = "summary"; if (_typedPreviews.Count >= 512) _typedPreviews.Clear();
                // Keyed by the encoded hash so Summary can find this preview from an equal record.
                _typedPreviews[MarketplaceItemsCodec.Hash(encoded)] = TypedSummary(candidate, row);
                item = candidate; reason = ""; return true;
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException || ex is System.IO.InvalidDataException || ex is System.IO.IOException || ex is System.FormatException || ex is System.OverflowException || ex is System.NotSupportedException || ex is JsonException || ex is System.Text.EncoderFallbackException)
            {
                // Only the exception types in the filter reach here; any other exception
                // propagates to the caller.
                LogTypedExportFailure(stage, ex);
                // Definition and projection failures always give the catalogue message, other
                // InvalidDataException cases give the saved-data message, and everything else
                // shows the exception's own message.
                reason = stage == "source-definition" || stage == "donor-projection" ? "This item's local definition differs from the reviewed marketplace catalogue." : ex is System.IO.InvalidDataException ? "This item's saved data cannot be transferred exactly." : ex.Message; return false;
            }
        }

        private static void LogTypedExportFailure(string stage, System.Exception error)
        {
            // "Encoding" is the fallback because EncoderFallbackException is the only filtered
            // type not tested earlier.
            var type = error is System.IO.InvalidDataException ? "InvalidData" : error is System.InvalidOperationException ? "InvalidOperation" : error is System.IO.IOException ? "IO" : error is System.FormatException ? "Format" : error is System.OverflowException ? "Overflow" : error is System.NotSupportedException ? "NotSupported" : error is JsonException ? "Json" : "Encoding";
            var key = stage + ":" + type;
            // Add runs only while fewer than 64 pairs are stored; the warning carries the stage
            // and type but not the exception message.
            lock (TypedExportFailures) if (TypedExportFailures.Count < 64 && TypedExportFailures.Add(key)) UnityEngine.Debug.LogWarning("Beyond marketplace item validation refused; stage=" + stage + "; errorType=" + type + ".");
        }
        private static bool Marker(Dictionary<string, string> data, string key) { if (!data.TryGetValue(key, out var value)) return false; if (value != "1") throw MarketplaceItemsCodec.Bad(); return true; }
        private static MarketplaceItemsImplicit[] ReadTypedImplicits(string raw)
        {
            // Absence of the key means no implicits, but a present empty string is malformed.
            if (raw == null) return Array.Empty<MarketplaceItemsImplicit>(); if (raw.Length == 0) throw MarketplaceItemsCodec.Bad();
            var parts = raw.Split(',');
            // More than 16 comma-separated entries are rejected before any entry is parsed.
            var values = parts.Length > 16 ? throw MarketplaceItemsCodec.Bad() : parts.Select(v => {
                // Each entry is "id:value" split at the first colon, so the id must be non-empty
                // and pass the 64-limit id check. The value must be an integer within plus or
                // minus 1,000,000 written canonically: "crit:-5" passes, while "crit:+5" or
                // "crit:05" parse to 5, re-render as "5" and fail the text comparison.
                var separator = v.IndexOf(':'); if (separator <= 0 || !int.TryParse(v.Substring(separator + 1), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var value) || !MarketplaceItemsCodec.Id(v.Substring(0, separator), 64) || value < -1_000_000 || value > 1_000_000 || value.ToString(System.Globalization.CultureInfo.InvariantCulture) != v.Substring(separator + 1)) throw MarketplaceItemsCodec.Bad();
                return new MarketplaceItemsImplicit { Definition = v.Substring(0, separator), Value = value };
            }).ToArray();
            // Repeated ids such as "a:1,a:2" are rejected even with different values.
            if (values.Select(v => v.Definition).Distinct(StringComparer.Ordinal).Count() != values.Length) throw MarketplaceItemsCodec.Bad();
            return values;
        }
        /// <summary>
        /// Inverse of the export reads; each key is written only when its value is present, so
        /// absent fields reproduce absent keys when compared with the source.
        /// </summary>
        private static Dictionary<string, string> TypedMetadata(MarketplaceItemsItem item)
        {
            var data = new Dictionary<string, string>(StringComparer.Ordinal);
            if (item.Born) data.Add("pt.born", "1");
            if (item.Rarity != null) data.Add("pt.rarity", item.Rarity);
            if (item.Gear != null) data.Add("pt.gear", MarketplaceItemsNativeFormat.Envelope(item.Gear).Encode());
            // Potential is rendered as "2:spent:baseMaximum" in invariant culture; for example,
            // Spent 3 and BaseMaximum 10 give "2:3:10".
            if (item.Potential != null) data.Add("pt.potential", "2:" + item.Potential.Spent.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + item.Potential.BaseMaximum.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Implicits keep their parsed order, so the joined string matches the canonical source
            // text entry for entry.
            if (item.Implicits.Length != 0) data.Add("pt.implicit", string.Join(",", item.Implicits.Select(v => v.Definition + ":" + v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            if (item.BaseValues.DamageBits.HasValue) data.Add("pt.base.damage", MarketplaceItemsCodec.Float(item.BaseValues.DamageBits.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            if (item.BaseValues.DamagePerLevelBits.HasValue) data.Add("pt.base.damage-level", MarketplaceItemsCodec.Float(item.BaseValues.DamagePerLevelBits.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            if (item.BaseValues.EvasionCoefficientBits.HasValue) data.Add("pt.base.evasion-coefficient", MarketplaceItemsCodec.Float(item.BaseValues.EvasionCoefficientBits.Value).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            if (item.Origin != null) data.Add("mellarel.beyond.origin.v1", item.Origin);
            MarketplaceItemsMetadata.Append(item.State, data); MarketplaceItemsEnhancementMetadata.Append(item.State.Enhancements, data); return data;
        }

        private static void TypedSourceGuard(ItemDrop.ItemData source, MarketplaceItemsItem item)
        {
            var player = Player.m_localPlayer; var inventory = player?.GetInventory();
            // The source must be the same object as an item in the local player's inventory, the
            // inventory may hold at most 512 items, and the equipment feature must be available.
            if (player == null || inventory == null || inventory.GetAllItems().Count > 512 || !inventory.GetAllItems().Any(v => ReferenceEquals(v, source)) || !Pov.Has("equipment")) throw new System.InvalidOperationException("Select an item from the local player's normal backpack.");
            var rows = Valheiman.Api.Equipment.BackpackRows(player);
            // The backpack row count must lie between 1 and the inventory height, and the item
            // must sit inside those rows and columns on a cell that is not an equipment cell.
            if (rows < 1 || rows > inventory.GetHeight() || source.m_gridPos.x < 0 || source.m_gridPos.x >= inventory.GetWidth() || source.m_gridPos.y < 0 || source.m_gridPos.y >= rows || Valheiman.Api.Equipment.IsCellPosition(player, source.m_gridPos)) throw new System.InvalidOperationException("Unequip this item and move it into the normal backpack before listing it.");
            // The trinket id must occur on exactly one local item; both zero and several matches
            // refuse the export.
            if (item.State.Enhancements?.TrinketId is { } tid && inventory.GetAllItems().Count(v => v.m_customData != null && v.m_customData.TryGetValue("pt.trinket.id", out var actual) && actual == tid) != 1) throw new System.InvalidOperationException("This trinket identity is duplicated locally; preserve the items for review.");
            // Items without a gem token need no board checks.
            if (!(item.State.Gem is { } token)) return;
            // The gem must not be in hand, nothing may be lifted, and the board's static state and
            // owner fields must have the expected types, with the owner being this player.
            if (player == null || inventory == null || !inventory.GetAllItems().Any(v => ReferenceEquals(v, source)) || GemHand.IsHand(source) || GemHand.Lifted != null || GemCurrentState?.FieldType != typeof(BoardState) || GemCurrentOwner?.FieldType != typeof(Player) || GemCurrentOwner.GetValue(null) != player || !(GemCurrentState.GetValue(null) is BoardState live)) throw new System.InvalidOperationException("Wait until the gem board and inventory have finished their current operation.");
            // The gem's Iid must not occupy any board cell and must appear on exactly one
            // inventory item, and the player's gem delivery queue must be missing or empty.
            if (live.Cells.Values.Any(v => v != null && v.Iid == token.Iid) || inventory.GetAllItems().Count(v => v.m_customData != null && v.m_customData.TryGetValue("pt.gem.iid", out var actual) && actual == token.Iid) != 1 || (player.m_customData.TryGetValue("pt.gb.queue", out var queue) && !string.IsNullOrEmpty(queue))) throw new System.InvalidOperationException("This gem is assigned to the board or a gem delivery is pending.");
        }

        private static ItemDrop.ItemData ReconstructTyped(MarketplaceItemsItem item)
        {
            if (!TransferContextReady) throw new System.InvalidOperationException("Finish crafting, inventory dragging or gem delivery before collecting an item.");
            // The codec round-trip makes a fresh, normalised copy, so later changes to the
            // caller's item cannot affect reconstruction; TransferAdmission supplies the donor to
            // clone.
            var frozen = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item)); var donor = TransferAdmission(frozen);
            // Unlike export, which needs exactly one local copy, collection needs the gem Iid
            // absent from both the board and the inventory.
            if (frozen.State.Gem != null) { var player = Player.m_localPlayer; if (player == null || GemCurrentState?.FieldType != typeof(BoardState) || GemCurrentOwner?.FieldType != typeof(Player) || GemCurrentOwner.GetValue(null) != player || !(GemCurrentState.GetValue(null) is BoardState live) || live.Cells.Values.Any(v => v != null && v.Iid == frozen.State.Gem.Iid) || player.GetInventory().GetAllItems().Any(v => v.m_customData != null && v.m_customData.TryGetValue("pt.gem.iid", out var actual) && actual == frozen.State.Gem.Iid)) throw new System.InvalidOperationException("The gem board is not ready or this gem identity is already owned locally."); }
            // A trinket id already present locally would duplicate that identity, so collection
            // refuses.
            if (frozen.State.Enhancements?.TrinketId is { } transferredTrinket) { var player = Player.m_localPlayer; if (player == null || player.GetInventory().GetAllItems().Any(v => v.m_customData != null && v.m_customData.TryGetValue("pt.trinket.id", out var actual) && actual == transferredTrinket)) throw new System.InvalidOperationException("This trinket identity is already owned locally."); }
            var result = donor.Clone();
            result.m_customData = TypedMetadata(frozen); result.m_dropPrefab = ObjectDB.instance.GetItemPrefab(frozen.Prefab);
            result.m_stack = frozen.Stack; result.m_quality = frozen.Quality; result.m_variant = frozen.Variant; result.m_worldLevel = frozen.WorldLevel;
            result.m_durability = MarketplaceItemsCodec.Float(frozen.DurabilityBits); result.m_pickedUp = frozen.PickedUp; result.m_cheated = frozen.Cheated;
            // Grid position zero and unequipped leave the item detached until it is placed
            // somewhere.
            result.m_crafterID = frozen.CrafterId; result.m_crafterName = frozen.CrafterName; result.m_gridPos = Vector2i.zero; result.m_equipped = false;
            // Transient attack state is reset rather than copied from the donor clone.
            result.m_lastAttackTime = 0f; result.m_lastProjectile = null;
            // TypedMetadata returns a new dictionary, so this refuses only if the result or its
            // metadata is the donor's own object.
            if (ReferenceEquals(result, donor) || ReferenceEquals(result.m_customData, donor.m_customData)) throw MarketplaceItemsCodec.Bad();
            PassiveTree.ItemAffixes.Invalidate(result);
            // Re-exports the rebuilt item with the source guard off and requires its encoding to
            // equal the frozen record's encoding; the export's refusal reason is appended when one
            // exists.
            if (!TryExportTyped(result, out var verified, out var reason, false) || verified == null || MarketplaceItemsCodec.Write(verified) != MarketplaceItemsCodec.Write(frozen)) throw new System.InvalidOperationException("The detached native reconstruction did not preserve its exact typed properties: " + reason);
            return result;
        }
        /// <summary>
        /// Records are normalised through the codec before hashing, so equal records share one
        /// cached preview.
        /// </summary>
        internal static MarketplaceItemsSummary Summary(MarketplaceItemsItem item)
        {
            var frozen = MarketplaceItemsCodec.Read(MarketplaceItemsCodec.Write(item));
            if (frozen.Schema == 2)
            {
                var hash = MarketplaceItemsCodec.Hash(MarketplaceItemsCodec.Write(frozen));
                if (_typedPreviews.TryGetValue(hash, out var cached)) return cached;
                TypedAdmission(frozen);
                // On a cache miss the record is admitted first, and its row is looked up by prefab
                // name.
                return TypedSummary(frozen, _typedRows[frozen.Prefab]);
            }
            // Records other than schema 2 pass Admission and get fixed display, type and family
            // text, with common rarity when none is set.
            Admission(frozen); return new MarketplaceItemsSummary(frozen.Prefab, "Iron sword", "arming_swords", "gear", frozen.Rarity ?? "common", frozen.Quality, frozen.Gear?.ItemLevel ?? 0, frozen.Stack, frozen.Gear?.Affixes.Length ?? 0);
        }
        /// <summary>
        /// A row's fixed rarity wins over the item's rarity; level falls back from gear item level
        /// to unique level to 0, and the affix count from gear affixes to legacy affixes to 0.
        /// </summary>
        private static MarketplaceItemsSummary TypedSummary(MarketplaceItemsItem item, JObject row) => new MarketplaceItemsSummary(item.Prefab, (string)row["displayName"], (string)row["itemType"], (string)row["family"], (string)row["fixedRarity"] ?? item.Rarity ?? "common", item.Quality, item.Gear?.ItemLevel ?? item.State?.UniqueLevel ?? 0, item.Stack, item.Gear?.Affixes.Length ?? item.State?.LegacyAffixes?.Length ?? 0);

        /// <summary>
        /// Reads a public instance field declared on the target's type from its refs object,
        /// yielding null when no such field exists.
        /// </summary>
        private static object ReadReflectedField(string name, ref MarketplaceItems.ReflectedTable target) { return target.type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)?.GetValue(target.refs); }
        /// <summary>
        /// Requires a float array of exactly the given length with every entry finite and within 0
        /// to 1,000,000,000; in curve mode entries after the first must also be positive, so [0, 1,
        /// 2] passes and [1, 0] fails.
        /// </summary>
        internal static bool ValidFloatTable(object value, int length, bool curve = false) { if (!(value is float[] values) || values.Length != length) return false; for (var i = 0; i < values.Length; ++i) { if (!float.IsFinite(values[i]) || values[i] < 0f || values[i] > 1_000_000_000f || (curve && i > 0 && values[i] <= 0f)) return false; } return true; }
        /// <summary>
        /// Builds a zero-valued modifier row for the given stat, with the subjects stored as their
        /// integer values.
        /// </summary>
        internal static JObject EmptyBaseModifier(string source, Stat stat, params Subject[] subjects) { return new JObject { ["source"] = source, ["stat"] = (int)stat, ["form"] = 0, ["sourceStat"] = 0, ["perBits"] = F(0f), ["from"] = 0, ["subjects"] = new JArray(subjects.Select(s => (int)s)) }; }
        /// <summary>
        /// Walks OneOf alternatives recursively and throws beyond depth 6 or after 256 visited
        /// lines across the whole walk; |= visits every alternative so each is validated, and a
        /// leaf throws unless its affix is found.
        /// </summary>
        internal static bool UniqueLineReady(PassiveTree.Loot.UniqueItems.Line line, int depth, ref int budget) { if (line == null || depth > 6 || ++budget > 256) throw MarketplaceItemsCodec.Bad(); if (line.OneOf.Count > 0) { var ready = false; foreach (var candidate in line.OneOf) ready |= UniqueLineReady(candidate, depth + 1, ref budget); return ready; } if (LootAffixes.Find(line.Affix) == null) throw MarketplaceItemsCodec.Bad(); return true; }
    }
}
