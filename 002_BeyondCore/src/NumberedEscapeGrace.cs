/*
 * Remembers one visit identity at a time and the time it was first seen outside without a break.
 * It reports true once that outside stretch reaches Seconds. Callers pass every observation with
 * the current time.
 */
namespace Beyond.Core;

/// <summary>
/// Tolerates ordinary movement past the edge/high-ground limit. Staying outside
/// for the grace period returns automatically; coming back inside resets it.
/// </summary>
public sealed class NumberedEscapeGrace
{
    public const double Seconds = 3.0;

    private string _run = "";
    private string _support = "";
    private int _slot = -1, _floor = -1;
    private int _membership;
    private double _outsideSince = -1, _lastObserved = -1;

    public bool ShouldReturn(
        string run, string support, int slot, int floor,
        int membership, bool inside, double now)
    {
        // Any invalid argument clears all tracking, so the next valid call starts fresh.
        if (string.IsNullOrEmpty(run) || string.IsNullOrEmpty(support) ||
            slot is < 0 or >= 4 || floor is < 1 or > 20 ||
            membership is not 2 and not 5 ||
            double.IsNaN(now) || double.IsInfinity(now) || now < 0)
        { Reset(); return false; }
        // A different visit, or a time earlier than the last one observed, restarts tracking
        // instead of carrying over earlier outside time.
        if (_run != run || _support != support || _slot != slot ||
            _floor != floor || _membership != membership || now < _lastObserved)
        {
            Reset();
            _run = run;
            _support = support;
            _slot = slot;
            _floor = floor;
            _membership = membership;
        }
        _lastObserved = now;
        if (inside) { _outsideSince = -1; return false; }
        // The first outside observation starts the timer. For example, outside at 10.0 and still
        // outside at 13.0 returns true; at 12.9 it returns false.
        if (_outsideSince < 0) _outsideSince = now;
        return now - _outsideSince >= Seconds;
    }

    public void Reset()
    {
        _run = ""; _support = "";
        _slot = _floor = -1; _membership = 0;
        _outsideSince = _lastObserved = -1;
    }
}
