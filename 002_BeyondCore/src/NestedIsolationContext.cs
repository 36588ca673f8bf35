namespace Beyond.Core;

/// <summary>
/// Thread-local isolation flag that can be entered and later restored to its
/// previous value.
/// </summary>
public sealed class NestedIsolationContext
{
    private readonly System.Threading.ThreadLocal<bool> _current = new();
    public bool IsActive => _current.Value;

    /// <summary>
    /// Returns the prior value; callers must Restore it on the same thread, in reverse order of
    /// entry, for nesting to unwind.
    /// </summary>
    public State Enter(bool isolate)
    {
        var previous = new State(this, _current.Value);
        _current.Value = isolate;
        return previous;
    }

    public readonly struct State
    {
        /// <summary>
        /// Null only for a default State, whose Restore does nothing.
        /// </summary>
        private readonly NestedIsolationContext? _owner;
        private readonly bool _previous;
        internal State(NestedIsolationContext owner, bool previous)
        {
            _owner = owner;
            _previous = previous;
        }

        // Restores must not rely on an async/finally copy crossing a thread:
        // ThreadLocal values belong to the thread that created the scope.
        public void Restore()
        {
            if (_owner is not null) _owner._current.Value = _previous;
        }
    }
}
