/*
 * Swaps one container's native anvil look for a marble plinth, purple veins and a tinted body. The
 * first successful Apply runs Create, which checks the native child hierarchy against exact
 * expected values, builds the meshes and material copies, then hides the log and swaps the body
 * materials. If Create throws, Release rolls back whatever was done, and Create is retried after
 * 30 seconds. Release undoes each change it can still recognise as its own and destroys the meshes
 * and materials this component made. OnDestroy runs Release and deregisters the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using PassiveTree.RunicCraft;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.Integration;

internal sealed class Pov71AnvilVisual : MonoBehaviour
{
    // Native child paths inspected on forge_ext4.
    private const string WoodPath = "new/PineTree_log (1)";
    private const string BodyPath = "new/fi_vil_forge_anvil";
    private static readonly Color PurpleLight = new(0.48f, 0.16f, 0.8f);

    /// <summary>
    /// Materials and meshes this component created, which Release destroys.
    /// </summary>
    private readonly List<Material> _materials = new();
    private readonly List<Mesh> _meshes = new();
    /// <summary>
    /// The body's prior materials and the array put in their place. The comparison against the
    /// second one decides whether Release restores the first.
    /// </summary>
    private Material[] _originalBody = Array.Empty<Material>();
    private Material[] _ownedBody = Array.Empty<Material>();
    private MeshRenderer _wood;
    private MeshRenderer _body;
    private bool _woodEnabled;
    private bool _ready;
    private GameObject _art;
    private Light _light;
    private Color _lightColor;
    private float _lightIntensity;
    /// <summary>
    /// Unscaled time before which Create is not retried.
    /// </summary>
    private float _retryAt;
    /// <summary>
    /// The last logged failure, so an identical message is not logged again.
    /// </summary>
    private string _error = "";

    internal bool Apply(Container container)
    {
        if (!_ready)
        {
            if (Time.unscaledTime < _retryAt) return false;
            try
            {
                Create(container);
                _ready = true;
            }
            catch (Exception e)
            {
                // Rolls back a partial Create, for example meshes already added or the log already
                // hidden.
                Release();
                _retryAt = Time.unscaledTime + 30f;
                var message = e.GetBaseException().Message;
                if (_error != message)
                {
                    _error = message;
                    Debug.LogWarning($"Beyond anvil visual retained its native model: {message}");
                }
                return false;
            }
        }

        // Re-hidden on every call, which overrides anything that re-enabled it.
        if (_wood != null) _wood.enabled = false;
        // The glow light is captured once, with its original colour and intensity saved before
        // tinting. Intensity is 0.35 + 0.22 × stage, so stage 2 gives 0.79.
        if (_light == null)
        {
            var glow = container.transform.Find("PT_AnvilGlow");
            var light = glow == null ? null : glow.GetComponent<Light>();
            if (light != null)
            {
                _light = light;
                _lightColor = light.color;
                _lightIntensity = light.intensity;
                light.color = PurpleLight;
                light.intensity = 0.35f + 0.22f * Anvil.StageOf(container);
            }
        }
        return true;
    }

    private void Create(Container container)
    {
        Pov6Compatibility.Require("Beyond marble anvil appearance");
        var wood = container.transform.Find(WoodPath);
        var body = container.transform.Find(BodyPath);
        var woodRenderer = wood == null ? null : wood.GetComponent<MeshRenderer>();
        var bodyRenderer = body == null ? null : body.GetComponent<MeshRenderer>();
        var woodMesh = wood == null ? null : wood.GetComponent<MeshFilter>()?.sharedMesh;
        var bodyMesh = body == null ? null : body.GetComponent<MeshFilter>()?.sharedMesh;
        // Any mismatch throws, which Apply catches. Positions and scales must match within 0.002.
        // The body mesh must have 410 vertices and one submesh, and must be readable for From.
        if (wood == null || body == null || woodRenderer == null || bodyRenderer == null || woodMesh == null
            || bodyMesh == null || woodRenderer.sharedMaterials.Length != 1
            || bodyRenderer.sharedMaterials.Length != 1
            || !NativeName(woodRenderer.sharedMaterial, "forge_log")
            || !NativeName(bodyRenderer.sharedMaterial, "fi_village_forge")
            || Vector3.Distance(wood.localPosition, new Vector3(0f, 0.5f, 0f)) > 0.002f
            || Vector3.Distance(wood.localScale, new Vector3(0.9f, 0.45677173f, 0.9f)) > 0.002f
            || Vector3.Distance(body.localPosition, new Vector3(0f, 0.907f, 0f)) > 0.002f
            || !bodyMesh.isReadable || bodyMesh.vertexCount != 410 || bodyMesh.subMeshCount != 1)
        {
            throw new InvalidOperationException("The inspected forge_ext4 wood/metal visual hierarchy is unavailable.");
        }

        var triangles = bodyMesh.GetTriangles(0);
        // 972 indices, that is 324 triangles.
        if (triangles.Length != 972)
        {
            throw new InvalidOperationException("The native anvil surface no longer matches its inspected mesh.");
        }

        // Composes the body's local-to-world with the container's world-to-local, so the surface
        // is in container space. The art object has an identity local transform under the
        // container, so meshes built in this space render in place.
        var nativeSurface = Pov71AnvilGeometry.From(
            bodyMesh,
            container.transform.worldToLocalMatrix * body.localToWorldMatrix,
            triangles);
        var support = TransformBounds(
            woodMesh.bounds,
            container.transform.worldToLocalMatrix * wood.localToWorldMatrix);
        // The support must be 0.6–1.1 wide on X and Z and 0.6–1.2 tall, with its top within 0.15
        // of the body's lowest point.
        if (support.size.x is < 0.6f or > 1.1f || support.size.z is < 0.6f or > 1.1f
            || support.size.y is < 0.6f or > 1.2f || Mathf.Abs(support.max.y - nativeSurface.Bounds.min.y) > 0.15f)
        {
            throw new InvalidOperationException("The native anvil support envelope changed.");
        }

        var plinthMesh = Pov71AnvilGeometry.Plinth(support);
        _meshes.Add(plinthMesh);
        // The plinth is already in container space, so the identity matrix is used.
        var plinthSurface = Pov71AnvilGeometry.From(
            plinthMesh,
            Matrix4x4.identity,
            plinthMesh.GetTriangles(0));

        var veins = Pov71AnvilGeometry.Veins(nativeSurface, plinthSurface);
        _meshes.Add(veins);

        var marble = Copy(MarbleSource(), "Beyond anvil black marble");
        if (marble.HasProperty("_Color")) marble.color = new Color(0.73f, 0.7f, 0.78f);
        if (marble.HasProperty("_Glossiness")) marble.SetFloat("_Glossiness", 0.22f);

        // A copy of the native body material keeps its textures, only tinted with a faint
        // emission.
        var bodyMaterial = Copy(bodyRenderer.sharedMaterial, "Beyond anvil dark iron");
        if (bodyMaterial.HasProperty("_Color")) bodyMaterial.color = new Color(0.8f, 0.75f, 0.88f);
        Emission(bodyMaterial, new Color(0.012f, 0.002f, 0.028f));

        var vein = Copy(bodyRenderer.sharedMaterial, "Beyond restrained purple veins");
        // Removing the maps and using white main and emission textures makes the vein colour and
        // glow uniform.
        foreach (var texture in new[] { "_BumpMap", "_EmissionMap", "_MetallicTex", "_MetallicGlossMap" })
        {
            if (vein.HasProperty(texture)) vein.SetTexture(texture, null);
        }
        vein.mainTexture = Texture2D.whiteTexture;
        if (vein.HasProperty("_EmissionMap")) vein.SetTexture("_EmissionMap", Texture2D.whiteTexture);
        if (vein.HasProperty("_Color")) vein.color = new Color(0.31f, 0.035f, 0.62f);
        if (vein.HasProperty("_Glossiness")) vein.SetFloat("_Glossiness", 0f);
        if (vein.HasProperty("_Metallic")) vein.SetFloat("_Metallic", 0f);
        Emission(vein, new Color(0.55f, 0.07f, 1.12f));

        _art = new GameObject("Beyond marble anvil appearance");
        _art.transform.SetParent(container.transform, false);
        _art.layer = body.gameObject.layer;
        Render(_art.transform, "Black marble plinth", plinthMesh, marble, true);
        Render(_art.transform, "Purple surface veins", veins, vein, false);

        _wood = woodRenderer;
        _woodEnabled = woodRenderer.enabled;
        _body = bodyRenderer;
        // The original materials are saved before the swap so that Release can put them back.
        _originalBody = bodyRenderer.sharedMaterials;
        _ownedBody = new[] { bodyMaterial };
        bodyRenderer.sharedMaterials = _ownedBody;
        woodRenderer.enabled = false;
    }

    /// <summary>
    /// The copy is added to _materials before any other step, so Release destroys it even if a
    /// later step throws. DontSave keeps it out of scene saving.
    /// </summary>
    private Material Copy(Material source, string name)
    {
        var material = new Material(source)
        {
            name = name,
            hideFlags = HideFlags.DontSave,
            enableInstancing = true
        };
        _materials.Add(material);
        material.DisableKeyword("_ADDSNOW_ON");
        material.DisableKeyword("_ADDRAIN_ON");
        // Each weather property is zeroed with the setter that matches its shader type: Int
        // properties use SetInteger, all others use SetFloat.
        foreach (var property in new[] { "_AddSnow", "_AddRain", "_SnowLevel" })
        {
            if (!material.HasProperty(property)) continue;
            var index = material.shader.FindPropertyIndex(property);
            if (index >= 0 && material.shader.GetPropertyType(index) == ShaderPropertyType.Int)
                material.SetInteger(property, 0);
            else
                material.SetFloat(property, 0f);
        }
        return material;
    }

    private static void Emission(Material material, Color color)
    {
        if (!material.HasProperty("_EmissionColor")) return;
        material.EnableKeyword("_EMISSION");
        material.SetColor("_EmissionColor", color);
    }

    /// <summary>
    /// Also accepts the " (Instance)" suffix that Unity adds to instantiated materials.
    /// </summary>
    private static bool NativeName(Material material, string name) =>
        material != null && (material.name == name || material.name == name + " (Instance)");

    private static Material MarbleSource()
    {
        var marble = PrefabManager.Instance.GetPrefab("blackmarble_head_big02");
        if (marble != null)
        {
            // The search is capped at 32 renderers. A render queue below 2500 excludes the
            // transparent range.
            foreach (var renderer in marble.GetComponentsInChildren<MeshRenderer>(true).Take(32))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (NativeName(material, "blackmarble") && material.HasProperty("_MainTex")
                        && material.renderQueue < 2500)
                    {
                        return material;
                    }
                }
            }
        }
        throw new InvalidOperationException("Native black marble material is not loaded.");
    }

    private static void Render(Transform parent, string name, Mesh mesh, Material material, bool solid)
    {
        var part = new GameObject(name) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // The plinth casts and receives shadows, while the vein ribbons do neither.
        renderer.shadowCastingMode = solid ? ShadowCastingMode.On : ShadowCastingMode.Off;
        renderer.receiveShadows = solid;
    }

    private static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
    {
        // Seeding with the transformed min avoids including the origin, and min is also corner 0.
        // The bits of i choose a sign per axis: for example, i = 5 gives (+x, -y, +z).
        var transformed = new Bounds(matrix.MultiplyPoint3x4(bounds.min), Vector3.zero);
        for (var i = 0; i < 8; i++)
        {
            var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                (i & 1) == 0 ? -1f : 1f,
                (i & 2) == 0 ? -1f : 1f,
                (i & 4) == 0 ? -1f : 1f));
            transformed.Encapsulate(matrix.MultiplyPoint3x4(corner));
        }
        return transformed;
    }

    internal void Release()
    {
        // The log is restored only if it is still hidden, to its state before Create.
        if (_wood != null && !_wood.enabled) _wood.enabled = _woodEnabled;
        // Do not overwrite ownership inserted by another compatibility mod.
        if (_body != null && _body.sharedMaterials.SequenceEqual(_ownedBody))
            _body.sharedMaterials = _originalBody;
        // The light is reverted only if it still has the purple tint this component applied.
        if (_light != null && _light.color == PurpleLight)
        {
            _light.color = _lightColor;
            _light.intensity = _lightIntensity;
        }
        if (_art != null) Destroy(_art);
        foreach (var mesh in _meshes) if (mesh != null) Destroy(mesh);
        foreach (var material in _materials) if (material != null) Destroy(material);
        _meshes.Clear();
        _materials.Clear();
        // Clearing these and _ready makes the next Apply rebuild from scratch.
        _art = null; _wood = null; _body = null; _light = null;
        _ready = false;
        _originalBody = _ownedBody = Array.Empty<Material>();
    }

    private void OnDestroy()
    {
        Release();
        // Removes this component from the registry so that Dispose does not reach it again.
        Pov71AnvilLook.Forget(this);
    }
}
