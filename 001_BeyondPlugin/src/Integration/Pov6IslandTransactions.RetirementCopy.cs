/*
 * Checks finished island service transactions that are stored as JSON files on disk, retires them,
 * and runs the client side of the island request/reply RPC exchange. TickCompletedRetirement takes
 * turns, one per call, between host transaction folders, owner character folders and
 * NextAnvilRetirement. Each source steps through a lazily created directory enumerator and returns
 * at most one candidate per call. A candidate must pass its frozen packet, exact marker files and
 * actor-state fences in AuthorizeIslandRetirement, and is rechecked before
 * CompletedRecordRetirementFiles begins or resumes removal. Send and SendNow build a Request from
 * the actor ZDO and saved player data and route it to the server, or to OnAsk on a host. Register
 * and DismissalCheckpointed reset the shared static busy flags, enumerators, scan keys, admissions
 * and acknowledgements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Beyond.Plugin.World;
using Newtonsoft.Json.Linq;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Returns the frozen packet only when all three host files exist and the frozen packet
        /// agrees with the request and the live actor state field by field. The request proof must
        /// also equal "done:" plus the hash of the packet's JSON. Any mismatch or missing file
        /// gives null.
        /// </summary>
        static Packet CompletedHostRequest(Request request, ActorState state)
        {
            // The "N" format accepts only 32 hex digits, so the id cannot carry path separators
            // into the combined directory path.
            if (!Guid.TryParseExact(request.id, "N", out _))
                return null;
            string directory = Path.Combine(WorldDirectory, "transactions", request.id);
            string frozenFile = Path.Combine(directory, "frozen.json");
            string resultFile = Path.Combine(directory, "owner-result.json");
            string doneFile = Path.Combine(directory, "done.json");
            if (!File.Exists(frozenFile) || !File.Exists(resultFile) || !File.Exists(doneFile))
                return null;
            Packet frozen = CompletionRead<Packet>(frozenFile);
            // A frozen sequence equal to or below the actor's current sequence is accepted; one
            // ahead of it means the packet does not belong to this actor's history.
            if (
                !Valid(frozen)
                || frozen.id != request.id
                || frozen.character != request.character
                || frozen.dismissedBefore != request.dismissedBefore
                || frozen.world != state.world
                || frozen.service != state.service
                || frozen.actorUser != state.actorUser
                || frozen.actorId != state.actorId
                || frozen.epoch != state.epoch
                || frozen.sequence > state.sequence
                || request.proof != "done:" + Hash(Json(frozen))
            )
                return null;
            // owner-result.json and done.json must each deep-equal this exact object, so an extra
            // key or a different character value rejects the request.
            JObject expected = new JObject
            {
                ["schema"] = 1,
                ["packet"] = Hash(Json(frozen)),
                ["character"] = frozen.character,
            };
            if (
                !JToken.DeepEquals(CompletionRead<JObject>(resultFile), expected)
                || !JToken.DeepEquals(CompletionRead<JObject>(doneFile), expected)
            )
                return null;
            return frozen;
        }

        /// <summary>
        /// paths is assigned before any check, so callers get the five expected paths even when
        /// null is returned. The order is started, frozen, mutating, done, settled.
        /// </summary>
        static Packet CompletedOwner(Player player, string id, out string[] paths)
        {
            string directory = Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", id);
            paths = new[]
            {
                "started.json",
                "frozen.json",
                "mutating.json",
                "done.json",
                "settled.json",
            }.Select(name => Path.Combine(directory, name)).ToArray();
            string[] known = paths;
            // The folder and each of the five files must have no sidecars, and the folder may hold
            // nothing else. Entries come back as the directory path joined with each name, so the
            // ordinal full-path comparison matches the known list exactly.
            if (
                !Directory.Exists(directory)
                || !CompletedRecordRetirementFiles.NoSidecars(directory)
                || known.Any(path => !File.Exists(path) || !CompletedRecordRetirementFiles.NoSidecars(path))
                || Directory.EnumerateFileSystemEntries(directory).Any(path =>
                    !known.Contains(path, StringComparer.Ordinal)
                )
            )
                return null;
            // The packet itself is read from started.json (paths[0]); frozen.json and
            // mutating.json hold small records that refer to it by hash.
            Packet frozen = CompletionRead<Packet>(paths[0]);
            if (!Valid(frozen) || frozen.id != id || frozen.character != player.GetPlayerID())
                return null;
            string packet = Hash(Json(frozen));
            JObject frozenRecord = CompletionRead<JObject>(paths[1]);
            JObject itemRecord = CompletionRead<JObject>(paths[2]);
            // Checks the record chain. frozen.json names the packet hash and a string item, and
            // mutating.json repeats the hash with the hash of that item string and the packet's
            // price. done.json is exactly {schema, packet}, and settled.json adds the character.
            if (
                (int?)frozenRecord["schema"] != 1
                || (string)frozenRecord["packet"] != packet
                || frozenRecord["item"]?.Type != JTokenType.String
                || (int?)itemRecord["schema"] != 1
                || (string)itemRecord["packet"] != packet
                || (string)itemRecord["item"] != Hash((string)frozenRecord["item"])
                || (int?)itemRecord["price"] != frozen.price
                || !JToken.DeepEquals(
                    CompletionRead<JObject>(paths[3]),
                    new JObject
                    {
                        ["schema"] = 1,
                        ["packet"] = packet,
                    }
                )
                || !JToken.DeepEquals(
                    CompletionRead<JObject>(paths[4]),
                    new JObject
                    {
                        ["schema"] = 1,
                        ["packet"] = packet,
                        ["character"] = frozen.character,
                    }
                )
            )
                return null;
            return frozen;
        }

        /// <summary>
        /// Scans at most 32 receipt entries in custom data, leaving out the anvil service prefix.
        /// It removes up to 8 receipts whose transactions are fully completed for the same actor as
        /// current and are covered by prior in either collision mode. The removed key/value pairs
        /// are returned.
        /// </summary>
        static Dictionary<string, string> PruneCompletedOwnerReceipts(
            Player player,
            Packet current,
            IslandCompletionState prior
        )
        {
            var retained = new Dictionary<string, string>(StringComparer.Ordinal);
            // ToArray copies the filtered entries first, so removing keys inside the loop does not
            // alter the dictionary while it is being enumerated.
            foreach (
                var pair in player
                    .m_customData.Where(pair =>
                        pair.Key.StartsWith(
                            ReceiptPrefix,
                            StringComparison.Ordinal
                        )
                        && !pair.Key.StartsWith(
                            "mellarel.beyond.pov6.service.anvil.",
                            StringComparison.Ordinal
                        )
                    )
                    .Take(32)
                    .ToArray()
            )
            {
                // The two limits differ: for example, 32 entries may be read, but the loop stops
                // as soon as 8 have been removed.
                if (retained.Count == 8)
                    break;
                // The key suffix after ReceiptPrefix is the transaction id; the current
                // transaction's own receipt is never pruned here.
                string id = pair.Key.Substring(ReceiptPrefix.Length);
                if (
                    id == current.id
                    || !Guid.TryParseExact(id, "N", out _)
                )
                    continue;
                // Any exception while reading one transaction's files skips that receipt, which
                // then stays in custom data.
                try
                {
                    Packet frozen = CompletedOwner(player, id, out _);
                    if (frozen == null || IslandCompletionState.Actor(frozen) != IslandCompletionState.Actor(current))
                        continue;
                    string hash = Hash(Json(frozen));
                    // The receipt value must be exactly "done:" followed by the hash of the frozen
                    // packet's JSON, the same proof form that CompletedHostRequest checks.
                    if (pair.Value != "done:" + hash)
                        continue;
                    if (
                        !prior.Covers(frozen, hash, collision: false)
                        && !prior.Covers(frozen, hash, collision: true)
                    )
                        continue;
                    retained.Add(pair.Key, pair.Value);
                    player.m_customData.Remove(pair.Key);
                }
                catch (Exception)
                {
                }
            }
            return retained;
        }

        /// <summary>
        /// When the world or character changes, all three scan enumerators and their scan keys are
        /// dropped, so no folder listing carries over to another save.
        /// </summary>
        internal static void TickCompletedRetirement(Player player)
        {
            long world = ZNet.instance.GetWorldUID();
            long character = player.GetPlayerID();
            if (_completionWorld != world || _completionOwner != character)
            {
                _ownerCompleted?.Dispose();
                _hostCompleted?.Dispose();
                _anvilCompleted?.Dispose();
                _anvilCompleted = null;
                _hostCompleted = null;
                _ownerCompleted = null;
                _anvilScanHead = null;
                _hostScanVersion = null;
                _ownerScanRaw = null;
                _completionWorld = world;
                _completionOwner = character;
            }
            // The turn counter picks the source. On a server with a selected world and a
            // non-negative epoch, turns 0..5 give host, owner, anvil, host, owner, anvil. In any
            // other case slot 0 falls through to the owner scan.
            int slot = _retirementTurn++ % 3;
            // The host turn works under the world directory; the other turns work under the
            // character's data directory.
            bool host = ZNet.instance.IsServer() && slot == 0 && _selectedWorld == world && _selectedEpoch >= 0;
            string artifactRoot = host ? WorldDirectory : BeyondDataPaths.Character(character);
            // An unfinished retirement under this root is resumed first, and no new candidate is
            // started on that tick.
            if (CompletedRecordRetirementFiles.Pending(artifactRoot))
            {
                CompletedRecordRetirementFiles.Resume(
                    artifactRoot,
                    candidate => AuthorizeIslandRetirement(player, candidate, host)
                );
                return;
            }
            CompletedRecordRetirementFiles.Candidate next =
                host ? NextHostRetirement()
                : slot == 2 ? NextAnvilRetirement(player)
                : NextOwnerRetirement(player);
            // A candidate is authorized before Begin records it, and the same check is passed to
            // Resume so it is applied again while removal proceeds.
            if (next == null || !AuthorizeIslandRetirement(player, next, host))
                return;
            CompletedRecordRetirementFiles.Begin(artifactRoot, next);
            CompletedRecordRetirementFiles.Resume(
                artifactRoot,
                candidate => AuthorizeIslandRetirement(player, candidate, host)
            );
        }

        /// <summary>
        /// Steps the owner folder enumerator by one entry per call. A new listing is started only
        /// when none is active and the completion registry string has changed since the last scan.
        /// </summary>
        static CompletedRecordRetirementFiles.Candidate NextOwnerRetirement(Player player)
        {
            player.m_customData.TryGetValue(
                "mellarel.beyond.island-completed.v1",
                out string raw
            );
            if (_ownerCompleted == null && raw != _ownerScanRaw)
            {
                // The raw value is recorded even when null, so an absent registry does not trigger
                // a rescan on every tick.
                _ownerScanRaw = raw;
                string completed = Path.Combine(
                    BeyondDataPaths.Character(player.GetPlayerID()),
                    "pov6-island"
                );
                if (raw != null && Directory.Exists(completed))
                    _ownerCompleted = Directory.EnumerateDirectories(completed).GetEnumerator();
            }
            if (_ownerCompleted == null)
                return null;
            // When the listing is exhausted, the enumerator is disposed and cleared; the next scan
            // waits for the registry string to change.
            if (!_ownerCompleted.MoveNext())
            {
                _ownerCompleted.Dispose();
                _ownerCompleted = null;
                return null;
            }
            string id = Path.GetFileName(_ownerCompleted.Current);
            if (!Guid.TryParseExact(id, "N", out _) || raw == null)
                return null;
            Packet frozen = CompletedOwner(player, id, out string[] paths);
            // A folder qualifies only once its receipt key is gone from custom data and the
            // completion registry covers the packet in collision mode.
            if (
                frozen == null
                || player.m_customData.ContainsKey(ReceiptPrefix + id)
                || !IslandCompletionState
                    .Read(raw, player.GetPlayerID())
                    .Covers(frozen, Hash(Json(frozen)), collision: true)
            )
                return null;
            // The candidate carries its kind, the id, the frozen packet as its fence, the five
            // file paths and the folder to remove.
            return new CompletedRecordRetirementFiles.Candidate(
                "island-owner",
                id,
                JObject.FromObject(frozen),
                paths,
                new[] { _ownerCompleted.Current }
            );
        }

        /// <summary>
        /// Builds a scan key from the world directory, the acknowledgement version and every
        /// completion actor's data revision. A new folder listing starts only when that key changes
        /// and no listing is active.
        /// </summary>
        static CompletedRecordRetirementFiles.Candidate NextHostRetirement()
        {
            string version = WorldDirectory + ":" + _ackVersion.ToString(CultureInfo.InvariantCulture)
                + ":" + string.Join(";", CompletionActors.Values.Select(actor => actor.DataRevision));
            string transactions = Path.Combine(WorldDirectory, "transactions");
            if (_hostCompleted == null && version != _hostScanVersion)
            {
                _hostScanVersion = version;
                if (Directory.Exists(transactions))
                    _hostCompleted = Directory.EnumerateDirectories(transactions).GetEnumerator();
            }
            if (_hostCompleted == null)
                return null;
            if (!_hostCompleted.MoveNext())
            {
                _hostCompleted.Dispose();
                _hostCompleted = null;
                return null;
            }
            string folder = _hostCompleted.Current;
            string id = Path.GetFileName(folder);
            if (!Guid.TryParseExact(id, "N", out _))
                return null;
            // The order is started, frozen, owner-result, done; settled.json is produced further
            // down by this method.
            string[] files = new[]
            {
                "started.json",
                "frozen.json",
                "owner-result.json",
                "done.json",
            }
                .Select(name => Path.Combine(folder, name))
                .ToArray();
            // A missing file or a sidecar on any of the four files skips this folder for this
            // tick.
            if (files.Any(path => !File.Exists(path) || !CompletedRecordRetirementFiles.NoSidecars(path)))
                return null;
            Packet frozen = CompletionRead<Packet>(files[1]);
            if (
                !Valid(frozen)
                || frozen.id != id
                || !HostRetirementFence(frozen)
            )
                return null;
            // started.json must agree with frozen.json on every identity and sequence field. Both
            // owner-result.json and done.json must also equal the exact settled record.
            Packet started = CompletionRead<Packet>(files[0]);
            string packet = Hash(Json(frozen));
            if (
                started.id != frozen.id
                || started.character != frozen.character
                || started.world != frozen.world
                || started.actorUser != frozen.actorUser
                || started.actorId != frozen.actorId
                || started.epoch != frozen.epoch
                || started.service != frozen.service
                || started.sequence != frozen.sequence
                || files.Skip(2).Any(path =>
                    !JToken.DeepEquals(
                        CompletionRead<JObject>(path),
                        new JObject
                        {
                            ["schema"] = 1,
                            ["packet"] = packet,
                            ["character"] = frozen.character,
                        }
                    )
                )
            )
                return null;
            // settled.json is added to the allowed set, so a folder where it already exists still
            // passes the no-extra-entries check.
            string settled = Path.Combine(folder, "settled.json");
            files = files.Concat(new[] { settled }).ToArray();
            if (Directory.EnumerateFileSystemEntries(folder).Any(path =>
                !files.Contains(path, StringComparer.Ordinal)))
                return null;
            WriteExactOnce(
                settled,
                new
                {
                    schema = 1,
                    packet = packet,
                    character = frozen.character,
                }
            );
            return new CompletedRecordRetirementFiles.Candidate(
                "island-host",
                id,
                JObject.FromObject(frozen),
                files,
                new[] { folder }
            );
        }

        /// <summary>
        /// Holds only for the current world and a registered actor with the same uid. The actor
        /// state must be schema 2 and already past this sequence, with this id neither pending nor
        /// last done, and the owner must have acknowledged it. Example: frozen sequence 5, state
        /// sequence 6 and acknowledgement 5 pass, but acknowledgement 4 fails.
        /// </summary>
        static bool HostRetirementFence(Packet frozen)
        {
            if (
                frozen.world != ZNet.instance.GetWorldUID()
                || !CompletionActors.TryGetValue(frozen.service, out ZDO actor)
                || !SameActor(actor, frozen.actorUser, frozen.actorId)
            )
                return false;
            ActorState state = State(actor);
            // The acknowledgement key is the actor key joined to the character id with a colon.
            string customer = IslandCompletionState.Actor(frozen) + ":" + frozen.character;
            return state.schema == 2
                && state.sequence > frozen.sequence
                && state.pending?.id != frozen.id
                && state.lastDone?.id != frozen.id
                && OwnerAcknowledgements.TryGetValue(customer, out long acknowledged)
                && acknowledged >= frozen.sequence;
        }

        /// <summary>
        /// Rechecks a candidate at Begin and at each Resume. It refuses while a request is in
        /// flight or awaiting a reply, rebuilds the expected paths from its own directory helper,
        /// and requires the candidate's paths to match them exactly.
        /// </summary>
        internal static bool AuthorizeIslandRetirement(
            Player player,
            CompletedRecordRetirementFiles.Candidate candidate,
            bool host = false
        )
        {
            // The fence JSON is turned back into a packet, and its id must equal the candidate id.
            Packet frozen = candidate.Fence.ToObject<Packet>();
            if (frozen == null || !Valid(frozen) || frozen.id != candidate.Id || InFlight || AwaitingReply)
                return false;
            string directory;
            if (host)
            {
                if (
                    candidate.Kind != "island-host"
                    || !ZNet.instance.IsServer()
                    || !HostRetirementFence(frozen)
                )
                    return false;
                directory = HostDirectory(frozen);
            }
            else
            {
                if (
                    candidate.Kind != "island-owner"
                    || frozen.character != player.GetPlayerID()
                    || player.m_customData.ContainsKey(ReceiptPrefix + frozen.id)
                    || !IslandCompletionState
                        .Read(
                            player.m_customData.TryGetValue(
                                "mellarel.beyond.island-completed.v1",
                                out string registry
                            )
                                ? registry
                                : null,
                            player.GetPlayerID()
                        )
                        .Covers(frozen, Hash(Json(frozen)), collision: true)
                )
                    return false;
                // On the owner side, the receipt must already be pruned and the registry must
                // cover the packet, as in NextOwnerRetirement.
                directory = OwnerDirectory(player, frozen);
            }
            string[] files = (
                host
                    ? new[]
                    {
                        "started.json",
                        "frozen.json",
                        "owner-result.json",
                        "done.json",
                        "settled.json",
                    }
                    : new[]
                    {
                        "started.json",
                        "frozen.json",
                        "mutating.json",
                        "done.json",
                        "settled.json",
                    }
            )
                .Select(name => Path.Combine(directory, name))
                .ToArray();
            // A directory that no longer exists passes the final check, so authorization still
            // holds partway through a removal that has already deleted it.
            return CompletedRecordRetirementFiles.NoSidecars(directory)
                && files.All(CompletedRecordRetirementFiles.NoSidecars)
                && CompletedRecordRetirementFiles.ExactPaths(
                    candidate,
                    files,
                    new[] { directory }
                )
                && (
                    !Directory.Exists(directory)
                    || !Directory.EnumerateFileSystemEntries(directory).Any(path =>
                        !files.Contains(path, StringComparer.Ordinal)
                    )
                );
        }

        internal static bool InFlight { get; private set; }
        /// <summary>
        /// Reports waiting only inside the 15 second window set by SendNow; after that, a stale
        /// _busy no longer blocks retirement or recovery.
        /// </summary>
        internal static bool AwaitingReply => _busy && Time.unscaledTime < _requestUntil;

        /// <summary>
        /// Runs only for the local player. It clears any pending request and the per-session
        /// caches, and bumps _ackVersion so the next host scan key differs. The owner and anvil
        /// enumerators are dropped; the host enumerator is left as it is.
        /// </summary>
        internal static void DismissalCheckpointed(Player player)
        {
            if (player != Player.m_localPlayer)
                return;
            _busy = false;
            _request = "";
            _requestUntil = 0f;
            _clientWaiting = null;
            _receiving = null;
            _clientWorld = 0L;
            Admissions.Clear();
            OwnerAcknowledgements.Clear();
            CompletionActors.Clear();
            _ackVersion++;
            _ownerCompleted?.Dispose();
            _ownerCompleted = null;
            _ownerScanRaw = null;
            _anvilCompleted?.Dispose();
            _anvilCompleted = null;
            _anvilScanHead = null;
        }

        /// <summary>
        /// Registration is tied to the ZRoutedRpc instance. The same instance returns early, while
        /// a new instance registers both handlers again and resets the request and cache state.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _registered == ZRoutedRpc.instance)
                return;
            Pov6IslandServices.Validate();
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(ReplyRpc, OnReply);
            _registered = ZRoutedRpc.instance;
            _busy = false;
            _request = "";
            _clientWaiting = null;
            _receiving = null;
            _clientWorld = 0L;
            Admissions.Clear();
            OwnerAcknowledgements.Clear();
            CompletionActors.Clear();
            _ackVersion++;
        }

        /// <summary>
        /// Requires a living local player who is not teleporting or in a cutscene, who stands
        /// inside the shared trader hub and is less than 8 units from the actor. The LocalAllowed
        /// hook must then return true; with no hook set, the result is false.
        /// </summary>
        static bool Local(ZDO actor)
        {
            Player player = Player.m_localPlayer;
            if (
                player == null
                || player.IsDead()
                || player.IsTeleporting()
                || player.InCutscene()
                || !SharedTraderHubSpace.Contains(player.transform.position)
                || Vector3.Distance(player.transform.position, actor.GetPosition()) >= 8f
            )
                return false;
            return LocalAllowed?.Invoke(actor) ?? false;
        }

        /// <summary>
        /// Recovery is offered only when the player is local to the actor and no request is in
        /// flight or waiting for a reply.
        /// </summary>
        internal static bool LocalRecoveryAllowed(ZDO actor) =>
            Local(actor) && !InFlight && !AwaitingReply;

        internal static void RequestRecovery(ZDO actor) => Send(actor, "recover", 0, "");

        /// <summary>
        /// Opens an island service for the local player. The service must match the actor, must not
        /// be retired and must be one of the first four listed services.
        /// </summary>
        internal static bool Open(ZDO actor)
        {
            Register();
            if (!Local(actor))
                return false;
            string service = actor.GetString("mellarel.beyond.pov6.island.service");
            if (
                !Pov6IslandServices.Matches(actor, service)
                || Pov6IslandServices.Retired(actor)
            )
                return false;
            int offer = Array.IndexOf(Pov6IslandServices.Services, service);
            if (offer < 0 || offer >= 4)
                return false;
            // This service opens the marketplace instead of the island shop window and returns
            // whatever that call reports.
            if (service == "hallvard")
                return BeyondPlugin.Instance?.Runtime?.Client?.OpenMarketplace(actor) ?? false;
            HallMapShopWindow.Open(new IslandShop(actor));
            // After the shop window opens, a resume request asks the server to restore any pending
            // transaction.
            Send(actor, "resume", 0, "");
            return true;
        }

        internal static void ResumeMarketplaceLegacyTrade(ZDO actor)
        {
            Register();
            if (Pov6IslandServices.Matches(actor, "hallvard") && Local(actor))
                Send(actor, "resume", 0, "");
        }

        /// <summary>
        /// A buy is dropped while the marketplace ledger is mutating. With local authority the
        /// request goes out at once. Otherwise it waits for AfterDurable and is dropped if the
        /// player, profile or world has changed by then.
        /// </summary>
        static void Send(ZDO actor, string op, int slot, string id)
        {
            if (MarketplaceLedger.Mutating && op == "buy")
                return;
            if (ServerCharacterOperations.LocalAuthority(Player.m_localPlayer))
            {
                SendNow(actor, op, slot, id);
                return;
            }
            Player owner = Player.m_localPlayer;
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            long world = ZNet.instance?.GetWorldUID() ?? 0L;
            long character = owner?.GetPlayerID() ?? 0L;
            ServerCharacterOperations.AfterDurable(() =>
            {
                if (
                    owner == null
                    || owner != Player.m_localPlayer
                    || owner.GetPlayerID() != character
                    || profile != Game.instance?.GetPlayerProfile()
                    || ZNet.instance == null
                    || ZNet.instance.GetWorldUID() != world
                )
                    return;
                SendNow(actor, op, slot, id);
            });
        }

        /// <summary>
        /// Repeats the buy guard because Send may have deferred the call. result and settled
        /// requests skip the proximity check, so they can be sent away from the actor.
        /// </summary>
        static void SendNow(ZDO actor, string op, int slot, string id)
        {
            if (MarketplaceLedger.Mutating && op == "buy")
                return;
            Register();
            Player player = Player.m_localPlayer;
            if (
                player == null
                || op != "result"
                && op != "settled"
                && !Local(actor)
            )
                return;
            var request = new Request
            {
                op = op,
                id = id,
                slot = slot,
                epoch = actor.GetInt("mellarel.beyond.pov6.island.epoch"),
                actorUser = actor.m_uid.UserID,
                actorId = actor.m_uid.ID,
                character = player.GetPlayerID(),
                dismissedBefore = CharacterSave.Get(player).dismissedBefore,
            };
            // result and settled carry the stored receipt as proof; without a receipt, proof keeps
            // its default.
            if (
                op == "result"
                && player.m_customData.TryGetValue(
                    ReceiptPrefix + id,
                    out string proof
                )
            )
                request.proof = proof;
            if (op == "settled" && player.m_customData.TryGetValue(
                ReceiptPrefix + id,
                out string settled
            ))
                request.proof = settled;
            // The challenge comes from Admissions, keyed by the actor's service; with no entry it
            // holds the default value.
            Admissions.TryGetValue(
                actor.GetString("mellarel.beyond.pov6.island.service"),
                out request.challenge
            );
            request.acknowledged = AcknowledgedSequence(player, actor);
            // Only buy, resume and recover mark the client busy, with a 15 second reply window
            // measured in unscaled time.
            if (op == "buy" || op == "resume" || op == "recover")
            {
                _clientWaiting = request;
                _clientWorld = ZNet.instance.GetWorldUID();
                _busy = true;
                _requestUntil = Time.unscaledTime + 15f;
            }
            var package = new ZPackage();
            package.Write(Json(request));
            // On a server the request goes straight to OnAsk as a fresh package over the same
            // bytes, with this node's uid as sender.
            if (ZNet.instance.IsServer())
            {
                OnAsk(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            // With no server peer the request is not sent, and any busy state remains until the 15
            // second window runs out.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, package);
        }

        /// <summary>
        /// Maps an RPC sender to a player id. The local uid maps to the local player; an unknown or
        /// not-ready peer, or a missing character ZDO, gives 0.
        /// </summary>
        static long Character(long sender)
        {
            if (sender == ZNet.GetUID())
                return Player.m_localPlayer?.GetPlayerID() ?? 0L;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer == null || !peer.IsReady()
                ? 0L
                : ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(
                    ZDOVars.s_playerID
                ) ?? 0L;
        }

        /// <summary>
        /// A null state sends an empty challenge and sequence 0; a reply to this node's own uid is
        /// handed straight to OnReply.
        /// </summary>
        static void Reply(
            long peer,
            string kind,
            Packet packet = null,
            string message = "",
            ActorState state = null
        )
        {
            var package = new ZPackage();
            package.Write(
                Json(new Response
                {
                    kind = kind,
                    packet = packet,
                    message = message,
                    challenge = state?.challenge ?? "",
                    sequence = state?.sequence ?? 0L,
                })
            );
            if (peer == ZNet.GetUID())
                OnReply(peer, new ZPackage(package.GetArray()));
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, package);
        }

        /// <summary>
        /// Rejects empty input or input longer than MaximumJson. Type names and metadata properties
        /// are ignored, so "$type" cannot choose the object type, and nesting is capped at depth
        /// 24. A JSON null result also throws.
        /// </summary>
        static T Parse<T>(string raw)
            where T : class
        {
            if (raw.Length == 0 || raw.Length > MaximumJson)
                throw new InvalidDataException(
                    "Island network message exceeds its bound."
                );
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(
                raw,
                new Newtonsoft.Json.JsonSerializerSettings
                {
                    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                    MetadataPropertyHandling =
                        Newtonsoft.Json.MetadataPropertyHandling.Ignore,
                    MaxDepth = 24,
                }
            ) ?? throw new InvalidDataException("Island network message is empty.");
        }
    }
}
