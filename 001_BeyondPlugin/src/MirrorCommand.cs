/*
 * Console command that starts, reports or clears a mirror encounter. "status", or no argument,
 * prints the status without any host check. Start and clear need the local host with a player, and
 * start also needs the copied-save profile and a position outside active Beyond instances.
 */
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using Jotunn.Entities;
using System;
using Beyond.Core;

namespace Beyond.Plugin;

internal sealed class MirrorCommand : ConsoleCommand {
    public override string Name => "beyond_mirror";
    public override string Help => "start | status | clear. One reflection per nearby living player; copied Local development saves only. Aggregate combat bonuses, not a complete passive clone. No item or progression rewards.";
    public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }
    public override void Run(string[] args, Terminal terminal) {
        if (args.Length == 0 || args.Length == 1 && args[0] == "status") { terminal.AddString(MirrorEncounter.Status + " " + Help); return; }
        if (!MirrorEncounter.Host || Player.m_localPlayer == null) { terminal.AddString("Use the local host in the copied development world."); return; }
        if (args.Length != 1 || args[0] is not ("start" or "clear")) { terminal.AddString(Help); return; }
        if (args[0] == "clear") { MirrorEncounter.Clear("Mirror encounter cleared."); terminal.AddString(MirrorEncounter.Status); return; }
        // Because of the null-conditional chain, a missing plugin or runtime does not block start;
        // only a confirmed Beyond position does.
        if (!TestSaveDirectory.Active || BeyondPlugin.Instance?.Runtime?.IsBeyondPosition(Player.m_localPlayer.transform.position) == true) { terminal.AddString("Use the dedicated copied-save development profile on open outdoor ground, outside active Beyond instances."); return; }
        // Errors from Begin are shown by their base message instead of propagating.
        try { MirrorEncounter.Begin(Player.m_localPlayer); terminal.AddString(MirrorEncounter.Status); } catch (Exception e) { terminal.AddString(e.GetBaseException().Message); }
    }
}
