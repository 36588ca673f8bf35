/*
 * Builds the stone geometry for a room from a natural blueprint. Build assembles the pieces in
 * order: a hidden collision support from the blueprint's natural mesh, a visible ground cut from
 * that support to the socketed outline, the natural sections, a stone wall shell, and the stone
 * and gateway placements. The ground comes from ear-clipping the outline and then clipping each
 * support triangle against each ear. The private Boundary class samples the outline into points
 * with normals and builds a wall cross-section at each point, blending those near open gateways
 * toward the arch mesh's solid jambs. It stitches neighbouring cross-sections into quads, and
 * walks the same points to place kit stones that avoid dressing, enemies, arrival pads, the boss
 * clearing and gateway lanes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Beyond.Core;

/// <summary>
/// One joined natural enclosure: an ordered hull, authored natural sections,
/// one full recovered support underneath every walkable surface, exact solid
/// gateway jambs, and local recessed boundary stones. No stone supporting a
/// walkway, platform, cover, arena or boss floor is duplicated in the boundary.
/// </summary>
public sealed class RiftStoneRoomLayout
{
    /// <summary>
    /// Identifies this layout revision.
    /// </summary>
    public const string Revision = "joined-natural-stone-9-recessed-gateway-returns";

    /// <summary>
    /// Texture repetition interval, in metres, for stone faces.
    /// </summary>
    public const float TextureMetres = 3.5f;

    /// <summary>
    /// Broad planar texture interval, in metres, for the ground material; the
    /// walls keep their own 3.5 m interval.
    /// </summary>
    public const float GroundTextureMetres = 12f;

    /// <summary>
    /// The outline after WithSockets has applied the blueprint's openings and door width; ground
    /// clipping, wall sampling and mouth tests all use this socketed shape.
    /// </summary>
    public RiftNaturalOutline Outline { get; }
    /// <summary>
    /// In Build's order: hidden recovery support, clipped visible ground, one surface per natural
    /// section, the joined enclosure, then whatever RiftGatewayTransition.Build returns.
    /// </summary>
    public ReadOnlyCollection<RiftStoneRoomSurface> Surfaces { get; }

    /// <summary>
    /// Boundary stones in outline-walk order, followed by one gateway placement per open side.
    /// </summary>
    public ReadOnlyCollection<RiftStoneRoomPlacement> Placements { get; }

    /// <summary>
    /// Clip every support triangle to the original outline; the result is the
    /// visible ground.
    /// </summary>
    static RiftStoneRoomSurface ClipGround(RiftStoneRoomSurface support,
        RiftNaturalOutline outline)
    {
        // Ears are triangles of the outline itself; each support triangle is clipped separately
        // against each ear, so a support triangle spanning several ears yields one piece per ear.
        var ears = GroundEars(outline);
        var vertices = new List<(float, float, float)>();
        var triangles = new List<int>();
        var uv = new List<(float, float)>();
        var normals = new List<(float, float, float)>();
        foreach (var ear in ears)
        {
            // Bounding box of the ear in X/Z, used to skip support triangles that cannot touch it
            // before the costlier clip.
            float minX = MathF.Min(ear.A.X, MathF.Min(ear.B.X, ear.C.X));
            float maxX = MathF.Max(ear.A.X, MathF.Max(ear.B.X, ear.C.X));
            float minZ = MathF.Min(ear.A.Z, MathF.Min(ear.B.Z, ear.C.Z));
            float maxZ = MathF.Max(ear.A.Z, MathF.Max(ear.B.Z, ear.C.Z));
            for (int t = 0; t < support.Triangles.Count; t += 3)
            {
                var ai = support.Triangles[t];
                var bi = support.Triangles[t + 1];
                var ci = support.Triangles[t + 2];
                var a = support.Vertices[ai];
                var b = support.Vertices[bi];
                var c = support.Vertices[ci];
                if (MathF.Max(a.X, MathF.Max(b.X, c.X)) < minX
                    || MathF.Min(a.X, MathF.Min(b.X, c.X)) > maxX
                    || MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) < minZ
                    || MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) > maxZ)
                    continue;
                // Clip the support triangle against each edge of the ear.
                var poly = new List<GroundPoint>
                {
                    new(a, support.Normals[ai]),
                    new(b, support.Normals[bi]),
                    new(c, support.Normals[ci]),
                };
                // Sutherland–Hodgman clipping: each pass keeps the part of the polygon on the
                // inside of one ear edge. Inside means Cross ≤ 1e-6, matching GroundEars, which
                // keeps only negative-orientation ears; points lying on an edge count as inside.
                foreach (var edge in new[] { (A: ear.A, B: ear.B), (A: ear.B, B: ear.C), (A: ear.C, B: ear.A) })
                {
                    // Once a pass removes everything, the remaining edges are skipped and the fan
                    // below emits nothing.
                    if (poly.Count == 0) break;
                    var next = new List<GroundPoint>();
                    // Starting from the last vertex makes the first edge tested the closing edge
                    // back to poly[0].
                    var previous = poly[^1]; var previousCross =
                        Cross(edge.A, edge.B, (previous.P.X, previous.P.Z));
                    foreach (var point in poly)
                    {
                        var cross = Cross(edge.A, edge.B, (point.P.X, point.P.Z));
                        bool previousInside = previousCross <= 0.000001f;
                        bool pointInside = cross <= 0.000001f;
                        // The edge is crossed, so the crossing point is added. Example:
                        // previousCross 2 and cross −1 give t = 2/3, two thirds of the way toward
                        // point; the clamp keeps rounding from pushing t outside 0..1.
                        if (previousInside != pointInside)
                            next.Add(previous.Lerp(point,
                                Math.Max(0f, Math.Min(1f, previousCross / (previousCross - cross)))));
                        if (pointInside) next.Add(point);
                        previous = point; previousCross = cross;
                    }
                    poly = next;
                }
                // Fan the clipped polygon, skipping degenerate triangles.
                for (int i=1;i<poly.Count-1;i++)
                {
                    // Fan from poly[0]; a triangle clipped by a triangle is convex, so a fan
                    // covers it. Slivers whose doubled area is under 1e-6 are dropped.
                    var p = poly[0]; var q = poly[i]; var r = poly[i + 1];
                    if (Math.Abs(Cross(
                        (p.P.X, p.P.Z), (q.P.X, q.P.Z), (r.P.X, r.P.Z))) < 0.000001f) continue;
                    foreach (var corner in new[] { p, q, r })
                    {
                        // Each corner gets its own vertex, so pieces share nothing. UVs are world
                        // X/Z over 12 m, the same mapping Surface gives ground, so texture lines
                        // up across pieces. Normals are renormalised here because Lerp does not
                        // renormalise.
                        triangles.Add(vertices.Count);
                        vertices.Add(corner.P);
                        uv.Add((corner.P.Item1 / GroundTextureMetres, corner.P.Item3 / GroundTextureMetres));
                        var n = corner.Normal;
                        var length = MathF.Sqrt(n.Item1 * n.Item1 + n.Item2 * n.Item2 + n.Item3 * n.Item3);
                        normals.Add((n.Item1 / length, n.Item2 / length, n.Item3 / length));
                    }
                }
            }
        }
        // By the argument order Surface uses, this surface is visible but has no collision; the
        // hidden support Build adds beside it carries collision.
        return new RiftStoneRoomSurface("Clipped playable " + outline.Name + " ground",
            vertices, triangles, uv, false, false, true, false, normals);
    }

    /// <summary>
    /// Doubled signed area of origin, a, b in the X/Z plane. Example: origin (0, 0), a (1, 0), b
    /// (0, 1) gives 1; swapping a and b gives −1.
    /// </summary>
    static float Cross(
        (float X, float Z) origin, (float X, float Z) a, (float X, float Z) b) =>
        (a.X - origin.X) * (b.Z - origin.Z) - (a.Z - origin.Z) * (b.X - origin.X);

    /// <summary>
    /// Ear-clipping triangulation of the outline hull. Each pass removes one corner: a collinear
    /// corner is dropped with no triangle, a positive-orientation corner is skipped, and so is a
    /// corner whose triangle contains or touches (within 1e-5) another remaining vertex. The first
    /// acceptable corner becomes an ear, and a pass that removes nothing throws. Ears form only at
    /// negative-orientation corners, so the hull's winding must make its convex corners negative.
    /// </summary>
    static List<((float X, float Z) A, (float X, float Z) B, (float X, float Z) C)> GroundEars(
        RiftNaturalOutline outline)
    {
        var hull = outline.Vertices.ToArray();
        // remaining holds indices into hull, so neighbours stay correct as corners are removed.
        var remaining = Enumerable.Range(0, hull.Length).ToList();
        var ears = new List<((float, float), (float, float), (float, float))>();
        while (remaining.Count > 3)
        {
            bool cut = false;
            for (int r = 0; r < remaining.Count; r++)
            {
                // Neighbours wrap around; adding remaining.Count before the modulo keeps r − 1
                // non-negative at r = 0.
                int ai = remaining[(r + remaining.Count - 1) % remaining.Count];
                int bi = remaining[r];
                int ci = remaining[(r + 1) % remaining.Count];
                var a = hull[ai]; var b = hull[bi]; var c = hull[ci];
                float orientation = Cross(a, b, c);
                // A perfectly straight hull sample contributes no geometry to
                // the original ground. Remove its collinear vertex, but do not
                // add a zero-area support triangle.
                if (Math.Abs(orientation) < 0.00001f)
                {
                    remaining.RemoveAt(r);
                    cut = true;
                    break;
                }
                if (orientation > 0f) continue;
                bool containsOthers = false;
                foreach (int pi in remaining)
                {
                    if (pi == ai || pi == bi || pi == ci) continue;
                    var p = hull[pi];
                    if (Cross(a, b, p) <= 0.00001f && Cross(b, c, p) <= 0.00001f && Cross(c, a, p) <= 0.00001f)
                    { containsOthers = true; break; }
                }
                if (containsOthers) continue;
                ears.Add((a, b, c));
                remaining.RemoveAt(r);
                cut = true;
                break;
            }
            if (!cut) throw new InvalidOperationException("Visible ground outline cannot be triangulated: "
                + outline.Name);
        }
        // The last three remaining corners form the final ear without an orientation check; an
        // outline with fewer than three vertices yields no ears.
        if (remaining.Count == 3)
            ears.Add((hull[remaining[0]], hull[remaining[1]], hull[remaining[2]]));
        return ears;
    }

    /// <summary>
    /// A clip vertex that carries the support normal with its position, so a cut point gets a
    /// normal interpolated with the same t.
    /// </summary>
    readonly struct GroundPoint
    {
        internal readonly (float X, float Y, float Z) P, Normal;

        internal GroundPoint((float X, float Y, float Z) p, (float X, float Y, float Z) normal)
        {
            P = p; Normal = normal;
        }

        internal GroundPoint Lerp(GroundPoint other, float t) => new(
            (P.X + (other.P.X - P.X) * t, P.Y + (other.P.Y - P.Y) * t,
             P.Z + (other.P.Z - P.Z) * t),
            (Normal.X + (other.Normal.X - Normal.X) * t,
            Normal.Y + (other.Normal.Y - Normal.Y) * t,
            Normal.Z + (other.Normal.Z - Normal.Z) * t));
    }

    /// <summary>
    /// Wraps the lists without copying them; Build holds the only other references.
    /// </summary>
    private RiftStoneRoomLayout(List<RiftStoneRoomSurface> surfaces,
        List<RiftStoneRoomPlacement> placements, RiftNaturalOutline outline)
    {
        Surfaces = surfaces.AsReadOnly();
        Placements = placements.AsReadOnly();
        Outline = outline;
    }

    /// <summary>
    /// Throws when the blueprint has no natural data. The outline is chosen by the template's
    /// natural index, with the Guardian category passed as a flag, then socketed for the openings
    /// and door width before anything uses it.
    /// </summary>
    public static RiftStoneRoomLayout Build(RiftRoomBlueprint blueprint)
    {
        if (blueprint.Natural == null)
            throw new ArgumentException("A natural Rift blueprint is required.");
        var outline = RiftNaturalOutline.For(blueprint.Template.NaturalIndex,
                blueprint.Template.Category == RiftRoomCategory.Guardian)
            .WithSockets(blueprint.Openings, blueprint.DoorWidth);
        var surfaces = new List<RiftStoneRoomSurface>();
        var placements = new List<RiftStoneRoomPlacement>();
        // The full natural mesh, hidden but colliding, is kept whole as support under every
        // walkable surface; the visible ground is cut from it.
        var recoverySupport = Surface(
            blueprint.Natural.Label + " hidden full recovery support",
            blueprint.Natural.Vertices, blueprint.Natural.Triangles, false, false, true);
        surfaces.Add(recoverySupport);
        surfaces.Add(ClipGround(recoverySupport, outline));
        // Natural sections take Surface's ceiling path: split triangles with stone texturing, both
        // visible and colliding.
        foreach (var section in blueprint.Natural.Sections)
            surfaces.Add(Surface(section.Label, section.Vertices,
                section.Triangles, true, true, true));
        // The enclosure mesh and the stones are both derived from the outline points sampled in
        // Boundary's constructor.
        var boundary = new Boundary(blueprint, outline);
        surfaces.Add(boundary.Surface());
        boundary.Stones(placements);
        surfaces.AddRange(RiftGatewayTransition.Build(blueprint));
        return new RiftStoneRoomLayout(surfaces, placements, outline);
    }

    /// <summary>
    /// A ceiling surface is split into separate triangles with stone texture
    /// projected along each triangle's dominant axis; any other surface keeps
    /// its shared vertices and takes planar ground texture coordinates.
    /// </summary>
    internal static RiftStoneRoomSurface Surface(string label,
        IReadOnlyList<(float X, float Y, float Z)> vs, IReadOnlyList<int> ts, bool ceiling,
        bool visible = true, bool collision = true)
    {
        // Ceiling path: each triangle gets three fresh vertices, so neighbouring faces can take
        // different projections, and the visible and collision arguments are not used. The
        // absolute normal components x, y, z pick the projection: Y largest gives (X, Z), else X
        // largest gives (Z, Y), else (X, Y), all over 3.5 m; ties favour Y, then X.
        if (ceiling)
        {
            var vertices = new List<(float, float, float)>();
            var triangles = new List<int>();
            var uv = new List<(float, float)>();
            for (int t = 0; t < ts.Count; t += 3)
            {
                var a = vs[ts[t]];
                var b = vs[ts[t + 1]];
                var c = vs[ts[t + 2]];
                float abX = b.X - a.X, abY = b.Y - a.Y, abZ = b.Z - a.Z;
                float acX = c.X - a.X, acY = c.Y - a.Y, acZ = c.Z - a.Z;
                float x = Math.Abs(abY * acZ - abZ * acY);
                float y = Math.Abs(abZ * acX - abX * acZ);
                float z = Math.Abs(abX * acY - abY * acX);
                foreach (var v in new[] { a, b, c })
                {
                    triangles.Add(vertices.Count);
                    vertices.Add(v);
                    uv.Add(y >= x && y >= z ? (v.X / TextureMetres, v.Z / TextureMetres)
                        : x >= z ? (v.Z / TextureMetres, v.Y / TextureMetres)
                        : (v.X / TextureMetres, v.Y / TextureMetres));
                }
            }
            return new RiftStoneRoomSurface(label, vertices, triangles, uv, true, true, true, true, null);
        }
        // Non-ceiling path copies vertices and indices unchanged, so shared vertices stay shared;
        // UVs come from world X/Z over 12 m, and no normals are supplied.
        var groundVertices = new List<(float, float, float)>(vs);
        var groundUv = new List<(float, float)>(vs.Count);
        foreach (var v in vs)
            groundUv.Add((v.X / GroundTextureMetres, v.Z / GroundTextureMetres));
        return new RiftStoneRoomSurface(label, groundVertices, new List<int>(ts), groundUv,
            ceiling, ceiling, visible, collision, null);
    }

    /// <summary>
    /// Builds the wall shell and boundary stones around the socketed outline. The constructor
    /// samples points once; Surface and Stones both read them and query the blueprint's heights,
    /// sections and openings through the helpers.
    /// </summary>
    private sealed class Boundary
    {
        private readonly RiftRoomBlueprint _room;
        private readonly RiftNaturalOutline _outline;
        /// <summary>
        /// Outline samples, each with a unit normal; at a gateway mouth the normal is set to that
        /// mouth's axis.
        /// </summary>
        private readonly (float X, float Z, float Nx, float Nz)[] _points;
        /// <summary>
        /// Template natural index, used as the phase offset for crowns and profiles and as the seed
        /// for picking stones.
        /// </summary>
        private readonly int _seed;
        /// <summary>
        /// Gateway arch mesh in its local frame: its Z bounds are read along a gateway's axis after
        /// adding _archCentre, and its X is read as the offset across the axis.
        /// </summary>
        private readonly RiftStoneMesh _arch;
        /// <summary>
        /// Offset along each gateway axis that is added to the arch mesh's local Z bounds.
        /// </summary>
        private readonly float _archCentre;
        private readonly RiftNaturalGateway _gateway;
        /// <summary>
        /// Front rows of each wall profile; two back rows follow them.
        /// </summary>
        private const int FrontRows = 8;

        /// <summary>
        /// Jamb offsets keyed by side sign and clamped sampling height, so profile rows at the same
        /// height reuse one scan of the mesh.
        /// </summary>
        private readonly Dictionary<(int Sign, float Y), float> _jambAcross = new();
        /// <summary>
        /// Slices the arch mesh with the line Y = sampleY, Z = 0 and returns an X on the solid part
        /// of the left (sign &lt; 0) or right jamb. Throws when fewer than two distinct crossings
        /// exist at that height.
        /// </summary>
        private float SolidJambAcross(float worldY, int sign)
        {
            // Sampling 6 cm above the vertex, clamped to between 4 cm and 10 cm below the arch
            // top, keeps the line within the mesh's height range even for vertices below ground or
            // above the arch.
            float sampleY = Clamp(worldY + 0.06f, 0.04f, _arch.Bounds.Max.Y - 0.1f);
            if (_jambAcross.TryGetValue((sign, sampleY), out var value)) return value;
            var xs = new List<float>();
            const float epsilon = 0.000001f;
            for (int t = 0; t < _arch.Triangles.Length; t += 3)
            {
                var a = _arch.Vertices[_arch.Triangles[t]];
                var b = _arch.Vertices[_arch.Triangles[t + 1]];
                var c = _arch.Vertices[_arch.Triangles[t + 2]];
                var ab = (b.Y - a.Y, b.Z - a.Z);
                var ac = (c.Y - a.Y, c.Z - a.Z);
                float determinant = ab.Item1 * ac.Item2 - ab.Item2 * ac.Item1;
                // A triangle seen edge-on in the Y/Z plane has no single
                // crossing at this height and is skipped.
                if (MathF.Abs(determinant) < epsilon) continue;
                // Cramer's rule for the barycentric v and w at which a + v·ab + w·ac sits at
                // height sampleY and Z = 0. The line crosses the triangle only when v, w ≥ 0 and v
                // + w ≤ 1, within a small tolerance.
                float v = ((sampleY - a.Y) * ac.Item2 + a.Z * ac.Item1) / determinant;
                float w = (-ab.Item1 * a.Z - ab.Item2 * (sampleY - a.Y)) / determinant;
                if (v < -epsilon || w < -epsilon || v + w > 1.000001f) continue;
                float x = a.X + v * (b.X - a.X) + w * (c.X - a.X);
                // Crossings within 0.1 mm count as one, so an edge shared by two triangles is not
                // counted twice.
                if (xs.All(old => MathF.Abs(old - x) > 0.0001f)) xs.Add(x);
            }
            // Sorting puts the outermost crossings at the ends. Example: crossings −3, −2, 2, 3
            // give −2.5 for the left jamb and 2.5 for the right; crossings −2 and 2 alone give
            // −1.24 and 1.24.
            xs.Sort();
            if (xs.Count < 2)
                throw new InvalidOperationException("Original gateway has no solid jamb at height " + sampleY + ": "
                    + _arch.Id);
            // With only two crossings, pull the connector inside the outer
            // jamb face; otherwise take the middle of the outermost pair.
            value = sign < 0
                ? xs.Count == 2 ? xs[0] * 0.62f
                    : (xs[0] + xs[1]) * 0.5f
                : xs.Count == 2 ? xs[1] * 0.62f
                    : (xs[^2] + xs[^1]) * 0.5f;
            _jambAcross[(sign, sampleY)] = value;
            return value;
        }

        /// <summary>
        /// Blend a wall vertex toward the solid jamb of the nearest gateway,
        /// then keep it clear of every open aperture.
        /// </summary>
        private (float X, float Y, float Z) JoinedVertex(
            (float X, float Z, float Nx, float Nz) p,
            (float X, float Y, float Z) vertex, bool back)
        {
            // Blend target: along = _archCentre − 0.3 for front rows or + 0.3 for back rows,
            // across = the jamb's solid X at this vertex's height, converted to world X/Z for the
            // joining side. The vertex moves toward it by join.Amount, so 1 lands on the jamb and
            // 0 leaves it unchanged.
            var join = GatewayJoin(p);
            float x = vertex.X, z = vertex.Z;
            if (join.Amount > 0f)
            {
                float across = SolidJambAcross(vertex.Y, join.Sign);
                float designated = _archCentre + (back ? 0.3f : -0.3f);
                // Side directions: 0 → +Z, 1 → +X, 2 → −Z, 3 → −X. (dirZ, −dirX) is the across
                // axis, the same frame GatewayJoin uses.
                float dirX = join.Side == 1 ? 1f : join.Side == 3 ? -1f : 0f;
                float dirZ = join.Side == 0 ? 1f : join.Side == 2 ? -1f : 0f;
                float alongX = dirX * designated + dirZ * across;
                float alongZ = dirZ * designated - dirX * across;
                x += (alongX - x) * join.Amount;
                z += (alongZ - z) * join.Amount;
            }
            // Runs after the blend, so a blended vertex can still be pushed out. Only vertices
            // whose along value lies between 2 m before the arch's near end and 0.3 m past its far
            // end are changed.
            for (int side = 0; side < 4; side++)
            {
                if (!_room.Openings.HasFlag((RiftSocket)(1 << side))) continue;
                float sx = side == 3 ? -1f : side == 1 ? 1f : 0f;
                float sz = side == 2 ? -1f : side == 0 ? 1f : 0f;
                float along = x * sx + z * sz, across = x * sz - z * sx;
                if (along < _archCentre + _arch.Bounds.Min.Z - 2f
                    || along > _archCentre + _arch.Bounds.Max.Z + 0.3f) continue;
                // Within the gateway's depth, keep the vertex at least 0.35 m
                // outside the aperture, on the side of its wall point.
                across = (p.X * sz - p.Z * sx < 0f ? -1 : 1)
                    * MathF.Max(MathF.Abs(across), _arch.ApertureWidth * 0.5f + 0.35f);
                // World X/Z is rebuilt from along and the widened across; Y is never changed.
                // Example: an aperture 4 m wide gives a minimum |across| of 2.35, so a vertex at
                // across 1.0 moves to ±2.35 while one at 3.0 keeps its distance.
                x = sx * along + sz * across;
                z = sz * along - sx * across;
            }
            return (x, vertex.Y, z);
        }

        internal Boundary(RiftRoomBlueprint room, RiftNaturalOutline outline)
        {
            _room = room;
            _outline = outline;
            _seed = room.Template.NaturalIndex;
            _gateway = RiftNaturalGateway.For(room);
            _arch = _gateway.Mesh;
            _archCentre = _gateway.CentreOutward;
            var sampled = new List<(float X, float Z)>();
            for (int i = 0; i < outline.Vertices.Count; i++)
            {
                var a = outline.Vertices[i]; var b = outline.Vertices[(i + 1) % outline.Vertices.Count];
                float span = Distance(a.X, a.Z, b.X, b.Z);
                // Each edge is split into equal steps of at most 1.4 m, keeping the edge's start
                // and leaving its end to the next edge. Example: a 5 m edge gives ceil(3.57) = 4
                // steps of 1.25 m.
                int divisions = Math.Max(1, (int)Math.Ceiling(span / 1.4f));
                for (int d = 0; d < divisions; d++) sampled.Add((
                    a.X + (b.X - a.X) * d / divisions,
                    a.Z + (b.Z - a.Z) * d / divisions));
            }
            _points = new (float, float, float, float)[sampled.Count];
            for (int i = 0; i < sampled.Count; i++)
            {
                var p = sampled[i];
                var prev = sampled[(i + sampled.Count - 1) % sampled.Count];
                var next = sampled[(i + 1) % sampled.Count];
                float prevLength = Distance(prev.X, prev.Z, p.X, p.Z);
                float nextLength = Distance(p.X, p.Z, next.X, next.Z);
                // Each adjacent edge direction (dx, dz) is turned to (−dz, dx) and divided by its
                // length; the two are summed and renormalised, so a corner takes the bisector of
                // its edges.
                float nx = -(p.Z - prev.Z) / prevLength - (next.Z - p.Z) / nextLength;
                float nz = (p.X - prev.X) / prevLength + (next.X - p.X) / nextLength;
                float length = (float)Math.Sqrt(nx * nx + nz * nz);
                nx /= length; nz /= length;
                // At a mouth the smoothed normal is replaced by the gateway axis, so the wall ends
                // square to the opening.
                int mouth = Mouth(p.X, p.Z);
                if (mouth >= 0)
                {
                    nx = mouth == 1 ? 1 : mouth == 3 ? -1 : 0;
                    nz = mouth == 0 ? 1 : mouth == 2 ? -1 : 0;
                }
                _points[i] = (p.X, p.Z, nx, nz);
            }
        }

        static float Distance(float x, float z, float xx, float zz) =>
            (float)Math.Sqrt((x - xx) * (x - xx) + (z - zz) * (z - zz));

        /// <summary>
        /// Returns the open side whose mouth contains the point: 0 on z = 28, 1 on x = 28, 2 on z =
        /// −28, 3 on x = −28, each within the gateway floor half-width plus 1 mm; otherwise −1.
        /// Points more than 1 mm off those lines never count.
        /// </summary>
        private int Mouth(float x, float z)
        {
            float half = _gateway.FloorHalfWidth;
            if (_room.Openings.HasFlag(RiftSocket.North) && MathF.Abs(z - 28) < 0.001f && Math.Abs(x) <= half + 0.001f) return 0;
            if (_room.Openings.HasFlag(RiftSocket.East) && MathF.Abs(x - 28) < 0.001f && Math.Abs(z) <= half + 0.001f) return 1;
            if (_room.Openings.HasFlag(RiftSocket.South) && MathF.Abs(z + 28) < 0.001f && Math.Abs(x) <= half + 0.001f) return 2;
            if (_room.Openings.HasFlag(RiftSocket.West) && MathF.Abs(x + 28) < 0.001f && Math.Abs(z) <= half + 0.001f) return 3;
            return -1;
        }

        /// <summary>
        /// Moves a sample along its normal by amount and sets height y; X and Z are clamped to ±31.
        /// </summary>
        private (float X, float Y, float Z) Offset(
            (float X, float Z, float Nx, float Nz) p, float amount, float y)
        {
            return (Clamp(p.X + p.Nx * amount, -31, 31), y, Clamp(p.Z + p.Nz * amount, -31, 31));
        }

        /// <summary>
        /// Height of the natural support, sampled inside the playable square.
        /// </summary>
        private float Ground(float x, float z)
        {
            // Clamping to ±28 means points outside the square read the height at the nearest edge
            // of the square.
            return _room.Natural.HeightAt(Clamp(x, -28, 28), Clamp(z, -28, 28));
        }

        /// <summary>
        /// The strongest blend of a wall point toward a gateway: its side, the
        /// blend amount, and which side of the gateway centreline it lies on.
        /// </summary>
        private (int Side, float Amount, int Sign) GatewayJoin(
            (float X, float Z, float Nx, float Nz) p)
        {
            // For each open side, duct rises from 0 at 1.6 m before the arch's near end to 1 at
            // along = 28. Story is 1 within the floor half-width plus 0.15 m of the axis and falls
            // to 0 over the next 2 m. Each is smoothstepped, t²(3 − 2t), and the two are
            // multiplied: duct 0.5 and story 0.5 give 0.25. Ties keep the earlier side; with no
            // positive blend, Side is −1 and Amount 0.
            int bestSide = -1;
            float bestAmount = 0;
            int bestSign = 1;
            for (int side = 0; side < 4; side++)
            {
                if (!_room.Openings.HasFlag((RiftSocket)(1 << side))) continue;
                float sx = side == 3 ? -1 : side == 1 ? 1 : 0;
                float sz = side == 2 ? -1 : side == 0 ? 1 : 0;
                float along = p.X * sx + p.Z * sz, across = p.X * sz - p.Z * sx;
                float start = _archCentre + _arch.Bounds.Min.Z - 1.6f;
                float duct = Clamp((along - start) / (28 - start), 0, 1);
                float story = 1f - Clamp((MathF.Abs(across) - _gateway.FloorHalfWidth - 0.15f) / 2f, 0, 1);
                float amount = duct * duct * (3 - 2 * duct) * story * story * (3 - 2 * story);
                if (amount > bestAmount)
                {
                    bestSide = side;
                    bestAmount = amount;
                    bestSign = across < 0 ? -1 : 1;
                }
            }
            return (bestSide, bestAmount, bestSign);
        }

        /// <summary>
        /// How strongly a point lies near a natural section, and the height just
        /// above the tallest section that reaches it.
        /// </summary>
        private (float Amount, float Height) Roof(float x, float z)
        {
            // Each section counts as the X/Z segment between its first two vertices, so it needs
            // at least two. Weight is 1 within 0.8 m of the segment and fades to 0 at 5.3 m, then
            // is smoothed: 3.05 m gives 1 − 2.25/4.5 = 0.5, which smooths to 0.5. Height is 0.3 m
            // above the tallest vertex of any section with positive weight, even a weak one.
            float amount = 0f;
            float height = 0f;
            foreach (var section in _room.Natural.Sections)
            {
                (float X, float Y, float Z) start = section.Vertices[0];
                (float X, float Y, float Z) end = section.Vertices[1];
                float dx = end.X - start.X;
                float dz = end.Z - start.Z;
                float lengthSquared = dx * dx + dz * dz;
                float t = lengthSquared == 0f ? 0f
                    : Clamp(((x - start.X) * dx + (z - start.Z) * dz) / lengthSquared, 0, 1);
                float distance = Distance(x, z, start.X + dx * t, start.Z + dz * t);
                float weight = 1f - Clamp((distance - 0.8f) / 4.5f, 0, 1);
                weight = weight * weight * (3 - 2 * weight);
                if (weight > amount) amount = weight;
                if (weight > 0f)
                    height = Math.Max(height, section.Vertices.Max(v => v.Item2) + 0.3f);
            }
            return (amount, height);
        }

        /// <summary>
        /// Top height of the enclosure wall: a varied crown above the ground,
        /// raised toward nearby natural sections.
        /// </summary>
        private float Crown(float x, float z)
        {
            float current = Ground(x, z);
            // The two sines give 6.4 ± 1.95 m above the ground; with the 5.5 m floor, the crown
            // sits between 5.5 and 8.35 m above it.
            float top = current + 6.4f + 1.15f * Sin(x * 0.33f + z * 0.19f + _seed * 0.61f)
                + 0.8f * Sin(z * 0.47f - x * 0.23f - _seed * 0.37f);
            top = Math.Max(current + 5.5f, top);
            var roof = Roof(x, z);
            // Blending toward the roof height can only raise the crown.
            return Math.Max(top, top * (1f - roof.Amount) + roof.Height * roof.Amount);
        }

        /// <summary>
        /// Cross-section of the wall at one outline point: the front rows from
        /// below the ground up to the crown, then the two back rows.
        /// </summary>
        private (float X, float Y, float Z)[] Profile(
            (float X, float Z, float Nx, float Nz) p)
        {
            // gBack, 1.2 m below ground, is where the bottom front row starts.
            float g = Ground(p.X, p.Z), gBack = g - 1.2f;
            float crown = Crown(p.X, p.Z);
            float height = crown - gBack;
            var join = GatewayJoin(p);
            // Near a gateway the crown is lowered, never raised, toward 0.15 m above the aperture
            // top in proportion to the join amount; height is then recomputed from the lowered
            // crown.
            crown += (Math.Min(crown, _arch.ApertureHeight + 0.15f) - crown) * join.Amount;
            height = crown - gBack;
            float roof = Roof(p.X, p.Z).Amount;
            float phase = p.X * 0.71f + p.Z * 0.43f + _seed * 0.83f;
            // Rows 0–7 form the front face, bottom to top: row 0 at gBack on the outline, row 1
            // just under the ground, row 2 a little above it, rows 3–6 spread up the height with
            // jitter, and row 7 exactly at the crown. Rows 8 and 9 are the back, 3.1 m out, just
            // under the crown and 1.7 m below ground.
            var row = new (float X, float Y, float Z)[FrontRows + 2];
            row[0] = Offset(p, 0, gBack);
            row[1] = Offset(p, 0, g - 0.32f - 0.16f * Sin(phase));
            for (int i = 2; i < FrontRows; i++)
            {
                float t = i == FrontRows - 1 ? 1f
                    : (i - 1f) / (FrontRows - 2) + 0.035f * Sin(phase * 0.81f + i * 1.7f);
                float y = i == 2 ? g + 0.42f + 0.2f * Sin(phase * 0.79f) : gBack + height * t;
                // Outward bulge of each front row, a sum of three sines clamped to 0.15–1.75 m.
                // Under roof cover it fades toward −0.06 m at full cover, pulling the face
                // slightly inward.
                float amount = Clamp(0.95f + 0.25f * Sin(phase * 0.47f + i * 0.6f)
                    + 0.34f * Sin(phase + i * 1.37f)
                    + 0.18f * Sin(phase * 2.17f - i * 0.79f), 0.15f, 1.75f);
                amount = amount * (1f - roof) - 0.06f * roof;
                row[i] = Offset(p, amount, y);
            }
            row[FrontRows] = Offset(p, 3.1f, crown - 0.45f);
            row[FrontRows + 1] = Offset(p, 3.1f, g - 1.7f);
            // Every row is joined to any nearby gateway; rows 8 and 9 use the outer designated
            // line.
            for (int i = 0; i < row.Length; i++)
                row[i] = JoinedVertex(p, row[i], i >= FrontRows);
            return row;
        }

        internal RiftStoneRoomSurface Surface()
        {
            // One profile per sample; ring r is the strip between sample r and sample r + 1,
            // wrapping at the end.
            var profiles = _points.Select(Profile).ToArray();
            // Smoothed normals of the front rows, accumulated from the faces
            // that meet at each vertex.
            var shell = new (float,float,float)[_points.Length * FrontRows];
            // Each front-band quad is split into the same two triangles AddQuad emits. Their
            // unnormalised cross products, which grow with area, are summed into the corner slots,
            // so larger faces weigh more. Open rings contribute nothing.
            for (int r = 0; r < _points.Length; r++)
            {
                if (OpeningRing(r)) continue;
                int nr = (r + 1) % _points.Length;
                for (int e = 0; e < FrontRows - 1; e++)
                {
                    int current = r * FrontRows + e;
                    int clockwise = r * FrontRows + e + 1, forward = nr * FrontRows + e + 1;
                    int counter = forward - 1;
                    var ab = Cross(profiles[r][e], profiles[r][e + 1], profiles[nr][e + 1]);
                    var ac = Cross(profiles[r][e], profiles[nr][e + 1], profiles[nr][e]);
                    shell[current] = Add(shell[current], Add(ab, ac));
                    shell[clockwise] = Add(shell[clockwise], ab); shell[forward] = Add(shell[forward], Add(ab, ac));
                    shell[counter] = Add(shell[counter], ac);
                }
            }
            // A slot with no contributing faces normalises to straight up, (0, 1, 0).
            for (int i = 0; i < shell.Length; i++) shell[i] = Norm(shell[i]);
            var surfaceTriangles = new List<int>();
            var surfaceVertices = new List<(float X, float Y, float Z)>();
            var surfaceUv = new List<(float U, float V)>();
            var surfaceNormals = new List<(float X, float Y, float Z)>();
            for (int r = 0; r < _points.Length; r++)
            {
                // A ring that spans an open gateway mouth is left open.
                if (OpeningRing(r)) continue;
                int nr = (r + 1) % _points.Length;
                var row = profiles[r];
                var ordinaryNext = profiles[nr];
                for (int e = 0; e < FrontRows - 1; e++)
                {
                    // Front quads take the smoothed normals, indexed the same way the sums were
                    // accumulated.
                    AddQuad(row[e], row[e + 1], ordinaryNext[e + 1], ordinaryNext[e],
                        new[] { shell[r*FrontRows+e], shell[r*FrontRows+e+1],
                            shell[nr*FrontRows+e+1], shell[nr*FrontRows+e] });
                }
                // Close the crown, the back face and the base of the wall.
                AddQuad(row[FrontRows - 1], row[FrontRows], ordinaryNext[FrontRows],
                    ordinaryNext[FrontRows - 1]);
                // The back face, and below it the base from row 0 across to row 9; together with
                // the crown quad these take faceted normals from AddQuad.
                AddQuad(row[FrontRows + 1], ordinaryNext[FrontRows + 1], ordinaryNext[FrontRows],
                    row[FrontRows]);
                AddQuad(row[0], ordinaryNext[0], ordinaryNext[FrontRows + 1], row[FrontRows + 1]);
                // When the ring before r was left open, sample r is the first after a mouth and
                // gets an end face. When the next ring is open, the end face goes on sample nr
                // with the opposite winding.
                if (OpeningRing((r + _points.Length - 1) % _points.Length))
                    CloseSeam(_points[r], row, false);
                if (OpeningRing(nr))
                    CloseSeam(_points[nr], ordinaryNext, true);
            }
            return new RiftStoneRoomSurface(
                "Authored " + _outline.Name + " joined stone enclosure",
                surfaceVertices, surfaceTriangles, surfaceUv, true, false, true,
                true, surfaceNormals);

            static (float X, float Y, float Z) Add((float X, float Y, float Z) a,
                (float X, float Y, float Z) b) => (a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            static (float X, float Y, float Z) Cross((float X, float Y, float Z) a,
                (float X, float Y, float Z) b, (float X, float Y, float Z) c)
            {
                float abX = b.X - a.X, abY = b.Y - a.Y, abZ = b.Z - a.Z;
                float acX = c.X - a.X, acY = c.Y - a.Y, acZ = c.Z - a.Z;
                return (abY * acZ - abZ * acY, abZ * acX - abX * acZ, abX * acY - abY * acX);
            }
            static (float X, float Y, float Z) Norm((float X, float Y, float Z) n)
            {
                float l = (float)Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
                return !(l > 0.000001f) ? (0, 1, 0) : (n.X / l, n.Y / l, n.Z / l);
            }
            // A ring is open only when both of its samples lie in the same mouth; a ring running
            // from a wall sample into a mouth is still built.
            bool OpeningRing(int r)
            {
                var p=_points[r];
                return Mouth(p.X,p.Z)>=0 && Mouth(p.X,p.Z)==Mouth(_points[(r+1)%_points.Length].X,_points[(r+1)%_points.Length].Z);
            }
            // Emits triangles (a, b, c) and (a, c, d) with unshared vertices. Without smooth
            // normals, a and c take the normalised sum of both triangle normals, and b and d take
            // their own triangle's. UVs use the same dominant-axis projection over 3.5 m as
            // Surface's ceiling path.
            void AddQuad((float X, float Y, float Z) a, (float X, float Y, float Z) b,
                (float X, float Y, float Z) c, (float X, float Y, float Z) d,
                (float X, float Y, float Z)[] smooth = null)
            {
                var first = Cross(a, b, c);
                var second = Cross(a, c, d);
                var shared = Norm(Add(first, second));
                var corners = new[] { a, b, c, d };
                var cornerNormals = smooth ?? new[] { shared, Norm(first), shared, Norm(second) };
                foreach (var triangle in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } })
                {
                    var normal = Cross(corners[triangle[0]], corners[triangle[1]], corners[triangle[2]]);
                    float x = MathF.Abs(normal.X), y = MathF.Abs(normal.Y), z = MathF.Abs(normal.Z);
                    foreach (int t in triangle)
                    {
                        var p = corners[t];
                        surfaceTriangles.Add(surfaceVertices.Count); surfaceVertices.Add(p);
                        surfaceNormals.Add(cornerNormals[t]);
                        surfaceUv.Add(y >= x && y >= z ? (p.X / TextureMetres, p.Z / TextureMetres)
                            : x >= z ? (p.Z / TextureMetres, p.Y / TextureMetres)
                            : (p.X / TextureMetres, p.Y / TextureMetres));
                    }
                }
            }
            // Builds a column of FrontRows points: its ends are the profile's two back vertices,
            // and the points between sit 3.1 m out along the normal at the front rows' heights,
            // joined as back vertices. Quads link the front column to it, and end flips their
            // winding so the two sides of a mouth are wound oppositely.
            void CloseSeam((float X, float Z, float Nx, float Nz) point,
                (float X, float Y, float Z)[] open, bool end)
            {
                // Close the end face of the wall beside an open gateway mouth.
                var middle = new (float X, float Y, float Z)[FrontRows];
                for (int i = 0; i < FrontRows; i++)
                {
                    middle[i] = i == FrontRows - 1 ? open[FrontRows]
                        : i == 0 ? open[FrontRows + 1]
                        : JoinedVertex(point, Offset(point, 3.1f, open[i].Y), true);
                }
                for (int i = 0; i < FrontRows - 1; i++)
                {
                    if (end) AddQuad(open[i], open[i + 1], middle[i + 1], middle[i]);
                    else AddQuad(open[i], middle[i], middle[i + 1], open[i + 1]);
                }
            }
        }

        /// <summary>
        /// Place kit stones along the outline at regular intervals away from the
        /// gateway mouths, then add the placement of each open gateway.
        /// </summary>
        internal void Stones(List<RiftStoneRoomPlacement> result)
        {
            // Each kit kind needs at least one mesh, because the array lengths are used as modulo
            // divisors below.
            var boulders = RiftStoneKit.All.Where(m => m.Kind == RiftStoneKind.Boulder).ToArray();
            var ledges = RiftStoneKit.All.Where(m => m.Kind == RiftStoneKind.Ledge).ToArray();
            var slabs = RiftStoneKit.All.Where(m => m.Kind == RiftStoneKind.Slab).ToArray();
            var pillars = RiftStoneKit.All
                .Where(m => m.Kind == RiftStoneKind.Pillar).ToArray();
            // Walk the sampled outline, taking a candidate every 3.8 m.
            float travelled = 0, nextTravel = 2;
            // travelled is the arc length at the start of the current sample, and nextTravel,
            // starting at 2 m, is the next candidate's arc length. Candidates are counted even
            // inside mouths, so the seed-based pattern does not shift around a gateway.
            int candidate = 0;
            for (int i = 0; i < _points.Length; i++)
            {
                var p = _points[i];
                var next = _points[(i + 1) % _points.Length];
                float segment = Distance(p.X, p.Z, next.X, next.Z);
                // A segment may hold several candidates or none; distance left over carries on
                // through travelled.
                while (nextTravel < travelled + segment)
                {
                    // Position and normal are interpolated by t, and the normal is renormalised.
                    // Example: a 1.4 m segment with travelled 1.0 and nextTravel 2.0 gives t ≈
                    // 0.714.
                    float t = (nextTravel - travelled) / segment;
                    float nx = p.Nx + (next.Nx - p.Nx) * t;
                    float nz = p.Nz + (next.Nz - p.Nz) * t;
                    float nl = (float)Math.Sqrt(nx * nx + nz * nz);
                    var interpolatedCentre=(p.X+(next.X-p.X)*t,p.Z+(next.Z-p.Z)*t,nx/nl,nz/nl);
                    if (Mouth(interpolatedCentre.Item1, interpolatedCentre.Item2) < 0)
                    {
                        // Candidates 1, 4, 7… get a boulder and the others a ledge, buried by a
                        // fifth of their height up to 0.8 m. Extras follow when the candidate
                        // matches the seed: a boulder on matching parity, a slab when the values
                        // mod 11 match, and a pillar under strong roof cover when the values mod 3
                        // match.
                        var mesh = candidate % 3 == 1
                            ? boulders[(_seed * 5 + candidate) % boulders.Length]
                            : ledges[(_seed + candidate) % ledges.Length];
                        Place(mesh, interpolatedCentre, 1f, 0f,
                            Math.Min(0.8f, mesh.Bounds.Size.Y * 0.2f), result);
                        if (candidate % 2 == _seed % 2)
                            Place(boulders[(_seed * 3 + candidate) % boulders.Length],
                                interpolatedCentre, 0.95f, 0f, 0.65f, result);
                        if (candidate % 11 == _seed % 11)
                        {
                            var slab = slabs[_seed % slabs.Length];
                            Place(slab, interpolatedCentre, 0.8f, 0f, slab.Bounds.Size.Y * 0.7f, result);
                        }
                        if (Roof(interpolatedCentre.Item1, interpolatedCentre.Item2).Amount > 0.8f
                            && candidate % 3 == _seed % 3)
                            Place(pillars[(_seed + candidate) % pillars.Length],
                                interpolatedCentre, 0.9f, 0f, 0.9f, result);
                    }

                    nextTravel += 3.8f;
                    candidate++;
                }

                travelled += segment;
            }

            // Gateway placements follow the stones, one per open side bit.
            for (int i = 0; i < 4; i++)
            {
                if (_room.Openings.HasFlag((RiftSocket)(1 << i)))
                    result.Add(_gateway.Placement(i));
            }
        }

        /// <summary>
        /// Tries up to 12 fits. Scale steps down by 0.85 every three tries (1, 0.85, 0.7225, 0.614
        /// of the maximum), while the offset along the normal cycles through −1.4, −0.6 and 0.2 m.
        /// The first fit that stays within ±31, fits under the crown and clears every obstacle is
        /// added; returns its height above the burial line, or 0 when nothing fits.
        /// </summary>
        private float Place(RiftStoneMesh mesh,
            (float X, float Z, float Nx, float Nz) p, float maximumScale,
            float rise, float burial, List<RiftStoneRoomPlacement> result)
        {
            // The footprint's width axis runs along the wall as (Nz, −Nx), and its length runs
            // along the normal.
            float sideX = p.Nz, sideZ = -p.Nx;
            for (int tries = 0; tries < 12; tries++)
            {
                float scale = maximumScale * (float)Math.Pow(0.85, tries / 3);
                float across = -1.4f + 0.8f * (tries % 3);
                float floor = Ground(p.X, p.Z);
                float w = mesh.Bounds.Size.X * scale, l = mesh.Bounds.Size.Z * scale;
                // The centre sits half a length plus the try's offset out along the normal; the
                // extents are the axis-aligned half-size of the rotated rectangle.
                float centreX = p.X + p.Nx * (l * 0.5f + across);
                float centreZ = p.Z + p.Nz * (l * 0.5f + across);
                float extentX = Math.Abs(sideX) * w * 0.5f + Math.Abs(p.Nx) * l * 0.5f;
                float extentZ = Math.Abs(sideZ) * w * 0.5f + Math.Abs(p.Nz) * l * 0.5f;
                if (Math.Abs(centreX) + extentX > 31 || Math.Abs(centreZ) + extentZ > 31) continue;
                // Lowest ground among the outline point and eight points around the footprint's
                // ellipse, so the stone is seated at its lowest contact.
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    floor = Math.Min(floor, Ground(
                        centreX + sideX * (float)Math.Cos(a) * w * 0.5f
                            + p.Nx * (float)Math.Sin(a) * l * 0.5f,
                        centreZ + sideZ * (float)Math.Cos(a) * w * 0.5f
                            + p.Nz * (float)Math.Sin(a) * l * 0.5f));
                }

                // Height cap: the stone may top out at most 0.35 m above the crown once burial is
                // counted. Example: crown 7 m above the floor, burial 0.65, rise 0 and mesh height
                // 4 give a cap of 2, so a scale of 0.95 is kept.
                scale = Math.Min(scale, (Crown(p.X, p.Z) - floor - rise + burial + 0.35f)
                    / mesh.Bounds.Size.Y);
                // Below 0.3 the try is abandoned; otherwise the footprint is recomputed at the
                // capped scale before the obstacle tests.
                if (scale < 0.3f) continue;
                w = mesh.Bounds.Size.X * scale; l = mesh.Bounds.Size.Z * scale;
                centreX = p.X + p.Nx * (l * 0.5f + across);
                centreZ = p.Z + p.Nz * (l * 0.5f + across);
                extentX = Math.Abs(sideX) * w * 0.5f + Math.Abs(p.Nx) * l * 0.5f;
                extentZ = Math.Abs(sideZ) * w * 0.5f + Math.Abs(p.Nz) * l * 0.5f;
                float y=floor-burial+rise; bool hit = false;
                // Dressing other than roof or hanging pieces blocks when the boxes overlap with a
                // 0.12 m margin. Its half-size is half its Length, or 0.8 m when Length is not
                // positive, on both axes.
                foreach (var cover in _room.Dressing)
                {
                    bool overheadCover=cover.Kind==RiftDressingKind.Roof
                        || cover.Kind==RiftDressingKind.Hanging;
                    if(overheadCover) continue;
                    float sizeX=(cover.Length>0?cover.Length:1.6f)*0.5f;
                    if (Math.Abs(centreX - cover.X) < extentX + sizeX + 0.12f
                        && Math.Abs(centreZ - cover.Z) < extentZ + sizeX + 0.12f)
                    { hit = true; break; }
                }

                // An enemy pad blocks when the distance from the footprint box to the pad is less
                // than the pad's largest body radius plus 0.35 m.
                foreach (var pad in _room.Enemies)
                {
                    float dx = Math.Max(0, Math.Abs(centreX - pad.X) - extentX);
                    float dz = Math.Max(0, Math.Abs(centreZ - pad.Z) - extentZ);
                    float clear = pad.MaximumBodyRadius + 0.35f;
                    if (dx * dx + dz * dz < clear * clear) { hit = true; break; }
                }

                // Arrival pads count as points with a 0.65 m square margin.
                foreach (var spot in RiftRoomBlueprints.ArrivalPads)
                {
                    if (Math.Abs(centreX - spot.X) < extentX + 0.65f
                        && Math.Abs(centreZ - spot.Z) < extentZ + 0.65f) { hit = true; break; }
                }
                // Keep stones out of the boss clearing around the room centre.
                if (_room.BossClearRadius > 0)
                {
                    // Distance from the footprint box to the room centre, compared against the
                    // clearing radius plus 0.5 m.
                    float dx = Math.Max(0, Math.Abs(centreX) - extentX);
                    float dz = Math.Max(0, Math.Abs(centreZ) - extentZ);
                    float clear = _room.BossClearRadius + 0.5f;
                    if (dx * dx + dz * dz < clear * clear) hit = true;
                }

                // Gateway lanes: a stone is blocked when it comes within half the door width plus
                // 0.1 m of the axis and its far edge passes 26 along that side's outward
                // direction.
                for (int side = 0; side < 4; side++)
                {
                    if (!_room.Openings.HasFlag((RiftSocket)(1 << side))) continue;
                    bool northOrSouth = side == 0 || side == 2;
                    float lateral = northOrSouth ? Math.Abs(centreX) : Math.Abs(centreZ);
                    float along = side switch { 0 => centreZ, 1 => centreX, 2 => -centreZ, _ => -centreX };
                    float halfAlong = northOrSouth ? extentZ : extentX;
                    float halfAcross = northOrSouth ? extentX : extentZ;
                    if (lateral < halfAcross + _room.DoorWidth * 0.5f + 0.1f
                        && along + halfAlong > 26) hit = true;
                }

                if (hit) continue;
                else
                {
                    {
                        // Yaw in degrees from atan2(Nx, Nz): a normal of (0, 1) gives 0°, and (1,
                        // 0) gives 90°.
                        float yaw = (float)Math.Atan2(p.Nx, p.Nz) * 180f / MathF.PI;
                        // The mesh's scaled bounds centre is rotated into the width and normal
                        // axes and subtracted, so the bounds centre lands on the footprint centre.
                        // Y subtracts the scaled bounds minimum, so the mesh bottom sits at floor
                        // − burial + rise.
                        result.Add(new RiftStoneRoomPlacement(mesh.Id,
                            centreX - (sideX * mesh.Bounds.Centre.X + p.Nx * mesh.Bounds.Centre.Z) * scale,
                            y - mesh.Bounds.Min.Y * scale,
                            centreZ - (sideZ * mesh.Bounds.Centre.X + p.Nz * mesh.Bounds.Centre.Z) * scale,
                            yaw, scale));
                        return mesh.Bounds.Size.Y * scale - burial;
                    }
                }
            }

            return 0;
        }
    }

    private static float Sin(float value) => (float)Math.Sin(value);

    /// <summary>
    /// Returns low whenever value is below low, and also whenever low exceeds high.
    /// </summary>
    private static float Clamp(float value, float low, float high) =>
        Math.Max(low, Math.Min(high, value));
}
