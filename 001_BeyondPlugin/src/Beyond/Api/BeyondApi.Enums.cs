/*
 * Declares the public area, readiness and visit-phase enums without explicit values, so members
 * count up from zero in listed order, the first member of each is its default, and reordering
 * changes the numbers.
 */
#nullable enable
#pragma warning disable
namespace Beyond.Api;

/// <summary>
/// Area, readiness and visit phase values exposed by the public API.
/// </summary>
public enum BeyondArea { Unknown, Outside, Trial, NumberedFloor, TraderRefuge, AstralRift, LegacyRecovery, ValleyTrail, Conclave, SideRun, None, PrimaryArena, NumberedArena, NormalArena, SharedRift, Outer }
public enum BeyondReadiness { Stopped, NoLocalPlayer, Loading, Saving, RecoveryPending, Ready, LocalCharacterUnloaded, WaitingOnServer, RecoveryRequired }
public enum BeyondVisitPhase { Unknown, Outside, Preparing, Travelling, Inside, Returning, RecoveryRequired, Absent, Active, Unavailable, NotVisited, Remembered, Transition, Transferring, Moving, Normal, SavedHolding, Holding }
#pragma warning restore
