/*
 * Derives recovery tokens from the world, journal position and archive digest, then decides which
 * token a save records and whether a loaded state lets recovery be skipped.
 */
using System;

namespace Beyond.Core
{
    public static class RiftRecoveryCheckpoint
    {
        public const string Revision = "beyond-rift-recovery-clean-snapshot-v1";

        public static string CreateToken(
            long world,
            long journalSequence,
            long archiveCount,
            string archiveDigest)
        {
            if (journalSequence < 0) { throw new ArgumentOutOfRangeException(nameof(journalSequence)); }
            if (archiveCount < 0) { throw new ArgumentOutOfRangeException(nameof(archiveCount)); }
            if (!RiftDigest.Valid(archiveDigest)) { throw new ArgumentException("A canonical recovery-history digest is required.", nameof(archiveDigest)); }
            // The revision string is part of the digest, so a different revision never reproduces
            // an earlier token.
            return RiftDigest.Compute(writer =>
            {
                writer.Write(Revision);
                writer.Write(world);
                writer.Write(journalSequence);
                writer.Write(archiveCount);
                writer.Write(archiveDigest);
            });
        }

        /// <summary>
        /// The proof written with a save: a valid loaded proof is carried forward unchanged while it
        /// is retained (no run has started since it was loaded); otherwise the current token.
        /// </summary>
        public static string CreateProof(string currentToken, string loadedToken, bool retainLoaded)
        {
            if (!RiftDigest.Valid(currentToken)) { throw new ArgumentException("A canonical recovery token is required.", nameof(currentToken)); }
            return retainLoaded && RiftDigest.Valid(loadedToken) ? loadedToken : currentToken;
        }

        public static bool CanSkip(
            string loadedToken,
            string expectedToken,
            bool nativeLoadSucceeded,
            bool hasActiveWork,
            bool occupied)
        {
            // Skipping needs a successful native load, no active work and no occupancy, with two
            // valid tokens that match exactly, case included.
            return nativeLoadSucceeded && !hasActiveWork && !occupied
                && RiftDigest.Valid(loadedToken)
                && RiftDigest.Valid(expectedToken)
                && StringComparer.Ordinal.Equals(loadedToken, expectedToken);
        }
    }
}
