using System;

namespace Beyond.Core
{
    /// <summary>Identity evidence required before recovery may remove dynamic Beyond content.</summary>
    public static class RunCleanupEvidence
    {
        /// <summary>
        /// Only a well-formed 32-hex-digit run id that equals the actual run exactly, on recognised
        /// content, allows removal.
        /// </summary>
        public static bool Matches(string expectedRun, string actualRun,
            bool recognizedManagedContent)
        {
            return recognizedManagedContent && Guid.TryParseExact(expectedRun, "N", out _) &&
                string.Equals(expectedRun, actualRun, StringComparison.Ordinal);
        }
    }
}
