using System;
using System.Collections.Generic;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Shared part of the personal runic chest look: the chest's native mesh bounds, measured once
/// per chest before any tint or accent light is added, and the cleanup of every chest look when
/// the plug-in shuts down.
/// </summary>
internal static class PersonalRunicChestLook
{
    private static readonly Dictionary<GameObject, Bounds> Measured = new Dictionary<GameObject, Bounds>();

    /// <summary>
    /// Bounds of the chest's native meshes in the chest's own space. Throws when the chest shows
    /// no mesh, so the caller keeps the native look.
    /// </summary>
    internal static Bounds NativeBounds(GameObject chest)
    {
        if (Measured.TryGetValue(chest, out Bounds known)) return known;
        bool any = false;
        Bounds bounds = default;
        foreach (MeshFilter filter in chest.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh;
            if (mesh == null) continue;
            Bounds local = mesh.bounds;
            Vector3 min = local.min, max = local.max;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y,
                    (corner & 4) == 0 ? min.z : max.z);
                Vector3 inChest = chest.transform.InverseTransformPoint(filter.transform.TransformPoint(point));
                if (!any) { bounds = new Bounds(inChest, Vector3.zero); any = true; }
                else bounds.Encapsulate(inChest);
            }
        }
        if (!any) throw new InvalidOperationException("The native personal chest shows no mesh.");
        Measured[chest] = bounds;
        return bounds;
    }

    /// <summary>Drops what was measured for the chest carrying this look.</summary>
    internal static void Forget(PersonalRunicChestVisual visual)
    {
        if (visual != null) Measured.Remove(visual.gameObject);
    }

    /// <summary>Removes the look from every measured chest still in the scene.</summary>
    internal static void Dispose()
    {
        var chests = new List<GameObject>(Measured.Keys);
        Measured.Clear();
        foreach (GameObject chest in chests)
        {
            if (chest == null) continue;
            foreach (PersonalRunicChestVisual visual in chest.GetComponents<PersonalRunicChestVisual>())
                UnityEngine.Object.Destroy(visual);
        }
    }
}
