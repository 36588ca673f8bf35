/*
 * Moves island service actors to new poses through file-backed intent and completion records, and
 * checks saved identity evidence for private stations and for identity rebinding. RelocateService
 * sends ragn through a chain of layout69, layout71 and layoutRuby20 folders, and anvil through a
 * layout69-then-layout71 pair. Each step runs through ApplyServiceLayout, which writes
 * started.json before moving the ZDO and done.json after it, then stamps the layout number on the
 * actor. When an earlier step is unfinished, that step is replayed and false is returned, so the
 * caller must call again to reach the requested pose. Other members read world-directory JSON
 * under strict bounds and throw InvalidDataException or return false when evidence conflicts.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        internal static bool RelocateService(ZDO actor, Vector3 at, Quaternion rotation)
        {
            ActorState state = State(actor);
            // Anything other than ragn or anvil is rejected before any path is built, so the
            // layout folders below only ever hold these two service names.
            if (state.service != "ragn" && state.service != "anvil") throw new InvalidDataException("Unsupported island layout service.");
            // A pending state returns false without touching layout files; ApplyServiceLayout also
            // refuses in this case, so relocation waits until the pending work is cleared.
            if (state.pending != null) return false;
            // Ragn has its own three-step chain, so only anvil reaches the 69→71 pair below.
            if (state.service == "ragn") return RelocateRagnCorner(actor, at, rotation, state);
            // Service-neutral layout storage cannot distinguish imported Anvil
            // evidence. Every Anvil layout mover must pass through the same
            // primary-or-healthy-sibling custody rule before it creates, resumes,
            // or completes its 69→71 corner pair.
            string old = Path.Combine(WorldDirectory, "layout69", state.service);
            // The pair is ordered: the layout69 folder must be complete before the layout71 folder
            // may be started or finished.
            string old71 = Path.Combine(WorldDirectory, "layout71", state.service);
            string oldIntent = Path.Combine(old, "started.json");
            string oldDone = Path.Combine(old, "done.json");
            string currentIntent = Path.Combine(old71, "started.json");
            string currentDone = Path.Combine(old71, "done.json");
            // All four paths are checked before any existence test, so a failing family check
            // stops the move before any file is read or written.
            RequirePrimaryForFamily(oldIntent);
            RequirePrimaryForFamily(oldDone);
            RequirePrimaryForFamily(currentIntent);
            RequirePrimaryForFamily(currentDone);
            bool old69 = File.Exists(oldIntent);
            // A done.json with no started.json cannot be matched to an intent, so the call throws
            // instead of guessing the earlier pose.
            if (!old69 && File.Exists(oldDone)) throw new InvalidDataException("Previous island layout original is missing; result retained.");
            // Do not publish the current corner's original until its preceding
            // corner has a valid completed result and pose.
            if (File.Exists(currentIntent))
            {
                // A layout71 intent with no layout69 intent skips these checks and resumes
                // layout71 directly; when both exist, the 69 intent must carry this actor's
                // identity and epoch, hold readable before and target poses, and have a matching
                // done record.
                if (old69)
                {
                    JObject priorIntent = Read<JObject>(oldIntent);
                    RequireLayoutIdentity(priorIntent, state.world, state.actorUser, state.actorId, state.service, state.epoch);
                    // The poses are read only to prove they parse; ReadLayoutPose is expected to
                    // throw on a malformed pose, and the values are discarded.
                    ReadLayoutPose(priorIntent["before"], out _, out _); ReadLayoutPose(priorIntent["target"], out _, out _);
                    RequireLayoutDone(oldDone, priorIntent);
                }
            }
            else if (old69)
            {
                // Finish a transaction interrupted after its durable target
                // intent but before the native actor pose changed.
                JObject intent = Read<JObject>(oldIntent);
                RequireLayoutIdentity(intent, state.world, state.actorUser, state.actorId, state.service, state.epoch);
                ReadLayoutPose(intent["target"], out Vector3 oldAt, out Quaternion oldRotation);
                // The 69 step is replayed when its done file is missing or the actor no longer
                // sits at its target. For example, if done.json exists but the actor was moved
                // away, the 69 target is applied again before layout71 can start.
                if (!File.Exists(oldDone) || !SameLayoutPose(LayoutPose(actor.GetPosition(), actor.GetRotation()), intent["target"]))
                {
                    // The result of the replay is ignored, and the call returns false because the
                    // caller's requested pose was not applied this time.
                    ApplyServiceLayout(actor, oldAt, oldRotation, "layout69", 69);
                    return false;
                }
                // Reached only when done.json exists and the actor already sits at the 69 target;
                // the record must still match the intent before layout71 starts.
                RequireLayoutDone(oldDone, intent);
            }
            // Reached in three cases: no 69 intent, a verified 69 chain, or a 71 intent that is
            // being resumed. ApplyServiceLayout enforces that a resumed 71 intent has the same
            // target as the one passed in.
            return ApplyServiceLayout(actor, at, rotation, "layout71", 71);
        }

        private static bool RelocateRagnCorner(ZDO actor, Vector3 at, Quaternion rotation, ActorState state)
        {
            // Identity checks compare against the originally created actor state, not the current
            // one, so a rebound actor still matches intents written before the rebind.
            state = OriginalCreatedState(state);
            // The array order sets the chain order: each present intent must follow a completed
            // earlier intent, but absent steps are skipped, so layout71 may directly follow
            // nothing.
            string[] layouts = { "layout69", "layout71", "layoutRuby20" };
            JObject priorIntent = null; string priorName = ""; bool priorDone = false;
            foreach (string layoutName in layouts)
            {
                string layout = Path.Combine(WorldDirectory, layoutName, "ragn");
                string intentPath = Path.Combine(layout, "started.json");
                string donePath = Path.Combine(layout, "done.json");
                RequirePrimaryForFamily(intentPath);
                RequirePrimaryForFamily(donePath);
                if (!File.Exists(intentPath))
                {
                    // An orphan done.json in any step stops the scan and throws, because its
                    // result cannot be tied to an intent.
                    if (File.Exists(donePath)) throw new InvalidDataException("Island layout original is missing; its result was retained.");
                    continue;
                }
                // Example: layout69 has started.json but no done.json, and layout71 has
                // started.json. The second pass throws here because the earlier step never
                // completed.
                if (priorIntent != null && !priorDone) throw new InvalidDataException("A newer island layout exists before its predecessor completed; originals retained.");
                priorIntent = Read<JObject>(intentPath); priorName = layoutName;
                RequireLayoutIdentity(priorIntent, state.world, state.actorUser, state.actorId, state.service, state.epoch);
                ReadLayoutPose(priorIntent["before"], out _, out _); ReadLayoutPose(priorIntent["target"], out _, out _);
                // After the loop, priorIntent, priorName and priorDone describe the last present
                // intent in chain order, or stay null, "" and false when none exists.
                priorDone = File.Exists(donePath);
                if (priorDone) RequireLayoutDone(donePath, priorIntent);
            }

            // Once a layoutRuby20 intent exists, its stored target wins and the at and rotation
            // arguments are ignored; the step is resumed or re-checked through ApplyServiceLayout.
            if (priorName == "layoutRuby20")
            {
                ReadLayoutPose(priorIntent["target"], out Vector3 rubyAt, out Quaternion rubyRotation);
                return ApplyServiceLayout(actor, rubyAt, rubyRotation, "layoutRuby20", 20);
            }
            // The actor claims layout 20 while no layoutRuby20 intent was found, so the target
            // cannot be recovered and nothing older is replayed.
            if (actor.GetInt("mellarel.beyond.pov6.island.layout", 0) == 20) throw new InvalidDataException("The gambler's corner original is missing; no old layout was replayed.");
            if (priorIntent != null)
            {
                // An unfinished 69 or 71 step is replayed to its own target. The folder name is
                // mapped back to its number, so a pending layout71 stamps 71. The call returns
                // false so the caller retries for the Ruby step.
                if (!priorDone)
                {
                    ReadLayoutPose(priorIntent["target"], out Vector3 pendingAt, out Quaternion pendingRotation);
                    ApplyServiceLayout(actor, pendingAt, pendingRotation, priorName, priorName == "layout69" ? 69 : 71);
                    return false;
                }
                // A completed predecessor is checked against the actor's current pose before a new
                // layoutRuby20 intent is created.
                RequireResumablePose(actor, priorIntent["before"], priorIntent["target"]);
            }
            return ApplyServiceLayout(actor, at, rotation, "layoutRuby20", 20);
        }

        private static void RequireLayoutIdentity(JObject intent, long world, long user, uint id, string service, int epoch)
        {
            // Every identity field must be present and equal; a missing field casts to null, which
            // never equals the expected value, so an old or partial intent fails here.
            if (
                (int?)intent["schema"] != 1 ||
                (long?)intent["world"] != world ||
                (long?)intent["user"] != user ||
                (uint?)intent["id"] != id ||
                (string)intent["service"] != service ||
                (int?)intent["epoch"] != epoch)
                throw new InvalidDataException("Island layout identity differs from its retained original.");
        }

        private static void RequireLayoutDone(string path, JObject intent)
        {
            // Completion is proved only by IslandLayoutCompletion.Matches over the intent and the
            // parsed done record; the file's existence alone is not enough.
            if (!File.Exists(path) || !IslandLayoutCompletion.Matches(intent, Read<JObject>(path)))
                throw new InvalidDataException("Previous island layout is not durably completed; originals retained.");
        }

        private static bool ApplyServiceLayout(ZDO actor, Vector3 at, Quaternion rotation, string layoutFolder, int layout)
        {
            // State is read again here because callers reach this method after replaying earlier
            // steps, and the actor may have changed since their own read.
            ActorState state = State(actor);
            // Returns false instead of throwing, so a replay call from RelocateService on a
            // pending or unsupported actor leaves nothing written.
            if ((state.service != "ragn" && state.service != "anvil") || state.pending != null) return false;
            ActorState originalState = OriginalCreatedState(state);
            string dir = Path.Combine(WorldDirectory, layoutFolder, state.service);
            string intentPath = Path.Combine(dir, "started.json");
            string donePath = Path.Combine(dir, "done.json");
            RequirePrimaryForFamily(intentPath);
            RequirePrimaryForFamily(donePath);
            JObject target = LayoutPose(at, rotation);
            JObject intent;
            if (File.Exists(intentPath))
            {
                intent = Read<JObject>(intentPath);
                // The stored intent must name the original created user and id, so resuming after
                // an identity rebind still matches.
                RequireLayoutIdentity(intent, state.world, originalState.actorUser, originalState.actorId, state.service, state.epoch);
                if (!SameLayoutPose(intent["target"], target))
                    throw new InvalidDataException("Island layout differs from its retained original; no actor was replaced.");
                // The stored target replaces the caller's values, so a resumed move applies
                // exactly the serialized pose, not one rebuilt from the caller's floats.
                ReadLayoutPose(intent["target"], out at, out rotation);
                target = (JObject)intent["target"];
            }
            else
            {
                // A done record without its intent blocks creation of a new intent that would
                // overwrite the link between them.
                if (File.Exists(donePath)) throw new InvalidDataException("Island layout intent is missing; retained result was kept.");
                // The intent captures the starting pose, the target, the native fingerprint and,
                // for anvil only, its property snapshot. These are what later resumes and
                // completion checks compare against.
                intent = new JObject
                {
                    ["schema"] = 1, ["world"] = state.world, ["user"] = originalState.actorUser, ["id"] = originalState.actorId,
                    ["service"] = state.service, ["epoch"] = state.epoch, ["before"] = LayoutPose(actor.GetPosition(), actor.GetRotation()),
                    ["target"] = target, ["native"] = state.native,
                    ["property"] = state.service == "anvil" ? AnvilProperty(actor) : null
                };
                // The intent is written before the actor is moved, so a crash after this line is
                // found and resumed by the next call.
                Write(intentPath, intent, true);
            }
            // The completion record is derived only from the intent, so a retry writes the same
            // result the first attempt would have.
            JObject result = IslandLayoutCompletion.Result(intent);
            bool completed = File.Exists(donePath);
            if (completed && !IslandLayoutCompletion.Matches(intent, Read<JObject>(donePath))) throw new InvalidDataException("Island layout result differs from its original.");
            // A completed Anvil layout may be retried after its correctly
            // recorded ownership movement.
            if (completed && state.service == "anvil")
            {
                Vector3 offset = actor.GetPosition() - SharedTraderHubSpace.Center;
                Quaternion current = actor.GetRotation();
                // Squared quaternion length: (0,0,0,1) gives 1 and passes, while (0,0,0,1.01)
                // gives 1.0201 and fails the 0.01 tolerance. NaN or infinite parts fail the finite
                // test.
                float norm = current.x * current.x + current.y * current.y + current.z * current.z + current.w * current.w;
                if (!IslandServiceCensus.WithinRecoveryBounds(offset.x, offset.y, offset.z) || !float.IsFinite(norm) || Mathf.Abs(norm - 1f) > 0.01f)
                    throw new InvalidDataException("The displaced anvil is outside supported finite recovery bounds; current property retained.");
            }
            else RequireResumablePose(actor, intent["before"], target);
            // Native and property checks against the intent run only before completion; after
            // completion they are skipped, and only the check around the move below still applies.
            if (!completed)
            {
                if (
                    (string)intent["native"] != state.native ||
                    state.service == "anvil" && !JToken.DeepEquals(intent["property"], AnvilProperty(actor)))
                    throw new InvalidDataException("Island property changed during an interrupted layout; originals were retained.");
            }
            // The anvil property is captured right before the move so that the move can be shown
            // to change only pose.
            JObject anvilProperty = state.service == "anvil" ? AnvilProperty(actor) : null;
            actor.SetPosition(at);
            actor.SetRotation(rotation);
            // The fingerprint must still equal the state's native value after SetPosition and
            // SetRotation; if the pose change altered anything the fingerprint covers, done.json
            // is not written.
            if (Fingerprint(actor) != state.native || anvilProperty != null && !JToken.DeepEquals(anvilProperty, AnvilProperty(actor)))
                throw new InvalidDataException("Island property changed during pose-only movement; evidence was retained.");
            // done.json is written before the layout number is set, so a crash between the two
            // leaves a completed record that the next call checks and replays.
            WriteExactOnce(donePath, result);
            // RelocateRagnCorner reads this number to detect a layout 20 claim that has no
            // matching intent.
            actor.Set("mellarel.beyond.pov6.island.layout", layout);
            return true;
        }

        internal static void RefuseRetainedPersonalRuneChestEvidence()
        {
            // Any leftover runechest record, factory marker, created identity or original blocks
            // the call, whether the plain, .bak or .tmp name exists as a file or a directory.
            foreach (string actor in new[] {
                ActorPath("runechest"),
                Path.Combine(WorldDirectory, "runechest-factory-started.json"),
                CreatedIdentityPath("runechest"), CreatedOriginalPath("runechest"),
                Path.Combine(WorldDirectory, "identity-v1", "originals", "runechest.json") })
            {
                StoragePathGuard.RejectLinks(actor);
                foreach (string suffix in new[] { "", ".bak", ".tmp" })
                    if (File.Exists(actor + suffix) || Directory.Exists(actor + suffix))
                        throw new InvalidDataException("Personal runic chest evidence exists without its exact linked world record; originals are retained.");
            }
            string manifestPath = Path.Combine(WorldDirectory, "identity-v1", "manifest.json");
            StoragePathGuard.RejectLinks(manifestPath);
            RequirePrimaryForFamily(manifestPath);
            // A directory at the manifest name or at its .tmp or .bak names makes the manifest
            // unreadable as a file, so the call refuses.
            if (Directory.Exists(manifestPath) || Directory.Exists(manifestPath + ".tmp") || Directory.Exists(manifestPath + ".bak"))
                throw new InvalidDataException("The island identity manifest is unavailable; no personal runic chest was added.");
            // Both the primary manifest and its .bak are checked, and each must independently
            // leave no runechest entry; a missing file is skipped.
            foreach (string suffix in new[] { "", ".bak" })
            if (File.Exists(manifestPath + suffix))
            {
                string path = manifestPath + suffix;
                long length = new FileInfo(path).Length;
                // The length is checked before reading, so an empty or oversized file is rejected
                // without loading it.
                if (length < 1 || length > MaximumJson)
                    throw new InvalidDataException("The island identity manifest exceeds its supported bound.");
                // The decoder throws on invalid UTF-8 bytes instead of substituting, so malformed
                // bytes end the call with an exception.
                string text = File.ReadAllText(path, new UTF8Encoding(false, true));
                if (text.Length > MaximumJson || !PrivateAnvilIdentityProof.StrictTokens(text))
                    throw new InvalidDataException("The island identity manifest has unsupported JSON; originals are retained.");
                // Depth is capped at 32, and date parsing is off so date-like strings stay plain
                // strings.
                using (StringReader textReader = new StringReader(text)) using (JsonTextReader reader = new JsonTextReader(textReader) { MaxDepth = 32, DateParseHandling = DateParseHandling.None })
                {
                    JObject manifest = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                    // After the root object, any further token means extra content follows it, so
                    // the manifest is rejected.
                    if (reader.Read())
                        throw new InvalidDataException("The island identity manifest contains trailing data.");
                    // The manifest must be schema 1 for this world and have an actors object; a
                    // present runechest entry is treated as conflicting evidence.
                    if ((int?)manifest["schema"] != 1 || (long?)manifest["world"] != ZNet.instance.GetWorldUID() ||
                        !(manifest["actors"] is JObject actors) || actors["runechest"] != null)
                        throw new InvalidDataException("The island identity manifest retains conflicting or unsupported personal chest evidence; originals are retained.");
                }
            }
        }

        internal static bool PrivateAccessAddressDistinct(long user, uint id)
        {
            string actor = ActorPath("anvil");
            try
            {
                // No anvil record means nothing can share the address.
                if (!File.Exists(actor)) return true;
                JObject state = Read<JObject>(actor);
                // Returns false only when both saved fields equal the given user and id; a missing
                // field yields null, which counts as distinct. Any read or parse exception also
                // returns true.
                return state["actorUser"]?.Value<long>() != user || state["actorId"]?.Value<uint>() != id;
            }
            catch (Exception) { return true; }
        }

        internal static bool PrivateAnvilIdentityEvidenceMatches(ZDO anchor, ZDO anvil, out string reason)
        {
            return PrivateStationIdentityEvidenceMatches(anchor, anvil, "anvil", out reason);
        }

        internal static bool PrivateStationIdentityEvidenceMatches(ZDO anchor, ZDO station, string stationService, out string reason)
        {
            return ReadPrivateIdentityEvidenceMatches(anchor, station, stationService, out reason);
        }

        internal static bool PrivateAnchorIdentityEvidenceMatches(ZDO anchor, out string reason)
        {
            return ReadPrivateIdentityEvidenceMatches(anchor, null, "runechest", out reason);
        }

        private static bool ReadPrivateIdentityEvidenceMatches(ZDO anchor, ZDO station, string stationService, out string reason)
        {
            // The failure message is set first so that every false return carries it; it is
            // cleared only on the success path.
            reason = "This private station's saved identity evidence conflicts or is interrupted. Originals are retained.";
            // Only anvil and runechest are accepted as the station service; anything else fails
            // the gate.
            if (stationService != "anvil" && stationService != "runechest") return false;
            // Native ZDO failures and world-file races are hostile evidence:
            // report them as an unavailable gate, never as crossed ownership.
            try
            {
                // A trailing separator is appended so that the prefix test needs a full directory
                // match. For example, root "/data/" does not prefix "/data2/anchor.json".
                string identityRoot = Path.GetFullPath(BeyondDataPaths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The anchor is always proved, checked against anchor.json; the station is proved
                // too when one is given, checked against its service file.
                foreach (ZDO proved in station == null ? new[] { anchor } : new[] { anchor, station })
                {
                    string service = ReferenceEquals(proved, anchor) ? "anchor" : stationService;
                    string actorPath = Path.GetFullPath(Path.Combine(WorldDirectory, service + ".json"));
                    if (!actorPath.StartsWith(identityRoot, StringComparison.OrdinalIgnoreCase))
                        return false;
                    // Never follow a link here.
                    StoragePathGuard.RejectLinks(actorPath);
                    // A directory in place of the record, any .tmp entry, or a .bak directory
                    // marks an interrupted or conflicting write, so the gate reports unavailable.
                    if (Directory.Exists(actorPath) || File.Exists(actorPath + ".tmp") ||
                        Directory.Exists(actorPath + ".tmp") || Directory.Exists(actorPath + ".bak")) return false;
                    if (!File.Exists(actorPath))
                    {
                        // A missing record with no backup counts as no evidence and passes; a lone
                        // .bak means a primary was lost, so the gate fails.
                        if (File.Exists(actorPath + ".bak")) return false;
                        continue;
                    }
                    using (FileStream stream = new FileStream(actorPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The length is bounded before the buffer is allocated, so the int cast
                        // that follows cannot overflow.
                        if (stream.Length < 1 || stream.Length > MaximumJson) return false;
                        long length = stream.Length;
                        byte[] bytes = new byte[(int)length];
                        int filled = 0;
                        while (filled < bytes.Length)
                        {
                            int read = stream.Read(bytes, filled, bytes.Length - filled);
                            // A zero-byte read before the buffer fills means the file shrank while
                            // being read.
                            if (read == 0) return false;
                            filled += read;
                        }
                        // An extra byte or a changed length means the file grew or changed while
                        // it was read, so the bytes are not trusted as a single snapshot.
                        if (stream.ReadByte() != -1 || stream.Length != length) return false;
                        string json = new UTF8Encoding(false, true).GetString(bytes);
                        (long user, uint id) address = CanonicalAddress(proved);
                        // Level and origin are always taken from the anchor, even when the station
                        // is being proved, so both records are bound to the same island.
                        Vector3 origin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
                        if (!PrivateAnvilIdentityProof.Matches(json, service, ZNet.instance.GetWorldUID(), SelectedEpoch, address.user, address.id,
                            anchor.GetInt("mellarel.beyond.pov6.island.level", 0), origin.x, origin.y, origin.z)) return false;
                    }
                }
                reason = "";
                return true;
            }
            catch (Exception) { return false; }
        }
        private static string RagnRebindPath => Path.Combine(WorldDirectory, "ragn-recovery-v1", "rebind.json");
        private static string RebindPath(string service)
        {
            // Ragn and hallvard keep their rebind records in separate folders, and any other
            // service throws.
            if (service == "ragn") return RagnRebindPath;
            if (service == "hallvard") return Path.Combine(WorldDirectory, "hr1", "rebind.json");
            throw new InvalidDataException("Unsupported service identity recovery.");
        }
        /// <summary>
        /// Missing identity keys read as 0, so an actor without tags yields all-zero tags.
        /// </summary>
        private static RagnRebindEvidence.Tags IdentityTags(ZDO actor) => new RagnRebindEvidence.Tags(
            actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0), actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0),
            actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0), actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0));
        /// <summary>
        /// Round-trips the state through its JSON form so that it can be compared token by token
        /// with rebind evidence.
        /// </summary>
        private static JObject StateJson(ActorState state) => JObject.Parse(Json(state));
        private static bool EvidenceExists(string path)
        {
            // Path validation and the link check run before the existence test, so a rejected path
            // throws even when nothing exists there.
            RecoveryFilePaths.Validate(path);
            StoragePathGuard.RejectLinks(path);
            try
            {
                // GetAttributes throws when the path is missing, so existence and the directory
                // test come from one call; a directory at the path throws instead of returning
                // false.
                if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new InvalidDataException("Gambler recovery evidence is not a regular file.");
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
        private static JObject RebindJson(string path, int maximum)
        {
            // The size must be between 1 byte and the service-specific maximum before the file is
            // opened.
            if (!EvidenceExists(path) || new FileInfo(path).Length < 1 || new FileInfo(path).Length > maximum) throw new InvalidDataException("Gambler recovery evidence is missing or exceeds its supported bound.");
            // The reader parses strict UTF-8 with depth 32 and no date conversion, matching the
            // manifest rules above.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (StreamReader textReader = new StreamReader(stream, new UTF8Encoding(false, true), false)) using (JsonTextReader reader = new JsonTextReader(textReader) { MaxDepth = 32, DateParseHandling = DateParseHandling.None })
            {
                JObject value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (reader.Read()) throw new InvalidDataException("Trailing gambler recovery evidence is unsupported.");
                return value;
            }
        }
        private static JObject CurrentRagnRebind(bool temporary = false, string service = "ragn")
        {
            // The temporary flag selects the .tmp sibling, which holds a transition that is being
            // written.
            string path = RebindPath(service) + (temporary ? ".tmp" : "");
            if (!EvidenceExists(path))
            {
                // A .bak without its primary throws only for the main record; a missing .tmp is
                // simply absent.
                if (!temporary && EvidenceExists(RebindPath(service) + ".bak")) throw new InvalidDataException("The current gambler identity authority is missing; its retained original is preserved.");
                return null;
            }
            JObject state = RebindJson(path, RagnRebindEvidence.MaximumBytesFor(service));
            // The record must pass RagnRebindEvidence.Valid, and its beforeState must name the
            // same service that was requested, so a hallvard record cannot pass as ragn.
            if (!RagnRebindEvidence.Valid(state) || (string)state["beforeState"]?["service"] != service)
                throw new InvalidDataException("Unsupported service identity authority is retained.");
            return state;
        }
        private static void RequireRebindContext(JObject intent, JObject manifest)
        {
            // Hallvard intents have their own context check; every other intent is checked as
            // ragn.
            if ((string)intent["beforeState"]?["service"] == "hallvard") RequireHallvardRebindContext(intent, manifest);
            else
            {
                // The intent's restoreHash selects which authority is accepted, so a transition
                // made under the restore record is not judged against the adopted original.
                var authority = RagnRebindAuthority(manifest, (string)intent["restoreHash"]);
                if (!RagnRebindEvidence.Context(intent, ZNet.instance.GetWorldUID(), SelectedEpoch,
                    authority.user, authority.id, authority.restoreHash, Hash(File.ReadAllText(Path.Combine(WorldDirectory, "identity-v1", "manifest.json")))) ||
                    authority.canonical && (string)intent["beforeState"]?["native"] != authority.native)
                    throw new InvalidDataException("Ragn identity authority guard failed: canonical baseline or current transition context differs.");
            }
        }
        private static (long user, uint id, string restoreHash, bool canonical, string native) RagnRebindAuthority(JObject manifest, string expectedHash = null)
        {
            if (!(manifest["actors"]?["ragn"] is JObject canonicalActor)) throw new InvalidDataException("The gambler has no canonical identity proof.");
            // A missing or zero user or id in the canonical manifest entry fails the next check.
            long user = (long?)canonicalActor["user"] ?? 0; uint id = (uint?)canonicalActor["id"] ?? 0;
            if (user == 0 || id == 0) throw new InvalidDataException("Ragn canonical identity guard failed: original address is invalid.");
            string restorePath = Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json");
            RequirePrimaryForFamily(restorePath);
            if (File.Exists(restorePath))
            {
                JObject restore = Read<JObject>(restorePath);
                // restore.json must have exactly six properties, and the hash of its compact
                // fields must equal its own native value; one extra key is enough to reject it.
                if (restore.Count != 6 || (int?)restore["schema"] != 1 || (long?)restore["world"] != ZNet.instance.GetWorldUID() ||
                    (long?)restore["user"] != user || (uint?)restore["id"] != id ||
                    !(restore["fields"] is JObject fields) || Hash(fields.ToString(Formatting.None)) != (string)restore["native"])
                    throw new InvalidDataException("Ragn restoration guard failed: retained canonical field proof differs.");
                string retainedHash = Hash(File.ReadAllText(restorePath));
                // The restore record is used when no hash is expected or the expected hash matches
                // this file. Otherwise the adopted original below is tried.
                if (expectedHash == null || expectedHash == retainedHash) return (user, id, retainedHash, true, (string)restore["native"]);
            }
            string path = Path.Combine(WorldDirectory, "identity-v1", "originals", "ragn.json");
            JObject[] backups = (manifest["backups"] as JArray)?.OfType<JObject>().Where(row => (string)row["file"] == "ragn.json").ToArray();
            RequirePrimaryForFamily(path);
            // The manifest must list exactly one ragn.json backup row, and the file's current text
            // hash must equal that row's sha.
            if (backups == null || backups.Length != 1 || !File.Exists(path) || new FileInfo(path).Length > MaximumJson || Hash(File.ReadAllText(path)) != (string)backups[0]["sha"])
                throw new InvalidDataException("Ragn adopted-original guard failed: canonical original is missing or changed.");
            GuardAdoptionPath(AdoptionPath); GuardAdoptionPath(AdoptionDone);
            RequirePrimaryForFamily(AdoptionPath); RequirePrimaryForFamily(AdoptionDone);
            JObject adoption = CompletionRead<JObject>(AdoptionPath);
            // The adoption record, its done record and the original must agree for this world,
            // epoch and address, and the adoption's own hash is passed in as well.
            if (!IslandAdoptionEvidence.AdoptedRagnOriginal(adoption, CompletionRead<JObject>(AdoptionDone), Read<JObject>(path), ZNet.instance.GetWorldUID(), SelectedEpoch,
                    user, id, Hash(Json(adoption))))
                throw new InvalidDataException("Ragn adopted-original guard failed: completed adoption differs from its exact canonical original.");
            // An adopted authority is not canonical and has no native hash, so
            // RequireRebindContext skips the native comparison for it.
            return (user, id, Hash(File.ReadAllText(path)), false, "");
        }
        private static JObject RebindManifest()
        {
            return Read<JObject>(Path.Combine(WorldDirectory, "identity-v1", "manifest.json"));
        }
        private static ActorState ReadBindingState(string service)
        {
            string path = ActorPath(service);
            // Services without rebinding use the plain reader.
            if (service != "ragn" && service != "hallvard") return Read<ActorState>(path);
            string rebind = RebindPath(service);
            // With neither a rebind record nor its .tmp present, no transition can be in flight,
            // so the plain reader is used.
            if (!EvidenceExists(rebind) && !EvidenceExists(rebind + ".tmp")) return Read<ActorState>(path);
            JObject state = RebindJson(path, MaximumJson);
            if (EvidenceExists(path + ".tmp"))
            {
                // A pending .tmp state is accepted only if the transition starts from the main
                // state and the .tmp equals the transition's After value exactly. The main record
                // is preferred, and the .tmp rebind is used when no main record exists.
                JObject temporary = RebindJson(path + ".tmp", MaximumJson);
                JObject transition = CurrentRagnRebind(false, service) ?? CurrentRagnRebind(true, service);
                if (!RagnRebindEvidence.InitialState(transition, state)
                    || !JToken.DeepEquals(temporary, RagnRebindEvidence.After(transition))) throw new InvalidDataException("Gambler state publication differs from its exact identity transition.");
            }
            // The main file's state is returned even when a matching .tmp exists, and null
            // deserialization throws.
            return state.ToObject<ActorState>() ?? throw new InvalidDataException("Gambler state is empty.");
        }
        private static bool ReboundCanonical(ActorState state, long user, uint id)
        {
            // The state already holds the address, so no rebind evidence is needed.
            if (state.actorUser == user && state.actorId == id) return true;
            if (state.service != "ragn" && state.service != "hallvard") return false;
            // Only the main rebind record counts here; a .tmp transition alone never proves the
            // address.
            JObject abort = CurrentRagnRebind(false, state.service);
            if (abort == null) return false;
            RequireRebindContext(abort, RebindManifest());
            // The rebind's base address must match, and the state must be either the transition's
            // starting state or its target state, so a state caught midway through a rebind still
            // counts as canonical.
            return (long)abort["baseUser"] == user && (uint)abort["baseId"] == id && (RagnRebindEvidence.InitialState(abort, StateJson(state)) || RagnRebindEvidence.TargetState(abort, StateJson(state)));
        }
    }
}
