/*
 * Supplies preview helpers for the shared world. They map points to land and water texture
 * coordinates, read basin floor height relative to the preview origin, and clip water triangles so
 * that only the region where the surface function is non-negative gets meshed. Each clipped piece
 * is fan-triangulated into the sample's mesh, and the sample's bounds grow to cover every kept
 * vertex. Prefab names are resolved to the first one available, and placement is offset from the
 * legacy preview origin.
 */
using HarmonyLib;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed partial class SharedRealmWorld : System.IDisposable
{
    internal static Vector2 PreviewLandUv(Vector3 p) => new Vector2(p.x, p.z) / 14f;

    internal static float PreviewBasinFloorY(float x, float z)
    {
        return PreviewOrigin.y + FracturedBasinLayout.CaveFloorHeight(x - PreviewOrigin.x, z - PreviewOrigin.z);
    }

    // Clips one water triangle to the part where the water surface function is non-negative.
    private void SampleBasinWaterTriangle(Vector3 a, Vector3 b, Vector3 c, ref BasinRevision3WaterSample s)
    {
        var corners = new System.Collections.Generic.List<Vector3> { a, b, c };
        var polygon = new System.Collections.Generic.List<Vector3>(4);
        for (int i = 0; i < 3; i++)
        {
            Vector3 p = corners[i];
            Vector3 q = corners[(i + 1) % 3];
            float pd = Surface(p, ref s), qd = Surface(q, ref s);
            if (pd >= 0f) polygon.Add(p);
            // Where the sign changes along an edge, t = pd / (pd - qd) places the crossing point;
            // for example pd = 2 and qd = -6 give t = 0.25.
            if ((pd >= 0f) != (qd >= 0f)) polygon.Add(Vector3.Lerp(p, q, pd / (pd - qd)));
        }
        // A triangle whose corners are all negative keeps no points and adds nothing.
        if (polygon.Count < 3) return;
        // Fan from the first point, so a four-point polygon becomes two triangles.
        for (int i = 1; i < polygon.Count - 1; i++) s.mesh.Triangle(polygon[0], polygon[i], polygon[i + 1], WaterUv(polygon[0]), WaterUv(polygon[i]), WaterUv(polygon[i + 1]), false);
        foreach (Vector3 p in polygon)
            if (!s.any) { s.bounds = new Bounds(p, Vector3.zero); s.any = true; } else s.bounds.Encapsulate(p);
    }

    private float Surface(Vector3 p, ref BasinRevision3WaterSample s)
    {
        // Taking the minimum means a point is water only when both terms are non-negative: basin
        // height at most -4 and lake mask at least 0.09.
        return Mathf.Min(-BasinHeight(p.x, p.z) - 4f, (FracturedBasinLayout.LakeMask(p.x, p.z) - 0.09f) * 16f);
    }

    internal static Vector2 WaterUv(Vector3 p) { return new Vector2(p.x, p.z) * 0.04f; }

    internal static string Free(params string[] candidates)
    {
        foreach (string c in candidates)
            if (PrefabManager.Instance.GetPrefab(c) != null) return c;
        // Reached only when none of the candidates resolves to a prefab, including when no
        // candidates are passed.
        throw new System.InvalidOperationException("Preview vegetation content unavailable.");
    }

    private void Add(string prefab, float x, float y, float z, Vector3 center, float yaw = 0f)
    { _scenery.PlaceNative(_root.transform, prefab, LegacyPreviewOrigin + center + new Vector3(x, y, z), yaw); }

    private sealed class ShowcaseRecipe
    {
        public string Tree = "", OtherTree = "", Shrub = "", Rock = "", OtherRock = "";
        public string Log = "", Stump = "", Glow = "";
        public int Trees, Shrubs;
        public Color Light;
    }
}
