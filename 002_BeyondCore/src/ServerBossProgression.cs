/*
 * Maps boss tiers 1 to 8 to names, defeat keys and trophy prefabs, and turns a character's highest
 * defeated tier into floor and Rift permissions. Tier 0 is valid and means no boss. Floor checks
 * go through RequiredTier. Setting lockBehindBosses to false lifts the tier requirement while
 * still rejecting invalid tiers and floors.
 */
namespace Beyond.Core
{
    /// <summary>
    /// Exact per-character floor/Rift gates, including raised boss floors.
    /// </summary>
    public static class ServerBossProgression
    {
        public const int TierCount = 8;

        public static bool ValidTier(int tier) => tier >= 0 && tier <= TierCount;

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
            7 => "defeated_fader", 8 => "defeated_frozenking_p3", _ => ""
        };

        public static string TrophyPrefab(int tier) => tier switch
        {
            1 => "TrophyEikthyr", 2 => "TrophyTheElder", 3 => "TrophyBonemass",
            4 => "TrophyDragonQueen", 5 => "TrophyGoblinKing", 6 => "TrophySeekerQueen",
            7 => "TrophyFader", 8 => "FrozenKingDrop", _ => ""
        };

        /// <summary>
        /// Gives two floors per tier, except that tier 8 opens up to floor 20; invalid tiers give
        /// 0. Example: tier 3 gives 6.
        /// </summary>
        public static int HighestFloor(int tier) => ValidTier(tier)
            ? tier == TierCount ? 20 : tier * 2 : 0;

        /// <summary>
        /// Inverse of HighestFloor: floor 0 needs tier 0, floors 1 and 2 need tier 1, 13 and 14
        /// need tier 7, and 15 to 20 need tier 8. Any floor out of range gives -1.
        /// </summary>
        public static int RequiredTier(int floor)
        {
            if (floor < 0 || floor > 20) return -1;
            return floor <= 14 ? (floor + 1) / 2 : TierCount;
        }

        public static bool AllowsFloor(int tier, int floor,
            bool lockBehindBosses = true) =>
            ValidTier(tier) && RequiredTier(floor) >= 0 &&
            (!lockBehindBosses || tier >= RequiredTier(floor));

        public static bool AllowsRift(int tier, bool lockBehindBosses = true) =>
            ValidTier(tier) && (!lockBehindBosses || tier == TierCount);
        /// <summary>
        /// Rift tier 0 is gated on the caller's personalYagluth flag; higher Rift tiers need tier 8
        /// defeated.
        /// </summary>
        public static bool AllowsRift(int bossTier, int riftTier, bool personalYagluth,
            bool lockBehindBosses = true) =>
            riftTier is >= 0 and <= 10 && ValidTier(bossTier) && (!lockBehindBosses ||
                (riftTier == 0 ? personalYagluth : bossTier == TierCount));
        /// <summary>
        /// Tier 0 always opens. Higher tiers also need RiftRules.CanOpen(best) and must not exceed
        /// highestRiftTier.
        /// </summary>
        public static bool RiftCanOpen(int best, int highestRiftTier, int riftTier) =>
            riftTier is >= 0 and <= 10 && (riftTier == 0 || (RiftRules.CanOpen(best) &&
                highestRiftTier is >= 1 and <= 10 && riftTier <= highestRiftTier));

        public static string RiftBossRequirement(int riftTier) =>
            riftTier == 0 ? "Yagluth" : "Kall";

        /// <summary>
        /// Reverse lookup of DefeatKey; null, empty or unknown keys give 0, the no-boss tier.
        /// </summary>
        public static int TierForDefeatKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            for (int tier = 1; tier <= TierCount; tier++)
                if (DefeatKey(tier) == key) return tier;
            return 0;
        }

        public static string LockedReason(int tier, int floor,
            bool lockBehindBosses = true)
        {
            if (AllowsFloor(tier, floor, lockBehindBosses)) return "";
            int required = RequiredTier(floor);
            // Floors needing tier 0, and floors out of range, get the generic message instead of a
            // boss name.
            return required >= 1 && required <= TierCount
                ? "Defeat " + BossName(RequiredTier(floor)) + " with this character."
                : "This floor is not available.";
        }
    }
}
