/*
 * Accepts an assembly length only when it equals one exact byte count.
 */
namespace Beyond.Plugin.Integration {
    internal static class MarketplacePovAssemblyPolicy {
        internal const int ExpectedBytes = 243887104;
        internal static bool SupportedLength(long length) { return length == ExpectedBytes; }
    }
}
