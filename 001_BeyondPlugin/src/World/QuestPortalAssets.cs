/*
 * Builds and owns the art and collision for a quest portal: a decoded mine image, two generated
 * scrolling RGBA textures, four materials and five meshes, and attaches them under an interaction
 * transform. PrepareStep is a state machine that is called repeatedly and makes at most one asset
 * per frame; Ready turns true only after the last step. Attach or QuestPortalMotion then creates
 * the renderers, and QuestPortalMotion animates their tiling, tint and position each frame. Every
 * created Unity object is registered through Own so that Dispose can destroy it. A separate
 * component reports the native death of rescue guards into their network record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Beyond.Core;
using UnityEngine;

namespace Beyond.Plugin.World;

// The embedded mine photo is the encounter image; the moving vapor and border pixels come from
// Beyond's bounded RGBA functions. Canonical meshes own the portal's volumes.
internal sealed class QuestPortalAssets : IDisposable
{
    /// <summary>
    /// Every texture, material and mesh made here is added to this list; Dispose destroys these and
    /// nothing else.
    /// </summary>
    private readonly List<UnityEngine.Object> _owned = new();
    /// <summary>
    /// Pixel work running on a worker thread, producing encoded image bytes plus raw RGBA vapor and
    /// border buffers; PrepareStep polls it and clears it once all three textures exist.
    /// </summary>
    private Task<(byte[] Vista, byte[] Mist, byte[] Rim)> _paint;
    private Texture2D _vista;
    private Texture2D _flow;
    private Texture2D _rimTexture;
    private Mesh _surface;
    private Mesh _mistSurface;
    private Mesh _rim;
    private Mesh _frame;
    private Mesh _collision;
    private Material _windowMaterial;
    private Material _mistMaterial;
    private Material _rimMaterial;
    private Material _frameMaterial;
    private Material _frameSource;
    /// <summary>
    /// Frame number of the last step PrepareStep took, so that repeated calls within one frame do
    /// no work.
    /// </summary>
    private int _workFrame = -1;
    private bool _ready;
    private bool _disposed;
    private bool _failed;
    internal string FailureReason { get; private set; } = "";
    /// <summary>
    /// Ready is false after disposal or any failure, even if preparation had finished.
    /// </summary>
    internal bool Ready => _ready && !_disposed && !_failed;

    /// <summary>
    /// Requires Ready. The collider is added on every graphics device, but on a null device
    /// (headless) the method returns before any visuals are built.
    /// </summary>
    internal void Attach(Transform interaction)
    {
        if (!Ready) throw new InvalidOperationException(FailureReason.Length == 0
            ? "Quest portal art has not finished preparation." : FailureReason);
        if (_collision is null) throw new InvalidOperationException("Quest portal collision has not finished preparation.");
        var collider = interaction.gameObject.AddComponent<MeshCollider>();
        collider.sharedMesh = _collision;
        collider.convex = false;
        collider.contactOffset = 0.005f;
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        var visual = new GameObject("Beyond emerald mine window");
        // Kept inactive while the motion component and child renderers are added, so Update cannot
        // run on a half-built hierarchy; it is only activated after TryAttach succeeds.
        visual.SetActive(false);
        visual.transform.SetParent(interaction, false);
        var motion = visual.AddComponent<QuestPortalMotion>();
        motion.Initialize(this);
        if (!TryAttach(motion)) throw new InvalidOperationException(FailureReason);
        visual.SetActive(true);
    }

    /// <summary>
    /// Each call takes at most one step and returns, so creation is spread over many frames. A
    /// thrown exception marks the instance failed with the base message, and every later call
    /// rethrows that reason.
    /// </summary>
    internal void PrepareStep()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(QuestPortalAssets));
        if (_failed) throw new InvalidOperationException(FailureReason);
        if (Ready) return;
        if (_workFrame == Time.frameCount) return;
        _workFrame = Time.frameCount;
        try
        {
            // Keep every creation spread across frames, one step per frame.
            // 1. Complete exact authored volumes (vertices, triangles, UVs, and material colors).
            if (_collision is null) { _collision = Mesh("Closed quest aperture interaction membrane", QuestPortalArt.Collision()); return; }
            // With no graphics device only the collision mesh is needed, so preparation ends here.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { _ready = true; return; }
            // 2. Stage the original mine photo.
            if (_frameMaterial is null && _frameSource is null)
            {
                // Copies the native stone material so that later edits never touch the shared
                // original; the copy is owned and later turned into the frame material.
                _frameSource = Own(new Material(RiftTearAssets.NativeOpaqueStone())
                {
                    name = "Beyond owned quest arch source",
                    mainTexture = Texture2D.whiteTexture
                });
                // Only the main texture of the opaque stone is kept.
                foreach (string property in _frameSource.GetTexturePropertyNames())
                    if (property != "_MainTex") _frameSource.SetTexture(property, null);
                return;
            }
            if (_paint is null && _vista is null)
            { _paint = Task.Run(() => (ReadVista(), QuestPortalArt.Flow(), QuestPortalArt.RimFlow())); return; }
            if (_vista is null || _flow is null || _rimTexture is null)
            {
                // Nothing is done until the task has finished; GetResult then rethrows any
                // exception from the worker, which the catch below records as failure.
                if (_paint is null || !_paint.IsCompleted) return;
                var pixels = _paint.GetAwaiter().GetResult();
                if (_vista is null) { _vista = VistaTexture(pixels.Vista); return; }
                // Sizes must match the buffers: 256×256×4 = 262,144 bytes for the vapor and
                // 128×32×4 = 16,384 for the border, or Texture throws.
                if (_flow is null) { _flow = Texture("Periodic green mineral vapor", 256, 256, pixels.Mist, TextureWrapMode.Repeat); return; }
                _rimTexture = Texture("Luminous emerald mineral border", 128, 32, pixels.Rim, TextureWrapMode.Repeat);
                _paint = null;
                return;
            }
            // 3. Create source-owned materials.
            if (_windowMaterial is null)
            {
                // Render queues order the layers: opaque arch at 2000, then window 2999, vapor
                // 3001, border 3002, so the transparent layers draw back to front. White × .50
                // gives a tint of (.5,.5,.5,.5).
                _windowMaterial = Material(CosmicPortalAssets.Native("Alpha Blended"), _vista, "Opaque emerald gallery image",
                    Color.white * .50f, 2999);
                return;
            }
            if (_mistMaterial is null)
            {
                _mistMaterial = Material(CosmicPortalAssets.Native("Additive"), _flow, "Emerald vapor flow",
                    new Color(.5f,.5f,.5f,.42f), 3001);
                return;
            }
            if (_rimMaterial is null)
            {
                // Copies the additive vapor material, so the border shares its blending and only
                // swaps texture, tint and queue.
                _rimMaterial = Material(_mistMaterial, _rimTexture, "Azurite-green living border", new Color(.035f,.32f,.08f,.55f), 3002);
                return;
            }
            if (_frameMaterial is null)
            {
                // Must come after the vista texture exists, because FrameMaterial throws without
                // it.
                _frameMaterial = FrameMaterial();
                // The owned source now is the frame material itself; it stays owned
                // until disposal releases it.
                _frameSource = null;
                return;
            }
            // 4. Author and upload exact visible geometry.
            if (_surface is null) { _surface = Mesh("Closed shaped quest-window surface", QuestPortalArt.Surface(0f, 1f)); return; }
            // Inset slightly (.018 to .985) and faded toward its edges by the fade flag in Mesh.
            if (_mistSurface is null) { _mistSurface = Mesh("Recessed green vapor surface", QuestPortalArt.Surface(.018f, .985f), fade: true); return; }
            if (_frame is null) { _frame = Mesh("Closed sculpted mineral arch", QuestPortalArt.Frame(), sculpted: true); return; }
            // Last step: once the border mesh exists the whole set is complete and Ready turns
            // true.
            _rim = Mesh("Irregular emerald arch border", QuestPortalArt.Rim());
            _ready = true;
        }
        catch (Exception e) { _failed = true; FailureReason = e.GetBaseException().Message; throw; }
    }

    /// <summary>
    /// Builds the arch and four child renderers under the motion component and passes the animated
    /// ones to it. Failure is recorded in FailureReason and reported as false rather than thrown.
    /// </summary>
    internal bool TryAttach(QuestPortalMotion motion)
    {
        if (!Ready) return false;
        try
        {
            Draw(motion.transform, "Sculpted weathered mineral arch", _frame, _frameMaterial);
            // The same vapor mesh and material are used twice; the two renderers differ only in
            // the offsets, tints and positions the motion component gives them.
            motion.Attach(Draw(motion.transform, "Recessed mine gallery", _surface, _windowMaterial),
                Draw(motion.transform, "Slow emerald depth", _mistSurface, _mistMaterial),
                Draw(motion.transform, "Counterflow mineral veil", _mistSurface, _mistMaterial),
                Draw(motion.transform, "Living mineral-cut border", _rim, _rimMaterial));
            return true;
        }
        catch (Exception e)
        {
            _failed = true;
            FailureReason = e.GetBaseException().Message;
            return false;
        }
    }

    private Texture2D Texture(string name, int width, int height, byte[] pixels, TextureWrapMode wrap)
    {
        // The checked product throws on overflow, and a buffer that is not exactly width×height×4
        // bytes is rejected before upload.
        if (pixels.Length != checked(width * height * 4)) throw new InvalidOperationException("Invalid quest portal RGBA buffer.");
        var texture = Own(new Texture2D(width, height, TextureFormat.RGBA32, true));
        texture.name = "Beyond " + name;
        texture.wrapMode = wrap;
        texture.filterMode = FilterMode.Bilinear;
        texture.SetPixelData(pixels, 0);
        // Builds mipmaps and then drops the CPU-side pixel copy, so the texture cannot be read
        // back afterwards.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }

    /// <summary>
    /// Runs on the worker thread and only reads the embedded resource into a byte array; decoding
    /// happens later in VistaTexture.
    /// </summary>
    private static byte[] ReadVista()
    {
        using Stream input = typeof(QuestPortalAssets).Assembly.GetManifestResourceStream(
            "Beyond.Quest.PortalMineWindow.png") ?? throw new InvalidDataException("Missing original quest portal mine image.");
        // Accepts 32 bytes up to 3 MiB (3,145,728 bytes); the capacity cast to int is within range
        // because of this bound.
        if (input.Length is < 32 or > 3 * 1024 * 1024) throw new InvalidDataException("Quest portal mine image exceeds its encoded byte bound.");
        using var bytes = new MemoryStream((int)input.Length);
        input.CopyTo(bytes);
        return bytes.ToArray();
    }

    private Texture2D VistaTexture(byte[] bytes)
    {
        // Checks the file signature and the header chunk tag at offset 12, then requires a width
        // of 1024 and a height of 1536 before any decoding.
        if (bytes.Length < 32 || bytes.Length > 3 * 1024 * 1024 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4e ||
            bytes[3] != 0x47 || bytes[4] != 0x0d || bytes[5] != 0x0a || bytes[6] != 0x1a || bytes[7] != 0x0a ||
            bytes[12] != (byte)'I' || bytes[13] != (byte)'H' || bytes[14] != (byte)'D' || bytes[15] != (byte)'R' ||
            PngSize(bytes, 16) != 1024 || PngSize(bytes, 20) != 1536)
            throw new InvalidDataException("Quest portal mine image differs from its exact bounded PNG header.");
        // The 2×2 size is replaced by LoadImage, which resizes the texture to the decoded image;
        // its size is checked again afterwards.
        var texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true));
        texture.name = "Beyond original Last Ember mine window";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        if (!ImageConversion.LoadImage(texture, bytes, markNonReadable: true) || texture.width != 1024 || texture.height != 1536)
            throw new InvalidDataException("Quest portal mine image differs from its exact reviewed size.");
        return texture;
    }

    /// <summary>
    /// Reads a big-endian 32-bit value: for example, bytes 00 00 04 00 give 4×256 = 1024.
    /// </summary>
    private static int PngSize(byte[] bytes, int offset) =>
        (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];

    /// <summary>
    /// Copies the source so the native material stays unchanged, resets tiling and offset, and sets
    /// the tint on whichever of _Color or _TintColor the shader exposes.
    /// </summary>
    private Material Material(Material source, Texture texture, string name, Color color, int queue)
    {
        var material = Own(new Material(source));
        material.name = "Beyond " + name;
        material.mainTexture = texture;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        material.renderQueue = queue;
        foreach (string property in new[] { "_Color", "_TintColor" })
            if (material.HasProperty(property)) material.SetColor(property, color);
        return material;
    }

    /// <summary>
    /// Changes the owned stone copy in place rather than copying it again. It removes every extra
    /// texture, keyword and terrain-style effect so that only the mine image with a grey tint is
    /// shown on a solid surface.
    /// </summary>
    private Material FrameMaterial()
    {
        if (_frameSource is null || _vista is null) throw new InvalidOperationException("Quest portal's owned opaque frame source is no longer ready.");
        // The owned opaque stone copy becomes the solid arch material, textured with the mine photo.
        var material = _frameSource;
        material.name = "Beyond Opaque sculpted mineral arch";
        material.mainTexture = _vista;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        material.renderQueue = 2000;
        foreach (string property in new[] { "_Color", "_TintColor" })
            if (material.HasProperty(property)) material.SetColor(property, new Color(.68f,.72f,.68f,1f));
        foreach (string property in material.GetTexturePropertyNames())
            if (property != "_MainTex") material.SetTexture(property, null);
        foreach (string keyword in new[] { "_ALPHATEST_ON","_ALPHABLEND_ON","_ALPHAPREMULTIPLY_ON",
                "_ADDSNOW_ON","_ADDRAIN_ON","_NORMALMAP","_MOSS_ON","_MOSS_TEXTURE_ON","_TRIPLANARMAP_ON",
                "_EMISSION","_USESTYLES_ON" })
            material.DisableKeyword(keyword);
        foreach (string property in new[] { "_BumpScale","_MossAlpha","_MossBlend","_UseStyles",
                "_TriplanarMap","_AddSnow","_AddRain","_SnowLevel" })
            if (material.HasProperty(property)) material.SetFloat(property, 0f);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", Color.black);
        // Force opaque rendering.
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0f);
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
        if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .08f);
        material.SetOverrideTag("RenderType", "Opaque");
        return material;
    }

    /// <summary>
    /// Expects flat arrays of three floats per vertex and two per UV, with UV data for at least as
    /// many vertices. Vertex colors hold the fade in alpha and a per-vertex shade in RGB.
    /// </summary>
    private Mesh Mesh(string name, (float[] Vertices,int[] Triangles,float[] Uvs) data, bool fade = false,
        bool sculpted = false)
    {
        var vertices = new Vector3[data.Vertices.Length / 3];
        var uvs = new Vector2[vertices.Length];
        var colors = new Color[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(data.Vertices[i * 3], data.Vertices[i * 3 + 1], data.Vertices[i * 3 + 2]);
            uvs[i] = new Vector2(data.Uvs[i * 2], data.Uvs[i * 2 + 1]);
            // The fade peaks at the centre and falls to zero at the UV edges: at uv (.5,.5) both
            // sines are 1, giving 1^.8 × .68 = .68; at u = 0 the alpha is 0.
            float alpha = fade ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(uvs[i].x * Mathf.PI) * Mathf.Sin(uvs[i].y * Mathf.PI)), .8f) * .68f : 1f;
            float shade = sculpted ? QuestPortalArt.FrameShade(i) : 1f;
            colors[i] = new Color(shade, shade, shade, alpha);
        }
        var mesh = Own(new Mesh());
        mesh.name = "Beyond " + name;
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.colors = colors;
        mesh.triangles = data.Triangles;
        // Normals are recalculated only for the lit arch; the other meshes are drawn by unlit
        // blended materials.
        if (sculpted) mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Children keep their local transform and never cast or receive shadows; the mesh and material
    /// are shared, not copied.
    /// </summary>
    private static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Material material)
    {
        var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        child.transform.SetParent(parent, false);
        child.GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private T Own<T>(T asset) where T : UnityEngine.Object { _owned.Add(asset); return asset; }

    public void Dispose()
    {
        _disposed = true;
        _paint = null;
        // Unity's overloaded null test skips assets that were already destroyed elsewhere.
        foreach (var asset in _owned) if (asset != null) UnityEngine.Object.Destroy(asset);
        _owned.Clear();
    }
}

/// <summary>
/// Drives the portal visuals. Until renderers are attached it keeps calling PrepareStep and
/// attaches itself once the assets are Ready; afterwards it animates the attached layers about 15
/// times a second.
/// </summary>
internal sealed class QuestPortalMotion : MonoBehaviour
{
    private QuestPortalAssets _assets;
    private MeshRenderer _window, _near, _deep, _rim;
    private readonly MaterialPropertyBlock _properties = new();
    /// <summary>
    /// Unscaled time of the next allowed update, which throttles the work independently of game
    /// time scale.
    /// </summary>
    private float _next;

    internal void Initialize(QuestPortalAssets assets) => _assets = assets;

    internal void Attach(MeshRenderer window, MeshRenderer near, MeshRenderer deep, MeshRenderer rim)
    {
        _window = window; _near = near; _deep = deep; _rim = rim;
        // Pushes the deep vapor layer slightly behind the near layer along local z.
        _deep.transform.localPosition = new Vector3(0f, 0f, .012f);
    }

    private void Update()
    {
        if (Time.unscaledTime < _next) return;
        // Polls every .1 s while waiting for assets, then every 1/15 ≈ .067 s while animating.
        _next = Time.unscaledTime + (_window == null ? .1f : 1f / 15f);
        if (_window == null)
        {
            try
            {
                _assets?.PrepareStep();
                if (_assets?.Ready == true && !_assets.TryAttach(this)) throw new InvalidOperationException(_assets.FailureReason);
            }
            catch (Exception e)
            {
                // Any preparation or attach failure turns the component off for good and logs a
                // warning once.
                enabled = false;
                Debug.LogWarning("Beyond quest portal art unavailable: " + e.GetBaseException().Message);
            }
            return;
        }
        // Animation stops while the window is off screen, and the layers keep their last values.
        if (!_window.isVisible) return;
        float time = Time.unscaledTime;
        // Slow breathing factor: the two sines keep it between 1 − .11 = .89 and 1.11, and it
        // scales the tint including its alpha.
        float pulse = 1f + .085f * Mathf.Sin(time * .73f) + .025f * Mathf.Sin(time * 1.91f);
        // Offsets wrap to [0,1) through Repeat, for example time 100 × .023 = 2.3 becomes .3; the
        // near and deep layers scroll in opposite directions at different tiling.
        Flow(_near, new Vector4(1.2f,1.35f,Mathf.Repeat(time*.023f,1f),Mathf.Repeat(-time*.031f,1f)), new Color(.5f,.5f,.5f,.42f)*pulse);
        Flow(_deep, new Vector4(1.7f,2.0f,Mathf.Repeat(-time*.019f+.37f,1f),Mathf.Repeat(time*.026f+.19f,1f)), new Color(.38f,.5f,.46f,.29f)*pulse);
        _near.transform.localPosition = new Vector3(0f, .022f*Mathf.Sin(time*.81f), 0f);
        _deep.transform.localPosition = new Vector3(.014f*Mathf.Sin(time*.57f), -.026f*Mathf.Sin(time*.67f), .012f);
        Flow(_rim, new Vector4(1f,1f,Mathf.Repeat(-time*.034f,1f),0f), new Color(.035f,.32f,.08f,.55f)*pulse);
    }

    /// <summary>
    /// Applies tiling, offset and tint through a per-renderer property block, so the shared
    /// materials and the other renderers using them are left unchanged.
    /// </summary>
    private void Flow(MeshRenderer renderer, Vector4 st, Color color)
    {
        _properties.Clear();
        _properties.SetVector("_MainTex_ST", st);
        _properties.SetColor("_TintColor", color);
        renderer.SetPropertyBlock(_properties);
    }
}

/// <summary>
/// Added to rescue-guard characters as they wake, and writes a flag on the guard's network record
/// when the character dies.
/// </summary>
internal sealed class QuestRescueGuardDeath : MonoBehaviour
{
    private Character _body;

    /// <summary>
    /// True only when the component exists and is bound to this very character.
    /// </summary>
    internal static bool HasBoundCallback(Character body) =>
        body != null && body.TryGetComponent(out QuestRescueGuardDeath callback) && ReferenceEquals(callback._body, body);

    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    private static class AttachNativeCallback
    {
        private static void Postfix(Character __instance)
        {
            // Only prefabs that the rescue plan treats as guard sources get the component, and
            // never a second copy.
            if (!QuestRescuePlan.IsGuardSource(Utils.GetPrefabName(__instance.gameObject))) return;
            if (!__instance.TryGetComponent<QuestRescueGuardDeath>(out _)) __instance.gameObject.AddComponent<QuestRescueGuardDeath>();
        }
    }

    private void Awake()
    {
        _body = GetComponent<Character>();
        // Subscribes to the character's death callback; OnDestroy removes the handler again.
        if (_body != null) _body.m_onDeath += Died;
    }

    private void OnDestroy()
    {
        if (_body != null) _body.m_onDeath -= Died;
    }

    private void Died()
    {
        // Ignores the callback unless health is finite and at or below zero.
        if (_body == null || !float.IsFinite(_body.GetHealth()) || _body.GetHealth() > 0f) return;
        var view = GetComponent<ZNetView>();
        // Only the owner of the network object writes the flag, so one peer reports each death.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        ZDO record = view.GetZDO();
        if (!Beyond.Plugin.Runtime.QuestRescueDirector.IsGuardRecord(record)) return;
        try
        {
            // The flag is written before the death report; any exception from either step is only
            // logged.
            record.Set("mellarel.beyond.quest.rescue.nativeDeath", true);
            BeyondPlugin.Instance?.RiftWalk?.ReportActorDeath(record);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Beyond: exact quest guard death reporting was unavailable: " + e.GetBaseException().Message);
        }
    }
}
