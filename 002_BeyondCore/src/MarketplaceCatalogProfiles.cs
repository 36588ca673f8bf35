/*
 * Pins the marketplace catalogue to fixed identities: native game assemblies known by MVID,
 * SHA-256 and size, and two item profiles found by adapter and plug-in version or by format.
 * CurrentNative first finds a candidate by MVID through CurrentNativeCandidate, then compares the
 * digest. ForItem and ForFormat resolve strings to a profile, and null means the input is
 * unsupported. Every lookup returns one of the static instances below, so repeated calls give the
 * same objects.
 */
namespace Beyond.Core
{
    /// <summary>
    /// Read-only once built. CurrentNative checks only Mvid and Sha256, so Bytes plays no part in
    /// acceptance there.
    /// </summary>
    public sealed class MarketplaceCatalogueNativeIdentity
    {
        public string Mvid { get; }
        public string Sha256 { get; }
        public long Bytes { get; }
        internal MarketplaceCatalogueNativeIdentity(string mvid, string sha256, long bytes)
        {
            Mvid = mvid; Sha256 = sha256; Bytes = bytes;
        }
    }

    /// <summary>
    /// GroupedFields is false for Historical615 and true for Current616. Historical615 has a null
    /// GameSha256, so it carries a module id but no digest.
    /// </summary>
    public sealed class MarketplaceCatalogueProfile
    {
        public string Adapter { get; }
        public string Format { get; }
        public string PovVersion { get; }
        public string PovSha256 { get; }
        public string GameMvid { get; }
        public string GameSha256 { get; }
        public bool GroupedFields { get; }

        internal MarketplaceCatalogueProfile(string adapter, string format,
            string version, string povHash, string gameMvid, string gameHash,
            bool grouped)
        {
            Adapter = adapter; Format = format; PovVersion = version;
            PovSha256 = povHash; GameMvid = gameMvid; GameSha256 = gameHash;
            GroupedFields = grouped;
        }
    }

    public static class MarketplaceCatalogueProfiles
    {
        public const string ProjectionEncoding = "known-fields-grouped-v1";
        public const string DonorProjectionPolicy = "pov616-resident-dependencies-v1";

        /// <summary>
        /// These capture strings differ from Current616.Format, so ForFormat(CurrentCaptureFormat)
        /// returns null.
        /// </summary>
        public const string CurrentCaptureFormat =
            "beyond.marketplace.pov616.capture-only-v2";
        public const string CurrentCaptureAdapter = "pov616-capture-only-v2";

        /// <summary>
        /// String == is ordinal and case-sensitive, and a null or unknown MVID gives null.
        /// Native1032 is never returned here, because only Native1030 and Native1031 are tested.
        /// </summary>
        public static MarketplaceCatalogueNativeIdentity CurrentNativeCandidate(string mvid)
        {
            if (mvid == Native1030.Mvid) return Native1030;
            if (mvid == Native1031.Mvid) return Native1031;
            return null;
        }

        /// <summary>Exact MVID/SHA pair; an accepted GUID with divergent bytes is refused.</summary>
        public static MarketplaceCatalogueNativeIdentity CurrentNative(string mvid, string sha256)
        {
            // Example: Native1031's MVID with Native1030's digest finds the 1031 candidate, but
            // the digest test fails and null is returned. The digest must match the stored text
            // exactly, case included.
            var identity = CurrentNativeCandidate(mvid);
            return identity != null && identity.Sha256 == sha256 ? identity : null;
        }

        /// <summary>
        /// Accepts the current policy constant and one further literal; any other value, null
        /// included, is unsupported.
        /// </summary>
        public static bool SupportedDonorProjection(string policy)
        {
            return policy == DonorProjectionPolicy || policy == "pov616-scoped-donor-v1";
        }

        /// <summary>
        /// Only native version 110, the default, has profiles, so any other value returns null
        /// whatever the adapter. Adapter and version must both match the same profile, so the
        /// 6.0.15 adapter paired with "6.0.16" gives null.
        /// </summary>
        public static MarketplaceCatalogueProfile ForItem(string adapter, string povVersion,
            int nativeVersion = 110)
        {
            if (nativeVersion == 110)
            {
                if (adapter == Historical615.Adapter && povVersion == Historical615.PovVersion)
                    return Historical615;
                if (adapter == Current616.Adapter && povVersion == Current616.PovVersion)
                    return Current616;
            }
            return null;
        }

        public static MarketplaceCatalogueProfile ForFormat(string format)
        {
            if (format == Historical615.Format) return Historical615;
            if (format == Current616.Format) return Current616;
            return null;
        }

        public static MarketplaceCatalogueProfile Historical615 { get; } =
            new MarketplaceCatalogueProfile("pov615-typed-items-v2",
                "beyond.marketplace.pov615.review-v2", "6.0.15",
                "6f4870dbe545ae94d99518bb18fb8f969cf180c3bd113861dff5670301ef5a6a",
                "7ac23c58e8344776b9c1ae8a703440f1", null, false);
        /// <summary>
        /// Current616's module id and digest are the same strings as Native1030's.
        /// </summary>
        public static MarketplaceCatalogueProfile Current616 { get; } =
            new MarketplaceCatalogueProfile("pov616-typed-items-v1",
                "beyond.marketplace.pov616.review-v1", "6.0.16",
                "ee9454b56868fcc17fcc12b667c739ab33a35d364b40b4aaf551d76ef5fc27ed",
                "a2f76046af624aea931abc5736631f5e",
                "9b724e3deea1bc564f601f7224c78d4f68a4fcf4be75a857c9459a5d8d383e60", true);

        /// <summary>Accepted native assemblies, each 2,538,496 bytes.</summary>
        public static MarketplaceCatalogueNativeIdentity Native1030 { get; } =
            new MarketplaceCatalogueNativeIdentity("a2f76046af624aea931abc5736631f5e",
                "9b724e3deea1bc564f601f7224c78d4f68a4fcf4be75a857c9459a5d8d383e60",
                2538496L);
        public static MarketplaceCatalogueNativeIdentity Native1031 { get; } =
            new MarketplaceCatalogueNativeIdentity("0b95eb428fc049039058dad694621afb",
                "b88fbd83489f55962fbc7830e7da4e18bc928bfee15345a8347b488590748e9d",
                2538496L);
        /// <summary>
        /// The runtime game module the portable catalogue witness is checked against (module id as
        /// the plug-in's inventory delivery pins it; digest as its review capture pins it). It is
        /// not an accepted current module.
        /// </summary>
        public static MarketplaceCatalogueNativeIdentity Native1032 { get; } =
            new MarketplaceCatalogueNativeIdentity("b3cf4adf08764019832477f50fd4f5af",
                "9b79933c57c129b9bc2e39802024f378dd6ea87f8d6ef84985725e8e9618ec45",
                2538496L);
    }
}
