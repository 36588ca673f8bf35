/*
 * Rolls and publishes extra loot for a credited death of a named or elite Rift actor, and stages a
 * combined Rift-clear point and tier award on a character. Publish checks the death proof, builds
 * one native loot context, and rolls a Rare equipment lane, a Womb jewel lane and possibly a
 * tablet. It then serializes each resulting item into a bounded, digested payload and journals
 * every intent before any item is dropped into the world. RiftClearAward.Prepare checks
 * authorization and blocking state and computes the new receipt strings without mutating anything.
 * Callers then use Assign followed by CheckpointSucceeded, or StagePassive when only receipts
 * change; the static Pending set marks players whose assigned award still awaits its checkpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Beyond.Core;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Loot;
using UnityEngine;

namespace Beyond.Plugin.Integration {
/// <summary>
/// Native PoV Bloodmist corrupted-Rare equipment and Womb of Corruption
/// jewel lanes. The exact upstream pool/roll methods are reflected and
/// validated before use; their native chances, stacks, and item-drop
/// materialization remain authoritative.
/// </summary>
internal static class RiftBloodmistRewards {
  /// <summary>
  /// Resolved once when the class initializes, so a missing method fails the first use of the class
  /// as a type initializer error rather than later during a roll.
  /// </summary>
  private static readonly System.Reflection.MethodInfo GearPool =
    HarmonyLib.AccessTools.Method(typeof(PassiveTree.Loot.LootDrops), "GearPool",
                                  new Type[] { typeof(Player) })
    ?? throw new MissingMethodException("PoV Bloodmist GearPool(Player)");
  /// <summary>
  /// Its bool result decides whether the Womb jewel lane is added; it is invoked with the shared
  /// context and random stream.
  /// </summary>
  private static readonly System.Reflection.MethodInfo WombDrop =
    HarmonyLib.AccessTools.Method(typeof(PassiveTree.WombOfCorruption), "Drops",
                                  new Type[] { typeof(LootDrops.Context), typeof(System.Random) })
    ?? throw new MissingMethodException(
      "PoV Bloodmist WombOfCorruption.Drops(Context, Random)");

  /// <summary>
  /// Publish calls this after the started entry is journaled, so a failure here leaves a started
  /// entry with no completed one.
  /// </summary>
  internal static void Validate() {
    BeyondEquipmentGate.RequireRemoteRewardPool();
    var materialize = HarmonyLib.AccessTools.Method(
      typeof(LootDrops), nameof(LootDrops.Materialize),
      new Type[] { typeof(LootDrops.Context),
                   typeof(List<LootDrops.Reward>), typeof(System.Random) });
    // A missing Materialize overload yields null through ?., which never equals the expected type
    // and so also throws.
    if (GearPool.ReturnType != typeof(List<GameObject>)
        || WombDrop.ReturnType != typeof(bool)
        || materialize?.ReturnType != typeof(List<ItemDrop.ItemData>)) {
      throw new InvalidOperationException(
        "Unsupported native Bloodmist bonus reward signatures.");
    }
    // A null ObjectDB instance, missing prefab or missing ItemDrop all collapse to null and fail
    // the same check.
    var womb_prefab = ObjectDB.instance?.GetItemPrefab(
      "PT_Jewel_WombOfCorruption")?.GetComponent<ItemDrop>();
    if (womb_prefab == null) {
      throw new InvalidOperationException(
        "The native Womb of Corruption item is unavailable for Bloodmist.");
    }
  }

  internal static void Publish(RiftPlan plan, RiftEncounterPlan encounters,
                               RiftEncounterActor actor, string run, int slot,
                               long user, uint serial, long credit, bool cheated,
                               Vector3 position, Runtime.RiftCombatJournal journal,
                               bool activeDeathProof) {
    // Early ranks return without writing any journal entry.
    if (RiftTierProfile.IsEarly(plan.Request.Rank)) return;
    // The actor must sit at its own Slot index in encounters.Actors by reference, so a copied or
    // stale actor object is rejected even with a matching slot number.
    if (!RiftBloodmistRewardRules.CanBegin(actor.Named, actor.Elite,
          activeDeathProof, credit != 0, true, cheated, false)
        || actor.Slot < 0 || actor.Slot >= encounters.Actors.Count
        || !ReferenceEquals(encounters.Actors[actor.Slot], actor)
        || !RiftBossUniquePolicy.PositionValid(
             slot, position.x, position.y, position.z)) {
      throw new InvalidOperationException(
        "The exact credited Bloodmist bonus death proof is unavailable.");
    }
    // The identity links every journal entry of this death and becomes part of the native EventId.
    var identity = RiftBloodmistRewardRules.Identity(
      run, encounters.ContentHash, actor.Slot, user, serial);
    journal.Append("bloodmist-loot-started", new {
      Schema = 1, Logical = identity,
      Run = run, Quest = plan.ContentHash, Content = encounters.ContentHash,
      Actor = actor.Slot, User = user, Serial = serial,
      Credit = credit, Cheated = cheated, Position = position,
      Rank = plan.Request.Rank, executedDeath = activeDeathProof,
      basisPoints = RiftBloodmistRewardRules.ExtraRareChanceBasisPoints(
        actor.Named, actor.Elite) });
    Validate();
    // The negated comparison also treats NaN as disabled, together with zero, negative and
    // infinite drop rates.
    if (LootSystem.Disabled || !(LootSystem.DropRate > 0f)
        || float.IsInfinity(LootSystem.DropRate)) {
      journal.Append("bloodmist-loot-completed", new { Schema =
        1, Logical = identity, Outcome =
        "native-loot-disabled", Published = 0 });
      return;
    }
    // The rank's floor selects both the biome and the native loot level used below.
    int floor = RiftTierProgression.LootFloor(plan.Request.Rank);
    var context = new LootDrops.Context {
      Source = actor.Named ? "boss" : "elite", EventId =
        "rift-bloodmist:" + identity,
      Creature = actor.LootAlias ?? actor.SourcePrefab,
      Biome = FloorCatalog.Biome(floor),
      Level = FloorCatalog.LootLevel(floor), Stars = actor.NativeLevel - 1,
      Boss = actor.Named, Gate = null, Pos = position, Quantity = 1f,
      Corrupted = true, NoGear = false, Monolith = false };
    // Seeded from the first four bytes of a fresh GUID, so rolls cannot be reproduced from the
    // identity; the journal records them instead.
    var rng = new System.Random(BitConverter.ToInt32(
      System.Guid.NewGuid().ToByteArray(), 0));
    bool equipment_enabled = LootSystem.Allows(
      LootSystem.Group.WorldGear, context.Source);
    bool jewel_enabled = LootSystem.Allows(
      LootSystem.Group.WorldJewel, context.Source);
    // The roll is drawn even when equipment is disabled, which keeps the stream position of later
    // draws the same. With a chance of 500 basis points, rolls 0 to 499 hit, which is 5%.
    int roll = rng.Next(10_000);
    int chance =
      RiftBloodmistRewardRules.ExtraRareChanceBasisPoints(
        actor.Named, actor.Elite);
    bool gear = equipment_enabled && roll < chance;
    // Short-circuiting means WombDrop consumes random values only when jewels are allowed for this
    // source.
    bool womb = jewel_enabled && (bool)WombDrop.Invoke(
      null, new object[] { context, rng });
    var pending = new List<(string Lane, LootDrops.Reward Reward)>(2);
    string equipment_outcome = equipment_enabled
      ? gear ? "selected" : "chance-miss" : "native-equipment-disabled";
    if (gear) {
      List<GameObject> pool;
      // The pool is built under a lease scoped to the floor; the lease is released before
      // filtering.
      using (EquipmentLootScope.Lease scope =
               EquipmentLootScope.Context(floor))
        pool = (List<GameObject>)GearPool.Invoke(null, new object[] { null });
      // Drops null prefabs, prefabs without item data, items that cannot carry rarity, and prefabs
      // with a unique affix.
      var candidates = pool.Where(prefab => {
        var item = prefab?.GetComponent<ItemDrop>()?.m_itemData;
        return item != null && PassiveTree.Rarity.CanHave(item)
               && !PassiveTree.LootAffixes.HasUnique(prefab.name);
      }).ToArray();
      if (candidates.Length == 0) {
        equipment_outcome = "empty-native-equipment-pool";
      } else {
      // One candidate is picked uniformly; for example, with 4 candidates, rng.Next(4) yields an
      // index from 0 to 3.
      pending.Add(("corrupted-rare", new LootDrops.Reward {
        Prefab = candidates[rng.Next(candidates.Length)], Stack = 1,
        Gear = true, Rarity = PassiveTree.ItemRarity.Rare }));
      }
    }
    if (womb) {
      pending.Add(("native-womb", new LootDrops.Reward {
        Prefab = ObjectDB.instance.GetItemPrefab("PT_Jewel_WombOfCorruption"),
        Stack = 1, Unique = true,
        Rarity = PassiveTree.ItemRarity.Unique }));
    }
    // Written before materialization, so a later failure still leaves the raw rolls and chosen
    // lanes on record.
    journal.Append("bloodmist-loot-rolled", new { Schema =
      1, Logical = identity, Roll = roll,
      Chance = chance, Outcome = equipment_outcome,
      JewelEnabled = jewel_enabled, Womb = womb,
      pendingLane = pending.Select(lane => new { Lane = lane.Lane,
                                                 Prefab = lane.Reward.Prefab.name }).ToArray() });
    // The capacity covers the equipment, Womb and tablet lanes.
    var outputs = new List<(string Lane, ItemDrop.ItemData Item, byte[] Payload, string Digest)>(3);
    foreach (var lane in pending) {
      // Zero items is accepted and journaled as a loss. More than one item throws before anything
      // is published.
      var items = Materialize(context, lane.Reward, rng);
      if (items.Count > 1) throw new InvalidOperationException(
        "Native Bloodmist materialization exceeded its single-item lane; no bonus published.");
      journal.Append("bloodmist-loot-materialized", new { Schema =
        1, Logical = identity, Lane = lane.Lane,
        Prefab = lane.Reward.Prefab.name, Items = items.Count,
        Outcome = items.Count == 0 ? "no-surviving-native-bonus" : "survived" });
      // Fresh item levels are applied before the potential rewards for the lane tag, for example
      // "bloodmist:native-womb".
      foreach (var item in items)
        RiftItemLevels.ApplyFresh(item, plan.Request);
      RiftPotentialRewards.Apply(
        items, plan,
        encounters, actor, run, "bloodmist:" + lane.Lane, cheated, null);
      foreach (var item in items) {
        if (item == null || item.m_dropPrefab == null || item.m_stack != 1)
          throw new InvalidOperationException(
            "Native Bloodmist reward lacks a single saved item identity.");
        // The cheated flag read before origin stamping is written back afterwards, so stamping
        // cannot change it.
        bool native_cheated = item.m_cheated;
        BeyondItemOrigin.Created(item, "loot", run);
        item.m_cheated = native_cheated;
        var payload = NativePayload(item);
        outputs.Add((lane.Lane, item, payload, Digest(payload)));
      }
    }
    // Eligibility comes from the pending lanes, so a corrupted-rare lane that materialized no item
    // still opens the tablet roll.
    bool corrupted_rare = context.Corrupted && pending.Any(
      lane => lane.Lane == "corrupted-rare");
    bool tablet_eligible = corrupted_rare
      && LootSystem.Allows(LootSystem.Group.WorldTablet, context.Source);
    if (tablet_eligible) {
      int tablet_roll = rng.Next(10_000);
      bool tablet = EmpoweredTabletDropRules.BloodmistOpportunity(
        plan.Request.Rank, tablet_eligible, cheated, tablet_roll);
      journal.Append("bloodmist-tablet-rolled", new { Schema =
        1, Logical = identity,
        Roll = tablet_roll, Chance = 200, Outcome = tablet });
      if (tablet) {
        try {
          // The base tier is drawn from the same stream, after the tablet roll.
          int baseTier = EmpoweredTabletDropRules.RollBaseTier(
            plan.Request.Rank, rng);
          PassiveTree.ItemCorruption.Outcome corruptionOutcome;
          var tabletItem = EmpoweredTabletRunes.CreateCorruptedRareDrop(
            baseTier, rng, out corruptionOutcome);
          journal.Append("bloodmist-tablet-materialized", new { Schema =
            1, Logical = identity,
            BaseTier = baseTier, Outcome = corruptionOutcome.ToString(),
            Items = tabletItem == null ? 0 : 1 });
          if (tabletItem != null) {
            bool tabletCheated = tabletItem.m_cheated;
            BeyondItemOrigin.Created(tabletItem, "loot", run);
            tabletItem.m_cheated = tabletCheated;
            var payload = NativePayload(tabletItem);
            outputs.Add(("corrupted-tablet", tabletItem, payload,
                         Digest(payload)));
          }
        } catch (Exception problem) {
          // A serialization/materialization fault must not replay or merge:
          // the roll remains durable, no tablet is published, and all other
          // native bonus outputs continue.
          journal.Append("bloodmist-tablet-unavailable", new { Schema =
            1, Logical = identity,
            Outcome = "unpublished-preparation-failed" });
          BeyondPlugin.Instance?.LoggerForWorld(
            "Bloodmist Tablet preparation failed without a reroll or redrop: "
            + problem.GetBaseException().Message);
        }
      }
    }
    // Durably prove the intent before the first real entity can vanish.
    for (int index = 0; index < outputs.Count; index++) {
      var output = outputs[index];
      // Each entry carries the full base64 payload and its digest. Format 110 matches the leading
      // byte written by NativePayload.
      journal.Append("bloodmist-loot-intent", new { Schema =
        1, Logical = identity,
        Index = index, Run = run, Content = encounters.ContentHash,
        Actor = actor.Slot, User = user, Serial = serial, Credit = credit,
        Position = position, Lane = output.Lane,
        Prefab = output.Item.m_dropPrefab.name, Format = 110,
        Payload = Convert.ToBase64String(output.Payload),
        PayloadDigest = output.Digest });
    }
    // Items are spaced 0.35 units apart along x, 0.5 units above the death position; index 2 lands
    // 0.7 units to the right.
    for (int index = 0; index < outputs.Count; index++) {
      var output = outputs[index];
      var drop = ItemDrop.DropItem(output.Item, 1,
        position + Vector3.up * 0.5f + Vector3.right * (index * 0.35f),
        Quaternion.identity);
      var netView = drop?.GetComponent<ZNetView>();
      // A throw here leaves earlier outputs published and later ones recorded only as intents,
      // with no completed entry.
      if (netView == null || !netView.IsValid())
        throw new InvalidOperationException(
          "Bloodmist bonus publication lacks native network proof; no automatic redrop is permitted.");
      var zdo = netView.GetZDO();
      // Re-serializing the dropped item gives a digest that can be compared with the intent digest
      // for the same index.
      journal.Append("bloodmist-loot-published", new { Schema =
        1, Logical = identity, Index = index,
        Lane = output.Lane, PublicationUser = zdo.m_uid.UserID,
        PublicationSerial = zdo.m_uid.ID,
        Prefab = drop.m_itemData.m_dropPrefab.name, output.Digest,
        ItemDigest = Digest(NativePayload(drop.m_itemData)) });
    }
    journal.Append("bloodmist-loot-completed", new { Schema =
      1, Logical = identity,
      Outcome = "native-attempt-finished", Published = outputs.Count });
  }

  /// <summary>
  /// Runs one reward through native materialization so that both the System and Unity random
  /// sources follow the caller's stream.
  /// </summary>
  private static List<ItemDrop.ItemData> Materialize(
      LootDrops.Context context, LootDrops.Reward reward, System.Random rng) {
    // Seed UnityEngine.Random from the caller's stream and restore its
    // previous state afterwards.
    var unity_state = UnityEngine.Random.state;
    try {
      // The Unity seed is taken from rng, and the finally block restores the previous Unity state
      // even when materialization throws.
      UnityEngine.Random.InitState(rng.Next());
      return LootDrops.Materialize(context,
        new List<LootDrops.Reward> { reward }, rng);
    } finally { UnityEngine.Random.state = unity_state; }
  }

  /// <summary>
  /// Every payload is built before the first drop, so the 4096-byte bound stops the publication
  /// before any item exists in the world.
  /// </summary>
  private static byte[] NativePayload(ItemDrop.ItemData item) {
    var package = new ZPackage();
    package.Write((byte)110);
    item.Save(package);
    byte[] payload = package.GetArray();
    if (payload.Length > 4096) throw new InvalidOperationException(
      "Native Bloodmist reward evidence exceeds its bound; no physical reward was published.");
    return payload;
  }

  /// <summary>
  /// Produces 64 lowercase hex characters with the separators removed.
  /// </summary>
  private static string Digest(byte[] bytes) {
    using (var sha = System.Security.Cryptography.SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "")
        .ToLowerInvariant();
  }
}

internal static class RiftClearAward {
  /// <summary>
  /// Holds players whose award has been assigned but whose checkpoint is not yet confirmed. Assign
  /// adds to it; CompleteCheckpoint and NativeLoaded remove from it.
  /// </summary>
  private static readonly HashSet<Player> Pending = new HashSet<Player>();

  internal static bool HasPending(Player player) {
    return Pending.Contains(player);
  }

  /// <summary>
  /// Removes the same player object and any entry with the same nonzero player ID. An ID of 0
  /// matches only by reference.
  /// </summary>
  internal static void NativeLoaded(Player player) {
    long character = player.GetPlayerID();
    Pending.RemoveWhere(owner => ReferenceEquals(owner, player)
      || (owner != null && character != 0 && owner.GetPlayerID() == character));
  }

  /// <summary>
  /// True when a requested point or tier lane still awaits its own checkpoint.
  /// </summary>
  internal static bool PassivePending(Player player, RiftClearGrant grant) {
    return (grant.point && RiftPointAward.CheckpointPending(player))
      || (grant.tier && RiftTierAward.CheckpointPending(player));
  }

  /// <summary>
  /// Performs only checks and receipt computation; nothing on the player changes until
  /// Prepared.Assign or StagePassive runs.
  /// </summary>
  internal static Prepared Prepare(
      Player player, CommerceOperation op, RiftClearGrant grant) {
    if (player == null || !ReferenceEquals(player, Player.m_localPlayer)
        || grant == null || !grant.Matches(op)
        || grant.world != ZNet.instance.GetWorldUID()
        || grant.character != player.GetPlayerID()) {
      throw new InvalidOperationException("Invalid combined Rift clear authorization.");
    }
    CharacterAccount account = CharacterSave.Get(player);
    AtlasProgress original = AtlasCharacterSave.Get(player);
    // Any earlier combined, point or tier award that is still pending blocks a new one.
    if (!CharacterSave.Checkpointed || AtlasCharacterSave.CheckpointRequired
        || HasPending(player) || RiftPointAward.HasPending(player)
        || RiftTierAward.HasPending(player)
        || RiftPointAward.CheckpointPending(player)
        || RiftTierAward.CheckpointPending(player)) {
      throw new InvalidOperationException(
        "An earlier character/Atlas checkpoint is unconfirmed; evidence retained.");
    }
    if (BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player)
        || ProphecyService.InventoryBlocked(player)
        || Pov6IslandTransactions.Blocked(player)
        || AtlasRespecIntent.Blocked(player)) {
      throw new InvalidOperationException(
        "An existing owner operation needs recovery before the combined Rift checkpoint.");
    }
    // The grant epoch and the operation must both match the live account's epoch.
    if (!account.Valid || !CharacterSave.Checkpointed
        || grant.epoch != account.epoch
        || !op.AcceptsEpoch(account)) {
      throw new InvalidOperationException(
        "Combined Rift clear epoch differs from the native character.");
    }
    if (AtlasCharacterSave.CheckpointRequired) {
      throw new InvalidOperationException("Atlas checkpoint is unconfirmed; original retained.");
    }
    AtlasCharacterSave.PreparedReceipt point = null;
    string nextPoint = null;
    bool awardPoint = false;
    // The point lane builds an Atlas receipt from world, run, event and checkpoint, together with
    // a proof over the hash, rule and tier.
    if (grant.point) {
      string pointId = RiftPointGrantRules.ReceiptId(
        grant.world, grant.run, grant.eventId, grant.checkpoint);
      string pointProof = RiftPointGrantRules.Proof(
        grant.hash, grant.rewardRule, grant.rewardTier);
      nextPoint = PrepareReceipt(player, "mellarel.beyond.rift.points.v1", pointId,
        pointProof, grant, grant.pointSequence, out string pointOriginal,
        out bool pointAward);
      AtlasProgress next = original;
      if (pointAward) {
        next = RiftPointGrantRules.Earn(original, grant.rewardRule,
            grant.rewardTier, out _);
      }
      // With rule 0, a newly recorded receipt alone counts as an award. Otherwise the award counts
      // only if Earn returned a different progress object; an unchanged reference means nothing
      // was earned.
      awardPoint = grant.rewardRule == 0
        ? pointAward : !ReferenceEquals(original, next);
      // A PreparedReceipt is created only when the receipt string actually changes.
      if (nextPoint != null)
        point = AtlasCharacterSave.PrepareWithReceipt(
          player, original, next, "mellarel.beyond.rift.points.v1", nextPoint);
    }
    string oldTier = null, nextTier = null;
    bool awardTier = false;
    if (grant.tier) {
      // The tier receipt id is the invariant-culture world number, a colon and the event id, for
      // example "42:e1".
      string tierId = grant.world.ToString(
        System.Globalization.CultureInfo.InvariantCulture) + ":" + grant.eventId;
      nextTier = PrepareReceipt(player, "mellarel.beyond.rift.tiers.v1", tierId,
        grant.hash + ":" + grant.sourceTier, grant, grant.tierSequence,
        out oldTier, out awardTier);
    }
    return new Prepared(player, account, grant.epoch, point, nextPoint,
        awardPoint, oldTier, nextTier, grant.sourceTier, awardTier);
  }

  /// <summary>
  /// Returns the next receipt string for key, or null when no new receipt is needed, and outputs
  /// the current string for later comparison.
  /// </summary>
  private static string PrepareReceipt(
      Player player, string key, string id, string proof, RiftClearGrant grant,
      long sequence, out string original, out bool award) {
    player.m_customData.TryGetValue(key, out string receipts);
    original = receipts;
    // A non-empty generation or a nonzero sequence selects the ordered archive. Otherwise award is
    // simply whether a new string was produced.
    if (grant.generation.Length != 0 || sequence != 0) {
      return RiftClearReceiptArchive.PrepareOrdered(
        receipts, grant.world, grant.generation, sequence, id, proof, out award);
    }
    string pending = RiftClearReceiptArchive.Prepare(receipts, id, proof);
    award = pending != null;
    return pending;
  }

  /// <summary>
  /// A one-shot snapshot of a prepared award. _assigned and _finished stop it from being applied
  /// twice.
  /// </summary>
  internal sealed class Prepared {
    private readonly Player _player;
    private readonly CharacterAccount _account;
    private readonly string _epoch;
    private readonly AtlasCharacterSave.PreparedReceipt _point;
    private readonly string _nextPoint;
    private readonly string _oldTier, _nextTier;
    private readonly int _oldHighest;
    private readonly int _sourceTier;
    private readonly bool _awardTier;
    private readonly bool _awardPoint;
    private bool _assigned, _finished;

    /// <summary>
    /// MigrationOnly means receipts change but neither a point nor a tier is awarded.
    /// </summary>
    internal bool Changed {
      get { return _point != null || _nextTier != null; }
    }

    internal bool MigrationOnly {
      get { return Changed && !_awardPoint && !_awardTier; }
    }

    internal Prepared(
        Player player, CharacterAccount account, string epoch,
        AtlasCharacterSave.PreparedReceipt point, string nextPoint,
        bool awardPoint, string oldTier, string nextTier, int source,
        bool award) {
      _player = player; _account = account; _epoch = epoch; _point = point;
      _nextPoint = nextPoint;
      _awardPoint = awardPoint;
      _oldTier = oldTier; _nextTier = nextTier; _sourceTier = source;
      // The highest tier is captured now so Validate can detect a tier change made between Prepare
      // and mutation.
      _oldHighest = account.HighestRiftTier; _awardTier = award;
    }

    /// <summary>
    /// Rechecks, at mutation time, everything Prepare relied on, including the exact tier receipt
    /// string read then.
    /// </summary>
    private void Validate() {
      if (_assigned || _finished || !ReferenceEquals(_player, Player.m_localPlayer)
          || !ReferenceEquals(CharacterSave.Get(_player), _account)
          || _account.epoch != _epoch || _account.HighestRiftTier != _oldHighest
          || !CharacterSave.Checkpointed
          || AtlasCharacterSave.CheckpointRequired || HasPending(_player)
          || RiftPointAward.CheckpointPending(_player)
          || RiftTierAward.CheckpointPending(_player)) {
        throw new InvalidOperationException(
          "Combined Rift award changed before mutation; original evidence retained.");
      }
      _point?.Validate();
      if (_nextTier != null) {
        _player.m_customData.TryGetValue("mellarel.beyond.rift.tiers.v1",
                                         out string current);
        if (current != _oldTier) throw new InvalidOperationException(
          "Tier receipt changed before the combined checkpoint; no replay.");
      }
    }

    /// <summary>
    /// Only for migration-only changes; it marks the award finished without ever adding the player
    /// to Pending.
    /// </summary>
    internal void StagePassive() {
      Validate();
      if (!MigrationOnly) throw new InvalidOperationException(
        "A newly earned Rift grant requires its real native checkpoint.");
      if (_nextPoint != null)
        RiftPointAward.StagePassive(_player, _nextPoint);
      if (_nextTier != null)
        RiftTierAward.StagePassive(_player, _nextTier);
      _finished = true;
    }

    /// <summary>
    /// The player is added to Pending before any mutation, so a failure partway through still
    /// leaves the player marked pending.
    /// </summary>
    internal void Assign() {
      Validate();
      Pending.Add(_player); _assigned = true;
      _point?.Assign();
      if (_nextTier != null) {
        if (_awardTier)
          _account.WithRiftTierClear(_sourceTier);
        _player.m_customData["mellarel.beyond.rift.tiers.v1"] = _nextTier;
      }
    }

    /// <summary>
    /// With local authority the checkpoint completes now; otherwise completion is deferred until
    /// the server reports the change as durable.
    /// </summary>
    internal void CheckpointSucceeded() {
      if (ServerCharacterOperations.LocalAuthority(_player)) {
        CompleteCheckpoint();
      } else {
        ServerCharacterOperations.AfterDurable(CompleteCheckpoint);
      }
    }

    /// <summary>
    /// Requires a prior Assign. It finishes the point receipt, then clears the player's Pending
    /// mark.
    /// </summary>
    private void CompleteCheckpoint() {
      if (!_assigned || _finished || !ReferenceEquals(_player, Player.m_localPlayer)
          || !CharacterSave.Checkpointed)
        throw new InvalidOperationException(
          "Combined Rift checkpoint has not completed; no acknowledgement.");
      _point?.CheckpointSucceeded();
      _finished = true;
      Pending.Remove(_player);
    }
  }

}
}
