/*
 * Mutable data holders for a Rift walk plan: run seeds, rank and rule numbers, and arrays of rooms
 * and index-pair links, plus an optional roster and empowered snapshot. The array and string
 * fields start empty rather than null, while optionalRoster and empowered start null.
 */
using System;

namespace Beyond.Core;

public sealed class RiftWalkPlanData
{
    public bool endless;
    public uint expeditionSeed;
    public long chapter;
    public uint seed;
    public int rank;
    public int rewardRule;
    public int balanceRule;
    public int entryRule;
    public int rosterRule;
    public int sharedRewardRule;
    public int earlyLootRule;
    public int questPreview;
    public int combatRule;
    public int itemLevelRule;
    public int tabletDropRule;
    public RiftOptionalRosterData optionalRoster;
    public EmpoweredRiftSnapshotData empowered;
    public int focus;
    public string[] nodes = Array.Empty<string>();
    public RiftWalkRoomData[] rooms = Array.Empty<RiftWalkRoomData>();
    public RiftWalkLinkData[] links = Array.Empty<RiftWalkLinkData>();
    public string contentHash = "";
}

public sealed class RiftWalkRoomData
{
    public int index;
    public int x;
    public int z;
    public int turn;
    public int role;
    public string prefab = "";
}

public sealed class RiftWalkLinkData
{
    public int a;
    public int b;
}

public sealed class RiftWalkRectangle
{
    public float x;
    public float z;
    public float halfX;
    public float halfZ;
    public float minY;
    public float maxY;
}
