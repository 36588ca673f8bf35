/*
 * Defines the two callback-based transports the marketplace talks through: one for account
 * transfers, listings and claims, and one for trading commands and owned state. Each call reports
 * by invoking either its success callback with a result or its failure callback. Only
 * BeginTransfer's failure carries a reason. Both transports expose Current, FinancialReady and
 * RecoveryReady flags and a scope. The enums name transfer kinds, phases and steps, failure
 * reasons, and the tabs, filters, sorts and card actions of the UI.
 */
using System;

namespace Beyond.Plugin.Runtime;

internal interface IMarketplaceAccountTransport
{
    bool Current { get; }
    bool FinancialReady { get; }
    bool RecoveryReady { get; }
    /// <summary>
    /// How many open listings and claims the account may hold.
    /// </summary>
    int Capacity { get; }
    /// <summary>
    /// The scope types live in the Integration namespace, which this file does not import, so they
    /// are written out in full.
    /// </summary>
    Beyond.Plugin.Integration.MarketplaceAccountScope Scope { get; }
    void GetAccountState(Action<MarketplaceAccountState> success, Action failure);
    void GetAccountListing(string id, Action<MarketplaceTradeListing> success, Action failure);
    void GetAccountClaim(string id, Action<MarketplaceAccountClaim> success, Action failure);
    void GetTransfer(string operationId, Action<MarketplaceAccountTransfer> success, Action failure);
    /// <summary>
    /// Unlike the plain failure callbacks elsewhere, failures here are typed, for example Capacity
    /// or RateLimited.
    /// </summary>
    void BeginTransfer(MarketplaceAccountBegin request, string exactBody,
        Action<MarketplaceAccountTransfer> success, Action<MarketplaceAccountBeginFailure> failure);
    void AdvanceTransfer(string operationId, MarketplaceAccountAdvance request,
        Action<MarketplaceAccountTransfer> success, Action failure);
    void RetireTransfer(string operationId, MarketplaceAccountRetire request, Action success, Action failure);
    void AbandonPreparation(MarketplaceAccountBegin request,
        Action<MarketplaceAccountPreparationFence> success, Action failure);
}

internal interface IMarketplaceTradingTransport
{
    bool Current { get; }
    bool FinancialReady { get; }
    bool RecoveryReady { get; }
    Beyond.Plugin.Integration.MarketplaceLedgerScope Scope { get; }
    void GetOwnedState(Action<MarketplaceOwnedState> success, Action failure);
    void GetListing(string listingId, Action<MarketplaceTradeListing> success, Action failure);
    void GetClaim(string claimId, Action<MarketplaceTradeClaim> success, Action failure);
    void SendCommand(MarketplaceTradeCommand command, Action<MarketplaceCommandReply> success, Action failure);
}

internal enum MarketplaceAccountBeginFailure { Uncertain, Conflict, Capacity, Closed, InvalidRequest, RateLimited, SignInRequired, Unavailable }

internal enum MarketplaceAccountKind { DepositItem, DebitCoins, CollectClaim, CancelListing }

/// <summary>
/// Shares its name with Integration.MarketplaceAccountPhase but has different members, so code that
/// imports both namespaces must qualify it.
/// </summary>
internal enum MarketplaceAccountPhase { Prepared, Armed, Committed, Released, Rejected }

internal enum MarketplaceAccountStep { Arm, Commit, Release, NativeDispositionCheckpointed }

internal enum MarketplaceAvailabilityFailure { Timeout, Transport, TemporaryHttp }

/// <summary>
/// Sell is an alias of List and View is an alias of None, so each pair shares one value and cannot
/// appear as two separate switch cases.
/// </summary>
internal enum MarketplaceCardAction { None, Buy, PayReservation, List, CancelListing, Collect, Cancel, Return, Sell = List, View = None }

internal enum MarketplaceFilter { All, Weapons, Armour, Accessories }

internal enum MarketplacePriceProblem { None, Missing, Digits, Bounds, Minimum }

internal enum MarketplaceSort { Newest, PriceAscending, PriceDescending }

/// <summary>
/// Browse and Market equal Buy, and Claims equals Deliveries, so each alias compares equal to its
/// target.
/// </summary>
internal enum MarketplaceTab { Buy, Sell, Listings, Deliveries, Browse = Buy, Claims = Deliveries, Market = Buy }

internal enum MarketplaceTradeClaimKind { BuyerItem, SellerCoins, SellerReturn }

/// <summary>
/// Why a new trade cannot start now; None means it can.
/// </summary>
internal enum MarketplaceTradeBlocker { None, SignIn, Account, Catalogue, ItemSupport, InventoryContext, InventoryDelivery,
    Service, ServerUnavailable, Recovery, Interaction, Busy }

internal enum MarketplaceTradeKind { PrepareListing, ConfirmDeposit, Reserve, ConfirmPayment,
    CancelListing, CancelReservation, AcknowledgeClaim, AbandonDeposit, AbandonPreparedSale, CompleteAdmission,
    CompleteDebit, List, ReleasePreparedPurchase, ReleaseReservation }

internal enum MarketplaceTradeState { DepositPending, Active, Reserved, Sold, Cancelled, CancellationFailed, Listed, SaleFailed,
    Withdrawn }
