/*
 * Draws stored mesh batches every frame with GPU instancing, culled by distance and camera frustum
 * and thinned by the vegetation quality setting. Add copies the matrices and computes a loose
 * bounding box per batch. LateUpdate skips all drawing when there is no main camera, instancing is
 * unsupported, or vegetation is off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Beyond.Plugin.World {
    internal sealed class PreviewClutter : MonoBehaviour { sealed class Batch { public Mesh Mesh; public Material Material; public int Submesh; public Matrix4x4[] Matrices = Array.Empty<Matrix4x4>(); public Vector3 Center; public Bounds Bounds; }
        readonly List<Batch> _batches = new List<Batch>(); readonly Plane[] _frustum = new Plane[6]; public int Instances { get; private set; } public float MaxDistance { get; set; } = 60f; public bool RespectVegetationQuality { get; set; } = true;
        /// <summary>
        /// A single instanced draw takes at most 1023 matrices, so larger lists throw. Each
        /// instance box is 2 × extent magnitude × largest axis scale + 2 m. With an extent
        /// magnitude of 0.5 and a scale of 2, that is a 4 m cube.
        /// </summary>
        public void Add(Mesh mesh, Material material, int submesh, List<Matrix4x4> matrices, Vector3 center) { if (matrices.Count == 0) return; if (matrices.Count > 1023) throw new InvalidOperationException("Preview grass batch exceeds native instancing capacity."); Bounds bounds = new Bounds(); bool first=true; float cull=mesh.bounds.extents.magnitude; foreach (var m in matrices) { Vector3 p=m.MultiplyPoint3x4(mesh.bounds.center); float s=Math.Max(m.MultiplyVector(Vector3.right).magnitude,Math.Max(m.MultiplyVector(Vector3.up).magnitude,m.MultiplyVector(Vector3.forward).magnitude)); Bounds b=new Bounds(p,Vector3.one*(cull*s*2f+2f)); if(first){bounds=b;first=false;} else bounds.Encapsulate(b); } _batches.Add(new Batch{Mesh=mesh,Material=material,Submesh=submesh,Matrices=matrices.ToArray(),Center=center,Bounds=bounds}); Instances += matrices.Count; }
        /// <summary>
        /// Without a settings manager, or when it is ignored, level 3 means full density. Level 2
        /// caps distance at 48 m, level 1 at 35 m, and 0 or below draws nothing.
        /// </summary>
        void LateUpdate() { Camera camera = Camera.main; if (camera == null || !SystemInfo.supportsInstancing) return; int settings = RespectVegetationQuality && GraphicsSettingsManager.Instance != null ? (int)GraphicsSettingsManager.Instance.ActiveSettings.m_vegetation : 3; if (settings <= 0) return; float maxDistance = settings == 2 ? Math.Min(48f,MaxDistance) : settings == 1 ? Math.Min(35f,MaxDistance) : MaxDistance; Vector3 center = camera.transform.position; GeometryUtility.CalculateFrustumPlanes(camera,_frustum);
            // Batches are kept within 12 m past the cap of their stored Center. Level 2 draws half
            // the instances and level 1 a quarter, at least one, taken from the front of the
            // array: 10 matrices at level 1 draw 2.
            foreach(var b in _batches){ if((b.Center-center).sqrMagnitude>(maxDistance+12f)*(maxDistance+12f)||!GeometryUtility.TestPlanesAABB(_frustum,b.Bounds)) continue; int drawn=settings==2?Math.Max(1,b.Matrices.Length/2):settings==1?Math.Max(1,b.Matrices.Length/4):b.Matrices.Length; Graphics.DrawMeshInstanced(b.Mesh,b.Submesh,b.Material,b.Matrices,drawn,null,UnityEngine.Rendering.ShadowCastingMode.Off,true,0,camera,UnityEngine.Rendering.LightProbeUsage.Off); }
        }
    }
}
