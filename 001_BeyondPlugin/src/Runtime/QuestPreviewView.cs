/*
 * Builds and drives a screen-space overlay journal for three numbered quests, plus up to two
 * retained-mine rows with Recover and Dismiss actions. Open records the local player and world
 * identity, builds a fresh canvas, takes the input lease, hides parts of the native inventory GUI
 * and paints. Tick closes the window when that identity or the game state changes, handles Escape,
 * B and the Inventory button, and otherwise repaints at most every quarter second. Paint turns
 * QuestPreviewService and RiftWalkService state into texts, visibility, interactability and a
 * layout height, which Fit turns into a canvas scale. All state is static, so only one journal
 * exists at a time.
 */
using System;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Beyond.Plugin.Runtime;

/// <summary>Native Norse journal window for the three manual preview quests and session-only retained-mine recovery.</summary>
internal static class QuestPreviewView
{
    /// <summary>
    /// Design size in canvas units. Height is the content height without a status line, LiveHeight
    /// the height with one, and RecoveryRowHeight the height of each retained-mine row; Fit scales
    /// these to the screen.
    /// </summary>
    const float Width = 900f, Height = 430f, LiveHeight = 500f, RecoveryRowHeight = 128f;
    static readonly Color Gold = new(.87f,.72f,.46f), Azure = new(.4f,.76f,.83f), Muted = new(.73f,.76f,.77f);
    /// <summary>
    /// Acquired in Open and released by Close and ViewportDestroyed; OwnsInput reports whether it
    /// is still held.
    /// </summary>
    static readonly Core.InputBlockLease InputLease = new(GUIManager.BlockInput);
    static Canvas _overlay;
    static GameObject _panel;
    static Text _heading, _brief, _status, _hint;
    static Button _open, _return;
    /// <summary>
    /// The two-element arrays below are parallel and indexed by recovery row, so Paint shows at
    /// most two retained mines.
    /// </summary>
    static readonly Button[] RecoveryButtons = new Button[2];
    static readonly Button[] DismissButtons = new Button[2];
    static readonly QuestRetainedClickCapture[] RecoveryCaptures = new QuestRetainedClickCapture[2];
    static readonly QuestRetainedClickCapture[] DismissCaptures = new QuestRetainedClickCapture[2];
    static readonly Text[] RecoveryTitles = new Text[2], RecoveryReasons = new Text[2];
    static readonly GameObject[] RecoveryRows = new GameObject[2];
    /// <summary>
    /// Copies of the state painted into each row; the click captures read these, and Close clears
    /// them so later reads yield null.
    /// </summary>
    static readonly QuestRetainedState?[] RecoveryTargets = new QuestRetainedState?[2];
    static GameObject _content;
    static GameObject _recovery;
    static GameObject _confirmation;
    static Text _confirmationTitle;
    static Text _confirmationBody;
    static Text _confirmationReason;
    static Button _confirmDismiss;
    /// <summary>
    /// A non-null value means the confirmation view replaces the journal content; cancel, confirm,
    /// Close and a stale check in Paint clear it.
    /// </summary>
    static QuestRetainedState? _dismissTarget;
    /// <summary>
    /// Frame in which a confirmation was cancelled, so a second close request in that same frame
    /// does not also close the window.
    /// </summary>
    static int _confirmationCancelledFrame = -1;
    /// <summary>
    /// Identity captured by Open; Tick closes the journal when the current player, player ID or
    /// world UID differs from it.
    /// </summary>
    static Player _player;
    /// <summary>
    /// The inventory instance whose panels are hidden, plus the visibility and CanvasGroup values
    /// saved before hiding, which RestoreNativePanels writes back.
    /// </summary>
    static InventoryGui _inventory;
    static GameObject _equipment;
    static CanvasGroup _equipmentGroup;
    /// <summary>
    /// _ownsEquipmentGroup is true when the CanvasGroup was added here, so restoring removes it
    /// again instead of leaving it behind.
    /// </summary>
    static bool _craftingVisible, _infoVisible, _infoPanelVisible, _ownsEquipmentGroup, _equipmentInteractable, _equipmentRaycasts;
    static float _equipmentAlpha;
    static long _character, _world;
    /// <summary>
    /// Unscaled time before which Tick skips repainting.
    /// </summary>
    static float _nextPaint;
    /// <summary>
    /// Pixel size last applied by Fit; zeroing both forces the next Fit to recompute the scale.
    /// </summary>
    static float _pixelWidth, _pixelHeight;
    static int _selected = 1;
    /// <summary>
    /// Revision recorded by the last Paint; a mismatch makes Tick repaint at once, and -1 ensures
    /// the first check differs.
    /// </summary>
    static int _language = -1;


