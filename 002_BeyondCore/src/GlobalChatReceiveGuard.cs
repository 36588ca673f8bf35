/*
 * Per-sender token-bucket limiter for incoming chat. Each sender holds up to six tokens, refilled
 * at three per second. Running dry, or three invalid messages within ten seconds, blocks the
 * sender for ten seconds. State is kept for at most 250 senders; Retain drops those no longer
 * present and Clear resets everything. Times are caller-supplied seconds and must be finite and
 * non-negative.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;

public sealed class GlobalChatReceiveGuard
{
    public const int SenderLimit = 250, BurstLimit = 6, InvalidLimit = 3;
    public const double TokensPerSecond = 3, BackoffSeconds = 10,
        InvalidWindowSeconds = 10;

    readonly Dictionary<ulong, SenderState> _senders = new(SenderLimit);
    /// <summary>
    /// Reused buffer for keys to remove, since the dictionary cannot be modified while its keys are
    /// being enumerated.
    /// </summary>
    readonly List<ulong> _removed = new(SenderLimit);
    public int SenderCount => _senders.Count;

    public bool CanReceive(ulong sender, double now)
    {
        if (sender == 0 || !ValidTime(now)) return false;
        if (!_senders.TryGetValue(sender, out var state))
        {
            // When the table is full, unknown senders are refused rather than evicting existing
            // state.
            if (_senders.Count >= SenderLimit) return false;
            state = new SenderState(now);
            _senders.Add(sender, state);
        }
        // A clock that moves backwards, or a block still in force, refuses the message without
        // changing state.
        if (now < state.RefilledAt || now < state.BlockedUntil) return false;
        // The first message after a block expires starts with a full bucket and no strikes.
        if (state.BlockedUntil > 0)
        {
            state.BlockedUntil = 0;
            state.Tokens = BurstLimit;
            state.InvalidCount = 0;
            state.RefilledAt = now;
        }
        // Refill is proportional to elapsed time and capped at six. For example, 0.5 tokens plus 3
        // × 0.1 s gives 0.8, which is below 1 and triggers a backoff.
        state.Tokens = Math.Min(BurstLimit, state.Tokens + ((now - state.RefilledAt) * TokensPerSecond));
        state.RefilledAt = now;
        if (state.Tokens < 1)
        {
            Backoff(state, now);
            return false;
        }
        state.Tokens--;
        return true;
    }

    /// <summary>Counts a malformed message from a known sender; enough strikes within the window
    /// block the sender for a while.</summary>
    public void Invalid(ulong sender, double now)
    {
        // Unknown senders are ignored, so invalid reports never create entries.
        if (!ValidTime(now) || !_senders.TryGetValue(sender, out var state) ||
            now < state.RefilledAt || now < state.BlockedUntil) return;
        // The strike window opens at the first strike and restarts once ten seconds have passed.
        // Strikes at 0, 5 and 9 s block the sender; strikes at 0, 5 and 11 s do not.
        if (state.InvalidCount == 0 || now - state.InvalidWindowAt >= InvalidWindowSeconds)
        {
            state.InvalidWindowAt = now;
            state.InvalidCount = 0;
        }
        if (++state.InvalidCount >= InvalidLimit) Backoff(state, now);
    }

    /// <summary>Drops state for senders that are no longer members.</summary>
    public void Retain(ISet<ulong> members)
    {
        if (members is null) throw new ArgumentNullException(nameof(members));
        _removed.Clear();
        foreach (var sender in _senders.Keys) if (!members.Contains(sender)) _removed.Add(sender);
        foreach (var sender in _removed) _senders.Remove(sender);
        _removed.Clear();
    }
    public void Clear()
    {
        _senders.Clear();
        _removed.Clear();
    }

    static bool ValidTime(double now) => now >= 0 && !double.IsNaN(now) && !double.IsInfinity(now);
    static void Backoff(SenderState state, double now)
    {
        state.BlockedUntil = now + BackoffSeconds;
        state.RefilledAt = now;
        state.Tokens = 0;
        state.InvalidCount = 0;
    }

    sealed class SenderState(double now)
    {
        public double Tokens = BurstLimit, RefilledAt = now, BlockedUntil, InvalidWindowAt;
        public int InvalidCount;
    }
}
