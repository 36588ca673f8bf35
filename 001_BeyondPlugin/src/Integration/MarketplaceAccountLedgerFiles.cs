/*
 * Persists one marketplace account operation for a character as up to four small UTF-8 files in a
 * shared subfolder: an intent, a ticket binding, a native result receipt and a completion record.
 * The normal order is Begin (intent), then Bind (binding, which needs that exact intent and no
 * result), then Result (receipt, which needs the matching intent and binding), then one of the
 * Retire overloads, which deletes result, binding and intent. Completion and RetireCompletion
 * manage the completion file on their own. Most mutating steps refuse to act while the subfolder
 * holds an unexpected entry, and each path is re-checked before it is touched. Every write goes
 * through WriteExact, so repeating identical content is a no-op and differing content throws.
 */
using System.IO;
using System.Text;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Atomic bounded evidence for exact native character coin proofs.
    /// </summary>
    internal static class MarketplaceAccountLedgerFiles
    {
        /// <summary>
        /// All four ledger files live in one subfolder of the character folder; HasUnknownEvidence
        /// depends on this by taking the directory of IntentPath as the folder to scan.
        /// </summary>
        internal static string IntentPath(string characterFolder) => Path.Combine(characterFolder, "m2", "a");
        internal static string BindingPath(string characterFolder) => Path.Combine(characterFolder, "m2", "b");
        internal static string ResultPath(string characterFolder) => Path.Combine(characterFolder, "m2", "r");
        internal static string CompletionPath(string characterFolder) => Path.Combine(characterFolder, "m2", "c");

        /// <summary>
        /// Runs both path validations and is called again before every existence test, read, write,
        /// move or delete, so each filesystem access re-checks the exact path it uses rather than
        /// relying on an earlier check.
        /// </summary>
        private static void Check(string path)
        {
            RecoveryFilePaths.Validate(path);
            StoragePathGuard.RejectLinks(path);
        }

        /// <summary>
        /// Returns true when the subfolder holds anything the ledger does not own: a fifth entry, a
        /// name other than the four file paths, or a directory at one of those paths. A missing
        /// subfolder means no evidence and returns false.
        /// </summary>
        internal static bool HasUnknownEvidence(string characterFolder)
        {
            string folder = Path.GetDirectoryName(IntentPath(characterFolder));
            Check(folder);
            if (!Directory.Exists(folder))
            {
                return false;
            }
            int count = 0;
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
            {
                // The counter trips on the fifth entry, so at most four entries can pass. The name
                // test is an exact string comparison, which works because
                // EnumerateFileSystemEntries returns paths built from the same folder string that
                // Path.Combine used.
                if (++count > 4 || entry != IntentPath(characterFolder) && entry != BindingPath(characterFolder) &&
                    entry != ResultPath(characterFolder) && entry != CompletionPath(characterFolder))
                {
                    return true;
                }
                Check(entry);
                // A directory that carries one of the four ledger names cannot be read as
                // evidence, so it is reported as unknown.
                if (Directory.Exists(entry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the file is absent. A present file is read with the size bound and
        /// strict UTF-8 and then decoded by the codec, and any read or decode failure propagates to
        /// the caller.
        /// </summary>
        internal static MarketplaceAccountIntent ReadIntent(string folder)
        {
            string path = IntentPath(folder);
            Check(path);
            return File.Exists(path) ? MarketplaceAccountLedgerCodec.ReadIntent(Read(path)) : null;
        }

        internal static MarketplaceAccountBinding ReadBinding(string folder)
        {
            string path = BindingPath(folder);
            Check(path);
            return File.Exists(path) ? MarketplaceAccountLedgerCodec.ReadBinding(Read(path)) : null;
        }

        internal static MarketplaceAccountReceipt ReadResult(string folder)
        {
            string path = ResultPath(folder);
            Check(path);
            return File.Exists(path) ? MarketplaceAccountLedgerCodec.ReadReceipt(Read(path)) : null;
        }

        internal static MarketplaceAccountCompletion ReadCompletion(string folder)
        {
            string path = CompletionPath(folder);
            Check(path);
            return File.Exists(path) ? MarketplaceAccountCompletion.Read(Read(path)) : null;
        }

        /// <summary>
        /// Writes only when the folder holds no unknown entries and the completion pairs with the
        /// given native receipt. Because WriteExact is used, calling this again with an identical
        /// completion succeeds without rewriting the file.
        /// </summary>
        internal static void Completion(string folder, MarketplaceAccountCompletion completion, MarketplaceAccountReceipt native)
        {
            if (HasUnknownEvidence(folder) || !completion.Pairs(native))
            {
                throw new InvalidDataException("Account completion needs its exact saved native proof.");
            }
            WriteExact(CompletionPath(folder), completion.Encode());
        }

        internal static void RetireCompletion(string folder, MarketplaceAccountCompletion completion, string savedNative)
        {
            string path = CompletionPath(folder);
            // A missing completion file makes ReadCompletion return null, so the comparison is not
            // true and the call throws. Retiring therefore requires the stored completion to equal
            // the given one and to be covered by savedNative.
            if (HasUnknownEvidence(folder) || (ReadCompletion(folder)?.Same(completion) != true ||
                                               !completion.CoveredBy(savedNative)))
            {
                throw new InvalidDataException("Account completion has not been covered by a durable native replay witness.");
            }
            Check(path);
            File.Delete(path);
        }

        /// <summary>
        /// A retry is allowed: an existing intent that encodes identically passes, and WriteExact
        /// leaves the file as it is.
        /// </summary>
        internal static void Begin(string folder, MarketplaceAccountIntent intent)
        {
            if (HasUnknownEvidence(folder))
            {
                throw new IOException("Unknown account marketplace evidence is retained.");
            }
            MarketplaceAccountIntent old = ReadIntent(folder);
            // Because && binds tighter than ||, this rejects a differing stored intent, or any
            // stored binding, or any stored result, regardless of the intent check.
            if (old != null && !old.Matches(intent) || ReadBinding(folder) != null || ReadResult(folder) != null)
            {
                throw new IOException("Unresolved account marketplace evidence is retained.");
            }
            WriteExact(IntentPath(folder), MarketplaceAccountLedgerCodec.Encode(intent));
        }

        /// <summary>
        /// The binding must carry the intent's operation id and begin sequence, the same intent
        /// must already be stored, and no result may exist yet. An identical stored binding passes
        /// through WriteExact, while a different one makes it throw an IOException.
        /// </summary>
        internal static void Bind(string folder, MarketplaceAccountIntent intent, MarketplaceAccountBinding binding)
        {
            if (HasUnknownEvidence(folder) || ReadIntent(folder)?.Matches(intent) != true ||
                binding.OperationId != intent.OperationId || binding.Sequence != intent.BeginSequence ||
                ReadResult(folder) != null)
            {
                throw new InvalidDataException("Account ticket binding needs its exact unused local preparation.");
            }
            WriteExact(BindingPath(folder), MarketplaceAccountLedgerCodec.Encode(binding));
        }

        /// <summary>
        /// Accepts only a receipt that has a proof but is neither acknowledged nor retired, and
        /// only when the stored intent and binding both match the receipt's own.
        /// </summary>
        internal static void Result(string folder, MarketplaceAccountReceipt receipt)
        {
            if (HasUnknownEvidence(folder) || receipt.Proof == null || receipt.ServiceAcknowledged ||
                receipt.Retired || ReadIntent(folder)?.Matches(receipt.Intent) != true ||
                ReadBinding(folder)?.Matches(receipt.Binding) != true)
            {
                throw new InvalidDataException("Account native result needs its exact intent and bound ticket.");
            }
            WriteExact(ResultPath(folder), MarketplaceAccountLedgerCodec.Encode(receipt));
        }

        /// <summary>
        /// The receipt must be terminal: retired, acknowledged, and carrying a proof and a binding.
        /// Stored files may already be gone, which lets an interrupted retirement be repeated. Any
        /// file that still exists must agree with the receipt, and a stored result must still be
        /// unacknowledged and carry the same checkpoint hash.
        /// </summary>
        internal static void Retire(string folder, MarketplaceAccountReceipt receipt)
        {
            if (!receipt.Retired || !receipt.ServiceAcknowledged || receipt.Proof == null || receipt.Binding == null ||
                HasUnknownEvidence(folder))
            {
                throw new InvalidDataException("Account evidence retirement needs its durable terminal receipt.");
            }
            MarketplaceAccountIntent intent = ReadIntent(folder);
            MarketplaceAccountBinding binding = ReadBinding(folder);
            MarketplaceAccountReceipt result = ReadResult(folder);
            if (intent != null && !intent.Matches(receipt.Intent) || binding != null && !binding.Matches(receipt.Binding) ||
                result != null && (result.ServiceAcknowledged || result.Retired ||
                                   !result.Intent.Matches(receipt.Intent) ||
                                   result.Binding?.Matches(receipt.Binding) != true ||
                                   result.Proof?.CheckpointHash != receipt.Proof.CheckpointHash))
            {
                throw new InvalidDataException("Account evidence retirement disagrees; exact originals are retained.");
            }
            // Files are deleted in the reverse of their write order. An interruption part way
            // through therefore leaves intent and binding, or the intent alone, which is the same
            // shape as an earlier stage of the sequence.
            foreach (string path in new[] { ResultPath(folder), BindingPath(folder), IntentPath(folder) })
            {
                Check(path);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Same retirement as the receipt overload, but each surviving file is compared against the
        /// compact fence's hashes and fields instead of a full receipt.
        /// </summary>
        internal static void Retire(string folder, MarketplaceAccountFence fence)
        {
            if (HasUnknownEvidence(folder))
            {
                throw new InvalidDataException("Unknown account evidence is retained beside its compact fence.");
            }
            MarketplaceAccountIntent intent = ReadIntent(folder);
            MarketplaceAccountBinding binding = ReadBinding(folder);
            MarketplaceAccountReceipt result = ReadResult(folder);
            if (intent != null && !fence.Matches(intent) || binding != null && !fence.Matches(binding) ||
                result != null && (result.ServiceAcknowledged || result.Retired || !fence.Matches(result)))
            {
                throw new InvalidDataException("Account compact retirement disagrees; exact originals are retained.");
            }
            foreach (string path in new[] { ResultPath(folder), BindingPath(folder), IntentPath(folder) })
            {
                Check(path);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        internal static void RetireRejected(string folder, MarketplaceAccountRejectedFence fence)
        {
            // A rejected preparation may only ever have reached the intent stage, so any stored
            // binding or result makes it throw before anything is deleted.
            if (HasUnknownEvidence(folder) || ReadBinding(folder) != null || ReadResult(folder) != null)
            {
                throw new InvalidDataException("Rejected account preparation has bound or ambiguous evidence; originals retained.");
            }
            MarketplaceAccountIntent intent = ReadIntent(folder);
            if (intent != null)
            {
                // The stored intent must hash to the fence's intent hash and lie above the fence's
                // floor. When no intent is stored, the paths are still checked but nothing is
                // deleted.
                if (!fence.Matches(intent) || !MarketplaceAccountReplay.Allows(fence.Floor, intent))
                {
                    throw new InvalidDataException("Rejected account preparation disagrees with its saved fence or settled actor floor.");
                }
            }
            string path = IntentPath(folder);
            Check(path);
            if (intent != null)
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Reads the whole file under a read-sharing lock and decodes it as strict UTF-8. Invalid
        /// byte sequences throw instead of being replaced.
        /// </summary>
        private static string Read(string path)
        {
            Check(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size check runs before the buffer is allocated, so files shorter than 2
                // bytes or larger than the bound are rejected without being read.
                if (stream.Length < 2L || stream.Length > 196608L)
                {
                    throw new InvalidDataException("Account evidence exceeds its bound.");
                }
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than requested, so reading loops until the
                // buffer is full. A zero-byte read before then means the file shrank.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    offset += read;
                }
                // After exactly Length bytes have been read, any further byte means the file grew
                // while it was being read.
                if (stream.ReadByte() != -1)
                {
                    throw new InvalidDataException("Account evidence changed while reading.");
                }
                return new UTF8Encoding(false, true).GetString(bytes);
            }
        }

        /// <summary>
        /// Publishes raw atomically. An existing target is compared instead of overwritten.
        /// Otherwise the bytes go to a temporary sibling, are flushed to disk and moved into place,
        /// and the result is read back and compared with raw.
        /// </summary>
        private static void WriteExact(string path, string raw)
        {
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(raw);
            // Uses the same bounds as Read, so anything written can always be read back.
            if (bytes.Length < 2 || bytes.Length > 196608)
            {
                throw new InvalidDataException("Account evidence exceeds its bound.");
            }
            Check(path);
            string folder = Path.GetDirectoryName(path);
            Check(folder);
            string temporary = RecoveryFilePaths.TemporarySibling(path);
            Check(temporary);
            // Makes every publish idempotent: identical content returns early, and any difference
            // throws while keeping the stored file.
            if (File.Exists(path))
            {
                if (Read(path) != raw)
                {
                    throw new IOException("Conflicting account evidence is retained.");
                }
                return;
            }
            Directory.CreateDirectory(folder);
            Check(folder);
            // CreateNew throws if the temporary file already exists, so a leftover from an
            // interrupted write stops the call instead of being silently overwritten. Flush(true)
            // pushes the bytes to disk before the move makes them visible.
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            Check(path);
            Check(temporary);
            // File.Move does not overwrite, so a target created after the earlier existence test
            // makes the move throw rather than replacing it.
            File.Move(temporary, path);
            if (Read(path) != raw)
            {
                throw new IOException("Account evidence publication failed verification; originals are retained.");
            }
        }
    }
}
