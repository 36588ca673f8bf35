/*
 * Turns prophecy state into player-facing text and drives a short visual pulse when charges rise.
 * Trigger and Tooltip take objective counts and charge costs from ProphecyLensRules and
 * ProphecyCatalogue, and Tooltip takes unlock and recipe state from a ProphecyProgress without
 * changing it. ProphecyChargePulse keeps the last-seen recipe, charge count and start time between
 * Observe calls, and Strength reads them.
 */
using System;
using System.Globalization;

namespace Beyond.Core;

/// <summary>Pure Völva-facing trigger and progress text. Counters/charge state
/// remain authoritative in ProphecySystem; this class merely explains them.</summary>
public static class ProphecyDisplayRules
{
    public static string Trigger(int slot, string lens)
    {
        if (slot < 0 || slot >= ProphecyCatalogue.SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
        // Called only so that an unknown lens throws ArgumentException; the result is discarded.
        ProphecyCatalogue.Lens(lens);
        int required = ProphecyLensRules.RequiredCount(slot, lens);
        return slot switch {
            0 => "Personally activate a Rift shrine",
            1 => "Defeat " + required + " named targets or elites",
            2 => "Defeat a boss or Rift guardian",
            3 => "Clear a numbered floor or Rift checkpoint",
            _ => throw new ArgumentOutOfRangeException(nameof(slot)), };
    }

    public static string Tooltip(ProphecyProgress state, int slot)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (slot < 0 || slot >= ProphecyCatalogue.SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
        if (!state.IsSlotUnlocked(slot))
            return "Unlocks at " + ProphecyCatalogue.SlotUnlockFavor(slot).ToString("N0", CultureInfo.InvariantCulture) + " lifetime Favor.";
        ProphecyRecipe? recipe = state.SelectedRecipe(slot);
        if (recipe == null) return "No prophecy equipped. Visit Völva on the trader island to choose a reward and lens.";
        int objective = ProphecyLensRules.RequiredCount(slot, recipe.LensId);
        long cost = ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId);
        // Progress as a fraction of one charge is units plus Remainder / 10000, divided by the
        // cost. For example, 2500000 units with remainder 5000 and cost 10000000 gives 0.25000005.
        // That shows as "25" after capping at 100%, flooring to two decimals and dropping trailing
        // zeros.
        decimal percent = ((decimal)recipe.ProgressUnits + recipe.Remainder / (decimal)ProphecyCatalogue.UnitsPerFavor) / cost;
        string progress = (decimal.Floor(Math.Min(100m, percent * 100m) * 100) / 100)
            .ToString("0.##", CultureInfo.InvariantCulture);
        return Trigger(slot, recipe.LensId) +
            (slot == 0 ? "" : "\nObjective: " + recipe.Counter + "/" + objective) +
            "\nReady charges: " + recipe.Charges + "\nNext charge: " + progress + "%";
    }

    public static string Fulfilment(string rewardId, int itemCount)
    {
        if (itemCount < 1 || itemCount > ProphecyCatalogue.PendingItemLimit)
            throw new ArgumentOutOfRangeException(nameof(itemCount));
        return "Prophecy fulfilled — " + ProphecyCatalogue.Reward(rewardId).Name + " ×" +
            itemCount.ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>Short deterministic emphasis pulse for a newly added charge.</summary>
public sealed class ProphecyChargePulse
{
    public const double Duration = 1.2;
    private string _recipe = "";
    private int _charges = -1;
    private double _started = double.NegativeInfinity;

    public void Observe(string recipe, int charges, double now)
    {
        if (string.IsNullOrEmpty(recipe) || charges < 0 || charges > ProphecyCatalogue.ChargeLimit || !double.IsFinite(now))
            throw new ArgumentOutOfRangeException(nameof(charges));
        // The first observation, or a change of recipe, only records a baseline, so switching
        // recipes never starts a pulse.
        if (_recipe != recipe || _charges < 0) { _recipe = recipe; _charges = charges; _started = double.NegativeInfinity; return; }
        // A rise restarts the pulse at now; a drop cancels any running pulse.
        if (charges > _charges) _started = now;
        else if (charges < _charges) _started = double.NegativeInfinity;
        _charges = charges;
    }

    public float Strength(double now)
    {
        double age = now - _started;
        if (!double.IsFinite(age) || age < 0 || age >= Duration) return 0f;
        // Raised cosine over Duration: 0.5 at 0.3 s, a peak of 1 at 0.6 s, and 0 at and after 1.2
        // s. A start of negative infinity gives an infinite age and so 0.
        return (float)((1 - Math.Cos(2 * Math.PI * age / Duration)) * .5);
    }

    public void Reset() { _recipe = ""; _charges = -1; _started = double.NegativeInfinity; }
}
