/*
 * Validates JSON evidence for adopting island services under a new authority. Intent parses a
 * proof that names bound actors and, in schema 2, retired services that may stay missing.
 * Completed also requires full baseline rows and a completion record that carries the intent hash.
 * AdoptedRagnOriginal and CanLeaveAbsent build on those checks for one service each, and
 * RequireAbsentFamilies demands that no files exist for a service left absent. Numeric fields are
 * read through Integer, so only JSON integers count. The JSON checks report refusal by returning
 * false, while the file check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class IslandAdoptionEvidence
{
    internal const string Scope = "current-native-baseline-new-merchant-authority-no-history-replay";

    /// <summary>
    /// Only keeper and sigrid can be frozen as missing. This requires a complete census, a service
    /// that is bound but not present, and nonzero values for both link fields.
    /// </summary>
    internal static bool CanFreezeMissing(
        string service, bool complete, bool unbound, bool present,
        long linkUser, uint linkId)
    {
        return (service == "keeper" || service == "sigrid")
               && complete && !unbound && !present
               && linkUser != 0 && linkId != 0;
    }

    /// <summary>
    /// On any refusal both outputs stay as fresh empty objects, so callers never see partial data.
    /// </summary>
    internal static bool Intent(
        JObject proof, long world, int epoch,
        out JObject actors, out JObject missing)
    {
        actors = new JObject();
        missing = new JObject();
        // Any schema other than an integer 1 or 2 becomes 0, which the next check refuses.
        var schema = Integer(proof["schema"], out var parsedSchema) && parsedSchema is 1 or 2
            ? (int)parsedSchema : 0;
        // Key counts are exact. Schema 1 holds schema, world, epoch, scope and actors, and schema
        // 2 adds missingRetired, so no unknown key fits alongside the required ones. Actors must
        // hold 2 to 7 names from Services, and anchor must be among them.
        if (world == 0 || epoch != 67 || schema == 0 || proof.Count != (schema == 1 ? 5 : 6)
            || !Integer(proof["world"], out var proofWorld) || proofWorld != world
            || !Integer(proof["epoch"], out var proofEpoch) || proofEpoch != epoch
            || proof["scope"] != null && proof["scope"].Type != JTokenType.String
            || (string)proof["scope"] != Scope
            || !(proof["actors"] is JObject parsedActors)
            || parsedActors.Count is < 2 or > 7
            || !parsedActors.ContainsKey("anchor")
            || parsedActors.Properties().Any(row => !Services.Contains(
                row.Name, StringComparer.Ordinal)))
            return false;
        if (schema == 1 && proof.ContainsKey("missingRetired")) return false;
        if (schema == 2
            && (!(proof["missingRetired"] is JObject parsedMissing)
                || parsedMissing.Count is < 1 or > 2))
            return false;
        // Each retired entry must name a service that is not in actors and must carry exactly
        // linkUser and linkId. linkId is range-checked before the uint cast so that it cannot
        // wrap. CanFreezeMissing then allows only keeper and sigrid, so at most two entries can
        // pass.
        if (schema == 2)
            foreach (var row in ((JObject)proof["missingRetired"]!).Properties())
            {
                if (parsedActors.ContainsKey(row.Name)
                    || !(row.Value is JObject evidence) || evidence.Count != 2
                    || !Integer(evidence["linkUser"], out var user)
                    || !Integer(evidence["linkId"], out var id) || id is < 1 or > uint.MaxValue
                    || !CanFreezeMissing(row.Name, true, false, false, user, (uint)id))
                    return false;
            }
        actors = parsedActors;
        missing = schema == 2 ? (JObject)proof["missingRetired"]! : new JObject();
        return true;
    }

    /// <summary>
    /// Returns true when no missing service appears in the present census. An empty missing object
    /// always matches.
    /// </summary>
    internal static bool CensusMatches(
        JObject missing, IEnumerable<string> present)
    {
        return !missing.Properties().Any(row => present.Contains(
            row.Name, StringComparer.Ordinal));
    }

    /// <summary>
    /// The completion must hold exactly schema 1, world and intent. The intent hash must equal that
    /// intent and be exactly 64 uppercase hex characters, so lowercase hex is refused.
    /// </summary>
    internal static bool Completed(
        JObject proof, JObject completion, long world, int epoch,
        string intentHash)
    {
        return Intent(proof, world, epoch, out var actors, out _)
               && actors.Properties().All(row => BaselineRow(row.Value))
               && completion.Count == 3
               && Integer(completion["schema"], out var schema)
               && schema == 1
               && Integer(completion["world"], out var proofWorld)
               && proofWorld == world
               && completion["intent"] != null
               && completion["intent"].Type == JTokenType.String
               && (string)completion["intent"] == intentHash
               && intentHash.Length == 64
               && intentHash.All(c => c is >= '0' and <= '9'
                                       or >= 'A' and <= 'F');
    }

    /// <summary>
    /// Exactly nine properties are allowed and all nine named below are required, so a row has no
    /// extra fields. Each id must lie in 1 to uint.MaxValue, and each user value must be nonzero.
    /// </summary>
    private static bool BaselineRow(JToken value)
    {
        return value is JObject row
               && row.Count == 9
               && Integer(row["oldUser"], out var oldUser) && oldUser != 0
               && Integer(row["oldId"], out var oldId)
               && oldId is > 0 and <= uint.MaxValue
               && Integer(row["user"], out var user) && user != 0
               && Integer(row["id"], out var id)
               && id is > 0 and <= uint.MaxValue
               && Integer(row["nativeUser"], out var nativeUser) && nativeUser != 0
               && Integer(row["nativeId"], out var nativeId)
               && nativeId is > 0 and <= uint.MaxValue
               && row["snapshot"] != null && row["snapshot"].Type == JTokenType.String
               && !string.IsNullOrEmpty((string)row["snapshot"])
               && row["position"] != null && row["position"].Type == JTokenType.String
               && !string.IsNullOrEmpty((string)row["position"])
               && row["state"] is JObject;
    }

    /// <summary>
    /// Accepts the ragn baseline only if the bound state deeply equals the supplied original. That
    /// original must name the same actor and be settled. Missing sequence counters default to 0, so
    /// absent and zero are treated alike.
    /// </summary>
    internal static bool AdoptedRagnOriginal(
        JObject proof, JObject completion, JObject original,
        long world, int epoch, long user, uint id, string intentHash)
    {
        if (!Completed(proof, completion, world, epoch, intentHash)
            || user == 0 || id == 0
            || proof["actors"]?["ragn"] is not JObject bound
            || bound.Count != 9
            || !Integer(bound["user"], out var boundUser) || boundUser != user
            || !Integer(bound["id"], out var boundId) || boundId != id
            || bound["state"] is not JObject state
            || !JToken.DeepEquals(state, original)
            || !Integer(original["actorUser"], out var ragnUser)
            || ragnUser != user
            || !Integer(original["actorId"], out var ragnId) || ragnId != id
            || !RagnRebindEvidence.Settled(original, world, epoch, "ragn")
            || !Integer(original["sequence"] ?? new JValue(0L), out var sequence)
            || sequence != 0
            || !Integer(original["retiredSequence"] ?? new JValue(0L), out var retired)
            || retired != 0
            || original["lastDone"] == null)
            return false;
        // lastDone must exist and be JSON null. An absent key was already refused above.
        return original["lastDone"].Type == JTokenType.Null;
    }

    /// <summary>
    /// Requires exactly six paths. Each path and its .tmp and .bak siblings is probed, and only
    /// not-found errors count as absent. Any existing file or directory therefore throws, and
    /// nothing is deleted.
    /// </summary>
    internal static void RequireAbsentFamilies(IReadOnlyList<string> paths)
    {
        if (paths.Count != 6)
            throw new InvalidDataException(
                "Absent retired service evidence has an unsupported path scope.");
        foreach (var original in paths)
            foreach (var suffix in new[] { "", ".tmp", ".bak" })
            {
                RecoveryFilePaths.Validate(original + suffix);
                StoragePathGuard.RejectLinks(original + suffix);
                try
                {
                    File.GetAttributes(original + suffix);
                }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                throw new InvalidDataException(
                    "Absent retired island service has existing receipts or recovery evidence; all originals retained.");
            }
    }

    /// <summary>
    /// A service may stay absent only if the intent lists it under missingRetired and the
    /// completion, the hash and the anchor all agree. The anchor must equal the state bound under
    /// actors and carry schema 1 with the same world, epoch, user and id. Unlike Completed, this
    /// does not check the baseline shape of the other actor rows.
    /// </summary>
    internal static bool CanLeaveAbsent(
        JObject proof, JObject completion, JObject anchor, long world,
        int epoch, string service, string intentHash)
    {
        // The hash pattern refuses characters below '0', between '9' and 'A', or above 'F'. This
        // accepts the same uppercase hex as Completed.
        return Intent(proof, world, epoch, out var actors, out var missing)
               && missing.ContainsKey(service)
               && Integer(completion["schema"], out var schema)
               && schema == 1
               && completion.Count == 3
               && Integer(completion["world"], out var completedWorld)
               && completedWorld == world
               && completion["intent"] != null
               && completion["intent"].Type == JTokenType.String
               && (string)completion["intent"] == intentHash
               && intentHash.Length == 64
               && !intentHash.Any(c => c is < '0' or > '9' and < 'A' or > 'F')
               && actors["anchor"] is JObject bound && bound.Count == 9
               && bound["state"] is JObject state
               && anchor.Count == 9 && JToken.DeepEquals(state, anchor)
               && Integer(anchor["schema"], out var anchorSchema) && anchorSchema == 1
               && Integer(anchor["world"], out var anchorWorld) && anchorWorld == world
               && Integer(anchor["epoch"], out var anchorEpoch) && anchorEpoch == epoch
               && Integer(anchor["user"], out var user) && user != 0
               && Integer(anchor["id"], out var id) && id is > 0 and <= uint.MaxValue
               && Integer(bound["user"], out var boundUser) && boundUser == user
               && Integer(bound["id"], out var boundId) && boundId == id;
    }

    /// <summary>
    /// Only JSON integer tokens pass, so 1.0 or "1" is refused. A conversion error leaves number at
    /// 0 and returns false.
    /// </summary>
    private static bool Integer(JToken value, out long number)
    {
        number = 0;
        if (value?.Type != JTokenType.Integer) return false;
        try
        {
            number = value.Value<long>();
            return true;
        }
        catch (OverflowException) { return false; }
        catch (InvalidCastException) { return false; }
    }

    /// <summary>
    /// The seven service names allowed as actor keys, compared ordinally.
    /// </summary>
    private static readonly string[] Services =
        ["anchor", "ragn", "sigrid", "hallvard", "keeper", "anvil",
            "runechest"];
}
