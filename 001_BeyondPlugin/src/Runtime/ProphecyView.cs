/*
 * Builds and drives a Unity overlay panel for viewing and editing prophecy slots. OpenCore checks
 * the player and game state, takes a snapshot of the character id, world id and saved progress,
 * and builds the widget tree once with Build. Fit then lays the tree out for the current viewport,
 * and Paint pushes the saved state into every widget. Tick runs while the panel is open: it closes
 * the panel when the snapshot no longer matches the game, handles Escape and the inventory keys,
 * re-fits and animates the rail, and re-reads progress every 0.2 seconds. Edits stay in draft
 * fields (_slot, _reward, _lens, _group) and reach ProphecyService only through Act; a read-only
 * status mode builds a smaller tree. Close, DestroyView and ViewportDestroyed release the input
 * lease and clear the static session and view state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Beyond.Core;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// All state is static, so at most one prophecy panel exists at a time. Per-open data is reset by
/// ClearSession, and widget references are reset by ClearView.
/// </summary>
internal static class ProphecyView
{
    /// <summary>
    /// Appended after every base-charge label: in reward tooltips, in the editor help text and in
    /// the tooltip of an equipped slot card.
    /// </summary>
    private const string ChargeCostHelp = "Charging-speed bonuses apply; Favor is not spent.";
    /// <summary>
    /// One lease wraps GUIManager.BlockInput. OpenCore acquires it after the panel is shown, Close
    /// and ViewportDestroyed dispose it, and OwnsInput reports whether it is currently held.
    /// </summary>
    private static readonly InputBlockLease InputLease = new(GUIManager.BlockInput);
    private static readonly ProphecyIcons Icons = ProphecyIcons.Shared;
    private static readonly Color Gold = new(.91f, .77f, .48f), Muted = new(.76f, .76f, .82f),
        Cyan = new(.55f, .86f, .9f), LifetimePurple = new(.23f, .105f, .36f);
    /// <summary>
    /// Index order matches Tabs: Fit places the tabs left to right by index, and Paint tints the
    /// tab whose entry equals _group. Group() also forces three specific ids into "Crafting".
    /// </summary>
    private static readonly string[] Groups = ["Weapons", "Armour", "Accessories", "Crafting"];
    /// <summary>
    /// Four SlotCards, one per slot index 0–3, created by Build in both modes and painted from
    /// state.Slots[Slot].
    /// </summary>
    private static readonly List<SlotCard> Cards = [];
    /// <summary>
    /// One LensNode per ProphecyCatalogue.Lenses entry, keeping catalogue order as Index. Only the
    /// edit-mode tree fills this list.
    /// </summary>
    private static readonly List<LensNode> Lenses = [];
    private static readonly Button[] Tabs = new Button[4];
    /// <summary>
    /// Keyed by reward id, with one icon button for each selectable definition across all groups.
    /// The buttons are built once, and LayoutRewards switches on only those in the current group.
    /// </summary>
    private static readonly Dictionary<string, Button> Rewards = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a reward id to the message returned by RewardUnavailable; an empty string means the
    /// target can be chosen. RefreshAvailability clears it when forced, when 1.5 s have passed, or
    /// when the highest floor or highest rift tier changes.
    /// </summary>
    private static readonly Dictionary<string, string> AvailabilityCache = new(StringComparer.Ordinal);
    private static Canvas _overlay;
    /// <summary>
    /// Component on the overlay root. ViewportDestroyed compares against it, so the destruction of
    /// an older root cannot wipe the state of a newer view.
    /// </summary>
    private static ProphecyViewportLifetime _lifetime;
    private static GameObject _panel;
    private static GameObject _savedPopup;
    private static GameObject _cardDetails;
    private static Text _cardDetailsText;
    private static RectTransform _statusHelp;
    private static RectTransform _middleBox, _railBox, _rewardViewport, _rewardContent;
    private static ScrollRect _rewardScroll;
    private static Scrollbar _rewardScrollbar;
    private static Image _favorIcon, _railGlow, _railFill;
    private static RectTransform _railShimmer;
    private static Text _title, _intro, _favor, _status, _editorTitle, _help, _railTitle, _railValue;
    private static Button _close, _apply, _savedChoices;
    private static Player _player;
    private static ProphecyProgress _saved;
    /// <summary>
    /// The draft being edited. An empty _reward means no target is chosen. "clear" is the default
    /// lens, and Paint and LensNode.Paint exempt it from the rule that a lens may sit in only one
    /// slot.
    /// </summary>
    private static string _reward = "", _lens = "clear", _group = "Weapons";
    /// <summary>
    /// While non-empty, _notice replaces the service Status in the status label. _baseHelp is the
    /// help text shown when nothing is hovered, or when a slot card is hovered in edit mode.
    /// </summary>
    private static string _notice = "", _baseHelp = "";
    /// <summary>
    /// Set and cleared by HoverChoice. While it is active, PaintHelp shows its heading and
    /// description instead of _baseHelp.
    /// </summary>
    private static ProphecyChoiceHover _hovered;
    /// <summary>
    /// Each layout stores the pixel size it was built for, so Fit and FitStatus can skip work when
    /// the viewport is unchanged. Resetting it to default forces the next fit to recompute.
    /// </summary>
    private static ProphecyPanelLayout _layout;
    private static ProphecyStatusLayout _statusLayout;
    /// <summary>
    /// Fixed for the whole time the panel is open. The two modes build different widget trees, so
    /// OpenCore rebuilds when the requested mode differs from the built one.
    /// </summary>
    private static bool _readOnly;
    /// <summary>
    /// Identity snapshot taken at open. Tick closes the panel as soon as the local player's id or
    /// the world UID differs from it.
    /// </summary>
    private static long _character, _world;
    /// <summary>
    /// The -1 values hold no real floor or tier, so the first comparison in RefreshAvailability
    /// cannot match them. _slot is the index (0–3) of the slot being edited.
    /// </summary>
    private static int _availabilityFloor = -1, _availabilityRift = -1, _slot;
    /// <summary>
    /// _poll is the next time Tick reloads progress, _availabilityAt is when the availability cache
    /// expires, and _railAnimationAt holds the shimmer to at most 30 updates per second. All three
    /// use unscaled time.
    /// </summary>
    private static float _poll, _availabilityAt, _railAnimationAt;

    /// <summary>
    /// Unity's bool conversion treats a destroyed GameObject as false, so a panel destroyed
    /// elsewhere reads as closed.
    /// </summary>
    internal static bool IsOpen => _panel && _panel.activeSelf;
    internal static void Open() => OpenCore(false);
    internal static void OpenStatus() => OpenCore(true);
    /// <summary>
    /// True only while the panel is visible and the lease is held. Tick passes it to
    /// MenuInput.CanForward before it forwards the inventory key.
    /// </summary>
    internal static bool OwnsInput => IsOpen && InputLease.Held;

    private static void OpenCore(bool readOnly)
    {
        // Closes the quest preview first, even when this panel is already open and the call
        // returns on the next check.
        QuestPreviewView.Close();
        // A repeated open request while the panel is visible does nothing, so the mode cannot
        // switch while it is open.
        if (IsOpen)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }

        // Status mode only needs StatusReady. Edit mode asks ProphecyService.CanOpen, which
        // supplies its own message key to show the player.
        if (readOnly)
        {
            if (!StatusReady(player))
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    L.Text("Wait until loading or travel finishes to view prophecies."));
                return;
            }
        }
        else if (!Integration.ProphecyService.CanOpen(out string unavailable))
        {
            player.Message(MessageHud.MessageType.TopLeft, L.Resolve(unavailable));
            return;
        }

        // Refuses to open over the skill tree, the inventory, or any other menu that MenuInput
        // reports as open.
        if (PassiveTree.UI.TreeWindow.IsOpen || InventoryGui.IsVisible()
            || global::Beyond.Plugin.Integration.MenuInput.OtherUi)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                L.Text("Close your inventory or skill tree first."));
            return;
        }

        try
        {
            // Throwing here sends the missing-GUI case through the same catch block, which tears
            // down any partial view and reports the error.
            if (!GUIManager.CustomGUIFront)
            {
                throw new InvalidOperationException("The game UI is not ready.");
            }

            // A tree built for one mode lacks widgets the other mode uses (_middleBox or
            // _statusHelp, for example), so a panel built for the other mode is destroyed and
            // rebuilt.
            if (_panel && _readOnly != readOnly)
            {
                DestroyView();
            }

            // Must be assigned before Build runs, because Build branches on _readOnly to choose
            // which widgets to create.
            _readOnly = readOnly;
            _player = player;
            _character = player.GetPlayerID();
            _world = ZNet.instance.GetWorldUID();
            _saved = Integration.ProphecyService.Get(player);
            // Always reopen on Slot 1.
            _slot = 0;
            _notice = "";
            // Delays Tick's first reload by 0.2 s, since Paint below already uses the snapshot
            // just read.
            _poll = Time.unscaledTime + .2f;
            if (!readOnly)
            {
                // Forget the old page's acknowledgement and persist that clear.
                Integration.ProphecyService.ClearNotice();
                Integration.ProphecyService.Flush();
            }
            // The widget tree is built once and reused on later opens in the same mode. Only
            // DestroyView or ViewportDestroyed force a rebuild.
            if (!_panel)
            {
                Build();
            }
            // Copies slot 0's saved reward and lens into the draft. Status mode has no draft to
            // load.
            if (!readOnly)
            {
                LoadDraft();
            }

            // Order matters: the root is shown, then the panel, then input is blocked, then a
            // forced Fit sizes everything to the current viewport, and only then does Paint fill
            // it in.
            _overlay.gameObject.SetActive(true);
            _panel.SetActive(true);
            InputLease.Acquire();
            Fit(true);
            Paint();
            // Gives controller and keyboard navigation a starting point on the Close button.
            EventSystem.current?.SetSelectedGameObject(_close.gameObject);
        }
        catch (Exception error)
        {
            Close();
            DestroyView();
            player.Message(MessageHud.MessageType.TopLeft,
                L.Resolve(Integration.ProphecyFeedback.Report(error,
                    "Prophecies couldn't open. Your saved progress is safe.")));
        }
    }

    /// <summary>
    /// Hides the panel but keeps the widgets for reuse. The nested finally blocks make sure the
    /// lease is disposed even if hiding throws, and ClearSession runs even if disposing throws.
    /// </summary>
    internal static void Close()
    {
        try
        {
            CloseSaved();
            if (_panel)
            {
                _panel.SetActive(false);
            }
            if (_overlay)
            {
                _overlay.gameObject.SetActive(false);
            }
        }
        finally
        {
            try { InputLease.Dispose(); }
            finally { ClearSession(); }
        }
    }

    internal static void Tick()
    {
        // Does nothing while hidden, so the checks below run only for an open panel.
        if (!IsOpen)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        try
        {
            // Closes as soon as any session rule breaks: a different local player or character id,
            // the world unloaded or switched, death, teleport, cutscene, another menu opened, or
            // the mode's open condition (StatusReady or CanOpen) no longer holding.
            if (!player || player != _player || player.GetPlayerID() != _character
                || !ZNet.instance || !ZNetScene.instance || ZNet.instance.GetWorldUID() != _world
                || player.IsDead() || player.IsTeleporting() || player.InCutscene()
                || PassiveTree.UI.TreeWindow.IsOpen || global::Beyond.Plugin.Integration.MenuInput.OtherUi
                || InventoryGui.IsVisible()
                || (_readOnly
                    ? !StatusReady(player)
                    : !Integration.ProphecyService.CanOpen(out _)))
            {
                Close();
                return;
            }
            // Escape or controller B closes only the previous-targets popup when one exists, and
            // otherwise the whole panel. MenuInput.ClosingWithEscape is told before either
            // happens.
            if (UnityInput.Current.GetKeyDown(KeyCode.Escape)
                || ZInput.GetButtonDown("JoyButtonB"))
            {
                global::Beyond.Plugin.Integration.MenuInput.ClosingWithEscape();
                if (_savedPopup) { CloseSaved(); } else { Close(); }
                return;
            }
            // Hands control to the inventory. Both button states are reset first, so the same
            // press is not read again after the inventory opens.
            if (global::Beyond.Plugin.Integration.MenuInput.CanForward(OwnsInput, player)
                && InventoryGui.instance && (ZInput.GetButtonDown("Inventory")
                || ZInput.GetButtonDown("JoyButtonY")))
            {
                ZInput.ResetButtonStatus("Inventory");
                ZInput.ResetButtonStatus("JoyButtonY");
                Close();
                InventoryGui.instance.Show(null, 1);
                return;
            }
            // Fit(false) returns early while the viewport size is unchanged, so calling it on
            // every tick only costs work after a resolution change.
            Fit(false);
            AnimateRail();
            // Reloading and repainting are throttled. For example, with _poll at 10.2 a tick at
            // 10.05 returns here; a tick at 10.21 reloads progress, repaints and moves _poll to
            // 10.41.
            if (Time.unscaledTime < _poll)
            {
                return;
            }
            _poll = Time.unscaledTime + .2f;
            _saved = Integration.ProphecyService.Get(player);
            Paint();
        }
        catch (Exception error)
        {
            Close();
            if (player)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    L.Resolve(Integration.ProphecyFeedback.Report(error,
                        "Prophecies need attention. Your saved progress is safe.")));
            }
        }
    }

    /// <summary>
    /// Requires the player to still be the local player, to have a non-zero id, and to be alive,
    /// not teleporting and not in a cutscene. The world must be loaded with a non-zero UID, and the
    /// client must report ProphecyStatusReady; a missing plugin, runtime or client counts as not
    /// ready.
    /// </summary>
    private static bool StatusReady(Player player) =>
        player == Player.m_localPlayer && player.GetPlayerID() != 0 && !player.IsDead()
        && !player.IsTeleporting() && !player.InCutscene() && ZNet.instance
        && ZNet.instance.GetWorldUID() != 0 && ZNetScene.instance
        && (BeyondPlugin.Instance?.Runtime?.Client?.ProphecyStatusReady ?? false);

    /// <summary>
    /// Creates a separate screen-space overlay canvas with sorting order 2001 and builds the panel
    /// under it. Everything is left inactive for OpenCore to show. Status mode stops after the
    /// header, the cards and the help box.
    /// </summary>
    private static void Build()
    {
        // Empties the registries so a rebuild after DestroyView holds no references to destroyed
        // widgets. Resetting _layout forces the next Fit to recompute.
        Cards.Clear(); Lenses.Clear(); Rewards.Clear(); AvailabilityCache.Clear();
        _layout = default;
        // Layer 5 is Unity's built-in UI layer.
        GameObject root = new("Beyond prophecy viewport",
            typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster))
        {
            layer = 5
        };
        _lifetime = root.AddComponent<ProphecyViewportLifetime>();
        _overlay = root.GetComponent<Canvas>();
        _overlay.renderMode = RenderMode.ScreenSpaceOverlay;
        _overlay.sortingOrder = 2001;
        _overlay.referencePixelsPerUnit = 50;
        _overlay.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 |
            AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;

        // Created at 1700 by 1000; Fit and FitStatus overwrite its size and anchoring afterwards.
        _panel = GUIManager.Instance.CreateWoodpanel(root.transform, new Vector2(.5f, .5f),
            new Vector2(.5f, .5f), Vector2.zero, 1700, 1000, false);
        _panel.name = "Beyond Prophecies";
        _title = Label(_panel.transform, _readOnly
            ? L.Text("ACTIVE PROPHECIES") : L.Text("P R O P H E C I E S"),
            _readOnly ? 38 : 44, Gold, true);
        _favorIcon = Icon(_panel.transform, "favor");
        _favor = Label(_panel.transform, "", 30, Gold);
        _close = Button(_panel.transform, L.Text("Close"), Close);
        _intro = Label(_panel.transform, _readOnly
            ? L.Text("Current selections · Hover a card for its objective and charge progress.")
            : L.Text("Early floors need less XP per Favor · Targets charge together · Lenses unlock automatically."),
            24, Muted);
        _status = Label(_panel.transform, "", 22, Cyan);

        // One card per slot index 0–3; SlotCard reads ProphecyCatalogue.SlotNames and state.Slots
        // by that index.
        for (int index = 0; index < 4; index++)
        {
            Cards.Add(new SlotCard(index, _panel.transform));
        }
        // Status mode ends here, with no editor, tabs, reward grid, rail or hover overlay. The
        // methods that would use those widgets return early on _readOnly or on a null check.
        if (_readOnly)
        {
            _statusHelp = (RectTransform)Box(_panel.transform,
                "Active prophecy details", new Color(.055f, .057f, .09f, .93f)).transform;
            _help = Label(_statusHelp, "", 24, Muted);
            _panel.SetActive(false);
            root.SetActive(false);
            return;
        }
        _middleBox = (RectTransform)Box(_panel.transform, "Target selection",
            new Color(.055f, .057f, .09f, .93f)).transform;
        _editorTitle = Label(_panel.transform, "", 32, Gold, true);
        // Copies the group into a loop-local variable so each tab's click handler selects its own
        // group.
        for (int index = 0; index < Groups.Length; index++)
        {
            string group = Groups[index];
            Tabs[index] = Button(_panel.transform, L.Resolve(group),
                () => SelectGroup(group));
        }
        _rewardScroll = ScrollBox(_panel.transform, "Specific targets",
            out _rewardViewport, out _rewardContent, out _rewardScrollbar);
        // One button per selectable reward across all groups. A click sets the draft reward and
        // calls ContextChanged; nothing is equipped until Equip selection is pressed.
        foreach (ProphecyDefinition definition in ProphecyCatalogue.Rewards.Where(
            definition => definition.Selectable))
        {
            string id = definition.Id;
            Button rewardButton = IconButton(_rewardContent, definition.IconId,
                () => { _reward = id; ContextChanged(); });
            // Rewards that ProphecyUniqueRules marks as guaranteed get the ProphecyUniqueInterior
            // decoration on their grid button; saved-recipe rows get the same treatment.
            if (ProphecyUniqueRules.IsGuaranteed(id))
            {
                ProphecyUniqueInterior.Install(rewardButton);
            }
            // Dictionary.Add throws on a duplicate id; that exception would fail the open through
            // OpenCore's catch.
            Rewards.Add(id, rewardButton);
        }
        _help = Label(_panel.transform, "", 24, Muted);
        _savedChoices = Button(_panel.transform, L.Text("Previous targets"), OpenSaved);
        _savedChoices.gameObject.AddComponent<ProphecyChoiceHover>();
        // Equip sends the current draft slot, reward and lens to ProphecyService.Select through
        // Act, which re-reads progress and repaints afterwards.
        _apply = Button(_panel.transform, L.Text("Equip selection"),
            () => Act(() => Integration.ProphecyService.Select(
                _slot, _reward, _lens))); _apply.gameObject.AddComponent<ProphecyChoiceHover>();

        // Rail column: a fixed track with a fill that grows downward as lifetime Favor rises, and
        // one lens node placed along it.
        _railBox = (RectTransform)Box(_panel.transform, "Lifetime lens progression",
            new Color(.065f, .05f, .1f, .95f)).transform;
        _railTitle = Label(_panel.transform, L.Text("LIFETIME FAVOR"), 30, Gold, true);
        _railValue = Label(_panel.transform, "", 26, Color.white);
        // Renamed so that Fit can later locate the track with Find("Lifetime track").
        Box(_railBox, "Descending lifetime track", new Color(.115f, .075f, .17f)).name =
            "Lifetime track";
        _railFill = Box(_railBox, "Lifetime fill", LifetimePurple).GetComponent<Image>();
        BuildRailAnimation();
        for (int index = 0; index < ProphecyCatalogue.Lenses.Count; index++)
        {
            Lenses.Add(new LensNode(index, ProphecyCatalogue.Lenses[index], _railBox));
        }

        // Overlay drawn over the help area. PaintHelp shows it only while a slot card is hovered
        // in edit mode.
        _cardDetails = Box(_panel.transform, "Hovered prophecy details",
            new Color(.025f, .03f, .06f, .995f));
        _cardDetailsText = Label(_cardDetails.transform, "", 24, Cyan);
        _cardDetails.SetActive(false);
        _panel.SetActive(false);
        root.SetActive(false);
    }

    /// <summary>
    /// Ignored in status mode and for locked slots. Otherwise it closes the popup, loads the
    /// clicked slot's saved pair into the draft, resets the grid scroll and repaints.
    /// </summary>
    private static void SelectSlot(int slot)
    {
        if (_readOnly || _saved == null || !_saved.IsSlotUnlocked(slot))
        {
            return;
        }

        CloseSaved();
        _slot = slot;
        LoadDraft();
        LayoutRewards(true);
        ContextChanged();
    }

    /// <summary>
    /// With no snapshot the draft is left unchanged. An empty saved reward opens the Weapons tab;
    /// otherwise the tab follows the reward's group.
    /// </summary>
    private static void LoadDraft()
    {
        if (_saved == null)
        {
            return;
        }
        _reward = _saved.Slots[_slot].RewardId;
        _lens = _saved.Slots[_slot].LensId;
        _group = _reward.Length == 0
            ? "Weapons" : Group(ProphecyCatalogue.Reward(_reward));
    }

    /// <summary>
    /// Three specific ids always map to "Crafting", whatever their definition says; every other
    /// definition uses its own Group. For example, "runes" opens the Crafting tab.
    /// </summary>
    private static string Group(ProphecyDefinition definition) =>
        definition.Id is "runes" or "sigils" or "jewels" ? "Crafting" : definition.Group;

    /// <summary>
    /// Clicking the tab that is already active is a no-op, so it keeps its scroll position.
    /// </summary>
    private static void SelectGroup(string group)
    {
        if (_group == group)
        {
            return;
        }
        CloseSaved();
        _group = group;
        LayoutRewards(true);
        ContextChanged();
    }

    /// <summary>
    /// Runs after every change to the draft. Edit mode clears the local and service notices and the
    /// hover, forces an availability refresh, then repaints. An exception becomes a status notice
    /// instead of closing the panel.
    /// </summary>
    private static void ContextChanged()
    {
        if (_readOnly)
        {
            _hovered = null;
            Paint();
            return;
        }
        _notice = "";
        _hovered = null;
        Integration.ProphecyService.ClearNotice();
        try
        {
            RefreshAvailability(true);
            Paint();
        }
        catch (Exception error)
        {
            _notice = Integration.ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.");
            _status.text = L.Resolve(_notice);
        }
    }

    /// <summary>
    /// The only path that changes saved progress. It requires edit mode and CanOpen at the moment
    /// of the click, and after the action it re-reads _saved so Paint shows the state after the
    /// action. An error is shown in the status line and the panel stays open.
    /// </summary>
    private static void Act(Action action)
    {
        if (_readOnly)
        {
            return;
        }
        // If the player has moved out of range since opening, only a notice is shown; Tick will
        // close the panel on its own check.
        if (!_player || !Integration.ProphecyService.CanOpen(out _))
        {
            _notice = L.Text("Return to the Threadseer to continue.");
            Paint();
            return;
        }
        try
        {
            CloseSaved();
            action();
            _saved = Integration.ProphecyService.Get(_player);
            _notice = "";
            RefreshAvailability(true);
            Paint();
        }
        catch (Exception error)
        {
            _notice = Integration.ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.");
            _status.text = L.Resolve(_notice);
        }
    }

    /// <summary>
    /// Pushes _saved into the widgets. Status mode paints only the header, the cards and the help
    /// text. Edit mode also refreshes availability, repaints tabs, reward buttons, lens nodes and
    /// the rail, rebuilds the help text and decides whether Equip is enabled.
    /// </summary>
    private static void Paint()
    {
        if (_saved == null || !_panel)
        {
            return;
        }
        ProphecyProgress state = _saved;
        if (_readOnly)
        {
            _favor.text = L.Format("Favor: {0}",
                ProphecyPanelLayout.WholeFavor(state.FavorUnits, 10000L));
            _status.text = _notice.Length > 0 ? L.Resolve(_notice)
                : L.Resolve(Integration.ProphecyService.Status);
            foreach (SlotCard card in Cards)
            {
                card.Paint(state);
            }
            _baseHelp = L.Text(
                "Hover a card to inspect its live objective, ready charges and next-charge progress.");
            PaintHelp();
            return;
        }
        RefreshAvailability(false);
        // If the slot being edited has become locked after a reload, the draft falls back to slot
        // 0 and its saved selection.
        if (!state.IsSlotUnlocked(_slot))
        {
            CloseSaved();
            _slot = 0;
            LoadDraft();
            LayoutRewards(true);
            _hovered = null;
        }
        _favor.text = L.Format("Favor: {0}",
            ProphecyPanelLayout.WholeFavor(state.FavorUnits, 10000L));
        _status.text = _notice.Length > 0 ? L.Resolve(_notice) : L.Resolve(Integration.ProphecyService.Status);
        foreach (SlotCard card in Cards)
        {
            card.Paint(state);
        }
        _editorTitle.text = L.Format("{0}  {1}", _slot + 1,
            L.Text(ProphecyCatalogue.SlotNames[_slot]));
        for (int index = 0; index < Groups.Length; index++)
        {
            Tint(Tabs[index], Groups[index] == _group);
        }
        // Only buttons in the current group are active; hidden ones are repainted when their
        // group's tab triggers ContextChanged.
        foreach (KeyValuePair<string, Button> entry in Rewards)
        {
            if (!entry.Value.gameObject.activeSelf)
            {
                continue;
            }
            ProphecyDefinition definition = ProphecyCatalogue.Reward(entry.Key);
            // The index overload of Where skips the slot being edited, so a target already
            // equipped there stays selectable.
            bool heldElsewhere = state.Slots.Where((_, slot) => slot != _slot)
                .Any(selection => selection.RewardId == definition.Id);
            string unavailable = CachedAvailability(definition.Id);
            entry.Value.interactable = !heldElsewhere && unavailable.Length == 0;
            Tint(entry.Value, _reward == definition.Id);
            // Finds the icon child by the "Prophecy icon " name prefix that Icon() gives it, and
            // greys the icon when the button is disabled.
            entry.Value.GetComponentsInChildren<Image>(true)
                .First(image => image.name.StartsWith("Prophecy icon ",
                    StringComparison.Ordinal))
                .color = entry.Value.interactable ? Color.white
                    : new Color(.6f, .6f, .68f, .65f);
            string description = Integration.ProphecyRewards.Description(definition.Id);
            string reason = heldElsewhere
                ? L.Text("Already selected in another slot. Choose a different target.")
                : unavailable;
            SetHelp(entry.Value, L.Text(definition.Name),
                L.Resolve(ChargeCostLabel(definition.Id, _lens) + " · " + L.Text(ChargeCostHelp)
                    + (reason.Length > 0 ? "\n" + reason : "")
                    + (description.Length > 0 ? "\n" + description : "")));
        }
        foreach (LensNode lens in Lenses)
        {
            lens.Paint(state);
        }
        _railValue.text = L.Resolve(ProphecyPanelLayout.WholeFavor(state.LifetimeFavorUnits, 10000L));
        // The fill height is 630 times TrackPosition. For example, a track position of 0.5 gives
        // 315 of the 630-unit track placed in Fit; because Place anchors at the top, the fill
        // grows downward.
        _railFill.rectTransform.sizeDelta = new Vector2(22,
            630 * (float)Beyond.Core.ProphecyLensRules.TrackPosition(state.LifetimeFavorUnits));
        // An empty result means the chosen target is usable; a non-empty result is the reason it
        // is not.
        string unavailableTarget = _reward.Length == 0 ? L.Text("Choose a target above.")
            : CachedAvailability(_reward);
        // Only a recipe for exactly this slot, reward and lens counts, because that is the only
        // case in which the Equip path can resume an earlier bank.
        ProphecyRecipe saved = state.Recipes.FirstOrDefault(
            recipe => recipe.Slot == _slot && recipe.RewardId == _reward && recipe.LensId == _lens);
        // A draft reward that is no longer selectable can only have come from PreviewSaved, so it
        // is treated as a previous target.
        bool previousTarget = _reward.Length > 0
            && !ProphecyCatalogue.Reward(_reward).Selectable;
        // Lens messages in order of priority: still locked, not allowed in this slot, target
        // already held by another slot, lens already in another slot ("clear" exempt). Only the
        // first that applies is kept.
        string lensState = state.Unlocks.Contains(_lens) ? ""
            : L.Text("This lens is still locked on the lifetime-Favor track.");
        if (state.Unlocks.Contains(_lens)
            && !Beyond.Core.ProphecyLensRules.Allowed(_slot, _lens))
        {
            lensState = L.Text("This lens cannot equip in this slot.");
        }
        else if (state.Unlocks.Contains(_lens)
            && state.Slots.Where((_, slot) => slot != _slot)
                .Any(selection => _reward.Length > 0 && selection.RewardId == _reward))
        {
            lensState = L.Text("This target is already selected in another slot.");
        }
        else if (state.Unlocks.Contains(_lens)
            && _lens != "clear"
            && state.Slots.Where((_, slot) => slot != _slot)
                .Any(selection => selection.LensId == _lens))
        {
            lensState = L.Text("This lens is already equipped in another slot.");
        }
        // Shows resume details only for previous targets. Slot 0 omits the objective counter; the
        // other slots add "· counter/required".
        string resumeState = !previousTarget ? ""
            : saved == null ? L.Text("Only an exact previous target/lens pair can resume.")
                : L.Format(
                    "Previous target: {0} charges{1} · {2} charged.",
                    saved.Charges,
                    _slot == 0 ? "" : L.Format("{0} objective", " · " + saved.Counter + "/"
                        + Beyond.Core.ProphecyLensRules.RequiredCount(_slot, _lens)),
                    ProphecyPanelLayout.ChargePercentLabel(saved.ProgressUnits, saved.Remainder,
                        10000, ProphecyCatalogue.ChargeCost(
                            saved.RewardId, saved.LensId)));
        // The help text is "Reward / Lens", then the charge cost and ChargeCostHelp, then the
        // first non-empty of lensState, unavailableTarget and the lens description, then the
        // resume line if there is one.
        _baseHelp = _reward.Length == 0 ? L.Text("Choose a target and a lens.")
            : L.Format("{0} / {1}\n{2} · {3}\n{4}{5}",
                L.Format("{0}{1}", L.Text(ProphecyCatalogue.Reward(_reward).Name),
                    previousTarget ? L.Text(" (previous target)") : ""),
                L.Text(ProphecyCatalogue.Lens(_lens).Name),
                ChargeCostLabel(_reward, _lens), L.Text(ChargeCostHelp),
                lensState.Length > 0 ? lensState : unavailableTarget.Length > 0
                    ? unavailableTarget : Integration.ProphecyRewards.LensDescription(_reward, _lens),
                resumeState.Length > 0 ? "\n" + resumeState : "");
        PaintHelp();
        ProphecySelection active = state.Slots[_slot];
        // Equip is enabled only when a target is chosen, the lens is unlocked and allowed in this
        // slot, the target is available, a previous target has its exact saved recipe, no other
        // slot holds this target or this non-clear lens, and the draft differs from the equipped
        // pair. Re-picking the equipped pair therefore leaves it disabled.
        _apply.interactable = _reward.Length > 0
            && state.Unlocks.Contains(_lens) && unavailableTarget.Length == 0
            && Beyond.Core.ProphecyLensRules.Allowed(_slot, _lens)
            && (!previousTarget || saved != null)
            && !state.Slots.Where((_, slot) => slot != _slot).Any(selection =>
                selection.RewardId == _reward || (
                    _lens != "clear"
                        && selection.LensId == _lens))
            && (active.RewardId != _reward || active.LensId != _lens);
        // Hidden when the slot being edited has no recipes for removed targets.
        int unequippedRecipes = SavedRecipes(state).Count();
        _savedChoices.gameObject.SetActive(unequippedRecipes > 0);
        _savedChoices.GetComponentInChildren<Text>().text = L.Format(
            "Previous targets ({0})", unequippedRecipes);
        SetHelp(_savedChoices, L.Text("Previous targets"),
            L.Text("Resume a target removed from the picker, with its previous progress and charges."));
        SetHelp(_apply, L.Text("Equip selection"), "");
    }

    /// <summary>
    /// Recipes for the slot being edited whose reward is no longer selectable. Selectable rewards
    /// can already be picked from the grid, so only removed targets are listed here.
    /// </summary>
    private static IEnumerable<ProphecyRecipe> SavedRecipes(ProphecyProgress state) =>
        state.Recipes.Where(recipe => recipe.Slot == _slot
            && !ProphecyCatalogue.Reward(recipe.RewardId).Selectable);

    /// <summary>
    /// Wrapper that keeps popup errors inside the panel as a status notice.
    /// </summary>
    private static void OpenSaved()
    {
        try { OpenSavedCore(); }
        catch (Exception error)
        {
            CloseSaved();
            _notice = Integration.ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.");
            _status.text = L.Resolve(_notice);
        }
    }

    /// <summary>
    /// Re-reads progress and builds a new popup every time; CloseSaved destroys it. The popup sits
    /// inside the middle column, inset 10 on each side, starting at y 228 and 470 tall.
    /// </summary>
    private static void OpenSavedCore()
    {
        if (_readOnly || !_player
            || !Integration.ProphecyService.Get(_player).IsSlotUnlocked(_slot))
        {
            return;
        }
        CloseSaved();
        _saved = Integration.ProphecyService.Get(_player);
        ProphecyRecipe[] recipes = SavedRecipes(_saved).ToArray();
        if (recipes.Length == 0)
        {
            return;
        }
        _hovered = null;
        _savedPopup = Box(_panel.transform, "Previous targets",
            new Color(.025f, .03f, .06f, .995f));
        _savedPopup.GetComponent<Image>().raycastTarget = true;
        float width = _layout.MiddleWidth - 20f, height = 470f;
        Place((RectTransform)_savedPopup.transform, _layout.MiddleX + 10f, 228f, width, height);
        Place(Label(_savedPopup.transform, L.Text("PREVIOUS TARGETS"), 30, Gold, true).rectTransform,
            18f, 12f, width - 150f, 40f);
        Place((RectTransform)Button(_savedPopup.transform, L.Text("Close"),
            CloseSaved).transform, width - 126f, 12f, 108f, 38f);
        Place(Label(_savedPopup.transform,
            L.Text("Preview a removed target, then Equip selection to resume it."), 22,
            Muted).rectTransform, 18f, 58f, width - 36f, 62f);
        // The scroll area is inset 18 on each side and starts 130 below the popup's top. The
        // viewport leaves room on its right for the 18-wide scrollbar.
        Place((RectTransform)ScrollBox(_savedPopup.transform,
            "Saved recipe banks", out RectTransform viewport, out RectTransform content,
            out Scrollbar scrollbar).transform, 18f, 130f, width - 36f, height - 148f);
        Place(viewport, 0f, 0f, width - 62f, height - 148f);
        Place((RectTransform)scrollbar.transform, width - 54f, 0f, 18f, height - 148f);
        // Rows are 84 tall on a stride of 94, so index 3 sits at y 282. Each row captures its own
        // recipe id and slot for the click handler.
        for (int index = 0; index < recipes.Length; index++)
        {
            ProphecyRecipe recipe = recipes[index];
            string recipeId = recipe.Id;
            int slot = recipe.Slot;
            Button row = Button(content, L.Format("{0} / {1}\n{2} charges · {3} charged",
                L.Text(ProphecyCatalogue.Reward(recipe.RewardId).Name),
                L.Text(ProphecyCatalogue.Lens(recipe.LensId).Name), recipe.Charges,
                ProphecyPanelLayout.ChargePercentLabel(recipe.ProgressUnits, recipe.Remainder,
                    10000, ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId))),
                () => PreviewSaved(slot, recipeId));
            if (ProphecyUniqueRules.IsGuaranteed(recipe.RewardId))
            {
                ProphecyUniqueInterior.Install(row);
            }
            Place((RectTransform)row.transform, 0f, index * 94, width - 66f, 84f);
        }
        // The content is at least as tall as the 322-unit viewport (470 − 148). For five recipes
        // it is 5 × 94 − 10 = 460, and the scrollbar shows because 470 > 322.
        Place(content, 0f, 0f, width - 66f, Mathf.Max(height - 148f, recipes.Length * 94 - 10));
        scrollbar.gameObject.SetActive(recipes.Length * 94 > height - 148f);
        // Drawn last so it covers the cards and the editor.
        _savedPopup.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Acts only while the same slot is still being edited. It looks the recipe up again by id
    /// among the removed-target recipes, so a stale row throws and becomes a notice. It only loads
    /// the pair into the draft; Equip selection does the resuming.
    /// </summary>
    private static void PreviewSaved(int slot, string id)
    {
        if (_readOnly || !_player || slot != _slot)
        {
            return;
        }
        try
        {
            ProphecyProgress state = Integration.ProphecyService.Get(_player);
            if (!state.IsSlotUnlocked(slot))
            {
                return;
            }
            ProphecyRecipe recipe = SavedRecipes(state).FirstOrDefault(
                candidate => candidate.Id == id)
                ?? throw new InvalidOperationException(
                    "This previous target changed; reopen its exact bank.");
            _saved = state;
            _reward = recipe.RewardId;
            _lens = recipe.LensId;
            _group = Group(ProphecyCatalogue.Reward(_reward));
            CloseSaved();
            LayoutRewards(true);
            ContextChanged();
        }
        catch (Exception error)
        {
            _notice = Integration.ProphecyFeedback.Report(error,
                "Prophecies need attention. Your saved progress is safe.");
            _status.text = L.Resolve(_notice);
        }
    }

    /// <summary>
    /// Clears the field before destroying, so calls made during teardown see no popup. The popup is
    /// deactivated at once because Object.Destroy only takes effect at the end of the frame.
    /// </summary>
    private static void CloseSaved()
    {
        if (!_savedPopup)
        {
            return;
        }
        GameObject bank = _savedPopup;
        _savedPopup = null;
        bank.SetActive(false);
        UnityEngine.Object.Destroy(bank);
        _hovered = null;
        PaintHelp();
    }

    private static string Threshold(long units) =>
        ProphecyPanelLayout.WholeFavor(units, 10000L);

    /// <summary>
    /// Formats the catalogue charge cost for a reward and lens pair, using the same 10000 scale
    /// from units to Favor.
    /// </summary>
    private static string ChargeCostLabel(string reward, string lens) =>
        L.Format("Base charge: {0} Favor",
            ProphecyPanelLayout.ExactFavor(
                ProphecyCatalogue.ChargeCost(reward, lens), 10000L));

    /// <summary>
    /// Converts units to Favor and shortens large values. For example, 25,000,000 units is 2500
    /// Favor, shown as "2.5k"; 15,000,000,000 units is 1,500,000 Favor, shown as "1.5M". Formatting
    /// uses the invariant culture with up to two decimals.
    /// </summary>
    private static string ShortThreshold(long units)
    {
        decimal favor = (decimal)units / 10000;
        return favor >= 1_000_000 ? L.Format("{0}M", (favor / 1_000_000)
            .ToString("0.##", CultureInfo.InvariantCulture))
            : favor >= 1000 ? L.Format("{0}k",
                (favor / 1000).ToString("0.##", CultureInfo.InvariantCulture))
            : favor.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Without force, the cache is kept for up to 1.5 s unless the character's highest floor or
    /// highest rift tier has changed. Otherwise the cache is cleared, and CachedAvailability fills
    /// it again one id at a time.
    /// </summary>
    private static void RefreshAvailability(bool force)
    {
        if (!_player)
        {
            return;
        }
        Beyond.Core.CharacterAccount account =
            Beyond.Plugin.Integration.CharacterSave.Get(_player);
        if (!force && Time.unscaledTime < _availabilityAt
            && _availabilityFloor == account.highest && _availabilityRift == account.HighestRiftTier)
        {
            return;
        }

        _availabilityFloor = account.highest;
        _availabilityRift = account.HighestRiftTier;
        _availabilityAt = Time.unscaledTime + 1.5f;
        AvailabilityCache.Clear();
    }

    /// <summary>
    /// On a miss, asks the service and stores the answer; the assignment expression returns the
    /// stored value.
    /// </summary>
    private static string CachedAvailability(string reward) =>
        AvailabilityCache.TryGetValue(reward, out string unavailable) ? unavailable
            : AvailabilityCache[reward] = Integration.ProphecyService.RewardUnavailable(reward);

    /// <summary>
    /// The button must carry a ProphecyChoiceHover; Build, IconButton and SlotCard add one to every
    /// button passed here.
    /// </summary>
    private static void SetHelp(Button button, string title, string description)
    {
        ProphecyChoiceHover tooltip = button.GetComponent<ProphecyChoiceHover>();
        tooltip.Heading = title;
        tooltip.Description = description;
    }

    /// <summary>
    /// Accepts only an active hover component inside this panel. On exit, the hover is cleared only
    /// if the leaving component is the current one, so an exit that arrives after the next enter
    /// does not wipe the new hover.
    /// </summary>
    internal static void HoverChoice(ProphecyChoiceHover choice, bool active)
    {
        if (active && IsOpen && choice.isActiveAndEnabled && choice.transform.IsChildOf(_panel.transform))
        {
            _hovered = choice;
        }
        else if (_hovered == choice)
        {
            _hovered = null;
        }
        PaintHelp();
    }

    /// <summary>
    /// Card hovers (Slot ≥ 0, which only SlotCard sets) in edit mode go to the details overlay,
    /// while the help area keeps the base text. Any other hover replaces the help text and turns it
    /// cyan.
    /// </summary>
    private static void PaintHelp()
    {
        if (!_help)
        {
            return;
        }
        bool hovered = _hovered && _hovered.isActiveAndEnabled && IsOpen;
        bool cardHelp = hovered && _hovered.Slot >= 0 && !_readOnly;
        string text = hovered ? _hovered.Heading + (_hovered.Description.Length > 0
            ? "\n" + _hovered.Description : "") : _baseHelp;
        if (_cardDetails)
        {
            _cardDetails.SetActive(cardHelp);
            if (cardHelp)
            {
                _cardDetailsText.text = L.Resolve(text);
                _cardDetails.transform.SetAsLastSibling();
            }
        }
        _help.text = cardHelp ? L.Resolve(_baseHelp) : L.Resolve(text);
        _help.color = hovered && !cardHelp ? Cyan : Muted;
    }

    /// <summary>
    /// Uses the overlay's pixel rectangle, falling back to the screen size, and gives up on empty
    /// or non-finite sizes. Edit mode skips the work when the size is unchanged. A real relayout
    /// closes the popup, because its placement comes from the old layout.
    /// </summary>
    private static void Fit(bool force)
    {
        if (!_panel || !_overlay)
        {
            return;
        }
        // The overlay's own pixelRect is the actual game viewport; fall back to
        // the screen size when it is not yet known.
        Rect viewport = _overlay.pixelRect;
        float width = viewport.width > 0 ? viewport.width : Screen.width;
        float height = viewport.height > 0 ? viewport.height : Screen.height;
        if (width <= 0 || height <= 0 || !Single.IsFinite(width) || !Single.IsFinite(height))
        {
            return;
        }
        if (_readOnly)
        {
            FitStatus(width, height, force);
            return;
        }
        if (!force && _layout.PixelWidth == width && _layout.PixelHeight == height)
        {
            return;
        }
        CloseSaved();
        _layout = new ProphecyPanelLayout(width, height);
        // The layout's scale becomes the canvas scale, so every Place coordinate below is in
        // reference units, with the panel's height fixed at 1000.
        _overlay.scaleFactor = _layout.Scale;
        RectTransform panel = (RectTransform)_panel.transform;
        panel.localScale = Vector3.one;
        panel.sizeDelta = new Vector2(_layout.Width, 1000);
        panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
        panel.anchoredPosition = Vector2.zero;

        Place(_title.rectTransform, 30, 24, _layout.Width - 650, 58);
        Place(_favorIcon.rectTransform, _layout.Width - 600, 24, 56, 56);
        Place(_favor.rectTransform, _layout.Width - 530, 31, 360, 50);
        Place((RectTransform)_close.transform, _layout.Width - 152, 30, 122, 44);
        Place(_intro.rectTransform, 30, 94, _layout.Width - 60, 34);
        Place(_status.rectTransform, 30, 131, _layout.Width - 60, 28);
        foreach (SlotCard card in Cards)
        {
            card.Layout(_layout);
        }
        // The middle and rail columns start at y 165, just below the status line that ends at 131
        // + 28.
        const float middleY = 165;
        float editorX = _layout.MiddleX + 20, editorWidth = _layout.MiddleWidth - 40;
        Place(_middleBox, _layout.MiddleX, middleY, _layout.MiddleWidth, 805);
        Place(_editorTitle.rectTransform, editorX, middleY + 13, editorWidth, 40);
        // Four tabs share the editor width minus three 10-unit gaps. For example, an editor width
        // of 700 gives (700 − 30) / 4 = 167.5 per tab.
        float tabWidth = (editorWidth - 30) / 4;
        for (int index = 0; index < Tabs.Length; index++)
        {
            Place((RectTransform)Tabs[index].transform, editorX + index * (tabWidth + 10),
                middleY + 63, tabWidth, 42);
        }
        Place((RectTransform)_rewardScroll.transform, editorX, middleY + 115, editorWidth, 420);
        Place(_rewardViewport, 0, 0, editorWidth, 420);
        Place((RectTransform)_rewardScrollbar.transform, editorWidth - 18, 0, 18, 420);
        LayoutRewards(force);
        Place(_help.rectTransform, editorX, middleY + 541, editorWidth, 150);
        // The Previous targets button is capped at 280 wide and leaves 270 at the right for the
        // 250-wide Equip button and its margin.
        Place((RectTransform)_savedChoices.transform, editorX, middleY + 695,
            Mathf.Min(280f, editorWidth - 270f), 42);
        if (_cardDetails)
        {
            Place((RectTransform)_cardDetails.transform, editorX, middleY + 541, editorWidth, 240);
            Place(_cardDetailsText.rectTransform, 16, 12, editorWidth - 32, 216);
        }
        Place((RectTransform)_apply.transform,
            _layout.MiddleX + _layout.MiddleWidth - 270, middleY + 695, 250, 42);

        Place(_railBox, _layout.RailX, middleY, 300, 805);
        Place(_railTitle.rectTransform, _layout.RailX + 18, middleY + 13, 264, 40);
        Place(_railValue.rectTransform, _layout.RailX + 18, middleY + 54, 264, 34);
        // The 22-wide track starts at x 139, so it is centred at 150 in the 300-wide rail box;
        // LensNode connectors aim at that centre.
        Place(((Transform)_railBox).Find("Lifetime track").GetComponent<RectTransform>(),
            139, 119, 22, 630);
        // Reset to zero height here; Paint sets the real height from lifetime Favor.
        Place(_railFill.rectTransform, 139, 119, 22, 0);
        foreach (LensNode lens in Lenses)
        {
            lens.Layout(_layout);
        }
    }

    /// <summary>
    /// Status mode uses a fixed 1200-wide panel, with the cards on the left and a 400-wide help
    /// column starting at x 770.
    /// </summary>
    private static void FitStatus(float width, float height, bool force)
    {
        if (!force && _statusLayout.PixelWidth == width && _statusLayout.PixelHeight == height)
        {
            return;
        }
        _statusLayout = new ProphecyStatusLayout(width, height);
        _overlay.scaleFactor = _statusLayout.Scale;
        RectTransform panel = (RectTransform)_panel.transform;
        panel.localScale = Vector3.one;
        panel.sizeDelta = new Vector2(1200, 1000);
        panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
        panel.anchoredPosition = Vector2.zero;
        Place(_title.rectTransform, 30, 24, 620, 58);
        Place(_favorIcon.rectTransform, 670, 24, 48, 48);
        Place(_favor.rectTransform, 730, 31, 280, 50);
        Place((RectTransform)_close.transform, 1048, 30, 122, 44);
        Place(_intro.rectTransform, 30, 94, 1140, 34);
        Place(_status.rectTransform, 30, 131, 1140, 28);
        foreach (SlotCard card in Cards)
        {
            card.LayoutStatus();
        }
        Place(_statusHelp, 770, 165, 400, 805);
        Place(_help.rectTransform, 20, 20, 360, 765);
    }

    /// <summary>
    /// Lays out the current group in a 6-column grid with a 12-unit gap, centred by GridWidth. For
    /// example, the eighth choice (index 7) sits at column 1, row 1. The scrollbar appears only
    /// when more than 30 buttons (five full rows) are visible.
    /// </summary>
    private static void LayoutRewards(bool resetScroll)
    {
        // Returns in status mode, where there is no grid, and before the first edit-mode Fit has
        // produced a layout.
        if (_rewardContent == null || _layout.MiddleWidth <= 0)
        {
            return;
        }
        ProphecyDefinition[] choices = ProphecyCatalogue.Rewards.Where(
            definition => definition.Selectable && Group(definition) == _group).ToArray();
        float side = _layout.GridSide(choices.Length);
        float gridX = (_layout.MiddleWidth - 40 - _layout.GridWidth(choices.Length)) / 2;
        int visible = 0;
        foreach (ProphecyDefinition definition in ProphecyCatalogue.Rewards.Where(
            definition => definition.Selectable))
        {
            Button reward = Rewards[definition.Id];
            bool groupedChoice = Group(definition) == _group;
            reward.gameObject.SetActive(groupedChoice);
            if (!groupedChoice)
            {
                continue;
            }
            LayoutSquare(reward, gridX + visible % 6 * (side + 12),
                visible / 6 * (side + 12), side);
            visible++;
        }
        Place(_rewardContent, 0, 0, _layout.MiddleWidth - 40,
            Mathf.Max(420f, _layout.GridContentHeight(visible)));
        _rewardScrollbar.gameObject.SetActive(visible > 30);
        _rewardScroll.vertical = visible > 30;
        if (resetScroll)
        {
            _rewardScroll.StopMovement();
            _rewardContent.anchoredPosition = Vector2.zero;
            _rewardScroll.verticalNormalizedPosition = 1;
        }
    }

    /// <summary>
    /// Returns a vertical-only, clamped scroll view without inertia. Its viewport clips children
    /// with RectMask2D, and its empty content container is sized by the caller. The caller must
    /// also place the viewport and the bottom-to-top scrollbar.
    /// </summary>
    private static ScrollRect ScrollBox(Transform parent, string name,
        out RectTransform viewport, out RectTransform content, out Scrollbar scrollbar)
    {
        GameObject scroll = Box(parent, name, new Color(.025f, .03f, .05f, .9f));
        scroll.GetComponent<Image>().raycastTarget = true;
        ScrollRect rect = scroll.AddComponent<ScrollRect>();
        rect.horizontal = false;
        rect.vertical = true;
        rect.inertia = false;
        rect.movementType = ScrollRect.MovementType.Clamped;
        rect.scrollSensitivity = 50;
        viewport = (RectTransform)Box(scroll.transform, name + " viewport", Color.clear).transform;
        viewport.GetComponent<Image>().raycastTarget = true;
        viewport.gameObject.AddComponent<RectMask2D>();
        GameObject container = new(name + " rows", typeof(RectTransform));
        container.transform.SetParent(viewport, false);
        content = (RectTransform)container.transform;
        rect.viewport = viewport;
        rect.content = content;
        GameObject bar = Box(scroll.transform, name + " scrollbar", new Color(.12f, .11f, .15f));
        bar.GetComponent<Image>().raycastTarget = true;
        scrollbar = bar.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        Image handle = Box(bar.transform, "Handle", Gold).GetComponent<Image>();
        handle.raycastTarget = true;
        handle.rectTransform.anchorMin = Vector2.zero;
        handle.rectTransform.anchorMax = Vector2.one;
        handle.rectTransform.offsetMin = handle.rectTransform.offsetMax = Vector2.zero;
        scrollbar.handleRect = handle.rectTransform;
        scrollbar.targetGraphic = handle;
        rect.verticalScrollbar = scrollbar;
        GUIManager.Instance.ApplyScrollbarStyle(scrollbar);
        return rect;
    }

    /// <summary>
    /// Plain coloured panel that ignores raycasts by default; callers that need it to block clicks
    /// switch raycastTarget back on.
    /// </summary>
    private static GameObject Box(Transform parent, string name, Color color)
    {
        GameObject box = new(name, typeof(RectTransform), typeof(Image));
        box.transform.SetParent(parent, false);
        box.GetComponent<Image>().color = color;
        box.GetComponent<Image>().raycastTarget = false;
        return box;
    }

    /// <summary>
    /// Top-left anchored, non-interactive text without rich text. Best fit shrinks it from size
    /// down to max(22, size − 2), so size 44 ranges over 42–44 and size 22 stays at 22.
    /// </summary>
    private static Text Label(Transform parent, string value, int size, Color color,
        bool title = false)
    {
        GUIManager gui = GUIManager.Instance;
        Text text = gui.CreateText(L.Resolve(value), parent, new Vector2(0, 1), new Vector2(0, 1),
            Vector2.zero, title ? gui.NorseBold : gui.AveriaSerifBold, size, color,
            false, Color.black, 100f, 40f, false).GetComponent<Text>();
        text.alignment = TextAnchor.UpperLeft;
        text.raycastTarget = false;
        text.supportRichText = false;
        text.resizeTextForBestFit = true;
        text.resizeTextMaxSize = size;
        text.resizeTextMinSize = Math.Max(22, size - 2);
        L.Bind(text, value);
        return text;
    }

    /// <summary>
    /// Standard styled button with the press sound installed. The label shrinks between 22 and 24
    /// to fit; the click listener calls the given action.
    /// </summary>
    private static Button Button(Transform parent, string text, Action action)
    {
        GUIManager gui = GUIManager.Instance;
        Button button = gui.CreateButton(L.Resolve(text), parent, new Vector2(0, 1),
            new Vector2(0, 1), Vector2.zero, 200, 50).GetComponent<Button>();
        gui.ApplyButtonStyle(button, 24);
        global::Beyond.Plugin.Integration.MenuPressSound.Install(button);
        button.onClick.AddListener(() => action());
        Text label = button.GetComponentInChildren<Text>();
        label.resizeTextForBestFit = true;
        label.resizeTextMinSize = 22;
        label.resizeTextMaxSize = 24;
        L.Bind(label, text);
        return button;
    }

    /// <summary>
    /// Icon-only button that also gets a ProphecyChoiceHover, so SetHelp can give it a tooltip.
    /// </summary>
    private static Button IconButton(Transform parent, string icon, Action action)
    {
        Button button = Button(parent, "", action);
        Icon(button.transform, icon);
        button.gameObject.AddComponent<ProphecyChoiceHover>();
        return button;
    }

    /// <summary>
    /// Makes the button a square at (x, y) and insets its icon by 6 on each side, so a side of 80
    /// gives a 68-unit icon.
    /// </summary>
    private static void LayoutSquare(Button button, float x, float y, float side)
    {
        Place((RectTransform)button.transform, x, y, side, side);
        Place(button.GetComponentsInChildren<Image>(true).First(image =>
            image.name.StartsWith("Prophecy icon ", StringComparison.Ordinal)).rectTransform,
            6, 6, side - 12, side - 12);
    }

    private static Image Icon(Transform parent, string id)
    {
        // The name prefix "Prophecy icon " is how Paint, LayoutSquare and LensNode find this image
        // again.
        GameObject image = new("Prophecy icon " + id, typeof(RectTransform), typeof(Image));
        image.transform.SetParent(parent, false);
        Image component = image.GetComponent<Image>();
        component.sprite = Icons.Get(id);
        component.preserveAspect = true;
        component.raycastTarget = false;
        return component;
    }

    /// <summary>
    /// The selected button gets a warm tint for both normal and selected states, so keyboard focus
    /// does not hide the highlight; the other states keep their style.
    /// </summary>
    private static void Tint(Button button, bool selected)
    {
        ColorBlock colors = button.colors;
        colors.normalColor = selected ? new Color(1, .86f, .52f) : Color.white;
        colors.selectedColor = colors.normalColor;
        button.colors = colors;
    }

    /// <summary>
    /// Adds a RectMask2D to the fill so its children are clipped to the current fill height. A
    /// full-size glow, a 2-wide centre line, and a 60-tall shimmer of five 12-unit bands are
    /// stacked inside, with the band alpha peaking at the middle band.
    /// </summary>
    private static void BuildRailAnimation()
    {
        _railFill.gameObject.AddComponent<RectMask2D>();

        // Two overlapping translucent layers provide a soft stellar body and an
        // inner glow without affecting the filled/threshold mathematics.
        _railGlow = Box(_railFill.transform, "Lifetime inner glow",
            new Color(.64f, .38f, .88f, .12f)).GetComponent<Image>();
        RectTransform glow = _railGlow.rectTransform;
        glow.anchorMin = Vector2.zero;
        glow.anchorMax = Vector2.one;
        glow.offsetMin = glow.offsetMax = Vector2.zero;
        RectTransform core = Box(_railFill.transform, "Lifetime core",
            new Color(.72f, .46f, .95f, .16f)).GetComponent<RectTransform>();
        core.anchorMin = new Vector2(.5f, 0);
        core.anchorMax = new Vector2(.5f, 1);
        core.sizeDelta = new Vector2(2, 0);
        core.anchoredPosition = Vector2.zero;

        // Every band is a child of the fill; RectMask2D clips the travelling
        // bands to the current fill.
        GameObject shimmer = new("Lifetime shimmer", typeof(RectTransform));
        shimmer.transform.SetParent(_railFill.transform, false);
        _railShimmer = (RectTransform)shimmer.transform;
        Place(_railShimmer, 0, -60, 22, 60);
        for (int band = 0; band < 5; band++)
        {
            float alpha = band == 2 ? .20f : band is 1 or 3 ? .11f : .04f;
            Place((RectTransform)Box(_railShimmer, "Soft shimmer band",
                new Color(.76f, .57f, 1f, alpha)).transform, 0, band * 12, 22, 12);
        }
        _railAnimationAt = 0;
    }

    /// <summary>
    /// Updates at most 30 times per second, and only in edit mode with a non-empty fill. The
    /// shimmer sweeps from 60 above the fill to 60 below it once every 1 / 0.14 ≈ 7.1 s; with a
    /// fill of 300 at half cycle, position = 0.5 × 420 − 60 = 150.
    /// </summary>
    private static void AnimateRail()
    {
        if (_readOnly || !_railShimmer || !_railGlow || !_railFill.isActiveAndEnabled)
        {
            return;
        }
        float now = Time.unscaledTime;
        if (now < _railAnimationAt)
        {
            return;
        }
        _railAnimationAt = now + (1f / 30f);
        float fill = _railFill.rectTransform.sizeDelta.y;
        if (fill <= 0)
        {
            return;
        }
        float cycle = Mathf.Repeat(now * .14f, 1);
        float position = cycle * (fill + 120f) - 60f;
        _railShimmer.anchoredPosition = new Vector2(0, -position);
        Color glow = _railGlow.color;
        // Glow alpha swings between 0.075 and 0.125.
        glow.a = .1f + .025f * Mathf.Sin(now * .85f);
        _railGlow.color = glow;
    }

    /// <summary>
    /// Uses a top-left pivot and top-left anchors with y measured downward, so Place(r, 30, 24,
    /// 100, 58) sets anchoredPosition (30, −24) and size (100, 58).
    /// </summary>
    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }
    /// <summary>
    /// Clears only per-open data; the widgets stay alive for the next open.
    /// </summary>
    private static void ClearSession()
    {
        _player = null; _character = _world = 0; _saved = null; _hovered = null;
        _baseHelp = _notice = ""; AvailabilityCache.Clear();
        _availabilityAt = _poll = _railAnimationAt = 0;
    }

    /// <summary>
    /// Only drops references; it never destroys anything, so callers destroy first or rely on the
    /// objects already being gone.
    /// </summary>
    private static void ClearView()
    {
        _overlay = null; _panel = null; _savedPopup = null;
        _cardDetails = null; _cardDetailsText = null; _statusHelp = null;
        _railGlow = null; _railShimmer = null;
        Cards.Clear(); Lenses.Clear(); Rewards.Clear(); AvailabilityCache.Clear();
        _layout = default;
        _statusLayout = default;
    }

    /// <summary>
    /// Nulls _lifetime before destroying, so the ViewportDestroyed call caused by this destruction
    /// fails the reference check. Destroying the root also removes the panel; if the root is
    /// already gone, the panel is destroyed on its own.
    /// </summary>
    private static void DestroyView()
    {
        _lifetime = null;
        if (_overlay)
        {
            UnityEngine.Object.Destroy(_overlay.gameObject);
        }
        else if (_panel)
        {
            UnityEngine.Object.Destroy(_panel);
        }
        ClearView();
    }

    /// <summary>
    /// Handles a root destroyed from elsewhere. It releases the lease and clears both session and
    /// view references, but only for the lifetime that belongs to the current view.
    /// </summary>
    internal static void ViewportDestroyed(ProphecyViewportLifetime lifetime)
    {
        if (!ReferenceEquals(_lifetime, lifetime))
        {
            return;
        }
        try { InputLease.Dispose(); }
        finally
        {
            _lifetime = null;
            ClearSession();
            ClearView();
        }
    }

    /// <summary>
    /// Full teardown: closes the panel, destroys the view and disposes the shared icon cache.
    /// </summary>
    internal static void Dispose()
    {
        Close();
        DestroyView();
        Icons.Dispose();
    }

    /// <summary>
    /// One slot card. It shows the equipped reward and lens, the trigger text, the charge bar and
    /// the counts, or the unlock progress when the slot is locked.
    /// </summary>
    private sealed class SlotCard
    {
        internal readonly int Slot;
        internal readonly Button Button;
        private readonly Text _title, _marker, _trigger, _progress, _counts;
        private readonly Image _reward, _lens, _track, _fill;
        private readonly Outline _outline;
        private float _width;

        internal SlotCard(int slot, Transform parent)
        {
            // A card click only makes this slot the one being edited; it does not equip or reset
            // anything.
            Slot = slot;
            // A panel click selects the recipe being edited; it does not equip or
            // reset it.
            Button = ProphecyView.Button(parent, "", () => ProphecyView.SelectSlot(slot));
            // Setting Slot marks the hover as a card hover, so PaintHelp routes it to the details
            // overlay.
            Button.gameObject.AddComponent<ProphecyChoiceHover>().Slot = slot;
            _outline = Button.gameObject.AddComponent<Outline>();
            _outline.effectColor = Gold;
            _outline.effectDistance = new Vector2(2, -2);
            _title = ProphecyView.Label(Button.transform,
                L.Format("{0}  {1}", slot + 1, L.Text(Beyond.Core.ProphecyCatalogue.SlotNames[slot])), 28,
                ProphecyView.Gold, true);
            _reward = ProphecyView.Icon(Button.transform, "favor");
            _lens = ProphecyView.Icon(Button.transform, "clear");
            _marker = ProphecyView.Label(Button.transform, L.Text("Legacy"), 22, ProphecyView.Gold);
            _trigger = ProphecyView.Label(Button.transform, "", 24, ProphecyView.Muted);
            _progress = ProphecyView.Label(Button.transform, "", 22, ProphecyView.Cyan);
            _counts = ProphecyView.Label(Button.transform, "", 22, Color.white);
            _track = ProphecyView.Box(Button.transform, "Charge track",
                new Color(.025f, .035f, .06f, .95f)).GetComponent<Image>();
            _fill = ProphecyView.Box(Button.transform, "Charge progress", ProphecyView.Cyan).GetComponent<Image>();
        }

        internal void Layout(ProphecyPanelLayout frame) =>
            Layout(frame.CardX(Slot), ProphecyPanelLayout.CardY(Slot), frame.CardWidth);

        internal void LayoutStatus() =>
            Layout(ProphecyStatusLayout.CardX(Slot), ProphecyPanelLayout.CardY(Slot),
                350f);

        /// <summary>
        /// The card is 390 tall. The lens icon sits at the right edge with a 14-unit gap, and
        /// _width is stored for the fill calculations in Paint.
        /// </summary>
        private void Layout(float x, float y, float width)
        {
            _width = width;
            const float iconSide = 56, actionSide = iconSide, actionGap = 14;
            float iconX = width - iconSide - actionGap;
            ProphecyView.Place((RectTransform)Button.transform, x, y, width, 390);
            ProphecyView.Place(_title.rectTransform, 18, 12, width - 36, 36);
            ProphecyView.Place(_reward.rectTransform, 12, 54, 170, 170);
            ProphecyView.Place(_lens.rectTransform, iconX, 84, actionSide, actionSide);
            ProphecyView.Place(_marker.rectTransform, iconX - 10, 148, 70, 28);
            ProphecyView.Place(_trigger.rectTransform, 18, 240, width - 36, 52);
            ProphecyView.Place(_track.rectTransform, 18, 296, width - 36, 8);
            ProphecyView.Place(_fill.rectTransform, 18, 296, 0, 8);
            ProphecyView.Place(_progress.rectTransform, 18, 308, width - 36, 26);
            ProphecyView.Place(_counts.rectTransform, 18, 336, width - 36, 52);
        }

        /// <summary>
        /// Locked slots show unlock progress toward SlotUnlockFavor. Unlocked slots show the
        /// equipped pair and its charge progress, or an empty prompt when nothing is equipped.
        /// </summary>
        internal void Paint(ProphecyProgress state)
        {
            _title.text = L.Format("{0}  {1}", Slot + 1,
                L.Text(Beyond.Core.ProphecyCatalogue.SlotNames[Slot]));
            ProphecySelection selection = state.Slots[Slot];
            ProphecyRecipe selected = state.SelectedRecipe(Slot);
            bool equipped = selection.RewardId.Length != 0;
            bool available = state.IsSlotUnlocked(Slot);
            Button.interactable = available && !ProphecyView._readOnly;
            _lens.gameObject.SetActive(available);
            if (!available)
            {
                // The unlock threshold is in whole Favor, so it is multiplied by 10000 to compare
                // with units. For example, an unlock at 500 with 2,500,000 units fills half the
                // bar.
                long unlock = ProphecyCatalogue.SlotUnlockFavor(Slot);
                _outline.enabled = false;
                _marker.gameObject.SetActive(false);
                _reward.sprite = ProphecyView.Icons.Get("locked");
                _reward.color = ProphecyView.Muted;
                _trigger.text = L.Format(
                    "Unlocks at {0}\nlifetime Favor",
                    unlock.ToString("N0", CultureInfo.InvariantCulture));
                _fill.rectTransform.sizeDelta = new Vector2(
                    (_width - 36) * (float)((double)state.LifetimeFavorUnits / (unlock * 10000L)), 8);
                _progress.text = L.Format(
                    "{0} Favor",
                    L.Format("{0}{1}", ProphecyView.Threshold(state.LifetimeFavorUnits) + " / ",
                        unlock.ToString("N0", CultureInfo.InvariantCulture)));
                _counts.text = equipped ? L.Text("Saved progress paused") : "";
                ProphecyView.SetHelp(Button,
                    L.Format("{0} · Locked", L.Text(Beyond.Core.ProphecyCatalogue.SlotNames[Slot])),
                    L.Resolve(LocalizedProphecyDisplay.Tooltip(state, Slot)));
                return;
            }
            ProphecyDefinition reward = equipped
                ? ProphecyCatalogue.Reward(selection.RewardId) : null;
            // Only the card being edited is outlined, and never in status mode.
            _outline.enabled = !ProphecyView._readOnly && Slot == ProphecyView._slot;
            _reward.sprite = ProphecyView.Icons.Get(reward?.IconId ?? "favor");
            _reward.color = equipped ? Color.white : new Color(1, 1, 1, .3f);
            _lens.sprite = ProphecyView.Icons.Get(
                Beyond.Core.ProphecyCatalogue.Lens(selection.LensId).IconId);
            _lens.color = equipped ? Color.white : new Color(1, 1, 1, .3f);
            // The "Legacy" marker appears only when the equipped reward is no longer selectable in
            // the picker.
            _marker.gameObject.SetActive(reward?.Selectable == false);
            _trigger.text = L.Resolve(LocalizedProphecyDisplay.Trigger(
                Slot, selection.LensId));
            int required = Beyond.Core.ProphecyLensRules.RequiredCount(Slot, selection.LensId);
            // The fallback cost of 1 is never shown, because charge and labels are used only when
            // a target is equipped.
            long cost = equipped
                ? Beyond.Core.ProphecyCatalogue.ChargeCost(
                    selection.RewardId, selection.LensId)
                : 1;
            decimal charge = equipped ? ProphecyPanelLayout.ChargePercentage(
                    selected.ProgressUnits, selected.Remainder, 10000, cost) : 0;
            // Charge is a percentage, so 40% fills 0.4 of the track width (card width minus 36).
            _fill.rectTransform.sizeDelta = new Vector2(
                equipped ? (_width - 36) * (float)((charge) / 100m) : 0, 8);
            _progress.text = !equipped
                ? ProphecyView._readOnly
                    ? L.Text("No target equipped") : L.Text("Choose a target")
                : L.Format("Charge {0}", ProphecyPanelLayout.ChargePercentLabel(
                    selected.ProgressUnits, selected.Remainder, 10000, cost));
            // Slot 0 shows only its charge count; the other slots add "· counter/required" from
            // the lens rules.
            _counts.text = !equipped
                ? "" : L.Format("{0}{1}\n{2}",
                    L.Format("{0} charges", selected?.Charges ?? 0),
                    Slot == 0
                        ? "" : " · " + (selected?.Counter ?? 0) + "/" + required,
                    ProphecyView.ChargeCostLabel(selection.RewardId, selection.LensId));
            ProphecyView.SetHelp(Button, equipped
                ? L.Format("{0} / {1}", L.Text(reward.Name),
                    L.Text(ProphecyCatalogue.Lens(selection.LensId).Name))
                : L.Text(ProphecyCatalogue.SlotNames[Slot]),
                (equipped ? ProphecyView.ChargeCostLabel(
                    selection.RewardId, selection.LensId) + " · " + L.Text(ChargeCostHelp) + "\n" : "")
                + LocalizedProphecyDisplay.Tooltip(state, Slot));
        }
    }

    /// <summary>
    /// One lens on the lifetime rail. Clicking it sets the draft lens; its tooltip shows the unlock
    /// threshold and why it cannot be used.
    /// </summary>
    private sealed class LensNode
    {
        internal readonly int Index;
        internal readonly ProphecyDefinition Definition;
        internal readonly Button Button;
        private readonly Text _threshold;
        private readonly Image _connector, _icon;

        internal LensNode(int index, ProphecyDefinition definition, Transform parent)
        {
            Index = index;
            Definition = definition;
            _connector = ProphecyView.Box(parent, "Lens connector " + definition.Id, ProphecyView.Gold).GetComponent<Image>();
            Button = ProphecyView.IconButton(parent, definition.IconId, () =>
                {
                    ProphecyView.CloseSaved();
                    ProphecyView._lens = definition.Id;
                    ProphecyView.ContextChanged();
                });
            _icon = Button.GetComponentsInChildren<Image>(true).First(image =>
                image.name.StartsWith("Prophecy icon ", StringComparison.Ordinal));
            // The threshold text is fixed when the node is built, since CostUnits comes from the
            // catalogue definition.
            _threshold = ProphecyView.Label(parent, L.Resolve(ProphecyView.ShortThreshold(definition.CostUnits)), 22, ProphecyView.Muted);
            _threshold.alignment = TextAnchor.MiddleCenter;
        }

        internal void Layout(ProphecyPanelLayout frame)
        {
            // Converts panel coordinates to the rail box's local space by subtracting RailX.
            float x = frame.LensX(Index) - frame.RailX;
            float fill = (float)Beyond.Core.ProphecyLensRules.TrackPosition(Definition.CostUnits);
            // Subtracting 165 (the rail box's top in Fit) makes LensY relative to the rail box.
            float y = ProphecyPanelLayout.LensY(fill) - 165;
            const float side = 56;
            ProphecyView.LayoutSquare(Button, x, y, side);
            ProphecyView.Place(_threshold.rectTransform, frame.LensLabelX(Index) - frame.RailX,
                y - 4, 52, 26);
            // Even-indexed nodes connect from their right edge to the track's left edge (150 −
            // 11); odd-indexed nodes connect from the track's right edge to their left edge. The
            // line is 2 tall, centred on the 56-unit node.
            float railCenter = 150;
            float from = Index % 2 == 0 ? x + side : railCenter + 11;
            float to = Index % 2 == 0 ? railCenter - 11 : x;
            ProphecyView.Place(_connector.rectTransform, from, y + 28 - 1,
                to - from, 2);
        }

        /// <summary>
        /// Clickable only when the lens is unlocked, is not held by another slot ("clear" exempt),
        /// and the slot being edited is unlocked and allows the lens. The tooltip names the first
        /// of those reasons that applies.
        /// </summary>
        internal void Paint(ProphecyProgress state)
        {
            string id = Definition.Id;
            bool unlocked = state.Unlocks.Contains(id);
            bool otherSlot = id != "clear" && state.Slots.Where(
                (_, slot) => slot != ProphecyView._slot).Any(selection => selection.LensId == id);
            bool slotCompatible = state.IsSlotUnlocked(ProphecyView._slot)
                && Beyond.Core.ProphecyLensRules.Allowed(
                    ProphecyView._slot, id);
            Button.interactable = unlocked && !otherSlot && slotCompatible;
            ProphecyView.Tint(Button, ProphecyView._lens == id);
            _icon.color = unlocked ? Color.white : new Color(.55f, .55f, .65f, .58f);
            _threshold.color = unlocked ? ProphecyView.Gold : ProphecyView.Muted;
            string state_ = unlocked ? L.Text("Unlocked.") : L.Text("Locked.");
            ProphecyView.SetHelp(Button, L.Resolve(Definition.Name),
                L.Format("Unlock: {0} lifetime Favor. {1} {2}{3}",
                    ProphecyView.Threshold(Definition.CostUnits), state_,
                    Integration.ProphecyRewards.LensDescription(ProphecyView._reward, id),
                    otherSlot ? L.Text(" Already in another slot.")
                        : !slotCompatible ? L.Text(" Cannot equip in this slot.") : ""));
        }
    }
}
