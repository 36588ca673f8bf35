/*
 * Runs a purchase handshake between the host and a character owner for island trader actors, with
 * JSON evidence files on both sides so an interrupted trade resumes from its records instead of
 * starting over. On the host, OnAsk validates a request, reserves the offer on the actor with
 * Freeze and replies with an authorize packet. On the owner, OnReply checks that packet and hands
 * it to Apply, which charges coins, adds the item, saves the character and then sends a result
 * request. Complete on the host then finalizes the actor's native state. The pending packet,
 * lastDone packet, sequence and challenge held in ActorState link these steps, and while a packet
 * is pending no new purchase can start on that actor.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration {
  // Server-owned transactions for the island traders.
  internal static partial class Pov6IslandTransactions {
    /// <summary>
    /// Failures before the try block return silently. Inside it, any thrown exception becomes a
    /// logged warning plus a recovery notice, so a sequence overflow or a failed evidence write
    /// stops the trade before authorize is sent.
    /// </summary>
    static void OnAsk(long sender, ZPackage input) {
      // Only the server handles asks, and payloads above 1048576 bytes (1 MiB) are dropped before
      // any parsing.
      if (ZNet.instance == null || !ZNet.instance.IsServer()
        || input.Size() > 1048576) return;
      try {
        Request r = Parse<Request>(input.ReadString());
        // The request must name a known schema and op, and its character must equal the one the
        // sender is bound to, so a peer can only act for its own character.
        if (r.schema != 1 && r.schema != 2 || r.op != "buy" && r.op != "resume"
          && r.op != "result" && r.op != "recover"
          && r.op != "settled" || r.character == 0
          || Character(sender) != r.character) return;
        // dismissedBefore must equal the runtime's current recovery floor for the character; a
        // negative value, a missing runtime or an unknown floor all reject the request.
        TrialRuntime run = BeyondPlugin.Instance?.Runtime;
        long floor;
        if (r.dismissedBefore < 0 || run == null || !run
          .TryCharacterRecoveryFloor(r.character, out floor)
          || r.dismissedBefore != floor) return;
        // The actor is looked up by the user/id pair in the request. It must then pass the epoch
        // check, the peer authorization hook and be in the "ready" phase; a null hook or null hook
        // result also refuses, because only true passes.
        ZDO actor = ZDOMan.instance.GetZDO(new ZDOID(r.actorUser, r.actorId));
        if (actor == null || !Pov6IslandIdentityRules.HostEpoch(r.epoch,
          actor.GetInt("mellarel.beyond.pov6.island.epoch", 0), SelectedEpoch)
          || Pov6IslandServices.AuthorizePeer?.Invoke(sender, actor) != true
          || actor.GetString("mellarel.beyond.pov6.island.phase", "") != "ready") return;
        // Except for the anvil service, the host takes ownership of the actor ZDO, so the state
        // and ledger writes below are made by the server.
        if (actor.GetString("mellarel.beyond.pov6.island.service", "") != "anvil" && !actor.IsOwner())
          actor.SetOwner(ZDOMan.GetSessionID());
        // Before the op is handled, each distinct non-zero character holding the pending or last
        // completed packet is checked against its recovery floor through AbandonSupersededOwner.
        ActorState state = State(actor);
        foreach (long owner in new[] {state.pending?.character ?? 0L,
          state.lastDone?.character ?? 0L}.Where(o => o != 0)
          .Distinct())
        {
          long ownerFloor;
          run.TryCharacterRecoveryFloor(owner, out ownerFloor);
          AbandonSupersededOwner(actor, state, owner, ownerFloor);
        }
        // ObserveAcknowledgement sees every request that reaches this point before the op
        // branches, so an acknowledgement carried by any op is recorded.
        ObserveAcknowledgement(r, actor);
        // A settled request must carry the proof "done:" plus the hash of the packet JSON. If it
        // does not match lastDone, CompletedHostRequest is asked for another completed packet
        // instead.
        if (r.op == "settled") {
          Packet settled = state.lastDone;
          if (settled == null || r.id != settled.id
            || r.character != settled.character
            || r.proof != ("done:" + Hash(Json(settled))))
            settled = CompletedHostRequest(r, state);
          if (settled != null) {
            // settled.json is written once in the host transaction directory. An acknowledgement
            // for that packet's sequence is then fed back as a schema-2 request built on the host.
            WriteExactOnce(Path.Combine(HostDirectory(settled), "settled.json"),
              new { schema = 1, proof = Hash(Json(settled)),
                character = settled.character });
            ObserveAcknowledgement(new Request { schema = 2,
              character = settled.character,
              acknowledged = settled.sequence }, actor);
          }
          return;
        }
        // Recovery is limited to anvil actors that are the runic anvil cache prefab or carry the
        // cache flag. It always returns without touching the purchase state.
        if (r.op == "recover") {
          if (state.service != "anvil" || actor.GetPrefab()
            != "PT_RunicAnvilCache".GetStableHashCode()
            && !actor.GetBool("pt.anvil.cache", false)) return;
          long now = ZNet.instance.GetTime().Ticks;
          // recoverBy and recoverUntil form a two-minute lease measured in game-time ticks.
          // Another character is refused while the lease is live, and the same character, or
          // anyone after expiry, renews it. Example: a lease taken at tick T lasts until T plus
          // two minutes of ticks.
          long owner = actor.GetLong("mellarel.beyond.pov6.island.recoverBy", 0L);
          if (owner != 0 && owner != r.character && actor.GetLong(
            "mellarel.beyond.pov6.island.recoverUntil", 0L) > now) {
            Reply(sender, "notice", null,
              L.Wire("Another visitor is recovering this cache. Try again shortly."));
            return;
          }
          actor.Set("mellarel.beyond.pov6.island.recoverBy", r.character);
          actor.Set("mellarel.beyond.pov6.island.recoverUntil", ZNet.instance.GetTime().AddMinutes(2)
            .Ticks);
          // Ownership of the cache passes to the recovering sender, and the ZDO is pushed to that
          // peer at once.
          actor.SetOwner(sender);
          ZDOMan.instance.ForceSendZDO(sender, actor.m_uid);
          Reply(sender, "recovery", null,
            L.Wire("Collect these items before leaving; dropped gear holds refuge cleanup, while other loose items are cleared."));
          return;
        }
        // A result request reports that the owner finished Apply; Complete checks its proof and
        // finalizes the actor.
        if (r.op == "result") {
          Complete(sender, r, actor, state);
          return;
        }
        // While a packet is pending, the same character is sent the stored packet again so it can
        // resume, and anyone else gets a notice. An unsupported stored packet throws, so the catch
        // block keeps it.
        if (state.pending != null) {
          if (!Valid(state.pending))
            throw new InvalidDataException("Island pending authorization is unsupported.");
          if (state.pending.character == r.character)
            Reply(sender, "authorize", state.pending, ""); else
            Reply(sender, "notice", null,
              L.Wire("This service is finishing another visitor's saved transaction."));
          return;
        }
        // A resume with nothing pending returns the current state, including the challenge that
        // later buys are compared against.
        if (r.op == "resume") {
          Reply(sender, "idle", null, "", state);
          return;
        }
        if (state.service == "hallvard") {
          Reply(sender, "notice", null,
            L.Wire("This dwarf now opens the marketplace. Previously authorized trades can still finish."));
          return;
        }
        // NewBuy compares the request's schema and challenge with the stored challenge. Complete
        // stores a fresh challenge after each finished trade.
        if (!IslandCompletionState.NewBuy(r.schema, r.challenge,
          state.challenge)) {
          Reply(sender, "notice", null,
            L.Wire("Refresh this service before another purchase."));
          return;
        }
        if (Pov6IslandServices.RetiringService(state.service)) {
          Reply(sender, "notice", null,
            L.Wire("This island service has retired. Previously authorized trades can still finish."));
          return;
        }
        if (state.service == "hallvard" && !Pov6IslandServices
          .HallvardSeated(actor)) {
          Reply(sender, "notice", null,
            L.Wire("Hallvard is preparing his chair at the table. Older saved trades can still finish."));
          return;
        }
        // The request id must be a 32-digit hex GUID in "N" format and not all zeros. It becomes
        // the packet id, the ledger nonce suffix and the owner receipt key suffix.
        System.Guid intent;
        if (!System.Guid.TryParseExact(r.id, "N", out intent)
          || intent == System.Guid.Empty) return;
        string refusal;
        if (!NewPurchaseAllowed(sender, actor, state.service, r.slot, out refusal)) {
          Reply(sender, "notice", null, refusal);
          return;
        }
        // The sequence is one past the state's last completed sequence. Checked arithmetic makes a
        // long overflow throw into the catch block instead of wrapping.
        var p = new Packet { id = r.id, character = r.character,
          world = ZNet.instance.GetWorldUID(), actorUser = state.actorUser,
          actorId = state.actorId, epoch = SelectedEpoch,
          service = state.service, slot = r.slot,
          dismissedBefore = r.dismissedBefore,
          sequence = checked(state.sequence + 1) };
        // started.json is written before Freeze changes the actor, and frozen.json only after the
        // frozen packet validates, so the files show how far the reservation got.
        Write(Path.Combine(HostDirectory(p), "started.json"), p, true);
        Freeze(actor, p);
        if (!Valid(p)) throw new InvalidDataException(
          "Native island authorization is invalid.");
        Write(Path.Combine(HostDirectory(p), "frozen.json"), p, true);
        // The packet becomes pending only after both evidence files exist, and it is saved to the
        // actor before the owner is told to proceed.
        state.pending = p;
        SaveState(actor, state);
        Reply(sender, "authorize", p, "");
      } catch (System.Exception e) {
        UnityEngine.Debug.LogWarning(
          "Beyond island transaction paused; evidence retained: " +
          e.GetBaseException().Message);
        Reply(sender, "notice", null,
          L.Wire("This service needs saved transaction recovery. Its items and records have been kept."));
      }
    }


    /// <summary>
    /// Decides whether a new purchase may start and returns a refusal message through reason. Only
    /// ragn, hallvard and keeper pass the first check. Every accepted path ends at
    /// PersonalPurchaseStageAllowed, which can replace reason with its own text.
    /// </summary>
    static bool NewPurchaseAllowed(long peer, ZDO actor, string service,
      int slot, out string reason) {
      reason = L.Wire("That native offer is unavailable for a new purchase.");
      if (service != "ragn" && service != "hallvard" && service != "keeper")
        return false;
      // The encounter level and biome come from the actor; a missing or unparseable biome string
      // fails Enum.TryParse and refuses the purchase.
      int difficulty = actor.GetInt("pt.enc.lvl", 0);
      Heightmap.Biome biome;
      if (!System.Enum.TryParse(actor.GetString("mellarel.beyond.pov6.island.biome", ""), out biome))
        return false;
      if (!Pov6IslandServices.PersonalPurchaseStageAllowed(peer, difficulty,
        biome, out reason)) return false;
      // For ragn, the slot is a gambling category index. Every base prefab the category could
      // yield must pass the stage check with its craft level (at least 1) and base biome, so one
      // null or ineligible base refuses the whole category.
      if (service == "ragn") {
        if (slot < 0 || slot >= PassiveTree.Encounters.Merchants.Cats.Length) {
          reason = L.Wire("That native gambling category is unavailable.");
          return false;
        }
        var bases = PassiveTree.Encounters.Merchants.Bases(
          (PassiveTree.Encounters.Merchants.Cat)slot, null, difficulty);
        if (bases.Count == 0) {
          reason = L.Wire("That native gambling category has no eligible equipment.");
          return false;
        }
        foreach (var prefab in bases) {
          if (prefab == null) {
            reason = L.Wire("That native gambling category has unavailable equipment.");
            return false;
          }
          if (!Pov6IslandServices.PersonalPurchaseStageAllowed(peer,
            System.Math.Max(1, PassiveTree.Loot.CraftLevel.OfPrefab(prefab.name)),
            PassiveTree.Loot.ItemAscension.BaseBiome(prefab.name), out reason))
            return false;
        }
        return true;
      }
      // Other services sell a fixed stock slot, which must be in range and hold an item with a
      // drop prefab.
      var stock = Stock(actor, service);
      if (slot < 0 || slot >= stock.Count || stock[slot]?.m_dropPrefab == null) {
        reason = L.Wire("That native stock item is unavailable.");
        return false;
      }
      var item = stock[slot];
      // Hallvard room maps are gated by the map definition's minimum level and the biome at that
      // level, not by the item's own level.
      if (service == "hallvard") {
        var def = PassiveTree.Encounters.HallMaps.HallMapDefs
          .Get(item.m_dropPrefab.name);
        if (def == null) {
          reason = L.Wire("That native room map is unsupported.");
          return false;
        }
        return Pov6IslandServices.PersonalPurchaseStageAllowed(peer, def.MinLevel,
          PassiveTree.BiomeLevels.BiomeAt(def.MinLevel), out reason);
      }
      // Max(1, ...) raises an item level of 0 or below to 1 for the stage check.
      return Pov6IslandServices.PersonalPurchaseStageAllowed(peer,
        System.Math.Max(1, Valheiman.Api.Items.ItemLevel(item)),
        PassiveTree.Loot.ItemAscension.BiomeOf(item), out reason);
    }

    /// <summary>
    /// Reserves the chosen offer on the actor and copies the price and the item, or the gambling
    /// entry, into the packet. It throws if the offer is gone, so OnAsk's catch keeps the started
    /// evidence.
    /// </summary>
    static void Freeze(ZDO actor, Packet packet) {
      int level = actor.GetInt("pt.enc.lvl", 0);
      if (packet.service == "ragn") {
        if (packet.slot < 0
          || packet.slot >= PassiveTree.Encounters.Merchants.Cats.Length
          || PassiveTree.Encounters.Merchants.Bases(
            (PassiveTree.Encounters.Merchants.Cat)packet.slot, null, level)
            .Count == 0)
          throw new System.InvalidOperationException(
            "The selected native gambling category is unavailable.");
        // The gambling ledger holds at most 512 entries, checked before the new entry is appended.
        var entries = PassiveTree.Encounters.Merchants.Ledger(actor);
        if (entries.Count >= 512 || entries.Any(entry => entry.Nonce == packet.id))
          throw new InvalidDataException("Native gambling ledger is full or repeated.");
        // The entry stores a random seed taken from a fresh GUID's hash, and its biome falls back
        // to Meadows when the actor has none.
        var entry = new PassiveTree.Encounters.Merchants.Entry {
          Nonce = packet.id, Player = packet.character,
          Kind = PassiveTree.Encounters.Merchants.Kind.Gamble,
          Cat = packet.slot, Level = level,
          Price = PassiveTree.Encounters.Merchants.Price(
            (PassiveTree.Encounters.Merchants.Cat)packet.slot, level),
          Seed = System.Guid.NewGuid().GetHashCode(),
          Biome = actor.GetString("mellarel.beyond.pov6.island.biome", "Meadows") };
        // The nonce is prefixed before Encode, so packet.entry and the ledger copy carry the same
        // prefixed nonce that Complete later searches for and compares.
        entry.Nonce = "beyond-island:" + packet.id;
        packet.price = entry.Price;
        packet.entry = entry.Encode();
        entries.Add(entry);
        SaveLedger(actor, entries);
        return;
      }
      // Stock offers must exist and not be marked sold; Sold is read with the stock count so slot
      // indexes line up.
      var stock = Stock(actor, packet.service);
      if (packet.slot < 0 || packet.slot >= stock.Count
        || stock[packet.slot] == null || Sold(actor, packet.service,
        stock.Count)[packet.slot])
        throw new System.InvalidOperationException(
          "That native offer has already been claimed or is unavailable.");
      packet.item = PassiveTree.Encounters.Merchants.Pack(stock[packet.slot]);
      packet.price = Prices(actor, packet.service, stock.Count)[packet.slot];
      // The sold marker "r" plus the invariant-culture character id records who reserved the slot.
      // Complete requires exactly this value and then replaces it with "d" plus the id.
      string receiptOwner = "r" + packet.character.ToString(
        System.Globalization.CultureInfo.InvariantCulture);
      // Keeper reservations set the encounter state to 1 and record the reserving character and
      // chosen slot, leaving done false until Complete.
      if (packet.service == "keeper") {
        actor.Set("pt.enc.state", 1);
        actor.Set("pt.enc.by", packet.character);
        actor.Set("pt.wand.choice", packet.slot);
        actor.Set("pt.wand.done", false);
      } else {
        string key = packet.service == "sigrid" ? "pt.sig.sold"
          : "pt.finds.sold";
        // The comma list is resized to the stock count before marking. Example: an empty string
        // splits into one empty value and is padded to 9 entries. If character 42 reserves slot 3,
        // it saves as ",,,r42,,,,,", because string.Join writes null entries as empty.
        var values = actor.GetString(key, "").Split(',');
        System.Array.Resize(ref values, stock.Count);
        values[packet.slot] = receiptOwner;
        actor.Set(key, string.Join(",", values));
      }
    }

    /// <summary>
    /// Finalizes a host transaction when the owner reports a result. A request that does not match
    /// the pending packet is treated as a repeat of the last completed one, or looked up through
    /// CompletedHostRequest, and is answered with done without changing the actor.
    /// </summary>
    static void Complete(long sender, Request request, ZDO actor,
      ActorState state) {
      var packet = state.pending;
      if (packet == null || request.id != packet.id) {
        packet = state.lastDone;
        // Repeating lastDone needs a matching proof and an owner-result.json whose content equals
        // exactly what the first completion wrote; done.json is then written once and done is sent
        // again.
        if (packet != null && request.id == packet.id
          && request.character == packet.character && request.proof
          == ("done:" + Hash(Json(packet)))) {
          string ownerPath = Path.Combine(HostDirectory(packet),
            "owner-result.json");
          if (!File.Exists(ownerPath) || !JToken.DeepEquals(Read<JObject>(ownerPath),
            JObject.FromObject(new { schema = 1, proof = Hash(Json(packet)),
            character = packet.character })))
            throw new InvalidDataException(
              "Island host completion requires its exact prior owner result.");
          WriteExactOnce(Path.Combine(HostDirectory(packet), "done.json"),
            new { schema = 1, proof = Hash(Json(packet)),
              character = packet.character });
          Reply(sender, "done", packet, "", state);
          return;
        }
        Packet completed = CompletedHostRequest(request, state);
        if (completed != null) Reply(sender, "done", completed, "", state);
        return;
      }
      // Every field tying the result to the pending packet must match, including dismissedBefore;
      // a mismatch returns with no reply.
      if (request.id != packet.id || request.character != packet.character
        || request.dismissedBefore != packet.dismissedBefore
        || request.proof != ("done:" + Hash(Json(packet)))) return;
      // owner-result.json is written before the native state changes; it is the record the
      // lastDone branch above requires.
      WriteExactOnce(Path.Combine(HostDirectory(packet), "owner-result.json"),
        new { schema = 1, proof = Hash(Json(packet)),
          character = packet.character });
      // For ragn, the ledger must hold one entry with the prefixed nonce whose encoding equals the
      // frozen entry, and that entry is removed. SingleOrDefault throws on duplicates, and the
      // caller's catch turns that into a recovery notice.
      if (packet.service == "ragn") {
        var entries = PassiveTree.Encounters.Merchants.Ledger(actor);
        var entry = entries.SingleOrDefault(item => item.Nonce
          == "beyond-island:" + packet.id);
        if (entry == null || entry.Encode() != packet.entry)
          throw new InvalidDataException(
            "Native gambling ledger differs from the frozen authorization.");
        entries.Remove(entry);
        SaveLedger(actor, entries);
      } else if (packet.service == "keeper") {
        actor.Set("pt.wand.done", true);
      } else {
        // The sold slot must still carry this character's "r" reservation marker.
        string key = packet.service == "sigrid" ? "pt.sig.sold"
          : "pt.finds.sold";
        var values = actor.GetString(key, "").Split(',');
        string receiptOwner = "r" + packet.character.ToString(
          System.Globalization.CultureInfo.InvariantCulture);
        if (packet.slot >= values.Length || values[packet.slot] != receiptOwner)
          throw new InvalidDataException(
            "Native sold slot differs from the frozen authorization.");
        // Keep a terminal non-empty marker in the sold slot.
        values[packet.slot] = "d" + packet.character.ToString(
          System.Globalization.CultureInfo.InvariantCulture);
        actor.Set(key, string.Join(",", values));
      }
      // Clearing pending and storing lastDone, the packet sequence and a new challenge all go into
      // one SaveState, after which the actor accepts new buys again.
      state.pending = null;
      state.lastDone = packet;
      state.sequence = packet.sequence;
      state.challenge = System.Guid.NewGuid().ToString("N");
      SaveState(actor, state);
      WriteExactOnce(Path.Combine(HostDirectory(packet), "done.json"),
        new { schema = 1, proof = Hash(Json(packet)),
          character = packet.character });
      Reply(sender, "done", packet, "", state);
    }

    /// <summary>
    /// Stores the ledger as encoded entries joined by ";"; an empty list saves an empty string.
    /// </summary>
    static void SaveLedger(ZDO actor,
      System.Collections.Generic.List<PassiveTree.Encounters.Merchants.Entry>
      entries) {
      actor.Set("pt.merch.ledger", string.Join(";", entries.Select(entry
        => entry.Encode()).ToArray()));
    }

    /// <summary>
    /// Handles a reply on the receiving side. It accepts only the server peer, or itself when this
    /// process is the server, with the same 1 MiB size cap.
    /// </summary>
    static void OnReply(long sender, ZPackage input) {
      if (ZNet.instance == null || input.Size() > 1048576 || (ZNet.instance
        .IsServer() ? sender != ZNet.GetUID() :
        ZNet.instance.GetServerPeer()?.m_uid != sender)) return;
      try {
        // Unless this client is its own authority, the raw package bytes are copied before
        // reading, so a deferred call can replay the same reply through a new ZPackage.
        byte[] replicatedSnapshot = ServerCharacterOperations.LocalAuthority(
          Player.m_localPlayer) ? null : input.GetArray();
        Response response = Parse<Response>(input.ReadString());
        if (response.schema != 2) return;
        Player defencePlayer = Player.m_localPlayer;
        // authorize and done replies that carry a packet may be postponed by
        // ServerCharacterOperations.Defer; when it accepts, OnReply runs again later with the
        // copied bytes.
        if (replicatedSnapshot != null && defencePlayer != null
          && response.packet != null && response.kind is "authorize"
          or "done" && ServerCharacterOperations.Defer(defencePlayer,
          "island-response", () => OnReply(sender,
          new ZPackage(replicatedSnapshot)))) return;
        // A packet whose dismissedBefore differs from the local character save is ignored.
        if (response.packet != null && (defencePlayer == null
          || response.packet.dismissedBefore != CharacterSave.Get(
            defencePlayer).dismissedBefore)) return;
        // Any reply that gets this far clears the busy flag. A well-formed challenge is stored
        // under the waiting actor's service name.
        _busy = false;
        ZDO activeActor = _clientWaiting == null ? null : ZDOMan.instance
          .GetZDO(new ZDOID(_clientWaiting.actorUser, _clientWaiting.actorId));
        System.Guid parsedChallenge;
        if (activeActor != null && System.Guid.TryParseExact(
          response.challenge, "N", out parsedChallenge))
          Admissions[activeActor.GetString("mellarel.beyond.pov6.island.service", "")] = response.challenge;
        // notice and recovery replies only show their message.
        if (response.kind is "notice" or "recovery") {
          Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            L.Resolve(response.message));
          return;
        }
        // A done reply hands a valid packet to AcceptSettlement; other kinds, invalid packets and
        // an authorize without a packet are dropped.
        if (response.kind == "done" && response.packet != null
          && Valid(response.packet)) {
          AcceptSettlement(response.packet);
          return;
        }
        if (response.kind != "authorize" || response.packet == null
          || !Valid(response.packet)) return;
        Packet packet = response.packet;
        Player player = Player.m_localPlayer;
        // _receiving holds the packet being handled for the rest of this call and is cleared in
        // finally, even on return or exception.
        _receiving = packet;
        ZDO actor = ActorFor(packet);
        // An authorize is applied only when world, character id, actor, epoch and service all
        // match this player and the actor passes Local.
        if (player == null || packet.world != ZNet.instance.GetWorldUID()
          || packet.character != player.GetPlayerID() || actor == null
          || !PacketEpoch(actor, packet)
          || !Pov6IslandServices.Matches(actor, packet.service)
          || !Local(actor)) return;
        Apply(player, actor, packet);
      } catch (System.Exception e) {
        UnityEngine.Debug.LogWarning(
          "Beyond island owner transaction paused; evidence retained: " +
          e.GetBaseException().Message);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
          L.Text("This service needs saved transaction recovery. No automatic replay was made."));
      } finally { _receiving = null; }
    }

    /// <summary>
    /// Carries out the owner's side of a purchase: it charges the price, adds the item and commits
    /// the character save. Receipts in custom data and evidence files in the owner directory make a
    /// retry reuse the recorded item instead of making a new one.
    /// </summary>
    static void Apply(Player player, ZDO actor, Packet packet) {
      // While the marketplace ledger is mutating, only packets that already have a receipt
      // continue.
      if (MarketplaceLedger.Mutating && !player.m_customData.ContainsKey(
        ReceiptPrefix + packet.id)) return;
      if (!ServerCharacterOperations.LocalAuthority(player)
        && ServerCharacterOperations.Defer(player, "island-purchase",
        () => Apply(player, actor, packet))) return;
      // The actor must still be the live ZDO for its id, and the packet's identity, dismissal
      // floor and epoch must match; each mismatch throws into OnReply's catch.
      if (ZDOMan.instance.GetZDO(actor.m_uid) != actor
        || !SameActor(actor, packet.actorUser, packet.actorId))
        throw new InvalidDataException(
          "This trader authorization belongs to an earlier service identity; its evidence was kept.");
      if (packet.dismissedBefore != CharacterSave.Get(player).dismissedBefore)
        throw new InvalidDataException(
          "This island authorization was abandoned by its character owner.");
      if (!PacketEpoch(actor, packet))
        throw new InvalidDataException(
          "This authorization belongs to a retired island encounter; its carried-item evidence was kept.");
      // The fingerprint is the hash of the packet JSON, and receipts, frozen.json and
      // mutating.json are bound to it.
      string fingerprint = Hash(Json(packet));
      string receiptKey = ReceiptPrefix + packet.id;
      string receipt;
      // A "done:" receipt with this fingerprint means the purchase already happened, so only the
      // owner result and the result request are repeated. A "pending:" or mismatched receipt
      // throws.
      if (player.m_customData.TryGetValue(receiptKey, out receipt)) {
        if (receipt == "done:" + fingerprint) {
          EnsureOwnerResult(player, packet);
          Send(actor, "result", packet.slot, packet.id);
          return;
        }
        throw new InvalidDataException(
          "Island owner receipt is pending or does not match its authorization.");
      }
      string existingCompletion;
      player.m_customData.TryGetValue("mellarel.beyond.island-completed.v1",
        out existingCompletion);
      // The completion state is read and advanced before the gates but written only after the
      // inventory change. CanAccept refuses packets behind the stored checkpoint.
      var completion = IslandCompletionState.Read(
        existingCompletion, player.GetPlayerID());
      if (!completion.CanAccept(packet))
        throw new InvalidDataException(
          "An old island authorization is already behind the native actor checkpoint; no replay.");
      string nextCompletion = completion.Advance(packet,
        fingerprint);
      // These gates return without a message while another transaction, a required checkpoint or
      // another blocking feature is active. The packet stays pending on the host, and a resume
      // sends it again.
      if (InFlight || !CharacterSave.Checkpointed
        || AtlasCharacterSave.CheckpointRequired || AtlasRespecIntent.Blocked(player)
        || BankIntentFile.Blocked(player) || CommerceOwner.Blocked(player)
        || ProphecyService.InventoryBlocked(player)) return;
      string pending = PendingPath(player);
      string directory = OwnerDirectory(player, packet);
      // A strict block is tolerated only when the pending file holds this same packet.
      if (BlockedStrict(player) && Json(Read<Packet>(pending)) != Json(packet))
        throw new InvalidOperationException(
          "An earlier island transaction needs recovery.");
      // The character may hold at most 16384 island receipts before another purchase.
      if (player.m_customData.Keys.Count(key =>
        key.StartsWith(ReceiptPrefix, System.StringComparison.Ordinal))
        >= 16384)
        throw new InvalidOperationException(
          "Island character receipts need archival before another purchase.");
      // Too few coins returns with a message before any evidence file is written.
      if (PovAdapter.Coins(player) < packet.price) {
        player.Message(MessageHud.MessageType.Center,
          L.Text("Carry enough coins for this native service."));
        return;
      }
      string started = Path.Combine(directory, "started.json");
      string frozen = Path.Combine(directory, "frozen.json");
      string movingFile = Path.Combine(directory, "mutating.json");
      // Once a factory has been attempted, recover its exact frozen item;
      // never replace it with a newly manufactured equivalent.
      foreach (string family in new[] { started, frozen, movingFile,
        Path.Combine(directory, "done.json") })
        RequirePrimaryForFamily(family);
      // A mutating file or its backup means an earlier inventory move may have happened, so
      // nothing is repeated.
      if (File.Exists(movingFile) || File.Exists(movingFile + ".bak"))
        throw new InvalidDataException(
          "Island inventory movement is ambiguous; no factory or mutation was repeated.");
      // The evidence files must be consistent: a matching pending file or an existing frozen file
      // requires started.json, and started.json requires frozen.json. Example: started.json
      // without frozen.json throws.
      if ((File.Exists(pending) && Hash(Json(Read<Packet>(pending)))
        == fingerprint || File.Exists(frozen)) && !File.Exists(started)
        || File.Exists(started) && !File.Exists(frozen))
        throw new InvalidDataException(
          "Island factory evidence is incomplete; no factory was repeated.");
      ItemDrop.ItemData item;
      // When frozen.json is present, the item stored there is reused after checking that it
      // belongs to this fingerprint.
      if (File.Exists(frozen)) {
        JObject record = Read<JObject>(frozen);
        if ((string)record["packet"] != fingerprint)
          throw new InvalidDataException(
            "Island frozen item differs from its authorization.");
        item = PassiveTree.Encounters.Merchants.Unpack((string)record["item"]
          ?? "") ?? throw new InvalidDataException(
          "Island frozen item is unavailable.");
      } else {
        // started.json and the pending file are written before the item is made, and frozen.json
        // afterwards, so the item is recorded before it can be granted.
        Write(started, packet, true);
        Write(pending, packet, false);
        item = packet.service == "ragn"
          ? PassiveTree.Encounters.Merchants.ItemOf(
              PassiveTree.Encounters.Merchants.Entry.Decode(packet.entry), player,
              actor.GetPosition())
          : PassiveTree.Encounters.Merchants.Unpack(packet.item);
        if (item == null || item.m_dropPrefab == null || item.m_stack < 1)
          throw new InvalidOperationException(
            "Native island item factory did not complete.");
        Write(frozen, new { schema = 1, packet = fingerprint,
          item = PassiveTree.Encounters.Merchants.Pack(item) }, true);
      }
      // With no room, this returns with a message; the frozen item stays on disk for the next
      // attempt.
      if (!player.GetInventory().CanAddItem(item, -1)) {
        player.Message(MessageHud.MessageType.Center,
          L.Text("Make room for the saved item, then speak to the merchant again."));
        return;
      }
      // Sigrid equipment that can have a rarity must be open to this player at the actor's level,
      // which defaults to 1.
      if (packet.service == "sigrid" && item.m_shared != null
        && PassiveTree.Rarity.CanHave(item) && !PassiveTree
        .Encounters.Merchants.OpenTo(player, item, actor.GetInt("pt.enc.lvl", 1)))
        throw new InvalidOperationException(
          "This native equipment offer is not yet available to this character.");
      // Hold the in-flight gate across the remaining mutation and save.
      InFlight = true;
      try {
      // mutating.json holds the item hash and price. The receipt becomes "pending:" before coins
      // are taken and "done:" only after AddItem succeeds.
      Write(movingFile, new { schema = 1, packet = fingerprint,
        item = Hash(PassiveTree.Encounters.Merchants.Pack(item)),
        price = packet.price }, true);
      player.m_customData[receiptKey] = "pending:" + fingerprint;
      if (packet.price > 0) BankInventory.TakeCoins(player, packet.price);
      if (!player.GetInventory().AddItem(item.Clone()))
        throw new InvalidOperationException(
          "Native island inventory movement did not complete.");
      player.m_customData[receiptKey] = "done:" + fingerprint;
      player.m_customData["mellarel.beyond.island-completed.v1"] = nextCompletion;
      // PruneCompletedOwnerReceipts returns the entries it removed. A failed commit restores them,
      // along with the earlier receipt and completion value, before rethrowing.
      var pruned = PruneCompletedOwnerReceipts(player, packet, completion);
      try { CharacterSave.Commit(player); } catch {
        player.m_customData[receiptKey] = "pending:" + fingerprint;
        if (existingCompletion != null)
          player.m_customData["mellarel.beyond.island-completed.v1"] = existingCompletion;
        else player.m_customData.Remove("mellarel.beyond.island-completed.v1");
        foreach (var restored in pruned)
          player.m_customData[restored.Key] = restored.Value;
        throw;
      }
      // With local authority, done.json and the result request follow the commit at once;
      // otherwise they wait for AfterDurable.
      if (ServerCharacterOperations.LocalAuthority(player)) {
        WriteExactOnce(Path.Combine(directory, "done.json"), new { schema = 1,
          proof = fingerprint });
        Send(actor, "result", packet.slot, packet.id);
        player.Message(MessageHud.MessageType.Center, packet.price == 0
          ? L.Text("Your saved gift has arrived.")
          : L.Text("Your purchase has been saved."));
      } else ServerCharacterOperations.AfterDurable(() => {
        WriteExactOnce(Path.Combine(directory, "done.json"), new { schema = 1,
          proof = fingerprint });
        Send(actor, "result", packet.slot, packet.id);
        player.Message(MessageHud.MessageType.Center, packet.price == 0
          ? L.Text("Your saved gift has arrived.")
          : L.Text("Your purchase has been saved."));
      });
      } finally { InFlight = false; }
    }

    /// <summary>
    /// Builds the offer list for a service. Hallvard items come from Finds, and other services read
    /// a one-row inventory stored on the actor. Empty cells give null entries, which callers treat
    /// as unavailable.
    /// </summary>
    static System.Collections.Generic.List<ItemDrop.ItemData> Stock(ZDO actor,
      string service) {
      if (service == "hallvard")
        return PassiveTree.Encounters.Finds.Items(actor)
          .Select(value => PassiveTree.Encounters.Merchants.Unpack(value))
          .ToList();
      // Keeper has 6 slots and the others 9; the loop below and the price count both follow from
      // this number.
      int count = service == "keeper" ? 6 : 9;
      string key = service == "keeper" ? "pt.wand.offers" : "pt.sig.stock";
      var inventory = new Inventory("beyond-island-preview", null, count, 1);
      inventory.Load(new ZPackage(actor.GetString(key, "")));
      var result = new System.Collections.Generic.List<ItemDrop.ItemData>();
      for (int i = 0; i < count; i++) result.Add(inventory.GetItemAt(i, 0));
      return result;
    }
    /// <summary>
    /// Keeper offers cost nothing, so this returns count zeros. Other services need exactly count
    /// comma-separated plain digit strings, and NumberStyles.None rejects signs and spaces.
    /// Example: "10,0,25" with count 3 gives [10, 0, 25], while "10,,25" throws.
    /// </summary>
    static int[] Prices(ZDO actor, string service, int count) {
      if (service == "keeper") return new int[count];
      string key = service == "sigrid" ? "pt.sig.price" : "mellarel.beyond.pov6.island.prices";
      var values = actor.GetString(key, "").Split(',');
      if (values.Length != count) throw new InvalidDataException(
        "Island native price count is unsupported.");
      return values.Select(value => {
        int parsed;
        if (!int.TryParse(value, System.Globalization.NumberStyles.None,
          System.Globalization.CultureInfo.InvariantCulture, out parsed)
          || parsed < 0) throw new InvalidDataException(
          "Island native price is unsupported.");
        return parsed;
      }).ToArray();
    }
  }
}
