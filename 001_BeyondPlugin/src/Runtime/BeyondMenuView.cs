/*
 * Builds and drives a Unity UI overlay for choosing a numbered challenge floor (0–20) or an Astral
 * Rift tier, with entry cost, rewards, character records, and a settings sub-panel for difficulty,
 * minimap, chat, Atlas reset, progress wipe and transaction dismissal. The constructor creates
 * every GameObject once and leaves the panel hidden. Update then runs with the current TrialState:
 * it shows or hides, scales the panel, works out which buttons may act, and hands off to
 * PaintFloor or PaintRift depending on whether Rift mode is shown. While shown, it hides native
 * inventory panels and restores them on Hide or Dispose. Cached tuple keys skip rewriting
 * unchanged labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.World;
using Beyond.Plugin.Integration;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Owns every GameObject it creates under the parent; Dispose hides the view, restores borrowed
    /// inventory UI, then destroys the root panel. Most handlers read state set during the previous
    /// Update call, so Update must keep running while the view is visible.
    /// </summary>
    internal sealed class BeyondMenuView : IDisposable
    {
        /// <summary>
        /// Shared palette: Gold for headings and the selected difficulty, Muted for secondary text,
        /// and the near-opaque Ink for the main panel, the settings panel and all three
        /// confirmation boxes.
        /// </summary>
        private static readonly Color Gold = new Color(0.88f, 0.73f, 0.43f);
        private static readonly Color Muted = new Color(0.69f, 0.69f, 0.79f);
        private static readonly Color Ink = new Color(0.045f, 0.047f, 0.08f, 0.98f);

        private readonly GameObject _panel;
        private readonly GameObject _confirmation;
        private UnityEngine.UI.Button _atlasReset;
        private UnityEngine.UI.Button _atlasResetConfirm;
        private UnityEngine.UI.Button _atlasResetCancel;
        private UnityEngine.UI.Text _atlasResetReason;
        private UnityEngine.UI.Text _atlasResetSummary;
        private UnityEngine.UI.Text _atlasResetStatus;
        private GameObject _atlasResetConfirmation;
        /// <summary>
        /// Non-null only between a successful AtlasAllocationReset.Prepare and the next
        /// ClearAtlasResetConfirmation. ApplyAtlasReset does nothing without it, and the confirm
        /// button is disabled while it is null.
        /// </summary>
        private AtlasAllocationReset.Draft _atlasResetDraft;
        private string _atlasResetMessage = "";
        /// <summary>
        /// Text of the last exception logged for the Atlas reset. LogAtlasResetError skips an
        /// identical message, so an error repeated every frame from AtlasResetBlockReason logs
        /// once. Clearing it in ClearAtlasResetConfirmation lets the same error log again on a
        /// later attempt.
        /// </summary>
        private string _atlasResetLoggedError = "";
        /// <summary>
        /// Owner, character ID and world ID captured when the draft is prepared.
        /// AtlasResetOwnerCurrent requires all three to still match before a prepared draft may be
        /// applied.
        /// </summary>
        private Player _atlasResetOwner;
        /// <summary>
        /// Last player and world seen by RefreshAtlasReset. They are tracked separately from the
        /// draft owner, so any switch of character or world closes an open Atlas confirmation even
        /// when no draft exists.
        /// </summary>
        private Player _atlasResetContextOwner;
        private long _atlasResetCharacter;
        private long _atlasResetWorld;
        private long _atlasResetContextCharacter;
        private long _atlasResetContextWorld;
        /// <summary>
        /// Set once Apply returns without throwing. From then on the status adds a note that
        /// closing does not cancel, and the cancel button reads Close.
        /// </summary>
        private bool _atlasResetStarted;
        private readonly UnityEngine.UI.Button _open, _confirm, _finalConfirm, _cancelPreparation, _trader, _activeProphecies;
        private readonly UnityEngine.UI.Text _cost, _costHeading, _entryNote, _funding, _reward, _rewardHint, _status, _bank, _feedback, _title;
        private readonly UnityEngine.UI.Text _dropLeft, _dropRight, _since, _bossProgress, _traderLabel, _openLabel;
        /// <summary>
        /// Floor buttons, labels and frames are indexed by floor number, 0 through 20, so the
        /// arrays hold 21 entries each.
        /// </summary>
        private readonly UnityEngine.UI.Button[] _floors = new UnityEngine.UI.Button[21];
        private readonly UnityEngine.UI.Text[] _floorLabels = new UnityEngine.UI.Text[21];
        private readonly MenuChoiceFrame[] _floorFrames = new MenuChoiceFrame[21];
        private readonly RectTransform _root;
        private readonly Action<int> _start;
        /// <summary>
        /// _canAct and _canReset are recomputed on every visible Update and then read by button
        /// handlers. _disposed makes Update and Dispose do nothing after disposal.
        /// </summary>
        private bool _active, _craftingVisible, _infoVisible, _infoPanelVisible, _canAct, _canReset, _disposed;
        /// <summary>
        /// readOnly value from the previous Update. Comparing it with the new value detects
        /// entering and leaving read-only mode, so the browsed floor can be saved and restored.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// _rewardFloor starts at -1, which no floor index equals, so the first PaintFloor builds
        /// the reward previews. ChangeContext and a switch between floor and Rift views reset it to
        /// -1 to force a rebuild.
        /// </summary>
        private int _rewardFloor = -1, _rewardBest = -2, _floor, _browseFloor;
        private bool _rewardShared;
        /// <summary>
        /// Unscaled time before which the entry diagnostic is not rebuilt; it advances by five
        /// seconds per log check.
        /// </summary>
        private float _nextEntryDiagnostic;
        /// <summary>
        /// Each nullable key holds the inputs last used to write a label. Null means never written,
        /// so the first visible Update always paints the text. Each key includes the L revision so
        /// a revision change repaints it.
        /// </summary>
        private (int floor, long deaths, long bosses, int revision)? _recordsTextKey;
        private (int balance, int carried, int revision)? _bankTextKey;
        private (string since, int revision)? _sinceTextKey;
        private (bool tracked, int tier, bool locks, int revision)? _bossTextKey;
        private (bool travel, int floor, int cost, int revision)? _traderTextKey;
        /// <summary>
        /// Reference to the culture NumberFormatInfo used on the last frame. A different instance
        /// means "N0" formatted numbers must be rebuilt.
        /// </summary>
        private NumberFormatInfo _numberFormat;
        private string[] _drops = Array.Empty<string>();
        private string _lastEntryDiagnostic = "";
        /// <summary>
        /// Starts at -1 so the first Update counts as a revision change and rewrites all 21 floor
        /// labels.
        /// </summary>
        private int _languageRevision = -1;
        /// <summary>
        /// Native inventory state borrowed while the menu is visible. The panel flags and the
        /// equipment CanvasGroup values are captured first so RestoreNativePanels can put back
        /// exactly what was there.
        /// </summary>
        private InventoryGui _inventory;
        private GameObject _equipment;
        private CanvasGroup _equipmentGroup;
        private bool _ownsEquipmentGroup, _equipmentInteractable, _equipmentRaycasts;
        private float _equipmentAlpha;
        /// <summary>
        /// Reused four-element buffer for RectTransform.GetWorldCorners, filled on each frame the
        /// inventory is visible.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        // Astral Rift choice and summary.
        private UnityEngine.UI.Button _earlyRift, _riftSelect, _numberedFloors;
        /// <summary>
        /// Rift tier buttons 1 through 10 are stored at index rank minus one. Tier 0 has its own
        /// Early button and frame.
        /// </summary>
        private readonly UnityEngine.UI.Button[] _riftRanks = new UnityEngine.UI.Button[10];
        private MenuChoiceFrame _earlyRiftFrame;
        private readonly MenuChoiceFrame[] _riftRankFrames = new MenuChoiceFrame[10];
        private GameObject _riftSummary;
        private UnityEngine.UI.Text _riftSnapshotHeading, _riftDifficultyHeading, _riftBenefitsHeading, _riftChoiceStatus, _riftObjective;
        private UnityEngine.UI.Text _riftDifficulty, _riftBenefits, _riftWarm, _riftRequirements;
        /// <summary>
        /// Selected Rift tier when no Rift plan exists yet; 0 means the Early tier. PaintRiftChoice
        /// lowers it to the highest unlocked tier.
        /// </summary>
        private int _riftRank = 1;
        /// <summary>
        /// _riftMode is the user's choice between floors and Rifts. _showRift is the effective
        /// view, which an active Rift marker or local preparation can force. _contextChanged is set
        /// by ChangeContext and consumed by the next Update.
        /// </summary>
        private bool _riftMode, _showRift, _contextChanged;
        /// <summary>
        /// Message text captured at the first Update after a selection change. While the incoming
        /// message still equals it, Update blanks it, so a notice from before the click is not
        /// shown against the new selection.
        /// </summary>
        private string _contextMessage = "";

        // Personal presentation settings.
        private GameObject _mapSettings;
        private UnityEngine.UI.Text _mapSize, _mapOpacity, _resetReason;
        private UnityEngine.UI.Button _reset, _sizeDown, _sizeUp, _opacityDown, _opacityUp;
        /// <summary>
        /// -1 forces the first RefreshMapSettings with the settings open to write the size and
        /// opacity labels and button states.
        /// </summary>
        private int _shownSize = -1, _shownOpacity = -1;
        private UnityEngine.UI.Button _settingsButton, _settingsBack;
        private UnityEngine.UI.Button _chatAvailability;
        private UnityEngine.UI.Text _chatAvailabilityText;
        /// <summary>
        /// CanvasGroup on the main panel. It is turned off while settings are open so the floor
        /// board cannot take input. The settings panel and the confirmation boxes set
        /// ignoreParentGroups to stay usable.
        /// </summary>
        private CanvasGroup _menuInteraction;

        // Difficulty selection.
        private readonly UnityEngine.UI.Button[] _difficultyButtons = new UnityEngine.UI.Button[4];
        private UnityEngine.UI.Text _difficultyInfo;
        /// <summary>
        /// -2 means not yet painted and is distinct from -1, the key RefreshDifficulty uses when no
        /// difficulty is known.
        /// </summary>
        private int _shownDifficulty = -2;
        private bool _shownDifficultyHost;

        // Transaction recovery.
        private GameObject _dismissalConfirmation;
        private UnityEngine.UI.Button _dismissal, _dismissalConfirm;
        private UnityEngine.UI.Text _dismissalReason;

        /// <summary>
        /// Must run after _mapSettings exists, because the reset button and its reason label are
        /// placed on it. The confirmation box is a child of the main panel instead, so it can cover
        /// the whole settings area.
        /// </summary>
        private void BuildAtlasReset()
        {
            _atlasReset = ButtonAt(_mapSettings.transform, L.Text("Reset Atlas"), 120, 646, 360, 48,
                ShowAtlasResetConfirmation);
            _atlasResetReason = Label(_mapSettings.transform, "", 520, 636, 550, 76, 20, Muted, false);

            _atlasResetConfirmation = Box(_panel.transform, "Confirm Atlas reset", 240, 210,
                700, 510, Ink);
            Border(_atlasResetConfirmation);
            // ignoreParentGroups keeps this box clickable while the main panel's CanvasGroup is
            // non-interactable during settings.
            _atlasResetConfirmation.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            Label(_atlasResetConfirmation.transform, L.Text("RESET ATLAS ALLOCATIONS?"), 28, 26, 644, 45,
                30, Gold, true);
            _atlasResetSummary = Label(_atlasResetConfirmation.transform, "", 28, 90, 644, 154,
                24, Color.white, false);
            Label(_atlasResetConfirmation.transform,
                L.Text("The current layout will be discarded. Reallocate your points afterward. There is no in-game undo.\n\nRift tiers, other progress, bank and items stay."),
                28, 256, 644, 112, 21, Muted, false);
            _atlasResetStatus = Label(_atlasResetConfirmation.transform, "", 28, 374, 644, 60,
                20, Muted, false);
            // Best-fit between 16 and 20 points lets a long block reason plus the "will not
            // cancel" line fit the 60-pixel status area.
            _atlasResetStatus.resizeTextForBestFit = true;
            _atlasResetStatus.resizeTextMinSize = 16;
            _atlasResetStatus.resizeTextMaxSize = 20;
            _atlasResetConfirm = ButtonAt(_atlasResetConfirmation.transform,
                L.Text("Reset Atlas for free"), 338, 448, 334, 48, ApplyAtlasReset);
            _atlasResetCancel = ButtonAt(_atlasResetConfirmation.transform, L.Text("Cancel"),
                28, 448, 280, 48, ClearAtlasResetConfirmation);
            // Starts hidden; ShowAtlasResetConfirmation activates it only after a draft is
            // prepared.
            _atlasResetConfirmation.SetActive(false);
        }

        /// <summary>
        /// An empty string means the reset is allowed; any other text is a reason to show. An
        /// exception is logged through the dedupe path and turned into a non-empty message, so
        /// callers treat a failure as blocked.
        /// </summary>
        private string AtlasResetBlockReason()
        {
            try
            {
                return AtlasAllocationReset.BlockReason(Player.m_localPlayer);
            }
            catch (Exception exception)
            {
                LogAtlasResetError(exception);
                return L.Text("Atlas data is unavailable. See the log for details.");
            }
        }

        /// <summary>
        /// Runs only while settings are open and nothing blocks the reset. Prepare runs before
        /// anything else changes. If it throws, the other confirmations stay as they were, and
        /// AtlasResetFailed writes to the settings reason label because this box is still hidden.
        /// </summary>
        private void ShowAtlasResetConfirmation()
        {
            if (!_mapSettings.activeSelf || AtlasResetBlockReason().Length != 0) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            try
            {
                // Closing the progress-wipe and dismissal confirmations after a successful Prepare
                // keeps one overlay at a time. Both calls re-enable the settings group, which is
                // then turned off again below.
                var draft = AtlasAllocationReset.Prepare(player);
                SetResetConfirmation(false);
                SetDismissalConfirmation(false);
                _atlasResetDraft = draft;
                _atlasResetOwner = player;
                _atlasResetCharacter = player.GetPlayerID();
                // World ID 0 is recorded when no ZNet instance exists. AtlasResetOwnerCurrent also
                // demands a live ZNet, so such a draft can never be applied and the next check
                // clears it.
                _atlasResetWorld = ZNet.instance == null ? 0 : ZNet.instance.GetWorldUID();
                _atlasResetMessage = "";
                _atlasResetStarted = false;
                // Restores the Cancel label that RefreshAtlasReset may have changed to Close after
                // an earlier started reset.
                _atlasResetCancel.GetComponentInChildren<UnityEngine.UI.Text>().text = L.Text("Cancel");
                _atlasResetSummary.text = L.Format(
                    "Unallocate every Atlas node for free, including nodes from an older tree.\n\nAll {0} earned Atlas points will be available again.",
                    draft.Points);
                _atlasResetStatus.text = "";
                _atlasResetConfirmation.SetActive(true);
                // Moving the box to last sibling draws it above the settings panel and the other
                // overlays that share the main panel.
                _atlasResetConfirmation.transform.SetAsLastSibling();
                _mapSettings.GetComponent<CanvasGroup>().interactable = false;
                EventSystem.current?.SetSelectedGameObject(_atlasResetConfirm.gameObject);
            }
            catch (Exception exception)
            {
                AtlasResetFailed(exception);
            }
        }

        /// <summary>
        /// Checks run in order: a draft must exist and the box must be open; the captured owner
        /// must still be current, or everything is cleared; a new block reason is shown in the
        /// status line while the box stays open. Only then does Apply run.
        /// </summary>
        private void ApplyAtlasReset()
        {
            if (_atlasResetDraft == null || !_atlasResetConfirmation.activeSelf) return;
            if (!AtlasResetOwnerCurrent()) { ClearAtlasResetConfirmation(); return; }
            var blocked = AtlasResetBlockReason();
            if (blocked.Length != 0)
            {
                _atlasResetStatus.text = L.Resolve(blocked);
                return;
            }
            try
            {
                // If Apply throws, _atlasResetStarted keeps its previous value and the failure
                // text goes to the status line of the still-open box.
                AtlasAllocationReset.Apply(_atlasResetDraft);
                _atlasResetStarted = true;
                // A draft that completes synchronously closes the box at once. Otherwise the wait
                // message stays up, and RefreshAtlasReset closes the box on a later frame once
                // Completed turns true. The success message is set after the clear because the
                // clear empties _atlasResetMessage.
                if (_atlasResetDraft.Completed)
                {
                    ClearAtlasResetConfirmation();
                    _atlasResetMessage = L.Text("Atlas reset saved. All earned points are available to allocate.");
                }
                else _atlasResetMessage = L.Text("Saving Atlas. Please wait.");
                // Repaints the button state and status text in the same frame instead of waiting
                // for the next Update.
                RefreshAtlasReset();
            }
            catch (Exception exception) { AtlasResetFailed(exception); }
        }

        /// <summary>
        /// All four conditions must hold. A different Player instance fails even if it reports the
        /// same player ID, and a missing ZNet instance always fails.
        /// </summary>
        private bool AtlasResetOwnerCurrent() =>
            _atlasResetOwner != null && ReferenceEquals(_atlasResetOwner, Player.m_localPlayer) &&
            _atlasResetOwner.GetPlayerID() == _atlasResetCharacter &&
            ZNet.instance != null && ZNet.instance.GetWorldUID() == _atlasResetWorld;

        /// <summary>
        /// Writes the failure text into whichever label is visible: the status line inside an open
        /// box, or the reason beside the settings button.
        /// </summary>
        private void AtlasResetFailed(Exception error)
        {
            LogAtlasResetError(error);
            _atlasResetMessage = L.Text("Atlas reset is not confirmed. See the log for details, then retry when ready.");
            if (_atlasResetConfirmation.activeSelf) _atlasResetStatus.text = _atlasResetMessage;
            else _atlasResetReason.text = _atlasResetMessage;
        }

        /// <summary>
        /// Compares the full exception text, stack trace included, with the last one logged, so
        /// only a new failure produces another warning.
        /// </summary>
        private void LogAtlasResetError(Exception error)
        {
            var message = error.ToString();
            if (_atlasResetLoggedError == message) return;
            _atlasResetLoggedError = message;
            UnityEngine.Debug.LogWarning("Beyond Atlas allocation reset: " + message);
        }

        /// <summary>
        /// Runs on every visible Update. It clears the confirmation when the character or world
        /// changes, closes it when settings are hidden or the owner no longer matches, and turns a
        /// completed draft into the saved message. When settings are open it also repaints buttons
        /// and text.
        /// </summary>
        private void RefreshAtlasReset()
        {
            var player = Player.m_localPlayer;
            long character = player == null ? 0L : player.GetPlayerID();
            long world = ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID();
            // On the first call the stored context is null, 0 and 0. With no player and no ZNet
            // that matches, so nothing is cleared; any real player or world counts as a change.
            if (!ReferenceEquals(_atlasResetContextOwner, player) ||
                _atlasResetContextCharacter != character || _atlasResetContextWorld != world)
            {
                ClearAtlasResetConfirmation();
                _atlasResetContextOwner = player;
                _atlasResetContextCharacter = character;
                _atlasResetContextWorld = world;
            }
            // A confirmation can outlive its context, for example when settings close or the local
            // player object is replaced. Clearing it here keeps a stale draft from being applied
            // later.
            if (_atlasResetConfirmation.activeSelf &&
                (!_mapSettings.activeSelf || !AtlasResetOwnerCurrent()))
                ClearAtlasResetConfirmation();
            // Completion is polled here because Apply may finish after the click. The success
            // message is written after the clear, since the clear resets the message.
            if (_atlasResetConfirmation.activeSelf && _atlasResetDraft?.Completed == true)
            {
                ClearAtlasResetConfirmation();
                _atlasResetMessage = L.Text("Atlas reset saved. All earned points are available to allocate.");
            }
            // Label and button work is skipped while settings are hidden; the checks above still
            // run so a hidden confirmation cannot linger.
            if (!_mapSettings.activeSelf) return;
            var blocked = AtlasResetBlockReason();
            _atlasReset.interactable = blocked.Length == 0;
            // Confirm needs both an empty block reason and a prepared draft, so it stays disabled
            // after the box has been cleared.
            _atlasResetConfirm.interactable = blocked.Length == 0 && _atlasResetDraft != null;
            // Priority of the text beside the button: a block reason, then any pending or result
            // message, then the default help text.
            _atlasResetReason.text = blocked.Length != 0 ? L.Resolve(blocked) :
                _atlasResetMessage.Length != 0 ? _atlasResetMessage :
                L.Text("Return all allocated Atlas points for free.\nEarned points and Rift tiers stay.");
            if (_atlasResetConfirmation.activeSelf)
            {
                // Inside the box a block reason replaces the progress message, and once the reset
                // has started a line is appended saying that closing will not cancel it.
                var status = blocked.Length == 0 ? _atlasResetMessage : L.Resolve(blocked);
                _atlasResetStatus.text = _atlasResetStarted
                    ? L.Format("{0}\nClosing this warning will not cancel the confirmed reset.", status)
                    : status;
                _atlasResetCancel.GetComponentInChildren<UnityEngine.UI.Text>().text = _atlasResetStarted
                    ? L.Text("Close") : L.Text("Cancel");
            }
        }

        /// <summary>
        /// Can run before construction finishes and during disposal, so every GameObject is
        /// null-checked. It drops the draft, owner and messages. Callers that want a result message
        /// must set it after this call.
        /// </summary>
        private void ClearAtlasResetConfirmation()
        {
            var wasShown = _atlasResetConfirmation != null && _atlasResetConfirmation.activeSelf;
            if (_atlasResetConfirmation != null) _atlasResetConfirmation.SetActive(false);
            _atlasResetDraft = null;
            _atlasResetOwner = null;
            _atlasResetCharacter = _atlasResetWorld = 0L;
            _atlasResetStarted = false;
            _atlasResetMessage = "";
            _atlasResetLoggedError = "";
            // Re-enables the settings panel only if neither the progress-wipe nor the dismissal
            // confirmation is still open, because either one keeps it locked.
            if (_mapSettings != null)
                _mapSettings.GetComponent<CanvasGroup>().interactable =
                    (_confirmation == null || !_confirmation.activeSelf) &&
                    (_dismissalConfirmation == null || !_dismissalConfirmation.activeSelf);
            // Focus goes back to the Reset Atlas button only when a visible box was closed and
            // settings are still on screen, so silent clears leave the current selection alone.
            if (wasShown && _mapSettings != null && _mapSettings.activeInHierarchy)
                EventSystem.current?.SetSelectedGameObject(_atlasReset.gameObject);
        }

        /// <summary>
        /// Builds the whole view in one pass. BuildMapSettings runs early because later lambdas and
        /// BuildAtlasReset need _mapSettings and _menuInteraction. The wipe confirmation is created
        /// last, so it is a later sibling and draws above the board. The panel is hidden at the
        /// end; Update makes it visible.
        /// </summary>
        public BeyondMenuView(Transform parent, Action<int> start, Action close, Action reset,
            Action cancelPreparation)
        {
            _start = start;
            _root = (RectTransform)parent;
            // The 1184 × 936 size is the design size that Update divides by to compute the scale.
            _panel = Box(parent, "Beyond menu", 0, 0, 1184, 936, Ink);
            // Keep the original work area, but vertically center the whole menu.
            ((RectTransform)_panel.transform).pivot = new Vector2(1f, 0.5f);
            Border(_panel);

            // A restrained decorative seal behind the menu. Kept faint so the
            // existing controls remain the clear focus.
            var sigil = new GameObject("Celestial seal", typeof(RectTransform), typeof(CelestialSigil));
            sigil.transform.SetParent(_panel.transform, false);
            var sigilRect = (RectTransform)sigil.transform;
            sigilRect.anchorMax = sigilRect.anchorMin = new Vector2(0.5f, 0.5f);
            sigilRect.anchoredPosition = new Vector2(-160, 20);
            sigilRect.sizeDelta = new Vector2(700, 700);
            sigil.GetComponent<CelestialSigil>().color = new Color(0.6f, 0.4f, 0.85f, 0.08f);
            // raycastTarget off keeps the faint seal from catching clicks meant for the controls
            // drawn over it.
            sigil.GetComponent<CelestialSigil>().raycastTarget = false;

            Label(_panel.transform, L.Text("B E Y O N D"), 27, 20, 760, 56, 46, Gold, true);
            Label(_panel.transform, L.Text("THE VEIL BETWEEN WORLDS"), 30, 78, 760, 25, 17, Muted);
            ButtonAt(_panel.transform, L.Text("Close"), 1020, 28, 136, 42, close);
            // Ignored while the wipe confirmation is open; otherwise it asks the client, if one
            // exists, to open the prophecy view.
            _activeProphecies = ButtonAt(_panel.transform,
                L.Text("Active Prophecies"), 808, 78, 352, 34, () =>
                {
                    if (!_confirmation.activeSelf)
                        BeyondPlugin.Instance?.Runtime?.Client?.OpenActiveProphecies();
                });
            // Creates the settings panel, its overlays and _menuInteraction before the floor board
            // is built.
            BuildMapSettings();

            var menu = Box(_panel.transform, "Challenge floors", 24, 124, 760, 772,
                new Color(0.08f, 0.08f, 0.13f, 0.86f));
            Border(menu);
            Label(menu.transform, L.Text("CHALLENGE FLOORS"), 18, 14, 475, 35, 28, Gold, true);
            _bossProgress = Label(menu.transform, L.Text("Waiting for character progression…"),
                18, 51, 720, 44, 16, Muted);
            // Three columns of seven. Column is floor / 7 and row is floor % 7, so floor 9 lands
            // in column 1 at x = 18 + 244 = 262 and row 2 at y = 100 + 2 × 48 = 196.
            for (var floor = 0; floor <= 20; floor++)
            {
                // Copies the loop variable so each click handler keeps its own floor number.
                var index = floor;
                var button = ButtonAt(menu.transform,
                    L.Format("{0} [{1}]", L.Text(FloorCatalog.Name(floor)), floor),
                    18 + (floor / 7) * 244, 100 + (floor % 7) * 48, 234, 42,
                    () => { _floor = index; _riftMode = false; ChangeContext(); });
                // Best-fit 14 to 20 points lets long floor names with their "[n]" suffix fit the
                // 234-pixel buttons.
                var text = button.GetComponentInChildren<UnityEngine.UI.Text>();
                _floorLabels[floor] = text;
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 14;
                text.resizeTextMaxSize = 20;
                _floors[floor] = button;
                // The frame shows earned and selected states, which Update sets for each floor.
                _floorFrames[floor] = MenuChoiceFrame.Attach(button);
            }

            _title = Label(menu.transform, "", 18, 440, 720, 36, 28, Gold, true);
            var costPanel = Box(menu.transform, "Entry cost", 18, 486, 238, 212,
                new Color(0.11f, 0.10f, 0.14f, 0.96f));
            Border(costPanel);
            _costHeading = Label(costPanel.transform, L.Text("ENTRY COST"), 12, 10, 214, 28,
                20, Gold);
            _cost = Label(costPanel.transform, "", 12, 44, 214, 30, 20, Color.white);
            // Funding text is written by PaintFloor or PaintRift as the bank and carried split of
            // the entry cost.
            _funding = Explanation(costPanel.transform, "", 12, 83, 214, 58);
            _entryNote = Explanation(costPanel.transform,
                L.Text("(Only the opener pays;\nfriends enter free.)"), 12, 150, 214, 52);

            var rewardPanel = Box(menu.transform, "Rewards", 268, 486, 472, 212,
                new Color(0.08f, 0.12f, 0.14f, 0.96f));
            Border(rewardPanel);
            Label(rewardPanel.transform, L.Text("REWARDS"), 12, 10, 448, 28,
                20, new Color(0.55f, 0.83f, 0.75f));
            _reward = Label(rewardPanel.transform, "", 12, 40, 448, 28, 20, Color.white);
            _rewardHint = Explanation(rewardPanel.transform, "", 12, 70, 448, 26);
            _dropLeft = Label(rewardPanel.transform, "", 12, 98, 218, 106, 18, Color.white);
            _dropRight = Label(rewardPanel.transform, "", 242, 98, 218, 106, 18, Color.white);
            foreach (var text in new[] { _dropLeft, _dropRight })
            {
                // These two reward previews each contain four rows. Reduce
                // only the preview text when needed so ordinary supported GUI
                // resolutions do not clip rows or obscure the board above.
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 15;
                text.resizeTextMaxSize = 18;
                // Label turns raycasts off by default, so it is turned back on here so the
                // UITooltip on each preview column can receive the pointer.
                text.raycastTarget = true;
                text.gameObject.AddComponent<UITooltip>();
            }

            _feedback = Explanation(menu.transform, "", 18, 712, 405, 50);

            // These controls are siblings of the floor board, fixed within the
            // browser window. Later portal/preparation panels take over the
            // lower left of the same board.
            _open = ButtonAt(menu.transform, L.Text("Open portal"), 455, 714, 285, 48, () =>
            {
                // Leaving an active Rift is checked before _canAct, so the player can leave even
                // while other actions are blocked; only an open wipe confirmation stops it.
                if (_showRift && (BeyondPlugin.Instance?.RiftWalk?.HasMarker ?? false) &&
                    !_confirmation.activeSelf)
                {
                    BeyondPlugin.Instance?.Runtime?.Client?.LeaveEndlessRift();
                    return;
                }
                // Any other use requires _canAct from the latest Update. It then starts the
                // selected Rift tier or hands the selected floor to the start callback.
                if (!_canAct || _confirmation.activeSelf) return;
                if (_showRift) { BeyondPlugin.Instance?.Runtime?.Client?.StartRift(_riftRank); return; }
                _start(_floor);
            });
            _openLabel = _open.GetComponentInChildren<UnityEngine.UI.Text>();
            // The same button cancels Rift or floor preparation depending on the view shown. It
            // sits where the feedback text sits, and the paint methods show one or the other.
            _cancelPreparation = ButtonAt(menu.transform, L.Text("Cancel preparation"),
                18, 714, 405, 48, () =>
                {
                    if (_showRift)
                        BeyondPlugin.Instance?.Runtime?.Client?.CancelRiftPreparation();
                    else cancelPreparation();
                });
            // Hidden until a paint method finds something to cancel.
            _cancelPreparation.gameObject.SetActive(false);

            // Persistent account facts live beside the menu, not inside the
            // location-specific floor box. They update from the server
            // snapshot on every open and after menu actions.
            var records = Box(_panel.transform, "Character records", 808, 124, 352, 340,
                new Color(0.09f, 0.08f, 0.15f, 0.96f));
            Border(records);
            Label(records.transform, L.Text("YOUR RECORDS"),
                18, 17, 316, 35, 28, Gold, true);
            _status = Label(records.transform, "", 18, 64, 316, 140, 22, Color.white);
            Explanation(records.transform, L.Text("(Named targets on Floors 15–20;\nyou must deliver the final hit.)"),
                18, 208, 316, 42);
            _bank = Label(records.transform, "", 18, 256, 316, 54, 22, Gold);
            _since = Explanation(records.transform, "", 18, 312, 316, 24);
            // The floor board is passed in so the Rift preview box can be placed over the
            // floor-button grid inside it.
            BuildRiftMenu(menu.transform);

            // The trader button both starts travel and, while travel is pending, cancels it;
            // Update changes its label. ChangeContext runs first so a message left from before the
            // click is suppressed.
            _trader = ButtonAt(_panel.transform, L.Text("Trader · complete Trial"), 826, 850, 316, 38, () =>
            {
                if (_confirmation.activeSelf) return;
                ChangeContext();
                BeyondPlugin.Instance?.Runtime?.Client?.TravelToTrader();
            });
            _traderLabel = _trader.GetComponentInChildren<UnityEngine.UI.Text>();
            _traderLabel.resizeTextForBestFit = true;
            _traderLabel.resizeTextMinSize = 16;
            _traderLabel.resizeTextMaxSize = 21;

            var barter = Label(_panel.transform,
                L.Text("New visits: solo clear profit for each eligible player, downed included. Payer's entry returns once within their payout."),
                28, 902, 1128, 28, 17, Muted);
            // Wrapping with best-fit 15 to 17 points keeps the long footer within one 28-pixel
            // band.
            barter.horizontalOverflow = HorizontalWrapMode.Wrap;
            barter.resizeTextForBestFit = true;
            barter.resizeTextMinSize = 15;
            barter.resizeTextMaxSize = 17;

            // Full progress-wipe confirmation, a child of the main panel. Its own CanvasGroup
            // ignores the parent group so it stays usable while the settings panel is open behind
            // it.
            _confirmation = Box(_panel.transform, "Confirm progress reset", 240, 190, 700, 550, Ink);
            Border(_confirmation);
            _confirmation.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            Label(_confirmation.transform, L.Text("WIPE ALL BEYOND PROGRESS?"), 28, 26, 644, 45,
                30, Gold, true);
            Label(_confirmation.transform,
                L.Text("For this character across all worlds:\n\n• Floor progress\n• Atlas points and allocations\n• Rift tiers\n• Statistics\n• Beyond coin bank\n• Prophecy Favor, lifetime and progress"),
                28, 88, 644, 290, 24, Color.white);
            Label(_confirmation.transform,
                L.Text("Carried coins and items stay. There is no in-game undo."),
                28, 391, 644, 44, 20, Muted);
            // Two-step confirmation: Reset and Confirm wipe share one rectangle. The first click
            // swaps their visibility, and only the second calls the reset callback. Both recheck
            // _canReset in case it turned false in between.
            _confirm = ButtonAt(_confirmation.transform, L.Text("Reset"), 365, 461, 300, 52, () =>
            {
                if (!_canReset) return;
                _confirm.gameObject.SetActive(false);
                _finalConfirm.gameObject.SetActive(true);
                EventSystem.current?.SetSelectedGameObject(_finalConfirm.gameObject);
            });
            _finalConfirm = ButtonAt(_confirmation.transform, L.Text("Confirm wipe"), 365, 461, 300, 52, () =>
            {
                if (!_canReset) return;
                // The box closes and focus returns before the reset callback runs, so the callback
                // sees the settings panel unlocked.
                SetResetConfirmation(false);
                reset();
            });
            // Hidden until the first step is clicked; SetResetConfirmation hides it again each
            // time the box opens.
            _finalConfirm.gameObject.SetActive(false);
            ButtonAt(_confirmation.transform, L.Text("Cancel"), 30, 461, 280, 52,
                () => SetResetConfirmation(false));
            _confirmation.SetActive(false);
            // The view starts invisible; the first Update with show true activates it.
            _panel.SetActive(false);
        }

        /// <summary>
        /// Creates a panel anchored and pivoted at its parent's top-left. y counts downward, so
        /// (24, 124) places the top-left corner 24 right and 124 below the parent's corner.
        /// </summary>
        private static GameObject Box(Transform parent, string name, float x, float y,
            float w, float h, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            go.GetComponent<Image>().color = color;
            return go;
        }

        private static void Border(GameObject go)
        {
            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0.64f, 0.49f, 0.25f, 0.75f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// Creates a text element through Jotunn's GUIManager at top-left coordinates like Box.
        /// Raycasts and rich text are off. L.Bind is given the original value, not the resolved
        /// string.
        /// </summary>
        private static UnityEngine.UI.Text Label(Transform parent, string value, float x, float y,
            float w, float h, int size, Color color, bool norse = false)
        {
            var gui = GUIManager.Instance;
            var component = gui.CreateText(L.Resolve(value), parent, new Vector2(0, 1), new Vector2(0, 1),
                Vector2.zero, norse ? gui.NorseBold : gui.AveriaSerifBold, size, color, false,
                Color.black, w, h, false).GetComponent<UnityEngine.UI.Text>();
            component.rectTransform.pivot = new Vector2(0, 1);
            component.rectTransform.anchoredPosition = new Vector2(x, -y);
            component.alignment = TextAnchor.UpperLeft;
            component.raycastTarget = false;
            component.supportRichText = false;
            L.Bind(component, value);
            return component;
        }

        /// <summary>
        /// Wraps Label at 16 points in BeyondInfoStyle's color, then applies the rest of that style
        /// to the text.
        /// </summary>
        private static UnityEngine.UI.Text Explanation(Transform parent, string value,
            float x, float y, float w, float h)
        {
            var text = Label(parent, L.Resolve(value), x, y, w, h, 16, BeyondInfoStyle.Color);
            BeyondInfoStyle.Apply(text);
            return text;
        }

        /// <summary>
        /// Creates a Jotunn button at top-left coordinates, applies the shared style and press
        /// sound, binds its label with L.Bind, and wires the action through a lambda. The action is
        /// invoked on each click.
        /// </summary>
        private static UnityEngine.UI.Button ButtonAt(Transform parent, string text, float x,
            float y, float w, float h, Action action)
        {
            var gui = GUIManager.Instance;
            var fill = gui.CreateButton(L.Resolve(text), parent, new Vector2(0, 1), new Vector2(0, 1),
                Vector2.zero, w, h);
            var button = fill.GetComponent<UnityEngine.UI.Button>();
            var rt = (RectTransform)button.transform;
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            gui.ApplyButtonStyle(button, 21);
            L.Bind(button.GetComponentInChildren<UnityEngine.UI.Text>(), text);
            MythicMenuVisuals.Button(button);
            Integration.MenuPressSound.Install(button);
            button.onClick.AddListener(() => action());
            return button;
        }

        /// <summary>
        /// Puts back the visibility captured for the three inventory panels and the equipment
        /// group's alpha and input flags. It destroys the CanvasGroup only if this view added it,
        /// then forgets every reference so the next SyncNativePanels captures fresh state.
        /// </summary>
        private void RestoreNativePanels()
        {
            if (_inventory != null)
            {
                if (_inventory.m_crafting != null) _inventory.m_crafting.gameObject.SetActive(_craftingVisible);
                if (_inventory.m_info != null) _inventory.m_info.gameObject.SetActive(_infoVisible);
                if (_inventory.m_infoPanel != null) _inventory.m_infoPanel.gameObject.SetActive(_infoPanelVisible);
            }
            if (_equipmentGroup != null)
            {
                _equipmentGroup.alpha = _equipmentAlpha;
                _equipmentGroup.interactable = _equipmentInteractable;
                _equipmentGroup.blocksRaycasts = _equipmentRaycasts;
                if (_ownsEquipmentGroup) UnityEngine.Object.Destroy(_equipmentGroup);
            }
            _equipment = null;
            _equipmentGroup = null;
            _ownsEquipmentGroup = false;
            _inventory = null;
        }

        /// <summary>
        /// Runs on each visible Update. When the InventoryGui instance changes, the old one is
        /// restored and the new one's panel visibility is captured once. After that all three
        /// panels are forced off every frame, since other code may switch them back on while the
        /// menu is open.
        /// </summary>
        private void SyncNativePanels()
        {
            var inventory = InventoryGui.instance;
            if (inventory != _inventory)
            {
                RestoreNativePanels();
                _inventory = inventory;
                // No inventory GUI exists, so nothing is captured or hidden.
                if (_inventory == null) return;
                _craftingVisible = _inventory.m_crafting != null && _inventory.m_crafting.gameObject.activeSelf;
                _infoVisible = _inventory.m_info != null && _inventory.m_info.gameObject.activeSelf;
                _infoPanelVisible = _inventory.m_infoPanel != null && _inventory.m_infoPanel.gameObject.activeSelf;
            }
            if (_inventory == null) return;
            if (_inventory.m_crafting != null) _inventory.m_crafting.gameObject.SetActive(false);
            if (_inventory.m_info != null) _inventory.m_info.gameObject.SetActive(false);
            if (_inventory.m_infoPanel != null) _inventory.m_infoPanel.gameObject.SetActive(false);
            // The equipment object is looked up once per captured inventory, by child name, under
            // the crafting panel's parent.
            if (_equipment == null && _inventory.m_crafting != null && _inventory.m_crafting.transform.parent != null)
            {
                var equipment = _inventory.m_crafting.transform.parent.Find("Valheiman equipment");
                if (equipment != null)
                {
                    _equipment = equipment.gameObject;
                    _equipmentGroup = _equipment.GetComponent<CanvasGroup>();
                    // A CanvasGroup is added only when none exists. The ownership flag makes
                    // restore remove just that added component and keep a pre-existing one.
                    _ownsEquipmentGroup = _equipmentGroup == null;
                    if (_ownsEquipmentGroup) _equipmentGroup = _equipment.AddComponent<CanvasGroup>();
                    _equipmentAlpha = _equipmentGroup.alpha;
                    _equipmentInteractable = _equipmentGroup.interactable;
                    _equipmentRaycasts = _equipmentGroup.blocksRaycasts;
                }
            }
            // The equipment group is faded and made inert rather than deactivated, and its
            // original values were saved above for restoring.
            if (_equipmentGroup != null)
            {
                _equipmentGroup.alpha = 0;
                _equipmentGroup.interactable = false;
                _equipmentGroup.blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Hides the panel and every overlay, clears the diagnostic memory so the next open logs
        /// its state again, and returns the borrowed inventory UI.
        /// </summary>
        public void Hide()
        {
            _active = false;
            _lastEntryDiagnostic = "";
            if (_panel != null) _panel.SetActive(false);
            if (_confirmation != null) _confirmation.SetActive(false);
            HideMapSettings();
            RestoreNativePanels();
        }

        /// <summary>
        /// Frame entry point. With show false it hides once and returns. Otherwise it syncs native
        /// panels, scales and places the panel, computes availability flags, refreshes the settings
        /// overlays, paints floors or Rifts, logs diagnostics and updates the cached records text.
        /// The order matters: _canAct and _canReset must be set before the paint and refresh calls
        /// that read them.
        /// </summary>
        public void Update(bool show, TrialState state, string message, bool preparing, bool readOnly)
        {
            // After Dispose, or without the panel or root, nothing is drawn.
            if (_disposed || _panel == null || _root == null) return;
            if (!show)
            {
                if (_active) Hide();
                return;
            }
            // A selection change or a switch into or out of read-only mode closes any open Atlas
            // confirmation before anything else is painted.
            if (_contextChanged || readOnly != _readOnly) ClearAtlasResetConfirmation();
            _active = true;
            _panel.SetActive(true);
            SyncNativePanels();
            // A change in L.Revision rewrites all floor labels here; the cached text keys include
            // the revision for the same reason.
            var languageChanged = _languageRevision != L.Revision;
            _languageRevision = L.Revision;
            if (languageChanged)
                for (var floor = 0; floor < _floors.Length; floor++)
                    _floorLabels[floor].text = L.Format("{0} [{1}]", L.Text(FloorCatalog.Name(floor)), floor);
            var numberFormat = CultureInfo.CurrentCulture.NumberFormat;
            // A writable NumberFormatInfo can change in place, so reference equality cannot show
            // it is unchanged. For such cultures every cached numeric label is rebuilt each frame.
            var numberFormatChanged = !ReferenceEquals(_numberFormat, numberFormat) ||
                !numberFormat.IsReadOnly;
            _numberFormat = numberFormat;
            RefreshMapSettings();

            var size = _root.rect;
            // Fits the 936-pixel design height into the root less a 48-pixel margin, capped at
            // 1.5. A root 984 high gives (984 − 48) / 936 = 1.0, and a root 1452 high reaches the
            // 1.5 cap.
            var scale = Mathf.Min(1.5f, (size.height - 48f) / 936f);
            // Shrink further only if Inventory is both opened and wide enough to
            // overlap the anchored menu. The normal supported open state remains
            // full size and readable.
            var left = size.xMin + 32f;
            // Finds the rightmost corner of the inventory's player panel in root space; the menu
            // must start to the right of it plus a scaled 32-pixel gap.
            if (_inventory != null && _inventory.m_player != null && InventoryGui.IsVisible())
            {
                _inventory.m_player.GetWorldCorners(_corners);
                left = size.xMin;
                foreach (var corner in _corners)
                    left = Mathf.Max(left, _root.InverseTransformPoint(corner).x);
                left += 32f * scale;
            }
            // The width left between that edge and a 24-pixel right margin limits the scale. A
            // root ending at x = 960 with left = 400 gives 536 / 1184 ≈ 0.45; the floor of 0.1
            // keeps the panel from collapsing.
            var availableWidth = size.xMax - 24f - left;
            scale = Mathf.Min(scale, Mathf.Max(0.1f, availableWidth / 1184f));
            var panelRect = (RectTransform)_panel.transform;
            // Anchored to the root's right middle with the right-center pivot set in the
            // constructor, so scaling shrinks toward the right edge and stays vertically centered.
            panelRect.anchorMax = panelRect.anchorMin = new Vector2(1f, 0.5f);
            panelRect.anchoredPosition = new Vector2(-24f, 0f);
            panelRect.localScale = Vector3.one * scale;
            // Entering read-only mode saves the chosen floor and leaving it restores that floor,
            // because read-only mode overwrites _floor with the active visit's floor.
            if (readOnly && !_readOnly) _browseFloor = _floor;
            if (!readOnly && _readOnly) _floor = _browseFloor;
            _readOnly = readOnly;

            var best = state?.best ?? -1;
            // Floors up to one past the best clear are offered, within 1 to 21. best −1 gives 1
            // (floor 0 only), best 5 gives 7 (floors 0–6), and best 19 or higher gives all 21.
            var maxRank = Mathf.Clamp(best + 2, 1, 21);
            var runtime = BeyondPlugin.Instance?.Runtime;
            var realm = runtime?.Realm;
            // Inspecting a preserved private realm is deliberately limited to
            // this scoped read-only menu. Opening the historical marker again
            // still passes through the shared endpoint validation on activation.
            var sharedBrowse = readOnly && (realm?.Inside == true || (realm?.HasMarker ?? false));
            var riftService = BeyondPlugin.Instance?.RiftWalk;
            // True when this player is in a shared hub, has arrived, and the client reports the
            // hub can launch. It also lets a member act, and it stops a Rift marker from forcing
            // the Rift view.
            var sharedRecovery = state != null && state.sharedHub && state.hubArrived &&
                (BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch ?? false);
            // An existing Rift marker or local Rift preparation forces the Rift view whatever the
            // user last picked, unless shared recovery applies.
            var riftEntry = !sharedRecovery && (riftService?.HasMarker == true ||
                (riftService?.BusyLocal ?? false));
            var showRift = riftEntry || (_riftMode && !readOnly);
            // Switching between the floor and Rift views resets the reward cache, so PaintFloor
            // rebuilds its previews and tooltips after PaintRift has overwritten them.
            if (_showRift != showRift) _rewardFloor = -1;
            _showRift = showRift;
            // On the first frame after ChangeContext the current message is remembered. From then
            // on that exact text is blanked, and only a different message shows.
            if (_contextChanged) { _contextMessage = message; _contextChanged = false; }
            if (message == _contextMessage) message = "";
            // In read-only mode, outside a shared browse or Rift entry, the board shows the
            // visit's completed floor clamped to 0–20. Otherwise a selection at or beyond maxRank,
            // for example after progress is reset, falls back to floor 0.
            if (readOnly && !sharedBrowse && !riftEntry) _floor = Mathf.Clamp(state?.completedFloor ?? 0, 0, 20);
            else if (_floor >= maxRank) _floor = 0;
            // Any pending preparation, payment, commerce or local realm or Rift work makes the
            // menu busy. Busy blocks floor selection and actions.
            var busy = preparing || state?.preparation.Length > 0 || state?.paymentPending == true ||
                state?.commercePending == true ||
                runtime?.Realm?.BusyLocal == true || riftService?.BusyLocal == true;
            // Acting needs a writable view, a ready character, an unblocked bank, no busy state,
            // and either no membership or the shared-recovery case.
            _canAct = !readOnly && state != null && state.characterReady && !state.bankBlocked &&
                (state.membership == 0 || sharedRecovery) && !busy;
            // Without a client the waiting text is used. It is non-empty, so full reset stays
            // disabled.
            var blocked = BeyondPlugin.Instance?.Runtime?.Client?.FullResetBlockReason ??
                L.Text("Waiting for your character and host.");
            _canReset = blocked.Length == 0;
            // Both settings refreshes run even while settings are hidden, so an open confirmation
            // closes as soon as its action becomes blocked.
            RefreshDismissal();
            RefreshAtlasReset();
            _reset.interactable = _canReset && !_confirmation.activeSelf;
            _resetReason.text = _canReset
                ? L.Text("Clears this character's Beyond progress across all worlds.\nCarried coins and items stay. Two confirmations required.")
                : L.Resolve(blocked);
            // Both steps of the wipe follow _canReset so a block that appears mid-confirmation
            // disables them.
            _confirm.interactable = _finalConfirm.interactable = _canReset;
            _activeProphecies.interactable = !_confirmation.activeSelf &&
                BeyondPlugin.Instance?.Runtime?.Client?.ProphecyStatusReady == true;
            for (var floor = 0; floor < _floors.Length; floor++)
            {
                // A floor button shows in the floor view when it is unlocked. In read-only mode
                // the current visit floor also shows even above maxRank, so the active floor is
                // always visible on the board.
                _floors[floor].gameObject.SetActive(!_showRift &&
                    (floor < maxRank || (readOnly && !sharedBrowse && floor == _floor)));
                _floors[floor].interactable = !readOnly && !busy && !_confirmation.activeSelf;
                // Earned requires a ready character, a floor within best + 1 and boss progression
                // that allows it. The frame shows earned separately from whether the button is
                // shown.
                var earned = state != null && state.characterReady &&
                    floor <= best + 1 &&
                    ServerBossProgression.AllowsFloor(state.LocalBossTier, floor,
                        state.lockFloorsBehindBossProgression);
                _floorFrames[floor].SetState(earned, !_showRift && !sharedBrowse && floor == _floor);
            }

            var balance = state?.bankBalance ?? 0;
            var player = Player.m_localPlayer;
            // Coins carried by the local player according to PovAdapter, or 0 with no player.
            // Funding and the trader check add it to the bank balance.
            var carried = player == null ? 0 : PovAdapter.Coins(player);
            var bossTier = state?.LocalBossTier ?? 0;
            var publicBossTier = ServerBossProgression.HighestFloor(bossTier);
            var bossTextKey = (
                tracked: state != null,
                tier: bossTier,
                locks: state?.lockFloorsBehindBossProgression ?? true,
                revision: _languageRevision);
            // Cache pattern used for each label: rebuild only when no key exists or the tuple of
            // inputs differs from the stored one.
            if (_bossTextKey is not { } bossPreviousTextKey ||
                !EqualityComparer<(bool tracked, int tier, bool locks, int revision)>
                    .Default.Equals(bossPreviousTextKey, bossTextKey))
            {
                _bossProgress.text = state == null
                    ? L.Text("Waiting for character progression…")
                    : L.Format(
                        "Your bosses: {0} · {1}",
                        bossTier == 0 ? L.Text("none defeated") : L.Text(ServerBossProgression.BossName(bossTier)),
                        L.Format("{0}\nHost can disable boss locks in config: 00 - General.",
                            state.lockFloorsBehindBossProgression
                                ? L.Text("Boss locks on")
                                : L.Text("Boss locks off; completion still required")));
                _bossTextKey = bossTextKey;
            }
            // The trader floor is the lower of the direct-visit floor from the best clear and the
            // highest floor allowed by the boss tier. Its cost is that floor times the entry rate,
            // so floor 4 at 50 costs 200, and a negative floor costs 0.
            var tradeFloor = Mathf.Min(
                ShopAccess.DirectVisitFloor(best),
                publicBossTier);
            var tradeCost = Mathf.Max(0, tradeFloor) * (state?.entryRate ?? 50);
            var traderReturning = state?.hubEntryPending == true;
            // Cancelling a pending trader trip is allowed whenever the wipe box is closed.
            // Travelling needs _canAct, no membership, a positive floor, no open bank transaction,
            // no gate for this player and enough coins. The sum is widened to long so a large
            // balance plus carried coins cannot overflow.
            _trader.interactable = !_confirmation.activeSelf &&
                (traderReturning || (_canAct && state != null && state.membership == 0 && tradeFloor >= 1 &&
                    state.bankTransaction.Length == 0 && !state.gateForYou && (long)balance + carried >= tradeCost));
            var traderTextKey = (travel: traderReturning, floor: tradeFloor, cost: tradeCost, revision: _languageRevision);
            if (_traderTextKey is not { } traderPreviousTextKey ||
                !EqualityComparer<(bool travel, int floor, int cost, int revision)>
                    .Default.Equals(traderPreviousTextKey, traderTextKey) || numberFormatChanged)
            {
                // Label by state: cancel while returning, then a hint for a negative floor,
                // another for floor 0, and otherwise the formatted coin cost.
                _traderLabel.text = traderReturning
                    ? L.Text("Cancel trader travel")
                    : tradeFloor < 0
                    ? L.Text("Trader · complete Trial")
                    : tradeFloor == 0
                    ? L.Text("Trader · defeat Eikthyr")
                    : L.Format("Travel to trader · {0} coins", tradeCost.ToString("N0"));
                _traderTextKey = traderTextKey;
            }

            // The tier choice buttons are painted in both views; only the summary box and one
            // paint method depend on _showRift.
            PaintRiftChoice(state, riftService, best, busy, readOnly);
            _riftSummary.SetActive(_showRift);
            if (_showRift) PaintRift(state, riftService, message, balance, carried, best, readOnly);
            else PaintFloor(state, message, preparing, readOnly, sharedBrowse, busy, best, balance, carried);
            // The diagnostic is checked at most every five seconds and only in the floor view, and
            // it is logged only when its text differs from the last one.
            if (!_showRift && Time.unscaledTime >= _nextEntryDiagnostic)
            {
                // Keep the exact reason an action is unavailable in normal
                // logs without repeating the same message in every render.
                _nextEntryDiagnostic = Time.unscaledTime + 5f;
                var diagnostic = "floor=" + _floor + "; open=" + _open.interactable +
                    "; trader=" + _trader.interactable + "; canAct=" + _canAct +
                    "; readOnly=" + readOnly + "; preparing=" + preparing +
                    "; busy=" + busy + "; state=" + (state != null) +
                    "; characterReady=" + state?.characterReady +
                    "; bankBlocked=" + state?.bankBlocked +
                    "; membership=" + state?.membership +
                    "; floorPreparation=" + (state?.preparation.Length > 0) +
                    "; payment=" + state?.paymentPending +
                    "; commerce=" + state?.commercePending +
                    "; gate=" + state?.gateOpen +
                    "; stoneBusy=" + state?.stoneBusy +
                    "; confirmation=" + _confirmation.activeSelf +
                    "; highestClear=" + best + "; personalBossTier=" + bossTier +
                    "; reportedBossTier=" + state?.characterBossTier +
                    "; feedback=" + EntryDiagnosticText.Clean(_feedback.text) +
                    "; notice=" + EntryDiagnosticText.Clean(state?.notice) +
                    "; message=" + EntryDiagnosticText.Clean(message);
                if (diagnostic != _lastEntryDiagnostic)
                {
                    _lastEntryDiagnostic = diagnostic;
                    global::UnityEngine.Debug.Log("Beyond entry menu: " + diagnostic);
                }
            }
            // Records text is rebuilt when the best clear, deaths, boss kills, revision or number
            // format changes.
            var recordsTextKey = (
                floor: best,
                deaths: state?.deaths ?? 0,
                bosses: state?.bossKills ?? 0,
                revision: _languageRevision);
            if (_recordsTextKey is not { } recordsPreviousTextKey ||
                !EqualityComparer<(int floor, long deaths, long bosses, int revision)>.Default
                    .Equals(recordsPreviousTextKey, recordsTextKey) || numberFormatChanged)
            {
                _status.text = L.Format("Highest clear\n{0}\n\nBeyond deaths: {1}\nBoss killing blows: {2}",
                    best < 0 ? L.Text("None yet") : L.Format("{0} [{1}]",
                        L.Text(FloorCatalog.Name(best)), best),
                    state?.deaths ?? 0, state?.bossKills ?? 0);
                _recordsTextKey = recordsTextKey;
            }
            var bankTextKey = (
                balance,
                carried,
                revision: _languageRevision);
            if (_bankTextKey is not { } bankPreviousTextKey ||
                !EqualityComparer<(int balance, int carried, int revision)>.Default
                    .Equals(bankPreviousTextKey, bankTextKey) || numberFormatChanged)
            {
                _bank.text = L.Format("Bank: {0} coins\nCarried: {1}", balance.ToString("N0"),
                    carried.ToString("N0"));
                _bankTextKey = bankTextKey;
            }
            // The tracking date is used as text, so only the string and revision form the key; the
            // number format is not involved.
            var trackingSince = state?.trackingSince ?? "";
            var sinceTextKey = (
                since: trackingSince,
                revision: _languageRevision);
            if (_sinceTextKey is not { } sincePreviousTextKey ||
                !EqualityComparer<(string since, int revision)>.Default
                    .Equals(sincePreviousTextKey, sinceTextKey))
            {
                _since.text = L.Format("(Since {0})", state?.trackingSince.Length > 0
                    ? state.trackingSince : L.Text("tracking began"));
                _sinceTextKey = sinceTextKey;
            }
            // If a wipe becomes blocked while its box is open, the box closes so the second step
            // cannot be reached.
            if (!_canReset && _confirmation.activeSelf) SetResetConfirmation(false);
        }

        /// <summary>
        /// Paints the floor view for _floor: title, cost and its bank/carried split, reward and
        /// profit, cached loot previews with tooltip, the Open button state, and the feedback line.
        /// It relies on _canAct from the calling Update.
        /// </summary>
        private void PaintFloor(TrialState state, string message, bool preparing, bool readOnly,
            bool inShared, bool busy, int best, int balance, int carried)
        {
            // Entry cost is the floor number times the entry rate, so floor 3 at the default 50
            // costs 150 and floor 0 is free.
            var cost = _floor * (state?.entryRate ?? 50);
            // When the selected floor is the run's completed floor, the state's actual pool and
            // clear fee replace the computed reward and cost.
            var currentReward = state != null && !string.IsNullOrEmpty(state.run) &&
                state.completedFloor == _floor;
            // Floor 0 pays the trial reward (default 200); other floors pay floor × reward rate,
            // so floor 4 at the default 100 pays 400.
            var reward = _floor == 0 ? state?.trialReward ?? 200 : _floor * (state?.rewardRate ?? 100);
            if (currentReward) reward = state.pool;
            // Rule values: 2 means solo profit for each player, any positive value means shared
            // gold, 0 means neither. When no current reward is known, 2 is assumed.
            var sharedRewardRule = currentReward ? state.sharedRewardRule : 2;
            var sharedGold = sharedRewardRule > 0;
            var soloGold = sharedRewardRule == 2;
            // For the current run, profit is shown only once the clear fee is known and not
            // negative; otherwise it is shown as 0 with a waiting hint.
            var profitReady = !currentReward || state.clearFeeKnown && state.clearFee >= 0;
            var fee = currentReward ? state.clearFee : cost;
            // Profit is reward minus fee, never below 0: a 400 reward with a 150 fee gives 250.
            var profit = profitReady ? Mathf.Max(0, reward - fee) : 0;
            // A floor at or below the best clear counts as cleared, except while browsing a shared
            // realm.
            var cleared = !inShared && _floor <= best;
            var showUnique = cleared &&
                FloorUniqueRewards.ForFloor(_floor).Count > 0;
            // The bank pays first and carried coins cover the rest. Balance 100 on a 150 cost
            // gives 100 from the bank and 50 carried; a balance at or above the cost needs no
            // carried coins.
            var fundFromBank = Mathf.Min(balance, cost);
            var fundFromCarried = cost - fundFromBank;
            _title.text = inShared ? L.Text("Recovering legacy realm visit")
                : L.Format("{0}{1} [{2}]", readOnly ? L.Text("Active floor: ") : "",
                    L.Text(FloorCatalog.Name(_floor)), _floor);
            _cost.text = readOnly ? L.Text("Information only") : cost == 0 ? L.Text("Free") : L.Format("{0} coins", cost.ToString("N0"));
            _costHeading.text = readOnly ? L.Text("CURRENT VISIT") : L.Text("ENTRY COST");
            _entryNote.text = readOnly ? L.Text("(Travel and reset controls disabled.)")
                : L.Text("(Only the opener pays;\nfriends enter free.)");
            _funding.text = readOnly ? L.Text("(Current visit; no actions available)")
                : cost == 0 ? L.Text("(No payment required)") :
                L.Format("(Bank: {0}\nCarried: {1})", fundFromBank.ToString("N0"), fundFromCarried.ToString("N0"));
            // Loot previews and tooltips are rebuilt only when the floor, best clear or shared
            // flag changes; ChangeContext and view switches force a rebuild by resetting
            // _rewardFloor.
            if (_rewardFloor != _floor || _rewardBest != best || _rewardShared != inShared)
            {
                _rewardFloor = _floor;
                _rewardBest = best;
                _rewardShared = inShared;
                // Floors above the best clear show "???" in place of their loot list.
                _drops = inShared
                    ? new[] { L.Text("Returning to your saved entry position.") }
                    : _floor > best ? new[] { "???" } : RewardPreview.ForFloor(_floor);
                // The list is split with the extra row on the left: 5 entries give 3 and 2, and 4
                // give 2 and 2.
                var half = (_drops.Length + 1) / 2;
                _dropLeft.text = string.Join("\n", _drops.Take(half).Select(n => "• " + L.Text(n)));
                _dropRight.text = string.Join("\n", _drops.Skip(half).Select(n => "• " + L.Text(n)));
                var guaranteed = showUnique
                    ? L.Format("{0}\n\nEach assigned unique has a 25% base chance, increased by item quantity and the credited player's Beyond tree unique chance, up to 100%. At most one of each item drops. Other named loot follows normal PoV rules.", RewardPreview.GuaranteedSources(_floor))
                    : "";
                foreach (var text in new[] { _dropLeft, _dropRight })
                {
                    // Each tooltip is disabled while it is edited. It borrows a prefab from any
                    // inventory tooltip that has one and is re-enabled only when unique chances
                    // apply and a prefab was found.
                    var tooltip = text.GetComponent<UITooltip>();
                    tooltip.enabled = false;
                    if (tooltip.m_tooltipPrefab == null && InventoryGui.instance != null)
                        tooltip.m_tooltipPrefab = InventoryGui.instance
                            .GetComponentsInChildren<UITooltip>(true)
                            .FirstOrDefault(t => t.m_tooltipPrefab != null)?.m_tooltipPrefab;
                    tooltip.m_topic = showUnique ? L.Text("Named unique chances") : "";
                    tooltip.m_text = L.Format("{0}{1}", guaranteed,
                        showUnique ? L.Text("\nPoV loot disable/group filters apply.") : "");
                    tooltip.enabled = showUnique && tooltip.m_tooltipPrefab != null;
                }
            }
            // Hint priority: shared-realm recovery, then solo profit, then shared gold, then
            // unique-loot chances, then floor 0, then cleared or uncleared floors.
            _rewardHint.text = inShared
                ? L.Text("(No numbered-floor completion reward)")
                : soloGold
                ? (!profitReady ? L.Text("(Profit awaits the confirmed entry fee; downed eligible.)")
                    : fee == 0 ? L.Text("(Eligible players get solo profit; downed included.)")
                    : L.Text("(Payer's entry return is included in their payout.)"))
                : sharedGold
                ? L.Text("(Eligible players get full gold; downed included.)")
                : showUnique ? L.Text("(Named uniques: 25% base + bonuses · loot filters apply)")
                    : _floor == 0 ? L.Text("(Trial clear gold is shared among survivors)")
                    : cleared ? L.Text("(Entry return included; clear gold goes to surviving opener)")
                    : L.Text("(Opener receives clear gold; complete this floor to reveal loot)");
            _reward.text = inShared ? L.Text("Legacy return recovery") : soloGold
                ? (profitReady
                    ? L.Format("{0} coin profit each → personal banks", profit.ToString("N0"))
                    : L.Text("Clear profit → personal banks"))
                : L.Format("{0}{1}", reward.ToString("N0"),
                    sharedGold ? L.Text(" coins each → personal banks")
                    : _floor == 0 ? L.Text(" coins → shared bank rewards") : L.Text(" coins → surviving opener bank"));
            // An empty string means the boss progression allows this floor; otherwise it is the
            // reason shown in the feedback line.
            var bossRequirement = ServerBossProgression.LockedReason(
                state?.LocalBossTier ?? 0, _floor,
                state?.lockFloorsBehindBossProgression ?? true);
            // The gate and stone checks compare with false, so a null state disables Open. Carried
            // coins must cover the part the bank cannot pay.
            _open.interactable = _canAct && bossRequirement.Length == 0 &&
                state?.gateOpen == false && state?.stoneBusy == false &&
                carried >= fundFromCarried && !_confirmation.activeSelf;
            // The cancel button and the feedback text share a rectangle, so exactly one of them is
            // active.
            var cancellable = !readOnly && state?.preparation.Length > 0;
            _cancelPreparation.gameObject.SetActive(cancellable);
            _cancelPreparation.interactable = cancellable && !_confirmation.activeSelf;
            _feedback.gameObject.SetActive(!cancellable);
            _openLabel.text = readOnly ? L.Text("Visit information")
                : cancellable ? L.Text("Preparing portal…")
                : state != null && state.paymentPending ? L.Text("Opening portal…") : L.Text("Open portal");
            // Feedback priority runs from read-only, preparation, busy, bank recovery and loading
            // to the boss requirement, then the message, open gate, busy stone and coins, with the
            // portal hint last.
            _feedback.text = readOnly ? L.Text("Information only · Close to return to your visit.")
                : preparing || state?.preparation.Length > 0 ? L.Text("Preparing floor…")
                : busy ? L.Text("Settling coin operation…")
                : state != null && state.bankBlocked ? L.Text("An item or coin operation needs recovery. Saved evidence is retained.")
                : state is not { characterReady: true } ? L.Text("Loading saved character account…")
                : bossRequirement.Length > 0 ? L.Resolve(bossRequirement)
                : message.Length > 0 ? L.Resolve(message)
                : (state?.gateOpen ?? false) ? L.Text("A portal is open. Use it or wait for admission to close.")
                : (state?.stoneBusy ?? false) ? L.Text("Another portal is preparing.")
                : carried < fundFromCarried ? L.Text("Not enough coins in bank + inventory.")
                : L.Text("Portal beside you · friends enter free for 10s.\nReturn: your initial entry position.");
        }

        /// <summary>
        /// Idempotent. The finally block destroys the panel even if Hide throws while restoring
        /// native UI.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { Hide(); }
            finally { if (_panel != null) UnityEngine.Object.Destroy(_panel); }
        }

        /// <summary>
        /// Marks a selection change for the next Update, forces the reward previews to rebuild and
        /// closes any open wipe confirmation.
        /// </summary>
        private void ChangeContext()
        {
            _contextChanged = true;
            _rewardFloor = -1;
            _confirmation?.SetActive(false);
        }

        /// <summary>
        /// Builds the Rift choice box beside the floor board and a preview box inside the board.
        /// Tier buttons set _riftRank and Rift mode and go through ChangeContext.
        /// </summary>
        private void BuildRiftMenu(Transform floors)
        {
            var riftMenu = Box(_panel.transform, "Astral Rifts", 808, 484, 352, 356,
                new Color(0.065f, 0.075f, 0.14f, 0.96f));
            Border(riftMenu);
            Label(riftMenu.transform, L.Text("ASTRAL RIFTS"), 18, 20, 316, 42, 31, Gold, true);
            _riftRequirements = Explanation(riftMenu.transform, "", 18, 70, 316, 24);
            _earlyRift = ButtonAt(riftMenu.transform, L.Text("Early · T0"),
                18, 100, 316, 32, () => { _riftRank = 0; _riftMode = true; ChangeContext(); });
            _earlyRiftFrame = MenuChoiceFrame.Attach(_earlyRift);
            for (var rank = 1; rank <= 10; rank++)
            {
                var captured = rank;
                // Five tier buttons per row: tier 7 sits in column 1 at x = 18 + 64 = 82 and row 1
                // at y = 142 + 42 = 184.
                var button = ButtonAt(riftMenu.transform, L.Resolve(rank.ToString(CultureInfo.InvariantCulture)),
                    18 + ((rank - 1) % 5) * 64, 142 + ((rank - 1) / 5) * 42, 60, 34, () =>
                    { _riftRank = captured; _riftMode = true; ChangeContext(); });
                _riftRanks[rank - 1] = button;
                _riftRankFrames[rank - 1] = MenuChoiceFrame.Attach(button);
            }
            _riftChoiceStatus = Explanation(riftMenu.transform, "", 18, 226, 316, 72);
            _riftSelect = ButtonAt(riftMenu.transform, L.Text("Choose Astral Rift"), 18, 308, 316, 36,
                () => { _riftMode = true; ChangeContext(); });

            // The preview covers y 100 to 436 on the board, the same band as the seven rows of
            // floor buttons (7 × 48 = 336), which Update hides in the Rift view.
            _riftSummary = Box(floors, "Rift run preview", 18, 100, 722, 336,
                new Color(0.055f, 0.06f, 0.105f, 0.96f));
            Border(_riftSummary);
            _riftSnapshotHeading = Label(_riftSummary.transform, L.Text("RIFT SNAPSHOT"),
                16, 12, 490, 34, 24, Gold, true);
            // Returns to the numbered floors by leaving Rift mode. An active Rift marker still
            // forces the Rift view.
            _numberedFloors = ButtonAt(_riftSummary.transform, L.Text("Numbered floors"),
                510, 8, 196, 38, () => { _riftMode = false; ChangeContext(); });
            _riftObjective = Label(_riftSummary.transform, "", 16, 59, 690, 61,
                18, Color.white);
            _riftDifficultyHeading = Label(_riftSummary.transform, L.Text("DIFFICULTY"),
                16, 129, 330, 26, 20, new Color(0.9f, 0.64f, 0.53f));
            _riftBenefitsHeading = Label(_riftSummary.transform, L.Text("ATLAS BENEFITS"),
                369, 129, 337, 26, 20, new Color(0.55f, 0.83f, 0.75f));
            _riftDifficulty = Label(_riftSummary.transform, "", 16, 160, 330, 119,
                18, Color.white);
            _riftBenefits = Label(_riftSummary.transform, "", 369, 160, 337, 119, 16, Color.white);
            _riftWarm = Explanation(_riftSummary.transform, "", 16, 289, 690, 42);
            _riftSummary.SetActive(false);
        }

        /// <summary>
        /// Paints the tier buttons, requirement line and choice status. It runs in both views, and
        /// _showRift decides whether a tier is drawn as selected.
        /// </summary>
        private void PaintRiftChoice(TrialState state, RiftWalkService rift, int best, bool busy, bool readOnly)
        {
            var canChoose = !readOnly && !busy && !_confirmation.activeSelf;
            // With no local player the highest unlocked tier is taken as 1.
            var highestTier = Player.m_localPlayer == null ? 1 :
                CharacterSave.Get(Player.m_localPlayer).HighestRiftTier;
            // Unlocked needs a ready character, a tier the best clear and saved highest tier can
            // open, and boss progression that allows that tier.
            bool Unlocked(int rank) => state?.characterReady == true &&
                ServerBossProgression.RiftCanOpen(best, highestTier, rank) &&
                ServerBossProgression.AllowsRift(state.LocalBossTier, rank,
                    state.LocalYagluth,
                    state.lockFloorsBehindBossProgression);
            // While the player can choose and no plan exists, the remembered tier is lowered to
            // the highest unlocked one: tier 7 with highest tier 3 becomes 3. Tier 0 is
            // unaffected.
            if (canChoose && rift?.MenuPlan == null) _riftRank = Mathf.Min(_riftRank, highestTier);
            // An existing Rift plan's tier overrides the local choice, so the frames follow the
            // prepared Rift.
            var selected = rift?.MenuPlan?.Request.Rank ?? _riftRank;
            var early = RiftTierProfile.IsEarly(selected);
            _riftRequirements.text = early
                ? (state?.lockFloorsBehindBossProgression ?? true
                    ? L.Text("(All: personal Yagluth defeat.)") : L.Text("(Early access · boss locks off.)"))
                : (state?.lockFloorsBehindBossProgression ?? true
                    ? L.Text("(All: defeat Kall · opener: Floor 14.)") : L.Text("(Opener: Floor 14 · boss locks off.)"));
            _earlyRift.interactable = canChoose;
            _earlyRiftFrame.SetState(Unlocked(0), _showRift && early);
            for (var rank = 1; rank <= 10; rank++)
            {
                // Tier buttons above the saved highest tier cannot be clicked; the frame
                // separately shows whether boss and floor rules allow the tier.
                _riftRanks[rank - 1].interactable = canChoose && rank <= highestTier;
                _riftRankFrames[rank - 1].SetState(Unlocked(rank), _showRift && rank == selected);
            }
            _riftSelect.interactable = canChoose && !_showRift;
            _riftSelect.GetComponentInChildren<UnityEngine.UI.Text>().text =
                _showRift ? L.Text("Astral Rift selected") : L.Text("Choose Astral Rift");
            _numberedFloors.interactable = canChoose;
            // Status priority: the floor requirement for tier 1 and up, then the boss requirement,
            // then a missing Rift service, then Early or tier details.
            _riftChoiceStatus.text = !early && !RiftRules.CanOpen(best)
                ? L.Text("(T1+ unlocks after Floor 14.)")
                : !ServerBossProgression.AllowsRift(state?.LocalBossTier ?? 0, selected,
                    state?.LocalYagluth ?? false,
                    state?.lockFloorsBehindBossProgression ?? true)
                ? L.Format("(Defeat {0} with this character first.)",
                    L.Text(ServerBossProgression.RiftBossRequirement(selected)))
                : rift == null ? L.Text("(Rift service unavailable.)")
                : early ? L.Text("(Mistlands difficulty · 2,000 coins.\nXP and early loot · no Atlas points.\nEscape freely; no reentry.)")
                : L.Format("(Unlocked through Tier {0} · 5,000–15,000 coins.\nClear 3 bosses in one Rift for the next tier.\nEscape freely; no reentry.)", highestTier);
        }

        /// <summary>
        /// Paints the Rift view for the plan's tier, or the chosen tier when no plan exists: title,
        /// cost and funding, reward texts, earned Atlas points, difficulty and benefit summaries,
        /// the Open button, and feedback. Its checks mirror PaintFloor's but add Atlas and Rift
        /// conditions.
        /// </summary>
        private void PaintRift(TrialState state, RiftWalkService rift, string message,
            int balance, int carried, int best, bool readOnly)
        {
            // Headings are reset every frame before the plan can rename them, so an old empowered
            // heading does not persist.
            _riftSnapshotHeading.text = L.Text("RIFT SNAPSHOT");
            _riftDifficultyHeading.text = L.Text("DIFFICULTY");
            _riftBenefitsHeading.text = L.Text("ATLAS BENEFITS");
            var plan = rift?.MenuPlan;
            if (plan?.Request.Empowered != null)
                _riftSnapshotHeading.text = EmpoweredTabletRules.IsUber(plan.Request.Empowered)
                    ? L.Text("UBER EMPOWERED RIFT") : L.Text("EMPOWERED RIFT");
            var rank = plan?.Request.Rank ?? _riftRank;
            var early = RiftTierProfile.IsEarly(rank);
            _riftBenefitsHeading.text = early ? L.Text("EARLY REWARDS") : L.Text("ATLAS BENEFITS");
            int earned = -1;
            string atlasMessage = "";
            AtlasSnapshot atlas = plan?.Request.Atlas;
            // Reads the saved Atlas progress. The reward rule picks which earned counter is shown:
            // 2, 3 or 4, with 4 assumed without a plan, and any other value uses the base counter.
            if (Player.m_localPlayer != null)
            {
                try
                {
                    var progress = AtlasCharacterSave.Get(Player.m_localPlayer);
                    var limitRule = plan?.Request.RewardRule ?? 4;
                    earned = limitRule switch
                    {
                        2 => progress.EmpoweredEarned,
                        3 => progress.CorruptedEarned,
                        4 => progress.Earned,
                        _ => progress.BaseEarned
                    };
                    // The plan's Atlas snapshot wins; otherwise the saved allocation is used.
                    atlas ??= progress.Allocation;
                    if (!early && atlas.IsLegacy)
                        atlasMessage = L.Text("Open Atlas once to return all old-tree points before opening a Rift.");
                }
                catch (Exception)
                {
                    // Any failure reading the save leaves earned at −1 and may leave atlas null,
                    // which blocks canStart and shows this message in the feedback line.
                    atlasMessage = L.Text("Saved Atlas needs recovery before opening a Rift.");
                }
            }
            // For the Early tier the tier profile adjusts the Atlas before its effects are read.
            if (early && atlas != null) atlas = RiftTierProfile.ApplyAtlas(rank, atlas);
            var effects = atlas?.Effects;
            var pendingMarker = rift?.HasMarker ?? false;
            // Local preparation counts only until a marker exists; after that the view treats the
            // Rift as active.
            var locallyPreparing = rift?.BusyLocal == true && !pendingMarker;
            // An active or preparing Rift the menu reports as unpaid is shown as a free walking
            // test with no rewards, and its cost becomes 0.
            var tokenOnly = (pendingMarker || locallyPreparing) && rift?.MenuPaid == false;
            var canCancel = rift?.MenuCanCancel ?? false;
            var balanceRule = plan?.Request.BalanceRule ?? 1;
            var entryRule = plan?.Request.EntryRule ?? 1;
            // Without a plan the reward rule is assumed 0 for an active marker and 2 otherwise.
            var sharedRewardRule = plan?.Request.SharedRewardRule ?? (pendingMarker ? 0 : 2);
            var sharedGold = sharedRewardRule > 0;
            var soloGold = sharedRewardRule == 2;
            var cost = tokenOnly ? 0 :
                Beyond.Core.EntryPriceRules.RiftCoins(rank, balanceRule, entryRule);
            var fundFromBank = Mathf.Min(balance, cost);
            var fundFromCarried = cost - fundFromBank;
            var maximumTier = Player.m_localPlayer == null ? 1 :
                CharacterSave.Get(Player.m_localPlayer).HighestRiftTier;
            // Starting needs _canAct, the Rift service, boss and tier rules, a non-legacy Atlas,
            // no pending checkpoint, a closed gate and an idle stone on a non-null state, enough
            // carried coins and a closed wipe box.
            var canStart = _canAct && rift != null &&
                ServerBossProgression.AllowsRift(state?.LocalBossTier ?? 0, rank,
                    state?.LocalYagluth ?? false,
                    state?.lockFloorsBehindBossProgression ?? true) &&
                ServerBossProgression.RiftCanOpen(best, maximumTier, rank) &&
                atlas != null && !atlas.IsLegacy &&
                !AtlasCharacterSave.CheckpointRequired &&
                state?.gateOpen == false && state?.stoneBusy == false &&
                carried >= fundFromCarried && !_confirmation.activeSelf;
            _title.text = early ? pendingMarker ? L.Text("Active Early Rift · T0")
                : L.Text("Early Rift · T0")
                : L.Format("{0} · Tier {1}", pendingMarker ? L.Text("Active Astral Rift")
                    : L.Text("Astral Rift"), rank);
            _costHeading.text = pendingMarker ? L.Text("CURRENT VISIT") : L.Text("ENTRY COST");
            _cost.text = tokenOnly ? L.Text("Free walking test")
                : pendingMarker ? L.Text("Paid attempt") : L.Format("{0} coins", cost.ToString("N0"));
            _funding.text = pendingMarker ? L.Text("(Personal outdoor return retained.)")
                : L.Format("(Bank: {0}\nCarried: {1})", fundFromBank.ToString("N0"),
                    fundFromCarried.ToString("N0"));
            _entryNote.text = L.Text("(Only the opener pays;\nfriends enter free.)");
            var run = pendingMarker ? rift?.PlayState : null;
            // Tier scaling adds 20% per tier above 1, and the Atlas coin chance multiplies it:
            // tier 6 with a 0.1 fraction gives (1 + 0.2 × 5) × 1.1 = 2.2. Early uses a tier factor
            // of 1.
            var multiplier = (early ? 1d : 1d + 0.2 * (rank - 1)) * (1d +
                (effects?.Fraction(AtlasStat.CoinChance) ?? 0d));
            // Balance rule 0 rounds the base clear coins times the multiplier, capped at
            // 1,000,000; other rules delegate to BalanceEconomyRules with the entry cost.
            var clearCoins = balanceRule == 0
                ? (int)Math.Min(1000000d, Math.Round(
                    RiftTierProfile.BaseClearCoins(rank) * multiplier))
                : Beyond.Core.BalanceEconomyRules.SubsequentBossCoins(rank, cost,
                    effects?.Fraction(AtlasStat.CoinChance) ?? 0d, entryRule);
            // An empowered plan scales the coins by its gold multiplier under the same 1,000,000
            // cap.
            if (plan?.Request.Empowered != null)
                clearCoins = (int)Math.Min(1000000d, Math.Round(
                    clearCoins * EmpoweredTabletRewards.GoldMultiplier(plan)));
            _reward.text = L.Format("{0}{1}", clearCoins.ToString("N0"),
                    sharedGold ? L.Text(" + bounties each after first boss")
                    : balanceRule == 0
                        ? L.Text(" per boss + bounties → shared bank rewards")
                    : L.Text(" after first boss + bounties → shared bank"));
            _rewardHint.text = soloGold
                    ? L.Text("(First boss: payer's entry back once; downed eligible.)")
                : sharedGold
                    ? L.Format("(First boss: {0} gold each; downed eligible.)", cost.ToString("N0"))
                    : balanceRule == 0
                    ? L.Text("(First boss refunds entry once; each boss shares gold among its survivors.)")
                    : L.Format("(First boss: {0} coins back to surviving opener. Later gold is shared.)",
                        cost.ToString("N0"));
            var rewardRule = plan?.Request.RewardRule ?? 4;
            // Atlas point limit by reward rule: 10 for rules 2 and 3, the tier's limit for rule 4,
            // 100 for rule 0, and the legacy tier limit for any other value.
            var atlasLimit = rewardRule switch
            {
                2 or 3 => 10,
                4 => RiftTierProfile.AtlasPointLimit(rank),
                0 => 100,
                _ => RiftTierProfile.LegacyAtlasPointLimit(rank)
            };
            _dropLeft.text = early
                ? L.Text("• Mistlands difficulty\n• Native kill XP\n• Early named loot\n• No Atlas points")
                : L.Format("{0}\n• Boss / elite unique rolls\n• Bosses: full unique pool",
                "• " + AtlasEarnings(earned, atlasLimit, rank, rewardRule));
            _dropRight.text = L.Text("• Trader after bosses\n• Mobs: no item drops\n• Keep gold on exit\n• No reentry");
            // A free walking test replaces the reward texts built above, since it pays nothing.
            if (tokenOnly)
            {
                _reward.text = L.Text("Exploration test · no rewards");
                _rewardHint.text = L.Text("(No fee, enemies, coins, Atlas points or trader.)");
                _dropLeft.text = L.Text("• Frozen Atlas layout\n• Rooms and routes only");
                _dropRight.text = L.Text("• Escape returns outdoors\n• Empty Rift resets");
            }
            // Rift previews never show unique-chance tooltips; PaintFloor turns them back on after
            // its cache is reset.
            foreach (var drop in new[] { _dropLeft, _dropRight })
                drop.GetComponent<UITooltip>().enabled = false;
            // Objective priority: live run data, then local preparation status, then the walking
            // test, then waiting for the host, then the general description.
            _riftObjective.text = run != null
                ? L.Format("{0}\nBounty earned: {1} coins · living enemies: {2}",
                    L.Resolve(run.objective), run.bounty.ToString("N0"), run.living)
                : locallyPreparing ? L.Resolve(rift.Status)
                : tokenOnly ? L.Text("Exploration test · inspect the rooms and use escape to leave.")
                : pendingMarker ? L.Text("Waiting for the host's current objectives…")
                : L.Text("Fight onward through endless rooms. A boss about every tenth room\nopens a trader portal and pays eligible players. Others may keep going.");
            if (early)
            {
                _riftDifficulty.text = L.Text("Mistlands equipment reference\nFixed T0 difficulty throughout the run\nNative kill XP; no extra health XP\nNo Atlas effects or Bloodmist");
                _riftBenefits.text = L.Format("{0}\nMistlands-or-earlier named loot\nEarly trader and supply stock\nNo Atlas points",
                    soloGold ? L.Format("First boss: entry back to payer only\nLater: {0} each + quarter bounties", clearCoins.ToString("N0"))
                    : sharedGold ? L.Format("First boss: {0} gold each\nLater: {1} each + quarter bounties", cost.ToString("N0"), clearCoins.ToString("N0"))
                    : balanceRule == 0 ? L.Text("1,500 gold per boss + quarter bounties")
                    : L.Text("First boss: entry return only\nLater: 500 shared gold + quarter bounties"));
            }
            else if (effects != null)
            {
                // Difficulty and benefit lines are drawn only when Atlas effects exist; otherwise
                // both show the unavailable text.
                _riftDifficulty.text = L.Format(
                    "Floor {0} equivalent · host scaling\nAtlas HP +{1} · damage +{2}\nBoss HP +{3} · population +{4}\nPer 10 rooms: +{5} groups · +{6} elites\nTwo bosses: {7} · elite roll: {8}",
                    RiftTierProgression.EquivalentFloor(rank).ToString("0.#", CultureInfo.InvariantCulture),
                    Percent(effects, AtlasStat.RiftHealth), Percent(effects, AtlasStat.DamageDealt), Percent(effects, AtlasStat.BossHealth),
                    Percent(effects, AtlasStat.RiftPopulation), effects[AtlasStat.RiftGroupFrequency] + effects[AtlasStat.RiftGroupFrequencyBonus],
                    effects[AtlasStat.EliteFrequency], Percent(effects, AtlasStat.AdditionalBossChance),
                    Percent(effects, AtlasStat.EliteChance));
                _riftBenefits.text = L.Format(
                    "Atlas: {0}/120 · {1}\nKill bounties: +{2}\nUnique / gem rate ×{3} + Atlas\nUnique stat rolls: {4}{5}\nExtra rare chance: {6}% · plus Atlas\nBoss uniques: full eligible pool",
                    atlas.Spent, L.Text(atlas.Focus.ToString()), Percent(effects, AtlasStat.KillCoins),
                    RiftLootProgression.UniqueOpportunityMultiplier(rank).ToString("0.##", CultureInfo.InvariantCulture),
                    RiftLootProgression.CombinedUniqueCandidates(rank, effects[AtlasStat.RareBonusDiceSides], false),
                    effects[AtlasStat.BonusUniqueRolls] > 0
                        ? "–" + RiftLootProgression.CombinedUniqueCandidates(rank, effects[AtlasStat.RareBonusDiceSides], true)
                        : "",
                    Math.Round(RiftLootProgression.RareBonusChance(rank) * 100d));
            }
            else { _riftDifficulty.text = L.Resolve(_riftBenefits.text = L.Text("Saved Atlas unavailable.")); }
            // Shows readiness of the Rift room session cache; until it is warm the status text is
            // wrapped in the warm-up note.
            _riftWarm.text = RiftRoomSessionCache.WarmReady
                ? L.Text("(Room kit ready. Payment waits for room and party readiness. Full run modifiers: Rift map.)")
                : L.Format("{0}. Initial warm-up can take longer; no fee before support readiness.)",
                    "(" + RiftRoomSessionCache.WarmStatus);
            // An active marker always enables the button because the click handler then leaves the
            // Rift; otherwise canStart decides.
            _open.interactable = pendingMarker || canStart;
            _openLabel.text = pendingMarker ? L.Text("Leave Rift")
                : locallyPreparing ? L.Text("Preparing Rift…")
                : state?.paymentPending == true ? L.Text("Opening Rift…")
                : L.Text("Open Astral Rift");
            // As in the floor view, the cancel button and feedback share one rectangle and only
            // one is active.
            _cancelPreparation.gameObject.SetActive(canCancel);
            _cancelPreparation.interactable = canCancel && !_confirmation.activeSelf;
            _feedback.gameObject.SetActive(!canCancel);
            // Feedback priority: preparation and active Rift notes, Atlas problems, floor and boss
            // requirements, read-only, bank and loading states, checkpoint, the message, gate and
            // stone, coins, then the general hint.
            _feedback.text = locallyPreparing ? L.Text("Rift preparation continues with this menu closed.")
                : pendingMarker ? L.Text("Escape returns to your first outdoor entry. No reentry.")
                : atlasMessage.Length > 0 ? L.Resolve(atlasMessage)
                : !early && !RiftRules.CanOpen(best) ? L.Text("Complete Floor 14 to unlock T1+ Astral Rifts.")
                : !ServerBossProgression.AllowsRift(state?.LocalBossTier ?? 0, rank,
                    state?.LocalYagluth ?? false,
                    state?.lockFloorsBehindBossProgression ?? true)
                ? L.Format("Defeat {0} with this character before opening or joining this Rift.",
                    L.Text(ServerBossProgression.RiftBossRequirement(rank)))
                : readOnly ? L.Text("Information only · close to return to your visit.")
                : state?.bankBlocked == true ? L.Text("Coin operation needs recovery.")
                : state is not { characterReady: true } ? L.Text("Loading saved character account…")
                : AtlasCharacterSave.CheckpointRequired ? L.Text("Finish your saved Atlas checkpoint first.")
                : message.Length > 0 ? L.Resolve(message)
                : state?.gateOpen == true ? L.Text("A Beyond entrance is already open.")
                : state?.stoneBusy == true ? L.Text("Another Beyond entrance is preparing.")
                : carried < fundFromCarried ? L.Text("Not enough coins in bank + inventory.")
                : L.Text("Friends: 10s entry · unused gate refunded.\nLoose items left in an empty Rift or shop are lost on reset.");
        }

        /// <summary>
        /// Builds the Atlas line of the reward preview. An earned value below 0 means the save
        /// could not be read, so only the limit is shown.
        /// </summary>
        private static string AtlasEarnings(int earned, int limit, int rank, int rewardRule)
        {
            // Empowered and Uber rules count against their own limit and show +1 per boss until
            // the limit is reached.
            if (rewardRule == 2 || rewardRule == 3)
            {
                var name = rewardRule == 3
                    ? L.Text("Uber Atlas") : L.Text("Empowered Atlas");
                return earned < 0 ? L.Format("{0}: limit {1}", name, limit)
                    : L.Format("{0}: {1}/{2} · {3}", name, earned, limit,
                        earned < limit ? L.Text("+1/boss") : L.Text("Maximum reached"));
            }
            if (earned < 0) return L.Format("Atlas: T{0} limit {1}", rank, limit);
            // At or past the tier cap, the next tier that grants more points is earned / 10 + 1,
            // so 35 points point to T4+. With rule 4 the maximum shows once earned reaches 120;
            // with other rules, at 100.
            if (earned >= limit)
                return L.Format("Atlas: {0} · T{1} cap {2}{3}", earned, rank, limit,
                    earned < (rewardRule == 4 ? 120 : 100)
                        ? L.Format("\n  More points: T{0}+", earned / 10 + 1) : L.Text("\n  Maximum reached"));
            return L.Format("Atlas: {0}/{1} · +1/boss", earned, limit);
        }

        /// <summary>
        /// Invariant culture with at most two decimals, so 0.125 prints as 0.13 whatever the
        /// player's culture.
        /// </summary>
        private static string Number(double value) =>
            value.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// The stat's fraction as a percentage: 0.25 becomes "25%".
        /// </summary>
        private static string Percent(AtlasEffects effects, AtlasStat stat) =>
            Number(effects.Fraction(stat) * 100) + "%";

        /// <summary>
        /// Builds the settings overlay, the same size as the main panel, with difficulty, minimap,
        /// chat, Atlas reset, progress wipe and transaction dismissal. _menuInteraction is added
        /// first because the Settings button turns it off to lock the floor board.
        /// </summary>
        private void BuildMapSettings()
        {
            _menuInteraction = _panel.AddComponent<CanvasGroup>();
            // Opening settings clears the Atlas and wipe confirmations, raises the settings panel,
            // locks the board and moves focus to Back. RefreshMapSettings is called after
            // activation because it does nothing while settings are hidden.
            _settingsButton = ButtonAt(_panel.transform, L.Text("Settings"), 850, 28, 156, 42, () =>
            {
                ClearAtlasResetConfirmation();
                SetResetConfirmation(false);
                _mapSettings.SetActive(true);
                _mapSettings.transform.SetAsLastSibling();
                _menuInteraction.interactable = false;
                EventSystem.current?.SetSelectedGameObject(_settingsBack.gameObject);
                RefreshMapSettings();
            });
            _mapSettings = Box(_panel.transform, "Personal settings", 0, 0, 1184, 936, Ink);
            // ignoreParentGroups keeps settings usable while the main panel's CanvasGroup is
            // non-interactable.
            _mapSettings.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            Border(_mapSettings);
            Label(_mapSettings.transform, L.Text("BEYOND SETTINGS"), 40, 30, 900, 56, 40, Gold, true);
            _settingsBack = ButtonAt(_mapSettings.transform, L.Text("Back"), 1020, 28,
                136, 42, () =>
                {
                    ClearAtlasResetConfirmation();
                    _mapSettings.SetActive(false);
                    _menuInteraction.interactable = true;
                    EventSystem.current?.SetSelectedGameObject(_settingsButton.gameObject);
                });
            Label(_mapSettings.transform, L.Text("DIFFICULTY"), 120, 96, 850, 34, 28, Gold, true);
            var difficultyNames = new[]
            {
                L.Text("Normal"), L.Text("Hard"), L.Text("Hell"), L.Text("BEYOND")
            };
            // Button index casts straight to BeyondDifficultyPreset, so preset values 0 to 3 match
            // the four labels in order.
            for (var index = 0; index < _difficultyButtons.Length; index++)
            {
                var preset = (BeyondDifficultyPreset)index;
                _difficultyButtons[index] = ButtonAt(_mapSettings.transform, difficultyNames[index],
                    120 + index * 238, 136, 220, 42, () => SelectDifficulty(preset));
            }
            _difficultyInfo = Label(_mapSettings.transform, "", 120, 184, 950, 56, 20, Muted);
            Label(_mapSettings.transform, L.Text("MINIMAP"), 120, 248, 850, 34, 28, Gold, true);
            Explanation(_mapSettings.transform,
                L.Text("(Rifts and numbered floors · saved automatically · no restart)"),
                120, 286, 930, 28);
            _mapSize = Label(_mapSettings.transform, "", 120, 326, 530, 42, 28, Color.white);
            // Steps of 5; AdjustMapSetting clamps the result and RefreshMapSettings disables a
            // button at its limit.
            _sizeDown = ButtonAt(_mapSettings.transform, "−", 700, 322, 100, 46,
                () => AdjustMapSetting(true, -5));
            _sizeUp = ButtonAt(_mapSettings.transform, "+", 820, 322, 100, 46,
                () => AdjustMapSetting(true, 5));
            _mapOpacity = Label(_mapSettings.transform, "", 120, 384, 530, 42, 28, Color.white);
            _opacityDown = ButtonAt(_mapSettings.transform, "−", 700, 380, 100, 46,
                () => AdjustMapSetting(false, -5));
            _opacityUp = ButtonAt(_mapSettings.transform, "+", 820, 380, 100, 46,
                () => AdjustMapSetting(false, 5));
            Explanation(_mapSettings.transform,
                L.Text("(Close the menu to see your changes. 0% opacity hides the minimap.\nFull overview appearance is unchanged. Screen limits may cap size.\nMap zoom controls change the ground shown, independently of panel size.)"), 120, 440, 930, 76);
            // Restores size and opacity to 100 and the visible span to 120, a value this panel has
            // no control for. Nothing changes if the settings object is missing.
            ButtonAt(_mapSettings.transform, L.Text("Restore defaults"), 120, 526, 360, 44, () =>
            {
                var settings = BeyondPlugin.Instance?.Settings;
                if (settings == null) return;
                settings.MinimapSize.Value = 100;
                settings.MinimapOpacity.Value = 100;
                settings.MinimapVisibleSpan.Value = 120f;
                RefreshMapSettings();
            });
            // Toggles chat availability and repaints the label at once.
            _chatAvailability = ButtonAt(_mapSettings.transform, "", 520, 526, 550, 44,
                () =>
                {
                    BeyondPlugin.Instance?.GlobalChat?.ToggleAvailability();
                    RefreshChatAvailability();
                });
            _chatAvailabilityText = _chatAvailability.GetComponentInChildren<UnityEngine.UI.Text>();
            Label(_mapSettings.transform, L.Text("BEYOND PROGRESS"),
                120, 596, 850, 36, 28, Gold, true);
            // Needs _mapSettings to exist, since the Reset Atlas button and its reason label are
            // placed on it.
            BuildAtlasReset();
            // Opens the two-step wipe confirmation only while _canReset is true.
            _reset = ButtonAt(_mapSettings.transform, L.Text("Reset progress"), 120, 722, 360, 48, () =>
            {
                if (_canReset) SetResetConfirmation(true);
            });
            _resetReason = Label(_mapSettings.transform, "", 520, 712, 550, 76, 20, Muted);
            Label(_mapSettings.transform, L.Text("TRANSACTION RECOVERY"), 120, 820, 850, 32, 25, Gold, true);
            _dismissal = ButtonAt(_mapSettings.transform, L.Text("Dismiss transactions"), 120, 865, 360, 48,
                () => SetDismissalConfirmation(true));
            _dismissalReason = Label(_mapSettings.transform, "", 520, 853, 550, 70, 20, Muted);
            // The dismissal box is a child of the main panel and, like the others, ignores parent
            // groups so it stays usable over the locked settings.
            _dismissalConfirmation = Box(_panel.transform, "Confirm transaction dismissal", 240, 190,
                700, 550, Ink);
            Border(_dismissalConfirmation);
            _dismissalConfirmation.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            Label(_dismissalConfirmation.transform, L.Text("DISMISS TRANSACTIONS?"), 28, 26, 644, 45,
                30, Gold, true);
            Label(_dismissalConfirmation.transform,
                L.Text("Abandon this character's unfinished Beyond payments, rewards and item operations. Clear active transaction history and recovery buffers.\n\nUnfinished value can be LOST. DUPLICATES can occur. Nothing will be refunded or reissued. There is no in-game undo."),
                28, 88, 644, 255, 24, Color.white);
            Label(_dismissalConfirmation.transform,
                L.Text("Current bank, items, progress and private storage stay. From the refuge, you return safely outside first. Loose floor/shop items can be lost on reset. Originals stay backed up locally."),
                28, 355, 644, 95, 20, Muted);
            // Closes the box before asking the client to dismiss, so focus returns to the settings
            // panel first.
            _dismissalConfirm = ButtonAt(_dismissalConfirmation.transform,
                L.Text("Dismiss unfinished work"), 310, 470, 360, 52, () =>
                {
                    SetDismissalConfirmation(false);
                    BeyondPlugin.Instance?.Runtime?.Client?.DismissTransactions();
                });
            ButtonAt(_dismissalConfirmation.transform, L.Text("Cancel"), 30, 470, 250, 52,
                () => SetDismissalConfirmation(false));
            _dismissalConfirmation.SetActive(false);
            _mapSettings.SetActive(false);
        }

        /// <summary>
        /// Showing requires a client with an empty block reason; a missing client gives length 1
        /// and the request is refused. Hiding always proceeds.
        /// </summary>
        private void SetDismissalConfirmation(bool show)
        {
            if (show && (BeyondPlugin.Instance?.Runtime?.Client
                    ?.TransactionDismissalBlockReason.Length ?? 1) != 0) return;
            _dismissalConfirmation.SetActive(show);
            // Locks the settings panel while the box is shown and unlocks it on close, whatever
            // other overlays are open.
            _mapSettings.GetComponent<CanvasGroup>().interactable = !show;
            if (show)
            {
                _dismissalConfirmation.transform.SetAsLastSibling();
                EventSystem.current?.SetSelectedGameObject(_dismissalConfirm.gameObject);
            }
            else if (_mapSettings.activeSelf)
                EventSystem.current?.SetSelectedGameObject(_dismissal.gameObject);
        }

        /// <summary>
        /// Enables both dismissal buttons only when nothing blocks dismissal, and closes an open
        /// box as soon as a block appears.
        /// </summary>
        private void RefreshDismissal()
        {
            var blocked = BeyondPlugin.Instance?.Runtime?.Client?.TransactionDismissalBlockReason ??
                L.Text("Waiting for your character and host.");
            _dismissal.interactable = _dismissalConfirm.interactable = blocked.Length == 0;
            _dismissalReason.text = blocked.Length == 0
                ? L.Text("Abandon unfinished work. Loss and duplicates are possible.\nCurrent items, bank and earned progress stay.")
                : L.Resolve(blocked);
            if (blocked.Length != 0 && _dismissalConfirmation.activeSelf)
                SetDismissalConfirmation(false);
        }

        /// <summary>
        /// Opening always restarts at the first step: Reset visible, Confirm wipe hidden. Closing
        /// returns focus to the Reset progress button if settings are still shown.
        /// </summary>
        private void SetResetConfirmation(bool show)
        {
            _confirmation.SetActive(show);
            _mapSettings.GetComponent<CanvasGroup>().interactable = !show;
            if (show)
            {
                _confirm.gameObject.SetActive(true);
                _finalConfirm.gameObject.SetActive(false);
                _confirmation.transform.SetAsLastSibling();
                EventSystem.current?.SetSelectedGameObject(_confirm.gameObject);
            }
            else if (_mapSettings.activeSelf)
            {
                EventSystem.current?.SetSelectedGameObject(_reset.gameObject);
            }
        }

        /// <summary>
        /// Clears every settings overlay, unlocks both CanvasGroups, and drops keyboard selection
        /// if it points into the menu, so hidden controls keep no focus.
        /// </summary>
        private void HideMapSettings()
        {
            ClearAtlasResetConfirmation();
            if (_mapSettings != null)
            {
                _mapSettings.SetActive(false);
                _mapSettings.GetComponent<CanvasGroup>().interactable = true;
            }
            if (_dismissalConfirmation != null) _dismissalConfirmation.SetActive(false);
            if (_menuInteraction != null) _menuInteraction.interactable = true;
            var eventSystem = EventSystem.current;
            if (eventSystem == null || _panel == null) return;
            var selected = eventSystem.currentSelectedGameObject;
            if (selected != null && selected.transform.IsChildOf(_panel.transform))
                eventSystem.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Reads the current config value and clamps size to 50–150 and opacity to 0–100: size 148
        /// + 5 becomes 150, and opacity 3 − 5 becomes 0.
        /// </summary>
        private void AdjustMapSetting(bool size, int delta)
        {
            // Adjust from ConfigEntry's actual value, not from subset displays.
            var settings = BeyondPlugin.Instance?.Settings;
            if (settings == null) return;
            ConfigEntry<int> setting = size ? settings.MinimapSize : settings.MinimapOpacity;
            setting.Value = Mathf.Clamp(setting.Value + delta, size ? 50 : 0, size ? 150 : 100);
            RefreshMapSettings();
        }

        /// <summary>
        /// Does nothing while settings are hidden. Difficulty and chat are refreshed on every call;
        /// size and opacity labels and their buttons are rewritten only when either value changes.
        /// </summary>
        private void RefreshMapSettings()
        {
            if (!_mapSettings.activeSelf) return;

            var settings = BeyondPlugin.Instance?.Settings;
            if (settings == null) return;
            RefreshDifficulty(settings);
            RefreshChatAvailability();
            var size = settings.MinimapSize.Value;
            var opacity = settings.MinimapOpacity.Value;
            if (_shownSize == size && _shownOpacity == opacity) return;
            _shownSize = size;
            _shownOpacity = opacity;
            _mapSize.text = L.Format("Size: {0}%", size);
            _mapOpacity.text = L.Format("Opacity: {0}%", opacity);
            _sizeDown.interactable = size > 50;
            _sizeUp.interactable = size < 150;
            _opacityDown.interactable = opacity > 0;
            _opacityUp.interactable = opacity < 100;
        }

        private void RefreshChatAvailability()
        {
            var chat = BeyondPlugin.Instance?.GlobalChat;
            _chatAvailability.interactable = chat != null;
            var label = chat == null
                ? L.Text("Beyond chat: Unavailable")
                : chat.AvailableOutsideBeyond ? L.Text("Beyond chat: Always")
                : L.Text("Beyond chat: Inside Beyond");
            // The label is assigned only when its text differs, so no UI rebuild runs each frame.
            if (_chatAvailabilityText.text != label) _chatAvailabilityText.text = label;
        }

        /// <summary>
        /// Rejects preset values outside the valid range before asking the client to change the
        /// difficulty.
        /// </summary>
        private void SelectDifficulty(BeyondDifficultyPreset preset)
        {
            if (!BeyondDifficultyRules.Valid((int)preset)) return;
            BeyondPlugin.Instance?.Runtime?.Client?.SelectDifficulty(preset);
        }

        /// <summary>
        /// The server reads its own config value; a client shows the host's reported difficulty,
        /// which may be null. Work is skipped when the shown key (−1 for none) and permission are
        /// unchanged.
        /// </summary>
        private void RefreshDifficulty(BeyondSettings settings)
        {
            var canChoose = BeyondPlugin.Instance?.Runtime?.Client?.CanChangeDifficulty == true;
            var selected = ZNet.instance?.IsServer() == true
                ? settings.Difficulty.Value
                : BeyondPlugin.Instance?.Runtime?.Client?.HostDifficulty;
            var key = selected.HasValue ? (int)selected.Value : -1;
            if (_shownDifficulty == key && _shownDifficultyHost == canChoose) return;
            _shownDifficulty = key;
            _shownDifficultyHost = canChoose;
            for (var index = 0; index < _difficultyButtons.Length; index++)
            {
                var preset = (BeyondDifficultyPreset)index;
                // A null difficulty never equals a preset, so no button is highlighted or disabled
                // as active until the host's value arrives.
                var active = selected == preset;
                _difficultyButtons[index].interactable = canChoose && !active;
                _difficultyButtons[index].GetComponentInChildren<UnityEngine.UI.Text>().color =
                    active ? Gold : Color.white;
            }
            // Multipliers are printed with invariant formatting. An unknown or invalid difficulty
            // shows the waiting text.
            _difficultyInfo.text = selected != null && BeyondDifficultyRules.Valid((int)selected.Value)
                ? L.Format("Enemy HP ×{0} · damage ×{1}\n{2}",
                    BeyondDifficultyRules.Health(selected.Value).ToString("0.##", CultureInfo.InvariantCulture),
                    BeyondDifficultyRules.Damage(selected.Value).ToString("0.##", CultureInfo.InvariantCulture),
                    canChoose ? L.Text("Saved for new Beyond runs. Existing runs keep their difficulty.")
                        : L.Text("Only server admins can change difficulty for new Beyond runs."))
                : L.Text("Waiting for the host's difficulty setting.");
        }
    }
}
