/*
 * Turns the Rift encounter catalogue into registered enemy prefabs and later recognises networked
 * objects that belong to a Rift run. WarmStep is called repeatedly and does one unit of work per
 * call. It first clones and checks each catalogue creature in order, then prepares the supply
 * chest, the encounter packs, four quest enemy variants, the rescue NPC and the quest Balrog.
 * Progress is tied to the current ZNetScene: a new scene instance resets the counters, and each
 * readiness flag compares a stored scene reference with the live one. The Definitions map, keyed
 * by the stable hash of prefab names, links clones and quest aliases back to catalogue creatures
 * so TryDefinition can classify a ZDO.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Runtime;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Beyond.Plugin.World;

internal static class RiftCreatures {
  /// <summary>
  /// ZDO keys read from each Rift actor. TryDefinition needs the run id, actor index and hash under
  /// these keys to be present and well formed.
  /// </summary>
  internal const string RunKey        = "mellarel.beyond.rift.run";
  internal const string ActorKey      = "mellarel.beyond.rift.actor";
  internal const string HashKey       = "mellarel.beyond.rift.hash";
  internal const string DeathKey      = "mellarel.beyond.rift.death";
  /// <summary>
  /// Maps a catalogue id to the prefab name it is registered under. It is filled once, in the
  /// static constructor.
  /// </summary>
  static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal);
  /// <summary>
  /// Maps the stable hash of a prefab name to its catalogue creature, and also holds the quest
  /// aliases. Two creatures that resolve to the same name make Add throw during type
  /// initialisation.
  /// </summary>
  static readonly Dictionary<int, RiftEncounterCreature> Definitions = new();
  /// <summary>
  /// Scene whose actors are being warmed. A mismatch with ZNetScene.instance means the warming
  /// progress belongs to an earlier scene.
  /// </summary>
  static ZNetScene? _warmScene;
  /// <summary>
  /// Number of catalogue creatures finished on _warmScene. It is also the index of the next
  /// creature to warm.
  /// </summary>
  static int _warmIndex;
  static ZNetScene? _questScene;
  /// <summary>
  /// Counts finished quest variants from 0 to 4, in the order fuling melee, fuling spear, cave
  /// hound, cave crawler.
  /// </summary>
  static int _questVariant;
  static ZNetScene? _questBalrogScene;
  /// <summary>
  /// Text of the last warming failure. Each successful step sets it back to empty.
  /// </summary>
  internal static string WarmError { get; private set; } = "";
  /// <summary>
  /// Registers catalogue creatures first and quest aliases second. RegisterQuestAliases also uses
  /// Add, so a quest name that collides with a catalogue clone name makes the type fail to
  /// initialise.
  /// </summary>
  static RiftCreatures() {
    foreach (var creature in RiftEncounterCatalogue.Creatures) {
      // Conclave creatures keep their own prefab name; every other creature gets a private
      // "mellarel.beyond.rift." clone name built from its id.
      var name = creature.Conclave is not null
        ? creature.Prefab : "mellarel.beyond.rift." + creature.Id;
      Names.Add(creature.Id, name);
      Definitions.Add(StringExtensionMethods.GetStableHashCode(name), creature);
    } RegisterQuestAliases();
  }
  /// <summary>
  /// The uber_balrog id maps to the empowered boss prefab. Any other id must be in Names, or the
  /// lookup throws KeyNotFoundException.
  /// </summary>
  internal static string PrefabFor(RiftEncounterCreature creature)
    => creature.Id == "uber_balrog"
      ? EmpoweredUberBossRules.Creature.Prefab : Names[creature.Id];

  /// <summary>
  /// A ZDO counts as a Rift actor only if every check passes. Its prefab hash must be in
  /// Definitions. Its run id must be a 32-digit hex Guid with no hyphens that equals the general
  /// run key. Its actor index must be within 0 to 1999, where a missing value reads as -1 and
  /// fails. Its hash string must be exactly 64 characters.
  /// </summary>
  internal static bool TryDefinition(ZDO? z, out RiftEncounterCreature definition) {
    definition = null!;
    if (z is null || !Definitions.TryGetValue(z.GetPrefab(), out var catalogued)
        || !Guid.TryParseExact(z.GetString(RunKey), "N", out _)
        || z.GetString(RunKey) != z.GetString("mellarel.beyond.run")
        || z.GetInt(ActorKey, -1) is < 0 or >= 2000
        || z.GetString(HashKey).Length != 64) return false;
    // A checkpointed original Balrog resolves to the empowered boss creature instead of its
    // catalogued entry.
    definition = QuestBalrogDirector.RiftCheckpointOriginal(z)
      ? EmpoweredUberBossRules.Creature : catalogued;
    return true;
  }
  /// <summary>
  /// Child objects owned by a carrier wing count as Rift-owned even without the actor keys checked
  /// above.
  /// </summary>
  internal static bool Owned(ZDO? z) => TryDefinition(z, out _) || RiftCarrierWing.OwnedChild(z);

  /// <summary>
  /// True only once every catalogue creature has been warmed on the live scene. For example, with
  /// 12 creatures this needs 12 successful steps with no scene change in between.
  /// </summary>
  static bool ActorsReady => ZNetScene.instance != null
    && _warmScene == ZNetScene.instance
    && _warmIndex == RiftEncounterCatalogue.Creatures.Count;
  static bool BaseReady => ActorsReady
    && RiftEncounterPackPrefabs.Ready && RiftSupplyChest.Ready;
  internal static bool Ready => BaseReady;
  /// <summary>
  /// When the warm scene is stale, the actor count shows 0 rather than the leftover index.
  /// </summary>
  internal static string Status => "Rift actor sources "
    + (_warmScene == ZNetScene.instance ? _warmIndex : 0)
    + "/" + RiftEncounterCatalogue.Creatures.Count
    + "; encounter packs " + RiftEncounterPackPrefabs.Count
    + "/" + RiftEncounterCatalogue.Packs.Count
    + "; quest equipment " + _questVariant + "/4";
  /// <summary>
  /// Resets actor warming and quest variant progress and the dependent subsystems, so the next
  /// WarmStep starts again from the first creature.
  /// </summary>
  internal static void ClearWorld() {
    _warmScene = null; _warmIndex = 0; WarmError = "";
    RiftEncounterPackPrefabs.ClearWorld();
    RiftCarrierWing.ClearWorld();
    QuestBalrogWard.ClearWorld();
    QuestPlayerMirrorAppearance.ClearWorld();
    ClearQuestPreparation();
  }
  /// <summary>
  /// Does one unit of warming per call and returns true only when both base and quest preparation
  /// are ready. Any failure is recorded in WarmError and rethrown as InvalidOperationException.
  /// </summary>
  internal static bool WarmStep() {
    if (ZNetScene.instance == null) { ClearWorld(); return false; }
    // A new scene instance discards progress made against the old one before work resumes.
    if (_warmScene != ZNetScene.instance) {
      ClearWorld(); _warmScene = ZNetScene.instance;
    }
    if (BaseReady && QuestReady) return true;
    // After all actors are warmed, work proceeds one stage per call: supply chest, then encounter
    // packs, then quest variants.
    if (ActorsReady) {
      if (!RiftSupplyChest.Ready) { RiftSupplyChest.Prepare(); return BaseReady && QuestReady; }
      try {
        if (!RiftEncounterPackPrefabs.Ready) RiftEncounterPackPrefabs.WarmStep();
        else PrepareQuestStep();
        WarmError = "";
        return BaseReady && QuestReady;
      } catch (Exception failure) {
        // The message names the stage from whether packs were ready when the exception was caught.
        WarmError = (RiftEncounterPackPrefabs.Ready ? "Quest enemy equipment preparation failed: " : "Rift encounter pack warming failed: ") + failure.Message;
        throw new InvalidOperationException(WarmError, failure);
      }
    }
    // Creatures are warmed strictly in catalogue order, one per call.
    var creature = RiftEncounterCatalogue.Creatures[_warmIndex];
    try {
      // BalanceCombat.PrepareRiftReferences runs before every actor step.
      BalanceCombat.PrepareRiftReferences();
      // The checks below apply only to a source that is not conclave, native or void and is not
      // yet known to PrefabManager.
      if (creature.Conclave is null && !DirectNativeSource(creature)
          && !VoidSource(creature)
          && PrefabManager.Instance.GetPrefab(creature.Prefab) == null) {
        // The trial troll is registered as a trial source instead of a boss floor. The index is
        // not advanced, so the next call revisits the same creature.
        if (creature.Prefab == "mellarel.beyond.trial_troll"
            && creature.SourcePrefab == "Troll") {
          TrialEnemyDirector.RegisterSource(creature.Prefab, creature.SourcePrefab);
          EnemyPrefabRegistry.Require(creature.Prefab);
          WarmError = ""; return false;
        }
        // Any other missing source must be a boss floor creature whose native source matches the
        // catalogue. Otherwise warming stops with an error.
        var boss = BossFloorDefinition.CreatureFor(creature.Prefab)
          ?? throw new InvalidOperationException("Unknown authored Rift source: " + creature.Prefab);
        if (boss.Source != creature.SourcePrefab)
          throw new InvalidOperationException("Authored Rift source differs: " + creature.Prefab);
        BossFloorEncounter.Register(boss);
        EnemyPrefabRegistry.Require(boss.Prefab);
        WarmError = ""; return false;
      } RegisterOne(creature);
      MeasureBody(EnemyPrefabRegistry.Require(PrefabFor(creature)));
      _warmIndex++; WarmError = ""; return BaseReady && QuestReady;
    } catch (Exception failure) {
      // The position is 1-based. A failure on the first of 12 creatures reports "1/12".
      WarmError = "Rift actor warming failed [" + (_warmIndex + 1)
        + "/" + RiftEncounterCatalogue.Creatures.Count
        + ", actor=" + creature.Id + ", prefab=" + PrefabFor(creature)
        + ", source=" + creature.Prefab + ", native=" + creature.SourcePrefab
        + "]: " + failure.Message;
      throw new InvalidOperationException(WarmError, failure);
    }
  }

  /// <summary>
  /// Reads only the root CapsuleCollider and passes its radius, height and axis with the
  /// world-space lossy scale. An out-of-range rejection is rethrown with the capsule and scale
  /// values for diagnosis.
  /// </summary>
  internal static RiftBodyBounds MeasureBody(GameObject prefab) {
    var capsule = prefab.GetComponent<CapsuleCollider>()
      ?? throw new InvalidOperationException("Rift actor has no native capsule: " + prefab.name);
    var lossy = capsule.transform.lossyScale;
    try {
      return RiftBodyBounds.Measure(capsule.radius, capsule.height, capsule.direction,
        lossy.x, lossy.y, lossy.z);
    } catch (ArgumentOutOfRangeException failure) {
      throw new InvalidOperationException("Rift capsule rejected [prefab=" + BoundedName(prefab.name)
        + ", direction=" + capsule.direction + ", radius=" + Number(capsule.radius)
        + ", height=" + Number(capsule.height) + ", center=" + Vector(capsule.center)
        + ", localScale=" + Vector(capsule.transform.localScale)
        + ", lossyScale=" + Vector(lossy) + "]. " + failure.Message, failure);
    }
  }
  /// <summary>
  /// The round-trip format with invariant culture keeps every float digit and always uses '.' as
  /// the decimal separator.
  /// </summary>
  static string Number(float value)
    => value.ToString("R", CultureInfo.InvariantCulture);
  static string Vector(Vector3 value)
    => "(" + Number(value.x) + "," + Number(value.y) + "," + Number(value.z) + ")";
  /// <summary>
  /// Caps names at 128 characters, so a 200-character name becomes its first 128.
  /// </summary>
  static string BoundedName(string value)
    => value.Length <= 128 ? value : value[..128];
  /// <summary>
  /// Gives the run id stored on the body's own ZDO. It returns false for a null body, a missing or
  /// invalid ZNetView, or an object that is not Rift-owned.
  /// </summary>
  internal static bool TryRun(Character? body, out string run) {
    run = ""; if (body == null) return false;
    var view = body.GetComponent<ZNetView>();
    if (view == null || !view.IsValid()) return false;
    var z = view.GetZDO(); if (!Owned(z)) return false;
    run = z.GetString(RunKey, ""); return true;
  }
  /// <summary>
  /// Both bodies must be Rift-owned and carry identical run strings.
  /// </summary>
  internal static bool SameRun(Character first, Character second)
    => TryRun(first, out var a) && TryRun(second, out var b) && a == b;

  /// <summary>
  /// Registration is only a readiness guard. It throws with the Status text while base warming is
  /// incomplete, and quest readiness is not part of Ready.
  /// </summary>
  internal static void Register() {
    if (!Ready) throw new InvalidOperationException("Rift actor sources are still warming: " + Status);
  }

  /// <summary>
  /// Prepares one admitted optional creature the way the catalogue's own creatures are prepared;
  /// a replay reuses the prepared template.
  /// </summary>
  internal static void RegisterOptional(RiftEncounterCreature creature) => RegisterOne(creature);

  /// <summary>
  /// Conclave creatures reuse an already-registered prefab and only gain components. Every other
  /// creature is cloned from its source prefab and reconfigured in the callback.
  /// </summary>
  static void RegisterOne(RiftEncounterCreature source) {
    var prefab = PrefabFor(source);
    // Each component is added only if absent, so repeating this path on the same prefab does not
    // stack duplicates.
    if (source.Conclave is not null) { var clone = EnemyPrefabRegistry.Require(prefab);
      if (clone.GetComponent<BeyondEnemyPursuit>() == null) clone.AddComponent<BeyondEnemyPursuit>();
      if (clone.GetComponent<RiftKillCredit>() == null) clone.AddComponent<RiftKillCredit>();
      if (clone.GetComponent<RiftFlightFairness>() == null) clone.AddComponent<RiftFlightFairness>();
      RiftBloodmistBridge.Attach(clone);
      if (source.Conclave == ConclaveKind.Carrier) RiftCarrierWing.ValidateSource();
      return;
    }
    // The callback edits the private clone. The native and void preparation inside it runs before
    // the general stripping and renaming.
    var defended = EnemyPrefabRegistry.Prepare(prefab, source.Prefab, clone => {
      if (DirectNativeSource(source)) PrepareNativeSource(clone, source);
      if (VoidSource(source)) PrepareVoidSource(clone, source);
      // Removes boss or trial agents and any spawning, breeding or growth behaviour, including on
      // inactive children, so a Rift actor cannot create other creatures.
      foreach (var mono in clone.GetComponentsInChildren<MonoBehaviour>(true))
        if (mono is BossEnemyAgent || mono is TrialEnemyAgent || mono is SpawnAbility
            || mono.GetType().Name is "SpawnOnDeath" or "SpawnOnDamaged"
              or "CreatureSpawner" or "SpawnArea" or "Procreation" or "Growup")
          UnityEngine.Object.DestroyImmediate(mono);
      var ai = clone.GetComponent<MonsterAI>();
      ai.m_sleeping = false; ai.m_enableHuntPlayer = false;
      var creature = clone.GetComponent<Character>();
      // The display name comes from the id. For example, "void_stalker" becomes "Rift void
      // stalker".
      creature.m_name = "Rift " + source.Id.Replace('_', ' ');
      creature.m_boss = false; creature.m_bossEvent = ""; creature.m_defeatSetGlobalKey = "";
      creature.m_dreamCinematic = ""; creature.m_faction = Character.Faction.Undead;
      var drop = clone.GetComponent<CharacterDrop>();
      if (drop != null) drop.m_drops = new();
      clone.GetComponent<ZNetView>().m_persistent = true;
      if (clone.GetComponent<BeyondEnemyPursuit>() == null) clone.AddComponent<BeyondEnemyPursuit>();
      clone.AddComponent<RiftEnemyAgent>();
      clone.AddComponent<RiftKillCredit>();
      if (clone.GetComponent<RiftFlightFairness>() == null) clone.AddComponent<RiftFlightFairness>();
      RiftBloodmistBridge.Attach(clone);
    });
    // Validation runs on the prefab returned by Prepare, so it also checks a template that was
    // prepared earlier.
    if (DirectNativeSource(source)) ValidateNativeSource(defended, source);
    if (VoidSource(source)) ValidateVoidSource(defended, source);
  }

  /// <summary>
  /// A native source keeps its original prefab as its source and has an id starting "native_" or
  /// the id "leech".
  /// </summary>
  static bool DirectNativeSource(RiftEncounterCreature source)
    => source.Prefab == source.SourcePrefab
      && (source.Id.StartsWith("native_", StringComparison.Ordinal)
        || source.Id == "leech");

  /// <summary>
  /// Isolates a native creature for Rift use. It refuses an active object or one without the
  /// private name prefix, so the live game prefab is never edited.
  /// </summary>
  static void PrepareNativeSource(GameObject clone, RiftEncounterCreature source) {
    if (clone.activeInHierarchy
        || !clone.name.StartsWith("mellarel.beyond.rift.", StringComparison.Ordinal))
      throw new InvalidOperationException("Native Rift isolation requires an inactive private clone: "
        + clone.name);
    if (clone.GetComponent<Character>() == null
        || clone.GetComponent<MonsterAI>() == null
        || clone.GetComponent<ZNetView>() == null)
      throw new InvalidOperationException("Native Rift actor lacks Character/MonsterAI/ZNetView: "
        + source.SourcePrefab);
    BeyondCombatEffects.SanitizeWeapons(clone);
    // Taming and saddle behaviours are matched by type name and removed.
    foreach (var mono in clone.GetComponentsInChildren<MonoBehaviour>(true))
      if (mono.GetType().Name is "Tameable" or "Sadle")
        UnityEngine.Object.DestroyImmediate(mono);
    var ai = clone.GetComponent<MonsterAI>();
    ai.m_attackPlayerObjects = false;
    ai.m_consumeItems = new();
    ai.m_spawnMessage = ai.m_deathMessage = ai.m_alertedMessage = "";
    var creature = clone.GetComponent<Character>();
    creature.m_boss = false;
    creature.m_bossEvent = "";
    creature.m_defeatSetGlobalKey = "";
    creature.m_dreamCinematic = "";
    // The native_moder clone is kept grounded by turning off flying and random flight.
    if (source.Id == "native_moder") { creature.m_flying = false; ai.m_randomFly = false; }
    // Keeps a death effect only if it has no prefab or SafeDeathEffect accepts it. A missing
    // effect list becomes an empty one.
    creature.m_deathEffects = new EffectList {
      m_effectPrefabs = (creature.m_deathEffects?.m_effectPrefabs
          ?? Array.Empty<EffectList.EffectData>())
        .Where(effect => effect.m_prefab == null || SafeDeathEffect(effect.m_prefab))
        .ToArray()
    };
    // A native body must already have a CharacterDrop. Its drop table is then emptied.
    var drop = clone.GetComponent<CharacterDrop>()
      ?? throw new InvalidOperationException("Native Rift actor lacks native death evidence: "
        + source.SourcePrefab);
    drop.m_drops = new();
    ValidateNativeSource(clone, source);
  }

  /// <summary>
  /// Rejects any effect prefab that holds, anywhere in its hierarchy including inactive children, a
  /// character, item, destructible, rock, area damage, projectile, terrain modifier, or a spawning
  /// or drop behaviour.
  /// </summary>
  static bool SafeDeathEffect(GameObject prefab)
    => prefab.GetComponentInChildren<Character>(true) == null
      && prefab.GetComponentInChildren<ItemDrop>(true) == null
      && prefab.GetComponentInChildren<Destructible>(true) == null
      && prefab.GetComponentInChildren<MineRock>(true) == null
      && prefab.GetComponentInChildren<MineRock5>(true) == null
      && prefab.GetComponentInChildren<Aoe>(true) == null
      && prefab.GetComponentInChildren<Projectile>(true) == null
      && prefab.GetComponentInChildren<TerrainModifier>(true) == null
      && prefab.GetComponentsInChildren<MonoBehaviour>(true)
        .All(mono => mono is not SpawnAbility && mono.GetType().Name is not (
          "SpawnOnDeath" or "SpawnOnDamaged" or "CreatureSpawner"
          or "DropOnDestroyed" or "SpawnArea" or "Procreation" or "Growup"));

  /// <summary>
  /// Requires a finite, positive health value and a measured capsule that fits the authored body
  /// reserve.
  /// </summary>
  static void ValidateNativeSource(GameObject clone, RiftEncounterCreature source) {
    var creature = clone.GetComponent<Character>();
    if (creature == null || clone.GetComponent<MonsterAI>() == null
        || !float.IsFinite(creature.m_health) || creature.m_health <= 0)
      throw new InvalidOperationException("Invalid original Rift native body: " + source.SourcePrefab);
    var measured = MeasureBody(clone);
    // Allows 0.01 of slack. With an authored radius of 0.5, a measured 0.509 passes and 0.52
    // throws.
    if (measured.Radius > source.BodyRadius + .01F || measured.Height > source.BodyHeight + .01F)
      throw new InvalidOperationException("Native Rift capsule exceeds its authored reserve [source=" + source.SourcePrefab
        + ", radius=" + Number(measured.Radius) + ", height=" + Number(measured.Height) + "]. Admission refused before payment.");
    BeyondCombatEffects.ValidateLoadout(clone);
  }

  // ---- Native quest enemies: variants of the Goblin, Ulv and Tick sources,
  // prepared one per step from inactive private templates.
  internal static bool QuestReady => ZNetScene.instance != null
    && _questScene == ZNetScene.instance
    && _questVariant == 4 && QuestRescueNpc.Ready && QuestBalrogReady;
  static void ClearQuestPreparation() { _questScene = null; _questVariant = 0; }
  /// <summary>
  /// Points the four quest prefab names at their catalogue sources, so TryDefinition treats quest
  /// enemies as the matching Rift creature.
  /// </summary>
  static void RegisterQuestAliases() {
    var fuling = RiftEncounterCatalogue.ById["fuling"];
    Definitions.Add(StringExtensionMethods
      .GetStableHashCode("mellarel.beyond.quest.fuling_melee"), fuling);
    Definitions.Add(StringExtensionMethods
      .GetStableHashCode("mellarel.beyond.quest.fuling_spear"), fuling);
    Definitions.Add(StringExtensionMethods
      .GetStableHashCode("mellarel.beyond.quest.cave_hound"),
      RiftEncounterCatalogue.ById["native_ulv"]);
    Definitions.Add(StringExtensionMethods
      .GetStableHashCode("mellarel.beyond.quest.cave_crawler"),
      RiftEncounterCatalogue.ById["tick"]);
    RegisterQuestBalrogAlias();
  }
  /// <summary>
  /// Prepares quest content one item per call, and only after base warming is ready. A scene change
  /// restarts the variant count at zero.
  /// </summary>
  internal static bool PrepareQuestStep() {
    if (ZNetScene.instance == null || !BaseReady) return false;
    if (_questScene != ZNetScene.instance) {
      _questScene = ZNetScene.instance; _questVariant = 0;
    }
    if (QuestReady) return true;
    // After the four variants, the rescue NPC and then the Balrog each take their own calls.
    if (_questVariant >= 4) {
      if (!QuestRescueNpc.Ready) { QuestRescueNpc.Prepare(); return false; }
      if (!QuestBalrogReady) { PrepareQuestBalrogStep(); return false; }
      return QuestReady;
    }
    // Variants 2 and 3 clone the Rift templates named by PrefabFor, so the cave creatures inherit
    // the Rift preparation of native_ulv and tick.
    if (_questVariant >= 2) {
      var hound = _questVariant == 2;
      var source = RiftEncounterCatalogue.ById[hound ? "native_ulv" : "tick"];
      var prefab = hound ? "mellarel.beyond.quest.cave_hound" : "mellarel.beyond.quest.cave_crawler";
      BeyondCombatEffects.ValidateLoadout(EnemyPrefabRegistry.Prepare(prefab, PrefabFor(source), clone => {
        if (clone.activeInHierarchy) throw new InvalidOperationException("Quest cave creature requires an inactive private template.");
        clone.GetComponent<Character>().m_name = hound ? L.Text("Cave Hound") : L.Text("Cave Crawler");
        BeyondCombatEffects.ValidateLoadout(clone);
      }));
      // The indexer overwrites the alias already added in the static constructor, where Add would
      // throw.
      Definitions[StringExtensionMethods.GetStableHashCode(prefab)] = source;
      _questVariant++; return QuestReady;
    }
    // Variants 0 and 1 derive melee and spear goblins from the fuling Rift template.
    var spear = _questVariant == 1;
    var goblin = RiftEncounterCatalogue.ById["fuling"];
    var goblinPrefab = spear ? "mellarel.beyond.quest.fuling_spear" : "mellarel.beyond.quest.fuling_melee";
    BeyondCombatEffects.ValidateLoadout(EnemyPrefabRegistry.Prepare(goblinPrefab, PrefabFor(goblin), clone => {
      if (clone.activeInHierarchy) throw new InvalidOperationException("Quest equipment requires an inactive private template.");
      var humanoid = clone.GetComponent<Humanoid>() ?? throw new InvalidOperationException("Native Goblin lacks Humanoid equipment.");
      var candidates = humanoid.m_randomWeapon ?? Array.Empty<GameObject>();
      var required = spear ? new[] { "GoblinSpear" } : new[] { "GoblinClub", "GoblinSword" };
      // Accepts either the bare native name or its "mellarel.beyond.weapon." copy. Distinct
      // together with the exact count check means melee needs both club and sword, and spear needs
      // the spear alone.
      var selected = candidates.Where(item => item != null && required.Any(id => item.name == id || item.name == "mellarel.beyond.weapon." + id)).Distinct().ToArray();
      if (selected.Length != required.Length) throw new InvalidOperationException("Reviewed native quest Goblin weapon selection is unavailable.");
      // Each selected weapon needs an ItemDrop. Its attack must fire a projectile for the spear
      // variant and must not for the melee variant.
      foreach (var item in selected) if (((item.GetComponent<ItemDrop>() ?? throw new InvalidOperationException("Native Goblin weapon lacks ItemDrop.")).m_itemData.m_shared.m_attack.m_attackProjectile != null) != spear) throw new InvalidOperationException("Native quest weapon has an unexpected melee/projectile contract.");
      // Remove every fixed weapon row as well, so only the selected native variant exists.
      humanoid.m_defaultItems = (humanoid.m_defaultItems ?? Array.Empty<GameObject>()).Where(item => item == null || item.GetComponent<ItemDrop>()?.m_itemData.IsWeapon() != true).ToArray();
      // Clearing the random sets and items leaves the selected weapons as the only random loadout.
      humanoid.m_randomWeapon = selected; humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>(); humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
      BeyondCombatEffects.ValidateLoadout(clone);
    }));
    var hash = StringExtensionMethods.GetStableHashCode(goblinPrefab);
    // A quest alias may be re-pointed only at the same fuling creature.
    if (Definitions.TryGetValue(hash, out var existing) && existing != goblin)
      throw new InvalidOperationException("Quest managed actor alias conflicts with another source.");
    Definitions[hash] = goblin;
    _questVariant++;
    return QuestReady;
  }

  /// <summary>
  /// The Balrog counts as ready only after PrepareQuestBalrogStep has completed on the live scene
  /// and both the ward and the mirror creatures report ready.
  /// </summary>
  internal static bool QuestBalrogReady => ZNetScene.instance != null
    && _questBalrogScene == ZNetScene.instance
    && QuestBalrogWard.Ready && QuestPlayerMirrorCreatures.Ready;
  /// <summary>
  /// Refuses to reassign "Beyond_Balrog" if it already maps to a different creature. The mirror
  /// alias is set without that check.
  /// </summary>
  static void RegisterQuestBalrogAlias() {
    var hash = StringExtensionMethods.GetStableHashCode("Beyond_Balrog");
    if (Definitions.TryGetValue(hash, out var existing)
        && existing != QuestBalrogPlan.Creature)
      throw new InvalidOperationException("Quest Balrog ownership alias conflicts with another actor.");
    Definitions[hash] = QuestBalrogPlan.Creature;
    Definitions[StringExtensionMethods.GetStableHashCode(
      "Beyond_QuestPlayerMirror")] = QuestBalrogPlan.MirrorCreature;
  }
  /// <summary>
  /// Runs the ward, then the mirror creatures, then the Balrog, with one stage per call. It returns
  /// true only when the final stage finishes.
  /// </summary>
  internal static bool PrepareQuestBalrogStep() {
    if (ZNetScene.instance == null) return false;
    if (QuestBalrogReady) return true;
    if (!QuestBalrogWard.Ready) { QuestBalrogWard.PrepareStep(); return false; }
    // Once the mirror creatures finish, the mirror prefab gains quest control and kill credit. The
    // method still returns false, so the Balrog is handled on the next call.
    if (!QuestPlayerMirrorCreatures.Ready) {
      if (!QuestPlayerMirrorCreatures.PrepareStep()) return false;
      var mirror = EnemyPrefabRegistry.Require("Beyond_QuestPlayerMirror");
      if (mirror.GetComponent<QuestBalrogControl>() == null)
        mirror.AddComponent<QuestBalrogControl>();
      if (mirror.GetComponent<RiftKillCredit>() == null)
        mirror.AddComponent<RiftKillCredit>();
      return false;
    }
    BalrogCreatures.Register();
    var balrog = EnemyPrefabRegistry.Require("Beyond_Balrog");
    if (balrog.GetComponent<BalrogAgent>() == null
        || balrog.GetComponent<BalrogAnimation>() == null
        || balrog.GetComponent<BalrogEffects>() == null
        || balrog.GetComponent<MonsterAI>() == null)
      throw new InvalidOperationException("The actual native Balrog is incomplete.");
    var body = MeasureBody(balrog);
    // The Balrog capsule must match a radius of 1.35 and a height of 6.4 within 0.01 either way.
    // For example, a radius of 1.37 throws.
    if (Math.Abs(body.Radius - 1.35F) > .01F || Math.Abs(body.Height - 6.4F) > .01F)
      throw new InvalidOperationException("Balrog native capsule changed from its reviewed bridge reserve.");
    if (balrog.GetComponent<QuestBalrogControl>() == null)
      balrog.AddComponent<QuestBalrogControl>();
    if (balrog.GetComponent<QuestBalrogWard>() == null)
      balrog.AddComponent<QuestBalrogWard>();
    if (balrog.GetComponent<RiftKillCredit>() == null)
      balrog.AddComponent<RiftKillCredit>();
    // Recording the scene here is what makes QuestBalrogReady true.
    _questBalrogScene = ZNetScene.instance;
    return true;
  }

  /// <summary>
  /// Only these three ids take the void preparation path.
  /// </summary>
  static bool VoidSource(RiftEncounterCreature source)
    => source.Id is "void_stalker" or "void_cantor" or "void_blob";

  /// <summary>
  /// Uses the same inactive private-clone guard as native sources. It adds a CharacterDrop if one
  /// is missing and empties it, because validation requires one.
  /// </summary>
  static void PrepareVoidSource(GameObject clone, RiftEncounterCreature source) {
    if (clone.activeInHierarchy
        || !clone.name.StartsWith("mellarel.beyond.rift.", StringComparison.Ordinal))
      throw new InvalidOperationException(
        "Void Rift preparation requires an inactive private clone.");
    var drop = clone.GetComponent<CharacterDrop>()
      ?? clone.AddComponent<CharacterDrop>();
    drop.m_drops = new();
    ValidateVoidSource(clone, source);
  }

  static void ValidateVoidSource(GameObject clone, RiftEncounterCreature source) {
    var ai = clone.GetComponent<VoidCreatureAgent>();
    // Stalker and cantor need a VoidCreatureAgent of the matching kind. The blob needs a
    // VoidBlobAgent and a passing weapon check, and any other id is invalid.
    var valid = source.Id switch {
      "void_stalker" => ai?.Kind == VoidKind.Stalker,
      "void_cantor" => ai?.Kind == VoidKind.Cantor,
      "void_blob" => clone.GetComponent<VoidBlobAgent>() != null
        && VoidBlob.CheckWeapon(), _ => false };
    if (!valid || clone.GetComponent<VoidBrood>() != null
        || clone.GetComponent<VoidRevisionAnimation>() == null
        || clone.GetComponent<MonsterAI>() == null
        || clone.GetComponent<CharacterDrop>() == null
        || clone.GetComponent<ZNetView>() == null)
      throw new InvalidOperationException(
        "Unsupported authored Void Rift controller/art/death source: " + source.Prefab);
    var measured = MeasureBody(clone);
    // The void tolerance is 0.001, ten times tighter than the native check.
    if (measured.Radius > source.BodyRadius + .001F
        || measured.Height > source.BodyHeight + .001F)
      throw new InvalidOperationException(
        "Authored Void Rift capsule exceeds its formation reserve: " + source.Prefab);
  }
}
