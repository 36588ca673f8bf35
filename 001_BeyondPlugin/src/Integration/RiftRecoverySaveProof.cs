/*
 * Carries a validated token through a world save and back. After the save clone of global keys is
 * prepared, any reserved key is stripped. One key of ReservedKey, a space and the token is then
 * added when a live provider matches the current server and world and no load error is set. On
 * load, the LoadWorld prefix opens a scope and one nested ZoneSystem.Load marks the zone, while
 * the GlobalKeyAdd prefix swallows reserved keys, capturing the first token and flagging
 * duplicates or malformed ones. The LoadWorld postfix publishes the token only if the whole scope
 * stayed valid. All state is static and shared by the patches, so the load steps depend on this
 * call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace Beyond.Plugin.Integration
{
    using World = global::World;
    internal static class RiftRecoverySaveProof
    {
        /// <summary>
        /// OwnKey matches this prefix case-insensitively, but a loaded marker yields a token only
        /// with this exact casing followed by one space.
        /// </summary>
        internal const string ReservedKey = "mellarel.beyond.rift.saved-clean";
        const int MaximumTokenLength = 256;
        /// <summary>
        /// Used both for field lookups and by Method, so public and private instance members are
        /// found.
        /// </summary>
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.NonPublic |
                                            BindingFlags.Public;

        /// <summary>
        /// Per-instance set read in the PrepareSave postfix; CheckSupport requires it to be a
        /// non-static HashSet&lt;string&gt;.
        /// </summary>
        static readonly FieldInfo SaveKeys =
            typeof(ZoneSystem).GetField("m_tempGlobalKeysSaveClone", InstanceFields);
        /// <summary>
        /// Static bool that must read false before a token is written at save or published after
        /// load.
        /// </summary>
        static readonly FieldInfo LoadError =
            typeof(ZNet).GetField("m_loadError", BindingFlags.Public | BindingFlags.Static);
        static readonly MethodInfo PrepareSaveMethod =
            Method(typeof(ZoneSystem), "PrepareSave", Type.EmptyTypes);
        static readonly MethodInfo GlobalKeyAddMethod =
            Method(typeof(ZoneSystem), "GlobalKeyAdd", new[] { typeof(string), typeof(bool) });
        static readonly MethodInfo ZoneLoadMethod = Method(typeof(ZoneSystem), "Load",
            new[] { typeof(BinaryReader), typeof(Version.World) });
        static readonly MethodInfo WorldLoadMethod =
            Method(typeof(ZNet), "LoadWorld", Type.EmptyTypes);
        /// <summary>
        /// Computed once; when false, Prepare skips every patch but PrivateKeyLoad, and LoadedToken
        /// returns null.
        /// </summary>
        static readonly bool NativeSupported = CheckSupport();
        /// <summary>
        /// Only the latest registration is kept, together with the ZNet and World current when it
        /// was made; the save postfix ignores it once either differs.
        /// </summary>
        static ProviderBinding _provider;
        /// <summary>
        /// Load-scope state lives from the LoadWorld prefix to its postfix or finalizer; a non-null
        /// _loadingNet is what tells the ZoneLoad prefix a scope is open.
        /// </summary>
        static ZNet _loadingNet;
        static World _loadingWorld;
        static ZoneSystem _loadingZone;
        static bool _loadInvalid;
        static bool _zoneLoadSeen;
        static bool _markerSeen;
        static string _loadingToken;
        /// <summary>
        /// Result of the last load that passed every check in FinishWorldLoad, cleared when the
        /// next LoadWorld begins.
        /// </summary>
        static ZNet _loadedNet;
        static World _loadedWorld;
        static string _loadedToken;

        public static bool Supported => NativeSupported;

        /// <summary>
        /// Returns the binding itself; disposing it clears _provider only if no later registration
        /// has replaced it.
        /// </summary>
        public static IDisposable RegisterProvider(Func<string> provider) =>
            _provider = new ProviderBinding(provider, ZNet.instance, ZNet.World);

        public static string LoadedToken(long world)
        {
            try
            {
                var net = ZNet.instance;
                var current = ZNet.World;
                // The token is returned only while the same ZNet and World objects that finished
                // loading are still current and the uid matches, so clients and later worlds get
                // null.
                if (NativeSupported &&
                    net != null &&
                    net.IsServer() &&
                    current != null &&
                    net == _loadedNet &&
                    current == _loadedWorld &&
                    current.m_uid == world &&
                    LoadError.GetValue(null) is bool success &&
                    !success)
                    return _loadedToken;
                return null;
            }
            catch
            {
                return null;
            }
        }

        static MethodInfo Method(Type owner, string name, Type[] arguments) =>
            owner.GetMethod(name, InstanceFields, null, arguments, null);

        static bool CheckSupport()
        {
            try
            {
                // Requires the known game module and every reflected member with the expected
                // shape; any exception means unsupported.
                return NativeGameCompatibility.ClientModule(typeof(ZNet).Module.ModuleVersionId) &&
                       SaveKeys != null &&
                       SaveKeys.FieldType == typeof(HashSet<string>) &&
                       !SaveKeys.IsStatic &&
                       LoadError != null &&
                       LoadError.FieldType == typeof(bool) &&
                       LoadError.IsStatic &&
                       PrepareSaveMethod?.ReturnType == typeof(void) &&
                       GlobalKeyAddMethod?.ReturnType == typeof(void) &&
                       ZoneLoadMethod?.ReturnType == typeof(void) &&
                       WorldLoadMethod?.ReturnType == typeof(bool);
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches when the reserved key stands alone or is followed by whitespace, so ReservedKey
        /// + "\tabc" matches but ReservedKey + "x" does not.
        /// </summary>
        static bool OwnKey(string text) =>
            text != null &&
            text.Length >= ReservedKey.Length &&
            text.StartsWith(ReservedKey, StringComparison.OrdinalIgnoreCase) &&
            (text.Length == ReservedKey.Length || char.IsWhiteSpace(text[ReservedKey.Length]));

        /// <summary>
        /// Accepts 1 to 256 characters of lowercase ASCII letters, digits, ':', '_' and '-';
        /// "w1:a_b-c" passes, "W1" or "a b" fails.
        /// </summary>
        static bool ValidToken(string token)
        {
            if (token == null || token.Length == 0 || token.Length > MaximumTokenLength)
                return false;
            foreach (char c in token)
                if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' ||
                      c == ':' || c == '_' || c == '-'))
                    return false;
            return true;
        }

        static void ForgetLoaded()
        {
            _loadedNet = null;
            _loadedWorld = null;
            _loadedToken = null;
        }

        static void EndLoadScope()
        {
            _loadingNet = null;
            _loadingWorld = null;
            _loadingZone = null;
            _loadingToken = null;
            _zoneLoadSeen = false;
            _markerSeen = false;
            _loadInvalid = false;
        }

        /// <summary>
        /// Clears any earlier result first, so a load off the server or without a world leaves no
        /// token and no open scope.
        /// </summary>
        static void BeginWorldLoad(ZNet net)
        {
            ForgetLoaded();
            EndLoadScope();
            if (net == null || !net.IsServer() || ZNet.World == null)
                return;
            _loadingNet = net;
            _loadingWorld = ZNet.World;
        }

        static void FinishWorldLoad(ZNet net, bool result)
        {
            try
            {
                // Publishes only if the zone load completed, exactly one well-formed marker was
                // seen, nothing flagged the scope, the same server and world are current and
                // m_loadError is false.
                if (result && !_loadInvalid && _zoneLoadSeen && _markerSeen && _loadingToken != null &&
                    net == _loadingNet &&
                    ZNet.World == _loadingWorld &&
                    net != null && net.IsServer() &&
                    LoadError.GetValue(null) is bool success && !success)
                {
                    _loadedNet = net;
                    _loadedWorld = _loadingWorld;
                    _loadedToken = _loadingToken;
                }
                else
                    ForgetLoaded();
            }
            catch { ForgetLoaded(); }
            finally { EndLoadScope(); }
        }

        sealed class ProviderBinding : IDisposable
        {
            internal readonly Func<string> Callback;
            internal readonly ZNet Net;
            internal readonly World World;
            /// <summary>
            /// Lets a snapshot that already copied _provider skip a binding released meanwhile.
            /// </summary>
            internal bool Disposed;

            internal ProviderBinding(Func<string> callback, ZNet net, World world)
            {
                Callback = callback;
                Net = net;
                World = world;
            }

            public void Dispose()
            {
                Disposed = true;
                // Reference check, so disposing an older binding leaves a newer one in place.
                if (_provider == this)
                    _provider = null;
            }
        }

        // The serializer itself has no verified after-hook. Remove reserved
        // globals from its private clone immediately after the complete clone has
        // been prepared; this preserves ordinary vanilla global contributions.
        [HarmonyPatch]
        static class SaveSnapshot
        {
            static bool Prepare() => NativeSupported;
            static MethodBase TargetMethod() => PrepareSaveMethod;

            static void Postfix(ZoneSystem __instance)
            {
                HashSet<string> keys = null;
                try
                {
                    keys = SaveKeys.GetValue(__instance) as HashSet<string>;
                    if (keys == null)
                        return;
                    // Stale or hand-added markers are removed before any check, so they stay out
                    // of the save unless a fresh token is added below.
                    keys.RemoveWhere(OwnKey);
                    var provider = _provider;
                    var net = ZNet.instance;
                    if (provider == null || provider.Disposed ||
                        net == null || !net.IsServer() ||
                        net != provider.Net ||
                        ZNet.World != provider.World ||
                        __instance != ZoneSystem.instance ||
                        !(LoadError.GetValue(null) is bool success) || success)
                        return;
                    // The callback runs during save preparation; a null or invalid result leaves
                    // the clone without a marker.
                    var token = provider.Callback();
                    if (ValidToken(token))
                        keys.Add(ReservedKey + " " + token);
                }
                catch
                {
                    // On any failure, try once more to leave the clone free of reserved keys.
                    try { keys?.RemoveWhere(OwnKey); } catch { }
                }
            }
        }

        [HarmonyPatch]
        static class WorldLoad
        {
            static bool Prepare() => NativeSupported;
            static MethodBase TargetMethod() => WorldLoadMethod;

            static void Prefix(ZNet __instance)
            {
                try { BeginWorldLoad(__instance); }
                catch { ForgetLoaded(); EndLoadScope(); }
            }

            static void Postfix(ZNet __instance, bool __result) =>
                FinishWorldLoad(__instance, __result);

            /// <summary>
            /// When LoadWorld throws, the postfix does not run, so scope and result are cleared
            /// here before the exception is rethrown.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    ForgetLoaded();
                    EndLoadScope();
                }
                return __exception;
            }
        }

        [HarmonyPatch]
        static class ZoneLoad
        {
            static bool Prepare() => NativeSupported;
            static MethodBase TargetMethod() => ZoneLoadMethod;

            static void Prefix(ZoneSystem __instance)
            {
                if (_loadingNet == null)
                    return;
                // A second or nested load, or one on a ZoneSystem that is not the current
                // instance, poisons the scope.
                if (_loadingZone != null || _zoneLoadSeen || __instance != ZoneSystem.instance)
                {
                    _loadInvalid = true;
                    return;
                }
                _loadingZone = __instance;
            }

            static void Postfix(ZoneSystem __instance)
            {
                // Only the zone this prefix accepted counts as a completed load.
                if (_loadingZone != __instance)
                    return;
                _loadingZone = null;
                _zoneLoadSeen = true;
            }

            static Exception Finalizer(Exception __exception)
            {
                if (__exception != null)
                {
                    // A throwing zone load invalidates the whole scope.
                    _loadInvalid = true;
                    _loadingZone = null;
                }
                return __exception;
            }
        }

        [HarmonyPatch]
        static class PrivateKeyLoad
        {
            /// <summary>
            /// Patched even without NativeSupported, so reserved keys never reach the live global
            /// keys.
            /// </summary>
            static bool Prepare() => GlobalKeyAddMethod?.ReturnType == typeof(void);
            static MethodBase TargetMethod() => GlobalKeyAddMethod;

            static bool Prefix(ZoneSystem __instance, string __0)
            {
                var key = __0;
                if (!OwnKey(key))
                    return true;
                try
                {
                    // A reserved key outside the tracked zone load is dropped without being
                    // recorded.
                    if (!NativeSupported || _loadingZone == null || __instance != _loadingZone ||
                        _loadingNet == null || ZNet.World != _loadingWorld)
                        return false;
                    // A second marker makes the token ambiguous, so the scope is invalidated.
                    if (_markerSeen)
                    {
                        _loadInvalid = true;
                        return false;
                    }
                    _markerSeen = true;
                    var prefix = ReservedKey + " ";
                    // ReservedKey + " abc" yields "abc"; the bare key, a tab separator or other
                    // casing is flagged.
                    if (!key.StartsWith(prefix, StringComparison.Ordinal) ||
                        !ValidToken(key.Substring(prefix.Length)))
                        _loadInvalid = true;
                    else
                        _loadingToken = key.Substring(prefix.Length);
                }
                catch { _loadInvalid = true; }
                // Skipping the original keeps the marker out of the game's global keys.
                return false;
            }
        }
    }
}
