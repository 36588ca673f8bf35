using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace BeyondHost
{
    /// <summary>
    /// Does the host's part: a local host world as the game sets it up, the mod loader's entries and
    /// start of the plug-in, Jotunn's registration events, the console, and the engine's frames.
    /// </summary>
    public sealed class LocalHost : IDisposable
    {
        private readonly List<string> _log = new List<string>();
        private GameObject _plugin;

        public LocalHost(string folder)
        {
            Directory.CreateDirectory(folder);
            Paths.GameRootPath = Path.Combine(folder, "game");
            Utils.SetSaveDataPath(Path.Combine(folder, "save"));
            Environment.SetEnvironmentVariable("BEYOND_LOCAL_DATA", Path.Combine(folder, "local"));
            BepInEx.Logging.Logger.LineWritten += _log.Add;
            // The game's own world: this machine hosts it, with developer commands on.
            var world = new GameObject("_NetScene");
            world.AddComponent<ZNet>().SetupLocalHost(new World("HostWorld", "HostSeed"));
            world.AddComponent<ZNetScene>();
            world.AddComponent<ObjectDB>();
            world.AddComponent<ZoneSystem>().SetLocationIcon("StartTemple", Vector3.zero);
            world.AddComponent<Game>().SetPlayerProfile(new PlayerProfile("Host") { m_playerID = 1001 });
            world.AddComponent<global::Console>();
            Terminal.m_cheat = true;
            // The local character enters the world from the game's Player prefab, carrying one plain weapon.
            var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            player.m_playerID = 1001;
            player.SetLocalPlayer();
            player.EquipItem(player.GetInventory().AddItem("SwordIron", 1, 1, 0, 1001, "Host"));
            // Jotunn's entry and its GUI canvases, as once the game's menu scene is up.
            Chainloader.PluginInfos["com.jotunn.jotunn"] = new PluginInfo { Metadata = new BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2") };
            GUIManager.CreateCustomGUI();
        }

        public IReadOnlyList<string> Log => _log;

        /// <summary>Starts every plug-in class of the assemblies, in order, as the loader would, then raises the game's registration events.</summary>
        public void Start(params Assembly[] assemblies)
        {
            _plugin = new GameObject("BepInEx_Manager");
            _plugin.AddComponent<ThreadingHelper>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                _plugin.AddComponent(type);
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            PrefabManager.InvokeOnPrefabsRegistered();
            ItemManager.InvokeOnItemsRegistered();
            Tick(3);
        }

        /// <summary>Types one line into the game's console and returns what the console printed.</summary>
        public IReadOnlyList<string> Run(string line)
        {
            Terminal.s_log.Clear();
            global::Console.instance.TryRunCommand(line);
            Tick(3);
            return Terminal.s_log.ToList();
        }

        /// <summary>Runs frames as the engine does: Update, LateUpdate and OnGUI of every live behaviour.</summary>
        public void Tick(int frames)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                Time.Advance(0.02f);
                foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
                    foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                        if (behaviour != null && behaviour.isActiveAndEnabled)
                            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
            }
        }

        public void Dispose()
        {
            if (_plugin != null) UnityEngine.Object.DestroyImmediate(_plugin);
            BepInEx.Logging.Logger.LineWritten -= _log.Add;
        }
    }
}
