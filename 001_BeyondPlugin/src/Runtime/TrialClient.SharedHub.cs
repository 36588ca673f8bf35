/*
 * Moves the local player between the world and a shared trader hub during a trial run, and runs
 * the entry shrine shown while a run is under way. Host orders come in through
 * HandleSharedHubOrder, which checks them against the cached run state in _state and the
 * visit-chain marker on the character, writes or validates that marker, and stores the pending
 * move in _hubTransfer. TickSharedHubClient then teleports toward that order's position and, once
 * the player is within range, hands off to CompleteHubArrival or CompleteHubReturn, which save a
 * checkpoint before clearing the transfer. When the character lacks local authority, marker writes
 * and transfers wait for ServerCharacterOperations.AfterDurable and are checked again through
 * HubTransferCurrent. The shrine methods cache the host's shrine state by revision and sync its
 * offers and buffs.
 */
using System;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

internal sealed partial class TrialClient
{
    /// <summary>
    /// Returns true when the order belongs to the hub flow and is used up here, and false to leave
    /// it to other handlers. A "return" order is claimed only when it meets the marker tests below.
    /// </summary>
    private bool HandleSharedHubOrder(TrialOrder order)
    {
        var local = Player.m_localPlayer;
        // With no local player, every hub_ order is swallowed without effect, and any other kind
        // is left to other handlers.
        if (local == null) return order.kind.StartsWith("hub_", StringComparison.Ordinal);
        bool authoritative = ServerCharacterOperations.LocalAuthority(local);
        // A "return" while the marker shows the hub phase, or combat with neither a rift marker
        // nor a return marker, must agree with the marker under HubReturnContext.Matches. The
        // third argument allows a combat-phase return for a membership-4 client in the same run
        // with a valid hub token. The last argument is the squared distance from the order
        // position to the marker's saved origin.
        if (order.kind == "return" &&
            VisitChainMarker.TryRead(local, out var chain) &&
            (chain.Phase == "hub" ||
                (chain.Phase == "combat" && !RiftVisitMarker.Has(local) &&
                    !local.m_customData.ContainsKey(ReturnKey))) &&
            !HubReturnContext.Matches(
                order.run,
                chain.Run,
                chain.Phase == "combat" && _state?.membership == 4 && _state.run == order.run &&
                    SharedTraderHubSpace.ValidRun(_state.hubToken),
                (order.position - chain.Origin).sqrMagnitude))
        {
            // The conflict is raised only when the order concerns this client's run or the
            // marker's run. A mismatched return for any other run is consumed silently.
            if (_state?.membership == 4 && order.run == _state.run ||
                order.run == chain.Run)
            {
                // The warning is logged once, until ClearHubReturnConflict resets the flag.
                if (!_hubReturnConflict)
                {
                    UnityEngine.Debug.LogWarning(
                        "Beyond return paused: host and character visit proofs disagree; no saved marker was replaced.");
                }

                _hubReturnConflict = true;
                // The conflict halts any pending hub transfer and any return transfer.
                // TickSharedHubClient re-applies the message while the flag stays set.
                _hubTransfer = null;
                if (_transfer?.kind == "return") _transfer = null;
                _message = HubReturnConflictMessage;
            }

            return true;
        }
        // The marker test now passes and matches the order. The host's return becomes a hub_return
        // aimed at the marker's saved origin and token, not at the order's own position.
        if (order.kind == "return" &&
            VisitChainMarker.TryRead(local, out chain) &&
            (chain.Phase == "hub" ||
                (chain.Phase == "combat" && !RiftVisitMarker.Has(local) &&
                    !local.m_customData.ContainsKey(ReturnKey))))
        {
            ClearHubReturnConflict();
            var returning = new TrialOrder
            {
                kind = "hub_return",
                run = order.run,
                preparation = chain.Token,
                position = chain.Origin
            };
            // An authoritative client acts at once. Otherwise the transfer is set only after the
            // durable save, and HubTransferCurrent re-checks that the marker still agrees. Setting
            // _nextHubTeleport to 0 lets the next tick teleport at once.
            if (authoritative)
            {
                Close(true);
                _hubTransfer = returning;
                _nextHubTeleport = 0;
            }
            else
            {
                ServerCharacterOperations.AfterDurable(() =>
                {
                    if (!HubTransferCurrent(local, returning)) return;
                    Close(true);
                    _hubTransfer = returning;
                    _nextHubTeleport = 0;
                });
            }
            return true;
        }
        if (order.kind == "hub_resume")
        {
            // A resume is accepted only for membership 3 in a shared hub whose run, token and
            // world match and that carries a return position. It is also refused while a return is
            // pending. Any refused order is consumed without effect.
            if (_state?.sharedHub != true || _state.membership != 3 || _state.run != order.run ||
                _state.hubToken != order.preparation ||
                order.world != ZNet.instance.GetWorldUID() || !order.hasReturnPosition ||
                _hubTransfer?.kind == "hub_return") return true;
            if (authoritative)
                VisitChainMarker.ResumeHubAtSource(local, order.transaction, order.run,
                    order.preparation, order.returnPosition);
            else
            {
                // When server operations are not required, or the marker does not already show
                // this hub, the client tries to defer. If Defer returns true, this handler runs
                // again later, so it stops here. Otherwise the marker is written locally.
                VisitChainMarker.ValidateResumeHubAtSource(local, order.transaction, order.run,
                    order.preparation, order.returnPosition);
                if (!ServerCharacterOperations.Required ||
                    !VisitChainMarker.CurrentHub(local, order.run, order.preparation,
                        order.returnPosition))
                {
                    if (ServerCharacterOperations.Defer(local, "refuge-resume-marker",
                        () => HandleSharedHubOrder(order))) return true;
                    VisitChainMarker.ResumeHubAtSource(local, order.transaction, order.run,
                        order.preparation, order.returnPosition);
                }
            }
            // The host gets hub_resumed, with the transaction echoed, from both the authoritative
            // and the non-authoritative branch.
            _network.Request(CharacterRequest.WithCharacter(new TrialRequest
            {
                kind = "hub_resumed", run = order.run, preparation = order.preparation,
                transaction = order.transaction
            }));
            return true;
        }
        // Any other non-enter order ends here. hub_ kinds are claimed, and everything else,
        // including a "return" that failed the marker test, returns false.
        if (order.kind != "hub_enter")
            return order.kind.StartsWith("hub_", StringComparison.Ordinal);
            // Entry requires the order's arrival position within 0.01 units of
            // SharedTraderHubSpace.Arrival and the world's shared hub ready, besides the same run,
            // token and world checks used for a resume.
            if (_state?.sharedHub != true || _state.membership != 3 ||
                _hubTransfer?.kind == "hub_return" ||
                _state.run != order.run || _state.hubToken != order.preparation ||
                order.world != ZNet.instance.GetWorldUID() || !order.hasReturnPosition ||
                Vector3.Distance(order.position, SharedTraderHubSpace.Arrival) > .01f ||
                !_world.SharedHubReady)
            {
                return true;
            }

            // _hubCheckpoint holds "run:preparation" of the last completed arrival, so run "a"
            // with token "b" gives "a:b". If that arrival is already done and the player is inside
            // the hub, only the reply is sent again.
            if (_hubCheckpoint == order.run + ":" + order.preparation &&
                SharedTraderHubSpace.Contains(local.transform.position))
            {
                HubReply("hub_arrived", order.run, order.preparation);
                return true;
            }
            // A transfer for the same run and token is already pending, so the duplicate is
            // ignored.
            if (_hubTransfer?.run == order.run && _hubTransfer.preparation == order.preparation)
            {
                return true;
            }

            if (authoritative)
            {
                // A non-empty transaction marks a paid direct visit. It must equal the payment
                // recorded in state, and the marker also stores the transaction and floor. An
                // empty transaction takes the plain hub entry.
                if (order.transaction.Length > 0)
                {
                    if (_state.hubPayment != order.transaction) return true;
                    VisitChainMarker.BeginDirectHub(local, order.run, order.preparation,
                        order.returnPosition, order.transaction, order.floor);
                }
                else
                {
                    VisitChainMarker.BeginHub(local, order.run, order.preparation, order.returnPosition);
                }
                // Any other pending transfer is dropped so that only the hub order remains queued.
                Close(true);
                _transfer = null;
                _hubTransfer = order;
                _nextHubTeleport = 0;
            }
            else
            {
                if (order.transaction.Length > 0)
                {
                    if (_state.hubPayment != order.transaction) return true;
                    VisitChainMarker.ValidateBeginDirectHub(local, order.run,
                        order.preparation, order.returnPosition, order.transaction,
                        order.floor);
                }
                else
                {
                    VisitChainMarker.ValidateBeginHub(local, order.run, order.preparation,
                        order.returnPosition);
                }
                // Same defer-or-write step as the resume path. The marker kind follows whether a
                // transaction is present.
                if (!ServerCharacterOperations.Required ||
                    !VisitChainMarker.CurrentHub(local, order.run, order.preparation,
                        order.returnPosition))
                {
                    if (ServerCharacterOperations.Defer(local, "refuge-entry-marker", () =>
                        HandleSharedHubOrder(order)))
                        return true;
                    if (order.transaction.Length > 0)
                        VisitChainMarker.BeginDirectHub(local, order.run, order.preparation,
                            order.returnPosition, order.transaction, order.floor);
                    else
                        VisitChainMarker.BeginHub(local, order.run, order.preparation,
                            order.returnPosition);
                }
                // Before the hub transfer is queued, the durable save must finish and the order
                // must still match the marker and state.
                ServerCharacterOperations.AfterDurable(() =>
                {
                    if (!HubTransferCurrent(local, order)) return;
                    Close(true);
                    _transfer = null;
                    _hubTransfer = order;
                    _nextHubTeleport = 0;
                });
            }
            return true;
    }

