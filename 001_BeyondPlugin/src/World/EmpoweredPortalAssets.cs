/*
 * Builds the unstable fracture art for empowered rift portals and attaches it under a portal's
 * interaction transform. Attach prepares a variant the first time it is needed. Prepare creates
 * one flow texture and additive material that every variant shares, plus a halo mesh and a core
 * mesh for each kind. Every created Unity object is recorded in _owned, so a failed Prepare can
 * destroy exactly what it made and Dispose can release it all. Each attached hierarchy uses the
 * cached mesh and material without copying them, and it gets an EmpoweredPortalMotion to animate
 * it.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Beyond.Plugin.Integration;
using UnityEngine;
using UnityEngine.Rendering;
using WorldColor = UnityEngine.Color;
using WorldObject = UnityEngine.Object;

namespace Beyond.Plugin.World;

/// <summary>Client-only, run-lifetime unstable fracture assets; reused live pieces are never destroyed.</summary>
internal sealed class EmpoweredPortalAssets : IDisposable {
    /// <summary>
    /// Kept in creation order. Prepare's rollback depends on that order to destroy only the entries
    /// appended after its starting count.
    /// </summary>
    private readonly List<WorldObject> _owned = [];
    /// <summary>
    /// Indexed by the integer value of EmpoweredPortalKind. A null core entry marks that variant as
    /// not yet prepared.
    /// </summary>
    private readonly Mesh[] _halos = new Mesh[3];
    private readonly Mesh[] _cores = new Mesh[3];
    /// <summary>
    /// Created on the first Prepare and then shared by every variant and every renderer.
    /// </summary>
    private Material _flow;

    /// <summary>
    /// UberEmpowered reuses the corrupted art. Styles with no fracture art return null.
    /// </summary>
    internal static EmpoweredPortalKind? Kind(RiftPortalStyle style) => style switch {
        RiftPortalStyle.Empowered => EmpoweredPortalKind.Empowered,
        RiftPortalStyle.CorruptedEmpowered => EmpoweredPortalKind.CorruptedEmpowered,
        RiftPortalStyle.UberEmpowered => EmpoweredPortalKind.CorruptedEmpowered,
        _ => null,
    };

    internal void Attach(UnityEngine.Transform interaction, EmpoweredPortalKind kind) {
        // With no graphics device there is nothing to draw, so no assets are built and nothing is
        // attached.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        int variant = (int)kind;
        // Checking only the core is enough, because Prepare sets halo and core together or clears
        // both.
        if (_cores[variant] == null) Prepare(kind);
        GameObject fractures = new("Beyond unstable Empowered fractures");
        try {
            // Kept inactive until both renderers and the motion component are in place.
            fractures.SetActive(false);
            fractures.transform.SetParent(interaction, false);
            Vector3 scale = interaction.localScale;
            // Undoes the parent's local scale so the art keeps its authored size. For example, a
            // parent scale of (2, 2, 2) gives (0.5, 0.5, 0.5) here.
            fractures.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
            var halo = Draw(fractures.transform, "Branching spatial fracture glow", _halos[variant], _flow);
            var core = Draw(fractures.transform, "Hot unstable crack filaments", _cores[variant], _flow);
            // The interaction's instance ID seeds the motion's phase offset.
            fractures.AddComponent<EmpoweredPortalMotion>().Initialize(halo, core, kind, interaction.GetInstanceID());
            fractures.SetActive(true);
        } catch {
            // Only the partial hierarchy is destroyed. The cached meshes and material stay in
            // place for the next Attach.
            WorldObject.Destroy(fractures);
            throw;
        }
    }

    private void Prepare(EmpoweredPortalKind kind) {
        // Marks the rollback boundary: anything in _owned at or past this index was created by
        // this call.
        int owned = _owned.Count;
        int variant = (int)kind;
        // Restored on failure. If the material was made in this call, it has already been
        // destroyed through _owned and the field goes back to its earlier value.
        Material previousFlow = _flow;
        try {
            if (_flow == null) {
                byte[] buffer = EmpoweredPortalArt.Flow();
                // 128 × 32 pixels × 4 bytes (RGBA32) = 16384 bytes, which is exactly one mip-zero
                // level.
                if (buffer.Length != 128 * 32 * 4)
                    throw new InvalidOperationException("Invalid Empowered portal RGBA mip-zero buffer.");
                Texture2D flow = new(128, 32, TextureFormat.RGBA32, true) {
                    name = "Beyond unstable fracture flow", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
                };
                // Registered before it is filled, so a throw from SetPixelData or Apply still
                // destroys it.
                Texture2D ownedFlow = Own(flow);
                ownedFlow.SetPixelData(buffer, 0);
                // Generates the lower mips from level zero, then frees the CPU-side copy. After
                // this the pixels can no longer be read or rewritten.
                ownedFlow.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                Material additive = CosmicPortalAssets.Native("Additive");
                // A copy of the native Additive material. Its render queue of Transparent + 4
                // (3004) draws it after the default transparent queue.
                _flow = Own(new Material(additive) {
                    name = "Beyond unstable additive fracture", mainTexture = ownedFlow,
                    mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero,
                    renderQueue = (int)RenderQueue.Transparent + 4,
                });
                // Sets whichever tint property the shader exposes, with both set to half grey.
                if (_flow.HasProperty("_TintColor")) _flow.SetColor("_TintColor", new WorldColor(0.5f, 0.5f, 0.5f, 0.5f));
                if (_flow.HasProperty("_Color")) _flow.SetColor("_Color", new WorldColor(0.5f, 0.5f, 0.5f, 0.5f));
            }
            // Meshes are built for each variant even when the shared material already exists.
            _halos[variant] = Mesh(kind, true);
            _cores[variant] = Mesh(kind, false);
        } catch {
            // Walks backwards down to the starting count, so each RemoveAt leaves the lower
            // indices unchanged.
            for (int i = _owned.Count - 1; i >= owned; i--) {
                WorldObject.Destroy(_owned[i]);
                _owned.RemoveAt(i);
            }
            _halos[variant] = _cores[variant] = null;
            _flow = previousFlow;
            throw;
        }
    }

    /// <summary>
    /// Unpacks flat arrays holding 3 floats per position, 2 per UV and 4 per color. For example, 30
    /// vertex floats give 10 vertices, which read 20 UV floats and 40 color floats.
    /// </summary>
    private Mesh Mesh(EmpoweredPortalKind kind, bool halo) {
        var art = EmpoweredPortalArt.Cracks(kind, halo);
        Vector3[] positions = new Vector3[art.Vertices.Length / 3];
        Vector2[] uvs = new Vector2[positions.Length];
        WorldColor[] colors = new WorldColor[positions.Length];
        for (int i = 0; i < positions.Length; i++) {
            positions[i] = new Vector3(art.Vertices[i * 3], art.Vertices[i * 3 + 1], art.Vertices[i * 3 + 2]);
            uvs[i] = new Vector2(art.Uv[i * 2], art.Uv[i * 2 + 1]);
            colors[i] = new WorldColor(art.Colors[i * 4], art.Colors[i * 4 + 1], art.Colors[i * 4 + 2], art.Colors[i * 4 + 3]);
        }
        Mesh mesh = Own(new Mesh {
            name = $"Beyond {kind} {(halo ? "crack glow" : "crack filaments")}", vertices = positions,
            uv = uvs, colors = colors, triangles = art.Triangles,
        });
        // Computes the bounds from the new vertices so culling matches the geometry.
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Assigns the shared mesh and material rather than copies, with shadows off. The created
    /// object is not in _owned, so it is destroyed along with its parent hierarchy.
    /// </summary>
    private static MeshRenderer Draw(UnityEngine.Transform root, string name, Mesh mesh, Material material) {
        GameObject draw = new(name, typeof(MeshFilter), typeof(MeshRenderer));
        draw.transform.SetParent(root, false);
        draw.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = draw.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private T Own<T>(T item) where T : WorldObject {
        _owned.Add(item);
        return item;
    }

    /// <summary>Releases active art without touching the shared game prefabs; reattach before next use.</summary>
    public void Dispose() {
        // The null test skips objects Unity has already destroyed. Afterwards every core slot is
        // null, so the next Attach rebuilds all assets.
        foreach (WorldObject item in _owned)
            if (item != null) WorldObject.Destroy(item);
        _owned.Clear();
        _flow = null;
        for (int i = 0; i < _cores.Length; i++) _cores[i] = _halos[i] = null;
    }
}
