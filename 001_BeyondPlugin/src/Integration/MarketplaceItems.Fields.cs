using System.Collections.Generic;
using System.Reflection;
using Beyond.Core;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

/// <summary>
/// The static state the other MarketplaceItems files share: the published typed catalogue (set
/// together by PublishTypedCatalogue and cleared together by TryLoadTyped), the legacy catalogue
/// approval, and the assemblies already checked by the capture and damage paths.
/// </summary>
internal static partial class MarketplaceItems
{
    /// <summary>Captures and reviewed catalogues are bounded like the bundled reviewed source.</summary>
    private const int MaximumCaptureBytes = MarketplaceReviewedCatalogueSource.MaximumBytes;
    private const int MaximumTypedCaptureBytes = MarketplaceReviewedCatalogueSource.MaximumBytes;

    /// <summary>Format and PoV assembly hash of the typed pov615 capture.</summary>
    private static string TypedFormat => MarketplaceCatalogueProfiles.Historical615.Format;
    private static string PovSha256 => MarketplaceCatalogueProfiles.Historical615.PovSha256;

    private static JObject _typedManifest;
    private static Dictionary<string, JObject> _typedRows;
    private static Dictionary<string, JObject> _typedDefinitions;
    private static string _typedApproved;
    private static MarketplaceCatalogueProfile _typedProfile;
    private static Assembly _typedAssembly;
    private static string _typedGameMvid;

    /// <summary>Digest of the approved legacy catalogue and the thread that approved it.</summary>
    private static string _approved;
    private static int _approvedThread;

    private static Assembly _pinnedMarketplaceAssembly;
    private static Assembly _failedCaptureGameAssembly;
    private static Assembly _verifiedCaptureGameAssembly;
    private static MarketplaceCatalogueNativeIdentity _verifiedCaptureGameIdentity;

    /// <summary>PoV version recorded when the local ascension damage path was prepared.</summary>
    private static string _damageVersion = "";
}
