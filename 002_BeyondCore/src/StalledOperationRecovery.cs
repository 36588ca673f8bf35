namespace Beyond.Core
{
    // Server-owned exclusive action time cannot distinguish legitimate PvE from
    // an unbounded hold. This pure gate tracks one isolated safe exclusive action
    // and resets on any participant or world action before that continuous window.
    public sealed class StalledOperationRecovery
    {
        public const double ObservationSeconds = 45d;
        private string _operation = "";
        private double _since, _last;

        public bool Observe(string operation, bool safe, double now)
        {
            if (!safe || string.IsNullOrEmpty(operation) || double.IsNaN(now) || double.IsInfinity(now))
            { Reset(); return false; }
            // A new operation or a backward clock restarts the window.
            if (_operation != operation || now < _last) { _operation = operation; _since = now; }
            _last = now;
            if (now - _since < ObservationSeconds) return false;
            // Fires once per 45-second window and then starts fresh.
            Reset();
            return true;
        }

        public void Reset() { _operation = ""; _since = _last = 0; }
    }
}
