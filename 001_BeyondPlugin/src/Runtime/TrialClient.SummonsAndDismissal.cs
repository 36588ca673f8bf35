/*
 * Decides whether the local player may count as being on a summon visit inside a trial arena, and
 * runs the dismissal of stalled financial operations. Dismissal starts either from the player or
 * from an automatic stall detector. Both set a fresh `_dismissalRequest` id, and
 * `TickTransactionDismissal` resends "dismissactions" under that id until a matching
 * "dismissready" order reaches `HandleDismissalOrder` or the deadline passes. If the player is
 * standing in the shared hub, the player is first walked back outside through a `hub_return`
 * transfer, and dismissal restarts on arrival. After the host applies the dismissal,
 * `CompleteDismissalOrder` clears local transfer and shop state. `ConfirmTransactionDismissal`
 * ends the wait once a refreshed state shows nothing pending.
 */
using System;
using System.Globalization;
using System.Reflection;
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialClient : IDisposable
    {
        /// <summary>
        /// Snapshot of who owned a marketplace recovery: player, profile, character id, world,
        /// Steam id, authority and folder. `MatchesLoaded` checks the snapshot against live values
        /// but not `Folder`. `Matches` compares two snapshots field by field, `Folder` included.
        /// </summary>
        private sealed class MarketplaceRecoveryContext
        {
            internal readonly Player Owner;
            private readonly PlayerProfile _profile;
            internal readonly long Character;
            private readonly long _world;
            private readonly ulong _steam;
            internal readonly string Steam;
            internal readonly string Authority;
            internal readonly string Folder;

            internal MarketplaceRecoveryContext(Player owner, PlayerProfile profile, long world, ulong steam,
                string authority, string folder)
            {
                Owner = owner; _profile = profile; Character = owner.GetPlayerID();
                _world = world; _steam = steam;
                // Formatted with the invariant culture so the string stays the same on every
                // locale and `Matches` can compare it as text.
                Steam = steam.ToString(CultureInfo.InvariantCulture);
                Authority = authority; Folder = folder;
            }

            internal bool MatchesLoaded(Player owner, PlayerProfile profile, long world, ulong steam,
                string authority)
            {
                // Player and profile must be the very same objects, so a reloaded profile with
                // identical ids does not match.
                return ReferenceEquals(Owner, owner) && ReferenceEquals(_profile, profile)
                    && Character == owner.GetPlayerID() && _world == world && _steam == steam
                    && Authority == authority;
            }

            internal bool OwnerCurrent()
            {
                // `ReferenceEquals` is true when both sides are null, so the separate `Owner !=
                // null` check stops a null snapshot from passing when no local player exists.
                return ReferenceEquals(Owner, Player.m_localPlayer) && Owner != null
                    && Owner.GetPlayerID() == Character && ReferenceEquals(_profile, Game.instance?
                        .GetPlayerProfile()) && ZNet.instance != null
                    && ZNet.instance.GetWorldUID() == _world;
            }

            internal bool Matches(MarketplaceRecoveryContext other)
            {
                return ReferenceEquals(Owner, other.Owner) && ReferenceEquals(_profile, other._profile)
                    && Character == other.Character && _world == other._world && Steam == other.Steam
                    && Authority == other.Authority && Folder == other.Folder;
            }
        }

        /// <summary>
        /// Anvil purchase data held as plain mutable fields. The string fields start empty rather
        /// than null, and each ticket gets its own feedback object.
        /// </summary>
        private sealed class AnvilBuyTicket
        {
            internal string Id = "";
            internal long World;
            internal long Character;
            internal ZDO Actor;
            internal ZDOID ActorId;
            internal string Run = "";
            internal string Token = "";
            internal float Until;
            internal int ViewContext;
            internal readonly AnvilPurchaseFeedback Feedback = new AnvilPurchaseFeedback();
        }

        /// <summary>
        /// The out values are set to empty and -1 first, so every rejected path returns them
        /// unchanged. To pass, the membership must be 2 or 5, the slot must be 0–3 and the
        /// completed floor 0–20. The player must also be standing in that slot and floor's arena
        /// and be confined.
        /// </summary>
        internal bool TrySummonVisit(Player player, out string run, out int slot, out int floor)
        {
            run = string.Empty; slot = -1; floor = -1;
            // Copied into a local so that every check below reads one state object, even if
            // `_state` is replaced meanwhile.
            TrialState state = _state;
            if (_disposed || player == null || player != Player.m_localPlayer
                || player.IsDead() || player.IsTeleporting() || ZNet.instance == null || state == null
                || state.world != ZNet.instance.GetWorldUID() || !(state.membership == 2 || state.membership == 5)
                || state.sharedHub || _transfer != null || _hubTransfer != null
                || state.slot < 0 || state.slot >= 4 || state.completedFloor < 0 || state.completedFloor > 20
                || !BeyondSummonVisit.ValidRun(state.run)
                || !_world.LayoutReady(state.slot, state.completedFloor)
                || !_world.IsArena(player.transform.position, state.slot, state.completedFloor)
                || !IsConfined(player))
            {
                return false;
            }
            // The run is proved in one of two ways. A visit-chain marker must be in phase "combat"
            // for the same run; without one, the ReturnKey custom data must parse to a marker for
            // the same run.
            if (VisitChainMarker.Has(player))
            {
                if (!VisitChainMarker.TryRead(player, out VisitChainMarker.Record visit)
                    || visit.Run != state.run || visit.Phase != "combat")
                {
                    return false;
                }
            }
            else
            {
                // Empty or oversized text (over 2048 characters) is rejected before any JSON
                // parsing is tried.
                if (!player.m_customData.TryGetValue(ReturnKey, out string text) || text == null
                    || text.Length == 0 || text.Length > 2048)
                {
                    return false;
                }
                try
                {
                    // If parsing gives null, the run reads as null and the check fails. Malformed
                    // JSON makes `JsonUtility` throw `ArgumentException`, which is caught below.
                    if (JsonUtility.FromJson<ReturnMarker>(text)?.run != state.run)
                    {
                        return false;
                    }
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            run = state.run; slot = state.slot; floor = state.completedFloor;
            return true;
        }

        /// <summary>
        /// Credit needs four things. The owner must be the registered player for its id, and the
        /// local player must be on a valid visit for the same run. Both the owner and the victim
        /// position must lie inside that visit's arena.
        /// </summary>
        internal bool ValidSummonCredit(string run, Player owner, Vector3 victimPosition)
        {
            return owner != null && Player.GetPlayer(owner.GetPlayerID()) == owner
                && TrySummonVisit(Player.m_localPlayer, out string visitRun, out int slot, out
                    int floor) && run == visitRun && _world.IsArena(owner.transform.position, slot, floor)
                && _world.IsArena(victimPosition, slot, floor);
        }

        /// <summary>
        /// True only while a valid visit exists and the position lies within that visit's slot and
        /// floor arena.
        /// </summary>
        internal bool SummonPosition(Vector3 position)
        {
            return TrySummonVisit(Player.m_localPlayer, out _, out int slot, out int floor)
                && _world.IsArena(position, slot, floor);
        }

        /// <summary>
        /// Runs at most once per second of unscaled time. It starts recovery only when a bank,
        /// commerce or payment flag is stuck, the player is idle and outdoors at a valid origin,
        /// and the character authority is usable.
        /// </summary>
        private void TickAutomaticRecovery(Player player)
        {
            float now = Time.unscaledTime;
            if (now < _nextAutomaticRecovery) return;
            _nextAutomaticRecovery = now + 1f;

            TrialState state = _state;
            bool eligible = _dismissalRequest.Length == 0 && !_dismissalAwaitingHost
                && state != null && state.characterReady
                && ZNet.instance?.GetWorld() != null
                && state.world == ZNet.instance.GetWorldUID() && player.GetPlayerID() != 0
                && Game.instance?.GetPlayerProfile()?.GetPlayerID() == player.GetPlayerID()
                && (state.bankBlocked || state.commercePending || state.paymentPending)
                && state.preparation.Length == 0 && !state.hubEntryPending
                && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene()
                && !player.InInterior() && ValidEntryOrigin(player.transform.position)
                && !TransactionDismissal.LocalBusy
                && (ServerCharacterOperations.LocalAuthority(player)
                    || ServerCharacterOperations.Ready(player));
            // Joins the player instance, world, epoch, run, the three flags and the transaction
            // ids into one key. Any change among these gives a new scope, and a null state gives
            // "".
            string scope = state == null ? ""
                : string.Join("|", player.GetInstanceID(), state.world, state.characterEpoch,
                    state.run, state.bankBlocked, state.commercePending, state.paymentPending,
                    state.bankTransaction, state.paymentTransaction, state.hubPayment);
            // Recovery goes ahead only when the tracker returns true for this scope and
            // eligibility at this time.
            if (!_automaticRecovery.Observe(scope, eligible, now)) return;

            Debug.LogWarning("Beyond is abandoning a stalled financial operation through authenticated recovery; originals retained, no refund or replay.");
            // Formatted with "N", the id is 32 hex digits without hyphens. A retry time of 0 lets
            // the following tick send right away, and the 45-second deadline matches the manual
            // path.
            _dismissalRequest = Guid.NewGuid().ToString("N");
            _dismissalRetry = 0;
            _dismissalDeadline = now + 45;
            TickTransactionDismissal();
        }

        /// <summary>
        /// An empty string means dismissal may start; otherwise the first failing check's localized
        /// reason is returned. A prepared hub return relaxes the missing-state and entry-origin
        /// checks.
        /// </summary>
        internal string TransactionDismissalBlockReason
        {
            get
            {
                Player player = Player.m_localPlayer;
                if (player == null || ZNet.instance == null) return L.Text("Waiting for your character and host.");
                if (player.IsDead()) return L.Text("Respawn before dismissing transactions.");
                if (player.IsTeleporting() || player.InCutscene()) return L.Text("Finish travelling first.");
                bool recoveryReturn = TryDismissalHubMarker(player, out VisitChainMarker.Record prepared);
                if (_state == null || _state.world != ZNet.instance.GetWorldUID())
                {
                    if (!recoveryReturn) return L.Text("Waiting for your character and host.");
                }
                // `&&` binds tighter than `||`, so being indoors always blocks. An invalid entry
                // origin blocks only when no hub return is prepared.
                if (player.InInterior()
                    || !ValidEntryOrigin(player.transform.position) && !recoveryReturn)
                    return L.Text("Leave Beyond and stand on safe outdoor ground.");
                if (TransactionDismissal.LocalBusy) return L.Text("Let the current item action finish first.");
                if (_dismissalHubReturn != null) return L.Text("Returning from the refuge before dismissing transactions.");
                return string.Empty;
            }
        }

        /// <summary>
        /// There are two paths. From the hub, it records a return context and starts a `hub_return`
        /// transfer back to the saved origin. Otherwise it starts a new dismissal request at once.
        /// Any failure is logged and shown as a generic message.
        /// </summary>
        internal void DismissTransactions()
        {
            Player player = Player.m_localPlayer; if (player == null) return;
            try
            {
                string block = TransactionDismissalBlockReason;
                // Throwing sends the block reason to the catch, which logs it. The player sees the
                // generic retained-originals message.
                if (block.Length != 0) throw new InvalidOperationException(block);
                if (TryDismissalHubMarker(player, out VisitChainMarker.Record prepared))
                {
                    CharacterAccount preferences = CharacterSave.Get(player);
                    HubReturnContext.ReturnOnly returnContext = HubReturnContext.CaptureDismissalReturn(
                        ZNet.instance.GetWorldUID(), player.GetPlayerID(), preferences.dismissedBefore,
                        prepared.Run, prepared.Token, preferences.epoch);
                    // A null context means the saved return no longer fits this world, character,
                    // dismissal count and epoch.
                    if (returnContext == null) throw new InvalidOperationException("Your saved refuge return is unavailable.");
                    _dismissalHubContext = returnContext;
                    _dismissalHubOwner = player;
                    _dismissalHubReturn = new TrialOrder
                    {
                        kind = "hub_return", run = prepared.Run, preparation = prepared.Token,
                        position = prepared.Origin, world = returnContext.World
                    };
                    // The return gets 90 seconds of unscaled time before `TickDismissalHubReturn`
                    // gives up.
                    _dismissalHubDeadline = Time.unscaledTime + 90;
                    Close(true);
                    Shop.DismissOutdoorActions();
                    _transfer = null; _hubTransfer = _dismissalHubReturn; _nextHubTeleport = 0;
                    _message = "Returning from the refuge. Transactions will be dismissed after you arrive safely outside.";
                    player.Message(MessageHud.MessageType.Center, L.Resolve(_message));
                    return;
                }
                // Any transfer is cleared so that no move runs while the host processes the
                // request.
                _dismissalRequest = Guid.NewGuid().ToString("N");
                _dismissalRetry = 0; _dismissalDeadline = Time.unscaledTime + 45;
                _transfer = _hubTransfer = null;
                TickTransactionDismissal();
            }
            catch (Exception error)
            {
                Debug.LogError("Beyond transaction dismissal retained exact recovery evidence: " + error);
                _message = "Dismissal could not finish. Originals are retained; any committed cleanup will retry.";
            }
            player.Message(MessageHud.MessageType.Center, L.Resolve(_message));
        }

        /// <summary>
        /// Reports a hub marker only for the local, profile-matched, authority-ready player inside
        /// the hub space, with no rift, return-key or realm marker. `marker` can be filled even
        /// when the phase is not "hub", so read it only on true.
        /// </summary>
        private bool TryDismissalHubMarker(Player player, out VisitChainMarker.Record marker)
        {
            marker = null;
            if (player == Player.m_localPlayer && ZNet.instance
                    != null && Game.instance?.GetPlayerProfile()?.GetPlayerID() == player.GetPlayerID()
                && (ServerCharacterOperations.LocalAuthority(player)
                    || ServerCharacterOperations.Ready(player))
                && Beyond.Plugin.World.SharedTraderHubSpace.Contains(player.transform.position)
                && !RiftVisitMarker.Has(player) && !player.m_customData.ContainsKey(ReturnKey)
                && BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker != true
                && VisitChainMarker.TryRead(player, out marker))
            {
                return marker.Phase == "hub";
            }
            return false;
        }

        /// <summary>
        /// Returns true while the recovery return is still under way. On arrival outdoors it clears
        /// its fields and calls `DismissTransactions` again; on any mismatch it aborts and keeps
        /// the saved details.
        /// </summary>
        private bool TickDismissalHubReturn(Player player)
        {
            TrialOrder order = _dismissalHubReturn;
            HubReturnContext.ReturnOnly context = _dismissalHubContext;
            if (order == null || context == null) return false;
            bool same = player == _dismissalHubOwner
                && ZNet.instance != null
                && Game.instance?.GetPlayerProfile()?.GetPlayerID()
                    == player.GetPlayerID()
                && CharacterSave.TryGetLoadedAccount(player, out CharacterAccount preferences)
                && context.Current(ZNet.instance.GetWorldUID(), player.GetPlayerID(),
                    preferences.dismissedBefore, preferences.epoch);
            // Counts as arrived only within 5 units of the saved origin. For example, 4.9 units
            // passes and 5.0 fails.
            bool outdoor = same && !player.IsDead() && !player.IsTeleporting()
                && !player.InCutscene() && !player.InInterior()
                && Beyond.Plugin.World.SharedTraderHubSpace.Outdoor(player.transform.position)
                && Vector3.Distance(player.transform.position, order.position) < 5;
            // The hub marker must still name the same run and token, and its origin must match the
            // order position under `HubReturnContext.Matches`.
            bool banked = VisitChainMarker.TryRead(player, out VisitChainMarker.Record current)
                && current.Phase == "hub" && current.Run == order.run
                && current.Token == order.preparation
                && HubReturnContext.Matches(order.run, current.Run, false,
                    (current.Origin - order.position).sqrMagnitude);
            bool returned = banked && !RiftVisitMarker.Has(player)
                && !player.m_customData.ContainsKey(ReturnKey)
                && BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker != true;
            // Aborts in several cases. The owner, profile or account context may have changed, or
            // the player may have died. The 90-second deadline may have passed, or another hub
            // transfer may have replaced this one. Or the player may not be outdoors while the hub
            // marker no longer matches.
            if (!same || player.IsDead() || Time.unscaledTime >= _dismissalHubDeadline
                || (_hubTransfer != null && !ReferenceEquals(_hubTransfer, order))
                || (!outdoor && (!banked || !returned)))
            {
                // The shared transfer is cleared only if it is still this order, so an unrelated
                // transfer is left alone.
                if (ReferenceEquals(_hubTransfer, order)) _hubTransfer = null;
                _dismissalHubReturn = null; _dismissalHubContext = null; _dismissalHubOwner = null;
                _message = "Recovery return paused. Your items and saved return details are retained; retry dismissal when ready.";
                player.Message(MessageHud.MessageType.Center, L.Resolve(_message));
                return false;
            }
            if (!outdoor)
            {
                // Not yet outside, so the return transfer is restored if nothing else is set, and
                // the wait continues.
                if (_hubTransfer == null) { _hubTransfer = order; _nextHubTeleport = 0; }
                return true;
            }
            // Waits until state for the saved world has loaded. `_nextHello` is zeroed, as it is
            // on other stall and failure paths.
            if (_state == null || _state.world != context.World) { _nextHello = 0; return true; }
            if (TransactionDismissal.LocalBusy) return true;
            _dismissalHubReturn = null; _dismissalHubContext = null; _dismissalHubOwner = null;
            DismissTransactions();
            return false;
        }

        /// <summary>
        /// Returns false only for other order kinds. A stale or foreign "dismissready" whose
        /// transaction or world does not match is consumed without action.
        /// </summary>
        private bool HandleDismissalOrder(TrialOrder order)
        {
            if (order.kind != "dismissready") return false;
            if (_dismissalRequest.Length == 0 || order.transaction != _dismissalRequest
                || order.world != ZNet.instance.GetWorldUID()) return true;
            Player player = Player.m_localPlayer;
            try
            {
                string block = TransactionDismissalBlockReason;
                if (block.Length != 0) throw new InvalidOperationException(block);
                // Without local authority, the order may be deferred and handled again later by
                // calling this method with the same order.
                if (!ServerCharacterOperations.LocalAuthority(player)
                    && ServerCharacterOperations.Defer(player, "transaction-dismissal",
                        delegate { HandleDismissalOrder(order); })) return true;
                TransactionDismissal.Apply(player, order.resetRevision);
                // With local authority, completion runs at once, before the message below, which
                // therefore shows the completion text. Otherwise completion waits until the change
                // is durable.
                if (ServerCharacterOperations.LocalAuthority(player))
                    CompleteDismissalOrder(player);
                else
                    ServerCharacterOperations.AfterDurable(
                        delegate { CompleteDismissalOrder(player); });
            }
            catch (Exception error)
            {
                // Clearing the request id stops `TickTransactionDismissal` from resending.
                _dismissalRequest = "";
                _nextHello = 0;
                Debug.LogError("Beyond action dismissal retained its recovery evidence: " + error);
                _message = "Dismissal could not finish. Originals are retained; committed cleanup will retry.";
            }
            player.Message(MessageHud.MessageType.Center, L.Resolve(_message));
            return true;
        }

        /// <summary>
        /// Also runs as a delayed callback, so a non-authority player must still be the local
        /// player and ready. It clears transfers, checkpoints, replies, restored runs and pending
        /// shop purchases. It then asks for a fresh character state and waits for the host.
        /// </summary>
        private void CompleteDismissalOrder(Player player)
        {
            if (!ServerCharacterOperations.LocalAuthority(player)
                && (player != Player.m_localPlayer
                    || !ServerCharacterOperations.Ready(player))) return;
            _dismissalRequest = "";
            _transfer = _hubTransfer = null;
            _hubCheckpoint = ""; _hubReturnConflict = false;
            _replyToken = ""; _nextReadyReply = 0;
            _restoredRun = _bossRestoredRun = "";
            Shop.DismissOutdoorActions(); _anvilBuy = null; _runicChestBuy = null;
            BeyondPlugin.Instance?.RiftWalk?.DismissLocalOutdoorActions();
            BeyondPlugin.Instance?.Runtime?.Realm?.DismissLocalOutdoorActions();
            _message = "Dismissal saved. Waiting for the host to clear abandoned actions.";
            _dismissalAwaitingHost = true; _nextHello = 0;
            _network.Request(CharacterRequest.WithCharacter(new TrialRequest { kind = "character" }));
            // The authority path already shows this text through `HandleDismissalOrder`, so only
            // the delayed path shows it here.
            if (!ServerCharacterOperations.LocalAuthority(player))
                player.Message(MessageHud.MessageType.Center, L.Resolve(_message));
        }

        /// <summary>
        /// Returns true while a request is active. Every 3 seconds it resends the same transaction
        /// id, so with a 45-second deadline it sends at 0, 3, …, 42 seconds: 15 sends if ticked
        /// often. The deadline is not enforced while a server character operation is pending.
        /// </summary>
        private bool TickTransactionDismissal()
        {
            if (_dismissalRequest.Length == 0) return false;
            if (Time.unscaledTime >= _dismissalDeadline && !ServerCharacterOperations.Pending)
            {
                _dismissalRequest = ""; _nextHello = 0;
                _message = "Dismissal could not finish. Originals are retained; committed cleanup will retry.";
                return false;
            }
            if (Time.unscaledTime < _dismissalRetry) return true;
            _dismissalRetry = Time.unscaledTime + 3;
            _message = "Dismissing abandoned Beyond actions and transactions...";
            _network.Request(new TrialRequest { kind = "dismissactions", transaction = _dismissalRequest });
            return true;
        }

        /// <summary>
        /// The wait ends only when state shows membership 0, no stuck flags, no pending hub entry
        /// and no preparation. Until then `TickAutomaticRecovery` stays ineligible.
        /// </summary>
        private void ConfirmTransactionDismissal(TrialState state)
        {
            if (!_dismissalAwaitingHost || !state.characterReady || state.membership != 0
                || state.bankBlocked || state.commercePending || state.paymentPending
                || state.hubEntryPending || state.preparation.Length != 0) return;
            _dismissalAwaitingHost = false;
            _message = "Open actions and transactions dismissed. Unfinished value was abandoned.";
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(_message));
        }

        /// <summary>
        /// Private `Character` members, looked up by name once through Harmony's `AccessTools` and
        /// shared by all instances.
        /// </summary>
        private static readonly FieldInfo BoundaryFallAltitude =
            AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        /// <summary>
        /// `Type.EmptyTypes` selects the parameterless overload.
        /// </summary>
        private static readonly MethodInfo BoundaryLiquidReset =
            AccessTools.Method(typeof(Character), "InvalidateCachedLiquidDepth",
                Type.EmptyTypes);
        /// <summary>
        /// Same layout as `AnvilBuyTicket`, used for runic chest purchases, with its own feedback
        /// object per ticket.
        /// </summary>
        private sealed class RunicChestBuyTicket
        {
            internal string Id = ""; internal long World; internal long Character;
            internal ZDO Actor; internal ZDOID ActorId; internal string Run = "";
            internal string Token = ""; internal float Until; internal int ViewContext;
            internal readonly AnvilPurchaseFeedback Feedback = new AnvilPurchaseFeedback();
        }
    }
}
