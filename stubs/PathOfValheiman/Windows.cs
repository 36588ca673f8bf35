// Plain stand-in for the mod "Path of Valheiman" (treextr.pathofvalheiman 6.0.16), written from this project's calls.
// The windows the mod builds: plain UI objects, drawn from what the shop source or station hands them.
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapShopWindow
    {
        private static RectTransform window;
        private static long drawnSig;
        private static bool drawnBusy;
        private static string said = "";

        // Redraws the open shop when its rows change (its signature or busy state), as the window does each frame.
        private class Painter : MonoBehaviour
        {
            private void Update() { if (Current != null && (Current.Sig != drawnSig || Current.Busy != drawnBusy)) Draw(); }
        }

        // The shop: its title and info, one button a row (the row's name, its price beside it, sold rows not pressable), what
        // the last purchase said, and Close.
        private static void Draw()
        {
            if (window == null)
            {
                var root = new GameObject("HallMapShopWindow", typeof(RectTransform));
                root.AddComponent<Canvas>();
                root.AddComponent<Painter>();
                window = (RectTransform)new GameObject("HallMapShop", typeof(RectTransform)).transform;
                window.SetParent(root.transform, false);
            }
            foreach (Transform child in window) Object.Destroy(child.gameObject);
            window.gameObject.SetActive(Current != null);
            if (Current == null) { said = ""; return; }
            ShopSource shop = Current;
            drawnSig = shop.Sig; drawnBusy = shop.Busy;
            UiKit.Text(window, "Title", shop.Title, 22f, UiKit.Gold, TMPro.TextAlignmentOptions.Center, true);
            UiKit.Text(window, "Info", shop.Info, 16f, UiKit.Body, TMPro.TextAlignmentOptions.TopLeft, false);
            var rows = shop.Rows();
            for (int i = 0; i < rows.Count; i++)
            {
                int index = i;
                var row = UiKit.Button(window, rows[i].Name, new Vector2(0.5f, 1f), new Vector2(0f, -80f - 36f * i), new Vector2(300f, 32f),
                    () => shop.Buy(index, (text, ok) => { said = text; Draw(); }), 16f, false, null);
                row.interactable = !rows[i].Sold && !shop.Busy && shop.Here;
                UiKit.Text(row.transform, "Price", rows[i].Sold ? "Sold" : rows[i].Price, 16f, UiKit.Gold, TMPro.TextAlignmentOptions.MidlineRight, false);
            }
            UiKit.Text(window, "Said", said, 16f, UiKit.Body, TMPro.TextAlignmentOptions.TopLeft, false);
            UiKit.Button(window, "Close", new Vector2(0.5f, 0f), new Vector2(0f, 24f), new Vector2(120f, 32f), Close, 16f, false, null);
        }
    }
}

