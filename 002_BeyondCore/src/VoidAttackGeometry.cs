/*
 * Builds procedural meshes as flat xyz float arrays, triangle index lists and uv pairs. Each
 * builder sweeps a parametric grid of rings and steps or corners and emits two triangles per cell.
 * The seed flag switches Shell and Core between two proportion sets. Vertex layout is three floats
 * per vertex, two uv floats per vertex, and indices in triples.
 */
namespace Beyond.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Backend-independent vertex factories for the ordered Cage meshes.
/// </summary>
public static class VoidAttackGeometry
{
    public static (float[] Vertices, int[] Indices, float[] RingUvs) Shell(bool seed)
    {
        var vertices = new List<float>(); var uvs = new List<float>(); var indices = new List<int>();
        // Seed shells have 5 petals of 11 rings, or 220 vertices; others have 3 petals of 9 rings.
        // Each ring is a 4-corner cross-section.
        int petals = seed ? 5 : 3, rings = seed ? 11 : 9, sections = 4;
        for (int petal = 0; petal < petals; petal++)
        {
            // start is this petal's first vertex index, so indices stay valid across petals.
            int start = vertices.Count / 3;
            for (int ring = 0; ring < rings; ring++)
            {
                // u runs from 0 to 1 along the petal. The lobe is zero at both ends and 1 in the
                // middle, and the angle twists the petal across u.
                float u = ring / (float)(rings - 1), lobe = (float)Math.Sin(u * Math.PI), angle = petal * MathF.PI * 2 / petals + (seed ? .36f : .65f) * (u - .5f);
                // The .008 keeps the slab thickness non-zero at the petal tips.
                float radius = seed ? .38f + .32f * lobe : .20f + .16f * lobe, slab = (seed ? .30f : .13f) * MathF.Pow(lobe, .6f) + .008f;
                float height = (u - .5f) * (seed ? 1.65f : 2.7f) + (petal % 2 == 0 ? .06f : -.09f) * lobe;
                float bow = seed ? .08f * MathF.Sin(u * MathF.PI * 2) : .22f * (u * u - .3f);
                for (int c = 0; c < 4; c++)
                {
                    // Corners 0 and 1 lie on one side of the slab and 2 and 3 on the other.
                    // Corners 0 and 3 sit .035 inside the radius, and 1 and 2 sit .055 outside it.
                    int side = c < 2 ? -1 : 1; float offset = c == 0 || c == 3 ? -.035f : .055f;
                    float r = radius + offset;
                    vertices.Add(r * MathF.Cos(angle) - side * slab * MathF.Sin(angle) + bow);
                    vertices.Add(height);
                    vertices.Add(r * MathF.Sin(angle) + side * slab * MathF.Cos(angle));
                    uvs.Add(.015f + .97f * ((petal + c / 4f) / petals)); uvs.Add(.015f + .97f * u);
                }
            }
            for (int ring = 0; ring < rings - 1; ring++) for (int c = 0; c < sections; c++)
            {
                // Adding 4 moves to the same corner on the next ring, because sections equals 4.
                // The modulo closes the loop from corner 3 back to 0.
                int i = start + ring * sections + c, n = start + ring * sections + (c + 1) % sections, e = i + 4, q = n + 4;
                indices.Add(i); indices.Add(n); indices.Add(e); indices.Add(e); indices.Add(n); indices.Add(q);
            }
            foreach (int ring in new[] { 0, rings - 1 })
            {
                int i = start + ring * sections;
                // The two caps use opposite winding so both face outward from their ends.
                if (ring == 0) { indices.Add(i); indices.Add(i + 2); indices.Add(i + 1); indices.Add(i); indices.Add(i + 3); indices.Add(i + 2); }
                else { indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3); }
            }
        }
        // Swapping the first and third index reverses the winding of every shell triangle, caps
        // included.
        for (int i = 0; i < indices.Count; i += 3) (indices[i], indices[i + 2]) = (indices[i + 2], indices[i]);
        return (vertices.ToArray(), indices.ToArray(), uvs.ToArray());
    }

    public static (float[] Vertices, int[] Indices, float[] RingUvs) Core(bool seed)
    {
        var vertices = new List<float>(); var uvs = new List<float>(); var indices = new List<int>();
        // 11 rings by 17 steps gives 187 vertices. Step 16 repeats step 0's position so the u
        // coordinate can reach 1 across the seam.
        for (int ring = 0; ring < 11; ring++) for (int step = 0; step <= 16; step++)
        {
            float u = ring / 10f, theta = step / 16f * MathF.PI * 2;
            // The .035 floor keeps the end rings from collapsing to a point.
            float r = (seed ? .44f : .17f) * (.035f + .965f * (float)Math.Pow(Math.Sin(u * Math.PI), .75));
            r *= 1 + .1f * MathF.Sin(theta * 3 + u * 9) + .06f * MathF.Cos(theta * 5 - u * 7);
            vertices.Add(r * MathF.Cos(theta)); vertices.Add((u - .5f) * (seed ? 1.4f : 2.25f)); vertices.Add(r * MathF.Sin(theta));
            uvs.Add(.015f + .97f * step / 16f); uvs.Add(.015f + .97f * u);
            // The last ring and the last step only close quads, so they add no triangles of their
            // own.
            if (ring == 10 || step == 16) continue;
            int i = ring * 17 + step, n = i + 17;
            indices.Add(i); indices.Add(n); indices.Add(i + 1); indices.Add(i + 1); indices.Add(n); indices.Add(n + 1);
        }
        return (vertices.ToArray(), indices.ToArray(), uvs.ToArray());
    }

    public static (float[] Vertices, int[] Indices, float[] RingUvs) ImpactBloom()
    {
        var vertices = new List<float>(); var uvs = new List<float>(); var indices = new List<int>();
        for (int ring = 0; ring < 9; ring++) for (int step = 0; step <= 24; step++)
        {
            // A 9 × 25 grid whose lobe is zero at ring 0, so that ring collapses to one point.
            float u = ring / 8f, theta = step / 24f * MathF.PI * 2;
            float lobe = MathF.Sin(u * MathF.PI), width = 1 + .18f * MathF.Sin(theta * 5 + u * 4) + .09f * MathF.Cos(theta * 3 - u * 7);
            float r = lobe * width;
            vertices.Add(r * MathF.Cos(theta)); vertices.Add(u * 1.65f + lobe * .13f * MathF.Sin(theta * 5 + u * 3)); vertices.Add(r * MathF.Sin(theta));
            uvs.Add(.02f + .96f * step / 24f); uvs.Add(.02f + .96f * u);
            if (ring == 8 || step == 24) continue;
            int i = ring * 25 + step, n = i + 25;
            // Ring 0 and ring 8 have zero radius. Skipping these triangles there avoids degenerate
            // faces at both ends.
            if (ring > 0) { indices.Add(i); indices.Add(i + 1); indices.Add(n); }
            if (ring < 7) { indices.Add(i + 1); indices.Add(n + 1); indices.Add(n); }
        }
        return (vertices.ToArray(), indices.ToArray(), uvs.ToArray());
    }

    public static (float[] Vertices, int[] Indices, float[] RingUvs) Impact()
    {
        var vertices = new List<float>(); var uvs = new List<float>(); var indices = new List<int>();
        for (int ring = 0; ring < 7; ring++) for (int step = 0; step <= 32; step++)
        {
            float u = ring / 6f, theta = step / 32f * MathF.PI * 2;
            float radius = .015f + .985f * u;
            // A flat disc from radius .015 to 1, domed to height .45 at the centre and falling to
            // 0 at the rim.
            vertices.Add(radius * MathF.Cos(theta)); vertices.Add((1 - u * u) * .45f); vertices.Add(radius * MathF.Sin(theta));
            // UVs are a planar projection centred at .5, so the rim maps to a circle of radius
            // .48.
            uvs.Add(.5f + .48f * radius * MathF.Cos(theta)); uvs.Add(.5f + .48f * radius * MathF.Sin(theta));
            if (ring == 6 || step == 32) continue;
            int i = ring * 33 + step, n = i + 33;
            indices.Add(i); indices.Add(i + 1); indices.Add(n); indices.Add(i + 1); indices.Add(n + 1); indices.Add(n);
        }
        return (vertices.ToArray(), indices.ToArray(), uvs.ToArray());
    }
}
