/*
 * Gates a caller on the loaded plugin's assembly. It finds the plugin in the BepInEx chainloader
 * and requires that the plugin instance's assembly is the one two referenced API types come from.
 * It then requires that the version and module MVID have an expected hash, hashes the file on
 * disk, and finally defers to Pov6Compatibility.Require. Static fields cache one
 * assembly-and-version pair that passed hashing and one that failed, so later calls either skip
 * the file read or refuse at once.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Narrows the broad PoV 6 range to the two reviewed release modules by
    /// exact version plus MVID, then hashes their bytes before the
    /// same binary is allowed to satisfy the normal feature check.
    /// </summary>
    internal static class MarketplacePovPresentationBinding
    {
        /// <summary>
        /// Last assembly and version whose file hash matched; a later call for the same pair skips
        /// opening the file.
        /// </summary>
        private static Assembly _verifiedAssembly;
        /// <summary>
        /// Last assembly and version that failed hashing; the same pair is refused on later calls
        /// without retrying the read.
        /// </summary>
        private static Assembly _failedAssembly;
        private static string _verifiedVersion;
        private static string _failedVersion;

        internal static void Require(string component, params string[] features)
        {
            if (!Chainloader.PluginInfos.TryGetValue(
                    "treextr.pathofvalheiman", out var metadata))
                throw Unsupported();
            Assembly loaded = metadata.Instance.GetType().Assembly;
            if (loaded != typeof(Valheiman.Api.Items).Assembly ||
                loaded != typeof(PassiveTree.Loot.ItemSockets).Assembly)
                throw Unsupported();
            string version = metadata.Metadata.Version.ToString();
            Guid module = loaded.ManifestModule.ModuleVersionId;
            // A version and MVID pair with no expected hash is refused before any I/O, as is a
            // pair already recorded as failed.
            if (MarketplacePovPresentationIdentity.ExpectedHash(
                    version, module) == null ||
                ReferenceEquals(_failedAssembly, loaded) &&
                _failedVersion == version)
                throw Unsupported();

            if (!ReferenceEquals(_verifiedAssembly, loaded) ||
                _verifiedVersion != version)
            {
                try
                {
                    using (var stream = new System.IO.FileStream(
                        loaded.Location, System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read))
                    {
                        // Length is compared first, so a file of the wrong size is refused without
                        // being hashed.
                        if (stream.Length !=
                            MarketplacePovPresentationIdentity.ExpectedBytes)
                            throw Unsupported();
                        using (var sha = System.Security.Cryptography.SHA256
                            .Create())
                        {
                            // Formats the digest as lowercase hex without dashes, the form that
                            // Matches compares ordinally.
                            string file = BitConverter.ToString(
                                sha.ComputeHash(stream))
                                .Replace("-", "").ToLowerInvariant();
                            if (!MarketplacePovPresentationIdentity.Matches(
                                    version, file, module, stream.Length))
                                throw Unsupported();
                            _verifiedAssembly = loaded;
                            _verifiedVersion = version;
                        }
                    }
                }
                catch
                {
                    // Any exception from the open, read, hash or comparison records the pair as
                    // failed and surfaces as the same exception type; this includes the
                    // Unsupported thrown inside the try.
                    _failedAssembly = loaded;
                    _failedVersion = version;
                    throw Unsupported();
                }
            }
            // Even a hash-verified binary must also be the assembly that the general feature check
            // returns for the requested component and features.
            if (!ReferenceEquals(Pov6Compatibility.Require(
                    component, features), loaded))
                throw Unsupported();
        }

        private static InvalidOperationException Unsupported() =>
            new InvalidOperationException(
                "Marketplace presentation requires an exact reviewed " +
                "PoV binary.");
    }
}
