namespace Beyond.Plugin.Runtime;

// The host keeps one membership code per member, sent to the client as TrialState.membership:
// 0 outside any run, 1 sent to the arena, 2 in the arena, 3 in the shop or the shared trader hub,
// 4 returning, 5 survivor of a cleared floor. The files name these codes in their own words; each
// name below is the code its callers compare with.

/// <summary>
/// Hub return checks (HubReturnContext) and the shop (BeyondShop): outside, shop or hub, and
/// returning.
/// </summary>
internal static class MembershipState
{
    internal const int None = 0, Inactive = 0, Hub = 3, Commanded = 3, ReturnRift = 4;
}

/// <summary>
/// Shared hub and entry shrine checks on the host.
/// </summary>
internal enum MemberState { None = 0, Live = 2, Hub = 3, Loading = 4, Complete = 5 }

/// <summary>
/// Members that can be credited with a kill: in the arena, or a survivor of the cleared floor.
/// </summary>
internal enum PartyMembership { Departing = 2, Retained = 5 }

/// <summary>
/// The client's view of its own membership code.
/// </summary>
internal static class TrialMembership
{
    internal const int Fighter = 1, Spectator = 2, Trader = 3, Admin = 4, Champion = 5;
}

/// <summary>
/// The host's view of a member while it checks banking, boundaries and layout footprints.
/// </summary>
internal static class MemberInstance
{
    internal const int Hub = 0, Inseparable = 2, Refuge = 3, Rift = 4, Reward = 5;
}

/// <summary>
/// A member outside any run holds no run open.
/// </summary>
internal static class Role
{
    internal const int Spectator = 0;
}

// TrialState.phase is the session's FloorPhase as a number (SendState): the four phases a floor
// passes through while it is played, before it fails or closes.

/// <summary>
/// Floor phases in which an entry shrine may be used.
/// </summary>
internal static class TrialPhase
{
    internal const int Ready = (int)Beyond.Core.FloorPhase.Admission, Running = (int)Beyond.Core.FloorPhase.Arriving,
        Stabilized = (int)Beyond.Core.FloorPhase.Active, Completed = (int)Beyond.Core.FloorPhase.Shop;
}

/// <summary>
/// Floor phases of a fight: arrivals locked in, then the fight itself.
/// </summary>
internal static class CombatPhase
{
    internal const int Locked = (int)Beyond.Core.FloorPhase.Arriving, Active = (int)Beyond.Core.FloorPhase.Active;
}
