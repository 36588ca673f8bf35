/*
 * Builds, publishes and checks the enemy prefabs that must be registered for network spawning.
 * Prepare clones a source prefab once under an inactive holder, configures and validates the
 * clone, then hands it to Register. Register publishes it through Jotunn's PrefabManager and the
 * live ZNetScene, then calls Require to check that the two agree. TickLatePreparation is meant to
 * be called repeatedly: on each new scene it gathers the boss creatures not yet registered and
 * feeds them to a deferred preparation. CheckScene reports how many expected names are ready in
 * the current scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beyond.Core;
using Jotunn.Entities;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class EnemyPrefabRegistry {
    /// <summary>
    /// Clones made by Prepare, with the source each came from. They are kept for the process
    /// lifetime, so a repeat call reuses the clone instead of cloning again.
    /// </summary>
    private static readonly Dictionary<string, (GameObject Instance, GameObject Source)> Prepared = new Dictionary<string, (GameObject, GameObject)>(StringComparer.Ordinal);
    /// <summary>
    /// Prefabs already added to the PrefabManager, by name. Register adds each name once and
    /// rejects a different object under the same name.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Published = new Dictionary<string, GameObject>(StringComparer.Ordinal);
    /// <summary>
    /// Last failure message per delayed name; a warning is logged only when the new message differs
    /// from the stored one.
    /// </summary>
    private static readonly Dictionary<string, string> LateFailures = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Boss creatures waiting for delayed registration in the current scene, keyed by prefab name.
    /// </summary>
    private static readonly Dictionary<string, BossCreature> LateDefinitions = new Dictionary<string, BossCreature>(StringComparer.Ordinal);
    private static GameObject _preparationRoot;
    /// <summary>
    /// Scene the late state was built for; a different scene instance rebuilds LateDefinitions and
    /// the deferred preparation.
    /// </summary>
    private static ZNetScene _lateScene;
    private static DeferredContentPreparation _latePreparation;

    /// <summary>
    /// With no scene loaded, all late state is dropped. Shared realm creatures and creatures
    /// already registered are left out when the list is built.
    /// </summary>
    internal static void TickLatePreparation() {
        if (ZNetScene.instance == null) {
            _lateScene = null;
            _latePreparation = null;
            LateFailures.Clear();
            LateDefinitions.Clear();
            return;
        }
        if (_lateScene != ZNetScene.instance) {
            _lateScene = ZNetScene.instance;
            LateFailures.Clear();
            LateDefinitions.Clear();
            foreach (BossCreature creature in BossFloorDefinition.Creatures) {
                if (!SharedRealmCreatures.Is(creature.Hash) && !IsRegistered(creature.Prefab)) {
                    LateDefinitions.Add(creature.Prefab, creature);
                }
            }
            _latePreparation = new DeferredContentPreparation(LateDefinitions.Keys);
        }
        // The callback registers the named creature if needed and confirms it with Require. It
        // returns true when the creature is ready; an exception is caught, logged and turned into
        // false.
        _latePreparation?.Tick(Time.unscaledTimeAsDouble, name => {
            try {
                if (!IsRegistered(name)) BossFloorEncounter.Register(LateDefinitions[name]);
                Require(name);
                if (LateFailures.Remove(name)) Jotunn.Logger.LogInfo($"Beyond delayed enemy support ready: {name}");
                return true;
            } catch (Exception exception) {
                string message = exception.GetBaseException().Message;
                if (!LateFailures.TryGetValue(name, out string previous) || previous != message) {
                    LateFailures[name] = message;
                    Jotunn.Logger.LogWarning($"Beyond delayed enemy support waits; entry remains blocked: {name}; {message}");
                }
                return false;
            }
        });
    }

    /// <summary>
    /// True only when Jotunn's prefab of that name is the same object the scene returns for its
    /// stable hash, and it carries both Character and ZNetView.
    /// </summary>
    private static bool IsRegistered(string name) {
        GameObject owned = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        GameObject current = ZNetScene.instance == null ? null :
            ZNetScene.instance.GetPrefab(name.GetStableHashCode());
        return owned != null && current == owned &&
            current.GetComponent<Character>() != null &&
            current.GetComponent<ZNetView>() != null;
    }

    internal static GameObject Prepare(string name, string sourceName, Action<GameObject> configure) {
        // Creatures are replay-safe prepared content: retain the prototype across
        // scene refreshes, never perform a second clone from the live source, and
        // treat a conflicting same-named prefab as incomplete rather than replacing it.
        if (Prepared.TryGetValue(name, out var retained)) {
            // A retained clone or source that Unity has destroyed compares equal to null, and it
            // is reported as lost rather than recreated.
            if (retained.Instance == null || retained.Source == null) {
                throw new InvalidOperationException($"Prepared Beyond enemy asset was lost: {name}");
            }
            Jotunn.Managers.AssetManager.Instance.AddAsset(retained.Instance, retained.Source);
            Register(retained.Instance);
            return retained.Instance;
        }
        // A name the PrefabManager already knows but that was not prepared here is a conflict, and
        // nothing is cloned.
        if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(name) != null) {
            throw new InvalidOperationException($"Incomplete/conflicting Beyond enemy asset: {name}");
        }
        GameObject source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(sourceName) ??
            throw new InvalidOperationException($"Missing Beyond creature prefab: {sourceName}");
        // The holder is inactive and survives scene loads, so clones parented to it stay inactive
        // and persist across scene changes.
        if (_preparationRoot == null) {
            _preparationRoot = new GameObject("Beyond enemy preparation");
            _preparationRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_preparationRoot);
        }
        GameObject instance = UnityEngine.Object.Instantiate(source, _preparationRoot.transform);
        instance.name = name;
        // If configure throws or the result is invalid, the clone is destroyed and the exception
        // rethrown, so Prepared never receives a half-built prefab.
        try {
            configure(instance);
            if (!new CustomPrefab(instance, false).IsValid() ||
                instance.GetComponent<Character>() == null ||
                instance.GetComponent<ZNetView>() == null) {
                throw new InvalidOperationException($"Invalid prepared Beyond enemy prefab: {name}");
            }
        } catch {
            UnityEngine.Object.DestroyImmediate(instance);
            throw;
        }
        Prepared.Add(name, (instance, source));
        Jotunn.Managers.AssetManager.Instance.AddAsset(instance, source);
        Register(instance);
        return instance;
    }

    /// <summary>
    /// Throws on an invalid prefab, or when the PrefabManager or the scene already holds a
    /// different object under its name. The prefab is added to the PrefabManager once per name, and
    /// added to the scene only when the scene has no prefab for that hash yet. With no scene
    /// loaded, the prefab is only published and Require is not called.
    /// </summary>
    public static void Register(GameObject prefab) {
        CustomPrefab holder = new CustomPrefab(prefab, false);
        if (!holder.IsValid() || prefab.GetComponent<Character>() == null ||
            prefab.GetComponent<ZNetView>() == null) {
            throw new InvalidOperationException($"Invalid Beyond enemy prefab: {prefab.name}");
        }
        GameObject existing = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab.name);
        GameObject current = ZNetScene.instance == null ?
            null : ZNetScene.instance.GetPrefab(prefab.name.GetStableHashCode());
        if ((existing != null && existing != prefab) ||
            (current != null && current != prefab)) {
            throw new InvalidOperationException($"Conflicting Beyond enemy prefab: {prefab.name}");
        }
        if (Published.TryGetValue(prefab.name, out GameObject published)) {
            if (published != prefab) {
                throw new InvalidOperationException($"Conflicting published Beyond enemy prefab: {prefab.name}");
            }
        } else {
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(holder);
            Published.Add(prefab.name, prefab);
        }
        // Reads the PrefabManager again after the add, so a different object stored under the name
        // is still caught.
        if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab.name) != prefab) {
            throw new InvalidOperationException($"Conflicting Beyond enemy prefab: {prefab.name}");
        }
        if (ZNetScene.instance != null) {
            if (current == null) {
                Jotunn.Managers.PrefabManager.Instance.RegisterToZNetScene(prefab);
            }
            Require(prefab.name);
        }
    }

    /// <summary>
    /// Returns the scene's prefab only when the scene and the PrefabManager hold the same object
    /// with Character and ZNetView; otherwise it throws, including when no scene is loaded.
    /// </summary>
    public static GameObject Require(string name) {
        GameObject owned = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        GameObject current = ZNetScene.instance == null ? null :
            ZNetScene.instance.GetPrefab(name.GetStableHashCode());
        if (owned == null || current == null || current != owned ||
            current.GetComponent<Character>() == null ||
            current.GetComponent<ZNetView>() == null)
            throw new InvalidOperationException($"Beyond enemy is not registered for network spawning: {name}");
        return current;
    }

    /// <summary>
    /// Unlike Require, this compares only object identity, not components. Example: with 7 expected
    /// names of which 6 are missing, the message reads 1/7 ready, lists the first 5 missing names
    /// and adds (showing 5 of 6). It returns true only when nothing is missing.
    /// </summary>
    public static bool CheckScene(out string message) {
        // Authored trial entries and later boss support are distinct prototype
        // collections. First-run bootstrap remains bounded; delayed support is
        // resumed by TickLatePreparation while its blocked entries stay fail-closed.
        string[] prefabNames = TrialEnemyDirector.PrefabNames.Concat(BossFloorDefinition.Creatures
            .Where(c => !SharedRealmCreatures.Is(c.Hash))
            .Select(creature => creature.Prefab))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        string[] missing = prefabNames.Where(name => {
            GameObject owned = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            return owned == null || ZNetScene.instance == null ||
                ZNetScene.instance.GetPrefab(name.GetStableHashCode()) != owned;
        }).ToArray();
        message = "Beyond dungeon enemy registry: " +
            $"{prefabNames.Length - missing.Length}/{prefabNames.Length} ready" +
            (missing.Length == 0 ? "." :
                $"; missing: {string.Join(", ", missing.Take(5))}" +
                (missing.Length > 5 ? $" (showing 5 of {missing.Length})" : "") +
                ". Affected floors refuse entry before payment.");
        return missing.Length == 0;
    }
}

/// <summary>
/// Plain settings for one encounter stage: objective text, a guard count and guard roster, a
/// champion, and a ClearBeforeChampion flag that starts as true.
/// </summary>
internal sealed class EncounterStage {
    public string Objective = "";
    public int GuardCount;
    public BossCreature[] Guards = Array.Empty<BossCreature>();
    public BossCreature Champion;
    public bool ClearBeforeChampion = true;
}
