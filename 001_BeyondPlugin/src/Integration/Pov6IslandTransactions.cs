/*
 * Validates and advances per-actor island completion checkpoints kept in a bounded JSON document,
 * and provides several pure checks used around island services. IslandCompletionState parses the
 * stored string strictly. It then tells whether a packet is new, an exact duplicate or already
 * superseded, and produces the next serialized document, which it re-reads before returning it.
 * IslandLayoutCompletion turns an intent into a SHA-256 digest record, and Matches recomputes that
 * record to compare against a given result. IslandRetirementEvidence, IslandServiceAvailability
 * and IslandServiceCensus each map plain inputs to a yes/no answer, a three-flag status or a
 * problem message, with no shared state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    // Separates service-owned completion lineage from delivery attempts.  Each actor has one ordered frontier;
    // a duplicate of the accepted sequence must carry the same intent, while a later completion supersedes it.
    internal sealed class IslandCompletionState
    {
        internal const string Key = "mellarel.beyond.island-completed.v1";
        /// <summary>
        /// Holds the document that Read validated; Advance works on a deep clone, so an instance
        /// never changes after construction.
        /// </summary>
        private readonly JObject _document;

        private IslandCompletionState(JObject document)
        {
            _document = document;
        }

        /// <summary>
        /// A null raw string means nothing was stored yet and yields an empty document bound to the
        /// given character. Any other input must be at most 32768 characters, with no duplicate
        /// keys or trailing content, schema 1, the same character and at most 64 actors; otherwise
        /// InvalidDataException is thrown.
        /// </summary>
        internal static IslandCompletionState Read(string raw, long character)
        {
            JObject document;
            if (raw == null)
            {
                return new IslandCompletionState(new JObject
                {
                    ["schema"] = 1,
                    ["character"] = character,
                    ["actors"] = new JObject()
                });
            }

            if (raw.Length > 32768)
            {
                throw new System.IO.InvalidDataException("Island completion checkpoints exceed their bound; retained.");
            }

            // MaxDepth 8 makes deeper nesting throw while reading, and DateParseHandling.None
            // keeps date-like strings as plain strings so they compare unchanged.
            using (System.IO.StringReader input = new System.IO.StringReader(raw))
            using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(input)
            {
                MaxDepth = 8,
                DateParseHandling = Newtonsoft.Json.DateParseHandling.None
            })
            {
                // With DuplicatePropertyNameHandling.Error, a repeated key throws instead of one
                // value silently replacing the other.
                document = JObject.Load(reader,
                    new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // Load stops after the root object, so a further successful Read means more JSON
                // follows it, as in two objects back to back.
                if (reader.Read())
                {
                    throw new System.IO.InvalidDataException("Trailing island completion data retained.");
                }
            }

            // Count == 3 forbids any top-level key besides schema, character and actors.
            JObject actors = document.Count == 3 && document["schema"]?.Type == JTokenType.Integer &&
                (int)document["schema"] == 1 && document["character"]?.Type == JTokenType.Integer &&
                (long)document["character"] == character && document["actors"] as JObject is JObject values && values.Count <= 64
                ? values
                : throw new System.IO.InvalidDataException("Unsupported island completion checkpoint retained.");
            foreach (JProperty actor in actors.Properties())
            {
                // Each actor key is at most 128 characters, and its checkpoint holds exactly a
                // non-negative integer sequence, an N-format GUID id and a 64-hex-digit hash.
                if (actor.Name.Length <= 128 && actor.Value is JObject checkpoint && checkpoint.Count == 3 &&
                    checkpoint["sequence"]?.Type == JTokenType.Integer && (long)checkpoint["sequence"] >= 0L &&
                    Guid.TryParseExact((string)checkpoint["id"], "N", out _) && Digest((string)checkpoint["hash"])) continue;
                throw new System.IO.InvalidDataException("Invalid island actor checkpoint retained.");
            }
            return new IslandCompletionState(document);
        }

        /// <summary>
        /// Joins five packet fields with colons; for example world 7, user 3, id 9, epoch 2 and
        /// service keeper give "7:3:9:2:keeper".
        /// </summary>
        internal static string Actor(Pov6IslandTransactions.Packet packet) =>
            packet.world + ":" + packet.actorUser + ":" + packet.actorId + ":" + packet.epoch + ":" + packet.service;

        /// <summary>
        /// Accepts only when the actor has no checkpoint or the sequence is strictly greater; an
        /// equal sequence is a duplicate for Covers to judge, not an advance.
        /// </summary>
        internal bool CanAccept(Pov6IslandTransactions.Packet packet)
        {
            JObject checkpoint = _document["actors"]?[Actor(packet)] as JObject;
            return checkpoint == null || packet.sequence > (long)checkpoint["sequence"];
        }

        /// <summary>
        /// With superseded set, true when a later sequence is already stored (stored 5 covers
        /// packet 4); otherwise true only for the exact accepted completion with the same sequence,
        /// id and hash. With no checkpoint, the answer is false either way.
        /// </summary>
        internal bool Covers(Pov6IslandTransactions.Packet packet, string hash, bool superseded)
        {
            JObject checkpoint = _document["actors"]?[Actor(packet)] as JObject;
            if (checkpoint == null) return false;
            long sequence = (long)checkpoint["sequence"];
            return superseded ? sequence > packet.sequence
                : sequence == packet.sequence && (string)checkpoint["id"] == packet.id && (string)checkpoint["hash"] == hash;
        }

        /// <summary>
        /// Without a checkpoint it returns false, with sequence -1 and empty id and hash.
        /// </summary>
        internal bool Frontier(Pov6IslandTransactions.Packet packet, out long sequence, out string id, out string hash)
        {
            sequence = -1L;
            id = hash = "";
            JObject checkpoint = _document["actors"]?[Actor(packet)] as JObject;
            if (checkpoint == null) return false;
            sequence = (long)checkpoint["sequence"];
            id = (string)checkpoint["id"];
            hash = (string)checkpoint["hash"];
            return true;
        }

        /// <summary>
        /// Checks the packet and hash, then writes into a deep clone so the held document is
        /// untouched if anything throws; the returned string is the new stored value.
        /// </summary>
        internal string Advance(Pov6IslandTransactions.Packet packet, string hash)
        {
            if (packet.sequence < 0L || !Digest(hash) || !Guid.TryParseExact(packet.id, "N", out _) || !CanAccept(packet))
            {
                throw new System.IO.InvalidDataException("Stale or conflicting island completion cannot replace its checkpoint.");
            }
            JObject next = (JObject)_document.DeepClone();
            JObject actors = (JObject)next["actors"];
            // A new actor is refused once 64 exist, matching Read's cap, while an existing actor
            // can always be overwritten.
            if (actors[Actor(packet)] == null && actors.Count >= 64)
            {
                throw new System.IO.InvalidDataException("Island actor checkpoints are full; existing recovery is retained.");
            }
            actors[Actor(packet)] = new JObject { ["sequence"] = packet.sequence, ["id"] = packet.id, ["hash"] = hash };
            string result = next.ToString(Newtonsoft.Json.Formatting.None);
            // Re-reading applies every Read bound, such as the 32768-character limit or a
            // 128-character actor key, and throws before an out-of-bounds document is returned.
            Read(result, (long)next["character"]);
            return result;
        }

        /// <summary>
        /// True only for request schema 2 with a non-empty N-format GUID that equals current by
        /// ordinal comparison, so a difference in letter case fails.
        /// </summary>
        internal static bool NewBuy(int requestSchema, string supplied, string current) =>
            requestSchema == 2 && Guid.TryParseExact(supplied, "N", out Guid parsed) && parsed != Guid.Empty && supplied == current;

        /// <summary>
        /// Uri.IsHexDigit accepts both letter cases, so 64 hex characters in either case pass.
        /// </summary>
        private static bool Digest(string value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    // A completion result is the digest of its compact intent, so equal intents always yield equal results.
    internal static class IslandLayoutCompletion
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the unindented JSON, and BitConverter gives uppercase hex, so
        /// "intent" is 64 uppercase characters. Property order is part of that text, so the same
        /// properties in another order give a different digest.
        /// </summary>
        internal static JObject Result(JObject intent)
        {
            using (SHA256 hash = SHA256.Create())
            {
                var value = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(intent.ToString(Newtonsoft.Json.Formatting.None)))).Replace("-", "");
                return new JObject { ["schema"] = 1, ["intent"] = value };
            }
        }

        /// <summary>
        /// Compares structurally, so result must be exactly schema 1 with the same uppercase
        /// digest.
        /// </summary>
        internal static bool Matches(JObject intent, JObject result) => JToken.DeepEquals(Result(intent), result);
    }

    // A destroyed service is a deliberate absence, so this proof is checkpoint-specific rather than an ordinary
    // native-absence transition.  It escrows no effect and accepts no effect: all actor/world fields must match
    // the bounded checkpoint, and every known service retains explicit final evidence of that same service.
    internal static class IslandRetirementEvidence
    {
        /// <summary>
        /// True only when the stored state describes an untracked actor for this world, epoch and
        /// service, and the proof repeats its identity with the service's final fields.
        /// </summary>
        internal static bool CanLeaveAbsent(JObject state, JObject proof, long world, int epoch, string service)
        {
            // Only these two service names can leave a service absent; any other name fails at
            // once.
            if (service != "keeper" && service != "sigrid") { return false; }
            if (world == 0L || !Pov6IslandIdentityRules.KnownEpoch(epoch)) { return false; }
            string[] stateFields = { "schema", "world", "actorUser", "actorId", "service", "native", "pending", "lastDone", "sequence",
                "retiredSequence", "challenge", "epoch" };
            // Any state property outside this list rejects the state.
            if (state.Properties().Any(p => !stateFields.Contains(p.Name, StringComparer.Ordinal))) { return false; }
            int schema = ((int?)state["schema"]) ??
                0;
            long actorUser = ((long?)state["actorUser"]) ??
                0L;
            uint actorId = ((uint?)state["actorId"]) ?? 0U;
            long sequence = ((long?)state["sequence"]) ?? 0L;
            long retirement = ((long?)state["retiredSequence"]) ?? 0L;
            string challenge = (string)state["challenge"] ?? "";
            string nativeHash = (string)state["native"] ?? "";
            JObject checkpoint = state["lastDone"] as JObject;
            // Schema must be 1 or 2, and world, epoch and service must equal the arguments, with a
            // nonzero actor user and id.
            bool simultaneous = schema is 1 or 2 && (long?)state["world"] == world && (((int?)state["epoch"]) ?? 0) == epoch &&
                (string)state["service"] == service && actorUser != 0L && actorId != 0U;
            // A pending effect must be absent or JSON null; lastDone may be absent, null or an
            // object.
            bool pending = state["pending"]?.Type is null or JTokenType.Null;
            bool lastDone = state["lastDone"]?.Type is null or JTokenType.Object or JTokenType.Null;
            // Schema 2 counts as untracked outright; schema 1 does only when sequence,
            // retiredSequence, challenge and the lastDone sequence are all zero or empty.
            bool untracked = schema != 1 || sequence == 0L && retirement == 0L && challenge.Length == 0 &&
                !((long?)checkpoint?["sequence"] > 0L);
            // The native hash must be exactly 64 uppercase hex characters, so lowercase letters
            // fail here.
            if (!simultaneous || !pending || !lastDone || nativeHash.Length != 64 ||
                nativeHash.Any(c => c is < '0' or > '9' and < 'A' or > 'F') ||
                !Pov6IslandIdentityRules.CompletionFrontier(schema, sequence, challenge, retirement,
                    (long?)checkpoint?["sequence"]) || !untracked) { return false; }

            // Each service has its own exact proof field set, and the proof must contain all and
            // only those names.
            string[] fields = service == "keeper" ?
                new[] { "schema", "world", "user", "id", "native", "lastDone", "offers", "state", "claimedBy", "choice", "done" } :
                new[] { "schema", "world", "user", "id", "native", "lastDone", "stock", "prices", "sold" };
            // The proof must repeat world, actor user and id, and the native hash, and its
            // lastDone must name the checkpoint's id, or an empty string when there is none.
            if (proof.Count != fields.Length || fields.Any(name => proof[name] == null) ||
                proof.Properties().Any(p => !fields.Contains(p.Name, StringComparer.Ordinal)) ||
                (int?)proof["schema"] != 1 || (long?)proof["world"] != world || (long?)proof["user"] != actorUser || (uint?)proof["id"] != actorId ||
                (string)proof["native"] != nativeHash || proof["lastDone"]?.Type != JTokenType.String ||
                (string)proof["lastDone"] != ((string)checkpoint?["id"] ?? "")) { return false; }

            // Beyond the shared fields, only the JSON types of the service-specific fields are
            // checked, not their values.
            if (service == "keeper")
            {
                return proof["offers"]?.Type == JTokenType.String && proof["state"]?.Type == JTokenType.Integer &&
                    proof["claimedBy"]?.Type == JTokenType.Integer && proof["choice"]?.Type == JTokenType.Integer &&
                    proof["done"]?.Type == JTokenType.Boolean;
            }
            return proof["stock"]?.Type == JTokenType.String && proof["prices"]?.Type == JTokenType.String && proof["sold"]?.Type == JTokenType.String;
        }
    }

    // Exact presence of a writable, matching service is stronger than a recent RPC event.  A prepared but
    // quarantined slot, wrong actor, malformed phase, or typed plugin error fails closed.
    internal readonly struct IslandServiceAvailability
    {
        internal bool Available { get; }
        internal bool Ready { get; }
        internal bool Failed { get; }

        private IslandServiceAvailability(bool available, bool ready, bool failed)
        {
            Available = available;
            Ready = ready;
            Failed = failed;
        }

        /// <summary>
        /// Only these three names need a live service; every other name reports available but
        /// neither ready nor failed.
        /// </summary>
        internal static bool Active(string service) => service is "ragn" or "hallvard" or "anvil";

        internal static IslandServiceAvailability Evaluate(string service, bool prepared, bool quarantined,
            bool currentActor, string phase, bool hasError)
        {
            if (!Active(service)) { return new IslandServiceAvailability(true, false, false); }
            // Needs prepared, not quarantined, no error, the current actor, and phase "ready" or
            // "waiting".
            bool available = prepared && !quarantined && !hasError && currentActor && phase is "ready" or "waiting";
            // Ready requires phase "ready". Failed marks an unavailable slot that was prepared,
            // quarantined or erroring, so an unprepared slot with no error is neither available
            // nor failed.
            return new IslandServiceAvailability(available, available && phase == "ready",
                !available && (quarantined || hasError || prepared));
        }
    }

    // One zero-based deterministic census row owns the schema, service, prefab identity, and PAYA epoch.  A
    // wrong row is surfaced as a typed conflict even when another already-audited service physically exists.
    internal static class IslandServiceCensus
    {
        /// <summary>
        /// Checks in a fixed order and returns the first message, or an empty string when all pass;
        /// a wrong epoch together with a duplicate reports only the epoch message.
        /// </summary>
        internal static string Problem(bool knownService, bool matchingPrefab, int schema, int epoch,
            int selectedEpoch, bool duplicate, float dx, float dy, float dz)
        {
            if (!knownService) { return "Island service name is unsupported"; }
            if (schema != 1) { return "Island service schema is unsupported"; }
            if (epoch != selectedEpoch) { return "Island service epoch differs from the current world"; }
            if (!matchingPrefab) { return "Island service prefab differs from its service identity"; }
            if (duplicate) { return "Island service identity is duplicated"; }
            if (!float.IsFinite(dx) || !float.IsFinite(dy) || !float.IsFinite(dz)) { return "Island service position is not finite"; }
            // Offsets must be within 336 in x and z and within 2000 in y; for example, dx 336
            // passes and 336.5 fails.
            if (!WithinRecoveryBounds(dx, dy, dz)) { return "Island service position is outside the bounded recovery reach"; }
            return "";
        }

        // Reject malformed or adversarial physical inventory before evidence/recovery can interpret or mutate it.
        internal static bool WithinRecoveryBounds(float dx, float dy, float dz) =>
            float.IsFinite(dx) && float.IsFinite(dy) && float.IsFinite(dz) &&
            Math.Abs(dx) <= 336f && Math.Abs(dy) <= 2000f && Math.Abs(dz) <= 336f;
    }
}
