/*
 * Keeps the island's service actors under this plugin's control. A per-chest component hides a
 * legacy rune chest's renderers, colliders and lights only while a policy check passes, and
 * restores the chest whenever a check fails or throws. Harmony patches stop the merchant
 * assembly's own handlers for traders tagged "hallvard" or "ragn" and send those interactions to
 * Pov6IslandServices.Open instead. Pov67IslandReset is a server-only state machine that must be
 * stepped repeatedly. It loads evidence, scans the hub zones, checks authorization and idleness,
 * archives, destroys legacy actors one at a time, rescans, and then records completion.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.World;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters;
using PassiveTree.RuneChest;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Runs on the chest object and re-checks every two seconds whether the chest may be hidden. If any
/// precondition fails or anything throws, it falls back to Show, so the default outcome is a
/// visible, usable chest.
/// </summary>
internal sealed class LegacyRuneChestPresentation : MonoBehaviour
{
    /// <summary>
    /// Reflection handles to private members; a null handle or an unexpected field type makes
    /// Update throw, which keeps the chest shown.
    /// </summary>
    private static readonly FieldInfo InventoryField =
        AccessTools.DeclaredField(typeof(Container), "m_inventory");
    private static readonly FieldInfo BusyField =
        AccessTools.DeclaredField(typeof(Store), "Busy");

    /// <summary>
    /// Each part is stored with the enabled flag it had at Hide time, so Show restores the exact
    /// earlier state instead of enabling everything.
    /// </summary>
    private (Renderer Renderer, bool Enabled)[] _renderers;
    private (Collider Collider, bool Enabled)[] _colliders;
    private (Light Light, bool Enabled)[] _lights;
    /// <summary>
    /// Holds the last logged message, so a repeated condition logs once until the message changes.
    /// </summary>
    private string _warning = "";
    private float _next;
    private bool _hidden;

    private void Update()
    {
        // Throttled on unscaled time, so pausing time scale does not stall checks; a check at 10.0
        // means the next runs at 12.0 or later.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 2f;

        try
        {
            Container container = GetComponent<Container>();
            ZNetView view = GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;

            // The ZDO must be the live instance registered in ZDOMan, tagged as a runechest,
            // persistent and inside the hub; otherwise presentation is restored.
            if (container == null || zdo == null || ZNet.instance == null ||
                ZDOMan.instance == null || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo ||
                !Pov6IslandServices.Matches(zdo, "runechest") ||
                !zdo.Persistent || !SharedTraderHubSpace.Contains(zdo.GetPosition()))
            {
                Show();
                return;
            }

            // The island epoch defaults to 0 when absent and is passed with the stored schema,
            // world, user and id into the identity rule.
            int epoch = zdo.GetInt("mellarel.beyond.pov6.island.epoch", 0);
            bool nativeCanonical = Pov6IslandIdentityRules.NativePrivateCanonical(
                ZNet.instance.GetWorldUID(), epoch, epoch,
                zdo.GetInt("mellarel.beyond.pov6.island.identity.schema", 0),
                zdo.GetLong("mellarel.beyond.pov6.island.identity.world", 0L),
                zdo.GetLong("mellarel.beyond.pov6.island.identity.user", 0L),
                zdo.GetLong("mellarel.beyond.pov6.island.identity.id", 0L));

            // Field types are verified before GetValue so the casts below cannot misread another
            // member; the throw lands in the catch, which shows the chest.
            if (InventoryField == null || InventoryField.FieldType != typeof(Inventory) ||
                BusyField == null || BusyField.FieldType != typeof(bool))
                throw new InvalidOperationException(
                    "Native legacy chest property checks are unavailable; its original presentation is retained.");

            Inventory inventory = InventoryField.GetValue(container) as Inventory;
            Store store = container.GetComponent<Store>();
            // Counts as idle only if the ZDO in-use flag is 0, the container is not locally in
            // use, a Store exists and is not Busy, and the chest is not the active private chest
            // or anvil, nor the shown chest while an inventory GUI exists.
            bool safe = zdo.GetInt(ZDOVars.s_inUse, 0) == 0 &&
                        !container.IsInUse() && store != null &&
                        !(bool)BusyField.GetValue(store) &&
                        !ReferenceEquals(PrivateRunicChest.Active, container) &&
                        !ReferenceEquals(PrivateBeyondAnvil.Active, container) &&
                        (InventoryGui.instance == null || !ReferenceEquals(PrivateRunicChest.Shown, container));

            // The decision is delegated to the policy using the live item count, stored item byte
            // length (0 when absent), whether the item and vault strings are empty, and the
            // recovered flag; a null inventory keeps the chest visible.
            if (inventory != null && LegacyRuneChestPolicy.CanHide(
                    nativeCanonical, safe, inventory.NrOfItems(),
                    zdo.GetByteArray(ZDOVars.s_items)?.Length ?? 0,
                    zdo.GetString(ZDOVars.s_items, "").Length == 0,
                    zdo.GetString("pt.runevault.v1", "").Length == 0,
                    zdo.GetBool("pt.runevault.recovered", false)))
            {
                _warning = "";
                Hide();
            }
            else
            {
                Show();
                // Warns once when the chest is canonical and idle but still refused; Hide clears
                // _warning so a later refusal logs again.
                if (nativeCanonical && safe && _warning.Length == 0)
                {
                    _warning = "Legacy personal rune chest contains native or unsupported property; original actor, property and presentation retained.";
                    Debug.LogWarning("Beyond: " + _warning);
                }
            }
        }
        catch (Exception ex)
        {
            Show();
            // The base exception's message is logged only when it differs from the last one, so a
            // persistent failure does not log every two seconds.
            string message = ex.GetBaseException().Message;
            if (_warning != message)
            {
                _warning = message;
                Debug.LogWarning("Beyond legacy chest presentation retained: " + message);
            }
        }
    }

    private void Hide()
    {
        // Without this guard a second Hide would snapshot already-disabled parts, and Show would
        // then restore them as disabled.
        if (_hidden) return;
        // The true argument includes inactive children so their flags are captured and restored
        // too.
        _renderers = Array.ConvertAll(GetComponentsInChildren<Renderer>(true), part => (part, part.enabled));
        _colliders = Array.ConvertAll(GetComponentsInChildren<Collider>(true), part => (part, part.enabled));
        _lights = Array.ConvertAll(GetComponentsInChildren<Light>(true), part => (part, part.enabled));
        foreach ((Renderer part, _) in _renderers) part.enabled = false;
        foreach ((Collider part, _) in _colliders) part.enabled = false;
        foreach ((Light part, _) in _lights) part.enabled = false;
        _hidden = true;
    }

    private void Show()
    {
        // Parts are null-checked because Unity objects destroyed since Hide compare equal to null.
        if (!_hidden) return;
        if (_renderers != null)
            foreach ((Renderer part, bool enabled) in _renderers)
                if (part != null) part.enabled = enabled;
        if (_colliders != null)
            foreach ((Collider part, bool enabled) in _colliders)
                if (part != null) part.enabled = enabled;
        if (_lights != null)
            foreach ((Light part, bool enabled) in _lights)
                if (part != null) part.enabled = enabled;
        // The snapshot is dropped so the next Hide records fresh states.
        _renderers = null;
        _colliders = null;
        _lights = null;
        _hidden = false;
    }

    /// <summary>
    /// Restores visibility when this component is destroyed so no parts stay disabled by it.
    /// </summary>
    private void OnDestroy() => Show();
}

/// <summary>
/// Applies to traders whose island service is "hallvard": replaces their name and prompt, silences
/// the merchant assembly's renewal hooks, and reroutes StoreGui.Show to the island service.
/// </summary>
internal static class Pov6MarketplaceHooks
{
    /// <summary>
    /// The StoreGui whose Show was just skipped; SealNativeStorePostfix reads it to skip the native
    /// OnShow postfix for that same call.
    /// </summary>
    private static StoreGui _blockedShow;
    private static Action<Trader, string, string> _say;

    internal static string DisplayName => L.Text("Kvasir — Traveller between worlds");

    /// <summary>
    /// Throws when the type is missing because throwOnError is true, so patching fails instead of
    /// targeting nothing.
    /// </summary>
    private static Type Native(string name) =>
        typeof(Merchants).Assembly.GetType(name, true);

    private static bool Owned(Component actor) =>
        actor != null && Pov6IslandServices.Service(actor) == "hallvard";

    /// <summary>
    /// Accepts only a declared instance method with the exact parameters and return type; anything
    /// else throws MissingMethodException.
    /// </summary>
    private static MethodInfo Instance(Type owner, string name,
        Type result, params Type[] parameters)
    {
        MethodInfo method = AccessTools.DeclaredMethod(owner, name, parameters);
        if (method == null || method.IsStatic || method.ReturnType != result)
            throw new MissingMethodException(
                "Unsupported marketplace native method: " +
                owner.FullName + "." + name);
        return method;
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverName))]
    private static class MarketplaceName
    {
        /// <summary>
        /// Returning false skips the original getter and returns __result.
        /// </summary>
        private static bool Prefix(Trader __instance, ref string __result)
        {
            if (!Owned(__instance)) return true;
            __result = DisplayName; return false;
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
    private static class MarketplacePrompt
    {
        private static bool Prefix(Trader __instance, ref string __result)
        {
            if (!Owned(__instance)) return true;
            // Localize replaces $KEY_Use with the bound key text.
            __result = Localization.instance.Localize(DisplayName + "\n" +
                L.Text("[<color=yellow><b>$KEY_Use</b></color>] Marketplace"));
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the ZDO maps to a live owned Trader whose view holds exactly that ZDO
    /// and chat exists; any failure, including reflection, yields false.
    /// </summary>
    internal static bool SayRefusal(ZDO actor, string message)
    {
        try
        {
            GameObject instance = ZNetScene.instance?.FindInstance(actor.m_uid);
            Trader trader = instance != null ? instance.GetComponent<Trader>() : null;
            ZNetView view = trader != null ? trader.GetComponent<ZNetView>() : null;
            if (trader == null || !Owned(trader) || view == null || !view.IsValid() ||
                view.GetZDO() != actor || Chat.instance == null) return false;
            // The Say delegate is built on first use and cached for later calls.
            _say ??= AccessTools.MethodDelegate<Action<Trader, string, string>>(
                Instance(typeof(Trader), "Say", typeof(void), typeof(string), typeof(string)));
            _say(trader, message, "");
            return true;
        }
        catch (Exception) { return false; }
    }

    [HarmonyPatch]
    private static class SealNativeRenewalInteraction
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(
            Native("PassiveTree.Encounters.HallMaps.HallMapShop+OnHaldor"),
            "Prefix", typeof(bool), typeof(Trader), typeof(Humanoid),
            typeof(bool), typeof(bool), typeof(bool).MakeByRefType());

        /// <summary>
        /// Runs before other prefixes; for owned traders the native prefix body is skipped and it
        /// reports false.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Trader __0, ref bool __result)
        {
            if (!Owned(__0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    private static class SealNativeRenewalHover
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(
            Native("PassiveTree.Encounters.HallMaps.HallMapShop+HaldorHover"),
            "Postfix", typeof(void), typeof(Trader), typeof(string).MakeByRefType());

        /// <summary>
        /// A prefix on the native hover postfix: for owned traders its body never runs, leaving
        /// MarketplacePrompt's text.
        /// </summary>
        private static bool Prefix(Trader __0) => !Owned(__0);
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    private static class RouteDirectNativeShop
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(StoreGui __instance, Trader __0, out StoreGui __state)
        {
            __state = _blockedShow;
            _blockedShow = null;
            if (!Owned(__0)) return true;
            _blockedShow = __instance;
            Pov6IslandServices.Open(__0);
            return false;
        }

        /// <summary>
        /// Finalizers run after postfixes even on exceptions, so _blockedShow stays set while the
        /// native postfix runs and is restored afterwards; the exception is returned unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, StoreGui __state)
        {
            _blockedShow = __state;
            return __exception;
        }
    }

    [HarmonyPatch]
    private static class SealNativeStoreSetup
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(
            Native("PassiveTree.Encounters.MerchantsUi+OnShow"),
            "Prefix", typeof(void), typeof(StoreGui), typeof(Trader));

        /// <summary>
        /// __1 is the Trader argument of the native prefix.
        /// </summary>
        private static bool Prefix(Trader __1) => !Owned(__1);
    }

    [HarmonyPatch]
    private static class SealNativeStorePostfix
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(
            Native("PassiveTree.Encounters.MerchantsUi+OnShow"),
            "Postfix", typeof(void), typeof(StoreGui));

        /// <summary>
        /// Skips the native postfix only for the StoreGui blocked in the current Show call.
        /// </summary>
        private static bool Prefix(StoreGui __0) => !ReferenceEquals(_blockedShow, __0);
    }
}

/// <summary>
/// Same routing for the "ragn" service: silences native talk handling, and sends OpenRagn and
/// Gamble-mode purchases to the island service.
/// </summary>
internal static class Pov6RagnUiHooks
{
    private static readonly Type Ui = Native("PassiveTree.Encounters.MerchantsUi");
    private static readonly Type Mode = Native("PassiveTree.Encounters.MerchantsUi+Mode");
    private static readonly MethodInfo ReadRagn = Pov6Compatibility.StaticMethod(
        Ui, "get_Ragn", typeof(RagnStall));
    private static readonly MethodInfo ReadMode = Pov6Compatibility.StaticMethod(
        Ui, "get_Now", Mode);
    private static readonly object RagnMode;

    /// <summary>
    /// Checks that the native Mode enum defines Gamble and stores the boxed value; if the check
    /// fails, the type initializer throws and these hooks do not run.
    /// </summary>
    static Pov6RagnUiHooks()
    {
        if (!Mode.IsEnum || !Enum.IsDefined(Mode, "Gamble"))
            throw new MissingFieldException("Unsupported native merchant Ragn UI mode.");
        RagnMode = Enum.Parse(Mode, "Gamble");
    }

    private static Type Native(string name) =>
        typeof(Merchants).Assembly.GetType(name, true);

    [HarmonyPatch]
    private static class SealNativeInteraction
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(
            Native("PassiveTree.Encounters.MerchantsUi+TalkToRagn"),
            "Prefix", typeof(bool), typeof(Trader), typeof(bool),
            typeof(bool).MakeByRefType());

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Trader __0, ref bool __result)
        {
            if (__0 == null ||
                Pov6IslandServices.Service(__0) != "ragn") return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    private static class RouteDirectOpen
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(
            Native("PassiveTree.Encounters.MerchantsUi"), "OpenRagn",
            typeof(void), typeof(RagnStall));

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(RagnStall __0)
        {
            if (__0 == null ||
                Pov6IslandServices.Service(__0) != "ragn") return true;
            Pov6IslandServices.Open(__0);
            return false;
        }
    }

    [HarmonyPatch]
    private static class RouteNativeBuy
    {
        private static MethodBase TargetMethod() => Pov6Compatibility.StaticMethod(
            Ui, "Buy", typeof(bool), typeof(int));

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref bool __result)
        {
            // Boxed enum Equals compares type and value, so only Gamble mode continues; __result
            // false reports that no native purchase happened.
            if (!Equals(ReadMode.Invoke(null, null), RagnMode)) return true;
            RagnStall stall = ReadRagn.Invoke(null, null) as RagnStall;
            if (stall == null ||
                Pov6IslandServices.Service(stall) != "ragn") return true;
            __result = false;
            Pov6IslandServices.Open(stall);
            return false;
        }
    }
}

/// <summary>
/// Advanced one stage per Step call, so the caller must call it repeatedly until Ready is set or
/// Error stops changing.
/// </summary>
internal sealed class Pov67IslandReset
{
    /// <summary>
    /// Created on first need and stepped until its Step returns true.
    /// </summary>
    private Pov67IslandArchive _archive;
    /// <summary>
    /// Epoch-0 actors awaiting destruction; _seen deduplicates them within a scan pass and caps one
    /// pass at 32.
    /// </summary>
    private readonly System.Collections.Generic.Queue<ZDOID> _old =
        new System.Collections.Generic.Queue<ZDOID>();
    private readonly System.Collections.Generic.HashSet<ZDOID> _seen =
        new System.Collections.Generic.HashSet<ZDOID>();
    /// <summary>
    /// The uid whose destroy has been issued; it stays at the queue head until its ZDO disappears
    /// and is dequeued.
    /// </summary>
    private ZDOID _destroying = ZDOID.None;
    private int _sector;
    private bool _loaded, _completed, _intent, _secondPass;
    private bool _legacyEvidence, _sawLegacy, _resetBegun, _sawCurrent;
    private float _nextAuthorization;
    private bool _authorized;
    /// <summary>
    /// Once set, Step returns immediately and Error keeps this message.
    /// </summary>
    private string _fatal = "";

    internal bool Ready { get; private set; }
    /// <summary>
    /// 67 for the rebuilt layout; set to 0 when legacy compatibility is chosen.
    /// </summary>
    internal int Epoch { get; private set; } = 67;
    internal string Error { get; private set; } =
        "Preparing the island service rebuild.";

    internal void Step(bool idle, string idleReason)
    {
        // Only the server with live managers proceeds; readiness or a fatal error ends all work.
        if (Ready || _fatal.Length != 0 || ZNet.instance == null ||
            !ZNet.instance.IsServer() || ZDOMan.instance == null ||
            ZNetScene.instance == null) return;

        try
        {
            // The first step only loads evidence and returns.
            if (!_loaded)
            {
                _completed = Pov6IslandTransactions.ResetWasCompleted();
                _resetBegun = Pov6IslandTransactions.HasResetEvidence();
                string legacy = Pov6IslandTransactions.LegacyWorldDirectory;
                // Evidence means any entry other than a directory named "epochs"
                // (case-insensitive): only an "epochs" directory gives false, a file named
                // "epochs" gives true.
                _legacyEvidence = Directory.Exists(legacy) &&
                    Directory.EnumerateFileSystemEntries(legacy)
                        .Any(path => !string.Equals(
                            Path.GetFileName(path), "epochs",
                            StringComparison.OrdinalIgnoreCase) ||
                            !Directory.Exists(path));
                _loaded = true;
                return;
            }

            // Scans one zone per step over the 3x3 block around the hub: _sector 0 gives offset
            // (-1,-1), 4 gives (0,0), 8 gives (1,1).
            if (_sector < 9)
            {
                Vector2s center = ZoneSystem.GetZone(
                    SharedTraderHubSpace.Center);
                Vector2s zone = new Vector2s(
                    (short)(center.x + _sector % 3 - 1),
                    (short)(center.y + _sector / 3 - 1));
                System.Collections.Generic.List<ZDO> loaded =
                    new System.Collections.Generic.List<ZDO>();
                ZDOMan.instance.FindSectorObjects(zone,
                    new SimulationDistance(0, 0, false), loaded, null);
                _sector++;
                foreach (ZDO actor in loaded)
                {
                    string service = actor.GetString("mellarel.beyond.pov6.island.service", "");
                    if (service.Length == 0 ||
                        !SharedTraderHubSpace.Contains(actor.GetPosition()))
                        continue;
                    // Anchor records are matched by prefab hash; other services by Matches.
                    bool owned = service == "anchor"
                        ? actor.GetPrefab() == "PoV_HallMapShop".GetStableHashCode()
                        : Pov6IslandServices.Matches(actor, service);
                    int actorEpoch = actor.GetInt("mellarel.beyond.pov6.island.epoch", 0);
                    // Throws before queueing, so an unexpected record in the hub halts the reset
                    // before any actor is destroyed.
                    if (!owned ||
                        actor.GetInt("mellarel.beyond.pov6.island.schema", 0) != 1 ||
                        actorEpoch is not 0 and not 67)
                        throw new InvalidOperationException(
                            "Island reset found an unsupported privately tagged record; nothing ambiguous was removed.");
                    // An epoch-67 record marks current evidence; each distinct epoch-0 record is
                    // queued, and a 33rd throws.
                    if (actorEpoch == 67) _sawCurrent = true;
                    else if (_seen.Add(actor.m_uid))
                    {
                        _sawLegacy = true;
                        if (_seen.Count > 32)
                            throw new InvalidOperationException(
                                "Island reset exceeds its exact-owned service bound.");
                        _old.Enqueue(actor.m_uid);
                    }
                }
                return;
            }

            // A completed reset with no legacy actors becomes ready at epoch 67.
            if (_completed && !_sawLegacy && _old.Count == 0)
            {
                Ready = true;
                Error = "";
                return;
            }

            if (_old.Count > 0 || _legacyEvidence)
            {
                // Authorization is re-queried at most once per second.
                if (Time.unscaledTime >= _nextAuthorization)
                {
                    _authorized = Pov6IslandTransactions.ResetAuthorized(false);
                    _nextAuthorization = Time.unscaledTime + 1f;
                }
                if (!_authorized)
                {
                    // Without authorization, the rule may select epoch 0 and keep everything;
                    // otherwise Step waits and reports why.
                    if (Pov6IslandIdentityRules.LegacyCompatibility(
                            _old.Count > 0 || _legacyEvidence, _authorized,
                            _completed, _resetBegun, _sawCurrent))
                    {
                        Epoch = 0; Ready = true; Error = "";
                        Debug.Log("Beyond island legacy compatibility selected; native services, property, stock and claims retained without a destructive reset.");
                        return;
                    }
                    Error = "This world's interrupted island reset needs its original owner authorization. Existing evidence remains intact.";
                    return;
                }
            }

            // Destructive stages require the caller's idle flag and the service's own idle check.
            if (!idle)
            {
                Error = idleReason.Length > 0 ? idleReason
                    : "The island rebuild waits for an empty refuge with no arriving visitors.";
                return;
            }
            if (!Pov6IslandServices.ResetIdle(_old, out string refusal))
            {
                Error = refusal; return;
            }

            Error = "Archiving the island's old services and contents before rebuilding.";
            // The archive must finish before intent is recorded with its manifest path;
            // destruction starts only on a later step.
            if (!_intent)
            {
                if (_archive == null)
                    _archive = new Pov67IslandArchive(
                        Pov6IslandTransactions.LegacyWorldDirectory,
                        Pov6IslandTransactions.ResetDirectory,
                        ZNet.instance.GetWorldUID());
                if (!_archive.Step()) return;
                Pov6IslandTransactions.ResetIntent(_archive.ManifestPath);
                _intent = true;
                return;
            }

            // One actor is handled per step; a vanished head is dequeued and the marker cleared.
            if (_old.Count > 0)
            {
                ZDOID uid = _old.Peek();
                ZDO actor = ZDOMan.instance.GetZDO(uid);
                if (actor == null || !actor.IsValid())
                {
                    _old.Dequeue(); _destroying = ZDOID.None; return;
                }
                string service = actor.GetString("mellarel.beyond.pov6.island.service", "");
                // Identity is re-verified against the census; any change becomes fatal and nothing
                // more is destroyed.
                if (!SharedTraderHubSpace.Contains(actor.GetPosition()) ||
                    actor.GetInt("mellarel.beyond.pov6.island.schema", 0) != 1 ||
                    actor.GetInt("mellarel.beyond.pov6.island.epoch", 0) != 0 ||
                    (service == "anchor"
                        ? actor.GetPrefab() != "PoV_HallMapShop".GetStableHashCode()
                        : !Pov6IslandServices.Matches(actor, service)))
                    throw new InvalidOperationException("Island reset identity changed during its empty census; originals retained.");
                // Authorization is checked again before each destroy; the actor is archived and
                // claimed for this session before DestroyZDO, and later steps wait for it to
                // vanish.
                if (_destroying != uid)
                {
                    if (!Pov6IslandTransactions.ResetAuthorized(true))
                    {
                        Error = "The island reset's owner authorization is missing; old contents remain intact.";
                        return;
                    }
                    Pov6IslandTransactions.ArchiveResetActor(actor);
                    actor.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(actor);
                    _destroying = uid;
                }
                return;
            }

            // After the queue empties, a second full scan runs with _seen cleared; any newly found
            // legacy actors go through the same destroy path before completion.
            if (!_secondPass)
            {
                _secondPass = true; _sector = 0; _seen.Clear(); return;
            }
            // Completion is recorded only after the second scan finds nothing left to destroy.
            Pov6IslandTransactions.CompleteReset();
            _completed = true;
            Ready = true;
            Error = "";
        }
        catch (Exception ex)
        {
            // Any exception becomes fatal, with its message kept as both the fatal reason and
            // Error.
            _fatal = Error = ex.GetBaseException().Message;
            Debug.LogWarning("Beyond island rebuild paused; originals retained: " + Error);
        }
    }
}
