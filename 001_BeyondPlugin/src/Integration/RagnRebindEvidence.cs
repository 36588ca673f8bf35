/*
 * Builds and checks JSON evidence for moving a settled "ragn" service state from one actor
 * identity to another. Settled accepts a state only if it has no stray keys, the expected world
 * and epoch, no pending packet and a completion frontier that agrees with its optional lastDone
 * packet. Create freezes the before state, identities and hashes into an intent. After derives the
 * expected post-transition state from that intent. InitialState, TargetState, ResumeTags and
 * Context let a resumed run tell whether stored state or tags sit before or after the transition.
 * Integer, Id and Text are strict readers that throw on wrong token types, which Settled and
 * TargetState turn into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static partial class RagnRebindEvidence
{
    internal const int MaximumBytes = 32768;
    /// <summary>
    /// Keys a settled state may carry; Settled rejects any other key, but sequence, retiredSequence
    /// and epoch may be absent and then read as zero.
    /// </summary>
    private static readonly string[] StateFields =
    {
        "schema", "world", "actorUser", "actorId", "service", "native",
        "pending", "lastDone", "sequence", "retiredSequence", "challenge", "epoch"
    };
    /// <summary>
    /// Keys a lastDone packet may carry, enforced by CompletedPacket in the same ordinal way.
    /// </summary>
    private static readonly string[] PacketFields =
    {
        "schema", "id", "service", "item", "entry", "world", "character",
        "actorUser", "actorId", "slot", "price", "epoch", "sequence",
        "dismissedBefore"
    };
    /// <summary>
    /// Intent keys, matching exactly the sixteen that Create writes.
    /// </summary>
    private static readonly string[] Fields =
    {
        "schema", "world", "epoch", "baseUser", "baseId", "mode", "targetUser",
        "targetId", "challenge", "beforeIdentity", "physicalUser", "physicalId", "beforeState",
        "restoreHash", "manifestHash", "previousHash"
    };

    /// <summary>
    /// Identity snapshot stored in an intent as beforeIdentity through Json, and compared field by
    /// field by ResumeTags.
    /// </summary>
    internal readonly struct Tags
    {
        internal Tags(int schema, long world, long user, long id)
        {
            Schema = schema; World = world; User = user; Id = id;
        }

        internal int Schema { get; }
        internal long World { get; }
        internal long User { get; }
        internal long Id { get; }
        internal JObject Json() => new() { ["schema"] = Schema, ["world"] = World, ["user"] = User, ["id"] = Id };
    }

    /// <summary>
    /// True only for a schema-2 state bound to a nonzero world equal to world, the given epoch, a
    /// nonzero actor and the named service. It also needs a 64-character uppercase hex native
    /// value, a pending key that is explicitly JSON null, and a challenge in GUID N format.
    /// Malformed values make the readers throw, and the catch below turns that into false.
    /// </summary>
    internal static bool Settled(JObject state, long world, int epoch, string service = "ragn")
    {
        try
        {
            if (!state.Properties().All(p => StateFields.Contains(p.Name, StringComparer.Ordinal))) return false;
            if (Integer(state, "schema") != 2 || Integer(state, "world") != world
                || world == 0 || Integer(state, "epoch", 0) != epoch || !Pov6IslandIdentityRules.KnownEpoch(epoch)
                || Integer(state, "actorUser") == 0 || Id(state, "actorId") == 0
                || state["service"]?.Type != JTokenType.String
                || (string)state["service"]! != service || !Hash(Text(state, "native"))
                || state["pending"]?.Type != JTokenType.Null
                || !Token(Text(state, "challenge")))
                return false;
            // Fixed at 2 because the checks above already rejected any other schema.
            int schema = 2;
            long sequence = Integer(state, "sequence", 0L);
            string challenge = Text(state, "challenge");
            long retiredSequence = Integer(state, "retiredSequence", 0L);
            // Null when lastDone is JSON null; otherwise the packet's sequence, or 0 if it has
            // none.
            long? lastDoneSequence = state["lastDone"] is not JObject lastDone
                ? null : Integer(lastDone, "sequence", 0L);
            // The lastDone key must exist, as JSON null or as a packet CompletedPacket accepts; an
            // absent key fails both branches.
            return Pov6IslandIdentityRules.CompletionFrontier(schema, sequence, challenge,
                retiredSequence, lastDoneSequence)
                && (state["lastDone"]?.Type == JTokenType.Null
                    || state["lastDone"] is JObject packet && CompletedPacket(packet, state));
        }
        catch (Exception exception) when (exception is ArgumentException or OverflowException or InvalidCastException)
        { return false; }
    }

    /// <summary>
    /// Packs the transition into a schema-1 intent; previousHash may be null. beforeState is
    /// deep-cloned so later edits to state cannot alter the frozen evidence. It throws when Valid
    /// rejects the result, so callers only get intents the other methods' Valid gate accepts.
    /// </summary>
    internal static JObject Create(long world, int epoch, long baseUser, uint baseId, string mode,
        long targetUser, uint targetId, string challenge, Tags before, long physicalUser, uint physicalId,
        JObject state, string restoreHash, string manifestHash, string? previousHash)
    {
        var intent = new JObject
        {
            ["schema"] = 1, ["world"] = world, ["epoch"] = epoch,
            ["baseUser"] = baseUser, ["baseId"] = baseId,
            ["mode"] = mode, ["targetUser"] = targetUser, ["targetId"] = targetId,
            ["challenge"] = challenge,
            ["beforeIdentity"] = before.Json(), ["physicalUser"] = physicalUser, ["physicalId"] = physicalId,
            ["beforeState"] = state.DeepClone(),
            ["restoreHash"] = restoreHash, ["manifestHash"] = manifestHash, ["previousHash"] = previousHash
        };
        if (!Valid(intent)) throw new ArgumentException("Unsupported gambler identity transition.");
        return intent;
    }

    /// <summary>
    /// Expected state after the transition: a copy of beforeState with actor and challenge taken
    /// from the intent. In generation mode, pending and lastDone become null and the current
    /// sequence is retired; for example, sequence 7 gives retiredSequence 7 with sequence still 7,
    /// while sequence 0 removes retiredSequence. Other modes keep pending, lastDone and the
    /// sequences unchanged.
    /// </summary>
    internal static JObject After(JObject intent)
    {
        if (!Valid(intent)) throw new ArgumentException("Unsupported gambler identity transition.");
        var state = (JObject)intent["beforeState"]!.DeepClone();
        state["actorUser"] = intent["targetUser"]!.DeepClone();
        state["actorId"] = intent["targetId"]!.DeepClone();
        state["challenge"] = intent["challenge"]!.DeepClone();
        if ((string)intent["mode"]! == "generation")
        {
            state["pending"] = null;
            state["lastDone"] = null;
            long sequence = Integer(state, "sequence", 0);
            if (sequence != 0) state["retiredSequence"] = sequence; else state.Remove("retiredSequence");
        }
        return state;
    }

    /// <summary>
    /// Structural comparison against both sides of the transition, so a run interrupted before or
    /// after applying it is recognised; reader exceptions here are not caught.
    /// </summary>
    internal static bool InitialState(JObject intent, JObject state)
    {
        return Valid(intent) && (JToken.DeepEquals(intent["beforeState"], state)
            || JToken.DeepEquals(After(intent), state));
    }

    /// <summary>
    /// Looser than InitialState: only world, epoch (0 when absent), service "ragn" and the actor
    /// must match the intent's target, while challenge, sequences and packets are ignored.
    /// </summary>
    internal static bool TargetState(JObject intent, JObject state)
    {
        try
        {
            return Valid(intent) && Integer(state, "world") == Integer(intent, "world")
                && Integer(state, "epoch", 0) == Integer(intent, "epoch")
                && Text(state, "service") == "ragn"
                && Integer(state, "actorUser") == Integer(intent, "targetUser")
                && Id(state, "actorId") == Id(intent, "targetId");
        }
        catch (Exception exception) when (exception is ArgumentException or OverflowException or InvalidCastException) { return false; }
    }

    /// <summary>
    /// Each tag may match either the before identity or the target side, and schema 1 is accepted
    /// outright. The four checks are independent, so a mix such as the before user with the target
    /// id also passes.
    /// </summary>
    internal static bool ResumeTags(JObject intent, Tags current)
    {
        if (!Valid(intent)) return false;
        JObject before = (JObject)intent["beforeIdentity"]!;
        return (current.Schema == Integer(before, "schema") || current.Schema == 1)
            && (current.World == Integer(before, "world") || current.World == Integer(intent, "world"))
            && (current.User == Integer(before, "user") || current.User == Integer(intent, "targetUser"))
            && (current.Id == Integer(before, "id") || current.Id == Integer(intent, "targetId"));
    }

    /// <summary>
    /// Binds an intent to the caller's world, epoch, base identity and both hashes with ordinal
    /// string equality; mode, target and previousHash are not compared.
    /// </summary>
    internal static bool Context(JObject intent, long world, int epoch, long baseUser, uint baseId,
        string restoreHash, string manifestHash) =>
        Valid(intent) && Integer(intent, "world") == world
        && Integer(intent, "epoch") == epoch && Integer(intent, "baseUser") == baseUser
        && Id(intent, "baseId") == baseId
        && (string)intent["restoreHash"]! == restoreHash && (string)intent["manifestHash"]! == manifestHash;

    /// <summary>
    /// With a current intent, state must first pass TargetState. A zero tag user or id counts as
    /// unset; if a set tag differs from the state's actor, the tags pass only when both equal the
    /// physical identity. Example: actor 5/9 with tags 7/3 and physical 7/3 passes, but tags 7/0
    /// fail unless physicalId is 0.
    /// </summary>
    internal static bool MetadataTargetAllowed(JObject? current, JObject state, Tags tags,
        long physicalUser, uint physicalId)
    {
        if (current is not null && !TargetState(current, state)) return false;
        if ((tags.User != 0 && tags.User != Integer(state, "actorUser"))
            || (tags.Id != 0 && tags.Id != Id(state, "actorId")))
            return tags.User == physicalUser && tags.Id == physicalId;
        return true;
    }

    /// <summary>
    /// The default applies only to a missing key; a present JSON null or non-integer token throws,
    /// and so does a missing key with no default.
    /// </summary>
    internal static long Integer(JObject value, string field, long? absent = null)
    {
        var token = value[field];
        if (token is null && absent is not null) return absent.Value;
        if (token?.Type != JTokenType.Integer) throw new ArgumentException("Invalid gambler identity integer.");
        return token.Value<long>();
    }
    /// <summary>
    /// The checked cast makes negative or oversized values throw OverflowException instead of
    /// wrapping; both -1 and 4294967296 throw.
    /// </summary>
    internal static uint Id(JObject value, string field) => checked((uint)Integer(value, field));
    /// <summary>
    /// Throws unless the token is a JSON string, so numbers and null are rejected rather than
    /// converted.
    /// </summary>
    private static string Text(JObject value, string field)
    {
        if (value[field]?.Type != JTokenType.String) throw new ArgumentException("Invalid gambler identity text.");
        return (string)value[field]!;
    }

    /// <summary>
    /// Accepts the packet only as schema 1 with a GUID id and service "ragn", sharing the state's
    /// world, actor, epoch and positive sequence. It also needs slot 0–63, a price within int
    /// range, a nonnegative dismissedBefore, an empty item and an entry of at most 4096 characters.
    /// </summary>
    private static bool CompletedPacket(JObject packet, JObject state)
    {
        if (!packet.Properties().All(p => PacketFields.Contains(p.Name, StringComparer.Ordinal))) return false;
        return Integer(packet, "schema") == 1 && Token(Text(packet, "id")) && Text(packet, "service") == "ragn"
            && Integer(packet, "world") == Integer(state, "world")
            && Integer(packet, "actorUser") == Integer(state, "actorUser")
            && Id(packet, "actorId") == Id(state, "actorId")
            && Integer(packet, "epoch", 0) == Integer(state, "epoch", 0)
            && Integer(packet, "character") != 0 && Integer(packet, "sequence", 0) == Integer(state, "sequence", 0)
            && Integer(packet, "sequence", 0) > 0 && Integer(packet, "slot") is >= 0 and < 64
            && Integer(packet, "price") is >= 0 and <= int.MaxValue
            && Integer(packet, "dismissedBefore", 0) >= 0
            && Text(packet, "item").Length == 0 && Text(packet, "entry").Length <= 4096;
    }

    private static bool Only(JObject value, params string[] fields) => value.Count == fields.Length &&
        value.Properties().All(p => fields.Contains(p.Name, StringComparer.Ordinal));
    /// <summary>
    /// Requires 32 hex digits with no hyphens, and rejects Guid.Empty.
    /// </summary>
    private static bool Token(string value) => Guid.TryParseExact(value, "N", out var parsed) && parsed != Guid.Empty;
    /// <summary>
    /// Requires exactly 64 characters of digits and uppercase A–F; lowercase hex fails.
    /// </summary>
    private static bool Hash(string value) => value?.Length == 64 && value.All(c =>
        c is >= '0' and <= '9' or >= 'A' and <= 'F');
}
