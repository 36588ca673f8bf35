namespace Beyond.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Per-sender receive budget charged before a peer message is parsed: each sender has a message
/// bucket and a byte bucket that refill over time, so a flood from one peer is dropped cheaply
/// while others keep their share. Works beside FairPeerInbox, which bounds what is queued.
/// </summary>
public sealed class PeerMessageAdmission
{
    public const int SenderLimit = 64, MessageBurst = 120, ByteBurst = 512 * 1024;
    public const double MessagesPerSecond = 60, BytesPerSecond = 256 * 1024;

    readonly Dictionary<long, SenderState> _senders = new();

    public int SenderCount => _senders.Count;

    /// <summary>
    /// Charges one message of size bytes to the sender; false (nothing charged) when either bucket
    /// cannot pay, when the size exceeds the byte burst, or when the time is not finite.
    /// </summary>
    public bool Allow(long sender, double now, int size)
    {
        if (size < 0 || size > ByteBurst || double.IsNaN(now) || double.IsInfinity(now)) return false;
        if (!_senders.TryGetValue(sender, out var state))
        {
            // New senders past the limit are refused without being tracked until Clear.
            if (_senders.Count >= SenderLimit) return false;
            state = new SenderState(now);
            _senders.Add(sender, state);
        }
        // Time going backwards refills nothing; it never drains either bucket.
        if (now > state.RefilledAt)
        {
            double elapsed = now - state.RefilledAt;
            state.Messages = Math.Min(MessageBurst, state.Messages + elapsed * MessagesPerSecond);
            state.Bytes = Math.Min(ByteBurst, state.Bytes + elapsed * BytesPerSecond);
            state.RefilledAt = now;
        }
        if (state.Messages < 1 || state.Bytes < size) return false;
        state.Messages--;
        state.Bytes -= size;
        return true;
    }

    /// <summary>Forgets every sender, for example when the session ends.</summary>
    public void Clear() => _senders.Clear();

    sealed class SenderState(double now)
    {
        public double Messages = MessageBurst, Bytes = ByteBurst, RefilledAt = now;
    }
}
