using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>
    /// Order of Rift boss-clear rewards among a character's coin operations: a clear reward held
    /// back while its progress is pending does not block the operations behind it, and an earlier
    /// clear's point and tier progress goes ahead of a later clear reward that waits for it.
    /// </summary>
    public static class RiftClearCommerceOrder
    {
        /// <summary>
        /// As CommerceReconciliation.Select: the first done but unconfirmed operation wins at once,
        /// then the first waiting, then the first queued one that is not deferred; null if none.
        /// Superseded operations are ignored. Deferred queued operations stay queued.
        /// </summary>
        public static CommerceOperation Select(IReadOnlyList<CommerceOperation> operations, string character,
            Func<CommerceOperation, bool> deferred)
        {
            if (operations == null) throw new ArgumentNullException(nameof(operations));
            if (deferred == null) throw new ArgumentNullException(nameof(deferred));
            CommerceOperation waiting = null, queued = null;
            for (int i = 0, n = operations.Count; i < n; i++)
            {
                var o = operations[i];
                if (o == null || o.character != character || o.resetSuperseded) continue;
                if (o.state == "done" && !o.confirmed) return o;
                if (o.state == "waiting") { if (waiting == null) waiting = o; }
                else if (o.state == "queued" && queued == null && !deferred(o)) queued = o;
            }
            return waiting ?? queued;
        }

        /// <summary>
        /// True when the taken clear reward is the prerequisite of the waiting one: both are valid
        /// boss-clear grants of the same character, world, run and epoch, the taken one comes from an
        /// earlier checkpoint and still owes point or tier progress, and the waiting one has
        /// delivered none of its own yet.
        /// </summary>
        public static bool IsPrerequisite(CommerceOperation taken, RiftClearGrant takenGrant, bool takenPointDone,
            bool takenTierDone, CommerceOperation waiting, RiftClearGrant waitingGrant, bool waitingPointDone,
            bool waitingTierDone)
        {
            if (taken == null || takenGrant == null || waiting == null || waitingGrant == null) return false;
            if (!takenGrant.Matches(taken) || !waitingGrant.Matches(waiting) || taken.id == waiting.id) return false;
            if (takenGrant.character != waitingGrant.character || takenGrant.world != waitingGrant.world ||
                takenGrant.run != waitingGrant.run || takenGrant.epoch != waitingGrant.epoch ||
                takenGrant.checkpoint >= waitingGrant.checkpoint) return false;
            bool takenOwes = (takenGrant.point && !takenPointDone) || (takenGrant.tier && !takenTierDone);
            bool waitingStarted = (waitingGrant.point && waitingPointDone) || (waitingGrant.tier && waitingTierDone);
            return takenOwes && !waitingStarted;
        }
    }
}
