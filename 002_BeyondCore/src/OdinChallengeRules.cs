using System;

namespace Beyond.Core;

/// <summary>Pure challenge timing and outcome rules.</summary>
public static class OdinChallengeRules
{
  public const int CooldownSeconds = 600;
  public const int ChestSeconds = 600;
  public const float DescentSeconds = 3f;

  /// <summary>
  /// A zero or negative time means unset, so the challenge cannot start; it also cannot start while
  /// allocated or before the cooldown time.
  /// </summary>
  public static bool CanStart(bool allocated, long now, long cooldown)
    => !allocated && now > 0 && cooldown >= 0 && now >= cooldown;

  /// <summary>A settled outcome stays; the insulter's death fails the challenge, a concession wins it.</summary>
  public static OdinChallengeOutcome Resolve(OdinChallengeOutcome current, bool insulterDead, bool conceded)
    => current != OdinChallengeOutcome.None ? current : insulterDead ? OdinChallengeOutcome.Failure :
      conceded ? OdinChallengeOutcome.Victory : OdinChallengeOutcome.None;

  /// <summary>
  /// Times are in 100-nanosecond ticks; the division gives whole seconds, rounded down, e.g.
  /// 25,000,000 ticks give 2.
  /// </summary>
  public static long Remaining(long expiry, long now)
    => expiry > now ? (expiry - now) / 10_000_000L : 0;

  /// <summary>Smoothstep 100–0% descent; zero at its three-second end.</summary>
  public static float Descent(float age)
  {
    // NaN, infinite and finished ages give 0; negative ages are clamped to the start value of 24.
    if (float.IsNaN(age) || float.IsInfinity(age) || age >= DescentSeconds) return 0;
    var u = Math.Min(1f, Math.Max(0f, age) / DescentSeconds);
    // 24 scales the eased curve, e.g. at age 1.5 u is 0.5 and the result is 12.
    return 24f * (1f - u * u * (3f - 2f * u));
  }
}
