/*
 * Replaces a published chest's native appearance on clients with generated charcoal stone, dark
 * iron and glowing purple crack meshes, plus a beam. LateUpdate polls every 0.2 seconds until the
 * RiftSupplyChest reports Published, then Create checks the native hierarchy against exact
 * expectations, builds materials and meshes, and hides the native renderers and LOD group. Every
 * created node, mesh and material, and each hidden renderer's prior state, is recorded so that
 * Release can undo the work. A failed Create runs Release and waits 30 seconds before retrying.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Owns client-rendered children that replace Grausten's visual tree.</summary>
internal sealed class RiftSupplyChestVisual : MonoBehaviour
{
    /// <summary>
    /// Generated meshes and copied materials are owned here and destroyed in Release.
    /// </summary>
    private readonly List<Mesh> _meshes = new List<Mesh>();
    private readonly List<Material> _materials = new List<Material>();
    private readonly List<GameObject> _nodes = new List<GameObject>();
    /// <summary>
    /// Native renderers hidden by Create, each paired with its enabled state beforehand, so Release
    /// can put it back.
    /// </summary>
    private readonly List<(Renderer Renderer, bool Enabled)> _donors =
        new List<(Renderer Renderer, bool Enabled)>();
    private readonly List<(LODGroup Group, bool Enabled)> _lods =
        new List<(LODGroup Group, bool Enabled)>();

    private RiftSupplyChest? _chest;
    private RiftSupplyChestBeam? _beacon;
    /// <summary>
    /// Becomes true only after Create returns without throwing; while it is false, each poll tries
    /// Create again.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Unscaled time of the next poll. It moves 0.2 seconds ahead on each poll, or 30 seconds ahead
    /// after a failure.
    /// </summary>
    private float _nextCheck;
    /// <summary>
    /// Holds the last logged failure, so a failure that keeps repeating the same message is logged
    /// once.
    /// </summary>
    private string _lastError = "";

    private void Awake()
    {
        // A disabled behaviour gets no LateUpdate calls, so nothing is built on headless
        // instances.
        if (ServerPresentation.Headless)
        {
            enabled = false;
        }
    }

    private void LateUpdate()
    {
        // Unscaled time keeps the throttle running while the game's time scale is changed or zero.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 0.2f;

        // Cached once found; if the component is absent, the lookup repeats on each poll.
        _chest ??= GetComponent<RiftSupplyChest>();

        // Nothing is built or refreshed until the chest is published.
        if (_chest == null || !_chest.Published) return;
        if (!_ready)
        {
            try
            {
                Create();
                _ready = true;
            }
            catch (Exception exception)
            {
                // Undoes any partial build, so the chest falls back to its native look instead of
                // a half-replaced one.
                Release();
                _nextCheck = Time.unscaledTime + 30.0f;
                var message = exception.GetBaseException().Message;
                if (_lastError != message)
                {
                    _lastError = message;
                    Debug.LogWarning($"Beyond Rift chest retained its native appearance: {message}");
                }
            }
        }

        // The beacon stays null until a successful Create, so this runs only once the replacement
        // exists.
        _beacon?.Refresh(_chest.Opened, Time.unscaledTime);
    }

    private void Create()
    {
        var container = GetComponent<Container>();
        var root = transform.Find("New");
        var closed = transform.Find("New/Closed/blackmetalchesttop_closed");
        var open = transform.Find("New/Open/blackmetalchesttop_open");
        var body = transform.Find("New/blackmetalchest");
        var closedMesh = closed?.GetComponent<MeshFilter>()?.sharedMesh;
        var openMesh = open?.GetComponent<MeshFilter>()?.sharedMesh;
        var bodyMesh = body?.GetComponent<MeshFilter>()?.sharedMesh;
        var nativeMaterial = body?.GetComponent<MeshRenderer>()?.sharedMaterial;
        // Every reference must exist, the lid parents must be the container's m_closed and m_open
        // objects, both lids must share one mesh, vertex counts must match exactly, and lid poses
        // and root scale must sit within small tolerances. Any mismatch throws and leaves the
        // native look in place.
        if (container == null || root == null || closed == null || open == null || body == null ||
            nativeMaterial == null || container.m_closed != closed.parent!.gameObject ||
            container.m_open != open.parent!.gameObject || closedMesh == null ||
            openMesh != closedMesh || closedMesh.vertexCount != 1030 || bodyMesh?.vertexCount != 4008 ||
            Vector3.Distance(closed.localPosition, new Vector3(0.0f, 0.093f, 0.0f)) > 0.002f ||
            Vector3.Distance(open.localPosition, new Vector3(0.271f, 0.000f, -0.127f)) > 0.002f ||
            Quaternion.Angle(open.localRotation, new Quaternion(0, -0.306155f, 0, 0.9519817f)) > 0.1f ||
            Vector3.Distance(root.localScale, Vector3.one) > 0.001f)
        {
            throw new InvalidOperationException("The inspected Grausten body and native open/closed lid hierarchy is unavailable.");
        }
        // Counts include inactive children, because the open or closed lid is usually inactive.
        var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
        var groups = root.GetComponentsInChildren<LODGroup>(true);
        if (renderers.Length != 6 || groups.Length != 1)
        {
            throw new InvalidOperationException("The Grausten render/LOD structure changed.");
        }
        var bounds = RiftSupplyChest.PlacementBounds;
        // Each axis of the placement bounds must fall in its range, for example x between 1.4 and
        // 1.7, because the generated geometry is sized from these bounds.
        if (bounds.size.x < 1.4f || bounds.size.x > 1.7f || bounds.size.z < 1.1f ||
            bounds.size.z > 1.4f || bounds.size.y < 1.0f || bounds.size.y > 1.3f)
        {
            throw new InvalidOperationException("The native chest collision envelope changed.");
        }

        // Marble comes from another prefab's material, while iron and fissure are flattened copies
        // of the native body material.
        var marble = Copy(MarbleSource(), "Beyond Rift cache charcoal marble");
        if (marble.HasProperty("_Color")) marble.color = new Color(0.70f, 0.66f, 0.77f);
        if (marble.HasProperty("_Glossiness")) marble.SetFloat("_Glossiness", 0.19f);
        var iron = Flat(nativeMaterial, "Beyond Rift cache dark iron", new Color(0.16f, 0.17f, 0.21f));
        if (iron.HasProperty("_Glossiness")) iron.SetFloat("_Glossiness", 0.34f);
        if (iron.HasProperty("_Metallic")) iron.SetFloat("_Metallic", 0.65f);
        var fissure = Flat(nativeMaterial, "Beyond Rift cache purple fissures", new Color(0.31f, 0.025f, 0.61f));
        Emission(fissure, new Color(0.54f, 0.065f, 1.06f));
        var parts = RiftSupplyChestGeometry.Create(bounds);
        // Meshes are registered before any node is built, so Release destroys them if a later step
        // throws.
        _meshes.AddRange(parts.All);

        var bodyVisual = Node(transform, "Beyond Rift cache body");
        Render(bodyVisual.transform, "Hollow charcoal stone", parts.Body, marble, true);
        Render(bodyVisual.transform, "Iron clasps and lock", parts.BodyIron, iron, true);
        Render(bodyVisual.transform, "Fine branched purple stone cracks", parts.BodyCracks, fissure, false);

        // Lid copies become children of the native lid transforms, so the container's own open and
        // closed toggling shows the matching copy. This pose cancels the closed lid's offset, so
        // geometry authored in root space lands on the root. For example, a closed lid 0.093 above
        // an unrotated, unscaled root gives a local position of (0, -0.093, 0).
        var localPosition = closed.InverseTransformPoint(transform.position);
        var localRotation = Quaternion.Inverse(closed.rotation) * transform.rotation;
        // Both copies get the same local pose, so under the open lid the copy follows that lid's
        // extra offset and rotation.
        foreach (var lidTransform in new[] { closed, open })
        {
            var lidVisual = Node(lidTransform, "Beyond Rift cache native-state lid");
            lidVisual.transform.localPosition = localPosition;
            lidVisual.transform.localRotation = localRotation;
            Render(lidVisual.transform, "Faceted stone lid", parts.Lid, marble, true);
            Render(lidVisual.transform, "Iron lid straps", parts.LidIron, iron, true);
            Render(lidVisual.transform, "Fine purple lid cracks", parts.LidCracks, fissure, false);
        }
        _beacon = RiftSupplyChestBeam.Create(transform, bounds);
        _beacon.Refresh(_chest != null && _chest.Opened, Time.unscaledTime);

        // Native renderers are hidden last, so a failure earlier in Create leaves them untouched.
        foreach (var renderer in renderers)
        {
            _donors.Add((renderer, renderer.enabled));
            renderer.enabled = false;
        }
        foreach (var group in groups)
        {
            _lods.Add((group, group.enabled));
            group.enabled = false;
        }
    }

    private GameObject Node(Transform parent, string name)
    {
        // DontSave keeps generated objects out of saved scenes; Release destroys them explicitly.
        var node = new GameObject(name) { layer = gameObject.layer, hideFlags = HideFlags.DontSave };
        node.transform.SetParent(parent, false);
        _nodes.Add(node);
        return node;
    }

    private static void Render(Transform parent, string name, Mesh mesh, Material material, bool solid)
    {
        // Render nodes are not tracked; they are destroyed along with their tracked parent node.
        var node = new GameObject(name) { layer = parent.gameObject.layer, hideFlags = HideFlags.DontSave };
        node.transform.SetParent(parent, false);
        node.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = node.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // Crack meshes neither cast nor receive shadows, so thin glowing lines do not darken the
        // stone.
        renderer.shadowCastingMode = solid
            ? UnityEngine.Rendering.ShadowCastingMode.On
            : UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = solid;
    }

    private Material Copy(Material source, string name)
    {
        // The copy is owned here, so the prefab's shared material is never changed.
        var material = new Material(source)
        {
            name = name,
            hideFlags = HideFlags.DontSave,
            enableInstancing = true
        };
        _materials.Add(material);
        // Snow and rain keywords are turned off, and their properties are zeroed with SetInteger
        // when the shader declares an Int and with SetFloat otherwise.
        material.DisableKeyword("_ADDSNOW_ON");
        material.DisableKeyword("_ADDRAIN_ON");
        foreach (var property in new[] { "_AddSnow", "_AddRain", "_SnowLevel" })
        {
            if (!material.HasProperty(property))
            {
                continue;
            }

            var index = material.shader.FindPropertyIndex(property);
            if (index >= 0
                && material.shader.GetPropertyType(index) == UnityEngine.Rendering.ShaderPropertyType.Int)
            {
                material.SetInteger(property, 0);
            }
            else
            {
                material.SetFloat(property, 0.0f);
            }
        }
        return material;
    }

    private Material Flat(Material source, string name, Color color)
    {
        var material = Copy(source, name);
        // Textures are stripped and the main texture becomes white, so the given color alone sets
        // the surface, and emission ends black.
        foreach (var texture in new[] { "_BumpMap", "_EmissionMap", "_MetallicTex", "_MetallicGlossMap" })
        {
            if (material.HasProperty(texture)) material.SetTexture(texture, null);
        }
        material.mainTexture = Texture2D.whiteTexture;
        if (material.HasProperty("_Color")) material.color = color;
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.0f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.0f);
        Emission(material, Color.black);
        return material;
    }

    private static void Emission(Material material, Color color)
    {
        // A white emission map makes the emitted color uniform across the mesh.
        if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color);
        }
    }

    private static Material MarbleSource()
    {
        // Returns the first opaque material, with render queue below 2500, that is named
        // blackmarble or its instance name and has _MainTex. More than 32 renderers, or no match,
        // throws.
        var marble = Jotunn.Managers.PrefabManager.Instance.GetPrefab("blackmarble_head_big02");
        if (marble != null)
        {
            var renderers = marble.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length <= 32)
            {
                foreach (var renderer in renderers)
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (material != null && (material.name == "blackmarble" || material.name == "blackmarble (Instance)")
                            && material.HasProperty("_MainTex") && material.renderQueue < 2500)
                        {
                            return material;
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("The native black marble material hierarchy changed.");
            }
        }
        throw new InvalidOperationException("The native dark marble surface is unavailable.");
    }

    private void Release()
    {
        // The beacon is disposed before the native renderers are restored.
        _beacon?.Dispose();
        _beacon = null;
        foreach (var donor in _donors)
        {
            // A renderer is set back to its recorded state only if it is still disabled, so one
            // enabled elsewhere meanwhile is left alone.
            if (donor.Renderer != null && !donor.Renderer.enabled) donor.Renderer.enabled = donor.Enabled;
        }
        foreach (var lod in _lods)
        {
            if (lod.Group != null && !lod.Group.enabled) lod.Group.enabled = lod.Enabled;
        }
        foreach (var node in _nodes) if (node != null) Destroy(node);
        foreach (var mesh in _meshes) if (mesh != null) Destroy(mesh);
        foreach (var material in _materials) if (material != null) Destroy(material);
        _donors.Clear();
        _lods.Clear();
        _nodes.Clear();
        _meshes.Clear();
        _materials.Clear();
        // Clearing the lists and resetting the flag lets a later poll rebuild from scratch.
        _ready = false;
    }

    /// <summary>
    /// Generated objects are destroyed and native renderers restored when the chest itself is
    /// destroyed.
    /// </summary>
    private void OnDestroy() => Release();
}
