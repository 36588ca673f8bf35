/*
 * Runs a PluginShutdown while guarding against reentry: a nested call during a run returns at
 * once, and the flag clears even when shutdown throws.
 */
using System;

namespace Beyond.Plugin;

internal sealed class RuntimeReset
{
    internal bool Running { get; private set; }
    internal void Run(Action detach, (string Name, Action Release)[] releases, Action<string, Exception> report)
    {
        if (Running) return;
        Running = true;
        try
        {
            new PluginShutdown().Run(detach, releases, report);
        }
        finally
        {
            Running = false;
        }
    }
}
