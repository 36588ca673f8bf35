// Plain stand-in for the game (assembly_valheim), written from this project's calls: creature AI, drops, animation, equipment visuals and navigation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }

    public static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_passiveAggresive;
    public bool m_aggravatable;
    public bool m_aggravated;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public bool m_serpentMovement;
    public float m_randomMoveRange = 4f;
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public Action<AggravatedReason> m_onBecameAggravated;
    internal Character m_character;
    internal ZNetView m_nview;
    internal bool m_alerted;
    internal Vector3 m_spawnPoint;
    internal float m_regenTimer;
    internal float m_timeSinceHurt;
    public float m_randomMoveInterval = 5f;
    public float m_jumpInterval;
    public bool m_randomFly;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public EffectList m_sleepEffects = new EffectList();
    public EffectList m_wakeupEffects = new EffectList();
    internal bool m_eventCreature;
    public void Alert() { SetAlerted(true); }
    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
    public bool IsEventCreature() => m_eventCreature;
    public void MoveTowards(Vector3 dir, bool run) { m_character?.SetMoveDir(dir); m_character?.SetRun(run); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    public virtual void OnDestroy() => s_instances.Remove(this);
    // The owner's AI thinks each frame, as the game's AI update does.
    public void Update() { if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime); }
    public static List<BaseAI> GetAllInstances() => s_instances;
    public static List<BaseAI> BaseAIInstances => s_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) { UpdateRegeneration(dt); return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer <= 2f || m_character == null) return;
        m_regenTimer = 0f;
        float health = m_character.GetHealth(), max = m_character.GetMaxHealth();
        if (health < max) m_character.Heal(max * 0.01f, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool aPlayer = a.IsPlayer() || a.IsTamed() || fa == Character.Faction.PlayerSpawned;
        bool bPlayer = b.IsPlayer() || b.IsTamed() || fb == Character.Faction.PlayerSpawned;
        if (aPlayer && bPlayer) return false;
        if (aPlayer != bPlayer) return fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg ? true : !(fa == Character.Faction.AnimalsVeg && fb == Character.Faction.AnimalsVeg);
        if (fa == fb) return false;
        return fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target) => CanSenseTarget(target, m_passiveAggresive);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target, bool passiveAggresive)
    {
        if (target == null) return false;
        float distance = Vector3.Distance(target.transform.position, transform.position);
        if (distance < m_hearRange && !passiveAggresive) return true;
        return distance < m_viewRange;
    }
    public bool CanHearTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) < m_hearRange;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) < m_viewRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null) return true;
        Vector3 d = point - transform.position; d.y = 0f;
        if (d.magnitude <= Mathf.Max(dist, 0.1f)) { m_character.SetMoveDir(Vector3.zero); return true; }
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveToWater(float dt, float maxRange) => false;

    public void StopMoving() { m_character?.SetMoveDir(Vector3.zero); }
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravated() => m_aggravated;
    public void SetAggravated(bool aggro, AggravatedReason reason) { if (m_aggravated == aggro) return; m_aggravated = aggro; if (aggro) m_onBecameAggravated?.Invoke(reason); }
    public virtual Character GetTargetCreature() => null;
    public Vector3 GetPatrolPoint() => m_spawnPoint;
    public void SetPatrolPoint() => m_spawnPoint = transform.position;
    public void SetPatrolPoint(Vector3 point) => m_spawnPoint = point;
    public void ResetPatrolPoint() => m_spawnPoint = transform.position;
    public bool HaveTarget() => GetTargetCreature() != null;
    public virtual bool IsSleeping() => false;
    public void SetHuntPlayer(bool hunt) { }
    public bool HuntPlayer() => false;
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public bool IsValid() => this != null;
    public Vector3 GetCenter() => transform.position;
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeUnreachableSinceAttacking = 30f;
    public float m_fleeUnreachableSinceHurt = 20f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public int m_privateAreaTriggerTreshold = 4;
    public float m_interceptTimeMax;
    public float m_interceptTimeMin;
    public float m_maxChaseDistance;
    public float m_minAttackInterval;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public bool m_sleeping;
    public bool m_avoidLand;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;
    internal Character m_targetCreature;
    internal StaticTarget m_targetStatic;
    internal float m_updateTargetTimer;
    internal float m_timeSinceAttacking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid != null) UpdateTarget(humanoid, dt, out _, out _);
        if (m_targetCreature == null) return true;
        Vector3 target = m_targetCreature.transform.position;
        bool reachable = Pathfinding.instance == null || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);
        // Hurt and unable to reach its target, the creature flees instead of standing still.
        if (!reachable && m_fleeIfHurtWhenTargetCantBeReached && m_character.GetHealthPercentage() < 1f)
        {
            Vector3 away = transform.position - target;
            MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
            return true;
        }
        MoveTo(dt, target, 1.5f, true);
        // Facing its target, within its weapon's reach it starts its weapon's attack, at most once per attack interval.
        m_character.SetLookDir(target - transform.position);
        m_timeSinceAttacking += dt;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon != null && Vector3.Distance(target, transform.position) <= weapon.m_shared.m_aiAttackRange
            && m_timeSinceAttacking >= (m_minAttackInterval > 0f ? m_minAttackInterval : 2f) && humanoid.StartAttack(m_targetCreature, false))
            m_timeSinceAttacking = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false; canSeeTarget = false;
        m_updateTargetTimer -= dt;
        if (m_targetCreature != null)
        {
            // A target is given up when dead or no longer an enemy, beyond the chase distance (when one is set),
            // 30 m away and out of sight, or 60 m away at all.
            float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            if (m_targetCreature.IsDead() || !IsEnemy(humanoid, m_targetCreature) || (m_maxChaseDistance > 0f && distance > m_maxChaseDistance)
                || (!CanSeeTarget(m_targetCreature) && distance > 30f) || distance > 60f)
                m_targetCreature = null;
        }
        if (m_updateTargetTimer > 0f && m_targetCreature != null) return;
        m_updateTargetTimer = 2f;
        Character best = null; float bestDistance = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == humanoid || c.IsDead() || c.m_aiSkipTarget || !IsEnemy(humanoid, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDistance) { bestDistance = d; best = c; }
        }
        if (best != null) { m_targetCreature = best; canSeeTarget = true; canHearTarget = true; }
    }

    public override Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    public void SetTarget(Character attacker) { m_targetCreature = attacker; m_targetStatic = null; }
    public void SetDespawnInDay(bool despawn) { }
    public override bool IsSleeping() => m_sleeping;
    public void Wakeup() => m_sleeping = false;
    /// <summary>
    /// Does nothing, and GetFollowTarget always gives null, while the game's MonsterAI stores the
    /// follow target and returns it.
    /// </summary>
    public void SetFollowTarget(GameObject go) { }
    public GameObject GetFollowTarget() => null;
}

