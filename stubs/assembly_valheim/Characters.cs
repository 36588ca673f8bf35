// Plain stand-in for the game (assembly_valheim), written from this project's calls: characters, humanoids, the player and creature AI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public enum GroundTiltType { None, Pitch, Full, PitchRaycast, FullRaycast, Flying }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public bool m_canSwim = true;
    public bool m_flying;
    public bool m_tolerateWater = true;
    public bool m_tolerateFire;
    public bool m_tolerateSmoke = true;
    public bool m_tolerateTar;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_waterEffects = new EffectList();
    public EffectList m_tarEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_flyingContinuousEffect = new EffectList();
    public Transform m_eye;
    public Transform m_head;
    public float m_maxAirAltitude = -10000f;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;
    public Action<Vector3> m_onLand;
    public Character m_lastAttacker;
    public bool m_aiSkipTarget;
    public string m_dreamCinematic = "";
    public float m_swimDepth = 2f;
    public int m_bossOrder;
    public bool m_deathAnimation;
    public float m_deathAnimationStartDelay;
    public ZNetView m_nViewOverride;
    public float m_regenAllHPTime = 3600f;
    public EffectList m_slideEffects = new EffectList();
    public Collider GetCollider() => GetComponent<Collider>();
    public float GetMaxHealthBase() => m_health;
    public virtual bool IsDebugFlying() => false;
    public bool IsDodgeInvincible() => false;

    internal ZNetView m_nview;
    internal SEMan m_seman;
    internal Animator m_animator;
    internal ZSyncAnimation m_zanim;
    internal Rigidbody m_body;
    internal BaseAI m_baseAI;
    internal HitData m_lastHit;
    internal int m_level = 1;
    internal bool m_dead;
    internal float m_staggerTimer;
    internal Vector3 m_moveDir = Vector3.zero;
    internal Vector3 m_lookDir = Vector3.forward;
    internal bool m_run;
    internal bool m_walk;
    internal float m_cachedLiquidDepth;
    internal float m_localHealth;
    internal float m_localMaxHealth;
    internal bool m_tamed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this, m_nview);
        m_localMaxHealth = m_health;
        m_localHealth = m_health;
        m_lookDir = transform.forward;
        if (m_nview != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
            m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy() => s_characters.Remove(this);

    // Each frame the character turns toward its look direction at its (run) turn speed, and steps along its move direction
    // at its run, walk or plain speed, kept on the ground under it.
    public void Update()
    {
        if (!CanMove()) return;
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 0.0001f)
        {
            Quaternion facing = Quaternion.LookRotation(look);
            float angle = Quaternion.Angle(transform.rotation, facing);
            if (angle > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, facing, (m_run ? m_runTurnSpeed : m_turnSpeed) * Time.deltaTime / angle);
        }
        if (m_moveDir == Vector3.zero) return;
        // The stub moves the character by setting transform.position straight from speed and time,
        // with no Rigidbody, acceleration or collision, and snaps it to the ground under it. The
        // game moves characters through their Rigidbody.
        Vector3 p = transform.position + m_moveDir * ((m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed) * Time.deltaTime);
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit ground, 2f, ~LayerMask.GetMask("character"), QueryTriggerInteraction.Ignore)) p.y = ground.point.y;
        transform.position = p;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters) if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public ZNetView GetZNetView() => m_nview;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public virtual bool IsDead() => m_dead;
    public int GetLevel() => m_level;
    public virtual void SetLevel(int level) { m_level = level; m_nview?.GetZDO()?.Set(ZDOVars.s_level, level); m_onLevelSet?.Invoke(level); }
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    /// <summary>
    /// InAttack, IsSwimming, IsOnGround, IsCrouching, IsBlocking, InWater, IsSitting and IsAttached
    /// give fixed values in this stub; in the game they follow the character's state. Because
    /// IsBlocking is always false here, RPC_Damage never doubles armour and BlockAttack never
    /// blocks.
    /// </summary>
    public bool InAttack() => false;
    public virtual bool InCutscene() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsEncumbered() => false;
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public bool IsFlying() => m_flying;
    public bool IsRunning() => m_run;
    public bool IsWalking() => m_walk;
    public bool IsCrouching() => false;
    public bool IsBlocking() => false;
    public bool InWater() => false;
    public bool IsSitting() => false;
    public bool IsAttached() => false;
    public virtual bool IsHoldingAttack() => false;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetWalk(bool walk) => m_walk = walk;
    /// <summary>
    /// Always zero in this stub. The game reports the body's actual velocity.
    /// </summary>
    public Vector3 GetVelocity() => Vector3.zero;
    public virtual float GetRadius() => 0.5f;
    public float GetHeight() => 2f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : transform.position + Vector3.up * 1.8f;
    public float GetLiquidLevel() => -10000f;
    public Animator GetAnimator() => m_animator;
    public Rigidbody GetBody() => m_body;

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual string GetHoverText() => "";
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_localHealth;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetMaxHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, m_health) : m_localMaxHealth;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealthPercentage() { float max = GetMaxHealth(); return max > 0f ? GetHealth() / max : 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetMaxHealth(float health)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(ZDOVars.s_maxHealth, health); else m_localMaxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (health < 0f) health = 0f;
        if (zdo != null) zdo.Set(ZDOVars.s_health, health); else m_localHealth = health;
        if (GetHealth() <= 0f && !IsDead()) CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupMaxHealth()
    {
        float max = m_health * (1f + (m_level - 1) * 1f);
        SetMaxHealth(max);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHealth(float hp)
    {
        if (hp <= 0f) return;
        SetHealth(GetHealth() - hp);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f) return;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.InvokeRPC("RPC_Heal", hp, showText);
        else SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText) => SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    // Resistances and armour, then fire and poison over time, then the damage itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RPC_Damage(long sender, HitData hit)
    {
        Character attacker = hit.GetAttacker();
        if (IsDead() || (attacker != null && attacker.IsPlayer() && IsPlayer() && !hit.m_ignorePVP)) return;
        if (attacker != null) m_lastAttacker = attacker;
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier mod);
        float armor = GetBodyArmor();
        if (IsBlocking()) hit.ApplyArmor(armor * 2f);
        else hit.ApplyArmor(armor);
        float poison = hit.m_damage.m_poison;
        if (poison > 0f) m_seman.AddStatusEffect("Poison".GetStableHashCode(), true);
        if (hit.m_damage.m_fire > 0f) AddFireDamage(hit.m_damage.m_fire, hit.m_variant);
        m_seman.OnDamaged(hit, attacker);
        ApplyDamage(hit, true, true, mod);
    }

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) { HitData.DamageModifiers m = m_damageModifiers.Clone(); m_seman?.ModifyDamageMods(ref m); return m; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float totalDamage = hit.GetTotalDamage();
        if (IsPlayer()) totalDamage *= Game.m_localDamgeTakenRate;
        m_lastHit = hit;
        SetHealth(GetHealth() - totalDamage);
        m_onDamaged?.Invoke(totalDamage, hit.GetAttacker());
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetBodyArmor() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFireDamage(float damage, short variant = 0)
    {
        SE_Burning burning = m_seman?.GetStatusEffect("Burning".GetStableHashCode()) as SE_Burning;
        burning?.AddFireDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        // A boss's defeat key becomes a world key and, for the local player, a key of the character.
        if (m_defeatSetGlobalKey.Length > 0) { ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey); Player.m_addUniqueKeyQueue.Add(m_defeatSetGlobalKey); }
        m_onDeath?.Invoke();
        m_nview?.GetZDO()?.Set(ZDOVars.s_dead, true);
        if (m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance?.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() => m_staggerTimer > 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanMove() => !IsStaggering() && !IsDead();
    public void Stagger(Vector3 forceDirection) { if (m_nview != null && m_nview.GetZDO() != null) m_nview.InvokeRPC("RPC_Stagger", forceDirection); else RPC_Stagger(0L, forceDirection); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection) { m_staggerTimer = 0.5f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool Jump(bool force = false) => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceJump(Vector3 force, bool effects = true) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvalidateCachedLiquidDepth() { m_cachedLiquidDepth = 0f; }
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport, int _ = 0) { transform.position = pos; transform.rotation = rot; }
    public virtual void OnRagdollCreated(Ragdoll ragdoll) { }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance?.ShowMessage(type, msg, amount, icon);
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = Array.Empty<GameObject>(); }
    [Serializable]
    public class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }

    public float m_equipStaminaDrain = 10f;
    public float m_blockStaminaDrain = 25f;
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public RandomItem[] m_randomItems = Array.Empty<RandomItem>();
    public bool m_aiCannotTargetOthers;
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    public EffectList m_perfectBlockEffect = new EffectList();

    internal Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    internal ItemDrop.ItemData m_rightItem;
    internal ItemDrop.ItemData m_leftItem;
    internal ItemDrop.ItemData m_chestItem;
    internal ItemDrop.ItemData m_legItem;
    internal ItemDrop.ItemData m_ammoItem;
    internal ItemDrop.ItemData m_helmetItem;
    internal ItemDrop.ItemData m_shoulderItem;
    internal ItemDrop.ItemData m_utilityItem;
    internal ItemDrop.ItemData m_trinketItem;
    internal ItemDrop.ItemData m_hiddenLeftItem;
    internal ItemDrop.ItemData m_hiddenRightItem;
    internal Attack m_currentAttack;
    internal bool m_currentAttackIsSecondary;
    internal Attack m_previousAttack;
    internal float m_lastCombatTimer;
    internal VisEquipment m_visEquipment;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4); // each body its own, not its prefab's
    }

    // A creature's owner puts its default items and one of its random weapons in its fresh inventory and equips them (the quest's player images start with their one sword).
    public virtual void Start()
    {
        if (IsPlayer() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var items = new List<GameObject>(m_defaultItems);
        // Only the default items and one random weapon are given here. m_randomArmor,
        // m_randomShield, m_randomSets and m_randomItems are never read, though the game draws
        // creature gear from them too.
        if (m_randomWeapon.Length > 0) items.Add(m_randomWeapon[(int)(UnityEngine.Random.value * m_randomWeapon.Length * 0.9999f)]);
        foreach (GameObject prefab in items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item)) EquipItem(item, false);
        }
    }

    // Each frame the current attack runs on to its hit.
    public new void Update()
    {
        base.Update();
        if (m_currentAttack != null && !IsDead()) m_currentAttack.Update(Time.deltaTime);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    public Attack GetCurrentAttack() => m_currentAttack;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.GetEquippedItems();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        m_previousAttack = m_currentAttack;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return attack.Start(this, m_body, m_zanim, null, m_visEquipment, weapon, m_previousAttack, 0f, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_rightItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetEquippedItems())) UnequipItem(item, false);
    }

    public void SetupEquipment() { if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        // Only the right and left hand items are passed to VisEquipment here. The game also shows
        // the chest, legs, helmet, shoulder and utility items on the body.
        visEq.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem?.m_variant ?? 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipment(float dt) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) { if (item.m_equipped) UnequipItem(item); else EquipItem(item); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null) return false;
        if (item.m_equipped) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return drop != null || item.m_dropPrefab == null;
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        return drop != null && drop.Pickup(this);
    }

    // A held shield takes the blow: it wears, and the hit is blocked while it has durability.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null;
        if (blocker == null || !hit.m_blockable || !IsBlocking()) return false;
        if (blocker.m_shared.m_useDurability) blocker.m_durability = Mathf.Max(0f, blocker.m_durability - blocker.m_shared.m_useDurabilityDrain);
        return blocker.m_durability > 0f || !blocker.m_shared.m_useDurability;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) { if (item != null && item.m_shared.m_useDurability) item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt); }

    public override float GetBodyArmor()
    {
        float a = 0f;
        if (m_chestItem != null) a += m_chestItem.GetArmor();
        if (m_legItem != null) a += m_legItem.GetArmor();
        if (m_helmetItem != null) a += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) a += m_shoulderItem.GetArmor();
        return a;
    }
}

