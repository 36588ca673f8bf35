/*
 * Runs a one-time quest altar restoration of an item for the local player, guarded by an intent
 * file on disk so that an interrupted change is recovered and never replayed. Confirm prepares the
 * change and asks the quest service for a claim. Granted and ApplyGranted write the intent, apply
 * the change and checkpoint, then report success once the save is durable; Acknowledged deletes
 * the intent. Tick drives timeouts, resends and the one-time startup recovery, which matches the
 * live inventory against the stored before and after states. All state is static, belongs to one
 * player and world, and ContextChanged resets it when either changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal static class QuestAltarService {
  /// <summary>
  /// Player the static state belongs to; most entry points compare it with the local player and
  /// reset on a mismatch.
  /// </summary>
  static Player _owner;
  /// <summary>
  /// World UID captured at context change, 0 when no world is loaded; deferred callbacks compare it
  /// with the current world before acting.
  /// </summary>
  static long _world;
  /// <summary>
  /// _blocked stops new altar use while an intent or temp file exists or recovery failed;
  /// _recoveryChecked limits startup recovery to once per context.
  /// </summary>
  static bool _blocked, _recoveryChecked;
  /// <summary>
  /// Pending prepared change, set from Confirm until success is acknowledged, the grant is declined
  /// or times out, or the attempt fails before mutation.
  /// </summary>
  static Beyond.Plugin.Integration.QuestForgingPotential.Prepared _prepared;
  static bool _checkpointed, _grantReceived, _recovering;
  /// <summary>
  /// Unscaled-time marks: next resend of the result or resolve message (1 s apart), the 15 s grant
  /// timeout, and the 3 s throttle on path resolution.
  /// </summary>
  static float _nextAck, _grantDeadline, _nextPath;
  static float _nextBlockerReport;
  /// <summary>
  /// Byte bound on intent evidence, checked both when writing and when reading it back during
  /// recovery.
  /// </summary>
  const int MaximumEvidence = 9 * 1024 * 1024;
  /// <summary>
  /// _intentRaw is the exact JSON written to disk; RetireIntent deletes the file only if its text
  /// still equals this string.
  /// </summary>
  static string _run = "", _token = "", _attempt = "", _path = "", _intentRaw = "";
  internal static string Notice { get; private set; } = "";
  internal static bool Busy => _prepared != null || _blocked;

  /// <summary>
  /// Clears every attempt field but leaves files alone, so ResolvePath blocks again if an earlier
  /// intent remains.
  /// </summary>
  internal static void ContextChanged() {
    QuestAltarView.Dispose();
    _owner = Player.m_localPlayer;
    _world = ZNet.instance?.GetWorld() == null ? 0 : ZNet.instance.GetWorldUID();
    _prepared = null; _intentRaw = _attempt = _token = _run = ""; _recovering = _grantReceived = _checkpointed = false;
    _recoveryChecked = _blocked = false;
    _path = ""; _nextPath = 0f; Notice = "";
    // Without a player id there is no character folder, so the path stays empty and Tick retries.
    if (_owner == null || _owner.GetPlayerID() == 0) return;
    ResolvePath();
  }

  static void ResolvePath() {
    // Calls within 3 s of the previous attempt do nothing.
    if (Time.unscaledTime < _nextPath) return;
    _nextPath = Time.unscaledTime + 3f;
    // Without local authority or a ready server character the storage location is not resolved
    // yet; blocking here makes Tick retry later.
    if (_owner == null || (!ServerCharacterOperations.LocalAuthority(_owner) && !ServerCharacterOperations.Ready(_owner))) { _blocked = true; return; }
    try {
      _path = Path.Combine(BeyondDataPaths.Character(_owner.GetPlayerID()), "quest-altar.json");
      // Keeps the path plus ".tmp" under 260 characters; for example, a 256-character path gives
      // 260 and throws.
      if (_path.Length + 4 >= 260) throw new IOException("Altar recovery path exceeds the native path budget.");
      StoragePathGuard.RejectLinks(_path); StoragePathGuard.RejectLinks(_path + ".tmp");
      // Any leftover intent or temp file from an earlier session blocks use until recovery
      // resolves it.
      _blocked = File.Exists(_path) || File.Exists(_path + ".tmp");
    } catch (Exception e) { _path = ""; _blocked = true; Warn(e); }
  }

  internal static bool InventoryBlocked(Player player) {
    // Only the local player's inventory is guarded; other players are never blocked here.
    if (player != Player.m_localPlayer) return false;
    if (_owner != player) ContextChanged();
    return _blocked || _prepared != null;
  }

  internal static bool CanUse(out string reason) {
    if (_owner != Player.m_localPlayer) ContextChanged();
    // Default reason, left in place when the only obstacle is a pending change.
    reason = L.Text("Finish or recover the current altar restoration first.");
    // An empty path means storage was never resolved; otherwise a file exists or recovery failed.
    if (_blocked) { reason = _path.Length == 0 ? L.Text("The altar recovery storage is not ready. Wait for character loading or check the current recovery warning.") : L.Text("An unfinished altar operation needs exact recovery. Its original evidence is retained."); return false; }
    if (_prepared != null) return false;
    var service = BeyondPlugin.Instance?.RiftWalk;
    if (service == null) { reason = L.Text("The quest service is not ready."); return false; }
    if (!service.QuestAtAltar(out reason)) return false;
    var player = Player.m_localPlayer;
    if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player)) { reason = L.Text("Wait for your server character to finish saving or loading."); return false; }
    // Each check that follows refuses while another subsystem has unfinished or unrecovered work,
    // so two item-changing operations never overlap.
    if (!CharacterSave.TryGetLoadedAccount(player, out _) || !CharacterSave.Checkpointed) { reason = L.Text("Wait for your saved character progress to finish loading and saving."); return false; }
    if (AtlasCharacterSave.CheckpointRequired || AtlasRespecIntent.Blocked(player)) { reason = L.Text("Your Atlas save or respec still needs recovery."); return false; }
    if (RecreationTransaction.Blocked(player)) { reason = L.Text("An earlier recreation needs recovery. Its item and rune evidence was kept."); return false; }
    if (Pov6IslandTransactions.InFlight) { reason = L.Text("An island-service transaction is still being recovered."); return false; }
    if (PrivateBeyondAnvil.Busy || PrivateRunicChest.Busy) { reason = L.Text("Finish the current private anvil or rune-stash operation first."); return false; }
    if (BankIntentFile.Blocked(player)) { reason = L.Text("Your bank transfer still needs saved-result recovery."); return false; }
    if (PrivateBeyondAnvil.Blocked(player)) { reason = L.Text("Your private anvil has an unfinished item operation."); return false; }
    if (PrivateRunicChest.Blocked(player)) { reason = L.Text("Your personal runic chest has an unfinished item operation."); return false; }
    if (CommerceOwner.Blocked(player)) { reason = L.Text("A coin or shop transaction still needs completion evidence. Automatic recovery is checking its saved records."); return false; }
    if (Pov6IslandTransactions.Blocked(player)) { reason = L.Text("An island-service transaction is still being recovered."); return false; }
    if (ProphecyService.InventoryBlocked(player)) { reason = L.Text("A Prophecy delivery is still being recovered."); return false; }
    reason = ""; return true;
  }

  internal static IReadOnlyList<QuestAltarChoice> Choices() {
    var result = new List<QuestAltarChoice>();
    var player = Player.m_localPlayer;
    if (player == null) return result;
    foreach (var item in player.GetInventory().GetAllItems()) {
      // Caps the list at 512 entries; later inventory items are not offered.
      if (result.Count >= 512) break;
      // Ineligible items are still listed, carrying their values and the reason they cannot be
      // chosen.
      var eligible = QuestForgingPotential.TryInspect(player, item, out var current, out var maximum, out var why);
      result.Add(new QuestAltarChoice { Item = item, Name = Localization.instance.Localize(item.m_shared.m_name),
        Current = current, Maximum = maximum, Eligible = eligible, Reason = why });
    }
    return result;
  }

  internal static void Open() {
    if (!CanUse(out var reason)) {
      ReportBlocked("open", reason);
      Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, reason); return;
    }
    Notice = "";
    QuestPreviewView.Close();
    QuestAltarView.Open();
  }

  /// <summary>
  /// Changes nothing yet: records the run, token and a fresh attempt id, starts the 15 s grant
  /// timer and asks the service to claim the use.
  /// </summary>
  internal static void Confirm(ItemDrop.ItemData item) {
    if (!CanUse(out var reason)) { ReportBlocked("confirm", reason); return; }
    if (!QuestForgingPotential.TryPrepare(Player.m_localPlayer, item, out var prepared, out reason)) { ReportBlocked("prepare", reason); return; }
    var service = BeyondPlugin.Instance.RiftWalk;
    // The attempt id uses the 32-hex-digit "N" GUID format, the only format RecoverLoadedResult
    // accepts.
    _run = service.QuestRun; _token = service.QuestToken; _attempt = Guid.NewGuid().ToString("N");
    _prepared = prepared; _checkpointed = _grantReceived = false; _grantDeadline = Time.unscaledTime + 15f;
    Notice = L.Text("Confirming this expedition's altar use…");
    service.QuestClaim(_attempt);
  }

  internal static void Granted(string run, string token, string attempt) {
    // Stale or duplicate grants are ignored by matching all three ids and the received flag.
    if (_prepared == null || run != _run || token != _token || attempt != _attempt || _grantReceived) return;
    _grantReceived = true;
    if (!ServerCharacterOperations.LocalAuthority(_prepared.Owner) && !ServerCharacterOperations.Ready(_prepared.Owner)) {
      // Declines the claim so the use is not spent, then drops the pending change.
      BeyondPlugin.Instance?.RiftWalk?.QuestClaimResult(run, token, attempt, false); _prepared = null;
      ReportBlocked("grant", L.Text("Wait for your server character to finish saving or loading.")); return;
    }
    // When the operation is deferred, ApplyGranted runs later through the callback; otherwise it
    // runs at once.
    if (ServerCharacterOperations.Defer(_prepared.Owner, "quest-altar", () => ApplyGranted(run, token, attempt))) return;
    ApplyGranted(run, token, attempt);
  }

  static void ApplyGranted(string run, string token, string attempt) {
    // Rechecks everything, since a deferral may have let the player, world or attempt change.
    if (_prepared == null || run != _run || token != _token || attempt != _attempt || _owner != Player.m_localPlayer || ZNet.instance?.GetWorld() == null || _world != ZNet.instance.GetWorldUID()) return;
    var service = BeyondPlugin.Instance?.RiftWalk;
    try {
      if (service == null) throw new InvalidOperationException(L.Text("The quest service is not ready."));
      if (!service.QuestAtAltar(out var why)) throw new InvalidOperationException(why);
      var prepared = _prepared;
      // The intent holds exactly ten keys, which recovery checks by count.
      _intentRaw = new JObject { ["schema"] = 1, ["character"] = prepared.Owner.GetPlayerID(), ["world"] = _world, ["run"] = run, ["token"] = token, ["attempt"] = attempt,
        ["before"] = prepared.InventoryBefore, ["after"] = prepared.InventoryExpected, ["itemBefore"] = prepared.Original, ["itemAfter"] = prepared.Expected }.ToString(Newtonsoft.Json.Formatting.None);
      // The intent is durable and the service blocked before the item changes, so an interruption
      // from here on leaves evidence to recover from.
      WriteIntent(_intentRaw); _blocked = true;
      if (!QuestForgingPotential.TryApply(prepared, out why)) throw new InvalidOperationException(why);
      BankCharacterCheckpoint.Save(prepared.Owner, @"C:\Users\Mellarel\Documents\ValheimModding\Beyond.worktrees\use-your-own-branch-profile-im-not-worried\src\Beyond.Plugin\Runtime\QuestAltarService.cs");
      // Confirms the item and inventory now match the expected state after the checkpoint save.
      if (!QuestForgingPotential.CheckCurrentAfter(prepared, out why)) throw new InvalidDataException(why);
      // Success is reported only after the save is durable; the callback first checks that the
      // same prepared change and context still hold.
      ServerCharacterOperations.AfterDurable(() => {
        if (_prepared != prepared || run != _run || token != _token || attempt != _attempt || _owner != Player.m_localPlayer || ZNet.instance?.GetWorld() == null || _world != ZNet.instance.GetWorldUID()) return;
        if (!QuestForgingPotential.CheckCurrentAfter(prepared, out var checkpointWhy)) {
          _blocked = true; Notice = L.Text("Restoration needs recovery. Its original evidence is retained.");
          Warn(new InvalidDataException(checkpointWhy)); return;
        }
        // Setting _nextAck to 0 makes Tick resend the success result at once and then every second
        // until Acknowledged.
        _checkpointed = true; _nextAck = 0f;
        Notice = L.Text("Forging potential restored. Confirming the saved result…");
        service.QuestClaimResult(run, token, attempt, true);
      });
    } catch (Exception e) {
      // Before mutation, the intent is removed only if the file still holds exactly what was
      // written, and the claim is declined so the altar use is kept.
      if (_prepared?.MutationStarted != true) {
        if (_intentRaw.Length > 0 && File.Exists(_path) && File.ReadAllText(_path) == _intentRaw) RetireIntent(_intentRaw);
        _blocked = File.Exists(_path) || File.Exists(_path + ".tmp");
        service?.QuestClaimResult(run, token, attempt, false); _prepared = null;
        Notice = L.Text("Restoration was not started. Your item and altar use were kept.");
      } else { _blocked = true; Notice = L.Text("Restoration needs recovery. The actual item and unfinished evidence were retained; it will not be applied again."); }
      Warn(e);
    }
  }

  internal static void Acknowledged(string run, string attempt, bool used) {
    // Only a used result for the checkpointed current attempt retires the intent.
    if (!used || run != _run || attempt != _attempt || !_checkpointed || _prepared == null) return;
    try {
      RetireIntent(_intentRaw); _blocked = false; _prepared = null;
      Notice = L.Text("Forging potential restored. Complete the three missions again for another item restoration.");
      QuestAltarView.Close();
      Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, Notice);
    } catch (Exception e) { _blocked = true; Warn(e); }
  }

  internal static void Tick() {
    if (_owner != Player.m_localPlayer || _world != (ZNet.instance?.GetWorld() == null ? 0 : ZNet.instance.GetWorldUID())) ContextChanged();
    if (_owner == null) return;
    if (_path.Length == 0) ResolvePath();
    // Startup recovery waits until the saved character is loaded and checkpointed and the path is
    // known, then runs once.
    if (!_recoveryChecked && _prepared == null && CharacterSave.TryGetLoadedAccount(_owner, out _) && CharacterSave.Checkpointed && _path.Length > 0 &&
        (ServerCharacterOperations.LocalAuthority(_owner) || ServerCharacterOperations.Ready(_owner))) {
      _recoveryChecked = true;
      // Runs only when a file was found, deferred through the server operation when possible.
      if (_blocked && !ServerCharacterOperations.Defer(_owner, "quest-altar-recovery", RecoverLoadedResult)) RecoverLoadedResult();
    }
    // No grant within 15 s of Confirm declines the claim; the item was never touched.
    if (_prepared != null && !_grantReceived && Time.unscaledTime >= _grantDeadline) {
      BeyondPlugin.Instance?.RiftWalk?.QuestClaimResult(_run, _token, _attempt, false); _prepared = null;
      ReportBlocked("authorization-timeout", L.Text("The altar confirmation timed out before changing your item. Try again at the altar."));
    }
    // Resends success each second until Acknowledged clears _prepared.
    if (_checkpointed && _prepared != null && Time.unscaledTime >= _nextAck) {
      _nextAck = Time.unscaledTime + 1f; BeyondPlugin.Instance?.RiftWalk?.QuestClaimResult(_run, _token, _attempt, true);
    }
    // Resends the resolve request each second until RecoveredAcknowledged clears _recovering.
    if (_recovering && Time.unscaledTime >= _nextAck) {
      _nextAck = Time.unscaledTime + 1f; BeyondPlugin.Instance?.RiftWalk?.QuestResolve(_run, _token, _attempt);
    }
    QuestAltarView.Tick();
  }

  /// <summary>
  /// Serializes the whole inventory to Base64 as an exact fingerprint compared against the stored
  /// before and after states.
  /// </summary>
  static string PackBag(Player owner) {
    var package = new ZPackage();
    owner.GetInventory().Save(package);
    // 3 MiB of raw data becomes about 4 MiB in Base64, keeping the intent under its 9 MiB bound.
    if (package.Size() > 3 * 1024 * 1024) throw new InvalidDataException("Altar inventory exceeds its recovery bound.");
    return Convert.ToBase64String(package.GetArray());
  }

  static void RecoverLoadedResult() {
    try {
      StoragePathGuard.RejectLinks(_path); StoragePathGuard.RejectLinks(_path + ".tmp");
      // A remaining temp file means the write never reached its rename, so recovery refuses to
      // guess.
      if (File.Exists(_path + ".tmp") || !File.Exists(_path)) throw new InvalidDataException("Interrupted altar intent requires exact recovery; original retained.");
      var intent = ProphecyOwnerEvidence.Read(_path, MaximumEvidence);
      var raw = File.ReadAllText(_path);
      var before = intent.Value<string>("before") ?? "";
      var after = intent.Value<string>("after") ?? "";
      // Requires exactly ten keys, schema 1, this character, GUID ids, a nonzero world and
      // differing non-empty states.
      if (intent.Count != 10 || intent.Value<int>("schema") != 1 || intent.Value<long>("character") != _owner.GetPlayerID() ||
          !Guid.TryParseExact(intent.Value<string>("run"), "N", out _) || !Guid.TryParseExact(intent.Value<string>("token"), "N", out _) ||
          !Guid.TryParseExact(intent.Value<string>("attempt"), "N", out _) || before.Length == 0 || after.Length == 0 || before == after || intent.Value<long>("world") == 0 ||
          string.IsNullOrEmpty(intent.Value<string>("itemBefore")) || string.IsNullOrEmpty(intent.Value<string>("itemAfter"))) throw new InvalidDataException("Unsupported altar evidence; original retained.");
      var actual = PackBag(_owner);
      // The live inventory must equal exactly one stored state; matching "after" means the
      // restoration had completed, matching "before" means it never applied.
      if (actual != before && actual != after) throw new InvalidDataException("Loaded inventory differs from both exact altar states; evidence retained for recovery.");
      BankCharacterCheckpoint.Save(_owner, @"C:\Users\Mellarel\Documents\ValheimModding\Beyond.worktrees\use-your-own-branch-profile-im-not-worried\src\Beyond.Plugin\Runtime\QuestAltarService.cs");
      // Repacking after the checkpoint catches any change made during the save.
      if (PackBag(_owner) != actual) throw new InvalidDataException("Recovered altar inventory changed during its native checkpoint; evidence retained.");
      var owner = _owner; var world = _world;
      // Only after the save is durable does it adopt the stored ids and start resolving with the
      // service.
      ServerCharacterOperations.AfterDurable(() => {
        if (_owner != owner || Player.m_localPlayer != owner || ZNet.instance?.GetWorld() == null || world != ZNet.instance.GetWorldUID()) return;
        if (PackBag(owner) != actual) { _blocked = true; Warn(new InvalidDataException("Altar inventory changed before durable recovery confirmation; evidence retained.")); return; }
        _intentRaw = raw; _run = intent.Value<string>("run"); _token = intent.Value<string>("token"); _attempt = intent.Value<string>("attempt");
        _recovering = true; _nextAck = 0f;
        Notice = actual == after ? L.Text("The previously restored item was recovered. Start a new expedition for another use.") : L.Text("The original item was recovered without replaying the restoration. Start a new expedition.");
      });
    } catch (Exception e) { _blocked = true; Notice = L.Text("An unfinished altar operation needs exact recovery. Its original evidence is retained."); Warn(e); }
  }

  internal static void RecoveredAcknowledged(string run, string token, string attempt) {
    if (!_recovering || run != _run || token != _token || attempt != _attempt) return;
    // If deleting fails, _recovering stays true and Tick keeps sending resolve requests.
    try { RetireIntent(_intentRaw); _recovering = false; _blocked = false; }
    catch (Exception e) { Warn(e); }
  }

  static void WriteIntent(string raw) {
    // Writes to a temp file opened with CreateNew, flushes it to disk and renames it, so the final
    // name appears only with complete content.
    StoragePathGuard.RejectLinks(_path); StoragePathGuard.RejectLinks(_path + ".tmp");
    var bytes = System.Text.Encoding.UTF8.GetBytes(raw);
    if (bytes.Length > MaximumEvidence) throw new InvalidDataException("Altar evidence exceeds its safe bound.");
    // Refuses to overwrite any existing evidence.
    if (File.Exists(_path) || File.Exists(_path + ".tmp")) throw new IOException("An unfinished altar operation already exists.");
    Directory.CreateDirectory(Path.GetDirectoryName(_path));
    using (var stream = new FileStream(_path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
    File.Move(_path + ".tmp", _path);
    // Reads the file back to prove the stored text equals what was meant.
    if (File.ReadAllText(_path) != raw) throw new IOException("Altar intent readback failed; original retained.");
  }
  static void RetireIntent(string raw) {
    StoragePathGuard.RejectLinks(_path); StoragePathGuard.RejectLinks(_path + ".tmp");
    // Deletes only when no temp file exists and the intent text is unchanged; otherwise the
    // evidence stays.
    if (File.Exists(_path + ".tmp") || !File.Exists(_path) || File.ReadAllText(_path) != raw) throw new IOException("Altar evidence changed; original retained.");
    File.Delete(_path);
  }
  /// <summary>
  /// Reports only the innermost exception's message.
  /// </summary>
  static void Warn(Exception error) => BeyondPlugin.Instance?.WarnForWorld("Quest altar operation paused; original property/evidence retained: " + error.GetBaseException().Message);

  /// <summary>
  /// Notice is always updated, but world warnings are limited to one per 5 s, with line breaks
  /// flattened and text cut to 384 characters.
  /// </summary>
  internal static void ReportBlocked(string stage, string reason) {
    Notice = reason;
    if (Time.unscaledTime < _nextBlockerReport) return;
    _nextBlockerReport = Time.unscaledTime + 5f;
    var cleaned = reason.Replace('\r', ' ').Replace('\n', ' ');
    if (cleaned.Length > 384) cleaned = cleaned.Substring(0, 384);
    BeyondPlugin.Instance?.WarnForWorld("Quest altar blocked before item mutation [" + stage + "]: " + cleaned);
  }

  /// <summary>
  /// Clears the owner, so the next entry point that sees a local player resets through
  /// ContextChanged; files on disk are kept.
  /// </summary>
  internal static void Dispose() {
    QuestAltarView.Dispose();
    _owner = null; _prepared = null; _world = 0; _blocked = false;
  }
}
