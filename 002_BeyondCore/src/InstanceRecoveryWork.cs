namespace Beyond.Core;

using System;
using System.Collections.Generic;

/// <summary>Tracks actor and effect cleanup independently, so a retry repeats only the part that has
/// not yet succeeded.</summary>
public sealed class InstanceRecoveryWork
{
    bool _actors, _effects;

    public bool Complete => _actors && _effects;

    public bool TryCleanup(Action actors, Action effects, Action<string, Exception> failed)
    {
        // Each part retries only until it has succeeded once; a failed part does not stop the
        // other.
        if (!_actors) _actors = Attempt("actors", actors, failed);
        if (!_effects) _effects = Attempt("effects", effects, failed);
        return Complete;
    }

    static bool Attempt(string name, Action action, Action<string, Exception> failed)
    {
        try { action(); return true; }
        catch (Exception error)
        {
            // Errors from the reporting callback are swallowed so reporting cannot abort cleanup.
            try { failed(name, error); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>Attempts every item in a recovery stage, reporting each failure, and returns whether
    /// all items succeeded.</summary>
    public static bool Continue<T>(IEnumerable<T> items, Action<T> action, Action<T, Exception> failed)
    {
        var clean = true;
        foreach (var item in items)
        {
            try { action(item); }
            catch (Exception error)
            {
                clean = false;
                // One item failing still lets the rest run.
                try { failed(item, error); } catch (Exception) { }
            }
        }
        return clean;
    }
}
