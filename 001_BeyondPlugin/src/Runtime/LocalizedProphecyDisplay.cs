/*
 * Builds localized objective and tooltip text for the prophecy slots; Tooltip reuses Trigger for
 * its first line and only reads the progress state.
 */
using System;
using System.Globalization;
using Beyond.Core;

namespace Beyond.Plugin.Runtime
{
    /// <summary>Presentation-only prophecy text that cannot affect progress.</summary>
    internal static class LocalizedProphecyDisplay
    {
        internal static string Trigger(int slot, string lens)
        {
            if (slot < 0 || slot >= ProphecyCatalogue.SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
            // Reject an unknown server value rather than borrowing another lens.
            ProphecyCatalogue.Lens(lens);
            int objectiveCount = ProphecyLensRules.RequiredCount(slot, lens);
            // Only slots 0 to 3 have text, so any other slot that passes the SlotCount check still
            // throws here.
            return slot switch
            {
                0 => L.Text("Personally activate a Rift shrine"),
                1 => L.Format("Defeat {0} named targets or elites", objectiveCount),
                2 => L.Text("Defeat a boss or Rift guardian"),
                3 => L.Text("Clear a numbered floor or Rift checkpoint"),
                _ => throw new ArgumentOutOfRangeException(nameof(slot))
            };
        }

        internal static string Tooltip(ProphecyProgress state, int slot)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (slot < 0 || slot >= ProphecyCatalogue.SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
            // Locked slots show their unlock threshold with invariant thousands separators, for
            // example 12000 as 12,000.
            if (!state.IsSlotUnlocked(slot)) return L.Format("Unlocks at {0} lifetime Favor.", ProphecyCatalogue.SlotUnlockFavor(slot).ToString("N0", CultureInfo.InvariantCulture));
            ProphecyRecipe recipe = state.SelectedRecipe(slot);
            if (recipe == null) return L.Text("No prophecy equipped. Visit Völva on the trader island to choose a reward and lens.");
            int objectiveCount = ProphecyLensRules.RequiredCount(slot, recipe.LensId);
            long cost = ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId);
            // Remainder counts ten-thousandths of a unit: 3 units with remainder 5000 against a
            // cost of 10 give 0.35, shown as 35%.
            decimal ratio = ((decimal)recipe.ProgressUnits + (decimal)recipe.Remainder / 10000m) / cost;
            // Round down so the bar never shows a charge as reached before the real threshold.
            decimal percent = Math.Floor(Math.Min(100m, ratio * 100m) * 100m) / 100m;
            // Slot 0 has no counted objective, so its tooltip leaves out the objective line.
            string objectiveLine = slot == 0 ? "" : L.Format("\nObjective: {0}/{1}", recipe.Counter, objectiveCount);
            // The 0.## format drops trailing zeros, so 35.00 prints as 35.
            return L.Format("{0}{1}\nReady charges: {2}\nNext charge: {3}%", Trigger(slot, recipe.LensId), objectiveLine, recipe.Charges, percent.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}
