/*
 * Backs island service trades between a client shop window and the host's stored actor data.
 * IslandShop turns an actor ZDO into shop rows, remembering which native slot each visible row
 * stands for, and Buy sends a "buy" request tagged with a fresh id. Request and Response are the
 * wire shapes; ActorState is the host's saved record per service, holding the pending and last
 * completed Packet. Valid checks every Packet; Fingerprint hashes the actor's native shop fields
 * so SaveState can stamp them into the state. The blocking and recovery checks read the player's
 * pending-intent file and receipt entries, and AbandonSupersededOwner writes an evidence record
 * before clearing older entries.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    // First compatibility slice: repairable island service trades.  The client
    // requests by stable native identity; the current host applies the slot and
    // trade ordinal once in the Valheim thread before accepting the response.
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Request sent from client to host; acknowledged starts at -1 rather than 0, so an unset
        /// value stays distinct from a real zero.
        /// </summary>
        private sealed class Request
        {
            public int schema = 2;
            public string op = "";
            public string id = "";
            public long character, actorUser;
            public uint actorId;
            public long dismissedBefore;
            public string proof = "";
            public string challenge = "";
            public long acknowledged = -1;
            public int slot, epoch;
        }
        /// <summary>
        /// Host reply carrying a kind, a message, a new challenge, a sequence number and, when
        /// there is one, the trade Packet.
        /// </summary>
        private sealed class Response
        {
            public int schema = 2;
            public string kind = "", message = "", challenge = "";
            public long sequence;
            public Packet packet;
        }
        /// <summary>
        /// Adapts one actor ZDO to the hall shop UI; the service string is read once in the
        /// constructor, so Title and Info for this instance keep that value even if the ZDO later
        /// changes.
        /// </summary>
        private sealed class IslandShop : PassiveTree.Encounters.HallMaps.ShopSource
        {
            /// <summary>
            /// Maps each displayed row index to its native index: the category index for ragn, the
            /// stock index otherwise. Rows skip null and filtered items, so the two can differ; if
            /// stock item 1 is null, row 1 maps to slot 2.
            /// </summary>
            private readonly List<int> _slots = new List<int>();
            private readonly ZDO _actor;
            private readonly string _service;
            public IslandShop(ZDO actor)
            { _actor = actor; _service = actor.GetString("mellarel.beyond.pov6.island.service", ""); }
            /// <summary>
            /// Any service not matched here, including "hallvard" or an empty string, gets the last
            /// title.
            /// </summary>
            public override string Title => _service == "ragn" ? PassiveTree.Encounters.RagnStall.Name
                : _service == "sigrid" ? PassiveTree.Encounters.Sigrid.Title
                : _service == "keeper" ? PassiveTree.Encounters.Wanderer.Title
                : "Hallvard, Keeper of Rooms";
            /// <summary>
            /// Checked in order: unseated hallvard, then a retiring service, then ragn, then
            /// keeper, then the shared-stock default.
            /// </summary>
            public override string Info => _service == "hallvard"
                && !Pov6IslandServices.HallvardSeated(_actor)
                ? "Hallvard is preparing his chair at the table. Older saved trades can still finish."
                : Pov6IslandServices.RetiringService(_service)
                ? "This island service is retiring. Only its previously authorized trade can finish."
                : _service == "ragn" ? "Choose a kind. The native merchant rolls the bundle; payment uses carried coins."
                : _service == "keeper" ? "One shared gift from this island encounter. Its claim survives return visits."
                : "Shared native stock. Payment uses carried coins.";
            /// <summary>
            /// The ZDO's data revision changes whenever the actor's data is revised, letting the UI
            /// notice that the shop contents may be stale.
            /// </summary>
            public override long Sig => _actor.DataRevision;
            /// <summary>
            /// The local busy flag only counts until _requestUntil passes on unscaled time, so a
            /// stuck flag expires; InFlight keeps the shop busy regardless of the timer.
            /// </summary>
            public override bool Busy => (_busy && Time.unscaledTime < _requestUntil)
                || InFlight;
            public override bool Here => Local(_actor);
            public override List<PassiveTree.Encounters.HallMaps.ShopRow> Rows()
            {
                List<PassiveTree.Encounters.HallMaps.ShopRow> rows =
                    new List<PassiveTree.Encounters.HallMaps.ShopRow>();
                // Cleared before the early return, so a retiring or unseated shop leaves an empty
                // mapping and Buy rejects every index.
                _slots.Clear();
                Player player = Player.m_localPlayer;
                // Encounter level defaults to 1 when the actor has none stored.
                int level = _actor.GetInt("pt.enc.lvl", 1);
                if (Pov6IslandServices.RetiringService(_service)
                    || (_service == "hallvard"
                        && !Pov6IslandServices.HallvardSeated(_actor)))
                    return rows;
                // For ragn, one row per merchant category whose pool is non-empty; the first pool
                // object's item is only a sample to show, and the price comes from the category
                // and level.
                if (_service == "ragn")
                    for (int i = 0; i < PassiveTree.Encounters.Merchants.Cats.Length; i++)
                    {
                        PassiveTree.Encounters.Merchants.Cat c =
                            PassiveTree.Encounters.Merchants.Cats[i];
                        List<GameObject> pool =
                            PassiveTree.Encounters.Merchants.Bases(c, player, level);
                        if (pool.Count == 0) continue;
                        ItemDrop.ItemData item = pool[0].GetComponent<ItemDrop>()?.m_itemData;
                        if (item == null) continue;
                        int cost = PassiveTree.Encounters.Merchants.Price(c, level);
                        _slots.Add(i);
                        rows.Add(new PassiveTree.Encounters.HallMaps.ShopRow
                        { Item = item, Icon = item.GetIcon(),
                          Name = PassiveTree.Encounters.Merchants.CatName(c),
                          Cost = cost, Price = cost + " coins" });
                    }
                else
                {
                    // stock, prices and sold are built to stock.Count and read in parallel by the
                    // same index i.
                    List<ItemDrop.ItemData> stock =
                        Pov6IslandTransactions.Stock(_actor, _service);
                    int[] prices =
                        Pov6IslandTransactions.Prices(_actor, _service, stock.Count);
                    bool[] sold = Pov6IslandTransactions.Sold(_actor, _service, stock.Count);
                    for (int i = 0; i < stock.Count; i++)
                    {
                        ItemDrop.ItemData item = stock[i];
                        if (item == null) continue;
                        // Sigrid hides items that can carry rarity but are not open to this player
                        // at the encounter level; the slot is skipped, not added.
                        if (_service == "sigrid" && PassiveTree.Rarity.CanHave(item)
                            && !PassiveTree.Encounters.Merchants.OpenTo(player, item, level))
                            continue;
                        _slots.Add(i);
                        // A stack of 3 shows as " x3"; a price of 0 shows as "Gift" instead of "0
                        // coins".
                        rows.Add(new PassiveTree.Encounters.HallMaps.ShopRow
                        { Item = item, Icon = item.GetIcon(),
                          Name = Localization.instance.Localize(item.m_shared.m_name)
                              + (item.m_stack > 1 ? " x" + item.m_stack : ""),
                          Cost = prices[i], Price = prices[i] == 0 ? "Gift"
                              : prices[i] + " coins", Sold = sold[i] });
                    }
                }
                return rows;
            }
            /// <summary>
            /// Rejects retiring services, out-of-range rows, busy shops and non-local actors. The
            /// new id goes into the static _request shared by every shop instance, and the native
            /// slot, not the row index, is sent.
            /// </summary>
            public override void Buy(int index, Action<string, bool> say)
            {
                if (Pov6IslandServices.RetiringService(_service)
                    || index < 0 || index >= _slots.Count || Busy || !Here) return;
                _request = Guid.NewGuid().ToString("N");
                Pov6IslandTransactions.Send(_actor, "buy", _slots[index], _request);
            }
        }
        /// <summary>
        /// Host-side record saved per service: pending is the trade in progress and lastDone the
        /// most recent finished one. Fields marked Ignore are left out of the JSON when zero, and
        /// extra keeps unknown JSON properties so they survive a read and rewrite.
        /// </summary>
        private sealed class ActorState
        {
            public int schema = 2;
            public long world;
            public string service = "";
            public long actorUser;
            public uint actorId;
            public Packet pending;
            public Packet lastDone;
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public long sequence;
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public long retiredSequence;
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public int epoch;
            public string native = "";
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string challenge = "";
            [JsonExtensionData]
            public IDictionary<string, JToken> extra;
        }
        /// <summary>
        /// Trade record checked by Valid; epoch, sequence and dismissedBefore are left out of the
        /// JSON at zero, and extra carries unknown properties through a round trip.
        /// </summary>
        [Serializable]
        internal sealed class Packet
        {
            public int schema = 1;
            public string id = "";
            public long world, character;
            public long actorUser;
            public uint actorId;
            public string service = "";
            public int slot, price;
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public int epoch;
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public long sequence;
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public long dismissedBefore;
            public string item = "";
            public string entry = "";
            [JsonExtensionData]
            public IDictionary<string, JToken> extra;
        }
        /// <summary>
        /// These lookup tables use ordinal comparison, so keys match exactly and case-sensitively
        /// regardless of culture.
        /// </summary>
        private static readonly
            Dictionary<string, long> OwnerAcknowledgements =new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ZDO> CompletionActors =new Dictionary<string, ZDO>(StringComparer.Ordinal);
        /// <summary>
        /// Id of the latest buy request from this client, shared by every IslandShop.
        /// </summary>
        private static string _request = "";
        private static readonly Dictionary<string, string> Admissions =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static int _selectedEpoch = -1;
        /// <summary>
        /// A null packet counts as matching, so an empty pending or lastDone slot passes. Otherwise
        /// the packet must be valid and share the state's world, actor identity, service and epoch;
        /// &amp;&amp; binds tighter than ||, so the null case stands alone.
        /// </summary>
        private static bool ActorPacket(Packet packet, ActorState state) =>
            packet == null || Valid(packet) && packet.world == state.world
            && packet.actorUser == state.actorUser && packet.actorId == state.actorId
            && packet.service == state.service
            && packet.epoch == state.epoch;
        /// <summary>
        /// Builds a JSON object of the actor's identity and shop fields and hashes its compact
        /// text. Keys are added in a fixed order, so the same data always gives the same hash.
        /// </summary>
        private static string Fingerprint(ZDO actor)
        {
            JObject data = new JObject
            {
                ["schema"] = actor.GetInt("mellarel.beyond.pov6.island.schema", 0),
                ["service"] = actor.GetString("mellarel.beyond.pov6.island.service", ""),
                ["phase"] = actor.GetString("mellarel.beyond.pov6.island.phase", ""),
                ["level"] = actor.GetInt("pt.enc.lvl", 0),
                ["id"] = actor.GetString("pt.enc.id", "")
            };
            int epoch = actor.GetInt("mellarel.beyond.pov6.island.epoch", 0);
            // The epoch key is added only when nonzero, so an epoch of 0 hashes the same as having
            // no epoch key at all.
            if (epoch != 0) data["epoch"] = epoch;
            Vector3 origin = actor.GetVec3("mellarel.beyond.pov6.island.origin",
                Vector3.zero);
            data["originX"] = origin.x;
            data["originY"] = origin.y;
            data["originZ"] = origin.z;
            data["biome"] = actor.GetString("mellarel.beyond.pov6.island.biome", "");
            string service = (string)data["service"];
            // For the anvil service the shop stock, price and claim fields are left out, so
            // changes to them do not alter an anvil fingerprint.
            if (service != "anvil")
            {
                foreach (string key in new[] { "pt.sig.stock", "pt.sig.price",
                    "pt.sig.sold", "pt.wand.offers", "pt.finds.items", "pt.finds.sold",
                    "pt.merch.ledger", "mellarel.beyond.pov6.island.prices" })
                    data[key] = actor.GetString(key, "");
                data["pt.enc.state"] = actor.GetInt("pt.enc.state", 0);
                data["pt.enc.by"] = actor.GetLong("pt.enc.by", 0L);
                data["pt.wand.choice"] = actor.GetInt("pt.wand.choice", 0);
                data["pt.wand.done"] = actor.GetBool("pt.wand.done", false);
            }
            return Hash(data.ToString(Formatting.None));
        }
        /// <summary>
        /// An existing challenge is kept and a new one is made only when it is empty. The native
        /// fingerprint is taken fresh on every save, so the stored value matches the actor at save
        /// time.
        /// </summary>
        private static void SaveState(ZDO actor, ActorState state)
        {
            RequireCurrentRagnState(state);
            state.schema = 2;
            if (state.challenge.Length == 0) state.challenge = Guid.NewGuid().ToString("N");
            state.native = Fingerprint(actor);
            Write(ActorPath(state.service), state, false);
        }
        /// <summary>
        /// Requires schema 1, an epoch of 0 or the current IslandEpoch, a non-empty 32-digit "N"
        /// GUID id, and nonzero world, character and actorId. The service must be one of the first
        /// four entries of Services, the slot 0 to 63, the item at most 262144 characters and the
        /// entry at most 4096; a slot of 64 fails.
        /// </summary>
        private static bool Valid(Packet packet)
        {
            Guid id;
            bool ok = packet.schema == 1 && (packet.epoch == 0
                || packet.epoch == IslandEpoch) && Guid.TryParseExact(packet.id, "N", out id)
                && id != Guid.Empty
                && packet.world != 0L && packet.character != 0L && packet.actorId != 0U;
            int service = Array.IndexOf(Pov6IslandServices.Services, packet.service);
            return ok && service >= 0 && service < 4
                && packet.sequence >= 0L && packet.dismissedBefore >= 0L
                && packet.price >= 0 && packet.price <= int.MaxValue
                && packet.slot >= 0 && packet.slot < 64
                && packet.item.Length <= 262144 && packet.entry.Length <= 4096;
        }
        internal static bool Blocked(Player player) =>
            InFlight || AwaitingReply || JournalBlocked(player);
        /// <summary>
        /// Any exception from the strict checks is treated as blocked, and the warning is limited
        /// to once every 15 seconds of unscaled time.
        /// </summary>
        internal static bool JournalBlocked(Player player)
        {
            try { return PrivateBeyondAnvil.Blocked(player)
                || AnvilBlockedStrict(player) || BlockedStrict(player); }
            catch (Exception ex)
            {
                if (Time.unscaledTime >= _nextStorageWarning)
                {
                    _nextStorageWarning = Time.unscaledTime + 15f;
                    Debug.LogWarning("Beyond island owner evidence is blocked and preserved: "
                        + ex.GetBaseException().Message);
                }
                return true;
            }
        }

        /// <summary>
        /// A missing primary file next to a .bak or .tmp throws, which JournalBlocked turns into
        /// "blocked". An invalid packet, or one for another character, also throws. Otherwise the
        /// player stays blocked until a receipt under ReceiptPrefix plus the id holds "done:" plus
        /// the hash of this exact packet's JSON, so a receipt for different content with the same
        /// id still blocks.
        /// </summary>
        private static bool BlockedStrict(Player player)
        {
            string path = PendingPath(player);
            if (!File.Exists(path))
            {
                if (File.Exists(path + ".bak") || File.Exists(path + ".tmp"))
                    throw new InvalidDataException(
                        "Island owner intent primary is missing; evidence retained.");
                return false;
            }
            Packet packet = Read<Packet>(path);
            if (!Valid(packet) || packet.character != player.GetPlayerID())
                throw new InvalidDataException("Island owner intent is unsupported.");
            return !player.m_customData.TryGetValue(ReceiptPrefix + packet.id,
                out string done) || done != "done:" + Hash(Json(packet));
        }
        /// <summary>
        /// Checks three sources in order: the packet now being received, the client's request still
        /// waiting for a reply, then the pending file on disk. The waiting request compares epochs
        /// exactly, while the packets go through PacketEpoch. Any exception answers false.
        /// </summary>
        internal static bool OwnRecovery(Player player, ZDO actor)
        {
            try
            {
                if (_receiving != null && Valid(_receiving)
                    && _receiving.character == player.GetPlayerID() && _receiving.world == ZNet.instance.GetWorldUID()
                    && PacketEpoch(actor, _receiving)
                    && SameActor(actor, _receiving.actorUser, _receiving.actorId)
                    && Pov6IslandServices.Matches(actor, _receiving.service)) return true;
                Request waiting = _clientWaiting;
                if (AwaitingReply && waiting != null
                    && waiting.character == player.GetPlayerID() && _clientWorld == ZNet.instance.GetWorldUID()
                    && waiting.epoch == actor.GetInt("mellarel.beyond.pov6.island.epoch", 0)
                    && waiting.actorUser == actor.m_uid.UserID
                    && waiting.actorId == actor.m_uid.ID) return true;
                if (!File.Exists(PendingPath(player))) return false;
                Packet packet = Read<Packet>(PendingPath(player));
                return Valid(packet) && packet.character == player.GetPlayerID() && packet.world ==
                    ZNet.instance.GetWorldUID() && PacketEpoch(actor, packet)
                    && SameActor(actor, packet.actorUser, packet.actorId)
                    && Pov6IslandServices.Matches(actor, packet.service);
            }
            catch { return false; }
        }
        /// <summary>
        /// True only when the actor's stored pending packet is valid and belongs to this character;
        /// read failures answer false.
        /// </summary>
        internal static bool HostOwnPending(ZDO actor, long character)
        {
            try
            {
                Packet packet = State(actor).pending;
                return packet != null && Valid(packet) && packet.character == character;
            }
            catch { return false; }
        }
        /// <summary>
        /// The packet's epoch and the actor's stored epoch are compared by the identity rules
        /// helper, not by plain equality.
        /// </summary>
        private static bool PacketEpoch(ZDO actor, Packet packet) =>
            Pov6IslandIdentityRules.CurrentEpoch(
                packet.epoch, actor.GetInt("mellarel.beyond.pov6.island.epoch", 0));
        /// <summary>
        /// Acts only when this character's pending or lastDone entry has dismissedBefore below
        /// floor; if both match, the pending id names the evidence path.
        /// </summary>
        private static void AbandonSupersededOwner(ZDO actor, ActorState state,
            long character, long floor)
        {
            bool pending = state.pending != null
                && state.pending.character == character
                && state.pending.dismissedBefore < floor;
            bool done = state.lastDone != null
                && state.lastDone.character == character
                && state.lastDone.dismissedBefore < floor;
            if (!pending && !done) return;
            string id = pending ? state.pending.id : state.lastDone.id;
            // The evidence file is written once before the state changes, so the record exists
            // before the entries are cleared. The floor is formatted with invariant culture, so
            // the file name does not vary by locale.
            WriteExactOnce(Path.Combine(WorldDirectory, "transactions", id,
                "owner-dismissed-" + floor.ToString(CultureInfo.InvariantCulture) + ".json"),
                new { schema = 1, character, floor,
                    state = JObject.Parse(Json(state)),
                    action = "owner-abandoned-without-replay-refund-or-stock-change" });
            // The sequence never moves backward; with state.sequence 5 and pending.sequence 7 it
            // becomes 7, and retiredSequence then becomes 7 as well.
            if (pending) { state.sequence = Math.Max(state.sequence,
                state.pending.sequence); state.pending = null; }
            if (done) state.lastDone = null;
            state.retiredSequence = state.sequence;
            // A fresh challenge is issued on abandonment, so SaveState keeps this new value
            // instead of the old one.
            state.challenge = Guid.NewGuid().ToString("N");
            SaveState(actor, state);
        }
        /// <summary>
        /// Reflection handles for InventoryGui's private drag item, drag inventory and drag amount
        /// fields, resolved once through Harmony's AccessTools when the class is first used.
        /// </summary>
        private static class ServerAnvilBindings
        {
            internal static readonly FieldInfo DragItem =
                AccessTools.Field(typeof(InventoryGui), "m_dragItem");
            internal static readonly FieldInfo DragSource =
                AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
            internal static readonly FieldInfo DragAmount =
                AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        }
    }
}
