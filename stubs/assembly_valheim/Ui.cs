// Plain stand-in for the game (assembly_valheim), written from this project's calls: inventory and store windows, HUD, messages, map and chat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Splatform;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }


    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public RectTransform m_tooltipAnchor;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 10f;
    public int m_width = 4;
    public int m_height = 4;
    public Vector2i m_selected = new Vector2i(0, 0);
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory; if (inventory != null) { m_width = inventory.GetWidth(); m_height = inventory.GetHeight(); }
        if (inventory == null || m_elementPrefab == null) return;
        // A slot a cell, row by row, from the element prefab: it is named after the item in it, shows its icon and
        // equipped mark, and its clicks select (left) or use (right) what is in that cell.
        if (m_elements.Count != m_width * m_height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int i = 0; i < m_width * m_height; i++)
            {
                var pos = new Vector2i(i % m_width, i / m_width);
                InventoryElement element = Instantiate(m_elementPrefab, m_gridRoot, false).GetComponent<InventoryElement>();
                element.Initialize(pos.x, pos.y);
                UIInputHandler input = element.GetComponent<UIInputHandler>();
                input.m_onLeftClick = _ => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
                input.m_onRightClick = _ => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
                m_elements.Add(element);
            }
        }
        // Here only the name, icon, equipped mark and tooltip are set. The stack amount, quality,
        // durability bar and other marks stay as the prefab has them, while the game fills them
        // from the item.
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "Empty";
            element.m_used = item != null;
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item?.GetIcon();
            element.m_equiped.enabled = item != null && item.m_equipped;
            element.m_tooltip.Set(item?.m_shared.m_name ?? "", item?.GetTooltip() ?? "", m_tooltipAnchor);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)] public ItemDrop.ItemData GetGamepadSelectedItem() => m_inventory?.GetItemAt(m_selected.x, m_selected.y);
    /// <summary>
    /// Here this does nothing. The game moves the selection with the gamepad here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateGamepad() { }
    public Vector2i GetSelection() => m_selected;
    public void SetSelection(Vector2i pos) => m_selected = pos;
    /// <summary>
    /// Here this is always false. The game reports whether the grid is being driven by a gamepad.
    /// </summary>
    public bool IsGamepadActive() => false;
    public InventoryElement GetElement(int x, int y, int width) { int i = y * width + x; return i >= 0 && i < m_elements.Count ? m_elements[i] : null; }
    /// <summary>
    /// Here this always gives null. The game returns the slot under the mouse pointer.
    /// </summary>
    public InventoryElement GetHoveredElement() => null;

    // Drops a dragged item on a slot: onto an empty slot or a matching stack, or swapping with what is there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxStackSize == 1 && at.m_quality == item.m_quality)))
        {
            Vector2i old = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, at, at.m_stack, old.x, old.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// One slot of an inventory grid on screen.
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public GameObject m_go;
    public Image m_icon;
    public Button m_button;
    public TMPro.TMP_Text m_amount;
    public TMPro.TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public GameObject m_selected;
    public Image m_noteleport;
    public Image m_food;
    public UITooltip m_tooltip;
    public GuiBar m_durability;
    public bool m_used;
    public void Initialize(int x, int y) { m_pos = new Vector2i(x, y); m_go = gameObject; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public GameObject m_dragItemPrefab;
    public TMPro.TMP_Text m_containerName;
    public Button m_dropButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public float m_autoCloseDistance = 4f;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_splitPanel;
    public TMPro.TMP_Text m_splitAmount;
    public Button m_splitCancelButton;
    public Button m_splitOkButton;
    public RectTransform m_inventoryRoot;
    public GameObject m_activeGroup;
    public UIGroupHandler[] m_uiGroups = Array.Empty<UIGroupHandler>();
    public TMPro.TMP_Text m_containerWeight;
    public RectTransform m_crafting;
    public TMPro.TMP_Text m_craftingStationName;
    public RectTransform m_info;
    public RectTransform m_infoPanel;
    public Animator m_animator;
    public Container m_currentContainer;
    public bool m_firstContainerUpdate = true;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    public bool m_visible;
    public int m_activeGroupIndex;

    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    public Container GetCurrentContainer() => m_currentContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_inventoryRoot?.gameObject.SetActive(true);
        m_animator?.SetBool("visible", true);
        m_activeGroupIndex = activeGroup;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        m_container?.gameObject.SetActive(container != null);
        if (container != null) container.SetInUse(true);
        m_firstContainerUpdate = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_inventoryRoot?.gameObject.SetActive(false);
        m_animator?.SetBool("visible", false);
        SetupDragItem(null, null, 1);
        CloseContainer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container?.gameObject.SetActive(false);
        if (m_dragInventory != null && m_dragInventory != Player.m_localPlayer?.GetInventory()) SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { UnityEngine.Object.Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        // A held item is shown by a drag visual under the window, as in the game.
        if (item != null) { m_dragGo = new GameObject("drag_item", typeof(RectTransform)); m_dragGo.transform.SetParent(transform, false); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_visible) return;
        // As in the game, Escape or the inventory button closes the window.
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory")) { Hide(); return; }
        Player player = Player.m_localPlayer;
        if (player != null) { m_playerGrid?.UpdateInventory(player.GetInventory(), player, m_dragItem); UpdateContainer(player); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (m_containerName != null) m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        m_containerGrid?.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_firstContainerUpdate = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory to = grid.GetInventory() == player?.GetInventory() ? m_currentContainer?.GetInventory() : player?.GetInventory();
            to?.MoveItemToThis(grid.GetInventory(), item);
            return;
        }
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) { ShowSplitDialog(item, grid.GetInventory()); return; }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item != null && player != null) player.UseItem(grid.GetInventory(), item, true);
    }

    /// <summary>
    /// Here this ignores a released item. The game handles dropping a dragged item on release.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragItem == null || Player.m_localPlayer == null) return;
        if (Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount)) SetupDragItem(null, null, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromIventory) { m_splitItem = item; m_splitInventory = fromIventory; }
    /// <summary>
    /// Here this always takes half the stack, and at least one. The game takes the amount the
    /// player sets in the split dialog.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSplitOk() { if (m_splitItem != null) SetupDragItem(m_splitItem, m_splitInventory, Math.Max(1, m_splitItem.m_stack / 2)); m_splitItem = null; }
    /// <summary>
    /// Here this crafts nothing. The game crafts the selected recipe at the current station.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void DoCrafting(Player player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnCraftPressed() { if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnRepairPressed() { RepairOneItem(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RepairOneItem()
    {
        // Repairs the first worn item the local player carries.
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_durability < item.GetMaxDurability()) { item.m_durability = item.GetMaxDurability(); return; }
    }
    /// <summary>
    /// Here this does nothing. The game switches which UI group takes gamepad input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetActiveGroup(UIGroupHandler group, bool active) { }
    /// <summary>
    /// These panels here always report closed. The game reports its skills, trophies and text
    /// panels as they are shown.
    /// </summary>
    public bool IsSkillsPanelOpen => false;
    public bool IsTrophisPanelOpen => false;
    public bool IsTextPanelOpen => false;
}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    public GameObject m_enableWhenActiveAndGamepad;
    public int m_groupPriority;
    public bool m_active;
    public bool IsActive => m_active;
    public void SetActive(bool active) => m_active = active;
}

