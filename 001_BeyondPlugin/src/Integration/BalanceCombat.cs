/*
 * Rescales health and damage of managed creatures against native humanoid reference prefabs, and
 * adjusts damage that creatures deal to players. Configure derives multipliers from per-stage
 * reference budgets and from the native difficulty profile, which it reads by reflection. The
 * budgets are maximum HP and highest raw weapon damage, cached per ZNetScene instance. It then
 * stamps the creature's ZDO with a stage and a revision. For stamped creatures, two Harmony
 * prefixes answer EnemyDifficulty.CreatureStage and HomeDistance from that stamp; other creatures
 * fall through to the native code. A transpiler on Character.RPC_Damage inserts
 * BalancePlayerDamage.Adjust before the SEMan.OnDamaged call, so that call and later code receive
 * the adjusted hit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree;
using Beyond.Core;

namespace Beyond.Plugin.Integration;

internal static class BalanceCombat
{
    /// <summary>
    /// Configure sets this key to 1 once it has processed a creature; StageKey holds the chosen
    /// stage, 0 to 7.
    /// </summary>
    internal const string RevisionKey = "mellarel.beyond.combatRevision";
    private const string StageKey = "mellarel.beyond.combatStage";
    private static ZNetScene _referenceScene;
    /// <summary>
    /// Maps each stage to its reference (maximum health, highest raw weapon damage); entries stay
    /// valid only for the scene stored in _referenceScene.
    /// </summary>
    private static readonly Dictionary<int, (float health, float raw)> References = new();
    /// <summary>
    /// This non-public static property is resolved when the type initializes, so if it is missing
    /// the first use of BalanceCombat throws.
    /// </summary>
    private static readonly PropertyInfo Profile = typeof(EnemyDifficulty).GetProperty("Current", BindingFlags.Static | BindingFlags.NonPublic) ?? throw new MissingMemberException("PoV EnemyDifficulty.Current");

    internal static bool Current(ZDO zdo) => zdo.GetInt(RevisionKey, 0) == 1 && PovAdapter.IsManagedCreature(zdo);

    /// <summary>
    /// Loads the two references that RiftReferenceHealth reads, so a missing prefab throws here
    /// rather than during combat.
    /// </summary>
    internal static void PrepareRiftReferences()
    {
        Reference(5); Reference(7);
    }

    internal static float RiftReferenceHealth(bool early) => Reference(early ? 5 : 7).health;

    /// <summary>
    /// Loads the reference for the creature's native chassis and for its floor's stage. Floors
    /// outside 1 to 20 are skipped.
    /// </summary>
    internal static void PrepareNumbered(Beyond.Plugin.World.BossCreature definition)
    {
        if(definition.Floor is < 1 or > 20) return;
        // A registered pinnacle appearance's previous body takes priority over the definition's
        // source prefab.
        string body = Beyond.Core.PinnacleAppearances.ForTarget(definition.Prefab)?.PreviousBody ?? definition.Source;
        int chassis = (int)EnemyDifficulty.Classify(body);
        if(chassis is < 0 or > 7) throw new InvalidOperationException("Unsupported native combat stage for " + body);
        Reference(chassis);
        Reference(Beyond.Core.BalanceCombatRules.Stage(definition.Floor));
    }

    /// <summary>
    /// Succeeds only for a valid, stamped creature whose stored stage is 0 to 7; otherwise it
    /// returns false and leaves stage at -1.
    /// </summary>
    internal static bool TryStage(Character body, out EnemyDifficulty.Stage stage)
    {
        stage = (EnemyDifficulty.Stage)(-1);
        ZNetView view = body == null ? null : body.GetComponent<ZNetView>();
        if(view == null || !view.IsValid() || !Current(view.GetZDO())) return false;
        int cached = view.GetZDO().GetInt(StageKey, -1);
        if(cached is < 0 or > 7) return false;
        stage = (EnemyDifficulty.Stage)cached;
        return true;
    }

    internal static CreaturePower Configure(Character body, CreaturePower power, int floor, bool rift, bool early, int nativeLevel)
    {
        // A creature with no balance rule or floor 0 is returned unchanged and is not stamped.
        if(power.BalanceRule != 1 || floor == 0) return power;
        ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
        // Rift creatures use stage 5 when early and the floor's stage otherwise; numbered
        // creatures replace this below.
        int stage = early ? 5 : Beyond.Core.BalanceCombatRules.Stage(floor);
        float health = 1, damage = 1;
        if(!rift)
        {
            var definition = Beyond.Plugin.World.BossFloorDefinition.CreatureFor(zdo.GetPrefab()) ?? throw new InvalidOperationException("Missing numbered combat definition.");
            string previous = Beyond.Core.PinnacleAppearances.ForTarget(definition.Prefab)?.PreviousBody ?? definition.Source;
            int actual = (int)EnemyDifficulty.Classify(previous);
            if(actual is < 0 or > 7) throw new InvalidOperationException("Unsupported native combat stage for " + previous);
            // Combines the native chassis with the floor to give the stage the creature is
            // balanced towards.
            stage = Beyond.Core.BalanceCombatRules.EffectiveStage(floor, actual);
            var baseline = Reference(actual);
            var target = Reference(stage);
            // Health compares the target reference HP with the native chassis reference HP. It
            // also compares the native health factor for the actual body with that for the
            // chassis's reference species, so a body tougher than its reference keeps that edge.
            health = Beyond.Core.BalanceCombatRules.ChassisRatio(target.health, baseline.health)
                   * Beyond.Core.BalanceCombatRules.ChassisRatio(NativeHealthFactor(actual, previous), NativeHealthFactor(actual, Beyond.Core.BalanceCombatRules.Reference(actual)));
            damage = Beyond.Core.BalanceCombatRules.ChassisRatio(target.raw, baseline.raw);
        }
        // Bosses skip the correction that ReferenceHealthCorrection applies for the stage's
        // reference species.
        if(!body.IsBoss()) health *= ReferenceHealthCorrection(stage);
        // Only for rift creatures whose source prefab is a native boss: its boss-scaled difficulty
        // is compared with the stage's normal creature scaling.
        if(rift && Beyond.Plugin.World.RiftCreatures.TryDefinition(zdo, out var wild) && PrefabManager.Instance.GetPrefab(wild.SourcePrefab)?.GetComponent<Character>() is { } source && source.IsBoss())
        {
            int sourceStage = (int)EnemyDifficulty.Classify(wild.SourcePrefab);
            if(sourceStage is < 0 or > 7) throw new InvalidOperationException("Unsupported wild boss baseline.");
            var profile = Profile.GetValue(null) as EnemyDifficulty.Profile ?? throw new InvalidOperationException("Native boss profile is not ready.");
            if(profile.Enabled)
            {
                float sourceHealth = EnemyDifficulty.Soften(profile.Factor((EnemyDifficulty.Stage)sourceStage, true, true) * EnemyDifficulty.BossHealthFactor(wild.SourcePrefab), true);
                // Math.Max(1f, ...) lets the boss comparison raise health and damage but never
                // lower them.
                health *= Math.Max(1f, Beyond.Core.BalanceCombatRules.ChassisRatio(sourceHealth, NativeHealthFactor(stage, "")));
                float sourceDamage = EnemyDifficulty.Soften(profile.Factor((EnemyDifficulty.Stage)sourceStage, true, false), false);
                float targetDamage = profile.Factor((EnemyDifficulty.Stage)stage, false, false);
                float targetShare = EnemyDifficulty.BossShare((EnemyDifficulty.Stage)stage, false, Beyond.Core.BalanceCombatRules.Distance(stage));
                // As in NativeHealthFactor, damage is blended toward the next stage by the boss
                // share at that stage's distance.
                if(targetShare > 0) targetDamage = Mathf.Lerp(targetDamage, profile.Factor((EnemyDifficulty.Stage)(stage + 1), false, false), targetShare);
                damage *= Math.Max(1f, Beyond.Core.BalanceCombatRules.ChassisRatio(sourceDamage, EnemyDifficulty.Soften(targetDamage, false)));
            }
            // Applies only when levels come from native stars. Boss star growth per level is
            // compared with rarity star growth, and again only raises the values.
            if(!CreatureStars.ForeignLevels && nativeLevel > 1)
            {
                float bossHealth = RarityRoll.StarMore(BossStars.Health?.Value ?? 1.20f, nativeLevel - 1) / nativeLevel;
                float rareHealth = CreatureRarity.Working ? RarityRoll.StarMore(RarityRoll.StarHealth?.Value ?? 1.2f, nativeLevel - 1) / nativeLevel : 1f;
                health *= Math.Max(1f, Beyond.Core.BalanceCombatRules.ChassisRatio(bossHealth, rareHealth));
                damage *= Math.Max(1f, Beyond.Core.BalanceCombatRules.ChassisRatio(BossStars.DamageFactor(nativeLevel), RarityRoll.DamageFactor(nativeLevel)));
            }
        }
        // Stamping comes after every check that can throw, so a failed call leaves the creature
        // unstamped and TryStage keeps returning false.
        zdo.Set(StageKey, stage); zdo.Set(RevisionKey, 1);
        return new(power.Health * health, power.Damage * damage, power.NamedHealth * health, 1, power.Difficulty);
    }

    /// <summary>
    /// Compares the native health factor for the stage's reference species with the factor for an
    /// empty species name.
    /// </summary>
    private static float ReferenceHealthCorrection(int stage) => Beyond.Core.BalanceCombatRules.ChassisRatio(NativeHealthFactor(stage, Beyond.Core.BalanceCombatRules.Reference(stage)), NativeHealthFactor(stage, ""));

    private static float NativeHealthFactor(int stage, string species)
    {
        // Throws while the reflected profile is not yet a Profile; a disabled profile gives a
        // neutral 1.
        var profile = Profile.GetValue(null) as EnemyDifficulty.Profile ?? throw new InvalidOperationException("Native host difficulty profile is not ready.");
        if(!profile.Enabled) return 1;
        var native = (EnemyDifficulty.Stage)stage;
        float value = profile.Factor(native, false, true);
        float share = EnemyDifficulty.BossShare(native, false, Beyond.Core.BalanceCombatRules.Distance(stage));
        // A positive boss share blends the factor toward the next stage's factor before the
        // species factor and softening are applied.
        if(share > 0) value = Mathf.Lerp(value, profile.Factor((EnemyDifficulty.Stage)(stage + 1), false, true), share);
        return EnemyDifficulty.Soften(EnemyDifficulty.CreatureHealthFactor(species, value), true);
    }

    private static (float health, float raw) Reference(int stage)
    {
        // A new ZNetScene instance clears the cache, so references are rebuilt from that scene's
        // prefabs.
        if(!ReferenceEquals(_referenceScene, ZNetScene.instance)) { References.Clear(); _referenceScene = ZNetScene.instance; }
        if(References.TryGetValue(stage, out var cached)) return cached;
        string name = Beyond.Core.BalanceCombatRules.Reference(stage);
        var body = PrefabManager.Instance.GetPrefab(name)?.GetComponent<Humanoid>();
        if(body == null) throw new InvalidOperationException("Missing native biome combat reference: " + name);
        float maximum = 0;
        // Records the largest finite total damage; non-weapon items are ignored unless the item is
        // the unarmed weapon.
        void Weapon(GameObject item, bool unarmed = false)
        {
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if(drop == null || (!unarmed && !drop.m_itemData.IsWeapon())) return;
            float raw = drop.m_itemData.m_shared.m_damages.GetTotalDamage();
            if(float.IsFinite(raw) && raw > maximum) maximum = raw;
        }
        void Set(GameObject[] items) { if(items != null) foreach(var item in items) Weapon(item); }
        Set(body.m_defaultItems); Set(body.m_randomWeapon);
        if(body.m_randomSets != null) foreach(var set in body.m_randomSets) if(set != null) Set(set.m_items);
        if(body.m_randomItems != null) foreach(var random in body.m_randomItems) if(random != null) Weapon(random.m_prefab);
        if(body.m_unarmedWeapon) Weapon(body.m_unarmedWeapon.gameObject, true);
        // The budget needs positive finite health and at least one damaging weapon; otherwise
        // nothing is cached and the call throws.
        if(!float.IsFinite(body.m_health) || body.m_health <= 0 || maximum <= 0) throw new InvalidOperationException("Invalid native biome combat budget: " + name);
        cached = (body.m_health, maximum);
        References.Add(stage, cached);
        UnityEngine.Debug.Log($"Beyond0.93 combat reference {name}: HP={cached.health}, max raw weapon={cached.raw}. Native host/world/stars/PoV factors apply separately.");
        return cached;
    }

    [HarmonyPatch]
    private static class Stage
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(EnemyDifficulty), "CreatureStage", typeof(EnemyDifficulty.Stage), new[] { typeof(Character) });
        /// <summary>
        /// Returning true runs the native method for unstamped creatures; for stamped ones the
        /// stored stage is returned and the native body is skipped.
        /// </summary>
        private static bool Prefix(Character c, ref EnemyDifficulty.Stage __result)
        {
            if(!TryStage(c, out var stage)) return true;
            __result = stage; return false;
        }
    }

    [HarmonyPatch]
    private static class Distance
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(typeof(EnemyDifficulty), "HomeDistance", typeof(float), new[] { typeof(Character) });
        private static bool Prefix(Character c, ref float __result)
        {
            if(!TryStage(c, out var stage)) return true;
            // The distance comes from the stored stage through BalanceCombatRules.Distance, not
            // from the creature's position.
            __result = Beyond.Core.BalanceCombatRules.Distance((int)stage); return false;
        }
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class BalancePlayerDamage
{
    /// <summary>
    /// Every hit first passes through MirrorAgent. Further scaling applies only to players hit by a
    /// non-player attacker with a valid network view.
    /// </summary>
    private static HitData Adjust(Character victim, HitData hit)
    {
        if(hit == null || victim == null) return hit;
        hit = World.MirrorAgent.Adjust(victim, hit);
        if(!victim.IsPlayer()) return hit;
        ZNetView view = victim.GetComponent<ZNetView>();
        Character attacker = hit.GetAttacker();
        if(attacker == null || attacker.IsPlayer()) return hit;
        ZNetView attackerView = attacker.GetComponent<ZNetView>();
        if(attackerView == null || !attackerView.IsValid()) return hit;
        var attackerZDO = attackerView.GetZDO();
        // Difficulty scaling is applied only where this peer owns the player and the attacker is
        // not tamed.
        bool owner = view != null && view.IsValid() && view.IsOwner() && !attacker.IsTamed(); // hostile creatures only
        // Edge-of-world and self hits are excluded from difficulty scaling and passed to the
        // balance rules as such.
        bool poison = hit.m_hitType is HitData.HitType.EdgeOfWorld or HitData.HitType.Self;
        float difficulty = owner && !poison ? BeyondDifficulty.Damage(attackerZDO) : 1;
        if(World.BalrogCreatures.Is(attacker))
        {
            // Balrog hits are scaled in place on the owning peer and return before the floor rules
            // and QuestMirrorDamageSafety.
            if(view == null || !view.IsValid() || !view.IsOwner()) return hit;
            hit.m_damage.Modify(difficulty * Beyond.Core.BalrogCombatRules.CancelWorld(Game.instance.GetDifficultyDamageScalePlayer(victim.transform.position), Game.m_enemyDamageRate));
            return hit;
        }
        bool wild = Beyond.Plugin.World.RiftCreatures.Owned(attackerZDO);
        int floor = wild ? 0 : Beyond.Plugin.World.BossFloorDefinition.CreatureFor(attackerZDO.GetPrefab())?.Floor ?? 0;
        bool apply = Beyond.Core.BalanceDamageRules.Applies(view != null && view.IsValid() && view.IsOwner(), PovAdapter.IsManagedCreature(attackerZDO),
            attacker.IsTamed(), wild, floor, attackerZDO.GetString("mellarel.beyond.run", ""), poison);
        // Every later return path passes through QuestMirrorDamageSafety.
        if(!apply && difficulty == 1) return World.QuestMirrorDamageSafety.Adjust(victim, hit, attackerZDO);
        // With no rule applied and difficulty 1.5, a 40-damage hit gives target 60, so Modify
        // scales every damage type by 60/40 = 1.5.
        float health = hit.m_damage.GetTotalDamage(), target = apply ? Beyond.Core.BalanceDamageRules.Damage(health, wild) : health;
        target *= difficulty;
        if(!float.IsFinite(health) || health <= 0 || target == health) return World.QuestMirrorDamageSafety.Adjust(victim, hit, attackerZDO);
        // The hit is scaled directly only when RiftCombatModifiers owns it; otherwise the result
        // of hit.Clone() is scaled.
        HitData adjusted = RiftCombatModifiers.OwnsPacket(victim, hit) ? hit : hit.Clone();
        adjusted.m_damage.Modify(target / health);
        return World.QuestMirrorDamageSafety.Adjust(victim, adjusted, attackerZDO);
    }

    /// <summary>
    /// Looks for the sequence ldarg.0, ldfld m_seman, ldarg.2, any instruction, then the call to
    /// SEMan.OnDamaged.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
        var onDamaged = AccessTools.Method(typeof(SEMan), nameof(SEMan.OnDamaged), new[] { typeof(HitData), typeof(Character) });
        var seman = AccessTools.Field(typeof(Character), "m_seman");
        int site = -1, sites = 0;
        // Starting at 4 keeps code[i - 4] in range.
        for(int i = 4; i < code.Count; i++)
        {
            if(!code[i].Calls(onDamaged) || code[i - 4].opcode != OpCodes.Ldarg_0 ||
               !code[i - 3].LoadsField(seman) || code[i - 2].opcode != OpCodes.Ldarg_2) continue;
            site = i - 4; sites++;
        }
        // Exactly one match is required, and its first instruction must not open or close an
        // exception block; otherwise patching fails instead of inserting code in the wrong place.
        if(sites != 1 || code[site].blocks.Count > 0) throw new InvalidOperationException("Unsupported native player-damage shield boundary; Beyond damage policy not installed.");
        var first = new CodeInstruction(OpCodes.Ldarg_0);
        // Moving the labels makes any jump that targeted the call site run Adjust first.
        first.MoveLabelsFrom(code[site]);
        code.InsertRange(site, new[]
        {
            first,
            new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BalancePlayerDamage), nameof(Adjust))),
            new CodeInstruction(OpCodes.Starg_S, (byte)2)
        });
        return code;
    }
}
