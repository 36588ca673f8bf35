/*
 * Cheat command that drops the requested number of cheat-marked Runes of Mirroring in front of the
 * local host. After parsing the amount it checks cheats, the server role and a living,
 * non-teleporting player. It builds one marked template and drops it in stack-sized portions,
 * verifying each drop before counting it, and on failure reports how many were confirmed.
 */
using Beyond.Plugin.Integration;
using Jotunn.Entities;
using System;
using Beyond.Core;

namespace Beyond.Plugin;

internal sealed class MirroringCommand : ConsoleCommand {
    internal const string Usage = "spawn Beyond_RuneOfMirroring [amount] or beyond_mirroring [amount]. Amount: 1..100 (default 1); no other arguments. Local host with devcommands and confirmed cheats; use copied test saves.";
    public override string Name => "beyond_mirroring";
    public override string Help => "Spawn cheat-marked Runes of Mirroring at your feet. " + Usage;
    public override bool IsCheat => true;
    public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }
    public override void Run(string[] args, Terminal terminal) {
        // Invalid amounts print the help before any game-state checks.
        if (!MirrorSpawnRules.TryAmount(args, 0, out var amount)) { terminal.AddString(Help); return; }
        var player = Player.m_localPlayer;
        if (!terminal.IsCheatsEnabled() || !Achievements.IsCheatedAtAll()
            || ZNet.instance?.IsServer() != true || player == null || player.IsDead() || player.IsTeleporting())
        { terminal.AddString("Use devcommands as the local host with a living character in your copied test world."); return; }
        var spawned = 0;
        try {
            MirrorRune.Register(); MirrorRune.RequireReady();
            // The cheat mark and world level set on the template apply to every drop made from it.
            var template = MirrorRune.Create(); template.m_cheated = true; template.m_worldLevel = (byte)Game.m_worldLevel;
            // Math.Max keeps the portion at 1 or more, so a zero stack size cannot make the loop
            // spin forever.
            var maxStack = Math.Max(1, template.m_shared.m_maxStackSize);
            while (spawned < amount) {
                // Example: amount 30 with a max stack of 20 gives a drop of 20, then one of 10.
                var portion = Math.Min(amount - spawned, maxStack);
                var drop = ItemDrop.DropItem(template, portion, player.transform.position + player.transform.forward * 1.5f + UnityEngine.Vector3.up * 0.5f, UnityEngine.Quaternion.identity);
                // A drop is confirmed only with a valid network view, a supported rune, the cheat
                // mark and exactly the requested stack; anything else stops further drops.
                if (drop == null || drop.GetComponent<ZNetView>()?.IsValid() != true || !MirrorRune.IsSupported(drop.m_itemData) || !drop.m_itemData.m_cheated || drop.m_itemData.m_stack != portion) throw new InvalidOperationException("Native spawn did not return the expected confirmed marked drop.");
                // spawned counts only confirmed portions, and that is the number the catch
                // reports.
                spawned += portion;
            }
            terminal.AddString("Spawned " + spawned + " Rune" + (spawned == 1 ? "" : "s") + " of Mirroring at your feet (cheat-marked test items).");
        } catch (Exception e) { terminal.AddString("Mirroring spawn stopped; " + spawned + " rune(s) confirmed. " + e.GetBaseException().Message + " Check the ground before repeating the command; an unconfirmed drop may also exist."); }
    }
}
