/*
 * Holds the fixed numbers and small pure checks for an Odin encounter, covering damage, health,
 * animation clip names, timing windows and summon bookkeeping, with no shared state. Summon slots
 * 0 to 2 index three matching switches for actor, name and spawn time, and TryConsumeSummon
 * records each used slot in a bitmask so each slot is spent once. Timed events such as raven
 * follow-ups and volley shots are meant to be fired through Crossed, which compares the previous
 * and current elapsed times against a mark from RavenFollowupAt or Release. Most checks reject NaN
 * or infinite inputs before comparing anything.
 */
namespace Beyond.Core;

public static class OdinCombatRules {
  public const int SummonSlots = 3;
  public const float EffectDiameterScale = 3f;
  public const float SentenceLightningDamage = 1000f;
  public const float SentencePiercingDamage = 200f;
  public const float SentenceEnvironmentDamage = 10000f;
  public const float SentenceEnvironmentRadius = 8f;
  public const float CompanionReturnSeconds = 30f;
  public const float VolleyFlight = 0.36f;
  public const float VolleySpacing = 7.5f;
  public const float SentenceContact = 1.94f;
  public const float SweepContact = 1.72f;
  public const float SweepRadius = 4.1f;

  /// <summary>
  /// Scales an authored radius by EffectDiameterScale; for example 1.05 becomes 3.15, which is the
  /// value VolleyRadius returns.
  /// </summary>
  public static float Radius(float original) => original * EffectDiameterScale;

  public static bool CanReplaceCompanion(
    long currentGeneration,
    long defeatedGeneration,
    bool parentAlive,
    bool confirmedDead,
    double now,
    double died
  ) {
    // Every condition must hold: the parent is alive, the death is confirmed, the generation is in
    // range and still the one that was defeated, both times are finite with a positive death time,
    // and 30 seconds have passed. A companion that died at 100.0 may return at 130.0 but not at
    // 129.9, and a death time of 0 is always refused.
    return parentAlive && confirmedDead && currentGeneration >= 0 &&
      currentGeneration < long.MaxValue && currentGeneration == defeatedGeneration &&
      !double.IsNaN(now) && !double.IsInfinity(now) &&
      !double.IsNaN(died) && !double.IsInfinity(died) && died > 0 &&
      now >= died + CompanionReturnSeconds;
  }

  /// <summary>
  /// Only follow-up strikes 1 and 2 have a time here; strike 0 throws, although RavenStrikeDamage
  /// accepts it.
  /// </summary>
  public static float RavenFollowupAt(int strike) => strike switch {
    1 => 0.55f,
    2 => 1.10f,
    _ => throw new System.ArgumentOutOfRangeException(nameof(strike)),
  };

  public static float RavenStrikeDamage(int strike) => strike switch {
    0 => 170,
    1 or 2 => 130,
    _ => throw new System.ArgumentOutOfRangeException(nameof(strike)),
  };

  /// <summary>
  /// Hits only without solid cover and within 1.45 plus the victim's radius, so a victim of radius
  /// 0.5 is hit up to a distance of 1.95.
  /// </summary>
  public static bool RavenCanHit(
    float distance, float victimRadius, bool solidCover) => !solidCover &&
    !float.IsNaN(distance) && !float.IsInfinity(distance) &&
    !float.IsNaN(victimRadius) && !float.IsInfinity(victimRadius) &&
    distance >= 0 && victimRadius >= 0 && distance <= 1.45f + victimRadius;

  public static float VolleyRadius => Radius(1.05f);

  /// <summary>
  /// Tests a cylinder: horizontal reach is 3.15 plus the victim radius, and vertical reach is 3.25
  /// plus the victim radius above or below.
  /// </summary>
  public static bool InVolleyBlast(
    float horizontalDistance, float height, float victimRadius) => !float.IsNaN(horizontalDistance) &&
    !float.IsInfinity(horizontalDistance) && !float.IsNaN(height) && !float.IsInfinity(height) &&
    !float.IsNaN(victimRadius) && !float.IsInfinity(victimRadius) &&
    horizontalDistance >= 0 && victimRadius >= 0 &&
    horizontalDistance <= VolleyRadius + victimRadius &&
    System.Math.Abs(height) <= 3.25f + victimRadius;

  /// <summary>
  /// Any actor other than Odin and Raven falls to the 11,000 default.
  /// </summary>
  public static float Health(OdinActor actor) => actor switch {
    OdinActor.Odin => 1_000_000,
    OdinActor.Raven => 4500,
    _ => 11_000,
  };

