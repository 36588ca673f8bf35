/*
 * Keeps host-side evidence that kill XP was earned from tracked creatures, and captures the exact
 * native XP amounts through Harmony patches. The server registers each creature as a birth, writes
 * it to the host ledger file and stamps its ZDO with the event id. Clients wrap native award,
 * share, receive and AddXp calls in scopes held in the shared statics _source, _receiving and
 * _capture; each scope links to the one it replaced, so nested calls unwind in order. On the host,
 * OwnerHello opens a publication stream per character, AcceptPublication queues the submissions
 * and TickPublications settles them through ProcessPublication. Initialize must succeed first,
 * because every entry point returns early while _ready is false.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using BepInEx.Logging; using HarmonyLib; using Valheiman.Api; using UnityEngine; using Beyond.Core; using Beyond.Plugin; using Beyond.Plugin.Runtime; using Beyond.Plugin.World;
using ProphecyPacket = Beyond.Plugin.Runtime.ProphecyPacket;
namespace Beyond.Plugin.Integration {
internal static partial class ProphecyXpBridge {
    /// <summary>
    /// Checks that the flag combination matches a host policy before anything is written. A paid
    /// Rift birth must be a non-early Rift at floor 20. A halved-Favor birth must have Rift equal
    /// to EarlyRift, so it is either a plain numbered birth or an early Rift. Callers catch the
    /// exception through Fault, so a rejected birth is never added to Births.
    /// </summary>
    private static void PersistBirth(HostLedger host,Birth birth){
        if(birth.EarlyRift){
            if(!host.EarlyRiftPolicy || !birth.Rift || birth.Floor!=RiftTierProfile.LootFloor(0))
                throw new InvalidDataException("Early Rift birth lacks its durable Prophecy policy fence.");
        }
        if(birth.PaidRift){
            if(!host.PaidRiftPolicy || !birth.Rift || birth.EarlyRift || birth.Floor!=20)
                throw new InvalidDataException("Paid Rift birth lacks its durable Prophecy policy fence.");
        }
        if(birth.HalfFavor){
            if(!host.HalfFavorPolicy || birth.PaidRift || birth.Rift!=birth.EarlyRift)
                throw new InvalidDataException("Halved Favor birth lacks its durable Prophecy policy fence.");
        }
        host.File.Append("birth-v2",new BirthCheckpoint{Event=birth.Event,Run=birth.Run,User=birth.Id.UserID,Id=birth.Id.ID,Authority=birth.Authority,Prefab=birth.Prefab,Floor=birth.Floor,Named=birth.Named,Rift=birth.Rift,EarlyRift=birth.EarlyRift,PaidRift=birth.PaidRift,HalfFavor=birth.HalfFavor}); host.Dirty=true;
    }
    /// <summary>
    /// Runs on the server only. A birth that already has a proof is left alone, so its evidence is
    /// kept. The "birth-done" entry is appended first; if the append throws, the in-memory birth
    /// and its observations stay in place.
    /// </summary>
    internal static void RetireRiftBirth(string run,ZDOID actor){
        if(!_ready || _hostEvidence is null || !(ZNet.instance?.IsServer()==true)) return;
        string id=EventId(CurrentWorld,run,actor);
        if(!Births.TryGetValue(id,out var b) || !b.Rift || b.Run!=run || _hostEvidence.Proofs.ContainsKey(id)) return;
        try{_hostEvidence.File.Append("birth-done",new Done{EventId=id});Births.Remove(id);RemoveHostObservations(_hostEvidence,id);_hostEvidence.Dirty=true;}
        catch(Exception error){Fault(error);}
    }
    internal static void RetireRun(string run){
        // The run must be a 32-digit GUID with no separators ("N" format). This entry point does
        // not check for a server.
        if(!_ready || _hostEvidence is null || !Guid.TryParseExact(run,"N",out _)) return;
        try{_hostEvidence.File.Append("run-retired",new Done{EventId=run});ApplyRunRetirement(_hostEvidence,run);}
        catch(Exception error){Fault(error);}
    }
    /// <summary>
    /// sequence is kept as generation and stored as LegacyLast, while packet.Generation is the
    /// publisher generation; the two are different counters.
    /// </summary>
    private static void OwnerHello(long sender,long character,ProphecyPacket packet){
        HostLedger host=Host(); string stream=packet.Stream; long generation=packet.Sequence; string epoch=string.Empty;
        // Drops the hello unless the character is nonzero, the stream is an N-format GUID, the
        // sequence is non-negative and the runtime's epoch for the character equals packet.Epoch.
        if(character==0 || !Guid.TryParseExact(stream,"N",out _) || generation<0 || !(BeyondPlugin.Instance?.Runtime?.TryCharacterEpoch(character,out epoch)==true) || epoch!=packet.Epoch) return;
        // A different stream is already registered and this hello is not newer, so the sender is
        // told to adopt the current stream as its baseline.
        if(host.Publications.TryGetValue(character,out var current) && current.Id!=stream && packet.Generation<=current.Generation){Send(sender,new ProphecyPacket{Kind="baseline",Character=character,Stream=current.Id,Generation=current.Generation});return;}
        // A newer generation from an unknown or different stream resets the publisher. When no
        // stream exists, equal is null and PreviousStream becomes empty.
        if(packet.Generation>0 && (!host.Publications.TryGetValue(character,out var equal) || equal.Id!=stream)){
            ApplyPublisherReset(host,new PublisherReset{Character=character,Generation=packet.Generation,PreviousStream=equal?.Id??string.Empty,Stream=stream,DismissedBefore=packet.DismissedBefore,AbandonBefore=packet.AbandonBefore,CharacterEpoch=packet.Epoch},true);return;
        }
        // Redelivery of the same stream must match exactly. A negative LegacyLast means it was
        // never set, and it is filled in only once through a "publisher-v2" checkpoint.
        if(host.Publications.TryGetValue(character,out var redelivery)){
            if(redelivery.Id!=stream || redelivery.Generation!=packet.Generation || redelivery.DismissedBefore!=packet.DismissedBefore || (redelivery.LegacyLast>=0 && redelivery.LegacyLast!=generation)) return;
            if(redelivery.LegacyLast>=0) return;
            var update=PublisherCheckpoint(character,redelivery); update.LegacyLast=generation; host.File.Append("publisher-v2",update); redelivery.LegacyLast=generation;
        } else {
            // First hello at generation 0: a new stream is logged as "publisher-v3" and then
            // restored into memory from that same checkpoint.
            var start=new PublicationCheckpoint{Character=character,Stream=stream,LegacyLast=generation,Generation=packet.Generation,DismissedBefore=packet.DismissedBefore,AbandonBefore=packet.AbandonBefore};
            host.File.Append("publisher-v3",start);RestorePublisher(host,start);
        }
        host.Dirty=true;
    }
    private static void AcceptPublication(long sender,long character,ProphecyPublication publication){
        // ValidatePublication runs before the character checks, so a malformed payload throws even
        // when it would otherwise be ignored.
        ValidatePublication(publication); if(character==0 || character!=publication.Character) return;HostLedger host=Host();
        if(!host.Publications.TryGetValue(character,out var stream) || stream.Id!=publication.Stream) return;
        // An already completed sequence only triggers a resend of the current acknowledgement,
        // which lets a sender that lost the ack move on.
        if(stream.Frontier.Done(publication.Sequence)){Send(sender,new ProphecyPacket{Kind="published",Stream=stream.Id,Sequence=stream.Frontier.Ack});return;}
        if(!stream.Frontier.InWindow(publication.Sequence))return;
        // A repeated sequence must serialize to the same JSON as the pending copy; a changed
        // payload throws instead of replacing it.
        if(stream.Pending.TryGetValue(publication.Sequence,out var existing)){if(ProtocolJson.Write(existing)!=ProtocolJson.Write(publication))throw new InvalidDataException("A prophecy submission changed its durable payload.");return;}
        host.File.Append("publication",publication); stream.Pending.Add(publication.Sequence,publication);host.PendingPublications.Enqueue((character,publication.Sequence));host.Dirty=true;
    }
    /// <summary>
    /// Returns true when the publication is settled and can be retired, and false when it must stay
    /// queued for a later tick.
    /// </summary>
    private static bool ProcessPublication(HostLedger host,long character,ProphecyPublication publication){
        string id=PublicationEvent(publication);
        host.Proofs.TryGetValue(id,out HostProof?proof); bool born=Births.TryGetValue(id,out var birth) && ActiveRun(birth.Run);
        // With no proof and no birth in an active run, a non-legacy publication is dropped (true)
        // and a legacy one waits (false).
        if(proof is null && !born)return !publication.Legacy;
        // A death is settled once a proof exists. Otherwise it is handed to the peer whose
        // installed character matches, and it counts as settled only if that produced a proof.
        if(publication.Kind=="death"){if(proof is not null)return true;var packet=publication.Death!;long peer=Peers().FirstOrDefault(p=>Peer(p,out long installed)&&installed==character);
            if(peer!=0)AcceptNumberedDeath(peer,packet);return host.Proofs.ContainsKey(id);}
        if(proof is null && publication.Kind!="observed")return false;
        // A manifest counts only if its source is listed in the proof and the character at that
        // same index is the publisher; a mismatch is dropped as settled. A stored manifest for the
        // same key must agree on Broadcast and LocalDone.
        if(publication.Kind=="manifest"){var completion=publication.Completion!;int index=Array.IndexOf(proof!.Proof.Sources,completion.Source);if(index<0||proof.Proof.SourceCharacters[index]!=character)return true;string key=SourceKey(id,completion.Source);if(host.Sources.TryGetValue(key,out var installed)){if(installed.Broadcast!=completion.Broadcast||installed.LocalDone!=completion.LocalDone)throw new InvalidDataException("Conflicting prophecy source manifest retained.");}else{host.File.Append("source",completion);host.Sources.Add(key,completion);host.Dirty=true;}return true;}
        // Once a proof exists, an observation from a character or source outside that proof is
        // dropped as settled.
        ProphecyObservation value=publication.Observation!;if(proof is not null && (!proof.Proof.Characters.Contains(character)||!proof.Proof.Sources.Contains(value.Source)))return true;string key2=ObservationKey(value);
        // A duplicate observation key must report the same ActualXp. New observations are capped
        // at 65536, and the cap throws rather than evicting older entries.
        if(host.Observations.TryGetValue(key2,out var old)){if(old.ActualXp!=value.ActualXp)throw new InvalidDataException("Conflicting accepted prophecy XP amount retained.");}
        else {if(host.Observations.Count>=65536)throw new InvalidDataException("Prophecy pending XP proof capacity reached; evidence retained.");host.File.Append("observed",value);host.Observations.Add(key2,value);IndexHostObservation(host,value);host.Dirty=true;}
        return true;
    }
    /// <summary>
    /// Runs every pending death for the run through ProcessPublication but ignores the result, so
    /// entries leave Pending only through TickPublications.
    /// </summary>
    private static void DrainPublishedNumberedDeaths(HostLedger host,string run){foreach(var stream in host.Publications)foreach(var publication in stream.Value.Pending.Values)if(publication.Kind=="death"&&publication.Death?.Run==run)ProcessPublication(host,stream.Key,publication);}
    private static void TickPublications(HostLedger host){
        // count is fixed before the loop, so items re-queued during this tick are not seen again
        // until the next one. For example, with 3 queued and a larger Window, exactly 3 dequeues
        // happen even if one is pushed back.
        int count=Math.Min(Window,host.PendingPublications.Count);if(count==0)return;var changed=new HashSet<long>();
        // Queue entries whose stream or pending sequence no longer exists are skipped. A settled
        // item is logged as "published" before it is removed and its frontier advanced.
        for(int n=0;n<count;n++){var candidate=host.PendingPublications.Dequeue();if(!host.Publications.TryGetValue(candidate.Character,out var stream)||!stream.Pending.TryGetValue(candidate.Sequence,out var value))continue;if(!ProcessPublication(host,candidate.Character,value)){host.PendingPublications.Enqueue(candidate);continue;}host.File.Append("published",new Done{Character=candidate.Character,Sequence=candidate.Sequence});stream.Pending.Remove(candidate.Sequence);stream.Frontier.Complete(candidate.Sequence);host.Dirty=true;changed.Add(candidate.Character);}
        // Only peers whose character had at least one item settled in this tick receive the new
        // acknowledgement.
        foreach(long peer in Peers())if(Peer(peer,out long character)&&changed.Contains(character)&&host.Publications.TryGetValue(character,out var stream))Send(peer,new ProphecyPacket{Kind="published",Stream=stream.Id,Sequence=stream.Frontier.Ack});
    }

    internal static bool Ready=>_ready;internal static string? UnavailableReason=>_unavailable;internal static string PendingStatus=>_ready?ProtocolStatus:"Prophecy progress is unavailable with this mod setup.";
    /// <summary>
    /// Returns 0 when there is no network or world, and the source and capture paths treat 0 as not
    /// ready.
    /// </summary>
    private static long CurrentWorld=>ZNet.instance==null||ZNet.instance.GetWorld()is null?0:ZNet.instance.GetWorldUID();
    /// <summary>
    /// Builds an id such as "kill:42:&lt;run&gt;:7:3" for world 42, ZDO user 7 and id 3.
    /// </summary>
    private static string EventId(long world,string run,ZDOID id)=>"kill:"+world.ToString(CultureInfo.InvariantCulture)+":"+run+":"+id.UserID.ToString(CultureInfo.InvariantCulture)+":"+id.ID.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Requires exactly five fields, a total length of at most 150, a nonzero world, an N-format
    /// run, a nonzero user and a nonzero unsigned id with no sign or spaces. The world field may be
    /// negative.
    /// </summary>
    internal static bool ValidEvent(string? value){if(value is null||value.Length>150)return false;var p=value.Split(':');return p.Length==5&&p[0]=="kill"&&long.TryParse(p[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out long w)&&w!=0&&Guid.TryParseExact(p[2],"N",out _)&&long.TryParse(p[3],NumberStyles.Integer,CultureInfo.InvariantCulture,out long u)&&u!=0&&uint.TryParse(p[4],NumberStyles.None,CultureInfo.InvariantCulture,out uint i)&&i!=0;}
    private static bool DecodeEvent(string value,out long world,out string run,out ZDOID id){world=0;run=string.Empty;id=default;if(!ValidEvent(value))return false;var p=value.Split(':');world=long.Parse(p[1],CultureInfo.InvariantCulture);run=p[2];id=new ZDOID(long.Parse(p[3],CultureInfo.InvariantCulture),uint.Parse(p[4],CultureInfo.InvariantCulture));return true;}
    /// <summary>
    /// Accepts finite amounts from 0 up to 1,000,000,000 inclusive.
    /// </summary>
    private static bool ValidXp(double amount)=>!double.IsNaN(amount)&&!double.IsInfinity(amount)&&amount>=0&&amount<=1000000000;
    private static string BinaryIdentity(Assembly assembly)=>"assembly="+assembly.FullName+"; module="+assembly.ManifestModule.Name+"; MVID="+assembly.ManifestModule.ModuleVersionId.ToString();
    internal static void Initialize(ManualLogSource log,Func<ProphecyCredit,bool> acceptDurably){
        // Dispose runs first, so calling Initialize again starts from a clean state. Any failure
        // below unpatches everything applied so far and records the reason.
        HarmonyMethod H(string method)=>new HarmonyMethod(typeof(ProphecyXpBridge),method);Dispose();_log=log;_accept=acceptDurably;try{
            Assembly povAssembly=Pov6Compatibility.Require("Prophecy XP","progress","events");Assembly nativeAssembly=typeof(Character).Assembly;
            if(!Pov.Has("progress") || !Pov.Has("events")) throw new InvalidOperationException("Required PoV progression capabilities are unavailable.");
            // AddXp is matched on its exact six parameters and must be an instance method
            // returning void; any other shape aborts setup.
            Type s=povAssembly.GetType("PassiveTree.XpSources",true)!,shared=povAssembly.GetType("PassiveTree.SharedXp",true)!,progress=povAssembly.GetType("PassiveTree.Progress",true)!,hud=povAssembly.GetType("PassiveTree.UI.HudWidget",true)!;var award=Pov6Compatibility.XpAward(s);var ally=Pov6Compatibility.StaticMethod(s,"AllyKill",typeof(void),typeof(Character));var send=Pov6Compatibility.StaticMethod(shared,"Send",typeof(void),typeof(float),typeof(string),typeof(Vector3),typeof(bool));var receive=Pov6Compatibility.StaticMethod(shared,"OnAward",typeof(void),typeof(long),typeof(string));var xp=AccessTools.DeclaredMethod(progress,"AddXp",new[]{typeof(float),typeof(string),typeof(bool),typeof(Vector3?),typeof(bool),typeof(string)})??throw new MissingMethodException("Unsupported PoV Progress.AddXp instance contract.");if(xp.IsStatic||xp.ReturnType!=typeof(void))throw new MissingMethodException("Unsupported PoV Progress.AddXp instance contract.");var gained=Pov6Compatibility.StaticMethod(hud,"XpGained",typeof(void),typeof(bool),typeof(double));
            var death=ProphecyNativeCompatibility.Require(typeof(Character),nativeAssembly,"OnDeath",Type.EmptyTypes);
            var terminal=ProphecyNativeCompatibility.Require(typeof(ZDOMan),nativeAssembly,"HandleDestroyedZDO",typeof(ZDOID));
            // _ready is set only after every patch has been applied. The native death prefix uses
            // Priority.First so it runs before other prefixes on OnDeath.
            _patches=new Harmony("mellarel.beyond.prophecy-xp");_patches.Patch(award,H(nameof(AwardPrefix)),null,null,H(nameof(SourceFinalizer)));_patches.Patch(ally,H(nameof(SourcePrefix)),null,null,H(nameof(SourceFinalizer)));_patches.Patch(send,H(nameof(SendPrefix)));_patches.Patch(receive,H(nameof(ReceivePrefix)),null,null,H(nameof(ReceiveFinalizer)));_patches.Patch(xp,H(nameof(XpPrefix)),H(nameof(XpPostfix)),null,H(nameof(XpFinalizer)));_patches.Patch(gained,H(nameof(GainedPrefix)));var nativeDeath=H(nameof(NativeDeathPrefix));nativeDeath.priority=Priority.First;_patches.Patch(death,nativeDeath);_patches.Patch(terminal,H(nameof(NativeTerminalPrefix)),H(nameof(NativeTerminalPostfix)));_ready=true;_unavailable=string.Empty;log.LogInfo("Prophecy XP native hook signatures accepted: "+BinaryIdentity(nativeAssembly));
            log.LogInfo("Prophecy actual-kill-XP bridge enabled; required PoV capabilities and hook signatures passed. Native awards remain unchanged.");
        }catch(Exception error){_patches?.UnpatchSelf();_patches=null;_ready=false;_unavailable="Prophecies unavailable: "+error.Message;log.LogWarning(_unavailable);} }
    /// <summary>
    /// Succeeds only when the creature's ZDO carries a BirthKey equal to the id recomputed from the
    /// current world, its run and its uid. The local player must be alive and not in god mode or
    /// debug flight, and a cheated value of 2 is rejected.
    /// </summary>
    private static bool SourceActor(Character? body,out string eventId,out string run){eventId=run=string.Empty;if(!_ready||CurrentWorld==0||body==null||body.IsPlayer())return false;var local=Player.m_localPlayer;if(local==null||local.IsDead()||local.InGodMode()||local.IsDebugFlying())return false;var view=body.GetComponent<ZNetView>();if(view==null||!view.IsValid())return false;var z=view.GetZDO();run=z.GetString("mellarel.beyond.run");if(!Guid.TryParseExact(run,"N",out _)||z.GetInt(ZDOVars.s_cheated,0)==2||!PovAdapter.IsManagedCreature(z))return false;eventId=EventId(CurrentWorld,run,z.m_uid);return z.GetString(BirthKey)==eventId;}
    private static void AwardPrefix(Character __0,bool __1,out SourceScope? __state)=>SourcePrefix(__0,out __state);
    /// <summary>
    /// The outer scope is saved in __state and _source is cleared first, so a failure or an
    /// untracked creature leaves no active scope.
    /// </summary>
    private static void SourcePrefix(Character? __0,out SourceScope? __state){__state=_source;_source=null;try{if(!SourceActor(__0,out string id,out string run)||__0 is null)return;_source=new SourceScope{Previous=__state,Event=id,Run=run,Name=__0.m_name,Position=__0.transform.position,Peer=ZNet.GetUID()};}catch(Exception e){Fault(e);}}
    /// <summary>
    /// Always restores the outer scope. A source completion is stored only when the patched method
    /// did not throw, and the original exception is returned so it still propagates.
    /// </summary>
    private static Exception? SourceFinalizer(SourceScope? __state,Exception? __exception){var value=_source;_source=__state;if(__exception is null&&value is not null)try{StoreSource(new ProphecySourceCompletion{EventId=value.Event,World=CurrentWorld,Source=value.Peer,Broadcast=value.Broadcast,LocalDone=value.LocalDone});}catch(Exception e){Fault(e);}return __exception;}
    /// <summary>
    /// The share is tied to the current source only if the name matches, the position is within 0.1
    /// units (squared distance 0.01) and the amount is positive.
    /// </summary>
    private static void SendPrefix(float __0,ref string __1,Vector3 __2){var s=_source;if(!_ready||s is null||__1!=s.Name||(__2-s.Position).sqrMagnitude>0.01f||!(__0>0))return;
        // The token is appended only when shared XP is on and there are peers to receive it;
        // Broadcast records that it was sent.
        try{if(!PassiveTree.SharedXp.On||Player.m_localPlayer==null||ZRoutedRpc.instance is null||ZNet.instance==null||ZNet.instance.GetPeers().Count==0)return;__1+=TokenStart+s.Event+"]";s.Broadcast=true;}catch(Exception e){Fault(e);}
    }
    /// <summary>
    /// Expects the name to end with TokenStart, then an event id, then "]", using the last
    /// TokenStart. The name is truncated only if the id decodes to the current world, for example
    /// "Troll"+TokenStart+id+"]" becomes "Troll".
    /// </summary>
    private static bool Strip(ref string source,out string id,out string run){id=run=string.Empty;if(source is null||!source.EndsWith("]",StringComparison.Ordinal))return false;int index=source.LastIndexOf(TokenStart,StringComparison.Ordinal);if(index<0)return false;id=source.Substring(index+TokenStart.Length,source.Length-index-TokenStart.Length-1);if(!DecodeEvent(id,out long world,out run,out _)||world!=CurrentWorld)return false;source=source.Substring(0,index);return true;}
    /// <summary>
    /// Ignores messages from this peer and payloads over 1024 characters. A payload must split into
    /// six fields on ';', and the fifth is checked for a token; the payload passed on stays
    /// unchanged.
    /// </summary>
    private static void ReceivePrefix(long __0,string __1,out ReceiveScope? __state){__state=_receiving;_receiving=null;if(!_ready||__0==ZNet.GetUID()||__1 is null||__1.Length>1024)return;string[] parts=__1.Split(';');if(parts.Length!=6)return;string text=parts[4];if(Strip(ref text,out string id,out string run))_receiving=new ReceiveScope{Previous=__state,Event=id,Run=run,Peer=__0};}
    /// <summary>
    /// If no AddXp capture claimed this receive, an observation with amount 0 is stored for the
    /// sending peer.
    /// </summary>
    private static Exception? ReceiveFinalizer(ReceiveScope? __state,Exception? __exception){var r=_receiving;_receiving=__state;if(__exception is null&&r is not null&&!r.Captured)try{StoreObservation(r.Event,r.Run,r.Peer,0);}catch(Exception e){Fault(e);}return __exception;}
    private static void XpPrefix(object? __instance,ref string __1,bool __2,Vector3? __3,bool __4,string? __5,out XpCapture? __state){
        __state=_capture;_capture=null;
        // The token is stripped through the ref parameter before any check, so the native code
        // never sees it in the name.
        bool wasStamped=Strip(ref __1,out string id,out string run);
        // Only a kill-category award with its flags set and a position given counts, and only on
        // the current Progress owned by the local player.
        if(!_ready || __4 || __5!="убийства" || !__2 || !__3.HasValue || Player.m_localPlayer==null || __instance!=(object)PassiveTree.Progress.Current || PassiveTree.Progress.Current.Owner!=Player.m_localPlayer)return;
        // A stamped name is credited to the remote peer only when the active receive scope carries
        // the same event.
        if(wasStamped && _receiving is not null && _receiving.Event==id){
            _capture=new XpCapture{Previous=__state,Event=id,Run=run,Source=_receiving.Peer};
            return;
        }
        // An unstamped name is matched to the local source by name and by position within 0.1
        // units.
        if(!wasStamped && _source is not null && __1==_source.Name && (__3.Value-_source.Position).sqrMagnitude<0.01f)
            _capture=new XpCapture{Previous=__state,Event=_source.Event,Run=_source.Run,Source=_source.Peer};
    }
    /// <summary>
    /// The first reported amount inside a capture is kept. A second one is reported through Fault
    /// and not stored.
    /// </summary>
    private static void GainedPrefix(bool __0,double __1){if(__0 || _capture is null)return;if(_capture.SawAmount){Fault(new InvalidOperationException("Ambiguous nested native XP amount; exact observation retained without credit."));return;}_capture.Amount=__1;_capture.SawAmount=true;}
    /// <summary>
    /// With no reported amount the observation stores 0. Setting LocalDone or Captured tells the
    /// finalizers that this event was already observed.
    /// </summary>
    private static void XpPostfix(){var c=_capture;if(!_ready||c is null)return;try{double a=c.SawAmount?c.Amount:0;if(!ValidXp(a))throw new InvalidDataException("Native prophecy kill XP is out of range; no amount was inferred.");StoreObservation(c.Event,c.Run,c.Source,a);if(_source is not null && _source.Event==c.Event)_source.LocalDone=true;if(_receiving is not null && _receiving.Event==c.Event)_receiving.Captured=true;}catch(Exception e){Fault(e);}}
    private static Exception? XpFinalizer(XpCapture? __state,Exception? __exception){_capture=__state;return __exception;}
    /// <summary>
    /// Server only, and the floor must be between 1 and 20. A change of world clears the protocol
    /// state before any record is made.
    /// </summary>
    internal static void RegisterNumberedBirth(ZDO z,string run,int floor,bool named){if(!_ready||ZNet.instance?.IsServer()!=true||floor<1||floor>20)return;try{if(_protocolWorld!=CurrentWorld){ProtocolDispose();_protocolWorld=CurrentWorld;}
    // Registration is idempotent per event id, and births are capped at 32768. The birth is
    // persisted before it is added to memory and stamped on the ZDO, so a failed persist leaves
    // the creature untracked.
    if(!Guid.TryParseExact(run,"N",out _)||z.GetString("mellarel.beyond.run")!=run)return;string id=EventId(CurrentWorld,run,z.m_uid);HostLedger host=Host();if(Births.ContainsKey(id))return;if(Births.Count>=32768)throw new InvalidOperationException("Prophecy birth evidence capacity reached; existing records retained.");var birth=new Birth{Event=id,Run=run,Floor=floor,Named=named,Id=z.m_uid,Prefab=z.GetPrefab(),Authority=z.GetOwner(),HalfFavor=true};RequireHalfFavorPolicy(host);PersistBirth(host,birth);Births.Add(id,birth);z.Set(BirthKey,id);}catch(Exception e){Fault(e);}
}
    internal static void RegisterRiftBirth(ZDO z,string run,int rank,int combatRule){
        // The world check runs outside the try block, so an exception from ProtocolDispose is not
        // passed to Fault here.
        if(!_ready||ZNet.instance?.IsServer()!=true)return;if(_protocolWorld!=CurrentWorld){ProtocolDispose();_protocolWorld=CurrentWorld;}
        // Rank 0 is an early Rift with the rank-0 loot floor and halved Favor; other ranks use
        // floor 20. Each required policy is checked before persisting. The ZDO is stamped even
        // when the birth already existed.
        try{if(!RiftTierProfile.IsValidTier(rank)||!RiftCombatRules.ValidRevision(combatRule)||!RiftCreatures.TryDefinition(z,out _)||z.GetString("mellarel.beyond.rift.run")!=run)throw new InvalidOperationException("Rift Prophecy birth requires its exact owned tier/run.");string id=EventId(CurrentWorld,run,z.m_uid);HostLedger host=Host();if(rank==0)RequireEarlyRiftPolicy(host);if(!Births.TryGetValue(id,out _)){if(Births.Count>=32768)throw new InvalidOperationException("Prophecy live birth capacity reached; pending identities retained.");var birth=new Birth{Event=id,Run=run,Floor=rank==0?RiftTierProfile.LootFloor(0):20,Rift=true,EarlyRift=rank==0,PaidRift=ProphecyFavorConversion.UsesPaidRiftRate(rank,combatRule),HalfFavor=rank==0,Id=z.m_uid,Prefab=z.GetPrefab(),Authority=z.GetOwner()};if(birth.PaidRift)RequirePaidRiftPolicy(host);if(birth.HalfFavor)RequireHalfFavorPolicy(host);PersistBirth(host,birth);Births.Add(id,birth);}z.Set(BirthKey,id);}catch(Exception e){Fault(e);}
    }
}
}
