/*
 * Builds a fixed catalogue of procedural rock meshes once, in the static constructor, and exposes
 * them as a read-only list, an ordinal id lookup and a digest over their data. Each generator
 * (Boulder, Bed, Pillar, Arch) lays out rings or profile loops of points in a StoneBuilder and
 * stitches them with fans and quads. StoneBuilder.Finish then settles the winding, gives every
 * triangle corner its own vertex, and assigns smoothed normals and planar UVs. The generators use
 * no random source, so their output depends only on their arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core;

public enum RiftStoneKind { Boulder, Slab, Pillar, Arch, Ledge }

/// <summary>
/// Axis-aligned box held as two corner tuples. Size and Centre are recomputed on each read; for
/// example, Min (-2,0,-1) and Max (2,3,1) give Size (4,3,2) and Centre (0,1.5,0).
/// </summary>
public readonly struct RiftStoneBounds
{
    internal RiftStoneBounds((float X, float Y, float Z) min, (float X, float Y, float Z) max) { Min = min; Max = max; }
    public (float X, float Y, float Z) Min { get; }
    public (float X, float Y, float Z) Max { get; }
    public (float X, float Y, float Z) Size => (Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);
    public (float X, float Y, float Z) Centre => ((Max.X + Min.X) * 0.5f, (Max.Y + Min.Y) * 0.5f, (Max.Z + Min.Z) * 0.5f);
}

/// <summary>
/// Vertices, UV and Normals are parallel lists with one entry per triangle corner, and Triangles
/// indexes into them. Aperture values stay zero except on arches.
/// </summary>
public sealed class RiftStoneMesh
{
    internal RiftStoneMesh(string id, RiftStoneKind kind, (float X, float Y, float Z)[] vertices, int[] triangles, (float U, float V)[] uv, (float X, float Y, float Z)[] normals, float apertureWidth = 0, float apertureHeight = 0)
    {
        Id = id; Kind = kind; Vertices = Array.AsReadOnly(vertices); Triangles = triangles;
        UV = Array.AsReadOnly(uv); Normals = Array.AsReadOnly(normals);
        // Bounds come from a LINQ scan of the vertices, so an empty vertex array would make Min
        // throw.
        Bounds = new RiftStoneBounds((vertices.Min(v => v.X), vertices.Min(v => v.Y), vertices.Min(v => v.Z)),
            (vertices.Max(v => v.X), vertices.Max(v => v.Y), vertices.Max(v => v.Z)));
        ApertureWidth = apertureWidth; ApertureHeight = apertureHeight;
    }
    public string Id { get; }
    public RiftStoneKind Kind { get; }
    public IReadOnlyList<(float X, float Y, float Z)> Vertices { get; }
    public int[] Triangles { get; }
    public IReadOnlyList<(float U, float V)> UV { get; }
    public IReadOnlyList<(float X, float Y, float Z)> Normals { get; }
    public RiftStoneBounds Bounds { get; }
    public (float X, float Y, float Z) Dimensions => Bounds.Size;
    public float ApertureWidth { get; }
    public float ApertureHeight { get; }
}

public static class RiftStoneKit
{
    public const string Revision = "original-rift-stone-2-fractured-strata";
    /// <summary>
    /// One UV unit spans this many metres, because Finish divides world coordinates by it. A point
    /// at x = 7 therefore maps to U = 2.
    /// </summary>
    public const float TextureTileMetres = 3.5f;
    public static IReadOnlyList<RiftStoneMesh> All { get; }
    public static IReadOnlyDictionary<string, RiftStoneMesh> ById { get; }
    public static string ContentHash { get; }

    static RiftStoneKit()
    {
        // Boulder and Pillar use their seed to index shape tables, Boulder with 0 to 9 and Pillar
        // with 16 to 21, so new entries must stay inside those ranges. Bed and Arch use the seed
        // only as a phase.
        var meshes = new List<RiftStoneMesh>
        {
            Boulder("boulder_fieldstone", 3.8f, 2.4f, 3.1f, 0, 0.15f, 0), Boulder("boulder_split_crown", 5.4f, 3.6f, 4.2f, 1, 0.22f, 0.12f),
            Boulder("boulder_longback", 7.2f, 2.8f, 3.4f, 2, 0.30f, 0.08f), Boulder("boulder_whaleback", 8.4f, 2.4f, 5.1f, 3, 0.40f, -0.1f),
            Boulder("boulder_high_shoulder", 4.6f, 5.3f, 3.8f, 4, 0.05f, 0.26f), Boulder("boulder_saddle", 6.2f, 3.7f, 5.1f, 5, 0.28f, -0.18f),
            Boulder("boulder_erratic", 5.1f, 4.4f, 5.3f, 6, 0.12f, 0.05f), Boulder("boulder_slanted_block", 6.4f, 4.1f, 4.6f, 7, 0.35f, 0.28f),
            Boulder("boulder_twin_lobe", 7.8f, 3.8f, 5.4f, 8, 0.18f, -0.12f), Boulder("boulder_split_fin", 4.2f, 4.8f, 6.1f, 9, 0.08f, 0.2f),
            Bed("slab_weathered_flag", RiftStoneKind.Slab, 6, 0.65f, 5, 10, 3.4f, 0), Bed("slab_broad_shelf", RiftStoneKind.Slab, 10, 1.2f, 7, 11, 4.2f, .03f),
            Bed("slab_broken_paving", RiftStoneKind.Slab, 8, 0.8f, 4, 12, 3.1f, -.06f), Bed("slab_stepped_bedrock", RiftStoneKind.Slab, 12, 1.8f, 8, 13, 4.6f, .08f),
            Bed("slab_river_ledge", RiftStoneKind.Slab, 7, 1.1f, 6, 14, 2.7f, .02f), Bed("slab_tilted_stratum", RiftStoneKind.Slab, 9, 1.5f, 5, 15, 3.8f, .16f),
            Pillar("pillar_broken_spire", 3.6f, 8, 3.4f, 16, 0.30f, 0.35f), Pillar("pillar_broad_buttress", 5.2f, 10, 4.2f, 17, 0.15f, -0.35f),
            Pillar("pillar_leaning_monolith", 3.8f, 11, 3.6f, 18, 0.22f, 1.35f), Pillar("pillar_split_drum", 5.2f, 6.4f, 5, 19, 0.08f, 0.15f),
            Pillar("pillar_root_pillar", 4.6f, 9, 4.8f, 20, 0.42f, -0.55f), Pillar("pillar_twin_shoulder", 6, 8.6f, 4, 21, 0.30f, 0.70f),
            Arch("arch_weathered_gate", 8.6f, 8.6f, 2.1f, 2.8f, 3.5f, 22), Arch("arch_high_fracture", 8.6f, 10.6f, 3, 3.1f, 4, 23),
            Arch("arch_broad_span", 12.6f, 12.6f, 2.8f, 3.1f, 4.5f, 24), Arch("arch_low_bridge", 8.6f, 8.6f, 1.6f, 3.5f, 6, 25),
            Arch("arch_split_crown", 12.6f, 12.6f, 3.3f, 3.8f, 5, 26), Bed("ledge_low_scarp", RiftStoneKind.Ledge, 10, 4, 6, 27, 3.4f, .65f),
            Bed("ledge_high_scarp", RiftStoneKind.Ledge, 12, 8, 7, 28, 3.1f, .8f), Bed("ledge_sloping_buttress", RiftStoneKind.Ledge, 8, 6, 8, 29, 3.8f, -.7f),
            Bed("ledge_broken_overhang", RiftStoneKind.Ledge, 12, 4.5f, 8, 30, 4.2f, .48f), Bed("ledge_corner_mass", RiftStoneKind.Ledge, 9, 7, 9, 31, 2.8f, .55f)
        };
        // ToDictionary throws if two entries share an id, so ids must be unique under
        // case-sensitive ordinal comparison. All keeps the listing order.
        All = meshes.AsReadOnly(); ById = new ReadOnlyDictionary<string, RiftStoneMesh>(meshes.ToDictionary(m => m.Id, StringComparer.Ordinal));
        // The digest covers revision, tile size and mesh count, then for each mesh its id, kind,
        // apertures, interleaved position, normal and UV per vertex, and its triangle indices.
        // Reordering these writes or the mesh list changes the hash even when the geometry is
        // identical.
        ContentHash = RiftDigest.Compute(w => { w.Write(Revision); w.Write(TextureTileMetres); w.Write(meshes.Count); foreach (var m in meshes) { w.Write(m.Id); w.Write((int)m.Kind); w.Write(m.ApertureWidth); w.Write(m.ApertureHeight); w.Write(m.Vertices.Count); for (int i = 0; i < m.Vertices.Count; i++) { var v = m.Vertices[i]; var n = m.Normals[i]; var t = m.UV[i]; w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(n.X); w.Write(n.Y); w.Write(n.Z); w.Write(t.U); w.Write(t.V); } w.Write(m.Triangles.Length); foreach (var t in m.Triangles) w.Write(t); } });
    }

    /// <summary>
    /// Collects shared points and index triples while a generator runs. Add returns the point's
    /// position in Points, so generators can address ring points directly as ring * count + i.
    /// </summary>
    sealed class StoneBuilder
    {
        internal readonly List<(float X, float Y, float Z)> Points = new();
        internal readonly List<int> Faces = new();
        internal int Add(float x, float y, float z) { Points.Add((x, y, z)); return Points.Count - 1; }
        internal void Face(int a, int b, int c) { Faces.Add(a); Faces.Add(b); Faces.Add(c); }
        /// <summary>
        /// Splits quad a-b-c-d along the a-c diagonal into two triangles that keep the same
        /// winding.
        /// </summary>
        internal void Quad(int a, int b, int c, int d) { Face(a, b, c); Face(a, c, d); }
        internal RiftStoneMesh Finish(string id, RiftStoneKind kind, float apertureWidth = 0f, float apertureHeight = 0f)
        {
            double signed = 0;
            // Sums the scalar triple product a·(b×c) over all triangles, which gives six times the
            // signed volume relative to the origin. For a closed mesh, its sign shows which way
            // the triangles wind overall.
            for (int i = 0; i < Faces.Count; i += 3) { var a = Points[Faces[i]]; var b = Points[Faces[i + 1]]; var c = Points[Faces[i + 2]]; signed += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X); }
            // A negative sum swaps the second and third index of every triangle. Generators
            // therefore only need consistent winding, not a particular direction.
            if (signed < 0) for (int i = 0; i < Faces.Count; i += 3) (Faces[i + 1], Faces[i + 2]) = (Faces[i + 2], Faces[i + 1]);
            var area = new (float X, float Y, float Z)[Faces.Count / 3];
            var faceNormal = new (float X, float Y, float Z)[Faces.Count / 3];
            var incident = new List<int>[Points.Count];
            for (int i = 0; i < incident.Length; i++) incident[i] = new();
            for (int i = 0; i < Faces.Count; i += 3)
            {
                var a = Points[Faces[i]]; var b = Points[Faces[i + 1]]; var c = Points[Faces[i + 2]];
                // The raw cross product's length is twice the triangle's area. Keeping it
                // unnormalised in area gives larger faces more weight in the smoothing below.
                var raw = Cross((b.X - a.X, b.Y - a.Y, b.Z - a.Z), (c.X - a.X, c.Y - a.Y, c.Z - a.Z));
                area[i / 3] = raw; faceNormal[i / 3] = Unit(raw);
                for (int j = 0; j < 3; j++) incident[Faces[i + j]].Add(i / 3);
            }
            // Output is unwelded: each corner gets its own vertex, tris is simply 0, 1, 2, ...,
            // and a point shared by n faces appears n times.
            var verts = new (float X, float Y, float Z)[Faces.Count]; var normals = new (float X, float Y, float Z)[Faces.Count]; var uv = new (float U, float V)[Faces.Count]; var tris = new int[Faces.Count];
            for (int i = 0; i < Faces.Count; i += 3)
            {
                var a = Points[Faces[i]]; var b = Points[Faces[i + 1]]; var c = Points[Faces[i + 2]];
                var n = Cross((b.X - a.X, b.Y - a.Y, b.Z - a.Z), (c.X - a.X, c.Y - a.Y, c.Z - a.Z));
                // Picks the projection from the dominant normal component, with ties going to Y
                // and then X. The value 1 means mostly vertical, 0 mostly along X, and 2 mostly
                // along Z.
                int proj = MathF.Abs(n.Y) >= MathF.Abs(n.X) && MathF.Abs(n.Y) >= MathF.Abs(n.Z) ? 1 : MathF.Abs(n.X) >= MathF.Abs(n.Z) ? 0 : 2;
                for (int j = 0; j < 3; j++)
                {
                    int vi = i + j; var p = Points[Faces[vi]]; verts[vi] = p; tris[vi] = vi;
                    var center = faceNormal[i / 3]; var smoothed = (0f, 0f, 0f);
                    foreach (var neighbour in incident[Faces[vi]])
                    {
                        var other = faceNormal[neighbour]; float facing = center.X * other.X + center.Y * other.Y + center.Z * other.Z;
                        // A neighbour face sharing this point counts only if its unit normal lies
                        // within about 33 degrees of this face's (dot product at least 0.84), so
                        // sharper creases keep a hard edge. The face itself always passes, since
                        // its dot product with itself is 1.
                        if (facing < 0.84f) continue;
                        var weighted = area[neighbour]; smoothed = (smoothed.Item1 + weighted.X, smoothed.Item2 + weighted.Y, smoothed.Item3 + weighted.Z);
                    }
                    normals[vi] = Unit(smoothed);
                    // Top-like faces map (X, Z), X-facing faces (Z, Y) and Z-facing faces (X, Y),
                    // each divided by the tile size. For example, a top-facing corner at (7, 2,
                    // 3.5) gets UV (2, 1).
                    uv[vi] = proj == 1 ? (p.X / TextureTileMetres, p.Z / TextureTileMetres) : proj == 0 ? (p.Z / TextureTileMetres, p.Y / TextureTileMetres) : (p.X / TextureTileMetres, p.Y / TextureTileMetres);
                }
            }
            return new(id, kind, verts, tris, uv, normals, apertureWidth, apertureHeight);
        }
    }

    static (float X, float Y, float Z) Cross((float X, float Y, float Z) a, (float X, float Y, float Z) b) => (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>
    /// Vectors shorter than 1e-6 return straight up instead of being divided, so degenerate
    /// triangles and cancelled sums still get a unit normal.
    /// </summary>
    static (float X, float Y, float Z) Unit((float X, float Y, float Z) v) { float length = MathF.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z); return length > 1e-6f ? (v.X / length, v.Y / length, v.Z / length) : (0, 1, 0); }
    static float Sin(double angle) => (float)Math.Sin(angle); static float Cos(double angle) => (float)Math.Cos(angle);

    /// <summary>
    /// Builds a closed boulder from five rings of twelve points, plus bottom and top centre points.
    /// flatten only steepens the cap tilt, lean shears higher rings along X, and seed picks the
    /// profile row and the noise phase.
    /// </summary>
    static RiftStoneMesh Boulder(string id, float width, float height, float depth, int seed, float flatten, float lean)
    {
        var b = new StoneBuilder(); float phase = seed * 0.731f;
        // Each row scales the ring radii from bottom to top. Seed indexes this table directly, so
        // it must lie between 0 and 9.
        float[][] asym = [[.68f,.98f,1.04f,.92f,.58f],[.8f,1.03f,1,.9f,.72f],[.74f,.98f,1.05f,.95f,.8f],[.83f,1.05f,1.05f,.88f,.68f],
            [.78f,1.03f,.9f,.76f,.49f],[.75f,1,1.05f,.96f,.72f],[.77f,1.01f,.98f,.84f,.65f],[.85f,1.07f,1.02f,.94f,.74f],
            [.74f,.99f,1.12f,1.01f,.64f],[.7f,.97f,1.02f,.82f,.56f]];
        float[] sections = [0,.12f,.43f,.68f,1]; float[] widthProfile = asym[seed];
        for (int section = 0; section < sections.Length; section++)
        { float t=sections[section]; for (int item=0;item<12;item++)
            { double a=item*Math.PI*2/12+.075f*Sin(item*2.7f+phase); float irregular=1f+.14f*Sin(a*2+phase)+.08f*Cos(a*3-phase), vary=1f+.065f*Sin(a*2+phase+section*.83f);
              // Seed 8 multiplies x and divides z by special, stretching the outline along X. Seed
              // 5 applies a weaker pinch of opposite sign, shifted by phase. The lean shift grows
              // with t, reaching lean × height × 0.55 at the top ring.
              float special=seed==8?1+.18f*Cos(a*2):seed==5?1-.1f*Cos(a*2+phase):1, x=width*.5f*widthProfile[section]*Cos(a)*irregular*vary*special+lean*height*t*.55f,
              z=depth*.5f*widthProfile[section]*Sin(a)*irregular*vary/special+depth*.07f*t*Sin(phase), y=height*t;
              // The top ring's y is replaced by a plane tilted in x and z, floored at 0.77 ×
              // height. Seeds 1, 5 and 9 also lower the side facing angle phase by up to 0.18 ×
              // height. For seed 0 at x = width/2, z = 0, the cap is 0.96 + 0.18 × 0.5 = 1.05 ×
              // height.
              if(section==sections.Length-1){float sideThinning=(seed==1||seed==5||seed==9)?.18f*Math.Max(0,Cos(a-phase)):0; y=height*Math.Max(.77f,.96f+(.18f+flatten*.12f)*x/width+.14f*z/depth-sideThinning);}
              b.Add(x,y,z); } }
        // Bottom centre is index 60 at the origin, and the top centre is index 61, placed at the
        // top ring's lean and Z drift. The top centre drops to 0.86 × height for the thinned-cap
        // seeds.
        int bottom=b.Add(0,0,0), top=b.Add(lean*height*.55f,height*(seed==1||seed==5||seed==9?.86f:.96f),depth*.07f*Sin(phase));
        // Fan from the bottom centre to ring 0, quads between ring r and r+1 with i = 11 wrapping
        // to 0, then a fan from the top centre to the last ring, which starts at index 48.
        for(int i=0;i<12;i++){ b.Face(bottom,(i+1)%12,i); for(int r=0;r<sections.Length-1;r++){int a=r*12+i,c=r*12+(i+1)%12,d=r*12+12+(i+1)%12,e=r*12+12+i;b.Quad(a,c,d,e);} int t=(sections.Length-1)*12; b.Face(top,t+i,t+(i+1)%12);}
        return b.Finish(id, RiftStoneKind.Boulder);
    }

    /// <summary>
    /// Builds a slab or ledge from four rings of sixteen points on a superellipse. Squareness 2
    /// gives an ellipse, and larger values give squarer corners. slope tilts the top along X, and
    /// seed only sets the edge-noise phase.
    /// </summary>
    static RiftStoneMesh Bed(string id, RiftStoneKind kind, float width, float height, float depth, int seed, float squareness, float slope)
    {
        var b=new StoneBuilder(); float phase=seed*.61f; float[] sections=[0,.13f,.72f,1]; float[] scale=kind==RiftStoneKind.Ledge?[.83f,1.03f,1,.84f]:[.82f,1,.98f,.83f];
        for(int section=0;section<sections.Length;section++) for(int i=0;i<16;i++)
        { double a=i*Math.PI*2/16; float cx=Cos(a), sy=Sin(a); float x=width*.5f*Math.Sign(cx)*(float)Math.Pow(Math.Abs(cx),2/squareness), z=depth*.5f*Math.Sign(sy)*(float)Math.Pow(Math.Abs(sy),2/squareness);
          float ragged=1+.055f*Sin(a*3+phase)+.025f*Cos(a*7-phase); x*=scale[section]*ragged; z*=scale[section]*ragged; float y=height*(1+slope*x/width);
          // Ledges start at 0.58 × height, with a one-lobe wave. The target height is floored at
          // 0.2 × height before the ring fraction scales it. In ledge_sloping_buttress (height 6,
          // slope -0.7), top x/width 0.42 with a wave of -0.15 gives 6 × (0.58 − 0.294 − 0.15) =
          // 0.82, which is raised to 1.2.
          if(kind==RiftStoneKind.Ledge) y=height*(.58f+slope*(x/width)+.15f*Sin(a+phase)); float section_y=sections[section]; y=section_y*Math.Max(height*.20f,y);
          if(section==2) y+=height*.035f*Sin(a*4+phase); b.Add(x,y,z); }
        // Centre points are indices 64 and 65. The top centre sits at 0.62 × height for ledges and
        // at full height for slabs.
        int bottom=b.Add(0,0,0), top=b.Add(0,kind==RiftStoneKind.Ledge?height*.62f:height,0);
        for(int i=0;i<16;i++){b.Face(bottom,(i+1)%16,i);for(int s=0;s<sections.Length-1;s++){int n=(i+1)%16,c=s*16+i,d=s*16+n,e=s*16+16+i,f=s*16+16+n;b.Quad(c,d,f,e);} int t=(sections.Length-1)*16;b.Face(top,t+i,t+(i+1)%16);}
        return b.Finish(id,kind);
    }

    /// <summary>
    /// Builds a pillar from seven rings of ten points. seed − 16 selects one of six profiles, so
    /// seed must lie between 16 and 21. lean bends the column along X by lean × t², so the top ring
    /// moves lean metres; with lean 1.35, the ring at t = 0.46 moves only 0.29.
    /// </summary>
    static RiftStoneMesh Pillar(string id, float width, float height, float depth, int seed, float flare, float lean)
    {
        var b=new StoneBuilder(); float phase=seed*.49f; int p=seed-16;
        float[][] shapes=[[1.25f,1.22f,0.94f,0.98f,0.75f,0.9f,0.6f],[1.4f,1.32f,1.15f,1.15f,0.8f,0.79f,0.62f],[1.05f,1,1.01f,0.93f,0.96f,0.82f,0.78f],[1.15f,1.08f,1.05f,0.86f,1.08f,0.9f,0.95f],[1.5f,1.3f,1.15f,0.95f,0.94f,0.8f,0.65f],[1.25f,1.05f,1.14f,0.92f,1.07f,0.84f,0.74f]];
        float[] heights=[0,.12f,.28f,.46f,.62f,.78f,1]; float[] shape=shapes[p];
        for(int ring=0;ring<heights.Length;ring++) for(int i=0;i<10;i++)
        { float t=heights[ring]; double a=i*Math.PI*2/10+.085f*Sin(i*2.1f+phase); float lateral=p==1?1+.32f*Math.Max(0,Cos(a-phase))*(1-t):1, crown=p==4?1+flare*.55f*Math.Max(0,Cos(a*3+phase))*(1-t)*(1-t):1;
            float special=shape[ring]*lateral*crown*(1+.11f*Sin(a*3+phase)+.045f*Cos(a*5-phase+ring*.6f));
            float x=width*.5f*Cos(a)*special+lean*t*t, z=depth*.5f*Sin(a)*special+depth*.07f*Sin(t*2+phase)*t, y=height*t;
            // Top ring heights follow a tilted plane floored at 0.84 × height. Profiles 0, 3 and 4
            // drop the side facing phase by up to 0.18 × height, and the others by up to 0.10 ×
            // height.
            if(ring==heights.Length-1){float leftTurn=Math.Max(0,Cos(a-phase))*((p==0||p==3||p==4)?.18f:.10f); y=height*Math.Max(.84f,1+.17f*x/width+.14f*z/depth-leftTurn);}
            // Bottom centre is index 70, and the top centre is index 71 at 0.94 × height, shifted
            // by the full lean. Each quad links points i and i+1 on ring r to the points ten
            // indices higher.
            b.Add(x,y,z); } int bottom=b.Add(0,0,0), top=b.Add(lean,height*.94f,depth*.07f*Sin(2+phase)); for(int i=0;i<10;i++){b.Face(bottom,(i+1)%10,i);for(int r=0;r<heights.Length-1;r++){int c=r*10+i,n=r*10+(i+1)%10;b.Quad(c,n,n+10,c+10);} int t=(heights.Length-1)*10;b.Face(top,t+i,t+(i+1)%10);} return b.Finish(id,RiftStoneKind.Pillar);
    }

    /// <summary>
    /// Traces a 2D X-Y profile, extrudes it through four Z slices, then stitches the side walls and
    /// the two end caps. seed only sets the wobble phase.
    /// </summary>
    static RiftStoneMesh Arch(string id, float clearWidth, float clearHeight, float rise, float thickness, float depth, int seed)
    {
        var b=new StoneBuilder(); float half=clearWidth*.5f, phase=seed*.59f; int arc=12;
        // outer holds the edge nearer the opening, at x about ±half, and inner holds the back edge
        // about thickness further out. Both lists grow in step (left jamb upward, over the arc,
        // right jamb downward), so index k pairs across them.
        var outer=new List<(float X,float Y)>(); var inner=new List<(float X,float Y)>();
        float[] altimetricRingCurve=[0,.28f,.64f];
        foreach(float normalRingCurve in altimetricRingCurve)
        {
            float springing=.12f+.22f*(.5f+.5f*Sin(normalRingCurve*9+phase));
            outer.Add((-half-springing, clearHeight*normalRingCurve)); inner.Add((-half-thickness*(1.18f+.18f*Cos(normalRingCurve*6+phase)), clearHeight*normalRingCurve));
        }
        // Thirteen arc points run from angle π on the left to 0 on the right. The opening edge
        // uses t = 1 − |cos a|^1.2, which is 0 at the springing and 1 at the crown. At a = π/3 it
        // is 0.57, against sin a = 0.87 for the rounder back edge.
        for(int i=0;i<=arc;i++)
        { double a=Math.PI-i*Math.PI/arc;
          float soffitThickness=.98f+.19f*Sin(a*3+phase)+.12f*Cos(a*5-phase);
          float innerOffset=.12f+.22f*(.5f+.5f*Sin(a*4+phase));
          float t=1-(float)Math.Pow(Math.Abs(Cos(a)),1.2);
          outer.Add(((half+innerOffset)*Cos(a),clearHeight+rise*t)); inner.Add(((half+thickness*soffitThickness)*Cos(a)+thickness*.12f*Sin(a)*Sin(phase),clearHeight+(rise+thickness*soffitThickness)*Sin(a))); }
        for(int ring=altimetricRingCurve.Length-1;ring>=0;ring--)
        { float curve=altimetricRingCurve[ring]; float outerOffset=.12f+.22f*(.5f+.5f*Cos(curve*8-phase));
          outer.Add((half+outerOffset,clearHeight*curve)); inner.Add((half+thickness*(1.12f+.20f*Sin(curve*7-phase)),clearHeight*curve)); }
        // Each list holds 19 points (3 + 13 + 3). Each layer is a closed loop of 2n points: the
        // opening edge forward, then the back edge reversed. The Z slices are both faces plus one
        // slice inside each, inset by clamp = min(0.35, depth × 0.1).
        int n=outer.Count, layers=4; float clamp=Math.Min(.35f,depth*.1f); float[] z={-depth*.5f,-depth*.5f+clamp,depth*.5f-clamp,depth*.5f}; int vertexPerLayer=n*2;
        for(int layer=0;layer<layers;layer++)
        {
            // The two outer layers are set back; the two middles are kept square.
            bool resolvedRunningBondEdge=layer==0||layer==layers-1; float setback=resolvedRunningBondEdge?clamp:0;
            for(int p=0;p<n;p++)
            {
                // On the end layers, opening points move away from the centre and upward by the
                // arc fraction, while back points move inward and down. This makes both faces
                // smaller than the middle slices, which bevels the ends.
                var o=outer[p]; float xUnit=o.X/half; float yUnit=Math.Max(0,(o.Y-clearHeight)/rise);
                // The offset depends only on the point's unmoved X and Y, so it is identical in
                // all four layers. It bends the stone by up to 0.135 × depth without changing its
                // thickness.
                float shapedFlaw=depth*(.090f*Sin(o.X*.31f+phase)+.045f*Sin(o.Y*.47f-phase));
                b.Add(o.X+xUnit*setback,o.Y+yUnit*setback,z[layer]+shapedFlaw);
            }
            for(int q=n-1;q>=0;q--)
            {
                var i2=inner[q]; float radius=i2.X/(half+thickness); float yUnit=Math.Max(0,(i2.Y-clearHeight)/(rise+thickness));
                float shapedFlaw=depth*(.090f*Sin(i2.X*.31f+phase)+.045f*Sin(i2.Y*.47f-phase));
                b.Add(i2.X-radius*setback,i2.Y-yUnit*setback,z[layer]+shapedFlaw);
            }
        }
        // Joins each loop edge to the same edge in the next layer. The wrap from index 2n − 1 to 0
        // closes the left foot, and the edge from n − 1 to n closes the right foot.
        for(int layer=0;layer<layers-1;layer++) for(int p=0;p<vertexPerLayer;p++)
        { int a0=layer*vertexPerLayer+p,a1=layer*vertexPerLayer+(p+1)%vertexPerLayer,b0=a1+vertexPerLayer,b1=a0+vertexPerLayer; b.Quad(a0,a1,b0,b1); }
        // Index 2n − 1 − k holds back point k, so each quad pairs opening points p and p+1 with
        // back points p and p+1. The front and back caps use opposite winding.
        for(int p=0;p<n-1;p++)
        { int outerA=p, outerB=p+1, innerA=vertexPerLayer-1-(p+1), innerB=vertexPerLayer-1-p; b.Quad(outerA,innerB,innerA,outerB); int back=3*vertexPerLayer; b.Quad(back+outerA,back+outerB,back+innerA,back+innerB); }
        // The apertures record the clearWidth and clearHeight arguments as given, not values
        // measured from the mesh.
        return b.Finish(id,RiftStoneKind.Arch,clearWidth,clearHeight);
    }
}
