/*
 * Holds stateless decision rules for a shared session with two lanes, Anvil and Runes. The rules
 * cover which native callbacks run, how long a view may take to appear, which actor a request
 * routes to, and whether an action may proceed. Every method takes only flags and times, so
 * callers supply the current pair and purchase state on each call.
 */
namespace Beyond.Core;

public static class PrivateRunicSessionRules
{
    public enum Lane { None, Anvil, Runes }
    public enum CallbackAdmission { Deny, Execute, Neutral }
    public enum ViewReadiness { Waiting, Ready, Expired }

    /// <summary>
    /// The call is denied when the run callback is off or both sides are admitted. Otherwise the
    /// own side executes, the opposite side executes only for identify, and an opposite-only call
    /// without identify returns Neutral.
    /// </summary>
    public static CallbackAdmission NativeCallback(bool runCallback, bool ownAdmitted, bool oppositeAdmitted, bool identify) =>
        !runCallback || (ownAdmitted && oppositeAdmitted) ? CallbackAdmission.Deny
        : ownAdmitted || (oppositeAdmitted && identify) ? CallbackAdmission.Execute
        : oppositeAdmitted ? CallbackAdmission.Neutral : CallbackAdmission.Deny;

    public static double ReadinessDeadline(bool pairWasReady, bool currentReady, double now, double deadline)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(deadline) || double.IsInfinity(deadline) || now < 0d || deadline < 0d) return double.NaN;
        // A pair that was ready and has just lost readiness gets a fresh three-second grace period
        // from now; otherwise the existing deadline stands. Invalid or negative times return NaN,
        // which Readiness treats as expired.
        return !pairWasReady || currentReady ? deadline : now + 3d;
    }

    public static ViewReadiness Readiness(bool exactShown, bool activeSelf, bool activeHierarchy, double now, double deadline)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(deadline) || double.IsInfinity(deadline) || now < 0d || deadline < 0d) return ViewReadiness.Expired;
        if (exactShown && activeSelf && activeHierarchy) return ViewReadiness.Ready;
        return now < deadline ? ViewReadiness.Waiting : ViewReadiness.Expired;
    }

    public static bool Routes(Lane scope, Lane requested, bool activeActor, bool loadedActor, bool otherLoaded)
    {
        if (requested != Lane.Anvil && requested != Lane.Runes) return false;
        // With no scope, a request routes only to a loaded, inactive actor while the other actor
        // is not loaded. With a scope, the request must name that lane and the actor must be
        // active or loaded.
        return scope == Lane.None ? !activeActor && loadedActor && !otherLoaded : scope == requested && (activeActor || loadedActor);
    }

    public static bool CanAct(Lane scope, Lane requested, bool paired, bool ready, bool viewFailed, bool otherBusy, bool otherPending, bool ownBuying, bool otherBuying, bool ownPurchasePending, bool otherPurchasePending, bool purchase)
    {
        if ((requested != Lane.Anvil && requested != Lane.Runes) || scope < Lane.None || scope > Lane.Runes || otherBusy || otherPending) return false;
        if (!paired) return true;
        // Once paired, the view must be ready and not failed, and the request must match the
        // scope, except that a purchase with no scope is allowed.
        if (!ready || viewFailed || (scope != requested && (scope != Lane.None || !purchase))) return false;
        if (otherBuying || otherPurchasePending) return false;
        // A purchase may go ahead even while the own side is buying, but other actions wait until
        // the own purchase has finished.
        return purchase || (!ownBuying && !ownPurchasePending);
    }
}
