/*
 * Helpers for staged room preparation: a bounded loop that runs a caller's step a few slices at a
 * time, and a mapper from long status messages to shorter player-facing text.
 */
using System;

namespace Beyond.Core;

public static class EndlessRiftPreparationRules
{
    public const int MaximumPropertySlices = 8;
    public const int MaximumInspectedRecords = 256;

    /// <summary>
    /// Runs step at most MaximumPropertySlices times, stopping once finished returns true or
    /// withinBudget returns false; finished is tested first each round. Returns the number of steps
    /// run, which is 0 when already finished.
    /// </summary>
    public static int StepProperty(
        Func<bool> finished, Action step, Func<bool> withinBudget)
    {
        if (finished is null || step is null || withinBudget is null)
            throw new ArgumentNullException();
        int steps = 0;
        while (steps < MaximumPropertySlices && !finished() && withinBudget())
        {
            step();
            steps++;
        }
        return steps;
    }

    /// <summary>
    /// Prefixes are compared ordinally and in order. A status starting "Walk onward." or an empty
    /// one yields the objective, and any other status is returned unchanged.
    /// </summary>
    public static string ShortStatus(string status, string objective)
    {
        if (status.StartsWith("Retained Endless support reached", StringComparison.Ordinal))
            return "Preparing onward rooms; safely releasing earlier support.";
        if (status.StartsWith("Retired-room property evidence", StringComparison.Ordinal))
            return "Earlier protected property needs recovery before more rooms can prepare.";
        if (status.StartsWith("Preparing the next rooms", StringComparison.Ordinal))
            return "Preparing onward rooms for every party member.";
        if (status.StartsWith("Releasing distant empty rooms", StringComparison.Ordinal))
            return "Checking and releasing distant room support.";
        return status.StartsWith("Walk onward.", StringComparison.Ordinal)
            || status.Length == 0 ? objective : status;
    }
}
