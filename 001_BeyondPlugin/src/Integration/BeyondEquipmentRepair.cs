/*
 * Restores full durability to the local player's equipable, durability-tracked items, and keeps
 * one pending retry when the repair cannot run yet. TryRepair first checks that the player is the
 * local, profile-matched player and asks ServerCharacterOperations about authority and deferral.
 * It then either repairs the items or records the request through Defer in static fields. Tick
 * re-runs TryRepair at most once per second of unscaled time while the request stays with the same
 * player and world, and drops it otherwise. A save-only flag remembers that durability was already
 * changed, so a later retry only writes the checkpoint.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class BeyondEquipmentRepair
{
    /// <summary>
    /// Single pending request shared by TryRepair, Defer and Tick; each Defer call replaces the
    /// stored player, world and context.
    /// </summary>
    private static Player _pending;
    private static string _context = "";
    private static long _world;
    /// <summary>
    /// True once items have already been restored, so a retry only needs to save the checkpoint and
    /// does not repair again.
    /// </summary>
    private static bool _saveOnly;
    /// <summary>
    /// Unscaled-time deadlines: retries are spaced one second apart and HUD warnings fifteen
    /// seconds apart.
    /// </summary>
    private static float _nextRetry;
    private static float _nextWarning;

    internal static bool TryRepair(Player player, string context, bool checkpoint = true,
        bool quiet = false, bool preserveItemIdentity = false)
    {
        // Keeping the repaired items' identity means saving them durably, as a checkpoint does;
        // quiet only hides the HUD warnings.
        checkpoint |= preserveItemIdentity;
        if (player == null || player != Player.m_localPlayer || player.GetPlayerID() == 0 ||
            ZNet.instance == null || Game.instance == null ||
            Game.instance.GetPlayerProfile()?.GetPlayerID() != player.GetPlayerID())
        {
            return false;
        }

        // Without local authority, a repair without a checkpoint goes ahead only when the server
        // side reports the character ready or locally checkpointed.
        if (!ServerCharacterOperations.LocalAuthority(player) && !checkpoint &&
            !ServerCharacterOperations.Ready(player) &&
            !ServerCharacterOperations.LocalCheckpointed(player))
        {
            return false;
        }
        // Without local authority, a checkpointed repair may be handed to
        // ServerCharacterOperations.Defer with a callback that retries it; false is returned
        // because nothing was repaired now.
        if (!ServerCharacterOperations.LocalAuthority(player) && checkpoint &&
            ServerCharacterOperations.Defer(player, "equipment-repair", () =>
                TryRepair(player, context, checkpoint)))
        {
            return false;
        }

        try
        {
        if (Blocked(player))
        {
            Defer(player, context, false);
            if (!quiet) Warn(player, L.Text("Equipment repair waits for the pending inventory operation. Safe return remains available."));
            return false;
        }
        // Items were repaired on an earlier pass and only the save is still owed, so just the
        // checkpoint is written. With local authority the pending state is cleared at once,
        // otherwise only after the save is durable.
        if (checkpoint && _pending == player && _world == ZNet.instance.GetWorldUID() && _saveOnly)
        {
            BankCharacterCheckpoint.Save(player);
            if (ServerCharacterOperations.LocalAuthority(player)) Clear();
            else ServerCharacterOperations.AfterDurable(Clear);
            return true;
        }

        var changed = false;
        var inventory = player.GetInventory();
        // ToArray snapshots the list, so the loop does not iterate the live collection while items
        // are changed.
        foreach (var item in inventory.GetAllItems().ToArray())
        {
            if (item?.m_shared == null || !item.m_shared.m_useDurability || !item.IsEquipable() ||
                !inventory.ContainsItem(item))
                continue;
            var maximum = item.GetMaxDurability();
            var current = item.m_durability;
            // Skips non-finite, negative or already-full values. For example, max 100 and current
            // 40 becomes 100, while current 100 is left alone.
            if (!float.IsFinite(maximum) || maximum <= 0f ||
                !float.IsFinite(current) || current < 0f ||
                current >= maximum || !inventory.ContainsItem(item)) continue;
            // The save-only request is recorded before the first change, so if a later step
            // throws, Tick retries with just a save and the repair is not lost.
            if (checkpoint && !changed) Defer(player, context, saveOnly: true);
            item.m_durability = maximum;
            changed = true;
        }
        Pov6LivingWeapons.RepairProtectedSummons(player);
        if (changed && checkpoint)
        {
            Defer(player, context, saveOnly: true);
            BankCharacterCheckpoint.Save(player);
        }
        // Pending state is cleared only if it belongs to this player.
        if (_pending == player)
        {
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                Clear();
            }
            else
            {
                ServerCharacterOperations.AfterDurable(Clear);
            }
        }
        return true;
        }
        catch (Exception exception)
        {
            // The pending request is left in place here, so Tick can retry after a failure.
            if (!quiet) Warn(player, L.Text("Beyond equipment repair paused; owned items and recovery evidence are retained."));
            Debug.LogWarning($"Beyond equipment repair ({context}) paused: {exception.GetBaseException().Message}");
            return false;
        }
    }

    private static bool Blocked(Player player) =>
        !CharacterSave.Checkpointed || AtlasCharacterSave.CheckpointRequired ||
        BankIntentFile.Blocked(player) ||
        CommerceOwner.Blocked(player) || ProphecyService.InventoryBlocked(player) ||
        Pov6IslandTransactions.Blocked(player) ||
        AtlasRespecIntent.Blocked(player);

    private static void Defer(Player player, string context, bool saveOnly)
    {
        // A required save is never downgraded: the Blocked path calls Defer with saveOnly false,
        // yet saveOnly stays true if the same player and world already needed a save.
        bool saveAlreadyRequired = _pending == player && _world == ZNet.instance.GetWorldUID() && _saveOnly;
        _pending = player;
        _world = ZNet.instance.GetWorldUID();
        _context = context;
        _saveOnly = saveOnly || saveAlreadyRequired;
        _nextRetry = Time.unscaledTime + 1f;
    }

    internal static void Tick(Player player)
    {
        if (_pending == null) return;
        // A change of player or world drops the request, so a stale repair never runs on another
        // character or world.
        if (player != _pending || ZNet.instance == null || ZNet.instance.GetWorldUID() != _world)
        {
            Clear();
            return;
        }
        // Dead, teleporting or cutscene states postpone the retry without moving its deadline.
        if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || Time.unscaledTime < _nextRetry) return;
        _nextRetry = Time.unscaledTime + 1f;
        TryRepair(player, _context);
    }

    private static void Warn(Player player, string message)
    {
        if (Time.unscaledTime < _nextWarning) return;
        _nextWarning = Time.unscaledTime + 15f;
        player.Message(MessageHud.MessageType.TopLeft, message);
    }

    internal static void Clear()
    {
        _pending = null;
        _world = 0;
        _context = "";
        _saveOnly = false;
    }

    /// <summary>
    /// Runs first among prefixes when a tombstone is created, and only for a player the client
    /// reports as confined. It repairs in place without a checkpoint.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static class BeforeGrave
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance)
        {
            if (BeyondPlugin.Instance?.Runtime?.Client?.IsConfined(__instance) == true)
                TryRepair(__instance, "death before grave", checkpoint: false);
        }
    }
}
