/*
 * Replaces the look of a qualifying dropped item with a locally built stone slab and adds an
 * unsaved purple loot beacon; neither touches the item's data or physics. Refresh is the entry
 * point: it refreshes the drop physics, attaches this component when the item qualifies, and runs
 * a sync. LateUpdate then re-syncs every half second and keeps the beacon under the item. Sync
 * rebuilds the slab only when the fractured, corrupted or plain state changes. Release puts back
 * the native renderers' and lights' saved enabled flags and destroys everything that was created.
 * Failures are retried after three seconds and logged once per distinct message.
 */
using Beyond.Core;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

// A save-safe local retexture of exactly one live, authenticated native item.
internal sealed class EmpoweredTabletVisual : MonoBehaviour
{
    private ItemDrop? _drop;
    private GameObject? _root;
    private GameObject? _beacon;
    private float _nextBeacon;
    /// <summary>
    /// Beacon texture and material, kept apart from _owned so that a beacon failure can be torn
    /// down without destroying the slab model.
    /// </summary>
    private readonly List<UnityEngine.Object> _beaconAssets = [];
    private string _beaconFailure = "";
    /// <summary>
    /// Each native renderer with the enabled flag it had before hiding, so Release can put back the
    /// exact original state rather than forcing everything on.
    /// </summary>
    private readonly List<(Renderer Renderer, bool Enabled)> _native = [];
    private readonly List<(Light Light, bool Enabled)> _lights = [];
    /// <summary>
    /// Meshes and materials created for the slab; Release destroys every entry.
    /// </summary>
    private readonly List<UnityEngine.Object> _owned = [];
    /// <summary>
    /// Shared by all instances and checked again on each use, so a material whose shader stops
    /// being supported is looked up anew.
    /// </summary>
    private static Material? _stoneSource;
    private static Material? _inscriptionSource;
    /// <summary>
    /// Last logged failure message; non-empty means the presentation is waiting to retry.
    /// </summary>
    private string _failure = "";
    /// <summary>
    /// These three flags record the item state the current slab was built for; a mismatch in Sync
    /// triggers a full rebuild.
    /// </summary>
    private bool _fractured;
    private bool _corrupted;
    private bool _plain;
    /// <summary>
    /// Unscaled time of the next allowed sync; LateUpdate advances it by 0.5 s and Fail pushes it 3
    /// s ahead.
    /// </summary>
    private float _next;

