/*
 * Binds this mod to one exact build of the ServerCharacters BepInEx plugin through reflection,
 * then exposes the bound plugin members and checked wrappers around them. Validate checks the
 * plugin metadata, the game assembly identity, the plugin file's size and SHA-256 hash, and that
 * the executing module is that same file. It then resolves every needed method and field by exact
 * signature and publishes them together as one Binding. Almost every other member reads that
 * binding through Bound, so Validate must succeed first. The wrappers add payload size limits,
 * connection-to-account checks and save-path rules, and ReadProfilePayload parses the plugin's
 * saved character file layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// The only mutable state is _binding, so validation runs at most once per loaded assembly, and
    /// every accessor shares the same resolved handles.
    /// </summary>
    internal static class ServerCharactersContract
    {
        internal const string PluginGuid = "org.bepinex.plugins.servercharacters";
        internal const string SupportedVersion = "1.4.17";
        internal const string SupportedDllHash =
            "0B497B7E830365BC57D0A5ADA200E9E571B0F3E3625AC08DE06A2BC528850872";
        /// <summary>
        /// Bounds a complete profile payload at 16 MiB (16,777,216 bytes); network transfers allow
        /// 0x1000 (4,096) extra bytes on top, and saved files allow 136 extra bytes for their
        /// length and checksum prefixes.
        /// </summary>
        internal const int MaximumProfileBytes = 16 * 1024 * 1024;
        /// <summary>
        /// DeclaredOnly means a member that exists only on a base type is not found, so such a
        /// member counts as a signature change.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Assigned only as the last step of Validate, after every lookup and both toggle reads
        /// have succeeded, so a failed validation leaves it null and can be retried.
        /// </summary>
        private static Binding _binding;

        internal static bool Present =>
            Chainloader.PluginInfos.ContainsKey(PluginGuid);
        internal static bool Validated => _binding != null;

        /// <summary>
        /// Throws NotSupportedException, InvalidDataException or a missing-member exception on any
        /// mismatch; nothing is cached unless every check passes.
        /// </summary>
        internal static void Validate()
        {
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info) ||
                info.Instance == null)
                throw new NotSupportedException(
                    "ServerCharacters is not loaded. It must be installed on the server and each participating client.");

            Assembly assembly = info.Instance.GetType().Assembly;
            // Passing true makes a missing type throw TypeLoadException at once instead of
            // returning null.
            Type Type(string name) =>
                assembly.GetType("ServerCharacters." + name, true);

            // After a successful binding, later calls only confirm that the plugin instance still
            // comes from the same Assembly object and skip the expensive file checks.
            if (_binding != null)
            {
                if (!ReferenceEquals(_binding.Assembly, assembly))
                    throw new NotSupportedException(
                        "The loaded ServerCharacters assembly changed; restart with the audited dependency.");
                return;
            }

            // A dynamic or multi-module assembly is rejected because the file hash and the Cecil
            // comparison below cover a single on-disk module only.
            if (info.Metadata.GUID != PluginGuid ||
                info.Metadata.Version.ToString() != SupportedVersion ||
                info.Instance.GetType().FullName != "ServerCharacters.ServerCharacters" ||
                assembly.IsDynamic || assembly.GetModules().Length != 1)
                throw new NotSupportedException(
                    "Beyond requires the audited Hexium ServerCharacters 1.4.17 build. Other builds need a compatibility review.");

            // Compares the game's own PlayerProfile module identity with a fixed value, so any
            // other build of the game's save code fails validation.
            if (typeof(PlayerProfile).Module.ModuleVersionId !=
                new Guid("7ac23c58-e834-4776-b9c1-ae8a703440f1"))
                throw new NotSupportedException(
                    "This Valheim character-save implementation needs a ServerCharacters compatibility review.");

            string path = assembly.Location;
            // Assemblies loaded from a byte array report an empty Location, which leaves no file
            // to hash.
            if (string.IsNullOrEmpty(path))
                throw new NotSupportedException(
                    "The loaded ServerCharacters assembly has no verifiable file.");
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size limit of 4 MiB (4,194,304 bytes) is checked before reading the whole
                // file into the hash, and an empty file is rejected too.
                if (stream.Length <= 0 || stream.Length > 4L * 1024 * 1024)
                    throw new InvalidDataException(
                        "The ServerCharacters assembly exceeds its audited size boundary.");
                // BitConverter produces dash-separated uppercase hex, so removing the dashes gives
                // the same 64-character form as SupportedDllHash, compared case-sensitively.
                using (SHA256 sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") !=
                        SupportedDllHash)
                        throw new NotSupportedException(
                            "The ServerCharacters 1.4.17 file differs from the audited public release; existing evidence is retained.");

                // The Mono.Cecil module stays alive only while the audited file
                // is compared with the module that is actually executing.
                stream.Position = 0;
                using ModuleDefinition image = ModuleDefinition.ReadModule(stream);
                // Matching both the module version id and the full assembly name ties the hashed
                // file to the code actually running, so a different copy loaded from another path
                // fails here.
                if (image.Mvid != assembly.ManifestModule.ModuleVersionId ||
                    image.Assembly.Name.FullName != assembly.GetName().FullName)
                    throw new InvalidDataException(
                        "The loaded ServerCharacters assembly differs from its verified file.");
            }

            // Names containing "+" address nested types by their runtime name, for example
            // ClientSide+PlayerSnapshot.
            Type client = Type("ClientSide");
            Type server = Type("ServerSide");
            Type shared = Type("Shared");
            Type utils = Type("Utils");
            Type receiver = Type("ServerSide+PatchZNetOnNewConnection");
            Type snapshot = Type("ClientSide+PlayerSnapshot");
            Type profileName = Type("Utils+ProfileName");
            Type toggle = Type("Toggle");

            // ReadToggle interprets the mode fields as raw integers, so the enum must still map
            // Off to 0 and On to 1.
            if (!toggle.IsEnum ||
                Convert.ToInt32(Enum.Parse(toggle, "Off")) != 0 ||
                Convert.ToInt32(Enum.Parse(toggle, "On")) != 1)
                throw new NotSupportedException(
                    "The ServerCharacters mode values changed.");
            // Builds ConfigEntry<Toggle> from the plugin's own enum so that Field can demand the
            // exact field type.
            Type entryType = typeof(ConfigEntry<>).MakeGenericType(toggle);

            // Each Method or Field call throws on the first mismatch, so one changed member aborts
            // the whole binding rather than leaving a partially filled one.
            Binding next = new Binding
            {
                Assembly = assembly,
                Send = Method(shared, "sendCompressedDataToPeer", typeof(IEnumerable<bool>),
                    typeof(ZNetPeer), typeof(string), typeof(byte[])),
                Receive = Method(shared, "receiveCompressedFromPeer", typeof(Action<ZRpc, ZPackage>),
                    typeof(Action<ZRpc, byte[]>)),
                Save = Method(receiver, "onReceivedProfile", typeof(PlayerProfile),
                    typeof(ZRpc), typeof(byte[])),
                Load = Method(shared, "LoadPlayerProfileFromBytes", typeof(bool),
                    typeof(PlayerProfile), typeof(byte[])),
                Account = Method(utils, "GetPlayerID", typeof(string), typeof(string)),
                Forbidden = Method(shared, "CharacterNameIsForbidden", typeof(bool), typeof(string)),
                Directory = Method(utils, "get_CharacterSavePath", typeof(string)),
                ProfileKey = Method(profileName, "fromPeer", profileName, typeof(ZNetPeer)),
                Capture = Method(Type("ClientSide+PatchPlayerProfileSave_Client"),
                    "SaveCharacterToServer", typeof(byte[]), typeof(byte[]), typeof(PlayerProfile)),
                Inventory = Method(receiver, "onReceivedInventory", typeof(void),
                    typeof(ZRpc), typeof(byte[])),
                Signature = Method(receiver, "onReceivedSignature", typeof(void),
                    typeof(ZRpc), typeof(byte[])),
                Overlay = Method(server, "PatchPlayerProfileInventory", typeof(void),
                    typeof(PlayerProfile), typeof(byte[])),
                Snapshot = Method(client, "snapShotProfile", typeof(void)),
                ClientProfile = Method(Type("ClientSide+PatchZNetOnNewConnection"),
                    "onReceivedProfile", typeof(void), typeof(ZRpc), typeof(byte[])),
                EmergencySerialize = Method(Type("ClientSide+PatchPlayerProfilePlayerSave"),
                    "Prefix", typeof(void)),
                CleanEmergency = Method(client, "cleanEmergencyBackup", typeof(void)),
                Disconnect = Method(Type("ServerSide+PatchZNetDisconnect"),
                    "Prefix", typeof(void), typeof(ZNetPeer)),
                Saving = Field(client, "currentlySaving", typeof(bool), true),
                ServerCharacter = Field(client, "serverCharacter", typeof(bool), true),
                Emergency = Field(client, "doEmergencyBackup", typeof(bool), true),
                Template = Field(client, "acquireCharacterFromTemplate", typeof(bool), true),
                Died = Field(client, "iDied", typeof(bool), true),
                Backup = Field(Type("ServerCharacters"), "backupOnlyMode", entryType, true),
                Hardcore = Field(Type("ServerCharacters"), "hardcoreMode", entryType, true),
                Inventories = Field(server, "Inventories", typeof(Dictionary<,>)
                    .MakeGenericType(profileName, typeof(byte[])), true),
                PeerNames = Field(server, "peerProfileNameMap", typeof(Dictionary<,>)
                    .MakeGenericType(typeof(ZNetPeer), profileName), true),
                Last = Field(client, "playerSnapShotLast", snapshot, true),
                New = Field(client, "playerSnapShotNew", snapshot, true),
                SnapshotInventory = Field(snapshot, "inventory",
                    typeof(List<ItemDrop.ItemData>), false),
                SnapshotStations = Field(snapshot, "knownStations",
                    typeof(Dictionary<string, int>), false),
                SnapshotTexts = Field(snapshot, "knownTexts",
                    typeof(Dictionary<string, string>), false),
                PlayerData = Field(typeof(PlayerProfile), "m_playerData", typeof(byte[]), false)
            };
            // Reading both toggles now proves the config entries exist and hold 0 or 1; while the
            // plugin is still loading they throw and _binding stays null.
            ReadToggle(next.Backup);
            ReadToggle(next.Hardcore);
            _binding = next;
        }

        /// <summary>
        /// Plain holder for the resolved reflection handles; it is filled once in Validate and
        /// never changed afterwards.
        /// </summary>
        private sealed class Binding
        {
            internal Assembly Assembly;
            internal MethodInfo Send, Receive, Save, Load, Account, Forbidden, Directory;
            internal MethodInfo ProfileKey, Capture, Inventory, Signature, Overlay, Snapshot;
            internal MethodInfo ClientProfile, EmergencySerialize, CleanEmergency, Disconnect;
            internal FieldInfo Saving, ServerCharacter, Emergency, Template, Died;
            internal FieldInfo Backup, Hardcore, Inventories, PeerNames;
            internal FieldInfo Last, New, SnapshotInventory, SnapshotStations, SnapshotTexts, PlayerData;
        }

        /// <summary>
        /// Every accessor and wrapper goes through this property, so calling any of them before
        /// Validate throws InvalidOperationException.
        /// </summary>
        private static Binding Bound =>
            _binding ?? throw new InvalidOperationException(
                "The optional ServerCharacters contract has not been validated.");

        /// <summary>
        /// Looks up only static methods whose parameter types match exactly, then also requires the
        /// exact return type and a closed, non-generic method.
        /// </summary>
        private static MethodInfo Method(Type owner, string name, Type result, params Type[] arguments)
        {
            MethodInfo method = owner.GetMethod(name, Static, null, arguments, null);
            if (method == null || method.ReturnType != result || method.ContainsGenericParameters)
                throw new MissingMethodException("The audited ServerCharacters method changed: " +
                    owner.FullName + "." + name);
            return method;
        }

        /// <summary>
        /// Checks the field type for exact equality, so a field changed to a subtype or supertype
        /// is rejected, and the static or instance kind must match the request.
        /// </summary>
        private static FieldInfo Field(Type owner, string name, Type expected, bool isStatic)
        {
            FieldInfo field = owner.GetField(name, isStatic ? Static : Instance);
            if (field == null || field.FieldType != expected || field.IsStatic != isStatic)
                throw new MissingFieldException("The audited character field changed: " +
                    owner.FullName + "." + name);
            return field;
        }

        /// <summary>
        /// Only static methods are invoked, since the target is null. A TargetInvocationException
        /// is unwrapped so callers see the plugin's own exception with its original stack trace.
        /// </summary>
        private static object Invoke(MethodInfo method, params object[] arguments)
        {
            try { return method.Invoke(null, arguments); }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                // Never reached, because Throw does not return; it lets the catch block compile
                // without a return value.
                throw;
            }
        }

        /// <summary>
        /// Reads the config entry live on each call, so a mode changed at runtime is seen
        /// immediately; a null entry or null value counts as still loading.
        /// </summary>
        private static bool ReadToggle(FieldInfo field)
        {
            var entry = field.GetValue(null) as ConfigEntryBase ??
                throw new InvalidOperationException("ServerCharacters configuration is still loading.");
            if (entry.BoxedValue == null)
                throw new InvalidOperationException("ServerCharacters configuration is still loading.");
            int value = Convert.ToInt32(entry.BoxedValue);
            if (value != 0 && value != 1)
                throw new InvalidDataException("An unsupported ServerCharacters mode value is active.");
            return value == 1;
        }

        /// <summary>
        /// Each of these properties reads the plugin's current static value on every access;
        /// nothing is cached.
        /// </summary>
        internal static bool NativeSaving => (bool)Bound.Saving.GetValue(null);
        internal static bool ServerCharacter => (bool)Bound.ServerCharacter.GetValue(null);
        internal static bool Emergency => (bool)Bound.Emergency.GetValue(null);
        internal static bool AcquiringTemplate => (bool)Bound.Template.GetValue(null);
        internal static bool NativeDied => (bool)Bound.Died.GetValue(null);
        internal static bool BackupOnly => ReadToggle(Bound.Backup);
        internal static bool Hardcore => ReadToggle(Bound.Hardcore);

        /// <summary>
        /// The order of checks decides the mode: inactive when the plugin is absent or on a server,
        /// loading before validation, then hardcore wins over backup-only, and enforced only once
        /// the local player and profile agree.
        /// </summary>
        internal static ServerCharactersMode ClientMode
        {
            get
            {
                if (!Present || ZNet.instance?.IsServer() == true)
                    return ServerCharactersMode.Inactive;
                if (_binding == null)
                    return ServerCharactersMode.Loading;
                if (Hardcore)
                    return ServerCharactersMode.Hardcore;
                if (BackupOnly)
                    return ServerCharactersMode.BackupOnly;
                PlayerProfile profile = Game.instance?.GetPlayerProfile();
                Player player = Player.m_localPlayer;
                // Enforced requires a nonzero local player id equal to the profile's id and a
                // loaded world. For example, a player id of 0 during spawn still yields Loading.
                if (!ServerCharacter || AcquiringTemplate || player == null || profile == null ||
                    player.GetPlayerID() == 0 || profile.GetPlayerID() != player.GetPlayerID() ||
                    ZNet.instance?.GetWorld() == null)
                    return ServerCharactersMode.Loading;
                return ServerCharactersMode.Enforced;
            }
        }

        /// <summary>
        /// These expose the bound handles for patching and invocation; each throws until Validate
        /// has succeeded.
        /// </summary>
        internal static MethodInfo CaptureMethod => Bound.Capture;
        internal static MethodInfo SendMethod => Bound.Send;
        internal static MethodInfo ReceiverMethod => Bound.Receive;
        internal static MethodInfo OrdinaryProfileMethod => Bound.Save;
        internal static MethodInfo OrdinaryInventoryMethod => Bound.Inventory;
        internal static MethodInfo SignatureMethod => Bound.Signature;
        internal static MethodInfo OverlayMethod => Bound.Overlay;
        internal static MethodInfo SnapshotMethod => Bound.Snapshot;
        internal static MethodInfo ProfileLoaderMethod => Bound.Load;
        internal static MethodInfo ClientProfileMethod => Bound.ClientProfile;
        internal static MethodInfo EmergencySerializeMethod => Bound.EmergencySerialize;
        internal static MethodInfo CleanEmergencyMethod => Bound.CleanEmergency;
        internal static MethodInfo ServerDisconnectMethod => Bound.Disconnect;
        internal static FieldInfo ProfileDataField => Bound.PlayerData;
        internal static FieldInfo SnapshotLastField => Bound.Last;
        internal static FieldInfo SnapshotNewField => Bound.New;
        internal static FieldInfo SnapshotInventoryField => Bound.SnapshotInventory;
        internal static FieldInfo SnapshotStationsField => Bound.SnapshotStations;
        internal static FieldInfo SnapshotTextsField => Bound.SnapshotTexts;
        /// <summary>
        /// The dictionary's key type is a nested plugin type, so it is exposed only through the
        /// non-generic IDictionary; a null field value means the server side has not created it
        /// yet.
        /// </summary>
        internal static IDictionary Inventories =>
            (IDictionary)(Bound.Inventories.GetValue(null) ??
            throw new InvalidOperationException("ServerCharacters inventory recovery is not initialized."));
        internal static IDictionary PeerProfiles =>
            (IDictionary)(Bound.PeerNames.GetValue(null) ??
            throw new InvalidOperationException("ServerCharacters peer recovery is not initialized."));
        /// <summary>
        /// Calls the plugin's fromPeer and returns its key object untyped; a null result throws
        /// instead of being passed on.
        /// </summary>
        internal static object ProfileKey(ZNetPeer peer) =>
            Invoke(Bound.ProfileKey, peer) ??
            throw new InvalidOperationException("ServerCharacters did not identify this peer.");
        /// <summary>
        /// Rejects a payload larger than MaximumProfileBytes plus 0x1000, that is 16,781,312 bytes,
        /// before the plugin compresses and sends it.
        /// </summary>
        internal static IEnumerable<bool> Send(ZNetPeer peer, string eventName, byte[] bytes)
        {
            if (peer == null || string.IsNullOrEmpty(eventName) || bytes == null ||
                bytes.Length > MaximumProfileBytes + 0x1000)
                throw new ArgumentException("Invalid bounded ServerCharacters transfer.");
            return (IEnumerable<bool>)(Invoke(Bound.Send, peer, eventName, bytes) ??
                throw new InvalidOperationException("ServerCharacters transfer is unavailable."));
        }
        /// <summary>
        /// The plugin builds the ZPackage handler, and this wrapper puts a size check in front of
        /// the caller's callback so that oversized or null data throws before the callback runs.
        /// </summary>
        internal static Action<ZRpc, ZPackage> Receiver(Action<ZRpc, byte[]> received)
        {
            if (received == null) throw new ArgumentNullException(nameof(received));
            Action<ZRpc, byte[]> validated = (rpc, bytes) =>
            {
                if (bytes == null || bytes.Length > MaximumProfileBytes + 0x1000)
                    throw new InvalidDataException("The ServerCharacters transfer exceeds its supported size.");
                received(rpc, bytes);
            };
            return (Action<ZRpc, ZPackage>)(Invoke(Bound.Receive, validated) ??
                throw new InvalidOperationException("ServerCharacters receiver is unavailable."));
        }
        /// <summary>
        /// Account is called only for its checks: an rpc that is not a connected peer, or an
        /// unusable account id, throws before the plugin stores anything.
        /// </summary>
        internal static PlayerProfile SaveReceived(ZRpc rpc, byte[] bytes)
        {
            CheckPayload(bytes);
            Account(rpc);
            return (PlayerProfile)Invoke(Bound.Save, rpc, bytes);
        }
        /// <summary>
        /// Returns the plugin loader's own bool result unchanged, after the null and size checks.
        /// </summary>
        internal static bool Load(PlayerProfile profile, byte[] bytes)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            CheckPayload(bytes);
            return (bool)Invoke(Bound.Load, profile, bytes);
        }
        /// <summary>
        /// Resolves an account id only for an rpc that belongs to a current peer with a connected
        /// socket. The id is later embedded in a file name, so it must be 1 to 128 characters long
        /// and contain no invalid file-name characters.
        /// </summary>
        internal static string Account(ZRpc rpc)
        {
            ZNet net = ZNet.instance;
            ZNetPeer connected = net == null || rpc == null ? null :
                net.GetPeers().FirstOrDefault(candidate => candidate.m_rpc == rpc);
            if (connected == null || connected.m_rpc != rpc || rpc.GetSocket()?.IsConnected() != true)
                throw new InvalidOperationException("The authenticated ServerCharacters connection is unavailable.");
            // The plugin derives the account id from the socket's host name, not from anything
            // inside the payload.
            string account = (string)Invoke(Bound.Account, rpc.GetSocket().GetHostName());
            if (string.IsNullOrEmpty(account) || account.Length > 128 ||
                account.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("The authenticated ServerCharacters account is invalid.");
            return account;
        }
        internal static string CharacterDirectory => (string)Invoke(Bound.Directory);
        /// <summary>
        /// Builds the save path from the verified account id and the profile name. The name must
        /// equal the peer's player name exactly (ordinal), must not be forbidden by the plugin, and
        /// the player id must be nonzero.
        /// </summary>
        internal static string ProfilePath(ZRpc rpc, PlayerProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            string account = Account(rpc);
            string name = profile.GetName();
            // Account has already confirmed a peer with this rpc, so First finds it here.
            ZNetPeer peer = ZNet.instance.GetPeers().First(candidate => candidate.m_rpc == rpc);
            if (profile.GetPlayerID() == 0 || (bool)Invoke(Bound.Forbidden, name) ||
                !string.Equals(name, peer.m_playerName, StringComparison.Ordinal))
                throw new InvalidDataException("The server character name or native identity differs from its authenticated connection.");
            // For example, account "123" and name "Alice" give "123_alice.fch" inside the plugin's
            // character directory.
            return Path.Combine(CharacterDirectory, account + "_" + name.ToLower() + ".fch");
        }
        /// <summary>
        /// Like ProfilePath but needs no loaded profile: the name defaults to the peer's player
        /// name and is checked only for length, emptiness and the plugin's forbidden-name rule.
        /// </summary>
        internal static string AuthenticatedProfilePath(ZRpc rpc, string profileName = null)
        {
            string account = Account(rpc);
            ZNetPeer peer = ZNet.instance.GetPeers().First(candidate =>
                candidate.m_rpc == rpc);
            string name = profileName ?? peer.m_playerName;
            if (string.IsNullOrEmpty(name) || name.Length > 128 || (bool)Invoke(Bound.Forbidden, name))
                throw new InvalidDataException("The authenticated server character name is invalid.");
            return Path.Combine(CharacterDirectory, account + "_" + name.ToLower() + ".fch");
        }
        /// <summary>
        /// Accepts only 1 byte up to MaximumProfileBytes, so an empty payload also fails.
        /// </summary>
        internal static void CheckPayload(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumProfileBytes)
                throw new InvalidDataException("The complete native character profile exceeds its supported size or is empty.");
        }
        /// <summary>
        /// Expects the file layout int32 payload length, payload, int32 checksum length, checksum.
        /// The checksum is recomputed from the payload with ZPackage.GenerateHash and the file must
        /// be consumed exactly.
        /// </summary>
        internal static byte[] ReadProfilePayload(string path)
        {
            // Preserve Hexium's exact profile length prefix and trailing
            // ZPackage SHA-512 checksum without trusting either value.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The minimum of 8 bytes covers the two length prefixes; the maximum adds 136
                // bytes, that is 8 bytes of prefixes plus a 128-byte checksum.
                if (stream.Length < sizeof(int) * 2 ||
                    stream.Length > MaximumProfileBytes + 136)
                    throw new InvalidDataException("The saved native character file has an unsupported size.");
                using (var reader = new BinaryReader(stream))
                {
                    int length = reader.ReadInt32();
                    // The declared length must leave room for the checksum-length prefix, so a
                    // file of 100 bytes allows a payload of at most 92 bytes.
                    if (length <= 0 || length > MaximumProfileBytes ||
                        length > stream.Length - sizeof(int) * 2)
                        throw new InvalidDataException("The saved native character payload length is invalid.");
                    byte[] bytes = reader.ReadBytes(length);
                    if (bytes.Length != length)
                        throw new EndOfStreamException("The saved native character payload is incomplete.");
                    int checksumLength = reader.ReadInt32();
                    // The declared checksum length must exactly fill the rest of the file, so
                    // trailing data or a truncated checksum fails here.
                    if (checksumLength <= 0 || checksumLength > 128 ||
                        checksumLength != stream.Length - stream.Position)
                        throw new InvalidDataException("The saved native character checksum length is invalid.");
                    byte[] checksum = reader.ReadBytes(checksumLength);
                    byte[] expected = new ZPackage(bytes).GenerateHash();
                    if (checksum.Length != checksumLength ||
                        !checksum.SequenceEqual(expected) ||
                        stream.Position != stream.Length)
                        throw new InvalidDataException("The saved native character failed its checksum verification.");
                    return bytes;
                }
            }
        }
        /// <summary>
        /// Reads the file back and compares it with the expected payload; a malformed or tampered
        /// file throws rather than returning false.
        /// </summary>
        internal static bool VerifyProfilePayload(string path, byte[] expected)
        {
            CheckPayload(expected);
            return ReadProfilePayload(path).SequenceEqual(expected);
        }
    }
}
