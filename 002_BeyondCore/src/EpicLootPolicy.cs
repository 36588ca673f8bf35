/*
 * Picks the creature whose loot a reward uses for a given floor and checks incoming reward
 * messages against the live session. EpicLootRewardMessage.ValidReward uses Table as its floor
 * check: a floor with no table makes the reward invalid. EpicLootReplayWindow rejects sequence
 * numbers that were already seen or are too old. DeathRoute lets its route begin only once.
 */
using System;

namespace Beyond.Core;

public static class EpicLootPolicy
{
    public const int RewardLevel = 1;

    /// <summary>
    /// Floors outside 1..20 return null before FloorCatalog.Biome is called, because Biome throws
    /// out of range; floor 0 gets no table even though the catalog knows it. For example, floor 7
    /// maps to Mountain, so it gives "Fenring", or "Dragon" for a boss.
    /// </summary>
    public static string? Table(int floor, bool boss) => floor is < 1 or > 20 ? null : FloorCatalog.Biome(floor) switch
    {
        "Meadows" => boss ? "Eikthyr" : "Skeleton",
        "BlackForest" => boss ? "gd_king" : "Greydwarf_Elite",
        "Swamp" => boss ? "Bonemass" : "Draugr_Elite",
        "Mountain" => boss ? "Dragon" : "Fenring",
        "Plains" => boss ? "GoblinKing" : "GoblinBrute",
        "Mistlands" => boss ? "SeekerQueen" : "SeekerBrute",
        "AshLands" => boss ? "Fader" : "Morgen",
        "DeepNorth" => boss ? "FrozenKing_p3" : "JotunWarrior",
        _ => null,
    };

    public sealed class DeathRoute
    {
        private bool _attempted;
        /// <summary>
        /// Only the first call returns true; every later call on the same instance returns false.
        /// </summary>
        public bool Begin()
        {
            if (_attempted) return false;
            _attempted = true;
            return true;
        }
    }
}

public sealed class EpicLootRewardMessage
{
    public int version = 1;
    public string kind = "", client = "", server = "", run = "";
    public long world, sequence, character, bodyUser, sourceUser;
    public uint bodyId, sourceId;
    public int floor;
    public bool boss;
    public float x, y, z;
    public const float MaximumDistance = 100f;

    /// <summary>
    /// Every check must pass. World, character, body and source IDs of zero are refused, but
    /// bodyUser may be zero if it matches. Each session string must be a 32-digit GUID in "N"
    /// format and equal to the current one. Distance is compared squared against 100 × 100 = 10000,
    /// so no square root is needed.
    /// </summary>
    public bool ValidReward(long currentWorld, long currentCharacter, long currentBodyUser, uint currentBodyId,
        string clientSession, string serverSession, float playerX, float playerY, float playerZ, string currentRun) =>
        version == 1 && kind == "reward" && world != 0 && world == currentWorld && character != 0 && character == currentCharacter &&
        bodyUser == currentBodyUser && bodyId != 0 && bodyId == currentBodyId && sourceId != 0 && sequence > 0 &&
        Guid.TryParseExact(run, "N", out _) && run == currentRun &&
        Guid.TryParseExact(client, "N", out _) && client == clientSession && Guid.TryParseExact(server, "N", out _) &&
        server == serverSession && EpicLootPolicy.Table(floor, boss) != null && DistanceSquared(x, y, z, playerX, playerY, playerZ) <= 100d * 100d;

    /// <summary>
    /// The sums are done in double. A NaN or infinite result becomes positive infinity, so any
    /// distance check fails. For example, (3,4,0) against the origin gives 25.
    /// </summary>
    public static double DistanceSquared(float x, float y, float z, float a, float b, float c)
    {
        double dx = x - a, dy = y - b, dz = z - c, result = dx * dx + dy * dy + dz * dz;
        return double.IsNaN(result) || double.IsInfinity(result) ? double.PositiveInfinity : result;
    }
}

public sealed class EpicLootReplayWindow
{
    public const int Capacity = 2048;
    private readonly long[] _seen = new long[Capacity];
    private long _highest;

    /// <summary>
    /// Once the highest sequence reaches 2048, anything at or below highest − 2048 is refused as
    /// too old. Each sequence lands in slot sequence mod 2048, and a slot holding the same number
    /// means a replay. For example, with the highest at 5000, sequence 2952 is refused, while 2953
    /// is accepted unless slot 905 already holds 2953.
    /// </summary>
    public bool Begin(long sequence)
    {
        if (sequence <= 0 || (_highest >= Capacity && sequence <= _highest - Capacity)) return false;
        int index = (int)(sequence % Capacity);
        if (_seen[index] == sequence) return false;
        if (sequence > _highest) _highest = sequence;
        _seen[index] = sequence;
        return true;
    }
}
