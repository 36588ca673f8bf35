/*
 * Stores the values a reset will overwrite (originals) and the values it will write (targets) as
 * two JSON files under characterFolder/progress-resets/epoch, then confirms that each file on disk
 * holds exactly the expected bytes. Preserve checks its inputs and both file paths, creates the
 * folder, refuses a folder that is a reparse point, then calls WriteExact for originals and then
 * targets, and returns the folder. WriteExact never overwrites an existing file; it compares that
 * file's bytes instead. So a repeated call with the same epoch and the same data succeeds, while
 * different data throws.
 */
namespace Beyond.Plugin.Integration
{
    using System;
    using System.IO;
    using System.Text;
    using Newtonsoft.Json;
    using UnityEngine;

    /// <summary>Writes stable irreversible-reset evidence before one recovery is armed.</summary>
    internal static class FullResetEvidence
    {
        /// <summary>Persists and byte-verifies the original and target values.</summary>
        internal static string Preserve(
            string characterFolder,
            string epoch,
            System.Collections.Generic.IDictionary<string, string> originals,
            System.Collections.Generic.IDictionary<string, string> targets)
        {
            // The "N" format accepts only 32 hex digits with no hyphens, braces or separators, so
            // the epoch can serve directly as one folder name; mismatched dictionary sizes are
            // also rejected here.
            if (!System.Guid.TryParseExact(epoch, "N", out _) || originals.Count != targets.Count)
            {
                throw new System.IO.InvalidDataException("Invalid Beyond reset evidence; no changes saved.");
            }

            string folder = System.IO.Path.Combine(characterFolder, "progress-resets", epoch);
            // Both file paths pass through RecoveryFilePaths.Validate before CreateDirectory runs.
            RecoveryFilePaths.Validate(System.IO.Path.Combine(folder, "originals.json"));
            RecoveryFilePaths.Validate(System.IO.Path.Combine(folder, "targets.json"));
            System.IO.Directory.CreateDirectory(folder);
            // A reparse point here would be a symbolic link or junction, so writes could land
            // outside the character folder.
            if ((System.IO.File.GetAttributes(folder) & System.IO.FileAttributes.ReparsePoint) != 0)
            {
                throw new System.IO.IOException("Linked reset evidence refused.");
            }

            WriteExact(System.IO.Path.Combine(folder, "originals.json"), JsonConvert.SerializeObject(originals));
            WriteExact(System.IO.Path.Combine(folder, "targets.json"), JsonConvert.SerializeObject(targets));
            return folder;
        }
        /// <summary>Creates an immutable file or accepts only the exact existing bytes.</summary>
        private static void WriteExact(string path, string json)
        {
            // No byte-order mark, and invalid surrogates throw instead of being replaced, so these
            // bytes are exactly what the comparison below expects to read back.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(json);
            var temporary = RecoveryFilePaths.TemporarySibling(path);
            // An existing file skips the write and only goes through verification.
            if (!System.IO.File.Exists(path))
            {
                // CreateNew fails if a leftover temporary exists; Flush(true) pushes the bytes to
                // disk before the rename makes the file visible.
                using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }

                System.IO.File.Move(temporary, path);
            }

            if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0)
            {
                throw new System.IO.IOException("Linked reset evidence refused.");
            }

            // Both a freshly written file and an older one are checked; for example, an earlier
            // call for this epoch with different targets gives a length or byte mismatch and
            // throws, keeping the old file.
            byte[] observed = System.IO.File.ReadAllBytes(path);
            if (observed.Length != bytes.Length)
            {
                throw new System.IO.IOException("Conflicting reset evidence retained.");
            }

            for (int index = 0; index < observed.Length; index++)
            {
                if (observed[index] != bytes[index])
                {
                    throw new System.IO.IOException("Conflicting reset evidence retained.");
                }
            }
        }
    }
}
