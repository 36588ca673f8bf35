/*
 * Tracks whether a footprint has been scanned and confirmed clean since it was last used, so that
 * Available can gate reuse on it.
 */
namespace Beyond.Core
{
    public sealed class FootprintRecoveryProgress
    {
        bool _scanned;
        public bool Clean { get; private set; }
        public bool RescanRequired { get; private set; }
        /// <summary>
        /// Leaves RescanRequired unchanged, so a rescan requested by Occupied still blocks
        /// completion.
        /// </summary>
        public void MarkUsed()
        {
            Clean = false;
            _scanned = false;
        }

        public void Occupied()
        {
            Clean = false;
            RescanRequired = true;
        }

        public void Scanned()
        {
            Clean = false;
            RescanRequired = false;
            _scanned = true;
        }
        /// <summary>
        /// Succeeds only after Scanned, with no later use or occupancy and no records still
        /// pending.
        /// </summary>
        public bool TryComplete(bool recordsPending)
        {
            if (!_scanned || recordsPending || RescanRequired)
                return false;
            Clean = true;
            return true;
        }
        public bool Available(bool discoveryComplete, bool occupied, bool returning, bool nativeRemovalPending) =>
            discoveryComplete && Clean && !occupied && !returning && !nativeRemovalPending;
    }
}
