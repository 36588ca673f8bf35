/*
 * Decides when a companion is far enough to dismiss, when it has been away long enough, and when a
 * dismissed one may be replaced.
 */
namespace Beyond.Core;

public static class OdinCompanionRules {
  public const float DismissRange = 60f;
  public const double StrayGrace = 3.0;
  public const double DismissedReturn = 3.0;

  static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

  public static bool Far(float parentDistance, float playerDistance) =>
    Finite(parentDistance) && Finite(playerDistance) &&
    parentDistance > DismissRange && playerDistance > DismissRange;

  /// <summary>
  /// Far needs both distances above 60; Settled then needs 3 seconds after a positive start time.
  /// </summary>
  public static bool Settled(double now, double since) => Finite(now) && Finite(since) &&
    since > 0 && now >= since + StrayGrace;

  /// <summary>
  /// Uses the same generation guard as the combat replacement check but waits only 3 seconds.
  /// </summary>
  public static bool CanReplace(
    long generation, long dismissedGeneration, bool parentAlive,
    bool confirmedRemoved, double now, double dismissedAt) => generation >= 0 &&
    generation < long.MaxValue && generation == dismissedGeneration &&
    parentAlive && confirmedRemoved && Finite(now) && Finite(dismissedAt) &&
    dismissedAt > 0 && now >= dismissedAt + DismissedReturn;
}
