/*
 * Keeps island actors tied to their recorded identities by comparing JSON evidence files in the
 * world directory with replicated ZDO fields. Seating Hallvard is a two-step move: a started
 * record keeps the before pose, the target and the stock fingerprint, then the ZDO is moved, then
 * a done record holds a hash of the started record. The created-identity helpers copy a service or
 * anchor file into an originals folder and record its address and text hash, which later checks
 * compare against. BindIsland checks the anchor and each service's saved state against the native
 * census. On the first run it writes a manifest of preserved originals. It may restore or rebind
 * ragn, and when any tag or anchor link is off it writes binding evidence before retagging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;
internal static partial class Pov6IslandTransactions
{
    /// <summary>
    /// Builds one sold flag per slot from the actor's ZDO. Slots that the stored list doesn't reach
    /// count as unsold.
    /// </summary>
    private static bool[] Sold(ZDO actor, string service, int count)
    {
        // For keeper, every slot gets the same flag from pt.enc.state. For example, a state of 3
        // with count 2 gives [true, true].
        if (service == "keeper") return Enumerable.Repeat(actor.GetInt("pt.enc.state", 0) != 0, count).ToArray();
        string prefix = service == "sigrid" ? "pt.sig.sold" : "pt.finds.sold";
        string[] parts = actor.GetString(prefix, "").Split(',');
        bool[] sold = new bool[count];
        // A slot counts as sold when its comma-separated entry exists and is non-empty. For
        // example, "a,,b" with count 4 gives [true, false, true, false].
        for (int index = 0; index < count; index++) sold[index] = index < parts.Length && !string.IsNullOrEmpty(parts[index]);
        return sold;
    }

    /// <summary>
    /// Flattens a position and rotation into seven named numbers, so poses can be compared field by
    /// field with JToken.DeepEquals.
    /// </summary>
    private static JObject HallvardPose(Vector3 at, Quaternion rotation) => new()
    {
        ["x"] = at.x, ["y"] = at.y, ["z"] = at.z,
        ["qx"] = rotation.x, ["qy"] = rotation.y, ["qz"] = rotation.z, ["qw"] = rotation.w,
    };

    internal static bool SeatHallvard(ZDO actor, Vector3 at, Quaternion rotation)
    {
        ActorState state = State(actor);
        if (state.service != "hallvard") throw new InvalidDataException("Table seating requires the exact Hallvard record.");
        // While an authorization is pending, it returns false before touching any file or the
        // pose.
        if (state.pending is not null) return false;

        string dir = Path.Combine(WorldDirectory, "hallvard-seat-v1");
        string started = Path.Combine(dir, "started.json"), done = Path.Combine(dir, "done.json");
        // Both evidence paths are checked before either one is read or written.
        RequirePrimaryForFamily(started); RequirePrimaryForFamily(done);
        JObject target = HallvardPose(at, rotation);
        JObject current;
        if (File.Exists(started))
        {
            current = Read<JObject>(started);
            // A retained started record must name the same world, actor address and target. A
            // different target throws rather than replacing the recorded intent.
            if (current["schema"]?.Value<int?>() != 1 ||
                current["world"]?.Value<long?>() != state.world ||
                current["user"]?.Value<long?>() != state.actorUser ||
                current["id"]?.Value<uint?>() != state.actorId ||
                !JToken.DeepEquals(current["target"], target))
                throw new InvalidDataException("Hallvard's seating differs from its retained original; actor and stock were kept.");

            // Each pose field must equal either its recorded before value or its target value. A
            // retry after a partial or complete move therefore passes; for example, x already at
            // the target and y still at the original is accepted. Any other value throws.
            JObject now = HallvardPose(actor.GetPosition(), actor.GetRotation());
            JObject original = current["before"] as JObject ?? throw new InvalidDataException("Hallvard's original pose is missing.");
            foreach (JProperty value in now.Properties())
                if (!JToken.DeepEquals(value.Value, original[value.Name]) && !JToken.DeepEquals(value.Value, target[value.Name]))
                    throw new InvalidDataException("Hallvard's pose changed outside his recorded move; originals were kept.");
        }
        else
        {
            // A result retained without its started intent is corruption,
            // not permission to fabricate a new one.
            if (File.Exists(done)) throw new InvalidDataException("Hallvard's seating original is missing; result retained.");
            // The before pose and native fingerprint are captured from the live ZDO before
            // anything moves.
            current = new JObject
            {
                ["schema"] = 1, ["world"] = state.world, ["user"] = state.actorUser, ["id"] = state.actorId,
                ["before"] = HallvardPose(actor.GetPosition(), actor.GetRotation()), ["target"] = target,
                ["native"] = state.native,
            };
            // The started record is written before the ZDO changes, so an interrupted move can be
            // checked against it on the next call.
            Write(started, current, true);
        }

        // Takes ZDO ownership for this session if another peer holds it, before writing position
        // and rotation.
        if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
        actor.SetPosition(at);
        actor.SetRotation(rotation);
        // The stock fingerprint must still equal the one held in ActorState. If it doesn't, the
        // method throws after the move, leaving a started record but no done record.
        if (Fingerprint(actor) != state.native) throw new InvalidDataException("Hallvard's stock changed during seating; evidence retained.");
        // The done record stores the hash of the compact started JSON, tying the result to that
        // exact intent. The seated flag is set only after this write.
        WriteExactOnce(done, new { schema = 1, proof = Hash(current.ToString(Formatting.None)) });
        actor.Set("mellarel.beyond.pov6.island.hallvardSeated", 1);
        return true;
    }

    /// <summary>
    /// The identity record and the preserved original share the service name but sit in sibling
    /// folders.
    /// </summary>
    private static string CreatedIdentityPath(string service) => Path.Combine(WorldDirectory, "identity-v1", "created", service + ".json");
    private static string CreatedOriginalPath(string service) => Path.Combine(WorldDirectory, "identity-v1", "created", "originals", service + ".json");

    private static void RecordCreatedAnchorIdentity()
    {
        string original = CreatedOriginalPath("anchor");
        // The anchor file is preserved first and then read back from the copy, so the recorded
        // world, user, id and hash all describe the same text.
        BeyondDataPaths.PreserveSource(Path.Combine(WorldDirectory, "anchor.json"), original);
        JObject data = Read<JObject>(original);
        WriteExactOnce(CreatedIdentityPath("anchor"), new
        {
            schema = 1,
            world = (long)data["world"],
            service = "anchor",
            user = (long)data["user"],
            id = (uint)data["id"],
            original = Hash(File.ReadAllText(original)),
        });
    }

    /// <summary>
    /// Returns false when no anchor creation record exists. It throws when a record exists but
    /// disagrees, and returns true only when every check passes.
    /// </summary>
    private static bool CreatedAnchorIntent(JObject anchor)
    {
        string path = CreatedIdentityPath("anchor"), original = CreatedOriginalPath("anchor");
        RequirePrimaryForFamily(path);
        if (!File.Exists(path)) return false;
        JObject data = Read<JObject>(path);
        // The checks short-circuit in order. The original's existence and its 512 KiB size limit
        // are checked before its text is hashed, and the parsed copy must deep-equal the current
        // anchor data.
        if (data["schema"]?.Value<int?>() != 1 || (string)data["service"] != "anchor" ||
            data["world"]?.Value<long?>() != anchor["world"]?.Value<long?>() ||
            data["user"]?.Value<long?>() != anchor["user"]?.Value<long?>() ||
            data["id"]?.Value<uint?>() != anchor["id"]?.Value<uint?>() ||
            !File.Exists(original) || new FileInfo(original).Length > 512L * 1024L || Hash(File.ReadAllText(original)) != (string)data["original"] ||
            !JToken.DeepEquals(Read<JObject>(original), anchor))
            throw new InvalidDataException("Island anchor creation intent differs from its preserved original.");
        return true;
    }

    /// <summary>
    /// Follows the anchor pattern for a service actor, but takes the world from ZNet and the
    /// address from the actor's native ZDOID.
    /// </summary>
    private static void RecordCreatedIdentity(ZDO actor, string service)
    {
        string original = CreatedOriginalPath(service);
        BeyondDataPaths.PreserveSource(ActorPath(service), original);
        WriteExactOnce(CreatedIdentityPath(service), new
        {
            schema = 1,
            world = ZNet.instance.GetWorldUID(),
            service,
            user = actor.m_uid.UserID,
            id = actor.m_uid.ID,
            original = Hash(File.ReadAllText(original)),
        });
    }

    private static void CheckCreatedIdentity(ActorState state)
    {
        // The state is first reduced through OriginalCreatedState, and the comparisons below use
        // that reduced form.
        state = OriginalCreatedState(state);
        JObject intent = Read<JObject>(CreatedIdentityPath(state.service));
        string original = CreatedOriginalPath(state.service);
        if (intent["schema"]?.Value<int?>() != 1 || intent["world"]?.Value<long?>() != state.world ||
            (string)intent["service"] != state.service || intent["user"]?.Value<long?>() != state.actorUser ||
            intent["id"]?.Value<uint?>() != state.actorId || !File.Exists(original) || new FileInfo(original).Length > 512L * 1024L ||
            (string)intent["original"] != Hash(File.ReadAllText(original)))
            throw new InvalidDataException("An additive island actor has no exact original factory identity; its evidence was kept.");

        // After the record and hash match, the preserved original itself must parse as a schema 1
        // or 2 ActorState naming the same world, service and address.
        ActorState created = Read<ActorState>(original);
        if (created.schema is not (1 or 2) || created.world != state.world || created.service != state.service ||
            created.actorUser != state.actorUser || created.actorId != state.actorId)
            throw new InvalidDataException("An additive island factory original has a different identity.");
    }

    /// <summary>
    /// Hands both the native ZDOID and the replicated identity fields to the shared rule. A missing
    /// field reads as 0.
    /// </summary>
    internal static bool SameActor(ZDO actor, long user, uint id) =>
        Pov6IslandIdentityRules.Matches(
            ZNet.instance.GetWorldUID(), actor.m_uid.UserID, actor.m_uid.ID, user, id,
            actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0), actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0L),
            actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L), actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L));

    internal static (long user, uint id) CanonicalAddress(ZDO actor)
    {
        long user = actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L);
        long tagged = actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L);
        // A tagged id is used only in the range 1..uint.MaxValue, so the cast cannot wrap. For
        // example, a tagged value of 4294967296 skips to the native address check.
        if (tagged > 0 && tagged <= uint.MaxValue && SameActor(actor, user, (uint)tagged)) return (user, (uint)tagged);
        // Falls back to the ZDO's own address, and throws when neither candidate satisfies
        // SameActor.
        if (SameActor(actor, actor.m_uid.UserID, actor.m_uid.ID)) return (actor.m_uid.UserID, actor.m_uid.ID);
        throw new InvalidDataException("Island actor has no valid replicated logical identity.");
    }

    /// <summary>
    /// The id is stored as a long to match the GetLong reads elsewhere. The schema field is written
    /// after the address fields.
    /// </summary>
    private static void TagIdentity(ZDO actor, long user, uint id)
    {
        actor.Set("mellarel.beyond.pov6.island.identity.world", ZNet.instance.GetWorldUID());
        actor.Set("mellarel.beyond.pov6.island.identity.user", user);
        actor.Set("mellarel.beyond.pov6.island.identity.id", (long)id);
        actor.Set("mellarel.beyond.pov6.island.identity.schema", 1);
    }

    /// <summary>
    /// recordedIntent tells the rule whether a manifest or created-identity record vouches for this
    /// binding.
    /// </summary>
    private static bool CanBindIdentity(ZDO actor, long user, uint id, bool recordedIntent)
    {
        int schema = actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0);
        long world = actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0L);
        long taggedUser = actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L);
        long taggedId = actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L);
        return Pov6IslandIdentityRules.CanBind(
            ZNet.instance.GetWorldUID(), actor.m_uid.UserID, actor.m_uid.ID, user, id,
            schema, world, taggedUser, taggedId, recordedIntent);
    }

    private static bool AnchorMetadata(ZDO anchor, JObject data)
    {
        Vector3 expectedOrigin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
        // A missing epoch in the data counts as 0, and the anchor's own epoch must also equal
        // SelectedEpoch. The origin is compared by exact float equality, and user and id must both
        // be nonzero.
        return data["schema"]?.Value<int?>() == 1
            && data["world"]?.Value<long?>() == ZNet.instance.GetWorldUID()
            && (data["epoch"]?.Value<int?>() ?? 0) == SelectedEpoch && anchor.GetInt("mellarel.beyond.pov6.island.epoch", 0) == SelectedEpoch
            && data["level"]?.Value<int?>() == anchor.GetInt("mellarel.beyond.pov6.island.level", 0)
            && data["x"]?.Value<float?>() == expectedOrigin.x
            && data["y"]?.Value<float?>() == expectedOrigin.y
            && data["z"]?.Value<float?>() == expectedOrigin.z
            && data["user"]?.Value<long?>() is long user && user != 0
            && data["id"]?.Value<uint?>() is uint id && id != 0;
    }

    private static bool ActorContents(ZDO actor, ActorState state, string service) =>
        ActorContentsProblem(actor, state, service).Length == 0;

    /// <summary>
    /// The checks run in order and the first failure's message is returned. An empty string means
    /// the saved state and the native actor agree, which is what ActorContents tests.
    /// </summary>
    private static string ActorContentsProblem(ZDO actor, ActorState state, string service)
    {
        if (state.schema is not (1 or 2)) return "saved actor schema is unsupported";
        if (!Pov6IslandIdentityRules.CompletionFrontier(state.schema, state.sequence, state.challenge, state.retiredSequence, state.lastDone?.sequence, state.pending?.sequence)) return "saved completion frontier is inconsistent";
        if (state.epoch != SelectedEpoch) return "saved actor epoch differs from the selected island epoch";
        if (actor.GetInt("mellarel.beyond.pov6.island.epoch", 0) != SelectedEpoch) return "native actor epoch differs from the selected island epoch";
        if (state.world != ZNet.instance.GetWorldUID()) return "saved actor belongs to a different world";
        if (state.actorUser == 0 || state.actorId == 0) return "saved canonical actor address is invalid";
        if (state.service != service) return "saved actor service differs from its file";
        if (!Pov6IslandServices.Matches(actor, service)) return "native prefab or service metadata differs from the expected service";
        if (actor.GetString("mellarel.beyond.pov6.island.phase", "") is not ("ready" or "waiting")) return "native factory phase is incomplete or unsupported";
        if (state.native != Fingerprint(actor)) return "native stock/claim fingerprint differs from the saved actor receipt";
        if (!ActorPacket(state.pending, state)) return "pending authorization is invalid or belongs to a different actor";
        if (!ActorPacket(state.lastDone, state)) return "completed authorization is invalid or belongs to a different actor";
        return "";
    }

    /// <summary>
    /// Returns a map from service to failure reason. An empty map means every service was checked
    /// and bound. ragn can be restored through restoreRagn or rebound when its saved state no
    /// longer fits the native actor.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BindIsland(
        ZDO anchor, Dictionary<string, ZDO> found, Func<ZDO?>? restoreRagn = null,
        bool completeRagnCensus = false)
    {
        string identityDirectory = Path.Combine(WorldDirectory, "identity-v1"), manifestPath = Path.Combine(identityDirectory, "manifest.json");
        // recorded means a manifest already exists. Without one, most problems throw; with one,
        // they are collected per service and the rest still bind.
        RequirePrimaryForFamily(manifestPath); bool recorded = File.Exists(manifestPath);
        JObject anchorData = Read<JObject>(Path.Combine(WorldDirectory, "anchor.json"));
        // An anchor creation record also counts as recorded intent for binding the anchor.
        bool createdAnchorIntent = CreatedAnchorIntent(anchorData);
        if (!AnchorMetadata(anchor, anchorData) ||
            !CanBindIdentity(anchor, (long)anchorData["user"], (uint)anchorData["id"], recorded || createdAnchorIntent))
            throw new InvalidDataException("Island anchor metadata or logical identity differs from its retained original.");
        Dictionary<string, ActorState> states = new(StringComparer.Ordinal);
        Dictionary<string, string> unavailable = new(StringComparer.Ordinal);
        HashSet<string> unreadable = new(StringComparer.Ordinal), retireMissing = new(StringComparer.Ordinal);
        ActorState? restore = null;
        // True when the anchor already carries schema-1 tags naming its saved address. This
        // relaxes the legacy link check and decides whether retagging is needed.
        bool restoredAnchorLink = anchor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0) == 1 &&
                                 SameActor(anchor, (long)anchorData["user"], (uint)anchorData["id"]);
        foreach (string service in Pov6IslandServices.Services)
        {
            string path = ActorPath(service);
            // The primary check is skipped for ragn while rebind evidence or its .tmp file exists.
            // The exception filter catches only when recorded; otherwise the failure propagates.
            try { if (service != "ragn" || (!EvidenceExists(RagnRebindPath) && !EvidenceExists(RagnRebindPath + ".tmp"))) RequirePrimaryForFamily(path); }
            catch (Exception exception) when (recorded) { unavailable[service] = exception.GetBaseException().Message; unreadable.Add(service); continue; }
            bool present = found.TryGetValue(service, out ZDO? actor);
            // With no saved file, a service that is absent and whose retired adoption is complete
            // is skipped silently. A present actor or a live anchor link without evidence throws
            // when unrecorded and is marked unavailable when recorded.
            if (!File.Exists(path))
            {
                if (!present && CompletedMissingRetiredAdoption(service, anchorData))
                    continue;
                if (present || anchor.GetZDOID("mellarel.beyond.pov6.island." + service) != ZDOID.None)
                {
                    if (!recorded) throw new InvalidDataException("Island actor evidence is missing; no replacement or rebind was made.");
                    unavailable[service] = "saved service evidence is missing; current property is retained"; unreadable.Add(service);
                }
                continue;
            }
            ActorState expected;
            try { expected = ReadBindingState(service); } catch (Exception exception) when (recorded) { unavailable[service] = exception.GetBaseException().Message; unreadable.Add(service); continue; }
            // A retiring service missing from the census keeps its state for the manifest checks
            // but is never bound. A failed retirement check marks it unavailable without stopping
            // the loop.
            if (!present && recorded && Pov6IslandServices.RetiringService(service))
            {
                states.Add(service, expected);
                retireMissing.Add(service);
                try { RequireMissingRetiredService(service); }
                catch (Exception exception) { unavailable[service] = exception.GetBaseException().Message; }
                continue;
            }
            // When ragn is missing and a restore callback exists, only its restorability is
            // checked here. The actual restore waits until the manifest and originals have been
            // verified.
            if (!present && service == "ragn" && recorded && restoreRagn is not null)
            {
                states.Add(service, expected);
                try
                {
                    RequireRestorableRagn(anchor, expected);
                    restore = expected;
                }
                catch (Exception exception) { unavailable[service] = exception.GetBaseException().Message; }
                continue;
            }
            // A present actor must pass every contents check and the identity rule. A
            // created-identity record for the service also counts as recorded intent.
            string problem = !present ? "native actor is absent from the complete island census" : ActorContentsProblem(actor!, expected, service);
            if (problem.Length == 0 && !CanBindIdentity(actor!, expected.actorUser, expected.actorId,
                recorded || File.Exists(CreatedIdentityPath(service))))
                problem = "native logical identity conflicts with the saved actor address";
            // An existing .tmp rebind file means the ragn publication is unfinished. A current
            // rebind record must target exactly the expected state.
            if (problem.Length == 0 && service == "ragn")
            {
                try
                {
                    if (EvidenceExists(RagnRebindPath + ".tmp"))
                        problem = "restored gambler identity publication is incomplete";
                    else
                    {
                        JObject? currentRebind = CurrentRagnRebind(false);
                        if (currentRebind is not null && !RagnRebindEvidence.TargetState(currentRebind, StateJson(expected)))
                            problem = "restored gambler identity publication is incomplete";
                    }
                }
                catch (Exception exception) { problem = exception.GetBaseException().Message; }
            }
            // State is added even when a problem is recorded, so the manifest and proof checks
            // below still cover that service.
            if (problem.Length != 0)
            {
                if (!recorded) throw new InvalidDataException("Island " + service + " evidence check failed: " + problem + "; its records were kept.");
                unavailable[service] = problem;
            }
            ZDOID previous = anchor.GetZDOID("mellarel.beyond.pov6.island." + service);
            // This is reached with an unrecorded manifest only when the actor is present, because
            // an absent actor already threw above. The anchor's old link must equal either the
            // saved address or the actor's current ZDOID.
            if (!recorded && !restoredAnchorLink && previous != new ZDOID(expected.actorUser, expected.actorId) && previous != actor!.m_uid)
                throw new InvalidDataException("Legacy island anchor links differ from the retained actors; originals were kept.");
            states.Add(service, expected);
        }

        // On the first run, the anchor and each state's .json and .json.bak files are copied into
        // originals with their hashes, and each actor's saved address is recorded.
        if (!File.Exists(manifestPath))
        {
            JArray copies = [];
            foreach (string file in new[] { "anchor" }.Concat(states.Keys))
            foreach (string suffix in new[] { ".json", ".json.bak" })
            {
                string name = file + suffix, path = Path.Combine(WorldDirectory, name);
                if (!File.Exists(path)) continue;
                string copy = Path.Combine(identityDirectory, "originals", name); BeyondDataPaths.PreserveSource(path, copy);
                copies.Add(new JObject { ["file"] = name, ["sha"] = Hash(File.ReadAllText(copy)) });
            }

            JObject actors = new();
            foreach (var (service, state) in states) actors[service] = new JObject { ["user"] = state.actorUser, ["id"] = state.actorId };
            Write(manifestPath, new JObject
            {
                ["schema"] = 1, ["world"] = ZNet.instance.GetWorldUID(), ["anchor"] = anchorData,
                ["actors"] = actors, ["backups"] = copies,
            }, true);
        }

        JObject manifest = Read<JObject>(manifestPath);
        // backups holds at most two files per service plus two for the anchor. For example, five
        // services allow up to 12 entries.
        if (manifest["schema"]?.Value<int?>() != 1 || manifest["world"]?.Value<long?>() != ZNet.instance.GetWorldUID() ||
            !JToken.DeepEquals(manifest["anchor"], anchorData) || manifest["actors"] is not JObject manifestActors || manifest["backups"] is not JArray backups ||
            backups.Count < 1 || backups.Count > 2 * (Pov6IslandServices.Services.Length + 1))
            throw new InvalidDataException("Island logical-identity proof is unsupported; originals were kept.");
        // A service absent from the manifest is treated as created later and must pass
        // CheckCreatedIdentity. A listed one must match its proof through ReboundCanonical.
        foreach (var (service, expected) in states)
            if (manifestActors[service] is null)
                CheckCreatedIdentity(expected);
            else if (manifestActors[service] is not JObject proof || !ReboundCanonical(expected, (long)proof["user"], (uint)proof["id"]))
                throw new InvalidDataException("Island canonical actor identity differs from its retained proof.");
        // Every manifest row must name a known service that still has a state or was unreadable
        // this run.
        if (manifestActors.Properties().Any(row => Array.IndexOf(Pov6IslandServices.Services, row.Name) < 0 || (!states.ContainsKey(row.Name) && !unreadable.Contains(row.Name))))
            throw new InvalidDataException("An original island identity has no matching native actor; its records were kept.");

        HashSet<string> retained = new(StringComparer.Ordinal);
        // Each backup must be unique, a bare file name, one of the allowed anchor or service
        // names, present, at most 512 KiB, and equal to its recorded hash.
        foreach (JObject row in backups)
        {
            string file = (string?)row["file"] ?? "";
            if (!retained.Add(file) || Path.GetFileName(file) != file || !new[] { "anchor" }.Concat(Pov6IslandServices.Services).Any(name => file == name + ".json" || file == name + ".json.bak"))
                throw new InvalidDataException("Island identity original path is unsupported.");
            string limited = Path.Combine(identityDirectory, "originals", file);
            if (!File.Exists(limited) || new FileInfo(limited).Length > 512L * 1024 || Hash(File.ReadAllText(limited)) != (string?)row["sha"])
                throw new InvalidDataException("Island identity original is missing or changed; no rebind was made.");
        }

        // The anchor original and the .json original of every manifest actor must be among the
        // verified backups.
        if (!retained.Contains("anchor.json") || manifestActors.Properties().Any(row => !retained.Contains(row.Name + ".json")))
            throw new InvalidDataException("Island logical identity lacks required original evidence.");

        // When ragn is present but failed its checks, a rebind is prepared from the manifest and
        // the other states. On success its state is replaced and it becomes available again.
        if (unavailable.ContainsKey("ragn") && found.TryGetValue("ragn", out ZDO? restoredRagn) && states.TryGetValue("ragn", out ActorState? restoredRagnState))
        {
            try
            {
                states["ragn"] = PrepareRestoredRagnRebind(
                    anchor, restoredRagn, restoredRagnState, manifest, states.Values, completeRagnCensus);
                unavailable.Remove("ragn");
            }
            catch (Exception exception) { unavailable["ragn"] = exception.GetBaseException().Message; }
        }

        // The restore intent is written once before the callback runs. The restored ZDO is added
        // to found, where ragn was absent, and any mismatch with the saved receipt only marks ragn
        // unavailable.
        if (restore is not null)
        {
            try
            {
                WriteExactOnce(
                    Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json"),
                    RestoreIntentFor(restore, UnusedRagnFields(anchor)));
                ZDO restored = restoreRagn!();
                found.Add("ragn", restored);
                if (ActorContentsProblem(restored, restore, "ragn").Length != 0)
                    throw new InvalidDataException("Restored gambler differs from his exact settled receipt; evidence retained.");
                Debug.Log("Beyond restored the gambler's exact settled native service; canonical identity, trade frontier and receipts were retained.");
            }
            catch (Exception exception) { unavailable["ragn"] = exception.GetBaseException().Message; }
        }

        // Snapshots, for each bound actor, its current address, the anchor's previous link and the
        // saved fingerprint. Retired-missing and unavailable services are left out.
        JObject binding = new()
        {
            ["schema"] = 1, ["world"] = ZNet.instance.GetWorldUID(), ["anchorUser"] = anchor.m_uid.UserID, ["anchorId"] = anchor.m_uid.ID,
            ["actors"] = new JObject()
        };
        // Retagging is needed if the anchor link isn't restored, or if any bound actor lacks
        // schema tags, names a different identity, or is not what the anchor links to.
        bool missingIdentity = !restoredAnchorLink;
        foreach (var (service, expected) in states)
        {
            if (retireMissing.Contains(service) || unavailable.ContainsKey(service)) continue;
            ZDO actor = found[service];
            ZDOID previous = anchor.GetZDOID("mellarel.beyond.pov6.island." + service);
            missingIdentity |= actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0) != 1 ||
                               !SameActor(actor, expected.actorUser, expected.actorId) || previous != actor.m_uid;
            binding["actors"][service] = new JObject
            {
                ["user"] = actor.m_uid.UserID, ["id"] = actor.m_uid.ID,
                ["previousUser"] = previous.UserID, ["previousId"] = previous.ID, ["native"] = expected.native
            };
        }

        if (missingIdentity)
        {
            string bindingSha = Hash(binding.ToString(Formatting.None));
            // The binding evidence is stored under its own hash before any tag changes. The anchor
            // and each bound actor are then retagged and relinked.
            WriteExactOnce(Pov67ResetEvidencePaths.Binding(identityDirectory, bindingSha), binding);
            TagIdentity(anchor, (long)anchorData["user"], (uint)anchorData["id"]);
            foreach (var (service, expected) in states)
                if (!retireMissing.Contains(service) && !unavailable.ContainsKey(service))
                {
                    ZDO actor = found[service];
                    TagIdentity(actor, expected.actorUser, expected.actorId);
                    anchor.Set("mellarel.beyond.pov6.island." + service, actor.m_uid);
                }
        }
        // The anchor is checked whether or not any tags were rewritten.
        CheckAnchor(anchor);

        return unavailable;
    }
}