// The biome the player stands in, as the environment reads it.
public struct BiomeSector
{
    public static readonly BiomeSector Empty = new BiomeSector();
    public Heightmap.Biome Biome;
    public BiomeSector(Heightmap.Biome biome) { Biome = biome; }
    public string GetName() => Biome == Heightmap.Biome.None ? "" : "$biome_" + Biome.ToString().ToLowerInvariant();
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_baseStamina = 50f;
    public float m_baseHP = 25f;
    public bool m_noPlacementCost;
    public bool m_godMode;
    public bool m_ghostMode;
    public GameObject m_placeMarker;
    public GameObject m_tombstone;

    public long m_playerID;
    public string m_playerName = "";
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public bool m_autoRun;
    public Heightmap.Biome m_currentBiome;
    public BiomeSector m_currentBiomeData;
    public float m_biomeTimer;
    public float m_stamina = 50f;
    public float m_eitr;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public static List<string> m_addUniqueKeyQueue = new List<string>();
    public bool m_isLoading;
    public bool m_teleporting;
    public bool m_inCutscene;
    public bool m_inIntro;
    public bool m_crouchToggled;
    public Skills m_skills;
    public string m_guardianPower = "";
    public StatusEffect m_guardianSE;
    public bool m_firstSpawn = true;
    public string m_beard = "";
    public string m_hair = "";
    public Vector3 m_hairColor = Vector3.one;
    public int m_modelIndex;
    public Piece m_selectedPiece;
    public bool m_inBed;
    public string GetBeard() => m_beard;
    public string GetHair() => m_hair;
    public Vector3 GetHairColor() => m_hairColor;
    public int GetPlayerModel() => m_modelIndex;
    public Piece GetSelectedPiece() => m_selectedPiece;
    public bool InBed() => m_inBed;
    public bool IsRiding() => false;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;
    public void ResetCloth() { }
    public bool StartEmote(string emote, bool oneshot = true) => true;
    public void StopDoodadControl() { }
    public void StopMovementXZ() { m_moveDir = Vector3.zero; }
    public BiomeSector GetCurrentBiomeData() => m_currentBiomeData;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    // The local player takes the defeat keys its world queued as keys of its own; on the attack button, with no build tool in hand,
    // it starts its weapon's attack, and its body turns and its attack runs on as a humanoid's.
    public new void Update()
    {
        if (m_localPlayer != this) return;
        foreach (string key in m_addUniqueKeyQueue) AddUniqueKey(key);
        m_addUniqueKeyQueue.Clear();
        if (ZInput.GetButtonDown("Attack") && GetRightItem()?.m_shared.m_buildPieces == null) StartAttack(null, false);
        base.Update();
    }