public class AnimalAI : BaseAI { }

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public Character m_character;
    public bool m_cheated;

    public virtual void Awake() { m_character = GetComponent<Character>(); if (m_character != null) m_character.m_onDeath += OnDeath; }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Math.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = d.m_amountMin + (int)(UnityEngine.Random.value * (d.m_amountMax - d.m_amountMin + 1) * 0.9999f);
            if (d.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    /// <summary>
    /// dropArea is ignored and every item appears exactly at centerPos, where the game scatters
    /// drops around the centre within that area.
    /// </summary>
    public static List<GameObject> DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        var result = new List<GameObject>();
        foreach (var kv in drops)
            for (int i = 0; i < kv.Value; i++) result.Add(UnityEngine.Object.Instantiate(kv.Key, centerPos, Quaternion.identity));
        return result;
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    [Serializable]
    public class Foot
    {
        public Transform m_transform;
        public float m_footDownMax = 0.4f;
        public float m_footOffset = 0.1f;
        public float m_footStepHeight = 1f;
        public float m_stabalizeDistance;
        public Foot(Transform t) { m_transform = t; }
    }

    public Character m_character;
    public Animator m_animator;

    public virtual void Awake() { m_character = GetComponentInParent<Character>(); m_animator = GetComponent<Animator>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CustomFixedUpdate(float fixedDeltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnAnimatorMove() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Jump() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Die() { }
}

public class ZSyncAnimation : MonoBehaviour
{
    public Dictionary<string, object> m_values = new Dictionary<string, object>();
    /// <summary>
    /// Triggers are dropped here, while the game's version sets them on the animator.
    /// </summary>
    public void SetTrigger(string name) { }
    public void SetBool(string name, bool value) => m_values[name] = value;
    public void SetBool(int hash, bool value) => m_values[hash.ToString()] = value;
    public void SetFloat(string name, float value) => m_values[name] = value;
    public void SetFloat(int hash, float value) => m_values[hash.ToString()] = value;
    public void SetInt(string name, int value) => m_values[name] = value;
    public void SetInt(int hash, int value) => m_values[hash.ToString()] = value;
    public void SetSpeed(float speed) { }
    public bool GetBool(string name) => m_values.TryGetValue(name, out object v) && (bool)v;
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
    public void SyncNow() => LateUpdate();

    // The owner writes where its object stands into the object's ZDO each frame, where the others read it.
    public void LateUpdate()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || !zdo.IsOwner()) return;
        if (m_syncPosition && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
        if (m_syncRotation && zdo.GetRotation() != transform.rotation) zdo.SetRotation(transform.rotation);
    }
}

public class VisEquipment : MonoBehaviour
{
    public enum HairType { Hair, Beard }

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public GameObject[] m_models = Array.Empty<GameObject>();
    public bool m_isPlayer;
    public bool m_useAllTrails;
    public bool m_isArmorStand;
    public ZNetView m_nViewOverride;
    public Player m_playerComponent;
    public bool m_randomModelIndex;
    public void SetLeftBackItem(string name, int variant, int quality = 1) => Slot("leftBack", Hash(name), variant, quality);
    public void SetLeftBackItem(int hash, int variant, int quality = 1) => Slot("leftBack", hash, variant, quality);
    public void SetRightBackItem(string name, int quality = 1) => Slot("rightBack", Hash(name), 0, quality);
    public void SetRightBackItem(int hash, int quality = 1) => Slot("rightBack", hash, 0, quality);
    public void SetTrinketItem(string name) => Slot("trinket", Hash(name));
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;

    // What each slot shows, by item prefab name hash (0 = nothing), with its variant and quality.
    private readonly Dictionary<string, (int Hash, int Variant, int Quality)> m_slots = new Dictionary<string, (int, int, int)>();
    private void Slot(string slot, int hash, int variant = 0, int quality = 1) => m_slots[slot] = (hash, variant, quality);
    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    public int GetSlotHash(string slot) => m_slots.TryGetValue(slot, out var v) ? v.Hash : 0;
    public void SetLeftItem(string name, int variant) => Slot("left", Hash(name), variant);
    public void SetLeftItem(int hash, int variant, int quality = 1) => Slot("left", hash, variant, quality);
    public void SetRightItem(string name) => Slot("right", Hash(name));
    public void SetRightItem(int hash, int quality = 1) => Slot("right", hash, 0, quality);
    public void SetChestItem(string name) => Slot("chest", Hash(name));
    public void SetChestItem(int hash) => Slot("chest", hash);
    public void SetLegItem(string name) => Slot("legs", Hash(name));
    public void SetLegItem(int hash) => Slot("legs", hash);
    public void SetHelmetItem(string name) => Slot("helmet", Hash(name));
    public void SetHelmetItem(int hash) => Slot("helmet", hash);
    public void SetShoulderItem(string name, int variant) => Slot("shoulder", Hash(name), variant);
    public void SetShoulderItem(int hash, int variant, int quality = 1) => Slot("shoulder", hash, variant, quality);
    public void SetUtilityItem(string name) => Slot("utility", Hash(name));
    public void SetUtilityItem(int hash) => Slot("utility", hash);
    public void SetBeardItem(string name) => Slot("beard", Hash(name));
    public void SetBeardItem(int hash) => Slot("beard", hash);
    public void SetHairItem(string name) => Slot("hair", Hash(name));
    public void SetHairItem(int hash) => Slot("hair", hash);
    public void SetModel(int index) => m_modelIndex = index;
    public int GetModelIndex() => m_modelIndex;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public GameObject GetRightItemInstance() => m_rightItemInstance;
    public GameObject GetLeftItemInstance() => m_leftItemInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int quality = 1)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab);
        go.transform.SetParent(joint, false);
        return go;
    }

    public static class PlayerModel { public const int Male = 0; public const int Female = 1; }
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public bool IsTamed() { Character c = GetComponent<Character>(); return c != null && c.IsTamed(); }
    public void Tame() { GetComponent<Character>()?.SetTamed(true); }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new EffectList();
    public Action<Vector3, int> m_onDestroyed;
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop) { }
}

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public Collider m_collider;
}

