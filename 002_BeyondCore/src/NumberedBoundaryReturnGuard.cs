namespace Beyond.Core;

/// <summary>
/// Accepts a boundary return only for a valid, matching visit of a living player
/// outside the area, and only once per increasing sequence number.
/// </summary>
public sealed class NumberedBoundaryReturnGuard
{
    private NumberedBoundaryVisit _visit;
    private long _sequence;

    public bool TryAccept(NumberedBoundaryVisit current, NumberedBoundaryVisit ordered,
        long sequence, bool alive, bool inside)
    {
        // Both visits must be valid and identical, the sequence positive, and the player alive and
        // outside.
        if (!current.Valid || !ordered.Valid || !current.Equals(ordered) ||
            sequence <= 0 || !alive || inside) return false;
        // Within one visit a sequence must rise past the last accepted one; a new visit accepts
        // any positive sequence.
        if (_visit.Equals(current) && sequence <= _sequence) return false;
        _visit = current;
        _sequence = sequence;
        return true;
    }
}
