/*
 * Event-system callbacks from small uGUI MonoBehaviours are forwarded to static MarketplaceView
 * methods, so these components hold almost no state of their own. They cover price-field focus,
 * viewport destruction, row hover, and backpack cell click, drag and drop. MarketplaceVisualStyle
 * holds the shared palette and builds decorative child nodes: an optional embedded horizon image
 * loaded lazily once, a violet veil and thin frames. It also sets the tint colors for buttons and
 * input fields. MarketplaceBorderGraphic draws the hollow frame mesh that those helpers attach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    /// <summary>
    /// Selecting the price field or pressing it with the left button starts editing, and losing
    /// selection finishes it. One left click can raise both OnPointerDown and OnSelect, so
    /// BeginPriceEditing may run twice per click.
    /// </summary>
    internal sealed class MarketplacePriceInputEvents : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerDownHandler
    {
        public void OnSelect(BaseEventData data)
        {
            MarketplaceView.BeginPriceEditing();
        }

        public void OnDeselect(BaseEventData data)
        {
            MarketplaceView.FinishPriceEditing();
        }

        public void OnPointerDown(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left) MarketplaceView.BeginPriceEditing();
        }
    }

    /// <summary>
    /// Passes itself to the view, so the view can tell which viewport object went away.
    /// </summary>
    internal sealed class MarketplaceViewportLifetime : MonoBehaviour
    {
        private void OnDestroy()
        {
            MarketplaceView.ViewportDestroyed(this);
        }
    }

    /// <summary>
    /// Slot is assigned by whoever builds the row and is passed through unchanged with every hover
    /// change.
    /// </summary>
    internal sealed class MarketplaceRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal int Slot;

        public void OnPointerEnter(PointerEventData data)
        {
            MarketplaceView.Hover(Slot, true);
        }

        public void OnPointerExit(PointerEventData data)
        {
            MarketplaceView.Hover(Slot, false);
        }

        /// <summary>
        /// Also reports hover ending when the row is disabled, so a row hidden under the pointer
        /// does not stay marked as hovered.
        /// </summary>
        private void OnDisable()
        {
            MarketplaceView.Hover(Slot, false);
        }
    }

    /// <summary>
    /// Id, Generation and Revision describe what the cell currently shows and are written from
    /// outside whenever it is rebound. A press stores a snapshot of them, and a click or drag acts
    /// only while SamePress still holds. For example, a press on Id "a" at revision 7 followed by a
    /// refresh to revision 8 before release makes SamePress false, so nothing is chosen. An empty
    /// Id never matches.
    /// </summary>
    internal sealed class MarketplaceBackpackCellInput : MonoBehaviour,
        IPointerDownHandler, IPointerClickHandler, ISubmitHandler,
        IPointerEnterHandler, IPointerExitHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal string Id = "";
        internal long Generation;
        internal long Revision;
        private string _pressedId = "";
        private long _pressedGeneration;
        private long _pressedRevision;
        private bool _dragging;
        private bool _wasDragged;
        private bool SamePress => Id.Length > 0 && Id == _pressedId &&
            Generation == _pressedGeneration && Revision == _pressedRevision;

        public void OnPointerDown(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left) return;
            _pressedId = Id;
            _pressedGeneration = Generation;
            _pressedRevision = Revision;
            _wasDragged = false;
        }

        /// <summary>
        /// The stored press values equal the current ones here because SamePress was just checked.
        /// A release that followed a drag is ignored.
        /// </summary>
        public void OnPointerClick(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left && !_wasDragged && SamePress)
                MarketplaceView.ChooseBackpack(_pressedGeneration, _pressedRevision, _pressedId);
        }

        /// <summary>
        /// Keyboard or gamepad submit has no press to compare against, so it uses the cell's
        /// current values directly.
        /// </summary>
        public void OnSubmit(BaseEventData data)
        {
            MarketplaceView.ChooseBackpack(Generation, Revision, Id);
        }

        public void OnPointerEnter(PointerEventData data)
        {
            MarketplaceView.HoverBackpack(Generation, Revision, Id, true);
        }

        public void OnPointerExit(PointerEventData data)
        {
            MarketplaceView.HoverBackpack(Generation, Revision, Id, false);
        }

        /// <summary>
        /// _wasDragged is set even when BeginBackpackDrag refuses the drag, so the click that
        /// follows the release is still suppressed. Only an accepted drag sets _dragging.
        /// </summary>
        public void OnBeginDrag(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || !SamePress) return;
            _wasDragged = true;
            _dragging = MarketplaceView.BeginBackpackDrag(
                _pressedGeneration, _pressedRevision, _pressedId, data.position);
        }

        public void OnDrag(PointerEventData data)
        {
            if (_dragging) MarketplaceView.MoveBackpackDrag(data.position);
        }

        /// <summary>
        /// End of drag always cancels. A successful drop is reported separately by
        /// MarketplaceBackpackDropTarget.OnDrop, which Unity's input modules deliver before
        /// OnEndDrag.
        /// </summary>
        public void OnEndDrag(PointerEventData data)
        {
            if (_dragging) MarketplaceView.CancelBackpackDrag();
            _dragging = false;
        }

        /// <summary>
        /// Clearing _pressedId makes SamePress fail, so a click arriving after re-enable cannot act
        /// on a stale press. Any drag and hover in progress are ended as well.
        /// </summary>
        private void OnDisable()
        {
            if (_dragging) MarketplaceView.CancelBackpackDrag();
            _dragging = false;
            _pressedId = "";
            MarketplaceView.HoverBackpack(Generation, Revision, Id, false);
        }
    }

    /// <summary>
    /// Reacts only to left-button drags that started on a backpack cell, so drags from other UI
    /// elements dropped here are ignored.
    /// </summary>
    internal sealed class MarketplaceBackpackDropTarget : MonoBehaviour, IDropHandler
    {
        public void OnDrop(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left &&
                data.pointerDrag != null &&
                data.pointerDrag.GetComponent<MarketplaceBackpackCellInput>() != null)
                MarketplaceView.DropBackpack();
        }
    }

    /// <summary>
    /// _horizon caches the decoded texture. _artAttempted keeps LoadArt to a single try, success or
    /// failure, until Dispose resets it.
    /// </summary>
    internal static class MarketplaceVisualStyle
    {
        internal static readonly Color Gold = new Color(.94f,.80f,.49f,1);
        internal static readonly Color Ink = new Color(.93f,.90f,.98f,1);
        internal static readonly Color Muted = new Color(.70f,.65f,.79f,1);
        internal static readonly Color Backing = new Color(.026f,.013f,.065f,1);
        internal static readonly Color Panel = new Color(.045f,.026f,.082f,1);
        internal static readonly Color Popup = new Color(.052f,.029f,.095f,1);
        internal static readonly Color ButtonFill = new Color(.13f,.075f,.205f,1);
        internal static readonly Color Selected = new Color(.205f,.120f,.300f,1);
        internal static readonly Color Primary = new Color(.30f,.225f,.130f,1);
        internal static readonly Color RowEven = new Color(.075f,.046f,.115f,1);
        internal static readonly Color RowOdd = new Color(.055f,.032f,.090f,1);
        internal static readonly Color Cell = new Color(.105f,.065f,.160f,1);
        internal static readonly Color Border = new Color(.40f,.29f,.50f,.90f);
        internal static readonly Color GoldBorder = new Color(.75f,.57f,.31f,.90f);
        private static Texture2D _horizon;
        private static bool _artAttempted;

        /// <summary>
        /// Children are added in drawing order: horizon, then veil, then gold frame. Each later
        /// sibling renders on top of the earlier ones.
        /// </summary>
        internal static void Background(GameObject parent)
        {
            LoadArt();
            if (_horizon != null)
            {
                RawImage horizon = (RawImage)Node(parent.transform, "accepted Beyond cosmic horizon")
                    .AddComponent<RawImage>();
                horizon.texture = _horizon;
                horizon.raycastTarget = false;
                horizon.color = new Color(.78f,.63f,1,.40f);
                // The art is center-cropped to a 1.6 aspect instead of stretched. With 4096x1366
                // art the aspect is about 3.0, so visible is about 0.533 and verticalVisible is 1,
                // giving uvRect x of about 0.233 and width of about 0.533, which is the middle
                // slice.
                float frameAspect = 1.6f;
                float artAspect = (float)_horizon.width / _horizon.height;
                float visible = Mathf.Min(1, frameAspect / artAspect);
                float verticalVisible = Mathf.Min(1, artAspect / frameAspect);
                horizon.uvRect = new Rect(
                    (1 - visible) * .5f, (1 - verticalVisible) * .5f,
                    visible, verticalVisible);
            }
            Image wash = (Image)Node(parent.transform, "quiet cosmic violet veil").AddComponent<Image>();
            wash.color = new Color(.025f,.012f,.060f,.78f);
            wash.raycastTarget = false;
            Frame(parent, GoldBorder);
        }
        internal static void Frame(GameObject parent, Color color)
        {
            BorderGraphic(parent.transform, color);
        }
        private static MarketplaceBorderGraphic BorderGraphic(Transform parent, Color color)
        {
            MarketplaceBorderGraphic graphic = Node(parent, "market frame").AddComponent<MarketplaceBorderGraphic>();
            graphic.color = color;
            graphic.raycastTarget = false;
            return graphic;
        }
        /// <summary>
        /// Every other Image under the button, inactive ones included, is hidden, leaving the root
        /// plate as the only fill. The plate is white so the ColorTint colors from Tint show
        /// unchanged. A Text child is expected for the caption, and the caption and frame are
        /// stored on MarketplaceButtonVisual so Tint can restyle them later.
        /// </summary>
        internal static void Configure(Button button)
        {
            Image plate = button.GetComponent<Image>();
            foreach (Image existing in button.GetComponentsInChildren<Image>(true))
                if (existing != plate) existing.enabled = false;
            plate.enabled = true;
            plate.sprite = null;
            plate.type = Image.Type.Simple;
            plate.color = Color.white;
            button.targetGraphic = plate;
            button.transition = Selectable.Transition.ColorTint;
            Text caption = button.GetComponentInChildren<Text>(true);
            caption.color = Ink;
            caption.supportRichText = false;
            caption.raycastTarget = false;
            MarketplaceButtonVisual material = button.gameObject.AddComponent<MarketplaceButtonVisual>();
            material.Caption = caption;
            material.Frame = BorderGraphic(button.transform, Border);
            Tint(button, ButtonFill);
        }
        /// <summary>
        /// Hover and selected states are 20% toward Gold, pressed is 25% toward Backing, and
        /// disabled is 62% toward Backing. Caption color reads button.interactable at call time, so
        /// Tint must be called again after interactability changes. Caption and frame are restyled
        /// only on buttons that went through Configure.
        /// </summary>
        internal static void Tint(Button button, Color fill, bool primary = false, bool selected = false)
        {
            ColorBlock colors = button.colors;
            colors.normalColor = fill;
            colors.highlightedColor = Color.Lerp(fill, Gold, .20f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = Color.Lerp(fill, Backing, .25f);
            colors.disabledColor = Color.Lerp(fill, Backing, .62f);
            colors.colorMultiplier = 1;
            colors.fadeDuration = .08f;
            button.colors = colors;
            MarketplaceButtonVisual material = button.GetComponent<MarketplaceButtonVisual>();
            if (material != null)
            {
                material.Caption.color = !button.interactable ? Muted :
                    primary || selected ? Gold : Ink;
                material.Frame.color = primary || selected ? GoldBorder : Border;
            }
        }
        /// <summary>
        /// The target graphic is white so the Cell and Selected tint colors appear as the field's
        /// actual fill.
        /// </summary>
        internal static void Configure(InputField input)
        {
            input.targetGraphic.color = Color.white;
            ColorBlock colors = input.colors;
            colors.normalColor = Cell;
            colors.highlightedColor = Selected;
            colors.selectedColor = Selected;
            colors.pressedColor = Selected;
            colors.disabledColor = Backing;
            colors.colorMultiplier = 1;
            colors.fadeDuration = .08f;
            input.colors = colors;
            input.transition = Selectable.Transition.ColorTint;
            input.customCaretColor = true;
            input.caretColor = Gold;
            input.selectionColor = new Color(.55f,.36f,.72f,.5f);
            Frame(input.gameObject, Border);
        }
        /// <summary>
        /// Anchored and pivoted at the parent's top-left corner, with y counting downward from the
        /// top, hence the negation. The line is always 1 unit tall.
        /// </summary>
        internal static Image Rule(Transform parent, float x, float y, float width, Color color)
        {
            Image image = (Image)Node(parent, "market divider").AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            RectTransform rt = image.rectTransform;
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0,1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, 1);
            return image;
        }
        /// <summary>
        /// Each node is prefixed "Beyond ", takes the parent's layer so the same cameras and
        /// raycasts see it, and stretches to fill the parent exactly.
        /// </summary>
        private static GameObject Node(Transform parent, string name)
        {
            GameObject value = new GameObject(
                "Beyond " + name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            value.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)value.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return value;
        }

        /// <summary>
        /// Failures inside, whether a missing resource, a failed decode or wrong dimensions, end in
        /// the outer catch. That catch only logs a warning and leaves _horizon null, so Background
        /// then skips the horizon layer. The 2x2 size is replaced when LoadImage decodes the bytes,
        /// and passing true releases the CPU-side pixel copy.
        /// </summary>
        private static void LoadArt()
        {
            if (_artAttempted) return;
            _artAttempted = true;
            try
            {
                var assembly = typeof(MarketplaceVisualStyle).Assembly;
                using (var stream = assembly.GetManifestResourceStream(
                    "Beyond.Refuge.CosmicHorizon.png") ??
                    throw new InvalidDataException("Missing accepted Beyond horizon resource."))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "Beyond market cosmic horizon",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };
                    try
                    {
                        // Only an image of exactly 4096x1366 is accepted. Any other size is
                        // treated as a failure.
                        if (!image.LoadImage(memory.ToArray(), true) ||
                            image.width != 4096 || image.height != 1366)
                            throw new InvalidDataException(
                                "Accepted Beyond horizon dimensions differ from the inspected resource.");
                        _horizon = image;
                    }
                    catch
                    {
                        // The partly built texture is destroyed before rethrowing so a rejected
                        // image is not leaked.
                        UnityEngine.Object.Destroy(image);
                        throw;
                    }
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning("Beyond market horizon unavailable; opaque violet backing retained: "
                    + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Resetting _artAttempted lets the next Background call load the art again.
        /// </summary>
        internal static void Dispose()
        {
            if (_horizon != null) UnityEngine.Object.Destroy(_horizon);
            _horizon = null;
            _artAttempted = false;
        }
    }

    /// <summary>
    /// Links a configured button to its caption and frame so Tint can recolor them without
    /// searching the hierarchy.
    /// </summary>
    internal sealed class MarketplaceButtonVisual : MonoBehaviour
    {
        internal Text Caption;
        internal MarketplaceBorderGraphic Frame;
    }

    /// <summary>
    /// Vertices 0 to 3 are the outer corners (bottom-left, top-left, top-right, bottom-right), and
    /// 4 to 7 are the same corners moved inward.
    /// </summary>
    internal sealed class MarketplaceBorderGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = GetPixelAdjustedRect();
            if (r.width <= 0 || r.height <= 0) return;
            // The inset is one unit, capped at half the shorter side so the inner corners never
            // cross. A rect 1.4 units tall gets an inset of 0.7, and its inner edge collapses to a
            // line.
            float inset = Mathf.Min(1, Mathf.Min(r.width, r.height) * .5f);
            Color32 color = this.color;
            mesh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMin + inset, r.yMin + inset), color, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMin + inset, r.yMax - inset), color, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMax - inset, r.yMax - inset), color, Vector2.zero);
            mesh.AddVert(new Vector3(r.xMax - inset, r.yMin + inset), color, Vector2.zero);
            // Full rectangle minus its inset center is four non-overlapping bands.
            mesh.AddTriangle(0, 1, 5); mesh.AddTriangle(5, 4, 0);
            mesh.AddTriangle(1, 2, 6); mesh.AddTriangle(6, 5, 1);
            mesh.AddTriangle(2, 3, 7); mesh.AddTriangle(7, 6, 2);
            mesh.AddTriangle(3, 0, 4); mesh.AddTriangle(4, 7, 3);
        }
    }
}
