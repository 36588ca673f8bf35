/*
 * Installs a list of hooks all or nothing. If any install fails, each hook already passed to
 * install is removed in reverse order before the error propagates.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Plugin.Integration;

internal static class HookInstallation
{
    internal const int MaximumHooks = 64;

    internal static void Run<T>(IReadOnlyList<T> hooks,
        Action<T> install, Action<T> remove)
    {
        if (hooks == null) throw new ArgumentNullException(nameof(hooks));
        if (install == null) throw new ArgumentNullException(nameof(install));
        if (remove == null) throw new ArgumentNullException(nameof(remove));
        if (hooks.Count > MaximumHooks) throw new ArgumentOutOfRangeException(nameof(hooks));
        // Copying into an array fixes the set and order of hooks, so the rollback removes exactly
        // what was attempted even if the caller's list changes.
        var snapshot = new T[hooks.Count];
        for (var index = 0; index < snapshot.Length; index++) snapshot[index] = hooks[index];
        var installed = 0;
        try
        {
            while (installed < snapshot.Length) install(snapshot[installed++]);
        }
        catch (Exception installError)
        {
            List<Exception> cleanupErrors = null;
            for (var index = installed - 1; index >= 0; index--)
            {
                try { remove(snapshot[index]); }
                catch (Exception cleanupError)
                {
                    if (cleanupErrors == null)
                        cleanupErrors = new List<Exception> { installError };
                    cleanupErrors.Add(cleanupError);
                }
            }
            // The install error is rethrown unchanged unless a removal also failed. In that case
            // the install error comes first in an AggregateException, followed by each removal
            // error.
            if (cleanupErrors != null)
                throw new AggregateException(
                    "Hook installation failed and some exact callbacks could not be removed.",
                    cleanupErrors);
            throw;
        }
    }
}
