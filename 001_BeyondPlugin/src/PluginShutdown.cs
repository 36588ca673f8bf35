/*
 * Runs a plugin's shutdown once: it stops new work, then runs each named release in array order,
 * reporting each failure without propagating it.
 */
using System;

namespace Beyond.Plugin;

/// <summary>One-shot, ordered release sequence for a single BepInEx plugin instance.</summary>
internal sealed class PluginShutdown {
    private bool _started;
    internal bool Started => _started;

    internal void Run(
        Action stopWork,
        (string Name, Action Release)[] releases,
        Action<string, Exception> report)
    {
        // _started is set before any step runs, so a re-entrant or repeated call returns at once.
        if (_started) return;
        _started = true;
        Attempt("stop new work", stopWork, report);
        foreach (var release in releases) Attempt(release.Name, release.Release, report);
    }

    private static void Attempt(string name, Action action, Action<string, Exception> report) {
        // An exception thrown by the reporter is ignored, so the remaining releases still run.
        try { action(); } catch (Exception error) { try { report(name, error); } catch (Exception) { } }
    }
}
