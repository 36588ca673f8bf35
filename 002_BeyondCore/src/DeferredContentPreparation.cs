/*
 * Prepares queued names at most one per Tick and puts any that fail back at the end of the queue.
 * Once a round has handled as many names as were queued when it began, the next round waits one
 * second.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    public sealed class DeferredContentPreparation
    {
        readonly Queue<string> _pending;
        int _roundRemaining;
        double _nextRound;

        public int Pending => _pending.Count;

        public DeferredContentPreparation(IEnumerable<string> names)
        {
            _pending = new Queue<string>(names);
            _roundRemaining = _pending.Count;
        }

        public void Tick(double now, Func<string, bool> prepare)
        {
            if (_pending.Count == 0 || double.IsNaN(now) || double.IsInfinity(now) ||
                now < _nextRound) return;
            var name = _pending.Dequeue();
            var complete = false;
            // If prepare throws, the name is still requeued and counted, and the exception then
            // propagates.
            try { complete = prepare(name); }
            finally
            {
                if (!complete) _pending.Enqueue(name);
                if (--_roundRemaining == 0)
                {
                    _roundRemaining = _pending.Count;
                    _nextRound = now + 1;
                }
            }
        }
    }
}
