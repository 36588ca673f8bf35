/*
 * Runs recovery for the "ragn" island actor (the gambler) and retirement for the "keeper" and
 * "sigrid" actors, using JSON evidence files under WorldDirectory. PrepareRestoredRagnRebind
 * checks a restored gambler against the identity manifest, restore.json and its latest completion
 * receipts. It then resumes an interrupted rebind, reapplies a published one, or builds a new
 * intent. PublishRebind always writes the rebind record before ApplyRebindState writes the actor
 * file, so an interrupted run can resume from whichever file is ahead. Every step reads the shared
 * world UID and SelectedEpoch, and later checks compare states against the published rebind
 * through OriginalCreatedState and RequireCurrentRagnState.
 */
using System.Collections.Generic;
using System.Linq;
using RagnRecoveryEvidence = Beyond.Plugin.Integration.RagnRecoveryEvidence;
using RagnRebindEvidence = Beyond.Plugin.Integration.RagnRebindEvidence;

namespace Beyond.Plugin.Integration;

internal static partial class Pov6IslandTransactions {
    /// <summary>
    /// Non-ragn states and ragn states with no current rebind are returned unchanged. If a rebind
    /// exists and this state is its target, a copy is returned with actorUser and actorId set back
    /// to the rebind's baseUser and baseId. This lets restore intents, layout identities and pose
    /// records keep using the identity the actor had before the rebind.
    /// </summary>
    private static ActorState OriginalCreatedState(ActorState state) {
        if (state.service != "ragn") {
            return state;
        }
        var rebind = CurrentRagnRebind(false);
        if (rebind == null) {
            return state;
        }
        // The rebind record is checked against the identity manifest before its target is compared
        // with this state.
        RequireRebindContext(rebind, RebindManifest());
        if (!RagnRebindEvidence.TargetState(rebind, StateJson(state))) {
            return state;
        }
        // The state is converted to JSON again here so the edited identity goes only into this
        // copy, never into the caller's state.
        var created = StateJson(state);
        created["actorUser"] = (Newtonsoft.Json.Linq.JToken)rebind["baseUser"].DeepClone();
        created["actorId"] = (Newtonsoft.Json.Linq.JToken)rebind["baseId"].DeepClone();
        return created.ToObject<ActorState>();
    }
    /// <summary>
    /// Guard used before acting on a ragn state. A non-ragn state, or no rebind at all, passes with
    /// no check. A state that is not the rebind's target is rejected, because it belongs to a
    /// generation the rebind has already replaced.
    /// </summary>
    private static void RequireCurrentRagnState(ActorState state) {
        if (state.service != "ragn") {
            return;
        }
        // The rebind .tmp file exists only between PublishRebind writing it and swapping it into
        // place, so finding it means a publication is unfinished and nothing may run against the
        // old record.
        if (EvidenceExists(RagnRebindPath + ".tmp")) {
            throw new System.IO.InvalidDataException("Gambler identity publication is recovering; no trade was replayed.");
        }
        var rebind = CurrentRagnRebind(false);
        if (rebind == null) {
            return;
        }
        RequireRebindContext(rebind, RebindManifest());
        if (!RagnRebindEvidence.TargetState(rebind, StateJson(state))) {
            throw new System.IO.InvalidDataException("The gambler's earlier transaction generation is retired; no old authorization was replayed.");
        }
    }
    /// <summary>
    /// Fallback acceptance used by RequireRestorableRagn when Frontier fails. The state must be
    /// settled for this world and epoch, pass RequireCurrentRagnState (which can throw), and be the
    /// target of an existing rebind. If no rebind exists, this returns false.
    /// </summary>
    private static bool ReboundSettledState(ActorState state) {
        if (!RagnRebindEvidence.Settled(StateJson(state), ZNet.instance.GetWorldUID(), SelectedEpoch)) {
            return false;
        }
        RequireCurrentRagnState(state);
        var rebind = CurrentRagnRebind(false);
        return rebind != null && RagnRebindEvidence.TargetState(rebind, StateJson(state));
    }
    /// <summary>
    /// Returns false for non-ragn actors or when no restore.json exists. Otherwise returns true if
    /// any of these holds: a rebind publication is unfinished, the bound state is not the rebind's
    /// target, or the actor cannot bind to the bound identity. Any exception also counts as needing
    /// a census, so read failures lead to a fresh census and not to a skipped one.
    /// </summary>
    internal static bool RestoredRagnCensusNeeded(ZDO actor) {
        if (!Pov6IslandServices.Matches(actor, "ragn")) {
            return false;
        }
        try {
            if (!EvidenceExists(System.IO.Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json"))) {
                return false;
            }
            var bound = ReadBindingState("ragn");
            var rebind = CurrentRagnRebind(false);
            return EvidenceExists(RagnRebindPath + ".tmp")
                || rebind != null && !RagnRebindEvidence.TargetState(rebind, StateJson(bound))
                || !CanBindIdentity(actor, bound.actorUser, bound.actorId, true);
        } catch (System.Exception) {
            return true;
        }
    }
    /// <summary>
    /// With no rebind, the pair matches only after a restore, and only when the bound state's
    /// actorUser equals user and its actorId equals id. A matching user with a different id returns
    /// false. With a rebind, the pair must equal the rebind's base identity and the actor's
    /// identity tags must pass ResumeTags.
    /// </summary>
    private static bool CompletedRagnRebindIdentity(ZDO actor, long user, uint id) {
        if (!Pov6IslandServices.Matches(actor, "ragn")) {
            return false;
        }
        var rebind = CurrentRagnRebind(false);
        if (rebind == null) {
            if (EvidenceExists(System.IO.Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json"))) {
                var bound = ReadBindingState("ragn");
                if (bound != null && bound.actorUser == user) {
                    return bound.actorId == id;
                }
            }
            return false;
        }
        RequireRebindContext(rebind, RebindManifest());
        return (long)rebind["baseUser"] == user
            && (uint)rebind["baseId"] == id
            && RagnRebindEvidence.ResumeTags(rebind, IdentityTags(actor));
    }

    /// <summary>
    /// The identity comes from OriginalCreatedState, so the intent built before a rebind and the
    /// one built after it are the same. World and native still come from the given state.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject RestoreIntentFor(ActorState state, Newtonsoft.Json.Linq.JObject fields) {
        var created = OriginalCreatedState(state);
        return RagnRecoveryEvidence.RestoreIntent(
            state.world, created.actorUser, created.actorId, state.native, fields);
    }

    /// <summary>
    /// Publishes the rebind record as a compare-and-swap. The first loop validates all three paths
    /// and rejects links. The intent is written to .tmp, checked, flushed, swapped into place, and
    /// read back. beforeHash is the hash the live file must still have, or "" when no live file may
    /// exist yet. The old live file is kept as .bak.
    /// </summary>
    private static void PublishRebind(Newtonsoft.Json.Linq.JObject intent, string beforeHash) {
        var target = RagnRebindPath;
        foreach (var suffix in new[] { "", ".tmp", ".bak" }) {
            RecoveryFilePaths.Validate(target + suffix);
            StoragePathGuard.RejectLinks(target + suffix);
        }
        // No byte-order mark, and invalid characters throw instead of being replaced. Encoding
        // fails before the size check can pass on altered text.
        var encoded = new System.Text.UTF8Encoding(false, true).GetBytes(intent.ToString(Newtonsoft.Json.Formatting.None));
        // The 32 KiB cap matches the read limit given to RebindJson below, so a record this method
        // writes can always be read back.
        if (encoded.Length > 32 * 1024) {
            throw new System.IO.InvalidDataException("Gambler identity transition exceeds its bound.");
        }
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
        // An existing .tmp is left as it is. CreateNew with FileShare.None fails if another writer
        // creates the file between this check and the open. A leftover .tmp from an interrupted
        // run is accepted only if it deep-equals this intent.
        if (!EvidenceExists(target + ".tmp")) {
            using (var stream = new System.IO.FileStream(
                target + ".tmp",
                System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None)) {
                stream.Write(encoded, 0, encoded.Length);
                stream.Flush(true);
            }
        }
        // Either check can fail. If the .tmp holds a different intent, or the live file no longer
        // hashes to beforeHash, another writer has moved ahead. Example: a first publication
        // passes "" and fails if a live file has appeared since.
        if (!Newtonsoft.Json.Linq.JToken.DeepEquals(RebindJson(target + ".tmp", 32 * 1024), intent)
            || (EvidenceExists(target) ? Hash(System.IO.File.ReadAllText(target)) : "") != beforeHash) {
            throw new System.IO.InvalidDataException("Concurrent gambler identity authority changed; all originals are retained.");
        }
        // The .tmp is flushed to disk again before the swap. This also covers a .tmp that an
        // earlier interrupted run wrote.
        using (var stream = new System.IO.FileStream(
            target + ".tmp",
            System.IO.FileMode.Open,
            System.IO.FileAccess.ReadWrite,
            System.IO.FileShare.None)) {
            stream.Flush(true);
        }
        // File.Replace needs an existing destination, so the first publication uses Move instead
        // and leaves no .bak.
        if (EvidenceExists(target)) {
            System.IO.File.Replace(target + ".tmp", target, target + ".bak");
        } else {
            System.IO.File.Move(target + ".tmp", target);
        }
        if (!Newtonsoft.Json.Linq.JToken.DeepEquals(RebindJson(target, 32 * 1024), intent)) {
            throw new System.IO.IOException("Gambler identity publication did not verify.");
        }
    }

    /// <summary>
    /// Writes the actor file to match the intent's After state. The given state must equal the
    /// intent's initial state. A leftover actor .tmp is accepted only if it equals After; it is
    /// then flushed and swapped in, which completes an interrupted write. With no .tmp, the file is
    /// written only when before and after differ and the file on disk still equals before. Every
    /// path ends with a read-back check against After.
    /// </summary>
    private static ActorState ApplyRebindState(Newtonsoft.Json.Linq.JObject intent, ActorState state) {
        var before = StateJson(state);
        var after = RagnRebindEvidence.After(intent);
        if (!RagnRebindEvidence.InitialState(intent, before)) {
            throw new System.IO.InvalidDataException("Gambler state changed before its identity publication.");
        }
        var path = ActorPath("ragn");
        if (EvidenceExists(path + ".tmp")) {
            if (!Newtonsoft.Json.Linq.JToken.DeepEquals(RebindJson(path + ".tmp", MaximumJson), after)) {
                throw new System.IO.InvalidDataException("Unrelated gambler temporary state is retained.");
            }
            using (var stream = new System.IO.FileStream(
                path + ".tmp",
                System.IO.FileMode.Open,
                System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None)) {
                stream.Flush(true);
            }
            System.IO.File.Replace(path + ".tmp", path, path + ".bak");
        } else if (!Newtonsoft.Json.Linq.JToken.DeepEquals(before, after)) {
            if (!Newtonsoft.Json.Linq.JToken.DeepEquals(RebindJson(path, MaximumJson), before)) {
                throw new System.IO.InvalidDataException("Concurrent gambler state changed.");
            }
            Write(path, after, false);
        }
        if (!Newtonsoft.Json.Linq.JToken.DeepEquals(RebindJson(path, MaximumJson), after)) {
            throw new System.IO.IOException("Gambler state publication did not verify.");
        }
        return after.ToObject<ActorState>();
    }

    /// <summary>
    /// Every check runs before anything is written. There are three outcomes: resume an active
    /// (interrupted) transition, reapply a current rebind whose state write may be missing, or
    /// create a new intent. Each outcome returns the state read back from the actor file.
    /// </summary>
    private static ActorState PrepareRestoredRagnRebind(ZDO anchor, ZDO actor, ActorState state, Newtonsoft.Json.Linq.JObject manifest, IEnumerable<ActorState> states, bool complete) {
        foreach (var family in new[] { RagnRebindPath, ActorPath("ragn") }) {
            foreach (var suffix in new[] { "", ".tmp", ".bak" }) {
                RecoveryFilePaths.Validate(family + suffix);
                StoragePathGuard.RejectLinks(family + suffix);
            }
        }
        // Automatic recovery needs a complete census, no content problem for the actor, and a
        // state settled for this world and epoch.
        if (!complete || ActorContentsProblem(actor, state, "ragn").Length != 0
            || !RagnRebindEvidence.Settled(StateJson(state), ZNet.instance.GetWorldUID(), SelectedEpoch)) {
            throw new System.IO.InvalidDataException("The gambler's exact settled state and complete census are required for automatic identity recovery.");
        }
        // The manifest's ragn row supplies the base identity. The casts throw if user or id is
        // missing.
        var proof = manifest["actors"]?["ragn"] as Newtonsoft.Json.Linq.JObject;
        if (proof == null) {
            throw new System.IO.InvalidDataException("Gambler canonical proof is missing.");
        }
        var baseUser = (long)proof["user"];
        var baseId = (uint)proof["id"];
        var restorePath = System.IO.Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json");
        RequirePrimaryForFamily(restorePath);
        // restore.json must equal an intent rebuilt from the base identity and the unused native
        // fields. Its hash and the manifest hash are then bound into the rebind context. If either
        // file later changes, Context rejects a resume.
        var restoreIntent = RagnRecoveryEvidence.RestoreIntent(state.world, baseUser, baseId, state.native, UnusedRagnFields(anchor));
        if (!Newtonsoft.Json.Linq.JToken.DeepEquals(Read<Newtonsoft.Json.Linq.JObject>(restorePath), restoreIntent)) {
            throw new System.IO.InvalidDataException("Gambler restoration proof differs; property is retained.");
        }
        var restoreHash = Hash(System.IO.File.ReadAllText(restorePath));
        var manifestHash = Hash(System.IO.File.ReadAllText(System.IO.Path.Combine(WorldDirectory, "identity-v1", "manifest.json")));
        RequireRagnLatestCompletion(state);

        var current = CurrentRagnRebind(false);
        // The argument decides the lookup: CurrentRagnRebind(false) gives the published record,
        // and CurrentRagnRebind(true) gives an interrupted transition. When both exist, the
        // interrupted one takes priority.
        var active = CurrentRagnRebind(true);
        if (active != null) {
            if (!RagnRebindEvidence.Context(active, state.world, state.epoch, baseUser, baseId, restoreHash, manifestHash)
                || !RagnRebindEvidence.InitialState(active, StateJson(state))
                || !RagnRebindEvidence.ResumeTags(active, IdentityTags(actor))) {
                throw new System.IO.InvalidDataException("Interrupted gambler identity transition differs; originals are retained.");
            }
            RequireRagnLatestCompletion(active["beforeState"].ToObject<ActorState>());
            // Resuming passes the stored previousHash, so PublishRebind accepts the live file only
            // as it was when the intent was created. It then reuses a matching .tmp or writes one.
            PublishRebind(active, (string)active["previousHash"]);
            return ApplyRebindState(active, state);
        }
        // The record is already published but the actor file may not be. If the state still equals
        // the record's initial state and the tags resume, only the state is applied.
        if (current != null) {
            RequireRebindContext(current, manifest);
            if (RagnRebindEvidence.InitialState(current, StateJson(state))
                && RagnRebindEvidence.ResumeTags(current, IdentityTags(actor))) {
                RequireRagnLatestCompletion(current["beforeState"].ToObject<ActorState>());
                return ApplyRebindState(current, state);
            }
        }
        // A new transition needs tags with schema 0 or 1, a world of 0 or this world, and an id
        // within the uint range. The id check runs before it is compared with the cast actorId
        // values below.
        var tags = IdentityTags(actor);
        if (tags.Schema < 0 || tags.Schema > 1
            || (tags.World != 0 && tags.World != state.world)
            || tags.Id < 0L || tags.Id > uint.MaxValue) {
            throw new System.IO.InvalidDataException("Gambler identity belongs to an unsupported world or schema; other services may continue.");
        }
        // The tag identity must not belong to another service, either in the given states or in
        // any other manifest row.
        if (Enumerable.Any(states, other => other.service != "ragn" && other.actorUser == tags.User && (long)other.actorId == tags.Id)
            || Enumerable.Any(((Newtonsoft.Json.Linq.JObject)manifest["actors"]).Properties(), row => row.Name != "ragn"
                && (long?)row.Value["user"] == tags.User && (long?)row.Value["id"] == tags.Id)) {
            throw new System.IO.InvalidDataException("Gambler identity conflicts with another canonical service.");
        }
        // When MetadataTargetAllowed accepts, the transition keeps the state's identity and
        // challenge and is recorded as "metadata". Otherwise a fresh "generation" identity and
        // challenge are drawn.
        var metadataTarget = RagnRebindEvidence.MetadataTargetAllowed(
            current,
            StateJson(state),
            tags,
            actor.m_uid.UserID,
            actor.m_uid.ID);
        var newUser = state.actorUser;
        var newId = state.actorId;
        var newChallenge = state.challenge;
        if (!metadataTarget) {
            // The user comes from GUID bytes 0–7 and the id from bytes 8–11. A draw is rejected if
            // either is zero, or if the user equals the tag user, the base user, the actor's own
            // uid user, or any user already in the states or the manifest. Only the user is
            // checked for collisions; the id is checked only for zero.
            do {
                var guid = System.Guid.NewGuid().ToByteArray();
                newUser = System.BitConverter.ToInt64(guid, 0);
                newId = System.BitConverter.ToUInt32(guid, 8);
            } while (newUser == 0 || newId == 0
                || newUser == tags.User
                || newUser == baseUser
                || newUser == actor.m_uid.UserID
                || Enumerable.Any(states, other => other.actorUser == newUser)
                || Enumerable.Any(((Newtonsoft.Json.Linq.JObject)manifest["actors"]).Properties(), row => (long?)row.Value["user"] == newUser));
            // The new challenge is redrawn until it differs from the old one, so the new
            // generation never shares a challenge with the retired one.
            do {
                newChallenge = System.Guid.NewGuid().ToString("N");
            } while (newChallenge == state.challenge);
        }
        var intent = RagnRebindEvidence.Create(state.world, state.epoch, baseUser, baseId,
            metadataTarget ? "metadata" : "generation", newUser, newId, newChallenge,
            tags, actor.m_uid.UserID, actor.m_uid.ID, StateJson(state), restoreHash,
            manifestHash, current == null ? "" : Hash(System.IO.File.ReadAllText(RagnRebindPath)));
        // The record is published before the state is applied. If the run stops between the two,
        // the next call finds an active or current rebind and finishes the work.
        PublishRebind(intent, (string)intent["previousHash"]);
        var result = ApplyRebindState(intent, state);
        if (!metadataTarget) {
            UnityEngine.Debug.LogWarning("Beyond recovered the restored gambler under a fresh transaction generation. Unprovable older authorizations are not replayed; current property is retained.");
        }
        return result;
    }
    internal static bool HasRagnEvidence {
        get {
            // Only checks that the ragn actor file exists; its contents are not read here.
            return System.IO.File.Exists(ActorPath("ragn"));
        }
    }
    /// <summary>
    /// Reads the ragn actor file and checks world, epoch, service and current generation. It then
    /// walks three layout directories in a fixed order, and each started layout overrides the pose
    /// with its target. A done.json without a started.json throws. A started layout after an
    /// unfinished one also throws. Example: layout69 started and done, layout71 started only,
    /// layoutRuby20 absent, gives layout71's target. If layoutRuby20 had also started, the call
    /// would throw. With no started layouts, the input pose is returned.
    /// </summary>
    internal static (UnityEngine.Vector3 position, UnityEngine.Quaternion rotation) RagnRecoveryPose(UnityEngine.Vector3 at, UnityEngine.Quaternion rotation) {
        var earlier = Read<ActorState>(ActorPath("ragn"));
        if (earlier.world != ZNet.instance.GetWorldUID()
            || earlier.epoch != SelectedEpoch
            || earlier.service != "ragn") {
            throw new System.IO.InvalidDataException("Gambler recovery belongs to another world or epoch; records retained.");
        }
        RequireCurrentRagnState(earlier);
        var created = OriginalCreatedState(earlier);
        var canOutermostFinish = true;
        foreach (var name in new[] { "layout69", "layout71", "layoutRuby20" }) {
            var hostPath = System.IO.Path.Combine(WorldDirectory, name, "ragn");
            var startPath = System.IO.Path.Combine(hostPath, "started.json");
            var donePath = System.IO.Path.Combine(hostPath, "done.json");
            RequirePrimaryForFamily(startPath);
            RequirePrimaryForFamily(donePath);
            if (!System.IO.File.Exists(startPath)) {
                if (System.IO.File.Exists(donePath)) {
                    throw new System.IO.InvalidDataException("Gambler layout original is missing; result retained.");
                }
                continue;
            }
            if (!canOutermostFinish) {
                throw new System.IO.InvalidDataException("A newer gambler layout precedes an unfinished original; records retained.");
            }
            var start = Read<Newtonsoft.Json.Linq.JObject>(startPath);
            // Layout identity is checked against the pre-rebind identity, because layouts were
            // recorded before any rebind.
            RequireLayoutIdentity(start, created.world, created.actorUser, created.actorId, created.service, created.epoch);
            // The before pose is read but its values are discarded; only the target pose is
            // carried forward.
            ReadLayoutPose(start["before"], out var _, out var _);
            ReadLayoutPose(start["target"], out at, out rotation);
            canOutermostFinish = System.IO.File.Exists(donePath);
            if (canOutermostFinish) {
                RequireLayoutDone(donePath, start);
            }
        }
        return (at, rotation);
    }

    /// <summary>
    /// Builds the field set of a fresh, unused gambler. Serializing it compactly gives the text
    /// whose Hash must equal state.native in RequireRestorableRagn. Property order and value types
    /// therefore change that hash. Example id: world 123 with epoch 0 gives
    /// "beyond-island:123:ragn". With epoch 2 it gives "beyond-island:123:pov67:ragn" and adds an
    /// "epoch" field.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject UnusedRagnFields(ZDO anchor) {
        var origin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", UnityEngine.Vector3.zero);
        var fields = new Newtonsoft.Json.Linq.JObject {
            ["schema"] = 1,
            ["service"] = "ragn",
            ["phase"] = "ready",
            ["level"] = anchor.GetInt("mellarel.beyond.pov6.island.level", 0),
            ["id"] = "beyond-island:" + ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (SelectedEpoch == 0 ? ":" : ":pov67:") + "ragn"
        };
        if (SelectedEpoch != 0) {
            fields["epoch"] = SelectedEpoch;
        }
        fields["originX"] = origin.x;
        fields["originY"] = origin.y;
        fields["originZ"] = origin.z;
        fields["biome"] = PassiveTree.Encounters.EncounterWorld.BiomeAt(origin).ToString();
        // Every trade-related key starts as an empty string. The numeric and boolean keys below
        // start at zero or false.
        foreach (var key in new[] { "pt.sig.stock", "pt.sig.price", "pt.sig.sold", "pt.wand.offers", "pt.finds.items", "pt.finds.sold", "pt.merch.ledger", "mellarel.beyond.pov6.island.prices" }) {
            fields[key] = "";
        }
        fields["pt.enc.state"] = 0;
        fields["pt.enc.by"] = 0L;
        fields["pt.wand.choice"] = 0;
        fields["pt.wand.done"] = false;
        return fields;
    }

