/*
 * Decides whether a frozen Uber Tablet run, or a corrupted Tablet run above tier 10, spawns the
 * Uber Balrog, and builds the identities and floor pads for its player images. MatchesOfferedDraft
 * accepts a frozen snapshot only if it equals the offered draft or appends exactly one eligibility
 * marker row. Enabled, MirrorPhaseCount and CreatureFor read the decoded Tablet and throw on a
 * snapshot that fails to decode. Selected turns a digest of the run into a deterministic 10
 * percent roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Collections.ObjectModel;

namespace Beyond.Core;

/// <summary>Native Uber Rift corruption, eligibility checkpoints and server seal.</summary>
public static class EmpoweredUberBossRules {
  public const string Revision = "empowered-uber-balrog-1";
  public const string LegacyIntrinsicId = "tablet.uber-balrog";
  public const string IntrinsicId = "tablet.uber-balrog-v2";
  public const string CheckpointIntrinsicId = "tablet.checkpoint-balrog-v1";
  public const string CheckpointRevision = "rift-checkpoint-balrog-1";
  public const int ChanceBasisPoints = 1000, ModifierCount = 0;
  public const long CheckpointOrdinal = 9L;
  public const string CreatureId = "uber_balrog", PackId = "uber_balrog_checkpoint";
  public const int NativeLevel = 1, MaximumImages = 16, MirrorPhases = 2;
  /// <summary>Per-run exact lifetime spawn cap that keeps native images mortal.</summary>
  public const int MaximumImageBirths = 32;
  public const int LivingLimit = 100;

  /// <summary>
  /// Takes the same arguments as LegacyCreature plus MaximumImageBirths at the end; CreatureFor
  /// chooses between the two by the decoded mirror phase count.
  /// </summary>
  public static RiftEncounterCreature Creature { get; } = new(CreatureId,
    "Beyond_Balrog", "Troll", 1.35f, 8f, true, "FrozenKing_p3", null, false, false,
    MaximumImages, MaximumImageBirths);
  /// <summary>Retail body-only pack exact to this revision; never use it for new seals.</summary>
  public static RiftEncounterCreature LegacyCreature { get; } = new(CreatureId,
    "Beyond_Balrog", "Troll", 1.35f, 8f, true, "FrozenKing_p3", null, false, false,
    MaximumImages);

  public static EmpoweredRiftModifierData Intrinsic() => new() {
    id = IntrinsicId,
    tier = 1,
    values = [ChanceBasisPoints],
  };

  /// <summary>The exact retired marker, still recognized for Rift eligibility.</summary>
  public static EmpoweredRiftModifierData LegacyIntrinsic() => new() {
    id = LegacyIntrinsicId, tier = 1, values = [ChanceBasisPoints],
  };

  /// <summary>The frozen deterministic checkpoint marker stacked after normal Uber corruption.</summary>
  public static EmpoweredRiftModifierData IntrinsicForCheckpoints() => new() {
    id = CheckpointIntrinsicId, tier = 1, values = [ChanceBasisPoints],
  };

  /// <summary>Validates that the frozen snapshot only appends the exact eligibility marker.</summary>
  public static bool MatchesOfferedDraft(EmpoweredRiftSnapshot draft,
      EmpoweredRiftSnapshot frozen) {
    // Compares the first count rows pairwise by ID, tier and value sequence; it is only called
    // after frozen is known to have at least count rows.
    bool SameOriginalRows(int count) {
      for (int row = 0; row < count; row++) {
        var before = draft.Modifiers[row];
        var after = frozen.Modifiers[row];
        if (before.Id != after.Id || before.Tier != after.Tier ||
            !before.Values.SequenceEqual(after.Values)) {
          return false;
        }
      }
      return true;
    }
    if (draft is null || frozen is null || !draft.Binding.Matches(frozen.Binding) ||
        draft.Prefab != frozen.Prefab || draft.MetadataDigest != frozen.MetadataDigest ||
        !EmpoweredTabletRules.TryDecode(draft, out var draftTablet, out _) ||
        !EmpoweredTabletRules.TryDecode(frozen, out var frozenTablet, out _)) {
      return false;
    }
    // An equal row count means no marker was appended, so every row must match unchanged.
    if (draft.Modifiers.Count == frozen.Modifiers.Count) {
      return SameOriginalRows(draft.Modifiers.Count);
    }
    // A draft that already carries an eligibility marker is never marked again.
    if (draft.Modifiers.Any(row => EligibilityId(row.Id)) ||
        frozen.Modifiers.Count != draft.Modifiers.Count + 1 ||
        !SameOriginalRows(draft.Modifiers.Count)) {
      return false;
    }
    var target = frozen.Modifiers[^1];
    // A checkpoint marker needs an explicit corrupted tier above 10, and a legacy or v2 marker
    // needs an Uber Tablet. Either way the row must be tier 1 with a single value equal to
    // ChanceBasisPoints.
    return ((target.Id == CheckpointIntrinsicId
        ? draftTablet.HasExplicitTier && draftTablet.IsCorrupted && draftTablet.RiftTier > 10
        : draftTablet.IsUber && target.Id is LegacyIntrinsicId or IntrinsicId)) &&
      target.Tier == 1 && target.Values is { Count: 1 } && target.Values[0] == ChanceBasisPoints;
  }

  /// <summary>Recognized authored markers; continuous-run checkpoints own their subset.</summary>
  public static bool EligibilityId(string id) =>
    id == LegacyIntrinsicId || id == IntrinsicId || id == CheckpointIntrinsicId;

  /// <summary>True only for the isolated rare per-checkpoint chance rule.</summary>
  public static bool IsCheckpointRule(EmpoweredRiftSnapshot snapshot) {
    if (snapshot is null) {
      return false;
    }
    // A snapshot that fails to decode throws instead of returning false, so only null gives false.
    if (!EmpoweredTabletRules.TryDecode(snapshot, out _, out string? reason)) {
      throw new ArgumentException(reason, nameof(snapshot));
    }
    return snapshot.Modifiers.Any(row => row.Id == CheckpointIntrinsicId);
  }

  public static int MirrorPhaseCount(EmpoweredRiftSnapshot? snapshot) {
    if (snapshot is null) {
      return 0;
    }
    if (!EmpoweredTabletRules.TryDecode(snapshot, out var tablet, out string? reason)) {
      throw new ArgumentException(reason, nameof(snapshot));
    }
    return tablet.UberBalrogPhases;
  }

  /// <summary>
  /// One phase selects the legacy body-only pack and two phases select the current pack; zero or
  /// any other count throws.
  /// </summary>
  public static RiftEncounterCreature CreatureFor(EmpoweredRiftSnapshot? snapshot) =>
    MirrorPhaseCount(snapshot) switch {
      1 => LegacyCreature,
      2 => Creature,
      _ => throw new ArgumentException(
        "A frozen Balrog eligibility marker is required.", nameof(snapshot)),
    };

  public static bool Enabled(EmpoweredRiftSnapshot? snapshot) {
    if (snapshot is null) {
      return false;
    }
    if (!EmpoweredTabletRules.TryDecode(snapshot, out var tablet, out string? reason)) {
      throw new ArgumentException(reason, nameof(snapshot));
    }
    return tablet.UberBalrogChanceBasisPoints == ChanceBasisPoints;
  }

  /// <summary>Whether the run's deterministic 10 percent chance hits this boss and checkpoint.</summary>
  public static bool Selected(EmpoweredRiftSnapshot? snapshot) => Selected(snapshot, CheckpointOrdinal);

  /// <summary>Per-checkpoint replacement or the first boss checkpoint for the marked run.</summary>
  public static bool Selected(EmpoweredRiftSnapshot? snapshot, long checkpoint) {
    // Only boss checkpoints from 9 up to the counter bound, ending in 9, can roll.
    if (checkpoint < CheckpointOrdinal || checkpoint > 2305843009213693950L ||
        checkpoint % 10L is not CheckpointOrdinal) {
      return false;
    }
    bool perCheckpoint = snapshot?.Modifiers.Any(row => row.Id == CheckpointIntrinsicId) is true;
    // Without the per-checkpoint marker, only checkpoint 9 can be selected. With it, every boss
    // checkpoint rolls separately.
    if (!perCheckpoint && checkpoint is not CheckpointOrdinal) {
      return false;
    }
    // A null snapshot stops here.
    if (!Enabled(snapshot)) {
      return false;
    }
    // The first 8 hex characters of the digest give a 32-bit value. Multiplying by 10000 and
    // shifting right by 32 scales it to 0..9999, and values below 1000 are selected. For example,
    // 0x19999999 maps to 999 and is selected, while 0x1999999A maps to 1000 and is not. Checkpoint
    // runs hash the checkpoint as well, so each checkpoint gets its own roll.
    return uint.Parse(RiftDigest.Compute(writer => {
      writer.Write(perCheckpoint ? CheckpointRevision : Revision);
      writer.Write(snapshot!.ContentHash);
      writer.Write(snapshot.Binding.Run);
      if (perCheckpoint) {
        writer.Write(checkpoint);
      }
    })[..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture) * 10000UL >> 32 <
      ChanceBasisPoints;
  }

  /// <summary>Alias naming the per-checkpoint replacement decision.</summary>
  public static bool ReplacesCheckpoint(EmpoweredRiftSnapshot? snapshot, long checkpoint) =>
    Selected(snapshot, checkpoint);

  /// <summary>Exact durable server identity of one random player image.</summary>
  public static string ImageIdentity(string run, string encounters, long bossUser,
      uint bossId, int index, long source) {
    // An identity is issued only for a well-formed run and encounter digest, non-zero boss and
    // source values, and an index from 1 to MaximumImageBirths.
    if (!ServerCharacterCheckpointState.GuidIdentity(run) ||
        !RecreationCommit.Digest(encounters) || bossUser == 0 || bossId == 0 ||
        index is < 1 or > MaximumImageBirths ||
        source == 0) {
      throw new ArgumentException("Invalid exact Uber Balrog image identity.");
    }
    // Writes a fixed tag and then the fields in a fixed order; changing either one changes every
    // identity produced.
    return RiftDigest.Compute(writer => {
      writer.Write("uber-balrog-image-1");
      writer.Write(run);
      writer.Write(encounters);
      writer.Write(bossUser);
      writer.Write(bossId);
      writer.Write(index);
      writer.Write(source);
    });
  }

  internal static ReadOnlyCollection<RiftBattlePad> MirrorPads(RiftRoomBlueprint room,
      IReadOnlyList<RiftEncounterActor> actors) {
    // Returns exactly MaximumImages pads or throws; it never returns a partial list.
    var result = new List<RiftBattlePad>(MaximumImages);
    const float reserve = 1.75f;
    // The grid stays at least 3 inside the half extent and at most 22 from the centre. For a half
    // extent of 20 the bound is 17, so each axis runs -17, -14, ..., 13, 16.
    int bound = Math.Min(22, room.HalfExtent - 3);
    var ordered = new List<(int X, int Z)>();
    for (int z = -bound; z <= bound; z += 3) {
      for (int x = -bound; x <= bound; x += 3) {
        // Keeps only points farther than 6 from both centre lines, so no pad lies within 6 of
        // either axis.
        if (Math.Abs(x) > 6 && Math.Abs(z) > 6) {
          ordered.Add((x, z));
        }
      }
    }
    // Sorting by squared distance, then Z, then X makes the nearest-first order deterministic when
    // distances tie.
    foreach (var point in ordered.OrderBy(value => value.X * value.X + value.Z * value.Z)
      .ThenBy(value => value.Z).ThenBy(value => value.X)) {
      float height = room.Natural?.HeightAt(point.X, point.Z) ?? 0f;
      var pad = new RiftBattlePad(point.X, point.Z, 0.5f, false, height, 0.5f);
      // A pad is kept only on supported floor with room for the mirror body. It must also keep the
      // actor's body radius plus 0.75 clear of every actor and stay 1.75 from earlier pads.
      // Overlap compares strictly, so a distance exactly equal to the reserve passes.
      if (RiftStreamDensityRules.Supported(room, pad.X, pad.Height, pad.Z, 0.5f) &&
          RiftStreamDensityRules.BodyClear(room, pad, QuestBalrogPlan.MirrorCreature) &&
          !actors.Any(actor => Overlap(pad.X - actor.X, pad.Z - actor.Z,
            0.5f + actor.BodyRadius + 0.75f)) &&
          !result.Any(previous => Overlap(
            pad.X - previous.X, pad.Z - previous.Z, reserve))) {
        result.Add(pad);
        if (result.Count == MaximumImages) {
          return result.AsReadOnly();
        }
      }
    }
    // This is reached when the grid runs out before 16 pads qualify.
    throw new InvalidOperationException(
      "The Uber Balrog arena cannot reserve every player image on clear supported floor.");
  }

  static bool Overlap(float x, float z, float reserve) => x * x + z * z < reserve * reserve;
}
