/*
 * Retires island service actors by writing a one-time JSON receipt before setting their retired
 * flag. Refines an anvil through a started/done journal pair, so an interrupted move can be
 * resumed or checked. Runs a stored-content reset whose authorization, intent, per-actor archives
 * and completion are each written once under the reset directory. Writes go to a temporary file
 * that then replaces the primary, and reads refuse any leftover temporary file, so an interrupted
 * write stops further work instead of being overwritten. SelectWorldEpoch must succeed before
 * WorldDirectory, and everything built on it, can be used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace Beyond.Plugin.Integration
{
    internal static partial class Pov6IslandTransactions
    {
        /// <summary>
        /// Returns false without writing anything while the actor still has a pending transaction.
        /// Otherwise it records the keeper's identity, offers, encounter and wand values in a
        /// once-only receipt, then sets the retired flag. A repeat call after a crash is accepted
        /// when the values still match, and throws if they changed in between.
        /// </summary>
        internal static bool RetireKeeper(ZDO actor)
        {
            var a = State(actor);
            // A wrong service throws rather than returning false, so the caller cannot treat it as
            // a retry-later case the way it treats a pending transaction.
            if (a.service != "keeper") throw new InvalidDataException("Island retirement requires the exact historical Keeper record.");
            if (a.pending != null) return false;
            WriteExactOnce(Path.Combine(WorldDirectory, "keeper-retirement-v1.json"),
                new { schema = 1, world = a.world, user = a.actorUser, id = a.actorId, native = a.native, lastDone = a.lastDone?.id ?? "", offers = actor.GetString("pt.wand.offers", ""), encounterState = actor.GetInt("pt.enc.state", 0), encounterBy = actor.GetLong("pt.enc.by", 0L), choice = actor.GetInt("pt.wand.choice", 0), completed = actor.GetBool("pt.wand.done", false) });
            // Ownership is taken before the flag is set, so the retired value is written by this
            // peer as owner.
            if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
            actor.Set("mellarel.beyond.pov6.island.retired", true);
            return true;
        }

        /// <summary>
        /// Same sequence as keeper retirement, but the receipt holds the stock, price and sold
        /// strings.
        /// </summary>
        internal static bool RetireSigrid(ZDO actor)
        {
            var a = State(actor);
            if (a.service != "sigrid") throw new InvalidDataException("Island retirement requires the exact historical Sigrid record.");
            if (a.pending != null) return false;
            WriteExactOnce(Path.Combine(WorldDirectory, "sigrid-retirement-v1.json"),
                new { schema = 1, world = a.world, user = a.actorUser, id = a.actorId, native = a.native, lastDone = a.lastDone?.id ?? "", stock = actor.GetString("pt.sig.stock", ""), price = actor.GetString("pt.sig.price", ""), sold = actor.GetString("pt.sig.sold", "") });
            if (!actor.IsOwner()) actor.SetOwner(ZDOMan.GetSessionID());
            actor.Set("mellarel.beyond.pov6.island.retired", true);
            return true;
        }
        /// <summary>
        /// Snapshot of the anvil's contents, used as a fingerprint that is compared with DeepEquals
        /// before and after a refinement. A missing items array is encoded as the Base64 of an
        /// empty array, which is an empty string. The stage is deliberately outside this snapshot,
        /// so changing it does not change the fingerprint.
        /// </summary>
        private static JObject AnvilProperty(ZDO actor)
        {
            return new JObject
            {
                ["items"] = Convert.ToBase64String(actor.GetByteArray(ZDOVars.s_items, null) ?? Array.Empty<byte>()),
                ["book"] = actor.GetString("pt.anvil.stock.v1", ""),
                ["slots"] = actor.GetString("pt.anvil.slots", ""),
                ["cache"] = actor.GetBool("pt.anvil.cache", false),
                ["prefab"] = actor.GetPrefab()
            };
        }
        /// <summary>
        /// Flattens a position, a rotation quaternion and a stage into one JObject, the form used
        /// for journal poses and archived positions.
        /// </summary>
        private static JObject Pose(Vector3 position, Quaternion rotation, int stage) { return new JObject { ["x"] = position.x, ["y"] = position.y, ["z"] = position.z, ["qx"] = rotation.x, ["qy"] = rotation.y, ["qz"] = rotation.z, ["qw"] = rotation.w, ["stage"] = stage }; }

        /// <summary>
        /// Follows one of three paths. With no started.json, it writes a journal and then moves the
        /// anvil. With started.json but no done.json, it checks that the contents and pose allow a
        /// resume, then repeats the move. With both files, it checks that the completion matches
        /// and only reapplies the stage and marker. The stage always ends at MaximumAnvilStage.
        /// </summary>
        internal static void RefineAnvil(ZDO actor, Vector3 at, Quaternion rotation)
        {
            var a = State(actor);
            if (a.service != "anvil" || a.pending != null) throw new InvalidDataException("Anvil refinement has unsupported pending service evidence.");
            var stage = actor.GetInt("pt.anvil.stage", 0);
            var target = Pov6IslandServices.MaximumAnvilStage;
            // The accepted range is zero to the maximum inclusive, so an anvil already at the
            // target stage passes.
            if (stage < 0 || stage > target) throw new InvalidDataException("Anvil stage is unsupported; its property was retained.");
            var directory = Path.Combine(WorldDirectory, "anvil-refinement-v1");
            var started = Path.Combine(directory, "started.json");
            var completion = Path.Combine(directory, "done.json");
            // An interrupted write of either journal file, shown by a lone .bak or a .tmp, halts
            // the refinement before anything is read or changed.
            RequirePrimaryForFamily(started);
            RequirePrimaryForFamily(completion);
            var property = AnvilProperty(actor);
            // The caller's pose is only the default destination. On resume it is replaced by the
            // retained target.
            var destination = Pose(at, rotation, target);
            JObject journal;
            if (File.Exists(started))
            {
                journal = Read<JObject>(started);
                if (!(journal["target"] is JObject retained)) throw new InvalidDataException("Anvil refinement has no retained target.");
                // Overwrites the caller's position and rotation with the retained target, so a
                // resumed move goes to the original destination.
                ReadLayoutPose(retained, out at, out rotation);
                if ((int?)retained["stage"] != target) throw new InvalidDataException("Anvil refinement retained target is unsupported.");
                destination = retained;
                // The journal must belong to this same world and actor address, otherwise nothing
                // is replaced.
                if ((int?)journal["schema"] != 1 || (long?)journal["world"] != a.world || (long?)journal["user"] != a.actorUser || (uint?)journal["id"] != a.actorId)
                    throw new InvalidDataException("Anvil refinement differs from its retained original; no property was replaced.");
                // The move already finished, so only the stage and marker are set again. The
                // position is not touched.
                if (File.Exists(completion))
                {
                    if (!IslandLayoutCompletion.Matches(journal, Read<JObject>(completion))) throw new InvalidDataException("Anvil refinement result differs from its original; current property is retained.");
                    actor.Set("pt.anvil.stage", target);
                    actor.Set("mellarel.beyond.pov6.island.anvilRefinement", 1);
                    if (!JToken.DeepEquals(AnvilProperty(actor), property)) throw new InvalidDataException("Anvil property changed during refinement recovery; evidence retained.");
                    return;
                }
                if (!JToken.DeepEquals(journal["property"], property)) throw new InvalidDataException("Anvil property changed during an interrupted refinement; originals retained.");
                var before = journal["before"] as JObject ?? throw new InvalidDataException("Anvil refinement has no original pose.");
                // Accepts the current stage when it equals the journaled starting stage, or when
                // it already equals the target. For example, a crash just after the stage was
                // raised leaves stage equal to target, and the resume continues.
                if ((int?)before["stage"] != stage && target != stage) throw new InvalidDataException("Anvil stage changed outside its retained refinement; originals were kept.");
                RequireResumablePose(actor, before, destination);
            }
            else
            {
                if (File.Exists(completion)) throw new InvalidDataException("Anvil refinement original is missing; its result was retained.");
                // The journal records identity, starting pose and stage, destination and contents
                // fingerprint, which is everything a later resume or recovery compares against.
                journal = new JObject { ["schema"] = 1, ["world"] = a.world, ["user"] = a.actorUser, ["id"] = a.actorId, ["before"] = Pose(actor.GetPosition(), actor.GetRotation(), stage), ["target"] = destination, ["property"] = property };
                // Immutable write: it throws if started.json or its .bak already exists.
                Write(started, journal, immutable: true);
            }
            // The anvil is changed only after the journal is on disk, so a crash from here on
            // leaves a journal a later call can resume from.
            actor.Set("pt.anvil.stage", target);
            actor.SetPosition(at);
            actor.SetRotation(rotation);
            if (!JToken.DeepEquals(AnvilProperty(actor), property)) throw new InvalidDataException("Anvil property changed during refinement; evidence was kept.");
            // done.json is written after the move, and the marker is set last. A crash between
            // them is handled by the recovery branch.
            WriteExactOnce(completion, IslandLayoutCompletion.Result(journal));
            actor.Set("mellarel.beyond.pov6.island.anvilRefinement", 1);
        }

        /// <summary>
        /// Keyed by world UID alone, so the reset files are shared across epochs.
        /// </summary>
        internal static string ResetDirectory => Path.Combine(BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "pov67-island-reset");

        /// <summary>
        /// Returns false when no authorization file exists, and throws when one exists but does not
        /// match this world and epoch. With recordUse, it writes a once-only record holding the
        /// authorization's text hash. A later use with identical text matches it, and edited text
        /// throws.
        /// </summary>
        internal static bool ResetAuthorized(bool recordUse)
        {
            var file = Path.Combine(ResetDirectory, "owner-authorized.json");
            RequirePrimaryForFamily(file);
            if (!File.Exists(file)) return false;
            var data = Read<JObject>(file);
            // Missing numeric fields count as zero, and a missing scope is passed as null, so the
            // identity rules decide how absent values are treated.
            if (!Pov6IslandIdentityRules.ResetAuthorization((int?)data["schema"] ?? 0, ZNet.instance.GetWorldUID(), (long?)data["world"] ?? 0, (int?)data["epoch"] ?? 0, (string)data["scope"]))
                throw new InvalidDataException("Island stored-content reset authorization does not match this world and epoch.");
            if (recordUse) WriteExactOnce(Path.Combine(ResetDirectory, "authorization-used.json"), new { schema = 1, world = ZNet.instance.GetWorldUID(), epoch = IslandEpoch, hash = Hash(File.ReadAllText(file)) });
            return true;
        }

        /// <summary>
        /// Binds the reset intent to the hash of the archive manifest and to fixed scope and
        /// receipt-policy strings. Because it is written once, a second call with a different
        /// manifest throws.
        /// </summary>
        internal static void ResetIntent(string archiveManifest) { WriteExactOnce(Path.Combine(ResetDirectory, "intent.json"), new { schema = 1, world = ZNet.instance.GetWorldUID(), epoch = IslandEpoch, archive = ResetManifestHash(archiveManifest), scope = "exact-owned-legacy-island-services-and-contents", ownerReceipts = "retained-no-refund-no-reissue" }); }

        /// <summary>
        /// The hash covers the raw file text, so any byte change, whitespace included, gives a
        /// different hash. Files over 8 MiB are refused before reading.
        /// </summary>
        private static string ResetManifestHash(string path)
        {
            RequirePrimaryForFamily(path);
            if (!File.Exists(path) || new FileInfo(path).Length > 8388608L) throw new InvalidDataException("Island reset archive manifest is missing or exceeds its bound.");
            var text = File.ReadAllText(path);
            // If the text deserializes to null, the null-conditional reads yield null. Null never
            // equals 1, so the check below throws.
            var archive = JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 24 });
            if ((int?)archive?["schema"] != 1 || (long?)archive?["world"] != ZNet.instance.GetWorldUID() || (int?)archive?["epoch"] != IslandEpoch)
                throw new InvalidDataException("Island reset archive belongs to another world or epoch.");
            return Hash(text);
        }

        /// <summary>
        /// Recomputes the manifest hash from manifest.json in the reset directory on every call.
        /// The intent only validates when the manifest there still hashes to the value it recorded.
        /// </summary>
        private static string ResetIntentHash()
        {
            var path = Path.Combine(ResetDirectory, "intent.json");
            RequirePrimaryForFamily(path);
            var intent = Read<JObject>(path);
            if ((int?)intent["schema"] != 1 || (long?)intent["world"] != ZNet.instance.GetWorldUID() || (int?)intent["epoch"] != IslandEpoch || (string)intent["scope"] != "exact-owned-legacy-island-services-and-contents" ||
                (string)intent["ownerReceipts"] != "retained-no-refund-no-reissue" ||
                (string)intent["archive"] != ResetManifestHash(Path.Combine(ResetDirectory, "manifest.json"))) throw new InvalidDataException("Island reset intent differs from its immutable archive.");
            return Hash(File.ReadAllText(path));
        }

        /// <summary>
        /// Archives one actor in two steps. First it writes a snapshot named by the hash of its own
        /// content, so an identical repeat call maps to the same file and is accepted. Then, for
        /// non-anchor services with a legacy host file, it voids any pending authorization, or it
        /// records only hashes of host files that cannot be read.
        /// </summary>
        internal static void ArchiveResetActor(ZDO actor)
        {
            var service = actor.GetString("mellarel.beyond.pov6.island.service", "");
            var address = (user: actor.m_uid.UserID, id: actor.m_uid.ID);
            var canonicalAddress = false;
            // If the canonical address cannot be derived, the native ZDO id is kept, and
            // canonicalVerified records which address was archived.
            try { address = CanonicalAddress(actor); canonicalAddress = true; } catch (InvalidDataException) { }
            var evidence = new JObject
            {
                ["schema"] = 1,
                ["world"] = ZNet.instance.GetWorldUID(),
                ["epoch"] = IslandEpoch,
                ["service"] = service,
                ["user"] = address.user,
                ["id"] = address.id,
                ["canonicalVerified"] = canonicalAddress,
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
            foreach (var name in new[] { "pt.sig.stock", "pt.sig.price", "pt.sig.sold", "pt.wand.offers", "pt.finds.items", "pt.finds.sold", "pt.merch.ledger", "mellarel.beyond.pov6.island.prices" })
                evidence[name] = actor.GetString(name, "");
            evidence["wandDone"] = actor.GetBool("pt.wand.done", false);
            evidence["wandChoice"] = actor.GetInt("pt.wand.choice", 0);
            // Reparsed so values carry the same types they have when read back from disk.
            evidence = JsonConvert.DeserializeObject<JObject>(evidence.ToString(Formatting.None), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 32 })!;
            // The hash is taken over the compact, reparsed form, so the file name matches what a
            // reread of the file would hash to.
            var nativeHash = Hash(evidence.ToString(Formatting.None));
            WriteExactOnce(Path.Combine(ResetDirectory, "native-originals", nativeHash + ".json"), evidence);
            // Anchors have no legacy host state to void.
            if (service == "anchor") return;
            var hostFile = Path.Combine(LegacyWorldDirectory, service + ".json");
            // When none of the primary, .bak or .tmp forms exist, there is no authorization to
            // void.
            if (!File.Exists(hostFile) && !File.Exists(hostFile + ".bak") && !File.Exists(hostFile + ".tmp")) return;
            JObject pending;
            Packet packet;
            try
            {
                var state = Read<JObject>(hostFile);
                if ((int?)state["schema"] != 1 || (long?)state["world"] != ZNet.instance.GetWorldUID() || (string)state["service"] != service) throw new InvalidDataException("Unsupported legacy host state.");
                // A null or absent pending entry means no open authorization, so only the snapshot
                // is kept.
                if (state["pending"] == null || state["pending"].Type == JTokenType.Null) return;
                pending = state["pending"] as JObject ?? throw new InvalidDataException("Unsupported legacy authorization.");
                packet = pending.ToObject<Packet>() ?? throw new InvalidDataException("Unsupported legacy authorization.");
                if (!Valid(packet) || packet.world != ZNet.instance.GetWorldUID() || packet.service != service) throw new InvalidDataException("Unsupported legacy authorization.");
            }
            catch (Exception error) when (error is JsonException || error is InvalidDataException || error is FormatException || error is OverflowException)
            {
                // Host state that cannot be parsed or validated is not interpreted. Instead, the
                // byte length and SHA-256 of each existing form are recorded under a name derived
                // from the record's own hash.
                var files = new JArray();
                foreach (var suffix in new[] { "", ".bak", ".tmp" })
                {
                    var candidate = hostFile + suffix;
                    if (!File.Exists(candidate)) continue;
                    using var data = File.OpenRead(candidate);
                    using var hash = SHA256.Create();
                    // A file larger than 32 times the receipt bound throws instead of being
                    // hashed.
                    if (data.Length > MaximumJson * 32L) throw new InvalidDataException("Legacy host evidence exceeds the archived file bound.");
                    files.Add(new JObject { ["file"] = service + ".json" + suffix, ["bytes"] = data.Length, ["sha256"] = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "") });
                }
                var unknown = new JObject { ["schema"] = 1, ["world"] = ZNet.instance.GetWorldUID(), ["epoch"] = IslandEpoch, ["service"] = service, ["outcome"] = "voided-unknown-host-evidence", ["files"] = files, ["ownerEvidence"] = "unchanged-no-refund-no-reissue", ["nativeSnapshot"] = nativeHash };
                WriteExactOnce(Pov67ResetEvidencePaths.Unknown(ResetDirectory, Hash(unknown.ToString(Formatting.None))), unknown);
                return;
            }
            // One voiding record per authorization id. It stores a hash of the pending packet
            // rather than the packet itself.
            WriteExactOnce(Path.Combine(ResetDirectory, "voided-authorizations", packet.id + ".json"), new { schema = 1, world = ZNet.instance.GetWorldUID(), epoch = IslandEpoch, authorization = packet.id, packet = Hash(pending.ToString(Formatting.None)), outcome = "voided-by-island-reset", ownerEvidence = "unchanged-no-refund-no-reissue" });
        }

        /// <summary>
        /// Returns false when no completion exists. Otherwise the recorded intent hash must match
        /// the current intent, which in turn revalidates the manifest, or the call throws.
        /// </summary>
        internal static bool ResetWasCompleted()
        {
            var file = Path.Combine(ResetDirectory, "done.json");
            RequirePrimaryForFamily(file);
            if (!File.Exists(file)) return false;
            var state = Read<JObject>(file);
            if ((int?)state["schema"] != 1 || (long?)state["world"] != ZNet.instance.GetWorldUID() || (int?)state["epoch"] != IslandEpoch || (string)state["intent"] != ResetIntentHash())
                throw new InvalidDataException("Island reset completion differs from its retained intent.");
            return true;
        }

        /// <summary>
        /// Fails unless the intent and manifest validate, because ResetIntentHash throws before
        /// anything is written.
        /// </summary>
        internal static void CompleteReset() { WriteExactOnce(Path.Combine(ResetDirectory, "done.json"), new { schema = 1, world = ZNet.instance.GetWorldUID(), epoch = IslandEpoch, intent = ResetIntentHash() }); }

        /// <summary>
        /// Only a server may select, and only its own nonzero world UID with a known epoch.
        /// </summary>
        internal static void SelectWorldEpoch(long world, int epoch)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || world == 0 || world != ZNet.instance.GetWorldUID() || !Pov6IslandIdentityRules.KnownEpoch(epoch))
                throw new InvalidDataException("Island service mode needs this host's exact current world.");
            _selectedWorld = world;
            _selectedEpoch = epoch;
        }

        /// <summary>
        /// Rechecks on every read, so a different world or a client session makes all
        /// epoch-dependent paths throw.
        /// </summary>
        internal static int SelectedEpoch
        {
            get
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || _selectedWorld != ZNet.instance.GetWorldUID() || !Pov6IslandIdentityRules.KnownEpoch(_selectedEpoch))
                    throw new InvalidDataException("Island service mode is not ready for this world.");
                return _selectedEpoch;
            }
        }

        internal static string LegacyWorldDirectory => Path.Combine(BeyondDataPaths.World(ZNet.instance.GetWorldUID()), "pov6-island");

        /// <summary>
        /// Epoch zero uses the legacy directory. Every other epoch maps to the same epochs/pov67
        /// subdirectory.
        /// </summary>
        private static string WorldDirectory => SelectedEpoch == 0 ? LegacyWorldDirectory : Path.Combine(LegacyWorldDirectory, "epochs", "pov67");

        /// <summary>
        /// Reports true if any reset file exists in any of its three forms, if any archive
        /// directory or same-named file exists, or if the pov67 epoch path is a file or a non-empty
        /// directory. It uses the legacy directory directly, so it needs no selected epoch.
        /// </summary>
        internal static bool HasResetEvidence()
        {
            foreach (var name in new[] { "intent.json", "authorization-used.json", "done.json" })
            { var path = Path.Combine(ResetDirectory, name); if (File.Exists(path) || File.Exists(path + ".bak") || File.Exists(path + ".tmp")) return true; }
            foreach (var name in new[] { "native-originals", "voided-authorizations", "voided-unknown-host-evidence", "u" })
                if (Directory.Exists(Path.Combine(ResetDirectory, name)) || File.Exists(Path.Combine(ResetDirectory, name))) return true;
            var epoch = Path.Combine(LegacyWorldDirectory, "epochs", "pov67");
            if (File.Exists(epoch)) return true;
            if (!Directory.Exists(epoch)) return false;
            // Stops at the first entry instead of listing the whole directory.
            using var entries = Directory.EnumerateFileSystemEntries(epoch).GetEnumerator();
            return entries.MoveNext();
        }

        private static string ActorPath(string service) => Path.Combine(WorldDirectory, service + ".json");

        /// <summary>
        /// True only when the world directory is missing or empty and no existing component from it
        /// up to the data root is a non-directory or a reparse point. Components that do not exist
        /// are skipped, and any I/O or access error gives false.
        /// </summary>
        internal static bool PrivateAnvilReceiptStoreAbsent()
        {
            try
            {
                var worldDirectory = Path.GetFullPath(WorldDirectory);
                StoragePathGuard.RejectLinks(worldDirectory);
                var root = Path.GetFullPath(BeyondDataPaths.Root).TrimEnd(Path.DirectorySeparatorChar);
                // The walk ends at the data root, compared without case, or when GetDirectoryName
                // returns null past the top of the volume.
                for (var path = worldDirectory; path != null; path = Path.GetDirectoryName(path))
                {
                    try { var attributes = File.GetAttributes(path); if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) return false; }
                    catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                    if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)) break;
                }
                if (!Directory.Exists(worldDirectory)) return true;
                using var entries = Directory.EnumerateFileSystemEntries(worldDirectory).GetEnumerator();
                return !entries.MoveNext();
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static string OwnerDirectory(Player player, Packet packet) => Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", packet.id);
        private static string PendingPath(Player player) => Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "pov6-island", "pending.json");
        private static string HostDirectory(Packet packet) => Path.Combine(WorldDirectory, "transactions", packet.id);
        private static string Json(object data) => JsonConvert.SerializeObject(data, Formatting.None);
        /// <summary>
        /// Uppercase hex of the SHA-256 of the UTF-8 bytes, 64 characters with the dashes removed.
        /// </summary>
        private static string Hash(string data)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace("-", "");
        }

        /// <summary>
        /// Refuses a missing primary, a directory in place of the primary or its .tmp, any leftover
        /// .tmp, a size over MaximumJson, and content that deserializes to null. A .bak is not
        /// examined here.
        /// </summary>
        private static T Read<T>(string path) where T : class
        {
            RecoveryFilePaths.Validate(path);
            StoragePathGuard.RejectLinks(path);
            RecoveryFilePaths.Validate(path + ".tmp");
            StoragePathGuard.RejectLinks(path + ".tmp");
            // Used only to make the error messages readable.
            var relative = Path.GetRelativePath(BeyondDataPaths.Root, path).Replace('\\', '/');
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { throw new InvalidDataException("Island receipt primary is missing; evidence retained: " + relative); }
            catch (DirectoryNotFoundException) { throw new InvalidDataException("Island receipt primary is missing; evidence retained: " + relative); }
            FileAttributes? temporaryAttributes;
            try { temporaryAttributes = File.GetAttributes(path + ".tmp"); }
            catch (FileNotFoundException) { temporaryAttributes = null; }
            catch (DirectoryNotFoundException) { temporaryAttributes = null; }
            if ((attributes & FileAttributes.Directory) != 0 || ((temporaryAttributes ?? 0) & FileAttributes.Directory) != 0) throw new InvalidDataException("Island receipt path is not a regular file; evidence retained: " + relative);
            if (temporaryAttributes != null) throw new InvalidDataException("Island receipt has interrupted temporary evidence; originals retained: " + relative);
            if (new FileInfo(path).Length > MaximumJson) throw new InvalidDataException("Island receipt exceeds its supported bound.");
            var value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 32 });
            if (value == null) throw new InvalidDataException("Island receipt is empty.");
            return value;
        }

        /// <summary>
        /// Writes to a .tmp opened with CreateNew, so an existing .tmp makes the write throw. The
        /// data is flushed to disk, then the .tmp either replaces the primary, keeping the old one
        /// as .bak, or is moved into place.
        /// </summary>
        private static void Write(string path, object data, bool immutable = false)
        {
            var json = Json(data);
            if (json.Length > MaximumJson) throw new InvalidDataException("Island receipt exceeds its supported bound.");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // For immutable writes, either a primary or a .bak counts as prior evidence and stops
            // the write.
            if (immutable && (File.Exists(path) || File.Exists(path + ".bak"))) throw new InvalidDataException("Island operation evidence already exists; no automatic replay.");
            var bytes = Encoding.UTF8.GetBytes(json);
            using (var output = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak"); else File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// Compares the stored JSON with the new data converted through JObject.FromObject. A match
        /// returns without writing, which makes a repeat call after a crash harmless. A difference
        /// throws.
        /// </summary>
        private static void WriteExactOnce(string path, object data)
        {
            if (File.Exists(path))
            {
                if (!JToken.DeepEquals(Read<JObject>(path), JObject.FromObject(data))) throw new InvalidDataException("Island immutable receipt differs from its retained original.");
                return;
            }
            Write(path, data, immutable: true);
        }

        /// <summary>
        /// Throws when only a .bak or .tmp survives without its primary, and whenever a .tmp exists
        /// at all, since either means an interrupted write.
        /// </summary>
        private static void RequirePrimaryForFamily(string path)
        {
            if (!File.Exists(path) && (File.Exists(path + ".bak") || File.Exists(path + ".tmp"))) throw new InvalidDataException("Island operation primary is missing while recovery originals remain; no factory or mutation was repeated.");
            if (File.Exists(path + ".tmp")) throw new InvalidDataException("Island operation has interrupted temporary evidence; no factory or mutation was repeated.");
        }

        /// <summary>
        /// Throws when the world directory has any entry at all, since that evidence would have no
        /// anchor to attach to.
        /// </summary>
        internal static void RefuseLostAnchor()
        {
            if (Directory.Exists(WorldDirectory) && Directory.GetFileSystemEntries(WorldDirectory).Length != 0)
                throw new InvalidDataException("Saved island service evidence exists without its world anchor; no replacement was made.");
        }
    }
}
