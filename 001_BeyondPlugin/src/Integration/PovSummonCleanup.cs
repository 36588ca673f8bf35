/*
 * Marks summon actors created during a Beyond visit with identity keys on their ZDO, and dismisses
 * forge blades whose owner has left that visit. Support is probed once by reflection over the
 * native forge and ballista types. If the probe fails, the query methods return false, Tick
 * returns at once, and the Harmony patches are never applied. Postfixes on ballista placement and
 * blade animation stamp new actors, and the animation prefix can block creation outright. Tick
 * admits untracked live blades and re-checks tracked ones on each call. The Blades dictionary,
 * keyed by forge slot index, is the shared state, and Clear empties it when the scene is
 * destroyed.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration;

// Proof-gated cleanup for native but Beyond-created PoV 6.2 summon actors.
internal static class PovSummonCleanup {
  /// <summary>
  /// Every summon key shares this prefix, which lets HasEvidence and Valid tell Beyond's stamp
  /// apart from other data on the same ZDO.
  /// </summary>
  private const string Prefix = "mellarel.beyond.summon.";
  private const string Version = Prefix + "version", Run = Prefix + "run", Slot = Prefix + "slot",
    Floor = Prefix + "floor", Rift = Prefix + "rift", Kind = Prefix + "kind", CharacterKey = Prefix + "character";
  /// <summary>
  /// Tracked blades keyed by forge slot index (0 to Slots.Length - 1). An entry exists only after
  /// AdmitNativeBlade has matched the slot's item, native keeper and ZDO id.
  /// </summary>
  private static readonly Dictionary<int, TrackedBlade> Blades = new();
  /// <summary>
  /// Filled in by the Supported probe: the delay lookup used in Tick, and the two native methods
  /// that serve as Harmony targets.
  /// </summary>
  private static MethodInfo _animateDelay, _placed, _animate;
  /// <summary>
  /// Unscaled time before which Report stays silent, which limits logging to one message per 30
  /// seconds.
  /// </summary>
  private static float _nextError;
  /// <summary>
  /// Makes the probe run only once per session, and the result is cached even when the probe
  /// failed.
  /// </summary>
  private static bool _checked;
  private static bool _supported;
  /// <summary>
  /// A snapshot of owner, session, world and visit taken at admission. Tick compares each field
  /// with live state to decide whether to drop or dismiss the blade.
  /// </summary>
  private sealed class TrackedBlade {
    internal Player Owner;
    internal ZNet Network;
    internal ZNetScene Scene;
    internal long World, Character;
    internal string Run = "";
    internal int Slot, Floor;
    internal bool Rift;
    internal ItemDrop.ItemData Item;
    internal ZDOID Id;
  }

  internal static bool Supported {
    get {
      if (_checked) return _supported;
      _checked = true;
      try {
        Pov6Compatibility.Require("PoV summon cleanup", "ascendancies");
        // The shape flags matter: Slots must be a static readonly array and the Slot fields must
        // be writable instance fields, because Tick indexes Slots directly and writes ReadyAt.
        RequireField(typeof(PassiveTree.ForgeHost), "Slots", typeof(PassiveTree.ForgeHost.Slot[]), true, true);
        RequireField(typeof(PassiveTree.ForgeHost.Slot), "Item", typeof(ItemDrop.ItemData), false, false);
        RequireField(typeof(PassiveTree.ForgeHost.Slot), "Blade", typeof(Character), false, false);
        RequireField(typeof(PassiveTree.ForgeHost.Slot), "Id", typeof(ZDOID), false, false);
        RequireField(typeof(PassiveTree.ForgeHost.Slot), "Index", typeof(int), false, false);
        RequireField(typeof(PassiveTree.ForgeHost.Slot), "ReadyAt", typeof(float), false, false);
        RequireProperty(typeof(PassiveTree.ForgeHost.Slot), "Alive", typeof(bool));
        RequireProperty(typeof(PassiveTree.ForgeHost.Blade), "Keeper", typeof(long));
        RequireProperty(typeof(PassiveTree.ForgeHost.Blade), "SlotIndex", typeof(int));
        RequireProperty(typeof(PassiveTree.BallistaPiece), "Builder", typeof(long));
        _placed = Pov6Compatibility.StaticMethod(typeof(PassiveTree.Ballista), "RaisePlaced",
          typeof(void), typeof(PassiveTree.BallistaPiece), typeof(Player));
        _animate = Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost), "Animate",
          typeof(bool), typeof(Player), typeof(PassiveTree.ForgeHost.Slot));
        _animateDelay = Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost), "T",
          typeof(float), typeof(string));
        // Dismiss and Mirror are only checked for an exact signature here. Dismiss is called
        // directly from Tick.
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost), "Dismiss",
          typeof(void), typeof(PassiveTree.ForgeHost.Slot), typeof(PassiveTree.ForgeMasterFx.Cue?));
        Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost), "Mirror", typeof(void),
          typeof(PassiveTree.ForgeHost.Slot));
        // v6.2.7 kept these two nullable fields and introduced its dismissal
        // durability contract. Refuse that otherwise compatible layout rather
        // than share one blade's ordered message across two destruction paths.
        if (typeof(PassiveTree.ForgeHost.Slot).GetField("LastH", BindingFlags.Instance | BindingFlags.Public)
            != null || typeof(PassiveTree.ForgeHost.Slot).GetField("LastK", BindingFlags.Instance | BindingFlags.Public)
            != null) throw new InvalidOperationException(
          "Unsupported Living Steel dismissal durability contract.");
        // Reached only when every check above has passed without throwing.
        _supported = true;
      } catch (Exception supportError) {
        // Every failed Require lands here, so the probe logs once and stays unsupported.
        BeyondPlugin.Instance?.LoggerForWorld("PoV summon support is unavailable; existing Beyond gameplay remains enabled: " + supportError.Message);
      }
      return _supported;
    }
  }

  /// <summary>
  /// Accepts only a public field declared on owner itself, with exactly the expected type,
  /// staticness and readonly flag. Any mismatch throws, which fails the whole probe.
  /// </summary>
  private static void RequireField(Type owner, string name, Type expected, bool isStatic, bool readOnly) {
    FieldInfo field = owner.GetField(name, BindingFlags.DeclaredOnly
      | BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance));
    if (field == null || field.FieldType != expected || field.IsStatic != isStatic
      || field.IsInitOnly != readOnly) throw new MissingFieldException(
      "Unsupported PoV summon field: " + owner.FullName + "." + name);
  }

  /// <summary>
  /// Accepts only a public, non-indexed instance property declared on owner, with the expected type
  /// and a parameterless public instance getter.
  /// </summary>
  private static void RequireProperty(Type owner, string name, Type expected) {
    PropertyInfo property = owner.GetProperty(name, BindingFlags.Instance | BindingFlags.Public
      | BindingFlags.DeclaredOnly);
    MethodInfo getter = property?.GetGetMethod(false);
    if (property == null || property.PropertyType != expected
      || property.GetIndexParameters().Length != 0 || getter == null || getter.IsStatic
      || getter.GetParameters().Length != 0) throw new MissingMemberException(
      "Unsupported PoV summon property: " + owner.FullName + "." + name);
  }

  // Exact identity for future cleanup. Existing gameplay never depends on this
  // marker and old untagged PoV objects remain visible and usable.
  internal static bool Numbered(ZDO zdo, int slot, int floor) =>
    Core.SummonCleanupRules.Numbered(Valid(zdo), zdo.GetBool(Rift), zdo.GetInt(Slot, -1),
      zdo.GetInt(Floor, -1), slot, floor);

  /// <summary>
  /// Matches a valid stamp against a rift run id and blueprint slot. The comparison rules live in
  /// Core.SummonCleanupRules.
  /// </summary>
  internal static bool InRift(ZDO zdo, string run, int slot) =>
    Core.SummonCleanupRules.Rift(Valid(zdo), zdo.GetBool(Rift), zdo.GetString(Run), zdo.GetInt(Slot, -1),
      run, slot);

  /// <summary>
  /// Any valid stamp counts, whatever its run, slot or floor.
  /// </summary>
  internal static bool InHub(ZDO zdo) => Valid(zdo);

  /// <summary>
  /// Requires version key 1 and an exact actor first. The keeper passed to the rule check comes
  /// from the native owner key: the creator key for ballistas and the minion keeper key for blades.
  /// </summary>
  private static bool Valid(ZDO zdo) {
    if (!Supported || zdo == null || !zdo.IsValid() || zdo.GetInt(Version) != 1) return false;
    string kind = zdo.GetString(Kind);
    if (!ExactActor(zdo, kind)) return false;
    long keeper = kind == "ballista" ? zdo.GetLong(ZDOVars.s_creator) : zdo.GetLong("pt_minion_keeper");
    return Core.SummonCleanupRules.Valid(zdo.GetInt(Version), zdo.GetString(Run), zdo.GetInt(Slot, -1),
      zdo.GetInt(Floor, -1), zdo.GetBool(Rift), kind, zdo.GetLong(CharacterKey), keeper);
  }

  /// <summary>
  /// Maps kind to one of two prefab names; an unknown kind gives an empty name and fails at once.
  /// The ZDO prefab hash must equal that name's stable hash, and the registered prefab must carry
  /// the expected native components. A blade must also hold a residence slot within 0 to
  /// Slots.Length - 1.
  /// </summary>
  private static bool ExactActor(ZDO zdo, string kind) {
    string name = kind == "ballista" ? "PT_Ballista" : kind == "blade" ? "PT_ForgeBlade" : "";
    if (name.Length == 0 || zdo.GetPrefab() != name.GetStableHashCode()) return false;
    GameObject prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
    if (prefab == null || prefab.name != name || (kind == "ballista"
      ? prefab.GetComponent<PassiveTree.BallistaPiece>() == null || prefab.GetComponent<Piece>() == null
      : prefab.GetComponent<PassiveTree.ForgeHost.Blade>() == null || prefab.GetComponent<Character>() == null))
      return false;
    if (kind == "blade") {
      int residence = zdo.GetInt("pt_fg_slot", -1);
      if (residence < 0 || residence >= PassiveTree.ForgeHost.Slots.Length) return false;
    }
    return true;
  }

  /// <summary>
  /// Stamps a freshly created actor that the local player owns inside the current visit. The 144
  /// limit is 12 squared, so the actor must lie within 12 units of the player unless
  /// requirePlacementReach is false. An actor that already carries any evidence is refused, so an
  /// existing stamp is never overwritten.
  /// </summary>
  private static bool Stamp(Player player, ZNetView view, string kind, out TrackedBlade tracked,
      bool requirePlacementReach = true) {
    tracked = null;
    if (player == null || player != Player.m_localPlayer || view == null || !view.IsValid() || !view.IsOwner()
      || ZNet.instance == null || ZNetScene.instance == null
      || !BeyondSummonVisit.TryLocal(player, out string run, out int slot, out int floor, out bool rift)
      || (requirePlacementReach && (view.transform.position - player.transform.position).sqrMagnitude
        > 144f)
      || !BeyondSummonVisit.ContainsLocal(player, view.transform.position)) return false;
    ZDO zdo = view.GetZDO();
    if (zdo == null || !zdo.IsValid() || !ExactActor(zdo, kind)) return false;
    long character = player.GetPlayerID();
    long keeper = kind == "ballista" ? zdo.GetLong(ZDOVars.s_creator) : zdo.GetLong("pt_minion_keeper");
    if (!Core.SummonCleanupRules.Valid(1, run, slot, floor, rift, kind, character, keeper) || HasEvidence(zdo))
      return false;
    // Version is written last. Valid then re-reads every stored key as a final consistency check.
    zdo.Set(Run, run);
    zdo.Set(Slot, slot);
    zdo.Set(Floor, floor);
    zdo.Set(Rift, rift);
    zdo.Set(Kind, kind);
    zdo.Set(CharacterKey, character);
    zdo.Set(Version, 1);
    // On failure the keys written above stay on the ZDO, but nothing is tracked.
    if (!Valid(zdo)) return false;
    tracked = Track(player, zdo, run, slot, floor, rift);
    return true;
  }

  /// <summary>
  /// Any non-default key counts as evidence. For example, a stored slot of 0 differs from the -1
  /// default, so a partly written stamp still blocks Stamp.
  /// </summary>
  private static bool HasEvidence(ZDO zdo) =>
    zdo.GetInt(Version) != 0 || zdo.GetString(Run).Length != 0 || zdo.GetString(Kind).Length != 0
    || zdo.GetLong(CharacterKey) != 0 || zdo.GetInt(Slot, -1) != -1 || zdo.GetInt(Floor, -1) != -1
    || zdo.GetBool(Rift);

  /// <summary>
  /// Captures the current network, scene and world id so that Tick can detect a session change
  /// after admission.
  /// </summary>
  private static TrackedBlade Track(Player player, ZDO zdo, string run, int slot, int floor, bool rift) => new() {
    Owner = player, Network = ZNet.instance, Scene = ZNetScene.instance, World = ZNet.instance.GetWorldUID(),
    Character = player.GetPlayerID(), Run = run, Slot = slot, Floor = floor, Rift = rift, Id = zdo.m_uid
  };

  /// <summary>
  /// The slot must be the very object held in Slots at its index, and its item must be the exact
  /// object in the local inventory. The blade's native keeper, slot index and ZDO id must all
  /// match. An already stamped blade is accepted only when every stored key matches the current
  /// visit; an unstamped one is stamped without the reach check.
  /// </summary>
  private static void AdmitNativeBlade(Player player, PassiveTree.ForgeHost.Slot slot) {
    if (player == null || player != Player.m_localPlayer || slot == null || !slot.Alive
      || slot.Item == null || slot.Index < 0 || slot.Index >= PassiveTree.ForgeHost.Slots.Length
      || !ReferenceEquals(PassiveTree.ForgeHost.Slots[slot.Index], slot)
      || !BeyondSummonVisit.TryLocal(player, out string run, out int blueprint, out int floor, out bool rift))
      return;
    Inventory inventory = player.GetInventory();
    if (inventory == null) return;
    bool slotItem = false;
    // This is a reference comparison, so an equal but distinct item instance does not qualify.
    foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (ReferenceEquals(item, slot.Item)) {
      slotItem = true;
      break;
    }
    if (!slotItem) return;
    PassiveTree.ForgeHost.Blade native = slot.Blade.GetComponent<PassiveTree.ForgeHost.Blade>();
    ZNetView view = slot.Blade.GetComponent<ZNetView>();
    if (native == null || native.Keeper != player.GetPlayerID() || native.SlotIndex != slot.Index
      || view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().m_uid != slot.Id
      || !BeyondSummonVisit.ContainsLocal(player, view.transform.position)) return;
    ZDO zdo = view.GetZDO();
    if (!ExactActor(zdo, "blade")) return;
    TrackedBlade tracked;
    if (HasEvidence(zdo)) {
      if (!Valid(zdo) || zdo.GetString(Kind) != "blade" || zdo.GetString(Run) != run
        || zdo.GetInt(Slot, -1) != blueprint || zdo.GetInt(Floor, -1) != floor
        || zdo.GetBool(Rift) != rift || zdo.GetLong(CharacterKey) != player.GetPlayerID()) return;
      tracked = Track(player, zdo, run, blueprint, floor, rift);
    } else if (!Stamp(player, view, "blade", out tracked, false) || tracked == null) return;
    // The item is remembered so that Tick drops the entry if the slot is refilled with another
    // item.
    tracked.Item = slot.Item;
    Blades[slot.Index] = tracked;
  }

  /// <summary>
  /// Untracked slots get an admission attempt. A tracked entry is dropped when the player, network,
  /// scene, world or character has changed, or when the slot's id, item or liveness has changed.
  /// When the local visit no longer matches the recorded run, blueprint, floor and rift, the blade
  /// is dismissed, but only if its ZDO still carries this character's valid stamp.
  /// </summary>
  internal static void Tick() {
    if (!Supported) return;
    try {
      for (int i = 0; i < PassiveTree.ForgeHost.Slots.Length; i++) {
        if (!Blades.TryGetValue(i, out TrackedBlade exact)) {
          AdmitNativeBlade(Player.m_localPlayer, PassiveTree.ForgeHost.Slots[i]);
          continue;
        }
        if (exact.Owner == null || exact.Owner != Player.m_localPlayer || !ReferenceEquals(exact.Network, ZNet.instance)
          || !ReferenceEquals(exact.Scene, ZNetScene.instance) || ZNet.instance == null
          || exact.World != ZNet.instance.GetWorldUID() || exact.Character != exact.Owner.GetPlayerID()) {
          Blades.Remove(i);
          continue;
        }
        PassiveTree.ForgeHost.Slot slot = PassiveTree.ForgeHost.Slots[i];
        if (slot.Id != exact.Id || !ReferenceEquals(slot.Item, exact.Item) || !slot.Alive) {
          Blades.Remove(i);
          continue;
        }
        if (!BeyondSummonVisit.TryLocal(exact.Owner, out string run, out int blueprint, out int floor, out bool rift)
          || run != exact.Run || blueprint != exact.Slot || floor != exact.Floor || rift != exact.Rift) {
          ZNetView view = slot.Blade.GetComponent<ZNetView>();
          if (view != null && view.IsValid() && view.GetZDO().m_uid == exact.Id && Valid(view.GetZDO())
            && view.GetZDO().GetLong(CharacterKey) == exact.Character) {
            // After dismissal, ReadyAt is pushed forward by the native animate delay, keeping any
            // later value already set. For example, with ReadyAt 10, time 8 and delay 3, the new
            // value is max(10, 11) = 11. A non-finite or negative delay leaves ReadyAt unchanged.
            PassiveTree.ForgeHost.Dismiss(slot, null);
            float delay = (float)_animateDelay.Invoke(null, new object[] { "forge.animate-delay" });
            if (float.IsFinite(delay) && delay >= 0f) slot.ReadyAt = Mathf.Max(slot.ReadyAt, Time.time + delay);
            // If the view check above fails, the entry is kept and retried on the next call.
            Blades.Remove(i);
          }
        }
      }
    } catch (Exception error) { Report(error); }
  }

  /// <summary>
  /// Resetting the throttle lets the first error after a new scene be logged immediately.
  /// </summary>
  internal static void Clear() {
    Blades.Clear();
    _nextError = 0;
  }

  private static void Report(Exception error) {
    if (Time.unscaledTime < _nextError) return;
    _nextError = Time.unscaledTime + 30;
    BeyondPlugin.Instance?.LoggerForWorld("PoV summon cleanup retained unresolved actor evidence: " + error.Message);
  }

  [HarmonyPatch]
  private static class PlacedBallista {
    /// <summary>
    /// The patch is applied only when the probe succeeded, and it targets the reflected placement
    /// method.
    /// </summary>
    private static bool Prepare() => Supported;
    private static MethodBase TargetMethod() => _placed;
    /// <summary>
    /// Stamps the ballista only when the player is in a visit and both the native builder and the
    /// piece creator equal that player's id. Any shortfall is logged, and the actor is left in
    /// place.
    /// </summary>
    private static void Postfix(PassiveTree.BallistaPiece __0, Player __1) {
      try {
        if (__1 == null || !BeyondSummonVisit.TryLocal(__1, out _, out _, out _, out _)) return;
        if (__0 != null && __0.Builder == __1.GetPlayerID() && __0.GetComponent<Piece>()?.GetCreator()
          == __1.GetPlayerID() && Stamp(__1, __0.GetComponent<ZNetView>(), "ballista", out TrackedBlade _)) return;
        Report(new InvalidOperationException(
          "A newly placed Beyond ballista lacks exact summon evidence; native actor retained for review."));
      } catch (Exception placedError) { Report(placedError); }
    }
  }

  [HarmonyPatch]
  private static class AnimatedBlade {
    private static bool Prepare() => Supported;
    private static MethodBase TargetMethod() => _animate;
    /// <summary>
    /// Cancels native blade creation when the visit blocks creation for the local player, reporting
    /// false as the native result. On an error, the native method runs normally.
    /// </summary>
    private static bool Prefix(Player __0, ref bool __result) {
      try {
        if (__0 == null || __0 != Player.m_localPlayer || !BeyondSummonVisit.BlockCreation(__0)) return true;
        __result = false;
        return false;
      } catch (Exception animateError) {
        Report(animateError);
        return true;
      }
    }
    /// <summary>
    /// Only a successful animation leads to admission, so the new blade is tracked at once instead
    /// of waiting for Tick.
    /// </summary>
    private static void Postfix(Player __0, PassiveTree.ForgeHost.Slot __1, bool __result) {
      if (!__result) return;
      try { AdmitNativeBlade(__0, __1); } catch (Exception learnError) { Report(learnError); }
    }
  }

  [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
  private static class SceneEnd {
    /// <summary>
    /// Clearing here drops tracked references to the ending network and scene.
    /// </summary>
    private static void Prefix() => Clear();
  }
}