public class UIInputHandler : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
{
    // A click calls the handler of its mouse button.
    public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        => (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left ? m_onLeftClick
            : eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right ? m_onRightClick : m_onMiddleClick)?.Invoke(this);
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftUp;
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onRightUp;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;
    public Action<UIInputHandler> m_onMiddleClick;
    public Action<UIInputHandler> m_onMiddleDown;
    public Action<UIInputHandler> m_onMiddleUp;
}

public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onBeginDrag;
    public Action<UIDragHandler> m_onDrag;
    public Action<UIDragHandler> m_onEndDrag;
    public Action<UIDragHandler> m_onReleasedOn;
}

public class UITooltip : MonoBehaviour
{
    public static UITooltip s_current;
    public RectTransform m_anchor;
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    public Vector2 m_fixedPosition;
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default) { m_topic = topic; m_text = text; m_anchor = anchor; m_fixedPosition = fixedPosition; }
    /// <summary>
    /// Here this does nothing. The game removes the tooltip currently shown.
    /// </summary>
    public static void HideTooltip() { }
    public static UITooltip GetCurrent() => s_current;
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) => s_current = this;
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) { if (s_current == this) s_current = null; }
}

// A storage box: its inventory is saved into the box's ZDO as the game does.
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Piece m_piece;
    public Action m_onTakeAllSuccess;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public bool m_inUse;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;
    public string m_lastDataString = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview != null)
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
            m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
            m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllResponse);
            Load();
        }
    }

    /// <summary>
    /// Here this does nothing. The game drops the container's contents when the piece is destroyed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnDestroyed() { }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse || (m_nview?.GetZDO()?.GetInt(ZDOVars.s_inUse, 0) ?? 0) == 1;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) { m_inUse = inUse; m_nview?.GetZDO()?.Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => (Localization.instance != null ? Localization.instance.Localize(m_name) : m_name) + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player == null || !CheckAccess(player.GetPlayerID())) return false;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        else InventoryGui.instance?.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public: return true;
            case PrivacySetting.Private: return m_piece == null || m_piece.GetCreator() == playerID;
            default: return true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool ok = !IsInUse() && CheckAccess(playerID);
        if (ok) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", ok);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance?.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID)
    {
        bool ok = !IsInUse() && CheckAccess(playerID);
        if (ok) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_StackResponse", ok);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        bool ok = !IsInUse() && CheckAccess(playerID);
        if (ok) { m_nview.GetZDO().SetOwner(uid); SetInUse(true); }
        m_nview.InvokeRPC(uid, "TakeAllRespons", ok);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        if (TakeAll(Player.m_localPlayer)) m_onTakeAllSuccess?.Invoke();
        SetInUse(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        if (Player.m_localPlayer != null) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeAll(Humanoid character)
    {
        if (m_inventory.NrOfItems() == 0) return false;
        character.GetInventory().MoveAll(m_inventory);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StackAll(Humanoid character) => m_inventory.StackAll(character.GetInventory(), true) > 0;

    public void OnContainerChanged() { if (!m_loading && IsOwner()) Save(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] data = pkg.GetArray();
        zdo.Set(ZDOVars.s_items, data);
        m_lastRevision = zdo.DataRevision;
        m_lastDataString = Convert.ToBase64String(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
        string data = bytes == null ? "" : Convert.ToBase64String(bytes);
        if (string.IsNullOrEmpty(data) || data == m_lastDataString) return true;
        m_loading = true;
        m_inventory.Load(new ZPackage(bytes));
        m_loading = false;
        m_lastRevision = zdo.DataRevision;
        m_lastDataString = data;
        return true;
    }
}

public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public DropTable Clone() { var t = (DropTable)MemberwiseClone(); t.m_drops = new List<DropData>(m_drops); return t; }
    public bool IsEmpty() => m_drops.Count == 0;
    public List<GameObject> GetDropList() { var r = new List<GameObject>(); foreach (var d in m_drops) if (d.m_item != null) r.Add(d.m_item); return r; }
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var r = new List<ItemDrop.ItemData>();
        foreach (var d in m_drops) { ItemDrop drop = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null; if (drop != null) { var i = drop.m_itemData.Clone(); i.m_dropPrefab = d.m_item; i.m_stack = Math.Max(1, d.m_stackMin); r.Add(i); } }
        return r;
    }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_name = "";
        public string m_tooltip = "";
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();

    /// <summary>
    /// Here Start and Update do nothing. The game's trader greets, says goodbye and talks at random
    /// as the player comes and goes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact";
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        StoreGui.instance?.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Here the trigger argument is ignored, and the line is only passed to Chat. The game also
    /// fires that animation trigger on the trader.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Say(string text, string trigger) => Chat.instance?.SetNpcText(gameObject, Vector3.up * 1.5f, 20f, m_hideDialogDelay, "", text, false);
    /// <summary>
    /// Here every item is listed. The game leaves out items whose required global key is not set.
    /// </summary>
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);
    /// <summary>
    /// Here OnBought and OnSold do nothing. The game plays the trader's buy or sell reaction.
    /// </summary>
    public void OnBought(TradeItem item) { }
    public void OnSold() { }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public Scrollbar m_listScroll;
    public ScrollRectEnsureVisible m_itemEnsureVisible;
    public TMPro.TMP_Text m_coinText;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    public float m_itemSpacing = 64f;
    public ItemDrop m_coinPrefab;
    public List<GameObject> m_itemList = new List<GameObject>();
    public Trader.TradeItem m_selectedItem;
    public Trader m_trader;
    public bool m_visible;

    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public Trader GetTrader() => m_trader;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        if (m_trader == trader && m_visible) return;
        m_trader = trader;
        m_visible = true;
        m_rootPanel?.SetActive(true);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_trader = null; m_visible = false; m_selectedItem = null; m_rootPanel?.SetActive(false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (!m_visible) return; if (ZInput.GetKeyDown(KeyCode.Escape)) { Hide(); return; } UpdateRecipeGamepadInput(); }

    /// <summary>
    /// Here this does nothing. The game moves through the store list with the gamepad.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeGamepadInput() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        if (m_trader == null) return;
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        // One row of the list element a ware: its icon, name (with the stack), price; clicking it selects it.
        for (int i = 0; i < items.Count; i++)
        {
            Trader.TradeItem item = items[i];
            GameObject row = Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            row.transform.Find("icon").GetComponent<Image>().sprite = item.m_prefab.m_itemData.GetIcon();
            string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            row.transform.Find("name").GetComponent<TMPro.TMP_Text>().text = item.m_stack > 1 ? name + " x" + item.m_stack : name;
            row.transform.Find("price").GetComponent<TMPro.TMP_Text>().text = item.m_price.ToString();
            int index = i;
            row.GetComponent<Button>().onClick.AddListener(() => SelectItem(index, false));
            m_itemList.Add(row);
        }
        if (m_selectedItem == null && items.Count > 0) m_selectedItem = items[0];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAfford(Trader.TradeItem item) => GetPlayerCoins() >= item.m_price;

    public int GetPlayerCoins() => Player.m_localPlayer != null && m_coinPrefab != null ? Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) : 0;
    public void SelectItem(int index, bool center) { if (m_trader == null) return; var items = m_trader.GetAvailableItems(); m_selectedItem = index >= 0 && index < items.Count ? items[index] : null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        if (m_selectedItem == null || !CanAfford(m_selectedItem) || Player.m_localPlayer == null) return;
        Inventory inv = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData item = m_selectedItem.m_prefab.m_itemData.Clone();
        item.m_dropPrefab = m_selectedItem.m_prefab.gameObject;
        item.m_stack = m_selectedItem.m_stack;
        if (!inv.AddItem(item)) return;
        inv.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        m_trader?.OnBought(m_selectedItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem() { m_trader?.OnSold(); }
}

/// <summary>
/// Here this does nothing. The game scrolls the list so the target is in view.
/// </summary>
public class ScrollRectEnsureVisible : MonoBehaviour { public void CenterOnItem(RectTransform target) { } }

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_statusEffectListRoot;
    public CanvasGroup m_loadingScreen;
    public GameObject m_crosshair;
    public TMPro.TMP_Text m_hoverName;
    public GameObject m_pieceSelectionWindow;
    public BuildUi m_buildUi = new BuildUi();
    public Image m_damageScreen;
    public RectTransform m_healthPanel;
    public bool m_userHidden;
    public bool m_radial;

    public class BuildUi { public bool SearchFieldFocused; }

    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_rootObject == null || m_rootObject.activeSelf;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public void SetUserHidden(bool hidden) => m_userHidden = hidden;
    public static bool InRadial() => instance != null && instance.m_radial;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    /// <summary>
    /// Here these do nothing. The game hides or toggles the build piece window.
    /// </summary>
    public static void HidePieceSelection() { }
    public void TogglePieceSelection() { }
    /// <summary>
    /// Here this does nothing. The game fades the black loading screen in and out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateBlackScreen(Player player, float dt) { }
}

