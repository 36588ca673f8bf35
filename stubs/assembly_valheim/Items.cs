// Plain stand-in for the game (assembly_valheim), written from this project's calls: items, inventories and the object database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public Action<ItemDrop> m_onDrop;
    public ZNetView m_nview;
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null) Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
    /// <summary>
    /// Does nothing here, unlike the game, whose dropped items do their periodic upkeep, such as
    /// despawning and merging nearby stacks, in this method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SlowUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnDestroy() => s_instances.Remove(this);

    public static List<ItemDrop> GetInstances() => s_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName() + " x" + m_itemData.m_stack;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => Pickup(character);
    public bool UseItem(Humanoid user, ItemData item) => false;

    public bool Pickup(Humanoid character)
    {
        if (character == null || !character.GetInventory().AddItem(m_itemData)) return false;
        ZNetScene.instance?.Destroy(gameObject);
        return true;
    }

    /// <summary>
    /// Always true here, while the game's version also needs a valid network view and, when
    /// autoPickupDelay is set, a short wait after the drop spawns.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => true;
    public bool IsPiece() => false;
    public void SetStack(int stack) { m_itemData.m_stack = stack; Save(); }

    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) SaveToZDO(m_itemData, zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) LoadFromZDO(m_itemData, zdo);
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_durability, itemData.m_durability);
        zdo.Set(ZDOVars.s_stack, itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, itemData.m_crafterName ?? "");
        zdo.Set(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        zdo.Set("dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in itemData.m_customData) { zdo.Set("data_" + i, kv.Key); zdo.Set("data__" + i, kv.Value); i++; }
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, itemData.m_durability);
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        int n = zdo.GetInt("dataCount", 0);
        if (n > 0) itemData.m_customData.Clear();
        for (int i = 0; i < n; i++) itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        drop.m_onDrop?.Invoke(drop);
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool cheated = false) { if (cheated) item.m_itemData.m_customData["cheated"] = "1"; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemData itemData) { }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }
        public enum AiTarget { Enemy, FriendHurt, Friend }
        public enum HelmetHairType { Default, Hidden, Hair, Custom }
        public enum AccessoryType { Hair, Beard }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos = Vector2i.zero;
        public float m_lastAttackTime;
        public bool m_cheated;
        /// <summary>
        /// skillFactor is ignored here, while the game raises the block power with the wielder's
        /// skill factor.
        /// </summary>
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower + Math.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        public GameObject m_lastProjectile;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow
                || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Ammo
                || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket;
        }
        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack?.m_attackAnimation);
        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack?.m_attackAnimation);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored here, while the game adds armor for gear of a higher world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored here, while the game adds damage for gear of a higher world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages.Clone();
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        /// <summary>
        /// m_scaleWeightByQuality is not applied here, unlike the game, where it makes items of
        /// higher quality heavier.
        /// </summary>
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetNonStackedWeight() => m_shared.m_weight;
        public int GetValue() => m_shared.m_value * m_stack;
        public float GetBaseBlockPower() => m_shared.m_blockPower;
        public float GetDeflectionForce() => m_shared.m_deflectionForce;
        public StatusEffect GetSetStatusEffect() => m_shared.m_setStatusEffect;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        /// <summary>
        /// Returns only the description here, while the game builds a full tooltip with the item's
        /// stats for the given quality and world level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compare = false)
            => item.m_shared.m_description ?? "";

        // Writes the item after its prefab hash; Load reads it back in the same order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0);
            WriteFields(pkg, this);
        }

        internal static void WriteFields(ZPackage pkg, ItemData item)
        {
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write((byte)item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }

        internal static void ReadFields(ZPackage pkg, ItemData item)
        {
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int n = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < n; i++) { string k = pkg.ReadString(); item.m_customData[k] = pkg.ReadString(); }
            item.m_worldLevel = pkg.ReadByte();
            item.m_pickedUp = pkg.ReadBool();
        }

        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            int hash = pkg.ReadInt();
            ReadFields(pkg, item);
            return hash;
        }

        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            var item = new ItemData();
            int hash = Load(pkg, item, version);
            return (hash, item);
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2Int m_trophyPos;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockStaminaRegen;
            public float m_fullAdrenalineSE_unused;
            public StatusEffect m_perfectBlockStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public ItemData.AnimationState m_animationState;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tamedOnly;
            public bool m_alwaysRotate;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public bool m_projectileToolTip = true;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck;
            public bool m_aiWhenFlying = true;
            public float m_aiWhenFlyingAltitudeMin;
            public float m_aiWhenFlyingAltitudeMax = 999999f;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public AiTarget m_aiTargetType;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public StatusEffect m_consumeStatusEffect;
            public float m_blockAdrenaline;
            public float m_blockChargeBlockingDecayMult;
            public float m_blockChargeDecayTime;
            public EffectList m_blockChargeEffects = new EffectList();
            public bool m_buildBlockCharges;
            public EffectList m_buildEffect = new EffectList();
            public EffectList m_destroyEffect = new EffectList();
            public int m_hitVariant;
            public bool m_iceShoes;
            public bool m_iceSkates;
            public float m_maxAdrenaline;
            public int m_maxBlockCharges;
            public float m_perfectBlockAdrenaline;
            public float m_scaleWeightByQuality;
        }
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// A grid of item slots: adds (stacking first), finds, moves and removes items, and saves them in order.
public class Inventory
{
    public const int currentVersion = 106;
    public Action m_onChanged;
    public string m_name = "";
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 4;
    public int m_height = 4;
    public float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public Sprite GetBkg() => m_bkg;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetWidth(int w) => m_width = w;
    public void SetHeight(int h) => m_height = h;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsSorted() { var r = new List<ItemDrop.ItemData>(m_inventory); r.Sort((a, b) => (a.m_gridPos.y * m_width + a.m_gridPos.x).CompareTo(b.m_gridPos.y * m_width + b.m_gridPos.x)); return r; }
    public void GetAllItems(string name, List<ItemDrop.ItemData> items) { foreach (var i in m_inventory) if (i.m_shared.m_name == name) items.Add(i); }
    public int NrOfItems() => m_inventory.Count;
    public int NrOfItemsIncludingStacks() { int n = 0; foreach (var i in m_inventory) n += i.m_stack; return n; }
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public float GetTotalWeight() => m_totalWeight;
    public void UpdateTotalWeight() { m_totalWeight = 0f; foreach (var i in m_inventory) m_totalWeight += i.GetWeight(); }

