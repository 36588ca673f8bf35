/*
 * Holds packets in a separate queue per sender and hands them out round-robin, so one busy sender
 * cannot starve the others. _ready lists each sender that has queued packets exactly once, in turn
 * order. Dequeue takes one packet from the front sender, then puts that sender at the back if it
 * has more. There are limits on the total and on each sender. Ordinary packets stop short of these
 * limits by the reserves, which keeps room for control packets and re-enqueued items.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core;

public sealed class FairPeerInbox<T> : IEnumerable<(long Sender, T Packet)>
{
    private readonly Func<T, bool> _control;
    private readonly int _capacity, _perPeer, _reserve, _peerReserve;
    private readonly Dictionary<long, Queue<T>> _peers = [];
    private readonly Queue<long> _ready = [];
    public int Count { get; private set; }

    public FairPeerInbox(Func<T, bool> control, int capacity = 256, int perPeer = 128,
        int reserve = 32, int peerReserve = 16)
    {
        // Reserves must be smaller than their limits, so ordinary packets always have at least one
        // slot overall and per sender.
        if (capacity <= 0 || perPeer <= 0 || perPeer > capacity || reserve < 0 || reserve >= capacity ||
            peerReserve < 0 || peerReserve >= perPeer) throw new ArgumentOutOfRangeException(nameof(capacity));
        _control = control ?? throw new ArgumentNullException(nameof(control));
        _capacity = capacity;
        _perPeer = perPeer;
        _reserve = reserve;
        _peerReserve = peerReserve;
    }

    public bool TryEnqueue(long sender, T packet) => Add(sender, packet, false);

    private bool Add(long sender, T packet, bool retained)
    {
        bool critical = retained || _control(packet);
        _peers.TryGetValue(sender, out var peer);
        // With the defaults, an ordinary packet is refused once 224 packets are held in total or
        // 112 from its sender; control packets go up to 256 and 128.
        int limit = critical ? _capacity : _capacity - _reserve;
        int peerLimit = critical ? _perPeer : _perPeer - _peerReserve;
        if (Count >= limit || (peer?.Count ?? 0) >= peerLimit) return false;
        if (peer == null)
        {
            peer = new Queue<T>();
            _peers.Add(sender, peer);
            // A sender joins _ready only when its queue is created, which keeps it listed once.
            _ready.Enqueue(sender);
        }
        peer.Enqueue(packet);
        Count++;
        return true;
    }

    /// <summary>
    /// Checks only the full limits, not the reserves, so an ordinary packet can still be refused
    /// after this returns true.
    /// </summary>
    public bool CanAccept(long sender) => Count < _capacity &&
        (!_peers.TryGetValue(sender, out var peer) || peer.Count < _perPeer);

    /// <summary>
    /// The item counts as critical and uses the full limits; Add's result is discarded, so a
    /// refusal is not reported.
    /// </summary>
    public void Enqueue((long Sender, T Packet) item) => Add(item.Sender, item.Packet, true);

    public (long Sender, T Packet) Dequeue()
    {
        if (Count == 0) throw new InvalidOperationException("The inbox is empty.");
        long sender = _ready.Dequeue();
        var peer = _peers[sender];
        T packet = peer.Dequeue();
        Count--;
        // An emptied queue is removed, so the sender's next packet registers it again at the back
        // of _ready.
        if (peer.Count != 0) _ready.Enqueue(sender);
        else _peers.Remove(sender);
        return (sender, packet);
    }

    public void Clear() { _peers.Clear(); _ready.Clear(); Count = 0; }

    public IEnumerator<(long Sender, T Packet)> GetEnumerator()
    {
        // Yields packets grouped by sender in _ready order, which differs from the interleaved
        // order Dequeue produces.
        foreach (long sender in _ready)
            foreach (T packet in _peers[sender])
                yield return (sender, packet);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
