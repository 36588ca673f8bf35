/*
 * Builds and drives a vertical white light column above a chest. Create runs Build, which takes
 * the first supported shader from a fallback list, generates a soft procedural texture, and
 * attaches a view-aligned LineRenderer to an inactive child of the given parent. Refresh is then
 * called repeatedly with an opened flag and a time value: it shows and scrolls the beam while the
 * chest is unopened, and hides it for good once any call reports opened. Dispose destroys the
 * child object, material and texture this instance created, and acts only once.
 */
using System;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class RiftSupplyChestBeam : IDisposable
{
    /// <summary>
    /// Beam length in the parent's local units; the middle points at 1.44 and 7.8 are 12% and 65%
    /// of it, matching the width and alpha keys at .12 and .65.
    /// </summary>
    internal const float Height = 12f;
    internal const float Width = 0.95f;

    private GameObject? _node;
    private Material? _material;
    private Texture2D? _texture;
    private bool _opened;
    private bool _disposed;

    internal static RiftSupplyChestBeam Create(Transform parent, Bounds bounds)
    {
        var beam = new RiftSupplyChestBeam();
        // If Build throws partway, Dispose destroys whatever objects it had already created before
        // the exception is rethrown.
        try { beam.Build(parent, bounds); return beam; } catch { beam.Dispose(); throw; }
    }

    private void Build(Transform parent, Bounds bounds)
    {
        Shader? shader = null;
        string[] names = {
            "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive",
            "Legacy Shaders/Particles/Additive (Soft)", "Sprites/Default"
        };
        foreach (var name in names)
        {
            Shader found = Shader.Find(name);
            if (found != null && found.isSupported) { shader = found; break; }
        }
        // The first name that both resolves and is supported wins; if none does, construction
        // fails and Create cleans up.
        if (shader == null) throw new System.InvalidOperationException("No supported native Rift chest loot-beam shader is loaded.");
        _texture = SoftColumnTexture();
        _material = new Material(shader)
        {
            name = "Beyond owned Rift chest white loot beam",
            hideFlags = HideFlags.DontSave,
            mainTexture = _texture,
            renderQueue = 3100,
            enableInstancing = true
        };
        // The candidate shaders expose different properties, so each one is set only when present.
        if (_material.HasProperty("_Color")) _material.SetColor("_Color", Color.white);
        if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
        if (_material.HasProperty("_InvFade")) _material.SetFloat("_InvFade", 1f);
        if (_material.HasProperty("_ZWrite")) _material.SetInt("_ZWrite", 0);
        foreach (var name in new[] { "_EmissionColor", "_EmisColor" })
            if (_material.HasProperty(name)) _material.SetColor(name, Color.white);

        _node = new GameObject("Beyond Rift cache unopened white loot beam") { hideFlags = HideFlags.DontSave, layer = parent.gameObject.layer };
        // Starts inactive; the first Refresh with opened false activates it.
        _node.SetActive(false);
        _node.transform.SetParent(parent, false);
        var line = _node.AddComponent<LineRenderer>();
        line.sharedMaterial = _material;
        line.useWorldSpace = false;
        line.alignment = LineAlignment.View;
        line.textureMode = LineTextureMode.Stretch;
        line.loop = false;
        line.numCornerVertices = line.numCapVertices = 0;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        line.widthMultiplier = 1f;
        line.widthCurve = new AnimationCurve(
            new Keyframe(0f, Width * 1.25f),
            new Keyframe(.12f, Width),
            new Keyframe(1f, .76f));
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(.75f, .12f), new GradientAlphaKey(.4f, .65f), new GradientAlphaKey(0f, 1f) });
        line.colorGradient = gradient;

        // Anchored 0.03 above the top centre of the given bounds; with useWorldSpace off, the
        // positions are in the parent's local space.
        Vector3 anchor = new(bounds.center.x, bounds.max.y + .03f, bounds.center.z);
        line.positionCount = 4;
        line.SetPosition(0, anchor);
        line.SetPosition(1, anchor + Vector3.up * 1.44f);
        line.SetPosition(2, anchor + Vector3.up * 7.8f);
        line.SetPosition(3, anchor + Vector3.up * Height);
    }

    private static Texture2D SoftColumnTexture()
    {
        const int width = 64, height = 128;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = "Beyond owned soft white loot column",
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear
        };
        try
        {
            var pixels = new Color32[width * height];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                float u = x / (float)width;
                // v runs from about -1 to 1 across the texture height, which Stretch mode lays
                // across the beam's width, while u runs along its length. At y = 63, v ≈ -0.008
                // and core ≈ 0.99; at y = 0, v ≈ -0.992, core is about 0 and the falloff clamp is
                // about 0.03, so alpha rounds to 0 at the edges.
                float v = (y + .5f) / height * 2f - 1f;
                float absolute = Mathf.Abs(v);
                float core = Mathf.Exp(-v * v * 160f);
                // The clamp term is 1 while |v| ≤ 0.75 and falls linearly to 0 at |v| = 1, so the
                // glow vanishes at the beam edges.
                float falloff = Mathf.Exp(-absolute * 4.5f) * .42f * Mathf.Clamp01((1f - absolute) / .25f);
                float shimmer = .75f + .25f * Mathf.Sin(u * Mathf.PI * 4f + v * 9f) * Mathf.Sin(u * Mathf.PI * 6f - v * 5f + 1.3f);
                float alpha = Mathf.Clamp01(core + falloff * shimmer);
                pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }
        catch { UnityEngine.Object.Destroy(texture); throw; }
    }

    internal void Refresh(bool opened, float time)
    {
        if (_disposed || _node == null) return;
        // Never let a later out-of-order callback restore a beam after its
        // owning chest has opened.
        _opened |= opened;
        // SetActive is called only when the current state disagrees with the wanted one: active
        // while unopened, inactive once opened.
        if (_node.activeSelf == _opened) _node.SetActive(!_opened);
        // Scrolls the repeating texture along the beam; at time 10 the offset is -1.2, which with
        // Repeat wrapping looks the same as -0.2.
        if (!_opened && _material != null) _material.mainTextureOffset = new Vector2(-time * .12f, 0f);
    }

    public void Dispose()
    {
        // Repeated calls return at once, and Refresh also checks _disposed, so a disposed beam
        // ignores further updates.
        if (_disposed) return; _disposed = true;
        if (_node != null) UnityEngine.Object.Destroy(_node);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        if (_texture != null) UnityEngine.Object.Destroy(_texture);
        _node = null; _material = null; _texture = null;
    }
}
