namespace Beyond.Core
{
    // A conservative opt-in companion-only back-up: it never evaluates HP or
    // tactics, only reports an explicit intentional stay after its clocked quiet
    // window.
    public sealed class StrandedGuardTimeout
    {
        public const double Seconds = 30;
        private double? _since;
        private double _lastObserved;
        private float _health;

        public bool Observe(double now, float health, bool eligible)
        {
            // Death, ineligibility or a bad clock clears the wait.
            if (!eligible || double.IsNaN(now) || double.IsInfinity(now) || now < 0 ||
                float.IsNaN(health) || float.IsInfinity(health) || health <= 0)
            {
                _since = null;
                return false;
            }
            // Initial attachment counts only until first observation. Health
            // changes and clock discontinuities restart the intentional wait.
            if (_since == null || now < _lastObserved || health != _health) _since = now;
            _health = health;
            _lastObserved = now;
            // Fires on every observation once 30 seconds have passed unchanged.
            return now - _since.Value >= Seconds;
        }
    }
}