    /// <summary>
    /// A restorable gambler needs schema 1 or 2, this world and epoch, nonzero identity, a frontier
    /// accepted by Frontier or by ReboundSettledState, a valid last packet, and a native hash equal
    /// to the unused field set. Its latest completion must also be proven.
    /// </summary>
    private static void RequireRestorableRagn(ZDO anchor, ActorState state) {
        if (!((state.schema == 1 || state.schema == 2)
            && state.world == ZNet.instance.GetWorldUID()
            && state.epoch == SelectedEpoch
            && state.service == "ragn"
            && state.actorUser != 0
            && state.actorId != 0
            && (RagnRecoveryEvidence.Frontier(
                state.schema,
                state.sequence,
                state.challenge,
                state.retiredSequence,
                state.lastDone == null ? (long?)null : state.lastDone.sequence,
                state.pending != null,
                (state.extra != null && state.extra.Count > 0)
                    || (state.lastDone != null && state.lastDone.extra != null && state.lastDone.extra.Count > 0))
                || ReboundSettledState(state))
            && ActorPacket(state.lastDone, state)
            && state.native == Hash(UnusedRagnFields(anchor).ToString(Newtonsoft.Json.Formatting.None)))) {
            throw new System.IO.InvalidDataException("The missing gambler has pending, unsupported or differing native state; exact backup recovery is required and all receipts were retained.");
        }
        RequireRagnLatestCompletion(state);
    }

