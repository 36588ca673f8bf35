/*
 * Harmony patches that keep the game's native encounter, merchant, hall-map, anvil, container and
 * wear code from acting on actors and stations marked as island services. Most prefixes resolve
 * the actor's service kind or ZDO through Pov6IslandServices, then either let the native call run
 * or skip it with a refusal result. Anvil deposits, withdrawals, crafts and actions go through
 * Pov6IslandTransactions.NativeAnvilAction, whose callback calls the patched native method again.
 * Containers claimed by PrivateBeyondAnvil or PrivateRunicChest are kept out of this native anvil
 * and cache code. Postfixes on actor lifecycle methods hand the instance to Pov6IslandServices for
 * grounding, posing and synchronization.
 */
using BepInEx.Bootstrap;
using Beyond.Core;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters;
using HallMaps = PassiveTree.Encounters.HallMaps;
using PassiveTree.RunicCraft;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Beyond.Plugin.Integration {
  internal static class Pov6IslandServicesHooks {
    /// <summary>
    /// An actor counts as owned when its ZDO carries the island service key and
    /// Pov6IslandServices.Matches accepts that stored value for it; a null ZDO is never owned, so
    /// lookups of missing ZDOs let the native code run.
    /// </summary>
    private static bool Owned(ZDO actor) {
      return actor != null && Pov6IslandServices.Matches(actor, actor.GetString("mellarel.beyond.pov6.island.service", ""));
    }
    /// <summary>
    /// Only the "anvil" and "runechest" kinds count as fixed stations, and the damage, removal,
    /// inventory-drop and wear patches below protect exactly these two.
    /// </summary>
    private static bool FixedAccess(Component actor) {
      string kind = Pov6IslandServices.Service(actor);
      return kind == "anvil" || kind == "runechest";
    }
    private static bool PrivateStation(Container container) {
      return PrivateBeyondAnvil.IsStation(container) || PrivateRunicChest.IsStation(container);
    }
    /// <summary>
    /// Resolves a declared instance method by exact parameter list and return type. Any mismatch
    /// raises MissingMethodException rather than handing Harmony a different method to patch.
    /// </summary>
    private static MethodInfo InstanceMethod(Type owner, string name, Type result, params Type[] parameters) {
      var method = AccessTools.DeclaredMethod(owner, name, parameters);
      if (method == null || method.IsStatic || method.ReturnType != result) throw new MissingMethodException("Unsupported island method " + owner.FullName + "." + name + " signature.");
      return method;
    }
    [HarmonyPatch]
    private static class NoNativeClaimRpc {
      /// <summary>
      /// Both encounter desks share one Serve signature; the int is passed by reference, so
      /// MakeByRefType is needed to match it.
      /// </summary>
      static IEnumerable<MethodBase> TargetMethods() {
        yield return Pov6Compatibility.StaticMethod(typeof(Sigrid), "Serve", typeof(EncounterDesk.Code), typeof(ZDO), typeof(EncounterDesk.Op), typeof(int).MakeByRefType(), typeof(long), typeof(long));
        yield return Pov6Compatibility.StaticMethod(typeof(Wanderer), "Serve", typeof(EncounterDesk.Code), typeof(ZDO), typeof(EncounterDesk.Op), typeof(int).MakeByRefType(), typeof(long), typeof(long));
      }
      /// <summary>
      /// For an island-owned ZDO the native claim is skipped and reported as already claimed, so
      /// neither desk grants its reward through this path.
      /// </summary>
      [HarmonyPriority(Priority.First)] static bool Prefix(ZDO zdo, ref EncounterDesk.Code __result) {
        if (!Owned(zdo)) return true;
        __result = EncounterDesk.Code.AlreadyClaimed;
        return false;
      }
    }
    [HarmonyPatch]
    private static class NoNativeIslandSale {
      static Type SaleType { get { return typeof(Merchants).Assembly.GetType("PassiveTree.Encounters.MerchantSale", false); } }
      /// <summary>
      /// Harmony applies this patch only when Prepare returns true, so it is silently left out when
      /// the MerchantSale type cannot be found in the Merchants assembly.
      /// </summary>
      static bool Prepare() { return SaleType != null; }
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(SaleType, "Sell", typeof(string), typeof(Player), typeof(ItemDrop.ItemData), typeof(ZDOID), typeof(Action<string,int,bool>)); }
      /// <summary>
      /// __2 binds the third Sell parameter by position, the ZDOID of the selling actor.
      /// </summary>
      [HarmonyPriority(Priority.First)] static bool Prefix(ZDOID __2, ref string __result) {
        if (!Owned(ZDOMan.instance?.GetZDO(__2))) return true;
        __result = "Selling is available at world merchants; island trade is unchanged.";
        return false;
      }
    }
    [HarmonyPatch]
    private static class NoNativeMerchantRpc {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Merchants), "OnAsk", typeof(void), typeof(long), typeof(ZPackage)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(ZPackage pkg) {
        try {
          // Reads from a copy so that the package handed to the native OnAsk keeps its read
          // position. The leading int is skipped to reach the ZDOID, and any read failure lets the
          // native handler run.
          var copy = new ZPackage(pkg.GetArray());
          copy.ReadInt();
          return !Owned(ZDOMan.instance?.GetZDO(copy.ReadZDOID()));
        } catch { return true; }
      }
    }
    [HarmonyPatch]
    private static class NoNativeMerchantDelivery {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Merchants), "Deliver", typeof(void), typeof(Merchants.Entry), typeof(ZDOID?), typeof(Vector3)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Merchants.Entry e, ZDOID? where) {
        // A null entry passes through. Otherwise delivery is blocked when the nonce starts with
        // "beyond-island:", or when a target ZDOID is given and resolves to an owned actor;
        // entries with no target and a different nonce run natively.
        return e == null || (!e.Nonce.StartsWith("beyond-island:", StringComparison.Ordinal) && (!where.HasValue || !Owned(ZDOMan.instance?.GetZDO(where.Value))));
      }
    }
    [HarmonyPatch]
    private static class NoNativeMerchantSettlement {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Merchants), "Settle", typeof(void), typeof(ZDOID), typeof(Vector3)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(ZDOID zid) { return !Owned(ZDOMan.instance?.GetZDO(zid)); }
    }
    [HarmonyPatch]
    private static class NoIslandRenewalPayment {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(HallMaps.HallMapShop), "UseRenewal", typeof(string), typeof(Player)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Player p, ref string __result) {
        // This check uses the player's position rather than a ZDO, so any renewal used inside the
        // shared trader hub space is refused and the native payment is never taken.
        if (p == null || !Beyond.Plugin.World.SharedTraderHubSpace.Contains(p.transform.position)) return true;
        __result = "Island stock stays with its saved encounter. The rune has not been spent.";
        return false;
      }
    }
    [HarmonyPatch]
    private static class NoNativeIslandRestock {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(HallMaps.HallMapShop), "ServerRenew", typeof(bool), typeof(string), typeof(string), typeof(string).MakeByRefType()); }
      [HarmonyPriority(Priority.First)] static bool Prefix(string target, ref string why, ref bool __result) {
        // Targets take the form "zdo:<long>:<uint>"; for example "zdo:123:45" splits into three
        // parts and becomes ZDOID(123, 45). Any other shape, an unparsable part, or an actor that
        // is not owned falls through to the native renewal.
        if (target == null || !target.StartsWith("zdo:", StringComparison.Ordinal)) return true;
        string[] parts = target.Split(':'); long uid; uint userId;
        if (parts.Length != 3 || !long.TryParse(parts[1], out uid) || !uint.TryParse(parts[2], out userId) || !Owned(ZDOMan.instance?.GetZDO(new ZDOID(uid, userId)))) return true;
        why = "Island stock stays with its saved encounter.";
        __result = false;
        return false;
      }
    }
    [HarmonyPatch]
    private static class NoNativeIslandRenewalDebit {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(HallMaps.HallMapShop), "RenewNow", typeof(string), typeof(Player), typeof(string)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(string target, ref string __result) {
        // Same target parsing as the restock patch; only an owned island actor gets the refusal
        // message instead of the native debit.
        if (target == null || !target.StartsWith("zdo:", StringComparison.Ordinal)) return true;
        string[] parts = target.Split(':'); long uid; uint userId;
        if (parts.Length != 3 || !long.TryParse(parts[1], out uid) || !uint.TryParse(parts[2], out userId) || !Owned(ZDOMan.instance?.GetZDO(new ZDOID(uid, userId)))) return true;
        __result = "Island stock is fixed; use Renewed Trade at world merchants.";
        return false;
      }
    }
    [HarmonyPatch]
    private static class NativeAnvilLeaseAction {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Anvil), "Do", typeof(void), typeof(Container), typeof(Action)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Container c, ref Action act, bool __runOriginal) {
        // Returning false without setting anything skips the native action for private stations,
        // so the action is never run here.
        if (PrivateStation(c)) return false;
        if (Pov6IslandServices.Service(c) != "anvil") return true;
        // __runOriginal is false when an earlier prefix has already skipped the native method;
        // keeping it skipped stops this patch from reviving a call another patch refused.
        if (!__runOriginal) return false;
        var actor = c.GetComponent<ZNetView>().GetZDO();
        if (!Pov6IslandTransactions.NativeAnvilActionAllowed(actor)) return false;
        var owner = Player.m_localPlayer;
        long world = ZNet.instance.GetWorldUID();
        // The transaction context is captured now and compared again when the action fires; an
        // empty context skips the native action.
        string context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
        if (context.Length == 0) return false;
        Action original = act;
        // The wrapped action runs only if the same local player, world UID, container ZDO and
        // transaction context are still current when it is invoked. After that it is forwarded
        // through NativeAnvilAction rather than being called directly.
        act = () => { if (owner == null || owner != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.GetWorldUID() != world || c == null || c.GetComponent<ZNetView>()?.GetZDO() != actor || Pov6IslandTransactions.LocalContext?.Invoke(actor) != context) return; Pov6IslandTransactions.NativeAnvilAction(c, original); };
        return true;
      }
    }
    [HarmonyPatch]
    private static class NativeAnvilDeposit {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Anvil), "Deposit", typeof(bool), typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Container c,Inventory from,ItemDrop.ItemData item,int amount,bool __runOriginal,ref bool __result) {
        if (PrivateStation(c)) return false;
        if (Pov6IslandServices.Service(c) != "anvil") return true;
        if (!__runOriginal) return false;
        // While a transaction is in flight, this prefix is reached by the nested Anvil.Deposit
        // call below, and the native deposit then runs only if the actor is allowed a native anvil
        // action.
        if (Pov6IslandTransactions.InFlight) return Pov6IslandTransactions.NativeAnvilActionAllowed(c.GetComponent<ZNetView>().GetZDO());
        // The outer call always skips the native method and reports whatever the nested call
        // produced; if NativeAnvilAction never invokes the callback, the deposit reports false.
        bool result=false; Pov6IslandTransactions.NativeAnvilAction(c,()=>{result=Anvil.Deposit(c,from,item,amount);}); __result=result; return false;
      }
    }
    [HarmonyPatch]
    private static class NativeAnvilWithdraw {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Anvil), "Withdraw", typeof(int), typeof(Container), typeof(string), typeof(Inventory), typeof(int)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Container c,string id,Inventory to,int want,bool __runOriginal,ref int __result) {
        if (PrivateStation(c)) return false;
        if (Pov6IslandServices.Service(c) != "anvil") return true;
        if (!__runOriginal) return false;
        if (Pov6IslandTransactions.InFlight) return Pov6IslandTransactions.NativeAnvilActionAllowed(c.GetComponent<ZNetView>().GetZDO());
        // Same routing as Deposit; the withdrawn count stays 0 when the callback is not invoked.
        int result=0; Pov6IslandTransactions.NativeAnvilAction(c,()=>{result=Anvil.Withdraw(c,id,to,want);}); __result=result; return false;
      }
    }
    [HarmonyPatch]
    private static class NativeAnvilUpgrade {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Anvil), "Upgrade", typeof(bool), typeof(Container), typeof(string).MakeByRefType()); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Container c,bool __runOriginal,ref string why,ref bool __result) {
        if (PrivateStation(c)) return false;
        if (Pov6IslandServices.Service(c) != "anvil") return true;
        if (!__runOriginal) return false;
        // Native upgrades of the communal anvil are always refused with a reason, and no materials
        // are consumed here.
        why="The communal anvil is fully upgraded."; __result=false; return false;
      }
    }
    [HarmonyPatch]
    private static class NativeAnvilCraft {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Craft), "Commit", typeof(Craft.Outcome), typeof(Container), typeof(IList<string>)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Container c,IList<string> mods,bool __runOriginal,ref Craft.Outcome __result) {
        // For private stations the native craft runs only when PrivateBeyondAnvil handles this
        // container, treats it as private and reports Busy, and no earlier prefix has skipped it.
        if (PrivateStation(c)) return __runOriginal && PrivateBeyondAnvil.Handles(c) && PrivateBeyondAnvil.IsPrivate(c) && PrivateBeyondAnvil.Busy;
        if (Pov6IslandServices.Service(c) != "anvil") return true;
        if (!__runOriginal) return false;
        if (Pov6IslandTransactions.InFlight) return Pov6IslandTransactions.NativeAnvilActionAllowed(c.GetComponent<ZNetView>().GetZDO());
        // This default outcome is what the caller sees if NativeAnvilAction does not run the
        // callback.
        Craft.Outcome result = new Craft.Outcome { Why = "The anvil is busy with another saved operation." };
        if (ServerCharacterOperations.LocalAuthority(Player.m_localPlayer)) Pov6IslandTransactions.NativeAnvilAction(c, () => { result = Craft.Commit(c, mods); });
        else { var selected = new List<string>(mods); Pov6IslandTransactions.NativeAnvilAction(c, () => { result = Craft.Commit(c, selected); }); }
        __result = result; return false;
      }
    }
    [HarmonyPatch]
    private static class LegacyRuneChestVisual {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(Container), "Awake", typeof(void)); }
      static void Postfix(Container __instance) { Pov6IslandServices.InstallLegacyRuneChestPresentation(__instance); }
    }
    [HarmonyPatch]
    private static class FixedStationDamage {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(WearNTear), "Damage", typeof(void), typeof(HitData)); }
      /// <summary>
      /// Damage, Destroy, the container's OnDestroyed drop and UpdateWear are each skipped for
      /// fixed stations, so the anvil and rune chest cannot be worn down, broken or emptied through
      /// these paths.
      /// </summary>
      [HarmonyPriority(Priority.First)] static bool Prefix(WearNTear __instance) { return !FixedAccess(__instance); }
    }
    [HarmonyPatch]
    private static class FixedStationRemoval {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(WearNTear), "Destroy", typeof(void), typeof(HitData), typeof(bool)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(WearNTear __instance) { return !FixedAccess(__instance); }
    }
    [HarmonyPatch]
    private static class FixedStationInventory {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(Container), "OnDestroyed", typeof(void)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Container __instance) { return !FixedAccess(__instance); }
    }
    [HarmonyPatch]
    private static class FixedStationRecord {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(ZNetScene), "Destroy", typeof(void), typeof(GameObject)); }
      /// <summary>
      /// Network scene removal is checked through the object's transform component; a null object
      /// passes through to the native Destroy.
      /// </summary>
      [HarmonyPriority(Priority.First)] static bool Prefix(GameObject go) { return go == null || !FixedAccess(go.transform); }
    }
    [HarmonyPatch]
    private static class KeepRagnOnSupportedIsland {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(RagnStall), "Tick", typeof(void)); }
      /// <summary>
      /// The native stall tick is skipped for Ragn's island service actor and runs unchanged
      /// everywhere else.
      /// </summary>
      static bool Prefix(RagnStall __instance) { return Pov6IslandServices.Service(__instance) != "ragn"; }
    }
    [HarmonyPatch]
    private static class RagnCampClearance {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(RagnStall), "Awake", typeof(void)); }
      static void Postfix(RagnStall __instance) { Pov6IslandServices.PrepareRagnCamp(__instance); }
    }
    [HarmonyPatch]
    private static class GroundNativeActors {
      static IEnumerable<MethodBase> TargetMethods() {
        yield return InstanceMethod(typeof(Sigrid), "Awake", typeof(void));
        yield return InstanceMethod(typeof(Wanderer), "Awake", typeof(void));
        yield return InstanceMethod(typeof(Trader), "Start", typeof(void));
      }
      static void Postfix(Component __instance) { Pov6IslandServices.Ground(__instance); }
    }
    [HarmonyPatch]
    private static class HideRetiredSigrid {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(Sigrid), "Tick", typeof(void)); }
      static bool Prefix(Sigrid __instance) { return !Pov6IslandServices.HideRetired(__instance); }
    }
    [HarmonyPatch]
    private static class HideRetiredKeeper {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(Wanderer), "Tick", typeof(void)); }
      static bool Prefix(Wanderer __instance) { return !Pov6IslandServices.HideRetired(__instance); }
    }
    [HarmonyPatch]
    private static class HallvardStaysSeated {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(Trader), "Update", typeof(void)); }
      static void Postfix(Trader __instance) { Pov6IslandServices.ApplyHallvardPose(__instance); }
    }
    [HarmonyPatch]
    private static class SynchronizeCommunalAnvil {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(AnvilLook), "Update", typeof(void)); }
      static void Prefix(AnvilLook __instance) { Pov6IslandServices.SynchronizeAnvil(__instance); }
    }
    [HarmonyPatch]
    private static class KeepNativeTradersOnIsland {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(SnapToGround), "Snap", typeof(void)); }
      /// <summary>
      /// Ragn and Hallvard are not snapped to the ground by this component; other service kinds and
      /// non-service objects still snap.
      /// </summary>
      static bool Prefix(SnapToGround __instance) { string k = Pov6IslandServices.Service(__instance); return k != "ragn" && k != "hallvard"; }
    }
    [HarmonyPatch]
    private static class ServiceInteraction {
      static IEnumerable<MethodBase> TargetMethods() {
        yield return InstanceMethod(typeof(Sigrid), "Interact", typeof(bool), typeof(Humanoid), typeof(bool), typeof(bool));
        yield return InstanceMethod(typeof(Wanderer), "Interact", typeof(bool), typeof(Humanoid), typeof(bool), typeof(bool));
        yield return InstanceMethod(typeof(Trader), "Interact", typeof(bool), typeof(Humanoid), typeof(bool), typeof(bool));
      }
      [HarmonyPriority(Priority.First)] static bool Prefix(Component __instance, Humanoid __0, bool __1, ref bool __result) {
        if (Pov6IslandServices.Service(__instance).Length == 0) return true;
        // For service actors the native interaction never runs: it succeeds only for a plain (not
        // held) use by the local player, and only when Pov6IslandServices.Open reports success.
        __result = !__1 && __0 == Player.m_localPlayer && Pov6IslandServices.Open(__instance);
        return false;
      }
    }
    [HarmonyPatch]
    private static class NoUncheckpointedDelivery {
      static IEnumerable<MethodBase> TargetMethods() {
        yield return InstanceMethod(typeof(Sigrid), "Complete", typeof(void), typeof(int));
        yield return InstanceMethod(typeof(Wanderer), "Deliver", typeof(void), typeof(int));
      }
      [HarmonyPriority(Priority.First)] static bool Prefix(Component __instance) {
        if (Pov6IslandServices.Service(__instance).Length == 0) return true;
        // Native completion and delivery are replaced by opening the service, so nothing is
        // granted without going through that path.
        Pov6IslandServices.Open(__instance);
        return false;
      }
    }
    [HarmonyPatch]
    private static class PersistentStation {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(WearNTear), "UpdateWear", typeof(void), typeof(float)); }
      static bool Prefix(WearNTear __instance) { return !FixedAccess(__instance); }
    }
    [HarmonyPatch]
    private static class PreserveStationCache {
      static MethodBase TargetMethod() { return Pov6Compatibility.StaticMethod(typeof(Anvil), "Spill", typeof(int), typeof(Container), typeof(int)); }
      static bool Prefix(Container c, bool __runOriginal, ref int __result, out bool __state) {
        // __state must be set on every path because both the Postfix and the Finalizer read it,
        // including when this prefix skips the native Spill.
        __state = false;
        if (PrivateStation(c)) return false;
        if (Pov6IslandServices.Service(c) != "anvil") return true;
        if (!__runOriginal) return false;
        // Only a permitted spill runs natively, and __state records that the spill has begun so it
        // can be finished and ended.
        if (Pov6IslandServices.AllowSpill(c)) { __state = true; return true; }
        // A refused spill skips the native method and reports 1.
        __result = 1;
        return false;
      }
      static void Postfix(Container c, bool __state, ref int __result) {
        if (__state) Pov6IslandServices.FinishSpill(c, ref __result);
      }
      static Exception Finalizer(Exception __exception, bool __state) {
        // Runs even when Spill or FinishSpill throws, so a spill that was started is always ended;
        // the exception is rethrown unchanged.
        if (__state) Pov6IslandServices.EndSpill();
        return __exception;
      }
    }
    [HarmonyPatch]
    private static class CacheInteraction {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(Container), "Interact", typeof(bool), typeof(Humanoid), typeof(bool), typeof(bool)); }
      [HarmonyPriority(Priority.First)] static bool Prefix(Container __instance, Humanoid character, bool hold, bool __runOriginal, ref bool __result) {
        if (PrivateStation(__instance)) return false;
        if (Pov6IslandServices.Service(__instance) != "anvil") return true;
        if (!__runOriginal) return false;
        // The main anvil container and its recovery cache are handled separately: the container
        // opens only once the anvil is refined and local recovery allows it.
        if (!Anvil.IsCache(__instance)) {
          var actor = __instance.GetComponent<ZNetView>().GetZDO();
          if (!Pov6IslandServices.AnvilRefined(actor)) {
            // The notice goes only to the local player on a plain use; a held use is refused
            // silently.
            if (!hold && character == Player.m_localPlayer) ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, L.Text("The communal anvil is preparing its new position and maximum stage."), 0, null);
            __result = false;
            return false;
          }
          // Returning true lets the native container open, while the result stays whatever the
          // native Interact returns.
          if (Pov6IslandTransactions.LocalRecoveryAllowed(actor)) return true;
          __result = false;
          return false;
        }
        // The cache never opens natively; a plain use by the local player triggers RecoverCache,
        // whose outcome becomes the interaction result.
        __result = !hold && character == Player.m_localPlayer && Pov6IslandServices.RecoverCache(__instance);
        return false;
      }
    }
    [HarmonyPatch]
    private static class CacheHover {
      static MethodBase TargetMethod() { return InstanceMethod(typeof(Container), "GetHoverText", typeof(string)); }
      static void Postfix(Container __instance, ref string __result) {
        // For the recovery cache the native hover text is replaced entirely, with the use-key
        // token resolved through Localization.
        if (Pov6IslandServices.Service(__instance) == "anvil" && Anvil.IsCache(__instance)) __result = Localization.instance.Localize(L.Text("Communal anvil recovery\n[<color=yellow><b>$KEY_Use</b></color>] Recover stored items\nCollect everything before leaving."));
      }
    }
  }
}
