/*
 * Adds a "Beyond" Atlas tab to the native passive-tree window and drives the Atlas view through
 * that window's own controls, tooltips, search box and refund widgets. Initialize looks up every
 * private member it needs by reflection, checking each name and signature, and only then installs
 * Harmony patches; any mismatch leaves the tree untouched and stores the reason in Unavailable.
 * The patches attach the tab when the window builds its tabs, repaint it alongside the native
 * tabs, hide the Atlas when the player switches mode or closes the window, and take over Update
 * while the Atlas is shown. All shared state is static and tied to one owning window, set by
 * Attach and cleared by Detach. The nested classes borrow native pieces: cloned refund buttons and
 * currency strip, a temporary takeover of the window's pan and zoom fields, and a cloned search
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Beyond.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using Beyond.Plugin.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration;

internal static class PovAtlasBridge
{
    private static Harmony _patches;
    private static ManualLogSource _log;
    /// <summary>
    /// The window the Atlas tab is attached to; every patch compares its __instance against this
    /// field and does nothing for any other window.
    /// </summary>
    private static TreeWindow _owner;
    private static AtlasTreeView _view;
    private static Image _atlasTab;
    private static RectTransform _host;
    /// <summary>
    /// Width and height of the tab host before it was widened, restored by Detach.
    /// </summary>
    private static Vector2 _oldSize;
    /// <summary>
    /// Unscaled-time deadline for the automatic open that RequestOpen starts; zero means no open is
    /// pending.
    /// </summary>
    private static float _openUntil;

    private static MethodInfo _dress;
    private static MethodInfo _tipShell;
    private static MethodInfo _tipPosition;
    private static MethodInfo _tickZoom;
    private static MethodInfo _windowShell;
    private static MethodInfo _background;
    private static FieldInfo _nodeHover;
    private static FieldInfo _tipField;
    private static FieldInfo _rootRect;
    private static MethodInfo _helpCreate;
    private static MethodInfo _row;
    private static FieldInfo _payStrip;
    private static FieldInfo _refundButton;
    private static FieldInfo _refundAllButton;
    private static FieldInfo _respecFree;
    /// <summary>
    /// Cached navigation fields of the tree window, keyed by field name, filled by
    /// InspectNativeControls and swapped by NativeNavigation.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> Navigation =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Each name must exist on TreeWindow as an instance field of exactly this type, or
    /// initialization fails.
    /// </summary>
    private static readonly (string Name, Type Type)[] NavigationTypes =
    [
        ("content", typeof(RectTransform)), ("viewportRect", typeof(RectTransform)),
        ("zoom", typeof(float)), ("zoomTarget", typeof(float)), ("zooming", typeof(bool)),
        ("zoomPivot", typeof(Vector2)), ("zoomAt", typeof(Vector2)),
        ("reachCache", typeof(float)), ("flying", typeof(bool)), ("cullDirty", typeof(bool)),
        ("visibleDirty", typeof(bool)), ("lastCull", typeof(Rect)), ("lod", typeof(int)),
        ("craftCullPending", typeof(bool)), ("craftCullPan", typeof(Vector2)),
        ("craftCullZoom", typeof(float))
    ];

    /// <summary>
    /// Validates every native member the Atlas calls into and caches the ones it invokes later; it
    /// throws on the first mismatch, so a partial set never reaches the patching step in
    /// Initialize.
    /// </summary>
    private static void InspectNativeControls()
    {
        InspectNativeSearch();
        _dress = ControlMethod("DressNode", typeof(void), typeof(GameObject), typeof(NodeView), typeof(Node), typeof(Sprite), typeof(float));
        // The dresser is later invoked with a null target, so it has to be static.
        if (!_dress.IsStatic) { throw new MissingMethodException("PoV native node dresser changed."); }
        _tipShell = ControlMethod("TipShell", typeof(RectTransform), typeof(Transform), typeof(string), typeof(float), typeof(TextMeshProUGUI).MakeByRefType());
        _tipPosition = ControlMethod("PositionTooltip", typeof(void)); _tickZoom = ControlMethod("TickZoom", typeof(void)); _background = ControlMethod("UpdateBackgroundCover", typeof(void));
        // These are invoked on the window instance, so a static version would not match how
        // NativeNode, NativeTooltip and NativeNavigation call them.
        if (_tipShell.IsStatic || _tipPosition.IsStatic || _tickZoom.IsStatic || _background.IsStatic) { throw new MissingMethodException("PoV Atlas instance control owner changed."); }
        foreach (string name in new[] { "Pan", "Zoom", "ZoomBy" })
        {
            // Pan takes a Vector2 while Zoom and ZoomBy take a float; these are only checked here,
            // because NativeNavigation calls them directly on the window.
            if (ControlMethod(name, typeof(void), name == "Pan" ? typeof(Vector2) : typeof(float)).IsStatic) { throw new MissingMethodException("PoV Atlas navigation owner: " + name); }
        }
        foreach (string name in new[] { "MarkCullDirty", "MarkVisibleDirty" })
        {
            if (ControlMethod(name, typeof(void)).IsStatic) { throw new MissingMethodException("PoV Atlas visibility owner: " + name); }
        }
        // Passing true makes GetType throw when the type is absent, which Initialize's catch turns
        // into the unavailability reason.
        Type refinedUi = typeof(TreeWindow).Assembly.GetType("PassiveTree.UI.RefinedUI", true);
        _windowShell = AccessTools.DeclaredMethod(refinedUi, "Window", [typeof(Transform), typeof(string), typeof(float), typeof(float), typeof(TextMeshProUGUI).MakeByRefType(), typeof(string)]);
        if (_windowShell == null || !_windowShell.IsStatic || _windowShell.ReturnType != typeof(RectTransform)) { throw new MissingMethodException("PoV confirmation window shell changed."); }
        // Cleared first so that a second Initialize call does not fail on a duplicate key in Add.
        Navigation.Clear();
        foreach ((string name, Type type) in NavigationTypes)
        {
            FieldInfo field = AccessTools.Field(typeof(TreeWindow), name)
                ?? throw new MissingFieldException("PoV navigation: " + name);
            if (field.IsStatic || field.FieldType != type) { throw new MissingFieldException("PoV navigation: " + name); }
            Navigation.Add(name, field);
        }
        _tipField = AccessTools.Field(typeof(TreeWindow), "tooltip");
        _rootRect = AccessTools.Field(typeof(TreeWindow), "rootRect");
        _nodeHover = AccessTools.Field(typeof(NodeView), "hover");
        // With the null-conditional checks, a missing field yields null, which never equals the
        // expected type, so it throws too.
        if (_tipField?.FieldType != typeof(RectTransform) || _rootRect?.FieldType != typeof(RectTransform)
            || _nodeHover?.FieldType != typeof(bool))
        { throw new MissingFieldException("PoV tooltip/hover contract changed."); }
        _helpCreate = AccessTools.DeclaredMethod(typeof(TreeWindow).Assembly.GetType("PassiveTree.UI.TreeControlsHelp", true), "Create", [typeof(Transform)]);
        _payStrip = AccessTools.Field(typeof(TreeWindow), "payStrip");
        _refundButton = AccessTools.Field(typeof(TreeWindow), "respecBtn");
        _refundAllButton = AccessTools.Field(typeof(TreeWindow), "resetAllBtn");
        _row = AccessTools.DeclaredMethod(refinedUi, "Row", [typeof(string)]);
        _respecFree = AccessTools.Field(typeof(TreeWindow).Assembly.GetType("PassiveTree.Plugin", true), "RespecFree");
        if (_helpCreate == null || !_helpCreate.IsStatic || _payStrip?.FieldType != typeof(GameObject)
            || _refundButton?.FieldType != typeof(Button) || _refundAllButton?.FieldType != typeof(Button)
            || _row?.ReturnType != typeof(Sprite) || !_row.IsStatic || _respecFree?.FieldType != typeof(ConfigEntry<bool>))
        { throw new MissingMemberException("PoV native refund/control shells changed."); }
        // The three refund methods on Progress are verified but not cached; each must be an
        // instance method taking one int.
        foreach ((string name, Type result) in new[]
        {
            ("RefundCost", typeof(int)), ("CanPay", typeof(bool)), ("PayCoins", typeof(bool))
        })
        {
            MethodInfo method = AccessTools.DeclaredMethod(typeof(Progress), name, [typeof(int)]);
            if (method == null || method.IsStatic || method.ReturnType != result)
            { throw new MissingMethodException("PoV Atlas refund contract: " + name); }
        }
    }

    /// <summary>
    /// Installs the three pointer handlers as prefixes, since Patch receives the hook as its first
    /// positional argument, so Atlas nodes can bypass the native node behaviour.
    /// </summary>
    private static void PatchNativeNodes()
    {
        foreach (string name in new[] { "OnPointerEnter", "OnPointerExit", "OnPointerClick" })
        {
            MethodInfo target = AccessTools.DeclaredMethod(typeof(NodeView), name, [typeof(PointerEventData)]);
            if (target == null) { throw new MissingMethodException("PoV node pointer handler: " + name); }
            _patches.Patch(target, Hook(name == "OnPointerEnter" ? nameof(EnterAtlasNode) : name == "OnPointerExit" ? nameof(ExitAtlasNode) : nameof(ClickAtlasNode)));
        }
    }

    /// <summary>
    /// Returning false skips the native handler only for views that carry an AtlasNativeNode;
    /// ordinary tree nodes get true and behave as before.
    /// </summary>
    private static bool EnterAtlasNode(NodeView __instance)
    {
        AtlasNativeNode node = __instance.GetComponent<AtlasNativeNode>();
        if (node == null) { return true; }
        Guard(() => node.Hover(true));
        return false;
    }

    private static bool ExitAtlasNode(NodeView __instance)
    {
        AtlasNativeNode node = __instance.GetComponent<AtlasNativeNode>();
        if (node == null) { return true; }
        Guard(() => node.Hover(false));
        return false;
    }

    private static bool ClickAtlasNode(NodeView __instance, PointerEventData __0)
    {
        AtlasNativeNode node = __instance.GetComponent<AtlasNativeNode>();
        if (node == null) { return true; }
        // A release that ends a drag still arrives here, so the dragging check keeps panning the
        // map from counting as a node click.
        if (!__0.dragging) { Guard(() => node.Click(__0.button)); }
        return false;
    }

    /// <summary>
    /// Sets the private hover flag on a native node view, so the native styling sees the Atlas node
    /// as hovered or not.
    /// </summary>
    internal static void NativeHover(NodeView view, bool on) { _nodeHover.SetValue(view, on); }

    /// <summary>
    /// Builds a native node view for an Atlas node: it prefixes the Id so it cannot collide with
    /// tree node ids and maps Notable to Medium, Keystone to Large and any other kind to Small. It
    /// then hands the visuals to the static native dresser with the matching style size.
    /// </summary>
    internal static NodeView NativeNode(TreeWindow window, GameObject root, AtlasNode atlas, Vector2 position, Sprite icon)
    {
        PassiveTree.Node data = new()
        {
            Id = "beyond.atlas." + atlas.Id, Name = L.Text(atlas.Name), Pos = position,
            Size = atlas.Kind == AtlasNodeKind.Notable ? PassiveTree.NodeSize.Medium
                : atlas.Kind == AtlasNodeKind.Keystone ? PassiveTree.NodeSize.Large : PassiveTree.NodeSize.Small
        };
        NodeView view = root.AddComponent<NodeView>();
        view.Node = data; view.Window = window;
        _dress.Invoke(null, [root, view, data, icon, TreeStyle.Size(data.Size)]);
        return view;
    }

    internal static RectTransform NativeTooltip(TreeWindow window, Transform parent, out TextMeshProUGUI title)
    {
        // The last slot stands for the by-ref title argument; reflection writes the value produced
        // by the call back into args[3], which is read out afterwards.
        object[] args = [parent, "AtlasTooltip", 480f, null];
        RectTransform value = (RectTransform)_tipShell.Invoke(window, args);
        title = (TextMeshProUGUI)args[3];
        return value;
    }

    internal static RectTransform NativeConfirm(Transform parent, out TextMeshProUGUI title)
    {
        // Same pattern as NativeTooltip: the by-ref title comes back in args[4] after the static
        // window shell runs.
        object[] args = [parent, "AtlasConfirm", 560f, 178f, null, ""];
        RectTransform value = (RectTransform)_windowShell.Invoke(null, args);
        title = (TextMeshProUGUI)args[4];
        return value;
    }

    /// <summary>
    /// Borrows the window's tooltip positioning by briefly pointing its tooltip and root fields at
    /// the Atlas tooltip and root. The finally block puts the saved values back even when the
    /// invoke throws.
    /// </summary>
    internal static void PositionNativeTooltip(TreeWindow window, RectTransform root, RectTransform tip)
    {
        object oldTip = _tipField.GetValue(window);
        object oldRoot = _rootRect.GetValue(window);
        try
        {
            _tipField.SetValue(window, tip); _rootRect.SetValue(window, root);
            _tipPosition.Invoke(window, null);
        }
        finally { _tipField.SetValue(window, oldTip); _rootRect.SetValue(window, oldRoot); }
    }

    /// <summary>
    /// Returns the native row sprite for the given state through the cached static Row method.
    /// </summary>
    internal static Sprite Row(string state = "") { return (Sprite)_row.Invoke(null, [state]); }

    private static MethodInfo _tab;
    private static MethodInfo _paint;
    private static MethodInfo _paintTabs;
    private static MethodInfo _mode;
    private static MethodInfo _leaveCustom;
    private static FieldInfo _main;
    private static FieldInfo _craft;
    private static FieldInfo _escape;
    private static FieldInfo _generation;
    private static FieldInfo _customTabs;
    private static FieldInfo _tabWarmth;

    /// <summary>
    /// Holds the failure message shown to callers; Initialize clears it only after every lookup and
    /// patch has succeeded, and RequestOpen treats an empty value as no failure.
    /// </summary>
    internal static string Unavailable { get; private set; } = "Beyond tree integration is not initialized.";

    /// <summary>
    /// Verifies the tree assembly and every member the bridge touches, then patches the window. Any
    /// exception undoes the patches, detaches and logs a warning, so the native trees keep working
    /// without the Atlas.
    /// </summary>
    internal static void Initialize(ManualLogSource log)
    {
        _log = log;
        try
        {
            Assembly treeAssembly = Pov6Compatibility.Require("Atlas UI", ["trees", "trees.custom"]);
            // The types compiled against here must come from the same assembly the compatibility
            // check accepted, or the reflection lookups would describe a different build.
            if (typeof(TreeWindow).Assembly != treeAssembly) { throw new InvalidOperationException("Atlas UI has a different PoV assembly identity."); }
            _tab = WindowMethod("Tab", typeof(Image), typeof(Transform), typeof(string), typeof(float), typeof(UnityAction));
            _paint = WindowMethod("PaintTab", typeof(void), typeof(Image), typeof(bool));
            _paintTabs = WindowMethod("PaintTabs", typeof(void));
            _mode = WindowMethod("SetCraftMode", typeof(void), typeof(bool));
            _leaveCustom = WindowMethod("LeaveCustom", typeof(void), typeof(string));
            MethodInfo openCustom = WindowMethod("OpenCustom", typeof(void), typeof(string));
            MethodInfo refreshCustom = WindowMethod("RefreshCustomTabs", typeof(void));
            _main = WindowField("craftTabMain", typeof(Image)); _craft = WindowField("craftTabCraft", typeof(Image));
            _customTabs = WindowField("customTabs", typeof(List<(Image Image, string Name)>));
            _escape = WindowField("escFrame", typeof(int), true);
            _generation = WindowField("generationBox", typeof(RectTransform));
            MethodInfo painter = AccessTools.DeclaredMethod(typeof(TreeSwitchFeedback), "Paint", Type.EmptyTypes);
            if (painter == null || painter.IsStatic || painter.ReturnType != typeof(void))
            { throw new MissingMethodException("PoV tree selector feedback painter changed."); }
            _tabWarmth = AccessTools.Field(typeof(TreeSwitchFeedback), "warmth")
                ?? throw new MissingFieldException("PoV tree selector selection overlay changed.");
            if (_tabWarmth.IsStatic || _tabWarmth.FieldType != typeof(Image))
            { throw new MissingFieldException("PoV tree selector selection overlay signature changed."); }
            InspectNativeControls();
            // The Harmony instance is created only after all inspection has passed, so a failed
            // lookup leaves nothing to undo except state from an earlier run.
            _patches = new Harmony("mellarel.beyond.atlas");
            _patches.Patch(painter, postfix: Hook(nameof(TintBeyondTab)));
            PatchNativeNodes();
            _patches.Patch(_typingSearch, postfix: Hook(nameof(AtlasTyping)));
            _patches.Patch(WindowMethod("BuildCraftToggle", typeof(void)), postfix: Hook(nameof(TabsBuilt)));
            _patches.Patch(refreshCustom, postfix: Hook(nameof(CustomTabsRebuilt)));
            // SetCraftMode and OpenCustom both get the LeavingAtlas prefix, so choosing any native
            // tab hides the Atlas before the native tab opens.
            _patches.Patch(_mode, prefix: Hook(nameof(LeavingAtlas)));
            _patches.Patch(openCustom, prefix: Hook(nameof(LeavingAtlas)));
            _patches.Patch(_paintTabs, postfix: Hook(nameof(PaintAtlas)));
            // Closing is passed positionally and therefore runs as a prefix of Close.
            _patches.Patch(WindowMethod("Close", typeof(void)), Hook(nameof(Closing)));
            _patches.Patch(WindowMethod("Update", typeof(void)), prefix: Hook(nameof(BeforeUpdate)));
            Unavailable = "";
            log.LogInfo("Atlas UI bridge: exact PoV6.0.0 controls/custom-tab lifecycle accepted. Native appearance/input testing pending.");
            // Initialization can happen after the window already built its tabs; in that case the
            // BuildCraftToggle postfix has already run, so it attaches directly.
            if (TreeWindow.Instance != null && TreeWindow.Instance.Root != null) { Attach(TreeWindow.Instance); }
        }
        catch (Exception error)
        {
            // GetBaseException unwraps TargetInvocationException from the reflection calls, so the
            // stored reason is the underlying message.
            Unavailable = error.GetBaseException().Message;
            _patches?.UnpatchSelf(); _patches = null; Detach();
            log.LogWarning("Atlas is unavailable; native PoV trees remain unchanged: " + Unavailable);
        }
    }

    /// <summary>
    /// Wraps a private static method of this class for use as a Harmony prefix or postfix.
    /// </summary>
    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(AccessTools.Method(typeof(PovAtlasBridge), name));
    }

    /// <summary>
    /// Postfix of BuildCraftToggle, so the native main and craft tabs exist before Attach looks for
    /// them.
    /// </summary>
    private static void TabsBuilt(TreeWindow __instance)
    {
        Guard(() => Attach(__instance));
    }

    /// <summary>
    /// Adds the Beyond tab and builds the Atlas view for a window. It widens the tab host and
    /// places the new tab in the freed space. For example, a host 400 wide becomes 578 wide, with
    /// the tab anchored at x 408.
    /// </summary>
    private static void Attach(TreeWindow window)
    {
        // A repeated call for the same window whose view is still parented under the window root
        // does nothing; anything else tears down the old tab first.
        if (_view != null && _owner == window && _view.Root != null && _view.Root.parent == window.Root) { return; }
        Detach();
        if (window.Root == null || _main.GetValue(window) is not Image main || _craft.GetValue(window) is not Image)
        { return; }
        _owner = window;
        // The tab host is the parent of the native main tab, so the new tab sits in the same row.
        _host = main.transform.parent as RectTransform ?? throw new InvalidOperationException("PoV tree tab host is missing.");
        _oldSize = _host.sizeDelta;
        _host.sizeDelta = new Vector2(_oldSize.x + 178f, _oldSize.y);
        _atlasTab = (Image)_tab.Invoke(window, [_host, "Beyond", _oldSize.x + 8f, (UnityAction)(() => Guard(Activate))]);
        _atlasTab.name = "BeyondAtlasTab";
        _view = new AtlasTreeView(window, window.Root, _host, CloseWindow);
        PaintAtlas(window);
    }

    /// <summary>
    /// Postfix of RefreshCustomTabs: it takes the host's current size as the new baseline, widens
    /// it again by 178, and moves the Atlas tab to the new baseline width plus 8, then repaints.
    /// </summary>
    private static void CustomTabsRebuilt(TreeWindow __instance)
    {
        Guard(() =>
        {
            if (_owner != __instance || _host == null || _atlasTab == null) { return; }
            _oldSize = _host.sizeDelta;
            _host.sizeDelta = new Vector2(_oldSize.x + 178f, _oldSize.y);
            RectTransform rect = (RectTransform)_atlasTab.transform;
            rect.anchoredPosition = new Vector2(_oldSize.x + 8f, rect.anchoredPosition.y);
            PaintAtlas(__instance);
        });
    }

    /// <summary>
    /// Click handler of the Beyond tab and target of the delayed open in Tick. It refuses while the
    /// tree is building or the generation box is visible, telling the local player why.
    /// </summary>
    private static void Activate()
    {
        if (_owner == null || _view == null || !TreeWindow.IsOpen) { return; }
        // Clicking the tab while the Atlas is already shown only retries the point return and
        // repaints.
        if (_view.Active) { _view.RetryPointReturn(); PaintAtlas(_owner); return; }
        if (_owner.Building || _generation.GetValue(_owner) is RectTransform generation && generation.gameObject.activeInHierarchy)
        {
            if (Player.m_localPlayer is Character character)
            { character.Message(MessageHud.MessageType.TopLeft, L.Text("Finish PoV tree preparation before opening Beyond.")); }
            return;
        }
        // Leaves any custom tab and switches craft mode off first. SetCraftMode carries the
        // LeavingAtlas prefix, which hides the view, so Show has to come after these calls.
        _leaveCustom.Invoke(_owner, [null]);
        _mode.Invoke(_owner, [false]);
        _view.Show();
        PaintAtlas(_owner);
    }

    /// <summary>
    /// Prefix of SetCraftMode and OpenCustom, so any native tab choice hides the Atlas.
    /// </summary>
    private static void LeavingAtlas(TreeWindow __instance)
    {
        if (_owner == __instance) { _view?.Hide(); }
    }

    /// <summary>
    /// Prefix of Close: it also cancels a pending automatic open, so closing the window does not
    /// reopen the Atlas through Tick.
    /// </summary>
    private static void Closing(TreeWindow __instance)
    {
        if (_owner == __instance) { _openUntil = 0f; _view?.Hide(); }
    }

    /// <summary>
    /// Postfix of PaintTabs: while the Atlas is active it repaints the main, craft and every custom
    /// tab as unselected, then paints the Atlas tab with its own state. Because it runs after the
    /// native pass, it overrides the native highlight.
    /// </summary>
    private static void PaintAtlas(TreeWindow __instance)
    {
        if (_owner != __instance || _atlasTab == null) { return; }
        bool active = _view?.Active == true;
        if (active)
        {
            _paint.Invoke(__instance, [_main.GetValue(__instance), false]);
            _paint.Invoke(__instance, [_craft.GetValue(__instance), false]);
            foreach ((Image Image, string _) in (List<(Image, string)>)_customTabs.GetValue(__instance))
            { _paint.Invoke(__instance, [Image, false]); }
        }
        _paint.Invoke(__instance, [_atlasTab, active]);
    }

    private static readonly Color BeyondTabPurple = new(0.36f, 0.16f, 0.55f, 1f);
    private static readonly Color BeyondTabSelected = new(0.44f, 0.21f, 0.64f, 1f);
    private static readonly Color BeyondTabDisabled = new(0.28f, 0.2f, 0.36f, 1f);

    /// <summary>
    /// Postfix of the tab feedback painter that recolours only the Beyond tab: disabled, selected
    /// or normal purple.
    /// </summary>
    private static void TintBeyondTab(TreeSwitchFeedback __instance)
    {
        if (_atlasTab == null || __instance.gameObject != _atlasTab.gameObject) { return; }
        Button button = _atlasTab.GetComponent<Button>();
        if (button == null) { return; }
        _atlasTab.color = !button.IsInteractable() ? BeyondTabDisabled
            : _view?.Active == true ? BeyondTabSelected : BeyondTabPurple;
        // The selection overlay takes the selected colour's RGB but keeps its own alpha, so its
        // fade level is unchanged.
        if (_tabWarmth.GetValue(__instance) is Image warmth)
        {
            warmth.color = new Color(
                BeyondTabSelected.r, BeyondTabSelected.g, BeyondTabSelected.b, warmth.color.a);
        }
    }

    /// <summary>
    /// Prefix of the window's Update. It lets the native Update run only when the Atlas is not
    /// shown; while the Atlas is active every path returns false, so the bridge handles input
    /// itself.
    /// </summary>
    private static bool BeforeUpdate(TreeWindow __instance)
    {
        // Other windows, and this window with the Atlas hidden, get the native Update.
        if (_owner != __instance || _view?.Active != true) { return true; }
        if (!TreeWindow.IsOpen || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
        {
            Guard(CloseWindow);
            return false;
        }
        // The static escape-frame field holds the frame in which an escape was already consumed;
        // matching the current frame makes the rest of this frame skip input.
        if ((int)_escape.GetValue(null) == Time.frameCount) { return false; }
        if (!Console.IsVisible() && Chat.instance?.HasFocus() != true)
        {
            bool searchHandled = false;
            // Search keys come first; if they consumed the input, or the view went inactive while
            // handling them, nothing else runs this frame.
            Guard(() => searchHandled = _view.SearchKeys());
            if (searchHandled || _view?.Active != true)
            { return false; }
        }
        // Escape or the gamepad B button is ignored while the console or chat has focus. Otherwise
        // it marks the frame as consumed and closes the window only when DiscardPending returns
        // false.
        if (!Console.IsVisible() && Chat.instance?.HasFocus() != true
            && (UnityInput.Current.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
        {
            Guard(() =>
            {
                _escape.SetValue(null, Time.frameCount);
                if (!_view.DiscardPending()) { CloseWindow(); }
            });
            return false;
        }
        return false;
    }

    /// <summary>
    /// Opens the tree window on request and reports a message for the caller in reason. It returns
    /// true both when the Atlas is already shown and when an open was started; the Atlas tab itself
    /// is activated later by Tick.
    /// </summary>
    internal static bool RequestOpen(out string reason)
    {
        reason = Unavailable;
        if (_patches == null || Player.m_localPlayer == null)
        {
            if (reason.Length == 0) { reason = "Load your character first."; }
            return false;
        }
        // When the Atlas is already active and the window is open, nothing new is started.
        if (_view?.Active == true && TreeWindow.IsOpen) { reason = "Beyond is open. Close the console to continue."; return true; }
        try
        {
            TreeWindow.Ensure();
            TreeWindow.Instance.Open();
            // Gives setup up to 120 seconds of unscaled time. For example, a request at time 50
            // lets Tick activate the Atlas until time 170; after that the deadline is cleared.
            _openUntil = Time.unscaledTime + 120f;
            reason = "Opening Beyond. Close the console; finish any initial PoV setup first.";
            return true;
        }
        catch (Exception error)
        {
            reason = error.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Called each frame from outside. It expires or fulfils a pending open, then ticks the active
    /// view or hides it when the window or player is gone.
    /// </summary>
    internal static void Tick()
    {
        if (_patches == null) { return; }
        Guard(() =>
        {
            if (_openUntil > 0f && Time.unscaledTime >= _openUntil) { _openUntil = 0f; }
            // The pending open fires once the owner exists, is not building, the window is open,
            // and the generation box is missing or inactive; the deadline is cleared before
            // Activate so it runs at most once.
            if (_openUntil > 0f && _owner != null && !_owner.Building && TreeWindow.IsOpen
                && (_generation.GetValue(_owner) as RectTransform is not RectTransform generation
                    || !generation.gameObject.activeInHierarchy))
            { _openUntil = 0f; Activate(); }
            if (_view?.Active == true)
            {
                if (_owner == null || !TreeWindow.IsOpen || Player.m_localPlayer == null) { _view.Hide(); return; }
                _view.Tick();
            }
        });
    }

    /// <summary>
    /// Marks the current frame as escape-consumed before closing, so BeforeUpdate ignores input for
    /// the rest of this frame.
    /// </summary>
    private static void CloseWindow()
    {
        if (_owner == null) { return; }
        _escape.SetValue(null, Time.frameCount);
        _owner.Close();
    }

    /// <summary>
    /// Runs an Atlas action so that any exception hides the view, cancels a pending open, logs a
    /// warning and tells the local player instead of escaping into the game loop.
    /// </summary>
    private static void Guard(Action action)
    {
        try { action(); }
        catch (Exception error)
        {
            string reason = error.GetBaseException().Message;
            _log?.LogWarning("Atlas UI stopped; original data retained: " + reason);
            _view?.Hide();
            _openUntil = 0f;
            if (Player.m_localPlayer is Character player)
            { player.Message(MessageHud.MessageType.TopLeft, L.Format("Beyond tree unavailable: {0}", L.Resolve(reason))); }
        }
    }

    /// <summary>
    /// Disposes the view, destroys the Beyond tab and returns the host to its saved size; the
    /// fields are cleared so Attach and the patches treat the bridge as unattached.
    /// </summary>
    private static void Detach()
    {
        _view?.Dispose();
        _view = null;
        if (_atlasTab != null) { UnityEngine.Object.Destroy(_atlasTab.gameObject); }
        if (_host != null) { _host.sizeDelta = _oldSize; }
        _atlasTab = null; _host = null; _owner = null;
    }

    /// <summary>
    /// Full teardown: detaches, removes every patch made by this Harmony instance and cancels any
    /// pending open.
    /// </summary>
    internal static void Dispose()
    {
        Detach();
        _patches?.UnpatchSelf(); _patches = null;
        _openUntil = 0f;
    }

    /// <summary>
    /// Shortcuts to the shared UiKit colours and sprites, so Atlas code styles itself like the
    /// native UI.
    /// </summary>
    internal static Color Ink { get { return UiKit.Body; } }
    internal static Color Gold { get { return UiKit.Gold; } }
    internal static Color Dim { get { return UiKit.Dim; } }
    internal static Sprite Panel { get { return UiKit.ArtPanel; } }
    internal static Sprite White { get { return UiKit.White; } }
    internal static Sprite Centre { get { return UiKit.StartMark; } }
    internal static Sprite Circle { get { return UiKit.Circle; } }

    /// <summary>
    /// Uses the same kind-to-size mapping as NativeNode and asks UiKit for frame state 2 when the
    /// node is taken, otherwise state 0.
    /// </summary>
    internal static Sprite NodeFrame(AtlasNodeKind kind, bool taken)
    {
        PassiveTree.NodeSize size = kind == AtlasNodeKind.Notable ? PassiveTree.NodeSize.Medium
            : kind == AtlasNodeKind.Keystone ? PassiveTree.NodeSize.Large : PassiveTree.NodeSize.Small;
        return UiKit.NodeFrame(size, taken ? 2 : 0);
    }

    /// <summary>
    /// Creates top-left text through UiKit and binds it with L.Bind to the given text.
    /// </summary>
    internal static TextMeshProUGUI Label(Transform parent, string name, string text, float size, Color color, bool title = false)
    {
        TextMeshProUGUI label = UiKit.Text(parent, name, text, size, color, TextAlignmentOptions.TopLeft, title);
        L.Bind(label, text);
        return label;
    }

    /// <summary>
    /// Creates a UiKit button at font size 18 and binds its child label, when present, with L.Bind.
    /// </summary>
    internal static Button Button(Transform parent, string label, Vector2 anchor, Vector2 position, Vector2 size, UnityAction click, bool primary = false)
    {
        Button button = UiKit.Button(parent, label, anchor, position, size, click, 18f, primary, null);
        TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>();
        if (text != null) { L.Bind(text, label); }
        return button;
    }

    private static FieldInfo _searchGroup;
    private static MethodInfo _hitLine;
    private static MethodInfo _typingSearch;

    /// <summary>
    /// Checks the native search members the Atlas search box reuses and caches the group field,
    /// hit-line method and TypingInSearch getter. Called first from InspectNativeControls, so
    /// _typingSearch is set before Initialize patches it.
    /// </summary>
    private static void InspectNativeSearch()
    {
        _searchGroup = AccessTools.Field(typeof(TreeWindow), "topSearchGroup");
        _hitLine = AccessTools.DeclaredMethod(typeof(NodeView), "ShowHitLine", [typeof(bool)]);
        // TypingInSearch is a static property; its getter is later patched with the AtlasTyping
        // postfix.
        _typingSearch = AccessTools.PropertyGetter(typeof(TreeWindow), nameof(TreeWindow.TypingInSearch));
        RequireSearchMethod(typeof(SearchText), nameof(SearchText.FoldForSearch), typeof(string), true, typeof(string));
        RequireSearchMethod(typeof(SearchScan), nameof(SearchScan.Step), typeof(bool), true, typeof(List<(string, string)>), typeof(List<string>), typeof(int).MakeByRefType(), typeof(bool), typeof(int), typeof(HashSet<string>), typeof(List<string>));
        RequireSearchMethod(typeof(SearchVisualPolicy), nameof(SearchVisualPolicy.DimNode), typeof(bool), true, typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool));
        RequireSearchMethod(typeof(TreeSearchInput), nameof(TreeSearchInput.FocusAll), typeof(void), false);
        RequireSearchMethod(typeof(TreeSearchInput), nameof(TreeSearchInput.Blur), typeof(void), false);
        RequireSearchMethod(typeof(TreeSearchInput), nameof(TreeSearchInput.ClearQuery), typeof(void), false);
        // The FinishEditing and EscapeKey fields are only type-checked here; NativeAtlasSearch
        // assigns its own handlers to them.
        if (_searchGroup?.FieldType != typeof(RectTransform) || _searchGroup.IsStatic
            || _hitLine == null || _hitLine.ReturnType != typeof(void) || _hitLine.IsStatic
            || _typingSearch == null || _typingSearch.ReturnType != typeof(bool) || !_typingSearch.IsStatic
            || AccessTools.Field(typeof(TreeSearchInput), "FinishEditing")?.FieldType != typeof(Action<bool>)
            || AccessTools.Field(typeof(TreeSearchInput), "EscapeKey")?.FieldType != typeof(Action))
        { throw new MissingMemberException("PoV Atlas search control contract changed."); }
    }

    /// <summary>
    /// Postfix of the static TypingInSearch getter: while the Atlas is active, the window's typing
    /// state comes from the Atlas search instead of the native one.
    /// </summary>
    private static void AtlasTyping(ref bool __result)
    {
        if (_view?.Active == true) { __result = _view.SearchTyping; }
    }

    /// <summary>
    /// Records the current frame as escape-consumed, which stops BeforeUpdate from treating the
    /// same Escape as a close.
    /// </summary>
    internal static void SearchEscapeFrame() { _escape.SetValue(null, Time.frameCount); }

    /// <summary>
    /// Applies search styling to one node view. When the policy says dim, it darkens colour
    /// channels by a factor while keeping alpha. For example, a background of (1, 0.8, 0.6, 1) at
    /// 0.3 becomes (0.3, 0.24, 0.18, 1). It then shows the hit line only for outlined nodes.
    /// </summary>
    internal static void PaintSearchNode(NodeView view, bool searching, bool hit, bool allocated, bool queued, bool refund)
    {
        static Color Dark(Color value, float amount) { return new Color(value.r * amount, value.g * amount, value.b * amount, value.a); }
        if (SearchVisualPolicy.DimNode(searching, hit, allocated, queued, refund))
        {
            // When the background and ring are the same Image, it is darkened once at 0.45 rather
            // than twice, which would multiply to 0.3 × 0.22.
            bool ringOwnsColor = view.Bg == view.Ring;
            if (view.Bg != null) { view.Bg.color = Dark(view.Bg.color, ringOwnsColor ? 0.45f : 0.3f); }
            if (!ringOwnsColor && view.Ring != null) { view.Ring.color = Dark(view.Ring.color, 0.22f); }
            if (view.Glow != null) { view.Glow.color = Color.clear; }
            if (view.Icon != null) { view.Icon.color = Dark(view.Icon.color, 0.26f); }
        }
        // Only plain search hits are outlined; queued and refund nodes keep their own look even
        // when they match.
        bool outline = searching && hit && !queued && !refund;
        if (outline && view.Glow != null) { view.Glow.color = new Color(0.53f, 0.74f, 0.78f, 0.18f); }
        _hitLine.Invoke(view, [outline]);
    }

    /// <summary>
    /// Looks up a declared TreeWindow method by exact parameters and return type; unlike
    /// WindowMethod it does not check staticness, so callers check that themselves.
    /// </summary>
    internal static MethodInfo ControlMethod(string name, Type result, params Type[] args)
    {
        MethodInfo method = AccessTools.DeclaredMethod(typeof(TreeWindow), name, args);
        if (method == null || method.ReturnType != result)
        { throw new MissingMethodException("PoV Atlas controls: " + name); }
        return method;
    }

    /// <summary>
    /// Like ControlMethod, but also requires an instance method.
    /// </summary>
    internal static MethodInfo WindowMethod(string name, Type result, params Type[] parameters)
    {
        MethodInfo method = AccessTools.DeclaredMethod(typeof(TreeWindow), name, parameters)
            ?? throw new MissingMethodException(name);
        if (method.ReturnType != result || method.IsStatic)
        { throw new MissingMethodException("Atlas UI signature: " + name); }
        return method;
    }

    /// <summary>
    /// Finds a TreeWindow field and requires the exact type and a static flag matching isStatic.
    /// </summary>
    internal static FieldInfo WindowField(string name, Type type, bool isStatic = false)
    {
        FieldInfo field = AccessTools.Field(typeof(TreeWindow), name)
            ?? throw new MissingFieldException(name);
        if (field.FieldType != type || field.IsStatic != isStatic)
        { throw new MissingFieldException("Atlas UI field: " + name); }
        return field;
    }

    /// <summary>
    /// Validation only: the method is found and checked, then discarded.
    /// </summary>
    internal static void RequireSearchMethod(Type type, string name, Type result, bool isStatic, params Type[] args)
    {
        MethodInfo method = AccessTools.DeclaredMethod(type, name, args);
        if (method == null || method.ReturnType != result || method.IsStatic != isStatic)
        { throw new MissingMethodException("PoV Atlas search: " + name); }
    }

    /// <summary>
    /// Refund controls for the Atlas built from clones of the native refund buttons, help panel and
    /// currency strip, grouped at the bottom right of the parent. All click listeners are replaced
    /// with the callbacks passed in.
    /// </summary>
    internal sealed class NativeRefundControls
    {
        private readonly Button _mode, _all;
        private readonly Image _coin, _eye;
        private readonly TextMeshProUGUI _coinText, _eyeText;
        private readonly GameObject _strip;

        internal NativeRefundControls(
            TreeWindow window, Transform parent, Action toggle, Action all,
            Action<Progress.RespecPay> choose)
        {
            // A 320 by 340 group anchored and pivoted to the bottom-right corner, 8 in from the
            // right and 10 up from the bottom.
            RectTransform group = AtlasTreeView.Rect(parent, "AtlasRefundControls");
            AtlasTreeView.Place(group, new Vector2(1f, 0f), new Vector2(-8f, 10f), new Vector2(320f, 340f),
                new Vector2(1f, 0f));
            AtlasTreeView.Place((RectTransform)((Component)_helpCreate.Invoke(null, [group])).transform,
                new Vector2(1f, 0f), new Vector2(0f, 116f), new Vector2(318f, 220f), new Vector2(1f, 0f));
            _mode = Button(_refundButton, "AtlasRefundMode", toggle, new Vector2(0f, 0f));
            _all = Button(_refundAllButton, "AtlasRefundAll", all, new Vector2(-310f, 0f));
            // The pay strip is cloned from the live window, so it throws if that window has none.
            if (_payStrip.GetValue(window) is not GameObject sourceStrip)
            { throw new MissingMemberException("PoV currency strip is unavailable."); }
            _strip = UnityEngine.Object.Instantiate(sourceStrip, group, false);
            _strip.name = "AtlasPayStrip"; _strip.SetActive(true);
            AtlasTreeView.Place((RectTransform)_strip.transform, new Vector2(1f, 0f),
                new Vector2(0f, 52f), new Vector2(300f, 30f), new Vector2(1f, 0f));
            _coin = Chip("StripCoins", Progress.RespecPay.Coins, out _coinText);
            _eye = Chip("StripEyes", Progress.RespecPay.Eyes, out _eyeText);

            // Clones a native button from the given window field, strips its native listeners so
            // only the Atlas callback runs, and places it 300 by 38 at the given offset.
            Button Button(FieldInfo field, string name, Action action, Vector2 position)
            {
                if (field.GetValue(window) is not Button source)
                { throw new MissingMemberException("PoV refund button is unavailable."); }
                Button button = UnityEngine.Object.Instantiate(source, group, false);
                button.name = name; button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => action());
                button.gameObject.SetActive(true);
                AtlasTreeView.Place((RectTransform)button.transform, new Vector2(1f, 0f), position, new Vector2(300f, 38f), new Vector2(1f, 0f));
                return button;
            }
            // Looks up a currency chip by child name inside the cloned strip and rewires its
            // button to report that currency to the choose callback.
            Image Chip(string name, Progress.RespecPay currency, out TextMeshProUGUI label)
            {
                Transform child = _strip.transform.Find(name);
                if (child?.GetComponent<Image>() is not Image image)
                { throw new MissingMemberException("PoV currency chip: " + name); }
                Button button = image.GetComponent<Button>();
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => choose(currency));
                label = image.GetComponentInChildren<TextMeshProUGUI>();
                return image;
            }
        }

        /// <summary>
        /// Updates labels and state from the current Progress settings: both buttons follow
        /// editable, refund-all is visible only in refund mode, and the chosen currency's chip gets
        /// the selected row sprite and gold text.
        /// </summary>
        internal void Refresh(bool refund, bool editable)
        {
            ((TMP_Text)_mode.GetComponentInChildren<TextMeshProUGUI>()).text = refund ? L.Text("Leave refund mode") : L.Text("Refund points");
            ((TMP_Text)_all.GetComponentInChildren<TextMeshProUGUI>()).text = L.Text("Refund all");
            _mode.interactable = editable; _all.interactable = editable; _all.gameObject.SetActive(refund);
            // Eyes are priced at 0 per point when the RespecFree option is on and 1 otherwise;
            // coins show Progress.PointCost.
            bool eyes = Progress.PayWith == Progress.RespecPay.Eyes;
            _coin.sprite = Row(eyes ? "normal" : "selected");
            _eye.sprite = Row(eyes ? "selected" : "normal");
            _coinText.color = eyes ? PovAtlasBridge.Dim : PovAtlasBridge.Gold;
            _eyeText.color = eyes ? PovAtlasBridge.Gold : PovAtlasBridge.Dim;
            ((TMP_Text)_coinText).text = L.Format("{0} / point", Progress.PointCost);
            ((TMP_Text)_eyeText).text = L.Format("{0} / point", ((ConfigEntry<bool>)_respecFree.GetValue(null)).Value ? 0 : 1);
            _strip.SetActive(true);
        }
    }

    /// <summary>
    /// Immutable snapshot of the Atlas pan and zoom, so a later NativeNavigation can resume where
    /// the last one stopped.
    /// </summary>
    internal sealed class AtlasNavigationState
    {
        internal readonly Vector2 Pan;
        internal readonly Vector2 Pivot;
        internal readonly Vector2 At;
        internal readonly float Zoom;
        internal readonly float Target;
        internal readonly bool Zooming;

        internal AtlasNavigationState(Vector2 pan, float zoom, float target, bool zooming, Vector2 pivot, Vector2 at)
        {
            Pan = pan; Zoom = zoom; Target = target; Zooming = zooming; Pivot = pivot; At = at;
        }
    }

    /// <summary>
    /// Temporarily points the tree window's navigation fields at the Atlas content and viewport, so
    /// the native Pan, Zoom, zoom ticking and background code move the Atlas instead. Dispose
    /// restores every saved field and the native content's position and scale.
    /// </summary>
    internal sealed class NativeNavigation : IDisposable
    {
        private readonly TreeWindow _window;
        private readonly Dictionary<FieldInfo, object> _original = [];
        private readonly RectTransform _content;
        private readonly RectTransform _originalContent;
        private readonly Vector2 _originalPan;
        private readonly Vector3 _originalScale;

        internal NativeNavigation(
            TreeWindow window, RectTransform viewport, RectTransform content,
            float reach, AtlasNavigationState saved)
        {
            _window = window;
            // Every navigation field is saved before any is changed, so Dispose can put all of
            // them back.
            foreach (FieldInfo field in Navigation.Values)
            { _original.Add(field, field.GetValue(window)); }
            _content = content;
            // The native content is read before Set replaces the content field; reading it
            // afterwards would return the Atlas content.
            _originalContent = (RectTransform)Navigation["content"].GetValue(window);
            _originalPan = _originalContent.anchoredPosition;
            _originalScale = _originalContent.localScale;
            Set("content", content); Set("viewportRect", viewport); Set("reachCache", reach);
            Set("flying", false);
            // Without a saved state, zoom fits 75% of the viewport height to reach, clamped to
            // 0.02–2.2. For example, a viewport 800 high and a reach of 1000 give 0.6.
            float zoom = saved?.Zoom
                ?? Mathf.Clamp(viewport.rect.height * 0.75f / reach, 0.02f, 2.2f);
            Set("zoom", zoom); Set("zoomTarget", saved?.Target ?? zoom);
            Set("zooming", saved?.Zooming ?? false);
            Set("zoomPivot", saved?.Pivot ?? Vector2.zero);
            Set("zoomAt", saved?.At ?? Vector2.zero);
            // Scale and position are applied directly too, so the first frame is correct before
            // any native zoom tick runs.
            content.localScale = Vector3.one * zoom;
            content.anchoredPosition = saved?.Pan ?? Vector2.zero;
            // Resets the level of detail and flags culling and visibility as dirty, so the native
            // code recomputes them for the new content.
            Set("lod", 0); Set("cullDirty", true); Set("visibleDirty", true);
            void Set(string name, object value) { Navigation[name].SetValue(window, value); }
        }

        /// <summary>
        /// Reads the current pan from the Atlas content and the zoom values from the window fields.
        /// </summary>
        internal AtlasNavigationState Capture()
        {
            return new AtlasNavigationState(_content.anchoredPosition,
                (float)Navigation["zoom"].GetValue(_window),
                (float)Navigation["zoomTarget"].GetValue(_window),
                (bool)Navigation["zooming"].GetValue(_window),
                (Vector2)Navigation["zoomPivot"].GetValue(_window),
                (Vector2)Navigation["zoomAt"].GetValue(_window));
        }

        internal void Pan(Vector2 delta) { _window.Pan(delta); }
        internal void Zoom(float delta) { _window.Zoom(delta); }

        /// <summary>
        /// Zooms in by 1.25 or out by 0.8 per key press, which undo each other. Home refits the
        /// whole reach plus 120 into half of the smaller viewport side and recentres.
        /// </summary>
        internal void Keys()
        {
            if (UnityInput.Current.GetKeyDown(KeyCode.Equals) || UnityInput.Current.GetKeyDown(KeyCode.KeypadPlus)) { _window.ZoomBy(1.25f); }
            if (UnityInput.Current.GetKeyDown(KeyCode.Minus) || UnityInput.Current.GetKeyDown(KeyCode.KeypadMinus)) { _window.ZoomBy(0.8f); }
            if (UnityInput.Current.GetKeyDown(KeyCode.Home))
            {
                RectTransform viewport = (RectTransform)Navigation["viewportRect"].GetValue(_window);
                RectTransform content = (RectTransform)Navigation["content"].GetValue(_window);
                float reach = (float)Navigation["reachCache"].GetValue(_window);
                // For example, a 1600 by 900 viewport with a reach of 1000 gives 450 / 1120 ≈
                // 0.40, which lies inside the clamp range.
                float zoom = Mathf.Clamp(Mathf.Min(viewport.rect.width, viewport.rect.height) * 0.5f / (reach + 120f), 0.02f, 2.2f);
                Navigation["zoom"].SetValue(_window, zoom);
                Navigation["zoomTarget"].SetValue(_window, zoom);
                Navigation["zooming"].SetValue(_window, false);
                content.localScale = Vector3.one * zoom;
                content.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Advances the native zoom animation and background cover for the current frame; it relies
        /// on the redirected fields set in the constructor.
        /// </summary>
        internal void Tick() { _tickZoom.Invoke(_window, null); _background.Invoke(_window, null); }

        /// <summary>
        /// Restores every saved navigation field, then the native content's position and scale, and
        /// marks culling and visibility dirty so the native tree redraws correctly.
        /// </summary>
        public void Dispose()
        {
            if (_window != null)
            {
                foreach (KeyValuePair<FieldInfo, object> field in _original)
                { field.Key.SetValue(_window, field.Value); }
                if (_originalContent != null)
                { _originalContent.anchoredPosition = _originalPan; _originalContent.localScale = _originalScale; }
                _window.MarkCullDirty(); _window.MarkVisibleDirty();
            }
            _original.Clear();
        }
    }

    /// <summary>
    /// A copy of the native search box that searches the Atlas catalogue. It rewires the copy's
    /// events and keeps an index of folded text per node, plus the set of matching node ids.
    /// </summary>
    internal sealed class NativeAtlasSearch
    {
        private readonly RectTransform _root, _source;
        private readonly TreeSearchInput _input;
        private readonly Image _surface;
        private readonly GameObject _clear;
        private readonly TextMeshProUGUI _count;
        private readonly RectTransform _viewport;
        private readonly Action _paint;
        private readonly List<(string Id, string Search)> _index = [];
        private readonly HashSet<string> _hits = new(StringComparer.Ordinal);
        private string _query = "";
        private int _languageRevision = -1;

        internal bool Focused { get { return _input != null && _input.isFocused; } }
        /// <summary>
        /// True only once the raw query has at least two characters.
        /// </summary>
        internal bool Searching { get { return _query.Length >= 2; } }
        internal bool Hit(string id) { return _hits.Contains(id); }

        /// <summary>
        /// Clones the native search group under the parent, strips the copied listeners and wires
        /// its own; every handler runs through Guard.
        /// </summary>
        internal NativeAtlasSearch(TreeWindow window, Transform parent, Action paint)
        {
            _paint = paint;
            if (_searchGroup.GetValue(window) is not RectTransform source)
            { throw new MissingMemberException("PoV native search is unavailable."); }
            _source = source; _root = UnityEngine.Object.Instantiate(source, parent, false);
            _root.name = "AtlasSearch";
            // Align runs before _input is assigned, so its language check is skipped here;
            // RebuildIndex below builds the index instead.
            Align((RectTransform)parent);
            _input = _root.GetComponent<TreeSearchInput>()
                ?? throw new MissingMemberException("PoV native search editor changed.");
            _surface = _root.Find("SearchSurface")?.GetComponent<Image>()
                ?? throw new MissingMemberException("PoV search surface changed.");
            _count = _root.Find("SearchCount")?.GetComponent<TextMeshProUGUI>()
                ?? throw new MissingMemberException("PoV search count changed.");
            _viewport = _root.Find("TextViewport") as RectTransform
                ?? throw new MissingMemberException("PoV search viewport changed.");
            Button clear = _root.Find("SearchClear")?.GetComponent<Button>()
                ?? throw new MissingMemberException("PoV search clear button changed.");
            _clear = clear.gameObject;
            clear.onClick.RemoveAllListeners();
            clear.onClick.AddListener(() => Guard(() => { _input.ClearQuery(); _input.FocusAll(); }));
            // The clone carries the native listeners, which are removed so typing does not reach
            // the native search.
            _input.onValueChanged.RemoveAllListeners(); _input.onSelect.RemoveAllListeners();
            _input.onDeselect.RemoveAllListeners(); _input.onEndEdit.RemoveAllListeners();
            _input.SetTextWithoutNotify("");
            if (_input.placeholder is TextMeshProUGUI placeholder)
            { L.Bind(placeholder, L.Text("Search the Atlas: bounty, unique, density…")); }
            _input.onValueChanged.AddListener(value => Guard(() => Change(value)));
            _input.onSelect.AddListener(_ => Guard(Visual)); _input.onDeselect.AddListener(_ => Guard(Visual));
            _input.onEndEdit.AddListener(_ => Guard(Visual));
            // Escape inside the box marks the frame as consumed; finishing with cancel also clears
            // the query before the box loses focus.
            _input.EscapeKey = SearchEscapeFrame;
            _input.FinishEditing = cancel => Guard(() =>
            {
                if (cancel) { SearchEscapeFrame(); _input.ClearQuery(); }
                _input.Blur(); Visual();
            });
            RebuildIndex();
            _root.gameObject.SetActive(true);
            Visual();
        }

        /// <summary>
        /// Indexes each catalogue node by folding its raw name, branch, reward and challenge
        /// together with their localized forms, so either language matches. It records the revision
        /// so Align can tell when the language changed.
        /// </summary>
        private void RebuildIndex()
        {
            _languageRevision = L.Revision;
            _index.Clear();
            foreach (AtlasNode node in AtlasCatalogue.Nodes)
            {
                _index.Add((node.Id, SearchText.FoldForSearch(node.Name + "\n"
                    + node.Branch + "\n" + node.Reward + "\n" + node.Challenge + "\n"
                    + L.Text(node.Name) + "\n" + L.Text(node.Branch) + "\n"
                    + AtlasWording.Reward(node) + "\n" + AtlasWording.Challenge(node))));
            }
        }

        /// <summary>
        /// Keeps the copy over the native search box and returns the distance from the container's
        /// top edge down to the copy's bottom edge. For example, a container top at 500 and a
        /// bottom edge at 420 give 80.
        /// </summary>
        internal float Align(RectTransform container)
        {
            // A language change since the last index rebuilds it, rebinds the placeholder and
            // reruns the current query.
            if (_input != null && _languageRevision != L.Revision)
            {
                RebuildIndex();
                if (_input.placeholder is TextMeshProUGUI placeholder)
                { L.Bind(placeholder, L.Text("Search the Atlas: bounty, unique, density…")); }
                Change(_query);
            }
            _root.anchorMin = _root.anchorMax = new Vector2(0f, 1f);
            _root.pivot = _source.pivot;
            _root.sizeDelta = _source.rect.size;
            // Dividing the source's world scale by the parent's gives the local scale that matches
            // it. For example, a source at 0.5 under a parent at 0.25 needs 2.
            Vector3 parentScale = _root.parent.lossyScale, sourceScale = _source.lossyScale;
            _root.localScale = new Vector3(sourceScale.x / parentScale.x,
                sourceScale.y / parentScale.y, sourceScale.z / parentScale.z);
            _root.SetPositionAndRotation(_source.position, _source.rotation);
            return container.rect.yMax - container.InverseTransformPoint(
                _root.TransformPoint(new Vector3(0f, _root.rect.yMin, 0f))).y;
        }

        /// <summary>
        /// Splits the folded query on commas, trims each part, drops parts shorter than two
        /// characters and duplicates, then scans the index for matches into _hits. For example,
        /// "ab, c, ab" leaves only "ab".
        /// </summary>
        private void Change(string value)
        {
            _query = value; _hits.Clear();
            // With no terms left, the scan is skipped and _hits stays empty.
            List<string> terms = SearchText.FoldForSearch(value).Split(',').Select(term => term.Trim())
                .Where(term => term.Length >= 2).Distinct().ToList();
            int cursor = 0; List<string> autocomplete = [];
            if (terms.Count > 0) { SearchScan.Step(_index, terms, ref cursor, true, _index.Count, _hits, autocomplete); }
            Visual(); _paint();
        }

        /// <summary>
        /// Refreshes the box look: a white surface while focused, the clear button and hit count
        /// only when there is a query, and the text viewport stretched with a larger inset at that
        /// point.
        /// </summary>
        private void Visual()
        {
            if (_surface == null || _count == null || _viewport == null || _clear == null) { return; }
            bool empty = _query.Length == 0;
            _surface.color = Focused ? Color.white : new Color(0.82f, 0.88f, 0.9f);
            _clear.SetActive(!empty);
            _count.text = empty ? "" : L.Format("Found: {0}", _hits.Count);
            UiKit.Stretch(_viewport.gameObject, 38f, empty ? 12f : 134f, 2f, 2f);
        }

        internal void Blur()
        {
            if (_input != null) { _input.Blur(); }
            Visual();
        }

        /// <summary>
        /// Returns true when the key input belongs to the search, which makes BeforeUpdate stop.
        /// Command+F on macOS or Control+F elsewhere focuses the box, and any key while focused is
        /// consumed.
        /// </summary>
        internal bool Keys()
        {
            bool shortcut = (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer
                ? UnityInput.Current.GetKey(KeyCode.LeftCommand) || UnityInput.Current.GetKey(KeyCode.RightCommand)
                : UnityInput.Current.GetKey(KeyCode.LeftControl) || UnityInput.Current.GetKey(KeyCode.RightControl))
                && UnityInput.Current.GetKeyDown(KeyCode.F);
            if (shortcut) { _input.FocusAll(); Visual(); return true; }
            if (!Focused) { return false; }
            // Escape clears and leaves the box only when no IME composition is in progress, so
            // cancelling a composition does not wipe the query.
            if (UnityInput.Current.GetKeyDown(KeyCode.Escape) && string.IsNullOrEmpty(Input.compositionString))
            { SearchEscapeFrame(); _input.ClearQuery(); Blur(); }
            return true;
        }
    }
}
