/*
 * Optionally changes how an external loot plugin rolls rewards for managed creatures. Initialize
 * resolves that plugin's types and callbacks by reflection, requires an exact version and exact
 * signatures, and patches its drop-info, death and ragdoll callbacks with Harmony; any mismatch
 * unpatches everything and leaves Status explaining why. Each patch asks Resolve for a Decision
 * about one CharacterDrop. Unmanaged creatures keep the plugin's own behaviour, and managed ones
 * either get a Beyond loot table or have the plugin's roll suppressed. Per-drop route state lives
 * in a ConditionalWeakTable so it does not keep drops alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;

namespace Beyond.Plugin.Integration;

/// <summary>Optional Epic Loot reward bridge; Beyond works without Epic Loot.</summary>
internal static class EpicLootCompatibility
{
  internal const string PluginGuid = "randyknapp.mods.epicloot";
  /// <summary>
  /// The default value, with Managed false, means the plugin is left alone. A managed decision with
  /// a null Table means its roll is suppressed.
  /// </summary>
  private readonly struct Decision { internal readonly bool Managed; internal readonly string Table; internal Decision(string table) { Managed = true; Table = table; } }
  /// <summary>
  /// Carries the previous instant-drop flag value so it can be restored after the death callback.
  /// </summary>
  private struct InstantState { internal bool Changed, Previous; }

  private static PropertyInfo _instant;
  private static MethodInfo _tables;
  private static Harmony _patches;
  private static BepInEx.Logging.ManualLogSource _log;
  private static ConditionalWeakTable<CharacterDrop, EpicLootPolicy.DeathRoute> _routes = new();
  private static readonly HashSet<string> Warned = new(StringComparer.Ordinal);
  internal static string Status { get; private set; } = "Epic Loot: absent (optional).";

  internal static void Initialize(BepInEx.Logging.ManualLogSource log)
  {
    _log = log;
    if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo plugin)) return;
    try
    {
      // An exact version match is required because the callbacks below are bound by exact
      // signature.
      if (plugin.Metadata.Version.ToString() != "0.15.6") throw new NotSupportedException("Reward routing requires the inspected Epic Loot 0.15.6 callbacks.");
      Assembly assembly = plugin.Instance.GetType().Assembly;
      // Passing true to GetType makes a missing type throw into the catch below.
      Type Type(string name) => assembly.GetType("EpicLoot." + name, true);
      Type helper = Type("EpicLootDropsHelper"), table = Type("LootTable");
      _instant = helper.GetProperty("InstantDropsEnabled", BindingFlags.Public | BindingFlags.Static) ?? throw new MissingMemberException(helper.FullName, "InstantDropsEnabled");
      if (_instant.PropertyType != typeof(bool) || _instant.GetGetMethod() == null || _instant.GetSetMethod() == null) throw new MissingMemberException("Epic Loot instant-drop flag differs.");
      _tables = RequireMethod(Type("LootRoller"), "GetLootTable", typeof(System.Collections.Generic.List<>).MakeGenericType(table), typeof(string));
      MethodInfo dropInfo = RequireMethod(helper, "TryGetDropInfo", typeof(bool), typeof(CharacterDrop), typeof(string).MakeByRefType(), typeof(int).MakeByRefType(), typeof(UnityEngine.Vector3).MakeByRefType());
      MethodInfo death = RequireMethod(Type("CharacterDrop_OnDeath_Patch"), "Postfix", typeof(void), typeof(CharacterDrop));
      MethodInfo ragdoll = RequireMethod(Type("Ragdoll_Setup_Patch"), "Postfix", typeof(void), typeof(Ragdoll), typeof(CharacterDrop));
      // This callback is only checked for presence and is not patched.
      RequireMethod(Type("Ragdoll_SpawnLoot_Patch"), "Postfix", typeof(void), typeof(Ragdoll), typeof(UnityEngine.Vector3));
      _patches = new Harmony("mellarel.beyond.epicloot");
      _patches.Patch(dropInfo, postfix: Hook(nameof(DropInfo)));
      _patches.Patch(death, prefix: Hook(nameof(Immediate)), finalizer: Hook(nameof(EndImmediate)));
      _patches.Patch(ragdoll, prefix: Hook(nameof(BeginRagdoll)), postfix: Hook(nameof(EndRagdoll)));
      Status = "Epic Loot " + plugin.Metadata.Version + ": optional reward bridge enabled.";
      log.LogInfo(Status);
    }
    catch (Exception error)
    {
      // Unpatches whatever was applied before the failure.
      Dispose();
      Status = "Epic Loot: optional reward bridge unavailable; " + error.GetBaseException().Message;
      log.LogWarning(Status);
    }
  }
  private static HarmonyMethod Hook(string name) => new(AccessTools.DeclaredMethod(typeof(EpicLootCompatibility), name));

  private static Decision Resolve(CharacterDrop drop)
  {
    if (drop == null) return default;
    ZNetView view = drop.GetComponent<ZNetView>();
    if (view == null || !view.IsValid()) return default;
    ZDO zdo = view.GetZDO();
    bool rift = RiftCreatures.Owned(zdo), odin = OdinCreatures.Is(drop.GetComponent<Character>()) || ConclavePrefabs.IsPrefab(zdo.GetPrefab()) || BalrogCreatures.Is(drop.GetComponent<Character>()) || MirrorCreatures.Is(drop.GetComponent<Character>());
    // A creature is managed if it is rift-owned, if it is a managed creature carrying a run id
    // that parses as an N-format Guid, or if it is in the odin group; anything else returns
    // default.
    if (!(rift || (PovAdapter.IsManagedCreature(zdo) && Guid.TryParseExact(zdo.GetString("mellarel.beyond.run", ""), "N", out _))) && !odin) return default;
    // The creature is managed but not rolled here when this peer is not the owner, when the drop
    // or the ZDO is marked cheated, or when the character is missing, a player or tamed.
    if (!view.IsOwner() || drop.m_cheated || zdo.GetInt(ZDOVars.s_cheated) == 2 || drop.GetComponent<Character>() == null || drop.GetComponent<Character>().IsPlayer() || drop.GetComponent<Character>().IsTamed()) return new Decision(null);
    try
    {
      string table = null;
      if (rift)
      {
        // A rift creature gets a table only if its profile is not cheated and the actor is named
        // or elite.
        if (RiftLootBridge.TryProfile(zdo, out RiftLootBridge.Profile profile) && !profile.Cheated && (profile.Actor.Named || profile.Actor.Elite))
          table = EpicLootPolicy.Table(profile.LootFloor, profile.Actor.Named);
      }
      else if (!odin)
      {
        // Boss floor creatures get a table from their floor. Creatures in the odin group get no
        // table, so their roll is suppressed.
        Beyond.Plugin.World.BossCreature creature = Beyond.Plugin.World.BossFloorDefinition.CreatureFor(zdo.GetPrefab());
        if (!string.IsNullOrWhiteSpace(creature?.Name)) table = EpicLootPolicy.Table(creature.Floor, creature.LootAlias != null);
      }
      // A table that the plugin resolves to an empty or non-list result is discarded, with one
      // warning per table name.
      if (table != null && _tables.Invoke(null, new object[] { table }) is not IList { Count: > 0 })
      {
        Warn(table, "Epic Loot table unavailable; optional Beyond roll skipped: " + table);
        table = null;
      }
      return new Decision(table);
    }
    catch (Exception error)
    {
      Warn("profile", "Epic Loot Beyond reward profile unavailable; optional roll skipped: " + error.GetBaseException().Message);
      return new Decision(null);
    }
  }
  /// <summary>
  /// Warnings are deduplicated by key. Every profile error shares one key, so only the first is
  /// logged.
  /// </summary>
  private static void Warn(string key, string message) { if (Warned.Add(key)) _log?.LogWarning(message); }
  /// <summary>
  /// Postfix on the drop-info query that only acts when the plugin already returned true. A
  /// suppressed decision turns the result to false; otherwise the table name is replaced and the
  /// level set to 1.
  /// </summary>
  private static void DropInfo(CharacterDrop __0, ref string __1, ref int __2, ref bool __result)
  {
    Decision decision = Resolve(__0);
    if (!decision.Managed || !__result) return;
    if (decision.Table == null) __result = false;
    else { __1 = decision.Table; __2 = 1; }
  }
  /// <summary>
  /// Returning false skips the plugin's death postfix. Unmanaged drops run normally. Managed drops
  /// without a table, or whose route refuses BeginImmediate, are skipped. Otherwise the
  /// instant-drop flag is forced on for the call and its previous value is kept in __state.
  /// </summary>
  private static bool Immediate(CharacterDrop __0, out InstantState __state)
  {
    __state = default;
    Decision decision = Resolve(__0);
    if (!decision.Managed) return true;
    if (decision.Table == null || !_routes.GetOrCreateValue(__0).BeginImmediate()) return false;
    __state.Previous = (bool)_instant.GetValue(null);
    __state.Changed = true;
    _instant.SetValue(null, true);
    return true;
  }
  /// <summary>
  /// Runs as a finalizer, so the flag is restored even when the callback throws, and returning
  /// __exception lets that exception propagate unchanged.
  /// </summary>
  private static Exception EndImmediate(InstantState __state, Exception __exception)
  {
    if (__state.Changed) _instant.SetValue(null, __state.Previous);
    return __exception;
  }
  /// <summary>
  /// For managed drops, notes the ragdoll's creation on the route and lets the plugin's ragdoll
  /// callback run only where this peer owns the ragdoll.
  /// </summary>
  private static bool BeginRagdoll(Ragdoll __0, CharacterDrop __1, out Decision __state)
  {
    __state = Resolve(__1);
    if (!__state.Managed) return true;
    _routes.GetOrCreateValue(__1).RagdollCreated();
    ZNetView view = __0 == null ? null : __0.GetComponent<ZNetView>();
    return view != null && view.IsValid() && view.IsOwner();
  }
  /// <summary>
  /// Harmony runs this postfix even when the prefix skipped the original, which is why ownership is
  /// checked again. It writes the table name and level into the ragdoll's ZDO. A suppressed
  /// decision writes an empty name and level 0, and zeroes the el-lky-rolls value.
  /// </summary>
  private static void EndRagdoll(Ragdoll __0, Decision __state)
  {
    if (!__state.Managed) return;
    ZNetView view = __0 == null ? null : __0.GetComponent<ZNetView>();
    if (view == null || !view.IsValid() || !view.IsOwner()) return;
    ZDO zdo = view.GetZDO();
    zdo.Set("characterName", __state.Table ?? "");
    zdo.Set("level", __state.Table != null ? 1 : 0);
    if (__state.Table == null) zdo.Set("el-lky-rolls", 0);
  }
  /// <summary>
  /// Replaces the routes table so old per-drop state is discarded. Status keeps its last text.
  /// </summary>
  internal static void Dispose()
  {
    _patches?.UnpatchSelf(); _patches = null;
    _routes = new ConditionalWeakTable<CharacterDrop, EpicLootPolicy.DeathRoute>();
    Warned.Clear();
  }
  /// <summary>
  /// Matches only public static methods with exactly these parameter types and this return type.
  /// </summary>
  internal static MethodInfo RequireMethod(Type type, string name, Type result, params Type[] args)
  {
    MethodInfo method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public, null, args, null);
    if (method == null || method.ReturnType != result) throw new MissingMethodException(type.FullName, name);
    return method;
  }
}
