/*
 * Decides whether a checkpoint unlocks a tier. Qualifies needs checkpoint 29 exactly from ordinary
 * tier 1..10, and AcceptsFrozenGrant also takes legacy checkpoint 99 under the same tier range.
 */
namespace Beyond.Core;

public static class RiftTierUnlockRules
{
    public const int RequiredBossClears = 3;
    public const long RequiredCheckpoint = 29;
    public const long LegacyRequiredCheckpoint = 99;

    public static bool Qualifies(long checkpoint, int sourceTier)
    {
        return checkpoint == RequiredCheckpoint
            && sourceTier >= 1 && sourceTier <= RiftTierProfile.MaximumOrdinaryTier;
    }

    public static bool AcceptsFrozenGrant(long checkpoint, int sourceTier)
    {
        return checkpoint != RequiredCheckpoint
            && checkpoint != LegacyRequiredCheckpoint
            ? false : sourceTier >= 1 && sourceTier <= RiftTierProfile.MaximumOrdinaryTier;
    }
}
