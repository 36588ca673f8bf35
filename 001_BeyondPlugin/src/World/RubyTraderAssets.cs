/*
 * Loads the Ruby trader's mesh groups and atlas textures from embedded resources, checks them
 * against fixed counts and bounds, and builds the render materials one small step per call.
 * Preparation() lists the steps in order, and PrepareStep runs the next one each time it is called
 * until the sequence ends and Ready is set. The gzip reader, the current Part and the pixel
 * buffers carry state from one step to the next. Every created Unity object goes into one owned
 * list, which Release destroys on failure or disposal. Attach then puts the finished meshes and
 * materials under a new root object, and a small interactable sends local-player use to the trader
 * interaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

/// <summary>
/// Prepares and owns the Ruby trader ensemble's meshes, textures and materials in bounded steps,
/// then attaches the static ensemble beneath a refuge.
/// </summary>
internal sealed class RubyTraderAssets : IDisposable
{
    public RubyTraderAssets()
    {
    }

    /// <summary>
    /// The atlas is 512 pixels square and split into 85-pixel tiles, six per row, so tile number =
    /// row * 6 + column. Pixels and TextureLength are 512 * 512, and EyeCount is 85 * 85, the size
    /// of one tile.
    /// </summary>
    private const int Size = 512;
    private const int Tile = 85;
    private const int Columns = 6;
    private const int Pixels = 262144;
    private const int TextureLength = 262144;
    private const int EyeCount = 7225;
    /// <summary>
    /// Vertices and Indices are the sums of VertexCounts and IndexCounts (25996 + 1780 + 5191 +
    /// 10377 = 43344). EyeIndices is (40 + 116) * 3 and HairIndices is 10150 * 3, matching the
    /// triangle counts UploadPart checks.
    /// </summary>
    private const int Vertices = 43344;
    private const int Indices = 135228;
    private const int EyeIndices = 468;
    private const int HairTriangles = 10150;
    private const int HairIndices = 30450;
    private const int HairTextureTop = 0;
    private const int HairTextureColumn = 2;

    /// <summary>
    /// Indexed by group in stream order. Names, VertexCounts, IndexCounts and PartBounds must stay
    /// aligned, because BeginPart checks each incoming group against the entries at its position.
    /// </summary>
    private static readonly string[] Names = { "character", "chair", "desk", "wares" };
    private static readonly int[] VertexCounts = { 25996, 1780, 5191, 10377 };
    private static readonly int[] IndexCounts = { 112386, 4344, 6720, 11778 };
    /// <summary>
    /// Each bound is built from min and max corners. For example, EnsembleBounds has centre (0,
    /// 0.8063, 0) and size (1.98, 1.6127, 2.0625).
    /// </summary>
    internal static readonly Bounds EnsembleBounds = From(new Vector3(-0.9900001f, 0f, -1.0312555f), new Vector3(0.9900001f, 1.6126931f, 1.0312555f));
    internal static readonly Bounds BodyBounds = From(new Vector3(-0.4156061f, 0.0085002f, -0.9708469f), new Vector3(0.4515241f, 1.5490853f, 0.4302127f));
    internal static readonly Bounds ChairBounds = From(new Vector3(-0.405f, 0f, -1.0312555f), new Vector3(0.405f, 1.6126931f, -0.2562446f));
    internal static readonly Bounds DeskBounds = From(new Vector3(-0.9900001f, 0.0126931f, 0.1912872f), new Vector3(0.9900001f, 0.9451931f, 1.0312555f));
    private static readonly Bounds WaresBounds = From(new Vector3(-0.765f, 0.9476931f, 0.3351449f), new Vector3(0.9855f, 1.3391392f, 0.9691805f));
    internal static readonly Vector3 CustomerReference = new(0f, 0.9451931f, 1.3312554f);
    internal static readonly Vector3 VisualAim = new(0.017959f, 1.3990853f, -0.2703171f);
    /// <summary>
    /// Static initializers run in the order they are written, so this array must stay below the
    /// four bounds it copies, or it would hold default bounds.
    /// </summary>
    private static readonly Bounds[] PartBounds = { BodyBounds, ChairBounds, DeskBounds, WaresBounds };

    /// <summary>
    /// Compared with the 32 hash bytes in the mesh header, written as uppercase hex with the dashes
    /// removed.
    /// </summary>
    private const string SourceHash = "02EE8EFCA3395816F8E9253E8D4F9AE3D753539B988406FB32CE6B190C44DEFC";
    /// <summary>
    /// Every mesh, texture and material created here is added to this list as soon as it exists, so
    /// Release can destroy partial results after a failed step.
    /// </summary>
    private readonly List<UnityEngine.Object> _owned = new();
    private readonly Mesh[] _meshes = new Mesh[4];
    /// <summary>
    /// The live enumerator over Preparation(). It is null before the first step and again after the
    /// sequence ends.
    /// </summary>
    private IEnumerator<Action>? _steps;
    private BinaryReader? _reader;
    private Part? _part;
    private Material? _material;
    private Material? _eyeMaterial;
    private Material? _hairMaterial;
    private Texture2D? _color;
    private Texture2D? _orm;
    private Texture2D? _emission;
    private Texture2D? _eyeEmission;
    private Texture2D? _metal;
    private Texture2D? _occlusion;
    private Color32[]? _ormPixels;
    private Color32[]? _metalPixels;
    private Color32[]? _aoPixels;
    private Color32[]? _eyeBasePixels;
    private Color32[]? _eyeEmissionPixels;
    private int _eyePacked;

    private int _packed;
    private bool _failed;
    private bool _disposed;

    internal bool Ready { get; private set; }

    /// <summary>
    /// Runs at most one preparation step per call, so the caller must keep calling until Ready is
    /// true. Once a step throws, all owned assets are released and every later call throws, so this
    /// instance cannot be reused. Headless servers skip all asset work and become Ready at once.
    /// </summary>
    internal void PrepareStep()
    {
        if (_disposed || _failed) throw new InvalidOperationException("Ruby preparation was disposed or failed; rebuild the owned refuge before retrying.");
        if (Ready) return;
        if (ServerPresentation.Headless)
        {
            Ready = true;
            return;
        }

        try
        {
            // The step that finds the enumerator exhausted does no work itself. It only disposes
            // the enumerator and sets Ready, so a full preparation needs one call more than the
            // number of yielded steps.
            _steps ??= Preparation().GetEnumerator();
            if (_steps.MoveNext()) _steps.Current();
            else
            {
                _steps.Dispose();
                _steps = null;
                Ready = true;
            }
        }
        catch
        {
            Release();
            _failed = true;
            throw;
        }
    }

    /// <summary>
    /// Each yielded action is one bounded slice of work. The order is required: groups are read in
    /// the order they appear in the stream, and eye emission needs the base colour and emission
    /// maps to still be readable. Material needs every texture built before it.
    /// </summary>
    private IEnumerable<Action> Preparation()
    {
        yield return BeginMesh;
        for (var group = 0; group < Names.Length; group++)
        {
            // A for-loop variable is shared by all iterations, so the lambda captures this copy.
            // Capturing group directly would make BeginPart see the final value.
            var index = group;
            yield return () => BeginPart(index);
            while (_part!.VerticesRead < _part.Positions.Length) yield return ReadVertices;
            while (_part.IndicesRead < _part.Triangles.Length) yield return ReadIndices;
            // Only the character group is split into body, eye and hair sub-meshes. The other
            // groups keep a single triangle list.
            if (index == 0) while (_part.PartitionedIndices < _part.Triangles.Length) yield return PartitionCharacterMaterials;
            yield return UploadPart;
        }

        yield return FinishMesh;
        yield return () => _color = Texture("BaseColor", false, true);
        yield return () => _orm = Texture("ORM", true);
        yield return BeginPacking;
        while (_packed < TextureLength) yield return PackPixels;
        yield return () => _metal = PackedTexture("metallic and smoothness", _metalPixels!);
        yield return () => _occlusion = PackedTexture("occlusion", _aoPixels!);
        yield return FinishPacking;
        yield return () => _emission = Texture("Emission", false, true);
        yield return BeginEyeEmission;
        while (_eyePacked < EyeCount) yield return PackEyeEmission;
        yield return UploadEyeEmission;
        yield return Material;
    }


    private static Bounds From(Vector3 minimum, Vector3 maximum)
    {
        return new Bounds((minimum + maximum) * 0.5f, maximum - minimum);
    }

    private void BeginMesh()
    {
        var resource = Resource("Ensemble");
        // The compressed resource must be seekable and between 1 byte and 3 MiB, checked before
        // any decompression.
        if (!resource.CanSeek || resource.Length is < 1 or > 3_145_728)
        {
            resource.Dispose();
            throw new InvalidDataException("Ruby mesh resource exceeds its approved compressed bound.");
        }
        // The reader owns the gzip stream, which owns the resource. Disposing _reader later closes
        // all three, so the resource is disposed here only if building the reader fails.
        try { _reader = new BinaryReader(new GZipStream(resource, CompressionMode.Decompress), System.Text.Encoding.UTF8); }
        catch { resource.Dispose(); throw; }
        // The header must be the 8-byte tag "BERB0001", the 32 hash bytes, a group count of 4 and
        // the total vertex and index counts. Any mismatch stops loading before any group is read.
        if (System.Text.Encoding.ASCII.GetString(Exact(_reader, 8)) != "BERB0001"
            || BitConverter.ToString(Exact(_reader, 32)).Replace("-", "") != SourceHash
            || _reader.ReadInt32() != 4
            || _reader.ReadInt32() != Vertices
            || _reader.ReadInt32() != Indices)
            throw new InvalidDataException("Ruby mesh differs from the approved static export/format.");
    }

    /// <summary>
    /// Reads one group header: a name of 1 to 16 ASCII bytes, its vertex and index counts, and its
    /// min and max corners. Each must match the entry for this position. The corners may differ
    /// from PartBounds by at most 0.001 units, since a squared distance of 1e-6 is a distance of
    /// 0.001.
    /// </summary>
    private void BeginPart(int index)
    {
        var reader = _reader!;
        var nameLength = reader.ReadByte();
        if (nameLength is < 1 or > 16
            || System.Text.Encoding.ASCII.GetString(Exact(reader, nameLength)) != Names[index]
            || reader.ReadInt32() != VertexCounts[index]
            || reader.ReadInt32() != IndexCounts[index])
            throw new InvalidDataException("Ruby group identity or counts differ from the approved export.");
        var minimum = Vector(reader);
        var maximum = Vector(reader);
        var expected = PartBounds[index];
        if ((minimum - expected.min).sqrMagnitude > 0.000001f || (maximum - expected.max).sqrMagnitude > 0.000001f) throw new InvalidDataException("Ruby mesh header bounds differ from its authored collision contract.");
        _part = new Part(index);
    }

    /// <summary>
    /// Reads up to 1024 vertices per step. Each vertex is eight floats: position, normal and UV.
    /// Every float must be finite, normals must have a squared length between 0.9 and 1.1, and UVs
    /// must lie within [0,1]. The running Min and Max are later checked against the header bounds.
    /// </summary>
    private void ReadVertices()
    {
        var part = _part!;
        var reader = _reader!;
        var end = Math.Min(part.Positions.Length, part.VerticesRead + 1024);
        for (var i = part.VerticesRead; i < end; i++)
        {
            var position = Vector(reader);
            var normal = Vector(reader);
            var uv = new Vector2(Float(reader), Float(reader));
            var squaredLength = normal.sqrMagnitude;
            if (squaredLength is < 0.9f or > 1.1f || uv.x is < 0 or > 1 || uv.y is < 0 or > 1)
                throw new InvalidDataException("Ruby normal or atlas coordinates are invalid.");
            part.Min = Vector3.Min(part.Min, position);
            part.Max = Vector3.Max(part.Max, position);
            part.Positions[i] = position;
            part.Normals[i] = normal;
            part.Uv[i] = uv;
            // Vertex colours are always white.
            part.Colors[i] = new Color32(255, 255, 255, 255);
        }
        part.VerticesRead = end;
    }

    /// <summary>
    /// Reads up to 4096 indices per step. Each index counts within this group's own vertex array,
    /// so it must be below this group's vertex count, not the ensemble total.
    /// </summary>
    private void ReadIndices()
    {
        var part = _part!;
        var reader = _reader!;
        var end = Math.Min(part.Triangles.Length, part.IndicesRead + 4096);
        for (var i = part.IndicesRead; i < end; i++)
        {
            var index = reader.ReadInt32();
            if (index < 0 || index >= part.Positions.Length)
                throw new InvalidDataException("Ruby triangle references an absent vertex.");
            part.Triangles[i] = index;
        }
        part.IndicesRead = end;
    }

    private void UploadPart()
    {
        var part = _part!;
        var expectedBounds = PartBounds[part.Index];
        // The bounds collected from the actual vertices must also match the declared bounds within
        // 0.001 units, so a header that agrees with the table cannot hide different geometry.
        if ((part.Min - expectedBounds.min).sqrMagnitude > 0.000001f || (part.Max - expectedBounds.max).sqrMagnitude > 0.000001f) throw new InvalidDataException("Ruby actual mesh bounds differ from the approved ensemble.");
        // 16-bit indices are enough because the largest group has 25996 vertices, below 65536.
        var mesh = new Mesh
        {
            name = "Beyond Ruby " + Names[part.Index],
            indexFormat = IndexFormat.UInt16
        };
        _owned.Add(mesh);
        mesh.vertices = part.Positions;
        mesh.normals = part.Normals;
        mesh.uv = part.Uv;
        mesh.colors32 = part.Colors;
        // Atlas tiles are 85px; the iris (tile 13) and pattern (tile 15) eye tiles lie in row 2.
        if (part.Index == 0)
        {
            // The partition must produce exactly 40 iris triangles, 116 pattern triangles and
            // 10150 hair triangles. Body, eye and hair indices must together add up to the whole
            // index list, so no triangle is dropped or duplicated.
            if (part.IrisTriangles != 40 || part.PatternTriangles != 116 || part.EyeTriangles.Count != EyeIndices || part.HairTriangleCount != HairTriangles || part.HairTriangles.Count != HairIndices || part.BodyTriangles.Count + part.EyeTriangles.Count + part.HairTriangles.Count != part.Triangles.Length)
                throw new InvalidDataException("Ruby eye/hair tiles differ from the approved character material roles.");
            // Sub-mesh order is body, eye, hair. Attach assigns its three materials in this same
            // order.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(part.BodyTriangles, 0);
            mesh.SetTriangles(part.EyeTriangles, 1);
            mesh.SetTriangles(part.HairTriangles, 2);
        }
        else mesh.SetTriangles(part.Triangles, 0);
        // The authored bounds are set explicitly rather than recalculated from the vertices.
        mesh.bounds = expectedBounds;
        // Passing true frees the CPU-side copy after upload, so these meshes can no longer be read
        // from script.
        mesh.UploadMeshData(true);
        _meshes[part.Index] = mesh;
        _part = null;
    }

    /// <summary>
    /// Sorts up to 3072 indices (1024 triangles) per step. 3072 is a multiple of three and the
    /// character index count (112386) is too, so a slice never splits a triangle. A triangle counts
    /// as eye if any corner lies in an eye tile; then all three corners must be in the same eye
    /// tile. Hair triangles must have all three corners in the hair tile and must not also be eye
    /// triangles.
    /// </summary>
    private void PartitionCharacterMaterials()
    {
        var part = _part!;
        var end = Math.Min(part.Triangles.Length, part.PartitionedIndices + 3072);
        for (var i = part.PartitionedIndices; i < end; i += 3)
        {
            var a = part.Triangles[i];
            var b = part.Triangles[i + 1];
            var c = part.Triangles[i + 2];
            var eyeTileA = EyeTile(part.Uv[a]);
            var eyeTileB = EyeTile(part.Uv[b]);
            var eyeTileC = EyeTile(part.Uv[c]);
            var eye = eyeTileA >= 0 || eyeTileB >= 0 || eyeTileC >= 0;
            if (eye && (eyeTileA < 0 || eyeTileA != eyeTileB || eyeTileA != eyeTileC))
                throw new InvalidDataException("Ruby character triangle crosses its original eye material tiles.");
            var hair = IsHairPoint(part.Uv[a]) || IsHairPoint(part.Uv[b]) || IsHairPoint(part.Uv[c]);
            if (hair && (!IsHairPoint(part.Uv[a]) || !IsHairPoint(part.Uv[b]) || !IsHairPoint(part.Uv[c]) || eye))
                throw new InvalidDataException("Ruby character triangle crosses its original hair material tile.");
            var destination = eye ? part.EyeTriangles : hair ? part.HairTriangles : part.BodyTriangles;
            destination.Add(a);
            destination.Add(b);
            destination.Add(c);
            // Because all three corners of an eye triangle share a tile, the tile of the first
            // corner is enough to count iris (13) versus pattern (15).
            if (eyeTileA == 13) part.IrisTriangles++;
            else if (eyeTileA == 15) part.PatternTriangles++;
            if (hair) part.HairTriangleCount++;
        }
        part.PartitionedIndices = end;
    }

    /// <summary>
    /// Converts a UV to its tile. For example, uv (0.25, 0.4) gives column (int)(128 / 85) = 1 and
    /// row (int)(204.8 / 85) = 2, so tile 2 * 6 + 1 = 13. Only tiles 13 and 15 return a number; any
    /// other tile returns -1.
    /// </summary>
    private static int EyeTile(Vector2 uv)
    {
        var column = (int)(uv.x * Size / Tile);
        var row = (int)(uv.y * Size / Tile);
        return row == 2 && (column is 1 or 3) ? row * Columns + column : -1;
    }

    /// <summary>
    /// True only inside tile row 0, column 2, which is UV x from 170/512 up to but not including
    /// 255/512, near the bottom of the atlas.
    /// </summary>
    private static bool IsHairPoint(Vector2 uv)
    {
        return (int)(uv.y * Size / Tile) == HairTextureTop && (int)(uv.x * Size / Tile) == HairTextureColumn;
    }

    private void FinishMesh()
    {
        // Reads the gzip stream directly, so any decompressed byte left after the last group
        // counts as unexpected trailing data.
        if (_reader!.BaseStream.ReadByte() != -1)
            throw new InvalidDataException("Trailing Ruby mesh data; original resource must be rebuilt.");
        _reader.Dispose();
        _reader = null;
    }

    /// <summary>
    /// The PNG must be 1 byte to 1 MiB and decode to 512 by 512. LoadImage resizes the 2 by 2
    /// placeholder. ORM and textures requested as readable keep their CPU pixels for the packing
    /// steps; all others are made non-readable at once. The texture is owned before decoding, so a
    /// failed decode is still cleaned up.
    /// </summary>
    private Texture2D Texture(string map, bool linear, bool readable = false)
    {
        using var stream = Resource(map + ".png");
        if (!stream.CanSeek || stream.Length is < 1 or > 1_048_576)
            throw new InvalidDataException("Ruby atlas exceeds its approved bound.");
        using var png = new MemoryStream();
        stream.CopyTo(png);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear) { name = "Beyond Ruby " + map, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        _owned.Add(texture);
        if (!ImageConversion.LoadImage(texture, png.ToArray(), map != "ORM" && !readable) || texture.width != Size || texture.height != Size)
            throw new InvalidDataException("Ruby requires the verified 512px atlas maps.");
        return texture;
    }

    // Eye emission map: the original emission with one eye tile replaced by the base colour.
    private void BeginEyeEmission()
    {
        _eyeBasePixels = _color!.GetPixels32();
        _eyeEmissionPixels = _emission!.GetPixels32();
        _eyePacked = 0;
        if (_eyeBasePixels.Length != Pixels || _eyeEmissionPixels.Length != Pixels)
            throw new InvalidDataException("Ruby eye-emission source maps differ from the approved atlas dimensions.");
    }

    /// <summary>
    /// Copies one 85 by 85 tile, up to 4096 pixels per step, from base colour into the emission
    /// copy. The tile starts at pixel row 170 and column 255, which is tile row 2, column 3, the
    /// tile EyeTile numbers 15. For example, index 86 maps to (170 + 1) * 512 + 255 + 1 = 87808.
    /// </summary>
    private void PackEyeEmission()
    {
        var end = Math.Min(EyeCount, _eyePacked + 4096);
        for (var index = _eyePacked; index < end; index++)
        {
            var pixel = (170 + index / 85) * Size + 255 + index % 85;
            _eyeEmissionPixels![pixel] = _eyeBasePixels![pixel];
        }
        _eyePacked = end;
    }

    private void UploadEyeEmission()
    {
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false) { name = "Beyond Ruby inner-eye emission only", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        _owned.Add(texture);
        texture.SetPixels32(_eyeEmissionPixels);
        // Uploading with makeNoLongerReadable = true drops the CPU pixels. Base colour and
        // emission are uploaded the same way next, because the eye copy was their last reader.
        texture.Apply(false, true);
        _eyeEmission = texture;
        _color!.Apply(false, true);
        _emission!.Apply(false, true);
        _eyeBasePixels = null;
        _eyeEmissionPixels = null;
    }

    /// <summary>
    /// ORM must be readable here, and Texture kept its pixels for that reason. The metal and
    /// occlusion buffers match its length.
    /// </summary>
    private void BeginPacking()
    {
        _ormPixels = _orm!.GetPixels32();
        if (_ormPixels.Length != Pixels) throw new InvalidDataException("Ruby ORM pixel count differs from the verified atlas.");
        _metalPixels = new Color32[_ormPixels.Length];
        _aoPixels = new Color32[_ormPixels.Length];
        _packed = 0;
    }

    /// <summary>
    /// Repacks up to 8192 pixels per step. The metal map takes ORM blue in red and 255 minus ORM
    /// green in alpha. For example, ORM (200, 64, 255) becomes metal (255, 0, 0, 191) and occlusion
    /// (200, 200, 200, 255).
    /// </summary>
    private void PackPixels()
    {
        var end = Math.Min(TextureLength, _packed + 8192);
        for (var i = _packed; i < end; i++)
        {
            var o = _ormPixels![i];
            _metalPixels![i] = new Color32(o.b, 0, 0, (byte)(255 - o.g));
            // Separate grayscale AO texture built from the ORM red channel.
            _aoPixels![i] = new Color32(o.r, o.r, o.r, 255);
        }
        _packed = end;
    }

    private Texture2D PackedTexture(string name, Color32[] pixels)
    {
        // Created as a linear texture, like the ORM source, and made non-readable after upload.
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true) { name = "Beyond Ruby " + name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        _owned.Add(texture);
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    private void FinishPacking()
    {
        _ormPixels = null;
        _metalPixels = null;
        _aoPixels = null;
        // The packed ORM source is no longer needed.
        if (_orm != null)
        {
            // The ORM texture is removed from the owned list before being destroyed, so Release
            // does not try to destroy it again.
            _owned.Remove(_orm);
            UnityEngine.Object.Destroy(_orm);
            _orm = null;
        }
    }

    /// <summary>
    /// Copies the first opaque Haldor material (render queue below 2500) that has main,
    /// metallic-gloss and emission texture slots, then turns it into an opaque, two-sided material
    /// using this atlas. Properties the shader lacks are skipped. Eye and hair materials are clones
    /// of the finished main material, so they inherit every setting made before them.
    /// </summary>
    private void Material()
    {
        // Clone the native shader already loaded for the stock trader.
        var haldor = PrefabManager.Instance.GetPrefab("Haldor");
        if (haldor == null) throw new InvalidOperationException("Ruby requires the registered native trader's render material.");
        var source = haldor.GetComponentsInChildren<Renderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .FirstOrDefault(material => material != null
                && material.shader != null
                && material.renderQueue < 2500
                && material.HasProperty("_MainTex")
                && material.HasProperty("_MetallicGlossMap")
                && material.HasProperty("_EmissionMap"))
            ?? throw new InvalidOperationException("Ruby requires a loaded native opaque atlas-compatible material; no shader substitute is generated.");
        var material = new Material(source)
        {
            name = "Beyond Ruby original atlas",
            mainTexture = _color,
            mainTextureScale = Vector2.one,
            mainTextureOffset = Vector2.zero,
            enableInstancing = true,
            renderQueue = (int)RenderQueue.Geometry
        };
        _owned.Add(material);
        NativeScenery.DryRefugeMaterial(material);
        foreach (var transparency in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON",
            "_ADDSNOW_ON", "_ADDRAIN_ON", "_NORMALMAP", "_USESTYLES_ON", "_TRIPLANARMAP_ON" })
            material.DisableKeyword(transparency);
        foreach (var property in new[] { "_BumpMap", "_StyleTex", "_StyleMask" })
            if (material.HasProperty(property)) material.SetTexture(property, null);
        Set(material, "_UseStyles", 0);
        Set(material, "_BumpScale", 0);
        Set(material, "_TriplanarMap", 0);
        Set(material, "_Mode", 0);
        Set(material, "_SrcBlend", (float)BlendMode.One);
        Set(material, "_DstBlend", (float)BlendMode.Zero);
        Set(material, "_ZWrite", 1);
        Set(material, "_Cull", (float)CullMode.Off);
        Set(material, "_TwoSidedNormals", 1);
        if (material.HasProperty("_TwoSidedNormals")) material.EnableKeyword("_TWOSIDEDNORMALS_ON");
        Set(material, "_Metallic", 1);
        Set(material, "_Glossiness", 1);
        Set(material, "_GlossMapScale", 1);
        Set(material, "_UseGlossmap", 1);
        if (material.HasProperty("_UseGlossmap")) material.EnableKeyword("_USEGLOSSMAP_ON");
        Set(material, "_OcclusionStrength", 1);
        foreach (var property in new[] { "_Color", "_MetalColor" })
            if (material.HasProperty(property)) material.SetColor(property, Color.white);
        Map(material, "_MetallicGlossMap", _metal!, "_METALLICGLOSSMAP");
        Map(material, "_OcclusionMap", _occlusion!);
        Map(material, "_EmissionMap", _emission!, "_EMISSION");
        // Main emission uses the original emission map at four times white.
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.white * 4);
        material.SetOverrideTag("RenderType", "Opaque");
        _material = material;
        // When the shader has no emission colour, the eye slot reuses the main material.
        _eyeMaterial = material;
        if (material.HasProperty("_EmissionColor"))
        {
            var eye = new Material(material) { name = "Beyond Ruby eyes only" };
            _owned.Add(eye);
            Map(eye, "_EmissionMap", _eyeEmission!, "_EMISSION");
            // Eye emission ends up at 4 * 2 = 8 times white, and only the copied eye tile differs
            // from the main emission map.
            eye.SetColor("_EmissionColor", material.GetColor("_EmissionColor") * 2f);
            _eyeMaterial = eye;
        }
        else UnityEngine.Debug.LogWarning("Beyond Ruby eye glow keeps its original appearance: the native material has no emission-color control.");
        var hair = new Material(material) { name = "Beyond Ruby hair only" };
        _owned.Add(hair);
        // A red value above 1 makes the hair tint red while green and blue are reduced.
        if (hair.HasProperty("_Color")) hair.SetColor("_Color", new Color(1.20f, 0.35f, 0.40f, 1f));
        if (hair.HasProperty("_EmissionColor"))
        {
            // The colour atlas with a dark red tint supplies the hair's glow.
            Map(hair, "_EmissionMap", _color!, "_EMISSION");
            hair.SetColor("_EmissionColor", new Color(1f, 0.06f, 0.03f, 1f));
        }
        else UnityEngine.Debug.LogWarning("Beyond Ruby hair uses only its deeper red tint: the native material has no emission-color control.");
        _hairMaterial = hair;
        UnityEngine.Debug.Log($"Beyond Ruby prepared:{Indices / 3} static triangles, four groups,512px original atlas; native donor shader={source.shader.name}.");
    }


    /// <summary>
    /// Always creates a root object under the parent at the given position and rotation. On
    /// headless servers the root stays empty. The meshes and materials are shared, not copied, so
    /// they stay owned by this instance, and disposing it destroys assets still used by attached
    /// renderers. If building a child fails, the whole root is destroyed.
    /// </summary>
    internal GameObject Attach(Transform parent, Vector3 position, Quaternion rotation)
    {
        if (!Ready || _disposed || _failed) throw new InvalidOperationException("Ruby must finish queued preparation before refuge construction.");
        var ensemble = new GameObject("Beyond Ruby trader ensemble");
        ensemble.transform.SetParent(parent, false);
        ensemble.transform.SetPositionAndRotation(position, rotation);
        ensemble.transform.localScale = Vector3.one;
        if (ServerPresentation.Headless) return ensemble;
        try
        {
            for (var index = 0; index < Names.Length; index++)
            {
                if (_meshes[index] == null || _material == null || (index == 0 && (_eyeMaterial == null || _hairMaterial == null)))
                    throw new InvalidOperationException("Ruby's owned render assets are incomplete.");
                var node = new GameObject("Ruby " + Names[index]);
                node.transform.SetParent(ensemble.transform, false);
                node.AddComponent<MeshFilter>().sharedMesh = _meshes[index];
                var renderer = node.AddComponent<MeshRenderer>();
                // The character's three materials must follow its sub-mesh order: body, eye, hair.
                if (index == 0) renderer.sharedMaterials = new[] { _material, _eyeMaterial!, _hairMaterial! };
                else renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            return ensemble;
        }
        catch
        {
            UnityEngine.Object.Destroy(ensemble);
            throw;
        }
    }

    /// <summary>
    /// If the property is missing, the texture, scale, offset and keyword are all skipped.
    /// </summary>
    private static void Map(Material material, string property, Texture texture, string keyword = "")
    {
        if (!material.HasProperty(property)) return;
        material.SetTexture(property, texture);
        material.SetTextureScale(property, Vector2.one);
        material.SetTextureOffset(property, Vector2.zero);
        if (keyword.Length > 0) material.EnableKeyword(keyword);
    }

    private static void Set(Material material, string property, float value)
    {
        if (material.HasProperty(property)) material.SetFloat(property, value);
    }

    /// <summary>
    /// Resources are looked up under the "Beyond.Ruby." prefix in this assembly. A missing resource
    /// throws rather than returning null.
    /// </summary>
    private static Stream Resource(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("Beyond.Ruby." + name)
            ?? throw new InvalidDataException("Missing approved Ruby runtime resource: " + name);
    }

    private static float Float(BinaryReader reader)
    {
        var value = reader.ReadSingle();
        if (!float.IsFinite(value)) throw new InvalidDataException("Nonfinite Ruby geometry.");
        return value;
    }

    private static Vector3 Vector(BinaryReader reader)
    {
        return new Vector3(Float(reader), Float(reader), Float(reader));
    }

    /// <summary>
    /// Throws when the stream ends before count bytes could be read, instead of returning a short
    /// array.
    /// </summary>
    private static byte[] Exact(BinaryReader reader, int count)
    {
        var bytes = reader.ReadBytes(count);
        if (bytes.Length != count) throw new EndOfStreamException("Interrupted Ruby mesh data.");
        return bytes;
    }

    /// <summary>
    /// Destroys every owned Unity object and resets all working state, including Ready. Callers
    /// must set _failed or _disposed themselves afterwards.
    /// </summary>
    private void Release()
    {
        _steps?.Dispose();
        _steps = null;
        _reader?.Dispose();
        _reader = null;
        _part = null;
        foreach (var item in _owned) if (item != null) UnityEngine.Object.Destroy(item);
        _owned.Clear();
        Array.Clear(_meshes, 0, _meshes.Length);
        _material = null;
        _eyeMaterial = null;
        _hairMaterial = null;
        _color = null;
        _orm = null;
        _emission = null;
        _eyeEmission = null;
        _metal = null;
        _occlusion = null;
        _eyeBasePixels = null;
        _eyeEmissionPixels = null;
        _eyePacked = 0;
        _ormPixels = null;
        _metalPixels = null;
        _aoPixels = null;
        Ready = false;
    }

    /// <summary>
    /// Safe to call more than once; only the first call releases anything.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        Release();
        _disposed = true;
    }

    /// <summary>
    /// Working buffers for the group being read, sized from VertexCounts and IndexCounts. The three
    /// counters let the read and partition steps continue where the previous step stopped.
    /// </summary>
    private sealed class Part
    {
        internal readonly int Index;
        internal readonly Vector3[] Positions;
        internal readonly Vector3[] Normals;
        internal readonly Vector2[] Uv;
        internal readonly Color32[] Colors;
        internal readonly int[] Triangles;
        internal int VerticesRead;
        internal int IndicesRead;
        internal int PartitionedIndices;
        internal int IrisTriangles;
        internal int PatternTriangles;
        internal int HairTriangleCount;
        /// <summary>
        /// These lists are allocated only for the character group (index 0). In the other groups
        /// they stay null and are never touched.
        /// </summary>
        internal readonly List<int> BodyTriangles = null!;
        internal readonly List<int> EyeTriangles = null!;
        internal readonly List<int> HairTriangles = null!;
        /// <summary>
        /// Min and Max start at opposite infinities, so the first vertex read replaces both.
        /// </summary>
        internal Vector3 Min = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        internal Vector3 Max = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

        internal Part(int index)
        {
            Index = index;
            Positions = new Vector3[VertexCounts[index]];
            Normals = new Vector3[Positions.Length];
            Uv = new Vector2[Positions.Length];
            Colors = new Color32[Positions.Length];
            Triangles = new int[IndexCounts[index]];
            if (index == 0)
            {
                // Body capacity is the character index count minus eye and hair indices: 112386 -
                // 468 - 30450 = 81468.
                BodyTriangles = new List<int>(IndexCounts[0] - EyeIndices - HairIndices);
                EyeTriangles = new List<int>(EyeIndices);
                HairTriangles = new List<int>(HairIndices);
            }
        }
    }
}

/// <summary>
/// Lets the local player open the trader by hovering over it and pressing use.
/// </summary>
internal sealed class RubyTraderInteractable : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => L.Text("Ruby");

    public string GetHoverText()
    {
        return Localization.instance.Localize(L.Text("Ruby\n[<color=yellow><b>$KEY_Use</b></color>] Trade"));
    }

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid? user, bool hold, bool alt)
    {
        // Hold and use by anyone but the local player are ignored. Otherwise use returns true even
        // when no runtime is available.
        if (hold || user != Player.m_localPlayer) return false;
        BeyondPlugin.Instance?.Runtime?.Interact(InteractionKind.Trader);
        return true;
    }

    public bool UseItem(Humanoid? user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// The scenery material limit error, with a fixed message that points to the log for details.
/// </summary>
internal sealed class SceneryMaterialLimitException : InvalidOperationException
{
    internal SceneryMaterialLimitException()
        : base("Beyond scenery exceeded its material safety limit. See the log for details.")
    {
    }
}