    /// <summary>
    /// Checks whether an order still agrees with the player's marker and the run state. It returns
    /// false for a non-local player, or when there is a rift marker, a return marker, or no chain
    /// marker. For hub_enter, the squared-distance limit of .0001 equals 0.01 units between the
    /// marker origin and the return position. For hub_return, it repeats the match used in
    /// HandleSharedHubOrder.
    /// </summary>
    private bool HubTransferCurrent(Player player, TrialOrder order)
    {
        if (player != Player.m_localPlayer || RiftVisitMarker.Has(player) ||
            player.m_customData.ContainsKey(ReturnKey) ||
            !VisitChainMarker.TryRead(player, out var chain))
            return false;
        if (order.kind == "hub_enter")
            return chain.Phase == "hub" && chain.Run == order.run &&
                chain.Token == order.preparation && order.hasReturnPosition &&
                (chain.Origin - order.returnPosition).sqrMagnitude < .0001f &&
                _state?.sharedHub == true &&
                _state.membership == 3 && _state.run == order.run && _state.hubToken == order.preparation;
        if (order.kind != "hub_return" || chain.Phase is not ("hub" or "combat"))
            return false;
        return HubReturnContext.Matches(order.run, chain.Run,
            chain.Phase == "combat" && _state?.membership == 4 && _state.run == order.run &&
                SharedTraderHubSpace.ValidRun(_state.hubToken),
            (order.position - chain.Origin).sqrMagnitude);
    }

