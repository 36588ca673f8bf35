/*
 * Holds a single-holder lease identified by an owner id, where 0 means none, together with a
 * random token and an expiry time. Every call that takes a time first runs Advance, which rejects
 * time going backwards and clears an expired lease. TryAcquire grants or extends the lease,
 * IsOwner and Renew check the owner and token, and Release clears it. Release takes no time, so it
 * can free a lease that has expired but not yet been cleared.
 */
using System;

namespace Beyond.Core
{
    // Owns only the free-building stone. Scene UI input, request naming, and camera
    // presentation stay outside; callers provide the current host-time observation.
    public sealed class StoneLease
    {
        private readonly double _leaseSeconds;
        private double _lastObservedTime;

        public StoneLease(double leaseSeconds = 15)
        {
            // The lease length must lie in (0, 120] seconds.
            if (double.IsNaN(leaseSeconds) || double.IsInfinity(leaseSeconds) || leaseSeconds <= 0 || leaseSeconds > 120)
                throw new ArgumentOutOfRangeException(nameof(leaseSeconds));
            _leaseSeconds = leaseSeconds;
        }

        public long Owner { get; private set; }
        public string Token { get; private set; } = string.Empty;
        public double ExpiresAt { get; private set; }

        public void Advance(double now)
        {
            // Time must not fall below the last observation, which starts at 0, so the first
            // negative time throws. Infinity after adding the lease length is also refused.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < _lastObservedTime || double.IsInfinity(now + _leaseSeconds))
                throw new ArgumentOutOfRangeException(nameof(now), "Use nonnegative monotonic host time.");
            _lastObservedTime = now;
            // A host pause cannot hand a stale client a hidden mutation window.
            if (Owner != 0 && now >= ExpiresAt) Clear();
        }

        public bool TryAcquire(long owner, double now, out string token)
        {
            Advance(now); token = string.Empty;
            // Owner 0 can never acquire. A different owner is refused until the current lease
            // expires.
            if (owner == 0 || (Owner != 0 && Owner != owner)) return false;
            // A token is minted only on a fresh grant. For example, acquiring at 10 expires at 25,
            // and reacquiring at 20 extends to 35 with the same token.
            if (Owner == 0) { Owner = owner; Token = Guid.NewGuid().ToString("N"); }
            // Re-grant time advances; a duplicate request does not kill the client's token.
            ExpiresAt = now + _leaseSeconds;
            token = Token; return true;
        }

        public bool IsOwner(long owner, string token, double now)
        {
            Advance(now);
            return Matches(owner, token);
        }

        public bool Renew(long owner, string token, double now)
        {
            // Renewal after expiry fails because IsOwner's Advance has already cleared the lease.
            if (!IsOwner(owner, token, now)) return false;
            ExpiresAt = now + _leaseSeconds;
            return true;
        }

        public bool Release(long owner, string token)
        {
            if (!Matches(owner, token)) return false;
            Clear();
            return true;
        }

        private bool Matches(long owner, string token)
            => owner != 0 && Owner == owner && string.Equals(Token, token, StringComparison.Ordinal);

        private void Clear()
        {
            Owner = 0; Token = string.Empty; ExpiresAt = 0;
        }
    }
}
