/*
 * Tracks per-thread loot-scope state for equipment rewards on Beyond floors, and keeps a JSON
 * checkpoint in the player's custom data that records the latest completed bank and commerce
 * results for each world. EquipmentLootScope scopes are opened with Context or Pool and closed by
 * disposing the returned Lease, which writes back the outer values. FinancialCompletionCheckpoint
 * methods all start from Read, which parses and validates the stored JSON and throws
 * InvalidDataException on anything unexpected. The Stage methods build a new checkpoint and apply
 * it, together with removals of superseded receipt keys, through a Change. That Change records
 * every prior value so Restore can roll the whole write back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;
#pragma warning disable BepInEx002, BepInEx003

namespace Beyond.Plugin.Integration
{
    internal static class EquipmentLootScope
    {
        /// <summary>
        /// The floor and the pool flag are ThreadStatic, so each thread has its own scope. A floor
        /// of 0 means no Beyond floor is active.
        /// </summary>
        [ThreadStatic]
        private static int _floor;
        [ThreadStatic]
        private static bool _equipmentPool;
        /// <summary>
        /// RewardFloor reports the floor even outside a pool. PoolFloor stays 0 unless Pool()
        /// turned the flag on. For example, after Context(5) and then Pool(), PoolFloor is 5; after
        /// Context(5) alone, it is 0.
        /// </summary>
        internal static int RewardFloor => _floor;
        internal static int PoolFloor => _equipmentPool ? _floor : 0;

        // Only a call already inside an equipment pool, on a Beyond floor,
        // becomes unrestricted.
        internal static bool Bypass(bool equipmentGroup)
        {
            return equipmentGroup && PoolFloor > 0;
        }

        /// <summary>
        /// Holds the floor and pool flag that were in effect before a scope was opened. Disposing
        /// it writes them back, so nested using blocks unwind in reverse order.
        /// </summary>
        internal readonly struct Lease : IDisposable
        {
            private readonly int _previousFloor;
            private readonly bool _pool;
            internal Lease(int floor, bool pool)
            {
                _previousFloor = floor;
                _pool = pool;
            }

            /// <summary>
            /// Restores rather than clears, so when an inner scope ends, the outer scope's values
            /// come back instead of zero. A default Lease restores 0 and false.
            /// </summary>
            public void Dispose()
            {
                _floor = _previousFloor;
                _equipmentPool = _pool;
            }
        }

        /// <summary>
        /// Accepts floors 0 to 20 and always starts with the pool flag off, so a pool opened in an
        /// outer scope does not carry into a new floor context.
        /// </summary>
        internal static Lease Context(int floor)
        {
            if (floor < 0 || floor > 20) throw new ArgumentOutOfRangeException(nameof(floor));
            var lease = new Lease(_floor, _equipmentPool);
            _floor = floor;
            _equipmentPool = false;
            return lease;
        }

        /// <summary>
        /// Accepts only floors 1 to 20, changes only the floor and returns no Lease. The new floor
        /// lasts until another call, or an enclosing Lease's Dispose, overwrites it.
        /// </summary>
        internal static void AuthorizeContext(int floor)
        {
            if (floor < 1 || floor > 20) throw new ArgumentOutOfRangeException(nameof(floor));
            _floor = floor;
        }

        /// <summary>
        /// Turns the pool flag on only when a floor is set. With floor 0 the flag stays false, so
        /// Bypass keeps returning false.
        /// </summary>
        internal static Lease Pool()
        {
            var lease = new Lease(_floor, _equipmentPool);
            _equipmentPool = _floor > 0;
            return lease;
        }
    }

    /// <summary>
    /// Stores a single JSON object under Key. It holds a schema number, the character id and a
    /// worlds map. Each world id in the map points to up to five slots: bank, commerce, entry,
    /// private and runicchest.
    /// </summary>
    internal static class FinancialCompletionCheckpoint
    {
        private const string Key = "mellarel.beyond.finance.v2";
        /// <summary>
        /// Returns a fresh, empty schema-2 object when the key is absent. Every other member calls
        /// this, so a stored checkpoint that fails validation makes all of them throw, and the
        /// stored text is left as it was.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject Read(Player player)
        {
            if (!player.m_customData.TryGetValue(Key, out var raw))
                return new Newtonsoft.Json.Linq.JObject { ["schema"] = 2, ["character"] = player.GetPlayerID(), ["worlds"] = new Newtonsoft.Json.Linq.JObject() };
            // The bound is 1,048,576 characters, the same limit Stage enforces before it writes.
            if (raw.Length > 1048576) throw new InvalidDataException("Beyond financial checkpoint exceeds its bound; original retained.");
            using (var text = new StringReader(raw))
            using (var reader = new Newtonsoft.Json.JsonTextReader(text) { MaxDepth = 12, DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
            {
                // Duplicate names must never choose a member
                // implementation-specifically. Reject them before JsonUtility
                // or JSON.NET can expose raw progression or money state.
                var data = Newtonsoft.Json.Linq.JObject.Load(reader, new Newtonsoft.Json.Linq.JsonLoadSettings { DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
                // If reader.Read() returns true, there is content after the object, and the data
                // is rejected. The schema must be 2 or 3, the character must equal the current
                // player's id, and there may be at most 8192 worlds.
                if (reader.Read() || data.Value<int?>("schema") is not (2 or 3)
                    || data.Value<long?>("character") != player.GetPlayerID()
                    || data["worlds"] is not Newtonsoft.Json.Linq.JObject worlds || worlds.Count > 8192)
                    throw new InvalidDataException("Unsupported Beyond financial checkpoint; original retained.");
                foreach (var record in worlds.Properties())
                {
                    // Each world key must parse as a nonzero integer. Schema 3 allows five slots
                    // per world and schema 2 allows four, because runicchest is accepted only
                    // under schema 3.
                    if (!long.TryParse(record.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id == 0
                        || record.Value is not Newtonsoft.Json.Linq.JObject item || item.Count > (data.Value<int>("schema") == 3 ? 5 : 4))
                        throw new InvalidDataException("Invalid Beyond financial source; original retained.");
                    foreach (var result in item.Properties())
                    {
                        // Every slot needs an id that is a GUID in 32-hex-digit "N" form and a
                        // revision that is a non-negative JSON integer.
                        if (result.Name is not ("bank" or "commerce" or "entry" or "private" or "runicchest")
                            || (result.Name == "runicchest" && data.Value<int>("schema") != 3)
                            || result.Value is not Newtonsoft.Json.Linq.JObject current
                            || !Guid.TryParseExact(current.Value<string>("id"), "N", out _)
                            || current["revision"] is not { Type: Newtonsoft.Json.Linq.JTokenType.Integer } || current.Value<long>("revision") < 0)
                            throw new InvalidDataException("Unsupported Beyond current financial result; original retained.");
                        // A bank slot must name this world and this character. Its moved count,
                        // prefixed with "done:", must satisfy BankReceipt.ResolvesIntent for the
                        // recorded kind and amount; a missing kind is read as "" and a missing
                        // amount as 0.
                        if (result.Name == "bank" && (current.Value<long?>("world") != id
                            || current.Value<long?>("character") != player.GetPlayerID()
                            || current["moved"] is not { Type: Newtonsoft.Json.Linq.JTokenType.Integer }
                            || !BankReceipt.ResolvesIntent("done:" + current.Value<int>("moved").ToString(),
                                current.Value<string>("kind") ?? "", current.Value<int?>("amount") ?? 0)))
                            throw new InvalidDataException("Invalid Beyond current bank result; original retained.");
                        // Non-bank slots are converted into CommerceOperation through JsonUtility.
                        // Each must be valid, done and for this world and character. The entry,
                        // private and runicchest slots must also pass their slot-specific checks.
                        if (result.Name != "bank")
                        {
                            var operation = JsonUtility.FromJson<CommerceOperation>(current.ToString(Newtonsoft.Json.Formatting.None));
                            if (operation is not { Valid: true } || operation.state != "done" || operation.world != id
                                || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                                || (result.Name == "entry" && operation.kind != "entry")
                                || (result.Name == "private" && !PrivateAnvilPurchasePolicy.IsDirect(operation))
                                || (result.Name == "runicchest" && !PrivateRunicChestPurchasePolicy.IsDirect(operation)))
                                throw new InvalidDataException("Invalid Beyond current commerce result; original retained.");
                        }
                    }
                }
                return data;
            }
        }
        /// <summary>
        /// Read has already guaranteed that worlds is an object. The method returns null when the
        /// world has no record.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject World(Newtonsoft.Json.Linq.JObject data, long world)
            => ((Newtonsoft.Json.Linq.JObject)data["worlds"])[world.ToString(CultureInfo.InvariantCulture)] as Newtonsoft.Json.Linq.JObject;
        /// <summary>
        /// Returns false when there is no bank slot or its id differs. A slot whose id matches but
        /// whose fields are inconsistent throws instead of returning false.
        /// </summary>
        internal static bool TryBank(Player player, long world, string id, out int moved)
        {
            moved = 0;
            if (World(Read(player), world)?["bank"] is not Newtonsoft.Json.Linq.JObject result || result.Value<string>("id") != id) return false;
            if (result.Value<long?>("character") != player.GetPlayerID()
                || result.Value<long?>("world") != world || result["moved"] is not { Type: Newtonsoft.Json.Linq.JTokenType.Integer }
                || result["revision"] is not { Type: Newtonsoft.Json.Linq.JTokenType.Integer } || result.Value<long>("revision") < 0
                || !BankReceipt.ResolvesIntent("done:" + result.Value<int>("moved").ToString(), result.Value<string>("kind") ?? "",
                    result.Value<int?>("amount") ?? 0))
                throw new InvalidDataException("Invalid Beyond bank completion checkpoint; original retained.");
            moved = result.Value<int>("moved");
            return true;
        }
        /// <summary>
        /// Reads the checkpoint twice. It is true only when TryBank succeeds and the stored kind,
        /// amount and revision all equal the arguments.
        /// </summary>
        internal static bool MatchesBank(Player player, long world, string id, string kind, int amount, long revision)
            => TryBank(player, world, id, out _) && World(Read(player), world)["bank"] is Newtonsoft.Json.Linq.JObject result
                && result.Value<string>("kind") == kind && result.Value<int?>("amount") == amount && result.Value<long?>("revision") == revision;
        /// <summary>
        /// Tries the commerce, entry, private and runicchest slots in that order and takes the
        /// first whose id equals id. When none matches, raw holds the runicchest slot's JSON, or ""
        /// if that slot is absent, and the method returns false.
        /// </summary>
        internal static bool TryCommerce(Player player, long world, string id, out string raw)
        {
            var item = World(Read(player), world);
            var result = item?["commerce"] as Newtonsoft.Json.Linq.JObject;
            if (result?.Value<string>("id") != id) result = item?["entry"] as Newtonsoft.Json.Linq.JObject;
            if (result?.Value<string>("id") != id) result = item?["private"] as Newtonsoft.Json.Linq.JObject;
            if (result?.Value<string>("id") != id) result = item?["runicchest"] as Newtonsoft.Json.Linq.JObject;
            raw = result?.ToString(Newtonsoft.Json.Formatting.None) ?? "";
            if (result == null || result.Value<string>("id") != id) return false;
            var operation = JsonUtility.FromJson<CommerceOperation>(raw);
            if (operation is not { Valid: true } || operation.state != "done" || operation.world != world
                || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Invalid Beyond commerce completion checkpoint; original retained.");
            return true;
        }
        /// <summary>
        /// Returns false when the save is not checkpointed, the operation has no world, it belongs
        /// to another character, there is no commerce slot, or the slot holds this same operation.
        /// Otherwise it compares revisions: a slot at revision 7 against an operation at revision 5
        /// gives true, and equal revisions give false.
        /// </summary>
        internal static bool CommerceSuperseded(Player player, CommerceOperation operation)
        {
            if (!CharacterSave.Checkpointed || operation.world == 0
                || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                || World(Read(player), operation.world)?["commerce"] is not Newtonsoft.Json.Linq.JObject current
                || current.Value<string>("id") == operation.id) return false;
            // Only older evidence may be cleaned.
            return current.Value<long>("revision") > operation.revision;
        }
        /// <summary>
        /// Returns null when the slot is absent. No checks are made here beyond those in Read.
        /// </summary>
        internal static CommerceOperation CurrentCommerce(Player player, long world)
            => World(Read(player), world)?["commerce"] is Newtonsoft.Json.Linq.JObject current
                ? JsonUtility.FromJson<CommerceOperation>(current.ToString(Newtonsoft.Json.Formatting.None)) : null;
        internal static CommerceOperation CurrentRunicChest(Player player, long world)
            => World(Read(player), world)?["runicchest"] is Newtonsoft.Json.Linq.JObject current
                ? JsonUtility.FromJson<CommerceOperation>(current.ToString(Newtonsoft.Json.Formatting.None)) : null;
        /// <summary>
        /// Yields each direct private-anvil or runic-chest purchase found in any world's private,
        /// runicchest or commerce slot, once per id. Because the method is an iterator, Read runs
        /// only when enumeration starts.
        /// </summary>
        internal static IEnumerable<CommerceOperation> ProtectedPrivateOperations(Player player)
        {
            var data = Read(player); var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in ((Newtonsoft.Json.Linq.JObject)data["worlds"]).Properties())
                foreach (var name in new[] { "private", "runicchest", "commerce" })
                {
                    if (((Newtonsoft.Json.Linq.JObject)record.Value)[name] is not Newtonsoft.Json.Linq.JObject item) continue;
                    var operation = JsonUtility.FromJson<CommerceOperation>(item.ToString(Newtonsoft.Json.Formatting.None));
                    if ((PrivateAnvilPurchasePolicy.IsDirect(operation) || PrivateRunicChestPurchasePolicy.IsDirect(operation))
                        && seen.Add(operation.id)) yield return operation;
                }
        }
        /// <summary>
        /// Marks every slot in the operation's world that holds this id as confirmed, after
        /// checking each one against the operation, and throws if no slot holds it. It writes the
        /// checkpoint straight into custom data, not through a Change, so there is nothing for
        /// Restore to undo.
        /// </summary>
        internal static void ConfirmCommerce(Player player, CommerceOperation operation)
        {
            if (!operation.Valid || operation.state != "done"
                || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Invalid Beyond financial confirmation; original retained.");
            var data = Read(player);
            var world = World(data, operation.world);
            var currentWas = false;
            if (world != null) foreach (var kind in new[] { "commerce", "entry", "private", "runicchest" })
            {
                if (world[kind] is not Newtonsoft.Json.Linq.JObject current || current.Value<string>("id") != operation.id) continue;
                var recorded = JsonUtility.FromJson<CommerceOperation>(current.ToString(Newtonsoft.Json.Formatting.None));
                if (recorded is not { state: "done" } || !recorded.Matches(operation))
                    throw new InvalidDataException("Conflicting Beyond financial confirmation; original retained.");
                current["confirmed"] = true;
                currentWas = true;
            }
            if (!currentWas) throw new InvalidDataException("Missing current Beyond financial confirmation checkpoint; original retained.");
            player.m_customData[Key] = data.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// Puts head into slot kind and checks that the previous head of that slot still resolves.
        /// A commerce head is also copied into its protected slot, and any legacy operations are
        /// folded into their protected slots. The caller keeps the returned Change so it can
        /// Restore on failure.
        /// </summary>
        private static Change Stage(Player player, long world, string kind,
            Newtonsoft.Json.Linq.JObject head, string receiptPrefix, string id, IReadOnlyList<CommerceOperation> legacy = null)
        {
            var data = Read(player);
            var worlds = (Newtonsoft.Json.Linq.JObject)data["worlds"];
            var key = world.ToString(CultureInfo.InvariantCulture);
            var item = World(data, world) ?? new Newtonsoft.Json.Linq.JObject();
            var previous = item[kind] as Newtonsoft.Json.Linq.JObject;
            // Only a new world key can hit the 8192 bound; worlds that already exist can always be
            // updated.
            if (worlds[key] == null && worlds.Count >= 8192)
                throw new InvalidDataException("Beyond financial source bound reached; pending evidence retained.");
            var oldId = previous?.Value<string>("id");
            // TryBank and TryCommerce re-read the stored checkpoint, not the one being built, so
            // the previous head is checked as it was saved.
            if (previous != null && (!Guid.TryParseExact(oldId, "N", out _)
                || (kind == "bank" ? !TryBank(player, world, oldId, out _) : !TryCommerce(player, world, oldId, out _))))
                throw new InvalidDataException("Previous Beyond financial head is unsupported; original retained.");
            string entryId = null, privateId = null, runicId = null;
            // Only commerce heads are mirrored. ProtectedSlot chooses entry, private or
            // runicchest, and the id that slot held is remembered so its receipt can be removed.
            // Writing runicchest raises the schema to 3, because schema 2 rejects that slot.
            var slot = kind == "commerce" ? FinancialCompletionSlots.ProtectedSlot(JsonUtility.FromJson<CommerceOperation>(head.ToString(Newtonsoft.Json.Formatting.None))) : null;
            if (slot == "entry") { entryId = (item["entry"] as Newtonsoft.Json.Linq.JObject)?.Value<string>("id"); item["entry"] = head.DeepClone(); }
            if (slot == "private") { privateId = (item["private"] as Newtonsoft.Json.Linq.JObject)?.Value<string>("id"); item["private"] = head.DeepClone(); }
            if (slot == "runicchest") { runicId = (item["runicchest"] as Newtonsoft.Json.Linq.JObject)?.Value<string>("id"); item["runicchest"] = head.DeepClone(); data["schema"] = 3; }
            // The mirrored slot receives a DeepClone while head goes into kind, so the two slots
            // never share one token.
            item[kind] = head; worlds[key] = item;
            // A legacy operation is written only if it is newer than the target slot. A missing
            // slot counts as revision -1, so a revision-0 operation still lands, while a legacy
            // revision of 3 leaves a slot at revision 4 untouched.
            if (legacy != null) foreach (var operation in legacy)
            {
                var protectedSlot = FinancialCompletionSlots.ProtectedSlot(operation);
                if (protectedSlot == null) continue;
                if (protectedSlot == "runicchest") data["schema"] = 3;
                var otherKey = operation.world.ToString(CultureInfo.InvariantCulture);
                var other = World(data, operation.world) ?? new Newtonsoft.Json.Linq.JObject();
                if (worlds[otherKey] == null && worlds.Count >= 8192)
                    throw new InvalidDataException("Beyond financial source bound reached; old evidence retained.");
                var otherRevision = (other[protectedSlot] as Newtonsoft.Json.Linq.JObject)?.Value<long?>("revision");
                if (otherRevision.GetValueOrDefault(-1) < operation.revision)
                    other[protectedSlot] = Newtonsoft.Json.Linq.JObject.Parse(JsonUtility.ToJson(operation));
                worlds[otherKey] = other;
            }
            var raw = data.ToString(Newtonsoft.Json.Formatting.None);
            // This size check runs before any custom data is touched, so a checkpoint that is too
            // full throws with nothing changed.
            if (raw.Length > 1048576) throw new InvalidDataException("Beyond financial checkpoint is full.");
            // Every key goes through the Change so its prior value is recorded. The receipts for
            // replaced ids are removed, the checkpoint is written, and the new operation's own
            // receipt key is removed as well.
            var change = new Change(player);
            if (oldId != null) change.Assign(receiptPrefix + oldId, null);
            if (entryId != null) change.Assign(receiptPrefix + entryId, null);
            if (privateId != null) change.Assign(receiptPrefix + privateId, null);
            if (runicId != null) change.Assign(receiptPrefix + runicId, null);
            change.Assign(Key, raw); change.Assign(receiptPrefix + id, null);
            // Each legacy operation's standalone commerce key is removed once that operation has
            // been folded into the checkpoint.
            if (legacy != null) foreach (var operation in legacy) change.Assign("mellarel.beyond.commerce." + operation.id, null);
            // Raises the schema to at least 2. The Change saved the old schema in its constructor,
            // so Restore can put it back.
            CharacterSave.Get(player).schema = Math.Max(2, CharacterSave.Get(player).schema);
            return change;
        }
        /// <summary>
        /// After staging, removes "settled:" character bank receipts whose key suffix is an "N"
        /// GUID and whose value BankReceipt.TryResult accepts.
        /// </summary>
        internal static Change StageBank(Player player, long world, string id, string kind, int amount, int moved, long revision)
        {
            const string CharacterPrefix = "mellarel.beyond.bank.character.";
            var change = Stage(player, world, "bank", new Newtonsoft.Json.Linq.JObject
                { ["id"] = id, ["character"] = player.GetPlayerID(), ["world"] = world, ["kind"] = kind,
                    ["amount"] = amount, ["moved"] = moved, ["revision"] = revision }, CharacterPrefix, id);
            // ToArray takes a snapshot first, because Assign removes keys from m_customData inside
            // the loop.
            foreach (var item in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(player.m_customData,
                p => p.Key.StartsWith(CharacterPrefix, StringComparison.Ordinal) && p.Value.StartsWith("settled:", StringComparison.Ordinal))))
                if (Guid.TryParseExact(item.Key.Substring(CharacterPrefix.Length), "N", out _)
                    && BankReceipt.TryResult(item.Value, out _)) change.Assign(item.Key, null);
            return change;
        }
        /// <summary>
        /// Gathers at most 8 older standalone commerce records and stages them as legacy alongside
        /// the operation. Each must be confirmed, done, tied to a world, owned by this character,
        /// stored under its own id and have a revision below the character save's revision.
        /// </summary>
        internal static Change StageCommerce(Player player, CommerceOperation operation)
        {
            var old = new List<CommerceOperation>();
            var protectedRevision = CharacterSave.Get(player).revision;
            foreach (var pair in player.m_customData)
            {
                if (old.Count >= 8) break;
                if (!pair.Key.StartsWith("mellarel.beyond.commerce.", StringComparison.Ordinal)
                    || pair.Key == "mellarel.beyond.commerce." + operation.id) continue;
                // Raw JSON is deliberately bounded against pathological
                // custom data.
                if (pair.Value.Length > 16384 || pair.Value.IndexOf("\"confirmed\":true", StringComparison.Ordinal) < 0) continue;
                try
                {
                    var candidate = JsonUtility.FromJson<CommerceOperation>(pair.Value);
                    if (candidate == null || !candidate.Valid || candidate.state != "done" || !candidate.confirmed
                        || candidate.world == 0 || candidate.revision >= protectedRevision || candidate.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                        || pair.Key != "mellarel.beyond.commerce." + candidate.id) continue;
                    old.Add(candidate);
                }
                catch { }
            }
            var change = Stage(player, operation.world, "commerce", Newtonsoft.Json.Linq.JObject.Parse(JsonUtility.ToJson(operation)),
                "mellarel.beyond.commerce.", operation.id, old);
            // Removes at most 8 shop supply verification keys. CommerceSuperseded reads the
            // checkpoint Stage has just written, so a record counts as superseded against the
            // newly staged commerce slot.
            var released = 0;
            foreach (var key in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(player.m_customData.Keys, k => k.StartsWith("mellarel.beyond.shopSupplyVerified.", StringComparison.Ordinal))))
            {
                if (released >= 8) break;
                try
                {
                    var record = Pov6ShopPayloads.CompletedVerification(player, key);
                    if (record == null || record.id == operation.id || !CommerceSuperseded(player, record)) continue;
                    change.Assign(key, null); released++;
                }
                catch { }
            }
            return change;
        }
        /// <summary>
        /// Acts as an undo log. The first Assign for a key records the value it had before, or null
        /// if it was absent, and later Assigns for that key keep that first value. Restore
        /// therefore brings the keys and the schema back to their state when the Change was
        /// created.
        /// </summary>
        internal sealed class Change
        {
            private readonly Player _player;
            private readonly int _schema;
            private readonly Dictionary<string, string> _before = new Dictionary<string, string>(StringComparer.Ordinal);
            internal Change(Player player) { _player = player; _schema = CharacterSave.Get(player).schema; }
            internal void Assign(string key, string value)
            {
                if (!_before.ContainsKey(key))
                    _before[key] = _player.m_customData.TryGetValue(key, out var old) ? old : null;
                if (value == null) _player.m_customData.Remove(key); else _player.m_customData[key] = value;
            }
            internal void Restore()
            {
                foreach (var pair in _before)
                    if (pair.Value == null) _player.m_customData.Remove(pair.Key); else _player.m_customData[pair.Key] = pair.Value;
                CharacterSave.Get(_player).schema = _schema;
            }
        }
    }
}
