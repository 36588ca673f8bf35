/*
 * Builds, on demand, the shared meshes, textures and materials for two portal visuals, then
 * attaches instances of them under a given transform. Attach and AttachReturn each run their own
 * Prepare step the first time they are called. Each then creates an inactive root, adds mesh
 * renderers that share the cached assets, a point light and particle systems, passes the renderers
 * to a motion component, activates the root and starts the particles. Every asset created through
 * Own is recorded, so Dispose can destroy them all together and force both sets to be rebuilt on
 * the next attach. CosmicFlowMesh rewrites a mesh's UVs or vertex colours from a time value, at
 * most ten times a second.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beyond.Plugin.World;

/// <summary>
/// Holds one cached asset set for each visual. Attached instances reference these by shared mesh
/// and material, so destroying them through Dispose affects every instance.
/// </summary>
internal sealed class CosmicPortalAssets : IDisposable {
    /// <summary>
    /// Every Unity object this class creates, in creation order; PrepareReturn relies on that order
    /// to roll back only its own additions.
    /// </summary>
    private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
    private Mesh _surface;
    private readonly Mesh[] _strands = new Mesh[3];
    /// <summary>
    /// Wraps _surface and is passed to each motion component, so every cosmic aperture drives the
    /// same animated mesh.
    /// </summary>
    private CosmicFlowMesh _flow;
    private Material _sky, _plasma, _mist, _spark;
    /// <summary>
    /// Set only after Prepare completes every step; cleared by Dispose so the next Attach rebuilds.
    /// </summary>
    private bool _ready;

    private T Own<T>(T asset) where T : UnityEngine.Object { _owned.Add(asset); return asset; }

    internal void Attach(Transform interaction) {
        // With no graphics device nothing is built, so no assets are created in that case.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        if (!_ready) Prepare();
        var root = new GameObject("Beyond cosmic aperture");
        // The root stays inactive while children are added, so nothing wakes before it is
        // configured; particles are started by hand at the end.
        root.SetActive(false);
        root.transform.SetParent(interaction, false);
        var scale = interaction.localScale;
        // Cancels the interaction transform's own local scale so the visual is built in unit
        // space: a scale of (2, 4, 1) gives the root (0.5, 0.25, 1). Scales inherited from higher
        // parents are not undone.
        root.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
        var surface = Draw(root.transform, "Deep astronomical veil", _surface, _sky);
        var strands = new MeshRenderer[3];
        for (var i = 0; i < 3; i++) strands[i] = Draw(root.transform, "Living plasma strand " + i, _strands[i], _plasma);
        var portalLight = new GameObject("Violet portal spill");
        portalLight.transform.SetParent(root.transform, false);
        var light = portalLight.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 5.5f;
        light.color = TrialWorld.PortalColor;
        light.intensity = 1.6f;
        light.shadows = LightShadows.None;

        // Rate times lifetime stays under each particle limit: 42 per second × 2.4 s ≈ 101 of 128,
        // 12 × 3.2 ≈ 38 of 48, 14 × 4 = 56 of 64.
        Particles(root.transform, "Ionized rim motes", _spark, 128, 42f, 0.035f, 0.1f, 2.4f, true,
            new Color(0.65f, 0.4f, 1f, 0.8f));
        Particles(root.transform, "Living aperture nebula", _mist, 48, 12f, 0.24f, 0.52f, 3.2f, false,
            new Color(0.37f, 0.22f, 0.8f, 0.12f));
        Particles(root.transform, "Aperture star glints", _spark, 64, 14f, 0.012f, 0.035f, 4f, false,
            new Color(0.8f, 0.86f, 1f, 0.9f));

        root.AddComponent<CosmicPortalMotion>().Initialize(surface, strands, light, _flow);
        root.SetActive(true);
        // Play is required because Particles turns playOnAwake off.
        foreach (var particle in root.GetComponentsInChildren<ParticleSystem>()) particle.Play();
    }

    private void Prepare() {
        try {
            var alpha = Native("Alpha Blended");
            var additive = Native("Additive");
            const string artName = "Beyond.Portal.CosmicAperture.png";
            // The embedded image is required; if it is absent this throws, and the catch destroys
            // whatever was already owned.
            using var source = typeof(CosmicPortalAssets).Assembly.GetManifestResourceStream(artName)
                ?? throw new System.IO.InvalidDataException("Missing original cosmic portal art.");
            using var copy = new System.IO.MemoryStream();
            source.CopyTo(copy);
            var aperture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true)
                { name = "Beyond original cosmic aperture", wrapMode = TextureWrapMode.Clamp,
                  filterMode = FilterMode.Bilinear, anisoLevel = 2 });
            // LoadImage replaces the 2×2 placeholder size with the image's own size. Only square
            // images from 1024 to 4096 pixels wide pass, so a 2048×1024 image is rejected. The
            // final true argument makes the texture non-readable after upload.
            if (!ImageConversion.LoadImage(aperture, copy.ToArray(), true) || aperture.width < 1024 ||
                aperture.width > 4096 || aperture.width != aperture.height)
                throw new System.IO.InvalidDataException("Invalid cosmic aperture texture.");
            // Render queues order the transparent layers: sky 3000, mist 3001, plasma 3002, sparks
            // 3004.
            _sky = Material(alpha, aperture, "Astronomical aperture", new Color(0.5f, 0.5f, 0.5f, 0.5f), 3000);
            var flow = FlowTexture();
            _plasma = Material(additive, flow, "Flowing blue-violet plasma", new Color(0.39f, 0.21f, 0.72f, 0.75f), 3002);
            _spark = Material(additive, SoftTexture(false), "Portal optical glints", new Color(0.5f, 0.5f, 0.5f, 0.5f), 3004);
            _mist = Material(alpha, SoftTexture(true), "Translucent portal vapor", new Color(0.5f, 0.5f, 0.5f, 0.5f), 3001);
            _surface = Mesh("Beyond aperture flow surface", CosmicPortalGeometry.Surface());
            // Must follow _surface, because CosmicFlowMesh copies the mesh's UVs and colours when
            // it is constructed.
            _flow = new CosmicFlowMesh(_surface);
            for (var i = 0; i < 3; i++) _strands[i] = Mesh("Beyond original plasma filament", CosmicPortalGeometry.Strand(i, false));
            _ready = true;
        } catch {
            // Destroys every owned asset, including any return assets already built, and clears
            // both ready flags before the exception propagates.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns an already loaded material that uses the named legacy particle shader; callers copy
    /// it as a template.
    /// </summary>
    internal static Material Native(string variant) {
        var shader = "Legacy Shaders/Particles/" + variant;
        // Requires an exact shader name match, a shader supported on this device, and a _MainTex
        // property, because Material later assigns mainTexture.
        bool Loaded(Material material) => material != null && material.shader != null &&
            material.shader.isSupported && material.shader.name == shader && material.HasProperty("_MainTex");
        // Prefab renderers are searched first, including inactive children; the first matching
        // shared material wins.
        foreach (var source in new[] { "portal_wood", "fx_DvergerMage_Mistile_die", "staff_skeleton_projectile" }) {
            var prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab == null) continue;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    if (Loaded(material)) return material;
        }
        // Falls back to every loaded Material; if none matches, the throw aborts the calling
        // Prepare step.
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            if (Loaded(material)) return material;
        throw new InvalidOperationException("No loaded native " + variant + " material for Beyond's cosmic portal.");
    }

    /// <summary>
    /// Copying the template keeps its shader and settings. Texture, tiling, offset and queue are
    /// then replaced.
    /// </summary>
    private Material Material(Material basis, Texture texture, string name, Color color, int queue) {
        var material = Own(new Material(basis) {
            name = "Beyond " + name, mainTexture = texture, mainTextureScale = Vector2.one,
            mainTextureOffset = Vector2.zero, renderQueue = queue
        });
        // Sets whichever of the two tint properties the shader has; if it has neither, the
        // template's tint remains.
        foreach (var property in new[] { "_Color", "_TintColor" })
            if (material.HasProperty(property)) material.SetColor(property, color);
        return material;
    }

    /// <summary>
    /// A 256×64 strip that is white throughout; the pattern lives only in alpha.
    /// </summary>
    private Texture2D FlowTexture() {
        const int width = 256, height = 64;
        var texture = Own(new Texture2D(width, height, TextureFormat.RGBA32, true)
            { name = "Beyond continuous plasma flow", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear });
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++) {
            for (var x = 0; x < width; x++) {
                // u spans 0 to 2π using x/width, so a column 256 would equal column 0. Because the
                // waves use only integer multiples of u and the texture wraps with Repeat, it
                // tiles without a horizontal seam.
                var u = x / (float)width * Mathf.PI * 2f;
                // Dividing by height − 1 lets both the top and bottom rows reach v = 0 and v = 1
                // exactly.
                var v = y / (float)(height - 1);
                // The ribbon is 0 at the top and bottom rows and 1 in the middle; at v = 0.25 it
                // is sin(π/4)^1.5 ≈ 0.59.
                var ribbon = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(v * Mathf.PI)), 1.5f);
                // phase ranges from 0.4 − 0.58 = −0.18 up to 0.98; Clamp01 turns the negative
                // stretches into transparent gaps.
                var phase = 0.4f + 0.30f * Mathf.Sin(u * 9f + v * 17f) +
                    0.16f * Mathf.Cos(u * 17f - v * 29f) + 0.12f * Mathf.Sin(u * 31f + v * 11f);
                pixels[y * width + x] = new Color(1f, 1f, 1f, ribbon * Mathf.Clamp01(phase));
            }
        }
        texture.SetPixels(pixels);
        // Generates mipmaps and releases the CPU copy, so the pixels cannot be read back
        // afterwards.
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// With mist true the result is a smooth round puff; with false it is a bright core crossed by
    /// thin horizontal and vertical streaks.
    /// </summary>
    private Texture2D SoftTexture(bool mist) {
        const int size = 64;
        var texture = Own(new Texture2D(size, size, TextureFormat.RGBA32, true)
            { name = mist ? "Beyond soft vapor" : "Beyond star diffraction", wrapMode = TextureWrapMode.Clamp,
              filterMode = FilterMode.Bilinear });
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++) for (var x = 0; x < size; x++) {
            // Maps pixels 0 to 63 onto −1 to 1, so the centre falls between pixels 31 and 32.
            var u = (x - 31.5f) / 31.5f; var v = (y - 31.5f) / 31.5f;
            var r2 = u * u + v * v;
            // Mist alpha is 1 at the centre and about exp(−2) × 0.5 ≈ 0.07 at r² = 0.5. In both
            // modes the Clamp01(1 − r²) factor zeroes every pixel outside the unit circle, corners
            // included.
            var alpha = mist ? Mathf.Exp(-r2 * 4f) * Mathf.Clamp01(1f - r2) :
                Mathf.Clamp01(Mathf.Exp(-r2 * 28f) + 0.2f * Mathf.Exp(-Mathf.Abs(u) * 65f - v * v * 5f) +
                    0.2f * Mathf.Exp(-Mathf.Abs(v) * 65f - u * u * 5f)) * Mathf.Clamp01(1f - r2);
            pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
        }
        texture.SetPixels(pixels);
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// data uses flat arrays: three floats per vertex position and two per UV, so 36 position
    /// floats give 12 vertices and need at least 24 UV floats.
    /// </summary>
    private Mesh Mesh(string name, (float[] vertices, int[] triangles, float[] uv) data) {
        var vertices = new Vector3[data.vertices.Length / 3];
        var uv = new Vector2[vertices.Length];
        var colors = new Color[vertices.Length];
        for (var i = 0; i < vertices.Length; i++) {
            vertices[i] = new Vector3(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]);
            // White vertex colours give CosmicFlowMesh a neutral base to scale by its light
            // factor.
            uv[i] = new Vector2(data.uv[i * 2], data.uv[i * 2 + 1]); colors[i] = Color.white;
        }
        var mesh = Own(new Mesh { name = name, vertices = vertices, uv = uv, colors = colors, triangles = data.triangles });
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Assigns the shared mesh and material, so instances reuse the cached assets rather than
    /// copying them.
    /// </summary>
    private static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Material material) {
        var object_ = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        object_.transform.SetParent(parent, false);
        object_.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = object_.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// rim selects a thin edge ring with faster orbiting, outward-drifting motion; otherwise
    /// particles fill the ellipse and barely move.
    /// </summary>
    private static void Particles(Transform parent, string name, Material material, int limit, float rate,
                                  float minSize, float maxSize, float lifetime, bool rim, Color color) {
        var object_ = new GameObject(name);
        object_.transform.SetParent(parent, false);
        var system = object_.AddComponent<ParticleSystem>();
        var main = system.main;
        // Because playOnAwake is off, callers must call Play after activating the root.
        main.playOnAwake = false; main.loop = true; main.duration = 6f; main.maxParticles = limit;
        main.cullingMode = ParticleSystemCullingMode.Pause;
        // Local simulation keeps live particles attached to the portal when it moves.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.startLifetime = lifetime; main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startSpeed = rim ? 0.1f : 0.02f; main.startColor = color;
        // The random start rotation is in radians, from 0 to 2π.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var emission = system.emission; emission.rateOverTime = rate;
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        // A thickness of 0.035 emits only from the outer 3.5% of the radius; 1 emits across the
        // whole disc.
        shape.radius = 1f; shape.radiusThickness = rim ? 0.035f : 1f;
        // Stretches the unit circle into an upright ellipse, 1.29 by 1.68 units for the rim.
        shape.scale = new Vector3(rim ? 1.29f : 1.15f, rim ? 1.68f : 1.49f, 0.25f);
        var velocity = system.velocityOverLifetime;
        velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.orbitalZ = rim ? 0.2f : 0.025f; velocity.radial = rim ? 0.04f : 0f;
        var noise = system.noise;
        noise.enabled = true; noise.strength = rim ? 0.08f : 0.015f;
        noise.frequency = 0.7f; noise.scrollSpeed = 0.12f;
        noise.quality = ParticleSystemNoiseQuality.Low;
        // Alpha reaches full strength by 18% of a particle's life, eases to 0.6 by 70% and falls
        // to zero at death; this multiplies the start colour.
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.18f),
                    new GradientAlphaKey(0.6f, 0.7f), new GradientAlphaKey(0f, 1f) });
        var over = system.colorOverLifetime;
        over.enabled = true; over.color = fade;
        var renderer = object_.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
    }

    /// <summary>
    /// Instances that are still attached lose their meshes and materials. The cached fields keep
    /// references to the destroyed objects, but both flags are false, so they are rebuilt before
    /// use.
    /// </summary>
    public void Dispose() {
        foreach (var asset in _owned) if (asset != null) UnityEngine.Object.Destroy(asset);
        _owned.Clear(); _ready = false; _returnReady = false;
    }

    /// <summary>
    /// The return visual has its own cache and ready flag, independent of the cosmic set.
    /// </summary>
    private Mesh _returnArch, _returnInlay, _returnTree;
    private Material _returnFrame, _returnEdge, _returnSymbol, _returnMist, _returnMotes;
    private bool _returnReady;

    /// <summary>
    /// Follows the same order as Attach: inactive root, inverse scale, renderers, light, particles,
    /// motion, then activation and Play.
    /// </summary>
    internal void AttachReturn(Transform interaction) {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        if (!_returnReady) PrepareReturn();
        var root = new GameObject("Beyond Return to Midgard");
        root.SetActive(false);
        root.transform.SetParent(interaction, false);
        var scale = interaction.localScale;
        root.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
        var arch = Draw(root.transform, "Layered golden return arch", _returnArch, _returnFrame);
        Draw(root.transform, "Quiet violet inlays and crest", _returnInlay, _returnEdge);
        Draw(root.transform, "Golden Midgard tree", _returnTree, _returnSymbol);
        var lightObject = new GameObject("Warm Midgard light");
        lightObject.transform.SetParent(root.transform, false);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point; light.color = new Color(1f, .76f, .36f);
        light.range = 4f; light.intensity = 1.05f; light.shadows = LightShadows.None;
        Particles(root.transform, "Midgard golden motes", _returnMotes, 48, 10f, .018f, .045f, 3.2f, false,
            new Color(1f, .79f, .32f, .65f));
        CanopyMist(root.transform);
        root.AddComponent<MidgardReturnMotion>().Initialize(arch, light);
        root.SetActive(true);
        foreach (var particle in root.GetComponentsInChildren<ParticleSystem>()) particle.Play();
    }

    private void PrepareReturn() {
        // Records the current asset count so a failure removes only the assets added here and
        // leaves the cosmic set intact.
        var before = _owned.Count;
        try {
            var alpha = Native("Alpha Blended"); var additive = Native("Additive");
            var soft = SoftTexture(false);
            // White textures leave the colour entirely to the tint.
            _returnFrame = Material(additive, Texture2D.whiteTexture, "Midgard golden frame", MidgardReturnMotion.FrameColor, 3003);
            _returnEdge = Material(additive, Texture2D.whiteTexture, "Midgard violet inlay", new Color(.44f,.26f,.72f,.4f), 3004);
            _returnSymbol = Material(additive, Texture2D.whiteTexture, "Midgard golden tree", new Color(.92f,.63f,.18f,.4f), 3004);
            _returnMist = Material(alpha, SoftTexture(true), "Midgard soft canopy mist", new Color(.5f,.5f,.5f,.5f), 3001);
            _returnMotes = Material(additive, soft, "Midgard firefly glints", new Color(.5f,.5f,.5f,.5f), 3004);
            // The outline starts at the bottom-left (−1.16, −1.65), rises to the shoulder at y
            // 0.25, and then curves to the apex.
            var outer = new List<Vector3> { new Vector3(-1.16f, -1.65f, 0), new Vector3(-1.16f, .25f, 0) };
            // At p = 1 the point is (0, 1.75), the apex; at p = 0.5 it is (−0.87, 1.0).
            for (var i = 1; i <= 24; i++) { var p = i/24f; outer.Add(new Vector3(-1.16f*(1-p*p), .25f+1.5f*p, 0)); }
            // Starting at 23 avoids repeating the apex. This side ends at the right shoulder, and
            // the outline has 51 points in total.
            for (var i = 23; i >= 0; i--) { var p = i/24f; outer.Add(new Vector3(1.16f*(1-p*p), .25f+1.5f*p, 0)); }
            outer.Add(new Vector3(1.16f, -1.65f, 0));
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            // Branches sit at z −0.055 and taper to 40% of their width at the far end.
            void Branch(float ax, float ay, float bx, float by, float width) {
                Tube(vertices, triangles, new Vector3(ax,ay,-.055f), new Vector3(bx,by,-.055f), width, width*.4f);
            }
            // Two copies of the outline, at z −0.08 and +0.08 and widened 2.5% in x, form the
            // layered frame: 50 segments × 2 = 100 tubes, 1200 vertices.
            foreach (var z in new[] { -1, 1 })
                for (var i = 1; i < outer.Count; i++)
                    Tube(vertices, triangles, new Vector3(outer[i-1].x*1.025f, outer[i-1].y, z*.08f),
                        new Vector3(outer[i].x*1.025f, outer[i].y, z*.08f), .045f, .045f);
            _returnArch = ReturnMesh("Midgard layered pointed arch", vertices, triangles);
            // ReturnMesh has already copied the lists into arrays, so they can be reused for the
            // next mesh.
            vertices.Clear(); triangles.Clear();
            // Flat strokes trace the unwidened outline at z 0, between the two frame layers.
            for (var i = 1; i < outer.Count; i++) Stroke(vertices, triangles, outer[i-1], outer[i], .013f);
            // Diamonds at the apex, both shoulders and both lower sides; each is four strokes,
            // 0.22 tall and 0.09 wide.
            foreach (var gem in new[] { new Vector2(0,1.75f), new Vector2(-1.16f,.25f), new Vector2(1.16f,.25f),
                                        new Vector2(-1.16f,-.8f), new Vector2(1.16f,-.8f) }) {
                var centre = new Vector3(gem.x, gem.y, 0);
                var points = new[] { centre+Vector3.up*.11f, centre+Vector3.right*.045f, centre-Vector3.up*.11f, centre-Vector3.right*.045f };
                for (var i = 0; i < 4; i++) Stroke(vertices, triangles, points[i], points[(i+1)%4], .015f);
            }
            _returnInlay = ReturnMesh("Midgard violet inlay facets", vertices, triangles);
            vertices.Clear(); triangles.Clear();
            // The trunk runs from y −0.85 to 0.95; each pass of the side loop adds mirrored
            // branches and roots.
            Branch(0,-.85f,0,.95f,.065f);
            foreach (var side in new[] { -1f, 1f }) {
                Branch(0,.1f,side*.62f,.63f,.04f); Branch(side*.32f,.37f,side*.34f,.83f,.027f);
                Branch(0,.55f,side*.4f,1.04f,.032f); Branch(0,-.6f,side*.52f,-1.03f,.04f);
                Branch(side*.28f,-.83f,side*.62f,-.83f,.025f);
            }
            _returnTree = ReturnMesh("Midgard tapering tree sigil", vertices, triangles);
            _returnReady = true;
        } catch {
            // Destroys from the end back to the saved count, so earlier assets stay owned.
            for (var i = _owned.Count - 1; i >= before; i--) { UnityEngine.Object.Destroy(_owned[i]); _owned.RemoveAt(i); }
            throw;
        }
    }

    /// <summary>
    /// Reuses Particles, then reshapes the result into a flat band above the centre with no orbital
    /// motion.
    /// </summary>
    private void CanopyMist(Transform parent) {
        var canopy = new GameObject("Midgard upper branch mist"); canopy.transform.SetParent(parent, false);
        canopy.transform.localPosition = new Vector3(0,.72f,0);
        Particles(canopy.transform,"Soft green canopy",_returnMist,40,9f,.34f,.46f,3.4f,false,new Color(.4f,.78f,.24f,.42f));
        var particle = canopy.GetComponentInChildren<ParticleSystem>(); var shape = particle.shape;
        shape.scale = new Vector3(.64f,.22f,.04f);
        var velocity = particle.velocityOverLifetime; velocity.enabled = false;
        // Prewarm makes the mist appear already filled when the portal activates; the duration
        // matches the 3.4 s lifetime.
        var main = particle.main; main.startSpeed = .008f; main.duration = 3.4f; main.prewarm = true;
        var noise = particle.noise; noise.strength = .008f;
    }

    /// <summary>
    /// Builds an open hexagonal prism with a six-vertex ring at each end: radius width/2 at a and
    /// tip/2 at b, joined by 12 triangles, with no end caps. Each ring lies in the plane spanned by
    /// world Z and the perpendicular to the segment within XY.
    /// </summary>
    private static void Tube(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, float width, float tip) {
        var forward = (b-a).normalized; var side = new Vector3(-forward.y, forward.x, 0); var normal = Vector3.forward;
        var start = vertices.Count;
        for (var end = 0; end < 2; end++) for (var face = 0; face < 6; face++) {
            var angle = face*Mathf.PI*2/6; vertices.Add((end==0?a:b)+(side*Mathf.Cos(angle)+normal*Mathf.Sin(angle))*(end==0?width:tip)*.5f);
        }
        for (var face = 0; face < 6; face++) { var next = (face+1)%6;
            // Each face adds two triangles linking ring a to ring b; offsetting by start lets many
            // tubes share one list.
            triangles.AddRange(new[]{start+face,start+next,start+6+face,start+next,start+6+next,start+6+face}); }
    }
    /// <summary>
    /// Adds a flat quad of the given width, centred on the segment at the endpoints' z, made of two
    /// triangles.
    /// </summary>
    private static void Stroke(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, float width) {
        var v = b-a; var side = new Vector3(-v.y,v.x,0).normalized*width*.5f; var start = vertices.Count;
        vertices.Add(a-side); vertices.Add(a+side); vertices.Add(b+side); vertices.Add(b-side);
        triangles.AddRange(new[]{start,start+1,start+2,start,start+2,start+3});
    }
    /// <summary>
    /// Planar UVs come from position: x −1.16 maps to about 0.04, and the apex height 1.75 maps to
    /// about 0.99.
    /// </summary>
    private Mesh ReturnMesh(string name, List<Vector3> vertices, List<int> triangles) {
        var uv = new Vector2[vertices.Count]; var colors = new Color[vertices.Count];
        for (var i = 0; i < vertices.Count; i++) { uv[i] = new Vector2(vertices[i].x/2.5f+.5f,(vertices[i].y+1.7f)/3.5f); colors[i] = Color.white; }
        var mesh = Own(new Mesh{name=name,vertices=vertices.ToArray(),uv=uv,colors=colors,triangles=triangles.ToArray()}); mesh.RecalculateBounds(); return mesh;
    }
}

/// <summary>
/// Drives a mesh's UVs or vertex colours from time, keeping the starting colours untouched as a
/// base.
/// </summary>
internal sealed class CosmicFlowMesh {
    private readonly Mesh _mesh;
    private readonly CosmicImageFlow.Point[] _points;
    private readonly Vector2[] _uv;
    private readonly Color[] _base, _colors;
    private readonly bool _stars;
    private float _next;
    internal CosmicFlowMesh(Mesh mesh, bool horizon = false, bool stars = false) {
        // Mesh.uv and Mesh.colors return copies, so _uv is a working array and _base keeps the
        // original colours.
        _mesh=mesh;_stars=stars;_uv=mesh.uv;_base=mesh.colors;_colors=new Color[_base.Length];
        _points=new CosmicImageFlow.Point[_uv.Length];
        // Each vertex gets one sampling point built from its starting UV, so the flow is relative
        // to the mesh's original mapping.
        for(var i=0;i<_uv.Length;i++) _points[i]=new CosmicImageFlow.Point(_uv[i].x,_uv[i].y,horizon);
        mesh.MarkDynamic();
    }
    internal void Update(float seconds) {
        // Runs at most once per 0.1 s of the given clock; _next starts at 0, so the first call
        // always runs. The null check also stops work once the mesh is destroyed.
        if(seconds<_next || _mesh==null) return;
        _next=seconds+.100f;
        var frame=new CosmicImageFlow.Frame(seconds);
        if (_stars) {
            // Star mode treats every four vertices as one quad, giving them one brightness factor
            // chosen by quad number; alpha is kept.
            for (var b = 0; b < _colors.Length; b += 4) { var glint = CosmicImageFlow.Starlight(seconds, b/4);
                for (var i = b; i < b + 4 && i < _colors.Length; i++)
                    _colors[i] = new Color(_base[i].r*glint,_base[i].g*glint,_base[i].b*glint,_base[i].a); }
        } else for(var i=0;i<_points.Length;i++) { var sample=_points[i].Sample(frame);
            // Item1 and Item2 become the new UV, and Item3 scales the base RGB.
            _uv[i]=new Vector2(sample.Item1,sample.Item2); var light=sample.Item3;
            _colors[i]=new Color(_base[i].r*light,_base[i].g*light,_base[i].b*light,_base[i].a); }
        // Without braces, only the UV assignment depends on _stars; colours are uploaded on every
        // update that runs.
        if(!_stars) _mesh.uv=_uv; _mesh.colors=_colors;
    }
}
