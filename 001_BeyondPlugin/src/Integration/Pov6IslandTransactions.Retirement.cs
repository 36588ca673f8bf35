/*
 * Retires finished island trade transactions from disk and carries island request and reply
 * traffic between client and server. TickCompletedRetirement does at most one step per call. It
 * resumes a pending retirement under the chosen root, or takes the next candidate from a directory
 * scan advanced one folder per call: host transactions on the server on turn 0, anvil records on
 * turn 2, owner records otherwise. It then authorizes that candidate and begins it. A candidate
 * qualifies only when its exact set of record files exists, their JSON proofs match the hash of
 * the stored packet, and completion or acknowledgement state shows the trade is over. The scan
 * enumerators and their cache keys are static state shared with DismissalCheckpointed and reset
 * when the world or character changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using PassiveTree.Encounters.HallMaps;
using Beyond.Plugin.World;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Returns the frozen packet of a host transaction that the request proves is finished, or
        /// null. The packet is returned only when the request, the live actor state, the owner
        /// result and the done record all agree with it.
        /// </summary>
        private static Packet CompletedHostRequest(Request request, ActorState state)
        {
            Guid value;
            // The id becomes a folder name, so only the "N" GUID form of 32 hex digits without
            // separators is accepted, which keeps path segments like ".." out of Path.Combine.
            if (!Guid.TryParseExact(request.id, "N", out value))
            {
                return null;
            }

            string folder = Path.Combine(WorldDirectory, "transactions", request.id);
            string archive = Path.Combine(folder, "frozen.json");
            string result = Path.Combine(folder, "owner-result.json");
            string done = Path.Combine(folder, "done.json");
            // A transaction missing its frozen packet, owner result or done marker is not treated
            // as complete; started.json is not required here.
            if (!File.Exists(archive) || !File.Exists(result) || !File.Exists(done))
            {
                return null;
            }

            Packet packet = CompletionRead<Packet>(archive);
            // The packet must match the request's identity (id, character, dismissal checkpoint)
            // and the live actor (world, service, actor ZDO id, epoch). Its sequence may equal or
            // trail the actor's but never lead it: packet 7 passes against actor 7 or 9 and fails
            // against 6. The request proof must be the "done:" receipt built from this packet's
            // hash.
            if (!Valid(packet)
                || packet.id != request.id
                || packet.character != request.character
                || packet.dismissedBefore != request.dismissedBefore
                || packet.world != state.world
                || packet.service != state.service
                || packet.actorUser != state.actorUser
                || packet.actorId != state.actorId
                || packet.epoch != state.epoch
                || packet.sequence > state.sequence
                || request.proof != "done:" + Hash(Json(packet)))
            {
                return null;
            }

            // Expected content of both owner-result.json and done.json. DeepEquals fails on any
            // extra or differing property.
            JObject proof = new JObject
            {
                ["schema"] = 1,
                ["packet"] = Hash(Json(packet)),
                ["character"] = packet.character
            };
            return JToken.DeepEquals(
                CompletionRead<JObject>(result),
                proof)
                && JToken.DeepEquals(CompletionRead<JObject>(done), proof)
                    ? packet
                    : null;
        }

        /// <summary>
        /// Validates the player's owner-side transaction folder and returns its started packet when
        /// every record is present and consistent. paths is filled with the five record paths
        /// before any check, so the caller receives them even when null is returned.
        /// </summary>
        private static Packet CompletedOwner(
            Player player,
            string id,
            out string[] paths)
        {
            // Owner records live under the character's data folder, one subfolder per transaction
            // id, not under the world directory.
            string folder = Path.Combine(
                BeyondDataPaths.Character(player.GetPlayerID()),
                "pov6-island",
                id);
            paths = new[]
            {
                "started.json", "frozen.json", "mutating.json",
                "done.json", "settled.json"
            }.Select(name => Path.Combine(folder, name))
                .ToArray();
            string[] known = paths;
            // The folder and all five files must be free of retirement sidecars, all five must
            // exist, and the folder may hold nothing else. Entries are compared as full paths with
            // ordinal comparison, so a name differing only in case counts as an extra entry.
            if (!Directory.Exists(folder)
                || !CompletedRecordRetirementFiles.NoSidecars(folder)
                || known.Any(path =>
                    !File.Exists(path)
                    || !CompletedRecordRetirementFiles.NoSidecars(path))
                || Directory.EnumerateFileSystemEntries(folder)
                    .Any(path => !known.Contains(
                        path,
                        StringComparer.Ordinal)))
            {
                return null;
            }

            // started.json supplies the packet, and its hash anchors every other record.
            Packet packet = CompletionRead<Packet>(paths[0]);
            if (!Valid(packet)
                || packet.id != id
                || packet.character != player.GetPlayerID())
            {
                return null;
            }

            string hash = Hash(Json(packet));
            JObject freeze = CompletionRead<JObject>(paths[1]);
            JObject mutating = CompletionRead<JObject>(paths[2]);
            // frozen.json needs schema 1, the packet hash and an item string. mutating.json needs
            // the same hash, the hash of that item string and the packet price. done.json is
            // exactly {schema, packet}, and settled.json also names the character. A missing key
            // compares as null and fails. Short-circuiting ensures freeze["item"] is read as a
            // string only after its type is confirmed.
            return freeze["schema"]?.Value<int?>() == 1
                && freeze["packet"]?.Value<string>() == hash
                && freeze["item"]?.Type == JTokenType.String
                && mutating["schema"]?.Value<int?>() == 1
                && mutating["packet"]?.Value<string>() == hash
                && mutating["item"]?.Value<string>() ==
                    Hash(freeze["item"].Value<string>())
                && mutating["price"]?.Value<int?>() == packet.price
                && JToken.DeepEquals(
                    CompletionRead<JObject>(paths[3]),
                    new JObject
                    {
                        ["schema"] = 1,
                        ["packet"] = hash
                    })
                && JToken.DeepEquals(
                    CompletionRead<JObject>(paths[4]),
                    new JObject
                    {
                        ["schema"] = 1,
                        ["packet"] = hash,
                        ["character"] = packet.character
                    })
                    ? packet
                    : null;
        }

        /// <summary>
        /// Removes up to eight completed receipts that belong to the same actor as current and
        /// returns the removed key/value pairs. Each call examines at most 32 receipt entries; keys
        /// under the anvil service prefix are left alone.
        /// </summary>
        private static Dictionary<string, string>
            PruneCompletedOwnerReceipts(
                Player player,
                Packet current,
                IslandCompletionState prior)
        {
            Dictionary<string, string> pruned = new Dictionary<string, string>(
                StringComparer.Ordinal);
            // ToArray copies the selected entries first, because m_customData is modified inside
            // the loop and removing from a dictionary while enumerating it would throw.
            foreach (var pair in player.m_customData
                .Where(entry => entry.Key.StartsWith(
                    ReceiptPrefix,
                    StringComparison.Ordinal)
                        && !entry.Key.StartsWith(
                            "mellarel.beyond.pov6.service.anvil.",
                            StringComparison.Ordinal))
                .Take(32)
                .ToArray())
            {
                // The cap is checked before each entry, so no more than eight receipts are removed
                // even if more qualify.
                if (pruned.Count == 8)
                {
                    break;
                }
                string id = pair.Key.Substring(ReceiptPrefix.Length);
                // The receipt of the transaction in progress is never pruned, and a suffix that is
                // not an "N" GUID cannot name a record folder.
                if (id == current.id || !Guid.TryParseExact(
                    id,
                    "N",
                    out _))
                {
                    continue;
                }
                // An exception while reading one transaction's records skips only that receipt;
                // the loop moves on to the next entry.
                try
                {
                    Packet completed = CompletedOwner(player, id, out _);
                    // Receipts from a different island actor than the current packet are kept.
                    if (completed == null
                        || IslandCompletionState.Actor(completed)
                            != IslandCompletionState.Actor(current))
                    {
                        continue;
                    }
                    string hash = Hash(Json(completed));
                    // A receipt is removed only if it equals the done proof for that packet and
                    // the prior completion state covers the packet under either flag value.
                    if (pair.Value == "done:" + hash
                        && (prior.Covers(completed, hash, false)
                            || prior.Covers(completed, hash, true)))
                    {
                        pruned.Add(pair.Key, pair.Value);
                        player.m_customData.Remove(pair.Key);
                    }
                }
                catch (Exception)
                {
                }
            }
            return pruned;
        }

        /// <summary>
        /// Called repeatedly; each call performs a single retirement step and advances a three-way
        /// turn counter.
        /// </summary>
        internal static void TickCompletedRetirement(Player player)
        {
            long world = ZNet.instance.GetWorldUID();
            long owner = player.GetPlayerID();
            // A change of world or character invalidates every open scan and its cache key, so the
            // next scans start from scratch for the new pair.
            if (_completionWorld != world || _completionOwner != owner)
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
                _completionOwner = owner;
            }
            // The turn runs 0, 1, 2, 0, … as the counter grows.
            int turn = _retirementTurn++ % 3;
            // Host work needs the server, turn 0, and a selected island epoch for this world;
            // otherwise turn 0 falls through to owner work. For example, on a client turns 0 and 1
            // both scan owner records and turn 2 scans anvil records.
            bool host = ZNet.instance.IsServer()
                && turn == 0
                && _selectedWorld == world
                && _selectedEpoch >= 0;
            Func<CompletedRecordRetirementFiles.Candidate, bool> authorize =
                item => AuthorizeIslandRetirement(player, item, host);
            // Host retirements run under the world directory; owner and anvil retirements run
            // under the character's folder.
            string root = host
                ? WorldDirectory
                : BeyondDataPaths.Character(owner);
            // An unfinished retirement under this root takes priority: it is resumed, and no new
            // candidate starts while one is pending.
            if (CompletedRecordRetirementFiles.Pending(root, null))
            {
                CompletedRecordRetirementFiles.Resume(root, authorize, null);
                return;
            }
            CompletedRecordRetirementFiles.Candidate candidate = host
                ? NextHostRetirement()
                : turn == 2
                    ? NextAnvilRetirement(player)
                    : NextOwnerRetirement(player);
            // authorize is checked before Begin and also handed to Resume, so the retirement goes
            // through the same checks again after it has started.
            if (candidate == null || !authorize(candidate))
            {
                return;
            }
            CompletedRecordRetirementFiles.Begin(root, candidate, null);
            CompletedRecordRetirementFiles.Resume(root, authorize, null);
        }

        /// <summary>
        /// Returns at most one owner candidate per call by advancing a directory enumerator kept
        /// across calls.
        /// </summary>
        private static CompletedRecordRetirementFiles.Candidate
            NextOwnerRetirement(Player player)
        {
            player.m_customData.TryGetValue(
                "mellarel.beyond.island-completed.v1",
                out string rawCompletion);
            // A new scan starts only when none is active and the completion record differs from
            // the one seen at the last scan start. An unchanged record leaves already-visited
            // folders alone, and a remembered null record blocks scans until a record appears.
            if (_ownerCompleted == null && rawCompletion != _ownerScanRaw)
            {
                _ownerScanRaw = rawCompletion;
                string root = Path.Combine(
                    BeyondDataPaths.Character(player.GetPlayerID()),
                    "pov6-island");
                if (rawCompletion != null && Directory.Exists(root))
                {
                    _ownerCompleted = Directory.EnumerateDirectories(root)
                        .GetEnumerator();
                }
            }
            if (_ownerCompleted == null)
            {
                return null;
            }
            // At the end of the enumeration it is disposed and cleared, and the next scan waits
            // for a different completion record.
            if (!_ownerCompleted.MoveNext())
            {
                _ownerCompleted.Dispose();
                _ownerCompleted = null;
                return null;
            }
            string folderName = Path.GetFileName(_ownerCompleted.Current);
            // If the completion record is gone, this folder is skipped, but the scan keeps
            // advancing on later calls.
            if (!Guid.TryParseExact(folderName, "N", out _)
                || rawCompletion == null)
            {
                return null;
            }
            Packet packet = CompletedOwner(
                player,
                folderName,
                out string[] paths);
            // A folder is offered only when its records validate, no receipt for it remains in
            // custom data, and the completion state covers its packet with the true flag.
            if (packet == null
                || player.m_customData.ContainsKey(ReceiptPrefix + folderName)
                || !IslandCompletionState.Read(
                        rawCompletion,
                        player.GetPlayerID())
                    .Covers(packet, Hash(Json(packet)), true))
            {
                return null;
            }
            // The packet becomes the fence that AuthorizeIslandRetirement re-checks. The file list
            // and folder are the exact paths later matched by ExactPaths.
            return new CompletedRecordRetirementFiles.Candidate(
                "island-owner",
                folderName,
                JObject.FromObject(packet),
                paths,
                new[] { _ownerCompleted.Current });
        }

        /// <summary>
        /// Returns at most one host candidate per call from the world's transactions folder.
        /// </summary>
        private static CompletedRecordRetirementFiles.Candidate
            NextHostRetirement()
        {
            // Scan key built from the world directory, the acknowledgement version and each
            // actor's data revision. A new pass starts only when this key changes and no pass is
            // active, for example after Register or DismissalCheckpointed increments _ackVersion.
            string version = WorldDirectory + ":" + _ackVersion.ToString()
                + ":" + string.Join(
                    ";",
                    CompletionActors.Values.Select(
                        actor => actor.DataRevision));
            string root = Path.Combine(WorldDirectory, "transactions");
            if (_hostCompleted == null && version != _hostScanVersion)
            {
                _hostScanVersion = version;
                if (Directory.Exists(root))
                {
                    _hostCompleted = Directory.EnumerateDirectories(root)
                        .GetEnumerator();
                }
            }
            if (_hostCompleted == null)
            {
                return null;
            }
            if (!_hostCompleted.MoveNext())
            {
                _hostCompleted.Dispose();
                _hostCompleted = null;
                return null;
            }
            string folder = _hostCompleted.Current;
            string folderName = Path.GetFileName(folder);
            if (!Guid.TryParseExact(folderName, "N", out _))
            {
                return null;
            }
            string[] files = new[]
            {
                "started.json", "frozen.json", "owner-result.json",
                "done.json"
            }.Select(name => Path.Combine(folder, name)).ToArray();
            // A host transaction needs started, frozen, owner-result and done records, none of
            // them with sidecars.
            if (files.Any(path => !File.Exists(path)
                || !CompletedRecordRetirementFiles.NoSidecars(path)))
            {
                return null;
            }
            Packet packet = CompletionRead<Packet>(files[1]);
            if (!Valid(packet) || packet.id != folderName)
            {
                return null;
            }
            // The live actor and the owner acknowledgement must show the transaction is over
            // before anything is written.
            if (!HostRetirementFence(packet))
            {
                return null;
            }
            Packet started = CompletionRead<Packet>(files[0]);
            string hash = Hash(Json(packet));
            // started.json must describe the same transaction as frozen.json in each listed field;
            // fields not listed, such as price, are not compared. owner-result.json and done.json
            // must both equal the proof object.
            if (started.id != packet.id
                || started.character != packet.character
                || started.world != packet.world
                || started.actorUser != packet.actorUser
                || started.actorId != packet.actorId
                || started.epoch != packet.epoch
                || started.service != packet.service
                || started.sequence != packet.sequence
                || files.Skip(2).Any(path => !JToken.DeepEquals(
                    CompletionRead<JObject>(path),
                    new JObject
                    {
                        ["schema"] = 1,
                        ["packet"] = hash,
                        ["character"] = packet.character
                    })))
            {
                return null;
            }
            // settled.json is allowed but not required, so a folder already settled on an earlier
            // pass is still accepted. Any other entry blocks the candidate.
            string settled = Path.Combine(folder, "settled.json");
            files = files.Concat(new[] { settled }).ToArray();
            if (Directory.EnumerateFileSystemEntries(folder)
                .Any(path => !files.Contains(
                    path,
                    StringComparer.Ordinal)))
            {
                return null;
            }
            // Writes the settled marker before offering the candidate. Its content equals the
            // proof object checked above.
            WriteExactOnce(
                settled,
                new
                {
                    schema = 1,
                    packet = hash,
                    character = packet.character
                });
            return new CompletedRecordRetirementFiles.Candidate(
                "island-host",
                folderName,
                JObject.FromObject(packet),
                files,
                new[] { folder });
        }
        /// <summary>
        /// True only when the host transaction trails the live actor and its owner has acknowledged
        /// it.
        /// </summary>
        private static bool HostRetirementFence(Packet packet)
        {
            // The packet must belong to this world, and its service actor must be loaded and still
            // be the same ZDO.
            if (packet.world != ZNet.instance.GetWorldUID()
                || !CompletionActors.TryGetValue(
                    packet.service,
                    out ZDO actorZdo)
                || !SameActor(
                    actorZdo,
                    packet.actorUser,
                    packet.actorId))
            {
                return false;
            }
            ActorState current = State(actorZdo);
            // The actor must use state schema 2 and have moved strictly past the packet: packet 5
            // fails against actor sequence 5 and passes against 6.
            if (current.schema != 2 || current.sequence <= packet.sequence)
            {
                return false;
            }
            // A transaction the actor still holds as pending or as its last completed one is not
            // retired.
            if (current.pending?.id == packet.id
                || current.lastDone?.id == packet.id)
            {
                return false;
            }
            // Acknowledgements are keyed by actor and character. Packet sequence 5 passes with an
            // acknowledgement of 5 or more and fails with 4 or with no entry.
            string key = IslandCompletionState.Actor(packet) + ":" +
                packet.character.ToString();
            return OwnerAcknowledgements.TryGetValue(
                key,
                out long acknowledged)
                && acknowledged >= packet.sequence;
        }

        /// <summary>
        /// Re-checks a candidate at retirement time from its own fence packet and file list,
        /// independent of the scan that produced it. Refuses while a request is in flight or
        /// awaiting a reply.
        /// </summary>
        internal static bool AuthorizeIslandRetirement(
            Player player,
            CompletedRecordRetirementFiles.Candidate candidate,
            bool host = false)
        {
            Packet packet = candidate.Fence.ToObject<Packet>();
            if (packet == null
                || !Valid(packet)
                || packet.id != candidate.Id
                || InFlight
                || AwaitingReply)
            {
                return false;
            }
            string directory;
            if (host)
            {
                // Host candidates are authorized only on the server and only while the fence still
                // holds.
                if (candidate.Kind != "island-host"
                    || !ZNet.instance.IsServer()
                    || !HostRetirementFence(packet))
                {
                    return false;
                }
                directory = HostDirectory(packet);
            }
            else
            {
                // Owner candidates must belong to this player, have no receipt left and be covered
                // by the completion record, the same rules NextOwnerRetirement applied.
                if (candidate.Kind != "island-owner"
                    || packet.character != player.GetPlayerID()
                    || player.m_customData.ContainsKey(
                        ReceiptPrefix + packet.id))
                {
                    return false;
                }
                player.m_customData.TryGetValue(
                    "mellarel.beyond.island-completed.v1",
                    out string rawCompletion);
                if (!IslandCompletionState.Read(
                        rawCompletion,
                        player.GetPlayerID())
                    .Covers(packet, Hash(Json(packet)), true))
                {
                    return false;
                }
                directory = OwnerDirectory(player, packet);
            }
            // Host and owner folders differ only in the third record, owner-result.json versus
            // mutating.json; both include settled.json.
            string[] names = host
                ? new[]
                {
                    "started.json",
                    "frozen.json",
                    "owner-result.json",
                    "done.json",
                    "settled.json"
                }
                : new[]
                {
                    "started.json",
                    "frozen.json",
                    "mutating.json",
                    "done.json",
                    "settled.json"
                };
            string[] files = names.Select(name => Path.Combine(
                directory,
                name)).ToArray();
            // The candidate must list exactly these files and this directory. A directory that no
            // longer exists passes, so the check still holds once its contents are gone; an
            // existing one may contain only the listed files.
            return CompletedRecordRetirementFiles.NoSidecars(directory)
                && files.All(CompletedRecordRetirementFiles.NoSidecars)
                && CompletedRecordRetirementFiles.ExactPaths(
                    candidate,
                    files,
                    new[] { directory })
                && (!Directory.Exists(directory)
                    || !Directory.EnumerateFileSystemEntries(directory)
                        .Any(path => !files.Contains(
                            path,
                            StringComparer.Ordinal)));
        }
        internal static bool InFlight { get; private set; }
        /// <summary>
        /// True only while a request is marked busy and the 15-second deadline set in SendNow has
        /// not passed. A request that gets no reply stops blocking after the deadline even though
        /// _busy remains set.
        /// </summary>
        internal static bool AwaitingReply => _busy && Time.unscaledTime < _requestUntil;
        /// <summary>
        /// Resets client request state and the owner and anvil scans after a dismissal checkpoint;
        /// calls for any other player return at once. Incrementing _ackVersion changes the host
        /// scan key, so the next host pass starts over.
        /// </summary>
        internal static void DismissalCheckpointed(Player player)
        {
            if (player != Player.m_localPlayer)
            {
                return;
            }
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
        /// Registers the ask and reply handlers once per ZRoutedRpc instance. A different instance
        /// leads to re-registration and a reset of request state, and services are validated before
        /// any handler is registered.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || ReferenceEquals(_registered, ZRoutedRpc.instance))
            {
                return;
            }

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
        /// True when the local player is alive, not teleporting or in a cutscene, inside the shared
        /// trader hub, within 8 units of the actor, and approved by the LocalAllowed hook. A null
        /// hook counts as not allowed.
        /// </summary>
        private static bool Local(ZDO actor)
        {
            Player player = Player.m_localPlayer;
            return player != null && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene()
                && SharedTraderHubSpace.Contains(player.transform.position)
                && Vector3.Distance(player.transform.position, actor.GetPosition()) < 8f
                && (LocalAllowed?.Invoke(actor) ?? false);
        }
        /// <summary>
        /// Recovery is refused while another request is in flight or awaiting a reply.
        /// </summary>
        internal static bool LocalRecoveryAllowed(ZDO actor) =>
            Local(actor) && !InFlight && !AwaitingReply;

        internal static void RequestRecovery(ZDO actor) => Send(actor, "recover", 0, "");
        internal static bool Open(ZDO actor)
        {
            Register();
            if (!Local(actor))
            {
                return false;
            }
            string service = actor.GetString("mellarel.beyond.pov6.island.service");
            // The actor's service must match, must not be retired, and must be one of the first
            // four entries in Services; later entries cannot be opened here.
            if (!Pov6IslandServices.Matches(actor, service)
                || Pov6IslandServices.Retired(actor)
                || Array.IndexOf(Pov6IslandServices.Services, service) < 0
                    || Array.IndexOf(Pov6IslandServices.Services, service) >= 4)
            {
                return false;
            }
            // hallvard goes through the marketplace UI. The other services open the hall map shop
            // window and immediately ask the server to resume any pending trade.
            if (service == "hallvard")
            {
                return BeyondPlugin.Instance?.Runtime?.Client?.OpenMarketplace(actor) == true;
            }
            HallMapShopWindow.Open(new IslandShop(actor));
            Send(actor, "resume", 0, "");
            return true;
        }

        internal static void ResumeMarketplaceLegacyTrade(ZDO actor)
        {
            Register();
            if (Pov6IslandServices.Matches(actor, "hallvard") && Local(actor))
            {
                Send(actor, "resume", 0, "");
            }
        }
        /// <summary>
        /// Sends at once when this client has local authority; otherwise the send waits for
        /// ServerCharacterOperations to report durability. Buys are dropped while the marketplace
        /// ledger is mutating.
        /// </summary>
        private static void Send(ZDO actor, string op, int slot, string id)
        {
            if (MarketplaceLedger.Mutating && op == "buy")
            {
                return;
            }
            if (ServerCharacterOperations.LocalAuthority(Player.m_localPlayer))
            {
                SendNow(actor, op, slot, id);
                return;
            }
            // Captured so the deferred send is abandoned if the local player, character id,
            // profile object or world changed before it runs.
            Player owner = Player.m_localPlayer;
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            long world = ZNet.instance?.GetWorldUID() ?? 0L;
            long character = owner?.GetPlayerID() ?? 0L;
            ServerCharacterOperations.AfterDurable(
                () =>
                {
                    if (owner == null
                        || owner != Player.m_localPlayer
                        || owner.GetPlayerID() != character
                        || !ReferenceEquals(
                            profile,
                            Game.instance?.GetPlayerProfile())
                        || ZNet.instance == null
                        || ZNet.instance.GetWorldUID() != world)
                    {
                        return;
                    }
                    SendNow(actor, op, slot, id);
                });
        }

        private static void SendNow(ZDO actor, string op, int slot, string id)
        {
            // The buy check is repeated because a deferred send can run after the ledger has
            // started mutating.
            if (MarketplaceLedger.Mutating && op == "buy")
            {
                return;
            }
            Register();
            // Reads as: no local player, or an op other than result or settled while the player is
            // not local to the actor. result and settled can therefore be sent from any position.
            if (Player.m_localPlayer == null || op != "result" && op != "settled"
                && !Local(actor))
            {
                return;
            }
            Request request = new Request
            {
                op = op,
                id = id,
                slot = slot,
                epoch = actor.GetInt("mellarel.beyond.pov6.island.epoch"),
                actorUser = actor.m_uid.UserID,
                actorId = actor.m_uid.ID,
                character = Player.m_localPlayer.GetPlayerID(),
                dismissedBefore = CharacterSave.Get(
                    Player.m_localPlayer).dismissedBefore
            };
            // result and settled carry the stored receipt as proof when one exists.
            if ((op == "result" || op == "settled")
                && Player.m_localPlayer.m_customData.TryGetValue(
                    ReceiptPrefix + id,
                    out string proof))
            {
                request.proof = proof;
            }
            // With no admission recorded for the service, TryGetValue sets challenge to null.
            _ = Admissions.TryGetValue(actor.GetString(
                "mellarel.beyond.pov6.island.service"), out request.challenge);
            request.acknowledged = AcknowledgedSequence(Player.m_localPlayer, actor);
            // Only these three ops wait for a reply and open the 15-second window that
            // AwaitingReply reads.
            if (op == "buy" || op == "resume" || op == "recover")
            {
                _clientWaiting = request;
                _clientWorld = ZNet.instance.GetWorldUID();
                _busy = true;
                _requestUntil = Time.unscaledTime + 15f;
            }
            ZPackage package = new ZPackage();
            package.Write(Json(request));
            // The host handles its own request by calling OnAsk directly with a new package built
            // from the bytes, so the handler reads from the start. With no server peer, nothing is
            // sent and the busy window simply expires.
            if (ZNet.instance.IsServer())
            {
                OnAsk(ZNet.GetUID(), new ZPackage(package.GetArray()));
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetServerPeer();
                if (peer != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, AskRpc, package);
                }
            }
        }

        /// <summary>
        /// Resolves an RPC sender to a character id: this process's own uid maps to the local
        /// player, any other sender to the player id on its peer's character ZDO. Returns 0 for a
        /// missing or unready peer or an unknown character.
        /// </summary>
        private static long Character(long sender)
        {
            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer?.GetPlayerID() ?? 0L;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady())
            {
                return 0L;
            }
            ZDO owner = ZDOMan.instance.GetZDO(peer.m_characterID);
            return owner?.GetLong(ZDOVars.s_playerID) ?? 0L;
        }

        /// <summary>
        /// Sends one response to a peer. Without state, challenge is empty and sequence is 0, and a
        /// reply addressed to this process goes straight to OnReply.
        /// </summary>
        private static void Reply(
            long peer,
            string kind,
            Packet packet = null,
            string message = "",
            ActorState state = null)
        {
            ZPackage package = new ZPackage();
            package.Write(Json(new Response
            {
                kind = kind,
                packet = packet,
                message = message,
                challenge = state?.challenge ?? "",
                sequence = state?.sequence ?? 0L
            }));
            if (peer == ZNet.GetUID())
            {
                OnReply(peer, new ZPackage(package.GetArray()));
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, package);
            }
        }

        /// <summary>
        /// Deserializes a bounded network message. Empty strings and strings longer than
        /// MaximumJson are rejected before parsing. Type names and $ metadata are ignored, nesting
        /// deeper than 24 levels fails, and a JSON null result throws as empty.
        /// </summary>
        private static T Parse<T>(string raw) where T : class
        {
            if (raw.Length == 0 || raw.Length > MaximumJson)
            {
                throw new InvalidDataException(
                    "Island network message exceeds its bound.");
            }
            return JsonConvert.DeserializeObject<T>(
                    raw,
                    new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.None,
                        MetadataPropertyHandling =
                            MetadataPropertyHandling.Ignore,
                        MaxDepth = 24
                    })
                 ?? throw new InvalidDataException(
                    "Island network message is empty.");
        }
    }
}
