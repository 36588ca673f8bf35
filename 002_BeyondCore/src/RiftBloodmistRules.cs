/*
 * Computes the Bloodmist shrine chance, bounty and extra health from Atlas effects, and rolls the
 * chance repeatably. The snapshot overload reads the allocated BloodmistChance and passes it to
 * the int overload, which checks the range and applies the revision doubling. Roll hands that
 * result to RollChance. The outcome depends only on seed, checkpoint ordinal and chance, never on
 * call order.
 */
namespace Beyond.Core {
    /// <summary>Pure deterministic policy for Rift Bloodmist shrines.</summary>
    public static class RiftBloodmistRules {
        public const int BaseChanceBasisPoints = 1000;
        public const int BaseBountyBasisPoints = 2500;

        public static int ChanceBasisPoints(AtlasSnapshot atlas, int combatRule = 6) {
            if (atlas == null) throw new System.ArgumentNullException(nameof(atlas));
            return ChanceBasisPoints(atlas.Effects[AtlasStat.BloodmistChance], combatRule);
        }

        /// <summary>Base Bloodmist chance with the revision-4 doubling applied once,
        /// after allocated effects.</summary>
        public static int ChanceBasisPoints(int allocatedBonus, int combatRule = 6) {
            if (!RiftCombatRules.ValidRevision(combatRule)) throw new System.ArgumentOutOfRangeException(nameof(combatRule));
            if (allocatedBonus < 0 || allocatedBonus > AtlasCatalogue.Cap(AtlasStat.BloodmistChance)) throw new System.ArgumentOutOfRangeException(nameof(allocatedBonus));
            // checked makes an overflow throw instead of wrapping.
            int basis = checked(BaseChanceBasisPoints + allocatedBonus);
            // Example: a bonus of 500 gives 1500; combat rule 6 doubles it to 3000 (30%), while
            // rule 3 leaves it at 1500.
            return combatRule >= 4 ? checked(basis * 2) : basis;
        }

        /// <summary>Deterministic per-Jewel roll. Checkpoint identity prevents spawn-order reroll.</summary>
        public static bool Roll(int seed, long checkpointOrdinal, AtlasSnapshot atlas, int combatRule = 6) {
            if (checkpointOrdinal < 1) throw new System.ArgumentOutOfRangeException(nameof(checkpointOrdinal));
            int chance = ChanceBasisPoints(atlas, combatRule);
            return RollChance(seed, checkpointOrdinal, chance);
        }

        /// <summary>Roll an already-computed basis-point chance.</summary>
        public static bool RollChance(int seed, long checkpointOrdinal, int chance) {
            if (checkpointOrdinal < 1 || chance < 0) throw new System.ArgumentOutOfRangeException(nameof(chance));
            // The cast to uint maps a negative seed into 0 to 2^32-1 without sign extension.
            ulong unsigned = (uint)seed + 4777280506600180051ul;
            unsigned = Mix(unsigned ^ (ulong)checkpointOrdinal);
            while (unsigned < 1616ul) unsigned = Mix(unsigned + 0x9E3779B97F4A7C15ul);
            // A chance of 10000 or more always passes and 0 never does.
            return unsigned % 10000ul < (ulong)chance;
        }

        public static double BountyMultiplier(AtlasSnapshot atlas) {
            if (atlas == null) throw new System.ArgumentNullException(nameof(atlas));
            // Example: a BloodmistBounty effect of 500 gives 1 + 3000/10000 = 1.3.
            return 1.0 + (BaseBountyBasisPoints + atlas.Effects[AtlasStat.BloodmistBounty]) / 10000.0;
        }

        /// <summary>Additional maximum-Health fraction.</summary>
        public static double ExtraHealthFraction(AtlasSnapshot atlas) {
            if (atlas == null) throw new System.ArgumentNullException(nameof(atlas));
            return atlas.Effects.Fraction(AtlasStat.BloodmistHealth);
        }

        /// <summary>
        /// Rounds of xor-shift and multiply spread every input bit across the result.
        /// </summary>
        private static ulong Mix(ulong value) {
            value=(value ^ (value>>30))*0xBF58476D1CE4E5B9ul;
            value=(value ^ (value>>27))*0x94D049BB133111EBul;
            return value ^ (value>>31);
        }
    }
}
