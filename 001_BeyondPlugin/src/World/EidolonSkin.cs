/*
 * Builds a skinned, three-material Eidolon body from a mesh file and five textures embedded in the
 * assembly, then attaches it to a rig. The first Build call runs Load, which checks and parses the
 * mesh, captures bind poses from the supplied bones, and prepares the shared meshes, textures and
 * materials. Later Build calls reuse that cached state and only make three SkinnedMeshRenderer
 * children per rig. Every created asset is recorded in one list so that Dispose can destroy it and
 * clear the cache, which makes the next Build load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Beyond.Plugin.World
{
    /// <summary>
    /// Weighted Eidolon skin loaded from embedded resources and split into
    /// three material parts bound to the supplied bones.
    /// </summary>
    internal static class EidolonSkin
    {
        /// <summary>
        /// Holds every mesh, texture and material created, including those from a load that failed
        /// partway, so that Dispose can destroy them.
        /// </summary>
        private static readonly List<UnityEngine.Object> Assets = new List<UnityEngine.Object>();
        private static Mesh[] _meshes;
        private static Material[] _materials;
        /// <summary>
        /// Joint names in file order; the bone indices in the vertex weights refer to positions in
        /// this array.
        /// </summary>
        private static string[] _names = Array.Empty<string>();

        internal static void Build(
            Transform rig,
            IReadOnlyDictionary<string, Transform> bones,
            Material native)
        {
            // Bind poses are taken from the bones passed to this first call and are then reused
            // for every later rig.
            if (_meshes == null) Load(rig, bones, native);
            // Bones are looked up by name, so the dictionary indexer throws if a rig lacks a joint
            // named in the file or lacks "body".
            Transform[] joints = new Transform[_names.Length];
            for (int i = 0; i < joints.Length; i++)
                joints[i] = bones[_names[i]];
            for (int materialIndex = 0; materialIndex < 3; materialIndex++) {
                GameObject part = new GameObject("Stone" + materialIndex);
                part.transform.SetParent(rig, false);
                SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = _meshes[materialIndex];
                renderer.sharedMaterial = _materials[materialIndex];
                renderer.bones = joints;
                renderer.rootBone = bones["body"];
                // Four influences per vertex, which matches the four joint/weight pairs stored for
                // each vertex.
                renderer.quality = SkinQuality.Bone4;
                renderer.updateWhenOffscreen = false;
                // With off-screen updates off, culling uses this fixed box around the root bone
                // rather than the bounds of the animated pose.
                renderer.localBounds = new Bounds(
                    new Vector3(0f, 2.8f, 0f), new Vector3(11f, 10f, 10f));
                // Part 2 is the strongly emissive one, so it neither casts nor receives shadows.
                renderer.shadowCastingMode = materialIndex == 2
                    ? UnityEngine.Rendering.ShadowCastingMode.Off
                    : UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = materialIndex != 2;
            }
        }

        private static void Load(
            Transform rig,
            IReadOnlyDictionary<string, Transform> bones,
            Material native)
        {
            using BinaryReader reader = new BinaryReader(Resource("eidolon.mesh"));
            // The file starts with an 8-byte ASCII tag and then two little-endian Int32 counts.
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "BEVM0001")
                throw new InvalidDataException("Invalid Eidolon skin format.");
            int vertexCount = reader.ReadInt32();
            int jointCount = reader.ReadInt32();
            // Vertices are not indexed: each run of three consecutive vertices is one triangle, so
            // the count must be a multiple of 3.
            if (vertexCount < 3 || vertexCount > 100000 || vertexCount % 3 != 0 ||
                jointCount < 1 || jointCount > 64)
                throw new InvalidDataException("Invalid Eidolon skin counts.");
            _names = new string[jointCount];
            Matrix4x4[] bind = new Matrix4x4[jointCount];
            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < jointCount; i++) {
                int length = reader.ReadInt32();
                // Names are 1 to 64 UTF-8 bytes, each preceded by its byte length.
                if (length < 1 || length > 64) throw new InvalidDataException("Invalid joint name.");
                string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));
                // The file is rejected if a name is repeated or has no matching bone.
                if (!seen.Add(name) || !bones.TryGetValue(name, out Transform bone))
                    throw new InvalidDataException("Missing/repeated Eidolon joint: " + name);
                _names[i] = name;
                // Maps a rig-space vertex into this bone's local space at the current pose, which
                // becomes the rest pose for skinning.
                bind[i] = bone.worldToLocalMatrix * rig.localToWorldMatrix;
            }
            Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            BoneWeight[] weights = new BoneWeight[vertexCount];
            List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>() };
            int currentMaterial = -1;
            // Each vertex record is 68 bytes: eight floats for position, normal and UV, four Int32
            // joint indices, four float weights and one Int32 material.
            for (int i = 0; i < vertexCount; i++) {
                vertices[i] = new Vector3(F(reader), F(reader), F(reader));
                normals[i] = new Vector3(F(reader), F(reader), F(reader));
                uv[i] = new Vector2(F(reader), F(reader));
                int[] joint = { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() };
                float[] weight = { F(reader), F(reader), F(reader), F(reader) };
                float sum = 0f;
                for (int j = 0; j < 4; j++) {
                    if (joint[j] < 0 || joint[j] >= jointCount || weight[j] < 0f || weight[j] > 1f)
                        throw new InvalidDataException("Invalid skin influence.");
                    sum += weight[j];
                }
                // Weights of 0.5, 0.3, 0.2 and 0 sum to 1 and pass. Weights of 0.5, 0.5 and 0.1
                // sum to 1.1 and are rejected. Near-zero normals are also rejected.
                if (Mathf.Abs(sum - 1f) > 0.001f || normals[i].sqrMagnitude < 0.1f)
                    throw new InvalidDataException("Invalid skin weight sum/normal.");
                weights[i] = new BoneWeight {
                    boneIndex0 = joint[0], boneIndex1 = joint[1], boneIndex2 = joint[2], boneIndex3 = joint[3],
                    weight0 = weight[0], weight1 = weight[1], weight2 = weight[2], weight3 = weight[3]
                };
                int material = reader.ReadInt32();
                // Only the first vertex of a triangle may change the material, so all three
                // corners share one part. For example, vertices 3, 4 and 5 with material 1 add 3,
                // 4 and 5 to triangles[1].
                if (material < 0 || material > 2 || (i % 3 != 0 && material != currentMaterial))
                    throw new InvalidDataException("Invalid material triangle.");
                currentMaterial = material;
                triangles[material].Add(i);
            }
            // Any bytes left after the last vertex make the file invalid, as do missing bytes,
            // which throw from the reader.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
                throw new InvalidDataException("Trailing Eidolon skin data.");
            Mesh[] meshes = new Mesh[3];
            for (int i = 0; i < 3; i++) {
                // Build always makes three parts, so each material must own at least one triangle.
                if (triangles[i].Count == 0) throw new InvalidDataException("Empty Eidolon skin material.");
                Mesh mesh = new Mesh {
                    name = "Eidolon sculpted skin " + i,
                    indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32
                        : UnityEngine.Rendering.IndexFormat.UInt16
                };
                Assets.Add(mesh);
                // All three meshes share the full vertex arrays; they differ only in which
                // triangles they index.
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.boneWeights = weights;
                mesh.bindposes = bind;
                mesh.SetTriangles(triangles[i], 0);
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                meshes[i] = mesh;
            }
            // Colour maps load as sRGB and the data maps as linear.
            Texture2D source = Texture("eidolon_basecolor.png", false);
            Texture2D normal = Texture("eidolon_normal.png", true);
            Texture2D roughness = Texture("eidolon_roughness.png", true);
            Texture2D occlusion = Texture("eidolon_occlusion.png", true);
            Texture2D emission = Texture("eidolon_emission.png", false);
            Color32[] normalPixels = normal.GetPixels32();
            // Unity native unpacks tangent normals from mode-dependent channels.
            // Supply the exact tangent-space vector required by that code.
            for (int i = 0; i < normalPixels.Length; i++)
                normalPixels[i] = new Color32(255, normalPixels[i].g, normalPixels[i].b, normalPixels[i].r);
            normal.SetPixels32(normalPixels);
            // Uploads with mipmaps and drops the CPU copy, so the pixel edits above must come
            // first.
            normal.Apply(true, true);
            Color32[] roughnessPixels = roughness.GetPixels32();
            // Smoothness is read from alpha, so store the inverted roughness there.
            for (int i = 0; i < roughnessPixels.Length; i++)
                roughnessPixels[i] = new Color32(0, 0, 0, (byte)(255 - roughnessPixels[i].r));
            roughness.SetPixels32(roughnessPixels);
            roughness.Apply(true, true);
            Material[] materials = new Material[3];
            for (int i = 0; i < 3; i++) {
                // Each material copies the native material's shader and settings, so
                // shader-specific properties are set only where they exist.
                Material material = new Material(native) {
                    name = "Beyond sculpted Eidolon " + i,
                    mainTexture = source, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero
                };
                Assets.Add(material);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_GlossMapScale")) material.SetFloat("_GlossMapScale", 1f);
                Map(material, "_BumpMap", normal, "_NORMALMAP");
                Map(material, "_MetallicGlossMap", roughness, "_METALLICGLOSSMAP");
                Map(material, "_OcclusionMap", occlusion, "");
                Map(material, "_EmissionMap", emission, "_EMISSION");
                if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0.70f);
                if (material.HasProperty("_OcclusionStrength")) material.SetFloat("_OcclusionStrength", 0.65f);
                if (material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", new Color(0.8f, 0.01f, 1f) * (i == 2 ? 3f : 0.30f));
                materials[i] = material;
            }
            // These three maps are uploaded only now, after the materials reference them, since
            // their pixels needed no edits.
            source.Apply(true, true);
            occlusion.Apply(true, true);
            emission.Apply(true, true);
            // The cache is assigned last, so an exception anywhere above leaves _meshes null and
            // the next Build tries the whole load again.
            _meshes = meshes; _materials = materials;
            Debug.Log("Beyond Eidolon weighted skin loaded: " +
                (vertexCount / 3) + " triangles, " + jointCount +
                " joints, 1024px base/normal/response/AO/emission. Native appearance/deformation still require testing.");
            // Reports which of the four map slots the native shader exposes, because Map quietly
            // skips any that are absent.
            Debug.Log("Beyond Eidolon native shader '" + native.shader.name +
                "'; map properties normal=" + native.HasProperty("_BumpMap") +
                ", roughness=" + native.HasProperty("_MetallicGlossMap") +
                ", AO=" + native.HasProperty("_OcclusionMap") +
                ", emission=" + native.HasProperty("_EmissionMap") + ".");
        }

        private static float F(BinaryReader reader)
        {
            float value = reader.ReadSingle();
            // Every float read from the mesh passes through here, so NaN or an infinity anywhere
            // rejects the whole file.
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidDataException("Non-finite Eidolon skin data.");
            return value;
        }

        private static Stream Resource(string name)
        {
            // A missing resource yields null from the assembly, which is turned into an exception
            // here.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("Beyond.Eidolon." + name)
                ?? throw new InvalidDataException("Missing authored Eidolon asset: " + name);
        }

        private static Texture2D Texture(string name, bool linear)
        {
            using Stream stream = Resource(name);
            using MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // The 2×2 size is only a placeholder; LoadImage replaces both size and contents.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) {
                name = "Beyond " + name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            // The texture is recorded before it is checked, so a rejected image is still destroyed
            // by Dispose.
            Assets.Add(texture);
            // Passing false keeps the pixels readable for the channel edits in Load. Every map
            // must decode to exactly 1024×1024.
            if (!ImageConversion.LoadImage(texture, buffer.ToArray(), false)
                || texture.width != 1024 || texture.height != 1024)
                throw new InvalidDataException("Invalid authored Eidolon map: " + name);
            return texture;
        }

        private static void Map(
            Material material, string property, Texture texture, string keyword = "")
        {
            // Materials whose shader lacks the slot are left unchanged.
            if (!material.HasProperty(property)) return;
            material.SetTexture(property, texture);
            material.SetTextureScale(property, Vector2.one);
            material.SetTextureOffset(property, Vector2.zero);
            // The occlusion map is passed an empty keyword, so no keyword is enabled for it.
            if (keyword.Length > 0) material.EnableKeyword(keyword);
        }

        internal static void Dispose()
        {
            // Entries that Unity has already destroyed compare equal to null and are skipped.
            foreach (UnityEngine.Object asset in Assets)
                if (asset != null) UnityEngine.Object.Destroy(asset);
            // Clearing the cache makes the next Build reload everything from the resources.
            Assets.Clear(); _meshes = null; _materials = null; _names = Array.Empty<string>();
        }
    }
}
