/*
 * Decides which item capture profile applies to a version and module pair, checks a captured
 * manifest against a byte limit, and defines the mutable shapes of a captured item and of the
 * finished capture. Select first requires MarketplacePovPresentationIdentity to know an expected
 * hash, then picks a profile from the version and game module. MarketplaceItemsCaptureBudget adds
 * rows one at a time, and RequireComplete checks a finished total against the same limits. Both
 * throw the exception built by BudgetFailure. A capture hashes its JSON once, when it is built.
 */
using System;
using System.Globalization;
using Beyond.Core;

namespace Beyond.Plugin.Integration
{
    internal static class MarketplaceItemsCaptureIdentity
    {
        internal const string ReviewFormat = "beyond.marketplace.pov616.capture-only-v2";
        internal const string ReviewAdapter = "pov616-capture-only-v2";
        internal const string ReviewPovVersion = "6.0.16";
        internal const string ReviewPovSha256 = "ee9454b56868fcc17fcc12b667c739ab33a35d364b40b4aaf551d76ef5fc27ed";
        internal const string ReviewGameSha256 = "9b7eeda2705790b33bb66dd0f092d65eb24f73333b061648a186bd687f534ca4";
        internal const long ReviewGameBytes = 2538496L;
        private static readonly Guid HistoricalGameModule = new Guid("7ac23c58-e834-4776-b9c1-ae8a703440f1");

        /// <summary>
        /// Returns null unless ExpectedHash knows the pair. Version "6.0.15" is accepted only with
        /// HistoricalGameModule, and ReviewPovVersion only when CurrentNativeCandidate finds the
        /// module. The module is passed in Guid "N" form, 32 hex digits without hyphens.
        /// </summary>
        internal static MarketplaceItemsCaptureProfile? Select(string povVersion, Guid povModule, Guid gameModule)
        {
            if (MarketplacePovPresentationIdentity.ExpectedHash(povVersion, povModule) is null) return null;
            if (povVersion == "6.0.15" && gameModule == HistoricalGameModule) return MarketplaceItemsCaptureProfile.Historical615;
            if (povVersion == ReviewPovVersion && MarketplaceCatalogueProfiles.CurrentNativeCandidate(gameModule.ToString("N")) != null) return MarketplaceItemsCaptureProfile.Review616;
            return null;
        }
        /// <summary>
        /// Matches only when CurrentNative finds an entry for this module and hash, and the given
        /// byte length equals that entry's Bytes.
        /// </summary>
        internal static bool MatchesReviewGame(string sha256, Guid module, long bytes)
            => MarketplaceCatalogueProfiles.CurrentNative(module.ToString("N"), sha256) is { } native && bytes == native.Bytes;
    }

    internal static class MarketplaceItemsCapturePolicy
    {
        internal static bool ProjectsFamily(string family)
            => family == "gear" || family == "jewel" || family == "sigil";
        /// <summary>
        /// A row is kept only for the gear, jewel or sigil family, with a policy that is not null,
        /// not empty and not "unsupported". The comparisons are ordinal and case-sensitive.
        /// </summary>
        internal static bool RetainsRow(string family, string policy)
            => ProjectsFamily(family) && !string.IsNullOrEmpty(policy) && policy != "unsupported";
        /// <summary>
        /// Numbers are formatted with the invariant culture, so the message text is the same in
        /// every locale. A caller that omits maximum reports the 16777216 limit.
        /// </summary>
        internal static InvalidOperationException BudgetFailure(long bytes, int affixes, int donors, int largestRow, int maximum = 16777216)
            => new InvalidOperationException("The native review manifest exceeds its local byte bound (limit=" + maximum.ToString(CultureInfo.InvariantCulture)
                + "; bytes=" + bytes.ToString(CultureInfo.InvariantCulture) + "; affixRows=" + affixes.ToString(CultureInfo.InvariantCulture)
                + "; donorRows=" + donors.ToString(CultureInfo.InvariantCulture) + "; largestRow=" + largestRow.ToString(CultureInfo.InvariantCulture) + ").");
    }

