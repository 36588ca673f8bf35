/*
 * Copies one item exactly, using up one supported rune, and keeps a written record on disk so that
 * an interrupted copy can be detected and is never repeated. Use packs the target and the rune at
 * the moment they are selected, then runs ApplyExact either at once or later through
 * ServerCharacterOperations.Defer. ApplyExact checks everything again, writes active.json with
 * hashes of the inventory, original, copy and rune, adds the copy and removes one rune. It then
 * checks the whole inventory and stores the proof as a receipt in the player's custom data. Once
 * the save is durable, RetireExact deletes the file, but only when the receipt covers its proof.
 * Blocked caches its verdict per player and receipt string, and a set of static fields tracks the
 * copy that is running and the one not yet proven.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Splatform;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class MirrorTransaction
    {
        /// <summary>
        /// Key for the serialized proof in m_customData; Blocked also compares the raw string
        /// stored here to tell whether its cached verdict is stale.
        /// </summary>
        internal const string ReceiptKey = "mellarel.beyond.mirroring.completed.v1";
        /// <summary>
        /// 6 &lt;&lt; 20 is 6,291,456 bytes; Read uses it to cap the evidence file and Write uses
        /// it to cap the serialized bytes.
        /// </summary>
        private const int MaximumFileBytes = 6 << 20;
        /// <summary>
        /// True only while ApplyExact is changing the inventory and cleared in its finally block;
        /// Blocked returns true while it is set.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Player whose intent file was written but whose copy is not yet confirmed durable; the
        /// catch block never clears it, so after a failure that happens after the promise, Blocked
        /// stays true until DismissalCheckpointed clears it.
        /// </summary>
        private static Player _unprovenOwner;
        private static string _unprovenOperation = "";
        /// <summary>
        /// Cache used by Blocked: the owner, the receipt string at the time of the check (null when
        /// absent), and the verdict.
        /// </summary>
        private static Player _checkedOwner;
        private static string _checkedReceipt;
        private static bool _checkedBlocked;
        /// <summary>
        /// Type names are never emitted or honoured, metadata properties are ignored, any unknown
        /// JSON member makes deserialization throw, and nesting is limited to 12.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Error, MaxDepth = 12
        };

        /// <summary>
        /// Shape of active.json: the four strings and a proof holding each string's hash, which
        /// Read recomputes and checks.
        /// </summary>
        private sealed class Intent
        {
            public Beyond.Core.MirrorOperationProof proof = new Beyond.Core.MirrorOperationProof();
            public string inventory = "", original = "", copy = "", rune = "";
        }

        internal static bool Busy { get { return _active; } }
        /// <summary>
        /// Drops the unproven marker only when it belongs to this player, but always clears the
        /// Blocked cache so that the next check runs RetireExact again.
        /// </summary>
        internal static void DismissalCheckpointed(Player player)
        {
            if (ReferenceEquals(_unprovenOwner, player)) { _unprovenOwner = null; _unprovenOperation = ""; }
            _checkedOwner = null;
            _checkedReceipt = null;
        }
        private static string PathFor(Player player) { return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "mirroring", "active.json"); }
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes with BitConverter's dashes removed, so the
        /// result is always 64 characters.
        /// </summary>
        private static string Hash(string value)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Base64 of the inventory's native save; a 3 &lt;&lt; 20 byte package grows to about 4 MiB
        /// of base64, which matches Read's 4 &lt;&lt; 20 character limit on the inventory.
        /// </summary>
        private static string InventoryProof(Inventory inventory)
        {
            ZPackage package = new ZPackage(); inventory.Save(package);
            if (package.Size() > 3 << 20) throw new InvalidDataException(L.Text("Your inventory is too large for a safe mirror checkpoint."));
            return package.GetBase64();
        }
        /// <summary>
        /// Matches by reference, so an equal but separate ItemData does not count as owned.
        /// </summary>
        private static bool Owns(Inventory inventory, ItemDrop.ItemData item) { return inventory.GetAllItems().Any(value => ReferenceEquals(value, item)); }
        /// <summary>
        /// Refuses reparse points and files over 6 MiB before reading, then requires a valid proof
        /// for this character, non-empty strings of at most 131,072 characters each, and every
        /// recomputed hash equal to its proof field; any edit to the file therefore throws.
        /// </summary>
        private static Intent Read(string path, long character)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > MaximumFileBytes)
                throw new InvalidDataException(L.Text("Mirror recovery evidence is unsupported; the original was retained."));
            Intent intent = JsonConvert.DeserializeObject<Intent>(File.ReadAllText(path), JsonSettings);
            if (intent?.proof == null || !intent.proof.Valid || intent.proof.character != character || intent.inventory == null || intent.inventory.Length > 4 << 20 ||
                string.IsNullOrEmpty(intent.original) || string.IsNullOrEmpty(intent.copy) || string.IsNullOrEmpty(intent.rune) || intent.original.Length > 128 << 10 || intent.copy.Length > 128 << 10 || intent.rune.Length > 128 << 10 ||
                Hash(intent.inventory) != intent.proof.before || Hash(intent.original) != intent.proof.original || Hash(intent.copy) != intent.proof.result ||
                Hash(intent.rune) != intent.proof.rune)
                throw new InvalidDataException(L.Text("An unfinished mirror operation needs recovery. Its evidence was retained."));
            return intent;
        }
        /// <summary>
        /// Returns true for a missing player or id 0, while a copy is running, or while this player
        /// has an unproven copy; otherwise it reuses the cached verdict or asks RetireExact.
        /// </summary>
        internal static bool Blocked(Player player)
        {
            if (player == null || player.GetPlayerID() == 0) return true;
            if (_active || ReferenceEquals(_unprovenOwner, player)) return true;
            string receipt;
            player.m_customData.TryGetValue(ReceiptKey, out receipt);
            if (ReferenceEquals(_checkedOwner, player) && _checkedReceipt == receipt)
                return _checkedBlocked;
            // Blocked means evidence is still waiting and could not be retired.
            bool blocked = !RetireExact(player);
            // Caches only once the server side is ready or has local authority, so a verdict taken
            // earlier is worked out again on the next call.
            if (ServerCharacterOperations.LocalAuthority(player) || ServerCharacterOperations.Ready(player))
            {
                _checkedOwner = player;
                _checkedReceipt = receipt;
                _checkedBlocked = blocked;
            }
            return blocked;
        }
        /// <summary>
        /// Returns true when nothing is pending, or when the pending intent matched the receipt and
        /// was deleted; any exception is logged and gives false, which keeps the file.
        /// </summary>
        private static bool RetireExact(Player player)
        {
            try
            {
                string path = PathFor(player);
                Beyond.Core.MirrorOperationProof receipt = null;
                string text;
                if (player.m_customData.TryGetValue(ReceiptKey, out text))
                {
                    // A receipt over 1024 characters is refused without being parsed.
                    if (text.Length > 1024) return false;
                    receipt = JsonConvert.DeserializeObject<Beyond.Core.MirrorOperationProof>(text, JsonSettings);
                    if (receipt == null || !receipt.Valid || receipt.character != player.GetPlayerID()) return false;
                }
                // A leftover .tmp or .bak file marks an unfinished write, which is never retired
                // automatically.
                if (File.Exists(path + ".tmp") || File.Exists(path + ".bak")) return false;
                // With no intent file there is nothing to recover, even when no receipt exists.
                if (!File.Exists(path)) return true;
                if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player) &&
                    !ServerCharacterOperations.LocalCheckpointed(player)) return false;
                Intent intent = Read(path, player.GetPlayerID());
                // An intent without a covering receipt means the result was never recorded, so the
                // evidence stays.
                if (receipt == null || !receipt.Covers(intent.proof)) return false;
                File.Delete(path);
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("Beyond mirror recovery retained: " + exception.GetBaseException().Message);
                return false;
            }
        }
        /// <summary>
        /// Refuses while any evidence exists, then writes a .tmp file and flushes it to disk before
        /// renaming it, so active.json appears only with its full content.
        /// </summary>
        private static void Write(string path, Intent intent)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path) || File.Exists(path + ".tmp") || File.Exists(path + ".bak"))
                throw new IOException(L.Text("Existing mirror evidence needs recovery before another copy."));
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(intent, JsonSettings));
            if (bytes.Length > MaximumFileBytes) throw new InvalidDataException(L.Text("Mirror evidence exceeds its safe bound."));
            // CreateNew throws if the .tmp file appeared after the existence check.
            using (FileStream stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            File.Move(path + ".tmp", path);
        }
        /// <summary>
        /// The packed forms taken here are compared again inside ApplyExact, so a change between
        /// selection and deferred execution aborts the copy.
        /// </summary>
        internal static void Use(Player player, Inventory inventory, ItemDrop.ItemData rune, ItemDrop.ItemData target)
        {
            if (MarketplaceLedger.Mutating) return;
            string selected = MirrorItemFactory.Pack(target), selectedRune = MirrorItemFactory.Pack(rune);
            // When Defer accepts the operation, the callback runs ApplyExact later and the direct
            // call is skipped.
            if (ServerCharacterOperations.Defer(player, "mirror-item", () => ApplyExact(player, inventory, rune, target, selected, selectedRune))) return;
            ApplyExact(player, inventory, rune, target, selected, selectedRune);
        }
        private static void Tell(Player player, string message)
        {
            player.Message(MessageHud.MessageType.Center, L.Resolve(message));
        }
        private static void ApplyExact(Player player, Inventory inventory, ItemDrop.ItemData rune, ItemDrop.ItemData target, string selected, string selectedRune)
        {
            if (MarketplaceLedger.Mutating) return;
            // Becomes true right after the intent file is written, and decides which message the
            // catch block shows.
            bool promised = false;
            try
            {
                // Requires the live local player, alive and able to save, with its own inventory,
                // a separate supported rune of stack at least 1, and both items still owned and
                // unchanged since they were selected.
                if (!ReferenceEquals(player, Player.m_localPlayer) || player.IsDead() || !BankCharacterCheckpoint.CanSave(player) || !ReferenceEquals(inventory, player.GetInventory()) ||
                    ReferenceEquals(rune, target) || !MirrorRune.IsSupported(rune) || rune.m_stack < 1 || !Owns(inventory, rune) || !Owns(inventory, target) ||
                    MirrorItemFactory.Pack(target) != selected || MirrorItemFactory.Pack(rune) != selectedRune)
                    throw new InvalidOperationException(L.Text("The selected item or rune changed. Select it again."));
                if (Blocked(player)) throw new InvalidOperationException(L.Text("An earlier mirror operation needs recovery. No copy was repeated."));
                // Every other Beyond transaction must be idle and unblocked, so that no two pieces
                // of inventory evidence overlap.
                if (!CharacterSave.Checkpointed || AtlasCharacterSave.CheckpointRequired || AtlasRespecIntent.Blocked(player) ||
                    BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player) || ProphecyService.InventoryBlocked(player) ||
                    RecreationTransaction.Blocked(player) || PrivateRunicChest.Busy || PrivateRunicChest.Blocked(player) || PrivateBeyondAnvil.Busy || PrivateBeyondAnvil.Blocked(player) ||
                    Pov6IslandTransactions.InFlight || Pov6IslandTransactions.Blocked(player))
                    throw new InvalidOperationException(L.Text("Finish the pending Beyond item or coin action before mirroring."));
                string reason;
                if (!MirrorItemFactory.CanMirror(target, out reason)) throw new InvalidOperationException(reason);
                if (PrivateRunicChest.Shown != null || PrivateBeyondAnvil.Shown != null) throw new InvalidOperationException(L.Text("Close the workshop or chest before mirroring an item."));
                // The copy is created before the intent so that its packed form can be hashed into
                // the proof.
                ItemDrop.ItemData copy = MirrorItemFactory.Create(target);
                if (!inventory.CanAddItem(copy, 1)) throw new InvalidOperationException(L.Text("Make room for the copy in your inventory."));
                Intent intent = new Intent { inventory = InventoryProof(inventory), original = selected, copy = MirrorItemFactory.Pack(copy), rune = selectedRune };
                intent.proof = new Beyond.Core.MirrorOperationProof
                {
                    character = player.GetPlayerID(), id = Guid.NewGuid().ToString("N"), before = Hash(intent.inventory),
                    original = Hash(intent.original), result = Hash(intent.copy), rune = Hash(intent.rune)
                };
                string path = PathFor(player);
                // Snapshots taken before any change, used afterwards to check the exact result.
                int itemCount = inventory.GetAllItems().Count, runeStack = rune.m_stack;
                // Expected state of the rune after using one: with a stack of 3 the remainder is
                // packed with stack 2, and with a stack of 1 it is "" and the rune must be gone.
                ItemDrop.ItemData runeRemainder = rune.Clone(); runeRemainder.m_stack = runeStack - 1;
                string runeRemainderPacked = runeStack > 1 ? MirrorItemFactory.Pack(runeRemainder) : "";
                // Adds up every supported rune stack, not just the one selected, so the total must
                // fall by exactly one.
                long totalRunes = inventory.GetAllItems().Where(MirrorRune.IsSupported).Sum(item => (long)item.m_stack);
                (ItemDrop.ItemData Item, string Packed)[] saved = inventory.GetAllItems().Where(item => !ReferenceEquals(item, rune)).Select(item => (item, MirrorItemFactory.Pack(item))).ToArray();
                // The cache is cleared so that Blocked cannot return a verdict taken before this
                // copy.
                _active = true; _checkedOwner = null; _checkedReceipt = null;
                // The unproven marker makes Blocked refuse this player until the durable callback
                // or DismissalCheckpointed clears it.
                Write(path, intent); promised = true; _unprovenOwner = player; _unprovenOperation = intent.proof.id;
                if (!inventory.AddItem(copy) || !Owns(inventory, copy) || copy.m_equipped || !MirrorItemFactory.SameProperties(target, copy))
                    throw new InvalidOperationException(L.Text("The native inventory changed the copy. Its actual result was retained."));
                if (!inventory.RemoveItem(rune, 1))
                    throw new InvalidOperationException(L.Text("Mirror rune consumption did not complete."));
                // Example: with 10 items and a rune stack of 1, the count must stay 10 (copy
                // added, rune removed); with a stack of 3 it must reach 11 and the rune must match
                // the packed remainder. Every other item must also be unchanged.
                if (!Owns(inventory, target) || MirrorItemFactory.Pack(target) != selected || !Owns(inventory, copy) ||
                    !MirrorItemFactory.SameProperties(target, copy) || copy.m_equipped ||
                    saved.Any(value => (!Owns(inventory, value.Item) || MirrorItemFactory.Pack(value.Item) != value.Packed)) ||
                    inventory.GetAllItems().Where(MirrorRune.IsSupported).Sum(item => (long)item.m_stack) != totalRunes - 1 ||
                    inventory.GetAllItems().Count != itemCount + (runeStack == 1 ? 0 : 1) ||
                    (runeStack == 1 ? Owns(inventory, rune) : (!Owns(inventory, rune) || MirrorItemFactory.Pack(rune) != runeRemainderPacked)))
                    throw new InvalidOperationException(L.Text("Inventory callbacks changed the promised mirror result. No action was repeated."));
                // The receipt is written only after all checks pass; its presence is what later
                // lets RetireExact delete the intent.
                player.m_customData[ReceiptKey] = JsonConvert.SerializeObject(intent.proof, JsonSettings);
                BankCharacterCheckpoint.Save(player);
                ServerCharacterOperations.AfterDurable(() =>
                {
                    // Skips the callback if a different operation has replaced the marker in the
                    // meantime.
                    if (!ReferenceEquals(_unprovenOwner, player) || _unprovenOperation != intent.proof.id) return;
                    _unprovenOwner = null; _unprovenOperation = ""; RetireExact(player);
                    Tell(player, L.Text("Item copied exactly. Both items can be mirrored again."));
                    try { PassiveTree.Runes.CurrencyUsed(); PassiveTree.UI.ItemTooltip.RefreshCurrent(); }
                    catch (Exception exception) { UnityEngine.Debug.LogWarning("Beyond mirror presentation: " + exception.GetBaseException().Message); }
                });
            }
            catch (Exception exception)
            {
                // Before the promise the exception message is shown; after it, the evidence file
                // remains and mirroring stays blocked until it is recovered.
                Tell(player, promised ? L.Text("Mirroring needs recovery. The actual items and rune evidence were kept.") : exception.GetBaseException().Message);
                UnityEngine.Debug.LogWarning("Beyond Rune of Mirroring: " + exception);
            }
            finally { _active = false; }
        }
    }
}
