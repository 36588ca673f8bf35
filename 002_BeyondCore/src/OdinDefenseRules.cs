/*
 * Models a shield worth 10% of maximum health, stored as a 0 to 1 fraction so it scales with
 * health, plus a per-call heal and a lateness check for ticks.
 */
namespace Beyond.Core;

public static class OdinDefenseRules {
  public const float ShieldFraction = 0.10f;
  public const float HealthRegenFractionPerSecond = 0.005f;

  static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

  public static float Capacity(float maximumHealth) => Finite(maximumHealth) && maximumHealth > 0
    ? maximumHealth * ShieldFraction : 0f;

  public static float Remaining(float maximumHealth, float fraction) => Finite(fraction)
    ? Capacity(maximumHealth) * System.Math.Clamp(fraction, 0f, 1f) : 0f;

  /// <summary>
  /// Caps the hit at what the shield still holds and lowers the fraction. With maximum 1000 the
  /// capacity is 100, so fraction 0.5 and damage 80 absorb 50 and leave fraction 0.
  /// </summary>
  public static float Absorb(
    float maximumHealth, float fraction, float damage, out float remainingFraction) {
    remainingFraction = Finite(fraction) ? System.Math.Clamp(fraction, 0f, 1f) : 0f;
    float capacity = Capacity(maximumHealth);
    if (capacity <= 0 || !Finite(damage) || damage <= 0) return 0f;
    float absorbed = System.Math.Min(damage, capacity * remainingFraction);
    remainingFraction = System.Math.Max(0f, remainingFraction - absorbed / capacity);
    return absorbed;
  }

  /// <summary>
  /// Heals 0.5% of maximum health per call, capped at the missing amount; dead or full targets get
  /// 0.
  /// </summary>
  public static float HealTick(float maximumHealth, float health) =>
    !Finite(maximumHealth) || !Finite(health) || maximumHealth <= 0 ||
    health <= 0 || health >= maximumHealth ? 0f
    : System.Math.Min(maximumHealth - health,
      maximumHealth * HealthRegenFractionPerSecond);

  /// <summary>
  /// A tick more than 0.25 late is not fresh.
  /// </summary>
  public static bool FreshTick(double now, double due) =>
    !double.IsNaN(now) && !double.IsInfinity(now) &&
    !double.IsNaN(due) && !double.IsInfinity(due) &&
    due > 0 && now >= due && now - due <= 0.25;
}
