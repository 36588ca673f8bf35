/*
 * Loads one embedded, gzip-compressed skinned character (joints, materials, texture maps, mesh
 * parts and three animation clips) and builds shared Unity render resources plus per-instance
 * joint hierarchies from it. PrepareStep advances a lazy sequence of small actions from
 * Preparation, one action per call, so loading can be spread over many calls on the thread that
 * built the object. Those actions share cursor fields (reader, part, clip, track and the read
 * counters), and every value read is checked against fixed counts and ranges before use. Once
 * Ready, Attach creates a joint tree, a SkinnedMeshRenderer using the shared mesh and materials,
 * and an ElianNpcAnimation per instance. Release destroys instances and every Unity object in
 * owned, either on a failed step or on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

/// <summary>
/// Not thread-safe: every public entry checks that it runs on the thread that constructed the
/// instance.
/// </summary>
internal sealed class ElianNpcAssets : IDisposable
{
    /// <summary>
    /// Compared with the uppercase hex form of the 32 bytes that follow the header magic in the
    /// model stream.
    /// </summary>
    private const string SourceHash = "BA0B066E2150D434F19A78717ADFB0CA00CCA76BFC40C8475A339BED5B22AA8C";
    /// <summary>
    /// Fixed counts that the stream must match exactly; Preparation also loops over them to plan
    /// its steps.
    /// </summary>
    private const int JointCount = 11;
    private const int MaterialCount = 5;
    private const int ImageCount = 4;
    private const int PartCount = 29;
    private const int VertexCount = 8355;
    private const int IndexCount = 26862;
    /// <summary>
    /// Required square size of each map, by image index; ReadImage rejects any other width or
    /// height.
    /// </summary>
    private static readonly int[] ImageSizes = { 1024, 256, 512, 256 };
    /// <summary>
    /// Throws on invalid UTF-8 rather than substituting characters, so a malformed name stops
    /// loading.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Captured during construction and checked by RequireThread.
    /// </summary>
    private readonly int mainThread = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// Every mesh, texture and material created here, so Release can destroy them whether loading
    /// finished or failed.
    /// </summary>
    private readonly List<UnityEngine.Object> owned = new();
    /// <summary>
    /// Live animation components from Attach; Release destroys their objects.
    /// </summary>
    private readonly HashSet<ElianNpcAnimation> instances = new();
    private readonly Model model = new();
    private readonly MaterialDefinition[] materialDefinitions = new MaterialDefinition[MaterialCount];
    private readonly ImageDefinition[] imageDefinitions = new ImageDefinition[ImageCount];
    private readonly Texture2D[] textures = new Texture2D[ImageCount];
    /// <summary>
    /// Lazy sequence of loading actions; null before the first step and again after the last one.
    /// </summary>
    private IEnumerator<Action>? steps;
    private BinaryReader? reader;
    /// <summary>
    /// Native material whose shader and settings are cloned by CreateMaterial; never set in
    /// headless mode.
    /// </summary>
    private Material? donor;
    private Geometry? geometry;
    private Part? part;
    private Clip? clip;
    private Track? track;
    /// <summary>
    /// Read from the header: restBounds bounds every rest vertex, and animatedBounds must enclose
    /// it and becomes the renderer's local bounds.
    /// </summary>
    private Bounds restBounds, animatedBounds;
    private float floorOffset;
    /// <summary>
    /// Cursors shared by the loading actions: partsRead and clipsRead count finished items, the
    /// track counters count samples of the current track, and the totals sum part sizes for budget
    /// checks.
    /// </summary>
    private int partsRead, clipsRead, trackTimesRead, trackFramesRead, totalVertices, totalIndices;
    private bool failed, disposed;
    internal bool Ready { get; private set; }
    internal string FailureReason { get; private set; } = "Not prepared.";
    /// <summary>
    /// Must equal the height of restBounds within 0.00001, or BeginModel rejects the model.
    /// </summary>
    internal float Height => 1.9909651f;
    /// <summary>
    /// Runs at most one loading action per call, so callers repeat it until Ready becomes true.
    /// Calls after a failure rethrow the stored reason, and calls after Ready do nothing.
    /// </summary>
    internal void PrepareStep()
    {
        RequireThread();
        if (disposed) throw new ObjectDisposedException(nameof(ElianNpcAssets));
        if (failed) throw new InvalidOperationException(FailureReason);
        if (Ready) return;
        // The donor is only looked for before the first step. If it is not found yet, the call
        // returns without starting, and later calls try again.
        if (steps == null && !ServerPresentation.Headless)
        {
            donor = FindDonor();
            if (donor == null)
            {
                FailureReason = "Waiting for a loaded, compatible native Haldor material.";
                return;
            }
        }
        try
        {
            // The loop conditions in Preparation read state that the previous action changed, so
            // each action must run before MoveNext is called again, as it does here.
            steps ??= Preparation().GetEnumerator();
            if (steps.MoveNext()) steps.Current();
            else { steps.Dispose(); steps = null; Ready = true; }
            // Cleared after each successful step as well as after the last one.
            FailureReason = "";
        }
        catch (Exception error)
        {
            // A failure at any step tears down all partial work, so the object cannot be reused
            // and later calls throw with this message.
            FailureReason = error.GetBaseException().Message;
            Release();
            failed = true;
            throw;
        }
    }
    /// <summary>
    /// Plans the loading actions in stream order: header, joints, materials, image table, mesh
    /// parts, clips, then mesh upload and, outside headless mode, textures and materials.
    /// Conditions such as part!.VerticesRead are evaluated lazily, after the previous action has
    /// run.
    /// </summary>
    private IEnumerable<Action> Preparation()
    {
        yield return BeginModel;
        for (int index = 0; index < JointCount; index++)
        {
            int joint = index;
            yield return () => ReadNode(joint);
        }
        yield return ValidateHierarchy;
        yield return () => ExactCount(MaterialCount);
        for (int index = 0; index < MaterialCount; index++)
        {
            int material = index;
            yield return () => ReadMaterial(material);
        }
        yield return () => ExactCount(ImageCount);
        for (int index = 0; index < ImageCount; index++)
        {
            int image = index;
            yield return () => ReadImage(image);
        }
        yield return () =>
        {
            ExactCount(PartCount);
            geometry = new Geometry();
        };
        // Each part yields one BeginPart, enough ReadVertices batches to cover its vertex count,
        // enough ReadIndices batches, and a closing action that clears part.
        while (partsRead < PartCount)
        {
            yield return BeginPart;
            while (part!.VerticesRead < part.Vertices)
                yield return ReadVertices;
            while (part!.IndicesRead < part.Indices)
                yield return ReadIndices;
            yield return () =>
            {
                part = null;
                partsRead++;
            };
        }
        // The clip count in the stream must be 3, the same number the loop below expects.
        yield return () => ExactCount(3);
        while (clipsRead < 3)
        {
            yield return BeginClip;
            for (int index = 0; index < clip!.Tracks.Length; index++)
            {
                int channel = index;
                yield return () => BeginTrack(channel);
                while (trackTimesRead < track!.Times.Length)
                    yield return ReadTrackTimes;
                while (trackFramesRead < track!.Times.Length)
                    yield return ReadTrackFrames;
            }
            yield return () =>
            {
                model.Clips.Add(clip!.Name, clip);
                clip = null;
                track = null;
                clipsRead++;
            };
        }
        yield return FinishModel;
        yield return UploadMesh;
        // Headless mode stops after the geometry has been checked and discarded, so no textures or
        // materials are created.
        if (ServerPresentation.Headless) yield break;
        for (int index = 0; index < ImageCount; index++)
        {
            int image = index;
            yield return () => LoadImage(image);
        }
        // Allocated while the sequence is planned, before the first CreateMaterial action runs and
        // fills a slot.
        model.Materials = new Material[MaterialCount];
        for (int index = 0; index < MaterialCount; index++)
        {
            int material = index;
            yield return () => CreateMaterial(material);
        }
    }
    /// <summary>
    /// Opens the model resource and checks the header: 8-byte ASCII magic, 32-byte digest, floor
    /// offset and two bounds. It ends by checking the joint count.
    /// </summary>
    private void BeginModel()
    {
        Stream raw = Resource("Model");
        // The compressed resource must be seekable and hold from 1 to 2097152 bytes; the
        // decompressed size is limited only by the later fixed counts.
        if (!raw.CanSeek || raw.Length < 1 || raw.Length > 2097152)
        {
            raw.Dispose();
            throw new InvalidDataException("Elian compressed model exceeds its approved bound.");
        }
        // If the reader cannot be built, the raw stream is closed here, because reader is still
        // null and Release could not close it.
        try { reader = new BinaryReader(new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress), StrictUtf8); }
        catch
        {
            raw.Dispose();
            throw;
        }
        // Exact throws EndOfStreamException on a short read, so a truncated header fails before
        // either comparison.
        if (Encoding.ASCII.GetString(Exact(8)) != "BEEL0001" || HashText(Exact(32)) != SourceHash)
            throw new InvalidDataException("Elian model differs from the approved revision 007 source.");
        floorOffset = Float();
        restBounds = ReadBounds();
        animatedBounds = ReadBounds();
        // The floor offset must cancel the lowest rest point: min.y = -0.5 requires floorOffset
        // 0.5, which Attach uses to lift the armature so the mesh bottom sits on the parent
        // origin.
        if (Mathf.Abs(floorOffset + restBounds.min.y) > 0.00001f ||
            Mathf.Abs(restBounds.size.y - Height) > 0.00001f ||
            !Contains(animatedBounds, restBounds.min) || !Contains(animatedBounds, restBounds.max))
            throw new InvalidDataException("Elian floor, height or animation bounds are inconsistent.");
        ExactCount(JointCount);
    }
    /// <summary>
    /// Reads one joint: name, parent index (-1 for root), local position, rotation, scale and a 4x4
    /// bind matrix. Joints are stored by their stream order.
    /// </summary>
    private void ReadNode(int index)
    {
        Node node = new()
        {
            Name = Text(),
            Parent = Count(-1, JointCount - 1),
            Position = Vector(),
            Rotation = Rotation(),
            Scale = Vector()
        };
        // A joint must not be its own parent, must lie within 4 units of its parent, and needs
        // each scale axis in (0, 4].
        if (node.Parent == index || node.Position.sqrMagnitude > 16f ||
            node.Scale.x <= 0f || node.Scale.y <= 0f || node.Scale.z <= 0f ||
            node.Scale.x > 4f || node.Scale.y > 4f || node.Scale.z > 4f)
            throw new InvalidDataException("Invalid Elian joint hierarchy or scale.");
        // Names only need to be unique against earlier joints, because each new joint is compared
        // with all those before it.
        for (int previous = 0; previous < index; previous++)
            if (model.Nodes[previous].Name == node.Name)
                throw new InvalidDataException("Duplicate Elian joint name.");
        // The 16 floats are read row by row into the matrix.
        Matrix4x4 bind = new();
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
                bind[row, column] = Float();
        node.Bind = bind;
        model.Nodes[index] = node;
    }
    /// <summary>
    /// Runs after all joints exist, because a parent index may point to a joint read later.
    /// </summary>
    private void ValidateHierarchy()
    {
        int roots = 0;
        foreach (Node node in model.Nodes)
            if (node.Parent < 0)
                roots++;
        if (roots != 1)
            throw new InvalidDataException("Elian must retain one authored root joint.");
        // For each joint, multiplies local TRS matrices up the parent chain to get its rest world
        // matrix, then requires world * Bind to be the identity within 0.002. That is, Bind must
        // be the inverse of the rest pose.
        for (int index = 0; index < JointCount; index++)
        {
            int current = index;
            int depth = 0;
            Matrix4x4 world = Matrix4x4.identity;
            while (current >= 0)
            {
                // A chain longer than the joint count must revisit a joint; the single-root check
                // alone does not rule out a loop among non-root joints.
                if (++depth > JointCount) throw new InvalidDataException("Cyclic Elian joint hierarchy.");
                Node node = model.Nodes[current];
                world = Matrix4x4.TRS(node.Position, node.Rotation, node.Scale) * world;
                current = node.Parent;
            }
            Matrix4x4 bindPose = world * model.Nodes[index].Bind;
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    if (!float.IsFinite(bindPose[row, column]) ||
                        Mathf.Abs(bindPose[row, column] - (row == column ? 1f : 0f)) > 0.002f)
                        throw new InvalidDataException("Elian inverse bind differs from its rest hierarchy.");
        }
    }
    /// <summary>
    /// Reads one material. Color, metallic and roughness must each lie in [0, 1], checked by Unit.
    /// </summary>
    private void ReadMaterial(int index)
    {
        MaterialDefinition material = new()
        {
            Name = Text(),
            Color = new Color(Unit(), Unit(), Unit(), Unit()),
            Metallic = Unit(),
            Roughness = Unit(),
            TwoSided = Boolean(),
            Image = Count(-1, 3)
        };
        // Each material must be opaque and two-sided. Materials 0 to 3 must use the image with the
        // same index, and material 4 no image (-1).
        if (material.Color.a != 1f || !material.TwoSided || material.Image != (index < 4 ? index : -1))
            throw new InvalidDataException("Elian material roles differ from the approved opaque atlas contract.");
        materialDefinitions[index] = material;
    }
    /// <summary>
    /// Stores the name, size and SHA-256 hex digest of one map; LoadImage later checks the pixel
    /// data against them.
    /// </summary>
    private void ReadImage(int index)
    {
        ImageDefinition image = new()
        {
            Name = Text(),
            Width = Count(1, 1024),
            Height = Count(1, 1024),
            Hash = HashText(Exact(32))
        };
        if (image.Width != ImageSizes[index] || image.Height != ImageSizes[index])
            throw new InvalidDataException("Elian requires its four approved compact map dimensions.");
        imageDefinitions[index] = image;
    }
    /// <summary>
    /// Starts a mesh part. Offset is the vertex total before this part, so indices that are local
    /// to the part can be moved into the shared vertex list.
    /// </summary>
    private void BeginPart()
    {
        string object3D = Text();
        Part next = new()
        {
            Material = Count(0, MaterialCount - 1),
            Offset = totalVertices,
            Vertices = Count(1, VertexCount),
            Indices = Count(3, IndexCount)
        };
        // The first part must match a specific source name, material 0 and 5927 vertices, because
        // only that part gets the hood fit.
        if (partsRead == 0 && (object3D != "tmpfw2r2mvg.ply" || next.Material != 0 || next.Vertices != 5927))
            throw new InvalidDataException("Elian costume differs from the reviewed hood-fit source.");
        next.FitHood = partsRead == 0;
        totalVertices += next.Vertices;
        totalIndices += next.Indices;
        // Totals are checked as each part is added, so a part that would exceed VertexCount or
        // IndexCount is rejected at once; FinishModel later requires exact totals.
        if (totalVertices > VertexCount || totalIndices > IndexCount || next.Indices % 3 != 0)
            throw new InvalidDataException("Elian geometry exceeds the approved revision 007 budget.");
        part = next;
    }
    /// <summary>
    /// Reads up to 512 vertices per step: 5927 vertices take 12 steps (11 full batches, then 295).
    /// </summary>
    private void ReadVertices()
    {
        Part current = part!;
        Geometry target = geometry!;
        int end = Math.Min(current.Vertices, current.VerticesRead + 512);
        for (int index = current.VerticesRead; index < end; index++)
        {
            Vector3 position = Vector();
            Vector3 normal = Vector();
            Vector2 uv = new(ElianResourceScalars.ReadTextureCoordinate(reader), ElianResourceScalars.ReadTextureCoordinate(reader));
            int joint0 = reader!.ReadUInt16();
            int joint1 = reader.ReadUInt16();
            int joint2 = reader.ReadUInt16();
            int joint3 = reader.ReadUInt16();
            float weight0 = Unit();
            float weight1 = Unit();
            float weight2 = Unit();
            float weight3 = Unit();
            // Joint indices must be below 11, the four weights must sum to 1 within 0.001, the
            // normal's squared length must be 0.9 to 1.1, and the position must lie inside the
            // slightly grown rest bounds.
            if (joint0 >= JointCount || joint1 >= JointCount || joint2 >= JointCount || joint3 >= JointCount ||
                Mathf.Abs(weight0 + weight1 + weight2 + weight3 - 1f) > 0.001f ||
                normal.sqrMagnitude < 0.9f || normal.sqrMagnitude > 1.1f ||
                !Contains(restBounds, position))
                throw new InvalidDataException("Invalid Elian vertex, normal or skin influence.");
            // The hood fit is applied after validation, so the bounds check sees the unfitted
            // position.
            if (current.FitHood) ElianHoodFit.Apply(ref position, ref normal);
            target.Positions.Add(position);
            target.Normals.Add(normal);
            target.Uv.Add(uv);
            target.Weights.Add(new BoneWeight
            {
                boneIndex0 = joint0,
                boneIndex1 = joint1,
                boneIndex2 = joint2,
                boneIndex3 = joint3,
                weight0 = weight0,
                weight1 = weight1,
                weight2 = weight2,
                weight3 = weight3
            });
        }
        current.VerticesRead = end;
    }
    /// <summary>
    /// Reads up to 2048 indices per step and appends them to the list of the part's material. Parts
    /// that share a material therefore share one submesh.
    /// </summary>
    private void ReadIndices()
    {
        Part current = part!;
        List<int> indices = geometry!.Submeshes[current.Material];
        int end = Math.Min(current.Indices, current.IndicesRead + 2048);
        for (int index = current.IndicesRead; index < end; index++)
        {
            uint value = reader!.ReadUInt32();
            // An index is local to its part: with 100 vertices, values 0 to 99 are accepted and
            // shifted by Offset.
            if (value >= current.Vertices)
                throw new InvalidDataException("Elian triangle references an absent vertex.");
            indices.Add(current.Offset + (int)value);
        }
        current.IndicesRead = end;
    }
    /// <summary>
    /// Starts one clip and sizes its track array from a count of 1 to 33 (three properties for each
    /// of the 11 joints).
    /// </summary>
    private void BeginClip()
    {
        Clip next = new()
        {
            Name = Text(),
            Seconds = Float(),
            Loop = Boolean()
        };
        // The name must be one of three, not already read, and last 6 seconds within 0.00001. Only
        // Idle may loop, and it must.
        if (next.Name is not ("Idle" or "AppraisingTurn" or "BookGesture") ||
            model.Clips.ContainsKey(next.Name) ||
            Mathf.Abs(next.Seconds - 6f) > 0.00001f ||
            next.Loop != (next.Name == "Idle"))
            throw new InvalidDataException("Elian must retain the three approved six-second clips and their playback flags.");
        next.Tracks = new Track[Count(1, JointCount * 3)];
        clip = next;
    }
    /// <summary>
    /// Starts one track. Property 1 holds 4 floats per sample (a quaternion); properties 0 and 2
    /// hold 3 (the value checks treat 2 as scale).
    /// </summary>
    private void BeginTrack(int index)
    {
        Track next = new()
        {
            Joint = Count(0, JointCount - 1),
            Property = Count(0, 2)
        };
        // From 1 to 721 samples; the count sizes both the time and value arrays.
        int samples = Count(1, 721);
        next.Step = Boolean();
        // The key joint*3+property is unique per channel: joint 2, property 1 gives 7. A second
        // track for the same channel is rejected.
        if (!clip!.Channels.Add(next.Joint * 3 + next.Property))
            throw new InvalidDataException("Repeated Elian animation channel.");
        next.Times = new float[samples];
        next.Values = new float[samples * (next.Property == 1 ? 4 : 3)];
        clip.Tracks[index] = next;
        track = next;
        // Resets the shared sample cursors so the time and frame loops in Preparation restart for
        // this track.
        trackTimesRead = trackFramesRead = 0;
    }
    /// <summary>
    /// Reads up to 128 sample times per step. Times must lie in [0, Seconds + 0.00001] and rise
    /// strictly, so a repeated time is rejected.
    /// </summary>
    private void ReadTrackTimes()
    {
        Track current = track!;
        int end = Math.Min(current.Times.Length, trackTimesRead + 128);
        for (int index = trackTimesRead; index < end; index++)
        {
            float value = Float();
            if (value < 0f || value > clip!.Seconds + 0.00001f || (index > 0 && value <= current.Times[index - 1]))
                throw new InvalidDataException("Invalid Elian animation sample time.");
            current.Times[index] = value;
        }
        trackTimesRead = end;
    }
    /// <summary>
    /// Reads up to 32 samples per step. A rotation's squared length must be within 0.002 of 1;
    /// translation and scale parts must have magnitude at most 4, and scale parts must be positive.
    /// </summary>
    private void ReadTrackFrames()
    {
        Track current = track!;
        int end = Math.Min(current.Times.Length, trackFramesRead + 32);
        int size = current.Property == 1 ? 4 : 3;
        for (int index = trackFramesRead; index < end; index++)
        {
            int offset = index * size;
            for (int item = 0; item < size; item++) current.Values[offset + item] = Float();
            if (current.Property == 1)
            {
                Quaternion rotation = new(current.Values[offset], current.Values[offset + 1],
                    current.Values[offset + 2], current.Values[offset + 3]);
                if (Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1f) > 0.002f)
                    throw new InvalidDataException("Invalid Elian animation rotation.");
            }
            else
                for (int item = 0; item < size; item++)
                    if (Mathf.Abs(current.Values[offset + item]) > 4f ||
                        (current.Property == 2 && current.Values[offset + item] <= 0f))
                        throw new InvalidDataException("Invalid Elian animation translation or scale.");
        }
        trackFramesRead = end;
    }
    /// <summary>
    /// Requires the exact vertex and index totals, all three clips, and no byte left in the
    /// decompressed stream. Disposing the reader also closes the gzip stream and the resource under
    /// it.
    /// </summary>
    private void FinishModel()
    {
        if (totalVertices != VertexCount || totalIndices != IndexCount ||
            model.Clips.Count != 3 || reader!.BaseStream.ReadByte() != -1)
            throw new InvalidDataException("Elian payload counts or end of stream differ from the approved export.");
        reader.Dispose();
        reader = null;
    }
    /// <summary>
    /// Builds the shared mesh from the collected geometry outside headless mode. Geometry is
    /// dropped in both modes once this step ends.
    /// </summary>
    private void UploadMesh()
    {
        Geometry meshData = geometry!;
        if (!ServerPresentation.Headless)
        {
            // 16-bit indices are enough because every index is below the 8355-vertex total.
            Mesh mesh = new()
            {
                name = "Professor Elian approved revision 007 skin",
                indexFormat = IndexFormat.UInt16,
                subMeshCount = MaterialCount
            };
            // Registered before any setup so that Release destroys it if a later call throws.
            owned.Add(mesh);
            mesh.SetVertices(meshData.Positions);
            mesh.SetNormals(meshData.Normals);
            mesh.SetUVs(0, meshData.Uv);
            mesh.boneWeights = meshData.Weights.ToArray();
            Color32[] colors = new Color32[VertexCount];
            // Every vertex gets opaque white color.
            for (int index = 0; index < colors.Length; index++) colors[index] = new Color32(255, 255, 255, 255);
            mesh.colors32 = colors;
            Matrix4x4[] poses = new Matrix4x4[JointCount];
            // Bind poses follow joint order, which matches the bone indices in the weights and the
            // bones array set in Attach.
            for (int index = 0; index < JointCount; index++) poses[index] = model.Nodes[index].Bind;
            mesh.bindposes = poses;
            for (int material = 0; material < MaterialCount; material++)
                mesh.SetTriangles(meshData.Submeshes[material], material, false);
            // Needs positions, normals and UVs, all of which are already set above.
            mesh.RecalculateTangents();
            // Bounds are set here because SetTriangles was told not to compute them.
            mesh.bounds = restBounds;
            // Passing true frees the CPU copy, so the mesh cannot be read or edited from script
            // afterwards.
            mesh.UploadMeshData(true);
            model.Mesh = mesh;
        }
        geometry = null;
    }
    /// <summary>
    /// Loads map index from resource "Image" + index. The bytes must match the SHA-256 digest in
    /// the image table, and the decoded size must match the table.
    /// </summary>
    private void LoadImage(int index)
    {
        ImageDefinition definition = imageDefinitions[index];
        using Stream raw = Resource("Image" + index);
        if (!raw.CanSeek || raw.Length < 1 || raw.Length > 2097152)
            throw new InvalidDataException("Elian map exceeds its approved 2 MiB bound.");
        using MemoryStream copied = new();
        raw.CopyTo(copied);
        byte[] bytes = copied.ToArray();
        using SHA256 sha = SHA256.Create();
        if (HashText(sha.ComputeHash(bytes)) != definition.Hash)
            throw new InvalidDataException("Elian map differs from its payload image table.");
        // Starts as a 2x2 placeholder with mipmaps in sRGB; LoadImage replaces its size and
        // pixels.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, true, false) { name = definition.Name };
        texture.filterMode = FilterMode.Trilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // Registered before decoding so that a failed decode still leaves it for Release to
        // destroy.
        owned.Add(texture);
        if (!texture.LoadImage(bytes, false) || texture.width != definition.Width || texture.height != definition.Height)
            throw new InvalidDataException("Elian map dimensions differ from the approved export.");
        // Rebuilds mipmaps and frees the CPU copy of the pixels.
        texture.Apply(true, true);
        textures[index] = texture;
    }
    /// <summary>
    /// Returns the first material found on any renderer of the Haldor prefab, inactive ones
    /// included, that has a supported shader, a queue below GeometryLast, and all seven listed
    /// properties. Returns null if the prefab is not available or no material qualifies.
    /// </summary>
    private static Material? FindDonor()
    {
        GameObject? source = PrefabManager.Instance.GetPrefab("Haldor");
        if (source == null) return null;
        foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.sharedMaterials)
                if (material != null && material.shader != null && material.shader.isSupported &&
                    material.renderQueue < (int)RenderQueue.GeometryLast &&
                    material.HasProperty("_MainTex") && material.HasProperty("_Color") &&
                    material.HasProperty("_Metallic") && material.HasProperty("_Glossiness") &&
                    material.HasProperty("_Cull") && material.HasProperty("_MetallicGlossMap") &&
                    material.HasProperty("_EmissionMap"))
                    return material;
        return null;
    }
    /// <summary>
    /// Clones the donor so that the shader and its defaults carry over, then overwrites every
    /// setting this model controls.
    /// </summary>
    private void CreateMaterial(int index)
    {
        // Unity's null check is also true for a destroyed donor, so unloading between steps ends
        // loading here.
        if (donor == null)
            throw new InvalidOperationException("The native Haldor material was unloaded during Elian preparation.");
        MaterialDefinition definition = materialDefinitions[index];
        Material material = new(donor)
        {
            name = definition.Name,
            shaderKeywords = Array.Empty<string>(),
            renderQueue = (int)RenderQueue.Geometry,
            mainTextureScale = Vector2.one,
            mainTextureOffset = Vector2.zero,
            enableInstancing = true
        };
        owned.Add(material);
        material.SetOverrideTag("RenderType", "Opaque");
        // Texture slots the shader lacks are skipped, and each one it has is cleared before only
        // the main texture is assigned again.
        foreach (string texture in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_StyleTex", "_StyleMask" })
            if (material.HasProperty(texture)) material.SetTexture(texture, null);
        foreach (string flag in new[] { "_UseGlossmap", "_UseStyles", "_TriplanarMap", "_BumpScale", "_NoiseGlowEnabled", "_Hue", "_Saturation", "_Value", "_AddSnow", "_AddRain" })
            Set(material, flag, 0f);
        Set(material, "_Mode", 0f);
        Set(material, "_SrcBlend", (float)BlendMode.One);
        Set(material, "_DstBlend", (float)BlendMode.Zero);
        Set(material, "_ZWrite", 1f);
        // Every material here is two-sided (ReadMaterial requires it), so culling is always turned
        // off.
        Set(material, "_Cull", definition.TwoSided ? (float)CullMode.Off : (float)CullMode.Back);
        Set(material, "_TwoSidedNormals", 0f);
        Set(material, "_Metallic", definition.Metallic);
        // The shader takes smoothness rather than roughness: roughness 0.3 becomes 0.7.
        Set(material, "_Glossiness", 1f - definition.Roughness);
        Set(material, "_GlossMapScale", 1f);
        material.SetColor("_Color", definition.Color);
        if (material.HasProperty("_MetalColor")) material.SetColor("_MetalColor", Color.white);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        // Materials 0 to 3 get the texture of the same index; material 4 keeps a plain color.
        if (definition.Image >= 0) material.mainTexture = textures[definition.Image];
        model.Materials[index] = material;
    }
    /// <summary>
    /// Builds one visual under parent and returns its animation component. The mesh, materials and
    /// clips are shared with all other instances.
    /// </summary>
    internal ElianNpcAnimation Attach(Transform parent)
    {
        RequireReady();
        if (parent == null) throw new ArgumentNullException(nameof(parent));
        if (!ServerPresentation.Headless)
        {
            if (model.Mesh == null || model.Materials.Length != MaterialCount)
                throw new InvalidOperationException("Elian shared render resources are incomplete.");
            foreach (Material material in model.Materials)
                if (material == null) throw new InvalidOperationException("Elian shared material was lost.");
        }
        // The root stays inactive until the animation component has been initialized, and only
        // then is turned on.
        GameObject root = new("Professor Elian visual");
        try
        {
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            Transform armature = new GameObject("Elian source frame").transform;
            armature.SetParent(root.transform, false);
            armature.localPosition = new Vector3(0f, floorOffset, 0f);
            Transform[] joints = new Transform[JointCount];
            // Every joint is first placed under the armature, because a parent may come later in
            // joint order; the second loop then sets the real parents.
            for (int index = 0; index < JointCount; index++)
            {
                joints[index] = new GameObject(model.Nodes[index].Name).transform;
                joints[index].SetParent(armature, false);
            }
            for (int index = 0; index < JointCount; index++)
            {
                Node node = model.Nodes[index];
                // Passing false keeps the local values set on the next lines unchanged by the
                // move.
                joints[index].SetParent(node.Parent < 0 ? armature : joints[node.Parent], false);
                joints[index].localPosition = node.Position;
                joints[index].localRotation = node.Rotation;
                joints[index].localScale = node.Scale;
            }
            if (!ServerPresentation.Headless)
            {
                GameObject body = new("Elian approved skin");
                body.transform.SetParent(armature, false);
                SkinnedMeshRenderer renderer = body.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = model.Mesh;
                renderer.sharedMaterials = model.Materials;
                // The array is in joint order, as required by the bone indices and bind poses.
                renderer.bones = joints;
                renderer.rootBone = armature;
                renderer.quality = SkinQuality.Bone4;
                // Uses the bounds that cover animated poses, so the renderer is not culled while a
                // pose reaches outside the rest shape.
                renderer.localBounds = animatedBounds;
                renderer.updateWhenOffscreen = false;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            ElianNpcAnimation animation = root.AddComponent<ElianNpcAnimation>();
            animation.Initialize(this, model, joints);
            instances.Add(animation);
            root.SetActive(true);
            return animation;
        }
        catch
        {
            // Undoes a partly built instance; Unity destroys it at the end of the frame.
            UnityEngine.Object.Destroy(root);
            throw;
        }
    }
    /// <summary>
    /// The checks run in this order: thread, then disposal, then readiness.
    /// </summary>
    internal void RequireReady()
    {
        RequireThread();
        if (disposed) throw new ObjectDisposedException(nameof(ElianNpcAssets));
        if (!Ready) throw new InvalidOperationException("Elian must finish preparation before creating or playing a visual.");
    }
    private void RequireThread() { if (Thread.CurrentThread.ManagedThreadId != mainThread) throw new InvalidOperationException("Elian visual assets require their constructing Unity main thread."); }
    /// <summary>
    /// Stops Release from destroying that instance's object.
    /// </summary>
    internal void RemoveInstance(ElianNpcAnimation instance) => instances.Remove(instance);
    /// <summary>
    /// Returns the object to its state before loading, except for the failed and disposed flags,
    /// which callers set.
    /// </summary>
    private void Release()
    {
        // Loops over a copy, so removing entries from the set during the loop does not break it.
        foreach (ElianNpcAnimation? animation in new List<ElianNpcAnimation>(instances))
            if (animation != null)
            {
                animation.enabled = false;
                animation.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(animation.gameObject);
            }
        instances.Clear();
        steps?.Dispose();
        steps = null;
        reader?.Dispose();
        reader = null;
        // Covers the mesh, textures and materials, whether or not loading finished.
        foreach (UnityEngine.Object asset in owned)
            if (asset != null) UnityEngine.Object.Destroy(asset);
        owned.Clear();
        Array.Clear(textures, 0, textures.Length);
        model.Mesh = null;
        model.Materials = Array.Empty<Material>();
        model.Clips.Clear();
        geometry = null;
        part = null;
        clip = null;
        track = null;
        donor = null;
        Ready = false;
    }
    /// <summary>
    /// Calling it again does nothing, but a call from another thread still throws.
    /// </summary>
    public void Dispose()
    {
        RequireThread();
        if (disposed) return;
        Release();
        disposed = true;
        FailureReason = "Disposed.";
    }
    /// <summary>
    /// Manifest names are "Beyond.Elian." plus the suffix; a missing resource throws instead of
    /// returning null.
    /// </summary>
    private static Stream Resource(string suffix) =>
        typeof(ElianNpcAssets).Assembly.GetManifestResourceStream("Beyond.Elian." + suffix) ??
        throw new InvalidDataException("Missing approved Elian resource " + suffix + ".");
    /// <summary>
    /// BitConverter gives pairs split by dashes, so 32 bytes become 64 uppercase hex characters.
    /// </summary>
    private static string HashText(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    /// <summary>
    /// Reads a little-endian Int32 and accepts only values in [minimum, maximum].
    /// </summary>
    private int Count(int minimum, int maximum)
    {
        int value = reader!.ReadInt32();
        if (value < minimum || value > maximum)
            throw new InvalidDataException("Elian resource count exceeds its approved bound.");
        return value;
    }
    private void ExactCount(int expected)
    {
        if (reader!.ReadInt32() != expected)
            throw new InvalidDataException("Elian resource count differs from the approved export.");
    }
    /// <summary>
    /// Reading fewer bytes than requested means the stream ended, and this throws.
    /// </summary>
    private byte[] Exact(int count)
    {
        byte[] value = reader!.ReadBytes(count);
        if (value.Length != count) throw new EndOfStreamException("Interrupted Elian resource.");
        return value;
    }
    /// <summary>
    /// A length prefix from 1 to 128 bytes, then strict UTF-8 that may not contain a NUL character.
    /// </summary>
    private string Text()
    {
        string text = StrictUtf8.GetString(Exact(Count(1, 128)));
        if (text.IndexOf('\0') >= 0) throw new InvalidDataException("Invalid Elian resource name.");
        return text;
    }
    /// <summary>
    /// Only bytes 0 and 1 are valid.
    /// </summary>
    private bool Boolean()
    {
        byte value = reader!.ReadByte();
        if (value > 1) throw new InvalidDataException("Invalid Elian resource boolean.");
        return value == 1;
    }
    /// <summary>
    /// NaN and infinities are rejected by every reader built on this one.
    /// </summary>
    private float Float()
    {
        float value = reader!.ReadSingle();
        if (!float.IsFinite(value)) throw new InvalidDataException("Non-finite Elian resource value.");
        return value;
    }
    private float Unit()
    {
        float value = Float();
        if (value < 0f || value > 1f)
            throw new InvalidDataException("Elian normalized value lies outside zero to one.");
        return value;
    }
    private Vector3 Vector() => new(Float(), Float(), Float());
    /// <summary>
    /// Components are read as x, y, z, w; the squared length must be within 0.002 of 1, and the
    /// rotation is stored without normalizing.
    /// </summary>
    private Quaternion Rotation()
    {
        Quaternion value = new(Float(), Float(), Float(), Float());
        if (Mathf.Abs(Quaternion.Dot(value, value) - 1f) > 0.002f)
            throw new InvalidDataException("Invalid Elian rest rotation.");
        return value;
    }
    /// <summary>
    /// Reads min then max: min (-0.5, 0, -0.3) and max (0.5, 2, 0.3) give center (0, 1, 0) and size
    /// (1, 2, 0.6). Both corners must lie within 4 units of the origin.
    /// </summary>
    private Bounds ReadBounds()
    {
        Vector3 minimum = Vector();
        Vector3 maximum = Vector();
        if (minimum.x > maximum.x || minimum.y > maximum.y || minimum.z > maximum.z ||
            minimum.magnitude > 4f || maximum.magnitude > 4f)
            throw new InvalidDataException("Invalid Elian bounds.");
        return new Bounds((minimum + maximum) * 0.5f, maximum - minimum);
    }
    private static bool Contains(Bounds bounds, Vector3 position)
    {
        // Grows the size by 0.0001, moving each face out by 0.00005, so points on the boundary
        // pass despite rounding.
        bounds.Expand(0.0001f);
        return bounds.Contains(position);
    }
    /// <summary>
    /// Skips properties the cloned shader lacks instead of failing.
    /// </summary>
    private static void Set(Material material, string property, float value)
    {
        if (material.HasProperty(property)) material.SetFloat(property, value);
    }
    /// <summary>
    /// One joint: Parent is -1 for the root, and Bind must invert the rest world matrix
    /// (ValidateHierarchy checks this).
    /// </summary>
    internal sealed class Node { internal string Name = ""; internal int Parent; internal Vector3 Position, Scale; internal Quaternion Rotation; internal Matrix4x4 Bind; }
    /// <summary>
    /// One animation channel: Property 0 is translation, 1 rotation and 2 scale. Values holds 3 or
    /// 4 floats per entry in Times.
    /// </summary>
    internal sealed class Track { internal int Joint, Property; internal bool Step; internal float[] Times = Array.Empty<float>(); internal float[] Values = Array.Empty<float>(); }
    /// <summary>
    /// Channels holds joint*3+property keys so a clip cannot repeat a channel.
    /// </summary>
    internal sealed class Clip { internal string Name = ""; internal float Seconds; internal bool Loop; internal Track[] Tracks = Array.Empty<Track>(); internal readonly HashSet<int> Channels = new(); }
    /// <summary>
    /// Shared data passed to every ElianNpcAnimation. Mesh and Materials stay empty in headless
    /// mode.
    /// </summary>
    internal sealed class Model
    {
        internal Mesh? Mesh;
        internal readonly Node[] Nodes = new Node[JointCount];
        internal readonly Dictionary<string, Clip> Clips = new(StringComparer.Ordinal);
        internal Material[] Materials = Array.Empty<Material>();
    }
    /// <summary>
    /// Material settings read from the stream; Image is a map index or -1.
    /// </summary>
    private sealed class MaterialDefinition
    {
        internal string Name = "";
        internal Color Color;
        internal float Metallic, Roughness;
        internal bool TwoSided;
        internal int Image;
    }
    private sealed class ImageDefinition { internal string Name = "", Hash = ""; internal int Width, Height; }
    /// <summary>
    /// Cursor for the part being read: Offset is its first vertex in the shared list, and the *Read
    /// fields say where the next batch starts.
    /// </summary>
    private sealed class Part { internal bool FitHood; internal int Material, Offset, Vertices, Indices, VerticesRead, IndicesRead; }
    /// <summary>
    /// Vertex data for all parts, with lists sized ahead to the full vertex count, and one index
    /// list per material (one submesh each).
    /// </summary>
    private sealed class Geometry
    {
        internal readonly List<Vector3> Positions = new(VertexCount), Normals = new(VertexCount);
        internal readonly List<Vector2> Uv = new(VertexCount);
        internal readonly List<BoneWeight> Weights = new(VertexCount);
        internal readonly List<int>[] Submeshes = new List<int>[MaterialCount];
        internal Geometry() { for (int index = 0; index < Submeshes.Length; index++) Submeshes[index] = new List<int>(); }
    }
}
