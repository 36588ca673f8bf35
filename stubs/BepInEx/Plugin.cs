// Plain stand-in for the BepInEx mod loader (plug-in base class, plug-in attributes, loaded plug-in
// list, folders, main-thread helper and input), written from this project's calls.
// The host fills Chainloader.PluginInfos and Paths the way the loader would before plug-ins wake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plug-in: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out System.Version parsed);
            this.Version = parsed;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public System.Version Version { get; protected set; }
    }

    /// <summary>Another plug-in this one needs (hard) or can use when present (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new System.Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public System.Version MinimumVersion { get; protected set; }
    }

    /// <summary>What the loader knows of one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => Metadata == null ? "(unnamed plug-in)" : $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>
    /// Base class of a plug-in. On construction it reads its [BepInPlugin] attribute, enters itself in
    /// Chainloader.PluginInfos and opens its log source and its configuration file
    /// (Paths.ConfigPath/GUID.cfg).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info == null)
            {
                info = new PluginInfo();
                Bootstrap.Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Metadata = metadata;
            info.Dependencies = GetType().GetCustomAttributes<BepInDependency>();
            info.Instance = this;
            info.Location ??= GetType().Assembly.Location;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// The folders the loader works in. The host may set each one; unset ones follow GameRootPath
    /// (default: the working directory).
    /// </summary>
    public static class Paths
    {
        private static string _gameRoot, _root, _config, _plugins, _executable;

        public static string GameRootPath { get => _gameRoot ??= Directory.GetCurrentDirectory(); set => _gameRoot = value; }
        public static string BepInExRootPath { get => _root ?? Path.Combine(GameRootPath, "BepInEx"); set => _root = value; }
        public static string ConfigPath { get => _config ?? Path.Combine(BepInExRootPath, "config"); set => _config = value; }
        public static string PluginPath { get => _plugins ?? Path.Combine(BepInExRootPath, "plugins"); set => _plugins = value; }
        public static string ExecutablePath { get => _executable ?? Path.Combine(GameRootPath, "valheim"); set => _executable = value; }
    }

    /// <summary>
    /// Tells whether code runs on the game's main thread. The host adds it to a GameObject on the
    /// main thread; Awake records that thread.
    /// </summary>
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private int _mainThread;

        public static ThreadingHelper Instance { get; private set; }

        /// <summary>True when the caller is not on the thread that created this helper.</summary>
        public bool InvokeRequired => Thread.CurrentThread.ManagedThreadId != _mainThread;

        private void Awake()
        {
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>Keyboard and mouse as the loader exposes them.</summary>
    public interface IInputSystem
    {
        Vector3 mousePosition { get; }
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
    }

    /// <summary>
    /// The input the plug-ins read: the engine's own keyboard and mouse (UnityEngine.Input), which
    /// has no device here, so no key is held or pressed.
    /// </summary>
    public static class UnityInput
    {
        private sealed class EngineInput : IInputSystem
        {
            public Vector3 mousePosition => Input.mousePosition;
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
        }

        public static IInputSystem Current { get; } = new EngineInput();
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's list of loaded plug-ins by GUID, filled by the host.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
