/*
 * Tracks progress through three chained quests and one reward claim, and turns bedrock scenery
 * into wall barriers around a quest's landscape. QuestExpeditionProgress is a state machine: Begin
 * opens a run, the objective methods set bits in Objectives in a fixed order, finishing quest 1 or
 * 2 raises NextQuest, and a finished quest 3 can be claimed through BeginClaim followed by
 * ConfirmClaim, RejectUnapplied or ResolveAbandoned. QuestLandscapeBoundary.Build takes the
 * exposed outline edges of the bedrock footprints, links them into closed loops and emits one
 * QuestBoundaryBarrier per edge.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;

namespace Beyond.Core {
public sealed class QuestExpeditionProgress {
    public int NextQuest { get; private set; } = 1;
    public string Run { get; private set; } = "";
    public string ClaimAttempt { get; private set; } = "";
    public int Quest { get; private set; }
    public int Objectives { get; private set; }
    public bool Claiming { get; private set; }
    public bool Used { get; private set; }
    /// <summary>
    /// Set by Depart for the current run; it blocks RewardReady, resuming the run and every
    /// objective change until Begin starts a new run or SelectDeveloperChapter clears it.
    /// </summary>
    private bool _departed;
    public bool RewardReady => !_departed && Quest == 3 && Objectives == Required(3) && !Used;

    /// <summary>
    /// Returns a bitmask of the objectives a quest needs: 3 is bits 0 and 1, 7 is bits 0 to 2, and
    /// any other quest gets 0.
    /// </summary>
    public static int Required(int quest) => quest == 1 ? 3 : quest == 2 ? 7 : quest == 3 ? 3 : 0;

    /// <summary>
    /// Any quest and objective pair outside this table throws.
    /// </summary>
    public static (float X, float Z) ObjectivePoint(int quest, int objective) => (quest, objective) switch {
        (1, 0) => (30, 111), (1, 1) => (0, -10),
        (2, 0) => (0, 140), (2, 1) => (0, 140), (2, 2) => (0, -10),
        (3, 0) => (0, 27), (3, 1) => (0, 166.5f),
        _ => throw new ArgumentOutOfRangeException(nameof(objective))
    };
    /// <summary>
    /// A quest can be started only up to NextQuest, and never while a claim is pending.
    /// </summary>
    public bool Allows(int quest) => quest >= 1 && quest <= NextQuest && !Claiming;

    public bool SelectDeveloperChapter(int quest) {
        // Refuses while a claim is in flight or while an attempt exists that has not been
        // consumed.
        if (quest is < 1 or > 3 || Claiming || ClaimAttempt.Length > 0 && !Used) return false;
        NextQuest = quest; Quest = Objectives = 0; Run = ClaimAttempt = "";
        Used = false; _departed = false;
        return true;
    }
    public bool Begin(int quest, string run) {
        // The run id must parse as a GUID in "N" format, 32 hex digits with no hyphens.
        if (!Allows(quest) || !Guid.TryParseExact(run, "N", out _)) return false;
        // Beginning again with the same run is a resume: it changes nothing and succeeds only for
        // the same quest, not departed and not consumed.
        if (Run == run) return !_departed && Quest == quest && !Used;
        // A new run must be exactly NextQuest, even though Allows accepts lower quests.
        if (quest != NextQuest) return false;
        Quest = quest; Run = run; Objectives = 0; Used = false; ClaimAttempt = ""; _departed = false;
        return true;
    }
    public bool Complete(int quest, string run, int objective) {
        // Only quest 1 objective 0 and quest 3 objective 1 complete here; quest 2 advances only
        // through the rescue methods.
        if (_departed || Claiming || Used || Quest != quest || Run != run || objective is < 0 or > 2 ||
            quest == 1 && objective != 0 || quest == 2 || quest == 3 && objective != 1 || (Required(quest) & (1 << objective)) == 0)
            return false;
        // Lower bits are prerequisites. For example, after DefeatBalrog sets Objectives to 1,
        // Complete(3, run, 1) checks mask 1, sets Objectives to 3 and RewardReady becomes true.
        int required = (1 << objective) - 1;
        if ((Objectives & required) != required) return false;
        Objectives |= 1 << objective;
        // Quest 3 leaves NextQuest alone; the claim methods reset it to 1.
        if (Objectives == Required(quest) && quest < 3) NextQuest = quest + 1;
        return true;
    }
    public bool EscapeFirstMine(string run, bool eligible, bool alive, bool atEntrance) {
        // Needs exactly bit 0 of quest 1; success fills Objectives to 3 and unlocks quest 2.
        if (_departed || Claiming || Used || Quest != 1 || Run != run || Objectives != 1 ||
            !eligible || !alive || !atEntrance)
            return false;
        Objectives = Required(1);
        NextQuest = 2;
        return true;
    }
    /// <summary>
    /// Shared guard for the in-run actions: current quest and run, not departed, not claiming, not
    /// consumed, and the caller eligible and alive.
    /// </summary>
    private bool Current(int quest, string run, bool eligible, bool alive) =>
        !_departed && !Claiming && !Used && Quest == quest && Run == run && eligible && alive;
    public bool ShareInteraction(int quest, string run, int objective, bool eligible, bool alive) {
        if (!Current(quest, run, eligible, alive)) return false;
        // Marks the guards cleared, then joins with atCaptive true, so one call can set bits 0 and
        // 1 together.
        if (quest == 2 && objective == 1) { ClearRescueGuards(run, eligible, alive); return JoinRescue(run, eligible, alive, true); }
        return quest == 1 && objective == 0 || quest == 3 && objective == 1
            ? Complete(quest, run, objective) : false;
    }
    public bool ClearRescueGuards(string run, bool eligible, bool alive) {
        if (!Current(2, run, eligible, alive)) return false;
        Objectives |= 1;
        return true;
    }
    public bool JoinRescue(string run, bool eligible, bool alive, bool atCaptive) {
        // Joining the captive needs bit 0, the guards cleared, to be set first.
        if (!Current(2, run, eligible, alive) || !atCaptive || (Objectives & 1) == 0) return false;
        Objectives |= 2;
        return true;
    }
    public bool EscapeRescue(string run, bool eligible, bool alive, bool atEntrance, bool captiveArrived) {
        // Needs both earlier bits (value 3); success sets all three (7) and unlocks quest 3.
        if (!Current(2, run, eligible, alive) || !atEntrance || !captiveArrived || Objectives != 3) return false;
        Objectives = Required(2);
        NextQuest = 3;
        return true;
    }
    public bool DefeatBalrog(string run, bool eligible, bool alive) {
        if (!Current(3, run, eligible, alive)) return false;
        Objectives |= 1;
        return true;
    }
    public bool BeginClaim(string run, string attempt) {
        if (Run != run || !Guid.TryParseExact(attempt, "N", out _)) return false;
        // A retry with the same attempt while claiming returns true; a different attempt is
        // refused.
        if (Claiming) return ClaimAttempt == attempt;
        if (!RewardReady) return false;
        Claiming = true; ClaimAttempt = attempt;
        return true;
    }
    public bool RejectUnapplied(string run, string attempt) {
        // Ends the claim without paying. If the run has not departed, RewardReady holds again, so
        // a new claim can start; if it has departed, the reward is consumed.
        if (Run != run || ClaimAttempt != attempt || !Claiming || Used) return false;
        Claiming = false;
        if (_departed) {
            Used = true; NextQuest = 1;
        }
        return true;
    }
    public bool ConfirmClaim(string run, string attempt) {
        // Consumes the reward and sends the next run back to quest 1.
        if (Run != run || ClaimAttempt != attempt || !Claiming) return false;
        Claiming = false; Used = true; NextQuest = 1;
        return true;
    }
    public bool ResolveAbandoned(string run, string attempt) {
        // Does not require Claiming, so it also closes an attempt already rejected; either way the
        // reward is consumed.
        if (Run != run || ClaimAttempt.Length == 0 || ClaimAttempt != attempt) return false;
        Claiming = false; Used = true; NextQuest = 1;
        return true;
    }
public void ExpireDepartedClaim() {
        // Closes a claim that was left in flight when Depart ran.
        if (_departed && Claiming) { Claiming = false; Used = true; NextQuest = 1; }
    }
    public void Depart(string run) {
        // Departures from any other run are ignored.
        if (Run != run) return;
        _departed = true;
        // Durable claim resolution owns an in-flight transaction; do not orphan it.
        if (Claiming) return;
        // An untransacted or unproven victory attempt cannot leave the run claimable later.
        if (Quest == 3 && (Used || ClaimAttempt.Length > 0)) { NextQuest = 1; Used = true; }
        // A successful victory becomes a consumed receipt when the atomic claim completes. Other routes never pay.
        else if (Quest == 3) Objectives = 0;
    }
}

/// <summary>
/// Wall placed along one outline edge. For a=(0,0), b=(10,0): normal (0,1), center (5, 0.4), Yaw =
/// atan2(10, 0) = 90 degrees, Depth 10.3.
/// </summary>
public readonly struct QuestBoundaryBarrier {
    internal QuestBoundaryBarrier(Vector2 a, Vector2 b) {
        Vector2 delta = b - a;
        float length = delta.Length();
        // Left-hand unit normal of a→b; a zero-length edge would divide by zero, so Build passes
        // only edges longer than 0.015.
        Vector2 normal = new Vector2(-delta.Y, delta.X) / length;
        Vector2 center = (a + b) * .5f + normal * .4f; // on the landscape side of the boundary
        X = center.X; Z = center.Y;
        Yaw = MathF.Atan2(delta.X, delta.Y) * 180f / MathF.PI;
        Depth = length + .3f;
    }
    public float X { get; }
    public float Z { get; }
    public float Yaw { get; }
    public float Depth { get; }
    public float Width => 1.2f;
    public float Bottom => -32f;
    public float Top => 80f;
}

internal static class QuestLandscapeBoundary {
    internal static ReadOnlyCollection<QuestBoundaryBarrier> Build(int quest, IReadOnlyList<QuestSceneryPiece> pieces) {
        // Only Bedrock pieces shape the outline.
        var edges = Edges(pieces.Where(p => p.Kind == QuestSceneryKind.Bedrock).ToList());
        var output = new List<QuestBoundaryBarrier>();
        // Each pass of this loop uses up edges to form one closed loop.
        while (edges.Count > 0) {
            var chain = new List<(Vector2 A, Vector2 B)> { edges[0] };
            edges.RemoveAt(0);
            var start = chain[0].A;
            var end = chain[0].B;
            // The loop is closed once its end is within 0.12 of its start.
            while (Vector2.DistanceSquared(start, end) > .12f * .12f) {
                int next = -1;
                // Picks the edge whose start is nearest the current end, within 0.12; if none is
                // found, the outline is open and this throws with the gap distance.
                float nearest = .12f * .12f;
                for (int i = 0; i < edges.Count; i++) {
                    float d = Vector2.DistanceSquared(end, edges[i].A);
                    if (d < nearest) { nearest = d; next = i; }
                }
                if (next < 0) throw new InvalidOperationException("Quest " + quest + " containment outline is not closed at " + end + " (start " + start + ", nearest " + (edges.Count > 0 ? edges.Min(e => Vector2.Distance(end, e.A)) : -1f) + ").");
                var edge = edges[next];
                edges.RemoveAt(next);
                // The new edge starts at the previous end, which snaps small gaps so the chain
                // stays continuous.
                chain.Add((end, edge.B));
                end = edge.B;
            }
            foreach (var edge in chain) {
                if (Vector2.DistanceSquared(edge.A, edge.B) <= .015f * .015f) continue;
                output.Add(new QuestBoundaryBarrier(edge.A, edge.B));
            }
        }
        // Throws when there are no barriers or more than 512.
        if (output.Count == 0 || output.Count > 512) throw new InvalidOperationException("Quest containment exceeds its finite boundary budget.");
        return output.AsReadOnly();
    }

    private static List<(Vector2 A, Vector2 B)> Edges(List<QuestSceneryPiece> ground) {
        var footprints = ground.Select(p => {
            // Corner (u, v) maps to (X + c·u + s·v, Z − s·u + c·v); at yaw 90 (c=0, s=1) that is
            // (X + v, Z − u).
            double radians = p.Yaw * Math.PI / 180.0;
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return new[] { (-p.Width * .5, -p.Depth * .5), (-p.Width * .5, p.Depth * .5), (p.Width * .5, p.Depth * .5), (p.Width * .5, -p.Depth * .5) }
                .Select(v => (p.X + c * v.Item1 + s * v.Item2, p.Z - s * v.Item1 + c * v.Item2)).ToArray();
        }).ToArray();
        var output = new List<(Vector2 A, Vector2 B)>();
        var counted = new HashSet<(int, int, int, int)>();
        foreach (var footprint in footprints)
        for (int i = 0; i < 4; i++) {
            var a = footprint[i]; var b = footprint[(i + 1) % 4];
            double dx = b.Item1 - a.Item1, dz = b.Item2 - a.Item2, length = Math.Sqrt(dx * dx + dz * dz);
            // Test a line one millimetre inside the edge so neither a miter nor an offset seam
            // between adjacent footprints becomes a false gap.
            double px = a.Item1 - dz / length * .001, pz = a.Item2 + dx / length * .001;
            // Parameter range along the edge, starting as all of [0, 1]; each footprint that
            // covers part of the probe line removes that part, so what remains is the exposed
            // outline.
            var coveredIntervals = new List<(double A, double B)> { (0, 1) };
            foreach (var other in footprints) {
                // Clips the probe against each side of the convex footprint: side > 0 means
                // outside that side, and −side/motion is where the probe crosses it. A probe
                // parallel to a side and outside it cannot enter.
                double entered = 0, exited = 1;
                for (int j = 0; j < 4 && entered < exited; j++) {
                    var aa = other[j]; var bb = other[(j + 1) % 4];
                    double edgeX = bb.Item1 - aa.Item1, edgeZ = bb.Item2 - aa.Item2;
                    double side = edgeX * (pz - aa.Item2) - edgeZ * (px - aa.Item1);
                    double motion = edgeX * dz - edgeZ * dx;
                    if (Math.Abs(motion) < 1e-10) { if (side > 1e-9) { entered = 1; exited = 0; } }
                    else if (motion > 0) exited = Math.Min(exited, -side / motion);
                    else entered = Math.Max(entered, -side / motion);
                }
                // This footprint does not touch the probe.
                if (entered >= exited) continue;
                var next = new List<(double A, double B)>();
                foreach (var visible in coveredIntervals) {
                    if (exited <= visible.A || entered >= visible.B) { next.Add(visible); continue; }
                    // The parts before and after the covered span stay exposed.
                    if (entered > visible.A) next.Add((visible.A, entered));
                    if (exited < visible.B) next.Add((exited, visible.B));
                }
                coveredIntervals = next;
                // Fully covered edges stop early.
                if (coveredIntervals.Count == 0) break;
            }
            foreach (var interval in coveredIntervals) {
                // Drops exposed pieces shorter than 2 mm.
                if ((interval.B - interval.A) * length < .002) continue;
                var start = new Vector2((float)(a.Item1 + dx * interval.A), (float)(a.Item2 + dz * interval.A));
                var end = new Vector2((float)(a.Item1 + dx * interval.B), (float)(a.Item2 + dz * interval.B));
                // Endpoints rounded to millimetres, so the same edge produced twice is output
                // once.
                var key = (
                    (int)MathF.Round(start.X * 1000), (int)MathF.Round(start.Y * 1000),
                    (int)MathF.Round(end.X * 1000), (int)MathF.Round(end.Y * 1000)
                );
                if (!counted.Add(key)) continue;
                output.Add((start, end));
            }
        }
        bool coalesced;
        // Merges pairs that point the same way, lie within 3 mm of one line, and overlap or sit
        // within 4 mm of each other. The scan restarts after each merge because removal shifts the
        // indices. Example: (0,0)→(2,0) and (2,0)→(5,0) give s1=2 and s2=5, and become
        // (0,0)→(5,0).
        do {
            coalesced = false;
            for (int i = 0; i < output.Count && !coalesced; i++)
            for (int j = i + 1; j < output.Count; j++) {
                var first = output[i];
                var second = output[j];
                Vector2 vector = first.B - first.A;
                float firstLength = vector.Length();
                var direction = vector / firstLength;
                Vector2 second1 = second.B - second.A;
                if (Vector2.Dot(direction, second1 / second1.Length()) < .9999999f) continue;
                float Cross(Vector2 p) => direction.X * p.Y - direction.Y * p.X;
                if (MathF.Abs(Cross(second.A - first.A)) > .003f || MathF.Abs(Cross(second.B - first.A)) > .003f) continue;
                float s1 = Vector2.Dot(second.A - first.A, direction), s2 = Vector2.Dot(second.B - first.A, direction);
                if (s1 > firstLength + .004f || s2 < -.004f) continue;
                // The merged span runs from min(0, s1) to max(firstLength, s2) along the first
                // edge's direction.
                output[i] = (first.A + direction * MathF.Min(0, s1), first.A + direction * MathF.Max(firstLength, s2));
                output.RemoveAt(j);
                coalesced = true;
                break;
            }
        } while (coalesced);
        return output;
    }
}
}
