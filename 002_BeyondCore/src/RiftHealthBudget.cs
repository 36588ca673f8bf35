using System;

namespace Beyond.Core
{
    /// <summary>Dual-scale Astral hit points, so existing Unity bars can separate parent
    /// composition from child scale.</summary>
    public static class RiftHealthBudget
    {
        public const float MonsterMinimum = 300f;
        public const float MonsterMaximum = 600f;
        public const float BossMinimum = 1600f;
        public const float BossMaximum = 2100f;
        public const float LiveBossMinimum = 8000f;
        public const float LiveBossMaximum = 12000f;

        /// <summary>Low bases share one early balance rule; balance rule 1 raises normal
        /// monsters to the regular monster floor.</summary>
        public static float EarlyScale(float authoredBase, float nativeWorldBase,
            bool boss, int balanceRule = 0)
        {
            if (!float.IsFinite(authoredBase) || authoredBase <= 0 ||
                !float.IsFinite(nativeWorldBase) || nativeWorldBase <= 0)
                throw new ArgumentOutOfRangeException(nameof(authoredBase));
            // Bosses clamp to 1600..2100. Normal monsters clamp to 180..600, or to 300..600 under
            // rule 1. Example: base 100 over native 50 gives 180 / 50 = 3.6.
            float lower = boss ? BossMinimum : balanceRule == 1
                ? MonsterMinimum : 180f;
            float upper = boss ? BossMaximum : MonsterMaximum;
            return Math.Max(lower, Math.Min(upper, authoredBase)) / nativeWorldBase;
        }

        /// <summary>Keep altered starts at least as high as their authored scenario. <paramref
        /// name="preserveWild"/> is only for a copied event default, never a player adjustment.</summary>
        public static float BossScale(float authoredBase, float nativeWorldBase,
            float memberFactor, float shieldPerBody = 0f, bool preserveWild = false)
        {
            if (!float.IsFinite(authoredBase) || authoredBase <= 0 ||
                !float.IsFinite(nativeWorldBase) || nativeWorldBase <= 0 ||
                !float.IsFinite(memberFactor) || memberFactor <= 0 ||
                !float.IsFinite(shieldPerBody) || shieldPerBody < 0 || shieldPerBody > 100)
                throw new ArgumentOutOfRangeException(nameof(authoredBase));
            // Compute composition in double and reject overflow rather than allowing an
            // infinite or overflowing player setting to produce an invalid zero scale.
            double composition = (double)memberFactor * (1 + shieldPerBody);
            // The displayed total clamps to 8000..12000. Example: base 2000, factor 3, no shield
            // gives 6000, raised to 8000.
            double displayed = Math.Max(LiveBossMinimum,
                Math.Min(LiveBossMaximum, authoredBase * composition));
            // With preserveWild set, neither the raw base nor the composed total is ever cut down
            // by the cap.
            if (preserveWild) displayed = Math.Max(displayed,
                Math.Max((double)authoredBase, authoredBase * composition));
            // Divides by composition so that native base × composition × scale reproduces the
            // displayed total.
            double scale = displayed / (nativeWorldBase * composition);
            // A scale that would round to zero or overflow a float is rejected.
            if (!double.IsFinite(scale) || scale <= 0d || scale > float.MaxValue || (float)scale <= 0f)
                throw new ArgumentOutOfRangeException(nameof(nativeWorldBase));
            return (float)scale;
        }

        public static float BaseScale(float authoredBase, float nativeWorldBase,
            bool boss, bool calibratedConclave)
        {
            if (!float.IsFinite(authoredBase) || authoredBase <= 0 ||
                !float.IsFinite(nativeWorldBase) || nativeWorldBase <= 0)
                throw new ArgumentOutOfRangeException(nameof(authoredBase));
            float lower = boss ? BossMinimum : MonsterMinimum;
            // The calibrated case keeps only the floor, so large authored bases pass through
            // uncapped.
            float displayed = calibratedConclave ? Math.Max(lower, authoredBase)
                : Math.Max(lower, Math.Min(boss ? BossMaximum : MonsterMaximum, authoredBase));
            return displayed / nativeWorldBase;
        }

        public static float BiomeMonsterScale(float authoredBase,
            float nativeWorldBase, float biomeReference, bool calibratedConclave)
        {
            if (!float.IsFinite(authoredBase) || authoredBase <= 0 ||
                !float.IsFinite(nativeWorldBase) || nativeWorldBase <= 0 ||
                !float.IsFinite(biomeReference) || biomeReference <= 0)
                throw new ArgumentOutOfRangeException(nameof(authoredBase));
            // The biome reference acts as a floor only. calibratedConclave has no effect here.
            return Math.Max(biomeReference, authoredBase) / nativeWorldBase;
        }
    }
}