// Messages shown to the player; kept in a list the host can read.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;
    public TMPro.TMP_Text m_messageText;
    public TMPro.TMP_Text m_messageCenterText;
    public List<string> m_shown = new List<string>();

    public virtual void Awake() { instance = this; }
    public virtual void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showNumberOrText = false)
    {
        string line = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) line += " x" + amount;
        m_shown.Add(line);
        TMPro.TMP_Text label = type == MessageType.Center ? m_messageCenterText : m_messageText;
        if (label != null) label.text = line;
        Debug.Log("Message: " + line);
    }

    /// <summary>
    /// Here playStinger is ignored. The game plays the stinger sound when it is set.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
    /// <summary>
    /// Here the unlock message is only recorded in m_shown, not shown on screen. The game queues it
    /// for display.
    /// </summary>
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => m_shown.Add(topic + ": " + description);
    public void MessageAll(MessageType type, string text) => ShowMessage(type, text);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
        public RectTransform m_uiElement;
        public GameObject m_NamePinData;
    }

    public static Minimap instance;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public TMPro.TMP_Text m_biomeNameSmall;
    public TMPro.TMP_Text m_biomeNameLarge;
    public float m_largeZoom = 0.1f;
    public float m_smallZoom = 0.01f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public Texture2D m_mapTexture;
    public MapMode m_mode;
    public List<PinData> m_pins = new List<PinData>();
    public bool[] m_explored;

    public virtual void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Here Update and UpdateBiome do nothing. The game redraws the map, explores around the player
    /// and shows the biome name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateBiome(Player player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public MapMode GetMode() => m_mode;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot?.SetActive(mode == MapMode.Small);
        m_largeRoot?.SetActive(mode == MapMode.Large);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author.ToString() };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    public bool RemovePin(Vector3 pos, float radius) { int n = m_pins.RemoveAll(p => Vector3.Distance(p.m_pos, pos) < radius); return n > 0; }
    public List<PinData> GetPins() => m_pins;
    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save) { foreach (var p in m_pins) if (p.m_type == type && p.m_name == name && Vector3.Distance(p.m_pos, pos) < 1f) return true; return false; }
    /// <summary>
    /// Here these do nothing. The game regenerates the map texture, deletes saved map data for a
    /// world, and reveals map area around a point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void ForceRegen() { }
    public static void DeleteMapTextureData(string worldName) { }
    public void Explore(Vector3 p, float radius) { }
    public void Reset() { m_pins.Clear(); }
}