public class EnemyHud : MonoBehaviour
{
    internal class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_healthRoot;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public TMPro.TextMeshProUGUI m_healthText;
        public TMPro.TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
        public bool m_isMount;
    }

    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public GameObject m_baseHudPlayer;
    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;
    public float m_hoverShowDuration = 60f;
    internal Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public virtual void Awake() => instance = this;
    /// <summary>
    /// Does nothing here, so no enemy health bars are shown or updated.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateHuds(Player player, Sadle sadle, float dt) { }
    public void ShowHud(Character c, bool isMount) { if (!m_huds.ContainsKey(c)) m_huds[c] = new HudData { m_character = c, m_isMount = isMount }; }
    public bool ShowingBossHud() => false;
    public Character GetActiveBoss() => null;
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public void SetValue(float v) => m_value = v;
    public float GetSmoothValue() => m_value;
    public void SetColor(Color c) { }
}

public class Sadle : MonoBehaviour { }

// Navigation meshes by tile; on this one machine every point is walkable and every path exists.
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }
    public enum AreaType { Default, NotWalkable, Jump, Water }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public float m_radius = 0.4f;
        public float m_height = 2f;
        public bool m_canSwim = true;
        public AgentSettings(AgentType type) { m_agentType = type; }
    }

    public class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_pokeTime = -1000f;
        public float m_buildTime = -1000f;
    }

    public static Pathfinding instance;
    public float m_tileSize = 64f;
    public float m_defaultCost = 1f;
    public float m_waterCost = 4f;
    public float m_linkCost = 10f;
    public float m_linkWidth = 1f;
    public float m_updateInterval = 5f;
    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    public Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();

    public virtual void Awake() => instance = this;

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path?.Clear();
        path?.Add(from);
        path?.Add(to);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => GetPath(from, to, null, agentType, true, false, true);

    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        return true;
    }

    public bool IsValidPoint(Vector3 point, AgentType agentType) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings s)) m_agentSettings[agentType] = s = new AgentSettings(agentType);
        return s;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3Int GetTile(Vector3 point, AgentType agentType)
    {
        int x = Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize);
        int z = Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize);
        return new Vector3Int(x, z, (int)agentType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetTilePos(Vector3Int id) => new Vector3(id.x * m_tileSize, 2500f, id.y * m_tileSize);

    public NavMeshTile GetNavTile(Vector3Int id)
    {
        if (!m_tiles.TryGetValue(id, out NavMeshTile tile))
        {
            tile = new NavMeshTile { m_tile = id, m_center = GetTilePos(id) };
            m_tiles[id] = tile;
        }
        return tile;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PokeArea(Vector3 point, AgentType agentType)
    {
        Vector3Int id = GetTile(point, agentType);
        GetNavTile(id).m_pokeTime = Time.time;
    }

    // The tile's build volume reaches from 6000 below to 6000 above its centre.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildTile(NavMeshTile tile, bool async, AgentType agentType)
    {
        float top = 6000f;
        top = Math.Max(top, tile.m_center.y);
        float bottom = 6000f;
        bottom = Math.Min(bottom, tile.m_center.y);
        tile.m_buildTime = Time.time + (top - bottom) * 0f;
    }

    // Casts from 6000 above the point down to the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindGround(Vector3 p, bool testWater, out Vector3 pos, AgentType agentType)
    {
        float top = 6000f;
        pos = new Vector3(p.x, Math.Min(p.y, top), p.z);
        return true;
    }
}

// Turns a character's head and eyes towards a target; nothing turns on this machine.
public class LookAt : MonoBehaviour
{
    public Transform m_head;
    public float m_lookAtWeight = 0.5f;
    private Vector3 m_target;
    private bool m_haveTarget;
    public void SetLoockAtTarget(Vector3 target) { m_target = target; m_haveTarget = true; }
    public void ResetTarget() => m_haveTarget = false;
    public bool HaveTarget() => m_haveTarget;
}
