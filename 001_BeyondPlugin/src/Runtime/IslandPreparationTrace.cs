/*
 * Holds the latest island-preparation stage and reason and writes a status line through the
 * supplied callback, throttled by the supplied clock.
 */
using System;

namespace Beyond.Plugin.Runtime
{
    /// <summary>Small read-only evidence details for unusual host preparation.</summary>
    internal sealed class IslandPreparationTrace
    {
        internal string Stage { get; private set; } = "not started";
        internal string Reason { get; private set; } = "The host has not reached island preparation yet.";
        internal string Status => "Beyond island preparation: " + Stage + "; " + Reason;
        private readonly Action<string> _write;
        private readonly Func<double> _now;
        private double _nextLogAt = double.NegativeInfinity;
        private bool _pending;

        internal IslandPreparationTrace(Action<string> write, Func<double> now) { _write = write; _now = now; }

        /// <summary>Update cheaply every frame while reporting only transitions.</summary>
        internal void Record(string stage, string reason, bool log = true)
        {
            bool changed = Stage != stage || Reason != reason;
            Stage = stage;
            Reason = reason;
            // Passing log as false updates the values silently and cancels any pending write.
            if (!log) { _pending = false; return; }
            // A change marks a write as pending, and the pending mark outlives throttling. After a
            // write at time 0, a change at time 2 is written by the first call at or after time 5,
            // showing whatever stage is current then.
            if (changed) _pending = true;
            if (!_pending) return;
            try
            {
                double time = _now();
                if (double.IsNaN(time) || double.IsInfinity(time) || time < _nextLogAt) return;
                _nextLogAt = time + 5;
                _pending = false;
                _write(Status);
            }
            catch { }
        }
    }
}
