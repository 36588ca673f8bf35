// Plain stand-in for Jotunn's item settings, written from this project's calls.
// Apply writes the set values onto the item's shared data; unset values leave the cloned ones.
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int StackSize { get; set; } = -1;
        public float Weight { get; set; } = -1f;

        public void Apply(GameObject prefab)
        {
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) return;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (StackSize >= 0) shared.m_maxStackSize = StackSize;
            if (Weight >= 0f) shared.m_weight = Weight;
        }
    }
}
