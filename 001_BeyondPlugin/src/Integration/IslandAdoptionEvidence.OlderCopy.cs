/*
 * Checks adoption evidence for island services at one world and epoch. Intent validates a proof
 * that lists the adopted actors and, from schema 2 on, the retired keeper or sigrid actors that
 * are missing. CanLeaveAbsent ties that proof to a completion record and an anchor state, and
 * RequireAbsentFamilies confirms that no files remain for absent services. Integer is the shared
 * reader for all of them, so every number must be a JSON integer that fits in a long.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Beyond.Plugin.Integration;
static class IslandAdoptionEvidence
{
    internal const string Scope="current-native-baseline-new-merchant-authority-no-history-replay";
    static readonly string[] Services={"anchor","ragn","sigrid","hallvard","keeper","anvil","runechest"};
    /// <summary>
    /// Only keeper and sigrid can be frozen as missing, and only from a complete census when
    /// unbound is false, present is false, and the linked user and id are both nonzero.
    /// </summary>
    internal static bool CanFreezeMissing(string service,bool complete,bool unbound,bool present,long linkUser,uint linkId)
        => (service=="keeper"||service=="sigrid")&&complete&&!unbound&&!present&&linkUser!=0&&linkId!=0;
    internal static bool Intent(JObject proof,long world,int epoch,out JObject actors,out JObject missing)
    {actors=new();missing=new();long schema;bool v=Integer(proof["schema"],out schema)&&schema is>=1 and<=2;int s=v?(int)schema:0;
        // Actors must hold 2 to 7 names from Services, and anchor must be one of them.
        if(world==0||epoch!=67||s==0||proof.Count!=(s==1?5:6)||!Integer(proof["world"],out var pw)||pw!=world||!Integer(proof["epoch"],out var pe)||pe!=epoch||proof["scope"]?.Type!=JTokenType.String||(string)proof["scope"]!=Scope||(object?)proof["actors"] is not JObject parsed||parsed.Count is<2 or>7||!parsed.ContainsKey("anchor")||parsed.Properties().Any(row=>!Services.Contains(row.Name,StringComparer.Ordinal)))return false;
        if(s==1){if(proof.ContainsKey("missingRetired"))return false;}
        else if((object?)proof["missingRetired"] is not JObject miss||miss.Count is<1 or>2)return false;
        else foreach(JProperty row in miss.Properties())
            {if(parsed.ContainsKey(row.Name)||(object?)row.Value is not JObject loss||loss.Count!=2||!Integer(loss["linkUser"],out var linkUser)||!Integer(loss["linkId"],out var linkId)||linkId is<1 or>uint.MaxValue||!CanFreezeMissing(row.Name,true,false,false,linkUser,(uint)linkId))return false;}
        // Both outputs are replaced only on success, and schema 1 yields an empty missing set.
        return (missing=s==1?new():(JObject)proof["missingRetired"])!=null&&(actors=parsed)!=null;
    }
    internal static bool CensusMatches(JObject missing,IEnumerable<string> present)
        => !missing.Properties().Any(row=>present.Contains(row.Name,StringComparer.Ordinal));
    internal static void RequireAbsentFamilies(IReadOnlyList<string> paths)
    {if(paths.Count!=6)throw new InvalidDataException("Absent retired service evidence has an unsupported path scope.");
        string[] suffix={"","\u002etmp","\u002ebak"};
        // Each of the six base paths and each of its suffixed siblings is validated and
        // link-checked before probing. Any name that exists throws, so the method returns only
        // when all eighteen names are absent.
        foreach(string basePath in paths)foreach(string suffixText in suffix)
        {RecoveryFilePaths.Validate(basePath+suffixText);StoragePathGuard.RejectLinks(basePath+suffixText);try{File.GetAttributes(basePath+suffixText);}
            catch(FileNotFoundException){continue;}catch(DirectoryNotFoundException){continue;}
            throw new InvalidDataException("Absent retired island service has existing receipts or recovery evidence; all originals retained.");}}
    internal static bool CanLeaveAbsent(JObject proof,JObject completion,JObject anchor,long world,int epoch,string service,string intentHash)
    {
        // The intent hash must be 64 uppercase hex characters, so lowercase digits fail. The
        // embedded anchor actor must have nine fields and a state deeply equal to the supplied
        // nine-field anchor.
        if(!Intent(proof,world,epoch,out var actors,out var missing)||!missing.ContainsKey(service)||!Integer(completion["schema"],out var schema)||schema!=1||completion.Count!=3||!Integer(completion["world"],out var cw)||cw!=world||completion["intent"]?.Type!=JTokenType.String||(string)completion["intent"]!=intentHash||intentHash.Length!=64||intentHash.Any(c=>c is not(>='0' and <='9' or >='A' and <='F'))||(object?)actors["anchor"] is not JObject embedded||embedded.Count!=9||(object?)embedded["state"] is not JObject embeddedState||anchor.Count!=9||!JToken.DeepEquals(embeddedState,anchor))return false;
        // The anchor's schema, world, epoch, user and id must agree with the arguments and with
        // the embedded actor, and the id must lie between 1 and uint.MaxValue.
        return Integer(anchor["schema"],out long anchorSchema)&&anchorSchema==1&&Integer(anchor["world"],out long anchorWorld)&&anchorWorld==world&&Integer(anchor["epoch"],out long anchorEpoch)&&anchorEpoch==epoch&&Integer(anchor["user"],out long user)&&user!=0&&Integer(anchor["id"],out long id)&&id is>0 and<=uint.MaxValue&&Integer(embedded["user"],out long embeddedUser)&&embeddedUser==user&&Integer(embedded["id"],out long embeddedId)&&embeddedId==id;
    }
    /// <summary>
    /// Floats and numeric strings are rejected, and a value that cannot become a long returns false
    /// instead of throwing.
    /// </summary>
    static bool Integer(JToken? value,out long number)
    {number=0;if(value?.Type!=JTokenType.Integer)return false;try{number=value.Value<long>();return true;}catch(OverflowException){return false;}
        catch(InvalidCastException){return false;}}
}
