// Plain stand-in for the game (assembly_valheim), written from this project's calls: hits, damage types, attacks, projectiles and status effects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Models a hit as a HitData that carries damage per type, hit flags and the attacker's ZDOID;
/// resistances, armor and status effects scale or zero that damage before a destructible target
/// takes it. An Attack counts time in Update and fires its trigger once, when that time first
/// crosses the hit point. It then builds hits from its weapon, deals them to the characters it
/// finds by distance and angle, and wears the weapon. Projectiles copy damage from the hit data
/// given to Setup and turn a collision into one hit, or into hits on every valid character within
/// the area radius. SEMan holds a character's cloned status effects, ages them on each update,
/// drops the finished ones and lets each effect in turn adjust regen, speed, damage modifiers and
/// outgoing attacks.
/// </summary>
public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512,
        Damage = 1023, Physical = 31, Elemental = 224
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self,
        Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandOcean
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => (DamageModifiers)MemberwiseClone();

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair p in modifiers)
            {
                switch (p.m_type)
                {
                    case DamageType.Blunt: ApplyIfBetter(ref m_blunt, p.m_modifier); break;
                    case DamageType.Slash: ApplyIfBetter(ref m_slash, p.m_modifier); break;
                    case DamageType.Pierce: ApplyIfBetter(ref m_pierce, p.m_modifier); break;
                    case DamageType.Chop: ApplyIfBetter(ref m_chop, p.m_modifier); break;
                    case DamageType.Pickaxe: ApplyIfBetter(ref m_pickaxe, p.m_modifier); break;
                    case DamageType.Fire: ApplyIfBetter(ref m_fire, p.m_modifier); break;
                    case DamageType.Frost: ApplyIfBetter(ref m_frost, p.m_modifier); break;
                    case DamageType.Lightning: ApplyIfBetter(ref m_lightning, p.m_modifier); break;
                    case DamageType.Poison: ApplyIfBetter(ref m_poison, p.m_modifier); break;
                    case DamageType.Spirit: ApplyIfBetter(ref m_spirit, p.m_modifier); break;
                }
            }
        }

        public static void ApplyIfBetter(ref DamageModifier original, DamageModifier mod)
        {
            if (ShouldOverride(original, mod)) original = mod;
        }

        public static bool ShouldOverride(DamageModifier a, DamageModifier b)
            => a != DamageModifier.Ignore && (b == DamageModifier.Immune || ((a != DamageModifier.VeryResistant || b != DamageModifier.Resistant) && (a != DamageModifier.VeryWeak || b != DamageModifier.Weak) && ((a != DamageModifier.Resistant && a != DamageModifier.VeryResistant && a != DamageModifier.Immune) || (b != DamageModifier.Weak && b != DamageModifier.VeryWeak))));

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float m_nonPlayer;

        public bool HaveDamage() => m_damage > 0f || m_blunt > 0f || m_slash > 0f || m_pierce > 0f || m_chop > 0f || m_pickaxe > 0f || m_fire > 0f || m_frost > 0f || m_lightning > 0f || m_poison > 0f || m_spirit > 0f;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public DamageTypes Clone() => (DamageTypes)MemberwiseClone();
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public void Modify(DamageTypes multipliers)
        {
            m_damage *= 1f + multipliers.m_damage; m_blunt *= 1f + multipliers.m_blunt; m_slash *= 1f + multipliers.m_slash; m_pierce *= 1f + multipliers.m_pierce;
            m_chop *= 1f + multipliers.m_chop; m_pickaxe *= 1f + multipliers.m_pickaxe; m_fire *= 1f + multipliers.m_fire; m_frost *= 1f + multipliers.m_frost;
            m_lightning *= 1f + multipliers.m_lightning; m_poison *= 1f + multipliers.m_poison; m_spirit *= 1f + multipliers.m_spirit;
        }
        public void IncreaseEqually(float totalDamageIncrease, bool seperateUtilityDamage = false)
        {
            float total = GetTotalDamage();
            if (total <= 0f) return;
            Modify(1f + totalDamageIncrease / total);
        }
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float factor = HitData.ApplyArmor(total, ac) / total;
            m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_fire *= factor; m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor;
        }
        /// <summary>
        /// In this stub the significant modifier always comes back as Normal, whatever resistances
        /// applied. In the game it reflects the modifiers that actually changed the damage, which
        /// decides how the hit is shown.
        /// </summary>
        public DamageModifier ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
        {
            significantModifier = DamageModifier.Normal;
            m_blunt = Apply(m_blunt, modifiers.m_blunt); m_slash = Apply(m_slash, modifiers.m_slash); m_pierce = Apply(m_pierce, modifiers.m_pierce);
            m_chop = Apply(m_chop, modifiers.m_chop); m_pickaxe = Apply(m_pickaxe, modifiers.m_pickaxe); m_fire = Apply(m_fire, modifiers.m_fire);
            m_frost = Apply(m_frost, modifiers.m_frost); m_lightning = Apply(m_lightning, modifiers.m_lightning); m_poison = Apply(m_poison, modifiers.m_poison);
            m_spirit = Apply(m_spirit, modifiers.m_spirit);
            return significantModifier;
        }
        public static float ApplyModifier(float dmg, DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return dmg * 0.5f;
                case DamageModifier.VeryResistant: return dmg * 0.25f;
                case DamageModifier.SlightlyResistant: return dmg * 0.75f;
                case DamageModifier.Weak: return dmg * 1.5f;
                case DamageModifier.VeryWeak: return dmg * 2f;
                case DamageModifier.SlightlyWeak: return dmg * 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return dmg;
            }
        }
        public static float Apply(float dmg, DamageModifier mod) => ApplyModifier(dmg, mod);
        public override string ToString() => "dmg:" + GetTotalDamage();
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public float m_healthReturn;
    public float m_radius;
    public short m_weakSpot = -1;
    public ZDOID m_attacker = ZDOID.None;
    public HitType m_hitType;
    public float m_skillRaiseAmount = 1f;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public short m_variant;
    public Collider m_hitCollider;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData Clone() => (HitData)MemberwiseClone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
    public bool HaveAttacker() => !m_attacker.IsNone();
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) => (!alwaysAllowTierZero || minToolTier != 0) && m_toolTier >= minToolTier;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    // Applies one resistance to a damage amount and adds the result to the total of its kind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ApplyModifier(float baseDamage, DamageModifier mod, ref float normalDmg, ref float resistantDmg, ref float weakDmg, ref float immuneDmg)
    {
        float d = DamageTypes.ApplyModifier(baseDamage, mod);
        switch (mod)
        {
            case DamageModifier.Resistant: case DamageModifier.VeryResistant: case DamageModifier.SlightlyResistant: resistantDmg += d; break;
            case DamageModifier.Weak: case DamageModifier.VeryWeak: case DamageModifier.SlightlyWeak: weakDmg += d; break;
            case DamageModifier.Immune: case DamageModifier.Ignore: immuneDmg += baseDamage; break;
            default: normalDmg += d; break;
        }
        return d;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
    public DamageModifier ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier) => m_damage.ApplyResistance(modifiers, out significantModifier);

    public static float ApplyArmor(float dmg, float ac)
    {
        float r = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
        if (ac < dmg / 2f) r = dmg - ac;
        return r;
    }

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage); pkg.Write(m_damage.m_blunt); pkg.Write(m_damage.m_slash); pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_chop); pkg.Write(m_damage.m_pickaxe); pkg.Write(m_damage.m_fire); pkg.Write(m_damage.m_frost);
        pkg.Write(m_damage.m_lightning); pkg.Write(m_damage.m_poison); pkg.Write(m_damage.m_spirit);
        pkg.Write(m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_attacker); pkg.Write((int)m_skill);
        pkg.Write(m_skillLevel); pkg.Write(m_itemLevel); pkg.Write(m_itemWorldLevel); pkg.Write((byte)m_hitType); pkg.Write(m_healthReturn);
        pkg.Write(m_radius); pkg.Write(m_weakSpot); pkg.Write(m_variant);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle(); m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle(); m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle(); m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_toolTier = pkg.ReadShort(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID(); m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillLevel = pkg.ReadSingle(); m_itemLevel = pkg.ReadShort(); m_itemWorldLevel = pkg.ReadByte(); m_hitType = (HitType)pkg.ReadByte(); m_healthReturn = pkg.ReadSingle();
        m_radius = pkg.ReadSingle(); m_weakSpot = pkg.ReadShort(); m_variant = pkg.ReadShort();
    }
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105,
        Farming = 106, Crafting = 107, Ride = 110, All = 999
    }
    public Dictionary<SkillType, float> m_skillData = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out float v) ? v : 0f;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;
    /// <summary>
    /// In this stub the factor is added straight to the skill level, capped at 100. In the game the
    /// factor only feeds the skill's progress, and the level rises one step once enough progress
    /// has built up.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f) => m_skillData[skillType] = Mathf.Min(100f, GetSkillLevel(skillType) + factor);
    public void CheatRaiseSkill(string name, float value, bool showMessage = true) { if (Enum.TryParse(name, true, out SkillType t)) m_skillData[t] = Mathf.Clamp(GetSkillLevel(t) + value, 0f, 100f); }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public enum HitPointType { Closest, Average, First }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public bool m_hitFriendly;
    public bool m_isHomeItem;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackStartNoise = 10f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_maxYAngle;
    public bool m_lowerDamagePerHit = true;
    public HitPointType m_hitPointtype;
    public bool m_hitThroughWalls;
    public bool m_multiHit = true;
    public bool m_pickaxeSpecial;
    public float m_lastChainDamageMultiplier = 2f;
    public GameObject m_spawnOnTrigger;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_destroyPreviousProjectile;
    public bool m_perBurstResourceUsage;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public bool m_attach;
    public float m_attackAdrenaline;
    public float m_attackUseAdrenaline;
    public float m_attackEitrAdd;
    public bool m_attackHealthLowBlockUse = true;
    public float m_attackHealthReturnHit;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public bool m_attackKillsSelf;
    public string m_attackOriginJoint = "";
    public float m_attackRayWidthCharExtra;
    public float m_blockReloadTime;
    public bool m_bowDraw;
    public bool m_cantUseInDungeon;
    public string m_chargeAnimationBool = "";
    public float m_damageMultiplierByTotalHealthMissing;
    public float m_damageMultiplierPerMissingHP;
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public float m_raiseSkillAmount = 1f;
    public bool m_randomVelocity;
    public float m_recoilPushback;
    public string m_reloadAnimation = "";
    public float m_reloadEitrDrain;
    public float m_reloadStaminaDrain;
    public DestructibleType m_resetChainIfHit;
    public float m_selfDamage;
    public DestructibleType m_skillHitType = DestructibleType.Character;
    public bool m_snowShovel;
    public float m_snowShovelRadius;
    public float m_snowShovelStrength;
    public bool m_snowShovelStrong;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public Skills.SkillType m_specialHitSkill;
    public DestructibleType m_specialHitType;
    public float m_staminaReturnPerMissingHP;
    public bool m_toggleFlying;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public float m_time;
    public bool m_wasTriggered;
    public int m_projectileBurstsFired;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public Humanoid GetCharacter() => m_character;

    /// <summary>
    /// This stub does no checks and always starts the attack; it only records the character and
    /// weapon and resets the timer. The game can refuse to start, for example when the character
    /// lacks the stamina the attack costs.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_weapon = weapon; m_time = 0f; m_wasTriggered = false;
        return true;
    }

    // The hit comes this long into the attack, where the game's attack animation fires its event.
    private const float HitTime = 0.5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt) { m_time += dt; if (m_time >= HitTime && m_time - dt < HitTime) OnAttackTrigger(); }
    public bool IsDone() => m_wasTriggered;
    /// <summary>
    /// This stub never allows a chain attack. The game allows one inside the window after an attack
    /// of a weapon with chain levels.
    /// </summary>
    public bool CanStartChainAttack() => false;
    public void Stop() { m_wasTriggered = true; }
    public void OnTrailStart() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        m_wasTriggered = true;
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: ProjectileAttackTriggered(); break;
            case AttackType.None: DoNonAttack(); break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        if (m_weapon != null) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - WeaponDrain());
        m_projectileBurstsFired = 0;
        FireProjectileBurst();
    }

    // The weapon's durability drain of one attack, when it uses durability.
    private float WeaponDrain() => m_weapon != null && m_weapon.m_shared.m_useDurability ? m_weapon.m_shared.m_useDurabilityDrain : 0f;

    // Hits every enemy in front of the attacker within the attack range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        if (m_character == null) return;
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.transform.forward;
        bool hitAny = false;
        foreach (IDestructible target in FindTargets(origin, m_attackRange + m_attackRayWidth, forward, m_attackAngle))
        {
            target.Damage(MakeHit(origin, forward));
            hitAny = true;
        }
        if (hitAny && m_weapon != null) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - WeaponDrain());
    }

    // Characters the attacker may hurt within range of their upright body and inside the given angle around the direction.
    private List<IDestructible> FindTargets(Vector3 origin, float range, Vector3 direction, float angle)
    {
        var result = new List<IDestructible>();
        // This stub gathers only characters, so trees, rocks and building pieces are never hit.
        // The game finds melee targets with physics queries against colliders.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead()) continue;
            if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 foot = c.transform.position;
            Vector3 to = new Vector3(foot.x, Mathf.Clamp(origin.y, foot.y, foot.y + c.GetHeight()), foot.z) - origin;
            if (to.magnitude > range + c.GetRadius()) continue;
            if (angle < 360f && to.sqrMagnitude > 0.0001f && Vector3.Angle(direction, to) > angle / 2f) continue;
            result.Add(c);
        }
        return result;
    }

    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData();
        if (m_weapon != null) { hit.m_damage = m_weapon.GetDamage(); hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier; hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier; hit.m_skill = m_weapon.m_shared.m_skillType; hit.m_itemLevel = (short)m_weapon.m_quality; }
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_blockable = m_weapon == null || m_weapon.m_shared.m_blockable;
        hit.m_dodgeable = m_weapon == null || m_weapon.m_shared.m_dodgeable;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_hitType = m_character != null && m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }
    // Hits every enemy around the attacker within the attack range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        if (m_character == null) return;
        Vector3 center = m_character.transform.position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackOffset;
        int hits = checkHits(center);
        if (hits > 0 && m_weapon != null) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - WeaponDrain());

        int checkHits(Vector3 point)
        {
            int n = 0;
            foreach (IDestructible target in FindTargets(point, m_attackRange, m_character.transform.forward, 360f))
            {
                target.Damage(MakeHit(point, Vector3.up));
                n++;
            }
            return n;
        }
    }
    // An attack that hits nothing (a tool or a consumable swing) still wears the weapon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoNonAttack()
    {
        if (m_weapon == null) return;
        m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - WeaponDrain());
    }
    /// <summary>
    /// This stub only counts the burst; no projectile is spawned. The game spawns the attack
    /// projectile here with the configured count, velocity and accuracy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void FireProjectileBurst() { m_projectileBurstsFired++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character != null ? m_character.transform : null;
        spawnPoint = t != null ? t.position + Vector3.up * m_attackHeight : Vector3.zero;
        aimDir = t != null ? t.forward : Vector3.forward;
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public bool m_canHitWater;
    public bool m_hitNoise;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public Character m_owner;
    public Vector3 m_vel = Vector3.zero;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public bool m_didHit;
    public HitData m_originalHitData;
    public Skills.SkillType m_skill;
    public float m_adrenaline;
    public bool m_aoeMaxHitOnce;
    public bool m_aoeSkipWearNTear;
    public bool m_attachToClosestBone;
    public bool m_attachToRigidBody;
    public bool m_bounce;
    public float m_drag;
    public float m_eitrAdd;
    public bool m_groundHitOnly;
    public float m_healthReturn;
    public bool m_hitFriendly = true;
    public bool m_hitMidFlight;
    public bool m_hitOwner;
    public bool m_noDamageFriendly;
    public Action<Collider, Vector3, bool> m_onHit;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_onlyStopOnTerrain;
    public bool m_projectileReturn;
    public bool m_projectilesInheritHitData;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public EffectList m_spawnOnHitEffects = new EffectList();
    public bool m_spawnOnTtl;
    public bool m_staticHitOnly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_originalHitData = hitData; m_weapon = item; m_ammo = ammo;
        if (hitData != null) { m_damage = hitData.m_damage; m_skill = hitData.m_skill; }
    }

    /// <summary>
    /// This stub always returns an empty tooltip. The game builds a text from the projectile's
    /// damage and effects.
    /// </summary>
    public string GetTooltipString(int itemQuality) => "";
    public Vector3 GetVelocity() => m_vel;

    /// <summary>
    /// These per-frame methods are empty in this stub, so a projectile never moves, falls or
    /// expires by itself, and a hit only happens when OnHit is called. The game moves the
    /// projectile, applies gravity and detects collisions in these updates.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void FixedUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        bool hitCharacter = false, didDamage = false;
        if (m_aoe > 0f) DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        else
        {
            GameObject go = FindHitObject(collider);
            IDestructible destructible = go != null ? go.GetComponent<IDestructible>() : null;
            if (destructible != null && IsValidTarget(destructible))
            {
                destructible.Damage(MakeHit(hitPoint));
                didDamage = true;
            }
        }
        m_onHit?.Invoke(collider, hitPoint, water);
    }

    private HitData MakeHit(Vector3 point)
    {
        var hit = new HitData { m_damage = m_damage, m_point = point, m_dir = m_vel.normalized, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_skill = m_skill, m_ranged = true };
        if (m_originalHitData != null) { hit.m_statusEffectHash = m_originalHitData.m_statusEffectHash; hit.m_itemLevel = m_originalHitData.m_itemLevel; }
        hit.SetAttacker(m_owner);
        return hit;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (Vector3.Distance(c.GetCenterPoint(), hitPoint) > m_aoe + c.GetRadius()) continue;
            IDestructible destructible = c;
            if (!IsValidTarget(destructible)) continue;
            destructible.Damage(MakeHit(hitPoint));
            hitCharacter = true;
            didDamage = true;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public static GameObject FindHitObject(Collider collider) => collider != null ? collider.gameObject : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidTarget(IDestructible destr)
    {
        Character c = destr as Character;
        if (c == null) return true;
        if (c == m_owner) return false;
        return m_owner == null || BaseAI.IsEnemy(m_owner, c);
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damagePerLevel;
    public bool m_useAttackSettings = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain;
    public bool m_hitCharacters = true;
    public bool m_launchCharacters;
    public float m_damageSelf;
    public GameObject m_chainObj;
    public GameObject m_spawnOnHitTerrain;
    public int m_multiSpawnMax;
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public string m_statusEffect = "";
    public EffectList m_hitEffects = new EffectList();
    public Character m_owner;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; if (hitData != null) m_damage = hitData.m_damage; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool ShouldHit(Collider collider) => collider != null;
}

// A character's status effects: added, found, removed, and asked for their modifiers.
public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        // In this stub itemLevel and skillLevel are ignored and CanAdd is never asked. The game
        // checks CanAdd before adding the effect and passes the levels to the clone through
        // SetLevel.
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
            if (m_statusEffects[i].NameHash() == nameHash) { m_statusEffects[i].Stop(); m_statusEffects.RemoveAt(i); return true; }
        return false;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public void RemoveAllStatusEffects(bool quiet = false) { foreach (var se in m_statusEffects) se.Stop(); m_statusEffects.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStatusEffect(int nameHash) { foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return true; return false; }
    public bool HaveStatusEffectCategory(string cat) { foreach (var se in m_statusEffects) if (se.m_category == cat) return true; return false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return se; return null; }

    public void Update(ZDO zdo, float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.RemoveAt(i); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier); }
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref modifiers); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { float b = speed; foreach (var se in m_statusEffects) se.ModifySpeed(b, ref speed, m_character, dir); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects) se.OnDamaged(hit, attacker); }
}

