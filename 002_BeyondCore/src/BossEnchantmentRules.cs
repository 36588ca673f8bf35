/*
 * Checks a numbered boss record: the floor must be 1..20 and equal the recorded floor, and run
 * must be a non-empty GUID in 32-digit form.
 */
using System;

namespace Beyond.Core;

public static class BossEnchantmentRules
{
    public static bool NumberedIdentity(int authoredFloor, int recordedFloor, string? run)
        => authoredFloor is >= 1 and <= 20 && authoredFloor == recordedFloor
            && Guid.TryParseExact(run, "N", out var exact) && exact != Guid.Empty;
    public static bool CanUseAlias(bool named, bool exactIdentity, string? authoredAlias, bool nativeHasRows)
        => named && exactIdentity && !string.IsNullOrWhiteSpace(authoredAlias) && nativeHasRows;
}
