/*
 * Loads the Balrog's skinned model from a gzip-compressed embedded resource and grafts it onto an
 * inactive prefab. Attach runs Load only once and keeps the resulting Model in a static field that
 * every later prefab shares. Load reads joints, anchors, materials, geometry and animation clips
 * in one fixed stream order, checks every count and float, and mirrors all spatial data through
 * BalrogReflection. In headless mode it still reads geometry and materials so the stream stays
 * aligned, but it builds no mesh, material or texture. Every mesh, texture and material it creates
 * is recorded in Assets, so Dispose can destroy them and clear the cached model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Beyond.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal static class BalrogArt
{
    /// <summary>
    /// One joint in file order. Parent is -1 for a root, otherwise an index into Model.Nodes that
    /// may point forward. Position, Rotation and Bind are replaced with mirrored values before Load
    /// returns.
    /// </summary>
    internal sealed class Node { internal string Name = ""; internal int Parent; internal Vector3 Position; internal Vector3 Scale; internal Quaternion Rotation; internal Matrix4x4 Bind; }
    /// <summary>
    /// A named attachment point: a joint index plus a position, which Load stores already mirrored.
    /// </summary>
    internal readonly struct Anchor { internal readonly int Joint; internal readonly Vector3 Position; internal Anchor(int joint, Vector3 position) { Joint = joint; Position = position; } }
    /// <summary>
    /// A skin sample with the bone weights needed to follow the animated mesh. Zone is the group
    /// number from SurfaceZone. The three-argument constructor leaves the tangent zero and the zone
    /// 0, as the eye samples use.
    /// </summary>
    internal readonly struct SurfacePoint { internal readonly Vector3 Position; internal readonly Vector3 Normal; internal readonly Vector3 Tangent; internal readonly BoneWeight Weights; internal readonly int Zone; internal SurfacePoint(Vector3 position, Vector3 normal, BoneWeight weights) : this(position, normal, weights, Vector3.zero, 0) { } internal SurfacePoint(Vector3 position, Vector3 normal, BoneWeight weights, Vector3 tangent, int zone = 0) { Position = position; Normal = normal; Weights = weights; Tangent = tangent; Zone = zone; } }
    /// <summary>
    /// One animated channel. Frame finds the key at or before time by binary search (the complement
    /// of a miss, minus one, clamped to 0) and blends towards the next key. Example: Times {0,1,2}
    /// and time 1.5 give a=1, b=2, t=.5; time 3 gives a=b=2 and t=0, which holds the last key. Step
    /// tracks always use t=0. Vector reads three floats per key and Rotation reads four, hence the
    /// index scaling by 3 and by 4.
    /// </summary>
    internal sealed class Track { internal int Joint; internal int Property; internal float[] Times = Array.Empty<float>(); internal float[] Values = Array.Empty<float>(); internal bool Step; internal void Frame(float time, out int a, out int b, out float t) { a = Array.BinarySearch(Times, time); if (a < 0) a = Math.Max(0, ~a - 1); b = Math.Min(a + 1, Times.Length - 1); t = Step || a == b ? 0f : Mathf.Clamp01((time - Times[a]) / (Times[b] - Times[a])); } internal Vector3 Vector(float time) { Frame(time, out int a, out int b, out float t); a *= 3; b *= 3; return Vector3.Lerp(new(Values[a], Values[a + 1], Values[a + 2]), new(Values[b], Values[b + 1], Values[b + 2]), t); } internal Quaternion Rotation(float time) { Frame(time, out int a, out int b, out float t); a <<= 2; b <<= 2; return Quaternion.Slerp(new(Values[a], Values[a + 1], Values[a + 2], Values[a + 3]), new(Values[b], Values[b + 1], Values[b + 2], Values[b + 3]), t); } }
    /// <summary>
    /// Seconds and Distance are range-checked in Load, and Tracks holds at most one track per joint
    /// and property pair.
    /// </summary>
    internal sealed class Clip { internal string Name = ""; internal float Seconds; internal bool Loop; internal float Distance; internal Track[] Tracks = Array.Empty<Track>(); }
    /// <summary>
    /// Everything Load produces. Bones maps each joint name to its index in Nodes. On a headless
    /// load Mesh stays unset and Materials stays empty, while Nodes, Anchors and Clips are still
    /// filled.
    /// </summary>
    internal sealed class Model { internal float Scale; internal Mesh Mesh; internal Node[] Nodes = Array.Empty<Node>(); internal readonly Dictionary<string, Anchor> Anchors = new(StringComparer.Ordinal); internal readonly Dictionary<string, Clip> Clips = new(StringComparer.Ordinal); internal readonly Dictionary<string, int> Bones = new(StringComparer.Ordinal); internal Material[] Materials = Array.Empty<Material>(); internal SurfacePoint[] BodySurface = Array.Empty<SurfacePoint>(); internal SurfacePoint[] EyeSurface = Array.Empty<SurfacePoint>(); }
    /// <summary>
    /// Keeps the 128 candidate samples with the smallest keys seen so far for one zone. Area and
    /// Eligible are running totals used only for the log in SelectBurningSurface.
    /// </summary>
    private sealed class SurfacePool
    {
        internal const int Limit = 128;
        internal double Area; internal int Eligible;
        internal readonly List<SurfacePoint> Points = new(128);
        internal readonly List<double> Keys = new(128);
        private int _worst; private double _worstKey;
        /// <summary>
        /// A key is accepted while the pool has room, or when it beats the current largest key,
        /// which Add then evicts.
        /// </summary>
        internal bool Wants(double key) => Points.Count < Limit || key < _worstKey;
        internal void Add(SurfacePoint point, double key)
        {
            // When the pool is full the new point overwrites the slot holding the largest key,
            // which is how the pool keeps only the 128 smallest.
            if (Points.Count < Limit) { Points.Add(point); Keys.Add(key); }
            else { Points[_worst] = point; Keys[_worst] = key; }
            // Rescans every key after each insert so that _worst always names the largest key, the
            // next one to be evicted. This costs a full scan per insert.
            _worst = 0; _worstKey = Keys[0];
            for (int i = 1; i < Keys.Count; i++) if (Keys[i] > _worstKey) { _worst = i; _worstKey = Keys[i]; }
        }
    }
    /// <summary>
    /// Owns every mesh, texture and material Load creates, so Dispose can destroy them together.
    /// </summary>
    private static readonly List<UnityEngine.Object> Assets = new();
    /// <summary>
    /// Decoded images keyed by resource number. They stay CPU-readable until the end of Load,
    /// because Response reads their pixels.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> Textures = new();
    /// <summary>
    /// Derived metallic/smoothness maps, keyed by the source image number.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> Responses = new();
    private static Model? _model;
    /// <summary>
    /// Throws until Attach has loaded the model successfully, and again after Dispose.
    /// </summary>
    internal static Model Data => _model ?? throw new InvalidOperationException("Balrog art has not been loaded.");
    /// <summary>
    /// Load rejects a resource whose stored scale differs from this value by more than 1e-6.
    /// </summary>
    internal const float Scale = 0.58765465f;
    internal const float WalkDistance = 3.40839720f;

    /// <summary>
    /// Replaces the prefab's own visuals with the Balrog skeleton, skinned renderer and
    /// BalrogAnimation component. The inactive check runs first so that components added to the
    /// prefab do not start running before they are set up.
    /// </summary>
    internal static void Attach(GameObject prefab, Material? native)
    {
        if (prefab.activeInHierarchy) throw new InvalidOperationException("Balrog requires an inactive dedicated clone.");
        // If loading fails, Dispose destroys any textures or materials already created and resets
        // the cache before the exception is rethrown. A later Attach can then retry from a clean
        // state.
        try { _model ??= Load(native); }
        catch { Dispose(); throw; }
        // Clears the donor meshes and disables renderers, animators and LOD groups, including
        // those on inactive children, so only the new rig draws.
        foreach (var r in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.sharedMesh = null;
        foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true)) f.sharedMesh = null;
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var a in prefab.GetComponentsInChildren<Animator>(true)) a.enabled = false;
        foreach (var l in prefab.GetComponentsInChildren<LODGroup>(true)) l.enabled = false;
        var rig = new GameObject("BeyondBalrogRig").transform; rig.SetParent(prefab.transform, false);
        var bones = new Transform[_model.Nodes.Length];
        // Every bone transform is created before any parenting, because a node's Parent index may
        // be larger than its own index.
        for (int i = 0; i < bones.Length; i++) bones[i] = new GameObject(_model.Nodes[i].Name).transform;
        for (int i = 0; i < bones.Length; i++)
        {
            var node = _model.Nodes[i];
            // Roots hang under the rig object, and the false argument keeps the node's stored
            // local transform values.
            bones[i].SetParent(node.Parent < 0 ? rig : bones[node.Parent], false);
            bones[i].localPosition = node.Position; bones[i].localRotation = node.Rotation; bones[i].localScale = node.Scale;
        }
        // Headless instances get bones and animation only, with no renderer.
        if (!ServerPresentation.Headless)
        {
        var mesh = new GameObject("Approved Balrog skin and separate weapon surfaces"); mesh.transform.SetParent(rig, false);
        var renderer = mesh.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = _model.Mesh; renderer.sharedMaterials = _model.Materials;
        // The Bones indexer throws KeyNotFoundException if the model has no joint named "Root".
        // The bounds centre is passed through Mirror so it sits in the same mirrored space as the
        // mesh.
        renderer.bones = bones; renderer.rootBone = bones[_model.Bones["Root"]]; renderer.quality = SkinQuality.Bone4; renderer.localBounds = new Bounds(Mirror(new Vector3(-.6f, 5.3f, 2.5f)), new(23f, 16.5f, 25.5f));
        renderer.updateWhenOffscreen = false; renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
        }
        prefab.AddComponent<BalrogAnimation>().Initialize(_model, bones);
    }

    /// <summary>
    /// The stream layout, in order, is: an 8-byte tag, scale, joints, anchors, materials,
    /// primitives and clips, followed by end of stream. Every read goes through Count, Text, Float,
    /// V or Q, so any out-of-range count or non-finite float raises InvalidDataException.
    /// </summary>
    private static Model Load(Material? native)
    {
        using var raw = Resource("Model"); using var gzip = new GZipStream(raw, CompressionMode.Decompress); using var r = new BinaryReader(gzip, Encoding.UTF8);
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "BEBA0001") throw new InvalidDataException("Invalid Balrog schema.");
        var model = new Model { Scale = Float(r) }; if (Math.Abs(model.Scale - Scale) > .000001f) throw new InvalidDataException("Invalid Balrog scale.");
        int count = Count(r, 1, 64); model.Nodes = new Node[count];
        for (int i = 0; i < count; i++)
        {
            // Parent is bounded to -1..count-1, which allows forward references. Self-parenting
            // and cycles are rejected on the next lines.
            var n = new Node { Name = Text(r), Parent = Count(r, -1, count - 1), Position = V(r), Rotation = Q(r), Scale = V(r) };
            // The indexer is m[row, column] with the row in the outer loop, so the sixteen floats
            // are stored row by row.
            var m = new Matrix4x4(); for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++) m[x, y] = Float(r); n.Bind = m;
            if (n.Parent == i || n.Scale.x <= 0 || n.Scale.y <= 0 || n.Scale.z <= 0 || model.Bones.ContainsKey(n.Name)) throw new InvalidDataException("Invalid Balrog joint.");
            model.Nodes[i] = n; model.Bones.Add(n.Name, i);
        }
        // Walks up from each joint and gives up after count steps, since any walk longer than that
        // must revisit a joint. Example: joint 0 with parent 1 and joint 1 with parent 0 never
        // reaches -1 and throws.
        for (int start = 0; start < count; start++) { int n = start, steps = 0; while (n >= 0) { if (steps++ >= count) throw new InvalidDataException("Cyclic Balrog rig."); n = model.Nodes[n].Parent; } }
        int anchors = Count(r, 1, 32); for (int i = 0; i < anchors; i++) model.Anchors.Add(Text(r), new Anchor(Count(r, 0, count - 1), V(r)));
        // Materials are always read, even headless, so the stream stays aligned. Each texture
        // index ranges from -1 to 4, and -1 means no map.
        int materialCount = Count(r, 1, 16); model.Materials = ServerPresentation.Headless ? Array.Empty<Material>() : new Material[materialCount];
        for (int i = 0; i < materialCount; i++)
        {
            var name = Text(r); var color = new Color(Float(r), Float(r), Float(r), Float(r)); float met = Float(r), rough = Float(r);
            var emit = new Color(Float(r), Float(r), Float(r), 1f); bool two = r.ReadBoolean(); int a = Count(r,-1,4), n = Count(r,-1,4), rs = Count(r,-1,4), h = Count(r,-1,4);
            if (!ServerPresentation.Headless) {
            // The donor material is needed only when materials are actually built, so a headless
            // load works without one.
            if (native == null) throw new InvalidOperationException("Balrog requires an inspected native creature material.");
            model.Materials[i] = Material(native, name, color, met, rough, emit, two, a, n, rs, h);
            }
        }
        var positions = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var weights = new List<BoneWeight>();
        // One slot per eye, holding the vertex with the largest z among those whose normal points
        // along +z.
        var eyePoints = new SurfacePoint?[2];
        // One reservoir per zone number 0 to 4 returned by SurfaceZone.
        var pools = new SurfacePool[5]; for (int i = 0; i < pools.Length; i++) pools[i] = new SurfacePool();
        var zones = new List<int>(); var triangles = new List<int>[materialCount]; for (int i = 0; i < materialCount; i++) triangles[i] = new List<int>();
        int primitives = Count(r, 1, 32); int allVertices = 0, allIndices = 0;
        for (int p = 0; p < primitives; p++)
        {
            // Primitives whose names start with "tmp" are skin, and two exact names mark the left
            // and right eyes.
            var prim = Text(r); bool skin = prim.StartsWith("tmp", StringComparison.Ordinal); int eye = prim == "Embedded amber eye.L" ? 0 : prim == "Embedded amber eye.R" ? 1 : -1;
            int material = Count(r, 0, materialCount - 1), vertices = Count(r, 1, 400000), indices = Count(r, 3, 2000000);
            // baseVertex turns this primitive's local indices into indices in the combined vertex
            // lists. Only skin drawn with material 0 takes part in fire sampling.
            int baseVertex = allVertices; allVertices += vertices; allIndices += indices; bool skinProtection = skin && material == 0;
            // The totals are checked cumulatively, so the whole mesh stays within 400000 vertices
            // and 2000000 indices, and each primitive's index count must be a multiple of 3.
            if (allVertices > 400000 || allIndices > 2000000 || indices % 3 != 0) throw new InvalidDataException("Balrog geometry budget exceeded.");
            for (int i = 0; i < vertices; i++)
            {
                var p0 = V(r); var normal = V(r); var uv = new Vector2(Float(r), Float(r));
                int b0 = r.ReadUInt16(), b1 = r.ReadUInt16(), b2 = r.ReadUInt16(), b3 = r.ReadUInt16();
                float w0 = Float(r), w1 = Float(r), w2 = Float(r), w3 = Float(r);
                // Bone indices must name real joints, and the four weights must be non-negative
                // and sum to 1 within .001. Normals shorter than about .32 are rejected.
                if (b0 >= count || b1 >= count || b2 >= count || b3 >= count || w0 < 0 || w1 < 0 || w2 < 0 || w3 < 0 || Math.Abs(w0 + w1 + w2 + w3 - 1f) > .001 || normal.sqrMagnitude < .1f)
                    throw new InvalidDataException("Invalid Balrog skin influence.");
                if (!ServerPresentation.Headless) {
                var bw = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3, weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3 };
                positions.Add(p0); normals.Add(normal); uvs.Add(uv); weights.Add(bw);
                // Zones are computed here in unmirrored source coordinates, so the thresholds in
                // SurfaceZone refer to the file's space. Vertices that are not sampled get -1.
                zones.Add(skinProtection ? SurfaceZone(model, p0, normal, bw) : -1);
                if (eye >= 0 && normal.z > .5f && (!eyePoints[eye].HasValue || p0.z > eyePoints[eye]!.Value.Position.z)) eyePoints[eye] = new SurfacePoint(p0, normal, bw);
                }
            }
            for (int i = 0; i < indices; i += 3)
            {
                // Indices are checked against this primitive's own vertex count even when
                // headless, where they are otherwise discarded.
                int a = Count(r, 0, vertices - 1), b = Count(r, 0, vertices - 1), c = Count(r, 0, vertices - 1);
                if (!ServerPresentation.Headless) { triangles[material].Add(baseVertex + a); triangles[material].Add(baseVertex + b); triangles[material].Add(baseVertex + c); if (skinProtection) ConsiderSurface(pools, positions, normals, weights, zones, baseVertex + a, baseVertex + b, baseVertex + c); }
            }
        }
        if (!ServerPresentation.Headless) {
        model.BodySurface = SelectBurningSurface(pools);
        // Eye samples are kept only when both eyes were found. Otherwise EyeSurface stays empty.
        if (eyePoints[0].HasValue && eyePoints[1].HasValue) model.EyeSurface = new[] { eyePoints[0]!.Value, eyePoints[1]!.Value };
        else UnityEngine.Debug.LogWarning("Beyond Balrog actual eye surfaces unavailable; no buried-centre eye-flame substitute selected.");
        // Mirroring happens after zoning and sampling, so the stored samples are mirrored
        // separately on the next lines to match the mesh.
        for (int i = 0; i < positions.Count; i++) { positions[i] = Mirror(positions[i]); normals[i] = Mirror(normals[i]); }
        // Swapping the last two indices of every triangle reverses its winding. This goes together
        // with mirroring the positions, so faces keep their front side outward under back-face
        // culling.
        foreach (var t in triangles) for (int i = 0; i < t.Count; i += 3) (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
        for (int i = 0; i < model.BodySurface.Length; i++) model.BodySurface[i] = Mirror(model.BodySurface[i]);
        for (int i = 0; i < model.EyeSurface.Length; i++) model.EyeSurface[i] = Mirror(model.EyeSurface[i]);
        }
        // Joints and anchors are mirrored even when headless, so server-side animation and anchor
        // positions match what clients draw.
        foreach (var n in model.Nodes) { n.Position = Mirror(n.Position); n.Rotation = Mirror(n.Rotation); n.Bind = Mirror(n.Bind); }
        // Iterates over a copy of the keys because the loop writes back into the dictionary.
        foreach (var key in new List<string>(model.Anchors.Keys)) { var a = model.Anchors[key]; model.Anchors[key] = new Anchor(a.Joint, Mirror(a.Position)); }
        if (!ServerPresentation.Headless) {
        // 32-bit indices are needed because the vertex budget allows far more than 65535 vertices.
        var mesh = new Mesh { name = "Mirrored026 Balrog indexed native skin", indexFormat = IndexFormat.UInt32, subMeshCount = materialCount };
        mesh.SetVertices(positions); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.boneWeights = weights.ToArray();
        // Every vertex color is opaque white, so any vertex-color tint in the donor shader leaves
        // the authored colors unchanged.
        var vertexColors = new Color32[positions.Count]; for (int i = 0; i < vertexColors.Length; i++) vertexColors[i] = new Color32(255, 255, 255, 255); mesh.colors32 = vertexColors;
        var binds = new Matrix4x4[model.Nodes.Length]; for (int i = 0; i < binds.Length; i++) binds[i] = model.Nodes[i].Bind; mesh.bindposes = binds;
        // Each submesh index matches a material slot. Bounds are recalculated once after all
        // submeshes are set rather than per call.
        for (int i = 0; i < materialCount; i++) mesh.SetTriangles(triangles[i], i, false);
        // Tangents are derived from the positions, normals and UVs already set.
        // UploadMeshData(true) then drops the CPU-side copy, so the mesh is no longer readable
        // from scripts.
        mesh.RecalculateTangents(); mesh.RecalculateBounds(); mesh.UploadMeshData(true); Assets.Add(mesh); model.Mesh = mesh;
        UnityEngine.Debug.Log("Beyond Balrog native surface contract: shader=" + model.Materials[0].shader.name + "; neutral white vertex colors=" + vertexColors.Length + "; skin-attached body fire samples=" + model.BodySurface.Length + "; complete026 X reflection, source UV/maps/weights/clocks unchanged.");
        }
        int clips = Count(r, 1, 16);
        for (int c = 0; c < clips; c++)
        {
            var clip = new Clip { Name = Text(r), Seconds = Float(r), Loop = r.ReadBoolean(), Distance = Float(r) };
            // Clips must last more than 0 and at most 15 seconds, and their Distance must lie
            // between 0 and 10.
            if (clip.Seconds <= 0 || clip.Seconds > 15 || clip.Distance < 0 || clip.Distance > 10)
                throw new InvalidDataException("Invalid Balrog clip.");
            int tracks = Count(r, 1, 192); clip.Tracks = new Track[tracks];
            var exclusive = new HashSet<int>();
            for (int ti = 0; ti < tracks; ti++)
            {
                // Property 1 holds four-float rotations and properties 0 and 2 hold three floats
                // each, as the vp value below shows.
                var tt = new Track { Joint = Count(r, 0, count - 1), Property = Count(r, 0, 2) };
                int frames = Count(r, 1, 1801); tt.Step = r.ReadBoolean();
                // joint*3+property is unique for every joint and property pair, so a clip can
                // drive each channel only once.
                if (!exclusive.Add(tt.Joint * 3 + tt.Property)) throw new InvalidDataException("Repeated Balrog animation channel.");
                tt.Times = new float[frames];
                // Key times must rise strictly and stay within the clip length plus .001, which
                // Track.Frame's binary search relies on.
                for (int i2 = 0; i2 < frames; i2++) { tt.Times[i2] = Float(r); if (tt.Times[i2] < 0 || tt.Times[i2] > clip.Seconds + .001f || (i2 > 0 && tt.Times[i2] <= tt.Times[i2 - 1])) throw new InvalidDataException("Invalid Balrog sample time."); }
                int vp = tt.Property == 1 ? 4 : 3; tt.Values = new float[frames * vp];
                for (int j = 0; j < tt.Values.Length; j++) tt.Values[j] = Float(r);
                // Mirrors the clip data to match the rig: position keys negate x, and rotation
                // keys negate the y and z quaternion components. Scale keys are left unchanged.
                for (int i2 = 0; i2 < frames; i2++) { int o = i2 * vp; if (tt.Property == 0) tt.Values[o] = -tt.Values[o]; else if (tt.Property == 1) { tt.Values[o + 1] = -tt.Values[o + 1]; tt.Values[o + 2] = -tt.Values[o + 2]; } }
                clip.Tracks[ti] = tt;
            }
            model.Clips.Add(clip.Name, clip);
        }
        // Loading fails unless all six combat clips named here are present.
        foreach (var needed in new[] { "Idle", "Walk", "SwordSweep", "SwordSmash", "WhipLash", "FireBreath" })
            if (!model.Clips.ContainsKey(needed)) throw new InvalidDataException("Missing Balrog combat clip.");
        // Anything left after the last clip fails the load, which catches a resource whose layout
        // does not match this reader.
        if (r.BaseStream.ReadByte() != -1) throw new InvalidDataException("Trailing Balrog asset data.");
        // All materials are built by now, so the cached images no longer need to be read. Apply
        // with true as its second argument makes them non-readable and frees their CPU copies.
        foreach (var t in Textures.Values) t.Apply(false, true);
        return model;
    }

    /// <summary>
    /// Converts to BalrogReflection's vector type, applies its Vector transform and converts back.
    /// </summary>
    internal static Vector3 Mirror(Vector3 value)
    {
        var reflected = BalrogReflection.Vector(new(value.x, value.y, value.z));
        return new(reflected.X, reflected.Y, reflected.Z);
    }
    private static Quaternion Mirror(Quaternion value) { var q = BalrogReflection.Rotation(new(value.x, value.y, value.z, value.w)); return new(q.X, q.Y, q.Z, q.W); }
    private static Matrix4x4 Mirror(Matrix4x4 m)
    {
        // Each element mRC is passed as M(R+1)(C+1), and the result is rebuilt column by column so
        // every element returns to the same row and column.
        var n = BalrogReflection.Bind(new(m.m00, m.m01, m.m02, m.m03, m.m10, m.m11, m.m12, m.m13, m.m20, m.m21, m.m22, m.m23, m.m30, m.m31, m.m32, m.m33));
        return new(new Vector4(n.M11, n.M21, n.M31, n.M41), new Vector4(n.M12, n.M22, n.M32, n.M42), new Vector4(n.M13, n.M23, n.M33, n.M43), new Vector4(n.M14, n.M24, n.M34, n.M44));
    }
    /// <summary>
    /// Bone weights and zone are kept as they are, and only the spatial parts are mirrored.
    /// </summary>
    private static SurfacePoint Mirror(SurfacePoint p) => new(Mirror(p.Position), Mirror(p.Normal), p.Weights, Mirror(p.Tangent), p.Zone);

    /// <summary>
    /// Sums the vertex's four bone weights by named joint group. Result: -1 excluded, 0 torso, 1
    /// left arm, 2 right arm, 3 head or high back-facing torso, 4 legs and pelvis. Example: Chest
    /// .7 and SpineUpper .3 at y 6 with normal.z -.3 give torso 1, and because y &gt; 5.4 and
    /// normal.z &lt; -.1 the result is 3.
    /// </summary>
    private static int SurfaceZone(Model model, Vector3 p, Vector3 normal, BoneWeight weights)
    {
        float torso = 0f, left = 0f, right = 0f, head = 0f, lower = 0f, blocked = 0f;
        void Test(int joint, float weight)
        {
            switch (model.Nodes[joint].Name)
            {
                case "Chest" or "SpineUpper" or "SpineLower": torso += weight; break;
                case "ClavicleL" or "UpperArmL" or "ForearmL": left += weight; break;
                case "ClavicleR" or "UpperArmR" or "ForearmR" or "ForearmHalfTwistR" or "ForearmSwingR": right += weight; break;
                case "ThighL" or "ThighR" or "ShinL" or "ShinR" or "Pelvis": lower += weight; break;
                case "Neck" or "Head": head += weight; break;
                // Weight on any joint not listed, including unused slots that carry weight, counts
                // as blocked.
                default: blocked += weight; break;
            }
        }
        Test(weights.boneIndex0, weights.weight0); Test(weights.boneIndex1, weights.weight1);
        Test(weights.boneIndex2, weights.weight2); Test(weights.boneIndex3, weights.weight3);
        // Rejects vertices with more than 8% weight on other joints, those below height 1.25, and
        // those whose normals point mostly downward.
        if (blocked > .08f || p.y < 1.25f || normal.y < -.65f) return -1;
        if (head > .8f)
        {
            // Vertices almost fully bound to the Neck and Head group are kept only inside a small
            // box and only if they face up or towards -z.
            return p.y > 6.75f && p.y < 7.75f && p.z < 2.25f && Math.Abs(p.x - .6f) < .72f && (normal.y > .25f || normal.z < -.25f) ? 3 : -1;
        }
        // Vertices with partial head weight, or with less than 90% of their weight in the named
        // groups, are excluded.
        if (head > .08f || torso + left + right + lower < .9f) return -1;
        if (lower > torso && lower > left && lower > right) return 4;
        if (torso >= left && torso >= right)
            return p.y > 5.4f && normal.z < -.1f ? 3 : 0;
        // Arm-dominated vertices at height 2.6 or below are excluded. Otherwise the side with the
        // larger weight picks zone 1 or 2.
        return p.y <= 2.6f ? -1 : left > right ? 1 : 2;
    }

    /// <summary>
    /// An integer bit mixer, so sample selection depends only on vertex indices and repeats on
    /// every load.
    /// </summary>
    private static uint SurfaceHash(uint n)
    {
        n ^= n >> 16; n *= 0x7feb352d; n ^= n >> 15; n *= 0x846ca68b; return n ^ (n >> 16);
    }

    /// <summary>
    /// Feeds one triangle into its zone's reservoir. Only triangles whose three vertices share the
    /// same non-negative zone and whose area lies in (1e-7, .05] count.
    /// </summary>
    private static void ConsiderSurface(SurfacePool[] pools,
        List<Vector3> positions, List<Vector3> normals, List<BoneWeight> weights, List<int> zones,
        int a, int b, int c)
    {
        int zone = zones[a];
        if (zone < 0 || zones[b] != zone || zones[c] != zone) return;
        var p0 = positions[a]; var p1 = positions[b]; var p2 = positions[c];
        float area = Vector3.Cross(p1 - p0, p2 - p0).magnitude * .5f;
        if (area <= 1e-7f || area > .05f) return;
        // Area and Eligible count every qualifying triangle, whether or not it is sampled.
        var pool = pools[zone]; pool.Area += area; pool.Eligible++;
        uint mesh = SurfaceHash((uint)a ^ SurfaceHash((uint)b) ^ SurfaceHash(unchecked((uint)(c + 0x9e3779b9))));
        // The hash becomes u in (0,1) by dividing by 2^32+1, so the log is always finite and
        // -ln(u) is positive. Dividing by area makes larger triangles likely to get smaller keys,
        // and the reservoir keeps the smallest keys, which weights the sampling by area.
        double key = -Math.Log((mesh + 1.0) / 4294967297.0) / area;
        if (!pool.Wants(key)) return;
        // Picks one of the triangle's three vertices by hash and samples that vertex rather than a
        // point inside the triangle.
        var sample = SurfaceHash(mesh) % 3;
        int source = sample == 0 ? a : sample == 1 ? b : c;
        var p = positions[source]; var normal = normals[source].normalized;
        // The tangent is world up flattened onto the surface. When the normal is almost vertical
        // that projection nearly vanishes (squared length under .01), so world forward is used
        // instead.
        var surfaceTangent = Vector3.ProjectOnPlane(Vector3.up, normal);
        if (surfaceTangent.sqrMagnitude < .01f) surfaceTangent = Vector3.ProjectOnPlane(Vector3.forward, normal);
        pool.Add(new SurfacePoint(p, normal, weights[source], surfaceTangent.normalized, zone), key);
    }

    /// <summary>
    /// Thins each zone's reservoir by farthest-point selection, keeping up to 24, 16, 16, 24 and 16
    /// points for zones 0 to 4, 96 in total. The search starts from reservoir slot 0. Each round
    /// keeps, for every unused point, its smallest squared distance to any chosen point, and
    /// chooses the point where that distance is largest. Zones with fewer points give all of them,
    /// and an empty zone gives none.
    /// </summary>
    private static SurfacePoint[] SelectBurningSurface(SurfacePool[] pools)
    {
        var selected = new List<SurfacePoint>(96);
        int[] sites = { 24, 16, 16, 24, 16 };
        for (int zone = 0; zone < pools.Length; zone++)
        {
            var pool = pools[zone];
            var used = new bool[pool.Points.Count];
            var distance = new float[pool.Points.Count];
            for (int i = 0; i < distance.Length; i++) distance[i] = float.MaxValue;
            int next = 0, actual = 0;
            for (int slot = 0; slot < sites[zone] && slot < pool.Points.Count; slot++) {
                var p = pool.Points[next]; selected.Add(p); used[next] = true; actual++;
                int farthest = -1; float score = -1f;
                for (int i = 0; i < pool.Points.Count; i++) if (!used[i]) {
                    distance[i] = Mathf.Min(distance[i], (pool.Points[i].Position - p.Position).sqrMagnitude);
                    if (distance[i] > score) { score = distance[i]; farthest = i; }
                }
                // farthest is -1 only once every point is used, and the slot limit ends the loop
                // before that value would be read.
                next = farthest;
            }
            UnityEngine.Debug.Log("Beyond Balrog burning mantle zone=" + zone + "; eligible triangles=" + pool.Eligible + "; area=" + pool.Area.ToString("F3") + "m2; reservoir=" + pool.Points.Count + "; retained sites=" + actual + "; original skin/maps unchanged.");
        }
        return selected.ToArray();
    }
    /// <summary>
    /// Decodes embedded image number n once and caches it. LoadImage replaces the 2x2 placeholder
    /// size. Normal maps, and image 3, are created with linear color data.
    /// </summary>
    private static Texture2D Texture(int image, bool normal = false)
    {
        if (Textures.TryGetValue(image, out var cached)) return cached;
        using var raw = Resource("Image" + image.ToString()); using var memory = new MemoryStream(); raw.CopyTo(memory);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, normal || image == 3) { name = "Balrog approved image" + image.ToString() };
        texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Repeat;
        // Images larger than 4096 on either side are rejected.
        if (!texture.LoadImage(memory.ToArray(), false) || texture.width > 4096 || texture.height > 4096) throw new InvalidDataException("Invalid Balrog texture.");
        if (normal) {
            // Moves red into alpha and sets red to full, so shaders that read a packed normal's X
            // from alpha with Unity's packed-normal unpacking find it there.
            var pixels = texture.GetPixels32(); for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, pixels[i].g, pixels[i].b, pixels[i].r); texture.SetPixels32(pixels);
        }
        // The texture stays readable here, because Response and the end of Load still need its
        // pixels.
        texture.Apply(true, false); Assets.Add(texture); Textures.Add(image, texture); return texture;
    }

    /// <summary>
    /// Builds a map for _MetallicGlossMap: red takes the source's blue channel, and alpha takes the
    /// inverse of its green channel, so 255 - green becomes smoothness. Example: green 200 gives
    /// alpha 55.
    /// </summary>
    private static Texture2D Response(int image)
    {
        if (Responses.TryGetValue(image, out var cached)) return cached;
        var gray = Texture(image);
        var pixels = gray.GetPixels32();
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(pixels[i].b, 0, 0, (byte)(255 - pixels[i].g));
        // The second argument to Apply makes this derived map non-readable straight away, because
        // nothing reads its pixels later.
        var texture = new Texture2D(gray.width, gray.height, TextureFormat.RGBA32, true, true) { name = "Balrog native metallic smoothness" };
        texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Repeat; texture.SetPixels32(pixels); texture.Apply(true, true);
        Assets.Add(texture); Responses.Add(image, texture); return texture;
    }

    /// <summary>
    /// Copies the donor material so it keeps the donor's shader, then forces opaque settings and
    /// rebinds every texture slot. Properties missing from the shader are skipped, so one donor of
    /// any compatible shader works.
    /// </summary>
    private static Material Material(Material donor, string name, Color color, float metal, float rough, Color emission, bool twoSided, int albedo, int normal, int response, int heat)
    {
        // The material with this exact name gets a fixed matte color, no metal and no emission
        // map, whatever the file says.
        if (name == "Balrog worn warm ivory teeth") { color = new(.58f, .56f, .52f, 1f); metal = 0f; rough = .9f; emission = Color.black; heat = -1; }
        var mat = new Material(donor) { name = name }; Assets.Add(mat);
        // Clearing keywords and setting a render queue of -1, so the shader's own queue is used,
        // removes any transparency or feature state inherited from the donor.
        mat.shaderKeywords = Array.Empty<string>(); mat.renderQueue = -1;
        mat.SetOverrideTag("RenderType", "Opaque");
        if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 0f);
        if (mat.HasProperty("_SrcBlend")) mat.SetInt("_SrcBlend", (int)BlendMode.One);
        if (mat.HasProperty("_DstBlend")) mat.SetInt("_DstBlend", (int)BlendMode.Zero);
        if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 1);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
        if (mat.HasProperty("_MetalColor")) mat.SetColor("_MetalColor", Color.white);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metal);
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 1f - rough);
        if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", 1f);
        // A cull value of 0 draws both faces and 2 culls back faces.
        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", twoSided ? 0f : 2f);
        if (mat.HasProperty("_TwoSidedNormals")) mat.SetFloat("_TwoSidedNormals", 0f);
        if (mat.HasProperty("_UseStyles")) mat.SetFloat("_UseStyles", 0f);
        foreach (var zero in new[] { "_Hue", "_Saturation", "_Value" }) if (mat.HasProperty(zero)) mat.SetFloat(zero, 0f);
        if (mat.HasProperty("_NoiseGlowEnabled")) mat.SetFloat("_NoiseGlowEnabled", 0f);
        if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", normal >= 0 ? 1f : 0f);
        // Every known slot is emptied first, so no donor texture remains where the file supplies
        // none.
        foreach (var property in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap" })
            if (mat.HasProperty(property)) mat.SetTexture(property, null);
        if (albedo >= 0) { mat.mainTexture = Texture(albedo); mat.mainTextureScale = Vector2.one; mat.mainTextureOffset = Vector2.zero; }
        Map(mat, "_BumpMap", normal >= 0 ? Texture(normal, true) : null);
        Map(mat, "_MetallicGlossMap", response >= 0 ? Response(response) : null);
        if (mat.HasProperty("_UseGlossmap")) mat.SetFloat("_UseGlossmap", response >= 0 ? 1f : 0f);
        // Without a heat map, a white emission map lets _EmissionColor alone set the glow.
        Map(mat, "_EmissionMap", heat >= 0 ? Texture(heat) : Texture2D.whiteTexture);
        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emission);
        UnityEngine.Debug.Log("Beyond Balrog native material: " + name + "; shader=" + mat.shader.name + "; albedo=" + albedo + " normal=" + normal + " response=" + response + " emission=" + heat + "; authored tint=" + color + " emission=" + emission + "; vertexColor=white; opaque native property binding.");
        return mat;
    }

    /// <summary>
    /// Binds a texture only if the shader has the slot, and resets its scale and offset.
    /// </summary>
    private static void Map(Material material, string property, Texture? texture)
    {
        if (!material.HasProperty(property)) return;
        material.SetTexture(property, texture); material.SetTextureScale(property, Vector2.one); material.SetTextureOffset(property, Vector2.zero);
    }
    private static Stream Resource(string name) => typeof(BalrogArt).Assembly.GetManifestResourceStream("Beyond.Balrog." + name) ?? throw new InvalidDataException("Missing Balrog resource " + name);
    /// <summary>
    /// Reads an int and requires min &lt;= value &lt;= max, with both ends inclusive.
    /// </summary>
    private static int Count(BinaryReader r, int min, int max) { int v = r.ReadInt32(); if (v < min || v > max) throw new InvalidDataException("Balrog resource bound exceeded."); return v; }
    /// <summary>
    /// Strings are 1 to 160 UTF-8 bytes long, and a short read throws instead of returning a
    /// truncated name.
    /// </summary>
    private static string Text(BinaryReader r) { int n = Count(r, 1, 160); var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return Encoding.UTF8.GetString(b); }
    private static float Float(BinaryReader r) { float v = r.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Nonfinite Balrog resource."); return v; }
    private static Vector3 V(BinaryReader r) => new(Float(r), Float(r), Float(r));
    /// <summary>
    /// Requires a squared length within .002 of 1, so rotations arrive close to normalized.
    /// </summary>
    private static Quaternion Q(BinaryReader r) { var q = new Quaternion(Float(r), Float(r), Float(r), Float(r)); if (Math.Abs(Quaternion.Dot(q, q) - 1f) > .002f) throw new InvalidDataException("Invalid Balrog quaternion."); return q; }

    /// <summary>
    /// Destroys every recorded asset and clears both texture caches. Setting _model to null makes
    /// Data throw and lets the next Attach load again.
    /// </summary>
    internal static void Dispose()
    {
        foreach (var item in Assets) if (item != null) UnityEngine.Object.Destroy(item);
        Assets.Clear(); Textures.Clear(); Responses.Clear(); _model = null;
    }
}
