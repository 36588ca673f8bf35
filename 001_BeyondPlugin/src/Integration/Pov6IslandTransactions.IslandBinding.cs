/*
 * Checks an island anchor ZDO and its native service actor ZDOs against the JSON records saved in
 * the world directory, then tags them with logical identities. BindIsland reads anchor.json and
 * each service's saved state, tests each native actor in turn, and gathers a problem message per
 * service instead of stopping at the first failure. It then writes or reads back a manifest with
 * hashed copies of the originals, verifies it, and may prepare ragn and hallvard rebinds or
 * recreate ragn. Only after a hashed transaction record is written does it tag the ZDOs and set
 * the anchor links. The remaining helpers resolve a packet's actor and read and compare layout
 * poses within fixed tolerances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Reads the four identity tags from the actor ZDO, each defaulting to 0 when absent, and
        /// passes them to Pov6IslandIdentityRules.CanBind with the current world UID and the
        /// actor's native address. recordedIntent tells the rules whether exact binding intent
        /// exists on disk (a committed manifest or a created-identity file).
        /// </summary>
        private static bool CanBindIdentity(ZDO actor, long user, uint id, bool recordedIntent)
        {
            var schema = actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0); var world = actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0L);
            var oldUser = actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L); var oldId = actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L);
            return Pov6IslandIdentityRules.CanBind(ZNet.instance.GetWorldUID(), actor.m_uid.UserID, actor.m_uid.ID,
                user, id, schema, world, oldUser, oldId, recordedIntent);
        }
        /// <summary>
        /// Explains a failed CanBindIdentity by testing schema, world, user and id in that order
        /// and returning the first conflict. A zero tag counts as unset and skips its check. For
        /// example, schema 1 with the matching world and user and id both 0 falls through to the
        /// final generic message.
        /// </summary>
        private static string IdentityBindingProblem(ZDO actor, long user, uint id)
        {
            RagnRebindEvidence.Tags tags = IdentityTags(actor); int schema = tags.Schema;
            if (schema < 0 || schema > 1) return "native logical identity schema is unsupported";
            if (tags.World != 0L && tags.World != ZNet.instance.GetWorldUID()) return "native logical identity belongs to a different world";
            if (tags.User != 0L && tags.User != user) return "native logical identity user conflicts with the saved actor address";
            if (tags.Id != 0L && tags.Id != (long)id) return "native logical identity id conflicts with the saved actor address";
            return "native address or partial logical identity lacks exact binding intent";
        }

        /// <summary>
        /// Every condition must hold. anchor.json needs schema 1, the current world, the selected
        /// epoch (a missing epoch reads as 0), a level equal to the native level, an origin equal
        /// to the native origin under exact float equality with no tolerance, and a nonzero user
        /// and id. A missing key casts to null and fails its comparison. BindIsland depends on this
        /// check before it casts user and id directly.
        /// </summary>
        private static bool AnchorMetadata(ZDO anchor, JObject data)
        {
            Vector3 position = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
            return (int?)data["schema"] == 1 && (long?)data["world"] == ZNet.instance.GetWorldUID()
                && ((int?)data["epoch"]).GetValueOrDefault() == SelectedEpoch && anchor.GetInt("mellarel.beyond.pov6.island.epoch", 0) == SelectedEpoch
                && (int?)data["level"] == anchor.GetInt("mellarel.beyond.pov6.island.level", 0)
                && (float?)data["x"] == position.x && (float?)data["y"] == position.y && (float?)data["z"] == position.z
                && (long?)data["user"] is long user && user != 0 && (uint?)data["id"] is uint id && id != 0;
        }
        /// <summary>
        /// Empty problem text is the only success signal.
        /// </summary>
        private static bool ActorContents(ZDO actor, ActorState state, string service) { return ActorContentsProblem(actor, state, service).Length == 0; }
        /// <summary>
        /// Runs ordered checks and returns the message for the first one that fails, or "" when all
        /// pass. The checks cover saved schema (1 or 2 only), completion frontier, saved and native
        /// epoch, world, a nonzero canonical address, service name, native prefab, factory phase,
        /// stock fingerprint, and then the pending and completed packets.
        /// </summary>
        private static string ActorContentsProblem(ZDO actor, ActorState state, string service)
        {
            if (state.schema < 1 || state.schema > 2) return "saved actor schema is unsupported";
            if (!Pov6IslandIdentityRules.CompletionFrontier(state.schema, state.sequence, state.challenge,
                state.retiredSequence, state.lastDone?.sequence, state.pending?.sequence)) return "saved completion frontier is inconsistent";
            if (state.epoch != SelectedEpoch) return "saved actor epoch differs from the selected island epoch";
            if (actor.GetInt("mellarel.beyond.pov6.island.epoch", 0) != SelectedEpoch) return "native actor epoch differs from the selected island epoch";
            if (state.world != ZNet.instance.GetWorldUID()) return "saved actor belongs to a different world";
            if (state.actorUser == 0 || state.actorId == 0) return "saved canonical actor address is invalid";
            if (state.service != service) return "saved actor service differs from its file";
            // Only contents bound to an exact native prefab/service are trusted as native.
            if (!Pov6IslandServices.Matches(actor, service)) return "native prefab or service metadata differs from the expected service";
            // A missing phase string defaults to "" and is rejected, as is any phase other than
            // the two accepted ones.
            string phase = actor.GetString("mellarel.beyond.pov6.island.phase", ""); if (phase != "ready" && phase != "waiting") return "native factory phase is incomplete or unsupported";
            // The fingerprint is recomputed from the live ZDO and must equal the value recorded
            // when the receipt was saved.
            if (state.native != Fingerprint(actor)) return "native stock/claim fingerprint differs from the saved actor receipt";
            if (!ActorPacket(state.pending, state)) return "pending authorization is invalid or belongs to a different actor";
            if (!ActorPacket(state.lastDone, state)) return "completed authorization is invalid or belongs to a different actor";
            return "";
        }

        /// <summary>Binds the anchor and every exact native service atomically.</summary>
        internal static IReadOnlyDictionary<string, string> BindIsland(ZDO anchor, Dictionary<string, ZDO> found,
            Func<ZDO> restoreRagn = null, bool completeRagnCensus = false, bool completeIslandCensus = false,
            IReadOnlyDictionary<string, string> discoveryErrors = null)
        {
            // Discovery can preserve multiple corrupt rows as separate identities. Those results
            // never authorize binding, stock restoration or auto-repair; the normal safe-abstention
            // branch keeps every retained record untouched.
            if (discoveryErrors != null && (discoveryErrors.Count > Pov6IslandServices.Services.Length ||
                discoveryErrors.Any(pair => Array.IndexOf(Pov6IslandServices.Services, pair.Key) < 0 || string.IsNullOrEmpty(pair.Value))))
                throw new InvalidDataException("Island discovery returned an unsupported service result; all records were retained.");
            HashSet<string> unusable = new HashSet<string>(discoveryErrors == null ? Enumerable.Empty<string>() : discoveryErrors.Keys, StringComparer.Ordinal);
            // Exact preparation intents authorize deterministic rebinding; ordinary
            // successful creation creates and binds in one atomic pass without them.
            string committedRoot = Path.Combine(WorldDirectory, "identity-v1"), committed = Path.Combine(committedRoot, "manifest.json");
            RequirePrimaryForFamily(committed);
            // The manifest's presence puts the whole call in rebind mode. That widens the intent
            // passed to CanBindIdentity, lets actors with failures still be checked, and skips
            // manifest creation.
            bool rebindRequested = File.Exists(committed);
            JObject anchorData = Read<JObject>(Path.Combine(WorldDirectory, "anchor.json"));
            // Computed before the metadata guard, but used only once that guard has passed.
            bool identityIntent = CreatedAnchorIntent(anchorData);
            if (!AnchorMetadata(anchor, anchorData)) throw new InvalidDataException("Island anchor binding guard failed: world/epoch/setup metadata differs from its retained original.");
            // The direct casts are valid here only because AnchorMetadata has just confirmed that
            // user and id are present and nonzero.
            if (!CanBindIdentity(anchor, (long)anchorData["user"], (uint)anchorData["id"], rebindRequested || identityIntent))
                throw new InvalidDataException("Island anchor binding guard failed: " + IdentityBindingProblem(anchor, (long)anchorData["user"], (uint)anchorData["id"]) + ".");
            Dictionary<string, ActorState> states = new Dictionary<string, ActorState>(StringComparer.Ordinal);
            Dictionary<string, string> problems = new Dictionary<string, string>(StringComparer.Ordinal);
            // Discovery errors are seeded into problems, so they reach the caller even if every
            // other service binds.
            if (discoveryErrors != null) foreach (KeyValuePair<string, string> pair in discoveryErrors) problems.Add(pair.Key, pair.Value);
            HashSet<string> unreadable = new HashSet<string>(StringComparer.Ordinal), retiredServices = new HashSet<string>(StringComparer.Ordinal);
            ActorState pendingRagnRestore = null;
            // True only when the anchor already has schema tag 1 and its logical identity equals
            // anchor.json's address. The legacy link check and intentChanged both depend on it.
            bool anchorLinksCurrent = anchor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0) == 1 &&
                SameActor(anchor, (long)anchorData["user"], (uint)anchorData["id"]);
            foreach (string service in Pov6IslandServices.Services)
            {
                string path = ActorPath(service);
                // For ragn and hallvard, existing rebind evidence (final or .tmp) skips the
                // primary-file requirement. Any exception records the message, marks the service
                // unreadable and moves on to the next service.
                try { if ((service == "ragn" || service == "hallvard") &&
                    (EvidenceExists(RebindPath(service)) || EvidenceExists(RebindPath(service) + ".tmp"))) { } else RequirePrimaryForFamily(path); }
                catch (Exception error) { problems[service] = error.GetBaseException().Message; unreadable.Add(service); continue; }
                bool zdoFound = found.TryGetValue(service, out ZDO found1);
                // Without an actor file the service never contributes a state, so it can be
                // neither bound nor tagged.
                if (!File.Exists(path))
                {
                    if (unusable.Contains(service)) unreadable.Add(service); // retain duplicates already quarantined by discovery
                    // Never resurrect an absent component while preserving a retired receipt.
                    else if (!zdoFound && CompletedMissingRetiredAdoption(service, anchorData)) { }
                    // Evidence of a present or previously bound service vanished. Keep all evidence and no partial world.
                    else if (zdoFound || anchor.GetZDOID("mellarel.beyond.pov6.island." + service) != ZDOID.None) { problems[service] = "saved service evidence is missing; current property is retained"; unreadable.Add(service); }
                    continue;
                }
                ActorState state;
                try { state = ReadBindingState(service); }
                catch (Exception error) { problems[service] = error.GetBaseException().Message; unreadable.Add(service); continue; }
                // Discovery-flagged services keep their parsed state for the manifest and backups,
                // but skip every native check.
                if (unusable.Contains(service)) { states.Add(service, state); continue; }
                // In rebind mode a retiring service with no native actor is kept as evidence only.
                // A failed absence check becomes a problem, but the state stays in the map.
                if (!zdoFound && rebindRequested && Pov6IslandServices.RetiringService(service))
                {
                    states.Add(service, state); retiredServices.Add(service);
                    try { RequireMissingRetiredService(service); }
                    catch (Exception error) { problems[service] = error.GetBaseException().Message; }
                    continue;
                }
                // A committed gambler intent permits native restoration only from
                // his exact nonzero receipt before a fresh service identity is bound.
                if (!zdoFound && service == "ragn" && rebindRequested && restoreRagn != null)
                {
                    states.Add(service, state);
                    try { RequireRestorableRagn(anchor, state); pendingRagnRestore = state; }
                    catch (Exception error) { problems[service] = error.GetBaseException().Message; }
                    continue;
                }
                // Each later check runs only while failure is still empty, so the message always
                // names the earliest failing guard.
                string failure = !zdoFound ? "native actor is absent from the complete island census" : ActorContentsProblem(found1, state, service);
                // Intent counts as recorded when the manifest exists or this service has its own
                // created-identity file.
                if (failure.Length == 0 && !CanBindIdentity(found1, state.actorUser, state.actorId,
                    rebindRequested || File.Exists(CreatedIdentityPath(service))))
                    failure = IdentityBindingProblem(found1, state.actorUser, state.actorId);
                // For ragn and hallvard a pending .tmp publication always fails. Otherwise any
                // current tombstone must describe exactly this saved state, and a null tombstone
                // passes.
                if (failure.Length == 0 && (service == "ragn" || service == "hallvard"))
                {
                    try
                    {
                        if (!EvidenceExists(RebindPath(service) + ".tmp"))
                        {
                            JObject tombstone = CurrentRagnRebind(false, service);
                            if (tombstone != null && !RagnRebindEvidence.TargetState(tombstone, StateJson(state)))
                                failure = "service identity publication is incomplete";
                        }
                        else failure = "service identity publication is incomplete";
                    }
                    catch (Exception error) { failure = error.GetBaseException().Message; }
                }
                if (failure.Length != 0)
                {
                    problems[service] = failure;
                    if (!rebindRequested) { states.Add(service, state); continue; }
                }
                ZDOID current = anchor.GetZDOID("mellarel.beyond.pov6.island." + service);
                // Link ownership is only self-confirming before the first identity proof.
                if (!rebindRequested && !anchorLinksCurrent && current != new ZDOID(state.actorUser, state.actorId) && current != found1.m_uid) throw new InvalidDataException("Legacy island anchor links differ from the retained actors; originals were kept.");
                states.Add(service, state);
            }
            // A partial first census cannot create a new committed incarnation:
            // retained records can only make the family retry once they are complete.
            if (!rebindRequested && problems.Count != 0) return ContinueExistingFirstBinding(
                anchor, anchorData, identityIntent, states, found, problems, completeIslandCensus, completeRagnCensus);
            // Runs only when no manifest existed and no problem was found, because every earlier
            // path with a manifest or a problem has already left.
            if (!File.Exists(committed))
            {
                // Back up first and publish one completed transaction. From this
                // point the family is retry-only.
                JArray backups = new JArray();
                // Copies anchor and every stored service's .json and .json.bak into originals and
                // hashes the preserved copy, not the source. With N services this gives at most 2
                // × (N + 1) rows, which matches the bound checked below.
                foreach (string ownerName in new[] { "anchor" }.Concat(states.Keys))
                    foreach (string suffix in new[] { ".json", ".json.bak" })
                    {
                        string name = ownerName + suffix, source = Path.Combine(WorldDirectory, name);
                        if (File.Exists(source)) { string preserved = Path.Combine(committedRoot, "originals", name); BeyondDataPaths.PreserveSource(source, preserved); backups.Add(new JObject { ["file"] = name, ["sha"] = Hash(File.ReadAllText(preserved)) }); }
                    }
                JObject newActors = new JObject();
                foreach (KeyValuePair<string, ActorState> row in states)
                    newActors[row.Key] = new JObject { ["user"] = row.Value.actorUser, ["id"] = row.Value.actorId };
                // The manifest records the full anchor.json, so a later call must present
                // byte-for-byte equivalent anchor data to pass the DeepEquals check.
                Write(committed, new JObject { ["schema"] = 1, ["world"] = ZNet.instance.GetWorldUID(), ["anchor"] = anchorData, ["actors"] = newActors, ["backups"] = backups }, true);
            }
            // A manifest written a moment ago is read back and put through the same validation as
            // one left by an earlier attempt.
            JObject transaction = Read<JObject>(committed);
            if ((int?)transaction["schema"] != 1 || (long?)transaction["world"] != ZNet.instance.GetWorldUID()
                || !JToken.DeepEquals(transaction["anchor"], anchorData) || !(transaction["actors"] is JObject committedActors)
                || !(transaction["backups"] is JArray backupRows) || backupRows.Count < 1
                || backupRows.Count > 2 * (Pov6IslandServices.Services.Length + 1)) throw new InvalidDataException("Island logical-identity proof is unsupported; originals were kept.");
            // Each actor row must have exactly the user and id keys as JSON integers, with user
            // nonzero and id between 1 and uint.MaxValue. For example, id 0 or 4294967296 throws.
            foreach (JProperty row in committedActors.Properties())
                if (!(row.Value is JObject value) || value.Count != 2 || !(value["user"] is JValue user) || user.Type != JTokenType.Integer
                    || !(value["id"] is JValue id) || id.Type != JTokenType.Integer || (long)user == 0
                    || (long)id is < 1 or > uint.MaxValue) throw new InvalidDataException("Island canonical address proof is unsupported; originals were kept.");
            // Native actors cannot be edited in this preliminary pass. Execute only
            // their deterministic next incarnation; anchor invariants are verified
            // after every actor has an unambiguous canonical identity.
            foreach (KeyValuePair<string, ActorState> row in states)
            {
                try
                {
                    // Services absent from the manifest must prove a created identity instead.
                    // Failures become per-service problems, not exceptions, so other services can
                    // still bind.
                    if (committedActors[row.Key] == null) { CheckCreatedIdentity(row.Value); continue; }
                    JObject expected = (JObject)committedActors[row.Key];
                    if (!ReboundCanonical(row.Value, (long)expected["user"], (uint)expected["id"]))
                        throw new InvalidDataException("current actor identity differs from its retained canonical proof");
                }
                catch (Exception error) { problems[row.Key] = "current canonical identity guard failed: " + error.GetBaseException().Message; }
            }
            // An actor no longer being discoverable has the same destructive meaning
            // as a missing original file. Preserve the whole family instead of
            // allowing a trade/character proof to disappear quietly.
            if (committedActors.Properties().Any(row => Array.IndexOf(Pov6IslandServices.Services, row.Name) < 0
                || (!states.ContainsKey(row.Name) && !unreadable.Contains(row.Name))))
                throw new InvalidDataException("An original island identity has no matching native actor; its records were kept.");
            HashSet<string> retained = new HashSet<string>(StringComparer.Ordinal);
            // Each backup name must be unique, a bare file name and one of anchor/service with
            // .json or .json.bak. The preserved file must exist, be at most 512 KiB (524288 bytes)
            // and hash to its recorded sha.
            foreach (JObject row in backupRows)
            {
                string file = (string)row["file"] ?? "";
                // Committed identity proof is an exact bounded whitelist.
                if (!retained.Add(file) || Path.GetFileName(file) != file || !Enumerable.Concat(new[] { "anchor" }, Pov6IslandServices.Services)
                    .Any(name => file == name + ".json" || file == name + ".json.bak")) throw new InvalidDataException("Island identity original path is unsupported.");
                string path = Path.Combine(committedRoot, "originals", file);
                if (!File.Exists(path) || new FileInfo(path).Length > 512L * 1024L || Hash(File.ReadAllText(path)) != (string)row["sha"]) throw new InvalidDataException("Island identity original is missing or changed; no rebind was made.");
            }
            // The backups must include anchor.json and the .json file of every manifest actor. The
            // .bak files are optional.
            if (!retained.Contains("anchor.json") || committedActors.Properties().Any(row => !retained.Contains(row.Name + ".json"))) throw new InvalidDataException("Island logical identity lacks required original evidence.");
            // Both delivery services persist receipt state, so their continuity
            // claim must be as exact as the gambler's stock proof.
            // Only exact gambler/courier incarnation intents use this path; an
            // ordinary partial first creation still keeps every original unchanged.
            if (!unusable.Contains("ragn") && problems.ContainsKey("ragn") &&
                found.TryGetValue("ragn", out ZDO restoredRagn) && states.TryGetValue("ragn", out ActorState restoredRagnState))
            {
                try
                {
                    states["ragn"] = PrepareRestoredRagnRebind(anchor, restoredRagn, restoredRagnState, transaction,
                        states.Values, found.Values, completeRagnCensus && completeIslandCensus);
                    problems.Remove("ragn");
                }
                catch (Exception error) { problems["ragn"] = error.GetBaseException().Message; }
            }
            // The hallvard counterpart needs only the island census to be complete. It likewise
            // swaps in the prepared state when it succeeds.
            if (!unusable.Contains("hallvard") && problems.ContainsKey("hallvard") &&
                found.TryGetValue("hallvard", out ZDO hallvard) && states.TryGetValue("hallvard", out ActorState box))
            {
                try { states["hallvard"] = PrepareHallvardRebind(hallvard, box, transaction, states.Values, found.Values, completeIslandCensus); problems.Remove("hallvard"); }
                catch (Exception error) { problems["hallvard"] = error.GetBaseException().Message; }
            }
            // The restoring pass records its exact restore intent before the
            // native gambler is recreated.
            if (pendingRagnRestore != null && !unusable.Contains("ragn"))
            {
                try
                {
                    // The restore intent is written before restoreRagn runs, so the recreation
                    // always has a recorded reason on disk.
                    WriteExactOnce(Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json"),
                        RestoreIntentFor(pendingRagnRestore, UnusedRagnFields(anchor)));
                    ZDO restored = restoreRagn();
                    // Adding the restored ZDO to found lets the tagging loop index found["ragn"].
                    // If restore fails, ragn gets a problem and the loop skips him.
                    found.Add("ragn", restored);
                    // The recreated actor must pass the same contents checks against the saved
                    // receipt as any existing actor.
                    if (ActorContentsProblem(restored, pendingRagnRestore, "ragn").Length != 0)
                        throw new InvalidDataException("Restored gambler differs from his exact settled receipt; evidence retained.");
                    Debug.Log("Beyond restored the gambler's exact settled native service; canonical identity, trade frontier and receipts were retained.");
                }
                catch (Exception error) { problems["ragn"] = error.GetBaseException().Message; }
            }
            // Proof must be durable before the single retryable ZDO rebind.
            JObject tx = new JObject { ["schema"] = 1, ["world"] = ZNet.instance.GetWorldUID(), ["anchorUser"] = anchor.m_uid.UserID, ["anchorId"] = anchor.m_uid.ID, ["actors"] = new JObject() };
            // Starts true when the anchor is not yet linked. Any actor lacking the schema tag,
            // carrying a different logical address or linked from a different uid also sets it.
            bool intentChanged = !anchorLinksCurrent;
            foreach (KeyValuePair<string, ActorState> row in states)
            {
                // A destructively retired service preserves its evidence but does not publish a
                // stock-like anchor link; replacement remains impossible without explicit intent.
                if (retiredServices.Contains(row.Key) || problems.ContainsKey(row.Key)) continue;
                // Already-correct records remain untouched.
                ZDO actor = found[row.Key]; ZDOID legacy = anchor.GetZDOID("mellarel.beyond.pov6.island." + row.Key);
                intentChanged |= actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0) != 1 || !SameActor(actor, row.Value.actorUser, row.Value.actorId) ||
                    legacy != actor.m_uid;
                // Keeps the previous anchor link and the native fingerprint beside the new
                // address, so the recorded transition can be compared on a retry.
                tx["actors"][row.Key] = new JObject { ["user"] = actor.m_uid.UserID, ["id"] = actor.m_uid.ID,
                    ["previousUser"] = legacy.UserID, ["previousId"] = legacy.ID, ["native"] = row.Value.native };
            }
            if (intentChanged)
            {
                // The hash covers the compact serialization of every field, so an identical retry
                // of the same transition names the same evidence file.
                string txHash = Hash(tx.ToString(Formatting.None));
                // A legacy whole-file transaction is not enough to authorize identity mutation.
                // Bind the exact backed-up transition to this attempt before touching ZDOs.
                WriteExactOnce(Pov67ResetEvidencePaths.Binding(committedRoot, txHash), tx);
                // The anchor is tagged first, then each bindable actor is tagged and the anchor's
                // service link is pointed at that actor's native uid.
                TagIdentity(anchor, (long)anchorData["user"], (uint)anchorData["id"]);
                foreach (KeyValuePair<string, ActorState> row in states)
                {
                    if (retiredServices.Contains(row.Key) || problems.ContainsKey(row.Key)) continue;
                    ZDO actor = found[row.Key]; TagIdentity(actor, row.Value.actorUser, row.Value.actorId);
                    anchor.Set("mellarel.beyond.pov6.island." + row.Key, actor.m_uid);
                }
            }
            // CheckAnchor runs even when nothing changed. The returned problems, discovery errors
            // included, is empty only if every service bound.
            CheckAnchor(anchor);
            return problems;
        }
        /// <summary>
        /// Tries the actor at the client's waiting request address first and accepts it only if its
        /// prefab matches the packet's service and its logical identity equals the packet's
        /// address. Otherwise it falls back to the ZDO at the packet's own address under the same
        /// two tests, and returns null when neither passes.
        /// </summary>
        private static ZDO ActorFor(Packet packet)
        {
            Request waiting = _clientWaiting;
            ZDO actor = waiting == null ? null : ZDOMan.instance.GetZDO(new ZDOID(waiting.actorUser, waiting.actorId));
            // Prefer the current exact pending incarnation over the preserved immutable service packet.
            if (actor != null && Pov6IslandServices.Matches(actor, packet.service) && SameActor(actor, packet.actorUser, packet.actorId)) return actor;
            actor = ZDOMan.instance.GetZDO(new ZDOID(packet.actorUser, packet.actorId));
            if (actor == null || !Pov6IslandServices.Matches(actor, packet.service) || !SameActor(actor, packet.actorUser, packet.actorId)) return null;
            return actor;
        }

        /// <summary>
        /// Serializes position and rotation as seven flat numbers. ReadLayoutPose expects exactly
        /// these keys.
        /// </summary>
        static JObject LayoutPose(Vector3 position, Quaternion rotation)
        {
            return new JObject { ["x"] = position.x, ["y"] = position.y, ["z"] = position.z,
                ["qx"] = rotation.x, ["qy"] = rotation.y, ["qz"] = rotation.z, ["qw"] = rotation.w };
        }

        /// <summary>
        /// Throws when the token is not an object or any of the seven keys is missing. Position
        /// must be finite and inside SharedTraderHubSpace.
        /// </summary>
        static void ReadLayoutPose(JToken data, out Vector3 position, out Quaternion rotation)
        {
            JObject pose = data as JObject;
            float Number(string key) { float? value = (float?)pose[key];
                if (!value.HasValue) throw new InvalidDataException("Island layout pose is missing " + key + ".");
                return value.Value; }
            if (pose == null) throw new InvalidDataException("Island layout has no supported pose.");
            position = new Vector3(Number("x"), Number("y"), Number("z"));
            rotation = new Quaternion(Number("qx"), Number("qy"), Number("qz"), Number("qw"));
            // This is the squared length. It must lie within 0.01 of 1. For example, w = 0.995
            // with other components 0 gives 0.990025 and passes, while w = 0.99 gives 0.9801 and
            // is rejected.
            float quaternionLength = rotation.x * rotation.x + rotation.y * rotation.y +
                rotation.z * rotation.z + rotation.w * rotation.w;
            if (float.IsNaN(position.x) || float.IsInfinity(position.x) || float.IsNaN(position.y) || float.IsInfinity(position.y) || float.IsNaN(position.z) || float.IsInfinity(position.z) || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(position) ||
                float.IsNaN(quaternionLength) || float.IsInfinity(quaternionLength) || Mathf.Abs(quaternionLength - 1f) > 0.01f)
                throw new InvalidDataException("Island layout pose is outside its supported native bounds.");
            // The accepted rotation is normalized, so later angle comparisons see a unit
            // quaternion.
            rotation = rotation.normalized;
        }

        /// <summary>
        /// Both poses go through full validation first, so an invalid pose throws rather than
        /// returning false. Positions must be within 0.01 units of each other.
        /// </summary>
        static bool SameLayoutPose(JToken left, JToken right)
        {
            ReadLayoutPose(left, out Vector3 leftPosition, out Quaternion leftRotation);
            ReadLayoutPose(right, out Vector3 rightPosition, out Quaternion rightRotation);
            return Vector3.Distance(leftPosition, rightPosition) <= .01f && SameLayoutRotation(leftRotation, rightRotation);
        }

        static bool SameLayoutRotation(Quaternion actual, Quaternion expected)
        {
            // Quaternion.Angle is in degrees, so matching rotations must agree within 0.05°.
            if (Quaternion.Angle(actual, expected) <= .05f) return true;
            // Historical records may contain the display rotation Unity reports for
            // an affected disk. Accept only that exact native reinterpretation.
            Vector3 euler = expected.eulerAngles;
            // The expected rotation's Euler angles are mapped through DiskEuler and compared
            // against the same 0.05° tolerance.
            var disk = Beyond.Core.IslandLayoutRotationRules.DiskEuler(euler.x, euler.y, euler.z);
            return Quaternion.Angle(actual, Quaternion.Euler(disk.Item1, disk.Item2, disk.Item3)) <= .05f;
        }

        /// <summary>
        /// The live actor must be within 0.01 units of the start or target position and have a
        /// rotation matching the start or target rotation. The two tests are independent, so start
        /// position with target rotation also passes.
        /// </summary>
        static void RequireResumablePose(ZDO actor, JToken before, JToken target)
        {
            ReadLayoutPose(before, out Vector3 startPosition, out Quaternion startRotation);
            ReadLayoutPose(target, out Vector3 destination, out Quaternion destinationRotation);
            bool resumable = Vector3.Distance(actor.GetPosition(), startPosition) <= .01f
                || Vector3.Distance(actor.GetPosition(), destination) <= .01f;
            bool rotationResumable = SameLayoutRotation(actor.GetRotation(), startRotation)
                || SameLayoutRotation(actor.GetRotation(), destinationRotation);
            if (!resumable || !rotationResumable) throw new InvalidDataException("Island service pose changed outside its retained layout; no automatic replacement.");
        }
    }
}
