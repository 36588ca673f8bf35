/*
 * Runs host-side identity and placement work for island trader actors stored as ZDOs. It reads
 * per-slot sale marks and re-keys found actors under fresh native ids, rolling back on failure. It
 * seats the "hallvard" actor through a started/done journal in the world directory, and prepares a
 * rebind of that actor to a random new identity once its original is proven on disk. Identity
 * lives both in the ZDO uid and in four replicated tags written by TagIdentity and read back by
 * SameActor and CanonicalAddress. Created-identity records pair an intent file with a preserved
 * original whose size and hash are checked before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Beyond.Plugin;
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
        /// Returns one flag per slot. For "keeper", every slot shares the single enc.state int, so
        /// count 3 with state 2 gives [true,true,true]. For other services, slot i is sold when the
        /// i-th comma field is non-empty: "x,,y" with count 4 gives [true,false,true,false]. Slots
        /// past the split length are unsold, and an empty string splits into one empty field, so
        /// every slot is unsold.
        /// </summary>
        private static bool[] Sold(ZDO actor, string service, int count)
        {
            if (service == "keeper")
                return Enumerable.Repeat(actor.GetInt("pt.enc.state", 0) != 0, count).ToArray();
            // "sigrid" has its own key; every other non-keeper service shares the finds key.
            string key = service == "sigrid" ? "pt.sig.sold" : "pt.finds.sold";
            string[] marks = actor.GetString(key, "").Split(',');
            bool[] sold = new bool[count];
            for (int index = 0; index < count; index++) sold[index] = index < marks.Length && marks[index].Length != 0;
            return sold;
        }

        /// <summary>
        /// True only when the ZDO is valid and persistent and is the very instance ZDOMan currently
        /// maps to its uid, so a separate object with an equal uid fails the reference check.
        /// </summary>
        private static bool LiveBindingRecord(ZDO actor) =>
            actor.IsValid() && actor.Persistent && ZDOMan.instance != null
            && ZDOMan.instance.GetZDO(actor.m_uid) == actor;

        /// <summary>
        /// Feeds the rule the world uid, the native uid pair, the expected pair and the four
        /// replicated identity tags, each defaulting to 0 when unset.
        /// </summary>
        private static bool CurrentIndependentIdentity(ZDO actor, long user, uint id) =>
            Pov6IslandIdentityRules.IndependentCurrent(
                ZNet.instance.GetWorldUID(), actor.m_uid.UserID, actor.m_uid.ID, user, id,
                actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0),
                actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0L),
                actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L),
                actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L));

        /// <summary>
        /// Host-only step that re-keys each found actor under an unused native id, tags it with the
        /// logical user/id from original, and then re-proves and optionally tags the anchor.
        /// IslandBindingContinuation.Apply gets the service names, the failure map, a per-service
        /// callback, a final anchor callback and a warning logger. The returned dictionary is the
        /// same failures instance passed in, which Apply may fill.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ContinueExistingFirstBinding(
            ZDO anchor, JObject original, bool anchorIntent, Dictionary<string, ActorState> states,
            Dictionary<string, ZDO> found, Dictionary<string, string> failures,
            bool completeIslandCensus, bool completeWideCensus)
        {
            // Every precondition is checked before any map or tag is touched, so a rejected call
            // leaves actors and anchor as they were.
            if (ZNet.instance?.IsServer() != true || !completeIslandCensus ||
                !LiveBindingRecord(anchor))
                throw new InvalidDataException(
                    "Incomplete island binding needs the exact live host anchor and complete census; originals retained.");
            // These explicit JToken casts throw when user or id is missing rather than defaulting
            // to zero.
            long user = (long)original["user"];
            uint id = (uint)original["id"];
            IslandBindingContinuation.Apply(
                states.Keys, failures, service => {
                    // A service with no found ZDO is skipped; an empty string is also what the
                    // callback returns on success.
                    if (!found.ContainsKey(service)) return "";
                    ZDO existing = found[service];
                    // A candidate ZDO counts as taken when another service's found entry is that
                    // same instance, when it already carries the target logical tags, or when its
                    // native uid equals the target pair.
                    long replacement = UnusedActorIdentity(
                        completeWideCensus, user, id,
                        other => found.Any(pair => pair.Key != service && ReferenceEquals(pair.Value, other)) ||
                            other.GetLong("mellarel.beyond.pov6.island.identity.user", 0L) == user &&
                            other.GetLong("mellarel.beyond.pov6.island.identity.id", 0L) == id ||
                            other.m_uid.UserID == user && other.m_uid.ID == id);
                    // The old uid key is removed before the replacement key is added, so the ZDO
                    // is indexed under exactly one key at a time.
                    ZDOMan.instance.m_objectsByID.Remove(existing.m_uid);
                    TagIdentity(existing, user, id);
                    // The replacement id always uses ID 0; the check below and the rollback remove
                    // use the same pair, so they must stay in step.
                    ZDOMan.instance.m_objectsByID.Add(new ZDOID(replacement, 0U), existing);
                    try {
                        existing.SyncServerData();
                        VerifyIndependentZdoMaps(
                            "Fresh independent identity", existing, replacement, 0U);
                    } catch (Exception exception) {
                        ZDOMan.instance.m_objectsByID.Remove(new ZDOID(replacement, 0U));
                        TagIdentity(existing, states[service].actorUser, states[service].actorId);
                        ZDOMan.instance.m_objectsByID.Add(existing.m_uid, existing);
                        existing.SyncServerData();
                        throw new InvalidOperationException(
                            "Island identity update failed; native ZDOs, stock and proof were kept.",
                            exception);
                    }
                    return "";
                }, () => {
                    // The anchor must be valid, persistent, the exact instance mapped to its uid,
                    // and still agree with original through AnchorMetadata; otherwise the whole
                    // continuation throws.
                    IDictionary<ZDOID, ZDO> objects = ZDOMan.instance.m_objectsByID;
                    if (!anchor.IsValid() || !anchor.Persistent ||
                        objects == null || !objects.TryGetValue(anchor.m_uid, out ZDO latest) ||
                        latest != anchor
                        || !AnchorMetadata(anchor, original))
                        throw new InvalidDataException(
                            "Current host failed the exact island anchor proof; actors and proof were kept.");
                    // Identity tags are written only when a creation intent was found for the
                    // anchor; otherwise the anchor is left as proven.
                    if (anchorIntent) {
                        TagIdentity(anchor, user, id);
                        anchor.SyncServerData();
                    }
                }, message => ZLog.LogWarning(message));
            return failures;
        }

        /// <summary>
        /// Flattens a pose into seven numeric fields; ReadHallvardSourcePose reads the same shape
        /// back.
        /// </summary>
        private static JObject HallvardPose(Vector3 at, Quaternion rotation) =>
            new JObject { ["x"]=at.x, ["y"]=at.y, ["z"]=at.z,
                ["qx"]=rotation.x, ["qy"]=rotation.y, ["qz"]=rotation.z, ["qw"]=rotation.w };

        /// <summary>
        /// Returns false with a blocker reason when seating cannot start now, and true after the
        /// move. started.json records world, original identity, source pose, target and native
        /// fingerprint before the move, and done.json is written once after it. A rerun with a
        /// matching started.json resumes toward the recorded target instead of the requested one.
        /// </summary>
        internal static bool SeatHallvard(ZDO actor, Vector3 at, Quaternion rotation, out string blocker)
        {
            // Clients return with this message; on the host it is overwritten by the recovery
            // check below.
            blocker = "only the authoritative host can seat the market trader";
            if (ZNet.instance?.IsServer() != true) return false;
            ActorState state = State(actor);
            if (state.service != "hallvard")
                throw new InvalidDataException("Table seating requires the exact Hallvard record.");
            // The journal is keyed to the pair from OriginalCreatedState, so retained records are
            // compared with that pair rather than the current one.
            ActorState original = OriginalCreatedState(state);
            // Offset from the hub centre and the squared rotation norm feed the bounds check; a
            // unit quaternion gives 1.
            Vector3 island = actor.GetPosition() - SharedTraderHubSpace.Center;
            Quaternion sourceRotation = actor.GetRotation();
            float sourceNorm = sourceRotation.x * sourceRotation.x +
                sourceRotation.y * sourceRotation.y +
                sourceRotation.z * sourceRotation.z +
                sourceRotation.w * sourceRotation.w;
            // When a connected peer owns the ZDO, that peer must be ready and no player may be
            // near the source, or seating is blocked.
            ZNetPeer reconciliationRecipient = actor.IsOwner()
                ? null : ZNet.instance.GetPeer(actor.GetOwner());
            bool ownerReconciling = reconciliationRecipient != null;
            // An empty string means seating may proceed; any other value is the reason returned to
            // the caller.
            blocker = HallvardPoseRecovery.Blocker(
                true, island.x, island.y, island.z, sourceNorm,
                state.pending != null, InFlight, AwaitingReply,
                actor.GetInt(ZDOVars.s_inUse, 0) != 0,
                actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) > ZNet.instance.GetTime().Ticks,
                ownerReconciling,
                reconciliationRecipient != null &&
                    (!reconciliationRecipient.IsReady() ||
                     PlayerNearHallvardSource(actor.GetPosition())));
            if (blocker.Length != 0) return false;
            // The requested pose is round-tripped through ReadLayoutPose so the stored target and
            // later comparisons use its parsed form.
            ReadLayoutPose(HallvardPose(at, rotation), out at, out rotation);
            string directory = Path.Combine(WorldDirectory, "hallvard-seat-v1");
            string startedPath = Path.Combine(directory, "started.json");
            string donePath = Path.Combine(directory, "done.json");
            RequirePrimaryForFamily(startedPath);
            RequirePrimaryForFamily(donePath);
            // Despite its name, this holds the requested target pose; it is stored under "target"
            // and compared with a retained target.
            JObject before = HallvardPose(at, rotation);
            JObject result;
            bool done = File.Exists(donePath);
            // A retained start record must match world, original identity and target exactly; the
            // move then uses the retained target.
            if (File.Exists(startedPath)) {
                result = Read<JObject>(startedPath);
                if ((int?)result["schema"] != 1 ||
                    (long?)result["world"] != state.world ||
                    (long?)result["user"] != original.actorUser ||
                    (uint?)result["id"] != original.actorId ||
                    !SameLayoutPose(result["target"], before))
                    throw new InvalidDataException(
                        "Hallvard's seating differs from its retained original; actor and stock were kept.");
                ReadHallvardSourcePose(result["before"], out Vector3 resumeSource, out Quaternion resumeSourceRotation);
                ReadLayoutPose(result["target"], out at, out rotation);
                // With both files present, the completion record must match and the live pose must
                // be in bounds; the pose is then set again and done.json is not rewritten.
                if (done) {
                    if (!IslandLayoutCompletion.Matches(result, Read<JObject>(donePath)))
                        throw new InvalidDataException(
                            "Hallvard's seating result differs from its retained original; no move was made.");
                    RequireBoundedHallvardSourcePose(actor);
                } else {
                    // An unfinished move may resume only from the recorded source or target, and
                    // only if the native fingerprint still equals the recorded one.
                    RequireResumableHallvardPose(
                        actor, result["before"], result["target"]);
                    if ((string)result["native"] != state.native)
                        throw new InvalidDataException(
                            "Hallvard's stock changed during unfinished seating; originals were kept.");
                }
            } else {
                // With no start record, a done file or an existing seated flag means the start
                // record was lost, so nothing is moved.
                if (done || Pov6IslandServices.HallvardSeated(actor))
                    throw new InvalidDataException(
                        "Hallvard's seating original is missing; result and native actor retained.");
                RequireBoundedHallvardSourcePose(actor);
                result = new JObject { ["schema"]=1, ["world"]=state.world,
                    ["user"]=original.actorUser, ["id"]=original.actorId,
                    ["before"]=HallvardPose(actor.GetPosition(), actor.GetRotation()),
                    ["target"]=before, ["native"]=state.native };
                // The start record is persisted before the move so an interruption can resume from
                // it.
                Write(startedPath, result, true);
            }
            // Ownership is taken for this session before the pose is written.
            if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
            actor.SetPosition(at);
            actor.SetRotation(rotation);
            // A fingerprint change after the move throws before done.json exists, leaving
            // started.json for a resume.
            if (Fingerprint(actor) != state.native)
                throw new InvalidDataException("Hallvard's stock changed during seating; evidence retained.");
            // The seated flag is set only after done.json exists.
            if (!done) WriteExactOnce(donePath, IslandLayoutCompletion.Result(result));
            actor.Set("mellarel.beyond.pov6.island.hallvardSeated", 1);
            return true;
        }

        /// <summary>
        /// Checks every local player, then every ready peer, against the source position; the
        /// distance rule itself lives in HallvardPoseRecovery.PlayerNearSource.
        /// </summary>
        private static bool PlayerNearHallvardSource(Vector3 source)
        {
            bool Near(Vector3 position)
            {
                Vector3 delta = position - source;
                return HallvardPoseRecovery.PlayerNearSource(delta.x, delta.y, delta.z);
            }
            foreach (var local in Player.GetAllPlayers())
                if (local != null && Near(local.transform.position)) return true;
            IReadOnlyList<ZNetPeer> peers = ZNet.instance.GetPeers();
            foreach (ZNetPeer peer in peers) {
                if (!peer.IsReady()) continue;
                ZDO remoteCharacter = ZDOMan.instance.GetZDO(peer.m_characterID);
                // If the peer's character ZDO is not found, the peer's reference position is used
                // instead.
                if (Near(remoteCharacter?.GetPosition() ?? peer.m_refPos)) return true;
            }
            return false;
        }

        /// <summary>
        /// Parses a seven-field pose, names the first missing field in the error, and rejects poses
        /// that SourceProblem reports. The rotation is normalized only after validation: an
        /// accepted (0,0,0,2) becomes (0,0,0,1).
        /// </summary>
        private static void ReadHallvardSourcePose(
            JToken data, out Vector3 position, out Quaternion rotation)
        {
            // A non-object token becomes null and is rejected below before Number ever reads it.
            JObject pose = data as JObject;
            float Number(string key)
            {
                float? value = (float?)pose[key];
                if (value == null)
                    throw new InvalidDataException($"Hallvard source pose is missing {key}.");
                return value.Value;
            }
            if (pose == null)
                throw new InvalidDataException("Hallvard seating has no retained source pose.");
            position = new Vector3(Number("x"), Number("y"), Number("z"));
            rotation = new Quaternion(Number("qx"), Number("qy"), Number("qz"), Number("qw"));
            Vector3 island = position - SharedTraderHubSpace.Center;
            float norm = rotation.x * rotation.x + rotation.y * rotation.y +
                rotation.z * rotation.z + rotation.w * rotation.w;
            string problem = HallvardPoseRecovery.SourceProblem(
                island.x, island.y, island.z, norm);
            if (problem.Length != 0)
                throw new InvalidDataException(
                    problem + "; native actor and seating evidence retained.");
            rotation = rotation.normalized;
        }

        /// <summary>
        /// Resumable means the position is within 0.01 of either the source or the target, and the
        /// rotation matches either one. The two may match different ends: target position with
        /// source rotation passes.
        /// </summary>
        private static void RequireResumableHallvardPose(
            ZDO actor, JToken before, JToken target)
        {
            ReadHallvardSourcePose(before, out Vector3 sourcePosition,
                out Quaternion sourceRotation);
            ReadLayoutPose(target, out Vector3 targetPosition,
                out Quaternion targetRotation);
            if ((Vector3.Distance(actor.GetPosition(), sourcePosition) > 0.01f &&
                 Vector3.Distance(actor.GetPosition(), targetPosition) > 0.01f) ||
                (!SameLayoutRotation(actor.GetRotation(), sourceRotation) &&
                 !SameLayoutRotation(actor.GetRotation(), targetRotation)))
                throw new InvalidDataException(
                    "Hallvard pose changed during unfinished seating; native stock and original evidence retained.");
        }

        /// <summary>
        /// Applies the same bounds rule as the stored source pose to the actor's live pose.
        /// </summary>
        private static void RequireBoundedHallvardSourcePose(ZDO actor)
        {
            Vector3 island = actor.GetPosition() - SharedTraderHubSpace.Center;
            Quaternion rotation = actor.GetRotation();
            float norm = rotation.x * rotation.x + rotation.y * rotation.y +
                rotation.z * rotation.z + rotation.w * rotation.w;
            string problem = HallvardPoseRecovery.SourceProblem(
                island.x, island.y, island.z, norm);
            if (problem.Length != 0)
                throw new InvalidDataException(
                    problem + "; native actor and evidence retained.");
        }

        /// <summary>
        /// Finds Hallvard's proven original either from the manifest's actor entry plus exactly one
        /// "hallvard.json" backup row, or from the additive created-identity intent. The file must
        /// exist, be at most 524288 bytes and hash to the expected value. It must also name this
        /// world, "hallvard" and the same non-zero user/id. Returns that identity and the expected
        /// hash.
        /// </summary>
        private static (long User, uint Id, string Original) HallvardRebindOriginal(
            JObject manifest)
        {
            JObject entry = manifest["actors"]?["hallvard"] as JObject;
            string original; JObject intent; string expected;
            if (entry != null) {
                original = Path.Combine(WorldDirectory, "identity-v1", "originals", "hallvard.json");
                intent = entry;
                JArray backups = manifest["backups"] as JArray;
                // Zero rows and duplicate rows are both rejected.
                JObject[] rows = backups?.OfType<JObject>().Where(row => (string)row["file"] == "hallvard.json").ToArray();
                if (rows == null || rows.Length != 1)
                    throw new InvalidDataException("Hallvard's canonical original proof is missing.");
                expected = (string)rows[0]["sha"] ?? "";
            } else {
                original = CreatedOriginalPath("hallvard");
                RequirePrimaryForFamily(CreatedIdentityPath("hallvard"));
                intent = Read<JObject>(CreatedIdentityPath("hallvard"));
                if ((int?)intent["schema"] != 1 ||
                    (long?)intent["world"] != ZNet.instance.GetWorldUID() ||
                    (string)intent["service"] != "hallvard")
                    throw new InvalidDataException("Hallvard's additive creation proof is unsupported.");
                entry = intent;
                expected = (string)intent["original"] ?? "";
            }
            RequirePrimaryForFamily(original);
            if (!File.Exists(original) || new FileInfo(original).Length > 524288L ||
                Hash(File.ReadAllText(original)) != expected)
                throw new InvalidDataException("Hallvard's immutable original is missing or changed.");
            ActorState state = Read<ActorState>(original);
            // Missing user or id default to zero and are rejected just below.
            long user = ((long?)entry["user"]).GetValueOrDefault();
            uint id = ((uint?)entry["id"]).GetValueOrDefault();
            if (user == 0L || id == 0U ||
                state.world != ZNet.instance.GetWorldUID() ||
                state.service != "hallvard" ||
                state.actorUser != user || state.actorId != id)
                throw new InvalidDataException("Hallvard's original canonical identity differs.");
            return (user, id, expected);
        }

        /// <summary>
        /// The intent must bind this world, the selected epoch, the proven original identity and
        /// hash, and the current manifest hash, and its before-state must be Hallvard's.
        /// </summary>
        private static void RequireHallvardRebindContext(JObject intent, JObject manifest)
        {
            (long user, uint id, string original) = HallvardRebindOriginal(manifest);
            string manifestHash = Hash(File.ReadAllText(Path.Combine(WorldDirectory, "identity-v1", "manifest.json")));
            if (!RagnRebindEvidence.Context(intent, ZNet.instance.GetWorldUID(), SelectedEpoch,
                    user, id, original, manifestHash) ||
                (string)intent["beforeState"]?["service"] != "hallvard")
                throw new InvalidDataException(
                    "Hallvard's current identity authority differs from its retained original.");
        }

        /// <summary>
        /// Validates storage paths, requires a quiescent actor and a proven original, then picks
        /// one route. A "creating" record is republished and applied. An "active" record whose
        /// initial state and tags still match is re-applied. Otherwise a fresh random identity is
        /// drawn, published and applied, and the rebound state is returned.
        /// </summary>
        private static ActorState PrepareHallvardRebind(
            ZDO actor, ActorState state, JObject manifest,
            IEnumerable<ActorState> states, IEnumerable<ZDO> actors, bool complete)
        {
            string rebind = RebindPath("hallvard");
            // Checks six paths: the rebind and actor files, each bare and with .tmp and .bak.
            foreach (string target in new[] { rebind, ActorPath("hallvard") })
                foreach (string suffix in new[] { "", ".tmp", ".bak" }) {
                    RecoveryFilePaths.Validate(target + suffix);
                    StoragePathGuard.RejectLinks(target + suffix);
                }
            bool quiescent = complete && !InFlight && !AwaitingReply &&
                actor.GetInt(ZDOVars.s_inUse, 0) == 0 &&
                actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) <= ZNet.instance.GetTime().Ticks &&
                (actor.IsOwner() || ZNet.instance.GetPeer(actor.GetOwner()) == null) &&
                ActorContentsProblem(actor, state, "hallvard").Length == 0 &&
                RagnRebindEvidence.Settled(StateJson(state), ZNet.instance.GetWorldUID(),
                    SelectedEpoch, "hallvard");
            if (!quiescent)
                throw new InvalidDataException(
                    "Hallvard's complete census, idle ownership and exact settled stock are required for automatic recovery.");
            (long original, uint originalId, string originalHash) = HallvardRebindOriginal(manifest);
            RequireHallvardLatestCompletion(state);
            JObject active = CurrentRagnRebind(false, "hallvard");
            JObject creating = CurrentRagnRebind(true, "hallvard");
            // An interrupted creation takes priority over an active record.
            if (creating != null) {
                RequireHallvardRebindContext(creating, manifest);
                if (!RagnRebindEvidence.InitialState(creating, StateJson(state)) ||
                    !RagnRebindEvidence.ResumeTags(creating, IdentityTags(actor)))
                    throw new InvalidDataException(
                        "Hallvard's interrupted identity transition differs; originals retained.");
                RequireHallvardLatestCompletion(
                    creating["beforeState"].ToObject<ActorState>());
                PublishRebind(creating, (string)creating["previousHash"], "hallvard");
                return ApplyRebindState(creating, state);
            }
            // An active record that no longer matches state or tags falls through to creating a
            // new one.
            if (active != null) {
                RequireHallvardRebindContext(active, manifest);
                if (RagnRebindEvidence.InitialState(active, StateJson(state)) &&
                    RagnRebindEvidence.ResumeTags(active, IdentityTags(actor)))
                    return ApplyRebindState(active, state);
            }
            RagnRebindEvidence.Tags tags = IdentityTags(actor);
            // Accepted tags have schema 0 or 1, world 0 or this state's world, and an id within
            // the uint range.
            if ((tags.Schema != 0 && tags.Schema != 1) ||
                (tags.World != 0L && tags.World != state.world) ||
                tags.Id < 0L || tags.Id > uint.MaxValue)
                throw new InvalidDataException("Hallvard's identity belongs to an unsupported world or schema.");
            // Hallvard's tag pair must not belong to another service's state, to another actor's
            // non-zero tags, to the manifest anchor, or to another manifest actor.
            if (states.Any(other => other.service != "hallvard" &&
                        other.actorUser == tags.User && (long)other.actorId == tags.Id) ||
                actors.Any(other => other != actor &&
                        other.GetLong("mellarel.beyond.pov6.island.identity.user", 0L) == tags.User &&
                        other.GetLong("mellarel.beyond.pov6.island.identity.id", 0L) == tags.Id &&
                        tags.User != 0L && tags.Id != 0L) ||
                manifest["anchor"]?["user"]?.Value<long>() == tags.User &&
                manifest["anchor"]?["id"]?.Value<long>() == tags.Id ||
                ((JObject)manifest["actors"]).Properties().Any(row => row.Name != "hallvard" &&
                        row.Value["user"]?.Value<long>() == tags.User &&
                        row.Value["id"]?.Value<long>() == tags.Id))
                throw new InvalidDataException("Hallvard's native identity conflicts with another canonical service.");
            // The user comes from the first 8 GUID bytes and the id from the next 4. Both are
            // redrawn until non-zero and until the user differs from the tag, original and native
            // users and from every user in states, actor tags, anchor and manifest.
            byte[] bytes = Guid.NewGuid().ToByteArray();
            long newUser = BitConverter.ToInt64(bytes, 0);
            uint newId = BitConverter.ToUInt32(bytes, 8);
            while (newUser == 0L || newId == 0U || newUser == tags.User || newUser == original ||
                    newUser == actor.m_uid.UserID || states.Any(other => other.actorUser == newUser) ||
                    actors.Any(other => other.GetLong("mellarel.beyond.pov6.island.identity.user", 0L) == newUser) ||
                    manifest["anchor"]?["user"]?.Value<long>() == newUser ||
                    ((JObject)manifest["actors"]).Properties().Any(row => row.Value["user"]?.Value<long>() == newUser)) {
                bytes = Guid.NewGuid().ToByteArray();
                newUser = BitConverter.ToInt64(bytes, 0);
                newId = BitConverter.ToUInt32(bytes, 8);
            }
            string generation;
            // A 32-hex-digit generation is redrawn while it equals the current challenge.
            while ((generation = Guid.NewGuid().ToString("N")) == state.challenge) {
            }
            // The new record chains to the manifest hash, and to the previous rebind file's hash
            // only when an active record existed.
            string previous = Hash(File.ReadAllText(Path.Combine(WorldDirectory, "identity-v1", "manifest.json")));
            JObject created = RagnRebindEvidence.Create(state.world, state.epoch, original, originalId,
                "generation", newUser, newId, generation, tags, actor.m_uid.UserID,
                actor.m_uid.ID, StateJson(state), originalHash, previous,
                active == null ? "" : Hash(File.ReadAllText(rebind)));
            PublishRebind(created, (string)created["previousHash"], "hallvard");
            ActorState rebound = ApplyRebindState(created, state);
            Debug.LogWarning(
                "Beyond recovered Hallvard under a fresh transaction generation. " +
                "Current stock and property were retained; older authorizations " +
                "are not replayed or refunded.");
            return rebound;
        }

        /// <summary>
        /// Beyond the shared check, a last completed trade must have a settled.json that
        /// deep-equals schema 1, the packet's JSON hash and its character. With no completed trade
        /// there is nothing more to check.
        /// </summary>
        private static void RequireHallvardLatestCompletion(ActorState state)
        {
            RequireRagnLatestCompletion(state);
            Packet completed = state.lastDone;
            if (completed == null) return;
            string settled = Path.Combine(HostDirectory(completed), "settled.json");
            RequirePrimaryForFamily(settled);
            if (!JToken.DeepEquals(Read<JObject>(settled),
                    new JObject { ["schema"]=1, ["packet"]=Hash(Json(completed)),
                        ["character"]=completed.character }))
                throw new InvalidDataException(
                    "Hallvard's latest trade is not durably acknowledged; its exact recovery remains available.");
        }

        private static string CreatedIdentityPath(string service) =>
            Path.Combine(WorldDirectory, "identity-v1", "created", service + ".json");

        private static string CreatedOriginalPath(string service) =>
            Path.Combine(WorldDirectory, "identity-v1", "created", "originals",
                service + ".json");

        /// <summary>
        /// Preserves anchor.json as the created original, then writes an exact-once intent carrying
        /// its world, user, id and the preserved copy's hash.
        /// </summary>
        private static void RecordCreatedAnchorIdentity()
        {
            string original = CreatedOriginalPath("anchor");
            BeyondDataPaths.PreserveSource(Path.Combine(WorldDirectory, "anchor.json"), original);
            JObject canonical = Read<JObject>(original);
            var created = new {
                schema = 1, world = (long)canonical["world"], service = "anchor",
                user = (long)canonical["user"], id = (uint)canonical["id"],
                original = Hash(File.ReadAllText(original)) };
            WriteExactOnce(CreatedIdentityPath("anchor"), created);
        }

        /// <summary>
        /// Returns false when no intent exists and true when the intent and its preserved original
        /// both match anchor exactly; any mismatch throws instead of returning false.
        /// </summary>
        private static bool CreatedAnchorIntent(JObject anchor)
        {
            string intentPath = CreatedIdentityPath("anchor");
            string originalPath = CreatedOriginalPath("anchor");
            RequirePrimaryForFamily(intentPath);
            if (!File.Exists(intentPath)) return false;
            JObject created = Read<JObject>(intentPath);
            if ((int?)created["schema"] != 1 ||
                (long?)created["world"] != (long?)anchor["world"] ||
                (string)created["service"] != "anchor" ||
                (long?)created["user"] != (long?)anchor["user"] ||
                (uint?)created["id"] != (uint?)anchor["id"] ||
                !File.Exists(originalPath) ||
                new FileInfo(originalPath).Length > 524288L ||
                Hash(File.ReadAllText(originalPath)) != (string)created["original"] ||
                !JToken.DeepEquals(Read<JObject>(originalPath), anchor))
                throw new InvalidDataException(
                    "Island anchor creation intent differs from its preserved original.");
            return true;
        }

        /// <summary>
        /// Same pattern for an actor: preserve its actor file, then record the native uid and the
        /// preserved copy's hash once.
        /// </summary>
        private static void RecordCreatedIdentity(ZDO actor, string service)
        {
            string original = CreatedOriginalPath(service);
            BeyondDataPaths.PreserveSource(ActorPath(service), original);
            var created = new {
                schema = 1, world = ZNet.instance.GetWorldUID(), service = service,
                user = actor.m_uid.UserID, id = actor.m_uid.ID,
                original = Hash(File.ReadAllText(original)) };
            WriteExactOnce(CreatedIdentityPath(service), created);
        }

        /// <summary>
        /// Checks the intent against the original created state rather than the current one, then
        /// requires the preserved factory file to have schema 1 or 2 and the same identity.
        /// </summary>
        private static void CheckCreatedIdentity(ActorState state)
        {
            state = OriginalCreatedState(state);
            JObject created = Read<JObject>(CreatedIdentityPath(state.service));
            string original = CreatedOriginalPath(state.service);
            if ((int?)created["schema"] != 1 ||
                (long?)created["world"] != state.world ||
                (string)created["service"] != state.service ||
                (long?)created["user"] != state.actorUser ||
                (uint?)created["id"] != state.actorId || !File.Exists(original) ||
                new FileInfo(original).Length > 524288L ||
                (string)created["original"] != Hash(File.ReadAllText(original)))
                throw new InvalidDataException(
                    "An additive island actor has no exact original factory identity; its evidence was kept.");
            ActorState factory = Read<ActorState>(original);
            if (factory.schema < 1 || factory.schema > 2 ||
                factory.world != state.world || factory.service != state.service ||
                factory.actorUser != state.actorUser || factory.actorId != state.actorId)
                throw new InvalidDataException(
                    "An additive island factory original has a different identity.");
        }

        /// <summary>
        /// Delegates to the shared rule with the world uid, native uid, expected pair and the four
        /// replicated tags.
        /// </summary>
        internal static bool SameActor(ZDO actor, long user, uint id)
        {
            return Pov6IslandIdentityRules.Matches(
                ZNet.instance.GetWorldUID(), actor.m_uid.UserID, actor.m_uid.ID,
                user, id,
                actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0),
                actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0L),
                actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L),
                actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L));
        }
        /// <summary>
        /// Prefers the tag pair when its id is in 1..uint.MaxValue and SameActor accepts it;
        /// otherwise falls back to the native uid if accepted. Tags user 5, id 0 skip straight to
        /// the native check, and if neither is accepted this throws.
        /// </summary>
        internal static (long user, uint id) CanonicalAddress(ZDO actor)
        {
            long user = actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L);
            long id = actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L);
            if (id > 0L && id <= uint.MaxValue && SameActor(actor, user, (uint)id))
                return (user, (uint)id);
            if (SameActor(actor, actor.m_uid.UserID, actor.m_uid.ID))
                return (actor.m_uid.UserID, actor.m_uid.ID);
            throw new InvalidDataException("Island actor has no valid replicated logical identity.");
        }
        /// <summary>
        /// Writes world, user and id, then schema; the id is widened to long, which is why readers
        /// range-check it back into uint.
        /// </summary>
        private static void TagIdentity(ZDO actor, long user, uint id)
        {
            actor.Set("mellarel.beyond.pov6.island.identity.world", ZNet.instance.GetWorldUID());
            actor.Set("mellarel.beyond.pov6.island.identity.user", user);
            actor.Set("mellarel.beyond.pov6.island.identity.id", (long)id);
            actor.Set("mellarel.beyond.pov6.island.identity.schema", 1);
        }
    }
}
