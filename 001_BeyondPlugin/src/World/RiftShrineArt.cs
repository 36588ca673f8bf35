/*
 * Builds the procedural meshes, textures and materials for rift shrines, caches them per shrine
 * kind, and spawns mesh renderers and particle systems from them. PrepareStep runs a five-stage
 * build, one stage per call, and Ready turns true after the fifth. Later stages read what earlier
 * ones produced, so the stages must run in order. Per-kind materials and glyph meshes are made
 * lazily on first request and reused after that. Cached assets are registered through Own, and
 * Dispose destroys them along with the two particle textures, then resets every field so the build
 * can start again from stage 0.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World
{
    internal sealed class RiftShrineArt : IDisposable
    {
    /// <summary>
    /// Every asset passed through Own, in creation order; Dispose destroys each one that is still
    /// alive.
    /// </summary>
    private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Per-kind caches are indexed by the kind cast to int, so every kind value must fall in 0..9
    /// or the lookup throws IndexOutOfRangeException; a slot stays null until that kind is first
    /// requested.
    /// </summary>
    private readonly Material[] _glows = new Material[10];
    private readonly Material[] _sigilGlows = new Material[10];
    private readonly Material[] _glyphGlows = new Material[10];
    /// <summary>
    /// The second index is the prism facet group 0..2, matching the three submeshes
    /// PartitionCrystal cuts the quartz mesh into.
    /// </summary>
    private readonly Material[,] _crystalGlows = new Material[10, 3];
    private readonly Material[] _fractureMaterials = new Material[10];
    private readonly Material[] _edgeMaterials = new Material[10];
    private readonly Mesh[] _glyphs = new Mesh[10];
    /// <summary>
    /// Holds the shader only when Opaque found the built-in Standard shader; otherwise null, which
    /// sends crystals to the alpha or opaque fallback.
    /// </summary>
    private Shader _standardShader;
    /// <summary>
    /// The native alpha-blended material used as a template for fracture and edge materials, or
    /// null when it could not be found.
    /// </summary>
    private Material _alphaBasis;
    private Texture2D _quartzTexture;
    private bool _transparentCrystal;
    /// <summary>
    /// Counts completed stages; only values 0..4 select work, and calls made after Ready just keep
    /// incrementing it.
    /// </summary>
    private int _step;

        internal Mesh Stone, Gold, Energy, Fractures, CrystalEdges, Sigil;
        internal Material StoneMaterial, GoldMaterial, Particle, Fog;
        internal bool Ready => _step >= 5;

    /// <summary>
    /// A stage that throws leaves _step unchanged, because the increment sits after the switch, so
    /// the next call retries that same stage.
    /// </summary>
    internal void PrepareStep()
    {
        switch (_step)
        {
            case 0:
                // Opaque throws InvalidOperationException when no suitable shader is loaded; the
                // exception is not caught here, so stage 0 is simply retried on the next call.
                Shader opaque = Opaque();
                // A Custom/StaticRock or Custom/Piece shader is still used for stone and gold, but
                // leaves this null, so quartz cannot use the Standard Fade path.
                _standardShader = opaque.name == "Standard" ? opaque : null;
                Texture2D stoneTexture = Own(WeatheredStone());
                StoneMaterial = Own(new Material(opaque)
                {
                    name = "Beyond original weathered shrine basalt",
                    mainTexture = stoneTexture,
                    mainTextureScale = Vector2.one,
                    mainTextureOffset = Vector2.zero,
                    enableInstancing = false
                });
                // A new material starts with the shader's defaults; sanitizing forces plain opaque
                // blending, no instancing, and no normal-map, snow, rain or triplanar paths.
                SanitizeOpaque(StoneMaterial);
                Tint(StoneMaterial, Color.white);
                // HasProperty guards let the same code run on custom shaders that lack these
                // properties.
                if (StoneMaterial.HasProperty("_Glossiness")) StoneMaterial.SetFloat("_Glossiness", 0.09f);
                if (StoneMaterial.HasProperty("_Metallic")) StoneMaterial.SetFloat("_Metallic", 0.03f);
                // GoldMaterial is later copied as the template for every Glow material, so its
                // shader and settings carry into all of them.
                GoldMaterial = Own(new Material(opaque) { name = "Beyond aged gold shrine channels", mainTexture = Own(GoldTexture()), mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero });
                SanitizeOpaque(GoldMaterial);
                Tint(GoldMaterial, new Color(0.68f, 0.48f, 0.19f));
                if (GoldMaterial.HasProperty("_Metallic")) GoldMaterial.SetFloat("_Metallic", 0.64f);
                if (GoldMaterial.HasProperty("_Glossiness")) GoldMaterial.SetFloat("_Glossiness", 0.3f);
                break;
            case 1:
                Stone = Own(Mesh("Original fractured slender shrine stone", RiftShrineSculpt.Stone()));
                break;
            case 2:
                Gold = Own(Mesh("Original shrine gold rune channels", RiftShrineSculpt.Gold()));
                break;
            case 3:
                // Energy, Fractures and CrystalEdges are drawn together by DrawCrystal and share
                // the same origin.
                Energy = Own(Mesh("Original natural five-point quartz cluster", RiftShrineSculpt.Energy()));
                Fractures = Own(Mesh("Original quartz internal cleavage and inclusions", RiftShrineSculpt.CrystalFractures()));
                CrystalEdges = Own(Mesh("Original fine quartz facet highlights", RiftShrineSculpt.CrystalEdges()));
                _quartzTexture = Own(QuartzTexture());
                // A failed native lookup is treated as having no alpha template, not as an error.
                try { _alphaBasis = CosmicPortalAssets.Native("Alpha Blended"); } catch (InvalidOperationException) { _alphaBasis = null; }
                _transparentCrystal = _standardShader != null || _alphaBasis != null;
                // The logged shader follows the same precedence DrawCrystal uses: Standard, then
                // the alpha template's shader, then the stone shader.
                BeyondPlugin.Instance?.LoggerForWorld("Shrine quartz shader " +
                    (_standardShader ?? _alphaBasis?.shader ?? StoneMaterial.shader).name +
                    "; fresh non-refracting mesh material, " +
                    (_standardShader != null ? "Standard Fade" : _alphaBasis != null ? "legacy alpha fallback" : "opaque mineral fallback") +
                    ". Original meshes/albedo; native socket alignment requires in-game review.");
                // This must run before any DrawCrystal call, which assigns three prism materials
                // by submesh index.
                PartitionCrystal(Energy);
                break;
            case 4:
                Sigil = Own(Mesh("Original hovering circular shrine sigil", RiftShrineSculpt.Sigil()));
                // The particle materials are optional; a failed native lookup leaves them null.
                // Own tracks only the material, so Dispose destroys their textures separately.
                try { Particle = Own(ParticleMaterial()); } catch (InvalidOperationException) { Particle = null; }
                try { Fog = Own(ParticleMaterial(true)); } catch (InvalidOperationException) { Fog = null; }
                // This union of bounds is built only for the log line below.
                Bounds bounds = Stone.bounds; bounds.Encapsulate(Gold.bounds); bounds.Encapsulate(Energy.bounds);
                bounds.Encapsulate(Fractures.bounds); bounds.Encapsulate(CrystalEdges.bounds);
                // The sigil is measured after shifting it 2.33 up, so the logged size includes the
                // space above the stone where it hovers.
                Bounds hover = Sigil.bounds; hover.center += Vector3.up * 2.33f; bounds.Encapsulate(hover);
                BeyondPlugin.Instance?.LoggerForWorld("Shrine solid shader " + StoneMaterial.shader.name +
                    "; native metre mesh bounds XYZ " + bounds.size.ToString("F4") +
                    "; private material instancing disabled. Native appearance requires in-game review.");
                break;
        }
        _step++;
    }

    /// <summary>
    /// The ref local aliases the array slot, so the ??= assignment stores the new mesh in the
    /// cache; later calls for that kind return the same mesh.
    /// </summary>
    internal Mesh Glyph(RiftShrineKind kind)
    {
        ref Mesh glyph = ref _glyphs[(int)kind];
        return glyph ?? (glyph = Own(Mesh("Original shrine " + Name(kind) + " inset rune", RiftShrineSculpt.Glyph((int)kind))));
    }

    /// <summary>
    /// Copies GoldMaterial, so stage 0 must already be done. The white texture leaves the tint
    /// alone to set the colour. Example for Frenzy (1, .22, .13): the tint moved 25% toward white
    /// is (1, .415, .3475), and the emission at 1.4× is (1.4, .308, .182).
    /// </summary>
    internal Material Glow(RiftShrineKind kind)
    {
        if (_glows[(int)kind] != null) return _glows[(int)kind];
        Material m = Own(new Material(GoldMaterial)
        {
            name = "Beyond " + Name(kind) + " shrine inner glow",
            mainTexture = Texture2D.whiteTexture
        });
        Color color = ColorFor(kind);
        Tint(m, Color.Lerp(color, Color.white, .25f));
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", .08f);
        // Emission was switched off by SanitizeOpaque on the gold template, so the keyword is
        // enabled again here.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", color * 1.4f);
        }
        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
        _glows[(int)kind] = m;
        return m;
    }

    /// <summary>
    /// Copies the kind's Glow material, creating it if needed, and keeps its tint but lowers
    /// emission to 1.05× the kind colour so the hovering frame is dimmer than the inset glow.
    /// </summary>
    internal Material SigilGlow(RiftShrineKind kind)
    {
        if (_sigilGlows[(int)kind] != null) return _sigilGlows[(int)kind];
        Material material = Own(new Material(Glow(kind))
        {
            name = "Beyond softly glowing " + Name(kind) + " hovering frame"
        });
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", ColorFor(kind) * 1.05f);
        _sigilGlows[(int)kind] = material;
        return material;
    }

    /// <summary>
    /// Moves the kind colour 40% toward a warm gold before tinting. Example for Xp (.71, .29, 1):
    /// the result is (.826, .518, .828), and the emission is 1.2× that.
    /// </summary>
    internal Material GlyphGlow(RiftShrineKind kind)
    {
        if (_glyphGlows[(int)kind] != null) return _glyphGlows[(int)kind];
        Material material = Own(new Material(Glow(kind))
        {
            name = "Beyond glowing " + Name(kind) + " hovering symbol"
        });
        Color color = Color.Lerp(ColorFor(kind), new Color(1.0f, 0.86f, 0.57f), 0.4f);
        Tint(material, color);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 1.2f);
        _glyphGlows[(int)kind] = material;
        return material;
    }

    /// <summary>
    /// Needs stage 3 done, for the quartz meshes and texture. Materials are cached per kind, but
    /// each call adds new child objects: an optional fracture layer, the prism, and the facet
    /// edges. It returns the prism renderer. None of the three casts or receives shadows.
    /// </summary>
    internal MeshRenderer DrawCrystal(Transform parent, RiftShrineKind kind)
    {
        Material[] prism = new Material[3];
        for (int i = 0; i < 3; i++)
        {
            if (_crystalGlows[(int)kind, i] == null)
            {
                // Faked facet lighting: group 0 (downward faces) is darkest at .58, group 1
                // (sideways faces with x + z > 0) is .78, and group 2 (upward and the remaining
                // sideways faces) is full brightness.
                float scale = i == 0 ? .58f : i == 1 ? .78f : 1.0f;
                Material material = Own(new Material(_standardShader ?? _alphaBasis?.shader ?? StoneMaterial.shader)
                {
                    name = "Beyond " + Name(kind) + " original quartz prism facet " + i,
                    mainTexture = _quartzTexture,
                    mainTextureScale = Vector2.one,
                    mainTextureOffset = Vector2.zero
                });
                // Sanitizing first resets the blend state and keywords; MineralTransparent later
                // turns blending back on, so this order matters.
                SanitizeOpaque(material);
                Color color = Color.Lerp(new Color(.87f,.94f,1f), ColorFor(kind), .22f) * scale;
                // Multiplying the colour by the scale also scaled its alpha, so alpha is set
                // afterwards: .46 when transparent, otherwise fully opaque.
                color.a = _transparentCrystal ? .46f : 1f;
                MineralTint(material, color);
                Set(material, "_Glossiness", .94f);
                Set(material, "_Metallic", 0);
                if (_transparentCrystal)
                {
                    // Within the transparent range, fracture sheets draw at 2998, prisms at 3000
                    // and edge glints at 3002, so inner planes are drawn first and highlights
                    // last.
                    MineralTransparent(material, 3000);
                    // Back-face culling keeps the far side of each prism from blending over its
                    // front.
                    Set(material, "_Cull", (float)CullMode.Back);
                }
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    // A faint 8.5% kind colour plus a small bluish floor keeps the quartz from
                    // rendering fully black in shadow.
                    material.SetColor("_EmissionColor", ColorFor(kind) * .085f + new Color(.045f,.05f,.06f));
                }
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", _quartzTexture);
                _crystalGlows[(int)kind, i] = material;
            }
            prism[i] = _crystalGlows[(int)kind, i];
        }
        // The fracture layer copies _alphaBasis, so it is drawn only when that template exists.
        if (_transparentCrystal && _alphaBasis != null)
        {
            if (_fractureMaterials[(int)kind] == null)
            {
                Material fracture = Own(new Material(_alphaBasis)
                {
                    name = "Beyond quiet internal quartz growth planes",
                    mainTexture = _quartzTexture,
                    mainTextureScale = Vector2.one,
                    mainTextureOffset = Vector2.zero
                });
                Color c = Color.Lerp(Color.white, ColorFor(kind), .12f); c.a = .31f;
                // Culling is off so the thin internal sheets are visible from both sides.
                Tint(fracture, c); Transparent(fracture, 2998); Set(fracture, "_Cull", (float)CullMode.Off);
                _fractureMaterials[(int)kind] = fracture;
            }
            Draw(parent, "Quartz internal cleavage sheets and inclusions", Fractures, _fractureMaterials[(int)kind], false);
        }
        if (_edgeMaterials[(int)kind] == null)
        {
            // Without an alpha template, the edges fall back to an opaque copy of the kind's Glow
            // material and keep full alpha.
            Material edge = Own(new Material(_alphaBasis ?? Glow(kind))
            {
                name = "Beyond fine pale quartz facet glints",
                mainTexture = Texture2D.whiteTexture
            });
            Color color = Color.Lerp(Color.white, ColorFor(kind), .12f);
            color.a = _alphaBasis != null ? .56f : 1f;
            Tint(edge, color);
            if (_alphaBasis != null) Transparent(edge, 3002);
            if (edge.HasProperty("_EmissionColor")) edge.SetColor("_EmissionColor", color * .16f);
            _edgeMaterials[(int)kind] = edge;
        }
        // Draw assigns one material; the next line replaces it with all three, one per submesh
        // from PartitionCrystal.
        MeshRenderer renderer = Draw(parent, "Long uneven natural quartz prisms", Energy, prism[0], false);
        renderer.sharedMaterials = prism;
        Draw(parent, "Fine pale quartz facet-edge highlights", CrystalEdges, _edgeMaterials[(int)kind], false);
        return renderer;
    }

    /// <summary>
    /// Some shaders declare blend, cull or depth-write properties as Int, so the value is written
    /// with the setter that matches the declared type. Missing properties are skipped.
    /// </summary>
    private static void Set(Material material, string name, float value)
    {
        if (!material.HasProperty(name)) return;
        int property = material.shader.FindPropertyIndex(name);
        if (property >= 0 && material.shader.GetPropertyType(property) == ShaderPropertyType.Int)
            material.SetInteger(name, (int)value);
        else material.SetFloat(name, value);
    }

    /// <summary>
    /// Standard alpha blending: no depth writes, source alpha over one minus source alpha, and a
    /// fixed render queue.
    /// </summary>
    private static void Transparent(Material material, int queue)
    {
        Set(material, "_ZWrite", 0); Set(material, "_SrcBlend", (float)BlendMode.SrcAlpha);
        Set(material, "_DstBlend", (float)BlendMode.OneMinusSrcAlpha); material.renderQueue = queue;
    }

    /// <summary>
    /// On the Standard shader, _Mode 2 is its Fade mode, which needs _ALPHABLEND_ON. Other shaders
    /// get that keyword disabled. The RenderType tag marks the material as transparent for
    /// replacement passes.
    /// </summary>
    private static void MineralTransparent(Material material, int queue)
    {
        Transparent(material, queue);
        material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        if (material.shader.name == "Standard")
        {
            Set(material, "_Mode", 2f);
            material.EnableKeyword("_ALPHABLEND_ON");
        }
        else material.DisableKeyword("_ALPHABLEND_ON");
        material.SetOverrideTag("RenderType", "Transparent"); material.renderQueue = queue;
    }

    private static void MineralTint(Material material, Color color)
    {
        // The legacy alpha-blended Particles shader doubles its tint, so halve it.
        Tint(material, material.shader.name == "Legacy Shaders/Particles/Alpha Blended" ? color * .5f : color);
    }

    /// <summary>
    /// Splits the mesh's triangles into three submeshes by the normal of each triangle's first
    /// vertex. Example: normal (0, -1, 0) goes to 0, (.7, 0, .7) has x + z = 1.4 and goes to 1, and
    /// (0, 1, 0) goes to 2. Each triangle lands in exactly one list, and a list may be empty.
    /// </summary>
    private static void PartitionCrystal(Mesh mesh)
    {
        List<int>[] faces = { new List<int>(), new List<int>(), new List<int>() };
        int[] triangles = mesh.triangles; Vector3[] normals = mesh.normals;
        for (int i = 0; i < triangles.Length; i += 3)
        {
            Vector3 n = normals[triangles[i]];
            int face = n.y > .18f ? 2 : n.y < -.18f ? 0 : (n.x + n.z > 0 ? 1 : 2);
            faces[face].Add(triangles[i]); faces[face].Add(triangles[i + 1]); faces[face].Add(triangles[i + 2]);
        }
        mesh.subMeshCount = 3;
        // Vertices are unchanged, so bounds are not recalculated.
        for (int i = 0; i < 3; i++) mesh.SetTriangles(faces[i], i, false);
    }

    /// <summary>
    /// Untranslated labels, used in asset and object names; any kind not matched earlier falls
    /// through to Wellspring.
    /// </summary>
    internal static string Name(RiftShrineKind kind) =>
        kind == RiftShrineKind.Xp ? "XP shrine" : kind == RiftShrineKind.Haste ? "Haste shrine" :
            kind == RiftShrineKind.Clarity ? "Regeneration shrine" :
            kind == RiftShrineKind.Fortitude ? "Aegis shrine" : kind == RiftShrineKind.Frenzy ? "Frenzy shrine" :
            kind == RiftShrineKind.SpiritWhetstone ? "Attribute shrine" : kind == RiftShrineKind.Might ? "Might shrine" :
            kind == RiftShrineKind.Ward ? "Ward shrine" : kind == RiftShrineKind.Endurance ? "Endurance shrine" : "Wellspring shrine";

    /// <summary>
    /// The same mapping as Name, but each label goes through L.Text for on-screen use.
    /// </summary>
    internal static string DisplayName(RiftShrineKind kind) =>
        kind == RiftShrineKind.Xp ? L.Text("XP shrine") : kind == RiftShrineKind.Haste ? L.Text("Haste shrine") :
            kind == RiftShrineKind.Clarity ? L.Text("Regeneration shrine") :
            kind == RiftShrineKind.Fortitude ? L.Text("Aegis shrine") : kind == RiftShrineKind.Frenzy ? L.Text("Frenzy shrine") :
            kind == RiftShrineKind.SpiritWhetstone ? L.Text("Attribute shrine") : kind == RiftShrineKind.Might ? L.Text("Might shrine") :
            kind == RiftShrineKind.Ward ? L.Text("Ward shrine") : kind == RiftShrineKind.Endurance ? L.Text("Endurance shrine") : L.Text("Wellspring shrine");

    /// <summary>
    /// Any kind not matched earlier gets the final blue (.14, .42, 1).
    /// </summary>
    internal static Color ColorFor(RiftShrineKind kind) =>
        kind == RiftShrineKind.Xp ? new Color(.71f,.29f,1) : kind == RiftShrineKind.Haste ? new Color(.16f,.88f,1) :
            kind == RiftShrineKind.Clarity ? new Color(.28f,.94f,.33f) : kind == RiftShrineKind.Fortitude ? new Color(.3f,.66f,1) :
            kind == RiftShrineKind.Frenzy ? new Color(1,.22f,.13f) : kind == RiftShrineKind.SpiritWhetstone ? new Color(.95f,.67f,1) :
            kind == RiftShrineKind.Might ? new Color(1,.64f,.14f) : kind == RiftShrineKind.Ward ? new Color(.55f,.74f,.95f) :
            kind == RiftShrineKind.Endurance ? new Color(.64f,.94f,.24f) : new Color(.14f,.42f,1);

    /// <summary>
    /// Unpacks flat arrays: three floats per position and normal, two per UV. The vertex count is
    /// Vertices.Length / 3, and Normals and UV must hold at least matching counts or indexing
    /// throws. In the initializer, vertices are set before triangles, as Unity requires, so every
    /// index refers to an existing vertex.
    /// </summary>
    internal static Mesh Mesh(string name, RiftShrineSculpt.Geometry data)
    {
        Vector3[] vertices = new Vector3[data.Vertices.Length / 3], normals = new Vector3[vertices.Length];
        Vector2[] uv = new Vector2[vertices.Length]; Color[] colors = new Color[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(data.Vertices[i*3], data.Vertices[i*3+1], data.Vertices[i*3+2]);
            normals[i] = new Vector3(data.Normals[i*3], data.Normals[i*3+1], data.Normals[i*3+2]);
            uv[i] = new Vector2(data.UV[i*2], data.UV[i*2+1]); colors[i] = Color.white;
        }
        Mesh mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uv, colors = colors, triangles = data.Triangles };
        // Tangents come from the normals and UVs and need both to be set first; bounds come from
        // the vertices.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Creates a fresh child object with an identity local transform, so the mesh sits exactly at
    /// the parent's origin. The shadow flag controls both casting and receiving.
    /// </summary>
    internal static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Material material, bool shadow = true)
    {
        GameObject drawing = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        drawing.transform.SetParent(parent, false);
        drawing.transform.localPosition = Vector3.zero;
        drawing.transform.localRotation = Quaternion.identity;
        drawing.transform.localScale = Vector3.one;
        drawing.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = drawing.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = shadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
        renderer.receiveShadows = shadow;
        return renderer;
    }

    /// <summary>
    /// Tries three passes in order: any loaded usable material on the Standard shader; then
    /// materials on four named prefabs, filtered by OriginalSolidMaterial; then any loaded material
    /// whose shader name does not start with "VPO/", filtered the same way. It throws when all
    /// three passes fail.
    /// </summary>
    private static Shader Opaque()
    {
        Material[] loaded = Resources.FindObjectsOfTypeAll<Material>();
        foreach (Material candidate in loaded)
            if (Usable(candidate) && candidate.shader.name == "Standard") return candidate.shader;

        string[] sources = { "stone_floor_2x2", "piece_stonecutter", "rock4_coast", "wood_beam" };
        foreach (string source in sources)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab == null) continue;
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material candidate in renderer.sharedMaterials)
                    if (OriginalSolidMaterial(candidate) is { } original) return original.shader;
        }
        foreach (Material candidate in loaded)
            if (candidate != null && candidate.shader != null && !candidate.shader.name.StartsWith("VPO/", StringComparison.Ordinal) &&
                OriginalSolidMaterial(candidate) is { } original) return original.shader;
        throw new InvalidOperationException("No supported loaded opaque shrine material.");
    }

    /// <summary>
    /// Requires a shader supported on this GPU, one that is not Unity's error shader, and a
    /// _MainTex property so that assigning mainTexture has an effect.
    /// </summary>
    private static bool Usable(Material material) => material != null && material.shader != null &&
        material.shader.isSupported && material.shader.name != "Hidden/InternalErrorShader" && material.HasProperty("_MainTex");

    private static void SanitizeOpaque(Material m)
    {
        // Clearing shaderKeywords drops every keyword; the explicit DisableKeyword list below also
        // runs.
        m.enableInstancing = false; m.shaderKeywords = Array.Empty<string>();
        string[] keywords = { "INSTANCING_ON", "PROCEDURAL_INSTANCING_ON", "DOTS_INSTANCING_ON", "_NORMALMAP", "_METALLICGLOSSMAP",
            "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_ADDSNOW_ON", "_ADDRAIN_ON", "_USESTYLES_ON", "_TRIPLANARMAP_ON", "_EMISSION" };
        foreach (string keyword in keywords) m.DisableKeyword(keyword);
        // Every texture slot except the main one is cleared, so no normal, metallic or detail map
        // from shader defaults remains.
        foreach (string property in m.GetTexturePropertyNames()) if (property != "_MainTex") m.SetTexture(property, null);
        string[] floats = { "_BumpScale", "_MossAlpha", "_MossBlend", "_UseStyles", "_TriplanarMap", "_AddSnow", "_AddRain", "_SnowLevel" };
        foreach (string property in floats) Set(m, property, 0);
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0);
        if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)BlendMode.One);
        if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)BlendMode.Zero);
        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        // A renderQueue of -1 means the shader's own queue is used.
        m.renderQueue = -1; m.SetOverrideTag("RenderType", "Opaque");
    }

    /// <summary>
    /// Builds a 32×32 radial falloff sprite, with dx and dy scaled to -1..1 and alpha = (1 − r²)^p
    /// clamped at 0. At r = .5 alpha is about .61 for mist (p 1.7) and .42 for motes (p 3); the
    /// corners are 0. PrepareStep catches the InvalidOperationException that the native lookup can
    /// throw.
    /// </summary>
    internal static Material ParticleMaterial(bool mist = false)
    {
        Material source = CosmicPortalAssets.Native(mist ? "Alpha Blended" : "Additive");
        int size = 32;
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false)
        { name = mist ? "Beyond original soft socket mist" : "Beyond original quiet shrine mote" };
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            float dx = (x - (size - 1) * .5f) / ((size - 1) * .5f), dy = (y - (size - 1) * .5f) / ((size - 1) * .5f);
            float d2 = dx * dx + dy * dy; float a = Mathf.Pow(Mathf.Clamp01(1 - d2), mist ? 1.7f : 3f);
            pixels[y * size + x] = new Color(1, 1, 1, a);
        }
        // Apply without mipmaps, and mark the texture no longer readable to release its CPU copy.
        // The texture is not tracked by Own, so DestroyParticleMaterial or Dispose must free it.
        t.SetPixels(pixels); t.Apply(false, true);
        Material material = new Material(source) { name = "Beyond bounded shrine motes", mainTexture = t };
        Tint(material, Color.white);
        return material;
    }

    /// <summary>
    /// Frees a material from ParticleMaterial together with its generated texture; null is ignored.
    /// </summary>
    internal static void DestroyParticleMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }

        if (material.mainTexture != null)
        {
            UnityEngine.Object.Destroy(material.mainTexture);
        }
        UnityEngine.Object.Destroy(material);
    }

    internal static ParticleSystem Motes(Transform parent, Material material, RiftShrineKind kind, bool actor, float radius = .18f, float height = .7f)
    {
        // Configure inactive; changing these modules after a named
        // ParticleSystem has become active can crash Valheim in
        // UnityEngine.ParticleSystem.StopEmittingAndClear.
        GameObject drawing = new GameObject(actor ? "Beyond temporary shrine blessing motes" : "Beyond shrine inset motes");
        // Everything below is configured while the object is inactive, as the comment above
        // requires.
        drawing.SetActive(false);
        drawing.transform.SetParent(parent, false);
        ParticleSystem particles = drawing.AddComponent<ParticleSystem>();
        var main = particles.main; main.playOnAwake = false; main.loop = true; main.duration = 4;
        main.maxParticles = actor ? 12 : 20;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.8f, 1.7f);
        // Blessing motes on an actor are larger, fewer (12 rather than 20) and fainter (alpha .36
        // rather than .65) than inset motes.
        main.startSize = new ParticleSystem.MinMaxCurve(actor ? .024f : .014f, actor ? .055f : .036f);
        main.startSpeed = actor ? .09f : .055f; main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.cullingMode = ParticleSystemCullingMode.Pause;
        Color c = ColorFor(kind); c.a = actor ? .36f : .65f; main.startColor = c;
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        ParticleSystem.ShapeModule shape = particles.shape; shape.shapeType = ParticleSystemShapeType.Box;
        // The box spans the radius on each side; with the defaults it is .36 × .7 × .36, in local
        // space because simulation is local.
        shape.scale = new Vector3(radius * 2, height, radius * 2);
        var emission = particles.emission; emission.rateOverTime = actor ? 4 : 5;
        var velocity = particles.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.y = .09f;
        var color = particles.colorOverLifetime; color.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.75f, .15f), new GradientAlphaKey(.5f, .65f), new GradientAlphaKey(0, 1) });
        color.color = gradient;
        var collision = particles.collision; collision.enabled = false;
        var trigger = particles.trigger; trigger.enabled = false;
        ParticleSystemRenderer renderer = drawing.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        // Caps each particle at 8% of the viewport size so motes stay small up close.
        renderer.maxParticleSize = .08f;
        drawing.SetActive(true);
        // If the parent hierarchy is inactive, the system is left unplayed.
        if (drawing.activeInHierarchy) particles.Play(false);
        return particles;
    }

    /// <summary>
    /// Set up the same way as Motes, inactive first. The aura variant sits higher, at 1.79 rather
    /// than 1.56, with fewer, larger and slower particles.
    /// </summary>
    internal static ParticleSystem SocketMist(Transform parent, Material material, RiftShrineKind kind, bool aura)
    {
        GameObject drawing = new GameObject(aura ? "Beyond bounded crystal colour glow" : "Beyond bounded socket mist");
        drawing.SetActive(false);
        drawing.transform.SetParent(parent, false);
        drawing.transform.localPosition = new Vector3(0, aura ? 1.79f : 1.56f, 0);
        ParticleSystem particles = drawing.AddComponent<ParticleSystem>();
        var main = particles.main; main.playOnAwake = false; main.loop = true; main.duration = 5;
        main.maxParticles = aura ? 8 : 24;
        main.startLifetime = new ParticleSystem.MinMaxCurve(aura ? 1.1f : 1.8f, aura ? 1.8f : 3f);
        main.startSize = new ParticleSystem.MinMaxCurve(aura ? .38f : .17f, aura ? .55f : .31f);
        main.startSpeed = aura ? .008f : .025f;
        Color color = ColorFor(kind); color.a = aura ? .18f : .22f; main.startColor = color;
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.cullingMode = ParticleSystemCullingMode.Pause;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        // Rotating the circle 90° about X lays it flat, so particles rise from a horizontal disc.
        shape.radius = aura ? .1f : .19f; shape.rotation = new Vector3(90, 0, 0);
        // A thickness of 1 emits anywhere across the disc; .25 emits only from the outer quarter
        // of the radius, giving a ring.
        shape.radiusThickness = aura ? 1 : .25f;
        var emission = particles.emission; emission.rateOverTime = aura ? 3 : 6;
        var velocity = particles.velocityOverLifetime; velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.y = aura ? .014f : .055f;
        var colorModule = particles.colorOverLifetime; colorModule.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.85f, .22f), new GradientAlphaKey(.55f, .62f), new GradientAlphaKey(0, 1) });
        colorModule.color = gradient;
        var collision = particles.collision; collision.enabled = false;
        var trigger = particles.trigger; trigger.enabled = false;
        ParticleSystemRenderer renderer = drawing.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        // Mist is allowed larger on-screen particles than motes: 18% of the viewport rather than
        // 8%.
        renderer.maxParticleSize = .18f;
        drawing.SetActive(true);
        if (drawing.activeInHierarchy) particles.Play(false);
        return particles;
    }

    /// <summary>
    /// SetPixelData fills mip level 0 from the sculpt albedo bytes, which must match 128×128
    /// RGBA32. Apply(true, true) then builds the mip chain and drops the CPU copy.
    /// </summary>
    private static Texture2D WeatheredStone()
    {
        Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "Beyond original weathered violet basalt microalbedo" };
        texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Repeat; texture.anisoLevel = 2;
        texture.SetPixelData(RiftShrineSculpt.Albedo(false), 0); texture.Apply(true, true); return texture;
    }

    /// <summary>
    /// A 32×32 counterpart built from the gold albedo bytes, filled and finalized the same way.
    /// </summary>
    private static Texture2D GoldTexture()
    {
        Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, true) { name = "Beyond original pitted aged gold inlay" };
        texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Trilinear;
        texture.SetPixelData(RiftShrineSculpt.Albedo(true), 0); texture.Apply(true, true); return texture;
    }

    /// <summary>
    /// The quartz texture is used both as the prism albedo and as the prism emission map.
    /// </summary>
    private static Texture2D QuartzTexture()
    {
        Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, true)
        { name = "Beyond original quartz growth bands and cleavage microalbedo" };
        texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Repeat; texture.anisoLevel = 2;
        texture.SetPixelData(RiftShrineSculpt.QuartzAlbedo(), 0); texture.Apply(true, true); return texture;
    }

    /// <summary>
    /// Sets whichever colour property the shader has: _Color on Standard-style shaders, _TintColor
    /// on legacy particle shaders, or both if both exist.
    /// </summary>
    private static void Tint(Material material, Color color)
    {
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
    }

    /// <summary>
    /// Returns its argument so construction can be wrapped inline while still being recorded for
    /// Dispose.
    /// </summary>
    private T Own<T>(T asset) where T : UnityEngine.Object { _owned.Add(asset); return asset; }

    public void Dispose()
    {
        // The particle textures are not in _owned, so they are destroyed here explicitly.
        if (Particle != null && Particle.mainTexture != null) UnityEngine.Object.Destroy(Particle.mainTexture);
        if (Fog != null && Fog.mainTexture != null) UnityEngine.Object.Destroy(Fog.mainTexture);
        // The null checks skip assets Unity has already destroyed elsewhere.
        foreach (UnityEngine.Object obj in _owned) if (obj != null) UnityEngine.Object.Destroy(obj);
        _owned.Clear(); Array.Clear(_glyphs, 0, _glyphs.Length); Array.Clear(_glows, 0, _glows.Length); Array.Clear(_glyphGlows, 0, _glyphGlows.Length);
        Array.Clear(_sigilGlows, 0, _sigilGlows.Length);
        Array.Clear(_crystalGlows, 0, _crystalGlows.Length);
        Array.Clear(_fractureMaterials, 0, _fractureMaterials.Length);
        Array.Clear(_edgeMaterials, 0, _edgeMaterials.Length);
        Stone = Gold = Energy = Fractures = CrystalEdges = Sigil = null; StoneMaterial = GoldMaterial = Particle = Fog = null;
        // Resetting _step to 0 clears Ready, so PrepareStep has to run all five stages again
        // before the assets can be used.
        _standardShader = null; _alphaBasis = null; _quartzTexture = null; _transparentCrystal = false; _step = 0;
    }

    /// <summary>
    /// Passes the candidate through VpoSceneryAdapter.OriginalMaterial, then accepts the result
    /// only if it is usable, sits below queue 2450 (Unity's AlphaTest queue, so opaque geometry
    /// only), and uses one of three known solid shaders. Otherwise it returns null.
    /// </summary>
    internal static Material OriginalSolidMaterial(Material candidate)
    {
        if (candidate == null)
        {
            return null;
        }

        Material original = Beyond.Plugin.Integration.VpoSceneryAdapter.OriginalMaterial(candidate);
        if (!Usable(original) || original.renderQueue >= 2450 ||
            original.shader.name is not ("Custom/StaticRock" or "Custom/Piece" or "Standard"))
        {
            return null;
        }

        // A different object came back from the adapter, so the substitution is logged.
        if (original != candidate)
        {
            BeyondPlugin.Instance?.LoggerForWorld("Shrine recovered original solid material " +
                original.name + " (" + original.shader.name + ") from VPO replacement " +
                candidate.name + ".");
        }

        return original;
    }
}
}
