/*
 * Holds a room's joined ground mesh as a height grid of 29 × 29 vertices, 2 m apart over −28..28
 * on both axes, plus separate labelled sections. The constructor fixes an Identity digest over the
 * revision, label, grid constants and every vertex, triangle and section in order. HeightAt then
 * samples the grid by interpolating within one triangle.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>One joined ground object.</summary>
    public sealed class RiftNaturalSection
    {
        internal RiftNaturalSection(string label, (float x, float y, float z)[] vertices, int[] triangles)
        {
            Label = label;
            Vertices = Array.AsReadOnly(vertices);
            Triangles = Array.AsReadOnly(triangles);
        }

        public string Label { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<(float x, float y, float z)> Vertices { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<int> Triangles { get; }
        /// <summary>
        /// Always false, yet still written into each section's part of Identity.
        /// </summary>
        public bool IsWater => false;
    }

    /// <summary>Deterministic joined height map for the natural chamber floor; arch pieces remain separate.</summary>
    public sealed class RiftNaturalLayout
    {
        public const int HalfExtent = 28;
        public const int GridStep = 2;
        /// <summary>
        /// (28 × 2) / 2 + 1 = 29 vertices per row.
        /// </summary>
        public const int GridSize = HalfExtent * 2 / GridStep + 1;
        public const string Revision = "natural-ground-3-authored-outline-pockets";

        internal RiftNaturalLayout(string label, (float x, float y, float z)[] vertices, int[] triangles,
            RiftNaturalSection[] sections)
        {
            Label = label;
            Vertices = Array.AsReadOnly(vertices);
            Triangles = Array.AsReadOnly(triangles);
            Sections = Array.AsReadOnly(sections);
            Identity = RiftDigest.Compute(writer =>
            {
                writer.Write(Revision);
                writer.Write(Label);
                writer.Write(GridStep);
                writer.Write(HalfExtent);
                // Each list is preceded by its count, which keeps adjacent lists from running
                // together in the digest.
                writer.Write(vertices.Length);
                foreach ((float x, float y, float z) in vertices)
                {
                    writer.Write(x); writer.Write(y); writer.Write(z);
                }
                writer.Write(triangles.Length);
                foreach (int index in triangles) writer.Write(index);
                writer.Write(sections.Length);
                foreach (var section in sections)
                {
                    writer.Write(section.Label);
                    writer.Write(section.IsWater);
                    writer.Write(section.Vertices.Count);
                    foreach ((float x, float y, float z) in section.Vertices)
                    {
                        writer.Write(x); writer.Write(y); writer.Write(z);
                    }
                    writer.Write(section.Triangles.Count);
                    foreach (int index in section.Triangles) writer.Write(index);
                }
            });
        }

        public string Label { get; }
        public string Identity { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<(float x, float y, float z)> Vertices { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<int> Triangles { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<RiftNaturalSection> Sections { get; }

        /// <summary>
        /// The edges are inclusive, so ±28 counts as inside.
        /// </summary>
        public bool Contains(float x, float z) =>
            x >= -HalfExtent && x <= HalfExtent && z >= -HalfExtent && z <= HalfExtent;

        public float HeightAt(float x, float z)
        {
            if (!Contains(x, z) || float.IsNaN(x) || float.IsNaN(z))
            {
                throw new ArgumentOutOfRangeException();
            }
            float gx = (x + HalfExtent) / GridStep, gz = (z + HalfExtent) / GridStep;
            // Clamping to 27 keeps an x or z of exactly 28 in the last cell, with u or v equal to
            // 1, instead of indexing past the grid.
            int ix = Math.Min(GridSize - 2, (int)Math.Floor(gx)), iz = Math.Min(GridSize - 2, (int)Math.Floor(gz));
            float u = gx - ix, v = gz - iz;
            // Vertices are read row-major in z rows of 29, so the list must hold 841 entries in
            // that order. Each cell is split along the b–c diagonal: u + v ≤ 1 uses the a corner,
            // otherwise the d corner. At (−27, −28), u = 0.5 and v = 0, giving the midpoint of a
            // and b.
            int a = iz * GridSize + ix, b = a + 1, c = a + GridSize, d = c + 1;
            return u + v <= 1
                ? Vertices[a].y + (Vertices[b].y - Vertices[a].y) * u + (Vertices[c].y - Vertices[a].y) * v
                : Vertices[d].y + (Vertices[c].y - Vertices[d].y) * (1 - u) + (Vertices[b].y - Vertices[d].y) * (1 - v);
        }
    }
}
