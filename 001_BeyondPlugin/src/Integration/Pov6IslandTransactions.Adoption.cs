/*
 * Adopts an island that already exists in the world into per-service record files, as a
 * server-only process that resumes across repeated calls. On the first call, AdoptNativeIsland
 * checks the census and mints fresh authority ids for the first four services. It freezes
 * everything into adopt.json and returns false. Each later call re-checks that frozen intent and
 * publishes at most one missing record file. Once all record files exist, it tags identities,
 * relinks the anchor and writes adopt-done.json, whose presence marks completion.
 * ResumeAnchorBirth separately re-records an untouched anchor whose receipt is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Plugin.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        private const string AnvilCompletedKey="mellarel.beyond.native-anvil.completed.v1";
        private static ZDO _nativeAnvilActor;

        private static System.Collections.Generic.IEnumerator<string> _anvilCompleted;
        private static string _anvilScanHead;
        private static int _ackVersion;
        private static int _retirementTurn;
        private static System.Collections.Generic.IEnumerator<string> _ownerCompleted;
        private static System.Collections.Generic.IEnumerator<string> _hostCompleted;
        private static string _ownerScanRaw;
        private static string _hostScanVersion;
        private static long _completionWorld;
        private static long _completionOwner;
        private const string AskRpc="Beyond_Pov6IslandAsk", ReplyRpc="Beyond_Pov6IslandReply";
        private static ZRoutedRpc _registered;
        private static bool _busy;
        private static float _requestUntil;
        private static Request _clientWaiting;
        private static long _clientWorld;
        private static Packet _receiving;
        /// <summary>
        /// Prefix for the four identity fields (schema, world, user, id) that the adoption identity
        /// check reads from each actor.
        /// </summary>
        private const string Identity="mellarel.beyond.pov6.island.identity.";
        /// <summary>
        /// 8*65536 evaluates to 524288.
        /// </summary>
        private const int MaximumJson=8*65536;
        private const string ReceiptPrefix="mellarel.beyond.pov6.service.";

        internal static Func<ZDO,bool> LocalAllowed;
        internal static Func<ZDO,string> LocalContext;

        /// <summary>
        /// AdoptNativeIsland refuses any SelectedEpoch other than this. ValidateAdoptionActor
        /// expects the ":pov67:" segment in each actor's pt.enc.id.
        /// </summary>
        internal const int IslandEpoch=67;
        private static long _selectedWorld;
        private static float _nextStorageWarning;

        private static string AdoptionPath{get{return Path.Combine(WorldDirectory,"adopt.json");}}
        private static string AdoptionDone{get{return Path.Combine(WorldDirectory,"adopt-done.json");}}
        /// <summary>
        /// Becomes true as soon as the first adoption call has frozen its intent, even while
        /// publication is still unfinished.
        /// </summary>
        internal static bool AdoptionStarted{get{return File.Exists(AdoptionPath);}}

        /// <summary>
        /// Returns false while work remains and true only when adopt-done.json exists and matches.
        /// The caller must keep calling with a fresh census until it gets true. With five services
        /// the first call writes the intent, the next fifteen each write one of the fifteen record
        /// files, and the seventeenth tags, relinks and completes.
        /// </summary>
        internal static bool AdoptNativeIsland(ZDO anchor,Dictionary<string,ZDO> found,bool complete,bool unbound)
        {
            // The census must be complete, with no unbound entry, and its "anchor" entry must be
            // the same object as the anchor argument.
            if(ZNet.instance==null||!ZNet.instance.IsServer()||SelectedEpoch!=IslandEpoch||!complete||unbound||
               !found.TryGetValue("anchor",out ZDO candidate)||!ReferenceEquals(candidate,anchor))
                throw new InvalidDataException("Native island adoption needs complete unique island and displaced-trader censuses.");
            // The adoption files and their .tmp and .bak siblings are validated before their
            // existence is tested, so a link in their place stops the run early.
            GuardAdoptionPath(AdoptionPath);
            GuardAdoptionPath(AdoptionDone);
            RequirePrimaryForFamily(AdoptionPath);
            RequirePrimaryForFamily(AdoptionDone);
            if(!File.Exists(AdoptionPath))
            {
                // At least the anchor plus one service actor is needed.
                if(found.Count<2) throw new InvalidDataException("Native island adoption requires an existing service record.");
                // A freshly frozen baseline may never overwrite an anchor birth store that already
                // exists.
                if(!AnchorBirthStoreAbsent()) throw new InvalidDataException("Existing island receipts cannot be replaced by a native baseline.");
                foreach(string service in found.Keys)
                {
                    GuardAdoptionPath(Path.Combine(WorldDirectory,service+".json"));
                    GuardAdoptionPath(CreatedOriginalPath(service));
                    GuardAdoptionPath(CreatedIdentityPath(service));
                }
                Dictionary<string,(long user,uint id)> address=found.ToDictionary(pair=>pair.Key,
                    pair=>CanonicalAddress(pair.Value),StringComparer.Ordinal);
                // Two services resolving to the same canonical address or native uid would
                // collapse into one record, so both kinds of duplicate abort the run.
                if(address.Values.Distinct().Count()!=found.Count ||
                   found.Values.Select(actor=>actor.m_uid).Distinct().Count()!=found.Count)
                    throw new InvalidDataException("Native island adoption found duplicate canonical or native actor identities; originals retained.");
                JObject actors=new JObject();
                // Ordinal key order keeps the frozen JSON deterministic, which matters because its
                // hash is stored later in adopt-done.json.
                foreach(KeyValuePair<string,ZDO> pair in found.OrderBy(pair=>pair.Key,StringComparer.Ordinal))
                {
                    ValidateAdoptionActor(anchor,pair.Value,pair.Key);
                    (long user,uint id)old=address[pair.Key];
                    long user=old.user;
                    uint id=old.id;
                    int index=Array.IndexOf(Pov6IslandServices.Services,pair.Key);
                    // Only services at positions 0 to 3 of Pov6IslandServices.Services get a newly
                    // minted authority. Every other service keeps its old address.
                    if(index>=0 && index<4)
                    {
                        // Takes the first eight GUID bytes as the user and bytes 8 to 11 as the
                        // id. It retries on a zero value, or on a user already held by any old
                        // address or any row minted earlier.
                        do
                        {
                            Guid minted=Guid.NewGuid();
                            byte[] bytes=minted.ToByteArray();
                            user=BitConverter.ToInt64(bytes,0);
                            id=BitConverter.ToUInt32(bytes,8);
                        }while(user==0||id==0||address.Values.Any(value=>value.user==user)||
                               actors.Properties().Any(row=>(long)row.Value["user"]==user));
                    }
                    // The serialized native ZDO is kept in base64 so the original actor survives
                    // inside the intent document.
                    ZPackage package=new ZPackage();
                    pair.Value.Serialize(package);
                    // Each row has exactly nine properties, which the second phase checks for. The
                    // anchor row stores its level and origin, while service rows store a fresh
                    // ActorState with a random challenge.
                    actors[pair.Key]=new JObject{
                        ["oldUser"]=old.user,["oldId"]=old.id,["user"]=user,["id"]=id,
                        ["nativeUser"]=pair.Value.m_uid.UserID,["nativeId"]=pair.Value.m_uid.ID,
                        ["snapshot"]=package.GetBase64(),
                        ["position"]=pair.Value.GetPosition().ToString("R"),
                        ["state"]=pair.Key=="anchor" ? AdoptionAnchor(anchor,user,id) : JObject.FromObject(new ActorState{
                            world=ZNet.instance.GetWorldUID(),epoch=SelectedEpoch,service=pair.Key,
                            actorUser=user,actorId=id,native=Fingerprint(pair.Value),
                            challenge=Guid.NewGuid().ToString("N")})
                    };
                }
                // Records services that the anchor still links to but that the census did not
                // find, provided they may be frozen as absent retired services.
                JObject missing=new JObject();
                foreach(string service in Pov6IslandServices.Services)
                {
                    // Present services, and services the anchor never linked, need no entry.
                    if(found.ContainsKey(service) || anchor.GetZDOID("mellarel.beyond.pov6.island."+service).IsNone()) continue;
                    ZDOID target=anchor.GetZDOID("mellarel.beyond.pov6.island."+service);
                    if(!IslandAdoptionEvidence.CanFreezeMissing(service,complete,unbound,false,
                        target.UserID,target.ID))
                        throw new InvalidDataException("Native island adoption is missing linked "+service+"; no replacement was made.");
                    RequireAbsentRetiredFamilies(service);
                    missing[service]=new JObject{["linkUser"]=target.UserID,["linkId"]=target.ID};
                }
                // Schema 2 marks an intent that carries a missingRetired section.
                JObject intent=new JObject{
                    ["schema"]=missing.Count==0 ? 1 : 2,
                    ["world"]=ZNet.instance.GetWorldUID(),
                    ["epoch"]=SelectedEpoch,
                    ["scope"]="current-native-baseline-new-merchant-authority-no-history-replay",
                    ["actors"]=actors};
                if(missing.Count!=0) intent["missingRetired"]=missing;
                PublishAdoption(AdoptionPath,intent);
                // Only the intent was written; nothing else has changed yet.
                return false;
            }
            // Second phase: everything below re-derives from the frozen intent rather than from
            // fresh minting.
            JObject value=CompletionRead<JObject>(AdoptionPath),actors2;
            JObject missing2;
            if(!IslandAdoptionEvidence.Intent(value,ZNet.instance.GetWorldUID(),SelectedEpoch,
                   out actors2,out missing2))
                throw new InvalidDataException("Native island adoption intent guard failed: unsupported world/epoch/baseline proof; originals retained.");
            JObject intentDocument=value;
            bool allDone=File.Exists(AdoptionDone);
            // The completion document binds to the SHA of the exact intent JSON, so any later edit
            // to adopt.json breaks the completion proof.
            JObject done=new JObject{["schema"]=1,["intent"]=Hash(Json(intentDocument)),["world"]=ZNet.instance.GetWorldUID()};
            if(allDone && !IslandAdoptionEvidence.Completed(intentDocument,
                   CompletionRead<JObject>(AdoptionDone),ZNet.instance.GetWorldUID(),SelectedEpoch,
                   Hash(Json(intentDocument))))
                throw new InvalidDataException("Native island adoption completion guard failed: frozen intent/world/epoch proof differs.");
            if(allDone) return true;
            // A service frozen as missing must still be absent, and its retired file families must
            // still not exist.
            if(!IslandAdoptionEvidence.CensusMatches(missing2,found.Keys))
                throw new InvalidDataException("Unfinished native island adoption census guard failed: a frozen missing service is now present; originals retained.");
            foreach(JProperty frozenMissing in missing2.Properties()) RequireAbsentRetiredFamilies(frozenMissing.Name);
            if(actors2.Count!=found.Count) throw new InvalidDataException("An unfinished native island adoption has a differing actor census; originals retained.");
            foreach(KeyValuePair<string,ZDO> pair in found)
            {
                // The nine-property count matches the rows built in the first phase. A row without
                // a non-empty snapshot means the preserved original is gone.
                if(!(actors2[pair.Key] is JObject row) || row.Count!=9 || row["snapshot"]==null || row["snapshot"].Type!=JTokenType.String ||
                    string.IsNullOrEmpty((string)row["snapshot"])) throw new InvalidDataException("Native island adoption lacks its preserved original actor.");
                ValidateAdoptionActor(anchor,pair.Value,pair.Key);
                long oldUser=(long)row["oldUser"],frozenUser=(long)row["user"];
                uint oldId=(uint)row["oldId"],frozenId=(uint)row["id"];
                // The actor's stored identity fields may only be in the state expected at its old
                // target or at its frozen new target.
                if(!Pov6IslandIdentityRules.AdoptionTransition(ZNet.instance.GetWorldUID(),oldUser,oldId,frozenUser,frozenId,
                       pair.Value.GetInt(Identity+"schema",0),pair.Value.GetLong(Identity+"world",0),
                       pair.Value.GetLong(Identity+"user",0),pair.Value.GetLong(Identity+"id",0)))
                    throw new InvalidDataException("Native island adoption "+pair.Key+" identity guard failed: schema/world/user/id changed outside its frozen old/new targets.");
                JObject state=(JObject)row["state"];
                int index=Array.IndexOf(Pov6IslandServices.Services,pair.Key);
                bool merchant=index>=0&&index<4;
                // Merchants (positions 0 to 3) must have moved to a different user. All other
                // services must keep both their old user and old id.
                if((!merchant&&(frozenUser!=oldUser||frozenId!=oldId)) ||
                   (merchant&&frozenUser==oldUser))
                    throw new InvalidDataException("Native island adoption has an invalid trader/private-station authority target.");
                if(pair.Key=="anchor")
                {
                    if(!AnchorMetadata(pair.Value,state) || (long?)state["user"]!=frozenUser ||
                       (uint?)state["id"]!=frozenId)
                        throw new InvalidDataException("Native island adoption anchor baseline differs from its retained authority.");
                    continue;
                }
                // A non-anchor baseline must still be an untouched fresh authority: schema 2, zero
                // sequences, nothing pending, no extras. Its actor contents must also still match.
                ActorState saved=((JToken)state).ToObject<ActorState>() ??
                    throw new InvalidDataException("Native island actor baseline is empty.");
                if(saved.schema!=2 || saved.sequence!=0 || saved.retiredSequence!=0 ||
                   saved.pending!=null || saved.lastDone!=null || (saved.extra?.Count??0)>0 ||
                   saved.actorUser!=frozenUser || saved.actorId!=frozenId ||
                   ActorContentsProblem(pair.Value,saved,pair.Key).Length>0)
                    throw new InvalidDataException("Native island actor baseline is not its exact fresh authority and current property; no publication or rebind was made.");
            }
            // Each service yields three files: its record, its created original (both holding the
            // state), and a created identity holding the new user and id plus the hash of that
            // state.
            Dictionary<string,JObject> artifacts=new Dictionary<string,JObject>(StringComparer.Ordinal);
            foreach(JProperty property in actors2.Properties())
            {
                JObject statePayload=(JObject)property.Value["state"];
                string service=property.Name;
                artifacts.Add(Path.Combine(WorldDirectory,service+".json"),statePayload);
                artifacts.Add(CreatedOriginalPath(service),statePayload);
                artifacts.Add(CreatedIdentityPath(service),new JObject{["schema"]=1,
                    ["world"]=ZNet.instance.GetWorldUID(),["service"]=service,
                    ["user"]=property.Value["user"],["id"]=property.Value["id"],
                    ["original"]=Hash(Json(statePayload))});
            }
            // The comparer ignores case so that the directory scan below matches paths regardless
            // of casing. The two adoption files are always allowed.
            HashSet<string> expected=new HashSet<string>(artifacts.Keys,StringComparer.OrdinalIgnoreCase){AdoptionPath,AdoptionDone};
            // Any file or directory under the world directory outside this set, such as leftover
            // .tmp files, aborts the run. Files not yet written are fine, since only extras are
            // rejected.
            CheckAdoptionContents(WorldDirectory,expected,0);
            foreach(KeyValuePair<string,JObject> artifact in artifacts)
            {
                GuardAdoptionPath(artifact.Key);
                // Publishes just one missing file per call and returns, so an interruption leaves
                // at most one unfinished write to be caught on the next call.
                if(!File.Exists(artifact.Key)) { PublishAdoption(artifact.Key,artifact.Value); return false; }
                // A file that already exists must equal its frozen content exactly; it is never
                // rewritten.
                if(!JToken.DeepEquals(CompletionRead<JObject>(artifact.Key),artifact.Value))
                    throw new InvalidDataException("Native island adoption publication differs from its frozen baseline; original retained.");
            }
            // Identities are tagged only after every record file exists, and the anchor is tagged
            // with its own frozen user and id.
            foreach(JProperty property in actors2.Properties())
            {
                ZDO actor=found[property.Name];
                TagIdentity(actor,(long)property.Value["user"],(uint)property.Value["id"]);
            }
            // The anchor is relinked to each adopted service actor's native uid.
            foreach(JProperty property in actors2.Properties().Where(row=>row.Name!="anchor"))
                anchor.Set("mellarel.beyond.pov6.island."+property.Name,found[property.Name].m_uid);
            // Written last, so its existence alone tells later calls that the whole adoption
            // finished.
            PublishAdoption(AdoptionDone,done);
            Debug.Log("Beyond recovered the existing native island baseline. Trader records and property retained; missing historical purchases were not replayed or refunded.");
            return true;
        }

        /// <summary>
        /// Returns true only for a retiring service that a finished adoption froze as missing, once
        /// its absence still agrees with the completion witness. It returns false when the service
        /// is not retiring, the adoption files are absent or the service was not frozen as missing,
        /// and it throws when the witness is unsupported or differs.
        /// </summary>
        private static bool CompletedMissingRetiredAdoption(string service,JObject original=null)
        {
            if(!Pov6IslandServices.RetiringService(service)) return false;
            GuardAdoptionPath(AdoptionPath);
            GuardAdoptionPath(AdoptionDone);
            RequirePrimaryForFamily(AdoptionPath);
            RequirePrimaryForFamily(AdoptionDone);
            if(!File.Exists(AdoptionPath) || !File.Exists(AdoptionDone)) return false;
            JObject adoptedIntent=CompletionRead<JObject>(AdoptionPath);
            JObject ignoredActors,missingBaseline;
            if(!IslandAdoptionEvidence.Intent(adoptedIntent,ZNet.instance.GetWorldUID(),SelectedEpoch,
                  out ignoredActors,out missingBaseline))
                throw new InvalidDataException("Native island adoption witness is unsupported; originals retained.");
            if(!missingBaseline.ContainsKey(service)) return false;
            RequireAbsentRetiredFamilies(service);
            // When no original is passed in, the stored anchor record serves as the original.
            if(original==null) original=Read<JObject>(Path.Combine(WorldDirectory,"anchor.json"));
            if(!IslandAdoptionEvidence.CanLeaveAbsent(adoptedIntent,
                   CompletionRead<JObject>(AdoptionDone),original,ZNet.instance.GetWorldUID(),
                   SelectedEpoch,service,Hash(Json(adoptedIntent))))
                throw new InvalidDataException("Missing retired island service differs from its completed native adoption witness; originals retained.");
            return true;
        }

        /// <summary>
        /// Throws for an active service. For a retiring one it requires that none of its six
        /// record, identity, original, factory-start or retirement file families exist.
        /// </summary>
        private static void RequireAbsentRetiredFamilies(string service)
        {
            if(!Pov6IslandServices.RetiringService(service))
                throw new InvalidDataException("An active island service cannot use an absent retired baseline.");
            IslandAdoptionEvidence.RequireAbsentFamilies(new[]{ActorPath(service),
                CreatedIdentityPath(service),CreatedOriginalPath(service),Path.Combine(WorldDirectory,
                    "identity-v1","originals",service+".json"),Path.Combine(WorldDirectory,
                    service+"-factory-started.json"),Path.Combine(WorldDirectory,
                    service+"-retirement-v1.json")});
        }

        /// <summary>
        /// The origin defaults to the zero vector and the level to 0 when the anchor lacks them.
        /// ValidateAdoptionActor rejects such a level, and an origin that is not outdoors.
        /// </summary>
        private static JObject AdoptionAnchor(ZDO anchor,long user,uint id)
        {
            Vector3 origin=anchor.GetVec3("mellarel.beyond.pov6.island.origin",Vector3.zero);
            return new JObject{["schema"]=1,["world"]=ZNet.instance.GetWorldUID(),
                ["epoch"]=SelectedEpoch,["user"]=user,["id"]=id,
                ["level"]=anchor.GetInt("mellarel.beyond.pov6.island.level",0),["x"]=origin.x,["y"]=origin.y,["z"]=origin.z};
        }

        /// <summary>
        /// Every actor needs persistence, schema 1, the selected epoch and a matching service tag.
        /// The anchor must also be outdoors-anchored with a level from 1 to 1000. For world 12345
        /// and service ragn the expected encounter id is "beyond-island:12345:pov67:ragn". Only
        /// ragn may stand outside the hub space.
        /// </summary>
        private static void ValidateAdoptionActor(ZDO anchor,ZDO actor,string service)
        {
            string key="mellarel.beyond.pov6.island.";
            Vector3 origin=anchor.GetVec3(key+"origin",Vector3.zero);
            if(!actor.Persistent || actor.GetInt(key+"schema",0)!=1 || actor.GetInt(key+"epoch",0)!=SelectedEpoch ||
               actor.GetString(key+"service","")!=service || !SharedTraderHubSpace.Outdoor(origin) ||
               anchor.GetInt(key+"level",0)<1 || anchor.GetInt(key+"level",0)>1000)
                throw new InvalidDataException("Native island baseline has unsupported world/epoch/setup metadata: "+service);
            if(service=="anchor")
            {
                if(actor.GetPrefab()!="PoV_HallMapShop".GetStableHashCode() ||
                   !SharedTraderHubSpace.Contains(actor.GetPosition()))
                    throw new InvalidDataException("Native island baseline anchor has differing prefab or placement.");
            }
            else if(!Pov6IslandServices.Matches(actor,service) ||
                    (actor.GetString(key+"phase","") != "ready" && actor.GetString(key+"phase","") != "waiting") ||
                    !actor.GetVec3(key+"origin",Vector3.zero).Equals(origin) ||
                    actor.GetInt("pt.enc.lvl",0)<1 || actor.GetInt("pt.enc.lvl",0)>1000 ||
                    actor.GetString("pt.enc.id","")!="beyond-island:"+ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)+":pov67:"+service ||
                    (service!="ragn" && !SharedTraderHubSpace.Contains(actor.GetPosition())))
                throw new InvalidDataException("Native island baseline actor relationship is unsupported: "+service);
        }

        /// <summary>
        /// Covers the path itself and its .tmp and .bak siblings, so an interrupted write cannot
        /// hide behind a link either.
        /// </summary>
        private static void GuardAdoptionPath(string path)
        {
            foreach(string suffix in new[] {"", ".tmp", ".bak"})
            {
                RecoveryFilePaths.Validate(path+suffix);
                StoragePathGuard.RejectLinks(path+suffix);
            }
        }

        private static void PublishAdoption(string path,JObject value)
        {
            GuardAdoptionPath(path);
            IslandAnchorBirthEvidence.WriteOnce(path,Json(value));
        }

        /// <summary>
        /// Recurses through depths 0 to 4. A directory is accepted only when some allowed file lies
        /// beneath it, and every file must appear in the allowed set.
        /// </summary>
        private static void CheckAdoptionContents(string path,HashSet<string> allowed,int depth)
        {
            if(depth>4) throw new InvalidDataException("Unexpected nested native island adoption evidence retained.");
            StoragePathGuard.RejectLinks(path);
            foreach(string entry in Directory.EnumerateFileSystemEntries(path))
            {
                StoragePathGuard.RejectLinks(entry);
                if(Directory.Exists(entry))
                {
                    if(!allowed.Any(file=>file.StartsWith(entry+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException("Unexpected native island adoption directory retained: "+entry);
                    CheckAdoptionContents(entry,allowed,depth+1);
                }
                else if(!allowed.Contains(entry))
                    throw new InvalidDataException("Interrupted or unknown native island adoption evidence retained: "+entry);
            }
        }

        /// <summary>
        /// The birth store is checked under LegacyWorldDirectory, not WorldDirectory.
        /// </summary>
        internal static bool AnchorBirthStoreAbsent()
        {
            return IslandAnchorBirthEvidence.StoreAbsent(LegacyWorldDirectory);
        }

        /// <summary>
        /// Three anchor documents times three suffixes give nine checked paths.
        /// </summary>
        internal static void ValidateAnchorBirthPaths()
        {
            foreach(string document in new[]{Path.Combine(WorldDirectory,"anchor.json"),CreatedIdentityPath("anchor"),CreatedOriginalPath("anchor")})
                foreach(string suffix in new[]{"",".tmp",".bak"})
                {
                    RecoveryFilePaths.Validate(document+suffix);
                    StoragePathGuard.RejectLinks(document+suffix);
                }
        }

        /// <summary>
        /// Re-records an anchor only when the census evidence allows it, no birth store exists, and
        /// the anchor is exactly as first placed: two units below the hub center, identity
        /// rotation, level from 1 to 1000.
        /// </summary>
        internal static void ResumeAnchorBirth(ZDO anchor,int found,bool completeCensus,bool unboundGambler)
        {
            if(ZNet.instance==null || !ZNet.instance.IsServer() ||
               !IslandAnchorBirthEvidence.Census(SelectedEpoch,found,completeCensus,unboundGambler) ||
               !AnchorBirthStoreAbsent())
                throw new InvalidDataException("Missing island anchor receipt cannot resume an unproved or occupied setup; native property retained.");
            Vector3 origin=anchor.GetVec3("mellarel.beyond.pov6.island.origin",Vector3.zero);
            int level=anchor.GetInt("mellarel.beyond.pov6.island.level",0);
            if(anchor.GetPrefab()!="PoV_HallMapShop".GetStableHashCode() || !anchor.Persistent || anchor.Type!=ZDO.ObjectType.Default ||
               anchor.Distant || !anchor.GetPosition().Equals(SharedTraderHubSpace.Center - Vector3.up*2) || !anchor.GetRotation().Equals(Quaternion.identity) ||
               anchor.GetInt("mellarel.beyond.pov6.island.schema",0)!=1 || anchor.GetString("mellarel.beyond.pov6.island.service","")!="anchor" ||
               anchor.GetInt("mellarel.beyond.pov6.island.epoch",0)!=IslandEpoch ||
               level<1 || level>1000 || !SharedTraderHubSpace.Outdoor(origin))
                throw new InvalidDataException("Missing island anchor receipt has differing native setup metadata; records retained.");
            // Refuses while a connected peer other than this server owns the anchor; an owner that
            // is not connected does not block.
            if(!anchor.IsOwner() && ZNet.instance.GetPeer(anchor.GetOwner())!=null)
                throw new InvalidDataException("Unfinished island setup is still owned by another connected peer.");
            FastIterableKeyValues<int,float> floats=default;
            FastIterableKeyValues<int,Vector3> vectors=default;
            FastIterableKeyValues<int,Quaternion> rotations=default;
            FastIterableKeyValues<int,int> integers=default;
            FastIterableKeyValues<int,long> longs=default;
            FastIterableKeyValues<int,string> strings=default;
            FastIterableKeyValues<int,byte[]> byteArrays=default;
            ZDOConnection connection=default;
            // Reads every stored field of the anchor so that anything beyond the five birth fields
            // can be detected.
            ZDOExtraData.GetData(anchor.m_uid,ref floats,ref vectors,ref rotations,
                ref integers,ref longs,ref strings,
                ref byteArrays,ref connection);
            // Floats, rotations, longs, byte arrays and a connection are counted together and
            // passed as one total. Integer, vector and string keys are passed individually so they
            // can be matched against the five allowed hashes.
            int total=floats.Count+rotations.Count+longs.Count+byteArrays.Count+(connection!=null?1:0);
            if(!IslandAnchorBirthEvidence.OnlyBirthFields(
                Enumerable.Range(0,integers.Count).Select(index=>integers[index].Key),
                Enumerable.Range(0,vectors.Count).Select(index=>vectors[index].Key),
                Enumerable.Range(0,strings.Count).Select(index=>strings[index].Key),total,
                "mellarel.beyond.pov6.island.schema".GetStableHashCode(),
                "mellarel.beyond.pov6.island.epoch".GetStableHashCode(),
                "mellarel.beyond.pov6.island.level".GetStableHashCode(),
                "mellarel.beyond.pov6.island.origin".GetStableHashCode(),
                "mellarel.beyond.pov6.island.service".GetStableHashCode()))
                throw new InvalidDataException("Missing island anchor receipt has native identity, links, property or unknown fields; no setup was repeated.");
            // Paths and store absence are checked again right before writing, because files may
            // have appeared since the first check.
            ValidateAnchorBirthPaths();
            if(!AnchorBirthStoreAbsent()) throw new IOException("Island setup evidence appeared during recovery; originals retained.");
            RecordAnchor(anchor);
            Debug.Log("Beyond resumed the same unused island setup anchor; no service, purchase, inventory or saved progress was reset.");
        }

        /// <summary>
        /// Lives under the character's data directory keyed by player id, not under the world
        /// directory.
        /// </summary>
        private static string AnvilPending(Player player)
        {
            return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()),"pov6-island","anvil-pending.json");
        }

    }
}