// The in-game chat; what it shows is kept in a list.
public class Chat : Terminal
{
    public static Chat instance;
    public List<string> m_npcTexts = new List<string>();
    public bool m_focus;

    public override void Awake() { base.Awake(); instance = this; }
    public bool HasFocus() => m_focus;
    public void SetFocus(bool focus) => m_focus = focus;
    /// <summary>
    /// Here this is always false.
    /// </summary>
    public bool IsChatDialogWindowVisible() => false;
    /// <summary>
    /// Here this does nothing. The game handles chat input and fades old lines.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) => m_npcTexts.Add(text);
    /// <summary>
    /// Here this does nothing. The game removes the talker's floating text.
    /// </summary>
    public void ClearNpcText(GameObject talker) { }
    /// <summary>
    /// Here the text is only added to the local terminal. The game sends the chat message to other
    /// players.
    /// </summary>
    public void SendText(Talker.Type type, string text) => AddString(text);
}

public class Talker : MonoBehaviour { public enum Type { Whisper, Normal, Shout, Ping } }

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    public bool m_visible;
    public virtual void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public static bool IsActive() => IsVisible();
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
    /// <summary>
    /// Here this does nothing. The game opens and closes the menu with the menu key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public virtual void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
    public void Hide() { if (m_panel != null) m_panel.SetActive(false); }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public virtual void Awake() { instance = this; }
    public bool IsVisible() => m_visible;
    public void Hide() => m_visible = false;
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
    public static bool IsAvailable() => instance != null;
    public static void Pop() => s_visible = false;
}

