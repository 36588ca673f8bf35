/*
 * Console command that prints a reward status report to the terminal and writes the same text to
 * the world log, without taking arguments. The one-argument Run forwards to the terminal overload
 * only when a console exists, and a read failure is reported through both outputs instead of
 * propagating.
 */
using System;
using Jotunn.Entities;

namespace Beyond.Plugin;

internal sealed class RewardStatusCommand : ConsoleCommand
{
    public override string Name => "beyond_rewards";
    public override string Help => "Write current bank, Rift reward and native receipt diagnostics to the log without changing saves.";

    public override void Run(string[] args)
    {
        if (Console.instance != null)
        {
            Run(args, Console.instance);
        }
    }

    public override void Run(string[] args, Terminal terminal)
    {
        if (args.Length != 0) { terminal.AddString(Help); return; }
        try
        {
            // Falls back to a fixed message when the plugin instance or its runtime is null.
            string result = BeyondPlugin.Instance?.Runtime?.RewardStatus ?? "Beyond reward authority is unavailable.";
            terminal.AddString(result);
            BeyondPlugin.Instance?.LoggerForWorld(result);
        }
        catch (Exception exception)
        {
            string result = "Beyond reward diagnostics retained original evidence after read failure: " + exception.GetBaseException().Message;
            terminal.AddString(result);
            BeyondPlugin.Instance?.LoggerForWorld(result);
        }
    }
}
