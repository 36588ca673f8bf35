/*
 * Creates a value and runs its initializer. If the initializer fails, it tries to release the
 * value, ignores any release error, and rethrows the original exception.
 */
using System;

namespace Beyond.Plugin;

internal static class RuntimeConstruction
{
    internal static T Build<T>(Func<T> create, Action<T> initialize, Action<T> release)
    {
        T value = create();
        try
        {
            initialize(value);
            return value;
        }
        catch
        {
            try { release(value); }
            catch (Exception) { }
            throw;
        }
    }
}
