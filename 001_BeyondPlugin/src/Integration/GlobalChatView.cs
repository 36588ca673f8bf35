/*
 * Draws the in-game global chat panel and decides who owns keyboard input each frame. The owner
 * calls Tick every frame: it builds the canvas lazily under the game's custom GUI root, fits it to
 * the safe area, and repaints state and messages only when the service or language revisions
 * change. Passive mode shows up to three recent, unmuted messages below the top canvas order with
 * no controls. The shortcut switches to interactive mode, which takes an input-block lease, raises
 * the canvas and blocks clicks behind it. Harmony prefixes on the native chat and menu updates
 * skip them while this view captures input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UI = UnityEngine.UI;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Holds one chat panel and its Unity objects. The static fields are shared by every instance, and
/// the Harmony prefixes read them to find the single view that currently owns input.
/// </summary>
internal sealed class GlobalChatView : IDisposable
{
    private const string DiscordInvite = "https://discord.example/invite/example";
    private const float DefaultWidth = 430f;
    private const float ControlsHeight = 166f;
    private const float SectionGap = 8f;
    private const float PassiveHeight = 196f;
    private const float PassiveBodyHeight = 112f;

    private static readonly Color Muted = new Color(0.76f, 0.79f, 0.84f, 1f);
    /// <summary>
    /// Read by reflection and treated as a count of active input-block requests. It is null when
    /// the field does not exist, which leaves the input guards uninstalled.
    /// </summary>
    private static readonly FieldInfo InputRequests =
        typeof(GUIManager).GetField("InputBlockRequests", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Frame on which capture started or ended. The native prefixes skip their update on that
    /// frame, so the key that toggled capture is not handled a second time by the game's chat or
    /// menu.
    /// </summary>
    private static int _nativeCaptureFrame = -1;
    private static Font _plainFont;
    /// <summary>
    /// The view that last began interaction. CanInteract and Capturing require this to be the
    /// current view, and ReleaseInput clears it only when it still points here.
    /// </summary>
    private static GlobalChatView _inputOwner;

    private readonly GlobalChatService _service;
    private readonly ConfigEntry<KeyboardShortcut> _shortcut;
    private GameObject _canvasRoot;
    private GameObject _guiParent;
    private GameObject _focusShield;
    private GameObject _panel;
    private GameObject _conversation;
    private GameObject _controls;
    private RectTransform _parent;
    private RectTransform _content;
    private RectTransform _viewport;
    private Canvas _canvas;
    private CanvasGroup _conversationInput;
    private Image _conversationBackground;
    private Text _room;
    private Text _openingHint;
    private Text _feedback;
    private Text _interaction;
    private Text _empty;
    private Text _count;
    private Text _selected;
    private Button _enabled;
    private Button _send;
    private Button _discord;
    private Button _mute;
    private Button _unmuteAll;
    private InputField _compose;
    private ScrollRect _scroll;
    private bool _disposed;
    /// <summary>
    /// _eligible is the flag from the latest Tick. _wasEligible detects the change from ineligible
    /// to eligible, which resets the selection and notice.
    /// </summary>
    private bool _eligible;
    private bool _wasEligible;
    private bool _interacting;
    private bool _inputGuards;
    private bool _warned;
    /// <summary>
    /// Stays false until the first paint after a rebuild, which makes that paint scroll to the
    /// newest message.
    /// </summary>
    private bool _hasPaintedMessages;
    /// <summary>
    /// A notice is shown until Time.unscaledTime passes this value; Notice sets it five seconds
    /// ahead.
    /// </summary>
    private float _feedbackUntil;
    private bool? _shownConnected;
    /// <summary>
    /// Zero means no sender is selected. Rows for sender 0 can never be selected.
    /// </summary>
    private ulong _selectedSender;
    /// <summary>
    /// Lease over GUIManager.BlockInput. Held reports whether this view currently blocks game
    /// input.
    /// </summary>
    private readonly InputBlockLease _input = new InputBlockLease(GUIManager.BlockInput);
    private readonly List<MessageRow> _rows = new List<MessageRow>(100);
    /// <summary>
    /// Holds indexes into the service message list for passive mode, newest first, capped at three.
    /// </summary>
    private readonly int[] _passiveMessages = new int[3];
    private readonly Harmony _harmony = new Harmony("Beyond.GlobalChat.Input");
    /// <summary>
    /// Service revision last painted into the rows. -1 forces PaintMessages on the next Tick, and
    /// many actions set it for that reason.
    /// </summary>
    private int _revision = -1;
    /// <summary>
    /// Frame of the last send attempt. Enter is handled both in Tick and in onEndEdit, so this
    /// guard stops one keypress from sending twice.
    /// </summary>
    private int _sendFrame = -1;
    private int _stateRevision = -1;
    private int _languageRevision = -1;
    private float _width = DefaultWidth;
    private float _conversationHeight = 240f;
    private string _notice = "";
    private string _selectedName = "";
    private string _shownStatus = "";
    private int _shownMembers = -1;
    private int _shownCharacters = -1;
    /// <summary>
    /// Time at which the oldest shown passive message reaches ReceivedAt + 120. Reaching it forces
    /// a repaint even if the service revision has not changed.
    /// </summary>
    private double _nextPassiveRefresh = double.PositiveInfinity;

    /// <summary>
    /// Binds the shortcut setting (F7 by default) and tries to install the native input guards
    /// once. Without the guards the view can still display messages, but it never enters
    /// interactive mode.
    /// </summary>
    internal GlobalChatView(GlobalChatService service, ConfigFile config)
    {
        _service = service;
        using var settings = new SettingsLayout(config, BeyondDataPaths.ConfigBackups);
        _shortcut = settings.Bind("00 - Interface", "Global chat shortcut",
            new KeyboardShortcut(KeyCode.F7),
            "Focus Beyond global chat wherever the Beyond chat setting allows it. Escape returns to the game. Normal local chat keeps its own key.");
        InstallInputGuards();
    }

    /// <summary>
    /// Runs the per-frame update in this order: eligibility, view creation, shortcut and Escape
    /// handling, Enter-to-send, language change, fit, state paint, then message paint. Any
    /// exception hides the panel and marks controls not ready. The warning is logged only once.
    /// </summary>
    internal void Tick(bool eligible)
    {
        if (_disposed) return;
        _eligible = eligible;
        if (!eligible)
        {
            _service.SetControlsReady(false);
            Hide(leave: true);
            _wasEligible = false;
            return;
        }
        // On the first eligible Tick after being ineligible, the notice and selection are cleared
        // and a full message repaint is forced.
        if (!_wasEligible)
        {
            _wasEligible = true;
            _notice = "";
            _selectedSender = 0;
            _selectedName = "";
            _revision = -1;
        }
        try
        {
            if (!EnsureView())
            {
                _service.SetControlsReady(false);
                Hide(leave: false);
                return;
            }
            _panel!.SetActive(true);
            // Another game window or focused field takes priority. Interaction and any held lease
            // are dropped so that both never own input at the same time.
            bool otherUi = OtherUi();
            if (otherUi && (_interacting || _input.Held)) ReleaseInput();
            // The shortcut toggles the mode, but only when no other UI is open, so it cannot open
            // chat over a menu.
            if (!otherUi && MenuInput.ShortcutDown(_shortcut.Value))
            {
                if (_interacting) ReleaseInput();
                else BeginInteraction();
            }
            // Escape or the gamepad B button leaves chat. The capture frame is recorded before
            // release so the menu prefix ignores this same Escape and does not open the pause
            // menu.
            if (_interacting &&
                (UnityInput.Current.GetKeyDown(KeyCode.Escape) ||
                 ZInput.GetButtonDown("JoyButtonB")))
            {
                _nativeCaptureFrame = Time.frameCount;
                MenuInput.ClosingWithEscape();
                ReleaseInput();
            }
            // Enter sends only while the compose field is focused. Send itself rejects a second
            // call on the same frame.
            if (_interacting && _compose != null && _compose.isFocused &&
                (UnityInput.Current.GetKeyDown(KeyCode.Return) || UnityInput.Current.GetKeyDown(KeyCode.KeypadEnter)))
                Send();
            // Tells the service the player is composing while the field is focused or still holds
            // unsent text.
            _service.IsComposing = _interacting && _compose != null &&
                (_compose.isFocused || _compose.text.Length > 0);
            // A language change invalidates every cached label. All revisions are reset so that
            // the next paints rebuild the text.
            if (_languageRevision != L.Revision)
            {
                _languageRevision = L.Revision;
                _revision = -1;
                _stateRevision = -1;
                _shownConnected = null;
                PaintInteractionHint();
            }
            Fit();
            PaintState();
            // In passive mode, messages are repainted either on a new revision or when a shown
            // message ages past its refresh time.
            if (_revision != _service.Revision || (!_interacting && GlobalChatService.Now >= _nextPassiveRefresh))
                PaintMessages();
            // Controls are reported ready only when the Harmony input guards were installed.
            _service.SetControlsReady(_inputGuards);
        }
        catch (Exception ex)
        {
            // The panel is hidden and input released rather than rethrown, so a UI failure leaves
            // the game playable.
            _service.SetControlsReady(false);
            Hide(leave: false);
            if (!_warned)
            {
                _warned = true;
                Debug.LogWarning($"Beyond global chat panel unavailable: {ex.GetBaseException().Message}");
            }
        }
    }

    /// <summary>
    /// Returns false while the custom GUI root is missing or inactive. The canvas is rebuilt only
    /// when that root object changes. The build ends with both the panel and the controls inactive;
    /// Tick activates the panel right after this returns.
    /// </summary>
    private bool EnsureView()
    {
        var parent = GUIManager.CustomGUIBack;
        if (parent == null || !parent.activeInHierarchy) return false;
        // With an unchanged parent, the existing objects are reused and nothing is recreated.
        if (_panel != null && _canvasRoot != null && _guiParent == parent) return true;
        // Input is released and the old canvas destroyed before rebuilding. Rows and cached
        // "shown" values belonged to the old objects and are reset.
        ReleaseInput();
        if (_canvasRoot != null) UnityEngine.Object.Destroy(_canvasRoot);
        _rows.Clear();
        _hasPaintedMessages = false;
        _stateRevision = -1;
        _shownConnected = null;
        _shownCharacters = -1;
        _shownStatus = "";
        _guiParent = parent;
        var targetCanvas = parent.GetComponentInParent<Canvas>();
        _canvasRoot = new GameObject("Beyond chat canvas",
            typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster))
        { layer = 5 };
        _canvas = _canvasRoot.GetComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.pixelPerfect = true;
        // Passive mode sorts at the lowest order so game UI draws above the panel; PaintPriority
        // raises it to the highest order while interacting.
        _canvas.sortingOrder = -32768;
        if (targetCanvas != null)
        {
            _canvas.sortingLayerID = targetCanvas.sortingLayerID;
            _canvas.targetDisplay = targetCanvas.targetDisplay;
            _canvas.additionalShaderChannels = targetCanvas.additionalShaderChannels;
        }
        _parent = _canvasRoot.GetComponent<RectTransform>();
        // A full-screen transparent raycast target. It is active only while interacting and
        // swallows clicks meant for UI underneath.
        _focusShield = Box(_parent, "Chat focus shield", 0, 0, 0, 0, Color.clear);
        var focusRect = (RectTransform)_focusShield.transform;
        focusRect.anchorMin = Vector2.zero; focusRect.anchorMax = Vector2.one; focusRect.offsetMin = focusRect.offsetMax = Vector2.zero;
        _focusShield.GetComponent<Image>().raycastTarget = true;
        _focusShield.SetActive(false);
        _panel = new GameObject("Beyond global chat", typeof(RectTransform)) { layer = 5 };
        _panel.transform.SetParent(_parent, false);
        Place((RectTransform)_panel.transform, 0, 0, _width, _conversationHeight + SectionGap + ControlsHeight);
        _conversation = Box(_panel.transform, "Conversation", 0, 0, _width, _conversationHeight, new Color(0, 0, 0, 0.30f));
        _conversationBackground = _conversation.GetComponent<Image>();
        // This CanvasGroup keeps the conversation unclickable in passive mode. PaintState and
        // ReleaseInput toggle it with the mode.
        _conversationInput = _conversation.AddComponent<CanvasGroup>();
        _conversationInput.blocksRaycasts = false;
        _conversationInput.interactable = false;
        _room = Label(_conversation.transform, "", 12, 8, _width - 24, 24, 17, new Color(0.77f, 0.56f, 1f, 1f));
        if (GUIManager.Instance.NorseBold != null) _room.font = GUIManager.Instance.NorseBold;
        _room.alignment = TextAnchor.MiddleLeft;
        _room.horizontalOverflow = HorizontalWrapMode.Overflow;
        _openingHint = Label(_conversation.transform, "", 12, 8, _width - 24, 24, 17, _room.color);
        _openingHint.font = _room.font;
        _openingHint.alignment = TextAnchor.MiddleRight;
        _openingHint.horizontalOverflow = HorizontalWrapMode.Overflow;
        _viewport = Box(_conversation.transform, "Clipped conversation", 8, 38, _width - 16,
            _conversationHeight - 38 - 8, Color.clear).GetComponent<RectTransform>();
        _viewport.gameObject.AddComponent<RectMask2D>();
        _content = new GameObject("Bounded messages", typeof(RectTransform)).GetComponent<RectTransform>();
        _content.gameObject.layer = 5;
        _content.SetParent(_viewport, false);
        // Content starts as tall as the viewport. PaintMessages later grows it to the painted
        // rows' total height.
        Stretch(_content, 0, 0, 0, _conversationHeight - 38 - 8);
        _scroll = _conversation.AddComponent<ScrollRect>();
        _scroll.viewport = _viewport;
        _scroll.content = _content;
        _scroll.horizontal = false;
        _scroll.vertical = true;
        _scroll.inertia = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 300f;
        // Scrolling stays off until interaction starts, so the mouse wheel does not move passive
        // messages.
        _scroll.enabled = false;
        _empty = Label(_content, L.Text("No recent messages yet."), 4, 6, _width - 24, 70, 17, Color.white);
        _controls = Box(_panel.transform, "Chat controls", 0, _conversationHeight + SectionGap, _width, ControlsHeight, new Color(0.035f, 0.043f, 0.055f, 0.94f));
        var welcome = Label(_controls.transform, L.Text("Welcome to Beyond chat"), 12, 8, _width - 24, 16, 12, Color.white);
        Stretch(welcome.rectTransform, 12, 12, 8, 16);
        var textBox = Box(_controls.transform, "Chat message", 12, 29, _width - 100, 32, new Color(0.10f, 0.115f, 0.14f, 1f));
        textBox.GetComponent<Image>().raycastTarget = true;
        _compose = textBox.AddComponent<InputField>();
        _compose.targetGraphic = textBox.GetComponent<Image>();
        _compose.textComponent = Label(textBox.transform, "", 8, 5, _width - 116, 24, 17, Color.white);
        _compose.textComponent.alignment = TextAnchor.MiddleLeft;
        _compose.placeholder = Label(textBox.transform, L.Text("Write to this English room..."), 8, 5, _width - 116, 24, 15, Muted);
        Stretch(_compose.textComponent.rectTransform, 8, 8, 5, 24); Stretch(_compose.placeholder.rectTransform, 8, 8, 5, 24);
        _compose.characterLimit = 300;
        _compose.lineType = InputField.LineType.SingleLine;
        _compose.navigation = new Navigation { mode = Navigation.Mode.None };
        // onEndEdit also fires when focus is lost. The Return key check keeps a click elsewhere
        // from sending.
        _compose.onEndEdit.AddListener(_ =>
        {
            if (_interacting && (UnityInput.Current.GetKeyDown(KeyCode.Return) || UnityInput.Current.GetKeyDown(KeyCode.KeypadEnter))) Send();
        });
        // All button actions check CanInteract, so clicks are ignored unless this view currently
        // owns captured input.
        _send = ButtonAt(_controls.transform, L.Text("Send"), _width - 80, 29, 68, 32, Send);
        _discord = ButtonAt(_controls.transform, L.Text("Join Beyond Discord"), _width - 254, 136, 158, 24,
            () => { if (CanInteract) Application.OpenURL(DiscordInvite); });
        _enabled = ButtonAt(_controls.transform, L.Text("Disable"), _width - 90, 136, 78, 24,
            () =>
            {
                if (!CanInteract) return;
                _service.SetEnabled(!_service.Enabled);
                // Disabling chat also discards any draft text.
                if (!_service.Enabled && _compose != null) _compose.text = "";
                _revision = -1;
            });
        _mute = ButtonAt(_controls.transform, L.Text("Mute sender"), 12, 66, 108, 23,
            () =>
            {
                // Mute toggles the selected sender. With no selection (0) nothing happens.
                if (!CanInteract || _selectedSender == 0) return;
                _service.ToggleMute(_selectedSender);
                _revision = -1;
            });
        _selected = Label(_controls.transform, L.Text("Select a live message"), 128, 70, _width - 260, 18, 12, Muted);
        _unmuteAll = ButtonAt(_controls.transform, L.Text("Unmute all (0)"), _width - 124, 66, 112, 23,
            () =>
            {
                if (!CanInteract || _service.MutedCount == 0) return;
                _service.UnmuteAll(); Notice(L.Wire("All senders are unmuted on this computer."));
            });
        _count = Label(_controls.transform, "0/300", 12, 140, 60, 18, 11, Muted);
        _feedback = Label(_controls.transform, "", 12, 93, _width - 24, 27, 11, Muted);
        _feedback.fontStyle = FontStyle.Italic;
        _interaction = Label(_controls.transform, "", 12, 121, _width - 24, 13, 11, Muted);
        _interaction.fontStyle = FontStyle.Italic;
        PaintInteractionHint();
        Layout();
        // Controls stay hidden until interaction. The panel is left inactive here and Tick
        // activates it right after.
        _controls.SetActive(false);
        _revision = -1;
        _panel.SetActive(false);
        return true;
    }

    /// <summary>
    /// Computes a UI scale from the safe area and sizes the panel beside the minimap reserve. It
    /// lays out again only when the size moves by more than 0.25 units. Example for a 1920x1080
    /// safe area: the scale is 1, the reserve is clamp(135, 70, 116) + 48 = 164, and the width is
    /// 430. The height is 518 when interacting and 196 when passive. The panel sits at x 18 and y
    /// -164.
    /// </summary>
    private void Fit()
    {
        if (_panel == null || _parent == null || _canvas == null) return;
        var safe = Screen.safeArea;
        if (safe.width < 1 || safe.height < 1) safe = new Rect(0, 0, Screen.width, Screen.height);
        // The scale is at least 1 per 1080 rows of height. It is capped so a 360x480 layout still
        // fits, giving 2 at 3840x2160.
        float scale = Mathf.Min(Mathf.Max(1f, safe.height / 1080f),
            Mathf.Min(safe.width / 360f, safe.height / 480f));
        // A degenerate screen gives a scale of zero or less, and nothing is changed.
        if (scale <= 0f) return;
        // Keep the panel beside the usual minimap while preserving its reading size.
        float reserve = Mathf.Clamp(safe.height * 0.125f, 70f * scale, 116f * scale) + 48f * scale;
        float panelWidth = Mathf.Min(Mathf.Clamp(safe.width / scale * 0.28f, 340f, DefaultWidth), safe.width / scale - 36f);
        float fitHeight = (safe.height - reserve - 18f * scale) / scale;
        float panelHeight = Mathf.Min(Mathf.Clamp(safe.height / scale * 0.48f, 240f, 520f), fitHeight - ControlsHeight - SectionGap);
        // Passive mode caps the height so the small three-message view does not cover the screen.
        if (!_interacting) panelHeight = Mathf.Min(panelHeight, PassiveHeight);
        if (panelWidth < 1 || panelHeight < 1) return;
        // Snap only after the reserve is fitted. A tiny short-height cap must not
        // round up and paint beyond the minimap or the bottom safe edge.
        panelWidth = Mathf.Round(panelWidth * scale) / scale;
        panelHeight = Mathf.Round(panelHeight * scale) / scale;
        // A size change moves every child and forces a message repaint, because row widths depend
        // on _width.
        if (Mathf.Abs(_width - panelWidth) > 0.25f || Mathf.Abs(_conversationHeight - panelHeight) > 0.25f)
        {
            _width = panelWidth;
            _conversationHeight = panelHeight;
            Layout();
            _revision = -1;
        }
        _canvas.scaleFactor = scale;
        var rect = (RectTransform)_panel.transform;
        rect.localScale = Vector3.one;
        // Position is rounded in screen pixels, then divided back into canvas units, keeping the
        // panel pixel-aligned at any scale.
        rect.anchoredPosition = new Vector2(Mathf.Round(safe.xMin + 18f * scale) / scale,
            -Mathf.Round(Screen.height - safe.yMax + reserve) / scale);
    }

    /// <summary>
    /// Places every child from _width and _conversationHeight. The panel includes the controls'
    /// height only while interacting. It must run after any change to those two sizes.
    /// </summary>
    private void Layout()
    {
        if (_panel == null || _controls == null || _conversation == null || _viewport == null) return;
        ((RectTransform)_panel.transform).sizeDelta = new Vector2(_width,
            _conversationHeight + (_interacting ? ControlsHeight + SectionGap : 0));
        Place((RectTransform)_conversation.transform, 0, 0, _width, _conversationHeight);
        LayoutTitle();
        Place(_viewport, 8, 38, _width - 16, _conversationHeight - 38 - 8);
        Place(_empty.rectTransform, 4, 6, _width - 24, 70);
        Place((RectTransform)_controls.transform, 0, _conversationHeight + SectionGap, _width, ControlsHeight);
        Place((RectTransform)_compose.transform, 12, 29, _width - 100, 32);
        Place((RectTransform)_send.transform, _width - 80, 29, 68, 32);
        Place((RectTransform)_discord.transform, _width - 254, 136, 158, 24);
        Place((RectTransform)_enabled.transform, _width - 90, 136, 78, 24);
        Place(_selected.rectTransform, 128, 70, _width - 260, 18);
        Place((RectTransform)_unmuteAll.transform, _width - 124, 66, 112, 23);
        Place(_count.rectTransform, 12, 140, 60, 18);
        Place(_feedback.rectTransform, 12, 93, _width - 24, 27);
        Place(_interaction.rectTransform, 12, 121, _width - 24, 13);
    }

    /// <summary>
    /// Applies the current mode and service state to all widgets every Tick. The room title and
    /// status notice are recomputed only when the service revision changes.
    /// </summary>
    private void PaintState()
    {
        if (_panel == null) return;
        PaintPriority();
        _controls!.SetActive(_interacting);
        _room!.gameObject.SetActive(true);
        _openingHint!.gameObject.SetActive(true);
        // The dark background shows only while interacting. Passive messages float over the game
        // with only text shadows.
        _conversationBackground!.color = _interacting ? new Color(0, 0, 0, 0.30f) : Color.clear;
        // The title is laid out again only when the hint text changes. This happens on mode or
        // language change, because LayoutTitle may shrink the font.
        string opening = _interacting ? L.Format("[{0}] to close", _shortcut.Value) : L.Format("[{0}] to open", _shortcut.Value);
        if (_openingHint.text != opening) { _openingHint.text = opening; LayoutTitle(); }
        _conversationInput!.blocksRaycasts = _interacting;
        _conversationInput.interactable = _interacting;
        _conversationBackground.raycastTarget = _interacting;
        _scroll!.enabled = _interacting;
        _enabled!.GetComponentInChildren<Text>().text = _service.Enabled ? L.Text("Disable") : L.Text("Enable");
        // The online count shows 0 while disconnected, whatever member count the service reports.
        if (_stateRevision != _service.Revision)
        {
            _stateRevision = _service.Revision;
            if (_shownConnected != _service.Connected || _shownMembers != _service.MemberCount)
            {
                _shownConnected = _service.Connected;
                _shownMembers = _service.MemberCount;
                _room.text = L.Format("Beyond | English | {0} online", _service.Connected ? _shownMembers : 0);
                LayoutTitle();
            }
            if (_shownStatus != _service.Status)
            {
                _shownStatus = _service.Status;
                // A new status becomes a five-second notice only when chat is enabled but not
                // connected.
                if (!_service.Connected && _service.Enabled) Notice(_shownStatus);
            }
        }
        // Typing needs interaction plus an enabled and connected service. Send additionally needs
        // non-blank text.
        _compose!.interactable = _interacting && _service.Enabled && _service.Connected;
        _send!.interactable = _compose.interactable && !string.IsNullOrWhiteSpace(_compose.text);
        _mute!.interactable = _interacting && _selectedSender != 0;
        _mute.GetComponentInChildren<Text>().text = _selectedSender != 0 && _service.IsMuted(_selectedSender) ? L.Text("Unmute sender") : L.Text("Mute sender");
        _unmuteAll!.interactable = _interacting && _service.MutedCount > 0;
        _unmuteAll.GetComponentInChildren<Text>().text = L.Format("Unmute all ({0})", _service.MutedCount);
        _selected!.text = _selectedSender == 0 ? L.Text("Select a live message") :
            _service.IsMuted(_selectedSender) ? L.Text("Muted sender") : _selectedName;
        // The counter text is rebuilt only when the length changes, for example "12/300".
        if (_shownCharacters != _compose.text.Length)
        {
            _shownCharacters = _compose.text.Length;
            _count!.text = _shownCharacters + "/300";
        }
        // A live notice is limited to 140 characters through Plain. Otherwise the fixed privacy
        // line is shown.
        _feedback!.text = Time.unscaledTime < _feedbackUntil
            ? Plain(L.Resolve(_notice), 140)
            : L.Text("Shared chat: your Steam identity is visible. Only messages received here are kept temporarily on this client.");
    }

    /// <summary>
    /// Switches the canvas between the lowest and highest sort order and shows the focus shield
    /// only while interacting.
    /// </summary>
    private void PaintPriority()
    {
        if (_canvas != null) _canvas.sortingOrder = _interacting ? 32767 : -32768;
        if (_focusShield != null) _focusShield.SetActive(_interacting);
    }

    /// <summary>
    /// Fits the room title and open/close hint on one 17-point line. When their natural width
    /// exceeds the space, both shrink proportionally. Example: a width of 430 leaves 406; a natural
    /// width of 450 gives floor(17 * 406 / 450) = 15 points. The hint is right-aligned, and the
    /// title gets the remaining width minus a 12-unit gap.
    /// </summary>
    private void LayoutTitle()
    {
        if (_room == null || _openingHint == null) return;
        float availableWidth = _width - 12 * 2f;
        _room.fontSize = _openingHint.fontSize = 17;
        float naturalWidth = _room.preferredWidth + _openingHint.preferredWidth + 12f + 4f;
        if (naturalWidth > availableWidth)
            _room.fontSize = _openingHint.fontSize = Mathf.Max(1, Mathf.FloorToInt(17f * availableWidth / naturalWidth));
        float hintWidth = Mathf.Min(availableWidth - 12f, _openingHint.preferredWidth + 2f);
        Place(_room.rectTransform, 12, 8, availableWidth - hintWidth - 12f, 24);
        Place(_openingHint.rectTransform, _width - 12 - hintWidth, 8, hintWidth, 24);
    }

    /// <summary>
    /// Shows the key help only when the guards exist. Otherwise it explains that chat controls are
    /// unavailable.
    /// </summary>
    private void PaintInteractionHint()
    {
        if (_interaction == null) return;
        _interaction.text = _inputGuards ? L.Format("Enter: send  |  Esc / {0}: return to game", _shortcut.Value) :
            L.Text("Chat controls unavailable; local game input is preserved.");
    }

    /// <summary>
    /// Rebuilds the visible rows from the service messages. Interactive mode shows up to the newest
    /// 100 in chronological order. Passive mode shows up to three recent unmuted ones, oldest at
    /// top. Rows are pooled and reused; the stacked height sets the scroll content size.
    /// </summary>
    private void PaintMessages()
    {
        if (_content == null || _scroll == null || _empty == null) return;
        float returnPosition = _scroll.verticalNormalizedPosition;
        // Passive mode, the first paint, or a scroll position near the bottom (normalized below
        // 0.05) keep the view pinned to the newest message. Otherwise the reader's position is
        // restored.
        bool followLatest = !_interacting || !_hasPaintedMessages || returnPosition < 0.05f;
        var entries = _service.Messages;
        int visible = Math.Min(100, entries.Count);
        _nextPassiveRefresh = double.PositiveInfinity;
        if (!_interacting)
        {
            visible = 0;
            double now = GlobalChatService.Now;
            // Passive selection walks backward from the newest entry. When chat is disabled the
            // loop starts at -1 and finds nothing.
            for (int i = _service.Enabled ? entries.Count - 1 : -1;
                 i >= 0 && visible < _passiveMessages.Length; i--)
            {
                var entry = entries[i];
                if (_service.IsMuted(entry.Sender) ||
                    !GlobalChatPolicy.RecentMessage(entry.Sender, entry.ReceivedAt, now)) continue;
                _passiveMessages[visible++] = i;
                // The earliest time a shown message ages out becomes the next forced refresh, so
                // it disappears without a new message arriving.
                _nextPassiveRefresh = Math.Min(_nextPassiveRefresh, entry.ReceivedAt + 120d);
            }
        }
        int retain = Math.Min(visible, _rows.Count + 8);
        while (_rows.Count < retain) _rows.Add(new MessageRow(this, _content));
        int paint = Math.Min(visible, _rows.Count);
        // Interactive rows map to the last `paint` entries in order. Passive rows read the stored
        // indexes reversed, so the oldest of the three is drawn first.
        int first = entries.Count - paint;
        float y = 5f;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i]; bool painted = i < paint;
            row.Root.SetActive(painted);
            if (painted) y += row.Paint(entries[_interacting ? first + i : _passiveMessages[paint - i - 1]], y);
        }
        // A disabled service hides passive messages entirely. The empty-state label appears only
        // while interacting with nothing to show.
        _conversation!.SetActive(_interacting || _service.Enabled);
        _viewport!.gameObject.SetActive(_interacting || paint > 0);
        _empty.gameObject.SetActive(_interacting && paint == 0);
        _empty.text = _service.Enabled ? L.Text("No recent messages yet.") : L.Text("Chat is disabled on this computer.");
        _content.sizeDelta = new Vector2(0, Mathf.Max(_conversationHeight - 38 - 8, y + 4));
        _hasPaintedMessages = true;
        // The revision is stored only when every visible message got a row. Otherwise the next
        // Tick paints again to add more rows.
        _revision = _rows.Count < visible ? -1 : _service.Revision;
        _scroll.verticalNormalizedPosition = followLatest ? 0f : returnPosition;
    }

    /// <summary>
    /// Starts interaction only when the guards are installed and no input-block request is active.
    /// No other UI may be open either. It then refits to the taller size, takes ownership and the
    /// input lease, and focuses the compose field.
    /// </summary>
    private void BeginInteraction()
    {
        if (_inputGuards && InputRequests?.GetValue(null) is int requests && requests == 0 && !OtherUi())
        {
            _interacting = true;
            Fit();
            _revision = -1; _inputOwner = this; _input.Acquire();
            // Recording the frame keeps the native chat from reacting to the same shortcut press.
            _nativeCaptureFrame = Time.frameCount;
            PaintInteractionHint();
            PaintState();
            FocusCompose();
        }
    }

    /// <summary>
    /// Focuses the text field only when typing is currently allowed. Otherwise keyboard focus is
    /// left where it is.
    /// </summary>
    private void FocusCompose()
    {
        if (!_interacting || _compose == null || !_compose.interactable) return;
        _compose.Select();
        _compose.ActivateInputField();
    }

    /// <summary>
    /// Sends the draft through the service. On success it clears the text and notice. On failure
    /// the service's message is shown for five seconds. Focus is returned to the field in both
    /// cases.
    /// </summary>
    private void Send()
    {
        if (!CanInteract ||
            _compose == null || !_service.Enabled || !_service.Connected || _sendFrame == Time.frameCount) return;
        // The frame is claimed before TrySend, so a failed attempt also blocks a second try on the
        // same frame.
        _sendFrame = Time.frameCount;
        if (_service.TrySend(_compose.text, out string message))
        { _compose.text = ""; _notice = ""; _feedbackUntil = 0f; }
        else Notice(message);
        FocusCompose();
    }

    /// <summary>
    /// Stores a notice and shows it for five seconds of unscaled time, so it keeps counting down
    /// while the game is paused.
    /// </summary>
    private void Notice(string text) { _notice = text; _feedbackUntil = Time.unscaledTime + 5F; }

    /// <summary>
    /// Returns true when any game window, a native text input, or a pending connection dialog owns
    /// the screen. The same holds for an extra input-block request or a focused input field outside
    /// this panel.
    /// </summary>
    private bool OtherUi()
    {
        if ((Chat.instance != null && Chat.instance.HasFocus()) ||
            Console.IsVisible() || Menu.IsVisible() || (TextInput.instance != null && TextInput.instance.m_panel.activeSelf) ||
            StoreGui.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() ||
            (TextViewer.instance != null && TextViewer.instance.IsVisible()) || UnifiedPopup.IsVisible() ||
            PlayerCustomizaton.IsBarberGuiVisible() || Hud.InRadial() || Hud.IsPieceSelectionVisible() ||
            PassiveTree.UI.TreeWindow.IsOpen || Runtime.ProphecyView.IsOpen || BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true ||
            (ZNet.instance != null && (ZNet.instance.InPasswordDialog() || ZNet.instance.InConnectingScreen()))) return true;
        // A held lease counts as one request of this view's own, so only requests above that mean
        // someone else is blocking input.
        if (InputRequests?.GetValue(null) is int requests && requests > (_input.Held ? 1 : 0)) return true;
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // A selection inside this panel, or no selection at all, does not count as other UI.
        if (selected == null || (_panel != null && selected.transform.IsChildOf(_panel.transform))) return false;
        var field = selected.GetComponent<InputField>();
        var tmpField = selected.GetComponent<TMPro.TMP_InputField>();
        return (field != null && field.isFocused) || (tmpField != null && tmpField.isFocused);
    }

    /// <summary>
    /// Leaves interaction and can be called repeatedly. It lowers the canvas, disables the controls
    /// and raycasts, and drops ownership. It also clears any focus inside this panel and returns
    /// the input lease.
    /// </summary>
    private void ReleaseInput()
    {
        _service.IsComposing = false;
        // Only a real release from a held lease marks the frame, so that native chat and menu
        // ignore the key that closed chat.
        if (_input.Held) _nativeCaptureFrame = Time.frameCount;
        _interacting = false;
        PaintPriority();
        _revision = -1;
        if (_controls != null) _controls.SetActive(false);
        if (_conversationInput != null) _conversationInput.blocksRaycasts = _conversationInput.interactable = false;
        if (_scroll != null) _scroll.enabled = false;
        if (_conversationBackground != null) _conversationBackground.raycastTarget = false;
        // Ownership is cleared only if this view still holds it, leaving another owner untouched.
        if (ReferenceEquals(_inputOwner, this)) _inputOwner = null;
        var eventSystem = EventSystem.current;
        // Focus held by another UI is left alone. Only selections inside this panel are cleared.
        if (eventSystem != null && eventSystem.currentSelectedGameObject != null &&
            _panel != null && eventSystem.currentSelectedGameObject.transform.IsChildOf(_panel.transform))
            eventSystem.SetSelectedGameObject(null);
        if (_compose != null && _compose.isFocused) _compose.DeactivateInputField();
        _input.Dispose();
    }

    /// <summary>
    /// Releases input and hides the panel. leave clears the draft as well, which happens on
    /// eligibility loss and on Dispose.
    /// </summary>
    private void Hide(bool leave)
    {
        ReleaseInput();
        if (leave && _compose != null) _compose.text = "";
        if (_panel != null) _panel.SetActive(false);
    }

    /// <summary>
    /// Patches the native chat and menu Update methods with prefixes that can skip them. If either
    /// method is missing, or the request counter is not an int, it returns with guards off. A
    /// patching failure undoes any partial patch.
    /// </summary>
    private void InstallInputGuards()
    {
        try
        {
            var chat = AccessTools.DeclaredMethod(typeof(Chat), "Update", Type.EmptyTypes);
            var menu = AccessTools.DeclaredMethod(typeof(Menu), "Update", Type.EmptyTypes);
            // Both patches are needed together; a missing target leaves _inputGuards false and
            // interaction disabled.
            if (chat is null || menu is null || InputRequests?.FieldType != typeof(int)) return;
            // A Harmony prefix returning false skips the original method for that call, which is
            // how game input is suppressed.
            _harmony.Patch(chat, prefix: new HarmonyMethod(typeof(GlobalChatView), nameof(NativeChatInput)));
            _harmony.Patch(menu, prefix: new HarmonyMethod(typeof(GlobalChatView), nameof(NativeMenuInput)));
            _inputGuards = true;
        }
        catch (Exception ex)
        {
            // Removes any patch already applied, so the guards are either both installed or not
            // installed at all.
            _harmony.UnpatchSelf();
            Debug.LogWarning($"Beyond global chat input unavailable; native input retained: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// True only for the view that owns capture while it is interacting and actually capturing.
    /// Every click handler checks it.
    /// </summary>
    private bool CanInteract => _interacting && ReferenceEquals(_inputOwner, this) && Capturing;
    /// <summary>
    /// Capturing holds while the owner is eligible and holds its lease. Its panel must also be
    /// active in the hierarchy, with no other UI taking priority.
    /// </summary>
    private static bool Capturing => _inputOwner != null && _inputOwner._eligible && _inputOwner._input.Held &&
        _inputOwner._panel != null && _inputOwner._panel.activeInHierarchy && !_inputOwner.OtherUi();
    /// <summary>
    /// Native chat runs only when nothing is captured and capture did not change on this frame.
    /// </summary>
    private static bool NativeChatInput() => !Capturing && _nativeCaptureFrame != Time.frameCount;
    /// <summary>
    /// Native menu updates are skipped only for an Escape or B press while capturing, or on the
    /// capture frame. An already active menu always runs so that it can close itself.
    /// </summary>
    private static bool NativeMenuInput() => Menu.IsActive() || (!Capturing ||
        (!UnityInput.Current.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("JoyButtonB"))) &&
        (_nativeCaptureFrame != Time.frameCount ||
        (!UnityInput.Current.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("JoyButtonB")));
    internal static bool IsCapturingInput => Capturing;

    /// <summary>
    /// Safe to call more than once. It hides the panel, removes the Harmony patches and destroys
    /// the canvas, after which Tick returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _service.SetControlsReady(false);
        _disposed = true; Hide(leave: true); _harmony.UnpatchSelf();
        if (_canvasRoot != null) UnityEngine.Object.Destroy(_canvasRoot);
        _canvasRoot = _guiParent = null;
        _focusShield = null;
        _canvas = null;
        _parent = null; _panel = null; _rows.Clear();
    }

    private static string Plain(string value, int limit) => GlobalChatPolicy.Plain(value, limit);

    /// <summary>
    /// Creates a named rectangle with an Image that ignores clicks by default. Callers that need
    /// clicks turn raycastTarget back on.
    /// </summary>
    private static GameObject Box(Transform parent, string name, float x, float y, float w, float h, Color color)
    {
        var box = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = 5 };
        box.transform.SetParent(parent, false); Place((RectTransform)box.transform, x, y, w, h);
        box.GetComponent<Image>().color = color; box.GetComponent<Image>().raycastTarget = false; return box;
    }

    /// <summary>
    /// Anchors and pivots at the top-left. Positive y then moves down, which is why the y offset is
    /// negated.
    /// </summary>
    private static void Place(RectTransform rect, float x, float y, float w, float h)
    {
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// Stretches across the parent width with left and right insets, while keeping a fixed height
    /// from the top.
    /// </summary>
    private static void Stretch(RectTransform rect, float left, float right, float y, float height)
    {
        rect.anchorMin = new Vector2(0, 1); rect.anchorMax = new Vector2(1, 1); rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(left, -y); rect.sizeDelta = new Vector2(-left - right, height);
    }

    /// <summary>
    /// Loads and caches a built-in font, trying two resource names in order. If neither loads it
    /// throws; Tick's catch then hides the panel.
    /// </summary>
    private static Font PlainFont
    {
        get
        {
            if (_plainFont != null) return _plainFont;
            try { _plainFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch (ArgumentException) { }
            if (_plainFont == null) try { _plainFont = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
            catch (ArgumentException) { }
            if (_plainFont == null) throw new InvalidOperationException("No plain UI font is available.");
            return _plainFont;
        }
    }

    /// <summary>
    /// Creates a text object with the plain font. The value is passed through L.Bind, and the font
    /// size and color are applied.
    /// </summary>
    private static Text Label(Transform parent, string value, float x, float y, float w, float h, int size, Color color)
    {
        var label = new GameObject("Chat text", typeof(RectTransform), typeof(Text)) { layer = 5 };
        label.transform.SetParent(parent, false);
        var text = label.GetComponent<Text>(); text.font = PlainFont; L.Bind(text, value);
        text.fontSize = size; text.color = color;
        Place(text.rectTransform, x, y, w, h); text.alignment = TextAnchor.UpperLeft;
        // Rich text is off, so markup in chat messages is shown literally rather than styling the
        // label.
        text.supportRichText = false; text.raycastTarget = false;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        return text;
    }

    /// <summary>
    /// Builds a clickable box with a tinted Image, a centered best-fit label from 12 to 14 points,
    /// and the given click action. The highlight color above 1 brightens the button on hover.
    /// </summary>
    private static Button ButtonAt(Transform parent, string value, float x, float y, float w, float h, Action click)
    {
        var box = Box(parent, "Chat action", x, y, w, h, new Color(0.16f, 0.18f, 0.22f, 1f));
        box.GetComponent<Image>().raycastTarget = true;
        var button = box.AddComponent<Button>();
        button.targetGraphic = box.GetComponent<Image>();
        button.colors = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f),
            pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f),
            selectedColor = Color.white,
            disabledColor = new Color(0.55f, 0.55f, 0.55f, 1f),
            colorMultiplier = 1,
            fadeDuration = 0.08f
        };
        var text = Label(box.transform, value, 4, 1, w - 8, h - 2, 14, Color.white);
        Stretch(text.rectTransform, 4, 4, 1, h - 2); text.alignment = TextAnchor.MiddleCenter;
        text.resizeTextForBestFit = true; text.resizeTextMinSize = 12; text.resizeTextMaxSize = 14;
        // Navigation is disabled, so arrow keys and gamepad input cannot move selection off the
        // compose field.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(() => click());
        return button;
    }

    /// <summary>
    /// A pooled, reusable message row. Each Paint overwrites its sender, header and body. Clicking
    /// the row selects its sender for mute.
    /// </summary>
    private sealed class MessageRow
    {
        internal readonly GameObject Root;
        private readonly GlobalChatView _view;
        private readonly Text _header, _body;
        private readonly Button _select;
        private ulong _sender;
        private string _name = "";

        internal MessageRow(GlobalChatView view, Transform parent)
        {
            _view = view;
            Root = Box(parent, "Player message", 0, 0, view._width - 16, 60, Color.clear);
            _header = Label(Root.transform, "", 4, 0, view._width - 24, 14, 11, new Color(0.68f, 0.70f, 0.75f, 1f));
            _header.fontStyle = FontStyle.Italic;
            _body = Label(Root.transform, "", 4, 14, view._width - 24, 40, 17, Color.white);
            foreach (var text in new[] { _header, _body })
            {
                var shadow = text.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0, 0, 0, 0.85f);
                shadow.effectDistance = new Vector2(1, -1);
            }
            _select = Root.AddComponent<Button>();
            _select.targetGraphic = Root.GetComponent<Image>();
            _select.transition = Selectable.Transition.None;
            _select.navigation = new Navigation { mode = Navigation.Mode.None };
            // Selection copies the sender and display name last painted into this row.
            _select.onClick.AddListener(() =>
            {
                if (!_view.CanInteract || _sender == 0) return;
                _view._selectedSender = _sender; _view._selectedName = _name;
            });
        }

        /// <summary>
        /// Fills the row from one entry and places it at y. It returns the vertical space used,
        /// including a 5-unit gap below.
        /// </summary>
        internal float Paint(GlobalChatEntry entry, float y)
        {
            _sender = entry.Sender;
            bool muted = _view._service.IsMuted(entry.Sender);
            string name = muted ? L.Text("Muted sender") : Plain(entry.Name, 48);
            // The suffix is the low 16 bits of the sender as four hex digits. Sender 0x1234ABCD
            // gives "#abcd", telling apart players with the same name. Sender 0 gets no suffix.
            if (_sender != 0) name += " #" + ((uint)(entry.Sender & 0xFFFF)).ToString("x4");
            _name = name;
            _header.text = Plain(entry.TimeText, 10) + " | " + name;
            // Muted senders show a placeholder. Sender-0 text is passed through L.Resolve first;
            // other text is shown as received, limited to 300 characters.
            _body.text = muted ? L.Text("[Messages from this sender are hidden locally.]") : Plain(entry.Sender == 0 ? L.Resolve(entry.Text) : entry.Text, 300);
            _select.interactable = _view._interacting && _sender != 0;
            Root.GetComponent<Image>().raycastTarget = _select.interactable;
            float width = _view._width - 12 * 2;
            Place(_header.rectTransform, 4, 0, width, 14);
            // The body is first given its full width and a tall height so preferredHeight measures
            // wrapping at the final width.
            Place(_body.rectTransform, 4, 14, width, 480);
            // Body height is clamped between 24 and 480 while interacting, or 112 when passive.
            // Example: a preferred 60 gives a row of 60 + 14 + 3 = 77 and returns 82.
            float bodyHeight = Mathf.Clamp(_body.preferredHeight, 24,
                _view._interacting ? 480 : PassiveBodyHeight);
            _body.rectTransform.sizeDelta = new Vector2(width, bodyHeight);
            float height = bodyHeight + 14 + 3; Place((RectTransform)Root.transform, 0, y, _view._width - 16, height);
            return height + 5;
        }
    }
}
