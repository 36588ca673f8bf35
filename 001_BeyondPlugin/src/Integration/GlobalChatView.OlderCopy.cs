/*
 * Draws and drives an overlay panel for a shared chat service. Each frame Tick checks eligibility,
 * builds a separate UGUI canvas the first time GUIManager.CustomGUIBack is active, fits it to the
 * screen's safe area, and repaints labels and message rows only when a cached revision differs.
 * Input capture works like a lease: BeginInteraction acquires an input-block request and makes
 * this instance the static owner, and ReleaseInput undoes every part of that. Harmony prefixes on
 * Chat.Update and Menu.Update read the static Capturing flag and a frame stamp, so game chat and
 * the pause menu skip the keys the panel consumes. A revision of -1 means "repaint on the next
 * Tick".
 */
using BepInEx;
using BepInEx.Configuration;
using Beyond.Core;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// One instance owns one canvas and one Harmony id. Dispose must run to remove the patches and
    /// destroy the canvas.
    /// </summary>
    internal sealed class GlobalChatView : IDisposable
    {
        /// <summary>
        /// Opened only from the controls button, and only while this view holds captured input.
        /// </summary>
        private const string DiscordInvite = "https://community.example/invite/global-chat";
        /// <summary>
        /// Width in canvas units. Fit can lower it to 340, or to less on very narrow screens.
        /// </summary>
        private const float DefaultWidth = 430f;
        /// <summary>
        /// Fixed height of the controls section. Panel height is conversation + SectionGap +
        /// ControlsHeight.
        /// </summary>
        private const float ControlsHeight = 166f;
        private const float SectionGap = 8f;
        private static readonly Color Muted = new Color(0.76f, 0.79f, 0.84f, 1f);
        /// <summary>
        /// Reflected private static counter of outstanding input-block requests. It is null if the
        /// field is absent, and InstallInputGuards then refuses to patch.
        /// </summary>
        private static readonly FieldInfo InputRequests = typeof(GUIManager).GetField("InputBlockRequests", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Frame on which capture started or ended. Both native prefixes check it, so a key pressed
        /// on that frame is not also handled by game chat or the menu.
        /// </summary>
        private static int _nativeCaptureFrame = -1;
        private static Font _plainFont;

        private readonly GlobalChatService _service;
        private readonly ConfigEntry<KeyboardShortcut> _shortcut;
        /// <summary>
        /// While Held, OtherUi counts exactly one outstanding request as this lease's own.
        /// </summary>
        private readonly InputBlockLease _input = new InputBlockLease(GUIManager.BlockInput);
        /// <summary>
        /// Row pool reused across paints. PaintMessages grows it by at most 8 rows per call, up to
        /// 100 rows.
        /// </summary>
        private readonly List<MessageRow> _rows = new List<MessageRow>(100);
        /// <summary>
        /// Static so the static Harmony prefixes can find the view that currently captures input.
        /// </summary>
        private static GlobalChatView _inputOwner;
        private GameObject _canvasRoot, _guiParent, _focusShield, _panel, _conversation, _controls;
        private RectTransform _parent, _content, _viewport;
        private Canvas _canvas;
        private CanvasGroup _conversationInput;
        private Text _room, _openingHint, _feedback, _interaction, _empty, _count, _selected;
        private Button _enabled, _send, _discord, _mute, _unmuteAll;
        private InputField _compose;
        private ScrollRect _scroll;
        /// <summary>
        /// UnpatchSelf removes only the patches made under this id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("Beyond.GlobalChat.Input");
        private bool _disposed;
        private bool _eligible;
        /// <summary>
        /// Lets Tick detect the moment chat becomes eligible and reset the notice, the selection
        /// and the message paint.
        /// </summary>
        private bool _wasEligible;
        private bool _interacting;
        /// <summary>
        /// Set only after both prefixes are installed. Without it BeginInteraction does nothing and
        /// SetControlsReady reports false.
        /// </summary>
        private bool _inputGuards;
        private bool _warned;
        /// <summary>
        /// False after each rebuild, so the first paint pins the scroll to the newest message.
        /// </summary>
        private bool _hasPaintedMessages;
        /// <summary>
        /// Service revision last fully painted into rows. A value of -1 forces PaintMessages on the
        /// next Tick.
        /// </summary>
        private int _revision = -1;
        /// <summary>
        /// Enter can trigger Send from both Tick and the onEndEdit listener in one frame. This
        /// stamp lets only the first call through.
        /// </summary>
        private int _sendFrame = -1;
        /// <summary>
        /// Gates the room-title and status repaint in PaintState.
        /// </summary>
        private int _stateRevision = -1;
        private int _languageRevision = -1;
        private float _width = DefaultWidth;
        private float _conversationHeight = 240f;
        /// <summary>
        /// Unscaled time until which _notice replaces the default feedback line.
        /// </summary>
        private float _feedbackUntil;
        private string _notice = "";
        /// <summary>
        /// 0 means nothing is selected. Rows with sender 0 cannot be selected either.
        /// </summary>
        private ulong _selectedSender;
        private string _selectedName = "";
        /// <summary>
        /// Nullable so that null forces the room title to repaint on the next state change.
        /// </summary>
        private bool? _shownConnected;
        private string _shownStatus = "";
        /// <summary>
        /// -1 means "unknown", which forces a repaint.
        /// </summary>
        private int _shownMembers = -1, _shownCharacters = -1;

        /// <summary>
        /// Binds the shortcut inside the SettingsLayout scope, then installs the native input
        /// guards once. They stay installed until Dispose.
        /// </summary>
        internal GlobalChatView(GlobalChatService service, ConfigFile config)
        {
            _service = service;
            using (SettingsLayout layout = new SettingsLayout(config, BeyondDataPaths.ConfigBackups))
            {
                _shortcut = layout.Bind("00 - Interface", "Global chat shortcut", new KeyboardShortcut(KeyCode.F7), "Focus Beyond global chat in the trader realm or Astral Rifts (T0-10). Escape returns to the game. Normal local chat keeps its own key.");
                InstallInputGuards();
            }
        }

        /// <summary>
        /// Call once per frame. Order matters: build and fit the view, drop capture if other UI is
        /// open, handle the shortcut, Escape and Enter, then repaint state and messages.
        /// </summary>
        internal void Tick(bool eligible)
        {
            if (_disposed) return;
            _eligible = eligible;
            // Leaving eligibility passes leave=true to Hide, so the draft is cleared as well.
            if (!eligible) { _service.SetControlsReady(false); Hide(true); _wasEligible = false; return; }
            // On the frame chat becomes eligible again, the notice and selection are cleared and a
            // full message repaint is forced.
            if (!_wasEligible) { _wasEligible = true; _notice = ""; _selectedSender = 0; _selectedName = ""; _revision = -1; }
            try
            {
                // While the GUI back is missing, Hide(false) keeps the draft text.
                if (!EnsureView()) { _service.SetControlsReady(false); Hide(false); return; }
                _panel.SetActive(true); Fit();
                bool occupied = OtherUi();
                // Another UI took focus, so capture is dropped and the two do not read the same
                // keys.
                if (occupied && (_interacting || _input.Held)) ReleaseInput();
                // The shortcut toggles capture. It is ignored while any other UI is open.
                if (!occupied && MenuInput.ShortcutDown(_shortcut.Value)) { if (_interacting) ReleaseInput(); else BeginInteraction(); }
                // The frame is stamped before release, so the Menu prefix skips this same Escape
                // and the pause menu does not open on that press.
                if (_interacting && (UnityInput.Current.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))) { _nativeCaptureFrame = Time.frameCount; MenuInput.ClosingWithEscape(); ReleaseInput(); }
                if (_interacting && _compose != null && _compose.isFocused && (UnityInput.Current.GetKeyDown(KeyCode.Return) || UnityInput.Current.GetKeyDown(KeyCode.KeypadEnter))) Send();
                // Counts as composing only while interacting, with the field focused or a
                // non-empty draft.
                _service.IsComposing = _interacting && _compose != null && (_compose.isFocused || _compose.text.Length > 0);
                // A change in L.Revision resets every cached text revision, so all labels are
                // rebuilt once.
                if (_languageRevision != L.Revision) { _languageRevision = L.Revision; _revision = -1; _stateRevision = -1; _shownConnected = null; PaintInteractionHint(); }
                PaintState();
                if (_revision != _service.Revision) PaintMessages();
                // Controls are reported ready only if the guards were installed.
                _service.SetControlsReady(_inputGuards);
            }
            catch (Exception exception)
            {
                // Any failure hides the panel for this frame. Tick tries again on the next frame.
                _service.SetControlsReady(false); Hide(false);
                // The warning is logged once per view, not once per frame.
                if (!_warned) { _warned = true; Debug.LogWarning("Beyond global chat panel unavailable: " + exception.GetBaseException().Message); }
            }
        }

        /// <summary>
        /// Returns false while the GUI back is missing or inactive. The existing tree is reused
        /// only while it hangs off the same back object; otherwise everything is destroyed and
        /// rebuilt. On return the panel is inactive and Tick reactivates it.
        /// </summary>
        private bool EnsureView()
        {
            GameObject back = GUIManager.CustomGUIBack;
            if (back == null || !back.activeInHierarchy) return false;
            if (_panel != null && _canvasRoot != null && _guiParent == back) return true;
            // Release comes first, because the selected object or focused field may belong to the
            // tree about to be destroyed.
            ReleaseInput();
            if (_canvasRoot != null) UnityEngine.Object.Destroy(_canvasRoot);
            // Pooled rows lived on the destroyed canvas. The shown-caches are reset so PaintState
            // repaints every label.
            _rows.Clear(); _hasPaintedMessages = false; _stateRevision = -1; _shownConnected = null; _shownCharacters = -1; _shownStatus = "";
            _guiParent = back;
            // The sorting layer, display and shader channels are copied from the game's canvas so
            // the separate overlay renders beside it.
            Canvas parent = back.GetComponentInParent<Canvas>();
            _canvasRoot = new GameObject("Beyond chat canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            _canvasRoot.layer = 5;
            _canvas = _canvasRoot.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.pixelPerfect = true;
            // Starts at the lowest order. PaintPriority raises it to short.MaxValue while
            // interacting.
            _canvas.sortingOrder = short.MinValue;
            if (parent != null)
            {
                _canvas.sortingLayerID = parent.sortingLayerID;
                _canvas.targetDisplay = parent.targetDisplay;
                _canvas.additionalShaderChannels = parent.additionalShaderChannels;
            }
            _parent = _canvasRoot.GetComponent<RectTransform>();
            // Full-screen transparent raycast target, active only while interacting, so clicks do
            // not reach UI beneath the panel.
            _focusShield = Box(_parent, "Chat focus shield", 0, 0, 0, 0, Color.clear);
            RectTransform sr = (RectTransform)_focusShield.transform;
            sr.anchorMin = Vector2.zero; sr.anchorMax = Vector2.one; sr.offsetMin = sr.offsetMax = Vector2.zero;
            _focusShield.GetComponent<Image>().raycastTarget = true;
            _focusShield.SetActive(false);
            _panel = new GameObject("Beyond global chat", typeof(RectTransform));
            _panel.layer = 5;
            _panel.transform.SetParent(_parent, false);
            // Coordinates are top-left based. Place turns y into a downward offset.
            Place((RectTransform)_panel.transform, 0, 0, _width, _conversationHeight + SectionGap + ControlsHeight);
            _conversation = Box(_panel.transform, "Conversation", 0, 0, _width, _conversationHeight, new Color(0f, 0f, 0f, 0.30f));
            // The CanvasGroup stops raycasts on the passive conversation, so it does not take
            // clicks while not interacting.
            _conversationInput = _conversation.AddComponent<CanvasGroup>();
            _conversationInput.blocksRaycasts = false;
            _conversationInput.interactable = false;
            _room = Label(_conversation.transform, "", 12, 8, _width - 24, 24, 17, new Color(0.77f, 0.56f, 1f, 1f));
            if (GUIManager.Instance.NorseBold != null) _room.font = GUIManager.Instance.NorseBold;
            _room.alignment = TextAnchor.MiddleLeft; _room.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Shares the title rect with _room. LayoutTitle later splits the width between them.
            _openingHint = Label(_conversation.transform, "", 12, 8, _width - 24, 24, 17, _room.color);
            _openingHint.font = _room.font; _openingHint.alignment = TextAnchor.MiddleRight; _openingHint.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Inset 8 on each side and 38 from the top, below the title. With 8 at the bottom,
            // height is conversation − 46.
            _viewport = Box(_conversation.transform, "Clipped conversation", 8, 38, _width - 16, _conversationHeight - 46, Color.clear).GetComponent<RectTransform>();
            _viewport.gameObject.AddComponent<RectMask2D>();
            _content = new GameObject("Bounded messages", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.gameObject.layer = 5;
            _content.SetParent(_viewport, false);
            // Horizontal stretch. PaintMessages resets the height to fit the rows.
            Stretch(_content, 0, 0, 0, _conversationHeight - 46);
            _scroll = _conversation.AddComponent<ScrollRect>();
            _scroll.viewport = _viewport; _scroll.content = _content; _scroll.horizontal = false; _scroll.vertical = true;
            _scroll.inertia = false; _scroll.movementType = ScrollRect.MovementType.Clamped; _scroll.scrollSensitivity = 300f;
            // Scrolling is enabled only while interacting, in PaintState.
            _scroll.enabled = false;
            _empty = Label(_content, L.Text("No recent messages yet."), 4, 6, _width - 24, 70, 17, Color.white);

            _controls = Box(_panel.transform, "Chat controls", 0, _conversationHeight + SectionGap, _width, ControlsHeight,
                new Color(0.035f, 0.043f, 0.055f, 0.94f));
            // Stretched with 12-unit margins so the welcome line tracks width changes without
            // appearing in Layout.
            Stretch(Label(_controls.transform, L.Text("Welcome to Beyond chat"), 12, 8, _width - 24, 16, 12, Color.white).rectTransform, 12, 12, 8, 16);
            GameObject composeBox = Box(_controls.transform, "Chat message", 12, 29, _width - 100, 32, new Color(0.10f, 0.115f, 0.14f, 1f));
            composeBox.GetComponent<Image>().raycastTarget = true;
            _compose = composeBox.AddComponent<InputField>();
            _compose.targetGraphic = composeBox.GetComponent<Image>();
            _compose.textComponent = Label(composeBox.transform, "", 8, 5, _width - 116, 24, 17, Color.white);
            _compose.textComponent.alignment = TextAnchor.MiddleLeft;
            _compose.placeholder = Label(composeBox.transform, L.Text("Write to this English room..."), 8, 5, _width - 116, 24, 15, Muted);
            Stretch(_compose.textComponent.rectTransform, 8, 8, 5, 24);
            Stretch(_compose.placeholder.rectTransform, 8, 8, 5, 24);
            // The 300 limit matches the "/300" counter.
            _compose.characterLimit = 300; _compose.lineType = InputField.LineType.SingleLine;
            _compose.navigation = new Navigation { mode = Navigation.Mode.None };
            // onEndEdit also fires when focus is lost. Only an Enter press on this frame sends.
            _compose.onEndEdit.AddListener(_ => { if (_interacting && (UnityInput.Current.GetKeyDown(KeyCode.Return) || UnityInput.Current.GetKeyDown(KeyCode.KeypadEnter))) Send(); });
            _send = ButtonAt(_controls.transform, L.Text("Send"), _width - 80, 29, 68, 32, Send);
            // Each action lambda first checks CanInteract, so clicks are ignored unless this view
            // currently owns captured input.
            _discord = ButtonAt(_controls.transform, L.Text("Join Beyond Discord"), _width - 254, 136, 158, 24, () =>
            {
                if (CanInteract) Application.OpenURL(DiscordInvite);
            });
            _enabled = ButtonAt(_controls.transform, L.Text("Disable"), _width - 90, 136, 78, 24, () =>
            {
                if (!CanInteract) return;
                _service.SetEnabled(!_service.Enabled);
                // Disabling discards the draft. _revision = -1 repaints so the empty-state text
                // switches.
                if (!_service.Enabled && _compose != null) _compose.text = "";
                _revision = -1;
            });
            _mute = ButtonAt(_controls.transform, L.Text("Mute sender"), 12, 66, 108, 23, () =>
            {
                // Needs a selected sender. Muting and unmuting share one button.
                if (!CanInteract || _selectedSender == 0) return;
                _service.ToggleMute(_selectedSender); _revision = -1;
            });
            _selected = Label(_controls.transform, L.Text("Select a live message"), 128, 70, _width - 260, 18, 12, Muted);
            _unmuteAll = ButtonAt(_controls.transform, L.Text("Unmute all (0)"), _width - 124, 66, 112, 23, () =>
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
            // Layout positions every control for the current size. The panel is left hidden with
            // _revision -1, so the next Tick paints it.
            Layout(); _controls.SetActive(false); _revision = -1; _panel.SetActive(false); return true;
        }

        /// <summary>
        /// Example for a full 1920×1080 safe area: scale = min(max(1, 1), min(5.33, 2.25)) = 1,
        /// bottom = clamp(135, 70, 116) + 48 = 164, width = min(clamp(537.6, 340, 430), 1884) =
        /// 430, available = 898, conversation = min(clamp(518.4, 240, 520), 898 − 174) = 518.4,
        /// rounded to 518.
        /// </summary>
        private void Fit()
        {
            if (_panel == null || _parent == null || _canvas == null) return;
            Rect safe = Screen.safeArea;
            // A zero-size safe area falls back to the full screen.
            if (safe.width < 1f || safe.height < 1f) safe = new Rect(0, 0, Screen.width, Screen.height);
            // Scale grows with height above 1080, but is capped so at least 360×480 canvas units
            // fit. At 3840×2160: min(2, min(10.67, 4.5)) = 2.
            float scale = Mathf.Min(Mathf.Max(1f, safe.height / 1080f), Mathf.Min(safe.width / 360f, safe.height / 480f));
            if (scale <= 0f) return;
            float bottom = Mathf.Clamp(safe.height * 0.125f, 70f * scale, 116f * scale) + 48f * scale;
            float width = Mathf.Min(Mathf.Clamp(safe.width / scale * 0.28f, 340f, DefaultWidth), safe.width / scale - 36f);
            float available = (safe.height - bottom - 18f * scale) / scale;
            float conversation = Mathf.Min(Mathf.Clamp(safe.height / scale * 0.48f, 240f, 520f), available - ControlsHeight - SectionGap);
            // If the screen is too small for any conversation area, the previous layout and
            // placement are kept.
            if (width < 1f || conversation < 1f) return;
            // Sizes are rounded to whole screen pixels after scaling so the pixel-perfect canvas
            // keeps sharp edges.
            width = Mathf.Round(width * scale) / scale;
            conversation = Mathf.Round(conversation * scale) / scale;
            // A 0.25-unit tolerance prevents a full relayout and message repaint on every frame.
            if (Mathf.Abs(_width - width) > 0.25f || Mathf.Abs(_conversationHeight - conversation) > 0.25f)
            {
                _width = width; _conversationHeight = conversation; Layout(); _revision = -1;
            }
            _canvas.scaleFactor = scale;
            RectTransform rt = (RectTransform)_panel.transform;
            rt.localScale = Vector3.one;
            // x is 18 pixels right of the safe-area left edge. The panel's top sits (top inset +
            // bottom) pixels below the screen top, converted to canvas units.
            rt.anchoredPosition = new Vector2(Mathf.Round((safe.xMin + 18f * scale)) / scale, -Mathf.Round(Screen.height - safe.yMax + bottom) / scale);
        }

        /// <summary>
        /// Repeats the rects set in EnsureView using the current size. The two must stay in step
        /// when a control moves.
        /// </summary>
        private void Layout()
        {
            if (_panel == null || _controls == null || _conversation == null || _viewport == null) return;
            ((RectTransform)_panel.transform).sizeDelta = new Vector2(_width, _conversationHeight + SectionGap + ControlsHeight);
            Place((RectTransform)_conversation.transform, 0, 0, _width, _conversationHeight);
            LayoutTitle();
            Place(_viewport, 8, 38, _width - 16, _conversationHeight - 46);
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
        /// Runs every frame. Cheap toggles are always set; the title and status change only with
        /// the service revision, and the character count only with the draft length.
        /// </summary>
        private void PaintState()
        {
            if (_panel == null) return;
            PaintPriority(); _controls.SetActive(_interacting);
            string opening = _interacting ? L.Format("[{0}] to close", _shortcut.Value) : L.Format("[{0}] to open", _shortcut.Value);
            // LayoutTitle measures preferred widths, so it runs only when the hint text actually
            // changes.
            if (_openingHint.text != opening) { _openingHint.text = opening; LayoutTitle(); }
            _conversationInput.blocksRaycasts = _interacting; _conversationInput.interactable = _interacting;
            _conversation.GetComponent<Image>().raycastTarget = _interacting;
            _scroll.enabled = _interacting;
            _enabled.GetComponentInChildren<Text>().text = _service.Enabled ? L.Text("Disable") : L.Text("Enable");
            if (_stateRevision != _service.Revision)
            {
                _stateRevision = _service.Revision;
                if (_shownConnected != _service.Connected || _shownMembers != _service.MemberCount)
                {
                    _shownConnected = _service.Connected; _shownMembers = _service.MemberCount;
                    // Shows 0 online while disconnected, whatever member count the service
                    // reports.
                    _room.text = L.Format("Beyond | English | {0} online", _service.Connected ? _shownMembers : 0);
                    LayoutTitle();
                }
                if (_shownStatus != _service.Status)
                {
                    _shownStatus = _service.Status;
                    // A new status becomes a timed notice only while chat is enabled but
                    // disconnected.
                    if (!_service.Connected && _service.Enabled) Notice(_shownStatus);
                }
            }
            // Typing needs capture, an enabled service and a connection. Send also needs non-blank
            // text.
            _compose.interactable = _interacting && _service.Enabled && _service.Connected;
            _send.interactable = _compose.interactable && !string.IsNullOrWhiteSpace(_compose.text);
            _mute.interactable = _interacting && _selectedSender != 0;
            _mute.GetComponentInChildren<Text>().text = _selectedSender != 0 && _service.IsMuted(_selectedSender) ? L.Text("Unmute sender") : L.Text("Mute sender");
            _unmuteAll.interactable = _interacting && _service.MutedCount > 0;
            _unmuteAll.GetComponentInChildren<Text>().text = L.Format("Unmute all ({0})", _service.MutedCount);
            // A muted selection shows the muted label instead of the sender's name.
            _selected.text = _selectedSender == 0 ? L.Text("Select a live message") : _service.IsMuted(_selectedSender) ? L.Text("Muted sender") : _selectedName;
            if (_shownCharacters != _compose.text.Length)
            {
                _shownCharacters = _compose.text.Length;
                _count.text = _shownCharacters.ToString() + "/300";
            }
            // Shows the notice for 5 seconds after Notice(), cut to 140 characters by Plain.
            // Otherwise the default disclosure line is shown.
            _feedback.text = Time.unscaledTime < _feedbackUntil ? Plain(L.Resolve(_notice), 140) :
                L.Text("Shared chat: your Steam identity is visible. Only messages received here are kept temporarily on this client.");
        }

        private void PaintPriority()
        {
            // Puts the canvas above the game's canvases only while interacting, and below them
            // otherwise.
            if (_canvas != null) _canvas.sortingOrder = _interacting ? short.MaxValue : short.MinValue;
            if (_focusShield != null) _focusShield.SetActive(_interacting);
        }

        /// <summary>
        /// Fits the title and hint on one line. For width 430, full is 406; with preferred widths
        /// 250 and 180, needed is 446, so font = floor(17 × 406 / 446) = 15. The hint then gets its
        /// new preferred width + 2, and the room label takes the rest minus a 12 gap.
        /// </summary>
        private void LayoutTitle()
        {
            if (_room == null || _openingHint == null) return;
            float full = _width - 24;
            // Reset to 17 before measuring, so the shrink factor always starts from the base size.
            _room.fontSize = _openingHint.fontSize = 17;
            float needed = _room.preferredWidth + _openingHint.preferredWidth + 12f + 4f;
            if (needed > full) _room.fontSize = _openingHint.fontSize = Mathf.Max(1, Mathf.FloorToInt(17f * full / needed));
            float hintWidth = Mathf.Min(full - 12f, _openingHint.preferredWidth + 2f);
            Place(_room.rectTransform, 12, 8, full - hintWidth - 12f, 24);
            Place(_openingHint.rectTransform, _width - 12f - hintWidth, 8, hintWidth, 24);
        }

        /// <summary>
        /// The hint depends only on whether the guards were installed and on the shortcut binding.
        /// </summary>
        private void PaintInteractionHint()
        {
            if (_interaction == null) return;
            _interaction.text = _inputGuards ? L.Format("Enter: send  |  Esc / {0}: return to game", _shortcut.Value) :
                L.Text("Chat controls unavailable; local game input is preserved.");
        }


        private void PaintMessages()
        {
            if (_content == null || _scroll == null || _empty == null) return;
            float position = _scroll.verticalNormalizedPosition;
            // Sticks to the newest message (normalized 0 is the bottom) when not interacting, on
            // the first paint, or when the reader is already within 5% of the bottom.
            bool pin = !_interacting || !_hasPaintedMessages || position < 0.05f;
            IReadOnlyList<GlobalChatEntry> messages = _service.Messages;
            int visible = Math.Min(100, messages.Count);
            // The pool grows 8 rows per call. With 30 messages and an empty pool: target 8, shown
            // 8, start 22, so the newest 8 appear and the view catches up to 30 over four Ticks.
            int target = Math.Min(visible, _rows.Count + 8);
            while (_rows.Count < target) _rows.Add(new MessageRow(this, _content));
            int shown = Math.Min(visible, _rows.Count);
            // Rows show the newest `shown` messages, oldest first, from top to bottom.
            int start = messages.Count - shown;
            // y accumulates downward. Each Paint returns its row height plus a 5-unit gap.
            float y = 5;
            for (int i = 0; i < _rows.Count; i++)
            {
                MessageRow row = _rows[i]; row.Root.SetActive(i < shown);
                if (i < shown) y += row.Paint(messages[start + i], y);
            }
            _empty.gameObject.SetActive(shown == 0);
            _empty.text = _service.Enabled ? L.Text("No recent messages yet.") : L.Text("Chat is disabled on this computer.");
            // At least the viewport height, so the clamped scroll has nothing to move when rows
            // are few.
            _content.sizeDelta = new Vector2(0, Mathf.Max(_conversationHeight - 46, y + 4));
            _hasPaintedMessages = true;
            // Stays -1 while the pool is short of the visible count, so the next Tick keeps
            // growing it.
            _revision = _rows.Count < visible ? -1 : _service.Revision;
            _scroll.verticalNormalizedPosition = pin ? 0 : position;
        }

        /// <summary>
        /// Captures only if the guards exist, the reflected counter reads exactly 0 and no other UI
        /// is open. A missing field fails the pattern match, so nothing is captured.
        /// </summary>
        private void BeginInteraction()
        {
            if (_inputGuards && InputRequests?.GetValue(null) is int requests && requests == 0 && !OtherUi())
            {
                _interacting = true; _revision = -1; _inputOwner = this; _input.Acquire();
                // Stamped so the key that opened the panel is not also handled by native chat on
                // this frame.
                _nativeCaptureFrame = Time.frameCount;
                PaintInteractionHint(); PaintState(); FocusCompose();
            }
        }

        private void FocusCompose()
        {
            // Focus is skipped while the field is not interactable, such as while disabled or
            // disconnected.
            if (!_interacting || _compose == null || !_compose.interactable) return;
            _compose.Select();
            _compose.ActivateInputField();
        }

        private void Send()
        {
            // Rejects calls without capture, while disabled or disconnected, and any second call
            // in the same frame.
            if (!CanInteract || _compose == null || !_service.Enabled || !_service.Connected || _sendFrame == Time.frameCount) return;
            _sendFrame = Time.frameCount;
            // On success the draft and notice are cleared. On failure the returned text shows for
            // 5 seconds. Focus is restored in both cases.
            if (_service.TrySend(_compose.text, out string failure))
            {
                _compose.text = ""; _notice = ""; _feedbackUntil = 0;
            }
            else Notice(failure);
            FocusCompose();
        }

        private void Notice(string text) { _notice = text; _feedbackUntil = Time.unscaledTime + 5f; }

        /// <summary>
        /// True when a known game or mod UI is open, when input-block requests exist beyond this
        /// lease's own, or when a text field outside this panel has focus.
        /// </summary>
        private bool OtherUi()
        {
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible() ||
                (TextInput.instance != null && TextInput.instance.m_panel.activeSelf) || StoreGui.IsVisible() ||
                InventoryGui.IsVisible() || Minimap.IsOpen() || (TextViewer.instance != null && TextViewer.instance.IsVisible()) ||
                UnifiedPopup.IsVisible() || PlayerCustomizaton.IsBarberGuiVisible() || Hud.InRadial() || Hud.IsPieceSelectionVisible() ||
                PassiveTree.UI.TreeWindow.IsOpen || Beyond.Plugin.Runtime.ProphecyView.IsOpen ||
                BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput == true || (ZNet.instance != null && (ZNet.instance.InPasswordDialog() || ZNet.instance.InConnectingScreen()))) return true;
            // With the lease held, a count of 1 is only this panel. A count of 2 means another
            // requester.
            if (InputRequests?.GetValue(null) is int requests && requests > (_input.Held ? 1 : 0)) return true;
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // A selection inside the panel counts as this panel's own.
            if (selected == null || (_panel != null && selected.transform.IsChildOf(_panel.transform))) return false;
            InputField field = selected.GetComponent<InputField>();
            TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
            return (field != null && field.isFocused) || (tmp != null && tmp.isFocused);
        }

        /// <summary>
        /// Can run when nothing is held. Each step checks for null, and the frame is stamped only
        /// if the lease was held.
        /// </summary>
        private void ReleaseInput()
        {
            _service.IsComposing = false;
            if (_input.Held) _nativeCaptureFrame = Time.frameCount;
            _interacting = false; PaintPriority(); _revision = -1;
            if (_controls != null) _controls.SetActive(false);
            if (_conversationInput != null) _conversationInput.blocksRaycasts = _conversationInput.interactable = false;
            if (_scroll != null) _scroll.enabled = false;
            if (_conversation != null) _conversation.GetComponent<Image>().raycastTarget = false;
            if (_inputOwner == this) _inputOwner = null;
            EventSystem events = EventSystem.current;
            // Clears the selection only when it lies inside the panel, so other UI keeps its own
            // selection.
            if (events != null && events.currentSelectedGameObject != null && _panel != null && events.currentSelectedGameObject.transform.IsChildOf(_panel.transform)) events.SetSelectedGameObject(null);
            if (_compose != null && _compose.isFocused) _compose.DeactivateInputField();
            _input.Dispose();
        }

        /// <summary>
        /// leave=true also clears the draft, on leaving eligibility or on Dispose. Transient
        /// failures pass false and keep it.
        /// </summary>
        private void Hide(bool leave)
        {
            ReleaseInput();
            if (leave && _compose != null) _compose.text = "";
            if (_panel != null) _panel.SetActive(false);
        }

        /// <summary>
        /// Patches only if both Update methods exist and the reflected counter is an int. On any
        /// exception the partial patches are removed and the guards stay off.
        /// </summary>
        private void InstallInputGuards()
        {
            try
            {
                MethodInfo chatUpdate = AccessTools.DeclaredMethod(typeof(Chat), "Update", Type.EmptyTypes);
                MethodInfo menuUpdate = AccessTools.DeclaredMethod(typeof(Menu), "Update", Type.EmptyTypes);
                if (chatUpdate == null || menuUpdate == null || InputRequests?.FieldType != typeof(int)) return;
                _harmony.Patch(chatUpdate, prefix: new HarmonyMethod(typeof(GlobalChatView), nameof(NativeChatInput)));
                _harmony.Patch(menuUpdate, prefix: new HarmonyMethod(typeof(GlobalChatView), nameof(NativeMenuInput)));
                _inputGuards = true;
            }
            catch (Exception exception)
            {
                _harmony.UnpatchSelf();
                Debug.LogWarning("Beyond global chat input unavailable; native input retained: " + exception.GetBaseException().Message);
            }
        }

        private bool CanInteract => _interacting && ReferenceEquals(_inputOwner, this) && Capturing;
        /// <summary>
        /// Re-evaluated on each call, OtherUi included, so a UI opened mid-frame ends capture for
        /// the prefixes before Tick releases it.
        /// </summary>
        private static bool Capturing => _inputOwner != null && _inputOwner._eligible && _inputOwner._input.Held &&
            _inputOwner._panel != null && _inputOwner._panel.activeInHierarchy && !_inputOwner.OtherUi();
        /// <summary>
        /// As a Harmony prefix, false skips Chat.Update. It is skipped while capturing and on the
        /// stamped frame.
        /// </summary>
        private static bool NativeChatInput() => !Capturing && _nativeCaptureFrame != Time.frameCount;
        /// <summary>
        /// Skips Menu.Update only when an Escape or B press coincides with capture or with the
        /// stamped frame. An already active menu always runs so it can close itself.
        /// </summary>
        private static bool NativeMenuInput()
        {
            if (Menu.IsActive()) return true;
            bool close = UnityInput.Current.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB");
            return (!Capturing || !close) && (_nativeCaptureFrame != Time.frameCount || !close);
        }
        internal static bool IsCapturingInput => Capturing;

        /// <summary>
        /// Order: report not ready, set _disposed so Tick returns early, hide and clear the draft,
        /// unpatch, then destroy the canvas.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _service.SetControlsReady(false);
            _disposed = true; Hide(true); _harmony.UnpatchSelf();
            if (_canvasRoot != null) UnityEngine.Object.Destroy(_canvasRoot);
            _canvasRoot = _guiParent = null; _focusShield = null; _canvas = null; _parent = null; _panel = null; _rows.Clear();
        }

        private static string Plain(string value, int limit) => GlobalChatPolicy.Plain(value, limit);
        /// <summary>
        /// Image raycasts are off by default. Callers that need clicks turn them back on.
        /// </summary>
        private static GameObject Box(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.layer = 5; go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, x, y, w, h);
            go.GetComponent<Image>().color = color; go.GetComponent<Image>().raycastTarget = false;
            return go;
        }
        /// <summary>
        /// Anchor and pivot are the parent's top-left corner. x runs right and y runs down.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
        }
        /// <summary>
        /// Stretches across the parent's width, minus left and right margins, at a fixed height.
        /// </summary>
        private static void Stretch(RectTransform rect, float left, float right, float y, float height)
        {
            rect.anchorMin = new Vector2(0, 1); rect.anchorMax = new Vector2(1, 1); rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(left, -y); rect.sizeDelta = new Vector2(-left - right, height);
        }
        /// <summary>
        /// Tries two built-in font names and caches the first found. If neither exists it throws,
        /// which EnsureView passes up to Tick's catch.
        /// </summary>
        private static Font PlainFont
        {
            get
            {
                if (_plainFont != null) return _plainFont;
                try { _plainFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch (ArgumentException) { }
                if (_plainFont == null)
                {
                    try { _plainFont = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                    catch (ArgumentException) { }
                }
                if (_plainFont == null) throw new InvalidOperationException("No plain UI font is available.");
                return _plainFont;
            }
        }
        /// <summary>
        /// Rich text is off, so tags in message text show literally. Text wraps and is cut at the
        /// rect's bottom.
        /// </summary>
        private static Text Label(Transform parent, string value, float x, float y, float w, float h, int size, Color color)
        {
            GameObject go = new GameObject("Chat text", typeof(RectTransform), typeof(Text)); go.layer = 5; go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>(); text.font = PlainFont; L.Bind(text, value); text.fontSize = size; text.color = color; Place(text.rectTransform, x, y, w, h); text.alignment = TextAnchor.UpperLeft;
            text.supportRichText = false;
            text.raycastTarget = false; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate; return text;
        }
        private static Button ButtonAt(Transform parent, string value, float x, float y, float w, float h, Action click)
        {
            GameObject go = Box(parent, "Chat action", x, y, w, h, new Color(0.16f, 0.18f, 0.22f, 1f));
            go.GetComponent<Image>().raycastTarget = true;
            Button b = go.AddComponent<Button>(); b.targetGraphic = go.GetComponent<Image>();
            b.colors = new ColorBlock
            {
                normalColor = Color.white, highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f), pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f),
                selectedColor = Color.white, disabledColor = new Color(0.55f, 0.55f, 0.55f, 1f), colorMultiplier = 1f, fadeDuration = 0.08f
            };
            Text text = Label(go.transform, value, 4, 1, w - 8, h - 2, 14, Color.white);
            Stretch(text.rectTransform, 4, 4, 1, h - 2);
            // Best-fit sizing keeps button captions between 12 and 14 points.
            text.alignment = TextAnchor.MiddleCenter; text.resizeTextForBestFit = true; text.resizeTextMinSize = 12; text.resizeTextMaxSize = 14;
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(() => click());
            return b;
        }

        /// <summary>
        /// Pooled row of a header, a body and a selection button. PaintMessages repaints rows with
        /// newer entries.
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
                // Sized from the view width at creation. Paint re-places the row with the current
                // width.
                Root = Box(parent, "Player message", 0, 0, view._width - 16, 60, Color.clear);
                _header = Label(Root.transform, "", 4, 0, view._width - 24, 14, 11, new Color(0.68f, 0.70f, 0.75f, 1f));
                _header.fontStyle = FontStyle.Italic;
                _body = Label(Root.transform, "", 4, 14, view._width - 24, 40, 17, Color.white);
                _select = Root.AddComponent<Button>(); _select.targetGraphic = Root.GetComponent<Image>(); _select.transition = Selectable.Transition.None; _select.navigation = new Navigation { mode = Navigation.Mode.None };
                // Selection needs capture and a non-zero sender. It stores the display name,
                // including the hex suffix.
                _select.onClick.AddListener(() => { if (!_view.CanInteract || _sender == 0) return; _view._selectedSender = _sender; _view._selectedName = _name; });
            }

            /// <summary>
            /// Returns the height consumed, including the 5-unit gap below the row.
            /// </summary>
            internal float Paint(GlobalChatEntry entry, float y)
            {
                _sender = entry.Sender; bool muted = _view._service.IsMuted(entry.Sender);
                string name = muted ? L.Text("Muted sender") : Plain(entry.Name, 48);
                // Appends the low 16 bits of the sender as 4 hex digits. For sender 0x1234ABCD
                // this gives "#abcd".
                if (_sender != 0) name += " #" + (_sender & 0xffffUL).ToString("x4");
                _name = name; _header.text = Plain(entry.TimeText, 10) + " | " + name;
                // Text from sender 0 goes through L.Resolve. Other senders' text is only cut to
                // 300 characters by Plain.
                _body.text = muted ? L.Text("[Messages from this sender are hidden locally.]") : Plain(entry.Sender == 0 ? L.Resolve(entry.Text) : entry.Text, 300);
                _select.interactable = _view._interacting && _sender != 0; Root.GetComponent<Image>().raycastTarget = _select.interactable;
                float width = _view._width - 24f;
                Place(_header.rectTransform, 4, 0, width, 14);
                // Uses a tall 480 rect before measuring, so preferredHeight wraps against the
                // final width.
                Place(_body.rectTransform, 4, 14, width, 480);
                // Body height is clamped to 24–480. For a preferred height of 40 the row is 57
                // tall and Paint returns 62.
                float textHeight = Mathf.Clamp(_body.preferredHeight, 24, 480);
                _body.rectTransform.sizeDelta = new Vector2(width, textHeight);
                float height = textHeight + 17;
                Place((RectTransform)Root.transform, 0, y, _view._width - 16, height);
                return height + 5;
            }
        }
    }
}
