/*
 * Awards Rift points and records each award as a receipt in a JSON document kept in the player's
 * custom data under Key. Apply validates the authorization, then takes one of two paths: an
 * ordered path that passes the document to RiftClearReceiptArchive.PrepareOrdered, or a flat path
 * that parses and extends a schema-1 receipts object itself. Both paths add a playerId-prefixed
 * marker to Pending before committing progress and receipt together, and remove it once the
 * checkpoint is local or durable. When a receipt is not committed, StagePassive writes it into
 * custom data and waits for the game's own character save. CheckpointPending rolls that write back
 * if the wait lapses or the player or world changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration;

internal static class RiftPointAward
{
  /// <summary>
  /// Custom-data key of the receipt document; the staging code, the ordered path and the flat path
  /// all read and write this single entry.
  /// </summary>
  internal const string Key = "mellarel.beyond.rift.points.v1";
  /// <summary>
  /// Entries are "playerId:receiptId" and stay from before a commit until its checkpoint succeeds,
  /// so one left by a throwing commit makes HasPending true and makes a repeat Apply redo the
  /// checkpoint.
  /// </summary>
  private static readonly HashSet<string> Pending = new HashSet<string>();
  /// <summary>
  /// These fields describe one staged receipt write: whose custom data holds it, the staged text,
  /// the value it replaced (null when the key was absent), the world it was staged in, and whether
  /// a recovery checkpoint already saved it.
  /// </summary>
  private static Player _passiveOwner;
  private static string _passiveRaw;
  private static string _passiveBefore;
  private static long _passiveWorld;
  private static bool _passiveRecoverySaved;

  /// <summary>
  /// Discards a stale stage before reporting: it is dropped when the local player changed, the
  /// world UID changed (0 without ZNet), or the observer no longer waits for that text. Example:
  /// staged in world 5 and now in world 7, so it is cleared. Returns true only for a surviving
  /// stage owned by player.
  /// </summary>
  internal static bool CheckpointPending(Player player)
  {
    long worldUid = (UnityEngine.Object) ZNet.instance == (UnityEngine.Object) null ? 0L : ZNet.instance.GetWorldUID();
    if ((object) _passiveOwner != (object) Player.m_localPlayer || _passiveWorld != worldUid || (UnityEngine.Object) _passiveOwner != (UnityEngine.Object) null && _passiveRaw != null && !NativeCharacterSaveObserver.Waiting(_passiveOwner, Key, _passiveRaw))
    {
      string str;
      // Restores only while the key still holds exactly the staged text, so a value written later
      // is not overwritten; a null before means the key did not exist, so it is removed.
      if ((object) _passiveOwner == (object) Player.m_localPlayer && (UnityEngine.Object) _passiveOwner != (UnityEngine.Object) null && _passiveRaw != null && _passiveOwner.m_customData.TryGetValue(Key, out str) && str == _passiveRaw)
      {
        if (_passiveBefore == null)
          _passiveOwner.m_customData.Remove(Key);
        else
          _passiveOwner.m_customData[Key] = _passiveBefore;
      }
      ClearPassive();
    }
    return (object) _passiveOwner == (object) player && _passiveRaw != null;
  }

  private static void ClearPassive()
  {
    _passiveOwner = (Player) null;
    _passiveRaw = (string) null;
    _passiveBefore = (string) null;
    _passiveWorld = 0L;
    _passiveRecoverySaved = false;
  }

  /// <summary>
  /// Called with a freshly loaded player: its pending markers are dropped, and so is a stage held
  /// by the same object or, for a nonzero id, the same player id.
  /// </summary>
  internal static void NativeLoaded(Player player)
  {
    long playerId = player.GetPlayerID();
    string prefix = playerId.ToString() + ":";
    Pending.RemoveWhere((Predicate<string>) (pending => pending.StartsWith(prefix, StringComparison.Ordinal)));
    if ((object) _passiveOwner == (object) player || playerId != 0L && (UnityEngine.Object) _passiveOwner != (UnityEngine.Object) null && _passiveOwner.GetPlayerID() == playerId)
      ClearPassive();
  }

  internal static void StagePassive(Player player, string raw)
  {
    // Throws when a live stage for this player remains; CheckpointPending discards a stale one
    // first.
    if (CheckpointPending(player))
      throw new InvalidOperationException("An earlier Rift receipt migration awaits an existing native save.");
    string before;
    player.m_customData.TryGetValue(Key, out before);
    long world = (UnityEngine.Object) ZNet.instance == (UnityEngine.Object) null ? 0L : ZNet.instance.GetWorldUID();
    player.m_customData[Key] = raw;
    _passiveOwner = player;
    _passiveRaw = raw;
    _passiveBefore = before;
    _passiveWorld = world;
    _passiveRecoverySaved = false;
    try
    {
      // The callback clears the stage only if it is still this exact stage, so a newer stage for
      // the same player is left alone.
      NativeCharacterSaveObserver.Wait(player, Key, raw, (Action) (() =>
      {
        if ((object) _passiveOwner != (object) player || _passiveRaw != raw || _passiveWorld != world)
          return;
        ClearPassive();
      }));
    }
    catch
    {
      // If the wait cannot be registered, the custom data is put back and the stage forgotten
      // before the exception propagates.
      if (before == null)
        player.m_customData.Remove(Key);
      else
        player.m_customData[Key] = before;
      ClearPassive();
      throw;
    }
  }

  internal static bool HasPending(Player player)
  {
    string prefix = player.GetPlayerID().ToString() + ":";
    foreach (string pendingReceipt in Pending)
    {
      if (pendingReceipt.StartsWith(prefix, StringComparison.Ordinal))
        return true;
    }
    return false;
  }

  /// <summary>
  /// With local authority the save is already final; otherwise the marker stays until the server
  /// reports the write durable.
  /// </summary>
  private static void CheckpointSucceeded(Player player, string pending)
  {
    if (ServerCharacterOperations.LocalAuthority(player))
    {
      Pending.Remove(pending);
    }
    else
    {
      ServerCharacterOperations.AfterDurable((Action) (() => Pending.Remove(pending)));
    }
  }

  /// <summary>
  /// Returns false at once under local authority; otherwise returns Defer's result, where true
  /// makes the caller stop and return false. The deferred action is resume, or a replay of Apply
  /// with the same arguments and no resume.
  /// </summary>
  private static bool LocalNativeCheckpointRequired(Player player, System.Action resume, long world, string run, string hash, string eventId, long checkpoint, string epoch, string generation, long sequence, int rewardRule, int rewardTier, bool recoveryCheckpoint)
  {
    if (ServerCharacterOperations.LocalAuthority(player))
      return false;
    return ServerCharacterOperations.Defer(player, "rift-point", resume ?? (Action) (() => Apply(player, world, run, hash, eventId, checkpoint, epoch, generation, sequence, rewardRule, rewardTier, null, recoveryCheckpoint)));
  }

  /// <summary>
  /// Empty event id and checkpoint -1 with default generation and sequence send this call down the
  /// flat receipts path.
  /// </summary>
  internal static void Apply(Player player, long world, string run, string hash) => Apply(player, world, run, hash, string.Empty, -1L);

  /// <summary>
  /// Returns true when the receipt is recorded (now or earlier) or skipped for an old epoch, and
  /// false when the work was staged, deferred or left to a pending native save.
  /// </summary>
  internal static bool Apply(Player player, long world, string run, string hash, string eventId, long checkpoint, string epoch = "", string generation = "", long sequence = 0, int rewardRule = 0, int rewardTier = 0, System.Action resume = null, bool recoveryCheckpoint = false)
  {
    if ((UnityEngine.Object) player == (UnityEngine.Object) null || (UnityEngine.Object) player != (UnityEngine.Object) Player.m_localPlayer || hash == null || hash.Length != 64)
      throw new InvalidOperationException("Invalid Rift point authorization.");
    string proof = RiftPointGrantRules.Proof(hash, rewardRule, rewardTier);
    // Example: rewardRule 2 with tier 0, or with an empty generation, is rejected before any state
    // changes.
    if (rewardRule != 0 && (rewardTier == 0 || generation.Length == 0 || sequence <= 0L || eventId.Length == 0))
      throw new InvalidOperationException("Capped Rift points require an exact ordered checkpoint authorization.");
    // A recovery may omit the event id only for an uncapped award with checkpoint -1.
    if (recoveryCheckpoint && (generation.Length == 0 || sequence <= 0L || eventId.Length == 0 && (rewardRule != 0 || checkpoint != -1L)))
      throw new InvalidOperationException("Rift progress recovery requires an exact ordered checkpoint authorization.");
    if (RiftClearAward.HasPending(player))
      throw new InvalidOperationException("Combined Rift checkpoint needs recovery; no independent point acknowledgement.");
    string id = RiftPointGrantRules.ReceiptId(world, run, eventId, checkpoint);
    if (CheckpointPending(player))
    {
      // While a stage is outstanding, the one action taken is a single extra save for a recovery
      // checkpoint for which PrepareOrdered returns null against the staged text; the flag limits
      // it to one per stage.
      if (recoveryCheckpoint && !_passiveRecoverySaved && _passiveRaw != null && RiftClearReceiptArchive.PrepareOrdered(_passiveRaw, world, generation, sequence, id, proof, out bool already) == null)
      {
        if (LocalNativeCheckpointRequired(player, resume, world, run, hash, eventId, checkpoint, epoch, generation, sequence, rewardRule, rewardTier, recoveryCheckpoint))
          return false;
        string staged = _passiveRaw;
        _passiveRecoverySaved = true;
        try
        {
          BankCharacterCheckpoint.Save(player);
        }
        catch
        {
          // The flag is cleared only if the same stage is still current, so a retry can save
          // again.
          if ((object) _passiveOwner == (object) player && _passiveRaw == staged)
            _passiveRecoverySaved = false;
          throw;
        }
      }
      return false;
    }
    // Ordered receipts: PrepareOrdered returns replacement document text, or null, which takes the
    // no-write branch below.
    if (generation.Length != 0 || sequence != 0L)
    {
      player.m_customData.TryGetValue(Key, out string receiptDocument);
      string replacement = RiftClearReceiptArchive.PrepareOrdered(receiptDocument, world, generation, sequence, id, proof, out bool already);
      string pendingId = player.GetPlayerID().ToString() + ":" + id;
      if (replacement == null)
      {
        // A surviving marker means an earlier commit for this receipt never reached
        // CheckpointSucceeded, so the checkpoint is repeated with unchanged progress.
        if (Pending.Contains(pendingId))
        {
          if (LocalNativeCheckpointRequired(player, resume, world, run, hash, eventId, checkpoint, epoch, generation, sequence, rewardRule, rewardTier, recoveryCheckpoint))
            return false;
          AtlasProgress unchanged = AtlasCharacterSave.Get(player);
          if (AtlasCharacterSave.CheckpointRequired)
            AtlasCharacterSave.Commit(player, unchanged, unchanged);
          else
            BankCharacterCheckpoint.Save(player);
          CheckpointSucceeded(player, pendingId);
        }
        return true;
      }
      CharacterAccount characters = CharacterSave.Get(player);
      AtlasProgress progress = AtlasCharacterSave.Get(player);
      if (AtlasCharacterSave.CheckpointRequired)
        throw new InvalidOperationException("Earlier Atlas checkpoint must finish before another Rift point.");
      bool current = RiftRewardRecoveryRules.AcceptsProgress(epoch, characters);
      // Without already or a recovery flag the receipt is only staged for the game's own save and
      // no points are earned.
      if (!already && !recoveryCheckpoint)
      {
        StagePassive(player, replacement);
        return false;
      }
      // Points are earned only when already is set and the epoch still accepts progress; otherwise
      // progress is committed unchanged along with the receipt.
      AtlasProgress next = already && current ? RiftPointGrantRules.Earn(progress, rewardRule, rewardTier, out bool _) : progress;
      // Earn returning the same object means a capped award changed nothing, so the receipt is
      // staged instead of committed.
      if (!recoveryCheckpoint && rewardRule != 0 && (object) progress == (object) next)
      {
        StagePassive(player, replacement);
        return false;
      }
      if (LocalNativeCheckpointRequired(player, resume, world, run, hash, eventId, checkpoint, epoch, generation, sequence, rewardRule, rewardTier, recoveryCheckpoint))
        return false;
      // The marker goes in before the commit so a throwing commit leaves it in place.
      Pending.Add(pendingId);
      AtlasCharacterSave.CommitWithReceipt(player, progress, next, Key, replacement);
      CheckpointSucceeded(player, pendingId);
      return true;
    }
    JObject receipts;
    if (player.m_customData.TryGetValue(Key, out string raw))
    {
      // Oversized (over 1048576 characters) or malformed text throws, and the stored value is left
      // untouched.
      if (raw.Length > 1048576)
        throw new InvalidDataException("Rift point receipts exceed their native bound; retained.");
      using (StringReader text = new StringReader(raw))
      {
        // Depth 8 limits nesting, dates stay strings, duplicate keys throw, and reader.Read()
        // returning true rejects trailing content after the object.
        using (JsonTextReader reader = new JsonTextReader((TextReader) text)
        {
          MaxDepth = new int?(8),
          DateParseHandling = DateParseHandling.None
        })
        {
          receipts = JObject.Load((JsonReader) reader, new JsonLoadSettings()
          {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
          });
          if (reader.Read() || receipts.Value<int?>((object) "schema").GetValueOrDefault() != 1 || !(receipts[(object) "receipts"] is JObject))
            throw new InvalidDataException("Unsupported Rift point receipts; retained.");
        }
      }
    }
    else
      receipts = new JObject()
      {
        ["schema"] = (JToken) 1,
        ["receipts"] = (JToken) new JObject()
      };
    JObject container = (JObject) receipts[(object) "receipts"];
    // An existing receipt must be the same proof string; any other value or type throws instead of
    // being replaced.
    if (container[(object) id] != null)
    {
      JToken existing = container[(object) id];
      if (existing == null || existing.Type != JTokenType.String || container.Value<string>((object) id) != proof)
        throw new InvalidDataException("Conflicting Rift clear receipt; retained.");
      if (Pending.Contains(player.GetPlayerID().ToString() + ":" + id))
      {
        if (LocalNativeCheckpointRequired(player, resume, world, run, hash, eventId, checkpoint, epoch, generation, sequence, rewardRule, rewardTier, recoveryCheckpoint))
          return false;
        if (AtlasCharacterSave.CheckpointRequired)
          AtlasCharacterSave.Commit(player, AtlasCharacterSave.Get(player), AtlasCharacterSave.Get(player));
        else
          BankCharacterCheckpoint.Save(player);
        CheckpointSucceeded(player, player.GetPlayerID().ToString() + ":" + id);
      }
      return true;
    }
    CharacterAccount characters1 = CharacterSave.Get(player);
    // With no epoch given, a character after a full reset gets nothing; with one, only a matching
    // epoch earns. Both skips return true so the caller does not retry.
    if (epoch.Length == 0 ? characters1.fullReset : epoch != characters1.epoch)
      return true;
    // Caps the archive at 8192 receipts; the 8193rd throws before anything is written.
    if (container.Count >= 8192)
      throw new InvalidDataException("Rift clear receipt archive is full; original retained.");
    AtlasProgress current1 = AtlasCharacterSave.Get(player);
    if (LocalNativeCheckpointRequired(player, resume, world, run, hash, eventId, checkpoint, epoch, generation, sequence, rewardRule, rewardTier, recoveryCheckpoint))
      return false;
    // An earlier Atlas checkpoint is flushed with unchanged progress before the award is built on
    // current1.
    if (AtlasCharacterSave.CheckpointRequired)
      AtlasCharacterSave.Commit(player, current1, current1);
    AtlasProgress next1 = RiftPointGrantRules.Earn(current1, rewardRule, rewardTier, out bool _);
    container[(object) id] = (JToken) proof;
    // Serialized compactly and committed together with the new progress.
    string replacement1 = receipts.ToString(Formatting.None);
    string pendingId1 = player.GetPlayerID().ToString() + ":" + id;
    Pending.Add(pendingId1);
    AtlasCharacterSave.CommitWithReceipt(player, current1, next1, Key, replacement1);
    CheckpointSucceeded(player, player.GetPlayerID().ToString() + ":" + id);
    return true;
  }
}
