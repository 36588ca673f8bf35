/*
 * Declares shared integration contracts: checkpoint reasons, a provider that checks, reads and
 * refills an item's current and maximum values under a record key, access to a minimum and maximum
 * rate pair, a three-state publisher transition and performance buckets. TryRead and Read report
 * through out parameters plus a bool, so callers must check the bool before using the values.
 */
namespace Beyond.Plugin.Integration;

internal enum CheckpointReason { Other, CharacterSave, AtlasSave, ProphecySave, RiftPointAward,
    TravelSave, EquipmentRepair, Count }

internal interface IQuestPotentialProvider
{
    string RecordKey { get; }
    void RequireSupported();
    bool Eligible(ItemDrop.ItemData item);
    bool TryRead(ItemDrop.ItemData item, out int current, out int maximum, out int baseMaximum, out string reason);
    void Refill(ItemDrop.ItemData item, int baseMaximum);
}

internal interface ISteamRateAccess
{
    bool Read(out int minimum, out int maximum);
    bool SetMinimum(int value);
    bool SetMaximum(int value);
}

internal enum ProphecyPublisherTransition { Stale, Current, Advance }

internal enum PerformanceBucket
{
    Runtime, Rifts, Prophecy, Preparation, Hello, HostReconcile, OwnerCompact, HostCompact,
    EvidenceAppend, EvidenceCheckpoint, EvidenceFlush, RetirementAnvil, RetirementAtlas,
    RetirementGift, RetirementIsland, RetirementSupply, CharacterCheckpoint, RetirementPending,
    XpProtocol, RetirementPrepare, RetirementCommit, RetirementDelete, HeapSample,
    BeyondUpdate, BeyondLateUpdate, SaveObservers, LocalServices, RegistryPreparation,
    Presentation, CharacterSerialize, CharacterNativeWrite, NativeSceneUpdate,
    NativeSceneCreate, NativeSceneRemove, NativeProjectileStep, NativeProjectileHit,
    NativeAttackTrigger, NativeAttackBurst, NativeAttackUpdate, NativeInventoryUpdate,
    PovProjectileUpdate, PovChainLightning, PovLightningJump, NativeGameSave,
    /// <summary>
    /// Count is the last member, so its value equals the number of buckets declared before it;
    /// CheckpointReason.Count works the same way. New members must go before Count to keep that
    /// true.
    /// </summary>
    NativePlayerSerialize, NativeProfileWrite, Count
}
