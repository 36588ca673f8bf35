/*
 * Adopts an island that already exists in the live world into file-backed records, and resumes an
 * island setup whose anchor receipt is missing. AdoptNativeIsland works in stages across repeated
 * calls. The first call freezes an intent file listing every actor's old and new identity, a
 * serialized snapshot and a baseline state. Later calls check the world against that intent and
 * write one missing record file per call. Once every record exists, it tags the actors'
 * identities, links them from the anchor and writes a completion file. The other methods are the
 * path guards, census checks and validators these stages share, plus ResumeAnchorBirth, which
 * re-records an untouched anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beyond.Plugin.World;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Beyond.Plugin.Integration {
    internal static partial class Pov6IslandTransactions {
        private static ZDO _nativeAnvilActor;
        private const string AnvilCompletedKey = "mellarel.beyond.native-anvil.completed.v1";
        private static System.Collections.Generic.IEnumerator<string> _anvilCompleted;
        private static string _anvilScanHead;
        private static int _ackVersion;
        private static int _retirementTurn;
        private static System.Collections.Generic.IEnumerator<string> _ownerCompleted;
        private static System.Collections.Generic.IEnumerator<string> _hostCompleted;
        private static string _ownerScanRaw;
        private static string _hostScanVersion;
        private static long _completionWorld;
        private static long _completionOwner;
        private const string AskRpc = "Beyond_Pov6IslandAsk";
        private const string ReplyRpc = "Beyond_Pov6IslandReply";
        private static ZRoutedRpc _registered;
        private static bool _busy;
        private static float _requestUntil;
        private static Request _clientWaiting;
        private static long _clientWorld;
        private static Packet _receiving;
        // Prefab-family owners may answer only from loaded zones they own. Population returns false otherwise.
        internal static Func<ZDO, bool> LocalAllowed;
        // Pure current-view context.
        internal static Func<ZDO, string> LocalContext;
        // Legacy projection of the validated canonical identity; never a second Valheim ZDOID.
        private const string Identity = "mellarel.beyond.pov6.island.identity.";
        private const int MaximumJson = 512 * 1024;
        private const string ReceiptPrefix = "mellarel.beyond.pov6.service.";
        // The deployed population, transport and factory protocol. New islands cannot request another value.
        internal const int IslandEpoch = 67;
        private static long _selectedWorld;
        private static float _nextStorageWarning;
        /// <summary>
        /// Intent file, resolved under WorldDirectory each time it is read; its existence alone is
        /// what AdoptionStarted reports.
        /// </summary>
        private static string AdoptionPath { get { return Path.Combine(WorldDirectory, "adopt.json"); } }
        /// <summary>
        /// Completion file; it holds only a hash of the intent and the world id, so it shows that
        /// the intent was carried out.
        /// </summary>
        private static string AdoptionDone { get { return Path.Combine(
            WorldDirectory, "adopt-done.json"); } }
        // A prepared file becomes the one source of truth after a restart or host change.
        internal static bool AdoptionStarted { get { return File.Exists(AdoptionPath); } }
        // Only the final complete census may preserve naming on a brand-new world.
        internal static bool AdoptNativeIsland(ZDO anchor, Dictionary<string, ZDO> found,
                                               bool complete, bool unbound) {
            // Adoption runs only on the server, at the deployed epoch, with a complete census and
            // no unbound gambler. The found map must give the very anchor passed in under the key
            // "anchor"; any failure throws before a file is touched.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || SelectedEpoch !=
                IslandEpoch || !complete || unbound || !found.TryGetValue("anchor", out ZDO primary) ||
                primary != anchor) {
                throw new InvalidDataException(
                    "Native island adoption needs complete unique island and displaced-trader censuses.");
            }
            // Each guard call also vets the .tmp and .bak siblings of the path, so a leftover
            // temporary or backup file is examined before any existence check.
            GuardAdoptionPath(AdoptionPath);
            GuardAdoptionPath(AdoptionDone);
            RequirePrimaryForFamily(AdoptionPath);
            RequirePrimaryForFamily(AdoptionDone);
            // First stage: with no intent on disk, build and freeze one. Nothing in the world is
            // changed in this stage.
            if (!File.Exists(AdoptionPath)) {
                // A count of 1 means only the anchor was found, and there is no service record to
                // adopt alongside it.
                if (found.Count < 2) {
                    throw new InvalidDataException(
                        "Native island adoption requires an existing service record.");
                }
                // A store that already holds anchor birth evidence means the island has receipts,
                // and a native baseline must not overwrite them.
                if (!AnchorBirthStoreAbsent()) {
                    throw new InvalidDataException(
                        "Existing island receipts cannot be replaced by a native baseline.");
                }
                foreach (string service in found.Keys) {
                    GuardAdoptionPath(Path.Combine(WorldDirectory, service + ".json"));
                    GuardAdoptionPath(CreatedOriginalPath(service));
                    GuardAdoptionPath(CreatedIdentityPath(service));
                }
                // Canonical addresses are keyed by service name with ordinal comparison. They
                // supply the old user and id for each actor and the pool that new identities must
                // avoid.
                var addresses = found.ToDictionary(pair => pair.Key, pair => CanonicalAddress(pair.Value),
                    StringComparer.Ordinal);
                // Two services that resolve to one canonical address give 1 distinct value for 2
                // entries, so the census is refused. The same test is applied to the native uids.
                if (addresses.Values.Distinct().Count() != found.Count ||
                    found.Values.Select(actor => actor.m_uid).Distinct().Count() != found.Count) {
                    throw new InvalidDataException(
                        "Native island adoption found duplicate canonical or native actor identities; originals retained.");
                }
                var newActors = new JObject();
                // Actors are handled in ordinal service order, so the intent lists them in that
                // order, and each new draw is checked against the entries already written.
                foreach (KeyValuePair<string, ZDO> pair in found.OrderBy(pair => pair.Key,
                         StringComparer.Ordinal)) {
                    ValidateAdoptionActor(anchor, pair.Value, pair.Key);
                    var old = addresses[pair.Key];
                    long user = old.user;
                    uint id = old.id;
                    int serviceIndex = Array.IndexOf(Pov6IslandServices.Services, pair.Key);
                    // Services at indexes 0 to 3 of Pov6IslandServices.Services get fresh
                    // authority. Every other service, and any name not in the list (index -1),
                    // keeps its old user and id.
                    if (serviceIndex >= 0 && serviceIndex < 4) {
                        do {
                            // Bytes 0 to 7 of a fresh GUID become the user and bytes 8 to 11 the
                            // id. The loop draws again if either is zero, or if the user matches
                            // any old address or any new user already assigned.
                            Byte[] v4Bytes = Guid.NewGuid().ToByteArray();
                            user = BitConverter.ToInt64(v4Bytes, 0);
                            id = BitConverter.ToUInt32(v4Bytes, 8);
                        } while (user == 0 || id == 0 || addresses.Values.Any(value => value.user == user) ||
                                 newActors.Properties().Any(row => (long)row.Value["user"] == user));
                    }
                    // The full serialized actor is kept as base64, so the intent holds the
                    // original actor as well as the identities it was given.
                    var snapshot = new ZPackage();
                    pair.Value.Serialize(snapshot);
                    // Each row has exactly nine properties. The second stage refuses any row whose
                    // count is not nine or whose snapshot is not a non-empty string.
                    newActors[pair.Key] = new JObject {
                        ["oldUser"] = old.user,
                        ["oldId"] = old.id,
                        ["user"] = user,
                        ["id"] = id,
                        ["nativeUser"] = pair.Value.m_uid.UserID,
                        ["nativeId"] = pair.Value.m_uid.ID,
                        ["snapshot"] = snapshot.GetBase64(),
                        ["position"] = pair.Value.GetPosition().ToString("R"),
                        ["state"] = pair.Key == "anchor" ? AdoptionAnchor(anchor, user, id) :
                            JObject.FromObject(new Pov6IslandTransactions.ActorState {
                                world = ZNet.instance.GetWorldUID(),
                                epoch = SelectedEpoch,
                                service = pair.Key,
                                actorUser = user,
                                actorId = id,
                                native = Fingerprint(pair.Value),
                                challenge = Guid.NewGuid().ToString("N")
                            })
                    };
                }
                // A service the anchor still links to but that was not found is frozen as missing.
                // That is allowed only if the evidence rules permit it and none of its retired
                // record files exist.
                var newMissing = new JObject();
                foreach (string service in Pov6IslandServices.Services) {
                    if (!found.ContainsKey(service) &&
                        anchor.GetZDOID("mellarel.beyond.pov6.island." + service) != ZDOID.None) {
                        ZDOID link = anchor.GetZDOID("mellarel.beyond.pov6.island." + service);
                        if (!IslandAdoptionEvidence.CanFreezeMissing(service, complete, unbound,
                            false, link.UserID, link.ID)) {
                            throw new InvalidDataException(
                                "Native island adoption is missing linked " + service +
                                "; no replacement was made.");
                        }
                        RequireAbsentRetiredFamilies(service);
                        newMissing[service] = new JObject { ["linkUser"] = link.UserID, ["linkId"] = link.ID };
                    }
                }
                // Schema 1 marks an intent with no missing services and schema 2 one that carries
                // a missingRetired section.
                var doneMarker = new JObject {
                    ["schema"] = newMissing.Count == 0 ? 1 : 2,
                    ["world"] = ZNet.instance.GetWorldUID(),
                    ["epoch"] = SelectedEpoch,
                    ["scope"] = "current-native-baseline-new-merchant-authority-no-history-replay",
                    ["actors"] = newActors
                };
                if (newMissing.Count != 0) {
                    doneMarker["missingRetired"] = newMissing;
                }
                // Written once; the false result leaves all further work to a later call, which
                // takes the second-stage path.
                PublishAdoption(AdoptionPath, doneMarker);
                return false;
            }
            // Second stage: the frozen intent must be for this world and epoch, and its missing
            // list must fit the current census.
            JObject intent = CompletionRead<JObject>(AdoptionPath);
            if (!IslandAdoptionEvidence.Intent(intent, ZNet.instance.GetWorldUID(), SelectedEpoch,
                    out JObject actors, out JObject missing) ||
                !IslandAdoptionEvidence.CensusMatches(missing, found.Keys)) {
                throw new InvalidDataException(
                    "Native island adoption intent differs from this complete census; originals retained.");
            }
            // The missing services' retired record files are checked again on every pass, not only
            // when the intent was frozen.
            foreach (JProperty service in missing.Properties()) {
                RequireAbsentRetiredFamilies(service.Name);
            }
            bool completedIntent = File.Exists(AdoptionDone);
            // The expected completion ties itself to the intent by hashing the intent's JSON text.
            // A different intent gives a different hash, and the DeepEquals check below then
            // fails.
            var completion = new JObject {
                ["schema"] = 1,
                ["intent"] = Hash(Json(intent)),
                ["world"] = ZNet.instance.GetWorldUID()
            };
            // An existing completion file must match exactly; otherwise it belongs to some other
            // intent.
            if (completedIntent && !JToken.DeepEquals(CompletionRead<JObject>(AdoptionDone), completion)) {
                throw new InvalidDataException(
                    "Native island adoption completion differs from its frozen intent.");
            }
            // The adoption is already complete when, for each row, the actor is absent, already
            // carries the frozen identity, or is "ragn" with its rebind finished. Then nothing is
            // rewritten.
            if (completedIntent && actors.Properties().All(row => !found.TryGetValue(row.Name,
                    out ZDO current) || SameActor(current, (long)row.Value["user"],
                    (uint)row.Value["id"]) || row.Name == "ragn" &&
                    CompletedRagnRebindIdentity(current, (long)row.Value["user"],
                        (uint)row.Value["id"]))) {
                return true;
            }
            // A rerun with the same census must see the same set of actors, so the counts have to
            // match before each actor is checked.
            if (actors.Count != found.Count) {
                throw new InvalidDataException(
                    "An unfinished native island adoption has a differing actor census; originals retained.");
            }
            foreach (KeyValuePair<string, ZDO> pair in found) {
                if (!(actors[pair.Key] is JObject prepared) || prepared.Count != 9 ||
                    prepared["snapshot"]?.Type != JTokenType.String ||
                    string.IsNullOrEmpty((string)prepared["snapshot"])) {
                    throw new InvalidDataException(
                        "Native island adoption lacks its preserved original actor.");
                }
                ValidateAdoptionActor(anchor, pair.Value, pair.Key);
                long oldUser = (long)prepared["oldUser"];
                long user = (long)prepared["user"];
                uint oldId = (uint)prepared["oldId"];
                uint id = (uint)prepared["id"];
                // The identity facets now on the actor must be a state the rules allow between the
                // frozen old and new targets. This lets a rerun after a partial tagging pass still
                // be accepted.
                if (!Pov6IslandIdentityRules.AdoptionTransition(ZNet.instance.GetWorldUID(), oldUser,
                    oldId, user, id, pair.Value.GetInt(Identity + "schema"),
                    pair.Value.GetLong(Identity + "world"), pair.Value.GetLong(Identity + "user"),
                    pair.Value.GetLong(Identity + "id"))) {
                    throw new InvalidDataException(
                        "Native island adoption identity changed outside its frozen old/new targets.");
                }
                var state = (JObject)prepared["state"];
                int trader = Array.IndexOf(Pov6IslandServices.Services, pair.Key);
                bool displacedTrader = trader >= 0 && trader < 4;
                // Example: a non-trader row with old user 5 and new user 5 but a changed id fails.
                // So does a trader row whose new user still equals its old user.
                if (!displacedTrader && (user != oldUser || id != oldId) ||
                    displacedTrader && user == oldUser) {
                    throw new InvalidDataException(
                        "Native island adoption has an invalid trader/private-station authority target.");
                }
                // The anchor's state is the plain object built by AdoptionAnchor, so it is checked
                // field by field rather than as an ActorState.
                if (pair.Key == "anchor") {
                    if (AnchorMetadata(pair.Value, state) && state["user"]?.Value<long?>() == user &&
                        state["id"]?.Value<uint?>() == id) {
                        continue;
                    }
                    throw new InvalidDataException(
                        "Native island adoption anchor baseline differs from its retained authority.");
                }
                var prep = state.ToObject<ActorState>() ?? throw new InvalidDataException(
                    "Native island actor baseline is empty.");
                // A baseline is accepted only in its freshly built form: schema 2, both sequences
                // zero, no pending or last-done entry, no extra data, the frozen identity, and
                // actor contents with no reported problem.
                if (prep.schema != 2 || prep.sequence != 0 || prep.retiredSequence != 0 ||
                    prep.pending != null || prep.lastDone != null ||
                    prep.extra?.Count > 0 || prep.actorUser != user || prep.actorId != id ||
                    ActorContentsProblem(pair.Value, prep, pair.Key).Length != 0) {
                    throw new InvalidDataException(
                        "Native island actor baseline is not its exact fresh authority and current property; no publication or rebind was made.");
                }
            }
            // Each actor gets three records: its service file and its created-original file, both
            // holding the frozen state, plus an identity record that holds the new identity and a
            // hash of that state.
            var targets = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JProperty article in actors.Properties()) {
                var state = (JObject)article.Value["state"];
                string service = article.Name;
                targets.Add(Path.Combine(WorldDirectory, service + ".json"), state);
                targets.Add(CreatedOriginalPath(service), state);
                targets.Add(CreatedIdentityPath(service), new JObject {
                    ["schema"] = 1,
                    ["world"] = ZNet.instance.GetWorldUID(),
                    ["service"] = service,
                    ["user"] = article.Value["user"],
                    ["id"] = article.Value["id"],
                    ["original"] = Hash(Json(state))
                });
            }
            // The known set compares paths without regard to case, so a file named only in
            // different letter case still counts as expected.
            var known = new HashSet<string>(targets.Keys, StringComparer.OrdinalIgnoreCase) {
                AdoptionPath,
                AdoptionDone
            };
            // The whole world directory is scanned first. Any file outside the expected set stops
            // the adoption, including a stray .tmp.
            CheckAdoptionContents(WorldDirectory, known, 0);
            // At most one record is written per call. A missing file is published and the method
            // returns false. A file that already exists must equal its frozen value, so reruns can
            // carry on after an interrupted write.
            foreach (KeyValuePair<string, JObject> pair in targets) {
                GuardAdoptionPath(pair.Key);
                if (!File.Exists(pair.Key)) {
                    PublishAdoption(pair.Key, pair.Value);
                    return false;
                }
                if (!JToken.DeepEquals(CompletionRead<JObject>(pair.Key), pair.Value)) {
                    throw new InvalidDataException(
                        "Native island adoption publication differs from its frozen baseline; original retained.");
                }
            }
            // Fixed identity facts last. They never replace native authority, and ZDOExtraData writes each facet only when unequal.
            foreach (JProperty article in actors.Properties()) {
                // Identity tags are written only after every record file exists. If a run stops
                // before this point, the actors still show only their native identity.
                TagIdentity(found[article.Name], (long)article.Value["user"],
                    (uint)article.Value["id"]);
            }
            // The anchor's link for each service is set to that actor's native uid, which the
            // adoption leaves as it was.
            foreach (JProperty article in actors.Properties().Where(row => row.Name != "anchor")) {
                anchor.Set("mellarel.beyond.pov6.island." + article.Name, found[article.Name].m_uid);
            }
            // The completion file is written last, so its presence means every earlier step has
            // finished.
            PublishAdoption(AdoptionDone, completion);
            Debug.Log(
                "Beyond recovered the existing native island baseline. Trader records and property retained; missing historical purchases were not replayed or refunded.");
            return true;
        }
        // Until the source ZDO intentionally disappears, only this frozen post-adoption link worlds oppose replacement.
        private static bool CompletedMissingRetiredAdoption(string service, JObject original = null) {
            // Only a retiring service can be left absent. For any other service the answer is
            // false, without reading the adoption files.
            if (!Pov6IslandServices.RetiringService(service)) {
                return false;
            }
            GuardAdoptionPath(AdoptionPath);
            GuardAdoptionPath(AdoptionDone);
            RequirePrimaryForFamily(AdoptionPath);
            RequirePrimaryForFamily(AdoptionDone);
            // Without both the intent and its completion, no adoption has frozen this service as
            // missing.
            if (!File.Exists(AdoptionPath) || !File.Exists(AdoptionDone)) {
                return false;
            }
            var intent = CompletionRead<JObject>(AdoptionPath);
            if (!IslandAdoptionEvidence.Intent(intent, ZNet.instance.GetWorldUID(), SelectedEpoch,
                    out _, out JObject missing)) {
                throw new InvalidDataException(
                    "Native island adoption witness is unsupported; originals retained.");
            }
            // A service not listed as missing in the intent has no adoption witness, so the answer
            // is false rather than an exception.
            if (!missing.ContainsKey(service)) {
                return false;
            }
            RequireAbsentRetiredFamilies(service);
            // Callers may pass the anchor record they already loaded; otherwise anchor.json is
            // read from the world directory.
            if (original == null) {
                original = Read<JObject>(Path.Combine(WorldDirectory, "anchor.json"));
            }
            // The intent, the completion, the anchor record and the intent's hash must all agree
            // that this service was left absent at adoption.
            if (!IslandAdoptionEvidence.CanLeaveAbsent(intent, CompletionRead<JObject>(AdoptionDone),
                    original, ZNet.instance.GetWorldUID(), SelectedEpoch, service,
                    Hash(Json(intent)))) {
                throw new InvalidDataException(
                    "Missing retired island service differs from its completed native adoption witness; originals retained.");
            }
            return true;
        }
        /// <summary>
        /// Requires a retiring service that has none of its six record families on disk. An active
        /// service throws straight away, because no record files can stand in for it.
        /// </summary>
        private static void RequireAbsentRetiredFamilies(string service) {
            if (!Pov6IslandServices.RetiringService(service)) {
                throw new InvalidDataException(
                    "An active island service cannot use an absent retired baseline.");
            }
            IslandAdoptionEvidence.RequireAbsentFamilies(new[] {
                ActorPath(service),
                CreatedIdentityPath(service),
                CreatedOriginalPath(service),
                Path.Combine(WorldDirectory, "identity-v1", "originals", service + ".json"),
                Path.Combine(WorldDirectory, service + "-factory-started.json"),
                Path.Combine(WorldDirectory, service + "-retirement-v1.json")
            });
        }
        /// <summary>
        /// Builds the anchor's baseline from its saved origin and level. A missing origin reads as
        /// the zero vector, and ValidateAdoptionActor has already required that origin to be
        /// outdoors.
        /// </summary>
        private static JObject AdoptionAnchor(ZDO anchor, long user, uint id) {
            Vector3 origin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
            return new JObject {
                ["schema"] = 1,
                ["world"] = ZNet.instance.GetWorldUID(),
                ["epoch"] = SelectedEpoch,
                ["user"] = user,
                ["id"] = id,
                ["level"] = anchor.GetInt("mellarel.beyond.pov6.island.level"),
                ["x"] = origin.x,
                ["y"] = origin.y,
                ["z"] = origin.z
            };
        }
        /// <summary>
        /// Checks that an actor was set up for this island: persistent, schema 1, the current
        /// epoch, its own service name, an outdoor origin and an anchor level from 1 to 1000. For
        /// world uid 42 and service x, the required pt.enc.id is "beyond-island:42:pov67:x", with
        /// the number written in invariant culture.
        /// </summary>
        private static void ValidateAdoptionActor(ZDO anchor, ZDO actor, string service) {
            const string p = "mellarel.beyond.pov6.island.";
            // A native actor may only gain the fixed identity extension, never bind another island by createdEpoch.
            Vector3 origin = anchor.GetVec3(p + "origin", Vector3.zero);
            if (!actor.Persistent || actor.GetInt(p + "schema") != 1 ||
                actor.GetInt(p + "epoch") != SelectedEpoch ||
                actor.GetString(p + "service") != service ||
                !SharedTraderHubSpace.Outdoor(origin) ||
                anchor.GetInt(p + "level") is < 1 or > 1000) {
                throw new InvalidDataException(
                    "Native island baseline has unsupported world/epoch/setup metadata: " + service);
            }
            // The anchor must be the hall map shop prefab and stand inside the hub. Every other
            // actor must match its service and be ready or waiting. Its origin must equal the
            // anchor's exactly, and every service except ragn must be positioned inside the hub.
            if (service == "anchor") {
                if (actor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode() ||
                    !SharedTraderHubSpace.Contains(actor.GetPosition())) {
                    throw new InvalidDataException(
                        "Native island baseline anchor has differing prefab or placement.");
                }
            } else if (!Pov6IslandServices.Matches(actor, service) ||
                       actor.GetString(p + "phase") is not ("ready" or "waiting") ||
                       !actor.GetVec3(p + "origin", Vector3.zero).Equals(origin) ||
                       actor.GetInt("pt.enc.lvl") is < 1 or > 1000 ||
                       actor.GetString("pt.enc.id") !=
                           "beyond-island:" + ZNet.instance.GetWorldUID().ToString(
                               CultureInfo.InvariantCulture) + ":pov67:" + service ||
                       service != "ragn" &&
                       !SharedTraderHubSpace.Contains(actor.GetPosition())) {
                throw new InvalidDataException(
                    "Native island baseline actor relationship is unsupported: " + service);
            }
        }
        /// <summary>
        /// Validates a path together with its .tmp and .bak forms, and rejects links on all three,
        /// so temporary and backup siblings are held to the same rules.
        /// </summary>
        private static void GuardAdoptionPath(string path) {
            foreach (string suffix in new[] { "", ".tmp", ".bak" }) {
                RecoveryFilePaths.Validate(path + suffix);
                StoragePathGuard.RejectLinks(path + suffix);
            }
        }
        /// <summary>
        /// Writes through IslandAnchorBirthEvidence.WriteOnce after guarding, so the adoption files
        /// and records use the same one-time write as the anchor birth evidence.
        /// </summary>
        private static void PublishAdoption(string path, JObject value) {
            GuardAdoptionPath(path);
            IslandAnchorBirthEvidence.WriteOnce(path, Json(value));
        }
        /// <summary>
        /// Walks the directory tree, allowing depth 0 to 4 and throwing at the fifth nested level.
        /// A subdirectory is allowed only if some expected file lies beneath it; a file is allowed
        /// only if it is in the set.
        /// </summary>
        private static void CheckAdoptionContents(string path, HashSet<string> allowed, int depth) {
            if (depth > 4) {
                throw new InvalidDataException(
                    "Unexpected nested native island adoption evidence retained.");
            }
            StoragePathGuard.RejectLinks(path);
            foreach (string entry in Directory.EnumerateFileSystemEntries(path)) {
                StoragePathGuard.RejectLinks(entry);
                if (Directory.Exists(entry)) {
                    // Adding the separator before the prefix test keeps a folder named "a" from
                    // matching an expected file under "ab".
                    if (!allowed.Any(file => file.StartsWith(entry + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))) {
                        throw new InvalidDataException(
                            "Unexpected native island adoption directory retained: " + entry);
                    }
                    CheckAdoptionContents(entry, allowed, depth + 1);
                } else if (!allowed.Contains(entry)) {
                    throw new InvalidDataException(
                        "Interrupted or unknown native island adoption evidence retained: " + entry);
                }
            }
        }
        /// <summary>
        /// Checks the store in the legacy world directory, not in the current one.
        /// </summary>
        internal static bool AnchorBirthStoreAbsent() {
            return IslandAnchorBirthEvidence.StoreAbsent(LegacyWorldDirectory);
        }
        /// <summary>
        /// Applies the same path and link checks to the anchor's service file, identity record and
        /// original record, each with its .tmp and .bak siblings.
        /// </summary>
        internal static void ValidateAnchorBirthPaths() {
            foreach (string path in new[] {
                Path.Combine(WorldDirectory, "anchor.json"),
                CreatedIdentityPath("anchor"),
                CreatedOriginalPath("anchor")
            }) {
                foreach (string suffix in new[] { "", ".tmp", ".bak" }) {
                    RecoveryFilePaths.Validate(path + suffix);
                    StoragePathGuard.RejectLinks(path + suffix);
                }
            }
        }
        /// <summary>
        /// Re-records an anchor whose receipt is missing, but only when the anchor is unchanged
        /// since it was created, so no island state is replayed or reset.
        /// </summary>
        internal static void ResumeAnchorBirth(ZDO anchor, int found, bool completeCensus,
                                              bool unboundGambler) {
            // The census has to prove that the setup never got past the anchor, and the birth
            // store has to be empty.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IslandAnchorBirthEvidence.Census(
                SelectedEpoch, found, completeCensus, unboundGambler) ||
                !AnchorBirthStoreAbsent()) {
                throw new InvalidDataException(
                    "Missing island anchor receipt cannot resume an unproved or occupied setup; native property retained.");
            }
            var origin = anchor.GetVec3(
                "mellarel.beyond.pov6.island.origin", Vector3.zero);
            int level = anchor.GetInt("mellarel.beyond.pov6.island.level");
            // The anchor must sit exactly 2 units below the hub center, with identity rotation and
            // its five setup fields. Its epoch is compared with the IslandEpoch constant, not with
            // the selected epoch.
            if (anchor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode() ||
                !anchor.Persistent || anchor.Type != ZDO.ObjectType.Default || anchor.Distant ||
                !anchor.GetPosition().Equals(SharedTraderHubSpace.Center - Vector3.up * 2f) ||
                !anchor.GetRotation().Equals(Quaternion.identity) ||
                anchor.GetInt("mellarel.beyond.pov6.island.schema") != 1 ||
                anchor.GetString("mellarel.beyond.pov6.island.service") != "anchor" ||
                anchor.GetInt("mellarel.beyond.pov6.island.epoch") != IslandEpoch ||
                level < 1 || level > 1000 || !SharedTraderHubSpace.Outdoor(origin)) {
                throw new InvalidDataException(
                    "Missing island anchor receipt has differing native setup metadata; records retained.");
            }
            // When a connected peer owns the anchor, that peer may still be finishing setup, so
            // this recovery stops. If the owner is not connected, recovery can proceed.
            if (!anchor.IsOwner() && ZNet.instance.GetPeer(anchor.GetOwner()) != null) {
                throw new InvalidDataException(
                    "Unfinished island setup is still owned by another connected peer.");
            }
            // These buffers receive every extra-data collection the anchor has, which lets any
            // field outside the setup fields be detected.
            var floats = default(FastIterableKeyValues<int, float>);
            var vectors = default(FastIterableKeyValues<int, Vector3>);
            var quaternions = default(FastIterableKeyValues<int, Quaternion>);
            var integers = default(FastIterableKeyValues<int, int>);
            var longs = default(FastIterableKeyValues<int, long>);
            var strings = default(FastIterableKeyValues<int, string>);
            var byteArrays = default(FastIterableKeyValues<int, byte[]>);
            ZDOConnection connection = null;
            ZDOExtraData.GetData(anchor.m_uid, ref floats, ref vectors, ref quaternions, ref integers,
                ref longs, ref strings, ref byteArrays, ref connection);
            // Floats, quaternions, longs, byte arrays and a connection are never part of the setup
            // fields, so each one counts against the anchor. For example, a single long makes the
            // count 1.
            int nativeCount = floats.Count + quaternions.Count + longs.Count + byteArrays.Count +
                (connection != null ? 1 : 0);
            // The anchor may hold only integers, vectors and strings whose keys are among the five
            // setup field hashes, and nothing of any other kind.
            if (!IslandAnchorBirthEvidence.OnlyBirthFields(
                    Enumerable.Range(0, integers.Count).Select(index => integers[index].Key),
                    Enumerable.Range(0, vectors.Count).Select(index => vectors[index].Key),
                    Enumerable.Range(0, strings.Count).Select(index => strings[index].Key),
                    nativeCount,
                    "mellarel.beyond.pov6.island.schema".GetStableHashCode(),
                    "mellarel.beyond.pov6.island.epoch".GetStableHashCode(),
                    "mellarel.beyond.pov6.island.level".GetStableHashCode(),
                    "mellarel.beyond.pov6.island.origin".GetStableHashCode(),
                    "mellarel.beyond.pov6.island.service".GetStableHashCode())) {
                throw new InvalidDataException(
                    "Missing island anchor receipt has native identity, links, property or unknown fields; no setup was repeated.");
            }
            // Paths and store are checked again right before writing, because evidence could have
            // appeared during the checks above.
            ValidateAnchorBirthPaths();
            if (!AnchorBirthStoreAbsent()) {
                throw new IOException(
                    "Island setup evidence appeared during recovery; originals retained.");
            }
            // RecordAnchor runs only after every check has passed; the actor data was only read,
            // never changed.
            RecordAnchor(anchor);
            Debug.Log(
                "Beyond resumed the same unused island setup anchor; no service, purchase, inventory or saved progress was reset.");
        }
        /// <summary>
        /// The pending anvil file sits under the character's own data directory for the given
        /// player's id, so each character has its own file.
        /// </summary>
        private static string AnvilPending(Player player) {
            return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island",
                "anvil-pending.json");
        }
    }
}
