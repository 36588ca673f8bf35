/*
 * Batches camera-facing quads for beams, rings, rims and branching lightning into one preallocated
 * dynamic mesh under a root transform. A caller runs Begin with the eye position, then any of
 * Line, SoftLine, Ring, Rim and Lightning, then End. The drawing calls append quads at _quads,
 * convert world points into the root's local space and grow a local bounding box as they go. End
 * uploads the arrays and limits the submesh to the quads written, so leftover data past that count
 * is never drawn. Once capacity is reached, new quads are dropped rather than overwriting earlier
 * ones.
 */
using Beyond.Core;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal sealed class ConclaveRibbons
{
    private readonly Transform _root;
    private readonly Mesh _mesh;
    private readonly MeshRenderer _renderer;
    /// <summary>
    /// _path and _sides are scratch space for Lightning and Stroke, which use at most 17 of the 65
    /// slots at a time.
    /// </summary>
    private readonly Vector3[] _vertices, _path = new Vector3[65], _sides = new Vector3[65];
    private readonly Vector2[] _uv;
    private readonly Color[] _colors;
    private readonly int[] _indices;
    /// <summary>
    /// Counts quads written since Begin; quad n owns vertices 4n to 4n+3 and indices 6n to 6n+5.
    /// </summary>
    private int _quads;
    private readonly int _capacity;
    private Vector3 _eye, _min, _max;
    private Matrix4x4 _worldToLocal;

    internal ConclaveRibbons(Transform root, int capacity)
    {
        _root = root; _capacity = capacity;
        // Index and UV data are written once and never change. Each quad is the triangles (0,1,2)
        // and (2,1,3), with u running across the width and v along the length, so drawing code
        // only rewrites positions and colours: vertex 0 is start minus side, 1 is start plus side,
        // 2 is end minus side and 3 is end plus side.
        _vertices = new Vector3[capacity * 4]; _uv = new Vector2[capacity * 4]; _colors = new Color[capacity * 4]; _indices = new int[capacity * 6];
        for (int i = 0; i < capacity; i++)
        {
            int j = i * 4, k = i * 6;
            _indices[k] = j; _indices[k + 1] = j + 1; _indices[k + 2] = j + 2; _indices[k + 3] = j + 2; _indices[k + 4] = j + 1; _indices[k + 5] = j + 3;
            _uv[j] = new(0, 0); _uv[j + 1] = new(1, 0); _uv[j + 2] = new(0, 1); _uv[j + 3] = new(1, 1);
        }
        GameObject layer = new("Conclave layered electrical channels");
        layer.transform.SetParent(root, false);
        MeshFilter filter = layer.AddComponent<MeshFilter>(); _mesh = new() { name = "Conclave bounded dynamic ribbons" }; filter.sharedMesh = _mesh; _mesh.MarkDynamic();
        _renderer = layer.AddComponent<MeshRenderer>(); _renderer.sharedMaterial = ConclaveVfxAssets.Channel; _renderer.shadowCastingMode = ShadowCastingMode.Off; _renderer.receiveShadows = false; _renderer.enabled = false;
        // Assigning full-capacity arrays here keeps the vertex count fixed for the later
        // SetVertices calls, and the index buffer already covers every quad.
        _mesh.vertices = _vertices; _mesh.uv = _uv; _mesh.colors = _colors; _mesh.triangles = _indices;
    }

    internal void Begin(Vector3 eye)
    {
        // _min and _max start inverted so the first Write sets both. The matrix is cached here, so
        // moving the root before End takes effect only at the next Begin.
        _eye = eye; _worldToLocal = _root.worldToLocalMatrix; _quads = 0; _min = Vector3.one * float.MaxValue; _max = Vector3.one * float.MinValue;
    }

    internal void End()
    {
        // With no quads the renderer is turned off and the mesh is left untouched.
        _renderer.enabled = _quads > 0; if (_quads == 0) return;
        // Bounds are padded by .1 on each axis, so a flat ring still has nonzero extent.
        Bounds bounds = new((_min + _max) * .5f, _max - _min + Vector3.one * .1f);
        // Only _quads*6 indices are drawn; for example, 10 quads draw 60 indices over 40 vertices.
        // Bounds are set by hand because recalculation is suppressed.
        _mesh.SetVertices(_vertices); _mesh.SetColors(_colors); _mesh.SetSubMesh(0, new(0, _quads * 6) { firstVertex = 0, vertexCount = _quads * 4, bounds = bounds }, MeshUpdateFlags.DontRecalculateBounds); _mesh.bounds = bounds;
    }

    private void Segment(Vector3 a, Vector3 b, float width, Color color)
    {
        // Drops the quad when the buffer is full, the width is not positive, the alpha is at most
        // .001 or the points nearly coincide.
        if (_quads >= _capacity || width <= 0 || color.a <= .001f) return;
        Vector3 axis = b - a; if (axis.sqrMagnitude < 1e-6f) return;
        // The side vector is perpendicular to the segment and to the line from its midpoint to the
        // eye, so the strip faces the camera. When the eye lies on the segment's line, a world
        // axis is used instead.
        Vector3 tangent = axis.normalized; Vector3 side = Vector3.Cross(tangent, _eye - (a + b) * .5f);
        if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < .9f ? Vector3.up : Vector3.right);
        // Each end is pushed out by the width, capped at a fifth of the length, so chained
        // segments overlap. For example, width .024 extends a 1 m segment by .024 but a .05 m
        // segment by only .01.
        side = side.normalized * width; Vector3 extend = tangent * Mathf.Min(width, axis.magnitude * .2f);
        int i = _quads++ * 4; Write(i, a - extend - side, color); Write(i + 1, a - extend + side, color); Write(i + 2, b + extend - side, color); Write(i + 3, b + extend + side, color);
    }

    private void Write(int index, Vector3 point, Color color)
    {
        // The child layer was parented with an identity local transform, so root-local space is
        // also the mesh's space.
        point = _worldToLocal.MultiplyPoint3x4(point); _vertices[index] = point; _colors[index] = color; _min = Vector3.Min(_min, point); _max = Vector3.Max(_max, point);
    }

    /// <summary>
    /// First a halo three times as wide, with every channel including alpha scaled by .22, then the
    /// core at full width.
    /// </summary>
    internal void Line(Vector3 a, Vector3 b, float width, Color color) { Segment(a, b, width * 3f, color * .22f); Segment(a, b, width, color); }

    internal void SoftLine(Vector3 a, Vector3 b, float width, Color color)
    {
        // Splits the beam into 8 quads per layer and shapes width and alpha by ConclaveBeamProfile
        // at each joint. Unlike Segment, it does no width, alpha or length checks, and it stops at
        // capacity mid-beam.
        Vector3 t = (b - a).normalized, side = FacingSide(t, (a + b) * .5f);
        for (int layer = 0; layer < 2; layer++) for (int i = 0; i < 8 && _quads < _capacity; i++)
        {
            float t0 = i / 8f, t1 = (i + 1) / 8f;
            float render = width * (layer == 0 ? 3f : 1f);
            Vector3 p0 = Vector3.Lerp(a, b, t0), p1 = Vector3.Lerp(a, b, t1);
            Vector3 w0 = side * (render * ConclaveBeamProfile.Radius(t0)), w1 = side * (render * ConclaveBeamProfile.Radius(t1));
            Color c0 = color, c1 = color; c0.a *= layer == 0 ? .22f : 1f; c1.a *= layer == 0 ? .22f : 1f;
            c0.a *= ConclaveBeamProfile.Opacity(t0); c1.a *= ConclaveBeamProfile.Opacity(t1);
            int j = _quads++ * 4; Write(j, p0 - w0, c0); Write(j + 1, p0 + w0, c0); Write(j + 2, p1 - w1, c1); Write(j + 3, p1 + w1, c1);
        }
    }

    private Vector3 FacingSide(Vector3 tangent, Vector3 point)
    {
        Vector3 side = Vector3.Cross(tangent, _eye - point);
        if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < .9f ? Vector3.up : Vector3.right);
        return side.normalized;
    }

    internal void Ring(Vector3 center, float radius, Color color, float width = .024f)
    {
        // Draws 48 segments of 7.5° in the world horizontal plane, starting at +X; the last point
        // returns to the start and closes the circle.
        Vector3 a = center + Vector3.right * radius;
        for (int i = 1; i <= 48; i++)
        {
            float angle = i * Mathf.PI / 24;
            Vector3 b = center + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
            Segment(a, b, width, color); a = b;
        }
    }

    internal void Rim(Vector3 center, float radius, Color color)
    {
        // Builds an orthonormal frame whose normal points at the eye, so this 64-segment outline
        // of width .011 always faces the camera.
        Vector3 n = (_eye - center).normalized, t = Vector3.Cross(n, Mathf.Abs(n.y) < .9f ? Vector3.up : Vector3.right).normalized, b = Vector3.Cross(n, t);
        Vector3 start = center + t * radius;
        for (int i = 1; i <= 64; i++)
        {
            float angle = i * Mathf.PI / 32; Vector3 end = center + (t * Mathf.Cos(angle) + b * Mathf.Sin(angle)) * radius;
            Segment(start, end, .011f, color); start = end;
        }
    }

    internal void Lightning(Vector3 a, Vector3 b, int seed, float width, float power, float spread = .22f, int branches = 3)
    {
        // The trunk needs 16 segments × 4 layers = 64 quads, so the bolt is skipped unless that
        // much room is left. Stroke then checks each 32-quad branch on its own and drops it whole
        // if it does not fit.
        if (power <= .001f || _quads + 64 > _capacity) return;
        // ConclaveLightning works in System.Numerics vectors, so points are converted in both
        // directions.
        System.Numerics.Vector3 from = new(a.x, a.y, a.z), to = new(b.x, b.y, b.z);
        for (int i = 0; i < 17; i++) { System.Numerics.Vector3 p = ConclaveLightning.Point(from, to, i, 17, seed, spread); _path[i] = new(p.X, p.Y, p.Z); }
        Stroke(_path, 17, width, power);
        System.Numerics.Vector3 start = default, end = default;
        for (int branch = 0; branch < branches; branch++)
        {
            ConclaveLightning.Branch(from, to, seed, branch, spread, out start, out end);
            Vector3 root = new(start.X, start.Y, start.Z), tip = new(end.X, end.Y, end.Z);
            for (int i = 0; i < 9; i++)
            {
                // Each branch gets its own seed and 30% of the trunk's spread.
                System.Numerics.Vector3 p = ConclaveLightning.Point(new(root.x, root.y, root.z), new(tip.x, tip.y, tip.z), i, 9, seed + branch * 313 + 91, spread * .3f);
                _path[i] = new(p.X, p.Y, p.Z);
            }
            Stroke(_path, 9, width * .42f, power * .75f, true);
        }
    }

    private void Stroke(Vector3[] points, int count, float width, float power, bool branch = false)
    {
        if (_quads + (count - 1) * 4 > _capacity) return;
        // One side vector per point, taken from the difference of its neighbours (one-sided at the
        // ends), is shared by adjacent quads so bends leave no gaps.
        for (int i = 0; i < count; i++) _sides[i] = FacingSide((points[Mathf.Min(i + 1, count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized, points[i]);
        for (int layer = 0; layer < 4; layer++) for (int i = 0; i < count - 1; i++)
        {
            float t0 = i / (float)(count - 1), t1 = (i + 1) / (float)(count - 1);
            float mul = ConclaveLightning.LayerWidth(layer), taper = branch ? .025f : .7f;
            System.Numerics.Vector4 color = ConclaveLightning.LayerColor(layer); Color c0 = new(color.X, color.Y, color.Z, color.W * power), c1 = c0;
            // The two outer layers fade over the first and last eighth of the path; for example, t
            // = .0625 halves the alpha.
            if (layer < 2) { c0.a *= Mathf.Min(1f, Mathf.Min(t0, 1f - t0) * 8f); c1.a *= Mathf.Min(1f, Mathf.Min(t1, 1f - t1) * 8f); }
            // Branches also fade over their last sixth, reaching zero at the tip.
            if (branch) { c0.a *= Mathf.Min(1f, (1f - t0) * 6f); c1.a *= Mathf.Min(1f, (1f - t1) * 6f); }
            Vector3 w0 = _sides[i] * (width * mul * Mathf.Lerp(1f, taper, t0)), w1 = _sides[i + 1] * (width * mul * Mathf.Lerp(1f, taper, t1));
            int j = _quads++ * 4; Write(j, points[i] - w0, c0); Write(j + 1, points[i] + w0, c0); Write(j + 2, points[i + 1] - w1, c1); Write(j + 3, points[i + 1] + w1, c1);
        }
    }

    /// <summary>
    /// Later Begin/End calls show the mesh again once quads are written.
    /// </summary>
    internal void Hide() { _quads = 0; _renderer.enabled = false; }
    internal void Dispose() { if (_mesh != null) Object.Destroy(_mesh); }
}
