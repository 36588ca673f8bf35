/*
 * Shows an objective on screen: a heading, an optional damage-theme icon to its left and a
 * wrapping detail line below. It is all parented to Jotunn's front custom GUI. Update builds these
 * objects the first time it is called with show true and the GUI exists. After that, each call
 * recolours everything, resolves the text through L.Resolve, and resizes and repositions the
 * heading and icon. Hide only deactivates the objects, while Dispose destroys them and the theme
 * icon cache, and a later Update builds them again.
 */
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    internal sealed class RiftObjectiveHud : System.IDisposable
    {
        private GameObject _root;
        private Text _text;
        private Text _heading;
        private Image _icon;

        /// <summary>
        /// This is null before the first build or while hidden, so a caller can tell from null
        /// whether the heading is on screen.
        /// </summary>
        internal RectTransform HeadingRect =>
            _root != null && _root.activeInHierarchy ? _heading?.rectTransform : null;

        internal RectTransform DetailRect =>
            _root != null && _root.activeInHierarchy ? _text?.rectTransform : null;

        internal void Update(bool show, string title, string detail, Color? themeColour = null,
                             RiftDamageTheme? theme = null)
        {
            if (!show) { Hide(); return; }
            // Built only once. Hide leaves the objects in place for reuse.
            if (_root == null)
            {
                GameObject gui = GUIManager.CustomGUIFront;
                // If the front GUI isn't ready yet, nothing is shown and the next call tries
                // again.
                if (gui == null) return;
                _root = new GameObject("Beyond Rift clear objective", typeof(RectTransform));
                // Layer 5 is Unity's built-in UI layer.
                _root.layer = 5;
                _root.transform.SetParent(gui.transform, false);
                var panel = (RectTransform)_root.transform;
                // The panel stretches to fill its parent, so the children's anchors are relative
                // to the whole screen area.
                panel.anchorMin = Vector2.zero; panel.anchorMax = Vector2.one;
                panel.offsetMin = panel.offsetMax = Vector2.zero;
                var gm = GUIManager.Instance;
                _text = gm.CreateText("", panel, new Vector2(.5f, 1f), new Vector2(.5f, 1f), Vector2.zero,
                                      gm.NorseBold, 48, gm.ValheimOrange, true, Color.black, 1050f, 140f, false)
                          .GetComponent<Text>();
                _text.raycastTarget = false; _text.alignment = TextAnchor.MiddleCenter;
                _text.supportRichText = true;
                _text.horizontalOverflow = HorizontalWrapMode.Wrap;
                _text.verticalOverflow = VerticalWrapMode.Truncate;
                _text.resizeTextForBestFit = true; _text.resizeTextMinSize = 26;
                _text.resizeTextMaxSize = 48;
                RectTransform r = _text.rectTransform;
                // The detail text spans 8% to 92% of the width and sits 170 to 252 units below the
                // top edge, 82 units tall.
                r.anchorMin = new Vector2(.08f, 1f); r.anchorMax = new Vector2(.92f, 1f);
                r.pivot = new Vector2(.5f, 1f); r.offsetMin = new Vector2(0f, -252f);
                r.offsetMax = new Vector2(0f, -170f);
                // These later assignments replace the earlier ones, so the detail text ends up
                // best-fitting between sizes 20 and 24.
                _text.fontSize = 24;
                _text.resizeTextMinSize = 20;
                _text.resizeTextMaxSize = 24;
                _heading = gm.CreateText("", panel, new Vector2(.5f, 1f), new Vector2(.5f, 1f),
                                         Vector2.zero, gm.NorseBold, 48, gm.ValheimOrange, true,
                                         Color.black, 1050f, 56f, false).GetComponent<Text>();
                _heading.raycastTarget = false; _heading.alignment = TextAnchor.MiddleCenter;
                _heading.horizontalOverflow = HorizontalWrapMode.Wrap;
                _heading.verticalOverflow = VerticalWrapMode.Truncate;
                _heading.resizeTextForBestFit = true; _heading.resizeTextMinSize = 26;
                _heading.resizeTextMaxSize = 48;
                // Only the pivot is set here, because Update sets the size and position on every
                // call.
                _heading.rectTransform.pivot = new Vector2(.5f, 1f);
                GameObject iconObject = new GameObject("Damage theme",
                    typeof(RectTransform), typeof(Image), typeof(Outline));
                iconObject.layer = _root.layer;
                iconObject.transform.SetParent(panel, false);
                _icon = iconObject.GetComponent<Image>();
                _icon.raycastTarget = false;
                _icon.preserveAspect = true;
                RectTransform iconRect = _icon.rectTransform;
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(.5f, 1f);
                iconRect.pivot = new Vector2(.5f, 1f);
                iconRect.sizeDelta = new Vector2(48, 48);
                Outline iconOutline = iconObject.GetComponent<Outline>();
                iconOutline.effectColor = Color.black;
                iconOutline.effectDistance = new Vector2(1f, -1f);
            }
            _root.SetActive(true);
            // With no theme colour, the text falls back to ValheimOrange, and the heading and icon
            // share the same colour.
            _text.color = themeColour ?? GUIManager.Instance.ValheimOrange;
            _heading.color = _text.color;
            _icon.color = _text.color;
            var heading = L.Resolve(title);
            if (_heading.text != heading) _heading.text = heading;
            // With no theme, the icon is null and its image is hidden below.
            Sprite icon = theme.HasValue ? _themeIcons.Get(theme.Value) : null;
            if (_icon.sprite != icon) _icon.sprite = icon;
            _icon.gameObject.SetActive(icon != null);
            // The width is the text's preferred width plus 8, capped at the larger of 120 and 84%
            // of the panel width, less 60 when an icon is shown. On a 1920-wide panel with an
            // icon, the cap is 1552.8, so a preferred width of 400 gives 408.
            float width = Mathf.Min(_heading.preferredWidth + 8f, Mathf.Max(120, ((RectTransform)_root.transform).rect.width * .84f - (icon != null ? 60 : 0)));
            _heading.rectTransform.sizeDelta = new Vector2(width, 56);
            // With an icon, the heading shifts 30 right to make room.
            _heading.rectTransform.anchoredPosition = new Vector2(icon != null ? 30 : 0, -112);
            // For a width of 408, the icon's centre sits at -210, so it spans -234 to -186, 12
            // units left of the heading's edge at -174.
            _icon.rectTransform.anchoredPosition = new Vector2(-width * .5f - 6, -116);
            var resolved = L.Resolve(detail);
            // The detail text is only assigned when the resolved string changes. Dispose resets
            // _last so a rebuilt HUD gets its text again.
            if (resolved == _last) return;
            _last = resolved;
            _text.text = resolved;
        }

        internal void Hide() { if (_root != null) _root.SetActive(false); }

        public void Dispose()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null; _text = _heading = null; _icon = null;
            _last = "";
            _themeIcons.Dispose();
        }

        private readonly RiftThemeIcons _themeIcons = new RiftThemeIcons();
        private string _last = "";
    }
}
