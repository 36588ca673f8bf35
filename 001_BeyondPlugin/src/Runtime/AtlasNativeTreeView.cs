/*
 * Three components drive the native atlas tree view. AtlasNativeNode passes hover and click events
 * for one node id to an AtlasTreeView, and keeps ticking the native hover animation.
 * AtlasNativePan turns left-button drags into pan deltas and scroll-wheel movement into zoom
 * steps. AtlasRoadGraphic builds one link per catalogue edge and adds a sibling glow mesh that
 * shares the same link list. Calling SetAllocation afterwards marks each link as refund, taken or
 * half-lit.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime;

internal sealed class AtlasNativeNode : MonoBehaviour
{
    private string _id = "";
    private AtlasTreeView _owner = null!;
    private NodeView _native = null!;
    private bool _animate;

    internal void Bind(AtlasTreeView owner, string id, NodeView native)
    {
        _owner = owner; _id = id; _native = native;
    }
    internal void Hover(bool on)
    {
        PovAtlasBridge.NativeHover(_native, on);
        _animate = true;
        _owner.Hover(_id, on);
    }
    internal void Click(PointerEventData.InputButton button) => _owner.Click(_id, button);
    /// <summary>
    /// Ticking continues each frame while TickHover returns true and stops once it returns false,
    /// using unscaled time so the animation ignores Time.timeScale.
    /// </summary>
    private void Update() { if (_animate) _animate = _native.TickHover(Time.unscaledDeltaTime); }
}

internal sealed class AtlasNativePan : MonoBehaviour, IDragHandler, IScrollHandler
{
    private System.Action<Vector2> _pan = null!;
    private System.Action<float> _zoom = null!;
    internal void Bind(System.Action<Vector2> pan, System.Action<float> zoom) => (_pan, _zoom) = (pan, zoom);
    /// <summary>
    /// Drags with other mouse buttons are ignored, so they do not pan.
    /// </summary>
    public void OnDrag(PointerEventData data) { if (data.button == PointerEventData.InputButton.Left) _pan(data.delta); }
    public void OnScroll(PointerEventData data) => _zoom(data.scrollDelta.y);
}

internal sealed class AtlasRoadGraphic : LinkMesh
{
    private readonly System.Collections.Generic.List<AtlasEdge> _edges = new();
    private LinkMesh? _halo;

    internal void Initialize(System.Collections.Generic.IReadOnlyDictionary<string, Vector2> positions)
    {
        Links = new System.Collections.Generic.List<LinkView>(AtlasCatalogue.Edges.Count);
        CutByZones = false;
        Width = 3.6F;
        Glow = false;
        foreach (var edge in AtlasCatalogue.Edges)
        {
            var source = AtlasTreeLayout.EdgePath(edge);
            var path = new Vector2[source.Count];
            for (var i = 0; i < source.Count; i++) path[i] = new Vector2(source[i].Item1, source[i].Item2);
            // The first and last points are replaced by the laid-out node positions, so each road
            // meets its nodes, while the interior points follow the layout path.
            path[0] = positions[edge.A];
            path[^1] = positions[edge.B];
            // The _edges and Links lists are filled in step, so index i in SetAllocation pairs an
            // edge with its link.
            _edges.Add(edge);
            Links.Add(new LinkView { Path = path });
        }

        var haloObject = new GameObject("Atlas native connection glow",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(LinkMesh));
        haloObject.transform.SetParent(transform.parent, false);
        // Inserting the halo at this graphic's sibling index pushes this graphic one slot later,
        // so the glow is drawn behind the roads; the copied rect settings keep the two meshes
        // aligned.
        haloObject.transform.SetSiblingIndex(transform.GetSiblingIndex());
        var halo = (RectTransform)haloObject.transform;
        var own = (RectTransform)transform;
        halo.anchorMin = own.anchorMin; halo.anchorMax = own.anchorMax; halo.pivot = own.pivot;
        halo.anchoredPosition = own.anchoredPosition; halo.sizeDelta = own.sizeDelta;
        _halo = haloObject.GetComponent<LinkMesh>();
        _halo.raycastTarget = false;
        // Because the halo shares the same list, the flags that SetAllocation sets on each
        // LinkView affect both meshes.
        _halo.Links = Links;
        _halo.Glow = true;
        _halo.Width = 8F;
        _halo.CutByZones = false;
        SetVerticesDirty();
        _halo.SetVerticesDirty();
    }

    internal void SetAllocation(System.Collections.Generic.IEnumerable<string> nodes,
        System.Collections.Generic.IEnumerable<string> refunds)
    {
        // A null list counts as empty, and "start" always counts as taken.
        var taken = new System.Collections.Generic.HashSet<string>(nodes ?? System.Array.Empty<string>(), System.StringComparer.Ordinal) { "start" };
        var refund = new System.Collections.Generic.HashSet<string>(refunds ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        for (var i = 0; i < _edges.Count; i++)
        {
            var edge = _edges[i]; var path = Links[i];
            // A link is previewed as a refund when at least one end is being refunded and each end
            // is either refunded or taken; for example, A refunded with B taken previews, but A
            // refunded with B untaken does not.
            var preview = (refund.Contains(edge.A) || refund.Contains(edge.B)) && (refund.Contains(edge.A) || taken.Contains(edge.A)) && (refund.Contains(edge.B) || taken.Contains(edge.B));
            path.Refund = preview;
            path.Taken = !preview && taken.Contains(edge.A) && taken.Contains(edge.B);
            path.Half = taken.Contains(edge.A) || taken.Contains(edge.B);
        }
        SetVerticesDirty();
        _halo?.SetVerticesDirty();
    }
    /// <summary>
    /// The halo is a separate GameObject, so its active state and lifetime are made to follow this
    /// graphic.
    /// </summary>
    protected override void OnEnable() { base.OnEnable(); if (_halo != null) _halo.gameObject.SetActive(true); }
    protected override void OnDisable() { if (_halo != null) _halo.gameObject.SetActive(false); base.OnDisable(); }
    protected override void OnDestroy() { if (_halo != null) Destroy(_halo.gameObject); _halo = null; base.OnDestroy(); }
}
