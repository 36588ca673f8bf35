/*
 * Runs island shop trades as a journalled exchange between a player's owner-side intent file and a
 * per-service actor receipt on the host. FreezeActor and RecordAnchor write the first evidence;
 * State then reloads each receipt and refuses to continue when the actor's identity or
 * fingerprinted contents differ from it. SaveState re-fingerprints after every change, so the
 * receipt and the live actor stay in step. On the client, IslandShop maps visible rows to native
 * slots and sends buy requests, while the Blocked checks hold other actions until a pending packet
 * has a matching "done" receipt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static partial class Pov6IslandTransactions
{
    /// <summary>
    /// Reflection handles to private InventoryGui drag fields, resolved once when the class is
    /// first used.
    /// </summary>
    private static class ServerAnvilBindings
    {
        internal static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        internal static readonly FieldInfo DragSource = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        internal static readonly FieldInfo DragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    }

    /// <summary>
    /// Static state shared across the partial class; the dictionaries compare keys ordinally, so
    /// keys differing only in case stay distinct.
    /// </summary>
    private static readonly Dictionary<string, long> OwnerAcknowledgements = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ZDO> CompletionActors = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the id of the most recent buy request; Buy replaces it with a fresh GUID each time.
    /// </summary>
    private static string _request = "";
    private static readonly Dictionary<string, string> Admissions = new(StringComparer.Ordinal);
    private static int _selectedEpoch = -1;

    /// <summary>
    /// Trade record used both as the owner intent and as the host's pending or completed entry.
    /// Zero-valued epoch, sequence and dismissedBefore are left out of the JSON, and unknown fields
    /// are kept in extra so they survive a round-trip.
    /// </summary>
    [Serializable]
    internal sealed class Packet
    {
        public int schema = 1;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int epoch;
        public long world, character, actorUser;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long sequence, dismissedBefore;
        public uint actorId;
        public string id = "", service = "", item = "", entry = "";
        public int slot, price;
        [JsonExtensionData]
        public IDictionary<string, JToken> extra;
    }
    /// <summary>
    /// Per-service host receipt that binds an actor's identity and fingerprinted contents to its
    /// single pending trade and its last completed trade.
    /// </summary>
    private sealed class ActorState
    {
        public int schema = 2;
        public string service = "", native = "";
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string challenge = "";
        public long world, actorUser;
        public uint actorId;
        public Packet pending, lastDone;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long sequence, retiredSequence;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int epoch;
        [JsonExtensionData]
        public IDictionary<string, JToken> extra;
    }
    /// <summary>
    /// Client-to-host message; acknowledged starts at -1, which cannot collide with any sequence
    /// Valid accepts, since those are never negative.
    /// </summary>
    private sealed class Request
    {
        public int schema = 2, epoch;
        public long character, actorUser, acknowledged = -1, dismissedBefore;
        public uint actorId;
        public int slot;
        public string op = "", id = "", proof = "", challenge = "";
    }
    private sealed class Response
    {
        public int schema = 2;
        public string kind = "", message = "", challenge = "";
        public long sequence; public Packet packet;
    }
    /// <summary>
    /// Shop view of one island actor, whose behaviour is chosen by the actor's service string.
    /// </summary>
    private sealed class IslandShop : ShopSource
    {
        private readonly ZDO _actor;
        private readonly string _service;
        /// <summary>
        /// Maps each displayed row index to the native slot or category index, because rows skip
        /// hidden entries.
        /// </summary>
        private readonly List<int> _slots = new();

        public IslandShop(ZDO actor) { _actor = actor; _service = actor.GetString("mellarel.beyond.pov6.island.service", ""); }
        public override string Title { get { return _service == "ragn" ? PassiveTree.Encounters.RagnStall.Name : _service == "sigrid" ? PassiveTree.Encounters.Sigrid.Title : _service == "keeper" ? PassiveTree.Encounters.Wanderer.Title : "Hallvard, Keeper of Rooms"; } }
        public override string Info { get { if (_service == "hallvard" && !Pov6IslandServices.HallvardSeated(_actor)) return "Hallvard is preparing his chair at the table. Older saved trades can still finish."; if (Pov6IslandServices.RetiringService(_service)) return "This island service is retiring. Only its previously authorized trade can finish."; return _service == "ragn" ? "Choose a kind. The native merchant rolls the bundle; payment uses carried coins." : _service == "keeper" ? "One shared gift from this island encounter. Its claim survives return visits." : "Shared native stock. Payment uses carried coins."; } }
        /// <summary>
        /// Tracks the actor's data revision, which advances when its synced data changes.
        /// </summary>
        public override long Sig { get { return _actor.DataRevision; } }
        /// <summary>
        /// Busy while a request window is still open before _requestUntil, or while a transaction
        /// is in flight.
        /// </summary>
        public override bool Busy { get { return (_busy && Time.unscaledTime < _requestUntil) || InFlight; } }
        public override bool Here { get { return Pov6IslandTransactions.Local(_actor); } }

        public override List<ShopRow> Rows()
        {
            // _slots is cleared first so it always matches the rows returned by this call,
            // including the empty result.
            var rows = new List<ShopRow>(); _slots.Clear();
            var player = Player.m_localPlayer; var level = _actor.GetInt("pt.enc.lvl", 1);
            // Retiring services and an unseated Hallvard show no rows; the empty _slots then makes
            // Buy reject every index.
            if (Pov6IslandServices.RetiringService(_service) || (_service == "hallvard" && !Pov6IslandServices.HallvardSeated(_actor))) return rows;
            if (_service == "ragn")
            {
                // For Ragn, each row is a category rather than an item. Categories with no bases
                // or no ItemDrop are skipped, so for categories 0..3 where category 1 is empty,
                // _slots becomes [0,2,3].
                for (var i = 0; i < Merchants.Cats.Length; i++)
                {
                    var cat = Merchants.Cats[i]; var bases = Merchants.Bases(cat, player, level);
                    if (bases.Count == 0) continue;
                    var item = bases[0].GetComponent<ItemDrop>()?.m_itemData;
                    if (item == null) continue;
                    var cost = Merchants.Price(cat, level); _slots.Add(i);
                    rows.Add(new ShopRow { Item = item, Icon = item.GetIcon(), Name = Merchants.CatName(cat), Cost = cost, Price = cost + " coins" });
                }
                return rows;
            }
            // Stock, prices and sold flags are read as parallel lists sized by the stock count, so
            // index i refers to the same slot in all three.
            var stock = Pov6IslandTransactions.Stock(_actor, _service); var prices = Pov6IslandTransactions.Prices(_actor, _service, stock.Count); var sold = Pov6IslandTransactions.Sold(_actor, _service, stock.Count);
            for (var i = 0; i < stock.Count; i++)
            {
                // Null slots and Sigrid items the player is not eligible for are hidden. With
                // stock [A,null,B], the rows are A and B and _slots is [0,2].
                var item = stock[i]; if (item == null || (_service == "sigrid" && Rarity.CanHave(item) && !Merchants.OpenTo(player, item, level))) continue;
                _slots.Add(i);
                // A price of 0 is shown as "Gift".
                rows.Add(new ShopRow { Item = item, Icon = item.GetIcon(), Name = global::Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : ""), Cost = prices[i], Price = prices[i] == 0 ? "Gift" : prices[i] + " coins", Sold = sold[i] });
            }
            return rows;
        }
        public override void Buy(int index, Action<string, bool> say)
        {
            // The same guards as Rows apply again, because the list may be stale. The row index is
            // then translated through _slots, so buying row 1 in the example above sends slot 2.
            if (Pov6IslandServices.RetiringService(_service) || index < 0 || index >= _slots.Count || Busy || !Here) return;
            _request = Guid.NewGuid().ToString("N");
            Send(_actor, "buy", _slots[index], _request);
        }
    }

    /// <summary>
    /// Records the anchor's world, uid, level and origin once, as evidence for later CheckAnchor
    /// calls; the epoch key is written only when the selected epoch is non-zero.
    /// </summary>
    internal static void RecordAnchor(ZDO anchor)
    {
        ValidateAnchorBirthPaths();
        var position = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        var original = new JObject { ["schema"] = 1, ["world"] = ZNet.instance.GetWorldUID(), ["user"] = anchor.m_uid.UserID, ["id"] = anchor.m_uid.ID, ["level"] = anchor.GetInt("mellarel.beyond.pov6.island.level", 0), ["x"] = position.x, ["y"] = position.y, ["z"] = position.z };
        if (SelectedEpoch != 0) original["epoch"] = SelectedEpoch;
        IslandAnchorBirthEvidence.WriteOnce(Path.Combine(WorldDirectory, "anchor.json"), Json(original));
        RecordCreatedAnchorIdentity();
        TagIdentity(anchor, anchor.m_uid.UserID, anchor.m_uid.ID);
    }

    /// <summary>
    /// Throws unless the live anchor's metadata and uid match the stored anchor.json.
    /// </summary>
    internal static void CheckAnchor(ZDO anchor)
    {
        var original = Read<JObject>(Path.Combine(WorldDirectory, "anchor.json"));
        if (!AnchorMetadata(anchor, original) || !SameActor(anchor, (long)original["user"], (uint)original["id"])) throw new InvalidDataException("Native island anchor does not match retained evidence.");
    }

    /// <summary>
    /// Writes a per-service marker file holding the world and the actor's uid.
    /// </summary>
    internal static void StartFactory(ZDO actor) { var service = actor.GetString("mellarel.beyond.pov6.island.service", ""); Write(Path.Combine(WorldDirectory, service + "-factory-started.json"), new { schema = 1, world = ZNet.instance.GetWorldUID(), actorUser = actor.m_uid.UserID, actorId = actor.m_uid.ID, service }, true); }
    /// <summary>
    /// Creates the first receipt for the actor, with a fingerprint of its current contents, the
    /// selected epoch and a fresh challenge, then records and tags its identity.
    /// </summary>
    internal static void FreezeActor(ZDO actor) { var service = actor.GetString("mellarel.beyond.pov6.island.service", ""); Write(ActorPath(service), new ActorState { world = ZNet.instance.GetWorldUID(), actorUser = actor.m_uid.UserID, actorId = actor.m_uid.ID, epoch = SelectedEpoch, service = service, native = Fingerprint(actor), challenge = Guid.NewGuid().ToString("N") }, true); RecordCreatedIdentity(actor, service); TagIdentity(actor, actor.m_uid.UserID, actor.m_uid.ID); }

    /// <summary>
    /// Called only for its validation; State throws on any mismatch.
    /// </summary>
    internal static void CheckActor(ZDO actor) { State(actor); }

    /// <summary>
    /// Validates the existing receipt before anything runs. The marker is written next, then
    /// initialize may change the actor, and SaveState stores the fingerprint of whatever contents
    /// initialize produced.
    /// </summary>
    internal static void ActivateFactory(ZDO actor, Action initialize)
    {
        var state = State(actor);
        StartFactory(actor);
        initialize();
        SaveState(actor, state);
    }

    /// <summary>
    /// Loads the receipt for the actor's service and throws rather than repairing anything if its
    /// contents or identity differ. A schema 1 receipt is upgraded to schema 2 only when it carries
    /// no sequence, challenge or completion sequence numbers.
    /// </summary>
    private static ActorState State(ZDO actor)
    {
        var service = actor.GetString("mellarel.beyond.pov6.island.service", "");
        var state = Read<ActorState>(ActorPath(service));
        RequireCurrentRagnState(state);
        if (!ActorContents(actor, state, service) || !SameActor(actor, state.actorUser, state.actorId)) throw new InvalidDataException("Native island stock/claim differs from its external receipt. No reroll, reissue or automatic repair was made.");
        if (state.schema == 1)
        {
            if (state.sequence != 0 || state.challenge.Length != 0 || state.pending?.sequence > 0 || state.lastDone?.sequence > 0) throw new InvalidDataException("Legacy island state contains unknown completion fields; original retained.");
            SaveState(actor, state);
        }
        return state;
    }

    /// <summary>
    /// A null packet means there is no entry and is accepted. Otherwise the packet must pass Valid
    /// and match the receipt's world, actor uid, service and epoch.
    /// </summary>
    private static bool ActorPacket(Packet packet, ActorState state) { return packet == null || (Valid(packet) && packet.world == state.world && packet.actorUser == state.actorUser && packet.actorId == state.actorId && packet.service == state.service && packet.epoch == state.epoch); }

    /// <summary>
    /// Drops this character's pending or completed entry when it was recorded under an older
    /// dismissal floor. Evidence that includes the full prior state is written once under the
    /// transaction id, and nothing is replayed or refunded.
    /// </summary>
    private static void AbandonSupersededOwner(ZDO actor, ActorState state, long character, long floor)
    {
        var pending = state.pending?.character == character && state.pending.dismissedBefore < floor;
        var done = state.lastDone?.character == character && state.lastDone.dismissedBefore < floor;
        if (!pending && !done) return;
        // When both entries qualify, the pending id names the evidence file.
        var id = pending ? state.pending.id : state.lastDone.id;
        WriteExactOnce(Path.Combine(WorldDirectory, "transactions", id, "owner-dismissed-" + floor.ToString(CultureInfo.InvariantCulture) + ".json"), new { schema = 1, character, floor, outstanding = JObject.Parse(Json(state)), action = "owner-abandoned-without-replay-refund-or-stock-change" });
        // Sequence is raised past the dropped pending entry so its number is not reused. For
        // example, sequence 4 with pending sequence 5 becomes 5, and retiredSequence becomes 5.
        if (pending) { state.sequence = Math.Max(state.sequence, state.pending.sequence); state.pending = null; }
        if (done) state.lastDone = null;
        state.retiredSequence = state.sequence;
        state.challenge = Guid.NewGuid().ToString("N");
        SaveState(actor, state);
    }

    /// <summary>
    /// Hashes a compact JSON of the actor's identity, origin, biome and phase. For every service
    /// except anvil, it also hashes the stock, price, sold, offer and ledger keys, so any change to
    /// these alters the fingerprint.
    /// </summary>
    private static string Fingerprint(ZDO actor)
    {
        var value = new JObject { ["schema"] = actor.GetInt("mellarel.beyond.pov6.island.schema", 0), ["service"] = actor.GetString("mellarel.beyond.pov6.island.service", ""), ["phase"] = actor.GetString("mellarel.beyond.pov6.island.phase", ""), ["level"] = actor.GetInt("pt.enc.lvl", 0), ["id"] = actor.GetString("pt.enc.id", "") };
        var epoch = actor.GetInt("mellarel.beyond.pov6.island.epoch", 0);
        if (epoch != 0) value["epoch"] = epoch;
        var origin = actor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        value["originX"] = origin.x; value["originY"] = origin.y; value["originZ"] = origin.z;
        value["biome"] = actor.GetString("mellarel.beyond.pov6.island.biome", "");
        if (value["service"].Value<string>() != "anvil")
        {
            foreach (var key in new[] { "pt.sig.stock", "pt.sig.price", "pt.sig.sold", "pt.wand.offers", "pt.finds.items", "pt.finds.sold", "pt.merch.ledger", "mellarel.beyond.pov6.island.prices" })
                value[key] = actor.GetString(key, "");
            value["pt.enc.state"] = actor.GetInt("pt.enc.state", 0);
            value["pt.enc.by"] = actor.GetLong("pt.enc.by", 0);
            value["pt.wand.choice"] = actor.GetInt("pt.wand.choice", 0); value["pt.wand.done"] = actor.GetBool("pt.wand.done", false);
        }
        return Hash(value.ToString(Formatting.None));
    }

    /// <summary>
    /// Always saves as schema 2 and refreshes the native fingerprint, so the receipt describes the
    /// actor exactly as it is at save time.
    /// </summary>
    private static void SaveState(ZDO actor, ActorState state)
    {
        RequireCurrentRagnState(state);
        state.schema = 2; if (state.challenge.Length == 0) state.challenge = Guid.NewGuid().ToString("N"); state.native = Fingerprint(actor); Write(ActorPath(state.service), state, false);
    }

    /// <summary>
    /// Accepts only schema 1 packets that have a non-empty N-format GUID id and an epoch of 0 or
    /// the current island epoch. The service must be one of the first four entries in Services, the
    /// slot must be between 0 and 63, and the item and entry text must stay within their length
    /// caps.
    /// </summary>
    private static bool Valid(Packet packet)
    {
        return packet.schema == 1 && (packet.epoch == 0 || packet.epoch == IslandEpoch) && Guid.TryParseExact(packet.id, "N", out var id) && id != Guid.Empty && packet.world != 0 && packet.character != 0 && packet.actorId != 0 && Array.IndexOf(Pov6IslandServices.Services, packet.service) is >= 0 and < 4 && packet.sequence >= 0 && packet.dismissedBefore >= 0 && packet.price is >= 0 and <= int.MaxValue && packet.slot is >= 0 and < 64 && packet.item.Length <= 262144 && packet.entry.Length <= 4096;
    }

    internal static bool Blocked(Player player) => InFlight || AwaitingReply || JournalBlocked(player);

    /// <summary>
    /// Any storage error counts as blocked. A warning is logged at most once every 15 seconds of
    /// unscaled time.
    /// </summary>
    internal static bool JournalBlocked(Player player) { try { return PrivateBeyondAnvil.Blocked(player) || AnvilBlockedStrict(player) || BlockedStrict(player); } catch (Exception e) { if (Time.unscaledTime >= _nextStorageWarning) { _nextStorageWarning = Time.unscaledTime + 15; Debug.LogWarning("Beyond island owner evidence is blocked and preserved: " + e.GetBaseException().Message); } return true; } }

    private static bool BlockedStrict(Player player)
    {
        // A missing primary alongside a .bak or .tmp copy is treated as an error rather than as an
        // empty journal.
        var path = PendingPath(player);
        if (!File.Exists(path))
        {
            if (File.Exists(path + ".bak") || File.Exists(path + ".tmp")) throw new InvalidDataException("Island owner intent primary is missing; evidence retained.");
            return false;
        }
        var packet = Read<Packet>(path);
        if (!Valid(packet) || packet.character != player.GetPlayerID()) throw new InvalidDataException("Island owner intent is unsupported.");
        // Stays blocked until the player's custom data holds "done:" plus the hash of this exact
        // packet's JSON, so a receipt for any other content does not release it.
        return !player.m_customData.TryGetValue(ReceiptPrefix + packet.id, out var receipt) || receipt != "done:" + Hash(Json(packet));
    }

    /// <summary>
    /// True when this player has an incoming packet, an awaiting request or a pending intent file
    /// for this actor; any error yields false.
    /// </summary>
    internal static bool OwnRecovery(Player player, ZDO actor)
    {
        try
        {
            if (_receiving != null && Valid(_receiving) && _receiving.character == player.GetPlayerID() && _receiving.world == ZNet.instance.GetWorldUID() && PacketEpoch(actor, _receiving) && SameActor(actor, _receiving.actorUser, _receiving.actorId) && Pov6IslandServices.Matches(actor, _receiving.service)) return true;
            if (AwaitingReply && _clientWaiting != null && _clientWaiting.character == player.GetPlayerID() && _clientWorld == ZNet.instance.GetWorldUID() && _clientWaiting.epoch == actor.GetInt("mellarel.beyond.pov6.island.epoch", 0) && _clientWaiting.actorUser == actor.m_uid.UserID && _clientWaiting.actorId == actor.m_uid.ID) return true;
            if (!File.Exists(PendingPath(player))) return false;
            var packet = Read<Packet>(PendingPath(player));
            return Valid(packet) && packet.character == player.GetPlayerID() && packet.world == ZNet.instance.GetWorldUID() && PacketEpoch(actor, packet) && SameActor(actor, packet.actorUser, packet.actorId) && Pov6IslandServices.Matches(actor, packet.service);
        }
        catch { return false; }
    }

    /// <summary>
    /// Throws from AnvilBlockedStrict and BlockedStrict are not caught here. Only an unreceipted
    /// packet whose dismissedBefore equals the character's current value qualifies for the dialog.
    /// </summary>
    internal static bool PendingForRecoveryDialog(Player player, ZDO actor)
    {
        if (ZNet.instance == null || player != Player.m_localPlayer) return false;
        AnvilBlockedStrict(player);
        if (!BlockedStrict(player) || !File.Exists(PendingPath(player))) return false;
        var packet = Read<Packet>(PendingPath(player));
        return Valid(packet) && packet.character == player.GetPlayerID() && packet.world == ZNet.instance.GetWorldUID() && packet.dismissedBefore == CharacterSave.Get(player).dismissedBefore && PacketEpoch(actor, packet) && SameActor(actor, packet.actorUser, packet.actorId) && Pov6IslandServices.Matches(actor, packet.service);
    }

    /// <summary>
    /// Host-side check that the receipt's pending entry belongs to the given character; a failing
    /// receipt reads as false.
    /// </summary>
    internal static bool HostOwnPending(ZDO actor, long character) { try { var packet = State(actor).pending; return packet != null && Valid(packet) && packet.character == character; } catch { return false; } }

    /// <summary>
    /// Compares the packet's epoch with the actor's stored epoch, where 0 is the default when the
    /// actor has none.
    /// </summary>
    private static bool PacketEpoch(ZDO actor, Packet packet)
    {
        return Pov6IslandIdentityRules.CurrentEpoch(packet.epoch, actor.GetInt("mellarel.beyond.pov6.island.epoch", 0));
    }
}
