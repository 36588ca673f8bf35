/*
 * Keeps the optional SLS plugin's creature, loot, nemesis, raid, location-reset and HUD logic away
 * from Beyond's own creatures and areas, and scopes PassiveTree's star hooks the same way.
 * Initialize resolves each SLS and PassiveTree target by exact signature into the Hooks list and
 * fills Prefabs with stable prefab hashes. Only then does it patch the whole list with Harmony, so
 * a changed signature aborts before any patch is applied. Most handlers ask the Protected
 * overloads or ProtectedArea whether to let the target run or to skip it with a neutral result.
 * Dispose unpatches and clears the shared state, and any failure during setup rolls back and
 * blocks Beyond starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>
/// All state is static, so Initialize and Dispose act on one shared set of hooks for the whole
/// process.
/// </summary>
internal static class StarLevelCompatibility
{
    /// <summary>
    /// Key looked up in Chainloader.PluginInfos; if it is absent, Initialize returns and nothing is
    /// patched.
    /// </summary>
    internal const string PluginGuid = "MidnightsFX.StarLevelSystem";
    /// <summary>
    /// Stays empty until setup fails; it then holds the message passed to BlockStarts.
    /// </summary>
    internal static string BlockReason { get; private set; } = "";
    /// <summary>
    /// Set only after every queued hook was patched; Dispose and failed setup clear it, and
    /// ForeignLevelsFor and PovEnterScope read it.
    /// </summary>
    internal static bool Active { get; private set; }
    internal static string Status { get; private set; } = "StarLevelSystem: absent (optional).";

    /// <summary>
    /// Assembly of the loaded SLS plugin; SlsType resolves every SLS type from it and throws once
    /// Dispose has cleared it.
    /// </summary>
    private static Assembly? _assembly;
    private static Harmony? _harmony;
    /// <summary>
    /// Null when no public API could be bound; the legacy fingerprint check then applies, and
    /// SetCreatureExcluded is hooked like any other mutation.
    /// </summary>
    private static StarLevelPublicApi<Character, ZDO, Vector3>? _publicApi;
    /// <summary>
    /// The three HudData fields are resolved and type-checked by HudField; BeyondHud reads them.
    /// </summary>
    private static FieldInfo? _hudCharacter;
    private static FieldInfo? _hudLevel2;
    private static FieldInfo? _hudLevel3;
    private static FieldInfo? _attackCharacter;
    private static FieldInfo? _lastHit;
    /// <summary>
    /// Computed once in RegisterPov; when true, POV scopes never activate and ForeignLevelsFor
    /// passes PassiveTree's flag through.
    /// </summary>
    private static bool _povHasOtherForeignLevels;
    /// <summary>
    /// Every target with its handler names, collected before any patch is applied; Register rejects
    /// a second entry for the same target.
    /// </summary>
    private static readonly List<(MethodBase Original, string? Prefix, string? Postfix, string? Finalizer)> Hooks = [];
    /// <summary>
    /// Stable hash codes of Beyond prefabs, compared both with ZDO.GetPrefab and with the hashed
    /// prefab name of a live object.
    /// </summary>
    private static readonly HashSet<int> Prefabs = [];

    /// <summary>
    /// Re-resolved on every access and throws rather than returning null, so the null-conditional
    /// uses further down never actually see null.
    /// </summary>
    private static Type? HudType => typeof(EnemyHud).GetNestedType("HudData", BindingFlags.NonPublic) ?? throw new TypeLoadException("EnemyHud.HudData");
    /// <summary>
    /// Reads Attack.m_character by reflection; yields null for a null attack or while the field is
    /// unresolved.
    /// </summary>
    private static Character? AttackCharacter(Attack? attack) =>
        attack == null ? null : _attackCharacter?.GetValue(attack) as Character;
    private static HitData? LastHit(Character? character) =>
        character == null ? null : _lastHit?.GetValue(character) as HitData;

    internal static void Initialize(ManualLogSource log)
    {
        // An absent plugin is not an error: Active stays false and Status keeps its default text.
        if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out var plugin)) return;
        try
        {
            _assembly = plugin.Instance.GetType().Assembly;
            // GetType with false returns null instead of throwing when the receiver type is
            // missing; a null result from Bind selects the legacy path below.
            _publicApi = StarLevelPublicApi<Character, ZDO, Vector3>.Bind(_assembly.GetType(
                "StarLevelSystem.modules.APIReciever", false));
            if (_publicApi == null)
            {
                // Without the public API, the assembly fingerprint must be one listed in
                // StarLevelContracts; any other value throws into the catch below and blocks
                // Beyond.
                var contract = OptionalAssemblyContract.Fingerprint(_assembly, "StarLevelSystem.StarLevelSystem");
                if (!StarLevelContracts.Contains(contract))
                    throw new NotSupportedException("Changed legacy SLS executable contract " + contract +
                                                   "; compatibility review required.");
                log.LogInfo("StarLevelSystem " + plugin.Metadata.Version +
                            " legacy executable contract: " + contract);
            }

            // Prefabs must be filled before patching, because every patched handler reads it
            // through Protected.
            foreach (var creature in RiftEncounterCatalogue.Creatures)
                Prefabs.Add(World.RiftCreatures.PrefabFor(creature).GetStableHashCode());
            foreach (var creature in World.BossFloorDefinition.Creatures) Prefabs.Add(creature.Hash);
            foreach (var conclave in ConclaveRoster.All)
                Prefabs.Add(conclave.Prefab.GetStableHashCode());
            foreach (var prefab in new[]
                     {
                         "mellarel.beyond.trial_greydwarf",
                         "mellarel.beyond.trial_troll",
                         "mellarel.beyond.trial_bear",
                         "mellarel.beyond.trial_goblin",
                         "mellarel.beyond.quest.fuling_melee",
                         "mellarel.beyond.quest.fuling_spear",
                         "Beyond_VoidEidolon",
                         "Beyond_Riftstalker",
                         "Beyond_HollowCantor",
                         "Beyond_VoidBlob",
                         "Beyond_Odin",
                         "Beyond_OdinRaven",
                         "Beyond_OdinValkyrie",
                         "Beyond_Balrog",
                         "Beyond_PlayerReflection",
                     }) Prefabs.Add(prefab.GetStableHashCode());
            // The three Register passes only resolve and queue targets, so a missing or changed
            // member throws here before Harmony touches anything. RegisterCreatureHooks must run
            // after the public API binding because it checks _publicApi.
            RegisterCreatureHooks();
            RegisterSideEffects();
            RegisterPov();
            _harmony = new Harmony("mellarel.beyond.starlevelsystem");
            // Guard turns each handler name into a HarmonyMethod and leaves null names as empty
            // slots. If patching stops partway, Dispose in the catch unpatches whatever was
            // already applied.
            foreach (var hook in Hooks)
                _harmony.Patch(original: hook.Original, prefix: Guard(hook.Prefix),
                    postfix: Guard(hook.Postfix), finalizer: Guard(hook.Finalizer));
            // Hands SLS Beyond's exclusion tests: the creature feature value, an area test that
            // ignores its second argument, and the ZDO test.
            _publicApi?.Register("mellarel.beyond", PublicCreatureFeatures,
                static (position, _) => ProtectedArea(position), static zdo => Protected(zdo));
            Active = true;
            Status = "StarLevelSystem " + plugin.Metadata.Version +
                     ": isolated from Beyond; outdoor behavior retained (" +
                     Hooks.Count + " hooks)." + (_publicApi == null ? ""
                         : " Public exclusion API " + _publicApi.ApiVersion + "; dynamic safeguards retained.");
            log.LogInfo(Status);
        }
        catch (Exception exception)
        {
            // Rollback runs first so no hook stays active; a rollback failure is logged, and the
            // block is still applied.
            try { Dispose(); }
            catch (Exception rollback) { log.LogError("StarLevelSystem compatibility cleanup failed: " + rollback); }
            BlockReason = "This StarLevelSystem build needs a Beyond compatibility update before opening Beyond.";
            Status = BlockReason;
            log.LogError(Status + " " + exception.GetBaseException());
            BeyondPlugin.Instance?.Runtime?.BlockStarts(BlockReason);
        }
    }

    internal static void Dispose()
    {
        // Fields are cleared before cleanup runs, so even a throwing UnpatchSelf leaves the class
        // inactive and unbound.
        Active = false;
        var publicApi = _publicApi;
        _publicApi = null;
        var harmony = _harmony;
        _harmony = null;
        List<Exception>? cleanupFailures = null;
        // Each cleanup step is attempted even when the previous one threw; failures are gathered
        // and rethrown together only after the lists are cleared.
        try { publicApi?.Dispose(); }
        catch (Exception exception) { (cleanupFailures ??= []).Add(exception); }
        try { harmony?.UnpatchSelf(); }
        catch (Exception exception) { (cleanupFailures ??= []).Add(exception); }
        // Clearing Hooks lets a later Initialize queue the same targets without tripping the
        // duplicate check.
        Hooks.Clear();
        Prefabs.Clear();
        _assembly = null;
        if (cleanupFailures != null)
            throw new AggregateException("SLS compatibility cleanup failed.", cleanupFailures);
    }

    /// <summary>
    /// GetType with throwOnError true raises for a missing type name; the null check only covers a
    /// cleared assembly.
    /// </summary>
    private static Type SlsType(string name) => _assembly?.GetType(name, true) ??
                                                throw new InvalidOperationException("SLS assembly is unavailable.");
    /// <summary>
    /// Binds to exactly one SLS method by name and parameter types, of any visibility, static or
    /// instance, then rechecks return type, genericity and the exact parameter list. Any mismatch
    /// throws MissingMethodException, which aborts Initialize; for example, if CreatureSetup gained
    /// a seventh parameter, GetMethod finds nothing and Beyond is blocked.
    /// </summary>
    private static MethodInfo Need(string typeName, string methodName, Type result, params Type[] parameters)
    {
        MethodInfo method = SlsType(typeName).GetMethod(methodName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
            null, parameters, null)!;
        if (method == null! || method.ReturnType != result || method.ContainsGenericParameters ||
            !method.GetParameters().Select(static parameter => parameter.ParameterType).SequenceEqual(parameters))
            throw new MissingMethodException("Unsupported SLS " + typeName + "." + methodName + " contract.");
        return method;
    }

    /// <summary>
    /// Only queues the target with its handler names; Initialize patches the whole list later in
    /// one pass.
    /// </summary>
    private static void Register(MethodBase? target, string? prefix = null, string? postfix = null,
        string? finalizer = null)
    {
        if (Hooks.Any(hook => hook.Original == target))
            throw new InvalidOperationException("Duplicate SLS isolation target: " + target);
        Hooks.Add((target!, prefix, postfix, finalizer));
    }

    /// <summary>
    /// Handlers are looked up by name among this class's non-public static methods, so each must
    /// stay a private or internal static method here; a missing one throws before any patching.
    /// </summary>
    internal static HarmonyMethod? Guard(string? name) =>
        name == null
            ? null
            : new HarmonyMethod(typeof(StarLevelCompatibility).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static) ??
                                throw new MissingMethodException(typeof(StarLevelCompatibility).FullName, name));

    private static bool ProtectedArea(Vector3 position) => BeyondSpatialIsolation.At(position);

    /// <summary>
    /// A ZDO counts as Beyond's when its prefab hash is listed, PovAdapter manages it, or it lies
    /// in an isolated area; null never counts.
    /// </summary>
    private static bool Protected(ZDO? record) => record != null && (Prefabs.Contains(record.GetPrefab()) ||
        PovAdapter.IsManagedCreature(record) ||
        ProtectedArea(record.GetPosition()));

    /// <summary>
    /// The area test comes first and covers players too, so outside isolated areas a player is
    /// never protected. Other characters are checked by their ZDO and then by their object's prefab
    /// name, so an object without a ZNetView can still match by name.
    /// </summary>
    private static bool Protected(Character? body)
    {
        if (body == null) return false;
        if (ProtectedArea(body.transform.position)) return true;
        if (body.IsPlayer()) return false;
        if (body.GetComponent<ZNetView>() is { } view && Protected(view.GetZDO())) return true;
        return Prefabs.Contains(Utils.GetPrefabName(body.gameObject).GetStableHashCode());
    }

    /// <summary>
    /// A component counts when its owning Character does or when its own position lies in an
    /// isolated area.
    /// </summary>
    private static bool Protected(Component? component) => component != null &&
                                                            (Protected(component.GetComponentInParent<Character>()) ||
                                                             ProtectedArea(component.transform.position));

    /// <summary>
    /// Returns 127 for Beyond creatures and 0 for null, players and anything else. Unlike Protected
    /// it ignores position, so a foreign creature standing in an isolated area still gets 0.
    /// Because &amp;&amp; binds tighter than ||, the prefab-name check still applies when the ZDO
    /// is null.
    /// </summary>
    private static int PublicCreatureFeatures(Character body)
    {
        if (body == null || body.IsPlayer()) return 0;
        var record = body.GetComponent<ZNetView>() is { } view ? view.GetZDO() : null;
        return record != null && (Prefabs.Contains(record.GetPrefab()) || PovAdapter.IsManagedCreature(record)) ||
               Prefabs.Contains(Utils.GetPrefabName(body.gameObject).GetStableHashCode())
            ? 127
            : 0;
    }

    /// <summary>
    /// Validates the reflected game fields, then queues SLS setup, cache, level, damage, animation,
    /// size, HUD and name hooks, plus every matching mutation method of the receiver type.
    /// </summary>
    private static void RegisterCreatureHooks()
    {
        // Rejects a missing field or one of another type, so BeyondHud's reads can rely on the
        // types checked here.
        FieldInfo HudField(string name, Type expected)
        {
            FieldInfo field = HudType?.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!;
            if (field == null || field.FieldType != expected)
                throw new MissingFieldException("EnemyHud.HudData", name);
            return field;
        }

        _attackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        _lastHit = AccessTools.Field(typeof(Character), "m_lastHit");
        // The handlers cast to these exact field types; a changed type aborts setup instead of
        // failing later inside a patch.
        if (_attackCharacter?.FieldType != typeof(Humanoid) || _lastHit?.FieldType != typeof(HitData))
            throw new MissingFieldException("Unsupported native Attack/Character field contract.");
        _hudCharacter = HudField("m_character", typeof(Character));
        _hudLevel2 = HudField("m_level2", typeof(RectTransform));
        _hudLevel3 = HudField("m_level3", typeof(RectTransform));
        // These SLS types appear in several signatures below; the modifier dictionary type is
        // built at runtime because its value type lives in the SLS assembly.
        Type cache = SlsType("StarLevelSystem.common.DataObjects+CharacterCacheEntry");
        Type modifiers = typeof(Dictionary<,>).MakeGenericType(typeof(string), SlsType("StarLevelSystem.common.DataObjects+ModifierType"));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupPatches+CreatureCharacterExtension", "Postfix", typeof(void), typeof(Character)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl", "CreatureSetup", typeof(void), typeof(Character), typeof(int), typeof(bool), typeof(float), modifiers, typeof(List<string>)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl", "CreatureSpawnerSetup", typeof(void), typeof(Character), typeof(int), typeof(bool), typeof(float), modifiers, typeof(List<string>)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl", "RunCharacterSetup", typeof(bool), typeof(Character), cache), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.CreatureSetup.CreatureSetupQueue", "Enqueue", typeof(bool), typeof(Character), typeof(int), typeof(bool), typeof(float), modifiers, typeof(List<string>)), nameof(SkipActor));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "GetAndSetLocalCache", cache, typeof(Character), typeof(int), modifiers, typeof(List<string>), typeof(bool)), nameof(SkipActor));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "GetCacheEntry", cache, typeof(Character)), nameof(SkipActor));
        // This overload is keyed by ZDOID, so SkipCacheId looks up the ZDO before testing it.
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "GetCacheEntry", cache, typeof(ZDOID)), nameof(SkipCacheId));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "RetrieveStoredCreatureFromCache", cache, typeof(Character)), nameof(SkipActor));
        Register(Need("StarLevelSystem.Data.CompositeLazyCache", "StartZOwnerCreatureRoutines", typeof(void), typeof(Character), cache, typeof(bool)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.Spawnrate", "CheckSetApplySpawnrate", typeof(bool), typeof(Character), cache), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.LevelSystem.LevelSelection", "SetAndUpdateCharacterLevel", typeof(void), typeof(Character), typeof(int)), nameof(SkipActor));
        // For a protected creature these bool-returning SLS methods named Prefix are made to
        // return true without running their bodies.
        Register(Need("StarLevelSystem.modules.Damage.DamagePatches+ModifyDamagePerLevel", "Prefix", typeof(bool), typeof(Attack), typeof(float).MakeByRefType()), nameof(SkipAttackCallback));
        Register(Need("StarLevelSystem.modules.Damage.DamagePatches+CharacterDamageModificationApply", "Prefix", typeof(void), typeof(HitData), typeof(Character)), nameof(SkipDamageCallback));
        // Both scaling classes share one signature and one handler, which tests only the position
        // argument.
        foreach (string patch in (string[])["MultiplayerHealthMod", "MultiplayerDamageMod"])
            Register(Need("StarLevelSystem.modules." + patch + "+PatchPerPlayerDamageScaling", "Prefix", typeof(bool), typeof(Game), typeof(Vector3), typeof(float).MakeByRefType()), nameof(SkipMultiplayerCallback));
        Register(Need("StarLevelSystem.modules.AnimationAndSpeed.AnimationSpeedPatches+ModifyCharacterAnimationSpeed", "Postfix", typeof(void), typeof(CharacterAnimEvent)), nameof(SkipAnimationCallback));
        Register(Need("StarLevelSystem.modules.Sizes.SizePatches+ModifyRagdoll", "Postfix", typeof(void), typeof(Character), typeof(Ragdoll)), nameof(SkipActor));
        Register(Need("StarLevelSystem.modules.Sizes.SizePatches+ApplyStoredRagdollLook", "Postfix", typeof(void), typeof(Ragdoll)), nameof(SkipComponent));
        Register(Need("StarLevelSystem.modules.Sizes.SizePatches+VisualEquipmentScaleToFit", "Postfix", typeof(void), typeof(VisEquipment), typeof(Transform), typeof(GameObject)), nameof(SkipComponent));
        Register(Need("StarLevelSystem.modules.UI.UIPatches+DisableVanillaStarsByDefault", "Postfix", typeof(void), typeof(EnemyHud), typeof(Character), typeof(bool)), nameof(SkipHudShow));
        Register(Need("StarLevelSystem.modules.UI.UIHudControl", "UpdateHudForAllLevels", typeof(void), HudType), nameof(BeyondHud));
        Register(Need("StarLevelSystem.modules.UI.UIPatches+DisplayCreatureNameChanges", "Prefix", typeof(bool), typeof(Character), typeof(string).MakeByRefType()), nameof(SkipNameCallback));
        // Sweeps the receiver's public static methods whose first parameter is a Character and
        // whose name starts with one of six prefixes. For example, a Set method taking (Character,
        // int) and returning bool is hooked with SkipActor, while a Get method is left alone. A
        // matching method that does not return bool aborts setup.
        Type api = SlsType("StarLevelSystem.modules.APIReciever");
        foreach (MethodInfo method in api.GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            var parameters = method.GetParameters();
            if (parameters.Length == 0 || parameters[0].ParameterType != typeof(Character)) continue;
            if (!method.Name.StartsWith("Update", StringComparison.Ordinal) &&
                !method.Name.StartsWith("Set", StringComparison.Ordinal) &&
                !method.Name.StartsWith("Add", StringComparison.Ordinal) &&
                !method.Name.StartsWith("Apply", StringComparison.Ordinal) &&
                !method.Name.StartsWith("Remove", StringComparison.Ordinal) &&
                !method.Name.StartsWith("Clear", StringComparison.Ordinal)) continue;
            // With the public API bound, this exclusion entry point is left unhooked, so SkipActor
            // does not block it for protected creatures.
            if (_publicApi != null && method.Name == "SetCreatureExcluded" && !method.ContainsGenericParameters &&
                method.ReturnType == typeof(int) && parameters.Length == 2 &&
                parameters[1].ParameterType == typeof(int)) continue;
            if (method.ReturnType != typeof(bool))
                throw new MissingMethodException("Unsupported SLS creature mutation: " + method.Name);
            // A skipped call returns false, the default bool result.
            Register(method, nameof(SkipActor));
        }
    }

    /// <summary>
    /// Handlers bind arguments by position through __0 and __1; returning false skips the target
    /// method.
    /// </summary>
    private static bool SkipActor(Character __0) => !Protected(__0);
    private static bool SkipComponent(Component __0) => !Protected(__0);
    /// <summary>
    /// ZDOMan.instance may be null; Protected treats a null ZDO as unprotected, so the call then
    /// goes ahead.
    /// </summary>
    private static bool SkipCacheId(ZDOID __0) => !Protected(ZDOMan.instance?.GetZDO(__0));
    /// <summary>
    /// When the attack's character is protected, the SLS method returns true without running its
    /// body.
    /// </summary>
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
    /// Skips when either the hit character or the character that dealt the hit is Beyond's.
    /// </summary>
    private static bool SkipDamageCallback(HitData __0, Character __1) =>
        !Protected(__1) && !Protected(__0?.GetAttacker());
    /// <summary>
    /// Only the position decides; inside an isolated area the SLS method returns true without
    /// running.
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
    /// Replaces SLS's HUD update for Beyond creatures with a fixed marker rule: level 2 shows only
    /// m_level2, level 3 only m_level3, and any other level, such as 1 or 5, hides both. Null or
    /// unprotected HUD data falls through to SLS.
    /// </summary>
    private static bool BeyondHud(object? __0)
    {
        var creature = __0 == null ? null : _hudCharacter?.GetValue(__0) as Character;
        if (!Protected(creature)) return true;
        int level = creature!.GetLevel();
        if (_hudLevel2?.GetValue(__0!) is RectTransform level2) level2.gameObject.SetActive(level == 2);
        if (_hudLevel3?.GetValue(__0!) is RectTransform level3) level3.gameObject.SetActive(level == 3);
        return false;
    }

    /// <summary>
    /// Hooks PassiveTree star methods so that foreign-level checks read as false while a Beyond
    /// creature is processed. Scoped methods get an entering prefix and a finalizer; the two flag
    /// methods only read the scope.
    /// </summary>
    private static void RegisterPov()
    {
        // Must run before any scope can enter, since PovEnterScope reads this flag.
        _povHasOtherForeignLevels = PovOtherForeignLevels();
        Register(PovNeed("PassiveTree.CreatureStars", "get_ForeignLevels", typeof(bool)), nameof(PovForeignLevels));
        Register(PovNeed("PassiveTree.RarityRoll", "HealthFactor", typeof(float), typeof(Character)), nameof(PovCharacterScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.CreatureStars", "OwnStars", typeof(bool), typeof(Character)), nameof(PovCharacterScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityRoll", "Sync", typeof(void), typeof(Character)), nameof(PovCharacterScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityRoll", "RollStars", typeof(void), typeof(Character), typeof(int)), nameof(PovCharacterScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.BossStars", "Roll", typeof(void), typeof(Character)), nameof(PovCharacterScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.CreatureStars+Attack_GetLevelDamageFactor", "Postfix", typeof(void), typeof(Attack), typeof(float).MakeByRefType()), nameof(PovAttackScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityHud", "Icons", typeof(void), HudType, typeof(Character)), nameof(PovHudScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityHud", "Why", typeof(string), HudType, typeof(Character)), nameof(PovHudScope), null, nameof(PovScopeFinalizer));
        Register(PovNeed("PassiveTree.RarityHud", "ForeignStars", typeof(bool), typeof(GameObject)), nameof(PovForeignStars));
    }

    /// <summary>
    /// Returns false only when compatibility is active, no other foreign-level plugin was found and
    /// the creature is protected; otherwise it passes PassiveTree's flag through. Example: active,
    /// no other plugin and a protected creature give false even when ForeignLevels is true.
    /// </summary>
    internal static bool ForeignLevelsFor(Character? creature) => (!Active || _povHasOtherForeignLevels ||
                                                                  !Protected(creature)) &&
                                                                 PassiveTree.CreatureStars.ForeignLevels;

    /// <summary>
    /// Runs ahead of other prefixes on the same target, so their reads already see the scope.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void PovCharacterScope(Character __0, out NestedIsolationContext.State __state) =>
        __state = PovEnterScope(__0);
    [HarmonyPriority(Priority.First)]
    private static void PovAttackScope(Attack __0, out NestedIsolationContext.State __state) =>
        __state = PovEnterScope(AttackCharacter(__0));
    [HarmonyPriority(Priority.First)]
    private static void PovHudScope(Character __1, out NestedIsolationContext.State __state) =>
        __state = PovEnterScope(__1);

    /// <summary>
    /// The scope is active only when all three conditions hold; the returned state is what the
    /// finalizer restores.
    /// </summary>
    private static NestedIsolationContext.State PovEnterScope(Character? character)
    {
        return PovScope.Enter(Active && !_povHasOtherForeignLevels && Protected(character));
    }

    /// <summary>
    /// Restores the scope whether or not the target threw; returning the exception unchanged lets
    /// Harmony rethrow it.
    /// </summary>
    private static Exception? PovScopeFinalizer(Exception? __exception, NestedIsolationContext.State __state)
    {
        __state.Restore();
        return __exception;
    }

    /// <summary>
    /// Inside an active scope the getter reports false without running; outside it, PassiveTree
    /// decides.
    /// </summary>
    private static bool PovForeignLevels(ref bool __result)
    {
        if (!PovScope.IsActive) return true;
        __result = false;
        return false;
    }
    private static bool PovForeignStars(ref bool __result)
    {
        if (!PovScope.IsActive) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Resolves only static methods declared directly on the named PassiveTree type; a missing
    /// type, wrong return type or generic definition throws and aborts setup.
    /// </summary>
    private static MethodInfo PovNeed(string typeName, string methodName, Type result, params Type[] parameters)
    {
        var type = typeof(PassiveTree.CreatureStars).Assembly.GetType(typeName, false) ??
                   throw new TypeLoadException(typeName);
        var method = type.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Static, null, parameters, null);
        if (method is null || method.ReturnType != result || method.IsGenericMethodDefinition)
            throw new MissingMethodException(typeName, methodName);
        return method;
    }

    /// <summary>
    /// Scans the loaded plugins by lowercased GUID plus name and skips SLS itself. Two identity
    /// substrings count outright; the third counts only when CreatureManagerOwnsLevels confirms it.
    /// A plugin with null metadata yields a single-space identity and matches nothing.
    /// </summary>
    private static bool PovOtherForeignLevels()
    {
        // CreateDelegate throws if the method cannot bind to Func<PluginInfo, bool>, which also
        // aborts setup.
        var check = (Func<PluginInfo, bool>)Delegate.CreateDelegate(typeof(Func<PluginInfo, bool>),
            PovNeed("PassiveTree.CreatureStars", "CreatureManagerOwnsLevels", typeof(bool), typeof(PluginInfo)));
        foreach (var plugin in Chainloader.PluginInfos.Values)
        {
            var identity = (plugin?.Metadata?.GUID + " " + plugin?.Metadata?.Name).ToLowerInvariant();
            if (identity.Contains("starlevelsystem")) continue;
            if (identity.Contains("creaturelevelcontrol") || identity.Contains("creature level and loot") ||
                plugin is not null && identity.Contains("sighsorry.creaturemanager") && check(plugin)) return true;
        }
        return false;
    }

    /// <summary>
    /// Queues loot, death, summoner, nemesis, raid and location-reset hooks, plus three hooks on
    /// the game's GenerateDropList that open the drop scope read by the loot handlers.
    /// </summary>
    private static void RegisterSideEffects()
    {
        string loot = "StarLevelSystem.modules.Loot.LootPatches+";
        Register(Need(loot + "ModifyLootPerLevelEffect", "Prefix", typeof(bool), typeof(List<KeyValuePair<GameObject, int>>).MakeByRefType(), typeof(CharacterDrop)), nameof(SlsLootOverride));
        Register(Need(loot + "DropItemsPerformancePatch", "Prefix", typeof(bool), typeof(CharacterDrop), typeof(List<KeyValuePair<GameObject, int>>), typeof(Vector3), typeof(float), typeof(bool)), nameof(SlsDropPerformance));
        Register(Need("StarLevelSystem.Modifiers.Lootbags+CreatureLootMultiplied", "Postfix", typeof(void), typeof(CharacterDrop), typeof(List<KeyValuePair<GameObject, int>>)), nameof(SlsDropCallback));
        Register(Need("StarLevelSystem.Modifiers.Splitter+CharacterOnDeath", "Prefix", typeof(void), typeof(Character)), nameof(SlsCharacterSideEffect));
        Register(Need("StarLevelSystem.Modifiers.Summoner+SLSSummoner", "SpawnCreaturesBatch", typeof(void)), nameof(SlsComponentSideEffect));
        // GenerateDropList gets a prefix that enters _dropScope for protected drops, a postfix
        // that caps amounts, and a finalizer that leaves the scope even when the method throws.
        Register(typeof(CharacterDrop).GetMethod(nameof(CharacterDrop.GenerateDropList), Type.EmptyTypes) ??
                 throw new MissingMethodException("CharacterDrop.GenerateDropList()"),
            nameof(SlsDropScope), nameof(SlsNativeDropBound), nameof(SlsDropScopeEnd));
        string nativeLoot = "StarLevelSystem.modules.Loot.LootPatches+CalculateLootPerLevelStyle";
        // DetermineLootScale is overridden for protected characters; the other three loot
        // calculations only while _dropScope is active.
        Register(Need(nativeLoot, "DetermineLootScale", typeof(int), typeof(Character)), nameof(SlsNativeLootScale));
        Register(Need(nativeLoot, "OverrideLootScalingEnabler", typeof(bool), typeof(bool)), nameof(SlsNativeLootSwitch));
        Register(Need(nativeLoot, "OverrideLevelMultiplierNotAmount", typeof(bool), typeof(bool)), nameof(SlsNativeLootSwitch));
        Register(Need(nativeLoot, "ChanceScaleOverride", typeof(float), typeof(int)), nameof(SlsNativeLootChance));

        string nemesis = "StarLevelSystem.modules.NemesisSystem.NemesisPatches+";
        Register(Need(nemesis + "NemesisCreateNemesisFromPlayerKillers", "PlayerDiedCreateNemesis", typeof(void), typeof(Player)), nameof(SlsNemesisPlayerDeath));
        Register(Need(nemesis + "TrackPlayerDamage", "Prefix", typeof(void), typeof(HitData), typeof(Character)), nameof(SlsNemesisDamage));
        Register(Need(nemesis + "TrackPlayerDeathAndBossKills", "Prefix", typeof(void), typeof(Character)), nameof(SlsCharacterSideEffect));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisActions", "NemesisRandomSpawner", typeof(void), typeof(Character)), nameof(SlsNemesisRandomSpawn));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisManager", "CheckAndUpdateNemesis", typeof(void)), nameof(SlsNemesisManager));
        Type nemesisMiniboss = SlsType("StarLevelSystem.common.DataObjects+NemesisMiniboss");
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl", "PlaceSpawner", typeof(void), nemesisMiniboss, typeof(Vector3), typeof(Heightmap.Biome)), nameof(SlsPositionSideEffect));
        Register(Need("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl", "SpawnMinibossGroup", typeof(void), nemesisMiniboss, typeof(Vector3), typeof(Heightmap.Biome), typeof(int), typeof(string)), nameof(SlsPositionSideEffect));

        Type raid = SlsType("StarLevelSystem.common.DataObjects+RaidDefinition");
        Register(Need("StarLevelSystem.modules.Raids.RaidControl", "CanStartRaidAt", typeof(bool), typeof(Vector3), typeof(string).MakeByRefType()), nameof(SlsRaidAdmission));
        Register(Need("StarLevelSystem.modules.Raids.RaidControl", "StartRaidRunner", typeof(void), raid, typeof(Vector3)), nameof(SlsPositionSideEffect));
        Register(Need("StarLevelSystem.modules.Raids.RaidControl", "StartNetworkedRaidForPeer", typeof(bool), raid, typeof(Vector3), typeof(ZNetPeer)), nameof(SlsPositionSideEffect));
        Register(Need("StarLevelSystem.modules.Raids.RaidRunner", "StartRaid", typeof(void), raid, typeof(Player)), nameof(SlsComponentSideEffect));
        Register(Need("StarLevelSystem.modules.Raids.RaidRunner", "Update", typeof(void)), nameof(SlsComponentSideEffect));

        // Registered as a postfix so it can filter the list after FindObjects has filled it.
        Register(Need("StarLevelSystem.modules.LocationReset.ZoneObjects", "FindObjects", typeof(void), typeof(Vector2s), typeof(List<ZDO>)), null, nameof(SlsResetObjects));
        Register(Need("StarLevelSystem.modules.LocationReset.ResetTargets", "DestroyZdo", typeof(void), typeof(ZDO)), nameof(SlsResetDestroy));
    }
    /// <summary>
    /// For a protected drop the SLS loot prefix returns true without altering the list.
    /// </summary>
    private static bool SlsLootOverride(CharacterDrop __1, ref bool __result)
    {
        if (!Protected(__1)) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// The drop position counts as well, so a drop inside an isolated area is left alone even when
    /// its CharacterDrop is not Beyond's.
    /// </summary>
    private static bool SlsDropPerformance(CharacterDrop __0, Vector3 __2, ref bool __result)
    {
        if (!Protected(__0) && !ProtectedArea(__2)) return true;
        __result = true;
        return false;
    }
    private static bool SlsDropCallback(CharacterDrop __0) => !Protected(__0);
    private static bool SlsCharacterSideEffect(Character __0) => !Protected(__0);
    /// <summary>
    /// __instance is the object the target runs on; a null instance counts as unprotected.
    /// </summary>
    private static bool SlsComponentSideEffect(Component __instance) => !Protected(__instance);
    private static bool SlsPositionSideEffect(Vector3 __1) => !ProtectedArea(__1);

    /// <summary>
    /// PovScope covers PassiveTree calls and _dropScope covers one GenerateDropList call; the two
    /// are independent.
    /// </summary>
    private static readonly NestedIsolationContext PovScope = new();
    private static readonly NestedIsolationContext _dropScope = new();

    /// <summary>
    /// Priority above Priority.First, so the scope opens before prefixes that run at First.
    /// </summary>
    [HarmonyPriority(Priority.First + 10)]
    private static void SlsDropScope(CharacterDrop __instance, out NestedIsolationContext.State __state) =>
        __state = _dropScope.Enter(Protected(__instance));
    private static Exception? SlsDropScopeEnd(Exception? __exception, NestedIsolationContext.State __state)
    {
        __state.Restore();
        return __exception;
    }

    /// <summary>
    /// Caps each item amount at 100 inside the drop scope; for example, amounts 250 and 40 become
    /// 100 and 40. Postfixes run before the finalizer, so the scope is still active here.
    /// </summary>
    private static void SlsNativeDropBound(List<KeyValuePair<GameObject, int>> __result)
    {
        if (!_dropScope.IsActive || __result == null) return;
        for (int i = 0; i < __result.Count; i++)
            if (__result[i].Value > 100)
                __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, 100);
    }

    /// <summary>
    /// Protected creatures scale by 2 to the power of level minus 1, at least 1: level 1 gives 1,
    /// level 3 gives 4, and level 0 gives 0.5, truncated to 0 and raised to 1.
    /// </summary>
    private static bool SlsNativeLootScale(Character __0, ref int __result)
    {
        if (!Protected(__0)) return true;
        __result = Mathf.Max(1, (int)Mathf.Pow(2f, __0.GetLevel() - 1));
        return false;
    }

    /// <summary>
    /// Inside the drop scope the override is bypassed: the result equals the input, so true stays
    /// true and false stays false.
    /// </summary>
    private static bool SlsNativeLootSwitch(bool __0, ref bool __result)
    {
        if (!_dropScope.IsActive) return true;
        __result = __0;
        return false;
    }

    /// <summary>
    /// Inside the drop scope the float result is simply the int argument, so 3 becomes 3.0.
    /// </summary>
    private static bool SlsNativeLootChance(int __0, ref float __result)
    {
        if (!_dropScope.IsActive) return true;
        __result = __0;
        return false;
    }

    /// <summary>
    /// A null player lets SLS run; otherwise it is skipped when the player is in an isolated area
    /// or the last hit came from a Beyond character.
    /// </summary>
    private static bool SlsNemesisPlayerDeath(Player? __0) =>
        __0 == null || (!Protected(__0) && !Protected(LastHit(__0)?.GetAttacker()));
    private static bool SlsNemesisDamage(HitData __0, Character __1) => !Protected(__1) && !Protected(__0?.GetAttacker());
    private static bool SlsNemesisRandomSpawn(Character __0) => !Protected(__0);
    /// <summary>
    /// Skips the manager tick while its component or the local player is protected, so it does not
    /// run while the local player stands inside an isolated area.
    /// </summary>
    private static bool SlsNemesisManager(Component __instance) => !Protected(__instance) && !Protected(Player.m_localPlayer);

    /// <summary>
    /// Refuses a raid whose position is in an isolated area and sets the out reason; elsewhere SLS
    /// decides.
    /// </summary>
    private static bool SlsRaidAdmission(Vector3 __0, ref string __1, ref bool __result)
    {
        if (!ProtectedArea(__0)) return true;
        __1 = "Beyond owns this encounter area";
        __result = false;
        return false;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited: with [protected A, B],
    /// index 1 keeps B, then index 0 removes A.
    /// </summary>
    private static void SlsResetObjects(List<ZDO> __1)
    {
        for (int i = __1.Count - 1; i >= 0; i--)
            if (Protected(__1[i])) __1.RemoveAt(i);
    }

    /// <summary>
    /// Protected ZDOs are never destroyed by the reset; all others go ahead.
    /// </summary>
    private static bool SlsResetDestroy(ZDO __0) => !Protected(__0);
}
