/*
 * Guarantees unique jewel drops when a Rift of rank 6 or higher is cleared. Two loot-system
 * methods are found by reflection on first use of the class, and Validate checks their return
 * types before their results are cast. ValidateForTier runs before payment and only checks that
 * loot is enabled and that the eligible pool is non-empty. Publish rebuilds the pool, draws a
 * policy-decided number of jewels by weight, and materializes them while Protects reports their
 * prefab names. It then finalizes them, journals their bytes and hashes as intent, and drops each
 * one, journaling its network id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration
{
    internal static class RiftClearJewelRewards
    {
        /// <summary>
        /// If either method cannot be found, the static initializer throws, so the first use of
        /// this class fails.
        /// </summary>
        private static readonly MethodInfo UniquePool = AccessTools.Method(typeof(LootDrops), "UniquePool", new[] { typeof(LootDrops.Context) }) ?? throw new MissingMethodException("PoV clear jewel UniquePool");
        private static readonly MethodInfo Allows = AccessTools.Method(typeof(LootDrops), "TableAllows", new[] { typeof(LootDrops.Context), typeof(string) }) ?? throw new MissingMethodException("PoV clear jewel TableAllows");
        /// <summary>
        /// Set of drawn prefab names, non-null only while Materialize runs on this thread.
        /// </summary>
        [ThreadStatic] private static HashSet<string> _protected;

        internal static bool Protects(ItemDrop.ItemData item) => item?.m_dropPrefab != null && _protected?.Contains(item.m_dropPrefab.name) == true;
        /// <summary>
        /// An id counts only if Jewels reports unique rarity and the item database has a prefab
        /// with an ItemDrop component for it.
        /// </summary>
        private static bool Jewel(string id) { var kind = Jewels.Find(id); return kind?.Rarity == ItemRarity.Unique && ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>() != null; }

        internal static void Validate()
        {
            if (UniquePool.ReturnType != typeof(System.Collections.Generic.List<LootCatalog.EntryDef>) || Allows.ReturnType != typeof(bool))
                throw new InvalidOperationException("Unsupported unique jewel reward APIs.");
        }

        internal static void ValidateForTier(Beyond.Core.RiftPlan plan, Beyond.Core.RiftEncounterPlan encounters, Player opener)
        {
            // Ranks below 6 need no jewel, so nothing is checked.
            if (plan.Request.Rank < 6) return;
            Validate();
            RequireEnabled();
            // The opener becomes the context gate, so a missing or dead player fails here.
            if (opener == null || opener.IsDead())
                throw new InvalidOperationException("The Rift payer must be available for clear jewel reward validation before payment.");
            RequirePool(EligiblePool(CreateContext(plan, encounters, opener, "rift-clear-preflight", Vector3.zero), encounters));
        }

        private static void RequireEnabled()
        {
            if (LootSystem.Disabled || LootSystem.DropRate <= 0 || !LootSystem.Allows(LootSystem.Group.Gems, "boss") || !LootSystem.Allows(LootSystem.Group.Uniques, "boss"))
                throw new InvalidOperationException("Tier6+ guarantees a unique jewel. Enable PoV loot with a positive drop rate and allow boss Gems and Uniques before entry.");
        }

        private static LootDrops.Context CreateContext(Beyond.Core.RiftPlan plan, Beyond.Core.RiftEncounterPlan encounters, Player gate, string eventId, Vector3 position)
        {
            // The first named or elite actor supplies creature and stars; EligiblePool later swaps
            // the creature across every such actor.
            var actor = encounters.Actors.FirstOrDefault(a => a.Named || a.Elite) ?? throw new InvalidOperationException("The Rift has no authored reward target.");
            return new LootDrops.Context
            {
                Source = "boss", EventId = eventId, Creature = actor.LootAlias ?? actor.SourcePrefab,
                Biome = FloorCatalog.Biome(RiftTierProgression.LootFloor(plan.Request.Rank)),
                Level = FloorCatalog.LootLevel(RiftTierProgression.LootFloor(plan.Request.Rank)),
                Stars = actor.NativeLevel - 1, Boss = true, Gate = gate, Pos = position, Quantity = 1f,
                Corrupted = false, NoGear = false, Monolith = false
            };
        }

        internal static void Publish(Beyond.Core.RiftPlan plan, Beyond.Core.RiftEncounterPlan encounters, string run, Player leader, Vector3 position, RiftCombatJournal journal)
        {
            Validate(); RequireEnabled();
            var actor = encounters.Actors.FirstOrDefault(a => a.Named || a.Elite) ?? throw new InvalidOperationException("The cleared Rift has no authored reward target.");
            var profile = new RiftLootBridge.Profile { Plan = plan, Encounters = encounters, Actor = actor, Run = run };
            var context = CreateContext(plan, encounters, leader, "rift-clear:" + run, position);
            var candidates = EligiblePool(context, encounters);
            double total = RequirePool(candidates);
            var random = new System.Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0));
            // Two independent rolls go to the policy with the rank and three atlas effects;
            // RiftClearLootPolicy alone decides how they yield the count.
            int count = RiftClearLootPolicy.Count(plan.Request.Rank, plan.Request.Atlas.Effects[AtlasStat.MoreLoot], plan.Request.Atlas.Effects[AtlasStat.MoreUniques], plan.Request.Atlas.Effects[AtlasStat.MoreMagicFind], random.NextDouble(), random.NextDouble());
            var rewards = new List<LootDrops.Reward>(count);
            for (int i = 0; i < count; i++)
            {
                // Each jewel is drawn independently with replacement, so one id can appear several
                // times. The walk subtracts weights until nonpositive, with the last candidate as
                // fallback.
                double until = random.NextDouble() * total; var selected = candidates[candidates.Length - 1];
                foreach (var candidate in candidates) { until -= candidate.Weight; if (until <= 0) { selected = candidate; break; } }
                rewards.Add(new LootDrops.Reward { Prefab = ObjectDB.instance.GetItemPrefab(selected.Id), Stack = 1, Unique = true, Rarity = ItemRarity.Unique });
            }
            var previous = _protected;
            List<ItemDrop.ItemData> created;
            try
            {
                // Duplicate draws collapse in the set, which only answers whether a name is
                // present.
                _protected = new HashSet<string>(rewards.Select(reward => reward.Prefab.name), StringComparer.Ordinal);
                created = LootDrops.Materialize(context, rewards, random);
            }
            finally { _protected = previous; }
            // The result must match the drawn count, and every item must be a unique jewel with a
            // stack of one.
            if (created.Count != count || created.Any(item => !Jewels.Is(item) || PassiveTree.Rarity.Of(item) != ItemRarity.Unique || item.m_stack != 1))
                throw new InvalidOperationException("Native unique jewel materialization did not preserve the promised count/identity.");
            RiftLootBridge.FinalizeClearItems(created, random, profile, "native");
            // One payload and hash per created item, in the same order, taken after finalization.
            var payloads = created.Select(NativePayload).ToArray(); var hashes = payloads.Select(Digest).ToArray();
            journal.Append("clear-loot-intent", new { Version = 1, Run = run, Plan = plan.ContentHash, Encounters = encounters.ContentHash, Rank = plan.Request.Rank, Leader = leader.GetPlayerID(), Position = position, Count = count, Items = created.Select((item, index) => new { Id = item.m_dropPrefab.name, Tag = 110, Bytes = Convert.ToBase64String(payloads[index]), Hash = hashes[index] }).ToArray() });
            for (int i = 0; i < created.Count; i++)
            {
                // Items spread along x by 0.35 per index, centered on index 1, so indices 0, 1 and
                // 2 land at -0.35, 0 and +0.35, half a unit up.
                var drop = ItemDrop.DropItem(created[i], 1, position + new Vector3((i - 1) * 0.35f, 0.5f, 0f), Quaternion.identity);
                // A failure stops the loop; items dropped at earlier indices stay in the world
                // with their published entries.
                var view = drop?.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) throw new InvalidOperationException("Clear jewel publication has no native network proof; no automatic redrop is permitted.");
                var zdo = view.GetZDO(); journal.Append("clear-loot-published", new { Index = i, User = zdo.m_uid.UserID, Id = zdo.m_uid.ID, Prefab = created[i].m_dropPrefab.name, Hash = hashes[i], Published = Digest(NativePayload(drop.m_itemData)) });
            }
        }

        private static LootCatalog.EntryDef[] EligiblePool(LootDrops.Context context, Beyond.Core.RiftEncounterPlan encounters)
        {
            // Creature is changed per actor below and restored afterwards, since the same context
            // is reused for materialization.
            var originalCreature = context.Creature;
            var entries = new Dictionary<string, LootCatalog.EntryDef>(StringComparer.Ordinal);
            // Each distinct creature alias among named or elite actors is queried once, so two
            // elites sharing an alias add one query.
            foreach (var creature in encounters.Actors.Where(candidate => candidate.Named || candidate.Elite).Select(candidate => candidate.LootAlias ?? candidate.SourcePrefab).Distinct(StringComparer.Ordinal)) { context.Creature = creature;
            // An entry is kept only with positive weight, a unique jewel prefab and TableAllows
            // returning true. When several creatures offer one id, the strictly higher weight
            // wins. Equals handles the boxed bool from Invoke.
            foreach (var entry in (List<LootCatalog.EntryDef>)UniquePool.Invoke(null, new object[] { context }))
                if (entry.Weight > 0 && Jewel(entry.Id) && Equals(Allows.Invoke(null, new object[] { context, entry.Id }), true) && (!entries.TryGetValue(entry.Id, out var existing) || entry.Weight > existing.Weight)) entries[entry.Id] = entry; }
            context.Creature = originalCreature;
            // Sorting by id makes candidate order independent of dictionary order, so each roll
            // maps to a fixed entry.
            return entries.Values.OrderBy(entry => entry.Id, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Individual weights are not rechecked because EligiblePool already drops nonpositive
        /// ones.
        /// </summary>
        private static double RequirePool(LootCatalog.EntryDef[] candidates) { var total = candidates.Sum(entry => (double)entry.Weight); if (candidates.Length == 0 || !(total > 0) || double.IsInfinity(total)) throw new InvalidOperationException("No eligible native unique jewel remains in the clear reward pool."); return total; }
        /// <summary>
        /// Same tagged save format and 4096-byte bound as the boss chase payload.
        /// </summary>
        private static byte[] NativePayload(ItemDrop.ItemData item) { var package = new ZPackage(); package.Write((byte)110); item.Save(package); var bytes = package.GetArray(); if (bytes.Length > 4 * 1024) throw new InvalidOperationException("Native jewel evidence exceeds its bounded payload; no physical reward was published."); return bytes; }
        private static string Digest(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }
}