    /// <summary>
    /// Close only deactivates the panel, so a built but closed journal reports false here.
    /// </summary>
    internal static bool IsOpen => _panel != null && _panel.activeSelf;
    internal static bool OwnsInput => IsOpen && InputLease.Held;

    internal static void Open()
    {
        // Opening twice is ignored rather than rebuilding a visible window.
        if (IsOpen) return;
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null) return;
        try
        {
            if (GUIManager.CustomGUIFront == null) throw new InvalidOperationException("The native UI is not ready.");
            // Any overlay left from an earlier session is destroyed, so Build always starts from
            // an empty tree.
            if (_overlay != null) Dispose();
            _player = player; _character = player.GetPlayerID(); _world = ZNet.instance.GetWorldUID();
            // Uses the live quest if there is one, otherwise Available capped at 3; for example,
            // Available 5 selects quest 3. Paint recomputes this value.
            _selected = QuestPreviewService.Current > 0 ? QuestPreviewService.Current : Math.Min(QuestPreviewService.Available, 3);
            // Build leaves the root and panel inactive, so both are switched on here before
            // sizing.
            Build(); _overlay.gameObject.SetActive(true); _panel.SetActive(true);
            InputLease.Acquire();
            // Panels are hidden before the first paint, and Fit runs before Paint so the scale is
            // set even when Paint keeps the same height.
            SyncNativePanels(); Fit(); Paint();
            // Initial focus goes to Return during a live quest, otherwise to Open; when Open is
            // hidden because a retained mine exists, the first Recover button takes focus instead.
            Button initial = QuestPreviewService.Current > 0 ? _return : _open;
            if (!initial.gameObject.activeSelf && RecoveryTargets[0] != null) initial = RecoveryButtons[0];
            EventSystem.current?.SetSelectedGameObject(initial.gameObject);
        }
        catch (Exception exception)
        {
            // Dispose both runs Close and destroys a partly built overlay.
            Dispose();
            BeyondPlugin.Instance?.WarnForWorld("Quest journal could not open: " + exception);
            player.Message(MessageHud.MessageType.TopLeft, L.Text("The quest journal is not ready. Close other windows and try again."));
        }
    }
    /// <summary>
    /// Hides the window without destroying it, then restores native panels and releases input.
    /// </summary>
    internal static void Close()
    {
        _dismissTarget = null;
        Array.Clear(RecoveryTargets, 0, RecoveryTargets.Length);
        // The nested finally blocks release the lease and clear the identity even if deactivation
        // or restoring throws.
        try { if (_panel != null) _panel.SetActive(false); if (_overlay != null) _overlay.gameObject.SetActive(false); }
        finally { try { RestoreNativePanels(); } finally { InputLease.Dispose(); _player = null; _character = _world = 0; } }
    }
    /// <summary>
    /// Shared by the Close button and Escape. It cancels an open confirmation first, and it does
    /// not close in the frame where a cancel just happened, so one press cannot do both.
    /// </summary>
    internal static void CloseOrCancelConfirmation()
    {
        if (_dismissTarget != null) CancelConfirmation();
        else if (_confirmationCancelledFrame != Time.frameCount) Close();
    }

    internal static void Tick()
    {
        if (!IsOpen) return;
        try
        {
            Player player = Player.m_localPlayer;
            // Any identity change, death, teleport, cutscene, passive tree window, other menu or
            // visible inventory ends the journal.
            if (player == null || player != _player || ZNet.instance == null || ZNetScene.instance == null ||
                player.GetPlayerID() != _character || ZNet.instance.GetWorldUID() != _world || player.IsDead() ||
                player.IsTeleporting() || player.InCutscene() || PassiveTree.UI.TreeWindow.IsOpen ||
                Beyond.Plugin.Integration.MenuInput.OtherUi || InventoryGui.IsVisible()) { Close(); return; }
            // Escape or gamepad B is reported to MenuInput before acting, then either cancels the
            // confirmation or closes.
            if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
            {
                Beyond.Plugin.Integration.MenuInput.ClosingWithEscape();
                CloseOrCancelConfirmation();
                return;
            }
            // Inventory or Y closes the journal and opens the inventory. The buttons are reset so
            // later readers in this frame do not see the same press again.
            if (Beyond.Plugin.Integration.MenuInput.CanForward(OwnsInput, player) && InventoryGui.instance != null &&
                (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")))
            {
                ZInput.ResetButtonStatus("Inventory");
                ZInput.ResetButtonStatus("JoyButtonY");
                // Closing first restores the hidden inventory panels before the inventory is
                // shown.
                Close();
                InventoryGui.instance.Show(null, 1);
                return;
            }
            // Runs every tick so a replaced inventory instance is hidden again and a resized
            // screen is refitted.
            SyncNativePanels(); Fit();
            // Throttle: after a paint at time 10.0, the next paint comes at 10.25 or later unless
            // the revision changed.
            if (Time.unscaledTime < _nextPaint && _language == L.Revision) return;
            _nextPaint = Time.unscaledTime + .25f;
            Paint();
        }
        catch (Exception exception) { Close(); BeyondPlugin.Instance?.WarnForWorld("Quest journal closed safely: " + exception); }
    }
    /// <summary>
    /// Writes back the saved visibility and CanvasGroup values, removes a group this code added,
    /// then forgets all references so the next sync captures fresh state.
    /// </summary>
    static void RestoreNativePanels()
    {
        if (_inventory != null)
        {
            if (_inventory.m_crafting != null) _inventory.m_crafting.gameObject.SetActive(_craftingVisible);
            if (_inventory.m_info != null) _inventory.m_info.gameObject.SetActive(_infoVisible);
            if (_inventory.m_infoPanel != null) _inventory.m_infoPanel.gameObject.SetActive(_infoPanelVisible);
        }
        if (_equipmentGroup != null) { _equipmentGroup.alpha = _equipmentAlpha; _equipmentGroup.interactable = _equipmentInteractable; _equipmentGroup.blocksRaycasts = _equipmentRaycasts; if (_ownsEquipmentGroup) UnityEngine.Object.Destroy(_equipmentGroup); }
        _inventory = null; _equipment = null; _equipmentGroup = null; _ownsEquipmentGroup = false;
    }
    static void SyncNativePanels()
    {
        InventoryGui inventory = InventoryGui.instance;
        // Saved visibility is captured only when the inventory instance changes; capturing on
        // every call would save the hidden state as the original.
        if (inventory != _inventory)
        {
            RestoreNativePanels(); _inventory = inventory;
            if (_inventory == null) return;
            _craftingVisible = _inventory.m_crafting != null && _inventory.m_crafting.gameObject.activeSelf;
            _infoVisible = _inventory.m_info != null && _inventory.m_info.gameObject.activeSelf;
            _infoPanelVisible = _inventory.m_infoPanel != null && _inventory.m_infoPanel.gameObject.activeSelf;
        }
        if (_inventory == null) return;
        // Hiding is repeated on every call so panels the game reactivates stay hidden.
        if (_inventory.m_crafting != null) _inventory.m_crafting.gameObject.SetActive(false);
        if (_inventory.m_info != null) _inventory.m_info.gameObject.SetActive(false);
        if (_inventory.m_infoPanel != null) _inventory.m_infoPanel.gameObject.SetActive(false);
        // The sibling named "Valheiman equipment" is looked up once. A CanvasGroup is added when
        // missing so the object can be faded and made click-through without touching its children.
        if (_equipment == null && _inventory.m_crafting != null && _inventory.m_crafting.parent != null)
        {
            Transform equipment = _inventory.m_crafting.parent.Find("Valheiman equipment");
            if (equipment != null)
            {
                _equipment = equipment.gameObject; _equipmentGroup = _equipment.GetComponent<CanvasGroup>(); _ownsEquipmentGroup = _equipmentGroup == null;
                if (_ownsEquipmentGroup) _equipmentGroup = _equipment.AddComponent<CanvasGroup>();
                _equipmentAlpha = _equipmentGroup.alpha; _equipmentInteractable = _equipmentGroup.interactable; _equipmentRaycasts = _equipmentGroup.blocksRaycasts;
            }
        }
        // Invisible and ignores clicks until RestoreNativePanels writes back the saved values.
        if (_equipmentGroup != null) { _equipmentGroup.alpha = 0f; _equipmentGroup.interactable = false; _equipmentGroup.blocksRaycasts = false; }
    }
    static void Build()
    {
        GameObject root = new("Beyond Last Ember journal viewport", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        // Layer 5 is Unity's UI layer. Sorting order 2001 draws above overlay canvases with a
        // lower order. The lifetime component lets ViewportDestroyed clean up if the root is
        // destroyed elsewhere.
        root.layer = 5; root.AddComponent<QuestPreviewViewportLifetime>(); _overlay = root.GetComponent<Canvas>(); _overlay.renderMode = RenderMode.ScreenSpaceOverlay; _overlay.sortingOrder = 2001;
        _panel = Box(root.transform, "The Last Ember journal", new Color(.03f,.038f,.047f,.985f));
        Outline frame = _panel.AddComponent<Outline>(); frame.effectColor = new Color(.51f,.43f,.3f,.9f); frame.effectDistance = new Vector2(2f,-2f);
        Label(_panel.transform, L.Text("THE LAST EMBER"), 28, Gold, 28, 22, 650, 40, true);
        Place(Button(_panel.transform, L.Text("Close"), CloseOrCancelConfirmation).transform as RectTransform, 744, 20, RecoveryRowHeight, 48);
        Rule(_panel.transform, "Header rule", 28, 82, 844, Gold);
        // Full-size container for the normal view; Paint toggles it against the confirmation box.
        _content = Box(_panel.transform, "Journal content", Color.clear);
        Place(_content.transform as RectTransform, 0, 0, Width, Height);
        _heading = Label(_content.transform, "", 38, Gold, 28, 102, 844, 55, true);
        _brief = Label(_content.transform, "", 26, new Color(.88f,.88f,.84f), 28, 174, 844, 120);
        _status = Label(_content.transform, "", 24, Azure, 28, 310, 844, 86);
        _hint = Label(_content.transform, L.Text("[Progress lasts only for this session.]"), 18, Muted, 28, 372, LiveHeight, 30);
        _hint.fontStyle = FontStyle.Italic; _hint.resizeTextMinSize = 16;
        // Return and Open share one position; Paint shows at most one of them.
        _return = Button(_content.transform, L.Text("Return safely"), QuestPreviewService.Return); Place(_return.transform as RectTransform, 574, 422, 298, 52);
        _open = Button(_content.transform, L.Text("Open quest portal"), OpenCurrent); Place(_open.transform as RectTransform, 574, 422, 298, 52);
        // Sits below the content; Paint moves and resizes it to the visible row count.
        _recovery = Box(_content.transform, "Retained belongings", new Color(.07f,.063f,.049f,1f)); Place(_recovery.transform as RectTransform, 28, 496, 844, 2 * RecoveryRowHeight);
        for (int index = 0; index < RecoveryButtons.Length; index++)
        {
            // The per-iteration copy gives each delegate its own row index; capturing the loop
            // variable would give every delegate the final value.
            int recoveryIndex = index; GameObject row = RecoveryRows[index] = Box(_recovery.transform, "Retained mine choice", Color.clear); Place(row.transform as RectTransform, 0, index * RecoveryRowHeight, 844, RecoveryRowHeight);
            RecoveryTitles[index] = Label(row.transform, "", 24, Gold, 12, 8, 360, 34);
            RecoveryReasons[index] = Label(row.transform, "", 22, Muted, 12, 64, 820, 58);
            RecoveryButtons[index] = Button(row.transform, L.Text("Recover"), delegate { Recover(recoveryIndex); });
            RecoveryCaptures[index] = RecoveryButtons[index].gameObject.AddComponent<QuestRetainedClickCapture>();
            // Read gives the click capture a copy of this row's current target, which Recover and
            // BeginDismissal later take.
            RecoveryCaptures[index].Read = delegate { return RecoveryTargets[recoveryIndex]?.Copy(); };
            Place(RecoveryButtons[index].transform as RectTransform, 388, 8, 210, 48);
            DismissButtons[index] = Button(row.transform, L.Text("Dismiss loose items"), delegate { BeginDismissal(recoveryIndex); });
            DismissCaptures[index] = DismissButtons[index].gameObject.AddComponent<QuestRetainedClickCapture>();
            DismissCaptures[index].Read = delegate { return RecoveryTargets[recoveryIndex]?.Copy(); };
            Place(DismissButtons[index].transform as RectTransform, 610, 8, 222, 48);
        }
        // Covers the content area while a dismissal awaits confirmation.
        _confirmation = Box(_panel.transform, "Dismissal confirmation", new Color(.07f,.063f,.049f,1f));
        Place(_confirmation.transform as RectTransform, 28, 102, 844, 420);
        _confirmationTitle = Label(_confirmation.transform, "", 30, Gold, 20, 16, 804, 50, true);
        _confirmationBody = Label(_confirmation.transform, "", 26, new Color(.94f,.88f,.8f), 20, 78, 804, 214);
        _confirmationReason = Label(_confirmation.transform, "", 22, Azure, 20, 300, 804, 46);
        Place(Button(_confirmation.transform, L.Text("Keep belongings"), CancelConfirmation).transform as RectTransform, 20, 356, 378, 52);
        _confirmDismiss = Button(_confirmation.transform, L.Text("Agree to dismiss loose items"), ConfirmDismissal); Place(_confirmDismiss.transform as RectTransform, 414, 356, 410, 52);
        // Everything starts hidden. The pixel size is zeroed so the first Fit always computes a
        // scale.
        _confirmation.SetActive(false); _dismissTarget = null; _recovery.SetActive(false); _layoutHeight = Height; _panel.SetActive(false); root.SetActive(false); _pixelWidth = _pixelHeight = 0;
    }
    static void OpenCurrent()
    {
        // A live objective must not be replaced by opening another location.
        if (QuestPreviewService.Current > 0) return;  // Never switch away from a live objective.
        // Painting first refreshes interactable from current service state, so a stale enabled
        // button cannot open a blocked location.
        Paint(); if (_open.interactable) QuestPreviewService.OpenLocation(_selected);
    }
    static void Recover(int index)
    {
        // Acts on the state captured at click time, not on whatever the row shows after a repaint.
        QuestRetainedState? expected = RecoveryCaptures[index].Take();
        // Ignored while confirming, when nothing was captured, or when the button is disabled.
        if (_dismissTarget != null || expected == null || !RecoveryButtons[index].interactable) return;
        QuestPreviewService.Recover(expected); Paint();
    }
    static void BeginDismissal(int index)
    {
        QuestRetainedState? target = DismissCaptures[index].Take();
        if (_dismissTarget != null || target == null || !DismissButtons[index].interactable) return;
        // A target that is no longer current resets the service selection and repaints instead of
        // asking for confirmation.
        if (!QuestPreviewService.RecoveryCurrent(target)) { QuestPreviewService.RetainedSelectionChanged(); Paint(); return; }
        // Setting the target makes Paint show the confirmation. Clearing focus keeps the now
        // hidden button from staying selected.
        _dismissTarget = target; Paint(); EventSystem.current?.SetSelectedGameObject(null);
    }
    static void CancelConfirmation()
    {
        _dismissTarget = null; _confirmationCancelledFrame = Time.frameCount; Paint(); EventSystem.current?.SetSelectedGameObject(null);
    }
    static void ConfirmDismissal()
    {
        // The target is copied and cleared before the service call, so the Paint that follows
        // shows the normal view.
        QuestRetainedState? target = _dismissTarget?.Copy();
        if (target == null || !_confirmDismiss.interactable) return;
        _dismissTarget = null; QuestPreviewService.Dismiss(target); Paint();
    }
    static void Paint()
    {
        if (_panel == null) return; _language = L.Revision;
        // During a live quest that quest is shown; otherwise Available is clamped to 1..3, so 0
        // selects quest 1 and 5 selects quest 3.
        int active = QuestPreviewService.Current; _selected = active > 0 ? active : Math.Clamp(QuestPreviewService.Available, 1, 3);
        RiftWalkService riftWalk = BeyondPlugin.Instance?.RiftWalk;
        bool hasRetained = QuestPreviewService.Recovery(_selected) != null, recoveryChecking = QuestPreviewService.RecoveryPending(_selected);
        // normal means no quest is live; blocked holds the reason text used whenever opening is
        // unavailable.
        bool available = QuestPreviewService.CanOpen(out string blocked), normal = active == 0, busy = riftWalk?.BusyLocal == true;
        // A pending dismissal is dropped when a quest goes live or its target is no longer
        // current.
        if (_dismissTarget is { } invalidated && (!normal || !QuestPreviewService.RecoveryCurrent(invalidated))) { _dismissTarget = null; QuestPreviewService.RetainedSelectionChanged(); }
        bool confirming = _dismissTarget != null;
        _content.SetActive(!confirming); _confirmation.SetActive(confirming);
        if (confirming)
        {
            QuestRetainedState confirmed = _dismissTarget!; QuestRetainedState? current = QuestPreviewService.Recovery(confirmed);
            _confirmationTitle.text = L.Format("Dismiss belongings: {0}", RetainedTitle(confirmed));
            _confirmationBody.text = confirmed.legacy ? L.Text("This older mine has no saved participant list. As host, confirm that everyone who used it agrees to discard all loose drops, including equipment. Graves and containers remain protected. Items in player inventories and elsewhere are unaffected.") : L.Text("All loose drops in this mine, including equipment, will be permanently lost. Graves and containers remain protected. Items in player inventories and elsewhere are unaffected.\n\nEvery player who joined this mine must agree. Choosing Recover cancels all pending dismissal votes.");
            _confirmDismiss.GetComponentInChildren<Text>().text = confirmed.legacy ? L.Text("Confirm everyone's consent") : L.Text("Agree to dismiss loose items");
            _confirmationReason.text = !available ? blocked : busy ? L.Text("Finish the current visit, recovery or preparation first.") : current == null ? L.Text("This retained visit is no longer available.") : L.Resolve(current.reason);
            // Confirming requires the service's current state to have the same identity as the
            // target, allow dismissal, not be checking and not be already dismissed.
            _confirmDismiss.interactable = available && !busy && current != null && !current.checking && current.canDismiss && !current.dismissed && confirmed.SameIdentity(current);
            // The confirmation uses a fixed layout height and skips the rest of the layout.
            SetHeight(546); return;
        }
        _heading.text = Title(_selected); _brief.text = hasRetained || riftWalk?.QuestRecoveryVisit == true ? L.Text("Retrieve your belongings from this retained mine, then return through the entrance portal. This recovery visit cannot advance the questline.") : Brief(_selected);
        // Status precedence in the normal view: notice, blocked reason, missing service, busy,
        // then recovery check. During a live quest the rift walk journal status is shown.
        _status.text = normal ? QuestPreviewService.Notice.Length > 0 ? QuestPreviewService.Notice : !available ? blocked : riftWalk == null ? L.Text("The quest scenery service is not ready.") : busy ? L.Text("Finish the current visit, recovery or preparation first.") : recoveryChecking ? L.Text("Checking the previous visit before reopening this mine.") : "" : riftWalk?.QuestJournalStatus ?? "";
        // While a retained mine exists, its recovery rows replace the Open button.
        _open.gameObject.SetActive(normal && !hasRetained); _return.gameObject.SetActive(!normal);
        _open.interactable = normal && !hasRetained && !recoveryChecking && riftWalk != null && !busy && available;
        // Without a marker the Return button cancels preparation rather than returning.
        _return.GetComponentInChildren<Text>().text = riftWalk?.HasMarker != true ? L.Text("Cancel preparation") : L.Text("Return safely"); _return.interactable = !normal;
        // Rows are listed only in the normal view and are capped at two.
        QuestRetainedState[] targets = normal ? QuestPreviewService.RecoveryTargets : Array.Empty<QuestRetainedState>(); int count = Math.Min(RecoveryButtons.Length, targets.Length);
        for (int index = 0; index < RecoveryButtons.Length; index++)
        {
            // Each row keeps a copy, so a later click acts on the state that was painted.
            QuestRetainedState? target = RecoveryTargets[index] = index < count ? targets[index].Copy() : null; RecoveryRows[index].SetActive(target != null);
            if (target == null) continue; RecoveryTitles[index].text = RetainedTitle(target); RecoveryReasons[index].text = target.legacy ? L.Text("Recovery for this older mine is unavailable after restart.") + (target.reason.Length > 0 ? " " + L.Resolve(target.reason) : "") : L.Resolve(target.reason);
            RecoveryButtons[index].interactable = target.canRecover && !target.checking && riftWalk != null && !busy && available;
            DismissButtons[index].interactable = !target.checking && !target.dismissed && target.canDismiss && riftWalk != null && !busy && available;
        }
        _recovery.SetActive(count > 0);
        // Without a status line the content is 430 units tall and the buttons sit at 430 - 78 =
        // 352; with one it is 500 tall and they sit at 422.
        bool warning = _status.text.Length > 0; _status.gameObject.SetActive(warning); float contentHeight = warning ? LiveHeight : Height, buttonY = contentHeight - 78;
        // Total height adds each row plus an 18-unit margin: a status line and two rows give 500 +
        // 256 + 18 = 774.
        Place(_open.transform as RectTransform, 574, buttonY, 298, 52); Place(_return.transform as RectTransform, 574, buttonY, 298, 52); Place(_hint.rectTransform, 28, buttonY + 20, LiveHeight, 30); Place(_recovery.transform as RectTransform, 28, contentHeight - 4, 844, count * RecoveryRowHeight); SetHeight(contentHeight + (count > 0 ? count * RecoveryRowHeight + 18 : 0));
    }
    /// <summary>
    /// Zeroing the pixel cache makes Fit rescale for the new height even when the screen size has
    /// not changed.
    /// </summary>
    static void SetHeight(float height) { if (height != _layoutHeight) { _layoutHeight = height; _pixelWidth = _pixelHeight = 0; } Fit(); }
    /// <summary>
    /// Any value other than 1 or 2 maps to the third title.
    /// </summary>
    static string Title(int quest) => quest switch { 1 => L.Text("The Last Shift"), 2 => L.Text("The Lost Miner"), _ => L.Text("The Heart Below") };
    /// <summary>
    /// Slots are zero-based, so slot 0 is displayed as 1.
    /// </summary>
    static string RetainedTitle(QuestRetainedState target) => target.legacy ? L.Format("Earlier retained mine {0}", target.slot + 1) : Title(target.quest);
    static string Brief(int quest) => quest switch { 1 => L.Text("Read the book by the foreman's remains. Survive the ambush and return through the entrance portal."), 2 => L.Text("Clear the goblins, free the miner and escort him alive to the entrance portal."), _ => L.Text("Defeat the Balrog; destroy every player mirror to break its shield. Restore one item's forging potential at the altar.") };
    static float _layoutHeight = Height;
    static void Fit()
    {
        if (_overlay == null || _panel == null) return;
        // Falls back to the screen size when the canvas reports no pixel size yet.
        Rect pixel = _overlay.pixelRect; float width = pixel.width > 0 ? pixel.width : Screen.width, height = pixel.height > 0 ? pixel.height : Screen.height;
        // Skips invalid sizes and returns early when nothing changed since the last fit.
        if (width <= 0 || height <= 0 || !float.IsFinite(width) || !float.IsFinite(height) || (width == _pixelWidth && height == _pixelHeight)) return;
        // The scale keeps a 32-pixel margin and is capped at 1.05. At 1920x1080 with height 430
        // the cap applies; at 1280x720 with height 774 it is min(1248/900, 688/774), about 0.889.
        _pixelWidth = width; _pixelHeight = height; _overlay.scaleFactor = Math.Min(1.05f, Math.Min((width - 32) / Width, (height - 32) / _layoutHeight));
        RectTransform rect = (RectTransform)_panel.transform; rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f,.5f); rect.anchoredPosition = Vector2.zero; rect.sizeDelta = new Vector2(Width, _layoutHeight); rect.localScale = Vector3.one;
    }
    /// <summary>
    /// Backgrounds are not raycast targets, so they never take clicks meant for buttons.
    /// </summary>
    static GameObject Box(Transform parent, string name, Color color) { GameObject item = new(name, typeof(RectTransform), typeof(Image)) { layer = 5 }; item.transform.SetParent(parent, false); Graphic image = item.GetComponent<Image>(); image.color = color; image.raycastTarget = false; return item; }
    /// <summary>
    /// A one-unit line at 35 percent alpha.
    /// </summary>
    static void Rule(Transform parent, string name, float x, float y, float width, Color color) { Place(Box(parent, name, new Color(color.r, color.g, color.b, .35f)).transform as RectTransform, x, y, width, 1); }
    static Text Label(Transform parent, string value, int size, Color color, float x, float y, float width, float height, bool title = false)
    {
        GUIManager api = GUIManager.Instance; Text label = api.CreateText(value, parent, new Vector2(0,1), new Vector2(0,1), Vector2.zero, title ? api.NorseBold : api.AveriaSerifBold, size, color, false, Color.black, width, height, false).GetComponent<Text>();
        label.alignment = TextAnchor.UpperLeft; label.raycastTarget = false; label.supportRichText = false; label.horizontalOverflow = HorizontalWrapMode.Wrap; label.verticalOverflow = VerticalWrapMode.Truncate;
        // Best fit shrinks text down to 22, except the hint, which Build lowers to 16.
        label.resizeTextForBestFit = true; label.resizeTextMaxSize = size; label.resizeTextMinSize = 22; Place(label.rectTransform, x,y,width,height); L.Bind(label, value); return label;
    }
    /// <summary>
    /// Buttons are created at 220 by 52, then sized by Place; text shrinks between 24 and 22 to
    /// fit.
    /// </summary>
    static Button Button(Transform parent, string value, Action action) { GUIManager api = GUIManager.Instance; Button button = api.CreateButton(value, parent, new Vector2(0,1), new Vector2(0,1), Vector2.zero, 220,52).GetComponent<Button>(); api.ApplyButtonStyle(button, 24); Integration.MenuPressSound.Install(button); button.onClick.AddListener(delegate { action(); }); Text text = button.GetComponentInChildren<Text>(); text.resizeTextForBestFit = true; text.resizeTextMinSize = 22; text.resizeTextMaxSize = 24; L.Bind(text, value); return button; }
    /// <summary>
    /// Top-left anchoring with y measured downward, so y 82 places the top edge 82 units below the
    /// parent's top.
    /// </summary>
    static void Place(RectTransform rect, float x, float y, float width, float height) { rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0,1); rect.anchoredPosition = new Vector2(x,-y); rect.sizeDelta = new Vector2(width,height); }
    internal static void ViewportDestroyed(QuestPreviewViewportLifetime lifetime)
    {
        // Ignores lifetimes belonging to any other overlay.
        if (_overlay == null || _overlay.gameObject != lifetime.gameObject) return;
        // The root is already being destroyed, so references are cleared without another Destroy
        // call.
        try { RestoreNativePanels(); } finally { InputLease.Dispose(); _dismissTarget = null; Array.Clear(RecoveryTargets, 0, RecoveryTargets.Length); _overlay = null; _panel = null; _player = null; _character = _world = 0; }
    }
    /// <summary>
    /// Fields are nulled before Destroy, so a later ViewportDestroyed call for this root finds no
    /// matching overlay and returns early.
    /// </summary>
    internal static void Dispose() { Close(); Canvas overlay = _overlay; _overlay = null; _panel = null; if (overlay != null) UnityEngine.Object.Destroy(overlay.gameObject); }
}
