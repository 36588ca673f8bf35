/*
 * Registers a stackable item copied from the CryptKey prefab as the Beyond entrance key, and
 * guards against registering it twice.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Beyond.Plugin.Integration;

internal static class EntranceKey
{
    public const string PrefabName = "mellarel.beyond.entrance_key";
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        var key = new CustomItem(PrefabName, "CryptKey", new ItemConfig
        {
            Name = "Beyond entrance key",
            Description = "Consumed when opening a numbered Beyond floor. Trial is free. Completion unlocks harder floors.",
            StackSize = 999,
            Weight = 0.1f
        });
        key.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_questItem = false;
        // The flag is set only after a successful add, so a failed add throws and a later call
        // tries again.
        if (!ItemManager.Instance.AddItem(key))
        {
            throw new InvalidOperationException("Beyond key registration failed.");
        }

        _registered = true;
    }
}
