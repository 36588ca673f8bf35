namespace Beyond.Core;

/// <summary>
/// Old shopkeeper journals validly contain empty maps. Native-entry markers,
/// rather than map presence, distinguish a current buyer-only entry from a
/// valid old entry with no native price and therefore no native return.
/// </summary>
public static class NativeBossTraderJournalPolicy
{
    public const int Schema = 5;

    /// <summary>
    /// Schemas 1 to 14 are readable; below Schema 5 an entry is accepted only if it carries no
    /// native price or purchase marker.
    /// </summary>
    public static bool Accepts(int schema, bool hasNativePrices, bool hasNativePurchase) =>
        schema is >= 1 and <= 14 &&
        (schema >= Schema || (!hasNativePrices && !hasNativePurchase));
}
