using System;

namespace Beyond.Core {
    /// <summary>Timing and eligibility rules for delivering clear rewards.</summary>
    public static class RiftClearDeliveryRules {
        public const double QuietSeconds=0.75;

        /// <summary>
        /// Both times must be finite and non-negative, and NaN fails the comparisons.
        /// </summary>
        public static bool Ready(double now,double notBefore){ return now>=0&&notBefore>=0&&!double.IsInfinity(now)&&!double.IsInfinity(notBefore)&&now>=notBefore; }

        /// <summary>Only schema 3 or 4 with a checkpoint point, a survivor, a bounded non-empty Coin payload
        /// and a valid epoch qualifies.</summary>
        public static bool BundleEligible(int schema,bool checkpointPoint,bool survivor,int coins,string epoch) {
            bool verified=schema==3||schema==4;
            // The coins must lie between 1 and 1000000. The epoch must be a GUID with no hyphens.
            return verified&&checkpointPoint&&survivor&&coins>0&&coins<=1000000&&Guid.TryParseExact(epoch,"N",out _);
        }

        /// <summary>As above, and the share's epoch must also be the character's current epoch, so
        /// a share from before a character reset never bundles.</summary>
        public static bool BundleEligible(int schema,bool checkpointPoint,bool survivor,int coins,string epoch,string currentEpoch) {
            return BundleEligible(schema,checkpointPoint,survivor,coins,epoch)&&string.Equals(epoch,currentEpoch,StringComparison.Ordinal);
        }
    }
}
