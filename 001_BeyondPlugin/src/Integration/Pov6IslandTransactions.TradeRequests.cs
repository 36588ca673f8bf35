/*
 * Runs the island trade handshake between a visitor's client and the host that holds the service
 * actor. OnAsk on the host checks a request against the character's recovery floor, the actor
 * epoch, peer authorization and the actor phase. It then settles, grants cache recovery,
 * completes, re-sends a pending authorization, or freezes a new purchase into a Packet recorded in
 * started.json, frozen.json and the actor state. OnReply on the client checks that Packet and
 * hands it to Apply, which charges coins, adds the item, commits the character save and sends
 * "result" back. Complete then finishes the native sold slot or ledger entry, clears pending and
 * rotates the challenge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using static PassiveTree.Encounters.Merchants;

namespace Beyond.Plugin.Integration { internal static partial class Pov6IslandTransactions {
    /// <summary>
    /// Host handler for a visitor's request. Any exception inside the try, including a checked
    /// sequence overflow, is logged and answered with a recovery notice, and files and actor data
    /// are left as they are.
    /// </summary>
    static void OnAsk(long sender, ZPackage input) {
        // Only the server answers, and packages over 1 MiB are ignored without a reply.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || input.Size() > 1048576) return;
        try{var r=Parse<Request>(input.ReadString());
            // Schemas 1 and 2 are accepted, and the claimed character must be the one the host
            // associates with the sending peer, so one peer cannot act for another character.
            if(r.schema is<1 or>2||string.IsNullOrEmpty(r.op)||!(r.op is"buy" or"resume" or"result" or"recover" or"settled")||r.character==0||Character(sender)!=r.character)return;
            var runtime=BeyondPlugin.Instance?.Runtime;
            // dismissedBefore must equal the character's current recovery floor exactly; a
            // negative value or a request from before a dismissal is dropped.
            if(r.dismissedBefore<0||runtime==null||!runtime.TryCharacterRecoveryFloor(r.character,out var floor)||r.dismissedBefore!=floor)return;
            ZDO a=ZDOMan.instance.GetZDO(new ZDOID(r.actorUser,r.actorId));
            if(Pov6IslandServices.IsPrivateAnvilAccess(a))return;
            // The request epoch must pass the host epoch rule against the actor's stored epoch,
            // the peer must be authorized for this actor, and the actor must be in the ready
            // phase.
            if(a==null||!Pov6IslandIdentityRules.HostEpoch(r.epoch,a.GetInt("mellarel.beyond.pov6.island.epoch",0),SelectedEpoch)
                ||Pov6IslandServices.AuthorizePeer?.Invoke(sender,a)!=true
                ||a.GetString("mellarel.beyond.pov6.island.phase","")!="ready")return;
            // The host takes ownership of non-anvil actors before changing them; anvil actors keep
            // their current owner, which recovery may hand to the sender.
            if(a.GetString("mellarel.beyond.pov6.island.service","")!="anvil"&&!a.IsOwner())a.SetOwner(ZDOMan.GetSessionID());
            var s=State(a);
            // Both characters recorded on the actor, pending and last completed, are checked
            // against their own current recovery floor; zero means no record and is skipped, and
            // one character holding both records is processed once.
            foreach(var floorOwner in new long[] {s.pending?.character ?? 0,
                s.lastDone?.character ?? 0}.Where(v=>v!=0).Distinct()){
                runtime.TryCharacterRecoveryFloor(floorOwner,out var dismissedFloor);
                AbandonSupersededOwner(a,s,floorOwner,dismissedFloor);
            }
            // Acknowledgement is noted before the op dispatch, so every accepted op also reports
            // the client's acknowledged sequence.
            ObserveAcknowledgement(r,a);
            if(r.op=="settled"){
                var done=s.lastDone;
                // When the request does not prove the last completion ("done:" plus the hash of
                // its JSON), the host falls back to CompletedHostRequest.
                if(done==null||r.id!=done.id||r.character!=done.character||r.proof!="done:"+Hash(Json(done)))done=CompletedHostRequest(r,s);
                if(done!=null){
                    // settled.json is written once, then the completion's own sequence is
                    // acknowledged as if the client had sent it.
                    WriteExactOnce(Path.Combine(HostDirectory(done),"settled.json"),
                        new{schema=1,proof=Hash(Json(done)),character=done.character});
                    ObserveAcknowledgement(new Request{schema=2,character=done.character,
                        acknowledged=done.sequence},a);
                }
                return;
            }
            if(r.op=="recover"){
                // Recovery applies only to anvil actors that are the runic cache prefab or carry
                // the cache flag.
                if(s.service!="anvil"||a.GetPrefab()!="PT_RunicAnvilCache".GetStableHashCode()&&!a.GetBool("pt.anvil.cache",false))return;
                // A lock held by a different character that has not yet expired blocks this one;
                // the same character can renew its own lock.
                long now=(ZNet.instance).GetTime().Ticks,at=a.GetLong("mellarel.beyond.pov6.island.recoverBy", 0L);
                if(at!=0&&at!=r.character&&a.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L)>now){Reply(sender,"notice",null,L.Wire("Another visitor is recovering this cache. Try again shortly."),null);return;}
                a.Set("mellarel.beyond.pov6.island.recoverBy",r.character);
                // The lock lasts two minutes of network time; a claim at time T blocks other
                // characters until T plus two minutes.
                a.Set("mellarel.beyond.pov6.island.recoverUntil",(ZNet.instance).GetTime().AddMinutes(2).Ticks);
                // Ownership plus a forced send moves the cache actor to the visitor's client so
                // the items can be handled there.
                a.SetOwner(sender);ZDOMan.instance.ForceSendZDO(sender,a.m_uid);
                Reply(sender,"recovery",null,L.Wire("Collect these items before leaving; dropped gear holds refuge cleanup, while other loose items are cleared."),null);
                return;
            }
            // A result report goes to Complete whatever the pending state, so an already finished
            // trade can still be confirmed.
            if(r.op=="result"){Complete(sender,r,a,s);return;}
            // Each actor holds one pending authorization. While it is open, its own character gets
            // the same packet again, every other visitor is turned away, and no new purchase
            // starts.
            if(s.pending!=null){if(!Valid(s.pending))throw new InvalidDataException("Island pending authorization is unsupported.");
                if(s.pending.character==r.character)Reply(sender,"authorize",s.pending,"",null);
                else Reply(sender,"notice",null,L.Wire("This service is finishing another visitor's saved transaction."),null);return;}
            // resume with nothing pending returns the current state, including its challenge.
            if(r.op=="resume"){Reply(sender,"idle",null,"",s);return;}
            // Hallvard is an information post now; resume/result above remain
            // available so anyone still holding an authorized old packet can finish it.
            if(s.service=="hallvard"){Reply(sender,"notice",null,L.Wire("This dwarf now opens the marketplace. Previously authorized trades can still finish."),null);return;}
            // A new buy must present the challenge the actor currently holds; Complete replaces it
            // after each sale, so an outdated request cannot buy twice.
            if(!IslandCompletionState.NewBuy(r.schema,r.challenge,s.challenge)){Reply(sender,"notice",null,L.Wire("Refresh this service before another purchase."),null);return;}
            // Older island actors can retain these old synthetic service ids
            // after retirement. Keep their frozen resume/result recovery, but
            // stop new receipt minting from deleted native offers.
            if(Pov6IslandServices.RetiringService(s.service)){
                Reply(sender,"notice",null,L.Wire("This island service has retired. Previously authorized trades can still finish."),null);return;
            }
            if(s.service=="hallvard"&&!Pov6IslandServices.HallvardSeated(a)){
                Reply(sender,"notice",null,L.Wire("Hallvard is preparing his chair at the table. Older saved trades can still finish."),null);return;
            }
            // The id must be a non-empty GUID in 32-hex-digit form; it becomes the packet id and
            // the suffix of the ledger nonce.
            if(!Guid.TryParseExact(r.id,"N",out var id)||id==Guid.Empty)return;
            if(!NewPurchaseAllowed(sender,a,s.service,r.slot,out string whyNot)){Reply(sender,"notice",null,whyNot,null);return;}
            var p=new Packet{id=r.id,character=r.character,world=(ZNet.instance).GetWorldUID(),actorUser=s.actorUser,actorId=s.actorId,epoch=SelectedEpoch,service=s.service,slot=r.slot,dismissedBefore=r.dismissedBefore};
            // The sequence is one past the actor's last completed sequence, and checked arithmetic
            // turns overflow into the recovery notice. started.json is written before Freeze
            // changes the actor.
            p.sequence=checked(s.sequence+1);Write(Path.Combine(HostDirectory(p),"started.json"),p,true);
            // Freeze reserves the native offer and fills in the packet's price plus either its
            // item or its ledger entry.
            Freeze(a,p);
            if(!Valid(p))throw new InvalidDataException("Native island authorization is invalid.");
            // The frozen packet is recorded and the pending state saved before the client is told
            // to proceed.
            Write(Path.Combine(HostDirectory(p),"frozen.json"),p,true);s.pending=p;SaveState(a,s);Reply(sender,"authorize",p,"",null);
        }catch(Exception ex){Debug.LogWarning("Beyond island transaction paused; evidence retained: "+ex.GetBaseException().Message);
            Reply(sender,"notice",null,L.Wire("This service needs saved transaction recovery. Its items and records have been kept."),null);}
    }
    /// <summary>
    /// Decides whether a new purchase may start. reason is preset to a generic refusal and
    /// overwritten by the check that fails. Only ragn, hallvard and keeper pass the first test.
    /// </summary>
    static bool NewPurchaseAllowed(long peer, ZDO actor, string service, int slot, out string reason) {
        reason = L.Wire("That native offer is unavailable for a new purchase.");
        if(service!="ragn"&&service!="hallvard"&&service!="keeper")return false;
        int level=actor.GetInt("pt.enc.lvl",0);
        // The actor's stored biome must parse as a Heightmap.Biome; the encounter level and that
        // biome are checked against the buyer's stage before any slot is looked at.
        if(!Enum.TryParse(actor.GetString("mellarel.beyond.pov6.island.biome",""),out Heightmap.Biome frozen))return false;
        if(!Pov6IslandServices.PersonalPurchaseStageAllowed(peer,level,frozen,out reason))return false;
        if(service=="ragn"){
            if(slot<0||slot>=Merchants.Cats.Length){
                reason=L.Wire("That native gambling category is unavailable.");return false;}
            var bases=Merchants.Bases((Merchants.Cat)slot,null,level);
            if(bases.Count==0){
                reason=L.Wire("That native gambling category has no eligible equipment.");return false;}
            // Every eligible base in the category must be allowed at this
            // character's native stage before the category can be bought.
            foreach(var candidate in bases){
                if(candidate==null){reason=L.Wire("That native gambling category has unavailable equipment.");return false;}
                // A base's level is raised to at least 1, so a base with no craft level is checked
                // as level 1.
                int candidateLevel=Math.Max(1,CraftLevel.OfPrefab(candidate.name));
                if(!Pov6IslandServices.PersonalPurchaseStageAllowed(peer,candidateLevel,ItemAscension.BaseBiome(candidate.name),out reason))return false;
            }
            return true;}
        // Other services sell a concrete stock item by slot; an out-of-range slot, an empty slot
        // or an item without a drop prefab is refused.
        var stock=Stock(actor,service);
        if(slot<0||slot>=stock.Count||stock[slot]?.m_dropPrefab==null){
            reason=L.Wire("That native stock item is unavailable.");return false;}
        var item=stock[slot];
        if(service=="hallvard"){
            // Room maps are checked at their own minimum level and that level's biome, not at the
            // actor's level.
            var room=HallMapDefs.Get(item.m_dropPrefab.name);
            if(room==null){reason=L.Wire("That native room map is unsupported.");return false;}
            // Do not mint a later tier to a character whose native stage cannot use it.
            return Pov6IslandServices.PersonalPurchaseStageAllowed(peer,room.MinLevel,
                BiomeLevels.BiomeAt(room.MinLevel),out reason);}
        // Other stock is checked at its own item level, raised to at least 1, and its own biome.
        return Pov6IslandServices.PersonalPurchaseStageAllowed(peer,Math.Max(1,Valheiman.Api.Items.ItemLevel(item)),
            ItemAscension.BiomeOf(item),out reason);
    }
    /// <summary>
    /// Reserves the chosen offer on the actor and copies what was reserved into the packet. OnAsk
    /// calls it after started.json and before frozen.json, so an exception here leaves only the
    /// started evidence.
    /// </summary>
    static void Freeze(ZDO actor, Packet p) {
        int level=actor.GetInt("pt.enc.lvl",0);
        if(p.service=="ragn"){
            // The category check repeats here, so Freeze refuses an empty or out-of-range category
            // by itself.
            if(p.slot<0||p.slot>=Merchants.Cats.Length||Merchants.Bases((Merchants.Cat)p.slot,null,level).Count==0)
                throw new InvalidOperationException("The selected native gambling category is unavailable.");
            var entries=Merchants.Ledger(actor);
            // The ledger is capped at 512 entries; a full ledger fails the purchase instead of
            // growing.
            if(entries.Count>=512||entries.Any(entry=>entry.Nonce==p.id))
                throw new InvalidDataException("Native gambling ledger is full or repeated.");
            // Apply builds the item from this entry's encoding, so the random seed chosen here
            // fixes the roll.
            var e=new Entry{Nonce=p.id,Player=p.character,Kind=Kind.Reward,Cat=p.slot,
                Level=level,Price=Merchants.Price((Merchants.Cat)p.slot,level),
                Seed=Guid.NewGuid().GetHashCode(),
                Biome=actor.GetString("mellarel.beyond.pov6.island.biome","Meadows")};
            // The stored nonce carries the prefix, and Complete looks the entry up in this form.
            e.Nonce="beyond-island:"+p.id;
            p.price=e.Price;p.entry=e.Encode();entries.Add(e);SaveLedger(actor,entries);return;}
        var stock=Stock(actor,p.service);
        // A slot already marked in the sold list cannot be reserved again.
        if(p.slot<0||p.slot>=stock.Count||stock[p.slot]==null||Sold(actor,p.service,stock.Count)[p.slot])
            throw new InvalidOperationException("That native offer has already been claimed or is unavailable.");
        p.item=Pack(stock[p.slot]);p.price=Prices(actor,p.service,stock.Count)[p.slot];
        // A reservation is "r" plus the character id, for example r42; Complete requires this
        // exact mark and rewrites it to d42.
        string mark="r"+p.character.ToString(CultureInfo.InvariantCulture);
        // Keeper actors record the claim in encounter fields instead of a sold list; pt.wand.done
        // stays false until Complete sets it.
        if(p.service=="keeper"){actor.Set("pt.enc.state",1);actor.Set("pt.enc.by",p.character);
            actor.Set("pt.wand.choice",p.slot);actor.Set("pt.wand.done",false);return;}
        string name=p.service=="sigrid"?"pt.sig.sold":"pt.finds.sold";
        // The sold list is padded or cut to the stock count so the slot index is in range; new
        // entries stay blank when joined.
        var sold=actor.GetString(name,"").Split(',');Array.Resize(ref sold,stock.Count);
        sold[p.slot]=mark;actor.Set(name,string.Join(",",sold));
    }
    /// <summary>
    /// Host side of a client's result report. A matching pending packet is finished; otherwise the
    /// request may repeat the last completion or refer to another completed record.
    /// </summary>
    static void Complete(long sender, Request request, ZDO actor, ActorState state) {
        var p=state.pending;
        if(p==null||request.id!=p.id){
            p=state.lastDone;
            // A repeat of the last completion must carry its proof, and owner-result.json must
            // already hold exactly the expected record, before done.json is written once and done
            // is re-sent.
            if(p!=null&&request.id==p.id&&request.character==p.character
                &&request.proof=="done:"+Hash(Json(p))){
                var doneOwner=Path.Combine(HostDirectory(p),"owner-result.json");
                if(!File.Exists(doneOwner)||!JToken.DeepEquals(Read<JObject>(doneOwner),JObject.FromObject(
                    new{schema=1,proof=Hash(Json(p)),character=p.character})))
                    throw new InvalidDataException("Island host completion requires its exact prior owner result.");
                WriteExactOnce(Path.Combine(HostDirectory(p),"done.json"),
                    new{schema=1,proof=Hash(Json(p)),character=p.character});
                Reply(sender,"done",p,"",state);return;}
            // Other ids are looked up among completed records; an unknown request gets no reply.
            var recovered=CompletedHostRequest(request,state);
            if(recovered!=null)Reply(sender,"done",recovered,"",state);return;}
        // Every echoed frozen field must match, and the proof must be "done:" plus the hash of the
        // packet's JSON, the value Apply stores in its receipt.
        if(request.id!=p.id||request.character!=p.character||request.dismissedBefore!=p.dismissedBefore
            ||request.proof!="done:"+Hash(Json(p)))return;
        // owner-result.json is written before the native record changes, so a repeated report
        // after a failure below finds it already present.
        WriteExactOnce(Path.Combine(HostDirectory(p),"owner-result.json"),
            new{schema=1,proof=Hash(Json(p)),character=p.character});
        // The gambling entry must encode identically to the frozen entry before it is removed;
        // SingleOrDefault throws if two entries share the nonce.
        if(p.service=="ragn"){var entries=Merchants.Ledger(actor);var e=entries.SingleOrDefault(x=>x.Nonce=="beyond-island:"+p.id);
            if(e==null||e.Encode()!=p.entry)throw new InvalidDataException("Native gambling ledger differs from the frozen authorization.");
            entries.Remove(e);SaveLedger(actor,entries);}
        else if(p.service=="keeper")actor.Set("pt.wand.done",true);
        else {string name=p.service=="sigrid"?"pt.sig.sold":"pt.finds.sold";var sold=actor.GetString(name,"").Split(',');
            string mark="r"+p.character.ToString(CultureInfo.InvariantCulture);
            // The slot must still hold this character's reservation mark; a missing or different
            // mark stops completion.
            if(p.slot>=sold.Length||sold[p.slot]!=mark)throw new InvalidDataException("Native sold slot differs from the frozen authorization.");
            sold[p.slot]="d"+p.character.ToString(CultureInfo.InvariantCulture);actor.Set(name,string.Join(",",sold));}
        // The packet becomes lastDone, the sequence advances, and a new challenge is issued that
        // the next buy must present.
        state.pending=null;state.lastDone=p;state.sequence=p.sequence;state.challenge=Guid.NewGuid().ToString("N");
        SaveState(actor,state);
        WriteExactOnce(Path.Combine(HostDirectory(p),"done.json"),
            new{schema=1,proof=Hash(Json(p)),character=p.character});Reply(sender,"done",p,"",state);
    }
    /// <summary>
    /// Stores the ledger as encoded entries joined with semicolons.
    /// </summary>
    static void SaveLedger(ZDO actor,List<Entry> entries)=>actor.Set("pt.merch.ledger",string.Join(";",entries.Select(e=>e.Encode())));
    /// <summary>
    /// Client handler for host replies; on the server it also handles the host's replies to itself.
    /// </summary>
    static void OnReply(long sender, ZPackage input) {
        // A server accepts only its own UID as sender and a client only the server peer, with the
        // same 1 MiB limit.
        if(ZNet.instance==null||input.Size()>1048576||(ZNet.instance.IsServer()?sender!=ZNet.GetUID():!(ZNet.instance.GetServerPeer() is ZNetPeer serverPeer&&serverPeer.m_uid==sender)))return;
        byte[] replayPackage=null;
        // Without local authority the raw bytes are kept, so an authorize or done reply can be
        // deferred and replayed from a fresh package; a successful deferral ends this call.
        try{replayPackage=ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)?null:input.GetArray();
            var r=Parse<Response>(input.ReadString());
            if(r.schema!=2)return;
            var local=Player.m_localPlayer;
            if(replayPackage!=null&&local!=null&&r.packet!=null
                &&r.kind is"authorize" or"done"
                &&ServerCharacterOperations.Defer(local,"island-response",()=>OnReply(sender,new ZPackage(replayPackage))))return;
            // A late authorization proof for the retired character must not
            // display or complete under the client which selected a successor.
            if(r.packet!=null&&(local==null||r.packet.dismissedBefore!=CharacterSave.Get(local).dismissedBefore))return;
            // Any reply clears the busy flag, and a valid challenge is stored under the service of
            // the actor the client is waiting on.
            _busy=false;var proofZ=_clientWaiting==null?null:ZDOMan.instance.GetZDO(new ZDOID(_clientWaiting.actorUser,_clientWaiting.actorId));
            if(proofZ!=null&&Guid.TryParseExact(r.challenge,"N",out _))
                Admissions[proofZ.GetString("mellarel.beyond.pov6.island.service","")]=r.challenge;
            if(r.kind is"notice"or"recovery"){Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(r.message));return;}
            // A done reply with a valid packet goes to settlement; an authorize reply needs the
            // packet's world, character, actor, epoch and service to match the local view.
            if(r.kind=="done"&&r.packet!=null&&Valid(r.packet)){AcceptSettlement(r.packet);return;}
            if(r.kind!="authorize"||r.packet==null||!Valid(r.packet))return;
            // _receiving holds the packet being handled until the finally clears it.
            var p=r.packet;var player=Player.m_localPlayer;_receiving=p;ZDO actor=ActorFor(p);
            if(player==null||p.world!=(ZNet.instance).GetWorldUID()||p.character!=player.GetPlayerID()||actor==null||!PacketEpoch(actor,p)||!Pov6IslandServices.Matches(actor,p.service)||!Local(actor))return;
            Apply(player,actor,p);}catch(Exception ex){
            Debug.LogWarning("Beyond island owner transaction paused; evidence retained: "+ex.GetBaseException().Message);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,L.Text("This service needs saved transaction recovery. No automatic replay was made."));}
        finally{_receiving=null;}
    }
    /// <summary>
    /// Applies an authorized purchase on the owning client. Evidence files gate every step, so a
    /// second call resumes from what was recorded or refuses rather than minting or charging again.
    /// </summary>
    static void Apply(Player player, ZDO actor, Packet packet) {
        // While the marketplace ledger is mutating, react only to an exact
        // existing receipt for this authorization.
        if(MarketplaceLedger.Mutating&&!player.m_customData.ContainsKey(ReceiptPrefix+packet.id))return;
        // Without local authority the whole call is deferred and retried later.
        if(!ServerCharacterOperations.LocalAuthority(player)
            &&ServerCharacterOperations.Defer(player,"island-purchase",()=>Apply(player,actor,packet)))return;
        // The actor must still be registered under the packet's identity, the character must not
        // have been dismissed since, and the epoch must still match; each failure throws.
        if(ZDOMan.instance.GetZDO(actor.m_uid)!=actor||!SameActor(actor,packet.actorUser,packet.actorId))
            throw new InvalidDataException("This trader authorization belongs to an earlier service identity; its evidence was kept.");
        if(packet.dismissedBefore!=CharacterSave.Get(player).dismissedBefore)
            throw new InvalidDataException("This island authorization was abandoned by its character owner.");
        if(!PacketEpoch(actor,packet))throw new InvalidDataException("This authorization belongs to a retired island encounter; its carried-item evidence was kept.");
        // The fingerprint is the hash of the packet's JSON; receipts, frozen.json and the host
        // proof all compare against it.
        string fingerprint=Hash(Json(packet));var k=ReceiptPrefix+packet.id;
        // An existing receipt ends the call: "done:" plus the fingerprint re-sends the result,
        // while a pending or different receipt throws.
        if(player.m_customData.TryGetValue(k,out var receipt)){if(receipt=="done:"+fingerprint){EnsureOwnerResult(player,packet);Send(actor,"result",packet.slot,packet.id);}
            else throw new InvalidDataException("Island owner receipt is pending or does not match its authorization.");return;}
        player.m_customData.TryGetValue("mellarel.beyond.island-completed.v1",out var previousCompletion);
        // The per-character completion checkpoint refuses packets behind it; the advanced value is
        // stored only after the item is added.
        var completion=IslandCompletionState.Read(previousCompletion,player.GetPlayerID());
        if(!completion.CanAccept(packet))throw new InvalidDataException("An old island authorization is already behind the native actor checkpoint; no replay.");
        string nextCompletion=completion.Advance(packet,fingerprint);
        // Do not add another pending marker while a checkpoint or another
        // character transaction is still outstanding; a later resume can
        // deliver it afterward.
        if(InFlight||!CharacterSave.Checkpointed||AtlasCharacterSave.CheckpointRequired||AtlasRespecIntent.Blocked(player)
            ||BankIntentFile.Blocked(player)||CommerceOwner.Blocked(player)
            ||ProphecyService.InventoryBlocked(player))
            return;
        // When strict blocking applies, a pending file for a different packet stops this one.
        string pending=PendingPath(player),directory=OwnerDirectory(player,packet);
        if(BlockedStrict(player)&&Json(Read<Packet>(pending))!=Json(packet))
            throw new InvalidOperationException("An earlier island transaction needs recovery.");
        // At most 16384 receipts are kept on a character; at that count new purchases stop.
        if(player.m_customData.Keys.Count(key=>key.StartsWith(ReceiptPrefix,StringComparison.Ordinal))>=16384)
            throw new InvalidOperationException("Island character receipts need archival before another purchase.");
        // Too few coins only shows a message and writes nothing, so speaking again retries.
        if(PovAdapter.Coins(player)<packet.price){player.Message(MessageHud.MessageType.Center,L.Text("Carry enough coins for this native service.")); return;}
        string started=Path.Combine(directory,"started.json"),frozenPath=Path.Combine(directory,"frozen.json"),mutating=Path.Combine(directory,"mutating.json");
        foreach(var evidence in new[]{started,frozenPath,mutating,Path.Combine(directory,"done.json")})RequirePrimaryForFamily(evidence);
        // A leftover mutating.json or its backup means an earlier coin and item movement may have
        // partly run, so nothing is repeated.
        if(File.Exists(mutating)||File.Exists(mutating+".bak"))throw new InvalidDataException("Island inventory movement is ambiguous; no factory or mutation was repeated.");
        // A matching pending file or frozen.json without started.json, or started.json without
        // frozen.json, means item creation was interrupted.
        if(((File.Exists(pending)&&Hash(Json(Read<Packet>(pending)))==fingerprint)||File.Exists(frozenPath))
            &&!File.Exists(started)||File.Exists(started)&&!File.Exists(frozenPath))
            throw new InvalidDataException("Island factory evidence is incomplete; no factory was repeated.");
        ItemDrop.ItemData item;
        // A frozen item is reused only if it was frozen for this exact fingerprint, so a retry
        // receives the same item.
        if(File.Exists(frozenPath)){var f=Read<JObject>(frozenPath);if((string)f["packet"]!=fingerprint)throw new InvalidDataException("Island frozen item differs from its authorization.");
            item=Unpack((string)f["item"]??"")??throw new InvalidDataException("Island frozen item is unavailable.");}
        else {Write(started,packet,true);Write(pending,packet,false);item=packet.service=="ragn"
            ?ItemOf(Entry.Decode(packet.entry),player,actor.GetPosition()):Unpack(packet.item);
            if(item==null||item.m_dropPrefab==null||item.m_stack<1)throw new InvalidOperationException("Native island item factory did not complete.");
            Write(frozenPath,new{schema=1,packet=fingerprint,item=Pack(item)},true);}
        // A full inventory returns with a message, and the frozen item stays for the next attempt.
        if(!player.GetInventory().CanAddItem(item)){player.Message(MessageHud.MessageType.Center,L.Text("Make room for the saved item, then speak to the merchant again."));return;}
        // Sigrid's equipment must be open to this character at the actor's
        // level before any mutating or completion receipt is written.
        if(packet.service=="sigrid"&&item.m_shared!=null&&Rarity.CanHave(item)
            &&!OpenTo(player,item,actor.GetInt("pt.enc.lvl",1)))
            throw new InvalidOperationException("This native equipment offer is not yet available to this character.");
        // InFlight blocks other island purchases on this client until the finally below.
        InFlight=true;
        // mutating.json and the pending receipt are written before coins are taken, so an
        // interruption leaves a marker that stops any automatic repeat.
        try{Write(mutating,new{schema=1,packet=fingerprint,item=Hash(Pack(item)),price=packet.price},true);
            player.m_customData[k]="pending:"+fingerprint;
            if(packet.price>0)BankInventory.TakeCoins(player,packet.price);
            if(!player.GetInventory().AddItem(item.Clone()))throw new InvalidOperationException("Native island inventory movement did not complete.");
            player.m_customData[k]="done:"+fingerprint;
            player.m_customData["mellarel.beyond.island-completed.v1"]=nextCompletion;
            var replacedCompletions=PruneCompletedOwnerReceipts(player,packet,completion);
            // If the commit fails, the receipt falls back to pending and the completion checkpoint
            // and pruned receipts are restored before rethrowing; mutating.json remains.
            try{CharacterSave.Commit(player);}catch{
                player.m_customData[k]="pending:"+fingerprint;
                if(previousCompletion==null)player.m_customData.Remove("mellarel.beyond.island-completed.v1");
                else player.m_customData["mellarel.beyond.island-completed.v1"]=previousCompletion;
                foreach(var replaced in replacedCompletions)
                    player.m_customData[replaced.Key]=replaced.Value;
                throw;
            }
            // The character save can be deferred until it is durable. Never
            // show the player or host a completed sale before that commit
            // returns; an ordinary checkpoint then finishes it without
            // minting or charging again.
            if(ServerCharacterOperations.LocalAuthority(player)){
                WriteExactOnce(Path.Combine(directory,"done.json"),new{schema=1,proof=fingerprint});
                Send(actor,"result",packet.slot,packet.id);
                player.Message(MessageHud.MessageType.Center,packet.price==0?L.Text("Your saved gift has arrived."):L.Text("Your purchase has been saved."));
            } else ServerCharacterOperations.AfterDurable(()=>{
                WriteExactOnce(Path.Combine(directory,"done.json"),new{schema=1,proof=fingerprint});
                Send(actor,"result",packet.slot,packet.id);
                player.Message(MessageHud.MessageType.Center,packet.price==0?L.Text("Your saved gift has arrived."):L.Text("Your purchase has been saved."));
            });
        }finally{InFlight=false;}
    }
    /// <summary>
    /// Lists an actor's offers by slot. Hallvard stock comes from Finds entries, keeper reads a
    /// 6-slot grid and other services a 9-slot grid, with null for empty cells.
    /// </summary>
    static List<ItemDrop.ItemData> Stock(ZDO actor,string service){
        if(service=="hallvard")return Finds.Items(actor).Select(value=>Unpack(value)).ToList();
        int count=service=="keeper"?6:9;var name=service=="keeper"?"pt.wand.offers":"pt.sig.stock";
        var inventory=new Inventory("beyond-island-preview",null,count,1);
        inventory.Load(new ZPackage(actor.GetString(name,"")));var stock=new List<ItemDrop.ItemData>();
        for(int i=0;i<count;i++)stock.Add(inventory.GetItemAt(i,0));return stock;}
    /// <summary>
    /// Keeper offers cost zero. Others need exactly count unsigned decimals: "10,0,25" gives 10, 0
    /// and 25, while "10,-5" throws.
    /// </summary>
    static int[] Prices(ZDO actor,string service,int count){if(service=="keeper")return new int[count];
        string name=service=="sigrid"?"pt.sig.price":"mellarel.beyond.pov6.island.prices";var raw=actor.GetString(name,"").Split(',');
        return raw.Length==count?raw.Select(v=>{if(!int.TryParse(v,NumberStyles.None,CultureInfo.InvariantCulture,out int cost)||cost<0)
            throw new InvalidDataException("Island native price is unsupported.");return cost;}).ToArray():
            throw new InvalidDataException("Island native price count is unsupported.");}
}}
