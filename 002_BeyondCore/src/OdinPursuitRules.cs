/*
 * Pure checks for a pursuing creature: when to recall it, whether a proof or sighting is still
 * fresh, when to land or glide, how fast to correct height, whether it is out of the camera's
 * view, and where its 108 spawn sites lie. No state is shared; callers pass distances, ages and
 * timestamps.
 */
namespace Beyond.Core;

public static class OdinPursuitRules {
  public const float TriggerDistance = 32f;
  public const float BodyRadius = 2.8f;
  public const float AttackRange = 30f;
  public const float SettleDistance = 24f;
  public const float HoverHeight = 0.18f;
  public const float MotorSpeed = 2.0f;
  public const float SlowGlideSpeed = 1.5f;
  public const double ViewLease = .75;
  public const double Cooldown = 6.0;
  public const double FarGrace = 2.0;
  public const double StallSeconds = 60.0;
  public const double RecallLease = 15.0;
  public const double ProofLease = 2.0;
  public const double RecallRecovery = 2.25;
  public const float FarDistance = 60f;
  public const int Sites = 108;
  public const int Batch = 6;

  static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
  /// <summary>
  /// Returns 1 when farther than 60 for at least 2 seconds, otherwise 2 after 60 quiet seconds,
  /// otherwise 0; invalid or negative inputs also give 0.
  /// </summary>
  public static int Recall(float distance, double farAge, double quietAge) =>
    Finite(distance) && distance >= 0 && Finite(farAge) && farAge >= 0 &&
    Finite(quietAge) && quietAge >= 0
    ? distance > FarDistance && farAge >= FarGrace ? 1 :
    quietAge >= StallSeconds ? 2 : 0 : 0;
  public static bool FreshProof(double now, double proof) => Finite(now) && Finite(proof) &&
    proof > 0 && now >= proof && now - proof <= ProofLease;
  /// <summary>
  /// Accepts distances from 6 to 24.
  /// </summary>
  public static bool Landing(float distance) => Finite(distance) &&
    distance >= 6f && distance <= SettleDistance;

  /// <summary>
  /// The threshold is 24 while travelling and 30 otherwise.
  /// </summary>
  public static bool ShouldGlide(float distance, bool travelling) =>
    Finite(distance) && distance > (travelling ? SettleDistance : AttackRange);

  public static float GlideSpeed(float distance) =>
    !Finite(distance) || distance <= 0 ? 0f : SlowGlideSpeed;

  // Cancel ordinary rest drift without placing the body using a separate absolute height target.
  public static float VerticalSpeed(float heightError) => Finite(heightError) &&
    System.Math.Abs(heightError) > .025f
    ? (float)System.Math.Clamp(heightError * 3, -1.2, .6) : 0f;
  public static bool Fresh(double now, double observed) => Finite(now) && Finite(observed) &&
    observed > 0 && now >= observed && now - observed <= ViewLease;
  /// <summary>
  /// Field of view must be 30 to 120 degrees, with the lower bound taken from AttackRange's value
  /// of 30.
  /// </summary>
  public static bool Camera(float fov, float aspect) =>
    Finite(fov) && Finite(aspect) && fov >= AttackRange && fov <= 120 &&
    aspect >= .5f && aspect <= 4;
  /// <summary>
  /// Widens the half field of view toward the screen diagonal, adds the body's angular radius and a
  /// 10 degree margin, and calls the body unseen when its angle from forward is larger. Inside
  /// BodyRadius, or when the widened cone reaches behind the camera, it returns false.
  /// </summary>
  public static bool Unseen(float distance, float forwardCosine, float fov, float aspect) {
    if (!Camera(fov, aspect) || !Finite(distance) || !Finite(forwardCosine) ||
      distance <= BodyRadius || forwardCosine < -1.001f || forwardCosine > 1.001f) return false;
    double vertical =
      System.Math.Atan(System.Math.Tan(fov * System.Math.PI / 360) *
      System.Math.Sqrt(1 + aspect * aspect));
    double bounds = System.Math.Asin(BodyRadius / distance) + 10 * System.Math.PI / 180;
    return vertical + bounds < System.Math.PI &&
      forwardCosine < System.Math.Cos(vertical + bounds);
  }
  public static void Offset(int site, out float x, out float z, out float lift) {
    if (site < 0 || site >= Sites) throw new System.ArgumentOutOfRangeException(nameof(site));
    // Twelve directions per ring over nine rings, with radius growing by 1 from 12 to 20.
    double angle = site % 12 * System.Math.PI / 6 + site / 12 * .17;
    float radius = 12 + site / 12;
    x = (float)System.Math.Cos(angle) * radius;
    z = (float)System.Math.Sin(angle) * radius;
    lift = 0f;
  }
}