    internal sealed class MarketplaceItemsCaptureBudget
    {
        private readonly int _maximum;
        /// <summary>
        /// The limit is 67108864 bytes when current is true and 16777216 bytes otherwise.
        /// </summary>
        internal MarketplaceItemsCaptureBudget(bool current = false) => _maximum = current ? 67108864 : 16777216;
        internal int RowBytes { get; private set; }
        internal int AffixBytes { get; private set; }
        internal int DonorBytes { get; private set; }
        internal int AffixRows { get; private set; }
        internal int DonorRows { get; private set; }
        internal int LargestRowBytes { get; private set; }
        internal void AddRow(int bytes, bool affix)
        {
            // A row must be at least 2 bytes long.
            if (bytes < 2) throw new ArgumentOutOfRangeException(nameof(bytes));
            // The largest row is updated before the limit check, so a failure message includes the
            // row that broke the limit.
            LargestRowBytes = Math.Max(LargestRowBytes, bytes);
            // Each row adds one extra byte to RowBytes. The sum is taken as a long so it cannot
            // overflow int before the comparison. For example, RowBytes 100 plus a 50-byte row
            // gives 151.
            long total = (long)RowBytes + bytes + 1L;
            // The row counts in the message are those from before this row, and on failure no
            // totals change.
            if (total > _maximum) throw MarketplaceItemsCapturePolicy.BudgetFailure(total, AffixRows, DonorRows, LargestRowBytes, _maximum);
            RowBytes = (int)total;
            // AffixBytes and DonorBytes hold only the row sizes, without the extra byte per row,
            // so together they come to RowBytes minus the row count.
            if (affix) { AffixBytes += bytes; AffixRows++; }
            else { DonorBytes += bytes; DonorRows++; }
        }
        /// <summary>
        /// Checks a finished total against the same two limits and the same 2-byte minimum that
        /// AddRow uses. The row counts are passed in only to build the failure message.
        /// </summary>
        internal static void RequireComplete(int bytes, int affixRows, int donorRows, int largestRow, bool current = false)
        {
            if (bytes < 2) throw new ArgumentOutOfRangeException(nameof(bytes));
            int maximum = current ? 67108864 : 16777216;
            if (bytes > maximum) throw MarketplaceItemsCapturePolicy.BudgetFailure(bytes, affixRows, donorRows, largestRow, maximum);
        }
    }
    /// <summary>
    /// Rarity, Origin, Fingerprint, State, Gear and Potential start out null. Every other field
    /// starts with the default shown on its line.
    /// </summary>
    internal sealed class MarketplaceItemsItem
    {
        internal int Schema = 1;
        internal int NativeVersion = 110;
        internal int Variant;
        internal int WorldLevel;
        internal int Stack = 1;
        internal int Quality = 1;
        internal string Adapter = "pov615-clean-gear-v1";
        internal string PovVersion = "6.0.15";
        internal string Catalogue = "";
        internal string Prefab = "SwordIron";
        internal uint DurabilityBits;
        internal bool Cheated;
        internal bool PickedUp = true;
        internal bool Born = true;
        internal string CrafterName = "";
        internal long CrafterId;
        internal string Rarity;
        internal string Origin;
        internal string Fingerprint;
        internal MarketplaceItemsState State;
        internal MarketplaceItemsBase BaseValues = new MarketplaceItemsBase();
        internal MarketplaceItemsImplicit[] Implicits = Array.Empty<MarketplaceItemsImplicit>();
        internal MarketplaceItemsGear Gear;
        internal MarketplaceItemsPotential Potential;
    }

    internal sealed class MarketplaceItemsGear
    {
        internal int ItemLevel;
        internal string Guid = "";
        internal string Origin = "";
        internal MarketplaceItemsAffix[] Affixes = Array.Empty<MarketplaceItemsAffix>();
    }

    internal sealed class MarketplaceItemsAffix
    {
        internal int Revision;
        internal string Definition = "";
        internal int Place;
        internal int Target;
        internal string Tier = "";
        internal MarketplaceItemsModifier[] Modifiers = Array.Empty<MarketplaceItemsModifier>();
    }

    internal sealed class MarketplaceItemsModifier
    {
        internal int Stat;
        internal int Form;
        internal uint ValueBits;
        internal uint RolledBits;
        internal int[] Subjects = Array.Empty<int>();
    }

    internal sealed class MarketplaceItemsPotential { internal int Spent; internal int BaseMaximum; }
    /// <summary>
    /// Each value is nullable, so a value that is absent stays distinct from zero.
    /// </summary>
    internal sealed class MarketplaceItemsBase
    {
        internal uint? DamageBits;
        internal uint? DamagePerLevelBits;
        internal uint? EvasionCoefficientBits;
    }

    internal sealed class MarketplaceItemsImplicit { internal int Value; internal string Definition = ""; }
    internal sealed class MarketplaceItemsCapture
    {
        internal string Json { get; }
        internal string Sha256 { get; }
        internal string EnvironmentJson { get; }
        internal bool CurrentCapture { get; }
        /// <summary>
        /// Sha256 is computed from json once, here. Because the properties are get-only, the hash
        /// always matches Json.
        /// </summary>
        internal MarketplaceItemsCapture(string json, string environmentJson, bool currentCapture = false)
        {
            Json = json;
            Sha256 = MarketplaceItemsCodec.Hash(json);
            EnvironmentJson = environmentJson;
            CurrentCapture = currentCapture;
        }
    }
}
