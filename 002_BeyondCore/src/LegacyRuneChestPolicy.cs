/*
 * Hiding is allowed only for an exact, idle identity with no native items, no packed bytes, no
 * legacy packed string and no ledger, and only outside recovery.
 */
namespace Beyond.Core;

public static class LegacyRuneChestPolicy
{
    public static bool CanHide(bool exactIdentity, bool idle, int nativeItems, int packedBytes,
        bool noLegacyPackedString, bool noLedger, bool recovery) =>
        exactIdentity && idle && nativeItems == 0 && packedBytes == 0 &&
        noLegacyPackedString && noLedger && !recovery;
}
