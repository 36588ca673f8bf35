namespace Beyond.Core
{
    /// <summary>
    /// Tier 0 remains a beginner biome: only regular gear and the listed brands are allowed as
    /// native rewards. The explicit expanded rule allows every native reward except the
    /// corruption jewel.
    /// </summary>
    public static class RiftEarlyLootRules
    {
        public const int Revision = 1;
        public const int MaximumLevel = 130;

        public static bool ValidRule(int tier, int balanceRule, int rule)
        {
            // Rule 0 always holds; the expanded rule 1 needs tier 0 and balance rule 1.
            return rule == 0 || (rule == 1 && tier == 0 && balanceRule == 1);
        }

        public static bool IsExpanded(int tier, int balanceRule, int rule)
        {
            return rule == 1 && ValidRule(tier, balanceRule, rule);
        }

        public static bool AllowsNativeReward(int tier, int balanceRule, int rule, string prefab, bool gear, bool jewel, bool unique)
        {
            // This jewel is rejected before the expanded check, so even the expanded rule never
            // allows it.
            if (tier != 0 || !ValidRule(tier, balanceRule, rule) || string.IsNullOrWhiteSpace(prefab) || prefab == "PT_Jewel_WombOfCorruption")
                return false;
            if (IsExpanded(tier, balanceRule, rule)) return true;
            if (unique || jewel) return false;
            return gear || prefab == "PT_BrandEikthyr" || prefab == "PT_BrandElder"
                || prefab == "PT_BrandBonemass" || prefab == "PT_BrandModer";
        }
    }
}
