/*
 * Keeps a per-player ledger of Rift clear receipts in the character's custom data under one key
 * and grants Atlas progress at most once per receipt id. Apply checks the authorization and then
 * takes one of two paths. The ordered path is used when a generation or sequence is given, and the
 * ledger is rewritten through RiftClearReceiptArchive. The other path keeps a JSON document
 * mapping each receipt id to its proof. Grants that still owe a character save are tracked in
 * Pending, while passive staging writes a ledger with no grant and rolls it back if the native
 * save never confirms it. RiftPotentialRewards raises the quality of eligible single-stack drops
 * using a deterministic roll, and marks each item it handles in a weak table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>Token-matched Rift clear receipts.</summary>
internal static class RiftPointAward
{
    /// <summary>
    /// The same key is passed to the save observer and to CommitWithReceipt, so the ledger and the
    /// native save wait are matched by it.
    /// </summary>
    internal const string Key = "mellarel.beyond.rift.points.v1";
    /// <summary>
    /// Entries take the form of player ID, a colon, then the receipt id, and each one stands for a
    /// grant whose character save is still owed.
    /// </summary>
    private static readonly HashSet<string> Pending = [];
    /// <summary>
    /// Passive staging state holds at most one outstanding receipt: its owner, the raw ledger
    /// written, the prior value to restore, and the world UID at staging time.
    /// </summary>
    private static Player? _passiveOwner;
    private static string? _passiveRaw, _passiveBefore;
    private static long _passiveWorld;
    /// <summary>
    /// Discards stale staging first, which happens when the local player changed, the world
    /// changed, or the observer no longer waits for the staged text. Returns true only while this
    /// player owns a staged ledger.
    /// </summary>
    internal static bool CheckpointPending(Player player)
    {
        // Without a ZNet instance the world reads as 0, so staging and checking both outside a
        // network session compare equal.
        long world = ZNet.instance == null ? 0 : ZNet.instance.GetWorldUID();
        if (!ReferenceEquals(_passiveOwner, Player.m_localPlayer) || _passiveWorld != world ||
            (_passiveOwner != null && _passiveRaw != null && !NativeCharacterSaveObserver.Waiting(_passiveOwner,
                Key, _passiveRaw)))
        {
            // Rolls back only while the staged text is still the stored value, so a ledger
            // rewritten since staging is left as it is.
            if (ReferenceEquals(_passiveOwner, Player.m_localPlayer) && _passiveOwner != null && _passiveRaw != null &&
                _passiveOwner.m_customData.TryGetValue(Key, out string? current) && current == _passiveRaw)
            {
                if (_passiveBefore == null) _passiveOwner.m_customData.Remove(Key);
                else _passiveOwner.m_customData[Key] = _passiveBefore;
            }
            ClearPassive();
        }
        return ReferenceEquals(_passiveOwner, player) && _passiveRaw != null;
    }
    private static void ClearPassive()
    {
        _passiveOwner = null;
        _passiveRaw = _passiveBefore = null;
        _passiveWorld = 0;
    }
    /// <summary>
    /// Runs when a native save has loaded for the player, and drops every Pending entry under that
    /// player's ID.
    /// </summary>
    internal static void NativeLoaded(Player player)
    {
        long owner = player.GetPlayerID();
        // The trailing colon stops ID 12 from matching entries that belong to ID 123.
        string prefix = owner + ":";
        Pending.RemoveWhere(pending => pending.StartsWith(prefix, StringComparison.Ordinal));
        // Forget a failed local passive only when a newer native save has returned.
        // Failed server awards are never staged/cleared, so they remain retained.
        if (ReferenceEquals(_passiveOwner, player) || (owner != 0 && _passiveOwner != null && _passiveOwner.GetPlayerID() == owner))
            ClearPassive();
    }
    /// <summary>
    /// Writes the ledger with no Atlas grant and waits for a native save that carries exactly this
    /// text. The callback clears staging only if owner, text and world are unchanged.
    /// </summary>
    internal static void StagePassive(Player player, string raw)
    {
        if (CheckpointPending(player))
            throw new InvalidOperationException("An earlier Rift receipt migration awaits an existing native save.");
        player.m_customData.TryGetValue(Key, out string? before);
        long world = ZNet.instance == null ? 0 : ZNet.instance.GetWorldUID();
        // A fresh passive receipt is a new deduplicated correction generation.
        player.m_customData[Key] = raw;
        _passiveOwner = player; _passiveRaw = raw; _passiveBefore = before; _passiveWorld = world;
        // If Wait throws, the previous custom data is restored and staging is cleared before
        // rethrowing, so no half-staged receipt remains.
        try
        {
            NativeCharacterSaveObserver.Wait(player, Key, raw, () =>
            {
                if (ReferenceEquals(_passiveOwner, player) && _passiveRaw == raw && _passiveWorld == world) ClearPassive();
            });
        }
        catch
        {
            if (before == null) player.m_customData.Remove(Key);
            else player.m_customData[Key] = before;
            ClearPassive(); throw;
        }
    }
    /// <summary>
    /// Scans every entry linearly, and the work grows with the number of owed saves across all
    /// players.
    /// </summary>
    internal static bool HasPending(Player player)
    {
        string prefix = player.GetPlayerID() + ":";
        foreach (string pending in Pending) if (pending.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }
    /// <summary>
    /// With local authority the entry is dropped at once; otherwise it is dropped only once
    /// ServerCharacterOperations reports the save as durable.
    /// </summary>
    private static void CheckpointSucceeded(Player player, string pending)
    {
        if (ServerCharacterOperations.LocalAuthority(player))
        {
            Pending.Remove(pending);
            return;
        }
        ServerCharacterOperations.AfterDurable(() => Pending.Remove(pending));
    }

    /// <summary>
    /// An empty eventId, checkpoint -1 and default generation and sequence always select the JSON
    /// ledger path.
    /// </summary>
    internal static void Apply(Player player, long world, string run, string hash)
        => Apply(player, world, run, hash, string.Empty, -1);
    /// <summary>
    /// Returns true when the receipt is recorded or was already recorded. Returns false when work
    /// is deferred to the authority, staged passively, or blocked by a staged receipt. Invalid
    /// input throws.
    /// </summary>
    internal static bool Apply(Player player, long world, string run, string hash, string eventId, long checkpoint,
        string epoch = "", string generation = "", long sequence = 0, int rewardRule = 0, int rewardTier = 0,
        Action? resume = null)
    {
        // Returns false under local authority so the caller carries on. Otherwise it hands resume,
        // or a closure replaying the same arguments, to Defer, and returns what Defer returns.
        bool NotAuthority()
        {
            if (ServerCharacterOperations.LocalAuthority(player)) return false;
            return ServerCharacterOperations.Defer(player, "rift-point", resume ??
                (() => Apply(player, world, run, hash, eventId, checkpoint, epoch, generation, sequence,
                    rewardRule, rewardTier)));
        }
        // The hash must be exactly 64 characters, and only the local player can be awarded.
        if (player == null || player != Player.m_localPlayer || hash == null || hash.Length != 64)
            throw new InvalidOperationException("Invalid Rift point authorization.");
        // Policy is part of the authorization.
        string proof = RiftPointGrantRules.Proof(hash, rewardRule, rewardTier);
        // A capped rule needs tier, generation, a positive sequence and an eventId; for example,
        // rule 1 with tier 0 is rejected.
        if (rewardRule != 0 && (rewardTier == 0 || generation.Length == 0 || sequence <= 0 || eventId.Length == 0))
            throw new InvalidOperationException("Capped Rift points require an exact ordered checkpoint authorization.");
        if (RiftClearAward.HasPending(player))
            throw new InvalidOperationException("Combined Rift checkpoint needs recovery; no independent point acknowledgement.");
        // While this player's staged ledger awaits its native save, nothing new is recorded.
        if (CheckpointPending(player)) return false;
        string receipt = RiftPointGrantRules.ReceiptId(world, run, eventId, checkpoint);
        if (generation.Length != 0 || sequence != 0)
        {
            player.m_customData.TryGetValue(Key, out string? ordered);
            string? rewritten = RiftClearReceiptArchive.PrepareOrdered(ordered, world, generation, sequence, receipt, proof, out bool changed);
            string pending = player.GetPlayerID() + ":" + receipt;
            // A null result means the ledger already holds this receipt, so no new points are
            // granted.
            if (rewritten == null)
            {
                // The ledger already contains this eventId/checkpoint. If its native
                // character save is still owed, every Save path replays the exact committed point.
                if (Pending.Contains(pending))
                {
                    if (NotAuthority()) return false;
                    // Replays the save with committed progress as both before and after, which
                    // writes the ledger without adding points.
                    AtlasProgress committed = AtlasCharacterSave.Get(player);
                    if (AtlasCharacterSave.CheckpointRequired)
                        AtlasCharacterSave.Commit(player, committed, committed);
                    else BankCharacterCheckpoint.Save(player);
                    CheckpointSucceeded(player, pending);
                }
                return true;
            }
            CharacterAccount account = CharacterSave.Get(player);
            AtlasProgress current = AtlasCharacterSave.Get(player);
            // Refuses to grant while an earlier Atlas checkpoint is still outstanding.
            if (AtlasCharacterSave.CheckpointRequired)
                throw new InvalidOperationException("Earlier Atlas checkpoint must finish before another Rift point.");
            // With no epoch, the grant is accepted unless the account had a full reset; with an
            // epoch, it must equal the account's epoch.
            bool accepted = epoch.Length == 0 ? !account.fullReset : epoch == account.epoch;
            // When PrepareOrdered reports no change, the rewritten ledger is staged passively with
            // no grant.
            if (!changed)
            {
                StagePassive(player, rewritten);
                return false;
            }
            // If not accepted, grant stays the current progress, so only the receipt is stored.
            AtlasProgress grant = accepted
                ? RiftPointGrantRules.Earn(current, rewardRule, rewardTier, out bool capped) : current;
            // For a capped rule, getting the same instance back from Earn means nothing was
            // earned, and the ledger is staged passively instead of committed.
            if (rewardRule != 0 && ReferenceEquals(current, grant))
            {
                StagePassive(player, rewritten);
                return false;
            }
            if (NotAuthority()) return false;
            // Added before the commit, so if the commit throws the entry stays and HasPending
            // keeps reporting the owed save.
            Pending.Add(pending);
            AtlasCharacterSave.CommitWithReceipt(player, current, grant, Key, rewritten);
            CheckpointSucceeded(player, pending);
            return true;
        }
        // The ledger has the form {"schema":1,"receipts":{receiptId: proof}}, and a missing key
        // starts an empty one.
        JObject document;
        if (player.m_customData.TryGetValue(Key, out string? raw))
        {
            // Stored text over 1,048,576 characters is rejected, and the stored value is left
            // unchanged.
            if (raw.Length > 1048576) throw new InvalidDataException("Rift point receipts exceed their native bound; retained.");
            using StringReader reader = new(raw);
            using JsonTextReader parser = new(reader) { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
            // Duplicate property names raise an error, depth is limited to 8, and date parsing is
            // off so strings stay verbatim.
            JObject root = JObject.Load(parser, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // If Read succeeds after the root object, there is trailing content, and the ledger is
            // rejected.
            if (parser.Read() || root.Value<int?>("schema") != 1 || root["receipts"] is not JObject)
                throw new InvalidDataException("Unsupported Rift point receipts; retained.");
            document = root;
        }
        else document = new JObject { ["schema"] = 1, ["receipts"] = new JObject() };
        JObject receipts = (JObject)document["receipts"]!;
        if (receipts[receipt] != null)
        {
            // An existing entry must be a string equal to this proof; any other value is treated
            // as a conflict.
            if (receipts[receipt]!.Type != JTokenType.String || receipts.Value<string>(receipt) != proof)
                throw new InvalidDataException("Conflicting Rift clear receipt; retained.");
            if (Pending.Contains(player.GetPlayerID() + ":" + receipt))
            {
                if (NotAuthority()) return false;
                if (AtlasCharacterSave.CheckpointRequired)
                    AtlasCharacterSave.Commit(player, AtlasCharacterSave.Get(player), AtlasCharacterSave.Get(player));
                else BankCharacterCheckpoint.Save(player);
                CheckpointSucceeded(player, player.GetPlayerID() + ":" + receipt);
            }
            return true;
        }
        CharacterAccount account2 = CharacterSave.Get(player);
        // True when there is no epoch and the account had a full reset, or when the epoch differs
        // from the account's. In that case Apply returns true with nothing recorded.
        bool accepted2 = epoch.Length == 0 ? account2.fullReset : epoch != account2.epoch;
        if (accepted2)
        {
            // Exact duplicate before this era's latch remains a harmless no-op.
            return true;
        }
        // The ledger holds at most 8192 receipts, and a full one is never modified.
        if (receipts.Count >= 8192) throw new InvalidDataException("Rift clear receipt archive is full; original retained.");
        AtlasProgress current2 = AtlasCharacterSave.Get(player);
        if (NotAuthority()) return false;
        // An outstanding Atlas checkpoint is flushed with unchanged progress before points are
        // earned on top of it.
        if (AtlasCharacterSave.CheckpointRequired) AtlasCharacterSave.Commit(player, current2, current2);
        AtlasProgress grant2 = RiftPointGrantRules.Earn(current2, rewardRule, rewardTier, out bool cappedLegacy);
        receipts[receipt] = proof;
        // Serialized compactly, and the grant and ledger text are committed together.
        string complete = document.ToString(Formatting.None);
        Pending.Add(player.GetPlayerID() + ":" + receipt);
        AtlasCharacterSave.CommitWithReceipt(player, current2, grant2, Key, complete);
        CheckpointSucceeded(player, player.GetPlayerID() + ":" + receipt);
        return true;
    }
}

internal static class RiftPotentialRewards
{
    /// <summary>
    /// The weak table keeps no item alive, and Prepared is only a marker showing the item was
    /// handled.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Prepared> Applied = new();
    private sealed class Prepared { }
    /// <summary>
    /// The recipe index is tied to one ObjectDB instance and its recipe count, and -1 forces a
    /// build on first use.
    /// </summary>
    private static int _recipeCount = -1;
    private static ObjectDB? _database;
    private static readonly Dictionary<GameObject, List<Recipe>> Recipes = [];
    private static float _nextWarning;
    /// <summary>
    /// Skipped for cheated runs and for actors that are neither named nor elite. The roll is seeded
    /// by run, encounter hash, actor slot, lane, list index and prefab name.
    /// </summary>
    internal static void Apply(List<ItemDrop.ItemData> items, RiftPlan plan, RiftEncounterPlan encounters,
        RiftEncounterActor actor, string run, string lane, bool cheated, ISet<ItemDrop.ItemData>? protectedItems = null)
    {
        if (cheated || (!actor.Named && !actor.Elite)) return;
        int flat = RiftPotentialRules.FlatLevels(plan.Request.Atlas);
        int chance = RiftPotentialRules.ChanceBasisPoints(plan.Request.Atlas);
        flat += EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.QualityDrops);
        ApplyFresh(items, flat, chance, (index, item) => RiftPotentialRules.RollBasisPoints(
            run, encounters.ContentHash, actor.Slot, lane, index, item.m_dropPrefab.name), protectedItems);
    }
    /// <summary>
    /// Has no actor gate and uses slot 0 with a fixed "tablet-chest" lane, so the same identity and
    /// chest give the same rolls.
    /// </summary>
    internal static void ApplyTabletChest(List<ItemDrop.ItemData> items, RiftPlan plan, string identity,
        ISet<ItemDrop.ItemData>? protectedItems = null)
    {
        int flat = RiftPotentialRules.FlatLevels(plan.Request.Atlas)
            + EmpoweredTabletRules.Aggregate(plan.Request.Empowered, EmpoweredTabletStat.QualityDrops);
        int chance = RiftPotentialRules.ChanceBasisPoints(plan.Request.Atlas);
        ApplyFresh(items, flat, chance, (index, item) => RiftPotentialRules.RollBasisPoints(
            identity, plan.ContentHash, 0, "tablet-chest", index, item.m_dropPrefab.name), protectedItems);
    }
    private static void ApplyFresh(List<ItemDrop.ItemData> items, int flat, int chance,
        Func<int, ItemDrop.ItemData, int> rollFor, ISet<ItemDrop.ItemData>? protectedItems)
    {
        // Quality-If-Present: zero-bonus construction must stay byte-identical.
        if (flat == 0 && chance == 0) return;
        // Skips null items, items with no prefab, stacks other than 1, items already handled,
        // ineligible items and protected items.
        for (int index = 0; index < items.Count; ++index)
        {
            ItemDrop.ItemData item = items[index];
            if (item == null || item.m_dropPrefab == null || item.m_stack != 1
                || Applied.TryGetValue(item, out _) || !Eligible(item) || protectedItems?.Contains(item) == true)
                continue;
            int roll = rollFor(index, item);
            // The roll that decides whether the bonus is earned is consumed unconditionally.
            if (!RiftPotentialRules.TryBonusQuality(item.m_quality, flat, chance, roll, out int quality))
            {
                Warn("Potential bonus exceeds native quality representation; exact original reward retained.");
                continue;
            }
            // Already at the bonus quality: leave the fresh item untouched.
            if (quality == item.m_quality)
            {
                // Marked so that later calls leave the item alone.
                Applied.Add(item, new());
                continue;
            }
            // The clone only serves to read the maximum durability at the new quality and is given
            // its own custom data dictionary. The real item is modified in place.
            ItemDrop.ItemData upgraded = item.Clone();
            upgraded.m_customData = new Dictionary<string, string>(
                item.m_customData ?? new Dictionary<string, string>(), StringComparer.Ordinal);
            upgraded.m_quality = quality;
            // Preserve exact relative wear through the native quality ceiling.
            float sourceMax = item.GetMaxDurability(), upgradedMax = upgraded.GetMaxDurability();
            if (!float.IsFinite(sourceMax) || sourceMax <= 0
                || !float.IsFinite(upgradedMax) || upgradedMax <= 0 || !float.IsFinite(item.m_durability))
            {
                Warn("Potential native durability is unsupported; exact original reward retained.");
                continue;
            }
            // The wear ratio carries over: 50 of 100 at a new maximum of 150 gives 75. A ratio
            // above 1 is clamped, giving exactly the new maximum.
            float durability = Mathf.Clamp01(item.m_durability / sourceMax) * upgradedMax;
            // Commit only after every native scale is known: a durability/max mismatch
            // must never resurrect a lost item at full durability.
            Applied.Add(item, new());
            item.m_quality = quality;
            item.m_durability = durability;
            // A summary cached during an unrelated earlier inspection would keep the
            // quality-0 numbers for this (partially built) container until rebuild.
            PassiveTree.ItemAffixes.Invalidate(item);
        }
    }
    /// <summary>
    /// Eligible items need a maximum quality above 1 and an enabled recipe producing their prefab
    /// with at least one upgrade resource that has an item.
    /// </summary>
    private static bool Eligible(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxQuality <= 1 || ObjectDB.instance == null) return false;
        ObjectDB database = ObjectDB.instance;
        // Workbench/container Start can construct several prefabs before
        // ObjectDB.Awake returns. A one-shot recipe snapshot froze forever in
        // that first empty window; rebuild whenever the live index grows.
        if (!ReferenceEquals(_database, database) || _recipeCount != database.m_recipes.Count)
        {
            Recipes.Clear();
            _database = database;
            _recipeCount = database.m_recipes.Count;
            // Groups recipes by produced prefab and skips recipes that have no item.
            foreach (Recipe recipe in database.m_recipes)
            {
                if (recipe?.m_item == null) continue;
                GameObject produced = recipe.m_item.gameObject;
                if (!Recipes.TryGetValue(produced, out List<Recipe>? producers))
                    Recipes.Add(produced, producers = []);
                producers.Add(recipe);
            }
        }
        // A prefab that no recipe produces is never upgraded.
        if (!Recipes.TryGetValue(item.m_dropPrefab, out List<Recipe>? indexedRecipes)) return false;
        foreach (Recipe recipe in indexedRecipes)
        {
            // Each recipe is checked again against the live fields, since the index only groups
            // them.
            if (!recipe.m_enabled || recipe.m_item == null || recipe.m_item.gameObject != item.m_dropPrefab
                || recipe.m_resources == null) continue;
            foreach (Piece.Requirement requirement in recipe.m_resources)
                if (requirement is { m_upgraderResource: true } && requirement.m_resItem != null) return true;
        }
        return false;
    }
    private static void Warn(string message)
    {
        // Logs at most once every 10 seconds of unscaled time; messages inside that window are
        // dropped.
        if (UnityEngine.Time.unscaledTime < _nextWarning) return;
        _nextWarning = UnityEngine.Time.unscaledTime + 10f;
        BeyondPlugin.Instance?.LoggerForWorld(message);
    }
}