    /// <summary>
    /// A state with no completed packet needs no receipts. Otherwise the packet must be valid with
    /// no extra entries. Its frozen, owner-result and done receipts in the host directory must be
    /// primary files, and RagnRecoveryEvidence.Completion must accept them together with the packet
    /// and its hash.
    /// </summary>
    private static void RequireRagnLatestCompletion(ActorState state) {
        var packet = state.lastDone;
        if (packet == null) {
            return;
        }
        if (!ActorPacket(packet, state) || (packet.extra != null && packet.extra.Count > 0)) {
            throw new System.IO.InvalidDataException("The gambler's latest completion has unsupported authority; originals retained.");
        }
        var directory = HostDirectory(packet);
        var frozenPath = System.IO.Path.Combine(directory, "frozen.json");
        var resultPath = System.IO.Path.Combine(directory, "owner-result.json");
        var completionPath = System.IO.Path.Combine(directory, "done.json");
        foreach (var receipt in new[] { frozenPath, resultPath, completionPath }) {
            RequirePrimaryForFamily(receipt);
        }
        if (!RagnRecoveryEvidence.Completion(
            Newtonsoft.Json.Linq.JObject.FromObject(packet),
            Hash(Json(packet)),
            packet.character,
            Read<Newtonsoft.Json.Linq.JObject>(frozenPath),
            Read<Newtonsoft.Json.Linq.JObject>(resultPath),
            Read<Newtonsoft.Json.Linq.JObject>(completionPath))) {
            throw new System.IO.InvalidDataException("The missing gambler's latest completed trade lacks exact completion proof; all receipts were retained.");
        }
    }
    /// <summary>
    /// Writes the phase, level, id and biome from UnusedRagnFields onto the restored actor. The
    /// origin is read from the anchor, the same way the fields read it.
    /// </summary>
    internal static void InitializeRestoredRagn(ZDO actor, ZDO anchor) {
        var fields = UnusedRagnFields(anchor);
        actor.Set("mellarel.beyond.pov6.island.phase", "ready");
        actor.Set("pt.enc.lvl", (int)fields["level"]);
        actor.Set("pt.enc.id", (string)fields["id"]);
        actor.Set("mellarel.beyond.pov6.island.origin", anchor.GetVec3("mellarel.beyond.pov6.island.origin", UnityEngine.Vector3.zero));
        actor.Set("mellarel.beyond.pov6.island.biome", (string)fields["biome"]);
    }