    /// <summary>
    /// Physics is refreshed before any presentation check, so headless servers and non-tablet items
    /// still get it, while only clients build visuals.
    /// </summary>
    internal static void Refresh(ItemDrop? drop)
    {
        EmpoweredTabletPhysics.Refresh(drop);
        if (drop == null || ServerPresentation.Headless)
        {
            return;
        }

        var visual = drop.GetComponent<EmpoweredTabletVisual>();
        // An existing component is kept even when the item no longer qualifies, so that Sync can
        // see the change and release the replacement.
        if (visual == null && !Integration.EmpoweredTabletItem.Is(drop.m_itemData))
        {
            return;
        }

        try
        {
            visual ??= drop.gameObject.AddComponent<EmpoweredTabletVisual>();
            visual._drop = drop;
            // A readiness failure must not turn each normal pickup refresh
            // into exact authentication and look-scanning work.
            if (visual._failure.Length > 0 &&
                Integration.EmpoweredTabletItem.Is(drop.m_itemData) &&
                Time.unscaledTime < visual._next)
            {
                return;
            }
            // SafeSync handles its own failures; the catch below covers AddComponent or anything
            // thrown before the component existed.
            visual.SafeSync();
        }
        catch (Exception error)
        {
            if (visual != null) visual.Fail(error);
            // Simulation and drop physics already completed and must not be
            // rolled back for presentation. The guarded Tablet remains a native
            // object even when this unsupported client cannot show it.
            else Debug.LogWarning("Beyond Tablet presentation was unavailable; the native item was retained. " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// The beacon follows the item every frame, while the costlier Sync is throttled on unscaled
    /// time, so it keeps running when game time is slowed or paused.
    /// </summary>
    private void LateUpdate()
    {
        if (_beacon != null)
        {
            _beacon.transform.position = transform.position + Vector3.up * 0.1f;
        }

        if (Time.unscaledTime < _next)
        {
            return;
        }
        _next = Time.unscaledTime + 0.5f;
        SafeSync();
    }

    private void SafeSync()
    {
        try
        {
            Sync();
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    /// <summary>
    /// Release runs first so a half-built slab never stays visible with the native renderers
    /// hidden; a cleanup error is only logged, so the retry timer is still set.
    /// </summary>
    private void Fail(Exception error)
    {
        try { Release(); }
        catch (Exception releaseError)
        {
            Debug.LogWarning("Beyond Tablet presentation cleanup: " + releaseError.GetBaseException().Message);
        }
        _next = Time.unscaledTime + 3f;
        var message = error.GetBaseException().Message;
        // Repeats of the same message are silent, so a material that is missing for a long time
        // logs once rather than every 3 s.
        if (_failure == message)
        {
            return;
        }
        _failure = message;
        Debug.LogWarning("Beyond Tablet presentation is waiting for native materials; the item was retained. " + message);
    }

    /// <summary>
    /// Tries the three prefab names in order and returns the first supported material it finds;
    /// throwing when none exists sends Sync into Fail and a 3 s retry.
    /// </summary>
    private static Material StoneSource()
    {
        if (_stoneSource != null && _stoneSource.shader != null && _stoneSource.shader.isSupported)
        {
            return _stoneSource;
        }

        // Copy a loaded native stone shader and texture; never invoke the
        // native prefab world component that would physically spawn the item.
        foreach (var name in new[] { "Stone", "stone_wall_2x1", "rock4_coast" })
        {
            // ObjectDB is consulted first; the Jotunn prefab registry covers names that are not
            // item prefabs or an ObjectDB that is not up yet.
            var prefab = ObjectDB.instance?.GetItemPrefab(name) ?? PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                continue;
            }

            foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (var candidate in renderer.sharedMaterials)
                {
                    if (candidate != null && candidate.shader != null && candidate.shader.isSupported)
                    {
                        return _stoneSource = candidate;
                    }
                }
            }
        }

        throw new InvalidOperationException("A loaded native stone material is not available yet.");
    }

    private Material Inscription(Material stone, Sprite icon)
    {
        if (_inscriptionSource == null || _inscriptionSource.shader == null || !_inscriptionSource.shader.isSupported)
        {
            // A missing alpha-blended material is not fatal: the cached source is cleared, and the
            // stone copy below serves as the inscription template.
            try { _inscriptionSource = CosmicPortalAssets.Native("Alpha Blended"); }
            catch (InvalidOperationException) { _inscriptionSource = null; }
        }

        var material = Own(new Material(_inscriptionSource != null ? _inscriptionSource : stone)
        {
            name = "Beyond Tablet inscription",
            hideFlags = HideFlags.DontSave,
            mainTexture = icon.texture,
            mainTextureScale = Vector2.one,
            mainTextureOffset = Vector2.zero
        });
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        // A half-grey tint is the neutral value for shaders that double their tint, so the icon
        // keeps its own colours.
        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        return material;
    }

    private void Sync()
    {
        _drop ??= GetComponent<ItemDrop>();
        if (_drop == null || !Integration.EmpoweredTabletItem.Is(_drop.m_itemData))
        {
            Release();
            return;
        }
        // Not ready yet: the existing slab, if any, is kept rather than released, and the check
        // runs again on the next half-second pass.
        if (!Integration.EmpoweredTabletItem.Ready) return;

        var fractured = Integration.EmpoweredTabletItem.UsesFracturedArtwork(_drop.m_itemData);
        var corrupted = PassiveTree.ItemCorruption.Is(_drop.m_itemData);
        var plain = Integration.EmpoweredTabletItem.IsPlain(_drop.m_itemData);
        // State unchanged: only the beacon retry and the hiding of the native renderers run, and
        // hiding is applied again on every pass.
        if (_root != null && _fractured == fractured && _corrupted == corrupted && _plain == plain)
        {
            SyncBeacon();
            HideNative();
            return;
        }

        // Release comes before capturing, so the recorded enabled flags are the native originals
        // rather than the false values left by an earlier HideNative.
        Release();
        _fractured = fractured;
        _corrupted = corrupted;
        _plain = plain;
        foreach (var renderer in _drop.GetComponentsInChildren<Renderer>(true))
        {
            _native.Add((renderer, renderer.enabled));
        }
        foreach (var light in _drop.GetComponentsInChildren<Light>(true))
        {
            _lights.Add((light, light.enabled));
        }

        _root = new GameObject("Beyond Tablet presentation") { hideFlags = HideFlags.DontSave };
        EmpoweredTabletShape.Place(_root.transform, transform, fractured);

        // Copy the native shader/texture setup, but never render a full-mesh twin.
        var stone = Own(new Material(StoneSource())
        {
            name = "Beyond Tablet chipped stone",
            hideFlags = HideFlags.DontSave
        });
        if (stone.HasProperty("_Color"))
        {
            // Colour priority is fractured, then corrupted, then plain, then the default; an item
            // that is both fractured and corrupted gets the fractured colour.
            stone.SetColor("_Color", fractured ? new Color(.4f, .28f, .39f) : corrupted ? new Color(.54f, .46f, .46f) : plain ? new Color(.6f, .6f, .6f) : new Color(.62f, .59f, .68f));
        }
        if (stone.HasProperty("_EmissionColor")) stone.SetColor("_EmissionColor", Color.black);
        if (stone.HasProperty("_Glossiness")) stone.SetFloat("_Glossiness", .14f);
        if (stone.HasProperty("_Metallic")) stone.SetFloat("_Metallic", .03f);

        var outline = EmpoweredTabletShape.Outline(fractured);
        // Always build from the canonical model size for this outline.
        var size = EmpoweredTabletShape.Size(fractured);
        float width = size.x, height = size.y, depth = size.z;
        MeshChild("Chipped tablet stone", Body(outline, width, height, depth), stone);

        var icon = _drop.m_itemData.GetIcon();
        var inscription = Inscription(stone, icon);
        // The face is scaled by 0.98 and sits at -0.505 × depth, just outside the body's -0.5 ×
        // depth cap; with a depth of 0.1 that puts it 0.0005 in front of the stone, which keeps
        // the two surfaces apart.
        MeshChild("Inscribed face", Face(outline, width * .98f, height * .98f, -depth * .505f, false), inscription);
        // The back face reuses the inscription setup in its own copy, so darkening it does not
        // change the front material.
        var reverse = Own(new Material(inscription)
        {
            name = "Beyond Tablet reverse",
            hideFlags = HideFlags.DontSave
        });
        if (reverse.HasProperty("_Color")) reverse.SetColor("_Color", new Color(.65f, .65f, .65f));
        if (reverse.HasProperty("_TintColor")) reverse.SetColor("_TintColor", new Color(0.34f, 0.34f, 0.34f, 0.5f));
        // With reverse set to true, Face flips the winding so the face points outward on +z, and
        // mirrors U so the icon does not read backwards from behind.
        MeshChild("Inscribed reverse", Face(outline, width * .98f, height * .98f, depth * .505f, true), reverse);

        SyncBeacon();
        HideNative();
        // A successful build clears the failure, so Refresh stops throttling and the next distinct
        // error is logged again.
        _failure = "";
    }

    private void SyncBeacon()
    {
        // This throttle is separate from _next, so the beacon can retry while the slab is fine.
        if (_beacon != null || Time.unscaledTime < _nextBeacon)
        {
            return;
        }

        try
        {
            CreateBeacon();
            _beaconFailure = "";
        }
        catch (Exception error)
        {
            // Loot attraction is presentation, not the simulation that created
            // the guarded item. Retry its local prerequisites without rolling
            // back or hiding the Tablet model.
            ReleaseBeacon();
            _nextBeacon = Time.unscaledTime + 3f;
            var message = error.GetBaseException().Message;
            if (_beaconFailure == message)
            {
                return;
            }
            _beaconFailure = message;
            Debug.LogWarning("Beyond Tablet beacon is waiting for a local effect; the Tablet model was retained. " + message);
        }
    }

    private T BeaconAsset<T>(T value) where T : UnityEngine.Object
    {
        _beaconAssets.Add(value);
        return value;
    }

    private void CreateBeacon()
    {
        // Native additive geometry with a gradient that fades away from the
        // Tablet's vertical axis.
        Material? additive = null;
        try { additive = CosmicPortalAssets.Native("Additive"); }
        catch (InvalidOperationException) { }

        // With no native additive material available, a built-in sprite shader is used instead;
        // only a missing or unsupported shader aborts the beacon.
        var shader = additive != null ? additive.shader : Shader.Find("Sprites/Default");
        if (shader == null || !shader.isSupported)
        {
            throw new InvalidOperationException("A supported Tablet beacon material is not available yet.");
        }

        const int ColumnSamples = 32;
        var texture = BeaconAsset(new Texture2D(1, ColumnSamples, TextureFormat.RGBA32, false)
        {
            name = "Beyond Tablet beacon softness",
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Clamp
        });
        // Alpha is sin² across 32 rows: 0 at row 0, about 1 near rows 15 and 16, and back to about
        // 0 at row 31. Across a line's width this fades the column toward its edges.
        for (var i = 0; i < ColumnSamples; i++)
        {
            var v = Mathf.Sin(Mathf.PI * i / (ColumnSamples - 1));
            texture.SetPixel(0, i, new Color(1f, 1f, 1f, v * v));
        }
        // Neither argument asks for mipmaps, and the texture is marked no longer readable, so its
        // CPU-side copy can be dropped after upload.
        texture.Apply(false, true);

        var material = BeaconAsset(additive != null ? new Material(additive) : new Material(shader));
        material.name = "Beyond purple Tablet beacon";
        material.hideFlags = HideFlags.DontSave;
        material.mainTexture = texture;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", Color.white);
        }
        if (material.HasProperty("_TintColor"))
        {
            material.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
        }

        // Built as a standalone object rather than a child of the item, so LateUpdate moves it to
        // 0.1 above the item each frame.
        _beacon = new GameObject("Beyond unsaved purple Tablet loot beacon") { hideFlags = HideFlags.DontSave };
        _beacon.transform.position = transform.position + Vector3.up * .1f;

        // A soft vertical column marks the reward from a distance.
        var column = BeaconLine("Purple light column", material, 2);
        column.startWidth = .38f;
        column.endWidth = .12f;
        column.startColor = new Color(.68f, .18f, 1f, .85f);
        column.endColor = new Color(.46f, .1f, .92f, 0f);
        column.SetPosition(0, Vector3.zero);
        // The column rises 3.5 units and narrows from 0.38 to 0.12 while its alpha fades to zero
        // at the top.
        column.SetPosition(1, Vector3.up * 3.5f);

        // A ground halo keeps it legible from above or in first-person.
        var ring = BeaconLine("Purple ground halo", material, 40);
        ring.loop = true;
        ring.widthMultiplier = .09f;
        ring.startColor = ring.endColor = new Color(.72f, .28f, 1f, .8f);
        // Forty points spaced 9° apart on a 0.42 radius, raised 0.025 above the beacon origin;
        // loop joins the last point back to the first.
        for (var i = 0; i < 40; i++)
        {
            var angle = i * Mathf.PI * 2 / 40;
            ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * .42f, .025f, Mathf.Sin(angle) * .42f));
        }
    }

