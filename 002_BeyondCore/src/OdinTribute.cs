/*
 * Builds and migrates lightning tribute weapons. OdinTributeAffixRules checks candidate affix
 * pools and picks two prefixes and two suffixes from four different groups, giving each a T1 or T2
 * tier. OdinTributeIdentity maps prefixed legacy item names to native names and rewrites their
 * metadata with conversion evidence. OdinTributeRules covers reward quality, a second distinct
 * weapon index and storm timing, PinnacleAppearances lists floor-bound appearances, and
 * PortalAnchor compares stored positions.
 */
using System.Collections.Generic;

namespace Beyond.Core;

public static class OdinTributeAffixRules {
  public static IReadOnlyList<string> Prefixes { get; } = System.Array.AsReadOnly(new[] {
    "weapon.added-lightning",
    "tree.damagepct-elemental.w", "weapon.local-damage"
  });
  public static IReadOnlyList<string> Suffixes { get; } = System.Array.AsReadOnly(new[] {
    "weapon.shock-build", "weapon.shock-effect", "weapon.local-crit",
    "weapon.local-crit-flat", "weapon.local-attack-speed"
  });

  /// <summary>
  /// Ordinal linear search of the fixed prefix or suffix list.
  /// </summary>
  public static bool Allowed(string id, bool prefix) {
    foreach (string entry in prefix ? Prefixes : Suffixes) if (entry == id) return true;
    return false;
  }

  /// <summary>
  /// A local modifier must list Item as its first subject, which is then skipped; one remaining
  /// subject is compared, none reads as empty, and two or more read as multiple, which no id
  /// accepts. Local with subjects Item and Lightning gives subject Lightning. A scale that is not
  /// finite and positive always fails.
  /// </summary>
  public static bool MatchesTheme(
    string id, string stat, string form, IReadOnlyList<string> subjects,
    bool local, float scale) {
    if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f) return false;
    int expected = local ? 1 : 0;
    if (local && (subjects.Count == 0 || subjects[0] != "Item")) return false;
    string subject = (subjects.Count - expected) switch {
      1 => subjects[expected], 0 => "", _ => "multiple",
    };
    return id switch {
      "weapon.added-lightning" => local && stat == "DamagePct" &&
        form == "Flat" && subject == "Lightning",
      "tree.damagepct-elemental.w" => !local && stat == "DamagePct" &&
        form == "Native" && subject == "Elemental",
      "weapon.local-damage" => local && stat == "DamagePct" &&
        form == "Inc" && subject == "",
      "weapon.shock-build" => local && stat == "AilmentBuildPct" &&
        form == "Inc" && subject == "Shock",
      "weapon.shock-effect" => !local && stat == "AilmentEffectPct" &&
        form == "Inc" && subject == "Shock",
      "weapon.local-crit" => local && stat == "CritChance" && form == "Inc" && subject == "",
      "weapon.local-crit-flat" => local && stat == "CritChance" && form == "Flat" && subject == "",
      "weapon.local-attack-speed" => local && stat == "AttackSpeedPct" &&
        form == "Inc" && subject == "",
      _ => false,
    };
  }

  /// <summary>
  /// Throws ArgumentException for a pool longer than the allowed list, an id not on it, a duplicate
  /// id, or a tier mask outside 1 to 3.
  /// </summary>
  static void Validate(IReadOnlyList<Candidate> pool, bool prefix) {
    if (pool.Count > (prefix ? Prefixes.Count : Suffixes.Count))
      throw new System.ArgumentException("Unbounded tribute pool.");
    HashSet<string> ids = new(System.StringComparer.Ordinal);
    foreach (Candidate candidate in pool) {
      bool invalid = !Allowed(candidate.Id, prefix) || !ids.Add(candidate.Id);
      if (!invalid) {
        int mask = candidate.TierMask;
        invalid = mask is < 1 or > 3;
      }
      if (invalid) throw new System.ArgumentException("Invalid tribute candidate.");
    }
  }

  public static Pick[] Select(
    IReadOnlyList<Candidate> prefixes, IReadOnlyList<Candidate> suffixes,
    System.Random rng) {
    Validate(prefixes, true);
    Validate(suffixes, false);
    // Pairs every unordered prefix pair with every unordered suffix pair and keeps those whose
    // four groups all differ; three prefixes and five suffixes allow at most 3 × 10 = 30
    // combinations.
    List<(int, int, int, int)> combinations = new();
    for (int p0 = 0; p0 < prefixes.Count; p0++)
      for (int p1 = p0 + 1; p1 < prefixes.Count; p1++)
        for (int s0 = 0; s0 < suffixes.Count; s0++)
          for (int s1 = s0 + 1; s1 < suffixes.Count; s1++) {
            HashSet<string> groups = new(System.StringComparer.Ordinal) {
              prefixes[p0].Group, prefixes[p1].Group,
              suffixes[s0].Group, suffixes[s1].Group
            };
            if (groups.Count == 4) combinations.Add((p0, p1, s0, s1));
          }
    // Reached when either pool has fewer than two entries or every combination repeats a group.
    if (combinations.Count == 0)
      throw new System.InvalidOperationException("No compatible four-affix lightning tribute.");
    // Each valid combination is equally likely; the same rng then sets the tiers, so a seeded
    // result depends on this order of draws.
    var selected = combinations[rng.Next(combinations.Count)];
    Candidate[] items = {
      prefixes[selected.Item1], prefixes[selected.Item2],
      suffixes[selected.Item3], suffixes[selected.Item4]
    };
    Pick[] result = new Pick[items.Length];
    for (int i = 0; i < items.Length; i++) {
      // Mask 1 gives T1, mask 2 gives T2, and mask 3 picks either with equal odds.
      int tier = items[i].TierMask == 3 ? rng.Next(2) :
        items[i].TierMask == 1 ? 0 : 1;
      result[i] = new Pick(items[i].Id, tier == 0 ? "T1" : "T2");
    }
    return result;
  }

  public sealed class Candidate {
    public Candidate(string id, string group, int tierMask) {
      // A null or empty group falls back to the id, so such a candidate clashes only with itself.
      Id = id; Group = string.IsNullOrEmpty(group) ? id : group; TierMask = tierMask;
    }
    public string Id { get; }
    public string Group { get; }
    public int TierMask { get; }
  }
  public readonly struct Pick {
    public Pick(string id, string tier) { Id = id; Tier = tier; }
    public string Id { get; }
    public string Tier { get; }
  }
}