    /// <summary>
    /// Returns false for non-ragn actors or while a trade is pending. Pose.json is written once and
    /// records the before and target poses. A retry is allowed only if the actor is still at the
    /// recorded before pose (within 0.01 and the same rotation), has the same native value, and
    /// asks for the same target. It then reuses the recorded target. The move is checked by
    /// requiring the fingerprint to stay equal to native.
    /// </summary>
    internal static bool RestoreRagnPose(ZDO actor, UnityEngine.Vector3 at, UnityEngine.Quaternion rotation) {
        var state = State(actor);
        if (state.service != "ragn" || state.pending != null) {
            return false;
        }
        var created = OriginalCreatedState(state);
        var current = actor.GetPosition();
        var offset = current - Beyond.Plugin.World.SharedTraderHubSpace.Center;
        // The actor must be within 336 units of the hub center on x and z and 2000 on y. Any
        // non-finite offset is rejected.
        if (!float.IsFinite(offset.x) || !float.IsFinite(offset.y) || !float.IsFinite(offset.z)
            || UnityEngine.Mathf.Abs(offset.x) > 336f || UnityEngine.Mathf.Abs(offset.z) > 336f
            || UnityEngine.Mathf.Abs(offset.y) > 2000f) {
            throw new System.IO.InvalidDataException("The displaced gambler is outside the inspected native resettlement reach; records retained.");
        }
        var path = System.IO.Path.Combine(WorldDirectory, "ragn-recovery-v1", "pose.json");
        var intent = new Newtonsoft.Json.Linq.JObject {
            ["schema"] = 1,
            ["world"] = state.world,
            ["user"] = created.actorUser,
            ["id"] = created.actorId,
            ["epoch"] = state.epoch,
            ["native"] = state.native,
            ["before"] = LayoutPose(current, actor.GetRotation()),
            ["target"] = LayoutPose(at, rotation)
        };
        RequirePrimaryForFamily(path);
        if (System.IO.File.Exists(path)) {
            var recorded = Read<Newtonsoft.Json.Linq.JObject>(path);
            RequireLayoutIdentity(recorded, state.world, created.actorUser, created.actorId, state.service, state.epoch);
            var originZ = recorded["before"] as Newtonsoft.Json.Linq.JObject ?? throw new System.IO.InvalidDataException("Gambler pose recovery has no retained original.");
            // Missing coordinates become NaN. NaN makes the distance comparison false, so the
            // negated check below rejects the record.
            var originX = new UnityEngine.Vector3((float?)originZ["x"] ?? float.NaN, (float?)originZ["y"] ?? float.NaN, (float?)originZ["z"] ?? float.NaN);
            var originQ = new UnityEngine.Quaternion((float?)originZ["qx"] ?? float.NaN, (float?)originZ["qy"] ?? float.NaN, (float?)originZ["qz"] ?? float.NaN, (float?)originZ["qw"] ?? float.NaN);
            if ((string)recorded["native"] != state.native
                || !(UnityEngine.Vector3.Distance(current, originX) <= 0.01f)
                || !SameLayoutRotation(actor.GetRotation(), originQ)
                || !SameLayoutPose(recorded["target"], intent["target"])) {
                throw new System.IO.InvalidDataException("Gambler pose recovery differs from its retained original; no move was made.");
            }
            ReadLayoutPose(recorded["target"], out at, out rotation);
        } else {
            // The service is added only to a newly written record; RequireLayoutIdentity checks a
            // recorded file against state.service on a retry.
            intent["service"] = "ragn";
            WriteExactOnce(path, intent);
        }
        actor.SetPosition(at);
        actor.SetRotation(rotation);
        // The fingerprint is checked after the move, so a property change made during the move
        // throws after the actor has already moved.
        if (Fingerprint(actor) != state.native) {
            throw new System.IO.InvalidDataException("Gambler property changed during pose recovery; evidence retained.");
        }
        UnityEngine.Debug.Log("Beyond returned the same displaced gambler to supported island ground; all native property and receipts were retained.");
        return true;
    }
    /// <summary>
    /// Only services marked as retiring may pass. A completed adoption returns early. Otherwise the
    /// transaction and retirement files must be primary, CanLeaveAbsent must accept them for this
    /// world and epoch, and the last packet must be valid.
    /// </summary>
    internal static void RequireMissingRetiredService(string service) {
        if (!Pov6IslandServices.RetiringService(service)) {
            throw new System.IO.InvalidDataException("An active island service cannot use retired-actor recovery.");
        }
        if (CompletedMissingRetiredAdoption(service, null)) {
            return;
        }
        var transaction = ActorPath(service);
        var retirement = System.IO.Path.Combine(WorldDirectory, service + "-retirement-v1.json");
        RequirePrimaryForFamily(transaction);
        RequirePrimaryForFamily(retirement);
        var state = Read<ActorState>(transaction);
        if (!IslandRetirementEvidence.CanLeaveAbsent(
            Newtonsoft.Json.Linq.JObject.FromObject(state),
            Read<Newtonsoft.Json.Linq.JObject>(retirement),
            ZNet.instance.GetWorldUID(),
            SelectedEpoch,
            service)
            || !ActorPacket(state.lastDone, state)) {
            throw new System.IO.InvalidDataException("Missing retired island " + service + " has no exact settled retirement proof; all records were kept.");
        }
    }
    /// <summary>
    /// A non-keeper record throws. A pending trade returns false without writing anything. The
    /// retirement snapshot is written once, and the retired flag is set only after that write
    /// succeeds. Ownership is taken first so the flag is set by this session's owner.
    /// </summary>
    internal static bool RetireKeeper(ZDO actor) {
        var state = State(actor);
        if (state.service != "keeper") {
            throw new System.IO.InvalidDataException("Island retirement requires the exact historical Keeper record.");
        }
        if (state.pending != null) {
            return false;
        }
        WriteExactOnce(System.IO.Path.Combine(WorldDirectory, "keeper-retirement-v1.json"), new {
            schema = 1,
            world = state.world,
            user = state.actorUser,
            id = state.actorId,
            native = state.native,
            lastDone = state.lastDone?.id ?? "",
            offers = actor.GetString("pt.wand.offers", ""),
            encounter = actor.GetInt("pt.enc.state", 0),
            by = actor.GetLong("pt.enc.by", 0L),
            choice = actor.GetInt("pt.wand.choice", 0),
            done = actor.GetBool("pt.wand.done", false)
        });
        if (!actor.IsOwner()) {
            actor.SetOwner(ZDOMan.GetSessionID());
        }
        actor.Set("mellarel.beyond.pov6.island.retired", true);
        return true;
    }
    /// <summary>
    /// Same order as RetireKeeper for Sigrid: the record check, then the pending check, the
    /// write-once snapshot of stock, price and sold, ownership, and finally the retired flag.
    /// </summary>
    internal static bool RetireSigrid(ZDO actor) {
        var state = State(actor);
        if (state.service != "sigrid") {
            throw new System.IO.InvalidDataException("Island retirement requires the exact historical Sigrid record.");
        }
        if (state.pending != null) {
            return false;
        }
        WriteExactOnce(System.IO.Path.Combine(WorldDirectory, "sigrid-retirement-v1.json"), new {
            schema = 1,
            world = state.world,
            user = state.actorUser,
            id = state.actorId,
            native = state.native,
            lastDone = state.lastDone?.id ?? "",
            stock = actor.GetString("pt.sig.stock", ""),
            price = actor.GetString("pt.sig.price", ""),
            sold = actor.GetString("pt.sig.sold", "")
        });
        if (!actor.IsOwner()) {
            actor.SetOwner(ZDOMan.GetSessionID());
        }
        actor.Set("mellarel.beyond.pov6.island.retired", true);
        return true;
    }
    /// <summary>
    /// A null item array is stored as an empty Base64 string, so a missing array and an empty array
    /// give the same snapshot.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject AnvilProperty(ZDO actor) {
        return new Newtonsoft.Json.Linq.JObject {
            ["items"] = System.Convert.ToBase64String(actor.GetByteArray(ZDOVars.s_items, null) ?? System.Array.Empty<byte>()),
            ["book"] = actor.GetString("pt.anvil.stock.v1", ""),
            ["slots"] = actor.GetString("pt.anvil.slots", ""),
            ["cache"] = actor.GetBool("pt.anvil.cache", false),
            ["prefab"] = actor.GetPrefab()
        };
    }
    /// <summary>
    /// Holds the position, the four quaternion components and a stage number in one JSON object.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject Pose(UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, int stage) {
        return new Newtonsoft.Json.Linq.JObject { ["x"] = position.x, ["y"] = position.y, ["z"] = position.z,
            ["qx"] = rotation.x, ["qy"] = rotation.y, ["qz"] = rotation.z, ["qw"] = rotation.w, ["stage"] = stage };
    }
}
