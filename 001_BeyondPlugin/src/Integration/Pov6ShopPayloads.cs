/*
 * Keeps a per-purchase JSON evidence file for shop supply orders in the character's
 * commerce-supplies folder and moves it through the states started, frozen, mutating and done, so
 * rolled items are fixed on disk before any inventory change and are not rolled again. Prepare
 * writes the started record, rolls the items and freezes their serialized blobs; Mutating records
 * a delivery proof holding the inventory before delivery; Deliver adds the items; VerifyDelivered
 * and VerifiedCompletion compare the live inventory and coins against that proof; NativeDone marks
 * the record done. Each transition goes through Write, which checks that the state on disk is the
 * expected previous one and keeps the replaced file as a .<state>.bak backup. Once a record is
 * done and superseded, NextCompletedRetirement walks the folder one file per call, using static
 * enumerator state tied to one player, and offers records whose backups exactly rebuild the chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration
{
    internal static class Pov6ShopPayloads
    {
        /// <summary>
        /// Every file a record can leave behind: the primary, the in-progress temp write, and one
        /// backup per state that Write replaces; Exists and RejectLinks check all of them.
        /// </summary>
        private static readonly string[] Suffixes = { "", ".tmp", ".started.bak", ".frozen.bak", ".mutating.bak" };
        /// <summary>
        /// Custom-data key on the player that holds the marker returned by VerifyDelivered;
        /// VerifiedCompletion and SupplySuperseded look it up by operation id.
        /// </summary>
        internal static string VerifiedKey(string id) { return "mellarel.beyond.shopSupplyVerified." + id; }
        private static string PathFor(Player player, CommerceOperation op)
        {
            Guid ignored;
            // The id must be a 32-hex-digit GUID (format N) and the operation must belong to this
            // player, which also keeps the id from putting path separators into the file name.
            if (!Guid.TryParseExact(op.id, "N", out ignored) || op.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)) throw new InvalidDataException("Shop supply evidence owner/transaction differs.");
            return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "commerce-supplies", op.id + ".json");
        }
        /// <summary>
        /// True if any stage of the record exists, including a leftover .tmp or backup, so an
        /// interrupted purchase still counts as having evidence.
        /// </summary>
        internal static bool Exists(Player player, CommerceOperation op) { var p = PathFor(player, op); RejectLinks(p); return Suffixes.Any(s => File.Exists(p + s)); }
        internal static JObject Read(Player player, CommerceOperation op)
        {
            string path = PathFor(player, op);
            RejectLinks(path);
            // A leftover temp file means a Write stopped between writing and renaming; reading is
            // refused so the purchase is neither replayed nor rerolled.
            if (File.Exists(path + ".tmp")) throw new InvalidDataException("Interrupted shop supply write retained; no replay or reroll.");
            if (!File.Exists(path)) throw new InvalidDataException("Shop supply primary is missing; original evidence retained.");
            // The size is checked before loading and again on the loaded bytes, since the file can
            // change between the two; both use the same 128 KiB bound as Write.
            if (new FileInfo(path).Length > 131072L) throw new InvalidDataException("Shop supply evidence exceeds its bound.");
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length > 131072) throw new InvalidDataException("Shop supply evidence exceeds its bound.");
            // Decoding throws on invalid UTF-8; the reader caps nesting at 20, keeps date-like
            // strings as text, rejects duplicate keys and anything after the root object, and the
            // result must still pass policy validation for this operation.
            using (var sr = new StringReader(new UTF8Encoding(false, true).GetString(bytes)))
            using (var reader = new JsonTextReader(sr) { MaxDepth = 20, DateParseHandling = DateParseHandling.None })
            { var document = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); if (reader.Read()) throw new InvalidDataException("Trailing shop supply evidence; original retained."); Pov6ShopPayloadPolicy.Validate(document, op); return document; }
        }
        /// <summary>
        /// Exists runs first, so a purchase with no evidence yields false instead of the
        /// missing-primary exception from Read.
        /// </summary>
        internal static bool CanResume(Player player, CommerceOperation op) { return Exists(player, op) && Pov6ShopPayloadPolicy.CanResume(Read(player, op), op, false, false); }
        /// <summary>
        /// Unlike CanResume, this reads directly, so a missing or interrupted record throws.
        /// </summary>
        internal static bool Blocks(Player player, CommerceOperation op, bool nativeDone) { return Pov6ShopPayloadPolicy.Blocks(Read(player, op), op, nativeDone); }
        internal static LootDrops.Context Context(Player player, CommerceOperation op, int balanceStockRevision = 0)
        {
            // Builds the loot context used to roll shop items: the event id is tied to the
            // operation, the position is the trader hub centre, and balanceStockRevision 1 selects
            // the current floor biome while any other value selects the legacy one.
            return new LootDrops.Context { Source = "boss", EventId = "shop:" + op.id, Creature = "BeyondShop", Gate = player, Pos = SharedTraderHubSpace.Center, Biome = balanceStockRevision == 1 ? FloorCatalog.Biome(op.floor) : FloorCatalog.LegacyBiome(op.floor), Level = Pov6ShopPayloadPolicy.Level(op, balanceStockRevision), Stars = 0, Boss = false, Quantity = 1f, Rarity = 0f, Corrupted = false, NoGear = false, Monolith = false };
        }
        internal static string Unavailable(Player player, CommerceOperation op, int balanceStockRevision = 0)
        {
            // Unsupported operations get a specific message only for more than 10 enchantment
            // scrolls, matching the 10-item cap in Deliver; supported ones defer to the reward
            // rules.
            if (!Pov6ShopPayloadPolicy.Supported(op)) return op.product == "PT_EnchantScroll" && op.quantity > 10 ? L.Text("Buy at most 10 enchantment scrolls in one purchase.") : L.Text("This supply packet is unsupported.");
            return Pov6SupplyRewards.Unavailable(Context(player, op, balanceStockRevision), op.product, true);
        }
        internal static bool RoomBeforePreparation(Player player, CommerceOperation op, int balanceStockRevision = 0)
        {
            // Runs before any evidence exists, so room is judged from the plain prefab template
            // rather than from rolled items.
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(op.product); ItemDrop.ItemData template = prefab?.GetComponent<ItemDrop>()?.m_itemData;
            if (prefab == null || template?.m_shared == null || template.m_shared.m_maxStackSize < 1) return false;
            // Separate-item products need one slot per unit; others need the quantity divided by
            // the max stack, rounded up: 45 units at max stack 20 give (45 + 19) / 20 = 3 slots.
            // The long arithmetic keeps quantity + stack - 1 from overflowing int.
            int payloads = Pov6ShopPayloadPolicy.SeparateItems(op)
                ? op.quantity
                : (int)((op.quantity + (long)template.m_shared.m_maxStackSize - 1L) / template.m_shared.m_maxStackSize);
            // More than 20 slots is refused, the same bound Deliver uses for stacks.
            if (payloads > 20 || ((Humanoid)player).GetInventory().GetEmptySlots() < payloads) return false;
            // The probe carries the stack, world level, gem rank and origin the real item would
            // get, so CanAddItem judges stacking against what is already in the inventory.
            var probe = template.Clone(); probe.m_dropPrefab = prefab; probe.m_stack = 1; probe.m_worldLevel = unchecked((byte)Game.m_worldLevel);
            if (GemItems.IsUncut(op.product)) probe.m_quality = GemItems.RankForLevel(Pov6ShopPayloadPolicy.Level(op, balanceStockRevision));
            // The origin stamp is applied with m_cheated saved and restored so stamping cannot
            // change that flag; Prepare does the same for real items.
            bool cheated = probe.m_cheated; BeyondItemOrigin.Created(probe, "shop", op.id); probe.m_cheated = cheated;
            return ((Humanoid)player).GetInventory().CanAddItem(probe, op.quantity);
        }
        internal static List<ItemDrop.ItemData> Prepare(Player player, CommerceOperation op, int balanceStockRevision = 0)
        {
            // The started record is written with no previous state, which fails if any evidence
            // for this id already exists, so items are rolled at most once per operation.
            JObject started = Pov6ShopPayloadPolicy.Started(op, balanceStockRevision); Write(player, op, started, null);
            var context = Context(player, op, balanceStockRevision);
            // The seed is the first four bytes of a fresh GUID, so rolls are not repeatable; only
            // the frozen blobs keep the result.
            var rng = new System.Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0));
            string[] blobs = new string[Pov6ShopPayloadPolicy.PayloadCount(op)];
            for (int i = 0; i < blobs.Length; i++) { var item = Pov6SupplyRewards.Create(context, op.product, rng); bool cheated = item.m_cheated; BeyondItemOrigin.Created(item, "shop", op.id); item.m_cheated = cheated; blobs[i] = ProphecyRewards.Save(item); }
            // The frozen record replaces started only if started is still on disk, and the
            // returned items are restored from that file rather than taken from the in-memory
            // rolls, so callers get exactly what is durable.
            Write(player, op, Pov6ShopPayloadPolicy.Freeze(started, op, blobs), "started"); return FrozenItems(player, op);
        }
        internal static List<ItemDrop.ItemData> FrozenItems(Player player, CommerceOperation op)
        {
            // Started, mutating and done records are refused, so items can be taken for delivery
            // only between freezing and the start of delivery.
            var document = Read(player, op); if ((string)document["state"] != "frozen") throw new InvalidDataException("Only exact frozen, unmutated shop supplies may resume.");
            return RestoreItems(document, op);
        }
        private static List<ItemDrop.ItemData> RestoreItems(JObject document, CommerceOperation op)
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (string blob in ((JArray)document["payloads"]).Values<string>().Select(v => v))
            {
                var item = ProphecyRewards.Restore(blob);
                // Each restored blob must be a single unit of the bought product whose origin
                // entry equals the one derived from shop, operation id and product; any mismatch
                // throws rather than dropping or substituting the item.
                if (item.m_dropPrefab.name != op.product || item.m_stack != 1 || item.m_customData == null || !item.m_customData.TryGetValue("mellarel.beyond.origin.v1", out var origin) || origin != ItemOrigin.Create("shop", op.id, op.product)) throw new InvalidDataException("Frozen shop supply identity/origin differs; no item may be replaced.");
                items.Add(item);
            }
            return items;
        }
        internal static bool RoomForFrozen(Player player, CommerceOperation op, IReadOnlyList<ItemDrop.ItemData> items)
        {
            // The item count must match what the policy freezes for this operation, and the slot
            // count uses the first item's max stack, as in RoomBeforePreparation.
            if (items.Count != Pov6ShopPayloadPolicy.PayloadCount(op) || items.Any(item => item.m_shared.m_maxStackSize < 1)) return false;
            long slots = Pov6ShopPayloadPolicy.SeparateItems(op) ? op.quantity : (op.quantity + (long)items[0].m_shared.m_maxStackSize - 1L) / items[0].m_shared.m_maxStackSize;
            // For separate items each one is checked for a single unit; for a packet the one item
            // is checked for the whole quantity.
            return slots <= 20L && ((Humanoid)player).GetInventory().GetEmptySlots() >= slots && items.All(item => ((Humanoid)player).GetInventory().CanAddItem(item, Pov6ShopPayloadPolicy.SeparateItems(op) ? 1 : op.quantity));
        }
        internal static void AssertNoPriorDelivery(Player player, CommerceOperation op)
        {
            // An inventory item already carrying this operation's origin means at least part of
            // the delivery has happened, so delivering again would duplicate it.
            string origin = ItemOrigin.Create("shop", op.id, op.product);
            if (((Humanoid)player).GetInventory().GetAllItems().Any(item => item.m_customData != null && item.m_customData.TryGetValue("mellarel.beyond.origin.v1", out var value) && value == origin)) throw new InvalidDataException("Prepared supplies already have native inventory evidence; no duplicate delivery is authorized.");
        }
        internal static void Deliver(Player player, CommerceOperation op, IReadOnlyList<ItemDrop.ItemData> items)
        {
            var inventory = ((Humanoid)player).GetInventory();
            if (Pov6ShopPayloadPolicy.SeparateItems(op))
            {
                // Scrolls arrive as one frozen item per unit, at most 10; clones are added so the
                // frozen list itself is left unchanged.
                if (items.Count != op.quantity || items.Count > 10) throw new InvalidDataException("Prepared scroll count differs.");
                // If an add fails midway, items already added stay in the inventory, and the
                // mutating record remains for readback.
                foreach (var item in items) { if (!inventory.AddItem(item.Clone())) throw new InvalidOperationException("Prepared scroll delivery failed; mutating evidence retained."); }
            }
            else
            {
                if (items.Count != 1 || items[0].m_shared.m_maxStackSize < 1) throw new InvalidDataException("Prepared supply packet differs.");
                int remaining = op.quantity;
                // The packet is split into full stacks plus a remainder, at most 20 stacks: 45
                // units at max stack 20 become 20, 20 and 5.
                for (int created = 0; created < 20 && remaining > 0; created++)
                {
                    // The count is taken before AddItem, so the tally does not depend on the
                    // clone's state after the inventory receives it.
                    var delivery = items[0].Clone(); delivery.m_stack = Math.Min(remaining, delivery.m_shared.m_maxStackSize); int delivered = delivery.m_stack;
                    if (!inventory.AddItem(delivery)) throw new InvalidOperationException("Prepared supply delivery failed; mutating evidence retained.");
                    remaining -= delivered;
                }
                // Reached only when the quantity needs more than 20 stacks.
                if (remaining != 0) throw new InvalidOperationException("Prepared supply packet exceeds bounded delivery; evidence retained.");
            }
        }
        /// <summary>
        /// Maps each item signature to the units delivery should add: one per separate item, or the
        /// full quantity for the single packet; checked arithmetic throws on overflow.
        /// </summary>
        private static Dictionary<string, long> Expected(CommerceOperation op, IReadOnlyList<ItemDrop.ItemData> items)
        {
            var expected = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var item in items) { string signature = ItemSignature(item); expected.TryGetValue(signature, out long value); expected[signature] = checked(value + (Pov6ShopPayloadPolicy.SeparateItems(op) ? 1 : op.quantity)); }
            return expected;
        }
        /// <summary>
        /// Totals the stack sizes of every inventory item of the bought product by signature, for
        /// comparison with the delivery proof before and after delivery.
        /// </summary>
        private static Dictionary<string, long> Snapshot(Player player, CommerceOperation op)
        {
            var snapshot = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var item in ((Humanoid)player).GetInventory().GetAllItems())
            {
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != op.product) continue;
                // A zero or negative stack would corrupt the totals, so the snapshot fails
                // instead.
                if (item.m_stack <= 0) throw new InvalidDataException("Shop product inventory contains an invalid stack; original retained.");
                string signature = ItemSignature(item); snapshot.TryGetValue(signature, out long value);
                snapshot[signature] = checked(value + item.m_stack);
            }
            return snapshot;
        }
        internal static string VerifyDelivered(Player player, CommerceOperation op, IReadOnlyList<ItemDrop.ItemData> items)
        {
            // Succeeds only in the mutating state, when the proof's recorded delta equals what
            // these items should add and the current inventory totals and coin balance match what
            // the proof expects after delivery; the proof's marker is then returned for storing
            // under VerifiedKey.
            var document = Read(player, op); if ((string)document["state"] == "mutating") { var expectedProof = document["deliveryProof"] as JObject; if (expectedProof != null && Pov6ShopDeliveryProof.MatchesDelta(expectedProof, Expected(op, items)) && Pov6ShopDeliveryProof.MatchesAfter(expectedProof, op, Snapshot(player, op), PovAdapter.Coins(player))) return Pov6ShopDeliveryProof.Marker(expectedProof); }
            throw new InvalidOperationException("Native prepared supply quantity/properties failed readback; pending evidence retained without replay.");
        }
        internal static int VerifiedCompletion(Player player, CommerceOperation op, CharacterAccount account, bool sameFailedCheckpoint)
        {
            // Returns 0 when no marker was stored, when the record is not mutating, or when the
            // proof no longer matches; the expected delta is rebuilt from the stored blobs, not
            // from items passed in by a caller.
            if (!player.m_customData.TryGetValue(VerifiedKey(op.id), out string marker)) return 0;
            var document = Read(player, op);
            if ((string)document["state"] != "mutating") return 0;
            var proof = document["deliveryProof"] as JObject;
            if (proof == null || marker != Pov6ShopDeliveryProof.Marker(proof)
                || !Pov6ShopDeliveryProof.MatchesDelta(proof, Expected(op, RestoreItems(document, op)))
                || !Pov6ShopDeliveryProof.MatchesAfter(proof, op, Snapshot(player, op), PovAdapter.Coins(player)))
                return 0;
            // Any nonzero phase comes from the proof's accounting against the character account
            // and the save checkpoint state.
            return Pov6ShopDeliveryProof.AccountPhase(proof, op, account, CharacterSave.Checkpointed, sameFailedCheckpoint);
        }
        private static string ItemSignature(ItemDrop.ItemData item)
        {
            // Whether the item stacks, and whether it is identified and not born corrupted, become
            // part of the signature alongside prefab name, quality, variant, world level, cheated
            // flag and custom data; a missing prefab becomes an empty name.
            bool stackable = item.m_shared.m_maxStackSize > 1;
            bool gematriaCandidate = stackable && !Identify.Unidentified(item) && !ItemCorruption.BornCorrupted(item);
            return Pov6ShopDeliveryProof.Signature(item.m_dropPrefab?.name ?? "", item.m_quality, item.m_variant, item.m_worldLevel, item.m_cheated, stackable, gematriaCandidate, item.m_customData);
        }
        internal static void Mutating(Player player, CommerceOperation op, IReadOnlyList<ItemDrop.ItemData> items)
        {
            var document = Read(player, op);
            var expected = Expected(op, RestoreItems(document, op));
            // The items about to be delivered must sum to the same signatures as the frozen blobs,
            // so a changed item cannot be delivered under the old evidence.
            if (!Pov6ShopDeliveryProof.Equal(expected, Expected(op, items))) throw new InvalidDataException("Prepared shop supply properties changed before delivery; frozen evidence retained.");
            // The proof captures inventory totals and coins before any item is added, along with
            // the save epoch and the record digest, and the later after-delivery checks compare
            // against it.
            var proof = Pov6ShopDeliveryProof.Create(op, (string)document["digest"], CharacterSave.Get(player).epoch, Snapshot(player, op), expected, PovAdapter.Coins(player));
            // Moving to mutating requires the record to still be frozen and leaves the frozen
            // record as .frozen.bak.
            Write(player, op, Pov6ShopPayloadPolicy.BeginDelivery(document, op, proof), "frozen");
        }
        internal static void NativeDone(Player player, CommerceOperation op)
        { if (!Exists(player, op)) return; var doc = Read(player, op); if ((string)doc["state"] == "done") return; Write(player, op, Pov6ShopPayloadPolicy.Advance(doc, op, "done"), "mutating"); }
        private static void Write(Player player, CommerceOperation op, JObject document, string previous)
        {
            // Order of steps: validate, compare the state on disk with the expected previous one,
            // write a temp file, then rename it into place.
            Pov6ShopPayloadPolicy.Validate(document, op);
            string path = PathFor(player, op); RejectLinks(path);
            // A null previous means a first write, refused if any file for this record exists;
            // otherwise the primary must currently be in the previous state.
            if (previous == null) { if (Exists(player, op)) throw new InvalidDataException("Existing shop supply evidence cannot be overwritten or rerolled."); }
            else if ((string)Read(player, op)["state"] != previous) throw new InvalidDataException("Shop supply state changed before its durable transition.");
            byte[] bytes = Encoding.UTF8.GetBytes(document.ToString(Formatting.None));
            if (bytes.Length > 131072) throw new InvalidDataException("Shop supply evidence exceeds its bound.");
            string tmp = path + ".tmp", backup = path + "." + previous + ".bak";
            // An existing temp file, or an existing backup for this transition, means an earlier
            // attempt stopped partway, so nothing is overwritten.
            if (File.Exists(tmp) || previous != null && File.Exists(backup)) throw new IOException("Interrupted/conflicting shop supply evidence retained; no overwrite is permitted.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // CreateNew fails if the temp file appeared meanwhile, and Flush(true) pushes the
            // bytes to disk before the rename.
            using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
            // The first write just moves the temp file into place; later writes swap it in with
            // File.Replace, keeping the old primary as .<previous>.bak, which builds the chain of
            // backups CompletedSupply checks.
            if (previous == null) File.Move(tmp, path); else File.Replace(tmp, path, backup);
            // Reading the primary back byte for byte confirms the rename left the new content in
            // place.
            if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new IOException("Shop supply durable payload verification failed.");
        }
        /// <summary>
        /// Applies the path guard to every possible file of the record, not only the primary.
        /// </summary>
        private static void RejectLinks(string path) { foreach (string suffix in Suffixes) StoragePathGuard.RejectLinks(path + suffix); }

        internal static CommerceOperation CompletedVerification(Player player, string markerKey)
        {
            // Only keys built by VerifiedKey are considered; others return null.
            if (!markerKey.StartsWith("mellarel.beyond.shopSupplyVerified.", StringComparison.Ordinal)) return null;
            string id = markerKey.Substring("mellarel.beyond.shopSupplyVerified.".Length);
            var op = CompletedSupply(player, id, out var document, out _); var proof = op != null ? document["deliveryProof"] as JObject : null;
            // The operation is returned only for a completed record whose proof marker equals the
            // marker stored under that key.
            return proof != null && player.m_customData.TryGetValue(markerKey, out var marker) && marker == Pov6ShopDeliveryProof.Marker(proof) ? op : null;
        }
        private static CommerceOperation CompletedSupply(Player player, string id, out JObject document, out string[] files)
        {
            // Out values start empty so every early null return leaves them defined; the id must
            // be a format-N GUID before it forms a path.
            document = new JObject(); files = Array.Empty<string>(); if (!Guid.TryParseExact(id, "N", out _)) return null;
            string root = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "commerce-supplies", id + ".json");
            files = new[] { root, root + ".started.bak", root + ".frozen.bak", root + ".mutating.bak" };
            // A done record must have the primary and all three backups, each without leftover
            // sidecar files.
            if (files.Any(file => !File.Exists(file) || !CompletedRecordRetirementFiles.NoSidecars(file))) return null;
            document = CompletedDocument(root);
            var op = document["operation"]?.ToObject<CommerceOperation>();
            // The operation stored in the record must have the same id, belong to this player and
            // be supported.
            if (op == null || op.id != id || op.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture) || !Pov6ShopPayloadPolicy.Supported(op)) return null;
            Pov6ShopPayloadPolicy.Validate(document, op);
            var deliveryProof = document["deliveryProof"] as JObject;
            if ((string)document["state"] != "done" || deliveryProof == null) return null;
            // Each stage is rebuilt from the policy using the stored payloads and proof, and each
            // backup must equal its stage exactly, with the primary equal to the mutating stage
            // advanced to done.
            JObject started = Pov6ShopPayloadPolicy.Started(op, 0);
            var frozen = Pov6ShopPayloadPolicy.Freeze(started, op, document["payloads"].Values<string>().Select(value => value).ToArray());
            var mutating = Pov6ShopPayloadPolicy.BeginDelivery(frozen, op, deliveryProof);
            return !JToken.DeepEquals(CompletedDocument(files[1]), started)
                || !JToken.DeepEquals(CompletedDocument(files[2]), frozen)
                || !JToken.DeepEquals(CompletedDocument(files[3]), mutating)
                || !JToken.DeepEquals(document, Pov6ShopPayloadPolicy.Advance(mutating, op, "done"))
                ? null : op;
        }
        private static JObject CompletedDocument(string path)
        {
            // Same strict loading as Read, but without its temp-file check, state checks or policy
            // validation, so it can also load backups and the commerce intent file.
            CompletedRecordRetirementFiles.Guard(path);
            if (new FileInfo(path).Length > 131072L) throw new InvalidDataException("Completed supply evidence exceeds its bound; retained.");
            using (var source = File.OpenText(path))
            using (var reader = new JsonTextReader(source) { MaxDepth = 20, DateParseHandling = DateParseHandling.None })
            { var document = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); if (reader.Read()) throw new InvalidDataException("Trailing completed supply evidence retained."); return document; }
        }

        /// <summary>
        /// Enumeration state for NextCompletedRetirement: the open file enumerator, the player id
        /// it belongs to, and the finance head value seen when the pass started.
        /// </summary>
        private static IEnumerator<string> _completedSupplies;
        private static long _completedSupplyOwner;
        private static string _completedSupplyHead;

        internal static void DismissalCheckpointed(Player player)
        { if (_completedSupplyOwner != player.GetPlayerID()) return; _completedSupplies?.Dispose(); _completedSupplies = null; _completedSupplyOwner = 0; _completedSupplyHead = null; }

        internal static CompletedRecordRetirementFiles.Candidate NextCompletedRetirement(Player player)
        {
            player.m_customData.TryGetValue("mellarel.beyond.finance.v2", out string head);
            // A new pass starts when the player differs, or when the previous pass finished and
            // the finance head has changed; after a finished pass with an unchanged head, no new
            // pass starts.
            if (_completedSupplyOwner != player.GetPlayerID() || (_completedSupplies == null && _completedSupplyHead != head))
            {
                _completedSupplies?.Dispose();
                _completedSupplies = null; _completedSupplyOwner = player.GetPlayerID(); _completedSupplyHead = head;
                string directory = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "commerce-supplies");
                // Without a finance head or a supplies folder there is nothing to enumerate, and
                // calls return null until the player or head changes.
                if (head != null && Directory.Exists(directory)) _completedSupplies = Directory.EnumerateFiles(directory, "*.json").GetEnumerator();
            }
            if (_completedSupplies == null) return null;
            // Each call examines one file; when the pass ends the enumerator is dropped but the
            // head is kept, which blocks a restart until the head changes.
            if (!_completedSupplies.MoveNext()) { _completedSupplies.Dispose(); _completedSupplies = null; return null; }
            string id = Path.GetFileNameWithoutExtension(_completedSupplies.Current);
            var op = CompletedSupply(player, id, out _, out string[] files);
            // Null is also returned for files that are not complete, valid or superseded, so a
            // caller cannot tell a skipped file from the end of the pass.
            return op != null && SupplySuperseded(player, op) ? new CompletedRecordRetirementFiles.Candidate("supply", id, JObject.FromObject(op), files, null) : null;
        }
        private static bool SupplySuperseded(Player player, CommerceOperation op)
        {
            // A record stays if the save is not checkpointed, if a verified marker or receipt for
            // it remains on the player, or if the finance checkpoint does not mark the commerce as
            // superseded.
            if (!CharacterSave.Checkpointed || player.m_customData.ContainsKey(VerifiedKey(op.id)) || player.m_customData.ContainsKey(CommerceOwner.ReceiptKey(op.id)) || !FinancialCompletionCheckpoint.CommerceSuperseded(player, op)) return false;
            string path = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "commerce-intent.json");
            // The commerce intent file and its backup, where present, must each name a different
            // string id; a missing or non-string id keeps the record.
            foreach (string candidate in new[] { path, path + ".bak" }) if (File.Exists(candidate)) { var doc = CompletedDocument(candidate); var id = doc["id"]; if (id == null || id.Type != JTokenType.String || (string)doc["id"] == op.id) return false; }
            return !File.Exists(path + ".tmp");
        }
        internal static bool AuthorizeCompletedRetirement(Player player, CompletedRecordRetirementFiles.Candidate candidate)
        {
            // Every check is repeated against current state, since the save and player data may
            // have changed after NextCompletedRetirement offered the candidate.
            var op = candidate.Fence.ToObject<CommerceOperation>();
            if (candidate.Kind != "supply" || op == null || !Pov6ShopPayloadPolicy.Supported(op) || op.id != candidate.Id || op.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture) || !SupplySuperseded(player, op)) return false;
            string path = PathFor(player, op);
            string[] expected = { path, path + ".started.bak", path + ".frozen.bak", path + ".mutating.bak" };
            // The candidate must name exactly the primary and the three backup paths, each free of
            // sidecars.
            return expected.All(CompletedRecordRetirementFiles.NoSidecars) && CompletedRecordRetirementFiles.ExactPaths(candidate, expected);
        }
    }
}
