/*
 * Applies a configured Steam send rate once the Steam socket registers its global callbacks, and
 * hands the rate back when they unregister. A Harmony postfix on registration calls Registered.
 * Registered steps aside when a listed plugin is loaded or another owner patches that method;
 * otherwise it passes a NativeRates accessor to a SteamRateLease to acquire the native minimum and
 * maximum send rates. A Harmony prefix on unregistration calls Release, which restores through the
 * same lease and resets state so the next registration can try again. Status text changes only
 * through Report, which logs only when the message differs.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;

namespace Beyond.Plugin.Integration
{
    /// <summary>Lazy Steam bounds only when no known shared-process network owner exists.</summary>
    internal sealed class BeyondNetworkBudget
    {
        /// <summary>
        /// Plugin GUIDs whose presence in the BepInEx chainloader makes Registered leave the native
        /// rates alone.
        /// </summary>
        internal const string NetworkGuid = "org.bepinex.plugins.network";
        internal const string PlusGuid = "org.bepinex.plugins.valheim_plus";
        internal const string TweaksGuid = "SampleModder.VBNetTweaks";

        /// <summary>
        /// Read once from settings at construction, so a later change to the setting does not
        /// affect this instance.
        /// </summary>
        private readonly bool _enabled;
        private readonly int _kib;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Set just before acquiring and cleared by Release; a non-null accessor together with
        /// _lease.Owned marks a rate that Release must restore.
        /// </summary>
        private NativeRates _access;
        private SteamRateLease _lease = new SteamRateLease();
        /// <summary>
        /// Limits Registered to one attempt per registration cycle; Release(false) clears it, while
        /// Release(true) leaves it set so no further attempt follows.
        /// </summary>
        private bool _attempted;
        private string _status;

        internal string Status => "Steam network budget: " + _status;

        internal BeyondNetworkBudget(BeyondSettings settings, ManualLogSource log)
        {
            _enabled = settings.NetworkBudgetEnabled.Value;
            _kib = settings.NetworkSendRateKiB.Value;
            _log = log;
            _status = _enabled ? "waiting for Steam transport; PlayFab/crossplay unchanged" : "disabled; native settings retained";
        }

        internal void Registered()
        {
            // Until Steam and ZNet are both ready the call returns without setting _attempted, so
            // a later registration can still try.
            if (!_enabled || _attempted) return;
            if (!SteamManager.Initialized || ZNet.instance == null) return;
            // Set before the ownership checks, so a skipped or failed attempt is not repeated
            // until Release(false) runs.
            _attempted = true;
            foreach (string guid in new[] { NetworkGuid, PlusGuid, TweaksGuid })
            {
                if (Chainloader.PluginInfos.ContainsKey(guid))
                {
                    Report("controlled by " + guid + "; Beyond override skipped", false);
                    return;
                }
            }
            // Any Harmony owner on the registration method other than the one id accepted below
            // counts as a competing patch.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZSteamSocket), "RegisterGlobalCallbacks"));
            if (patches != null)
            {
                foreach (string owner in patches.Owners)
                {
                    if (owner != "mellarel.beyond")
                    {
                        Report("another mod patches Steam registration (" + owner + "); Beyond override skipped", false);
                        return;
                    }
                }
            }
            // Dedicated servers use the game-server networking utilities; other processes use the
            // client ones.
            _access = new NativeRates(ZNet.instance.IsDedicated());
            try
            {
                string message;
                bool owned = _lease.Acquire(_access, _kib, out message);
                // When the lease is not obtained, its message is logged as a warning.
                Report(message, !owned);
            }
            catch (Exception ex)
            {
                // _attempted stays set, so no retry happens until unregistration resets it.
                Report("unavailable (" + ex.GetType().Name + "); restart before retrying", true);
            }
        }

        internal void Release(bool final)
        {
            // Only a lease actually acquired against a live accessor needs restoring.
            if (_access != null && _lease.Owned)
            {
                // Without Steam running the native call cannot succeed, so the value is only
                // reported.
                if (SteamManager.Initialized)
                {
                    try
                    {
                        string message;
                        bool exact = _lease.Release(_access, out message);
                        Report(message, !exact);
                    }
                    catch (Exception ex)
                    {
                        Report("restore unavailable (" + ex.GetType().Name + ")", true);
                    }
                }
                else Report("Steam stopped; no native restore call attempted", false);
            }
            // The accessor and lease are reset whatever the restore outcome, so the next
            // Registered starts from a fresh lease.
            _access = null;
            _lease = new SteamRateLease();
            if (!final) _attempted = false;
        }

        private void Report(string message, bool warning)
        {
            // Repeated identical messages are dropped, so consecutive skips for the same reason
            // log once.
            if (_status == message) return;
            _status = message;
            if (warning) _log.LogWarning(Status);
            else _log.LogInfo(Status);
        }

        /// <summary>
        /// Reads and writes the global Int32 send-rate settings through the Steamworks API,
        /// choosing the game-server or client utilities from the constructor flag.
        /// </summary>
        private sealed class NativeRates : ISteamRateAccess
        {
            private readonly bool _server;

            internal NativeRates(bool server) { _server = server; }

            public bool Read(out int minimum, out int maximum)
            {
                minimum = maximum = 0;
                // Maximum is read only if minimum succeeded, so a false result can leave maximum
                // at zero.
                return ReadOne(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, out minimum)
                    && ReadOne(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, out maximum);
            }

            private bool ReadOne(ESteamNetworkingConfigValue key, out int value)
            {
                value = 0;
                if (!SteamManager.Initialized) return false;
                // A four-byte unmanaged buffer receives the Int32 value and is freed in finally on
                // every path.
                IntPtr buffer = Marshal.AllocHGlobal(4);
                try
                {
                    ulong size = 4;
                    ESteamNetworkingConfigDataType type;
                    ESteamNetworkingGetConfigValueResult result = _server
                        ? SteamGameServerNetworkingUtils.GetConfigValue(key, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero, out type, buffer, ref size)
                        : SteamNetworkingUtils.GetConfigValue(key, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero, out type, buffer, ref size);
                    // Accepts a value set directly or inherited at global scope, but any other
                    // data type or size counts as failure rather than being read as an Int32.
                    if ((result != ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_OK && result != ESteamNetworkingGetConfigValueResult.k_ESteamNetworkingGetConfigValue_OKInherited)
                        || type != ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32 || size != 4) return false;
                    value = Marshal.ReadInt32(buffer);
                    return true;
                }
                catch (Exception) { return false; }
                finally { Marshal.FreeHGlobal(buffer); }
            }

            public bool SetMinimum(int value)
            {
                return Write(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin, value);
            }

            public bool SetMaximum(int value)
            {
                return Write(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, value);
            }

            private bool Write(ESteamNetworkingConfigValue key, int value)
            {
                if (!SteamManager.Initialized) return false;
                IntPtr buffer = Marshal.AllocHGlobal(4);
                try
                {
                    // SetConfigValue takes a pointer to the data, so the value is first written
                    // into unmanaged memory.
                    Marshal.WriteInt32(buffer, value);
                    return _server
                        ? SteamGameServerNetworkingUtils.SetConfigValue(key, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, buffer)
                        : SteamNetworkingUtils.SetConfigValue(key, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, buffer);
                }
                catch (Exception) { return false; }
                finally { Marshal.FreeHGlobal(buffer); }
            }
        }
    }

    [HarmonyPatch(typeof(ZSteamSocket), "RegisterGlobalCallbacks")]
    internal static class BeyondSteamRateRegistration
    {
        /// <summary>
        /// Priority.Last orders this postfix after other postfixes on the same method.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() => BeyondPlugin.Instance?.NetworkBudget?.Registered();
    }

    [HarmonyPatch(typeof(ZSteamSocket), "UnregisterGlobalCallbacks")]
    internal static class BeyondSteamRateRelease
    {
        /// <summary>
        /// Priority.First runs this prefix before other prefixes; final is false so a later
        /// registration can apply the rate again.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix() => BeyondPlugin.Instance?.NetworkBudget?.Release(false);
    }
}