    private LineRenderer BeaconLine(string name, Material material, int count)
    {
        var child = new GameObject(name) { hideFlags = HideFlags.DontSave };
        // _beacon must already exist, which CreateBeacon ensures by assigning it before either
        // line is built.
        child.transform.SetParent(_beacon!.transform, false);
        var line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // Local positions let both lines follow the beacon when only its transform moves.
        line.useWorldSpace = false;
        line.positionCount = count;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private void HideNative()
    {
        foreach (var (renderer, _) in _native)
        {
            if (renderer != null) renderer.enabled = false;
        }
        foreach (var (light, _) in _lights)
        {
            if (light != null) light.enabled = false;
        }
    }

    private T Own<T>(T value) where T : UnityEngine.Object
    {
        _owned.Add(value);
        return value;
    }

    /// <summary>
    /// Only the mesh is registered here; callers pass materials they have already registered with
    /// Own.
    /// </summary>
    private void MeshChild(string label, Mesh mesh, Material material)
    {
        var child = new GameObject(label) { hideFlags = HideFlags.DontSave };
        child.transform.SetParent(_root!.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = Own(mesh);
        child.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Each outline edge becomes its own four-vertex wall quad, and each cap is a fan around (0,
    /// half height). With n outline points that gives 4n + 2(n + 1) vertices. Because no vertices
    /// are shared, RecalculateNormals gives every wall and cap flat normals.
    /// </summary>
    private static Mesh Body(Vector2[] shape, float width, float height, float depth)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        var count = shape.Length;
        for (var i = 0; i < count; i++)
        {
            var a = shape[i];
            var b = shape[(i + 1) % count];
            var start = vertices.Count;
            // Side walls, symmetric about the slab's middle plane.
            vertices.Add(new Vector3(a.x * width, a.y * height, -depth / 2));
            vertices.Add(new Vector3(b.x * width, b.y * height, -depth / 2));
            vertices.Add(new Vector3(b.x * width, b.y * height, depth / 2));
            vertices.Add(new Vector3(a.x * width, a.y * height, depth / 2));
            triangles.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }

        for (var side = 0; side < 2; side++)
        {
            var center = vertices.Count;
            vertices.Add(new Vector3(0, height * .5f, side == 0 ? -depth / 2 : depth / 2));
            foreach (var point in shape)
            {
                vertices.Add(new Vector3(point.x * width, point.y * height, side == 0 ? -depth / 2 : depth / 2));
            }
            for (var i = 0; i < count; i++)
            {
                // The two caps wind in opposite directions, so each faces outward from its own
                // side of the slab.
                triangles.AddRange(side == 0
                    ? [center, center + ((i + 1) % count) + 1, center + i + 1]
                    : [center, center + i + 1, center + ((i + 1) % count) + 1]);
            }
        }

        var uvs = new List<Vector2>(vertices.Count);
        foreach (var v in vertices)
        {
            // U is centred by adding 0.5 to x divided by width; V is y divided by height.
            uvs.Add(new Vector2(v.x / width + .5f, v.y / height));
        }

        var mesh = new Mesh { name = "Beyond unsaved chipped tablet", hideFlags = HideFlags.DontSave };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A single fan with its centre vertex at UV (0.5, 0.5); z places the face, and reverse swaps
    /// the winding and mirrors U.
    /// </summary>
    private static Mesh Face(Vector2[] shape, float width, float height, float z, bool reverse)
    {
        var count = shape.Length;
        var vertices = new Vector3[count + 1];
        var uvs = new Vector2[count + 1];
        var triangles = new int[count * 3];
        vertices[0] = new Vector3(0, height * .5f, z);
        uvs[0] = new Vector2(.5f, .5f);
        for (var i = 0; i < count; i++)
        {
            vertices[i + 1] = new Vector3(shape[i].x * width, shape[i].y * height, z);
            uvs[i + 1] = new Vector2(reverse ? .5f - shape[i].x : shape[i].x + .5f, shape[i].y);
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = reverse ? i + 1 : (i + 1) % count + 1;
            triangles[i * 3 + 2] = reverse ? (i + 1) % count + 1 : i + 1;
        }
        var mesh = new Mesh { name = "Beyond unsaved tablet face", hideFlags = HideFlags.DontSave, vertices = vertices, uv = uvs, triangles = triangles };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Each list is cleared after it is used, so calling Release again is harmless; OnDisable
    /// followed by OnDestroy relies on this.
    /// </summary>
    private void Release()
    {
        foreach (var (renderer, enabled) in _native)
        {
            if (renderer != null) renderer.enabled = enabled;
        }
        _native.Clear();
        foreach (var (light, enabled) in _lights)
        {
            if (light != null) light.enabled = enabled;
        }
        _lights.Clear();

        if (_root != null)
        {
            // Destroy cannot guarantee same-frame collection; an immediately
            // inactive root also prevents a replacement cleanup from chasing it.
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }
        ReleaseBeacon();
        foreach (var owned in _owned)
        {
            if (owned != null) UnityEngine.Object.Destroy(owned);
        }
        _owned.Clear();
    }

    private void ReleaseBeacon()
    {
        if (_beacon != null)
        {
            _beacon.SetActive(false);
            UnityEngine.Object.Destroy(_beacon);
            _beacon = null;
        }
        foreach (var asset in _beaconAssets)
        {
            if (asset != null) UnityEngine.Object.Destroy(asset);
        }
        _beaconAssets.Clear();
    }

    /// <summary>
    /// Disabling or destroying the component always restores the native look and frees the unsaved
    /// objects.
    /// </summary>
    private void OnDisable() => Release();
    private void OnDestroy() => Release();
}
