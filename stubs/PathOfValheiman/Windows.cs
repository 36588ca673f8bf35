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
