/*
 * Gates and publishes the Rune of Recreation reward for a credited rift boss kill. Validate runs
 * during rift preparation and requires the rune to be ready if any planned actor could earn it.
 * Publish runs only on the server: it checks the kill proof and journals a start record. It then
 * builds the item, journals its serialized payload as an intent and drops it. Finally it journals
 * the network identity once the dropped item's payload hash matches. A failure before the intent
 * record adds a failure record; every failure is rethrown.
 */
using System;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class RecreationBossRewards
{
    /// <summary>
    /// Stops at the first eligible actor, because one readiness check covers them all; if no actor
    /// is eligible, readiness is not required.
    /// </summary>
    internal static void Validate(RiftPlan plan, RiftEncounterPlan encounters)
    {
        // Preparation is deliberately before any global serial/journal. No
        // known rift can later lose its exceptional reward because the reward
        // item/prefab was absent at graph publication time.
        foreach (var actor in encounters.Actors)
            if (RecreationDropRules.Eligible(plan.Request.Rank, actor.Creature.Id, actor.Named))
            { RecreationRune.RequireReady(); return; }
    }

    internal static void Publish(RiftPlan plan, RiftEncounterPlan encounters,
        RiftEncounterActor actor, string run, int slot, long user, uint serial,
        long credit, bool cheated, Vector3 position, RiftCombatJournal journal)
    {
        // Official item graphs are a server responsibility; a remote
        // finisher's predictive client must not consume or synchronize a
        // server-only ZDO serial/journal.
        if (ZNet.instance?.IsServer() != true || !journal.SupportsRecreationDrops
            || !RecreationDropRules.CanBegin(plan.Request.Rank, actor.Creature.Id,
                actor.Named, credit != 0, true, cheated, false) || encounters.LayoutHash != plan.ContentHash
            || actor.Slot < 0 || actor.Slot >= encounters.Actors.Count
            || !ReferenceEquals(encounters.Actors[actor.Slot], actor)
            || !RiftBossUniquePolicy.PositionValid(slot, position.x, position.y, position.z))
            throw new InvalidOperationException("The exact credited Rune of Recreation boss proof is unavailable.");
        // Built from run, layout hash, slot, killer and serial, and repeated in every journal
        // record of this drop so the records can be matched.
        string identity = RecreationDropRules.Identity(run, encounters.ContentHash,
            actor.Slot, user, serial);
        journal.Append("recreation-rune-started", new
        {
            schema = 1, identity, run,
            rift = plan.ContentHash, actors = encounters.ContentHash, actor.Slot,
            killer = user, serial, credit, cheated, position,
            rank = plan.Request.Rank, creature = actor.Creature.Id
        });
        // Set once the intent is journaled; failures after that point add no
        // failed-before-publication record, leaving the intent as the evidence.
        bool recorded = false;
        try
        {
            RecreationRune.RequireReady();
            var item = RecreationRune.Create();
            if (item?.m_dropPrefab == null || item.m_stack != 1)
                throw new InvalidOperationException("Rune of Recreation preparation changed its promised native identity/count.");
            // Origin tagging must not alter the cheated flag, so the flag is saved and restored
            // around Created.
            bool wasCheated = item.m_cheated;
            BeyondItemOrigin.Created(item, "loot", run);
            item.m_cheated = wasCheated;
            // The payload is frozen and hashed before dropping so the spawned item can later be
            // compared against it.
            byte[] payload = NativePayload(item);
            string payloadHash = Digest(payload);
            journal.Append("recreation-rune-intent", new
            {
                schema = 1, identity, run, actors = encounters.ContentHash,
                actor = actor.Slot, killer = user, serial, credit, position,
                prefab = item.m_dropPrefab.name, count = 1,
                nativeVersion = 110,
                payload = Convert.ToBase64String(payload), payloadHash
            });
            recorded = true;
            // Spawned slightly above and to the side of the boss position.
            var drop = ItemDrop.DropItem(item, 1, position + Vector3.up * 0.5f + Vector3.right * 0.35f, Quaternion.identity);
            var zdo = drop?.GetComponent<ZNetView>();
            if (zdo == null || !zdo.IsValid())
                throw new InvalidOperationException("Rune of Recreation publication lacks native network proof; no automatic redrop is permitted.");
            var reference = zdo.GetZDO();
            // Re-serializes the item carried by the spawned drop; any difference from the frozen
            // payload shows up as a hash mismatch.
            string resultingHash = Digest(NativePayload(drop!.m_itemData));
            if (resultingHash != payloadHash)
                throw new InvalidOperationException("Rune of Recreation physical payload differs from its frozen intent; evidence retained without redrop.");
            journal.Append("recreation-rune-published", new
            {
                schema = 1, identity, actor = actor.Slot,
                uid = reference.m_uid.UserID, serial = reference.m_uid.ID,
                prefab = item.m_dropPrefab.name, payloadHash, resultingHash
            });
        }
        catch
        {
            if (!recorded) journal.Append("recreation-rune-failed-before-publication", new { schema = 1, identity });
            throw;
        }
    }

    /// <summary>
    /// A version byte followed by the item's own save data. The size cap throws before the intent
    /// is recorded on the first call, but after it on the re-check of the dropped item.
    /// </summary>
    private static byte[] NativePayload(ItemDrop.ItemData item)
    {
        var package = new ZPackage();
        package.Write((byte)110);
        item.Save(package);
        byte[] value = package.GetArray();
        if (value.Length > 4096)
            throw new InvalidOperationException("Rune of Recreation evidence exceeds its bounded payload; no physical reward was published.");
        return value;
    }

    private static string Digest(byte[] bytes)
    {
        // Produces 64 lowercase hex characters with the separators removed.
        using var hash = SHA256.Create();
        return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
}
