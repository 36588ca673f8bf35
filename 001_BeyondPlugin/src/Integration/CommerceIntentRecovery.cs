/*
 * Decides whether a character's waiting bank-credit intent can be treated as already completed,
 * and keeps the evidence for that decision as JSON files in the character's data directory.
 * Remember writes a completion record when a credit finishes. Resolved checks the live intent file
 * and then, in order, a cached proof, the saved proof file, that completion record and the world's
 * host state journal. When the evidence passes CompletedCreditRecovery.Proven, it persists a new
 * proof. Each evidence file is written through a .tmp file and replaced with a .bak kept, so a
 * leftover .tmp or a .bak without its main file raises an exception instead of being used.
 */
using System;
using System.Globalization;
using System.IO;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class CommerceIntentRecovery
    {
        /// <summary>
        /// Type names and metadata properties such as $type are ignored, so JSON can only fill the
        /// declared fields, and conversion fails beyond 24 levels of nesting.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 24
        };

        /// <summary>
        /// Cache keyed by player and exact intent text; Resolved clears the proof and the probe
        /// timer whenever either one changes.
        /// </summary>
        private static Player _owner;
        private static string _raw = "";
        private static Proof _proof;
        /// <summary>
        /// Unscaled time before which Resolved skips disk probing; each probe sets it three seconds
        /// ahead.
        /// </summary>
        private static float _probeAfter;

        /// <summary>
        /// Saved proof: the exact intent JSON text, the confirmed host operation, the newer
        /// checkpoint operation and a copy of four account values.
        /// </summary>
        private sealed class Proof
        {
            public int schema = 1;
            public string intent = "";
            public CommerceOperation confirmed = new CommerceOperation();
            public CommerceOperation newer = new CommerceOperation();
            public CharacterAccount account = new CharacterAccount();
        }

        private sealed class Completion
        {
            public int schema = 1;
            public string intent = "";
            public CommerceOperation completed = new CommerceOperation();
        }

        /// <summary>
        /// Loads a file as one JSON object and throws on a reparse point, a size over maximum
        /// bytes, a duplicate property name, depth over 64 or content after the object.
        /// DateParseHandling.None keeps date-like strings as plain strings.
        /// </summary>
        private static JObject Read(string path, int maximum)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(path).Length > maximum)
            {
                throw new InvalidDataException("Credit recovery evidence is linked or oversized; original retained.");
            }
            using (var text = new StringReader(File.ReadAllText(path)))
            using (var reader = new JsonTextReader(text) { MaxDepth = 64, DateParseHandling = DateParseHandling.None })
            {
                var value = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                // JObject.Load stops at the root object's end, so any further token counts as
                // trailing data.
                if (reader.Read()) throw new InvalidDataException("Trailing credit recovery evidence; original retained.");
                return value;
            }
        }

        /// <summary>
        /// A JSON null literal deserializes to null, and that is turned into an exception instead
        /// of being returned.
        /// </summary>
        private static CommerceOperation Operation(string raw)
        {
            return JsonConvert.DeserializeObject<CommerceOperation>(raw, Settings) ??
                throw new InvalidDataException("Missing credit recovery operation; original retained.");
        }

        private static Proof ReadProof(string path)
        {
            JObject value = Read(path, 65536);
            var proof = value.ToObject<Proof>(JsonSerializer.Create(Settings));
            // Exactly five properties are required, so an extra or missing key fails. The stored
            // intent text is parsed again and the whole set is rechecked with Proven.
            if (value.Count != 5 || proof == null || proof.schema != 1 ||
                !CompletedCreditRecovery.Proven(Operation(proof.intent), proof.confirmed,
                    proof.newer, proof.account, true))
            {
                throw new InvalidDataException("Invalid credit recovery proof retained.");
            }
            return proof;
        }

        /// <summary>
        /// A proof applies only to byte-identical intent text. Retained then compares its stored
        /// values with the current newer operation, the account and the checkpoint flag.
        /// </summary>
        private static bool Covers(Proof proof, string raw, CommerceOperation intent,
            CommerceOperation newer, CharacterAccount account)
        {
            return proof.intent == raw && CompletedCreditRecovery.Retained(intent,
                proof.confirmed, proof.newer, proof.account, newer, account,
                CharacterSave.Checkpointed);
        }

        private static Completion ReadCompletion(string path)
        {
            JObject value = Read(path, 65536);
            var record = value.ToObject<Completion>(JsonSerializer.Create(Settings));
            // Exactly three properties are required. The completed operation must be valid,
            // "done", confirmed and must match the intent reparsed from the stored text.
            if (value.Count != 3 || record == null || record.schema != 1 ||
                record.intent.Length > 16384 ||
                !CompletedCreditRecovery.Eligible(Operation(record.intent)) ||
                !record.completed.Valid || record.completed.state != "done" ||
                !record.completed.confirmed || !record.completed.Matches(Operation(record.intent)))
            {
                throw new InvalidDataException("Invalid completed-credit evidence retained.");
            }
            return record;
        }

        /// <summary>
        /// Caps the payload at 65536 UTF-8 bytes, the same limit the readers use. CreateNew makes
        /// an existing .tmp throw. Flush(true) pushes the bytes to disk before the swap, and the
        /// readback must equal the serialized text.
        /// </summary>
        private static void Persist(string path, object record)
        {
            string text = JsonConvert.SerializeObject(record, Formatting.None, Settings);
            byte[] encoded = System.Text.Encoding.UTF8.GetBytes(text);
            if (encoded.Length > 65536)
                throw new InvalidDataException("Credit recovery proof exceeds its bound.");
            using (var stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                stream.Write(encoded, 0, encoded.Length);
                stream.Flush(true);
            }
            // File.Replace keeps the previous file as .bak, which is why a .bak without its main
            // file is treated as an interrupted write.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
            else File.Move(path + ".tmp", path);
            if (File.ReadAllText(path) != text)
                throw new IOException("Credit recovery proof readback differs; originals retained.");
        }

        /// <summary>
        /// Records that a credit intent completed. It returns quietly unless the operation is a
        /// confirmed "done" match for an eligible intent. It throws if the intent on disk is no
        /// longer a matching "waiting" one.
        /// </summary>
        internal static void Remember(Player player, CommerceOperation intent, CommerceOperation completed)
        {
            if (!CompletedCreditRecovery.Eligible(intent) || !completed.Valid ||
                completed.state != "done" || !completed.confirmed || !completed.Matches(intent)) return;
            string directory = BeyondDataPaths.Character(player.GetPlayerID());
            string raw = File.ReadAllText(Path.Combine(directory, "commerce-intent.json"));
            var latest = Operation(raw);
            if (raw.Length > 16384 || latest.state != "waiting" || !latest.Matches(intent))
                throw new InvalidDataException("Completed credit intent changed; original retained.");
            string path = Path.Combine(directory, "commerce-completed-credit.json");
            if (File.Exists(path + ".tmp") || (!File.Exists(path) && File.Exists(path + ".bak")))
                throw new InvalidDataException("Interrupted completed-credit evidence retained.");
            // The backup is read only to validate it; an invalid .bak throws and blocks the write.
            if (File.Exists(path + ".bak")) ReadCompletion(path + ".bak");
            if (File.Exists(path))
            {
                Completion existing = ReadCompletion(path);
                // The same intent text and a matching completion are already stored, so rewriting
                // is skipped.
                if (existing.intent == raw && existing.completed.Matches(completed)) return;
            }
            Persist(path, new Completion { intent = raw, completed = completed });
        }

        /// <summary>
        /// Returns true only when the waiting intent is proven completed. It returns false when
        /// evidence is missing, pending or throttled, and throws when the stored files conflict or
        /// are malformed.
        /// </summary>
        internal static bool Resolved(Player player, CommerceOperation intent)
        {
            if (!CompletedCreditRecovery.Eligible(intent) || !CharacterSave.Checkpointed ||
                intent.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)) return false;
            string directory = BeyondDataPaths.Character(player.GetPlayerID());
            string text = File.ReadAllText(Path.Combine(directory, "commerce-intent.json"));
            var latestIntent = Operation(text);
            if (text.Length > 16384 || !latestIntent.Valid || latestIntent.state != "waiting" ||
                !latestIntent.Matches(intent))
                throw new InvalidDataException("Credit intent changed during recovery; original retained.");
            // A different player or any change to the intent text invalidates the cached proof and
            // allows an immediate probe.
            if (_owner != player || _raw != text)
            {
                _owner = player;
                _raw = text;
                _proof = null;
                _probeAfter = 0f;
            }
            CharacterAccount account = CharacterSave.Get(player);
            CommerceOperation newer = FinancialCompletionCheckpoint.CurrentCommerce(player, intent.world);
            if (newer == null) return false;
            // A cached proof is rechecked on every call against the current checkpoint and
            // account, without touching disk.
            if (_proof != null) return Covers(_proof, text, intent, newer, account);
            // After a miss, disk checks run at most once every three seconds of unscaled time.
            if (Time.unscaledTime < _probeAfter) return false;
            _probeAfter = Time.unscaledTime + 3f;
            string proofPath = Path.Combine(directory, "commerce-intent-resolved.json");
            if (File.Exists(proofPath + ".tmp") || (!File.Exists(proofPath) && File.Exists(proofPath + ".bak")))
                throw new InvalidDataException("Interrupted credit recovery proof retained.");
            if (File.Exists(proofPath + ".bak")) ReadProof(proofPath + ".bak");
            if (File.Exists(proofPath))
            {
                Proof proof = ReadProof(proofPath);
                if (Covers(proof, text, intent, newer, account))
                {
                    _proof = proof;
                    return true;
                }
            }
            string hostPath = Path.Combine(BeyondDataPaths.World(intent.world), "state.json");
            CommerceOperation hostResult = null;
            string completionPath = Path.Combine(directory, "commerce-completed-credit.json");
            if (File.Exists(completionPath + ".tmp") || (!File.Exists(completionPath) && File.Exists(completionPath + ".bak")))
                throw new InvalidDataException("Interrupted completed-credit evidence retained.");
            if (File.Exists(completionPath + ".bak")) ReadCompletion(completionPath + ".bak");
            if (File.Exists(completionPath))
            {
                Completion completion = ReadCompletion(completionPath);
                // A matching completion record stands in for the host result, and the host journal
                // loop below then iterates nothing.
                if (completion.intent == text && completion.completed.Matches(intent))
                    hostResult = completion.completed;
            }
            // The journal is tried first and its .bak only when the journal yields no confirmed
            // result. A missing file is skipped.
            foreach (string path in hostResult != null ? Array.Empty<string>() : new[] { hostPath, hostPath + ".bak" })
            {
                if (!File.Exists(path)) continue;
                JObject host = Read(path, 16 * 1024 * 1024);
                int? schema = host.Value<int?>("schema");
                // Accepts schema versions 1 to 13 with a "commerce" array of at most 16384
                // entries.
                if (!schema.HasValue || schema.Value < 1 || schema.Value > 13 ||
                    !(host["commerce"] is JArray operations) || operations.Count > 16384)
                    throw new InvalidDataException("Unsupported host credit recovery journal retained.");
                foreach (JToken item in operations)
                {
                    // Entries that are not objects, or whose id differs, are skipped.
                    if (!(item is JObject raw) || raw.Value<string>("id") != intent.id) continue;
                    CommerceOperation candidate = raw.ToObject<CommerceOperation>(JsonSerializer.Create(Settings));
                    if (candidate == null || !candidate.Valid || !candidate.Matches(intent))
                        throw new InvalidDataException("Conflicting host credit recovery result retained.");
                    // Any matching entry that is not confirmed and "done" ends the check with
                    // false at once. With duplicate ids, the last confirmed entry wins.
                    if (candidate.state == "done" && candidate.confirmed) hostResult = candidate;
                    else return false;
                }
                if (hostResult != null) break;
            }
            // Even a confirmed host result must still satisfy Proven against the newer checkpoint
            // and account before anything is written.
            if (hostResult == null || !CompletedCreditRecovery.Proven(intent, hostResult, newer, account, true)) return false;
            // Only schema, epoch, balance and revision are copied from the account into the proof.
            var retained = new Proof
            {
                intent = text,
                confirmed = hostResult,
                newer = newer,
                account = new CharacterAccount { schema = account.schema, epoch = account.epoch,
                    balance = account.balance, revision = account.revision }
            };
            // The proof is written before it is cached, so a failed write throws and leaves the
            // cache empty.
            Persist(proofPath, retained);
            _proof = retained;
            BeyondPlugin.Instance?.LoggerForWorld("Automatically resolved stale completed bank-credit intent " +
                intent.id + " using exact confirmed host and newer native checkpoint proof. Original intent retained; no payment, inventory change or extra character save.");
            return true;
        }
    }
}