public class StatusEffect : ScriptableObject
{
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4 }

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_cooldown;
    public bool m_hidden;
    public string m_activationAnimation = "gpower";
    public float m_time;
    public Character m_character;
    public int m_nameHash;
    public int m_level = 1;
    public float m_skillLevel;
    public Character m_attacker;
    public virtual void SetLevel(int itemLevel, float skillLevel) { m_level = itemLevel; m_skillLevel = skillLevel; }
    public virtual void SetAttacker(Character attacker) => m_attacker = attacker;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public StatusEffect Clone() { StatusEffect se = (StatusEffect)MemberwiseClone(); return se; }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public virtual void Stop() { }
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => "";
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual bool CanAdd(Character character) => true;
}

/// <summary>
/// This stub's SE_Stats overrides nothing, so its regen multipliers, damage modifier pairs and
/// speed modifier never take effect through SEMan. In the game these fields drive the regen, damage
/// modifier and speed hooks.
/// </summary>
public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public HitData.DamageTypes m_percentigeDamageModifiers;
}

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public HitData.DamageTypes m_damage;
    public bool AddFireDamage(float damage) { m_damage.m_fire += damage; return true; }
    public bool AddSpiritDamage(float damage) { m_damage.m_spirit += damage; return true; }
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel = 100f;
    public float m_ttlPerItemLevel;
    public EffectList m_breakEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    public float m_totalAbsorbDamage;
    public float m_damage;
}

// Spawns what an attack or projectile brings with it (minions, area effects).
public class SpawnAbility : MonoBehaviour, IProjectile
{
    [Serializable]
    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel;
        public int m_setLevel;
        public int m_maxSpawns;
    }

    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public bool m_alertSpawnedCreature = true;
    public float m_spawnRadius = 3f;
    public int m_maxSpawned = 3;
    public float m_initialSpawnDelay;
    public Character m_owner;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) => m_owner = owner;
    public string GetTooltipString(int itemQuality) => "";
}
