/*
 * Defines the fixed world space for walking Rifts and the boss-progression rules that gate floors
 * and Rifts. RiftWalkSpace places four slot squares at high altitude and tests points and anchors
 * against them. ServerBossProgression maps tiers 1 to 8 to names, defeat keys and trophy prefabs,
 * and derives floor and Rift access from a tier. The remaining types check a boss-credit append,
 * limit a reported tier to the current character and world, and compare checkpoint identities and
 * tokens field by field, with both sides required to be valid.
 */
using System;

namespace Beyond.Core
{
    /// <summary>
    /// The shared physical shell for walking Rifts. Slot quadrants are the
    /// simultaneous walking expedition capacity.
    /// </summary>
    public static class RiftWalkSpace
    {
        public const int Capacity = 4;
        public const float Altitude = 14000f;
        /// <summary>
        /// Each slot is a square 1856 units on a side around its origin. Origins are 4096 apart on
        /// each axis, so the slots never overlap.
        /// </summary>
        public const float HalfExtent = 928f;
        public const float MinimumHeight = -32f;
        public const float MaximumHeight = 80f;

        /// <summary>
        /// Slot parity picks X and slot &lt; 2 picks Z: slot 0 is (-2048,-2048), 1 is (2048,-2048),
        /// 2 is (-2048,2048) and 3 is (2048,2048), all at Altitude. An out-of-range slot throws.
        /// </summary>
        public static (float x, float y, float z) Origin(int slot)
        {
            if (slot < 0 || slot >= Capacity)
                throw new ArgumentOutOfRangeException(nameof(slot));
            return (slot % 2 == 0 ? -2048 : 2048, Altitude,
                slot < 2 ? -2048 : 2048);
        }

        /// <summary>
        /// NaN fails explicitly, and infinite values fail the range tests. Edges are inclusive, and
        /// the height band runs from 13968 to 14080.
        /// </summary>
        public static bool Contains(int slot, float x, float y, float z)
        {
            var origin = Origin(slot);
            return !float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z) &&
                   Math.Abs(x - origin.x) <= HalfExtent &&
                   Math.Abs(z - origin.z) <= HalfExtent &&
                   y >= origin.y + MinimumHeight && y <= origin.y + MaximumHeight;
        }

        /// <summary>
        /// True if the point is inside any of the four slots.
        /// </summary>
        public static bool Contains(float x, float y, float z)
        {
            for (int slot = 0; slot < Capacity; slot++)
                if (Contains(slot, x, y, z)) return true;
            return false;
        }

