/*
 * Runs the local side of a floor-based trial each tick, working from the server-sent _state and
 * any pending _transfer order. Tick handles purchases, dismissal and recovery, restores the
 * survivor on boss and shop arrival, and walks a transfer through teleport, arrival report and
 * clearing. When ServerCharacterOperations.LocalAuthority grants authority, character changes
 * happen at once; otherwise they go through ServerCharacterOperations and are applied after the
 * save is durable. Interact and PollMenuShortcut turn input into Open, Close and Request, which
 * sends each action as a TrialRequest over _network. Died records a return point that
 * TryDeathReturn and DeathSpawned later use and clear.
 */
using System;
using BepInEx.Configuration;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using UnityEngine;

namespace Beyond.Plugin.Runtime
{
    internal sealed partial class TrialClient : IDisposable
    {
        /// <summary>
        /// Finishes a shop arrival for a player without local authority, marking it done only after
        /// the save is durable.
        /// </summary>
        private void CompleteFloorShopArrival(Player player, TrialOrder transfer)
        {
            // Every guard is checked again on each call because Defer can run this method later; a
            // replaced _transfer, a changed run, an already-restored run or a player more than 5
            // units away turns that later call into a no-op.
            if (player != Player.m_localPlayer || !ReferenceEquals(_transfer, transfer) ||
                _state == null || _state.run != transfer.run || _state.membership != 3 ||
                _restoredRun == transfer.run || player.IsDead() || player.IsTeleporting() ||
                Vector3.Distance(player.transform.position, transfer.position) >= 5f) return;
            // When Defer accepts the work it calls this method again later with the same player
            // and order, so nothing is applied now.
            if (ServerCharacterOperations.Defer(player, "floor-shop-arrival",
                () => CompleteFloorShopArrival(player, transfer))) return;
            SurvivorRestoration.Apply(player);
            BeyondEquipmentRepair.TryRepair(player, "floor shop arrival", false);
            Save();
            // Until this callback runs, _restoredRun and _transfer stay as they were, so Tick
            // still sees the order. The ReferenceEquals check keeps a newer order from being
            // cleared.
            ServerCharacterOperations.AfterDurable(() => { _restoredRun = transfer.run; if (ReferenceEquals(_transfer, transfer)) _transfer = null; });
        }
        /// <summary>
        /// A point is a valid entry origin only if a portal anchor there is valid and it lies
        /// outside the Beyond world, the shared realm and the rift walk space. CaptureDeathReturn
        /// and TryDeathReturn both require it.
        /// </summary>
        private bool ValidEntryOrigin(Vector3 point) =>
            PortalPlacement.Anchor(point).Valid &&
            !_world.IsBeyond(point) &&
            !SharedRealmWorld.Contains(point) &&
            !RiftWalkSpace.Contains(point.x, point.y, point.z);
        public void Tick()
        {
            var player = Player.m_localPlayer;
            // With no local player there is nothing to drive, so menus close and the tick ends.
            if (player == null) { Close(); return; }
            // Authority decides whether restoration and teleports run directly here or are
            // deferred behind a durable save.
            bool authoritative = ServerCharacterOperations.LocalAuthority(player);
            TickAnvilPurchase();
            TickRunicChestPurchase();
            // While a dismissal hub return is active, the tick runs only the hub client, the hello
            // heartbeat and shortcut polling. It then returns early, skipping transfers, gates and
            // presentation.
            if (TickDismissalHubReturn(player))
            {
                TickSharedHubClient();
                if (Time.unscaledTime >= _nextHello)
                {
                    // Unscaled time keeps the 3-second hello running while game time is paused or
                    // slowed.
                    _nextHello = Time.unscaledTime + 3f;
                    _network.Request(CharacterRequest.WithCharacter(new TrialRequest { kind = "hello" }));
                }
                PollMenuShortcut();
                return;
            }
            // A transaction dismissal in progress, like a pending dismissal request below, stops
            // the rest of the tick after the shortcut poll.
            if (TickTransactionDismissal())
            {
                PollMenuShortcut();
                return;
            }
            TickAutomaticRecovery(player);
            if (_dismissalRequest.Length > 0)
            {
                PollMenuShortcut();
                return;
            }
            BeyondEquipmentRepair.Tick(player);
            // Boss-floor restoration needs membership 5 in phase 3 outside the shared hub, the
            // same world, a run not yet restored, a ready layout, a position inside the completed
            // floor's arena, and a stored return marker.
            if (_state is { membership: 5, sharedHub: false, phase: 3 } &&
                _state.world == ZNet.instance?.GetWorldUID() && _state.run != _bossRestoredRun &&
                !player.IsDead() && !RevivalPlayer.Holding && !player.IsTeleporting() &&
                _world.LayoutReady(_state.slot, _state.completedFloor) &&
                _world.IsArena(player.transform.position, _state.slot, _state.completedFloor) &&
                player.m_customData.TryGetValue(ReturnKey, out var markerText))
            {
                var returnMarker = JsonUtility.FromJson<ReturnMarker>(markerText);
                // The marker's run must match the current run, so a marker left from an older run
                // does nothing.
                if (returnMarker?.run == _state.run)
                {
                    // With authority, _bossRestoredRun is set before restoring, which limits the
                    // restoration to once per run. Without authority the work is handed to
                    // RestoreFloorBoss.
                    if (authoritative)
                    {
                        _bossRestoredRun = _state.run;
                        SurvivorRestoration.Apply(player);
                        BeyondEquipmentRepair.TryRepair(player, "floor boss trader portal opened", true);
                    }
                    else RestoreFloorBoss(player, _state);
                }
            }
            ReportNativeBossProgress(player);
            TickSharedHubClient();
            TickReadiness();
            TickEntryShrine(player);
            if (Time.unscaledTime >= _nextHello)
            {
                _nextHello = Time.unscaledTime + 3f;
                _network.Request(CharacterRequest.WithCharacter(new TrialRequest { kind = "hello" }));
                // Stone renewal rides on the 3-second hello and only runs while the stone is owned
                // and the floors window is open, a preparation exists, or a payment is pending.
                if (_state?.stoneOwned == true && (_window == "floors" || _state.preparation.Length > 0 || _state.paymentPending))
                    Request("renewstone");
            }
            // Dying with a menu open closes it.
            if (_window.Length > 0 && player.IsDead()) Close();
            var transfer = _transfer;
            // Without authority, an order that TransferCurrent no longer accepts is dropped before
            // it is used.
            if (!authoritative && transfer != null && !TransferCurrent(player, transfer))
            {
                _transfer = null;
                transfer = null;
            }
            // Return orders always proceed. Other kinds need the state's run and support token to
            // match the order, and the slot and floor layout to be ready.
            if (transfer != null && (transfer.kind == "return" ||
                (_state != null && transfer.run == _state.run && transfer.preparation == _state.supportToken && _world.LayoutReady(_state.slot, _state.completedFloor))))
            {
                if (!player.IsDead() && !player.IsTeleporting() && Time.unscaledTime >= _nextTransfer)
                {
                    // Throttles attempts: shop orders retry every 3 seconds, others every second.
                    // For example, a shop attempt at time 10 blocks the next one until 13.
                    _nextTransfer = Time.unscaledTime + (transfer.kind == "shop" ? 3f : 1f);
                    // Within 5 units of the target counts as arrived; farther away the branch
                    // below teleports instead.
                    if (Vector3.Distance(player.transform.position, transfer.position) < 5f)
                    {
                        // This branch leaves _transfer set, so while the order stays pending the
                        // "returned" report repeats at each 1-second interval.
                        if (transfer.kind == "return")
                            _network.Request(new TrialRequest { kind = "returned", run = transfer.run });
                        else if (transfer.kind == "arena")
                        {
                            // At membership 2 an arena order is dropped rather than reported.
                            if (_state?.membership == 2) _transfer = null;
                            else _network.Request(new TrialRequest
                            {
                                kind = "arrived", run = transfer.run, preparation = _state!.supportToken,
                                floor = _state.completedFloor, slot = _state.slot,
                            });
                        }
                        else if (authoritative)
                        {
                            // The authoritative shop arrival restores, repairs and saves once per
                            // run, then clears the order. Any kind other than return or arena is
                            // cleared here too.
                            if (transfer.kind == "shop" && _restoredRun != transfer.run)
                            {
                                SurvivorRestoration.Apply(player);
                                BeyondEquipmentRepair.TryRepair(player, "floor shop arrival", false);
                                Save();
                                _restoredRun = transfer.run;
                            }
                            _transfer = null;
                        }
                        else if (transfer.kind == "shop" && _restoredRun != transfer.run)
                        {
                            // Without authority, shop arrival goes through the deferred, durable
                            // path.
                            CompleteFloorShopArrival(player, transfer);
                        }
                        else { _transfer = null; }
                    }
                    else if (authoritative)
                    {
                        try
                        {
                            // AuthorizedTeleport is true only for the duration of TeleportTo, and
                            // the finally resets it even if the call throws. The travel screen
                            // starts only when TeleportTo reports success.
                            AuthorizedTeleport = true;
                            if (player.TeleportTo(transfer.position, Quaternion.identity, true))
                                BeyondTravelScreen.Begin(player, transfer.kind, _state?.completedFloor ?? 0);
                        }
                        finally { AuthorizedTeleport = false; }
                    }
                    else if (ServerCharacterOperations.Ready(player))
                    {
                        // Without authority, the teleport waits for Ready and then a durable save.
                        // The callback checks again that the order is still the same and current
                        // and that the player is alive and not teleporting.
                        ServerCharacterOperations.AfterDurable(() =>
                        {
                            if (!ReferenceEquals(_transfer, transfer) ||
                                !TransferCurrent(player, transfer) || player.IsDead() || player.IsTeleporting()) return;
                            try
                            {
                                AuthorizedTeleport = true;
                                if (player.TeleportTo(transfer.position, Quaternion.identity, true))
                                    BeyondTravelScreen.Begin(player, transfer.kind, _state?.completedFloor ?? 0);
                            }
                            finally { AuthorizedTeleport = false; }
                        });
                    }
                }
            }
            // With no order and no hub visit, a stored return marker is turned back into a return
            // order, but only when no realm or rift marker is present and TryReturnPoint yields a
            // point.
            if (_transfer == null && !HubVisit)
            {
                BeyondPlugin current = BeyondPlugin.Instance;
                if ((current?.Runtime?.Realm?.HasMarker != true) &&
                    !RiftVisitMarker.Has(player) && !player.IsDead() && !player.IsTeleporting() && player.m_customData.ContainsKey(ReturnKey) &&
                    TryReturnPoint(player, out Vector3 point))
                {
                    // Return orders are only created with no state or at membership 0 or 4.
                    if (_state == null || _state.membership == 0 || _state.membership == 4)
                    {
                        var marker = JsonUtility.FromJson<ReturnMarker>(player.m_customData[ReturnKey]);
                        _transfer = new TrialOrder { kind = "return", run = marker.run, position = point };
                    }
                }
            }
            // On floor zero at membership 2 or 5, the player is held inside the arena. A
            // horizontal distance over 49.5 from its centre is pulled back to 49, with height at
            // least 1. For an offset of (60, 0.2, 0), the player is moved to Arena + (49, 1, 0).
            if (_world.SelectedFloor == 0 && (_state?.membership == 2 || _state?.membership == 5) &&
                !player.IsTeleporting() && _world.IsArena(player.transform.position))
            {
                Vector3 offset = player.transform.position - _world.Arena;
                Vector2 horizontal = new Vector2(offset.x, offset.z);
                if (horizontal.magnitude > 49.5f)
                {
                    horizontal = horizontal.normalized * 49f;
                    Vector3 corrected = _world.Arena + new Vector3(horizontal.x, Math.Max(1f, offset.y), horizontal.y);
                    player.transform.position = corrected;
                    // Both the transform and the Rigidbody are moved so the physics body matches
                    // the corrected position.
                    player.GetComponent<Rigidbody>().position = corrected;
                }
            }
            _world.UpdateMapPin();
            Shop.Update(_state);
            // Sets three gates: the state's gateOpen flag, one open for membership 3 in phase 3
            // outside the shared hub, and one open for membership 5 in phase 3.
            if (_state != null) _world.SetGates(_state.gateOpen, !_state.sharedHub && _state.membership == 3 && _state.phase == 3, _state.membership == 5 && _state.phase == 3);
            // An info window outside a read-only visit closes without releasing the stone.
            if (_window == "info" && !ReadOnlyVisit) Close(false);
            // True only when the player stands on the floor recorded as completed, outside the
            // shared hub and outside the realm.
            bool onCompletedFloor = _world.TryFloorAt(player.transform.position, out int standingFloor) &&
                                    _state?.completedFloor == standingFloor && _state?.sharedHub != true &&
                                    BeyondPlugin.Instance?.Runtime?.Realm?.Inside != true;
            // While a preparation is pending, the layout phase follows the preparing slot and
            // floor; otherwise it follows the current slot and completed floor.
            _presentation.Update(_state, _received, _window.Length > 0, _message, LocalPreparing, onCompletedFloor,
                _window == "info" || ReadOnlyVisit,
                _state == null ? null : _world.LayoutPhase(_state.preparation.Length > 0 ? _state.preparingSlot : _state.slot, _state.preparation.Length > 0 ? _state.preparingFloor : _state.completedFloor));
        }
        /// <summary>
        /// Maps a world interaction to a view or a server request. Marketplace and quest preview
        /// are closed first, and a revival hold blocks everything.
        /// </summary>
        public void Interact(InteractionKind kind)
        {
            MarketplaceView.Close();
            QuestPreviewView.Close();
            if (Player.m_localPlayer != null && RevivalPlayer.BlocksActions(Player.m_localPlayer)) return;
            if (kind == InteractionKind.Prophecy) { Close(); ProphecyView.Open(); return; }
            if (ProphecyView.IsOpen) ProphecyView.Close();
            // Outside a hub launch, an active rift visit or a busy rift walk ignores the
            // interaction.
            if (!HubCanLaunch &&
                (RiftVisitMarker.Has(Player.m_localPlayer) || BeyondPlugin.Instance?.RiftWalk?.BusyLocal == true)) return;
            // With no state received yet, only the startup message is shown.
            if (_state == null)
            {
                _message = StartupMessage;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Resolve(_message));
                return;
            }
            // From a hub launch the stone opens the floors window directly. Otherwise the server
            // is asked for the stone, and _wantStoneMenu records that its menu is wanted.
            if (kind == InteractionKind.Stone && HubCanLaunch)
            {
                _message = "";
                Open("floors");
                return;
            }
            if (kind == InteractionKind.Stone) { _wantStoneMenu = true; Request("stone"); return; }
            if (kind == InteractionKind.Trader && _state.membership == 3) { Close(); Shop.Open(_state); return;
            }
            // Gate, shop portal and exit become requests only in the membership each allows; other
            // combinations do nothing.
            if (kind == InteractionKind.Gate && CanEnterPublishedGate())
                Request("enter");
            else if (kind == InteractionKind.ShopPortal && _state.membership == 5) Request("shop");
            else if (kind == InteractionKind.Exit && _state.membership == 3) Request("exit");
        }
        /// <summary>
        /// Open overlay views are checked in a fixed order, and the first one open takes the
        /// shortcut and ends the poll, so one key press closes one view. A missing player closes
        /// that view.
        /// </summary>
        public void PollMenuShortcut()
        {
            // Skips a frame in which the quest altar was just dismissed, so the same press does
            // not open the menu.
            if (QuestAltarView.DismissedThisFrame) return;
            var player = Player.m_localPlayer;
            if (MarketplaceView.IsOpen)
            {
                if (player == null || MenuInput.ShortcutDown(_menuShortcut.Value)) MarketplaceView.Close();
                return;
            }
            if (QuestAltarView.IsOpen)
            {
                if (player == null || MenuInput.ShortcutDown(_menuShortcut.Value)) QuestAltarView.Close();
                return;
            }
            if (QuestPreviewView.IsOpen)
            {
                if (player == null) QuestPreviewView.Close();
                else if (MenuInput.ShortcutDown(_menuShortcut.Value))
                    QuestPreviewView.CloseOrCancelConfirmation();
                return;
            }
            if (ProphecyView.IsOpen)
            {
                if (player == null || MenuInput.ShortcutDown(_menuShortcut.Value)) ProphecyView.Close();
                return;
            }
            // Without a player, menus close without releasing the stone.
            if (player == null) { Close(false); return; }
            if (_window.Length > 0)
            {
                bool escape = Input.GetKeyDown(KeyCode.Escape);
                if (MenuInput.ShortcutDown(_menuShortcut.Value) || escape || player.IsDead() ||
                    player.IsTeleporting())
                {
                    if (escape) MenuInput.ClosingWithEscape();
                    // The inventory is hidden in a finally, so an Escape close hides it even if
                    // Close throws.
                    try { Close(); }
                    finally { if (escape) InventoryGui.instance?.Hide(); }
                    return;
                }
                // While the menu is open, the inventory button toggles the inventory. The button
                // states are reset so the same press is not handled again.
                if (MenuInput.CanForward(MenuOwnsInput, player) && InventoryGui.instance != null &&
                    (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")))
                {
                    ZInput.ResetButtonStatus("Inventory");
                    ZInput.ResetButtonStatus("JoyButtonY");
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                    else InventoryGui.instance.Show(null);
                }
                return;
            }
            if (!MenuInput.ShortcutDown(_menuShortcut.Value)) return;
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || MenuInput.OtherUi ||
                TextInput.IsVisible()) return;
            if (_state == null) { player.Message(MessageHud.MessageType.Center, L.Resolve(StartupMessage)); return; }
            // A read-only visit opens the info window; otherwise the floors window opens.
            _message = ""; Open(ReadOnlyVisit ? "info" : "floors");
        }
        internal void OpenActiveProphecies()
        {
            if (!ProphecyStatusReady) return;
            Close();
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            ProphecyView.OpenStatus();
        }
        /// <summary>
        /// Asks the server to start a floor at the portal spot found next to the player. The cost
        /// is floor × entryRate, with 50 when there is no state, so floor 3 costs 150.
        /// </summary>
        private void StartFloor(int floor)
        {
            if (!CanStartVisit()) return;
            if (!PortalPlacement.Find(Player.m_localPlayer, out Vector3 placement, out float yaw))
            {
                _message = "Move to clear, dry outdoor ground with space for a portal beside you.";
                return;
            }
            _network.Request(CharacterRequest.WithCharacter(new TrialRequest
            {
                kind = "start", floor = floor, amount = floor * (_state?.entryRate ?? 50),
                gatePosition = placement, gateYaw = yaw, gateReady = true,
                transaction = Guid.NewGuid().ToString("N"),
            }));
        }
        private void CancelFloorPreparation()
        {
            // Cancelling only applies to a pending preparation, outside read-only visits and the
            // info window.
            if (ReadOnlyVisit || _window == "info" || _state is not { preparation.Length: > 0 }) return;
            _network.Request(CharacterRequest.WithCharacter(new TrialRequest
            {
                kind = "cancelprepare", preparation = _state.preparation,
                run = "", floor = _state.preparingFloor, slot = _state.preparingSlot,
                stoneToken = _state.stoneToken,
            }));
        }
        /// <summary>
        /// Requires a ready character, an unblocked bank and an idle realm. A hub launch skips the
        /// rift and visit-chain checks.
        /// </summary>
        private bool CanEnterPublishedGate()
        {
            return _state is { characterReady: true, bankBlocked: false } &&
                   BeyondPlugin.Instance?.Runtime?.Realm?.BusyLocal != true &&
                   (HubCanLaunch ||
                    (!RiftVisitMarker.Has(Player.m_localPlayer) &&
                     !VisitChainMarker.Has(Player.m_localPlayer) &&
                     BeyondPlugin.Instance?.RiftWalk?.BusyLocal != true));
        }
        private bool CanStartVisit() => !ReadOnlyVisit && _window != "info" && CanEnterPublishedGate();
        internal void StartRift(int rank)
        {
            if (!CanStartVisit() || BeyondPlugin.Instance?.RiftWalk is not { } walk) return;
            _message = walk.RequestOpen(rank);
            // The message returned by RequestOpen is kept for display, and the menu closes,
            // releasing the stone.
            Close(true);
        }
        internal void CancelRiftPreparation()
        {
            // Cancelling is only possible while the rift walk has no marker.
            if (BeyondPlugin.Instance?.RiftWalk is not { HasMarker: false } walk) return;
            _message = walk.Cancel();
        }

        internal bool BeginRealmTravel()
        {
            // Realm travel is allowed only at membership 0 when a visit could start. An owned
            // stone is released before travel begins.
            if (!CanStartVisit() || _state?.membership != 0) return false;
            _wantStoneMenu = false;
            if (_state.stoneOwned) Request("closestone");
            return true;
        }

        internal void CloseForRealm() => Close();

        /// <summary>
        /// The caller supplies the transaction id. The tab comes from the catalogue entry for this
        /// kind and falls back to the shop's selected tab.
        /// </summary>
        private void RequestPurchase(string kind, int sets, string id)
        {
            _network.Request(CharacterRequest.WithCharacter(new TrialRequest
            {
                kind = kind, amount = sets, transaction = id, run = _state?.run ?? "",
                tab = ShopCatalogue.ForRequest(kind)?.Tab ?? Shop.SelectedTab,
            }));
        }
        private void RequestBank(string kind, int amount)
        {
            // Bank moves are refused while a purchase is queued.
            if (Shop.PurchaseBusy)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    L.Text("Wait for the queued purchase before moving bank coins."));
                return;
            }
            _network.Request(CharacterRequest.WithCharacter(new TrialRequest
            {
                kind = kind, amount = amount, run = _state?.run ?? "",
                transaction = Guid.NewGuid().ToString("N"),
            }));
        }
        /// <summary>
        /// For "enter" the run is admissionRun; otherwise it is the current run. pressedAt
        /// estimates host time as hostTime plus the time since the state was received. For example,
        /// hostTime 1000 received at 40, pressed at 42.5, gives 1002.5.
        /// </summary>
        private void Request(string kind) => _network.Request(CharacterRequest.WithCharacter(new TrialRequest
        { kind = kind, run = kind == "enter" ? _state?.admissionRun ?? "" : _state?.run ?? "",
          pressedAt = (_state?.hostTime ?? 0) + Time.unscaledTime - _received,
          transaction = kind.StartsWith("buy", StringComparison.Ordinal) ? Guid.NewGuid().ToString("N") : "",
          stoneToken = _state?.stoneToken ?? "",
          tab = Shop.SelectedTab }));
        private void Open(string window)
        {
            _window = window;
            // If acquiring input fails, the window is closed without releasing the stone and the
            // error is rethrown.
            try { _menuInput.Acquire(); }
            catch { Close(false); throw; }
        }
        /// <summary>
        /// Nested finally blocks make sure the menu hides, input is released and the marketplace
        /// closes, each even if an earlier step throws.
        /// </summary>
        private void Close(bool releaseStone = true)
        {
            bool wasOpen = _window.Length > 0;
            _window = ""; _wantStoneMenu = false;
            try { _presentation.HideMenu(); }
            finally { try { _menuInput.Dispose(); } finally { MarketplaceView.Close(); } }
            Shop.Close();
            // The stone is released only when a window was actually open and the stone is owned.
            if (wasOpen && releaseStone && _state?.stoneOwned == true) Request("closestone");
        }
        public void Died()
        {
            // The return point is captured before Close, while the player is still dead and
            // confined. The death is then routed to the rift walk, the realm or the server.
            CaptureDeathReturn();
            Close();
            if (RiftVisitMarker.Has(Player.m_localPlayer))
            {
                BeyondPlugin.Instance?.RiftWalk?.Died();
            }
            else if (BeyondPlugin.Instance?.Runtime?.Realm?.HasMarker == true)
            {
                BeyondPlugin.Instance.Runtime.Realm.Died();
            }
            else { Request("died"); }
        }
        private static void Save() { if (Player.m_localPlayer != null) BankCharacterCheckpoint.Save(Player.m_localPlayer); }
        /// <summary>
        /// _disposed makes a second Dispose a no-op. The cleanup steps are handed to
        /// CleanupSequence in the listed order.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            BeyondEquipmentRepair.Clear();
            CleanupSequence.Run(DisposeMarketplace, MarketplaceView.Close, ProphecyView.Close,
                () => Close(false), () => Shop.Dispose(), () => _presentation.Dispose(),
                () => Atmosphere.Dispose(), ReleaseEntryShrine, BeyondMap.Restore);
        }

        private void CaptureDeathReturn()
        {
            var player = Player.m_localPlayer;
            // A return point is recorded only for a dead, confined player whose return point is a
            // valid entry origin.
            if (player == null || !player.IsDead() || !IsConfined(player) ||
                !TryReturnPoint(player, out Vector3 origin) || !ValidEntryOrigin(origin)) return;
            // The owner and world are stored so the point is only used again for the same
            // character in the same world.
            _deathReturn = (player.GetPlayerID(), ZNet.instance.GetWorldUID(), origin);
        }

        internal bool TryDeathReturn(out Vector3 origin)
        {
            origin = default;
            // Fails when no point is stored, when the world or player profile is missing or
            // different, when the owner is 0, or when the point is no longer a valid entry origin.
            if (!_deathReturn.HasValue || ZNet.instance == null || Game.instance == null ||
                _deathReturn.Value.World != ZNet.instance.GetWorldUID() ||
                _deathReturn.Value.Owner == 0 ||
                Game.instance.GetPlayerProfile()?.GetPlayerID() is not { } id ||
                _deathReturn.Value.Owner != id || !ValidEntryOrigin(_deathReturn.Value.Point))
                return false;
            origin = _deathReturn.Value.Point;
            return true;
        }

        internal void DeathSpawned(Player player)
        {
            // The stored point is cleared once the local player respawns within 10 units of it.
            if (player == Player.m_localPlayer && TryDeathReturn(out Vector3 origin) &&
                player.GetPlayerID() == _deathReturn.Value.Owner &&
                Vector3.Distance(player.transform.position, origin) < 10f) _deathReturn = null;
        }
        internal void LeaveEndlessRift()
        {
            var walk = BeyondPlugin.Instance?.RiftWalk;
            // Leaving only applies while the rift walk has a marker; its message is kept and the
            // menu closes.
            if (walk?.HasMarker != true) return;
            _message = walk.Exit();
            Close();
        }
        internal void StartEndlessRift()
        {
            if (!CanStartVisit() || BeyondPlugin.Instance?.RiftWalk is not { } walk) return;
            _message = walk.RequestEndlessOpen();
            Close();
        }
    }
}
