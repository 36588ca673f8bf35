/*
 * Spreads spawn sites over growing rings: each ring has a fixed number of directions, and each
 * later ring is wider and turned by a further 0.17 radians.
 */
namespace Beyond.Core;

public static class OdinPlacementRules {
  public const int PriestSites = 48;
  public const int GroundSites = 192;
  public const int BossSites = 192;
  public const int Batch = 6;

  public static void PriestOffset(int site, out float x, out float z) =>
    Offset(site, PriestSites, 16, 4f, 2f, out x, out z);

  public static void PriestInset(int variant, out float inward, out float side) {
    if (variant < 0 || variant >= Batch) throw new System.ArgumentOutOfRangeException(nameof(variant));
    // Variants 0 to 5 form two rows of three: inward 0.95 or 1.5, side -0.7, 0 or 0.7.
    inward = 0.95f + (variant / 3) * 0.55f;
    side = (variant % 3 - 1) * 0.7f;
  }

  public static void BossOffset(int site, out float x, out float z, out float lift) {
    if (site < 0 || site >= BossSites) throw new System.ArgumentOutOfRangeException(nameof(site));
    // The out arguments are swapped, so the boss pattern is mirrored across the x = z diagonal.
    Offset(site, BossSites, 24, 3.5f, 0.6f, out z, out x);
    lift = 0f;
  }

  static void Offset(
    int site, int count, int directions, float first, float step, out float x, out float z) {
    if (site < 0 || site >= count) throw new System.ArgumentOutOfRangeException(nameof(site));
    // Site 17 with 16 directions lies on ring 1, direction 1, at angle pi/8 + 0.17 and, for
    // priests, radius 4 + 2 = 6.
    double a = site % directions * System.Math.PI * 2 / directions + site / directions * 0.17;
    float radius = first + site / directions * step;
    x = (float)System.Math.Cos(a) * radius;
    z = (float)System.Math.Sin(a) * radius;
  }
}
