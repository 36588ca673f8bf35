/*
 * Turns a proven kill of a named Rift boss into one physical unique chase item and journals each
 * step. Validate only picks a representative named actor and checks that the chase pool is usable.
 * Publish rebuilds the pool for the exact credited actor and draws one entry by weight. It
 * materializes the item while Protects reports that prefab, checks and finalizes the item, then
 * drops it. Journal entries follow the order started, intent, published, so a failure after intent
 * leaves the serialized bytes and hash recorded without a published entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using PassiveTree;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration
{
    internal static class RiftBossUniqueRewards
    {
        /// <summary>
        /// Prefab id set only while Materialize runs on the current thread; outside that window
        /// Protects normally returns false.
        /// </summary>
        [ThreadStatic] private static string _protected;
        internal static bool Protects(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name == _protected;

        /// <summary>
        /// Biome and level both come from the loot floor for the plan's rank, and stars are native
        /// level minus one, so a level 3 actor counts as 2 stars.
        /// </summary>
        private static PassiveTree.Loot.LootDrops.Context Context(Beyond.Core.RiftPlan plan, Beyond.Core.RiftEncounterActor actor, string eventId, Vector3 position)
        {
            return new PassiveTree.Loot.LootDrops.Context
            {
                Source = "boss", EventId = eventId, Creature = actor.LootAlias ?? actor.SourcePrefab,
                Biome = FloorCatalog.Biome(RiftTierProgression.LootFloor(plan.Request.Rank)),
                Level = FloorCatalog.LootLevel(RiftTierProgression.LootFloor(plan.Request.Rank)),
                Stars = actor.NativeLevel - 1, Boss = true, Gate = null, Pos = position, Quantity = 1f,
                Corrupted = false, NoGear = false, Monolith = false
            };
        }

        internal static void Validate(Beyond.Core.RiftPlan plan, Beyond.Core.RiftEncounterPlan encounters, long character)
        {
            BeyondEquipmentGate.RequireRemoteRewardPool();
            RiftTierProgression.EquivalentFloor(plan.Request.Rank);
            if (character == 0L) throw new InvalidOperationException("The authenticated Rift reward character is unavailable.");
            // Preflight names and validates the pool only. Sampling waits until the
            // exact named actor's death is proven in Publish.
            var representative = encounters.Actors.FirstOrDefault(candidate => candidate.Named) ?? throw new InvalidOperationException("The Rift has no authored boss reward target.");
            // Position is zero because no death position exists yet; only pool validity matters
            // here.
            var preflight = Context(plan, representative, "rift-boss-chase-preflight", Vector3.zero);
            RiftUniquePools.Validate(preflight);
            RequirePool(RiftUniquePools.Chase(preflight));
        }

        internal static void Publish(Beyond.Core.RiftPlan plan, Beyond.Core.RiftEncounterPlan encounters, Beyond.Core.RiftEncounterActor actor, string run, int slot, long user, uint serial, long credit, bool cheated, Vector3 position, RiftCombatJournal journal)
        {
            // Every proof condition must hold before anything is journaled: a named actor, no
            // cheat flag, nonzero credit, a slot that indexes this same actor object, and a
            // position the policy accepts for the slot.
            if (!actor.Named || cheated || credit == 0 || actor.Slot < 0 || actor.Slot >= encounters.Actors.Count || !ReferenceEquals(encounters.Actors[actor.Slot], actor) || !RiftBossUniquePolicy.PositionValid(slot, position.x, position.y, position.z))
                throw new InvalidOperationException("The exact credited boss reward proof is unavailable.");
            // The identity combines run, encounter hash, slot, user and serial, and is also
            // embedded in the event id below.
            string reward = RiftBossUniquePolicy.Identity(run, encounters.ContentHash, actor.Slot, user, serial);
            journal.Append("boss-unique-started", new { Version = 1, Reward = reward, Run = run, Plan = plan.ContentHash, Encounters = encounters.ContentHash, Slot = actor.Slot, User = user, Serial = serial, Credit = credit, Cheated = cheated, Position = position, Rank = plan.Request.Rank });
            BeyondEquipmentGate.RequireRemoteRewardPool();
            var context = Context(plan, actor, "rift-boss-chase:" + reward, position);
            var pool = RiftUniquePools.Chase(context);
            // Weighted draw: with weights 2, 3 and 5 the total is 10, and a roll of 0.45 gives
            // 4.5. That drops to 2.5 after the first entry and to -0.5 after the second, so the
            // second is chosen. The last entry is the fallback if rounding leaves a positive
            // remainder.
            double total = RequirePool(pool); var random = new System.Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0)); double until = random.NextDouble() * total; var selected = pool[pool.Count - 1];
            foreach (var candidate in pool) { until -= candidate.Weight; if (until <= 0) { selected = candidate; break; } }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(selected.Id);
            var rewards = new List<PassiveTree.Loot.LootDrops.Reward> { new PassiveTree.Loot.LootDrops.Reward { Prefab = prefab, Stack = 1, Unique = true, Rarity = PassiveTree.ItemRarity.Unique } };
            string previous = _protected; List<ItemDrop.ItemData> created;
            // Restoring in finally keeps a throwing Materialize from leaving the id set.
            try { _protected = selected.Id; created = PassiveTree.Loot.LootDrops.Materialize(context, rewards, random); } finally { _protected = previous; }
            // Exactly one item with the chosen prefab name, reported as initialized, is required
            // before any further step.
            if (created.Count != 1 || created[0].m_dropPrefab?.name != selected.Id || !NativeUniqueRewards.Initialized(created[0])) throw new InvalidOperationException("Native boss chase materialization changed the promised count or identity.");
            RiftLootBridge.FinalizeClearItems(created, random, new RiftLootBridge.Profile { Plan = plan, Encounters = encounters, Actor = actor, Run = run, Cheated = cheated }, "boss-chase");
            // Payload and hash are taken after FinalizeClearItems, so they describe the final
            // item.
            byte[] payload = NativePayload(created[0]); string hash = Digest(payload);
            journal.Append("boss-unique-intent", new { Version = 1, Reward = reward, Run = run, Encounters = encounters.ContentHash, Slot = actor.Slot, User = user, Serial = serial, Credit = credit, Position = position, Prefab = selected.Id, Tag = 110, Bytes = Convert.ToBase64String(payload), Hash = hash });
            var drop = ItemDrop.DropItem(created[0], 1, position + Vector3.up * 0.5f, Quaternion.identity);
            // Throwing here happens after the intent entry, so the journal holds intent without
            // publication.
            var view = drop?.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) throw new InvalidOperationException("Boss chase publication lacks native network proof; no automatic redrop is permitted.");
            // The published digest comes from the dropped item's own data, for comparison with the
            // intent hash.
            var zdo = view.GetZDO(); journal.Append("boss-unique-published", new { Version = 1, Reward = reward, Slot = actor.Slot, User = zdo.m_uid.UserID, Id = zdo.m_uid.ID, Prefab = selected.Id, Hash = hash, Published = Digest(NativePayload(drop.m_itemData)) });
        }

        private static double RequirePool(IReadOnlyList<RiftUniquePools.ChaseEntry> pool)
        {
            var total = pool.Sum(entry => (double)entry.Weight);
            // The !(total > 0) form also rejects NaN, and each weight must be positive, not just
            // the sum.
            if (pool.Count == 0 || !(total > 0) || double.IsInfinity(total) || pool.Any(entry => !(entry.Weight > 0)))
                throw new InvalidOperationException("No eligible ordinary chase unique is available before Rift payment/publication.");
            return total;
        }
        /// <summary>
        /// Writes a fixed tag byte, then the item's native save data, and rejects anything over
        /// 4096 bytes.
        /// </summary>
        private static byte[] NativePayload(ItemDrop.ItemData item) { var package = new ZPackage(); package.Write((byte)110); item.Save(package); var bytes = package.GetArray(); if (bytes.Length > 4 * 1024) throw new InvalidOperationException("Native boss chase evidence exceeds its bounded payload; no physical reward was published."); return bytes; }
        /// <summary>
        /// Lowercase hex SHA-256 with BitConverter's hyphens removed, 64 characters.
        /// </summary>
        private static string Digest(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }
}
