// Plain stand-in for Jotunn's managers of console commands, prefabs, items and assets, written from
// this project's calls. They keep real registries; the host raises the loading events the way the
// game would (InvokeOnVanillaPrefabsAvailable, InvokeOnPrefabsRegistered, InvokeOnItemsRegistered),
// and each raise calls every handler registered.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    internal static class ManagerEvents
    {
        /// <summary>Calls each handler in turn; one that throws is logged and the others still run.</summary>
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogWarning($"Exception thrown at event {name} in {handler.Method.DeclaringType}.{handler.Method.Name}:\n{e}"); }
            }
        }
    }

    /// <summary>Hands the plug-ins' console commands to the game's console.</summary>
    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public IReadOnlyList<ConsoleCommand> CustomCommands => _commands;

        /// <summary>
        /// Registers the command with the game's console: typing its name runs it with the words after
        /// the name and the console it was typed in.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) { Logger.LogWarning("Console command without a name was not added."); return; }
            if (_commands.Any(x => string.Equals(x.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.LogWarning($"Console command {cmd.Name} already exists; not added again.");
                return;
            }
            _commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help,
                args => cmd.Run(args.Args.Skip(1).ToArray(), args.Context),
                isCheat: cmd.IsCheat, isNetwork: cmd.IsNetwork, onlyServer: cmd.OnlyServer, isSecret: cmd.IsSecret,
                optionsFetcher: () => cmd.CommandOptionList());
        }
    }

    /// <summary>The plug-ins' prefabs, kept under an inactive container until the game's scene takes them.</summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised by the host once the game's own prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised by the host after the added prefabs went into the game's scene.</summary>
        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;

        /// <summary>Inactive holder of every cloned and created prefab, so that none of them wakes up.</summary>
        internal GameObject PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container;
            }
        }

        public IEnumerable<CustomPrefab> Prefabs => _prefabs.Values;

        public static void InvokeOnVanillaPrefabsAvailable() => ManagerEvents.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        /// <summary>Puts every added prefab into the game's scene, then calls the OnPrefabsRegistered handlers.</summary>
        public static void InvokeOnPrefabsRegistered()
        {
            if (ZNetScene.instance != null)
                foreach (CustomPrefab prefab in Instance._prefabs.Values.ToList())
                    if (prefab.Prefab != null && ZNetScene.instance.GetPrefab(prefab.Prefab.name.GetStableHashCode()) == null)
                        Instance.RegisterToZNetScene(prefab.Prefab);
            ManagerEvents.Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        /// <summary>An added prefab by name, else the game's scene prefab, else the game's item prefab.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name.GetStableHashCode()) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name.GetStableHashCode());
            return found;
        }

        /// <summary>A copy of the named prefab under the inactive container, or null when there is no such prefab.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning($"Failed to clone prefab {baseName}: it does not exist.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null) { Logger.LogWarning($"Failed to clone prefab for {name}: no source."); return null; }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>A new prefab under the inactive container: a cube (mesh, renderer, box collider), with a ZNetView when asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabContainer.transform, false);
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube" };
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false) { SourceMod = CustomEntity.ModOf(System.Reflection.Assembly.GetCallingAssembly()) });

        /// <summary>Adds the prefab to the registry; a second prefab of the same name is refused.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid()) { Logger.LogWarning("Invalid custom prefab was not added."); return; }
            string name = customPrefab.Prefab.name;
            if (_prefabs.ContainsKey(name)) { Logger.LogWarning($"Custom prefab {name} already exists; not added again."); return; }
            _prefabs.Add(name, customPrefab);
        }

        /// <summary>Puts the prefab into the game's scene unless a prefab of that name is already there.</summary>
        public void RegisterToZNetScene(GameObject gameObject)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { Logger.LogWarning($"No game scene to register {gameObject?.name} to."); return; }
            if (gameObject == null) return;
            int hash = gameObject.name.GetStableHashCode();
            if (scene.m_namedPrefabs.ContainsKey(hash)) { Logger.LogDebug($"Prefab {gameObject.name} is already in the game scene."); return; }
            scene.m_prefabs.Add(gameObject);
            scene.m_namedPrefabs.Add(hash, gameObject);
        }

        /// <summary>Takes the prefab out of the registry and the game's scene and destroys it.</summary>
        public void DestroyPrefab(string name)
        {
            if (string.IsNullOrEmpty(name) || !_prefabs.TryGetValue(name, out CustomPrefab custom)) return;
            _prefabs.Remove(name);
            GameObject prefab = custom.Prefab;
            if (prefab == null) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                int hash = name.GetStableHashCode();
                if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject registered) && registered == prefab) scene.m_namedPrefabs.Remove(hash);
                scene.m_prefabs.Remove(prefab);
            }
            UnityEngine.Object.Destroy(prefab);
        }
    }

    /// <summary>The plug-ins' items and status effects, put into ObjectDB when the host raises OnItemsRegistered.</summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        /// <summary>Raised by the host after the added items went into ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        private readonly Dictionary<string, CustomItem> _items = new Dictionary<string, CustomItem>();
        private readonly Dictionary<string, CustomStatusEffect> _statusEffects = new Dictionary<string, CustomStatusEffect>();

        public IEnumerable<CustomItem> Items => _items.Values;
        public IEnumerable<CustomStatusEffect> StatusEffects => _statusEffects.Values;

        /// <summary>Puts every added item and status effect into ObjectDB, then calls the OnItemsRegistered handlers.</summary>
        public static void InvokeOnItemsRegistered()
        {
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                foreach (CustomItem item in Instance._items.Values.ToList())
                    if (item.ItemPrefab != null && db.GetItemPrefab(item.ItemPrefab.name.GetStableHashCode()) == null)
                        Instance.RegisterItemInObjectDB(item.ItemPrefab);
                foreach (CustomStatusEffect effect in Instance._statusEffects.Values)
                    if (effect.StatusEffect != null && !db.m_StatusEffects.Contains(effect.StatusEffect))
                        db.m_StatusEffects.Add(effect.StatusEffect);
            }
            ManagerEvents.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
        }

        /// <summary>Adds the item, and its prefab to PrefabManager; false when invalid or the name is taken.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid()) { Logger.LogWarning("Invalid custom item was not added."); return false; }
            string name = customItem.ItemPrefab.name;
            if (_items.ContainsKey(name)) { Logger.LogWarning($"Custom item {name} already exists; not added again."); return false; }
            _items.Add(name, customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference) { SourceMod = customItem.SourceMod });
            return true;
        }

        public CustomItem GetItem(string itemName) => itemName != null && _items.TryGetValue(itemName, out CustomItem item) ? item : null;

        /// <summary>Adds the status effect; false when invalid or the name is taken.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid()) { Logger.LogWarning("Invalid custom status effect was not added."); return false; }
            string name = customStatusEffect.StatusEffect.name;
            if (_statusEffects.ContainsKey(name)) { Logger.LogWarning($"Custom status effect {name} already exists; not added again."); return false; }
            _statusEffects.Add(name, customStatusEffect);
            return true;
        }

        /// <summary>Puts an item prefab into the live ObjectDB unless an item of that name is already there.</summary>
        public void RegisterItemInObjectDB(GameObject prefab)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) { Logger.LogWarning($"No ObjectDB to register {prefab?.name} to."); return; }
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) { Logger.LogWarning("Only item prefabs go into ObjectDB."); return; }
            if (db.GetItemPrefab(prefab.name.GetStableHashCode()) != null) { Logger.LogDebug($"Item {prefab.name} is already in ObjectDB."); return; }
            db.m_items.Add(prefab);
            db.UpdateRegisters();
        }
    }

    /// <summary>Which prepared asset was made from which original.</summary>
    public class AssetManager
    {
        private static AssetManager _instance;
        public static AssetManager Instance => _instance ??= new AssetManager();

        private readonly Dictionary<UnityEngine.Object, UnityEngine.Object> _originals = new Dictionary<UnityEngine.Object, UnityEngine.Object>();

        /// <summary>Records the asset and the original it was made from; adding it again updates the original.</summary>
        public void AddAsset(UnityEngine.Object asset, UnityEngine.Object original)
        {
            if (asset == null) { Logger.LogWarning("No asset to add."); return; }
            _originals[asset] = original;
        }

        public UnityEngine.Object GetOriginal(UnityEngine.Object asset) => asset != null && _originals.TryGetValue(asset, out UnityEngine.Object original) ? original : null;
    }
}
