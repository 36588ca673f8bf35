/*
 * Carries out one player's purchase of a native material packet into their Private Beyond Anvil.
 * It turns an authorized waiting commerce operation into a debited balance, a delivered item and a
 * done receipt. Handle checks identity and world, then either resumes retained evidence or writes
 * a new chain of evidence files. These are started (.s), frozen payload (.f), and mutation (.m)
 * before any coins move, then done (.d) once completion is proven. Each file is written once
 * through a temp file and read back, and later links are checked by hash, so a retained payload is
 * reused rather than rebuilt. The static _scope lets OwnContext confirm a caller is inside the
 * current Handle visit, and PortableBlocked and Blocked report unfinished receipts or evidence.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.IO.Compression; using System.Security.Cryptography; using System.Text; using BepInEx.Bootstrap; using HarmonyLib; using Jotunn.Managers; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using UnityEngine; using Beyond.Core; using Beyond.Plugin.Runtime;
namespace Beyond.Plugin.Integration {
  // Exact fresh AzDust/DAzDust packet from the player's Private Beyond Anvil.
  internal static class PrivateAnvilCommerce {
    /// <summary>
    /// Holds the player, anvil ZDO, trial state and operation of the Handle call in progress;
    /// Handle sets it before admission and clears it in its outer finally block.
    /// </summary>
    private sealed class HandlerScope { internal Player Player; internal ZDO Actor; internal TrialState State; internal CommerceOperation Operation; }
    /// <summary>
    /// _warningAt throttles Warn to at most one message per ten seconds of unscaled time.
    /// </summary>
    private static HandlerScope _scope; private static float _warningAt;
    /// <summary>
    /// Custom-data key holding the waiting operation JSON; Waiting writes the same text here and
    /// under the receipt key.
    /// </summary>
    private const string PortableKey = "mellarel.beyond.anvil-purchase.v1";
    /// <summary>
    /// 16 MiB cap on evidence file size and parse input; operation and receipt JSON are parsed
    /// under the smaller 16384-byte bound instead.
    /// </summary>
    private const int EvidenceBytes = 16 * 1024 * 1024;
    /// <summary>
    /// True from the moment Handle stores a scope until its finally block clears it, or until
    /// Dispose clears it.
    /// </summary>
    internal static bool DismissalBusy => _scope != null;
    private static string Owner(Player player) => player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Holds only during a Handle call for the same player and state objects (by reference), the
    /// same anvil ZDO uid, and an operation whose world and run match both the state and the
    /// currently loaded world UID.
    /// </summary>
    internal static bool OwnContext(Player player, ZDO actor, TrialState state) {
      var scope = _scope;
      return scope != null && ReferenceEquals(scope.Player, player) && ReferenceEquals(scope.State, state) && actor != null
        && actor.m_uid == scope.Actor.m_uid && state.world == scope.Operation.world && state.run == scope.Operation.run
        && ZNet.instance != null && ZNet.instance.GetWorldUID() == scope.Operation.world
        && PrivateAnvilPurchasePolicy.IsDirect(scope.Operation);
    }
    /// <summary>
    /// Returns false when there is no owner receipt, throws when the receipt no longer matches the
    /// operation or has a state other than waiting or done, and returns true only for done.
    /// </summary>
    private static bool NativeDone(Player player, CommerceOperation op) {
      if (!CommerceOwner.TryReceipt(player, op, out var receipt)) return false;
      var observed = Operation(receipt);
      if (!observed.Matches(op))
        throw new InvalidDataException("Private purchase native receipt differs from its exact authorization.");
      if (observed.state != "waiting" && observed.state != "done")
        throw new InvalidDataException("Private purchase receipt is unsupported; originals retained.");
      return observed.state == "done";
    }
    /// <summary>
    /// Accepts a retained preparation only when both the portable copy and the receipt exist,
    /// parse, match the operation and are still waiting, which is the pair Waiting writes.
    /// </summary>
    private static bool WaitingMatches(Player player, CommerceOperation op) {
      if (!player.m_customData.TryGetValue(PortableKey, out var portable)
        || !player.m_customData.TryGetValue(CommerceOwner.ReceiptKey(op.id), out var receipt)) return false;
      var left = Operation(portable); var right = Operation(receipt);
      return left.Matches(op) && right.Matches(op)
        && left.state == "waiting" && right.state == "waiting";
    }
    // The hub can load while the player has walked away. This is the only
    // place that reconstructs provenance from the current loaded world.
    private static Container Station(TrialOrder order) {
      // If ZDOMan is not loaded or the target is unknown, zdo stays null and the check below
      // throws.
      var zdo = ZDOMan.instance?.GetZDO(new ZDOID(order.targetUser, order.targetId));
      var instance = zdo == null ? null : ZNetScene.instance?.FindInstance(zdo.m_uid);
      var station = instance == null ? null : instance.GetComponent<Container>();
      // The found Container must still carry the same ZDO uid that was looked up and be recognised
      // as a private anvil station.
      if (station == null || zdo == null || station.GetComponent<ZNetView>()?.GetZDO()?.m_uid != zdo.m_uid
        || !PrivateBeyondAnvil.IsStation(station))
        throw new InvalidOperationException("Return to the current Private Beyond Anvil before completing this purchase.");
      return station;
    }
    /// <summary>
    /// Rechecks, inside the visit, that no other saved operation is pending, the save is
    /// checkpointed at the recorded epoch, and the player is alive and not teleporting or in a
    /// cutscene.
    /// </summary>
    private static void Admission(Player player, CommerceOperation op, TrialState state) {
      if (!CharacterSave.Checkpointed || BankIntentFile.Blocked(player) || ProphecyService.InventoryBlocked(player) || PrivateBeyondAnvil.Blocked(player)
        || PrivateRunicChest.Blocked(player) || Pov6IslandTransactions.Blocked(player) || state.world != op.world || state.run != op.run
        || !state.characterReady || !state.sharedHub || !state.hubArrived || state.membership != 3
        || CharacterSave.Get(player).epoch != state.characterEpoch
        || player.IsDead() || player.IsTeleporting() || player.InCutscene())
        throw new InvalidOperationException("Finish the current saved operation and return to your private anvil.");
      var account = CharacterSave.Get(player);
      // The split must be bankPart = min(beforeBalance, amount) with the rest carried; for
      // example, beforeBalance 30 and amount 50 give bankPart 30 and carriedPart 20, so the player
      // must hold at least 20 coins.
      if (account.balance != op.beforeBalance || account.revision != op.revision
        || op.bankPart != Math.Min(op.beforeBalance, op.amount) || op.carriedPart != op.amount - op.bankPart
        || PovAdapter.Coins(player) < op.carriedPart)
        throw new InvalidOperationException("The authorized bank or carried coin balance changed before purchase.");
      var current = ShopCatalogue.ForAuthorizedPrivatePurchase(op, state.prices);
      // The catalogue is asked twice and must return the same entry, and totals are recomputed
      // from whole packs. For example, quantity 40 with entry Quantity 10 gives 4 packs. Quantity
      // 45 also gives 4 packs by integer division, totals back to 40 and is rejected.
      if (!PassiveTree.RunicCraft.Defs.Stockable(op.product) || current == null
        || !ReferenceEquals(ShopCatalogue.ForAuthorizedPrivatePurchase(op, state.prices), current)
        || !PrivateAnvilPurchasePolicy.Totals(op.quantity / current.Quantity, current.Quantity,
          state.prices.Get(current), out var quantity, out var amount) || quantity != op.quantity || amount != op.amount)
        throw new InvalidOperationException("This exact native material packet is no longer eligible at its quoted price.");
    }
    /// <summary>
    /// Counts retained anvil commerce entries in custom data and checks that each still parses as a
    /// direct operation. Adding a new one throws once the count reaches 16384.
    /// </summary>
    private static void ReceiptCapacity(Player player) {
      var retained = 0;
      foreach (var entry in player.m_customData) {
        if (!entry.Key.StartsWith("mellarel.beyond.commerce.", StringComparison.Ordinal)
          || entry.Value.IndexOf("anvil:", StringComparison.Ordinal) < 0) continue;
        if (!PrivateAnvilPurchasePolicy.IsDirect(Operation(entry.Value))) throw new InvalidDataException("Retained private purchase evidence is invalid.");
        if (++retained >= 16384) throw new InvalidOperationException("Private purchase receipts have reached their safety bound; stored property can still be withdrawn.");
      }
    }
    /// <summary>
    /// Builds the item to be delivered. Supply-reward products come from Pov6SupplyRewards with a
    /// random seeded from the first four bytes of a new GUID. The two dust products are cloned from
    /// the prefab template with stack 1 and the current world level.
    /// </summary>
    private static string FreshPayload(Player player, CommerceOperation op, int balanceStockRevision) {
      ItemDrop.ItemData data;
      if (Pov6SupplyRewards.Handles(op.product))
        data = Pov6SupplyRewards.Create(Pov6ShopPayloads.Context(player, op, balanceStockRevision), op.product,
          new System.Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0)));
      else {
        if (op.product != "PT_AzuriteDust" && op.product != "PT_DivineAzuriteDust")
          throw new InvalidDataException("Unsupported direct native material constructor.");
        var prefab = PovAdapter.Item(op.product);
        var template = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData;
        if (prefab == null || template?.m_shared == null) throw new InvalidDataException("The native dust template is unavailable.");
        data = (ItemDrop.ItemData)template.Clone();
        data.m_dropPrefab = prefab;
        data.m_worldLevel = (byte)Game.m_worldLevel;
        data.m_stack = 1;
      }
      // m_cheated is saved and restored around origin stamping, so the flag the item was built
      // with is what gets serialized.
      var cheated = data.m_cheated;
      BeyondItemOrigin.Created(data, "shop", op.id);
      data.m_cheated = cheated;
      // This string is what the .f file freezes; Frozen later requires Save(Restore(payload)) to
      // reproduce it exactly.
      return ProphecyRewards.Save(data);
    }
    /// <summary>
    /// Returns false only for orders that are not private-anvil candidates, so other handlers can
    /// take them; every other path returns true, sometimes without any reply.
    /// </summary>
    internal static bool Handle(TrialOrder order, TrialState state, Action<TrialRequest> reply) {
      var op = order.commerce;
      if (op == null || !PrivateAnvilPurchasePolicy.IsCandidate(op)) return false;
      var player = Player.m_localPlayer;
      if (player == null || ZNet.instance == null || !PrivateAnvilPurchasePolicy.IsDirect(op)
        || op.state != "waiting" || order.riftClear != null || op.character != Owner(player)
        || op.world != ZNet.instance.GetWorldUID() || order.world != op.world
        || (order.kind != "commerce" && order.kind != "commercedone"))
        return true;
      // A non-authoritative client continues only when ready or locally checkpointed, and only
      // while the character save is checkpointed.
      if (!ServerCharacterOperations.LocalAuthority(player) && (!ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player) || !CharacterSave.Checkpointed)) return true;
      // preserveProjection records whether the anvil projection opened here must be closed
      // afterwards. clearAfter false means no evidence was started, so a failure may still reply
      // declined.
      bool preserveProjection = false; bool clearAfter = true;
      void mce(string status) => reply(new TrialRequest { kind = "commerceresult", transaction = op.id, result = status });
      try {
        // A confirmed native debit/delivery is terminal.
        if (NativeDone(player, op)) {
          if (!Complete(player, op)) throw new InvalidDataException("Private purchase completion needs its retained native/evidence proof; no delivery was repeated.");
          if (order.kind == "commercedone") {
            // For a confirmation order, the stored receipt gets confirmed=true and is rewritten in
            // compact form; otherwise the owner receipt is confirmed through the completion
            // checkpoint.
            if (player.m_customData.TryGetValue(CommerceOwner.ReceiptKey(op.id), out var confirmed)) { var receipt = Parse(confirmed, 16384); receipt["confirmed"] = true; player.m_customData[CommerceOwner.ReceiptKey(op.id)] = Canonical(receipt); }
            else if (CommerceOwner.TryReceipt(player, op, out var ownerReceipt)) FinancialCompletionCheckpoint.ConfirmCommerce(player, Operation(ownerReceipt));
            reply(new TrialRequest { kind = "commerceconfirmed", transaction = op.id });
          } else mce("done");
          return true;
        }
        // A confirmation for a purchase that is not yet natively done is ignored, and work also
        // yields while the marketplace ledger is mutating.
        if (order.kind == "commercedone" || MarketplaceLedger.Mutating) return true;
        if (_scope != null || state == null || order.run != op.run) throw new InvalidOperationException("The private purchase has no current authenticated visit.");
        var preparationRetained = Exists(player, op);
        if (preparationRetained) {
          // Resuming requires matching intent and waiting copies and no .m file, because a
          // mutation record means coins may already have moved, so it is never resumed here.
          if (!CommerceOwner.IntentMatches(player, op) || !WaitingMatches(player, op) || Has(player, op, ".m"))
            throw new InvalidDataException("A prepared private purchase is ambiguous; exact originals retained without replay.");
          clearAfter = true;
        } else {
          // With no evidence files, any leftover intent, portable copy or receipt means earlier
          // files went missing, so nothing is regenerated.
          if (CommerceOwner.IntentMatches(player, op) || CommerceOwner.Blocked(player) || PortableBlocked(player)
            || player.m_customData.ContainsKey(CommerceOwner.ReceiptKey(op.id))) throw new InvalidDataException("A previous private purchase preparation needs recovery; no payload was regenerated.");
          clearAfter = false;
        }
        // A non-authoritative client may hand the whole call to Defer to run later, returning now.
        if (!ServerCharacterOperations.LocalAuthority(player) && ServerCharacterOperations.Defer(player, "private-anvil-purchase", () => Handle(order, state, reply))) return true;
        var station = Station(order); var actor = station.GetComponent<ZNetView>().GetZDO();
        // The scope is stored before the anvil and admission calls so code they reach can check
        // OwnContext.
        _scope = new HandlerScope { Player = player, Actor = actor, State = state, Operation = op };
        Admission(player, op, state); preserveProjection = PrivateBeyondAnvil.PurchaseProjection(player, station);
        if (string.IsNullOrEmpty(Pov6IslandTransactions.LocalContext?.Invoke(actor))) throw new InvalidOperationException("The private anvil visit is not ready for this operation.");
        var unavailable = PrivateBeyondAnvil.PurchaseUnavailable(player, op.product, op.quantity);
        if (unavailable.Length > 0) throw new InvalidOperationException(unavailable);
        JObject started, frozen;
        if (preparationRetained) {
          started = Started(player, op); frozen = Frozen(player, op, started);
          // A resumed purchase proceeds only if the anvil's before-state equals the one recorded
          // in .s.
          if (!JToken.DeepEquals(started["before"], PrivateBeyondAnvil.PurchaseBefore(player)))
            throw new InvalidDataException("Prepared private purchase before-state changed; no debit or delivery was attempted.");
        } else {
          ReceiptCapacity(player);
          if (Pov6SupplyRewards.Handles(op.product)) {
            var blocked = Pov6SupplyRewards.Unavailable(Pov6ShopPayloads.Context(player, op, state.prices.balanceStockRevision), op.product, true);
            if (blocked.Length > 0) throw new InvalidOperationException(blocked);
          }
          // The started record embeds the operation JSON and the anvil before-state; its canonical
          // hash anchors every later evidence file.
          started = new JObject { ["schema"] = 1, ["op"] = Parse(JsonUtility.ToJson(op), 16384),
            ["before"] = PrivateBeyondAnvil.PurchaseBefore(player) };
          // Order matters: the intent and waiting copies and the .s file exist before the payload
          // is built. From here clearAfter is true, so later failures do not reply declined.
          clearAfter = true; CommerceOwner.Begin(player, op); Waiting(player, op); Write(player, op, ".s", started);
          // Build before durable acceptance. If the build fails, no money moves.
          var payload = FreshPayload(player, op, state.prices.balanceStockRevision);
          // Frozen links to started by hash and is re-read through Frozen, so the payload must
          // already round-trip before it is used.
          frozen = new JObject { ["schema"] = 1, ["started"] = Hash(Canonical(started)),
            ["payload"] = payload, ["payloadHash"] = Hash(payload) };
          Write(player, op, ".f", frozen); frozen = Frozen(player, op, started);
        }
        // Bank/carried and successful delivery must share one exact session.
        var action = PrivateBeyondAnvil.Begin(station, "purchase:" + op.id);
        // Only an outer action is accepted, so the debit, delivery and receipt all belong to this
        // call's own session.
        if (action == null || !action.Outer) throw new InvalidOperationException("The private purchase could not acquire its exact saved action.");
        Exception failure = null; FinancialCompletionCheckpoint.Change pending = null;
        try {
          // The .m record is written before any coins are taken and ties started, frozen and the
          // action id together; its presence later blocks automatic resumption.
          var mutation = new JObject { ["schema"] = 1, ["started"] = Hash(Canonical(started)),
            ["frozen"] = Hash(Canonical(frozen)), ["action"] = action.Id };
          Write(player, op, ".m", mutation);
          // The carried part leaves inventory here, while the bank part is deducted when op.Apply
          // updates the saved account below.
          if (op.carriedPart > 0) BankInventory.TakeCoins(player, op.carriedPart);
          PrivateBeyondAnvil.AddPurchased(action, (string)frozen["payload"], op.id, op.quantity);
          if (!op.Apply(CharacterSave.Get(player))) throw new InvalidOperationException("Private purchase account changed during mutation; actual property retained.");
          // The done receipt is a fresh copy of the operation with its state set to done, stored
          // under the receipt key.
          var done = Operation(JsonUtility.ToJson(op)); done.state = "done";
          player.m_customData[CommerceOwner.ReceiptKey(op.id)] = JsonUtility.ToJson(done);
          // Same session as bank/inventory and receipt, before evidence or external proof is disturbed.
          pending = FinancialCompletionCheckpoint.StageCommerce(player, done);
        } catch (Exception error) { failure = error; }
        finally { PrivateBeyondAnvil.End(action, failure); }
        // When the session's checkpoint fails, the staged completion is restored and both waiting
        // copies are rewritten before reporting.
        if (!action.CheckpointSucceeded) {
          pending?.Restore();
          Waiting(player, op);
          throw new InvalidDataException("Private purchase did not finish its character checkpoint; actual property and pending evidence retained. " + action.Error);
        }
        // Success needs the session's completion marker plus Complete writing or confirming the .d
        // record.
        if (!action.CompletionWritten || !Complete(player, op)) throw new InvalidDataException("Private purchase was saved but its completion proof is pending; no automatic delivery was repeated.");
        if (ServerCharacterOperations.LocalAuthority(player)) player.Message(MessageHud.MessageType.TopLeft, L.Format("Bought {0} materials into your Private Beyond Anvil.", op.quantity));
        else ServerCharacterOperations.AfterDurable(() => player.Message(MessageHud.MessageType.TopLeft, L.Format("Bought {0} materials into your Private Beyond Anvil.", op.quantity)));
        mce("done");
      } catch (Exception error) { Warn(error); if (!clearAfter) mce("declined"); }
      finally { try { if (preserveProjection && !PrivateBeyondAnvil.Busy) PrivateBeyondAnvil.Close(); } finally { _scope = null; } }
      return true;
    }
    /// <summary>
    /// Shows the base exception message in the log and on screen, suppressed within ten seconds of
    /// the last warning.
    /// </summary>
    private static void Warn(Exception error) {
      if (Time.unscaledTime < _warningAt) return; _warningAt = Time.unscaledTime + 10f;
      var message = error.GetBaseException().Message;
      UnityEngine.Debug.LogWarning("Private Beyond Anvil purchase paused; originals retained: " + message);
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(message));
    }
    internal static void Tick() {}
    /// <summary>
    /// The scope is kept while the anvil is still busy.
    /// </summary>
    internal static void Dispose() { if (!PrivateBeyondAnvil.Busy) _scope = null; }
    #region immutable evidence graph
    /// <summary>
    /// Evidence lives in the character's data folder under anvil-purchases, named by operation id
    /// plus suffix, and the path is refused for an operation owned by another player.
    /// </summary>
    private static string PathFor(Player player, CommerceOperation op, string suffix) {
      if (!PrivateAnvilPurchasePolicy.IsDirect(op) || op.character != Owner(player)) throw new InvalidDataException("Private purchase evidence has a different owner or operation.");
      return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "anvil-purchases", op.id + suffix);
    }
    private static string Hash(string value) {
      // Produces 64 uppercase hex characters: BitConverter.ToString gives dash-separated pairs and
      // the dashes are stripped.
      using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
    }
    /// <summary>
    /// Compact JSON with no whitespace; hashes therefore depend on the exact property order held by
    /// the object.
    /// </summary>
    private static string Canonical(JObject value) => value.ToString(Formatting.None);
    private static JObject Parse(string raw, int maximum = EvidenceBytes) {
      // A hard bound prevents pathological evidence.
      if (Encoding.UTF8.GetByteCount(raw) > maximum) throw new InvalidDataException("Private purchase evidence exceeds its bound.");
      using (var text = new StringReader(raw)) using (var json = new JsonTextReader(text)) {
        json.MaxDepth = 32; json.DateParseHandling = DateParseHandling.None;
        var value = JObject.Load(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // Any token after the first object counts as trailing data.
        if (json.Read()) throw new InvalidDataException("Private purchase evidence has trailing data.");
        return value;
      }
    }
    /// <summary>
    /// Field names and JSON types are checked first because JsonUtility fills absent fields with
    /// defaults instead of failing.
    /// </summary>
    private static CommerceOperation Operation(string raw) {
      var schema = Parse(raw, 16384);
      foreach (var required in new[] { "id", "character", "kind", "run", "product", "source", "state", "epoch" })
        if (!(schema[required] is JValue values) || values.Type != JTokenType.String) throw new InvalidDataException("Private purchase native identity is incomplete; original retained.");
      foreach (var required in new[] { "world", "revision", "floor", "amount", "bankPart", "carriedPart", "quantity", "beforeBalance" })
        if (!(schema[required] is JValue values) || values.Type != JTokenType.Integer) throw new InvalidDataException("Private purchase native amount is invalid; original retained.");
      foreach (var required in new[] { "confirmed", "resetSuperseded" })
        if (!(schema[required] is JValue values) || values.Type != JTokenType.Boolean) throw new InvalidDataException("Private purchase native status is invalid; original retained.");
      var value = JsonUtility.FromJson<CommerceOperation>(raw);
      if (value == null || !PrivateAnvilPurchasePolicy.IsDirect(value)) throw new InvalidDataException("Private purchase native authorization is invalid; originals retained.");
      return value;
    }
    private static void SafePath(string path) { StoragePathGuard.RejectLinks(path); }
    /// <summary>
    /// A leftover .tmp or .bak next to an evidence path means an interrupted write, and every read,
    /// write and existence check refuses to continue.
    /// </summary>
    private static void Family(string path) {
      SafePath(path);
      if (File.Exists(path + ".tmp") || File.Exists(path + ".bak")) throw new InvalidDataException("Interrupted private purchase evidence retained; no replay.");
    }
    private static bool Exists(Player player, CommerceOperation op) {
      // Every suffix is checked, so a leftover temp file for any of the four stops the check even
      // when others exist.
      var any = false; foreach (var suffix in new[] { ".s", ".f", ".m", ".d" }) { var path = PathFor(player, op, suffix); Family(path); any |= File.Exists(path); }
      return any;
    }
    private static JObject Read(Player player, CommerceOperation op, string suffix) {
      var path = PathFor(player, op, suffix); Family(path);
      if (!File.Exists(path) || new FileInfo(path).Length > EvidenceBytes) throw new InvalidDataException("Private purchase evidence is missing or oversized; originals retained.");
      return Parse(File.ReadAllText(path, new UTF8Encoding(false, true)));
    }
    /// <summary>
    /// Write-once: an existing file must equal the new value. Otherwise bytes go to a new .tmp, are
    /// flushed to disk, moved into place and read back for an exact match.
    /// </summary>
    private static void Write(Player player, CommerceOperation op, string suffix, JObject value) {
      var path = PathFor(player, op, suffix); Family(path);
      if (File.Exists(path)) { if (!JToken.DeepEquals(Read(player, op, suffix), value)) throw new InvalidDataException("Immutable private purchase evidence differs; originals retained."); return; }
      var bytes = Encoding.UTF8.GetBytes(Canonical(value)); if (bytes.Length > EvidenceBytes) throw new InvalidDataException("Private purchase evidence exceeds its bound.");
      Directory.CreateDirectory(Path.GetDirectoryName(path)); SafePath(path);
      using (var stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      File.Move(path + ".tmp", path);
      if (!JToken.DeepEquals(Read(player, op, suffix), value)) throw new InvalidDataException("Private purchase evidence failed exact readback.");
    }
    /// <summary>
    /// The .s record must have schema 1, a before object, and an embedded operation that matches
    /// and is still waiting.
    /// </summary>
    private static JObject Started(Player player, CommerceOperation op) { var value = Read(player, op, ".s"); if (value["schema"]?.Value<int>() != 1 || !(value["op"] is JObject intent) || !(value["before"] is JObject) || !Operation(Canonical(intent)).Matches(op) || Operation(Canonical(intent)).state != "waiting") throw new InvalidDataException("Private purchase started authorization differs; originals retained."); return value; }
    /// <summary>
    /// The payload must be under 8000 characters and hash-linked to started. It must decode to at
    /// most 6000 bytes, re-save identically, and be a single item of the operation's product
    /// carrying this operation's shop origin.
    /// </summary>
    private static JObject Frozen(Player player, CommerceOperation op, JObject started) {
      var value = Read(player, op, ".f"); var payload = (string)value["payload"] ?? "";
      if (value["schema"]?.Value<int>() != 1 || (string)value["started"] != Hash(Canonical(started)) || (string)value["payloadHash"] != Hash(payload) || payload.Length == 0 || payload.Length > 8000) throw new InvalidDataException("Frozen private purchase differs; no reroll or substitute is allowed.");
      var data = ProphecyRewards.Restore(payload);
      if (Convert.FromBase64String(payload).Length > 6000 || ProphecyRewards.Save(data) != payload || data.m_dropPrefab.name != op.product || data.m_stack != 1 || data.m_customData == null || !data.m_customData.TryGetValue("mellarel.beyond.origin.v1", out var origin) || origin != ItemOrigin.Create("shop", op.id, op.product)) throw new InvalidDataException("Frozen private purchase native identity/origin differs.");
      return value;
    }
    /// <summary>
    /// The action id must be a non-empty GUID in 32-digit form, and the record must hash-link to
    /// both started and frozen.
    /// </summary>
    private static JObject Mutating(Player player, CommerceOperation op, JObject started, JObject frozen) { var value = Read(player, op, ".m"); var action = (string)value["action"] ?? ""; if (value["schema"]?.Value<int>() != 1 || (string)value["started"] != Hash(Canonical(started)) || (string)value["frozen"] != Hash(Canonical(frozen)) || !Guid.TryParseExact(action, "N", out var parsed) || parsed == Guid.Empty) throw new InvalidDataException("Private purchase mutation evidence differs; no automatic replay."); return value; }
    private static bool Has(Player player, CommerceOperation op, string suffix) { var path = PathFor(player, op, suffix); Family(path); return File.Exists(path); }
    /// <summary>
    /// The done record is computed only from the mutation record, so Blocked can recompute and
    /// compare it.
    /// </summary>
    private static JObject DoneFor(JObject mutation) => new JObject { ["schema"] = 1, ["mutating"] = Hash(Canonical(mutation)), ["action"] = mutation["action"] };
    // Native done + action rewards/finish + saved completion marker.
    private static bool Complete(Player player, CommerceOperation op) {
      if (!PrivateBeyondAnvil.PurchaseNativeComplete(player)) return false;
      if (!Exists(player, op)) return true;
      var started = Started(player, op); var frozen = Frozen(player, op, started);
      var mutation = Mutating(player, op, started, frozen);
      if (!PrivateBeyondAnvil.CompletePurchaseProof(player, (string)mutation["action"])) return false;
      Write(player, op, ".d", DoneFor(mutation)); return true;
    }
    internal static bool PortableBlocked(Player player) {
      // Blocks while a portable copy exists that belongs to another character, is not waiting, or
      // has no native done receipt; any parse or validation error also blocks.
      try { if (!player.m_customData.TryGetValue(PortableKey, out var raw)) return false; var op = Operation(raw); return op.character != Owner(player) || op.state != "waiting" || !NativeDone(player, op); }
      catch (Exception error) { Warn(error); return true; }
    }
    /// <summary>
    /// Blocks unless the purchase is natively done on both sides and, when evidence exists, a .d
    /// record equal to the recomputed done record is present; errors also block.
    /// </summary>
    internal static bool Blocked(Player player, CommerceOperation op, bool nativeDone) {
      try {
        if (!nativeDone) return true;
        if (!PrivateBeyondAnvil.PurchaseNativeComplete(player)) return true;
        if (!Exists(player, op)) return false;
        var started = Started(player, op); var frozen = Frozen(player, op, started);
        var mutation = Mutating(player, op, started, frozen);
        return !Has(player, op, ".d") || !JToken.DeepEquals(Read(player, op, ".d"), DoneFor(mutation));
      } catch (Exception error) { Warn(error); return true; }
    }
    /// <summary>
    /// Both keys receive the identical JSON, which WaitingMatches later requires.
    /// </summary>
    private static void Waiting(Player player, CommerceOperation op) { var raw = JsonUtility.ToJson(op); player.m_customData[PortableKey] = raw; player.m_customData[CommerceOwner.ReceiptKey(op.id)] = raw; }
    #endregion
  }
}
