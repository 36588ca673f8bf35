/*
 * Loads and owns the art and animation data for Conclave creatures: it decompresses embedded
 * binary assets into skinned meshes, bone names and keyframed clips, and builds shared effect
 * meshes and materials cloned from loaded game materials. Attach then builds bone rigs on prefabs,
 * and the pose helpers drive them from clips. Prepare must succeed before For, Attach or any pose
 * helper is used, because they read the Models it fills, and any failure inside Prepare rolls back
 * through Dispose. On headless servers only bones, geometry and clips are loaded, with no
 * textures, materials or renderers. Each Unity object created is recorded in Assets so Dispose can
 * destroy them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

internal static class ConclaveArt
{
    /// <summary>
    /// One Model per kind, added by Prepare; Add throws on a repeated kind, so Dispose clears this
    /// before any rebuild.
    /// </summary>
    private static readonly Dictionary<Core.ConclaveKind, Model> Models = new();
    /// <summary>
    /// Every mesh, material and texture this class creates, so Dispose can destroy them as one set.
    /// </summary>
    private static readonly List<UnityEngine.Object> Assets = new();
    private static bool _prepared;
    /// <summary>
    /// Shared effect materials and meshes; they stay null on headless servers and are reset to null
    /// by Dispose.
    /// </summary>
    internal static Material Energy, Transparent, Warning;
    internal static Mesh Spark, Sphere, Box, Ring;

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException if Prepare has not loaded this kind.
    /// </summary>
    internal static Model For(Core.ConclaveKind kind) => Models[kind];

    /// <summary>
    /// Finds a loaded material whose shader is the named legacy particle shader and has _MainTex.
    /// It searches the donor prefab's renderers first, including inactive children, then every
    /// loaded Material, and throws if both fail. The result is shared, so callers clone it before
    /// changing it.
    /// </summary>
    private static Material Native(string prefab, string shader)
    {
        string expected = "Legacy Shaders/Particles/" + shader;
        GameObject donor = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
        if (donor != null)
            foreach (var renderer in donor.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (native(material))
                    {
                        Debug.Log("Beyond Conclave native material: " + prefab + " / " + material.name + " / " + expected);
                        return material;
                    }
                }
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            if (native(material))
            {
                Debug.Log("Beyond Conclave loaded material: " + material.name + " / " + expected + " (preferred donor " + prefab + " unavailable)");
                return material;
            }
        throw new InvalidOperationException("Missing loaded native " + shader + " material for Conclave after donor and loaded-resource lookup.");
        // The match test used by both searches.
        bool native(Material material) => material != null && material.shader != null && material.shader.name == expected && material.HasProperty("_MainTex");
    }

    internal static void Prepare(Material creature)
    {
        if (_prepared) return;
        // Leftover assets from an earlier attempt are destroyed first, so the Models.Add calls
        // below cannot meet existing keys.
        if (Assets.Count > 0) Dispose();
        // Headless servers need only bones, bounds and clips; Load skips textures and materials
        // when given a null material.
        if (ServerPresentation.Headless)
        {
            try
            {
                foreach (Core.ConclaveDefinition definition in Core.ConclaveRoster.All)
                    Models.Add(definition.Kind, Load(definition, null));
                _prepared = true;
            }
            catch { Dispose(); throw; }
            return;
        }
        // The two donor lookups run before the try because they allocate nothing that would need
        // rolling back.
        if (creature == null) throw new InvalidOperationException("Missing native Conclave render material.");
        Material additive = Native("fx_DvergerMage_Mistile_die", "Additive");
        Material alpha = Native("staff_skeleton_projectile", "Alpha Blended");
        try
        {
            // Clones get a white main texture so the tint alone sets the colour; Warning is cloned
            // from Energy, so it keeps the additive shader and is only retinted.
            Energy = new Material(additive) { name = "Beyond Conclave additive volume", mainTexture = Texture2D.whiteTexture };
            Assets.Add(Energy); Tint(Energy, new Color(.15f, .8f, 1f, .55f));
            Transparent = new Material(alpha) { name = "Beyond Conclave translucent original surface", mainTexture = Texture2D.whiteTexture };
            Assets.Add(Transparent); Tint(Transparent, new Color(.4f, .85f, 1f, .18f));
            Warning = new Material(Energy) { name = "Beyond Conclave fixed warning" };
            Assets.Add(Warning); Tint(Warning, new Color(.3f, .9f, 1f, .5f));
            // Six points form two four-sided pyramids joined at a 0.6-wide waist, with tips at z =
            // -1 and z = +1; the 24 indices make eight triangles.
            Spark = Mesh("Conclave volume spark", new Vector3[]
            {
                new(-.3f,0,0), new(.3f,0,0), new(0,-.3f,0), new(0,.3f,0), new(0,0,-1), new(0,0,1)
            }, new[] { 0,2,4,2,1,4,1,3,4,3,0,4,2,0,5,1,2,5,3,1,5,0,3,5 });
            // The unit sphere has 13 latitude rows of 25 points. Column 24 repeats column 0 so the
            // seam can close, which gives 325 vertices.
            List<Vector3> vertices = new(); List<int> triangles = new();
            for (int i = 0; i <= 12; i++)
                for (int j = 0; j <= 24; j++)
                {
                    // a is the longitude around Y; b runs from 0 at the top pole (y = 1) to pi at
                    // the bottom.
                    float a = j * Mathf.PI * 2 / 24, b = i * Mathf.PI / 12;
                    vertices.Add(new(Mathf.Cos(a) * Mathf.Sin(b), Mathf.Cos(b), Mathf.Sin(a) * Mathf.Sin(b)));
                }
            for (int i = 0; i < 12; i++) for (int j = 0; j < 24; j++)
                {
                    // The row stride is 25. For example, i = 1, j = 0 gives q = 25, with triangles
                    // (25, 50, 26) and (26, 50, 51). That makes 12 × 24 × 2 = 576 triangles.
                    int q = i * 25 + j;
                    triangles.AddRange(new[] { q, q + 25, q + 1, q + 1, q + 25, q + 26 });
                }
            Sphere = Mesh("Conclave finite energy sphere", vertices.ToArray(), triangles.ToArray());
            vertices.Clear(); triangles.Clear();
            // The flat ring in the XZ plane has 49 inner/outer pairs at radius 0.94 and 1; i = 48
            // repeats angle 0 to close the loop.
            for (int i = 0; i <= 48; i++)
            {
                float a = i * Mathf.PI * 2 / 48;
                foreach (float radius in new[] { .94f, 1f }) vertices.Add(new(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius));
            }
            // Pair i starts at index 2i, and each quad joins it to pair i+1, giving 96 triangles.
            for (int i = 0; i < 48; i++) { int q = i * 2; triangles.AddRange(new[] { q, q + 1, q + 2, q + 2, q + 1, q + 3 }); }
            Ring = Mesh("Conclave fixed raised ring", vertices.ToArray(), triangles.ToArray());
            // A cube primitive lends its mesh; Instantiate gives an owned copy, and the probe
            // object is destroyed at once so it never stays in the scene.
            var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Box = UnityEngine.Object.Instantiate(probe.GetComponent<MeshFilter>().sharedMesh);
            Box.name = "Conclave bounded volume";
            Assets.Add(Box);
            UnityEngine.Object.DestroyImmediate(probe);
            // The VFX assets are prepared before the models, whose group-2 renderers later use
            // ConclaveVfxAssets.Field in Attach.
            ConclaveVfxAssets.Prepare(creature);
            foreach (Core.ConclaveDefinition definition in Core.ConclaveRoster.All)
                Models.Add(definition.Kind, Load(definition, creature));
            _prepared = true;
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Reads, in strict order: the 8-byte tag, bones as name, center and tip, the bounds, the
    /// vertices, the clips, and then the end of stream. Any count out of range, non-finite float,
    /// bad index or trailing byte throws InvalidDataException. After that, required clips and
    /// emitter bones are checked against the definition.
    /// </summary>
    private static Model Load(Core.ConclaveDefinition definition, Material native)
    {
        string id = definition.Id;
        using (Stream raw = Resource(id + ".conclave"))
        using (GZipStream gz = new(raw, CompressionMode.Decompress))
        using (BinaryReader r = new(gz))
        {
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "BEAC0002") throw new InvalidDataException("Unsupported Conclave asset " + id);
            int bones = Count(r, 1, 128);
            Model m = new() { Id = id, Names = new string[bones], Centers = new Vector3[bones], Tips = new Vector3[bones] };
            for (int i = 0; i < bones; i++) { m.Names[i] = r.ReadString(); m.Centers[i] = V(r); m.Tips[i] = V(r); }
            Vector3 low = V(r), high = V(r);
            // For example, low (-1,0,-1) and high (1,2,1) give center (0,1,0) and size (2,2,2).
            m.Bounds = new((low + high) * .5f, high - low);
            // Sovereign blade tips are pulled to 0.66 from the bone center along the same
            // direction. For example, center (0,0,0) and tip (0,2,0) become (0,0.66,0).
            if (definition.Kind == Core.ConclaveKind.Sovereign)
                for (int i = 0; i < bones; i++)
                    if (m.Names[i].StartsWith("blade.", StringComparison.Ordinal))
                        m.Tips[i] = m.Centers[i] + (m.Tips[i] - m.Centers[i]).normalized * .66f;
            int vertices = Count(r, 3, 400000);
            Vector3[] verts = new Vector3[vertices], normals = new Vector3[vertices];
            Vector2[] uvs = new Vector2[vertices]; BoneWeight[] weights = new BoneWeight[vertices];
            List<int>[] groups = { new(), new(), new(), new() };
            for (int i = 0; i < vertices; i++)
            {
                verts[i] = V(r); normals[i] = V(r); uvs[i] = new(F(r), F(r));
                int b0 = r.ReadInt32(), b1 = r.ReadInt32(), b2 = r.ReadInt32(), b3 = r.ReadInt32();
                // All four bone indices must name a real bone even when their weight is zero.
                if (b0 < 0 || b1 < 0 || b2 < 0 || b3 < 0 || b0 >= bones || b1 >= bones || b2 >= bones || b3 >= bones) throw new InvalidDataException("Invalid skin binding");
                weights[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3, weight0 = F(r), weight1 = F(r), weight2 = F(r), weight3 = F(r) };
                // The group picks which of four sub-meshes the vertex joins.
                int group = r.ReadInt32(); if (group < 0 || group > 3) throw new InvalidDataException("Invalid effect group");
                groups[group].Add(i);
            }
            // With identity bindposes, each vertex is carried straight by its bones' current
            // transforms, with no inverse rest pose.
            Matrix4x4[] poses = new Matrix4x4[bones];
            for (int i = 0; i < bones; i++) poses[i] = Matrix4x4.identity;
            m.Meshes = new Mesh[4];
            for (int group = 0; group < 4; group++)
            {
                // Geometry is unindexed: each group's vertices, in file order, form triangles as
                // consecutive triples.
                int[] src = groups[group].ToArray();
                // An empty group leaves a null sub-mesh, which Attach skips.
                if (src.Length == 0) continue;
                Vector3[] v = new Vector3[src.Length], n = new Vector3[src.Length];
                Vector2[] u = new Vector2[src.Length];
                BoneWeight[] w = new BoneWeight[src.Length];
                int[] tris = new int[src.Length];
                for (int i = 0; i < src.Length; i++) { int s = src[i]; v[i] = verts[s]; n[i] = normals[s]; u[i] = uvs[s]; w[i] = weights[s]; tris[i] = i; }
                // For the body only, each non-degenerate face whose geometric normal points
                // against its summed authored normals is counted. Load rejects the mesh if no face
                // counts or more than a tenth disagree. For example, 101 of 1000 throws (1010 >
                // 1000), while 100 of 1000 passes.
                if (group == 0)
                {
                    int faces = 0, outward = 0;
                    for (int i = 0; i < tris.Length; i += 3)
                    {
                        Vector3 geometric = Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]);
                        Vector3 authored = n[tris[i]] + n[tris[i + 1]] + n[tris[i + 2]];
                        if (geometric.sqrMagnitude < 1e-12f || authored.sqrMagnitude < 1e-8f) continue;
                        faces++;
                        if (Vector3.Dot(geometric, authored) < -1e-8f) outward++;
                    }
                    if (faces == 0 || outward * 10 > faces) throw new InvalidDataException("Conclave body winding disagrees with original normals: " + id + " " + outward + "/" + faces);
                }
                Mesh mesh = Mesh("Original " + id + " " + group, v, tris);
                // The authored normals replace the ones Mesh() recalculated; tangents are then
                // built from those normals and the UVs.
                mesh.normals = n; mesh.uv = u; mesh.boneWeights = w; mesh.bindposes = poses; mesh.RecalculateTangents();
                m.Meshes[group] = mesh;
            }
            // The clip count is read here, before the contour, to keep to the file order.
            int clips = Count(r, 1, 32);
            // Headless servers deliberately do not allocate this presentation-only
            // adjacency.
            if (!ServerPresentation.Headless && definition.Kind == Core.ConclaveKind.MysticalCloak) m.Contour = new(m.Meshes[0]);
            for (int i = 0; i < clips; i++)
            {
                Clip clip = new() { Name = r.ReadString(), Seconds = F(r), Loop = r.ReadBoolean() };
                // A clip's length must be in (0, 30] seconds, which also keeps the division in
                // Clip.Sample finite.
                if (clip.Seconds <= 0 || clip.Seconds > 30) throw new InvalidDataException("Invalid clip time");
                int frames = Count(r, 2, 5000); clip.Frames = new Pose[frames][]; clip.Scalars = new float[frames][];
                for (int f = 0; f < frames; f++)
                {
                    // Each frame carries five scalar channels, read back by Clip.Scalar.
                    clip.Scalars[f] = new[] { F(r),F(r),F(r),F(r),F(r) };
                    clip.Frames[f] = new Pose[bones];
                    for (int b = 0; b < bones; b++) clip.Frames[f][b] = new Pose(r);
                }
                m.Clips.Add(clip.Name, clip);
            }
            // ReadByte returns -1 only at the end of the decompressed stream.
            if (r.BaseStream.ReadByte() != -1) throw new InvalidDataException("Trailing authored data");
            if (!ServerPresentation.Headless)
            {
                if (native == null) throw new InvalidOperationException("Missing native Conclave render material.");
                Texture2D color = Texture(id, "basecolor", false);
                Texture2D bump = Texture(id, "normal", true);
                Texture2D metallic = Texture(id, "metallic_smoothness", true);
                Texture2D occlusion = Texture(id, "occlusion", true);
                Texture2D emission = Texture(id, "emission", false);
                // Each bump pixel becomes (255, g, b, original r), which moves the stored red into
                // alpha. Apply regenerates mipmaps and drops the CPU copy.
                Color32[] pixels = bump.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, pixels[i].g, pixels[i].b, pixels[i].r);
                bump.SetPixels32(pixels); bump.Apply(true, true);
                // The body material is cloned from the creature material, with the alpha keywords,
                // two-sided normals and styles switched off and back-face culling set.
                m.Opaque = new Material(native) { name = "Beyond original " + id, mainTexture = color, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero }; Assets.Add(m.Opaque);
                foreach (string f in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON" }) m.Opaque.DisableKeyword(f);
                Tint(m.Opaque, Color.white); m.Opaque.DisableKeyword("_TWOSIDEDNORMALS_ON"); m.Opaque.DisableKeyword("_USESTYLES_ON");
                if (m.Opaque.HasProperty("_Cull")) m.Opaque.SetFloat("_Cull", (float)CullMode.Back);
                if (m.Opaque.HasProperty("_TwoSidedNormals")) m.Opaque.SetFloat("_TwoSidedNormals", 0);
                if (m.Opaque.HasProperty("_UseStyles")) m.Opaque.SetFloat("_UseStyles", 0);
                if (m.Opaque.HasProperty("_UseGlossmap")) { m.Opaque.SetFloat("_UseGlossmap", 1); m.Opaque.EnableKeyword("_USEGLOSSMAP_ON"); }
                if (m.Opaque.HasProperty("_MetalColor")) m.Opaque.SetColor("_MetalColor", Color.white);
                // Map throws if the shader lacks bump, metallic or emission slots; occlusion is
                // set only when the slot exists.
                Map(m.Opaque, "_BumpMap", bump, "_NORMALMAP"); Map(m.Opaque, "_MetallicGlossMap", metallic, "_METALLICGLOSSMAP"); Map(m.Opaque, "_EmissionMap", emission, "_EMISSION");
                if (m.Opaque.HasProperty("_OcclusionMap")) Map(m.Opaque, "_OcclusionMap", occlusion, "");
                if (m.Opaque.HasProperty("_EmissionColor")) m.Opaque.SetColor("_EmissionColor", Color.white * 1.2f);
                // The translucent body variant is cloned from Transparent, so it shares its shader
                // but uses this model's colour map.
                m.Alpha = new Material(Transparent) { name = "Beyond readable original " + id, mainTexture = color, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero }; Assets.Add(m.Alpha);
                Tint(m.Alpha, Color.white);
            }
            // These clips must all exist, because Attach, spawning, death and stagger look them up
            // by name.
            foreach (string clip in new[] { definition.Idle, definition.WalkClip, definition.RunClip, "Death", ConclaveAgent.SpawnClip(definition.Kind), "Stagger" })
                if (!m.Clips.ContainsKey(clip)) throw new InvalidDataException("Missing original clip " + id + "/" + clip);
            foreach (Core.ConclaveAttack attack in definition.Attacks)
                if (!m.Clips.ContainsKey(Core.ConclaveRoster.Clip(attack))) throw new InvalidDataException("Missing authored attack " + attack.ToString());
            // Every shot of every attack must name a bone that exists in this model.
            foreach (Core.ConclaveAttack attack in definition.Attacks)
                foreach (ConclaveShots.Shot shot in ConclaveShots.For(attack))
                    if (Array.IndexOf(m.Names, shot.Bone) < 0)
                        throw new InvalidDataException("Missing authored emitter " + id + "/" + shot.Bone);
            return m;
        }
    }

    /// <summary>
    /// Builds a flat rig under the prefab, with one child transform per bone in file order so that
    /// skin bone indices line up. On non-headless clients it adds one skinned renderer per
    /// non-empty sub-mesh, then poses the rig at the start of the idle clip. It returns the bone
    /// transforms.
    /// </summary>
    internal static Transform[] Attach(GameObject prefab, Core.ConclaveDefinition definition, bool illusion = false)
    {
        Model m = For(definition.Kind);
        Transform root = new GameObject(illusion ? "ConclaveShadeRig" : "ConclaveAuthoredRig").transform;
        root.SetParent(prefab.transform, false);
        Transform[] bones = new Transform[m.Names.Length];
        for (int i = 0; i < bones.Length; i++) { bones[i] = new GameObject(m.Names[i]).transform; bones[i].SetParent(root, false); }
        bool translucent = definition.Kind == Core.ConclaveKind.MysticalCloak || definition.Kind == Core.ConclaveKind.ShadeOfAscension;
        // The headless test sits in the loop condition, so servers get bones but no renderers.
        for (int group = 0; !ServerPresentation.Headless && group < 4; group++)
        {
            if (m.Meshes[group] == null) continue;
            GameObject archive = new("Art" + group.ToString());
            archive.transform.SetParent(root, false);
            SkinnedMeshRenderer smr = archive.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = m.Meshes[group]; smr.bones = bones; smr.rootBone = bones[0]; smr.quality = SkinQuality.Bone4;
            // Group 0 is the body, opaque or translucent; group 2 uses the VFX field material;
            // groups 1 and 3 use Energy.
            smr.sharedMaterial = group == 0 ? (illusion || translucent ? m.Alpha : m.Opaque)
                : group == 2 ? ConclaveVfxAssets.Field : Energy;
            // The bounds are padded 12 units on each axis around the rest bounds, because bones
            // move away from the rest pose.
            smr.localBounds = new(m.Bounds.center, m.Bounds.size + Vector3.one * 12);
            smr.shadowCastingMode = group == 0 && !illusion
                && !translucent
                ? ShadowCastingMode.On
                : ShadowCastingMode.Off;
            // Because && binds tighter than ||, every group is disabled for MysticalCloak, and
            // only non-body groups are disabled for ShadeOfAscension.
            if (definition.Kind == Core.ConclaveKind.MysticalCloak || definition.Kind == Core.ConclaveKind.ShadeOfAscension && group != 0)
                smr.enabled = false;
        }
        PoseRig(bones, m.Clips[definition.Idle], 0, Vector3.zero);
        if (!ServerPresentation.Headless && definition.Kind == Core.ConclaveKind.MysticalCloak && !illusion) prefab.AddComponent<ConclaveCloak>();
        if (!illusion) prefab.AddComponent<ConclaveAnimation>().Kind = definition.Kind;
        return bones;
    }

    /// <summary>
    /// Bones are siblings, so subtracting the root offset moves the whole pose so that the root
    /// bone's sampled position maps to the rig origin.
    /// </summary>
    internal static void PoseRig(Transform[] bones, Clip clip, float time, Vector3 root)
    {
        for (int i = 0; i < bones.Length; i++)
        {
            clip.Joint(time, i, out Vector3 p, out Quaternion q, out Vector3 s);
            bones[i].localPosition = p - root; bones[i].localRotation = q; bones[i].localScale = s;
        }
    }

    /// <summary>
    /// For the three flight clips only, this rotates point about the hull center by the negative of
    /// the hull's yaw and outputs that rotation. For example, a hull facing +X (yaw 90) gives a
    /// -90° turn about Y. Other clips, or a model with no hull bone, return point unchanged with an
    /// identity turn.
    /// </summary>
    internal static Vector3 FlightPoint(Model model, Clip clip, float time, Vector3 point,
        Vector3 root, out Quaternion turn)
    {
        turn = Quaternion.identity;
        if (clip.Name != "Attack_Pass" && clip.Name != "Launch" && clip.Name != "Return_Dock") return point;
        int hull = Array.IndexOf(model.Names, "hull");
        if (hull < 0) return point;
        clip.Joint(time, hull, out _, out Quaternion world, out _);
        Vector3 forward = world * Vector3.forward;
        float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        turn = Quaternion.AngleAxis(-yaw, Vector3.up);
        Vector3 center = model.Center("hull", clip, time) - root;
        return center + turn * (point - center);
    }

    internal static Vector3 FlightLocalPoint(Model model, string bone, Vector3 rest,
        Clip clip, float time)
    {
        // The point is made relative to the sampled root before FlightPoint turns it.
        Vector3 root = clip.Root(time);
        Vector3 point = model.Point(bone, rest, clip, time);
        return FlightPoint(model, clip, time, point - root, root, out _);
    }

    /// <summary>
    /// phase is a fraction of each cycle, scaled by each clip's length, so walk and run stay in
    /// step. Only the horizontal root motion is removed, so the vertical bob remains. blend 0 gives
    /// pure walk and 1 gives pure run.
    /// </summary>
    internal static void PoseGait(Transform[] bones, Clip walk, Clip run, float phase, float blend)
    {
        float ws = phase * walk.Seconds, rs = phase * run.Seconds; Vector3 wr = walk.Root(ws), rr = run.Root(rs); wr.y = rr.y = 0;
        for (int i = 0; i < bones.Length; i++)
        {
            walk.Joint(ws, i, out Vector3 wp, out Quaternion wq, out Vector3 wsize);
            run.Joint(rs, i, out Vector3 rp, out Quaternion rq, out Vector3 rsize);
            bones[i].localPosition = Vector3.Lerp(wp - wr, rp - rr, blend);
            bones[i].localRotation = Quaternion.Slerp(wq, rq, blend);
            bones[i].localScale = Vector3.Lerp(wsize, rsize, blend);
        }
    }

    internal static Mesh Mesh(string name, Vector3[] points, int[] triangles)
    {
        // 32-bit indices are used above 65535 vertices, which the UV sphere never reaches but
        // large models can.
        Mesh m = new() { name = name, indexFormat = points.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16, vertices = points, triangles = triangles };
        Color[] c = new Color[points.Length]; for (int i = 0; i < c.Length; i++) c[i] = Color.white;
        // All vertex colours are white; each mesh joins Assets so Dispose frees it.
        m.colors = c; m.RecalculateNormals(); m.RecalculateBounds(); Assets.Add(m); return m;
    }
    /// <summary>
    /// Sets whichever of the two tint properties the shader has, or neither.
    /// </summary>
    internal static void Tint(Material material, Color color) { if (material.HasProperty("_Color")) material.SetColor("_Color", color); if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color); }
    /// <summary>
    /// Binds a texture with unit scale and zero offset, and enables the keyword unless it is empty.
    /// </summary>
    private static void Map(Material m, string property, Texture texture, string keyword)
    {
        if (!m.HasProperty(property)) throw new InvalidOperationException("Native Conclave shader lacks " + property);
        m.SetTexture(property, texture); m.SetTextureScale(property, Vector2.one); m.SetTextureOffset(property, Vector2.zero);
        if (keyword.Length > 0) m.EnableKeyword(keyword);
    }
    /// <summary>
    /// Embedded resources are looked up under the Beyond.Conclave. prefix.
    /// </summary>
    private static Stream Resource(string name) => typeof(ConclaveArt).Assembly.GetManifestResourceStream("Beyond.Conclave." + name) ?? throw new InvalidDataException("Missing original asset " + name);
    private static Texture2D Texture(string id, string map, bool linear)
    {
        using Stream raw = Resource(id + "_" + map + ".png"); using MemoryStream b = new(); raw.CopyTo(b);
        // The 2×2 size is a placeholder that LoadImage replaces; textures use point filtering and
        // clamp.
        Texture2D t = new(2, 2, TextureFormat.RGBA32, true, linear) { name = id + " " + map, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        // The texture joins Assets before validation, so Dispose still frees it if the check
        // throws. Images must be square, 256 to 2048 wide. They are kept readable for the bump
        // swizzle.
        Assets.Add(t); if (!ImageConversion.LoadImage(t, b.ToArray(), false) || t.width < 256 || t.width > 2048 || t.width != t.height) throw new InvalidDataException("Invalid original texture");
        return t;
    }
    /// <summary>
    /// Every float in the asset passes through this finite check.
    /// </summary>
    private static float F(BinaryReader r) { float f = r.ReadSingle(); if (float.IsNaN(f) || float.IsInfinity(f)) throw new InvalidDataException("Nonfinite original pose"); return f; }
    private static Vector3 V(BinaryReader r) => new(F(r), F(r), F(r));
    /// <summary>
    /// Reads a count and requires it to lie in [min, max].
    /// </summary>
    private static int Count(BinaryReader r, int min, int max) { int c = r.ReadInt32(); if (c < min || c > max) throw new InvalidDataException("Invalid original count"); return c; }
    internal readonly struct Pose
    {
        /// <summary>
        /// Step on the next frame holds values. 1 holds position, rotation and scale; any other
        /// non-zero value holds rotation and scale but still blends position.
        /// </summary>
        internal readonly Vector3 Position, Scale; internal readonly Quaternion Rotation; internal readonly byte Step;
        internal Pose(BinaryReader r) { Position = V(r); Rotation = new(F(r), F(r), F(r), F(r)); Scale = V(r); Step = r.ReadByte(); }
    }
    internal sealed class Clip
    {
        internal string Name = ""; internal float Seconds; internal bool Loop; internal Pose[][] Frames = Array.Empty<Pose[]>(); internal float[][] Scalars = Array.Empty<float[]>();
        /// <summary>
        /// Turns time into a fractional frame index, wrapping for loops and clamping otherwise. For
        /// example, with 2 s and 5 frames, a looped 2.5 s becomes 0.5 s, so position 1 gives a = 1,
        /// b = 2 and mix 0. Unlooped, it clamps to 2 s, so position 4 gives a = b = 4.
        /// </summary>
        internal void Sample(float time,out int a,out int b,out float mix)
        {
            float position=(Loop?Mathf.Repeat(time,Seconds):Mathf.Clamp(time,0,Seconds))/Seconds*(Frames.Length-1);
            a=Mathf.FloorToInt(position);b=Math.Min(a+1,Frames.Length-1);mix=position-a;
        }
        internal void Joint(float time, int index, out Vector3 p, out Quaternion q, out Vector3 s)
        {
            Sample(time, out int a,out int b,out float mix); Pose pa=Frames[a][index],pb=Frames[b][index];
            p=Vector3.Lerp(pa.Position,pb.Position,pb.Step==1?0:mix);q=Quaternion.Slerp(pa.Rotation,pb.Rotation,pb.Step>0?0:mix);
            s=Vector3.Lerp(pa.Scale,pb.Scale,pb.Step>0?0:mix);
        }
        /// <summary>
        /// The root is bone 0's sampled position.
        /// </summary>
        internal Vector3 Root(float time) { Joint(time,0,out Vector3 v,out Quaternion _,out Vector3 _);return v; }
        /// <summary>
        /// Scalar channels always blend linearly and ignore Step.
        /// </summary>
        internal float Scalar(float time,int index){Sample(time,out int a,out int b,out float mix);return Mathf.Lerp(Scalars[a][index],Scalars[b][index],mix);}
    }
    internal sealed class Model
    {
        internal string Id = ""; internal string[] Names = Array.Empty<string>(); internal Vector3[] Centers = Array.Empty<Vector3>(), Tips = Array.Empty<Vector3>(); internal Bounds Bounds;
        internal Mesh[] Meshes = Array.Empty<Mesh>();
        internal readonly Dictionary<string, Clip> Clips = new(StringComparer.Ordinal);
        internal Material Opaque,Alpha;
        internal ConclaveCloak.Topology Contour;
        /// <summary>
        /// Moves a rest-space point by the bone's sampled transform; an unknown bone returns rest
        /// unchanged.
        /// </summary>
        internal Vector3 Point(string bone,Vector3 rest,Clip clip,float time)
        {
            int index=Array.IndexOf(Names,bone);if(index<0)return rest;
            clip.Joint(time,index,out Vector3 p,out Quaternion q,out Vector3 s);return Matrix4x4.TRS(p,q,s).MultiplyPoint3x4(rest);
        }
        internal Vector3 Center(string bone,Clip clip,float time)
        {
            // Falls back to the model bounds center when the bone is missing.
            int index=Array.IndexOf(Names,bone);return index<0?Bounds.center:Point(bone,Centers[index],clip,time);
        }
    }

    /// <summary>
    /// Also disposes the audio bus and VFX assets. Unity's Destroy is deferred to frame end, and
    /// Models is cleared so the next Prepare loads everything again.
    /// </summary>
    internal static void Dispose()
    {
        _prepared = false;
        ConclaveAudioBus.Dispose();
        ConclaveVfxAssets.Dispose();
        foreach (UnityEngine.Object a in Assets) if (a != null) UnityEngine.Object.Destroy(a);
        Assets.Clear(); Models.Clear();
        Energy = Transparent = Warning = null;
        Spark = Sphere = Box = Ring = null;
    }
}
