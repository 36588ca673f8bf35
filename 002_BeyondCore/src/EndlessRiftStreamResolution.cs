/*
 * Tracks the stage progress of an encounter, checks boss checkpoint ordinals, and finds a route
 * for the endless Rift. Boss checkpoints are ordinals ending in 9 (9, 19, 29, ...).
 * EndlessCheckpointPolicy advances them by 10, starting from -1, which means no boss has been
 * completed. EndlessBossChoice records one boss room and its cleared flag per checkpoint.
 * EndlessRiftGuidance.TryCreate takes those choices, searches breadth-first from the occupied room
 * past the latest boss, and cuts the route at the first room that is not ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Beyond.Core;

/// <summary>Stage progress of one floor encounter.</summary>
public sealed class EncounterProgress {
  public EncounterProgress(int total) {
    if (total <= 0) {
      throw new ArgumentOutOfRangeException(nameof(total));
    }
    Total = total;
  }
  public int Total { get; }
  public int CompletedStages { get; private set; }
  public bool Stopped { get; private set; }
  public bool Complete => CompletedStages == Total;

  public void CompleteStage() {
    // Once the encounter is stopped or complete the count is frozen, so further calls do nothing
    // and CompletedStages never exceeds Total.
    if (!Stopped && !Complete) {
      CompletedStages++;
    }
  }

  public void Stop() => Stopped = true;

  public string Describe(Func<int, string> title) {
    // Completion takes precedence over Stop, so a floor stopped after its last stage still reads
    // FLOOR COMPLETE.
    if (Complete) {
      return "FLOOR COMPLETE";
    }
    return Stopped
      ? "FLOOR ENDED"
      : title(CompletedStages) + "\nSTAGES CLEARED " +
        CompletedStages.ToString() + " / " + Total.ToString();
  }
}

/// <summary>One retained boss checkpoint result.</summary>
public sealed class EndlessBossChoice {
  public EndlessBossChoice(long checkpoint, long roomId, long epoch, bool cleared) {
    if (checkpoint < 9L ||
        checkpoint % 10L != 9L ||
        checkpoint > 2305843009213693950L) {
      throw new ArgumentOutOfRangeException(nameof(checkpoint));
    }
    // The room must be the checkpoint's spine room or the room right after it.
    long spine = EndlessRiftStreamPlanner.SpineId(checkpoint);
    if (roomId != spine && roomId != spine + 1L) {
      throw new ArgumentOutOfRangeException(nameof(roomId));
    }
    if (epoch <= 0L) {
      throw new ArgumentOutOfRangeException(nameof(epoch));
    }
    Checkpoint = checkpoint;
    RoomId = roomId;
    Epoch = epoch;
    Cleared = cleared;
  }
  public long Checkpoint { get; }
  public long RoomId { get; }
  public long Epoch { get; }
  public bool Cleared { get; }
}

/// <summary>Overflow-safe forward boss checkpoint ordering.</summary>
public static class EndlessCheckpointPolicy {
  public static long NextBoss(long completedBoss) {
    ValidateCompleted(completedBoss);
    // With -1 the first boss is checkpoint 9; otherwise 19 is followed by 29.
    if (completedBoss == -1L) {
      return 9L;
    }
    // This ceiling keeps completedBoss + 10 within the upper bound that ValidateBoss enforces.
    if (completedBoss > 2305843009213693940L) {
      throw new InvalidOperationException(
        "The Rift checkpoint counter reached its safe limit. Use the outdoor escape.");
    }
    return completedBoss + 10L;
  }

  public static long ClampForward(long completedBoss, long candidate) {
    if (candidate is < 0 or > 2305843009213693950L) {
      throw new ArgumentOutOfRangeException(nameof(candidate));
    }
    // A candidate past the next boss is pulled back to it. For example, completed boss 19 with
    // candidate 45 gives 29, while candidate 12 stays 12.
    return Math.Min(candidate, NextBoss(completedBoss));
  }

  public static bool CanRetireBoss(long completedBoss, long bossOrdinal) {
    ValidateCompleted(completedBoss);
    ValidateBoss(bossOrdinal, nameof(bossOrdinal));
    return bossOrdinal <= completedBoss;
  }

  static void ValidateCompleted(long completedBoss) {
    // -1 is the only non-boss value accepted.
    if (completedBoss != -1L) {
      ValidateBoss(completedBoss, nameof(completedBoss));
    }
  }

  static void ValidateBoss(long ordinal, string parameter) {
    if (ordinal < 9L ||
        ordinal > 2305843009213693950L ||
        ordinal % 10L != 9L) {
      throw new ArgumentOutOfRangeException(parameter);
    }
  }
}

/// <summary>Navigation from the occupied room toward the room after the latest cleared boss.</summary>
public sealed class EndlessRiftGuidance {
  EndlessRiftGuidance(long[] rooms, bool preparing) {
    Rooms = Array.AsReadOnly(rooms);
    Preparing = preparing;
  }
  public IReadOnlyList<long> Rooms { get; }
  public bool Preparing { get; }
  /// <summary>
  /// Returns -1 when the route holds only the occupied room.
  /// </summary>
  public long NextRoom => Rooms.Count > 1 ? Rooms[1] : -1L;

  /// <summary>Finds the path past the latest cleared boss, cut at the first room not yet ready.</summary>
  public static bool TryCreate(long occupied, IReadOnlyList<EndlessBossChoice> choices,
      Func<long, bool> roomReady, out EndlessRiftGuidance? guidance) {
    guidance = null;
    if (roomReady is null) {
      throw new ArgumentNullException(nameof(roomReady));
    }
    // Fails when the occupied room does not decode, when more than 8 choices are given, or when
    // the occupied room itself is not ready.
    if (!EndlessRiftStreamPlanner.TryDecode(occupied, out long checkpoint, out _) ||
        choices is not { Count: <= 8 } ||
        !roomReady(occupied)) {
      return false;
    }
    var keys = new HashSet<long>();
    EndlessBossChoice? selected = null;
    long occupiedSpine = EndlessRiftStreamPlanner.TravelSpineOrdinal(occupied);
    foreach (var choice in choices) {
      // A null or duplicate checkpoint rejects the whole set; otherwise the highest checkpoint
      // becomes the reference boss.
      if (choice is null || !keys.Add(choice.Checkpoint)) {
        return false;
      }
      if (selected is null || choice.Checkpoint > selected.Checkpoint) {
        selected = choice;
      }
    }
    // The reference boss must be cleared, and the occupied room must lie on spines from 4 before
    // it to 1 after it. The checkpoint ceiling keeps checkpoint + 2 in range.
    if (selected is null || !selected.Cleared ||
        selected.Checkpoint > 2305843009213693948L ||
        occupiedSpine < selected.Checkpoint - 4L ||
        occupiedSpine > selected.Checkpoint + 1L ||
        checkpoint > selected.Checkpoint) {
      return false;
    }
    // For checkpoint 19, rooms on spines 15 to 21 are explored, and the target is the spine room
    // of 21.
    long minimumSpine = selected.Checkpoint - 4L;
    long maximumSpine = selected.Checkpoint + 2L;
    long target = EndlessRiftStreamPlanner.SpineId(maximumSpine);
    // The parents map also serves as the visited set; -1 marks the start and ends path rebuilding.
    var parents = new Dictionary<long, long> { [occupied] = -1L };
    var queue = new Queue<long>();
    queue.Enqueue(occupied);
    while (queue.Count > 0 && !parents.ContainsKey(target)) {
      long current = queue.Dequeue();
      foreach (long next in EndlessRiftStreamPlanner.Neighbours(current)) {
        long axis = EndlessRiftStreamPlanner.TravelSpineOrdinal(next);
        if (axis < minimumSpine || axis > maximumSpine || parents.ContainsKey(next)) {
          continue;
        }
        if (!EndlessRiftStreamPolicy.EdgePassable(current, next, choices)) {
          continue;
        }
        // The search aborts once 64 rooms have been discovered, which bounds the work per call.
        if (parents.Count >= 64) {
          return false;
        }
        parents.Add(next, current);
        queue.Enqueue(next);
      }
    }
    if (!parents.ContainsKey(target)) {
      return false;
    }
    var path = new List<long>();
    long node = target;
    while (node >= 0L) {
      path.Add(node);
      node = parents[node];
    }
    path.Reverse();
    // The first room whose ID divided by 4 exceeds the checkpoint is the preparation room. Index 0
    // is the occupied room, so finding it there, or not at all, fails.
    int preparation = path.FindIndex(id => id / 4L > selected.Checkpoint);
    if (preparation < 1) {
      return false;
    }
    path.RemoveRange(preparation + 1, path.Count - preparation - 1);
    int ready = 1;
    // Index 0 was checked before the search. The route stops before the first room that is not
    // ready, and Preparing reports that the route was cut.
    while (ready < path.Count && roomReady(path[ready])) {
      ready++;
    }
    guidance = new EndlessRiftGuidance(path.GetRange(0, ready).ToArray(), ready < path.Count);
    return true;
  }
}
