/*
 * Helpers for recovery evidence. RestoreIntent builds a schema-1 restore record by serializing an
 * anonymous object and parsing it back. Frontier decides whether a state sits at a clean
 * completion point. Completion confirms that a frozen packet and two proof records agree.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class RagnRecoveryEvidence
{
    internal static JObject RestoreIntent(long world, long user, uint id, string native, JObject fields) =>
        JObject.Parse(JsonConvert.SerializeObject(new { schema = 1, world, user, id, native, fields },
            Formatting.None));

    /// <summary>
    /// Beyond the shared rule, a state without lastDone must be fresh: both sequences 0, and no
    /// challenge for schema 1. A state with lastDone must be schema 2, with a positive sequence
    /// equal to it.
    /// </summary>
    internal static bool Frontier(int schema, long sequence, string challenge,
        long retiredSequence, long? lastDoneSequence, bool pending, bool unknownFields) =>
        !pending && !unknownFields
        && Pov6IslandIdentityRules.CompletionFrontier(schema, sequence, challenge,
            retiredSequence, lastDoneSequence)
        && (lastDoneSequence is not { } completed
            ? sequence == 0 && retiredSequence == 0 && (schema != 1 || challenge.Length == 0)
            : schema == 2 && sequence > 0 && lastDoneSequence == sequence);

    internal static bool Completion(JObject packet, string hash, long character, JObject frozen,
        JObject ownerResult, JObject done)
    {
        var proof = new JObject { ["schema"] = 1, ["packet"] = hash, ["character"] = character };
        return JToken.DeepEquals(frozen, packet) && JToken.DeepEquals(ownerResult, proof)
            && JToken.DeepEquals(done, proof);
    }
}
