/*
 * Runs coin operations for one character through three stores: a write-ahead intent file on disk,
 * a receipt in the player's custom data (falling back to a financial completion checkpoint), and
 * the committed character account. Handle checks the order's world, character and revision, then
 * sends private chest and anvil purchases to their own handlers. For other orders it either
 * replays an existing receipt or runs a new operation: Begin writes the intent, the receipt is
 * marked "pending", coins and items change, the account is applied, the receipt becomes "done",
 * and the checkpoint and account are committed. Blocked reads the same intent and receipt to
 * decide whether a new operation must wait. On a non-authoritative client, replies and follow-ups
 * are held until the state is durable, and static fields throttle warnings and remember a supply
 * purchase whose checkpoint failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration {
/// <summary>Complete native-shop seam; Beyond Core stays free of BepInEx/Jotunn/native types.</summary>
internal static class CommerceOwner {
    /// <summary>
    /// Receipt keys in m_customData are this prefix plus the operation id. Receipts are counted and
    /// pruned by scanning for it.
    /// </summary>
    const string Prefix="mellarel.beyond.commerce.";
    /// <summary>
    /// Serves two bounds: the count of rift/hub receipts at which travel charges are refused, and
    /// the largest JSON length that Read accepts.
    /// </summary>
    const int MaximumRiftReceipts=16_384;
    /// <summary>
    /// Earliest unscaled time for the next supply-evidence warning. It is set 15 seconds ahead each
    /// time, so the warning appears at most once per 15 seconds.
    /// </summary>
    static float _nextSupplyEvidenceWarning;
    /// <summary>
    /// Same 15-second throttle, for failures of completed-credit recovery inside Blocked.
    /// </summary>
    static float _nextCreditRecoveryWarning;
    /// <summary>
    /// Player and operation id whose supply checkpoint staging last threw. Both are read as a
    /// "staged retry" flag and cleared once that same operation commits.
    /// </summary>
    static Player _failedSupplyCheckpointOwner;
    static string _failedSupplyCheckpointId="";
    internal static string ReceiptKey(string id) => Prefix + id;
    /// <summary>
    /// True only when an intent file exists and matches. A damaged intent file makes CurrentIntent
    /// throw, and that exception reaches the caller.
    /// </summary>
    internal static bool IntentMatches(Player player, CommerceOperation op)
        => CurrentIntent(player)?.Matches(op) == true;
    /// <summary>
    /// Custom data is checked first, and the checkpoint only when the key is absent. raw may be the
    /// literal "pending" rather than JSON, so callers test for that before Read.
    /// </summary>
    internal static bool TryReceipt(Player player, CommerceOperation operation, out string raw)
        => player.m_customData.TryGetValue(ReceiptKey(operation.id), out raw)
        ||FinancialCompletionCheckpoint.TryCommerce(player,operation.world,operation.id,out raw);
    /// <summary>
    /// Tests the raw JSON text instead of parsing it. It relies on JsonUtility writing
    /// "source":"..." with no spaces.
    /// </summary>
    static bool RiftReceipt(string json) => json.IndexOf("\"source\":\"rift:",StringComparison.Ordinal)>=0
        ||json.IndexOf("\"source\":\"hub:",StringComparison.Ordinal)>=0;
    /// <summary>
    /// Proves a hub entry payment completed for exactly this run, floor, world and character.
    /// </summary>
    internal static bool DirectTraderPaid(Player player,string payment,string run,int floor) {
        // && binds tighter than ||. The result is false when the id is not 32 hex digits ("N"
        // form), when neither store holds a receipt, or when the receipt is still pending.
        if(!Guid.TryParseExact(payment,"N",out _)
            ||!player.m_customData.TryGetValue(Prefix+payment,out var raw)
            &&!FinancialCompletionCheckpoint.TryCommerce(player,ZNet.instance.GetWorldUID(),payment,out raw)
            ||raw=="pending")return false;
        var receipt=Read(raw);
        return receipt.Valid&&receipt.state=="done"&&receipt.kind=="entry"&&receipt.id==payment&&receipt.run==run
            &&receipt.floor==floor&&receipt.source=="hub:entry:"+run&&receipt.world==ZNet.instance.GetWorldUID()
            &&receipt.character==player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// One intent file per character directory. Begin also uses the ".tmp" and ".bak" siblings.
    /// </summary>
    static string IntentPath(Player player)=>Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()),"commerce-intent.json");
    static CommerceOperation Read(string json) {
        // Checks the length before parsing, so oversized evidence is rejected without being read
        // into an object.
        if(json.Length>MaximumRiftReceipts)throw new InvalidDataException("Beyond transaction evidence exceeds its bound.");
        return JsonUtility.FromJson<CommerceOperation>(json)??throw new InvalidDataException("Missing Beyond transaction evidence.");
    }
    /// <summary>
    /// Returns null only when no primary, ".bak" or ".tmp" file exists. Any damaged or partial
    /// state throws, so Blocked and Begin never treat it as "no intent".
    /// </summary>
    static CommerceOperation CurrentIntent(Player player) {
        var path=IntentPath(player);
        // A ".tmp" file is left when Begin wrote the new bytes but never reached Replace or Move.
        if(File.Exists(path+".tmp"))throw new InvalidDataException("Interrupted commerce intent write; original retained.");
        if(!File.Exists(path)) {
            if(File.Exists(path+".bak")||File.Exists(path+".tmp"))
                throw new InvalidDataException("Commerce intent primary missing; originals retained.");
            return null;
        }
        // Checks the on-disk size before ReadAllText, so an oversized file is never loaded.
        if(new FileInfo(path).Length>16_384)throw new InvalidDataException("Commerce intent is too large; original retained.");
        var op=Read(File.ReadAllText(path));
        // The intent file always records the "waiting" state. Completion is shown by the receipt,
        // not by rewriting the intent.
        if(!op.Valid||op.state!="waiting"||op.character!=player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
            throw new InvalidDataException("Invalid commerce intent; original retained.");
        return op;
    }
    /// <summary>
    /// Returns true while any subsystem fence is up or while the current intent has not been proven
    /// complete.
    /// </summary>
    public static bool Blocked(Player player) {
        if(MirrorTransaction.Blocked(player)
            ||!CharacterSave.DismissalFenceCurrent(player)
            ||CharacterIntentRecovery.PassiveBlocked(BeyondDataPaths.Character(player.GetPlayerID()),CharacterSave.Get(player).dismissedBefore))return true;
        if(PrivateAnvilCommerce.PortableBlocked(player)
            ||PrivateRunicChestCommerce.PortableBlocked(player)
            ||PrivateRunicChest.Blocked(player))return true;
        // With no intent there is nothing to settle, so only the fences above can block.
        var intent=CurrentIntent(player);if(intent==null)return false;
        bool complete=false;
        bool hasReceipt=TryReceipt(player,intent,out var receiptJson);
        // A "pending" receipt leaves complete false, so the intent stays blocking until recovery.
        if(hasReceipt&&receiptJson!="pending"){
            var receipt=Read(receiptJson);
            complete=receipt.Matches(intent)&&receipt.state=="done";
        }
        // With no receipt at all, completion must come from recovery evidence. If recovery throws,
        // the player is blocked and a throttled warning is logged.
        if(!hasReceipt) {
            try{complete=CommerceIntentRecovery.Resolved(player,intent);}
            catch(Exception error){if(Time.unscaledTime>=_nextCreditRecoveryWarning)
                    {_nextCreditRecoveryWarning=Time.unscaledTime+15f;Debug.LogWarning(
                    "Beyond completed-credit recovery remains blocked; originals retained: "+error.GetBaseException().Message);}return true;}
        }
        // Chest and anvil purchases decide their own blocking, given whether the operation
        // completed.
        if(PrivateRunicChestPurchasePolicy.IsCandidate(intent))
            return PrivateRunicChestCommerce.Blocked(player,intent,complete);
        if(PrivateAnvilPurchasePolicy.IsCandidate(intent))
            return PrivateAnvilCommerce.Blocked(player,intent,complete);
        // A present shop payload is durable purchase evidence and must survive reconnect
        // even when finance is separately fenced. Settle it before transient service gates
        // so client recovery code can resume the exact frozen packet.
        if(intent.kind=="purchase"&&Pov6SupplyRewards.Handles(intent.product)) {
            // The existence of the payload decides the outcome. Any error while reading it blocks
            // and keeps the evidence.
            try{if(Pov6ShopPayloads.Exists(player,intent))return Pov6ShopPayloads.Blocks(player,intent,complete);}
            catch(Exception error){if(Time.unscaledTime>=_nextSupplyEvidenceWarning) {
                _nextSupplyEvidenceWarning=Time.unscaledTime+15f;
                Debug.LogWarning("Beyond shop supply evidence is blocked and preserved: "
                    +error.GetBaseException().Message);}return true;}
        }
        // Any other intent blocks until its completion is proven.
        return !complete;
    }
    /// <summary>
    /// Write-ahead step. Guards run in order: no item action in progress, a checkpoint first for
    /// non-authoritative players, then no unresolved operation. Only after these does the new
    /// intent replace the old one.
    /// </summary>
    internal static void Begin(Player player, CommerceOperation op) {
        if(MarketplaceLedger.Mutating)throw new InvalidOperationException("Finish the current item action before starting another coin operation.");
        if(!ServerCharacterOperations.LocalAuthority(player))ServerCharacterOperations.BeforeCheckpoint(player);
        if(Blocked(player)||BankIntentFile.Blocked(player))throw new InvalidOperationException("Unresolved coin operation; evidence retained.");
        // Preserve a completed write-ahead generation before this newer intent can
        // overwrite the only rolling backup.
        var previous=CurrentIntent(player);
        // A finished predecessor is handed to recovery before the file swap, because its only copy
        // on disk would otherwise be the ".bak" that Replace overwrites.
        if(previous!=null&&TryReceipt(player,previous,out var previousReceipt)&&previousReceipt!="pending")
            CommerceIntentRecovery.Remember(player,previous,Read(previousReceipt));
        var path=IntentPath(player);Directory.CreateDirectory(Path.GetDirectoryName(path));
        var bytes=System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(op));
        // Receives the exact bytes before any file is touched, so a refusal here leaves the disk
        // unchanged.
        CharacterIntentRecovery.BeforeWrite(BeyondDataPaths.Character(player.GetPlayerID()),"commerce-intent.json",
            bytes,CharacterSave.Get(player).dismissedBefore);
        // CreateNew fails if a ".tmp" already exists. Flush(true) pushes the bytes to disk before
        // the rename.
        using(var stream=new FileStream(path+".tmp",FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
        // Replace keeps the previous primary as ".bak". The first write has no primary to replace,
        // so it uses Move.
        if(File.Exists(path))File.Replace(path+".tmp",path,path+".bak");else File.Move(path+".tmp",path);
    }
    // Verify packet/review before any W4 account/checkpoint, including a same-process retry,
    // without changing an already-staged snapshot. Never grant or commit from the check.
    static int VerifiedSupplyPhase(Player player,CommerceOperation op) {
        if(op.kind!="purchase"||!Pov6SupplyRewards.Handles(op.product)||!IntentMatches(player,op)
            ||BankIntentFile.Blocked(player)||ProphecyService.InventoryBlocked(player)||PrivateBeyondAnvil.Blocked(player)
            ||PrivateAnvilCommerce.PortableBlocked(player)||PrivateRunicChestCommerce.PortableBlocked(player)||PrivateRunicChest.Blocked(player)
            ||Pov6IslandTransactions.Blocked(player))return 0;
        var account=CharacterSave.Get(player);
        // True when this same player and operation failed their checkpoint earlier in this
        // process.
        bool stagedRetry=ReferenceEquals(_failedSupplyCheckpointOwner,player)&&_failedSupplyCheckpointId==op.id;
        return Pov6ShopPayloads.VerifiedCompletion(player,op,account,stagedRetry);
    }
    /// <summary>
    /// Finishes a pending supply purchase whose delivery verified. A false return tells Handle to
    /// show the recovery message instead.
    /// </summary>
    static bool CompleteVerifiedSupply(Player player,CommerceOperation op) {
        int phase=VerifiedSupplyPhase(player,op);
        if(phase==0)return false;
        if(!ServerCharacterOperations.LocalAuthority(player))ServerCharacterOperations.BeforeCheckpoint(player);
        var before=CharacterSave.Get(player);
        bool stagedRetry=ReferenceEquals(_failedSupplyCheckpointOwner,player)&&_failedSupplyCheckpointId==op.id;
        if(phase==1&&!op.Apply(before))throw new InvalidOperationException("Verified purchase account changed before completion; evidence retained.");
        string key=ReceiptKey(op.id);
        // The JSON round trip makes a separate object, so op keeps its "waiting" state while the
        // copy is marked done.
        var completed=Read(JsonUtility.ToJson(op));completed.state="done";
        player.m_customData[key]=JsonUtility.ToJson(completed);
        FinancialCompletionCheckpoint.Change? financial=null;
        // On failure the staged checkpoint is restored, the receipt goes back to "pending", and
        // the owner and id are remembered before rethrowing.
        try{financial=FinancialCompletionCheckpoint.StageCommerce(player,completed);CharacterSave.Commit(player);}
        catch{financial?.Restore();player.m_customData[key]="pending";
            _failedSupplyCheckpointOwner=player;_failedSupplyCheckpointId=op.id;throw;}
        // The staged-retry marker is cleared only after a successful commit of the same operation.
        if(stagedRetry){_failedSupplyCheckpointOwner=null;_failedSupplyCheckpointId="";}
        // A cache-only repair leaves no credit writer to follow it, so authority and
        // client recovery complete in the same handler. Do not wait for native autosave.
        if(ServerCharacterOperations.LocalAuthority(player))
            Pov6ShopPayloads.NativeDone(player,op);
        else ServerCharacterOperations.AfterDurable(()=>Pov6ShopPayloads.NativeDone(player,op));
        return true;
    }
    /// <summary>
    /// Returns false only for orders that are not commerce kinds. True means consumed, whether or
    /// not a reply was sent, so orders failing the identity checks below are dropped silently.
    /// </summary>
    public static bool Handle(TrialOrder order, TrialState state, Action<TrialRequest> reply) {
        if(order.kind!="commerce"&&order.kind!="commercedone")return false;
        var player=Player.m_localPlayer;var op=order.commerce;
        if(player==null||op==null||!op.Valid||op.state!="waiting"||op.world!=ZNet.instance.GetWorldUID()
            ||op.character!=player.GetPlayerID().ToString(CultureInfo.InvariantCulture))return true;
        bool authoritative=ServerCharacterOperations.LocalAuthority(player);
        // Non-authoritative replies wait until the state is durable. originalReply is kept so
        // deferred re-entries into Handle do not wrap it twice.
        var originalReply=reply;if(!authoritative) reply=request=>ServerCharacterOperations.AfterDurable(()=>originalReply(request));
        // A non-authoritative player must be ready or already checkpointed locally, otherwise the
        // order is ignored for now.
        if(!authoritative&&!ServerCharacterOperations.Ready(player)
            &&!ServerCharacterOperations.LocalCheckpointed(player))return true;
        // An operation whose revision is below dismissedBefore belongs to a dismissed generation
        // and is not acted on.
        if(op.revision<CharacterSave.Get(player).dismissedBefore||!CharacterSave.DismissalFenceCurrent(player)
            ||CharacterIntentRecovery.Blocked(BeyondDataPaths.Character(player.GetPlayerID()),
                CharacterSave.Get(player).dismissedBefore))return true;
        if(PrivateRunicChestPurchasePolicy.IsCandidate(op))
            return PrivateRunicChestCommerce.Handle(order,state,reply);
        if(PrivateAnvilPurchasePolicy.IsCandidate(op))return PrivateAnvilCommerce.Handle(order,state,reply);
        // An attached rift clear must describe this same gold operation.
        if(order.riftClear!=null&&!order.riftClear.Matches(op))
            throw new InvalidDataException("Rift clear attachment conflicts with its exact gold authorization; evidence retained.");
        var key=Prefix+op.id;
        // An existing receipt means the payment step already ran, so this branch only replays or
        // finishes it.
        if(TryReceipt(player,op,out var json)) {
            // "pending" means a crash or failure between marking and commit. A non-authoritative
            // client defers when verification would pass and re-enters Handle with the unwrapped
            // reply.
            if(json=="pending") {
                if(!authoritative&&VerifiedSupplyPhase(player,op)!=0
                    &&ServerCharacterOperations.Defer(player,"commerce-supply-recovery",()=>
                    Handle(order,state,originalReply)))return true;
                if(CompleteVerifiedSupply(player,op)) {
                    // Completion rewrote the receipt, so it is read again to continue with the
                    // "done" JSON.
                    if(!TryReceipt(player,op,out json))throw new InvalidDataException("Saved supply completion checkpoint is missing.");
                } else {
                    // Shares the supply throttle, so repeated retries show at most one message per
                    // 15 seconds.
                    if(Time.unscaledTime>=_nextSupplyEvidenceWarning) {
                        _nextSupplyEvidenceWarning=Time.unscaledTime+15f;
                        player.Message(MessageHud.MessageType.TopLeft,op.kind=="purchase"&&Pov6SupplyRewards.Handles(op.product)
                            ?L.Text("Purchase needs recovery: delivery is unproved or its saved evidence changed. Nothing is charged or delivered again.")
                            :L.Text("Interrupted coin operation needs recovery; evidence retained."));
                    }
                    return true;
                }
            }
            var receipt=Read(json);
            // A receipt that differs from the order, or is not done, is never replayed
            // automatically.
            if(!receipt.Matches(op)||receipt.state!="done") {
                player.Message(MessageHud.MessageType.TopLeft,L.Text("Coin operation needs recovery; no automatic replay."));return true;
            }
            if(!authoritative&&!CharacterSave.Checkpointed)return true;
            bool timestamp=true;
            // PassivePending skips both assigning and the timestamp. MigrationOnly stages
            // passively and also skips the timestamp. Any other change is assigned and committed,
            // after deferring on non-authoritative clients.
            if(order.riftClear!=null&&op.AcceptsEpoch(CharacterSave.Get(player))) {
                if(RiftClearAward.PassivePending(player,order.riftClear))timestamp=false;
                else {
                    var prepared=RiftClearAward.Prepare(player,op,order.riftClear);
                    if(prepared.Changed) {
                        if(prepared.MigrationOnly){prepared.StagePassive();timestamp=false;}
                        else {
                            if(!authoritative&&ServerCharacterOperations.Defer(player,"commerce-rift-remainder",()=>
                                Handle(order,state,originalReply)))return true;
                            prepared.Assign();CharacterSave.Commit(player);prepared.CheckpointSucceeded();
                        }
                    }
                }
            }
            // The grant timestamp is recorded only after the award is durable.
            if(order.riftClear!=null&&timestamp) {
                if(authoritative)BeyondPlugin.Instance?.RiftWalk?.ClearGrantCheckpointed(order.riftClear);
                else ServerCharacterOperations.AfterDurable(()=>
                    BeyondPlugin.Instance?.RiftWalk?.ClearGrantCheckpointed(order.riftClear));
            }
            if(op.kind=="purchase"&&Pov6SupplyRewards.Handles(op.product)) {
                if(authoritative)Pov6ShopPayloads.NativeDone(player,op);
                else ServerCharacterOperations.AfterDurable(()=>Pov6ShopPayloads.NativeDone(player,op));
            }
            // "commercedone" marks the receipt confirmed in whichever store holds it. Confirmed
            // receipts become pruning candidates when a later operation runs.
            if(order.kind=="commercedone") {
                // Set only after external credit writers observed the retained evidence.
                receipt.confirmed=true;
                if(player.m_customData.ContainsKey(key))player.m_customData[key]=JsonUtility.ToJson(receipt);
                else FinancialCompletionCheckpoint.ConfirmCommerce(player,receipt);
                reply(new TrialRequest{kind="commerceconfirmed",transaction=op.id});
            } else reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="done"});
            return true;
        }
        // A confirmation for an unknown operation is ignored.
        if(order.kind=="commercedone")return true;
        // A finance mutation/checkpoint or another item action completes before
        // this exact owner will stage or accept a second payment.
        if(MarketplaceLedger.Mutating)return true;
        var account=CharacterSave.Get(player);
        // An account epoch the operation does not accept answers "reset" without writing anything.
        if(!op.AcceptsEpoch(account)) {
            reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="reset"});
            return true;
        }
        // A due-unlocked U9 result owns its own material checkpoint. Finish
        // that native handshake before payment, item mutation, or completion.
        bool supply=op.kind=="purchase"&&Pov6SupplyRewards.Handles(op.product);
        bool replayFrozen=false;
        // A retained payload must match the active intent. replayFrozen then bypasses the Blocked
        // gate, skips Begin, and suppresses "declined" replies below.
        if(supply&&Pov6ShopPayloads.Exists(player,op)) {
            var originalIntent=CurrentIntent(player);
            if(originalIntent==null||!originalIntent.Matches(op))
                throw new InvalidDataException("Frozen shop supply differs from the active owner intent; no automatic replay.");
            replayFrozen=Pov6ShopPayloads.CanResume(player,op);
        }
        // Fences return without a reply, so the sender can retry later.
        if(!CharacterSave.Checkpointed
            ||(Blocked(player)&&!replayFrozen)||BankIntentFile.Blocked(player)
            ||ProphecyService.InventoryBlocked(player)||PrivateBeyondAnvil.Blocked(player)
            ||op.kind=="purchase"&&Pov6IslandTransactions.Blocked(player))return true;
        // The operation carries the balance and revision it was priced against. For example,
        // beforeBalance 500 against an account at 480 answers "stale".
        if(account.balance!=op.beforeBalance||account.revision!=op.revision) {
            reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="stale"});
            return true;
        }
        // Beyond portal pricing is bound to one generation. Refuse without write-ahead
        // if server/client price lifecycle or the run mode changed.
        if(op.kind=="entry"&&(state==null||!state.paymentPending||state.paymentTransaction!=op.id)
            &&BeyondPlugin.Instance?.RiftWalk?.AcceptsPayment(op)!=true
            ||op.kind=="purchase"&&!(state!=null&&state.membership==3&&state.run==op.run)) {
            // A frozen replay sends no "declined" reply, so the retained purchase is not reported
            // as refused.
            if(!replayFrozen)reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="declined"});
            return true;
        }
        // Once a finite carried-credit cohort reaches its existing cleanup cap, new
        // travel charges are refused before write-ahead. Do not silently auto-archive
        // the still-recoverable evidence that may be the only records of credits.
        if(op.source.StartsWith("rift:",StringComparison.Ordinal)||op.source.StartsWith("hub:",StringComparison.Ordinal)) {
            // Counts rift/hub receipts. With the 16,384 cap, hub entries are refused from 16,382
            // and other travel sources at 16,384; credits only get the message, with no reply.
            int receipts=0;foreach(var saved in player.m_customData)
                if(saved.Key.StartsWith(Prefix,StringComparison.Ordinal)&&RiftReceipt(saved.Value))receipts++;
            if(receipts>=MaximumRiftReceipts
                ||op.source.StartsWith("hub:entry:",StringComparison.Ordinal)
                    &&receipts>=MaximumRiftReceipts-2) {
                player.Message(MessageHud.MessageType.TopLeft,L.Text("Travel coin receipts require archival/recovery. Existing evidence and earned credits are retained."));
                if(op.IsDebit)reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="declined"});
                return true;
            }
        }
        // Debits are declined while dead or teleporting. Refunds in that state wait silently
        // instead.
        if(op.IsDebit&&(player.IsDead()||player.IsTeleporting())) {
            if(!replayFrozen)reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="declined"});
            return true;
        }
        if(op.kind=="refund"&&(player.IsDead()||player.IsTeleporting()))return true;
        // Only carriedPart has to be covered by the coins counted here.
        if(op.IsDebit&&PovAdapter.Coins(player)<op.carriedPart) {
            player.Message(MessageHud.MessageType.Center,L.Text("Not enough coins in bank and inventory combined."));
            if(!replayFrozen)reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="declined"});
            return true;
        }
        ItemDrop.ItemData packet=null;List<ItemDrop.ItemData> tabletItems=null;List<ItemDrop.ItemData> supplyItems=null;
        if(op.kind=="purchase") {
            // An offer that no longer matches the authorized terms returns silently, before any
            // write-ahead.
            var offer=ShopCatalogue.ForAuthorizedPurchase(op.product,op.floor,op.quantity,op.amount,state.prices);if(offer==null)return true;
            if(supply) {
                // Room is evaluated before write-ahead itself. Also recheck the exact frozen packet.
                if(replayFrozen) {
                    supplyItems=Pov6ShopPayloads.FrozenItems(player,op);
                    if(!Pov6ShopPayloads.RoomForFrozen(player,op,supplyItems)) {
                        player.Message(MessageHud.MessageType.Center,L.Text("Make room for the exact prepared supplies. Purchase evidence is retained."));
                        return true;
                    }
                } else {
                    // A non-empty string names why the stock is unavailable, and it is shown
                    // before declining.
                    string unavailable=Pov6ShopPayloads.Unavailable(player,op,state.prices.balanceStockRevision);
                    if(unavailable.Length>0){
                        player.Message(MessageHud.MessageType.Center,L.Resolve(unavailable));
                        reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="declined"});return true;}
                    if(!Pov6ShopPayloads.RoomBeforePreparation(player,op,state.prices.balanceStockRevision)) {
                        player.Message(MessageHud.MessageType.Center,L.Text("Make room for the whole supply packet first."));
                        reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="declined"});return true;
                    }
                }
            } else {
            // Falls back to tier 10 when the offer has no tablet tier.
            int wornTier=offer.TabletTier>0?offer.TabletTier:10;
            if(offer.StockId=="mellarel.beyond.rune-recreation")packet=RecreationRune.Create();
            else if(offer.StockId=="mellarel.beyond.rune-mirroring")packet=MirrorRune.Create();
            else if(Beyond.Core.EmpoweredTabletShopRules.IsTablet(offer.StockId))
                packet=EmpoweredTabletItem.Create(false,wornTier);
            else {var prefab=PovAdapter.Item(offer.Prefab);packet=prefab.GetComponent<ItemDrop>().m_itemData.Clone();packet.m_dropPrefab=prefab;}
            // The stack is capped at the item's maximum, but room is checked for the full
            // quantity.
            packet.m_worldLevel=(byte)Game.m_worldLevel;packet.m_stack=Math.Min(op.quantity,packet.m_shared.m_maxStackSize);BeyondItemOrigin.Created(packet,"shop",op.id);
            var inventory=player.GetInventory();if(packet.m_shared.m_maxStackSize<1||!inventory.CanAddItem(packet,op.quantity)) {
                player.Message(MessageHud.MessageType.Center,L.Text("Make room for the whole packet first."));
                reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="declined"});return true;
            }
            if(Beyond.Core.EmpoweredTabletShopRules.IsTablet(offer.StockId)) {
                // Tablets stack singly, and the delivery loop runs at most 20 batches, so more
                // than 20 cannot be delivered.
                if(op.quantity>20
                    ||packet.m_shared.m_maxStackSize!=1)
                    throw new InvalidOperationException("Tablet purchase exceeds its native one-item batch bound.");
                tabletItems=new List<ItemDrop.ItemData>(op.quantity){packet};
                // Each extra tablet is created separately with stack 1 and its own origin record.
                for(int i=1;i<op.quantity;i++) {
                    var additional=EmpoweredTabletItem.Create(false,wornTier);additional.m_worldLevel=(byte)Game.m_worldLevel;
                    additional.m_stack=1;BeyondItemOrigin.Created(additional,"shop",op.id);tabletItems.Add(additional);
                }
            }}
        }
        if(op.kind=="refund" && op.carriedPart>0 && !CoinInventory.CanReceiveRefund(player,op.carriedPart)) {
            player.Message(MessageHud.MessageType.Center,L.Text("Make room for the carried part of your portal refund."));
            return true;
        }
        // All checks have passed. A non-authoritative client hands a full re-run to Defer and
        // stops here.
        if(!authoritative&&ServerCharacterOperations.Defer(player,"commerce-order",()=>
            Handle(order,state,originalReply)))return true;
        // The award is prepared before write-ahead, so a preparation failure leaves no intent
        // behind.
        var possession=order.riftClear==null?null:RiftClearAward.Prepare(player,op,order.riftClear);
        // A retained payload may resume on a fresh login without re-creating pending custody.
        if(!replayFrozen)Begin(player,op);
        if(supply) {
            // A fresh packet is prepared only when none was frozen. Room is rechecked, and prior
            // delivery is refused before the packet is marked mutating.
            if(supplyItems==null)supplyItems=Pov6ShopPayloads.Prepare(player,op,state.prices.balanceStockRevision);
            if(!Pov6ShopPayloads.RoomForFrozen(player,op,supplyItems)) {
                player.Message(MessageHud.MessageType.Center,L.Text("Make room for the exact prepared supplies. Purchase evidence is retained."));
                return true;
            }
            Pov6ShopPayloads.AssertNoPriorDelivery(player,op);Pov6ShopPayloads.Mutating(player,op,supplyItems);
        }
        // An explicitly resolved attempt leaves no displaceable predecessor. Carrying
        // an old cleared receipt forward lets an infinite chain outgrow the authority.
        var alternate=player.m_customData.Where(p=>p.Key.StartsWith(Prefix,StringComparison.Ordinal)
            &&p.Value.Contains("\"confirmed\":true")&&!RiftReceipt(p.Value)&&!p.Value.Contains("anvil:")
            &&!p.Value.Contains("runechest:")).Select(p=>p.Key).ToArray();
        foreach(var stale in alternate.Take(Math.Max(0,alternate.Length-256))){
            player.m_customData.Remove(stale);player.m_customData.Remove(Pov6ShopPayloads.VerifiedKey(stale.Substring(Prefix.Length)));}
        // "pending" is stored before any coin or item changes, so an interrupted run leaves
        // recoverable evidence.
        player.m_customData[key]="pending";
        if(op.IsDebit&&op.carriedPart>0)BankInventory.TakeCoins(player,op.carriedPart);
        if(packet!=null) {
            int remaining=op.quantity;
            // Delivers in stacks. For example, quantity 50 with maximum stack 20 gives 20, 20 and
            // 10. Tablets use their own items, one per batch, and any undelivered remainder
            // throws.
            for(int batch=0;batch<20&&remaining>0;batch++){
                var copy=tabletItems==null?packet.Clone():tabletItems[batch];
                copy.m_stack=Math.Min(remaining,packet.m_shared.m_maxStackSize);int mutated=copy.m_stack;
                if(!player.GetInventory().AddItem(copy))throw new InvalidOperationException("Batch mutation failed; pending evidence retained.");
                remaining-=mutated;
            }
            if(remaining!=0)throw new InvalidOperationException("Batch exceeds its bounded delivery; pending evidence retained.");
        }
        if(supplyItems!=null) {
            // After delivery, the verification record is stored under the verified key for later
            // checks.
            Pov6ShopPayloads.Deliver(player,op,supplyItems);
            player.m_customData[Pov6ShopPayloads.VerifiedKey(op.id)]=
                Pov6ShopPayloads.VerifyDelivered(player,op,supplyItems);
        }
        if(op.kind=="refund" && op.carriedPart>0) {
            int remaining=op.carriedPart;
            // GiveCoins returns how many coins were placed. The loop stops when a call places none
            // or after 1024 calls, and any shortfall throws.
            for(int guard=0;guard<1024 && remaining>0;guard++) {
                int put=PovAdapter.GiveCoins(player,remaining,op.id);if(put==0)break;remaining-=put;
            }
            if(remaining!=0)throw new InvalidOperationException("Refund inventory space/mutation needs recovery; no replay.");
        }
        // The account change happens after all item and coin changes. A mismatch throws with the
        // receipt still "pending".
        if(!op.Apply(account))throw new InvalidOperationException("Coin/account revision mismatch; pending evidence retained.");
        possession?.Assign();
        // Update the write-ahead marker before writing the authoritative account. The
        // two-file pair therefore has the correct done marker in the pending crash window.
        var done=Read(JsonUtility.ToJson(op));done.state="done";player.m_customData[key]=JsonUtility.ToJson(done);
        FinancialCompletionCheckpoint.Change? financial=null;
        try{
            // Staging and commit form one unit. On failure the handler below undoes the staging
            // and reverts the receipt.
            financial=FinancialCompletionCheckpoint.StageCommerce(player,done);CharacterSave.Commit(player);
            possession?.CheckpointSucceeded();
        }catch{
            // The account/possession snapshots are transactional. Restoring both avoids a
            // coin mutation without checkpointed custody and avoids partial consequence.
            financial?.Restore();player.m_customData[key]="pending";
            if(supply){_failedSupplyCheckpointOwner=player;_failedSupplyCheckpointId=op.id;}
            throw;
        }
        // The retry marker is cleared only when this operation was the one that failed earlier.
        if(supply&&ReferenceEquals(_failedSupplyCheckpointOwner,player)&&_failedSupplyCheckpointId==op.id){
            _failedSupplyCheckpointOwner=null;_failedSupplyCheckpointId="";}
        // Finish only after this evidence is durable.
        if(authoritative)AfterDurableAction();
        else ServerCharacterOperations.AfterDurable(AfterDurableAction);
        reply(new TrialRequest{kind="commerceresult",transaction=op.id,result="done"});return true;
        // Local function shared by both paths, so grant timestamps, payload completion and
        // messages run in one place.
        void AfterDurableAction(){
            if(order.riftClear!=null)BeyondPlugin.Instance?.RiftWalk?.ClearGrantCheckpointed(order.riftClear);
            // U9 evidence/material is durable but its separate verifier account may still
            // await the same reconnect decision. Keep the UI suspended until `done`.
            if(supply)Pov6ShopPayloads.NativeDone(player,op);
            if(op.kind=="reward")player.Message(MessageHud.MessageType.Center,
                L.Format("Floor complete! {0} coins banked.",op.amount));
            if(op.kind=="bounty")player.Message(MessageHud.MessageType.TopLeft,
                L.Format("+{0} Conclave coins banked.",op.amount));
            // The item name comes from the first supply item when there is one, otherwise from the
            // packet.
            if(op.kind=="purchase")player.Message(MessageHud.MessageType.TopLeft,
                L.Format("Bought {0} {1}.",op.quantity,Localization.instance.Localize((supplyItems?[0]??packet).m_shared.m_name)));
        }
    }
}
}