namespace PassiveTree.UI
{
    // The mod's hook on the game's inventory window: each frame it shows a container, the anvil and rune chest windows
    // refresh (each opens on a container it accepts); once it shows none, an open one is restored.
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    internal static class InventoryHook
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (InventoryGui.IsVisible() && __instance.m_currentContainer != null) { RunicAnvilWindow.Refresh(__instance); RuneChestWindow.Refresh(__instance); return; }
            if (RunicAnvilWindow.IsOpen) RunicAnvilWindow.Restore();
            if (RuneChestWindow.IsOpen) RuneChestWindow.Restore();
        }
    }

    public partial class RunicAnvilWindow
    {
        // Open on c under the crafting panel: a target cell, a cell per slot and a cell per material the anvil stocks, Forge
        // and Upgrade; each frame the cells show the target, the slots and the stock.
        private static void Draw(InventoryGui gui, Container c)
        {
            if (window == null || window.parent != gui.m_crafting)
            {
                window = RuneChestWindow.Panel("RunicAnvilWindow", gui.m_crafting, "Runic Anvil", 560f, 480f);
                forge = UiKit.Button(window, "Forge", Vector2.zero, new Vector2(380f, -40f), new Vector2(80f, 32f), OnForge, 16f, true, null);
                upgrade = UiKit.Button(window, "Upgrade", Vector2.zero, new Vector2(470f, -40f), new Vector2(80f, 32f), OnUpgrade, 16f, false, null);
            }
            if (shown != c || targetCell == null)
            {
                foreach (Cell old in window.GetComponentsInChildren<Cell>(true)) Object.Destroy(old.gameObject);
                targetCell = NewCell("Target", null, -1, true, 110f, 48f);
                slotCells = new System.Collections.Generic.List<Cell>();
                for (int i = 0; i < 4; i++) slotCells.Add(NewCell("Slot " + (i + 1), null, i, false, 190f + 60f * i, 48f));
                stockCells = new System.Collections.Generic.List<Cell>();
                for (int i = 0; i < ModContent.Stocked.Length; i++)
                    stockCells.Add(NewCell(ModContent.Stocked[i], ModContent.Stocked[i], -1, false, 12f + 68f * (i % 8), 130f + 64f * (i / 8)));
            }
            shown = c;
            window.gameObject.SetActive(true);
            ItemDrop.ItemData target = c.GetInventory()?.GetItemAt(0, 0);
            targetCell.label.text = target != null ? Localization.instance.Localize(target.m_shared.m_name) : "Target";
            string[] slots = PassiveTree.RunicCraft.Anvil.Slots(c);
            for (int i = 0; i < slotCells.Count; i++) slotCells[i].Id = i < slots.Length ? slots[i] : null;
            var stock = c.GetComponent<PassiveTree.RunicCraft.Anvil.Store>()?.Read() ?? new System.Collections.Generic.Dictionary<string, long>();
            foreach (Cell cell in stockCells)
            {
                long count; stock.TryGetValue(cell.Id, out count);
                cell.label.text = ModContent.Title(cell.Id) + " " + count;
            }
        }

        private static Cell NewCell(string name, string id, int slot, bool target, float x, float y)
        {
            Cell cell = RuneChestWindow.Place(window, name, x, y).gameObject.AddComponent<Cell>();
            cell.Id = id; cell.Slot = slot; cell.Target = target;
            cell.label = UiKit.Text(cell.transform, "Label", slot >= 0 ? "Slot " + (slot + 1) : name, 12f, UiKit.Body, TMPro.TextAlignmentOptions.Center, false);
            return cell;
        }

        // A cell takes the pointer's clicks.
        public partial class Cell : UnityEngine.EventSystems.IPointerClickHandler
        {
            internal TMPro.TMP_Text label;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData data) { Click(this, data.button); }
        }
    }

    public partial class RuneChestWindow
    {
        // Open on c over the container panel: a working cell (no id), then a cell per rune of the slot rows, with its icon, count
        // and tip from the chest's book, in place of the game's container grid. The cells are laid out again when the rows' count
        // differs from the space built.
        private static void Draw(InventoryGui gui, Container c)
        {
            if (window == null || window.parent != gui.m_container) window = Panel("RuneChestWindow", gui.m_container, "Rune Chest", 560f, 300f);
            var ids = new System.Collections.Generic.List<string>();
            foreach (string[] row in SlotRows) ids.AddRange(row);
            if (shown != c || cells == null || builtSpace != ids.Count)
            {
                foreach (Cell old in window.GetComponentsInChildren<Cell>(true)) Object.Destroy(old.gameObject);
                cells = new System.Collections.Generic.List<Cell>();
                Cell working = Place(window, "Working", 12f, 48f).gameObject.AddComponent<Cell>();
                working.Element = working.gameObject.AddComponent<InventoryElement>();
                cells.Add(working);
                for (int i = 0; i < ids.Count; i++)
                {
                    Cell cell = Place(window, ids[i], 12f + 68f * (i % 8), 120f + 64f * (i / 8)).gameObject.AddComponent<Cell>();
                    cell.Id = ids[i];
                    cell.Icon = UiKit.Image(cell.transform, "Icon", null, Color.white);
                    cell.label = UiKit.Text(cell.transform, "Name", ModContent.Title(ids[i]), 12f, UiKit.Body, TMPro.TextAlignmentOptions.TopLeft, false);
                    cell.Number = UiKit.Text(cell.transform, "Number", "0", 12f, UiKit.Gold, TMPro.TextAlignmentOptions.MidlineRight, false);
                    cell.Tip = cell.gameObject.AddComponent<UITooltip>();
                    cells.Add(cell);
                }
                builtSpace = ids.Count;
            }
            shown = c;
            window.gameObject.SetActive(true);
            gui.m_containerGrid.gameObject.SetActive(false);
            var book = c.GetComponent<PassiveTree.RuneChest.Store>()?.Read() ?? new System.Collections.Generic.Dictionary<string, PassiveTree.RuneChest.Balance>();
            foreach (Cell cell in cells)
            {
                if (cell.Id == null) continue;
                PassiveTree.RuneChest.Balance balance;
                System.Numerics.BigInteger count = book.TryGetValue(cell.Id, out balance) ? balance.Count : 0;
                ItemDrop.ItemData sample = PassiveTree.RuneChest.Sample(c, cell.Id);
                string name = sample != null ? Localization.instance.Localize(sample.m_shared.m_name) : ModContent.Title(cell.Id);
                cell.Number.text = count.ToString();
                cell.Icon.sprite = sample?.GetIcon();
                cell.label.text = name;
                cell.Tip.Set(name, count.ToString());
            }
        }

        // A window of the mod: a titled panel, its top left corner at the parent's centre.
        internal static RectTransform Panel(string name, Transform parent, string title, float width, float height)
        {
            RectTransform panel = Place(parent, name, 0f, 0f);
            panel.sizeDelta = new Vector2(width, height);
            UiKit.Image(panel, "Bkg", null, new Color(0f, 0f, 0f, 0.8f));
            UiKit.Text(panel, "Title", title, 20f, UiKit.Gold, TMPro.TextAlignmentOptions.TopLeft, true);
            return panel;
        }

        // A 64 x 60 part placed x right of and y down from the parent's top left corner.
        internal static RectTransform Place(Transform parent, string name, float x, float y)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(64f, 60f);
            return rect;
        }

        // A closed window: hidden, and the game's container panel and grid as the game shows them.
        internal static void Hide(RectTransform closed)
        {
            if (closed != null) closed.gameObject.SetActive(false);
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            gui.m_containerGrid.gameObject.SetActive(true);
            gui.m_container.gameObject.SetActive(gui.m_currentContainer != null);
        }

        // A cell takes the pointer's clicks.
        public partial class Cell : UnityEngine.EventSystems.IPointerClickHandler
        {
            internal TMPro.TMP_Text label;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData data) { Click(this, data.button); }
        }
    }
}
