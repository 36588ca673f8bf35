// Plain stand-in for Jotunn's GUI helpers (shared canvases, the game's fonts and colour, wood
// panels, buttons, texts and input blocking), written from this project's calls.
// Everything it makes is a plain GameObject with UI components; nothing is drawn.
using System;
using Jotunn.Extensions;
using Jotunn.GUI;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ??= new GUIManager();

        /// <summary>How many open windows block the player's input; read by the plug-in through reflection.</summary>
        private static int InputBlockRequests;

        /// <summary>Canvas drawn in front of the game's own interface; null until the host sets up the GUI.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>Canvas drawn behind the game's own interface; null until the host sets up the GUI.</summary>
        public static GameObject CustomGUIBack { get; private set; }

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font NorseBold { get; } = new Font("Norsebold");
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        /// <summary>
        /// Makes the two shared canvases, as the game does when its main scene starts. Called by the
        /// host; calling again replaces them.
        /// </summary>
        public static void CreateCustomGUI()
        {
            if (CustomGUIFront != null) UnityEngine.Object.Destroy(CustomGUIFront);
            if (CustomGUIBack != null) UnityEngine.Object.Destroy(CustomGUIBack);
            CustomGUIBack = NewCanvas("CustomGUIBack", 0);
            CustomGUIFront = NewCanvas("CustomGUIFront", 1);
        }

        private static GameObject NewCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            go.GetComponent<Canvas>().sortingOrder = order;
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>One window asks (true) or stops asking (false) for the player's input to be blocked.</summary>
        public static void BlockInput(bool block)
        {
            InputBlockRequests = block ? InputBlockRequests + 1 : Math.Max(0, InputBlockRequests - 1);
        }

        public static bool IsInputBlocked => InputBlockRequests > 0;

        private static RectTransform Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rect = go.GetOrAddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>A wooden panel (an image); a draggable one can be moved with the mouse.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform));
            Place(panel, parent, anchorMin, anchorMax, position, width, height);
            var image = panel.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            if (draggable) panel.AddComponent<DragWindowCntrl>();
            return panel;
        }

        /// <summary>A button with a centred label in the game's style.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var go = new GameObject("Button", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            var label = new GameObject("Text", typeof(RectTransform));
            RectTransform labelRect = Place(label, go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var caption = label.AddComponent<Text>();
            caption.text = text;
            caption.alignment = TextAnchor.MiddleCenter;
            ApplyButtonStyle(button);
            return go;
        }

        /// <summary>A text, optionally outlined and sized to its content.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color,
            bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter = false)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter)
            {
                var fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        /// <summary>Gives the button's label the game's font, size and colour.</summary>
        public void ApplyButtonStyle(Button button, int fontSize = 16)
        {
            if (button == null) return;
            foreach (Text label in button.GetComponentsInChildren<Text>(true))
            {
                label.font = AveriaSerifBold;
                label.fontSize = fontSize;
                label.color = ValheimOrange;
            }
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            button.colors = colors;
        }

        /// <summary>Gives the scroll bar the game's colours.</summary>
        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            if (scrollbar == null) return;
            ColorBlock colors = scrollbar.colors;
            colors.normalColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            scrollbar.colors = colors;
        }
    }
}

namespace Jotunn.GUI
{
    /// <summary>Lets a window be moved with the mouse; with no mouse it keeps its place.</summary>
    public class DragWindowCntrl : MonoBehaviour
    {
    }
}
