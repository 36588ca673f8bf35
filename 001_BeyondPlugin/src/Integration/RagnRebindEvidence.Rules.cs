using System;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static partial class RagnRebindEvidence
{
    /// <summary>
    /// Size bound of a service's rebind evidence file; only the gambler (ragn) and Hallvard keep
    /// rebind evidence.
    /// </summary>
    internal static int MaximumBytesFor(string service)
        => service == "ragn" || service == "hallvard"
            ? MaximumBytes
            : throw new ArgumentException("Unsupported service identity transition: " + service);

    /// <summary>
    /// A rebind intent as Create writes it: exactly the known fields, schema 1, a known epoch, a
    /// "generation" or "metadata" mode, nonzero base and target actors, a fresh challenge, the
    /// identity tags read before the rebind, and a before state of the same world and epoch for
    /// ragn or hallvard. Hashes are uppercase SHA-256; previousHash is empty for the first
    /// rebind. Malformed fields make it false instead of throwing.
    /// </summary>
    internal static bool Valid(JObject intent)
    {
        try
        {
            if (intent == null || !Only(intent, Fields)) return false;
            long world = Integer(intent, "world");
            long epoch = Integer(intent, "epoch");
            string mode = Text(intent, "mode");
            string previous = intent["previousHash"]?.Type == JTokenType.Null ? "" : Text(intent, "previousHash");
            if (Integer(intent, "schema") != 1 || world == 0 || epoch is < int.MinValue or > int.MaxValue
                || !Pov6IslandIdentityRules.KnownEpoch((int)epoch)
                || (mode != "generation" && mode != "metadata")
                || Integer(intent, "baseUser") == 0 || Id(intent, "baseId") == 0
                || Integer(intent, "targetUser") == 0 || Id(intent, "targetId") == 0
                || !Token(Text(intent, "challenge"))
                || Integer(intent, "physicalUser") == 0 || Id(intent, "physicalId") == 0
                || !Hash(Text(intent, "restoreHash")) || !Hash(Text(intent, "manifestHash"))
                || (previous.Length != 0 && !Hash(previous)))
                return false;
            if (intent["beforeIdentity"] is not JObject before || !Only(before, "schema", "world", "user", "id"))
                return false;
            Integer(before, "schema"); Integer(before, "world"); Integer(before, "user"); Integer(before, "id");
            if (intent["beforeState"] is not JObject state) return false;
            string service = Text(state, "service");
            return (service == "ragn" || service == "hallvard")
                && Integer(state, "world") == world && Integer(state, "epoch", 0) == epoch;
        }
        catch (Exception exception) when (exception is ArgumentException or OverflowException or InvalidCastException)
        { return false; }
    }
}