/// <summary>
/// Legacy names are LegacyPrefix plus a native name, and indexes outside Names throw from the
/// array.
/// </summary>
public static class OdinTributeIdentity {
  public const string LegacyPrefix = "Beyond_Allfather_";
  public const string MigrationKey = "mellarel.beyond.tribute.native.v1";
  public static int Count => Names.Length;

  static readonly string[] Names = {
    "MaceEldnerLightning", "SwordNiedhoggLightning",
    "THSwordSlayerLightning", "AxeBerzerkrLightning",
    "BowAshlandsStorm", "CrossbowRipperLightning", "StaffLightning"
  };
  public static string Native(int index) => Names[index];
  public static string Legacy(int index) => LegacyPrefix + Native(index);
  public static bool IsNative(string name) {
    foreach (string item in Names) if (string.Equals(name, item, System.StringComparison.Ordinal))
      return true;
    return false;
  }
  /// <summary>
  /// Checks every index for an exact ordinal match; native is empty on failure.
  /// </summary>
  public static bool TryNative(string legacy, out string native) {
    for (int i = 0; i < Names.Length; i++)
      if (string.Equals(legacy, Legacy(i), System.StringComparison.Ordinal)) {
        native = Names[i]; return true;
      }
    native = ""; return false;
  }
  /// <summary>
  /// Copies source, or starts empty when it is null, and leaves source unchanged. The legacy and
  /// native names must be a known pair. The evidence records format 1, the legacy name, and the
  /// origin only when ItemOrigin.Valid accepts it for that legacy name.
  /// </summary>
  public static Dictionary<string, string> ConvertedMetadata(
    string legacy, string native, IDictionary<string, string> source) {
    if (!TryNative(legacy, out string expected) || expected != native)
      throw new System.ArgumentException("Unrecognized tribute conversion.");
    Dictionary<string, string> result = source == null
      ? new Dictionary<string, string>() : new Dictionary<string, string>(source);
    bool hasOrigin = result.TryGetValue("mellarel.beyond.origin.v1", out string origin) &&
      ItemOrigin.Valid(origin, legacy);
    string evidence = "1|" + legacy + "|" + (hasOrigin ? origin : "");
    // Repeating the conversion with the same input gives the same evidence and succeeds; different
    // stored evidence throws instead of being overwritten.
    if (result.TryGetValue(MigrationKey, out string existing) && existing != evidence)
      throw new System.InvalidOperationException(
        "Conflicting tribute conversion evidence; keep the legacy item unchanged.");
    result[MigrationKey] = evidence;
    if (hasOrigin) {
      // Relies on ItemOrigin.Valid having accepted the value; its second and third fields go to
      // ItemOrigin.Create with the native name.
      string[] parts = origin.Split('|');
      result["mellarel.beyond.origin.v1"] = ItemOrigin.Create(parts[1], parts[2], native);
    }
    return result;
  }
}