public class PlayerCustomizaton : MonoBehaviour
{
    /// <summary>
    /// Here this is always false. The game reports whether the barber window is open.
    /// </summary>
    public static bool IsBarberGuiVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_fov = 65f;
    public bool m_freeFly;
    public virtual void Awake() { instance = this; }
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
    /// <summary>
    /// Here AddShake and LateUpdate do nothing. The game shakes the camera and places it behind the
    /// player each frame.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() { }
}

public class KeyHints : MonoBehaviour { public static KeyHints instance; }

// The game's in-world interface as its scene holds it once the local player is in the world: a canvas with the HUD,
// messages, inventory, store and map, each with the plain parts this project reads; windows show only while open.
internal static class InGameGui
{
    internal static void Ensure()
    {
        if (Hud.instance != null) return;
        GameObject gui = Part("GUI", null);
        gui.AddComponent<Canvas>();
        gui.AddComponent<GraphicRaycaster>();
        ((RectTransform)gui.transform).sizeDelta = new Vector2(Screen.width, Screen.height); // the screen
        Transform root = gui.transform;

        Hud hud = Part("Hud", root).AddComponent<Hud>();
        hud.m_rootObject = Part("hudroot", hud.transform);
        hud.m_loadingScreen = Part("LoadingBlack", hud.transform).AddComponent<CanvasGroup>();
        hud.m_loadingScreen.alpha = 0f;
        hud.m_crosshair = Part("crosshair", hud.m_rootObject.transform);
        hud.m_hoverName = Label("HoverName", hud.m_rootObject.transform);
        hud.m_pieceSelectionWindow = Part("BuildHud", hud.m_rootObject.transform, false);
        hud.m_healthPanel = Rect("HealthPanel", hud.m_rootObject.transform);
        hud.m_statusEffectListRoot = Rect("StatusEffects", hud.m_rootObject.transform);
        hud.m_damageScreen = Part("Damaged", hud.m_rootObject.transform).AddComponent<Image>();

        MessageHud messages = Part("MessageHud", root).AddComponent<MessageHud>();
        messages.m_messageText = Label("TopLeftMessage", messages.transform);
        messages.m_messageCenterText = Label("CenterMessage", messages.transform);

        InventoryGui inventory = Part("InventoryGui", root).AddComponent<InventoryGui>();
        inventory.m_inventoryRoot = Rect("root", inventory.transform, false);
        inventory.m_player = Rect("Player", inventory.m_inventoryRoot);
        inventory.m_player.anchoredPosition = new Vector2(0f, 250f); inventory.m_player.sizeDelta = new Vector2(600f, 300f); // the upper middle
        inventory.m_playerGrid = Part("PlayerGrid", inventory.m_player).AddComponent<InventoryGrid>();
        inventory.m_playerGrid.m_gridRoot = Rect("Root", inventory.m_playerGrid.transform);
        inventory.m_container = Rect("Container", inventory.m_inventoryRoot, false);
        inventory.m_containerName = Label("container_name", inventory.m_container);
        inventory.m_containerWeight = Label("Weight", inventory.m_container);
        inventory.m_containerGrid = Part("ContainerGrid", inventory.m_container).AddComponent<InventoryGrid>();
        inventory.m_containerGrid.m_gridRoot = Rect("Root", inventory.m_containerGrid.transform);
        inventory.m_takeAllButton = Button("Take all", inventory.m_container, inventory.OnTakeAll);
        inventory.m_stackAllButton = Button("Stack all", inventory.m_container, inventory.OnStackAll);
        inventory.m_crafting = Rect("Crafting", inventory.m_inventoryRoot);
        inventory.m_craftingStationName = Label("StationName", inventory.m_crafting);
        inventory.m_info = Rect("Info", inventory.m_inventoryRoot);
        inventory.m_infoPanel = Rect("InfoPanel", inventory.m_info);
        inventory.m_splitPanel = Part("SplitDialog", inventory.transform, false);
        inventory.m_player.SetAsLastSibling(); // the player's slots after the container's, so a slot is found by its name after a cell of a container
        inventory.m_animator = inventory.gameObject.AddComponent<Animator>();
        inventory.m_playerGrid.m_onSelected = inventory.OnSelectedItem;
        inventory.m_playerGrid.m_onRightClick = inventory.OnRightClickItem;
        // The grid's slot prefab, kept aside unshown: its icon, texts, marks, bar, tooltip and the handlers of its clicks and drops.
        GameObject slot = Part("InventoryElement", Part("Prefabs", inventory.transform, false).transform);
        slot.AddComponent<Image>();
        InventoryElement element = slot.AddComponent<InventoryElement>();
        element.m_button = slot.AddComponent<Button>();
        element.m_tooltip = slot.AddComponent<UITooltip>();
        slot.AddComponent<UIInputHandler>();
        slot.AddComponent<UIDragHandler>();
        element.m_icon = Part("icon", slot.transform).AddComponent<Image>();
        element.m_amount = Label("amount", slot.transform);
        element.m_quality = Label("quality", slot.transform);
        element.m_equiped = Part("equiped", slot.transform).AddComponent<Image>();
        element.m_queued = Part("queued", slot.transform).AddComponent<Image>();
        element.m_noteleport = Part("noteleport", slot.transform).AddComponent<Image>();
        element.m_food = Part("foodicon", slot.transform).AddComponent<Image>();
        element.m_selected = Part("selected", slot.transform, false);
        element.m_durability = Part("durability", slot.transform).AddComponent<GuiBar>();
        inventory.m_playerGrid.m_elementPrefab = slot;

        StoreGui store = Part("Store", root).AddComponent<StoreGui>();
        store.m_rootPanel = Part("Store", store.transform, false);
        store.m_listRoot = Rect("ListRoot", store.m_rootPanel.transform);
        store.m_listElement = Part("ItemElement", store.m_rootPanel.transform, false);
        store.m_listElement.AddComponent<Image>();
        store.m_listElement.AddComponent<Button>();
        store.m_listElement.AddComponent<UITooltip>();
        Part("icon", store.m_listElement.transform).AddComponent<Image>();
        Label("name", store.m_listElement.transform);
        Label("price", store.m_listElement.transform);
        store.m_listScroll = Part("Scrollbar", store.m_rootPanel.transform).AddComponent<Scrollbar>();
        store.m_itemEnsureVisible = store.m_listRoot.gameObject.AddComponent<ScrollRectEnsureVisible>();
        store.m_coinText = Label("coins", store.m_rootPanel.transform);
        store.m_buyButton = Button("Buy", store.m_rootPanel.transform, store.BuySelectedItem);
        store.m_sellButton = Button("Sell", store.m_rootPanel.transform, store.SellItem);

        Minimap map = Part("Minimap", root).AddComponent<Minimap>();
        map.m_smallRoot = Part("small", map.transform);
        map.m_largeRoot = Part("large", map.transform, false);
        map.m_mapImageSmall = Part("map", map.m_smallRoot.transform).AddComponent<RawImage>();
        map.m_mapImageLarge = Part("map", map.m_largeRoot.transform).AddComponent<RawImage>();
        map.m_pinRootSmall = Rect("pin_root", map.m_smallRoot.transform);
        map.m_pinRootLarge = Rect("pin_root", map.m_largeRoot.transform);
        map.m_biomeNameSmall = Label("biome", map.m_smallRoot.transform);
        map.m_biomeNameLarge = Label("biome", map.m_largeRoot.transform);
        map.m_mapTexture = new Texture2D(map.m_textureSize, map.m_textureSize, TextureFormat.RGBA32, false);
        map.m_mode = Minimap.MapMode.Small;
    }

    private static GameObject Part(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    private static RectTransform Rect(string name, Transform parent, bool active = true) => (RectTransform)Part(name, parent, active).transform;

    private static TMPro.TMP_Text Label(string name, Transform parent) => Part(name, parent).AddComponent<TMPro.TextMeshProUGUI>();

    private static Button Button(string label, Transform parent, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = Part(label, parent);
        go.AddComponent<Image>();
        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        Label("Text", go.transform).text = label;
        return button;
    }
}
