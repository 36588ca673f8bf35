/*
 * Prepares authored creature prefabs by removing their donor model geometry, and gives them a
 * skinned stone model loaded from embedded resources. AuthoredVoidSkin keeps one cached instance
 * for each VoidKind. The first Build call for a kind reads the binary mesh and five 1024px
 * textures into three submeshes and three materials. Every later Build call reuses these to add
 * three SkinnedMeshRenderer children to the given rig. Every Unity object it creates is kept in
 * Assets so that Dispose can destroy it and empty the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using Beyond.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal static class AuthoredCreatureVisuals
{
    internal static void DetachDonorGeometry(GameObject prefab)
    {
        // The stable hash of the prefab name decides whether it belongs to one of the three
        // authored creature sets.
        int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
        var source = prefab.GetComponent<Character>();
        bool preconfigured = prefab.GetComponent<VoidRevisionAnimation>() != null ||
            prefab.GetComponent<ConclaveAnimation>() != null;
        // A prefab is only accepted if it is inactive, has a non-player Character, belongs to a
        // known set, and has no authored animation component yet; any other prefab throws before
        // anything changes.
        if (prefab.activeInHierarchy || source == null || source.IsPlayer() ||
            (!VoidCreatures.IsPrefab(hash) && !ConclavePrefabs.IsPrefab(hash) && !BalrogCreatures.IsPrefab(hash)) || preconfigured)
        {
            throw new InvalidOperationException("Donor geometry removal requires an inactive, unbuilt authored creature clone.");
        }
        foreach (var visual in prefab.GetComponentsInChildren<VisEquipment>(true))
        {
            if (visual.m_isPlayer) throw new InvalidOperationException("Authored creature donor must not use player model replacement.");
        }
        // Passing true also reaches inactive children. Meshes are cleared and every renderer is
        // turned off, so none of the donor model draws.
        foreach (var renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderer.sharedMesh = null;
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh = null;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
    }
}

internal sealed class AuthoredVoidSkin
{
    /// <summary>
    /// One skin for each kind, created by Build on first use and emptied only by Dispose.
    /// </summary>
    private static readonly Dictionary<VoidKind, AuthoredVoidSkin> Skins = new();
    private readonly string _prefix;
    private readonly VoidKind _kind;
    /// <summary>
    /// Holds every mesh, material and texture this skin creates, so Dispose can destroy them.
    /// </summary>
    private readonly List<UnityEngine.Object> Assets = new();
    private Mesh[] _meshes;
    private Material[] _materials;
    private string[] _names = Array.Empty<string>();

    private AuthoredVoidSkin(VoidKind kind)
    {
        _kind = kind;
        // Eidolon and Riftstalker have their own prefixes; any other kind uses "hollowcantor".
        _prefix = kind == VoidKind.Eidolon ? "eidolon" : kind == VoidKind.Riftstalker ? "riftstalker" : "hollowcantor";
    }

    internal static void Build(VoidKind kind, Transform rig, IReadOnlyDictionary<string, Transform> bones, Material native)
    {
        if (!Skins.TryGetValue(kind, out var instance)) Skins.Add(kind, instance = new AuthoredVoidSkin(kind));
        instance.Attach(rig, bones, native);
    }

    private void Attach(Transform rig, IReadOnlyDictionary<string, Transform> bones, Material native)
    {
        // The first call loads the assets using this rig's bones and pose, and later rigs reuse
        // them.
        if (_meshes is null) Load(rig, bones, native);
        var transforms = new Transform[_names.Length];
        // The bones map must contain every joint name from the file, and also "body" for the root
        // bone, or the lookup throws.
        for (int i = 0; i < transforms.Length; i++) transforms[i] = bones[_names[i]];
        for (int submesh = 0; submesh < 3; submesh++)
        {
            var part = new GameObject("Stone" + submesh);
            part.transform.SetParent(rig, false);
            var renderer = part.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = _meshes[submesh];
            renderer.sharedMaterial = _materials[submesh];
            renderer.bones = transforms;
            renderer.rootBone = bones["body"];
            renderer.quality = SkinQuality.Bone4;
            renderer.updateWhenOffscreen = false;
            // The bounds are fixed, so they are not recalculated, and updateWhenOffscreen is off.
            renderer.localBounds = _kind == VoidKind.Eidolon
                ? new Bounds(new Vector3(0, 2.8f, 0), new Vector3(11, 10, 10))
                : new Bounds(new Vector3(0, 1.3f, 0), new Vector3(7, 7, 8));
            // Submesh 2 neither casts nor receives shadows.
            renderer.shadowCastingMode = submesh == 2 ? ShadowCastingMode.Off : ShadowCastingMode.On;
            renderer.receiveShadows = submesh != 2;
        }
    }

    private void Load(Transform rig, IReadOnlyDictionary<string, Transform> bones, Material native)
    {
        using (var input = new BinaryReader(Resource(_prefix + ".mesh")))
        {
            if (Encoding.ASCII.GetString(input.ReadBytes(8)) != "BEVM0001") throw new InvalidDataException("Invalid Eidolon skin format.");
            int vertexCount = input.ReadInt32(), jointCount = input.ReadInt32();
            // A vertex count that is not a multiple of 3 is rejected, because every three vertices
            // in a row make one separate triangle.
            if (vertexCount < 3 || vertexCount > 100_000 || vertexCount % 3 != 0 || jointCount < 1 || jointCount > 64)
            {
                throw new InvalidDataException("Invalid Eidolon skin counts.");
            }
            _names = new string[jointCount];
            var bindposes = new Matrix4x4[jointCount];
            var unique = new HashSet<string>();
            for (int i = 0; i < jointCount; i++)
            {
                int length = input.ReadInt32();
                if (length < 1 || length > 64) throw new InvalidDataException("Invalid joint name.");
                string name = Encoding.UTF8.GetString(input.ReadBytes(length));
                // A joint name that repeats, or that the rig does not have, throws.
                if (!unique.Add(name) || !bones.TryGetValue(name, out var bone)) throw new InvalidDataException("Missing/repeated Eidolon joint: " + name);
                _names[i] = name;
                // The bind pose maps rig space into this bone's space, so vertices written in rig
                // space deform from the rig's pose at load time.
                bindposes[i] = bone.worldToLocalMatrix * rig.localToWorldMatrix;
            }
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            var weights = new BoneWeight[vertexCount];
            var groups = new List<int>[] { new(), new(), new() };
            int groupCursor = -1;
            // Each vertex record is 68 bytes: position, normal, UV (eight floats), then four int32
            // joint indices, four float weights and an int32 material group.
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = new Vector3(F(input), F(input), F(input));
                normals[i] = new Vector3(F(input), F(input), F(input));
                uvs[i] = new Vector2(F(input), F(input));
                int[] indices = { input.ReadInt32(), input.ReadInt32(), input.ReadInt32(), input.ReadInt32() };
                float[] influence = { F(input), F(input), F(input), F(input) };
                float sum = 0f;
                for (int item = 0; item < 4; item++)
                {
                    if (indices[item] < 0 || indices[item] >= jointCount || influence[item] < 0f || influence[item] > 1f) throw new InvalidDataException("Invalid skin influence.");
                    sum += influence[item];
                }
                // The weights must add up to 1 within 0.001, so weights of 0.5, 0.3, 0.2 and 0
                // pass. The normal's squared length must be at least 0.1.
                if (Mathf.Abs(sum - 1f) > .001f || normals[i].sqrMagnitude < .1f) throw new InvalidDataException("Invalid skin weight sum/normal.");
                weights[i] = new BoneWeight { boneIndex0 = indices[0], boneIndex1 = indices[1], boneIndex2 = indices[2], boneIndex3 = indices[3], weight0 = influence[0], weight1 = influence[1], weight2 = influence[2], weight3 = influence[3] };
                int group = input.ReadInt32();
                // Here && binds tighter than ||. The first vertex of each triangle sets the group,
                // and the other two must match it, so no triangle is split across submeshes.
                if (group < 0 || group > 2 || i % 3 != 0 && group != groupCursor) throw new InvalidDataException("Invalid material triangle.");
                groupCursor = group;
                groups[group].Add(i);
            }
            // The whole stream must be read, so any extra bytes after the last vertex throw.
            if (input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Trailing Eidolon skin data.");
            var meshes = new Mesh[3];
            for (int submesh = 0; submesh < 3; submesh++)
            {
                if (groups[submesh].Count == 0) throw new InvalidDataException("Empty Eidolon skin material.");
                int count = groups[submesh].Count;
                var submeshVertices = new Vector3[count];
                var submeshNormals = new Vector3[count];
                var submeshUvs = new Vector2[count];
                var submeshWeights = new BoneWeight[count];
                var submeshTriangles = new int[count];
                // Vertices are copied in file order and indexed 0..count-1, so the three vertices
                // of each triangle stay together in each submesh.
                for (int item = 0; item < count; item++)
                {
                    int source = groups[submesh][item];
                    submeshVertices[item] = vertices[source];
                    submeshNormals[item] = normals[source];
                    submeshUvs[item] = uvs[source];
                    submeshWeights[item] = weights[source];
                    submeshTriangles[item] = item;
                }
                // 16-bit indices are used unless the submesh has more than 65535 vertices.
                var mesh = new Mesh { name = _prefix + " sculpted skin " + submesh, indexFormat = count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                // Meshes, like the materials and textures below, are added to Assets as soon as
                // they are made, so Dispose still finds them if a later step throws.
                Assets.Add(mesh);
                mesh.vertices = submeshVertices;
                mesh.normals = submeshNormals;
                mesh.uv = submeshUvs;
                mesh.boneWeights = submeshWeights;
                mesh.bindposes = bindposes;
                mesh.SetTriangles(submeshTriangles, 0);
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                meshes[submesh] = mesh;
            }
            var baseColor = Texture(_prefix + "_basecolor.png", false);
            var normal = Texture(_prefix + "_normal.png", true);
            var roughness = Texture(_prefix + "_roughness.png", true);
            var occlusion = Texture(_prefix + "_occlusion.png", true);
            var emission = Texture(_prefix + "_emission.png", false);
            Color32[] normalPixels = normal.GetPixels32();
            // The normal map is repacked: red moves into alpha, red is set to 255, and green and
            // blue stay as they are.
            for (int i = 0; i < normalPixels.Length; i++) normalPixels[i] = new Color32(255, normalPixels[i].g, normalPixels[i].b, normalPixels[i].r);
            normal.SetPixels32(normalPixels);
            // Apply(true, true) rebuilds mipmaps and makes the texture non-readable, so the pixel
            // repacking must come first.
            normal.Apply(true, true);
            Color32[] roughnessPixels = roughness.GetPixels32();
            // Roughness becomes smoothness in alpha, with RGB (metallic) zero, so a red of 200
            // becomes an alpha of 55.
            for (int i = 0; i < roughnessPixels.Length; i++) roughnessPixels[i] = new Color32(0, 0, 0, (byte)(255 - roughnessPixels[i].r));
            roughness.SetPixels32(roughnessPixels);
            roughness.Apply(true, true);
            var materials = new Material[3];
            for (int submesh = 0; submesh < 3; submesh++)
            {
                // Each material copies the native material's shader and settings, and uses the
                // base colour as its main texture.
                var material = new Material(native) { name = "Beyond sculpted " + _prefix + " " + submesh, mainTexture = baseColor, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero };
                Assets.Add(material);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                // Map skips any property the native shader does not have, so the log below shows
                // which of these maps were actually applied.
                Map(material, "_BumpMap", normal, "_NORMALMAP");
                Map(material, "_MetallicGlossMap", roughness, "_METALLICGLOSSMAP");
                Map(material, "_OcclusionMap", occlusion);
                Map(material, "_EmissionMap", emission, "_EMISSION");
                if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", .7f);
                if (material.HasProperty("_OcclusionStrength")) material.SetFloat("_OcclusionStrength", .65f);
                if (material.HasProperty("_GlossMapScale")) material.SetFloat("_GlossMapScale", 1f);
                if (material.HasProperty("_EmissionColor"))
                {
                    // Submesh 2 gets ten times the emission of the other two.
                    float aperture = submesh == 2 ? 3f : 0.3f;
                    material.SetColor("_EmissionColor", new Color(0.8f, 0.01f, 1f) * aperture);
                }
                materials[submesh] = material;
            }
            // These three maps are never read back, so they are only made non-readable here.
            baseColor.Apply(true, true);
            occlusion.Apply(true, true);
            emission.Apply(true, true);
            // The fields are set only after everything has loaded, so a failed load leaves _meshes
            // null and the next Attach tries again.
            _meshes = meshes;
            _materials = materials;
            Debug.Log("Beyond " + _prefix + " weighted skin loaded: " + (vertexCount / 3) + " triangles, " + jointCount + " joints, 1024px base/normal/response/AO/emission. Native appearance/deformation still require testing.");
            Debug.Log("Beyond " + _prefix + " native shader '" + native.shader.name + "'; map properties normal=" + native.HasProperty("_BumpMap") + ", roughness=" + native.HasProperty("_MetallicGlossMap") + ", AO=" + native.HasProperty("_OcclusionMap") + ", emission=" + native.HasProperty("_EmissionMap") + ".");
        }
    }

    private static float F(BinaryReader reader)
    {
        float value = reader.ReadSingle();
        // NaN or infinite floats throw, so positions, normals, UVs and weights are always finite.
        if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite Eidolon skin data.");
        return value;
    }

    /// <summary>
    /// Eidolon assets come from the "Beyond.Eidolon." resource prefix and all other kinds from
    /// "Beyond.Adds."; a missing resource throws InvalidDataException.
    /// </summary>
    private Stream Resource(string name) => Assembly.GetExecutingAssembly()
        .GetManifestResourceStream((_kind == VoidKind.Eidolon ? "Beyond.Eidolon." : "Beyond.Adds.") + name) ?? throw new InvalidDataException("Missing authored Eidolon asset: " + name);
    private Texture2D Texture(string name, bool linear)
    {
        using (var stream = Resource(name))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture. The
            // linear flag is false for colour maps and true for data maps.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
            {
                name = "Beyond " + name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Assets.Add(texture);
            // Any image that fails to decode, or is not exactly 1024x1024, throws.
            if (!texture.LoadImage(memory.ToArray(), false) || texture.width != 1024 || texture.height != 1024)
            {
                throw new InvalidDataException("Invalid authored Eidolon map: " + name);
            }
            return texture;
        }
    }

    private static void Map(Material material, string property, Texture texture, string keyword = "")
    {
        if (!material.HasProperty(property)) return;
        material.SetTexture(property, texture);
        material.SetTextureScale(property, Vector2.one);
        material.SetTextureOffset(property, Vector2.zero);
        // A keyword is enabled only when one is passed, so the occlusion map sets none.
        if (keyword.Length > 0) material.EnableKeyword(keyword);
    }

    internal static void Dispose()
    {
        foreach (var skin in Skins.Values)
        {
            // A null check is done on each asset, so any asset already destroyed is skipped.
            foreach (var asset in skin.Assets) if (asset != null) UnityEngine.Object.Destroy(asset);
        }
        // Clearing the cache means the next Build creates a new skin and reloads from the
        // resources.
        Skins.Clear();
    }
}
