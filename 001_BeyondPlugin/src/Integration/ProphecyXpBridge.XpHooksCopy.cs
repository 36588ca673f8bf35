/*
 * Records prophecy kill evidence and bridges actual kill XP from the PoV progression assembly into
 * host-side ledgers. Initialize audits the game binary, resolves the PoV award, share, receive, XP
 * and HUD methods and patches them, so that a kill by a tagged creature opens a SourceScope,
 * outgoing shared-XP names carry an event token, and receivers strip that token back out.
 * XpPrefix, GainedPrefix and XpPostfix then pair each native XP grant with its event and store an
 * observation. On the host, owner hellos, publications and the tick queue move peer-reported
 * evidence into durable appends on the host file. The static _source, _receiving and _capture
 * scopes each keep a Previous link that finalizers restore, so nested native calls unwind in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using Valheiman.Api;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class ProphecyXpBridge
    {
        /// <summary>
        /// Retirement is appended to the durable file before ApplyRunRetirement changes state, so a
        /// restart can replay it; the run must be a 32-digit hex Guid in "N" form or the call does
        /// nothing.
        /// </summary>
        internal static void RetireRun(string run)
        {
            // _hostEvidence is null-checked here instead of calling Host(), so a run is only
            // retired into a ledger that already exists.
            if(!_ready || _hostEvidence==null || !Guid.TryParseExact(run,"N",out _))return;
            try{_hostEvidence.File.Append("run-retired",new Done{EventId=run});
                ApplyRunRetirement(_hostEvidence,run);}
            catch(Exception error){Fault(error);}
        }
        private static void OwnerHello(long sender,long character,ProphecyPacket packet)
        {
            // Sequence is read as the peer's legacy generation, while packet.Generation is the
            // publisher stream generation; the two are compared separately below.
            HostLedger host=Host();string run=packet.Stream;long generation=packet.Sequence;
            if(character==0 || !Guid.TryParseExact(run,"N",out _) || generation<0)return;
            string activeEpoch=null;
            // The hello only counts if the runtime reports the same character epoch the peer sent,
            // so a hello left over from an earlier life of the character is ignored.
            if(!(BeyondPlugin.Instance?.Runtime?.TryCharacterEpoch(character,out activeEpoch)==true) || activeEpoch!=packet.Epoch)return;
            // A different stream with a generation no newer than the known one loses: the sender
            // is told the current stream and generation as a baseline and nothing is recorded.
            if(host.Publications.TryGetValue(character,out PublicationStream previous) && previous.Id!=run &&
               packet.Generation<=previous.Generation){
                Send(sender,new ProphecyPacket{Kind="baseline",Character=character,
                    Stream=previous.Id,Generation=previous.Generation});return;}
            // A positive generation on a stream the host does not hold yet starts a publisher
            // reset; current is null when no stream exists, so PreviousStream becomes an empty
            // string.
            if(packet.Generation>0 && (!host.Publications.TryGetValue(character,out PublicationStream current) ||
               current.Id!=run)) {ApplyPublisherReset(host,new PublisherReset{Character=character,
                Generation=packet.Generation,PreviousStream=current?.Id??"",Stream=run,
                DismissedBefore=packet.DismissedBefore,AbandonBefore=packet.AbandonBefore,
                CharacterEpoch=packet.Epoch},true);return;}
            // With a known stream, the hello must match its id, generation and dismissal cutoff,
            // and any legacy sequence already stored must match too; otherwise nothing changes.
            if(host.Publications.TryGetValue(character,out PublicationStream owner))
            {
                if(owner.Id!=run || owner.Generation!=packet.Generation ||
                   owner.DismissedBefore!=packet.DismissedBefore ||
                   (owner.LegacyLast>=0 && owner.LegacyLast!=generation)) return;
                if(owner.LegacyLast>=0) return;
                // The legacy sequence is written once: the checkpoint is appended to the file
                // before the in-memory owner is updated, so replay sees the same value.
                PublicationCheckpoint checkpoint=PublisherCheckpoint(character,owner);
                checkpoint.LegacyLast=generation;
                host.File.Append("publisher-v2",checkpoint);owner.LegacyLast=generation;
            }
            else
            {
                // First contact for a character with generation 0 builds a fresh checkpoint from
                // the packet, appends it and restores it into memory through the same path used at
                // load.
                var checkpoint=new PublicationCheckpoint{Character=character,Stream=run,LegacyLast=generation,
                    Generation=packet.Generation,DismissedBefore=packet.DismissedBefore,
                    AbandonBefore=packet.AbandonBefore};
                host.File.Append("publisher-v3",checkpoint);RestorePublisher(host,checkpoint);
            }
            host.Dirty=true;
        }
        /// <summary>
        /// Accepts one numbered publication from a peer into the character's current stream,
        /// deduplicating by sequence so a resend produces no second append.
        /// </summary>
        private static void AcceptPublication(long sender,long character,ProphecyPublication publication)
        {
            // Validation runs before any check on the character, so a malformed publication throws
            // instead of being quietly dropped.
            ValidatePublication(publication);
            if(character==0 || character!=publication.Character)return;
            HostLedger host=Host();
            if(!host.Publications.TryGetValue(character,out PublicationStream stream) || stream.Id!=publication.Stream)return;
            // A sequence the frontier already completed just gets the current Ack sent back, which
            // lets a peer that missed the earlier acknowledgment move on.
            if(stream.Frontier.Done(publication.Sequence))
                Send(sender,new ProphecyPacket{Kind="published",Stream=stream.Id,Sequence=stream.Frontier.Ack});
            else if(stream.Frontier.InWindow(publication.Sequence))
            {
                // A resent sequence still waiting must serialize to the same JSON as the first
                // copy; any change throws instead of replacing evidence that is already stored.
                if(stream.Pending.TryGetValue(publication.Sequence,out ProphecyPublication duplicate))
                {
                    if(ProtocolJson.Write(duplicate)!=ProtocolJson.Write(publication))throw new InvalidDataException("A prophecy submission changed its durable payload.");
                }
                else
                {
                    // New publications are appended first, then held in Pending and queued for
                    // TickPublications; a sequence outside the window and not done is ignored.
                    host.File.Append("publication",publication);stream.Pending.Add(publication.Sequence,publication);
                    host.PendingPublications.Enqueue((character,publication.Sequence));host.Dirty=true;
                }
            }
        }
        /// <summary>
        /// Returns true when the publication is used up and may be marked published, and false when
        /// it must stay queued; it never removes anything from the queue itself.
        /// </summary>
        private static bool ProcessPublication(HostLedger host,long character,ProphecyPublication publication)
        {
            string id=PublicationEvent(publication);
            // proven means the host already holds a proof for this event; active means a birth
            // record exists and its run is still live.
            bool proven=host.Proofs.TryGetValue(id,out HostProof proof);
            bool active=Births.TryGetValue(id,out Birth birth) && ActiveRun(birth.Run);
            // With neither proof nor a live birth, a legacy publication stays queued, while any
            // other kind is reported as consumed without being stored.
            if(!proven && !active)return !publication.Legacy;
            if(publication.Kind=="death")
            {
                if(proven)return true;
                ProphecyPacket death=publication.Death;
                // Finds the connected peer currently playing this character; if none is found,
                // owner stays 0, the death is not accepted now and the item is retried unless a
                // proof appears.
                long owner=Peers().FirstOrDefault(p=>Peer(p,out long candidate) && candidate==character);
                if(owner!=0)AcceptNumberedDeath(owner,death);
                return host.Proofs.ContainsKey(id);
            }
            // Only observations may be stored before a proof exists, so a manifest reaching the
            // next branch always has a non-null proof.
            if(!proven && publication.Kind!="observed")return false;
            if(publication.Kind=="manifest")
            {
                // The completing source must appear in the proof's Sources, with the same
                // character at the matching index in SourceCharacters; a mismatch is consumed
                // without being stored.
                ProphecySourceCompletion completion=publication.Completion;int index=Array.IndexOf(proof.Proof.Sources,completion.Source);
                if(index<0 || proof.Proof.SourceCharacters[index]!=character)return true;
                string sourceKey=SourceKey(id,completion.Source);
                // One manifest is kept per event and source; a later copy that disagrees on
                // Broadcast or LocalDone throws rather than overwriting.
                if(host.Sources.TryGetValue(sourceKey,out ProphecySourceCompletion old))
                { if(old.Broadcast!=completion.Broadcast || old.LocalDone!=completion.LocalDone)throw new InvalidDataException("Conflicting prophecy source manifest retained.");}
                else{host.File.Append("source",completion);host.Sources.Add(sourceKey,completion);host.Dirty=true;}
                return true;
            }
            ProphecyObservation observation=publication.Observation;
            // When a proof exists, the observing character and the source peer must both belong to
            // it; observations kept only by an active birth skip this filter.
            if(proof!=null && (!proof.Proof.Characters.Contains(character) || !proof.Proof.Sources.Contains(observation.Source)))return true;
            {string key=ObservationKey(observation);
                if(host.Observations.TryGetValue(key,out ProphecyObservation existing))
                {
                    // The same observation key arriving with a different XP amount throws, so the
                    // first accepted amount is never replaced.
                    if(existing.ActualXp!=observation.ActualXp)throw new InvalidDataException("Conflicting accepted prophecy XP amount retained.");
                    return true;
                }
                // Once 65536 observations are held, new ones throw and stay queued, while
                // observations already stored are left as they are.
                if(host.Observations.Count>=65536)throw new InvalidDataException("Prophecy pending XP proof capacity reached; evidence retained.");
                host.File.Append("observed",observation);host.Observations.Add(key,observation);
                IndexHostObservation(host,observation);
                host.Dirty=true;}
            return true;
        }
        /// <summary>
        /// Handles at most Window queued items per call; items that fail are put back at the tail,
        /// and because count is fixed first they are not retried in the same tick.
        /// </summary>
        private static void TickPublications(HostLedger host)
        {
            // For example, with 3 items queued and a Window of at least 3, count is 3 and at most
            // 3 dequeues happen, even if some are requeued.
            int count=Math.Min(Window,host.PendingPublications.Count);if(count==0)return;
            var changed=new HashSet<long>();
            for(int i=0;i<count;i++)
            {
                var queued=host.PendingPublications.Dequeue();
                // A queued entry whose stream was replaced or whose sequence is no longer pending
                // is dropped without being requeued.
                if(!host.Publications.TryGetValue(queued.character,out PublicationStream stream) ||
                   !stream.Pending.TryGetValue(queued.sequence,out ProphecyPublication publication))
                    continue;
                if(!ProcessPublication(host,queued.character,publication)){
                    host.PendingPublications.Enqueue(queued);continue;}
                // The published marker is appended before the in-memory removal and frontier
                // completion, keeping the file ahead of memory.
                host.File.Append("published",new Done{Character=queued.character,Sequence=queued.sequence});
                stream.Pending.Remove(queued.sequence);stream.Frontier.Complete(queued.sequence);
                host.Dirty=true;changed.Add(queued.character);
            }
            // Acknowledgments go out once per changed character after the loop, to every connected
            // peer whose current character had progress.
            foreach(long peer in Peers())
                if(Peer(peer,out long character) && changed.Contains(character) &&
                   host.Publications.TryGetValue(character,out PublicationStream stream))
                    Send(peer,new ProphecyPacket{Kind="published",Stream=stream.Id,Sequence=stream.Frontier.Ack});
        }
        internal static bool Ready=>_ready;
        internal static string UnavailableReason=>_unavailable;
        internal static string PendingStatus=>_ready?ProtocolStatus:"Prophecy progress is unavailable with this mod setup.";
        /// <summary>
        /// 0 means there is no network or world; the source, terminal and birth paths use it to
        /// stay inactive.
        /// </summary>
        private static long CurrentWorld=>ZNet.instance==null||ZNet.instance.GetWorld()==null?0:ZNet.instance.GetWorldUID();
        /// <summary>
        /// Builds "kill:&lt;world&gt;:&lt;run&gt;:&lt;user&gt;:&lt;id&gt;", for example world 42,
        /// UserID 7 and ID 9 give "kill:42:&lt;run&gt;:7:9"; ValidEvent and DecodeEvent parse this
        /// same layout.
        /// </summary>
        private static string EventId(long world,string run,ZDOID id)=>"kill:"+world.ToString(CultureInfo.InvariantCulture)+":"+run+":"+id.UserID.ToString(CultureInfo.InvariantCulture)+":"+id.ID.ToString(CultureInfo.InvariantCulture);
        internal static bool ValidEvent(string value)
        {
            // An id over 150 characters, or one with a zero world, zero user or zero object id, is
            // rejected; the object id must be plain digits with no sign, because NumberStyles.None
            // is used.
            if(value==null||value.Length>150)return false;
            var parts=value.Split(':');return parts.Length==5 && parts[0]=="kill" &&
                long.TryParse(parts[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out long world) && world!=0 &&
                Guid.TryParseExact(parts[2],"N",out _) &&
                long.TryParse(parts[3],NumberStyles.Integer,CultureInfo.InvariantCulture,out long user) && user!=0 &&
                uint.TryParse(parts[4],NumberStyles.None,CultureInfo.InvariantCulture,out uint id) && id!=0;
        }
        private static bool DecodeEvent(string value,out long world,out string run,out ZDOID id)
        {
            // The outputs are reset first so callers see empty values on failure; parsing again
            // after ValidEvent cannot throw because the same checks already passed.
            world=0;run="";id=default;if(!ValidEvent(value))return false;
            var p=value.Split(':');world=long.Parse(p[1],CultureInfo.InvariantCulture);run=p[2];
            id=new ZDOID(long.Parse(p[3],CultureInfo.InvariantCulture),uint.Parse(p[4],CultureInfo.InvariantCulture));return true;
        }
        /// <summary>
        /// Accepts finite amounts from 0 up to one billion inclusive; NaN, infinities and negatives
        /// fail.
        /// </summary>
        private static bool ValidXp(double amount)=>!double.IsNaN(amount) && !double.IsInfinity(amount) && amount>=0 && amount<=1000000000;
        private static string BinaryHash(Assembly assembly)
        {
            // Hashes the loaded file on disk, not the in-memory image, and returns uppercase hex
            // with the dashes removed, in the form the build audit lookup takes.
            using(var stream=File.OpenRead(assembly.Location))using(var sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
        }
        private static string BinaryIdentity(Assembly assembly,string hash)=>"SHA256="+hash+"; assembly="+assembly.FullName+"; module="+
            assembly.ManifestModule.Name+"; MVID="+assembly.ManifestModule.ModuleVersionId;
        /// <summary>
        /// Calling Dispose first makes a repeat call start from a clean state; any failure while
        /// resolving or patching undoes every patch already applied and leaves Ready false with the
        /// reason kept in UnavailableReason.
        /// </summary>
        internal static void Initialize(ManualLogSource log,Func<ProphecyCredit,bool> acceptDurably)
        {
            HarmonyMethod H(string method)=>new HarmonyMethod(typeof(ProphecyXpBridge),method);
            Dispose();_log=log;_accept=acceptDurably;
            try
            {
                // Audit every third-party binary before resolving its names or token. This prevents a
                // same-named PoV difference from becoming the opaque target of finalizers/prefixes.
                Assembly pov=Pov6Compatibility.Require("Prophecy XP","progress","events");
                Assembly game=typeof(global::Character).Assembly;string binary=BinaryHash(game);
                // Resolves a declared game method and refuses one declared outside the audited
                // game assembly, so a patch never lands on a same-named method from another
                // assembly.
                MethodInfo Native(Type type,string name,params Type[] parameters)
                {
                    MethodInfo method=AccessTools.DeclaredMethod(type,name,parameters);
                    if(method==null || method.DeclaringType?.Assembly!=game)
                        throw new MissingMethodException("Unsupported native "+type.Name+"."+name+" contract.");
                    return method;
                }
                string buildAdapter=ProphecyBinaryCompatibility.GameBuild(binary);
                // An empty adapter name means the hash is not among the audited builds; the full
                // binary identity is logged so the build can be identified.
                if(buildAdapter.Length==0){log.LogWarning("Prophecy XP rejected unaudited Valheim binary: "+BinaryIdentity(game,binary));
                    throw new InvalidOperationException("Unaudited Valheim binary; XP integration remains disabled.");}
                if(!Pov.Has("progress") || !Pov.Has("events"))throw new InvalidOperationException("Required PoV progression capabilities are unavailable.");
                Type sourcesType=pov.GetType("PassiveTree.XpSources",true);
                Type sendType=pov.GetType("PassiveTree.SharedXp",true);
                Type progressType=pov.GetType("PassiveTree.Progress",true);
                Type hudType=pov.GetType("PassiveTree.UI.HudWidget",true);
                MethodInfo award=Pov6Compatibility.XpAward(sourcesType);
                MethodInfo ally=Pov6Compatibility.StaticMethod(sourcesType,"AllyKill",typeof(void),typeof(global::Character));
                MethodInfo send=Pov6Compatibility.StaticMethod(sendType,"Send",typeof(void),typeof(float),typeof(string),typeof(UnityEngine.Vector3),typeof(bool));
                MethodInfo receive=Pov6Compatibility.StaticMethod(sendType,"OnAward",typeof(void),typeof(long),typeof(string));
                // AddXp is resolved by its exact six-parameter signature and must be an instance
                // method returning void, because XpPrefix reads those parameters by position.
                MethodInfo xp=AccessTools.DeclaredMethod(progressType,"AddXp",new[]{typeof(float),typeof(string),
                    typeof(bool),typeof(Nullable<UnityEngine.Vector3>),typeof(bool),typeof(string)});
                if(xp==null || xp.IsStatic || xp.ReturnType!=typeof(void))throw new MissingMethodException("Unsupported PoV Progress.AddXp instance contract.");
                MethodInfo gain=Pov6Compatibility.StaticMethod(hudType,"XpGained",typeof(void),typeof(bool),typeof(double));
                MethodInfo death=Native(typeof(global::Character),"OnDeath");
                MethodInfo zdo=Native(typeof(ZDOMan),"HandleDestroyedZDO",typeof(ZDOID));
                // Each source method gets a finalizer alongside its prefix so the saved scope is
                // restored even when the native call throws.
                _patches=new Harmony("mellarel.beyond.prophecy-xp");
                _patches.Patch(award,prefix:H(nameof(AwardPrefix)),finalizer:H(nameof(SourceFinalizer)));
                _patches.Patch(ally,prefix:H(nameof(SourcePrefix)),finalizer:H(nameof(SourceFinalizer)));
                _patches.Patch(send,prefix:H(nameof(SendPrefix)));
                _patches.Patch(receive,prefix:H(nameof(ReceivePrefix)),finalizer:H(nameof(ReceiveFinalizer)));
                _patches.Patch(xp,prefix:H(nameof(XpPrefix)),postfix:H(nameof(XpPostfix)),finalizer:H(nameof(XpFinalizer)));
                _patches.Patch(gain,prefix:H(nameof(GainedPrefix)));var authoritativeDeath=H(nameof(NativeDeathPrefix));
                // Priority 800 puts the death prefix ahead of other prefixes at default priority,
                // so the death is queued before other patches can change the creature.
                authoritativeDeath.priority=800;_patches.Patch(death,authoritativeDeath);
                _patches.Patch(zdo,prefix:H(nameof(NativeTerminalPrefix)),postfix:H(nameof(NativeTerminalPostfix)));
                _ready=true;_unavailable="";log.LogInfo("Prophecy XP accepted audited "+buildAdapter+": "+BinaryIdentity(game,binary));
                log.LogInfo("Prophecy actual-kill-XP bridge enabled for inspected PoV 6.0.0; native awards remain unchanged.");
            }
            catch(Exception error){_patches?.UnpatchSelf();_patches=null;_ready=false;
                _unavailable="Prophecies unavailable: "+error.Message;log.LogWarning(_unavailable);}
        }
        /// <summary>
        /// True only for a non-player creature whose ZDO holds a valid run, is not flagged cheated,
        /// is managed by PovAdapter and carries a birth tag equal to the recomputed event id.
        /// </summary>
        private static bool SourceActor(global::Character body,out string eventId,out string run)
        {
            eventId=run="";if(!_ready || CurrentWorld==0 || body==null || body.IsPlayer())return false;
            Player local=Player.m_localPlayer;
            // Kills made while the local player is dead, in god mode or debug-flying produce no
            // source scope.
            if(local==null || local.IsDead() || local.InGodMode() || local.IsDebugFlying())return false;
            ZNetView view=body.GetComponent<ZNetView>();if(view==null || !view.IsValid())return false;ZDO z=view.GetZDO();
            run=z.GetString("mellarel.beyond.run","");
            if(!Guid.TryParseExact(run,"N",out _) || z.GetInt(ZDOVars.s_cheated,0)==2 || !PovAdapter.IsManagedCreature(z))return false;
            eventId=EventId(CurrentWorld,run,z.m_uid);
            return z.GetString(BirthKey,"")==eventId;
        }
        private static void AwardPrefix(global::Character __0,bool __1,out SourceScope __state){SourcePrefix(__0,out __state);}
        private static void SourcePrefix(global::Character __0,out SourceScope __state)
        {
            // The outer scope is saved in __state and _source is cleared before the checks, so a
            // kill that fails them never inherits an outer event.
            __state=_source;_source=null;
            try{if(!SourceActor(__0,out string id,out string run))return;
                _source=new SourceScope{Previous=__state,Event=id,Run=run,Name=__0.m_name,
                    Position=__0.transform.position,Peer=ZNet.GetUID()};}
            catch(Exception error){Fault(error);}
        }
        private static Exception SourceFinalizer(SourceScope __state,Exception __exception)
        {
            // The outer scope is put back first; a completion is stored only when the native call
            // finished without an exception and this call had opened a scope.
            SourceScope current=_source;_source=__state;if(__exception!=null || current==null)return __exception;
            try{StoreSource(new ProphecySourceCompletion{EventId=current.Event,World=CurrentWorld,
                    Source=current.Peer,Broadcast=current.Broadcast,LocalDone=current.LocalDone});}
            catch(Exception error){Fault(error);}return __exception;
        }
        private static void SendPrefix(float __0,ref string __1,UnityEngine.Vector3 __2)
        {
            SourceScope source=_source;
            // The shared award must match the open source by name and by a position within 0.1
            // units (squared distance 0.01) and must be positive; otherwise the name is sent
            // unchanged.
            if(!_ready || source==null || __1!=source.Name ||
               (__2-source.Position).sqrMagnitude>0.01f || !(__0>0))return;
            try
            {
                // No token is added when sharing is off or no peers are connected, so Broadcast
                // stays false and the stored completion shows nothing was sent.
                if(!PassiveTree.SharedXp.On || Player.m_localPlayer==null || ZRoutedRpc.instance==null || ZNet.instance==null || ZNet.instance.GetPeers().Count == 0)return;
                __1=__1+TokenStart+source.Event+"]";source.Broadcast=true;
            }
            catch(Exception error){Fault(error);}
        }
        /// <summary>
        /// Undoes the SendPrefix tag: for name + TokenStart + "kill:42:&lt;run&gt;:7:9" + "]" it
        /// returns true, sets id to the event and trims source back to the name.
        /// </summary>
        private static bool Strip(ref string source,out string id,out string run)
        {
            id=run="";if(source==null || !source.EndsWith("]",StringComparison.Ordinal))return false;
            int start=source.LastIndexOf(TokenStart,StringComparison.Ordinal);
            if(start<0)return false;
            id=source.Substring(start+TokenStart.Length,source.Length-start-TokenStart.Length-1);
            // The token must decode and belong to the current world; a token from another world
            // leaves source unchanged and returns false.
            if(!DecodeEvent(id,out long world,out run,out _) || world!=CurrentWorld)return false;
            source=source.Substring(0,start);return true;
        }
        private static void ReceivePrefix(long __0,string __1,out ReceiveScope __state)
        {
            // Messages from this same peer, null messages and messages over 1024 characters are
            // not scanned for tokens.
            __state=_receiving;_receiving=null;if(!_ready || __0==ZNet.GetUID() || __1==null || __1.Length>1024)return;
            // Only a six-field ';'-separated message is handled, with the tagged name expected in
            // the fifth field.
            string[] fields=__1.Split(';');if(fields.Length!=6)return;
            string message=fields[4];
            if(!Strip(ref message,out string id,out string run))return;
            _receiving=new ReceiveScope{Previous=__state,Event=id,Run=run,Peer=__0};
        }
        private static Exception ReceiveFinalizer(ReceiveScope __state,Exception __exception)
        {
            ReceiveScope current=_receiving;_receiving=__state;
            // A received token that never led to a captured XP grant is still stored, as an
            // observation with amount 0.
            if(__exception==null && current!=null && !current.Captured)
                try{StoreObservation(current.Event,current.Run,current.Peer,0);}
                catch(Exception error){Fault(error);}
            return __exception;
        }
        private static void XpPrefix(object __instance,ref string __1,bool __2,Nullable<UnityEngine.Vector3> __3,bool __4,string __5,out XpCapture __state)
        {
            // The token is stripped before any other check, so the native method never sees the
            // tagged name even when no capture is opened.
            __state=_capture;_capture=null;bool token=Strip(ref __1,out string id,out string run);
            // Only non-flagged grants whose category string equals the fixed literal, which have a
            // position and apply to the local player's current Progress, are captured.
            if(!_ready || __4 || __5!="убийства" || !__2 || !__3.HasValue || Player.m_localPlayer==null ||
                __instance!=PassiveTree.Progress.Current || PassiveTree.Progress.Current.Owner!=Player.m_localPlayer)return;
            if(token   // recipients resolve only by exact token; nearby ally match is untrustworthy
                && _receiving!=null && _receiving.Event==id)
                _capture=new XpCapture{Previous=__state,Event=id,Run=run,Source=_receiving.Peer};
            else if(!token && _source!=null && __1==_source.Name &&
                    (__3.Value-_source.Position).sqrMagnitude<0.01f)
                _capture=new XpCapture{Previous=__state,Event=_source.Event,Run=_source.Run,
                    Source=_source.Peer};
        }
        /// <summary>
        /// Takes the amount from the HUD call raised during AddXp; calls with the first argument
        /// true are ignored.
        /// </summary>
        private static void GainedPrefix(bool __0,double __1)
        {
            if(__0 || _capture==null)return;
            // A second amount inside one capture cannot be tied to the event, so it is reported
            // and the first amount is kept.
            if(_capture.SawAmount)
            { Fault(new InvalidOperationException("Ambiguous nested native XP amount; exact observation retained without credit."));return; }
            _capture.Amount=__1;_capture.SawAmount=true;
        }
        private static void XpPostfix()
        {
            XpCapture current=_capture;if(!_ready || current==null)return;
            // A grant with no HUD amount is stored as 0 instead of an estimate.
            try{double amount=current.SawAmount?current.Amount:0;
                if(!ValidXp(amount))throw new InvalidDataException("Native prophecy kill XP is out of range; no amount was inferred.");
                StoreObservation(current.Event,current.Run,current.Source,amount);
                // Marking LocalDone or Captured on the open scope tells the outer finalizers this
                // event already got an observation with its amount.
                if(_source!=null && _source.Event==current.Event)_source.LocalDone=true;
                if(_receiving!=null && _receiving.Event==current.Event)_receiving.Captured=true;}
            catch(Exception error){Fault(error);}
        }
        private static Exception XpFinalizer(XpCapture __state,Exception __exception){ _capture=__state;return __exception;}
        internal static void RegisterNumberedBirth(ZDO z,string run,int floor,bool named)
        {
            // Runs only on the server with floors 1 to 20; a world change first clears the
            // protocol state so births from two worlds never mix.
            if(!_ready || ZNet.instance?.IsServer()!=true || floor<1 || floor>20)return;
            try
            {
                if(_protocolWorld!=CurrentWorld)
                {
                    ProtocolDispose();
                    _protocolWorld=CurrentWorld;
                }
                if(!Guid.TryParseExact(run,"N",out _) || z.GetString("mellarel.beyond.run","")!=run)return;
                string id=EventId(CurrentWorld,run,z.m_uid);HostLedger host=Host();
                // A known event id returns early, and in that case the ZDO is not tagged again.
                if(Births.ContainsKey(id))return;
                if(Births.Count>=32768)throw new InvalidOperationException("Prophecy birth evidence capacity reached; existing records retained.");
                var birth=new Birth{Event=id,Run=run,Floor=floor,Named=named,Id=z.m_uid,Prefab=z.GetPrefab(),Authority=z.GetOwner()};
                // The birth is persisted before it goes into Births and before the ZDO tag is set,
                // so a tagged creature always has a stored birth.
                PersistBirth(host,birth);Births.Add(id,birth);z.Set(BirthKey,id);
            }
            catch(Exception error){Fault(error);}
        }
        internal static void RegisterRiftBirth(ZDO z,string run,int rank)
        {
            if(!_ready || ZNet.instance?.IsServer()!=true)return;
            if(_protocolWorld!=CurrentWorld)
            {
                ProtocolDispose();
                _protocolWorld=CurrentWorld;
            }
            try
            {
                // A tier, creature definition or rift run that does not match throws, and Fault
                // records it; nothing is registered.
                if(!Beyond.Core.RiftTierProfile.IsValidTier(rank) || !Beyond.Plugin.World.RiftCreatures.TryDefinition(z,out Beyond.Core.RiftEncounterCreature definition) ||
                    z.GetString("mellarel.beyond.rift.run","")!=run)
                    throw new InvalidOperationException("Rift Prophecy birth requires its exact owned tier/run.");
                string id=EventId(CurrentWorld,run,z.m_uid);HostLedger host=Host();
                if(rank==0)RequireEarlyRiftPolicy(host);
                if(!Births.ContainsKey(id))
                {
                    if(Births.Count>=32768)throw new InvalidOperationException("Prophecy live birth capacity reached; pending identities retained.");
                    // Rank 0 is an early rift with the tier-0 loot floor; every other valid rank
                    // is recorded at floor 20.
                    var birth=new Birth{Event=id,Run=run,Floor=rank==0?Beyond.Core.RiftTierProfile.LootFloor(0):20,Rift=true,
                        EarlyRift=rank==0,Id=z.m_uid,Prefab=z.GetPrefab(),Authority=z.GetOwner()};
                    PersistBirth(host,birth);Births.Add(id,birth);
                }
                // The tag is rewritten even for an id that is already known, so a ZDO missing its
                // tag gets it back.
                z.Set(BirthKey,id);
            }
            catch(Exception error){Fault(error);}
        }
        private static void NativeDeathPrefix(global::Character __instance)
        {
            // Acts only on a non-player creature already at zero or less health.
            if(!_ready || __instance==null || __instance.IsPlayer() || __instance.GetHealth()>0)return;
            try
            {
                // Only the ZDO owner queues the death, so each kill is queued by one client;
                // rift-owned and cheated creatures are handled elsewhere or skipped.
                ZNetView view=__instance.GetComponent<ZNetView>();if(view==null || !view.IsValid() || !view.IsOwner())return;
                ZDO z=view.GetZDO();if(Beyond.Plugin.World.RiftCreatures.Owned(z) || z.GetInt(ZDOVars.s_cheated,0)==2)return;
                string run=z.GetString("mellarel.beyond.run","");string id=EventId(CurrentWorld,run,z.m_uid);
                // The stored tag must equal the id rebuilt from the current world, run and uid;
                // untagged creatures and those born in another world do not match.
                if(z.GetString(BirthKey,"")!=id)return;
                QueueNumberedDeath(new ProphecyPacket{Kind="death",World=CurrentWorld,EventId=id,Run=run,
                    ActorUser=z.m_uid.UserID,ActorId=z.m_uid.ID,Prefab=z.GetPrefab()});
            }
            catch(Exception error){Fault(error);}
        }
        /// <summary>
        /// Decides before the ZDO is destroyed whether to record it, because its run and tag can
        /// only be read while it still exists.
        /// </summary>
        private static void NativeTerminalPrefix(ZDOID __0,out bool __state)
        {
            __state=false;
            if(!_ready || CurrentWorld==0 || TerminalActors.Contains(__0))return;
            ZDO z=ZDOMan.instance?.GetZDO(__0);
            // A missing ZDO or an actor already in RequestedTerminalActors is recorded without the
            // tag check.
            if(z==null || RequestedTerminalActors.Contains(__0)){__state=true;return;}
            string run=z.GetString("mellarel.beyond.run","");
            __state=Guid.TryParseExact(run,"N",out _) && PovAdapter.IsManagedCreature(z) &&
                z.GetString(BirthKey,"")==EventId(CurrentWorld,run,__0);
        }
        private static void NativeTerminalPostfix(ZDOID __0,bool __state)
        {
            if(!__state || !_ready || CurrentWorld==0 || TerminalActors.Contains(__0))return;
            // At 65536 recorded actors, new ones are reported instead of being added.
            if(TerminalActors.Count>=65536){Fault(new InvalidOperationException("Native terminal-proof capacity reached; no negative source proof was guessed."));return;}
            TerminalActors.Add(__0);
        }
        /// <summary>
        /// Server-only; builds a proof from the run, the loot floor for the rank and the survivors'
        /// peer ids only, with rank 0 marking an early rift.
        /// </summary>
        internal static void ConfirmRiftDeath(string run,ZDOID id,int rank,bool named,bool boss,
            System.Collections.Generic.IReadOnlyList<(long Peer,UnityEngine.Vector3 Position)> survivors)
        {
            if(!_ready || ZNet.instance?.IsServer()!=true)return;
            try{ConfirmDeath(NewProof(run,id,Beyond.Core.RiftTierProgression.LootFloor(rank),rank,named,boss,
                survivors.Select(p=>p.Peer).ToArray(),rank==0));}
            catch(Exception error){Fault(error);}
        }
    }
}
