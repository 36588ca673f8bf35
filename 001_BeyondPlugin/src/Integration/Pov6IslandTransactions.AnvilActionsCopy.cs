/*
 * Wraps a native anvil action on an island container in a file-and-receipt journal, and checks the
 * completion evidence for anvil actions and island packets. Before the game's action runs, the
 * code writes started, pending and mutating files and a pending receipt in the player's custom
 * data. Afterwards it writes a frozen after-snapshot and a completion head with a rising sequence,
 * then commits the save, restoring custom data if the commit throws. AnvilHead, CompletedAnvil and
 * CompletionRead parse this evidence strictly, and NextAnvilRetirement and
 * AuthorizeAnvilRetirement use it to pick older action folders for retirement. InFlight and
 * _nativeAnvilActor are set only while the action runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static partial class Pov6IslandTransactions
{
    /// <summary>
    /// Returns false when no pending action file exists and throws when that file has the wrong
    /// schema, another character or a bad id. Otherwise a receipt for the action decides: only a
    /// "done:" receipt with the matching fingerprint clears it. With no receipt, the completion
    /// head must name the same id, intent and world, or the journal counts as blocked.
    /// </summary>
    private static bool AnvilBlockedStrict(Player player)
    {
        string pending = AnvilPending(player);
        RequirePrimaryForFamily(pending);
        if (!File.Exists(pending))
            return false;
        var action =  Read<JObject>(pending);
        if (!(action["schema"]?.Value<int?>() == 1 &&
              action["character"]?.Value<long?>() == player.GetPlayerID() &&
              Guid.TryParseExact((string)action["id"], "N", out _)))
            throw new InvalidDataException(
                "Native anvil action evidence is unsupported.");
        string key = ReceiptPrefix + "anvil." + (string)action["id"];
        // Recomputes the fingerprint from the compact form of the pending file, the same
        // serialization NativeAnvilAction hashed when it wrote that file.
        string fingerprint = Hash(action.ToString(Formatting.None));
        if (player.m_customData.TryGetValue(key, out var receipt))
            return receipt != "done:" + fingerprint;
        JObject head = AnvilHead(player);
        // NativeAnvilAction removes the receipt once it succeeds, so a finished action is normally
        // recognised through the head alone.
        return !(head != null && (string)head["id"] == (string)action["id"] &&
                 (string)head["intent"] == fingerprint &&
                 head["world"]?.Value<long?>() ==
                     action["world"]?.Value<long?>());
    }
    /// <summary>
    /// The epoch must be known in every case. Beyond that, either this exact actor's action is in
    /// flight, which admits checks made while action() runs, or the actor is refined, recovery is
    /// allowed and the journal is not blocked.
    /// </summary>
    internal static bool NativeAnvilActionAllowed(ZDO actor)
    {
        return Pov6IslandIdentityRules.KnownEpoch(
                   actor.GetInt("mellarel.beyond.pov6.island.epoch", 0)) &&
               (InFlight && _nativeAnvilActor == actor ||
                (Pov6IslandServices.AnvilRefined(actor) &&
                 LocalRecoveryAllowed(actor) &&
                 !JournalBlocked(Player.m_localPlayer)));
    }

    internal static void NativeAnvilAction(Container container,
        System.Action action)
    {
        ZDO actor = container
            .GetComponent<ZNetView>()?.GetZDO();
        Player player = Player.m_localPlayer;
        // A nested call during a running action always returns here, even though
        // NativeAnvilActionAllowed passes the in-flight actor.
        if (actor == null || player == null ||
            !NativeAnvilActionAllowed(actor) || InFlight)
            return;

        // Returns when the player has neither local authority, readiness nor a local checkpoint.
        if (!ServerCharacterOperations.LocalAuthority(player) &&
            !ServerCharacterOperations.Ready(player) &&
            !ServerCharacterOperations.LocalCheckpointed(player))
            return;
        // When server operations are required but no checkpoint exists yet, the call captures the
        // state it will need to replay it safely later.
        if (ServerCharacterOperations.Required &&
            !ServerCharacterOperations.LocalCheckpointed(player))
        {
            long world = ZNet.instance.GetWorldUID();
            string context = LocalContext?.Invoke(actor) ?? "";
            var snapshot = NativeAnvilSnapshot(container, player);
            var gui = InventoryGui.instance;
            // The GUI drag item, source and amount are read through ServerAnvilBindings so the
            // deferred replay can tell whether the player moved anything in between.
            object drag = gui == null
                ? null
                : ServerAnvilBindings.DragItem.GetValue(gui);
            object source = gui == null
                ? null
                : ServerAnvilBindings.DragSource.GetValue(gui);
            int dragAmount = gui == null
                ? 0
                : (int)ServerAnvilBindings.DragAmount.GetValue(gui);
            // Returns only if Defer accepts the callback; when Defer returns false, the action
            // runs at once below.
            if (ServerCharacterOperations.Defer(player,
                "native-island-anvil", () =>
                {
                    // The deferred replay is dropped if anything changed in the meantime: the
                    // player, the container, the world id, the ZDO, the context, the GUI, the
                    // shown anvil, the drag state or either inventory snapshot.
                    if (player != Player.m_localPlayer ||
                        container == null ||
                        ZNet.instance?.GetWorld() == null ||
                        ZNet.instance.GetWorldUID() != world ||
                        container.GetComponent<ZNetView>()?.GetZDO() != actor ||
                        (LocalContext?.Invoke(actor) ?? "") != context ||
                        (object)InventoryGui.instance != gui ||
                        (object)PrivateBeyondAnvil.Shown != container ||
                        (gui != null &&
                         (ServerAnvilBindings.DragItem.GetValue(gui) !=
                              drag ||
                          ServerAnvilBindings.DragSource.GetValue(gui) !=
                              source ||
                          (int)ServerAnvilBindings.DragAmount.GetValue(gui) !=
                              dragAmount)) ||
                        !JToken.DeepEquals(snapshot,
                            NativeAnvilSnapshot(container, player)))
                        return;
                    // Re-entering repeats every check above, so a replay that still lacks a
                    // checkpoint goes through Defer again.
                    NativeAnvilAction(container, action);
                }))
                return;
        }
        // Keeps the previous head text so a failed commit can put it back, or remove the key if
        // there was none.
        player.m_customData.TryGetValue(AnvilCompletedKey, out string before);
        // Each action's sequence is one more than the head's, so the first action gets 1. Checked
        // arithmetic throws at long.MaxValue, and a malformed head throws inside AnvilHead, in
        // both cases before any file is written.
        long sequence = checked((AnvilHead(player)?["sequence"]?
            .Value<long?>() ?? 0) + 1);
        // The id uses "N" format, 32 hex digits without hyphens, which is what every
        // TryParseExact(…, "N") check here expects.
        string id = Guid.NewGuid().ToString("N");
        JObject fact = NativeAnvilSnapshot(container, player);
        var canonical = CanonicalAddress(actor);
        JObject action = new JObject
        {
            ["schema"] = 1,
            ["id"] = id,
            ["world"] = ZNet.instance.GetWorldUID(),
            ["character"] = player.GetPlayerID(),
            ["actorUser"] = canonical.user,
            ["actorId"] = canonical.id,
            ["epoch"] = actor.GetInt("mellarel.beyond.pov6.island.epoch", 0),
            ["before"] = fact
        };
        // This fingerprint becomes the intent in mutating, frozen, done and the head.
        // CompletedAnvil later recomputes it from started.json.
        string fingerprint = Hash(action.ToString(Formatting.None));
        string receipt = ReceiptPrefix + "anvil." + id;
        string folder = Path.Combine(
            BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island",
            "anvil-actions", id);
        // InFlight is set before the first write so NativeAnvilActionAllowed admits this actor
        // while action() runs.
        InFlight = true;
        _nativeAnvilActor = actor;
        try
        {
            // The started record, then the pending file, then the mutating proof, then the pending
            // receipt all exist before action() changes any game state.
            Write(Path.Combine(folder, "started.json"), action, true);
            Write(AnvilPending(player), action, false);
            Write(Path.Combine(folder, "mutating.json"),
                new { schema = 1, intent = fingerprint }, true);
            // If the process stops after this point, the "pending:" receipt makes
            // AnvilBlockedStrict report the journal as blocked.
            player.m_customData[receipt] = "pending:" + fingerprint;
            action();
            // The after-snapshot is recorded under the same intent, and CompletedAnvil requires it
            // to be an object.
            Write(Path.Combine(folder, "frozen.json"), new JObject
            {
                ["schema"] = 1,
                ["intent"] = fingerprint,
                ["after"] = NativeAnvilSnapshot(container, player)
            }, true);
            player.m_customData[receipt] = "done:" + fingerprint;
            // The new head has exactly the six properties that AnvilHead demands. Its id and
            // intent let AnvilBlockedStrict accept the pending file once the receipt is gone.
            player.m_customData[AnvilCompletedKey] = new JObject
            {
                ["schema"] = 1,
                ["character"] = player.GetPlayerID(),
                ["world"] = ZNet.instance.GetWorldUID(),
                ["id"] = id,
                ["intent"] = fingerprint,
                ["sequence"] = sequence
            }.ToString(Formatting.None);
            player.m_customData.Remove(receipt);
            // Removes up to 8 older verified receipts. They are returned so the catch block can
            // put them back.
            var receipts = PruneAnvilReceipts(player, id);
            try
            {
                // If the commit throws, the custom data goes back to a pending receipt, the
                // previous head and the pruned receipts before the exception is rethrown. The
                // game-state effects of action() are not undone here.
                CharacterSave.Commit(player);
            }
            catch
            {
                player.m_customData[receipt] = "pending:" + fingerprint;
                if (before == null) player.m_customData.Remove(AnvilCompletedKey);
                else player.m_customData[AnvilCompletedKey] = before;
                foreach (var entry in receipts)
                    player.m_customData[entry.Key] = entry.Value;
                throw;
            }
            // Under local authority done.json is written at once; otherwise the write waits for
            // ServerCharacterOperations to report durability.
            if (ServerCharacterOperations.LocalAuthority(player))
                WriteExactOnce(Path.Combine(folder, "done.json"),
                    new
                    {
                        schema = 1,
                        intent = fingerprint
                    });
            else
                ServerCharacterOperations.AfterDurable(() =>
                    WriteExactOnce(Path.Combine(folder, "done.json"),
                        new
                        {
                            schema = 1,
                            intent = fingerprint
                        }));
        }
        finally
        {
            // The in-flight state is cleared even when a write, the action or the commit throws.
            InFlight = false;
            _nativeAnvilActor = null;
        }
    }

    /// <summary>
    /// Captures both inventories as base64 ZPackage data plus the anvil fields on the container's
    /// ZDO. It serves as the before and after state and as the equality check for deferred replays.
    /// </summary>
    private static JObject NativeAnvilSnapshot(Container container,
        Player player)
    {
        ZDO actor = container.GetComponent<ZNetView>().GetZDO();
        var bag = new ZPackage();
        player.GetInventory().Save(bag);
        var target = new ZPackage();
        container.GetInventory().Save(target);
        return new JObject
        {
            ["bag"] = bag.GetBase64(),
            ["target"] = target.GetBase64(),
            ["stock"] = actor.GetString("pt.anvil.stock.v1", ""),
            ["stage"] = actor.GetInt("pt.anvil.stage", 0),
            ["slots"] = actor.GetString("pt.anvil.slots", ""),
            ["cache"] = actor.GetBool("pt.anvil.cache", false)
        };
    }
    /// <summary>
    /// Returns null when no head is stored. Otherwise it throws on text over 1024 characters,
    /// nesting deeper than 4, duplicate keys, trailing tokens, or any shape other than the one
    /// NativeAnvilAction writes. That shape is six properties, schema 1, this character, a nonzero
    /// integer world, a non-empty "N" guid, an integer sequence of at least 1, and a 64-hex-digit
    /// intent.
    /// </summary>
    private static JObject AnvilHead(Player player)
    {
        if (!player.m_customData.TryGetValue(AnvilCompletedKey,
                out string text))
            return null;
        if (text.Length > 1024)
            throw new InvalidDataException(
                "Native anvil completion head is oversized; retained.");
        using var bounded = new StringReader(text);
        using var reader = new JsonTextReader(bounded)
        {
            MaxDepth = 4,
            DateParseHandling = DateParseHandling.None
        };
        var head = JObject.Load(reader,
            new JsonLoadSettings
            {
                DuplicatePropertyNameHandling =
                    DuplicatePropertyNameHandling.Error
            });
        // After a single complete object, Read returns false; any further token means extra
        // content followed the head.
        if (reader.Read())
            throw new InvalidDataException(
                "Trailing native anvil completion head retained.");
        string fingerprint = (string)head["intent"] ?? "";
        if (head.Count != 6 ||
            head["schema"]?.Value<int?>() != 1 ||
            head["character"]?.Value<long?>() != player.GetPlayerID() ||
            head["world"]?.Type != JTokenType.Integer ||
            (long)head["world"] == 0 ||
            !Guid.TryParseExact((string)head["id"], "N", out var id) ||
            id == Guid.Empty ||
            head["sequence"]?.Type != JTokenType.Integer ||
            (long)head["sequence"] < 1 ||
            fingerprint.Length != 64 ||
            fingerprint.Any(character =>
                !Uri.IsHexDigit(character)))
            throw new InvalidDataException(
                "Native anvil completion head is unsupported; retained.");
        return head;
    }
    /// <summary>
    /// Returns the parsed started.json only when the action folder holds exactly the four evidence
    /// files with no sidecars and they agree with each other. Any disagreement returns null, while
    /// unreadable files make CompletionRead throw.
    /// </summary>
    private static JObject CompletedAnvil(Player player, string id,
        out string[] files)
    {
        string directory = Path.Combine(BeyondDataPaths.Character(
            player.GetPlayerID()), "pov6-island", "anvil-actions", id);
        files = new[]
        {
            "started.json", "mutating.json", "frozen.json", "done.json"
        }.Select(name => Path.Combine(directory, name)).ToArray();
        string[] known = files;
        // Paths from the enumeration are built by combining with the same directory string, so an
        // ordinal comparison with the Path.Combine results finds any extra entry.
        if (!Directory.Exists(directory) ||
            !CompletedRecordRetirementFiles.NoSidecars(directory) ||
            known.Any(path => !File.Exists(path) ||
                !CompletedRecordRetirementFiles.NoSidecars(path)) ||
            Directory.EnumerateFileSystemEntries(directory)
                .Any(path => !known.Contains(path, StringComparer.Ordinal)))
            return null;
        // The file order is fixed: 0 started, 1 mutating, 2 frozen, 3 done.
        var started = CompletionRead<JObject>(files[0]);
        if (started["schema"]?.Value<int?>() != 1 ||
            (string)started["id"] != id ||
            started["character"]?.Value<long?>() != player.GetPlayerID() ||
            started["world"]?.Type != JTokenType.Integer ||
            !(started["before"] is JObject))
            return null;
        // The intent is rebuilt from started.json the same way NativeAnvilAction hashed the
        // action, so edited start data fails every intent match below.
        string intent = Hash(started.ToString(Formatting.None));
        var frozen = CompletionRead<JObject>(files[2]);
        var mutating = CompletionRead<JObject>(files[1]);
        if (!JToken.DeepEquals(mutating,
                new JObject
                {
                    ["schema"] = 1,
                    ["intent"] = intent
                }))
            return null;
        if (frozen["schema"]?.Value<int?>() != 1 ||
            (string)frozen["intent"] != intent ||
            !(frozen["after"] is JObject))
            return null;
        var done = CompletionRead<JObject>(files[3]);
        if (!JToken.DeepEquals(done,
                new JObject
                {
                    ["schema"] = 1,
                    ["intent"] = intent
                }))
            return null;
        return started;
    }

    /// <summary>
    /// Scans at most 32 anvil receipts and stops after removing 8. It skips the current id and
    /// non-guid ids. A receipt is removed only when it reads "done:" plus the hash of that action's
    /// verified started.json.
    /// </summary>
    private static Dictionary<string, string> PruneAnvilReceipts(Player player,
        string current)
    {
        var preserved = new Dictionary<string, string>(StringComparer.Ordinal);
        const string prefix = ReceiptPrefix + "anvil.";
        // The matches are copied into an array first, so the loop can remove keys from
        // m_customData without disturbing the enumeration.
        foreach (var entry in player.m_customData
                     .Where(pair => pair.Key.StartsWith(prefix,
                         StringComparison.Ordinal))
                     .Take(32).ToArray())
        {
            if (preserved.Count == 8)
                break;
            string id = entry.Key.Substring(prefix.Length);
            if (id == current || !Guid.TryParseExact(id, "N", out _))
                continue;
            try
            {
                var head = CompletedAnvil(player, id, out _);
                if (head != null &&
                    entry.Value == "done:" +
                        Hash(head.ToString(Formatting.None)))
                {
                    preserved.Add(entry.Key, entry.Value);
                    player.m_customData.Remove(entry.Key);
                }
            }
            catch (Exception)
            {
                // Evidence that fails to load leaves its receipt in place.
                continue;
            }
        }
        return preserved;
    }
    /// <summary>
    /// Walks the anvil-actions subfolders lazily and looks at one folder per call, returning null
    /// for each folder it skips. A new walk starts only when none is active and the head text
    /// differs from the last scan. For example, after a full pass with an unchanged head, later
    /// calls return null without touching the disk.
    /// </summary>
    private static CompletedRecordRetirementFiles.Candidate
        NextAnvilRetirement(Player player)
    {
        string head;
        player.m_customData.TryGetValue(AnvilCompletedKey, out head);
        if (_anvilCompleted == null && head != _anvilScanHead)
        {
            _anvilScanHead = head;
            string root = Path.Combine(BeyondDataPaths.Character(
                player.GetPlayerID()), "pov6-island", "anvil-actions");
            if (head != null && Directory.Exists(root))
                _anvilCompleted =
                    Directory.EnumerateDirectories(root).GetEnumerator();
        }
        if (_anvilCompleted == null)
            return null;
        if (!_anvilCompleted.MoveNext())
        {
            _anvilCompleted.Dispose();
            _anvilCompleted = null;
            return null;
        }
        // A folder is skipped when its name is not an "N" guid, when it still has a receipt, or
        // when the pending journal is blocked.
        string candidateId = Path.GetFileName(_anvilCompleted.Current);
        if (!Guid.TryParseExact(candidateId, "N", out _) ||
            player.m_customData.ContainsKey(ReceiptPrefix + "anvil." +
                candidateId) ||
            AnvilBlockedStrict(player))
            return null;
        // The current head's own folder is never offered. The head is passed as the candidate's
        // fence so authorisation can compare sequences.
        var actionHead = AnvilHead(player);
        if (actionHead == null || (string)actionHead["id"] == candidateId ||
            CompletedAnvil(player, candidateId, out var files) == null)
            return null;
        return new CompletedRecordRetirementFiles.Candidate("island-anvil",
            candidateId, actionHead, files,
            new[] { _anvilCompleted.Current });
    }
    /// <summary>
    /// Repeats the candidate checks against the current head. The fence must belong to this player
    /// and have an integer sequence from 1 up to the head's, it must not name the head's id, no
    /// receipt may remain, and the journal must not be blocked.
    /// </summary>
    internal static bool
        AuthorizeAnvilRetirement(Player player,
            CompletedRecordRetirementFiles.Candidate candidate)
    {
        JObject head = AnvilHead(player);
        if (candidate.Kind != "island-anvil" ||
            !Guid.TryParseExact(candidate.Id, "N", out _) ||
            head == null ||
            candidate.Fence["character"]?.Value<long?>() !=
                player.GetPlayerID() ||
            (string)head["id"] == candidate.Id ||
            candidate.Fence["sequence"]?.Type != JTokenType.Integer ||
            (long)candidate.Fence["sequence"] < 1 ||
            (long)head["sequence"] < (long)candidate.Fence["sequence"] ||
            player.m_customData.ContainsKey(
                ReceiptPrefix + "anvil." + candidate.Id) ||
            AnvilBlockedStrict(player))
            return false;
        string directory = Path.Combine(
            BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island",
            "anvil-actions", candidate.Id);
        string[] files = new[]
        {
            "started.json", "mutating.json", "frozen.json", "done.json"
        }.Select(name => Path.Combine(directory, name)).ToArray();
        // The files must be free of sidecars and match the candidate exactly, and the folder must
        // either be absent or contain nothing but the four evidence files.
        return CompletedRecordRetirementFiles.NoSidecars(directory) &&
               files.All(CompletedRecordRetirementFiles.NoSidecars) &&
               CompletedRecordRetirementFiles.ExactPaths(candidate, files,
                   new[] { directory }) &&
               (!Directory.Exists(directory) ||
                !Directory.EnumerateFileSystemEntries(directory).Any(path =>
                    !files.Contains(path, StringComparer.Ordinal)));
    }
    /// <summary>
    /// Loads one evidence file. The file must exist, have no sidecars and be at most 524288 bytes,
    /// and its JSON must have depth 32 or less, no duplicate keys and nothing after the object. It
    /// converts with type names disabled and metadata ignored, and throws on a null result.
    /// </summary>
    private static T CompletionRead<T>(string path) where T : class
    {
        CompletedRecordRetirementFiles.Guard(path);
        if (!File.Exists(path) ||
            !CompletedRecordRetirementFiles.NoSidecars(path) ||
            new FileInfo(path).Length > 512 * 1024)
            throw new InvalidDataException(
                "Incomplete island completion evidence retained.");
        using var stream = File.OpenText(path);
        using var reader = new JsonTextReader(stream)
        {
            MaxDepth = 32,
            DateParseHandling = DateParseHandling.None
        };
        var token = JObject.Load(reader,
            new JsonLoadSettings
            {
                DuplicatePropertyNameHandling =
                    DuplicatePropertyNameHandling.Error
            });
        if (reader.Read())
            throw new InvalidDataException(
                "Trailing island completion evidence retained.");
        T value = token.ToObject<T>(JsonSerializer.Create(
            new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore
            }));
        if (value == null)
            throw new InvalidDataException(
                "Empty island completion evidence retained.");
        return value;
    }

    /// <summary>
    /// Builds the selector that identifies an island actor by world, canonical address, epoch and
    /// service. It keys both the completion frontier and the acknowledgement owners.
    /// </summary>
    private static Packet ActorSelector(ZDO actor)
    {
        var canonical = CanonicalAddress(actor);
        return new Packet
        {
            world = ZNet.instance.GetWorldUID(),
            actorUser = canonical.user,
            actorId = canonical.id,
            epoch = actor.GetInt("mellarel.beyond.pov6.island.epoch", 0),
            service = actor.GetString("mellarel.beyond.pov6.island.service", "")
        };
    }

    /// <summary>
    /// Returns -1 when the stored completion state has no frontier for this actor, or when that
    /// packet's settled.json is missing, has sidecars or differs from the exact object
    /// AcceptSettlement writes.
    /// </summary>
    private static long AcknowledgedSequence(Player player, ZDO actor)
    {
        player.m_customData.TryGetValue(
            "mellarel.beyond.island-completed.v1", out string serializedCompletion);
        var completion = IslandCompletionState.Read(serializedCompletion,
            player.GetPlayerID());
        if (!completion.Frontier(ActorSelector(actor), out long sequence,
                out string packet, out string fingerprint))
            return -1;
        string settled = Path.Combine(
            BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island",
            packet, "settled.json");
        if (!File.Exists(settled) ||
            !CompletedRecordRetirementFiles.NoSidecars(settled) ||
            !JToken.DeepEquals(CompletionRead<JObject>(settled), new JObject
            {
                ["schema"] = 1,
                ["packet"] = fingerprint,
                ["character"] = player.GetPlayerID()
            }))
            return -1;
        return sequence;
    }

    /// <summary>
    /// Remembers the actor under its service name for every request. Only schema 2 requests with a
    /// non-negative acknowledgement are recorded.
    /// </summary>
    private static void ObserveAcknowledgement(Request request, ZDO actor)
    {
        CompletionActors[actor.GetString("mellarel.beyond.pov6.island.service", "")] = actor;
        if (request.schema != 2 || request.acknowledged < 0)
            return;
        string owner = IslandCompletionState.Actor(ActorSelector(actor)) +
                       ":" + request.character;
        // Once 256 owners are tracked, new owners are ignored but existing ones still update.
        if (OwnerAcknowledgements.Count >= 256 &&
            !OwnerAcknowledgements.ContainsKey(owner))
            return;
        // Acknowledgements only move forward. With 5 stored, a request of 3 is ignored, while 7 is
        // stored and bumps _ackVersion.
        if (!OwnerAcknowledgements.TryGetValue(owner, out var previous) ||
            previous < request.acknowledged)
        {
            OwnerAcknowledgements[owner] = request.acknowledged;
            _ackVersion++;
        }
    }

    /// <summary>
    /// Settles a packet only when the dismissal marker, world, character and epoch match and a
    /// "done:" receipt holds this packet's hash. Its done.json must then equal the schema and
    /// packet fingerprint.
    /// </summary>
    private static void AcceptSettlement(Packet packet)
    {
        Player player = Player.m_localPlayer;
        ZDO actor = ActorFor(packet);
        if (player == null || actor == null ||
            packet.dismissedBefore != CharacterSave.Get(player).dismissedBefore ||
            packet.world != ZNet.instance.GetWorldUID() ||
            packet.character != player.GetPlayerID() ||
            !PacketEpoch(actor, packet) ||
            !player.m_customData.TryGetValue(
                ReceiptPrefix + packet.id, out var receipt) ||
            receipt != "done:" + Hash(Json(packet)))
            return;
        string directory = OwnerDirectory(player, packet);
        string fingerprint = Hash(Json(packet));
        if (!File.Exists(Path.Combine(directory, "done.json")) ||
            !JToken.DeepEquals(CompletionRead<JObject>(Path.Combine(directory,
                "done.json")), new JObject
                {
                    ["schema"] = 1,
                    ["packet"] = fingerprint
                }))
            return;
        // settled.json carries the schema, the packet and the character that AcknowledgedSequence
        // compares. The "settled" message is sent only after that write, immediately or once the
        // change is durable.
        if (ServerCharacterOperations.LocalAuthority(player))
        {
            WriteExactOnce(Path.Combine(directory, "settled.json"),
                new
                {
                    schema = 1,
                    packet = fingerprint,
                    character = packet.character
                });
            Send(actor, "settled", packet.slot, packet.id);
            return;
        }
        ServerCharacterOperations.AfterDurable(() =>
        {
            WriteExactOnce(Path.Combine(directory, "settled.json"),
                new
                {
                    schema = 1,
                    packet = fingerprint,
                    character = packet.character
                });
            Send(actor, "settled", packet.slot, packet.id);
        });
    }

    /// <summary>
    /// Throws unless started.json serializes identically to the packet and the frozen and mutating
    /// proofs carry its fingerprint. The mutating proof must also hold the hash of the frozen item
    /// string and the packet price. Only then is done.json written, the file AcceptSettlement
    /// requires.
    /// </summary>
    private static void EnsureOwnerResult(Player player, Packet packet)
    {
        string directory = OwnerDirectory(player, packet);
        string fingerprint = Hash(Json(packet));
        var item = CompletionRead<Packet>(Path.Combine(directory, "started.json"));
        var frozen = CompletionRead<JObject>(Path.Combine(directory, "frozen.json"));
        var mutating = CompletionRead<JObject>(
            Path.Combine(directory, "mutating.json"));
        if (Json(item) != Json(packet) ||
            frozen["schema"]?.Value<int?>() != 1 ||
            (string)frozen["packet"] != fingerprint ||
            frozen["item"]?.Type != JTokenType.String ||
            mutating["schema"]?.Value<int?>() != 1 ||
            (string)mutating["packet"] != fingerprint ||
            (string)mutating["item"] != Hash((string)frozen["item"]) ||
            mutating["price"]?.Value<int?>() != packet.price)
            throw new InvalidDataException(
                "Island owner completion requires exact existing factory/mutation proofs.");
        if (ServerCharacterOperations.LocalAuthority(player))
            WriteExactOnce(Path.Combine(directory, "done.json"),
                new
                {
                    schema = 1,
                    packet = fingerprint
                });
        else
            ServerCharacterOperations.AfterDurable(() =>
                WriteExactOnce(Path.Combine(directory, "done.json"),
                    new
                    {
                        schema = 1,
                        packet = fingerprint
                    }));
    }
}
