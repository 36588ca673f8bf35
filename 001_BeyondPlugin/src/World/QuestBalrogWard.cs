/*
 * Loads the trader forcefield sphere once per scene through a staged preparation that does at most
 * one step per frame, copies its material in blue, and lets each component put a scaled copy of
 * that sphere over its character while the character's ZDO reports it as warded and it is still
 * alive. All instances share the static lease, loading enumerator, mesh, material, stage and
 * failure. ClearWorld resets that state whenever the scene instance changes. PrepareStep must be
 * polled until Ready before any instance can show its visual. Each instance also tints its skinned
 * mesh once when its ZDO marks it as a mirror, and a Harmony postfix rewrites the hover name for
 * characters in the Balrog group. Headless servers skip all art and become ready on their first
 * step.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Client-only blue ward presentation for the quest Balrog and tint for its mirror image.</summary>
internal sealed class QuestBalrogWard : MonoBehaviour
{
    /// <summary>
    /// Maps the source name to the asset key handed to RiftNativeAssetLease; SourceName must be a
    /// key here so LoadSteps and Resolve can find it.
    /// </summary>
    static readonly IReadOnlyDictionary<string,string> Sources = new Dictionary<string,string>(StringComparer.Ordinal)
    {
        ["ForceField"] = "a5b9ec06e50ce46ee815658f83785f89"
    };
    /// <summary>
    /// Empty material map for the lease, so only the source prefab is requested.
    /// </summary>
    static readonly IReadOnlyDictionary<string,string> NoMaterials = new Dictionary<string,string>();
    /// <summary>
    /// Instances that currently own a visual; AttachVisual caps this at eight and ClearWorld drains
    /// it.
    /// </summary>
    static readonly List<QuestBalrogWard> Visuals = new(8);
    const string SourceName = "ForceField";
    static ZNetScene _scene;
    static RiftNativeAssetLease _lease;
    /// <summary>
    /// Load actions produced by the lease; stage 1 runs one action per PrepareStep call.
    /// </summary>
    static IEnumerator<Action> _loading;
    static Mesh _mesh;
    static Material _material;
    /// <summary>
    /// _stage moves from 0 to 3 before _ready is set; _workFrame holds the frame of the last step
    /// so that a second call in the same frame does nothing.
    /// </summary>
    static int _stage, _workFrame = -1;
    static bool _ready;
    /// <summary>
    /// Sticky failure text; while it is non-empty, PrepareStep rethrows it and Ready stays false
    /// until ClearWorld empties it.
    /// </summary>
    static string _failure = "";

    Character _body;
    ZNetView _view;
    GameObject _visual;
    MaterialPropertyBlock _imageTint;
    /// <summary>
    /// Next unscaled time at which Update does work, which limits the checks to about ten per
    /// second.
    /// </summary>
    double _next;
    bool _warned;
    /// <summary>
    /// Makes the tint run at most once per instance, even when it throws.
    /// </summary>
    bool _tintAttempted;

    /// <summary>
    /// Also requires the scene captured during preparation to still be the live one, so a scene
    /// change makes Ready false before the next PrepareStep clears the old state. Clients
    /// additionally need the mesh and the copied material.
    /// </summary>
    internal static bool Ready => _ready && ZNetScene.instance != null && _scene == ZNetScene.instance && _failure.Length == 0 && (ServerPresentation.Headless || (_mesh != null && _material != null));
    /// <summary>
    /// Reports in priority order: the failure, then "Ready", then the lease's own status, and the
    /// default text only while no lease exists.
    /// </summary>
    internal static string Status => _failure.Length > 0 ? _failure : Ready ? "Ready" : _lease?.Status ?? "Preparing Balrog ward";

    /// <summary>
    /// Advances preparation by one stage per frame. On a client whose lease yields N load actions,
    /// stage 0 takes one call, stage 1 takes N+1 calls, and stages 2 and 3 take one call each, so
    /// Ready is reached after N+4 frames.
    /// </summary>
    internal static void PrepareStep()
    {
        var scene = ZNetScene.instance;
        if (scene == null) return;
        // A new scene discards everything built for the previous one, including a recorded
        // failure.
        if (_scene != scene)
        {
            ClearWorld();
            _scene = scene;
        }
        // Throwing on every call after a failure keeps callers from treating a failed preparation
        // as still pending.
        if (_failure.Length > 0) throw new InvalidOperationException(_failure);
        if (Ready || _workFrame == Time.frameCount) return;
        _workFrame = Time.frameCount;
        try
        {
            if (ServerPresentation.Headless)
            {
                _ready = true;
            }
            else if (_stage == 0)
            {
                _lease = new RiftNativeAssetLease(Sources, NoMaterials);
                _loading = _lease.LoadSteps(new[] { SourceName }).GetEnumerator();
                _stage = 1;
            }
            else if (_stage == 1)
            {
                if (_loading == null) throw new InvalidOperationException("Balrog ward source preparation is missing.");
                if (_loading.MoveNext()) _loading.Current();
                else { _loading.Dispose(); _loading = null; _stage = 2; }
            }
            else if (_stage == 2)
            {
                InspectSource();
                _stage = 3;
            }
            else
            {
                _ready = true;
            }
        }
        catch (Exception error)
        {
            // The failure is recorded before rethrowing, so later calls fail immediately without
            // retrying any stage.
            _failure = "Balrog ward preparation failed: " + error.GetBaseException().Message;
            throw new InvalidOperationException(_failure, error);
        }
    }

    /// <summary>
    /// Accepts the resolved prefab only if it is a single root carrying the one mesh filter and
    /// renderer, holding a unit sphere at the origin with one submesh and the expected distortion
    /// shader, properties and normal texture. Any mismatch throws, and PrepareStep turns that into
    /// the sticky failure. The native mesh is used as is; the material is copied.
    /// </summary>
    static void InspectSource()
    {
        var source = _lease?.Resolve(SourceName);
        if (source == null)
            throw new InvalidOperationException("Native trader forcefield source is unavailable.");
        var filters = source.GetComponentsInChildren<MeshFilter>(true);
        var renderers = source.GetComponentsInChildren<MeshRenderer>(true);
        if (filters.Length != 1 || renderers.Length != 1
            || filters[0].transform != source.transform || renderers[0].transform != source.transform)
            throw new InvalidOperationException("Native trader forcefield hierarchy differs from its reviewed contract.");
        var mesh = filters[0].sharedMesh;
        var materials = renderers[0].sharedMaterials;
        // A squared tolerance of 0.000001 allows each bound to be off by about 0.001, so the
        // sphere's diameter is 1 and scale values become sizes in metres.
        if (mesh == null || mesh.name != "Sphere" || mesh.vertexCount != 515 || mesh.subMeshCount != 1
            || mesh.bounds.center.sqrMagnitude > 0.000001f || (mesh.bounds.size - Vector3.one).sqrMagnitude > 0.000001f
            || materials.Length != 1 || materials[0] == null || materials[0].name != SourceName)
            throw new InvalidOperationException("Native trader forcefield geometry or material differs from its reviewed contract.");
        var material = materials[0];
        if (material.shader == null || material.shader.name != "Custom/Distortion" || !material.shader.isSupported
            || !material.HasProperty("_Color") || !material.HasProperty("_NormalTex") || !material.HasProperty("_WaveVel")
            || !material.HasProperty("_RefractionIntensity"))
            throw new InvalidOperationException("Native trader forcefield shader differs from its reviewed contract or is unsupported.");
        var normal = material.GetTexture("_NormalTex");
        if (normal == null || normal.name != "wave-normal_low" || normal.width != 64 || normal.height != 64)
            throw new InvalidOperationException("Native trader forcefield wave surface differs from its reviewed contract.");
        _mesh = mesh;
        // The copy keeps SetColor from changing the native material. All visuals share it, and
        // ClearWorld destroys it.
        _material = new Material(material) { name = "Beyond shared Balrog mirror ward" };
        _material.SetColor("_Color", new Color(0.035f, 0.28f, 0.80f, 0.62f));
    }

    void Awake()
    {
        // Either component can be missing; Update then never finds a ZDO or a live body and never
        // shows the ward.
        _body = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
    }

    void Update()
    {
        if (ServerPresentation.Headless || Time.unscaledTimeAsDouble < _next) return;
        _next = Time.unscaledTimeAsDouble + .1d;
        // The ZDO is used only when the scene maps its uid back to this very object, so a stale or
        // duplicate instance gets null and keeps its ward hidden.
        var zdo = _view != null && _view.IsValid() && ZNetScene.instance != null
            && ZNetScene.instance.FindInstance(_view.GetZDO().m_uid) == gameObject
            ? _view.GetZDO() : null;
        if (zdo != null && QuestBalrogControl.IsMirror(zdo) && !_tintAttempted)
        {
            _tintAttempted = true;
            try { TintImage(); }
            catch (Exception error)
            {
                Debug.LogWarning("Beyond: exact quest Balrog image tint was unavailable: " + error.GetBaseException().Message);
            }
        }
        // The ward shows only while preparation is ready, the body is alive and the ZDO is flagged
        // warded; any other case hides an existing visual below.
        var active = Ready && _body != null && _body.GetHealth() > 0f && zdo != null && QuestBalrogControl.Warded(zdo);
        if (active && _visual == null)
        {
            try { AttachVisual(); }
            catch (Exception error)
            {
                // Destroys a half-built visual and unregisters it, so a failed attach neither
                // leaks nor uses up capacity.
                ReleaseVisual();
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("Beyond: exact quest Balrog ward presentation was unavailable: " + error.GetBaseException().Message);
                }
                // Do not retry per tick.
                enabled = false;
                return;
            }
        }
        // Toggling instead of destroying lets the same visual return when the ward is raised
        // again.
        if (_visual != null && _visual.activeSelf != active) _visual.SetActive(active);
    }

    /// <summary>
    /// Uses a property block so the shared material is never changed. Only skinned renderers whose
    /// mesh is BalrogArt.Data.Mesh are tinted. More than four skinned renderers, or no match at
    /// all, throws, and Update logs that as a warning.
    /// </summary>
    void TintImage()
    {
        var bodies = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (bodies.Length > 4) throw new InvalidOperationException("Image skin hierarchy exceeds its reviewed bound.");
        _imageTint = new MaterialPropertyBlock();
        var tinted = false;
        // Tint only the exact authored skin.
        foreach (var body in bodies)
        {
            if (body.sharedMesh == null || body.sharedMesh != BalrogArt.Data.Mesh) continue;
            // Reads the existing block first so overrides already set on the renderer survive.
            body.GetPropertyBlock(_imageTint);
            _imageTint.SetColor("_Color", new Color(.32f, .78f, 1f, 1f));
            _imageTint.SetColor("_EmissionColor", new Color(.04f, .45f, .85f, 1f));
            body.SetPropertyBlock(_imageTint);
            tinted = true;
        }
        if (!tinted) throw new InvalidOperationException("Exact authored image skin is unavailable.");
    }

    /// <summary>
    /// Builds a child showing the shared unit sphere. A scale of 8×10×8 gives an ellipsoid 8 m wide
    /// and 10 m tall, centred 4 m above the character's pivot. It throws when art is missing or
    /// eight visuals already exist.
    /// </summary>
    void AttachVisual()
    {
        if (!Ready || _mesh == null || _material == null)
            throw new InvalidOperationException("Balrog ward art is not prepared.");
        if (Visuals.Count >= 8) throw new InvalidOperationException("Balrog ward visual capacity is exhausted.");
        var visual = new GameObject("Beyond native blue Balrog ward", typeof(MeshFilter), typeof(MeshRenderer));
        // Assigned before setup so the failure path in Update can find and destroy a partly built
        // object.
        _visual = visual;
        // Created inactive; Update's SetActive call shows it only while the ward is active.
        visual.SetActive(false);
        visual.transform.SetParent(transform, false);
        visual.transform.localPosition = new Vector3(0f, 4f, 0f);
        visual.transform.localScale = new Vector3(8f, 10f, 8f);
        visual.GetComponent<MeshFilter>().sharedMesh = _mesh;
        Renderer capsule = visual.GetComponent<MeshRenderer>();
        capsule.sharedMaterial = _material;
        capsule.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        capsule.receiveShadows = false;
        Debug.Log("Beyond quest Balrog visual ward: body-centred local diameters=" + visual.transform.localScale + "; render-only, gameplay unchanged.");
        // Registered last, so a throw above never leaves an entry behind; ReleaseVisual's Remove
        // call does nothing for an unregistered instance.
        Visuals.Add(this);
    }

    /// <summary>
    /// Also runs after Update sets enabled to false, which hides any visual left from an earlier
    /// attach.
    /// </summary>
    void OnDisable()
    {
        if (_visual != null) _visual.SetActive(false);
    }

    void OnDestroy()
    {
        ReleaseVisual();
    }

    /// <summary>
    /// Safe to call repeatedly: it destroys any visual, clears the field and drops this instance
    /// from the shared list.
    /// </summary>
    void ReleaseVisual()
    {
        if (_visual != null)
        {
            _visual.SetActive(false);
            Destroy(_visual);
        }
        _visual = null;
        Visuals.Remove(this);
    }

    /// <summary>
    /// Releases every visual and all shared art, then resets preparation to stage 0 with no
    /// failure.
    /// </summary>
    internal static void ClearWorld()
    {
        _ready = false;
        while (Visuals.Count > 0)
        {
            // Each pass removes one entry from the end: a live instance removes itself through
            // ReleaseVisual, and a destroyed one, which compares equal to null, is removed
            // directly, so the loop always ends.
            var visual = Visuals[^1];
            if (visual != null) visual.ReleaseVisual();
            else Visuals.RemoveAt(Visuals.Count - 1);
        }
        _loading?.Dispose(); _loading = null;
        // Only the copied material is destroyed; the mesh belongs to the native asset and is just
        // dropped.
        if (_material != null) Destroy(_material);
        _material = null; _mesh = null;
        _lease?.Dispose(); _lease = null;
        _scene = null; _ready = false; _stage = 0;
        _workFrame = -1; _failure = "";
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    static class QuestHudName
    {
        /// <summary>
        /// Acts only on characters in the Balrog group with a valid view. A mirror's name is
        /// replaced by light-blue localised text, and a living warded one gets an "Invulnerable"
        /// suffix.
        /// </summary>
        static void Postfix(Character __instance, ref string __result)
        {
            if (__instance.m_group != "mellarel.beyond.balrog") return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            var owned = view.GetZDO();
            if (QuestBalrogControl.IsMirror(owned))
                __result = "<color=#78C7FF>" + L.Text("Balrog's Mirror Image") + "</color>";
            else if (__instance.GetHealth() > 0f && QuestBalrogControl.Warded(owned))
                __result += " — " + L.Text("Invulnerable");
        }
    }
}
