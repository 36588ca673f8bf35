/*
 * Builds and refreshes an in-game Unity UI panel for picking a numbered challenge floor (0–20) or
 * an Astral Rift tier, and shows entry cost, rewards, character records and bank coins. It also
 * holds a settings overlay for minimap size and opacity, difficulty, progress reset and
 * transaction dismissal. The constructor builds the whole hierarchy once and leaves it hidden. The
 * owner then calls Update repeatedly: with show false it hides once, and with show true it hides
 * the inventory side panels, scales the panel, works out what the player may do, and paints either
 * the floor branch or the rift branch. Button callbacks change the shared selection fields
 * (_floor, _riftMode, _riftRank) or call the plugin client and the constructor's actions, and the
 * next Update repaints from those fields. Hide and Dispose put the inventory panels back the way
 * they were found.
 */
using System;
using System.Globalization;
using System.Linq;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.Rifts;
using Beyond.Plugin.World;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace Beyond.Plugin.Runtime;

/// <summary>
/// Owns the GameObjects it creates; Dispose destroys the root panel, so the owner must dispose it
/// once the menu is no longer needed.
/// </summary>
internal sealed class BeyondMenuView : IDisposable
{
    /// <summary>
    /// _confirmation is the progress-reset dialog. Most callbacks and interactable rules check its
    /// activeSelf so the main menu ignores clicks while the dialog is open.
    /// </summary>
    private readonly GameObject _panel, _confirmation;
    private readonly UnityEngine.UI.Button _open, _confirm, _finalConfirm, _cancelPreparation, _trader, _activeProphecies;
    private readonly Text _cost,_costHeading,_entryNote, _funding, _reward, _rewardHint, _status, _bank,
                         _feedback, _title, _dropLeft, _dropRight, _since, _bossProgress, _traderLabel, _openLabel;
    private readonly RectTransform _root;
    /// <summary>
    /// Receives the selected floor index (0–20) when the portal is opened in floor mode.
    /// </summary>
    private readonly Action<int> _start;
    /// <summary>
    /// _active lets Update(false) call Hide only once per hide. The three *Visible flags hold the
    /// inventory panels' visibility captured before hiding them. _canAct and _canReset are
    /// recomputed on every shown Update and gate the open and reset buttons. _readOnly holds the
    /// previous readOnly argument so transitions can be detected.
    /// </summary>
    private bool _active, _craftingVisible, _infoVisible, _infoPanelVisible, _canAct, _canReset, _disposed, _readOnly;
    /// <summary>
    /// One entry per floor 0..20; the constructor lays them out as three columns of seven.
    /// </summary>
    private readonly Button[] _floors = new Button[21];
    private readonly Text[] _floorLabels = new Text[21];
    private readonly MenuChoiceFrame[] _floorFrames = new MenuChoiceFrame[21];
    private InventoryGui _inventory;
    private GameObject _equipment;
    private CanvasGroup _equipmentGroup;
    /// <summary>
    /// State of the equipment panel's CanvasGroup captured before it was hidden.
    /// _ownsEquipmentGroup is true when this view added the group itself, so RestoreNativePanels
    /// removes the group again instead of leaving an extra component.
    /// </summary>
    private bool _ownsEquipmentGroup, _equipmentInteractable, _equipmentRaycasts;
    private float _equipmentAlpha;
    /// <summary>
    /// _floor is the current selection and _browseFloor keeps it while read-only mode forces the
    /// shown floor. _rewardFloor and _rewardBest are cache keys for the drop list. Their start
    /// values -1 and -2 can never match a real floor or a best of -1, so the first PaintFloor
    /// always builds the list.
    /// </summary>
    private int _floor, _browseFloor, _rewardFloor = -1, _rewardBest = -2;
    private string[] _drops = Array.Empty<string>();
    private bool _rewardShared;
    /// <summary>
    /// Next Time.unscaledTime at which the entry diagnostic may be built, together with the last
    /// logged text. A line is logged only when it differs from the previous one.
    /// </summary>
    private float _nextEntryDiagnostic;
    private string _lastEntryDiagnostic = "";
    /// <summary>
    /// Starts at -1 so the first Update always treats the localization revision as changed and
    /// relabels every floor button.
    /// </summary>
    private int _languageRevision = -1;
    /// <summary>
    /// Reused buffer for GetWorldCorners, so the inventory edge is measured without allocating each
    /// frame.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    /// <summary>
    /// Cache keys for the text blocks. Null forces the first paint. Each key includes the language
    /// revision, so a language change also rebuilds the text.
    /// </summary>
    private (int Best, long Deaths, long BossKills, int Language)? _recordsTextKey;
    private (int Balance, int Carried, int Language)? _bankTextKey;
    private (string Since, int Language)? _sinceTextKey;
    private (bool Available, int Boss, bool Gates, int Language)? _bossTextKey;
    private (bool InvisibleBoss, int Floor, int Trader, int Language)? _traderTextKey;
    /// <summary>
    /// The NumberFormatInfo used for the last paint; a different instance means numeric "N0"
    /// strings must be rebuilt.
    /// </summary>
    private NumberFormatInfo _numberFormat;
    /// <summary>
    /// Tier buttons for ranks 1..10; button index i stands for rank i+1. Rank 0 has its own
    /// _earlyRift button.
    /// </summary>
    private readonly Button[] _riftRanks = new Button[10];
    private readonly MenuChoiceFrame[] _riftRankFrames = new MenuChoiceFrame[10];
    private Button _earlyRift;
    private MenuChoiceFrame _earlyRiftFrame;
    private GameObject _riftSummary;
    private Button _riftSelect, _numberedFloors;
    private Text _riftSnapshotHeading, _riftDifficultyHeading, _riftBenefitsHeading;
    private Text _riftChoiceStatus, _riftObjective, _riftDifficulty, _riftBenefits, _riftWarm, _riftRequirements;
    /// <summary>
    /// Selected rift rank. 0 is the early T0 rift and 1..10 are the numbered tiers.
    /// </summary>
    private int _riftRank = 1;
    /// <summary>
    /// _riftMode is the user's choice, and _showRift is the effective mode after forced cases such
    /// as standing in a rift room. _contextChanged is set by ChangeContext and consumed by the next
    /// Update.
    /// </summary>
    private bool _riftMode, _showRift, _contextChanged;
    /// <summary>
    /// Message that was current when the selection last changed. While the incoming message still
    /// equals it, the message is suppressed, so a stale notice does not follow the player onto a
    /// new floor or tier.
    /// </summary>
    private string _contextMessage = "";
    private GameObject _mapSettings;
    private Text _mapSize, _mapOpacity, _resetReason;
    private Button _reset, _sizeDown, _sizeUp, _opacityDown, _opacityUp, _settingsButton, _settingsBack;
    /// <summary>
    /// CanvasGroup on the main panel. It is disabled while the settings overlay is open; the
    /// overlays set ignoreParentGroups so they stay usable.
    /// </summary>
    private CanvasGroup _menuInteraction;
    private GameObject _dismissalConfirmation;
    private Button _dismissal, _dismissalConfirm;
    private Text _dismissalReason;
    private Text _difficultyInfo;
    private readonly Button[] _difficultyButtons = new Button[4];
    /// <summary>
    /// Cache for RefreshDifficulty. -2 never matches a real key, where -1 means the host value is
    /// unknown, so the first refresh always paints.
    /// </summary>
    private int _shownDifficulty = -2;
    private bool _shownDifficultyHost;
    /// <summary>
    /// Cache for RefreshMapSettings. -1 never equals a real setting value, so the first refresh
    /// always paints.
    /// </summary>
    private int _shownSize = -1, _shownOpacity = -1;
    private static readonly Color Gold = new(0.88f, 0.73f, 0.43f), Muted = new(0.69f, 0.69f, 0.79f),
                                  Ink = new(0.045f, 0.047f, 0.08f, 0.98f);
    /// <summary>
    /// Builds every control in a 1184×936 panel space with top-left coordinates and y growing
    /// downward. close, reset and cancelPreparation are only invoked from button clicks, never
    /// during construction.
    /// </summary>
    public BeyondMenuView(Transform parent, Action<int> start, Action close, Action reset, Action cancelPreparation)
    {
        _start = start; _root = (RectTransform)parent;
        // The right-middle pivot matches the anchoring Update applies, so scaling shrinks the
        // panel toward the screen's right edge.
        _panel=Box(parent,"Beyond menu",0,0,1184,936,Ink); ((RectTransform)_panel.transform).pivot=new Vector2(1,.5f); Border(_panel);
        var sigil = new GameObject("Celestial seal", typeof(RectTransform), typeof(CelestialSigil));
        sigil.transform.SetParent(_panel.transform, false);
        var rect = (RectTransform)sigil.transform; rect.anchorMax = rect.anchorMin = new Vector2(.5f,.5f); rect.anchoredPosition = new Vector2(-160,20); rect.sizeDelta = new Vector2(700,700);
        // The seal is decoration only; raycastTarget is off so it does not swallow clicks meant
        // for the buttons drawn over it.
        sigil.GetComponent<CelestialSigil>().color = new Color(.6f,.4f,.85f,.08f); sigil.GetComponent<CelestialSigil>().raycastTarget = false;
        Label(_panel.transform,L.Text("B E Y O N D"),27,20,760,56,46,Gold,true);
        Label(_panel.transform,L.Text("THE VEIL BETWEEN WORLDS"),30,78,760,25,17,Muted);
        ButtonAt(_panel.transform,L.Text("Close"),1020,28,136,42,close);
        // Ignored while the reset dialog is open. If the plugin, runtime or client is missing, the
        // click does nothing.
        _activeProphecies = ButtonAt(_panel.transform, L.Text("Active Prophecies"), 808, 78, 352, 34,
            () => { if (!_confirmation.activeSelf) BeyondPlugin.Instance?.Runtime?.Client?.OpenActiveProphecies(); });
        // Runs before the floor section is built, because it creates the settings controls,
        // including _reset, that every Update refers to.
        BuildMapSettings();

        var floors=Box(_panel.transform,"Challenge floors",24,124,760,772,new Color(.08f,.08f,.13f,.86f));Border(floors);
        Label(floors.transform,L.Text("CHALLENGE FLOORS"),18,14,475,35,28,Gold,true);
        _bossProgress=Label(floors.transform,L.Text("Waiting for character progression…"),18,51,720,44,16,Muted);
        // Grid position uses column i/7 and row i%7. For example, floor 15 goes to column 2 (x =
        // 18 + 2·244 = 506) and row 1 (y = 100 + 48 = 148). The loop copies i into floor so each
        // lambda keeps its own index. Picking a floor leaves rift mode and marks a context change.
        for(int i=0;i<=20;i++){int floor=i;_floors[i]=ButtonAt(floors.transform,L.Format("{0} [{1}]", L.Text(FloorCatalog.Name(i)), i),18+i/7*244,100+i%7*48,234,42,()=>{_floor=floor;_riftMode=false;ChangeContext();});var text=_floors[i].GetComponentInChildren<Text>();_floorLabels[i]=text;text.resizeTextForBestFit=true;text.resizeTextMinSize=14;text.resizeTextMaxSize=20;_floorFrames[i]=MenuChoiceFrame.Attach(_floors[i]);}
        _title=Label(floors.transform,"",18,440,720,36,28,Gold,true);
        var cost=Box(floors.transform,"Entry cost",18,486,238,212,new Color(.11f,.10f,.14f,.96f));Border(cost);_costHeading = Label(cost.transform,L.Text("ENTRY COST"),12,10,214,28,20,Gold);
        _cost=Label(cost.transform,"",12,44,214,30,20,Color.white);_funding=Explanation(cost.transform,"",12,83,214,58);_entryNote=Explanation(cost.transform,L.Text("(Only the opener pays;\nfriends enter free.)"),12,150,214,52);
        var reward=Box(floors.transform,"Rewards",268,486,472,212,new Color(.08f,.12f,.14f,.96f));Border(reward);Label(reward.transform,L.Text("REWARDS"),12,10,448,28,20,new Color(.55f,.83f,.75f));
        _reward=Label(reward.transform,"",12,40,448,28,20,Color.white);_rewardHint=Explanation(reward.transform,"",12,70,448,26);
        _dropLeft=Label(reward.transform,"",12,98,218,106,18,Color.white);_dropRight=Label(reward.transform,"",242,98,218,106,18,Color.white);
        // Both drop columns shrink text to fit between 15 and 18 pt. Their raycastTarget is
        // switched on so the attached UITooltip can receive hover; PaintFloor decides whether the
        // tooltip is enabled.
        foreach(var drop in new[]{_dropLeft,_dropRight}){drop.resizeTextForBestFit=true;drop.resizeTextMinSize=15;drop.resizeTextMaxSize=18;drop.raycastTarget=true;drop.gameObject.AddComponent<UITooltip>();}
        _feedback=Explanation(floors.transform,"",18,712,405,50);
        // In rift mode with the player inside a rift marker, the button means leave, so that path
        // skips the _canAct check. Otherwise the click needs _canAct and no open reset dialog, and
        // then either starts a rift at _riftRank or passes _floor to the start action.
        _open=ButtonAt(floors.transform,L.Text("Open portal"),455,714,285,48,() => {
            if (_showRift && BeyondPlugin.Instance?.RiftWalk?.HasMarker == true
                && !_confirmation.activeSelf) { BeyondPlugin.Instance?.Runtime?.Client?.LeaveEndlessRift(); return; }
            if (!_canAct || _confirmation.activeSelf) return;
            if (_showRift) BeyondPlugin.Instance?.Runtime?.Client?.StartRift(_riftRank); else _start(_floor); });
        _openLabel = _open.GetComponentInChildren<Text>();
        // Shares the feedback row; PaintFloor and PaintRift show either this button or the
        // feedback text, never both.
        _cancelPreparation=ButtonAt(floors.transform,L.Text("Cancel preparation"),18,714,405,48,() => {
            if (_showRift) BeyondPlugin.Instance?.Runtime?.Client?.CancelRiftPreparation(); else cancelPreparation(); });
        _cancelPreparation.gameObject.SetActive(false);

        var records=Box(_panel.transform,"Character records",808,124,352,340,new Color(.09f,.08f,.15f,.96f));Border(records);
        Label(records.transform,L.Text("YOUR RECORDS"),18,17,316,35,28,Gold,true);_status=Label(records.transform,"",18,64,316,140,22,Color.white);Explanation(records.transform,L.Text("(Named targets on Floors 15–20;\nyou must deliver the final hit.)"),18,208,316,42);
        _bank=Label(records.transform,"",18,256,316,54,22,Gold);_since=Explanation(records.transform,"",18,312,316,24);
        // Called after the floor buttons exist because the rift summary box is parented to the
        // floors box and must come later among its siblings to draw over the floor grid area.
        BuildRiftMenu(floors.transform);
        // ChangeContext runs before travel so the next Update treats the message current at that
        // moment as old context.
        _trader=ButtonAt(_panel.transform,L.Text("Trader · complete Trial"),826,850,316,38,()=>{if(_confirmation.activeSelf)return;ChangeContext();BeyondPlugin.Instance?.Runtime?.Client?.TravelToTrader();});
        _traderLabel=_trader.GetComponentInChildren<Text>();_traderLabel.resizeTextForBestFit=true;_traderLabel.resizeTextMinSize=16;_traderLabel.resizeTextMaxSize=21;
        var policy=Label(_panel.transform,L.Text("New visits: solo clear profit for each eligible player, downed included. Payer's entry returns once within their payout."),28,902,1128,28,17,Muted);policy.horizontalOverflow=HorizontalWrapMode.Wrap;policy.resizeTextForBestFit=true;policy.resizeTextMinSize=15;policy.resizeTextMaxSize=17;
        // ignoreParentGroups keeps the dialog clickable while the settings overlay has disabled
        // the main panel's CanvasGroup.
        _confirmation=Box(_panel.transform,"Confirm progress reset",240,190,700,550,Ink);Border(_confirmation);_confirmation.AddComponent<CanvasGroup>().ignoreParentGroups=true;
        Label(_confirmation.transform,L.Text("WIPE ALL BEYOND PROGRESS?"),28,26,644,45,30,Gold,true);
        Label(_confirmation.transform,L.Text("For this character across all worlds:\n\n• Floor progress\n• Atlas points and allocations\n• Rift tiers\n• Statistics\n• Beyond coin bank\n• Prophecy Favor, lifetime and progress"),28,88,644,290,24,Color.white);
        Label(_confirmation.transform,L.Text("Carried coins and items stay. There is no in-game undo."),28,391,644,44,20,Muted);
        // First step of a two-step reset: it swaps itself for the final button at the same spot
        // and moves UI focus there. Both steps re-check _canReset at click time.
        _confirm=ButtonAt(_confirmation.transform,L.Text("Reset"),365,461,300,52,()=>{if(_canReset){_confirm.gameObject.SetActive(false);_finalConfirm.gameObject.SetActive(true);UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_finalConfirm.gameObject);}});
        // The dialog is closed before reset() runs.
        _finalConfirm=ButtonAt(_confirmation.transform,L.Text("Confirm wipe"),365,461,300,52,()=>{if(_canReset){SetResetConfirmation(false);reset();}});
        _finalConfirm.gameObject.SetActive(false);
        ButtonAt(_confirmation.transform,L.Text("Cancel"),30,461,280,52,()=>SetResetConfirmation(false));_confirmation.SetActive(false);
        // Everything starts hidden; the first Update with show true activates the panel.
        _panel.SetActive(false);
    }
    /// <summary>
    /// Creates an Image box anchored and pivoted at the parent's top-left; the y argument is
    /// negated so callers can pass downward offsets.
    /// </summary>
    private static GameObject Box(Transform parent,string name,float x,float y,float w,float h,Color color){var go=new GameObject(name,typeof(RectTransform),typeof(Image));go.transform.SetParent(parent,false);var r=(RectTransform)go.transform;r.pivot=new Vector2(0,1);r.anchorMax=r.anchorMin=new Vector2(0,1);r.anchoredPosition=new Vector2(x,-y);r.sizeDelta=new Vector2(w,h);go.GetComponent<Image>().color=color;return go;}
    /// <summary>
    /// Adds the gold outline used on every box and dialog in the menu.
    /// </summary>
    private static void Border(GameObject go){var outline=go.AddComponent<Outline>();outline.effectColor=new Color(.64f,.49f,.25f,.75f);outline.effectDistance=new Vector2(1,-1);}
    /// <summary>
    /// Creates the text through Jotunn's GUIManager with the Norse font when norse is true. The
    /// text is bound to the localization layer through L.Bind, and rich text and raycasts are off.
    /// </summary>
    private static Text Label(Transform parent,string value,float x,float y,float w,float h,int size,Color color,bool norse=false){var gui=GUIManager.Instance;var t=gui.CreateText(L.Resolve(value),parent,new Vector2(0,1),new Vector2(0,1),Vector2.zero,norse?gui.NorseBold:gui.AveriaSerifBold,size,color,false,Color.black,w,h,false).GetComponent<Text>();t.rectTransform.pivot=new Vector2(0,1);t.rectTransform.anchoredPosition=new Vector2(x,-y);t.alignment=TextAnchor.UpperLeft;t.raycastTarget=false;t.supportRichText=false;L.Bind(t,value);return t;}
    /// <summary>
    /// A Label at 16 pt in the shared info colour, with BeyondInfoStyle applied on top.
    /// </summary>
    private static Text Explanation(Transform parent,string value,float x,float y,float w,float h){var t=Label(parent,L.Resolve(value),x,y,w,h,16,BeyondInfoStyle.Color);BeyondInfoStyle.Apply(t);return t;}
    /// <summary>
    /// Creates a styled 21 pt button at top-left coordinates, binds its label for localization,
    /// adds the menu visuals and press sound, and wires the click to action.
    /// </summary>
    private static UnityEngine.UI.Button ButtonAt(Transform parent,string text,float x,float y,float w,float h,Action action){var gui=GUIManager.Instance;var b=gui.CreateButton(L.Resolve(text),parent,new Vector2(0,1),new Vector2(0,1),Vector2.zero,w,h).GetComponent<UnityEngine.UI.Button>();var rect=(RectTransform)b.transform; rect.pivot=new Vector2(0,1); rect.anchoredPosition=new Vector2(x,-y);gui.ApplyButtonStyle(b,21);L.Bind(b.GetComponentInChildren<Text>(),text);MythicMenuVisuals.Button(b);MenuPressSound.Install(b);b.onClick.AddListener(()=>action());return b;}
    /// <summary>
    /// Puts back the inventory panel visibility and the CanvasGroup values captured by
    /// SyncNativePanels, then clears every reference so the next sync captures fresh state. If no
    /// inventory was captured, only the equipment group part runs.
    /// </summary>
    private void RestoreNativePanels()
    {
        if(_inventory!=null)
        {
            if(_inventory.m_crafting!=null)_inventory.m_crafting.gameObject.SetActive(_craftingVisible);
            if(_inventory.m_info!=null)_inventory.m_info.gameObject.SetActive(_infoVisible);
            if(_inventory.m_infoPanel!=null)_inventory.m_infoPanel.gameObject.SetActive(_infoPanelVisible);
        }
        if(_equipmentGroup!=null)
        {
            _equipmentGroup.alpha=_equipmentAlpha;_equipmentGroup.interactable=_equipmentInteractable;_equipmentGroup.blocksRaycasts=_equipmentRaycasts;
            // Only a group this view added is destroyed; a group that already existed keeps its
            // restored values.
            if(_ownsEquipmentGroup)UnityEngine.Object.Destroy(_equipmentGroup);
        }
        _equipment=null;_equipmentGroup=null;_ownsEquipmentGroup=false;_inventory=null;
    }
    /// <summary>
    /// Called on every shown Update. If the InventoryGui instance differs from the one captured,
    /// the old one is restored and the new one's panel visibility is recorded before anything is
    /// hidden. The panels are hidden again on every call, so any re-activation between frames is
    /// undone on the next Update.
    /// </summary>
    private void SyncNativePanels()
    {
        InventoryGui current=InventoryGui.instance;
        if(current!=_inventory)
        {
            RestoreNativePanels();_inventory=current;
            if(_inventory==null)return;
            _craftingVisible=_inventory.m_crafting!=null&&_inventory.m_crafting.gameObject.activeSelf;
            _infoVisible=_inventory.m_info!=null&&_inventory.m_info.gameObject.activeSelf;
            _infoPanelVisible=_inventory.m_infoPanel!=null&&_inventory.m_infoPanel.gameObject.activeSelf;
        }
        if(_inventory==null)return;
        if(_inventory.m_crafting!=null)_inventory.m_crafting.gameObject.SetActive(false);
        if(_inventory.m_info!=null)_inventory.m_info.gameObject.SetActive(false);
        if(_inventory.m_infoPanel!=null)_inventory.m_infoPanel.gameObject.SetActive(false);
        // The equipment panel is looked up by name under the crafting panel's parent only while
        // none is cached, so the search happens once per inventory instance.
        if(_equipment==null&&_inventory.m_crafting!=null&&_inventory.m_crafting.parent!=null)
        {
            var found=_inventory.m_crafting.parent.Find("Valheiman equipment");
            if(found!=null)
            {
                _equipment=found.gameObject;_equipmentGroup=_equipment.GetComponent<CanvasGroup>();
                // A CanvasGroup is added when missing so the panel can be hidden through alpha and
                // raycasts without deactivating its GameObject.
                _ownsEquipmentGroup=_equipmentGroup==null;if(_ownsEquipmentGroup)_equipmentGroup=_equipment.AddComponent<CanvasGroup>();
                _equipmentAlpha=_equipmentGroup.alpha;_equipmentInteractable=_equipmentGroup.interactable;_equipmentRaycasts=_equipmentGroup.blocksRaycasts;
            }
        }
        // Hides through alpha, interactable and blocksRaycasts rather than SetActive, so
        // RestoreNativePanels can put back exactly the captured values.
        if(_equipmentGroup!=null){_equipmentGroup.alpha=0;_equipmentGroup.interactable=false;_equipmentGroup.blocksRaycasts=false;}
    }
    /// <summary>
    /// Clearing _lastEntryDiagnostic makes the first diagnostic after reopening log even if it
    /// equals the last one. Also closes both dialogs and the settings overlay and hands the
    /// inventory panels back.
    /// </summary>
    public void Hide(){_active=false;_lastEntryDiagnostic="";if(_panel!=null)_panel.SetActive(false);if(_confirmation!=null)_confirmation.SetActive(false);HideMapSettings();RestoreNativePanels();}
    /// <summary>
    /// Main refresh, meant to be called repeatedly. show false hides once. message is a notice to
    /// show, preparing marks local floor preparation, and readOnly turns the menu into information
    /// only. Does nothing after Dispose.
    /// </summary>
    public void Update(bool show,TrialState state,string message,bool preparing,bool readOnly)
    {
        if(_disposed||_panel==null||_root==null)return;
        if(!show){if(_active)Hide();return;}
        _active=true;_panel.SetActive(true);SyncNativePanels();
        var languageChanged=_languageRevision!=L.Revision;
        _languageRevision=L.Revision;
        if(languageChanged)
            for(int floor=0;floor<_floors.Length;floor++)
                _floorLabels[floor].text=L.Format("{0} [{1}]",L.Text(FloorCatalog.Name(floor)),floor);
        var numberFormat=CultureInfo.CurrentCulture.NumberFormat;
        // A writable NumberFormatInfo can change in place, so it counts as changed on every call
        // and forces the numeric texts to rebuild. A read-only one counts as changed only when the
        // instance is different.
        bool numbersChanged=!ReferenceEquals(_numberFormat,numberFormat)||!numberFormat.IsReadOnly;
        _numberFormat=numberFormat;
        RefreshMapSettings();
        // Vertical fit: (height − 48) / 936, capped at 1.5. For a root 1080 units tall this is
        // 1032/936 ≈ 1.10. By default the left limit is 32 units in from the root's left edge.
        var available=_root.rect;float scale=Mathf.Min(1.5f,(available.height-48)/936);float left=available.xMin+32;
        // When the inventory is visible, the left limit moves past the rightmost corner of the
        // player inventory panel plus a scaled 32-unit gap, so the menu never overlaps it.
        if(_inventory!=null&&_inventory.m_player!=null&&InventoryGui.IsVisible()){_inventory.m_player.GetWorldCorners(_corners);left=available.xMin;foreach(var point in _corners)left=Mathf.Max(left,_root.InverseTransformPoint(point).x);left+=32*scale;}
        // The final scale is the smaller of the height fit and (xMax − 24 − left) / 1184, never
        // below 0.1. For example, with xMax 960 and left −165 the width fit is 1101/1184 ≈ 0.93,
        // which wins over 1.10. The panel sits 24 units in from the right edge.
        float width=Mathf.Min(scale,Mathf.Max(.1f,(available.xMax-24-left)/1184));var panelRect=(RectTransform)_panel.transform;panelRect.anchorMax=panelRect.anchorMin=new Vector2(1,.5f);panelRect.anchoredPosition=new Vector2(-24,0);panelRect.localScale=Vector3.one*width;
        // On entering read-only mode the user's pick is saved, and on leaving it is restored,
        // because read-only mode overwrites _floor below.
        if(readOnly&&!_readOnly)_browseFloor=_floor;
        if(!readOnly&&_readOnly)_floor=_browseFloor;
        _readOnly=readOnly;
        // Floors up to best+1 may be chosen, so allowed = best + 2 clamped to 1..21. With no clear
        // (best −1) only floor 0 shows; with best 5, floors 0–6 show.
        int best=state?.best??-1,allowed=Mathf.Clamp(best+2,1,21);
        var realm=BeyondPlugin.Instance?.Runtime?.Realm;bool returningLegacyRealm=readOnly&&(realm?.Inside==true||realm?.HasMarker==true);
        var rift=BeyondPlugin.Instance?.RiftWalk;
        // A mapped rift means the shared hub has arrived and the client reports it can launch. In
        // that case rift-room presence does not force rift mode, and membership does not block
        // _canAct.
        bool mappedRift=state != null
            && state.sharedHub && state.hubArrived && BeyondPlugin.Instance?.Runtime?.Client?.HubCanLaunch == true;
        bool riftRoom=!mappedRift && (rift?.HasMarker==true || rift?.BusyLocal==true);
        // Rift mode is forced while a rift marker exists or rift work is busy locally, and is
        // otherwise the user's choice outside read-only mode. A mode change resets _rewardFloor so
        // the floor drop list is rebuilt after PaintRift overwrote those labels.
        bool nextShowRift=riftRoom || (_riftMode && !readOnly);
        if(_showRift!=nextShowRift) _rewardFloor=-1;
        _showRift=nextShowRift;
        // Consumes a pending context change: the message current now becomes context and is
        // blanked for as long as it stays the same.
        if(_contextChanged){_contextMessage=message;_contextChanged=false;}
        if(message==_contextMessage)message="";
        // In plain read-only mode the shown floor is forced to the completed floor, clamped to
        // 0..20. Otherwise a selection that is no longer allowed, such as after a reset, falls
        // back to floor 0.
        if(readOnly&&!returningLegacyRealm&&!riftRoom)
            _floor=Mathf.Clamp(state?.completedFloor??0,0,20);
        else if(_floor>=allowed)_floor=0;
        bool busy=preparing || state?.preparation.Length>0 || state?.paymentPending==true || state?.commercePending==true || realm?.BusyLocal==true
            || rift?.BusyLocal==true;
        // state.bankBlocked and state.membership are only read after characterReady == true, which
        // already requires state to be non-null.
        _canAct=!readOnly && state?.characterReady==true && !state.bankBlocked && (state.membership==0
            || mappedRift) && !busy;
        // A missing client gives the waiting text, so reset stays unavailable. Only an empty
        // reason string enables reset. RefreshDismissal applies the same rule to the dismissal
        // controls on every shown Update.
        string reason=BeyondPlugin.Instance?.Runtime?.Client?.FullResetBlockReason ?? L.Text("Waiting for your character and host.");_canReset=reason.Length==0;RefreshDismissal();
        _reset.interactable=_canReset && !_confirmation.activeSelf;
        _resetReason.text=_canReset?L.Text("Clears this character's Beyond progress across all worlds.\nCarried coins and items stay. Two confirmations required."):L.Resolve(reason);
        _confirm.interactable=_finalConfirm.interactable=_canReset;
        // Disabled while the reset dialog is open or until the client reports prophecy status as
        // ready; a missing client counts as not ready.
        _activeProphecies.interactable = !_confirmation.activeSelf && (BeyondPlugin.Instance?.Runtime?.Client?.ProphecyStatusReady ?? false);
        // In floor mode a button shows when its floor is allowed, or when read-only mode forces
        // that floor. The frame's first flag is true when the character is ready, the floor is
        // within best+1 and boss progression allows it. The second flag marks the current
        // selection.
        for(int i=0;i<21;i++){_floors[i].gameObject.SetActive(!_showRift && (i<allowed || (readOnly&&!returningLegacyRealm&&i==_floor)));_floors[i].interactable=!readOnly&&!busy&&!_confirmation.activeSelf;bool locked=state!=null&&state.characterReady&&i<=best+1&&ServerBossProgression.AllowsFloor(state.LocalBossTier,i,state.lockFloorsBehindBossProgression);_floorFrames[i].SetState(locked,!_showRift&&!returningLegacyRealm&&i==_floor);}
        int balance=state?.bankBalance??0;int carried=Player.m_localPlayer==null?0:PovAdapter.Coins(Player.m_localPlayer);
        int bossTier=state?.LocalBossTier??0;int lastFloor=ServerBossProgression.HighestFloor(bossTier);
        // A null state counts as boss locks on, matching the != false checks used elsewhere.
        var bossKey=(state != null, bossTier, state?.lockFloorsBehindBossProgression != false, _languageRevision);
        if(_bossTextKey is not {} knownBoss || !knownBoss.Equals(bossKey))
            {_bossProgress.text=state==null?L.Text("Waiting for character progression…"):L.Format("Your bosses: {0} · {1}",bossTier==0?L.Text("none defeated"):L.Text(ServerBossProgression.BossName(bossTier)),L.Format("{0}\nHost can disable boss locks in config: 00 - General.",state.lockFloorsBehindBossProgression?L.Text("Boss locks on"):L.Text("Boss locks off; completion still required")));_bossTextKey=bossKey;}
        // The trader floor is the direct-visit floor for best, capped at the highest floor the
        // boss tier reaches. Cost is that floor times the entry rate, default 50; floor 4 costs
        // 200, and negative floors cost 0.
        int traderFloor=Math.Min(ShopAccess.DirectVisitFloor(best),lastFloor);
        int traderCost=Math.Max(0,traderFloor)*(state?.entryRate??50);
        bool invisibleBoss=state?.hubEntryPending==true;
        // A pending hub entry turns the button into a cancel that stays usable apart from the
        // dialog check. Otherwise travel needs _canAct, no membership, a floor of at least 1, no
        // bank transaction, no gate for the player, and enough coins. Balance is widened to long
        // so that balance + carried cannot overflow.
        _trader.interactable=!_confirmation.activeSelf&&(invisibleBoss||(_canAct&&state?.membership==0&&traderFloor>=1&&state.bankTransaction.Length==0&&!state.gateForYou&&!((long)balance+carried<traderCost)));
        var traderKey=(invisibleBoss, traderFloor, traderCost, _languageRevision);
        // Label order: a pending hub entry shows the cancel text; floor below 0 asks to complete
        // the Trial; floor 0 asks to defeat Eikthyr; otherwise the coin cost is shown.
        if((_traderTextKey is not {} knownTrader || !knownTrader.Equals(traderKey))||numbersChanged)
            {_traderLabel.text=invisibleBoss?L.Text("Cancel trader travel"):traderFloor<0?L.Text("Trader · complete Trial"):traderFloor==0?L.Text("Trader · defeat Eikthyr"):L.Format("Travel to trader · {0} coins",traderCost.ToString("N0"));_traderTextKey=traderKey;}
        // The rift choice column is painted in both modes; only the summary box and the main
        // branch depend on _showRift.
        PaintRiftChoice(state,rift,best,busy,readOnly);
        _riftSummary.SetActive(_showRift);
        if(_showRift)PaintRift(state,rift,message,balance,carried,best,readOnly);else PaintFloor(state,message,preparing,readOnly,returningLegacyRealm,busy,best,balance,carried);
        // At most one diagnostic every five unscaled seconds, and only in floor mode, so the log
        // stays readable while the menu repaints every frame.
        if(!_showRift&&Time.unscaledTime>=_nextEntryDiagnostic)
        {
            _nextEntryDiagnostic=Time.unscaledTime+5f;
            string diagnostic="floor="+_floor+"; open="+_open.interactable+"; trader="+_trader.interactable+
                "; canAct="+_canAct+"; readOnly="+readOnly+"; preparing="+preparing+"; busy="+busy+
                "; state="+(state!=null)+"; characterReady="+state?.characterReady+"; bankBlocked="+state?.bankBlocked+
                "; membership="+state?.membership+"; floorPreparation="+(state?.preparation.Length>0)+
                "; payment="+state?.paymentPending+"; commerce="+state?.commercePending+
                "; gate="+state?.gateOpen+"; stoneBusy="+state?.stoneBusy+"; confirmation="+_confirmation.activeSelf+
                "; highestClear="+best+"; personalBossTier="+bossTier+"; reportedBossTier="+state?.characterBossTier+
                "; feedback="+EntryDiagnosticText.Clean(_feedback.text)+"; notice="+EntryDiagnosticText.Clean(state?.notice)+
                "; message="+EntryDiagnosticText.Clean(message);
            if(diagnostic!=_lastEntryDiagnostic){_lastEntryDiagnostic=diagnostic;UnityEngine.Debug.Log("Beyond entry menu: "+diagnostic);}
        }
        // Each text block is rebuilt only when its key changes, or when numbersChanged for blocks
        // that format numbers, to avoid rebuilding strings every frame.
        var recordsKey=(best,state?.deaths??0,state?.bossKills??0,_languageRevision);
        if(_recordsTextKey is not {} knownRecords||!knownRecords.Equals(recordsKey)||numbersChanged)
            {_status.text=L.Format("Highest clear\n{0}\n\nBeyond deaths: {1}\nBoss killing blows: {2}",best<0?L.Text("None yet"):L.Format("{0} [{1}]",L.Text(FloorCatalog.Name(best)),best),state?.deaths??0,state?.bossKills??0);_recordsTextKey=recordsKey;}
        var bankKey=(balance,carried,_languageRevision);
        if(_bankTextKey is not {} knownBank||!knownBank.Equals(bankKey)||numbersChanged)
            {_bank.text=L.Format("Bank: {0} coins\nCarried: {1}",balance.ToString("N0"),carried.ToString("N0"));_bankTextKey=bankKey;}
        string since=state?.trackingSince??"";
        var sinceKey=(since,_languageRevision);
        if(_sinceTextKey is not {} knownSince||!knownSince.Equals(sinceKey))
            {_since.text=L.Format("(Since {0})",state!=null&&state.trackingSince.Length>0?state.trackingSince:L.Text("tracking began"));_sinceTextKey=sinceKey;}
        // Closes the reset dialog when reset becomes blocked while it is open.
        if(!_canReset&&_confirmation.activeSelf)SetResetConfirmation(false);
    }
    /// <summary>
    /// Paints the floor branch for _floor. inShared is the legacy-realm return case from Update.
    /// The default entry rate is 50 and the default reward rate 100, so floor 6 costs 300 and pays
    /// 600 while floor 0 pays the trial reward (default 200).
    /// </summary>
    private void PaintFloor(TrialState state,string message,bool preparing,bool readOnly,bool inShared,bool busy,int best,int balance,int carried)
    {
        int cost=_floor*(state?.entryRate??50);
        int reward=_floor==0?(state?.trialReward??200):_floor*(state?.rewardRate??100);
        // When a run exists and its completed floor is the selected one, the real pool, reward
        // rule and clear fee replace the estimates.
        bool observedShared=state!=null&&!string.IsNullOrEmpty(state.run)&&state.completedFloor==_floor;
        if(observedShared)reward=state.pool;
        // Rule 2 is opener profit, rule 1 is full gold for each eligible player, and rule 0 is
        // neither. Without an observed run the menu assumes rule 2.
        int rule=observedShared?state.sharedRewardRule:2;bool shared=rule>0;bool opener=rule==2;
        bool feeKnown=!observedShared||(state.clearFeeKnown&&state.clearFee>=0);
        int settlementFee=observedShared?state.clearFee:cost;
        // Profit is the reward minus the fee, never below 0; for floor 6 estimated that is 600 −
        // 300 = 300 each. It stays 0 until an observed run reports a known non-negative fee.
        int openerProfit=feeKnown?Math.Max(0,reward-settlementFee):0;
        bool cleared=!inShared&&_floor<=best;
        bool unique=cleared&&FloorUniqueRewards.ForFloor(_floor).Count>0;
        // The bank pays first and the pockets cover the rest. With balance 120 and cost 300: 120
        // from the bank and 180 carried.
        int fromBank=Math.Min(balance,cost);int fromPockets=cost-fromBank;
        _title.text=inShared?L.Text("Recovering legacy realm visit"):L.Format("{0}{1} [{2}]",readOnly?L.Text("Active floor: "):"",L.Text(FloorCatalog.Name(_floor)),_floor);
        _cost.text=readOnly?L.Text("Information only"):cost==0?L.Text("Free"):L.Format("{0} coins",cost.ToString("N0"));
        _costHeading.text=readOnly?L.Text("CURRENT VISIT"):L.Text("ENTRY COST");
        _entryNote.text=readOnly?L.Text("(Travel and reset controls disabled.)"):L.Text("(Only the opener pays;\nfriends enter free.)");
        _funding.text=readOnly?L.Text("(Current visit; no actions available)"):cost==0?L.Text("(No payment required)"):L.Format("(Bank: {0}\nCarried: {1})",fromBank.ToString("N0"),fromPockets.ToString("N0"));
        // The drop list and tooltip are rebuilt only when floor, best or legacy mode changes,
        // because building them searches the inventory UI for a tooltip prefab.
        if(_rewardFloor!=_floor||_rewardBest!=best||_rewardShared!=inShared)
        {
            _rewardFloor=_floor;_rewardBest=best;_rewardShared=inShared;
            // Floors above the best clear show "???"; a legacy return shows one line in place of
            // the loot.
            _drops=inShared?new[]{L.Text("Returning to your saved entry position.")}:_floor>best?new[]{"???"}:RewardPreview.ForFloor(_floor);
            // Splits the list into two columns with the extra item on the left: five drops give
            // three left and two right.
            int half=(_drops.Length+1)/2;
            _dropLeft.text=string.Join("\n",_drops.Take(half).Select(n => "• "+L.Text(n)));
            _dropRight.text=string.Join("\n",_drops.Skip(half).Select(n => "• "+L.Text(n)));
            var uniqueTooltip=unique?L.Format("{0}\n\nEach assigned unique rolls independently at 25%. Other named loot follows normal PoV rules.",RewardPreview.GuaranteedSources(_floor)):"";
            // A prefab is borrowed from the first UITooltip under the inventory UI that has one.
            // The tooltip is enabled only when the floor has unique rewards and a prefab was
            // found.
            foreach(var drop in new[]{_dropLeft,_dropRight}){var tooltip=drop.GetComponent<UITooltip>();tooltip.enabled=false;if(tooltip.m_tooltipPrefab==null&&InventoryGui.instance!=null)tooltip.m_tooltipPrefab=InventoryGui.instance.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(t=>t.m_tooltipPrefab!=null)?.m_tooltipPrefab;tooltip.m_topic=unique?L.Text("Named unique chances"):"";tooltip.m_text=L.Format("{0}{1}",uniqueTooltip,unique?L.Text("\nPoV loot disable/group filters apply."):"");tooltip.enabled=unique&&tooltip.m_tooltipPrefab!=null;}
        }
        // The hint depends first on legacy return, then on the opener rule (fee unknown, zero fee,
        // or entry return), then on shared, unique, trial, cleared or uncleared floors.
        _rewardHint.text=inShared?L.Text("(No numbered-floor completion reward)"):opener?(!feeKnown?L.Text("(Profit awaits the confirmed entry fee; downed eligible.)"):(settlementFee==0?L.Text("(Eligible players get solo profit; downed included.)"):L.Text("(Payer's entry return is included in their payout.)"))):(shared?L.Text("(Eligible players get full gold; downed included.)"):unique?L.Text("(Named uniques: 25% each · PoV loot filters apply)"):_floor==0?L.Text("(Trial clear gold is shared among survivors)"):cleared?L.Text("(Entry return included; clear gold goes to surviving opener)"):L.Text("(Opener receives clear gold; complete this floor to reveal loot)"));
        _reward.text=inShared?L.Text("Legacy return recovery"):opener?(feeKnown?L.Format("{0} coin profit each → personal banks",openerProfit.ToString("N0")):L.Text("Clear profit → personal banks")):L.Format("{0}{1}",reward.ToString("N0"),shared?L.Text(" coins each → personal banks"):_floor==0?L.Text(" coins → shared bank rewards"):L.Text(" coins → surviving opener bank"));
        string bossLock=ServerBossProgression.LockedReason(state?.LocalBossTier??0,_floor,state?.lockFloorsBehindBossProgression!=false);
        // Opening needs _canAct, no boss lock reason, no open gate or busy stone, enough carried
        // coins after the bank share, and no reset dialog.
        _open.interactable=_canAct&&bossLock.Length==0&&state?.gateOpen!=true&&state?.stoneBusy!=true&&carried>=fromPockets&&!_confirmation.activeSelf;
        // While floor preparation runs, the cancel button takes the feedback row's place.
        bool showCancel=!readOnly && state?.preparation.Length>0;
        _cancelPreparation.gameObject.SetActive(showCancel);
        _cancelPreparation.interactable=showCancel&&!_confirmation.activeSelf;
        _feedback.gameObject.SetActive(!showCancel);
        _openLabel.text=readOnly?L.Text("Visit information"):showCancel?L.Text("Preparing portal…"):state?.paymentPending==true?L.Text("Opening portal…"):L.Text("Open portal");
        // The first matching case wins. Preparation and busy states come before account problems,
        // then the boss lock, the caller's message, gate and stone states, and missing coins; the
        // ready text shows only when nothing else applies.
        _feedback.text=readOnly?L.Text("Information only · Close to return to your visit."):preparing||state?.preparation.Length>0?L.Text("Preparing floor…"):busy?L.Text("Settling coin operation…"):state?.bankBlocked==true?L.Text("An item or coin operation needs recovery. Saved evidence is retained."):state?.characterReady!=true?L.Text("Loading saved character account…"):bossLock.Length>0?L.Resolve(bossLock):message.Length>0?L.Resolve(message):state?.gateOpen==true?L.Text("A portal is open. Use it or wait for admission to close."):state?.stoneBusy==true?L.Text("Another portal is preparing."):carried<fromPockets?L.Text("Not enough coins in bank + inventory."):L.Text("Portal beside you · friends enter free for 10s.\nReturn: your initial entry position.");
    }
    /// <summary>
    /// Safe to call twice. Destroys the panel in a finally block, so it is removed even if Hide
    /// throws.
    /// </summary>
    public void Dispose(){ if(_disposed)return;_disposed=true;try{Hide();}finally{if(_panel!=null)UnityEngine.Object.Destroy(_panel);} }
    /// <summary>
    /// Marks a selection change so the next Update treats the current message as old context. Also
    /// invalidates the drop cache and closes the reset dialog.
    /// </summary>
    private void ChangeContext(){_contextChanged=true;_rewardFloor=-1;_confirmation?.SetActive(false);}
    /// <summary>
    /// Builds the tier picker in the right column and the rift summary box parented to floors,
    /// placed over the floor grid area, which Update hides in rift mode.
    /// </summary>
    private void BuildRiftMenu(Transform floors)
    {
        var choice=Box(_panel.transform,"Astral Rifts",808,484,352,356,new Color(.065f,.075f,.14f,.96f));Border(choice);
        Label(choice.transform,L.Text("ASTRAL RIFTS"),18,20,316,42,31,Gold,true);
        _riftRequirements=Explanation(choice.transform,"",18,70,316,24);
        _earlyRift=ButtonAt(choice.transform,L.Text("Early · T0"),18,100,316,32,()=>{_riftRank=0;_riftMode=true;ChangeContext();});_earlyRiftFrame=MenuChoiceFrame.Attach(_earlyRift);
        for(int index=0;index<_riftRanks.Length;index++)
        {
            int rank=index+1;
            // Five tier buttons per row. Rank 7 (index 6) goes to row 1, column 1: x = 18 + 64 =
            // 82, y = 142 + 42 = 184. Each lambda keeps its own rank copy.
            var button=ButtonAt(choice.transform,L.Resolve(rank.ToString(CultureInfo.InvariantCulture)),18+index%5*64,142+index/5*42,60,34,()=>{_riftRank=rank;_riftMode=true;ChangeContext();});
            _riftRanks[index]=button;_riftRankFrames[index]=MenuChoiceFrame.Attach(button);
        }
        _riftChoiceStatus=Explanation(choice.transform,"",18,226,316,72);
        _riftSelect=ButtonAt(choice.transform,L.Text("Choose Astral Rift"),18,308,316,36,()=>{_riftMode=true;ChangeContext();});
        _riftSummary=Box(floors,"Rift run preview",18,100,722,336,new Color(.055f,.06f,.105f,.96f));Border(_riftSummary);
        _riftSnapshotHeading=Label(_riftSummary.transform,L.Text("RIFT SNAPSHOT"),16,12,490,34,24,Gold,true);_numberedFloors=ButtonAt(_riftSummary.transform,L.Text("Numbered floors"),510,8,196,38,()=>{_riftMode=false;ChangeContext();});
        _riftObjective=Label(_riftSummary.transform,"",16,59,690,61,18,Color.white);
        _riftDifficultyHeading=Label(_riftSummary.transform,L.Text("DIFFICULTY"),16,129,330,26,20,new Color(.9f,.64f,.53f),false);_riftBenefitsHeading=Label(_riftSummary.transform,L.Text("ATLAS BENEFITS"),369,129,337,26,20,new Color(.55f,.83f,.75f),false);
        _riftDifficulty=Label(_riftSummary.transform,"",16,160,330,119,18,Color.white);_riftBenefits=Label(_riftSummary.transform,"",369,160,337,119,16,Color.white);
        _riftWarm=Explanation(_riftSummary.transform,"",16,289,690,42);_riftSummary.SetActive(false);
    }
    /// <summary>
    /// Refreshes the tier buttons and status for both modes. highestTier comes from the character
    /// save and is 1 without a local player. Unlocked(rank) needs a ready character, the open rule
    /// for best and tier, and the boss rule.
    /// </summary>
    private void PaintRiftChoice(TrialState state,RiftWalkService rift,int best,bool busy,bool readOnly)
    {
        bool interactable=!readOnly&&!busy&&!_confirmation.activeSelf;
        int highestTier=Player.m_localPlayer==null?1:CharacterSave.Get(Player.m_localPlayer).HighestRiftTier;
        bool Unlocked(int rank)=>state?.characterReady==true&&ServerBossProgression.RiftCanOpen(best,highestTier,rank)
            &&ServerBossProgression.AllowsRift(state.LocalBossTier,rank,state.LocalYagluth,state.lockFloorsBehindBossProgression);
        // Without an active menu plan, an interactive selection is clamped to the highest unlocked
        // tier. T0 stays 0 because 0 is never above highestTier.
        if(interactable&&rift?.MenuPlan==null)_riftRank=Math.Min(_riftRank,highestTier);
        // An active plan's rank takes precedence over the local selection for what is highlighted
        // and described.
        int displayedRank=rift?.MenuPlan?.Request.Rank ?? _riftRank;
        bool early=RiftTierProfile.IsEarly(displayedRank);
        _riftRequirements.text = early
            ? (state?.lockFloorsBehindBossProgression != false ? L.Text("(All: personal Yagluth defeat.)") : L.Text("(Early access · boss locks off.)"))
            : (state?.lockFloorsBehindBossProgression != false ? L.Text("(All: defeat Kall · opener: Floor 14.)") : L.Text("(Opener: Floor 14 · boss locks off.)"));
        _earlyRift.interactable=interactable;_earlyRiftFrame.SetState(Unlocked(0),_showRift&&early);
        // Tier buttons above highestTier cannot be clicked. The frame's first flag shows whether
        // the tier is fully unlocked, and the second highlights the displayed rank in rift mode.
        for(int index=0;index<_riftRanks.Length;index++){_riftRanks[index].interactable=interactable&&index+1<=highestTier;_riftRankFrames[index].SetState(Unlocked(index+1),_showRift&&index+1==displayedRank);}
        _riftSelect.interactable=interactable&&!_showRift;_riftSelect.GetComponentInChildren<Text>().text=_showRift?L.Text("Astral Rift selected"):L.Text("Choose Astral Rift");_numberedFloors.interactable=interactable;
        // Status order: the Floor 14 rule for T1+, then the boss requirement, then a missing rift
        // service, then the early or tier summary.
        _riftChoiceStatus.text=!early&&!RiftRules.CanOpen(best)?L.Text("(T1+ unlocks after Floor 14.)"):!ServerBossProgression.AllowsRift(state?.LocalBossTier??0,displayedRank,state?.LocalYagluth??false,state?.lockFloorsBehindBossProgression!=false)?L.Format("(Defeat {0} with this character first.)",L.Text(ServerBossProgression.RiftBossRequirement(displayedRank))):rift==null?L.Text("(Rift service unavailable.)"):early?L.Text("(Mistlands difficulty · 2,000 coins.\nXP and early loot · no Atlas points.\nEscape freely; no reentry.)"):L.Format("(Unlocked through Tier {0} · 5,000–15,000 coins.\nClear 3 bosses in one Rift for the next tier.\nEscape freely; no reentry.)",highestTier);
    }
    /// <summary>
    /// Paints the rift branch into the shared labels. Headings are reset on every call because an
    /// earlier call may have set the empowered heading.
    /// </summary>
    private void PaintRift(TrialState state,RiftWalkService rift,string message,int balance,int carried,int best,bool readOnly)
    {
        _riftSnapshotHeading.text=L.Text("RIFT SNAPSHOT");_riftDifficultyHeading.text=L.Text("DIFFICULTY");_riftBenefitsHeading.text=L.Text("ATLAS BENEFITS");
        var empoweredPlan=rift?.MenuPlan;
        if(empoweredPlan?.Request.Empowered!=null)
            _riftSnapshotHeading.text=EmpoweredTabletRules.IsUber(empoweredPlan.Request.Empowered)
                ? L.Text("UBER EMPOWERED RIFT")
                : L.Text("EMPOWERED RIFT");
        int rank=empoweredPlan?.Request.Rank??_riftRank;bool early=RiftTierProfile.IsEarly(rank);_riftBenefitsHeading.text=early?L.Text("EARLY REWARDS"):L.Text("ATLAS BENEFITS");
        AtlasSnapshot snapshot=empoweredPlan?.Request.Atlas;int earned=-1;string atlasStatus="";
        if(Player.m_localPlayer!=null)
        {
            try
            {
                var atlasSave=AtlasCharacterSave.Get(Player.m_localPlayer);
                // Without a plan the reward rule defaults to 4. Rule 2 reads empowered earnings, 3
                // corrupted, 4 the normal earnings, and anything else the base earnings.
                int rewardRule=empoweredPlan?.Request.RewardRule??4;
                earned=rewardRule==2?atlasSave.EmpoweredEarned:(rewardRule==3?atlasSave.CorruptedEarned:(rewardRule==4?atlasSave.Earned:atlasSave.BaseEarned));
                snapshot=snapshot??atlasSave.Allocation;
                if(!early&&snapshot.IsLegacy)atlasStatus=L.Text("Open Atlas once to return all old-tree points before opening a Rift.");
            }
            catch(Exception)
            {
                atlasStatus=L.Text("Saved Atlas needs recovery before opening a Rift.");
            }
        }
        // Early rifts pass the snapshot through the T0 tier profile before its effects are read.
        if(early && snapshot!=null)snapshot=RiftTierProfile.ApplyAtlas(rank,snapshot);
        var effects=snapshot?.Effects;
        // preparing means rift work is busy and the player is not yet inside. Either state with an
        // unpaid menu counts as a walking test, which shows an entry price of 0.
        bool inside=rift?.HasMarker==true;bool preparing=rift?.BusyLocal==true && !inside;
        bool walkTest=(inside||preparing) && rift?.MenuPaid==false;bool cancelable=rift?.MenuCanCancel==true;
        int growth=empoweredPlan?.Request.BalanceRule ?? 1, entry=empoweredPlan?.Request.EntryRule ?? 1;
        // Without a plan the shared rule is 0 inside a rift and 2 (payer's entry back) outside.
        int sharedRule=empoweredPlan?.Request.SharedRewardRule ?? (inside?0:2);
        bool sharedFirstClear=sharedRule>0,payerFirstClear=sharedRule==2;
        int amount=walkTest?0:EntryPriceRules.RiftCoins(rank,growth,entry);
        int fromBank=Math.Min(balance,amount),fromPockets=amount-fromBank;
        int highestTier=Player.m_localPlayer==null?1:CharacterSave.Get(Player.m_localPlayer).HighestRiftTier;
        bool bossLock=ServerBossProgression.AllowsRift(state?.LocalBossTier??0,rank,state?.LocalYagluth??false,state?.lockFloorsBehindBossProgression!=false);
        // Opening also requires a non-legacy Atlas snapshot and no pending Atlas checkpoint, on
        // top of the same gate, stone and coin checks as floors.
        bool canOpen=_canAct&&rift!=null&&bossLock&&ServerBossProgression.RiftCanOpen(best,highestTier,rank)
            &&snapshot!=null&&!snapshot.IsLegacy
            &&!AtlasCharacterSave.CheckpointRequired
            &&state?.gateOpen!=true&&state?.stoneBusy!=true&&carried>=fromPockets&&!_confirmation.activeSelf;
        _title.text=early?(inside?L.Text("Active Early Rift · T0"):L.Text("Early Rift · T0")):L.Format("{0} · Tier {1}",inside?L.Text("Active Astral Rift"):L.Text("Astral Rift"),rank);
        _costHeading.text=inside?L.Text("CURRENT VISIT"):L.Text("ENTRY COST");
        _cost.text=walkTest?L.Text("Free walking test"):inside?L.Text("Paid attempt"):L.Format("{0} coins",amount.ToString("N0"));
        _funding.text=inside?L.Text("(Personal outdoor return retained.)"):L.Format("(Bank: {0}\nCarried: {1})",fromBank.ToString("N0"),fromPockets.ToString("N0"));
        _entryNote.text=L.Text("(Only the opener pays;\nfriends enter free.)");
        var live=inside?rift?.PlayState:null;
        // Tier multiplier 1 + 0.2·(rank − 1), fixed at 1 for early rifts. Rank 6 gives 2.0; with a
        // BossCoin fraction of 0.25 the total multiplier is 2.0 × 1.25 = 2.5.
        double tierBaseMultiplier=early?1:1+.2*(rank-1);
        double atlasCoin=(tierBaseMultiplier*(1+(effects?.Fraction(AtlasStat.BossCoin)??0)));
        // With growth rule 0 the boss coins are the base clear coins times that multiplier,
        // rounded and capped at 1,000,000. Otherwise they come from BalanceEconomyRules using the
        // entry price.
        int shownBoss=growth==0?(int)Math.Min(1000000,Math.Round(RiftTierProfile.BaseClearCoins(rank)*atlasCoin)):BalanceEconomyRules.SubsequentBossCoins(rank,amount,effects?.Fraction(AtlasStat.BossCoin)??0,entry);
        if(empoweredPlan?.Request.Empowered!=null)
            shownBoss=(int)Math.Min(1000000,Math.Round(shownBoss*EmpoweredTabletRewards.GoldMultiplier(empoweredPlan)));
        _reward.text=L.Format("{0}{1}",shownBoss.ToString("N0"),sharedFirstClear?L.Text(" + bounties each after first boss"):growth==0?L.Text(" per boss + bounties → shared bank rewards"):L.Text(" after first boss + bounties → shared bank"));
        _rewardHint.text=payerFirstClear?L.Text("(First boss: payer's entry back once; downed eligible.)"):sharedFirstClear?L.Format("(First boss: {0} gold each; downed eligible.)",amount.ToString("N0")):growth==0?L.Text("(First boss refunds entry once; each boss shares gold among its survivors.)"):L.Format("(First boss: {0} coins back to surviving opener. Later gold is shared.)",amount.ToString("N0"));
        // Atlas point limit by reward rule: 2 or 3 give 10, 4 the tier's Atlas limit, 0 gives 100,
        // and others the legacy tier limit.
        int limit=(empoweredPlan?.Request.RewardRule??4)switch{2 or 3=>10,4=>RiftTierProfile.AtlasPointLimit(rank),0=>100,_=>RiftTierProfile.LegacyAtlasPointLimit(rank)};
        _dropLeft.text=early ? L.Text("• Mistlands difficulty\n• Native kill XP\n• Early named loot\n• No Atlas points") : L.Format("{0}\n• Boss / elite unique rolls\n• Bosses: full unique pool",
            "• "+AtlasEarnings(earned,limit,rank,empoweredPlan?.Request.RewardRule??4));
        _dropRight.text=L.Text("• Trader after bosses\n• Mobs: no item drops\n• Keep gold on exit\n• No reentry");
        // A walking test overwrites the reward texts painted above, since it pays nothing.
        if(walkTest){_reward.text=L.Text("Exploration test · no rewards");_rewardHint.text=L.Text("(No fee, enemies, coins, Atlas points or trader.)");_dropLeft.text=L.Text("• Frozen Atlas layout\n• Rooms and routes only");_dropRight.text=L.Text("• Escape returns outdoors\n• Empty Rift resets");}
        // Rift mode never shows the floor tooltips. The tooltip text is left as it was; PaintFloor
        // rebuilds it after the mode switch.
        foreach(var drop in new[]{_dropLeft,_dropRight})drop.GetComponent<UITooltip>().enabled=false;
        // Objective text prefers live play state, then the preparation status, the walking test,
        // waiting inside, and finally the general description.
        _riftObjective.text=live!=null?L.Format("{0}\nBounty earned: {1} coins · living enemies: {2}",L.Resolve(live.objective),live.bounty.ToString("N0"),live.living):(preparing?L.Resolve(rift.Status):walkTest?L.Text("Exploration test · inspect the rooms and use escape to leave."):inside?L.Text("Waiting for the host's current objectives…"):L.Text("Fight onward through endless rooms. A boss about every tenth room\nopens a trader portal and pays eligible players. Others may keep going."));
        if(early)
        {
            _riftDifficulty.text=L.Text("Mistlands equipment reference\nFixed T0 difficulty throughout the run\nNative kill XP; no extra health XP\nNo Atlas effects or Bloodmist");
            _riftBenefits.text=L.Format("{0}\nMistlands-or-earlier named loot\nEarly trader and supply stock\nNo Atlas points",
                payerFirstClear?L.Format("First boss: entry back to payer only\nLater: {0} each + quarter bounties",shownBoss.ToString("N0")):sharedFirstClear?L.Format("First boss: {0} gold each\nLater: {1} each + quarter bounties",amount.ToString("N0"),shownBoss.ToString("N0")):growth==0?L.Text("1,500 gold per boss + quarter bounties"):L.Text("First boss: entry return only\nLater: 500 shared gold + quarter bounties"));
        }
        else if(effects!=null)
        {
            _riftDifficulty.text=L.Format("Floor {0} equivalent · host scaling\nAtlas HP +{1} · damage +{2}\nBoss HP +{3} · population +{4}\nPer 10 rooms: +{5} groups · +{6} elites\nTwo bosses: {7} · elite roll: {8}",RiftTierProgression.EquivalentFloor(rank).ToString("0.#",CultureInfo.InvariantCulture),Percent(effects,AtlasStat.MaxHealth),Percent(effects,AtlasStat.Damage),Percent(effects,AtlasStat.BossHealth),Percent(effects,AtlasStat.Population),effects[AtlasStat.TenRoomGroups]+effects[AtlasStat.TenRoomFirebomb],effects[AtlasStat.BossRoomElite],Percent(effects,AtlasStat.BossRooms),Percent(effects,AtlasStat.Elite));
            _riftBenefits.text=L.Format("Atlas: {0}/120 · {1}\nKill bounties: +{2}\nUnique / gem rate ×{3} + Atlas\nUnique stat rolls: {4}{5}\nExtra rare chance: {6}% · plus Atlas\nBoss uniques: full eligible pool",snapshot.Spent,L.Text(snapshot.Focus.ToString()),Percent(effects,AtlasStat.Bounty),RiftLootProgression.UniqueOpportunityMultiplier(rank).ToString("0.##",CultureInfo.InvariantCulture),RiftLootProgression.CombinedUniqueCandidates(rank,effects[AtlasStat.RareFind],false),effects[AtlasStat.BossUnique]>0?"–"+RiftLootProgression.CombinedUniqueCandidates(rank,effects[AtlasStat.RareFind],true):"",Math.Round(RiftLootProgression.RareBonusChance(rank)*100));
        }
        else _riftDifficulty.text=L.Resolve(_riftBenefits.text=L.Text("Saved Atlas unavailable."));
        // Until the room kit is warm, the warm status is shown and the fee is described as waiting
        // for readiness.
        _riftWarm.text=RiftRoomSessionCache.WarmReady?L.Text("(Room kit ready. Payment waits for room and party readiness. Full run modifiers: Rift map.)"):L.Format("{0}. Initial warm-up can take longer; no fee before support readiness.)","("+RiftRoomSessionCache.WarmStatus);
        // Leaving is always possible from inside; opening needs canOpen.
        _open.interactable=inside||canOpen;
        _openLabel.text=inside?L.Text("Leave Rift"):preparing?L.Text("Preparing Rift…"):state?.paymentPending==true?L.Text("Opening Rift…"):L.Text("Open Astral Rift");
        _cancelPreparation.gameObject.SetActive(cancelable);_cancelPreparation.interactable=cancelable && !_confirmation.activeSelf;_feedback.gameObject.SetActive(!cancelable);
        // The first matching case wins. Preparation and being inside come first, then Atlas
        // problems, tier and boss rules, read-only mode, account state, checkpoint, message, gate,
        // stone, and coins.
        _feedback.text=preparing?L.Text("Rift preparation continues with this menu closed."):inside?L.Text("Escape returns to your first outdoor entry. No reentry."):!string.IsNullOrEmpty(atlasStatus)?L.Resolve(atlasStatus):!early&&!RiftRules.CanOpen(best)?L.Text("Complete Floor 14 to unlock T1+ Astral Rifts."):(!ServerBossProgression.AllowsRift(state?.LocalBossTier??0,rank,state?.LocalYagluth??false,state?.lockFloorsBehindBossProgression!=false)?L.Format("Defeat {0} with this character before opening or joining this Rift.",L.Text(ServerBossProgression.RiftBossRequirement(rank))):(readOnly?L.Text("Information only · close to return to your visit."):state?.bankBlocked==true?L.Text("Coin operation needs recovery."):state?.characterReady!=true?L.Text("Loading saved character account…"):AtlasCharacterSave.CheckpointRequired?L.Text("Finish your saved Atlas checkpoint first."):!string.IsNullOrEmpty(message)?L.Resolve(message):state?.gateOpen==true?L.Text("A Beyond entrance is already open."):state?.stoneBusy==true?L.Text("Another Beyond entrance is preparing."):carried<fromPockets?L.Text("Not enough coins in bank + inventory."):L.Text("Friends: 10s entry · unused gate refunded.\nLoose items left in an empty Rift or shop are lost on reset.")));
    }
    /// <summary>
    /// Builds the Atlas line of the drop list. earned below 0 means unknown, so only the limit is
    /// shown. Reward rules 2 and 3 use the empowered labels, and the rest use the tier cap wording.
    /// </summary>
    private static string AtlasEarnings(int earned,int limit,int rank,int rewardRule)
    {
        bool empowered=rewardRule is 2 or 3;
        if(empowered)
        {
            string label=rewardRule==3?L.Text("Uber Atlas"):L.Text("Empowered Atlas");
            return earned<0?L.Format("{0}: limit {1}",label,limit):L.Format("{0}: {1}/{2} · {3}",label,earned,limit,earned<limit?L.Text("+1/boss"):L.Text("Maximum reached"));
        }
        // Past the tier cap, the next tier giving more points is earned/10 + 1. For example, rule
        // 4, earned 35, limit 30, rank 3 shows "cap 30" and "More points: T4+". At the overall
        // ceiling (120 for rule 4, otherwise 100) it says the maximum is reached.
        return earned<0?L.Format("Atlas: T{0} limit {1}",rank,limit):earned<limit
            ? L.Format("Atlas: {0}/{1} · +1/boss",earned,limit)
            : L.Format("Atlas: {0} · T{1} cap {2}{3}",earned,rank,limit,earned<(rewardRule==4?120:100)?L.Format("\n  More points: T{0}+",earned/10+1):L.Text("\n  Maximum reached"));
    }
    /// <summary>
    /// Invariant culture with up to two decimals: 12.5 becomes "12.5" and 3 becomes "3".
    /// </summary>
    private static string Number(double value)=>value.ToString("0.##",CultureInfo.InvariantCulture);
    /// <summary>
    /// Turns an effect fraction into a percent: 0.125 becomes "12.5%".
    /// </summary>
    private static string Percent(AtlasEffects effects,AtlasStat stat)=>Number(effects.Fraction(stat)*100)+"%";
    /// <summary>
    /// Builds the settings overlay and the transaction dismissal dialog as children of the panel.
    /// The overlay covers the whole 1184×936 area and ignores the parent CanvasGroup, which it
    /// disables while open.
    /// </summary>
    private void BuildMapSettings()
    {
        _menuInteraction = _panel.AddComponent<CanvasGroup>();
        // Opening settings closes the reset dialog, brings the overlay to the front, locks the
        // main menu and moves focus to Back. RefreshMapSettings is called after activation because
        // it skips while the overlay is inactive.
        _settingsButton = ButtonAt(_panel.transform, L.Text("Settings"), 850, 28, 156, 42, () =>
        {
            SetResetConfirmation(false);
            _mapSettings.SetActive(true); _mapSettings.transform.SetAsLastSibling();
            _menuInteraction.interactable = false;
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_settingsBack.gameObject);
            RefreshMapSettings();
        });
        _mapSettings = Box(_panel.transform, "Personal settings", 0, 0, 1184, 936, Ink);
        _mapSettings.AddComponent<CanvasGroup>().ignoreParentGroups = true;
        Border(_mapSettings);
        Label(_mapSettings.transform, L.Text("BEYOND SETTINGS"), 40, 30, 900, 56, 40, Gold, true);
        // Back reverses the Settings button: it hides the overlay, unlocks the main menu and
        // returns focus to Settings.
        _settingsBack = ButtonAt(_mapSettings.transform, L.Text("Back"), 1020, 28, 136, 42, () =>
        {
            _mapSettings.SetActive(false);
            _menuInteraction.interactable = true;
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_settingsButton.gameObject);
        });
        Label(_mapSettings.transform, L.Text("DIFFICULTY"), 120, 100, 850, 38, 28, Gold, true);
        var difficultyNames = new[] { L.Text("Normal"), L.Text("Hard"), L.Text("Hell"), L.Text("BEYOND") };
        for (int i = 0; i < _difficultyButtons.Length; i++)
        {
            // Button index 0..3 is cast directly to the preset, in the same order as the names
            // above.
            var preset = (BeyondDifficultyPreset)i;
            _difficultyButtons[i] = ButtonAt(_mapSettings.transform, difficultyNames[i], 120 + i * 238, 145, 220, 45,
                () => SelectDifficulty(preset));
        }
        _difficultyInfo = Label(_mapSettings.transform, "", 120, 198, 950, 56, 20, Muted);
        Label(_mapSettings.transform, L.Text("MINIMAP"), 120, 265, 850, 38, 28, Gold, true);
        Explanation(_mapSettings.transform, L.Text("(Rifts and numbered floors · saved automatically · no restart)"), 120, 305, 930, 30);
        _mapSize = Label(_mapSettings.transform, "", 120, 350, 530, 44, 28, Color.white);
        // Steps of 5 points; AdjustMapSetting clamps the result.
        _sizeDown = ButtonAt(_mapSettings.transform, "−", 700, 345, 100, 52, () => AdjustMapSetting(true, -5));
        _sizeUp = ButtonAt(_mapSettings.transform, "+", 820, 345, 100, 52, () => AdjustMapSetting(true, 5));
        _mapOpacity = Label(_mapSettings.transform, "", 120, 420, 530, 44, 28, Color.white);
        _opacityDown = ButtonAt(_mapSettings.transform, "−", 700, 415, 100, 52, () => AdjustMapSetting(false, -5));
        _opacityUp = ButtonAt(_mapSettings.transform, "+", 820, 415, 100, 52, () => AdjustMapSetting(false, 5));
        Explanation(_mapSettings.transform, L.Text("(Close the menu to see your changes. 0% opacity hides the minimap.\nFull overview appearance is unchanged. Screen limits may cap size.\nMap zoom controls change the ground shown, independently of panel size.)"), 120, 510, 930, 108);
        // Restores size and opacity to 100 and the visible span to 120. It does nothing when the
        // plugin settings are unavailable.
        ButtonAt(_mapSettings.transform, L.Text("Restore defaults"), 120, 630, 360, 48, () =>
        {
            var cfg = BeyondPlugin.Instance?.Settings;
            if (cfg == null) return;
            cfg.MinimapSize.Value = 100;
            cfg.MinimapOpacity.Value = 100;
            cfg.MinimapVisibleSpan.Value = 120f;
            RefreshMapSettings();
        });
        Label(_mapSettings.transform, L.Text("BEYOND PROGRESS"), 120, 700, 850, 40, 28, Gold, true);
        // Opens the reset dialog only when _canReset is true at click time.
        _reset = ButtonAt(_mapSettings.transform, L.Text("Reset progress"), 120, 750, 360, 48, () => {
            if(_canReset) SetResetConfirmation(true);});
        _resetReason=Label(_mapSettings.transform, "", 520, 740, 550, 70, 20, Muted);

        Label(_mapSettings.transform, L.Text("TRANSACTION RECOVERY"), 120, 820, 850, 32, 25, Gold, true);
        _dismissal = ButtonAt(_mapSettings.transform, L.Text("Dismiss transactions"), 120, 865, 360, 48,
            () => SetDismissalConfirmation(true));
        _dismissalReason = Label(_mapSettings.transform, "", 520, 853, 550, 70, 20, Muted);

        // Placed like the reset dialog, and it also ignores parent groups so it stays clickable
        // over the disabled overlay.
        _dismissalConfirmation = Box(_panel.transform, "Confirm transaction dismissal", 240, 190, 700, 550, Ink);
        Border(_dismissalConfirmation);
        _dismissalConfirmation.AddComponent<CanvasGroup>().ignoreParentGroups = true;
        Label(_dismissalConfirmation.transform, L.Text("DISMISS TRANSACTIONS?"), 28, 26, 644, 45, 30, Gold, true);
        Label(_dismissalConfirmation.transform, L.Text("Abandon this character's unfinished Beyond payments, rewards and item operations. Clear active transaction history and recovery buffers.\n\nUnfinished value can be LOST. DUPLICATES can occur. Nothing will be refunded or reissued. There is no in-game undo."), 28, 88, 644, 255, 24, Color.white);
        Label(_dismissalConfirmation.transform, L.Text("Current bank, items, progress and private storage stay. From the refuge, you return safely outside first. Loose floor/shop items can be lost on reset. Originals stay backed up locally."), 28, 355, 644, 95, 20, Muted);
        // Closes the dialog before asking the client to dismiss, so a failing call cannot leave it
        // open.
        _dismissalConfirm = ButtonAt(_dismissalConfirmation.transform, L.Text("Dismiss unfinished work"), 310, 470, 360, 52, () =>
        { SetDismissalConfirmation(false); BeyondPlugin.Instance?.Runtime?.Client?.DismissTransactions(); });
        ButtonAt(_dismissalConfirmation.transform, L.Text("Cancel"), 30, 470, 250, 52, () => SetDismissalConfirmation(false));
        _dismissalConfirmation.SetActive(false);
        _mapSettings.SetActive(false);
    }
    /// <summary>
    /// Opening is refused unless the client reports an empty block reason. With no client the
    /// null-conditional comparison is true, so the dialog also stays closed. Closing always works.
    /// </summary>
    private void SetDismissalConfirmation(bool show)
    {
        if (show && BeyondPlugin.Instance?.Runtime?.Client?.TransactionDismissalBlockReason.Length != 0) return;
        _dismissalConfirmation.SetActive(show);
        // Locks the settings overlay while the dialog is open and unlocks it when the dialog
        // closes.
        _mapSettings.GetComponent<CanvasGroup>().interactable = !show;
        if (show)
        {
            _dismissalConfirmation.transform.SetAsLastSibling();
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_dismissalConfirm.gameObject);
        }
        else if (_mapSettings.activeSelf)
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_dismissal.gameObject);
    }
    /// <summary>
    /// Called on every shown Update. A missing client gives the waiting text; any non-empty reason
    /// disables both buttons and closes an open dialog.
    /// </summary>
    private void RefreshDismissal()
    {
        string reason = BeyondPlugin.Instance?.Runtime?.Client?.TransactionDismissalBlockReason ?? L.Text("Waiting for your character and host.");
        _dismissal.interactable = _dismissalConfirm.interactable = reason.Length == 0;
        _dismissalReason.text = reason.Length == 0
            ? L.Text("Abandon unfinished work. Loss and duplicates are possible.\nCurrent items, bank and earned progress stay.")
            : L.Resolve(reason);
        if (reason.Length != 0 && _dismissalConfirmation.activeSelf) SetDismissalConfirmation(false);
    }
    /// <summary>
    /// Showing always restarts at the first step, so a half-finished reset never reopens on the
    /// final button.
    /// </summary>
    private void SetResetConfirmation(bool show)
    {
        _confirmation.SetActive(show);_mapSettings.GetComponent<CanvasGroup>().interactable=!show;
        if(show)
        {
            _confirm.gameObject.SetActive(true);_finalConfirm.gameObject.SetActive(false);_confirmation.transform.SetAsLastSibling();
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_confirm.gameObject);
        }
        else if(_mapSettings.activeSelf)UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_reset.gameObject);
    }
    /// <summary>
    /// Closes the overlay and dialogs and unlocks both CanvasGroups. It also clears UI focus if it
    /// sits inside the panel, so keyboard or controller input does not act on hidden buttons.
    /// </summary>
    private void HideMapSettings()
    {
        if(_mapSettings!=null){_mapSettings.SetActive(false);_mapSettings.GetComponent<CanvasGroup>().interactable=true;}
        if (_dismissalConfirmation != null) _dismissalConfirmation.SetActive(false);
        if(_menuInteraction!=null)_menuInteraction.interactable=true;
        var eventSystem=UnityEngine.EventSystems.EventSystem.current;if(eventSystem==null||_panel==null)return;
        var selected=eventSystem.currentSelectedGameObject;
        if(selected!=null&&selected.transform.IsChildOf(_panel.transform))eventSystem.SetSelectedGameObject(null);
    }
    /// <summary>
    /// Size stays within 50–150 and opacity within 0–100; for example, opacity 3 minus 5 becomes 0,
    /// which hides the minimap.
    /// </summary>
    private void AdjustMapSetting(bool size, int delta)
    {
        var cfg = BeyondPlugin.Instance?.Settings; if (cfg == null) return;
        var entry = size ? cfg.MinimapSize : cfg.MinimapOpacity;
        entry.Value = Mathf.Clamp(entry.Value + delta, size ? 50 : 0, size ? 150 : 100);
        RefreshMapSettings();
    }
    /// <summary>
    /// Only runs while the overlay is open. Difficulty is refreshed first, then the size and
    /// opacity texts are skipped when both values match the last paint.
    /// </summary>
    private void RefreshMapSettings()
    {
        if(!_mapSettings.activeSelf)return;
        var cfg=BeyondPlugin.Instance?.Settings;if(cfg==null)return;
        RefreshDifficulty(cfg);
        int size=cfg.MinimapSize.Value,opacity=cfg.MinimapOpacity.Value;
        if(_shownSize==size&&_shownOpacity==opacity)return;
        _shownSize=size;_shownOpacity=opacity;
        _mapSize.text=L.Format("Size: {0}%",size);
        _mapOpacity.text=L.Format("Opacity: {0}%",opacity);
        // Each step button is disabled at its end of the range.
        _sizeDown.interactable=size>50;_sizeUp.interactable=size<150;
        _opacityDown.interactable=opacity>0;_opacityUp.interactable=opacity<100;
    }
    /// <summary>
    /// Only valid presets reach the client; nothing happens without a client.
    /// </summary>
    private void SelectDifficulty(BeyondDifficultyPreset preset)
    { if (BeyondDifficultyRules.Valid((int)preset)) BeyondPlugin.Instance?.Runtime?.Client?.SelectDifficulty(preset); }
    /// <summary>
    /// The server reads its own config, and clients read the host value reported by the client. An
    /// unknown host value gives key −1. Repainting happens only when the key or the change
    /// permission differs from the last paint.
    /// </summary>
    private void RefreshDifficulty(BeyondSettings settings)
    {
        bool canChange = BeyondPlugin.Instance?.Runtime?.Client?.CanChangeDifficulty ?? false;
        var host = ZNet.instance?.IsServer() == true
            ? (BeyondDifficultyPreset?)settings.Difficulty.Value
            : BeyondPlugin.Instance?.Runtime?.Client?.HostDifficulty;
        int key = host.HasValue ? (int)host.Value : -1;
        if (_shownDifficulty == key && _shownDifficultyHost == canChange) return;
        _shownDifficulty = key; _shownDifficultyHost = canChange;
        for (int i = 0; i < _difficultyButtons.Length; i++)
        {
            // The active preset is drawn in gold and disabled; the others are clickable only when
            // the client allows changing difficulty.
            bool selected = host == (BeyondDifficultyPreset)i;
            _difficultyButtons[i].interactable = canChange && !selected;
            _difficultyButtons[i].GetComponentInChildren<Text>().color = selected ? Gold : Color.white;
        }
        // Shows the HP and damage multipliers with up to two decimals in invariant culture, or the
        // waiting text while the host value is unknown or invalid.
        _difficultyInfo.text = host.HasValue && BeyondDifficultyRules.Valid((int)host.Value)
            ? L.Format("Enemy HP ×{0} · damage ×{1}\n{2}",
                BeyondDifficultyRules.Health(host.Value).ToString("0.##", CultureInfo.InvariantCulture),
                BeyondDifficultyRules.Damage(host.Value).ToString("0.##", CultureInfo.InvariantCulture),
                canChange ? L.Text("Saved for new Beyond runs. Existing runs keep their difficulty.") : L.Text("Only server admins can change difficulty for new Beyond runs."))
            : L.Text("Waiting for the host's difficulty setting.");
    }
}
