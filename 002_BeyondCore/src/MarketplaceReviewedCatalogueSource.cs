/*
 * Loads a JSON catalogue embedded in the assembly and returns it only when its SHA-256 matches a
 * digest compiled into this class. Each of the two profiles pairs a manifest resource name with
 * its own digest. ReadBundled picks the profile, opens the resource stream and hands it to
 * ReadVerified. ReadVerified limits the size, hashes the bytes and strictly decodes UTF-8.
 * Failures throw InvalidDataException, and a profile with no compiled digest yields null without
 * reading anything.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Core
{
    public static class MarketplaceReviewedCatalogueSource
    {
        /// <summary>
        /// Limit on bytes read from any stream, which is 16 MiB.
        /// </summary>
        public const int MaximumBytes = 16 * 1024 * 1024;
        public const string ResourceName = "Beyond.Marketplace.Approved.pov615.json";
        public const string CurrentResourceName = "Beyond.Marketplace.Approved.pov616.json";
        // Approval is compiled in, never read from the mutable data directory.
        private static readonly string Digest = null;
        // Delivery gate: update this generator-verified digest only after reviewing the exact exporter/catalogue pair.
        private static readonly string CurrentDigest =
            "6d94c25640c4c536412ad1f691b7791f41551567f24711bbd6c5446c4c2f44c8";
        public static string ApprovedDigest { get { return Digest; } }
        public static string CurrentApprovedDigest { get { return CurrentDigest; } }
        /// <summary>
        /// Approval needs a compiled digest, an exact ordinal match and lowercase 64-character hex
        /// spelling.
        /// </summary>
        public static bool IsApproved(string digest)
        { return Digest != null && digest == Digest && HashSpelling(digest); }
        /// <summary>
        /// Profiles are matched by reference identity, and any other profile is not approved.
        /// </summary>
        public static bool IsApproved(MarketplaceCatalogueProfile profile, string digest)
        {
            return ReferenceEquals(profile, MarketplaceCatalogueProfiles.Historical615) ? IsApproved(digest) :
                ReferenceEquals(profile, MarketplaceCatalogueProfiles.Current616) && CurrentDigest != null &&
                    digest == CurrentDigest && HashSpelling(digest);
        }
        /// <summary>
        /// Prefers the current profile whenever its digest is compiled in, otherwise uses the
        /// historical one.
        /// </summary>
        public static string ReadBundled(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            return ReadBundled(assembly, CurrentDigest != null ?
                MarketplaceCatalogueProfiles.Current616 : MarketplaceCatalogueProfiles.Historical615);
        }
        public static string ReadBundled(Assembly assembly,
            MarketplaceCatalogueProfile profile)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            bool current = ReferenceEquals(profile, MarketplaceCatalogueProfiles.Current616);
            if (!current && !ReferenceEquals(profile, MarketplaceCatalogueProfiles.Historical615))
                throw Bad();
            string digest = current ? CurrentDigest : Digest;
            // A profile without a compiled digest yields null rather than an exception.
            if (digest == null) return null;
            if (!HashSpelling(digest)) throw new InvalidDataException(
                "The compiled marketplace catalogue approval is invalid.");
            using (Stream stream = assembly.GetManifestResourceStream(
                current ? CurrentResourceName : ResourceName) ??
                throw new InvalidDataException(
                    "The compiled approved marketplace catalogue resource is missing."))
            { return ReadVerified(stream, digest); }
        }
        public static string ReadVerified(Stream stream, string expectedDigest)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (!stream.CanRead || !HashSpelling(expectedDigest)) throw Bad();
            // Seekable streams are rejected before reading, and other streams rely on the limit
            // inside the read loop.
            if (stream.CanSeek &&
                (stream.Length - stream.Position < 2 ||
                 stream.Length - stream.Position > MaximumBytes))
                throw Bad();
            using (MemoryStream memory = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // Subtracting instead of adding avoids overflow: with 100 bytes of room left,
                    // an 8192-byte chunk is rejected before it is written.
                    if (count < 0 || memory.Length > MaximumBytes - count) throw Bad();
                    memory.Write(buffer, 0, count);
                }
                if (memory.Length < 2) throw Bad();
                byte[] data = memory.ToArray();
                using (SHA256 sha = SHA256.Create())
                {
                    // Lowercase hex without dashes, the same spelling that HashSpelling requires
                    // of expected digests.
                    string actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                    if (actual != expectedDigest) throw Bad();
                    string json;
                    // throwOnInvalidBytes is true, so malformed UTF-8 fails. GetString keeps a
                    // leading byte-order mark, which the next check rejects.
                    try { json = new UTF8Encoding(false, true).GetString(data); }
                    catch (DecoderFallbackException) { throw Bad(); }
                    if (json.Length < 2 || json[0] == '\uFEFF') throw Bad();
                    return json;
                }
            }
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hexadecimal characters and rejects null.
        /// </summary>
        private static bool HashSpelling(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
        private static InvalidDataException Bad()
        { return new InvalidDataException("The bundled marketplace catalogue is missing, changed or outside its supported data bounds."); }
    }
}
