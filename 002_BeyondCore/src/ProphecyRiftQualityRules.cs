/*
 * Decides whether a rift quality bonus applies, whether a rank ascends, and how large the top-two
 * multiplier is. The decision uses the rank and the lens's tier bias: the bonus applies at ranks
 * 4–10 outside early play, and ascension applies only at ranks 9–10 for three named lenses.
 */
namespace Beyond.Core
{
    public static class ProphecyRiftQualityRules
    {
        public static bool Enabled(int rank, string lens, bool early = false)
        {
            double bias = ProphecyLensRules.TierBias(lens);
            return rank >= 4 && rank <= 10 && !early && bias > 0;
        }

        public static bool ShouldAscend(int rank, string lens)
        {
            ProphecyLensRules.TierBias(lens);
            return rank >= 9 && rank <= 10 &&
                (lens == "focused" ||
                 lens == "convergence" ||
                 lens == "destiny");
        }

        public static double TierMultiplier(string lens, bool topTwo)
        {
            double bias = ProphecyLensRules.TierBias(lens);
            if (!topTwo)
                return 1.0;
            // The multiplier grows from 1 toward 3 as bias rises; a bias of 1 gives 1 + 2 * 1 / 2
            // = 2.
            return 1.0 + 2.0 * bias / (1.0 + bias);
        }
    }
}
