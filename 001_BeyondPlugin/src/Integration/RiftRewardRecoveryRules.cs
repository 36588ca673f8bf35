using System;
using Beyond.Core;

namespace Beyond.Plugin;

/// <summary>
/// Decides what a rift reward recorded for one character epoch may still do after the character
/// was dismissed or reset (a new epoch). Used by the host's rift outcome recovery (Runtime) and by
/// the Rift point and tier awards (Integration), hence the plug-in's root namespace.
/// </summary>
internal static class RiftRewardRecoveryRules
{
    /// <summary>A receipt grants progress only to the character epoch it was issued for.</summary>
    internal static bool AcceptsProgress(string epoch, CharacterAccount account)
        => account != null && !string.IsNullOrEmpty(epoch) && string.Equals(account.epoch, epoch, StringComparison.Ordinal);

    /// <summary>
    /// A share recorded for an earlier epoch than the character's current one; an empty expected
    /// epoch means the character had no share and is never obsolete.
    /// </summary>
    internal static bool ObsoleteEpoch(string expected, string actual)
        => !string.IsNullOrEmpty(expected) && !string.Equals(expected, actual, StringComparison.Ordinal);

    /// <summary>
    /// An unfinished rift gold reward bound to an epoch the character has since left can never be
    /// paid to that character, so it counts as abandoned.
    /// </summary>
    internal static bool AbandonedGold(CommerceOperation operation, string epoch)
        => operation != null && operation.kind == "reward"
            && operation.source.StartsWith("rift:", StringComparison.Ordinal)
            && operation.state != "done" && operation.state != "declined"
            && ObsoleteEpoch(operation.epoch, epoch);
}
