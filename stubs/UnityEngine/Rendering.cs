// Plain stand-in for the Unity engine (meshes, materials, textures, renderers, lights, cameras), written from this
// project's calls. The graphics device draws nothing: values are held and read back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private Color[] m_Colors = Array.Empty<Color>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }

        internal override Object CloneAsset()
        {
            var copy = new Mesh
            {
                m_Vertices = m_Vertices, m_Normals = m_Normals, m_Uv = m_Uv, m_Colors = m_Colors,
                m_SubMeshes = new List<int[]>(m_SubMeshes),
                boneWeights = boneWeights, bindposes = bindposes, indexFormat = indexFormat, bounds = bounds,
            };
            return copy;
        }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Color32[] colors32
        {
            get => Array.ConvertAll(m_Colors, c => (Color32)c);
            set => m_Colors = Array.ConvertAll(value ?? Array.Empty<Color32>(), c => (Color)c);
        }
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => m_Vertices.Length;

        // All sub-meshes' indices together.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // Unlike Unity, which rejects indices that point past the vertex array and reports
                // an error, this stub stores any indices as given. Only RecalculateNormals later
                // skips such triangles.
                m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Uv = Array.Empty<Vector2>();
            m_Colors = Array.Empty<Color>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            boneWeights = Array.Empty<BoneWeight>();
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        /// <summary>
        /// Unity keeps UV channels 0 to 7. Here only channel 0 is stored, and UVs for any other
        /// channel are dropped without notice.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_Uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ConvertAll(c => (Color)c).ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        /// <summary>
        /// The descriptor's indexStart is ignored. In Unity, a sub-mesh is a range of the index
        /// buffer, but here each sub-mesh holds its own array. That array is set to indexCount
        /// zeros, so any triangles the sub-mesh had before are lost.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index >= subMeshCount) subMeshCount = index + 1;
            m_SubMeshes[index] = new int[desc.indexCount];
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>
        /// Unity computes tangents here. This stub holds no tangents at all, so the call does
        /// nothing.
        /// </summary>
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        /// <summary>
        /// Unity frees the CPU-side data of a non-readable mesh and refuses later reads of its
        /// vertices. Here isReadable only turns false, and every getter still returns the data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public enum MeshTopology { Triangles = 0 }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored. Each texture holds a single level of
        /// pixels, and its format never changes after construction.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_Pixels = (Color32[])m_Pixels?.Clone();
            return copy;
        }

        private static Texture2D s_White;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var white = new Color32[16];
                    Array.Fill(white, new Color32(255, 255, 255, 255));
                    s_White.SetPixels32(white);
                }
                return s_White;
            }
        }

        // Changes the size (as loading an image does); the pixels start blank.
        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            m_Pixels = null;
        }

        private Color32[] Pixels => m_Pixels ??= new Color32[Math.Max(0, width * height)];

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public void SetPixel(int x, int y, Color color) => Pixels[Index(x, y)] = color;
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public void SetPixels(Color[] colors)
        {
            Color32[] p = Pixels;
            for (int i = 0; i < p.Length && i < colors.Length; i++) p[i] = colors[i];
        }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0) return;
            byte[] bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)).ToArray();
            Color32[] p = Pixels;
            int stride = format == TextureFormat.RGB24 ? 3 : 4;
            for (int i = 0; i < p.Length && (i + 1) * stride <= bytes.Length; i++)
                p[i] = new Color32(bytes[i * stride], bytes[i * stride + 1], bytes[i * stride + 2], stride == 4 ? bytes[i * stride + 3] : (byte)255);
        }
        // Nothing is rendered, so the pixels read back are blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
        /// <summary>
        /// With makeNoLongerReadable set, Unity frees the pixel data and refuses further reads.
        /// Here the flag is ignored, and the pixels can still be read.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool LoadImage(byte[] data, bool markNonReadable = false) => ImageConversion.LoadImage(this, data, markNonReadable);
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);

        private int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Decodes the image (PNG, JPEG, ...) into the texture's size and RGBA pixels; rows run bottom-up, as the engine keeps them.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Unity's LoadImage can change the texture's format to suit the image. Here format is
            // fixed at construction and stays as it was. The markNonReadable argument is also
            // ignored.
            if (tex == null || data == null) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.SetPixels32(pixels);
            return true;
        }

        // A valid PNG (8-bit RGBA) of the texture's pixels.
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            var raw = new System.IO.MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = px[y * tex.width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var packed = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Fastest, true))
                raw.WriteTo(z);
            var png = new System.IO.MemoryStream();
            png.Write(PngSignature);
            var header = new byte[13];
            WriteBigEndian(header, 0, tex.width);
            WriteBigEndian(header, 4, tex.height);
            header[8] = 8; header[9] = 6;
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteBigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void WriteChunk(System.IO.Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBigEndian(len, 0, data.Length);
            s.Write(len);
            byte[] body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            data.CopyTo(body, 4);
            s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteBigEndian(len, 0, (int)~crc);
            s.Write(len);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Color> s_GlobalColors = new Dictionary<int, Color>();

        private Shader(string name) { this.name = name; }

        public bool isSupported => true;

        /// <summary>
        /// Unity returns null for a shader name it cannot find. Here every name gives a new Shader,
        /// so a null check after Find never fails. Two calls with the same name also give two
        /// distinct objects.
        /// </summary>
        public static Shader Find(string name) => new Shader(name);

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
        public static void SetGlobalColor(int nameID, Color value) => s_GlobalColors[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static Color GetGlobalColor(int nameID) => s_GlobalColors.TryGetValue(nameID, out Color c) ? c : default;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));

        // No shader source is compiled here, so a shader lists no properties.
        public int GetPropertyCount() => 0;
        public int FindPropertyIndex(string propertyName) => -1;
        public string GetPropertyName(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        public ShaderPropertyType GetPropertyType(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
    }

    // Holds the properties it is given; a property "exists" once it has been set.
    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; }

        internal override Object CloneAsset() => new Material(this);
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            foreach (var p in source.m_Properties) m_Properties[p.Key] = p.Value;
            m_Keywords.UnionWith(source.m_Keywords);
            foreach (var t in source.m_Tags) m_Tags[t.Key] = t.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords
        {
            get => new List<string>(m_Keywords).ToArray();
            set { m_Keywords.Clear(); m_Keywords.UnionWith(value); }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public bool HasProperty(string name) => m_Properties.ContainsKey(name);
        public void SetColor(string name, Color value) => m_Properties[name] = value;
        public Color GetColor(string name) => m_Properties.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => m_Properties[name] = value;
        public float GetFloat(string name) => m_Properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => m_Properties[name] = (float)value;
        public void SetInteger(string name, int value) => m_Properties[name] = (float)value;
        public void SetVector(string name, Vector4 value) => m_Properties[name] = value;
        public void SetTexture(string name, Texture value) => m_Properties[name] = value;
        public Texture GetTexture(string name) => m_Properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetTextureScale(string name, Vector2 value) => m_Properties[name + "_ST.scale"] = value;
        public Vector2 GetTextureScale(string name) => m_Properties.TryGetValue(name + "_ST.scale", out object v) ? (Vector2)v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_Properties[name + "_ST.offset"] = value;
        public Vector2 GetTextureOffset(string name) => m_Properties.TryGetValue(name + "_ST.offset", out object v) ? (Vector2)v : Vector2.zero;
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            foreach (var p in m_Properties) if (p.Value is Texture || p.Value == null) names.Add(p.Key);
            return names.ToArray();
        }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        /// <summary>
        /// searchFallbacks is ignored. Only tags set through SetOverrideTag are found here, whereas
        /// Unity also reads the tags declared in the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => m_Tags.TryGetValue(tag, out string v) ? v : defaultValue;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            foreach (var v in other.m_Values) m_Values[v.Key] = v.Value;
        }

        public void Clear() => m_Values.Clear();
        public void SetColor(string name, Color value) => m_Values[name] = value;
        /// <summary>
        /// Values set by ID are kept under a different key than values set by name. So GetColor
        /// with a name does not see a colour set through its PropertyToID number, unlike Unity,
        /// where both refer to the same property.
        /// </summary>
        public void SetColor(int nameID, Color value) => m_Values["#" + nameID] = value;
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => m_Values["#" + nameID] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values["#" + nameID] = value;
        public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) && v is Color c ? c : default;
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// This is always false in this stub, because no camera ever draws. In Unity it is true
        /// while any camera renders the object.
        /// </summary>
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        // The per-renderer copy the engine makes on first access.
        public Material material
        {
            get
            {
                Material m = sharedMaterial;
                // The copy is detected only by the name suffix " (Instance)". A shared material
                // whose name already ends that way is therefore returned as is, without copying.
                // Only element 0 of sharedMaterials is ever replaced.
                if (m != null && !m.name.EndsWith(" (Instance)"))
                {
                    m = new Material(m) { name = m.name + " (Instance)" };
                    sharedMaterial = m;
                }
                return m;
            }
            set => sharedMaterial = value;
        }

        public virtual Bounds bounds
        {
            get
            {
                // Bounds are always taken from a MeshFilter on the same object. A
                // SkinnedMeshRenderer without one therefore gets a zero-size box at its
                // transform's origin, not the bounds of its sharedMesh.
                MeshFilter f = GetComponent<MeshFilter>();
                Bounds local = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block ??= new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (m_Block != null) dest.CopyFrom(m_Block); else dest.Clear();
        }
    }

    public class MeshRenderer : Renderer { }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // No skinning runs: the baked mesh is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// In Unity, reading MeshFilter.mesh makes and assigns a per-filter copy of the shared
        /// mesh. Here it returns the shared mesh itself, so editing the result changes every user
        /// of that mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum LineTextureMode { Stretch }
    public enum LineAlignment { View }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();

        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions)
        {
            // Here a longer array grows positionCount to fit. In Unity, SetPositions leaves
            // positionCount unchanged, and only the first positionCount points are used. A shorter
            // array overwrites just its own length and keeps the points after it.
            if (positions.Length > m_Positions.Length) positionCount = positions.Length;
            Array.Copy(positions, m_Positions, positions.Length);
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public class SpriteRenderer : Renderer { }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// extrude and meshType are ignored, and border always stays zero. The pivot is stored in
        /// pixels, so a pivot of (0.5, 0.5) on a 64 by 32 rect becomes (32, 16).
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        // The camera tagged "MainCamera", if the host made one.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public void Render() { }

        // Perspective projection of a world point to pixels (z = distance in front of the camera).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            if (Mathf.Abs(local.z) < 1E-06f) return new Vector3(pixelWidth * 0.5f, pixelHeight * 0.5f, local.z);
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = local.x / local.z * f / aspect, y = local.y / local.z * f;
            return new Vector3((x + 1f) * 0.5f * pixelWidth, (y + 1f) * 0.5f * pixelHeight, local.z);
        }
    }

    public struct Plane
    {
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public static class GeometryUtility
    {
        // The six planes (left, right, bottom, top, near, far) of a camera's view, normals pointing inwards.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 pos = t.position, fwd = t.forward, right = t.right, up = t.up;
            float halfV = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * camera.aspect);
            planes[0] = new Plane(Quaternion.AngleAxis(-halfH * Mathf.Rad2Deg, up) * right, pos);
            planes[1] = new Plane(Quaternion.AngleAxis(halfH * Mathf.Rad2Deg, up) * -right, pos);
            planes[2] = new Plane(Quaternion.AngleAxis(halfV * Mathf.Rad2Deg, right) * up, pos);
            planes[3] = new Plane(Quaternion.AngleAxis(-halfV * Mathf.Rad2Deg, right) * -up, pos);
            planes[4] = new Plane(fwd, pos + fwd * camera.nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * camera.farClipPlane);
        }

        // True unless the box lies wholly behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal, e = bounds.extents;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (p.GetDistanceToPoint(bounds.center) + reach < 0f) return false;
            }
            return true;
        }
    }

    public class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] m_Lods = Array.Empty<LOD>();

        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() => (LOD[])m_Lods.Clone();
        public void SetLODs(LOD[] lods) => m_Lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
    }

    // As on the game's client: a graphics device (that draws nothing here); none, as on a dedicated server, when the
    // engine was started with -nographics or the host sets it headless.
    public static class SystemInfo
    {
        private static bool s_Headless = Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0;
        public static GraphicsDeviceType graphicsDeviceType => s_Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        public static bool supportsInstancing => !s_Headless;
        public static void SetHeadless(bool headless) => s_Headless = headless;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera,
            LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera,
            LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha;
        public float time;
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Blend(colorKeys, k => k.time, k => k.color, time);
            Color a = Blend(alphaKeys, k => k.time, k => new Color(0f, 0f, 0f, k.alpha), time);
            c.a = a.a;
            return c;
        }

        private static Color Blend<T>(T[] keys, Func<T, float> time, Func<T, Color> value, float t)
        {
            if (keys.Length == 0) return Color.white;
            if (t <= time(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i]))
                    return Color.Lerp(value(keys[i - 1]), value(keys[i]), Mathf.InverseLerp(time(keys[i - 1]), time(keys[i]), t));
            return value(keys[keys.Length - 1]);
        }
    }

    public enum WeightedMode { None, In, Out, Both }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this() { this.time = time; this.value = value; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float inWeight { get; set; }
        public float outWeight { get; set; }
        public WeightedMode weightedMode { get; set; }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    // Straight lines between the keys.
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        /// <summary>
        /// The getter returns the stored array itself, whereas Unity returns a copy. Editing an
        /// element of keys therefore changes this curve in place.
        /// </summary>
        public Keyframe[] keys { get; set; }
        public int length => keys.Length;
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// preWrapMode and postWrapMode are ignored, and tangents and weights are never used.
        /// Before the first key or after the last, the value of that end key is held. For keys (0,
        /// 0) and (2, 4), time 1 gives 2 and time 5 gives 4, where Unity with Loop would repeat the
        /// curve.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public static class Resources
    {
        // Every loaded object of the type, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only Font is built here, named after the file part of the path without its
            // extension. Any other type gives null.
            if (typeof(T) == typeof(Font)) return (T)(Object)new Font(System.IO.Path.GetFileNameWithoutExtension(path));
            return null;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
            baseVertex = 0;
        }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }
    }

    // Ambient light as spherical harmonics (held and handed back, never evaluated here).
    public struct SphericalHarmonicsL2 { }
}
