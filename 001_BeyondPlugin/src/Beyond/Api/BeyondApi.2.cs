#nullable enable
#pragma warning disable
namespace Beyond.Api;

/// <summary>
/// Area, readiness and visit phase values exposed by the public API.
/// </summary>
public enum BeyondArea { Unknown, Outside, Trial, NumberedFloor, TraderRefuge, AstralRift, LegacyRecovery }
public enum BeyondReadiness { Stopped, NoLocalPlayer, Loading, Saving, RecoveryPending, Ready }
public enum BeyondVisitPhase { Unknown, Outside, Preparing, Travelling, Inside, Returning, RecoveryRequired }
#pragma warning restore
