/*
 * Runs marketplace trades for the local player. Each trade pairs requests to a remote trading
 * service with changes to the player's inventory and balance, and a ledger intent is recorded
 * before any native change so an interrupted trade can be resumed or released. An action claims
 * the busy flag in Start, reads the player's service state through Fetch, validates it and builds
 * an intent. Authorize sends the service preparation, then Deposit, Debit or Deliver applies the
 * native effect through Apply, and CompleteProof and Acknowledge report it back. Fetch and Send
 * drop replies once the scope changes or Dispose advances the epoch, and Reconcile resumes from
 * whatever phase the ledger holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Beyond.Plugin.Integration;
namespace Beyond.Plugin.Runtime;

/// <summary>
/// Only one action runs at a time, through _busy. _epoch is captured by Fetch and Send, so any
/// callback issued before Dispose is ignored.
/// </summary>
internal sealed class MarketplaceTrading:IDisposable {
 private readonly IMarketplaceTradingTransport _transport;private readonly Func<bool> _operationCurrent;
 private readonly MarketplaceLedgerScope _scope;private bool _busy,_disposed;private long _epoch;
 internal MarketplaceTrading(IMarketplaceTradingTransport transport,Func<bool> operationCurrent){_transport=transport??throw new ArgumentNullException(nameof(transport));_operationCurrent=operationCurrent??throw new ArgumentNullException(nameof(operationCurrent));_scope=transport.Scope;}
 internal event Action<string>? StatusChanged;internal event Action<MarketplaceOwnedState>? StateChanged;
 /// <summary>
 /// Reports false instead of throwing when the transport or scope check fails.
 /// </summary>
 internal bool Busy=>_busy;internal bool ScopeCurrent{get{try{return Current();}catch{return false;}}}
 /// <summary>
 /// Every check is made before any service call, so a bad price (valid range is 1 to 100,000,000),
 /// an equipped item, an empty stack or an item not held by reference in the local inventory all
 /// end through Guard without effect. The Copy snapshot lets later steps detect whether the source
 /// item changed while replies were pending.
 /// </summary>
 internal void Sell(ItemDrop.ItemData source,int price){if(!Start(true))return;Guard(() => {if(price<1||price>100000000||source==null||source.m_equipped||source.m_stack<1||!((Humanoid)global::Player.m_localPlayer).GetInventory().GetAllItems().Any(a => ReferenceEquals(a,source))||!MarketplaceItems.TryExport(source,out MarketplaceItemsItem? item,out _)||item==null)throw new InvalidOperationException();MarketplaceItems.RequireMinimumPrice(item,price);string json=MarketplaceItemsCodec.Write(item);ItemDrop.ItemData selected=Copy(source);MarketplaceItems.RequireFreshSaleSource(source,selected);
     // Freshness and minimum price are checked again because the inventory may have changed during
     // Fetch. Sequence numbers: if LastSequence is 10, the intent gets 12, the PrepareListing
     // authorization uses 11 and the follow-up uses 12. The listing id is derived from 11 and the
     // authorization id, and Authorize requires the service's reply to carry that same id.
     Fetch((MarketplaceOwnedState state) => {if(!NewLaneReady())return;MarketplaceItems.RequireFreshSaleSource(source,selected);MarketplaceItems.RequireMinimumPrice(item,price);long sequence=state.LastSequence+2;string operation=NewId();string auth=AuthorizationId(operation);string listing=ListingId(sequence-1,auth);MarketplaceLedgerIntent intent=new(_scope,operation,sequence,MarketplaceNativeEffect.DepositItem,listing,1,"",0,MarketplaceItemsCodec.Hash(json),MarketplaceLedger.Capture(global::Player.m_localPlayer),price);MarketplaceLedger.Begin(global::Player.m_localPlayer,intent,json);Authorize(intent,json,() => Deposit(intent,source,selected));});});}
 /// <summary>
 /// Fails inside the Fetch callback, so Guard ends the action with the reconciliation message.
 /// </summary>
 internal void Buy(string listingId){if(!Start(true))return;Fetch((MarketplaceOwnedState state) => {if(!NewLaneReady())return;if(!MarketplaceLedgerCodec.Id(listingId))throw new InvalidDataException();
     // The listing must be Active. The intent expects revision+1, which is the revision a
     // successful Reserve produces. Payment comes from the bank balance first and the rest from
     // carried coins. For example, a price of 500 with a balance of 300 needs 200 coins in the
     // inventory, or the action throws before Begin. The Reconstruct result is not kept here; a
     // throw from it stops the trade before the ledger records anything.
     _transport.GetListing(listingId,(MarketplaceTradeListing listing) => {Guard(() => {if(!CanNative()||listing.Id!=listingId||listing.State!=MarketplaceTradeState.Active||listing.Price<1||listing.Price>100000000)throw new InvalidOperationException();MarketplaceItemsItem live=MarketplaceItemsCodec.Read(listing.ItemJson);MarketplaceItems.RequireMinimumPrice(live,listing.Price);MarketplaceItems.Reconstruct(live);MarketplaceLedgerIntent intent=new(_scope,NewId(),state.LastSequence+2,MarketplaceNativeEffect.DebitCoins,listing.Id,listing.Revision+1,"",listing.Price,MarketplaceItemsCodec.Hash(listing.ItemJson),MarketplaceLedger.Capture(global::Player.m_localPlayer),0);int carried=intent.Amount-Math.Min(intent.Before.Balance,intent.Amount);if(CoinInventory.Count(global::Player.m_localPlayer)<carried)throw new InvalidOperationException();MarketplaceLedger.Begin(global::Player.m_localPlayer,intent,null);
        Authorize(intent,null,() => ReadPurchase(intent));});},Failed);});}
 /// <summary>
 /// Cancel writes no ledger entry and moves nothing natively; it is a single command at
 /// LastSequence+1. It succeeds only if the service answers "return_required" with revision+1 and
 /// the seller-return claim id derived from the listing id. Any other reply only ends with a
 /// message telling the player to refresh.
 /// </summary>
 internal void Cancel(string listingId){if(!Start(true))return;Fetch((MarketplaceOwnedState state) => {if(!NewLaneReady())return;MarketplaceOwnedListing? owned=state.Listings.SingleOrDefault(value=>value.Id==listingId&&value.State==MarketplaceTradeState.Active);if(owned==null)throw new InvalidOperationException();MarketplaceTradeCommand command=new(MarketplaceTradeKind.CancelListing,NewId(),state.LastSequence+1,owned.Id,owned.Revision,null,0,null,null);Send(command,(MarketplaceTradeResult result) => {if(!result.Success||result.Code!="return_required"||result.ListingId!=owned.Id||result.Revision!=owned.Revision+1||result.ClaimId!=MarketplaceLedgerCodec.Hash(owned.Id+":SellerReturn")[..32])End(L.Text("The listing could not be cancelled. Refresh its current state."));else End(L.Text("Listing cancelled. Collect its item from Deliveries."));});});}
 /// <summary>
 /// Claims are collected without an authorization step, so the intent takes LastSequence+1
 /// directly. The claim must appear exactly once in the owned state, or SingleOrDefault throws.
 /// </summary>
 internal void Collect(string claimId){if(!Start(true))return;Fetch((MarketplaceOwnedState state) => {if(!NewLaneReady())return;MarketplaceOwnedClaim? owned=state.Claims.SingleOrDefault(value=>value.Id==claimId);if(owned==null)throw new InvalidOperationException();
   // Seller coin claims become CreditCoins and all other claim kinds become DeliverItem. The
   // payload digest is the one ClaimPayload builds, which Deliver and ResumePrepared compare
   // against later.
   _transport.GetClaim(claimId,(MarketplaceTradeClaim claim) => {Guard(() => {ValidateClaim(owned,claim);MarketplaceNativeEffect effect=claim.Kind==MarketplaceTradeClaimKind.SellerCoins?MarketplaceNativeEffect.CreditCoins:MarketplaceNativeEffect.DeliverItem;string exact=ClaimPayload(claim);MarketplaceLedgerIntent intent=new(_scope,NewId(),state.LastSequence+1,effect,claim.ListingId,claim.Revision,claim.Id,claim.Coins,exact,MarketplaceLedger.Capture(global::Player.m_localPlayer),0);MarketplaceLedger.Begin(global::Player.m_localPlayer,intent,null);Deliver(intent,claim);});},Failed);});}
 /// <summary>
 /// Start(false) lets reconciliation run even when native item support is not ready; each branch
 /// checks readiness itself.
 /// </summary>
 internal void Reconcile(){if(!Start(false))return;Fetch((MarketplaceOwnedState state) => {
    // The ledger phase decides the path: a committed native effect still needs its service
    // follow-up, and a prepared but unapplied intent is resumed or released.
    MarketplaceLedgerPhase phase=MarketplaceLedger.Reconcile(global::Player.m_localPlayer,_scope,out MarketplaceLedgerIntent? prepared,out MarketplaceNativeProof? proof);
    if(phase==MarketplaceLedgerPhase.NativeCommitted&&proof!=null){CompleteProof(proof,state);return;}
    if(phase==MarketplaceLedgerPhase.Prepared&&prepared!=null){ResumePrepared(prepared,state);return;}
    // None and Acknowledged leave nothing to do. AwaitingDurable waits for the character save, and
    // every other phase only reports that reconciliation is needed.
    End(phase==MarketplaceLedgerPhase.None||phase==MarketplaceLedgerPhase.Acknowledged?L.Text("Marketplace is up to date."):phase==MarketplaceLedgerPhase.AwaitingDurable?L.Text("Waiting for the marketplace character save."):L.Text("This trade needs reconciliation. Your current items and other gameplay remain available."));});}
 /// <summary>
 /// If the player's captured state no longer matches the snapshot taken at Begin, applying the
 /// intent could double-count, so it is released.
 /// </summary>
 private void ResumePrepared(MarketplaceLedgerIntent intent,MarketplaceOwnedState state){if(!CanNative()||!MarketplaceLedger.Capture(global::Player.m_localPlayer).Matches(intent.Before)){ReleasePrepared(intent,state);return;}
   // Claim intents never send an authorization, so the service must not have recorded anything
   // past Sequence-1. The claim is fetched again and must still have the recorded revision and
   // digest before delivery.
   if(intent.Effect==MarketplaceNativeEffect.DeliverItem||intent.Effect==MarketplaceNativeEffect.CreditCoins){if(state.LastSequence!=intent.Sequence-1)throw new InvalidDataException();MarketplaceOwnedClaim? owned=state.Claims.SingleOrDefault(value=>value.Id==intent.ClaimId);if(owned==null)throw new InvalidDataException();_transport.GetClaim(intent.ClaimId,(MarketplaceTradeClaim claim) => {Guard(() => {ValidateClaim(owned,claim);if(claim.Revision!=intent.ExpectedRevision||ClaimPayload(claim)!=intent.PayloadDigest)throw new InvalidDataException();Deliver(intent,claim);});},Failed);return;}
   // preAck is the authorization slot. If the service recorded this trade's authorization there as
   // a failure, the ledger entry is dropped without any native change.
   long preAck=intent.Sequence-1;if(state.LastSequence==preAck&&state.LastOperationId==AuthorizationId(intent.OperationId)&&state.LastResult?.Success==false){MarketplaceLedger.AbandonPrepared(global::Player.m_localPlayer,intent);End(L.Text("The trade preparation was refused. No native item or coin movement was repeated."));return;}
   // LastSequence one below the authorization slot means the authorization never reached the
   // service, so it is sent again with the same id and slot. For a sale, exactly one inventory
   // item must still match the digest, or the intent is released.
   if(state.LastSequence==preAck-1){string? exactItem=intent.Effect==MarketplaceNativeEffect.DepositItem?MarketplaceLedger.PreparedItem(global::Player.m_localPlayer,intent):null;ItemDrop.ItemData? sourceNow=null;if(intent.Effect==MarketplaceNativeEffect.DepositItem&&!TryFindSaleItem(intent,out sourceNow)){ReleasePrepared(intent,state);return;}Authorize(intent,exactItem,()=>{if(intent.Effect==MarketplaceNativeEffect.DepositItem)Deposit(intent,sourceNow!,Copy(sourceNow!));else ReadPurchase(intent);});return;}
   // Otherwise the service's last recorded command must be this trade's successful authorization,
   // with the expected listing, revision and code.
   if(state.LastSequence!=preAck||state.LastOperationId!=AuthorizationId(intent.OperationId)||state.LastResult?.Success!=true||state.LastResult.ListingId!=intent.ListingId||state.LastResult.Revision!=intent.ExpectedRevision||state.LastResult.Code!=(intent.Effect==MarketplaceNativeEffect.DepositItem?"deposit_required":"payment_required"))throw new InvalidDataException();
   // A sale must show as an Active listing at the listing price. A purchase must show as a
   // Reserved reservation whose price equals the debit amount.
   MarketplaceOwnedListing? live=intent.Effect==MarketplaceNativeEffect.DepositItem?state.Listings.SingleOrDefault(x=>x.Id==intent.ListingId):state.Reservations.SingleOrDefault(x=>x.Id==intent.ListingId);if(live==null||live.Revision!=intent.ExpectedRevision||live.Price!=(intent.Effect==MarketplaceNativeEffect.DepositItem?intent.Price:intent.Amount)||live.State!=(intent.Effect==MarketplaceNativeEffect.DepositItem?MarketplaceTradeState.Active:MarketplaceTradeState.Reserved))throw new InvalidDataException();
   // The full listing is read so its item JSON can be checked against the digest captured at Begin
   // before coins are debited or the item is deposited.
   _transport.GetListing(intent.ListingId,(MarketplaceTradeListing listing) => {Guard(() => {if(listing.Id!=intent.ListingId||listing.Revision!=intent.ExpectedRevision||MarketplaceItemsCodec.Hash(listing.ItemJson)!=intent.PayloadDigest)throw new InvalidDataException();if(intent.Effect==MarketplaceNativeEffect.DepositItem){if(!TryFindSaleItem(intent,out ItemDrop.ItemData? source)){ReleasePrepared(intent,state);return;}Deposit(intent,source!,Copy(source!));}else Debit(intent,listing.ItemJson);});},Failed);}
 /// <summary>
 /// Native readiness is checked first, so a prepared intent is released before anything is sent to
 /// the service.
 /// </summary>
 private void Authorize(MarketplaceLedgerIntent intent,string? itemJson,Action apply){if(!CanNative()){Fetch((MarketplaceOwnedState state) => ReleasePrepared(intent,state));return;}
   // PrepareListing sends the item JSON and price without a listing id. Reserve names the listing
   // at ExpectedRevision-1, the revision it had before reserving. Both use the authorization id
   // and slot Sequence-1.
   MarketplaceTradeCommand command=intent.Effect==MarketplaceNativeEffect.DepositItem?new(MarketplaceTradeKind.PrepareListing,AuthorizationId(intent.OperationId),intent.Sequence-1,null,0,itemJson!,intent.Price,null,null):new(MarketplaceTradeKind.Reserve,AuthorizationId(intent.OperationId),intent.Sequence-1,intent.ListingId,intent.ExpectedRevision-1,null,0,null,null);
   // A refused authorization leaves the service unchanged, so the ledger entry is simply
   // abandoned. Readiness is checked again after the reply because it can change while the command
   // is in flight.
   Send(command,(MarketplaceTradeResult result) => {if(!result.Success){MarketplaceLedger.AbandonPrepared(global::Player.m_localPlayer,intent);End(L.Text("The trade could not be prepared. No native item or coin movement was made."));return;}if(result.Code!=(intent.Effect==MarketplaceNativeEffect.DepositItem?"deposit_required":"payment_required")||result.ListingId!=intent.ListingId||result.Revision!=intent.ExpectedRevision)throw new InvalidDataException();if(!CanNative()){Fetch((MarketplaceOwnedState state) => ReleasePrepared(intent,state));return;}apply();});}
 /// <summary>
 /// The selected item must still export to the exact JSON hashed into the intent. Otherwise the
 /// deposit would put a different item than the one listed.
 /// </summary>
 private void Deposit(MarketplaceLedgerIntent intent,ItemDrop.ItemData selected,ItemDrop.ItemData original){if(!CanNative()||!MarketplaceLedger.Capture(global::Player.m_localPlayer).Matches(intent.Before)){Fetch((MarketplaceOwnedState state) => ReleasePrepared(intent,state));return;}Inventory inventory=((Humanoid)global::Player.m_localPlayer).GetInventory();InventoryFrame? frame=null;if(!MarketplaceItems.SameTransferProperties(selected,original)||!MarketplaceItems.TryExport(selected,out MarketplaceItemsItem? exported,out _)||exported==null||MarketplaceItemsCodec.Hash(MarketplaceItemsCodec.Write(exported))!=intent.PayloadDigest||selected.m_stack<1)throw new InvalidDataException();
   // The checks are repeated inside the mutation, which the ledger runs later. The frame is taken
   // just before RemoveItem, and validation requires that only the selected item disappeared and
   // everything else is unchanged. Delta(0) records the save checkpoint without changing the
   // balance.
   Apply(intent,() => {frame=new InventoryFrame(inventory);if(!inventory.GetAllItems().Any(value=>ReferenceEquals(value,selected))||!MarketplaceItems.SameTransferProperties(selected,original)||!MarketplaceItems.TryExport(selected,out MarketplaceItemsItem? live,out _)||live==null||MarketplaceItemsCodec.Hash(MarketplaceItemsCodec.Write(live))!=intent.PayloadDigest||!inventory.RemoveItem(selected))throw new InvalidOperationException();Delta(intent,0);},() => frame?.Removed(inventory,selected)==true);}
 /// <summary>
 /// The listing must now be Reserved at the revision Reserve produced, with the price and item
 /// digest fixed at Begin.
 /// </summary>
 private void ReadPurchase(MarketplaceLedgerIntent intent){_transport.GetListing(intent.ListingId,(MarketplaceTradeListing listing) => {Guard(() => {if(listing.Id!=intent.ListingId||listing.Revision!=intent.ExpectedRevision||listing.State!=MarketplaceTradeState.Reserved||listing.Price!=intent.Amount||MarketplaceItemsCodec.Hash(listing.ItemJson)!=intent.PayloadDigest)throw new InvalidDataException();Debit(intent,listing.ItemJson);});},Failed);}
 /// <summary>
 /// bank and carried split the price the same way Buy does, using the snapshot balance. beforeCoins
 /// lets validation confirm that exactly the carried amount left the inventory.
 /// </summary>
 private void Debit(MarketplaceLedgerIntent intent,string itemJson){if(!CanNative()||!MarketplaceLedger.Capture(global::Player.m_localPlayer).Matches(intent.Before)){Fetch((MarketplaceOwnedState state) => ReleasePrepared(intent,state));return;}MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(itemJson));Player owner=global::Player.m_localPlayer;Inventory inventory=((Humanoid)owner).GetInventory();InventoryFrame? frame=null;int bank=Math.Min(intent.Before.Balance,intent.Amount);int carried=intent.Amount-bank;int beforeCoins=CoinInventory.Count(owner);if(beforeCoins<carried)throw new InvalidOperationException();
   // Validation requires coin stacks to fall by exactly carried while every non-coin item keeps
   // its properties, equipped flag and grid position.
   Apply(intent,() => {MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(itemJson));frame=new InventoryFrame(inventory);BankInventory.TakeCoins(owner,carried);Delta(intent,-bank);},() => CoinInventory.Count(owner)==beforeCoins-carried&&frame?.SameNonCoins(inventory)==true);}
 /// <summary>
 /// The claim is compared against the intent again because Deliver is reached both from Collect and
 /// from ResumePrepared.
 /// </summary>
 private void Deliver(MarketplaceLedgerIntent intent,MarketplaceTradeClaim claim){if(!CanNative()||!MarketplaceLedger.Capture(global::Player.m_localPlayer).Matches(intent.Before)){Fetch((MarketplaceOwnedState state) => ReleasePrepared(intent,state));return;}Player owner=global::Player.m_localPlayer;Inventory inventory=((Humanoid)owner).GetInventory();InventoryFrame? frame=null;if(claim.ListingId!=intent.ListingId||claim.Id!=intent.ClaimId||claim.Revision!=intent.ExpectedRevision||ClaimPayload(claim)!=intent.PayloadDigest)throw new InvalidDataException();
   // Seller coins go to the balance through Delta, so the inventory must come out completely
   // unchanged.
   if(claim.Kind==MarketplaceTradeClaimKind.SellerCoins){Apply(intent,() => {frame=new InventoryFrame(inventory);Delta(intent,claim.Coins);},() => frame?.Unchanged(inventory)==true);return;}
   // An empty backpack cell is found before Apply so that a full backpack fails without a ledger
   // mutation. expected is a detached copy used to check the added stack.
   ItemDrop.ItemData exactItem=MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson!));if(exactItem.m_stack<1||!TryDeliveryCell(owner,inventory,out Vector2i cell))throw new InvalidOperationException("An empty backpack cell is required to collect this stack.");ItemDrop.ItemData expected=Copy(exactItem);
   // The cell is checked again inside the mutation because the inventory may have changed since it
   // was chosen. The stack that lands there must match expected, and validation accepts exactly
   // one new, unequipped item.
   Apply(intent,() => {if(!MarketplaceItems.SameTransferProperties(MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson!)),expected))throw new InvalidDataException();if(!DeliveryCellAllowed(owner,inventory,cell)||inventory.GetItemAt(cell.x,cell.y)!=null)throw new InvalidOperationException("The selected backpack cell is no longer empty.");frame=new InventoryFrame(inventory);if(!MarketplaceInventoryDelivery.AddWholeStack(inventory,exactItem,cell))throw new InvalidOperationException();ItemDrop.ItemData? actual=inventory.GetItemAt(cell.x,cell.y);if(actual==null||!MarketplaceItems.SameTransferProperties(actual,expected))throw new InvalidDataException();Delta(intent,0);},() => frame?.Added(inventory,expected)==true);}
 /// <summary>
 /// Grids larger than 512 cells or 512 in either dimension are refused. Cells are scanned row by
 /// row from the top left, and the first allowed empty cell wins. For example, an 8 by 4 grid scans
 /// 32 cells, while a 32 by 32 grid of 1024 returns false at once.
 /// </summary>
 private static bool TryDeliveryCell(Player owner,Inventory inventory,out Vector2i cell){cell=default;int width=inventory.GetWidth(),height=inventory.GetHeight();if(width<1||height<1||width>512||height>512||(long)width*height>512)return false;for(int y=0;y<height;y++)for(int x=0;x<width;x++){Vector2i candidate=new(x,y);if(DeliveryCellAllowed(owner,inventory,candidate)&&inventory.GetItemAt(x,y)==null){cell=candidate;return true;}}return false;}
 /// <summary>
 /// A cell is allowed only for the local player's own inventory while the "equipment" feature is
 /// present. It must also lie inside the grid width and the first BackpackRows rows, and not be a
 /// cell for which Valheiman.Api.Equipment.IsCellPosition is true.
 /// </summary>
 private static bool DeliveryCellAllowed(Player owner,Inventory inventory,Vector2i cell){if(!ReferenceEquals(owner,global::Player.m_localPlayer)||!ReferenceEquals(inventory,((Humanoid)owner).GetInventory())||!Valheiman.Api.Pov.Has("equipment"))return false;int rows=Valheiman.Api.Equipment.BackpackRows(owner);return rows>0&&rows<=inventory.GetHeight()&&cell.x>=0&&cell.x<inventory.GetWidth()&&cell.y>=0&&cell.y<rows&&!Valheiman.Api.Equipment.IsCellPosition(owner,cell);}
 /// <summary>
 /// The ledger's two validation arguments are ignored in favour of validate. On a proof the
 /// follow-up runs only if the scope is still current, and a failed apply releases the intent
 /// through a fresh Fetch.
 /// </summary>
 private void Apply(MarketplaceLedgerIntent intent,Action mutation,Func<bool> validate){MarketplaceLedger.Apply(global::Player.m_localPlayer,intent,mutation,(_,_)=>validate(),(MarketplaceNativeProof proof) => {if(!Current())return;Fetch((MarketplaceOwnedState state)=>CompleteProof(proof,state));},CanNative,()=>{if(Current())Fetch((MarketplaceOwnedState state)=>ReleasePrepared(intent,state));});}
 private void ReleasePrepared(MarketplaceLedgerIntent intent,MarketplaceOwnedState state){
   // The no-effect digest is sent with the release, tying it to the ledger's record that no native
   // change was made.
   string digest=MarketplaceLedger.NoEffectHash(global::Player.m_localPlayer,intent);
   // Claim intents never reserved anything at the service, so clearing the local entry leaves the
   // claim collectable.
   if(intent.Effect==MarketplaceNativeEffect.DeliverItem||intent.Effect==MarketplaceNativeEffect.CreditCoins){
     MarketplaceLedger.AbandonPrepared(global::Player.m_localPlayer,intent);
     End(L.Text("Unused delivery preparation cleared. Its uncollected claim remains with the service."));return;
   }
   if(!_transport.RecoveryReady){End(L.Text("The unused trade is waiting for its exact service release."));return;}
   long expected=intent.Sequence-1;string operation=AuthorizationId(intent.OperationId);
   // The release takes intent.Sequence, the slot a follow-up would have used, and an id derived
   // from the operation id, so re-sending it produces the same command.
   MarketplaceTradeCommand release=new((intent.Effect==MarketplaceNativeEffect.DepositItem?MarketplaceTradeKind.AbandonPreparedSale:MarketplaceTradeKind.ReleasePreparedPurchase),MarketplaceLedgerCodec.Hash(intent.OperationId+":abandon")[..32],intent.Sequence,intent.ListingId,intent.ExpectedRevision,null,0,digest,null);
   // The release is already recorded, so it must be this exact release, checked by id and replay
   // hash. Its stored result is used instead of sending it again.
   if(state.LastSequence==intent.Sequence){if(state.LastOperationId!=release.OperationId||state.LastPayloadHash!=MarketplaceTradingWire.ReplayHash(release)||state.LastResult==null)throw new InvalidDataException();Finish(state.LastResult);return;}
   // The authorization never reached the service, and the release needs the slot before it filled,
   // so the original authorization is replayed first. If the service refuses it, nothing was
   // prepared and the entry is abandoned.
   if(state.LastSequence==expected-1){MarketplaceTradeCommand original=intent.Effect==MarketplaceNativeEffect.DepositItem?new(MarketplaceTradeKind.PrepareListing,operation,expected,null,0,MarketplaceLedger.PreparedItem(global::Player.m_localPlayer,intent)??throw new InvalidDataException(),intent.Price,null,null):new(MarketplaceTradeKind.Reserve,operation,expected,intent.ListingId,intent.ExpectedRevision-1,null,0,null,null);Send(original,(MarketplaceTradeResult result) => {if(!result.Success){MarketplaceLedger.AbandonPrepared(global::Player.m_localPlayer,intent);End(L.Text("Unused trade preparation cleared. No native movement was made."));return;}if(result.ListingId!=intent.ListingId||result.Revision!=intent.ExpectedRevision||result.Code!=(intent.Effect==MarketplaceNativeEffect.DepositItem?"deposit_required":"payment_required"))throw new InvalidDataException();Send(release,Finish);});return;}
   // Any other service position means the ledger and service disagree, so the action ends through
   // Guard.
   if(state.LastSequence!=expected||state.LastOperationId!=operation||state.LastResult==null)throw new InvalidDataException();
   if(!state.LastResult.Success){MarketplaceLedger.AbandonPrepared(global::Player.m_localPlayer,intent);End(L.Text("Unused trade preparation cleared. No native movement was made."));return;}
   if(state.LastResult.ListingId!=intent.ListingId||state.LastResult.Revision!=intent.ExpectedRevision||state.LastResult.Code!=(intent.Effect==MarketplaceNativeEffect.DepositItem?"deposit_required":"payment_required"))throw new InvalidDataException();
   Send(release,Finish);
   // A successful release must raise the revision by one and create no claim before the ledger
   // entry is abandoned.
   void Finish(MarketplaceTradeResult result){if(!result.Success||result.Code!=(intent.Effect==MarketplaceNativeEffect.DepositItem?"deposit_abandoned":"reservation_released")||result.ListingId!=intent.ListingId||result.Revision!=intent.ExpectedRevision+1||result.ClaimId!=null)throw new InvalidDataException();MarketplaceLedger.AbandonPrepared(global::Player.m_localPlayer,intent);End(L.Text("Unused trade preparation released. No item or coin movement was repeated."));}}
 /// <summary>
 /// If the service already holds Sequence, it must be this trade's follow-up, matched by operation
 /// id and replay hash, and its stored result is acknowledged without sending again. Otherwise the
 /// service must be exactly one slot behind.
 /// </summary>
 private void CompleteProof(MarketplaceNativeProof proof,MarketplaceOwnedState state){if(!_transport.RecoveryReady){End(L.Text("The saved trade is waiting for marketplace service support."));return;}MarketplaceTradeCommand command=MarketplaceTradingWire.FollowUp(proof);MarketplaceLedgerIntent intent=proof.Intent;if(state.LastSequence==intent.Sequence){if(state.LastOperationId!=intent.OperationId||state.LastPayloadHash!=MarketplaceTradingWire.ReplayHash(command)||state.LastResult==null)throw new InvalidDataException();Acknowledge(proof,state.LastResult);return;}if(state.LastSequence!=intent.Sequence-1)throw new InvalidDataException();Send(command,(MarketplaceTradeResult result)=>Acknowledge(proof,result));}
 /// <summary>
 /// A failed follow-up leaves the ledger committed, so a later Reconcile retries it instead of
 /// repeating the native effect. The acknowledgement must match the proof before the ledger
 /// confirms it.
 /// </summary>
 private void Acknowledge(MarketplaceNativeProof proof,MarketplaceTradeResult result){if(!result.Success){End(L.Text("This saved trade needs reconciliation. No native movement will be repeated."));return;}MarketplaceLedgerIntent intent=proof.Intent;MarketplaceServiceAcknowledgement acknowledgement=new(intent.OperationId,intent.Sequence,intent.DescriptorHash,proof.CheckpointHash,result.ListingId??"",result.Revision,result.ClaimId??"",result.Code);if(!acknowledgement.Matches(proof))throw new InvalidDataException();MarketplaceLedger.ConfirmService(global::Player.m_localPlayer,proof,acknowledgement,() => {if(Current()){BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();End(L.Text("Trade saved and acknowledged."));}});}
 /// <summary>
 /// Returns false silently when another action is running or the scope is stale; native actions
 /// also need item support. Only a true result sets _busy.
 /// </summary>
 private bool Start(bool native){if(!Current()||_busy)return false;if(native&&!CanNative()){Status(L.Text("Trading is unavailable until compatible item support is ready."));return false;}_busy=true;Status(L.Text("Checking marketplace state…"));return true;}
 /// <summary>
 /// A new trade starts only when the ledger holds no unfinished intent, so one unacknowledged trade
 /// blocks all new ones.
 /// </summary>
 private bool NewLaneReady(){if(!CanNative()){End(L.Text("Return to Beyond Market to continue."));return false;}if(MarketplaceLedger.Reconcile(global::Player.m_localPlayer,_scope,out _,out _)is MarketplaceLedgerPhase.None or MarketplaceLedgerPhase.Acknowledged)return true;End(L.Text("Reconcile the earlier trade before starting another marketplace action."));return false;}
 /// <summary>
 /// A reply is dropped if Dispose ran after the request, and rejected if it belongs to a different
 /// scope generation. Exceptions from StateChanged handlers are swallowed so the next step still
 /// runs.
 /// </summary>
 private void Fetch(Action<MarketplaceOwnedState> next){long epoch=_epoch;_transport.GetOwnedState((MarketplaceOwnedState state) => {Guard(() => {if(!Current()||epoch!=_epoch)return;if(state.Generation!=_scope.Generation)throw new InvalidDataException();try{StateChanged?.Invoke(state);}catch{}next(state);});},Failed);}
 /// <summary>
 /// The reply echoes its request, and the echo must serialize identically, so a result belonging to
 /// another command is refused.
 /// </summary>
 private void Send(MarketplaceTradeCommand command,Action<MarketplaceTradeResult> next){long epoch=_epoch;string exact=MarketplaceTradingWire.WriteCommand(command);_transport.SendCommand(command,(MarketplaceCommandReply reply) => {Guard(() => {if(!Current()||epoch!=_epoch)return;if(MarketplaceTradingWire.WriteCommand(reply.Request)!=exact)throw new InvalidDataException();next(reply.Result);});},Failed);}
 /// <summary>
 /// Any exception ends the action, clears _busy and asks for reconciliation instead of leaving the
 /// action running.
 /// </summary>
 private void Guard(Action action){if(!Current())return;try{action();}catch{End(L.Text("This trade needs reconciliation. Your current items and other gameplay remain available."));}}
 private bool Current()=>!_disposed&&_transport.Current&&_scope.Matches(_transport.Scope);
 /// <summary>
 /// Exceptions from readiness checks count as not ready.
 /// </summary>
 private bool CanNative(){try{return Current()&&_transport.FinancialReady&&MarketplaceItems.Available&&MarketplaceItems.TransferContextReady&&_operationCurrent();}catch{return false;}}
 private void Failed(){if(Current())End(L.Text("Marketplace connection interrupted. Reconcile the trade before trying again."));}
 /// <summary>
 /// End is the only place that clears _busy, apart from Dispose.
 /// </summary>
 private void End(string message){_busy=false;Status(message);}private void Status(string message){if(!_disposed){try{StatusChanged?.Invoke(message);}catch{}}}
 /// <summary>
 /// Raising the epoch invalidates every pending Fetch and Send reply.
 /// </summary>
 public void Dispose(){_disposed=true;_epoch++;_busy=false;StatusChanged=null;StateChanged=null;}
 /// <summary>
 /// The delta is tied to the epoch, balance and revision captured at Begin, not the current values.
 /// </summary>
 private static void Delta(MarketplaceLedgerIntent intent,int delta)=>CharacterSave.ApplyMarketplaceDelta(global::Player.m_localPlayer,intent.Before.Epoch,intent.Before.Balance,intent.Before.Revision,delta);
 /// <summary>
 /// 32 hexadecimal characters without separators.
 /// </summary>
 private static string NewId()=>Guid.NewGuid().ToString("N");
 private static string AuthorizationId(string operation)=>MarketplaceLedgerCodec.Hash(operation+":authorize")[..32];
 /// <summary>
 /// The character key is hashed first and the slot and authorization id are appended, so the same
 /// trade always produces the same 32-character id.
 /// </summary>
 private string ListingId(long sequence,string operation)=>MarketplaceLedgerCodec.Hash(MarketplaceLedgerCodec.Hash(_scope.SteamId+"\0"+_scope.Character.ToString(CultureInfo.InvariantCulture))+":"+sequence.ToString(CultureInfo.InvariantCulture)+":"+operation)[..32];
 /// <summary>
 /// Coin claims hash their listing, id, amount and revision in invariant format; item claims hash
 /// their JSON and throw if it is missing.
 /// </summary>
 private static string ClaimPayload(MarketplaceTradeClaim claim)=>claim.Kind==MarketplaceTradeClaimKind.SellerCoins?MarketplaceLedgerCodec.Hash("coins:"+claim.ListingId+":"+claim.Id+":"+claim.Coins.ToString(CultureInfo.InvariantCulture)+":"+claim.Revision.ToString(CultureInfo.InvariantCulture)):MarketplaceItemsCodec.Hash(claim.ItemJson??throw new InvalidDataException());
 /// <summary>
 /// The fetched claim must equal the owned-state summary. Coin claims must carry no item JSON and
 /// item claims must carry some; item JSON must also rebuild without throwing.
 /// </summary>
 private static void ValidateClaim(MarketplaceOwnedClaim owned,MarketplaceTradeClaim claim){if(claim.Id!=owned.Id||claim.ListingId!=owned.ListingId||claim.Revision!=owned.Revision||claim.Kind!=owned.Kind||claim.Coins!=owned.Coins||(claim.Kind==MarketplaceTradeClaimKind.SellerCoins?claim.ItemJson!=null:claim.ItemJson==null))throw new InvalidDataException();if(claim.ItemJson!=null)MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson));}
 /// <summary>
 /// Succeeds only when exactly one inventory item exports to the intent's digest. A second match
 /// resets the result to false because the sale item would be ambiguous.
 /// </summary>
 private static bool TryFindSaleItem(MarketplaceLedgerIntent intent,out ItemDrop.ItemData? selected){selected=null;foreach(ItemDrop.ItemData item in ((Humanoid)global::Player.m_localPlayer).GetInventory().GetAllItems()){if(item.m_stack<=0||!MarketplaceItems.TryExport(item,out MarketplaceItemsItem? candidate,out _)||candidate==null||MarketplaceItemsCodec.Hash(MarketplaceItemsCodec.Write(candidate))!=intent.PayloadDigest)continue;if(selected!=null){selected=null;return false;}selected=item;}return selected!=null;}
 /// <summary>
 /// The copy gets its own custom-data dictionary, so later edits to the original's entries do not
 /// reach the snapshot.
 /// </summary>
 private static ItemDrop.ItemData Copy(ItemDrop.ItemData value){var clone=value.Clone();clone.m_customData=new Dictionary<string,string>(value.m_customData,StringComparer.Ordinal);return clone;}
 /// <summary>
 /// Snapshots every item keyed by its live object and refuses inventories of more than 512 items.
 /// The coin name comes from the Coins prefab so coin stacks can be ignored.
 /// </summary>
 private sealed class InventoryFrame {private readonly string _coins;private readonly Dictionary<ItemDrop.ItemData,ItemDrop.ItemData> _items=new();internal InventoryFrame(Inventory inventory){if(inventory.GetAllItems().Count>512)throw new InvalidDataException();_coins=PovAdapter.Item("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;foreach(var item in inventory.GetAllItems())_items.Add(item,Copy(item));}
  internal bool Unchanged(Inventory inventory)=>Same(inventory,null,null,false);internal bool Removed(Inventory inventory,ItemDrop.ItemData removed)=>Same(inventory,removed,null,false);internal bool Added(Inventory inventory,ItemDrop.ItemData expected)=>Same(inventory,null,expected,false);
  internal bool SameNonCoins(Inventory inventory)=>Same(inventory,null,null,true);
  /// <summary>
  /// Every original item, minus the removed one and any coin stacks when coins is true, must still
  /// be present with the same properties, equipped flag and grid position. Unknown items are
  /// allowed only when added is given and must number exactly one. For example, with 5 items
  /// including one coin stack, SameNonCoins expects 4 unchanged non-coin items and no extras.
  /// </summary>
  private bool Same(Inventory inventory,ItemDrop.ItemData? removed,ItemDrop.ItemData? added,bool coins){int extraCount=0;int before=0;foreach(var item in inventory.GetAllItems()){if(ReferenceEquals(item,removed))return false;if(coins&&item.m_shared.m_name==_coins)continue;if(_items.TryGetValue(item,out var original)){if(!MarketplaceItems.SameTransferProperties(item,original)||item.m_equipped!=original.m_equipped||item.m_gridPos.x!=original.m_gridPos.x||item.m_gridPos.y!=original.m_gridPos.y)return false;before++;}else{if(added==null||item.m_equipped||!MarketplaceItems.SameTransferProperties(item,added))return false;extraCount++;}}int total=_items.Count(pair=>!ReferenceEquals(pair.Key,removed)&&(!coins||pair.Value.m_shared.m_name!=_coins));return before==total&&extraCount==(added==null?0:1);}}
}
