/*
 * Draws authored vegetation batches with GPU instancing every frame. Each batch is culled by
 * distance and the camera frustum, and instances are thinned by the vegetation quality setting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.World;

/// <summary>Draws thousands of authored grass/flower/heather instances without adding game objects.</summary>
internal sealed class PreviewClutter : MonoBehaviour
{
    private sealed class Batch
    {
        public Mesh Mesh = null!; public Material Material = null!; public int Submesh;
        public Matrix4x4[] Matrices = Array.Empty<Matrix4x4>();
        public Vector3 Center; public Bounds Bounds;
    }
    private readonly List<Batch> _batches = new();
    private readonly Plane[] _frustum = new Plane[6];
    public float MaxDistance { get; set; } = 60f;
    public bool RespectVegetationQuality { get; set; } = true;
    public int Instances { get; private set; }

    public void Add(Mesh mesh, Material material, int submesh, List<Matrix4x4> matrices, Vector3 center)
    {
        if (matrices.Count == 0) return;
        // 1023 is the per-call instance limit of Graphics.DrawMeshInstanced.
        if (matrices.Count > 1023) throw new InvalidOperationException("Preview grass batch exceeds native instancing capacity.");
        Bounds bounds = default; bool first = true; float extent = mesh.bounds.extents.magnitude;
        foreach (var matrix in matrices)
        {
            Vector3 c = matrix.MultiplyPoint3x4(mesh.bounds.center);
            // Uses the largest axis scale so a non-uniformly scaled instance still fits inside its
            // box.
            float scale = Math.Max(matrix.MultiplyVector(Vector3.right).magnitude, Math.Max(matrix.MultiplyVector(Vector3.up).magnitude, matrix.MultiplyVector(Vector3.forward).magnitude));
            // Cube side is 2 × extent × scale plus 2 m margin. Extent 0.5 and scale 2 give a 4 m
            // cube.
            Bounds one = new(c, Vector3.one * (extent * scale * 2 + 2));
            if (first) { bounds = one; first = false; } else bounds.Encapsulate(one);
        }
        // ToArray copies the matrices, so later changes to the caller's list do not affect
        // drawing.
        _batches.Add(new Batch { Mesh = mesh, Material = material, Submesh = submesh, Matrices = matrices.ToArray(), Center = center, Bounds = bounds });
        Instances += matrices.Count;
    }
    private void LateUpdate()
    {
        var camera = Camera.main; if (camera == null || !SystemInfo.supportsInstancing) return;
        // Quality 3 (full) is assumed when the setting is ignored or unavailable.
        int quality = RespectVegetationQuality && GraphicsSettingsManager.Instance != null ? (int)GraphicsSettingsManager.Instance.ActiveSettings.m_vegetation : 3;
        if (quality <= 0) return;
        // Quality 1 caps radius at 35, quality 2 at 48. With MaxDistance 60 that gives 35, 48 and
        // 60.
        float radius = quality == 1 ? Math.Min(35, MaxDistance) : quality == 2 ? Math.Min(48, MaxDistance) : MaxDistance;
        Vector3 origin = camera.transform.position;
        GeometryUtility.CalculateFrustumPlanes(camera, _frustum);
        foreach (var batch in _batches)
        {
            // 12 m of slack lets batches whose centre is just beyond the radius still draw.
            if ((batch.Center - origin).sqrMagnitude > (radius + 12) * (radius + 12) || !GeometryUtility.TestPlanesAABB(_frustum, batch.Bounds)) continue;
            // Only the leading quarter or half of the matrices is drawn, with at least one. Ten
            // instances at quality 1 draw two.
            int count = quality == 1 ? Math.Max(1, batch.Matrices.Length / 4) : quality == 2 ? Math.Max(1, batch.Matrices.Length / 2) : batch.Matrices.Length;
            // Shadows are off, receiving is on, and the batch is drawn only for this camera.
            Graphics.DrawMeshInstanced(batch.Mesh, batch.Submesh, batch.Material, batch.Matrices, count, null, UnityEngine.Rendering.ShadowCastingMode.Off, true, 0, camera, UnityEngine.Rendering.LightProbeUsage.Off);
        }
    }
}
