/*
 * Builds and maintains extra UI layers over the game's native container and crafting windows for
 * two sessions keyed by a flag: false for the anvil and true for the rune chest. Refresh creates a
 * Chrome node with Header and Footer children inside the native window. For runes it also adds a
 * frame behind the host, hides backgrounds, rescales and moves the host, and replaces the title.
 * Each change to a native object first records the object's prior state in static fields. Each
 * Restore method writes that state back only while the object still shows the value set here, and
 * Hide undoes both sessions and the crafting panel activation.
 */
using System;
using System.Collections.Generic;
using Jotunn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Integration {
    internal static class PrivateRunicSessionView {
        /// <summary>
        /// At most one surface exists per flag; Refresh replaces the entry whenever the container
        /// or native window changes.
        /// </summary>
        private static readonly Dictionary<bool, Surface> Surfaces = new Dictionary<bool, Surface>();
        /// <summary>
        /// Each graphic this code disabled, paired with its enabled state beforehand, so Remove can
        /// put it back.
        /// </summary>
        private static readonly List<ValueTuple<Graphic, bool>> RuneBackgrounds = new List<ValueTuple<Graphic, bool>>();
        private static RectTransform _runeHost;
        /// <summary>
        /// _hostPosition and _hostScale are the baseline to restore. The Owned fields are the last
        /// values written here, used to tell whether anything else moved the host since.
        /// </summary>
        private static Vector3 _hostPosition;
        private static Vector3 _ownedHostPosition;
        private static Vector3 _hostScale;
        private static Vector3 _ownedHostScale;
        private static GameObject _craftingHost;
        private static bool _craftingWasActive;
        private static TMP_Text _runeTitle;
        private static string _priorTitle = "";
        private static string _ownedTitle = "";
        private static readonly Vector3[] Corners = new Vector3[4];

        private sealed class Surface {
            internal Container Container;
            internal RectTransform Native;
            internal RectTransform Chrome;
            internal RectTransform Header;
            internal RectTransform Footer;
            internal RectTransform Frame;
        }

        /// <summary>
        /// Acts only for the anvil surface. When a visible native window sits directly under the
        /// crafting panel for a paired local player, the panel's GameObject is forced active. An
        /// already active panel is left alone and not recorded, so RestoreCraftingHost only reverts
        /// an activation made here.
        /// </summary>
        internal static void PrepareNativeHost(
            Container container,
            bool runes,
            RectTransform nativeWindow) {
            InventoryGui gui = InventoryGui.instance;
            if (runes
                || gui == null
                || nativeWindow == null
                || nativeWindow.parent != gui.m_crafting
                || !nativeWindow.gameObject.activeSelf
                || !PrivateRunicSession.Paired(container, Player.m_localPlayer)) {
                return;
            }
            GameObject crafting = gui.m_crafting.gameObject;
            // A crafting panel different from the recorded one means the old one is reverted
            // before the new one is taken over.
            if (_craftingHost != null && _craftingHost != crafting) {
                RestoreCraftingHost();
            }
            if (crafting.activeSelf) {
                return;
            }
            if (_craftingHost == null) {
                _craftingHost = crafting;
                _craftingWasActive = crafting.activeSelf;
            }
            crafting.SetActive(true);
        }

        /// <summary>
        /// Gives out the header and footer only while the stored surface still belongs to this
        /// container and its native window is active in the hierarchy; otherwise both outs are
        /// null.
        /// </summary>
        internal static bool TryGetChrome(
            Container container,
            bool runes,
            out RectTransform header,
            out RectTransform footer) {
            header = footer = null;
            if (!Surfaces.TryGetValue(runes, out Surface surface)
                || surface.Container != container
                || surface.Native == null
                || !surface.Native.gameObject.activeInHierarchy
                || surface.Chrome == null) {
                return false;
            }
            header = surface.Header;
            footer = surface.Footer;
            return true;
        }

        /// <summary>
        /// Called repeatedly while the session shows. Nodes are rebuilt only when the container or
        /// window changes, but sizes, host placement and title are reapplied on every call.
        /// </summary>
        internal static void Refresh(
            Container container,
            bool runes,
            RectTransform nativeWindow) {
            if (container == null
                || nativeWindow == null
                || !PrivateRunicSession.Active(container)
                || !InventoryGui.IsVisible()) {
                return;
            }
            if (!Surfaces.TryGetValue(runes, out Surface surface)
                || surface.Container != container
                || surface.Native != nativeWindow) {
                // Removing first restores backgrounds, host and title from the old surface before
                // new nodes are built.
                Remove(runes);
                surface = new Surface { Container = container, Native = nativeWindow };
                surface.Chrome = Node(runes
                    ? "rune purchasing controls" : "anvil purchasing controls", nativeWindow);
                surface.Header = Node("native header controls", surface.Chrome);
                surface.Footer = Node("native purchase controls", surface.Chrome);
                Surfaces[runes] = surface;
                if (runes) {
                    // The frame goes on m_container when the native window is its direct child;
                    // otherwise it goes on the window itself.
                    RectTransform hostRoot = nativeWindow.parent
                        == InventoryGui.instance.m_container
                        ? InventoryGui.instance.m_container
                        : nativeWindow;
                    // The frame is drawn behind its siblings, while the
                    // chrome above keeps native purchase controls clickable.
                    surface.Frame = PrivateRunicNativeStyle.Panel(
                        "personal rune chest frame", hostRoot, false);
                    PrivateRunicNativeStyle.Stretch(surface.Frame);
                    // HideBackground records each graphic's enabled state before disabling it and
                    // ignores a null lookup.
                    HideBackground(hostRoot.Find("Bkg")?.GetComponent<Graphic>());
                    HideBackground(hostRoot.GetComponent<Graphic>());
                    HideBackground(nativeWindow.GetComponent<Graphic>());
                    surface.Frame.SetAsFirstSibling();
                }
            }
            Vector2 windowSize = nativeWindow.rect.size;
            // All three nodes are anchored at the window's top-left and span its full width; the
            // header is 42 units tall and the footer 142.
            Place(surface.Chrome, 0f, 0f, windowSize.x, windowSize.y);
            Place(surface.Header, 0f, 0f, windowSize.x, 42f);
            Place(surface.Footer, 0f, 0f, windowSize.x, 142f);
            if (runes) {
                InventoryGui gui = InventoryGui.instance;
                RectTransform hostRoot = nativeWindow.parent == gui.m_container
                    ? gui.m_container : nativeWindow;
                // A new host resets both baseline and owned values to its current transform, after
                // the earlier host is restored.
                if (_runeHost != hostRoot) {
                    RestoreHost();
                    _runeHost = hostRoot;
                    _hostPosition = _ownedHostPosition = hostRoot.position;
                    _hostScale = _ownedHostScale = hostRoot.localScale;
                } else {
                    // If the host no longer holds the position or scale written here, something
                    // else changed it, so that value becomes the new baseline instead of being
                    // overwritten back.
                    if (hostRoot.position != _ownedHostPosition) {
                        _hostPosition = hostRoot.position;
                    }
                    if (hostRoot.localScale != _ownedHostScale) {
                        _hostScale = hostRoot.localScale;
                    }
                }
                RectTransform canvas = hostRoot.GetComponentInParent<Canvas>()
                    ?.rootCanvas?.GetComponent<RectTransform>();
                if (canvas == null) {
                    throw new InvalidOperationException(
                        "The personal rune chest has no UI canvas.");
                }
                // Measure the unscaled rune shell, then keep it below the
                // native inventory columns.
                hostRoot.localScale = _hostScale;
                Rect chest = InCanvas(hostRoot, canvas);
                Rect player = InCanvas(gui.m_player, canvas);
                Rect screen = canvas.rect;
                // All inputs are canvas-space rectangles. fit is the scale factor applied next,
                // and a false result throws while the host sits at its baseline scale.
                if (!PrivateRunicWorkshopLayout.TryPlacePanel(
                    screen.xMin, screen.yMin, screen.xMax, screen.yMax,
                    player.xMin, player.yMin, player.width,
                    chest.width, chest.height,
                    out float chestLeft, out float chestTop, out float fit)) {
                    throw new InvalidOperationException(
                        "The personal rune chest needs more space below your "
                        + "inventory. Reduce the interface scale before "
                        + "reopening it.");
                }
                // Only x and y are scaled; for example, baseline (1,1,1) with fit 0.85 gives
                // (0.85,0.85,1).
                hostRoot.localScale = new Vector3(
                    _hostScale.x * fit, _hostScale.y * fit, _hostScale.z);
                // Remember the fitted scale so it is only restored while
                // it is still the one set here.
                _ownedHostScale = hostRoot.localScale;
                chest = InCanvas(hostRoot, canvas);
                // After re-measuring, the chest is shifted so its top-left lands on (chestLeft,
                // chestTop). For example, xMin 100 and yMax -50 with target 120 and -80 give a
                // canvas delta of (20,-30), converted to world space by TransformVector.
                hostRoot.position += canvas.TransformVector(new Vector3(
                    chestLeft - chest.xMin, chestTop - chest.yMax, 0f));
                _ownedHostPosition = hostRoot.position;
                // The title text is captured once per title object before it is overwritten.
                // _ownedTitle records what was written so RestoreTitle can tell whether it changed
                // since.
                if (_runeTitle != gui.m_containerName) {
                    RestoreTitle();
                    _runeTitle = gui.m_containerName;
                    if (_runeTitle != null) {
                        _priorTitle = _runeTitle.text;
                    }
                }
                if (_runeTitle != null) {
                    _runeTitle.text = _ownedTitle = L.Text("Personal Runic Chest");
                }
            }
            // As the last sibling, the chrome draws above the window's other children.
            surface.Chrome.SetAsLastSibling();
        }

        /// <summary>
        /// Creates an empty RectTransform child on the parent's layer, named with a "Beyond "
        /// prefix; passing false to SetParent keeps its local values relative to the parent.
        /// </summary>
        private static RectTransform Node(string name, Transform parent) {
            GameObject go = new GameObject("Beyond " + name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Places rect in its parent's top-left coordinates with y growing downward. For example,
        /// Place(r, 10, 20, 100, 30) sets anchors and pivot to (0,1), anchoredPosition to (10,-20)
        /// and size to 100 by 30.
        /// </summary>
        internal static void Place(
            RectTransform rect,
            float x,
            float y,
            float width,
            float height) {
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Returns the axis-aligned bounds of rect's four world corners in the canvas's local
        /// space, so scaled or nested rects are measured in one shared unit.
        /// </summary>
        private static Rect InCanvas(
            RectTransform rect,
            RectTransform canvas) {
            rect.GetWorldCorners(Corners);
            Vector2 minimum = new Vector2(
                float.PositiveInfinity, float.PositiveInfinity);
            Vector2 maximum = new Vector2(
                float.NegativeInfinity, float.NegativeInfinity);
            foreach (Vector3 corner in Corners) {
                Vector2 point = canvas.InverseTransformPoint(corner);
                minimum = Vector2.Min(minimum, point);
                maximum = Vector2.Max(maximum, point);
            }
            return Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y);
        }

        /// <summary>
        /// Tears down the surface for one flag. For runes, a background is re-enabled to its
        /// recorded state only if it is still disabled, and then the host and title are restored.
        /// </summary>
        private static void Remove(bool runes) {
            if (!Surfaces.TryGetValue(runes, out Surface surface)) {
                return;
            }
            if (runes) {
                foreach (ValueTuple<Graphic, bool> state in RuneBackgrounds) {
                    if (state.Item1 != null && !state.Item1.enabled) {
                        state.Item1.enabled = state.Item2;
                    }
                }
                RuneBackgrounds.Clear();
                RestoreHost();
                RestoreTitle();
            }
            if (surface.Frame != null) {
                // Deactivating first hides the node at once, since Destroy takes effect only at
                // the end of the frame.
                surface.Frame.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(surface.Frame.gameObject);
            }
            if (surface.Chrome != null) {
                surface.Chrome.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(surface.Chrome.gameObject);
            }
            Surfaces.Remove(runes);
        }

        /// <summary>
        /// Writes the baseline back only where the host still holds the values set here, then
        /// forgets the host. With no host recorded, it only clears the fields.
        /// </summary>
        private static void RestoreHost() {
            if (_runeHost != null && _runeHost.position == _ownedHostPosition) {
                _runeHost.position = _hostPosition;
            }
            if (_runeHost != null && _runeHost.localScale == _ownedHostScale) {
                _runeHost.localScale = _hostScale;
            }
            _runeHost = null;
            _hostPosition = _ownedHostPosition = Vector3.zero;
            _hostScale = _ownedHostScale = Vector3.zero;
        }

        private static void HideBackground(Graphic graphic) {
            // Graphics already recorded are skipped, so their original state is not replaced by
            // the false written here.
            if (graphic == null
                || RuneBackgrounds.Exists(value => value.Item1 == graphic)) {
                return;
            }
            RuneBackgrounds.Add(new ValueTuple<Graphic, bool>(
                graphic, graphic.enabled));
            graphic.enabled = false;
        }

        private static void RestoreTitle() {
            // The prior text comes back only if the title still shows the text written here.
            if (_runeTitle != null && _runeTitle.text == _ownedTitle) {
                _runeTitle.text = _priorTitle;
            }
            _runeTitle = null;
            _priorTitle = _ownedTitle = "";
        }

        private static void RestoreCraftingHost() {
            // Reverts only when the panel is still active.
            if (_craftingHost != null && _craftingHost.activeSelf) {
                _craftingHost.SetActive(_craftingWasActive);
            }
            _craftingHost = null;
            _craftingWasActive = false;
        }

        /// <summary>
        /// Removes both surfaces, then calls the restores again, so host, title and crafting state
        /// recorded without a surface are also undone.
        /// </summary>
        internal static void Hide() {
            PrivateAnvilCraftingTab.Cancel();
            Remove(false);
            Remove(true);
            RestoreHost();
            RestoreTitle();
            RestoreCraftingHost();
        }
    }
}
