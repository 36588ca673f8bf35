/*
 * Keeps a per-character JSON checkpoint of the latest completed bank and commerce results for each
 * world, stored in the player's custom data. Read parses and fully validates that checkpoint on
 * every query and throws on anything outside its rules, which leaves the stored string untouched.
 * Stage builds an updated checkpoint and removes the per-operation receipt keys it replaces. It
 * records each change in a Change object, which can Restore the earlier values. Confirmed legacy
 * commerce records are folded in through FinancialCompletionLegacyHeads. FreshSpawnMaximumRules
 * wraps a health-scaling call and rebuilds its range error with a clearer parameter name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class FinancialCompletionCheckpoint
    {
        /// <summary>
        /// Custom-data key that holds the whole checkpoint as one JSON string; Stage and
        /// ConfirmCommerce are the only writers shown.
        /// </summary>
        private const string Key = "mellarel.beyond.finance.v2";
        /// <summary>
        /// Each query method calls this again, so every call reparses and revalidates the stored
        /// string rather than reusing an earlier result.
        /// </summary>
        private static JObject Read(Player player)
        {
            // A missing key yields an empty schema-2 skeleton bound to the current player id;
            // nothing is written back here.
            if(!player.m_customData.TryGetValue(Key, out var raw))
                return new JObject {["schema"] = 2, ["character"] = player.GetPlayerID(), ["worlds"] = new JObject()};
            // The length bound is checked before parsing and matches the bound Stage enforces when
            // writing.
            if(raw.Length > 1048576) throw new InvalidDataException("Beyond financial checkpoint exceeds its bound; original retained.");
            // MaxDepth limits nesting, and DateParseHandling.None keeps date-like strings as plain
            // strings so ids and kinds read back unchanged.
            using var reader = new JsonTextReader(new System.IO.StringReader(raw)) { MaxDepth = 12, DateParseHandling = DateParseHandling.None };
            // Duplicate property names raise an error instead of last-wins, so two conflicting
            // entries for one slot cannot silently collapse into one.
            var data = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // A true result from reader.Read() means content follows the object. Only schemas 2
            // and 3 are accepted, the character must be this player, and at most 8192 worlds are
            // allowed.
            if(reader.Read() || data.Value<int?>("schema") is not (2 or 3) || data.Value<long?>("character") != player.GetPlayerID() || data["worlds"] is not JObject worlds || worlds.Count > 8192)
                throw new InvalidDataException("Unsupported Beyond financial checkpoint; original retained.");
            foreach(var sourceProperty in worlds.Properties())
            {
                // World keys must be nonzero invariant-culture integers. Schema 3 allows five
                // slots because it adds runicchest, and schema 2 allows four.
                if(!long.TryParse(sourceProperty.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sourceWorld) || sourceWorld == 0 || sourceProperty.Value is not JObject source
                    || source.Count > (data["schema"]!.Value<int>() == 3 ? 5 : 4))
                    throw new InvalidDataException("Invalid Beyond financial source; original retained.");
                foreach(var child in source.Properties())
                {
                    // Every slot must carry a 32-digit "N"-format Guid id and a non-negative
                    // integer revision; runicchest is rejected unless the schema is 3.
                    if((child.Name is not ("bank" or "commerce" or "entry" or "private" or "runicchest")) || (child.Name == "runicchest" && data["schema"]!.Value<int>() != 3)
                        || child.Value is not JObject item || !Guid.TryParseExact(item.Value<string>("id"), "N", out _)
                        || item["revision"] is not { Type: JTokenType.Integer } || item.Value<long>("revision") < 0)
                        throw new InvalidDataException("Unsupported Beyond current financial result; original retained.");
                    if(child.Name == "bank")
                    {
                        // A bank head must name this world and character, and
                        // BankReceipt.ResolvesIntent must accept "done:" plus its moved count with
                        // its kind and amount; a missing amount counts as 0.
                        if(item.Value<long?>("world") != sourceWorld || item.Value<long?>("character") != player.GetPlayerID()
                            || item["moved"] is not { Type: JTokenType.Integer }
                            || !Beyond.Core.BankReceipt.ResolvesIntent("done:" + item.Value<int>("moved"), item.Value<string>("kind") ?? "", item.Value<int?>("amount").GetValueOrDefault()))
                            throw new InvalidDataException("Invalid Beyond current bank result; original retained.");
                        continue;
                    }
                    var operation = JsonUtility.FromJson<CommerceOperation>(item.ToString(Formatting.None));
                    // Commerce-like slots must parse into a valid done operation for this world
                    // and character. An entry slot must hold kind "entry", and the private and
                    // runicchest slots must pass their direct-purchase policies.
                    if(operation is not { Valid: true, state: "done" } || operation.world != sourceWorld || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                        || (child.Name == "entry" && operation.kind != "entry") || (child.Name == "private" && !PrivateAnvilPurchasePolicy.IsDirect(operation))
                        || (child.Name == "runicchest" && !PrivateRunicChestPurchasePolicy.IsDirect(operation)))
                        throw new InvalidDataException("Invalid Beyond current commerce result; original retained.");
                }
            }
            return data;
        }
        /// <summary>
        /// Returns null when the world is absent; the cast is sound because Read already required
        /// "worlds" to be an object.
        /// </summary>
        private static JObject World(JObject data, long world) => ((JObject)data["worlds"])[world.ToString(CultureInfo.InvariantCulture)] as JObject;
        /// <summary>
        /// Returns false with moved = 0 when there is no bank head or its id differs; a head with a
        /// matching id that fails revalidation throws instead.
        /// </summary>
        internal static bool TryBank(Player player, long world, string id, out int moved)
        {
            moved = 0;
            var current = World(Read(player), world)?["bank"] as JObject;
            if(current is null || current.Value<string>("id") != id) return false;
            // Rechecks the bank fields against the requested world, so a matching id with
            // inconsistent content is an error rather than a plain miss.
            if(current.Value<long?>("character") != player.GetPlayerID() || current.Value<long?>("world") != world || current["moved"] is not JValue { Type: JTokenType.Integer } || current["revision"] is not JValue { Type: JTokenType.Integer } || current.Value<long>("revision") < 0 || !Beyond.Core.BankReceipt.ResolvesIntent("done:" + current.Value<int>("moved"), current.Value<string>("kind") ?? "", current.Value<int?>("amount").GetValueOrDefault()))
                throw new InvalidDataException("Invalid Beyond bank completion checkpoint; original retained.");
            moved = current.Value<int>("moved");
            return true;
        }
        internal static bool MatchesBank(Player player, long world, string id, string kind, int amount, long revision)
        {
            // True only when the id matches and kind, amount and revision are all equal; a stored
            // amount missing from the head reads as null and never equals amount. Calls Read up to
            // four times.
            return TryBank(player, world, id, out var moved) && ((JObject)World(Read(player), world)!["bank"])!.Value<string>("kind") == kind && ((JObject)World(Read(player), world)!["bank"])!.Value<int?>("amount") == amount && ((JObject)World(Read(player), world)!["bank"])!.Value<long?>("revision") == revision;
        }
        /// <summary>
        /// Looks through the slots commerce, entry, private and runicchest in that order, and the
        /// first slot whose id matches wins. When it returns false, raw may hold the last slot
        /// examined, so raw is meaningful only on true.
        /// </summary>
        internal static bool TryCommerce(Player player, long world, string id, out string raw)
        {
            var worldObject = World(Read(player), world);
            var current = worldObject?["commerce"] as JObject;
            // Each fallback runs only while the id still differs; the null-conditional comparison
            // also treats a missing slot as a miss.
            if(current?.Value<string>("id") != id) current = worldObject?["entry"] as JObject;
            if(current?.Value<string>("id") != id) current = worldObject?["private"] as JObject;
            if(current?.Value<string>("id") != id) current = worldObject?["runicchest"] as JObject;
            raw = current?.ToString(Formatting.None) ?? "";
            if(current is null || current.Value<string>("id") != id) return false;
            var operation = JsonUtility.FromJson<CommerceOperation>(raw);
            // A matching id that is not a done, valid operation for this world and character
            // throws rather than returning false.
            if(operation is null || !operation.Valid || operation.state != "done" || operation.world != world || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Invalid Beyond commerce completion checkpoint; original retained.");
            return true;
        }
        /// <summary>
        /// True only when checkpointing is enabled, the operation has a world and belongs to this
        /// player, and a different commerce head has a strictly higher revision. Example: head
        /// revision 7 and operation revision 5 gives true, while equal revisions give false.
        /// </summary>
        internal static bool CommerceSuperseded(Player player, CommerceOperation operation)
        {
            if(!CharacterSave.Checkpointed || operation.world == 0 || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                || World(Read(player), operation.world)?["commerce"] is not JObject current
                || current.Value<string>("id") == operation.id)
                return false;
            return current.Value<long>("revision") > operation.revision;
        }
        internal static CommerceOperation CurrentCommerce(Player player, long world)
        {
            // Returns null when the world or slot is absent. The slot contents are only as checked
            // as Read left them.
            return World(Read(player), world)?["commerce"] is JObject c
                ? JsonUtility.FromJson<CommerceOperation>(c.ToString(Formatting.None)) : null;
        }
        internal static CommerceOperation CurrentRunicChest(Player player, long world)
        {
            return World(Read(player), world)?["runicchest"] is JObject c
                ? JsonUtility.FromJson<CommerceOperation>(c.ToString(Formatting.None)) : null;
        }
        /// <summary>
        /// A lazy iterator, so Read runs on the first enumeration and not at the call. The same
        /// operation can sit in both commerce and a protected slot, and the seen set yields it only
        /// once.
        /// </summary>
        internal static IEnumerable<CommerceOperation> ProtectedPrivateOperations(Player player)
        {
            var data = Read(player);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach(var world in ((JObject)data["worlds"]).Properties())
                foreach(var slot in new[] { "private", "runicchest", "commerce" })
                {
                    if(((JObject)world.Value)[slot] is not JObject item)
                        continue;
                    var operation = JsonUtility.FromJson<CommerceOperation>(item.ToString(Formatting.None));
                    if((PrivateAnvilPurchasePolicy.IsDirect(operation) || PrivateRunicChestPurchasePolicy.IsDirect(operation))
                        && seen.Add(operation.id))
                        yield return operation;
                }
        }
        internal static void ConfirmCommerce(Player player, CommerceOperation operation)
        {
            // Rejects any operation that is not a valid, done operation owned by this player
            // before it touches stored data.
            if(!operation.Valid || operation.state != "done" || operation.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Invalid Beyond financial confirmation; original retained.");
            var data = Read(player);
            var world = World(data, operation.world);
            var found = false;
            // Checks all four slots, because Stage can copy one operation into commerce and a
            // protected slot, and each copy must get the flag.
            if(world is not null)
                foreach(var slot in new[] { "commerce", "entry", "private", "runicchest" })
                {
                    if(world[slot] is not JObject item || item.Value<string>("id") != operation.id) continue;
                    var current = JsonUtility.FromJson<CommerceOperation>(item.ToString(Formatting.None));
                    // A slot with the same id but different content, according to Matches, throws
                    // rather than being marked.
                    if(current is null || current.state != "done" || !current.Matches(operation))
                        throw new InvalidDataException("Conflicting Beyond financial confirmation; original retained.");
                    item["confirmed"] = true;
                    found = true;
                }
            if(!found)
                throw new InvalidDataException("Missing current Beyond financial confirmation checkpoint; original retained.");
            // Writes the checkpoint straight into custom data without a Change, so this
            // confirmation cannot be undone with Restore.
            player.m_customData[Key] = data.ToString(Formatting.None);
        }
        /// <summary>
        /// Replaces the head in slot kind for one world, fills any protected copy, migrates legacy
        /// heads, and assigns every key through a new Change.
        /// </summary>
        private static Change Stage(
            Player player,
            long world,
            string kind,
            JObject head,
            string receiptPrefix,
            string id,
            IReadOnlyList<CommerceOperation> legacy = null)
        {
            var data = Read(player);
            var worlds = (JObject)data["worlds"];
            var worldKey = world.ToString(CultureInfo.InvariantCulture);
            // A new world object is only attached to the checkpoint at the later worlds[worldKey]
            // assignment.
            var current = World(data, world) ?? new JObject();
            var previous = current[kind] as JObject;
            // The world-count bound applies only when a new world would be added.
            if(worlds[worldKey] is null && worlds.Count >= 8192)
                throw new InvalidDataException("Beyond financial source bound reached; pending evidence retained.");
            var previousId = previous?.Value<string>("id");
            // The head being replaced must still be found by TryBank or TryCommerce, which reread
            // the stored checkpoint, or staging stops before any write.
            if(previous is not null && (!Guid.TryParseExact(previousId, "N", out _)
                || (kind == "bank" ? !TryBank(player, world, previousId, out _) : !TryCommerce(player, world, previousId, out _))))
                throw new InvalidDataException("Previous Beyond financial head is unsupported; original retained.");
            string previousEntryId = null;
            string previousPrivateId = null;
            string previousRunicChestId = null;
            // Only commerce heads can also fill a protected slot; ProtectedSlot decides which one,
            // and bank heads never get one.
            var protectedSlot = kind == "commerce"
                ? FinancialCompletionSlots.ProtectedSlot(JsonUtility.FromJson<CommerceOperation>(head.ToString(Formatting.None)))
                : null;
            if(protectedSlot == "entry")
            {
                previousEntryId = (current["entry"] as JObject)?.Value<string>("id");
                // Stores an independent copy so the protected slot and the commerce slot do not
                // share one token.
                current["entry"] = head.DeepClone();
            }
            if(protectedSlot == "private")
            {
                previousPrivateId = (current["private"] as JObject)?.Value<string>("id");
                current["private"] = head.DeepClone();
            }
            if(protectedSlot == "runicchest")
            {
                previousRunicChestId = (current["runicchest"] as JObject)?.Value<string>("id");
                current["runicchest"] = head.DeepClone();
                // Writing runicchest raises the schema to 3, since Read rejects that slot under
                // schema 2.
                data["schema"] = 3;
            }
            current[kind] = head;
            worlds[worldKey] = current;
            // Legacy heads are merged after the new head is placed, so Migrate compares their
            // revisions against it.
            if(legacy != null)
                FinancialCompletionLegacyHeads.Migrate(
                    data,
                    legacy,
                    operation => JObject.Parse(JsonUtility.ToJson(operation)));
            var raw = data.ToString(Formatting.None);
            // Checked before any custom-data change, so a full checkpoint throws without modifying
            // storage.
            if(raw.Length > 1048576) throw new InvalidDataException("Beyond financial checkpoint is full.");
            // The Change is created before the schema bump below, so Restore reverts the schema as
            // well.
            var change = new Change(player);
            // Receipt keys for displaced heads and for the new id are removed, because their
            // results now live in the checkpoint.
            if(previousId != null) change.Assign(receiptPrefix + previousId, null);
            if(previousEntryId != null) change.Assign(receiptPrefix + previousEntryId, null);
            if(previousPrivateId != null) change.Assign(receiptPrefix + previousPrivateId, null);
            if(previousRunicChestId != null) change.Assign(receiptPrefix + previousRunicChestId, null);
            change.Assign(Key, raw);
            change.Assign(receiptPrefix + id, null);
            if(legacy != null)
                foreach(var operation in legacy)
                    change.Assign("mellarel.beyond.commerce." + operation.id, null);
            // The save schema is raised to at least 2 and never lowered here.
            CharacterSave.Get(player).schema = Math.Max(2, CharacterSave.Get(player).schema);
            return change;
        }
        internal static Change StageBank(Player player, long world, string id, string kind, int amount, int moved, long revision)
        {
            var change = Stage(player, world, "bank", new JObject
            {
                ["id"] = id, ["character"] = player.GetPlayerID(), ["world"] = world,
                ["kind"] = kind, ["amount"] = amount, ["moved"] = moved,
                ["revision"] = revision
            }, "mellarel.beyond.bank.character.", id);
            // Also clears other bank receipt keys whose suffix is an "N" Guid and whose "settled:"
            // value BankReceipt.TryResult accepts. ToArray takes a snapshot because Assign changes
            // the dictionary during the loop.
            foreach(var pair in player.m_customData.Where(p => p.Key.StartsWith("mellarel.beyond.bank.character.", StringComparison.Ordinal) && p.Value.StartsWith("settled:", StringComparison.Ordinal)).ToArray())
                if(Guid.TryParseExact(pair.Key.Substring("mellarel.beyond.bank.character.".Length), "N", out _) && Beyond.Core.BankReceipt.TryResult(pair.Value, out _))
                    change.Assign(pair.Key, null);
            return change;
        }
        internal static Change StageCommerce(Player player, CommerceOperation operation)
        {
            // Collects at most 8 confirmed legacy commerce records to fold into the checkpoint.
            var legacyHeads = new List<CommerceOperation>();
            var revision = CharacterSave.Get(player).revision;
            foreach(var pair in player.m_customData)
            {
                if(legacyHeads.Count >= 8)
                    break;
                // Cheap filters run before parsing: skip the operation's own key, values over
                // 16384 characters, and text with no "confirmed":true.
                if(!pair.Key.StartsWith("mellarel.beyond.commerce.", StringComparison.Ordinal)
                    || pair.Key == "mellarel.beyond.commerce." + operation.id
                    || pair.Value.Length > 16384 || pair.Value.IndexOf("\"confirmed\":true", StringComparison.Ordinal) < 0)
                    continue;
                try
                {
                    var old = JsonUtility.FromJson<CommerceOperation>(pair.Value);
                    // A record must be a valid, done, confirmed operation with a world and a
                    // revision below the save's revision, owned by this player and stored under
                    // its own id.
                    if(old is not { Valid: true, state: "done", confirmed: true } || old.world == 0
                        || old.revision >= revision
                        || old.character != player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                        || pair.Key != "mellarel.beyond.commerce." + old.id)
                        continue;
                    legacyHeads.Add(old);
                }
                catch
                {
                    // A record that fails to parse is skipped and left in place.
                    continue;
                }
            }
            var change = Stage(
                player,
                operation.world,
                "commerce",
                JObject.Parse(JsonUtility.ToJson(operation)),
                "mellarel.beyond.commerce.",
                operation.id,
                legacyHeads);
            // Runs after Stage has already assigned the new checkpoint, so CommerceSuperseded sees
            // the new head. At most 8 superseded shop verification keys are removed within the
            // same Change.
            var cleaned = 0;
            foreach(
                var key in player.m_customData.Keys.Where(k =>
                    k.StartsWith("mellarel.beyond.shopSupplyVerified.", StringComparison.Ordinal)).ToArray())
            {
                if(cleaned >= 8)
                    break;
                try
                {
                    var verified = Pov6ShopPayloads.CompletedVerification(player, key);
                    if(verified is null || verified.id == operation.id
                        || !CommerceSuperseded(player, verified))
                        continue;
                    change.Assign(key, null);
                    cleaned++;
                }
                catch
                {
                    continue;
                }
            }
            return change;
        }
        /// <summary>
        /// Undo record for one staged update: the first prior value of each assigned key plus the
        /// save schema at construction.
        /// </summary>
        internal sealed class Change
        {
            private readonly Player _player;
            private readonly int _schema;
            private readonly Dictionary<string, string> _before =
                new Dictionary<string, string>(StringComparer.Ordinal);
            internal Change(Player player)
            {
                _player = player;
                _schema = CharacterSave.Get(player).schema;
            }
            internal void Assign(string key, string value)
            {
                // Only the first prior value is kept, so Restore returns to the state before the
                // Change even after repeated Assigns; null stands for an absent key.
                if(!_before.ContainsKey(key))
                    _before[key] = _player.m_customData.TryGetValue(key, out var old) ? old : null;
                if(value == null) _player.m_customData.Remove(key);
                else _player.m_customData[key] = value;
            }
            /// <summary>
            /// Absent-before keys are removed and the rest are put back, then the captured schema
            /// is restored.
            /// </summary>
            internal void Restore()
            {
                foreach(var pair in _before)
                    if(pair.Value == null) _player.m_customData.Remove(pair.Key);
                    else _player.m_customData[pair.Key] = pair.Value;
                CharacterSave.Get(_player).schema = _schema;
            }
        }
    }

    internal static class FinancialCompletionLegacyHeads
    {
        internal static void Migrate(
            JObject data,
            IReadOnlyList<CommerceOperation> legacy,
            Func<CommerceOperation, JObject> encode)
        {
            var worlds = (JObject)data["worlds"];
            foreach(var operation in legacy)
            {
                // A protected runicchest slot forces schema 3, as it does in Stage.
                var protectedSlot = FinancialCompletionSlots.ProtectedSlot(operation);
                if(protectedSlot == "runicchest")
                    data["schema"] = 3;
                var worldKey = operation.world.ToString(CultureInfo.InvariantCulture);
                var world = worlds[worldKey] as JObject ?? new JObject();
                if(worlds[worldKey] is null && worlds.Count >= 8192)
                    throw new InvalidDataException(
                        "Beyond financial source bound reached; old evidence retained.");
                // A missing slot counts as revision -1, so any non-negative revision wins.
                // Example: commerce revision 4, private revision 9 and a private operation at
                // revision 6 replace commerce but keep private.
                var headsToReplace =
                    (((world["commerce"] as JObject)?.Value<long?>("revision") ?? -1)
                        < operation.revision)
                    || (protectedSlot != null
                        && (((world[protectedSlot] as JObject)?.Value<long?>("revision") ?? -1)
                            < operation.revision));
                if(headsToReplace)
                {
                    var encoded = encode(operation);
                    if(((world["commerce"] as JObject)?.Value<long?>("revision") ?? -1)
                        < operation.revision)
                        world["commerce"] = encoded;
                    if(protectedSlot != null
                        && ((world[protectedSlot] as JObject)?.Value<long?>("revision") ?? -1)
                            < operation.revision)
                        world[protectedSlot] = world["commerce"] == encoded
                            ? encoded.DeepClone()
                            : encoded;
                }
                // Reattaching the world also adds it when it did not exist, after the bound check
                // above.
                worlds[worldKey] = world;
            }
        }
    }

    internal static class FreshSpawnMaximumRules
    {
        internal static bool PublishSynchronously(bool requested, int floor)
        {
            // True only for a request with floor from 1 to 20 inclusive.
            return requested && floor >= 1 && floor <= 20;
        }

        /// <summary>
        /// Delegates to ScaledMaximum and turns its rawMaximum range error into one that names the
        /// actual cause. Example: raw 500 with factor 0 is reported as "factor".
        /// </summary>
        internal static float Maximum(
            float rawMaximum,
            float factor,
            Beyond.Core.BeyondDifficultyPreset difficulty,
            bool extended)
        {
            try
            {
                return Beyond.Core.FreshSpawnHealthRules.ScaledMaximum(
                    rawMaximum,
                    factor,
                    difficulty,
                    extended);
            }
            catch(ArgumentOutOfRangeException error)
                when(error.ParamName == "rawMaximum")
            {
                // A non-finite or non-positive raw value is blamed first, then a bad factor;
                // anything else is reported as "maximum".
                var parameter = !float.IsFinite(rawMaximum) || rawMaximum <= 0
                    ? "rawMaximum"
                    : !float.IsFinite(factor) || factor <= 0
                        ? "factor"
                        : "maximum";
                throw new ArgumentOutOfRangeException(parameter, Describe(rawMaximum, factor, difficulty, extended));
            }
        }

        internal static string Describe(
            float rawMaximum,
            float factor,
            Beyond.Core.BeyondDifficultyPreset difficulty,
            bool extended)
        {
            // The limit shown in the message is RiftBalrogHealthRules.MaximumActual when extended,
            // otherwise 1e8 times the difficulty's health multiplier.
            double limit = extended
                ? Beyond.Core.RiftBalrogHealthRules.MaximumActual
                : 1e8
                    * Beyond.Core.BeyondDifficultyRules.Health(difficulty);
            // The product is computed in double so it does not overflow to infinity as float would
            // (1e30 × 1e10 gives 1e40). The R format with the invariant culture keeps the message
            // exact.
            return string.Format(
                CultureInfo.InvariantCulture,
                "raw={0:R}, factor={1:R}, product={2:R}, limit={3:R}",
                rawMaximum,
                factor,
                (double)rawMaximum * factor,
                limit);
        }
    }
}
