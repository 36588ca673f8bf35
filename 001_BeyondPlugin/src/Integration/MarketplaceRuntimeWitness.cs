/*
 * Loads and pins the per-prefab fingerprint table that ties portable catalogue rows to the native
 * runtime. ReadBundled streams the embedded resource under a size cap and passes the text to Read.
 * Read rejects everything unless the versions pass Supports, the text hashes to the approved
 * digest and every header field equals its constant. It then validates each row against the
 * caller's portable rows and builds an ordinal prefab map. Matches uses that map to look up a
 * prefab and requires both fingerprints to equal the stored pair. Every rejection throws the same
 * exception from Bad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration {
  internal sealed class MarketplaceRuntimeWitness {
    internal const string ResourceName =
        "Beyond.Marketplace.Runtime.native32.json";
    /// <summary>
    /// Cap of 512 KiB (524,288), applied to resource bytes, text characters and UTF-8 byte count.
    /// </summary>
    internal const int MaximumBytes = 512 * 1024;
    internal const int ExpectedRows = 1287;
    internal const string ApprovedDigest =
        "858891cf8a36e72f12ad623a7cd8ee2643047320f5e5502bbd61c583a79cfd9d";
    internal const string PortableCatalogue =
        "6d94c25640c4c536412ad1f691b7791f41551567f24711bbd6c5446c4c2f44c8";
    internal const string CaptureDigest =
        "ea779eb5f6e895025345bca2782cf624705c76c9084cb758b92a06126b8dbeab";
    internal const string EnvironmentDigest =
        "13589e97253859972ab443e9fb458b8c187d10db43a721e04894e32d1f290522";
    internal const string RuntimeReviewedDigest =
        "531e03f8e9578c36b4f332a83b3bf4648bb3addece2cb674d521b280ad35da17";
    private const string Format = "beyond.marketplace.native-runtime-witness-v1";
    private const string ComparisonPolicy =
        "native32-donor-and-retained-family-v1";
    private const string Heart = "PT_Jewel_HeartOfFallenRunes";
    private const string Faces = "PT_Jewel_ThreeFacesOfDelusion";
    /// <summary>
    /// Maps each prefab to its (portable, runtime) fingerprint pair; it is filled only by Read,
    /// using an ordinal comparer.
    /// </summary>
    private readonly Dictionary<string, (string Portable, string Runtime)> _rows;

    private MarketplaceRuntimeWitness(
        Dictionary<string, (string, string)> rows) => _rows = rows;

    /// <summary>
    /// Only one combination is supported: the Current616 profile instance itself, its approved
    /// portable catalogue, a source game with the Native1031 identifier and a runtime game with the
    /// Native1032 identifier.
    /// </summary>
    internal static bool Supports(MarketplaceCatalogueProfile profile,
        string catalogue, string sourceGameMvid, string runtimeGameMvid) =>
        ReferenceEquals(profile, MarketplaceCatalogueProfiles.Current616) &&
        catalogue == PortableCatalogue &&
        MarketplaceReviewedCatalogueSource.IsApproved(profile, catalogue) &&
        sourceGameMvid ==
            MarketplaceCatalogueProfiles.Native1031.Mvid &&
        runtimeGameMvid ==
            MarketplaceCatalogueProfiles.Native1032.Mvid;

    /// <summary>
    /// An unknown prefab returns false rather than throwing.
    /// </summary>
    internal bool Matches(string prefab, string portableFingerprint,
        string runtimeFingerprint) =>
        _rows.TryGetValue(prefab, out (string portable, string runtime) row) &&
        portableFingerprint == row.portable &&
        runtimeFingerprint == row.runtime;

    internal static MarketplaceRuntimeWitness ReadBundled(
        System.Reflection.Assembly assembly, string catalogue,
        string sourceGameMvid, string runtimeGameMvid,
        IReadOnlyDictionary<string, JObject> portableRows,
        System.Threading.CancellationToken cancellation) {
      // A missing resource throws Bad before the loop, so the stream is never null inside it.
      using (Stream stream = assembly.GetManifestResourceStream(
          ResourceName) ?? throw Bad()) {
        using (MemoryStream memory = new MemoryStream()) {
          byte[] chunk = new byte[8192];
          int size;
          while ((size = stream.Read(chunk, 0, chunk.Length)) != 0) {
            cancellation.ThrowIfCancellationRequested();
            // The check is written as a subtraction so it cannot overflow. Example: with 520,000
            // bytes buffered and an 8,192-byte chunk, 520,000 > 516,096 rejects before the write,
            // so the buffer never exceeds MaximumBytes.
            if (memory.Length > MaximumBytes - size) throw Bad();
            memory.Write(chunk, 0, size);
          }
          cancellation.ThrowIfCancellationRequested();
          // Cancellation is checked for each chunk and once more before decoding, so a cancelled
          // read throws instead of returning a witness.
          return Read(MarketplaceItemsCodec.Utf8.GetString(memory.ToArray()),
              catalogue, sourceGameMvid, runtimeGameMvid, portableRows);
        }
      }
    }

    internal static MarketplaceRuntimeWitness Read(string json,
        string catalogue, string sourceGameMvid, string runtimeGameMvid,
        IReadOnlyDictionary<string, JObject> portableRows) {
      // Cheap guards run first: the supported combination, character and byte length, the exact
      // hash of the whole text, and a portable row count equal to ExpectedRows. Only then is the
      // JSON parsed.
      if (!Supports(MarketplaceCatalogueProfiles.Current616, catalogue,
          sourceGameMvid, runtimeGameMvid) ||
          json == null || json.Length < 2 || json.Length > MaximumBytes ||
          MarketplaceItemsCodec.Utf8.GetByteCount(json) > MaximumBytes ||
          MarketplaceItemsCodec.Hash(json) != ApprovedDigest ||
          portableRows == null || portableRows.Count != ExpectedRows) {
        throw Bad();
      }
      // The syntax pass uses a depth of 8, the same limit the reader uses below.
      MarketplaceItemsJsonSyntax.Check(json, 8, 40000);
      using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) {
        MaxDepth = 8,
        DateParseHandling = DateParseHandling.None
      }) {
        // Date parsing is off so date-like strings stay strings for the exact comparisons, and a
        // repeated property name fails the load instead of overwriting.
        JObject? document = JToken.ReadFrom(reader, new JsonLoadSettings {
          DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        }) as JObject;
        // A further successful Read means content follows the root object, which is rejected.
        if (document == null || reader.Read()) throw Bad();
        MarketplaceItemsCodec.Fields(document,
            "format", "portableCatalogue", "sourceGameMvid", "runtimeGameMvid",
            "runtimeGameSha256", "runtimeGameBytes", "povVersion", "povSha256",
            "captureDigest", "environmentDigest", "runtimeReviewedDigest", "comparisonPolicy",
            "retainedLegacyFamilies", "ignoredAdditionalAffixCount", "rows");
        // Every header must equal its pinned value. The two numeric fields are type-checked as
        // JSON integers before the cast, so a string or float holding the same number is rejected.
        // The families list must be exactly Heart then Faces.
        if ((string?)document["format"] != Format ||
            (string?)document["portableCatalogue"] != PortableCatalogue ||
            (string?)document["sourceGameMvid"] != sourceGameMvid ||
            (string?)document["runtimeGameMvid"] != runtimeGameMvid ||
            (string?)document["runtimeGameSha256"] !=
                MarketplaceCatalogueProfiles.Native1032.Sha256 ||
            document["runtimeGameBytes"]?.Type != JTokenType.Integer ||
            (long?)document["runtimeGameBytes"] !=
                MarketplaceCatalogueProfiles.Native1032.Bytes ||
            (string?)document["povVersion"] !=
                MarketplaceCatalogueProfiles.Current616.PovVersion ||
            (string?)document["povSha256"] !=
                MarketplaceCatalogueProfiles.Current616.PovSha256 ||
            (string?)document["captureDigest"] != CaptureDigest ||
            (string?)document["environmentDigest"] != EnvironmentDigest ||
            (string?)document["runtimeReviewedDigest"] !=
                RuntimeReviewedDigest ||
            (string?)document["comparisonPolicy"] != ComparisonPolicy ||
            document["ignoredAdditionalAffixCount"]?.Type != JTokenType.Integer ||
            (int?)document["ignoredAdditionalAffixCount"] != 35 ||
            !(document["retainedLegacyFamilies"] is JArray families) ||
            families.Count != 2 ||
            (string?)families[0] != Heart || (string?)families[1] != Faces ||
            !(document["rows"] is JArray rows) || rows.Count != ExpectedRows) {
          throw Bad();
        }
        Dictionary<string, (string Portable, string Runtime)> result =
            new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        string? previous = null;
        foreach (JToken token in rows) {
          if (!(token is JObject row)) throw Bad();
          MarketplaceItemsCodec.Fields(row, "prefab", "portableFingerprint",
              "runtimeFingerprint", "captureFingerprint");
          string prefab = MarketplaceItemsCodec.Text(row["prefab"], 96);
          string portable = MarketplaceItemsCodec.Text(
              row["portableFingerprint"], 64);
          string runtimeValue = MarketplaceItemsCodec.Text(
              row["runtimeFingerprint"], 64);
          string captureValue = MarketplaceItemsCodec.Text(
              row["captureFingerprint"], 64);
          // Prefabs must pass the donor scope policy and rise strictly in ordinal order, which
          // also rules out duplicates. Each portable fingerprint must equal the caller's row
          // fingerprint. For the two retained families the runtime fingerprint must equal the
          // capture fingerprint; for every other prefab it must differ.
          if (!MarketplaceDonorScopePolicy.Prefab(prefab) ||
              (previous != null && string.CompareOrdinal(previous, prefab) >= 0) ||
              !MarketplaceItemsCodec.Digest(portable) ||
              !MarketplaceItemsCodec.Digest(runtimeValue) ||
              !MarketplaceItemsCodec.Digest(captureValue) ||
              !portableRows.TryGetValue(prefab, out JObject? expected) ||
              (string?)expected["fingerprint"] != portable ||
              (prefab == Heart || prefab == Faces ?
                  runtimeValue != captureValue :
                  runtimeValue == captureValue) ||
              !result.TryAdd(prefab, (portable, runtimeValue))) {
            throw Bad();
          }
          previous = prefab;
        }
        // Every caller row must be covered, so the witness and the portable rows hold the same set
        // of prefabs.
        foreach (string prefab in portableRows.Keys)
          if (!result.ContainsKey(prefab)) throw Bad();
        return new MarketplaceRuntimeWitness(result);
      }
    }

    /// <summary>
    /// Every failure gets this one message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException Bad() =>
        new InvalidDataException(
            "The exact reviewed native32 marketplace runtime witness is " +
            "missing or incompatible.");
  }
}
