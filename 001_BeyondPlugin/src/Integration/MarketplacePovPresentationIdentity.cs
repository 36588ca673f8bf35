/*
 * Maps a plugin version string plus manifest module MVID to a known SHA-256 hex digest, and checks
 * a measured file against that digest and a fixed byte length.
 */
using System;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplacePovPresentationIdentity
    {
        private static readonly Guid Module615 =
            new Guid("59b26fd6-e80e-4208-bfa1-577a31ae94f8");
        private static readonly Guid Module616 =
            new Guid("1bfce03d-b55c-4ffb-ab6d-81261eefeaa7");
        internal const long ExpectedBytes = 243887104L;

        internal static string ExpectedHash(string version, Guid module)
        {
            if (version == "6.0.15" && module == Module615)
                return "6f4870dbe545ae94d99518bb18fb8f969cf180c3bd113861dff5670301ef5a6a";
            if (version == "6.0.16" && module == Module616)
                return "ee9454b56868fcc17fcc12b667c739ab33a35d364b40b4aaf551d76ef5fc27ed";
            // Any other version, or a known version with a different MVID, returns null, which
            // callers treat as unsupported.
            return null;
        }

        internal static bool Matches(
            string version, string sha256, Guid module, long bytes)
        {
            // The digest comparison is ordinal, so the caller must pass lowercase hex.
            return bytes == ExpectedBytes &&
                ExpectedHash(version, module) is string expected &&
                string.Equals(sha256, expected, StringComparison.Ordinal);
        }
    }
}
