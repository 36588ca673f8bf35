// Plain stand-in for Jotunn's entities (console commands, custom prefabs, items and status
// effects), written from this project's calls. Each custom entity remembers the plug-in that made
// it (SourceMod), found from the calling assembly among the loaded plug-ins.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command of a plug-in; CommandManager hands it to the game's console.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public virtual bool IsSecret => false;

        /// <summary>Runs with the words typed after the command name.</summary>
        public abstract void Run(string[] args);

        /// <summary>Runs with the words typed after the command name and the console they were typed in.</summary>
        public virtual void Run(string[] args, Terminal terminal) => Run(args);

        /// <summary>Words offered for completion of the first argument; null offers none.</summary>
        public virtual List<string> CommandOptionList() => null;

        public override string ToString() => Name + " - " + Help;
    }

    /// <summary>Base of the custom entities: the plug-in that made them.</summary>
    public abstract class CustomEntity
    {
        protected CustomEntity(BepInPlugin sourceMod) => SourceMod = sourceMod;

        public BepInPlugin SourceMod { get; internal set; }

        /// <summary>The loaded plug-in whose assembly is the given one, if any.</summary>
        internal static BepInPlugin ModOf(Assembly assembly)
        {
            foreach (PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (info?.Instance != null && info.Instance.GetType().Assembly == assembly) return info.Metadata;
            return null;
        }
    }

    /// <summary>A prefab of a plug-in, to be registered with the game's scene.</summary>
    public class CustomPrefab : CustomEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomPrefab(GameObject prefab, bool fixReference) : base(ModOf(Assembly.GetCallingAssembly()))
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; set; }

        public bool IsValid() => Prefab != null && !string.IsNullOrEmpty(Prefab.name);

        public override string ToString() => Prefab != null ? Prefab.name : "(no prefab)";
    }

    /// <summary>An item of a plug-in, cloned from a game item, to be registered with ObjectDB.</summary>
    public class CustomItem : CustomEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null, Assembly.GetCallingAssembly()) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName, itemConfig, Assembly.GetCallingAssembly()) { }

        private CustomItem(string name, string basePrefabName, ItemConfig itemConfig, Assembly caller) : base(ModOf(caller))
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            ItemConfig = itemConfig ?? new ItemConfig();
            if (itemConfig != null) itemConfig.Apply(ItemPrefab);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        public bool FixReference { get; set; }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null && !string.IsNullOrEmpty(ItemPrefab.name);

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no item)";
    }

    /// <summary>A status effect of a plug-in, to be registered with ObjectDB.</summary>
    public class CustomStatusEffect : CustomEntity
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) : base(ModOf(Assembly.GetCallingAssembly()))
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public bool IsValid() => StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);

        public override string ToString() => StatusEffect != null ? StatusEffect.name : "(no status effect)";
    }
}