    public ItemDrop.ItemData GetItemAt(int x, int y) { foreach (var i in m_inventory) if (i.m_gridPos.x == x && i.m_gridPos.y == y) return i; return null; }
    public ItemDrop.ItemData GetItem(int index) => m_inventory[index];
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var i in m_inventory) if (Matches(i, name, isPrefabName) && (quality < 0 || i.m_quality == quality)) return i;
        return null;
    }
    public static bool Matches(ItemDrop.ItemData i, string name, bool isPrefabName)
        => isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool HaveItem(string name, bool matchWorldLevel = true) { foreach (var i in m_inventory) if (i.m_shared.m_name == name) return true; return false; }
    public bool HaveItem(ItemDrop.ItemData.ItemType type, bool matchWorldLevel = true) { foreach (var i in m_inventory) if (i.m_shared.m_itemType == type) return true; return false; }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory) if ((name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }
    public List<ItemDrop.ItemData> GetEquippedItems() { var r = new List<ItemDrop.ItemData>(); foreach (var i in m_inventory) if (i.m_equipped) r.Add(i); return r; }
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var i in m_inventory)
            if ((i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName))) return i;
        return null;
    }

    public bool FindEmptySlot(bool topFirst, out Vector2i pos)
    {
        if (topFirst) { for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; } }
        else { for (int y = m_height - 1; y >= 0; y--) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; } }
        pos = new Vector2i(-1, -1);
        return false;
    }
    public Vector2i FindEmptySlot(bool topFirst) { FindEmptySlot(topFirst, out Vector2i p); return p; }
    public bool TopFirst(ItemDrop.ItemData item) => item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy;

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var i in m_inventory) if (i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize) n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * max;
        return room >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int left = item.m_stack;
            while (left > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int put = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, left);
                free.m_stack += put;
                left -= put;
            }
            if (left > 0)
            {
                item.m_stack = left;
                if (FindEmptySlot(TopFirst(item), out Vector2i pos))
                {
                    item.m_gridPos = pos;
                    m_inventory.Add(item);
                }
                else added = false;
            }
        }
        else if (FindEmptySlot(TopFirst(item), out Vector2i pos))
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else added = false;
        Changed();
        return added;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    // The form the plug-in asks for by reflection; the flag is passed false and changes nothing here.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool flag) => AddItem(item, amount, x, y);

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool added;
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_worldLevel != item.m_worldLevel || at.m_shared.m_maxStackSize == 1) return false;
            int put = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            at.m_stack += put;
            added = put == amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            added = true;
        }
        Changed();
        return added;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
        => AddItem(name, stack, quality, variant, crafterID, crafterName, Vector2i.zero, pickedUp);

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(int index)
    {
        if (index < 0 || index >= m_inventory.Count) return false;
        m_inventory.RemoveAt(index);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--; else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed();
        fromInventory.Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        bool ok = AddItem(item, amount, x, y);
        if (ok) fromInventory.RemoveItem(item, amount);
        return ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y)) fromInventory.RemoveItem(item);
            else if (AddItem(item)) fromInventory.RemoveItem(item);
        }
        Changed();
        fromInventory.Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool animate = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (item.m_shared.m_maxStackSize <= 1 || item.m_equipped || !HaveItem(item.m_shared.m_name)) continue;
            int before = item.m_stack;
            ItemDrop.ItemData copy = item.Clone();
            int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
            int put = Math.Min(space, before);
            if (put <= 0) continue;
            copy.m_stack = put;
            int left = put;
            while (left > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int p = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, left);
                free.m_stack += p; left -= p;
            }
            fromInventory.RemoveItem(item, put - left);
            moved += put - left;
        }
        Changed();
        fromInventory.Changed();
        return moved;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool skipWeight = false, bool quiet = false) { if (!skipWeight) UpdateTotalWeight(); if (!quiet) m_onChanged?.Invoke(); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(currentVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            ItemDrop.ItemData.WriteFields(pkg, item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => Load(pkg, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool clear)
    {
        // The saved version number is read and then ignored here, while the game uses it to read
        // older inventory layouts.
        pkg.ReadInt();
        int n = pkg.ReadInt();
        if (clear) m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            var read = new ItemDrop.ItemData();
            ItemDrop.ItemData.ReadFields(pkg, read);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            read.m_shared = drop.m_itemData.m_shared;
            read.m_dropPrefab = prefab;
            m_inventory.Add(read);
        }
        Changed();
    }
}

// Every item prefab, recipe and status effect of the game.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public virtual void Awake()
    {
        instance = this;
        foreach (GameObject item in GameContent.Items()) if (!m_items.Contains(item)) m_items.Add(item);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.Count != m_items.Count) UpdateRegisters();
        m_itemByHash.TryGetValue(hash, out GameObject go);
        return go;
    }
    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se; return null; }
    public Recipe GetRecipe(ItemDrop.ItemData item) { foreach (var r in m_recipes) if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r; return null; }
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var r = new List<ItemDrop>();
        foreach (GameObject go in m_items) { ItemDrop d = go.GetComponent<ItemDrop>(); if (d != null && d.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith)) r.Add(d); }
        return r;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + (quality - 1);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    /// <summary>
    /// Always 1 here, while the game raises the level by one for each connected station extension
    /// when checkExtensions is set.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>The game's check for items whose properties were changed by cheats.</summary>
public static class CheatUtils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HasCheatedProperties(ItemDrop.ItemData itemData)
    {
        // An item beyond its own maximum durability or quality was changed by cheats.
        return itemData != null && (itemData.m_durability > itemData.GetMaxDurability() || itemData.m_quality > itemData.m_shared.m_maxQuality);
    }
}