    private void TickSharedHubClient()
    {
        var player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null) return;
        bool authoritative = ServerCharacterOperations.LocalAuthority(player);
        // The return-only context is dropped when this client lacks authority, or when the context
        // no longer matches the world, player ID, or the save's dismissedBefore and epoch. Any
        // return transfer is dropped along with it.
        if (_returnOnlyContext != null && (!authoritative || !_returnOnlyContext.Current(
            ZNet.instance.GetWorldUID(), player.GetPlayerID(),
            CharacterSave.Get(player).dismissedBefore,
            CharacterSave.Get(player).epoch)))
        {
            _returnOnlyContext = null;
            if (_hubTransfer?.kind == "hub_return") _hubTransfer = null;
        }
        if (_hubReturnConflict) _message = HubReturnConflictMessage;
        var state = _state;
        // While the client is a membership-3 hub member and not returning, it keeps asking the
        // world for the hub. It reports hub_failed or hub_ready at most once per 2 seconds of
        // unscaled time. An error takes priority over ready.
        if (state?.sharedHub == true && state.membership == 3 &&
            _hubTransfer?.kind != "hub_return")
        {
            _world.RequestSharedHub();
            if (_world.SharedHubError.Length > 0 && Time.unscaledTime >= _nextHubReply)
            {
                _nextHubReply = Time.unscaledTime + 2;
                HubReply("hub_failed", state.run, state.hubToken);
            }
            else if (!state.hubArrived && _world.SharedHubReady &&
                Time.unscaledTime >= _nextHubReply)
            {
                _nextHubReply = Time.unscaledTime + 2;
                HubReply("hub_ready", state.run, state.hubToken);
            }
        }
        var order = _hubTransfer;
        // Non-authoritative transfers and every return are validated again on each tick. An
        // authoritative hub_enter is not re-checked here.
        if (order != null && (!authoritative || order.kind == "hub_return") &&
            !HubTransferCurrent(player, order))
        {
            _hubTransfer = null;
            order = null;
        }
        if (order != null && !player.IsDead() && !player.IsTeleporting() &&
            Time.unscaledTime >= _nextHubTeleport)
        {
            // Within 5 units of the target counts as arrived. An entry completes the arrival. A
            // return completes locally only at membership 0. Otherwise the client sends "returned"
            // once per second until the host lowers the membership.
            if (Vector3.Distance(player.transform.position, order.position) < 5)
            {
                if (order.kind == "hub_enter") CompleteHubArrival(player, order);
                else if (state?.membership == 0) CompleteHubReturn(player, order);
                else
                {
                    _nextHubTeleport = Time.unscaledTime + 1;
                    _network.Request(CharacterRequest.WithCharacter(new TrialRequest
                    {
                        kind = "returned", run = order.run
                    }));
                }
            }
            else if (order.kind == "hub_return" || _world.SharedHubReady)
            {
                _nextHubTeleport = Time.unscaledTime + 1;
                if (authoritative)
                {
                    // AuthorizedTeleport is set only around TeleportTo and is reset in finally,
                    // even if the call throws. The travel screen opens only when the teleport call
                    // returns true.
                    try
                    {
                        AuthorizedTeleport = true;
                        if (player.TeleportTo(order.position, Quaternion.identity, true))
                            BeyondTravelScreen.Begin(player,
                                order.kind == "hub_enter" ? "shop" : "return",
                                state?.completedFloor ?? 0);
                    }
                    finally
                    {
                        AuthorizedTeleport = false;
                    }
                }
                else if (ServerCharacterOperations.Ready(player))
                {
                    // A non-authoritative teleport runs after the durable save. It fires only if
                    // the same order object is still pending, still current, and the player is
                    // alive and not teleporting.
                    ServerCharacterOperations.AfterDurable(() =>
                    {
                        if (!ReferenceEquals(_hubTransfer, order) ||
                            !HubTransferCurrent(player, order) || player.IsDead() ||
                            player.IsTeleporting()) return;
                        try
                        {
                            AuthorizedTeleport = true;
                            if (player.TeleportTo(order.position, Quaternion.identity, true))
                                BeyondTravelScreen.Begin(player,
                                    order.kind == "hub_enter" ? "shop" : "return",
                                    state?.completedFloor ?? 0);
                        }
                        finally
                        {
                            AuthorizedTeleport = false;
                        }
                    });
                }
            }
        }