  /// <summary>
  /// Slots 0 and 2 are ravens and slot 1 the valkyrie; this switch, SummonName and SummonAt must
  /// cover the same slots as SummonSlots.
  /// </summary>
  public static OdinActor SummonActor(int slot) => slot switch {
    0 or 2 => OdinActor.Raven,
    1 => OdinActor.Valkyrie,
    _ => throw new System.ArgumentOutOfRangeException(nameof(slot)),
  };

  public static string SummonName(int slot) => slot switch {
    0 => "Huginn",
    1 => "Sigrún",
    2 => "Muninn",
    _ => throw new System.ArgumentOutOfRangeException(nameof(slot)),
  };

  public static float SummonAt(int slot) => slot switch {
    0 => 1.75f,
    1 => 2.55f,
    2 => 2.15f,
    _ => throw new System.ArgumentOutOfRangeException(nameof(slot)),
  };

  /// <summary>
  /// Receipts is a bitmask with bit n set once slot n has been used, and on any failure consumed
  /// keeps the input value. With three slots only bits 0b111 are allowed: receipts 0b001 with slot
  /// 2 gives 0b101 and true, while slot 0 again returns false, as do negative masks or bits above
  /// slot 2.
  /// </summary>
  public static bool TryConsumeSummon(
    int receipts, int slot, out int consumed) {
    consumed = receipts;
    if (slot < 0 || slot >= SummonSlots || receipts < 0 ||
      (receipts & ~((1 << SummonSlots) - 1)) != 0 ||
      (receipts & (1 << slot)) != 0)
      return false;
    consumed = receipts | (1 << slot);
    return true;
  }

  public static string Prefab(OdinActor actor) => actor switch {
    OdinActor.Odin => "Beyond_Odin",
    OdinActor.Raven => "Beyond_OdinRaven",
    _ => "Beyond_OdinValkyrie",
  };

  public static string Actor(OdinActor actor) =>
    actor.ToString().ToLowerInvariant();

  /// <summary>
  /// Odin gets one clip per move, defaulting to lightning; other actors join their lowercase actor
  /// name to one of three suffixes, so a raven's Charge gives raven_dive.
  /// </summary>
  public static string Clip(OdinActor actor, OdinMove move) {
    if (actor == OdinActor.Odin) return move switch {
      OdinMove.Sentence => "lightning",
      OdinMove.Volley => "spears",
      OdinMove.Stormbreak => "sweep",
      OdinMove.Summon => "summon",
      _ => "lightning",
    };
    return Actor(actor) + (move is OdinMove.Dive or OdinMove.Charge ? "_dive" :
      move == OdinMove.Ranged ? "_ranged" : "_flight");
  }

  /// <summary>
  /// Move alone sets the length, except Dive and Ranged, which are shorter for a raven; unlisted
  /// moves last 4 seconds.
  /// </summary>
  public static float Duration(OdinActor actor, OdinMove move) => move switch {
    OdinMove.Sentence => 2.8f,
    OdinMove.Volley => 3.35f,
    OdinMove.Stormbreak => 3.15f,
    OdinMove.Summon => 3.4f,
    OdinMove.Dive => actor == OdinActor.Raven ? 4.8f : 5.2f,
    OdinMove.Ranged => actor == OdinActor.Raven ? 5.2f : 5.6f,
    OdinMove.Charge => 7f,
    _ => 4f,
  };

  /// <summary>
  /// Three shots spaced 0.33 seconds apart.
  /// </summary>
  public static float Release(int shot) => shot switch {
    0 => 1.7f,
    1 => 2.03f,
    2 => 2.36f,
    _ => throw new System.ArgumentOutOfRangeException(nameof(shot)),
  };

  /// <summary>
  /// True only on the update where elapsed time passes the mark, and only if it is at most 0.2 past
  /// it. With the mark at 1.7, a step from 1.65 to 1.75 fires, but a step from 1.65 to 1.95 returns
  /// false and the event is skipped.
  /// </summary>
  public static bool Crossed(float before, float now, float at) =>
    !float.IsNaN(before) && !float.IsNaN(now) &&
    !float.IsInfinity(before) && !float.IsInfinity(now) &&
    before < at && now >= at && now - at <= 0.2f;

  public static bool LiveParent(
    int expectedPrefab, int actualPrefab, float health) => expectedPrefab == actualPrefab &&
    !float.IsNaN(health) && !float.IsInfinity(health) && health > 0;

  /// <summary>
  /// Moves not listed here, such as Summon and Charge, deal 0.
  /// </summary>
  public static float Damage(OdinActor actor, OdinMove move) => move switch {
    OdinMove.Sentence => 1200f,
    OdinMove.Volley => 560f,
    OdinMove.Stormbreak => 660f,
    OdinMove.Dive => actor == OdinActor.Raven ? 170f : 400f,
    OdinMove.Ranged => actor == OdinActor.Raven ? 130f : 320f,
    _ => 0f,
  };
}
