/*
 * Draws an optional minimap and a full-screen overview of the current visit area, plotting named
 * positions from host frames over a locally rasterized floor image. Incoming frames pass through
 * Receive into an inbox bound to the current scope. Each tick, the server side publishes frames
 * and then Draw shows or hides the panel, toggles the overview and prepares the background. After
 * the camera moves, AfterCamera projects dots, the shrine, friends, the player arrow and the north
 * label into the plot. The background is rasterized on a worker task, uploaded only on ticks that
 * grant an upload budget, and cached for up to three areas. Any error hides the map and logs a
 * rate-limited warning rather than affecting gameplay.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Beyond.Plugin.Runtime
{
    /// <summary>Local-only public map projected from a compact host frame.</summary>
    internal sealed class VisitMapHud : IDisposable
    {
        private readonly TrialClient _client;
        private readonly Func<SharedRealmService> _realm;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Uploaded background textures keyed by area; they are owned here and destroyed on
        /// eviction or Dispose.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _backgrounds = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Areas in upload order, so the oldest cached background is evicted first.
        /// </summary>
        private readonly Queue<int> _cacheOrder = new Queue<int>();
        /// <summary>
        /// Parallel slots for frame dots and their height labels, created lazily; slot i shows
        /// frame dot i.
        /// </summary>
        private readonly Image[] _dots = new Image[64];
        private readonly Text[] _heights = new Text[64];
        private readonly Beyond.Core.VisitMapInbox _inbox = new Beyond.Core.VisitMapInbox();
        private readonly Beyond.Core.VisitMapDisplay _display = new Beyond.Core.VisitMapDisplay();
        private readonly Beyond.Core.VisitMapZoom _zoom = new Beyond.Core.VisitMapZoom();
        private readonly FriendlyMapLayer _friends = new FriendlyMapLayer();
        private readonly List<Texture2D> _iconTextures = new List<Texture2D>();
        private readonly List<Sprite> _sprites = new List<Sprite>();
        private readonly RiftShrineMapIcons _shrineIcons = new RiftShrineMapIcons();
        private Image _shrine;
        private GameObject _root;
        private Canvas _overviewCanvas;
        private RectTransform _plot;
        private RectTransform _viewport;
        private RawImage _background;
        private Image _panel;
        private CanvasGroup _opacity;
        private float _sizeScale;
        private Image _player;
        private Text _title;
        private Text _status;
        private Text _north;
        /// <summary>
        /// Last status text and mode written to the status label, so the label is rewritten only
        /// when one of them changes.
        /// </summary>
        private string _paintedStatus;
        private bool _paintedStatusExpanded;
        private Sprite _dot;
        private Sprite _ring;
        private Sprite _arrow;
        /// <summary>
        /// Scope the inbox, layout and background job are currently bound to; a context with a
        /// different scope resets all three.
        /// </summary>
        private Beyond.Core.VisitMapScope _scope;
        private float _nextPublish;
        private float _nextError;
        private float _cameraHeading;
        private Beyond.Core.VisitMapLayout _layout;
        /// <summary>
        /// Area whose background raster or upload threw; that area is not rasterized again.
        /// </summary>
        private int _failedArea;
        /// <summary>
        /// Publish counter shared by host and realm, incremented before each publish so every batch
        /// gets a new number.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// Background raster job with its cancellation source and the area it was started for.
        /// </summary>
        private Task<byte[]> _job;
        private CancellationTokenSource _cancellation;
        private int _jobArea;
        private bool _disposed;
        private bool _reportOverview;
        /// <summary>
        /// The next five fields record the inputs of the last applied layout, letting Viewport skip
        /// rebuilding while nothing has changed.
        /// </summary>
        private bool _layoutApplied;
        private bool _layoutExpanded;
        private int _screenWidth;
        private int _screenHeight;
        private Vector3 _uiScale;
        private Vector2 _viewportSize;

        public VisitMapHud(TrialClient client, Func<SharedRealmService> realm, ManualLogSource log)
        {
            _client = client;
            _realm = realm;
            _log = log;
        }
        /// <summary>
        /// Resolves the map context: none while inside a rift walk, otherwise the shared realm's
        /// map if it offers one, else the trial client's.
        /// </summary>
        private bool Context(out VisitMapContext context)
        {
            if (BeyondPlugin.Instance?.RiftWalk?.Inside ?? false)
            {
                context = default(VisitMapContext);
                return false;
            }
            if (_realm.Invoke()?.TryMap(out context) ?? false) return true;
            return _client.TryMap(out context);
        }
        public void Receive(Beyond.Core.VisitMapFrame frame)
        {
            // Frames arriving after Dispose, with no context, or for another scope are dropped, so
            // the inbox only ever holds frames for the current scope.
            if (_disposed || !Context(out VisitMapContext context) || !frame.Scope.Matches(context.Scope)) return;
            _inbox.Accept(frame, context.Scope, Time.unscaledTime);
        }
        public void Tick(TrialHost host, bool uploadBudget)
        {
            if (_disposed) return;
            try
            {
                // Only the server publishes, at most every 0.5 s of unscaled time; both publishers
                // get the same sequence number.
                if (ZNet.instance.IsServer() && Time.unscaledTime >= _nextPublish)
                {
                    _nextPublish = Time.unscaledTime + 0.5f;
                    long sequence = ++_sequence;
                    host?.PublishMaps(sequence);
                    _realm.Invoke()?.PublishMaps(sequence);
                }
            }
            catch (Exception error) { Warn(error); }
            // Drawing is wrapped separately so a publish failure does not skip drawing, and a draw
            // failure resets the display and hides the panel.
            try { Draw(uploadBudget); }
            catch (Exception error)
            {
                _display.Reset();
                _reportOverview = false;
                if (_root != null) _root.SetActive(false);
                Warn(error);
            }
        }
        /// <summary>
        /// Rate-limits warnings to one per 10 s of unscaled time so a failure repeating every frame
        /// does not flood the log.
        /// </summary>
        private void Warn(Exception error)
        {
            if (Time.unscaledTime < _nextError) return;
            _nextError = Time.unscaledTime + 10f;
            _log.LogWarning("Beyond optional visit map unavailable; gameplay/recovery unchanged: " + error.Message);
        }
        /// <summary>
        /// Per-tick state and input step: binds scope, decides whether the map may show, handles
        /// toggling, builds UI on demand, prepares the background, creates icons and paints the
        /// status text.
        /// </summary>
        private void Draw(bool uploadBudget)
        {
            // Without a context everything is unbound, including the background job, so a later
            // context starts from scratch.
            if (!Context(out VisitMapContext context))
            {
                _display.Reset();
                _inbox.Clear();
                _scope = default(Beyond.Core.VisitMapScope);
                CancelJob();
                if (_root != null) _root.SetActive(false);
                return;
            }
            // Scope changed: rebind the inbox, drop any job for the old area and compute the
            // layout for the new area.
            if (!_scope.Matches(context.Scope))
            {
                _display.Reset();
                _scope = context.Scope;
                _inbox.Bind(_scope);
                CancelJob();
                _layout = Beyond.Core.VisitMapLayout.For(_scope.Area);
            }
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            // The map is shown only while the HUD is visible and no menu, inventory, console,
            // chat, text field, radial, piece selection, barber GUI, cutscene or virtual keyboard
            // holds focus.
            bool open = !Game.m_noMap && !Hud.IsUserHidden() && Hud.instance != null && Hud.instance.IsVisible()
                && !Menu.IsActive() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !TextInput.IsVisible()
                && !_client.MenuOwnsInput && !global::Console.IsVisible()
                && Chat.instance?.HasFocus() != true && TextViewer.instance?.IsVisible() != true && !UnifiedPopup.IsVisible()
                && !Hud.instance.m_buildUi.SearchFieldFocused && !Hud.InRadial() && !Hud.IsPieceSelectionVisible()
                && !PlayerCustomizaton.IsBarberGuiVisible() && !Player.m_localPlayer.InCutscene() && !ZInput.VirtualKeyboardOpen
                && selected?.GetComponent<InputField>()?.isFocused != true
                && selected?.GetComponent<TMP_InputField>()?.isFocused != true;
            // The controller map button counts unless both left trigger and left bumper are held.
            bool joyMap = ZInput.GetButtonDown("JoyMap") && (!ZInput.GetButton("JoyLTrigger") || !ZInput.GetButton("JoyLBumper"));
            // Because && binds tighter than ||, the Map key always toggles; the controller button
            // toggles when the overview is already open or the alt-keys modifier is not held.
            bool toggle = ZInput.GetButtonDown("Map") || joyMap && (_display.Expanded || !ZInput.GetButton("JoyAltKeys"));
            bool close = ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB");
            bool wasExpanded = _display.Expanded;
            // The display decides expanded state from visibility and the toggle and close presses;
            // the frame count is passed in.
            _display.Update(open, toggle, close, Time.frameCount);
            if (wasExpanded != _display.Expanded)
            {
                // Entering the overview arms a single diagnostic log of its geometry in
                // AfterCamera.
                _reportOverview = _display.Expanded;
                _log.LogInfo("Beyond visit map: " + (_display.Expanded ? "overview requested" : open ? "returned to compact" : "closed by UI/HUD focus"));
            }
            if (!open)
            {
                if (_root != null) _root.SetActive(false);
                return;
            }
            // Ensure fails while the custom GUI layer does not exist yet; the display is reset and
            // creation is retried next tick.
            if (!Ensure())
            {
                _display.Reset();
                return;
            }
            // A panel coming back from hidden forces Viewport to reapply layout, since screen or
            // parent scale may have changed meanwhile.
            if (!_root.activeSelf) _layoutApplied = false;
            _root.SetActive(true);
            _title.text = L.Resolve(context.Title);
            // Putting the root last among its siblings draws the overview above other elements in
            // the same parent.
            if (_display.Expanded) _root.transform.SetAsLastSibling();
            VisitMapControls.Zoom(_zoom, _display.Expanded);
            Beyond.Core.VisitMapLayout layout = _layout;
            Background(layout, uploadBudget);
            // The shrine icon is created once, when the client first reports a shrine; later its
            // visibility is handled in AfterCamera.
            if (_client.TryMapShrine(out Vector3 shrinePosition, out Beyond.Core.RiftShrineKind shrineKind))
            {
                _shrineIcons.Prepare(shrineKind);
                if (_shrine == null) _shrine = Icon("Entry shrine", _ring, 20f);
            }
            // Creates at most four missing dot icons per call, spreading the 64 possible icons
            // over several frames.
            int slot = 0;
            for (int peer = 0; peer < _dots.Length && slot < 4; peer++)
            {
                if (_dots[peer] == null)
                {
                    _dots[peer] = Icon("Named target", _dot, 12f);
                    // Each dot gets a height label anchored just above its icon.
                    _heights[peer] = GUIManager.Instance.CreateText("", _dots[peer].transform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, 7f), GUIManager.Instance.AveriaSerif, 12, Color.white, false, Color.black, 18f, 15f, false).GetComponent<Text>();
                    _heights[peer].raycastTarget = false;
                    _heights[peer].alignment = TextAnchor.MiddleCenter;
                    slot++;
                }
            }
            bool fresh = _inbox.Fresh(Time.unscaledTime);
            // Status priority: failed background, background not ready, no fresh frame, then the
            // colour legend.
            string covered = _failedArea == layout.Area ? L.Text("[Map background unavailable]")
                : _background.texture == null ? L.Text("[Preparing map…]")
                : !fresh ? L.Text("[Waiting for named positions]")
                : L.Text("<color=#FF4840>Red: enemies</color> · <color=#59D9FF>Cyan: teammates</color> · <color=#C71424>Dark red: downed</color>\n[Hollow: area · Purple: portal · Violet: cave]");
            // Rewriting the label only on change avoids re-laying out text every frame.
            if (_paintedStatus != covered || _paintedStatusExpanded != _display.Expanded)
            {
                _status.text = L.Format("{0}{1}", covered, _display.Expanded ? L.Text("\n[Map / Esc: close · North up · Map zoom controls]") : L.Text("\n[Map: full overview · Map zoom controls]"));
                _paintedStatus = covered;
                _paintedStatusExpanded = _display.Expanded;
            }
        }
        /// <summary>
        /// Positions all markers using the camera's forward vector; it runs only while the panel is
        /// visible and uses the layout and scope bound by Draw.
        /// </summary>
        public void AfterCamera(Vector3 forward)
        {
            if (_disposed || !Visible) return;
            try
            {
                // The scope may have changed since Draw ran; the panel is hidden rather than
                // plotting with a stale layout.
                if (!Context(out VisitMapContext context) || !_scope.Matches(context.Scope))
                {
                    _display.Reset();
                    _root.SetActive(false);
                    return;
                }
                // Player position relative to the context origin, the same frame the layout and
                // dots use.
                Vector3 local = Player.m_localPlayer.transform.position - context.Origin;
                // The previous heading is passed in along with the forward x and z.
                _cameraHeading = Beyond.Core.VisitMapProjection.CameraHeading(forward.x, forward.z, _cameraHeading);
                Beyond.Core.VisitMapProjection view = View(_layout, local, _cameraHeading);
                // Logs overview geometry once per opening, after layout has been applied this
                // frame.
                if (_reportOverview && _display.Expanded)
                {
                    _reportOverview = false;
                    Rect rect = ((RectTransform)_root.transform).rect;
                    _log.LogInfo("Beyond map overview: panel=" + rect.width + "x" + rect.height + "; viewport=" + _viewport.rect.size + "; screen=" + Screen.width + "x" + Screen.height + "; scale=" + _overviewCanvas.scaleFactor + "; active=" + _root.activeInHierarchy);
                }
                // Markers fade to alpha 0.4 once the last frame is 3 s old or more; alpha is 1
                // otherwise.
                float stale = _frame != null && Time.unscaledTime - _inbox.Received >= 3d ? .4f : 1f;
                Color portal = Beyond.Plugin.World.TrialWorld.PortalColor;
                portal.a = stale;
                bool fresh = _inbox.Fresh(Time.unscaledTime);
                // With no fresh frame, every dot icon is hidden.
                int count = fresh ? _frame.Dots.Length : 0;
                for (int peer = 0; peer < _dots.Length; peer++)
                {
                    Image icon = _dots[peer];
                    if (icon == null) continue;
                    // Icons beyond the frame's dot count are hidden; slots not yet created are
                    // skipped, so some dots may appear a few frames late.
                    icon.gameObject.SetActive(peer < count);
                    if (peer >= count) continue;
                    Beyond.Core.VisitMapDot dot = _frame.Dots[peer];
                    // Shared marks draw as rings, others as filled dots; local portals take the
                    // portal colour, the rest red, all with the staleness alpha.
                    icon.sprite = dot.Mark == Beyond.Core.VisitMapMark.Shared ? _ring : _dot;
                    icon.color = dot.Mark == Beyond.Core.VisitMapMark.LocalPortal ? portal : new Color(1f, .16f, .15f, stale);
                    Position(icon.rectTransform, view, dot.X, dot.Z);
                    // Height hint from the vertical offset against the player: more than 4 units
                    // above shows "^", more than 4 below shows "v", portals show nothing. A dot at
                    // Y 10 seen from local y 3 is 7 above, so it gets "^".
                    _heights[peer].text = dot.Mark == Beyond.Core.VisitMapMark.LocalPortal ? "" : dot.Y - local.y > 4f ? "^" : dot.Y - local.y < -4f ? L.Text("v") : "";
                    icon.rectTransform.sizeDelta = dot.Mark == Beyond.Core.VisitMapMark.LocalPortal ? new Vector2(10f, 10f) : new Vector2(12f, 12f);
                }
                if (_shrine != null)
                {
                    // The shrine shows only while the client reports one and the inbox frame is
                    // fresh.
                    bool visible = _client.TryMapShrine(out Vector3 shrinePosition, out Beyond.Core.RiftShrineKind shrineKind) && _inbox.Fresh(Time.unscaledTime);
                    _shrine.gameObject.SetActive(visible);
                    if (visible)
                    {
                        Vector3 shrineLocal = shrinePosition - context.Origin;
                        _shrine.sprite = _shrineIcons.Get(shrineKind) ?? _ring;
                        _shrine.color = new Color(1f, 1f, 1f, stale);
                        _shrine.rectTransform.sizeDelta = Vector2.one * (_display.Expanded ? 22 : 20);
                        Position(_shrine.rectTransform, view, shrineLocal.x, shrineLocal.z);
                        // Moving the shrine, player arrow and north label last in the plot draws
                        // them over dots and the friends layer, in that order.
                        _shrine.transform.SetAsLastSibling();
                    }
                }
                _friends.Draw(context.Scope.Run, _plot, _dot, _ring, context.Origin, view, Player.m_localPlayer.transform.position.y);
                _player.gameObject.SetActive(true);
                Position(_player.rectTransform, view, local.x, local.z);
                // The arrow's rotation comes from the projection so it matches the map orientation
                // in both modes.
                _player.transform.localEulerAngles = new Vector3(0f, 0f, view.PlayerRotation(Player.m_localPlayer.transform.eulerAngles.y));
                _player.transform.SetAsLastSibling();
                _north.transform.SetAsLastSibling();
            }
            catch (Exception error)
            {
                _display.Reset();
                _reportOverview = false;
                _root.SetActive(false);
                Warn(error);
            }
        }
        /// <summary>
        /// Builds the projection for the current mode and places the background under it. The
        /// overview fits the whole layout into the viewport, minus 48 horizontal and 128 vertical
        /// margins, with the zoom multiplier. Compact mode follows the player with the camera
        /// heading over the configured span.
        /// </summary>
        private Beyond.Core.VisitMapProjection View(Beyond.Core.VisitMapLayout layout, Vector3 local, float heading)
        {
            bool expanded = _display.Expanded;
            Vector2 size = Viewport(expanded);
            Beyond.Core.VisitMapProjection view = expanded
                ? Beyond.Core.VisitMapProjection.Overview(layout, size.x - 48f, size.y - 128f, local.x, local.z, _zoom.OverviewMultiplier)
                : Beyond.Core.VisitMapProjection.Follow(local.x, local.z, heading, size.x, _zoom.CompactSpan);
            RectTransform rect = _background.rectTransform;
            // The background spans the layout extent in plot units, is centred on the layout's
            // middle and rotated with the view, so it stays aligned with projected markers.
            rect.sizeDelta = new Vector2((layout.MaxX - layout.MinX) * view.Scale, (layout.MaxZ - layout.MinZ) * view.Scale);
            Position(rect, view, (layout.MinX + layout.MaxX) * .5f, (layout.MinZ + layout.MaxZ) * .5f);
            rect.localEulerAngles = new Vector3(0, 0, view.Rotation);
            float radians = heading * Mathf.Deg2Rad;
            float radius = size.x * .5f - 12f;
            // In the overview "N" sits fixed near the top edge; in compact mode it orbits at half
            // the viewport width minus 12. At heading 90° with radius r it lands at (-r, 0), the
            // left edge.
            _north.rectTransform.anchoredPosition = expanded ? new Vector2(0, size.y * .5f - 48f) : new Vector2(-Mathf.Sin(radians) * radius, Mathf.Cos(radians) * radius);
            return view;
        }
        /// <summary>
        /// Lays out the panel for compact or overview mode and returns the plot viewport size.
        /// Opacity is applied every call; the rest is skipped while mode and screen size are
        /// unchanged and, in compact mode, parent scale and size setting are unchanged too.
        /// </summary>
        private Vector2 Viewport(bool large)
        {
            RectTransform root = (RectTransform)_root.transform;
            float scale = VisitMapControls.SizeScale;
            _opacity.alpha = large ? 1f : VisitMapControls.Opacity;
            // The overview ignores parent scale and size setting because it lives on its own
            // canvas whose scale comes from the screen size.
            if (_layoutApplied && _layoutExpanded == large && _screenWidth == Screen.width && _screenHeight == Screen.height && (large || _uiScale == root.parent.lossyScale && _sizeScale == scale)) return _viewportSize;
            _layoutApplied = false;
            Vector2 panel;
            Beyond.Core.VisitMapOverviewSize fitted;
            if (large)
            {
                // The overview canvas is created once, as a screen-space overlay with a high
                // sorting order so it draws above the regular GUI.
                if (_overviewCanvas == null)
                {
                    GameObject canvas = new GameObject("Beyond overview canvas", typeof(RectTransform), typeof(Canvas)) { layer = 5 };
                    _overviewCanvas = canvas.GetComponent<Canvas>();
                    _overviewCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    _overviewCanvas.sortingOrder = 2001;
                    _overviewCanvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
                }
                fitted = new Beyond.Core.VisitMapOverviewSize(Screen.width, Screen.height);
                _overviewCanvas.scaleFactor = fitted.CanvasScale;
                _overviewCanvas.gameObject.SetActive(true);
                // Reparents the panel to the overview canvas, centred at unit scale, with panel
                // size fitted to the screen.
                root.SetParent(_overviewCanvas.transform, false);
                root.localScale = Vector3.one;
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(.5f, .5f);
                root.anchoredPosition = Vector2.zero;
                panel = new Vector2(fitted.Width, fitted.Height);
            }
            else
            {
                // Compact mode returns the panel to the custom GUI layer, top-right anchored with
                // a fixed inset. Its scale and size come from the screen size, the parent's
                // absolute scale and the size setting.
                root.SetParent(GUIManager.CustomGUIFront.transform, false);
                if (_overviewCanvas != null) _overviewCanvas.gameObject.SetActive(false);
                root.anchorMin = root.anchorMax = root.pivot = Vector2.one;
                root.anchoredPosition = new Vector2(-24f, -36f);
                Beyond.Core.VisitMapCompactSize sized = new Beyond.Core.VisitMapCompactSize(Screen.width, Screen.height, Mathf.Abs(root.parent.lossyScale.x), Mathf.Abs(root.parent.lossyScale.y), 374f, 116f, scale);
                root.localScale = Vector3.one * sized.Scale;
                panel = new Vector2(sized.Width, sized.Height);
            }
            root.sizeDelta = panel;
            // The compact viewport is a square of panel width minus 28; the overview viewport
            // fills the whole panel.
            _viewportSize = large ? panel : Vector2.one * (panel.x - 28f);
            _viewport.anchorMin = _viewport.anchorMax = _viewport.pivot = large ? new Vector2(.5f, .5f) : new Vector2(.5f, 1f);
            _viewport.anchoredPosition = large ? Vector2.zero : new Vector2(0, -44f);
            _viewport.sizeDelta = _viewportSize;
            _plot.sizeDelta = _viewportSize;
            _panel.color = new Color(.035f, .035f, .065f, large ? 1f : .95f);
            _title.rectTransform.sizeDelta = new Vector2(panel.x - 16f, 30f);
            _status.rectTransform.sizeDelta = new Vector2(panel.x - 16f, 64f);
            _layoutExpanded = large;
            _screenWidth = Screen.width;
            _screenHeight = Screen.height;
            _uiScale = root.parent.lossyScale;
            _sizeScale = scale;
            _layoutApplied = true;
            return _viewportSize;
        }
        /// <summary>
        /// Builds the UI tree once: a non-interactive root panel holding the title, the status line
        /// and a clipping viewport. The viewport contains the plot, whose children are the
        /// background, north label and icons. The shared sprites and player arrow are created with
        /// it. It returns true without work once the root exists.
        /// </summary>
        private bool Ensure()
        {
            if (_root != null) return true;
            if (GUIManager.CustomGUIFront == null) return false;
            _layoutApplied = false;
            _paintedStatus = null;
            _root = new GameObject("Beyond visit minimap", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _opacity = _root.GetComponent<CanvasGroup>();
            _opacity.interactable = false;
            // The CanvasGroup blocks no raycasts, so the map never captures mouse input; every
            // child also has raycastTarget off.
            _opacity.blocksRaycasts = false;
            _root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            RectTransform rect = (RectTransform)_root.transform;
            rect.anchorMin = rect.anchorMax = Vector2.one;
            rect.pivot = Vector2.one;
            rect.anchoredPosition = new Vector2(-24, -36);
            rect.sizeDelta = new Vector2(300, 392);
            _panel = _root.GetComponent<Image>();
            _panel.color = new Color(.035f, .035f, .065f, .95f);
            _panel.raycastTarget = false;
            GUIManager gui = GUIManager.Instance;
            _title = gui.CreateText("", _root.transform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -20), gui.NorseBold, 24, gui.ValheimOrange, true, Color.black, 284f, 30f, false).GetComponent<Text>();
            _title.raycastTarget = false;
            _title.alignment = TextAnchor.MiddleCenter;
            // RectMask2D clips the plot to the viewport, so the background and markers outside the
            // visible square are cut off.
            GameObject viewport = new GameObject("Map viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(_root.transform, false);
            _viewport = (RectTransform)viewport.transform;
            _viewport.anchorMin = _viewport.anchorMax = new Vector2(.5f, 1);
            _viewport.pivot = new Vector2(.5f, 1);
            _viewport.anchoredPosition = new Vector2(0, -44);
            GameObject content = new GameObject("Map coordinates", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            _plot = (RectTransform)content.transform;
            _plot.anchorMin = _plot.anchorMax = _plot.pivot = new Vector2(.5f, .5f);
            GameObject floor = new GameObject("Local floor geometry", typeof(RectTransform), typeof(RawImage));
            floor.transform.SetParent(content.transform, false);
            _background = floor.GetComponent<RawImage>();
            _background.raycastTarget = false;
            _background.rectTransform.anchorMin = _background.rectTransform.anchorMax = _background.rectTransform.pivot = new Vector2(.5f, .5f);
            _north = gui.CreateText(L.Text("N"), _plot, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, gui.AveriaSerif, 14, Color.white, false, Color.black, 20f, 18f, false).GetComponent<Text>();
            _north.raycastTarget = false;
            _north.alignment = TextAnchor.MiddleCenter;
            _status = gui.CreateText("", _root.transform, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 32), gui.AveriaSerif, 16, new Color(.72f, .72f, .77f), false, Color.black, 286f, 64f, false).GetComponent<Text>();
            _status.raycastTarget = false;
            _status.alignment = TextAnchor.MiddleCenter;
            _status.fontStyle = FontStyle.Italic;
            _dot = MakeSprite(0);
            _ring = MakeSprite(1);
            _arrow = MakeSprite(2);
            _player = Icon("You", _arrow, 16f);
            _player.color = Color.white;
            return true;
        }
        /// <summary>
        /// Creates a centred, non-raycasting icon of the given size under the plot, where Position
        /// coordinates apply.
        /// </summary>
        private Image Icon(string name, Sprite sprite, float size)
        {
            GameObject icon = new GameObject(name, typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(_plot, false);
            Image image = icon.GetComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            image.rectTransform.pivot = new Vector2(.5f, .5f);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(.5f, .5f);
            image.rectTransform.sizeDelta = new Vector2(size, size);
            return image;
        }
        /// <summary>
        /// Converts map-local x and z into plot coordinates through the projection and places the
        /// element there.
        /// </summary>
        private static void Position(RectTransform rect, Beyond.Core.VisitMapProjection view, float x, float z)
        {
            (float, float) point = view.Project(x, z);
            rect.anchoredPosition = new Vector2(point.Item1, point.Item2);
        }
        /// <summary>
        /// Generates a 32×32 white alpha mask that markers tint through their colour. Shape 0 is a
        /// disc of radius 14, shape 1 a ring between radii 10 and 14, and shape 2 an arrow. Pixels
        /// are measured from the centre 15.5.
        /// </summary>
        private Sprite MakeSprite(int shape)
        {
            const int Size = 32;
            Color32[] pixels = new Color32[Size * Size];
            float center = Size * .5f - .5f;
            for (int z = 0; z < Size; z++) for (int x = 0; x < Size; x++)
            {
                float px = x - center, pz = z - center, distance = Mathf.Sqrt(px * px + pz * pz);
                // For the arrow, rows run from -12 to 13 and half-width is (13 - pz) × 0.42. At pz
                // = -12 that is 10.5 pixels, shrinking to a point at pz = 13.
                bool inside = shape == 2 ? pz >= -12 && pz <= 13 && Mathf.Abs(px) < (13 - pz) * .42f : distance <= 14f && (shape != 1 || distance >= 10f);
                pixels[z * Size + x] = new Color32(255, 255, 255, inside ? (byte)255 : (byte)0);
            }
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Beyond map symbol", filterMode = FilterMode.Bilinear };
            // The texture is recorded before upload so Dispose destroys it even if a later step
            // throws.
            _iconTextures.Add(texture);
            texture.SetPixels32(pixels);
            // Apply with makeNoLongerReadable frees the CPU copy after upload.
            texture.Apply(false, true);
            // Pixels-per-unit equal to the texture size makes the sprite one unit across; the
            // Image's sizeDelta sets its on-screen size.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(.5f, .5f), Size, 0u, SpriteMeshType.Tight);
            _sprites.Add(sprite);
            return sprite;
        }
        /// <summary>
        /// Advances the background for the layout's area each tick. A cached texture is used at
        /// once. Otherwise one worker job rasterizes the area, a job for another area is cancelled,
        /// and a finished raster is uploaded only when uploadBudget is true.
        /// </summary>
        private void Background(Beyond.Core.VisitMapLayout layout, bool uploadBudget)
        {
            if (_backgrounds.TryGetValue(layout.Area, out Texture2D texture))
            {
                _background.texture = texture;
                return;
            }
            _background.texture = null;
            // A failed area shows no background and starts no new job.
            if (_failedArea == layout.Area) return;
            if (_job == null)
            {
                _cancellation = new CancellationTokenSource();
                CancellationToken token = _cancellation.Token;
                _jobArea = layout.Area;
                // The token is captured locally so the task never reads the field, which is reset
                // on cancel.
                _job = Task.Run(() => layout.Raster(token), token);
                return;
            }
            // The job belongs to an old area: it is cancelled and a new one starts on the next
            // call.
            if (_jobArea != layout.Area)
            {
                CancelJob();
                return;
            }
            // A finished raster waits for a tick with upload budget, keeping texture uploads to
            // those ticks.
            if (!_job.IsCompleted || !uploadBudget) return;
            Task<byte[]> completed = _job;
            _job = null;
            _cancellation.Dispose();
            _cancellation = null;
            byte[] raster;
            try
            {
                // GetResult rethrows the job's own exception; the area is marked failed and the
                // error goes up to Tick's handler.
                raster = completed.GetAwaiter().GetResult();
            }
            catch
            {
                _failedArea = layout.Area;
                throw;
            }
            Texture2D created = new Texture2D(layout.Width, layout.Height, TextureFormat.RGBA32, false)
            {
                name = "Beyond local map " + layout.Area,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // If upload fails the new texture is destroyed so it does not leak, and the area is
            // marked failed.
            try { created.SetPixelData(raster, 0); created.Apply(false, true); }
            catch { UnityEngine.Object.Destroy(created); _failedArea = layout.Area; throw; }
            _backgrounds.Add(layout.Area, created);
            _cacheOrder.Enqueue(layout.Area);
            _background.texture = created;
            // Keeps at most three cached backgrounds, destroying the oldest inserted. A fourth
            // area evicts the first, and returning to it later rasterizes it again.
            while (_backgrounds.Count > 3)
            {
                int area = _cacheOrder.Dequeue();
                UnityEngine.Object.Destroy(_backgrounds[area]);
                _backgrounds.Remove(area);
            }
        }
        /// <summary>
        /// Cancels and forgets the current job. A fault-only continuation reads the exception so an
        /// abandoned faulted task does not surface as unobserved.
        /// </summary>
        private void CancelJob()
        {
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = null;
            if (_job != null) _job.ContinueWith(task => { var ignored = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            _job = null;
        }
        /// <summary>
        /// Sets the disposed flag first so Receive, Tick and AfterCamera stop, then releases the
        /// job, the UI objects, cached backgrounds, generated sprites and textures, and the shrine
        /// icons.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _display.Reset();
            CancelJob();
            _inbox.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            if (_overviewCanvas != null) UnityEngine.Object.Destroy(_overviewCanvas.gameObject);
            _overviewCanvas = null;
            foreach (Texture2D texture in _backgrounds.Values) UnityEngine.Object.Destroy(texture);
            _backgrounds.Clear();
            foreach (Sprite sprite in _sprites) UnityEngine.Object.Destroy(sprite);
            _sprites.Clear();
            foreach (Texture2D texture in _iconTextures) UnityEngine.Object.Destroy(texture);
            _iconTextures.Clear();
            _shrineIcons.Dispose();
            _shrine = null;
        }
        public bool Visible => _root != null && _root.activeSelf;
        /// <summary>
        /// Exposes the panel only in compact mode; it is null while hidden or in the overview.
        /// </summary>
        internal RectTransform CompactHudRoot => Visible && !_display.Expanded ? _root.transform as RectTransform : null;
        /// <summary>
        /// Reports whether the display currently claims input, as the display decides it for this
        /// frame.
        /// </summary>
        public bool InputActive => _display.CapturesInput(Time.frameCount);
        /// <summary>
        /// Latest frame held by the inbox; it may be null until a frame arrives.
        /// </summary>
        private Beyond.Core.VisitMapFrame _frame => _inbox.Frame;
    }
}
