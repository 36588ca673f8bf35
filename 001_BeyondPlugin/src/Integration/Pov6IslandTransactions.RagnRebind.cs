/*
 * Recovers the "ragn" island actor when its native object is displaced or restored, and keeps its
 * recorded identity consistent while doing so. A rebind record maps the identity the actor was
 * created with ("baseUser"/"baseId") to a newer one. PrepareRestoredRagnRebind passes a chain of
 * guards, then either resumes an interrupted transition or builds a new one. It calls
 * PublishRebind to write that record through a temp file and then ApplyRebindState to write the
 * matching actor state file, in that order. Completion and acknowledgement checks, layout-chain
 * replay and pose evidence under the world directory decide whether recovery may proceed and where
 * the actor is placed. Every failed check throws InvalidDataException or IOException and leaves
 * the existing files in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Maps a rebound state back to the identity it was created with, so evidence written
        /// before the rebind still matches. The swap happens only when a current rebind exists and
        /// the state equals its before or after state; in every other case the input is returned
        /// unchanged.
        /// </summary>
        private static ActorState OriginalCreatedState(ActorState state)
        {
            // Only these two services can carry a rebind; all other services pass through.
            if (state.service != "ragn" && state.service != "hallvard") return state;
            JObject rebind = CurrentRagnRebind(false, state.service);
            if (rebind == null) return state;
            // Validates the rebind against the current manifest before any of its fields are
            // trusted.
            RequireRebindContext(rebind, RebindManifest());
            // A state that is neither side of the rebind is treated as unrelated and keeps its own
            // identity.
            if (!RagnRebindEvidence.TargetState(rebind, StateJson(state)) &&
                !RagnRebindEvidence.InitialState(rebind, StateJson(state))) return state;
            var created = StateJson(state);
            created["actorUser"] = rebind["baseUser"].DeepClone();
            created["actorId"] = rebind["baseId"].DeepClone();
            return created.ToObject<ActorState>();
        }

        /// <summary>
        /// Refuses to act on a ragn or hallvard state while a rebind publication is half finished,
        /// or once a rebind exists and this state is not its target. It returns silently when no
        /// rebind is current.
        /// </summary>
        private static void RequireCurrentRagnState(ActorState state)
        {
            if (state.service != "ragn" && state.service != "hallvard") return;
            // PublishRebind leaves this temp file when it stops between writing and replacing, so
            // the live rebind cannot be trusted yet.
            if (EvidenceExists(RebindPath(state.service) + ".tmp"))
                throw new InvalidDataException("Service identity publication is recovering; no trade was replayed.");
            JObject rebind = CurrentRagnRebind(false, state.service);
            if (rebind == null) return;
            RequireRebindContext(rebind, RebindManifest());
            // A state equal to the rebind's initial state belongs to the superseded identity, so
            // authorizations made under it are rejected here.
            if (!RagnRebindEvidence.TargetState(rebind, StateJson(state)))
                throw new InvalidDataException("The gambler's earlier transaction generation is retired; no old authorization was replayed.");
        }

        /// <summary>
        /// Returns true only for a settled ragn state that is exactly the current rebind's target.
        /// A state that is settled but belongs to an older generation throws inside
        /// RequireCurrentRagnState instead of returning false.
        /// </summary>
        private static bool ReboundSettledState(ActorState state)
        {
            if (!RagnRebindEvidence.Settled(StateJson(state), ZNet.instance.GetWorldUID(),
                SelectedEpoch, "ragn")) return false;
            RequireCurrentRagnState(state);
            JObject rebind = CurrentRagnRebind(false, "ragn");
            return rebind != null && RagnRebindEvidence.TargetState(rebind, StateJson(state));
        }

        /// <summary>
        /// Reports whether a ragn actor needs a census before use: when a publication is pending,
        /// when the bound state is not the rebind target, or when its identity cannot be bound to
        /// the actor. Any exception while reading the evidence also returns true, so unreadable
        /// records lead to a census rather than being skipped.
        /// </summary>
        internal static bool RestoredRagnCensusNeeded(ZDO actor)
        {
            if (!Pov6IslandServices.Matches(actor, "ragn")) return false;
            try
            {
                ActorState state = ReadBindingState("ragn");
                JObject rebind = CurrentRagnRebind(false, "ragn");
                return EvidenceExists(RagnRebindPath + ".tmp") ||
                    (rebind != null && !RagnRebindEvidence.TargetState(rebind, StateJson(state))) ||
                    !CanBindIdentity(actor, state.actorUser, state.actorId, true);
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Builds the restore intent from the created identity rather than a rebound one, so the
        /// same intent is produced before and after a rebind.
        /// </summary>
        private static JObject RestoreIntentFor(ActorState state, JObject fields)
        {
            ActorState original = OriginalCreatedState(state);
            return RagnRecoveryEvidence.RestoreIntent(state.world, original.actorUser, original.actorId,
                state.native, fields);
        }


        /// <summary>
        /// Publishes a rebind record by creating a temp file, checking it, flushing it and
        /// replacing the live file, which keeps the previous copy as ".bak". beforeHash works as an
        /// optimistic lock: it must equal the hash of the live file, or the empty string when that
        /// file is absent.
        /// </summary>
        private static void PublishRebind(JObject intent, string beforeHash, string service = "ragn")
        {
            string path = RebindPath(service);
            // Checks all three sibling paths, since each one is written or replaced below.
            foreach (string suffix in new[] { "", ".tmp", ".bak" })
            {
                RecoveryFilePaths.Validate(path + suffix);
                StoragePathGuard.RejectLinks(path + suffix);
            }
            // Uses compact JSON in UTF-8 without a byte-order mark; the second constructor
            // argument makes invalid characters throw instead of being replaced silently.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(intent.ToString(Formatting.None));
            int limit = RagnRebindEvidence.MaximumBytesFor(service);
            if (bytes.Length > limit) throw new InvalidDataException("Service identity transition exceeds its bound.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A temp file left by an interrupted run is reused rather than overwritten. CreateNew
            // makes the open fail if another writer creates the file after this check.
            if (!EvidenceExists(path + ".tmp"))
                using (var stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write,
                                                   FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            // This single comparison covers both a fresh write and a reused temp: the temp must
            // hold exactly this intent, and the live file must still be the one the caller read.
            if (!JToken.DeepEquals(RebindJson(path + ".tmp", limit), intent) ||
                (EvidenceExists(path) ? Hash(File.ReadAllText(path)) : "") != beforeHash)
                throw new InvalidDataException("Concurrent gambler identity authority changed; all originals are retained.");
            // Reopens and flushes the temp so a file left from an earlier run is also on disk
            // before it becomes the live file.
            using (var durable = new FileStream(path + ".tmp", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                durable.Flush(true);
            // File.Replace needs an existing destination, so a first publication moves the file
            // into place instead.
            if (EvidenceExists(path)) File.Replace(path + ".tmp", path, path + ".bak");
            else File.Move(path + ".tmp", path);
            // Reads the published file back so a replace that did not land surfaces as an
            // IOException.
            if (!JToken.DeepEquals(RebindJson(path, limit), intent))
                throw new IOException("Service identity publication did not verify.");
        }

        /// <summary>
        /// Writes the after-state described by a published rebind into the actor state file and
        /// returns it as an ActorState. There are three cases: a matching temp is completed; a live
        /// file still holding the before-state is overwritten; a file that already holds the
        /// after-state is left alone. It must run after PublishRebind, because it trusts the intent
        /// only as far as its initial state matches the caller's state.
        /// </summary>
        private static ActorState ApplyRebindState(JObject intent, ActorState state)
        {
            JObject expected = StateJson(state), published = RagnRebindEvidence.After(intent);
            if (!RagnRebindEvidence.InitialState(intent, expected))
                throw new InvalidDataException("Gambler state changed before its identity publication.");
            string path = ActorPath(state.service);
            if (EvidenceExists(path + ".tmp"))
            {
                // A temp that does not hold this exact after-state was written by some other
                // operation, so it is kept and the call fails.
                if (!JToken.DeepEquals(RebindJson(path + ".tmp", MaximumJson), published))
                    throw new InvalidDataException("Unrelated gambler temporary state is retained.");
                using (var durable = new FileStream(path + ".tmp", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    durable.Flush(true);
                File.Replace(path + ".tmp", path, path + ".bak");
            }
            else if (!JToken.DeepEquals(expected, published))
            {
                // A crash between the proved source publication and this state
                // file leaves a fresh generation with the previous valid state.
                if (!JToken.DeepEquals(RebindJson(path, MaximumJson), expected))
                    throw new InvalidDataException("Concurrent gambler state changed.");
                Write(path, published, false);
            }
            // All three cases end here, so a later resume of an already applied intent passes this
            // check without writing again.
            if (!JToken.DeepEquals(RebindJson(path, MaximumJson), published))
                throw new IOException("Gambler state publication did not verify.");
            return published.ToObject<ActorState>();
        }

        /// <summary>
        /// Guarded entry point for rebinding a restored ragn actor. It rejects incomplete censuses,
        /// active requests, an actor that is in use, cooling down or owned elsewhere, and unsettled
        /// state. It then resumes a pending transition, applies an already published one, or
        /// creates a new transition that keeps the published target or moves to a fresh random
        /// identity.
        /// </summary>
        private static ActorState PrepareRestoredRagnRebind(ZDO anchor, ZDO actor, ActorState state,
            JObject manifest, IEnumerable<ActorState> states, IEnumerable<ZDO> actors, bool complete)
        {
            foreach (string file in new[] { RagnRebindPath, ActorPath("ragn") })
                foreach (string suffix in new[] { "", ".tmp", ".bak" })
                {
                    RecoveryFilePaths.Validate(file + suffix);
                    StoragePathGuard.RejectLinks(file + suffix);
                }
            // Each guard sets a reason or leaves the next one to run, and the first failure wins.
            // ActorContentsProblem signals a pass with an empty string, which the checks below
            // rely on.
            string boundary;
            if (!complete) boundary = "complete island and displaced-actor censuses are required";
            else if (InFlight || AwaitingReply) boundary = "a trader request is still active";
            else if (actor.GetInt(ZDOVars.s_inUse, 0) != 0) boundary = "the native actor is in use";
            else if (actor.GetLong("mellarel.beyond.pov6.island.recoverUntil", 0L) > ZNet.instance.GetTime().Ticks)
                boundary = "native recovery cooldown is active";
            else if (!actor.IsOwner() && ZNet.instance.GetPeer(actor.GetOwner()) != null)
                boundary = "another connected peer owns the native actor";
            else boundary = ActorContentsProblem(actor, state, "ragn");
            if (boundary.Length == 0 && !RagnRebindEvidence.Settled(StateJson(state), ZNet.instance.GetWorldUID(),
                SelectedEpoch, "ragn")) boundary = "current native state has pending or unsupported completion fields";
            if (boundary.Length != 0)
                throw new InvalidDataException("Ragn identity recovery guard failed: " + boundary + ".");
            var before = RagnRebindAuthority(manifest);
            long waitingUser = before.Item1;
            uint waitingId = before.Item2;
            // When the authority tuple's fourth flag is set, restore.json must equal an intent
            // rebuilt from the waiting identity and freshly computed unused fields.
            if (before.Item4)
            {
                string restoreLog = Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json");
                JObject expected = RagnRecoveryEvidence.RestoreIntent(state.world, waitingUser, waitingId,
                    state.native, UnusedRagnFields(anchor));
                if (!JToken.DeepEquals(Read<JObject>(restoreLog), expected))
                    throw new InvalidDataException("Ragn restoration guard failed: native field proof differs; property is retained.");
            }
            // Hashes the manifest before any change so the intent records which manifest it was
            // derived from.
            string manifestBefore = Hash(File.ReadAllText(Path.Combine(WorldDirectory, "identity-v1",
                "manifest.json")));
            RequireRagnLatestAcknowledgement(state);
            JObject metadataRebind = CurrentRagnRebind(false, "ragn");
            JObject active = CurrentRagnRebind(true, "ragn");
            // An in-flight transition is resumed only if it started from this exact state and
            // these actor tags. Its recorded previousHash is reused, so the resume fails if the
            // live rebind has moved on since then.
            if (active != null)
            {
                RequireRebindContext(active, manifest);
                if (!RagnRebindEvidence.InitialState(active, StateJson(state)) ||
                    !RagnRebindEvidence.ResumeTags(active, IdentityTags(actor)))
                    throw new InvalidDataException("Interrupted gambler identity transition differs; originals are retained.");
                RequireRagnLatestAcknowledgement(active["beforeState"].ToObject<ActorState>());
                PublishRebind(active, (string)active["previousHash"]);
                return ApplyRebindState(active, state);
            }
            // A rebind that is already published but was not yet applied to this state only needs
            // its state file written.
            if (metadataRebind != null)
            {
                RequireRebindContext(metadataRebind, manifest);
                if (RagnRebindEvidence.InitialState(metadataRebind, StateJson(state)) &&
                    RagnRebindEvidence.ResumeTags(metadataRebind, IdentityTags(actor)))
                    return ApplyRebindState(metadataRebind, state);
            }
            RagnRebindEvidence.Tags restoredTags = IdentityTags(actor);
            // Accepts only tag schema 0 or 1, a world tag that is zero or this world, and an id
            // that fits in a uint.
            if (restoredTags.Schema < 0 || restoredTags.Schema > 1 || (restoredTags.World != 0L &&
                    restoredTags.World != state.world) ||
                restoredTags.Id < 0L || restoredTags.Id > uint.MaxValue)
                throw new InvalidDataException("Gambler identity belongs to an unsupported world or schema; other services may continue.");
            // Because && binds tighter than ||, each manifest clause is an exact user-and-id pair.
            // Tags on other actors count only when both values are nonzero, so blank tags never
            // register as a conflict.
            if (states.Any(other => other.service != "ragn" && other.actorUser == restoredTags.User &&
                    (long)other.actorId == restoredTags.Id) ||
                actors.Any(other => !ReferenceEquals(other, actor) && restoredTags.User != 0 &&
                    restoredTags.Id != 0 &&
                    other.GetLong("mellarel.beyond.pov6.island.identity.user", 0L) == restoredTags.User &&
                    other.GetLong("mellarel.beyond.pov6.island.identity.id", 0L) == restoredTags.Id) ||
                manifest["anchor"]?["user"]?.Value<long?>() == restoredTags.User &&
                manifest["anchor"]?["id"]?.Value<long?>() == restoredTags.Id ||
                ((JObject)manifest["actors"]).Properties().Any(row => row.Name != "ragn" &&
                    row.Value["user"]?.Value<long?>() == restoredTags.User &&
                    row.Value["id"]?.Value<long?>() == restoredTags.Id))
                throw new InvalidDataException("Gambler identity conflicts with another canonical service.");
            // Keeping the published target is possible only under the authority flag, and only
            // when the metadata rebind allows this state, tags and actor handle.
            bool preservesPublishedTarget = before.Item4 && RagnRebindEvidence.MetadataTargetAllowed(
                metadataRebind, StateJson(state), restoredTags, actor.m_uid.UserID, actor.m_uid.ID);
            long user = state.actorUser;
            uint id = state.actorId;
            string challenge = state.challenge;
            if (!preservesPublishedTarget)
            {
                // A restored actor can carry matching identity tags after host
                // rebuild; never reuse a possibly-live Ragn or other canonical
                // identity merely because the actor handle matches.
                while (true)
                {
                    // The candidate user comes from the first eight GUID bytes and the id from the
                    // next four. The loop redraws until the user is nonzero, differs from the
                    // restored, waiting and handle users, and is absent from every state, actor
                    // tag and manifest row; the id only has to be nonzero.
                    byte[] bytes = Guid.NewGuid().ToByteArray();
                    user = BitConverter.ToInt64(bytes, 0);
                    id = BitConverter.ToUInt32(bytes, 8);
                    if (user != 0L && id != 0U && user != restoredTags.User && user != waitingUser &&
                        user != actor.m_uid.UserID && !states.Any(other => other.actorUser == user) &&
                        !actors.Any(other => other.GetLong("mellarel.beyond.pov6.island.identity.user", 0L) == user) &&
                        manifest["anchor"]?["user"]?.Value<long?>() != user &&
                        !((JObject)manifest["actors"]).Properties().Any(row => row.Value["user"]?.Value<long?>() == user))
                        break;
                }
                // A new 32-character hex challenge, redrawn until it differs from the old one, so
                // challenges issued under the old generation no longer match.
                do { challenge = Guid.NewGuid().ToString("N"); }
                while (challenge == state.challenge);
            }
            // The last argument is empty when no rebind is current. PublishRebind compares it with
            // the live file's hash, or with the empty string when that file is absent.
            JObject intent = RagnRebindEvidence.Create(state.world, state.epoch, waitingUser, waitingId,
                preservesPublishedTarget ? "metadata" : "generation", user, id, challenge,
                restoredTags, actor.m_uid.UserID, actor.m_uid.ID, StateJson(state), before.Item3, manifestBefore,
                metadataRebind == null ? "" : Hash(File.ReadAllText(RagnRebindPath)));
            // The rebind is published before the state file is written. A crash between the two is
            // completed later by the "already published" branch or by ApplyRebindState's
            // before-state check.
            PublishRebind(intent, (string)intent["previousHash"]);
            ActorState rebound = ApplyRebindState(intent, state);
            if (!preservesPublishedTarget)
                UnityEngine.Debug.LogWarning(
                    "Beyond recovered Ragn under a fresh transaction generation. Older authorizations are not replayed or refunded; current property is retained.");
            return rebound;
        }

        /// <summary>
        /// Extends the completion check with settled.json, which must hold exactly schema 1, the
        /// hash of the completed packet and its character. A state with no completed trade passes.
        /// </summary>
        private static void RequireRagnLatestAcknowledgement(ActorState state)
        {
            RequireRagnLatestCompletion(state);
            Packet done = state.lastDone;
            if (done == null) return;
            string acknowledgement = Path.Combine(HostDirectory(done), "settled.json");
            RequirePrimaryForFamily(acknowledgement);
            if (!JToken.DeepEquals(Read<JObject>(acknowledgement), new JObject {
                ["schema"] = 1,
                ["packet"] = Hash(Json(done)),
                ["character"] = done.character
            }))
                throw new InvalidDataException("Ragn latest-completion guard failed: the exact completed trade is not durably acknowledged.");
        }

        internal static bool HasRagnEvidence { get { return File.Exists(ActorPath("ragn")); } }

        /// <summary>
        /// Public form of the pose lookup that drops the completion flag.
        /// </summary>
        internal static (UnityEngine.Vector3 Position, UnityEngine.Quaternion Rotation) RagnRecoveryPose(
            UnityEngine.Vector3 at, UnityEngine.Quaternion rotation)
        {
            bool completed;
            return ReadRagnRecoveryPose(at, rotation, out completed);
        }

        /// <summary>
        /// Returns the target pose of the last started layout in the fixed order layout69,
        /// layout71, layoutRuby20, or the supplied pose when none has started. For example, if 69
        /// is started and done, 71 is started but not done and Ruby20 is absent, the result is 71's
        /// target with completedLayout false. If Ruby20 had also started, the call would throw.
        /// </summary>
        private static (UnityEngine.Vector3 Position, UnityEngine.Quaternion Rotation) ReadRagnRecoveryPose(
            UnityEngine.Vector3 at, UnityEngine.Quaternion rotation, out bool completedLayout)
        {
            ActorState state = Read<ActorState>(ActorPath("ragn"));
            if (state.world != ZNet.instance.GetWorldUID() || state.epoch != SelectedEpoch || state.service != "ragn")
                throw new InvalidDataException("Gambler recovery belongs to another world or epoch; records retained.");
            RequireCurrentRagnState(state);
            // Layout records are checked against the originally created identity, not a rebound
            // one.
            state = OriginalCreatedState(state);
            bool fullChain = true, any = false;
            foreach (string name in new[] { "layout69", "layout71", "layoutRuby20" })
            {
                string dir = Path.Combine(WorldDirectory, name, "ragn");
                string started = Path.Combine(dir, "started.json"), done = Path.Combine(dir, "done.json");
                RequirePrimaryForFamily(started);
                RequirePrimaryForFamily(done);
                if (!File.Exists(started))
                {
                    // A done marker without its started record means part of the chain is missing.
                    if (File.Exists(done)) throw new InvalidDataException("Gambler layout original is missing; result retained.");
                    continue;
                }
                if (!fullChain) throw new InvalidDataException("A newer gambler layout precedes an unfinished original; records retained.");
                JObject layout = Read<JObject>(started);
                any = true;
                RequireLayoutIdentity(layout, state.world, state.actorUser, state.actorId, state.service, state.epoch);
                // The before pose is parsed only to validate it; its values are discarded.
                ReadLayoutPose(layout["before"], out _, out _);
                ReadLayoutPose(layout["target"], out at, out rotation);
                fullChain = File.Exists(done);
                if (fullChain) RequireLayoutDone(done, layout);
            }
            completedLayout = any && fullChain;
            return (at, rotation);
        }
        /// <summary>
        /// Builds the field set of an unused ragn actor, with empty ledgers and zero encounter
        /// values. Its compact JSON hash must equal state.native for restoration. With world 42,
        /// epoch 0 gives id "beyond-island:42:ragn" and any other epoch gives
        /// "beyond-island:42:pov67:ragn".
        /// </summary>
        private static JObject UnusedRagnFields(ZDO anchor)
        {
            UnityEngine.Vector3 origin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", UnityEngine.Vector3.zero);
            var fields = new JObject {
                ["schema"] = 1, ["service"] = "ragn", ["phase"] = "ready",
                ["level"] = anchor.GetInt("mellarel.beyond.pov6.island.level", 0),
                ["id"] = "beyond-island:" + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + (SelectedEpoch == 0 ? ":" : ":pov67:") + "ragn"
            };
            // The epoch key is present only for nonzero epochs, so epoch 0 hashes without it.
            if (SelectedEpoch != 0) fields["epoch"] = SelectedEpoch;
            fields["originX"] = origin.x; fields["originY"] = origin.y; fields["originZ"] = origin.z;
            fields["biome"] = PassiveTree.Encounters.EncounterWorld.BiomeAt(origin).ToString();
            foreach (string key in new[] { "pt.sig.stock", "pt.sig.price", "pt.sig.sold", "pt.wand.offers",
                "pt.finds.items", "pt.finds.sold", "pt.merch.ledger", "mellarel.beyond.pov6.island.prices" })
                fields[key] = "";
            fields["pt.enc.state"] = 0; fields["pt.enc.by"] = 0L; fields["pt.wand.choice"] = 0; fields["pt.wand.done"] = false;
            return fields;
        }


        /// <summary>
        /// Accepts a missing ragn actor for restoration only if the state has a supported schema,
        /// this world and epoch, and a nonzero identity. It must also be either at a clean frontier
        /// or settled at the current rebind target, have a valid last packet, and have native
        /// fields equal to an unused actor's, and its latest completion must be proved.
        /// </summary>
        private static void RequireRestorableRagn(ZDO anchor, ActorState state)
        {
            if ((state.schema != 1 && state.schema != 2) ||
                state.world != ZNet.instance.GetWorldUID() || state.epoch != SelectedEpoch ||
                state.service != "ragn" || state.actorUser == 0L || state.actorId == 0U ||
                !(RagnRecoveryEvidence.Frontier(state.schema, state.sequence, state.challenge,
                    state.retiredSequence, state.lastDone?.sequence, state.pending != null,
                    state.extra != null && state.extra.Count > 0 ||
                    state.lastDone?.extra != null && state.lastDone.extra.Count > 0) ||
                 ReboundSettledState(state)) ||
                !ActorPacket(state.lastDone, state) ||
                state.native != Hash(UnusedRagnFields(anchor).ToString(Formatting.None)))
                throw new InvalidDataException("The missing gambler has pending, unsupported or differing native state; exact backup recovery is required and all receipts were retained.");
            // Runs after the cheaper field checks, because it reads completion files from disk.
            RequireRagnLatestCompletion(state);
        }

        /// <summary>
        /// Requires the frozen, owner-result and done files of the last completed trade to prove
        /// that exact packet. A packet that carries extra authority fields is rejected before any
        /// file is read.
        /// </summary>
        private static void RequireRagnLatestCompletion(ActorState state)
        {
            Packet done = state.lastDone;
            if (done == null) return;
            if (!ActorPacket(done, state) || done.extra != null && done.extra.Count > 0)
                throw new InvalidDataException("The gambler's latest completion has unsupported authority; originals retained.");
            string directory = HostDirectory(done);
            string frozenPath = Path.Combine(directory, "frozen.json");
            string ownerPath = Path.Combine(directory, "owner-result.json");
            string donePath = Path.Combine(directory, "done.json");
            foreach (string path in new[] { frozenPath, ownerPath, donePath }) RequirePrimaryForFamily(path);
            if (!RagnRecoveryEvidence.Completion(JObject.FromObject(done), Hash(Json(done)), done.character,
                    Read<JObject>(frozenPath), Read<JObject>(ownerPath), Read<JObject>(donePath)))
                throw new InvalidDataException("The missing gambler's latest completed trade lacks exact completion proof; all receipts were retained.");
        }

        /// <summary>
        /// Writes only the phase, level, id, origin and biome of the unused field set onto the
        /// actor; the empty ledgers and zero encounter values are not set here.
        /// </summary>
        internal static void InitializeRestoredRagn(ZDO actor, ZDO anchor)
        {
            JObject fields = UnusedRagnFields(anchor);
            actor.Set("mellarel.beyond.pov6.island.phase", (string)fields["phase"]);
            actor.Set("pt.enc.lvl", (int)fields["level"]);
            actor.Set("pt.enc.id", (string)fields["id"]);
            actor.Set("mellarel.beyond.pov6.island.origin", anchor.GetVec3("mellarel.beyond.pov6.island.origin",
                UnityEngine.Vector3.zero));
            actor.Set("mellarel.beyond.pov6.island.biome", (string)fields["biome"]);
        }

        /// <summary>
        /// Moves a displaced ragn actor to a recovery pose and records or replays pose.json so
        /// repeated calls reach the same target. It returns false for other services or when a
        /// trade is pending, and it throws if the actor's fingerprint changes during the move.
        /// </summary>
        internal static bool RestoreRagnPose(ZDO actor, UnityEngine.Vector3 at, UnityEngine.Quaternion rotation)
        {
            ActorState state = State(actor);
            if (state.service != "ragn" || state.pending != null) return false;
            state = OriginalCreatedState(state);
            UnityEngine.Vector3 before = actor.GetPosition();
            RequireBoundedRagnSourcePose(before, actor.GetRotation());
            // Round-trips the requested pose through the layout encoding so it compares equal to
            // stored layout poses.
            ReadLayoutPose(LayoutPose(at, rotation), out at, out rotation);
            string evidence = Path.Combine(WorldDirectory, "ragn-recovery-v1", "pose.json");
            var target = new JObject {
                ["schema"] = 1, ["world"] = state.world, ["user"] = state.actorUser, ["id"] = state.actorId,
                ["epoch"] = state.epoch, ["native"] = state.native, ["before"] = LayoutPose(before, actor.GetRotation()),
                ["target"] = LayoutPose(at, rotation)
            };
            RequirePrimaryForFamily(evidence);
            if (File.Exists(evidence))
            {
                var old = Read<JObject>(evidence);
                RequireLayoutIdentity(old, state.world, state.actorUser, state.actorId, state.service, state.epoch);
                var oldBefore = old["before"] as JObject ?? throw new InvalidDataException("Gambler pose recovery has no retained original.");
                // A missing coordinate becomes NaN; a missing rotation component makes the squared
                // length NaN, which the finite check below rejects.
                var originalPosition = new UnityEngine.Vector3((float?)oldBefore["x"] ?? float.NaN,
                    (float?)oldBefore["y"] ?? float.NaN, (float?)oldBefore["z"] ?? float.NaN);
                var originalRotation = new UnityEngine.Quaternion((float?)oldBefore["qx"] ?? float.NaN,
                    (float?)oldBefore["qy"] ?? float.NaN, (float?)oldBefore["qz"] ?? float.NaN,
                    (float?)oldBefore["qw"] ?? float.NaN);
                RequireBoundedRagnSourcePose(originalPosition, originalRotation);
                // A stored target different from the requested one is accepted only when a
                // completed layout chain ends at the requested target; otherwise the stored target
                // wins.
                if (!SameLayoutPose(old["target"], target["target"]))
                {
                    (UnityEngine.Vector3 completedAt, UnityEngine.Quaternion completedRotation) = ReadRagnRecoveryPose(at, rotation, out bool completed);
                    if (!completed || !SameLayoutPose(LayoutPose(completedAt, completedRotation), target["target"]))
                        throw new InvalidDataException("Gambler pose recovery differs from its retained original without a completed layout; no move was made.");
                    at = completedAt;
                    rotation = completedRotation;
                }
                else ReadLayoutPose(old["target"], out at, out rotation);
            }
            else { target["service"] = "ragn"; WriteExactOnce(evidence, target); }
            actor.SetPosition(at); actor.SetRotation(rotation);
            // Moving the actor must not change its fingerprint, so property that changed
            // concurrently shows up here after the move.
            if (Fingerprint(actor) != state.native)
                throw new InvalidDataException("Gambler property changed during pose recovery; evidence retained.");
            UnityEngine.Debug.Log("Beyond returned the same displaced gambler to supported island ground; all native property and receipts were retained.");
            return true;
        }

        /// <summary>
        /// Requires the position to lie inside the recovery bounds around the shared hub centre and
        /// the rotation to be nearly unit length. (0,0,0,1) gives 1 and passes; (0,0,0,0.99) gives
        /// 0.9801, which is 0.0199 away from 1 and fails.
        /// </summary>
        private static void RequireBoundedRagnSourcePose(UnityEngine.Vector3 position,
            UnityEngine.Quaternion rotation)
        {
            UnityEngine.Vector3 offset = position - Beyond.Plugin.World.SharedTraderHubSpace.Center;
            float rotationLength = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z +
                rotation.w * rotation.w;
            if (!IslandServiceCensus.WithinRecoveryBounds(offset.x, offset.y, offset.z) ||
                !float.IsFinite(rotationLength) || UnityEngine.Mathf.Abs(rotationLength - 1f) > .01f)
                throw new InvalidDataException("The displaced gambler pose is outside supported finite recovery bounds; native actor and evidence retained.");
        }

        /// <summary>
        /// Allows a retiring service's actor to stay absent either after a completed adoption, or
        /// when its state and retirement proof both show it may stay absent and its last packet is
        /// valid.
        /// </summary>
        internal static void RequireMissingRetiredService(string service)
        {
            if (!Pov6IslandServices.RetiringService(service))
                throw new InvalidDataException("An active island service cannot use retired-actor recovery.");
            if (CompletedMissingRetiredAdoption(service)) return;
            string state = ActorPath(service);
            string proof = Path.Combine(WorldDirectory, service + "-retirement-v1.json");
            RequirePrimaryForFamily(state);
            RequirePrimaryForFamily(proof);
            ActorState retained = Read<ActorState>(state);
            if (!IslandRetirementEvidence.CanLeaveAbsent(JObject.FromObject(retained), Read<JObject>(proof),
                    ZNet.instance.GetWorldUID(), SelectedEpoch, service) ||
                !ActorPacket(retained.lastDone, retained))
                throw new InvalidDataException("Missing retired island " + service +
                    " has no exact settled retirement proof; all records were kept.");
        }
    }
}
