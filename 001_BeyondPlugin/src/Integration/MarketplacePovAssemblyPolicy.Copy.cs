/*
 * Accepts an assembly only when its byte length matches one exact constant.
 */
namespace Beyond.Plugin.Integration
{
    internal static class MarketplacePovAssemblyPolicy
    {
        internal const int ExpectedBytes = 243887104;
        internal static bool SupportedLength(long length) => length == ExpectedBytes;
    }
}
