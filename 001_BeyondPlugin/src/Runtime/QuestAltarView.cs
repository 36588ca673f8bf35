/*
 * A static window laid over the native inventory GUI lets the player drag one inventory item into
 * a slot and spend an altar use to restore that item's forging potential. Open checks for
 * conflicting windows, records the local player, the network and scene instances, and the
 * character and world ids, then rebuilds the panel and paints it. Tick, when called, watches the
 * close inputs and the recorded identity, and repaints at most every 0.15 seconds. Select stores
 * the dragged item and its grid cell. Paint recomputes and remembers the preview, and Restore
 * confirms only when a fresh preview matches the one last painted. Close resets session state,
 * Dispose also destroys the created objects, and a lifetime component routes the panel's
 * destruction back into the view.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
namespace Beyond.Plugin.Runtime
{
    internal static class QuestAltarView
    {
        /// <summary>
        /// Gold colours the title, the item name and the cost text; Muted colours the value lines
        /// and the reason line.
        /// </summary>
        private static readonly Color Gold=new Color(.88f,.74f,.48f),Muted=new Color(.76f,.77f,.75f);
        private static GameObject _panel;
        private static GameObject _busyShield;
        /// <summary>
        /// The component sits on the panel, and ViewportDestroyed compares it by reference, so only
        /// the current panel's destruction is acted on.
        /// </summary>
        private static QuestAltarViewportLifetime _lifetime;
        private static Text _name=null,_value=null,_cost=null,_reason=null;
        private static Button _restore=null;
        private static QuestAltarInventory _inventory;
        private static InventoryElement _slot;
        /// <summary>
        /// The item reference and the cell it occupied when chosen are checked together with Owns,
        /// so an item that was moved or removed drops out of the slot.
        /// </summary>
        private static ItemDrop.ItemData _selected;
        private static Vector2i _selectedCell;
        /// <summary>
        /// These identity fields are recorded in Open; Tick closes the window as soon as any of
        /// them no longer matches the live instance or id.
        /// </summary>
        private static Player _player;
        private static ZNet _network;
        private static ZNetScene _scene;
        private static long _character,_world;
        /// <summary>
        /// This re-entrancy guard makes Close and NativeInventoryEnded return early while a close
        /// is already running.
        /// </summary>
        private static bool _closing;
        private static float _nextPaint;
        /// <summary>
        /// It starts at -1 so DismissedThisFrame is false until a window has actually closed.
        /// </summary>
        private static int _dismissedFrame=-1;
        /// <summary>
        /// The preview as last painted; Restore requires a freshly computed preview to equal it, so
        /// only the numbers the player saw are confirmed.
        /// </summary>
        private static Integration.QuestForgingPotential.Preview _shownPreview;
        private static bool _hasShownPreview;
        internal static bool IsOpen=>_panel!=null && _panel.activeSelf && _inventory!=null;
        internal static bool OwnsInput=>IsOpen && (_inventory?.Current??false);
        internal static bool DismissedThisFrame=>_dismissedFrame==Time.frameCount;
        internal static void Open()
        {
            // A second Open while the window is showing does nothing.
            if(IsOpen)return;
            var player=Player.m_localPlayer;
            var gui=InventoryGui.instance;
            if(player==null||gui==null||ZNet.instance==null||ZNetScene.instance==null)return;
            try
            {
                // Any other window, the vanilla inventory, the plugin menu or another item mode
                // blocks opening; the reason goes to the service and to the player's top-left
                // message.
                if(OtherWindow()||InventoryGui.IsVisible()||(BeyondPlugin.Instance?.Runtime?.Client?.MenuOwnsInput??false)||QuestAltarInventory.OtherItemMode()){Blocked(L.Text("Close other windows and item modes before using the altar."));return;}
                string block;
                if(!QuestAltarService.CanUse(out block)){Blocked(block);return;}
                // Leftovers from an earlier session, including a stale panel and shield, are
                // destroyed before the fresh build.
                Dispose();
                _player=player;
                _character=player.GetPlayerID();
                _world=ZNet.instance.GetWorldUID();
                _network=ZNet.instance;
                _scene=ZNetScene.instance;
                _inventory=new QuestAltarInventory(gui,player);
                Build(gui);
                _panel.SetActive(true);
                // Paint runs after activation because IsOpen needs the panel active, and Paint
                // returns early without it.
                Paint();
            }
            catch(Exception error){Fail(error);}
        }
        internal static void Close(){Close(true);}
        private static void Close(bool closeNative)
        {
            if(_closing)return;
            _closing=true;
            try
            {
                // The frame is recorded only when something was open, so DismissedThisFrame is
                // true for the rest of the frame in which a live window closed.
                if(IsOpen||_inventory!=null)_dismissedFrame=Time.frameCount;
                if(UnityInput.Current.GetKeyDown(KeyCode.Escape))Integration.MenuInput.ClosingWithEscape();
                if(_panel!=null)_panel.SetActive(false);
                if(_busyShield!=null)_busyShield.SetActive(false);
                // The field is cleared before disposal, so IsOpen is already false during the
                // inventory's own teardown and anything that teardown triggers.
                var inventory=_inventory;
                _inventory=null;
                if(inventory!=null)inventory.Dispose(closeNative);
            }
            finally
            {
                // This reset runs even if disposal throws. The panel, shield and lifetime are kept
                // so that Dispose or ViewportDestroyed can still find them.
                _selected=null;_hasShownPreview=false;_player=null;_network=null;_scene=null;_character=_world=0;
                _closing=false;
            }
        }
        /// <summary>
        /// It reacts only to the GUI this view was opened on. A replacement hands crafting back
        /// first, and Close(false) leaves the native window alone because that window is already
        /// ending.
        /// </summary>
        internal static void NativeInventoryEnded(InventoryGui gui,bool replacement=false)
        {
            if(_closing||!IsOpen||_inventory?.Gui!=gui)return;
            if(replacement)_inventory.RelinquishCrafting();
            Close(false);
        }
        internal static bool BlocksNativeActions(InventoryGui gui)
        {
            var player=Player.m_localPlayer;
            // The result depends only on the service's block state for the local player on the
            // current InventoryGui, whether or not this window is open.
            return gui!=null&&gui==InventoryGui.instance&&player!=null&&QuestAltarService.InventoryBlocked(player);
        }
        internal static void Tick()
        {
            if(!IsOpen)return;
            try
            {
                var player=Player.m_localPlayer;
                var plugin=BeyondPlugin.Instance;
                bool closeEscape=UnityInput.Current.GetKeyDown(KeyCode.Escape)||ZInput.GetButtonDown("JoyButtonB");
                bool closeShortcut=UnityInput.Current.GetKeyDown(KeyCode.F8)||
                                   (plugin!=null&&Integration.MenuInput.ShortcutDown(plugin.Settings.MenuShortcut.Value));
                bool closeInventory=ZInput.GetButtonDown("Inventory")||ZInput.GetButtonDown("JoyButtonY");
                // Any close input shuts the window. Clearing the button states keeps later readers
                // in the same frame from seeing the same press.
                if(closeEscape||closeShortcut||closeInventory)
                {
                    if(closeEscape)Integration.MenuInput.ClosingWithEscape();
                    ZInput.ResetButtonStatus("Inventory");
                    ZInput.ResetButtonStatus("JoyButtonY");
                    ZInput.ResetButtonStatus("JoyButtonB");
                    Close();
                    return;
                }
                // A changed player, network, scene, character or world, death, teleport, a
                // cutscene, or an inventory session that is no longer current forces a full close.
                if(player==null||player!=_player||ZNet.instance!=_network||ZNetScene.instance!=_scene||
                   player.GetPlayerID()!=_character||ZNet.instance==null||
                   ZNet.instance.GetWorldUID()!=_world||player.IsDead()||player.IsTeleporting()||
                   player.InCutscene()||_inventory?.Current!=true){Close();return;}
                // Another window or item mode has taken over, so only the altar closes and the
                // native inventory stays open for that window.
                if(OtherWindow()||QuestAltarInventory.OtherItemMode()){Close(false);return;}
                if(_selected!=null&&!_inventory.Owns(_selected,_selectedCell))_selected=null;
                // The shield follows the busy flag on every tick, not only on repaints, so input
                // is blocked as soon as the service becomes busy.
                _busyShield.SetActive(QuestAltarService.Busy);
                // Repaints are throttled; for example, a paint at t=10.00 allows the next one from
                // t=10.15, measured in unscaled time.
                if(Time.unscaledTime<_nextPaint)return;
                _nextPaint=Time.unscaledTime+.15f;
                Paint();
            }
            catch(Exception error){Fail(error);}
        }
        private static bool OtherWindow()=>QuestPreviewView.IsOpen || ProphecyView.IsOpen ||
            PassiveTree.UI.TreeWindow.IsOpen || Integration.MenuInput.OtherUi;
        private static void Blocked(string reason)
        {
            QuestAltarService.ReportBlocked("inventory-window",reason);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,reason);
        }
        private static void Select()
        {
            try
            {
                if(!IsOpen||QuestAltarService.Busy||_inventory==null)return;
                // A completed drag becomes the selection along with its current cell. A click with
                // nothing dragged empties the slot, but a drag still in progress keeps the old
                // selection.
                if(_inventory.TryTakeDrag(out var dragged)){_selected=dragged;_selectedCell=dragged.m_gridPos;}
                else if(!_inventory.Dragging)_selected=null;
                Paint();
            }
            catch(Exception error){Fail(error);}
        }
        private static void Restore()
        {
            try
            {
                // Each precondition failure returns silently, so stray clicks while busy, dragging
                // or holding a stale item do nothing.
                if(!IsOpen||QuestAltarService.Busy||_inventory==null||_selected==null||
                   !_inventory.Owns(_selected,_selectedCell)||_inventory.Dragging||
                   QuestAltarInventory.OtherItemMode())return;
                string reason;
                if(!QuestAltarService.CanUse(out reason)){Blocked(reason);Paint();return;}
                // If the item's preview changed since the last paint, or no valid preview was
                // shown, the view repaints instead of confirming, and the player must click again
                // on the new numbers.
                if(!Integration.QuestForgingPotential.TryPreview(_player,_selected,
                                                                 out var current,out _)||
                   !_hasShownPreview||!current.Same(_shownPreview)){Paint();return;}
                QuestAltarService.Confirm(_selected);
                // The shield is raised at once rather than waiting for the next Tick.
                _busyShield.SetActive(QuestAltarService.Busy);
                Paint();
            }
            catch(Exception error){Fail(error);}
        }
        private static void Paint()
        {
            if(!IsOpen||_slot==null||_inventory==null)return;
            // Fit runs on every paint so the panel follows changes in resolution and canvas scale.
            Fit();
            if(_selected!=null&&!_inventory.Owns(_selected,_selectedCell))_selected=null;
            string reason="";
            Integration.QuestForgingPotential.Preview preview=default;
            // Without a selection, TryPreview is never called, so reason stays empty and preview
            // keeps its default.
            bool valid=_selected!=null&&Integration.QuestForgingPotential.TryPreview(_player,_selected,out preview,out reason);
            // An invalid preview is still stored; _hasShownPreview being false is what stops
            // Restore.
            _shownPreview=preview;_hasShownPreview=valid;
            bool open=QuestAltarService.CanUse(out string gate);
            bool busy=QuestAltarService.Busy;
            _slot.m_icon.enabled=_selected!=null;
            _slot.m_icon.sprite=_selected?.GetIcon();
            _slot.m_icon.color=Color.white;
            _slot.m_selected.SetActive(_selected!=null);
            _slot.m_tooltip.Set(_selected?.m_shared.m_name??"",_selected?.GetTooltip()??"",_inventory.Gui.m_playerGrid.m_tooltipAnchor);
            _name.text=_selected==null?L.Text("Drag an item here"):Localization.instance.Localize(_selected.m_shared.m_name);
            // The value lines stay empty with no item or a maximum of zero or less; both lines
            // show the result maximum as their target.
            _value.text=_selected==null||preview.Maximum<=0?"":
                L.Format("Forging potential: {0} → {1}",preview.Current,preview.ResultMaximum)+"\n"+
                L.Format("Maximum potential: {0} → {1}",preview.Maximum,preview.ResultMaximum);
            _cost.text=!valid?"":
                (preview.Repeated?
                 L.Text("Repeat restoration: permanently reduces the base maximum by 10%, rounded down. One item per completed expedition."):
                 L.Text("First tracked restoration: no maximum loss. Every later restoration permanently reduces this item's base maximum by 10%."));
            // The message priority is busy, then the service gate, an empty slot, the preview
            // failure reason, an unfinished drag, the service notice, and finally the default
            // hint.
            _reason.text=busy?L.Text("Restoring your item. Waiting for the saved result…"):
                !open?gate:_selected==null?L.Text("Your item stays in your inventory."):!valid?reason:
                _inventory.Dragging?L.Text("Finish moving your inventory item first."):
                QuestAltarService.Notice.Length>0?L.Text(QuestAltarService.Notice):
                L.Text("One item per completed expedition. The item stays in your inventory.");
            // The button needs a valid preview, an open gate, an idle service and no drag in
            // progress.
            _restore.interactable=valid&&open&&!busy&&!_inventory.Dragging;
            _slot.m_button.interactable=!busy;
            _busyShield.SetActive(busy);
        }
        private static void Build(InventoryGui gui)
        {
            // Layer 5 is Unity's UI layer. The panel stays inactive until Open has finished the
            // setup.
            _panel=new GameObject("Altar of Rekindling",typeof(RectTransform),typeof(Image));
            _panel.SetActive(false);_panel.layer=5;
            // The panel is parented beside the crafting panel so it shares the inventory canvas;
            // passing false keeps local coordinates unchanged.
            _panel.transform.SetParent(gui.m_crafting.parent,false);
            _lifetime=_panel.AddComponent<QuestAltarViewportLifetime>();
            Fit();
            _panel.GetComponent<Image>().color=new Color(.04f,.045f,.037f,.98f);
            var outline=_panel.AddComponent<Outline>();outline.effectColor=new Color(.53f,.44f,.29f,.95f);outline.effectDistance=new Vector2(1,-1);
            Label(_panel.transform,L.Text("Altar of Rekindling"),27,Gold,18,15,334,38,true);
            // The native slot prefab is cloned so the altar slot looks and drags like an inventory
            // slot.
            var slotObject=UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab,_panel.transform,false);
            slotObject.name="Restoration item";
            _slot=slotObject.GetComponent<InventoryElement>() ??
                  throw new InvalidOperationException("Native inventory slot is incomplete.");
            // All native slot handlers are removed except right click, which selects.
            foreach(var input in slotObject.GetComponentsInChildren<UIInputHandler>(true))
            {
                input.m_onLeftDown=input.m_onLeftUp=input.m_onLeftClick=null;
                input.m_onRightClick=_=>Select();input.m_onRightDown=input.m_onRightUp=null;
                input.m_onMiddleClick=input.m_onMiddleDown=input.m_onMiddleUp=null;
                input.m_onPointerEnter=input.m_onPointerExit=null;
            }
            foreach(var drag in slotObject.GetComponentsInChildren<UIDragHandler>(true))
            {
                drag.m_onBeginDrag=drag.m_onDrag=drag.m_onEndDrag=null;
                // Releasing a drag on the slot selects the dragged item.
                drag.m_onReleasedOn=_=>Select();
            }
            // Raycasts are turned off on every graphic and then re-enabled only on the
            // drag-handler objects. A clear Image is added where one is missing, so drops always
            // land on a handler.
            foreach(var graphic in slotObject.GetComponentsInChildren<Graphic>(true))graphic.raycastTarget=false;
            var dragTargets=slotObject.GetComponentsInChildren<UIDragHandler>(true);
            // Without a drag target nothing could be dropped into the slot, so the build fails and
            // Open's catch calls Fail.
            if(dragTargets.Length==0) throw new InvalidOperationException("Native inventory drag target is unavailable.");
            foreach(var dragTarget in dragTargets)
            {
                var graphic=dragTarget.GetComponent<Graphic>();
                if(graphic==null){graphic=dragTarget.gameObject.AddComponent<Image>();graphic.color=Color.clear;}
                graphic.raycastTarget=true;
            }
            // A new click event replaces the prefab's, discarding its listeners.
            _slot.m_button.onClick=new Button.ButtonClickedEvent();_slot.m_button.onClick.AddListener(Select);
            _slot.Initialize(0,0);
            Place((RectTransform)slotObject.transform,18,66,80,80);
            // The stack count, quality, equipped, queued, teleport, food, durability and binding
            // overlays are hidden; only the icon and the selection frame remain in use.
            _slot.m_amount.text=_slot.m_quality.text="";
            _slot.m_equiped.enabled=_slot.m_queued.enabled=_slot.m_noteleport.enabled=_slot.m_food.enabled=false;
            _slot.m_durability.gameObject.SetActive(false);
            var binding=slotObject.transform.Find("binding");
            if(binding!=null)binding.gameObject.SetActive(false);
            _name=Label(_panel.transform,"",22,Gold,113,68,239,56);
            _value=Label(_panel.transform,"",18,Muted,18,158,334,60);
            _cost=Label(_panel.transform,"",16,Gold,18,222,334,76);
            var buttonObject=Jotunn.Managers.GUIManager.Instance.CreateButton(
                L.Text("Restore forging potential"),_panel.transform,new Vector2(0,1),new Vector2(0,1),Vector2.zero,334,45);
            _restore=buttonObject.GetComponent<Button>();
            Jotunn.Managers.GUIManager.Instance.ApplyButtonStyle(_restore,22);
            Integration.MenuPressSound.Install(_restore);
            _restore.onClick.AddListener(Restore);Place((RectTransform)buttonObject.transform,18,310,334,45);
            _reason=Label(_panel.transform,"",17,Muted,18,370,334,54);
            _reason.resizeTextForBestFit=true;_reason.resizeTextMinSize=14;_reason.resizeTextMaxSize=17;
            // A transparent shield stretched over the inventory root catches pointer raycasts
            // while a restore waits for its saved result.
            _busyShield=new GameObject("Altar saved-result input wait",typeof(RectTransform),typeof(Image));
            _busyShield.layer=5;_busyShield.transform.SetParent(gui.m_inventoryRoot,false);
            var shieldRect=(RectTransform)_busyShield.transform;
            shieldRect.anchorMin=Vector2.zero;shieldRect.anchorMax=Vector2.one;
            shieldRect.offsetMin=shieldRect.offsetMax=Vector2.zero;
            _busyShield.GetComponent<Image>().color=Color.clear;    
            _busyShield.SetActive(false);
            // The panel is moved to the last sibling so it draws above the other children of the
            // crafting parent.
            _panel.transform.SetAsLastSibling();
        }
        private static void Fit()
        {
            // Without a RectTransform parent, Fit leaves the layout alone instead of failing.
            if(_panel==null||!(_panel.transform.parent is RectTransform parent))return;
            var canvas=_panel.GetComponentInParent<Canvas>()?.rootCanvas;
            // An unusable screen or canvas throws, and the caller's catch closes the window
            // through Fail.
            if(canvas==null||Screen.width<=16||Screen.height<=16)
                throw new InvalidOperationException("The native inventory viewport is unavailable.");
            // Screen-space overlay canvases convert screen points with a null camera.
            var camera=canvas.renderMode==RenderMode.ScreenSpaceOverlay?null:canvas.worldCamera;
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,
                   new Vector2(Screen.width*.5f,Screen.height*.5f),camera,out var center)||
               !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,new Vector2(8,8),camera,out var lowerLeft)||
               !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,new Vector2(Screen.width-8,Screen.height-8),camera,out var upperRight))
                throw new InvalidOperationException("The native inventory viewport is unavailable.");
            // The scale fits the 370×440 panel into the screen inset by 8 pixels and never exceeds
            // 1. For example, a span of 1000×330 local units gives min(1, 2.70, 0.75) = 0.75.
            float scale=Math.Min(1f,Math.Min(Math.Abs(upperRight.x-lowerLeft.x)/370f,Math.Abs(upperRight.y-lowerLeft.y)/440f));
            if(!float.IsFinite(scale)||scale<=0)
                throw new InvalidOperationException("The native inventory viewport is unavailable.");
            var rect=(RectTransform)_panel.transform;
            rect.pivot=rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f);
            // With centred anchors, the screen centre is made relative to the parent rect's
            // centre.
            rect.anchoredPosition=center-parent.rect.center;
            rect.sizeDelta=new Vector2(370,440);
            rect.localScale=Vector3.one*scale;
        }
        private static Text Label(Transform parent,string value,int size,Color color,float x,float y,float width,float height,bool title=false)
        {
            var gui=Jotunn.Managers.GUIManager.Instance;
            // Titles use the Norse font and other labels use Averia Serif Bold. Rich text is off,
            // so tags inside item names show as plain text.
            var text=gui.CreateText(value,parent,new Vector2(0,1),new Vector2(0,1),Vector2.zero,title?gui.NorseBold:gui.AveriaSerifBold,size,color,false,Color.black,width,height,false).GetComponent<Text>();
            text.alignment=TextAnchor.UpperLeft;text.raycastTarget=false;text.supportRichText=false;
            text.horizontalOverflow=HorizontalWrapMode.Wrap;text.verticalOverflow=VerticalWrapMode.Truncate;
            // L.Bind links the label to its source text for localization.
            Place(text.rectTransform,x,y,width,height);L.Bind(text,value);return text;
        }
        private static void Place(RectTransform rect,float x,float y,float width,float height)
        {
            // The anchors and pivot sit at the top left and y is passed as a downward distance, so
            // y=66 places the top edge 66 units below the parent's top.
            rect.pivot=rect.anchorMax=rect.anchorMin=new Vector2(0,1);
            rect.anchoredPosition=new Vector2(x,-y);rect.sizeDelta=new Vector2(width,height);
        }
        private static void Fail(Exception error)
        {
            var player=Player.m_localPlayer;
            // The warning and the player message are in the finally block, so they are still sent
            // if Dispose throws.
            try{Dispose();}
            finally{BeyondPlugin.Instance?.WarnForWorld("Quest altar inventory closed safely: "+error);player?.Message(
            MessageHud.MessageType.TopLeft,L.Text("The altar window closed safely."));}
        }
        internal static void ViewportDestroyed(QuestAltarViewportLifetime lifetime)
        {
            // The panel was destroyed by Unity, so the view only closes its own session and drops
            // references without destroying anything again.
            if(_lifetime!=lifetime)return;
            // Native owns players, drag IDs, and vanilla slots; never destroy gui or its children.
            Close(false);
            _panel=null;_lifetime=null;
        }
        internal static void Dispose()
        {
            // Destruction sits in the finally block, so the objects go even if Close throws.
            // Nulling _lifetime first makes the panel's OnDestroy callback return early in
            // ViewportDestroyed.
            try{Close();}
            finally
            {
                var panel=_panel;var shield=_busyShield;
                _busyShield=null;_panel=null;_slot=null;_lifetime=null;
                if(panel!=null)UnityEngine.Object.Destroy(panel);
                if(shield!=null)UnityEngine.Object.Destroy(shield);
            }
        }
    }
    /// <summary>
    /// This component forwards the panel's destruction to QuestAltarView so the view's static state
    /// does not keep pointing at a destroyed panel.
    /// </summary>
    internal sealed class QuestAltarViewportLifetime : MonoBehaviour
    {
        private void OnDestroy()=>QuestAltarView.ViewportDestroyed(this);
    }
}
