namespace Beyond.Core;

using System;

// Only one clocked wait is authoritative at a time. Changing segment or
// final-pass state, or a clock that runs backwards, starts a fresh minute.
public sealed class QuestNavigationProgress
{
    public const double MaximumWaitSeconds = 60;
    int _segment = -1;
    bool _finalPass;
    double _started, _last;
    /// <summary>
    /// Reports zero whenever no segment is being timed, including right after Advanced.
    /// </summary>
    public double WaitedSeconds => _segment >= 0 ? _last - _started : 0;

    public bool Wait(int segment, bool finalPass, double nativeTime)
    {
        if (segment < 1 || !double.IsFinite(nativeTime) || nativeTime < 0)
            throw new ArgumentOutOfRangeException(nameof(nativeTime), "A valid native navigation segment and clock are required.");
        // A backwards clock restarts timing instead of producing a negative wait.
        if (_segment != segment || _finalPass != finalPass || nativeTime < _last)
        {
            _segment = segment; _finalPass = finalPass; _started = nativeTime;
        }
        _last = nativeTime;
        // True once the same segment and pass have been waited on for a full minute.
        return WaitedSeconds >= MaximumWaitSeconds;
    }

    /// <summary>
    /// Resetting _segment to -1 ensures the next Wait call starts a new minute for any segment.
    /// </summary>
    public void Advanced() { _segment = -1; _started = _last = 0; }
}
