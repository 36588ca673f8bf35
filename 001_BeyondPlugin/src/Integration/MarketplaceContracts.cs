/*
 * Declares marketplace enums for account and ledger effects and phases, native effects, recovery
 * evidence and the ways a registry donor check can fail.
 */
namespace Beyond.Plugin.Integration;

internal enum MarketplaceAccountEffect { DepositItem, DebitCoins, DeliverItem, CreditCoins, None }

internal enum MarketplaceAccountPhase { Empty, Prepared, Bound, AwaitingDurable, NativeCommitted,
    ServiceAcknowledged, Retired, Ambiguous, None, UnusedPrepared, Retiring, Committed, Completed }

/// <summary>
/// Values start at 1, so a default zero value matches neither profile and can be told apart from a
/// chosen one.
/// </summary>
internal enum MarketplaceItemsCaptureProfile { Historical615 = 1, Review616 = 2 }

internal enum MarketplaceLedgerPhase { Empty, Prepared, AwaitingDurable, NativeCommitted, Acknowledged, Ambiguous, None }

internal enum MarketplaceNativeEffect { DepositItem, DebitCoins, DeliverItem, CreditCoins, CreateListing, ClaimItem,
    CreditSellerCoins, ReleaseReservation }

internal enum MarketplaceRecoveryEvidence { Empty, Pending, Blocked, Ready }

internal enum MarketplaceRegistryDonorFailure { RegistryUnavailable, GameContract, PrefabConflict,
    CloneAliased, MetadataAliased, CloneChanged, SourceChanged, SharedDefinitionMismatch }
