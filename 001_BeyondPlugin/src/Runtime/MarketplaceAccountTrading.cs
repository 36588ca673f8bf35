/*
 * Runs the character's marketplace actions (listing an item, buying a listing, cancelling a
 * listing, collecting a claim) and resumes any that were interrupted. Each action is a chain of
 * asynchronous transport calls: fetch account state, record an intent holding a ledger snapshot,
 * begin the service transfer, bind the returned ticket, arm it, apply the inventory or balance
 * change through the ledger, then commit or release and retire. _busy allows one chain at a time,
 * and _callbackEpoch drops responses that belong to an earlier chain or arrive after Dispose.
 * While _needsRecovery is set, Tick calls Reconcile at most every 15 seconds to continue from the
 * ledger's recorded phase.
 */
using Beyond.Plugin.Integration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LedgerPhase = Beyond.Plugin.Integration.MarketplaceAccountPhase;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Dispose is the only teardown: it stops callbacks and events but does not touch the
    /// transport.
    /// </summary>
    internal sealed class MarketplaceAccountTrading : IDisposable
    {
        /// <summary>
        /// Source of every service call and of the readiness flags read throughout (Current,
        /// RecoveryReady, FinancialReady, Capacity, Scope).
        /// </summary>
        private readonly IMarketplaceAccountTransport _transport;
        /// <summary>
        /// Both delegates are part of the CanNative readiness check; an exception from either makes
        /// CanNative return false rather than failing the chain.
        /// </summary>
        private readonly Func<bool> _operationCurrent;
        private readonly Func<bool> _legacyLaneReady;
        /// <summary>
        /// Scope snapshot taken at construction; Current compares it with the transport's live
        /// scope, so once they differ every guarded step stops silently.
        /// </summary>
        private readonly MarketplaceAccountScope _scope;
        /// <summary>
        /// Set by Start and cleared only by End or Dispose, so a chain that reaches neither keeps
        /// the instance busy and blocks Start and Tick.
        /// </summary>
        private bool _busy;
        private bool _disposed;
        /// <summary>
        /// Set before the local ledger records an intent and cleared only when the ledger reports
        /// nothing pending or the transfer has retired. Guard also reads it to decide which failure
        /// message to show.
        /// </summary>
        private bool _needsRecovery;
        /// <summary>
        /// Earliest UTC time Tick may start another Reconcile; Start and Tick both push it 15
        /// seconds ahead.
        /// </summary>
        private DateTime _nextRecovery;
        /// <summary>
        /// Each async request captures this value; Callback runs the response only if it is
        /// unchanged. Start, Dispose, AbandonUnbound and Retired increment it to orphan older
        /// responses.
        /// </summary>
        private long _callbackEpoch;
        /// <summary>
        /// Counts Diagnostic calls so that only the first eight produce a world warning per
        /// instance.
        /// </summary>
        private int _diagnostics;
        /// <summary>
        /// StatusChanged carries progress text and OutcomeChanged a chain's final message; End
        /// picks between them. Handler exceptions are swallowed in both cases.
        /// </summary>
        internal event Action<string> StatusChanged;
        internal event Action<string> OutcomeChanged;
        internal event Action<MarketplaceAccountState> StateChanged;
        internal bool Busy => _busy;
        internal bool NeedsRecovery => _needsRecovery;
        /// <summary>
        /// Polled from outside; it starts a background Reconcile only when recovery is pending, no
        /// chain is running, the scope still matches, the service supports recovery and the retry
        /// delay has passed.
        /// </summary>
        internal void Tick()
        {
            if (!_needsRecovery || _busy || !ScopeCurrent || !_transport.RecoveryReady || DateTime.UtcNow < _nextRecovery)
            {
                return;
            }
            // The next slot is booked before Reconcile runs, so a Reconcile that fails or declines
            // to start is not retried on every tick.
            _nextRecovery = DateTime.UtcNow.AddSeconds(15);
            Reconcile();
        }
        /// <summary>
        /// Exception-free form of Current, used where a throw would escape to the caller (Tick and
        /// Start).
        /// </summary>
        internal bool ScopeCurrent
        {
            get
            {
                try
                {
                    return Current();
                }
                catch
                {
                    return false;
                }
            }
        }

        internal MarketplaceAccountTrading(
            IMarketplaceAccountTransport transport,
            Func<bool> operationCurrent,
            Func<bool> legacyLaneReady)
        {
            // All three dependencies are required; null throws here rather than later inside a
            // callback where Guard would turn it into a trade message.
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _operationCurrent = operationCurrent ?? throw new ArgumentNullException(nameof(operationCurrent));
            _legacyLaneReady = legacyLaneReady ?? throw new ArgumentNullException(nameof(legacyLaneReady));
            _scope = transport.Scope;
        }
        /// <summary>
        /// Lists an inventory item for sale. Start(true) requires financial readiness, and
        /// validation failures before the intent is recorded surface as the local-validation
        /// message from Guard.
        /// </summary>
        internal void Sell(ItemDrop.ItemData source, int price)
        {
            if (!Start(true))
            {
                return;
            }
            Guard(
                delegate
                {
                    MarketplaceItemsItem picture;
                    string reason;
                    // Price must be 1 to 100,000,000; the item must be unequipped, have a positive
                    // stack, be present in the local player's inventory as the same object, and
                    // export to a marketplace picture.
                    if (price < 1 || price > 100000000 ||
                        source == null || source.m_equipped || source.m_stack < 1 ||
                        !((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems().Any(delegate(ItemDrop.ItemData item)
                        {
                            return ReferenceEquals(item, source);
                        }) ||
                        !MarketplaceItems.TryExport(source, out picture, out reason) ||
                        picture == null)
                    {
                        throw new InvalidOperationException();
                    }
                    // These checks run before the state request and again inside its callback,
                    // because the item or price rules can change while the request is outstanding.
                    MarketplaceItems.RequireMinimumPrice(picture, price);
                    string json = MarketplaceItemsCodec.Write(picture);
                    // Snapshot of the item as it was priced; RequireFreshSaleSource compares the
                    // live item with it here and after the fetch, and RunBound later passes it as
                    // the reference copy.
                    ItemDrop.ItemData selected = Copy(source);
                    MarketplaceItems.RequireFreshSaleSource(source, selected);
                    Fetch(delegate(MarketplaceAccountState state)
                    {
                        if (!NewLaneReady())
                        {
                            return;
                        }
                        // A full account is reported with the capacity message and ends the chain
                        // before any intent exists, so no recovery is needed.
                        if (MarketplaceAccountFeedback.AtCapacity(state, _transport.Capacity))
                        {
                            Diagnostic("account_capacity_reached");
                            End(CapacityMessage());
                            return;
                        }
                        MarketplaceItems.RequireFreshSaleSource(source, selected);
                        MarketplaceItems.RequireMinimumPrice(picture, price);
                        // The expected account revision comes from the state just fetched, so the
                        // service can reject the begin if the account changed since then; listing
                        // fields stay empty because a deposit creates the listing.
                        MarketplaceAccountBegin begin = new MarketplaceAccountBegin(
                            MarketplaceAccountKind.DepositItem,
                            NewId(),
                            state.Revision,
                            Actor(),
                            null,
                            0,
                            null,
                            price,
                            json);
                        // The payload digest is computed over the exact JSON sent in the begin
                        // request, and Deposit later requires the removed item to export to the
                        // same digest.
                        MarketplaceAccountIntent intent = Intent(
                            begin,
                            MarketplaceAccountEffect.DepositItem,
                            MarketplaceAccountCanonical.ItemDigest(json),
                            0,
                            price);
                        // Set before the ledger write, so any exception from here on is reported
                        // by Guard as needing reconciliation and Tick will resume it.
                        _needsRecovery = true;
                        MarketplaceAccountLedger.Begin(Player.m_localPlayer, intent);
                        Begin(
                            intent,
                            delegate(MarketplaceAccountTransfer ticket)
                            {
                                // Passing the live item and its snapshot lets RunBound deposit
                                // that exact object instead of searching the inventory with
                                // FindSale, which is the recovery path.
                                RunBound(intent, ticket, source, selected);
                            });
                    });
                });
        }
        /// <summary>
        /// Buys a listing in two reads: account state (for revision and capacity) and then the
        /// listing itself, before any intent is recorded.
        /// </summary>
        internal void Buy(string listingId)
        {
            if (!Start(true))
            {
                return;
            }
            Fetch(delegate(MarketplaceAccountState state)
            {
                if (!NewLaneReady())
                {
                    return;
                }
                // Called only for its check of listingId; the result is discarded, so only an
                // exception from it stops the purchase.
                MarketplaceWire.GuidId(listingId);
                if (MarketplaceAccountFeedback.AtCapacity(state, _transport.Capacity))
                {
                    Diagnostic("account_capacity_reached");
                    End(CapacityMessage());
                    return;
                }
                Call<MarketplaceTradeListing>(
                    delegate(Action<MarketplaceTradeListing> success, Action failure)
                    {
                        _transport.GetAccountListing(listingId, success, failure);
                    },
                    delegate(MarketplaceTradeListing listing)
                    {
                        // Financial readiness is checked again after the round trip, and the
                        // service must return the requested listing still in the Active state.
                        if (!CanNative(false) || listing.Id != listingId ||
                            listing.State != MarketplaceTradeState.Active)
                        {
                            throw new InvalidDataException();
                        }
                        // The listing's item must decode, meet the minimum price and reconstruct
                        // into a game item before the buyer commits to paying for it.
                        MarketplaceItemsItem picture = MarketplaceItemsCodec.Read(listing.ItemJson);
                        MarketplaceItems.RequireMinimumPrice(picture, listing.Price);
                        MarketplaceItems.Reconstruct(picture);
                        MarketplaceAccountBegin begin = new MarketplaceAccountBegin(
                            MarketplaceAccountKind.DebitCoins,
                            NewId(),
                            state.Revision,
                            Actor(),
                            listingId,
                            listing.Revision,
                            null,
                            0,
                            null);
                        MarketplaceAccountIntent intent = Intent(
                            begin,
                            MarketplaceAccountEffect.DebitCoins,
                            MarketplaceAccountCanonical.ItemDigest(listing.ItemJson),
                            listing.Price);
                        // The bank balance covers up to the whole price and carried coins must
                        // cover the rest. Example: price 500, balance 320 needs at least 180
                        // carried coins; with balance 900 none are needed. Debit repeats this
                        // split.
                        if (CoinInventory.Count(Player.m_localPlayer) <
                            intent.Amount - Math.Min(intent.Before.Balance, intent.Amount))
                        {
                            throw new InvalidOperationException();
                        }
                        _needsRecovery = true;
                        MarketplaceAccountLedger.Begin(Player.m_localPlayer, intent);
                        Begin(
                            intent,
                            delegate(MarketplaceAccountTransfer ticket)
                            {
                                RunBound(intent, ticket);
                            });
                    });
            });
        }
        /// <summary>
        /// Cancel uses recovery readiness instead of financial readiness, so it can run when only
        /// recovery support is available.
        /// </summary>
        internal void Cancel(string listingId)
        {
            if (!Start(true, true))
            {
                return;
            }
            Fetch(delegate(MarketplaceAccountState state)
            {
                if (!NewLaneReady(true))
                {
                    return;
                }
                // SingleOrDefault throws if two active listings share the id, and the null case
                // throws too, so the cancel proceeds only with exactly one owned active listing.
                MarketplaceOwnedListing owned = state.Listings.SingleOrDefault(
                    delegate(MarketplaceOwnedListing value)
                    {
                        return value.Id == listingId && value.State == MarketplaceTradeState.Active;
                    }) ?? throw new InvalidOperationException();
                Call<MarketplaceTradeListing>(
                    delegate(Action<MarketplaceTradeListing> success, Action failure)
                    {
                        _transport.GetAccountListing(listingId, success, failure);
                    },
                    delegate(MarketplaceTradeListing listing)
                    {
                        // The service copy must match the owned listing's revision and price
                        // exactly; any drift since the state fetch aborts before the ledger is
                        // touched.
                        if (!CanNative(true) || listing.Id != owned.Id ||
                            listing.Revision != owned.Revision || listing.Price != owned.Price ||
                            listing.State != MarketplaceTradeState.Active)
                        {
                            throw new InvalidDataException();
                        }
                        MarketplaceAccountBegin begin = new MarketplaceAccountBegin(
                            MarketplaceAccountKind.CancelListing,
                            NewId(),
                            state.Revision,
                            Actor(),
                            listing.Id,
                            listing.Revision,
                            null,
                            0,
                            null);
                        // Effect None with amount 0 means no local inventory or balance change;
                        // RunBound and CompleteProof treat it as a committed ticket with no
                        // checkpoint hash.
                        MarketplaceAccountIntent intent = Intent(
                            begin,
                            MarketplaceAccountEffect.None,
                            MarketplaceAccountCanonical.ItemDigest(listing.ItemJson),
                            0);
                        _needsRecovery = true;
                        MarketplaceAccountLedger.Begin(Player.m_localPlayer, intent);
                        Begin(
                            intent,
                            delegate(MarketplaceAccountTransfer ticket)
                            {
                                RunBound(intent, ticket);
                            });
                    });
            });
        }
        /// <summary>
        /// Public entry point; CollectClaim is also entered from Retired without Start, which keeps
        /// the busy flag of the purchase that triggered it.
        /// </summary>
        internal void Collect(string claimId)
        {
            if (!Start(true, true))
            {
                return;
            }
            CollectClaim(claimId);
        }
        /// <summary>
        /// purchaseDigest is non-null only when collection follows a purchase; then the claim must
        /// be a buyer-item claim whose payload digest equals the purchased item's digest.
        /// </summary>
        private void CollectClaim(string claimId, string purchaseDigest = null)
        {
            Fetch(delegate(MarketplaceAccountState state)
            {
                if (!NewLaneReady(true))
                {
                    return;
                }
                MarketplaceAccountOwnedClaim owned = state.Claims.SingleOrDefault(
                    delegate(MarketplaceAccountOwnedClaim value)
                    {
                        return value.Id == claimId;
                    }) ?? throw new InvalidOperationException();
                // A claim that already names a collector ticket is refused, so the same delivery
                // cannot be started twice.
                if (owned.CollectorTicketId != null)
                {
                    throw new InvalidOperationException();
                }
                Call<MarketplaceAccountClaim>(
                    delegate(Action<MarketplaceAccountClaim> success, Action failure)
                    {
                        _transport.GetAccountClaim(claimId, success, failure);
                    },
                    delegate(MarketplaceAccountClaim claim)
                    {
                        // ValidateClaim checks the fetched claim against the owned summary from
                        // account state and reconstructs any item before the native readiness
                        // check.
                        ValidateClaim(owned, claim);
                        if (!CanNative(true))
                        {
                            throw new InvalidOperationException();
                        }
                        if (purchaseDigest != null &&
                            (owned.Kind != MarketplaceTradeClaimKind.BuyerItem ||
                             ClaimPayload(claim) != purchaseDigest))
                        {
                            throw new InvalidDataException("The purchased item does not match its exact delivery.");
                        }
                        // The claim revision goes in the expected-revision slot; RunBound later
                        // requires the claim to come back at exactly that revision plus one.
                        MarketplaceAccountBegin begin = new MarketplaceAccountBegin(
                            MarketplaceAccountKind.CollectClaim,
                            NewId(),
                            state.Revision,
                            Actor(),
                            null,
                            owned.Revision,
                            claimId,
                            0,
                            null);
                        // Seller coin claims credit the balance; every other claim kind is treated
                        // as an item delivery.
                        MarketplaceAccountEffect effect = owned.Kind == MarketplaceTradeClaimKind.SellerCoins
                            ? MarketplaceAccountEffect.CreditCoins
                            : MarketplaceAccountEffect.DeliverItem;
                        MarketplaceAccountIntent intent = Intent(begin, effect, ClaimPayload(claim), owned.Coins);
                        _needsRecovery = true;
                        MarketplaceAccountLedger.Begin(Player.m_localPlayer, intent);
                        Begin(
                            intent,
                            delegate(MarketplaceAccountTransfer ticket)
                            {
                                RunBound(intent, ticket);
                            });
                    });
            });
        }
        /// <summary>
        /// Resumes whatever the ledger holds for this scope. Start(false) skips native readiness,
        /// so reconciliation can begin when trading itself is unavailable.
        /// </summary>
        internal void Reconcile()
        {
            if (!Start(false))
            {
                return;
            }
            Guard(delegate
            {
                MarketplaceAccountIntent intent;
                MarketplaceAccountBinding binding;
                MarketplaceAccountProof proof;
                LedgerPhase phase = MarketplaceAccountLedger.Reconcile(
                    Player.m_localPlayer, _scope, out intent, out binding, out proof);
                // Nothing pending: recovery is cleared and the message is passed with outcome
                // false, so it is shown through StatusChanged rather than OutcomeChanged.
                if (phase == LedgerPhase.None || phase == LedgerPhase.Retired)
                {
                    _needsRecovery = false;
                    End(L.Text("Marketplace is up to date."), false);
                    return;
                }
                _needsRecovery = true;
                // Recovery stays pending and the chain ends; a later Tick or manual Reconcile
                // retries once the ledger reports another phase.
                if (phase == LedgerPhase.AwaitingDurable)
                {
                    End(L.Text("Waiting for the marketplace character save."));
                    return;
                }
                // An ambiguous phase or a phase without an intent cannot be resumed automatically;
                // the throw is reported by Guard as needing reconciliation.
                if (intent == null || phase == LedgerPhase.Ambiguous)
                {
                    throw new InvalidDataException();
                }
                // Local copy of the out parameter so the callbacks below can capture it.
                MarketplaceAccountIntent held = intent;
                Call<MarketplaceAccountTransfer>(
                    delegate(Action<MarketplaceAccountTransfer> success, Action failure)
                    {
                        _transport.GetTransfer(held.OperationId, success, failure);
                    },
                    delegate(MarketplaceAccountTransfer ticket)
                    {
                        // The service has no transfer for this operation id; only two ledger
                        // states are recoverable from that.
                        if (ticket == null)
                        {
                            // Acknowledged locally with a proof in hand: the transfer is retired
                            // by operation id using values rebuilt from the proof.
                            if (phase == LedgerPhase.ServiceAcknowledged && proof != null)
                            {
                                RetireMissing(proof);
                                return;
                            }
                            // Prepared with no binding or proof means the begin never reached the
                            // service, so it is either sent again with the same begin JSON or
                            // abandoned under a preparation fence.
                            if (phase == LedgerPhase.Prepared && binding == null && proof == null)
                            {
                                if (!_transport.RecoveryReady)
                                {
                                    End(L.Text("The unused trade is waiting for marketplace support."));
                                    return;
                                }
                                if (!CanNative(held))
                                {
                                    AbandonUnbound(held);
                                    return;
                                }
                                Begin(
                                    held,
                                    delegate(MarketplaceAccountTransfer value)
                                    {
                                        RunBound(held, value);
                                    });
                                return;
                            }
                            throw new InvalidDataException();
                        }
                        // An existing binding must agree with the service ticket on id, descriptor
                        // hash and sequence; a missing binding is written now so later steps find
                        // it.
                        Validate(held, ticket);
                        if (binding != null &&
                            (binding.OperationId != ticket.Id ||
                             binding.DescriptorHash != ticket.DescriptorHash ||
                             binding.Sequence != ticket.Sequence))
                        {
                            throw new InvalidDataException();
                        }
                        if (binding == null)
                        {
                            MarketplaceAccountLedger.BindTicket(
                                Player.m_localPlayer,
                                held,
                                Binding(ticket));
                        }
                        // A proof means the local change was already applied or marked unused, so
                        // only the service side remains; otherwise RunBound continues from the
                        // ticket's phase.
                        if (proof != null)
                        {
                            CompleteProof(
                                proof,
                                ticket,
                                phase == LedgerPhase.ServiceAcknowledged);
                        }
                        else
                        {
                            RunBound(held, ticket);
                        }
                    });
            });
        }
        /// <summary>
        /// Builds the recorded intent: the begin request serialized as JSON, the effect, payload
        /// digest and amount, plus a capture of the character's ledger that RunBound, Deposit,
        /// Debit and Deliver later require to be unchanged.
        /// </summary>
        private MarketplaceAccountIntent Intent(
            MarketplaceAccountBegin begin,
            MarketplaceAccountEffect effect,
            string payload,
            int amount,
            int price = 0)
        {
            return new MarketplaceAccountIntent(
                _scope, begin.OperationId, MarketplaceAccountWire.WriteBegin(begin),
                effect, MarketplaceLedger.Capture(Player.m_localPlayer), payload, amount, price);
        }
        /// <summary>
        /// Clears an intent that never bound to a service ticket. The service first issues a
        /// preparation fence for the request; the ledger record is removed only inside that fence
        /// and only if it is still the same unbound intent.
        /// </summary>
        private void AbandonUnbound(MarketplaceAccountIntent intent, string message = null)
        {
            MarketplaceAccountBegin request = MarketplaceAccountWire.ReadBegin(intent.BeginJson);
            Call<MarketplaceAccountPreparationFence>(
                (Action<MarketplaceAccountPreparationFence> success, Action failure) =>
                    _transport.AbandonPreparation(request, success, failure),
                delegate (MarketplaceAccountPreparationFence fence)
                {
                    try
                    {
                        MarketplaceAccountFeedback.WithPreparationFence(
                            intent.Scope,
                            request,
                            fence,
                            delegate
                            {
                                LedgerPhase phase = MarketplaceAccountLedger.Reconcile(
                                    Player.m_localPlayer, _scope, out MarketplaceAccountIntent current,
                                    out MarketplaceAccountBinding binding, out MarketplaceAccountProof proof);
                                // Re-reads the ledger under the fence; anything bound, proved or
                                // different from the intent means another step moved on, so
                                // removal is refused.
                                if (phase != LedgerPhase.Prepared ||
                                    current == null || !current.Matches(intent) ||
                                    binding != null || proof != null)
                                {
                                    throw new InvalidDataException();
                                }
                                // Orphans any response still outstanding for this chain, such as a
                                // late begin success that would otherwise bind the rejected
                                // intent.
                                _callbackEpoch++;
                                MarketplaceAccountLedger.RejectUnbound(
                                    Player.m_localPlayer, intent, delegate
                                    {
                                        // The completion can arrive after the scope changed or the
                                        // instance was disposed; recovery is cleared only if still
                                        // current.
                                        if (Current())
                                        {
                                            _needsRecovery = false;
                                            End(message ?? L.Text("The unused trade was refused. Refresh to try again."));
                                        }
                                    });
                            });
                    }
                    catch
                    {
                        // Exceptions thrown while the fence or rejection is being set up end here.
                        // With a caller message, the pending-reconciliation note is appended to
                        // it.
                        Diagnostic("abandonment_unconfirmed");
                        End(message == null
                            ? L.Text("The unused trade could not be cleared yet. Reconcile before trying again.")
                            : message + L.Text(" Reconciliation is still pending."));
                    }
                },
                delegate
                {
                    Diagnostic("abandonment_unconfirmed");
                    End(message == null
                        ? L.Text("The unused trade could not be cleared yet. Reconcile before trying again.")
                        : message + L.Text(" Reconciliation is still pending."));
                });
        }
        /// <summary>
        /// Sends the recorded begin to the service. If recovery support is missing, the chain ends
        /// with the intent still recorded and _needsRecovery left set for a later Reconcile.
        /// </summary>
        private void Begin(MarketplaceAccountIntent intent, Action<MarketplaceAccountTransfer> next)
        {
            _needsRecovery = true;
            if (!_transport.RecoveryReady)
            {
                End(L.Text("The trade is waiting for marketplace service support."));
                return;
            }
            // The request is read back from the stored JSON, so a resend from Reconcile uses the
            // same operation id and fields as the first attempt.
            MarketplaceAccountBegin begin = MarketplaceAccountWire.ReadBegin(intent.BeginJson);
            long epoch = _callbackEpoch;
            _transport.BeginTransfer(
                begin,
                intent.BeginJson,
                delegate(MarketplaceAccountTransfer ticket)
                {
                    Callback(epoch, delegate
                    {
                        // The returned ticket must match the intent before it is bound in the
                        // ledger; a mismatch throws inside Guard and leaves the intent unbound.
                        Validate(intent, ticket);
                        MarketplaceAccountLedger.BindTicket(
                            Player.m_localPlayer,
                            intent,
                            Binding(ticket));
                        next(ticket);
                    });
                },
                delegate(MarketplaceAccountBeginFailure failure)
                {
                    Callback(epoch, delegate
                    {
                        // Failures that need no fence end the chain: Unavailable goes to Failed,
                        // the rest get a rejection message. Fenced failures abandon the intent,
                        // choosing the message by failure kind.
                        if (!MarketplaceAccountFeedback.NeedsPreparationFence(failure))
                        {
                            if (failure == MarketplaceAccountBeginFailure.Unavailable)
                            {
                                Failed();
                                return;
                            }
                            Diagnostic(failure.ToString());
                            End(RejectionMessage(failure));
                            return;
                        }
                        if (failure == MarketplaceAccountBeginFailure.Capacity)
                        {
                            Diagnostic("account_capacity_reached");
                            AbandonUnbound(intent, CapacityMessage());
                            return;
                        }
                        if (failure != MarketplaceAccountBeginFailure.Conflict)
                        {
                            Diagnostic(failure.ToString());
                            AbandonUnbound(intent, RejectionMessage(failure));
                            return;
                        }
                        Diagnostic("account_conflict");
                        AbandonUnbound(intent);
                    });
                });
        }
        /// <summary>
        /// Continues a bound transfer from whatever phase the ticket is in, and calls itself again
        /// after arming. source and original are supplied only by Sell; recovery passes null and
        /// the item is searched for.
        /// </summary>
        private void RunBound(
            MarketplaceAccountIntent intent,
            MarketplaceAccountTransfer ticket,
            ItemDrop.ItemData source = null,
            ItemDrop.ItemData original = null)
        {
            Validate(intent, ticket);
            LedgerPhase phase = MarketplaceAccountLedger.Reconcile(
                Player.m_localPlayer, _scope, out MarketplaceAccountIntent current,
                out MarketplaceAccountBinding binding, out MarketplaceAccountProof proof);
            // The ledger must still hold this same intent with a binding whose descriptor hash
            // equals the ticket's.
            if (current == null || !current.Matches(intent) ||
                binding == null || binding.DescriptorHash != ticket.DescriptorHash)
            {
                throw new InvalidDataException();
            }
            // With a proof already recorded, only the service steps remain and CompleteProof
            // handles them.
            if (proof != null)
            {
                CompleteProof(
                    proof,
                    ticket,
                    phase == LedgerPhase.ServiceAcknowledged);
                return;
            }
            // A terminal ticket without a local proof is accepted only for a committed cancel,
            // which has no native effect; the ledger records it as unused and the proof then
            // completes the retire.
            if (ticket.Terminal)
            {
                if (intent.Effect != MarketplaceAccountEffect.None ||
                    ticket.Kind != MarketplaceAccountKind.CancelListing ||
                    ticket.Phase != MarketplaceAccountPhase.Committed)
                {
                    throw new InvalidDataException();
                }
                MarketplaceAccountLedger.CheckpointUnused(
                    Player.m_localPlayer,
                    intent,
                    delegate(MarketplaceAccountProof value)
                    {
                        if (Current())
                        {
                            Guard(delegate
                            {
                                CompleteProof(value, ticket);
                            });
                        }
                    });
                return;
            }
            // If readiness has changed or the character's ledger no longer matches the captured
            // before-state, the change is not applied and the transfer is released as unused.
            if (!CanNative(intent) ||
                !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before))
            {
                ReleaseUnused(intent, ticket);
                return;
            }
            // A prepared ticket is armed first; RunBound then reruns with the armed ticket, which
            // must then be Armed while the ledger phase is Bound.
            if (ticket.Phase == MarketplaceAccountPhase.Prepared)
            {
                Advance(
                    ticket,
                    MarketplaceAccountStep.Arm,
                    null,
                    delegate(MarketplaceAccountTransfer armed)
                    {
                        Validate(intent, armed);
                        RunBound(intent, armed, source, original);
                    });
                return;
            }
            if (ticket.Phase != MarketplaceAccountPhase.Armed ||
                phase != LedgerPhase.Bound)
            {
                throw new InvalidDataException();
            }
            if (intent.Effect == MarketplaceAccountEffect.DepositItem)
            {
                // FindSale returns false when no item or more than one item matches the recorded
                // digest, and the transfer is released rather than guessing which stack to remove.
                if (source == null && !FindSale(intent, out source))
                {
                    ReleaseUnused(intent, ticket);
                    return;
                }
                if (original == null)
                {
                    original = Copy(source);
                }
                Deposit(intent, ticket, source, original);
                return;
            }
            if (intent.Effect == MarketplaceAccountEffect.DebitCoins)
            {
                // The listing is fetched again; it must be Reserved at the ticket's listing
                // revision, priced at the intent amount, and carry the same item digest before
                // coins are taken.
                Call<MarketplaceTradeListing>(
                    delegate(Action<MarketplaceTradeListing> success, Action failure)
                    {
                        _transport.GetAccountListing(ticket.ListingId, success, failure);
                    },
                    delegate(MarketplaceTradeListing listing)
                    {
                        if (listing.Id != ticket.ListingId ||
                            listing.Revision != ticket.ListingRevision ||
                            listing.State != MarketplaceTradeState.Reserved ||
                            listing.Price != intent.Amount ||
                            MarketplaceAccountCanonical.ItemDigest(listing.ItemJson) !=
                                intent.PayloadDigest)
                        {
                            throw new InvalidDataException();
                        }
                        Debit(intent, ticket, listing.ItemJson);
                    });
                return;
            }
            MarketplaceAccountBegin request = MarketplaceAccountWire.ReadBegin(intent.BeginJson);
            bool expectedSeller = intent.Effect == MarketplaceAccountEffect.CreditCoins;
            Call<MarketplaceAccountClaim>(
                delegate(Action<MarketplaceAccountClaim> success, Action failure)
                {
                    _transport.GetAccountClaim(request.ClaimId, success, failure);
                },
                delegate(MarketplaceAccountClaim claim)
                {
                    // The claim must now name this operation as collector and sit at the expected
                    // revision plus one. Example: collecting at claim revision 4 requires revision
                    // 5 here. Its kind must match whether coins are expected.
                    if (claim.Summary.Id != request.ClaimId ||
                        claim.Summary.ListingId != ticket.ListingId ||
                        claim.Summary.Revision != request.ExpectedRevision + 1 ||
                        claim.Summary.ListingRevision != ticket.ListingRevision ||
                        claim.Summary.CollectorTicketId != intent.OperationId ||
                        ClaimPayload(claim) != intent.PayloadDigest ||
                        claim.Summary.Coins != intent.Amount ||
                        (claim.Summary.Kind ==
                            MarketplaceTradeClaimKind.SellerCoins) != expectedSeller)
                    {
                        throw new InvalidDataException();
                    }
                    Deliver(intent, ticket, claim);
                });
        }
        /// <summary>
        /// Removes the listed item. Checks run once before Apply and again inside the mutation,
        /// because the ledger may run it later, after inventory changes.
        /// </summary>
        private void Deposit(
            MarketplaceAccountIntent intent,
            MarketplaceAccountTransfer ticket,
            ItemDrop.ItemData selected,
            ItemDrop.ItemData original)
        {
            if (!CanNative(intent) ||
                !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before))
            {
                ReleaseUnused(intent, ticket);
                return;
            }
            // The item must still match its original transfer properties and export to the exact
            // payload digest recorded in the intent.
            if (selected.m_equipped || selected.m_stack < 1 ||
                !MarketplaceItems.SameTransferProperties(selected, original) ||
                !MarketplaceItems.TryExport(selected, out MarketplaceItemsItem picture, out _) ||
                picture == null ||
                MarketplaceAccountCanonical.ItemDigest(MarketplaceItemsCodec.Write(picture)) !=
                    intent.PayloadDigest)
            {
                throw new InvalidDataException();
            }
            MarketplaceItems.RequireTransferCompatibility(picture);
            Inventory inventory = ((Humanoid)Player.m_localPlayer).GetInventory();
            InventoryFrame frame = null;
            Apply(
                intent,
                ticket,
                delegate
                {
                    // The frame is taken inside the mutation, immediately before removal, so
                    // verification compares against the inventory as it was at that moment.
                    frame = new InventoryFrame(inventory);
                    if (!inventory.GetAllItems().Any(delegate (ItemDrop.ItemData item)
                        {
                            return ReferenceEquals(item, selected);
                        }) ||
                        selected.m_equipped ||
                        !MarketplaceItems.SameTransferProperties(selected, original) ||
                        !MarketplaceItems.TryExport(selected, out MarketplaceItemsItem current, out _) ||
                        current == null ||
                        MarketplaceAccountCanonical.ItemDigest(MarketplaceItemsCodec.Write(current)) !=
                            intent.PayloadDigest)
                    {
                        throw new InvalidOperationException();
                    }
                    MarketplaceItems.RequireTransferCompatibility(current);
                    // RemoveItem must report success; the balance delta is zero because a deposit
                    // moves only the item.
                    if (!inventory.RemoveItem(selected))
                    {
                        throw new InvalidOperationException();
                    }
                    Delta(intent, 0);
                },
                delegate { return frame != null && frame.Removed(inventory, selected); });
        }
        /// <summary>
        /// Pays for a reserved listing, first from the ledger balance and then from carried coins.
        /// </summary>
        private void Debit(
            MarketplaceAccountIntent intent,
            MarketplaceAccountTransfer ticket,
            string json)
        {
            if (!CanNative(intent) ||
                !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before))
            {
                ReleaseUnused(intent, ticket);
                return;
            }
            MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(json));
            Player owner = Player.m_localPlayer;
            Inventory inventory = ((Humanoid)owner).GetInventory();
            InventoryFrame frame = null;
            // Example: amount 500 with balance 320 gives bank 320 and carried 180; with balance
            // 900, bank is 500 and carried 0.
            int bank = Math.Min(intent.Before.Balance, intent.Amount);
            int carried = intent.Amount - bank;
            int beforeCoins = CoinInventory.Count(owner);
            // Too few carried coins means no change is made and the transfer is released unused.
            if (beforeCoins < carried)
            {
                ReleaseUnused(intent, ticket);
                return;
            }
            Apply(
                intent,
                ticket,
                delegate
                {
                    // The item is reconstructed again inside the mutation, so a listing item that
                    // can no longer be built aborts before coins are taken.
                    MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(json));
                    frame = new InventoryFrame(inventory);
                    BankInventory.TakeCoins(owner, carried);
                    Delta(intent, -bank);
                },
                delegate
                {
                    // Carried coins must have dropped by exactly the carried amount and all
                    // non-coin items must be unchanged; coin stacks are excluded because taking
                    // coins may alter or remove them.
                    return CoinInventory.Count(owner) == beforeCoins - carried &&
                        frame != null && frame.SameNonCoins(inventory);
                });
        }
        /// <summary>
        /// Applies a collected claim, either as a balance credit or by placing the whole item stack
        /// in a free backpack cell.
        /// </summary>
        private void Deliver(
            MarketplaceAccountIntent intent,
            MarketplaceAccountTransfer ticket,
            MarketplaceAccountClaim claim)
        {
            if (!CanNative(intent) ||
                !MarketplaceLedger.Capture(Player.m_localPlayer).Matches(intent.Before))
            {
                ReleaseUnused(intent, ticket);
                return;
            }
            Player owner = Player.m_localPlayer;
            Inventory inventory = ((Humanoid)owner).GetInventory();
            InventoryFrame frame = null;
            if (intent.Effect == MarketplaceAccountEffect.CreditCoins)
            {
                // A coin credit changes only the ledger balance, so verification requires the
                // inventory to be completely unchanged.
                Apply(
                    intent,
                    ticket,
                    delegate
                    {
                        frame = new InventoryFrame(inventory);
                        Delta(intent, claim.Summary.Coins);
                    },
                    delegate { return frame != null && frame.Unchanged(inventory); });
                return;
            }
            ItemDrop.ItemData detached = MarketplaceItems.Reconstruct(
                MarketplaceItemsCodec.Read(claim.ItemJson ?? throw new InvalidDataException()));
            // With no usable cell the transfer is released unused, and Retired then tells the
            // player the item is waiting in Deliveries.
            if (detached.m_stack < 1 ||
                !TryDeliveryCell(owner, inventory, out Vector2i cell))
            {
                ReleaseUnused(intent, ticket);
                return;
            }
            ItemDrop.ItemData expected = Copy(detached);
            Apply(
                intent,
                ticket,
                delegate
                {
                    // The item is rebuilt from the claim and compared with the first
                    // reconstruction, and the chosen cell must still be allowed and empty before
                    // anything is added.
                    if (!MarketplaceItems.SameTransferProperties(
                            MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson)),
                            expected) ||
                        !DeliveryCellAllowed(owner, inventory, cell) ||
                        inventory.GetItemAt(cell.x, cell.y) != null)
                    {
                        throw new InvalidOperationException();
                    }
                    frame = new InventoryFrame(inventory);
                    if (!MarketplaceInventoryDelivery.AddWholeStack(inventory, detached, cell))
                    {
                        throw new InvalidOperationException();
                    }
                    // The stack at the target cell is read back to confirm the delivered item
                    // landed there with the expected properties.
                    ItemDrop.ItemData current = inventory.GetItemAt(cell.x, cell.y);
                    if (current == null || !MarketplaceItems.SameTransferProperties(current, expected))
                    {
                        throw new InvalidDataException();
                    }
                    Delta(intent, 0);
                },
                delegate { return frame != null && frame.Added(inventory, expected); });
        }
        /// <summary>
        /// Bridges the native steps to the ledger. The ledger receives the mutation, a check given
        /// before and after snapshots (only verify's result is used), a proof callback, a readiness
        /// predicate and an unused callback.
        /// </summary>
        private void Apply(
            MarketplaceAccountIntent intent,
            MarketplaceAccountTransfer ticket,
            Action mutation,
            Func<bool> verify)
        {
            MarketplaceAccountLedger.Apply(
                Player.m_localPlayer,
                intent,
                mutation,
                delegate(
                    MarketplaceNativeSnapshot _,
                    MarketplaceNativeSnapshot after)
                {
                    return verify();
                },
                delegate(MarketplaceAccountProof proof)
                {
                    // Proof and unused callbacks run only while the scope is current, and each
                    // runs inside Guard so its failures produce a trade message.
                    if (Current())
                    {
                        Guard(delegate
                        {
                            CompleteProof(proof, ticket);
                        });
                    }
                },
                delegate
                {
                    return CanNative(intent);
                },
                delegate
                {
                    if (Current())
                    {
                        Guard(delegate
                        {
                            ReleaseUnused(intent, ticket);
                        });
                    }
                });
        }
        /// <summary>
        /// Marks the intent unused in the ledger and then releases the service ticket through
        /// CompleteProof. A terminal ticket cannot be released, so it throws.
        /// </summary>
        private void ReleaseUnused(MarketplaceAccountIntent intent, MarketplaceAccountTransfer ticket)
        {
            if (!_transport.RecoveryReady)
            {
                End(L.Text("The unused trade is waiting for its exact service release."));
                return;
            }
            if (ticket.Terminal)
            {
                throw new InvalidDataException();
            }
            MarketplaceAccountLedger.CheckpointUnused(
                Player.m_localPlayer, intent,
                delegate(MarketplaceAccountProof proof)
                {
                    if (Current()) { Guard(delegate { CompleteProof(proof, ticket); }); }
                });
        }
        /// <summary>
        /// Drives the service to match a local proof. acknowledged is true when the ledger phase is
        /// ServiceAcknowledged, in which case only retirement remains.
        /// </summary>
        private void CompleteProof(
            MarketplaceAccountProof proof,
            MarketplaceAccountTransfer ticket,
            bool acknowledged = false)
        {
            Validate(proof.Intent, ticket);
            if (proof.Binding.DescriptorHash != ticket.DescriptorHash ||
                proof.Binding.Sequence != ticket.Sequence)
            {
                throw new InvalidDataException();
            }
            if (!_transport.RecoveryReady)
            {
                End(L.Text("The saved trade is waiting for marketplace service support."));
                return;
            }
            // For a terminal ticket the expected phase is Committed for effect None, Released for
            // an unused proof and Committed otherwise; the checkpoint must be null for effect None
            // and the proof's hash otherwise.
            if (ticket.Terminal)
            {
                MarketplaceAccountPhase terminal = proof.Intent.Effect == MarketplaceAccountEffect.None
                    ? MarketplaceAccountPhase.Committed
                    : proof.Unused ? MarketplaceAccountPhase.Released : MarketplaceAccountPhase.Committed;
                string checkpoint = proof.Intent.Effect == MarketplaceAccountEffect.None ? null : proof.CheckpointHash;
                if (ticket.Phase != terminal || ticket.NativeCheckpointHash != checkpoint)
                {
                    throw new InvalidDataException();
                }
                MarketplaceAccountAcknowledgement acknowledgement =
                    new MarketplaceAccountAcknowledgement(ticket.Id, ticket.DescriptorHash, checkpoint);
                if (acknowledged)
                {
                    Retire(proof, ticket, acknowledgement);
                    return;
                }
                // When not yet acknowledged, the acknowledgement is stored in the ledger before
                // retiring, so an interruption later resumes from the ServiceAcknowledged phase.
                MarketplaceAccountLedger.ConfirmService(
                    Player.m_localPlayer,
                    proof,
                    acknowledgement,
                    delegate
                    {
                        if (Current())
                        {
                            Guard(delegate { Retire(proof, ticket, acknowledgement); });
                        }
                    });
                return;
            }
            // A non-terminal ticket can only be advanced by a fresh proof with a real effect, and
            // a used proof additionally needs an Armed ticket.
            if (acknowledged ||
                proof.Intent.Effect == MarketplaceAccountEffect.None ||
                (!proof.Unused && ticket.Phase != MarketplaceAccountPhase.Armed))
            {
                throw new InvalidDataException();
            }
            // Unused proofs release and used proofs commit, each carrying the checkpoint hash;
            // CompleteProof then reruns with the terminal ticket.
            Advance(
                ticket,
                proof.Unused ? MarketplaceAccountStep.Release : MarketplaceAccountStep.Commit,
                proof.CheckpointHash,
                delegate(MarketplaceAccountTransfer terminal)
                {
                    CompleteProof(proof, terminal);
                });
        }
        /// <summary>
        /// Retires the ticket with its current revision, actor, descriptor hash and checkpoint;
        /// success moves to Retired and failure ends through Failed.
        /// </summary>
        private void Retire(
            MarketplaceAccountProof proof,
            MarketplaceAccountTransfer ticket,
            MarketplaceAccountAcknowledgement acknowledgement)
        {
            long epoch = _callbackEpoch;
            _transport.RetireTransfer(
                ticket.Id,
                new MarketplaceAccountRetire(
                    ticket.Revision,
                    ticket.Actor,
                    ticket.DescriptorHash,
                    ticket.NativeCheckpointHash),
                delegate { Callback(epoch, delegate { Retired(proof, acknowledgement); }); },
                delegate { Callback(epoch, Failed); });
        }
        /// <summary>
        /// Used when the service returned no ticket: the retire body is built from the proof
        /// instead of a ticket.
        /// </summary>
        private void RetireMissing(MarketplaceAccountProof proof)
        {
            if (!_transport.RecoveryReady)
            {
                End(L.Text("The acknowledged trade is waiting for marketplace service support."));
                return;
            }
            string checkpoint = proof.Intent.Effect == MarketplaceAccountEffect.None
                ? null : proof.CheckpointHash;
            MarketplaceAccountAcknowledgement acknowledgement =
                new MarketplaceAccountAcknowledgement(
                    proof.Intent.OperationId, proof.Binding.DescriptorHash, checkpoint);
            long epoch = _callbackEpoch;
            _transport.RetireTransfer(
                proof.Intent.OperationId,
                new MarketplaceAccountRetire(
                    proof.Intent.Effect == MarketplaceAccountEffect.None ? 1 : 3,
                    MarketplaceAccountWire.ActorFor(proof.Intent.Scope),
                    proof.Binding.DescriptorHash,
                    checkpoint),
                delegate { Callback(epoch, delegate { Retired(proof, acknowledgement); }); },
                delegate { Callback(epoch, Failed); });
        }
        /// <summary>
        /// Records retirement in the ledger and finishes the chain, or starts collecting the
        /// purchased item when that is possible.
        /// </summary>
        private void Retired(
            MarketplaceAccountProof proof,
            MarketplaceAccountAcknowledgement acknowledgement)
        {
            MarketplaceAccountLedger.ConfirmRetired(
                Player.m_localPlayer,
                proof,
                acknowledgement,
                delegate
                {
                    if (!Current())
                    {
                        return;
                    }
                    // A new epoch orphans anything left from the finished transfer before recovery
                    // is cleared and a follow-up collection may start.
                    _callbackEpoch++;
                    _needsRecovery = false;
                    BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
                    Guard(delegate
                    {
                        // When TryCollect returns true it has taken over, either by chaining into
                        // CollectClaim with the purchase's digest or by ending with its own
                        // message; _busy stays set in the chained case.
                        if (MarketplacePurchaseDelivery.TryCollect(
                            proof,
                            _scope,
                            () => CanNative(true),
                            delegate
                            {
                                return TryDeliveryCell(
                                    Player.m_localPlayer,
                                    ((Humanoid)Player.m_localPlayer).GetInventory(),
                                    out _);
                            },
                            delegate (string claim)
                            {
                                CollectClaim(claim, proof.Intent.PayloadDigest);
                            },
                            delegate (string message)
                            {
                                End(message);
                            }))
                        {
                            return;
                        }
                        // Final message by effect: cancellation points to Deliveries, an unused
                        // delivery is left to collect, other unused trades report a release, and
                        // applied trades report delivery or a saved trade.
                        End(proof.Intent.Effect == MarketplaceAccountEffect.None
                                ? L.Text("Listing cancelled. Collect its item from Deliveries.")
                                : proof.Unused
                                    ? proof.Intent.Effect == MarketplaceAccountEffect.DeliverItem
                                        ? L.Text("Your item is waiting in Deliveries. Collect it when your backpack is ready.")
                                        : L.Text("Unused trade released. No item or coin movement was repeated.")
                                    : proof.Intent.Effect == MarketplaceAccountEffect.DeliverItem
                                        ? L.Text("Item added to your backpack.")
                                        : L.Text("Trade saved and acknowledged."));
                    });
                });
        }
        /// <summary>
        /// Posts one step to the service with the ticket's revision, actor and descriptor; the
        /// returned ticket must keep the same id, descriptor hash, sequence and actor before next
        /// runs.
        /// </summary>
        private void Advance(
            MarketplaceAccountTransfer ticket,
            MarketplaceAccountStep step,
            string hash,
            Action<MarketplaceAccountTransfer> next)
        {
            long epoch = _callbackEpoch;
            _transport.AdvanceTransfer(
                ticket.Id,
                new MarketplaceAccountAdvance(
                    step, ticket.Revision, ticket.Actor, ticket.DescriptorHash, hash),
                delegate(MarketplaceAccountTransfer value)
                {
                    Callback(epoch, delegate
                    {
                        if (value.Id != ticket.Id ||
                            value.DescriptorHash != ticket.DescriptorHash ||
                            value.Sequence != ticket.Sequence || !value.Actor.Matches(ticket.Actor))
                        {
                            throw new InvalidDataException();
                        }
                        next(value);
                    });
                },
                delegate { Callback(epoch, Failed); });
        }
        /// <summary>
        /// Gate for every chain. A stale scope or a running chain returns false without any
        /// message; a native action also needs CanNative and reports readiness if it fails.
        /// </summary>
        private bool Start(bool native, bool recoveryAction = false)
        {
            if (!ScopeCurrent || _busy)
            {
                return false;
            }
            if (native && !CanNative(recoveryAction))
            {
                Diagnostic("readiness");
                End(L.Text("Trading is unavailable until compatible item support and this character's earlier trades are ready."));
                return false;
            }
            _busy = true;
            // Starting a chain orphans any earlier responses and postpones Tick's next automatic
            // Reconcile by 15 seconds.
            _callbackEpoch++;
            _nextRecovery = DateTime.UtcNow.AddSeconds(15);
            Status(L.Text("Checking marketplace state…"));
            return true;
        }
        /// <summary>
        /// Runs after the state fetch, so readiness is checked again after the round trip; the
        /// ledger must hold nothing pending for this scope before a new intent may be recorded.
        /// </summary>
        private bool NewLaneReady(bool recoveryAction = false)
        {
            if (!CanNative(recoveryAction))
            {
                End(L.Text("Return to Beyond Market to continue."));
                return false;
            }
            LedgerPhase phase = MarketplaceAccountLedger.Reconcile(
                Player.m_localPlayer, _scope,
                out _, out _, out _);
            if (phase == LedgerPhase.None || phase == LedgerPhase.Retired)
            {
                return true;
            }
            End(L.Text("Reconcile this character's earlier trade before starting another marketplace action."));
            return false;
        }
        /// <summary>
        /// Requests account state; a generation different from the scope's throws inside Guard, and
        /// StateChanged listener exceptions are swallowed so the chain still continues.
        /// </summary>
        private void Fetch(Action<MarketplaceAccountState> next)
        {
            Call<MarketplaceAccountState>(
                delegate(Action<MarketplaceAccountState> success, Action failure)
                {
                    _transport.GetAccountState(success, failure);
                },
                delegate(MarketplaceAccountState state)
                {
                    if (state.Generation != _scope.Generation)
                    {
                        throw new InvalidDataException();
                    }
                    try { StateChanged?.Invoke(state); } catch { }
                    next(state);
                });
        }
        /// <summary>
        /// Common shape for transport requests: the epoch is captured at send time and both
        /// responses go through Callback; without a failure handler, Failed is used.
        /// </summary>
        private void Call<T>(
            Action<Action<T>, Action> send,
            Action<T> next,
            Action failure = null)
        {
            long epoch = _callbackEpoch;
            send(
                delegate(T value)
                {
                    Callback(epoch, delegate { next(value); });
                },
                delegate { Callback(epoch, failure ?? Failed); });
        }
        /// <summary>
        /// Responses whose epoch is no longer current are dropped silently, without ending the
        /// chain.
        /// </summary>
        private void Callback(long epoch, Action action)
        {
            if (epoch == _callbackEpoch)
            {
                Guard(action);
            }
        }
        /// <summary>
        /// Runs a step only while the scope is current. InvalidOperationException while no recovery
        /// is pending is a local validation failure; any other exception, or any exception once
        /// recovery is pending, asks for reconciliation.
        /// </summary>
        private void Guard(Action action)
        {
            if (!Current())
            {
                return;
            }
            try
            {
                action();
            }
            catch (InvalidOperationException) when (!_needsRecovery)
            {
                Diagnostic("local_validation");
                End(L.Text("The listing or trade could not continue. Refresh and check the selected item, price and any earlier trade."));
            }
            catch
            {
                Diagnostic("proof_or_save_failure");
                End(L.Text("This trade needs reconciliation. Your current items and other gameplay remain available."));
            }
        }
        /// <summary>
        /// True only while not disposed, the transport is current, and the scope captured at
        /// construction still matches the transport's.
        /// </summary>
        private bool Current()
        {
            return !_disposed && _transport.Current && _scope.Matches(_transport.Scope);
        }
        /// <summary>
        /// Recovery actions require RecoveryReady and all others FinancialReady; both also need
        /// item support, transfer context, delivery support and both injected delegates. Any
        /// exception counts as not ready.
        /// </summary>
        private bool CanNative(bool recoveryAction = false)
        {
            try
            {
                return Current() && (recoveryAction ? _transport.RecoveryReady : _transport.FinancialReady) &&
                    MarketplaceItems.Available && MarketplaceItems.TransferContextReady &&
                    MarketplaceInventoryDelivery.Ready && _legacyLaneReady() && _operationCurrent();
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deposits and debits require financial readiness, while effect None, deliveries and
        /// credits use recovery readiness. The intent's scope epoch must also equal the transport's
        /// current one.
        /// </summary>
        private bool CanNative(MarketplaceAccountIntent intent)
        {
            try
            {
                MarketplaceAccountEffect effect = intent.Effect;
                bool recoveryAction = effect == MarketplaceAccountEffect.None ||
                    effect == MarketplaceAccountEffect.DeliverItem ||
                    effect == MarketplaceAccountEffect.CreditCoins;
                return CanNative(recoveryAction) && intent.Scope.Epoch == _transport.Scope.Epoch;
            }
            catch
            {
                return false;
            }
        }
        private void Diagnostic(string category)
        {
            // The post-increment lets calls 0 through 7 warn; later calls only keep counting.
            if (_diagnostics++ < 8)
            {
                BeyondPlugin.Instance?.WarnForWorld(
                    "Marketplace trade did not complete; category=" + category +
                    ". Native recovery evidence is retained.");
            }
        }
        private string CapacityMessage()
        {
            return MarketplaceAccountFeedback.CapacityMessage(_transport.Capacity);
        }
        /// <summary>
        /// Any failure not listed, including values added to the enum later, gets the request-limit
        /// message.
        /// </summary>
        private static string RejectionMessage(MarketplaceAccountBeginFailure failure)
        {
            switch (failure)
            {
                case MarketplaceAccountBeginFailure.InvalidRequest:
                    return L.Text("The market refused this item or listing request. Refresh and check the selected item and price.");
                case MarketplaceAccountBeginFailure.SignInRequired:
                    return L.Text("Your market sign-in expired. Sign in again, then reconcile the trade.");
                case MarketplaceAccountBeginFailure.Closed:
                    return L.Text("The market is not accepting this trade from your account. Try again after access is restored.");
                default:
                    return L.Text("The market request limit was reached. Wait a moment before trying again.");
            }
        }
        /// <summary>
        /// Does nothing once the scope is no longer current, so a late failure after Dispose
        /// neither warns nor changes state.
        /// </summary>
        private void Failed()
        {
            if (Current())
            {
                Diagnostic("uncertain_outcome");
                End(L.Text("The market could not complete this trade. Reconcile its current state before trying again."));
            }
        }
        /// <summary>
        /// Always clears _busy. Outcome messages go to OutcomeChanged; non-outcome messages, and
        /// outcomes after disposal, go through Status, which does nothing once disposed.
        /// </summary>
        private void End(string message, bool outcome = true)
        {
            _busy = false;
            if (outcome && !_disposed)
            {
                try
                {
                    OutcomeChanged?.Invoke(message);
                }
                catch
                {
                }
            }
            else
            {
                Status(message);
            }
        }
        private void Status(string message)
        {
            if (!_disposed)
            {
                try
                {
                    StatusChanged?.Invoke(message);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Marks the instance disposed, orphans every pending response by advancing the epoch, and
        /// drops all event handlers.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _callbackEpoch++;
            _busy = false;
            StatusChanged = null;
            OutcomeChanged = null;
            StateChanged = null;
        }
        private MarketplaceAccountActor Actor()
        {
            return MarketplaceAccountWire.ActorFor(_scope);
        }
        /// <summary>
        /// The intent must belong to this scope's identity; the ticket is then checked against the
        /// stored begin request, payload digest and amount.
        /// </summary>
        private void Validate(
            MarketplaceAccountIntent intent,
            MarketplaceAccountTransfer ticket)
        {
            if (!intent.Scope.MatchesIdentity(_scope))
            {
                throw new InvalidDataException();
            }
            MarketplaceAccountWire.ValidateTicket(
                intent.Scope,
                MarketplaceAccountWire.ReadBegin(intent.BeginJson),
                ticket,
                intent.PayloadDigest,
                intent.Amount);
        }
        /// <summary>
        /// The triple stored in the ledger and compared later in Reconcile, RunBound and
        /// CompleteProof.
        /// </summary>
        private static MarketplaceAccountBinding Binding(MarketplaceAccountTransfer ticket)
        {
            return new MarketplaceAccountBinding(
                ticket.Id,
                ticket.DescriptorHash,
                ticket.Sequence);
        }
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens.
        /// </summary>
        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// The intent's before-state is passed with the delta, so the save update is tied to the
        /// snapshot the trade was prepared against.
        /// </summary>
        private static void Delta(MarketplaceAccountIntent intent, int delta)
        {
            CharacterSave.ApplyMarketplaceDelta(
                Player.m_localPlayer,
                intent.Before.Epoch,
                intent.Before.Balance,
                intent.Before.Revision,
                delta);
        }
        /// <summary>
        /// Seller coin claims have no item, so their digest is built from listing id, claim id,
        /// coins and listing revision; other claims digest the item JSON, whose absence throws.
        /// </summary>
        private static string ClaimPayload(MarketplaceAccountClaim claim)
        {
            return claim.Summary.Kind == MarketplaceTradeClaimKind.SellerCoins
                ? MarketplaceAccountWire.CoinsDigest(
                    claim.Summary.ListingId,
                    claim.Summary.Id,
                    claim.Summary.Coins,
                    claim.Summary.ListingRevision)
                : MarketplaceAccountCanonical.ItemDigest(
                    claim.ItemJson ?? throw new InvalidDataException());
        }
        /// <summary>
        /// Every summary field must match the owned copy, seller coin claims must carry no item
        /// JSON, and other claims must carry one that reconstructs.
        /// </summary>
        private static void ValidateClaim(
            MarketplaceAccountOwnedClaim owned,
            MarketplaceAccountClaim claim)
        {
            MarketplaceAccountOwnedClaim actual = claim.Summary;
            if (actual.Id != owned.Id || actual.ListingId != owned.ListingId ||
                actual.Revision != owned.Revision ||
                actual.ListingRevision != owned.ListingRevision ||
                actual.Kind != owned.Kind || actual.Coins != owned.Coins ||
                actual.CollectorTicketId != owned.CollectorTicketId ||
                (actual.Kind == MarketplaceTradeClaimKind.SellerCoins &&
                    claim.ItemJson != null) ||
                (actual.Kind != MarketplaceTradeClaimKind.SellerCoins &&
                    claim.ItemJson == null))
            {
                throw new InvalidDataException();
            }
            if (claim.ItemJson != null)
            {
                MarketplaceItems.Reconstruct(MarketplaceItemsCodec.Read(claim.ItemJson));
            }
        }
        /// <summary>
        /// Searches the inventory for the recorded sale item on recovery. Exactly one unequipped
        /// stack must export to the payload digest; a second match returns false.
        /// </summary>
        private static bool FindSale(MarketplaceAccountIntent intent, out ItemDrop.ItemData selected)
        {
            selected = null;
            foreach (ItemDrop.ItemData item in
                     ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems())
            {
                if (item.m_equipped || item.m_stack < 1 ||
                    !MarketplaceItems.TryExport(item, out MarketplaceItemsItem picture, out _) ||
                    picture == null ||
                    MarketplaceAccountCanonical.ItemDigest(MarketplaceItemsCodec.Write(picture)) !=
                        intent.PayloadDigest)
                {
                    continue;
                }
                if (selected != null)
                {
                    selected = null;
                    return false;
                }
                selected = item;
            }
            return selected != null;
        }
        /// <summary>
        /// Snapshot of an inventory used to verify a mutation. Copies are keyed by the live item
        /// objects, so identity rather than value decides which items persisted.
        /// </summary>
        private sealed class InventoryFrame
        {
            private readonly string _coins;
            private readonly Dictionary<ItemDrop.ItemData, ItemDrop.ItemData> _items =
                new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>();
            internal InventoryFrame(Inventory inventory)
            {
                // Inventories with more than 512 items are refused by throwing rather than
                // snapshotted.
                if (inventory.GetAllItems().Count > 512)
                {
                    throw new InvalidDataException();
                }
                // The coin display name comes from the coin prefab and is used by SameNonCoins to
                // skip coin stacks.
                _coins = PovAdapter.Item("Coins")
                    .GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    _items.Add(item, Copy(item));
                }
            }
            internal bool Unchanged(Inventory inventory)
            {
                return Same(inventory, null, null, false);
            }
            internal bool Removed(Inventory inventory, ItemDrop.ItemData item)
            {
                return Same(inventory, item, null, false);
            }
            internal bool Added(Inventory inventory, ItemDrop.ItemData item)
            {
                return Same(inventory, null, item, false);
            }
            internal bool SameNonCoins(Inventory inventory)
            {
                return Same(inventory, null, null, true);
            }
            /// <summary>
            /// Walks the current inventory. The removed object must be absent; each snapshotted
            /// item must keep its transfer properties, equipped flag and grid position; an unknown
            /// item is allowed only when added is given, unequipped and matching.
            /// </summary>
            private bool Same(
                Inventory inventory,
                ItemDrop.ItemData removed,
                ItemDrop.ItemData added,
                bool coins)
            {
                int unmatchedCurrent = 0;
                int matched = 0;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (ReferenceEquals(item, removed))
                    {
                        return false;
                    }
                    if (coins && item.m_shared.m_name == _coins)
                    {
                        continue;
                    }
                    if (_items.TryGetValue(item, out ItemDrop.ItemData before))
                    {
                        if (!MarketplaceItems.SameTransferProperties(item, before) ||
                            item.m_equipped != before.m_equipped ||
                            item.m_gridPos.x != before.m_gridPos.x ||
                            item.m_gridPos.y != before.m_gridPos.y)
                        {
                            return false;
                        }
                        matched++;
                    }
                    else if (added == null || item.m_equipped ||
                             !MarketplaceItems.SameTransferProperties(item, added))
                    {
                        return false;
                    }
                    else
                    {
                        unmatchedCurrent++;
                    }
                }
                // Counts snapshot entries that should still be present, excluding the removed item
                // and, when coins is set, coin stacks. Example: ten snapshotted items with one
                // removed need nine matches and, for an add, exactly one new item.
                int comparisons = _items.Count(
                    delegate(KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData> pair)
                    {
                        return !ReferenceEquals(pair.Key, removed) &&
                            (!coins || pair.Value.m_shared.m_name != _coins);
                    });
                return matched == comparisons && unmatchedCurrent == (added == null ? 0 : 1);
            }
        }
        /// <summary>
        /// Scans row by row, column by column for the first empty allowed cell; grids with a side
        /// outside 1 to 512 or more than 512 cells are rejected.
        /// </summary>
        private static bool TryDeliveryCell(
            Player owner, Inventory inventory, out Vector2i cell)
        {
            cell = default(Vector2i);
            int width = inventory.GetWidth();
            int height = inventory.GetHeight();
            if (width < 1 || height < 1 || width > 512 || height > 512 ||
                (long)width * (long)height > 512L)
            {
                return false;
            }
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    Vector2i candidate = new Vector2i(column, row);
                    if (DeliveryCellAllowed(owner, inventory, candidate) &&
                        inventory.GetItemAt(column, row) == null)
                    {
                        cell = candidate;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The owner must be the local player and the inventory its own, and equipment support must
        /// be present; the cell must lie within BackpackRows rows and IsCellPosition must report
        /// false for it.
        /// </summary>
        private static bool DeliveryCellAllowed(
            Player owner, Inventory inventory, Vector2i cell)
        {
            if (!ReferenceEquals(owner, Player.m_localPlayer) ||
                !ReferenceEquals(inventory, ((Humanoid)owner).GetInventory()) ||
                !Valheiman.Api.Pov.Has("equipment"))
            {
                return false;
            }
            int occupiedRows = Valheiman.Api.Equipment.BackpackRows(owner);
            return occupiedRows > 0 && occupiedRows <= inventory.GetHeight() &&
                cell.x >= 0 && cell.x < inventory.GetWidth() &&
                cell.y >= 0 && cell.y < occupiedRows &&
                !Valheiman.Api.Equipment.IsCellPosition(owner, cell);
        }
        /// <summary>
        /// The copy receives its own custom-data dictionary with ordinal keys, so it does not share
        /// that dictionary instance with the live item.
        /// </summary>
        private static ItemDrop.ItemData Copy(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_customData = new Dictionary<string, string>(
                item.m_customData,
                StringComparer.Ordinal);
            return copy;
        }
    }
}
