/*
 * Tracks a bounded search over candidate ordinals 0..count−1 for a supply placement.
 * TryNextCandidate hands them out in up to three passes, waiting one second between passes and
 * stopping 30 seconds after the first valid call or as soon as count changes. BeginPublication
 * then closes probing, and CompletePublication marks the result published. Exhaustion or Fail ends
 * the search, after which TryReportFailure returns true exactly once.
 */
using System;
using System.Security.Cryptography;
using Beyond.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed class RiftSupplyPlacementProgress
{
    internal const int MaximumPasses = 3;
    internal const int MaximumCandidates = 8192;
    internal const double RetrySeconds = 1;
    internal const double MaximumSeconds = 30;

    internal int ProbeCount { get; private set; }
    internal int CompletedPasses { get; private set; }
    internal bool Exhausted { get; private set; }
    internal bool Failed { get; private set; }
    internal bool PublicationStarted { get; private set; }
    internal bool Published { get; private set; }
    private int _candidate;
    private int _count;
    private double _startedAt;
    private double _nextPassAt;
    private bool _started;
    private bool _reported;

    internal bool TryNextCandidate(int count, double now, out int candidate)
    {
        candidate = -1;
        if (Exhausted || Failed || PublicationStarted) return false;
        // Invalid counts or clock values end the search at once instead of throwing.
        if (count <= 0 || count > MaximumCandidates ||
            now < 0 || double.IsNaN(now) || double.IsInfinity(now))
        {
            Exhausted = true;
            return false;
        }
        if (!_started)
        {
            _started = true;
            _startedAt = now;
            _count = count;
        }
        // A live count change means the tile geometry proof is stale. Stop
        // rather than continuing to generate an unreviewed ordinal sequence.
        if (count != _count || now < _startedAt || now - _startedAt >= MaximumSeconds)
        {
            Exhausted = true;
            return false;
        }

        // With count 4, calls return 0, 1, 2, 3; the fifth finds _candidate == 4, ends pass 1 and
        // waits a second; the third wrap exhausts, allowing at most 12 probes.
        if (_candidate == _count)
        {
            CompletedPasses++;
            // Every ordinal was rejected. Allow bounded repetition only
            // after its dedicated interval.
            if (CompletedPasses >= MaximumPasses)
            {
                Exhausted = true;
                return false;
            }
            _candidate = 0;
            _nextPassAt = now + RetrySeconds;
        }
        // _nextPassAt starts at 0 and now is non-negative, so the first pass never waits.
        if (now < _nextPassAt) return false;
        candidate = _candidate++;
        ProbeCount++;
        return true;
    }

    internal bool BeginPublication()
    {
        // Publication needs at least one handed-out candidate.
        if (Exhausted || Failed || PublicationStarted || ProbeCount == 0) return false;
        // From here no further candidate probing may run.
        PublicationStarted = true;
        return true;
    }

    internal void CompletePublication()
    {
        if (!PublicationStarted || Failed) throw new InvalidOperationException("Rift supply publication was not active.");
        Published = true;
    }

    internal void Fail() => Failed = true;
    internal bool TryReportFailure()
    {
        if (_reported || (!Exhausted && !Failed)) return false;
        _reported = true;
        return true;
    }
}
