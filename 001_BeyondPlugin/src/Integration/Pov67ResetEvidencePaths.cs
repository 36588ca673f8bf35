/*
 * Builds the storage path of a reset evidence record under a directory, in subfolder u or b, named
 * by a validated SHA-256 hex digest.
 */
using System;
using System.IO;

namespace Beyond.Plugin.Integration
{
    /// <summary>Paths of stored reset evidence, keyed by a SHA-256 hex digest.</summary>
    internal static class Pov67ResetEvidencePaths
    {
        internal static string Unknown(string directory, string sha256)
        {
            Validate(sha256);
            return Path.Combine(directory, "u", sha256 + ".json");
        }

        internal static string Binding(string directory, string sha256)
        {
            Validate(sha256);
            return Path.Combine(directory, "b", sha256 + ".json");
        }

        /// <summary>
        /// Requires exactly 64 characters, each a hex digit in either case, so the file name cannot
        /// add separators or dots to the path.
        /// </summary>
        private static void Validate(string sha256)
        {
            if (sha256.Length != 64)
                throw new InvalidDataException("Unsupported island evidence digest.");
            foreach (var character in sha256)
                if (!Uri.IsHexDigit(character))
                    throw new InvalidDataException("Unsupported island evidence digest.");
        }
    }
}
