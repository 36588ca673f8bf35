/*
 * Keeps island service evidence as JSON receipt files beside world and character data, and uses
 * them to gate changes to native world objects (ZDOs). Each receipt is written to a temporary file
 * and then moved or replaced into place. Reads refuse a leftover .tmp, a missing primary beside a
 * .bak, a directory, or an oversized file, so an interrupted step stops instead of repeating.
 * Immutable receipts are written at most once, and WriteExactOnce lets a retry pass only when its
 * content equals what is stored. Reset receipts chain to each other by SHA-256 hash, and the epoch
 * set by SelectWorldEpoch picks the directory that holds the service receipts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Moves the anvil to its final stage and pose as a two-receipt transaction. started.json
        /// holds the original pose, the target and the anvil property before anything changes, and
        /// done.json holds the hash of that intent afterwards. A rerun after a crash uses the
        /// stored target instead of the passed pose, so the anvil lands where it was first sent.
        /// done.json is written with WriteExactOnce, so a repeat with equal content passes.
        /// </summary>
        internal static void RefineAnvil(ZDO actor, Vector3 at, Quaternion rotation)
        {
            // State checks the frozen receipt against the native object and may rewrite a schema 1
            // receipt before refinement begins.
            ActorState state = State(actor);
            if (state.service != "anvil" || state.pending != null)
                throw new InvalidDataException("Anvil refinement has unsupported pending service evidence.");
            // The stage must lie in 0..MaximumAnvilStage. A stage already at the maximum is
            // allowed, so a resumed run whose stage was already set still passes.
            int current = actor.GetInt("pt.anvil.stage", 0);
            int target = Pov6IslandServices.MaximumAnvilStage;
            if (current < 0 || current > target)
                throw new InvalidDataException("Anvil stage is unsupported; its property was retained.");
            string directory = Path.Combine(WorldDirectory, "anvil-refinement-v1");
            string started = Path.Combine(directory, "started.json");
            string done = Path.Combine(directory, "done.json");
            // A .tmp, or a .bak without its primary, for either receipt stops here before any
            // native value is changed.
            RequirePrimaryForFamily(started);
            RequirePrimaryForFamily(done);
            JObject originalProperty = AnvilProperty(actor);
            JObject stored = Pose(at, rotation, target);
            JObject intent;
            if (File.Exists(started))
            {
                intent = Read<JObject>(started);
                JObject storedTarget = intent["target"] as JObject ?? throw new InvalidDataException("Anvil refinement has no retained target.");
                // Overwrites the caller's at and rotation with the retained target pose.
                ReadLayoutPose(storedTarget, out at, out rotation);
                if ((int?)storedTarget["stage"] != target)
                    throw new InvalidDataException("Anvil refinement retained target is unsupported.");
                stored = storedTarget;
                if ((int?)intent["schema"] != 1
                    || (long?)intent["world"] != state.world
                    || (long?)intent["user"] != state.actorUser
                    || (uint?)intent["id"] != state.actorId
                    || !JToken.DeepEquals(intent["property"], originalProperty))
                    throw new InvalidDataException("Anvil refinement differs from its retained original; no property was replaced.");
                JObject before = intent["before"] as JObject ?? throw new InvalidDataException("Anvil refinement has no original pose.");
                // The stage must equal either the recorded starting stage or the target. With a
                // before stage of 1 and a target of 3, a current stage of 1 or 3 passes and 2
                // throws.
                if ((int?)before["stage"] != current && target != current)
                    throw new InvalidDataException("Anvil stage changed outside its retained refinement; originals were kept.");
                RequireResumablePose(actor, before, stored);
            }
            else if (File.Exists(done))
            {
                // done.json without started.json leaves no intent to check the result against, so
                // nothing is applied.
                throw new InvalidDataException("Anvil refinement original is missing; its result was retained.");
            }
            else
            {
                intent = new JObject
                {
                    ["schema"] = 1,
                    ["world"] = state.world,
                    ["user"] = state.actorUser,
                    ["id"] = state.actorId,
                    ["before"] = Pose(actor.GetPosition(), actor.GetRotation(), current),
                    ["target"] = stored,
                    ["property"] = originalProperty
                };
                // The intent is written as immutable before the first mutation, so a crash after
                // this point always resumes through the branch above.
                Write(started, intent, true);
            }
            actor.Set("pt.anvil.stage", target);
            actor.SetPosition(at);
            actor.SetRotation(rotation);
            // The anvil property captured at the start must survive the stage and pose change
            // unchanged.
            if (!JToken.DeepEquals(AnvilProperty(actor), originalProperty))
                throw new InvalidDataException("Anvil property changed during refinement; evidence was kept.");
            // On a resumed run where done.json already exists, this passes only when the intent
            // hash is the same.
            WriteExactOnce(done, new { schema = 1, result = Hash(intent.ToString(Formatting.None)) });
            actor.Set("mellarel.beyond.pov6.island.anvilRefinement", 1);
        }
        /// <summary>
        /// Reset receipts live per world, outside the epoch-selected WorldDirectory, so they are
        /// found whichever epoch is selected.
        /// </summary>
        internal static string ResetDirectory
        {
            get { return Path.Combine(BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "pov67-island-reset"); }
        }
        /// <summary>
        /// Returns false when no owner authorization file exists and true when it matches. It
        /// throws when the file exists but fails the identity rules for this world and epoch. With
        /// recordUse the use is logged once. Later calls pass only while the authorization text and
        /// IslandEpoch stay the same, because the stored receipt includes the hash of the raw text.
        /// </summary>
        internal static bool ResetAuthorized(bool recordUse)
        {
            string authorization = Path.Combine(ResetDirectory, "owner-authorized.json");
            RequirePrimaryForFamily(authorization);
            if (!File.Exists(authorization))
                return false;
            JObject storedAuthorization = Read<JObject>(authorization);
            // Missing fields default to 0 or null before the rules see them, so an absent world
            // reads as 0.
            if (!Pov6IslandIdentityRules.ResetAuthorization(
                    (int?)storedAuthorization["schema"] ?? 0,
                    ZNet.instance.GetWorldUID(),
                    (long?)storedAuthorization["world"] ?? 0L,
                    (int?)storedAuthorization["epoch"] ?? 0,
                    (string)storedAuthorization["scope"]))
                throw new InvalidDataException("Island stored-content reset authorization does not match this world and epoch.");
            if (recordUse)
                WriteExactOnce(Path.Combine(ResetDirectory, "authorization-used.json"), new
                {
                    schema = 1,
                    world = ZNet.instance.GetWorldUID(),
                    epoch = IslandEpoch,
                    authorization = Hash(File.ReadAllText(authorization))
                });
            return true;
        }
        /// <summary>
        /// The intent records the hash of the given manifest. ResetIntentHash later rechecks it
        /// against manifest.json in ResetDirectory, so the intent verifies only when the manifest
        /// passed here has the same content as that file.
        /// </summary>
        internal static void ResetIntent(string archiveManifest)
        {
            WriteExactOnce(Path.Combine(ResetDirectory, "intent.json"), new
            {
                schema = 1,
                world = ZNet.instance.GetWorldUID(),
                epoch = IslandEpoch,
                archive = ResetManifestHash(archiveManifest),
                scope = "exact-owned-legacy-island-services-and-contents",
                ownerReceipts = "retained-no-refund-no-reissue"
            });
        }
        /// <summary>
        /// 8388608 bytes is 8 MiB. The hash is taken over the raw text, so reformatting the file
        /// changes the hash even when its values stay the same. A file holding only null yields a
        /// null manifest, the null-conditional reads become null, and the check throws.
        /// </summary>
        private static string ResetManifestHash(string path)
        {
            RequirePrimaryForFamily(path);
            if (!File.Exists(path) || new FileInfo(path).Length > 8388608L)
                throw new InvalidDataException("Island reset archive manifest is missing or exceeds its bound.");
            string data = File.ReadAllText(path);
            JObject manifest = JsonConvert.DeserializeObject<JObject>(data, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 24
            });
            if ((int?)manifest?["schema"] != 1 || (long?)manifest?["world"] != ZNet.instance.GetWorldUID() || (int?)manifest?["epoch"] != IslandEpoch)
                throw new InvalidDataException("Island reset archive belongs to another world or epoch.");
            return Hash(data);
        }
        /// <summary>
        /// Revalidates the intent fields and recomputes the manifest hash on every call, then
        /// hashes the intent's raw text. ResetWasCompleted and CompleteReset both depend on it, so
        /// an edited manifest or intent blocks both.
        /// </summary>
        private static string ResetIntentHash()
        {
            string path = Path.Combine(ResetDirectory, "intent.json");
            RequirePrimaryForFamily(path);
            JObject intent = Read<JObject>(path);
            if ((int?)intent["schema"] != 1
                || (long?)intent["world"] != ZNet.instance.GetWorldUID()
                || (int?)intent["epoch"] != IslandEpoch
                || (string)intent["scope"] != "exact-owned-legacy-island-services-and-contents"
                || (string)intent["ownerReceipts"] != "retained-no-refund-no-reissue"
                || (string)intent["archive"] != ResetManifestHash(Path.Combine(ResetDirectory, "manifest.json")))
                throw new InvalidDataException("Island reset intent differs from its immutable archive.");
            return Hash(File.ReadAllText(path));
        }
        /// <summary>
        /// Archives one actor before a reset. A native snapshot is always written. For services
        /// other than the anchor, any pending legacy authorization is then voided, or, when the
        /// legacy state cannot be read, the raw legacy files are recorded by size and hash. Owner
        /// evidence is left unchanged.
        /// </summary>
        internal static void ArchiveResetActor(ZDO actor)
        {
            string service = actor.GetString("mellarel.beyond.pov6.island.service", "");
            (long user, uint id) natural = (actor.m_uid.UserID, actor.m_uid.ID);
            // Falls back to the native uid when no canonical address can be derived, and
            // canonicalVerified records which of the two was stored.
            bool canonical = false;
            try
            {
                natural = CanonicalAddress(actor);
                canonical = true;
            }
            catch (InvalidDataException)
            {
            }
            JObject native = new JObject
            {
                ["schema"] = 1,
                ["world"] = ZNet.instance.GetWorldUID(),
                ["epoch"] = IslandEpoch,
                ["service"] = service,
                ["user"] = natural.user,
                ["id"] = natural.id,
                ["canonicalVerified"] = canonical,
                ["nativeUser"] = actor.m_uid.UserID,
                ["nativeId"] = actor.m_uid.ID,
                ["identitySchema"] = actor.GetInt("mellarel.beyond.pov6.island.identity.schema", 0),
                ["identityWorld"] = actor.GetLong("mellarel.beyond.pov6.island.identity.world", 0L),
                ["identityUser"] = actor.GetLong("mellarel.beyond.pov6.island.identity.user", 0L),
                ["identityId"] = actor.GetLong("mellarel.beyond.pov6.island.identity.id", 0L),
                ["prefab"] = actor.GetPrefab(),
                ["position"] = Pose(actor.GetPosition(), actor.GetRotation(), actor.GetInt("pt.anvil.stage", 0)),
                ["phase"] = actor.GetString("mellarel.beyond.pov6.island.phase", ""),
                ["native"] = Fingerprint(actor),
                ["anvilProperty"] = AnvilProperty(actor),
                ["encounter"] = actor.GetString("pt.enc.id", "")
            };
            foreach (string key in new[] { "pt.sig.stock", "pt.sig.price", "pt.sig.sold", "pt.wand.offers", "pt.finds.items", "pt.finds.sold", "pt.merch.ledger", "mellarel.beyond.pov6.island.prices" })
                native[key] = actor.GetString(key, "");
            native["wandDone"] = actor.GetBool("pt.wand.done", false);
            native["wandChoice"] = actor.GetInt("pt.wand.choice", 0);
            // Reparsed so values carry the same types they have when read back from disk.
            native = JsonConvert.DeserializeObject<JObject>(native.ToString(Formatting.None), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 32 });
            // The file is named by its content hash, so archiving an unchanged actor again passes
            // WriteExactOnce without writing, while a changed actor gets a separate file.
            string nativeHash = Hash(native.ToString(Formatting.None));
            WriteExactOnce(Path.Combine(ResetDirectory, "native-originals", nativeHash + ".json"), native);
            // The anchor has no legacy host file to void.
            if (service == "anchor")
                return;
            string path = Path.Combine(LegacyWorldDirectory, service + ".json");
            // Returns only when the whole file family is absent. A lone .bak or .tmp goes on to
            // Read, which throws and leads to the voided-unknown branch below.
            if (!File.Exists(path) && !File.Exists(path + ".bak") && !File.Exists(path + ".tmp"))
                return;
            JObject pending;
            Packet packet;
            try
            {
                JObject state = Read<JObject>(path);
                if ((int?)state["schema"] != 1
                    || (long?)state["world"] != ZNet.instance.GetWorldUID()
                    || (string)state["service"] != service)
                    throw new InvalidDataException("Unsupported legacy host state.");
                // No pending authorization means nothing needs voiding.
                if (state["pending"] == null || state["pending"].Type == JTokenType.Null)
                    return;
                pending = state["pending"] as JObject
                    ?? throw new InvalidDataException("Unsupported legacy authorization.");
                packet = pending.ToObject<Packet>()
                    ?? throw new InvalidDataException("Unsupported legacy authorization.");
                if (!Valid(packet) || packet.world != ZNet.instance.GetWorldUID() || packet.service != service)
                    throw new InvalidDataException("Unsupported legacy authorization.");
            }
            catch (Exception exception) when (exception is JsonException || exception is InvalidDataException || exception is FormatException || exception is OverflowException)
            {
                // Reached on parse, shape or numeric conversion failures, including those from
                // ToObject; other exceptions propagate. Each existing member of the family is
                // hashed as found.
                JArray files = new JArray();
                foreach (string suffix in new[] { "", ".bak", ".tmp" })
                {
                    string candidate = path + suffix;
                    if (File.Exists(candidate))
                    {
                        using FileStream evidence = File.OpenRead(candidate);
                        using SHA256 digest = SHA256.Create();
                        // 16777216 bytes is 16 MiB. Exceeding it throws from inside the catch
                        // block, so no voided receipt is written for this actor and the exception
                        // leaves the method.
                        if (evidence.Length > 16777216L)
                            throw new InvalidDataException("Legacy host evidence exceeds the archived file bound.");
                        files.Add(new JObject
                        {
                            ["file"] = service + ".json" + suffix,
                            ["bytes"] = evidence.Length,
                            ["sha256"] = BitConverter.ToString(digest.ComputeHash(evidence)).Replace("-", "")
                        });
                    }
                }
                JObject voided = new JObject
                {
                    ["schema"] = 1,
                    ["world"] = ZNet.instance.GetWorldUID(),
                    ["epoch"] = IslandEpoch,
                    ["service"] = service,
                    ["outcome"] = "voided-unknown-host-evidence",
                    ["files"] = files,
                    ["ownerEvidence"] = "unchanged-no-refund-no-reissue",
                    ["nativeSnapshot"] = nativeHash
                };
                // Keyed by the hash of its own content, so recording the same unknown evidence
                // again is a no-op.
                WriteExactOnce(Pov67ResetEvidencePaths.Unknown(ResetDirectory, Hash(voided.ToString(Formatting.None))), voided);
                return;
            }
            // Keyed by packet id. A second reset pass with the same pending packet passes, while
            // different content under the same id throws.
            WriteExactOnce(Path.Combine(ResetDirectory, "voided-authorizations", packet.id + ".json"), new
            {
                schema = 1,
                world = ZNet.instance.GetWorldUID(),
                epoch = IslandEpoch,
                authorization = packet.id,
                hash = Hash(pending.ToString(Formatting.None)),
                outcome = "voided-by-island-reset",
                ownerEvidence = "unchanged-no-refund-no-reissue"
            });
        }
        /// <summary>
        /// Returns false without done.json. It throws when done.json names another world, another
        /// epoch, or an intent hash that differs from the current one.
        /// </summary>
        internal static bool ResetWasCompleted()
        {
            string path = Path.Combine(ResetDirectory, "done.json");
            RequirePrimaryForFamily(path);
            if (!File.Exists(path))
                return false;
            JObject done = Read<JObject>(path);
            if ((int?)done["schema"] != 1
                || (long?)done["world"] != ZNet.instance.GetWorldUID()
                || (int?)done["epoch"] != IslandEpoch
                || (string)done["intent"] != ResetIntentHash())
                throw new InvalidDataException("Island reset completion differs from its retained intent.");
            return true;
        }
        internal static void CompleteReset()
        {
            // Needs a valid intent and manifest. A rerun while both are unchanged is a no-op.
            WriteExactOnce(Path.Combine(ResetDirectory, "done.json"), new
            {
                schema = 1,
                world = ZNet.instance.GetWorldUID(),
                epoch = IslandEpoch,
                intent = ResetIntentHash()
            });
        }
        /// <summary>
        /// Accepts only the host, a nonzero world equal to the current world UID, and a known
        /// epoch. It stores the pair that SelectedEpoch checks.
        /// </summary>
        internal static void SelectWorldEpoch(long world, int epoch)
        {
            if (ZNet.instance == null
                || !ZNet.instance.IsServer()
                || world == 0
                || world != ZNet.instance.GetWorldUID()
                || !Pov6IslandIdentityRules.KnownEpoch(epoch))
                throw new InvalidDataException("Island service mode needs this host's exact current world.");
            _selectedWorld = world;
            _selectedEpoch = epoch;
        }
        internal static int SelectedEpoch
        {
            get
            {
                // Rechecked on every read, so on a client or after a world change any path built
                // from WorldDirectory throws instead of using a stale epoch.
                if (ZNet.instance == null
                    || !ZNet.instance.IsServer()
                    || _selectedWorld != ZNet.instance.GetWorldUID()
                    || !Pov6IslandIdentityRules.KnownEpoch(_selectedEpoch))
                    throw new InvalidDataException("Island service mode is not ready for this world.");
                return _selectedEpoch;
            }
        }
        internal static string LegacyWorldDirectory
        {
            get { return Path.Combine(BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "pov6-island"); }
        }
        private static string WorldDirectory
        {
            get
            {
                // Epoch 0 uses the legacy directory itself, and every other epoch shares
                // epochs/pov67 beneath it.
                return SelectedEpoch == 0
                    ? LegacyWorldDirectory
                    : Path.Combine(LegacyWorldDirectory, "epochs", "pov67");
            }
        }
        /// <summary>
        /// True when any reset receipt family member, any reset evidence directory or file, or a
        /// non-empty epochs/pov67 entry exists. An empty epochs/pov67 directory counts as absent,
        /// while a plain file of that name counts as evidence.
        /// </summary>
        internal static bool HasResetEvidence()
        {
            foreach (string name in new[] { "intent.json", "authorization-used.json", "done.json" })
            {
                string path = Path.Combine(ResetDirectory, name);
                if (File.Exists(path) || File.Exists(path + ".bak") || File.Exists(path + ".tmp"))
                    return true;
            }
            foreach (string name in new[] { "native-originals", "voided-authorizations", "voided-unknown-host-evidence", "u" })
            {
                string path = Path.Combine(ResetDirectory, name);
                if (Directory.Exists(path) || File.Exists(path))
                    return true;
            }
            string epoch67 = Path.Combine(LegacyWorldDirectory, "epochs", "pov67");
            return File.Exists(epoch67) || Directory.Exists(epoch67) && Directory.EnumerateFileSystemEntries(epoch67).Any();
        }
        private static string ActorPath(string service)
        {
            return Path.Combine(WorldDirectory, service + ".json");
        }
        /// <summary>
        /// True only when the epoch-selected directory is absent or empty and no existing ancestor
        /// up to the data root is a file or a reparse point. Missing ancestors are skipped. The
        /// walk stops at the root, compared case-insensitively, and otherwise runs up to the
        /// filesystem root. I/O and access errors give false. Other exceptions propagate, such as
        /// the InvalidDataException from SelectedEpoch.
        /// </summary>
        internal static bool PrivateAnvilReceiptStoreAbsent()
        {
            try
            {
                string path = Path.GetFullPath(WorldDirectory);
                StoragePathGuard.RejectLinks(path);
                string root = Path.GetFullPath(BeyondDataPaths.Root)
                    .TrimEnd(Path.DirectorySeparatorChar);
                for (string branch = path; branch != null; branch = Path.GetDirectoryName(branch))
                {
                    try
                    {
                        FileAttributes attributes = File.GetAttributes(branch);
                        if ((attributes & FileAttributes.Directory) == 0
                            || (attributes & FileAttributes.ReparsePoint) != 0)
                            return false;
                    }
                    catch (FileNotFoundException)
                    {
                        // No receipt branch exists yet; the private root remains checked.
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // Same as above; this still cannot trust a nonprivate parent.
                    }
                    if (string.Equals(branch, root, StringComparison.OrdinalIgnoreCase))
                        break;
                }
                return !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
        private static string OwnerDirectory(Player player, Packet packet)
        {
            // One directory per character and packet id.
            return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", packet.id);
        }
        private static string PendingPath(Player player)
        {
            // One pending file per character, shared by all packets.
            return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", "pending.json");
        }
        private static string HostDirectory(Packet packet)
        {
            // Host-side transaction evidence sits under the epoch-selected directory, one folder
            // per packet id.
            return Path.Combine(WorldDirectory, "transactions", packet.id);
        }
        private static string Json(object data)
        {
            return JsonConvert.SerializeObject(data, Formatting.None);
        }
        private static string Hash(string data)
        {
            // Yields 64 uppercase hex characters. Stored receipts compare hashes in this exact
            // form, so a change of casing or encoding would stop old receipts from matching.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace("-", "");
        }
        /// <summary>
        /// Reads a primary receipt only when it is a regular file with no .tmp beside it and no
        /// larger than MaximumJson bytes; the .bak is not consulted. Error messages carry the path
        /// relative to the data root.
        /// </summary>
        private static T Read<T>(string path) where T : class
        {
            RecoveryFilePaths.Validate(path);
            StoragePathGuard.RejectLinks(path);
            RecoveryFilePaths.Validate(path + ".tmp");
            StoragePathGuard.RejectLinks(path + ".tmp");
            string relative = Path.GetRelativePath(BeyondDataPaths.Root, path).Replace('\\', '/');
            FileAttributes primary;
            try
            {
                primary = File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                throw new InvalidDataException("Island receipt primary is missing; evidence retained: " + relative);
            }
            catch (DirectoryNotFoundException)
            {
                throw new InvalidDataException("Island receipt primary is missing; evidence retained: " + relative);
            }
            FileAttributes? temporary;
            try
            {
                temporary = File.GetAttributes(path + ".tmp");
            }
            catch (FileNotFoundException)
            {
                temporary = null;
            }
            catch (DirectoryNotFoundException)
            {
                temporary = null;
            }
            // GetValueOrDefault gives 0 when no .tmp exists, so only the primary is tested in that
            // case.
            if ((primary & FileAttributes.Directory) != 0
                || (temporary.GetValueOrDefault() & FileAttributes.Directory) != 0)
                throw new InvalidDataException("Island receipt path is not a regular file; evidence retained: " + relative);
            if (temporary != null)
                throw new InvalidDataException("Island receipt has interrupted temporary evidence; originals retained: " + relative);
            if (new FileInfo(path).Length > MaximumJson)
                throw new InvalidDataException("Island receipt exceeds its supported bound.");
            // Type names and $ metadata are ignored, so file content cannot choose .NET types. A
            // file holding the null literal throws as empty.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                MaxDepth = 32
            }) ?? throw new InvalidDataException("Island receipt is empty.");
        }
        /// <summary>
        /// Writes to .tmp, flushes it to disk, then replaces the primary (keeping the previous copy
        /// as .bak) or moves it into place, so the primary only ever holds a complete write.
        /// Immutable writes refuse when a primary or .bak exists. CreateNew throws if a .tmp is
        /// already present.
        /// </summary>
        private static void Write(string path, object data, bool immutable = false)
        {
            string json = Json(data);
            // The bound is checked before any directory or file is touched.
            if (json.Length > MaximumJson)
                throw new InvalidDataException("Island receipt exceeds its supported bound.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (immutable && (File.Exists(path) || File.Exists(path + ".bak")))
                throw new InvalidDataException("Island operation evidence already exists; no automatic replay.");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            using (FileStream output = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            if (File.Exists(path))
                File.Replace(path + ".tmp", path, path + ".bak");
            else
                File.Move(path + ".tmp", path);
        }
        /// <summary>
        /// Idempotent write: equal existing content passes and different content throws. The
        /// comparison is between JSON tokens, so a value type change, such as an integer against a
        /// float, counts as a difference.
        /// </summary>
        private static void WriteExactOnce(string path, object data)
        {
            if (File.Exists(path))
            {
                if (!JToken.DeepEquals(Read<JObject>(path), JObject.FromObject(data)))
                    throw new InvalidDataException("Island immutable receipt differs from its retained original.");
                return;
            }
            Write(path, data, true);
        }
        private static void RequirePrimaryForFamily(string path)
        {
            // Called before reading or writing a receipt. A .tmp, or a .bak without its primary,
            // means an earlier write stopped partway.
            if (!File.Exists(path) && (File.Exists(path + ".bak") || File.Exists(path + ".tmp")))
                throw new InvalidDataException("Island operation primary is missing while recovery originals remain; no factory or mutation was repeated.");
            if (File.Exists(path + ".tmp"))
                throw new InvalidDataException("Island operation has interrupted temporary evidence; no factory or mutation was repeated.");
        }
        internal static void RefuseLostAnchor()
        {
            // Any entry in the epoch directory blocks creating a replacement anchor.
            if (Directory.Exists(WorldDirectory) && Directory.GetFileSystemEntries(WorldDirectory).Length > 0)
                throw new InvalidDataException("Saved island service evidence exists without its world anchor; no replacement was made.");
        }
        internal static void RecordAnchor(ZDO anchor)
        {
            // Steps run in this order: birth paths are validated, the anchor receipt is written
            // once, the identity is recorded, and only then is the native object tagged.
            ValidateAnchorBirthPaths();
            Vector3 origin = anchor.GetVec3("mellarel.beyond.pov6.island.origin", Vector3.zero);
            JObject anchorReceipt = new JObject
            {
                ["schema"] = 1,
                ["world"] = ZNet.instance.GetWorldUID(),
                ["user"] = anchor.m_uid.UserID,
                ["id"] = anchor.m_uid.ID,
                ["level"] = anchor.GetInt("mellarel.beyond.pov6.island.level", 0),
                ["x"] = origin.x,
                ["y"] = origin.y,
                ["z"] = origin.z
            };
            // The epoch field is added only for nonzero epochs, so epoch 0 receipts keep the
            // legacy shape.
            if (SelectedEpoch != 0)
                anchorReceipt["epoch"] = SelectedEpoch;
            IslandAnchorBirthEvidence.WriteOnce(Path.Combine(WorldDirectory, "anchor.json"), Json(anchorReceipt));
            RecordCreatedAnchorIdentity();
            TagIdentity(anchor, anchor.m_uid.UserID, anchor.m_uid.ID);
        }
        internal static void CheckAnchor(ZDO anchor)
        {
            // Compares the native anchor's metadata and uid with anchor.json; any mismatch throws.
            JObject storedAnchor = Read<JObject>(Path.Combine(WorldDirectory, "anchor.json"));
            if (!AnchorMetadata(anchor, storedAnchor) || !SameActor(anchor, (long)storedAnchor["user"], (uint)storedAnchor["id"]))
                throw new InvalidDataException("Native island anchor does not match retained evidence.");
        }
        internal static void StartFactory(ZDO actor)
        {
            string service = actor.GetString("mellarel.beyond.pov6.island.service", "");
            // Immutable, so a second start for the same service in the same epoch directory
            // throws.
            Write(Path.Combine(WorldDirectory, service + "-factory-started.json"), new
            {
                schema = 1,
                world = ZNet.instance.GetWorldUID(),
                user = actor.m_uid.UserID,
                id = actor.m_uid.ID,
                service
            }, true);
        }
        internal static void FreezeActor(ZDO actor)
        {
            string service = actor.GetString("mellarel.beyond.pov6.island.service", "");
            // The receipt is fixed before the identity is recorded and tagged. Each freeze gets a
            // fresh 32-hex-character random challenge.
            Write(ActorPath(service), new ActorState
            {
                world = ZNet.instance.GetWorldUID(),
                actorUser = actor.m_uid.UserID,
                actorId = actor.m_uid.ID,
                epoch = SelectedEpoch,
                service = service,
                native = Fingerprint(actor),
                challenge = Guid.NewGuid().ToString("N")
            }, true);
            RecordCreatedIdentity(actor, service);
            TagIdentity(actor, actor.m_uid.UserID, actor.m_uid.ID);
        }
        internal static void CheckActor(ZDO actor)
        {
            State(actor);
        }
        internal static void ActivateFactory(ZDO actor, Action initialize)
        {
            // The state is checked before the start receipt is written, and initialize runs only
            // after that receipt exists. SaveState receives the state read before initialization.
            // If initialize throws, the started receipt remains and a later activation for this
            // service throws.
            ActorState before = State(actor);
            StartFactory(actor);
            initialize();
            SaveState(actor, before);
        }
        private static ActorState State(ZDO actor)
        {
            // Loads the receipt for the actor's service and requires the native contents and
            // identity to match it.
            string service = actor.GetString("mellarel.beyond.pov6.island.service", "");
            ActorState state = Read<ActorState>(ActorPath(service));
            RequireCurrentRagnState(state);
            if (!ActorContents(actor, state, service) || !SameActor(actor, state.actorUser, state.actorId))
                throw new InvalidDataException("Native island stock/claim differs from its external receipt. No reroll, reissue or automatic repair was made.");
            // A schema 1 receipt is accepted only when it shows no sequence, challenge, pending or
            // lastDone progress, and is then rewritten through SaveState; any such progress is
            // rejected. The lifted comparison ?.sequence > 0 is false when pending or lastDone is
            // null.
            if (state.schema == 1)
            {
                if (state.sequence != 0
                    || state.challenge.Length != 0
                    || state.pending?.sequence > 0
                    || state.lastDone?.sequence > 0)
                    throw new InvalidDataException("Legacy island state contains unknown completion fields; original retained.");
                SaveState(actor, state);
            }
            return state;
        }
    }
}
