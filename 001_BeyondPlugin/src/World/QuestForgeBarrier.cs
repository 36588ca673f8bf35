/*
 * Builds a closed barrier under a quest root: a solid box collider on the static_solid layer, plus
 * on clients a blue copy of the trader forcefield sphere stretched across the same aperture.
 * PrepareStep is polled and does one stage per frame: the collider, starting the lease load, the
 * load actions, checking the source, then creating the visual. SetOpen switches collider and
 * visual together and can only open a barrier that is Ready. Any preparation failure forces the
 * barrier closed. Dispose destroys the root and the copied material and releases this instance's
 * own lease.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Closed forge barrier with collision and a client-side forcefield presentation.</summary>
internal sealed class QuestForgeBarrier : IDisposable
{
    /// <summary>
    /// The shared mesh is a unit sphere, so the scales below equal sizes in metres.
    /// </summary>
    static readonly IReadOnlyDictionary<string,string> Sources = new Dictionary<string,string>(StringComparer.Ordinal)
    {
        // Trader shelter ForceField: 515 vertices, neutral 1-unit sphere, reviewed
        // wave distortion surface. Scaled below to an authored archway aperture.
        ["ForceField"] = "a5b9ec06e50ce46ee815658f83785f89"
    };
    static readonly IReadOnlyDictionary<string,string> NoMaterials = new Dictionary<string,string>();
    const string SourceName = "ForceField";

    /// <summary>
    /// Created with the instance and released in Dispose even if loading never started.
    /// </summary>
    readonly RiftNativeAssetLease _lease = new(Sources, NoMaterials);
    IEnumerator<Action> _loading;
    Transform _parent;
    GameObject _root;
    GameObject _visual;
    BoxCollider _collision;
    Material _material;
    Mesh _mesh;
    /// <summary>
    /// _frame holds the frame of the last step, so that repeated calls in one frame do nothing.
    /// </summary>
    int _stage, _frame = -1;
    bool _ready, _disposed, _open;

    internal string FailureReason { get; private set; } = "";
    internal bool Ready => _ready && !_disposed && FailureReason.Length == 0;
    /// <summary>
    /// Shows the lease status only once loading has begun at stage 2.
    /// </summary>
    internal string Status => FailureReason.Length > 0 ? FailureReason : Ready ? "Ready" : _stage >= 2 ? _lease.Status : "Preparing forge barrier";
    /// <summary>
    /// Lets callers recognise contacts with this barrier's collider.
    /// </summary>
    internal bool OwnsCollider(Collider collider) => collider != null && collider == (Collider)_collision;

    /// <summary>
    /// The collider exists from the first call, so the passage is blocked while the art loads. With
    /// N load actions, Ready is reached after N+5 calls on separate frames. The first parent binds
    /// the barrier; a different parent later throws.
    /// </summary>
    internal void PrepareStep(Transform parent)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(QuestForgeBarrier));
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        if (_parent != null && _parent != parent) throw new InvalidOperationException("Forge barrier cannot move between quest roots.");
        if (FailureReason.Length > 0) throw new InvalidOperationException(FailureReason);
        if (Ready || _frame == Time.frameCount) return;
        _frame = Time.frameCount;
        try
        {
            _parent = parent;
            if (_stage == 0)
            {
                _root = new GameObject("Beyond closed forge barrier");
                _root.transform.SetParent(parent, false);
                int layer = LayerMask.NameToLayer("static_solid");
                if (layer < 0) throw new InvalidOperationException("Forge barrier collision layer is unavailable.");
                _root.layer = layer;
                _collision = _root.AddComponent<BoxCollider>();
                // 128m × 112m aperture, as wide and high as the forcefield art, 1.2m slab.
                _collision.center = new Vector3(0f, 24f, 82f);
                // Centred at (0, 24, 82), the box spans x from −64 to 64, y from −32 to 80 and z
                // from 81.4 to 82.6 in parent space.
                _collision.size = new Vector3(128f, 112f, 1.2f);
                _collision.isTrigger = false;
                // A small contact offset keeps contacts near the visible slab rather than well in
                // front of it.
                _collision.contactOffset = .005f;
                _stage = 1;
            }
            else if (_stage == 1)
            {
                _loading = _lease.LoadSteps(new[] { SourceName }).GetEnumerator();
                _stage = 2;
            }
            else if (_stage == 2)
            {
                if (_loading == null) throw new InvalidOperationException("Forge barrier source preparation is missing.");
                if (_loading.MoveNext()) _loading.Current();
                else { _loading.Dispose(); _loading = null; _stage = 3; }
            }
            else if (_stage == 3)
            {
                InspectSource();
                _stage = 4;
            }
            else if (_stage == 4)
            {
                // Headless servers keep only the collider but still pass through this stage to
                // reach Ready.
                if (!ServerPresentation.Headless)
                {
                    if (_root == null || _mesh == null || _material == null) throw new InvalidOperationException("Forge barrier art is not prepared.");
                    _visual = new GameObject("Native blue trader forcefield", typeof(MeshFilter), typeof(MeshRenderer));
                    _visual.SetActive(false);
                    _visual.transform.SetParent(_root.transform, false);
                    // Depth scale 6 spans z 81.1 to 87.1, enclosing the 81.4 to 82.6 slab; x and y
                    // match the collider's 128 × 112 extent exactly.
                    _visual.transform.localPosition = new Vector3(0f, 24f, 84.1f);
                    _visual.transform.localScale = new Vector3(128f, 112f, 6f);
                    _visual.GetComponent<MeshFilter>().sharedMesh = _mesh;
                    var renderer = _visual.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = _material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    // The visual is shown only while the barrier is closed, matching the collider.
                    _visual.SetActive(!_open);
                }
                _stage = 5;
                _ready = true;
            }
        }
        catch (Exception error)
        {
            // Recording the reason makes Ready false, and SetOpen then refuses to open.
            FailureReason = "Forge barrier preparation failed: " + error.GetBaseException().Message;
            // Forces the barrier closed: the collider is enabled and the visual shown, so a
            // failure never leaves the passage open.
            _open = false;
            if (_collision != null) _collision.enabled = true;
            if (_visual != null) _visual.SetActive(true);
            throw new InvalidOperationException(FailureReason, error);
        }
    }

    /// <summary>
    /// Applies the same checks as the ward's source. The mesh is kept even when headless, but
    /// shader support is checked and the blue material copied only on clients.
    /// </summary>
    void InspectSource()
    {
        var source = _lease.Resolve(SourceName);
        if (source == null) throw new InvalidOperationException("Native trader forcefield source is unavailable.");
        var filters = source.GetComponentsInChildren<MeshFilter>(true);
        var renderers = source.GetComponentsInChildren<MeshRenderer>(true);
        if (filters.Length != 1 || renderers.Length != 1 || filters[0].transform != source.transform || renderers[0].transform != source.transform)
            throw new InvalidOperationException("Native trader forcefield hierarchy differs from its reviewed contract.");
        var mesh = filters[0].sharedMesh; var materials = renderers[0].sharedMaterials;
        if (mesh == null || mesh.name != "Sphere" || mesh.vertexCount != 515 || mesh.subMeshCount != 1
            || mesh.bounds.center.sqrMagnitude > .000001f || (mesh.bounds.size - Vector3.one).sqrMagnitude > .000001f
            || materials.Length != 1 || materials[0] == null || materials[0].name != SourceName)
            throw new InvalidOperationException("Native trader forcefield geometry or material differs from its reviewed contract.");
        var material = materials[0];
        if (material.shader == null || material.shader.name != "Custom/Distortion"
            || !material.HasProperty("_Color") || !material.HasProperty("_NormalTex") || !material.HasProperty("_WaveVel") || !material.HasProperty("_RefractionIntensity"))
            throw new InvalidOperationException("Native trader forcefield shader differs from its reviewed contract.");
        var normal = material.GetTexture("_NormalTex");
        if (normal == null || normal.name != "wave-normal_low" || normal.width != 64 || normal.height != 64)
            throw new InvalidOperationException("Native trader forcefield wave surface differs from its reviewed contract.");
        _mesh = mesh;
        if (ServerPresentation.Headless) return;
        if (!material.shader.isSupported)
            throw new InvalidOperationException("Native trader forcefield shader is unsupported on this render device.");
        _material = new Material(material) { name = "Beyond owned blue trader forcefield" };
        _material.SetColor("_Color", new Color(.025f, .24f, .64f, .62f));
    }

    /// <summary>
    /// Closing works at any time, even before ready or after a failure; opening needs Ready. After
    /// Dispose the call does nothing.
    /// </summary>
    internal void SetOpen(bool open)
    {
        if (_disposed) return;
        if (open && !Ready) throw new InvalidOperationException("Forge barrier cannot open before its protected presentation is ready.");
        _open = open;
        if (_collision != null) _collision.enabled = !open;
        if (_visual != null) _visual.SetActive(!open);
    }

    /// <summary>
    /// Safe to call repeatedly. Destroying the root also removes the collider and visual; the
    /// native mesh is dropped but not destroyed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true; _ready = false;
        _loading?.Dispose(); _loading = null;
        if (_root != null) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _root = null; _visual = null; _collision = null; _material = null; _mesh = null;
        _lease.Dispose();
    }
}
