/*
 * Runs the local player's marketplace account trades (selling, buying, cancelling a listing and
 * collecting a claim) as asynchronous calls to a transport with success and failure callbacks.
 * Each action records an intent in the local ledger before asking the service to begin a transfer.
 * It then binds the returned ticket, arms it, applies the inventory or balance change through the
 * ledger, commits or releases with a checkpoint hash, and finally retires the transfer. `_busy`
 * allows one action at a time, and `_callbackEpoch` drops callbacks that arrive after a newer
 * action, a reject, a retire or `Dispose`. `Tick` retries `Reconcile` while `_needsRecovery` is
 * set, and any exception inside `Guard` ends the action with a reconciliation message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beyond.Plugin.Integration;
using Valheiman.Api;

namespace Beyond.Plugin.Runtime;

internal sealed class MarketplaceAccountTrading : IDisposable
{
	private readonly IMarketplaceAccountTransport _transport;
	/// <summary>
	/// Checked on every `CanNative` call. An exception it throws makes `CanNative` return false
	/// rather than propagate.
	/// </summary>
	private readonly Func<bool> _operationCurrent;
	private readonly Func<bool> _legacyLaneReady;
	/// <summary>
	/// Captured once from the transport. `Current` compares it with the transport's live scope, so
	/// a scope change stops all further work and callbacks.
	/// </summary>
	private readonly MarketplaceAccountScope _scope;
	/// <summary>
	/// `_busy` is set by `Start` and cleared by `End` and `Dispose`. `_needsRecovery` is set by
	/// `Begin` and by `Reconcile` whenever the ledger holds unfinished work.
	/// </summary>
	private bool _busy, _disposed, _needsRecovery;
	private DateTime _nextRecovery;
	/// <summary>
	/// Each asynchronous request captures this value, and `Callback` ignores the response once it
	/// has changed. Incrementing it therefore cancels every in-flight continuation at once.
	/// </summary>
	private long _callbackEpoch;

	internal event Action<string>? StatusChanged;
	internal event Action<MarketplaceAccountState>? StateChanged;
	internal bool Busy => _busy;
	internal bool NeedsRecovery => _needsRecovery;
	/// <summary>
	/// Polled recovery: it runs `Reconcile` at most once per 15 seconds, and only when no action is
	/// busy and the service supports recovery. `Start` also pushes `_nextRecovery` 15 seconds out,
	/// so an action started at t=0 delays automatic recovery until at least t=15.
	/// </summary>
	internal void Tick()
	{
		if (!_needsRecovery || _busy || !ScopeCurrent || !_transport.RecoveryReady || DateTime.UtcNow < _nextRecovery) return;
		_nextRecovery = DateTime.UtcNow.AddSeconds(15);
		Reconcile();
	}
	/// <summary>
	/// Swallows transport exceptions so callers can treat an unreachable or faulty transport simply
	/// as a stale scope.
	/// </summary>
	internal bool ScopeCurrent
	{
		get
		{
			try { return Current(); }
			catch { return false; }
		}
	}

	internal MarketplaceAccountTrading(IMarketplaceAccountTransport transport, Func<bool> operationCurrent, Func<bool> legacyLaneReady)
	{
		_transport=transport??throw new ArgumentNullException(nameof(transport));
		_operationCurrent=operationCurrent??throw new ArgumentNullException(nameof(operationCurrent));
		_legacyLaneReady=legacyLaneReady??throw new ArgumentNullException(nameof(legacyLaneReady));
		_scope=transport.Scope;
	}

	/// <summary>
	/// Checks run twice: once before fetching account state and again inside the callback. The
	/// inventory can change while the request is pending. `selected` is a copy used to detect
	/// whether the source item changed in between.
	/// </summary>
	internal void Sell(ItemDrop.ItemData source,int price)
	{
		if(!Start(true)) return;
		Guard(() =>
		{
			// The price must lie in 1..100000000. The item must be unequipped, hold at least one
			// unit, be present in the local inventory as the same object, and export successfully.
			if(price<1 || price>100000000 || source==null || source.m_equipped || source.m_stack<1 || !((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems().Any(a=>a==source) || !MarketplaceItems.TryExport(source,out var exported,out _) || exported==null) throw new InvalidOperationException();
			MarketplaceItems.RequireMinimumPrice(exported,price);
			var json=MarketplaceItemsCodec.Write(exported);
			var selected=Copy(source);
			MarketplaceItems.RequireFreshSaleSource(source,selected);
			Fetch(state =>
			{
				if(!NewLaneReady())return;
				MarketplaceItems.RequireFreshSaleSource(source,selected);
				MarketplaceItems.RequireMinimumPrice(exported,price);
				var begin=new MarketplaceAccountBegin(MarketplaceAccountKind.DepositItem,NewId(),state.Revision,Actor(),null,0,null,price,json);
				var intent=Intent(begin,MarketplaceAccountEffect.DepositItem,MarketplaceAccountCanonical.ItemDigest(json),0,price);
				// The intent is written to the ledger before the service is asked to begin, so
				// `Reconcile` can still find it if the begin callback never arrives.
				MarketplaceAccountLedger.Begin(Player.m_localPlayer,intent);
				Begin(intent,ticket=>RunBound(intent,ticket,source,selected));
			});
		});
	}

	internal void Buy(string listingId)
	{
		if(!Start(true)) return;
		Fetch(state =>
		{
			if(!NewLaneReady())return;
			// Any exception thrown here or in the listing callback is caught by `Guard` through
			// `Callback`, which ends the action with the reconciliation message.
			MarketplaceWire.GuidId(listingId);
			Call<MarketplaceTradeListing>((success,failure)=>_transport.GetAccountListing(listingId,success,failure), listing =>
			{
				if(!CanNative() || listing.Id!=listingId || listing.State!=MarketplaceTradeState.Active) throw new InvalidDataException();
				var exported=MarketplaceItemsCodec.Read(listing.ItemJson);
				MarketplaceItems.RequireMinimumPrice(exported,listing.Price);
				// The listing item is reconstructed here, so an exception it raises ends the
				// action before any ledger entry is written.
				MarketplaceItems.Reconstruct(exported);
				var begin=new MarketplaceAccountBegin(MarketplaceAccountKind.DebitCoins,NewId(),state.Revision,Actor(),listingId,listing.Revision,null,0,null);
				var intent=Intent(begin,MarketplaceAccountEffect.DebitCoins,MarketplaceAccountCanonical.ItemDigest(listing.ItemJson),listing.Price);
				// The bank balance covers up to the price and carried coins must cover the rest.
				// For a price of 500 and a balance of 300, the bank pays 300 and the inventory
				// must hold at least 200 coins.
				if(CoinInventory.Count(Player.m_localPlayer)<intent.Amount-Math.Min(intent.Before.Balance,intent.Amount)) throw new InvalidOperationException();
				MarketplaceAccountLedger.Begin(Player.m_localPlayer,intent);
				Begin(intent,ticket=>RunBound(intent,ticket));
			});
		});
	}

	internal void Cancel(string listingId)
	{
		// Cancel and Collect pass `recoveryAction`, so they depend on the transport's
		// `RecoveryReady` instead of `FinancialReady`.
		if(!Start(true,true)) return;
		Fetch(state =>
		{
			if(!NewLaneReady(true))return;
			// `SingleOrDefault` throws if two active listings share the id, and the null case
			// throws explicitly, so only a single owned active listing proceeds.
			var owned=state.Listings.SingleOrDefault(value=>value.Id==listingId && value.State==MarketplaceTradeState.Active)??throw new InvalidOperationException();
			Call<MarketplaceTradeListing>((success,failure)=>_transport.GetAccountListing(listingId,success,failure), listing =>
			{
				if(!CanNative(true) || listing.Id!=owned.Id || listing.Revision!=owned.Revision || listing.Price!=owned.Price || listing.State!=MarketplaceTradeState.Active) throw new InvalidDataException();
				var begin=new MarketplaceAccountBegin(MarketplaceAccountKind.CancelListing,NewId(),state.Revision,Actor(),listing.Id,listing.Revision,null,0,null);
				// Cancelling moves nothing locally, so the effect is None and the amount zero. The
				// final message directs the player to collect the item from Deliveries.
				var intent=Intent(begin,MarketplaceAccountEffect.None,MarketplaceAccountCanonical.ItemDigest(listing.ItemJson),0);
				MarketplaceAccountLedger.Begin(Player.m_localPlayer,intent);
				Begin(intent,ticket=>RunBound(intent,ticket));
			});
		});
	}

	internal void Collect(string claimId)
	{
		if(!Start(true,true)) return;
		Fetch(state =>
		{
			if(!NewLaneReady(true))return;
			var owned=state.Claims.SingleOrDefault(value=>value.Id==claimId)??throw new InvalidOperationException();
			// A claim that already carries a collector ticket is taken by another transfer and
			// must not be collected again.
			if(owned.CollectorTicketId!=null) throw new InvalidOperationException();
			Call<MarketplaceAccountClaim>((success,failure)=>_transport.GetAccountClaim(claimId,success,failure), claim =>
			{
				ValidateClaim(owned,claim);
				if(!CanNative(true)) throw new InvalidOperationException();
				var begin=new MarketplaceAccountBegin(MarketplaceAccountKind.CollectClaim,NewId(),state.Revision,Actor(),null,owned.Revision,claimId,0,null);
				var effect=owned.Kind==MarketplaceTradeClaimKind.SellerCoins?MarketplaceAccountEffect.CreditCoins:MarketplaceAccountEffect.CreateItem;
				var intent=Intent(begin,effect,ClaimPayload(claim),owned.Coins);
				MarketplaceAccountLedger.Begin(Player.m_localPlayer,intent);
				Begin(intent,ticket=>RunBound(intent,ticket));
			});
		});
	}

	/// <summary>
	/// Drives unfinished ledger work forward from whatever phase the ledger reports. None or
	/// Retired means nothing is pending, and AwaitingDurable waits for the character save.
	/// Ambiguous, or a missing intent, throws into `Guard`. Otherwise the service transfer for the
	/// operation id is fetched and matched against the local binding and proof.
	/// </summary>
	internal void Reconcile()
	{
		if(!Start(false)) return;
		Guard(() =>
		{
			var phase=MarketplaceAccountLedger.Reconcile(Player.m_localPlayer,_scope,out var intent,out var binding,out var proof);
			if(phase is Integration.MarketplaceAccountPhase.None or Integration.MarketplaceAccountPhase.Retired)
			{
				_needsRecovery=false;End(L.Text("Marketplace is up to date."));return;
			}
			_needsRecovery=true;
			if(phase==Integration.MarketplaceAccountPhase.AwaitingDurable)
			{End(L.Text("Waiting for the marketplace character save."));return;}
			if(intent==null || phase==Integration.MarketplaceAccountPhase.Ambiguous) throw new InvalidDataException();
			Call<MarketplaceAccountTransfer?>((success,failure)=>_transport.GetTransfer(intent.OperationId,success,failure), ticket =>
			{
				// With no transfer on the service, only two local states are recoverable. The
				// first is an acknowledged proof, which is retired directly. The second is a bare
				// prepared intent, which waits, is abandoned, or is begun again depending on
				// readiness. Any other combination throws.
				if(ticket==null)
				{
					if(phase==Integration.MarketplaceAccountPhase.ServiceAcknowledged && proof!=null)RetireMissing(proof);
					else if(phase==Integration.MarketplaceAccountPhase.Prepared && binding==null && proof==null)
					{
						if(!_transport.RecoveryReady)End(L.Text("The unused trade is waiting for marketplace support."));
						else if(!CanNative(intent))AbandonUnbound(intent);
						else Begin(intent,value=>RunBound(intent,value));
					}
					else throw new InvalidDataException();
					return;
				}
				Validate(intent,ticket);
				// A binding already in the ledger must name exactly this ticket's id, descriptor
				// hash and sequence. A mismatch means the ledger and the service disagree.
				if(binding!=null && (binding.OperationId!=ticket.Id || binding.DescriptorHash!=ticket.DescriptorHash || binding.Sequence!=ticket.Sequence))throw new InvalidDataException();
				if(binding==null)MarketplaceAccountLedger.BindTicket(Player.m_localPlayer,intent,Binding(ticket));
				if(proof!=null)CompleteProof(proof,ticket,phase==Integration.MarketplaceAccountPhase.ServiceAcknowledged);
				else RunBound(intent,ticket);
			});
		});
	}

	/// <summary>
	/// `Before` captures the player's ledger snapshot at intent time. `RunBound`, `Deposit`,
	/// `Debit` and `Deliver` compare it with a fresh capture and release the trade if anything
	/// changed.
	/// </summary>
	private MarketplaceAccountIntent Intent(MarketplaceAccountBegin begin,MarketplaceAccountEffect effect,string payload,int amount,int price=0)
	{
		return new MarketplaceAccountIntent(_scope,begin.OperationId,MarketplaceAccountWire.WriteBegin(begin),effect,MarketplaceLedger.Capture(Player.m_localPlayer),payload,amount,price);
	}

	/// <summary>
	/// Asks the service to abandon an unbound preparation and validates the returned fence. It then
	/// rereads the ledger to confirm the same intent is still Prepared with no binding or proof
	/// before rejecting it locally. Incrementing the epoch first discards any earlier pending
	/// callbacks.
	/// </summary>
	private void AbandonUnbound(MarketplaceAccountIntent intent)
	{
		var request=MarketplaceAccountWire.ReadBegin(intent.BeginJson);
		Call<MarketplaceAccountPreparationFence?>((success,failure)=>_transport.AbandonPreparation(request,success,failure), fence =>
		{
			MarketplaceAccountWire.ValidatePreparationFence(intent.Scope,request,fence);
			var phase=MarketplaceAccountLedger.Reconcile(Player.m_localPlayer,_scope,out var current,out var binding,out var proof);
			if(phase!=Integration.MarketplaceAccountPhase.Prepared || current==null || !current.Matches(intent) || binding!=null || proof!=null) throw new InvalidDataException();
			_callbackEpoch++;
			MarketplaceAccountLedger.RejectUnbound(Player.m_localPlayer,intent,()=>
			{
				if(Current())
				{
					_needsRecovery=false;
					End(L.Text("The unused trade was refused. Refresh to try again."));
				}
			});
		});
	}

	/// <summary>
	/// `_needsRecovery` is set before the service call, so an interrupted begin is retried by
	/// `Tick`. On success the ticket is validated and bound in the ledger before the continuation
	/// runs.
	/// </summary>
	private void Begin(MarketplaceAccountIntent intent,Action<MarketplaceAccountTransfer> next)
	{
		_needsRecovery=true;
		if(!_transport.RecoveryReady)
		{End(L.Text("The trade is waiting for marketplace service support."));return;}
		var request=MarketplaceAccountWire.ReadBegin(intent.BeginJson);
		var epoch=_callbackEpoch;
		_transport.BeginTransfer(request,intent.BeginJson,ticket=>Callback(epoch,()=>
		{
			Validate(intent,ticket);
			MarketplaceAccountLedger.BindTicket(Player.m_localPlayer,intent,Binding(ticket));
			next(ticket);
		}),failure => Callback(epoch,()=>
		{
			// Only a Conflict failure can be resolved locally. Every other failure ends with the
			// interrupted-connection message.
			if(failure!=MarketplaceAccountBeginFailure.Conflict){Failed();return;}
			Fetch(state=>
			{
				var phase=MarketplaceAccountLedger.Reconcile(Player.m_localPlayer,_scope,out var current,out var binding,out var proof);
				// The intent is rejected only if the account revision moved past the one the
				// request expected and the service lists no transfer with this operation id. The
				// ledger must also still show this intent Prepared and unbound. Otherwise the
				// outcome is unclear and the action throws into `Guard`.
				if(state.Revision <= request.ExpectedAccountRevision || state.Transfers.Any(value=>value.Id==intent.OperationId) || phase!=Integration.MarketplaceAccountPhase.Prepared || current==null || !current.Matches(intent) || binding!=null || proof!=null) throw new InvalidDataException();
				_callbackEpoch++;
				MarketplaceAccountLedger.RejectUnbound(Player.m_localPlayer,intent,()=>
					{
						if(Current())
						{
							_needsRecovery=false;
							End(L.Text("The unused trade was refused. Refresh to try again."));
						}
					});
			});
		}));
	}

	/// <summary>
	/// Advances a bound ticket one step and reenters itself after each service reply. An existing
	/// proof finishes through `CompleteProof`. A terminal ticket without a proof is valid only for
	/// a committed cancel. A changed snapshot releases the trade, phase None arms the ticket, and
	/// an armed ticket applies the effect.
	/// </summary>
	private void RunBound(MarketplaceAccountIntent intent,MarketplaceAccountTransfer ticket,ItemDrop.ItemData? source=null,ItemDrop.ItemData? original=null)
	{
		Validate(intent,ticket);
		var phase=MarketplaceAccountLedger.Reconcile(Player.m_localPlayer,_scope,out var current,out var binding,out var proof);
		if(current==null || !current.Matches(intent) || binding==null || binding.DescriptorHash!=ticket.DescriptorHash) throw new InvalidDataException();
		if(proof!=null)
		{
			CompleteProof(proof,ticket,phase==Integration.MarketplaceAccountPhase.ServiceAcknowledged);
			return;
		}
		if(ticket.Terminal)
		{
			if(intent.Effect!=MarketplaceAccountEffect.None || ticket.Kind!=MarketplaceAccountKind.CancelListing || ticket.Phase!=MarketplaceAccountPhase.Committed)throw new InvalidDataException();
			// A committed cancel has nothing to apply locally. Checkpointing it as unused produces
			// the proof needed to acknowledge and retire it.
			MarketplaceAccountLedger.CheckpointUnused(Player.m_localPlayer,intent,value=>{if(Current())Guard(()=>CompleteProof(value,ticket));});
			return;
		}
		if(!CanNative(intent) || !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before))
		{
			ReleaseUnused(intent,ticket);
			return;
		}
		if(ticket.Phase==MarketplaceAccountPhase.None)
		{
			Advance(ticket,MarketplaceAccountStep.Arm,null,armed=>
			{
				Validate(intent,armed);
				RunBound(intent,armed,source,original);
			});
			return;
		}
		if(ticket.Phase!=MarketplaceAccountPhase.Armed || phase!=Integration.MarketplaceAccountPhase.Bound) throw new InvalidDataException();
		if(intent.Effect==MarketplaceAccountEffect.DepositItem)
		{
			// When resumed from `Reconcile` the sale item is not known, so `FindSale` looks for
			// the single inventory item whose export digest matches the intent. If none or several
			// are found, the trade is released.
			if(source==null && !FindSale(intent,out source)){ReleaseUnused(intent,ticket);return;}
			original??=Copy(source!);
			Deposit(intent,ticket,source!,original);
		}
		else if(intent.Effect==MarketplaceAccountEffect.DebitCoins)
		{
			Call<MarketplaceTradeListing>((success,failure)=>_transport.GetAccountListing(ticket.ListingId,success,failure), listing =>
			{
				// The listing must now be Reserved at the ticket's revision, with the price equal
				// to the intent amount and the same item digest. This shows the service holds the
				// listing for this purchase.
				if(listing.Id!=ticket.ListingId || listing.Revision!=ticket.ListingRevision || listing.State!=MarketplaceTradeState.Reserved || listing.Price!=intent.Amount || MarketplaceAccountCanonical.ItemDigest(listing.ItemJson)!=intent.PayloadDigest) throw new InvalidDataException();
				Debit(intent,ticket,listing.ItemJson);
			});
		}
		else
		{
			var request=MarketplaceAccountWire.ReadBegin(intent.BeginJson);
			Call<MarketplaceAccountClaim>((success,failure)=>_transport.GetAccountClaim(request.ClaimId!,success,failure), claim =>
			{
				// The claim's revision must be exactly one above the expected revision and its
				// collector ticket must be this operation. These show the service assigned the
				// claim to this transfer, and the payload, coins and kind must still match the
				// intent.
				if(claim.Summary.Id!=request.ClaimId || claim.Summary.ListingId!=ticket.ListingId || claim.Summary.Revision!=request.ExpectedRevision+1 || claim.Summary.ListingRevision!=ticket.ListingRevision || claim.Summary.CollectorTicketId!=intent.OperationId || ClaimPayload(claim)!=intent.PayloadDigest || claim.Summary.Coins!=intent.Amount || (claim.Summary.Kind==MarketplaceTradeClaimKind.SellerCoins)!=(intent.Effect==MarketplaceAccountEffect.CreditCoins)) throw new InvalidDataException();
				Deliver(intent,ticket,claim);
			});
		}
	}

	/// <summary>
	/// Checks run once before `Apply` and again inside the mutation, because the ledger may run the
	/// mutation later. The frame is taken just before removal, and verification requires that only
	/// `selected` disappeared and every other item kept its properties and position.
	/// </summary>
	private void Deposit(MarketplaceAccountIntent intent,MarketplaceAccountTransfer ticket,ItemDrop.ItemData selected,ItemDrop.ItemData original)
	{
		if(!CanNative(intent) || !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before)){ReleaseUnused(intent,ticket);return;}
		if(selected.m_equipped || selected.m_stack<1 || !MarketplaceItems.SameTransferProperties(selected,original) || !MarketplaceItems.TryExport(selected,out var exported,out _) || exported==null || MarketplaceAccountCanonical.ItemDigest(MarketplaceItemsCodec.Write(exported))!=intent.PayloadDigest) throw new InvalidDataException();
		MarketplaceItems.RequireTransferCompatibility(exported);
		var inventory=((Humanoid)Player.m_localPlayer).GetInventory();
		InventoryFrame? frame=null;
		Apply(intent,ticket,()=>
		{
			frame=new InventoryFrame(inventory);
			if(!inventory.GetAllItems().Any(value=>value==selected) || selected.m_equipped || !MarketplaceItems.SameTransferProperties(selected,original) || !MarketplaceItems.TryExport(selected,out var mutableExported,out _) || mutableExported==null || MarketplaceAccountCanonical.ItemDigest(MarketplaceItemsCodec.Write(mutableExported))!=intent.PayloadDigest) throw new InvalidOperationException();
			MarketplaceItems.RequireTransferCompatibility(mutableExported);
			if(!inventory.RemoveItem(selected))throw new InvalidOperationException();
			// Depositing changes no coin balance, so the delta is zero.
			Delta(intent,0);
		},()=>frame!=null&&frame.Removed(inventory,selected));
	}

	private void Debit(MarketplaceAccountIntent intent,MarketplaceAccountTransfer ticket,string json)
	{
		if(!CanNative(intent) || !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before)){ReleaseUnused(intent,ticket);return;}
		MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(json));
		var owner=Player.m_localPlayer;
		var inventory=((Humanoid)owner).GetInventory();
		InventoryFrame? frame=null;
		// For an amount of 500 with a balance of 800, the bank pays 500, nothing is carried, and
		// verification expects the inventory coin count to stay the same.
		var bank=Math.Min(intent.Before.Balance,intent.Amount);
		var carried=intent.Amount-bank;
		var beforeCoins=CoinInventory.Count(owner);
		if(beforeCoins<carried){ReleaseUnused(intent,ticket);return;}
		Apply(intent,ticket,()=>
		{
			MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(json));
			frame=new InventoryFrame(inventory);
			BankInventory.TakeCoins(owner,carried);
			Delta(intent,-bank);
		},()=>CoinInventory.Count(owner)==beforeCoins-carried && frame!=null && frame.SameNonCoins(inventory));
	}

	private void Deliver(MarketplaceAccountIntent intent,MarketplaceAccountTransfer ticket,MarketplaceAccountClaim claim)
	{
		if(!CanNative(intent) || !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before)){ReleaseUnused(intent,ticket);return;}
		var owner=Player.m_localPlayer;
		var inventory=((Humanoid)owner).GetInventory();
		InventoryFrame? frame=null;
		if(intent.Effect==MarketplaceAccountEffect.CreditCoins)
		{
			Apply(intent,ticket,()=>
			{
				// Crediting coins touches only the balance through `Delta`, so verification
				// requires the inventory to be completely unchanged.
				frame=new InventoryFrame(inventory);Delta(intent,claim.Summary.Coins);
			},()=>frame!=null && frame.Unchanged(inventory));
		}
		else
		{
			var detached=MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson ?? throw new InvalidDataException()));
			// The free delivery cell is chosen before `Apply`. An empty stack or a full backpack
			// releases the trade instead of delivering.
			if(detached.m_stack<1 || !TryDeliveryCell(owner,inventory,out var cell)){ReleaseUnused(intent,ticket);return;}
			var expected=Copy(detached);
			Apply(intent,ticket,()=>
			{
				var current=MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson!));
				// The cell is rechecked inside the mutation because the inventory may have changed
				// since it was chosen.
				if(!MarketplaceItems.SameTransferProperties(current,expected) || !DeliveryCellAllowed(owner,inventory,cell) || inventory.GetItemAt(cell.x,cell.y)!=null) throw new InvalidOperationException();
				frame=new InventoryFrame(inventory);
				if(!MarketplaceInventoryDelivery.AddWholeStack(inventory,detached,cell)) throw new InvalidOperationException();
				var added=inventory.GetItemAt(cell.x,cell.y) ?? throw new InvalidDataException();
				if(!MarketplaceItems.SameTransferProperties(added,expected)) throw new InvalidDataException();
				Delta(intent,0);
			},()=>frame!=null&&frame.Added(inventory,expected));
		}
	}

	/// <summary>
	/// Hands the mutation and its verifier to the ledger. A produced proof continues to
	/// `CompleteProof`, and the fallback continues to `ReleaseUnused`, both through `Callback` and
	/// `Guard`, which check `Current` before running.
	/// </summary>
	private void Apply(MarketplaceAccountIntent intent,MarketplaceAccountTransfer ticket,Action mutation,Func<bool> verify)
	{
		MarketplaceAccountLedger.Apply(Player.m_localPlayer,intent,mutation,(_,_)=>verify(),proof => Callback(_callbackEpoch,()=>Guard(()=>CompleteProof(proof,ticket))),()=>CanNative(intent),()=>Callback(_callbackEpoch,()=>Guard(()=>ReleaseUnused(intent,ticket))));
	}

	/// <summary>
	/// Releasing needs recovery support from the service. A terminal ticket can no longer be
	/// released, so it throws. The ledger checkpoint marks the intent unused, and its proof then
	/// drives the Release step.
	/// </summary>
	private void ReleaseUnused(MarketplaceAccountIntent intent,MarketplaceAccountTransfer ticket)
	{
		if(!_transport.RecoveryReady){End(L.Text("The unused trade is waiting for its exact service release."));return;}
		if(ticket.Terminal)throw new InvalidDataException();
		MarketplaceAccountLedger.CheckpointUnused(Player.m_localPlayer,intent,proof =>
		{
			if(Current())Guard(()=>CompleteProof(proof,ticket));
		});
	}

	/// <summary>
	/// Finishes a ticket from a stored proof. A terminal ticket must be Committed, or Released for
	/// an unused proof. Its native checkpoint hash must equal the proof's hash, which is null for
	/// effect None. A non-terminal ticket is advanced by Release or Commit, and the method reenters
	/// itself with the terminal result.
	/// </summary>
	private void CompleteProof(MarketplaceAccountProof proof,MarketplaceAccountTransfer ticket,bool acknowledged=false)
	{
		Validate(proof.Intent,ticket);
		if(proof.Binding.DescriptorHash!=ticket.DescriptorHash || proof.Binding.Sequence!=ticket.Sequence)throw new InvalidDataException();
		if(!_transport.RecoveryReady)
		{
			End(L.Text("The saved trade is waiting for marketplace service support."));
			return;
		}
		if(ticket.Terminal)
		{
			var phase=proof.Intent.Effect==MarketplaceAccountEffect.None?MarketplaceAccountPhase.Committed:proof.Unused?MarketplaceAccountPhase.Released:MarketplaceAccountPhase.Committed;
			var hash=proof.Intent.Effect==MarketplaceAccountEffect.None?null:proof.CheckpointHash;
			if(ticket.Phase!=phase || ticket.NativeCheckpointHash!=hash)throw new InvalidDataException();
			var ack=new MarketplaceAccountAcknowledgement(ticket.Id,ticket.DescriptorHash,hash);
			// `acknowledged` means the ledger already recorded service confirmation, so the ledger
			// step is skipped and the transfer is retired directly.
			if(acknowledged)Retire(proof,ticket,ack);
			else MarketplaceAccountLedger.ConfirmService(Player.m_localPlayer,proof,ack,()=>{if(Current())Guard(()=>Retire(proof,ticket,ack));});
			return;
		}
		// An acknowledged proof, a None effect, or a commit from a phase other than Armed cannot
		// be advanced from a non-terminal ticket.
		if(acknowledged || proof.Intent.Effect==MarketplaceAccountEffect.None || !proof.Unused && ticket.Phase!=MarketplaceAccountPhase.Armed)throw new InvalidDataException();
		Advance(ticket,proof.Unused?MarketplaceAccountStep.Release:MarketplaceAccountStep.Commit,proof.CheckpointHash,terminal => CompleteProof(proof,terminal));
	}

	private void Retire(MarketplaceAccountProof proof,MarketplaceAccountTransfer ticket,MarketplaceAccountAcknowledgement ack)
	{
		var epoch=_callbackEpoch;
		_transport.RetireTransfer(ticket.Id,new MarketplaceAccountRetire(ticket.Revision,ticket.Actor,ticket.DescriptorHash,ticket.NativeCheckpointHash),()=>Callback(epoch,()=>Retired(proof,ack)),()=>Callback(epoch,Failed));
	}

	/// <summary>
	/// Used when the ledger holds an acknowledged proof but the service returned no transfer. The
	/// retire request is built from the proof alone. The revision passed is 1 for effect None and 3
	/// otherwise.
	/// </summary>
	private void RetireMissing(MarketplaceAccountProof proof)
	{
		if(!_transport.RecoveryReady)
		{
			End(L.Text("The acknowledged trade is waiting for marketplace service support."));
			return;
		}
		var hash=proof.Intent.Effect==MarketplaceAccountEffect.None?null:proof.CheckpointHash;
		var ack=new MarketplaceAccountAcknowledgement(proof.Intent.OperationId,proof.Binding.DescriptorHash,hash);
		var epoch=_callbackEpoch;
		_transport.RetireTransfer(proof.Intent.OperationId,new MarketplaceAccountRetire(proof.Intent.Effect==MarketplaceAccountEffect.None?1:3,MarketplaceAccountWire.ActorFor(proof.Intent.Scope),proof.Binding.DescriptorHash,hash),()=>Callback(epoch,()=>Retired(proof,ack)),()=>Callback(epoch,Failed));
	}

	/// <summary>
	/// After the ledger confirms retirement, the epoch is incremented and recovery is cleared. The
	/// character is refreshed, and the message reports a cancel, a release or a saved trade.
	/// </summary>
	private void Retired(MarketplaceAccountProof proof,MarketplaceAccountAcknowledgement ack)
	{
		MarketplaceAccountLedger.ConfirmRetired(Player.m_localPlayer,proof,ack,()=>
		{
			if(!Current())return;
			_callbackEpoch++;
			_needsRecovery=false;
			BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
			End(proof.Intent.Effect==MarketplaceAccountEffect.None?L.Text("Listing cancelled. Collect its item from Deliveries."):proof.Unused?L.Text("Unused trade released. No item or coin movement was repeated."):L.Text("Trade saved and acknowledged."));
		});
	}

	private void Advance(MarketplaceAccountTransfer ticket,MarketplaceAccountStep step,string? hash,Action<MarketplaceAccountTransfer> next)
	{
		var epoch=_callbackEpoch;
		_transport.AdvanceTransfer(ticket.Id,new MarketplaceAccountAdvance(step,ticket.Revision,ticket.Actor,ticket.DescriptorHash,hash),value =>
		{
			Callback(epoch,()=>
			{
				// The advanced ticket must keep the same id, descriptor hash, sequence and actor.
				// Anything else throws into `Guard`.
				if(value.Id!=ticket.Id || value.DescriptorHash!=ticket.DescriptorHash || value.Sequence!=ticket.Sequence || !value.Actor.Matches(ticket.Actor))throw new InvalidDataException();
				next(value);
			});
		},()=>Callback(epoch,Failed));
	}

	/// <summary>
	/// Returns false silently when the scope is stale or another action is running. Otherwise it
	/// marks the object busy and increments the epoch, so responses from any earlier action are
	/// ignored.
	/// </summary>
	private bool Start(bool native,bool recoveryAction=false)
	{
		if(!ScopeCurrent || _busy) return false;
		if(native && !CanNative(recoveryAction))
		{Status(L.Text("Trading is unavailable until compatible item support and this character's earlier trades are ready."));return false;}
		_busy=true;
		_callbackEpoch++;
		_nextRecovery=DateTime.UtcNow.AddSeconds(15);
		Status(L.Text("Checking marketplace state…"));
		return true;
	}

	/// <summary>
	/// Refuses a new action while the ledger still holds an unfinished intent. Only the None and
	/// Retired phases let a new trade begin.
	/// </summary>
	private bool NewLaneReady(bool recoveryAction=false)
	{
		if(!CanNative(recoveryAction))
		{
			End(L.Text("Return to Beyond Market to continue."));
			return false;
		}
		var phase=MarketplaceAccountLedger.Reconcile(Player.m_localPlayer,_scope,out _,out _,out _);
		if(phase is Integration.MarketplaceAccountPhase.None or Integration.MarketplaceAccountPhase.Retired)return true;
		End(L.Text("Reconcile this character's earlier trade before starting another marketplace action."));
		return false;
	}

	private void Fetch(Action<MarketplaceAccountState> next)
	{
		Call<MarketplaceAccountState>((success,failure)=>_transport.GetAccountState(success,failure), state =>
		{
			// State from another generation throws. `StateChanged` listeners are isolated so their
			// exceptions cannot stop the continuation.
			if(state.Generation!=_scope.Generation) throw new InvalidDataException();
			try{StateChanged?.Invoke(state);}catch{}
			next(state);
		});
	}

	/// <summary>
	/// Both outcomes are wrapped with the epoch captured at send time. A failure always ends with
	/// the interrupted-connection message.
	/// </summary>
	private void Call<T>(Action<Action<T>,Action> send,Action<T> next)
	{
		var epoch=_callbackEpoch;
		send(value=>Callback(epoch,()=>next(value)),()=>Callback(epoch,Failed));
	}

	private void Callback(long epoch,Action action)
	{
		if(epoch!=_callbackEpoch)return;
		Guard(action);
	}

	/// <summary>
	/// Does nothing when the scope is no longer current. Any exception from the action ends the
	/// busy state with the reconciliation message.
	/// </summary>
	private void Guard(Action action)
	{
		if(!Current())return;
		try{action();}
		catch
		{
			End(L.Text("This trade needs reconciliation. Your current items and other gameplay remain available."));
		}
	}

	private bool Current() { return !_disposed && _transport.Current && _scope.Matches(_transport.Scope); }

	/// <summary>
	/// Recovery actions require `RecoveryReady` and new trades require `FinancialReady`. Item
	/// support, delivery and both delegates must also be ready, and any exception counts as not
	/// ready.
	/// </summary>
	private bool CanNative(bool recoveryAction=false)
	{
		try
		{
			return Current()
				&& (recoveryAction ? _transport.RecoveryReady : _transport.FinancialReady)
				&& MarketplaceItems.Available
				&& MarketplaceItems.TransferContextReady
				&& MarketplaceInventoryDelivery.Ready
				&& _legacyLaneReady()
				&& _operationCurrent();
		}
		catch{return false;}
	}

	private bool CanNative(MarketplaceAccountIntent intent)
	{
		// Effects that return items or coins to the player, plus None, use recovery readiness.
		// Deposit and debit need financial readiness, and the intent's scope epoch must equal the
		// transport's.
		try { return CanNative(intent.Effect is MarketplaceAccountEffect.CreateItem or MarketplaceAccountEffect.CreditCoins or MarketplaceAccountEffect.None) && intent.Scope.Epoch==_transport.Scope.Epoch; }
		catch{return false;}
	}

	private void Failed()
	{
		if(Current())End(L.Text("Marketplace connection interrupted. Reconcile the trade before trying again."));
	}

	private void End(string message) { _busy=false;Status(message); }
	private void Status(string message) { if(!_disposed)try{StatusChanged?.Invoke(message);}catch{} }
	/// <summary>
	/// The epoch increment drops every pending callback, and clearing the events stops further
	/// notifications.
	/// </summary>
	public void Dispose()
	{
		_disposed=true;
		_callbackEpoch++;
		_busy=false;
		StatusChanged=null;
		StateChanged=null;
	}
	private MarketplaceAccountActor Actor() => MarketplaceAccountWire.ActorFor(_scope);
	private void Validate(MarketplaceAccountIntent intent,MarketplaceAccountTransfer ticket)
	{
		if(!intent.Scope.MatchesIdentity(_scope))throw new InvalidDataException();
		MarketplaceAccountWire.ValidateTicket(intent.Scope,MarketplaceAccountWire.ReadBegin(intent.BeginJson),ticket,intent.PayloadDigest,intent.Amount);
	}
	private static MarketplaceAccountBinding Binding(MarketplaceAccountTransfer ticket)=>new(ticket.Id,ticket.DescriptorHash,ticket.Sequence);
	private static string NewId()=>Guid.NewGuid().ToString("N");
	private static void Delta(MarketplaceAccountIntent intent,int delta)=>CharacterSave.ApplyMarketplaceDelta(Player.m_localPlayer,intent.Before.Epoch,intent.Before.Balance,intent.Before.Revision,delta);
	/// <summary>
	/// A coins claim is digested from its listing id, claim id, coins and listing revision. An item
	/// claim is digested from its JSON, and throws if the JSON is missing.
	/// </summary>
	private static string ClaimPayload(MarketplaceAccountClaim claim)
		=>claim.Summary.Kind==MarketplaceTradeClaimKind.SellerCoins
			? MarketplaceAccountWire.CoinsDigest(claim.Summary.ListingId,claim.Summary.Id,claim.Summary.Coins,claim.Summary.ListingRevision)
			: MarketplaceAccountCanonical.ItemDigest(claim.ItemJson ?? throw new InvalidDataException());
	private static void ValidateClaim(MarketplaceAccountOwnedClaim owned,MarketplaceAccountClaim claim)
	{
		var summary=claim.Summary;
		// Besides matching every owned field, a SellerCoins claim must carry no item JSON and any
		// other kind must carry it.
		if(summary.Id!=owned.Id || summary.ListingId!=owned.ListingId || summary.Revision!=owned.Revision || summary.ListingRevision!=owned.ListingRevision || summary.Kind!=owned.Kind || summary.Coins!=owned.Coins || summary.CollectorTicketId!=owned.CollectorTicketId || (summary.Kind==MarketplaceTradeClaimKind.SellerCoins ? claim.ItemJson!=null : claim.ItemJson==null))
			throw new InvalidDataException();
		if(claim.ItemJson!=null)MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson));
	}
	/// <summary>
	/// Requires exactly one matching item. For example, two identical stacks with the same digest
	/// make it return false, so neither is chosen.
	/// </summary>
	private static bool FindSale(MarketplaceAccountIntent intent,out ItemDrop.ItemData? selected)
	{
		selected = null;
		foreach(var item in ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems())
			if(!item.m_equipped && item.m_stack>=1 && MarketplaceItems.TryExport(item,out var exported,out _) && exported!=null && MarketplaceAccountCanonical.ItemDigest(MarketplaceItemsCodec.Write(exported))==intent.PayloadDigest)
			{
				if(selected!=null){selected=null;return false;}
				selected=item;
			}
		return selected!=null;
	}
	private static bool TryDeliveryCell(Player owner,Inventory inventory,out Vector2i cell)
	{
		cell=default;var width=inventory.GetWidth();var height=inventory.GetHeight();
		// The grid must have at least one cell, with each side at most 512 and at most 512 cells
		// in total. An 8x4 grid passes, while 30x20, which is 600 cells, is refused. The scan is
		// row by row and picks the first empty allowed cell.
		if(width<1 || height<1 || width>512 || height>512 || (long)width*height>512)return false;
		for(var y=0;y<height;y++)
		{
			for(var x=0;x<width;x++)
			{
				var candidate=new Vector2i(x,y);
				if(DeliveryCellAllowed(owner,inventory,candidate) && inventory.GetItemAt(x,y)==null){cell=candidate;return true;}
			}
		}
		return false;
	}
	private static bool DeliveryCellAllowed(Player owner,Inventory inventory,Vector2i cell)
	{
		// Only the local player's own inventory qualifies, and the "equipment" feature must be
		// present.
		if(owner!=Player.m_localPlayer || inventory!=((Humanoid)owner).GetInventory() || !Valheiman.Api.Pov.Has("equipment"))return false;
		var rows=Valheiman.Api.Equipment.BackpackRows(owner);
		// The cell must lie within the backpack rows reported for the player, which may not exceed
		// the inventory height. It must also not be a position for which
		// `Equipment.IsCellPosition` returns true.
		return rows>0 && rows<=inventory.GetHeight() && cell.x>=0 && cell.x<inventory.GetWidth() && cell.y>=0 && cell.y<rows && !Valheiman.Api.Equipment.IsCellPosition(owner,cell);
	}
	private static ItemDrop.ItemData Copy(ItemDrop.ItemData item)
	{
		var clone=item.Clone();
		// The copy gets a new custom-data dictionary built from the item's entries, so the
		// snapshot does not share that dictionary with the item.
		clone.m_customData=new Dictionary<string,string>(item.m_customData,StringComparer.Ordinal);
		return clone;
	}

	/// <summary>
	/// Snapshot of an inventory keyed by the item objects, holding a copy of each. The four checks
	/// differ only in which item may be missing or new and whether coin stacks are ignored.
	/// </summary>
	private sealed class InventoryFrame
	{
		private readonly string _coins;
		private readonly Dictionary<ItemDrop.ItemData,ItemDrop.ItemData> _items=[];
		internal InventoryFrame(Inventory inventory)
		{
			if(inventory.GetAllItems().Count>512)throw new InvalidDataException();
			// The coin item's shared name is used to recognise coin stacks when `SameNonCoins`
			// skips them.
			_coins=PovAdapter.Item("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
			foreach(var item in inventory.GetAllItems())_items.Add(item,Copy(item));
		}
		internal bool Unchanged(Inventory inventory)=>Same(inventory,null,null,false);
		internal bool Removed(Inventory inventory,ItemDrop.ItemData item)=>Same(inventory,item,null,false);
		internal bool Added(Inventory inventory,ItemDrop.ItemData item)=>Same(inventory,null,item,false);
		internal bool SameNonCoins(Inventory inventory)=>Same(inventory,null,null,true);
		/// <summary>
		/// Every surviving item must keep its transfer properties, equipped flag and grid position.
		/// At most one unknown item is allowed, and only when it matches `added` and is unequipped.
		/// With 10 snapshot items and one removed, exactly 9 unchanged items and no new ones must
		/// be present.
		/// </summary>
		private bool Same(Inventory inventory,ItemDrop.ItemData? removed,ItemDrop.ItemData? added,bool coins)
		{
			var added2=0;var same=0;
			foreach(var current in inventory.GetAllItems())
			{
				if(current==removed)return false;
				if(coins && current.m_shared.m_name==_coins)continue;
				if(_items.TryGetValue(current,out var before))
				{
					if(!MarketplaceItems.SameTransferProperties(current,before) || current.m_equipped!=before.m_equipped || current.m_gridPos.x!=before.m_gridPos.x || current.m_gridPos.y!=before.m_gridPos.y)return false;
					same++;
				}
				else if(added==null || current.m_equipped || !MarketplaceItems.SameTransferProperties(current,added))return false;
				else added2++;
			}
			var expected=_items.Count(pair=>pair.Key!=removed && (!coins || pair.Value.m_shared.m_name!=_coins));
			return same==expected && added2==(added==null?0:1);
		}
	}
}
