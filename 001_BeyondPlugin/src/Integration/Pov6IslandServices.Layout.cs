/*
 * Moves the "ragn" and "anvil" island service actors to new poses through a journal kept in each
 * layout folder: a started.json intent is written before the actor's position and rotation change,
 * and a done.json holding a hash of that intent is written afterwards. RelocateService and
 * RelocateRagnCorner check earlier layout folders first. They replay an unfinished earlier intent,
 * and they refuse to go on when a record is missing, mismatched or out of order; only then does
 * ApplyServiceLayout perform the move. Poses are stored as flat JSON numbers and read back with
 * bounds and unit-quaternion checks. The rest checks on-disk identity evidence for private
 * stations and the "ragn" rebind records, and turns inconsistencies into InvalidDataException or
 * false.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static partial class Pov6IslandTransactions
{
    /// <summary>
    /// Prefers the ZDO of the pending client wait when it matches the packet's service and actor.
    /// Otherwise it looks up the packet's own ZDOID with the same checks, and returns null when
    /// neither candidate matches.
    /// </summary>
    private static ZDO? ActorFor(Packet packet)
    {
        var current = _clientWaiting;
        var currentZdo = current is null ? null : ZDOMan.instance.GetZDO(new ZDOID(current.actorUser, current.actorId));
        if (currentZdo is not null && Pov6IslandServices.Matches(currentZdo, packet.service) && SameActor(currentZdo, packet.actorUser, packet.actorId)) return currentZdo;
        var zdo = ZDOMan.instance.GetZDO(new ZDOID(packet.actorUser, packet.actorId));
        return zdo is not null && Pov6IslandServices.Matches(zdo, packet.service) && SameActor(zdo, packet.actorUser, packet.actorId) ? zdo : null;
    }

    /// <summary>
    /// Stores the pose as seven flat numbers under fixed keys, which ReadLayoutPose reads back, so
    /// the two must change together.
    /// </summary>
    private static JObject LayoutPose(Vector3 position, Quaternion rotation) => new(
        new JProperty("x", position.x),
        new JProperty("y", position.y),
        new JProperty("z", position.z),
        new JProperty("qx", rotation.x),
        new JProperty("qy", rotation.y),
        new JProperty("qz", rotation.z),
        new JProperty("qw", rotation.w));

    /// <summary>
    /// Throws when the token is not an object, when a key is missing, when a coordinate is NaN or
    /// infinite, or when the position lies outside SharedTraderHubSpace. It also throws when the
    /// squared quaternion length is more than 0.01 from 1: for example (0,0,0,1) gives 1 and
    /// passes, while (0,0,0,1.1) gives 1.21 and is refused.
    /// </summary>
    private static void ReadLayoutPose(JToken data, out Vector3 position, out Quaternion rotation)
    {
        JObject pose = data as JObject ?? throw new InvalidDataException("Island layout has no supported pose.");
        float Number(string key) => (float?)pose[key] ?? throw new InvalidDataException("Island layout pose is missing " + key + ".");
        position = new(Number("x"), Number("y"), Number("z"));
        rotation = new(Number("qx"), Number("qy"), Number("qz"), Number("qw"));
        // This is the squared norm, with no square root, so the 0.01 tolerance applies to the
        // squared length.
        float length = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
        if (float.IsNaN(position.x) || float.IsInfinity(position.x) || float.IsNaN(position.y) || float.IsInfinity(position.y) || float.IsNaN(position.z) || float.IsInfinity(position.z) || !SharedTraderHubSpace.Contains(position) || float.IsNaN(length) || float.IsInfinity(length) || Mathf.Abs(length - 1f) > 0.01f) throw new InvalidDataException("Island layout pose is outside its supported native bounds.");
        // Normalising after the check removes the small drift that the tolerance allowed.
        rotation = rotation.normalized;
    }

    /// <summary>
    /// Both sides are fully validated, so a malformed pose throws instead of comparing as
    /// different; positions match within 0.01 units.
    /// </summary>
    private static bool SameLayoutPose(JToken left, JToken right)
    {
        ReadLayoutPose(left, out var leftPosition, out var leftRotation);
        ReadLayoutPose(right, out var rightPosition, out var rightRotation);
        return Vector3.Distance(leftPosition, rightPosition) <= 0.01f && SameLayoutRotation(leftRotation, rightRotation);
    }
    /// <summary>
    /// Accepts a direct match within 0.05 degrees. Otherwise it compares against the expected
    /// rotation's Euler angles passed through IslandLayoutRotationRules.DiskEuler, so a rotation
    /// stored in that alternative Euler form still counts as equal.
    /// </summary>
    private static bool SameLayoutRotation(Quaternion actual, Quaternion expected)
    {
        if (Quaternion.Angle(actual, expected) <= 0.05f) return true;
        var euler = expected.eulerAngles;
        var disk = IslandLayoutRotationRules.DiskEuler(euler.x, euler.y, euler.z);
        return Quaternion.Angle(actual, Quaternion.Euler(disk.X, disk.Y, disk.Z)) <= 0.05f;
    }
    /// <summary>
    /// Position and rotation are tested independently: the actor's position must be near either the
    /// before or the target pose, and its rotation near either one. For example, a position at the
    /// origin with a rotation at the destination passes.
    /// </summary>
    private static void RequireResumablePose(ZDO actor, JToken before, JToken target)
    {
        ReadLayoutPose(before, out var origin, out var originRotation);
        ReadLayoutPose(target, out var destination, out var destinationRotation);
        if ((!(Vector3.Distance(actor.GetPosition(), origin) <= 0.01f) && !(Vector3.Distance(actor.GetPosition(), destination) <= 0.01f)) || (!SameLayoutRotation(actor.GetRotation(), originRotation) && !SameLayoutRotation(actor.GetRotation(), destinationRotation))) throw new InvalidDataException("Island service pose changed outside its retained layout; no automatic replacement.");
    }

    /// <summary>
    /// Returns false when the actor has a pending transaction, or when an unfinished predecessor
    /// layout had to be replayed first; in that case the caller must call again to apply the
    /// requested pose. Actors whose service is not "ragn" use layout69 as the predecessor of
    /// layout71.
    /// </summary>
    internal static bool RelocateService(ZDO actor, Vector3 at, Quaternion rotation)
    {
        ActorState state = State(actor);
        if (state.service is not ("ragn" or "anvil")) throw new InvalidDataException("Unsupported island layout service.");
        if (state.pending is not null) return false;
        if (state.service == "ragn")
        {
            return RelocateRagnCorner(actor, at, rotation, state);
        }
        // The layout69 folder holds the predecessor record, and layout71 is the layout this call
        // applies.
        string corner71 = Path.Combine(WorldDirectory, "layout71", state.service);
        string previousCorner = Path.Combine(WorldDirectory, "layout69", state.service);
        string previousIntent = Path.Combine(previousCorner, "started.json");
        string previousDone = Path.Combine(previousCorner, "done.json");
        string intent = Path.Combine(corner71, "started.json");
        string done = Path.Combine(corner71, "done.json");
        // Each journal path goes through RequirePrimaryForFamily before any existence test below
        // relies on it.
        RequirePrimaryForFamily(previousIntent);
        RequirePrimaryForFamily(previousDone);
        RequirePrimaryForFamily(intent);
        RequirePrimaryForFamily(done);
        bool hasPrevious = File.Exists(previousIntent);
        // A done record without its intent cannot be verified against a hash, so it is refused.
        if (!hasPrevious && File.Exists(previousDone)) throw new InvalidDataException("Previous island layout original is missing; result retained.");
        // When a layout71 intent already exists, the predecessor must be fully completed and
        // consistent before ApplyServiceLayout resumes layout71.
        if (File.Exists(intent))
        {
            if (hasPrevious)
            {
                JObject previous = Read<JObject>(previousIntent);
                RequireLayoutIdentity(previous, state.world, state.actorUser, state.actorId, state.service, state.epoch);
                ReadLayoutPose(previous["before"]!, out _, out _);
                ReadLayoutPose(previous["target"]!, out _, out _);
                RequireLayoutDone(previousDone, previous);
            }
        }
        else if (hasPrevious)
        {
            // With no layout71 intent yet, an unfinished layout69 move, or an actor no longer at
            // the layout69 target, is replayed from its stored target, and the caller's pose waits
            // for a later call.
            JObject previous = Read<JObject>(previousIntent);
            RequireLayoutIdentity(previous, state.world, state.actorUser, state.actorId, state.service, state.epoch);
            ReadLayoutPose(previous["target"]!, out Vector3 previousTarget, out Quaternion previousRotation);
            if (!File.Exists(previousDone) || !SameLayoutPose(LayoutPose(actor.GetPosition(), actor.GetRotation()), previous["target"]!))
            {
                ApplyServiceLayout(actor, previousTarget, previousRotation, "layout69", 69);
                return false;
            }
            RequireLayoutDone(previousDone, previous);
        }
        // ApplyServiceLayout either starts a new layout71 intent or checks the requested pose
        // against the one already stored.
        return ApplyServiceLayout(actor, at, rotation, "layout71", 71);
    }
    /// <summary>
    /// Scans layout69, layout71 and layoutRuby20 in that order, and the last folder with an intent
    /// becomes the newest. A later intent whose predecessor lacks done.json throws. For example:
    /// layout69 is done and layout71 is started but not done; layout71 is the newest and
    /// incomplete, so its target is replayed with layout number 71 and the method returns false.
    /// </summary>
    private static bool RelocateRagnCorner(ZDO actor, Vector3 at, Quaternion rotation, ActorState state)
    {
        // Identity is checked against the original created state, matching the fields
        // ApplyServiceLayout writes into the intent.
        state = OriginalCreatedState(state);
        string[] folders = { "layout69", "layout71", "layoutRuby20" };
        JObject? newest = null;
        string newestFolder = "";
        bool newestDone = false;
        foreach (string folder in folders)
        {
            string corner = Path.Combine(WorldDirectory, folder, "ragn");
            string intent = Path.Combine(corner, "started.json");
            string done = Path.Combine(corner, "done.json");
            RequirePrimaryForFamily(intent);
            RequirePrimaryForFamily(done);
            if (!File.Exists(intent)) { if (File.Exists(done)) throw new InvalidDataException("Island layout original is missing; its result was retained."); continue; }
            if (newest is not null && !newestDone) throw new InvalidDataException("A newer island layout exists before its predecessor completed; originals retained.");
            newest = Read<JObject>(intent);
            newestFolder = folder;
            RequireLayoutIdentity(newest, state.world, state.actorUser, state.actorId, state.service, state.epoch);
            ReadLayoutPose(newest["before"]!, out _, out _);
            ReadLayoutPose(newest["target"]!, out _, out _);
            newestDone = File.Exists(done);
            if (newestDone) RequireLayoutDone(done, newest);
        }
        // An existing layoutRuby20 intent always wins: its stored target is applied and the
        // caller's pose is ignored.
        if (newestFolder == "layoutRuby20")
        {
            ReadLayoutPose(newest!["target"]!, out Vector3 rubyTarget, out Quaternion rubyRotation);
            return ApplyServiceLayout(actor, rubyTarget, rubyRotation, "layoutRuby20", 20);
        }
        // A layout value of 20 on the actor with no layoutRuby20 intent means the record was lost,
        // so nothing older is replayed.
        if (actor.GetInt("mellarel.beyond.pov6.island.layout", 0) == 20) throw new InvalidDataException("The gambler's corner original is missing; no old layout was replayed.");
        if (newest is not null)
        {
            if (!newestDone)
            {
                ReadLayoutPose(newest["target"]!, out Vector3 destination, out Quaternion destinationRotation);
                ApplyServiceLayout(actor, destination, destinationRotation, newestFolder, newestFolder == "layout69" ? 69 : 71);
                return false;
            }
            // The predecessor finished, so the actor must still sit at that move's before or
            // target pose before a new move starts.
            RequireResumablePose(actor, newest["before"]!, newest["target"]!);
        }
        return ApplyServiceLayout(actor, at, rotation, "layoutRuby20", 20);
    }
    /// <summary>
    /// A missing or differently typed field reads as null and fails the comparison, the same as a
    /// wrong value.
    /// </summary>
    private static void RequireLayoutIdentity(JObject intent, long world, long user, uint id, string service, int epoch)
    {
        if ((int?)intent["schema"] != 1 || (long?)intent["world"] != world || (long?)intent["user"] != user || (uint?)intent["id"] != id || (string?)intent["service"] != service || (int?)intent["epoch"] != epoch) throw new InvalidDataException("Island layout identity differs from its retained original.");
    }
    /// <summary>
    /// The done file must equal exactly {schemaVersion: 1, contentHash}, where the hash is over the
    /// intent's compact JSON. An extra property, or intent text that serialises differently, fails.
    /// </summary>
    private static void RequireLayoutDone(string path, JObject intent)
    {
        if (!File.Exists(path) || !JToken.DeepEquals(Read<JObject>(path), JObject.FromObject(new { schemaVersion = 1, contentHash = Hash(intent.ToString(Formatting.None)) }))) throw new InvalidDataException("Previous island layout is not durably completed; originals retained.");
    }

    /// <summary>
    /// Runs in this order: create or reread the intent, confirm any done record, confirm the actor
    /// is at the before or target pose, check that the native fingerprint and anvil property have
    /// not changed since the intent, move, check again, write done once, then stamp the layout
    /// number. After an interruption at any step, a repeated call reuses the stored intent. It
    /// returns false without changes for other services or while a transaction is pending.
    /// </summary>
    private static bool ApplyServiceLayout(ZDO actor, Vector3 at, Quaternion rotation, string layoutFolder, int layout)
    {
        ActorState state = State(actor);
        if (state.service is not ("ragn" or "anvil") || state.pending is not null) return false;
        // Identity fields come from the original created state so that later identity checks in
        // RelocateRagnCorner match them.
        ActorState recoveryState = OriginalCreatedState(state);
        string corner = Path.Combine(WorldDirectory, layoutFolder, state.service);
        string intent = Path.Combine(corner, "started.json");
        string done = Path.Combine(corner, "done.json");
        RequirePrimaryForFamily(intent);
        RequirePrimaryForFamily(done);
        JObject desired = LayoutPose(at, rotation);
        JObject started;
        if (File.Exists(intent))
        {
            started = Read<JObject>(intent);
            // When resuming, the requested pose must match the stored target within tolerance. The
            // stored values then replace it, so every retry applies identical numbers.
            RequireLayoutIdentity(started, state.world, recoveryState.actorUser, recoveryState.actorId, state.service, state.epoch);
            if (!SameLayoutPose(started["target"]!, desired)) throw new InvalidDataException("Island layout differs from its retained original; no actor was replaced.");
            ReadLayoutPose(started["target"]!, out at, out rotation);
            desired = (JObject)started["target"]!;
        }
        else
        {
            // A done record without its intent is refused rather than overwritten.
            if (File.Exists(done)) throw new InvalidDataException("Island layout intent is missing; retained result was kept.");
            // The before pose is captured only on the first attempt, and "property" is null except
            // for "anvil". The intent is written before any movement so that an interruption
            // leaves it behind to be resumed.
            started = new JObject { ["schema"] = 1, ["world"] = state.world, ["user"] = recoveryState.actorUser, ["id"] = recoveryState.actorId, ["service"] = state.service, ["epoch"] = state.epoch, ["before"] = LayoutPose(actor.GetPosition(), actor.GetRotation()), ["target"] = desired, ["native"] = state.native, ["property"] = state.service == "anvil" ? AnvilProperty(actor) : null };
            Write(intent, started, true);
        }
        // The hash covers the same compact text that RequireLayoutDone recomputes.
        object finished = new { schemaVersion = 1, contentHash = Hash(started.ToString(Formatting.None)) };
        bool completed = File.Exists(done);
        if (completed && !JToken.DeepEquals(Read<JObject>(done), JObject.FromObject(finished))) throw new InvalidDataException("Island layout result differs from its original.");
        RequireResumablePose(actor, started["before"]!, desired);
        // Once completed, the native and property comparison with the intent is skipped. An
        // incomplete move requires both to be unchanged since the intent was written.
        if (!completed && ((string?)started["native"] != state.native || (state.service == "anvil" && !JToken.DeepEquals(started["property"], AnvilProperty(actor))))) throw new InvalidDataException("Island property changed during an interrupted layout; originals were retained.");
        JObject? property = state.service == "anvil" ? AnvilProperty(actor) : null;
        // The pose changes only after every check above has passed.
        actor.SetPosition(at);
        actor.SetRotation(rotation);
        // The native fingerprint must still equal state.native after moving, and the anvil
        // property must equal its value before the move.
        if (Fingerprint(actor) != state.native || (property is not null && !JToken.DeepEquals(property, AnvilProperty(actor)))) throw new InvalidDataException("Island property changed during pose-only movement; evidence was retained.");
        WriteExactOnce(done, finished);
        // The layout number is written last; RelocateRagnCorner reads the value 20 from it.
        actor.Set("mellarel.beyond.pov6.island.layout", layout);
        return true;
    }

    /// <summary>
    /// Throws if any runechest record, or its .bak or .tmp sibling, exists as a file or directory.
    /// It then requires every manifest file that is present to be bounded, strict JSON for this
    /// world, with an "actors" object that has no "runechest" entry. Absent manifest files pass.
    /// </summary>
    internal static void RefuseRetainedPersonalRuneChestEvidence()
    {
        string[] evidence =
        {
            ActorPath("runechest"),
            Path.Combine(WorldDirectory, "runechest-factory-started.json"),
            CreatedIdentityPath("runechest"),
            CreatedOriginalPath("runechest"),
            Path.Combine(WorldDirectory, "identity-v1", "originals", "runechest.json")
        };
        foreach (string path in evidence)
        {
            // Links are rejected before existence checks are trusted.
            StoragePathGuard.RejectLinks(path);
            foreach (string suffix in new[] { "", ".bak", ".tmp" })
            {
                if (File.Exists(path + suffix) || Directory.Exists(path + suffix)) throw new InvalidDataException("Personal runic chest evidence exists without its exact linked world record; originals are retained.");
            }
        }
        string manifestEvidence = Path.Combine(WorldDirectory, "identity-v1", "manifest.json");
        StoragePathGuard.RejectLinks(manifestEvidence);
        RequirePrimaryForFamily(manifestEvidence);
        // Directories standing in place of manifest files are refused.
        if (Directory.Exists(manifestEvidence) || Directory.Exists(manifestEvidence + ".tmp") || Directory.Exists(manifestEvidence + ".bak")) throw new InvalidDataException("The island identity manifest is unavailable; no personal runic chest was added.");
        foreach (string suffix in new[] { "", ".bak" })
        {
            string path = manifestEvidence + suffix;
            if (!File.Exists(path)) continue;
            long length = new FileInfo(path).Length;
            // Zero-length or oversized files are refused before they are read.
            if (length < 1 || length > MaximumJson) throw new InvalidDataException("The island identity manifest exceeds its supported bound.");
            // The strict encoder throws on invalid UTF-8 instead of substituting characters.
            string text = File.ReadAllText(path, new UTF8Encoding(false, true));
            if (text.Length > MaximumJson || !PrivateAnvilIdentityProof.StrictTokens(text)) throw new InvalidDataException("The island identity manifest has unsupported JSON; originals are retained.");
            using StringReader reader = new(text);
            using JsonTextReader json = new(reader) { MaxDepth = 32, DateParseHandling = DateParseHandling.None };
            // Duplicate property names raise an error, and nesting beyond 32 levels is refused.
            JObject manifest = JObject.Load(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // A successful further Read means another token follows the object.
            if (json.Read()) throw new InvalidDataException("The island identity manifest contains trailing data.");
            if ((int?)manifest["schema"] != 1 || (long?)manifest["world"] != ZNet.instance.GetWorldUID() || manifest["actors"] is not JObject actors || actors["runechest"] is not null) throw new InvalidDataException("The island identity manifest retains conflicting or unsupported personal chest evidence; originals are retained.");
        }
    }

    internal static bool PrivateAnvilIdentityEvidenceMatches(ZDO anchor, ZDO anvil, out string reason)
    {
        return PrivateStationIdentityEvidenceMatches(anchor, anvil, "anvil", out reason);
    }

    internal static bool PrivateStationIdentityEvidenceMatches(ZDO anchor, ZDO? station, string stationService, out string reason)
    {
        return ReadPrivateIdentityEvidenceMatches(anchor, station, stationService, out reason);
    }

    /// <summary>
    /// Passing "runechest" only satisfies the service gate; with no station, only anchor.json is
    /// read.
    /// </summary>
    internal static bool PrivateAnchorIdentityEvidenceMatches(ZDO anchor, out string reason)
    {
        return ReadPrivateIdentityEvidenceMatches(anchor, null, "runechest", out reason);
    }

    /// <summary>
    /// Returns true only when each expected file meets one of two conditions: it is absent with no
    /// .bak, or it is a complete, bounded, strictly decoded file that
    /// PrivateAnvilIdentityProof.Matches accepts for this world, SelectedEpoch, the ZDO's canonical
    /// tile, and the anchor's level and origin. Any exception counts as a mismatch, and reason is
    /// cleared only on success.
    /// </summary>
    private static bool ReadPrivateIdentityEvidenceMatches(ZDO anchor, ZDO? station, string stationService, out string reason)
    {
        reason = "This private station's saved identity evidence conflicts or is interrupted. Originals are retained.";
        if (stationService is not "anvil" and not "runechest") return false;
        bool exact = true;
        try
        {
            // The trailing separator stops a sibling folder that shares the prefix from passing;
            // for example, root "/data/" rejects "/data2/x".
            string root = Path.GetFullPath(BeyondDataPaths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZDO expected in station is null ? new[] { anchor } : new[] { anchor, station })
            {
                // The anchor is checked against anchor.json and the station against
                // "<stationService>.json".
                string service = expected == anchor ? "anchor" : stationService;
                string path = Path.GetFullPath(Path.Combine(WorldDirectory, service + ".json"));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { exact = false; break; }
                StoragePathGuard.RejectLinks(path);
                // A .tmp file or a directory in place of the file is treated as an interrupted
                // write.
                if (Directory.Exists(path) || File.Exists(path + ".tmp") || Directory.Exists(path + ".tmp") || Directory.Exists(path + ".bak")) { exact = false; break; }
                if (!File.Exists(path))
                {
                    // A .bak without its primary fails, while the absence of both is accepted.
                    if (File.Exists(path + ".bak")) { exact = false; break; }
                    continue;
                }
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length < 1 || stream.Length > MaximumJson) { exact = false; break; }
                long length = stream.Length;
                byte[] bytes = new byte[(int)length];
                // Read may return fewer bytes than requested, so it loops; a zero return before
                // the buffer is full means the file shrank.
                for (int offset = 0; offset < bytes.Length;)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) { exact = false; break; }
                    offset += read;
                }
                if (!exact) break;
                // An extra byte or a changed length shows the file was modified during the read.
                if (stream.ReadByte() != -1 || stream.Length != length) { exact = false; break; }
                string text = new UTF8Encoding(false, true).GetString(bytes);
                var expectedTile = CanonicalAddress(expected);
                // Level and origin always come from the anchor, even for the station's file; only
                // the tile is taken from the ZDO being checked.
                Vector3 expectedOrigin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
                if (!PrivateAnvilIdentityProof.Matches(text, service, ZNet.instance.GetWorldUID(), SelectedEpoch, expectedTile.X, expectedTile.Z, anchor.GetInt("mellarel.beyond.pov6.island.level", 0), expectedOrigin.x, expectedOrigin.y, expectedOrigin.z)) { exact = false; break; }
            }
        }
        catch (Exception)
        {
            exact = false;
        }
        if (exact) reason = "";
        return exact;
    }

    private static string RagnRebindPath => Path.Combine(WorldDirectory, "ragn-recovery-v1", "rebind.json");

    /// <summary>
    /// Each of the four identity values defaults to 0 when absent.
    /// </summary>
    private static RagnRebindEvidence.Tags IdentityTags(ZDO actor) => new(
        actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0),
        actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0L),
        actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L),
        actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L));

    /// <summary>
    /// A round trip through Json gives JSON comparisons the same shape as the written state.
    /// </summary>
    private static JObject StateJson(ActorState state) => JObject.Parse(Json(state));

    /// <summary>
    /// Validate and RejectLinks run first, so a bad path throws rather than returning false. A
    /// missing file or folder returns false, and a directory at the path throws.
    /// </summary>
    private static bool EvidenceExists(string path)
    {
        RecoveryFilePaths.Validate(path);
        StoragePathGuard.RejectLinks(path);
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new InvalidDataException("Gambler recovery evidence is not a regular file.");
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }
    /// <summary>
    /// Accepts 1 to maximum bytes of strict UTF-8 with depth 32, no date conversion, an error on
    /// duplicate properties and no trailing tokens.
    /// </summary>
    private static JObject RebindJson(string path, int maximum)
    {
        if (!EvidenceExists(path) || new FileInfo(path).Length < 1 || new FileInfo(path).Length > maximum) throw new InvalidDataException("Gambler recovery evidence is missing or exceeds its supported bound.");
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false);
        using JsonTextReader json = new(reader) { MaxDepth = 32, DateParseHandling = DateParseHandling.None };
        JObject result = JObject.Load(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        if (json.Read()) throw new InvalidDataException("Trailing gambler recovery evidence is unsupported.");
        return result;
    }
    /// <summary>
    /// A missing primary with a .bak present throws, because the authority was displaced. That
    /// check is skipped for the temporary file, and no file returns null.
    /// </summary>
    private static JObject? CurrentRagnRebind(bool temporary = false)
    {
        string path = RagnRebindPath + (temporary ? ".tmp" : "");
        if (!EvidenceExists(path))
        {
            if (!temporary && EvidenceExists(RagnRebindPath + ".bak")) throw new InvalidDataException("The current gambler identity authority is missing; its retained original is preserved.");
            return null;
        }
        var result = RebindJson(path, 32768);
        if (!RagnRebindEvidence.Valid(result)) throw new InvalidDataException("Unsupported gambler identity authority is retained.");
        return result;
    }
    /// <summary>
    /// Binds the intent to the manifest's "ragn" identity and to hashes of the current restore.json
    /// and manifest text. restore.json must have exactly six properties for the same world, user
    /// and id, and its native value must equal both the compact hash of its fields and the intent's
    /// beforeState native.
    /// </summary>
    private static void RequireRebindContext(JObject intent, JObject manifest)
    {
        var ragn = manifest["actors"]?["ragn"] as JObject ?? throw new InvalidDataException("The gambler has no canonical identity proof.");
        string restorePath = Path.Combine(WorldDirectory, "ragn-recovery-v1", "restore.json");
        RequirePrimaryForFamily(restorePath);
        var restore = Read<JObject>(restorePath);
        if (!RagnRebindEvidence.Context(intent, ZNet.instance.GetWorldUID(), SelectedEpoch, (long)ragn["user"]!, (uint)ragn["id"]!, Hash(File.ReadAllText(restorePath)), Hash(File.ReadAllText(Path.Combine(WorldDirectory, "identity-v1", "manifest.json")))) || restore.Count != 6 || (int?)restore["schema"] != 1 || (long?)restore["world"] != ZNet.instance.GetWorldUID() || (long?)restore["user"] != (long?)ragn["user"] || (uint?)restore["id"] != (uint?)ragn["id"] || restore["fields"] is not JObject fields || (string?)restore["native"] != (string?)intent["beforeState"]?["native"] || Hash(fields.ToString(Formatting.None)) != (string?)restore["native"]) throw new InvalidDataException("Gambler identity recovery differs from its canonical restoration proof.");
    }
    private static JObject RebindManifest() => Read<JObject>(Path.Combine(WorldDirectory, "identity-v1", "manifest.json"));
    /// <summary>
    /// Other services, and "ragn" with no rebind record, use the plain reader. Otherwise the state
    /// file is read strictly.
    /// </summary>
    private static ActorState ReadBindingState(string service)
    {
        string path = ActorPath(service);
        if (service != "ragn" || (!EvidenceExists(RagnRebindPath) && !EvidenceExists(RagnRebindPath + ".tmp"))) return Read<ActorState>(path);
        var state = RebindJson(path, MaximumJson);
        if (EvidenceExists(path + ".tmp"))
        {
            var publication = RebindJson(path + ".tmp", MaximumJson);
            // The primary rebind record is preferred, and the temporary one is the fallback.
            var rebind = CurrentRagnRebind() ?? CurrentRagnRebind(true);
            // A pending publication must equal the transition's After state, while the primary
            // must still hold its initial state.
            if (!RagnRebindEvidence.InitialState(rebind, state) || !JToken.DeepEquals(publication, RagnRebindEvidence.After(rebind))) throw new InvalidDataException("Gambler state publication differs from its exact identity transition.");
        }
        return state.ToObject<ActorState>() ?? throw new InvalidDataException("Gambler state is empty.");
    }
    /// <summary>
    /// A direct identity match returns true. For "ragn", a verified rebind whose base identity
    /// equals user and id, and whose target state matches this state, also counts; a context
    /// mismatch throws instead of returning false.
    /// </summary>
    private static bool ReboundCanonical(ActorState state, long user, uint id)
    {
        if (state.actorUser == user && state.actorId == id) return true;
        if (state.service != "ragn") return false;
        var rebind = CurrentRagnRebind();
        if (rebind is null) return false;
        RequireRebindContext(rebind, RebindManifest());
        return (long)rebind["baseUser"]! == user && (uint)rebind["baseId"]! == id && RagnRebindEvidence.TargetState(rebind, StateJson(state));
    }
}
