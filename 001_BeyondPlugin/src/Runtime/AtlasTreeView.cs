/*
 * Builds and runs a custom atlas panel inside a native tree window, where the player drafts node
 * purchases and refunds and commits them to the character save. Building is spread over frames:
 * the constructor wraps the step sequence from Build in PreparationWork, and Tick runs a few steps
 * per call until the last step marks the view built. Three snapshots carry the state: _saved is
 * the stored progress, _working is the allocation that refund edits start from, and _draft is what
 * gets painted and applied. Load resets all three from the save, and Paint redraws nodes, roads,
 * controls and summary from them. Show must come before Tick starts doing real work, and Hide
 * restores the native children it hid and drops the draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Beyond.Core;
using Beyond.Plugin.Integration;
using PassiveTree;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Beyond.Plugin.Integration.PovAtlasBridge;

namespace Beyond.Plugin.Runtime;

/// <summary>
/// Dispose hides the view, ends pending construction, destroys the root object and releases the
/// icon and background resources.
/// </summary>
internal sealed class AtlasTreeView : IDisposable
{
    private readonly TreeWindow _window; private readonly Transform _nativeRoot, _tabs; private readonly Action _close;
    /// <summary>
    /// Maps each native child that CaptureNative deactivated to the active state it had when first
    /// seen, so Hide can restore it exactly.
    /// </summary>
    private readonly Dictionary<GameObject, bool> _hidden = new();
    /// <summary>
    /// Node views keyed by node id. BuildNode fills this, Paint walks it, and the pinned-tooltip
    /// check in Tick hit-tests against it.
    /// </summary>
    private readonly Dictionary<string, NodeView> _nodes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TMP_Text> _branchCaptions = new(StringComparer.Ordinal);
    /// <summary>
    /// The L.Revision the captions and focus options were last localized for. Tick relabels them
    /// whenever the two differ.
    /// </summary>
    private int _languageRevision = -1;
    /// <summary>
    /// "start" is the tree origin at zero. The constructor adds layout positions, and
    /// ToggleRefund's search begins at this id.
    /// </summary>
    private readonly Dictionary<string, Vector2> _positions = new(StringComparer.Ordinal) { ["start"] = Vector2.zero };
    private readonly AtlasBranchIcons _icons = new(); private readonly AtlasTreeBackground _background = new();
    /// <summary>
    /// _refundRoots holds the nodes the player marked for refund. _refundSelection holds the saved
    /// nodes that the resulting refund would actually remove, and those are painted as removed.
    /// </summary>
    private readonly HashSet<string> _refundRoots = new(StringComparer.Ordinal), _refundSelection = new(StringComparer.Ordinal);
    /// <summary>
    /// Steps through the actions yielded by Build, one action per Step call.
    /// </summary>
    private readonly PreparationWork _construction;
    private RectTransform _viewport, _content, _confirm, _tooltip;
    private TextMeshProUGUI _points, _message, _confirmText, _cost, _tipTitle, _tipBody;
    private Button _apply; private TMP_Dropdown _focus; private RectTransform _effectContent, _effectsPanel;
    private AtlasSummaryList _summaryList; private NativeRefundControls _refundControls;
    private NativeAtlasSearch _search; private AtlasRoadGraphic _roads; private NativeNavigation _navigation;
    private AtlasNavigationState _navigationState; private RectMask2D _treeMask;
    private AtlasProgress _saved; private AtlasSnapshot _draft, _working; private Player _player;
    /// <summary>
    /// _shell turns true once BuildShell has run and _built once every build step has finished.
    /// _pinned is set while Alt holds the tooltip in place, and _loadNotice is shown when the build
    /// completes.
    /// </summary>
    private string _hovered, _loadNotice = ""; private bool _shell, _built, _refundMode, _pinned; private Action<bool> _pin;
    /// <summary>
    /// _visibilityRefresh counts the upcoming ticks that must redo clipping. _nextPoll is the
    /// unscaled time of the next slow poll. _quotedCost is the price Controls last showed, and
    /// Apply checks it again before paying.
    /// </summary>
    private int _builtCount, _visibilityRefresh; private float _nextPoll; private int _quotedCost;
    private Progress.RespecPay _quotedCurrency;

    internal RectTransform Root { get; }
    internal bool Active => Root != null && Root.gameObject.activeSelf;
    internal bool SearchTyping => _search?.Focused == true;
    internal bool SearchKeys() => _search?.Keys() == true;

    /// <summary>
    /// The root starts hidden and inset inside the native root (20 left and right, 18 top, 64
    /// bottom). No node is built here, only the deferred step sequence.
    /// </summary>
    internal AtlasTreeView(TreeWindow window, Transform nativeRoot, Transform tabs, Action close)
    {
        _window = window; _nativeRoot = nativeRoot; _tabs = tabs; _close = close;
        Root = Rect(nativeRoot, "BeyondAtlasPanel"); Stretch(Root, 20f, 20f, 18f, 64f);
        Root.gameObject.SetActive(false);
        // Layout positions overwrite the defaults, so a "start" entry in the layout would replace
        // the zero origin.
        foreach (var pair in AtlasTreeLayout.Positions) _positions[pair.Key] = new Vector2(pair.Value.X, pair.Value.Y);
        _construction = new PreparationWork(Build().GetEnumerator());
    }
    /// <summary>
    /// Puts the root and then the tabs last among siblings, so the tabs draw above the panel. Two
    /// refresh ticks are queued because the fresh viewport may not have clipped its nodes yet.
    /// </summary>
    internal void Show()
    {
        Root.gameObject.SetActive(true); Root.SetAsLastSibling(); _tabs.SetAsLastSibling();
        CaptureNative(); _player = Player.m_localPlayer; Load(); BindNavigation();
        _visibilityRefresh = 2;
    }
    internal void RetryPointReturn()
    { if (_saved?.RequiresTopologyRebuild == true || AtlasCharacterSave.CheckpointRequired) Load(); }
    /// <summary>
    /// Saves the navigation state before disposing it, so the next BindNavigation restores the same
    /// pan and zoom.
    /// </summary>
    internal void Hide()
    {
        _search?.Blur();
        if (_navigation != null) { _navigationState = _navigation.Capture(); _navigation.Dispose(); _navigation = null; }
        if (_tooltip != null) _tooltip.gameObject.SetActive(false); _hovered = null; _pinned = false;
        if (Root != null) Root.gameObject.SetActive(false);
        // Puts back every native child exactly as it was found, then forgets them so the next Show
        // captures a fresh set.
        foreach (var pair in _hidden) if (pair.Key != null) pair.Key.SetActive(pair.Value); _hidden.Clear();
        _saved = null; _draft = null; _working = null; _refundRoots.Clear(); _refundSelection.Clear();
        _refundMode = false; _player = null; if (_message != null) _message.text = "";
    }

    /// <summary>
    /// Hides every native child except this panel, the tabs and the three background objects. An
    /// object's original state is recorded only the first time it is seen, so the repeated calls
    /// from Tick's poll never overwrite it with false.
    /// </summary>
    private void CaptureNative()
    {
        foreach (Transform child in _nativeRoot)
        {
            if (child == Root || child == _tabs || child.name is "Bg" or "BgTexture" or "BgVignette") continue;
            if (!_hidden.ContainsKey(child.gameObject)) _hidden.Add(child.gameObject, child.gameObject.activeSelf);
            if (child.gameObject.activeSelf) child.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Needs the shell and a laid-out viewport. Canvases are forced to update first because the
    /// rect can still be zero-sized right after activation, and if it is, Tick simply tries again
    /// next frame.
    /// </summary>
    private void BindNavigation()
    {
        if (!_shell || _navigation != null) return;
        Canvas.ForceUpdateCanvases(); _viewport.ForceUpdateRectTransforms();
        if (_viewport.rect.width <= 1f || _viewport.rect.height <= 1f) return;
        _navigation = new NativeNavigation(_window, _viewport, _content, 3200f, _navigationState);
        _visibilityRefresh = 2;
    }
    /// <summary>
    /// While building, runs at most 8 steps per call and stops early once 1.5 ms have passed. The
    /// timestamp difference times 1000 divided by Frequency gives milliseconds.
    /// </summary>
    internal void Tick()
    {
        if (!_built)
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            for (int step = 0; step < 8 && !_construction.Terminal; step++)
            {
                _construction.Step();
                if ((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= 1.5) break;
            }
            // A failed build keeps throwing on every tick, carrying the error that construction
            // recorded.
            if (_construction.Phase == PreparationPhase.Failed) throw new InvalidOperationException(_construction.Error);
            if (_shell && !_built)
                Message(L.Format("Preparing Beyond nodes: {0} / {1}", _builtCount, AtlasCatalogue.Nodes.Count));
        }
        BindNavigation(); _navigation?.Tick(); AlignSearch();
        if (_visibilityRefresh > 0 && _navigation != null) { RefreshVisibility(); _visibilityRefresh--; }
        // Keyboard navigation is skipped while the console, chat or search field is taking typed
        // input.
        if (!global::Console.IsVisible()
            && (global::Chat.instance?.HasFocus() != true)
            && !SearchTyping)
            _navigation?.Keys();
        // Holding either Alt key pins the tooltip. Once pinned, moving the pointer off the tooltip
        // unpins it, and the tooltip is also hidden unless the pointer is back over the hovered
        // node.
        if (_hovered != null && _tooltip.gameObject.activeSelf)
        {
            if (BepInEx.UnityInput.Current.GetKey(KeyCode.LeftAlt) || BepInEx.UnityInput.Current.GetKey(KeyCode.RightAlt)) _pinned = true;
            else if (_pinned && !RectTransformUtility.RectangleContainsScreenPoint(_tooltip, Input.mousePosition))
            { _pinned = false; if (!_nodes.TryGetValue(_hovered, out var view) || !RectTransformUtility.RectangleContainsScreenPoint(view.transform as RectTransform, Input.mousePosition)) { _hovered = null; _tooltip.gameObject.SetActive(false); } }
            _pin?.Invoke(_pinned);
            // An unpinned tooltip follows the pointer every frame.
            if (!_pinned && _hovered != null) PovAtlasBridge.PositionNativeTooltip(_window, Root, _tooltip);
        }
        // Everything below runs at most every 0.25 s of unscaled time.
        if (Time.unscaledTime < _nextPoll) return; _nextPoll = Time.unscaledTime + 0.25f;
        // Hides again any native child that was reactivated, or newly added, since the last poll.
        CaptureNative();
        if (_player != Player.m_localPlayer) { _player = Player.m_localPlayer; Load(); }
        // If the save stored for the player no longer equals the one loaded, the draft is stale
        // and gets replaced.
        if (_player != null && _saved != null && AtlasCharacterSave.Get(_player) != _saved)
        { Load(); Message(L.Text("Beyond changed; the draft was reloaded.")); }
        if (_shell)
        {
            // On a language change, branch captions and dropdown options are relabelled and the
            // whole view is repainted.
            if (_languageRevision != L.Revision)
            {
                _languageRevision = L.Revision;
                foreach (var pair in _branchCaptions) pair.Value.text = BranchTitle(pair.Key).ToUpperInvariant();
                // Option index i is read as the enum value i, the same mapping Focus and Controls
                // use.
                for (int i = 0; i < _focus.options.Count; i++) _focus.options[i].text = FocusTitle((AtlasAffixFocus)i);
                _focus.RefreshShownValue();
                Paint();
            }
            Controls();
        }
    }

    /// <summary>
    /// Each yielded action is one unit of work for PreparationWork. The order matters: shell, then
    /// roads and centre, then branch captions, then nodes, then a final step that marks the view
    /// built. The loop values are copied into locals so each closure keeps its own branch or node.
    /// </summary>
    private IEnumerable<Action> Build()
    {
        yield return BuildShell;
        yield return () =>
        {
            _roads = Rect(_content, "AtlasRoads").gameObject.AddComponent<AtlasRoadGraphic>();
            // A 6400-unit square centred in the content. It ignores raycasts so clicks reach the
            // nodes above it.
            Place(_roads.transform as RectTransform, new Vector2(.5f, .5f), Vector2.zero, Vector2.one * 6400f);
            _roads.raycastTarget = false;
            _roads.Initialize(_positions);
            Graphic centre = UiKit.Image(_content, "Atlas centre", _icons.Get("centre"), Color.white);
            Place(centre.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(128f, 128f));
            centre.raycastTarget = false;
        };
        foreach (string branch in AtlasCatalogue.Branches)
        { var currentBranch = branch; yield return () => BuildBranchIdentity(currentBranch); }
        foreach (var value in AtlasCatalogue.Nodes)
        { var node = value; yield return () => BuildNode(node); }
        yield return () =>
        {
            _built = true; Paint(); Message(L.Resolve(_loadNotice));
        };
    }
    /// <summary>
    /// Creates the background, titles, viewport, confirm box, effects panel, search, close button,
    /// tooltip and message line. Setting _shell at the end is what lets Paint, Controls and
    /// BindNavigation start working.
    /// </summary>
    private void BuildShell()
    {
        var sky = Rect(Root, "BeyondUniverseBackground"); Stretch(sky, 0, 0, 0, 0);
        sky.SetAsFirstSibling();
        var skyImage = sky.gameObject.AddComponent<RawImage>();
        skyImage.texture = _background.Get();
        skyImage.color = Color.white;
        skyImage.raycastTarget = false;
        var title = PovAtlasBridge.Label(Root, "Title", L.Text("Beyond"), 26f, PovAtlasBridge.Gold, true);
        Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -16f), new Vector2(600f, 38f), new Vector2(0f, 1f));
        _points = PovAtlasBridge.Label(Root, "Points", "", 19f, PovAtlasBridge.Ink);
        Place(_points.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -56f), new Vector2(1000f, 34f), new Vector2(0f, 1f));

        // The 470 left inset leaves room for the effects panel, whose right edge sits at 462.
        _viewport = Rect(Root, "AtlasViewport"); Stretch(_viewport, 470f, 0f, 100f, 12f);
        // A clear image that catches raycasts, so drags and scrolls on empty space reach
        // AtlasNativePan.
        Graphic viewportImage = _viewport.gameObject.AddComponent<Image>(); viewportImage.color = Color.clear;
        viewportImage.raycastTarget = true;
        _treeMask = _viewport.gameObject.AddComponent<RectMask2D>();
        _content = Rect(_viewport, "AtlasContent"); Place(_content, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
        // Pan and zoom are forwarded through a null check because navigation exists only after
        // BindNavigation succeeds.
        _viewport.gameObject.AddComponent<AtlasNativePan>().Bind(delta => _navigation?.Pan(delta), delta => _navigation?.Zoom(delta));

        _confirm = PovAtlasBridge.NativeConfirm(Root, out _confirmText);
        Place(_confirm, new Vector2(.5f, 0f), new Vector2(0f, 56f), new Vector2(560f, 178f), new Vector2(.5f, 0f));
        _confirmText.fontSize = 19f; _confirmText.fontSizeMin = 14f; _confirmText.fontSizeMax = 19f;
        _cost = PovAtlasBridge.Label(_confirm, "Cost", "", 14f, PovAtlasBridge.Dim);
        Place(_cost.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -76f), new Vector2(500f, 30f));
        _apply = PovAtlasBridge.Button(_confirm, L.Text("Apply points"), new Vector2(0f, 1f), new Vector2(148f, -132f),
            new Vector2(244f, 46f), Apply, true);
        PovAtlasBridge.Button(_confirm, L.Text("Cancel"), new Vector2(1f, 1f), new Vector2(-148f, -132f),
            new Vector2(244f, 46f), () => { Load(); Message(""); });
        BuildEffectSummary(); _refundControls = new NativeRefundControls(
            _window, Root, ToggleRefundMode, RefundAll, ChooseCurrency);
        _search = new NativeAtlasSearch(_window, Root, Paint); AlignSearch();
        PovAtlasBridge.Button(Root, L.Text("Close"), new Vector2(1f, 1f), new Vector2(-70f, -32f), new Vector2(112f, 34f), () => _close());

        _tooltip = PovAtlasBridge.NativeTooltip(_window, Root, out _tipTitle);
        // Anchored bottom-left with a top-left pivot, so PositionNativeTooltip can place the
        // tooltip's top-left corner in root space.
        _tooltip.anchorMin = _tooltip.anchorMax = Vector2.zero; _tooltip.pivot = new Vector2(0f, 1f);
        Place(_tipTitle.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -13f), new Vector2(352f, 36f), new Vector2(.5f, 1f));
        _tipTitle.enableAutoSizing = true; _tipTitle.fontSizeMin = 16f; _tipTitle.fontSizeMax = 24f;
        _tipBody = PovAtlasBridge.Label(_tooltip, "Body", "", 17f, PovAtlasBridge.Ink);
        Place(_tipBody.rectTransform, new Vector2(0f, 1f), new Vector2(26f, -68f), new Vector2(428f, 300f), new Vector2(0f, 1f));
        // The tooltip neither blocks raycasts nor takes input, so hover and click still reach the
        // nodes beneath it.
        CanvasGroup group = _tooltip.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts = false; group.interactable = false; _tooltip.gameObject.SetActive(false);
        _pin = UiKit.PinMark(_tooltip);

        _message = PovAtlasBridge.Label(Root, "Message", "", 16f, PovAtlasBridge.Dim);
        Place(_message.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 12f), new Vector2(900f, 32f));
        _shell = true; Paint();
    }
    /// <summary>
    /// Warms the branch icon cache and places an upper-case caption at the layout's label point for
    /// this branch.
    /// </summary>
    private void BuildBranchIdentity(string branch)
    {
        _icons.Get(branch);
        var captionText = BranchTitle(branch);
        var captionColor = PovAtlasBridge.Gold; captionColor.a = .72f;
        var caption = UiKit.Text(_content, "Cap_" + branch, L.Resolve(captionText.ToUpperInvariant()), 30f,
            captionColor, TextAlignmentOptions.Center);
        _branchCaptions[branch] = caption;
        caption.characterSpacing = 3f;
        caption.enableAutoSizing = true;
        caption.fontSizeMin = 22f;
        caption.fontSizeMax = 30f;
        caption.textWrappingMode = TextWrappingModes.NoWrap;
        caption.raycastTarget = false;
        var label = AtlasTreeLayout.BranchLabels[branch];
        Place(caption.rectTransform, new Vector2(.5f, .5f), new Vector2(label.X, label.Y), new Vector2(180f, 42f));
    }
    /// <summary>
    /// An unknown branch throws, and during construction that makes the build fail, so Tick
    /// rethrows it.
    /// </summary>
    private static string BranchTitle(string branch) => branch switch
    {
        "bounty" => L.Text("Bounty"),
        "fortune" => L.Text("Fortune"),
        "relics" => L.Text("Relics"),
        "conclave" => L.Text("Conclave"),
        "artifice" => L.Text("Artifice"),
        "ascension" => L.Text("Ascension"),
        "depths" => L.Text("Depths"),
        "bloodmist" => L.Text("Bloodmist"),
        "potential" => L.Text("Potential"),
        _ => throw new InvalidOperationException("Atlas branch title is not defined: " + branch),
    };

    /// <summary>
    /// Focus values with no entry here show their enum name.
    /// </summary>
    private static string FocusTitle(AtlasAffixFocus focus) => focus switch
    {
        AtlasAffixFocus.Lightning => L.Text("Lightning"),
        AtlasAffixFocus.Physical => L.Text("Physical"),
        AtlasAffixFocus.Fire => L.Text("Fire"),
        AtlasAffixFocus.Cold => L.Text("Cold"),
        AtlasAffixFocus.Life => L.Text("Life"),
        AtlasAffixFocus.Defence => L.Text("Defence"),
        _ => focus.ToString(),
    };
    /// <summary>
    /// Curse nodes use the focal size, compound nodes the keystone size, and every other node the
    /// small size. _nodes.Add throws if the catalogue repeats an id.
    /// </summary>
    private void BuildNode(AtlasNode node)
    {
        var rect = Rect(_content, node.Id);
        float size = TreeStyle.Size(node.Kind == AtlasNodeKind.Curse ? NodeSize.Focal : node.Kind == AtlasNodeKind.Compound ? NodeSize.Keystone : NodeSize.Small);
        Place(rect, new Vector2(.5f, .5f), _positions[node.Id], new Vector2(size, size));
        NodeView view = PovAtlasBridge.NativeNode(_window, rect.gameObject, node, _positions[node.Id], _icons.Get(node));
        rect.gameObject.AddComponent<AtlasNativeNode>().Bind(this, node.Id, view);
        _nodes.Add(node.Id, view); _builtCount++; PaintNode(node, view);
    }

    /// <summary>
    /// Re-enables every node graphic and recomputes its clipping against the tree mask. Tick calls
    /// this for the queued refresh ticks after Show or a fresh navigation binding.
    /// </summary>
    private void RefreshVisibility()
    {
        _viewport.ForceUpdateRectTransforms(); _content.ForceUpdateRectTransforms();
        foreach (var view in _nodes.Values)
        {
            view.gameObject.SetActive(true);
            if (view.Icon != null) { view.Icon.enabled = true; view.Icon.RecalculateClipping(); view.Icon.SetVerticesDirty(); }
            if (view.Ring != null) { view.Ring.enabled = true; view.Ring.RecalculateClipping(); view.Ring.SetVerticesDirty(); }
            if (view.Bg != null) { view.Bg.enabled = true; view.Bg.RecalculateClipping(); view.Bg.SetVerticesDirty(); }
        }
        _roads?.RecalculateClipping(); _roads?.SetVerticesDirty();
        Canvas.ForceUpdateCanvases(); _treeMask.PerformClipping();
    }

    /// <summary>
    /// The panel is anchored to the left edge and stretches vertically. AlignSearch later moves its
    /// top below the search controls.
    /// </summary>
    private void BuildEffectSummary()
    {
        _effectsPanel = Rect(Root, "AtlasEffects"); Stretch(_effectsPanel, 8f, 0f, 160f, 12f);
        _effectsPanel.anchorMax = new(0f, 1f); _effectsPanel.offsetMax = new(462f, -160f);
        Image board = _effectsPanel.gameObject.AddComponent<Image>();
        board.sprite = PovAtlasBridge.Panel; board.type = Image.Type.Sliced; board.color = Color.white;
        var heading = PovAtlasBridge.Label(_effectsPanel, "Heading", L.Text("Current Beyond effects"),
            20f, PovAtlasBridge.Gold, true);
        Place(heading.rectTransform, new Vector2(0, 1), new Vector2(18, -14), new Vector2(410, 30), new Vector2(0, 1));
        var focusLabel = PovAtlasBridge.Label(_effectsPanel, "FocusLabel", L.Text("Affix focus"), 15f, PovAtlasBridge.Ink);
        Place(focusLabel.rectTransform, new Vector2(0, 1), new Vector2(18, -51), new Vector2(112, 34), new Vector2(0, 1));
        _focus = BuildFocusDropdown(_effectsPanel);
        RectTransform viewport = Rect(_effectsPanel, "EffectsViewport");
        Stretch(viewport, 18f, 18f, 100f, 20f);
        Graphic viewportImage = viewport.gameObject.AddComponent<Image>();
        viewportImage.color = Color.clear; viewport.gameObject.AddComponent<RectMask2D>();
        _effectContent = Rect(viewport, "EffectsContent");
        // The content is pinned to the top with zero height. AtlasSummaryList presumably grows it,
        // which makes the vertical scroll range.
        _effectContent.anchorMin = new(0f, 1f); _effectContent.anchorMax = Vector2.one;
        _effectContent.pivot = new(.5f, 1f); _effectContent.sizeDelta = Vector2.zero;
        _summaryList = new AtlasSummaryList(_effectContent);
        ScrollRect scroll = _effectsPanel.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport; scroll.content = _effectContent;
        scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 30f;
        RectTransform track = Rect(_effectsPanel, "EffectsScrollTrack");
        track.anchorMin = new(1f, 0f); track.anchorMax = Vector2.one;
        track.pivot = new(1f, .5f); track.offsetMin = new(-12f, 20f);
        track.offsetMax = new(-6f, -100f);
        Image bg = track.gameObject.AddComponent<Image>();
        bg.sprite = PovAtlasBridge.White; bg.color = new(.13f, .15f, .15f, .75f);
        RectTransform grip = Rect(track, "Handle"); Stretch(grip, 0, 0, 0, 0);
        Image handle = grip.gameObject.AddComponent<Image>();
        handle.sprite = PovAtlasBridge.White; handle.color = PovAtlasBridge.Dim;
        Scrollbar bar = track.gameObject.AddComponent<Scrollbar>(); bar.direction = Scrollbar.Direction.BottomToTop; bar.handleRect = grip; bar.targetGraphic = handle; scroll.verticalScrollbar = bar;
    }

    /// <summary>
    /// Moves the points line and the effects panel below the search box. For example, a search
    /// bottom of 40 gives controlTop = max(56, 46) = 56 and summaryTop = max(160, 100) = 160. A
    /// bottom of 120 gives 126 and 170.
    /// </summary>
    private void AlignSearch()
    {
        if (_search == null || _effectsPanel == null) return;
        float bottom = _search.Align(Root);
        float controlTop = Mathf.Max(56f, bottom + 6f);
        _points.rectTransform.anchoredPosition = new Vector2(28f, -controlTop);
        float summaryTop = Mathf.Max(160f, controlTop + 44f);
        _effectsPanel.offsetMax = new Vector2(462f, -summaryTop);
    }

    /// <summary>
    /// Builds the TMP_Dropdown hierarchy by hand: caption, chevron, and a hidden template with
    /// viewport, content and one toggle item that the dropdown copies for each option.
    /// </summary>
    private TMP_Dropdown BuildFocusDropdown(Transform parent)
    {
        RectTransform rect = Rect(parent, "AffixFocus");
        Place(rect, new Vector2(0f, 1f), new Vector2(130f, -48f), new Vector2(298f, 36f), new Vector2(0f, 1f));
        Image background = rect.gameObject.AddComponent<Image>();
        background.sprite = UiKit.ArtButton("normal"); background.type = Image.Type.Sliced;
        TMP_Dropdown dropdown = rect.gameObject.AddComponent<TMP_Dropdown>();
        dropdown.targetGraphic = background;
        var selected = PovAtlasBridge.Label(rect, "Label", "", 17f, PovAtlasBridge.Ink);
        Stretch(selected.rectTransform, 16f, 32f, 4f, 4f);
        dropdown.captionText = selected;
        RectTransform chevron = Rect(rect, "Chevron");
        Place(chevron, new Vector2(1f, .5f), new Vector2(-20f, 0f), new Vector2(18f, 18f));
        // Two short strokes rotated -45 and 45 degrees form the chevron.
        for (int i = 0; i < 2; i++)
        {
            Graphic line = UiKit.Image(chevron, "Stroke" + i, PovAtlasBridge.White, PovAtlasBridge.Dim);
            Place(line.rectTransform, new Vector2(.5f, .5f), new Vector2(i == 0 ? -3 : 3, 0), new Vector2(9, 1.5f));
            line.transform.localRotation = Quaternion.Euler(0, 0, i == 0 ? -45 : 45);
            line.raycastTarget = false;
        }

        RectTransform template = Rect(rect, "Template");
        Place(template, new Vector2(0f, 0f), new Vector2(0f, -4f), new Vector2(298f, 220f), new Vector2(0f, 1f));
        Image templateBg = template.gameObject.AddComponent<Image>();
        templateBg.sprite = PovAtlasBridge.Panel; templateBg.type = Image.Type.Sliced; templateBg.color = Color.white;
        RectTransform viewport = Rect(template, "Viewport"); Stretch(viewport, 8f, 8f, 8f, 8f);
        viewport.gameObject.AddComponent<RectMask2D>();
        RectTransform content = Rect(viewport, "Content");
        content.anchorMin = new(0, 1); content.anchorMax = Vector2.one;
        content.pivot = new(.5f, 1f); content.sizeDelta = new(0, 34f);
        RectTransform item = Rect(content, "Item");
        item.anchorMin = new(0, .5f); item.anchorMax = new(1, .5f);
        item.pivot = new(.5f, .5f); item.sizeDelta = new(0, 34f);
        Image row = item.gameObject.AddComponent<Image>();
        row.sprite = PovAtlasBridge.Row(); row.type = Image.Type.Sliced;
        Toggle toggle = item.gameObject.AddComponent<Toggle>(); toggle.targetGraphic = row;
        Image selectedRow = UiKit.Image(item, "Selected", PovAtlasBridge.Row("selected"), Color.white);
        Stretch(selectedRow.rectTransform, 0f, 0f, 0f, 0f);
        selectedRow.type = Image.Type.Sliced; selectedRow.raycastTarget = false;
        toggle.graphic = selectedRow;
        TextMeshProUGUI itemLabel = PovAtlasBridge.Label(item, "ItemLabel", "", 17f, PovAtlasBridge.Ink);
        Stretch(itemLabel.rectTransform, 14f, 14f, 5f, 3f);
        dropdown.itemText = itemLabel;
        ScrollRect scroll = template.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport; scroll.content = content;
        scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 25f;
        dropdown.template = template;
        // Option indices follow the order of the distinct enum values. Focus and Controls cast an
        // index straight to AtlasAffixFocus, so that cast holds only while the enum values run 0,
        // 1, 2 and so on in declaration order.
        dropdown.AddOptions(Enum.GetValues(typeof(AtlasAffixFocus)).Cast<AtlasAffixFocus>().Distinct().Select(FocusTitle).ToList());
        dropdown.onValueChanged.AddListener(Focus);
        template.gameObject.SetActive(false);
        return dropdown;
    }
    private void PaintSummary()
    {
        // With no draft the list is cleared. Otherwise the purchased summary is shown, or a
        // placeholder when it is empty, along with the effective summary.
        if (_draft == null) { _summaryList.Clear(); return; }
        string purchased = AtlasWording.Summary(_draft, true, 6);
        string effective = AtlasWording.Summary(_draft, false, 6);
        _summaryList.Show(L.Resolve(
            purchased.Length == 0 ? L.Text("No extra difficulty selected.") : purchased), L.Resolve(effective));
    }
    /// <summary>
    /// Ignored when there is nothing to edit or a checkpoint retry is pending. Leaving refund mode
    /// throws away the refund preview by setting the draft back to the working allocation.
    /// </summary>
    private void ToggleRefundMode()
    {
        if (_draft == null || _working == null || !Editable(out _) || AtlasCharacterSave.CheckpointRequired) return;
        _refundMode = !_refundMode;
        if (!_refundMode) { _draft = _working; _refundRoots.Clear(); _refundSelection.Clear(); }
        Message(""); Paint();
    }
    /// <summary>
    /// Rebuilds the working allocation from the saved nodes with the current focus, marks every one
    /// of those nodes as a refund root, and lets RebuildRefund compute the resulting draft.
    /// </summary>
    private void RefundAll()
    {
        if (_working == null || _saved == null || !Editable(out _) || AtlasCharacterSave.CheckpointRequired) return;
        if (!AtlasAllocation.TryCreate(_saved.Allocation.Nodes, _saved.Earned, _working.Focus, out var cleared, out _)) return;
        _working = cleared; _refundRoots.Clear();
        foreach (string id in _working.Nodes) _refundRoots.Add(id);
        _refundMode = true; RebuildRefund();
    }
    /// <summary>
    /// Marking a node makes it a root. Unmarking a selected node walks breadth-first from "start"
    /// through the working nodes to that node, then removes every root on the found path, so
    /// neither the node nor any ancestor keeps it marked.
    /// </summary>
    private void ToggleRefund(string id)
    {
        if (_working == null) return;
        if (_refundSelection.Contains(id))
        {
            var nodes = new HashSet<string>(_working.Nodes, StringComparer.Ordinal) { "start" };
            var parent = new Dictionary<string, string>(StringComparer.Ordinal);
            var visited = new HashSet<string>(StringComparer.Ordinal) { "start" };
            var queue = new Queue<string>(); queue.Enqueue("start");
            // The search stops as soon as the target is reached. If the target is never reached,
            // the roots stay unchanged.
            while (queue.Count > 0 && !visited.Contains(id))
            {
                string current = queue.Dequeue();
                foreach (string next in AtlasCatalogue.Neighbours[current])
                    if (nodes.Contains(next) && visited.Add(next)) { parent[next] = current; queue.Enqueue(next); }
            }
            if (visited.Contains(id))
                for (string cursor = id; cursor != "start"; cursor = parent[cursor]) _refundRoots.Remove(cursor);
        }
        else _refundRoots.Add(id);
        RebuildRefund();
    }
    /// <summary>
    /// Turns the roots into a selection with GetRefundSelection. Selected nodes that are not in the
    /// save are only unsaved draft purchases, so they are dropped from the working allocation
    /// outright instead of being refunded. Roots are then pruned to the nodes that survive, and the
    /// selection is recomputed. The draft becomes the working allocation minus the selection. If
    /// validation fails, a message is shown and nothing changes.
    /// </summary>
    private void RebuildRefund()
    {
        if (_working == null || _saved == null) return;
        var intended = _working;
        var selected = AtlasAllocation.GetRefundSelection(intended, _refundRoots);
        // Unsaved draft nodes within the selection.
        var preview = new HashSet<string>(selected.Where(node => !_saved.Allocation.Nodes.Contains(node)), StringComparer.Ordinal);
        var cleanRoots = new HashSet<string>(_refundRoots, StringComparer.Ordinal);
        if (preview.Count > 0)
        {
            if (!AtlasAllocation.TryCreate(intended.Nodes.Except(preview), _saved.Earned, intended.Focus,
                out var pendingPreview, out string pendingError))
            { Message(L.Resolve(pendingError)); return; }
            intended = pendingPreview; cleanRoots.IntersectWith(intended.Nodes);
            selected = AtlasAllocation.GetRefundSelection(intended, cleanRoots);
        }
        if (!AtlasAllocation.TryCreate(intended.Nodes.Except(selected), _saved.Earned, intended.Focus,
            out var result, out string error)) { Message(L.Resolve(error)); return; }
        _working = intended; _refundRoots.Clear();
        foreach (string root in cleanRoots) _refundRoots.Add(root);
        _refundSelection.Clear();
        // Only nodes from the save count as refunded, and this set is what painting and the road
        // graphic mark as removed.
        foreach (string node in selected) if (_saved.Allocation.Nodes.Contains(node)) _refundSelection.Add(node);
        _draft = result; Message(""); Paint();
    }
    /// <summary>
    /// Reads the save for the current player. When the save still needs the legacy point return or
    /// a checkpoint retry, it performs the return first: deferred through the server when this side
    /// lacks authority, otherwise locally. Any failure leaves every snapshot null, so Paint shows
    /// the data as unavailable.
    /// </summary>
    private void Load()
    {
        Player player;
        AtlasProgress expected;
        try
        {
            string recoveryMessage = "";
            _saved = _player == null ? null : AtlasCharacterSave.Get(_player);
            if (_player != null && (_saved?.RequiresTopologyRebuild == true || AtlasCharacterSave.CheckpointRequired))
            {
                if (!ServerCharacterOperations.LocalAuthority(_player))
                {
                    player = _player;
                    expected = _saved;
                    // The deferred action runs only if the same player, a visible panel and an
                    // unchanged save still hold. It returns the points and reloads once the change
                    // is durable. If Defer declines, control falls through to the local return
                    // below.
                    if (ServerCharacterOperations.Defer(player, "atlas-topology", () =>
                    {
                        if (_player != player || !Active ||
                            AtlasCharacterSave.Get(player) != expected) return;
                        bool refunded = AtlasCharacterSave.TryRefundLegacyAllocation(player);
                        ServerCharacterOperations.AfterDurable(() =>
                        {
                            if (_player != player || !Active) return;
                            Load();
                            if (refunded)
                                Message(L.Text("All allocated Beyond points returned for free. Earned points retained."));
                        });
                    }))
                    {
                        _loadNotice = L.Text("Saving your server character. Please wait.");
                        // Clearing the draft while waiting disables editing until the deferred
                        // reload.
                        _draft = _working = null;
                        if (_shell) { Paint(); Message(_loadNotice); }
                        return;
                    }
                }
                try
                {
                    if (AtlasCharacterSave.TryRefundLegacyAllocation(_player))
                        recoveryMessage = L.Text("All allocated Beyond points returned for free. Earned points retained.");
                }
                catch (Exception exception)
                {
                    recoveryMessage = L.Format("Beyond points could not be saved: {0}",
                        exception.GetBaseException().Message);
                    BeyondPlugin.Instance?.LoggerForWorld(
                        "Atlas automatic point return failed; exact character/evidence retained: " +
                        exception);
                }
                // Read again because the point return replaces the stored progress.
                _saved = AtlasCharacterSave.Get(_player);
            }
            _draft = _working = _saved?.Allocation;
            _refundRoots.Clear(); _refundSelection.Clear(); _refundMode = false; _loadNotice = recoveryMessage;
            if (_shell) { Paint(); Message(L.Resolve(recoveryMessage)); }
        }
        catch (Exception exception)
        {
            _saved = null; _draft = _working = null; _refundRoots.Clear(); _refundSelection.Clear();
            _loadNotice = L.Format("Beyond data unavailable; original retained. {0}", exception.GetBaseException().Message);
            if (_shell) { Paint(); Message(L.Resolve(_loadNotice)); }
        }
    }
    /// <summary>
    /// Returns false when there is no draft or it matches the save by ContentHash. Otherwise it
    /// reloads and tells the player that a second Escape closes the panel.
    /// </summary>
    internal bool DiscardPending()
    {
        if (_draft == null || _saved == null || _draft.ContentHash == _saved.Allocation.ContentHash) return false;
        Load(); Message(L.Text("Draft cancelled. Press Escape again to close.")); return true;
    }
    /// <summary>
    /// Combines AtlasAccess.CanEdit with the rule that a save needing the legacy point return
    /// cannot be edited.
    /// </summary>
    private bool Editable(out string reason)
    {
        if (!AtlasAccess.CanEdit(_player, false, out reason)) return false;
        if (_saved?.RequiresTopologyRebuild == true)
        { reason = L.Text("Reopen Beyond to return the old-tree points; resolve any saving error shown below."); return false; }
        return true;
    }
    /// <summary>
    /// Points the draft gives back and points it adds relative to the save, both 0 when either
    /// snapshot is missing.
    /// </summary>
    private int Removed => _saved != null && _draft != null ? _saved.RefundedPoints(_draft) : 0;
    private int Added => _saved != null && _draft != null ? _saved.LearnedPoints(_draft) : 0;
    /// <summary>
    /// Apply is enabled for a checkpoint retry, or when the view is editable, the progress belongs
    /// to this player and its purse covers the price (a price of 0 always passes). The quoted price
    /// and currency are stored here so Apply can detect a change before paying.
    /// </summary>
    private void Controls()
    {
        bool editable = _saved != null && _draft != null && Editable(out _);
        var progress = Progress.Current;
        var cost = progress?.RefundCost(Removed) ?? 0;
        _quotedCost = cost; _quotedCurrency = Progress.PayWith;
        bool checkpoint = AtlasCharacterSave.CheckpointRequired && _saved != null &&
            AtlasCharacterSave.CanCheckpoint(_player, out _);
        _apply.interactable = checkpoint ||
            (editable && progress != null && progress.Owner == _player &&
            (cost == 0 || !(progress.Purse() < cost)));
        _focus.interactable = editable && !AtlasCharacterSave.CheckpointRequired;
        // The confirm box appears only when the draft differs from the save by ContentHash, or
        // while a checkpoint retry is pending.
        _confirm.gameObject.SetActive(_saved != null && _draft != null &&
            (_saved.Allocation.ContentHash != _draft.ContentHash || AtlasCharacterSave.CheckpointRequired));
        _confirmText.text = L.Format("To learn: {0}   ·   To refund: {1}", Added, Removed);
        _cost.text = AtlasCharacterSave.CheckpointRequired
            ? L.Text("Retry character save; no additional respec payment.")
            : Removed > 0
                ? L.Format("Price: {0} {1} (you have {2})",
                    cost, Progress.PayLabel(), progress?.Purse() ?? 0)
                : "";
        ((TextMeshProUGUI)_apply.GetComponentInChildren<TextMeshProUGUI>()).text =
            AtlasCharacterSave.CheckpointRequired
                ? L.Text("Retry save")
                : Added > 0 ? L.Text("Apply points") : Removed > 0 ? L.Text("Refund points") : L.Text("Apply changes");
        _refundControls.Refresh(_refundMode, editable && !AtlasCharacterSave.CheckpointRequired);
        // Keeps the dropdown in line with the draft without calling Focus back.
        if (_draft != null) _focus.SetValueWithoutNotify((int)_draft.Focus);
    }
    /// <summary>
    /// Remaining points are earned minus spent, so earned 30 and spent 12 read "Points: 18 · 30/120
    /// earned". A hovered node is re-hovered so its tooltip reflects the new state.
    /// </summary>
    private void Paint()
    {
        if (!_shell) return;
        _points.text = _saved == null || _draft == null
            ? L.Text("Beyond data unavailable")
            : L.Format("Points: {0} · {1}/120 earned", _saved.Earned - _draft.Spent, _saved.Earned);
        foreach (var node in AtlasCatalogue.Nodes)
            if (_nodes.TryGetValue(node.Id, out NodeView view)) PaintNode(node, view);
        _roads?.SetAllocation(_draft?.Nodes, _refundSelection);
        Controls(); PaintSummary();
        if (_hovered != null) Hover(_hovered, true);
    }

    /// <summary>
    /// State 2 means active, that is drafted or marked for refund. State 1 means available: the
    /// node has a neighbour that is "start" or drafted, points remain, the draft is not legacy, and
    /// adding the node passes validation. State 0 covers everything else. Removed nodes are tinted
    /// red.
    /// </summary>
    private void PaintNode(AtlasNode node, NodeView view)
    {
        bool removed = _refundSelection.Contains(node.Id) && RemovedNode(node.Id);
        bool active = removed || _draft?.Nodes.Contains(node.Id) == true;
        bool reachable = false;
        // For example, with 30 earned and 30 spent, no unowned node is reachable, so all of them
        // paint as state 0.
        if (!active && _draft != null && _saved != null && _draft.Spent < _saved.Earned)
            foreach (string neighbour in AtlasCatalogue.Neighbours[node.Id])
                if (neighbour == "start" || _draft.Nodes.Contains(neighbour)) { reachable = true; break; }
        bool available = !active && reachable && _draft?.IsLegacy != true && _saved != null &&
            AtlasAllocation.TryCreate(_draft.Nodes.Concat(new[] { node.Id }), _saved.Earned, _draft.Focus, out _,
                out _);
        int state = active ? 2 : available ? 1 : 0;
        if (view.Ring != null)
        {
            view.Ring.sprite = UiKit.NodeFrame(view.Node.Size, state);
            view.Ring.color = removed ? UiKit.Danger : Color.white;
        }
        if (view.Icon != null)
            view.Icon.color = removed ? new Color(1f, .75f, .7f)
                : active || available ? Color.white : new Color(.62f, .61f, .58f, .6f);
        if (view.Bg != null)
            view.Bg.color = removed ? new Color(.22f, .065f, .055f, .98f)
                : TreeStyle.DarkFill;
        if (view.Glow != null)
            view.Glow.color = removed ? new Color(.9f, .35f, .25f, .55f)
                : active ? new Color(.83f, .68f, .38f, .18f) : Color.clear;
        PovAtlasBridge.PaintSearchNode(view, _search?.Searching == true,
            _search?.Hit(node.Id) == true, _saved?.Allocation.Nodes.Contains(node.Id) == true,
            AddedNode(node.Id), removed);
    }
    private bool AddedNode(string id) => _draft?.Nodes.Contains(id) == true && _saved?.Allocation.Nodes.Contains(id) != true;
    private bool RemovedNode(string id) => _saved?.Allocation.Nodes.Contains(id) == true && _draft?.Nodes.Contains(id) != true;

    /// <summary>
    /// Right click, or left click in refund mode, toggles refund on a node in the working
    /// allocation and switches into refund mode. A left click on a node marked for refund unmarks
    /// it. A left click on an unowned node tries to buy the path to it, and on success clears all
    /// refund state.
    /// </summary>
    internal void Click(string id, PointerEventData.InputButton button)
    {
        if (_draft == null || _saved == null) return;
        if (!Editable(out string reason)) { Message(L.Resolve(reason)); return; }
        if (AtlasCharacterSave.CheckpointRequired)
        { Message(L.Text("Retry the retained character save before editing more nodes.")); return; }
        _pinned = false;
        if (button == PointerEventData.InputButton.Right || (_refundMode && button == PointerEventData.InputButton.Left))
        {
            if (_working?.Nodes.Contains(id) != true) return;
            _refundMode = true; ToggleRefund(id); return;
        }
        if (button != PointerEventData.InputButton.Left) return;
        if (_refundSelection.Contains(id)) { ToggleRefund(id); return; }
        if (_draft.Nodes.Contains(id)) return;
        AtlasSnapshot next = default;
        if (!AtlasAllocation.TryAddPath(_draft, id, _saved.Earned, out next, out reason))
        { Message(L.Resolve(reason)); return; }
        _working = next; _refundRoots.Clear(); _refundSelection.Clear(); _draft = next;
        Message(""); Paint();
    }
    /// <summary>
    /// On leave, the tooltip hides only if this node is shown and not pinned. While the tooltip is
    /// pinned, other nodes are ignored. The tooltip height is the body's preferred height at a 428
    /// width plus 98.
    /// </summary>
    internal void Hover(string id, bool on)
    {
        if (!on) { if (_hovered == id && !_pinned) { _hovered = null; _tooltip.gameObject.SetActive(false); } return; }
        if (!_shell || (_pinned && _hovered != id)) return;
        _hovered = id;
        var node = AtlasCatalogue.ById[id];
        _tipTitle.text = L.Text(node.Name);
        string reward = AtlasWording.Reward(node), challenge = AtlasWording.Challenge(node),
            rewardHeading = string.IsNullOrWhiteSpace(reward) ? "" : "<color=#B9D393>" + reward + "</color>\n\n",
            challengeHeading = string.IsNullOrWhiteSpace(challenge) ? "" : "<color=#D6947C>" + challenge + "</color>\n\n";
        string terms = AtlasTerms.For(node);
        _tipBody.text = (rewardHeading + challengeHeading).TrimEnd() + (terms.Length == 0 ? "" :
            "\n\n<size=16><color=#C5C0AD>" + terms + "</color></size>");
        float bodyHeight = _tipBody.GetPreferredValues(_tipBody.text, 428f, 0).y;
        _tipBody.rectTransform.sizeDelta = new Vector2(428f, bodyHeight);
        _tooltip.sizeDelta = new Vector2(480f, bodyHeight + 98f);
        _tooltip.gameObject.SetActive(true); _tooltip.SetAsLastSibling();
        if (!_pinned) PovAtlasBridge.PositionNativeTooltip(_window, Root, _tooltip);
    }
    private void ChooseCurrency(Progress.RespecPay pay) { Progress.PayWith = pay; Paint(); }
    /// <summary>
    /// Both the draft and the working allocation are revalidated with the new focus. If either
    /// fails, nothing changes, and the next Controls sets the dropdown back to the draft's focus.
    /// </summary>
    private void Focus(int selection)
    {
        if (_draft == null || _working == null || _saved == null || !Editable(out _) ||
            AtlasCharacterSave.CheckpointRequired) return;
        var requested = (AtlasAffixFocus)selection;
        if (AtlasAllocation.TryCreate(_draft.Nodes, _saved.Earned, requested, out var result, out _) &&
            AtlasAllocation.TryCreate(_working.Nodes, _saved.Earned, requested, out var carried, out _))
        { _draft = result; _working = carried; Paint(); }
    }
    /// <summary>
    /// A checkpoint retry commits the save unchanged. Otherwise the price must still match the one
    /// Controls quoted, and the draft is committed with its refund count paid. Without local
    /// authority the call is deferred, and the deferred action calls Apply again only if player,
    /// save, draft hash, price and currency are all unchanged. If Defer declines, the commit runs
    /// here.
    /// </summary>
    private void Apply()
    {
        if (_draft == null || _saved == null || _player == null) return;
        bool checkpoint = AtlasCharacterSave.CheckpointRequired;
        if (!(checkpoint ? AtlasCharacterSave.CanCheckpoint(_player, out string blocked)
            : Editable(out blocked))) { Message(L.Resolve(blocked)); return; }
        if (!checkpoint &&
            (_quotedCost != (Progress.Current?.RefundCost(Removed) ?? 0) ||
             _quotedCurrency != Progress.PayWith))
        {
            Controls();
            Message(L.Text("PoV respec price changed. Review the price and confirm again."));
            return;
        }
        Player player = _player;
        if (!ServerCharacterOperations.LocalAuthority(player))
        {
            var expected = _saved;
            string draft = _draft.ContentHash;
            int cost = _quotedCost;
            Progress.RespecPay currency = _quotedCurrency;
            if (ServerCharacterOperations.Defer(player, "atlas-allocation", () =>
            {
                if (_player != player || !Active || _saved != expected ||
                    _draft?.ContentHash != draft || _quotedCost != cost ||
                    _quotedCurrency != currency) return;
                Apply();
            })) return;
        }
        try
        {
            if (AtlasCharacterSave.CheckpointRequired)
                AtlasCharacterSave.Commit(_player, _saved, _saved);
            else AtlasCharacterSave.CommitWithRespec(_player, _saved, _saved.WithAllocation(_draft), Removed);
            if (ServerCharacterOperations.LocalAuthority(player)) { Load(); Message(L.Text("Beyond saved.")); }
            else ServerCharacterOperations.AfterDurable(() =>
            {
                if (_player == player && Active) { Load(); Message(L.Text("Beyond saved.")); }
            });
        }
        catch (Exception exception) { if (AtlasCharacterSave.Get(_player) != _saved) Load(); else Controls(); Message(L.Format("Changes not confirmed. {0}", exception.GetBaseException().Message)); }
    }
    /// <summary>
    /// Does nothing before the shell has created the message label.
    /// </summary>
    private void Message(string text) { if (_message != null) _message.text = L.Resolve(text); }
    public void Dispose()
    {
        Hide(); _construction.Dispose(); if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        _icons.Dispose(); _background.Dispose();
    }
    /// <summary>
    /// SetParent with false keeps the new object's local position, rotation and scale unchanged.
    /// </summary>
    internal static RectTransform Rect(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
    /// <summary>
    /// Fills the parent minus the given insets. For example, left 470 and bottom 12 give offsetMin
    /// (470, 12).
    /// </summary>
    internal static void Stretch(RectTransform rect, float left, float right, float top, float bottom)
    { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = new Vector2(left, bottom); rect.offsetMax = new Vector2(-right, -top); }
    /// <summary>
    /// Anchors both corners at one point, so sizeDelta is the absolute size. The pivot defaults to
    /// the centre.
    /// </summary>
    internal static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size, Vector2? pivot = null)
    { rect.anchorMin = rect.anchorMax = anchor; rect.pivot = pivot ?? new Vector2(.5f, .5f); rect.anchoredPosition = position; rect.sizeDelta = size; }
}
