/*
 * Keeps a loaded SLS plugin away from Beyond's creatures, encounter areas and loot, while leaving
 * its behavior alone everywhere else. Initialize checks the SLS assembly fingerprint against known
 * contracts and gathers Beyond prefab hashes. It then resolves every target method by exact
 * signature into Hooks, and only after that patches them all through one Harmony instance; any
 * failure unpatches everything and blocks Beyond starts. Each hook is a handler in this class that
 * asks the Protected overloads whether a creature, component, record or position belongs to
 * Beyond, and if so skips or overrides the SLS code. Two NestedIsolationContext scopes carry that
 * decision into PassiveTree and native drop code for the length of one call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

internal static class StarLevelCompatibility
{
    /// <summary>
    /// Key looked up in the BepInEx plugin table; when it is not there, Initialize returns at once
    /// and all hooks stay unregistered.
    /// </summary>
    internal const string PluginGuid = "MidnightsFX.StarLevelSystem";
    /// <summary>
    /// Source for every SLS type lookup; once Dispose nulls it, SlsType throws instead of resolving
    /// anything.
    /// </summary>
    private static Assembly? _assembly;
    private static Harmony? _harmony;
    /// <summary>
    /// Every hook is collected here before any patch is applied, so a missing target fails
    /// initialization while nothing is patched yet. Prefix, Postfix and Finalizer hold names of
    /// handlers in this class, and Hm turns them into Harmony methods.
    /// </summary>
    private static readonly List<(MethodBase Target, string? Prefix, string? Postfix, string? Finalizer)> Hooks = new();
    /// <summary>
    /// Stable hashes of Beyond prefab names; Protected(ZDO) and Protected(Character) treat a
    /// matching creature as Beyond-owned anywhere in the world, not only inside isolated areas.
    /// </summary>
    private static readonly HashSet<int> Prefabs = [];
    internal static bool Active { get; private set; }
    internal static string BlockReason { get; private set; } = "";
    internal static string Status { get; private set; } = "StarLevelSystem: absent (optional).";

    internal static void Initialize(ManualLogSource log)
    {
        // An absent plugin is not an error: Active stays false and Status keeps its
        // optional-absent text.
        if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info)) return;
        try
        {
            _assembly = info.Instance.GetType().Assembly;
            var fingerprint = OptionalAssemblyContract.Fingerprint(_assembly, "StarLevelSystem.StarLevelSystem");
            // The fingerprint must appear among the known SLS contracts, so a changed SLS build
            // lands in the catch block and blocks Beyond starts instead of being patched blindly.
            if (!StarLevelContracts.Contains(fingerprint))
                throw new NotSupportedException("Changed SLS executable contract " + fingerprint + "; compatibility review required.");
            log.LogInfo("StarLevelSystem " + info.Metadata.Version + " executable contract: " + fingerprint);
            // Prefabs is filled before any hook can run, because every handler consults it through
            // Protected.
            foreach (var creature in Core.RiftEncounterCatalogue.Creatures)
                Prefabs.Add(World.RiftCreatures.PrefabFor(creature).GetStableHashCode());
            foreach (var boss in World.BossFloorDefinition.Creatures) Prefabs.Add(boss.Hash);
            foreach (var conclaveCreature in Core.ConclaveRoster.All) Prefabs.Add(conclaveCreature.Prefab.GetStableHashCode());
            foreach (var trial in new[]
            {
                "mellarel.beyond.trial_greydwarf", "mellarel.beyond.trial_troll", "mellarel.beyond.trial_bear",
                "mellarel.beyond.trial_goblin", "mellarel.beyond.quest.fuling_melee",
                "mellarel.beyond.quest.fuling_spear", "Beyond_VoidEidolon", "Beyond_Riftstalker",
                "Beyond_HollowCantor", "Beyond_VoidBlob", "Beyond_Odin", "Beyond_OdinRaven",
                "Beyond_OdinValkyrie",
                "Beyond_PlayerReflection"
            }) Prefabs.Add(trial.GetStableHashCode());
            // All three Register passes only resolve targets. Any unresolved type, method or field
            // throws here, before Harmony patches anything.
            RegisterCreatureHooks();
            RegisterSideEffects();
            RegisterPov();
            _harmony = new Harmony("mellarel.beyond.starlevelsystem");
            foreach (var hook in Hooks)
                _harmony.Patch(hook.Target, prefix: Hm(hook.Prefix), postfix: Hm(hook.Postfix), finalizer: Hm(hook.Finalizer));
            Active = true;
            Status = "StarLevelSystem " + info.Metadata.Version + ": isolated from Beyond; outdoor behavior retained (" + Hooks.Count + " hooks).";
            log.LogInfo(Status);
        }
        catch (Exception exception)
        {
            // Dispose unpatches whatever was already applied and clears the collected hooks and
            // hashes, so a half-finished setup leaves nothing behind.
            Dispose();
            BlockReason = "This StarLevelSystem build needs a Beyond compatibility update before opening Beyond.";
            Status = BlockReason;
            log.LogError(Status + " " + exception.GetBaseException());
            // Both BeyondPlugin.Instance and Runtime may still be null this early; the
            // null-conditional calls then skip the block and leave only the logged error.
            BeyondPlugin.Instance?.Runtime?.BlockStarts(BlockReason);
        }
    }

    /// <summary>
    /// Also used as the failure path of Initialize. Status, BlockReason and
    /// _povHasOtherForeignLevels are left as they were.
    /// </summary>
    internal static void Dispose()
    {
        Active = false;
        // UnpatchSelf removes only the patches made under this Harmony id, so other plugins'
        // patches on the same methods stay in place.
        _harmony?.UnpatchSelf();
        _harmony = null;
        Hooks.Clear();
        Prefabs.Clear();
        _assembly = null;
    }

    private static Type SlsType(string name) =>
        _assembly?.GetType(name, true) ?? throw new InvalidOperationException("SLS assembly is unavailable.");

    private static MethodInfo Need(string typeName, string methodName, Type result, params Type[] parameters)
    {
        // Searches public and non-public, instance and static members by exact parameter list, so
        // overloads such as the two GetCacheEntry methods resolve separately.
        var method = SlsType(typeName).GetMethod(methodName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
            null, parameters, null);
        // The return type must match too. A signature change in SLS then fails initialization
        // instead of patching a method whose arguments the handlers would misread.
        return method != null && method.ReturnType == result ? method
            : throw new MissingMethodException("Unsupported SLS " + typeName + "." + methodName + " contract.");
    }

    private static void Register(MethodBase target, string? prefix = null, string? postfix = null, string? finalizer = null)
    {
        // A target may carry only one hook tuple; a second registration throws and ends
        // initialization through the catch block.
        if (Hooks.Any(h => h.Target == target)) throw new InvalidOperationException("Duplicate SLS isolation target: " + target);
        Hooks.Add((target, prefix, postfix, finalizer));
    }

    private static bool ProtectedArea(Vector3 position) => BeyondSpatialIsolation.At(position);
    /// <summary>
    /// A null record is never protected; otherwise any one of prefab hash, PovAdapter management or
    /// position inside an isolated area is enough.
    /// </summary>
    private static bool Protected(ZDO? record) => record != null &&
        (Prefabs.Contains(record.GetPrefab()) || PovAdapter.IsManagedCreature(record) || ProtectedArea(record.GetPosition()));
    /// <summary>
    /// Players count as protected only by position. Other characters also match through their ZDO
    /// or their prefab name hash, which covers bodies whose network view has no ZDO. Unity's
    /// overloaded null check also treats destroyed objects as null.
    /// </summary>
    private static bool Protected(Character body) => body != null && (ProtectedArea(body.transform.position) ||
        (!body.IsPlayer() && ((body.GetComponent<ZNetView>() is ZNetView view && Protected(view.GetZDO())) ||
         Prefabs.Contains(Utils.GetPrefabName(body.gameObject).GetStableHashCode()))));
    /// <summary>
    /// Covers parts such as drops, ragdolls and animation events: the owning Character decides
    /// first, then the component's own position.
    /// </summary>
    private static bool Protected(Component component) =>
        component != null && (Protected(component.GetComponentInParent<Character>()) || ProtectedArea(component.transform.position));

    private static void RegisterCreatureHooks()
    {
        // Each HudData field must exist with exactly the expected type, or initialization stops
        // with MissingFieldException.
        FieldInfo HudField(string name, Type expected) =>
            HudType.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                is FieldInfo field && field.FieldType == expected ? field
                : throw new MissingFieldException("EnemyHud.HudData", name);
        _attackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        _lastHit = AccessTools.Field(typeof(Character), "m_lastHit");
        // The reflected native fields are checked by type up front, so AttackCharacter and LastHit
        // can cast without further checks.
        if (_attackCharacter?.FieldType != typeof(Humanoid) || _lastHit?.FieldType != typeof(HitData))
            throw new MissingFieldException("Unsupported native Attack/Character field contract.");
        _hudCharacter = HudField("m_character", typeof(Character));
        _hudLevel2 = HudField("m_level2", typeof(RectTransform));
        _hudLevel3 = HudField("m_level3", typeof(RectTransform));
        var entry = SlsType("StarLevelSystem.common.DataObjects+CharacterCacheEntry");
        // Builds the exact Dictionary<string, ModifierType> type that appears in several SLS
        // signatures, since that enum type is only reachable through reflection.
        var modifiers = typeof(Dictionary<,>).MakeGenericType(typeof(string), SlsType("StarLevelSystem.common.DataObjects+ModifierType"));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupPatches+CreatureCharacterExtension", "Postfix", typeof(void), typeof(Character)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl", "CreatureSetup", typeof(void), typeof(Character), typeof(int), typeof(bool), typeof(float), modifiers, typeof(List<string>)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl", "CreatureSpawnerSetup", typeof(void), typeof(Character), typeof(int), typeof(bool), typeof(float), modifiers, typeof(List<string>)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl", "RunCharacterSetup", typeof(bool), typeof(Character), entry), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupQueue", "Enqueue", typeof(bool), typeof(Character), typeof(int), typeof(bool), typeof(float), modifiers, typeof(List<string>)), nameof(SkipActor));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "GetAndSetLocalCache", entry, typeof(Character), typeof(int), modifiers, typeof(List<string>), typeof(bool)), nameof(SkipActor));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "GetCacheEntry", entry, typeof(Character)), nameof(SkipActor));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "GetCacheEntry", entry, typeof(ZDOID)), nameof(SkipCacheId));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "RetrieveStoredCreatureFromCache", entry, typeof(Character)), nameof(SkipActor));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "StartZOwnerCreatureRoutines", typeof(void), typeof(Character), entry, typeof(bool)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.Spawnrate", "CheckSetApplySpawnrate", typeof(bool), typeof(Character), entry), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.LevelSystem.LevelSelection", "SetAndUpdateCharacterLevel", typeof(void), typeof(Character), typeof(int)), nameof(SkipActor));
        // The callback hooks below target SLS's own bool Prefix methods. Their handlers report
        // true, the value a Harmony prefix uses to let the wrapped method continue, so the game's
        // native logic still runs for Beyond creatures.
        Register(Need("StarLevelSystem.modules.Damage.DamagePatches+ModifyDamagePerLevel", "Prefix", typeof(bool), typeof(Attack), typeof(float).MakeByRefType()), nameof(SkipAttackCallback));
        Register(Need("StarLevelSystem.modules.Damage.DamagePatches+CharacterDamageModificationApply", "Prefix", typeof(void), typeof(HitData), typeof(Character)), nameof(SkipDamageCallback));
        foreach (var multiplayer in new[] { "MultiplayerHealthMod", "MultiplayerDamageMod" })
            Register(Need("StarLevelSystem.modules." + multiplayer + "+PatchPerPlayerDamageScaling", "Prefix", typeof(bool), typeof(Game), typeof(Vector3), typeof(float).MakeByRefType()), nameof(SkipMultiplayerCallback));
        Register(Need("StarLevelSystem.modules.AnimationAndSpeed.AnimationSpeedPatches+ModifyCharacterAnimationSpeed", "Postfix", typeof(void), typeof(CharacterAnimEvent)), nameof(SkipAnimationCallback));
        Register(Need("StarLevelSystem.modules.Sizes.SizePatches+ModifyRagdoll", "Postfix", typeof(void), typeof(Character), typeof(Ragdoll)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.Sizes.SizePatches+ApplyStoredRagdollLook", "Postfix", typeof(void), typeof(Ragdoll)), nameof(SkipComponent));
        Register(Need("StarLevelSystem.modules.Sizes.SizePatches+VisualEquipmentScaleToFit", "Postfix", typeof(void), typeof(VisEquipment), typeof(Transform), typeof(GameObject)), nameof(SkipComponent));
        Register(Need("StarLevelSystem.modules.UI.UIPatches+DisableVanillaStarsByDefault", "Postfix", typeof(void), typeof(EnemyHud), typeof(Character), typeof(bool)), nameof(SkipHudShow));
        Register(Need("StarLevelSystem.modules.UI.UIHudControl", "UpdateHudForAllLevels", typeof(void), HudType), nameof(BeyondHud));
        Register(Need("StarLevelSystem.modules.UI.UIPatches+DisplayCreatureNameChanges", "Prefix", typeof(bool), typeof(Character), typeof(string).MakeByRefType()), nameof(SkipNameCallback));
        // Picks up every public static API mutator whose first parameter is a Character and whose
        // name begins with one of six verbs. Methods with no parameters or another first parameter
        // are ignored.
        foreach (var method in SlsType("StarLevelSystem.modules.APIReciever").GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            var parameters = method.GetParameters();
            if (parameters.Length == 0 || parameters[0].ParameterType != typeof(Character)) continue;
            if (!(method.Name.StartsWith("Update", StringComparison.Ordinal) || method.Name.StartsWith("Set", StringComparison.Ordinal) ||
                method.Name.StartsWith("Add", StringComparison.Ordinal) || method.Name.StartsWith("Apply", StringComparison.Ordinal) ||
                method.Name.StartsWith("Remove", StringComparison.Ordinal) || method.Name.StartsWith("Clear", StringComparison.Ordinal)))
                continue;
            // A matching mutator with a non-bool result stops initialization rather than staying
            // unpatched. SkipActor then makes a blocked call report false, the default result.
            if (method.ReturnType != typeof(bool)) throw new MissingMethodException("Unsupported SLS creature mutation: " + method.Name);
            Register(method, nameof(SkipActor));
        }
    }

    /// <summary>
    /// When a prefix returns false, Harmony skips the target and leaves its default result: false
    /// for bool targets, a null cache entry, or nothing for void methods.
    /// </summary>
    private static bool SkipActor(Character __0) =>
        !Protected(__0);
    private static bool SkipComponent(Component __0) =>
        !Protected(__0);
    private static bool SkipCacheId(ZDOID __0) =>
        !Protected(ZDOMan.instance?.GetZDO(__0));
    private static bool SkipAttackCallback(Attack __0, ref bool __result)
    {
        if (!Protected(AttackCharacter(__0))) return true;
        __result = true;
        return false;
    }
    private static bool SkipNameCallback(Character __0, ref bool __result)
    {
        if (!Protected(__0)) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// SLS damage changes are skipped when either the struck character or the attacker belongs to
    /// Beyond.
    /// </summary>
    private static bool SkipDamageCallback(HitData __0, Character __1) => !Protected(__1) && !Protected(__0?.GetAttacker());
    /// <summary>
    /// Only the position argument is checked, since per-player scaling has no creature to inspect.
    /// </summary>
    private static bool SkipMultiplayerCallback(Vector3 __1, ref bool __result)
    {
        if (!ProtectedArea(__1)) return true;
        __result = true;
        return false;
    }
    private static bool SkipAnimationCallback(CharacterAnimEvent __0) => !Protected(__0);
    private static bool SkipHudShow(Character __1) => !Protected(__1);
    /// <summary>
    /// Replaces SLS's star update for a Beyond creature with the native two-marker view: at level 2
    /// only m_level2 shows, at level 3 only m_level3, and at level 1 or 5 both are hidden.
    /// Returning false stops SLS from redrawing them.
    /// </summary>
    private static bool BeyondHud(object __0)
    {
        // __0 is the native HudData object; a null one or an unreadable character falls through to
        // SLS.
        var character = __0 == null ? null : _hudCharacter?.GetValue(__0) as Character;
        if (!Protected(character)) return true;
        var level = character!.GetLevel();
        if (_hudLevel2?.GetValue(__0) is RectTransform two) two.gameObject.SetActive(level == 2);
        if (_hudLevel3?.GetValue(__0) is RectTransform three) three.gameObject.SetActive(level == 3);
        return false;
    }

    private static void RegisterPov()
    {
        // Computed before any Pov hook is registered, because PovEnterScope and ForeignLevelsFor
        // read it on every call.
        _povHasOtherForeignLevels = PovOtherForeignLevels();
        Register(PovNeed("PassiveTree.CreatureStars", "get_ForeignLevels", typeof(bool)), nameof(PovForeignLevels));
        // Each scoped Pov method pairs a first-priority prefix that enters PovScope with a
        // finalizer that restores it, so PovForeignLevels and PovForeignStars answer false only
        // while such a call is in progress.
        Register(PovNeed("PassiveTree.RarityRoll", "HealthFactor", typeof(float), typeof(Character)), nameof(PovCharacterScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.CreatureStars", "OwnStars", typeof(bool), typeof(Character)), nameof(PovCharacterScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityRoll", "Sync", typeof(void), typeof(Character)), nameof(PovCharacterScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityRoll", "RollStars", typeof(void), typeof(Character), typeof(int)), nameof(PovCharacterScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.BossStars", "Roll", typeof(void), typeof(Character)), nameof(PovCharacterScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.CreatureStars+Attack_GetLevelDamageFactor", "Postfix", typeof(void), typeof(Attack), typeof(float).MakeByRefType()), nameof(PovAttackScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityHud", "Icons", typeof(void), HudType, typeof(Character)), nameof(PovHudScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityHud", "Why", typeof(string), HudType, typeof(Character)), nameof(PovHudScope), finalizer: nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityHud", "ForeignStars", typeof(bool), typeof(GameObject)), nameof(PovForeignStars));
    }

    /// <summary>
    /// Answers as CreatureStars.ForeignLevels would, except that it is false for a protected
    /// creature while isolation is active and no other level plugin owns foreign levels. With
    /// Active false, the getter's value is returned unchanged.
    /// </summary>
    internal static bool ForeignLevelsFor(Character? creature) => (!Active || _povHasOtherForeignLevels || !Protected(creature)) && PassiveTree.CreatureStars.ForeignLevels;
    [HarmonyPriority(Priority.First)]
    private static void PovCharacterScope(Character __0, out Beyond.Core.NestedIsolationContext.State __state) =>
        __state = PovEnterScope(__0);

    [HarmonyPriority(Priority.First)]
    private static void PovAttackScope(Attack __0, out Beyond.Core.NestedIsolationContext.State __state) =>
        __state = PovEnterScope(AttackCharacter(__0));

    [HarmonyPriority(Priority.First)]
    private static void PovHudScope(Character __1, out Beyond.Core.NestedIsolationContext.State __state) =>
        __state = PovEnterScope(__1);

    private static Beyond.Core.NestedIsolationContext.State PovEnterScope(Character? character) =>
        PovScope.Enter(Active && !_povHasOtherForeignLevels && Protected(character));

    /// <summary>
    /// Harmony runs the finalizer also when the method throws. Restoring here keeps the scope from
    /// outliving the call, and returning the same exception rethrows it unchanged.
    /// </summary>
    private static Exception? PovScopeFinalizer(Exception? __exception, Beyond.Core.NestedIsolationContext.State __state)
    {
        __state.Restore();
        return __exception;
    }
    /// <summary>
    /// Outside a scoped call the getter runs normally; inside one, foreign levels read as absent.
    /// </summary>
    private static bool PovForeignLevels(ref bool __result) { if (!PovScope.IsActive) return true; __result = false; return false; }
    private static bool PovForeignStars(ref bool __result) { if (!PovScope.IsActive) return true; __result = false; return false; }
    /// <summary>
    /// Only static methods declared on the named PassiveTree type qualify, with the exact
    /// parameters and return type and no open generic definition.
    /// </summary>
    private static MethodInfo PovNeed(string typeName, string methodName, Type result, params Type[] parameters) =>
        (typeof(PassiveTree.CreatureStars).Assembly.GetType(typeName, false) ?? throw new TypeLoadException(typeName))
        .GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly, null, parameters, null)
        is not MethodInfo method || method.ReturnType != result || method.IsGenericMethodDefinition
            ? throw new MissingMethodException(typeName, methodName) : method;

    private static bool PovOtherForeignLevels()
    {
        // Binding a typed delegate fails at once if the method does not have the expected
        // signature.
        var managerOwns = (Func<PluginInfo, bool>)Delegate.CreateDelegate(typeof(Func<PluginInfo, bool>),
            PovNeed("PassiveTree.CreatureStars", "CreatureManagerOwnsLevels", typeof(bool), typeof(PluginInfo)));
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            // Joins GUID and name in lower case for substring matching; a plugin with missing
            // metadata yields " " and matches nothing.
            var identity = (info?.Metadata?.GUID + " " + info?.Metadata?.Name).ToLowerInvariant();
            // SLS itself is skipped, so it never counts as another foreign-level owner.
            if (identity.Contains("starlevelsystem")) continue;
            // Two name matches count outright; the third plugin counts only when
            // CreatureManagerOwnsLevels confirms it owns levels.
            if (identity.Contains("creaturelevelcontrol") || identity.Contains("creature level and loot") ||
                info is not null && identity.Contains("sighsorry.creaturemanager") && managerOwns.Invoke(info))
                return true;
        }
        return false;
    }

    private static void RegisterSideEffects()
    {
        Register(Need("StarLevelSystem.modules.Loot.LootPatches+ModifyLootPerLevelEffect", "Prefix", typeof(bool), typeof(List<KeyValuePair<GameObject, int>>).MakeByRefType(), typeof(CharacterDrop)), nameof(SlsLootOverride));
        Register(Need("StarLevelSystem.modules.Loot.LootPatches+DropItemsPerformancePatch", "Prefix", typeof(bool), typeof(CharacterDrop), typeof(List<KeyValuePair<GameObject, int>>), typeof(Vector3), typeof(float), typeof(bool)), nameof(SlsDropPerformance));
        Register(Need("StarLevelSystem.Modifiers.Lootbags+CreatureLootMultiplied", "Postfix", typeof(void), typeof(CharacterDrop), typeof(List<KeyValuePair<GameObject, int>>)), nameof(SlsDropCallback));
        Register(Need("StarLevelSystem.Modifiers.Splitter+CharacterOnDeath", "Prefix", typeof(void), typeof(Character)), nameof(SlsCharacterSideEffect));
        Register(Need("StarLevelSystem.Modifiers.Summoner+SLSSummoner", "SpawnCreaturesBatch", typeof(void)), nameof(SlsComponentSideEffect));
        // The native drop generator gets three hooks: a prefix that opens _dropScope for protected
        // drops, a postfix that caps amounts and a finalizer that closes the scope.
        Register(typeof(CharacterDrop).GetMethod(nameof(CharacterDrop.GenerateDropList), Type.EmptyTypes) ??
            throw new MissingMethodException("CharacterDrop.GenerateDropList()"),
            nameof(SlsDropScope), nameof(SlsNativeDropBound), nameof(SlsDropScopeEnd));
        var lootStyle = "StarLevelSystem.modules.Loot.LootPatches+CalculateLootPerLevelStyle";
        Register(Need(lootStyle, "DetermineLootScale", typeof(int), typeof(Character)), nameof(SlsNativeLootScale));
        // These SLS overrides are answered inside _dropScope, so a Beyond drop list is built with
        // the native inputs rather than SLS scaling.
        Register(Need(lootStyle, "OverrideLootScalingEnabler", typeof(bool), typeof(bool)), nameof(SlsNativeLootSwitch));
        Register(Need(lootStyle, "OverrideLevelMultiplierNotAmount", typeof(bool), typeof(bool)), nameof(SlsNativeLootSwitch));
        Register(Need(lootStyle, "ChanceScaleOverride", typeof(float), typeof(int)), nameof(SlsNativeLootChance));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisPatches+NemesisCreateNemesisFromPlayerKillers", "PlayerDiedCreateNemesis", typeof(void), typeof(Player)), nameof(SlsNemesisPlayerDeath));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisPatches+TrackPlayerDamage", "Prefix", typeof(void), typeof(HitData), typeof(Character)), nameof(SlsNemesisDamage));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisPatches+TrackPlayerDeathAndBossKills", "Prefix", typeof(void), typeof(Character)), nameof(SlsCharacterSideEffect));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisActions", "NemesisRandomSpawner", typeof(void), typeof(Character)), nameof(SlsNemesisRandomSpawn));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisManager", "CheckAndUpdateNemesis", typeof(void)), nameof(SlsNemesisManager));
        var miniboss = SlsType("StarLevelSystem.common.DataObjects+NemesisMiniboss");
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl", "PlaceSpawner", typeof(void), miniboss, typeof(Vector3), typeof(Heightmap.Biome)), nameof(SlsPositionSideEffect));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl", "SpawnMinibossGroup", typeof(void), miniboss, typeof(Vector3), typeof(Heightmap.Biome), typeof(int), typeof(string)), nameof(SlsPositionSideEffect));
        var raid = SlsType("StarLevelSystem.common.DataObjects+RaidDefinition");
        Register(Need("StarLevelSystem.modules.Raids.RaidControl", "CanStartRaidAt", typeof(bool), typeof(Vector3), typeof(string).MakeByRefType()), nameof(SlsRaidAdmission));
        Register(Need("StarLevelSystem.modules.Raids.RaidControl", "StartRaidRunner", typeof(void), raid, typeof(Vector3)), nameof(SlsPositionSideEffect));
        Register(Need("StarLevelSystem.modules.Raids.RaidControl", "StartNetworkedRaidForPeer", typeof(bool), raid, typeof(Vector3), typeof(ZNetPeer)), nameof(SlsPositionSideEffect));
        Register(Need("StarLevelSystem.modules.Raids.RaidRunner", "StartRaid", typeof(void), raid, typeof(Player)), nameof(SlsComponentSideEffect));
        Register(Need("StarLevelSystem.modules.Raids.RaidRunner", "Update", typeof(void)), nameof(SlsComponentSideEffect));
        // Passed as the postfix, so SLS fills the list first and SlsResetObjects then filters it.
        Register(Need("StarLevelSystem.modules.LocationReset.ZoneObjects", "FindObjects", typeof(void), typeof(Vector2s), typeof(List<ZDO>)), null, nameof(SlsResetObjects));
        Register(Need("StarLevelSystem.modules.LocationReset.ResetTargets", "DestroyZdo", typeof(void), typeof(ZDO)), nameof(SlsResetDestroy));
    }

    private static bool SlsLootOverride(CharacterDrop? __1, ref bool __result)
    {
        if (!Protected(__1)) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// Skips the SLS drop path for a Beyond drop or any drop inside an isolated area; reporting
    /// true lets the native drop go ahead.
    /// </summary>
    private static bool SlsDropPerformance(CharacterDrop? __0, Vector3 __2, ref bool __result)
    {
        if (!(Protected(__0) || ProtectedArea(__2))) return true;
        __result = true;
        return false;
    }
    private static bool SlsDropCallback(CharacterDrop? __0) => !Protected(__0);
    private static bool SlsCharacterSideEffect(Character? __0) => !Protected(__0);
    private static bool SlsComponentSideEffect(Component __instance) => !Protected(__instance);
    private static bool SlsPositionSideEffect(Vector3 __1) => !ProtectedArea(__1);
    /// <summary>
    /// Higher Harmony priority runs earlier, so the scope is already open when priority First
    /// prefixes on GenerateDropList run.
    /// </summary>
    [HarmonyPriority(Priority.First + 10)]
    private static void SlsDropScope(CharacterDrop? __instance, out Beyond.Core.NestedIsolationContext.State __state) =>
        __state = _dropScope.Enter(Protected(__instance));
    private static Exception? SlsDropScopeEnd(Exception? __exception, Beyond.Core.NestedIsolationContext.State __state)
    {
        __state.Restore();
        return __exception;
    }
    /// <summary>
    /// Acts only on lists built inside _dropScope: an entry of 250 becomes 100, and one of 100 or
    /// less is kept.
    /// </summary>
    private static void SlsNativeDropBound(List<KeyValuePair<GameObject, int>>? __result)
    {
        // A null list, for example after the generator threw, is left alone.
        if (!_dropScope.IsActive || __result == null) return;
        for (var index = 0; index < __result.Count; index++)
            if (__result[index].Value > 100) __result[index] = new(__result[index].Key, 100);
    }
    private static bool SlsNativeLootScale(Character? __0, ref int __result)
    {
        if (!Protected(__0)) return true;
        // Doubles per level above one: level 1 gives 1, level 3 gives 4. Level 0 gives 0.5, which
        // truncates to 0 and is raised to 1.
        __result = Mathf.Max(1, (int)Mathf.Pow(2f, __0!.GetLevel() - 1)); return false;
    }
    private static bool SlsNativeLootSwitch(bool __0, ref bool __result)
    { if (!_dropScope.IsActive) return true; __result = __0; return false; }
    private static bool SlsNativeLootChance(int __0, ref float __result)
    { if (!_dropScope.IsActive) return true; __result = __0; return false; }
    private static bool SlsNemesisPlayerDeath(Player? __0)
        => __0 == null || (!Protected(__0) && !Protected(LastHit(__0)?.GetAttacker()));
    private static bool SlsNemesisDamage(HitData __0, Character __1) => !Protected(__1) && !Protected(__0?.GetAttacker());
    private static bool SlsNemesisRandomSpawn(Character __0) => !Protected(__0);
    /// <summary>
    /// Also skipped when the local player is in an isolated area; with no local player only the
    /// component is checked.
    /// </summary>
    private static bool SlsNemesisManager(Component __instance) => !Protected(__instance) && !Protected(Player.m_localPlayer);
    private static bool SlsRaidAdmission(Vector3 __0, ref string __1, ref bool __result)
    {
        // Inside a Beyond area the raid is refused, and the out string tells SLS why.
        if (!ProtectedArea(__0)) return true;
        __1 = "Beyond owns this encounter area"; __result = false; return false;
    }
    private static void SlsResetObjects(List<ZDO> __1)
    {
        // Runs backwards so that RemoveAt never shifts an entry that has not been checked yet.
        for (var index = __1.Count - 1; index >= 0; index--)
            if (Protected(__1[index])) __1.RemoveAt(index);
    }
    private static bool SlsResetDestroy(ZDO __0) => !Protected(__0);

    /// <summary>
    /// True when another plugin owns foreign levels; Pov scoping then stays off, and
    /// ForeignLevelsFor always defers to the PassiveTree getter.
    /// </summary>
    private static bool _povHasOtherForeignLevels;
    private static readonly Beyond.Core.NestedIsolationContext PovScope = new();
    private static readonly Beyond.Core.NestedIsolationContext _dropScope = new();
    /// <summary>
    /// Resolved again on every read and throws if the nested type is missing, so the first HudField
    /// call or Need call fails initialization.
    /// </summary>
    private static Type HudType => typeof(EnemyHud).GetNestedType("HudData", BindingFlags.NonPublic) ?? throw new TypeLoadException("EnemyHud.HudData");
    private static FieldInfo? _hudCharacter, _hudLevel2, _hudLevel3;
    private static FieldInfo? _attackCharacter, _lastHit;
    private static Character? AttackCharacter(Attack? attack) => attack == null ? null :
        _attackCharacter?.GetValue(attack) as Character;
    private static HitData? LastHit(Character? character) => character == null ? null :
        _lastHit?.GetValue(character) as HitData;
    /// <summary>
    /// Looks up private static handlers of this class by name. A misspelled handler throws while
    /// Initialize is patching, which also lands in its catch block.
    /// </summary>
    internal static HarmonyMethod? Hm(string? name) => name == null ? null : new(typeof(StarLevelCompatibility).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)
         ?? throw new MissingMethodException(typeof(StarLevelCompatibility).FullName, name));
}
