/*
 * Moves items and coins between the local player's inventory and the marketplace service. Each
 * trade is a numbered ledger intent. The intent is begun locally, authorized by the service where
 * needed, applied to native state through MarketplaceLedger.Apply, and then reported back to the
 * service as a follow-up that is acknowledged. Each public entry point claims the single busy slot
 * with Start and reads the service's owned state through Fetch. It then chains transport callbacks
 * through Guard, so any exception ends the operation with a reconciliation message. Service
 * sequence numbers and derived identifiers let Reconcile resume, release or complete an
 * interrupted intent after a restart. An epoch counter and a scope check drop callbacks that
 * arrive after Dispose or after the transport's scope changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime
{
    // Plugin-owned mediation between native item/coin custody and the exact
    // service-owned trade state it has authenticated and reconstructed.
    internal sealed class MarketplaceTrading : IDisposable
    {
        /// <summary>
        /// Raised with each user-facing message from Status. Exceptions from subscribers are
        /// swallowed, and nothing is raised after Dispose.
        /// </summary>
        internal event Action<string> StatusChanged;

        /// <summary>
        /// Raised with every owned state that passes Fetch's generation check, before the
        /// continuation runs. Exceptions from subscribers are swallowed.
        /// </summary>
        internal event Action<MarketplaceOwnedState> StateChanged;

        private readonly IMarketplaceTradingTransport _transport;
        /// <summary>
        /// Caller-supplied predicate that CanNative also requires; any exception it throws makes
        /// CanNative false.
        /// </summary>
        private readonly Func<bool> _operationCurrent;
        /// <summary>
        /// Scope captured at construction. Current compares it against the transport's live scope,
        /// so a later scope change makes this instance stale and its callbacks are ignored.
        /// </summary>
        private readonly MarketplaceLedgerScope _scope;
        /// <summary>
        /// Set by Start and cleared by End or Dispose. While it is set, every public entry point
        /// returns at once, so only one trade flow runs at a time.
        /// </summary>
        private bool _busy;
        private bool _disposed;
        /// <summary>
        /// Copied by Fetch and Send when a request is made and compared when the reply arrives.
        /// Dispose increments it, so replies to requests made before Dispose are dropped.
        /// </summary>
        private long _epoch;

        internal bool Busy { get { return _busy; } }

        /// <summary>
        /// Wraps Current so callers get false instead of an exception when the transport or scope
        /// cannot be read.
        /// </summary>
        internal bool ScopeCurrent
        {
            get
            {
                try { return Current(); } catch { return false; }
            }
        }

        internal MarketplaceTrading(
            IMarketplaceTradingTransport transport,
            Func<bool> operationCurrent)
        {
            _transport = transport ?? throw new ArgumentNullException("transport");
            _operationCurrent = operationCurrent ??
                throw new ArgumentNullException("operationCurrent");
            // The scope is taken once from the transport; later transport scope changes are
            // detected by Current rather than adopted.
            _scope = transport.Scope;
        }

        /// <summary>
        /// Lists an inventory item for sale. Validation and a snapshot copy happen first, then
        /// Fetch supplies the service sequence. Before any item leaves the inventory, a ledger
        /// intent is begun and the service is asked to prepare the listing; Deposit runs only after
        /// that succeeds.
        /// </summary>
        internal void Sell(ItemDrop.ItemData source, int price)
        {
            if (!Start(true))
            {
                return;
            }

            Guard(delegate
            {
                // Prices outside 1 to 100000000 are rejected, as are equipped items, empty stacks,
                // items no longer present in the local inventory, and items that fail export. Any
                // of these throws, and Guard turns the throw into the reconciliation message.
                if (price < 1 || price > 100000000 ||
                    source == null || source.m_equipped || source.m_stack < 1 ||
                    !((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems()
                        .Any(delegate (ItemDrop.ItemData candidate)
                        {
                            return candidate == source;
                        }) ||
                    !MarketplaceItems.TryExport(
                        source, out MarketplaceItemsItem item, out string reason) ||
                    item == null)
                {
                    throw new InvalidOperationException();
                }

                // Checked again inside the Fetch continuation, because the item or its required
                // minimum may change while the state request is outstanding.
                MarketplaceItems.RequireMinimumPrice(item, price);
                string itemJson = MarketplaceItemsCodec.Write(item);
                // The copy has its own custom-data dictionary, so it records the item's properties
                // as they were at selection. Deposit later compares the live item against this
                // copy.
                ItemDrop.ItemData selected = MarketplaceTrading.Copy(source);
                MarketplaceItems.RequireFreshSaleSource(source, selected);
                Fetch(delegate (MarketplaceOwnedState state)
                {
                    if (!NewLaneReady())
                    {
                        return;
                    }

                    // The source is re-checked against the snapshot after the round trip, because
                    // the player may have altered or moved the item in the meantime.
                    MarketplaceItems.RequireFreshSaleSource(source, selected);
                    MarketplaceItems.RequireMinimumPrice(item, price);
                    // The service's prepare step takes LastSequence + 1 and the native deposit
                    // takes LastSequence + 2. For example, with LastSequence 10, PrepareListing is
                    // sent as 11 and the intent is 12.
                    long operationSequence = state.LastSequence + 2;
                    var operationId = MarketplaceTrading.NewId();
                    // The listing id is derived from the prepare sequence and the authorization
                    // id, so the client can predict the id the service must return. The arguments
                    // set revision 1, no claim id, a zero coin amount, the item JSON hash as
                    // payload digest, the current native snapshot, and the price.
                    MarketplaceLedgerIntent intent = new MarketplaceLedgerIntent(
                        _scope,
                        operationId,
                        operationSequence,
                        MarketplaceNativeEffect.DepositItem,
                        ListingId(operationSequence - 1, AuthorizationId(operationId)),
                        1,
                        "",
                        0,
                        MarketplaceItemsCodec.Hash(itemJson),
                        MarketplaceLedger.Capture(Player.m_localPlayer),
                        price);
                    // The intent and item JSON are recorded before the service is contacted. This
                    // lets Reconcile find the prepared intent if the session ends mid-flow.
                    MarketplaceLedger.Begin(Player.m_localPlayer, intent, itemJson);
                    // Deposit receives both the live source and the earlier copy. It removes the
                    // item only if the two still agree and the item still hashes to the intent's
                    // digest.
                    Authorize(
                        intent,
                        itemJson,
                        delegate ()
                        {
                            Deposit(intent, source, selected);
                        });
                });
            });
        }

        /// <summary>
        /// Buys an active listing. The listing is fetched and its item JSON reconstructed; then a
        /// DebitCoins intent is begun and the service is asked to reserve the listing. After the
        /// reservation succeeds, ReadPurchase re-reads the listing and Debit takes the coins.
        /// </summary>
        internal void Buy(string listingId)
        {
            if (!Start(true))
            {
                return;
            }

            Fetch(delegate (MarketplaceOwnedState state)
            {
                if (!NewLaneReady())
                {
                    return;
                }

                // Listing ids that fail the codec's id format check throw InvalidDataException;
                // Guard inside Fetch reports it.
                if (!MarketplaceLedgerCodec.Id(listingId))
                {
                    throw new InvalidDataException();
                }

                _transport.GetListing(
                    listingId,
                    delegate (MarketplaceTradeListing listing)
                    {
                        Guard(delegate
                        {
                            // The fetched listing must be the one requested, Active, and priced
                            // within 1 to 100000000. CanNative is re-checked because the transport
                            // call was asynchronous.
                            if (!CanNative() || listing.Id != listingId ||
                                listing.State != MarketplaceTradeState.Active ||
                                listing.Price < 1 ||
                                listing.Price > 100000000)
                            {
                                throw new InvalidOperationException();
                            }

                            // Reading and reconstructing the item here fails early, before any
                            // intent exists, if the listed item cannot be rebuilt locally.
                            MarketplaceItemsItem expected =
                                MarketplaceItemsCodec.Read(listing.ItemJson);
                            MarketplaceItems.RequireMinimumPrice(expected, listing.Price);
                            MarketplaceItems.Reconstruct(expected);
                            // ExpectedRevision is the listing's revision plus one: the revision
                            // the Reserve step should produce. For example, a listing at revision
                            // 4 is reserved from 4, and the service must answer with revision 5.
                            // Amount is the full price.
                            MarketplaceLedgerIntent intent = new MarketplaceLedgerIntent(
                                _scope,
                                MarketplaceTrading.NewId(),
                                state.LastSequence + 2,
                                MarketplaceNativeEffect.DebitCoins,
                                listing.Id,
                                listing.Revision + 1,
                                "",
                                listing.Price,
                                MarketplaceItemsCodec.Hash(listing.ItemJson),
                                MarketplaceLedger.Capture(Player.m_localPlayer),
                                0);
                            // The bank balance pays first and carried coins cover the rest. With
                            // price 300 and balance 120, carriedNeed is 180; with balance 500, it
                            // is 0. The same split is recomputed in Debit.
                            int carriedNeed = intent.Amount - Math.Min(
                                intent.Before.Balance, intent.Amount);
                            if (CoinInventory.Count(Player.m_localPlayer) < carriedNeed)
                            {
                                throw new InvalidOperationException();
                            }

                            // A purchase records no item JSON; the item is identified by the
                            // listing's item hash stored as the payload digest.
                            MarketplaceLedger.Begin(
                                Player.m_localPlayer, intent, null);
                            Authorize(
                                intent,
                                null,
                                delegate () { ReadPurchase(intent); });
                        });
                    },
                    Failed);
            });
        }

        /// <summary>
        /// Cancels one of the player's active listings with a single service command; no native
        /// item moves here. The expected result leaves a seller-return claim to be collected
        /// through Collect.
        /// </summary>
        internal void Cancel(string listingId)
        {
            if (!Start(true))
            {
                return;
            }

            Fetch(delegate (MarketplaceOwnedState state)
            {
                if (!NewLaneReady())
                {
                    return;
                }

                // SingleOrDefault throws if more than one active listing shares the id; Guard in
                // Fetch reports that as a reconciliation case.
                MarketplaceOwnedListing listing = state.Listings.SingleOrDefault(
                    delegate (MarketplaceOwnedListing value)
                    {
                        return value.Id == listingId &&
                            value.State == MarketplaceTradeState.Active;
                    });
                if (listing == null)
                {
                    throw new InvalidOperationException();
                }
                // Cancel uses LastSequence + 1 and the listing's current revision directly, since
                // it has no separate authorization step.
                MarketplaceTradeCommand command = new MarketplaceTradeCommand(
                    MarketplaceTradeKind.CancelListing,
                    MarketplaceTrading.NewId(),
                    state.LastSequence + 1,
                    listing.Id,
                    listing.Revision,
                    null,
                    0,
                    null,
                    null);
                Send(
                    command,
                    delegate (MarketplaceTradeResult result)
                    {
                        // Success requires the code return_required, the same listing, the
                        // revision advanced by exactly one, and a claim id equal to the first 32
                        // characters of the hash of the listing id plus ":SellerReturn".
                        if (!result.Success || result.Code != "return_required" ||
                            result.ListingId != listing.Id ||
                            result.Revision != listing.Revision + 1 ||
                            result.ClaimId !=
                            MarketplaceLedgerCodec.Hash(
                                listing.Id + ":SellerReturn").Substring(0, 32))
                        {
                            End(L.Text("The listing could not be cancelled. " +
                                "Refresh its current state."));
                            return;
                        }
                        End(L.Text("Listing cancelled. " +
                            "Collect its item from Deliveries."));
                    });
            });
        }

        /// <summary>
        /// Collects a claim listed in the owned state, either seller coins or an item. The claim is
        /// fetched and validated against the owned record, a ledger intent is begun, and Deliver
        /// applies it. No authorization step is needed.
        /// </summary>
        internal void Collect(string claimId)
        {
            if (!Start(true))
            {
                return;
            }

            Fetch(delegate (MarketplaceOwnedState state)
            {
                if (!NewLaneReady())
                {
                    return;
                }

                // The claim must appear in the owned state just fetched; the separately fetched
                // claim is then compared field by field in ValidateClaim.
                MarketplaceOwnedClaim owned = state.Claims.SingleOrDefault(
                    delegate (MarketplaceOwnedClaim value)
                    {
                        return value.Id == claimId;
                    });
                if (owned == null)
                {
                    throw new InvalidOperationException();
                }
                _transport.GetClaim(
                    claimId,
                    delegate (MarketplaceTradeClaim claim)
                    {
                        Guard(delegate
                        {
                            ValidateClaim(owned, claim);
                            // Seller-coin claims credit the balance; every other claim kind
                            // delivers an item stack.
                            MarketplaceNativeEffect effect =
                                claim.Kind == MarketplaceTradeClaimKind.SellerCoins ?
                                MarketplaceNativeEffect.CreditSellerCoins :
                                MarketplaceNativeEffect.DeliverItem;
                            string expectedDigest =
                                MarketplaceTrading.ClaimPayload(claim);
                            // Sequence is LastSequence + 1. The expected revision, claim id, coin
                            // amount and payload digest are copied from the claim, so
                            // ResumePrepared and Deliver can verify the same claim later.
                            MarketplaceLedgerIntent intent = new MarketplaceLedgerIntent(
                                _scope,
                                MarketplaceTrading.NewId(),
                                state.LastSequence + 1,
                                effect,
                                claim.ListingId,
                                claim.Revision,
                                claim.Id,
                                claim.Coins,
                                expectedDigest,
                                MarketplaceLedger.Capture(Player.m_localPlayer),
                                0);
                            MarketplaceLedger.Begin(
                                Player.m_localPlayer, intent, null);
                            Deliver(intent, claim);
                        });
                    },
                    Failed);
            });
        }

        /// <summary>
        /// Finishes or reports whatever the local ledger holds. Start is called with native set to
        /// false, so this can run even when native trading is unavailable. A prepared intent found
        /// under those conditions is routed to ReleasePrepared.
        /// </summary>
        internal void Reconcile()
        {
            if (!Start(false))
            {
                return;
            }

            Fetch(delegate (MarketplaceOwnedState state)
            {
                // The ledger's phase decides the path: a committed native change with its proof is
                // completed with the service, and a prepared intent is resumed. Any other phase
                // only produces a status message.
                MarketplaceLedgerPhase phase = MarketplaceLedger.Reconcile(
                    Player.m_localPlayer,
                    _scope,
                    out MarketplaceLedgerIntent pending,
                    out MarketplaceNativeProof proof);
                if (phase == MarketplaceLedgerPhase.NativeCommitted &&
                    proof != null)
                {
                    CompleteProof(proof, state);
                    return;
                }
                if (phase == MarketplaceLedgerPhase.Prepared && pending != null)
                {
                    ResumePrepared(pending, state);
                    return;
                }
                // None and Acknowledged mean nothing is pending, and AwaitingDurable means the
                // character save is still outstanding. Every other phase gets the reconciliation
                // message.
                End((phase == MarketplaceLedgerPhase.None ||
                        phase == MarketplaceLedgerPhase.Acknowledged) ?
                    L.Text("Marketplace is up to date.") :
                    phase == MarketplaceLedgerPhase.AwaitingDurable ?
                    L.Text("Waiting for the marketplace character save.") :
                    L.Text("This trade needs reconciliation. " +
                        "Your current items and other gameplay remain available."));
            });
        }

        /// <summary>
        /// Continues an intent that was begun but never applied natively. It compares the service's
        /// last sequence and operation with the intent to tell whether the authorization was never
        /// sent, refused, or granted, and then re-authorizes, abandons, or applies. When the native
        /// snapshot no longer matches, the intent is released instead.
        /// </summary>
        private void ResumePrepared(
            MarketplaceLedgerIntent intent,
            MarketplaceOwnedState state)
        {
            // A native state that changed since Capture means the recorded Before snapshot is
            // stale, so the effect must not be applied; it is released instead.
            if (!CanNative() || !MarketplaceLedger.Capture(Player.m_localPlayer)
                .Matches(intent.Before))
            {
                ReleasePrepared(intent, state);
                return;
            }
            // Deliveries have no authorization step, so the service must still sit exactly one
            // sequence before the intent.
            if (intent.Effect == MarketplaceNativeEffect.DeliverItem ||
                intent.Effect == MarketplaceNativeEffect.CreditSellerCoins)
            {
                if (state.LastSequence != intent.Sequence - 1)
                {
                    throw new InvalidDataException();
                }
                MarketplaceOwnedClaim owned = state.Claims.SingleOrDefault(
                    delegate (MarketplaceOwnedClaim value)
                    {
                        return value.Id == intent.ClaimId;
                    });
                if (owned == null)
                {
                    throw new InvalidDataException();
                }
                // The claim is re-read and must still carry the intent's revision and payload
                // digest before delivery is attempted again.
                _transport.GetClaim(
                    intent.ClaimId,
                    delegate (MarketplaceTradeClaim claim)
                    {
                        Guard(delegate
                        {
                            ValidateClaim(owned, claim);
                            if (claim.Revision != intent.ExpectedRevision ||
                                MarketplaceTrading.ClaimPayload(claim) !=
                                    intent.PayloadDigest)
                            {
                                throw new InvalidDataException();
                            }
                            Deliver(intent, claim);
                        });
                    },
                    Failed);
                return;
            }
            // For sales and purchases the service step is at intent.Sequence - 1. For example, an
            // intent at 12 has its authorization at 11.
            long listingTransition = intent.Sequence - 1;
            // When the service recorded this intent's authorization and refused it, the local
            // intent is dropped. A granted authorization falls through to the checks below.
            if (state.LastSequence == listingTransition &&
                state.LastOperationId == AuthorizationId(intent.OperationId))
            {
                if (state.LastResult != null && state.LastResult.Success == false)
                {
                    MarketplaceLedger.AbandonPrepared(Player.m_localPlayer, intent);
                    End(L.Text("The trade preparation was refused. " +
                        "No native item or coin movement was repeated."));
                    return;
                }
            }
            // The service is still before the authorization, so the same authorization command is
            // built from the intent and sent. A sale uses the item JSON saved by Begin, and
            // TryFindSaleItem must find exactly one matching inventory item.
            if (state.LastSequence == listingTransition - 1)
            {
                string preparedItem =
                    intent.Effect == MarketplaceNativeEffect.DepositItem ?
                    MarketplaceLedger.PreparedItem(
                        Player.m_localPlayer, intent) : null;
                ItemDrop.ItemData selected = null;
                if (intent.Effect == MarketplaceNativeEffect.DepositItem &&
                    !MarketplaceTrading.TryFindSaleItem(intent, out selected))
                {
                    ReleasePrepared(intent, state);
                    return;
                }
                // Deposit receives a fresh copy of the found item as its original, because the
                // snapshot from the first attempt is not stored.
                Authorize(
                    intent,
                    preparedItem,
                    delegate ()
                    {
                        if (intent.Effect ==
                            MarketplaceNativeEffect.DepositItem)
                        {
                            Deposit(
                                intent,
                                selected,
                                MarketplaceTrading.Copy(selected));
                            return;
                        }
                        ReadPurchase(intent);
                    });
                return;
            }
            // Any state other than this intent's successful authorization at the transition
            // sequence, with the same listing, revision and code, cannot be resumed and throws.
            if (state.LastSequence != listingTransition ||
                state.LastOperationId != AuthorizationId(intent.OperationId) ||
                state.LastResult == null || !state.LastResult.Success ||
                state.LastResult.ListingId != intent.ListingId ||
                state.LastResult.Revision != intent.ExpectedRevision ||
                state.LastResult.Code !=
                    (intent.Effect == MarketplaceNativeEffect.DepositItem ?
                    "deposit_required" : "payment_required"))
            {
                throw new InvalidDataException();
            }

            // A sale is expected among the player's listings in the Pending state at the intent's
            // price. A purchase is expected among reservations in the Reserved state at the
            // intent's amount.
            MarketplaceOwnedListing recorded = intent.Effect ==
                MarketplaceNativeEffect.DepositItem ?
                state.Listings.SingleOrDefault(
                    delegate (MarketplaceOwnedListing x)
                    {
                        return x.Id == intent.ListingId;
                    }) :
                state.Reservations.SingleOrDefault(
                    delegate (MarketplaceOwnedListing x)
                    {
                        return x.Id == intent.ListingId;
                    });
            if (recorded == null || recorded.Revision != intent.ExpectedRevision ||
                recorded.Price != (intent.Effect ==
                    MarketplaceNativeEffect.DepositItem ?
                    intent.Price : intent.Amount) ||
                recorded.State != (intent.Effect ==
                    MarketplaceNativeEffect.DepositItem ?
                    MarketplaceTradeState.Pending :
                    MarketplaceTradeState.Reserved))
            {
                throw new InvalidDataException();
            }
            // The listing is fetched once more so its item hash can be checked against the intent
            // before native state changes.
            _transport.GetListing(
                intent.ListingId,
                delegate (MarketplaceTradeListing listing)
                {
                    Guard(delegate
                    {
                        if (listing.Id != intent.ListingId ||
                            listing.Revision != intent.ExpectedRevision ||
                            MarketplaceItemsCodec.Hash(listing.ItemJson) !=
                                intent.PayloadDigest)
                        {
                            throw new InvalidDataException();
                        }
                        if (intent.Effect ==
                            MarketplaceNativeEffect.DepositItem)
                        {
                            // The item to deposit is located again by digest. If none or more than
                            // one matches, the prepared intent is released rather than guessing.
                            if (!MarketplaceTrading.TryFindSaleItem(
                                    intent, out ItemDrop.ItemData selected))
                            {
                                ReleasePrepared(intent, state);
                                return;
                            }
                            Deposit(
                                intent,
                                selected,
                                MarketplaceTrading.Copy(selected));
                        }
                        else
                        {
                            Debit(intent, listing.ItemJson);
                        }
                    });
                },
                Failed);
        }

        /// <summary>
        /// Sends the service step that must precede a native effect: PrepareListing for a deposit,
        /// Reserve for a purchase. It runs apply only when the answer matches the intent. A refusal
        /// abandons the local intent, since nothing native moved.
        /// </summary>
        private void Authorize(
            MarketplaceLedgerIntent intent,
            string itemJson,
            Action apply)
        {
            // When native trading is unavailable the intent is released through ReleasePrepared,
            // which itself sends the authorization first if the service has not seen it.
            if (!CanNative())
            {
                Fetch(delegate (MarketplaceOwnedState state)
                {
                    ReleasePrepared(intent, state);
                });
                return;
            }
            // Both commands use the authorization id and intent.Sequence - 1. Reserve names the
            // listing at ExpectedRevision - 1, its revision before reservation; PrepareListing has
            // no listing yet and carries the item JSON and price.
            MarketplaceTradeCommand command =
                intent.Effect == MarketplaceNativeEffect.DepositItem ?
                new MarketplaceTradeCommand(
                    MarketplaceTradeKind.PrepareListing,
                    AuthorizationId(intent.OperationId),
                    intent.Sequence - 1,
                    null,
                    0,
                    itemJson,
                    intent.Price,
                    null,
                    null) :
                new MarketplaceTradeCommand(
                    MarketplaceTradeKind.Reserve,
                    AuthorizationId(intent.OperationId),
                    intent.Sequence - 1,
                    intent.ListingId,
                    intent.ExpectedRevision - 1,
                    null,
                    0,
                    null,
                    null);
            Send(
                command,
                delegate (MarketplaceTradeResult result)
                {
                    if (!result.Success)
                    {
                        MarketplaceLedger.AbandonPrepared(Player.m_localPlayer, intent);
                        End(L.Text("The trade could not be prepared. " +
                            "No native item or coin movement was made."));
                        return;
                    }
                    // A success with an unexpected code, listing or revision throws, leaving the
                    // intent prepared for Reconcile.
                    if (result.Code !=
                            (intent.Effect ==
                                MarketplaceNativeEffect.DepositItem ?
                                "deposit_required" : "payment_required") ||
                        result.ListingId != intent.ListingId ||
                        result.Revision != intent.ExpectedRevision)
                    {
                        throw new InvalidDataException();
                    }
                    // CanNative is checked again because the reply arrives asynchronously and
                    // native readiness may have changed.
                    if (!CanNative())
                    {
                        Fetch(delegate (MarketplaceOwnedState state)
                        {
                            ReleasePrepared(intent, state);
                        });
                        return;
                    }
                    apply();
                });
        }

        /// <summary>
        /// Removes the selected item from the inventory as the native half of a sale. The removal
        /// runs inside Apply, and the validator requires that only this item vanished and every
        /// other item kept its identity, properties, equipped flag and grid position.
        /// </summary>
        private void Deposit(
            MarketplaceLedgerIntent intent,
            ItemDrop.ItemData selected,
            ItemDrop.ItemData original)
        {
            if (!CanNative() || !MarketplaceLedger.Capture(Player.m_localPlayer)
                .Matches(intent.Before))
            {
                Fetch(delegate (MarketplaceOwnedState state)
                {
                    ReleasePrepared(intent, state);
                });
                return;
            }
            Inventory inventory =
                ((Humanoid)Player.m_localPlayer).GetInventory();
            InventoryFrame frame = null;
            // Before Apply, the item must still match the copy and still hash to the intent's
            // digest; a mismatch throws instead of removing a changed item.
            if (!MarketplaceItems.SameTransferProperties(selected, original) ||
                !MarketplaceItems.TryExport(
                    selected, out MarketplaceItemsItem expectedSelected,
                    out string selectedReason) || expectedSelected == null ||
                MarketplaceItemsCodec.Hash(
                    MarketplaceItemsCodec.Write(expectedSelected)) !=
                    intent.PayloadDigest || selected.m_stack < 1)
            {
                throw new InvalidDataException();
            }
            // The mutation repeats these checks at the moment of removal, then calls Delta with 0
            // so the ledger records the change without moving any balance.
            Apply(
                intent,
                delegate
                {
                    // The frame is taken before RemoveItem, so the validator can compare the
                    // inventory after removal against the inventory before it.
                    frame = new InventoryFrame(inventory);
                    if (!inventory.GetAllItems()
                            .Any(delegate (ItemDrop.ItemData value)
                            {
                                return value == selected;
                            }) ||
                        !MarketplaceItems.SameTransferProperties(selected, original) ||
                        !MarketplaceItems.TryExport(
                            selected,
                            out MarketplaceItemsItem current,
                            out string currentReason) || current == null ||
                        MarketplaceItemsCodec.Hash(
                            MarketplaceItemsCodec.Write(current)) !=
                            intent.PayloadDigest || !inventory.RemoveItem(selected))
                    {
                        throw new InvalidOperationException();
                    }
                    Delta(intent, 0);
                },
                delegate
                {
                    return frame != null && frame.Removed(inventory, selected);
                });
        }

        /// <summary>
        /// Re-reads the reserved listing after authorization. It must be Reserved at the intent's
        /// revision, price and item hash; only then does Debit take the coins.
        /// </summary>
        private void ReadPurchase(MarketplaceLedgerIntent intent)
        {
            _transport.GetListing(
                intent.ListingId,
                delegate (MarketplaceTradeListing listing)
                {
                    Guard(delegate
                    {
                        if (listing.Id != intent.ListingId ||
                            listing.Revision != intent.ExpectedRevision ||
                            listing.State != MarketplaceTradeState.Reserved ||
                            listing.Price != intent.Amount ||
                            MarketplaceItemsCodec.Hash(listing.ItemJson) !=
                                intent.PayloadDigest)
                        {
                            throw new InvalidDataException();
                        }
                        Debit(intent, listing.ItemJson);
                    });
                },
                Failed);
        }

        /// <summary>
        /// Takes payment for a purchase. The carried part leaves the inventory as coins and the
        /// bank part is applied as a negative balance delta, both inside Apply. The validator
        /// allows no change other than the carried coin count.
        /// </summary>
        private void Debit(MarketplaceLedgerIntent intent, string itemJson)
        {
            if (!CanNative() || !MarketplaceLedger.Capture(Player.m_localPlayer)
                .Matches(intent.Before))
            {
                Fetch(delegate (MarketplaceOwnedState state)
                {
                    ReleasePrepared(intent, state);
                });
                return;
            }
            MarketplaceItems.Reconstruct(
                MarketplaceItemsCodec.Read(itemJson));
            Player owner = Player.m_localPlayer;
            Inventory inventory = ((Humanoid)owner).GetInventory();
            InventoryFrame frame = null;
            // The split is computed from the Before snapshot, as when the intent was begun. For
            // example, with amount 300 and Before.Balance 120, bankAuthorized is 120 and
            // carriedAuthorized is 180.
            int bankAuthorized = Math.Min(
                intent.Before.Balance, intent.Amount);
            int carriedAuthorized = intent.Amount - bankAuthorized;
            int carriedBefore = CoinInventory.Count(owner);
            if (carriedBefore < carriedAuthorized)
            {
                throw new InvalidOperationException();
            }
            // The mutation reconstructs the item again and only then takes coins. A reconstruction
            // failure at this point throws before any coin moves.
            Apply(
                intent,
                delegate
                {
                    // The frame is taken after reconstruction and before TakeCoins, so
                    // SameNonCoins checks every non-coin item against its state just before
                    // payment.
                    MarketplaceItems.Reconstruct(
                        MarketplaceItemsCodec.Read(itemJson));
                    frame = new InventoryFrame(inventory);
                    BankInventory.TakeCoins(owner, carriedAuthorized);
                    Delta(intent, -bankAuthorized);
                },
                delegate
                {
                    // Coins must have dropped by exactly the carried share; with 500 carried and
                    // 180 authorized, exactly 320 must remain.
                    return CoinInventory.Count(owner) ==
                               carriedBefore - carriedAuthorized &&
                           frame != null && frame.SameNonCoins(inventory);
                });
        }

        /// <summary>
        /// Applies a collected claim. Seller coins are added to the balance through Delta with the
        /// inventory required to stay unchanged. An item claim is rebuilt and placed as a whole
        /// stack into an empty backpack cell, and the validator requires exactly that one new item.
        /// </summary>
        private void Deliver(
            MarketplaceLedgerIntent intent,
            MarketplaceTradeClaim claim)
        {
            if (!CanNative() || !MarketplaceLedger.Capture(Player.m_localPlayer)
                .Matches(intent.Before))
            {
                Fetch(delegate (MarketplaceOwnedState state)
                {
                    ReleasePrepared(intent, state);
                });
                return;
            }
            Player owner = Player.m_localPlayer;
            Inventory inventory = ((Humanoid)owner).GetInventory();
            InventoryFrame frame = null;
            // The claim must still be the intent's claim at the same revision and payload digest;
            // ResumePrepared relies on this when it re-enters here.
            if (claim.ListingId != intent.ListingId ||
                claim.Id != intent.ClaimId ||
                claim.Revision != intent.ExpectedRevision ||
                MarketplaceTrading.ClaimPayload(claim) !=
                    intent.PayloadDigest)
            {
                throw new InvalidDataException();
            }
            if (claim.Kind == MarketplaceTradeClaimKind.SellerCoins)
            {
                Apply(
                    intent,
                    delegate
                    {
                        frame = new InventoryFrame(inventory);
                        Delta(intent, claim.Coins);
                    },
                    delegate
                    {
                        return frame != null && frame.Unchanged(inventory);
                    });
                return;
            }
            // The cell is chosen before Apply. A full backpack ends the flow with the message
            // thrown here, and the claim stays with the service.
            ItemDrop.ItemData detached = MarketplaceItems.Reconstruct(
                MarketplaceItemsCodec.Read(claim.ItemJson));
            if (detached.m_stack < 1 ||
                !MarketplaceTrading.TryDeliveryCell(
                    owner, inventory, out Vector2i cell))
            {
                throw new InvalidOperationException(
                    "An empty backpack cell is required to collect this stack.");
            }
            // The expected copy has its own custom-data dictionary, so later changes to the stack
            // placed in the inventory cannot alter the reference it is checked against.
            ItemDrop.ItemData expected = detached.Clone();
            expected.m_customData = new Dictionary<string, string>(
                detached.m_customData, StringComparer.Ordinal);
            Apply(
                intent,
                delegate
                {
                    // The claim JSON is reconstructed again inside the mutation and must give the
                    // same transfer properties as the copy made before Apply.
                    if (!MarketplaceItems.SameTransferProperties(
                            MarketplaceItems.Reconstruct(
                                MarketplaceItemsCodec.Read(claim.ItemJson)),
                            expected))
                    {
                        throw new InvalidDataException();
                    }
                    // The chosen cell is re-checked because the inventory or the presented
                    // backpack rows may have changed since TryDeliveryCell ran.
                    if (!MarketplaceTrading.DeliveryCellAllowed(
                            owner, inventory, cell) ||
                        inventory.GetItemAt(cell.x, cell.y) != null)
                    {
                        throw new InvalidOperationException(
                            "The selected backpack cell is no longer empty.");
                    }
                    // The frame is taken just before AddWholeStack, so Added requires exactly one
                    // new item matching expected and no change to any existing item.
                    frame = new InventoryFrame(inventory);
                    if (!MarketplaceInventoryDelivery.AddWholeStack(
                        inventory, detached, cell))
                    {
                        throw new InvalidOperationException();
                    }
                    ItemDrop.ItemData added =
                        inventory.GetItemAt(cell.x, cell.y);
                    if (added == null || !MarketplaceItems.SameTransferProperties(
                            added, expected))
                    {
                        throw new InvalidDataException();
                    }
                    Delta(intent, 0);
                },
                delegate
                {
                    // A stack merged into an existing item would change that item and fail this
                    // check, so only a fresh stack in a new slot passes.
                    return frame != null && frame.Added(inventory, expected);
                });
        }

        // Uses the first empty cell of the backpack rows presented by the
        // equipment layout; equipment cells are never used for delivery.
        private static bool TryDeliveryCell(
            Player owner, Inventory inventory, out Vector2i cell)
        {
            // Inventories outside 1 to 512 in each dimension, or with more than 512 cells in
            // total, give no cell. For example, 8 by 4 is 32 cells and is scanned; 32 by 32 is
            // 1024 and is refused.
            cell = default(Vector2i);
            int width = inventory.GetWidth();
            int height = inventory.GetHeight();
            if (width < 1 || height < 1 || width > 512 ||
                height > 512 ||
                (long)width * height > 512)
            {
                return false;
            }
            // Rows are scanned top to bottom and left to right, so the first allowed empty cell in
            // that order is returned.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Vector2i candidate = new Vector2i(x, y);
                    if (MarketplaceTrading.DeliveryCellAllowed(
                            owner, inventory, candidate) &&
                        inventory.GetItemAt(x, y) == null)
                    {
                        cell = candidate;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A cell is allowed only for the local player's own inventory, only when the equipment
        /// capability reports present, and only within the number of backpack rows the equipment
        /// layout presents. That row count must be between 1 and the inventory height. Cells
        /// reported as equipment positions are refused.
        /// </summary>
        private static bool DeliveryCellAllowed(
            Player owner, Inventory inventory, Vector2i cell)
        {
            if (owner != Player.m_localPlayer ||
                inventory != ((Humanoid)owner).GetInventory() ||
                !Valheiman.Api.Pov.Has("equipment"))
            {
                return false;
            }
            int presented = Valheiman.Api.Equipment.BackpackRows(owner);
            return presented > 0 && presented <= inventory.GetHeight() &&
                cell.x >= 0 && cell.x < inventory.GetWidth() &&
                cell.y >= 0 && cell.y < presented &&
                !Valheiman.Api.Equipment.IsCellPosition(owner, cell);
        }

        /// <summary>
        /// Adapts one native mutation to MarketplaceLedger.Apply. The validator ignores the two
        /// snapshots the ledger passes and uses the frame checks. The proof callback goes on to
        /// CompleteProof, and the argument-free callback goes on to ReleasePrepared; both first
        /// drop out when this instance is no longer current.
        /// </summary>
        private void Apply(
            MarketplaceLedgerIntent intent,
            Action mutation,
            Func<bool> validate)
        {
            MarketplaceLedger.Apply(
                Player.m_localPlayer,
                intent,
                mutation,
                delegate (MarketplaceNativeSnapshot _, MarketplaceNativeSnapshot __)
                {
                    return validate();
                },
                delegate (MarketplaceNativeProof proof)
                {
                    if (!Current())
                    {
                        return;
                    }
                    Fetch(delegate (MarketplaceOwnedState state)
                    {
                        CompleteProof(proof, state);
                    });
                },
                CanNative,
                delegate
                {
                    if (!Current())
                    {
                        return;
                    }
                    Fetch(delegate (MarketplaceOwnedState state)
                    {
                        ReleasePrepared(intent, state);
                    });
                });
        }

        /// <summary>
        /// Undoes the service side of a sale or purchase that never moved native state. The release
        /// command uses intent.Sequence, the intent's revision and a no-effect hash. Depending on
        /// how far the service got, this replays an earlier release result, sends the authorization
        /// and then the release, or sends the release alone.
        /// </summary>
        private void ReleasePrepared(
            MarketplaceLedgerIntent intent,
            MarketplaceOwnedState state)
        {
            // The hash from the ledger describing the unchanged native state travels in the
            // release command.
            string noEffect = MarketplaceLedger.NoEffectHash(
                Player.m_localPlayer, intent);
            if (intent.Effect == MarketplaceNativeEffect.DeliverItem ||
                intent.Effect == MarketplaceNativeEffect.CreditSellerCoins)
            {
                // Deliveries have no release command; the uncollected claim
                // remains with the service and can be selected again.
                MarketplaceLedger.AbandonPrepared(Player.m_localPlayer, intent);
                End(L.Text("Unused delivery preparation cleared. " +
                    "Its uncollected claim remains with the service."));
                return;
            }
            // Without recovery support the intent stays prepared locally and only a waiting
            // message is shown.
            if (!_transport.RecoveryReady)
            {
                End(L.Text("The unused trade is waiting for its exact service release."));
                return;
            }
            long transition = intent.Sequence - 1;
            string operation = AuthorizationId(intent.OperationId);
            // The release id is the first 32 characters of the hash of the operation id plus
            // ":abandon". It is therefore the same on every retry, which lets the replayed-state
            // branch below recognise it.
            MarketplaceTradeCommand release = new MarketplaceTradeCommand(
                intent.Effect == MarketplaceNativeEffect.DepositItem ?
                    MarketplaceTradeKind.AbandonDeposit :
                    MarketplaceTradeKind.ReleaseReservation,
                MarketplaceLedgerCodec.Hash(
                    intent.OperationId + ":abandon").Substring(0, 32),
                intent.Sequence,
                intent.ListingId,
                intent.ExpectedRevision,
                null,
                0,
                noEffect,
                null);
            // The service already recorded a step at the intent's sequence. It must be this
            // release with the same replay hash, and its stored result is checked as if it had
            // just arrived.
            if (state.LastSequence == intent.Sequence)
            {
                if (state.LastOperationId != release.OperationId ||
                    state.LastPayloadHash !=
                        MarketplaceTradingWire.ReplayHash(release) ||
                    state.LastResult == null)
                {
                    throw new InvalidDataException();
                }
                ReleaseInvariant(intent, release, state.LastResult);
                return;
            }
            // The service never saw the authorization, so it is sent first. The release then has a
            // prepared listing or reservation to undo; a refusal of the authorization means there
            // is nothing to undo.
            if (state.LastSequence == transition - 1)
            {
                MarketplaceTradeCommand request =
                    intent.Effect == MarketplaceNativeEffect.DepositItem ?
                    new MarketplaceTradeCommand(
                        MarketplaceTradeKind.PrepareListing,
                        operation,
                        transition,
                        null,
                        0,
                        MarketplaceLedger.PreparedItem(Player.m_localPlayer, intent) ??
                            throw new InvalidDataException(),
                        intent.Price,
                        null,
                        null) :
                    new MarketplaceTradeCommand(
                        MarketplaceTradeKind.Reserve,
                        operation,
                        transition,
                        intent.ListingId,
                        intent.ExpectedRevision - 1,
                        null,
                        0,
                        null,
                        null);
                Send(
                    request,
                    delegate (MarketplaceTradeResult result)
                    {
                        if (!result.Success)
                        {
                            MarketplaceLedger.AbandonPrepared(Player.m_localPlayer, intent);
                            End(L.Text("Unused trade preparation cleared. " +
                                "No native movement was made."));
                            return;
                        }
                        if (result.ListingId != intent.ListingId ||
                            result.Revision != intent.ExpectedRevision ||
                            result.Code !=
                                (intent.Effect == MarketplaceNativeEffect.DepositItem ?
                                    "deposit_required" : "payment_required"))
                        {
                            throw new InvalidDataException();
                        }
                        Send(
                            release,
                            delegate (MarketplaceTradeResult released)
                            {
                                ReleaseInvariant(intent, release, released);
                            });
                    });
                return;
            }
            // Otherwise the service must sit exactly at the authorization with this intent's
            // operation id; any other position throws.
            if (state.LastSequence != transition ||
                state.LastOperationId != operation || state.LastResult == null)
            {
                throw new InvalidDataException();
            }
            if (!state.LastResult.Success)
            {
                MarketplaceLedger.AbandonPrepared(Player.m_localPlayer, intent);
                End(L.Text("Unused trade preparation cleared. " +
                    "No native movement was made."));
                return;
            }
            if (state.LastResult.ListingId != intent.ListingId ||
                state.LastResult.Revision != intent.ExpectedRevision ||
                state.LastResult.Code !=
                    (intent.Effect == MarketplaceNativeEffect.DepositItem ?
                        "deposit_required" : "payment_required"))
            {
                throw new InvalidDataException();
            }
            Send(
                release,
                delegate (MarketplaceTradeResult result)
                {
                    ReleaseInvariant(intent, release, result);
                });
        }

        /// <summary>
        /// Accepts a release only if it succeeded with deposit_abandoned or reservation_released,
        /// for the intent's listing, with the revision advanced by one and no claim. Only then is
        /// the local intent abandoned.
        /// </summary>
        private void ReleaseInvariant(
            MarketplaceLedgerIntent intent,
            MarketplaceTradeCommand release,
            MarketplaceTradeResult result)
        {
            if (!result.Success ||
                result.Code !=
                    (intent.Effect == MarketplaceNativeEffect.DepositItem ?
                        "deposit_abandoned" : "reservation_released") ||
                result.ListingId != intent.ListingId ||
                result.Revision != intent.ExpectedRevision + 1 ||
                result.ClaimId != null)
            {
                throw new InvalidDataException();
            }
            MarketplaceLedger.AbandonPrepared(Player.m_localPlayer, intent);
            End(L.Text("Unused trade preparation released. " +
                "No item or coin movement was repeated."));
        }

        /// <summary>
        /// Reports a committed native change to the service using the follow-up command built from
        /// the proof. If the service already recorded that sequence, the stored result is used
        /// after its operation id and replay hash match; otherwise the service must sit exactly one
        /// sequence earlier.
        /// </summary>
        private void CompleteProof(
            MarketplaceNativeProof proof,
            MarketplaceOwnedState state)
        {
            if (!_transport.RecoveryReady)
            {
                End(L.Text("The saved trade is waiting for marketplace service support."));
                return;
            }
            MarketplaceTradeCommand required =
                MarketplaceTradingWire.FollowUp(proof);
            MarketplaceLedgerIntent intent = proof.Intent;
            if (state.LastSequence == intent.Sequence)
            {
                if (state.LastOperationId != intent.OperationId ||
                    state.LastPayloadHash !=
                        MarketplaceTradingWire.ReplayHash(required) ||
                    state.LastResult == null)
                {
                    throw new InvalidDataException();
                }
                Acknowledge(proof, state.LastResult);
                return;
            }
            if (state.LastSequence != intent.Sequence - 1)
            {
                throw new InvalidDataException();
            }
            Send(
                required,
                delegate (MarketplaceTradeResult result)
                {
                    Acknowledge(proof, result);
                });
        }

        /// <summary>
        /// Turns the service result into an acknowledgement that must match the proof before the
        /// ledger confirms it. Null listing and claim ids become empty strings. A refusal leaves
        /// the trade for reconciliation and repeats no native movement.
        /// </summary>
        private void Acknowledge(
            MarketplaceNativeProof proof,
            MarketplaceTradeResult result)
        {
            if (!result.Success)
            {
                End(L.Text("This saved trade needs reconciliation. " +
                    "No native movement will be repeated."));
                return;
            }
            MarketplaceLedgerIntent intent = proof.Intent;
            MarketplaceServiceAcknowledgement acknowledgement =
                new MarketplaceServiceAcknowledgement(
                    intent.OperationId,
                    intent.Sequence,
                    intent.DescriptorHash,
                    proof.CheckpointHash,
                    result.ListingId ?? "",
                    result.Revision,
                    result.ClaimId ?? "",
                    result.Code);
            if (!acknowledgement.Matches(proof))
            {
                throw new InvalidDataException();
            }
            // After the ledger confirms, the character is refreshed and busy is cleared, provided
            // this instance is still current.
            MarketplaceLedger.ConfirmService(
                Player.m_localPlayer,
                proof,
                acknowledgement,
                delegate
                {
                    if (!Current())
                    {
                        return;
                    }
                    BeyondPlugin.Instance?.Runtime?.Client?.RefreshCharacter();
                    End(L.Text("Trade saved and acknowledged."));
                });
        }

        /// <summary>
        /// Claims the busy slot. It returns false when this instance is not current or is busy, and
        /// for native actions when CanNative is false. Callers return at once on false.
        /// </summary>
        private bool Start(bool native)
        {
            if (!Current() || _busy)
            {
                return false;
            }
            if (native && !CanNative())
            {
                Status(L.Text("Trading is unavailable until compatible item support is ready."));
                return false;
            }
            _busy = true;
            Status(L.Text("Checking marketplace state…"));
            return true;
        }

        /// <summary>
        /// Allows a new sale, purchase, cancel or collect only when the ledger holds no unfinished
        /// intent. Any other phase must first be handled through Reconcile.
        /// </summary>
        private bool NewLaneReady()
        {
            if (!CanNative())
            {
                End(L.Text("Return to Beyond Market to continue."));
                return false;
            }
            MarketplaceLedgerPhase phase = MarketplaceLedger.Reconcile(
                Player.m_localPlayer,
                _scope,
                out _,
                out _);
            if (phase == MarketplaceLedgerPhase.None ||
                phase == MarketplaceLedgerPhase.Acknowledged)
            {
                return true;
            }
            End(L.Text("Reconcile the earlier trade before starting another marketplace action."));
            return false;
        }

        /// <summary>
        /// Requests the owned state and runs next inside Guard. A reply that arrives after Dispose,
        /// after a scope change, or with a different generation from this scope is dropped or
        /// treated as a data error.
        /// </summary>
        private void Fetch(Action<MarketplaceOwnedState> next)
        {
            long epoch = _epoch;
            _transport.GetOwnedState(
                delegate (MarketplaceOwnedState state)
                {
                    Guard(delegate
                    {
                        if (!Current() || epoch != _epoch)
                        {
                            return;
                        }
                        if (state == null ||
                            state.Generation != _scope.Generation)
                        {
                            throw new InvalidDataException();
                        }
                        try { StateChanged?.Invoke(state); }
                        catch { }
                        next(state);
                    });
                },
                Failed);
        }

        /// <summary>
        /// Sends a command and checks that the reply echoes the same request. The echoed request is
        /// serialized and compared with the serialization made at send time, so a reply to a
        /// different command throws instead of reaching next.
        /// </summary>
        private void Send(
            MarketplaceTradeCommand command,
            Action<MarketplaceTradeResult> next)
        {
            long epoch = _epoch;
            string exact = MarketplaceTradingWire.WriteCommand(command);
            _transport.SendCommand(
                command,
                delegate (MarketplaceCommandReply reply)
                {
                    Guard(delegate
                    {
                        if (!Current() || epoch != _epoch)
                        {
                            return;
                        }
                        if (MarketplaceTradingWire.WriteCommand(reply.Request) != exact)
                        {
                            throw new InvalidDataException();
                        }
                        next(reply.Result);
                    });
                },
                Failed);
        }

        /// <summary>
        /// Runs a continuation only while this instance is current. Any exception ends the busy
        /// flow with the reconciliation message instead of propagating into the transport.
        /// </summary>
        private void Guard(Action action)
        {
            if (!Current()) { return; }
            try { action(); }
            catch
            {
                End(L.Text("This trade needs reconciliation. " +
                    "Your current items and other gameplay remain available."));
            }
        }

        /// <summary>
        /// Current means not disposed, the transport reports current, and the transport's scope
        /// still matches the scope captured at construction.
        /// </summary>
        private bool Current()
        {
            return !_disposed && _transport.Current &&
                _scope.Matches(_transport.Scope);
        }

        /// <summary>
        /// Native trading requires Current, financial readiness from the transport, item support
        /// available with its transfer context ready, and the caller's predicate. Any exception
        /// counts as unavailable.
        /// </summary>
        private bool CanNative()
        {
            try
            {
                return Current() && _transport.FinancialReady &&
                    MarketplaceItems.Available &&
                    MarketplaceItems.TransferContextReady &&
                    _operationCurrent();
            }
            catch { return false; }
        }

        /// <summary>
        /// Failure callback for every transport request; after Dispose or a scope change it does
        /// nothing.
        /// </summary>
        private void Failed()
        {
            if (Current())
            {
                End(L.Text("Marketplace connection interrupted. " +
                    "Reconcile the trade before trying again."));
            }
        }

        private void End(string message)
        {
            _busy = false;
            Status(message);
        }

        private void Status(string message)
        {
            if (_disposed) { return; }
            try { StatusChanged?.Invoke(message); }
            catch { }
        }

        /// <summary>
        /// Marks the instance disposed and bumps the epoch, so outstanding replies are ignored. It
        /// also releases the busy slot and detaches both event handlers.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _epoch++;
            _busy = false;
            StatusChanged = null;
            StateChanged = null;
        }

        /// <summary>
        /// Passes the Before snapshot's epoch, balance and revision together with the signed
        /// change, so the save applies the delta against the state the intent was begun from.
        /// </summary>
        private static void Delta(MarketplaceLedgerIntent intent, int delta)
        {
            CharacterSave.ApplyMarketplaceDelta(
                Player.m_localPlayer,
                intent.Before.Epoch,
                intent.Before.Balance,
                intent.Before.Revision,
                delta);
        }

        /// <summary>
        /// A new GUID in N format: 32 hex digits with no separators.
        /// </summary>
        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        // Derives the identifier of the service authorization step from the
        // native operation identifier.
        private static string AuthorizationId(string operation)
        {
            return MarketplaceLedgerCodec.Hash(
                operation + ":authorize").Substring(0, 32);
        }

        /// <summary>
        /// Takes the first 32 characters of a hash over the hashed scope identity, the sequence and
        /// the operation, with numbers formatted in the invariant culture. Equal inputs always give
        /// the same id, which Authorize and ResumePrepared compare against the service's answer.
        /// </summary>
        private string ListingId(long sequence, string operation)
        {
            return MarketplaceLedgerCodec.Hash(
                MarketplaceLedgerCodec.Hash(
                    _scope.SteamId + "\0" + _scope.Character.ToString(
                        CultureInfo.InvariantCulture)) + ":" + sequence.ToString(
                    CultureInfo.InvariantCulture) + ":" + operation)
                .Substring(0, 32);
        }

        /// <summary>
        /// Item claims are identified by the hash of their item JSON; a missing JSON throws.
        /// Seller-coin claims hash a string built from their fields. For example, listing L, claim
        /// C, 250 coins and revision 3 give the hash of "coins:L:C:250:3".
        /// </summary>
        private static string ClaimPayload(MarketplaceTradeClaim claim)
        {
            if (claim.Kind != MarketplaceTradeClaimKind.SellerCoins)
            {
                return MarketplaceItemsCodec.Hash(
                    claim.ItemJson ?? throw new InvalidDataException());
            }
            return MarketplaceLedgerCodec.Hash(
                "coins:" + claim.ListingId + ":" + claim.Id + ":" +
                claim.Coins.ToString(CultureInfo.InvariantCulture) + ":" +
                claim.Revision.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The fetched claim must equal the owned record in id, listing, revision, kind and coins.
        /// Seller-coin claims must have no item JSON and other kinds must have one. Item JSON is
        /// also reconstructed so an unbuildable item fails here.
        /// </summary>
        private static void ValidateClaim(
            MarketplaceOwnedClaim owned,
            MarketplaceTradeClaim claim)
        {
            if (claim.Id != owned.Id || claim.ListingId != owned.ListingId ||
                claim.Revision != owned.Revision || claim.Kind != owned.Kind ||
                claim.Coins != owned.Coins ||
                (claim.Kind == MarketplaceTradeClaimKind.SellerCoins ?
                    claim.ItemJson != null : claim.ItemJson == null))
            {
                throw new InvalidDataException();
            }
            if (claim.ItemJson != null)
            {
                MarketplaceItems.Reconstruct(
                    MarketplaceItemsCodec.Read(claim.ItemJson));
            }
        }

        /// <summary>
        /// Finds the one inventory stack whose exported form hashes to the intent's digest. Returns
        /// false when there is no match and also when two or more stacks match, so an ambiguous
        /// item is never chosen.
        /// </summary>
        private static bool TryFindSaleItem(
            MarketplaceLedgerIntent intent,
            out ItemDrop.ItemData selected)
        {
            selected = null;
            foreach (ItemDrop.ItemData candidate in
                ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems())
            {
                if (candidate.m_stack < 1 ||
                    !MarketplaceItems.TryExport(
                        candidate, out MarketplaceItemsItem current, out string _) ||
                    current == null ||
                    MarketplaceItemsCodec.Hash(
                        MarketplaceItemsCodec.Write(current)) != intent.PayloadDigest)
                {
                    continue;
                }
                if (selected != null) { selected = null; return false; }
                selected = candidate;
            }
            return selected != null;
        }

        /// <summary>
        /// Returns a clone whose custom-data dictionary is a new ordinal copy of the source's, so
        /// the snapshot keeps its custom data even if the live item's dictionary changes later.
        /// </summary>
        private static ItemDrop.ItemData Copy(ItemDrop.ItemData value)
        {
            ItemDrop.ItemData clone = value.Clone();
            clone.m_customData = new Dictionary<string, string>(
                value.m_customData, StringComparer.Ordinal);
            return clone;
        }

        // A detached ordinal frame of the complete complex object. Marketplace
        // native value may join or leave containers, but unrelated objects must
        // retain both identity and their exact item snapshot.
        private sealed class InventoryFrame
        {
            /// <summary>
            /// Shared name of the coin item, read from the Coins prefab, used to skip coin stacks
            /// in SameNonCoins.
            /// </summary>
            private readonly string _coins;
            /// <summary>
            /// Maps each item object present when the frame was taken to a copy of its state at
            /// that moment.
            /// </summary>
            private readonly Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>
                _items = new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData>();

            /// <summary>
            /// Inventories with more than 512 items throw InvalidDataException rather than being
            /// snapshotted.
            /// </summary>
            internal InventoryFrame(Inventory inventory)
            {
                if (inventory.GetAllItems().Count > 512)
                {
                    throw new InvalidDataException();
                }
                _coins = PovAdapter.Item("Coins").GetComponent<ItemDrop>()
                    .m_itemData.m_shared.m_name;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    _items.Add(item, MarketplaceTrading.Copy(item));
                }
            }

            internal bool Unchanged(Inventory inventory)
            {
                return Same(inventory, null, null, false);
            }

            internal bool Removed(Inventory inventory, ItemDrop.ItemData removed)
            {
                return Same(inventory, removed, null, false);
            }

            internal bool Added(Inventory inventory, ItemDrop.ItemData expected)
            {
                return Same(inventory, null, expected, false);
            }

            internal bool SameNonCoins(Inventory inventory)
            {
                return Same(inventory, null, null, true);
            }

            /// <summary>
            /// Walks the current inventory. Known items must keep their transfer properties,
            /// equipped flag and grid position, and an unknown item is accepted only if it matches
            /// added and is unequipped. A removed item still present fails, and coin stacks are
            /// skipped when coins is true.
            /// </summary>
            private bool Same(
                Inventory inventory,
                ItemDrop.ItemData removed,
                ItemDrop.ItemData added,
                bool coins)
            {
                int changed = 0;
                int unchanged = 0;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == removed) { return false; }
                    if (coins && item.m_shared.m_name == _coins) { continue; }
                    if (_items.TryGetValue(item, out ItemDrop.ItemData before))
                    {
                        if (!MarketplaceItems.SameTransferProperties(item, before) ||
                            item.m_equipped != before.m_equipped ||
                            item.m_gridPos.x != before.m_gridPos.x ||
                            item.m_gridPos.y != before.m_gridPos.y)
                        {
                            return false;
                        }
                        unchanged++;
                        continue;
                    }
                    if (added == null || item.m_equipped ||
                        !MarketplaceItems.SameTransferProperties(item, added))
                    {
                        return false;
                    }
                    changed++;
                }
                // Counts how many snapshot items should still be present. For example, ten items
                // at capture with one removed must leave nine unchanged and no new item; Added
                // requires all ten unchanged and exactly one new.
                int expectedBefore = _items.Count(delegate (
                    KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData> pair)
                {
                    return pair.Key != removed &&
                        (!coins || pair.Value.m_shared.m_name != _coins);
                });
                return unchanged == expectedBefore && changed ==
                    (added != null ? 1 : 0);
            }
        }
    }
}
