/*
 * Harmony patches that keep the game's own encounter, merchant, shop and runic-anvil code away
 * from objects that Pov6IslandServices marks as island services, and send those interactions
 * through the island code instead. Most prefixes run with Priority.First: they either let the
 * original run or skip it and set the result or message themselves. Anvil prefixes first check
 * __runOriginal, so a skip made by an earlier prefix is kept. Deposits, withdrawals, crafts and
 * lease actions go through Pov6IslandTransactions.NativeAnvilAction, which then re-enters the same
 * patched method. Fixed stations (the communal anvil and the rune chest) are also shielded from
 * damage, wear, removal and inventory loss.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Beyond.Plugin.World;
using HarmonyLib;
using PassiveTree;
using UnityEngine;

namespace Beyond.Plugin.Integration
{
    internal static class Pov6IslandServicesHooks
    {
        /// <summary>
        /// True when the ZDO exists and either has private anvil access or matches the service
        /// value saved on it under the island service key; a null ZDO, for example from a failed
        /// lookup, counts as not owned, so the native code runs.
        /// </summary>
        private static bool Owned(ZDO actor)
        {
            return actor != null && (Pov6IslandServices.IsPrivateAnvilAccess(actor) ||
                Pov6IslandServices.Matches(actor, actor.GetString("mellarel.beyond.pov6.island.service")));
        }

        /// <summary>
        /// True only for the anvil and runechest roles. The damage, wear, removal and
        /// record-destroy patches use this to keep these two stations from being removed or worn
        /// down.
        /// </summary>
        private static bool FixedAccess(Component actor)
        {
            string role = Pov6IslandServices.Service(actor);
            return role == "anvil" || role == "runechest";
        }

        private static bool PrivateStation(Container container)
        {
            return PrivateBeyondAnvil.IsStation(container) || PrivateRunicChest.IsStation(container);
        }

        /// <summary>
        /// Looks up an instance method declared on the owner type itself, not an inherited one,
        /// with the exact parameter list. It throws when the method is missing, static or has a
        /// different return type, so a changed signature stops patching instead of patching the
        /// wrong method.
        /// </summary>
        private static MethodInfo InstanceMethod(Type owner, string name, Type result, params Type[] parameters)
        {
            MethodInfo method = AccessTools.DeclaredMethod(owner, name, parameters);
            if (method == null || method.IsStatic || method.ReturnType != result)
            {
                throw new MissingMethodException(
                    "Unsupported island method " + owner.FullName + "." + name + " signature.");
            }
            return method;
        }

        [HarmonyPatch]
        private static class NoNativeClaimRpc
        {
            /// <summary>
            /// Both encounter types expose a static Serve with the same signature, so one prefix
            /// covers both.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return Pov6Compatibility.StaticMethod(
                    typeof(PassiveTree.Encounters.Sigrid), "Serve", typeof(PassiveTree.Encounters.EncounterDesk.Code),
                    typeof(ZDO), typeof(PassiveTree.Encounters.EncounterDesk.Op), typeof(int).MakeByRefType(),
                    typeof(long), typeof(long));
                yield return Pov6Compatibility.StaticMethod(
                    typeof(PassiveTree.Encounters.Wanderer), "Serve", typeof(PassiveTree.Encounters.EncounterDesk.Code),
                    typeof(ZDO), typeof(PassiveTree.Encounters.EncounterDesk.Op), typeof(int).MakeByRefType(),
                    typeof(long), typeof(long));
            }

            /// <summary>
            /// For an island-owned ZDO the native claim is skipped and reported as Ok, so the
            /// encounter's own claim bookkeeping never runs for island actors.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ZDO zdo, ref PassiveTree.Encounters.EncounterDesk.Code __result)
            {
                if (!Owned(zdo)) return true;
                __result = PassiveTree.Encounters.EncounterDesk.Code.Ok;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoNativeIslandSale
        {
            /// <summary>
            /// The sale type is looked up by name, without throwing, in the assembly that holds
            /// Merchants; when it is absent the type is null.
            /// </summary>
            private static Type SaleType
            {
                get
                {
                    return typeof(PassiveTree.Encounters.Merchants).Assembly.GetType(
                        "PassiveTree.Encounters.MerchantSale", throwOnError: false);
                }
            }

            /// <summary>
            /// Harmony calls Prepare before patching; returning false skips this patch when the
            /// sale type does not exist.
            /// </summary>
            private static bool Prepare()
            {
                return SaleType != null;
            }

            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(SaleType, "Sell", typeof(string), typeof(Player),
                    typeof(ItemDrop.ItemData), typeof(ZDOID), typeof(Action<string, int, bool>));
            }

            /// <summary>
            /// Resolves the ZDOID bound to __2 through ZDOMan. If it names an island-owned actor,
            /// the sale is refused with a message and the original never runs.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ZDOID __2, ref string __result)
            {
                if (!Owned(ZDOMan.instance?.GetZDO(__2))) return true;
                __result = "Selling is available at world merchants; island trade is unchanged.";
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoNativeMerchantRpc
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Encounters.Merchants), "OnAsk",
                    typeof(void), typeof(long), typeof(ZPackage));
            }

            /// <summary>
            /// Reads the request's target without touching the caller's package: the bytes go into
            /// a separate ZPackage, the leading int is skipped and the ZDOID after it is read. An
            /// owned target makes the RPC skip the native handler.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ZPackage pkg)
            {
                try
                {
                    ZPackage copy = new ZPackage(pkg.GetArray());
                    copy.ReadInt();
                    return !Owned(ZDOMan.instance?.GetZDO(copy.ReadZDOID()));
                }
                catch { return true; }
            }
        }

        [HarmonyPatch]
        private static class NoNativeMerchantDelivery
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Encounters.Merchants), "Deliver",
                    typeof(void), typeof(PassiveTree.Encounters.Merchants.Entry), typeof(ZDOID?), typeof(Vector3));
            }

            /// <summary>
            /// A null entry goes to the original. Entries whose nonce starts with the island prefix
            /// are always skipped, whatever the location. Otherwise delivery is blocked only when a
            /// location is given and it resolves to an owned ZDO.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(PassiveTree.Encounters.Merchants.Entry e, ZDOID? where)
            {
                if (e == null) return true;
                if (e.Nonce.StartsWith("beyond-island:", StringComparison.Ordinal)) return false;
                return !where.HasValue || !Owned(ZDOMan.instance?.GetZDO(where.Value));
            }
        }

        [HarmonyPatch]
        private static class NoNativeMerchantSettlement
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Encounters.Merchants), "Settle",
                    typeof(void), typeof(ZDOID), typeof(Vector3));
            }

            /// <summary>
            /// Settlement is skipped for owned ZDOs. A ZDOID that does not resolve gives null,
            /// which is not owned, so the native settlement proceeds.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ZDOID zid)
            {
                return !Owned(ZDOMan.instance?.GetZDO(zid));
            }
        }

        [HarmonyPatch]
        private static class NoIslandRenewalPayment
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Encounters.HallMaps.HallMapShop), "UseRenewal",
                    typeof(string), typeof(Player));
            }

            /// <summary>
            /// Applies by position, not by ZDO: a player standing inside the shared trader hub
            /// space gets a refusal message and the original, which would spend the rune, is
            /// skipped. A null player falls through to the original.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Player p, ref string __result)
            {
                if (p == null || !SharedTraderHubSpace.Contains(p.transform.position)) return true;
                __result = "Island stock stays with its saved encounter. The rune has not been spent.";
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoNativeIslandRestock
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Encounters.HallMaps.HallMapShop), "ServerRenew",
                    typeof(bool), typeof(string), typeof(string), typeof(string).MakeByRefType());
            }

            /// <summary>
            /// Targets look like "zdo:&lt;user&gt;:&lt;id&gt;". For example "zdo:12345:67" splits
            /// into three parts, giving user 12345 and number 67, which form the ZDOID to check.
            /// Any other prefix, wrong part count, unparsable number or unowned ZDO lets the
            /// original run.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(string target, ref string why, ref bool __result)
            {
                if (target == null || !target.StartsWith("zdo:", StringComparison.Ordinal)) return true;
                string[] parts = target.Split(':');
                long user;
                uint number;
                if (parts.Length != 3 || !long.TryParse(parts[1], out user) ||
                    !uint.TryParse(parts[2], out number) ||
                    !Owned(ZDOMan.instance?.GetZDO(new ZDOID(user, number)))) return true;
                // For an owned target the renewal is refused with a reason, and false is returned
                // as the method's own result.
                why = "Island stock stays with its saved encounter.";
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoNativeIslandRenewalDebit
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.Encounters.HallMaps.HallMapShop), "RenewNow",
                    typeof(string), typeof(Player), typeof(string));
            }

            /// <summary>
            /// Parses the target the same way as ServerRenew so both renewal paths agree on which
            /// targets are island-owned; an owned target gets a refusal string and no debit runs.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(string target, ref string __result)
            {
                if (target == null || !target.StartsWith("zdo:", StringComparison.Ordinal)) return true;
                string[] parts = target.Split(':');
                long user;
                uint number;
                if (parts.Length != 3 || !long.TryParse(parts[1], out user) ||
                    !uint.TryParse(parts[2], out number) ||
                    !Owned(ZDOMan.instance?.GetZDO(new ZDOID(user, number)))) return true;
                __result = "Island stock is fixed; use Renewed Trade at world merchants.";
                return false;
            }
        }

        [HarmonyPatch]
        private static class NativeAnvilLeaseAction
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Do",
                    typeof(void), typeof(Container), typeof(Action));
            }

            /// <summary>
            /// The action delegate is swapped, not run here. A private station skips the native
            /// method. For the communal anvil, the action is wrapped only when the ZDO allows
            /// native actions and a non-empty local context exists; otherwise the original is
            /// skipped.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container c, ref Action act, bool __runOriginal)
            {
                if (PrivateStation(c)) return false;
                if (Pov6IslandServices.Service(c) != "anvil") return true;
                if (!__runOriginal) return false;
                ZDO actor = c.GetComponent<ZNetView>().GetZDO();
                if (!Pov6IslandTransactions.NativeAnvilActionAllowed(actor)) return false;
                // These values are captured now so the wrapper can tell, when it runs later,
                // whether the player, world, container binding or context has changed since the
                // action was queued.
                Player owner = Player.m_localPlayer;
                long world = ZNet.instance.GetWorldUID();
                string context = Pov6IslandTransactions.LocalContext?.Invoke(actor) ?? "";
                if (context.Length == 0) return false;
                Action original = act;
                // At invocation the wrapper drops the action silently unless the same local
                // player, the same world UID, the same ZDO on the container and an unchanged
                // context all still hold; only then does it run the original through
                // NativeAnvilAction.
                act = delegate
                {
                    if (owner == null || owner != Player.m_localPlayer || ZNet.instance == null ||
                        ZNet.instance.GetWorldUID() != world || c == null ||
                        c.GetComponent<ZNetView>()?.GetZDO() != actor ||
                        Pov6IslandTransactions.LocalContext?.Invoke(actor) != context) return;
                    Pov6IslandTransactions.NativeAnvilAction(c, original);
                };
                return true;
            }
        }

        [HarmonyPatch]
        private static class NativeAnvilDeposit
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Deposit",
                    typeof(bool), typeof(Container), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int));
            }

            /// <summary>
            /// Private stations skip the native deposit entirely. For the communal anvil outside a
            /// transaction, the deposit is replayed inside NativeAnvilAction by calling
            /// Anvil.Deposit again. That nested call re-enters this prefix, and when InFlight is
            /// set by then it takes the InFlight branch and reaches the original only if the ZDO
            /// permits native anvil actions.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container c, Inventory from, ItemDrop.ItemData item, int amount,
                bool __runOriginal, ref bool __result)
            {
                if (PrivateStation(c)) return false;
                if (Pov6IslandServices.Service(c) != "anvil") return true;
                if (!__runOriginal) return false;
                if (Pov6IslandTransactions.InFlight)
                {
                    return Pov6IslandTransactions.NativeAnvilActionAllowed(c.GetComponent<ZNetView>().GetZDO());
                }
                // Stays false if NativeAnvilAction never invokes the delegate, so a refused
                // transaction reports a failed deposit.
                bool result = false;
                Pov6IslandTransactions.NativeAnvilAction(c, delegate
                {
                    result = PassiveTree.RunicCraft.Anvil.Deposit(c, from, item, amount);
                });
                __result = result;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NativeAnvilWithdraw
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Withdraw",
                    typeof(int), typeof(Container), typeof(string), typeof(Inventory), typeof(int));
            }

            /// <summary>
            /// Same routing as the deposit patch. The nested Anvil.Withdraw call re-enters here,
            /// and the count withdrawn is returned from inside the transaction.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container c, string id, Inventory to, int want, bool __runOriginal,
                ref int __result)
            {
                if (PrivateStation(c)) return false;
                if (Pov6IslandServices.Service(c) != "anvil") return true;
                if (!__runOriginal) return false;
                if (Pov6IslandTransactions.InFlight)
                {
                    return Pov6IslandTransactions.NativeAnvilActionAllowed(c.GetComponent<ZNetView>().GetZDO());
                }
                // Stays 0 when the delegate does not run, so a refused transaction reports that
                // nothing was withdrawn.
                int result = 0;
                Pov6IslandTransactions.NativeAnvilAction(c, delegate
                {
                    result = PassiveTree.RunicCraft.Anvil.Withdraw(c, id, to, want);
                });
                __result = result;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NativeAnvilUpgrade
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Upgrade",
                    typeof(bool), typeof(Container), typeof(string).MakeByRefType());
            }

            /// <summary>
            /// Upgrading the communal anvil is always refused with a reason and a false result; a
            /// private station skips the native upgrade without setting either.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container c, bool __runOriginal, ref string why, ref bool __result)
            {
                if (PrivateStation(c)) return false;
                if (Pov6IslandServices.Service(c) != "anvil") return true;
                if (!__runOriginal) return false;
                why = "The communal anvil is fully upgraded.";
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NativeAnvilCraft
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Craft), "Commit",
                    typeof(PassiveTree.RunicCraft.Craft.Outcome), typeof(Container), typeof(IList<string>));
            }

            /// <summary>
            /// Private stations reach the native commit only when no earlier prefix skipped it,
            /// PrivateBeyondAnvil handles this container, it is private and its Busy flag is set.
            /// Other anvil-type containers go through the same transaction routing as deposits,
            /// with the nested Commit call re-entering this prefix.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container c, IList<string> mods, bool __runOriginal,
                ref PassiveTree.RunicCraft.Craft.Outcome __result)
            {
                if (PrivateStation(c))
                    return __runOriginal && PrivateBeyondAnvil.Handles(c) &&
                        PrivateBeyondAnvil.IsPrivate(c) && PrivateBeyondAnvil.Busy;
                if (Pov6IslandServices.Service(c) != "anvil") return true;
                if (!__runOriginal) return false;
                if (Pov6IslandTransactions.InFlight)
                {
                    return Pov6IslandTransactions.NativeAnvilActionAllowed(c.GetComponent<ZNetView>().GetZDO());
                }
                // The default outcome carries a busy reason, so a transaction that never runs the
                // delegate still returns a non-empty explanation.
                PassiveTree.RunicCraft.Craft.Outcome result = new PassiveTree.RunicCraft.Craft.Outcome
                {
                    Why = "The anvil is busy with another saved operation."
                };
                // With local authority the caller's mod list is passed through as is. Otherwise it
                // is copied first, so the delegate commits the selection as it was at this call
                // even if the caller's list changes before the delegate runs.
                if (ServerCharacterOperations.LocalAuthority(Player.m_localPlayer))
                {
                    Pov6IslandTransactions.NativeAnvilAction(c, delegate
                    {
                        result = PassiveTree.RunicCraft.Craft.Commit(c, mods);
                    });
                }
                else
                {
                    List<string> selected = new List<string>(mods);
                    Pov6IslandTransactions.NativeAnvilAction(c, delegate
                    {
                        result = PassiveTree.RunicCraft.Craft.Commit(c, selected);
                    });
                }
                __result = result;
                return false;
            }
        }

        [HarmonyPatch]
        private static class LegacyRuneChestVisual
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(Container), "Awake", typeof(void));
            }

            /// <summary>
            /// Runs after every Container.Awake so a legacy rune chest gets its presentation once
            /// the container exists.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                Pov6IslandServices.InstallLegacyRuneChestPresentation(__instance);
            }
        }

        [HarmonyPatch]
        private static class FixedStationDamage
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(WearNTear), "Damage", typeof(void), typeof(HitData));
            }

            /// <summary>
            /// Skipping Damage for the anvil and rune chest makes these stations ignore hits.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(WearNTear __instance)
            {
                return !FixedAccess(__instance);
            }
        }

        [HarmonyPatch]
        private static class FixedStationRemoval
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(WearNTear), "Destroy", typeof(void), typeof(HitData), typeof(bool));
            }

            /// <summary>
            /// Skipping Destroy keeps the fixed stations standing when destruction is requested
            /// through WearNTear.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(WearNTear __instance)
            {
                return !FixedAccess(__instance);
            }
        }

        [HarmonyPatch]
        private static class FixedStationInventory
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(Container), "OnDestroyed", typeof(void));
            }

            /// <summary>
            /// Skipping OnDestroyed keeps the fixed station's container from running its destroy
            /// handling for its inventory.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container __instance)
            {
                return !FixedAccess(__instance);
            }
        }

        [HarmonyPatch]
        private static class FixedStationRecord
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(ZNetScene), "Destroy", typeof(void), typeof(GameObject));
            }

            /// <summary>
            /// A null GameObject passes through to the original; otherwise ZNetScene may not
            /// destroy the object, and with it its network record, for the fixed stations.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(GameObject go)
            {
                return go == null || !FixedAccess(go.transform);
            }
        }

        [HarmonyPatch]
        private static class KeepRagnOnSupportedIsland
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(PassiveTree.Encounters.RagnStall), "Tick", typeof(void));
            }

            /// <summary>
            /// Ragn stalls tagged as island services skip their native Tick, so the native stall
            /// logic never runs for them.
            /// </summary>
            private static bool Prefix(PassiveTree.Encounters.RagnStall __instance)
            {
                return Pov6IslandServices.Service(__instance) != "ragn";
            }
        }

        [HarmonyPatch]
        private static class RagnCampClearance
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(PassiveTree.Encounters.RagnStall), "Awake", typeof(void));
            }

            /// <summary>
            /// Runs after each RagnStall.Awake so the camp is prepared once the stall component
            /// exists.
            /// </summary>
            private static void Postfix(PassiveTree.Encounters.RagnStall __instance)
            {
                Pov6IslandServices.PrepareRagnCamp(__instance);
            }
        }

        [HarmonyPatch]
        private static class GroundNativeActors
        {
            /// <summary>
            /// The two encounter actors are grounded after Awake, the trader after Start.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return InstanceMethod(typeof(PassiveTree.Encounters.Sigrid), "Awake", typeof(void));
                yield return InstanceMethod(typeof(PassiveTree.Encounters.Wanderer), "Awake", typeof(void));
                yield return InstanceMethod(typeof(Trader), "Start", typeof(void));
            }

            private static void Postfix(Component __instance)
            {
                Pov6IslandServices.Ground(__instance);
            }
        }

        [HarmonyPatch]
        private static class HideRetiredSigrid
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(PassiveTree.Encounters.Sigrid), "Tick", typeof(void));
            }

            /// <summary>
            /// While HideRetired returns true the native Tick is skipped for that Sigrid.
            /// </summary>
            private static bool Prefix(PassiveTree.Encounters.Sigrid __instance)
            {
                return !Pov6IslandServices.HideRetired(__instance);
            }
        }

        [HarmonyPatch]
        private static class HideRetiredKeeper
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(PassiveTree.Encounters.Wanderer), "Tick", typeof(void));
            }

            /// <summary>
            /// Same rule as for Sigrid: while HideRetired returns true the Wanderer's native Tick
            /// is skipped.
            /// </summary>
            private static bool Prefix(PassiveTree.Encounters.Wanderer __instance)
            {
                return !Pov6IslandServices.HideRetired(__instance);
            }
        }

        [HarmonyPatch]
        private static class HallvardStaysSeated
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(Trader), "Update", typeof(void));
            }

            /// <summary>
            /// Runs after every Trader.Update so the pose is applied after the native update each
            /// frame.
            /// </summary>
            private static void Postfix(Trader __instance)
            {
                Pov6IslandServices.ApplyHallvardPose(__instance);
            }
        }

        [HarmonyPatch]
        private static class SynchronizeCommunalAnvil
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(PassiveTree.RunicCraft.AnvilLook), "Update", typeof(void));
            }

            /// <summary>
            /// A prefix, so the anvil state is synchronized before AnvilLook.Update uses it each
            /// frame.
            /// </summary>
            private static void Prefix(PassiveTree.RunicCraft.AnvilLook __instance)
            {
                Pov6IslandServices.SynchronizeAnvil(__instance);
            }
        }

        [HarmonyPatch]
        private static class KeepNativeTradersOnIsland
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(SnapToGround), "Snap", typeof(void));
            }

            /// <summary>
            /// Ragn, Hallvard and anvil objects never snap to the ground, so their placement stays
            /// as set; every other role, including none, snaps normally.
            /// </summary>
            private static bool Prefix(SnapToGround __instance)
            {
                string role = Pov6IslandServices.Service(__instance);
                return role != "ragn" &&
                    role != "hallvard" && role != "anvil";
            }
        }

        [HarmonyPatch]
        private static class ServiceInteraction
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return InstanceMethod(typeof(PassiveTree.Encounters.Sigrid), "Interact", typeof(bool),
                    typeof(Humanoid), typeof(bool), typeof(bool));
                yield return InstanceMethod(typeof(PassiveTree.Encounters.Wanderer), "Interact", typeof(bool),
                    typeof(Humanoid), typeof(bool), typeof(bool));
                yield return InstanceMethod(typeof(Trader), "Interact", typeof(bool),
                    typeof(Humanoid), typeof(bool), typeof(bool));
            }

            /// <summary>
            /// An empty service string means the actor is not an island service, and the native
            /// Interact runs. For service actors the native Interact is always skipped. The result
            /// is true only for a non-hold interaction by the local player when Open succeeds; __0
            /// is the humanoid and __1 the hold flag.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Component __instance, Humanoid __0, bool __1, ref bool __result)
            {
                if (Pov6IslandServices.Service(__instance).Length == 0) return true;
                __result = !__1 && __0 == Player.m_localPlayer && Pov6IslandServices.Open(__instance);
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoUncheckpointedDelivery
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return InstanceMethod(typeof(PassiveTree.Encounters.Sigrid), "Complete", typeof(void), typeof(int));
                yield return InstanceMethod(typeof(PassiveTree.Encounters.Wanderer), "Deliver", typeof(void), typeof(int));
            }

            /// <summary>
            /// For island service actors the native Complete or Deliver is skipped and the service
            /// is opened instead, so nothing is handed out by the native path. Open's result is not
            /// used.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Component __instance)
            {
                if (Pov6IslandServices.Service(__instance).Length == 0) return true;
                Pov6IslandServices.Open(__instance);
                return false;
            }
        }

        [HarmonyPatch]
        private static class PersistentStation
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(WearNTear), "UpdateWear", typeof(void), typeof(float));
            }

            /// <summary>
            /// Skipping UpdateWear for the anvil and rune chest keeps their wear from changing.
            /// </summary>
            private static bool Prefix(WearNTear __instance)
            {
                return !FixedAccess(__instance);
            }
        }

        [HarmonyPatch]
        private static class PreserveStationCache
        {
            private static MethodBase TargetMethod()
            {
                return Pov6Compatibility.StaticMethod(typeof(PassiveTree.RunicCraft.Anvil), "Spill",
                    typeof(int), typeof(Container), typeof(int));
            }

            /// <summary>
            /// __state records whether the original was allowed to run under AllowSpill, so only
            /// that case gets FinishSpill and EndSpill. A refused spill on the communal anvil
            /// returns 1 without spilling, and private stations skip the native spill without
            /// setting a result.
            /// </summary>
            private static bool Prefix(Container c, bool __runOriginal, ref int __result, out bool __state)
            {
                __state = false;
                if (PrivateStation(c)) return false;
                if (Pov6IslandServices.Service(c) != "anvil") return true;
                if (!__runOriginal) return false;
                if (Pov6IslandServices.AllowSpill(c))
                {
                    __state = true;
                    return true;
                }
                __result = 1;
                return false;
            }

            /// <summary>
            /// Harmony runs postfixes even when the prefix skipped the original; __state is false
            /// in that case, so FinishSpill is called only after a spill that actually ran.
            /// </summary>
            private static void Postfix(Container c, bool __state, ref int __result)
            {
                if (__state) Pov6IslandServices.FinishSpill(c, ref __result);
            }

            /// <summary>
            /// Runs even if the original or the postfix throws, so EndSpill always follows a
            /// started spill. The exception is returned unchanged, so it still reaches the caller.
            /// </summary>
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) Pov6IslandServices.EndSpill();
                return __exception;
            }
        }

        [HarmonyPatch]
        private static class CacheInteraction
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(Container), "Interact", typeof(bool),
                    typeof(Humanoid), typeof(bool), typeof(bool));
            }

            /// <summary>
            /// Private stations never open through Container.Interact. For the communal anvil
            /// itself, a stage that is not yet refined shows a notice and refuses. Once refined,
            /// the native interaction runs only if local recovery is allowed. Cache containers open
            /// the recovery flow instead.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Container __instance, Humanoid character, bool hold, bool __runOriginal,
                ref bool __result)
            {
                if (PrivateStation(__instance)) return false;
                if (Pov6IslandServices.Service(__instance) != "anvil") return true;
                if (!__runOriginal) return false;
                if (!PassiveTree.RunicCraft.Anvil.IsCache(__instance))
                {
                    ZDO communal = __instance.GetComponent<ZNetView>().GetZDO();
                    if (!Pov6IslandServices.AnvilRefined(communal))
                    {
                        // The notice goes only to the local player on a plain press, so holding
                        // the key or another character's interaction does not repeat it.
                        if (!hold && character == Player.m_localPlayer)
                        {
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                                L.Text("The communal anvil is preparing its new position and maximum stage."));
                        }
                        __result = false;
                        return false;
                    }
                    if (Pov6IslandTransactions.LocalRecoveryAllowed(communal)) return true;
                    __result = false;
                    return false;
                }
                // For a recovery cache, the interaction succeeds only on a non-hold press by the
                // local player when RecoverCache succeeds.
                __result = !hold && character == Player.m_localPlayer &&
                    Pov6IslandServices.RecoverCache(__instance);
                return false;
            }
        }

        [HarmonyPatch]
        private static class CacheHover
        {
            private static MethodBase TargetMethod()
            {
                return InstanceMethod(typeof(Container), "GetHoverText", typeof(string));
            }

            /// <summary>
            /// Replaces the native hover text only for anvil-role containers that are recovery
            /// caches. The string is passed through L.Text and then the game's Localization, which
            /// fills in the $KEY_Use key binding.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                if (Pov6IslandServices.Service(__instance) == "anvil" &&
                    PassiveTree.RunicCraft.Anvil.IsCache(__instance))
                {
                    __result = Localization.instance.Localize(L.Text(
                        "Communal anvil recovery\n[<color=yellow><b>$KEY_Use</b></color>] Recover stored items\n" +
                        "Collect everything before leaving."));
                }
            }
        }
    }

    /// <summary>
    /// A second postfix on Trader.Update, next to HallvardStaysSeated, that runs the Ragn layout
    /// synchronization every frame.
    /// </summary>
    [HarmonyPatch]
    internal static class Pov6RagnLayoutHook
    {
        private static MethodBase TargetMethod()
        {
            // Checks the parameterless declared Update directly instead of using InstanceMethod.
            // It throws when the method is missing, static or not void, so a changed signature
            // fails at patch time.
            MethodInfo method = AccessTools.DeclaredMethod(typeof(Trader), "Update", Type.EmptyTypes);
            if (method == null || method.IsStatic || method.ReturnType != typeof(void))
                throw new MissingMethodException("Native trader layout update contract changed.");
            return method;
        }

        private static void Postfix(Trader __instance)
        {
            Pov6IslandServices.SynchronizeRagn(__instance);
        }
    }
}