        /// <summary>
        /// The slot is range-checked first, so Origin never throws here. Yaw must be finite and
        /// within ±360.
        /// </summary>
        public static bool ValidAnchor(
            int slot, float x, float y, float z, float yaw = 0f) =>
            slot >= 0 && slot < Capacity && !float.IsNaN(yaw) &&
            !float.IsInfinity(yaw) && Math.Abs(yaw) <= 360f &&
            Contains(slot, x, y, z);
    }

    // RiftXpScaling stands in RiftXpScaling.cs (the form with TryScaleBudget and the pack multiplier).

    /// <summary>
    /// Canonical native progression facts.
    /// </summary>
    public static class ServerBossProgression
    {
        public const int TierCount = 8;

        /// <summary>
        /// Tier 0 means no boss is defeated, so 0 to 8 are valid.
        /// </summary>
        public static bool ValidTier(int tier) => tier >= 0 && tier <= TierCount;

        /// <summary>
        /// Tiers outside 1..8, including 0, give the empty string; DefeatKey and TrophyPrefab
        /// follow the same rule.
        /// </summary>
        public static string BossName(int tier) => tier switch
        {
            1 => "Eikthyr", 2 => "The Elder", 3 => "Bonemass", 4 => "Moder",
            5 => "Yagluth", 6 => "The Queen", 7 => "Fader", 8 => "Kall",
            _ => ""
        };

        public static string DefeatKey(int tier) => tier switch
        {
            1 => "defeated_eikthyr", 2 => "defeated_gdking", 3 => "defeated_bonemass",
            4 => "defeated_dragon", 5 => "defeated_goblinking", 6 => "defeated_queen",
            7 => "defeated_fader", 8 => "defeated_frozenking_p3",
            _ => ""
        };

        public static string TrophyPrefab(int tier) => tier switch
        {
            1 => "TrophyEikthyr", 2 => "TrophyTheElder", 3 => "TrophyBonemass",
            4 => "TrophyDragonQueen", 5 => "TrophyGoblinKing",
            6 => "TrophySeekerQueen", 7 => "TrophyFader", 8 => "FrozenKingDrop",
            _ => ""
        };

        /// <summary>
        /// Each tier unlocks two floors, except the final tier, which reaches 20. Tier 3 gives 6,
        /// tier 7 gives 14 and tier 8 gives 20; invalid tiers give 0.
        /// </summary>
        public static int HighestFloor(int tier) => ValidTier(tier)
            ? (tier == TierCount ? 20 : tier * 2) : 0;

        /// <summary>
        /// Inverse of HighestFloor. Floors 1-2 need tier 1 and 13-14 need tier 7, while 15-20 need
        /// tier 8. Floor 0 needs tier 0, and floors outside 0..20 give -1.
        /// </summary>
        public static int RequiredTier(int floor) => floor switch
        {
            < 0 or > 20 => -1,
            <= 14 => (floor + 1) / 2,
            _ => TierCount
        };

        /// <summary>
        /// The floor must be in range and the tier valid. With locking off, any valid tier reaches
        /// every floor.
        /// </summary>
        public static bool AllowsFloor(int tier, int floor,
            bool lockBehindBosses = true) => ValidTier(tier) &&
            RequiredTier(floor) >= 0 &&
            (!lockBehindBosses || tier >= RequiredTier(floor));

        /// <summary>
        /// When locked, only the final tier opens Rifts.
        /// </summary>
        public static bool AllowsRift(int tier, bool lockBehindBosses = true) =>
            ValidTier(tier) && (!lockBehindBosses || tier >= TierCount);

        /// <summary>
        /// Rift tiers run 0 to 10. When locked, tier 0 depends on the personal flag and the others
        /// on the final boss tier.
        /// </summary>
        public static bool AllowsRift(int bossTier, int riftTier,
            bool personalYagluth, bool lockBehindBosses = true) =>
            riftTier is >= 0 and <= 10 &&
            ValidTier(bossTier) &&
            (!lockBehindBosses ||
                (riftTier == 0 ? personalYagluth : bossTier == TierCount));

        /// <summary>
        /// Rift tier 0 opens with no further checks. Higher tiers need RiftRules.CanOpen(best), a
        /// highestRiftTier of 1 to 10, and a riftTier not above it.
        /// </summary>
        public static bool RiftCanOpen(int best, int highestRiftTier, int riftTier) =>
            riftTier is >= 0 and <= 10 &&
            (riftTier == 0 || (RiftRules.CanOpen(best) &&
                highestRiftTier is >= 1 and <= 10 &&
                riftTier <= highestRiftTier));

        public static string RiftBossRequirement(int riftTier) =>
            riftTier == 0 ? "Yagluth" : BossName(TierCount);

        /// <summary>
        /// A linear search over tiers 1 to 8; null, empty or unknown keys give 0.
        /// </summary>
        public static int TierForDefeatKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            for (int tier = 1; tier <= TierCount; tier++)
                if (DefeatKey(tier) == key) return tier;
            return 0;
        }

        /// <summary>
        /// Returns empty when the floor is allowed. Otherwise it names the boss of the floor's
        /// required tier, or gives the generic message when that tier is 0 or -1, for example with
        /// an invalid tier or an out-of-range floor.
        /// </summary>
        public static string LockedReason(int tier, int floor,
            bool lockBehindBosses = true)
        {
            if (AllowsFloor(tier, floor, lockBehindBosses)) return "";
            int required = RequiredTier(floor);
            return required is >= 1 and <= TierCount
                ? "Defeat " + BossName(RequiredTier(floor)) + " with this character."
                : "This floor is not available.";
        }
    }

    /// <summary>
    /// The native-drop append evidence accepted by the trusted server.
    /// </summary>
    public static class NativeBossCreditEvidence
    {
        /// <summary>
        /// Accepts only when the tier is 1 to 8, the player is the same, the character and world
        /// ids are nonzero and match, the key count grew, and the appended key is that tier's
        /// defeat key.
        /// </summary>
        public static bool Accepts(int tier, bool samePlayer,
            long expectedCharacter, long currentCharacter,
            long expectedWorld, long currentWorld,
            int beforeCount, int afterCount, string appendedKey) =>
            tier >= 1 && tier <= ServerBossProgression.TierCount && samePlayer &&
            expectedCharacter != 0 && expectedCharacter == currentCharacter &&
            expectedWorld != 0 && expectedWorld == currentWorld &&
            beforeCount >= 0 && afterCount > beforeCount &&
            ServerBossProgression.DefeatKey(tier) == appendedKey;
    }

    /// <summary>
    /// A tier copied from one peer-reported character may be propagated only
    /// while that exact character is still active for the current native world.
    /// </summary>
    public static class NativeBossProgressSnapshot
    {
        /// <summary>
        /// Returns the tier only if it is valid and both reported ids are nonzero and equal to the
        /// current ones; otherwise 0.
        /// </summary>
        public static int Tier(int tier, long reportedCharacter,
            long currentCharacter, long reportedWorld, long currentWorld) =>
            ServerBossProgression.ValidTier(tier) && currentCharacter != 0 &&
            currentCharacter == reportedCharacter && currentWorld != 0 &&
            currentWorld == reportedWorld ? tier : 0;
    }

    /// <summary>
    /// Durable fair-approval identity. The host session is deliberately absent:
    /// a restarted authoritative host may continue only against the same
    /// character's prepared row using the declared token sequence.
    /// </summary>
    public readonly struct ServerCharacterCheckpointIdentity
    {
        public ServerCharacterCheckpointIdentity(string authority, string profileHash, long character)
        {
            Authority = authority; ProfileHash = profileHash; Character = character;
        }

        public string Authority { get; }
        public string ProfileHash { get; }
        public long Character { get; }

        /// <summary>
        /// Requires Authority to pass GuidIdentity, ProfileHash to pass Digest, and a nonzero
        /// character.
        /// </summary>
        public bool Valid => ServerCharacterCheckpointState.GuidIdentity(Authority) &&
                             ServerCharacterCheckpointState.Digest(ProfileHash) && Character != 0;

        /// <summary>
        /// Both sides must be valid, so two equal invalid identities never match. Strings are
        /// compared with ordinal ==.
        /// </summary>
        public bool Matches(ServerCharacterCheckpointIdentity other) => Valid && other.Valid &&
            Authority == other.Authority && ProfileHash == other.ProfileHash &&
            Character == other.Character;
    }

    /// <summary>
    /// Host-authored operation identity. An ACK is bound to this token rather
    /// than a scalar version, so a perfectly stale decision with the same
    /// encounter/version alias cannot match a fresh checkpoint.
    /// </summary>
    public readonly struct ServerCharacterCheckpointToken
    {
        public ServerCharacterCheckpointToken(string operation, long sequence, string preparedDigest)
        {
            Operation = operation; Sequence = sequence; PreparedDigest = preparedDigest;
        }

        public string Operation { get; }
        public long Sequence { get; }
        public string PreparedDigest { get; }

        /// <summary>
        /// Requires a GuidIdentity operation, a positive sequence and a Digest-valid prepared
        /// digest.
        /// </summary>
        public bool Valid => ServerCharacterCheckpointState.GuidIdentity(Operation) &&
                             Sequence > 0 && ServerCharacterCheckpointState.Digest(PreparedDigest);

        /// <summary>
        /// As with identities, both tokens must be valid, so equal invalid tokens never match.
        /// </summary>
        public bool Matches(ServerCharacterCheckpointToken other) => Valid && other.Valid &&
            Operation == other.Operation && Sequence == other.Sequence &&
            PreparedDigest == other.PreparedDigest;
    }
}