public static class OdinTributeRules {
  public const int WeaponCount = 2;
  public const int ItemLevel = 130;
  public const double StormLeadSeconds = 12.0;
  public const double SettledStormSeconds = 3.0;
  public const double StormFallbackSeconds = 25.0;

  /// <summary>
  /// The native maximum must be 1 to 98, and the result is two above it, so 4 gives 6.
  /// </summary>
  public static int RewardQuality(int nativeMaximum) {
    if (nativeMaximum <= 0 || nativeMaximum >= 99)
      throw new System.ArgumentOutOfRangeException(nameof(nativeMaximum));
    return nativeMaximum + 2;
  }

  /// <summary>
  /// Maps a roll in 0 to count minus 2 onto every index except first: with first 2, roll 1 gives 1
  /// and roll 2 gives 3, so uniform rolls give a uniform second weapon distinct from the first.
  /// </summary>
  public static int SecondIndex(int first, int roll, int count) {
    if (count < WeaponCount || first < 0 || first >= count || roll < 0 || roll >= count - 1)
      throw new System.ArgumentOutOfRangeException();
    return roll < first ? roll : roll + 1;
  }

  /// <summary>
  /// Always waits 12 seconds; after that it is ready at once when headless, after 3 settled
  /// seconds, or at 25 seconds regardless.
  /// </summary>
  public static bool StormReady(double age, double settled, bool headless) => !double.IsNaN(age) &&
    !double.IsInfinity(age) && age >= StormLeadSeconds &&
    (headless || age >= StormFallbackSeconds ||
    !double.IsNaN(settled) && !double.IsInfinity(settled) && settled >= SettledStormSeconds);
}

/// A deliberate fixed-body Norn appearance produced by one reward floor.
public sealed class PinnacleAppearance {
  internal PinnacleAppearance(int floor, string target, string source,
    string previousBody) {
    Floor = floor; Target = target; Source = source; PreviousBody = previousBody;
  }
  public int Floor { get; }
  public string Target { get; }
  public string Source { get; }
  public string PreviousBody { get; }
}



/// The Norn appearances and their inclusion floors.
public static class PinnacleAppearances {
  /// <summary>
  /// Floor 20 reuses the three appearances of floors 15 to 17 under new targets.
  /// </summary>
  public static readonly IReadOnlyList<PinnacleAppearance> All =
    System.Array.AsReadOnly(new[] {
      new PinnacleAppearance(15, "mellarel.beyond.f15_rungard", "PT_Rungard", "StoneGolem"),
      new PinnacleAppearance(16, "mellarel.beyond.f16_morgrim", "PT_Morgrim", "StoneGolem"),
      new PinnacleAppearance(17, "mellarel.beyond.f17_mother", "PT_MistMother", "SeekerBrute"),
      new PinnacleAppearance(20, "mellarel.beyond.f20_rungard", "PT_Rungard", "StoneGolem"),
      new PinnacleAppearance(20, "mellarel.beyond.f20_mother", "PT_MistMother", "SeekerBrute"),
      new PinnacleAppearance(20, "mellarel.beyond.f20_morgrim", "PT_Morgrim", "StoneGolem"),
    });

  /// <summary>
  /// Returns null when no target matches.
  /// </summary>
  public static PinnacleAppearance ForTarget(string prefab) =>
    System.Linq.Enumerable.FirstOrDefault(
      All, p => p.Target == prefab);
}

/// <summary>
/// Valid keeps coordinates within 32768 horizontally, from -100 up to but not including 1000
/// vertically, and yaw within 360.
/// </summary>
public readonly struct PortalAnchor {
  public readonly float X, Y, Z, Yaw;
  public PortalAnchor(float x, float y, float z, float yaw) {
    X = x; Y = y; Z = z; Yaw = yaw;
  }
  static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
  public bool Valid => Finite(X) && Finite(Y) && Finite(Z) && Finite(Yaw) &&
    System.Math.Abs(X) <= 32768f && System.Math.Abs(Z) <= 32768f &&
    Y >= -100f && Y < 1000f && System.Math.Abs(Yaw) <= 360f;
  public bool Near(float x, float y, float z, float radius) {
    if (!Valid || !Finite(x) || !Finite(y) || !Finite(z) || !Finite(radius) || radius <= 0)
      return false;
    // Differences are taken in double, and squared distance is compared against the squared radius
    // without a square root.
    double dx = (double)X - x, dy = (double)Y - y, dz = (double)Z - z;
    return dx * dx + dy * dy + dz * dz <= (double)radius * radius;
  }
  /// <summary>
  /// Both anchors must be valid, with positions within 0.1 and yaws differing by less than 0.1.
  /// </summary>
  public bool Matches(PortalAnchor other) => Valid && other.Valid &&
    Near(other.X, other.Y, other.Z, .1f) && System.Math.Abs(Yaw - other.Yaw) < .1f;
}
