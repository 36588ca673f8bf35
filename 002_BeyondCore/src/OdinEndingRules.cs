/*
 * Times a boss that yields near 10% health: ShouldYield fires once requested health falls to that
 * fraction, and Lift raises the body along a curve after a pause.
 */
namespace Beyond.Core;

public static class OdinEndingRules {
  public const float HealthFraction = 0.10f;
  public const float AscendAt = 10f;
  public const float FailurePause = 4f;
  public const float AscentSeconds = 9f;
  public const float DepartureAt = 19f;
  public const float ClearSkySeconds = 60f;

  static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);

  public static bool ShouldYield(float maximum, float current, float requested) =>
    Finite(maximum) && Finite(current) && Finite(requested) && maximum > 0 && current > 0 &&
    requested <= maximum * HealthFraction;

  /// <summary>
  /// Any recorded value other than exactly 10 reads back as the 4 second failure pause.
  /// </summary>
  public static float ReadPause(float recorded) => recorded == AscendAt ? AscendAt : FailurePause;

  public static float Lift(float age, float pause = AscendAt) {
    if (!Finite(age) || !Finite(pause) || age <= pause || pause != AscendAt && pause != FailurePause)
      return 0f;
    // Quadratic over 9 seconds up to 24; age 14.5 with pause 10 gives t 0.5 and lift 6.
    float t = System.Math.Min(1f, (age - pause) / AscentSeconds);
    return 24f * t * t;
  }

  public static string Weather(bool fighting, bool clearing) =>
    fighting ? "ThunderStorm" : clearing ? "Clear" : "";
}
