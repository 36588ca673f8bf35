/*
 * Server-side drop of the Rune of Mirroring from rift boss encounters, recorded step by step in
 * the combat journal. Validate requires the rune to be ready before an encounter where some actor
 * may drop it. Publish checks the credited boss proof and derives a deterministic identity, and
 * returns silently when Drops says no. It then journals a start entry and an intent entry holding
 * the frozen payload and its SHA-256 digest. Finally it drops the item and journals publication
 * only once the dropped object is networked and its re-serialized payload has the same digest.
 */
using System;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class MirrorBossRewards
{
    /// <summary>
    /// Requires the rune to be ready when any actor of the encounter is
    /// eligible to drop it.
    /// </summary>
    internal static void Validate(
        RiftPlan plan, RiftEncounterPlan encounters)
    {
        foreach (var actor in encounters.Actors)
        {
            if (MirrorDropRules.Eligible(plan.Request.Rank,
                actor.Creature.Id, actor.Named))
            {
                MirrorRune.RequireReady();
                return;
            }
        }
    }

    internal static void Publish(RiftPlan plan,
        RiftEncounterPlan encounters, RiftEncounterActor actor,
        string run, int slot, long user, uint serial, long credit,
        bool cheated, Vector3 position, RiftCombatJournal journal)
    {
        // Any failed precondition throws before anything is journaled. The actor must sit at its
        // own slot in this encounter plan.
        if (ZNet.instance?.IsServer() != true ||
            !journal.SupportsRecreationDrops ||
            !MirrorDropRules.CanBegin(
                plan.Request.Rank, actor.Creature.Id, actor.Named, credit != 0L,
                true, cheated, false) ||
            encounters.LayoutHash != plan.ContentHash ||
            actor.Slot < 0 || actor.Slot >= encounters.Actors.Count ||
            !ReferenceEquals(encounters.Actors[actor.Slot], actor) ||
            !RiftBossUniquePolicy.PositionValid(
                slot, position.x, position.y, position.z))
            throw new InvalidOperationException(
                "The exact credited Rune of Mirroring boss proof is unavailable.");

        var identity = MirrorDropRules.Identity(
            run, encounters.ContentHash, actor.Slot, user, serial);
        // No drop means nothing is journaled.
        if (!MirrorDropRules.Drops(identity))
            return;

        journal.Append("recreation-rune-started",
            new
            {
                version = 1, rune = "mirroring", identity, run,
                plan = plan.ContentHash, encounter = encounters.ContentHash,
                slot = actor.Slot, user, serial, credit, cheated, position,
                rank = plan.Request.Rank, creature = actor.Creature.Id
            });
        var intentWritten = false;
        try
        {
            MirrorRune.RequireReady();
            var item = MirrorRune.Create();
            if (item?.m_dropPrefab == null || item.m_stack != 1)
                throw new InvalidOperationException(
                    "Rune of Mirroring preparation changed its promised native identity/count.");

            // Created may touch m_cheated, so the flag is saved and restored around it.
            var itemCheated = item.m_cheated;
            BeyondItemOrigin.Created(item, "loot", run);
            item.m_cheated = itemCheated;

            var payload = NativePayload(item);
            var intendedDigest = Digest(payload);
            journal.Append("recreation-rune-intent",
                new
                {
                    version = 1, rune = "mirroring", identity, run,
                    encounter = encounters.ContentHash, slot = actor.Slot,
                    user, serial, credit, position,
                    prefab = item.m_dropPrefab.name, stack = 1,
                    payloadVersion = 110,
                    payload = Convert.ToBase64String(payload),
                    digest = intendedDigest
                });
            intentWritten = true;

            // The rune is spawned 0.5 up and 0.35 right of the given position.
            var published = ItemDrop.DropItem(item, 1,
                position + Vector3.up * 0.5f + Vector3.right * 0.35f,
                Quaternion.identity);
            var view = published?.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                throw new InvalidOperationException(
                    "Rune of Mirroring publication lacks native network proof; no automatic redrop is permitted.");
            var zdo = view.GetZDO();
            var publishedDigest = Digest(NativePayload(published!.m_itemData));
            if (publishedDigest != intendedDigest)
                throw new InvalidOperationException(
                    "Rune of Mirroring physical payload differs from its frozen intent; evidence retained without redrop.");
            journal.Append("recreation-rune-published",
                new
                {
                    version = 1, rune = "mirroring", identity,
                    slot = actor.Slot, zdoUser = zdo.m_uid.UserID,
                    zdoId = zdo.m_uid.ID, prefab = item.m_dropPrefab.name,
                    intended = intendedDigest, published = publishedDigest
                });
        }
        catch
        {
            // Once the intent is journaled, no failure entry is added, and the intent stays as the
            // latest evidence.
            if (!intentWritten)
                journal.Append("recreation-rune-failed-before-publication",
                    new { version = 1, rune = "mirroring", identity });
            throw;
        }
    }

    private static byte[] NativePayload(ItemDrop.ItemData item)
    {
        // The same version byte recorded as payloadVersion leads the serialized item.
        var package = new ZPackage();
        package.Write((byte)110);
        item.Save(package);
        var bytes = package.GetArray();
        // Payloads over 4096 bytes throw. When this happens before the intent, the result is a
        // failure entry.
        if (bytes.Length > 4096)
            throw new InvalidOperationException(
                "Rune of Mirroring evidence exceeds its bounded payload; no physical reward was published.");
        return bytes;
    }

    private static string Digest(byte[] bytes)
    {
        using var hash = SHA256.Create();
        // 32 hash bytes become 64 lowercase hex characters.
        return BitConverter.ToString(hash.ComputeHash(bytes))
            .Replace("-", "").ToLowerInvariant();
    }
}
