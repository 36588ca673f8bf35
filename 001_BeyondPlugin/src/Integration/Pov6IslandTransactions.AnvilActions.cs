/*
 * Wraps each native anvil action on an island container in a transaction that can be recovered
 * after a crash. Evidence files are written around the action, a receipt and a completion head are
 * kept in the player's custom data, and the character save is committed, with the in-memory keys
 * rolled back if the commit fails. Validators read the pending file, the head and the per-action
 * folders to decide whether new actions are blocked, and which older fully evidenced folders may
 * be pruned or retired. The remaining methods handle island settlement packets: they track owner
 * acknowledgements, read the acknowledged frontier, and write settled.json or done.json once the
 * stored proofs match. Shared static state (InFlight, _nativeAnvilActor, _anvilCompleted,
 * _anvilScanHead) ties these calls together.
 */
using BepInEx.Bootstrap;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Returns false when no pending file exists and throws when it is malformed. If a receipt
        /// for the pending id is present, the action counts as unfinished unless the receipt reads
        /// "done:" plus the hash. Without a receipt it stays blocked unless the completion head
        /// names the same id, the same intent hash and the same world.
        /// </summary>
        private static bool AnvilBlockedStrict(Player player)
        {
            // RequirePrimaryForFamily runs before the existence check, so it applies even when
            // nothing is pending.
            string path = AnvilPending(player); RequirePrimaryForFamily(path); if (!File.Exists(path)) return false;
            JObject pending = Read<JObject>(path);
            if ((int?)pending["schema"] != 1 || (long?)pending["character"] != player.GetPlayerID() ||
                !Guid.TryParseExact((string)pending["id"], "N", out _))
                throw new InvalidDataException("Native anvil action evidence is unsupported.");
            string receiptKey = ReceiptPrefix + "anvil." + (string)pending["id"];
            // This is the same compact-JSON hash that NativeAnvilAction stores as its fingerprint,
            // because the pending file is written from the same intent object.
            string hash = Hash(pending.ToString(Formatting.None));
            if (player.m_customData.TryGetValue(receiptKey, out var done))
                return done != "done:" + hash;
            var head = AnvilHead(player);
            return head == null || (string)head["id"] != (string)pending["id"] ||
                (string)head["intent"] != hash || (long?)head["world"] != (long?)pending["world"];
        }
        /// <summary>
        /// While an action is running, only the exact actor being mutated passes through the
        /// InFlight branch, so checks made inside the action succeed. Otherwise the anvil must be
        /// refined, local recovery allowed and the journal unblocked; a known epoch is required in
        /// both cases.
        /// </summary>
        internal static bool NativeAnvilActionAllowed(ZDO actor) =>
            Pov6IslandIdentityRules.KnownEpoch(actor.GetInt("mellarel.beyond.pov6.island.epoch", 0)) &&
            ((InFlight && ReferenceEquals(_nativeAnvilActor, actor)) || (Pov6IslandServices.AnvilRefined(actor) &&
                LocalRecoveryAllowed(actor) && !JournalBlocked(Player.m_localPlayer)));
        internal static void NativeAnvilAction(Container container, Action action)
        {
            ZDO actor = container.GetComponent<ZNetView>()?.GetZDO();
            Player player = Player.m_localPlayer;
            // The InFlight test refuses reentrant actions, since only one actor can be recorded in
            // _nativeAnvilActor.
            if (actor == null || player == null || !NativeAnvilActionAllowed(actor) || InFlight) return;
            // Continues only if at least one of local authority, readiness or a local checkpoint
            // holds.
            if (!ServerCharacterOperations.LocalAuthority(player) && !ServerCharacterOperations.Ready(player) && !ServerCharacterOperations.LocalCheckpointed(player)) return;
            // The world, context, GUI drag state and a full snapshot are captured now, and the
            // deferred callback replays the action only if every one of them is still identical.
            // Any change in between drops the action rather than applying it to a different state.
            // If Defer returns false, execution falls through and runs the action immediately.
            if (ServerCharacterOperations.Required && !ServerCharacterOperations.LocalCheckpointed(player))
            {
                long preWorld = ZNet.instance.GetWorldUID();
                string context = LocalContext?.Invoke(actor) ?? "";
                JObject expectedBefore = NativeAnvilSnapshot(container, player);
                var gui = InventoryGui.instance;
                var drag = gui == null ? null : ServerAnvilBindings.DragItem.GetValue(gui);
                var source = gui == null ? null : ServerAnvilBindings.DragSource.GetValue(gui);
                int dragAmount = gui == null ? 0 : (int)ServerAnvilBindings.DragAmount.GetValue(gui);
                if (ServerCharacterOperations.Defer(player, "native-island-anvil", () =>
                {
                    if (player != Player.m_localPlayer || container == null || ZNet.instance?.GetWorld() == null ||
                        ZNet.instance.GetWorldUID() != preWorld || !ReferenceEquals(container.GetComponent<ZNetView>()?.GetZDO(), actor) ||
                        !context.Equals(LocalContext?.Invoke(actor) ?? "", StringComparison.Ordinal) || !ReferenceEquals(InventoryGui.instance, gui) ||
                        !ReferenceEquals(PrivateBeyondAnvil.Shown, container) || gui != null && (!ReferenceEquals(ServerAnvilBindings.DragItem.GetValue(gui), drag) ||
                        !ReferenceEquals(ServerAnvilBindings.DragSource.GetValue(gui), source) || (int)ServerAnvilBindings.DragAmount.GetValue(gui) != dragAmount) ||
                        !JToken.DeepEquals(expectedBefore, NativeAnvilSnapshot(container, player))) return;
                    NativeAnvilAction(container, action);
                })) return;
            }
            // Keeps the old head so a failed commit can put it back exactly.
            player.m_customData.TryGetValue(AnvilCompletedKey, out var previous);
            // The new sequence is the head's sequence plus one, or 1 when there is no head (for
            // example, head 4 gives 5). The checked block throws on overflow instead of wrapping.
            long sequence = AnvilHead(player)?["sequence"]?.Value<long?>() ?? 0L; checked { sequence++; }
            string id = Guid.NewGuid().ToString("N");
            JObject before = NativeAnvilSnapshot(container, player);
            var packetActor = CanonicalAddress(actor);
            JObject completeIntent = new JObject
            {
                ["schema"] = 1, ["id"] = id,
                ["world"] = ZNet.instance.GetWorldUID(),
                ["character"] = player.GetPlayerID(), ["actorUser"] = packetActor.user,
                ["actorId"] = packetActor.id,
                ["epoch"] = actor.GetInt("mellarel.beyond.pov6.island.epoch", 0), ["before"] = before
            };
            // The fingerprint ties mutating.json, frozen.json, done.json, the receipt and the head
            // to this exact intent.
            string fingerprint = Hash(completeIntent.ToString(Formatting.None));
            string key = ReceiptPrefix + "anvil." + id;
            string folder = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", "anvil-actions", id);
            // Both fields are set before any write, so NativeAnvilActionAllowed accepts this actor
            // during the action; the finally block clears them on every path.
            InFlight = true; _nativeAnvilActor = actor;
            try
            {
                // Order matters: the intent is persisted and the receipt marked pending before
                // action() runs. A crash mid-action therefore leaves a pending file with a
                // "pending:" receipt, which AnvilBlockedStrict treats as blocked.
                Write(Path.Combine(folder, "started.json"), completeIntent, true);
                Write(AnvilPending(player), completeIntent, false);
                Write(Path.Combine(folder, "mutating.json"), new { schema = 1, intent = fingerprint }, true);
                player.m_customData[key] = "pending:" + fingerprint;
                action();
                JObject after = NativeAnvilSnapshot(container, player);
                Write(Path.Combine(folder, "frozen.json"), new JObject
                {
                    ["schema"] = 1, ["intent"] = fingerprint, ["after"] = after
                }, true);
                // The receipt is set to done and the head advanced, then the receipt is removed.
                // After a successful commit, the matching head alone lets AnvilBlockedStrict pass.
                player.m_customData[key] = "done:" + fingerprint;
                player.m_customData[AnvilCompletedKey] = new JObject
                {
                    ["schema"] = 1, ["character"] = player.GetPlayerID(), ["world"] = ZNet.instance.GetWorldUID(),
                    ["id"] = id, ["intent"] = fingerprint, ["sequence"] = sequence
                }.ToString(Formatting.None);
                player.m_customData.Remove(key);
                // Removed older receipts are returned so the catch block below can restore them.
                Dictionary<string, string> removed = PruneAnvilReceipts(player, id);
                try { CharacterSave.Commit(player); }
                catch
                {
                    // The action and frozen.json already happened, so only the in-memory keys are
                    // rolled back: the receipt goes back to pending, the head to its prior value
                    // or absent, and pruned receipts are reinserted before rethrowing.
                    player.m_customData[key] = "pending:" + fingerprint;
                    if (previous == null) player.m_customData.Remove(AnvilCompletedKey);
                    else player.m_customData[AnvilCompletedKey] = previous;
                    foreach (var pair in removed) player.m_customData[pair.Key] = pair.Value;
                    throw;
                }
                // With local authority, done.json is written right away; otherwise it waits until
                // the character state is reported durable.
                if (ServerCharacterOperations.LocalAuthority(player))
                    WriteExactOnce(Path.Combine(folder, "done.json"), new { schema = 1, intent = fingerprint });
                else ServerCharacterOperations.AfterDurable(() =>
                    WriteExactOnce(Path.Combine(folder, "done.json"), new { schema = 1, intent = fingerprint }));
            }
            finally { InFlight = false; _nativeAnvilActor = null; }
        }
        /// <summary>
        /// Captures both inventories as base64 packages plus four anvil values from the actor. The
        /// result is used for the before/after evidence and for the equality test in the deferred
        /// callback. The container is assumed to carry a ZNetView here.
        /// </summary>
        private static JObject NativeAnvilSnapshot(Container container, Player player)
        {
            var actor = container.GetComponent<ZNetView>().GetZDO();
            ZPackage bag = new ZPackage(), storage = new ZPackage();
            player.GetInventory().Save(bag); container.GetInventory().Save(storage);
            return new JObject
            {
                ["bag"] = bag.GetBase64(), ["target"] = storage.GetBase64(),
                ["stock"] = actor.GetString("pt.anvil.stock.v1", ""),
                ["stage"] = actor.GetInt("pt.anvil.stage", 0),
                ["slots"] = actor.GetString("pt.anvil.slots", ""),
                ["cache"] = actor.GetBool("pt.anvil.cache", false)
            };
        }
        /// <summary>
        /// Returns null only when no head key exists; any other defect throws, leaving the stored
        /// value untouched. The head must be at most 1024 characters, at most 4 levels deep, free
        /// of duplicate or trailing content, and have exactly the six properties written by
        /// NativeAnvilAction. The world must be non-zero, the id a non-empty N-format GUID, the
        /// sequence at least 1, and the intent 64 hex characters.
        /// </summary>
        private static JObject AnvilHead(Player player)
        {
            if (!player.m_customData.TryGetValue(AnvilCompletedKey, out var raw)) return null;
            if (raw.Length > 1024) throw new InvalidDataException("Native anvil completion head is oversized; retained.");
            using (var text = new StringReader(raw))
            using (var json = new JsonTextReader(text) { MaxDepth = 4, DateParseHandling = DateParseHandling.None })
            {
                JObject head = JObject.Load(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (json.Read()) throw new InvalidDataException("Trailing native anvil completion head retained.");
                string intent = (string)head["intent"] ?? "";
                if (head.Count != 6 || (int?)head["schema"] != 1 ||
                    (long?)head["character"] != player.GetPlayerID() ||
                    head["world"]?.Type != JTokenType.Integer || (long)head["world"] == 0 ||
                    !Guid.TryParseExact((string)head["id"], "N", out var Id) || Id == Guid.Empty ||
                    head["sequence"]?.Type != JTokenType.Integer || (long)head["sequence"] < 1 ||
                    intent.Length != 64 || intent.Any(character => !Uri.IsHexDigit(character)))
                    throw new InvalidDataException("Native anvil completion head is unsupported; retained.");
                return head;
            }
        }
        /// <summary>
        /// Returns the intent only when the action folder holds exactly the four evidence files
        /// with no sidecars. mutating.json and done.json must each equal {schema 1, intent
        /// fingerprint}, and frozen.json must carry the fingerprint plus an "after" object. A
        /// mismatch returns null, while unreadable files throw from CompletionRead.
        /// </summary>
        private static JObject CompletedAnvil(Player player, string id, out string[] files)
        {
            string directory = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", "anvil-actions", id);
            files = new[] { "started.json", "mutating.json", "frozen.json", "done.json" }
                .Select(name => Path.Combine(directory, name)).ToArray();
            // A copy is needed because an out parameter cannot be captured inside the lambda
            // below.
            string[] known = files;
            if (!Directory.Exists(directory) || !CompletedRecordRetirementFiles.NoSidecars(directory) ||
                files.Any(path => !File.Exists(path) || !CompletedRecordRetirementFiles.NoSidecars(path)) ||
                Directory.EnumerateFileSystemEntries(directory).Any(path => !known.Contains(path, StringComparer.Ordinal))) return null;
            JObject intent = CompletionRead<JObject>(files[0]);
            if ((int?)intent["schema"] != 1 || (string)intent["id"] != id ||
                (long?)intent["character"] != player.GetPlayerID() || intent["world"]?.Type != JTokenType.Integer ||
                !(intent["before"] is JObject)) return null;
            string fingerprint = Hash(intent.ToString(Formatting.None));
            JObject frozen = CompletionRead<JObject>(files[2]);
            if (!JToken.DeepEquals(CompletionRead<JObject>(files[1]), new JObject { ["schema"] = 1, ["intent"] = fingerprint }) ||
                (int?)frozen["schema"] != 1 || (string)frozen["intent"] != fingerprint || !(frozen["after"] is JObject) ||
                !JToken.DeepEquals(CompletionRead<JObject>(files[3]), new JObject { ["schema"] = 1, ["intent"] = fingerprint })) return null;
            return intent;
        }
        /// <summary>
        /// Scans at most 32 anvil receipt keys and removes at most 8, skipping the current id and
        /// non-GUID keys. Only receipts whose value equals "done:" plus the hash of fully verified
        /// evidence are removed. Any exception keeps the receipt, so a broken record is never
        /// pruned.
        /// </summary>
        private static Dictionary<string, string> PruneAnvilReceipts(Player player, string current)
        {
            Dictionary<string, string> kept = new Dictionary<string, string>(StringComparer.Ordinal);
            const string prefix = ReceiptPrefix + "anvil.";
            // ToArray takes a snapshot first, because entries are removed from the dictionary
            // inside the loop.
            foreach (var pair in player.m_customData.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)).Take(32).ToArray())
            {
                if (kept.Count == 8) break;
                string id = pair.Key.Substring(prefix.Length);
                if (id == current || !Guid.TryParseExact(id, "N", out _)) continue;
                try
                {
                    var intent = CompletedAnvil(player, id, out _);
                    if (intent != null && pair.Value == "done:" + Hash(intent.ToString(Formatting.None))) { kept.Add(pair.Key, pair.Value); player.m_customData.Remove(pair.Key); }
                }
                catch (Exception) { }
            }
            return kept;
        }
        /// <summary>
        /// Yields at most one candidate folder per call by stepping a shared enumerator. A new scan
        /// starts only when no scan is running and the head string differs from the one the last
        /// scan started from. A null result can mean either a skipped folder or the end of the
        /// scan.
        /// </summary>
        private static CompletedRecordRetirementFiles.Candidate NextAnvilRetirement(Player player)
        {
            player.m_customData.TryGetValue(AnvilCompletedKey, out var head);
            if (_anvilCompleted == null && head != _anvilScanHead)
            {
                _anvilScanHead = head;
                string directory = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", "anvil-actions");
                if (head != null && Directory.Exists(directory)) _anvilCompleted = Directory.EnumerateDirectories(directory).GetEnumerator();
            }
            if (_anvilCompleted == null) return null;
            if (!_anvilCompleted.MoveNext())
            {
                _anvilCompleted.Dispose(); _anvilCompleted = null; return null;
            }
            string id = Path.GetFileName(_anvilCompleted.Current);
            // The folder the current head points to, folders with a live receipt, and every folder
            // while a pending action is blocked are all left alone.
            if (!Guid.TryParseExact(id, "N", out _) ||
                player.m_customData.ContainsKey(ReceiptPrefix + "anvil." + id) ||
                AnvilBlockedStrict(player)) return null;
            JObject current = AnvilHead(player);
            if (current == null || (string)current["id"] == id) return null;
            if (CompletedAnvil(player, id, out var files) == null) return null;
            // The current head is passed as the fence, so authorization can later check that the
            // head has not gone backwards.
            return new CompletedRecordRetirementFiles.Candidate("island-anvil", id, current, files, new[] { _anvilCompleted.Current });
        }
        /// <summary>
        /// Repeats the checks at authorization time. The fence's sequence must be at least 1 and no
        /// greater than the current head's: a fence of 5 passes with head 7 but fails with head 4.
        /// A folder that no longer exists passes the final clause; an existing one must contain
        /// only the four evidence files.
        /// </summary>
        internal static bool AuthorizeAnvilRetirement(Player player, CompletedRecordRetirementFiles.Candidate candidate)
        {
            JObject head = AnvilHead(player);
            if (candidate.Kind != "island-anvil" || !Guid.TryParseExact(candidate.Id, "N", out _) || head == null ||
                (long?)candidate.Fence["character"] != player.GetPlayerID() ||
                (candidate.Fence["sequence"] as JValue)?.Type != JTokenType.Integer ||
                (long)candidate.Fence["sequence"] < 1 || (long)head["sequence"] < (long)candidate.Fence["sequence"] ||
                (string)head["id"] == candidate.Id || player.m_customData.ContainsKey(ReceiptPrefix + "anvil." + candidate.Id) || AnvilBlockedStrict(player)) return false;
            string directory = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", "anvil-actions", candidate.Id);
            string[] files = new[] { "started.json", "mutating.json", "frozen.json", "done.json" }.Select(name => Path.Combine(directory, name)).ToArray();
            return CompletedRecordRetirementFiles.NoSidecars(directory) &&
                files.All(CompletedRecordRetirementFiles.NoSidecars) &&
                CompletedRecordRetirementFiles.ExactPaths(candidate, files, new[] { directory }) &&
                (!Directory.Exists(directory) || !Directory.EnumerateFileSystemEntries(directory).Any(path =>
                    !files.Contains(path, StringComparer.Ordinal)));
        }
        /// <summary>
        /// Guard runs before any file access. Files over 512 KiB, deeper than 32 levels, or with
        /// duplicate properties or trailing content are rejected. Type names and metadata
        /// properties are ignored, and a null conversion throws rather than returning null.
        /// </summary>
        private static T CompletionRead<T>(string path) where T : class
        {
            CompletedRecordRetirementFiles.Guard(path);
            if (!File.Exists(path) || !CompletedRecordRetirementFiles.NoSidecars(path) || new FileInfo(path).Length > 512 * 1024)
                throw new InvalidDataException("Incomplete island completion evidence retained.");
            using (var reader = File.OpenText(path))
            using (var json = new JsonTextReader(reader) { MaxDepth = 32, DateParseHandling = DateParseHandling.None })
            {
                JObject value = JObject.Load(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (json.Read()) throw new InvalidDataException("Trailing island completion evidence retained.");
                return value.ToObject<T>(JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore }))
                    ?? throw new InvalidDataException("Empty island completion evidence retained.");
            }
        }
        /// <summary>
        /// Builds the packet shape used as the lookup key in the completion state: the world, the
        /// canonical actor address, the epoch and the service.
        /// </summary>
        private static Packet ActorSelector(ZDO actor)
        {
            var canonical = CanonicalAddress(actor);
            return new Packet { world = ZNet.instance.GetWorldUID(), actorUser = canonical.user, actorId = canonical.id, epoch = actor.GetInt("mellarel.beyond.pov6.island.epoch", 0), service = actor.GetString("mellarel.beyond.pov6.island.service", "") };
        }
        /// <summary>
        /// Returns -1 when the completion state has no frontier for this actor. It also returns -1
        /// unless settled.json exists without sidecars and exactly matches the frontier's packet
        /// hash and this character.
        /// </summary>
        private static long AcknowledgedSequence(Player player, ZDO actor)
        {
            player.m_customData.TryGetValue("mellarel.beyond.island-completed.v1", out var raw);
            if (!IslandCompletionState.Read(raw, player.GetPlayerID()).Frontier(ActorSelector(actor), out var sequence, out var service, out var packetHash))
                return -1;
            string file = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", service, "settled.json");
            return File.Exists(file) && CompletedRecordRetirementFiles.NoSidecars(file) &&
                JToken.DeepEquals(CompletionRead<JObject>(file), new JObject { ["schema"] = 1, ["packet"] = packetHash, ["character"] = player.GetPlayerID() }) ? sequence : -1;
        }
        private static void ObserveAcknowledgement(Request request, ZDO actor)
        {
            // The actor is recorded by service even for requests whose acknowledgement is ignored.
            CompletionActors[actor.GetString("mellarel.beyond.pov6.island.service", "")] = actor;
            if (request.schema != 2 || request.acknowledged < 0) return;
            string key = IslandCompletionState.Actor(ActorSelector(actor)) + ":" + request.character;
            // The map is capped at 256 keys; once full, only existing keys can still be updated.
            if (OwnerAcknowledgements.Count >= 256 && !OwnerAcknowledgements.ContainsKey(key)) return;
            // Values only increase: with 3 stored, an acknowledgement of 2 is dropped and one of 5
            // replaces it, bumping _ackVersion.
            if (!OwnerAcknowledgements.TryGetValue(key, out var previous) || previous < request.acknowledged)
            {
                OwnerAcknowledgements[key] = request.acknowledged; _ackVersion++;
            }
        }
        /// <summary>
        /// Settles a packet only when the local player, world, character, epoch and dismissal
        /// marker all match, the receipt reads "done:" plus the packet hash, and done.json holds
        /// that same hash.
        /// </summary>
        private static void AcceptSettlement(Packet packet)
        {
            var player = Player.m_localPlayer; var actor = ActorFor(packet);
            if (player == null || actor == null || packet.dismissedBefore != CharacterSave.Get(player).dismissedBefore ||
                packet.world != ZNet.instance.GetWorldUID() || packet.character != player.GetPlayerID() ||
                !PacketEpoch(actor, packet) ||
                !player.m_customData.TryGetValue(ReceiptPrefix + packet.id, out var status) ||
                status != "done:" + Hash(Json(packet))) return;
            string directory = OwnerDirectory(player, packet), hash = Hash(Json(packet));
            if (!File.Exists(Path.Combine(directory, "done.json")) ||
                !JToken.DeepEquals(CompletionRead<JObject>(Path.Combine(directory, "done.json")),
                    new JObject { ["schema"] = 1, ["packet"] = hash })) return;
            // settled.json is written before "settled" is sent; without local authority, both
            // steps wait until durability is confirmed.
            if (ServerCharacterOperations.LocalAuthority(player))
            {
                WriteExactOnce(Path.Combine(directory, "settled.json"), new { schema = 1, packet = hash, character = packet.character });
                Send(actor, "settled", packet.slot, packet.id);
            }
            else ServerCharacterOperations.AfterDurable(() =>
            {
                WriteExactOnce(Path.Combine(directory, "settled.json"), new { schema = 1, packet = hash, character = packet.character });
                Send(actor, "settled", packet.slot, packet.id);
            });
        }
        /// <summary>
        /// Throws unless the stored proofs agree. started.json must serialize identically to the
        /// packet, frozen.json must hold a string item for this packet hash, and mutating.json must
        /// hold the hash of that item and the packet's price. Only then is done.json written, with
        /// the same authority-dependent timing as elsewhere.
        /// </summary>
        private static void EnsureOwnerResult(Player player, Packet packet)
        {
            string directory = OwnerDirectory(player, packet), hash = Hash(Json(packet));
            Packet intent = CompletionRead<Packet>(Path.Combine(directory, "started.json"));
            JObject donated = CompletionRead<JObject>(Path.Combine(directory, "frozen.json"));
            JObject donating = CompletionRead<JObject>(Path.Combine(directory, "mutating.json"));
            if (intent == null || Json(intent) != Json(packet) || donated == null ||
                (int?)donated["schema"] != 1 || (string)donated["packet"] != hash ||
                donated["item"]?.Type != JTokenType.String || donating == null ||
                (int?)donating["schema"] != 1 || (string)donating["packet"] != hash ||
                (string)donating["item"] != Hash((string)donated["item"]) || (int?)donating["price"] != packet.price)
                throw new InvalidDataException("Island owner completion requires exact existing factory/mutation proofs.");
            if (ServerCharacterOperations.LocalAuthority(player))
                WriteExactOnce(Path.Combine(directory, "done.json"), new { schema = 1, packet = hash });
            else ServerCharacterOperations.AfterDurable(() =>
                WriteExactOnce(Path.Combine(directory, "done.json"), new { schema = 1, packet = hash }));
        }
    }
}
