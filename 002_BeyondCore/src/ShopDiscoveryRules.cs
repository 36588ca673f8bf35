/*
 * Allows always when not required. Otherwise the capability must be 1, and `expected` must be
 * non-empty, at most 256 characters and ordinally equal to `known`.
 */
namespace Beyond.Core
{
    public static class ShopDiscoveryRules
    {
        public const int Capability = 1;

        public static bool Allows(bool required, int capability, string expected, string known)
            => !required || (capability == Capability &&
                !string.IsNullOrEmpty(expected) && expected.Length <= 256 &&
                string.Equals(expected, known, System.StringComparison.Ordinal));
    }
}
