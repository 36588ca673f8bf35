/*
 * Saves evidence of a character's Atlas record into content-addressed folders under the character
 * folder. Each Preserve method first reads the record through AtlasStateCodec.Read and checks that
 * it fits the migration it describes. It then names a folder from the first 12 hex digits of the
 * SHA-256 of the exact UTF-8 bytes and writes original.json plus a compact evidence.json. Preserve
 * also writes target.json. WriteExact accepts an existing file only if it is byte-identical, so a
 * repeated call with the same input reuses the folder and different bytes raise a conflict.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static class AtlasTopologyEvidence
    {
        /// <summary>
        /// UTF-8 without a byte-order mark that throws on invalid surrogates, so the hashed bytes
        /// are exactly the encoded string with no replacement characters.
        /// </summary>
        private static readonly UTF8Encoding ExactUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Accepts only a record whose progress reports RequiresTopologyRebuild and saves it under
        /// atlas-catalogue-7. A character of 0 is refused before anything is read.
        /// </summary>
        internal static string PreserveExpandedOriginal(
            string characterFolder,
            long character,
            string original)
        {
            if (character == 0)
            {
                throw new InvalidDataException("Invalid Atlas character authority; original retained.");
            }

            var originalProgress = AtlasStateCodec.Read(original, out var exact);
            // Takes the catalogue text as stored in the document, which Read has already required
            // to be a string.
            var originalCatalogue = exact.Value<string>("catalogue") ?? "";
            if (!originalProgress.RequiresTopologyRebuild)
            {
                throw new InvalidDataException(
                    "Atlas evidence requires an exact previous catalogue; original retained.");
            }

            var originalBytes = ExactUtf8.GetBytes(original);
            var originalDigest = Hash(originalBytes);
            // For example, a digest beginning 3F9A0C7B12DE gives
            // characterFolder/atlas-catalogue-7/3F9A0C7B12DE, so the same original always maps to
            // the same folder.
            var folder = Path.Combine(
                characterFolder,
                "atlas-catalogue-7",
                originalDigest.Substring(0, 12));
            ValidateFolder(folder);
            Directory.CreateDirectory(folder);
            WriteExact(Path.Combine(folder, "original.json"), originalBytes);

            // Properties are serialised in declaration order with no whitespace, so the same
            // inputs give the same bytes. WriteExact depends on this when evidence.json already
            // exists.
            var evidenceBytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(new
            {
                version = 1,
                character,
                originalCatalogue,
                targetCatalogue = "beyond-atlas-7",
                sourceRevision = originalProgress.Revision,
                earned = originalProgress.Earned,
                developerGranted = originalProgress.DeveloperGranted,
                focus = originalProgress.Allocation.Focus.ToString(),
                originalDigest,
                originalLength = originalBytes.Length,
            }, Formatting.None));
            WriteExact(Path.Combine(folder, "evidence.json"), evidenceBytes);
            return folder;
        }

        /// <summary>
        /// Accepts only a schema 1 record that does not need a topology rebuild and saves it under
        /// atlas-schema-2.
        /// </summary>
        internal static string PreserveSchemaOriginal(
            string characterFolder,
            long character,
            string original)
        {
            if (character == 0)
            {
                throw new InvalidDataException("Invalid Atlas character authority; original retained.");
            }

            var originalProgress = AtlasStateCodec.Read(original, out var exact);
            if (exact.Value<int>("schema") != 1 || originalProgress.RequiresTopologyRebuild)
            {
                throw new InvalidDataException(
                    "Atlas schema evidence requires an exact current schema-one record; original retained.");
            }

            var originalBytes = ExactUtf8.GetBytes(original);
            var originalDigest = Hash(originalBytes);
            var folder = Path.Combine(
                characterFolder,
                "atlas-schema-2",
                originalDigest.Substring(0, 12));
            ValidateFolder(folder);
            Directory.CreateDirectory(folder);
            WriteExact(Path.Combine(folder, "original.json"), originalBytes);

            var evidenceBytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(new
            {
                version = 1,
                character,
                originalSchema = 1,
                targetSchema = 2,
                originalCatalogue = originalProgress.CatalogueRevision,
                sourceRevision = originalProgress.Revision,
                earned = originalProgress.Earned,
                developerGranted = originalProgress.DeveloperGranted,
                originalDigest,
                originalLength = originalBytes.Length,
            }, Formatting.None));
            WriteExact(Path.Combine(folder, "evidence.json"), evidenceBytes);
            return folder;
        }

        /// <summary>
        /// Accepts a schema 1 or schema 2 record and saves it under atlas-schema-3. It also records
        /// the empowered and corrupted counters, and it does not check topology.
        /// </summary>
        internal static string PreserveCumulativeOriginal(
            string characterFolder,
            long character,
            string original)
        {
            if (character == 0)
            {
                throw new InvalidDataException("Invalid Atlas character authority; original retained.");
            }

            var originalProgress = AtlasStateCodec.Read(original, out var exact);
            var originalSchema = exact.Value<int>("schema");
            if (originalSchema != 1 && originalSchema != 2)
            {
                throw new InvalidDataException(
                    "Cumulative Atlas evidence requires an exact schema-one/two record; original retained.");
            }

            var originalBytes = ExactUtf8.GetBytes(original);
            var originalDigest = Hash(originalBytes);
            var folder = Path.Combine(
                characterFolder,
                "atlas-schema-3",
                originalDigest.Substring(0, 12));
            ValidateFolder(folder);
            Directory.CreateDirectory(folder);
            WriteExact(Path.Combine(folder, "original.json"), originalBytes);

            var evidenceBytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(new
            {
                version = 1,
                character,
                originalSchema,
                targetSchema = 3,
                originalCatalogue = originalProgress.CatalogueRevision,
                sourceRevision = originalProgress.Revision,
                earned = originalProgress.Earned,
                developerGranted = originalProgress.DeveloperGranted,
                empoweredEarned = originalProgress.EmpoweredEarned,
                corruptedEarned = originalProgress.CorruptedEarned,
                originalDigest,
                originalLength = originalBytes.Length,
            }, Formatting.None));
            WriteExact(Path.Combine(folder, "evidence.json"), evidenceBytes);
            return folder;
        }

        /// <summary>
        /// Stores an original that needs a rebuild together with its reset target. The target must
        /// need no rebuild and have nothing spent, the same focus and counters, and a revision
        /// exactly one higher.
        /// </summary>
        internal static string Preserve(
            string characterFolder,
            long character,
            string original,
            string target)
        {
            if (character == 0)
            {
                throw new InvalidDataException("Invalid Atlas character authority; original retained.");
            }
            var originalProgress = AtlasStateCodec.Read(original, out var originalExact);
            var targetProgress = AtlasStateCodec.Read(target, out var targetExact);
            if (!originalProgress.RequiresTopologyRebuild
                || targetProgress.RequiresTopologyRebuild
                || targetProgress.Allocation.Spent != 0
                || originalProgress.Allocation.Focus != targetProgress.Allocation.Focus
                || originalProgress.Earned != targetProgress.Earned
                || originalProgress.EmpoweredEarned != targetProgress.EmpoweredEarned
                || originalProgress.CorruptedEarned != targetProgress.CorruptedEarned
                || originalProgress.DeveloperGranted != targetProgress.DeveloperGranted
                || targetProgress.Revision != checked(originalProgress.Revision + 1))
            {
                throw new InvalidDataException(
                    "Atlas topology evidence does not describe an exact full legacy-point return; originals retained.");
            }

            // Removing every field the codec interprets leaves only unrecognised fields, which
            // must match exactly so the reset changed nothing else. The removal changes the
            // documents returned by Read, which are not used afterwards.
            foreach (var field in new[]
            {
                "schema", "catalogue", "earned", "developerGranted",
                "empoweredEarned", "corruptedEarned", "revision", "focus", "nodes",
            })
            {
                originalExact.Remove(field);
                targetExact.Remove(field);
            }
            if (!JToken.DeepEquals(originalExact, targetExact))
            {
                throw new InvalidDataException(
                    "Atlas legacy-point return changed unknown character fields; originals retained.");
            }

            var originalBytes = ExactUtf8.GetBytes(original);
            var targetBytes = ExactUtf8.GetBytes(target);
            var originalDigest = Hash(originalBytes);
            var targetDigest = Hash(targetBytes);
            // The folder name joins both 12-digit prefixes, so a different target for the same
            // original gets its own folder.
            var folder = Path.Combine(
                characterFolder,
                "atlas-topology",
                originalDigest.Substring(0, 12) + "-" + targetDigest.Substring(0, 12));
            ValidateFolder(folder);
            Directory.CreateDirectory(folder);
            WriteExact(Path.Combine(folder, "original.json"), originalBytes);
            WriteExact(Path.Combine(folder, "target.json"), targetBytes);

            var evidenceBytes = ExactUtf8.GetBytes(JsonConvert.SerializeObject(new
            {
                version = 1,
                character,
                originalCatalogue = originalProgress.CatalogueRevision,
                targetCatalogue = targetProgress.CatalogueRevision,
                originalRevision = originalProgress.Revision,
                targetRevision = targetProgress.Revision,
                earned = originalProgress.Earned,
                developerGranted = originalProgress.DeveloperGranted,
                originalDigest,
                targetDigest,
                originalLength = originalBytes.Length,
                targetLength = targetBytes.Length,
            }, Formatting.None));
            WriteExact(Path.Combine(folder, "evidence.json"), evidenceBytes);
            return folder;
        }

        /// <summary>
        /// BitConverter writes uppercase hex pairs joined by hyphens. Removing the hyphens leaves
        /// 64 characters, and callers take the first 12.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            }
        }

        /// <summary>
        /// Writes the bytes to a temporary sibling opened with CreateNew, flushes them to disk,
        /// then moves the file into place. An existing file is accepted only if its bytes are
        /// identical.
        /// </summary>
        private static void WriteExact(string path, byte[] bytes)
        {
            RecoveryFilePaths.Validate(path);
            if (File.Exists(path))
            {
                Verify(path, bytes);
                return;
            }

            var temporary = RecoveryFilePaths.TemporarySibling(path);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }

            // If the file appeared between the existence check and the move, the existing content
            // must match instead. Any other IOException propagates.
            try
            {
                File.Move(temporary, path);
            }
            catch (IOException) when (File.Exists(path))
            {
                Verify(path, bytes);
            }

            Verify(path, bytes);
        }

        /// <summary>
        /// Checks each file name this class writes into the folder, plus the name xxxxxxxx.xxx,
        /// before the directory is created.
        /// </summary>
        private static void ValidateFolder(string folder)
        {
            RecoveryFilePaths.Validate(Path.Combine(folder, "original.json"));
            RecoveryFilePaths.Validate(Path.Combine(folder, "evidence.json"));
            RecoveryFilePaths.Validate(Path.Combine(folder, "target.json"));
            RecoveryFilePaths.Validate(Path.Combine(folder, "xxxxxxxx.xxx"));
        }

        /// <summary>
        /// A length mismatch, any differing byte, or data past the expected end throws a conflict
        /// that calls for manual recovery.
        /// </summary>
        private static void Verify(string path, byte[] expected)
        {
            InvalidDataException Conflict()
            {
                return new InvalidDataException(
                    "Conflicting Atlas topology evidence; all originals retained. Manual recovery is required.");
            }

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length != expected.Length)
                {
                    throw Conflict();
                }
                for (var index = 0; index < expected.Length; index++)
                {
                    if (stream.ReadByte() != expected[index])
                    {
                        throw Conflict();
                    }
                }
                if (stream.ReadByte() != -1)
                {
                    throw Conflict();
                }
            }
        }
    }
}