        // With no chain marker left, there is nothing to conflict with.
        if (!VisitChainMarker.Has(player)) ClearHubReturnConflict();
        // Recovery values come from the return-only context first, then from state, then fall back
        // to -1 and "".
        int recoveryMembership = _returnOnlyContext?.Membership ?? state?.membership ?? -1;
        string recoveryRun = _returnOnlyContext?.Run ?? state?.run ?? "";
        string recoveryToken = _returnOnlyContext?.Token ?? state?.hubToken ?? "";
        // Recovery applies when no transfer is pending but a marker remains, and the membership is
        // 0 or 4. Without a return-only context, state must exist and must not be a shared hub.
        // With one, there must be no other transfer and no realm marker. The player must also be
        // in the hub, or outdoors within 10 units of the marker origin.
        if (!_hubReturnConflict && _hubTransfer == null &&
            VisitChainMarker.TryRead(player, out var marker) &&
            !RiftVisitMarker.Has(player) &&
            !player.m_customData.ContainsKey(ReturnKey) && !player.IsDead() &&
            !player.IsTeleporting() &&
            (_returnOnlyContext == null || _transfer == null &&
                BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker != true &&
                (SharedTraderHubSpace.Contains(player.transform.position) ||
                    SharedTraderHubSpace.Outdoor(player.transform.position) &&
                    Vector3.Distance(player.transform.position, marker.Origin) < 10)) &&
            (_returnOnlyContext != null || state != null && !state.sharedHub) &&
            (recoveryMembership == 0 || recoveryMembership == 4) && BeyondPlugin.Instance?.RiftWalk?.BusyLocal != true)
        {
            // A player already outdoors near the origin only finishes the return, and only at
            // membership 0. Otherwise a hub_return to the marker origin is created when the marker
            // fallback is allowed, the context token matches, and for membership 4 both run and
            // token are valid.
            if (SharedTraderHubSpace.Outdoor(player.transform.position) &&
                Vector3.Distance(player.transform.position, marker.Origin) < 10)
            {
                if (recoveryMembership == 0)
                    CompleteHubReturn(player, null);
            }
            else if (HubReturnContext.CanUseMarkerFallback(
                recoveryMembership, recoveryRun, marker.Run) &&
                (_returnOnlyContext == null || recoveryMembership == 0 ||
                    recoveryToken == marker.Token) &&
                                    (recoveryMembership == 0 ||
                        (SharedTraderHubSpace.ValidRun(recoveryRun) &&
                            SharedTraderHubSpace.ValidRun(recoveryToken))))
                            _hubTransfer = new TrialOrder
                            {
                                kind = "hub_return", run = marker.Run, preparation = marker.Token,
                                position = marker.Origin
                            };
        }
        // At membership 0 with nothing pending, each tick tries to finish the return.
        // CompleteHubReturn's own checks refuse unless the player stands outdoors near the origin.
        if (_hubTransfer == null && state?.membership == 0 &&
            !RiftVisitMarker.Has(player) && BeyondPlugin.Instance?.RiftWalk?.BusyLocal != true &&
            !player.m_customData.ContainsKey(ReturnKey))
            CompleteHubReturn(player, null);
    }

    /// <summary>
    /// Finishes an entry once the player stands at the arrival point. The checkpoint is saved once
    /// per run and token, no more than once every 3 seconds. Restoration and repair apply only to
    /// unpaid entries, while the bank checkpoint is saved for every entry. A non-authoritative
    /// client defers, and if Defer returns true the method runs again later.
    /// </summary>
    private void CompleteHubArrival(Player player, TrialOrder order)
    {
        if (player != Player.m_localPlayer || !ReferenceEquals(_hubTransfer, order) || _state == null ||
            !_state.sharedHub || _state.run != order.run || _state.hubToken != order.preparation ||
            player.IsDead() || player.IsTeleporting() ||
            Vector3.Distance(player.transform.position, order.position) >= 5) return;
        // An arrival already checkpointed skips straight to completing the transfers.
        if (_hubCheckpoint != order.run + ":" + order.preparation)
        {
            if (Time.unscaledTime < _nextHubCheckpoint) return;
            if (!ServerCharacterOperations.LocalAuthority(player) && ServerCharacterOperations.Defer(
                player, "refuge-arrival", () => CompleteHubArrival(player, order))) return;
            _nextHubCheckpoint = Time.unscaledTime + 3;
            if (order.transaction.Length == 0)
            {
                SurvivorRestoration.Apply(player);
                BeyondEquipmentRepair.TryRepair(player, "combat refuge arrival");
            }
            BankCharacterCheckpoint.Save(player);
        }
        if (ServerCharacterOperations.LocalAuthority(player)) CompleteHubArrivalTransfers(player);
        else ServerCharacterOperations.AfterDurable(() => CompleteHubArrivalTransfers(player));
    }

    /// <summary>
    /// Finishes a return once the player is outdoors within 10 units of the marker origin at
    /// membership 0, after the checkpoint cooldown. It repairs equipment and clears the marker
    /// before ending the transfer. The order argument is only passed along when the call is
    /// deferred.
    /// </summary>
    private void CompleteHubReturn(Player player, TrialOrder? order)
    {
        if (player != Player.m_localPlayer || _state?.membership != 0 ||
            RiftVisitMarker.Has(player) ||
            player.IsDead() || player.IsTeleporting() ||
            !VisitChainMarker.TryRead(player, out var marker) ||
            !SharedTraderHubSpace.Outdoor(player.transform.position) ||
            Vector3.Distance(player.transform.position, marker.Origin) >= 10 ||
            Time.unscaledTime < _nextHubCheckpoint) return;
        if (!ServerCharacterOperations.LocalAuthority(player) && ServerCharacterOperations.Defer(
            player, "refuge-return", () => CompleteHubReturn(player, order))) return;
        _nextHubCheckpoint = Time.unscaledTime + 3;
        BeyondEquipmentRepair.TryRepair(player, "refuge return");
        VisitChainMarker.ClearAtOrigin(player);
        if (ServerCharacterOperations.LocalAuthority(player)) CompleteHubReturnTransfers(player);
        else ServerCharacterOperations.AfterDurable(() => CompleteHubReturnTransfers(player));
    }

    /// <summary>
    /// Ends a hub arrival once its checkpoint is saved: the checkpoint key is kept, so a repeated
    /// enter only re-sends the reply, the transfer is cleared and the host is told.
    /// </summary>
    private void CompleteHubArrivalTransfers(Player player)
    {
        var order = _hubTransfer;
        // Reads _hubTransfer when it runs, because under AfterDurable the pending order can change
        // meanwhile. A transfer that is not an entry is left untouched.
        if (player != Player.m_localPlayer || order == null || order.kind != "hub_enter") return;
        _hubCheckpoint = order.run + ":" + order.preparation;
        _hubTransfer = null;
        HubReply("hub_arrived", order.run, order.preparation);
    }

    /// <summary>
    /// Ends a hub return once the player stands at the saved origin: the return transfer and the
    /// arrival checkpoint key are cleared.
    /// </summary>
    private void CompleteHubReturnTransfers(Player player)
    {
        if (player != Player.m_localPlayer) return;
        // Only a return transfer is cleared. The emptied checkpoint key means the next arrival,
        // for any run, saves again.
        if (_hubTransfer?.kind == "hub_return") _hubTransfer = null;
        _hubCheckpoint = "";
    }

    private void HubReply(string kind, string run, string token)
    {
        // The hub token travels in the request's preparation field.
        _network.Request(CharacterRequest.WithCharacter(new TrialRequest
        {
            kind = kind, run = run, preparation = token
        }));
    }

    private void ClearHubReturnConflict()
    {
        _hubReturnConflict = false;
        if (_message == HubReturnConflictMessage) _message = "";
    }

    /// <summary>
    /// Asks the host for a paid direct trip to the trader. While a hub entry is pending, calling
    /// this sends a cancel instead. Otherwise it needs membership 0, shop access, no pending
    /// preparation, payment, commerce, bank transaction or purchase, no cutscene or other UI, and a
    /// valid entry origin.
    /// </summary>
    internal void TravelToTrader()
    {
        var state = _state;
        var player = Player.m_localPlayer;
        if (state == null || player == null || player.IsDead() || player.IsTeleporting()) return;
        _message = "";
        if (state.hubEntryPending)
        {
            HubReply("hub_cancel", state.run, state.hubToken);
            return;
        }
        if (!CanStartVisit() || state.membership != 0 ||
            !ShopAccess.CanVisit(state.best) || Preparing || state.paymentPending ||
            state.commercePending || state.bankTransaction.Length > 0 ||
            Shop.PurchaseBusy || player.InCutscene() || MenuInput.OtherUi ||
            !ValidEntryOrigin(player.transform.position)) return;
        // The floor is the lower of the shop's direct-visit floor and the highest boss floor. For
        // example, 5 and 3 give floor 3 and an amount of 3 × entryRate. checked makes an overflow
        // throw instead of wrapping.
        int floor = Math.Min(ShopAccess.DirectVisitFloor(state.best),
            ServerBossProgression.HighestFloor(CharacterBossTier));
        // A floor below 1 means this character has no boss progression to travel with.
        if (floor < 1)
        {
            _message = "Defeat Eikthyr with this character before direct trader travel.";
            player.Message(MessageHud.MessageType.Center, L.Resolve(_message));
            return;
        }
        _network.Request(CharacterRequest.WithCharacter(new TrialRequest
        {
            kind = "hub_visit", floor = floor, amount = checked(floor * state.entryRate)
        }));
    }

    /// <summary>
    /// Moves the marker from the hub phase to combat for an arena order with a return position. Any
    /// other phase or order kind leaves the marker as it is.
    /// </summary>
    internal void PrepareHubCombatMarker(TrialOrder order)
    {
        var player = Player.m_localPlayer;
        if (player == null || !VisitChainMarker.TryRead(player, out var marker) ||
            marker.Phase != "hub") return;
        if (order.kind != "arena" || !order.hasReturnPosition) return;
        VisitChainMarker.BeginCombat(player, order.run, order.returnPosition);
    }

    /// <summary>
    /// Writes the combat marker again when leaving from the hub, or when repeating the same combat
    /// (same run, origin within 0.01 units).
    /// </summary>
    internal void PrepareHubRiftMarker(string run, Vector3 origin)
    {
        var player = Player.m_localPlayer;
        if (player == null || !VisitChainMarker.TryRead(player, out var marker)) return;
        if (marker.Phase == "hub" || (marker.Phase == "combat" && marker.Run == run &&
            Vector3.Distance(marker.Origin, origin) < .01f))
            VisitChainMarker.BeginCombat(player, run, origin);
    }

    /// <summary>
    /// Returns true only when the player is inside the hub as a membership-3 shared-hub member with
    /// a valid run and token, no return is pending, and the marker already records combat for this
    /// run at this origin within 0.01 units.
    /// </summary>
    internal bool HubRiftRetry(string run, Vector3 origin)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() ||
            !SharedTraderHubSpace.Contains(player.transform.position)) return false;
        var state = _state;
        if (state?.membership != 3 || !state.sharedHub || !SharedTraderHubSpace.ValidRun(state.run) ||
            !SharedTraderHubSpace.ValidRun(state.hubToken) ||
            _hubTransfer?.kind == "hub_return" || !VisitChainMarker.TryRead(player, out var marker) ||
            marker.Phase != "combat" || marker.Run != run)
            return false;
        return Vector3.Distance(marker.Origin, origin) < .01f;
    }

    /// <summary>
    /// Checks that the shrine belongs to the current non-hub run. The run must have numbered
    /// shrines enabled for its completed floor, the same world, membership 2 or 5, a ready
    /// character, one of the listed phases, a ready layout, and a return marker naming this run.
    /// </summary>
    private bool EntryShrineVisit(string run) =>
        _state?.run == run && !_state.sharedHub &&
        NumberedShrineRules.Enabled(_state.completedFloor) &&
        _state.world == ZNet.instance?.GetWorldUID() && _state.membership is 2 or 5 &&
        _state.characterReady &&
        _state.phase is TrialPhase.Ready or TrialPhase.Running or TrialPhase.Stabilized or
            TrialPhase.Completed &&
        _world.LayoutReady(_state.slot, _state.completedFloor) && EntryShrineMarker(run);

    private static bool EntryShrineMarker(string run)
    {
        // Any exception from reading or parsing the return marker yields false.
        try
        {
            var player = Player.m_localPlayer;
            return player != null && player.m_customData.TryGetValue(ReturnKey, out string raw) &&
                JsonUtility.FromJson<ReturnMarker>(raw)?.run == run;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// EntryShrineVisit has already established that _state is non-null before the arena test reads
    /// its slot and floor.
    /// </summary>
    internal bool ShrineContains(string run, Vector3 point) =>
        EntryShrineVisit(run) && _world.IsArena(point, _state!.slot, _state.completedFloor);

    internal bool ShrineRecipient(string run, long character)
    {
        // The character must be a recipient of a cached buff and also be found as a living,
        // non-teleporting player inside the shrine arena.
        if (!EntryShrineVisit(run) || _entryShrineRun != run ||
            _entryShrineState?.buffs.Any(b => b.recipients.Contains(character)) != true)
            return false;
        var local = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == character);
        return local != null && !local.IsDead() && !local.IsTeleporting() &&
            ShrineContains(run, local.transform.position);
    }

    private void TickEntryShrine(Player player)
    {
        var state = _state;
        // Cached shrine data is released as soon as the run changes.
        if (_entryShrineRun.Length > 0 && state?.run != _entryShrineRun) ReleaseEntryShrine();
        // A new shrine state is taken only if its revision is not older and every buff expires
        // within 125 seconds of server time. At server time 1000, one buff expiring at 1130
        // rejects the whole state.
        if (state?.entryShrine != null && NumberedShrineState.Valid(state) &&
            state.entryShrine.revision >= _entryShrineRevision &&
            state.entryShrine.buffs.All(b => b.expires <=
                ZNet.instance.GetTimeSeconds() + 120 + 5))
        {
            _entryShrineRun = state.run;
            _entryShrineRevision = state.entryShrine.revision;
            _entryShrineState = state.entryShrine;
        }
        bool active = state != null && _entryShrineRun == state.run && _entryShrineState != null &&
            EntryShrineVisit(state.run) && !player.IsDead() && !player.IsTeleporting() &&
            ShrineContains(state.run, player.transform.position);
        // The presentation is created lazily, on the first active tick that has offers. Its host
        // collider resolves only on the server and only for a known offer id.
        if (active && _entryShrinePresentation == null && _entryShrineState!.offers.Length != 0)
        {
            _entryShrinePresentation = new RiftShrinePresentation(_shrineLog)
            {
                InteractOffer = UseEntryShrine,
                ResolveHostCollider = id =>
                    ZNet.instance?.IsServer() == true &&
                    _entryShrineState?.offers.Any(o => o.id == id) == true
                        ? _world.EntryShrineCollider(state!.slot, state.completedFloor)
                        : null
            };
        }
        // When inactive, the offers are synced as empty rather than left in place.
        _entryShrinePresentation?.SyncOffers(active
            ? _entryShrineState!.offers
            : Array.Empty<RiftShrineOfferState>());
        _entryShrinePresentation?.Tick(player.transform.position, active);
        // Buff sync runs only on clients, and only for a run id 32 characters long.
        if (ZNet.instance?.IsServer() != true && _entryShrineRun.Length == 32)
            RiftShrineBuffs.Sync(_entryShrineRun, active
                ? _entryShrineState!.buffs
                : Array.Empty<RiftShrineBuffState>());
    }

    private void UseEntryShrine(string identity)
    {
        var player = Player.m_localPlayer;
        var state = _state;
        // Besides the menu and buff-readiness checks, the player must be within 4 units of the
        // named offer (16 squared). The request carries the support token as its preparation.
        if (player == null || state == null || player.IsDead() || player.IsTeleporting() || !EntryShrineVisit(state.run) ||
            MenuInput.OtherUi || PassiveTree.UI.TreeWindow.IsOpen ||
            !RiftShrineBuffs.Ready || _entryShrineState?.offers.Any(o =>
                o.id == identity && (player.transform.position - o.position).sqrMagnitude <= 16) != true)
            return;
        _network.Request(CharacterRequest.WithCharacter(new TrialRequest
        {
            kind = "shrineuse", shrine = identity, run = state.run,
            preparation = state.supportToken, floor = state.completedFloor, slot = state.slot
        }));
    }

    private void ReleaseEntryShrine()
    {
        // The release mirrors the sync condition in TickEntryShrine, so buffs are released only
        // where they were synced.
        if (ZNet.instance?.IsServer() != true && _entryShrineRun.Length == 32)
            RiftShrineBuffs.Release(_entryShrineRun);
        _entryShrinePresentation?.Dispose();
        _entryShrinePresentation = null;
        _entryShrineRun = "";
        // A revision of -1 lets the next state of any non-negative revision be accepted.
        _entryShrineRevision = -1;
        _entryShrineState = null;
    }
}
