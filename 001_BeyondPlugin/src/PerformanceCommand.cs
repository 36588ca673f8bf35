/*
 * Console command that passes start, stop, status or mark to the performance capture in any letter
 * case, with no argument meaning status, and returns its message. More than one argument or an
 * unknown action returns the help text.
 */
using Beyond.Plugin.Integration;
using Jotunn.Entities;
using System;

namespace Beyond.Plugin;

/// <summary>Console entry point for explicit local performance captures.</summary>
internal sealed class PerformanceCommand(Action<string> writeLog) : ConsoleCommand {
    public override string Name => "beyond_perf";
    public override string Help => "beyond_perf start|status|stop|mark: local opt-in 120-second performance capture; no save, inventory or world changes.";
    /// <summary>
    /// Without a terminal the result goes only to the log; with one it is logged and also printed.
    /// </summary>
    public override void Run(string[] args) => writeLog(Execute(args));
    public override void Run(string[] args, Terminal terminal) { var line = Execute(args); writeLog(line); terminal.AddString(line); }
    private string Execute(string[] args) {
        if (args.Length > 1) return Help;
        var action = args.Length == 0 ? "status" : args[0];
        if (string.Equals(action, "start", StringComparison.OrdinalIgnoreCase)) return BeyondPerformance.Start();
        if (string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase)) return BeyondPerformance.Stop();
        if (string.Equals(action, "status", StringComparison.OrdinalIgnoreCase)) return BeyondPerformance.Status();
        if (string.Equals(action, "mark", StringComparison.OrdinalIgnoreCase)) return BeyondPerformance.Mark();
        return Help;
    }
}
