/*
 * Decides which player earns credit when a Beyond creature is hit or killed by a native ballista
 * shot or minion. The native owner lookups are bound once as delegates by Validate, which Ready
 * attempts lazily and does not retry after a failure. A Harmony prefix on Character.RPC_Damage
 * records the victim and hit in a thread-static slot, so DamageOwner can find the hit that caused
 * the damage. Resolve returns a player only when the native owner, the keeper id and both visit
 * positions agree.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration;

internal static class PovSummonCredit {
  private sealed class DamageContext {
    internal Character Victim;
    internal HitData Hit;
  }
  /// <summary>
  /// Assigned last in Validate and used as the ready flag, so a partly bound set of delegates never
  /// counts as ready.
  /// </summary>
  private static Func<Character, Player> _characterOwner;
  private static Func<Character, bool> _isMinion;
  private static Func<HitData, Player> _ballistaOwner;
  private static Func<HitData, ZDOID> _shotFrom;
  private static Type _ballistaPiece;
  private static PropertyInfo _builder;
  /// <summary>
  /// Set on the first attempt so that a failed Validate is not repeated.
  /// </summary>
  private static bool _attempted;
  /// <summary>
  /// Each thread has its own context, so damage handled on different threads cannot see each
  /// other's hit.
  /// </summary>
  [ThreadStatic] private static DamageContext _damage;

  /// <summary>
  /// Throws on any missing or mismatched type or member. BallistaPiece must be a MonoBehaviour so
  /// it can be fetched with GetComponent and its Builder read by reflection.
  /// </summary>
  internal static void Validate() {
    if (_characterOwner != null) return;
    Assembly sharedTypes = Pov6Compatibility.Require("Summon ownership credit", "ballistas");
    Type ownerType = sharedTypes.GetType("PassiveTree.KillCredit", true);
    Type tagsType = sharedTypes.GetType("PassiveTree.CreatureTags", true);
    Type ballistaType = sharedTypes.GetType("PassiveTree.Ballista", true);
    Type pieceType = sharedTypes.GetType("PassiveTree.BallistaPiece", true);
    if (!typeof(MonoBehaviour).IsAssignableFrom(pieceType)) throw new InvalidOperationException(
      "Unsupported native PoV ballista component.");
    PropertyInfo builder = pieceType.GetProperty("Builder", BindingFlags.Instance | BindingFlags.Public
      | BindingFlags.DeclaredOnly);
    MethodInfo builderGetter = builder?.GetGetMethod();
    if (builder == null || builder.PropertyType != typeof(long) || builder.GetIndexParameters().Length != 0
      || builderGetter == null || builderGetter.IsStatic) throw new MissingMemberException(
      "Unsupported native PoV ballista builder.");
    MethodInfo ofMethod = Pov6Compatibility.StaticMethod(ownerType, "Of", typeof(Player), typeof(Character));
    MethodInfo minionMethod = Pov6Compatibility.StaticMethod(tagsType, "Minion", typeof(bool), typeof(Character));
    MethodInfo builderMethod = Pov6Compatibility.StaticMethod(ballistaType, "BuilderOf", typeof(Player), typeof(HitData));
    MethodInfo shotFromMethod = Pov6Compatibility.StaticMethod(ballistaType, "ShotFrom", typeof(ZDOID), typeof(HitData));
    // CreateDelegate throws on a signature mismatch, so a failure here leaves every field unset.
    Func<Character, Player> characterOwner = (Func<Character, Player>)Delegate.CreateDelegate(typeof(Func<Character, Player>), ofMethod);
    Func<Character, bool> isMinion = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), minionMethod);
    Func<HitData, Player> ballistaOwner = (Func<HitData, Player>)Delegate.CreateDelegate(typeof(Func<HitData, Player>), builderMethod);
    Func<HitData, ZDOID> shotFrom = (Func<HitData, ZDOID>)Delegate.CreateDelegate(typeof(Func<HitData, ZDOID>), shotFromMethod);
    _builder = builder;
    _ballistaPiece = pieceType;
    _isMinion = isMinion;
    _ballistaOwner = ballistaOwner;
    _shotFrom = shotFrom;
    _characterOwner = characterOwner;
  }

  /// <summary>
  /// The first call runs Validate and logs any failure. Later calls return false without retrying.
  /// </summary>
  private static bool Ready() {
    if (_characterOwner != null) return true;
    if (_attempted) return false;
    _attempted = true;
    try { Validate(); return true; }
    catch (Exception error) {
      BeyondPlugin.Instance?.LoggerForWorld("PoV summon kill credit is unavailable; native combat remains unchanged: "
        + error.Message);
      return false;
    }
  }

  /// <summary>
  /// A direct player hit wins. Otherwise credit is traced through the summon that dealt the hit.
  /// </summary>
  internal static Player FinalHit(Character victim, HitData hit) {
    Player player = hit?.GetAttacker() as Player;
    return player != null ? player : Resolve(victim, hit, hit?.GetAttacker());
  }

  /// <summary>
  /// Uses the stored hit only if it was recorded for this same victim. Otherwise the hit is null,
  /// which leaves only the minion path open.
  /// </summary>
  internal static Player DamageOwner(Character victim, Character attacker) {
    if (attacker is Player player) return player;
    HitData hit = ReferenceEquals(_damage?.Victim, victim) ? _damage.Hit : null;
    return Resolve(victim, hit, attacker);
  }

  /// <summary>
  /// Only the owner of the victim's ZNetView resolves credit. Turret hits are traced through the
  /// shot's ZDOID to the ballista piece and its builder; other hits go through the minion tag and
  /// the keeper key.
  /// </summary>
  private static Player Resolve(Character victim, HitData hit, Character attacker) {
    if (victim == null) return null;
    ZNetView victimView = victim.GetComponent<ZNetView>();
    if (victimView == null || !victimView.IsValid() || !victimView.IsOwner()) return null;
    ZDO victimZdo = victimView.GetZDO();
    bool exactRiftHere = RiftCreatures.Owned(victimZdo);
    string hereRun = victimZdo.GetString("mellarel.beyond.run", "");
    // Since && binds tighter than ||, this reads as: neither a rift nor a managed creature, or a
    // run id that is not 32 hex digits, or lookups not ready.
    if (!exactRiftHere && !PovAdapter.IsManagedCreature(victimZdo) || !Guid.TryParseExact(hereRun, "N", out _) || !Ready()) return null;
    try {
      Player owner = null;
      UnityEngine.Component source = null;
      long keeper = 0;
      if (hit != null && hit.m_hitType == HitData.HitType.Turret) {
        ZDOID shot = _shotFrom.Invoke(hit);
        GameObject shotObject = shot.IsNone() ? null : ZNetScene.instance?.FindInstance(shot);
        ZNetView shotView = shotObject == null ? null : shotObject.GetComponent<ZNetView>();
        // The shot's object must still exist under the same id and carry the ballista prefab hash.
        if (shotView == null || !shotView.IsValid() || shotView.GetZDO().m_uid != shot
          || shotView.GetZDO().GetPrefab() != "PT_Ballista".GetStableHashCode()) return null;
        source = shotObject.GetComponent(_ballistaPiece);
        if (source == null) return null;
        keeper = (long)_builder.GetValue(source);
        owner = _ballistaOwner.Invoke(hit);
      } else if (attacker != null && _isMinion.Invoke(attacker)) {
        ZNetView sourceView = attacker.GetComponent<ZNetView>();
        if (sourceView == null || !sourceView.IsValid()) return null;
        keeper = sourceView.GetZDO().GetLong("pt_minion_keeper");
        owner = _characterOwner.Invoke(attacker);
        source = attacker;
      }
      // All four identities must agree, and the exact source and victim must
      // still be at home in that same visit. Any conflict pays no summon XP.
      if (owner == null || source == null || keeper == 0 || keeper != owner.GetPlayerID()
        || !BeyondSummonVisit.ValidCredit(hereRun, owner, victim.transform.position, exactRiftHere)
        || !BeyondSummonVisit.ValidCredit(hereRun, owner, source.transform.position, exactRiftHere)) return null;
      return owner;
    } catch (Exception error) {
      // Any exception turns credit off for the rest of the session by clearing the ready delegate
      // and blocking retries.
      _characterOwner = null;
      _attempted = true;
      BeyondPlugin.Instance?.LoggerForWorld("PoV summon ownership credit stopped safely: " + error.Message);
      return null;
    }
  }

  [HarmonyPatch(typeof(Character), "RPC_Damage")]
  private static class DamageHit {
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData hit, out DamageContext __state) {
      __state = _damage;
      _damage = null;
      ZNetView view = __instance == null ? null : __instance.GetComponent<ZNetView>();
      if (hit != null && view != null && view.IsValid() && view.IsOwner()
        && RiftCreatures.Owned(view.GetZDO()))
        _damage = new DamageContext { Victim = __instance, Hit = hit };
    }
    /// <summary>
    /// Runs whether or not the original method throws. It restores the outer context and passes the
    /// original exception through unchanged.
    /// </summary>
    private static Exception Finalizer(DamageContext __state, Exception __exception) {
      _damage = __state;
      return __exception;
    }
  }
}
