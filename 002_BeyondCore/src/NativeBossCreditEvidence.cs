/*
 * Decides whether a newly appended defeat key may count as boss credit. It requires the same
 * player, nonzero character and world ids that have not changed, and a key list that grew.
 */
namespace Beyond.Core
{
    /// <summary>
    /// Accepts a newly appended native boss defeat key only for the expected
    /// character and world.
    /// </summary>
    public static class NativeBossCreditEvidence
    {
        public static bool Accepts(
            int tier,
            bool samePlayer,
            long expectedCharacter,
            long currentCharacter,
            long expectedWorld,
            long currentWorld,
            int beforeCount,
            int afterCount,
            string appendedKey)
        {
            // The appended key must equal the defeat key of this tier exactly, so a key for any
            // other boss is refused even when every other check passes.
            return tier >= 1 && tier <= ServerBossProgression.TierCount
                && samePlayer
                && expectedCharacter != 0
                && expectedCharacter == currentCharacter
                && expectedWorld != 0
                && expectedWorld == currentWorld
                && beforeCount >= 0
                && afterCount > beforeCount
                && ServerBossProgression.DefeatKey(tier) == appendedKey;
        }
    }
}
