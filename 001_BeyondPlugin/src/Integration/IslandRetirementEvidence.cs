/*
 * Decides whether a retired keeper or sigrid actor may stay absent by matching its stored state
 * against a proof snapshot for the same world and epoch. The state is checked first for known
 * fields and a consistent completion frontier. The proof must then carry exactly the service's
 * field set, with its identity, native hash and last completion id matching the state.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Beyond.Plugin.Integration;
internal static class IslandRetirementEvidence
{
    internal static bool CanLeaveAbsent(JObject state,JObject proof,long world,int epoch,string service)
    {
        if(service is not "keeper" and not "sigrid"||world==0||!Pov6IslandIdentityRules.KnownEpoch(epoch))return false;
        string[] stateFields={"schema","world","actorUser","actorId","service","native","pending","lastDone","sequence","retiredSequence","challenge","epoch"};
        // Unknown state fields fail. Listed fields may be missing, in which case they read as zero
        // or empty.
        if(state.Properties().Any(p=>!stateFields.Contains(p.Name,StringComparer.Ordinal)))return false;
        int schema=(int?)state["schema"]??0;long actorUser=(long?)state["actorUser"]??0;uint actorId=(uint?)state["actorId"]??0;long sequence=(long?)state["sequence"]??0;
        long retiredSequence=(long?)state["retiredSequence"]??0;string challenge=(string?)state["challenge"]??"";string nativeHash=(string?)state["native"]??"";
        JObject? lastDone=state["lastDone"] as JObject;
        // No pending work may remain, and the native hash must be 64 uppercase hex characters.
        // Schema 1 state must show no sequence, no retirement, no challenge and no positive last
        // sequence.
        if(!(schema is 1 or 2)||!((long?)state["world"]==world)||((int?)state["epoch"]??0)!=epoch||(string?)state["service"]!=service||actorUser==0||
            actorId==0||state["pending"]?.Type is not(null or JTokenType.Null)||state["lastDone"]?.Type is not(null or JTokenType.Null or JTokenType.Object)||
            nativeHash.Length!=64||nativeHash.Any(c=>c is not(>='0' and <='9' or >='A' and <='F'))||
            !Pov6IslandIdentityRules.CompletionFrontier(schema,sequence,challenge,retiredSequence,(long?)lastDone?["sequence"],null)||
            (schema==1&&(sequence!=0||retiredSequence!=0||challenge.Length!=0||(long?)lastDone?["sequence"]>0)))return false;
        string[] fields=service=="keeper"?new[]{"schema","world","user","id","native","lastDone","offers","state","claimedBy","choice","done"}
            :new[]{"schema","world","user","id","native","lastDone","stock","prices","sold"};
        // Keeper proofs need all eleven fields and sigrid proofs all nine, with nothing extra. The
        // proof's lastDone must equal the state's lastDone id, or an empty string when the state
        // has none.
        if(proof.Count!=fields.Length||fields.Any(name=>proof[name]==null)||proof.Properties().Any(p=>!fields.Contains(p.Name,StringComparer.Ordinal))||
            (int?)proof["schema"]!=1||!((long?)proof["world"]==world)||!((long?)proof["user"]==actorUser)||(uint?)proof["id"]!=actorId||
            (string?)proof["native"]!=nativeHash||proof["lastDone"]?.Type is not(null or JTokenType.String)||(string?)proof["lastDone"]!=((string?)lastDone?["id"]??""))return false;
        // The service-specific fields must have the listed JSON types.
        return service=="keeper"?proof["offers"]?.Type==JTokenType.String&&proof["state"]?.Type==JTokenType.Integer&&proof["claimedBy"]?.Type==JTokenType.Integer&&
            proof["choice"]?.Type==JTokenType.Integer&&proof["done"]?.Type==JTokenType.Boolean:proof["stock"]?.Type==JTokenType.String&&
            proof["prices"]?.Type==JTokenType.String&&proof["sold"]?.Type==JTokenType.String;
    }
}
