/*
 * Spawns cheat-marked Common Empowered Rift tablets one at a time for local testing, and counts
 * each one only after its drop is confirmed. Each tablet is built by
 * Integration.EmpoweredTabletItem and checked for capturable modifiers and for a GUID not yet seen
 * in this run. It is then marked, dropped in front of the player and re-read from the dropped
 * item. Any failed check throws, which ends the loop and sends the partial count to both the world
 * warning log and the terminal.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin;

internal sealed class EmpoweredCommand : Jotunn.Entities.ConsoleCommand {
    internal const string Usage = "spawn beyond_rift_tablet [amount]. Amount: 1..100 (default 1); no other arguments. Local host with devcommands and confirmed cheats; use copied test saves.";
    public override string Name => "beyond_rift_tablet";
    public override string Help => "Spawn Common Empowered Rift tablets at your feet. " + Usage;
    public override bool IsCheat => true;
    public override void Run(string[] args) { if (Console.instance != null) Run(args, Console.instance); }
    public override void Run(string[] args, Terminal terminal) {
        // If TryAmount rejects the argument list, help is printed before any world state is
        // checked.
        if (!MirrorSpawnRules.TryAmount(args, 0, out var amount)) { terminal.AddString(Help); return; }
        var player = Player.m_localPlayer;
        // All of these must hold: terminal cheats enabled, Achievements.IsCheatedAtAll true, this
        // peer acting as server, and a local player who is alive and not teleporting.
        if (!terminal.IsCheatsEnabled() || !Achievements.IsCheatedAtAll() || ZNet.instance?.IsServer() != true || player == null || player.IsDead() || player.IsTeleporting()) { terminal.AddString("Use devcommands as the local host with a living character in your copied test world."); return; }
        // The ordinal GUID set makes a repeated identity within one run throw instead of producing
        // a second tablet.
        var created = 0; var attempted = false; var guids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        try {
            while (created < amount) {
                var source = Integration.EmpoweredTabletItem.Create(false, 10);
                if (!Integration.EmpoweredTabletItem.TryCaptureModifiers(source, out _, out var reason, false)) throw new System.InvalidOperationException(reason);
                var guid = PassiveTree.Loot.GearEnvelope.Of(source).Guid;
                if (string.IsNullOrWhiteSpace(guid) || !guids.Add(guid)) throw new System.InvalidOperationException("A fresh Tablet did not receive an independent item identity.");
                // attempted is set just before the drop. A throw from DropItem, or from the checks
                // after it, is then reported as a tablet that may be lying on the ground.
                source.m_cheated = true; source.m_worldLevel = (byte)Game.m_worldLevel; attempted = true;
                // The drop lands 1.5 units ahead of the player and 0.5 units up.
                var drop = ItemDrop.DropItem(source, 1, player.transform.position + player.transform.forward * 1.5f + Vector3.up * .5f, Quaternion.identity);
                // The dropped item must come back with a valid ZNetView and as a supported tablet.
                // It must also still be cheat-marked, be a single stack, carry the same GUID and
                // have capturable modifiers.
                if (drop == null || drop.GetComponent<ZNetView>()?.IsValid() != true || !Integration.EmpoweredTabletItem.Supported(drop.m_itemData) || !drop.m_itemData.m_cheated || drop.m_itemData.m_stack != 1 || PassiveTree.Loot.GearEnvelope.Of(drop.m_itemData).Guid != guid || !Integration.EmpoweredTabletItem.TryCaptureModifiers(drop.m_itemData, out _, out var dropReason, false)) throw new System.InvalidOperationException("Native spawn did not return the expected confirmed marked Tablet.");
                created++; attempted = false;
            }
            terminal.AddString("Spawned " + created + " Common Empowered Rift tablet(s) at your feet (cheat-marked test items).");
        } catch (System.Exception error) {
            BeyondPlugin.Instance?.WarnForWorld("Empowered Rift test spawn stopped (confirmed=" + created + ", native drop unconfirmed=" + attempted + "): " + error);
            // An unconfirmed drop tells the player to check the ground. Otherwise the innermost
            // exception message is shown, worded for whether none or some tablets were created.
            terminal.AddString("Empowered Rift spawn stopped; " + created + " tablet(s) confirmed. " + (attempted ? "A drop was attempted but could not be confirmed. Check the ground before repeating the command." : created == 0 ? "No tablet was dropped. " + error.GetBaseException().Message : "No additional tablet was dropped. " + error.GetBaseException().Message));
        }
    }
}
