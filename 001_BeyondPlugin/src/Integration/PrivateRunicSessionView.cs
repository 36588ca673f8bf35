/*
 * Lays extra chrome over the game's native container and crafting windows while a private runic
 * session is open, and puts back the native changes when the view is hidden. Refresh builds one
 * Surface per window kind, keyed by the runes flag. Each surface has a chrome node holding header
 * and footer nodes. For the rune window it also adds a frame panel, hides backgrounds, rescales
 * and moves the host rect and replaces the title. Each native change keeps the prior value next to
 * the value written, so a restore only rolls back values that still hold what this code wrote.
 * Hide undoes all of it, including a crafting host that PrepareNativeHost reactivated.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
namespace Beyond.Plugin.Integration {
    internal static class PrivateRunicSessionView {
        /// <summary>
        /// At most two surfaces exist: one for the anvil window (false) and one for the rune window
        /// (true).
        /// </summary>
        private static readonly Dictionary<bool, Surface> Surfaces = new Dictionary<bool, Surface>();
        private static RectTransform _runeHost;
        /// <summary>
        /// The _host fields hold the values found before this code touched the rail host, and the
        /// _owned fields hold the values it last wrote, so changes made by other code can be told
        /// apart from its own.
        /// </summary>
        private static Vector3 _hostPosition, _ownedHostPosition, _hostScale, _ownedHostScale;
        private static GameObject _craftingHost;
        private static bool _craftingWasActive;
        private static TMP_Text _runeTitle;
        /// <summary>
        /// Each native background hidden for the rune window, with its enabled flag at that time,
        /// so Remove can give the flag back.
        /// </summary>
        private static readonly List<(Graphic Graphic,bool Enabled)> RuneBackgrounds=new List<(Graphic,bool)>();
        private static string _priorTitle=""; private static string _ownedTitle="";
        private sealed class Surface {
            internal Container Container;
            internal RectTransform Native, Chrome, Header, Footer, Frame;
        }
        /// <summary>
        /// Turns the crafting host back on when a paired anvil window sits directly under it but
        /// the host is inactive, and remembers the host's earlier state so RestoreCraftingHost can
        /// undo it; a different host first has the old one restored.
        /// </summary>
        internal static void PrepareNativeHost(Container container, bool runes, RectTransform nativeWindow) {
            var gui = InventoryGui.instance;
            if(runes || gui==null || nativeWindow==null || nativeWindow.parent!=gui.m_crafting || !nativeWindow.gameObject.activeSelf || !PrivateRunicSession.Paired(container, Player.m_localPlayer)) return;
            var host=gui.m_crafting.gameObject;
            if(_craftingHost!=null && _craftingHost!=host) RestoreCraftingHost();
            // Hosts that are already active are neither changed nor recorded, so nothing is
            // restored for them later.
            if(host.activeSelf) return;
            // Only the first activation is recorded; later calls for the same host keep that first
            // state.
            if(_craftingHost==null){_craftingHost=host; _craftingWasActive=host.activeSelf;}
            host.SetActive(true);
        }
        /// <summary>
        /// Header and footer are handed out only while the surface belongs to this container and
        /// its native window is active in the hierarchy.
        /// </summary>
        internal static bool TryGetChrome(Container container, bool runes, out RectTransform header, out RectTransform footer) {
            header=footer=null;
            if(!Surfaces.TryGetValue(runes,out var s) || s.Container!=container || s.Native==null || !s.Native.gameObject.activeInHierarchy || s.Chrome==null) return false;
            header=s.Header; footer=s.Footer;
            return true;
        }

        internal static void Refresh(Container container, bool runes, RectTransform nativeWindow) {
            if(container==null || nativeWindow==null || !PrivateRunicSession.Active(container) || !InventoryGui.IsVisible()) return;
            // A new container or native window drops the old surface and its native changes before
            // a fresh one is built.
            if(!Surfaces.TryGetValue(runes, out var s) || s.Container!=container || s.Native!=nativeWindow) {
                Remove(runes);
                s=new Surface{Container=container, Native=nativeWindow};
                s.Chrome=Node(runes?"rune purchasing controls":"anvil purchasing controls", nativeWindow);
                s.Header=Node("native header controls", s.Chrome);
				s.Footer=Node("native purchase controls", s.Chrome);
                Surfaces[runes]=s;
                if(runes) {
                    // When the window sits directly in the container panel, the frame and
                    // background changes go on that panel; otherwise they go on the window itself.
                    var frameParent=nativeWindow.parent==InventoryGui.instance.m_container ? InventoryGui.instance.m_container : nativeWindow;
                    s.Frame=PrivateRunicNativeStyle.Panel("personal rune chest frame", frameParent, false);
                    PrivateRunicNativeStyle.Stretch(s.Frame);
                    HideBackground(frameParent.Find("Bkg")?.GetComponent<Graphic>());
                    HideBackground(frameParent.GetComponent<Graphic>());
                    HideBackground(nativeWindow.GetComponent<Graphic>());
                    // First sibling keeps the frame drawn behind the native contents.
                    s.Frame.SetAsFirstSibling();
                }
            }
            // Chrome covers the whole window; the header is a 42-unit strip and the footer a
            // 142-unit strip, both placed at the top-left corner by Place.
            var size=nativeWindow.rect.size;
            Place(s.Chrome,0,0,size.x,size.y); Place(s.Header,0,0,size.x,42);
            Place(s.Footer,0,0,size.x,142);
            if(runes) {
                var gui=InventoryGui.instance;
                var railHost=nativeWindow.parent==gui.m_container?gui.m_container:nativeWindow;
                if(_runeHost!=railHost) {
                    RestoreHost();
                    _runeHost=railHost;
                    _hostPosition=_ownedHostPosition=railHost.position;
                    _hostScale=_ownedHostScale=railHost.localScale;
                } else {
                    // On a repeat call, a position or scale that differs from what this code last
                    // wrote came from elsewhere, and it becomes the new value to restore.
                    if(railHost.position!=_ownedHostPosition) _hostPosition=railHost.position;
                    if(railHost.localScale!=_ownedHostScale) _hostScale=railHost.localScale;
                }
                var canvas=railHost.GetComponentInParent<Canvas>()?.rootCanvas?.GetComponent<RectTransform>();
                if(canvas==null) throw new InvalidOperationException("The personal rune chest has no UI canvas.");
                // Scale is reset to the base before measuring, so the fit factor is always worked
                // out from the unscaled size and does not compound over calls.
                railHost.localScale=_hostScale;
                var rail=InCanvas(railHost,canvas); var player=InCanvas(gui.m_player,canvas); var view=canvas.rect;
                // The panel goes below the player inventory; a fit of 0.9 turns a base scale of
                // (1,1,1) into (0.9,0.9,1). Too little room throws instead of shrinking the panel
                // below the layout's lower limit.
                if(!PrivateRunicWorkshopLayout.TryPlacePanel(view.xMin,view.yMin,view.xMax,view.yMax,player.xMin,player.yMin,player.width,rail.width,rail.height,out var left,out var top,out var fit)) throw new InvalidOperationException("The personal rune chest needs more space below your inventory. Reduce the interface scale before reopening it.");
                railHost.localScale=new Vector3(_hostScale.x*fit,_hostScale.y*fit,_hostScale.z);
                _ownedHostScale=railHost.localScale;
                // Measured again after scaling, so the shift moves the scaled rect's top-left
                // corner onto left and top, converted from canvas units to world units.
                rail=InCanvas(railHost,canvas);
                railHost.position+=canvas.TransformVector(new Vector3(left-rail.xMin,top-rail.yMax,0));
                _ownedHostPosition=railHost.position;
                // The title label is captured once per label, and its prior text comes back later
                // only if it still shows the text written here.
                if(_runeTitle!=gui.m_containerName) {
                    RestoreTitle();
                    _runeTitle=gui.m_containerName;
                    if(_runeTitle!=null) _priorTitle=_runeTitle.text;
                }
                if(_runeTitle!=null) _runeTitle.text=_ownedTitle=L.Text("Personal Runic Chest");
            }
            // Last sibling keeps the chrome drawn above the native contents.
            s.Chrome.SetAsLastSibling();
        }

        private static RectTransform Node(string name, Transform parent) {
            var go=new GameObject("Beyond "+name,typeof(RectTransform)){layer=parent.gameObject.layer};
            go.transform.SetParent(parent,false);
            return go.GetComponent<RectTransform>();
        }

        internal static void Place(RectTransform rect,float x,float y,float width,float height) {
            // Anchors and pivot sit at the top-left, so y counts downward from the parent's top
            // edge.
            rect.anchorMin=rect.anchorMax=rect.pivot=Vector2.up;
            rect.anchoredPosition=new Vector2(x,-y);
            rect.sizeDelta=new Vector2(width,height);
        }
        private static readonly Vector3[] Corners=new Vector3[4];
        /// <summary>
        /// Returns the bounding box of the rect's four world corners in canvas-local units. The box
        /// stays axis-aligned even when the rect is rotated. All calls share one corner buffer.
        /// </summary>
        private static Rect InCanvas(RectTransform rect,RectTransform canvas) {
            rect.GetWorldCorners(Corners);
            var min=new Vector2(float.PositiveInfinity,float.PositiveInfinity);
            var max=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
            foreach(var corner in Corners) {
                var local=(Vector2)canvas.InverseTransformPoint(corner);
                min=Vector2.Min(min,local);
                max=Vector2.Max(max,local);
            }
            return Rect.MinMaxRect(min.x,min.y,max.x,max.y);
        }

        private static void Remove(bool runes) {
            if(!Surfaces.TryGetValue(runes,out var s)) return;
            if(runes) {
                // A background gets its recorded flag back only while it is still disabled; one
                // that other code re-enabled is left as it is.
                foreach(var item in RuneBackgrounds) if(item.Graphic!=null && !item.Graphic.enabled) item.Graphic.enabled=item.Enabled;
                RuneBackgrounds.Clear();
                RestoreHost();
                RestoreTitle();
            }
            // Deactivated first because Destroy only takes effect at the end of the frame.
            if(s.Frame!=null){s.Frame.gameObject.SetActive(false); UnityEngine.Object.Destroy(s.Frame.gameObject);}
            if(s.Chrome!=null){s.Chrome.gameObject.SetActive(false); UnityEngine.Object.Destroy(s.Chrome.gameObject);}
            Surfaces.Remove(runes);
        }
        private static void RestoreHost() {
            // Each value is rolled back only if it still equals what this code wrote.
            if(_runeHost!=null && _runeHost.position==_ownedHostPosition) _runeHost.position=_hostPosition;
            if(_runeHost!=null && _runeHost.localScale==_ownedHostScale) _runeHost.localScale=_hostScale;
            _runeHost=null;
            _hostPosition=_ownedHostPosition=_hostScale=_ownedHostScale=Vector3.zero;
        }
        private static void HideBackground(Graphic graphic) {
            if(graphic==null || RuneBackgrounds.Exists(value=>value.Graphic==graphic)) return;
            RuneBackgrounds.Add((graphic,graphic.enabled));
            graphic.enabled=false;
        }
        private static void RestoreTitle() {
            if(_runeTitle!=null && _runeTitle.text==_ownedTitle) _runeTitle.text=_priorTitle;
            _runeTitle=null; _priorTitle=_ownedTitle="";
        }
        private static void RestoreCraftingHost() {
            if(_craftingHost!=null && _craftingHost.activeSelf) _craftingHost.SetActive(_craftingWasActive);
            _craftingHost=null; _craftingWasActive=false;
        }
        /// <summary>
        /// Cancels the anvil crafting tab and drops both surfaces, then clears any host, title or
        /// crafting state left over even when no surface existed.
        /// </summary>
        internal static void Hide() {PrivateAnvilCraftingTab.Cancel(); Remove(false); Remove(true); RestoreHost(); RestoreTitle(); RestoreCraftingHost();}
    }
}
