/*
 * Keeps a crash-recoverable record of one marketplace operation per character as up to three files
 * in the character's "m" folder: an intent, a result and, for listings, item evidence. Begin
 * writes item evidence, which carries its own copy of the intent, before it writes the intent
 * file. Result then adds the receipt, and Retire or AbandonPrepared delete the files.
 * RecoverMissingIntent rebuilds the intent from item evidence when a stop fell between those two
 * writes. Every write goes through WriteExact, which only creates a file or confirms identical
 * content, so a repeated call is idempotent and conflicting evidence is never overwritten.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceLedgerFiles
    {
        /// <summary>
        /// Size cap for intent and result files; Read and WriteExact reject files that are empty or
        /// larger than this.
        /// </summary>
        private const int MaximumBytes = 16 * 1024;
        /// <summary>
        /// Item evidence holds a whole portable item payload plus its intent, so it gets a larger
        /// cap.
        /// </summary>
        private const int ItemEvidenceMaximumBytes = 96 * 1024;
        internal static string IntentPath(string characterFolder) => Path.Combine(characterFolder, "m", "a");
        internal static string ResultPath(string characterFolder) => Path.Combine(characterFolder, "m", "r");
        internal static string ItemPath(string characterFolder) => Path.Combine(characterFolder, "m", "i");
        internal static bool HasItem(string characterFolder) { var path = ItemPath(characterFolder); Check(path); return File.Exists(path); }
        internal static MarketplaceLedgerIntent ReadPendingItemIntent(string characterFolder)
        {
            // Returns null when the file is absent, and also for the older operation-only
            // envelope, which carries no intent.
            var path = ItemPath(characterFolder); Check(path); if (!File.Exists(path)) return null;
            ReadItemEvidence(path, out var intent, out _); return intent;
        }
        /// <summary>
        /// Runs before every file access, and WriteExact runs it again around directory creation
        /// and the move, so paths are re-validated rather than trusted from an earlier check.
        /// </summary>
        private static void Check(string path) { RecoveryFilePaths.Validate(path); StoragePathGuard.RejectLinks(path); }
        internal static bool HasUnknownEvidence(string characterFolder)
        {
            var directory = Path.GetDirectoryName(IntentPath(characterFolder)); Check(directory);
            if (!Directory.Exists(directory)) return false;
            // Any entry in the folder other than the three known names counts as unknown evidence,
            // and a missing folder counts as none; full paths are compared ordinally.
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) if (!string.Equals(entry, IntentPath(characterFolder), StringComparison.Ordinal) && !string.Equals(entry, ResultPath(characterFolder), StringComparison.Ordinal) && !string.Equals(entry, ItemPath(characterFolder), StringComparison.Ordinal)) return true;
            return false;
        }

        internal static MarketplaceLedgerIntent ReadIntent(string characterFolder) { var path = IntentPath(characterFolder); Check(path); return File.Exists(path) ? MarketplaceLedgerCodec.ReadIntent(Read(path)) : null; }
        internal static MarketplaceLedgerReceipt ReadResult(string characterFolder) { var path = ResultPath(characterFolder); Check(path); return File.Exists(path) ? MarketplaceLedgerCodec.ReadReceipt(Read(path)) : null; }

        internal static void Begin(string characterFolder, MarketplaceLedgerIntent intent, string itemJson = null)
        {
            var directory = Path.GetDirectoryName(IntentPath(characterFolder)); Check(directory);
            // Anything other than an intent or item file, including a result file, blocks a new
            // trade until the earlier one is reconciled or retired.
            if (Directory.Exists(directory)) foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) if (!string.Equals(entry, IntentPath(characterFolder), StringComparison.Ordinal) && !string.Equals(entry, ItemPath(characterFolder), StringComparison.Ordinal)) throw new IOException("Unresolved marketplace evidence is retained; reconcile this trade before creating another.");
            // An identical existing intent is allowed, so Begin can be repeated after a partial
            // run.
            var existing = ReadIntent(characterFolder); if (existing != null && !existing.Matches(intent)) throw new IOException("Conflicting marketplace intent; exact original retained.");
            if (ReadResult(characterFolder) != null) throw new IOException("Earlier marketplace result still needs reconciliation.");
            if (intent.Effect == MarketplaceNativeEffect.CreateListing)
            {
                if (itemJson == null) throw new InvalidDataException("A pending sale needs its exact portable authorization payload.");
                // The payload goes through the items codec before hashing, so the digest covers
                // the same normalized form that ReadItemEvidence later returns.
                var raw = MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(itemJson)); if (MarketplaceItemsCodec.Hash(raw) != intent.PayloadDigest) throw new InvalidDataException("Marketplace portable payload disagrees with its intent.");
                var path = ItemPath(characterFolder); Check(path);
                // Existing item evidence is accepted only if its normalized item is identical and
                // its operation is the same. It must also either embed a matching intent or, for
                // the older envelope, sit beside an intent file that already matches.
                if (File.Exists(path)) { var old = ReadItemEvidence(path, out var oldIntent, out var oldOperation); if (old != raw || oldOperation != intent.OperationId || (oldIntent != null && !oldIntent.Matches(intent)) || (oldIntent == null && ReadIntent(characterFolder)?.Matches(intent) != true)) throw new IOException("Conflicting marketplace item evidence; exact original retained."); }
                else WriteExact(path, new JObject { ["schema"] = 1, ["intent"] = MarketplaceLedgerCodec.Json(intent), ["item"] = JObject.Parse(raw) }.ToString(Formatting.None), ItemEvidenceMaximumBytes);
            }
            else { var path = ItemPath(characterFolder); Check(path); if (File.Exists(path)) throw new IOException("Unrelated pending marketplace item evidence retained."); }
            // The intent file is written last. If the process stops after the item write, the item
            // file still embeds the intent and RecoverMissingIntent can restore it.
            WriteExact(IntentPath(characterFolder), MarketplaceLedgerCodec.Encode(intent));
        }

        internal static string ReadItem(string characterFolder, MarketplaceLedgerIntent intent)
        {
            var path = ItemPath(characterFolder); Check(path);
            if (!File.Exists(path)) return null;
            var raw = ReadItemEvidence(path, out var existing, out var operation);
            // Older envelopes embed no intent, so they are accepted only when the intent file
            // matches, the effect is CreateListing and the normalized item hashes to
            // PayloadDigest.
            if (operation != intent.OperationId || (existing != null && !existing.Matches(intent)) || (existing == null && (ReadIntent(characterFolder)?.Matches(intent) != true || intent.Effect != MarketplaceNativeEffect.CreateListing || MarketplaceItemsCodec.Hash(raw) != intent.PayloadDigest))) throw new InvalidDataException("Pending marketplace item authority disagrees; original retained.");
            return raw;
        }
        internal static MarketplaceLedgerIntent RecoverMissingIntent(string characterFolder, MarketplaceLedgerScope scope, MarketplaceLedgerReceipt nativeHead)
        {
            var intentPath = IntentPath(characterFolder); Check(intentPath);
            // Recovery applies only to the single interrupted state where item evidence exists and
            // there is no intent, no result and no unknown entry.
            if (File.Exists(intentPath) || ReadResult(characterFolder) != null || HasUnknownEvidence(characterFolder)) throw new IOException("Marketplace publication has other evidence; exact originals retained.");
            var path = ItemPath(characterFolder); Check(path);
            if (!File.Exists(path)) return null;
            ReadItemEvidence(path, out var recovered, out _);
            // An older envelope carries no intent to recover, so null is returned.
            if (recovered == null) return null;
            // An acknowledged native head requires the recovered intent to share its scope, come
            // after its frontier and not repeat its operation id, so an already applied operation
            // is not published again. With a head frontier of 7, a recovered sequence of 8 passes
            // and 7 is rejected.
            if (!recovered.Scope.Matches(scope) || (nativeHead != null && (!nativeHead.Intent.Scope.Matches(scope) || !nativeHead.Acknowledged || recovered.Sequence <= nativeHead.Frontier || string.Equals(recovered.OperationId, nativeHead.Intent.OperationId, StringComparison.Ordinal)))) throw new InvalidDataException("Interrupted marketplace publication disagrees with the native authority; originals retained.");
            WriteExact(intentPath, MarketplaceLedgerCodec.Encode(recovered));
            return recovered;
        }
        private static string ReadItemEvidence(string path, out MarketplaceLedgerIntent intent, out string operation)
        {
            var raw = Read(path, ItemEvidenceMaximumBytes);
            MarketplaceItemsJsonSyntax.Check(raw, 12, 8192);
            // Date-like strings stay strings, so parsing does not rewrite the item text before it
            // is normalized and hashed.
            using (var reader = new JsonTextReader(new StringReader(raw)) { MaxDepth = 12, DateParseHandling = DateParseHandling.None })
            {
                // Duplicate keys raise an error and any token after the root object is rejected,
                // so the file has one unambiguous reading.
                var token = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); if (reader.Read() || !(token["item"] is JObject item)) throw new InvalidDataException("Pending marketplace item envelope is unsupported; original retained.");
                // Two shapes are accepted. The older one has exactly the item and a valid
                // operation id. The current one has schema 1, an embedded intent and the item, and
                // only a CreateListing intent may carry an item.
                if (token.Count == 2 && token["operation"]?.Type == JTokenType.String && MarketplaceLedgerCodec.Id(token.Value<string>("operation"))) { intent = null; operation = token.Value<string>("operation"); }
                else if (token.Count == 3 && token["schema"]?.Type == JTokenType.Integer && token["schema"].ToString() == "1" && token["intent"] is JObject intentToken) { intent = MarketplaceLedgerCodec.ReadIntent(intentToken.ToString(Formatting.None)); operation = intent.OperationId; if (intent.Effect != MarketplaceNativeEffect.CreateListing) throw new InvalidDataException("Pending marketplace item has no sale intent; original retained."); }
                else throw new InvalidDataException("Pending marketplace item envelope is unsupported; original retained.");

                // The returned text is the codec-normalized item, not the raw file content. For
                // the current shape its hash must equal the embedded intent's digest.
                var normalized = MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(item.ToString(Formatting.None))); if (intent != null && MarketplaceItemsCodec.Hash(normalized) != intent.PayloadDigest) throw new InvalidDataException("Pending marketplace item digest disagrees; original retained."); return normalized;
            }
        }
        /// <summary>
        /// A result is recorded only for an unacknowledged receipt that has a native proof and
        /// whose intent matches the intent file. WriteExact then refuses any different result
        /// already on disk.
        /// </summary>
        internal static void Result(string characterFolder, MarketplaceLedgerReceipt receipt) { if (receipt.Proof == null || receipt.Acknowledged || ReadIntent(characterFolder)?.Matches(receipt.Intent) != true) throw new InvalidDataException("Marketplace result has no exact pending intent; originals retained."); WriteExact(ResultPath(characterFolder), MarketplaceLedgerCodec.Encode(receipt)); }
        internal static void AbandonPrepared(string characterFolder, MarketplaceLedgerIntent intent)
        {
            if (ReadIntent(characterFolder)?.Matches(intent) != true || ReadResult(characterFolder) != null) throw new InvalidDataException("Only an exact unused marketplace preparation can be abandoned.");
            // ReadItem validates the item against the intent and throws on disagreement before
            // anything is deleted; the intent file is removed after the item.
            var intentPath = IntentPath(characterFolder); Check(intentPath); if (ReadItem(characterFolder, intent) != null) { var itemPath = ItemPath(characterFolder); Check(itemPath); File.Delete(itemPath); }
            File.Delete(intentPath);
        }
        internal static void Retire(string characterFolder, MarketplaceLedgerReceipt acknowledged)
        {
            if (!acknowledged.Acknowledged || acknowledged.Proof == null) throw new InvalidOperationException("Marketplace retirement needs its exact durable acknowledgement.");
            var intentPath = IntentPath(characterFolder); var resultPath = ResultPath(characterFolder);
            // ReadItem throws if the item evidence disagrees with the acknowledged intent, so all
            // three files are validated before the first delete.
            var intent = ReadIntent(characterFolder); var result = ReadResult(characterFolder); var item = ReadItem(characterFolder, acknowledged.Intent);
            // A stored result must still be unacknowledged and carry the same checkpoint hash and
            // intent as the acknowledgement being retired.
            if ((intent != null && !intent.Matches(acknowledged.Intent)) || (result != null && (result.Acknowledged || result.Proof?.CheckpointHash != acknowledged.Proof.CheckpointHash || !result.Intent.Matches(acknowledged.Intent)))) throw new InvalidDataException("Marketplace retirement evidence disagrees; all originals retained.");
            // The intent file is deleted last, so an interrupted retirement leaves the intent in
            // place and a repeated call can still match against it.
            if (result != null) { Check(resultPath); File.Delete(resultPath); }
            if (item != null) { var itemPath = ItemPath(characterFolder); Check(itemPath); File.Delete(itemPath); }
            if (intent != null) { Check(intentPath); File.Delete(intentPath); }
        }
        /// <summary>
        /// Length is checked from file metadata before opening and again on the open stream, and a
        /// final ReadByte must reach end-of-file, so a file that changes size while it is read is
        /// rejected. Decoding is strict UTF-8 and throws on invalid bytes.
        /// </summary>
        private static string Read(string path, int maximum = MaximumBytes) { Check(path); if (new FileInfo(path).Length < 1 || new FileInfo(path).Length > maximum) throw new InvalidDataException("Marketplace evidence exceeds its bound; original retained."); using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Marketplace evidence changed while reading."); var raw = new byte[(int)stream.Length]; for (int total = 0; total < raw.Length;) { var read = stream.Read(raw, total, raw.Length - total); if (read == 0) throw new EndOfStreamException(); total += read; } if (stream.ReadByte() != -1) throw new InvalidDataException("Marketplace evidence changed while reading."); return new UTF8Encoding(false, true).GetString(raw); } }
        private static void WriteExact(string path, string raw, int maximum = MaximumBytes)
        {
            // Strict encoding throws on invalid characters instead of writing replacement bytes.
            var bytes = new UTF8Encoding(false, true).GetBytes(raw); if (bytes.Length < 1 || bytes.Length > maximum) throw new InvalidDataException("Marketplace evidence exceeds its bound.");
            // An existing file with identical text counts as success, which makes repeated writes
            // idempotent; any other content is a conflict and is left untouched.
            Check(path); if (File.Exists(path)) { if (Read(path, maximum) == raw) return; throw new IOException("Conflicting marketplace evidence; exact original retained."); }
            var directory = Path.GetDirectoryName(path); Check(directory); Directory.CreateDirectory(directory); Check(directory);
            var temporary = RecoveryFilePaths.TemporarySibling(path);
            Check(temporary);
            // CreateNew fails if the temporary file already exists, and Flush(true) pushes the
            // bytes to disk before the rename.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // File.Move without overwrite fails if the target has appeared in the meantime. The
            // final re-read confirms the published text equals the intended text.
            Check(path); Check(temporary); File.Move(temporary, path); if (Read(path, maximum) != raw) throw new IOException("Marketplace publication failed exact verification; evidence retained.");
        }
    }
}