    public override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) { foreach (Player p in s_players) if (p.GetPlayerID() == playerID) return p; return null; }
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null; float bestD = maxRange;
        foreach (Player p in s_players) { float d = Vector3.Distance(p.transform.position, point); if (d < bestD) { bestD = d; best = p; } }
        return best;
    }
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) { foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p); }
    public static bool IsPlayerInRange(Vector3 point, float range) { foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) return true; return false; }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; m_nview?.GetZDO()?.Set(ZDOVars.s_playerID, playerID); m_nview?.GetZDO()?.Set(ZDOVars.s_playerName, name); }
    public string GetPlayerName() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    public void SetLocalPlayer() { m_localPlayer = this; InGameGui.Ensure(); }
    public override bool IsTeleporting() => m_teleporting;
    public override bool InCutscene() => m_inCutscene;
    public bool InIntro() => m_inIntro;
    public bool InInterior() => transform.position.y > 3000f;
    public bool InDebugFlyMode() => false;
    public bool InPlaceMode() => false;
    public bool InEmote() => false;
    public bool IsSleeping() => false;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public bool IsSafeInHome() => false;
    public Skills GetSkills() => m_skills;
    public float GetStamina() => m_stamina;
    /// <summary>
    /// The maximum is only the base stamina here. The game adds stamina from the food the player
    /// has eaten.
    /// </summary>
    public float GetMaxStamina() => m_baseStamina;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public void AddStamina(float v) => m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + v);
    public float GetEitr() => m_eitr;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public GameObject GetPlacementGhost() => m_placementGhost;
    public string GetGuardianPowerName() => m_guardianPower;
    public void SetGuardianPower(string name) => m_guardianPower = name;
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) { if (recipe?.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name); }
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public bool RemoveUniqueKey(string name) => m_uniques.Remove(name);
    public HashSet<string> GetUniqueKeys() => m_uniques;
    public List<string> GetTrophies() => new List<string>(m_trophies);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    /// <summary>
    /// Always true in this stub, so building never checks known recipes, stations or resources as
    /// the game does.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) => true;

    [MethodImpl(MethodImplOptions.NoInlining)] public void AddKnownItem(ItemDrop.ItemData item) { m_knownMaterial.Add(item.m_shared.m_name); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetCharacterKnownItems() { m_knownMaterial.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        UnequipAllItems();
        GameObject go = UnityEngine.Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        TombStone stone = go.GetComponent<TombStone>();
        Container c = go.GetComponent<Container>();
        if (c != null) c.GetInventory().MoveAll(m_inventory);
        stone?.Setup(GetPlayerName(), GetPlayerID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        m_nview?.GetZDO()?.Set(ZDOVars.s_dead, true);
        CreateTombStone();
        m_onDeath?.Invoke();
        if (Game.instance != null) Game.instance.GetPlayerProfile()?.m_playerStats?.IncrementDeaths();
        if (Game.instance == null || m_localPlayer != this) return;
        // The local character's death point and death pin mark where it fell, and the game respawns it after a delay.
        Game.instance.GetPlayerProfile()?.SetDeathPoint(transform.position);
        Minimap.instance?.AddPin(transform.position, Minimap.PinType.Death, "", true, false);
        Game.instance.RequestRespawn(10f, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // This stub saves only health, stamina, the first spawn flag, the guardian power, the
        // inventory, known materials, unique keys and custom data. The game's save also holds
        // known recipes, skills and food, among other things.
        pkg.Write(29);
        pkg.Write(GetMaxHealth());
        pkg.Write(IsDead() ? GetMaxHealth() : GetHealth()); // a dead character is saved as it respawns, at full health
        pkg.Write(m_stamina);
        pkg.Write(m_firstSpawn);
        pkg.Write(m_guardianPower ?? "");
        m_inventory.Save(pkg);
        pkg.Write(m_knownMaterial.Count); foreach (string s in m_knownMaterial) pkg.Write(s);
        pkg.Write(m_uniques.Count); foreach (string s in m_uniques) pkg.Write(s);
        pkg.Write(m_customData.Count); foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        float maxHealth = pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_stamina = pkg.ReadSingle();
        m_firstSpawn = pkg.ReadBool();
        m_guardianPower = pkg.ReadString();
        m_inventory.Load(pkg);
        m_knownMaterial.Clear(); int n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_knownMaterial.Add(pkg.ReadString());
        m_uniques.Clear(); n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_uniques.Add(pkg.ReadString());
        m_customData.Clear(); n = pkg.ReadInt(); for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        SetMaxHealth(maxHealth);
        SetHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_run = run;
        if (autoRun) m_autoRun = !m_autoRun;
        if (crouch) SetCrouch(!m_crouchToggled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleporting = false;
        transform.position = pos;
        transform.rotation = rot;
        m_lookDir = rot * Vector3.forward;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null) { }
    public void AttachStop() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable i = go.GetComponentInParent<Interactable>();
        return i != null && i.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) return false;
        return PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, m_noPlacementCost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool free = false)
    {
        if (piece == null) return false;
        // The piece is spawned with no requirement check and no resources taken. The free and
        // doAttack arguments are ignored here, while the game consumes the piece's resources
        // unless placement is free.
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        placed?.SetCreator(GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdatePlacementGhost(bool flashGuardStone) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetPlacementGhostValid(bool valid) { m_placementStatus = valid ? PlacementStatus.Valid : PlacementStatus.Invalid; }
    // The build tool wears when a piece is placed and when one is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        ItemDrop.ItemData tool = GetRightItem();
        if (!takeInput || tool == null || tool.m_shared.m_buildPieces == null) return;
        if (ZInput.GetButtonDown("Attack") && m_selectedPiece != null && TryPlacePiece(m_selectedPiece) && tool.m_shared.m_useDurability)
            tool.m_durability -= tool.m_shared.m_useDurabilityDrain;
        else if (ZInput.GetButtonDown("Remove") && tool.m_shared.m_useDurability)
            tool.m_durability -= tool.m_shared.m_useDurabilityDrain;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateBiome(float dt) { m_biomeTimer += dt; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool ActivateGuardianPower() => m_guardianSE != null;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool StartGuardianPower() => m_guardianSE != null;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AutoPickup(float dt) { }
    /// <summary>
    /// Empty in this stub; the game makes the player dodge in the given direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Dodge(Vector3 dodgeDir) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateActionQueue(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ClearActionQueue() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetCrouch(bool crouch) { m_crouchToggled = crouch; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StopEmote() { }
    // One random worn armour piece loses durability by the damage taken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageArmorDurability(HitData hit)
    {
        var worn = new List<ItemDrop.ItemData>();
        if (m_chestItem != null) worn.Add(m_chestItem);
        if (m_legItem != null) worn.Add(m_legItem);
        if (m_helmetItem != null) worn.Add(m_helmetItem);
        if (m_shoulderItem != null) worn.Add(m_shoulderItem);
        if (worn.Count == 0) return;
        ItemDrop.ItemData item = worn[(int)(UnityEngine.Random.value * worn.Count * 0.9999f)];
        item.m_durability = Mathf.Max(0f, item.m_durability - hit.GetTotalDamage());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        WearNTear wear = repairPiece != null ? repairPiece.GetComponent<WearNTear>() : null;
        if (wear == null || !wear.Repair()) return false;
        if (toolItem.m_shared.m_useDurability) toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain;
        return true;
    }

    public void SetIntro(bool intro) => m_inIntro = intro;
    public void SetCutscene(bool cutscene) => m_inCutscene = cutscene;
}
