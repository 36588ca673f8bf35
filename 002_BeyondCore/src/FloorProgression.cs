/*
 * Gates floors and records progress. Floor 0 always opens. Any other floor must be within
 * highestAvailable and at most one past the highest completed, where −1 means none, so only floor
 * 1 is next. Inputs out of range throw, all reported under one parameter name.
 */
using System;

namespace Beyond.Core;

public static class FloorProgression
{
    public const int KeyPrice = 100;
    public const int KeyStackSize = 999;

    public static bool CanOpen(int floor, int highestCompleted, int highestAvailable)
    {
        if (floor is < 0 or > 1000 || highestCompleted is < -1 or > 1000 || highestAvailable is < 0 or > 1000) throw new ArgumentOutOfRangeException(nameof(floor));
        // For example, with highestCompleted 3 and highestAvailable 10, floors 0 to 4 can open.
        return floor == 0 || (floor <= highestAvailable && floor <= highestCompleted + 1);
    }

    public static int RecordCompletion(int highestCompleted, int completedFloor)
    {
        if (highestCompleted is < -1 or > 1000 || completedFloor is < 0 or > 1000) throw new ArgumentOutOfRangeException(nameof(completedFloor));
        return Math.Max(highestCompleted, completedFloor);
    }
}
