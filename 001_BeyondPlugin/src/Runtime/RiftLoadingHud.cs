/*
 * Shows or hides one text label for Rift loading progress, either centred or at the top left.
 * Update creates the label lazily under Jotunn's front GUI canvas and refreshes its size, text and
 * visibility only when they change. Hide keeps the label for reuse, and Dispose destroys it.
 */
using Beyond.Plugin.Integration;
using Jotunn.Managers;
using UnityEngine;
using UI = UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

/// <summary>Idempotent on-screen feedback for background or manual Rift loading.</summary>
internal sealed class RiftLoadingHud : System.IDisposable
{
    private readonly bool _centered;
    private UI.Text? _label;
    private bool _visible;
    private string _text = "";

    internal RiftLoadingHud(bool centered = false) => _centered = centered;

    /// <summary>
    /// An empty heading hides the label; otherwise heading and optional detail are resolved through
    /// L and shown on two lines.
    /// </summary>
    internal void Update(string heading, string detail)
    {
        if (heading.Length == 0)
        {
            Hide();
            return;
        }
        if (_label == null)
        {
            GameObject? parent = GUIManager.CustomGUIFront;
            // Without the front canvas nothing is created, and a later Update retries.
            if (parent == null) return;
            GUIManager gui = GUIManager.Instance;
            Vector2 anchor = _centered ? new Vector2(0.5f, 0.5f) : Vector2.up;
            Vector2 position = _centered ? Vector2.zero : new Vector2(24f, -45f);
            _label = gui.CreateText("", parent.transform, anchor, anchor, position,
                gui.AveriaSerif, 22, Color.white, true, Color.black, 660f, 126f, false).GetComponent<UI.Text>();
            _label.gameObject.name = _centered ? "Beyond manual loading feedback" :
                "Beyond background loading feedback";
            _label.rectTransform.pivot = anchor;
            _label.rectTransform.anchoredPosition = position;
            _label.alignment = _centered ? TextAnchor.MiddleCenter : TextAnchor.UpperLeft;
            _label.raycastTarget = false; _label.supportRichText = false;
            _label.horizontalOverflow = HorizontalWrapMode.Wrap;
            _label.verticalOverflow = VerticalWrapMode.Truncate;
            _label.resizeTextForBestFit = true; _label.resizeTextMinSize = _centered ? 18 : 14; _label.resizeTextMaxSize = 22;
            _text = ""; _visible = false;
        }
        // Size follows the parent panel less margins, clamped; e.g. a 1920x1080 panel gives
        // clamp(1872, 160, 660) = 660 by clamp(990, 80, 190) = 190.
        if (_label.transform.parent is RectTransform panel)
            _label.rectTransform.sizeDelta = new Vector2(Mathf.Clamp(panel.rect.width - 48f, 160f, 660f),
                Mathf.Clamp(panel.rect.height - 90f, 80f, 190f));
        string text = detail.Length == 0 ? L.Resolve(heading) : L.Resolve(heading) + "\n" + L.Resolve(detail);
        // The text and active state are assigned only on change, so repeated calls with the same
        // values leave the label untouched.
        if (text != _text)
        {
            _text = text;
            _label.text = text;
        }
        if (!_visible)
        {
            _visible = true;
            _label.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Deactivates the label without destroying it; the next non-empty Update shows it again.
    /// </summary>
    internal void Hide()
    {
        if (_label != null && _visible) _label.gameObject.SetActive(false);
        _visible = false;
    }

    /// <summary>
    /// Destroys the label object; a later Update builds a new one.
    /// </summary>
    public void Dispose()
    {
        if (_label != null) Object.Destroy(_label.gameObject);
        _label = null; _text = ""; _visible = false;
    }
}
