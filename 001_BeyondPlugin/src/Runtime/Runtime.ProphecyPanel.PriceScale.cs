/*
 * Lays a tinted copy of a button's own sprite inside that button's image, clipped to the area
 * inside the sprite's border. Install builds two objects under the image: a RectMask2D child inset
 * by the border thickness, and an Image grandchild that copies the native sprite settings and is
 * pushed back out by the same amounts. The copy therefore lines up exactly with the native image,
 * but only its interior shows. LateUpdate refits the insets whenever the native rect changes size
 * and re-applies an orange tint derived from the native colour each frame.
 */
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Beyond.Plugin.Runtime;

internal sealed class ProphecyUniqueInterior : MonoBehaviour
{
    private Image _native, _texture;
    private RectTransform _clip, _copy;
    private Vector2 _fittedSize;
    private bool _hasFitted, _fitting;

    /// <summary>
    /// Returns without adding anything when the image has no sprite. The interior is made first
    /// sibling so it draws just after the button image and before the button's other children.
    /// </summary>
    internal static void Install(Button button)
    {
        var image = button.image;
        if (image == null || (image.overrideSprite ?? image.sprite) == null) return;
        var interior = new GameObject("Unique native-texture interior", typeof(RectTransform), typeof(RectMask2D));
        interior.layer = image.gameObject.layer;
        interior.transform.SetParent(image.transform, false);
        interior.transform.SetAsFirstSibling();
        var panel = interior.AddComponent<ProphecyUniqueInterior>();
        panel._native = image;
        panel._clip = (RectTransform)interior.transform;
        var backing = new GameObject("Orange-filtered native backing", typeof(RectTransform), typeof(Image));
        backing.layer = image.gameObject.layer;
        backing.transform.SetParent(interior.transform, false);
        panel._copy = (RectTransform)backing.transform;
        panel._texture = backing.GetComponent<Image>();
        var color = panel._texture;
        color.sprite = image.sprite; color.overrideSprite = image.overrideSprite; color.type = image.type;
        color.material = image.material; color.preserveAspect = image.preserveAspect;
        color.fillCenter = image.fillCenter; color.fillMethod = image.fillMethod;
        color.fillOrigin = image.fillOrigin; color.fillAmount = image.fillAmount;
        color.fillClockwise = image.fillClockwise;
        color.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier;
        color.useSpriteMesh = image.useSpriteMesh;
        color.maskable = true; color.raycastTarget = false;
        // Fit and colour are applied immediately so the first rendered frame is correct without
        // waiting for LateUpdate.
        panel.FitIfChanged();
        panel.LateUpdate();
    }

    /// <summary>
    /// The _fitting flag stops re-entry while a fit is running. The size cache skips refits until
    /// the native rect's size actually changes.
    /// </summary>
    private void FitIfChanged()
    {
        if (_fitting || _native == null || _texture == null) return;
        var size = _native.rectTransform.rect.size;
        if (_hasFitted && _fittedSize.Equals(size)) return;
        _fitting = true;
        try { Fit(); _fittedSize = size; _hasFitted = true; }
        finally { _fitting = false; }
    }

    /// <summary>
    /// sx and sy turn sprite border pixels into local units. Sliced and tiled images draw borders
    /// at pixels-per-unit scale; other types stretch the whole sprite. For example, a simple
    /// 200-wide rect with a 100-pixel sprite and a 10-pixel left border gives sx 2, so l is max(6,
    /// 21) = 21. Every inset is at least 6 units.
    /// </summary>
    private void Fit()
    {
        var sprite = _native.overrideSprite ?? _native.sprite;
        if (sprite == null) return;
        Rect r = _native.rectTransform.rect;
        Vector4 b = sprite.border;
        float sx, sy;
        if (_native.type == Image.Type.Sliced || _native.type == Image.Type.Tiled) { sx = sy = 1f / Mathf.Max(.001f, _native.pixelsPerUnit * _native.pixelsPerUnitMultiplier); }
        else { sx = r.width / Mathf.Max(1f, sprite.rect.width); sy = r.height / Mathf.Max(1f, sprite.rect.height); }
        float l = Mathf.Max(6f, b.x * sx + 1), bo = Mathf.Max(6f, b.y * sy + 1), ri = Mathf.Max(6f, b.z * sx + 1), t = Mathf.Max(6f, b.w * sy + 1);
        _clip.anchorMin = Vector2.zero; _clip.anchorMax = Vector2.one;
        _clip.offsetMin = new Vector2(l, bo); _clip.offsetMax = new Vector2(-ri, -t);
        // These offsets are the exact negatives of the clip insets, so the copy covers the native
        // image's full rect while the mask hides its border.
        _copy.anchorMin = Vector2.zero; _copy.anchorMax = Vector2.one;
        _copy.offsetMin = new Vector2(-l, -bo); _copy.offsetMax = new Vector2(ri, t);
    }

    /// <summary>
    /// The red channel is kept, green is scaled by 118/255 and blue by 43/255, and alpha by 0.48.
    /// The renderer colour is copied too, so colour changes the native image applies through its
    /// CanvasRenderer also reach the copy.
    /// </summary>
    private void LateUpdate()
    {
        if (_native == null || _texture == null) return;
        FitIfChanged();
        var c = _native.color;
        _texture.color = new Color(c.r, c.g * 118f / 255f, c.b * 43f / 255f, c.a * .48f);
        _texture.canvasRenderer.SetColor(_native.canvasRenderer.GetColor());
    }
}
