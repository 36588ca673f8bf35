/*
 * Decides whether two participants share one encounter, and scales a shield maximum against native
 * health.
 */
using System;

namespace Beyond.Core;

public static class AllySupportRules
{
    public static bool SameEncounter(string a, string b, int floorA, int floorB, bool riftA, bool riftB, int slotA, int slotB) =>
        Guid.TryParseExact(a, "N", out _) && a == b &&
        floorA >= 0 && floorA == floorB && riftA == riftB && (!riftA || slotA >= 0 && slotA == slotB);

    /// <summary>
    /// Non-finite or non-positive input gives 1; otherwise, for example, 50 over 200 gives 0.25,
    /// clamped to 0.01 through 10000.
    /// </summary>
    public static float ShieldScale(float maximum, float nativeHealth) => !float.IsFinite(maximum) || maximum <= 0 || !float.IsFinite(nativeHealth) || nativeHealth <= 0 ? 1f : Math.Clamp(maximum / nativeHealth, .01f, 10000f);
}
