/*
 * Identifies one visit to a numbered floor by world, character, epoch, run, support, slot, floor
 * and membership. It provides a validity check and field-by-field value equality, so two reports
 * can be matched as the same visit.
 */
using System;

namespace Beyond.Core;

public readonly struct NumberedBoundaryVisit : IEquatable<NumberedBoundaryVisit>
{
    public NumberedBoundaryVisit(long world, long character, string epoch, string run,
        string support, int slot, int floor, int membership)
    {
        World = world; Character = character; Epoch = epoch; Run = run;
        Support = support; Slot = slot; Floor = floor; Membership = membership;
    }
    public long World { get; }
    public long Character { get; }
    public string Epoch { get; }
    public string Run { get; }
    public string Support { get; }
    public int Slot { get; }
    public int Floor { get; }
    public int Membership { get; }

    /// <summary>
    /// Run and Support must parse as dash-free 32-digit GUIDs (format "N"). Slot must be 0–3, Floor
    /// 1–20, and Membership exactly 2 or 5. A default-constructed visit is never valid, because
    /// World is 0.
    /// </summary>
    public bool Valid =>
        World != 0 && Character != 0 &&
        !string.IsNullOrEmpty(Epoch) && Epoch.Length <= 32 &&
        Guid.TryParseExact(Run, "N", out _) && Guid.TryParseExact(Support, "N", out _) &&
        Slot is >= 0 and < 4 && Floor is >= 1 and <= 20 &&
        Membership is 2 or 5;

    public bool Equals(NumberedBoundaryVisit other) =>
        World == other.World && Character == other.Character && Epoch == other.Epoch &&
        Run == other.Run && Support == other.Support && Slot == other.Slot &&
        Floor == other.Floor && Membership == other.Membership;

    public override bool Equals(object? obj) => obj is NumberedBoundaryVisit other && Equals(other);

    /// <summary>
    /// The three string fields are left out of the hash. Equal visits still hash alike, because
    /// equality compares every field.
    /// </summary>
    public override int GetHashCode() =>
        World.GetHashCode() ^ Character.GetHashCode() ^ Slot ^ Floor ^ Membership;
}
